/*
 * Command-line tool that loads a war3map.wtg through WtgLoader and writes a tab-separated table to
 * the output path. The table has one T row per trigger, then one N row per ECA node of that
 * trigger in depth-first order. Walk also stores each node's path string back onto the node. With
 * --text, a second pass writes an indented listing per trigger, grouped by root list label. Exit
 * codes are 0 on success, 1 when loading reports failure, 2 for bad usage and 3 for an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace War3MapCheck
{
    /// <summary>独立 CLI：解析 war3map.wtg 并输出每个 ECA 的范围</summary>
    internal static class Dump
    {
        private static int Main(string[] args)
        {
            var argList = new List<string>(args);
            // Remove returns whether the flag was present and strips it, so only positional
            // arguments remain.
            bool showLog = argList.Remove("--loadlog");
            string textOut = null;
            int textAt = argList.IndexOf("--text");
            // --text consumes the next argument as its path; if it is the last argument, it stays
            // in the list and is counted as a positional argument.
            if (textAt >= 0 && textAt + 1 < argList.Count) { textOut = argList[textAt + 1]; argList.RemoveRange(textAt, 2); }
            // At least the input and output paths must remain once flags are removed; any further
            // positional arguments are ignored.
            if (argList.Count < 2) { Console.Error.WriteLine("用法: WtgRanges <war3map.wtg> <out.tsv> [--loadlog] [--text <out.txt>]"); return 2; }
            try { return Run(argList, showLog, textOut); }
            catch (Exception ex) { Console.Error.WriteLine("异常: " + ex); DumpLog(); return 3; }
        }
        static void DumpLog()
        {
            Console.Error.WriteLine("--- WtgLoader.LoadLog (" + WtgLoader.LoadLog.Count + " 条) ---");
            foreach (string s in WtgLoader.LoadLog) Console.Error.WriteLine("  " + s);
        }
        /// <summary>
        /// Indents two spaces per depth level and recurses into every child list, but it does not
        /// print the child list labels or escape the text.
        /// </summary>
        static void WalkText(StringBuilder sb, WtgEca e, int depth)
        {
            sb.Append(new string(' ', depth * 2)).Append(WtgLoader.EcaText(e)).Append('\n');
            foreach (var kid in e.Children)
                foreach (var c in kid.Items) WalkText(sb, c, depth + 1);
        }
        static int Run(List<string> argList, bool showLog, string textOut)
        {
            var f = WtgLoader.Load(argList[0]);
            if (!f.Ok) { Console.Error.WriteLine("解析失败: " + f.Error); DumpLog(); return 1; }
            var sb = new StringBuilder();
            // T rows leave seq, depth, path, section and name empty and put the trigger name under
            // title.
            sb.Append("kind\ttrigger_idx\ttrigger\tseq\tdepth\tpath\tsection\tname\ttitle\tstart\tend\n");
            foreach (var t in f.Triggers)
            {
                sb.Append("T\t").Append(t.Index).Append('\t').Append(Esc(t.Name)).Append("\t\t\t\t\t\t")
                  .Append(Esc(t.Name)).Append('\t').Append(t.Start).Append('\t').Append(t.End).Append('\n');
                // The counter restarts for each trigger but is shared by reference across all its
                // root lists, so numbering runs across roots.
                int seq = 0;
                for (int ri = 0; ri < t.Roots.Count; ri++)
                {
                    // Root lists start at depth 1 with a path such as "r1-X#0" for item 0 of root
                    // list 1 labelled X.
                    var list = t.Roots[ri];
                    // 根存储下标 ri + 标签下标 i
                    for (int i = 0; i < list.Items.Count; i++)
                        Walk(sb, t, list.Items[i], 1, "r" + ri + "-" + list.Label + "#" + i, list.Label, ref seq);
                }
            }
            // Both outputs are written as UTF-8 without a byte order mark.
            File.WriteAllText(argList[1], sb.ToString(), new UTF8Encoding(false));
            if (!string.IsNullOrEmpty(textOut))
            {
                var tb = new StringBuilder();
                foreach (var t in f.Triggers)
                {
                    tb.Append("=== ").Append(t.Name).Append(" ===\n");
                    foreach (var list in t.Roots)
                    {
                        tb.Append("[").Append(list.Label).Append("]\n");
                        foreach (var e in list.Items) WalkText(tb, e, 1);
                    }
                    tb.Append('\n');
                }
                File.WriteAllText(textOut, tb.ToString(), new UTF8Encoding(false));
                Console.WriteLine("中文文本 -> " + textOut);
            }
            Console.WriteLine("triggers=" + f.Triggers.Count + " vars=" + f.VarCount + " -> " + argList[1]);
            if (showLog) DumpLog();
            return 0;
        }
        static string Esc(string s)
        {
            if (s == null) return "";
            // Backslashes are doubled and tabs and line breaks become spaces, so a name can never
            // add columns or rows; null becomes an empty field.
            return s.Replace("\\", "\\\\").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        }
        static void Walk(StringBuilder sb, WtgTrigger t, WtgEca e, int depth, string path, string section, ref int seq)
        {
            // Incrementing before writing numbers nodes in pre-order from 1, so a parent always
            // precedes its descendants.
            seq++;
            // This overwrites the node's Path, so the TSV path column and WtgEca.Path agree after
            // a run.
            e.Path = path;
            sb.Append("N\t").Append(t.Index).Append('\t').Append(Esc(t.Name)).Append('\t').Append(seq).Append('\t')
              .Append(depth).Append('\t').Append(Esc(path)).Append('\t').Append(Esc(section)).Append('\t')
              .Append(Esc(e.Name)).Append('\t').Append(Esc(e.Title)).Append('\t')
              .Append(e.Start).Append('\t').Append(e.End).Append('\n');
            // A child's path extends the parent's, e.g. "r1-X#0/0-Y#2" is item 2 of child list 0
            // labelled Y under that root item.
            for (int ci = 0; ci < e.Children.Count; ci++)
            {
                var list = e.Children[ci];
                for (int li = 0; li < list.Items.Count; li++)
                    Walk(sb, t, list.Items[li], depth + 1, path + "/" + ci + "-" + list.Label + "#" + li, list.Label, ref seq);
            }
        }
    }
}
