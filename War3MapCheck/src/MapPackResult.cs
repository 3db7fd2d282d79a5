/*
 * Plain data holder for the result of unpacking a map: success flag and error text, the map,
 * unpack folder, script and wtg paths, extracted files, notes, and any object table loaded with
 * its source.
 */
using System.Collections.Generic;

namespace War3MapCheck
{
    // MapPack 解包 / 认出 w3x2lni 工程的结果。
    internal class MapPackResult
    {
        public bool Ok;
        public string Error = "";
        public string MapPath = "";
        public string Label = "";
        public string UnpackDir = "";
        public bool Kept;
        public List<string> Extracted = new List<string>();
        public string[] Notes = new string[0];
        public string JPath = "";
        public string WtgPath = "";
        public ObjTable Obj;
        public string ObjSource = "";
        public string SrcKind = "";
        public string SrcNote = "";
    }
}
