using System;
using System.Collections.Generic;

namespace War3MapCheck
{
    // HTML 报告与处方 JSON 导出。静态字段由 Program 在调用 Html() 之前设好。
    internal static class Reporter
    {
        public static List<Finding> Exempted = new List<Finding>();
        public static List<string> ExemptIds = new List<string>();
        public static string ExemptProfile = "";
        public static List<string> ExemptKinds = new List<string>();
        public static string ExemptTarget = "";
        public static string ServeUrl = "";
        public static int SessionIndex;
        public static List<Finding> LastOrder = new List<Finding>();

        public static string E(string s) { throw new NotImplementedException("[report]"); }

        public static string Html(Model m, List<Finding> F) { throw new NotImplementedException("[report]"); }

        public static void ExportJson(string outPath, Model m, string label, List<Finding> found, List<Finding> exempted) { throw new NotImplementedException("[report]"); }
    }
}
