/*
 * Defect rules over a parsed map script and its object tables; each rule appends Finding records
 * to the shared list F. Script rules walk m.Funcs, tie each function to its trigger by the first
 * matching FuncToTrigger pair, and match Save/Load or effect calls with shared regexes plus the
 * YdlocPrefixKey and SlotCallArgs helpers. Slot keys are upper-cased and compared ordinally, so
 * "hero" and "HERO" count as one slot. Most rules gather results locally, cap how many they list
 * and report the remainder as a count. CheckCrash4 runs its four rules in a fixed order, so their
 * findings land in F in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    // ========================================================================
    //  “缺陷探测” 类规则（悬空读 / 先读后写 / 死表达式 / 缩放 0 / 特效泄露）
    //  CheckCrash4 依次跑 4 条规则。
    // ========================================================================
    internal static partial class Analyzer
    {
        // ----------------------------------------------------------------
        //  ①「读到的局部变量槽在派发链上从没写过」—— 悬空读 / 漏传参
        //     写入来源：同触发器各函数里的局部 Save，以及派发点写进 ydl_triggerstep 的槽。
        //     紧跟在逗号后的裸参数读（原样拷进另一个槽）不算。
        // ----------------------------------------------------------------
        private static void RuleDanglingLocalRead(Model m, List<Finding> F)
        {
            // 触发器 → 派发点写进 ydl_triggerstep 的 key 集合
            var stepSaves = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // The trigger most recently assigned to ydl_trigger, in script order; it is never
            // reset, so later lines stay attributed to it until the next assignment, and lines
            // before the first assignment are ignored.
            string trig = null;
            foreach (string raw in m.Lines)
            {
                var mm = Regex.Match(raw, @"set\s+ydl_trigger\s*=\s*(gg_trg_[A-Za-z0-9_]+)");
                if (mm.Success) { trig = mm.Groups[1].Value; continue; }
                // Cheap substring test before running the Save regex on the line.
                if (trig == null || !raw.Contains("ydl_triggerstep")) continue;
                foreach (Match sv in SaveCall.Matches(raw))
                {
                    string p, k; int kind;
                    if (YdlocPrefixKey(raw, sv.Index, out p, out k, out kind))
                    {
                        // Only saves whose slot prefix names ydl_triggerstep count as parameters
                        // passed in by the dispatch point; an empty prefix is skipped.
                        if (p.Length == 0 || !p.Contains("ydl_triggerstep")) continue;
                        HashSet<string> sv_g;
                        if (!stepSaves.TryGetValue(trig, out sv_g)) { sv_g = new HashSet<string>(StringComparer.Ordinal); stepSaves[trig] = sv_g; }
                        sv_g.Add(k.ToUpperInvariant());
                    }
                }
            }

            var C = new List<Finding>();
            // Per trigger, the union of local slots saved in any of its functions, so a write in
            // one function satisfies a read in another function of the same trigger.
            var firedTrig = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            var readsByDisp = new Dictionary<string, List<KeyValuePair<string, int>>>(StringComparer.Ordinal);
            foreach (FuncInfo fn in m.Funcs)
            {
                if (fn.Body == null || fn.Body.Count == 0) continue;
                string disp = null;
                // Linear scan; the first pair whose key equals the function name wins, and
                // functions no trigger dispatches are skipped.
                foreach (var kv in m.FuncToTrigger) { if (kv.Key == fn.Name) { disp = kv.Value; break; } }
                if (disp == null) continue;
                string dk = disp;
                HashSet<string> saves;
                if (!firedTrig.TryGetValue(dk, out saves)) { saves = new HashSet<string>(StringComparer.Ordinal); firedTrig[dk] = saves; }
                List<KeyValuePair<string, int>> reads;
                if (!readsByDisp.TryGetValue(dk, out reads)) { reads = new List<KeyValuePair<string, int>>(); readsByDisp[dk] = reads; }
                for (int li = 0; li < fn.Body.Count; li++)
                {
                    string body = fn.Body[li];
                    foreach (Match sv in SaveCall.Matches(body))
                    {
                        string p, k; int kind;
                        // Without braces the inner if belongs to this one: a save is recorded only
                        // when the key parsed and its prefix is local.
                        if (YdlocPrefixKey(body, sv.Index, out p, out k, out kind))
                        if (IsLocalPrefix(p)) saves.Add(k.ToUpperInvariant());
                    }
                    foreach (Match lm in LoadCall.Matches(body))
                    {
                        string p, k; int kind;
                        if (!YdlocPrefixKey(body, lm.Index, out p, out k, out kind)) continue;
                        if (!IsLocalPrefix(p)) continue;
                        // Walk back over spaces to the character just before the Load call; in
                        // "Save(a, b, Load…)" that character is ',', so the read is a bare
                        // argument copy and is skipped.
                        int before = lm.Index - 1;
                        while (before >= 0 && body[before] == ' ') before--;
                        if (before >= 0 && body[before] == ',') continue;
                        // Body[li] is line fn.Start + 1 + li of the script.
                        int ln = fn.Start + 1 + li;
                        // Reads are appended in function order and then body order, so the first
                        // entry for a key is the line reported as its first read.
                        reads.Add(new KeyValuePair<string, int>(k.ToUpperInvariant(), ln));
                    }
                }
            }

            foreach (var kvDisp in readsByDisp)
            {
                string dk = kvDisp.Key;
                HashSet<string> saves; if (!firedTrig.TryGetValue(dk, out saves)) saves = new HashSet<string>(StringComparer.Ordinal);
                HashSet<string> feed;
                if (!stepSaves.TryGetValue(dk, out feed) || feed == null) feed = new HashSet<string>(StringComparer.Ordinal);
                var danglingR = new List<KeyValuePair<string, int>>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var rd in kvDisp.Value)
                {
                    string key = rd.Key;
                    // A key written anywhere in the trigger, or fed by a dispatch point, is not
                    // dangling; seen keeps one entry per key, at its earliest recorded read.
                    if (saves.Contains(key) || feed.Contains(key) || seen.Contains(key)) continue;
                    // Script lines are 1-based, hence the -1; an out-of-range line yields "",
                    // which contains neither marker below, so the read is kept.
                    string src = (rd.Value >= 1 && rd.Value <= m.Lines.Length) ? m.Lines[rd.Value - 1] : "";
                    if (src.Contains("YDHT") || src.Contains("udg_Hash_")) continue;
                    seen.Add(key); danglingR.Add(rd);
                }
                // One finding per trigger, listing up to six slots and then the total.
                if (danglingR.Count == 0) continue;
                var ev = new StringBuilder();
                ev.AppendLine("本触发器里读了下面这些局部变量槽，但全触发器任何函数都没有写入、也没有任何派发点把它们当参数传进来 → 读到的是空 / 0：");
                foreach (var d in danglingR.Take(6)) ev.AppendLine("    " + d.Key + "（首次读取在第 " + d.Value + " 行）");
                if (danglingR.Count > 6) ev.AppendLine("    …（共 " + danglingR.Count + " 个）");
                ev.AppendLine("实例（2026-09-18《终末圣典》）：SH_A1 的减抗公式读 `hero`，而该变量在本触发器里从头到尾没被赋值 → 减抗恒为 0.16（应为 0.16+0.02×等级）。");
                ev.AppendLine("（只看「值被真正拿去做运算/比较/传 native」的读；把值原样拷到另一个槽的那种裸参数搬运不算。）");
                LastDepth = 0;   // 直接对上的触发器，不带上一次 Attr 的深度
                // The finding points at the first dangling read; the trigger info is null when
                // m.Triggers has no entry for the dispatcher name.
                C.Add(Mk("崩图", "低危", "读取了从未写入的局部变量（悬空读 / 漏传参）：" + danglingR.Count + " 个槽",
                         m.Triggers.TryGetValue(dk, out TriggerInfo fnTrig) ? fnTrig : null, null, danglingR[0].Value,
                         ev.ToString(),
                         "修法：改用本作用域里真正持有该值的变量（例如同触发器里已赋值的单位变量），或在派发点补上参数（Save… 到 ydl_triggerstep）。\n" +
                         "C3 提示：这类读空多是「从别的触发器复制动作时变量名没改过来」——对照本触发器里赋过值的局部变量名逐个核对即可（如 96↔玩家、hero↔英雄、HurtU↔Hero）。"));
            }
            // Keeps the first 12 findings and adds one summary for the rest; for example 15
            // findings become 12 plus a summary saying 3 more out of 15.
            if (C.Count > 12)
            {
                int total = C.Count;
                var trigKeys = new List<string>();
                for (int i = 12; i < C.Count; i++)
                {
                    string tk = C[i].TriggerKey;
                    // Collects the distinct trigger keys of the dropped findings in first-seen
                    // order, skipping null or empty keys.
                    if (!string.IsNullOrEmpty(tk) && !trigKeys.Contains(tk)) trigKeys.Add(tk);
                }
                string more = trigKeys.Count > 0
                    ? "截断的触发器名单：" + string.Join("、", trigKeys) + "。"
                    : "（截断条目没有触发器归属信息）。";
                C = C.Take(12).ToList();
                C.Add(Mk("崩图", "提示", "另有 “读取从未写入的局部变量” 结论 " + (total - 12) + " 处（已截断，避免刷屏）",
                         null, null, 0, "本图共命中 " + total + " 个触发器有悬空读；报告只列前 12 处。" + more, "逐条目核对后再决定改不改。"));
            }
            F.AddRange(C);
        }
        // ----------------------------------------------------------------
        //  ②「先读后写」—— 同一函数里某槽第一次读取早于第一次写入。
        //     读取那一刻槽里还是空（或上一次的残留）。
        // ----------------------------------------------------------------
        private static void RuleReadBeforeWrite(Model m, List<Finding> F)
        {
            var C = new List<Finding>();
            foreach (FuncInfo fn in m.Funcs)
            {
                // At least two body lines are needed for a read to precede a write.
                if (fn.Body == null || fn.Body.Count < 2) continue;
                string disp = null;
                foreach (var kv in m.FuncToTrigger) { if (kv.Key == fn.Name) { disp = kv.Value; break; } }
                if (disp == null) continue;
                // first-save / first-load index across the body (per slot)
                Dictionary<string, int> firstSave = new Dictionary<string, int>(StringComparer.Ordinal);
                // Body index of the first local Save and first local Load for each slot key.
                Dictionary<string, int> firstLoad = new Dictionary<string, int>(StringComparer.Ordinal);
                for (int li = 0; li < fn.Body.Count; li++)
                {
                    string body = fn.Body[li];
                    foreach (Match sv in SaveCall.Matches(body))
                    {
                        string p, k; int kind;
                        if (!YdlocPrefixKey(body, sv.Index, out p, out k, out kind)) continue;
                        if (!IsLocalPrefix(p)) continue;
                        string key = k.ToUpperInvariant();
                        if (firstSave.ContainsKey(key) == false) firstSave[key] = li;
                    }
                    foreach (Match lm in LoadCall.Matches(body))
                    {
                        string p, k; int kind;
                        if (!YdlocPrefixKey(body, lm.Index, out p, out k, out kind)) continue;
                        if (!IsLocalPrefix(p)) continue;
                        string key = k.ToUpperInvariant();
                        // Any line that contains a Save call is skipped entirely, so a Load nested
                        // inside a Save argument never counts as a read.
                        if (SaveCall.IsMatch(body)) continue;                              // 同一行「Save(val, TrigDatLoad...)」——读的是参数
                        if (body.TrimStart().StartsWith("local ")) continue;              // 「local YDUnit loc = YDWELocalGetUnitObjectT(key)」
                        // Fixed exclusions; these two keys are never reported by this rule.
                        if (key == "0XCFDE6C76" || key == "0XECE825E7") continue;         // 这两个槽名固定不报
                        if (!firstLoad.ContainsKey(key)) firstLoad[key] = li;              // only the FIRST load matters
                    }
                }
                // slot read-before-write: first load index < first save index
                List<string> danglingW = new List<string>();
                foreach (var kv in firstLoad)
                {
                    string key = kv.Key;
                    // Slots that are loaded but never saved in this function are left out here.
                    if (!firstSave.TryGetValue(key, out int fs)) continue;                 // never saved → handled by rule 1
                    int fl = kv.Value;
                    // Example: first load at body index 2 and first save at index 5 gives fl < fs,
                    // reported as read on line fn.Start+3 and written on line fn.Start+6.
                    if (fl < fs)
                    {
                        string body = fn.Body[fs];
                        // When the first-save line contains both "Save" and "Load", the pair is
                        // dropped.
                        if (body.IndexOf("Save", StringComparison.Ordinal) >= 0 && body.IndexOf("Load", StringComparison.Ordinal) >= 0) continue;
                        danglingW.Add(key + "（第 " + (fn.Start + fl + 1) + " 行读、第 " + (fn.Start + fs + 1) + " 行才写）");
                    }
                }
                if (danglingW.Count == 0) continue;
                var ev = new StringBuilder();
                ev.AppendLine("同一函数里下面这些局部变量槽「先读、后写」——读取那一刻槽里还是空/0：");
                foreach (var d in danglingW.Take(6)) ev.AppendLine("    " + d);
                if (danglingW.Count > 6) ev.AppendLine("    …（共 " + danglingW.Count + " 个）");
                ev.AppendLine("实例（2026-10-09《终末圣典》）：TY_ZX_CA1/*记录员*/ 先「发布命令(走路)」、后「设置(走路, 牧师0020)」→ 第一次命令发给空单位。");
                LastDepth = 0;   // 直接对上的触发器，不带上一次 Attr 的深度
                // Unlike rule one, the finding carries the function and points at its first body
                // line.
                C.Add(Mk("崩图", "低危", "赋值顺序颠倒（先读后写）：" + danglingW.Count + " 个槽",
                         m.Triggers.TryGetValue(disp, out TriggerInfo fnTrig2) ? fnTrig2 : null, fn, fn.Start + 1, ev.ToString(),
                         "修法：把「局部变量 -- 设置」那句挪到第一次读取之前；或确认读取处本意用的就是该变量的旧值。"));
            }
            // Same truncation scheme with a cap of 8 and no trigger list.
            if (C.Count > 8)
            {
                int total = C.Count;
                C = C.Take(8).ToList();
                C.Add(Mk("崩图", "提示", "另有 “赋值顺序颠倒” 结论 " + (total - 8) + " 处（已截断）", null, null, 0, "报告只列前 8 处。", "逐条目核对。"));
            }
            F.AddRange(C);
        }

        // ----------------------------------------------------------------
        //  ③「公式里乘 0.00」—— 模板残留死表达式（仅提示，数值不会错）
        // ----------------------------------------------------------------
        private static void RuleZeroMul(Model m, List<Finding> F)
        {
            var hits = new List<string>();
            foreach (FuncInfo fn in m.Funcs)
            {
                if (fn.Body == null || fn.Body.Count == 0) continue;
                string disp = null;
                foreach (var kv in m.FuncToTrigger) { if (kv.Key == fn.Name) { disp = kv.Value; break; } }
                if (disp == null) continue;
                for (int i = 0; i < fn.Body.Count; i++)
                {
                    string s = fn.Body[i];
                    // Candidate lines contain "0.00" followed by optional spaces and '*'.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(s, @"0\.00\s*\*")) continue;
                    // Only formulas that also load a slot or fetch a unit are reported.
                    if (!(s.Contains("Load") || s.Contains("GetUnit"))) continue;          // 与游戏对象相关的公式才报
                    // Any number with a nonzero leading digit before '*' drops the line: "0.05 *"
                    // matches via "5 *", and "10.00 *", which also contains "0.00 *", matches via
                    // "10.00 *".
                    if (System.Text.RegularExpressions.Regex.IsMatch(s, @"[1-9]\d*(\.\d+)?\s*\*")) continue;  // 排除 0.05 小数系数
                    TriggerInfo trg;
                    // Labels the hit with the trigger's Key when one is found, otherwise with the
                    // dispatcher name.
                    hits.Add((m.Triggers.TryGetValue(disp, out trg) && trg != null ? trg.Key : disp) + " 第 " + (fn.Start + i + 1) + " 行");
                }
            }
            if (hits.Count == 0) return;
            var ev = new StringBuilder();
            ev.AppendLine("公式里出现「0.00 × …」——乘 0 恒为 0，属于模板残留（数值不会变，但说明这格公式没写完）：");
            foreach (string sh in hits.Take(10)) ev.AppendLine("    " + sh);
            if (hits.Count > 10) ev.AppendLine("    …（共 " + hits.Count + " 处）");
            // A single aggregate finding listing up to 10 locations.
            F.Add(Mk("卡顿", "提示", "「0.00 × 变量」死表达式：" + hits.Count + " 处",
                     null, null, 0, ev.ToString(),
                     "把「0.00 ×」连同后面的变量删掉、或填上真实系数；顺眼清掉即可，不影响运行。"));
        }

        // ----------------------------------------------------------------
        //  ④「模型缩放 = 0」—— 引擎把接近 0 的缩放强制拉回 1
        //     Warning: Near-zero model scale for '%s', setting to 1.0
        //     想「隐藏」有三条正路：隐藏单位 / 设置透明度 / 换一个空模型。
        // ----------------------------------------------------------------
        private static void RuleObjZeroScale(Model m, List<Finding> F)
        {
            ObjTable ob = m.Obj;
            // Nothing is checked unless the object tables were loaded.
            if (ob == null || !ob.Loaded) return;
            var hits = new List<string>();
            // Units keep their scale under modelScale; items, destructables and doodads use scale.
            ScanZeroScale(ob.Unit, "单位", "modelScale", hits);
            ScanZeroScale(ob.Item, "物品", "scale", hits);
            ScanZeroScale(ob.Destructable, "可破坏物", "scale", hits);
            ScanZeroScale(ob.Doodad, "装饰物", "scale", hits);
            if (hits.Count == 0) return;
            var ev = new StringBuilder();
            ev.AppendLine("引擎原话：Warning: Near-zero model scale for '%s', setting to 1.0");
            ev.AppendLine("→ 缩放接近 0 会被强制改成 1.0，用「缩放 0」隐藏模型无效：");
            foreach (string h in hits.Take(12)) ev.AppendLine("    " + h);
            if (hits.Count > 12) ev.AppendLine("    …（共 " + hits.Count + " 个）");
            F.Add(Mk("崩图", "低危", "模型缩放为 0（隐藏无效）：" + hits.Count + " 个对象",
                     null, null, 0, ev.ToString(),
                     "要隐藏请用「隐藏单位 / 设置透明度 / 换空模型」；要缩小请给 0.01 以上的值。"));
        }
        /// <summary>
        /// Appends one line per entry whose scale field parses under the invariant culture to a
        /// magnitude below 0.01; empty or unparseable values are skipped.
        /// </summary>
        private static void ScanZeroScale(Dictionary<string, ObjEntry> t, string kind, string key, List<string> hits)
        {
            foreach (var kv in t)
            {
                ObjEntry e = kv.Value; string v = e.Get(key);
                if (v.Length == 0) continue;
                double d;
                if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) continue;
                // Examples: "0.005" and "-0.001" are hits, while "0.01" is not, because the test
                // is |d| >= 0.01.
                if (Math.Abs(d) >= 0.01) continue;
                // An empty entry name is shown as a placeholder.
                hits.Add(kind + " " + e.Id + "（" + (e.Name.Length > 0 ? e.Name : "未命名") + "）" + key + " = " + v);
            }
        }

        // ================================================================
        //  泄露：点在坐标的特效创建后从不销毁
        //     AddSpecialEffect 出来的特效**不会自动消失**，句柄进了变量槽却从没被 Destroy* 过就泄露。
        //     DestroyEffect 会先跑完死亡动画再回收，不会丢显示。
        //     统计口径：创建时存入的变量/槽名，在全图任何 Destroy* 的参数里都找不到时报。
        // ================================================================
        public static void CheckCrash4(Model m, List<Finding> F)
        {
            RuleEffectNeverDestroyed(m, F);
            RuleAbilityLevelWriteBack(m, F);
            RuleActionInConditionList(m, F);
            RuleCoordUnclamped(m, F);
        }
        private static void RuleEffectNeverDestroyed(Model m, List<Finding> F)
        {
            // 收集全图被 Destroy* 的特效变量名
            var destroyed = new List<string>();
            // First pass collects the normalized first argument of every destroy call in the
            // script, for substring matching in the second pass.
            foreach (FuncInfo fn in m.Funcs)
            {
                if (fn.Body == null) continue;
                foreach (var line in fn.Body)
                {
                    // Lines mentioning neither DestroyEffect nor ZMS_SlotE are skipped before the
                    // regex runs.
                    if (line.IndexOf("DestroyEffect", StringComparison.Ordinal) < 0 &&
                        line.IndexOf("ZMS_SlotE", StringComparison.Ordinal) < 0) continue;
                    foreach (Match dm in EffDestroyRx.Matches(line))
                    {
                        // SlotCallArgs starts at the match's last character and splits that call's
                        // arguments; only a non-empty first argument is kept.
                        List<string> a = SlotCallArgs(line, dm.Index + dm.Length - 1);
                        if (a != null && a.Count > 0 && a[0].Length > 0) destroyed.Add(Norm(a[0]));
                    }
                }
            }
            // 创建站点：记下特效存进去的变量/槽
            int hit = 0;
            var trigHit = new HashSet<string>(StringComparer.Ordinal);
            var modelTop = new Dictionary<string, int>(StringComparer.Ordinal);
            var sample = new List<string>();
            // Counts hits whose first candidate has no '+', which the evidence text calls
            // single-value variables; hit minus ctxSlot gives the array-slot count.
            int ctxSlot = 0;
            foreach (FuncInfo fn in m.Funcs)
            {
                if (fn.Body == null || fn.Body.Count == 0) continue;
                string disp = null;
                foreach (var kv in m.FuncToTrigger) { if (kv.Key == fn.Name) { disp = kv.Value; break; } }
                if (disp == null) continue;
                string tl = TriggerLabel(m, disp);
                for (int i = 0; i < fn.Body.Count; i++)
                {
                    string body = fn.Body[i];
                    if (body.IndexOf("AddSpecialEffect", StringComparison.Ordinal) < 0) continue;
                    var cands = new List<string>();
                    foreach (Match q in EffSaveRx.Matches(body))
                    {
                        List<string> a = SlotCallArgs(body, q.Index + q.Length - 1);
                        // A slot save counts only when its fourth argument is the AddSpecialEffect
                        // call; the normalized third argument, the key, becomes the candidate.
                        if (a != null && a.Count >= 4 && a[3].IndexOf("AddSpecialEffect", StringComparison.Ordinal) >= 0) cands.Add(Norm(a[2]));
                    }
                    Match s1 = EffSetRx.Match(body);
                    // A plain set assignment adds its captured variable as a candidate without
                    // Norm.
                    if (s1.Success) cands.Add(s1.Groups[1].Value);
                    if (cands.Count == 0) continue;
                    bool held = false;
                    foreach (string cand in cands)
                    {
                        if (cand.Length == 0) continue;
                        // A candidate counts as destroyed when any collected destroy argument
                        // contains it as a substring.
                        if (destroyed.Any(d => d.IndexOf(cand, StringComparison.Ordinal) >= 0)) continue;
                        // One candidate that never appears in a destroy argument is enough to
                        // report the line.
                        held = true;
                        break;
                    }
                    if (!held) continue;
                    hit++; trigHit.Add(tl);
                    if (cands[0].IndexOf("+", StringComparison.Ordinal) < 0) ctxSlot++;
                    Match em = EffModelRx.Match(body);
                    if (em.Success)
                    {
                        // Without a literal model path, hits are grouped under one variable-model
                        // bucket.
                        string model = em.Groups[1].Success ? em.Groups[1].Value : "(变量模型)";
                        int prev; modelTop[model] = (modelTop.TryGetValue(model, out prev) ? prev : 0) + 1;
                    }
                    // Only the first 12 hits are sampled, showing the model's file name and
                    // flagging array slots.
                    if (sample.Count < 12)
                    {
                        string mod = em.Success
                            ? (em.Groups[1].Success ? Path.GetFileName(em.Groups[1].Value) : "变量")
                            : "?";
                        sample.Add("[" + tl + "] 第 " + (fn.Start + i + 1) + " 行  " + mod +
                                   (cands.Count > 0 && cands[0].IndexOf("+", StringComparison.Ordinal) >= 0 ? "（数组槽，循环里每次执行多个）" : ""));
                    }
                }
            }
            if (hit == 0) return;
            var ev = new StringBuilder();
            ev.AppendLine("「点在坐标的特效」不会自己消失 —— AddSpecialEffect 出来的句柄必须显式 DestroyEffect。");
            ev.AppendLine("本图共 " + hit + " 处创建后从未销毁（涉及 " + trigHit.Count + " 个触发器）；其中 " + ctxSlot + " 处是「单值变量」（每次执行建 1 个，多为剧情布置），其余是「数组槽」（循环里每次执行建多个，最危险）。");
            if (modelTop.Count > 0)
            {
                ev.AppendLine("—— 模型分布 Top8 ——");
                ev.AppendLine("  " + string.Join("、", modelTop.OrderByDescending(x => x.Value).Take(8).Select(x => x.Key + "×" + x.Value)));
            }
            ev.AppendLine("—— 命中位置（前 12 处）——");
            foreach (string sp in sample) ev.AppendLine("    " + sp);
            if (hit > sample.Count) ev.AppendLine("    …（共 " + hit + " 处）");
            ev.AppendLine("※ 一次性剧情触发器里的布置特效（火把、草木、辉光）属有意常驻、可不改；**技能 / 循环 / 周期触发**里的才是真泄漏（每次执行都多留 N 个句柄）。");
            // Past the early return hit is positive, so the severity is always the medium one.
            F.Add(Mk("泄露", hit > 0 ? "中危" : "提示",
                     "点特效创建后从未销毁：" + hit + " 处（点在坐标的特效不会自己消失）",
                     null, null, 0, ev.ToString(),
                     "对「可重复触发」的那些补删除：\n" +
                     "· 变量/槽里存着的，循环外或循环后加「特效 - 删除特效(该变量)」；\n" +
                     "· 本地图同款手法的参照：`新建特效 → 设置大小 → 删除特效`（删除后仍正常显示，DestroyEffect 是走完死亡动画再回收）；\n" +
                     "· 怕删太早，可改成「0.3~1.5 秒一次性计时器回调里删」（句柄已在槽里，回调直接读）。\n" +
                     "剧情布置类（只跑一次的触发器）可不动。"));
        }

        /// <summary>
        /// Returns true only when the trimmed value starts with YDWECoordinateX or YDWECoordinateY;
        /// null or empty input returns false, and leading whitespace is ignored.
        /// </summary>
        private static bool 是夹过(string v)
        {
            if (string.IsNullOrEmpty(v)) return false;
            string t = v.Trim();
            return t.StartsWith("YDWECoordinateX", StringComparison.Ordinal) || t.StartsWith("YDWECoordinateY", StringComparison.Ordinal);
        }
    }
}
