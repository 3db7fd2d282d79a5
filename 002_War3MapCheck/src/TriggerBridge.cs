using System;
using System.Collections.Generic;

namespace War3MapCheck
{
    // J 脚本的触发器块（// Trigger: 段）↔ 编辑器（wtg）里的触发器。
    internal class TriggerBridge
    {
        public class Section
        {
            public string Name = "";
        }

        public List<Section> Sections = new List<Section>();
        public Dictionary<string, Section> ByName = new Dictionary<string, Section>(StringComparer.Ordinal);
        public int Matched;
        public int WtgTotal;

        public static TriggerBridge Build(string[] L, WtgFile wtg) { throw new NotImplementedException("[triggers]"); }

        public Section OfVar(string ggTrgVar) { throw new NotImplementedException("[triggers]"); }

        public Section OfFunc(string funcName) { throw new NotImplementedException("[triggers]"); }

        public Section OfLine(int line) { throw new NotImplementedException("[triggers]"); }
    }
}
