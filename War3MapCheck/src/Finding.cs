/*
 * Holds one finding produced by the checks; its string fields default to empty. Exemption matching
 * and report IDs read Title, Kind, FuncName, TriggerKey, TriggerVar and the first TriggerRefs
 * entry.
 */
using System.Collections.Generic;

namespace War3MapCheck
{
    // 一条结论（报告里的一张卡片）。
    internal class Finding
    {
        public string Category = "";
        public string Severity = "";
        public string Title = "";
        public string Kind = "";
        public string Evidence = "";
        public string EvidenceCn = "";
        public string GuiText = "";
        public string Advice = "";
        public string TriggerVar = "";
        public string TriggerKey = "";
        public string Events = "";
        public string FuncName = "";
        public int Line;
        public double Rate;
        public bool AutoLoc;
        public List<string> TriggerRefs = new List<string>();
        public List<int> Sites = new List<int>();
    }
}
