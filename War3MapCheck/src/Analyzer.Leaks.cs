/*
 * Finds handle leaks for each function. Each handle type's creations are netted against destroys,
 * saves into managed storage, loop-started timers, hooked triggers and destroys further down the
 * timer chain. Each leak is then graded, and a growth rate is estimated from a frequency model
 * that spreads periodic timer periods through the call graph. Leaks in library and initialisation
 * functions are merged into one summary finding, and CheckHotspots later ranks the leak findings
 * by rate. Every finding goes through Mk, which reads two static hand-offs: LastDepth, set by the
 * one-argument Attr, and _rateNote, set just before the call.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace War3MapCheck
{
    static partial class Analyzer
    {
        /// <summary>
        /// Walks every function against every handle type in Types and adds at most one finding per
        /// pair, plus one library summary at the end.
        /// </summary>
        static void CheckLeak(Model m, List<Finding> F)
        {
            // Built lazily when the first leak needs a frequency, so a map without leaks never
            // walks the timer graph.
            Dictionary<string, double> minPeriod = null;
            // 跨函数保存句柄识别：存进托管结构实例 / 哈希表的句柄随实例回收，不算未销毁
            HashSet<string> ownedKeys = ScanManagedHandleKeys(m);
            // Path-aware counts must exist before PathCount is consulted in the loop below; only
            // functions that NeedsPath selects get them.
            foreach (var fn in m.Funcs) if (NeedsPath(fn)) ComputePathAware(fn);

            // ---- 库函数的泄漏：不归地图作者管，单独成一条 ----
            // 判据：函数名在 YDWE 命名空间里（YDWE* / jasshelper* / s__* 等），或是暴雪生成的初始化函数，
            // 触发器编辑器里根本没有对应的 GUI 动作。
            // 做法：把这些函数的泄漏从逐条 Finding 里剔除，汇总成一条。
            var libLeaks = new List<string>();

            foreach (var fn in m.Funcs)
            {
                foreach (var ht in Types)
                {
                    // Raw creation count for this handle type; a missing key counts as zero
                    // creations.
                    int net = fn.Counts.ContainsKey(ht.Key) ? fn.Counts[ht.Key] : 0;
                    // 扣掉存进托管结构 / 哈希表的句柄
                    net = net - CountSavedToManaged(fn, ht, ownedKeys);
                    // Timers that CountLoopTimerStarts matches and triggers that
                    // CountHookedTriggers matches come off the net before any destroy is compared.
                    if (ht.Key == "tmrAdd") net -= CountLoopTimerStarts(fn);
                    if (ht.Key == "trgAdd") net -= CountHookedTriggers(fn);
                    // Clamp at zero, because the subtractions above can exceed the raw count.
                    if (net < 0) net = 0;
                    int del = fn.Counts.ContainsKey(ht.DelKey) ? fn.Counts[ht.DelKey] : 0;
                    int extra = (ht.ExtraKey != null && fn.Counts.ContainsKey(ht.ExtraKey)) ? fn.Counts[ht.ExtraKey] : 0;
                    // What remains after destroys and the extra count, e.g. net 5, del 2, extra 1
                    // gives diff 2.
                    int diff = net - del - extra;
                    if (diff > 0)
                    {
                        // 互斥分支链参与路径折算
                        int curEff = PathCount(fn, ht.Key, net);
                        // excess removes the creations that path folding discounted, e.g. net 5,
                        // curEff 2, diff 4 gives excess 4 − 3 = 1; from here on it is the per-run
                        // leak.
                        int excess = diff - (net - curEff);
                        if (excess < 0) excess = 0;
                        if (ht.Handoff)
                        {
                            // For hand-off types, destroys found down the timer-callback chain
                            // count against this function's leak; a fresh seen set keeps each walk
                            // independent.
                            int chainDel = CountDelInChain(m, fn, ht.DelKey, 4, new HashSet<string>());
                            if (chainDel >= diff) continue;        // 销毁在计时器回调链的下游
                            diff -= chainDel;
                            excess -= chainDel;
                            if (excess < 0) excess = 0;
                            if (excess <= 0) continue;             // 折算后无累积泄漏
                        }
                        // Handles of this type are not reported when the function's ttLife count
                        // is positive.
                        if (ht.Key == "ttAdd" && fn.Counts["ttLife"] > 0) continue;
                        // 一次性函数 / InitTrig 函数里建的触发器不报
                        if (ht.Key == "trgAdd" && (m.OneTime.Contains(fn.Name) || fn.Name.StartsWith("InitTrig"))) continue;
                        // diff > 0 does not imply excess > 0, because folding can remove enough
                        // creations to leave nothing per run.
                        if (excess > 0)
                        {
                            // Library and initialisation leaks are collected once per function
                            // name and reported later as a single summary.
                            if (IsLibraryFunc(fn.Name)) { if (!libLeaks.Contains(fn.Name)) libLeaks.Add(fn.Name); continue; }
                            bool repeated = m.Repeated.Contains(fn.Name);
                            bool hot      = m.HotReach.Contains(fn.Name);
                            // Any name starting with Init counts as initialisation here, which is
                            // broader than the InitTrig_ check in IsLibraryFunc.
                            bool initfn   = m.OneTime.Contains(fn.Name) || fn.Name.StartsWith("Init");
                            // The severity ladder takes the first match: init gives a hint;
                            // repeated with excess ≥ 2, or hot with ≥ 1, gives high; repeated or
                            // hot otherwise gives medium; excess ≥ 8 alone gives medium; anything
                            // else is low. E.g. a repeated function leaking 1 per run is medium.
                            string sev;
                            if (initfn) sev = "提示";
                            else if (repeated && excess >= 2) sev = "高危";
                            else if (hot && excess >= 1)      sev = "高危";
                            else if (repeated || hot)         sev = "中危";
                            else if (excess >= 8)             sev = "中危";
                            else                              sev = "低危";
                            // Trigger leaks drop from high to medium, and a medium trigger leak of
                            // exactly one drops to low; e.g. repeated with excess 2 goes high →
                            // medium and stays there.
                            if (ht.Key == "trgAdd")
                            {
                                if (sev == "高危") sev = "中危";                       // 一律降一档
                                if (sev == "中危" && excess == 1) sev = "低危";         // 只建了 1 个 → 再降到 低危
                            }
                            // 物品：高危降一档
                            if (ht.Key == "itmAdd" && sev == "高危") sev = "中危";
                            // This Attr call also stores LastDepth, which the Mk call below reads,
                            // so no other Attr call may run in between.
                            TriggerInfo ti = Attr(m, fn);
                            string site = initfn ? "（位于初始化流程，只执行一次，通常不影响运行）"
                                        : repeated ? "（所在触发器可被反复触发，句柄会持续累积）"
                                        : "（所在触发器一般为一次性剧情，影响有限）";
                            // Each note appears only when it applies: folding reduced the count
                            // (curEff < net), or the path-aware loop counter for this type is
                            // positive.
                            string foldNote = (curEff < net) ? "；注：原始有 " + net + " 处创建，其中大部分位于互斥分支链（如 if 单位类型==xxx），已按“每次只走一支”折算为 " + curEff + " 个" : "";
                            string loopNote = (fn.Counts.ContainsKey("pa_l:" + ht.Key) && fn.Counts["pa_l:" + ht.Key] > 0) ? "；且位于 loop 循环内，实际数量还会乘以循环次数" : "";
                            string advice =
                                "创建后未销毁: " + ht.Name + " 每次执行约 " + excess + " 个" + site + "。" +
                                "修法：创建时把句柄存进全局变量或哈希表，在离开/结束/重建前先销毁旧的" +
                                (ht.Key == "lgtAdd" ? "（DestroyLightning）" : "") +
                                (ht.Key == "fogAdd" ? "（DestroyFogModifier）" : "") +
                                (ht.Key == "trgAdd" ? "（DestroyTrigger，或用 DisableTrigger 停用；若这是为动态事件而建、且只建一次，可视为正常）" : "") +
                                (ht.Key == "tmrAdd" ? "（DestroyTimer，注意回调里用 GetExpiredTimer()）" : "") +
                                (ht.Key == "itmAdd" ? "（RemoveItem；地面物品引擎不会自动回收，建议超时移除或改成拾取即消失）" : "") +
                                "。" +
                                foldNote + loopNote;
                            string figTitle = ht.Name + " 未销毁（每次执行约 " + excess + " 个" + ((curEff < net) ? "；原始创建点 " + net + " 处（含互斥分支链）" : "；净剩 " + diff + " 个") + "）";
                            // 频率：按执行频率 × 每次执行净漏 估算每秒累积量
                            if (minPeriod == null) minPeriod = BuildMinPeriod(m);
                            string freqNote;
                            // rate = excess × runs per second, e.g. 3 per run at 0.2/s gives
                            // 0.6/s, about 2160 per hour.
                            double freq = FreqHz(m, minPeriod, fn, out freqNote);
                            double rate = excess * freq;
                            // 判定型回调（函数里会清除当前计时器、回调只跑一次）：频率为 0
                            if (freq == 0.0 && freqNote.IndexOf("清除当前计时器", StringComparison.Ordinal) >= 0)
                            {
                                // Only the repeated-trigger wording is rewritten; the other site
                                // texts never match and stay as they are.
                                advice = advice.Replace("（所在触发器可被反复触发，句柄会持续累积）", "（判定型回调：判完就清除当前计时器，只跑一次）");
                                // _rateNote is a static hand-off: the next Mk call
                                // appends it to Advice and clears it. So it must be set after the
                                // previous Mk and before this one.
                                _rateNote = "；" + freqNote;
                            }
                            else if (rate > 0) _rateNote = "；预计增长约 " + FmtNum(rate) + " 个/秒（" + freqNote + "，一小时约 " + FmtNum(rate * 3600.0) + " 个）";
                            // 按增长速率升档（初始化一次性除外）
                            if (!initfn && rate >= 100.0) sev = "高危";
                            else if (!initfn && rate >= 10.0 && sev == "低危") sev = "中危";
                            // Rate escalation runs after the trigger and item downgrades, so a
                            // fast rate can lift a downgraded leak back to high. Mk appends the
                            // pending _rateNote to the advice.
                            F.Add(Mk("泄露", sev, figTitle, ti, fn, fn.Start + 1,
                                     "创建 " + net + " / 销毁 " + del + (extra > 0 ? " / 复用 " + extra : "") + " / 每次执行估算 " + curEff,
                                     advice, rate));
                        }
                    }
                }
            }
            // One summary finding covers all library leaks. It is located at the ordinally first
            // function name, so the output does not depend on scan order.
            if (libLeaks.Count > 0)
            {
                libLeaks.Sort(StringComparer.Ordinal);
                // If that name is absent from ByName, lfn stays null and the finding's line is 0.
                FuncInfo lfn = null; m.ByName.TryGetValue(libLeaks[0], out lfn);
                string advice = "不用处理（地图里改不了）。真要清理只能在 YDWE 库源码层面改。";
                Finding lf = Mk("泄露", "提示", "YDWE 内建库 / 初始化代码里有 " + libLeaks.Count + " 处创建未销毁（不属于地图作者）",
                                null, lfn, lfn != null ? lfn.Start + 1 : 0,
                                "涉及 " + libLeaks.Count + " 个库函数：" + string.Join("、", libLeaks.ToArray()) +
                                "\n这些创建出现在 YDWE 内建库和暴雪生成的初始化代码里，触发器编辑器里对应的动作是不存在的：\n  · 「任意单位受到伤害」事件注册：建 1 个世界区域 + 1 个进入区域触发器 + 1 个计时器，函数里用事件计数器保证只建一次（YDWEAnyUnitDamagedRegistTriggerUnitEnter / YDWESyStemAnyUnitDamagedRegistTrigger）；\n  · YDWE 的「空参数默认值」辅助函数：参数传「空」时现场建临时单位组交回调用方（…Null 系列）；\n  · 暴雪初始化的预建对象：InitGlobals 的单位组 / 玩家组 / 计时器，CreateRegions 的天气区域。\n",
                                advice);
                // Replaces the fallback key that Mk chose, since no trigger was passed.
                lf.TriggerKey = "(YDWE 内建库 / 引擎初始化代码)";
                F.Add(lf);
            }
        }

        /// <summary>
        /// True for library-prefixed names, trigger initialisation functions and a fixed set of
        /// entry and generated initialisation names; everything else is treated as map-author code.
        /// </summary>
        static bool IsLibraryFunc(string n)
        {
            // YDWE 库；InitTrig_ = 触发器初始化函数
            if (IsLibName(n)) return true;
            if (n.StartsWith("InitTrig_", StringComparison.Ordinal)) return true;
            switch (n)
            {
                case "main": case "InitBlizzard": case "InitGlobals": case "InitMisc": case "InitSounds":
                case "InitCustomPlayerSlots": case "InitCustomTeams": case "InitCustomTriggers": case "CreateRegions":
                    return true;   // 引擎入口 + 暴雪/YDWE 初始化代码：创建的 单位组/计时器/区域 触发器编辑器里没有对应动作
            }
            return false;
        }

        // ---- 频率模型 ----
        // 周期传播：把每个周期定时器的周期沿 Calls + TimerChildren 扩散（最多 3 层），
        // 起点函数里 ExecuteTrigger 的动作函数也继承该周期；每个函数取最小周期。
        static Dictionary<string, double> BuildMinPeriod(Model m)
        {
            // Maps each function name to the smallest period of any timer that reaches it. For
            // each timer a breadth-first walk starts at its callback, and nodes at depth ≤ 2
            // expand Calls and TimerChildren, so reach is three levels. Only the depth-0 callback
            // also adds the action functions of the triggers it executes. E.g. callbacks at 0.03 s
            // and 1 s that both call X give X 0.03.
            var minPer = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var kv in m.TimerPeriod)
            {
                // Non-positive periods are ignored, since they would yield an infinite or negative
                // frequency.
                if (kv.Value <= 0) continue;
                var seen = new HashSet<string>(StringComparer.Ordinal);
                var q = new Queue<string>();
                var qd = new Queue<int>();
                // seen is fresh for every timer, so a function reachable from several timers keeps
                // the smallest period.
                if (!seen.Add(kv.Key)) continue;
                q.Enqueue(kv.Key); qd.Enqueue(0);
                while (q.Count > 0)
                {
                    string cur = q.Dequeue();
                    int d = qd.Dequeue();
                    double old;
                    // Every reached name gets a period, even one absent from ByName, which simply
                    // is not expanded further.
                    if (!minPer.TryGetValue(cur, out old) || kv.Value < old) minPer[cur] = kv.Value;
                    FuncInfo f;
                    if (!m.ByName.TryGetValue(cur, out f)) continue;
                    if (d <= 2)
                    {
                        foreach (string c in f.Calls) if (seen.Add(c)) { q.Enqueue(c); qd.Enqueue(d + 1); }
                        foreach (string c in f.TimerChildren) if (seen.Add(c)) { q.Enqueue(c); qd.Enqueue(d + 1); }
                    }
                    if (d == 0)
                    {
                        foreach (string tv in f.ExecTriggers)
                        {
                            TriggerInfo t;
                            if (m.Triggers.TryGetValue(tv, out t) && t.ActionFunc.Length > 0 && seen.Add(t.ActionFunc))
                            { q.Enqueue(t.ActionFunc); qd.Enqueue(d + 1); }
                        }
                    }
                }
            }
            return minPer;
        }

        // 执行频率（次/秒）：判定型回调 0；周期链可达用实测周期；可反复触发或远端周期可达按 0.2 次/秒估算
        static double FreqHz(Model m, Dictionary<string, double> minPer, FuncInfo fn, out string note)
        {
            // The checks run in order: a positive expTimerDel count gives 0; a propagated period
            // gives 1/period, e.g. 0.05 s → 20/s; repeatable gives 0.2; periodic-reachable beyond
            // propagation gives 0.2; otherwise 0. CheckLeak searches the note text to recognise
            // the first case.
            if (fn.Counts.ContainsKey("expTimerDel") && fn.Counts["expTimerDel"] > 0)
            {
                note = "该函数执行时会「清除当前计时器」→ 判定型回调只跑一次，不计入持续累积";
                return 0.0;
            }
            double per;
            if (minPer.TryGetValue(fn.Name, out per) && per > 0)
            {
                double hz = 1.0 / per;
                note = "周期 " + per.ToString("0.####") + " 秒，约 " + hz.ToString("0.##") + " 次/秒（实测周期链）";
                return hz;
            }
            if (m.Repeated.Contains(fn.Name))
            {
                note = "可反复触发，按 0.2 次/秒 保守估算";
                return 0.2;
            }
            if (m.PeriodicReach.Contains(fn.Name))
            {
                note = "周期链可达但跨层过远，按 0.2 次/秒 保守估算";
                return 0.2;
            }
            note = "一次性或不可达";
            return 0.0;
        }

        /// <summary>
        /// Scales by million, ten-thousand and thousand with up to two decimals, e.g. 36000 → 3.6万,
        /// 2500 → 2.5k, 0.6 → 0.6.
        /// </summary>
        static string FmtNum(double v)
        {
            if (v >= 1000000.0) return (v / 1000000.0).ToString("0.##") + "M";
            if (v >= 10000.0) return (v / 10000.0).ToString("0.##") + "万";
            if (v >= 1000.0) return (v / 1000.0).ToString("0.##") + "k";
            return v.ToString("0.##");
        }

        // ---- 累积热点榜：按每秒增长量给泄漏项排序 ----
        public static void CheckHotspots(Model m, List<Finding> F)
        {
            // Any earlier board, found by title prefix, is removed, and the new one goes back at
            // the same index, so repeated runs do not duplicate it.
            int oldAt = -1;
            for (int i = 0; i < F.Count; i++)
                if (F[i].Title.StartsWith("累积热点榜", StringComparison.Ordinal)) { oldAt = i; break; }
            if (oldAt >= 0) F.RemoveAt(oldAt);

            var ranked = new List<Finding>();
            foreach (var f in F)
                if (f.Category == "泄露" && f.Rate > 0 && f.Severity != "提示") ranked.Add(f);
            // With fewer than two candidates no board is produced, and a board removed above is
            // not restored.
            if (ranked.Count < 2) return;
            // Sorted by descending rate; only ten are printed, but the sum covers every ranked
            // item.
            ranked.Sort((x, y) => y.Rate.CompareTo(x.Rate));
            double top = ranked[0].Rate;
            double sum = 0;
            foreach (var f in ranked) sum += f.Rate;

            var sb = new StringBuilder();
            sb.Append("按“每次执行净漏 × 执行频率”估算的每秒增长量排序（前 ").Append(Math.Min(10, ranked.Count)).Append(" 名）：\n");
            int rank = 0;
            foreach (var f in ranked)
            {
                rank++;
                if (rank > 10) break;
                sb.Append("  ").Append(rank).Append(". ").Append(FmtNum(f.Rate)).Append(" 个/秒（≈ ").Append(FmtNum(f.Rate * 3600.0)).Append(" 个/小时）   ");
                sb.Append(f.TriggerVar.Length > 0 ? f.TriggerVar : f.FuncName);
                sb.Append("  行 ").Append(f.Line).Append("   ").Append(f.Title).Append("\n");
            }
            sb.Append("全部泄漏项合计约 ").Append(FmtNum(sum)).Append(" 个/秒，一小时约 ").Append(FmtNum(sum * 3600.0)).Append(" 个。\n");
            sb.Append("频率口径：周期定时器链用实测周期（精确），但「判定型回调」（函数里会清除当前计时器、判完就停）不计入持续累积；");
            sb.Append("事件触发器无法静态得知频率，按 0.2 次/秒 保守估算，");
            sb.Append("所以真正的“高频重灾区”就是排在最前面的那几条——优先修它们。");
            // Board severity follows the top rate with the same thresholds as CheckLeak's
            // escalation: ≥ 100 high, ≥ 10 medium.
            string sev = top >= 100.0 ? "高危" : top >= 10.0 ? "中危" : "低危";
            Finding board = Mk("泄露", sev, "累积热点榜：最高约 " + FmtNum(top) + " 个/秒（≈ " + FmtNum(top * 3600.0) + " 个/小时）",
                               null, null, 0, "参与排序的泄漏项 " + ranked.Count + " 条", sb.ToString());
            // The bound check keeps Insert in range after the removal above.
            if (oldAt >= 0 && oldAt <= F.Count) F.Insert(oldAt, board);
            else F.Add(board);
        }

        // 沿计时器回调链累计销毁次数
        static int CountDelInChain(Model m, FuncInfo f, string delKey, int depth, HashSet<string> seen)
        {
            // Sums DelCount for f and recursively for its TimerChildren. The shared seen set stops
            // cycles and counts each function once. Depth 4 from CheckLeak covers five levels
            // including f itself.
            if (f == null || depth < 0 || !seen.Add(f.Name)) return 0;
            int n = DelCount(f, delKey);
            foreach (string c in f.TimerChildren)
            {
                FuncInfo cf;
                if (m.ByName.TryGetValue(c, out cf)) n += CountDelInChain(m, cf, delKey, depth - 1, seen);
            }
            return n;
        }

        static Finding Mk(string cat, string sev, string title, TriggerInfo ti, FuncInfo fn, int line, string evidence, string advice)
        {
            // Rate-less overload for findings that are not leaks; the rate is stored as 0.
            return Mk(cat, sev, title, ti, fn, line, evidence, advice, 0.0);
        }

        static Finding Mk(string cat, string sev, string title, TriggerInfo ti, FuncInfo fn, int line, string evidence, string advice, double rate)
        {
            // Fills a Finding from the arguments. Without a trigger, the key falls back to a
            // library label when IsLibName matches, else to an unlocated label.
            var x = new Finding();
            x.Category = cat;
            x.Severity = sev;
            x.Title = title;
            if (ti != null)
            {
                x.TriggerVar = ti.Var;
                x.TriggerKey = ti.Key;
                // LastDepth is whatever the most recent one-argument Attr call stored, so Attr
                // must run just before Mk for the depth marker to fit this finding. Callers that
                // look the trigger up directly set it to 0 first.
                if (LastDepth >= 2) x.TriggerKey += "（间接关联，仅供定位参考）";
                x.Events = Join(ti.Events);
            }
            else if (fn != null && IsLibName(fn.Name)) x.TriggerKey = "(底层系统库函数)";
            else x.TriggerKey = "(未定位到触发器)";
            x.FuncName = fn != null ? fn.Name : "";
            x.Line = line;
            x.Evidence = evidence != null ? evidence.Trim() : "";
            x.Advice = advice;
            x.Rate = rate;
            // 上一条泄漏的速率说明折进 Advice 末尾
            if (_rateNote.Length > 0)
            {
                x.Advice = x.Advice + _rateNote;
                _rateNote = "";
            }
            return x;
        }

        static bool IsLibName(string n)
        {
            // Plain prefix test. Mk also uses it to label unattributed findings, and it is
            // narrower than IsLibraryFunc, which adds initialisation names.
            return n.StartsWith("YDWE") || n.StartsWith("jasshelper") || n.StartsWith("s__") || n.StartsWith("BJ")
                || n.StartsWith("Init_") || n.StartsWith("dz") || n.StartsWith("Blz") || n.StartsWith("Dz");
        }

        public static string Join(List<string> l)
        {
            // A null or empty list yields an empty string; items are joined with a full-width
            // semicolon padded by spaces.
            if (l == null || l.Count == 0) return "";
            var sb = new StringBuilder();
            for (int i = 0; i < l.Count; i++) { if (i > 0) sb.Append(" ； "); sb.Append(l[i]); }
            return sb.ToString();
        }

        // 反向追踪：沿 Parents 多源上溯，找到任一祖先属于某触发器即判定，控制最大深度
        public static TriggerInfo Attr(Model m, FuncInfo f)
        {
            // Stores the depth found in LastDepth for the next Mk; it is −1 when no trigger was
            // found.
            int depth; TriggerInfo t = Attr(m, f, out depth);
            LastDepth = depth;
            return t;
        }
        public static TriggerInfo Attr(Model m, FuncInfo f, out int depth)
        {
            // A direct mapping gives depth 0; otherwise a breadth-first walk up Parents returns
            // the nearest trigger-owned ancestor with its distance, e.g. a helper called from an
            // action function gets 1. The guard caps dequeues at 3000.
            depth = -1;
            if (f == null) return null;
            TriggerInfo t; string vn;
            if (m.FuncToTrigger.TryGetValue(f.Name, out vn) && m.Triggers.TryGetValue(vn, out t))
            { depth = 0; return t; }
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            var q = new Queue<string>();
            seen[f.Name] = 0; q.Enqueue(f.Name);
            int guard = 0;
            while (q.Count > 0 && guard++ < 3000)
            {
                string cur = q.Dequeue();
                int d = seen[cur];
                if (d > 0 && m.FuncToTrigger.TryGetValue(cur, out vn) && m.Triggers.TryGetValue(vn, out t)) { depth = d; return t; }
                List<string> par;
                if (m.Parents.TryGetValue(cur, out par))
                    foreach (string p in par) if (!seen.ContainsKey(p)) { seen[p] = d + 1; q.Enqueue(p); }
            }
            return null;
        }

        static int FuncLine(Model m, string name)
        {
            // Start of the named function, or 0 when the name is unknown.
            FuncInfo f; if (!m.ByName.TryGetValue(name, out f)) return 0;
            return f.Start;
        }

        // 行号 → 所属函数（二分）
        public static FuncInfo FindFunc(Model m, int line)
        {
            // The binary search relies on Funcs being sorted by Start with non-overlapping
            // Start..End ranges; a line between functions returns null.
            int lo = 0, hi = m.Funcs.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                var f = m.Funcs[mid];
                if (line < f.Start) hi = mid - 1;
                else if (line > f.End) lo = mid + 1;
                else return f;
            }
            return null;
        }

        // ---- 条件 If 是否把贵条件排在便宜条件前面 ----
        // 条件的成本档：按 CondTierKeys 顺序找第一个命中的档位，都不命中记 5
        static int CondTierOf(string cond)
        {
            // The first tier list in CondTierKeys containing any token decides the tier through
            // CondTierIds, so earlier lists take precedence even when a later token maps to a
            // cheaper id.
            var toks = new HashSet<string>(OptTokRx.Matches(cond).Cast<Match>().Select(x => x.Value), StringComparer.Ordinal);
            for (int i = 0; i < CondTierKeys.Length; i++)
                foreach (string k in CondTierKeys[i])
                    if (toks.Contains(k)) return CondTierIds[i];
            return 5;
        }

        // 把 `if (a and b and c)` 拆成顶层 and 连接的条件；少于 2 个返回空表
        static List<string> SplitIfAndGroups(string line)
        {
            // Accepts only a line whose first text is if, optional spaces and a parenthesised
            // condition that ends at its matching close parenthesis.
            var parts = new List<string>();
            int at = line.IndexOf("if", StringComparison.Ordinal);
            if (at < 0) return parts;
            // Anything non-blank before the first if, e.g. elseif, makes the result empty.
            for (int k = 0; k < at; k++) if (!char.IsWhiteSpace(line[k])) return parts;
            int open = at + 2;
            while (open < line.Length && line[open] == ' ') open++;
            if (open >= line.Length || line[open] != '(') return parts;
            int depth = 0, close = open;
            for (; close < line.Length; close++)
            {
                if (line[close] == '(') depth++;
                else if (line[close] == ')') { depth--; if (depth == 0) break; }
            }
            if (close >= line.Length || depth != 0) return parts;
            string cond = line.Substring(open + 1, close - open - 1);
            // Splits on " and " only at parenthesis level 0, e.g. a and (b and c) and d gives a,
            // (b and c), d.
            int lvl = 0, from = 0;
            for (int i = 0; i < cond.Length; i++)
            {
                char ch = cond[i];
                if (ch == '(') lvl++;
                else if (ch == ')') lvl--;
                else if (lvl == 0 && ch == ' ' && i + 5 <= cond.Length && cond.Substring(i, 5) == " and ")
                {
                    parts.Add(cond.Substring(from, i - from));
                    // Jumps to the trailing space, so from lands on the first character after "
                    // and ".
                    i += 4;
                    from = i + 1;
                }
            }
            parts.Add(cond.Substring(from));
            // A single condition has nothing to reorder, so the result is empty.
            if (parts.Count < 2) return new List<string>();
            return parts;
        }

        static void RuleCondOrderRisk(Model m, List<Finding> F)
        {
            // Each function mapped to a trigger is checked, and an If line is flagged when its
            // tiers ever decrease, e.g. 4,1 is flagged and 1,1,4 is not. Each trigger yields one
            // finding, and the whole map adds one total.
            var found = new List<Finding>();
            int total = 0;
            foreach (var fn in m.Funcs)
            {
                if (fn.Body == null || fn.Body.Count == 0) continue;
                string trigVar = null;
                // Linear scan of FuncToTrigger for an exact key match.
                foreach (var kv in m.FuncToTrigger)
                    if (kv.Key == fn.Name) { trigVar = kv.Value; break; }
                if (trigVar == null) continue;

                var samples = new List<string>();
                var sites = new List<int>();
                int count = 0, firstLine = 0;
                for (int i = 0; i < fn.Body.Count; i++)
                {
                    List<string> conds = SplitIfAndGroups(fn.Body[i]);
                    if (conds.Count < 2) continue;
                    List<int> tiers = conds.Select(CondTierOf).ToList();
                    bool inverted = false;
                    for (int k = 1; k < tiers.Count; k++)
                        if (tiers[k] < tiers[k - 1]) { inverted = true; break; }
                    if (!inverted) continue;
                    count++;
                    // Sites are capped at 8 and samples at 3, while count keeps the full number
                    // for the title and the total.
                    if (firstLine == 0) firstLine = fn.Start + i + 1;
                    if (sites.Count < 8) sites.Add(fn.Start + i + 1);
                    if (samples.Count < 3) samples.Add("档位 " + string.Join(",", tiers) + "（" + conds.Count + " 个条件）");
                }
                if (count == 0) continue;
                total += count;
                var sb = new StringBuilder();
                sb.AppendLine("同一 If 的条件列表里，「贵的条件」排在了「便宜的」前面 → 短路不起作用，每次都要白算后面那些贵的。");
                sb.AppendLine("成本档（越小越便宜、越该排前）：1 持有物品 / 2 引擎标志位 / 3 种族・敌我 / 4 O(1) 查表 / 5 buff 表 / 6 事件上下文 / 9 JAPI・字符串比较。");
                foreach (var s in samples) sb.AppendLine("    " + s);
                if (count > samples.Count) sb.AppendLine("    …（本触发器共 " + count + " 个 If 需要重排）");
                sb.AppendLine("重排不改语义（条件是纯查询 + and 短路），可整块搬迁；工具：`wtg触发器优化\\reorder_conditions.py`。");
                TriggerInfo ti;
                LastDepth = 0;   // 直接对上的触发器，不带上一次 Attr 的深度
                Finding x = Mk("卡顿", "提示", "条件顺序逆序（贵条件排在便宜条件之前）：" + count + " 个 If",
                               m.Triggers.TryGetValue(trigVar, out ti) ? ti : null, fn, firstLine, sb.ToString(),
                               "把同一 If 里「便宜且选择性强的条件」挪到前面（顺序重排，行为等价）。");
                x.Sites.AddRange(sites);
                found.Add(x);
            }
            // F receives the map-wide total first, then at most twelve per-trigger findings, then
            // the truncation note.
            if (found.Count > 12)
            {
                int all = found.Count;
                found = found.Take(12).ToList();
                found.Add(Mk("卡顿", "提示", "另有「条件顺序逆序」结论 " + (all - 12) + " 处（已截断）", null, null, 0,
                             "本图共命中 " + all + " 个触发器有条件顺序逆序，报告只列前 12 处。",
                             "用 `reorder_conditions.py` 按 wtg 整体重排即可，不必逐条挑。"));
            }
            if (total > 0)
                F.Add(Mk("卡顿", "提示", "全图条件顺序逆序合计 " + total + " 个 If", null, null, 0,
                         "统计口径与 `reorder_conditions.py` 一致（同档位表）；工具按 wtg 逐 If 判定，数量可能略有出入。",
                         "属可选优化（行为等价）；用优化器一键拿药即可。"));
            F.AddRange(found);
        }

        /// <summary>
        /// Counts every node with Enable == 0 recursively through each child list, including
        /// children of disabled nodes. It collects up to 200 labels, preferring Title over Name.
        /// </summary>
        static int WalkDisabledNodes(List<WtgEcaList> lists, List<string> acc)
        {
            int n = 0;
            foreach (var l in lists) foreach (var x in l.Items)
            {
                if (x.Enable == 0) { n++; if (acc.Count < 200) acc.Add(x.Title.Length > 0 ? x.Title : x.Name); }
                for (int i = 0; i < x.Children.Count; i++)
                    n += WalkDisabledNodes(new List<WtgEcaList> { x.Children[i] }, acc);
            }
            return n;
        }

        static void RuleWtgDisabledNodes(Model m, List<Finding> F)
        {
            WtgFile w = m.Wtg;
            // Skipped when there is no parsed trigger file or parsing failed.
            if (w == null || !w.Ok) return;
            int total = 0; var hit = new List<string>();
            foreach (var t in w.Triggers)
            {
                var acc = new List<string>();
                int n = WalkDisabledNodes(t.Roots, acc);
                if (n == 0) continue;
                total += n;
                // Lists up to twelve triggers with up to four distinct node labels each, plus an
                // ellipsis when more exist.
                if (hit.Count < 12) hit.Add("[" + (t.Category.Length > 0 ? t.Category + "\\" : "") + t.Name + "] " + string.Join("、", acc.Distinct().Take(4)) + (acc.Distinct().Count() > 4 ? " …" : ""));
            }
            if (total == 0) return;
            var sb = new StringBuilder();
            sb.AppendLine("编辑器里被「禁用」（灰掉）的节点不会编进 war3map.j —— 等于这段逻辑压根不存在。");
            sb.AppendLine("多为作者当时调试用的临时开关忘打开；也可能是刻意关闭但没删（那就该删掉，免得看混）。");
            sb.AppendLine("命中触发器（前 12 个）：");
            foreach (var h in hit) sb.AppendLine("    " + h);
            F.Add(Mk("崩图", "提示", "触发器里有被「禁用」的节点：" + total + " 个", null, null, 0,
                     sb.ToString(),
                     "确认每处是「忘启用」还是「确实不要」：前者勾上启用，后者删掉。"));
        }
    }
}
