/*
 * Adds a second set of crash checks and the stutter checks, which append findings to a shared
 * list, plus helpers that the leak analysis uses to discount creations. CheckCrash2 and CheckPerf
 * scan function bodies line by line and report each hit with a line number derived from the
 * function's start. The handle helpers count created handles stored under hash-table keys that are
 * elsewhere loaded and destroyed, looping timer starts, event-registered triggers, and destroys of
 * handles the function did not create itself. ComputePathAware must run on a function before
 * PathCount can lower its net creation count. It caches a per-type "one path per run" count in
 * PathTable, and PathCount falls back to the net count when no entry exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    // 第二批崩图规则、卡顿规则，以及泄露判定用到的分支折算 / 托管句柄统计。
    internal static partial class Analyzer
    {
        // if (X == 常量) then：X 是判别式，同层兄弟 if 判同一个 X 的不同常量时互斥
        private static readonly Regex DiscRx = new Regex(@"^\s*if\s*\(+\s*(.+?)\s*==\s*('[^']+'|-?[0-9.]+|""[^""]*""|[A-Z][A-Z0-9_]+)\s*\)+\s*then\b", RegexOptions.Compiled);
        /// <summary>
        /// Captures the variable name in group 1 and the right-hand side in group 2 of a `local
        /// type name = ...` or `set name = ...` line; DelCount uses it to learn which locals hold a
        /// handle this function created.
        /// </summary>
        private static readonly Regex AssignRx = new Regex(@"^\s*(?:local\s+\w+\s+|set\s+)([A-Za-z_]\w*)\s*=\s*(.*)$", RegexOptions.Compiled);
        // 每个函数按「每次只走一支」折算后的创建数
        private static readonly ConditionalWeakTable<FuncInfo, Dictionary<string, int>> PathTable = new ConditionalWeakTable<FuncInfo, Dictionary<string, int>>();

        /// <summary>
        /// Keys come in xxxAdd / xxxDel pairs. DelCount derives the creation key from a destroy key
        /// by replacing Del with Add, and PathBlock and NeedsPath pick creation entries by the Add
        /// suffix, so a new handle type needs both entries named this way.
        /// </summary>
        private static Dictionary<string, Regex> BuildRxMap()
        {
            return new Dictionary<string, Regex>(StringComparer.Ordinal)
            {
                { "locAdd", RX.LocAdd }, { "locDel", RX.LocDel }, { "locMove", RX.LocMove },
                { "grpAdd", RX.GrpAdd }, { "grpDel", RX.GrpDel },
                { "frcAdd", RX.FrcAdd }, { "frcDel", RX.FrcDel },
                { "effAdd", RX.EffAdd }, { "effDel", RX.EffDel },
                { "lgtAdd", RX.LgtAdd }, { "lgtDel", RX.LgtDel },
                { "tmrAdd", RX.TmrAdd }, { "tmrDel", RX.TmrDel },
                { "trgAdd", RX.TrgAdd }, { "trgDel", RX.TrgDel },
                { "fogAdd", RX.FogAdd }, { "fogDel", RX.FogDel },
                { "ttAdd", RX.TtAdd }, { "ttDel", RX.TtDel },
                { "wthAdd", RX.WthAdd }, { "wthDel", RX.WthDel },
                { "imgAdd", RX.ImgAdd }, { "imgDel", RX.ImgDel },
                { "tdlAdd", RX.TdlAdd }, { "tdlDel", RX.TdlDel },
                { "rgnAdd", RX.RgnAdd }, { "rgnDel", RX.RgnDel },
                { "itmAdd", RX.ItmAdd }, { "itmDel", RX.ItmDel },
            };
        }

        // ---------- 防崩图（第二批）----------
        private static void CheckCrash2(Model m, List<Finding> F)
        {
            foreach (var f in m.Funcs)
            {
                // An index loop rather than foreach, so the report line can be computed as f.Start
                // + 1 + i, which places Body[0] on the line after f.Start.
                for (int i = 0; i < f.Body.Count; i++)
                {
                    string ln = f.Body[i];
                    foreach (Match x in RX.ExecFuncStr.Matches(ln))
                    {
                        // Group 1 is the function name passed as a string; names present in
                        // m.ByName pass, and any other name is reported once per occurrence.
                        if (m.ByName.ContainsKey(x.Groups[1].Value)) continue;
                        F.Add(Mk("崩图", "高危", "ExecuteFunc 调用了脚本里不存在的函数（执行到就崩图）", Attr(m, f), f, f.Start + 1 + i, ln.Trim(),
                            "ExecuteFunc 按字符串找函数，找不到不会报编译错，而是在运行到这里时直接让游戏崩溃。函数 " + x.Groups[1].Value + " 在脚本里不存在：核对拼写，或改成 call 直接调用。"));
                    }
                    foreach (Match x in RX.CondFuncRef.Matches(ln))
                    {
                        FuncInfo cb;
                        // Skips callbacks that are not defined in the script or whose wait count
                        // is zero; the Counts indexer requires every FuncInfo to carry a wait
                        // entry.
                        if (!m.ByName.TryGetValue(x.Groups[1].Value, out cb) || cb.Counts["wait"] == 0) continue;
                        // The finding points at the callback's own first line while Attr uses the
                        // referencing function f, so a callback referenced from three places
                        // yields three findings with the same location.
                        F.Add(Mk("崩图", "中危", "条件 / 过滤函数里含有等待(TriggerSleepAction/PolledWait)", Attr(m, f), cb, cb.Start + 1, "回调函数: " + cb.Name,
                            "Condition / Filter 回调里不能等待：等待会让该线程直接中止，条件的返回值丢失，选取或判定就此中断。请把等待挪到动作里。"));
                    }
                }
            }
        }

        // ---------- 卡顿 ----------
        private static void CheckPerf(Model m, List<Finding> F, List<TimerStartCall> tss)
        {
            foreach (var t in tss)
            {
                // Only periodic starts with a literal positive period are checked; a period held
                // in a variable or expression has no value to test here.
                if (!t.Periodic || !t.Literal || t.Period <= 0) continue;
                // fi is the function enclosing the start call and may be null. The runaway-timer
                // check below needs it non-null, needs it to be repeated or hot-reached, needs the
                // callback chain (depth 3) to be motion driven with no timer destroy, and needs fi
                // itself to create a timer.
                var fi = FindFunc(m, t.Line);
                // Below 0.01 s means more than 100 runs per second: 0.005 gives 200 per second and
                // is reported, while exactly 0.01 is not.
                if (t.Period < 0.01)
                    F.Add(Mk("卡顿", "中危", "循环定时器周期过短（" + t.Period.ToString("0.####", CultureInfo.InvariantCulture) + " 秒，每秒超过 100 次）", Attr(m, fi), fi, t.Line, m.Lines[t.Line - 1].Trim(),
                        "引擎一帧约 0.01 秒，更短的周期只会在同一帧里连跑多次，白白占用 CPU。运动/刷新类计时器 0.02~0.03 秒已经足够流畅。"));
                // 每次触发都新开一个循环计时器、回调又在挪单位，却从不销毁 → 越跑越多，越来越卡
                if (fi != null && (m.Repeated.Contains(fi.Name) || m.HotReach.Contains(fi.Name)) && IsMotionDriven(m, t.Fn, 3, new HashSet<string>(StringComparer.Ordinal))
                    && ChainCount(m, t.Fn, "tmrDel", 3, new HashSet<string>(StringComparer.Ordinal)) == 0 && fi.Counts.ContainsKey("tmrAdd"))
                    F.Add(Mk("卡顿", "高危", "每次触发都新开一个循环运动计时器，且回调链里从不销毁", Attr(m, fi), fi, t.Line, m.Lines[t.Line - 1].Trim(),
                        "回调 " + t.Fn + " 每 " + t.Period.ToString("0.###", CultureInfo.InvariantCulture) + " 秒移动一次单位，但它和它的后续回调里都没有 DestroyTimer：触发几次就叠几个永不停的计时器，运算量越积越大。请在运动结束时 PauseTimer + DestroyTimer(GetExpiredTimer())。"));
            }
            // 周期 ≤ 0.05 秒的回调（计时器或周期事件）里枚举单位组：每秒几十次全图选取
            foreach (var kv in m.TimerPeriod)
            {
                // Periods up to 0.05 s qualify, and the title's rate is 1 / period rounded, so
                // 0.03 shows about 33 selections per second.
                if (kv.Value > 0.05) continue;
                FuncInfo f;
                // TimerPeriod keys are callback function names; a name with no body in the script
                // is skipped.
                if (!m.ByName.TryGetValue(kv.Key, out f)) continue;
                for (int i = 0; i < f.Body.Count; i++)
                {
                    if (!RX.GroupEnum.IsMatch(f.Body[i])) continue;
                    F.Add(Mk("卡顿", "中危", "高频周期回调里枚举单位组（每秒约 " + Math.Round(1.0 / kv.Value) + " 次选取单位）", Attr(m, f), f, f.Start + 1 + i, f.Body[i].Trim(),
                        "选取单位要遍历范围内的全部单位，放进每秒几十次的周期回调里开销很大。请降低周期，或把选取结果缓存起来只在需要时刷新。"));
                    // One finding per callback: only the first enumerating line is reported.
                    break;
                }
            }
        }

        // ---------- 泄露：托管结构 / 哈希表里的句柄 ----------
        private static string HxKey(Match x, int from)
        {
            // Joins three consecutive groups starting at index from with '|' and removes every
            // space, so groups "udg_ht", "GetHandleId(t)", " 0" give udg_ht|GetHandleId(t)|0
            // whatever the spacing in the call.
            return (x.Groups[from].Value + "|" + x.Groups[from + 1].Value + "|" + x.Groups[from + 2].Value).Replace(" ", "");
        }

        // 全图有「从哈希表读出来再销毁」的键：存进这些键的句柄随主人回收，不算泄露
        private static HashSet<string> ScanManagedHandleKeys(Model m)
        {
            // Keys are gathered across the whole map, so a save in one function is matched by a
            // load-and-destroy in any other.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var f in m.Funcs)
            {
                // Maps a local variable to the key it was last loaded from. It is reset per
                // function, and a destroy only counts if the load appears earlier in the same
                // body.
                var loaded = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (string ln in f.Body)
                {
                    // Destroying a load expression directly marks its key, taken from groups 2 to
                    // 4.
                    var d = HxDestroyLoadRx.Match(ln);
                    if (d.Success) keys.Add(HxKey(d, 2));
                    var l = HxLoadToVarRx.Match(ln);
                    // Group 1 is the receiving variable and groups 4 to 6 the key; a later load
                    // into the same variable overwrites the earlier key.
                    if (l.Success) loaded[l.Groups[1].Value] = HxKey(l, 4);
                    foreach (Match v in HxDestroyVarRx.Matches(ln))
                    {
                        string k;
                        // A destroy of a variable not loaded earlier in this function adds
                        // nothing.
                        if (loaded.TryGetValue(v.Groups[1].Value, out k)) keys.Add(k);
                    }
                }
            }
            return keys;
        }

        /// <summary>
        /// Counts lines that store a new handle of type ht under a key found by
        /// ScanManagedHandleKeys; such handles are freed through that key and so are not counted as
        /// leaks. RxMap must contain ht.Key, or the indexer throws.
        /// </summary>
        private static int CountSavedToManaged(FuncInfo fn, HType ht, HashSet<string> ownedKeys)
        {
            int n = 0;
            Regex add = RxMap[ht.Key];
            foreach (string ln in fn.Body)
            {
                var s = HxStoreRx.Match(ln);
                // The creation call must appear at or after the start of the store match, as when
                // the stored value is the creation call itself; a line counts at most once however
                // many creations it holds.
                if (s.Success && add.IsMatch(ln.Substring(s.Index)) && ownedKeys.Contains(HxKey(s, 2))) n++;
            }
            return n;
        }

        // 周期启动的计时器是常驻的循环计时器，不是每次执行都漏一个
        private static int CountLoopTimerStarts(FuncInfo fn)
        {
            int n = 0;
            // Every match counts, including several on one line.
            foreach (string ln in fn.Body) n += LoopTimerStartRx.Matches(ln).Count;
            return n;
        }

        // 建出来又注册了事件的触发器是动态事件触发器（按注册的触发器变量去重）
        private static int CountHookedTriggers(FuncInfo fn)
        {
            var hooked = new HashSet<string>(StringComparer.Ordinal);
            foreach (string ln in fn.Body)
                foreach (Match x in TrigRegisterRx.Matches(ln))
                {
                    // The trigger argument is the text right after the match up to the first
                    // comma, trimmed; with no comma the rest of the line is taken.
                    string rest = ln.Substring(x.Index + x.Length);
                    int comma = rest.IndexOf(',');
                    hooked.Add((comma >= 0 ? rest.Substring(0, comma) : rest).Trim());
                }
            // Distinct trigger variables, so two event registrations on the same trigger count as
            // one.
            return hooked.Count;
        }

        // 销毁的是「交过来的」句柄（全局、哈希表、GetExpiredTimer() 等）的次数；
        // 本函数自己建进局部变量又自己销毁的那些已在 fn.Counts 里抵掉，不再算
        private static int DelCount(FuncInfo f, string delKey)
        {
            Regex del, add;
            // The creation regex is found by swapping Del for Add, e.g. grpDel to grpAdd; a key
            // unknown in either role returns 0.
            if (!RxMap.TryGetValue(delKey, out del) || !RxMap.TryGetValue(delKey.Replace("Del", "Add"), out add)) return 0;
            // Variables assigned from a creation call of this type on an earlier line; a name
            // stays in the set even after it is reassigned.
            var own = new HashSet<string>(StringComparer.Ordinal);
            int n = 0;
            foreach (string ln in f.Body)
            {
                var a = AssignRx.Match(ln);
                if (a.Success && add.IsMatch(a.Groups[2].Value)) own.Add(a.Groups[1].Value);
                foreach (Match d in del.Matches(ln))
                {
                    // Only a bare identifier followed by ')' right after the destroy match is
                    // taken as its argument. `DestroyTimer(GetExpiredTimer())` fails this test and
                    // is counted, as is a destroy of a variable not created here.
                    var arg = Regex.Match(ln.Substring(d.Index + d.Length), @"^\s*([A-Za-z_]\w*)\s*\)");
                    if (!arg.Success || !own.Contains(arg.Groups[1].Value)) n++;
                }
            }
            return n;
        }

        // ---------- 泄露：互斥分支折算 ----------
        private static bool NeedsPath(FuncInfo fn)
        {
            bool creates = false;
            // Keys prefixed pa_l: are excluded. Folding can only lower a count when some creation
            // type appears more than once.
            foreach (var kv in fn.Counts) if (kv.Key.EndsWith("Add", StringComparison.Ordinal) && !kv.Key.StartsWith("pa_l:", StringComparison.Ordinal) && kv.Value > 1) creates = true;
            // A function without any if head gets no PathTable entry, so PathCount returns its net
            // count.
            return creates && fn.Body.Exists(l => RX.IfHead.IsMatch(l));
        }

        private static void ComputePathAware(FuncInfo fn)
        {
            int i = 0;
            var nodes = new List<IfNode>();
            // Starts at body index 0 with parent 0; node ids begin at 1, so 0 stands for the top
            // level.
            var res = PathBlock(fn.Body, ref i, 0, nodes);
            // ConditionalWeakTable.Add throws on an existing key, so any previous result is
            // removed first. The entry lives only as long as the FuncInfo does.
            PathTable.Remove(fn);
            PathTable.Add(fn, res);
        }

        private static int PathCount(FuncInfo fn, string htKey, int net)
        {
            Dictionary<string, int> res;
            int n;
            // Without an entry the net count passes through. With one, a type absent from it
            // counts as 0 per path and the smaller value wins: net 3 with a path count of 1
            // returns 1.
            if (!PathTable.TryGetValue(fn, out res)) return net;
            n = res.TryGetValue(htKey, out n) ? n : 0;
            return Math.Min(net, n);
        }

        private static void PathAdd(Dictionary<string, int> into, Dictionary<string, int> add)
        {
            // Per-key sum; keys missing from into start at 0.
            foreach (var kv in add) { int v; into.TryGetValue(kv.Key, out v); into[kv.Key] = v + kv.Value; }
        }

        private static void PathMax(Dictionary<string, int> into, Dictionary<string, int> other)
        {
            // Per-key maximum; keys only in other are copied over.
            foreach (var kv in other) { int v; if (!into.TryGetValue(kv.Key, out v) || kv.Value > v) into[kv.Key] = kv.Value; }
        }

        // 一段语句每次执行最多创建多少：if/elseif/else 链取最大的一支；
        // 同层兄弟 if 判同一个判别式的不同常量（如 if 单位类型==xxx）也互斥，整组取最大
        private static Dictionary<string, int> PathBlock(List<string> body, ref int i, int parent, List<IfNode> nodes)
        {
            // sum collects unconditional creations and non-exclusive branches. groups holds, per
            // discriminant text, the running maximum over sibling ifs that test it.
            var sum = new Dictionary<string, int>(StringComparer.Ordinal);
            var groups = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
            while (i < body.Count)
            {
                string tr = body[i].Trim();
                // elseif, else and endif end this block without being consumed, so the calling
                // level handles them. At the top level a stray one ends the whole scan.
                if (RX.ElseIfHead.IsMatch(tr) || RX.ElseHead.IsMatch(tr) || RX.EndIfHead.IsMatch(tr)) break;
                if (!RX.IfHead.IsMatch(tr))
                {
                    // Every creation regex is applied to each plain line and all matches count, so
                    // two CreateGroup calls on one line add 2.
                    foreach (var kv in RxMap)
                    {
                        if (!kv.Key.EndsWith("Add", StringComparison.Ordinal)) continue;
                        int n = kv.Value.Matches(tr).Count;
                        if (n > 0) { int v; sum.TryGetValue(kv.Key, out v); sum[kv.Key] = v + n; }
                    }
                    i++;
                    continue;
                }
                var node = new IfNode { Id = nodes.Count + 1, Parent = parent };
                nodes.Add(node);
                var dm = DiscRx.Match(tr);
                bool single = true;
                i++;
                // The then-branch is parsed recursively and stops at this if's first elseif, else
                // or endif.
                var chain = PathBlock(body, ref i, node.Id, nodes);
                while (i < body.Count)
                {
                    string t2 = body[i].Trim();
                    // endif is consumed and closes the chain; any other line that is not elseif or
                    // else also ends it, leaving i on that line.
                    if (RX.EndIfHead.IsMatch(t2)) { i++; break; }
                    if (!RX.ElseIfHead.IsMatch(t2) && !RX.ElseHead.IsMatch(t2)) break;
                    single = false;
                    i++;
                    // Each elseif or else body is folded in by maximum, so branches creating 1, 3
                    // and 2 give 3.
                    PathMax(chain, PathBlock(body, ref i, node.Id, nodes));
                }
                // Only a lone if with no elseif/else, whose head matches DiscRx, can join a
                // discriminant group; other ifs add their folded chain to sum.
                node.HasDisc = dm.Success && single;
                if (!node.HasDisc) { PathAdd(sum, chain); continue; }
                // Spaces are stripped so `GetUnitTypeId(u)` and `GetUnitTypeId( u )` share one
                // discriminant.
                node.Disc = dm.Groups[1].Value.Replace(" ", "");
                node.GroupDisc = node.Disc;
                Dictionary<string, int> g;
                if (!groups.TryGetValue(node.GroupDisc, out g)) groups[node.GroupDisc] = g = new Dictionary<string, int>(StringComparer.Ordinal);
                node.Group = groups.Count;
                // Siblings on the same discriminant fold by maximum: three ifs on GetUnitTypeId(u)
                // creating 2, 1 and 2 groups count 2, not 5.
                PathMax(g, chain);
            }
            // Each group's maximum is added once at the end. groups is local to this call, so ifs
            // at different nesting levels never merge.
            foreach (var g in groups.Values) PathAdd(sum, g);
            return sum;
        }
    }
}
