using System;
using System.Collections.Generic;

namespace War3MapCheck
{
    // 物编数据（工程里的 table\*.ini）加上随 exe 带的标准对象名表。
    internal class ObjTable
    {
        public Dictionary<string, ObjEntry> Unit = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Ability = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Item = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Buff = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Upgrade = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Destructable = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Doodad = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, string> StdName = new Dictionary<string, string>(StringComparer.Ordinal);
        public bool Loaded;
        public int StdCount;
        public int Total;
        public string Error = "";
        public string SourceNote = "";

        public static ObjTable LoadFromNear(string jPath) { throw new NotImplementedException("[triggers]"); }

        public string NameOf(string rawcode) { throw new NotImplementedException("[triggers]"); }
    }
}
