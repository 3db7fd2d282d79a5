/*
 * Turns JASS fragments quoted in a finding's evidence into the terms a graphical trigger editor
 * shows, and links each finding to the trigger sections it mentions. Enrich is the entry point: it
 * uses SectionsIn and FirstFuncToken against the Bridge to fill trigger references, then builds
 * GuiText with TranslateText and EvidenceCn with TranslateEvidence. Each line is classified by
 * shape (condition head, `call`, `set`, or block keyword in RenderEditor) and its arguments are
 * rendered by ArgListText, ArgText and TermText. Those draw display names first from
 * WtgLoader.Lookup, then from the fixed SHORT, IDIOM and PARAM tables. The class keeps no mutable
 * state; it only reads static tables and the Model passed in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    // ===================================================================
    // JToGui —— 把带函数头的 JASS 证据译成"图形触发器看什么"
    //
    // 做法：找证据里的 Trig_<X>[_Actions|_Func…|_Copy] 也找 gg_trg_<X>，
    // 去 Bridge 里按变量名/函数名拿节；"· 名字" 形式的行再按节名查一次。
    //
    // 改名后证据里的名可能与 Bridge 的节名对不上；此时用规范化名
    // （非字母数字 → _，去末尾下划线）逐节相等查一次。
    // ===================================================================
    internal static class JToGui
    {
        /// <summary>
        /// Cap on the translated lines stored per finding in GuiText by Enrich.
        /// </summary>
        public const int MaxGuiLines = 8;
        /// <summary>
        /// Cap on the sections that Enrich collects from one finding's title and evidence.
        /// </summary>
        public const int MaxRefs = 6;

        // ---------- 证据/文本 → [受影响的 Trig_ 切片] ----------
        public static List<TriggerBridge.Section> SectionsIn(Model m,
            string text, int max)
        {
            // Collects distinct trigger sections named in the text, deduplicated by section name,
            // in two passes. The first pass matches gg_trg_/InitTrig_/Trig_ tokens, trying the
            // variable index before the function index. The second pass reads bulleted lines by
            // section name. A null model, a missing Bridge or empty text gives an empty list.
            var outp = new List<TriggerBridge.Section>();
            if (m == null || m.Bridge == null || string.IsNullOrEmpty(text)) return outp;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Match mm in ReTok.Matches(text))
            {
                string tok = mm.Groups[1].Value;
                TriggerBridge.Section s = m.Bridge.OfVar(tok);
                if (s == null) s = m.Bridge.OfFunc(tok);
                // A section reached through several tokens, such as both its gg_trg_ variable and
                // its Trig_ function, is added only once.
                if (s == null || !seen.Add(s.Name)) continue;
                outp.Add(s);
                // The cap is checked only after an add, so a max of zero or less still returns one
                // section.
                if (outp.Count >= max) return outp;
            }
            // 中文行 "· 下列触发器：Ts_A、Ts_B（…）" 里带的是节名；
            // 另按原文查一次 "·xxx" 的名（裁掉括号内说明）。
            foreach (string seg in text.Split('\n'))
            {
                string s = seg.Trim();
                // Only lines whose first non-blank character is one of the three bullet marks are
                // read as section names.
                if (s.Length == 0 || (s[0] != '·' && s[0] != '-' && s[0] != '*')) continue;
                string after = s.Substring(1).Trim();
                // The name ends at the first full-width or ASCII parenthesis, space, bar, tab or
                // full-width comma. For example, "· Ts_A（说明）" yields "Ts_A". When the delimiter is
                // the very first character, cut is 0 and the whole remainder is kept.
                int cut = after.IndexOfAny(new[] { '（', '(', ' ', '｜', '\t', '，' });
                if (cut > 0) after = after.Substring(0, cut);
                if (after.Length == 0) continue;
                TriggerBridge.Section hit = ByNameLoose(m, after);
                if (hit == null || !seen.Add(hit.Name)) continue;
                outp.Add(hit);
                if (outp.Count >= max) return outp;
            }
            return outp;
        }

        // ---------- 按键找触发器名（原名或规范化名相等） ----------
        public static string TriggerByKey(Model m, string key)
        {
            // Returns the name of the first section, in Bridge.Sections order, whose raw name or
            // NameKey form equals the key. The key is also tried with its trailing underscores
            // removed. Returns "" when nothing matches or the inputs are missing.
            if (m == null || m.Bridge == null || string.IsNullOrEmpty(key)) return "";
            string decap = key.TrimEnd('_');
            foreach (var kv in m.Bridge.Sections)
            {
                string nm = kv.Name;
                if (nm.Length == 0) continue;
                if (NameMatches(nm, key) || NameMatches(nm, decap)) return nm;
            }
            return "";
        }
        private static bool NameMatches(string nm, string k)
        {
            // True when the normalized form of the section name or the name itself equals k
            // exactly, compared ordinally.
            return NameKey(nm) == k || nm == k;
        }

        // -------- 改名回退查找：先 ByName，再比规范化名/路径头 --------
        private static TriggerBridge.Section ByNameLoose(Model m, string w)
        {
            if (m.Bridge == null || w.Length == 0) return null;
            TriggerBridge.Section s;
            // An exact lookup in the ByName dictionary wins before any loose comparison.
            if (m.Bridge.ByName.TryGetValue(w, out s)) return s;
            // The loose pass compares against the word with trailing underscores removed, because
            // NameKey output never ends in an underscore.
            string a = w.TrimEnd('_');
            foreach (var kv in m.Bridge.Sections)
            {
                string nm = kv.Name;
                if (nm.Length == 0) continue;
                // The first section in Sections order that matches on any rule below is returned,
                // so two sections that normalize to the same key resolve to the earlier one.
                if (NameKey(nm) == a) return kv;
                int slash = nm.IndexOf('/');
                // For a path-like name such as "Group/Trig", only the part before the first slash
                // is compared. A name with no slash, or one beginning with a slash, is compared as
                // a whole.
                string head = slash > 0 ? nm.Substring(0, slash) : nm;
                if (head == w || head == a || nm == a) return kv;
            }
            return null;
        }

        // -------- 规范化：非 ASCII 字母数字下划线的字节 → _；去末尾 _。 --------
        internal static string NameKey(string name)
        {
            var sb = new StringBuilder(name.Length + 8);
            // Works on UTF-8 bytes, so each non-ASCII character becomes one underscore per byte. A
            // CJK character, which takes three bytes, gives "___".
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                // Keeps only ASCII 0-9, A-Z, a-z and the underscore; every other byte becomes '_'.
                // For example, "Ts A-1" becomes "Ts_A_1".
                bool ok = (b >= 48 && b <= 57) || (b >= 65 && b <= 90) || (b >= 97 && b <= 122) || b == 95;
                sb.Append(ok ? (char)b : '_');
            }
            // Trailing underscores are dropped, so "Ab!" and "Ab" share the key "Ab".
            return sb.ToString().TrimEnd('_');
        }

        // 证据里第一个能在 Bridge 查到函数的词元
        public static string FirstFuncToken(Model m, string text)
        {
            if (m == null || m.Bridge == null || string.IsNullOrEmpty(text)) return "";
            // Scans tokens in text order and returns the first one the Bridge knows as a function.
            // A gg_trg_ token is returned only if OfFunc also resolves it.
            foreach (Match mm in ReTok.Matches(text))
            {
                string tok = mm.Groups[1].Value;
                if (m.Bridge.OfFunc(tok) != null) return tok;
            }
            return "";
        }

        // ---------- 把自然语言/JASS 证据译成"图形触发器看什么" ----------
        public static string TranslateText(Model m, string text, int max)
        {
            // Translates each line of free text with TranslateOne, keeping only lines that
            // produced a translation. Identical translations are dropped, and at most max results
            // are kept.
            if (string.IsNullOrEmpty(text)) return "";
            var outl = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string rawSeg in text.Split('\n'))
            {
                string s = rawSeg.Trim();
                // Peels off any run of bullet marks and spaces, so "· - call X()" reaches
                // TranslateOne as "call X()".
                while (s.Length > 0 && (s[0] == '·' || s[0] == '-' || s[0] == '*' || s[0] == ' '))
                    s = s.Substring(1).Trim();
                if (s.Length == 0) continue;
                string tr = TranslateOne(m, s);
                if (tr.Length == 0 || !seen.Add(tr)) continue;
                outl.Add(tr);
                // Because the count is tested after adding, a max of zero or less still yields one
                // line.
                if (outl.Count >= max) break;
            }
            return string.Join("\n", outl.ToArray());
        }

        public static string TranslateOne(Model m, string s)
        {
            if (string.IsNullOrEmpty(s)) return "";

            // Tries three line shapes in order: an if/elseif condition head, a `set`, then a
            // `call`. Any other line gives "".
            Match i = ReIfHead.Match(s);
            if (i.Success)
            {
                var names = new List<string>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                // Lists the functions called inside the condition, up to four distinct editor
                // names. Calls with no editor or IDIOM name are left out, and a condition with
                // none gives "".
                foreach (Match cm in ReFnCall.Matches(i.Groups[1].Value))
                {
                    string p = cm.Groups[1].Value;
                    // ReFnCall also matches keywords written directly before a parenthesis, such
                    // as `not(`, so those are skipped.
                    if (KW.Contains(p)) continue;
                    string nm = NodeName(p);
                    if (nm.Length == 0 || !seen.Add(nm)) continue;
                    names.Add(nm);
                    if (names.Count >= 4) break;
                }
                return names.Count == 0 ? "" : ("条件：" + string.Join("、", names.ToArray()));
            }

            // set ydl_trigger = gg_trg_X → 运行触发器；其余赋值不译。
            Match sh = ReSetHead.Match(s);
            if (sh.Success)
            {
                string l = sh.Groups[1].Value, r = sh.Groups[2].Value.Trim();
                // Only an assignment of a gg_trg_ trigger to ydl_trigger is translated, as "run
                // trigger". The Bridge section name is used when the variable resolves, and the
                // raw variable name otherwise.
                if (l == "ydl_trigger" && r.StartsWith("gg_trg_", StringComparison.Ordinal))
                {
                    string dn = r;
                    TriggerBridge.Section hit = m != null && m.Bridge != null
                        ? m.Bridge.OfVar(r) : null;
                    if (hit != null) dn = hit.Name;
                    return "运行触发器：" + dn;
                }
                return "";
            }

            Match h = ReCallHead.Match(s);
            if (h.Success)
            {
                string fn = h.Groups[1].Value;
                string nm = NodeName(fn);
                if (nm.Length == 0) return "";
                // ReCallHead's match ends with the opening parenthesis, so h.Index + h.Length - 1
                // is that parenthesis. GrabArgs then returns everything up to its matching close.
                int open = s.IndexOf('(', h.Index + h.Length - 1);
                string args = open >= 0 ? GrabArgs(s, open) : "";
                // A call whose function has no editor or IDIOM name has already returned "" above,
                // so only recognizable actions get the "动作：" prefix.
                return "动作：" + nm + ArgListText(m, fn, args);
            }
            return "";
        }

        // ---------- 证据段逐行译成图形触发器等价项 ----------
        public static string TranslateEvidence(Model m, string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var outl = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string line in text.Split('\n'))
            {
                // Unlike TranslateText, this keeps every non-empty line. Lines TranslateOne cannot
                // render are passed through as trimmed text, and every line then has trigger
                // variables and function names relabelled.
                string raw = line.TrimEnd();
                string s = raw.Trim();
                if (s.Length == 0) continue;
                // A leading "--" is not read as a bullet, so such lines are translated with the
                // dashes still in place.
                bool dot = s.Length > 0 && (s[0] == '·' || s[0] == '-' || s[0] == '*') && !s.StartsWith("--", StringComparison.Ordinal);
                string body = s;
                if (dot) body = body.Substring(1).Trim();
                string tr = TranslateOne(m, body);
                // The bullet is put back only in front of a translated line; an untranslated line
                // keeps its original text, bullet included.
                string outTxt = tr.Length > 0 ? ((dot ? "· " : "") + tr) : raw.Trim();
                outTxt = DeJassify(m, outTxt);   // 触发器变量 → 节名，函数名 → 语义标签
                if (!seen.Add(outTxt)) continue;
                outl.Add(outTxt);
                // Here max of zero or less means no limit; Enrich relies on this by passing 0.
                if (max > 0 && outl.Count >= max) break;
            }
            return string.Join("\n", outl.ToArray());
        }

        // ---------- 编辑器 GUI ≈ 一行 JASS ----------
        // 覆盖四类：条件头（合取拆成项）/ 动作调用 / 变量赋值 / 结构行。
        public static string RenderEditor(Model m, string jass)
        {
            // Renders a single JASS line as editor text. Block keywords map to fixed labels, while
            // endfunction, endglobals, return and blank lines give "". Comment lines are returned
            // without their `//`. Condition heads, calls and assignments are handled below in that
            // order.
            string s = (jass ?? "").Trim();
            if (string.IsNullOrWhiteSpace(s)) return "";
            if (s.StartsWith("endfunction", StringComparison.Ordinal)) return "";
            if (s.StartsWith("endglobals", StringComparison.Ordinal)) return "";
            if (s.StartsWith("endif", StringComparison.Ordinal)) return "结束如果";
            // The prefix checks are ordinal and not whole-word. "elseif" is left to the condition
            // head below, and "endif" and "endloop" are tested before "else" and "loop" so those
            // forms are not taken by the shorter prefix.
            if (s.StartsWith("else", StringComparison.Ordinal) && !s.StartsWith("elseif", StringComparison.Ordinal)) return "否则 - 动作";
            if (s.StartsWith("endloop", StringComparison.Ordinal)) return "结束循环";
            if (s.StartsWith("loop", StringComparison.Ordinal)) return "循环 - 动作";
            if (s.StartsWith("exitwhen", StringComparison.Ordinal)) return "当…即退出循环";
            if (s.StartsWith("return", StringComparison.Ordinal)) return "";

            // 行注释：剥掉 // 后原样给出。
            if (s.StartsWith("//", StringComparison.Ordinal)) return s.Substring(2).Trim();

            // An if/elseif head becomes a multi-condition block. Each and/or term is numbered, and
            // only the first ten terms are shown, one per symbol in 序号.
            Match i = ReIfHead.Match(s);
            if (i.Success)
            {
                var terms = new List<string>();
                LogicTerms(m, i.Groups[1].Value, terms, 0);
                if (terms.Count == 0) return "";
                var sb = new StringBuilder("如果 - 多项条件");
                for (int k = 0; k < terms.Count && k < 10; k++)
                    sb.Append("\n    " + 序号[k] + " " + terms[k]);
                sb.Append("\n那么 - 动作");
                return sb.ToString();
            }

            Match h = ReCallHead.Match(s);
            if (h.Success)
            {
                string fn = h.Groups[1].Value;
                int open = s.IndexOf('(', h.Index + h.Length - 1);
                string args = open >= 0 ? GrabArgs(s, open) : "";
                string zn, zj;
                // The name source order is the editor node name from WtgLoader, then an IDIOM
                // family label, then the raw function name with a fixed note.
                if (WtgLoader.Lookup(fn, out zn, out zj))
                {
                    string nm = Clean(zn);
                    if (nm.Length > 0) return "动作：" + nm + ArgListText(m, fn, args);
                }
                foreach (string[] p in IDIOM)
                    if (Regex.IsMatch(fn, p[0]))
                        return "动作：" + p[1] + ArgListText(m, fn, args);
                return "动作：" + fn + "（编辑器里没有对应节点，属自定义/原生调用）";
            }

            Match sh = ReSetHead.Match(s);
            if (sh.Success)
            {
                // lhs may carry an array index such as `udg_X[i]`, because ReSetHead allows
                // brackets in the left side.
                string lhs = sh.Groups[1].Value, rhs = sh.Groups[2].Value.Trim();
                // set ydl_trigger = gg_trg_X → 运行触发器（与 TranslateOne 同一条规则）
                if (lhs == "ydl_trigger" && rhs.StartsWith("gg_trg_", StringComparison.Ordinal))
                {
                    TriggerBridge.Section hit = m != null && m.Bridge != null
                        ? m.Bridge.OfVar(rhs) : null;
                    return "运行触发器：" + (hit != null ? hit.Name : rhs) + "（接下来 TriggerExecute）";
                }
                // Any right side that TermText cannot render makes the whole assignment line
                // render as "".
                string rt = TermText(m, rhs, 0);
                // A `udg_` prefix is dropped so the editor-style variable name is shown.
                string nm2 = lhs.StartsWith("udg_", StringComparison.Ordinal)
                    ? lhs.Substring(4) : lhs;
                return rt.Length > 0 ? ("设置 " + nm2 + " = " + rt) : "";
            }
            return "";
        }

        // -------- 条件：and/or 切分成项 --------
        private static void LogicTerms(Model m, string expr, List<string> outp, int depth)
        {
            // Splits a condition at top-level " and "/" or " and appends one rendered term per
            // part to outp. ops[k] holds the connective before part k, and the first part gets "".
            // For example, "a and b or c" gives parts a, b, c with ops "", "并且 ", "或者 ".
            // Connectives need spaces on both sides to be seen.
            string e = StripOuter(expr.Trim());
            var parts = new List<string>();
            var ops = new List<string>();
            int depth0 = 0; int start = 0;
            string lastOp = "";
            for (int k = 0; k < e.Length; k++)
            {
                char c = e[k];
                if (c == '(') depth0++;
                else if (c == ')') depth0--;
                else if (depth0 == 0)
                {
                    // k is moved to the last letter of the operator and start to just past its
                    // trailing space, so the next part begins after the connective.
                    if (k + 5 <= e.Length && string.CompareOrdinal(e, k, " and ", 0, 5) == 0)
                    { parts.Add(e.Substring(start, k - start)); ops.Add(lastOp); lastOp = "并且 "; k += 4; start = k + 1; }
                    else if (k + 4 <= e.Length && string.CompareOrdinal(e, k, " or ", 0, 4) == 0)
                    { parts.Add(e.Substring(start, k - start)); ops.Add(lastOp); lastOp = "或者 "; k += 3; start = k + 1; }
                }
            }
            // The text after the last connective is the final part, and when there is no
            // connective it is the whole expression.
            parts.Add(e.Substring(start)); ops.Add(lastOp);
            for (int k = 0; k < parts.Count; k++)
            {
                string p = StripOuter(parts[k].Trim());
                if (p.Length == 0) continue;
                // A parenthesized group that has its own top-level and/or is split again. The
                // group's own first term gets no connective, and depth caps this at two nested
                // levels; deeper groups are rendered as one term by TermText.
                if (HasTopLogic(p) && depth < 2) LogicTerms(m, p, outp, depth + 1);
                else { string tx = TermText(m, p, 0); if (tx.Length > 0) outp.Add(ops[k] + tx); }
            }
        }

        private static string StripOuter(string e)
        {
            // Strips outer parentheses only while they enclose the whole string. For "(a) and (b)"
            // the inner "a) and (b" is unbalanced, so nothing is stripped; "((x))" becomes "x".
            while (e.Length >= 2 && e[0] == '(' && e[e.Length - 1] == ')' && Balanced(e.Substring(1, e.Length - 2)))
                e = e.Substring(1, e.Length - 2).Trim();
            return e;
        }
        private static bool Balanced(string s)
        {
            int d = 0;
            // Fails as soon as the depth goes negative, so ")(" counts as unbalanced even though
            // the totals match.
            foreach (char c in s) { if (c == '(') d++; else if (c == ')') { d--; if (d < 0) return false; } }
            return d == 0;
        }

        private static bool HasTopLogic(string e)
        {
            int depth = 0;
            for (int k = 0; k < e.Length; k++)
            {
                char c = e[k];
                if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (depth == 0)
                {
                    // Same top-level scan as LogicTerms, used to decide whether a part needs
                    // splitting again.
                    if (k + 5 <= e.Length && string.CompareOrdinal(e, k, " and ", 0, 5) == 0) return true;
                    if (k + 4 <= e.Length && string.CompareOrdinal(e, k, " or ", 0, 4) == 0) return true;
                }
            }
            return false;
        }

        private static string TermText(Model m, string term, int depth)
        {
            string t = StripOuter((term ?? "").Trim());
            if (t.Length == 0) return "";

            // 比较式切分
            if (depth < 3)
            {
                // Splits at the first top-level comparison, scanning left to right. At each
                // position two-character operators are tried before one-character ones, so "a >=
                // b" splits at ">=" and not at ">". Each side is rendered one level deeper, and
                // depth stops this after three levels.
                int dep = 0;
                for (int k = 0; k < t.Length; k++)
                {
                    char c = t[k];
                    if (c == '(') dep++;
                    else if (c == ')') dep--;
                    else if (dep == 0)
                    {
                        foreach (string[] cop in CMP)
                        {
                            if (k + cop[0].Length <= t.Length && string.CompareOrdinal(t, k, cop[0], 0, cop[0].Length) == 0)
                            {
                                string a = TermText(m, t.Substring(0, k), depth + 1);
                                string b = TermText(m, t.Substring(k + cop[0].Length), depth + 1);
                                // If either side renders to nothing the whole comparison is
                                // dropped rather than shown half-translated.
                                if (a.Length > 0 && b.Length > 0) return a + " " + cop[1] + " " + b;
                                return "";
                            }
                        }
                    }
                }
            }

            // A whole-term call is named from the editor node, then SHORT, then IDIOM. Only the
            // editor and IDIOM forms show arguments, and an unknown function makes the term "".
            Match call = Regex.Match(t, @"^([A-Za-z_][A-Za-z0-9_]*)\s*\((.*)\)$", RegexOptions.Singleline);
            if (call.Success)
            {
                string fn = call.Groups[1].Value, ar = call.Groups[2].Value;
                string zn, zj;
                if (WtgLoader.Lookup(fn, out zn, out zj))
                {
                    string nm = Clean(zn);
                    if (nm.Length > 0) return nm + ArgListText(m, fn, ar);
                }
                if (SHORT.TryGetValue(fn, out zj)) return zj;
                // 近名条件函数：把 IDIOM 族名换标签，避免英文裸名
                foreach (string[] p in IDIOM)
                    if (Regex.IsMatch(fn, p[0])) return p[1] + ArgListText(m, fn, ar);
                return "";
            }
            if (t == "true") return "真";
            if (t == "false") return "假";
            if (t == "null") return "空";
            // Anything else, such as a variable, literal or arithmetic, is rendered as an argument
            // with one level of nested call arguments shown.
            return ArgText(m, t, 1);
        }

        // -------- 取调用形状里最外层整段参数 --------
        private static string GrabArgs(string s, int openParen)
        {
            int depth = 0;
            // Scanning begins on the opening parenthesis itself, so depth first becomes 1. The
            // substring between it and the close that brings depth back to 0 is returned. An
            // unclosed call gives "".
            for (int k = openParen; k < s.Length; k++)
            {
                if (s[k] == '(') depth++;
                else if (s[k] == ')')
                {
                    depth--;
                    if (depth == 0) return s.Substring(openParen + 1, k - openParen - 1);
                }
            }
            return "";
        }

        // -------- 顶层按逗号切分（跨括号不切） --------
        private static List<string> SplitTop(string s)
        {
            var outp = new List<string>();
            int depth = 0, start = 0;
            bool inStr = false;
            for (int k = 0; k < s.Length; k++)
            {
                char c = s[k];
                // Commas and parentheses inside a string literal do not count.
                if (inStr) { if (c == '\\') k++; else if (c == '"') inStr = false; continue; }
                if (c == '"') { inStr = true; continue; }
                if (c == '(') { depth++; continue; }
                if (c == ')') { depth--; continue; }
                // Splits only on commas at nesting depth zero. For example, "f(a,b), c" gives
                // "f(a,b)" and " c"; the pieces are not trimmed here.
                if (c == ',' && depth == 0) { outp.Add(s.Substring(start, k - start)); start = k + 1; }
            }
            // A blank input gives an empty list. A trailing comma adds an empty last piece, which
            // ArgText later renders as nothing.
            if (s.Trim().Length > 0) outp.Add(s.Substring(start));
            return outp;
        }

        // -------- 参数表 → "（名=值，…）"，最多 7 项 --------
        private static string ArgListText(Model m, string fn, string rawArgs)
        {
            if (string.IsNullOrEmpty(rawArgs) || rawArgs.Trim().Length == 0) return "";
            List<string> parts = SplitTop(rawArgs);
            string[] names;
            PARAM.TryGetValue(fn, out names);
            if (names == null && (fn.StartsWith("Save", StringComparison.Ordinal) || fn.StartsWith("Load", StringComparison.Ordinal)))
                names = new[] { "表", "取值槽", "键", "值" };
            if (names == null && fn.StartsWith("HaveSaved", StringComparison.Ordinal))
                names = new[] { "表", "键" };
            var outp = new List<string>();
            // Shows at most seven arguments. For example, TimerStart(t, 0.5, true, function
            // Trig_A_Actions) renders as "（计时器=t，周期=0.5，循环=是，回调=动作函数）", with the section name
            // added to the callback when the Bridge knows the function.
            for (int k = 0; k < parts.Count && k < 7; k++)
            {
                string v = ArgText(m, parts[k], 1);
                if (v.Length == 0) continue;
                // Labels follow the argument position k even when an earlier argument rendered
                // empty and was skipped, so a label never shifts onto the wrong value.
                string lab = names != null && k < names.Length ? names[k] : "";
                outp.Add(lab.Length > 0 ? lab + "=" + v : v);
            }
            return outp.Count > 0 ? ("（" + string.Join("，", outp.ToArray()) + "）") : "";
        }

        // -------- 单个参数 → 可读文字 --------
        private static string ArgText(Model m, string a, int depth)
        {
            a = a.Trim();
            if (a.Length == 0) return "";
            if (a == "true") return "是";
            if (a == "false") return "否";
            if (a == "null") return "空";
            // Tried in order: JASS literals, function references, rawcode ids, numbers and
            // strings, YDWE local-variable forms, calls, then variable prefixes. The first match
            // wins. depth is the number of further call levels whose arguments are still shown.
            if (a.StartsWith("function ", StringComparison.Ordinal))
                return FuncLabel(m, a.Substring(9).Trim());

            // A quoted id of one to four characters is shown by its object name when Model.Obj
            // resolves it, and by the id itself otherwise.
            Match raw = Regex.Match(a, @"^'([^']{1,4})'$");
            if (raw.Success)
            {
                string id = raw.Groups[1].Value;
                string nm = m != null && m.Obj != null ? m.Obj.NameOf(id) : "";
                return "「" + (nm.Length > 0 ? nm : id) + "」";
            }
            // Covers forms like "12", "-5" or ".5". A value like "0.5" does not fit the pattern
            // and is returned unchanged at the end instead.
            if ((char.IsDigit(a[0]) || a[0] == '-' || a[0] == '.') && Regex.IsMatch(a, @"^-?[0-9.]\d*$"))
                return a;
            if (a.StartsWith("\"", StringComparison.Ordinal)) return a;
            if (a == "ydl_localvar_step") return "局部变量步进";
            if (a == "YDLOC") return "局部变量表";
            if (a == "ydl_trigger") return "选中的触发器";

            Match slot = ReYdlSlot.Match(a);
            if (slot.Success) return "局变槽 " + slot.Groups[1].Value;
            // An expression that combines the step variable with GetTriggeringTrigger is split at
            // its operator so both halves are translated, if SplitBinaryText finds one.
            if (a.IndexOf("ydl_localvar_step", StringComparison.Ordinal) >= 0
                && a.IndexOf("GetTriggeringTrigger", StringComparison.Ordinal) >= 0)
            {
                string bin = SplitBinaryText(m, a, depth);
                if (bin.Length > 0) return bin;
            }
            // A bare hex constant of six to eight digits is shown as a slot.
            if (Regex.IsMatch(a, @"^0x[0-9A-Fa-f]{6,8}$")) return "槽 " + a;

            Match call = Regex.Match(a, @"^([A-Za-z_][A-Za-z0-9_]*)\s*\((.*)\)$", RegexOptions.Singleline);
            if (call.Success)
            {
                string inner = call.Groups[2].Value.Trim();
                string fn = call.Groups[1].Value;
                string nm = NodeName(fn);
                string sh;
                if (SHORT.TryGetValue(fn, out sh)) nm = sh;
                // A call with no editor, IDIOM or SHORT name keeps its raw function name but still
                // shows up to four translated arguments. sub is clamped at zero, so nested unnamed
                // calls keep expanding until the text runs out.
                if (nm.Length == 0)
                {
                    if (inner.Length == 0) return fn + "()";
                    int sub = depth > 0 ? depth - 1 : 0;
                    List<string> args = SplitTop(inner);
                    var parts = new List<string>();
                    for (int k = 0; k < args.Count && k < 4; k++)
                    {
                        string v = ArgText(m, args[k], sub);
                        if (v.Length > 0) parts.Add(v);
                    }
                    if (parts.Count > 0) return fn + "（" + string.Join("，", parts.ToArray()) + "）";
                    return fn + "（" + inner + "）";
                }
                // A named call shows its arguments only while depth is positive. At the default
                // depth 1, "GetHandleId(GetTriggeringTrigger())" becomes "对象的编号（本触发器）" and the
                // inner call shows none.
                if (depth > 0 && inner.Length > 0)
                {
                    List<string> args = SplitTop(inner);
                    var parts = new List<string>();
                    for (int k = 0; k < args.Count && k < 4; k++)
                    {
                        string v = ArgText(m, args[k], depth - 1);
                        if (v.Length > 0) parts.Add(v);
                    }
                    if (parts.Count > 0) return nm + "（" + string.Join("，", parts.ToArray()) + "）";
                }
                return nm;
            }

            // A trigger variable the Bridge cannot resolve is shown with a generic label instead
            // of its raw name.
            if (a.StartsWith("gg_trg_", StringComparison.Ordinal))
            {
                TriggerBridge.Section hit = m != null && m.Bridge != null ? m.Bridge.OfVar(a) : null;
                return hit != null ? hit.Name : "某触发器";
            }
            // These prefix rules run only after the exact names and the slot pattern above, so
            // only remaining ydl_/YDLOC forms get the generic temporary label.
            if (a.StartsWith("ydl_", StringComparison.Ordinal) || a.StartsWith("YDLOC", StringComparison.Ordinal))
                return "局部临时变量";
            if (a.StartsWith("udg_", StringComparison.Ordinal)) return a.Substring(4);
            if (a.StartsWith("bj_", StringComparison.Ordinal)) return "预设常量";
            return a;
        }

        // -------- 顶层最后一个带空格的 + - * / 处切成两半，各自译 --------
        private static string SplitBinaryText(Model m, string a, int depth)
        {
            string e = a.Trim();
            bool again = true;
            // Peels parentheses that wrap the whole expression, repeating for nested wraps. The
            // loop stops when the first group closes before the last character, as in "(a)*(b)".
            while (again && e.Length > 2 && e[0] == '(' && e[e.Length - 1] == ')')
            {
                again = false;
                int d = 0;
                bool wraps = true;
                for (int k = 0; k < e.Length; k++)
                {
                    if (e[k] == '(') d++;
                    else if (e[k] == ')')
                    {
                        d--;
                        if (d == 0 && k != e.Length - 1) { wraps = false; break; }
                    }
                }
                if (wraps) { e = e.Substring(1, e.Length - 2).Trim(); again = true; }
            }

            int depth0 = 0;
            bool inStr = false;
            int at = -1;
            char op = ' ';
            // Records the last top-level + - * / that has a space on at least one side, skipping
            // characters inside string literals. The space test keeps signs like "-1" and names
            // inside calls from being taken as the split point.
            for (int k = 0; k < e.Length; k++)
            {
                char c = e[k];
                if (inStr) { if (c == '"') inStr = false; }
                else if (c == '"') inStr = true;
                else if (c == '(') depth0++;
                else if (c == ')') depth0--;
                else if (depth0 == 0 && (c == '+' || c == '-' || c == '*' || c == '/')
                         && k > 0 && k + 1 < e.Length && (e[k - 1] == ' ' || e[k + 1] == ' '))
                { at = k; op = c; }
            }
            // The operator must not be the first character, and both sides must be non-empty and
            // translatable, or the caller falls back to other rules.
            if (at <= 0) return "";
            string l = e.Substring(0, at).Trim(), r = e.Substring(at + 1).Trim();
            if (l.Length == 0 || r.Length == 0) return "";
            // Both halves use the same depth, so "GetHandleId(GetTriggeringTrigger()) *
            // ydl_localvar_step" at depth 1 gives "对象的编号（本触发器） * 局部变量步进".
            string lt = ArgText(m, l, depth), rt = ArgText(m, r, depth);
            if (lt.Length == 0 || rt.Length == 0) return "";
            return lt + " " + op + " " + rt;
        }

        // -------- 函数引用 → 角色标签（能查到节时带上触发器名） --------
        public static string FuncLabel(Model m, string fn)
        {
            if (string.IsNullOrEmpty(fn)) return "";
            string lab = FuncLabelShort(fn);
            // When the Bridge maps the function to a section, that section's name is appended to
            // the role label.
            TriggerBridge.Section s = m != null && m.Bridge != null ? m.Bridge.OfFunc(fn) : null;
            return s != null ? (lab + "（本触发器：" + s.Name + "）") : lab;
        }

        public static string FuncLabelShort(string fn)
        {
            if (string.IsNullOrEmpty(fn)) return "";
            // The checks run in order and the first match wins. "InitTrig_A_Actions" is an
            // initializer, and "Trig_A_Func001Conditions" is a condition function, because the
            // suffix tests run before the "Func" test.
            if (fn.StartsWith("InitTrig", StringComparison.Ordinal)) return "事件注册（初始化）";
            if (fn.EndsWith("Conditions", StringComparison.Ordinal)) return "条件函数";
            if (fn.EndsWith("Actions", StringComparison.Ordinal)) return "动作函数";
            // IndexOf > 0 means a name that starts with "Func" is not treated as an action
            // sub-function.
            if (fn.IndexOf("Func", StringComparison.Ordinal) > 0) return "动作子函数";
            if (fn.StartsWith("YDWE", StringComparison.Ordinal) || fn.StartsWith("Dz", StringComparison.Ordinal)
                || fn.StartsWith("BJ", StringComparison.Ordinal) || fn.StartsWith("Init_", StringComparison.Ordinal))
                return "底层库函数";
            return "自定义函数";
        }

        // -------- gg_trg_ 变量 → 「节名」，Trig_/InitTrig_ 函数名 → 角色标签 --------
        private static string DeJassify(Model m, string line)
        {
            if (string.IsNullOrEmpty(line)) return line ?? "";
            // Lines without either token are returned unchanged, which skips both regex passes.
            if (line.IndexOf("Trig_", StringComparison.Ordinal) < 0
                && line.IndexOf("gg_trg_", StringComparison.Ordinal) < 0) return line;
            // Trigger variables are replaced first, by the bracketed section name or by a generic
            // label when unresolved. Trig_/InitTrig_ function names are then turned into role
            // labels.
            string outTxt = ReVarTok.Replace(line, mm =>
            {
                TriggerBridge.Section s = m != null && m.Bridge != null ? m.Bridge.OfVar(mm.Value) : null;
                return s != null ? ("「" + s.Name + "」") : "某触发器";
            });
            outTxt = ReFuncTok.Replace(outTxt, mm => FuncLabelShort(mm.Value));
            return outTxt;
        }

        // -------- 函数名 → 编辑器节点名（查不到时用 IDIOM 族名） --------
        public static string NodeName(string fn)
        {
            string zn, zj;
            // Prefers the cleaned editor node name and falls back to the first IDIOM family whose
            // pattern matches. Returns "" when neither applies, which callers treat as "not
            // recognized".
            if (WtgLoader.Lookup(fn, out zn, out zj))
            {
                string nm = Clean(zn);
                if (nm.Length > 0) return nm;
            }
            // The IDIOM order matters: EXExecuteScript is listed before the general EX* pattern,
            // so it gets its own label.
            foreach (string[] p in IDIOM)
                if (Regex.IsMatch(fn, p[0])) return p[1];
            return "";
        }

        // -------- 节点显示名去掉标签、尾部 [..] 与占位，过长截断 --------
        private static string Clean(string t)
        {
            if (t == null) return "";
            string s = t.Trim();
            // Leading tags are removed only while the '>' falls within the first twelve
            // characters, so a long '<...' text is kept.
            while (s.StartsWith("<", StringComparison.Ordinal))
            {
                int gt = s.IndexOf('>');
                if (gt <= 0 || gt > 12) break;
                s = s.Substring(gt + 1).Trim();
            }
            int br = s.LastIndexOf('[');
            // A trailing bracket group is dropped only if it spans at most seven characters
            // including the brackets. For example, "Name [x]" becomes "Name".
            if (br > 0 && s.EndsWith("]", StringComparison.Ordinal) && s.Length - br <= 7)
                s = s.Substring(0, br).Trim();
            // Any remaining short inline tag of one to twenty characters is replaced by one space.
            s = Regex.Replace(s, @"\s*<[^<>]{1,20}>\s*", " ").Trim();
            if (s.Length == 0) return "";
            // Names containing quotes or starting with '~' are rejected, and callers then use
            // their fallbacks.
            if (s.IndexOf('"') >= 0 || s.StartsWith("~", StringComparison.Ordinal)) return "";
            // Long names are cut to forty characters with an ellipsis appended.
            if (s.Length > 40) s = s.Substring(0, 40) + "…";
            return s;
        }

        // 给每条结论补关联触发器、图形化译文与中文证据
        public static void Enrich(Model m, List<Finding> F, out int located, out int translated)
        {
            located = 0; translated = 0;
            // Updates each finding in place and counts the findings that were newly located or got
            // a non-empty GuiText. TriggerRefs, TriggerKey and FuncName are read directly, so they
            // must be non-null. Without a Bridge only the translations are filled.
            if (m == null || F == null) return;
            bool hasBridge = m.Bridge != null;
            foreach (Finding f in F)
            {
                // trigger_key 为空（或只是括号说明）时从证据补回
                if (hasBridge)
                {
                    // The title is scanned along with the evidence, so a trigger named only in the
                    // title is still linked.
                    List<TriggerBridge.Section> hit = SectionsIn(m, f.Title + "\n" + f.Evidence, MaxRefs);
                    foreach (TriggerBridge.Section s in hit)
                        if (!f.TriggerRefs.Contains(s.Name)) f.TriggerRefs.Add(s.Name);
                    // A key is inferred only when the existing one is empty or only a
                    // parenthesized note. The function name is filled from the first known
                    // function token, and the key is set only when exactly one section was hit.
                    // located counts the finding once even when both are filled.
                    if ((f.TriggerKey.Length == 0 || f.TriggerKey[0] == '(') && hit.Count > 0)
                    {
                        bool got = false;
                        // ① 锚点函数为空时补
                        if (f.FuncName.Length == 0)
                        {
                            string fn = FirstFuncToken(m, f.Evidence);
                            if (fn.Length > 0) { f.FuncName = fn; got = true; }
                        }
                        // ② 只命中一个触发器时 → 归属这个触发器
                        if (hit.Count == 1) { f.TriggerKey = hit[0].Name; got = true; }
                        if (got) { f.AutoLoc = true; located++; }
                    }
                }
                // GuiText keeps only translated lines, up to MaxGuiLines, while EvidenceCn keeps
                // every line with no limit.
                f.GuiText = TranslateText(m, f.Evidence, MaxGuiLines);
                if (f.GuiText.Length > 0) translated++;
                f.EvidenceCn = TranslateEvidence(m, f.Evidence, 0);
            }
        }

        /// <summary>
        /// Used by SectionsIn and FirstFuncToken. The word boundaries stop a match from starting
        /// inside a longer identifier.
        /// </summary>
        private static readonly Regex ReTok = new Regex(
            @"\b(gg_trg_[A-Za-z0-9_]+|InitTrig_[A-Za-z0-9_]+|Trig_[A-Za-z0-9_]+)\b", RegexOptions.Compiled);
        /// <summary>
        /// Only lines starting with `call` match, and group 1 is the function name.
        /// </summary>
        private static readonly Regex ReCallHead = new Regex(
            @"^call\s+([A-Za-z0-9_]+)\s*\(", RegexOptions.Compiled);
        /// <summary>
        /// Group 2 is taken lazily and then trimmed of trailing spaces; the left side may include
        /// array brackets.
        /// </summary>
        private static readonly Regex ReSetHead = new Regex(
            @"^set\s+([A-Za-z0-9_\[\]]+)\s*=\s*(.+?)\s*$", RegexOptions.Compiled);
        /// <summary>
        /// The greedy group runs to the last "then" on the line, so the whole condition is captured
        /// even when it contains nested calls.
        /// </summary>
        private static readonly Regex ReIfHead = new Regex(
            @"^(?:if|elseif)\b(.*)\bthen\b", RegexOptions.Compiled);
        /// <summary>
        /// Matches any identifier directly followed by an opening parenthesis, including keywords,
        /// which KW then filters out.
        /// </summary>
        private static readonly Regex ReFnCall = new Regex(
            @"\b([A-Za-z_][A-Za-z0-9_]*)\s*\(", RegexOptions.Compiled);

        /// <summary>
        /// JASS keywords that ReFnCall may capture but which are not functions.
        /// </summary>
        private static readonly HashSet<string> KW = new HashSet<string>(StringComparer.Ordinal)
        {
            "if", "then", "else", "elseif", "endif", "loop", "endloop", "exitwhen", "set", "call",
            "return", "function", "endfunction", "local", "globals", "endglobals", "native", "constant",
            "takes", "returns", "and", "or", "not", "true", "false", "null", "array", "type", "extends",
            "nothing", "do"
        };

        // -------- 参数：少量常用函数的参数名，按参数顺序 --------
        private static readonly Dictionary<string, string[]> PARAM = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "TimerStart",                   new[]{"计时器","周期","循环","回调"} },
            { "YDWETimerStartMultiple",       new[]{"计时器","周期","循环"} },
            { "TriggerExecute",               new[]{"目标触发器"} },
            { "ConditionalTriggerExecute",    new[]{"目标触发器"} },
            { "TriggerEvaluate",              new[]{"目标触发器"} },
            { "DisableTrigger",               new[]{"触发器"} },
            { "EnableTrigger",                new[]{"触发器"} },
            { "DestroyTrigger",               new[]{"触发器"} },
            { "PolledWait",                   new[]{"等待时间"} },
            { "TriggerSleepAction",           new[]{"等待时间"} },
            { "TriggerRegisterPlayerChatEvent", new[]{"触发器","玩家","对话串","完全匹配"} },
            { "DzTriggerRegisterSyncData",    new[]{"触发器","频道","服务端"} },
            { "DzFrameShow",                  new[]{"界面元素","显示"} },
            { "DzFrameSetText",               new[]{"界面元素","文本"} },
            { "DzFrameSetFont",               new[]{"界面元素","字体","字号"} },
            { "DzFrameSetSize",               new[]{"界面元素","宽","高"} },
            { "DzFrameSetTexture",            new[]{"界面元素","贴图"} },
            { "SetUnitState",                 new[]{"单位","属性","值"} },
            { "SetHeroStr",                   new[]{"英雄","力量"} },
            { "SetHeroAgi",                   new[]{"英雄","敏捷"} },
            { "SetHeroInt",                   new[]{"英雄","智力"} },
            { "UnitAddAbility",               new[]{"单位","技能"} },
            { "SetUnitAbilityLevel",          new[]{"单位","技能","等级"} },
            { "UnitDamageTarget",             new[]{"来源","目标","伤害"} },
            { "CreateUnit",                   new[]{"创建者","单位类型","坐标","面向"} },
            { "IssueTargetOrder",             new[]{"单位","命令","目标"} },
            { "DisplayTextToPlayer",          new[]{"玩家","坐标","文本"} },
            { "DisplayTimedTextToPlayer",     new[]{"玩家","坐标","持续","文本"} },
            { "GroupEnumUnitsInRange",        new[]{"单位组","中心","半径","过滤"} },
            { "AddSpecialEffect",             new[]{"模型","坐标"} },
            { "AddSpecialEffectLoc",          new[]{"模型","点"} }
        };

        /// <summary>
        /// Short fixed labels for common getter calls. In ArgText these replace the editor node
        /// name; in TermText they are used with no arguments shown.
        /// </summary>
        private static readonly Dictionary<string, string> SHORT = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "GetExpiredTimer",    "到期的计时器" },
            { "GetTriggeringTrigger", "本触发器" },
            { "GetTriggerUnit",     "触发单位" },
            { "GetTriggerPlayer",   "触发玩家" },
            { "GetTriggerWidget",   "触发对象" },
            { "GetLocalPlayer",     "本地玩家" },
            { "GetHandleId",        "对象的编号" },
            { "GetUnitTypeId",      "单位类型" },
            { "GetSpellAbilityUnit","施法单位" },
            { "GetSpellTargetUnit", "施法目标" },
            { "GetConvertedPlayerId","玩家序号" }
        };

        /// <summary>
        /// Pattern-to-label fallbacks for functions without an editor node. The first matching
        /// pattern wins, so more specific patterns must come before broader ones.
        /// </summary>
        private static readonly string[][] IDIOM = new[]{
            new[]{ @"^Save[A-Za-z]*$",            "设置局部变量（YDWE 局部变量表 YDLOC）" },
            new[]{ @"^Load[A-Za-z]*$",            "读取局部变量（YDWE 局部变量表 YDLOC）" },
            new[]{ @"^RemoveSaved",               "清除局部变量" },
            new[]{ @"^FlushChildHashtable",       "清空局部变量组" },
            new[]{ @"^FlushParentHashtable",      "清空哈希表" },
            new[]{ @"^EXExecuteScript",           "平台脚本调用（现拼 Lua 查 slk —— 贵）" },
            new[]{ @"^EX[A-Za-z]*$",              "平台接口调用（EX*）" },
            new[]{ @"^ZMS_",                      "保护补丁函数" },
        };

        /// <summary>
        /// Two-character operators must stay before '&gt;' and '&lt;', because TermText takes the
        /// first operator that matches at a position.
        /// </summary>
        private static readonly string[][] CMP = new[]{
            new[]{ "==", "等于" }, new[]{ "!=", "不等于" },
            new[]{ ">=", "大于等于" }, new[]{ "<=", "小于等于" },
            new[]{ ">",  "大于" }, new[]{ "<",  "小于" }
        };

        // YDWE 局部变量槽取值：Save*/Load*(YDLOC, GetHandleId(GetTriggeringTrigger())*ydl_localvar_step, 0xHEX)
        private static readonly Regex ReYdlSlot = new Regex(
            @"^(?:Load|Save)(?:Integer|Real|Boolean|String|Str|Handle|Unit|Item|Destructable|Effect|Lightning|Trigger|Timer|Group|Force|Region|Rect|Location|Player|Widget|Ability)\s*\(\s*YDLOC\s*,\s*GetHandleId\s*\(\s*GetTriggeringTrigger\s*\(\s*\)\s*\)\s*\*\s*ydl_localvar_step\s*,\s*(0x[0-9A-Fa-f]+)\s*\)$",
            RegexOptions.Compiled);

        /// <summary>
        /// Ten markers, matching the ten-term limit in RenderEditor.
        /// </summary>
        private static readonly string[] 序号 =
        {
            "①", "②", "③", "④", "⑤", "⑥", "⑦", "⑧", "⑨", "⑩"
        };

        // DeJassify 用：触发器函数名 / 触发器变量名
        private static readonly Regex ReFuncTok = new Regex(
            @"\b(InitTrig_[A-Za-z0-9_]+|Trig_[A-Za-z0-9_]+)\b", RegexOptions.Compiled);
        /// <summary>
        /// No word boundary is required, so a gg_trg_ run is replaced wherever it appears in the
        /// line.
        /// </summary>
        private static readonly Regex ReVarTok = new Regex(
            @"gg_trg_[A-Za-z0-9_]+", RegexOptions.Compiled);
    }
}
