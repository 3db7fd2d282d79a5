/*
 * Build scans the script lines once, turning each trigger block into a Section with its header
 * name, 1-based line range, CreateTrigger variables and function names. It then pairs each section
 * with an editor trigger, first by exact name and then by JToGui.NameKey. Finally it fills the
 * ByName, _byVar and _byFunc tables. OfVar, OfFunc and OfLine answer later lookups from those
 * tables or from the Sections list, in file order.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    // J 脚本的触发器块（// Trigger: 段）↔ 编辑器（wtg）里的触发器。
    // 一段从它的 // Trigger: 行到下一个 // Trigger: 行（或 WE 的 //**** 分节横线、InitCustomTriggers）之前。
    internal class TriggerBridge
    {
        /// <summary>
        /// Start is the header's own 1-based line. End is the line just before whatever closed the
        /// block, or the last line of the script.
        /// </summary>
        public class Section
        {
            public string Name = "";     // 对上的编辑器触发器名，没对上是 ""
            public string Header = "";   // // Trigger: 后面写的名字
            public int Start, End;       // 1 起算，含两端
            /// <summary>
            /// Distinct gg_trg_ variables assigned from CreateTrigger inside this block, in order
            /// of first appearance.
            /// </summary>
            public List<string> Vars = new List<string>();
            /// <summary>
            /// Every RX.FuncStart capture in the block, in order; duplicates are not removed.
            /// </summary>
            public List<string> Funcs = new List<string>();
        }

        /// <summary>
        /// Group 1 is the header name with trailing blanks dropped, so "// Trigger: Boss Fight  "
        /// gives "Boss Fight". Only one space after the colon is consumed.
        /// </summary>
        private static readonly Regex HeaderRx = new Regex(@"^\s*//\s*Trigger:\s?(.*?)\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Anchored at column 0, so an indented row of asterisks does not close a section.
        /// </summary>
        private static readonly Regex BannerRx = new Regex(@"^//\*{5,}", RegexOptions.Compiled);
        private static readonly Regex VarRx = new Regex(@"set\s+(gg_trg_[A-Za-z0-9_]+)\s*=\s*CreateTrigger\(", RegexOptions.Compiled);

        public List<Section> Sections = new List<Section>();
        /// <summary>
        /// Keyed by editor name; when two sections match the same name, the first one stays.
        /// </summary>
        public Dictionary<string, Section> ByName = new Dictionary<string, Section>(StringComparer.Ordinal);
        /// <summary>
        /// Counts every matched section, so it can exceed ByName.Count when names repeat.
        /// </summary>
        public int Matched;
        /// <summary>
        /// Stays 0 when no wtg was given or it did not load Ok.
        /// </summary>
        public int WtgTotal;
        private readonly Dictionary<string, Section> _byVar = new Dictionary<string, Section>(StringComparer.Ordinal);
        private readonly Dictionary<string, Section> _byFunc = new Dictionary<string, Section>(StringComparer.Ordinal);

        public static TriggerBridge Build(string[] L, WtgFile wtg)
        {
            var b = new TriggerBridge();
            Section cur = null;
            for (int i = 0; i < L.Length; i++)
            {
                var h = HeaderRx.Match(L[i]);
                // A header always opens a section. A banner or InitCustomTriggers line only closes
                // an open one and is otherwise skipped.
                if (h.Success || (cur != null && (BannerRx.IsMatch(L[i]) || L[i].StartsWith("function InitCustomTriggers", StringComparison.Ordinal))))
                {
                    // Index i is the closing line, so End = i is the 1-based line before it. A
                    // header at index 4 and the next at index 9 give Start 5 and End 9.
                    if (cur != null) { cur.End = i; b.Sections.Add(cur); cur = null; }
                    if (h.Success) cur = new Section { Header = h.Groups[1].Value, Start = i + 1 };
                    continue;
                }
                // Lines before the first header, or between a closing banner and the next header,
                // belong to no section.
                if (cur == null) continue;
                var fm = RX.FuncStart.Match(L[i]);
                if (fm.Success) cur.Funcs.Add(fm.Groups[1].Value);
                foreach (Match v in VarRx.Matches(L[i])) if (!cur.Vars.Contains(v.Groups[1].Value)) cur.Vars.Add(v.Groups[1].Value);
            }
            // A section still open at the end runs to the last line.
            if (cur != null) { cur.End = L.Length; b.Sections.Add(cur); }

            // 编辑器触发器：先按原名，再按规范化名（gg_trg_ 的写法）对
            var exact = new Dictionary<string, string>(StringComparer.Ordinal);
            // Maps NameKey to the first editor name that produced it, so later triggers with the
            // same key are never chosen.
            var norm = new Dictionary<string, string>(StringComparer.Ordinal);
            if (wtg != null && wtg.Ok)
            {
                b.WtgTotal = wtg.Triggers.Count;
                foreach (var t in wtg.Triggers)
                {
                    if (!exact.ContainsKey(t.Name)) exact[t.Name] = t.Name;
                    string k = JToGui.NameKey(t.Name);
                    if (!norm.ContainsKey(k)) norm[k] = t.Name;
                }
            }
            foreach (var s in b.Sections)
            {
                string nm;
                // An exact header match wins; otherwise the header's NameKey is tried. An
                // unmatched section keeps Name "".
                if (exact.TryGetValue(s.Header, out nm) || norm.TryGetValue(JToGui.NameKey(s.Header), out nm)) s.Name = nm;
                if (s.Name.Length > 0) { b.Matched++; if (!b.ByName.ContainsKey(s.Name)) b.ByName[s.Name] = s; }
                // A variable or function seen in several sections resolves to the first one.
                foreach (string v in s.Vars) if (!b._byVar.ContainsKey(v)) b._byVar[v] = s;
                foreach (string f in s.Funcs) if (!b._byFunc.ContainsKey(f)) b._byFunc[f] = s;
            }
            return b;
        }

        /// <summary>
        /// Returns null for a null or empty name. Otherwise it tries the CreateTrigger table, then
        /// scans Sections in order.
        /// </summary>
        public Section OfVar(string ggTrgVar)
        {
            Section s;
            if (string.IsNullOrEmpty(ggTrgVar)) return null;
            if (_byVar.TryGetValue(ggTrgVar, out s)) return s;
            // 没有 CreateTrigger 行时按 gg_trg_<规范化名> 认
            foreach (var x in Sections)
                if ("gg_trg_" + JToGui.NameKey(x.Header) == ggTrgVar) return x;
            return null;
        }

        public Section OfFunc(string funcName)
        {
            Section s;
            return funcName != null && _byFunc.TryGetValue(funcName, out s) ? s : null;
        }

        /// <summary>
        /// Takes a 1-based line and returns the first section whose inclusive range holds it, or
        /// null.
        /// </summary>
        public Section OfLine(int line)
        {
            foreach (var s in Sections) if (line >= s.Start && line <= s.End) return s;
            return null;
        }
    }
}
