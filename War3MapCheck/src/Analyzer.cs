/*
 * Runs static checks over the function bodies of a parsed map script and appends one Finding per
 * triggered rule to a shared list. CheckCrash3 calls each rule in a fixed sequence on the same
 * model, so findings appear in that order. The rules shown scan joined function text with regular
 * expressions. RuleCheckCondRisk and RuleFakeLock both resolve a trigger variable to its condition
 * function through CondFuncOf and then inspect that function's body. RuleHandleAcrossDispatch
 * collects save, load, destroy and flush events on YDLOC slots per function, then uses the Hx
 * helpers to test what happens to a slot between a store and a later use.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace War3MapCheck
{
    internal static partial class Analyzer
    {
        const double 地图世界半径 = 30784;

        /// <summary>
        /// Each rule only appends to F and none reads what an earlier rule added, so reordering
        /// these calls changes only the order of findings in the report.
        /// </summary>
        public static void CheckCrash3(Model m, List<Finding> F)
        {
            RuleFakeLock(m, F);
            RuleHandleAcrossDispatch(m, F);
            RuleHandleFeedNative(m, F);
            RulePerfHotPaths(m, F);
            RuleCheckCondRisk(m, F);
            RuleUiCallbackReentry(m, F);
            RuleIgnoreBypassGuard(m, F);
            RuleSlotLifecycle(m, F);
            RuleUnlockApis(m, F);
            RuleHalfCompiled(m, F);
            RuleDanglingLocalRead(m, F);
            RuleReadBeforeWrite(m, F);
            RuleZeroMul(m, F);
            RuleCondOrderRisk(m, F);
            RuleWtgDisabledNodes(m, F);
            RuleSameFrameCreateDestroy(m, F);
            RuleObjTextSuspicious(m, F);
            RuleObjZeroScale(m, F);
        }

        // 用「目标触发器的【条件函数】里是否依赖事件上下文」来判风险：
        //   TriggerEvaluate 求值时上下文继承自派发方（或为空），条件里若出现
        //   GetTriggerUnit / GetEventDamage / GetEvent* 等，会被算成 false（静默不执行）。
        // 误报控制：只把「出现下面这些事件上下文读取」的条件算进去，并列出是哪个。
        //     GetTriggeringTrigger() 几乎每个 GUI 条件都有（YDLOC 长循环也在用），不算风险。
        static void RuleCheckCondRisk(Model m, List<Finding> F)
        {
            // The map is rebuilt from the whole script on every call; RuleFakeLock builds its own
            // copy the same way.
            var condOf = CondFuncOf(m);                                                 // 目标触发器 → 条件函数名
            var ctx = new Regex(@"\b(GetTriggerUnit|GetTriggerPlayer|GetEventDamage|GetEventDamageSource|"
                + @"GetEventTargetUnit|GetTriggerWidget|GetSpellAbilityUnit|GetSpellTargetUnit|"
                + @"GetOrderedUnit|GetOrderTargetUnit|GetDyingUnit|GetKillingUnit|GetEnteringUnit|"
                + @"GetLeavingUnit|GetManipulatedItem|GetManipulatingUnit|GetSoldUnit|GetBuyingUnit|"
                + @"GetSellingUnit|GetEventPlayerChatString|GetTriggerEventId|GetSpellTargetX|"
                + @"GetSpellTargetY|GetIssuedOrderId|GetEventPlayerState|"
                + @"DzGetTriggerUIEventFrame|DzGetTriggerSyncData|DzGetTriggerSyncPlayer)\b");

            // 派发点：TriggerExecute(触发器变量)，且前几行有 TriggerEvaluate(同一变量)（即「检查条件」派发），
            //   该触发器变量是常量 gg_trg_... 或临时局部
            var hits = new Dictionary<string, int>();                                  // 目标触发器 → 风险派发点数
            // This holds the union of context readers over all dispatch sites of one target, so
            // the report lists each reader name once per target.
            var kinds = new Dictionary<string, HashSet<string>>();                     // 目标触发器 → 依赖的事件上下文
            foreach (FuncInfo f in m.Funcs)
            {
                // Functions with a null or empty body are skipped here and in every other
                // per-function loop below.
                if (f.Body == null || f.Body.Count == 0) continue;
                // 局部变量 → 实际触发器的常量名（如 set t = gg_trg_X）
                var tmpTo = new Dictionary<string, string>();
                for (int i = 0; i < f.Body.Count; i++)
                {
                    string L = f.Body[i];
                    // The pattern is anchored at line end, so only a bare assignment of a gg_trg_
                    // constant is recorded. A later assignment to the same local overwrites the
                    // entry. The map is reset per function, so aliases never carry across
                    // functions.
                    var ms = Regex.Match(L, @"set\s+([A-Za-z_]\w*)\s*=\s*(gg_trg_[A-Za-z_0-9]+)\s*$");
                    if (ms.Success) { tmpTo[ms.Groups[1].Value] = ms.Groups[2].Value; continue; }
                    // Only the first TriggerExecute on a line is examined, and its argument must
                    // be a plain identifier.
                    var me = Regex.Match(L, @"TriggerExecute\(\s*([A-Za-z_0-9]+)\s*\)");
                    if (!me.Success) continue;
                    string tvar = me.Groups[1].Value;
                    // 前 6 行内有 TriggerEvaluate(同一变量) 才算「检查条件」派发
                    bool isCheckCond = false;
                    for (int j = Math.Max(0, i - 6); j < i; j++)
                        if (Regex.IsMatch(f.Body[j], @"TriggerEvaluate\(\s*" + Regex.Escape(tvar) + @"\s*\)"))
                        { isCheckCond = true; break; }
                    if (!isCheckCond) continue;
                    string realVar;
                    // A direct gg_trg_ argument is used as is. A local is resolved only through an
                    // earlier recorded assignment, so an unresolved local drops the site.
                    if (tvar.StartsWith("gg_trg_", StringComparison.Ordinal)) realVar = tvar;
                    else if (!tmpTo.TryGetValue(tvar, out realVar)) continue;
                    string cond; if (!condOf.TryGetValue(realVar, out cond)) continue;
                    // Targets with no recorded condition, or whose condition function is unknown
                    // or has no body, are not reported.
                    FuncInfo cf; if (!m.ByName.TryGetValue(cond, out cf) || cf.Body == null) continue;
                    string ctxSrc = string.Join("\n", cf.Body);
                    // Distinct keeps one entry per reader name, so a condition calling
                    // GetTriggerUnit three times contributes it once.
                    var got = ctx.Matches(ctxSrc).Cast<Match>().Select(x => x.Groups[1].Value).Distinct().ToList();
                    if (got.Count == 0) continue;                                        // 条件不依赖事件上下文 → 安全
                    // The count is per dispatch site. Two sites dispatching the same target with
                    // context-reading conditions give that target a count of 2.
                    hits[realVar] = (hits.TryGetValue(realVar, out int c) ? c : 0) + 1;
                    if (!kinds.TryGetValue(realVar, out var st)) { kinds[realVar] = st = new HashSet<string>(); }
                    foreach (string g in got) st.Add(g);
                }
            }
            // No finding is emitted when no site qualified.
            if (hits.Count == 0) return;
            var lines = new List<string>();
            // Only the 18 targets with the most risky sites are listed; the headline count still
            // uses every target in hits.
            foreach (KeyValuePair<string, int> kv in hits.OrderByDescending(x => x.Value).Take(18))
                lines.Add(string.Format("{0}（被「检查条件」派发 {1} 处）条件里用了：{2}", kv.Key, kv.Value, string.Join("/", kinds[kv.Key])));
            var sb = new StringBuilder();
            sb.AppendLine("以下目标触发器的条件函数依赖【事件上下文】。它们现在被「检查条件」派发：" + hits.Count + " 个目标");
            sb.AppendLine("TriggerEvaluate 求值时上下文是派发方的（或空的），条件会算出 false —— 动作不执行。");
            sb.AppendLine(TopList(lines, 18));
            F.Add(Mk("崩图", "中危", "改成「检查条件」会误判的目标：" + hits.Count + " 个（条件依赖事件上下文）", null, null, 0, sb.ToString(),
                "这些目标的「条件」是按它自己的事件写的（拿触发单位/伤害值/触发玩家等），被别的触发器派发调用时这些值不对。\n→ 这类派发点必须保持「无视条件」；已改成「检查条件」的，要么回退，要么把条件改成不依赖上下文。\n（注：GetTriggeringTrigger() 几乎每个 GUI 条件都有，属于 YDLOC 常规写法，不在此列。）"));
        }

        /// <summary>
        /// Each non-empty body is joined with newlines and followed by a line break, so matches
        /// from adjacent functions are separated by a newline. A null Funcs list yields an empty
        /// string.
        /// </summary>
        static string AllText(Model m)
        {
            var sb = new StringBuilder();
            if (m.Funcs != null)
                foreach (FuncInfo f in m.Funcs)
                    if (f.Body != null && f.Body.Count > 0) sb.AppendLine(string.Join("\n", f.Body));
            return sb.ToString();
        }

        /// <summary>
        /// Keys come from group 1 and values from group 2 of each RX.AddCond match. If the same key
        /// matches twice, the later match in script order wins.
        /// </summary>
        static Dictionary<string, string> CondFuncOf(Model m)
        {
            var map = new Dictionary<string, string>();
            foreach (Match mc in RX.AddCond.Matches(AllText(m)))
                map[mc.Groups[1].Value] = mc.Groups[2].Value;
            return map;
        }

        /// <summary>
        /// Removes every whitespace character, and treats null as empty, so "a = b" and "a=b"
        /// compare equal.
        /// </summary>
        static string Norm(string s) { return Regex.Replace(s ?? "", @"\s+", ""); }
        /// <summary>
        /// With 20 items and n = 18, this gives 18 bullet lines plus one line noting 2 more. The
        /// trailing newline is trimmed so callers can AppendLine the result.
        /// </summary>
        static string TopList(List<string> items, int n) {
            var sb = new StringBuilder();
            foreach (string it in items.Take(n)) sb.AppendLine("· " + it);
            if (items.Count > n) sb.AppendLine("…另有 " + (items.Count - n) + " 处，详见「" + items.Count + " 处」的完整列表（导出报告可看）");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// For each function that disables its own triggering trigger, the rule counts matching
        /// enable and disable calls. It then checks whether the owning trigger's condition mentions
        /// IsTriggerEnabled. Each trigger key is sorted into fake, real and only-off sets.
        /// </summary>
        static void RuleFakeLock(Model m, List<Finding> F)
        {
            var condOf = CondFuncOf(m);
            var fake = new HashSet<string>();
            var onlyOff = new HashSet<string>();
            var real = new HashSet<string>();
            var fakeList = new List<string>();
            var offList = new List<string>();
            foreach (FuncInfo f in m.Funcs)
            {
                if (f.Body == null || f.Body.Count == 0) continue;
                string src = string.Join("\n", f.Body);
                // This quick filter needs the exact spacing-free text. A function that only has a
                // spaced variant is skipped before the whitespace-tolerant counts below run.
                if (src.IndexOf("DisableTrigger(GetTriggeringTrigger())", StringComparison.Ordinal) < 0) continue;
                int offCnt = Regex.Matches(src, @"DisableTrigger\(\s*GetTriggeringTrigger\(\)\s*\)").Count;
                int onCnt = Regex.Matches(src, @"EnableTrigger\(\s*GetTriggeringTrigger\(\)\s*\)").Count;
                // Without an owning trigger, tvar stays empty, so guarded stays false and the
                // function name serves as the report key.
                TriggerInfo t = Attr(m, f);
                string tvar = t != null ? t.Var : "";
                string key = t != null ? t.Key : f.Name;
                bool guarded = false;
                string cond; FuncInfo cf;
                // Guarded is a plain substring test on the whole condition body. Any
                // IsTriggerEnabled call counts, whatever its argument.
                if (tvar.Length > 0 && condOf.TryGetValue(tvar, out cond) && m.ByName.TryGetValue(cond, out cf) && cf.Body != null)
                    guarded = string.Join("\n", cf.Body).IndexOf("IsTriggerEnabled", StringComparison.Ordinal) >= 0;
                // Set.Add returning false keeps a trigger reached from several functions to one
                // only-off entry, listed with the first function's disable count.
                if (onCnt == 0 && onlyOff.Add(key))
                    offList.Add(string.Format("{0}（关 {1} 次 / 开 0 次）", key, offCnt));
                // An unguarded function is fake whether or not it re-enables. A guarded one counts
                // as real only if it also re-enables; a guarded one that never re-enables appears
                // only in the only-off list.
                if (!guarded)
                {
                    if (fake.Add(key)) fakeList.Add(key + (onCnt == 0 ? "（顺带：只关不开）" : ""));
                }
                else if (onCnt > 0) real.Add(key);
            }
            // The rule stays silent only when there is neither a fake lock nor an only-off
            // trigger; real locks alone produce no finding.
            if (fake.Count == 0 && onlyOff.Count == 0) return;
            int fakeCnt = fake.Count, offCnt2 = onlyOff.Count, realCnt = real.Count;
            var sb = new StringBuilder();
            // The lock total is fake plus real. Guarded triggers that never re-enable are left out
            // of this total and counted only in the only-off line.
            sb.AppendLine("用「动作开头 DisableTrigger(自己)」当重入锁的触发器：" + (fakeCnt + realCnt) + " 个");
            sb.AppendLine("  其中条件函数里有 IsTriggerEnabled(GetTriggeringTrigger())（锁真的生效）：" + realCnt + " 个");
            sb.AppendLine("  条件函数里【没有】IsTriggerEnabled（= 假锁，挡不住任何显式派发）：" + fakeCnt + " 个");
            sb.AppendLine("  只关不开（执行过一次后就被永久跳过）：" + offCnt2 + " 个");
            if (fakeList.Count > 0)
            {
                sb.AppendLine("—— 假锁清单 ——");
                sb.AppendLine(TopList(fakeList, 18));
            }
            if (offList.Count > 0)
            {
                sb.AppendLine("—— 只关不开 ——");
                sb.AppendLine(TopList(offList, 12));
            }
            // Severity drops to a hint when every reported trigger is merely only-off.
            F.Add(Mk("崩图", fakeCnt > 0 ? "中危" : "提示", "「DisableTrigger(自己)」被当成重入锁，但有 " + fakeCnt + " 个是假锁（条件里没有 触发器已启用）", null, null, 0, sb.ToString(),
                "实测：TriggerExecute / TriggerEvaluate 都不受 DisableTrigger 影响，所以「动作开头关自己」这句本身什么也挡不住。\n想让锁真的生效：在该触发器的【条件】里加一条「触发器已启用(自己)」；\n若它被别的触发器用「无视条件」派发，则必须保证派发方也用「检查条件」，否则锁仍然无效。\n「只关不开」的那批要单独确认是不是有意为之（它只会执行一次）。"));
        }

        /// <summary>
        /// Normalises a slot key so that trivially different spellings compare equal. For example
        /// "(i + 0)" becomes "i", while "k+01" stays as is, because the lookahead refuses to strip
        /// a zero followed by another hex digit.
        /// </summary>
        static string HxKeyNorm(string s)
        {
            s = Norm(s ?? "");
            s = s.Replace("(", "").Replace(")", "");
            s = Regex.Replace(s, @"[-+]0(\.0+)?(?![0-9A-Fa-f])", "");
            return s;
        }

        /// <summary>
        /// Builds the dictionary key as kind, normalised page passed through SlotPKey with "YDLOC",
        /// and normalised key, separated by "|". Events collected for the same slot therefore share
        /// one list.
        /// </summary>
        static string HxKeyOf(string kind, string page, string key)
        {
            return Norm(kind) + "|" + SlotPKey("YDLOC", Norm(page)) + "|" + HxKeyNorm(key);
        }

        /// <summary>
        /// Converts each event's source line to a body index with SrcLine - fn.Start - 1 and tests
        /// the open interval (from, to), so events exactly at either end do not count. It returns
        /// true at the first event in range, not on notLine (unless notLine is negative), for which
        /// SlotPathIsPrefix(path, ev.Path) holds.
        /// </summary>
        static bool HxHasIn(Dictionary<string, List<SlotEv>> map, string key, int from, int to, List<string> path, FuncInfo fn, int notLine)
        {
            List<SlotEv> list;
            if (!map.TryGetValue(key, out list)) return false;
            foreach (SlotEv ev in list)
            {
                int idx = ev.SrcLine - fn.Start - 1;
                if (idx <= from || idx >= to) continue;
                if (notLine >= 0 && ev.SrcLine == notLine) continue;
                if (SlotPathIsPrefix(path, ev.Path)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the largest body index strictly inside (from, to) that passes the same path
        /// test, or -1 when none does. With events at 3, 6 and 9 and a window (2, 8), the result is
        /// 6.
        /// </summary>
        static int HxLastBefore(Dictionary<string, List<SlotEv>> map, string key, int from, int to, List<string> path, FuncInfo fn)
        {
            int last = -1;
            List<SlotEv> list;
            if (!map.TryGetValue(key, out list)) return -1;
            foreach (SlotEv ev in list)
            {
                int idx = ev.SrcLine - fn.Start - 1;
                if (idx > from && idx < to && SlotPathIsPrefix(path, ev.Path) && idx > last) last = idx;
            }
            return last;
        }

        /// <summary>
        /// The rule returns early unless some body mentions YDLOC. It then works per function: it
        /// indexes YDLOC slot events, reports double destroys, and for each created store followed
        /// by a use across a matching break line decides between crash, dirty and leak.
        /// </summary>
        static void RuleHandleAcrossDispatch(Model m, List<Finding> F)
        {
            bool anyYdloc = false;
            foreach (FuncInfo f in m.Funcs)
                if (f.Body != null && f.Body.Count > 0 && f.Body.Any(l => l.IndexOf("YDLOC", StringComparison.Ordinal) >= 0))
                { anyYdloc = true; break; }
            if (!anyYdloc) return;

            int crossCnt = 0;
            var crash = new List<string>();
            var dirty = new List<string>();
            var leak = new List<string>();
            var crashTrg = new HashSet<string>(StringComparer.Ordinal);
            foreach (FuncInfo f in m.Funcs)
            {
                if (f.Body == null || f.Body.Count == 0) continue;
                string src = string.Join("\n", f.Body);
                if (src.IndexOf("YDLOC", StringComparison.Ordinal) < 0) continue;
                TriggerInfo t = Attr(m, f);
                string owner = t != null ? t.Key : f.Name;
                var paths = SlotPaths(f.Body);
                // lineAt maps a character offset in src to a body line index. Entries outside the
                // body are skipped below, which guards against matches in text that does not map
                // to a line.
                int[] lineAt = SlotLineIndex(src);
                var created = new Dictionary<string, List<SlotEv>>(StringComparer.Ordinal);
                var saves = new Dictionary<string, List<SlotEv>>(StringComparer.Ordinal);
                var destroys = new Dictionary<string, List<SlotEv>>(StringComparer.Ordinal);
                var loads = new Dictionary<string, List<SlotEv>>(StringComparer.Ordinal);
                var flushes = new List<SlotEv>();

                foreach (Match ms in SlotSaveRx.Matches(src))
                {
                    var args = SlotCallArgs(src, ms.Index + ms.Length - 1);
                    // A save needs at least four arguments with a first argument of exactly YDLOC
                    // after whitespace removal. Pages containing ydl_triggerstep are excluded from
                    // saves and loads alike.
                    if (args == null || args.Count < 4 || Norm(args[0]) != "YDLOC" || args[1].IndexOf("ydl_triggerstep", StringComparison.Ordinal) >= 0) continue;
                    int ln = lineAt[ms.Index];
                    if (ln < 0 || ln >= f.Body.Count) continue;
                    string key = HxKeyOf(ms.Groups[1].Value, args[1], args[2]);
                    SlotEv ev = SlotEvMake(f, ln, paths, ms.Groups[1].Value, "YDLOC", args[1], args[2], "", false, owner);
                    SlotEvAdd(saves, key, ev);
                    // Every save is recorded, but only those whose line also matches HxCreatedRx
                    // start a store-to-use check.
                    if (HxCreatedRx.IsMatch(f.Body[ln])) SlotEvAdd(created, key, ev);
                }
                foreach (Match ml in SlotLoadRx.Matches(src))
                {
                    var args = SlotCallArgs(src, ml.Index + ml.Length - 1);
                    if (args == null || args.Count < 3 || Norm(args[0]) != "YDLOC" || args[1].IndexOf("ydl_triggerstep", StringComparison.Ordinal) >= 0) continue;
                    int ln = lineAt[ml.Index];
                    if (ln < 0 || ln >= f.Body.Count) continue;
                    string key = HxKeyOf(ml.Groups[1].Value, args[1], args[2]);
                    SlotEvAdd(loads, key, SlotEvMake(f, ln, paths, ml.Groups[1].Value, "YDLOC", args[1], args[2], "", false, owner));
                }
                foreach (Match md in SlotRawDestroyRx.Matches(src))
                {
                    var args = SlotCallArgs(src, md.Index + md.Length - 1);
                    if (args == null || args.Count < 1) continue;
                    // A destroy counts only when its argument is exactly one load expression from
                    // YDLOC; anything wrapped or computed is ignored.
                    SlotRef sr = SlotExactLoad(args[0]);
                    if (sr == null || sr.Ht != "YDLOC") continue;
                    int ln = lineAt[md.Index];
                    if (ln < 0 || ln >= f.Body.Count) continue;
                    string key = HxKeyOf(sr.Kind, sr.Pg, sr.Key);
                    SlotEvAdd(destroys, key, SlotEvMake(f, ln, paths, sr.Kind, sr.Ht, sr.Pg, sr.Key, md.Groups[1].Value, false, owner));
                }
                foreach (Match mf in HxFlushRx.Matches(src))
                {
                    int ln = lineAt[mf.Index];
                    if (ln < 0 || ln >= f.Body.Count) continue;
                    flushes.Add(SlotEvMake(f, ln, paths, "", "YDLOC", "", "", "", false, owner));
                }
                // Functions with no created store are skipped entirely, including the
                // double-destroy check.
                if (created.Count == 0) continue;

                // ② 同一个槽被销毁两次、中间没有重建
                foreach (KeyValuePair<string, List<SlotEv>> kv in destroys)
                {
                    // Every ordered pair is tested, so three unrebuilt destroys of one slot yield
                    // up to three entries.
                    var list = kv.Value;
                    for (int a = 0; a < list.Count; a++)
                        for (int b = a + 1; b < list.Count; b++)
                        {
                            SlotEv first = list[a], second = list[b];
                            if (!SlotPathIsPrefix(first.Path, second.Path)) continue;
                            // A save strictly between the two destroys counts as a rebuild and
                            // clears the pair.
                            if (HxHasIn(saves, kv.Key, first.SrcLine - f.Start - 1, second.SrcLine - f.Start - 1, first.Path, f, -1)) continue;
                            crashTrg.Add(owner);
                            if (crash.Count < 60)
                                crash.Add(owner + "（第 " + first.SrcLine + " 行删 → 第 " + second.SrcLine + " 行又删）：② 同一个槽被销毁两次、中间没有重建 → 第二次删的是已回收的句柄号\n     删：" + Trunc(first.Text, 90));
                        }
                }

                // 存 → 等待 → 用
                foreach (KeyValuePair<string, List<SlotEv>> kv in created)
                    foreach (SlotEv store in kv.Value)
                    {
                        int storeIdx = store.SrcLine - f.Start - 1;
                        List<SlotEv> uses;
                        if (!loads.TryGetValue(kv.Key, out uses)) continue;
                        foreach (SlotEv use in uses)
                        {
                            int useIdx = use.SrcLine - f.Start - 1;
                            // Only later loads of the same slot on a path accepted by
                            // SlotPathIsPrefix are candidate uses.
                            if (useIdx <= storeIdx || !SlotPathIsPrefix(store.Path, use.Path)) continue;
                            bool crosses = false;
                            for (int j = storeIdx + 1; j < useIdx; j++)
                                if (HxBreakRx.IsMatch(f.Body[j])) { crosses = true; break; }
                            if (!crosses) continue;
                            crossCnt++;
                            int lastSave = HxLastBefore(saves, kv.Key, storeIdx, useIdx, store.Path, f);
                            int lastDestroy = HxLastBefore(destroys, kv.Key, storeIdx, useIdx, store.Path, f);
                            int lastFlush = -1;
                            foreach (SlotEv fl in flushes)
                            {
                                int idx = fl.SrcLine - f.Start - 1;
                                // The path test is reversed here, with the flush path as the first
                                // argument, unlike the save and destroy lookups.
                                if (idx > storeIdx && idx < useIdx && SlotPathIsPrefix(fl.Path, store.Path) && idx > lastFlush) lastFlush = idx;
                            }
                            bool useDestroys = SlotRawDestroyRx.IsMatch(use.Text) || SlotZmsRx.IsMatch(use.Text);
                            bool useResaves = !useDestroys && Regex.IsMatch(use.Text, @"^\s*call\s+Save\w+Handle\s*\(");
                            // A slot is destroyed when the last in-window destroy comes after the
                            // last in-window save. For example, store at 2, destroy at 5, use at 8
                            // with no save gives lastSave -1, lastDestroy 5, so destroyed is true.
                            bool destroyed = lastDestroy > 0 && lastDestroy > lastSave;
                            bool flushed = lastFlush > 0 && lastFlush > lastSave && lastFlush > lastDestroy;
                            bool moved = false;
                            List<SlotEv> inWindow;
                            if (loads.TryGetValue(kv.Key, out inWindow))
                                foreach (SlotEv ld in inWindow)
                                {
                                    int idx = ld.SrcLine - f.Start - 1;
                                    // A load in the window on a line that also saves means the
                                    // object was moved to another slot, so a later overwrite is
                                    // not reported as a leak.
                                    if (idx > storeIdx && idx < useIdx && SlotPathIsPrefix(store.Path, ld.Path) && SlotSaveRx.IsMatch(f.Body[idx]))
                                    { moved = true; break; }
                                }
                            // Overwritten requires an in-window save, no in-window destroy, and no
                            // move.
                            bool overwritten = lastSave > 0 && lastDestroy < 0 && !moved;
                            string where = owner + "（第 " + store.SrcLine + " 行存 → 第 " + use.SrcLine + " 行用）";
                            string why = null;
                            // The checks are ordered. A use that is itself a destroy or a zms call
                            // after a destroy gets no reason, and because lastDestroy is then
                            // non-negative it is not reported as a leak either.
                            if (destroyed && !useDestroys && !useResaves)
                                why = "① 等待窗口里这个槽已被销毁、之后没重建，用点还拿它喂接口 → 用失效句柄";
                            else if (flushed)
                                why = "③ 等待窗口里这个槽被清槽、之后没重建 → 用点读到的是空";
                            else if (destroyed && useResaves)
                                why = "⑤ 这个槽已被销毁、之后没重建，又把失效句柄搬去了别处（看接收方用不用它）";
                            string line = where + "：" + why + "\n     存：" + Trunc(store.Text, 90) + "\n     用：" + Trunc(use.Text, 90);
                            // Case ⑤ goes to the dirty list and the other reasons go to the crash
                            // list. Each list keeps at most 60 entries, and the summary counts use
                            // the capped lengths.
                            if (why != null && why.StartsWith("⑤", StringComparison.Ordinal))
                            {
                                if (dirty.Count < 60) dirty.Add(line);
                            }
                            else if (why != null)
                            {
                                crashTrg.Add(owner);
                                if (crash.Count < 60) crash.Add(line);
                            }
                            else if (overwritten && leak.Count < 60)
                                leak.Add(where + "：④ 等待窗口里同一个槽被覆盖写、旧对象没人删 → 丢了句柄（点特效不会自己消失，会一直站着）");
                        }
                    }
            }

            var sb = new StringBuilder();
            sb.AppendLine("【口径已改 v3.28.12】只报「这一段等待里，这个槽确实被动过」的；只是跨了等待、没人动过的，不再报警。");
            sb.AppendLine("同一函数内「存句柄 → 跨帧等待 → 再取出来用」共 " + crossCnt + " 处（旧口径全报，现降为统计）。");
            // The trigger count comes from crashTrg, which is not capped, so it can exceed the
            // number of listed crash lines once the 60-entry limit is reached.
            sb.AppendLine("其中：能坐实会崩的 " + crash.Count + " 处（涉及 " + crashTrg.Count + " 个触发器）；把作废句柄搬去别处的脏写法 " + dirty.Count + " 处；窗口内被覆盖写（丢句柄）" + leak.Count + " 处。");
            sb.AppendLine("为什么「等待」本身不算：对象得有人删才会失效；逆天变量的槽也不会因为对象活着就延后清 —— 清槽只看代码跑没跑完。");
            if (crash.Count > 0)
            {
                sb.AppendLine("—— 能坐实会崩的 ——");
                foreach (string s in crash) sb.AppendLine("· " + s);
            }
            if (dirty.Count > 0)
            {
                sb.AppendLine("—— 脏写法（搬了作废的句柄，接收方多数会重建，暂不算崩）——");
                foreach (string s in dirty) sb.AppendLine("· " + s);
            }
            if (leak.Count > 0)
            {
                sb.AppendLine("—— 会漏（特效一直站着）——");
                foreach (string s in leak) sb.AppendLine("· " + s);
            }
            // Severity is medium only when a crash was found; otherwise the finding is still added
            // as a hint carrying the statistics.
            F.Add(Mk("崩图", crash.Count > 0 ? "中危" : "提示",
                "跨派发/等待持有句柄：能坐实会崩 " + crash.Count + " 处（脏写法 " + dirty.Count + " 处；只是跨了等待、没人动过的 " + crossCnt + " 处）",
                null, null, 0, sb.ToString(),
                "改法：① 把「使用 / 销毁」挪到等待之前；② 每个句柄只销毁一次、销毁后不再用；\n③ 同一段时间里别让同一个槽换对象（第二轮要用新名字，或先把上一轮删干净再写）。\n⚠\uFE0F 「句柄 != null」判不出失效句柄（槽里存的还是旧号码），别拿它当修法。"));
            // Leaks produce a second, separate finding in the leak category, in addition to their
            // listing above.
            if (leak.Count > 0)
            {
                var lb = new StringBuilder();
                lb.AppendLine("同一个逆天变量的槽，在还没删/还没用完的时候被【重新赋值】了：" + leak.Count + " 处。");
                lb.AppendLine("槽里存的是一个号码；被覆盖之后，先前那个对象的号码就再也拿不回来了 ——");
                lb.AppendLine("点特效（建在坐标上的那种）不会自己消失，会一直站在场上（有 stand 动作就一直播）。");
                lb.AppendLine("改法：① 覆盖之前先把上一个删掉；② 或者每一轮换一个变量名（别复用同一个槽）。");
                lb.AppendLine("—— 命中的位置 ——");
                foreach (string s in leak) lb.AppendLine("· " + s);
                F.Add(Mk("泄露", "中危", "同一个句柄槽被覆盖写、前面的特效丢了句柄：" + leak.Count + " 处（会一直站在场上）", null, null, 0, lb.ToString(),
                    "点特效不会自己消失，丢了句柄就永远删不掉：覆盖写之前先把上一个删掉，或者每轮换一个变量名。"));
            }
        }
    }
}
