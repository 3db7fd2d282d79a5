/*
 * Scans a parsed map script model for crash, desync and related hazards, appending findings to the
 * caller's list. Run is the entry point: it collects every TimerStart call with its period, mode
 * and callback, passes that list to CheckCrash and CheckPerf, and runs the other checks in a fixed
 * order. The Rule methods walk trigger-bound function bodies line by line with regular
 * expressions, count hits, keep a capped sample and emit one summarised finding each. CheckDesync
 * can emit up to three findings per function. The recursive helpers follow timer children and
 * TriggerExecute chains, bounded by a depth limit and a visited set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace War3MapCheck
{
    // 防崩图 / 性能 / 内存泄漏 / 异步几类规则的判定。
    // 行号是脚本里的 1 起算行号。
    internal static partial class Analyzer
    {
        // ---------- 通用：坐标是否已经被夹进地图世界范围 ----------
        // SetUnitX 是原样写入、不会把坐标夹回地图内；坐标一旦算到地图外，后续按坐标查地形格子的
        // 内部（窗口/阻挡/碰撞）就会拿负的或越界的下标去读 —— **实测崩溃点**：
        //   Game.dll+0x1BFEB1  movsx ecx,[r11+rcx*2+10B18364h]   ecx = −202   （×2 字节 ⇒ 负 404 字节）
        //   读取来自 +0x1BFE81 call GetTerrainZ，上游是 +0x1C05B8 CreateUnitAtLoc → +0x1C48E7 SetUnitX
        // 所以凡是「设置单位坐标」前没有先 RMinBJ(RMaxBJ(v,min),max) 夹一次的写法，
        // 都会有一条越界的 X/Y 进到引擎里。

        // YDWE 里「修正X坐标 / 修正Y坐标」编译出来就是这条判定：
        //   set YDWECoordinateX = RMinBJ(RMaxBJ(值, yd_MapMinX), yd_MapMaxX)
        // （出处：CS_E/*通用跳跃*/、CS_S/CS_S_1 等几处）
        private static void RuleCoordUnclamped(Model m, List<Finding> F)
        {
            // tot counts every unclamped coordinate write, trig holds distinct trigger labels, and
            // sample keeps at most 15 formatted locations. Only functions that FuncToTrigger maps
            // to a trigger are examined, and the first matching entry supplies the trigger
            // variable.
            int tot = 0;
            var trig = new HashSet<string>(StringComparer.Ordinal);
            var sample = new List<string>();
            foreach (var f in m.Funcs) {
                if (f.Body == null || f.Body.Count == 0) continue;
                string tv = null;
                foreach (var kv in m.FuncToTrigger) if (kv.Key == f.Name) { tv = kv.Value; break; }
                if (tv == null) continue;

                // 本函数内 lastW[变量] = 该局部最近一次赋值是否来自 RMinBJ/RMaxBJ 夹过；
                // unbounded[键] = 存进 YDLOC 时已经过 YDWECoordinateX/Y 修正的值，之后原样读回来再设坐标视为已夹过。
                var lastW = new Dictionary<string, bool>(StringComparer.Ordinal);
                var unbounded = new Dictionary<string, bool>(StringComparer.Ordinal);
                for (int i = 0; i < f.Body.Count; i++) {
                    string body = f.Body[i];
                    // Commented-out lines are skipped, so they neither change clamp state nor
                    // raise hits.
                    if (body.TrimStart().StartsWith("//")) continue;
                    var am = CoordAssignRx.Match(body);                       // loc = RMin/RMax(BJ)(...)
                    // lastW is updated in textual order, ignoring branches and loops. A later
                    // unclamped reassignment overwrites an earlier clamped one, and an assignment
                    // inside an if still counts for lines after its endif.
                    if (am.Success) lastW[am.Groups[1].Value] = 是夹过(am.Groups[2].Value);

                    // Save…(YDLOC, 键, 0x…, YDWECoordinateX/Y(…))  ——  存的是修正后的坐标
                    var xl = Regex.Match(body, @"Save\w+\(YDLOC\s*,\s*([^,]+),\s*(0x[0-9A-F]{8})\s*,\s*(YDWECoordinate[XY])\s*\(");
                    if (xl.Success) unbounded[xl.Groups[1].Value.Trim() + "|" + xl.Groups[2].Value.ToUpperInvariant()] = true;

                    var sm = CoordSetRx.Match(body);                          // 设置单位X/Y坐标
                    if (sm == null || !sm.Success) continue;
                    // args[0] is the unit and args[1] the coordinate. If fewer than two arguments
                    // can be split out, the line is skipped and not reported.
                    var args = SlotCallArgs(body, sm.Index + sm.Length - 1);
                    if (args == null || args.Count < 2) continue;

                    string v = args[1].Trim();
                    // A value that 是夹过 accepts on its own needs no further checks.
                    if (是夹过(v)) continue;
                    var xir = Regex.Match(v, @"^Load\w+\(YDLOC\s*,\s*([^,]+),\s*(0x[0-9A-F]{8})\)$");
                    if (xir.Success && unbounded.ContainsKey(xir.Groups[1].Value.Trim() + "|" + xir.Groups[2].Value.ToUpperInvariant())) continue;

                    string why = null;
                    // Three cases set the reason. A bare identifier is flagged unless its latest
                    // assignment here was marked clamped; a parameter or global never assigned in
                    // this function is therefore flagged too. A numeric literal is flagged only
                    // beyond 地图世界半径. Anything else, such as "x + 50", is flagged as an expression.
                    if (Regex.IsMatch(v, @"^[A-Za-z_]\w*$")) {
                        bool c; if (!lastW.TryGetValue(v, out c) || !c) why = "变量 " + v + " 在本函数里从没被「修正" + sm.Groups[1].Value + "坐标」夹过";
                    } else {
                        double d;
                        // Float style with the invariant culture accepts a sign, decimals and
                        // exponents like "1e4", always with a dot separator whatever the system
                        // locale.
                        if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) {
                            if (Math.Abs(d) > 地图世界半径) why = "硬编码坐标 " + v + " 已经在地图外（世界范围 ±" + ((int)地图世界半径).ToString() + "）";
                        } else why = "参数是算出来的表达式（" + Trunc(v, 60) + "），得先存进变量、夹完范围再设";
                    }
                    if (why == null) continue;
                    tot++; var lb = TriggerLabel(m, tv); trig.Add(lb);
                    // f.Start + i + 1 turns the body index into the 1-based script line.
                    if (sample.Count < 15) sample.Add("[" + lb + "] 第 " + (f.Start + i + 1) + " 行  " + Trunc(body.Trim(), 100) + "\n        → " + why);
                }
            }
            if (tot == 0) return;
            var sb = new StringBuilder();
            sb.AppendLine("「设置单位X/Y坐标」共 " + tot + " 处没有先夹范围（" + trig.Count + " 个触发器）。");
            sb.AppendLine("WC3 的 SetUnitX / SetUnitY 是**原样写入、不夹进地图范围**；坐标被算到地图外后，");
            sb.AppendLine("引擎按坐标查地图格子表就越界 → **直接崩**（实测崩点 Game.dll+0x1BFEB1，负索引 −202 格）。");
            sb.AppendLine("—— 命中位置（前 15 处）——");
            foreach (var s in sample) sb.AppendLine("    " + s);
            // The total line is added only when hits exceed the samples shown.
            if (tot > sample.Count) sb.AppendLine("    …（共 " + tot + " 处）");
            F.Add(Mk("崩图", "中危", "坐标未夹范围：" + tot + " 处（" + trig.Count + " 个触发器）", null, null, 0, sb.ToString(),
                "在设坐标之前先夹范围：用编辑器里现成的「修正X坐标 / 修正Y坐标」各夹一次\n"
              + "（编译成 YDWECoordinateX/Y = RMinBJ(RMaxBJ(值, yd_MapMinX), yd_MapMaxX)），\n"
              + "要设的值存进一个变量、夹完再「设置单位X/Y坐标」。\n"
              + "【可一键】工具「坐标夹范围」会自动补（只补「值 = 局部变量」的）；值若是常量或表达式会跳过并列出来，那几处得您自己改。\n"
              + "样板写法：CS_E/*通用跳跃*/（先修正再设）。"));
        }

        // ---------- 读自己的技能等级 → 加/减常量 → 再写回自己 ----------
        // 形如：SetUnitAbilityLevel(u, 'A0LN', GetUnitAbilityLevel(u, 'A0LN') + 1)
        // 若技能是 12 级封顶，读出来写回 = 空操作；多加了常量 = 每执行一次就把**本体**等级往上顶，
        // 顶过 12 后「技能等级」字段越界，比例公式（0.30+0.05×等级）算出来 ≥1 就会变成负伤害/不生效。
        private static void RuleAbilityLevelWriteBack(Model m, List<Finding> F)
        {
            // so counts hits per ability code for the breakdown, and trig deduplicates trigger
            // labels.
            var sample = new List<string>();
            var so = new Dictionary<string, int>(StringComparer.Ordinal);
            var trig = new HashSet<string>(StringComparer.Ordinal);
            int tot = 0;
            foreach (var f in m.Funcs) {
                if (f.Body == null || f.Body.Count == 0) continue;
                string tv = null;
                foreach (var kv in m.FuncToTrigger) if (kv.Key == f.Name) { tv = kv.Value; break; }
                if (tv == null) continue;
                for (int i = 0; i < f.Body.Count; i++) {
                    string body = f.Body[i];
                    // A cheap ordinal substring test filters lines before the regex runs.
                    if (body.IndexOf("SetUnitAbilityLevel", StringComparison.Ordinal) < 0) continue;
                    // One line can hold several SetUnitAbilityLevel calls, and each match is
                    // checked separately.
                    foreach (Match mm in SetAbilLvRx.Matches(body)) {
                        var args = SlotCallArgs(body, mm.Index + mm.Length - 1);   // (单位、码、等级[、可见])
                        if (args == null || args.Count < 3) continue;
                        string lv = args[2];
                        // The level argument must contain a read-back, either GetUnitAbilityLevel
                        // or the hex literal (matched case-insensitively), and must also satisfy
                        // AbilLvAddRx. Only the level text is tested; the unit and code arguments
                        // are not compared with the ones being read.
                        if (lv.IndexOf("GetUnitAbilityLevel", StringComparison.Ordinal) < 0 &&
                            lv.IndexOf("0x4836812E", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        if (!AbilLvAddRx.IsMatch(lv)) continue;
                        tot++; string label = TriggerLabel(m, tv); trig.Add(label);
                        // Spaces and single quotes are stripped, so " 'A0LN' " becomes A0LN. Codes
                        // that are empty or longer than 8 characters still count in tot but are
                        // left out of the breakdown.
                        string code = args[1].Trim().Trim('\'').Trim(); if (code.Length > 0 && code.Length <= 8) { int c0; so[code] = so.TryGetValue(code, out c0) ? c0 + 1 : 1; }
                        if (sample.Count < 12) sample.Add("[" + label + "] 第 " + (f.Start + i + 1) + " 行  技能 " + code + "  写入值 = " + Trunc(lv, 90));
                    }
                }
            }
            if (tot == 0) return;
            var sb = new StringBuilder();
            sb.AppendLine("「读自己的技能等级 → 加/减一个常量 → 再写回自己」的写法：共 " + tot + " 处（" + trig.Count + " 个触发器）。");
            sb.AppendLine("读价再写回 = 空操作；一旦中间多加了常量，每次执行都会把本体等级往上顶 —— 技能是 12 级封顶时，");
            sb.AppendLine("顶过 12 后「技能等级」字段越界，后面的比例公式（0.30 + 0.05×等级）就会算到 ≥1，出现负伤害 / 不生效。");
            // Codes are listed by descending hit count.
            if (so.Count > 0) sb.AppendLine("—— 涉及技能码 ——\n  " + string.Join("、", so.OrderByDescending(x => x.Value).Select(x => "'" + x.Key + "'×" + x.Value)));
            sb.AppendLine("—— 命中位置（前 12 处）——");
            foreach (var s in sample) sb.AppendLine("    " + s);
            if (tot > sample.Count) sb.AppendLine("    …（共 " + tot + " 处）");
            F.Add(Mk("崩图", "提示", "技能等级写回时自增/自减：" + tot + " 处（可能顶过技能上限）", null, null, 0, sb.ToString(),
                "确认每一处是「有意升级」还是「施工插进去的 +N」：\n"
            + "· 本意是「把等级写回去」→ 撤掉 +N（读出来原样写回）；\n"
            + "· 确实要按条件抬等级 → 抬的是**镜像技能**（另一个技能码）而不是本体，或在写回前 min(上限, …)。\n"
            + "实例：掠影之狼 E（本体 A0LN 12 级被 +1/+3 顶越界）、温雅绅士 E（等级超 12 → 转化比例 ≥1 → 负伤害）。"));
        }

        // ---------- 条件列表里长出了动作节点（ActionInCondList）----------
        // Label 为「条件」的 EcaList 下面直接挂着已启用的 action/call 节点，
        // 条件求值时会把这段动作当布尔值用。
        private static void RuleActionInConditionList(Model m, List<Finding> F)
        {
            var wtg = m.Wtg;
            // Without a successfully parsed Wtg there are no editor lists to inspect, so no
            // finding is produced.
            if (wtg == null || !wtg.Ok) return;
            var sample = new List<string>();
            int tot = 0;
            var kinds = new Dictionary<string, int>(StringComparer.Ordinal);
            // Each trigger's root lists are walked recursively, and tot and kinds accumulate
            // across all triggers.
            foreach (var T in wtg.Triggers)
                WalkCondLists(T, T.Roots, sample, ref tot, kinds);
            if (tot == 0) return;
            var sb = new StringBuilder();
            sb.AppendLine("编辑器的【条件】列表里出现了「动作」节点 —— 条件求值时会把这段动作当布尔值用，逻辑直接错位。");
            sb.AppendLine("正常只有两种情况：① 施工/搬运时把节点拖错了列表（锚点没校验 EcaList 的 Label）；② 手工误操作。");
            sb.AppendLine("本图共 " + tot + " 处。");
            sb.AppendLine("—— 节点类型分布 ——\n  " + string.Join("、", kinds.OrderByDescending(x => x.Value).Select(x => x.Key + "×" + x.Value)));
            sb.AppendLine("—— 命中位置（前 12 处）——");
            // samples is capped at 12 inside WalkCondLists, and unlike the other rules no overflow
            // line follows.
            foreach (var s in sample) sb.AppendLine("    " + s);
            F.Add(Mk("崩图", "中危", "【条件】里夹了动作节点：" + tot + " 处（条件求值会把动作当布尔值）", null, null, 0, sb.ToString(),
                "在触发器编辑器里把这两个节点剪到同级【动作】列表（或 If 的 Then）里，再保存。\n施工脚本插入节点前必须校验目标 EcaList 的 Label ∈ {动作, 否则}，否则动作会落进条件区。"));
        }

        // EcaList.Label == "条件" 且直接挂着 category=action/call 的 ECA，就是越界的动作节点。
        private static void WalkCondLists(WtgTrigger T, List<WtgEcaList> lists, List<string> samples, ref int tot, Dictionary<string, int> kinds)
        {
            foreach (var L in lists) {
                // The label is tested per list, so only items sitting directly in a list labelled
                // 条件 count. A nested list with another label is not flagged, even if it lies
                // inside a condition list.
                bool isCond = string.Equals(L.Label, "条件", StringComparison.Ordinal);
                foreach (var e in L.Items) {
                    if (isCond && e.Enable != 0 && e.Title.Length > 0 && (e.TypeKey == "action" || e.TypeKey == "call")) {
                        // Kinds are keyed as "type：name", so the same action name under action and
                        // call is tallied separately.
                        tot++; int c; kinds[e.TypeKey + "：" + e.Name] = kinds.TryGetValue(e.TypeKey + "：" + e.Name, out c) ? c + 1 : 1;
                        if (samples.Count < 12) samples.Add("[" + (T.Category.Length > 0 ? T.Category + "\\" : "") + T.Name + "] " + (e.Title.Length > 0 ? e.Title : e.Name));
                    }
                    // Each child list is wrapped in a one-element list so the same loop can handle
                    // it under that child's own label.
                    foreach (var ch in e.Children) WalkCondLists(T, new List<WtgEcaList>{ ch }, samples, ref tot, kinds);
                }
            }
        }

        // 优先用 TriggerBridge 查到的可读名，没有时退回全局变量名。
        private static string TriggerLabel(Model m, string ggVar)
        {
            // With no bridge, a null lookup or an empty Name, the raw global variable name is
            // returned.
            if (m.Bridge != null) {
                var Q = m.Bridge.OfVar(ggVar);
                if (Q != null && Q.Name.Length > 0) return Q.Name;
            }
            return ggVar;
        }
        public static void Run(Model m, List<Finding> F)
        {
            var tss = new List<TimerStartCall>();
            // TimerStart calls are collected across the whole script, not per function. t.Line is
            // 1-based, so m.Lines[t.Line - 1] recovers the text.
            for (int i = 0; i < m.Lines.Length; i++) {
                var mm = RX.TimerStart.Match(m.Lines[i]);
                if (!mm.Success) continue;
                var t = new TimerStartCall();
                t.Line = i + 1;
                // The parse result is ignored, so a non-numeric period such as a variable leaves
                // pd at 0. That is why Literal is recorded separately: CheckCrash trusts Period
                // only when Literal is true.
                double pd; double.TryParse(mm.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out pd);
                // Only the exact text "true" counts as periodic. Literal requires the period text
                // to contain only digits and dots.
                t.Period = pd; t.Periodic = mm.Groups[3].Value == "true";
                t.Literal = Regex.IsMatch(mm.Groups[2].Value, @"^[0-9.]+$"); t.Fn = mm.Groups[4].Value;
                tss.Add(t);
            }
            // Checks append to F in this order, so findings come out grouped by check. tss is
            // shared by CheckCrash and CheckPerf.
            CheckCrash(m, F, tss);
            CheckCrash2(m, F);
            CheckCrash3(m, F);
            CheckCrash4(m, F);
            CheckPerf(m, F, tss);
            CheckLeak(m, F);
            CheckHotspots(m, F);
            CheckDesync(m, F);
        }

        // 异步 / 战网掉线风险：
        // 各客户端都会跑同一份脚本，但若某段代码只在部分客户端执行、却又会改变游戏状态，
        // 客户端之间就会不同步 → 战网掉线。
        // 典型写法：if 条件里用 GetLocalPlayer，分支里塞了改变战局的操作。
        // 判定：
        //  (1) if 条件里出现 GetLocalPlayer，且条件行或该 if 块里有改变战局的操作 → 高危(会掉线)
        //  (2) 条件里出现各客户端不一致的取值(镜头坐标/可见性等) → 中危(可能掉线)
        //  (3) return 里用了 GetLocalPlayer → 中危(若被条件引用会掉线)
        // Dz/Blz/EX/YDWE/s__ 开头的库函数不检查。
        private static void CheckDesync(Model m, List<Finding> F)
        {
            // Each function is analysed alone, and all state resets per function, so a local
            // branch in a caller does not carry into a function it calls.
            foreach (var f in m.Funcs) {
                if (f.Name.StartsWith("Dz") || f.Name.StartsWith("Blz") || f.Name.StartsWith("EX") ||
                    f.Name.StartsWith("YDWE") || f.Name.StartsWith("s__")) continue;
                // Each layer stores whether its branch is local, so act always equals the number
                // of true layers on the stack.
                var st = new Stack<bool>();   // if 块栈（每个 if/elseif 为一层）
                int act = 0;                  // 处于本地玩家 if 块内的深度
                var unsafeLines = new List<int>();
                var unsynLines = new List<int>();
                var localRetLines = new List<int>();
                for (int i = 0; i < f.Body.Count; i++) {
                    string ln = f.Body[i];
                    string tr = ln.Trim();
                    bool self = RX.GetLocalPlayer.IsMatch(ln);
                    if (RX.IfHead.IsMatch(tr) || RX.ElseIfHead.IsMatch(tr)) {
                        // An elseif closes the previous branch's layer before pushing its own. Like an
                        // else, it only runs where the earlier conditions failed, so after "if
                        // local" the elseif branch still counts as local.
                        bool prev = false;
                        // Trace: "if GetLocalPlayer()==p" pushes true and act becomes 1. "elseif
                        // x" pops true, act becomes 0, then cur = false || true pushes true and
                        // act becomes 1 again. "endif" pops true and act returns to 0.
                        if (RX.ElseIfHead.IsMatch(tr) && st.Count > 0 && (prev = st.Pop())) act--;
                        bool cur = self || prev; st.Push(cur); if (cur) act++;
                        // For a local head, the condition line itself is checked for
                        // state-changing ops. For a non-local head, only unsynced getters in the
                        // condition are recorded, so a local head's unsynced getter is not listed
                        // separately.
                        if (cur) { if (RX.UnsafeStateOp.IsMatch(ln)) unsafeLines.Add(f.Start + 1 + i); }
                        else if (RX.UnsyncedGetter.IsMatch(tr)) unsynLines.Add(f.Start + 1 + i);
                    } else if (RX.ElseHead.IsMatch(tr)) {
                        // else 沿用当前层
                    } else if (RX.EndIfHead.IsMatch(tr)) {
                        // An endif with an empty stack is ignored instead of failing.
                        if (st.Count > 0 && st.Pop()) act--;
                    } else if (RX.ReturnHead.IsMatch(tr)) {
                        // A return using GetLocalPlayer is recorded whether or not it sits inside
                        // an if block.
                        if (self) localRetLines.Add(f.Start + 1 + i);
                        else if (RX.UnsyncedGetter.IsMatch(tr)) unsynLines.Add(f.Start + 1 + i);
                    } else {
                        // 本地玩家分支内的改变战局操作
                        if (act > 0 && RX.UnsafeStateOp.IsMatch(ln)) unsafeLines.Add(f.Start + 1 + i);
                    }
                }
                // Attr is computed once per function and shared by all three findings.
                var info = Attr(m, f);
                if (unsafeLines.Count > 0) {
                    // The list holds 1-based script lines, so unsafeLines[0] - 1 indexes m.Lines.
                    // Only the first hit becomes evidence, and JoinInts lists up to six.
                    F.Add(Mk("异步", "高危", "本地分支(GetLocalPlayer)里执行了改变战局的操作（会导致玩家掉线）", info, f, unsafeLines[0],
                        m.Lines[unsafeLines[0] - 1].Trim(),
                        "这段代码只在部分玩家的客户端上执行，但它的操作会被上传为同步数据，造成各客户端状态不一致 → 掉线。"
                      + "共 " + unsafeLines.Count + " 处（行 " + JoinInts(unsafeLines, 6) + "）。"
                      + "修法：把这类操作移到分支之外对全体玩家执行；如果只是想改本机表现（文字、声音、镜头、界面），改用对应的 *ToPlayer / ForPlayer 系列函数。"));
                }
                if (unsynLines.Count > 0) {
                    F.Add(Mk("异步", "中危", "判断条件里使用了各客户端不一致的取值（可能掉线）", info, f, unsynLines[0],
                        m.Lines[unsynLines[0] - 1].Trim(),
                        "镜头坐标 / IsUnitVisible 等返回值在不同客户端可能不同（计时器剩余时间不算：锁步模拟、各端一致），用它来决定是否执行同步逻辑会导致掉线。"
                      + "共 " + unsynLines.Count + " 处。若仅用于本机界面表现则安全。"));
                }
                if (localRetLines.Count > 0) {
                    F.Add(Mk("异步", "中危", "函数返回值依赖本机客户端（若被用作条件会掉线）", info, f, localRetLines[0],
                        m.Lines[localRetLines[0] - 1].Trim(),
                        "return 里用了 GetLocalPlayer，返回值会因客户端而异。如果这个函数被 Condition/Filter 引用，不同客户端就会在不同时机触发事件 → 掉线。"
                      + "共 " + localRetLines.Count + " 处。"));
                }
            }
        }
        private static string JoinInts(List<int> l, int max)
        {
            // Example: [3, 5, 9] with max 2 gives "3, 5 …".
            var sb = new StringBuilder(); for (int i = 0; i < l.Count && i < max; i++) { if (i > 0) sb.Append(", "); sb.Append(l[i]); } if (l.Count > max) sb.Append(" …");
            return sb.ToString();
        }

        // ---------- 防崩图 ----------
        private static void CheckCrash(Model m, List<Finding> F, List<TimerStartCall> tss)
        {
            foreach (var t in tss) {
                // Only literal periods of 0 or less are considered. Periodic mode gives a
                // high-severity finding; one-shot mode gives only a hint.
                if (t.Literal && t.Period <= 0) {
                    var fi = FindFunc(m, t.Line);
                    var info = Attr(m, fi);
                    if (t.Periodic) {
                        F.Add(Mk("崩图", "高危", "周期为 0 的循环定时器（每帧触发/卡死风险）", info, fi, t.Line, m.Lines[t.Line - 1].Trim(),
                            "TimerStart 的第 3 个参数为 true（周期模式）时，周期必须大于 0。周期为 0 会尽可能频繁触发（1.27 下约等于每帧一次），极易卡死或崩溃，请改为 0.01 以上。"));
                    } else {
                        F.Add(Mk("崩图", "提示", "周期为 0 的一次性定时器（只执行一次，不是死循环）", info, fi, t.Line, m.Lines[t.Line - 1].Trim(),
                            "TimerStart 的第 3 个参数为 false（一次模式）时，周期 0 只是让它尽快执行一次，不会重复触发、不会死循环 —— 这是「把这段逻辑推迟到下一帧执行」的常见写法。真正要盯的是这个计时器句柄有没有被销毁：若每次执行都新建计时器却从不清除（YDWE 的「清除当前计时器」编译成 DestroyTimer(GetExpiredTimer())），它会随执行次数持续累积，由【泄露】分类的「计时器 Timer 未销毁」单独判定。若本意是循环，请把模式改成「周期」。"));
                    }
                }
            }
            foreach (var f in m.Funcs) {
                var fi = Attr(m, f);
                if (f.HasSelfRecursion)
                    F.Add(Mk("崩图", "高危", "函数直接调用自身（递归爆栈）", fi, f, f.SelfRecLine, m.Lines[f.SelfRecLine - 1].Trim(), "递归调用会让线程栈溢出并崩图，请改为循环或加入明确的终止条件。"));
                if (f.BadLoopLine >= 0)
                    F.Add(Mk("崩图", "高危", "loop 循环里没有 exitwhen（死循环）", fi, f, f.BadLoopLine, m.Lines[f.BadLoopLine - 1].Trim(), "该 loop 块内找不到 exitwhen，一旦进入就会卡死地图。请补上退出条件。"));
                // This scan and the next two stop at the first hit, so each function gets at most
                // one finding of each of these three kinds.
                for (int i = 0; i < f.Body.Count; i++) {
                    // Lines that mention GetPlayerColor are excluded from the handle-id index
                    // check.
                    if (RX.HandleIdIndex.IsMatch(f.Body[i]) && f.Body[i].IndexOf("GetPlayerColor") < 0) {
                        F.Add(Mk("崩图", "中危", "用 GetHandleId 作为数组下标（可能下标越界）", fi, f, f.Start + 1 + i, f.Body[i].Trim(), "JASS 数组下标只能是 0..8191，GetHandleId 通常远大于 8191，运行时会线程崩溃。请改用单位自定义值(SetUnitUserData)等小下标索引。"));
                        break;
                    }
                }
                for (int i = 0; i < f.Body.Count; i++) {
                    var mm = RX.BigIndex.Match(f.Body[i]);
                    if (mm.Success) {
                        // If the digits overflow long, TryParse fails, v stays 0 and the line is
                        // not reported.
                        long v = 0; long.TryParse(mm.Groups[1].Value, out v);
                        if (v > 8191) {
                            F.Add(Mk("崩图", "中危", "数组下标字面量超过 8191（越界崩溃）", fi, f, f.Start + 1 + i, f.Body[i].Trim(), "JASS 数组最大下标是 8191，下标 " + v + " 会直接导致线程崩溃。"));
                            break;
                        }
                    }
                }
                for (int i = 0; i < f.Body.Count; i++) {
                    if (RX.DivZero.IsMatch(f.Body[i])) {
                        F.Add(Mk("崩图", "中危", "除以/取模 0（线程崩溃）", fi, f, f.Start + 1 + i, f.Body[i].Trim(), "整数除以 0 会让该线程崩溃；实数除 0 会得到非法值。请加上非零判断。"));
                        break;
                    }
                }
                // There is no break here: every ForGroup line whose callback has waits adds a
                // finding, attributed to the callback cb rather than to f.
                for (int i = 0; i < f.Body.Count; i++) {
                    var mm = RX.ForGroupCb.Match(f.Body[i]);
                    if (mm.Success) {
                        FuncInfo cb;
                        if (m.ByName.TryGetValue(mm.Groups[1].Value, out cb) && cb.Counts["wait"] > 0)
                            F.Add(Mk("崩图", "中危", "ForGroup 遍历回调里含有等待(TriggerSleepAction/PolledWait)", fi, cb, cb.Start + 1, "回调函数: " + cb.Name, "在单位组遍历过程中等待会导致该次遍历被中断甚至崩服，请把等待移到遍历之外。"));
                    }
                }
                // All three conditions must hold: at least 200 unit creations, no waits in the
                // function, and the function not listed in m.OneTime.
                if (f.Counts["createUnit"] >= 200 && f.Counts["wait"] == 0 && !m.OneTime.Contains(f.Name))
                    F.Add(Mk("崩图", "低危", "单个函数一次创建大量单位（可能触碰 op limit）", fi, f, f.Start + 1, "CreateUnit x" + f.Counts["createUnit"], "一次性创建数百个单位如果与其它重负载逻辑同帧叠加，可能触发线程操作数上限。建议分批或用计时器错开。"));
            }
            // Each trigger with an action function starts a fresh path. Every trigger on a loop
            // reports it separately, and so does a trigger whose chain merely leads into a loop
            // elsewhere.
            foreach (var t in m.Triggers.Values) {
                if (t.ActionFunc.Length == 0) continue;
                var onPath = new HashSet<string>(StringComparer.Ordinal);
                if (CycleTrigger(m, t.Var, onPath, 0))
                    F.Add(new Finding { Category = "崩图", Severity = "中危", Title = "触发器执行链形成循环（TriggerExecute 互相调用）",
                        TriggerVar = t.Var, TriggerKey = t.Key, Events = Join(t.Events),
                        FuncName = t.ActionFunc, Line = FuncLine(m, t.ActionFunc),
                        Evidence = "起点: " + t.Var, Advice = "触发器之间通过 TriggerExecute/TriggerEvaluate 互相调用形成闭环，一旦触发会无限递归导致崩图。请检查并打断这个环。" });
            }
        }
        private static bool CycleTrigger(Model m, string @var, HashSet<string> onPath, int depth)
        {
            // A chain deeper than 40 is treated as a loop, so a very long chain without any loop
            // is reported as well.
            if (depth > 40) return true;
            // Trace: A executes B and B executes A. A is added, B is added, then A's Add fails,
            // and true propagates back up.
            if (!onPath.Add(@var)) return true;
            TriggerInfo t;
            if (m.Triggers.TryGetValue(@var, out t) && t.ActionFunc.Length > 0) {
                FuncInfo f;
                if (m.ByName.TryGetValue(t.ActionFunc, out f))
                    foreach (var e in f.ExecTriggers)
                        if (CycleTrigger(m, e, onPath, depth + 1)) return true;
            }
            // Removing on backtrack means two branches reaching the same trigger are not mistaken
            // for a cycle.
            onPath.Remove(@var);
            return false;
        }
        // 当前函数（以及它经由定时器/触发器链间接调用的后继）里是否有移动单位的操作
        private static bool IsMotionDriven(Model m, string fnName, int depth, HashSet<string> seen)
        {
            // depth counts down with each hop, and a negative depth stops the search.
            if (depth < 0 || fnName == null || fnName.Length == 0) return false;
            // seen is shared across the whole search and never cleared, so each function is
            // scanned at most once. A revisit can safely return false because its first visit
            // already decided.
            if (!seen.Add(fnName)) return false;
            FuncInfo f;
            if (!m.ByName.TryGetValue(fnName, out f)) return false;
            // The first line matching MotionOp returns true immediately. Otherwise the search goes
            // to timer children, then to the action functions of executed triggers.
            for (int i = 0; i < f.Body.Count; i++)
                if (RX.MotionOp.IsMatch(f.Body[i])) return true;
            foreach (var c in f.TimerChildren)
                if (IsMotionDriven(m, c, depth - 1, seen)) return true;
            foreach (var e in f.ExecTriggers) {
                TriggerInfo t;
                if (m.Triggers.TryGetValue(e, out t) && t.ActionFunc.Length > 0 && IsMotionDriven(m, t.ActionFunc, depth - 1, seen)) return true;
            }
            return false;
        }
        private static int ChainCount(Model m, string fnName, string key, int depth, HashSet<string> seen)
        {
            if (depth < 0 || fnName == null || fnName.Length == 0) return 0;
            if (!seen.Add(fnName)) return 0;
            FuncInfo f;
            if (!m.ByName.TryGetValue(fnName, out f)) return 0;
            // A missing key counts as 0.
            int total = f.Counts.ContainsKey(key) ? f.Counts[key] : 0;
            // Because seen persists, a function reachable by several routes is counted once.
            // Example: f has 2, its timer child g has 3, and g executes a trigger whose action is
            // f; the total is 5 because f is already seen.
            foreach (var c in f.TimerChildren) total += ChainCount(m, c, key, depth - 1, seen);
            foreach (var e in f.ExecTriggers) {
                TriggerInfo t;
                if (m.Triggers.TryGetValue(e, out t) && t.ActionFunc.Length > 0) total += ChainCount(m, t.ActionFunc, key, depth - 1, seen);
            }
            return total;
        }
    }
}
