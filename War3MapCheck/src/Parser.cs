/*
 * Turns the script's lines into a call graph and reachability sets on the Model. Build runs in a
 * fixed order: ReadFuncs fills Funcs and ByName, ScanBody records calls to known names and timer
 * data, and ReadTriggers links triggers to their action functions and periods. Next, Parents is
 * inverted from direct calls, and Reach classifies functions as one-time, repeated or
 * timer-driven. Matching uses RX and Analyzer.RxMap patterns on one line at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    // JASS 脚本解析：按 m.Lines 填出函数、触发器、调用关系和各类计数。
    internal static class Parser
    {
        /// <summary>
        /// Any identifier followed by '(' is a call candidate, natives and keywords included.
        /// ScanBody keeps only names defined in the script.
        /// </summary>
        private static readonly Regex NameCall = new Regex(@"\b([A-Za-z_][A-Za-z0-9_]*)\s*\(", RegexOptions.Compiled);
        /// <summary>
        /// Function references passed as values, as in a callback argument 'function Foo'.
        /// </summary>
        private static readonly Regex FuncRef = new Regex(@"\bfunction\s+([A-Za-z0-9_]+)", RegexOptions.Compiled);
        private static readonly Regex TrigCreate = new Regex(@"set\s+(gg_trg_[A-Za-z0-9_]+)\s*=\s*CreateTrigger\(", RegexOptions.Compiled);
        private static readonly Regex RegCall = new Regex(@"(\w*TriggerRegister\w*)\s*\(", RegexOptions.Compiled);
        // 只触发一次的事件：单次计时、地图初始化
        private static readonly Regex SingleEvt = new Regex(@"TriggerRegisterTimerEventSingle|TriggerRegisterTimerEvent\s*\([^,]+,[^,]+,\s*false\s*\)|MapInitialization", RegexOptions.Compiled);

        public static void Build(Model m)
        {
            // Functions must be known before any body is scanned, because call recording checks
            // ByName.
            ReadFuncs(m);
            foreach (var f in m.Funcs) ScanBody(m, f);
            ReadTriggers(m);
            // Parents reverses only direct calls and timer callbacks. Triggers run by a function
            // are not followed, and each caller is listed once per callee.
            foreach (var f in m.Funcs)
                foreach (string c in Succ(m, f, false))
                {
                    List<string> par;
                    if (!m.Parents.TryGetValue(c, out par)) m.Parents[c] = par = new List<string>();
                    if (!par.Contains(f.Name)) par.Add(f.Name);
                }
            // Reach needs TimerPeriod, which both ScanBody and ReadTriggers fill, so it runs last.
            Reach(m);
        }

        // function … takes 到 endfunction；Body 是两行之间的原文
        private static void ReadFuncs(Model m)
        {
            FuncInfo cur = null;
            for (int i = 0; i < m.Lines.Length; i++)
            {
                string ln = m.Lines[i];
                // Start and End are 1-based lines of the header and endfunction. A header seen
                // inside a function is kept as body text, and a function still open at the end is
                // never added.
                if (cur == null)
                {
                    var fm = RX.FuncStart.Match(ln);
                    if (fm.Success) cur = new FuncInfo { Name = fm.Groups[1].Value, Start = i + 1 };
                }
                else if (RX.EndFunc.IsMatch(ln))
                {
                    cur.End = i + 1;
                    m.Funcs.Add(cur);
                    m.ByName[cur.Name] = cur;
                    cur = null;
                }
                else cur.Body.Add(ln);
            }
        }

        private static void Inc(FuncInfo f, string key, int n)
        {
            // Zero counts are not stored, so a missing key means the pattern never matched.
            if (n <= 0) return;
            int v; f.Counts.TryGetValue(key, out v); f.Counts[key] = v + n;
        }

        private static void AddOnce(List<string> l, string s) { if (!l.Contains(s)) l.Add(s); }

        private static void ScanBody(Model m, FuncInfo f)
        {
            var loops = new Stack<KeyValuePair<int, bool>>();   // loop 行号, 有没有 exitwhen
            for (int i = 0; i < f.Body.Count; i++)
            {
                string ln = f.Body[i];
                int line = f.Start + 1 + i;
                // Trailing comments are removed first, so calls written after // are not counted.
                string code = StripComment(ln);
                if (code.Trim().Length == 0) continue;
                // A loop line opens a frame with no exitwhen yet and is not scanned further.
                if (RX.LoopLine.IsMatch(code)) { loops.Push(new KeyValuePair<int, bool>(line, false)); continue; }
                // exitwhen marks only the innermost open loop.
                if (RX.ExitWhen.IsMatch(code) && loops.Count > 0) { var top = loops.Pop(); loops.Push(new KeyValuePair<int, bool>(top.Key, true)); }
                if (RX.EndLoop.IsMatch(code) && loops.Count > 0)
                {
                    var top = loops.Pop();
                    // Only the first loop closed without an exitwhen is kept. With nested loops,
                    // the inner one closes first.
                    if (!top.Value && f.BadLoopLine < 0) f.BadLoopLine = top.Key;
                    continue;
                }
                foreach (var kv in Analyzer.RxMap)
                {
                    int n = kv.Value.Matches(code).Count;
                    Inc(f, kv.Key, n);
                    // Matches of any RxMap key ending in Add inside an open loop are counted again
                    // under 'pa_l:' plus that key.
                    if (loops.Count > 0 && kv.Key.EndsWith("Add", StringComparison.Ordinal)) Inc(f, "pa_l:" + kv.Key, n);
                }
                Inc(f, "wait", RX.Wait.Matches(code).Count);
                Inc(f, "createUnit", RX.CreateUnit.Matches(code).Count);
                Inc(f, "ttLife", RX.TtLifespan.Matches(code).Count);
                Inc(f, "expTimerDel", RX.ExpTimerDel.Matches(code).Count);

                // Groups are used as follows: 2 is the period text, 3 the repeat flag and 4 the
                // callback name.
                var tm = RX.TimerStart.Match(code);
                if (tm.Success)
                {
                    // Every callback becomes a timer child. Only a repeating one whose period
                    // parses above zero in invariant culture enters TimerPeriod, so '0.03' reads
                    // as 0.03 on any system locale.
                    string cb = tm.Groups[4].Value;
                    AddOnce(f.TimerChildren, cb);
                    double pd;
                    if (tm.Groups[3].Value == "true" && double.TryParse(tm.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out pd) && pd > 0)
                        MinPeriod(m, cb, pd);
                }
                // Triggers run from this function, in literal or variable form, are each listed
                // once.
                foreach (Match x in RX.TrigExec.Matches(code)) AddOnce(f.ExecTriggers, x.Groups[1].Value);
                foreach (Match x in RX.TrigExecVar.Matches(code)) AddOnce(f.ExecTriggers, x.Groups[1].Value);
                // 调用：call X(…)、表达式里的 X(…)、ExecuteFunc("X")、function X（TimerStart 的回调除外）
                var callees = new List<string>();
                foreach (Match x in NameCall.Matches(code)) callees.Add(x.Groups[1].Value);
                foreach (Match x in RX.ExecFuncStr.Matches(code)) callees.Add(x.Groups[1].Value);
                // Function references on add-action or add-condition lines are left to
                // ReadTriggers. A reference to this line's TimerStart callback is skipped because
                // it is already a timer child.
                if (!RX.AddAction.IsMatch(code) && !RX.AddCond.IsMatch(code))
                    foreach (Match x in FuncRef.Matches(code)) if (!tm.Success || x.Groups[1].Value != tm.Groups[4].Value) callees.Add(x.Groups[1].Value);
                foreach (string c in callees)
                {
                    // Names not defined in the script, such as natives, are dropped here.
                    if (!m.ByName.ContainsKey(c)) continue;
                    // A call to itself is recorded as self-recursion at its first line rather than
                    // as an edge, so Calls never holds the function's own name.
                    if (c == f.Name)
                    {
                        if (!f.HasSelfRecursion) { f.HasSelfRecursion = true; f.SelfRecLine = line; }
                        continue;
                    }
                    AddOnce(f.Calls, c);
                }
            }
        }

        private static string StripComment(string ln)
        {
            // Cuts at the first // outside a string literal. A quote preceded by a backslash does
            // not toggle the string state, so 'call F("a//b") // x' keeps 'call F("a//b") '.
            bool inStr = false;
            for (int i = 0; i + 1 < ln.Length; i++)
            {
                if (ln[i] == '"' && (i == 0 || ln[i - 1] != '\\')) inStr = !inStr;
                else if (!inStr && ln[i] == '/' && ln[i + 1] == '/') return ln.Substring(0, i);
            }
            return ln;
        }

        private static void MinPeriod(Model m, string fn, double pd)
        {
            double old;
            // Keeps the smallest period per function: 0.5 then 0.1 leaves 0.1, and a later 1.0
            // changes nothing.
            if (!m.TimerPeriod.TryGetValue(fn, out old) || pd < old) m.TimerPeriod[fn] = pd;
        }

        private static TriggerInfo Trig(Model m, string v)
        {
            TriggerInfo t;
            if (!m.Triggers.TryGetValue(v, out t))
                m.Triggers[v] = t = new TriggerInfo { Var = v, Key = v.StartsWith("gg_trg_", StringComparison.Ordinal) ? v.Substring(7) : v };
            return t;
        }

        // gg_trg_ 触发器：建、事件、条件、动作
        private static void ReadTriggers(Model m)
        {
            // Periodic events are first gathered per trigger variable, because the action function
            // may be attached on a later line.
            var periodic = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (string raw in m.Lines)
            {
                string ln = StripComment(raw);
                var cm = TrigCreate.Match(ln);
                if (cm.Success) Trig(m, cm.Groups[1].Value);
                var rm = RX.TrigRegister.Match(ln);
                if (rm.Success)
                {
                    var t = Trig(m, rm.Groups[1].Value);
                    var ec = RX.EventConst.Match(ln);
                    // Event text is the register call's name plus any event constant in
                    // parentheses.
                    string ev = RegCall.Match(ln).Groups[1].Value + (ec.Success ? "(" + ec.Value + ")" : "");
                    var pm = RX.TimerPeriodicTrig.Match(ln);
                    double pd;
                    // A positive period adds '(N 秒)' to the event text and keeps the smallest
                    // period per trigger.
                    if (pm.Success && double.TryParse(pm.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out pd) && pd > 0)
                    {
                        ev += "(" + pm.Groups[2].Value + " 秒)";
                        double old;
                        if (!periodic.TryGetValue(t.Var, out old) || pd < old) periodic[t.Var] = pd;
                    }
                    // Reach treats a trigger as single-shot only when every one of its events
                    // carries this tag.
                    if (SingleEvt.IsMatch(ln)) ev += "[一次]";
                    var pe = RX.PlayerEvt.Match(ln);
                    if (pe.Success) ev += " " + pe.Value;
                    t.Events.Add(ev);
                }
                var am = RX.AddAction.Match(ln);
                if (am.Success)
                {
                    var t = Trig(m, am.Groups[1].Value);
                    // Only the first action added becomes ActionFunc. Every action and condition
                    // function is mapped in FuncToTrigger, and a later mapping replaces an earlier
                    // one for the same function.
                    if (t.ActionFunc.Length == 0) t.ActionFunc = am.Groups[2].Value;
                    m.FuncToTrigger[am.Groups[2].Value] = t.Var;
                }
                var dm = RX.AddCond.Match(ln);
                if (dm.Success) { Trig(m, dm.Groups[1].Value); m.FuncToTrigger[dm.Groups[2].Value] = dm.Groups[1].Value; }
            }
            foreach (var kv in periodic)
            {
                TriggerInfo t;
                // Trigger periods reach TimerPeriod only through a known ActionFunc, merged by
                // minimum with any TimerStart period already recorded.
                if (m.Triggers.TryGetValue(kv.Key, out t) && t.ActionFunc.Length > 0) MinPeriod(m, t.ActionFunc, kv.Value);
            }
        }

        // 函数的后继：调用、计时器回调；withExec 时再加上它执行的触发器的动作函数
        private static IEnumerable<string> Succ(Model m, FuncInfo f, bool withExec)
        {
            // Calls come before timer children. A run trigger without a known action function adds
            // nothing.
            foreach (string c in f.Calls) yield return c;
            foreach (string c in f.TimerChildren) yield return c;
            if (!withExec) yield break;
            foreach (string v in f.ExecTriggers)
            {
                TriggerInfo t;
                if (m.Triggers.TryGetValue(v, out t) && t.ActionFunc.Length > 0) yield return t.ActionFunc;
            }
        }

        // 从起点出发沿后继走到 maxDepth 层（-1 不限），把走到的函数放进 into
        private static void Walk(Model m, IEnumerable<string> roots, int maxDepth, HashSet<string> into)
        {
            // Breadth-first, so depth is the fewest steps from any root, and each function is
            // enqueued once. Roots not defined in the script are ignored.
            var depth = new Dictionary<string, int>(StringComparer.Ordinal);
            var q = new Queue<string>();
            foreach (string r in roots) if (m.ByName.ContainsKey(r) && !depth.ContainsKey(r)) { depth[r] = 0; q.Enqueue(r); }
            while (q.Count > 0)
            {
                string cur = q.Dequeue();
                into.Add(cur);
                // With maxDepth 3, roots are depth 0, and functions three steps away are included
                // but not expanded.
                if (maxDepth >= 0 && depth[cur] >= maxDepth) continue;
                foreach (string c in Succ(m, m.ByName[cur], true))
                    if (m.ByName.ContainsKey(c) && !depth.ContainsKey(c)) { depth[c] = depth[cur] + 1; q.Enqueue(c); }
            }
        }

        // 一次性 / 可反复触发 / 周期链可达
        private static void Reach(Model m)
        {
            // main, config and every function whose name starts with Init are one-time roots.
            var once = new List<string> { "main", "config" };
            var again = new List<string>();
            foreach (var f in m.Funcs)
                if (f.Name.StartsWith("Init", StringComparison.Ordinal)) once.Add(f.Name);
            foreach (var t in m.Triggers.Values)
            {
                // Triggers lacking an action function or any event are left unclassified.
                if (t.ActionFunc.Length == 0 || t.Events.Count == 0) continue;
                FuncInfo af;
                // An action that has a disable-self line and no enable-self line is treated as
                // firing once.
                bool selfOff = m.ByName.TryGetValue(t.ActionFunc, out af) && af.Body.Exists(x => RX.DisableSelf.IsMatch(x)) && !af.Body.Exists(x => RX.EnableSelf.IsMatch(x));
                bool single = t.Events.TrueForAll(e => e.EndsWith("[一次]", StringComparison.Ordinal));
                if (selfOff || single) once.Add(t.ActionFunc); else again.Add(t.ActionFunc);
                // For a repeating trigger, the other functions mapped to it, such as its condition
                // or extra actions, are repeated roots too.
                foreach (var kv in m.FuncToTrigger) if (kv.Value == t.Var && kv.Key != t.ActionFunc && !selfOff && !single) again.Add(kv.Key);
            }
            // HotReach takes functions within three steps of a timer callback, and PeriodicReach
            // takes the rest of what timers reach, so the two never overlap.
            Walk(m, m.TimerPeriod.Keys, 3, m.HotReach);
            var periodicAll = new HashSet<string>(StringComparer.Ordinal);
            Walk(m, m.TimerPeriod.Keys, -1, periodicAll);
            foreach (string f in periodicAll) if (!m.HotReach.Contains(f)) m.PeriodicReach.Add(f);
            // Repeated covers everything reachable from repeating trigger functions, at any depth.
            Walk(m, again, -1, m.Repeated);
            var onceAll = new HashSet<string>(StringComparer.Ordinal);
            Walk(m, once, -1, onceAll);
            // A function is one-time only if no repeating trigger or timer can also reach it.
            foreach (string f in onceAll)
                if (!m.Repeated.Contains(f) && !periodicAll.Contains(f)) m.OneTime.Add(f);
        }
    }
}
