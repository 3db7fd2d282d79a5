/*
 * Four analysis rules scan the model's script text and function bodies, and each appends at most
 * one Finding, built with Mk, to the shared list F. Every rule counts regex matches, returns
 * without adding anything when its count is zero, and otherwise builds a multi-line detail report
 * with a StringBuilder. The UI callback rule uses three helpers in order: AddUiCb collects mouse
 * enter/leave callbacks, HasZmsUiGuard skips callbacks that already have a guard, and
 * CollectUiMods follows calls up to two hops for UI-changing calls. The rules share no state apart
 * from F.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    internal static partial class Analyzer
    {
        private static void RuleHandleFeedNative(Model m, List<Finding> F)
        {
            // Group 1 is the called native and group 2 is the handle type of a Load…Handle( call
            // inside its arguments on the same line, before any semicolon; for example, "call
            // DestroyEffect(LoadEffectHandle(ht,0,1))" gives DestroyEffect and Effect.
            var rxLoad = new Regex(@"\bcall\s+([A-Za-z_][A-Za-z0-9_]*)\s*\([^;\n]*?Load(\w+)Handle\(");
            // Despite the name, this is keyed by handle type, not by native, and counts calls per
            // type.
            var perNat = new Dictionary<string, int>();
            var perPair = new Dictionary<string, int>();
            var effFeeds = new List<string>();
            foreach (var line in AllText(m).Split('\n'))
            {
                // A cheap substring prefilter, so the regex only runs on lines that mention Load.
                if (line.IndexOf("Load", StringComparison.Ordinal) < 0) continue;
                foreach (Match q in rxLoad.Matches(line))
                {
                    string nat = q.Groups[1].Value, ht = q.Groups[2].Value;
                    perNat[ht] = perNat.TryGetValue(ht, out int c0x) ? c0x + 1 : 1;
                    // The key joins the native and the handle type with a fullwidth slash, and
                    // feeds the Top12 listing below.
                    string pk = nat + "／" + ht;
                    perPair[pk] = perPair.TryGetValue(pk, out int c1) ? c1 + 1 : 1;
                    // Capped at 400 entries so that very large scripts do not grow the list
                    // without bound; it is grouped by native later.
                    if (ht == "Effect" && effFeeds.Count < 400) effFeeds.Add(nat + "（特效句柄）");
                }
            }

            // This is the sum of the per-type counts; no matches means no finding.
            int total = perNat.Values.Sum(); if (total == 0) return;
            var sb = new StringBuilder();
            sb.AppendLine("直接从哈希表读出句柄、不判空就喂给 native 的调用：共 " + total + " 处");
            foreach (var kv in perNat.OrderByDescending(x => x.Value)) sb.AppendLine("  " + kv.Key + " 句柄：" + kv.Value + " 处");
            sb.AppendLine("—— 调用分布 Top12 ——");
            foreach (var kv in perPair.OrderByDescending(x => x.Value).Take(12)) sb.AppendLine("  " + kv.Key + "：" + kv.Value + " 处");
            if (effFeeds.Count > 0)
            {
                sb.AppendLine("—— 特效句柄相关接口（崩点最常落在平台插件里）——");
                // Identical entries are grouped, sorted by how often they occur, and the first ten
                // are printed as text like "DestroyEffect（特效句柄）×3".
                sb.AppendLine(string.Join("、", effFeeds.GroupBy(x => x).OrderByDescending(g => g.Count()).Select(g => g.Key + "×" + g.Count()).Take(10)));
            }
            F.Add(Mk("崩图", "提示",
                "读句柄直喂 native（未判空）：" + total + " 处，特效类最危险",
                null, null, 0, sb.ToString(),
                "读出来可能是 null（键没写过/被 Flush）或已失效对象；特效句柄尤其危险——它会在动画播完时自己消失。\n优先处理特效类：在调用前加「句柄 != null」判断。"));
        }

        private static void RulePerfHotPaths(Model m, List<Finding> F)
        {
            string s = AllText(m);
            var periods = new List<double>();
            // A timer counts only when group 3 is exactly "true" (periodic) and group 2 parses
            // with the invariant culture, so "0.03" parses the same way on any system locale.
            foreach (Match q in RX.TimerStart.Matches(s))
            { double d; if (double.TryParse(q.Groups[2].Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) && q.Groups[3].Value == "true") periods.Add(d); }
            // The 0.031 limit leaves slack around a written 0.03; for example, 0.03 counts as hot
            // and 0.05 does not.
            int hotP = periods.Count(x => x <= 0.031);                 // 1.27 下 =0 实际≈每帧
            int exec = Regex.Matches(s, @"EXExecuteScript\(").Count;   // 现拼/查 slk，最重的写法之一
            int execInCond = 0, execInTimerFn = 0;
            foreach (var f in m.Funcs)
            {
                if (f.Body == null) continue;
                // Calls in a function whose name ends in Conditions are counted there first, so a
                // function that also has timer children is never counted twice.
                int c = Regex.Matches(string.Join("\n", f.Body), @"EXExecuteScript\(").Count; if (c == 0) continue;
                if (f.Name.EndsWith("Conditions", StringComparison.Ordinal)) execInCond += c;
                else if (f.TimerChildren != null && f.TimerChildren.Count > 0) execInTimerFn += c;
            }
            // Waits only appear in the report; they do not decide whether the finding is raised.
            int waits = Regex.Matches(s, @"PolledWait|TriggerSleepAction").Count;   // 挂线程（定时器间隔写在 TimerStart 里，已单独计入）
            if (hotP == 0 && exec == 0) return;
            var sb = new StringBuilder();
            sb.AppendLine("周期性定时器：" + periods.Count + " 个，其中周期 ≤0.03 秒（1.27 下 ≈ 每帧）：" + hotP + " 个");
            sb.AppendLine("EXExecuteScript（现拼 Lua 查 slk）总调用：" + exec + " 处  其中在【条件函数】里：" + execInCond + " 处（每次事件都会求值一次）  在【定时器回调】函数里：" + execInTimerFn + " 处");
            sb.AppendLine("PolledWait / TriggerSleepAction（挂整条线程）：" + waits + " 处（周期定时器里的等待会变成「每周期挂一次」，同时放大句柄失效窗口）");
            F.Add(Mk("卡顿", "提示", "热路径负载：每帧循环 " + hotP + " 个，slk 查询 " + exec + " 处（条件里 " + execInCond + " 处）", null, null, 0, sb.ToString(),
                "① 周期 ≤0.03 秒的循环等于每帧都在跑，能降到 0.05 秒就降；\n② slk 查询是静态数据，整局不变——包一层哈希表缓存（同一个脚本串查一次）即可，尤其在条件里/每帧循环里的那批；\n③ 条件函数里的 EXExecuteScript 每次事件都要现拼 Lua 字符串求值，是最贵的写法。"));
        }

        private static void RuleUiCallbackReentry(Model m, List<Finding> F)
        {
            if (AllText(m).IndexOf("DzFrameSetScript", StringComparison.Ordinal) < 0) return;
            // This matches the ByCode/Block variants that pass a function reference; group 1 is
            // the event code and group 2 is the callback name.
            var rxCode = new Regex(@"DzFrameSetScript(?:ByCode|Block)(?:Async)?\(\s*[^,]+,\s*([0-9]+)\s*,\s*function\s+([A-Za-z_]\w*)\s*,");
            // This matches the plain or Async form whose callback is a quoted name; the ByCode
            // text does not fit its "Async?(" shape, so no line is counted by both patterns.
            var rxName = new Regex(@"DzFrameSetScript(?:Async)?\(\s*[^,]+,\s*([0-9]+)\s*,\s*""([^""]+)""\s*,");
            // Maps each callback name to how many times it was registered for enter or leave.
            var cb = new Dictionary<string, int>();
            foreach (var line in AllText(m).Split('\n'))
            {
                if (line.IndexOf("DzFrameSetScript", StringComparison.Ordinal) < 0) continue;
                foreach (Match q in rxCode.Matches(line)) AddUiCb(cb, q.Groups[1].Value, q.Groups[2].Value);
                foreach (Match q in rxName.Matches(line)) AddUiCb(cb, q.Groups[1].Value, q.Groups[2].Value);
            }
            if (cb.Count == 0) return;

            var trigs = new List<string>();
            var ord = new List<string>();
            var byTrig = new Dictionary<string, List<string>>(StringComparer.Ordinal);      // 受影响处 union
            var byTrigFn = new Dictionary<string, List<string>>(StringComparer.Ordinal);    // 命中的界面调用 union
            var byTrigCnt = new Dictionary<string, int>(StringComparer.Ordinal);            // 该触发器挂的 UI 回调数（挂载次数）
            int risky = 0, guarded = 0;
            foreach (var kv in cb)
            {
                // Callbacks with no known function or no body are skipped without being counted.
                FuncInfo fn; if (!m.ByName.TryGetValue(kv.Key, out fn) || fn.Body == null) continue;
                if (HasZmsUiGuard(fn)) { guarded++; continue; }                                 // 已加重入守卫
                // The callback itself is seeded into seen, so a call chain that loops back to it
                // is not scanned again.
                var mods = new HashSet<string>(); var seen = new HashSet<string> { fn.Name };
                CollectUiMods(m, fn, 2, mods, seen);                                           // 调用链 ≤2 跳
                if (mods.Count == 0) continue;
                // Findings are grouped by the trigger section that owns the function when the
                // bridge supplies one; otherwise the callback name is the group key.
                var sec = m.Bridge != null ? m.Bridge.OfFunc(fn.Name) : null;
                string tn = sec != null && sec.Name.Length > 0 ? sec.Name : kv.Key;
                // Only real trigger names go into trigs, which later fills TriggerRefs and the
                // trigger count.
                if (sec != null && sec.Name.Length > 0 && !trigs.Contains(sec.Name)) trigs.Add(sec.Name);
                List<string> u;
                // On the first sight of a group, all three per-group maps are created together,
                // and ord keeps the first-seen order used for the report.
                if (!byTrig.TryGetValue(tn, out u)) { u = new List<string>(); byTrig[tn] = u; byTrigFn[tn] = new List<string>(); byTrigCnt[tn] = 0; ord.Add(tn); }
                byTrigCnt[tn]++;
                risky++;
                foreach (var mm in mods.OrderBy(x => x, StringComparer.Ordinal))
                {
                    if (!byTrigFn[tn].Contains(mm)) byTrigFn[tn].Add(mm);
                    // The matched call is mapped to a GUI node name; empty mappings are left out
                    // of the action list.
                    string nm = JToGui.NodeName(mm); if (nm.Length > 0 && !u.Contains(nm)) u.Add(nm);
                }
            }
            if (risky == 0) return;
            var list = new List<string>();
            foreach (var tn in ord)
            {
                var fns = byTrig[tn];
                // Mapped GUI action names are preferred, and the raw matched calls are the
                // fallback when none mapped.
                list.Add(tn + "（" + byTrigCnt[tn] + " 个回调）→ " + (fns.Count > 0 ? "动作：" + string.Join("、", fns.ToArray()) : "命中：" + string.Join("、", byTrigFn[tn].ToArray())));
            }
            var sb = new StringBuilder();
            sb.AppendLine("通过 DzFrameSetScript / DzFrameSetScriptByCode 注册为【鼠标进入(2)/离开(3)】回调的函数：" + cb.Count + " 个");
            if (guarded > 0) sb.AppendLine("其中已加重入守卫（保护补丁 A，ZMS_UI_LIMIT）：" + guarded + " 个（已跳过）");
            sb.AppendLine("其中在回调里（或其调用链 ≤2 跳内）会同步修改界面： " + risky + " 个（涉及触发器 " + trigs.Count + " 个）");
            sb.AppendLine("实测关联（2026-09-13，某玩家 3 份崩溃日志）：2 份属本族（Game.7E7FEF / Game.268E9E），栈里含 kkapi + War3Plugin 帧、Eax==Esi、13 帧核心块【重复 3 次】；只有 1 份不含插件帧。同类最早可追到 2026-04-27 —— 长期存在、且每次崩点不同。");
            sb.AppendLine(TopList(list, 18));
            var f = Mk("崩图", "高危",
                "平台 UI 回调重入：进入/离开回调里同步改界面 " + risky + " 个",
                null, null, 0, sb.ToString(),
                "平台把鼠标进入/离开派发给回调后，如果回调【同一帧内】就去 DzFrameShow/SetText/SetSize/SetFont/SetTexture，平台会在同一帧再次派发进入/离开 → 回调被重入，JASS 栈嵌套；层数一深就在引擎/插件里崩（崩溃日志里同一段帧重复 2~4 遍）。\n修法（推荐 ①）：① 在回调入口加【重入守卫】（进入时置标志位，已在处理中直接 return）—— 纯本机控制流、零同步风险；\n② 把「改界面」丢到「0 秒 / 下一帧计时器」再执行 —— ⚠\uFE0F 回调本身是【本机事件】，延迟那段里只要混进任何改战局/建句柄的动作就会异步掉线，只有延迟段是【纯界面操作】时才安全。\n实测做法：原函数改名 ZMS_ORG_<名> + 紧跟同名包装，包装里判深度、超阈值直接 return（不怕原函数内部有 return）。");
            if (trigs.Count > 0) f.TriggerRefs.AddRange(trigs);
            F.Add(f);
        }

        /// <summary>
        /// Plain substring test on each body line for either marker name, with no parsing of where
        /// it appears.
        /// </summary>
        private static bool HasZmsUiGuard(FuncInfo fn)
        {
            if (fn.Body == null) return false;
            foreach (var ln in fn.Body)
                if (ln.IndexOf("ZMS_UICB_D", StringComparison.Ordinal) >= 0 || ln.IndexOf("ZMS_UI_LIMIT", StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        private static void AddUiCb(Dictionary<string, int> cb, string evS, string name)
        {
            // Non-numeric codes and codes other than 2 and 3 are dropped; a repeated name
            // increments its count.
            int ev; if (!int.TryParse(evS, out ev)) return;
            if (ev != 2 && ev != 3) return;      // 2=鼠标进入 3=鼠标离开
            if (name.Length == 0) return;
            int c; cb[name] = cb.TryGetValue(name, out c) ? c + 1 : 1;
        }

        /// <summary>
        /// Depth-limited walk of the call graph: called with depth 2, it scans the callback, its
        /// callees at depth 1, and their callees at depth 0, which are scanned but not followed
        /// further.
        /// </summary>
        private static void CollectUiMods(Model m, FuncInfo fn, int depth, HashSet<string> mods, HashSet<string> seen)
        {
            if (fn.Body == null) return;
            foreach (var ln in fn.Body)
                foreach (Match q in UiModRx.Matches(ln)) mods.Add(q.Value);
            if (depth <= 0 || fn.Calls == null) return;
            foreach (var t in fn.Calls)
            {
                FuncInfo f2;
                // seen is shared across branches and marked before the lookup, so a function
                // reachable by two paths, or an unknown name, is handled only once.
                if (!seen.Add(t)) continue;
                if (m.ByName.TryGetValue(t, out f2)) CollectUiMods(m, f2, depth - 1, mods, seen);
            }
        }

        private static void RuleIgnoreBypassGuard(Model m, List<Finding> F)
        {
            // Maps each trigger global (gg_trg_…) to the name of its condition function, as used
            // for the lookup below.
            var condFuncOf = CondFuncOf(m);
            var hit = new Dictionary<string, int>();
            foreach (var f in m.Funcs)
            {
                if (f.Body == null || f.Body.Count == 0) continue;
                // Per function: local variable name to trigger global, filled from lines of the
                // form "set x = gg_trg_…" that end at the line end.
                var tvar = new Dictionary<string, string>();
                for (int i = 0; i < f.Body.Count; i++)
                {
                    string ln = f.Body[i];
                    var mv = Regex.Match(ln, @"set\s+([A-Za-z_]\w*)\s*=\s*(gg_trg_[A-Za-z_0-9]+)\s*$");
                    if (mv.Success) { tvar[mv.Groups[1].Value] = mv.Groups[2].Value; continue; }
                    var mx = Regex.Match(ln, @"TriggerExecute\(\s*([A-Za-z_0-9]+)\s*\)");
                    if (!mx.Success) continue;
                    string arg = mx.Groups[1].Value;
                    bool bypass = false;
                    for (int k = Math.Max(0, i - 6); k < i; k++)
                        if (Regex.IsMatch(f.Body[k], @"TriggerEvaluate\(\s*" + Regex.Escape(arg) + @"\s*\)")) { bypass = true; break; }
                    if (bypass) continue;
                    string key;
                    // The target is either a trigger global written directly or a variable
                    // assigned earlier in this function; unresolved variables are skipped.
                    if (arg.StartsWith("gg_trg_", StringComparison.Ordinal)) key = arg;
                    else if (!tvar.TryGetValue(arg, out key)) continue;
                    string cond;
                    if (!condFuncOf.TryGetValue(key, out cond)) continue;
                    FuncInfo cf;
                    if (!m.ByName.TryGetValue(cond, out cf) || cf.Body == null) continue;
                    // The target counts only if its condition body mentions IsTriggerEnabled
                    // somewhere.
                    if (string.Join("\n", cf.Body).IndexOf("IsTriggerEnabled", StringComparison.Ordinal) < 0) continue;
                    hit[key] = hit.TryGetValue(key, out int c) ? c + 1 : 1;
                }
            }
            if (hit.Count == 0) return;
            var list = new List<string>();
            foreach (var kv in hit.OrderByDescending(x => x.Value).Take(18))
            {
                // When the trigger is unknown, TryGetValue leaves t null and the raw global name
                // is printed instead.
                TriggerInfo t; m.Triggers.TryGetValue(kv.Key, out t);
                list.Add((t != null ? t.Key : kv.Key) + "（被「无视条件」派发 " + kv.Value + " 处）");
            }
            var sb = new StringBuilder();
            sb.AppendLine("目标触发器的【条件】里写了「触发器已启用(自己)」重入锁，但派发方用的是「无视条件」： " + hit.Count + " 个目标");
            sb.AppendLine("「无视条件」= 直接 TriggerExecute，目标的『条件』根本不会被求值 —— 锁形同虚设。");
            sb.AppendLine(TopList(list, 18));
            F.Add(Mk("崩图", "中危",
                "「无视条件」派发绕过了目标的重入锁：" + hit.Count + " 个目标",
                null, null, 0, sb.ToString(),
                "这些目标触发器靠「条件里 IsTriggerEnabled(自己)」当重入锁（作者原意是防止被自己的派发链重入）。但派发方写的是「无视条件」——TriggerExecute 不跑条件、也不受 DisableTrigger 影响 → 锁从来没生效。\n修法：把这些派发点改成「检查条件」（触发器的『运行触发器』节点把条件开关切到「检查条件」），锁才真正生效。"));
        }
    }
}
