/*
 * Finds YDLOC handle slots that are read again after being destroyed, calls to a family of
 * engine-limit unlock functions, and scripts that call injected library functions without defining
 * them; each rule appends Findings to F. The slot rule joins each function body into one string
 * and runs regexes over it. SlotCallArgs and SlotExactLoad split out the table, page and key of
 * each call, and SlotPKey buckets the page. SlotPaths tags every body line with its if/loop branch
 * path. SlotPrevEvent then pairs each read with the last earlier write or destroy on the same key,
 * function and branch path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO.Compression;

namespace War3MapCheck
{
    // ============================================================
    //  静态分析规则：句柄槽生命周期、平台「解锁硬限制」函数、半成品包检测
    //
    //  「销毁后读」只在同一条执行路径上计数：写/销毁所在路径必须是读所在路径的前缀
    //  （同一条执行路径上、在读之前发生）才计入，if/else 兄弟分支互不串味。
    //  配对键 = 所在触发器 + 归一化后的 (表,页) + 键。
    // ============================================================
    internal static partial class Analyzer
    {
        /// <summary>
        /// Builds three event maps (writes, loads, destroys) keyed by owner trigger, bucketed page
        /// and key, then pairs loads with earlier destroys and emits one summary Finding plus, if
        /// any, a separate double-destroy Finding.
        /// </summary>
        private static void RuleSlotLifecycle(Model m, List<Finding> F)
        {
            // 前置条件：没有 YDLOC 操作的地图连页都读不出来——静默跳过
            bool hasSlots = false;
            // Cheap pre-scan: if no function line mentions YDLOC at all, the rule emits nothing
            // and none of the parsing below runs.
            foreach (var f in m.Funcs)
            {
                if (f.Body == null || f.Body.Count == 0) continue;
                if (f.Body.Any(l => l.IndexOf("YDLOC", StringComparison.Ordinal) >= 0)) { hasSlots = true; break; }
            }
            if (!hasSlots) return;

            // All three maps use the same key form, owner|pagebucket|key, so a read finds its
            // writes and destroys with one lookup each.
            var writes = new Dictionary<string, List<SlotEv>>(StringComparer.Ordinal);
            var loads = new Dictionary<string, List<SlotEv>>(StringComparer.Ordinal);
            var destroys = new Dictionary<string, List<SlotEv>>(StringComparer.Ordinal);

            foreach (var f in m.Funcs)
            {
                if (f.Body == null || f.Body.Count == 0) continue;
                // Joining with "\n" keeps line k of comp equal to f.Body[k], which lets
                // SlotLineIndex turn a match offset straight into a body index for SlotEvMake.
                string comp = string.Join("\n", f.Body);
                if (comp.IndexOf("YDLOC", StringComparison.Ordinal) < 0) continue;
                // Functions with no attributed trigger get "?" as owner and their own name as
                // display key; pairing also requires the same function, so unowned functions do
                // not mix events.
                TriggerInfo owner = Attr(m, f);
                string oTrig = owner != null ? owner.Var : "?";
                string oKey = owner != null ? owner.Key : f.Name;

                var paths = SlotPaths(f.Body);
                var lineIdx = SlotLineIndex(comp);

                foreach (Match mt in SlotSaveRx.Matches(comp))
                {
                    // The last matched character is passed as the start position; SlotCallArgs
                    // then reads the balanced argument list from there, and a call whose
                    // parentheses never close is skipped.
                    List<string> args = SlotCallArgs(comp, mt.Index + mt.Length - 1);
                    if (args == null || args.Count < 3) continue;
                    string ht = Norm(args[0]), pg = Norm(args[1]), key = Norm(args[2]);
                    // Only the first argument literally equal to YDLOC counts; a slot call on any
                    // other table is dropped here, even though SlotPKey can bucket it.
                    if (ht != "YDLOC") continue; // 只统计 YDLOC 槽
                    string pk = SlotPKey(ht, pg);
                    int lineIx = lineIdx[mt.Index];
                    SlotEvAdd(writes, oTrig + "|" + pk + "|" + key, SlotEvMake(f, lineIx, paths, mt.Groups[1].Value, ht, pg, key, "", false, oKey));
                }
                foreach (Match mt in SlotLoadRx.Matches(comp))
                {
                    List<string> args = SlotCallArgs(comp, mt.Index + mt.Length - 1);
                    if (args == null || args.Count < 3) continue;
                    string ht = Norm(args[0]), pg = Norm(args[1]), key = Norm(args[2]);
                    if (ht != "YDLOC") continue;
                    string pk = SlotPKey(ht, pg);
                    int lineIx = lineIdx[mt.Index];
                    SlotEvAdd(loads, oTrig + "|" + pk + "|" + key, SlotEvMake(f, lineIx, paths, mt.Groups[1].Value, ht, pg, key, "", false, oKey));
                }
                // 原始销毁：只认 DestroyX(读取) 的形式（第一个参数本身就是一次读取，可带外层括号）
                foreach (Match mt in SlotRawDestroyRx.Matches(comp))
                {
                    List<string> args = SlotCallArgs(comp, mt.Index + mt.Length - 1);
                    if (args == null || args.Count == 0) continue;
                    SlotRef r = SlotExactLoad(args[0]);
                    if (r == null || r.Ht != "YDLOC") continue;
                    int lineIx = lineIdx[mt.Index];
                    SlotEvAdd(destroys, oTrig + "|" + r.Pk + "|" + r.Key, SlotEvMake(f, lineIx, paths, r.Kind, r.Ht, r.Pg, r.Key, mt.Groups[1].Value, false, oKey));
                }
                // 包装销毁：ZMS_SlotE/ZMS_SlotG/ZMS_SlotI/ZMS_SlotT(表, 页, 键, ...)
                foreach (Match mt in SlotZmsRx.Matches(comp))
                {
                    List<string> args = SlotCallArgs(comp, mt.Index + mt.Length - 1);
                    if (args == null || args.Count < 3) continue;
                    string ht = Norm(args[0]), pg = Norm(args[1]), key = Norm(args[2]);
                    if (ht != "YDLOC") continue;
                    string pk = SlotPKey(ht, pg);
                    int lineIx = lineIdx[mt.Index];
                    string wrap = mt.Groups[1].Value;
                    string kind = wrap == "ZMS_SlotE" ? "EffectHandle" : wrap == "ZMS_SlotG" ? "GroupHandle"
                                : wrap == "ZMS_SlotI" ? "ItemHandle" : "TimerHandle";
                    SlotEvAdd(destroys, oTrig + "|" + pk + "|" + key, SlotEvMake(f, lineIx, paths, kind, ht, pg, key, wrap, true, oKey));
                    // 包装调用本身也要先读出槽里的值，同时记为一次读取
                    SlotEvAdd(loads, oTrig + "|" + pk + "|" + key, SlotEvMake(f, lineIx, paths, kind, ht, pg, key, wrap, true, oKey));
                }
            }

            // 配对（同键 + 同路径上最后发生者）
            var hits = new List<SlotHit>();
            // Only loads whose Kind is in SlotKinds are checked; for each, the hit is kept only
            // when the nearest preceding event on the same path is a destroy, so a rewrite between
            // destroy and read clears it.
            foreach (var kv in loads)
            {
                foreach (SlotEv r in kv.Value)
                {
                    if (!SlotKinds.Contains(r.Kind)) continue;
                    bool isDestroy;
                    SlotEv p = SlotPrevEvent(writes, destroys, kv.Key, r, out isDestroy);
                    if (p == null || !isDestroy) continue;
                    var h = new SlotHit();
                    h.Read = r;
                    h.Prev = p;
                    // Wrapper reads count as dangerous outright; otherwise the read line's text
                    // must match SlotDangerRx.
                    h.Danger = r.Zms || SlotDangerRx.IsMatch(r.Text);
                    // Bucket order matters: a line matching both the double-destroy and copy
                    // patterns goes to "dbl".
                    h.Bucket = SlotDoubleDestroyRx.IsMatch(r.Text) ? "dbl"
                             : SlotCopyRx.IsMatch(r.Text) ? "copy" : "use";
                    hits.Add(h);
                }
            }
            if (hits.Count == 0) return;

            var hitsD = hits.Where(h => h.Bucket == "dbl").ToList();
            var hitsU = hits.Where(h => h.Bucket == "use").ToList();
            var hitsC = hits.Where(h => h.Bucket == "copy").ToList();
            // Danger is counted across all buckets, so it can exceed the direct-use count shown
            // below.
            int dangerTotal = hits.Count(h => h.Danger);

            var desc0 = new StringBuilder();
            desc0.AppendLine("同一个 (表,页,键) 槽：销毁点之后、同路径再次读取：共 " + hits.Count + " 处（危险 " + dangerTotal + " 处）");
            desc0.AppendLine("  · 销毁后直接使用（喂调用/接口）：" + hitsU.Count + " 处");
            desc0.AppendLine("  · 销毁后复制进新页（读方通常先重建，多数无害）：" + hitsC.Count + " 处");
            desc0.AppendLine("  · 同槽被销毁两次（中间无重建）：" + hitsD.Count + " 处（另见对应卡片）");
            desc0.AppendLine("口径：handle_scan h11（2026-09-18《终末圣典》跨帧句柄清点）——已做分支路径标注（不标注时 if/else 兄弟分支互相串味，「销毁后读」会从 14~16 处虚报到 528 处）。");
            // Only direct-use hits are listed in the summary, capped at 18 entries; copies are
            // counted but not listed.
            if (hitsU.Count > 0)
            {
                var lines = new List<string>();
                foreach (SlotHit h in hitsU.Take(18)) lines.Add(FormatSlotHit(h));
                desc0.AppendLine("—— 直接使用的（优先看这些）——");
                desc0.AppendLine(TopList(lines, 18));
            }

            // Severity drops to the hint level when no hit is marked dangerous, even if there are
            // many hits.
            F.Add(Mk("崩图", dangerTotal > 0 ? "中危" : "提示",
                "先销毁、后使用同一个句柄槽：" + hits.Count + " 处（危险 " + dangerTotal + " 处，已按分支路径去假阳性）",
                null, null, 0, desc0.ToString(),
                "销毁之后这个槽里就是失效值：没打清槽补丁的线里是【已销毁的句柄】（句柄号可能已被引擎回收、落到别的对象上）；"
              + "打了 C 补丁的线里读到 null。两种都别拿去喂调用/接口。\n"
              + "修法：① 把「读取/使用」挪到「销毁」之前；② 或销毁后立刻把槽写回 null、使用前重建；"
              + "③ 「同一句柄删两次」的删掉第二次。\n"
              + "⚠\uFE0F 别用「句柄 != null」判空——句柄失效后变量里存的还是旧值，判不出来。"));

            // Double destroys get their own Finding, again listing at most 18 of them.
            if (hitsD.Count > 0)
            {
                var lines = new List<string>();
                foreach (SlotHit h in hitsD.Take(18)) lines.Add(FormatSlotHit(h));
                F.Add(Mk("崩图", "中危",
                    "同一个句柄被销毁两次（中间没有重建）：" + hitsD.Count + " 处",
                    null, null, 0,
                    "同一 (表,页,键) 槽：第一次销毁之后、同路径又执行了一次销毁，两次之间没有重建。\n"
                  + "—— 打了清槽补丁 C 的线：第二次读到 null、直接跳过（被中和）；没打的线（如 1.08）：第二次删的是【已销毁句柄】，"
                  + "句柄号可能已被引擎回收并指向别的对象 —— 「句柄号回收 + 再用」的典型喂料。\n"
                  + "口径：handle_scan h11（2026-09-18），与「先销毁、后使用」同一次扫描。\n"
                  + TopList(lines, 18),
                    "同一特效/单位组等对象只销毁一次：删掉第二次销毁；或确认这两条路径本就互斥（then/else 不会同时走到）。"));
            }
        }

        /// <summary>
        /// Renders one hit as owner display name, function, destroy text and read text on one line.
        /// </summary>
        private static string FormatSlotHit(SlotHit h)
        {
            SlotEv r = h.Read;
            SlotEv p = h.Prev;
            // The destroy side falls back to the destroy function name when its line text is
            // empty, which happens when SlotEvMake got an out-of-range line index.
            string prevText = Trunc(p.Text.Length > 0 ? p.Text : p.DestroyFn, 72);
            string readText = Trunc(r.Text, 96);
            return r.TName + "（" + r.Func + "）销毁：" + prevText + " → 读取：" + readText;
        }

        /// <summary>
        /// Null becomes "", and longer strings are cut to n characters plus an ellipsis, e.g. a
        /// 100-character read line with n = 96 becomes 96 characters and "…".
        /// </summary>
        private static string Trunc(string s, int n)
        {
            if (s == null) return "";
            if (s.Length > n) return s.Substring(0, n) + "…";
            return s;
        }

        /// <summary>
        /// SrcLine is the script line number, fn.Start + ln + 1, so events in one function compare
        /// by position; an out-of-range ln gives empty Text and an empty Path.
        /// </summary>
        private static SlotEv SlotEvMake(FuncInfo fn, int ln, List<List<string>> paths, string kind, string ht, string pg, string key, string destroyFn, bool zms, string tname)
        {
            return new SlotEv
            {
                Kind = kind,
                Ht = ht,
                Pg = pg,
                Key = key,
                Func = fn.Name,
                TName = tname,
                SrcLine = fn.Start + ln + 1,
                Text = ln >= 0 && ln < fn.Body.Count ? fn.Body[ln].Trim() : "",
                DestroyFn = destroyFn,
                Zms = zms,
                Path = ln >= 0 && ln < paths.Count ? paths[ln] : new List<string>()
            };
        }

        /// <summary>
        /// Appends in discovery order; SlotPrevEvent picks by line, so the order only decides ties
        /// on the same line, where the first added wins.
        /// </summary>
        private static void SlotEvAdd(Dictionary<string, List<SlotEv>> d, string key, SlotEv ev)
        {
            List<SlotEv> list;
            if (!d.TryGetValue(key, out list))
            {
                list = new List<SlotEv>();
                d[key] = list;
            }
            list.Add(ev);
        }

        // 在同一函数、同一路径上找读取之前最后发生的写入或销毁
        private static SlotEv SlotPrevEvent(Dictionary<string, List<SlotEv>> writes, Dictionary<string, List<SlotEv>> destroys, string key, SlotEv r, out bool isDestroy)
        {
            SlotEv best = null;
            int bestLine = -1;
            isDestroy = false;
            List<SlotEv> list;
            if (writes.TryGetValue(key, out list))
            {
                foreach (SlotEv e in list)
                {
                    // Same function, strictly earlier line, later than the best so far, and its
                    // path a prefix of the read's path, i.e. on the way to the read and not in a
                    // sibling branch.
                    if (e.Func == r.Func && e.SrcLine < r.SrcLine && e.SrcLine > bestLine && SlotPathIsPrefix(e.Path, r.Path))
                    {
                        best = e;
                        bestLine = e.SrcLine;
                        isDestroy = false;
                    }
                }
            }
            // Destroys are checked after writes with the same strict comparison, so on a line
            // holding both a write and a destroy the write stays the winner.
            if (destroys.TryGetValue(key, out list))
            {
                foreach (SlotEv e in list)
                {
                    if (e.Func == r.Func && e.SrcLine < r.SrcLine && e.SrcLine > bestLine && SlotPathIsPrefix(e.Path, r.Path))
                    {
                        best = e;
                        bestLine = e.SrcLine;
                        isDestroy = true;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// An empty prefix matches every path, so an event at function top level precedes reads in
        /// any nested branch; e.g. [if#1.1] is a prefix of [if#1.1, loop#2] but not of [if#1.2].
        /// </summary>
        private static bool SlotPathIsPrefix(List<string> prefix, List<string> path)
        {
            if (prefix.Count > path.Count) return false;
            for (int i = 0; i < prefix.Count; i++)
            {
                if (!string.Equals(prefix[i], path[i], StringComparison.Ordinal)) return false;
            }
            return true;
        }

        // 为函数体每一行标注所在的分支路径（if#n.分支号 / loop#n）
        private static List<List<string>> SlotPaths(List<string> body)
        {
            // Each entry is a copy of the branch stack after that line is handled, so an if line
            // already carries its own branch tag. For "if a then / x / else / y / endif" the paths
            // are [if#1.1], [if#1.1], [if#1.2], [if#1.2], [].
            var result = new List<List<string>>(body.Count);
            var stack = new List<string>();
            // One counter numbers both ifs and loops, so every block in the function gets a
            // distinct id.
            int counter = 0;
            // Set when an if line does not end in "then": the continuation lines keep the outer
            // path until a line ending in "then" pushes the new branch.
            bool pendingIf = false;
            foreach (string raw in body)
            {
                string t = raw.Trim();
                if (t.Length == 0 || t.StartsWith("//", StringComparison.Ordinal))
                {
                    result.Add(new List<string>(stack));
                }
                else if (pendingIf)
                {
                    if (t.EndsWith("then", StringComparison.Ordinal))
                    {
                        counter++;
                        stack.Add("if#" + counter + ".1");
                        pendingIf = false;
                    }
                    result.Add(new List<string>(stack));
                }
                else if (t.StartsWith("elseif", StringComparison.Ordinal))
                {
                    // An elseif bumps the sibling branch at once, also when its condition goes on
                    // over more lines before "then"; those lines then belong to the new branch.
                    SlotIncBranch(stack);
                    result.Add(new List<string>(stack));
                }
                else if (t == "else" || t.StartsWith("else ", StringComparison.Ordinal))
                {
                    SlotIncBranch(stack);
                    result.Add(new List<string>(stack));
                }
                else if (t == "endif")
                {
                    // Unbalanced closers on an empty stack are ignored, so a stray endif cannot
                    // throw.
                    if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
                    result.Add(new List<string>(stack));
                }
                else if (t == "loop")
                {
                    counter++;
                    stack.Add("loop#" + counter);
                    result.Add(new List<string>(stack));
                }
                else if (t == "endloop")
                {
                    if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
                    result.Add(new List<string>(stack));
                }
                else if (t.StartsWith("if ", StringComparison.Ordinal) || t.StartsWith("if(", StringComparison.Ordinal))
                {
                    // A one-line if opens branch 1 at once; a multi-line condition defers the push
                    // through pendingIf.
                    if (t.EndsWith("then", StringComparison.Ordinal))
                    {
                        counter++;
                        stack.Add("if#" + counter + ".1");
                    }
                    else pendingIf = true;
                    result.Add(new List<string>(stack));
                }
                else
                {
                    result.Add(new List<string>(stack));
                }
            }
            return result;
        }

        /// <summary>
        /// Bumps the branch number of the innermost if, e.g. "if#3.2" becomes "if#3.3"; if the top
        /// entry is a loop or the stack is empty, nothing changes.
        /// </summary>
        private static void SlotIncBranch(List<string> stack)
        {
            if (stack.Count == 0) return;
            int top = stack.Count - 1;
            string s = stack[top];
            if (!s.StartsWith("if#", StringComparison.Ordinal)) return;
            int dot = s.LastIndexOf('.');
            if (dot < 0) return;
            int branch;
            if (!int.TryParse(s.Substring(dot + 1), out branch)) return;
            stack[top] = s.Substring(0, dot + 1) + (branch + 1);
        }

        // 字符位置 → 行号
        private static int[] SlotLineIndex(string t)
        {
            // Maps every character offset to its zero-based line, with a newline belonging to the
            // line it ends; "ab\nc" gives [0,0,0,1,1], the extra last slot covering the end
            // offset.
            var idx = new int[t.Length + 1];
            int line = 0;
            for (int i = 0; i < t.Length; i++)
            {
                idx[i] = line;
                if (t[i] == '\n') line++;
            }
            idx[t.Length] = line;
            return idx;
        }

        // 从左括号处拆出调用的顶层参数；跳过字符串与行注释，括号不闭合返回 null
        private static List<string> SlotCallArgs(string t, int openIdx)
        {
            // Arguments split on commas only at depth 1, nested calls stay intact, and commas
            // inside string literals are kept; "(a, f(b,c), \"x,y\")" yields a, f(b,c) and "x,y".
            // An empty call "()" yields one empty argument.
            int depth = 0;
            var args = new List<string>();
            var cur = new StringBuilder();
            int i = openIdx;
            int n = t.Length;
            bool inStr = false;
            while (i < n)
            {
                char ch = t[i];
                if (inStr)
                {
                    // A backslash inside a string copies the escaped character too, so an escaped
                    // quote does not end the string.
                    if (ch == '\\' && i + 1 < n)
                    {
                        cur.Append(ch);
                        cur.Append(t[i + 1]);
                        i += 2;
                    }
                    else
                    {
                        cur.Append(ch);
                        if (ch == '"') inStr = false;
                        i++;
                    }
                }
                else if (ch == '"')
                {
                    inStr = true;
                    cur.Append(ch);
                    i++;
                }
                else if (ch == '/' && i + 1 < n && t[i + 1] == '/')
                {
                    // A line comment is skipped up to its newline; the newline itself is then read
                    // as an ordinary character of the current argument and removed by Trim.
                    int nl = t.IndexOf('\n', i);
                    i = nl >= 0 ? nl : n;
                }
                else
                {
                    if (ch == '(')
                    {
                        depth++;
                        // Text before the first opening parenthesis is discarded here, so starting
                        // a little before the parenthesis does not leak into the first argument.
                        if (depth == 1) cur.Length = 0;
                        else cur.Append(ch);
                    }
                    else if (ch == ')')
                    {
                        depth--;
                        if (depth == 0)
                        {
                            args.Add(cur.ToString().Trim());
                            return args;
                        }
                        cur.Append(ch);
                    }
                    else if (ch == ',' && depth == 1)
                    {
                        args.Add(cur.ToString().Trim());
                        cur.Length = 0;
                    }
                    else
                    {
                        cur.Append(ch);
                    }
                    i++;
                }
            }
            // Reached only when the closing parenthesis for depth 1 never appears.
            return null;
        }

        // 去掉包住整个表达式的外层括号
        private static string SlotStripParens(string s)
        {
            // Strips only parentheses that wrap the whole expression: "((a))" becomes "a", but
            // "(a)+(b)" is left as is because its first group closes before the end.
            s = s.Trim();
            while (s.StartsWith("(", StringComparison.Ordinal) && s.EndsWith(")", StringComparison.Ordinal))
            {
                int depth = 0;
                bool wraps = true;
                for (int i = 0; i < s.Length; i++)
                {
                    if (s[i] == '(') depth++;
                    else if (s[i] == ')')
                    {
                        depth--;
                        if (depth == 0 && i != s.Length - 1)
                        {
                            wraps = false;
                            break;
                        }
                    }
                }
                if (!wraps) break;
                s = s.Substring(1, s.Length - 2).Trim();
            }
            return s;
        }

        private static SlotRef SlotExactLoad(string arg)
        {
            // Group 1 of SlotExactLoadRx supplies the handle kind and group 2 the argument text,
            // which is re-wrapped in parentheses so SlotCallArgs can split it from index 0.
            string s = SlotStripParens(arg);
            Match mt = SlotExactLoadRx.Match(s);
            if (!mt.Success) return null;
            List<string> args = SlotCallArgs("(" + mt.Groups[2].Value + ")", 0);
            if (args == null || args.Count < 3) return null;
            var r = new SlotRef();
            r.Kind = mt.Groups[1].Value;
            r.Ht = Norm(args[0]);
            r.Pg = Norm(args[1]);
            r.Key = Norm(args[2]);
            r.Pk = SlotPKey(r.Ht, r.Pg);
            return r;
        }

        /// <summary>
        /// Collapses the many ways of naming the current timer or trigger page into fixed buckets,
        /// so a write and a later read of the same slot pair up even when the page is written
        /// differently.
        /// </summary>
        private static string SlotPKey(string ht, string pg)
        {
            if (ht == "YDLOC")
            {
                if (pg.IndexOf("GetExpiredTimer()", StringComparison.Ordinal) >= 0) return "TIMER";
                if (Regex.IsMatch(pg, @"^GetHandleId\(ydl_timer\d*\)$")) return "TIMER";
                // Trigger-step pages are tested before the GetTriggeringTrigger() checks, so a
                // page that has both lands in DSP.
                if (pg.IndexOf("ydl_triggerstep", StringComparison.Ordinal) >= 0 || Regex.IsMatch(pg, @"^GetHandleId\(ydl_trigger\d*\)$")) return "DSP";
                if (pg.IndexOf("GetTriggeringTrigger()", StringComparison.Ordinal) >= 0)
                {
                    // A triggering-trigger page that also carries a step marker is kept apart from
                    // the plain base page of the same trigger.
                    if (pg.IndexOf("ydl_localvar_step", StringComparison.Ordinal) >= 0 || pg.IndexOf("ECE825E7", StringComparison.Ordinal) >= 0) return "SELF_STEP";
                }
                if (pg.IndexOf("GetTriggeringTrigger()", StringComparison.Ordinal) >= 0) return "SELF_BASE";
                // Any other page keeps its normalized text, so only textually equal pages pair.
                return "PAGE:" + pg;
            }
            return "TABLE:" + ht;
        }

        /// <summary>
        /// Counts whole-word occurrences over the text from AllText, so longer identifiers that
        /// merely contain a name are not counted.
        /// </summary>
        private static void RuleUnlockApis(Model m, List<Finding> F)
        {
            string all = AllText(m);
            int opCode = Regex.Matches(all, @"\bDzUnlockOpCodeLimit\b").Count;
            var others = new List<string>();
            int otherTotal = 0;
            foreach (string fn in new[] { "DzDisableAttackSpeedLimit", "DzUnlockBlpSizeLimit", "DzFrameUnlockMouseRectLimit", "DzSetMaxFps" })
            {
                int cnt = Regex.Matches(all, @"\b" + fn + @"\b").Count;
                if (cnt > 0)
                {
                    others.Add(fn + "×" + cnt);
                    otherTotal += cnt;
                }
            }
            // Nothing is reported unless at least one of the five names appears.
            if (opCode == 0 && otherTotal == 0) return;

            var desc = new StringBuilder();
            if (opCode > 0) desc.AppendLine("DzUnlockOpCodeLimit（解锁 JASS 字节码上限）：" + opCode + " 处");
            if (others.Count > 0) desc.AppendLine("同族其它平台全局补丁：" + string.Join("、", others));
            desc.AppendLine("实测（2026-09-12，用户报告 + 复现）：在地图初始化里调用 DzUnlockOpCodeLimit(true) 之后 —— 部分触发器不再运行、部分技能/主线触发错乱；不调这个解锁就一切正常（可复现、可回退）。");
            desc.AppendLine("原因：脚本是【载入时】编译并登记触发器的（main 里 InitCustomTriggers 全部注册完，最后才是「地图初始化」）——地图初始化才去动引擎的字节码结构，已登记的 TriggerAction 就会对不上（有的不跑、有的跑错）。GUI 里没有任何钩子能早于 main。");

            // The opcode unlock alone raises severity to medium; the other four only give a hint
            // with general advice.
            F.Add(Mk("崩图", opCode > 0 ? "中危" : "提示",
                "调用了平台「解锁硬限制」族函数（全局补丁）：" + (opCode + otherTotal) + " 处",
                null, null, 0, desc.ToString(),
                opCode > 0
                    ? "结论（实测裁定）：GUI 里不要用 DzUnlockOpCodeLimit。替代正道：编辑器 EverConfig.cfg 的 [ScriptCompiler] EnableJassHelperOptimization（死代码消除/内联，减小字节码；改前需整图回归）。"
                    : "这类函数是平台全局补丁（解锁攻速/贴图尺寸/鼠标区域/帧率等）——启用前先想清影响面与回退方式。"));
        }

        /// <summary>
        /// Runs only on scripts showing any of the three gate markers, then reports every name in
        /// InjectedLibFuncs that is called somewhere but defined nowhere in m.Lines.
        /// </summary>
        private static void RuleHalfCompiled(Model m, List<Finding> F)
        {
            if (!Regex.IsMatch(AllText(m), @"\bydl_localvar_step\b|\bYDLOC\b|\bYDWEH2I\b")) return;

            var missing = new List<string>();
            foreach (string fn in InjectedLibFuncs)
            {
                bool defined = false;
                bool called = false;
                foreach (string line in m.Lines)
                {
                    // A definition is a line starting with function NAME takes; since that line
                    // has no "(" right after the name, a definition alone does not count as a
                    // call.
                    if (!defined && Regex.IsMatch(line, @"^\s*function\s+" + fn + @"\s+takes\s")) defined = true;
                    if (!called && Regex.IsMatch(line, @"\b" + fn + @"\s*\(")) called = true;
                    if (defined && called) break;
                }
                // Names that are defined but never called, or neither defined nor called, are not
                // reported.
                if (!defined && called) missing.Add(fn);
            }
            if (missing.Count == 0) return;

            var desc = new StringBuilder();
            desc.AppendLine("脚本是 YDWE 编译产物（含 ydl_localvar_step / YDLOC），但下列【编辑器保存时会注入的库函数】被调用、全图却没有定义：");
            desc.AppendLine("    " + string.Join("、", missing));
            if (missing.Contains("YDWEH2I"))
                desc.AppendLine("· YDWEH2I 缺失 = YDWE 注入库整个没进去，这是「保存中途被打断」半成品的典型特征。");
            desc.AppendLine("标定（1.02~1.06 五个包）：正常包 `function YDWEH2I` ≥1；半成品 = 0 次、被调用的库函数全图无定义、体积明显偏小（示例 11.9MB vs 正常 15~18MB）。");

            F.Add(Mk("崩图", "高危",
                "疑似未编译的半成品包（" + missing.Count + " 个注入库函数被调用却没有定义）",
                null, null, 0, desc.ToString(),
                "修法：在编辑器（KKWE）里重新打开并【保存】一次（会重新注入库 + 重编译回写），或从 KKWE 的 backups\\ 目录恢复；保存没走完时千万别直接点「测试」——日志会打 `No need to compile.`，它不会重编译，直接拿坏包去跑必崩。"));
        }

        // 从 line 的 from 处起找 YDLOC，取出页前缀与 0x 开头的 10 位键
        private static bool YdlocPrefixKey(string line, int from, out string pfx, out string key, out int next)
        {
            // On failure next stays at from, so a caller looping on next must check the return
            // value to avoid scanning the same spot again.
            pfx = "";
            key = "";
            next = from;
            int i = line.IndexOf("YDLOC", from, StringComparison.Ordinal);
            if (i < 0) return false;
            i += 5;
            while (i < line.Length && (line[i] == ' ' || line[i] == ',')) i++;
            int start = i;
            int depth = 0;
            for (; i < line.Length; i++)
            {
                char ch = line[i];
                if (ch == '(') depth++;
                else if (ch == ')')
                {
                    // An unmatched closing parenthesis ends the page expression as well as a
                    // top-level comma does, so a page that is the call's last argument is still
                    // cut off cleanly.
                    if (depth == 0) break;
                    depth--;
                }
                else if (ch == ',' && depth == 0) break;
            }
            // A page running to the end of the line has no key after it, so the call fails.
            if (i >= line.Length) return false;
            pfx = line.Substring(start, i - start).Trim();
            i++;
            while (i < line.Length && line[i] == ' ') i++;
            int keyStart = i;
            while (i < line.Length && (Uri.IsHexDigit(line[i]) || line[i] == 'x' || line[i] == 'X')) i++;
            // The key is the run of hex digits and x characters, e.g. "f(YDLOC, GetHandleId(t),
            // 0x0000ABCD)" gives pfx "GetHandleId(t)" and key "0x0000ABCD".
            key = line.Substring(keyStart, i - keyStart).Trim();
            next = i;
            // Only a 10-character key starting with 0x, in either case, is a success; other keys
            // are still returned in the out parameter.
            return key.Length == 10 && key.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsLocalPrefix(string pfx)
        {
            // A prefix counts as local when it holds GetHandleId( or the local step variable,
            // unless it also mentions the trigger step; "GetHandleId(ydl_triggerstep)" is
            // therefore not local.
            if (pfx.Length > 0 && (pfx.Contains("GetHandleId(") || pfx.Contains("ydl_localvar_step")))
                return !pfx.Contains("ydl_triggerstep");
            return false;
        }
    }
}
