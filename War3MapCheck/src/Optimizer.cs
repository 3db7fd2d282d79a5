/*
 * Turns analysis findings into external Python fixer tools, runs a chosen tool on a copy of the
 * map, and compares the findings from before and after the fix. Handle dispatches the web
 * operations: prescribe renders the registry table with hit counts taken from the baseline, take
 * copies the target into a timestamped workspace and runs the tool, and recheck verifies the last
 * fixed copy again. Analyze gets findings by running this same executable as a child process and
 * parsing its JSON export. Target, the baseline and the workspace root are static state shared by
 * every operation. EnsureBase must run before Verify, because Verify reads the baseline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    // 优化入口（21.x）
    //   「开药方」= 把检出的每一条结论，按标题对号翻成「修它的工具」（注册表 Fixers）；
    //   「拿药」  = 复制一份地图到「优化工作区」，在副本上跑工具（原图纹丝不动）；
    //   「验收」  = 对副本再跑一次 Analyze，按「类别·严重度·标题」对比，列出 消失 / 变化 / 新增。
    internal static class Optimizer
    {
        // ---------- 落盘目录（没拿到就退回 %TEMP%） ----------
        public static string Target = "";     // 主地图路径
        /// <summary>
        /// Used to find this program's own executable. Its parent directory is the root under which
        /// every fixer tool path is built.
        /// </summary>
        public static string ExeDir = "";
        /// <summary>
        /// Preferred parent of the workspace. When it is empty, ExeDir is used, and when that is
        /// also empty, the temp folder is used.
        /// </summary>
        public static string OutDir = "";
        /// <summary>
        /// Map path the baseline belongs to. EnsureBase recomputes the baseline whenever this
        /// differs from Target.
        /// </summary>
        static string _basePath = "";
        /// <summary>
        /// Findings from before any fix. This is null until SetBase or EnsureBase fills it.
        /// </summary>
        static List<Finding> _base;
        /// <summary>
        /// Workspace root. It stays empty until the first WsRoot call and is then fixed, so every
        /// copy and every recheck in the process shares one timestamped folder.
        /// </summary>
        static string _ws = "";

        /// <summary>
        /// Returns an empty list when the path is empty or missing, or when the child run writes no
        /// export; otherwise there is one Finding per exported entry.
        /// </summary>
        public static List<Finding> Analyze(string path)
        {
            var all = new List<Finding>();
            if (path.Length == 0 || !File.Exists(path)) return all;
            // 独立子进程跑复检
            string wd = Path.Combine(WsRoot(), "复检"); Directory.CreateDirectory(wd);
            string exp = Path.Combine(wd, "导出.json");
            // Removing a stale export makes the existence check below reflect only this run. A
            // failed delete is ignored.
            try { if (File.Exists(exp)) File.Delete(exp); } catch { }
            // The exit code is not consulted. Success is judged only by whether the export file
            // appears.
            string log; int rc = RunProc(ExeSelf(), "--noopen --nopause --no-update --out " + Quote(Path.Combine(wd, "报告"))
                + " --导出json " + Quote(exp) + " " + Quote(path), wd, out log);
            if (!File.Exists(exp)) return all;
            string js = File.ReadAllText(exp, Encoding.UTF8);
            // 只取 findings 数组那一段（exempted 在它之后），逐条解析 {...}
            int a = js.IndexOf("\"findings\": [", System.StringComparison.Ordinal);
            if (a < 0) a = 0;
            int e = js.IndexOf("\"exempted\":", a, System.StringComparison.Ordinal);
            // Cutting before "exempted" keeps exempted entries out of the result. When that key is
            // not found after the start, the rest of the text is taken.
            string arr = e > a ? js.Substring(a, e - a) : js.Substring(a);
            // 逐条切：按「换行 + 缩进 + {」分段，含 "idx" 的才是一条
            List<string> chunks = new List<string>();
            // Depends on the exporter's layout, where each entry starts on a new line with four
            // spaces and "{ ". Segments without "idx", such as the array header, are dropped.
            foreach (string seg in arr.Split(new string[] { "\n    { " }, StringSplitOptions.None))
                if (seg.IndexOf("\"idx\"", System.StringComparison.Ordinal) >= 0) chunks.Add(seg);
            foreach (string ch in chunks)
            {
                var f = new Finding();
                f.Category = JsField(ch, "category");
                f.Severity = JsField(ch, "severity");
                f.Kind = JsField(ch, "kind");
                f.Title = JsField(ch, "title");
                f.Evidence = JsField(ch, "evidence");
                f.EvidenceCn = JsField(ch, "evidenceCn");
                f.Advice = JsField(ch, "advice");
                f.TriggerKey = JsField(ch, "triggerKey");
                f.FuncName = JsField(ch, "func");
                f.GuiText = JsField(ch, "gui");
                // True only for the exact text "autoLoc": true with one space after the colon.
                f.AutoLoc = ch.IndexOf("\"autoLoc\": true", System.StringComparison.Ordinal) >= 0;
                var lm = Regex.Match(ch, "\"line\":\\s*(\\d+)"); int ln;
                if (lm.Success && int.TryParse(lm.Groups[1].Value, out ln)) f.Line = ln;
                // Reads every sites array in the chunk and keeps only positive integers, once
                // each; for example, [3, 0, 3, 7] yields 3 and 7.
                foreach (Match sm in Regex.Matches(ch, "\"sites\": \\[([^\\]]*)\\]"))
                    foreach (string t in sm.Groups[1].Value.Split(',')) { int v;
                        if (int.TryParse(t.Trim(), out v) && v > 0 && !f.Sites.Contains(v)) f.Sites.Add(v); }
                // The single trigger value goes first, then triggerRefs entries are merged in
                // without duplicates.
                string tr = JsField(ch, "trigger");
                if (tr.Length > 0) f.TriggerRefs.Add(tr);
                foreach (string r in JsList(ch, "triggerRefs")) if (!f.TriggerRefs.Contains(r)) f.TriggerRefs.Add(r);
                all.Add(f);
            }
            return all;
        }
        /// <summary>
        /// The pattern requires a closing quote right after the key, so "trigger" does not match
        /// "triggerKey" or "triggerRefs". Only the first occurrence is read, and a missing or
        /// non-string value gives "".
        /// </summary>
        static string JsField(string chunk, string key)
        {
            var m = Regex.Match(chunk, "\"" + key + "\": \"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Un(m.Groups[1].Value) : "";
        }
        static List<string> JsList(string chunk, string key)
        {
            var list = new List<string>();
            // The array text runs up to the first ] after the key; each quoted item inside it is
            // unescaped and added in order.
            var m = Regex.Match(chunk, "\"" + key + "\": \\[([^\\]]*)\\]");
            if (!m.Success) return list;
            foreach (Match x in Regex.Matches(m.Groups[1].Value, "\"((?:[^\"\\\\]|\\\\.)*)\"")) list.Add(Un(x.Groups[1].Value));
            return list;
        }
        /// <summary>
        /// Only three escapes are undone: \n, \" and \\, in one pass, so an escaped backslash
        /// before an n stays a backslash and an n. Any other escape stays in the text as written.
        /// </summary>
        static string Un(string s) { return Regex.Replace(s, "\\\\([n\"\\\\])", x => x.Groups[1].Value == "n" ? "\n" : x.Groups[1].Value); }
        // 先认 exe 旁边的本程序，再退回当前入口程序集
        public static string ExeSelf()
        {
            try
            {
                // AssemblyTag is empty, so this looks for the plain file name first.
                string beside = Path.Combine(ExeDir, "War3Map检查器" + AssemblyTag() + ".exe");
                if (File.Exists(beside)) return beside;
                // The first match whose name lacks the 旧版 marker wins; the order of the files
                // returned is up to the file system.
                foreach (string p in Directory.GetFiles(ExeDir, "War3Map检查器*.exe"))
                    if (p.IndexOf("旧版", System.StringComparison.Ordinal) < 0) return p;  // 带「旧版」的副本不认
            }
            catch { }
            // Reached when nothing is found beside the exe or when the directory lookup throws,
            // for example because ExeDir is empty.
            return Assembly.GetEntryAssembly()?.Location ?? "War3Map检查器.exe";
        }
        static string AssemblyTag() { return ""; }

        // ---------- 修复器注册表（这是「优化」的内核，不是菜单项） ----------
        static List<Fixer> _reg;
        /// <summary>
        /// Built once and cached. ToolOk is probed only at build time, so a tool that appears later
        /// is not seen until the process restarts.
        /// </summary>
        public static List<Fixer> Registry()
        {
            if (_reg != null) return _reg;
            string root = Path.GetFullPath(Path.Combine(ExeDir, ".."));  // exe 目录的上一级
            var L = new List<Fixer>();
            // This entry and the next run the same script on the same titles, so a finding counts
            // as a hit for both; the next entry only adds an extra argument.
            L.Add(new Fixer { Id = "guard_acd", Name = "保护补丁 ACD（防异步掉线）", Status = "ready",
                Tool = Path.Combine(root, "wtg触发器优化", "保护补丁", "apply_guard.py"),
                Match = new string[] { "平台 UI 回调重入", "跨派发/等待持有句柄" },
                Desc = "把作者手打的 ACD 保护补丁按当前包重新对齐（写回 wtg+j）。",
                Expect = "复检时异步类结论持平或下降。" });
            L.Add(new Fixer { Id = "guard_acdl", Name = "保护补丁 ACDL（＝ACD ＋ Location 清槽）", Status = "ready",
                Tool = Path.Combine(root, "wtg触发器优化", "保护补丁", "apply_guard.py"),
                Args = "--槽含Location",
                Match = new string[] { "平台 UI 回调重入", "跨派发/等待持有句柄" },
                Desc = "＝ACD 全部，再补 Location（坐标点）清槽：RemoveLocation(LoadLocationHandle…)→判空→清槽→销毁（1.09 实测 420 处，含 12 类共 1389 处 + 13 helper）。⚠ Location 有可见副作用：原先靠内存残留坐标工作的地方会变 null（GetLocationZ 读 0.00、相机可能甩原点）⇒ 打完必须单独测一轮：相机不乱甩、单位贴地/高度正常。站长自助入口：拖 .w3x 到 保护补丁\\重打保护补丁_含Location.cmd。",
                Expect = "复检里句柄槽/坐标点类应回落；产物 .j 里 ZMS_SlotL 出现数 = 实际补的 Location 处数。" });
            // Match entries are substrings, compared case-insensitively anywhere in a finding's
            // title.
            L.Add(new Fixer { Id = "reorder_conditions", Name = "条件顺序重排（便宜/选择性强的条件挪到前面）", Status = "ready",
                Tool = Path.Combine(root, "wtg触发器优化", "reorder_conditions_map.py"),
                Match = new string[] { "条件顺序逆序" },
                Desc = "同一 If 里「贵条件排在便宜条件之前」的重排；整块字节置换、长度不变、行为等价；只换 wtg + 镜像改 J。",
                Expect = "复检时「条件顺序逆序」类结论明显回落（高危/中危不变）。" });
            L.Add(new Fixer { Id = "fix_leaks", Name = "创建未销毁 → 补销毁（Location / 单位组 / 特效 …）", Status = "ready",
                Tool = Path.Combine(root, "wtg触发器优化", "修复创建未销毁.py"),
                // 只补「容器类句柄」：Location / 单位组 / 玩家组 / 区域 —— 删了也不改变画面或节奏。
                // 特效 / 闪电 / 计时器 / 飘字 / 触发器 / 物品不在此列。
                Match = new string[] { "Location 点 未销毁", "单位组 Group 未销毁", "玩家组 Force 未销毁", "区域 Region 未销毁" },
                Desc = "把「创建了句柄却没销毁」的地方就地补上（改包内 war3map.j —— 游戏实际跑的那份）："
                    + "① 内联创建（如 SetUnitPositionLoc(u, Location(0,0))）→ 先存进函数头 local，用完整行立刻销毁；"
                    + "② 已经存进 YDWE 槽却没销毁的 → 在同一页的清表行之前「取出 → 判空 → 销毁 → 清槽」。"
                    + "改完先过 pjass，语法不过就不写回。"
                    + "⚠ 只做 Location / 单位组 / 玩家组 / 区域这四种「纯句柄容器」；特效 / 闪电 / 计时器 / 飘字 / 触发器 / 物品一律不动 —— "
                    + "删了会直接改画面或节奏，时机静态判不出来。函数里有派发、或句柄值被搬到别的页的，也一律跳过不猜。",
                Expect = "复检时这四类「…未销毁」结论消失、新增 0 类。" });
            L.Add(new Fixer { Id = "fix_coord", Name = "坐标夹范围（改坐标没做边界修正）", Status = "ready",
                Tool = Path.Combine(root, "坐标越界检查", "补坐标修正_包.py"),
                Match = new string[] { "坐标未夹范围" },
                Desc = "WC3 的 SetUnitX / SetUnitY 是原样写入、不夹范围；坐标被算到地图外后，引擎按坐标查格子表就越界 -> 直接崩（实测崩点 Game.dll+0x1BFEB1，负索引 -202 格）。本工具给每处「值参数是局部变量」的 SetUnitX/Y前面补一条「修正X/Y坐标」（编译成 YDWECoordinateX/Y）；值若是常量（界内）或表达式（要加临时变量）会跳过并列出来。⚠ 它改的是 war3map.wtg（编辑器数据）—— 补完必须在 KKWE 里打开并保存一次，游戏用的 war3map.j 才会重生成。",
                Expect = "复检时「坐标未夹范围」条数明显回落（跳过的几处会在工具输出里逐条列出）。" });
            L.Add(new Fixer { Id = "dangling_var", Name = "悬空读改名（读了一个从没写过的变量）", Status = "review",
                Tool = Path.Combine(root, "wtg触发器优化", "悬空读核对.py"),
                Match = new string[] { "悬空读", "从未写入的局部变量" },
                Desc = "默认只出《悬空读候选清单》（把槽键翻成变量名 + 同触发器里写过的变量），人工定改法后再按映射执行。",
                Expect = "只出清单时地图不变（复检计数应完全不变）。" });
            L.Add(new Fixer { Id = "flip_dispatch_lock", Name = "无视条件 → 检查条件（按条核）", Status = "review",
                Tool = Path.Combine(root, "wtg触发器优化", "flip_dispatch_lock.py"),
                Match = new string[] { "「无视条件」派发绕过了目标的重入锁" },
                Desc = "把「无视条件派发」改回「检查条件」会让带 `IsTriggerEnabled` 的锁真生效 —— 必须逐条核，别批量。",
                Expect = "只对确认的目标生效；改动面见报告。" });
            // --- 以下一条只是登记位：工具还没到能一键替人改的地步 ---
            L.Add(new Fixer { Id = "neuter_font_timers", Name = "飘字/文字类结论（还没接工具）", Status = "todo",
                Tool = Path.Combine(root, "wtg触发器优化", "neuter_font_timers.py"),
                Match = new string[0],
                Desc = "「改变文字内容」这类证据还没稳定映射到工具的定位方式；先当登记位。",
                Expect = "命中 0 类，不会动图。" });
            // Tool 路径在别机上可能根本不存在 —— 建表时摸一次盘。
            foreach (Fixer f in L) f.ToolOk = File.Exists(f.Tool);
            // From here on, every caller sees this same list instance.
            _reg = L; return L;
        }

        // ========== 工序一：开药方（纯读取，不见副本） ==========
        public static WebResult Handle(Dictionary<string, string> f)
        {
            // A missing op becomes "" and falls through to the unknown-operation failure. Any
            // exception from an operation is turned into a failure result carrying its message.
            string op = Get(f, "op");
            try
            {
                if (op == "opt_prescribe") return WebUi.OkWith("处方已生成", PrescribeHtml());
                if (op == "opt_take") return Take(Get(f, "fixer"));
                // A recheck targets the last successfully fixed copy of this map. Before any fix
                // has succeeded on it, it targets the original map.
                string made;
                if (op == "opt_recheck") return Recheck(_lastMade.TryGetValue(Target, out made) ? made : Target);
                if (op == "opt_open") return OpenWs();
                if (op == "opt_window")
                {
                    // Opens the optimizer window for the current Target without waiting for it.
                    优化工具入口.后台打开(Target);
                    return WebUi.OkWith("已打开「地图触发器优化器」窗口（可能在任务栏里，找一下）", "");
                }
                return WebUi.Fail("不认识的优化器操作：" + op);
            }
            catch (Exception ex)
            {
                return WebUi.Fail("优化器出错：" + ex.Message);
            }
        }
        static string Get(Dictionary<string, string> f, string k)
        {
            string v;
            return f.TryGetValue(k, out v) ? v : "";
        }

        // 是不是「.w3x/.w3m/.w3n」地图包。
        public static bool IsMapPack(string p)
        {
            // Compares in lower case, so "A.W3X" is accepted and "war3map.j" is not.
            if (string.IsNullOrEmpty(p)) return false;
            string l = p.ToLowerInvariant();
            return l.EndsWith(".w3x") || l.EndsWith(".w3m") || l.EndsWith(".w3n");
        }
        // live=这表格是不是本次跑的（离线 html 的表交互不了，只能给说明）。
        // hiddenCount：已在豁免档案里的条数，只算进总数，不参与修图。
        public static string PrescribeHtml(List<Finding> baseList, bool live, int hiddenCount = 0)
        {
            List<Finding> basef;
            // A supplied list is used as is; otherwise the cached baseline is used, which may
            // first cost a full child analysis.
            if (baseList != null) basef = baseList;
            else { EnsureBase(); basef = _base ?? new List<Finding>(); }
            // Buttons that act on the map appear only when a local service is running and the
            // input is a map pack.
            bool canOpt = live && IsMapPack(Target);
            var sb = new StringBuilder();
            sb.Append("<div class=\"opt-head\">");
            sb.Append("<p class=\"opt-note\">本次检出 <b>" + (basef.Count + hiddenCount) + "</b> 条结论"
                + (hiddenCount > 0 ? "（其中 <b>" + hiddenCount + "</b> 条已在豁免档案里，不参与修图）" : "")
                + " → 下面按「修复器」归类。");
            if (live) sb.Append("拿药一律作用在<b>副本</b>上（工作区：<code>" + WebUi.Esc(WorkspaceHint())
                + "\\<时间戳>\\</code>），原图不动。");
            else sb.Append("本报告是<b>离线</b>生成的（没有本地服务）：表里的项看得见，要拿药请用预设方式重跑一次"
                + "（双击 exe / 拖地图，别加 <code>--noopen</code>）。");
            // 拿药输入门：工具只认地图包
            if (live && !IsMapPack(Target))
                sb.Append("<br>⚠ 本次输入是 <code>" + WebUi.Esc(Path.GetFileName(Target)) + "</code>（不是地图包）——"
                    + "<b>拿药需要 .w3x 地图包</b>，请把地图拖进来重跑一次。");
            sb.Append("</p>");
            sb.Append("<table class=\"opt-tab\"><tr><th>修复器</th><th>状态</th><th>命中</th><th>说明</th><th>操作</th></tr>");
            foreach (Fixer x in Registry())
            {
                // A missing tool overrides the status. For example, a ready fixer whose script is
                // absent shows 工具缺 and falls through to the dash with no button.
                string cls = x.ToolOk ? x.Status : "工具缺";
                string txt = cls == "ready" ? "可一键" : cls == "review" ? "须逐条核" : cls == "todo" ? "未实现" : cls;
                sb.Append("<tr><td><b>" + WebUi.Esc(x.Name) + "</b><br><span class=\"opt-id\">" + WebUi.Esc(x.Id) + "</span></td>");
                sb.Append("<td class=\"opt-st-" + cls + "\">" + WebUi.Esc(txt) + "</td>");
                // Counts individual findings, not distinct titles: five findings with the same
                // title count as 5.
                sb.Append("<td>" + Hits(x, basef) + " 类</td>");
                sb.Append("<td>" + WebUi.Esc(x.Desc) + "<br><span class=\"opt-note\">"
                    + "复检预期：" + WebUi.Esc(x.Expect) + "</span></td>");
                sb.Append("<td>");
                if (!live) sb.Append("<span class=\"opt-note\">离线</span>");
                else if (!canOpt) sb.Append("<span class=\"opt-note\">需地图包</span>");
                else if (cls == "ready") sb.Append("<button onclick=\"optGo('opt_take','" + x.Id + "')\">拿药</button>");
                else if (cls == "review") sb.Append("<button onclick=\"optGo('opt_take','" + x.Id + "')\">先出清单</button>");
                else sb.Append("—");
                sb.Append("</td></tr>");
            }
            sb.Append("</table>");
            if (canOpt)
            {
                // 页内打开优化器窗口（不依赖 HTTP/浏览器）
                sb.Append("<p><button onclick=\"optGo('opt_window','')\">打开优化工具窗口（单条 / 整图）</button>");
                sb.Append("\u3000<button onclick=\"optGo('opt_recheck','')\">复检（重跑一次）</button>");
                sb.Append("\u3000<button onclick=\"optGo('opt_open','')\">打开工作区</button></p>");
            }
            else sb.Append("<p class=\"opt-note\">拿药/复检需要本地服务（页面开着的时候工具也开着）——离线 html 里只能看，不能点。</p>");
            sb.Append("</div>");
            return sb.ToString();
        }
        public static string PrescribeHtml() { return PrescribeHtml(null, true, 0); }

        // 收下「本次检出」表格：Shell 在完成页生成 html 之前调一次，工序二拿药前再自己兜底一遍
        public static void SetBase(List<Finding> findings, string path)
        {
            // A null list is ignored and the previous baseline stays in place.
            if (findings == null) return;
            _base = findings; _basePath = path;
        }

        // fixer 的标题子串是否命中某条结论
        public static bool MatchTitle(Fixer x, Finding q)
        {
            // A null title is treated as "", and the first matching substring ends the search.
            string t = q.Title ?? "";
            foreach (string m in x.Match)
                if (t.IndexOf(m, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
        public static int Hits(Fixer x, List<Finding> f)
        {
            int n = 0;
            foreach (Finding q in f) if (MatchTitle(x, q)) n++;
            return n;
        }
        static void EnsureBase()
        {
            // The baseline is reused only while it belongs to the current Target; otherwise the
            // child analysis runs again.
            if (_base != null && _basePath == Target) return;
            _base = Analyze(Target);
            _basePath = Target;
        }

        // 工作区落盘根（OutDir 没拿到就退回临时目录）
        public static string WorkspaceHint()
        {
            // Gives the same root as WsRoot but without the timestamp folder and without creating
            // anything on disk.
            string d = OutDir.Length > 0 ? OutDir : ExeDir;
            if (d.Length == 0) d = Path.Combine(Path.GetTempPath(), "War3MapChecker");
            return Path.Combine(d, "优化工作区");
        }

        // 工作区根：第一次调用时才建
        static string WsRoot()
        {
            if (_ws.Length == 0)
            {
                string d = OutDir.Length > 0 ? OutDir : ExeDir;
                if (d.Length == 0) d = Path.Combine(Path.GetTempPath(), "War3MapChecker");
                // The timestamp has one-second resolution and is taken once for the whole process.
                _ws = Path.Combine(d, "优化工作区", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                Directory.CreateDirectory(Path.Combine(_ws, "已拿药"));
            }
            return _ws;
        }

        public static List<Finding> Baseline() { EnsureBase(); return _base ?? new List<Finding>(); }
        public static string Workspace { get { return WsRoot(); } }

        // ---------- 工序二：拿药（改副本） ----------
        static readonly Dictionary<string, string> _lastMade = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly Dictionary<string, string> _copies = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Checks in order: the fixer exists, its tool is present, a target is set, and the target
        /// is a map pack. Only then does anything touch the disk.
        /// </summary>
        static WebResult Take(string fixerId)
        {
            Fixer x = null;
            foreach (Fixer y in Registry()) if (y.Id == fixerId) x = y;
            if (x == null) return WebUi.Fail("没有这个修复器：" + fixerId);
            if (!x.ToolOk) return WebUi.Fail("工具不在：" + x.Tool);
            if (Target.Length == 0) return WebUi.Fail("没有目标地图。");
            // 拿药需要「地图包」（.w3x/.w3m/.w3n）
            if (!IsMapPack(Target))
                return WebUi.Fail("拿药需要一个 .w3x 地图包（本次输入是 " + Path.GetFileName(Target)
                    + "）——把地图拖进来重跑一次再拿药。");
            // Verify compares against _base, so the baseline must exist before the tool changes
            // the copy.
            EnsureBase();   // 拿药必须带「改之前」的表格
            string ws = WsRoot(); Directory.CreateDirectory(Path.Combine(ws, "已拿药"));
            string dst;
            // Each Target keeps one copy path for the session. If two maps are both named a.w3x,
            // the first goes to 已拿药\a.w3x and the second to 已拿药\2\a.w3x.
            if (!_copies.TryGetValue(Target, out dst))
            {
                dst = Path.Combine(Path.Combine(ws, "已拿药"), Path.GetFileName(Target));
                // Another map of the same file name keeps its own copy: this one goes into a
                // numbered folder.
                for (int n = 2; _copies.ContainsValue(dst); n++) dst = Path.Combine(ws, "已拿药", n.ToString(), Path.GetFileName(Target));
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                _copies[Target] = dst;
            }

            var sb = new StringBuilder();
            sb.Append("<div class=\"opt-head\"><p class=\"opt-note\">修复器 <b>" + WebUi.Esc(x.Name) + "</b>（" + WebUi.Esc(x.Id) + "）</p>");
            // An existing copy is reused rather than replaced. Fixes run on one map in the same
            // session therefore build up on one file.
            if (!File.Exists(dst))
            {
                long sz = new FileInfo(Target).Length;
                // Integer division rounds down, so a 5,000,000-byte map shows as 4 MB.
                sb.Append("<p>① 复制副本：" + WebUi.Esc(dst) + "（" + (sz / 1048576) + " MB）…</p>");
                File.Copy(Target, dst, true);
            }
            else sb.Append("<p>① 副本已存在：" + WebUi.Esc(dst) + "</p>");

            string py = FindPython();
            // Any fixer arguments go before the quoted copy path, which is always the last
            // argument.
            string extra = (x.Args.Length > 0 ? x.Args + " " : "") + Quote(dst);
            sb.Append("<p>② 跑工具：" + WebUi.Esc(Path.GetFileName(py) + " " + Path.GetFileName(x.Tool) + " " + (x.Args.Length > 0 ? x.Args + " " : "") + Path.GetFileName(dst)) + " …</p>");
            string log;
            // Runs Python in UTF-8 mode with the tool's own directory as the working directory,
            // falling back to ExeDir when that directory cannot be determined.
            int rc = RunProc(py, "-X utf8 " + Quote(x.Tool) + " " + extra, Path.GetDirectoryName(x.Tool) ?? ExeDir, out log);
            // Only the last 4000 characters of the log are shown.
            sb.Append("<pre class=\"opt-log\">" + WebUi.Esc(Trim(log, 4000)) + "</pre>");
            if (rc != 0)
            {
                sb.Append("<p class=\"opt-bad\">工具退出码 " + rc + " —— 没往下走（副本可能已改动，原图没动）。</p></div>");
                return WebUi.FailWith("拿药失败（退出码 " + rc + "）", sb.ToString());
            }
            // Recorded only when the tool exits with 0, so a failed run leaves recheck pointing at
            // the previous successful copy, or at the original map.
            _lastMade[Target] = dst;
            sb.Append(Verify(dst));
            return WebUi.OkWith("拿药完成，已复检", sb.ToString());
        }

        // 复检当前副本（可在本会话累积跑很多药）
        static WebResult Recheck(string path)
        {
            // EnsureBase runs before Verify here as well, since Verify reads _base.
            if (path.Length == 0 || !File.Exists(path)) return WebUi.Fail("没有可复检的副本。");
            EnsureBase();
            var sb = new StringBuilder();
            sb.Append("<div class=\"opt-head\"><p class=\"opt-note\">复检：" + WebUi.Esc(path) + "</p>");
            sb.Append(Verify(path));
            return WebUi.OkWith("复检完成", sb.ToString());
        }

        static WebResult OpenWs()
        {
            string d = WsRoot();
            // A failure to launch the file browser is ignored, and success is reported either way.
            try { Process.Start("explorer.exe", "\"" + d + "\""); } catch { }
            return WebUi.Ok("已打开：" + d);
        }

        // ---------- 工序三：验收（对比改前改后） ----------
        static string Verify(string path)
        {
            var sb = new StringBuilder();
            var after = Analyze(path);
            // The totals include every finding, but the comparison below skips the cumulative
            // hotspot entries.
            sb.Append("<p>③ 复检：" + after.Count + " 条结论（改前 " + _base.Count + " 条）</p>");

            // 按 类别·严重度·标题 归类对比
            var b = Sig(_base);
            var a = Sig(after);
            // The keys are the union of both sides, sorted, so every row appears in a stable
            // order.
            var keys = new List<string>(b.Keys);
            foreach (string k in a.Keys) if (!b.ContainsKey(k)) keys.Add(k);
            keys.Sort();
            int gone = 0, gain = 0, chg = 0;
            var rows = new StringBuilder();
            foreach (string k in keys)
            {
                int before = b.ContainsKey(k) ? b[k] : 0, now = a.ContainsKey(k) ? a[k] : 0;
                if (before == now) continue;
                // For example, 3 → 0 is 消失, 0 → 2 is 新增, 5 → 2 is 减少, and equal counts were
                // already skipped.
                string verdict = now == 0 ? "消失" : (before == 0 ? "新增" : (now < before ? "减少" : "增加"));
                if (now == 0) gone++; else if (before == 0) gain++; else chg++;
                rows.Append("<tr><td class=\"opt-" + (now == 0 ? "ok" : before == 0 ? "bad" : "mid") + "\">" + verdict + "</td><td>" + WebUi.Esc(k) + "</td><td>" + before + " → " + now + "</td></tr>");
            }
            sb.Append("<p>④ 验收：<b>消失 " + gone + " 类</b> ｜ 变化 " + chg + " 类 ｜ <b>新增 " + gain + " 类</b>（按「类别·严重度·标题」归类对比）</p>");
            if (gone + chg + gain == 0) sb.Append("<p class=\"opt-ok\">结论集合一字未变。</p>");
            else sb.Append("<table class=\"opt-tab\"><tr><th>类型</th><th>结论</th><th>条数</th></tr>" + rows + "</table>");

            // 验收写在副本旁边，换报告目录也不丢
            try
            {
                // Written next to the copy it describes and overwritten on every verification of
                // that copy.
                string rp = Path.Combine(Path.GetDirectoryName(path) ?? ".", "验收.txt");
                var t = new StringBuilder();
                t.AppendLine("复检对象：" + path);
                t.AppendLine("改前 " + _base.Count + " 条 / 改后 " + after.Count + " 条；消失 " + gone + " 类、变化 " + chg + " 类、新增 " + gain + " 类");
                t.AppendLine("");
                // Row tags become line breaks while the cell tags stay in the text.
                t.AppendLine(rows.ToString().Replace("<tr>", "").Replace("</tr>", "\n").Replace("<td", "  <td"));
                File.WriteAllText(rp, t.ToString(), Encoding.UTF8);
                sb.Append("<p class=\"opt-note\">验收记录：" + WebUi.Esc(rp) + "</p>");
            }
            catch { }
            sb.Append("</div>");
            return sb.ToString();
        }

        static Dictionary<string, int> Sig(List<Finding> f)
        {
            var d = new Dictionary<string, int>();
            foreach (Finding q in f)
            {
                // Titles starting with 累积热点榜 are left out of the comparison.
                if ((q.Title ?? "").StartsWith("累积热点榜", System.StringComparison.Ordinal)) continue;
                // Findings that share category, severity and title collapse into one key whose
                // value is their count.
                string k = q.Category + "·" + q.Severity + "·" + q.Title;
                d[k] = (d.ContainsKey(k) ? d[k] : 0) + 1;
            }
            return d;
        }

        /// <summary>
        /// Keeps the tail of the text, where a tool's final output and errors usually end up.
        /// </summary>
        static string Trim(string s, int n) { return s.Length <= n ? s : s.Substring(s.Length - n); }
        /// <summary>
        /// Wrapping in double quotes keeps a path with spaces as a single argument.
        /// </summary>
        static string Quote(string s) { return "\"" + s + "\""; }

        // 工具都是 Python：优先 D:\DevTools 下的 Python313，退而求 PATH
        public static string FindPython()
        {
            string[] hint = new string[] { @"D:\DevTools\Python313\python.exe", @"D:\DevTools\Python313\python3.exe", "python.exe", "python3.exe" };
            // The full paths are used only when they exist on disk. Bare names contain no
            // backslash, so they are returned as is and resolved through the process search path.
            foreach (string p in hint) if (p.IndexOf('\\') < 0 || File.Exists(p)) return p;
            return "python";
        }

        // 起子进程，收 stdout+stderr；CreateNoWindow：不弹黑窗
        internal static int RunProc(string file, string args, string cwd, out string log)
        {
            // Returns the exit code; if the process fails to start or throws, it returns -1 and
            // puts the reason in the log.
            var psi = new ProcessStartInfo(file, args);
            psi.WorkingDirectory = cwd;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            psi.CreateNoWindow = true;
            var sb = new StringBuilder();
            try
            {
                using (Process p = Process.Start(psi))
                {
                    if (p == null) { log = "进程启动失败"; return -1; }
                    // Both streams go into one builder, interleaved in the order the lines arrive.
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) sb.AppendLine(e.Data); };
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) sb.AppendLine(e.Data); };
                    p.BeginOutputReadLine(); p.BeginErrorReadLine();
                    // A WaitForExit call without a timeout also waits for the asynchronous readers
                    // to finish, so the log is complete when it is read.
                    p.WaitForExit();
                    log = sb.ToString();
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                log = "跑工具出错：" + ex.Message + "\n" + (sb != null ? sb.ToString() : "");
                return -1;
            }
        }

        // ---------- 修复器 ----------
        public class Fixer
        {
            public string Id = "", Name = "", Status = "todo", Tool = "", Args = "", Needs = "map";
            public string[] Match = new string[0];
            public string Desc = "", Expect = "";
            /// <summary>
            /// Set by Registry when the list is built, from whether Tool exists on disk.
            /// </summary>
            public bool ToolOk;
        }
    }
}
