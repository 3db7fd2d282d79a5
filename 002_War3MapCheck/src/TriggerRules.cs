using System;
using System.Collections.Generic;

namespace War3MapCheck
{
    // 触发器模型（wtg）一侧的规则，以及按触发器模型给结论降级/剔除。
    internal static class TriggerRules
    {
        public static void Run(Model m, List<Finding> F) { throw new NotImplementedException("[triggers]"); }

        public static void CrossFilter(Model m, List<Finding> F) { throw new NotImplementedException("[triggers]"); }
    }
}
