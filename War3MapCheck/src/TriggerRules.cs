/*
 * Both entry points work on the editor trigger model and do nothing unless m.Wtg loaded Ok. Run
 * adds one low-severity finding for enabled triggers whose Callees include the gg_trg_ variable of
 * a disabled trigger. CrossFilter only changes leak findings already in F. It maps each one to an
 * editor trigger through m.Bridge, by TriggerVar and then by FuncName. It then lowers the severity
 * for one-shot, story or drop triggers, or for triggers whose conditions pin a unit type, and
 * appends the reason to Advice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace War3MapCheck
{
    // 触发器模型（wtg，或由 war3map.j 合成的）一侧的规则，以及按它给泄露结论降级：
    // 一次性（地图初始化 / 单次计时事件 / 动作里关掉自己）、剧情（名字或分类里的意图词）、
    // 设计掉落（掉落类触发器里的物品）、条件锁死单位类型（只对某个单位类型触发）。
    internal static class TriggerRules
    {
        private static readonly string[] 剧情词 = { "剧情", "过场", "电影", "对话", "开场", "结局", "任务", "动画" };
        private static readonly string[] 掉落词 = { "掉落", "掉宝", "爆物", "爆装", "奖励", "drop", "Drop" };
        /// <summary>
        /// A trigger whose enabled events are all in this list counts as one-shot.
        /// </summary>
        private static readonly string[] 一次性事件 = { "MapInitializationEvent", "TriggerRegisterTimerEventSingle" };

        // 编辑器里已禁用的触发器不会编进脚本，派发到它的 TriggerExecute 拿到的是空触发器，静默什么也不做
        public static void Run(Model m, List<Finding> F)
        {
            if (m.Wtg == null || !m.Wtg.Ok) return;
            var off = new Dictionary<string, string>(StringComparer.Ordinal);
            // Keys use the variable name the script would have, gg_trg_ plus the NameKey of the
            // editor name.
            foreach (var t in m.Wtg.Triggers) if (t.Enable == 0) off["gg_trg_" + JToGui.NameKey(t.Name)] = t.Name;
            if (off.Count == 0) return;
            var hits = new List<string>();
            var refs = new List<string>();
            foreach (var t in m.Wtg.Triggers)
            {
                // Only enabled triggers count as callers.
                if (t.Enable == 0) continue;
                foreach (string v in t.Callees)
                {
                    string name;
                    if (!off.TryGetValue(v, out name)) continue;
                    // One hit is added for each matching Callees entry, while refs keeps each
                    // caller name once.
                    hits.Add(t.Name + " → " + name);
                    if (!refs.Contains(t.Name)) refs.Add(t.Name);
                }
            }
            if (hits.Count == 0) return;
            // The title carries the full hit count, but Evidence lists at most the first 12 hits.
            // TriggerKey is the first caller.
            var f = new Finding
            {
                Category = "崩图", Severity = "低危", Title = "派发到编辑器里已禁用的触发器（调用静默无效）：" + hits.Count + " 处",
                TriggerKey = refs[0],
                Evidence = "被禁用的触发器不编进 war3map.j，它的 gg_trg_ 变量是空的，派发过去什么也不执行：\n    " + string.Join("\n    ", hits.Take(12).ToArray()),
                Advice = "确认目标是该启用（勾上「启用触发器」），还是派发点已经没用（删掉派发）。",
            };
            f.TriggerRefs.AddRange(refs);
            F.Add(f);
        }

        public static void CrossFilter(Model m, List<Finding> F)
        {
            if (m.Wtg == null || !m.Wtg.Ok || m.Bridge == null) return;
            var byName = new Dictionary<string, WtgTrigger>(StringComparer.Ordinal);
            foreach (var t in m.Wtg.Triggers) if (!byName.ContainsKey(t.Name)) byName[t.Name] = t;
            foreach (var f in F)
            {
                // Hot-spot ranking cards are summaries and keep their severity.
                if (f.Category != "泄露" || f.Title.StartsWith("累积热点榜", StringComparison.Ordinal)) continue;
                var s = m.Bridge.OfVar(f.TriggerVar) ?? m.Bridge.OfFunc(f.FuncName);
                WtgTrigger t;
                if (s == null || s.Name.Length == 0 || !byName.TryGetValue(s.Name, out t)) continue;
                string sev = f.Severity, why;
                // The first rule that applies decides. One-shot, story and drop triggers jump
                // straight to 提示. A unit-type lock lowers the level one step. Otherwise the
                // finding is left alone.
                if (一次性(t)) { sev = "提示"; why = "一次性触发器"; }
                else if (含词(t, 剧情词)) { sev = "提示"; why = "剧情触发器"; }
                else if (f.Title.StartsWith("物品", StringComparison.Ordinal) && 含词(t, 掉落词)) { sev = "提示"; why = "设计掉落（地上的物品本来就要留着）"; }
                else if (锁单位类型(Roots(t, "条件"))) { sev = 降一档(sev); why = "条件锁死单位类型（只对特定单位触发，频率低）"; }
                else continue;
                // An unchanged level, such as a finding already at 提示, adds no note.
                if (sev == f.Severity) continue;
                f.Advice += "；（编辑器：「" + t.Name + "」是" + why + "，已从 " + f.Severity + " 降为 " + sev + "）";
                f.Severity = sev;
            }
        }

        /// <summary>
        /// Items from every root list with this label are yielded in order, so same-labelled lists
        /// are concatenated.
        /// </summary>
        private static IEnumerable<WtgEca> Roots(WtgTrigger t, string label)
        {
            foreach (var l in t.Roots) if (l.Label == label) foreach (var e in l.Items) yield return e;
        }

        private static bool 一次性(WtgTrigger t)
        {
            // Disabled events are ignored. If every event is disabled, the t.Run check below
            // decides.
            var evs = Roots(t, "事件").Where(e => e.Enable != 0).ToList();
            if (evs.Count > 0 && evs.All(e => 一次性事件.Contains(e.Name))) return true;
            if (evs.Count == 0 && t.Run != 0) return true;
            // 动作里「关闭触发器（此触发器）」
            foreach (var e in Roots(t, "动作"))
                if (e.Enable != 0 && e.Name == "DisableTrigger" && e.Args.Count > 0 && ArgIs(e.Args[0], "GetTriggeringTrigger")) return true;
            return false;
        }

        /// <summary>
        /// A nested call is compared by exact name and a plain value by prefix; any other argument
        /// type gives false.
        /// </summary>
        private static bool ArgIs(object a, string call)
        {
            var e = a as WtgEca;
            if (e != null) return e.Name == call;
            var w = a as WtgArg;
            return w != null && w.Value.StartsWith(call, StringComparison.Ordinal);
        }

        private static bool 含词(WtgTrigger t, string[] words)
        {
            // Name and category are joined, so a word in either one matches, using an ordinal
            // substring search.
            string s = t.Name + " " + t.Category;
            foreach (string w in words) if (s.IndexOf(w, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        // 条件里有「单位类型 等于 …」（或 且/或 里套着的）
        private static bool 锁单位类型(IEnumerable<WtgEca> conds)
        {
            foreach (var c in conds)
            {
                if (c.Enable == 0) continue;
                if (c.Name == "OperatorCompareUnitCode" && !c.Args.OfType<WtgArg>().Any(a => a.Value.IndexOf("NotEqual", StringComparison.Ordinal) >= 0)) return true;
                if (c.Name == "AndMultiple" && 锁单位类型(c.Children.SelectMany(l => l.Items))) return true;
            }
            return false;
        }

        private static string 降一档(string sev)
        {
            // Steps 高危 to 中危 to 低危 to 提示. Any other label comes back unchanged, which CrossFilter
            // treats as no change.
            return sev == "高危" ? "中危" : sev == "中危" ? "低危" : sev == "低危" ? "提示" : sev;
        }
    }
}
