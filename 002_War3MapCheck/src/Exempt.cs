using System;
using System.Collections.Generic;

namespace War3MapCheck
{
    // 豁免档案：豁免\<档案名>.txt，每行一条「键 = 值 | 键 = 值 | 理由 = …」。
    internal static class Exempt
    {
        public static string[] KINDS = new string[0];

        public static string ProfilePath(string prof) { throw new NotImplementedException("[report]"); }

        public static string MatchProfile(string mapPath, string exemptArg) { throw new NotImplementedException("[report]"); }

        public static string EnsureProfile(string mapPath, string label) { throw new NotImplementedException("[report]"); }

        public static List<Finding> Apply(Model m, string mapPath, string exemptArg, List<Finding> found, out string profName, out int ruleCount, out List<string> bindIds) { throw new NotImplementedException("[report]"); }

        public static List<string> KindsOfProfile(string prof) { throw new NotImplementedException("[report]"); }

        public static string KindOf(Model m, Finding f) { throw new NotImplementedException("[report]"); }

        public static string TrigOf(Model m, Finding f) { throw new NotImplementedException("[report]"); }

        public static bool CanExempt(Finding f) { throw new NotImplementedException("[report]"); }

        public static string UiIdOf(Model m, Finding f) { throw new NotImplementedException("[report]"); }

        public static string UiIdOfKind(string kind) { throw new NotImplementedException("[report]"); }

        public static string BuildLine(Model m, Finding f, string reason, string id) { throw new NotImplementedException("[report]"); }

        public static string BuildKindLine(string kind, string reason) { throw new NotImplementedException("[report]"); }

        public static bool AddRule(string prof, string id, string line, out string err) { throw new NotImplementedException("[report]"); }

        public static bool DelRule(string prof, string exid, out string err) { throw new NotImplementedException("[report]"); }

        public static bool DelKind(string prof, string kind, out string err) { throw new NotImplementedException("[report]"); }

        public static ExemptRule ParseRule(string line) { throw new NotImplementedException("[report]"); }

        public static string RuleText(ExemptRule r) { throw new NotImplementedException("[report]"); }
    }
}
