/*
 * Turns the lines of a generated JASS map script into WtgFile trigger records. Build finds every
 * "// Trigger:" header, cuts out the block that follows, and walks its lines once. Registration
 * calls become events inside InitTrig functions and actions elsewhere. Lines of functions ending
 * in Conditions are gathered into one text that is later split into condition items. The
 * if/elseif/else/endif lines build nested IfThenElseMultiple items through a stack of target
 * lists, and set and call statements become actions. Once all triggers exist, the callee names
 * each one recorded are tallied into CalledBy.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    internal static class JLedger
    {
        /// <summary>
        /// Splits an argument list into items and returns one per non-empty item. An item that is
        /// wholly one call becomes a nested WtgEca built by recursing into its inner text; anything
        /// else becomes a kind-0 WtgArg holding the trimmed text. Only the top level uses typeKey;
        /// nested calls always get "call". For example, "GetTriggerUnit(), 5" yields a call item
        /// GetTriggerUnit with no args and a raw "5". A null string gives an empty list.
        /// </summary>
        private static List<object> ParseArgs(string s, string typeKey)
        {
            List<object> outv = new List<object>();
            if (s == null) return outv;
            List<string> parts = new List<string>();
            int depth = 0, start = 0;
            bool inStr = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Inside a string literal (with its backslash escapes) nothing counts.
                if (inStr) { if (c == '\\') i++; else if (c == '"') inStr = false; }
                else if (c == '"') inStr = true;
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ',' && depth == 0)
                {
                    // Splits only on commas outside parentheses and string literals, so
                    // "f(a,b),c" and "\"a,b\",c" give two parts each.
                    parts.Add(s.Substring(start, i - start));
                    start = i + 1;
                }
            }
            // The text after the last top-level comma is always added. For an empty string this is
            // one empty part, which the Trim check below drops, so the result is empty.
            if (start <= s.Length) parts.Add(s.Substring(start));
            foreach (string raw in parts)
            {
                string item = raw.Trim();
                if (item.Length == 0) continue;
                Match cm = ReCallOnly.Match(item);
                // The keyword check keeps text such as "not (x)" from being read as a call to a
                // function named not. That text stays a raw argument.
                if (cm.Success && !KW.Contains(cm.Groups[1].Value))
                    outv.Add(MkEca(typeKey, cm.Groups[1].Value, ParseArgs(cm.Groups[2].Value, "call")));
                else
                {
                    WtgArg a = new WtgArg();
                    a.Kind = 0;
                    a.Value = item;
                    outv.Add(a);
                }
            }
            return outv;
        }

        /// <summary>
        /// Removes one outer pair of parentheses after trimming, so "(F(x))" becomes "F(x)" and can
        /// match as a single call. Text that does not both start with '(' and end with ')' is
        /// returned trimmed but otherwise unchanged.
        /// </summary>
        private static string StripParen(string s)
        {
            s = s.Trim();
            if (s.Length >= 2 && s[0] == '(' && s[s.Length - 1] == ')')
                return s.Substring(1, s.Length - 2);
            return s;
        }

        /// <summary>
        /// Every item made here starts with Count 1, and its title is looked up by type key and
        /// name. A null args list is replaced by an empty one, so later code can add to Args
        /// without a check.
        /// </summary>
        private static WtgEca MkEca(string typeKey, string name, List<object> args)
        {
            return new WtgEca
            {
                TypeKey = typeKey,
                Name = name,
                Title = WtgLoader.TitleOf(typeKey, name),
                Args = args != null ? args : new List<object>(),
                Count = 1
            };
        }

        /// <summary>
        /// Drops the fixed four-letter prefix and a trailing "Null", each only when present. For
        /// example, "YDWEXyzNull" becomes "Xyz". Registration names are normalised this way before
        /// they become events or actions.
        /// </summary>
        private static string NormEvent(string n)
        {
            string s = n;
            if (s.StartsWith("YDWE", StringComparison.Ordinal)) s = s.Substring(4);
            if (s.EndsWith("Null", StringComparison.Ordinal)) s = s.Substring(0, s.Length - 4);
            return s;
        }

        private static WtgEcaList NewList(string label)
        {
            return new WtgEcaList { Label = label };
        }

        /// <summary>
        /// Builds the whole file from the script lines. On success Ok is true when at least one
        /// trigger block was found. Any exception is caught, and its message becomes Error with Ok
        /// false.
        /// </summary>
        public static WtgFile Build(string[] lines, string path)
        {
            WtgFile wf = new WtgFile();
            wf.Path = path;
            wf.FromJ = true;
            try
            {
                // A non-null result from LoadTriggerData ends the build at once. The file is then
                // returned with only Path and FromJ set.
                if (WtgLoader.LoadTriggerData() != null) return wf;

                HashSet<string> initSet = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].StartsWith("function RunInitializationTriggers", StringComparison.Ordinal))
                    {
                        // The scan is capped at 200 lines after the function header, or it stops
                        // at the first line that starts with endfunction.
                        for (int j = i; j < lines.Length && j < i + 200; j++)
                        {
                            if (lines[j].StartsWith("endfunction", StringComparison.Ordinal)) break;
                            Match m = Regex.Match(lines[j], @"ConditionalTriggerExecute\s*\(\s*(gg_trg_[A-Za-z0-9_]+)\s*\)");
                            if (m.Success) initSet.Add(m.Groups[1].Value);
                        }
                        break;
                    }
                }

                List<int> hdrLine = new List<int>();
                List<string> hdrName = new List<string>();
                for (int i = 0; i < lines.Length; i++)
                {
                    Match m = ReHeader.Match(lines[i]);
                    if (m.Success) { hdrLine.Add(i); hdrName.Add(m.Groups[1].Value); }
                }

                // Trigger blocks are processed in header order, and Index is 1-based from that
                // order.
                for (int ti = 0; ti < hdrLine.Count; ti++)
                {
                    int start = hdrLine[ti];
                    // Each trigger block runs from its "// Trigger:" header up to the next header.
                    // The last one stops at the generated InitCustomTriggers or at a "//*****"
                    // section banner, so the registration, player setup and main functions after
                    // the final trigger are not counted as part of it.
                    int end = (ti + 1 < hdrLine.Count) ? hdrLine[ti + 1] : lines.Length;
                    if (ti + 1 == hdrLine.Count)
                        for (int j = start + 1; j < end; j++)
                            if (lines[j].StartsWith("function InitCustomTriggers", StringComparison.Ordinal) || lines[j].StartsWith("//*****", StringComparison.Ordinal)) { end = j; break; }

                    HashSet<string> conds = new HashSet<string>(StringComparer.Ordinal);
                    // Collects the names of functions that are attached to ydl_trigger as
                    // conditions or actions. Lines inside these functions are skipped later, so
                    // their bodies never show up as this trigger's actions.
                    for (int j = start; j < end; j++)
                        foreach (Match m in Regex.Matches(lines[j], @"TriggerAdd(?:Action|Condition)\s*\(\s*ydl_trigger\s*,[^;]*?function\s+([A-Za-z0-9_]+)"))
                            conds.Add(m.Groups[1].Value);

                    WtgTrigger t = new WtgTrigger();
                    t.Index = ti + 1;
                    t.Name = hdrName[ti];
                    t.Category = "";
                    t.CategoryId = 0;
                    WtgEcaList evLists = NewList("事件");
                    WtgEcaList conLists = NewList("条件");
                    WtgEcaList actLists = NewList("动作");

                    bool inBuiltin = false;
                    string curFunc = "";
                    string condBlock = "";
                    string subCalled = null;
                    bool curCallCheck = false;

                    StringBuilder desb = new StringBuilder();
                    // The description is taken from at most seven lines right after the header.
                    // Only plain comment lines count, and the scan stops at the first non-comment
                    // line or at a "//=" rule. Blank comments and lines containing any of four
                    // fixed marker texts are skipped. The kept texts are joined with single
                    // spaces.
                    for (int j = start + 1; j < end && j < start + 8; j++)
                    {
                        string body = lines[j].Trim();
                        if (body.StartsWith("//=", StringComparison.Ordinal)) break;
                        if (!body.StartsWith("//", StringComparison.Ordinal)) break;
                        string cm = body.Substring(2).Trim();
                        if (cm.Length == 0) continue;
                        if (cm.Contains("自定义jass生成器")) continue;
                        if (cm.Contains("bug反馈群")) continue;
                        if (cm.Contains("魔兽地图编辑器吧")) continue;
                        if (cm.Contains("ydwe.net")) continue;
                        if (desb.Length > 0) desb.Append(' ');
                        desb.Append(cm);
                    }
                    t.Des = desb.ToString();

                    // ctx is a stack of the action lists that new items go into. Its bottom entry
                    // is always actLists. Each if pushes its then-list, else swaps the top for the
                    // else-list, and endif pops. An elseif is an else holding a nested if, so it
                    // swaps to the else-list, pushes the nested if, and is recorded in elseIfs so
                    // that the one endif pops it together with the if it hangs on.
                    List<WtgEcaList> ctx = new List<WtgEcaList>();
                    ctx.Add(actLists);
                    List<WtgEca> branchStack = new List<WtgEca>();
                    HashSet<WtgEca> elseIfs = new HashSet<WtgEca>();
                    // Returns the item list of the top context, meaning the list that statements
                    // are currently added to.
                    Func<List<WtgEca>> cur = delegate () { return ctx[ctx.Count - 1].Items; };

                    for (int j = start; j < end; j++)
                    {
                        string ln = lines[j];

                        // A function header only switches the current function. A name starting
                        // with InitTrig marks the lines that follow as trigger setup, so
                        // registration calls in them become events.
                        Match fm = ReFunc.Match(ln);
                        if (fm.Success)
                        {
                            curFunc = fm.Groups[1].Value;
                            inBuiltin = curFunc.StartsWith("InitTrig", StringComparison.Ordinal);
                            continue;
                        }
                        if (curFunc.Length > 0 && conds.Contains(curFunc)) continue;

                        Match sv = ReSetVar.Match(ln);
                        // A "set gg_trg_X = CreateTrigger(" line inside the block sets Enable to
                        // 1.
                        if (sv.Success) { t.Enable = 1; }

                        MatchCollection regs = ReRegister.Matches(ln);
                        foreach (Match rm in regs)
                        {
                            string name = rm.Groups[1].Value;
                            // The registration pattern ends with "(", so this index points at the
                            // opening parenthesis that GrabArgs expects. Registration calls go
                            // straight into the event or top-level action list, not into the
                            // current if branch.
                            int parenIdx = rm.Index + rm.Length - 1;
                            string argStr = GrabArgs(ln, parenIdx);
                            if (inBuiltin)
                            {
                                string evName = NormEvent(name);
                                evLists.Items.Add(MkEca("event", evName, ParseArgs(argStr, "call")));
                            }
                            else
                            {
                                string actName = NormEvent(name);
                                actLists.Items.Add(MkEca("action", actName, ParseArgs(argStr, "call")));
                            }
                        }

                        // This check runs after registration calls were handled, so a registration
                        // inside a Conditions function still counts. HasSuffix needs the name to
                        // be longer than the suffix, so a function named just "Conditions" is not
                        // gathered.
                        if (HasSuffix("Conditions", curFunc))
                        {
                            condBlock = condBlock + " " + ln.Trim();
                            continue;
                        }

                        Match ifHead = ReIfHead.Match(ln);
                        if (ifHead.Success)
                        {
                            string cond = ifHead.Groups[1].Value;
                            // An elseif is treated as one only when an if is open. Without an open
                            // if, it starts a plain if.
                            bool isElseIf = ln.TrimStart().StartsWith("elseif", StringComparison.Ordinal) && branchStack.Count > 0;
                            if (isElseIf) { ctx.RemoveAt(ctx.Count - 1); ctx.Add(branchStack[branchStack.Count - 1].Children[2]); }
                            // A TriggerEvaluate(ydl_trigger) test sets a flag. The flag stays set
                            // until the next execute call on ydl_trigger, so that call site is
                            // marked as checking conditions.
                            if (cond.IndexOf("TriggerEvaluate(ydl_trigger)", StringComparison.Ordinal) >= 0) curCallCheck = true;
                            List<object> condArgs = new List<object>();
                            // Each function call inside the condition text becomes a condition
                            // item, keywords excluded. The text between if and the first "then" is
                            // used as it stands.
                            foreach (Match cm in ReFnCall.Matches(cond))
                            {
                                string fnName = cm.Groups[1].Value;
                                if (KW.Contains(fnName)) continue;
                                condArgs.Add(MkEca("condition", fnName, ParseArgs(GrabArgs(cond, cm.Index + cm.Length - 1), "call")));
                            }
                            WtgEca ifeca = new WtgEca();
                            ifeca.TypeKey = "action";
                            ifeca.Name = "IfThenElseMultiple";
                            ifeca.Title = WtgLoader.TitleOf("action", "IfThenElseMultiple");
                            ifeca.Count = 1;
                            WtgEcaList conL = NewList("条件");
                            foreach (WtgEca x in condArgs) conL.Items.Add(x);
                            WtgEcaList thenL = NewList("动作");
                            WtgEcaList elseL = NewList("否则");
                            // Children always hold three lists in this order: conditions,
                            // then-actions and else-actions. The else and elseif handling relies
                            // on index 2 being the else list.
                            ifeca.Children.Add(conL);
                            ifeca.Children.Add(thenL);
                            ifeca.Children.Add(elseL);
                            cur().Add(ifeca);
                            branchStack.Add(ifeca);
                            ctx.Add(thenL);
                            if (isElseIf) elseIfs.Add(ifeca);
                            continue;
                        }
                        string st = ln.Trim();
                        if (st == "else")
                        {
                            if (branchStack.Count > 0)
                            {
                                WtgEca ib = branchStack[branchStack.Count - 1];
                                ctx.RemoveAt(ctx.Count - 1);
                                ctx.Add(ib.Children[2]);
                            }
                            continue;
                        }
                        if (st == "endif")
                        {
                            // Pops the innermost if. If that if was an elseif, it also pops the if
                            // it hangs on. For "if A / elseif B / else / endif", the endif pops B
                            // (found in elseIfs) and then A (not found, so the loop stops). An
                            // endif with no open if does nothing.
                            while (branchStack.Count > 0)
                            {
                                WtgEca ie = branchStack[branchStack.Count - 1];
                                ctx.RemoveAt(ctx.Count - 1);
                                branchStack.RemoveAt(branchStack.Count - 1);
                                if (!elseIfs.Remove(ie)) break;
                            }
                            continue;
                        }
                        // Loop keywords are dropped, and the lines in a loop body are added to the
                        // current list as if there were no loop.
                        if (st.StartsWith("exitwhen", StringComparison.Ordinal) || st == "loop" || st == "endloop") continue;

                        Match sm = ReSetStmt.Match(ln);
                        // Sets of gg_trg_ variables are not turned into actions. The variable
                        // pattern allows brackets, so "set a[1] = x" gives the variable "a[1]".
                        if (sm.Success && !sm.Groups[1].Value.StartsWith("gg_trg_", StringComparison.Ordinal))
                        {
                            string var = sm.Groups[1].Value.Trim();
                            string rhs = sm.Groups[2].Value.Trim();
                            // Assigning a trigger variable to ydl_trigger records it as a callee.
                            // It is also held as pending until an execute call on ydl_trigger
                            // turns it into a call site.
                            if (var == "ydl_trigger" && rhs.StartsWith("gg_trg", StringComparison.Ordinal))
                            {
                                t.Callees.Add(rhs);
                                subCalled = rhs;
                            }
                            Match cmm = ReCallOnly.Match(StripParen(rhs));
                            if (cmm.Success && !KW.Contains(cmm.Groups[1].Value))
                            {
                                WtgEca inner = MkEca("action", cmm.Groups[1].Value, ParseArgs(cmm.Groups[2].Value, "call"));
                                WtgEca setv = MkEca("action", "SetVariable", null);
                                WtgArg va = new WtgArg();
                                va.Kind = 0;
                                va.Value = var;
                                setv.Args.Add(va);
                                setv.Args.Add(inner);
                                // The inner call has Count 1 from MkEca, so the SetVariable item
                                // gets Count 2.
                                setv.Count = 1 + inner.Count;
                                cur().Add(setv);
                                continue;
                            }
                            // A right side that is not a single call is kept as raw text:
                            // SetVariable with the variable and the expression as two raw
                            // arguments.
                            WtgEca sva = MkEca("action", "SetVariable", null);
                            WtgArg vb = new WtgArg();
                            vb.Kind = 0;
                            vb.Value = var;
                            WtgArg vc = new WtgArg();
                            vc.Kind = 0;
                            vc.Value = rhs;
                            sva.Args.Add(vb);
                            sva.Args.Add(vc);
                            cur().Add(sva);
                            continue;
                        }

                        Match csm = ReCallStmt.Match(ln);
                        if (csm.Success)
                        {
                            string fname = csm.Groups[1].Value;
                            int parenIdx = csm.Index + csm.Length - 1;
                            string argStr = GrabArgs(ln, parenIdx);
                            WtgEca eca = MkEca("action", fname, ParseArgs(argStr, "call"));
                            cur().Add(eca);
                            // Executing through ydl_trigger records one site for the pending
                            // callee and then clears both the pending name and the condition-check
                            // flag. Any other execute call records every gg_trg_ name on the line
                            // as a site that ignores conditions.
                            if (fname == "TriggerExecute" || fname == "YDWEExecuteTriggerMultiple")
                            {
                                if (argStr.IndexOf("ydl_trigger", StringComparison.Ordinal) >= 0)
                                {
                                    if (subCalled != null) AddSite(t, subCalled, curCallCheck ? "检查条件" : "无视条件");
                                    subCalled = null;
                                    curCallCheck = false;
                                }
                                else
                                {
                                    foreach (Match vm in Regex.Matches(ln, "gg_trg_[A-Za-z0-9_]+"))
                                        AddSite(t, vm.Value, "无视条件");
                                }
                            }
                            // Only a direct TriggerExecute whose arguments name a gg_trg_ variable
                            // adds callees here. Each such name on the line is added.
                            if (fname == "TriggerExecute" && argStr.IndexOf("gg_trg_", StringComparison.Ordinal) >= 0)
                                foreach (Match vm in Regex.Matches(ln, "gg_trg_[A-Za-z0-9_]+")) t.Callees.Add(vm.Value);
                            continue;
                        }
                    }

                    if (condBlock.Trim().Length > 0)
                    {
                        string ex = condBlock;
                        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                        // Names are deduplicated with seen, so a function called several times
                        // across the Conditions functions yields one condition item, built from
                        // the arguments of its first call.
                        foreach (Match cm in ReFnCall.Matches(ex))
                        {
                            string fn = cm.Groups[1].Value;
                            if (KW.Contains(fn)) continue;
                            if (!seen.Add(fn)) continue;
                            conLists.Items.Add(MkEca("condition", fn, ParseArgs(GrabArgs(ex, cm.Index + cm.Length - 1), "call")));
                        }
                        // A unit-type test anywhere in the condition text also adds a bare
                        // OperatorCompareUnitCode condition with no arguments.
                        if (ex.IndexOf("GetUnitTypeId(", StringComparison.Ordinal) >= 0 || ex.IndexOf("OperatorCompareUnitCode", StringComparison.Ordinal) >= 0)
                        {
                            WtgEca ue = MkEca("condition", "OperatorCompareUnitCode", null);
                            conLists.Items.Add(ue);
                        }
                    }
                    else if (DumpEcas(actLists).IndexOf("GetUnitTypeId(", StringComparison.Ordinal) >= 0)
                    {
                        conLists.Items.Add(MkEca("condition", "OperatorCompareUnitCode", null));
                    }

                    // Roots always end up in the order events, conditions, actions.
                    t.Roots.Add(evLists);
                    t.Roots.Add(conLists);

                    // A trigger with attached condition or action functions gets one extra
                    // argument-less action at the end of its top-level actions.
                    if (conds.Count > 0)
                        actLists.Items.Add(MkEca("action", "YDWERegisterTriggerMultiple", null));
                    t.Roots.Add(actLists);

                    // EcaCount counts every item, including nested call arguments and items inside
                    // if branches. A SetVariable with an inner call that has no call arguments
                    // counts as 2.
                    int cnt = 0;
                    foreach (WtgEcaList l in t.Roots)
                        foreach (WtgEca e in l.Items) cnt += CountEca(e);
                    t.EcaCount = cnt;

                    StringBuilder evSb = new StringBuilder();
                    foreach (WtgEca e in evLists.Items) { if (evSb.Length > 0) evSb.Append(" ; "); evSb.Append(e.Title); }
                    t.EventSummary = evSb.ToString();

                    WtgLoader.RenderLines(t);
                    // The search key joins the name, the description and the number of top-level
                    // actions.
                    t.SearchKey = t.Name + " " + t.Des + " " + actLists.Items.Count.ToString();
                    wf.Triggers.Add(t);
                }

                // CalledBy counts how many distinct triggers name each callee. Repeats within one
                // trigger count once. If trigger A names X twice and trigger B names it once,
                // CalledBy[X] is 2.
                foreach (WtgTrigger t in wf.Triggers)
                {
                    HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
                    foreach (string s in t.Callees)
                        if (set.Add(s))
                        {
                            int v;
                            // For a name not yet present, TryGetValue leaves v at 0, so the first
                            // count stored is 1.
                            wf.CalledBy.TryGetValue(s, out v);
                            wf.CalledBy[s] = v + 1;
                        }
                }
                wf.Ok = wf.Triggers.Count > 0;
                if (!wf.Ok) wf.Error = "war3map.j 里没找到 // Trigger: 触发器块";
            }
            catch (Exception e)
            {
                wf.Ok = false;
                wf.Error = e.Message;
            }
            return wf;
        }

        /// <summary>
        /// True only when s is strictly longer than suffix and ends with it. The arguments come in
        /// the order suffix, then text.
        /// </summary>
        private static bool HasSuffix(string suffix, string s)
        {
            return s.Length > suffix.Length && s.EndsWith(suffix, StringComparison.Ordinal);
        }

        private static void AddSite(WtgTrigger t, string calleeVar, string flag)
        {
            WtgCallSite s = new WtgCallSite();
            s.CalleeVar = calleeVar;
            s.Flag = flag;
            t.CallSites.Add(s);
        }

        /// <summary>
        /// Returns 1 for the item, plus the counts of nested call items among its Args, plus all
        /// items in its child lists, found by recursion. Raw WtgArg values add nothing.
        /// </summary>
        private static int CountEca(WtgEca e)
        {
            int n = 1;
            foreach (object o in e.Args) { WtgEca c = o as WtgEca; if (c != null) n += CountEca(c); }
            foreach (WtgEcaList l in e.Children) foreach (WtgEca c in l.Items) n += CountEca(c);
            return n;
        }

        /// <summary>
        /// Flattens a list into one text: each item's name, its raw argument values and its nested
        /// items, each followed by a space. Build searches this text for a unit-type call.
        /// </summary>
        private static string DumpEcas(WtgEcaList l)
        {
            StringBuilder sb = new StringBuilder();
            foreach (WtgEca e in l.Items) DumpEca(sb, e);
            return sb.ToString();
        }

        private static void DumpEca(StringBuilder sb, WtgEca e)
        {
            sb.Append(e.Name).Append(' ');
            foreach (object o in e.Args)
            {
                WtgArg a = o as WtgArg;
                if (a != null) sb.Append(a.Value).Append(' ');
                WtgEca cc = o as WtgEca;
                if (cc != null) DumpEca(sb, cc);
            }
            foreach (WtgEcaList cl in e.Children) sb.Append(DumpEcas(cl));
        }

        /// <summary>
        /// p must point at an opening parenthesis. The method returns the text between it and its
        /// matching close. For "call F(a,(b),c)" with p at the first "(", it returns "a,(b),c". If
        /// no match is found, it returns everything after p, or an empty string when p is the last
        /// index.
        /// </summary>
        private static string GrabArgs(string line, int p)
        {
            int depth = 0;
            bool inStr = false;
            for (int k = p; k < line.Length; k++)
            {
                // Parentheses inside a string literal do not count.
                if (inStr) { if (line[k] == '\\') k++; else if (line[k] == '"') inStr = false; }
                else if (line[k] == '"') inStr = true;
                else if (line[k] == '(') depth++;
                else if (line[k] == ')') { depth--; if (depth == 0) return line.Substring(p + 1, k - p - 1); }
            }
            return line.Substring(Math.Min(p + 1, line.Length));
        }

        /// <summary>
        /// Captures the trigger name after "Trigger:" with surrounding spaces trimmed. The header
        /// may be indented.
        /// </summary>
        private static readonly Regex ReHeader = new Regex(@"^\s*//\s*Trigger:\s?(.*?)\s*$");
        /// <summary>
        /// Matches only a whole function header line, with "takes ... returns type" and nothing
        /// after the return type.
        /// </summary>
        private static readonly Regex ReFunc = new Regex(@"^function\s+([A-Za-z0-9_]+)\s+takes\s+.+?\s+returns\s+([A-Za-z0-9_]+)\s*$");
        private static readonly Regex ReSetVar = new Regex(@"^\s*set\s+(gg_trg_[A-Za-z0-9_]+)\s*=\s*CreateTrigger\s*\(");
        /// <summary>
        /// Matches any called name that contains TriggerRegister, anywhere on the line, so one line
        /// can give several registrations.
        /// </summary>
        private static readonly Regex ReRegister = new Regex(@"\bcall\s+([A-Za-z0-9_]*TriggerRegister[A-Za-z0-9_]*)\s*\(");
        private static readonly Regex ReCallStmt = new Regex(@"^\s*call\s+([A-Za-z0-9_]+)\s*\(");
        private static readonly Regex ReSetStmt = new Regex(@"^\s*set\s+([A-Za-z0-9_\[\]]+)\s*=\s*(.+?)\s*$");
        private static readonly Regex ReYdlSet = new Regex(@"\bset\s+ydl_trigger\s*=\s*(\S+)");
        /// <summary>
        /// Needs the whole text to be one name followed by parentheses that end the text. The
        /// second group is everything between the first "(" and the final ")".
        /// </summary>
        private static readonly Regex ReCallOnly = new Regex(@"^([A-Za-z_][A-Za-z0-9_]*)\s*\((.*)\)$");
        private static readonly Regex ReFnCall = new Regex(@"\b([A-Za-z_][A-Za-z0-9_]*)\s*\(");
        /// <summary>
        /// The capture is lazy, so the condition text ends at the first whole-word "then".
        /// </summary>
        private static readonly Regex ReIfHead = new Regex(@"^\s*(?:if|elseif)\b(.*?)\bthen\b");
        private static readonly Regex ReArgCode = new Regex(@"'[^']{1,4}'");
        /// <summary>
        /// Words that the call patterns can pick up but that are never treated as function names.
        /// </summary>
        private static readonly HashSet<string> KW = new HashSet<string>(StringComparer.Ordinal)
        {
            "if","then","else","elseif","endif","loop","endloop","exitwhen","set","call","return","function","endfunction","local","globals","endglobals","native","constant","takes","returns","and","or","not","true","false","null","array","type","extends","nothing","debug","elseif"
        };
    }
}
