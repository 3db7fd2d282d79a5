using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    // 第二批崩图规则、卡顿规则，以及泄露判定用到的分支折算 / 托管句柄统计。
    internal static partial class Analyzer
    {
        private static Dictionary<string, Regex> BuildRxMap() { throw new NotImplementedException("[analysis]"); }

        private static void CheckCrash2(Model m, List<Finding> F) { throw new NotImplementedException("[analysis]"); }

        private static void CheckPerf(Model m, List<Finding> F, List<TS> tss) { throw new NotImplementedException("[analysis]"); }

        private static HashSet<string> ScanManagedHandleKeys(Model m) { throw new NotImplementedException("[analysis]"); }

        private static bool NeedsPath(FuncInfo fn) { throw new NotImplementedException("[analysis]"); }

        private static void ComputePathAware(FuncInfo fn) { throw new NotImplementedException("[analysis]"); }

        private static int PathCount(FuncInfo fn, string htKey, int net) { throw new NotImplementedException("[analysis]"); }

        private static int CountSavedToManaged(FuncInfo fn, HType ht, HashSet<string> ownedKeys) { throw new NotImplementedException("[analysis]"); }

        private static int CountLoopTimerStarts(FuncInfo fn) { throw new NotImplementedException("[analysis]"); }

        private static int CountHookedTriggers(FuncInfo fn) { throw new NotImplementedException("[analysis]"); }

        private static int DelCount(FuncInfo f, string delKey) { throw new NotImplementedException("[analysis]"); }
    }
}
