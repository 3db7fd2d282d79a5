/*
 * Backs the optimiser window. It runs analysis, decides for each finding whether a single-item
 * fix, a whole-map fix or only advice applies, and builds detail views. The detail helpers 取J行,
 * 找存疑 and 编辑器原文 share one Model cached by 上下文模型, which is rebuilt only when the map path or its
 * write time changes. Fixes run registry Python scripts through Optimizer.RunProc against the
 * working copy from 工作副本. Because that copy is reused, successive fixes stack until it is reset
 * from the original.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    // 优化工具窗口（主窗口）及其对话框的后端：分析、工作副本、单条/整图修复、编辑器原文。
    // 改动一律落在原图旁的 <原名>_已优化.w3x 上，原图不动。
    internal static class 工具
    {
        /// <summary>
        /// One row of 环境检查: whether a dependency is ready, what uses it, where it is and how to
        /// install it.
        /// </summary>
        public class 依赖项
        {
            public string 名称 = "";
            public bool 就绪;
            public string 用途 = "";
            public string 位置 = "";
            public string 怎么装 = "";
            public string 下载页 = "";
        }

        /// <summary>
        /// One displayed line of an editor trigger tree, with indent depth, a group-heading flag
        /// and a flag for nodes named by the evidence.
        /// </summary>
        public class 原文行
        {
            public string 文 = "";
            public int 深;
            public bool 分组;
            public bool 问题;
        }

        /// <summary>
        /// Inclusive 1-based script range 起..止, with the lines to highlight in 红行.
        /// </summary>
        public class 代码块
        {
            public int 起, 止;
            public List<int> 红行 = new List<int>();
            public bool 是红(int line) { return 红行.Contains(line); }
        }

        private static readonly Regex YdweRx = new Regex(@"\bydl_localvar_step\b|\bYDLocalInitialize\s*\(|\bYDLocal\d*Release\s*\(|\bYDTriggerClearTable\s*\(", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the name before "（N 个回调）", with an optional leading "3." or "3、" stripped.
        /// Multiline lets ^ match every evidence line, so "  2. Foo（4 个回调）" gives "Foo".
        /// </summary>
        private static readonly Regex CbRowRx = new Regex(@"^\s*(?:\d+[.、]\s*)?(.+?)（(\d+) 个回调）", RegexOptions.Compiled | RegexOptions.Multiline);
        private static readonly Regex DispatchRowRx = new Regex(@"^\s*(?:\d+[.、]\s*)?(.+?)（被「无视条件」派发 \d+ 处）", RegexOptions.Compiled | RegexOptions.Multiline);

        // 同一张图的上下文模型只建一次（详情面板每选一条都要用）
        private static readonly object CtxLock = new object();
        /// <summary>
        /// The key is the map path plus its last write time in ticks; a change to either rebuilds
        /// _ctx.
        /// </summary>
        private static string _ctxKey = "";
        private static Model _ctx;
        private static string _ctxNote = "";

        public static string 工作区 { get { return Optimizer.WorkspaceHint(); } }

        public static void 初始化()
        {
            Optimizer.ExeDir = AppDomain.CurrentDomain.BaseDirectory;
            // OutDir is filled only when empty, so a value set earlier is kept.
            if (Optimizer.OutDir.Length == 0) Optimizer.OutDir = Program.ResolveOutDir();
            WtgLoader.LoadTriggerData();
        }

        // 与检查器同一套分析（子进程跑，按这张图的豁免档案过滤过）
        public static List<Finding> 分析(string map, out string err)
        {
            err = "";
            if (Optimizer.ExeDir.Length == 0) 初始化();
            Optimizer.Target = map;
            var r = Optimizer.Analyze(map);
            // An empty result gets a different reason depending on whether the map file exists.
            if (r.Count == 0) err = File.Exists(map) ? "没有结论（这张图没问题，或分析子进程没跑起来）" : "地图不存在：" + map;
            return r;
        }

        /// <summary>
        /// Returns the first TriggerRefs entry, else TriggerKey unless it is empty or starts with
        /// '(', else "". An empty result means no editor trigger is known.
        /// </summary>
        public static string 触发器名(Finding f)
        {
            if (f.TriggerRefs.Count > 0) return f.TriggerRefs[0];
            return f.TriggerKey.Length > 0 && f.TriggerKey[0] != '(' ? f.TriggerKey : "";
        }

        private static bool 标题含(Finding f, string s) { return (f.Title ?? "").IndexOf(s, StringComparison.Ordinal) >= 0; }

        private static bool 是派发(Finding f) { return 标题含(f, "无视条件") || 标题含(f, "绕过目标的重入锁"); }

        // "" = 能「只优化这一条」；否则是不能的原因
        public static string 单条可行性(Finding f)
        {
            // Condition-order cards need a trigger name and UI callback cards need listed
            // callbacks to target. Dispatch cards always qualify. Every other card gets a reason:
            // whole-map fix first, then advice-only, then summary.
            if (标题含(f, "条件顺序逆序"))
                return 触发器名(f).Length > 0 ? "" : "没定位到编辑器触发器，只能整图重排";
            if (标题含(f, "平台 UI 回调重入"))
                return 回调名(f).Count > 0 ? "" : "证据里没列出回调，只能整图打保护补丁";
            if (是派发(f)) return "";
            if (可整图(f)) return "这一类只提供整图修复（一键优化）";
            return 不合自动改(f.Title ?? "") ? "仅建议：要人判断改法，工具不自动改" : "汇总项，没有对应的改法";
        }

        public static bool 可整图(Finding f)
        {
            foreach (var x in Optimizer.Registry())
                if (x.Status != "todo" && Optimizer.MatchTitle(x, f)) return true;
            return false;
        }

        // 汇总卡（热点榜、截断说明、全图合计）以外的结论：没有工具改的就是「仅建议」
        public static bool 不合自动改(string title)
        {
            return !(title.StartsWith("累积热点榜", StringComparison.Ordinal) || title.StartsWith("另有", StringComparison.Ordinal) || title.StartsWith("全图", StringComparison.Ordinal));
        }

        // 清单主排序：能单条改的在前，其次整图，再次仅建议
        public static int 排序等级(Finding f)
        {
            if (单条可行性(f).Length == 0) return 0;
            if (可整图(f)) return 1;
            // Summary cards get 3 and sort after advice-only cards.
            return 不合自动改(f.Title ?? "") ? 2 : 3;
        }

        public static string 工作副本路径(string map)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(map)) ?? "";
            // For a map at maps/a.w3x this gives the full directory path plus a_已优化.w3x.
            return Path.Combine(dir, Path.GetFileNameWithoutExtension(map) + "_已优化" + Path.GetExtension(map));
        }

        public static string 工作副本(string map, bool resetFromOriginal)
        {
            string ws = 工作副本路径(map);
            // Overwrites the copy only when asked to reset or when none exists yet.
            if (resetFromOriginal || !File.Exists(ws)) File.Copy(map, ws, true);
            return ws;
        }

        public static Model 上下文模型(string map)
        {
            lock (CtxLock)
            {
                // A missing file uses time 0, so it never shares a key with an existing file.
                string key = map + "|" + (File.Exists(map) ? File.GetLastWriteTimeUtc(map).Ticks : 0);
                if (key != _ctxKey)
                {
                    // _ctxNote holds the reason when no model could be built; callers pass it back
                    // as why.
                    _ctx = Program.BuildCtxModel(map, out _ctxNote);
                    _ctxKey = key;
                }
                return _ctx;
            }
        }

        public static string[] 取J行(string map, out string why)
        {
            var m = 上下文模型(map);
            why = m == null ? _ctxNote : "";
            return m != null ? m.Lines : new string[0];
        }

        // 结论点名的行（Line + Sites）按所在函数切成块
        public static List<代码块> 找存疑(string map, Finding f, out string why)
        {
            why = "";
            var res = new List<代码块>();
            var m = 上下文模型(map);
            if (m == null) { why = _ctxNote; return res; }
            // Line comes first, then Sites, with duplicates dropped and order kept.
            var lines = new List<int>();
            if (f.Line > 0) lines.Add(f.Line);
            foreach (int s in f.Sites) if (!lines.Contains(s)) lines.Add(s);
            FuncInfo named;
            // With no line numbers, the named function's whole range becomes one block with
            // nothing marked red.
            if (lines.Count == 0 && f.FuncName.Length > 0 && m.ByName.TryGetValue(f.FuncName, out named))
                res.Add(new 代码块 { 起 = named.Start, 止 = named.End });
            foreach (int ln in lines)
            {
                var fn = Analyzer.FindFunc(m, ln);
                int a = fn != null ? fn.Start : Math.Max(1, ln - 3), b = fn != null ? fn.End : Math.Min(m.Lines.Length, ln + 3);
                // Blocks are merged by start line, so several lines in one function share a block
                // and each is marked red.
                var blk = res.Find(x => x.起 == a);
                if (blk == null) res.Add(blk = new 代码块 { 起 = a, 止 = b });
                blk.红行.Add(ln);
            }
            if (res.Count == 0) why = "这条结论没有给出行号";
            return res;
        }

        // 编辑器里这个触发器的树（事件 / 条件 / 动作），证据点名的节点标 ★
        public static List<原文行> 编辑器原文(string map, Finding f, out string why)
        {
            why = "";
            var res = new List<原文行>();
            var m = 上下文模型(map);
            if (m == null) { why = _ctxNote; return res; }
            // FromJ means the model was built from the script, so there is no editor tree to show.
            if (m.Wtg == null || m.Wtg.FromJ) { why = "地图里没有 war3map.wtg"; return res; }
            string name = 触发器名(f);
            var t = m.Wtg.Triggers.Find(x => x.Name == name);
            if (t == null) { why = name.Length > 0 ? "编辑器里没有触发器「" + name + "」" : "这条结论没定位到编辑器触发器"; return res; }
            // Evidence, the translated evidence and the GUI text are searched together when
            // marking nodes.
            string ev = f.Evidence + "\n" + f.EvidenceCn + "\n" + f.GuiText;
            foreach (var l in t.Roots)
            {
                if (l.Items.Count == 0) continue;
                res.Add(new 原文行 { 文 = l.Label, 分组 = true });
                foreach (var e in l.Items) 原文(res, e, 0, ev, m);
            }
            return res;
        }

        /// <summary>
        /// Adds e at depth. Each non-empty child list adds its label at depth+1 and its items,
        /// recursively, at depth+2. A node is flagged when its Name, or a Title longer than one
        /// character, appears in ev; IfThenElseMultiple nodes are never flagged.
        /// </summary>
        private static void 原文(List<原文行> res, WtgEca e, int depth, string ev, Model m)
        {
            string text = WtgLoader.EcaTextKkwe(e, m);
            bool hit = ev.IndexOf(e.Name, StringComparison.Ordinal) >= 0 || (e.Title.Length > 1 && ev.IndexOf(e.Title, StringComparison.Ordinal) >= 0);
            res.Add(new 原文行 { 文 = text, 深 = depth, 问题 = hit && e.Name != "IfThenElseMultiple" });
            foreach (var c in e.Children)
            {
                if (c.Items.Count == 0) continue;
                res.Add(new 原文行 { 文 = c.Label + "：", 深 = depth + 1 });
                foreach (var k in c.Items) 原文(res, k, depth + 2, ev, m);
            }
        }

        /// <summary>
        /// A null line is treated as empty and never matches.
        /// </summary>
        public static bool 是YDWE注入行(string jassLine) { return YdweRx.IsMatch(jassLine ?? ""); }

        // 「平台 UI 回调重入」卡里逐行列出的 触发器（或回调）名
        public static List<string> 回调名(Finding f)
        {
            var r = new List<string>();
            // Each callback name is kept once, in order of first appearance.
            foreach (Match x in CbRowRx.Matches(f.Evidence ?? "")) if (!r.Contains(x.Groups[1].Value)) r.Add(x.Groups[1].Value);
            return r;
        }

        // 「无视条件」派发卡里列出的目标，能还原成编辑器触发器名的就用编辑器名
        public static List<string> 派发目标(Finding f, Model m)
        {
            var r = new List<string>();
            foreach (Match x in DispatchRowRx.Matches(f.Evidence ?? ""))
            {
                // Resolution order: JToGui.TriggerByKey, then the name of the bridge section for
                // gg_trg_ plus the key, then the raw key. An unmatched section's empty name falls
                // through to the key.
                string k = x.Groups[1].Value.Trim();
                string nm = m != null ? JToGui.TriggerByKey(m, k) : "";
                if (nm.Length == 0 && m != null && m.Bridge != null)
                {
                    var s = m.Bridge.OfVar("gg_trg_" + k);
                    if (s != null) nm = s.Name;
                }
                if (nm.Length == 0) nm = k;
                if (!r.Contains(nm)) r.Add(nm);
            }
            return r;
        }

        private static Optimizer.Fixer 修复器(string id)
        {
            return Optimizer.Registry().Find(x => x.Id == id);
        }

        /// <summary>
        /// Returns false with a log when the fixer is unknown or its script is missing. The
        /// arguments are -X utf8, the script, the fixer's Args, extraArgs (which end in a space)
        /// and the quoted working copy. It runs in the script's directory, and exit code 0 means
        /// success.
        /// </summary>
        private static bool 跑(Optimizer.Fixer x, string extraArgs, string map, out string log)
        {
            if (x == null) { log = "没有这个修复器"; return false; }
            if (!x.ToolOk) { log = "工具不在：" + x.Tool; return false; }
            // Reuses the existing copy, so this fix applies on top of earlier ones.
            string ws = 工作副本(map, false);
            string args = "-X utf8 \"" + x.Tool + "\" " + (x.Args.Length > 0 ? x.Args + " " : "") + extraArgs + "\"" + ws + "\"";
            string outp;
            int rc = Optimizer.RunProc(Optimizer.FindPython(), args, Path.GetDirectoryName(x.Tool) ?? Optimizer.ExeDir, out outp);
            log = "[" + x.Id + "] " + Path.GetFileName(ws) + "\n" + outp.TrimEnd() + (rc == 0 ? "" : "\n工具退出码 " + rc);
            return rc == 0;
        }

        // 只改这一条：条件重排只动这个触发器；UI 回调只动命中的回调；派发只动指向 target 的派发点
        public static bool 修复一条(Finding f, string map, out string log, string target)
        {
            if (标题含(f, "条件顺序逆序")) return 跑(修复器("reorder_conditions"), "--trigger \"" + 触发器名(f) + "\" ", map, out log);
            if (标题含(f, "平台 UI 回调重入")) return 跑(修复器("guard_acd"), "--callbacks \"" + string.Join(",", 回调名(f).ToArray()) + "\" ", map, out log);
            // target selects which dispatch points are changed; the finding itself is only used to
            // choose the fixer.
            if (是派发(f)) return 跑(修复器("flip_dispatch_lock"), "--target \"" + target + "\" ", map, out log);
            log = "这一条不做单条优化：" + 单条可行性(f);
            return false;
        }

        public static bool 跑修复器(string fixerId, string map, out string log)
        {
            return 跑(修复器(fixerId), "", map, out log);
        }

        public static List<依赖项> 环境检查()
        {
            var r = new List<依赖项>();
            string py = Optimizer.FindPython(), outp;
            // Python counts as ready only when --version exits 0, and its output goes into 位置.
            bool pyOk = Optimizer.RunProc(py, "--version", Optimizer.ExeDir.Length > 0 ? Optimizer.ExeDir : ".", out outp) == 0;
            r.Add(new 依赖项
            {
                名称 = "Python 3", 就绪 = pyOk, 用途 = "跑所有修复工具（改 war3map.wtg / war3map.j）",
                位置 = py + (pyOk ? "（" + outp.Trim() + "）" : "（启动不了）"),
                怎么装 = "装 Python 3.8 以上，并让 python.exe 在 PATH 里。\\n装好后点「重新检查」。",
                下载页 = "https://www.python.org/downloads/",
            });
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var x in Optimizer.Registry())
            {
                // Several registry entries can name the same script; only the first adds a row.
                if (!seen.Add(x.Tool)) continue;
                r.Add(new 依赖项
                {
                    名称 = Path.GetFileName(x.Tool), 就绪 = x.ToolOk, 用途 = x.Name, 位置 = x.Tool,
                    怎么装 = "把修复工具放到 exe 上一级目录的 " + Path.GetFileName(Path.GetDirectoryName(x.Tool)) + "\\ 下（与检查器一起分发）。",
                });
            }
            return r;
        }

        public static bool 是地图包(string path) { return Optimizer.IsMapPack(path); }
    }
}
