/*
 * Runs a static checker for map scripts that doubles as a translator and an optimizer launcher.
 * Main parses switches into static fields and then hands control to exactly one mode: update
 * check, a self test, JASS translation, clipboard monitor, CSV/HTML export, the optimizer window,
 * or the console check. The console check goes through RunMap for map packages and RunOne for
 * scripts. RunOne reads text with encoding detection, builds a Model, attaches trigger data,
 * object tables and the trigger bridge, runs the analyzers, applies the exemption profile and
 * writes an HTML report. With --web, RunOne registers a WebSession whose closures rebuild the
 * report from the same model after each exemption change. The self tests drive those closures over
 * HTTP and check that the profile file returns to its starting bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace War3MapCheck
{
    /// <summary>
    /// All state is held in static fields. Main, the self tests and the session closures created in
    /// RunOne share the exemption, output and web settings, so these must be set before RunOne
    /// runs.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Win32 imports used only by 试着藏控制台 to find the console window, read its title and hide
        /// it.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder s, int n);

        // 只有控制台标题就是本 exe（完整路径或 exe 文件名）时才把它藏起来，别的窗口不受影响
        private static void 试着藏控制台()
        {
            // Every step is wrapped so that a missing console, or a failing call, simply leaves
            // the window as it is.
            try
            {
                IntPtr h = GetConsoleWindow();
                if (h == IntPtr.Zero) return;
                var sb = new StringBuilder(512);
                // The title is read into a buffer of at most 512 characters, so a longer title is
                // cut off. The file-name test below can still match in that case.
                GetWindowText(h, sb, sb.Capacity);
                string t = sb.ToString();
                string exeP = Application.ExecutablePath;
                // An empty title never counts as ours. Otherwise either the full executable path
                // or just its file name, compared ignoring case, anywhere in the title is enough.
                bool mine = t.Length > 0 && (t.IndexOf(exeP, StringComparison.OrdinalIgnoreCase) >= 0
                    || t.IndexOf(Path.GetFileName(exeP), StringComparison.OrdinalIgnoreCase) >= 0);
                if (mine) ShowWindow(h, 0); // SW_HIDE
            }
            catch { }
        }

        /// <summary>
        /// Copied from Main's local noPause once parsing ends and read by Pause. The self tests
        /// force it to true so they never wait for a key.
        /// </summary>
        private static bool _noPause = false;
        /// <summary>
        /// Expected results for the bundled sample script in Qa: its line count, function and
        /// trigger counts, and how many findings land in each severity. Editing the sample or the
        /// analyzer rules means updating these together.
        /// </summary>
        private const int QA_LINES = 95;
        private const int QA_FUNCS = 11;
        private const int QA_TRIGGERS = 4;
        private const int QA_HI = 4;
        private const int QA_MID = 10;
        private const int QA_LOW = 2;
        private const int QA_INFO = 2;

        // 交互自测用的第二份脚本：一个全单位施法事件触发器（纯 ASCII）
        private const string SELF_B =
            "globals\n" +
            "    trigger gg_trg_SelfTestB = null\n" +
            "endglobals\n" +
            "\n" +
            "function Trig_SelfTestB_Actions takes nothing returns nothing\n" +
            "    local location b = Location(0., 0.)\n" +
            "    local group gb = CreateGroup()\n" +
            "endfunction\n" +
            "\n" +
            "function InitTrig_SelfTestB takes nothing returns nothing\n" +
            "    set gg_trg_SelfTestB = CreateTrigger()\n" +
            "    call TriggerRegisterAnyUnitEventBJ(gg_trg_SelfTestB, EVENT_PLAYER_UNIT_SPELL_EFFECT)\n" +
            "    call TriggerAddAction(gg_trg_SelfTestB, function Trig_SelfTestB_Actions)\n" +
            "endfunction\n";

        /// <summary>
        /// Mode flags set by the argument loop. Each one picks its own early return in Main, and
        /// the order of those returns decides which mode wins when several are given.
        /// </summary>
        private static bool _qa = false;
        private static bool _selfTest = false;
        private static bool _optTest = false;
        private static bool _guiTest = false;
        private static bool _tr = false;
        /// <summary>
        /// Translation inputs: an optional file, inline text, a line range such as "1234-1250", and
        /// a context map or project that is used to recover trigger and ability names.
        /// </summary>
        private static string _trFile = null;
        private static string _trText = "";
        private static string _trRange = "";
        private static string _trCtx = "";
        /// <summary>
        /// When true, TranslateCli copies everything it printed to the clipboard. --不写剪贴板 turns
        /// this off.
        /// </summary>
        private static bool _trCopyClip = true;
        private static bool _monitor = false;
        private static bool _monitorTest = false;
        private static bool _console = false;
        /// <summary>
        /// A non-empty _expMap selects the headless export in 命令行导出. _expOut overrides the
        /// timestamped CSV path it would otherwise pick.
        /// </summary>
        private static string _expMap = "";
        private static string _expOut = "";
        private static bool _optTool = false;
        private static bool _optToolTest = false;
        private static bool _noOpen = false;
        /// <summary>
        /// _noUpdate only suppresses the background check. --检查更新 sets _checkUpdate and is handled
        /// before that check is considered.
        /// </summary>
        private static bool _checkUpdate = false, _noUpdate = false;
        private static bool _updateSelfTest = false, _updateApply = false;
        private static string _updateTestUrl = null;
        /// <summary>
        /// Decides whether MapPack.Import keeps the unpacked folder. RunMap deletes folders that
        /// were not kept once RunOne has finished.
        /// </summary>
        private static bool _keep = true;
        /// <summary>
        /// Output folder from --out. When it is null or empty, ResolveOutDir falls back to the
        /// config file and then to the default folder.
        /// </summary>
        private static string _outDir = null;
        private static string _exportJson = null;
        /// <summary>
        /// Exemption profile selector handed to Exempt.Apply and Exempt.MatchProfile. It is empty
        /// by default. "!none" comes from --无豁免, and the web closures check it to refuse edits.
        /// </summary>
        private static string _exempt = "";
        private static bool _web = false;       // 报告页的「豁免」按钮：打开说明性 HTML 报告时起一个本机交互服务
        /// <summary>
        /// Combined in Main so the local service runs only with --web and without --noweb. If both
        /// are given, --noweb wins.
        /// </summary>
        private static bool _webOn = false, _webOff = false;
        // 交互自测的失败计数
        private static int _stFail = 0;

        [STAThread]
        private static int Main(string[] args)
        {
            // Runs before anything decodes text, so that the GBK fallback in DecodeSmart can find
            // code page 936.
            TryRegisterCodePages();
            // The banner and all messages are Chinese, so console output is switched to UTF-8
            // before the first write.
            Console.OutputEncoding = Encoding.UTF8;
            Console.WriteLine("=========================================");
            Console.WriteLine("  War3Map 检查器 v" + Updater.CurrentVersion + "   （检查 + 优化器 + J→中文，同一个 exe）");
            Console.WriteLine("=========================================");
            Console.WriteLine("   · 静态检查：卡顿 / 崩图 / 句柄泄露 / 异步掉线，结论定位到触发器");
            Console.WriteLine("   · 优化器  ：体检 → 处方 → 拿药 → 复检 → 验收（报告页顶部面板默认展开）；");
            Console.WriteLine("               要单独开窗口改触发器：--优化工具 <地图>");
            Console.WriteLine("   · J→中文  ：--翻译（翻一段 JASS）｜--监听（弹窗/复制的 JASS 自动翻）");
            Console.WriteLine("=========================================");
            bool noPause = false;
            // Only the first bare argument becomes the target. Later bare arguments fall to the
            // final branch of the chain and are ignored.
            string target = null;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--nopause" || a == "-q") noPause = true;
                else if (a == "--qa") _qa = true;
                else if (a == "--交互自测" || a == "--selftest") _selfTest = true;
                else if (a == "--优化自测" || a == "--opt-selftest") _optTest = true;
                else if (a == "--翻译自测" || a == "--gui-selftest") _guiTest = true;
                else if (a == "--翻译" || a == "--translate")
                {
                    _tr = true;
                    // The file after --翻译 is optional. The next argument is taken only when it
                    // does not start with "--", so "--翻译 --行 5" leaves _trFile null and reads from
                    // the clipboard.
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) _trFile = args[++i];
                }
                else if ((a == "--翻译文本" || a == "--translate-text") && i + 1 < args.Length) { _tr = true; _trText = args[++i]; }
                else if (a.StartsWith("--翻译文本=", StringComparison.Ordinal)) { _tr = true; _trText = a.Substring("--翻译文本=".Length); }
                else if ((a == "--行" || a == "--line") && i + 1 < args.Length) _trRange = args[++i];
                else if ((a == "--用" || a == "--上下文") && i + 1 < args.Length) _trCtx = args[++i];
                else if (a == "--不写剪贴板") _trCopyClip = false;
                else if (a == "--监听" || a == "--monitor") _monitor = true;
                else if (a == "--监听自测" || a == "--monitor-selftest") _monitorTest = true;
                else if (a == "--控制台" || a == "--console") _console = true;
                else if ((a == "--导出结果" || a == "--export") && i + 1 < args.Length) _expMap = args[++i];
                else if ((a == "--输出" || a == "--out-file") && i + 1 < args.Length) _expOut = args[++i];
                else if (a == "--优化工具" || a == "--opt-tool") _optTool = true;
                else if (a == "--优化工具自测" || a == "--opt-tool-selftest") _optToolTest = true;
                else if (a == "--noopen") _noOpen = true;
                else if (a == "--检查更新" || a == "--check-update" || a == "--更新") _checkUpdate = true;
                else if (a == "--no-update" || a == "--不检查更新") _noUpdate = true;
                else if (a == "--更新自测" || a == "--update-selftest" || a.StartsWith("--更新自测=", StringComparison.Ordinal))
                {
                    _updateSelfTest = true;
                    int eq = a.IndexOf('=');
                    // The test URL can follow an "=" inside the same argument, or come as the next
                    // argument when that one is not a switch.
                    if (eq >= 0) _updateTestUrl = a.Substring(eq + 1);
                    else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) _updateTestUrl = args[++i];
                }
                else if (a == "--apply") _updateApply = true;
                else if (a == "--web" || a == "--交互") _webOn = true;
                else if (a == "--noweb" || a == "--无交互") _webOff = true;
                else if ((a == "--out" || a == "-o") && i + 1 < args.Length) _outDir = args[++i];
                else if ((a == "--导出json" || a == "--json") && i + 1 < args.Length) _exportJson = args[++i];
                else if (a == "--nokeep") _keep = false;
                else if (a.StartsWith("--豁免", StringComparison.Ordinal))
                    _exempt = a.Length > 4 ? a.Substring(4).TrimStart('=', ':') : (i + 1 < args.Length ? args[++i] : "");
                else if (a == "--无豁免") _exempt = "!none";
                else if (a == "--keep") _keep = true;
                else if (target == null) target = a;
            }
            // The local copy becomes the shared flag here, so Pause honours -q from now on.
            _noPause = noPause;
            // 交互服务默认关，--web 才开
            _web = _webOn && !_webOff;
            // Leftover files from an earlier self-update are removed before any mode runs.
            Updater.CleanupOldFiles();
            if (_updateSelfTest) return Updater.SelfTestUpdate(_updateTestUrl, _updateApply);
            if (_checkUpdate) return Updater.CheckInteractively();
            // The background update check runs only on a plain console or window launch. Any test,
            // tool, translate or monitor mode skips it, and so do --noopen and -q.
            if (!_noUpdate && !_noOpen && !_noPause && !_qa && !_selfTest && !_optTest && !_guiTest && !_optTool && !_optToolTest && !_monitor && !_monitorTest && !_tr)
                Updater.StartBackgroundCheck(args);
            // The first matching mode returns. For example, --翻译 given together with --监听 runs the
            // translation and never starts the monitor.
            if (_optTest) return OptSelfTest(target);
            if (_optTool) { 优化工具入口.打开(target); return 0; }
            if (_optToolTest) return 优化工具入口.自测(target);
            if (_guiTest) return GuiSelfTest(target);
            if (_tr) return TranslateCli(_trFile, _trRange, _trCtx, _trText);
            if (_monitorTest) return Monitor.SelfTest();
            if (_monitor) return Monitor.Run(target);
            if (_expMap.Length > 0) return 命令行导出();
            if (_selfTest) return SelfTest(target);
            // --qa runs the counting regression on the given target, or on the bundled sample, and
            // then the synthetic interactive self test. Either one failing makes the exit code 1.
            if (_qa)
            {
                int qa = Qa(target ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "示例", "示例脚本.j"));
                int st = SelfTest(null);
                return (qa != 0 || st != 0) ? 1 : 0;
            }
            // Only arguments starting with "--" count as switches. "-q map.w3x" therefore still
            // opens the optimizer window, just like a double click or a dropped file.
            bool hasFlag = false;
            for (int i = 0; i < args.Length; i++)
                if (args[i].StartsWith("--", StringComparison.Ordinal)) { hasFlag = true; break; }
            // 不带任何开关（双击 / 拖文件上来）→ 直接开优化工具窗口
            if (!hasFlag && !_console)
            {
                // The window mode hides the console only when its title shows this exe, then hands
                // the target (possibly null) to the optimizer window.
                试着藏控制台();
                优化工具入口.打开(target);
                return 0;
            }
            if (_web)
            {
                // If the service cannot start, _web is cleared so that RunOne writes and opens
                // static reports without registering sessions.
                if (WebUi.Start()) Console.WriteLine("本地交互服务: " + WebUi.UrlRoot);
                else _web = false;
            }
            if (target == null)
            {
                // The dialog needs the STA apartment that [STAThread] gives Main. Cancelling exits
                // with 1 after the pause.
                using (var dlg = new OpenFileDialog())
                {
                    dlg.Title = "选择要检查的地图 (.w3x / .w3m) 或 JASS 脚本 (war3map.j / war3map.txt)";
                    dlg.Filter = "地图文件 *.w3x;*.w3m;*.w3n|*.w3x;*.w3m;*.w3n|JASS 脚本 war3map.j|*.j;*.txt;*.jass|所有文件|*.*";
                    if (dlg.ShowDialog() != DialogResult.OK)
                    {
                        Console.WriteLine("已取消。");
                        Pause();
                        return 1;
                    }
                    target = dlg.FileName;
                }
            }
            if (File.Exists(target))
            {
                string ext = Path.GetExtension(target).ToLowerInvariant();
                // Only .w3x, .w3m and .w3n are unpacked. Any other existing file is read as a JASS
                // script.
                if (ext == ".w3x" || ext == ".w3m" || ext == ".w3n") RunMap(target); else RunOne(target);
            }
            else if (Directory.Exists(target))
            {
                // Searches the folder recursively. Every war3map.j, war3map.txt or *.j file gets
                // its own RunOne pass and its own report.
                var scripts = new List<string>();
                foreach (string f in Directory.GetFiles(target, "*", SearchOption.AllDirectories))
                {
                    string nm = Path.GetFileName(f).ToLowerInvariant();
                    if (nm == "war3map.j" || nm == "war3map.txt" || f.ToLowerInvariant().EndsWith(".j")) scripts.Add(f);
                }
                if (scripts.Count == 0)
                {
                    Console.WriteLine("[错误] 该文件夹里没找到 war3map.j / war3map.txt。");
                    Pause();
                    return 2;
                }
                Console.WriteLine("在文件夹中找到 " + scripts.Count + " 个脚本，逐个检查。");
                foreach (string f in scripts) RunOne(f);
            }
            else
            {
                Console.WriteLine("[错误] 路径不存在: " + target);
                Pause();
                return 2;
            }
            // Shows an update notice if the background check has found one by now.
            Updater.ShowPendingIfAny();
            Console.WriteLine();
            // With at least one registered report, the process is kept alive forever so the local
            // pages keep answering. The user ends it by closing the window.
            if (_web && WebUi.Count > 0)
            {
                Console.WriteLine("【交互式豁免】报告页已在本地服务上跑着：");
                Console.WriteLine("    " + WebUi.UrlRoot);
                Console.WriteLine("  在页面上勾选结论右边的「豁免」+ 填理由 → 直接写进 豁免\\<地图>.txt，报告与磁盘上的 html 一起刷新。");
                Console.WriteLine("  不需要了就关掉本窗口（档案已经存好，下次检测照旧生效）。");
                if (!_noOpen)
                {
                    try { Process.Start(new ProcessStartInfo(WebUi.UrlRoot) { UseShellExecute = true }); }
                    catch { Console.WriteLine("(自动打开浏览器失败，请手动打开上面的地址)"); }
                }
                while (true) Thread.Sleep(1000);
            }
            Console.WriteLine("全部完成。");
            Pause();
            return 0;
        }

        // ---- 优化器自测：体检 → 处方 → 拿药（在工作区副本上跑）----
        private static int OptSelfTest(string path)
        {
            // A null or empty path prints usage and exits with 2.
            string target = path ?? "";
            if (target.Length == 0) { Console.WriteLine("用法：--优化自测 <地图/工程路径>"); return 2; }
            // The Optimizer settings are static and must be set before Workspace, Baseline or
            // Handle are used. The output goes to a fixed temp folder.
            Optimizer.ExeDir = AppDomain.CurrentDomain.BaseDirectory;
            Optimizer.Target = target;
            Optimizer.OutDir = Path.Combine(Path.GetTempPath(), "War3MapChecker_优化自测");
            Directory.CreateDirectory(Optimizer.OutDir);
            Console.WriteLine("[优化自测] 目标 = " + target);
            Console.WriteLine("[优化自测] 工作区 = " + Optimizer.Workspace);
            Console.WriteLine();
            Console.WriteLine("---- ① 体检（基线，用自己这个 exe 再跑一遍同一套分析）----");
            // Baseline reruns the same analysis. An empty list means the analysis did not run at
            // all, so the remaining steps are pointless.
            List<Finding> baseline = Optimizer.Baseline();
            Console.WriteLine("   基线结论 " + baseline.Count + " 条");
            if (baseline.Count == 0) { Console.WriteLine("[优化自测] FAIL：拿不到任何结论（分析没跑起来？）"); return 1; }
            Console.WriteLine();
            Console.WriteLine("---- ② 处方 ----");
            int hitFixers = 0;
            // Counts the registered fixers that match at least one baseline finding. The test
            // needs at least one such fixer.
            foreach (Optimizer.Fixer fx in Optimizer.Registry())
            {
                int hits = Optimizer.Hits(fx, baseline);
                if (hits > 0) hitFixers++;
                Console.WriteLine(string.Format("   {0,-34} {1,-8} 工具{2} 命中 {3} 类", fx.Name, fx.Status, fx.ToolOk ? "在" : "缺", hits));
            }
            Console.WriteLine("   有命中的修复器 " + hitFixers + " 个");
            if (hitFixers == 0) { Console.WriteLine("[优化自测] FAIL：没有任何修复器命中（结论标题对不上？）"); return 1; }
            Console.WriteLine();
            Console.WriteLine("---- ③ 拿药：reorder_conditions（在本工作区的副本上跑）----");
            // Sends the same request the report page would send, asking to apply
            // reorder_conditions to the workspace copy. The Html it returns is turned into plain
            // text for the console.
            WebResult res = Optimizer.Handle(new Dictionary<string, string> { { "op", "opt_take" }, { "fixer", "reorder_conditions" } });
            Console.WriteLine("   ok=" + res.Ok + "  msg=" + res.Msg);
            Console.WriteLine("   " + Text(res.Html).Replace("\n\n", "\n"));
            Console.WriteLine();
            Console.WriteLine(res.Ok ? "[优化自测] PASS" : "[优化自测] FAIL");
            return res.Ok ? 0 : 1;
        }

        // ---- 翻译层自测：导出的结论里要有「定位由证据还原」与「编辑器里对应」----
        private static int GuiSelfTest(string path)
        {
            // Unlike OptSelfTest, a missing path returns 1 here.
            if (path == null || path.Length == 0) { Console.WriteLine("用法：--翻译自测 <地图/工程路径>"); return 1; }
            string target = path;
            Optimizer.ExeDir = AppDomain.CurrentDomain.BaseDirectory;
            Optimizer.Target = target;
            Optimizer.OutDir = Path.Combine(Path.GetTempPath(), "War3MapChecker_翻译自测");
            Directory.CreateDirectory(Optimizer.OutDir);
            Console.WriteLine("[翻译自测] 目标 = " + target);
            Console.WriteLine("[翻译自测] 工作区 = " + Optimizer.Workspace);
            // Analyze is expected to leave 复检\导出.json in the workspace. The checks below read that
            // file rather than the returned list.
            List<Finding> found = Optimizer.Analyze(target);
            Console.WriteLine("   结论 " + found.Count + " 条");
            string jsonPath = Path.Combine(Optimizer.Workspace, "复检", "导出.json");
            if (found.Count == 0 || !File.Exists(jsonPath))
            {
                Console.WriteLine("[翻译自测] FAIL：拿不到结论 / 导出文件（" + jsonPath + "）");
                return 1;
            }
            string json = File.ReadAllText(jsonPath, Encoding.UTF8);
            // Only the text between the findings array and the "exempted" key is examined, so
            // exempted entries do not count. If the findings marker is missing, the scan starts at
            // the beginning of the file.
            int from = json.IndexOf("\"findings\": [", StringComparison.Ordinal);
            if (from < 0) from = 0;
            int to = json.IndexOf("\"exempted\":", from, StringComparison.Ordinal);
            string part = to > from ? json.Substring(from, to - from) : json.Substring(from);
            // These counts depend on the exporter writing a colon followed by one space. A field
            // such as "gui": "" is skipped because the pattern needs at least one character after
            // the opening quote.
            int autoLoc = Regex.Matches(part, "\"autoLoc\": true").Count;
            int gui = Regex.Matches(part, "\"gui\": \"[^\"]").Count;
            int refs = Regex.Matches(part, "\"triggerRefs\": \\[[^\\]]").Count;
            Console.WriteLine("   定位由证据还原 " + autoLoc + " 条；有「编辑器里对应」翻译 " + gui + " 条；有「涉及触发器」 " + refs + " 条");
            if (autoLoc == 0 || gui == 0)
            {
                Console.WriteLine("[翻译自测] FAIL：翻译层没生效（定位还原 " + autoLoc + " / 翻译 " + gui + "）");
                return 1;
            }
            int shown = 0;
            // Splits where a finding object opens on a new line indented by four spaces. Chunks
            // without a gui text are skipped, and at most eight findings are printed.
            foreach (string chunk in part.Split(new[] { "\n    { " }, StringSplitOptions.None))
            {
                string g = JsonField(chunk, "gui");
                if (g.Length == 0) continue;
                Console.WriteLine();
                Console.WriteLine("   ▸ " + JsonField(chunk, "title"));
                string trig = JsonField(chunk, "trigger");
                if (trig.Length == 0) trig = JsonField(chunk, "triggerKey");
                Console.WriteLine("     定位: " + trig + (chunk.IndexOf("\"autoLoc\": true", StringComparison.Ordinal) >= 0 ? "（按证据里的函数名还原）" : ""));
                Console.WriteLine("     编辑器里对应:");
                foreach (string line in g.Split('\n')) Console.WriteLine("       · " + line);
                if (++shown >= 8) break;
            }
            Console.WriteLine();
            Console.WriteLine("[翻译自测] PASS");
            return 0;
        }

        // 从一段 JSON 文本里取字符串字段（只认 "key": "..." 写法）并还原转义
        private static string JsonField(string chunk, string key)
        {
            // Only the compact "key": "value" form is matched. Escapes are undone in one pass,
            // so an escaped backslash before an n, r or t stays a backslash and that letter.
            var m = Regex.Match(chunk, "\"" + key + "\": \"((?:[^\"\\\\]|\\\\.)*)\"");
            // An absent key, or a value that is not a quoted string, gives "". Callers treat "" as
            // a missing field.
            if (!m.Success) return "";
            return Regex.Replace(m.Groups[1].Value, "\\\\([nrt\"\\\\])", x => x.Groups[1].Value == "n" ? "\n" : x.Groups[1].Value == "r" ? "\r" : x.Groups[1].Value == "t" ? "\t" : x.Groups[1].Value);
        }

        // 去掉 HTML 标签，只留文字（标签结束处补一个空格）
        private static string Text(string html)
        {
            // Tags are stripped without decoding entities. "<b>ok</b>" becomes " ok ", because
            // each '>' adds a space, and a stray '>' outside a tag also becomes a space.
            var sb = new StringBuilder();
            bool inTag = false;
            string s = html ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '<') inTag = true;
                else if (ch == '>') { inTag = false; sb.Append(' '); }
                else if (!inTag) sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Prints one assertion line and adds to _stFail on failure. The detail argument must be
        /// non-null; an empty detail prints no bracket.
        /// </summary>
        private static void St(bool ok, string name, string detail) { Console.WriteLine((ok ? "  OK   " : "  FAIL ") + name + (detail.Length > 0 ? "　[" + detail + "]" : "")); if (!ok) _stFail++; }
        /// <summary>
        /// Counts non-overlapping matches, so Cnt("aaaa", "aa") is 2. A null or empty haystack
        /// gives 0.
        /// </summary>
        private static int Cnt(string hay, string needle)
        {
            if (hay == null || hay.Length == 0) return 0;
            int n = 0, i = 0;
            while ((i = hay.IndexOf(needle, i, StringComparison.Ordinal)) >= 0) { n++; i += needle.Length; }
            return n;
        }
        /// <summary>
        /// Proxy is set to null so requests to the local service never go through a system proxy.
        /// Any error comes back as a string starting with "!!HTTP错误" instead of an exception, so an
        /// assertion fails rather than the whole test stopping.
        /// </summary>
        private static string HttpRq(string url, string method, string body)
        {
            try
            {
                // 拿本机交互服务的 html页是几百 k —— 这里把超时拉长，别让判断卡死
                var r = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                // Both timeouts are 180000 ms, that is three minutes.
                r.Proxy = null; r.Method = method; r.Timeout = 180000; r.ReadWriteTimeout = 180000;
                if (body != null)
                {
                    r.ContentType = "application/x-www-form-urlencoded";
                    var bs = Encoding.UTF8.GetBytes(body); r.ContentLength = bs.Length;
                    using (var w = r.GetRequestStream()) w.Write(bs, 0, bs.Length);
                }
                using (var resp = (System.Net.HttpWebResponse)r.GetResponse())
                using (var s = resp.GetResponseStream())
                using (var sr = new StreamReader(s, Encoding.UTF8)) return sr.ReadToEnd();
            }
            catch (Exception e) { return "!!HTTP错误: " + e.Message; }
        }
        /// <summary>
        /// Thin wrappers for HttpRq. POST bodies are sent form-encoded, with the values escaped by
        /// the caller.
        /// </summary>
        private static string HttpGet(string url) { return HttpRq(url, "GET", null); }
        private static string HttpPost(string url, string body) { return HttpRq(url, "POST", body); }
        /// <summary>
        /// A missing or unreadable file gives an empty array, so a later SameBytes check fails
        /// instead of throwing.
        /// </summary>
        private static byte[] ReadBytes(string f) { try { return File.ReadAllBytes(f); } catch { return new byte[0]; } }
        /// <summary>
        /// Checks length first, then compares byte by byte. Two empty arrays count as equal.
        /// </summary>
        private static bool SameBytes(byte[] a, byte[] b)
        { if (a.Length != b.Length) return false; for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true; }
        /// <summary>
        /// Reads the number shown on the severity card with the given label, or -1 when there is no
        /// such card. Sum4 adds four of these, so its value is only meaningful when compared with
        /// another page of the same shape.
        /// </summary>
        private static int CardNum(string html, string label)
        {
            var m = Regex.Match(html, @"<div class=""card[^""]*""><b>(\d+)</b><span>" + Regex.Escape(label) + "</span>");
            if (!m.Success) return -1; return int.Parse(m.Groups[1].Value);
        }
        private static int Sum4(string html) { return CardNum(html, "高危") + CardNum(html, "中危") + CardNum(html, "低危") + CardNum(html, "提示"); }
        /// <summary>
        /// Returns -1 when the "本次已忽略" line is absent. The rollback checks therefore accept any
        /// value of 0 or less.
        /// </summary>
        private static int IgnoredCount(string html)
        { var m = Regex.Match(html, @"本次已忽略 (\d+) 条"); if (!m.Success) return -1; return int.Parse(m.Groups[1].Value); }
        /// <summary>
        /// Returns the first card title as raw HTML text. Callers search for it in the JSON reply
        /// or page as it stands.
        /// </summary>
        private static string FirstTitle(string html)
        { var m = Regex.Match(html, @"<span class=""ttl"">(.*?)</span>"); if (!m.Success) return ""; return m.Groups[1].Value; }
        /// <summary>
        /// Counts leak-category cards by their attribute pair. The hotspot board is itself a leak
        /// card and is included.
        /// </summary>
        private static int LeakCards(string html)
        { return Regex.Matches(html, "data-cat=\"泄露\" data-idx=\"").Count; }
        /// <summary>
        /// Takes a card's HTML from its opening div up to the next card, the next &lt;h2&gt;, or
        /// the end of the page, matching across lines. The idx value is inserted into the pattern
        /// as is, and callers pass only digit strings.
        /// </summary>
        private static string BlockOf(string html, string idx)
        { var m = Regex.Match(html, "<div class=\"fd [^\"]*\"[^>]*data-idx=\"" + idx + "\">(.*?)(?=<div class=\"fd |<h2>|\\z)", RegexOptions.Singleline); if (!m.Success) return ""; return m.Value; }
        // 热点榜（累积不稳 / 异步掉线汇总）那张卡的下标：泄露类卡片里带「累积热点榜」的那张
        private static string HotIdx(string html)
        {
            foreach (Match m in Regex.Matches(html, "data-cat=\"泄露\" data-idx=\"(\\d+)\""))
                if (BlockOf(html, m.Groups[1].Value).Contains("累积热点榜")) return m.Groups[1].Value;
            return "";
        }
        /// <summary>
        /// Returns the first leak card that is not the hotspot board. The batch exemption loop uses
        /// it so it never targets the board, which the server refuses.
        /// </summary>
        private static string FirstLeakIdx(string html)
        {
            foreach (Match m in Regex.Matches(html, "data-cat=\"泄露\" data-idx=\"(\\d+)\""))
            { string idx = m.Groups[1].Value; if (BlockOf(html, idx).IndexOf("累积热点榜", StringComparison.Ordinal) < 0) return idx; }
            return "";
        }
        // 通用豁免：报告页里给每个写法类别一个勾选框，取页面上第一个类别拿来验
        private static string FirstKindOf(string html)
        {
            int i = html.IndexOf("data-kind=\"", StringComparison.Ordinal); if (i < 0) return ""; i += "data-kind=\"".Length;
            int j = html.IndexOf('"', i); if (j <= i) return ""; return html.Substring(i, j - i);
        }
        /// <summary>
        /// Collects the eight-character lowercase hex ids carried by cancel buttons in the exempted
        /// section.
        /// </summary>
        private static List<string> ExIds(string html)
        { var r = new List<string>(); foreach (Match m in Regex.Matches(html, "data-exid=\"([0-9a-f]{8})\"")) r.Add(m.Groups[1].Value); return r; }
        /// <summary>
        /// Counts rule lines, meaning non-blank lines that do not start with '#'. The starting
        /// profile text, a comment line followed by empty lines, counts 0.
        /// </summary>
        private static int RuleLines(string text)
        {
            int n = 0; foreach (string raw in text.Replace("\r\n", "\n").Split('\n')) { string l = raw.Trim(); if (l.Length > 0 && !l.StartsWith("#")) n++; } return n;
        }
        /// <summary>
        /// Runs the end-to-end exemption checks against a real map or script, using the same temp
        /// profile and local service as SelfTest.
        /// </summary>
        private static int SelfTestReal(string target)
        {
            Console.WriteLine(); Console.WriteLine("== 交互自测 · 真实素材端到端 ==");
            Console.WriteLine("素材: " + target); _stFail = 0;
            // Starts from an empty temp root, so reports from an earlier run cannot add to
            // WebUi.Count or leave stale files.
            string tmpRoot = Path.Combine(Path.GetTempPath(), "War3MapChecker_交互自测");
            try { if (Directory.Exists(tmpRoot)) Directory.Delete(tmpRoot, true); } catch { }
            try { Directory.CreateDirectory(tmpRoot); } catch { }
            string prof = "交互自测临时"; string profPath = Exempt.ProfilePath(prof);
            try { if (File.Exists(profPath)) File.Delete(profPath); } catch { }
            // The profile is written with a UTF-8 BOM and a trailing blank line. These exact bytes
            // are kept so that every add followed by a delete can be proved to restore the file
            // byte for byte.
            var origBytes = new UTF8Encoding(true).GetBytes("# 交互自测临时档案（跑完自动删）\r\n\r\n");
            try { File.WriteAllBytes(profPath, origBytes); } catch (Exception e) { Console.WriteLine("FAIL  建不了临时豁免档案: " + e.Message); return 1; }
            // These shared settings redirect RunMap and RunOne to the temp profile and folder,
            // stop them opening a browser or pausing, and make them register sessions.
            _exempt = prof; _noOpen = true; _noPause = true; _outDir = Path.Combine(tmpRoot, "报告"); _web = true;
            if (!WebUi.Start()) { Console.WriteLine("FAIL  本机服务起不来（端口被拦？）"); return 1; }
            string bu = WebUi.UrlRoot;
            try
            {
                if (File.Exists(target))
                {
                    string ext = Path.GetExtension(target).ToLowerInvariant();
                    if (ext == ".w3x" || ext == ".w3m" || ext == ".w3n") RunMap(target); else RunOne(target);
                }
                else if (Directory.Exists(target))
                {
                    // 文件夹里只取一个入口脚本（优先 war3map.j / war3map.txt，其次第一个 .j）
                    string first = null, firstAny = null;
                    // Within a folder, war3map.j or war3map.txt wins as soon as it is found.
                    // Otherwise the first *.j in enumeration order is used, and only that one
                    // script is checked.
                    foreach (var f in Directory.GetFiles(target, "*", SearchOption.AllDirectories))
                    { string nm = Path.GetFileName(f).ToLowerInvariant(); if (nm == "war3map.j" || nm == "war3map.txt") { first = f; break; } if (firstAny == null && f.ToLowerInvariant().EndsWith(".j")) firstAny = f; }
                    if (first == null) first = firstAny;
                    if (first == null) { Console.WriteLine("FAIL  该文件夹里没找到 war3map.j / 脚本"); return 1; }
                    Console.WriteLine("(文件夹里只取第一个入口脚本: " + first + ")");
                    RunOne(first);
                }
                else { Console.WriteLine("FAIL  路径不存在: " + target); return 1; }
            }
            catch (Exception e) { Console.WriteLine("FAIL  分析真实素材时异常: " + e.Message); return 1; }
            Console.WriteLine("---- 断言 ----");
            // A real map produces at least one session, numbered 0 and reachable at r/0/.
            St(WebUi.Count >= 1, "登记了报告（s=0 可直接访问）", "Count=" + WebUi.Count);
            if (WebUi.Count < 1) { Console.WriteLine("交互自测 FAIL"); return 1; }
            string r0 = HttpGet(bu + "r/0/"); // 第 1 份报告
            if (r0.StartsWith("!!HTTP错误", StringComparison.Ordinal)) { Console.WriteLine("FAIL  页面取不到: " + r0); return 1; }
            St(r0.IndexOf("window.__EXAPI") >= 0, "报告页带交互脚本", "len=" + r0.Length);

            int cards = Cnt(r0, "class=\"exbar\"");
            int sev0 = Sum4(r0);
            St(cards > 0, "结论卡片上有「豁免」控件", "卡片=" + cards);
            St(IgnoredCount(r0) == 0, "豁免前「本次已忽略」= 0", "实际 " + IgnoredCount(r0));
            if (cards == 0) { Console.WriteLine("交互自测 FAIL"); return 1; }

            // 热点榜卡（累积不稳 / 异步掉线汇总）：卡上没有「豁免」控件，服务端也要拒掉直接按下标发来的豁免
            string hot = HotIdx(r0);
            if (hot.Length > 0)
            {
                St(BlockOf(r0, hot).IndexOf("class=\"exbar\"", StringComparison.Ordinal) < 0, "热点榜卡上没有「豁免」控件", "idx=" + hot);
                St(BlockOf(r0, hot).IndexOf("汇总项：", StringComparison.Ordinal) >= 0, "热点榜卡上有「汇总项」提示文案", "");
                string jHot = HttpPost(bu + "api/exempt", "s=0&op=add&idx=" + hot + "&rsn=" + Uri.EscapeDataString("试试关掉榜"));
                St(jHot.IndexOf("\"ok\":false") >= 0, "直接给热点榜发豁免被拒", jHot);
                St(RuleLines(File.Exists(profPath) ? File.ReadAllText(profPath, Encoding.UTF8) : "") == 0, "被拒后档案没被改动", "");
            }
            else Console.WriteLine("  (本素材没有累积热点榜，跳过汇总项断言)");

            // The title is read before the add, because the server's reply names the exempted
            // finding and must contain it.
            string title0 = FirstTitle(r0);
            string aj = HttpPost(bu + "api/exempt", "s=0&op=add&idx=0&rsn=" + Uri.EscapeDataString("真实素材自测"));
            St(aj.IndexOf("\"ok\":true") >= 0 && aj.IndexOf(title0) >= 0, "add：豁免第 1 条结论", aj);

            string prof0 = File.Exists(profPath) ? File.ReadAllText(profPath, Encoding.UTF8) : "";
            St(prof0.IndexOf("理由 = 真实素材自测") >= 0, "理由原样写进档案（UTF-8 往返）", "");
            St(RuleLines(prof0) == 1, "档案里恰好 1 条规则", "规则行=" + RuleLines(prof0));

            // hotAfter is 1 only when the board was there before and disappeared after this single
            // exemption. The severity total is then expected to drop by 2: the exempted finding
            // plus the board.
            string r0b = HttpGet(bu + "r/0/");
            int hotBefore = Cnt(r0, "累积热点榜") >= 1 ? 1 : 0;
            int hotAfter = Cnt(r0b, "累积热点榜") == 0 ? hotBefore : 0;
            St(IgnoredCount(r0b) == 1, "头部「已忽略」0 → 1", "实际 " + IgnoredCount(r0b));
            St(Cnt(r0b, "class=\"exbar\"") == cards - 1, "结论卡片数 -1" + (hotAfter > 0 ? "（热点榜随之收掉，但它本来就没有勾选框）" : ""), cards + " → " + Cnt(r0b, "class=\"exbar\""));
            St(Cnt(r0b, "<h2>九、已豁免") == 1, "文末「八、已豁免」出现该条", "");
            St(Cnt(r0b, "data-f=\"豁免\"") == 1 && Cnt(r0b, "data-cat=\"豁免\"") == 1, "已豁免的结论归入顶部「豁免」筛选分类", "");
            St(Sum4(r0b) == sev0 - 1 - hotAfter, "严重度卡片按最终结论重排", sev0 + " → " + Sum4(r0b));

            // Exactly one cancel id is expected. Deleting it must bring back the card count, the
            // severity total and the profile bytes.
            List<string> ex = ExIds(r0b);
            St(ex.Count == 1, "「八、已豁免」带取消按钮", "exid=" + ex.Count);
            string de = ex.Count > 0 ? HttpPost(bu + "api/exempt", "s=0&op=del&exid=" + ex[0]) : "";
            St(de.IndexOf("\"ok\":true") >= 0, "del：取消豁免", de);
            string r0c = HttpGet(bu + "r/0/");
            St(Cnt(r0c, "class=\"exbar\"") == cards && Sum4(r0c) == sev0 && IgnoredCount(r0c) <= 0 && Cnt(r0c, "<h2>九、已豁免") == 0,
                "取消后卡片数 / 严重度 / 八节全回滚", "卡片 " + Cnt(r0c, "class=\"exbar\"") + "，已忽略=" + IgnoredCount(r0c));
            // 「豁免」分类卡片是豁免区带出来的：取消后必须随着收掉，否则会停在一张空的分类框里
            St(Cnt(r0c, "data-f=\"豁免\"") == 0 && Cnt(r0c, "data-cat=\"豁免\"") == 0, "取消后「豁免」按钮/分类卡片一起收掉", "");

            St(RuleLines(File.Exists(profPath) ? File.ReadAllText(profPath, Encoding.UTF8) : "") == 0, "档案里那条规则已删掉", "");
            St(SameBytes(ReadBytes(profPath), origBytes), "档案字节级复原（BOM / 尾空行都不动）", "现在 " + ReadBytes(profPath).Length + " 字节 / 原 " + origBytes.Length + " 字节");

            // 通用豁免（整类豁免）：报告页上应该有折叠框，取第一个类别勾上再取消
            string r0d = HttpGet(bu + "r/0/");
            string anyKind0 = FirstKindOf(r0d);
            St(r0d.IndexOf("<details class=\"exkind\"") >= 0 && anyKind0.Length > 0, "报告页有「通用豁免」折叠框（默认不展开）", (r0d.IndexOf("<details class=\"exkind\" open") >= 0 ? "却默认展开了/" : "") + (anyKind0.Length > 0 ? anyKind0 : "没归出任何类别"));
            if (anyKind0.Length > 0)
            {
                int cards0d = Cnt(r0d, "class=\"exbar\"");
                string ak = HttpPost(bu + "api/exempt", "s=0&op=addkind&kind=" + Uri.EscapeDataString(anyKind0) + "&rsn=" + Uri.EscapeDataString("自测整类"));
                St(ak.IndexOf("\"ok\":true") >= 0, "勾「" + anyKind0 + "」→ 写入整类豁免", ak);
                string prof2 = File.Exists(profPath) ? File.ReadAllText(profPath, Encoding.UTF8) : "";
                St(prof2.IndexOf("写法 = " + anyKind0) >= 0, "档案里出现「写法 = " + anyKind0 + "」行", "");
                string r0e = HttpGet(bu + "r/0/");
                St(Cnt(r0e, "class=\"exbar\"") < cards0d, "整类豁免后报警卡片变少", cards0d + " → " + Cnt(r0e, "class=\"exbar\""));
                St(Cnt(r0e, "data-cat=\"豁免\"") >= 1 && r0e.IndexOf("写法 = ") >= 0, "这一类结论进了「豁免」分类且写明命中规则", "");
                St(Cnt(r0e, "data-kind=\"" + anyKind0 + "\" checked") == 1, "该类别回显为已勾选", "");
                string dk = HttpPost(bu + "api/exempt", "s=0&op=delkind&kind=" + Uri.EscapeDataString(anyKind0));
                St(dk.IndexOf("\"ok\":true") >= 0, "delkind：取消整类豁免", dk);
                string r0f = HttpGet(bu + "r/0/");
                St(Cnt(r0f, "class=\"exbar\"") == cards0d && Cnt(r0f, "data-cat=\"豁免\"") == 0, "取消后卡片数 / 豁免分类回滚", "卡片 " + Cnt(r0f, "class=\"exbar\""));
                St(SameBytes(ReadBytes(profPath), origBytes), "整类豁免增删后档案字节级复原", "现在 " + ReadBytes(profPath).Length + " 字节 / 原 " + origBytes.Length + " 字节");
            }
            // Cleanup only; the local service stops when the process exits.
            try { if (File.Exists(profPath)) File.Delete(profPath); } catch { }
            try { Directory.Delete(tmpRoot, true); } catch { }
            Console.WriteLine(_stFail == 0 ? "交互自测 PASS" : "交互自测 FAIL（" + _stFail + " 项）");
            return _stFail != 0 ? 1 : 0;
        }

        /// <summary>
        /// A non-empty target switches to SelfTestReal. Otherwise the bundled sample and SELF_B are
        /// used, and both must produce the specific cards asserted below.
        /// </summary>
        private static int SelfTest(string realTarget = null)
        {
            // 带素材：真实素材端到端（扫 → 登记 → api → 卡片上有「豁免」→ 取消 → 档案字节级复原）
            if (!string.IsNullOrEmpty(realTarget)) return SelfTestReal(realTarget);

            Console.WriteLine();
            Console.WriteLine("== 交互自测（报告页勾选豁免 ↔ 豁免档案）==");
            _stFail = 0;
            // —— 隔离：临时结果目录 + 临时豁免档案（不碰用户的输出目录）——
            string tmpRoot = Path.Combine(Path.GetTempPath(), "War3MapChecker_交互自测");
            try { if (Directory.Exists(tmpRoot)) Directory.Delete(tmpRoot, true); } catch { }
            try { Directory.CreateDirectory(tmpRoot); } catch { }
            string prof = "交互自测临时"; string profPath = Exempt.ProfilePath(prof);
            try { if (File.Exists(profPath)) File.Delete(profPath); } catch { }
            // 档案初始字节（UTF-8 BOM）留一份 → 用来证明「增删后档案字节级复原」
            var origBytes = new UTF8Encoding(true).GetBytes("# 交互自测临时档案（跑完自动删）\r\n\r\n");
            try { File.WriteAllBytes(profPath, origBytes); } catch (Exception e) { Console.WriteLine("FAIL  建不了临时豁免档案: " + e.Message); return 1; }

            // The bundled sample must sit next to the exe. The rest of the test relies on it
            // producing a hotspot board and several leak findings.
            string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "示例", "示例脚本.j");
            if (!File.Exists(sample)) { Console.WriteLine("FAIL  找不到示例脚本: " + sample); return 1; }
            // 第二份脚本：一个全单位施法事件触发器（纯 ASCII）
            string second = Path.Combine(tmpRoot, "自测脚本B.j");
            // SELF_B is written without a BOM. Its action function name appears only in this
            // second report, which is what the routing check looks for.
            File.WriteAllText(second, SELF_B, new UTF8Encoding(false));

            _exempt = prof; _noOpen = true; _noPause = true; _outDir = Path.Combine(tmpRoot, "报告"); _web = true;
            if (!WebUi.Start()) { Console.WriteLine("FAIL  本机服务起不来（端口被拦？）"); return 1; }
            string bu = WebUi.UrlRoot;

            // Order matters: the sample becomes session 0 (s=0) and SELF_B session 1 (s=1), and
            // every request below relies on that numbering.
            RunOne(sample);
            RunOne(second);

            Console.WriteLine("---- 断言 ----");
            // Exactly two sessions are expected, so nothing else may have registered on this
            // service before.
            St(WebUi.Count == 2, "登记两份报告", "Count=" + WebUi.Count);
            if (WebUi.Count < 2) { Console.WriteLine("交互自测 FAIL"); return 1; }
            string root = HttpGet(bu);
            string aHtml = HttpGet(bu + "r/0/");
            string bHtml = HttpGet(bu + "r/1/");
            St(root.IndexOf("/r/0/") >= 0 && root.IndexOf("/r/1/") >= 0, "根地址列出两份报告", "len=" + root.Length);
            St(aHtml.IndexOf("window.__EXAPI") >= 0 && bHtml.IndexOf("window.__EXAPI") >= 0, "报告页带交互脚本", "");
            // Checks for the script fragment that makes the reason box and save button visible
            // once a box is ticked.
            St(aHtml.IndexOf("r.style.display='inline-block'") >= 0, "勾选后理由框 /「保存豁免」按钮会真正显示", "");
            St(bHtml.IndexOf("Trig_SelfTestB_Actions") >= 0 && aHtml.IndexOf("Trig_SelfTestB_Actions") < 0, "s= 序号路由到对应报告", "");

            int cardsA = Cnt(aHtml, "class=\"exbar\"");
            int cardsB = Cnt(bHtml, "class=\"exbar\"");
            St(cardsA > 0 && cardsB > 0, "结论卡片上有「豁免」控件", "A=" + cardsA + " B=" + cardsB);
            // Report A must show the hotspot board before any exemption, because the batch step
            // later checks that it disappears and comes back.
            St(Cnt(aHtml, "累积热点榜") >= 1, "A 报告豁免前有热点榜", "");
            // 热点榜（累积不稳 / 异步掉线汇总）没有逐条豁免入口，服务端也把按页面号豁免它的请求直接拒掉
            string hotR0 = HotIdx(aHtml);
            St(hotR0.Length > 0 && BlockOf(aHtml, hotR0).IndexOf("class=\"exbar\"", StringComparison.Ordinal) < 0, "热点榜（汇总项）卡上没有「豁免」控件", "idx=" + hotR0);
            if (hotR0.Length > 0)
            {
                string jHot = HttpPost(bu + "api/exempt", "s=0&op=add&idx=" + hotR0 + "&rsn=" + Uri.EscapeDataString("试试把榜关掉"));
                St(jHot.IndexOf("\"ok\":false") >= 0, "直接给热点榜发豁免被拒（不写出没用的规则）", jHot);
                St(RuleLines(File.Exists(profPath) ? File.ReadAllText(profPath, Encoding.UTF8) : "") == 0, "被拒后档案没被改动", "");
            }

            // Baselines from report B, taken before the first exemption, for the rollback
            // comparisons.
            int sev0 = Sum4(bHtml);
            int leak0 = LeakCards(aHtml);
            string title0 = FirstTitle(bHtml);

            // 豁免 B 报告第 0 条
            string j1 = HttpPost(bu + "api/exempt", "s=1&op=add&idx=0&rsn=" + Uri.EscapeDataString("自测理由"));
            St(j1.IndexOf("\"ok\":true") >= 0 && j1.IndexOf(title0) >= 0, "add 命中 B 报告第 0 条", j1);
            string prof0 = File.Exists(profPath) ? File.ReadAllText(profPath, Encoding.UTF8) : "";
            St(prof0.IndexOf("Trig_SelfTestB_Actions") >= 0, "规则写进档案且用的是 s=1 的结论", "");
            St(prof0.IndexOf("理由 = 自测理由") >= 0, "理由原样落盘（UTF-8 往返）", "");
            St(prof0.IndexOf("报告页ID") >= 0, "规则带「报告页ID」标记", "");
            St(RuleLines(prof0) == 1, "档案里恰好 1 条规则", "规则行=" + RuleLines(prof0));

            // Same board adjustment as in SelfTestReal. The severity total is expected to drop by
            // one more when B's board disappears after the exemption.
            string bHtml2 = HttpGet(bu + "r/1/");
            int hotWeight1 = Cnt(bHtml, "累积热点榜") >= 1 ? 1 : 0;
            int hotWeight2 = Cnt(bHtml2, "累积热点榜") == 0 ? hotWeight1 : 0;
            St(Cnt(bHtml2, "class=\"exbar\"") == cardsB - 1, "重渲染后卡片数 -1", cardsB + " → " + Cnt(bHtml2, "class=\"exbar\""));
            St(Cnt(bHtml2, "<span class=\"ttl\">" + title0) == 1, "被豁免的那条已从报警卡片里移走（只剩「八、已豁免」里那一张）", "标题出现次数=" + Cnt(bHtml2, "<span class=\"ttl\">" + title0));
            St(IgnoredCount(bHtml2) == 1, "头部「已忽略」0→1", "实际 " + IgnoredCount(bHtml2));
            St(Cnt(bHtml2, "<h2>九、已豁免") == 1, "文末「八、已豁免」同步出现", "");
            St(Cnt(bHtml2, "data-f=\"豁免\"") == 1, "顶部出现「豁免（N）」筛选按钮", "");
            St(Cnt(bHtml2, "data-cat=\"豁免\"") == 1, "已豁免的结论归到「豁免」分类卡片", "");
            St(Sum4(bHtml2) == sev0 - 1 - hotWeight2, "严重度卡片按最终结论重排", sev0 + " → " + Sum4(bHtml2));

            string aHtmlX = HttpGet(bu + "r/0/");
            // The rule carries B's page id, so report A must show nothing ignored and an unchanged
            // severity total.
            St(IgnoredCount(aHtmlX) <= 0 && Sum4(aHtmlX) == Sum4(aHtml), "另一份报告不受影响（按图豁免）", "已忽略=" + IgnoredCount(aHtmlX));

            List<string> idsB = ExIds(bHtml2);
            St(idsB.Count == 1, "「八、已豁免」带取消按钮", "exid=" + idsB.Count);
            string j2 = idsB.Count > 0 ? HttpPost(bu + "api/exempt", "s=1&op=del&exid=" + idsB[0]) : "";
            St(j2.IndexOf("\"ok\":true") >= 0, "del 成功", j2);
            string bHtml3 = HttpGet(bu + "r/1/");
            St(Cnt(bHtml3, "class=\"exbar\"") == cardsB, "取消后卡片数回滚", cardsB + " → " + Cnt(bHtml3, "class=\"exbar\""));
            St(Sum4(bHtml3) == sev0 && IgnoredCount(bHtml3) <= 0 && Cnt(bHtml3, "<h2>九、已豁免") == 0, "取消后计数/八节回滚", "已忽略=" + IgnoredCount(bHtml3));
            St(Cnt(bHtml3, "data-f=\"豁免\"") == 0 && Cnt(bHtml3, "data-cat=\"豁免\"") == 0, "取消后「豁免」按钮/分类卡片一起收掉", "");
            string prof1 = File.Exists(profPath) ? File.ReadAllText(profPath, Encoding.UTF8) : "";
            St(RuleLines(prof1) == 0, "档案里那条规则已删掉", "规则行=" + RuleLines(prof1));
            St(SameBytes(ReadBytes(profPath), origBytes), "档案字节级复原（BOM / 尾空行都不动）", "现在 " + ReadBytes(profPath).Length + " 字节 / 原 " + origBytes.Length + " 字节");

            // 整类豁免（按「写法」）：勾一整类写法，同类命中的结论一起收掉
            string jk = HttpPost(bu + "api/exempt", "s=1&op=addkind&kind=" + Uri.EscapeDataString("初始放置") + "&rsn=" + Uri.EscapeDataString("自测整类"));
            St(jk.IndexOf("\"ok\":true") >= 0, "addkind：整类豁免写进档案", jk);
            string prof2 = File.Exists(profPath) ? File.ReadAllText(profPath, Encoding.UTF8) : "";
            St(prof2.IndexOf("写法 = 初始放置") >= 0 && prof2.IndexOf("报告页ID") >= 0, "档案里出现「写法 = 初始放置」行（带报告页ID）", "");
            string bHtmlK = HttpGet(bu + "r/1/");
            St(Cnt(bHtmlK, "data-kind=\"初始放置\"") == 1 && bHtmlK.IndexOf("data-kind=\"初始放置\" checked") >= 0, "折叠框里该类别回显为已勾选（即使当前 0 条命中）", "");
            St(bHtmlK.IndexOf("<details class=\"exkind\" open") < 0 && bHtmlK.IndexOf("<details class=\"exkind\"") >= 0, "通用豁免折叠框默认不展开", "");
            // An unknown kind is refused by the AddKind closure before anything is written.
            St(HttpPost(bu + "api/exempt", "s=1&op=addkind&kind=" + Uri.EscapeDataString("不存在的类别")).IndexOf("\"ok\":false") >= 0, "未知写法类别被拒", "");
            string dk = HttpPost(bu + "api/exempt", "s=1&op=delkind&kind=" + Uri.EscapeDataString("初始放置"));
            St(dk.IndexOf("\"ok\":true") >= 0, "delkind：取消整类豁免", dk);
            St(SameBytes(ReadBytes(profPath), origBytes), "整类豁免增删后档案字节级复原", "现在 " + ReadBytes(profPath).Length + " 字节 / 原 " + origBytes.Length + " 字节");

            // Card index 999 and session 9 are both out of range and must be refused.
            St(HttpPost(bu + "api/exempt", "s=1&op=add&idx=999&rsn=x").IndexOf("\"ok\":false") >= 0, "越界结论下标被拒", "");
            St(HttpPost(bu + "api/exempt", "s=9&op=add&idx=0&rsn=x").IndexOf("\"ok\":false") >= 0, "越界报告序号被拒", "");

            // 批量豁免 A 报告里的泄露类结论（逐条走 api/exempt，按最新渲染的下标）
            int rounds = 0, done = 0;
            while (rounds++ < 12)
            {
                string aa = HttpGet(bu + "r/0/");
                if (LeakCards(aa) < 2) break;
                string aidx = FirstLeakIdx(aa); if (aidx.Length == 0) break;
                string r = HttpPost(bu + "api/exempt", "s=0&op=add&idx=" + aidx + "&rsn=" + Uri.EscapeDataString("自测批量"));
                if (r.IndexOf("\"ok\":true") < 0) { Console.WriteLine("  (批量豁免中断: " + r + ")"); break; }
                done++;
            }
            string aFinal = HttpGet(bu + "r/0/");
            St(done > 0 && LeakCards(aFinal) == 1, "A 报告泄漏项被逐个豁免到剩 1 条", "本轮豁免 " + done + " 条，剩 " + LeakCards(aFinal));
            // With one leak finding left, the recomputed board must disappear, because
            // CheckHotspots runs after exemptions are applied.
            St(Cnt(aFinal, "累积热点榜") == 0, "热点榜按最终保留的结论重算（只剩 1 条 → 榜消失）", "");

            // …再逐条取消，一路回滚到最初
            int undone = 0;
            // Cancels every exemption listed on the final page. The page, the board and the
            // profile bytes must all match their starting state.
            foreach (string id in ExIds(aFinal)) { string r = HttpPost(bu + "api/exempt", "s=0&op=del&exid=" + id); if (r.IndexOf("\"ok\":true") >= 0) undone++; }
            string aBack = HttpGet(bu + "r/0/");
            St(undone > 0 && Cnt(aBack, "累积热点榜") >= 1 && LeakCards(aBack) == leak0 && Sum4(aBack) == Sum4(aHtml), "A 报告取消豁免后热点榜/卡片数全恢复", "回滚 " + undone + " 条，泄漏卡片 " + leak0 + " → " + LeakCards(aBack));
            St(SameBytes(ReadBytes(profPath), origBytes), "多轮增删后档案仍与初始字节一致", "现在 " + ReadBytes(profPath).Length + " 字节 / 原 " + origBytes.Length + " 字节");

            // —— 收尾：删临时档案 / 临时目录（服务随进程退出）——
            try { if (File.Exists(profPath)) File.Delete(profPath); } catch { }
            try { Directory.Delete(tmpRoot, true); } catch { }
            Console.WriteLine(_stFail == 0 ? "交互自测 PASS" : "交互自测 FAIL（" + _stFail + " 项）");
            return _stFail != 0 ? 1 : 0;
        }

        /// <summary>
        /// Waits for a key only in an interactive session without -q. Any console error, for
        /// example when input is redirected, is swallowed.
        /// </summary>
        private static void Pause()
        {
            try
            {
                if (_noPause || !Environment.UserInteractive) return;
                Console.WriteLine();
                Console.Write("按任意键关闭...");
                Console.ReadKey(true);
            }
            catch { }
        }

        // ---- --翻译：J → 编辑器写法（剪贴板 / 文件 / 命令行）----
        // 结果同时写到控制台与剪贴板
        private static int TranslateCli(string file, string rangeSpec, string ctxPath, string inlineText)
        {
            // cap keeps a copy of every line written through W, so the clipboard gets exactly what
            // the console showed.
            var cap = new StringBuilder();
            Action<string> W = s => { Console.WriteLine(s); cap.AppendLine(s); };
            W(""); W("== JASS → 编辑器写法 ==");

            string text; string src; int origin = 0; string ctxMap = null;
            // Sources are tried in order: inline text, then the clipboard when no file is named,
            // then the file. An empty clipboard exits with 2.
            if (inlineText.Length > 0) { text = inlineText; src = "命令行给的文本"; }
            else if (file == null || file.Trim().Length == 0)
            {
                text = ClipGet(); src = "剪贴板";
                if (text.Trim().Length == 0) { W("[提示] 剪贴板里没有文本。先复制一段 JASS（比如报错弹窗里那几行），再跑一次。"); return 2; }
            }
            else
            {
                if (!File.Exists(file)) { W("[错误] 找不到文件: " + file); return 1; }
                string[] all;
                try { all = ReadSmart(file).Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'); }
                catch (Exception e) { W("[错误] 读取失败: " + e.Message); return 1; }
                // Without --行, a file longer than 200 lines is cut to its first 200. origin stays
                // 1 so printed line numbers still match the file.
                int from = 1, to = all.Length; bool byLine = rangeSpec.Trim().Length > 0;
                if (byLine)
                {
                    // Accepts "~", a full-width dash or "-" as the range separator. "1234" gives
                    // 1234–1234, "1234-1250" gives both ends, and "-5" has no separator after
                    // position 0, so it parses as a negative number and is rejected.
                    string r = rangeSpec.Trim().Replace("~", "-").Replace("－", "-");
                    int dash = r.IndexOf('-'); int a = 0, b = 0;
                    if (dash > 0) { int.TryParse(r.Substring(0, dash), out a); int.TryParse(r.Substring(dash + 1), out b); }
                    else int.TryParse(r, out a);
                    if (a <= 0) { W("[错误] --行 写法：--行 1234 或 --行 1234-1250"); return 1; }
                    if (b <= 0) b = a;
                    // Both ends are clamped to the file. A start beyond the last line leaves an
                    // empty range, and no text is produced.
                    from = Math.Max(1, a); to = Math.Min(all.Length, b);
                }
                else if (all.Length > 200) { from = 1; to = 200; } // 整页翻没意义，截一段
                var sb = new StringBuilder();
                for (int i = from; i <= to; i++) sb.Append(all[i - 1]).Append('\n');
                text = sb.ToString(); origin = from;
                src = Path.GetFileName(file) + "  第 " + from + "~" + to + " 行" + (all.Length > 200 && !byLine ? "（文件共 " + all.Length + " 行，只翻前 200 行；要翻别处加 --行 A-B）" : "");
                ctxMap = file; // 若带 --用 则覆盖
            }
            W("来源: " + src);

            // 上下文：--用 优先，其次就用这份文件本身；拿来还原触发器名 / 技能名
            Model org = null; string cpath = ctxPath.Trim().Length > 0 ? ctxPath : (ctxMap ?? "");
            if (cpath.Length > 0)
            {
                string note; org = BuildCtxModel(cpath, out note);
                W("上下文: " + (org != null ? note : ("没用上（" + note + "）")));
            }
            else W("上下文: 无（只做语法翻译；带 --用 <地图或工程目录> 可补触发器名/技能名）");
            // With a bridge, the first line of the range is mapped to its trigger block. Without
            // one, the first function name found in the text is labelled instead.
            if (org != null && origin > 0)
            {
                if (org.Bridge != null) { var s0 = org.Bridge.OfLine(origin); if (s0 != null) W("所在触发器: " + s0.Name); }
                else { string t0 = JToGui.FirstFuncToken(org, text); if (t0.Length > 0) W("所在函数: " + JToGui.FuncLabel(org, t0)); }
            }

            var src2 = new List<string>();
            foreach (string raw in text.Replace("\r\n", "\n").Split('\n')) src2.Add(raw.TrimEnd());
            W("");
            W("--- 原文 ---");
            for (int i = 0; i < src2.Count; i++)
                if (src2[i].Trim().Length > 0) W((origin > 0 ? (origin + i).ToString().PadLeft(7) + "  " : "") + src2[i].Trim());
            W("");
            W("--- 编辑器里的写法 ---");
            if (!RenderEditorBlock(org, src2, W)) W("（这段里没有能对上的编辑器节点）");

            // 逐句紧凑名（同一条不重复列；重复造出来的名只报一次）
            W("");
            W("--- 逐句节点名（紧凑，可直接拿去搜编辑器里的节点）---");
            // Identical per-line translations are listed once, so repeated calls that yield the
            // same node name do not repeat.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < src2.Count; i++)
            {
                string one = src2[i].Trim(); if (one.Length == 0) continue;
                string u = JToGui.TranslateOne(org, one); if (u.Length == 0 || !seen.Add(u)) continue;
                W((origin > 0 ? "L" + (origin + i) + "  " : "") + u);
            }
            if (_trCopyClip) { ClipSet(cap.ToString()); W(""); W("（上面的中文结果已放进剪贴板，可直接粘到别处）"); }
            return 0;
        }

        private static int 命令行导出()   // --导出结果 <地图> [--输出 文件] → 只落盘，不弹窗、不占交互
        {
            // By default the CSV goes next to the map, named <map>_结论_<time>.csv. The format
            // depends only on the file extension: .html or .htm gives HTML, anything else gives
            // CSV.
            string outPath = _expOut.Length > 0 ? _expOut : Path.Combine(Path.GetDirectoryName(_expMap) ?? ".", Path.GetFileNameWithoutExtension(_expMap) + "_结论_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
            bool asHtml = outPath.EndsWith(".html", StringComparison.OrdinalIgnoreCase) || outPath.EndsWith(".htm", StringComparison.OrdinalIgnoreCase);
            Console.WriteLine("分析中（与界面同一套判定，稍等）…");
            // 工具.初始化 must run before 工具.分析. A null or empty result exits with 1, showing the note
            // when there is one.
            工具.初始化();
            string note; var fs = 工具.分析(_expMap, out note);
            if (fs == null || fs.Count == 0) { Console.WriteLine("没拿到结论" + (string.IsNullOrEmpty(note) ? "。" : "：" + note)); return 1; }
            try
            {
                File.WriteAllText(outPath, asHtml ? 主窗口.造HTML(fs, _expMap) : 主窗口.造CSV(fs), new UTF8Encoding(true));
            }
            catch (Exception e) { Console.WriteLine("写文件失败：" + e.Message); return 1; }
            Console.WriteLine("已导出 " + fs.Count + " 条（" + (asHtml ? "HTML" : "CSV") + "，UTF-8 带 BOM）：" + outPath);
            return 0;
        }

        private static void RunMap(string path)
        {
            Console.WriteLine(); Console.WriteLine("-----------------------------------------");
            Console.WriteLine("检查地图: " + path);
            Console.WriteLine("-----------------------------------------");
            // 1) .w3x 可能是 w3x2lni 工程里的「链接」文件 → 认出来改用工程目录
            string proj = MapPack.FindLniProject(path);
            if (proj.Length > 0)
            {
                Console.WriteLine("[提示] 这是 w3x2lni 工程里的 .w3x 链接文件（很小），已自动改用工程目录（真源）:");
                Console.WriteLine("       " + proj);
                var pr = MapPack.FromLniProject(proj);
                if (!pr.Ok) { Console.WriteLine("[错误] " + pr.Error); Pause(); return; }
                RunOne(pr.JPath, pr);
                return;
            }
            // 2) 普通地图包 → 解到输出目录里再分析
            string outDir = ResolveOutDir();
            // Unpacks into the output folder. _keep decides whether the unpacked folder survives
            // this run.
            var mpr = MapPack.Import(path, outDir, _keep);
            if (!mpr.Ok) { Console.WriteLine("[错误] " + mpr.Error); Pause(); return; }
            Console.WriteLine("解包目录: " + mpr.UnpackDir + (mpr.Kept ? "" : "（临时目录，分析完自动清理）"));
            Console.WriteLine("已解出 : " + string.Join("、", mpr.Extracted.ToArray()));
            foreach (var line in mpr.Notes) Console.WriteLine("[警告] " + line);
            // 同目录有同名的 lni 工程就提示一下（工程通常比 .w3x 包新）— 只提示，不替用户做选择
            try
            {
                // A sibling folder with the map's name that has map\war3map.j is only reported.
                // The hint is also added to Notes, so RunOne copies it into the report's source
                // note.
                string proj2 = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? "", Path.GetFileNameWithoutExtension(path));
                if (Directory.Exists(Path.Combine(proj2, "map")) && File.Exists(Path.Combine(proj2, "map", "war3map.j")))
                {
                    string hint = "同目录发现 lni 工程「" + Path.GetFileName(proj2) + "」，它通常比 .w3x 包版本更新；";
                    hint += "想按最新源检查，把那个文件夹直接拖到本工具即可。";
                    Console.WriteLine("[提示] " + hint);
                    var nl = new List<string>(mpr.Notes); nl.Add(hint); mpr.Notes = nl.ToArray();
                }
            }
            catch { }
            RunOne(mpr.JPath, mpr);
            // 没保留的解包目录用完清理
            if (!mpr.Kept) { try { Directory.Delete(mpr.UnpackDir, true); } catch { } }
        }

        // 有 CodePages 编码提供程序就注册上（保证 GBK 等中文代码页能用）
        private static void TryRegisterCodePages()
        {
            try
            {
                // The provider is looked up by reflection, so the build needs no compile-time
                // reference. When the type, its Instance or Encoding.RegisterProvider cannot be
                // found, nothing is registered and decoding uses whatever code pages the runtime
                // already has.
                Type prov = Type.GetType("System.Text.CodePagesEncodingProvider, System.Text.Encoding.CodePages");
                if (prov == null) return;
                System.Reflection.PropertyInfo pi = prov.GetProperty("Instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                if (pi == null) return;
                object inst = pi.GetValue(null, null);
                if (inst == null) return;
                System.Reflection.MethodInfo[] ms = typeof(Encoding).GetMethods();
                for (int i = 0; i < ms.Length; i++)
                    if (ms[i].Name == "RegisterProvider" && ms[i].GetParameters().Length == 1)
                    {
                        ms[i].Invoke(null, new object[] { inst });
                        return;
                    }
            }
            catch { }
        }

        // ---- QA 回归自检 ----
        // 拿「示例/示例脚本.j」跑一遍，核对行数 / 函数数 / 触发器数 / 各等级条数
        private static int Qa(string path)
        {
            // Missing or unreadable samples return 2, a count mismatch returns 1, and a full match
            // returns 0.
            Console.WriteLine("== QA 回归自检 ==");
            Console.WriteLine("样本: " + path);
            if (!File.Exists(path)) { Console.WriteLine("QA FAIL: 样本文件不存在"); return 2; }
            string text;
            try { text = ReadSmart(path); }
            catch (Exception e) { Console.WriteLine("QA FAIL: 读取失败 " + e.Message); return 2; }
            string[] lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            var model = new Model { FilePath = path, Lines = lines };
            // Only the parser and Analyzer.Run are used here. There is no trigger data,
            // TriggerRules, exemption or hotspot pass, so the expected constants describe the
            // script-side analysis alone.
            Parser.Build(model);
            var found = new List<Finding>();
            Analyzer.Run(model, found);
            // Any severity other than 高危, 中危 or 低危 is counted as info, the same rule SevRank uses.
            int hi = 0, md = 0, lo = 0, inf = 0;
            foreach (var f in found)
            {
                if (f.Severity == "高危") hi++;
                else if (f.Severity == "中危") md++;
                else if (f.Severity == "低危") lo++;
                else inf++;
            }
            bool okLines = lines.Length == QA_LINES;
            bool okFuncs = model.Funcs.Count == QA_FUNCS && model.Triggers.Count == QA_TRIGGERS;
            bool okFind = hi == QA_HI && md == QA_MID && lo == QA_LOW && inf == QA_INFO;
            bool ok = okLines && okFuncs && okFind;
            Console.WriteLine("行数   " + lines.Length + "  (期望 " + QA_LINES + ")  " + (okLines ? "OK" : "!!"));
            Console.WriteLine("函数   " + model.Funcs.Count + "  (期望 " + QA_FUNCS + ")   触发器 " + model.Triggers.Count + "  (期望 " + QA_TRIGGERS + ")  " + (okFuncs ? "OK" : "!!"));
            Console.WriteLine("发现   高危 " + hi + " / 中危 " + md + " / 低危 " + lo + " / 提示 " + inf + "  (期望 " + QA_HI + " / " + QA_MID + " / " + QA_LOW + " / " + QA_INFO + ")  " + (okFind ? "OK" : "!!"));
            Console.WriteLine(ok ? "QA PASS" : "QA FAIL");
            return ok ? 0 : 1;
        }

        /// <summary>
        /// Public entry to the private Label, so code outside Program names reports the same way.
        /// </summary>
        public static string LabelOf(string path) { return Label(path); }

        // 结果放哪：--out > exe 同目录的 输出目录.txt > exe 同目录的 检测结果
        // 目录不存在就先建好
        public static string ResolveOutDir()
        {
            // Priority is --out, then the first line of 输出目录.txt next to the exe (a relative value
            // is resolved against the exe folder), then 检测结果 next to the exe.
            string d = _outDir;
            if (d == null || d.Length == 0)
            {
                try
                {
                    string cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "输出目录.txt");
                    if (File.Exists(cfg))
                    {
                        string v = File.ReadAllText(cfg, Encoding.UTF8).Trim();
                        if (v.Length > 0) d = Path.IsPathRooted(v) ? v : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, v);
                    }
                }
                catch { }
            }
            if (d == null || d.Length == 0) d = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "检测结果");
            // A failure to create the folder is ignored, so the returned path may not exist.
            // RunOne falls back to the script's folder when its write fails.
            try { Directory.CreateDirectory(d); } catch { }
            return d;
        }

        // 把一段 JASS 按编辑器层级渲染：进了 if/loop 下一句缩一格（和编辑器树一样）
        internal static bool RenderEditorBlock(Model m, List<string> src, Action<string> W)
        {
            // ind follows the if/loop nesting of the source lines. It works on line prefixes only,
            // with no real parsing.
            int ind = 0; bool any = false;
            foreach (string raw in src)
            {
                string t = raw.Trim();
                if (t.Length == 0) continue;
                // A closing endif or endloop lowers the level before it is printed, so it lines up
                // with its opener. The level never goes below 0.
                bool pop = t.StartsWith("endif", StringComparison.Ordinal) || t.StartsWith("endloop", StringComparison.Ordinal);
                bool mid = pop || t.StartsWith("else", StringComparison.Ordinal);
                if (pop && ind > 0) ind--;
                string g = JToGui.RenderEditor(m, t);
                if (g.StartsWith("动作：", StringComparison.Ordinal)) g = g.Substring(3);
                if (g.Length > 0)
                {
                    any = true;
                    // Else-type lines are printed one level out from their body. Trace: "if x
                    // then" prints at 0 and sets ind to 1; "call A()" prints at 4 spaces; "else"
                    // prints at 0; "endif" lowers ind to 0 and prints at 0.
                    int lv = (mid && !pop && ind > 0) ? ind - 1 : ind;
                    foreach (string line in g.Replace("\r\n", "\n").Split('\n'))
                        W(new string(' ', lv * 4) + line.TrimEnd());
                }
                else if (t.StartsWith("call ", StringComparison.Ordinal))
                {
                    any = true;
                    W(new string(' ', ind * 4) + "（没有对应的编辑器节点）" + t);
                }
                // Only non-else lines open a level. "elseif ..." begins with "else", so it is
                // treated as a middle line and does not nest further.
                if (!mid && (t.StartsWith("if ", StringComparison.Ordinal) || t.StartsWith("if(", StringComparison.Ordinal) || t.StartsWith("loop", StringComparison.Ordinal))) ind++;
            }
            return any;
        }

        // ---- 剪贴板（--翻译不带参数时读；翻完写回去）----
        // 剪贴板 API 必须在 STA 线程上调，否则拿到空串 / 抛异常
        internal static string ClipGet()
        {
            // The clipboard is read on a separate STA thread. If that thread does not finish
            // within 4 seconds, "" is returned.
            string r = "";
            try { var t = new Thread(() => { try { r = Clipboard.GetText(); } catch { } }); t.SetApartmentState(ApartmentState.STA); t.Start(); if (!t.Join(4000)) return ""; }
            catch { }
            return r ?? "";
        }
        /// <summary>
        /// Writes on its own STA thread and waits up to 4 seconds. Failures are swallowed.
        /// </summary>
        private static void ClipSet(string s)
        { try { var t = new Thread(() => { try { Clipboard.SetText(s); } catch { } }); t.SetApartmentState(ApartmentState.STA); t.Start(); t.Join(4000); } catch { } }

        /// <summary>
        /// Accepts a project folder (which must contain map\war3map.j), a map package or link file,
        /// or a .j script. It returns null and sets note on every failure.
        /// </summary>
        internal static Model BuildCtxModel(string path, out string note)
        {
            note = "";
            try
            {
                string jpath = path; MapPackResult pack = null;
                if (Directory.Exists(path))
                {
                    string j = Path.Combine(path, "map", "war3map.j");
                    if (File.Exists(j)) jpath = j; else { note = "目录里没有 map\\war3map.j"; return null; }
                }
                else if (!path.EndsWith(".j", StringComparison.OrdinalIgnoreCase))
                {
                    string proj = MapPack.FindLniProject(path);
                    if (proj.Length > 0) pack = MapPack.FromLniProject(proj);
                    else pack = MapPack.Import(path, ResolveOutDir(), false);
                    if (pack == null || !pack.Ok) { note = "解包失败"; return null; }
                    jpath = pack.JPath;
                }
                string[] ln = ReadSmart(jpath).Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                var m = new Model { FilePath = jpath, Lines = ln };
                Parser.Build(m);
                // Object data and trigger data are taken from the package when there is one,
                // otherwise from files found near the script. A missing or failed wtg is replaced
                // by the model built from the script.
                m.Obj = pack != null && pack.Obj != null ? pack.Obj : ObjTable.LoadFromNear(jpath);
                string wtg = pack != null && pack.WtgPath.Length > 0 ? pack.WtgPath : WtgLoader.FindWtg(jpath);
                if (wtg != null) { var wf = WtgLoader.Load(wtg); if (wf != null && wf.Ok) m.Wtg = wf; }
                if (m.Wtg == null) { var jw = JLedger.Build(m.Lines, jpath); if (jw != null && jw.Ok) m.Wtg = jw; }
                m.Bridge = TriggerBridge.Build(m.Lines, m.Wtg);
                note = jpath + "（触发器 " + (m.Wtg != null ? m.Wtg.Triggers.Count : 0) + " 个，桥接对上 " + (m.Bridge != null ? m.Bridge.Matched : 0) + "）";
                // 没保留的解包目录用完清理（模型已全部读进内存），同 RunMap
                if (pack != null && !pack.Kept) { try { Directory.Delete(pack.UnpackDir, true); } catch { } }
                return m;
            }
            catch (Exception e) { note = "建上下文失败：" + e.Message; return null; }
        }

        private static void RunOne(string path, MapPackResult pack = null)
        {
            Console.WriteLine();
            Console.WriteLine("-----------------------------------------");
            if (pack != null) Console.WriteLine("来源: " + pack.MapPath);
            Console.WriteLine("检查脚本: " + path);
            Console.WriteLine("-----------------------------------------");
            // A file that cannot be read prints an error, produces no report, and the next script
            // is still processed.
            string text;
            try { text = ReadSmart(path); }
            catch (Exception e) { Console.WriteLine("[错误] 读取失败: " + e.Message); return; }
            string[] lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            Console.WriteLine("总行数: " + lines.Length);

            var model = new Model { FilePath = path, Lines = lines };
            // Copies the package's source kind, path and notes into the model so the report header
            // can show where the script came from.
            if (pack != null) { model.SrcKind = pack.SrcKind; model.SrcPath = pack.MapPath; model.SrcNote = pack.SrcNote + (pack.Notes.Length > 0 ? "　|　" + string.Join("　|　", pack.Notes) : ""); }
            Parser.Build(model);
            Console.WriteLine("函数: " + model.Funcs.Count + "  触发器(J侧): " + model.Triggers.Count);

            string wtgPath = (pack != null && pack.WtgPath.Length > 0) ? pack.WtgPath : WtgLoader.FindWtg(path);
            string wtgErr = "";
            if (wtgPath != null)
            {
                Console.WriteLine("读取触发器: " + wtgPath);
                model.Wtg = WtgLoader.Load(wtgPath);
                if (model.Wtg.Ok)
                {
                    int eca = 0; foreach (var t in model.Wtg.Triggers) eca += t.EcaCount;
                    Console.WriteLine("触发器(编辑器): " + model.Wtg.Triggers.Count + " 个（分类 " + model.Wtg.Categories.Count + "，变量 " + model.Wtg.VarCount + "，动作节点 " + eca + "）");
                }
                else
                {
                    Console.WriteLine("[警告] 触发器解析失败: " + model.Wtg.Error + "（本次只做 J 分析）");
                    // The parse error is kept in wtgErr so a notice explaining the fallback can be
                    // added to the findings later.
                    wtgErr = model.Wtg.Error; model.Wtg = null;
                }
            }
            else Console.WriteLine("(同一地图下没找到 war3map.wtg)");
            // war3map.wtg 读不到或解析失败 → 从 war3map.j 的「触发器块」合成一份触发器视图
            // 避免「没有触发器模型」导致的一次性/剧情/设计掉落/条件锁死 全部不生效
            if (model.Wtg == null || !model.Wtg.Ok)
            {
                string lost = model.Wtg != null ? model.Wtg.Error : "";
                var jw = JLedger.Build(model.Lines, path);
                if (jw != null && jw.Ok)
                {
                    model.Wtg = jw;
                    Console.WriteLine("触发器(由 war3map.j 合成): " + model.Wtg.Triggers.Count + " 个（无分类，派发关系 " + model.Wtg.CalledBy.Count + " 条）" + (lost.Length > 0 ? "；原 wtg: " + lost : ""));
                }
                else
                {
                    Console.WriteLine("[警告] 从 war3map.j 合成触发器模型也失败: " + (jw != null ? jw.Error : "null") + (lost.Length > 0 ? "（原 wtg: " + lost + "）" : "") + "（本次只做 J 分析）");
                    model.Wtg = null;
                }
            }
            model.Obj = (pack != null && pack.Obj != null) ? pack.Obj : ObjTable.LoadFromNear(path);
            if (model.Obj != null && pack != null && pack.ObjSource.Length > 0) model.Obj.SourceNote = pack.ObjSource;
            // Object data is kept only if it loaded or has standard names. Otherwise it is set to
            // null, so later steps skip name lookup.
            if (model.Obj != null && (model.Obj.Loaded || model.Obj.StdCount > 0))
            {
                Console.WriteLine("物体数据: 单位 " + model.Obj.Unit.Count + " / 技能 " + model.Obj.Ability.Count + " / 物品 " + model.Obj.Item.Count + " / 魔法效果 " + model.Obj.Buff.Count + " / 科技 " + model.Obj.Upgrade.Count
                    + "  （共 " + model.Obj.Total + " 个对象）" + (model.Obj.StdCount > 0 ? "；标准对象名称表 " + model.Obj.StdCount + " 条" : ""));
                if (model.Obj.Error.Length > 0) Console.WriteLine("[警告] 物体数据: " + model.Obj.Error);
            }
            else { Console.WriteLine("(没找到 table\\*.ini 与标准名称表，本次不做名称解析)"); model.Obj = null; }
            Console.WriteLine("分析中...");
            // 把 JASS 里的触发器块与编辑器的触发器按名字接上桥
            model.Bridge = TriggerBridge.Build(model.Lines, model.Wtg);
            Console.WriteLine("触发器桥接: J 侧 " + model.Bridge.Sections.Count + " 个触发器块，与编辑器对上 " + model.Bridge.Matched + " / " + model.Bridge.WtgTotal);
            var found = new List<Finding>();
            // Rule order: script analysis, trigger rules, cross filtering, then JToGui.Enrich,
            // which fills in locations and editor-style evidence for the findings that already
            // exist.
            Analyzer.Run(model, found);
            TriggerRules.Run(model, found);
            TriggerRules.CrossFilter(model, found);
            // J→WTG 翻译：按证据里的函数名还原定位，把证据翻成编辑器里的写法
            int gui0, segs0; JToGui.Enrich(model, found, out gui0, out segs0);
            if (gui0 > 0 || segs0 > 0) Console.WriteLine("J→WTG 翻译: 按证据里的函数名还原定位 " + gui0 + " 条；证据翻成编辑器节点 " + segs0 + " 条");
            // The notices below are added only for map packages or a project's map\war3map.j, not
            // for a loose script.
            string norm = path.Replace('/', '\\').ToLowerInvariant();
            // 只对地图包 / 工程里的 map\war3map.j 报触发器模型缺失的提示
            if (pack != null || norm.EndsWith("\\map\\war3map.j"))
            {
                if (model.Wtg == null || !model.Wtg.Ok)
                {
                    found.Add(new Finding { Category = "泄露", Severity = "提示", Title = "没读到 war3map.wtg，也未能从 war3map.j 合成触发器模型：触发器侧过滤没生效，本次结论数偏高（别据此下判断）", Evidence = "本次只做了 J 侧分析（缺 war3map.wtg，且 war3map.j 里没有 `// Trigger:` 触发器块可合成）。检查器有一大半判定靠触发器内容：一次性 / 剧情 / 设计掉落 /「条件锁死单位类型」这些降级全跑不了。\n实测（终末圣典1.06）：有 wtg 时 泄露类 160 条，缺 wtg 时 311 条。\n注意：w3x2lni 把触发器转换成功后会把 map\\war3map.wtg 从工程目录删掉（换成 trigger\\ 下的 .lml）——这种常见情形现在已经能自动从 war3map.j 补回来，不会再出现本条。", Advice = "确认 war3map.j 与地图同目录且带 `// Trigger:` 注释块；或改拖同名的 .w3x 地图包重测。" });
                }
            }
            // war3map.wtg 存在但解析失败 → 改用 j 合成；没读到 wtg → 说明已由 j 合成
            if (pack != null || norm.EndsWith("\\map\\war3map.j"))
            {
                if (model.Wtg != null && model.Wtg.Ok == false) { }
                else if (model.Wtg != null && model.Wtg.FromJ && wtgErr.Length > 0)
                    found.Add(new Finding { Category = "崩图", Severity = "提示", Title = "war3map.wtg 存在但解析失败（缺 GUI 定义）→ 已改用「由 war3map.j 合成」的模型", Evidence = "错误：" + wtgErr + "\n原因通常是地图用了**自定义的 GUI 函数 / 条件**，而工具自带的 TriggerData 里没有这条定义 —— 解析器读不出它的参数个数，只能整份放弃（编辑器侧的分类、变量、动作节点全丢，退化成 J 合成）。\n实测（轮回圣典Ⅰ，2026-09-14）：只缺 `FDisBtwCoords` 一条 → 同一张图「完整路径」与「J 合成」两跑结果差很多（卡顿 25 vs 12、崩图 8 vs 10、泄露 315 vs 248）。", Advice = "把缺的那条定义补进 **TriggerData\\extra\\**（例如 call.txt 里写 `[FDisBtwCoords]` + 4 个 real 参数），重跑即走完整路径。（`WtgRanges.exe` 与本检查器共用同一套表，补一次两边都受益。）" });
                else if (model.Wtg != null && model.Wtg.FromJ)
                    found.Add(new Finding { Category = "泄露", Severity = "提示", Title = "没读到 war3map.wtg：触发器侧信息已由 war3map.j 合成（分类缺失，少数按分类判定的结论会略严）", Evidence = "本次没找到 war3map.wtg（常见于直接拖 lni 工程目录：w3x2lni 转换成功后会把 map\\war3map.wtg 删掉，只留 trigger\\ 下的 .lml），检查器已改为**从 war3map.j 现场合成触发器模型**：名字 / 变量 / 事件 / 条件 / 动作 / 派发关系（含“检查条件 vs 无视条件”）都能复原，因此一次性、剧情、设计掉落、条件锁死单位类型这些降级照常生效。\n唯一拿不回来的是**分类（目录树）**，它只影响“意图词”里的少量判定（按名字关键词仍可判），不影响上面的降级。", Advice = "想 100% 对齐编辑器判定，可把同名 .w3x 里的 war3map.wtg 放回 map\\ 下重测；否则本次结论可直接用。" });
            }
            // 给每条结论标上它属于哪类写法（整类豁免按它挑）
            foreach (var f in found) f.Kind = Exempt.KindOf(model, f);
            // 应用豁免档案：被豁免的结论不报，但归到报告页的「豁免」分类里，不会静默消失
            var allFound = new List<Finding>(found);
            string profName; int ruleCount; List<string> bindIds;
            var exempted = Exempt.Apply(model, path, _exempt, found, out profName, out ruleCount, out bindIds);
            // Reporter reads these static settings inside Html, so they must be set before it is
            // called. Render sets them again for the same reason.
            Reporter.Exempted = exempted;
            Reporter.ExemptIds = bindIds;
            Reporter.ExemptProfile = profName;
            Reporter.ExemptKinds = Exempt.KindsOfProfile(profName);
            if (profName.Length > 0) Console.WriteLine("豁免档案: " + profName + "（规则 " + ruleCount + " 条，命中 " + exempted.Count + " 条结论，已从报警里忽略）");
            // The hotspot board is computed after exemptions, so it reflects only the findings
            // that remain. Exempting down to one leak finding makes it disappear.
            Analyzer.CheckHotspots(model, found);
            SortFindings(found);
            int a = 0, b = 0, c = 0, d = 0;
            foreach (var f in found) { if (f.Severity == "高危") a++; else if (f.Severity == "中危") b++; else if (f.Severity == "低危") c++; else d++; }
            Console.WriteLine();
            Console.WriteLine("发现: 高危 " + a + " / 中危 " + b + " / 低危 " + c + " / 提示 " + d);
            // 每类写法各命中几条
            var kindCount = new StringBuilder();
            // Tallies the remaining findings by kind in the order of Exempt.KINDS, listing only
            // kinds with at least one hit.
            foreach (string kd in Exempt.KINDS)
            {
                int cnt = 0;
                foreach (var f in found) if (f.Kind == kd) cnt++;
                if (cnt > 0) kindCount.Append(kindCount.Length > 0 ? " / " : "").Append(kd).Append(" ").Append(cnt);
            }
            if (kindCount.Length > 0) Console.WriteLine("可整类静默的写法: " + kindCount);
            // 设环境变量 WMC_KIND_DEBUG=1 时列出每类写法的前几条
            if (Environment.GetEnvironmentVariable("WMC_KIND_DEBUG") == "1")
            {
                foreach (string kd in Exempt.KINDS)
                {
                    var ks = new List<Finding>();
                    foreach (var f in found) if (f.Kind == kd) ks.Add(f);
                    Console.WriteLine("  [" + kd + "] 共 " + ks.Count);
                    for (int i = 0; i < ks.Count && i < 4; i++)
                    {
                        string tk = Exempt.TrigOf(model, ks[i]); if (tk.Length == 0) tk = ks[i].TriggerKey.Length > 0 ? ks[i].TriggerKey : "(未定位)";
                        Console.WriteLine("     " + tk + "  |  " + ks[i].Title);
                    }
                }
            }
            // Only high and medium findings are listed on the console; the report contains them
            // all.
            foreach (var f in found)
                if (f.Severity == "高危" || f.Severity == "中危")
                    Console.WriteLine("  [" + f.Severity + "][" + f.Category + "] " + f.Title + "  | 触发器: " + (f.TriggerKey.Length > 0 ? f.TriggerKey : "(未定位)") + (f.Line > 0 ? "  | 行 " + f.Line : ""));

            // For packages the report file is named after the map, not after the unpacked folder.
            string label = (pack != null && pack.Label.Length > 0) ? pack.Label : Label(path); // 地图包用「地图名」作报告文件名，不用脱壳目录名
            string srcMap = (pack != null && pack.MapPath.Length > 0) ? pack.MapPath : path;

            // 优化器用的目标与基线结论
            Optimizer.ExeDir = AppDomain.CurrentDomain.BaseDirectory; Optimizer.Target = srcMap; Optimizer.OutDir = ResolveOutDir();
            Optimizer.SetBase(new List<Finding>(allFound), srcMap);

            // 交互服务：登记一份报告，页面上改豁免后按同一份模型与结论即时重新生成
            WebSession ses = null;
            // A session is registered only when the service actually started. Its index goes into
            // the page so that rules added from it apply to this report only.
            if (_web && WebUi.Port > 0)
            {
                ses = new WebSession();
                ses.Title = label;
                ses.ProfileName = Exempt.MatchProfile(path, _exempt);
                WebUi.Add(ses);
                Reporter.ServeUrl = WebUi.ApiUrl;
                Reporter.SessionIndex = ses.Index; // 写进「报告页ID = ...」，让这条豁免只作用于本份报告
                Reporter.ExemptTarget = ses.ProfileName.Length > 0 ? ses.ProfileName : label;
            }
            else Reporter.ServeUrl = "";

            string htmlDoc = Reporter.Html(model, found);
            // The rendered card order is copied into Cards. An index posted by the page is looked
            // up in that list.
            if (ses != null) ses.Cards = new List<Finding>(Reporter.LastOrder);

            string outDir = ResolveOutDir();
            string outTs = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string outPath = Path.Combine(outDir, label + "_" + outTs + ".html");
            // Avoids overwriting a report from the same second by adding _2, _3 and so on to the
            // name.
            int oi = 1; while (File.Exists(outPath)) { oi++; outPath = Path.Combine(outDir, label + "_" + outTs + "_" + oi + ".html"); }
            try { File.WriteAllText(outPath, htmlDoc, new UTF8Encoding(true)); }
            catch
            {
                outDir = Path.GetDirectoryName(path);
                outPath = Path.Combine(outDir, label + "_" + outTs + ".html");
                File.WriteAllText(outPath, htmlDoc, new UTF8Encoding(true));
                Console.WriteLine("(检测结果文件夹不可写，已改存到脚本同目录)");
            }
            Console.WriteLine();
            Console.WriteLine("报告目录: " + outDir);
            Console.WriteLine("报告已生成: " + outPath);
            if (_exportJson != null)
            {
                try { Reporter.ExportJson(_exportJson, model, label, found, Reporter.Exempted); Console.WriteLine("处方数据已导出: " + _exportJson); }
                catch (Exception e) { Console.WriteLine("(导出处方数据失败: " + e.Message + ")"); }
            }
            // With a session, the browser is opened once by Main, and on the service address, not
            // on this file.
            if (!_noOpen && ses == null)   // 有交互服务时不打开磁盘上的文件
            {
                try { Process.Start(new ProcessStartInfo(outPath) { UseShellExecute = true }); }
                catch { Console.WriteLine("(自动打开浏览器失败，请手动双击上面的 html 文件)"); }
            }
            if (ses != null)
            {
                // Local copies captured by the closures below, so each session keeps its own
                // model, paths and label.
                var mm = model; string srcPath = path; string lbl = label; string reportPath = outPath;
                ses.Render = () =>
                {
                    // Every render starts from a fresh copy of allFound and re-reads the profile
                    // from disk. It then recomputes hotspots, sorts, renders, refreshes Cards and
                    // rewrites the report file. A failed file write still returns the page.
                    var live = new List<Finding>(allFound);
                    string prof; int rules; List<string> ids;
                    var ex = Exempt.Apply(mm, srcPath, _exempt, live, out prof, out rules, out ids);
                    if (prof.Length == 0) prof = Exempt.MatchProfile(srcPath, _exempt);
                    Reporter.Exempted = ex; Reporter.ExemptIds = ids; Reporter.ExemptProfile = prof;
                    Reporter.ExemptKinds = Exempt.KindsOfProfile(prof);
                    Reporter.ServeUrl = WebUi.ApiUrl; Reporter.SessionIndex = ses.Index;
                    Reporter.ExemptTarget = prof.Length > 0 ? prof : lbl;
                    Analyzer.CheckHotspots(mm, live);
                    SortFindings(live);
                    string doc = Reporter.Html(mm, live);
                    ses.Cards = new List<Finding>(Reporter.LastOrder);
                    ses.ProfileName = prof.Length > 0 ? prof : lbl;
                    try { File.WriteAllText(reportPath, doc, new UTF8Encoding(true)); } catch { }
                    return doc;
                };
                // The optimizer state is shared by every report of this run, so each page's
                // request first points it back at its own map and findings.
                ses.Optimize = delegate(Dictionary<string, string> q) { Optimizer.Target = srcMap; Optimizer.SetBase(new List<Finding>(allFound), srcMap); return Optimizer.Handle(q); };
                // Checks run in this order: profiles switched off, card index out of range, and a
                // card that cannot be exempted, such as the hotspot board. Then a profile is
                // matched or created from the path or label, a rule line with the card's id is
                // added, and the page is re-rendered so that new indices replace the old ones.
                ses.AddExempt = (cardIdx, reason) =>
                {
                    if (_exempt == "!none") return WebUi.Fail("本次用了 --无豁免（关掉了档案），页面上改不了");
                    if (cardIdx < 0 || cardIdx >= ses.Cards.Count) return WebUi.Fail("找不到这条结论（页面可能过期了），刷新一下再试");
                    var hit = ses.Cards[cardIdx];
                    if (!Exempt.CanExempt(hit)) return WebUi.Fail("「累积热点榜」是按其它结论实时算出来的汇总项，豁免它没意义（重渲染又回来）——请直接豁免榜上列出的那几条结论");
                    string prof = Exempt.MatchProfile(srcPath, _exempt);
                    if (prof.Length == 0) prof = Exempt.EnsureProfile(srcPath, lbl);
                    if (prof.Length == 0) return WebUi.Fail("确定不了豁免档案名（地图路径里没有可用作档案名的片段）");
                    string id = Exempt.UiIdOf(mm, hit);
                    string line = Exempt.BuildLine(mm, hit, reason, id);
                    string err;
                    if (!Exempt.AddRule(prof, id, line, out err)) return WebUi.Fail(err);
                    ses.ProfileName = prof;
                    ses.Render();
                    return WebUi.Ok("已豁免并写入 豁免\\" + prof + ".txt：「" + hit.Title + "」");
                };
                // Deletes a rule by the id shown on the cancel button. If no profile matches the
                // path, the session's last profile name is used.
                ses.DelExempt = id =>
                {
                    string prof = Exempt.MatchProfile(srcPath, _exempt);
                    if (prof.Length == 0) prof = ses.ProfileName;
                    string err;
                    if (!Exempt.DelRule(prof, id, out err)) return WebUi.Fail(err);
                    ses.Render();
                    return WebUi.Ok("已取消豁免（档案里那一行已删掉）");
                };
                // The kind must be one of Exempt.KINDS. The profile is chosen the same way as for
                // a single exemption, and the rule id is derived from the kind alone.
                ses.AddKind = (kind, reason) =>
                {
                    if (_exempt == "!none") return WebUi.Fail("本次用了 --无豁免（关掉了档案），页面上改不了");
                    if (kind.Length == 0 || Array.IndexOf(Exempt.KINDS, kind) < 0) return WebUi.Fail("未知的写法类别：" + kind);
                    string prof = Exempt.MatchProfile(srcPath, _exempt);
                    if (prof.Length == 0) prof = Exempt.EnsureProfile(srcPath, lbl);
                    if (prof.Length == 0) return WebUi.Fail("确定不了豁免档案名（地图路径里没有可用作档案名的片段）");
                    string id = Exempt.UiIdOfKind(kind);
                    string line = Exempt.BuildKindLine(kind, reason);
                    string err;
                    if (!Exempt.AddRule(prof, id, line, out err)) return WebUi.Fail(err);
                    ses.ProfileName = prof;
                    ses.Render();
                    return WebUi.Ok("已整类豁免「" + kind + "」，写进 豁免\\" + prof + ".txt（这一类以后都不报）");
                };
                // Removes the whole-kind line from the profile and re-renders.
                ses.DelKind = kind =>
                {
                    string prof = Exempt.MatchProfile(srcPath, _exempt);
                    if (prof.Length == 0) prof = ses.ProfileName;
                    string err;
                    if (!Exempt.DelKind(prof, kind, out err)) return WebUi.Fail(err);
                    ses.Render();
                    return WebUi.Ok("已取消整类豁免「" + kind + "」（档案里那一行已删掉）");
                };
                Console.WriteLine("报告页互交: " + WebUi.UrlFor(ses) + "　（在页面上勾选「豁免」+ 填理由即可写入本图档案）");
            }
        }
        // 报告排序：严重度（高危→中危→低危→提示），同级内再按分类 + 行号
        public static void SortFindings(List<Finding> f)
        {
            // Sorts by severity rank (high, medium, low, then everything else), then by category
            // in ordinal order, then by line number. List.Sort is not stable, so findings that tie
            // on all three may swap places.
            f.Sort(delegate(Finding a, Finding b)
            {
                int c = SevRank(a.Severity).CompareTo(SevRank(b.Severity));
                if (c != 0) return c;
                int d = string.CompareOrdinal(a.Category, b.Category);
                if (d != 0) return d;
                return a.Line.CompareTo(b.Line);
            });
        }

        public Program()
        {
        }

        /// <summary>
        /// A null or empty name counts as generic, so Label keeps climbing to the parent folders.
        /// </summary>
        private static bool IsGenericDir(string n)
        {
            if (n == null) return true;
            string s = n.ToLowerInvariant();
            return s == "" || s == "map" || s == "maps" || s == "script" || s == "scripts"
                || s == "war3map" || s == "地图" || s == "src" || s == "triggers"
                || s == "output" || s == "bin" || s == "dist" || s == "temp" || s == "tmp";
        }

        // 报告文件名：文件名太通用（map / war3map 之类）就往上找最多 5 层目录名，再去掉非法字符
        private static string Label(string path)
        {
            // Trace for ...\MyMap\map\war3map.j: "war3map" is generic, the parent "map" is
            // generic, so "MyMap" is returned. At most five parent folders are tried; if all are
            // generic, the base name is used anyway.
            string bn = Path.GetFileNameWithoutExtension(path);
            if (IsGenericDir(bn))
            {
                string parent = Path.GetDirectoryName(path);
                for (int i = 0; i < 5 && parent != null; i++)
                {
                    string pn = Path.GetFileName(parent);
                    if (!IsGenericDir(pn)) return San(pn);
                    parent = Path.GetDirectoryName(parent);
                }
            }
            return San(bn);
        }

        /// <summary>
        /// Invalid file-name characters become '_'. The result is trimmed, cut to 60 characters,
        /// and replaced by "脚本" when null or empty.
        /// </summary>
        private static string San(string s)
        {
            if (s == null) return "脚本";
            char[] bad = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                bool ok = true;
                for (int k = 0; k < bad.Length; k++)
                    if (s[i] == bad[k]) { ok = false; break; }
                sb.Append(ok ? s[i] : '_');
            }
            string r = sb.ToString().Trim();
            if (r.Length == 0) return "脚本";
            if (r.Length > 60) r = r.Substring(0, 60);
            return r;
        }

        /// <summary>
        /// Any unknown severity ranks 3, the same as info, so it sorts last.
        /// </summary>
        private static int SevRank(string s)
        {
            if (s == "高危") return 0;
            if (s == "中危") return 1;
            if (s == "低危") return 2;
            return 3;
        }
        // 读入文本：优先按 UTF-8 解码；不是 UTF-8 就退回 GBK
        public static string ReadSmart(string path)
        {
            // Reads the whole file. I/O errors reach the caller, and each caller catches them.
            return DecodeSmart(File.ReadAllBytes(path));
        }
        // 直接解码内存里的一段字节（不必先落盘）
        public static string DecodeSmart(byte[] b, int off, int len)
        {
            // When the range covers the whole array, no copy is made.
            if (off == 0 && len == b.Length) return DecodeSmart(b);
            byte[] buf = new byte[len];
            Buffer.BlockCopy(b, off, buf, 0, len);
            return DecodeSmart(buf);
        }

        public static string DecodeSmart(byte[] b)
        {
            // 1) 严格 UTF-8
            try { return new UTF8Encoding(false, true).GetString(b); }
            catch { }
            // 2) 宽容 UTF-8：UTF-8 里夹着少量残缺字节时，替换字符占比 <=15% 就仍当作 UTF-8 用
            try
            {
                // Lenient UTF-8 replaces bad bytes with U+FFFD. It is accepted when at most 15% of
                // the characters are replacements: 150 out of 1000 passes, 151 does not.
                string s = Encoding.UTF8.GetString(b);
                int err = 0;
                for (int i = 0; i < s.Length; i++) if (s[i] == '\uFFFD') err++;
                if (s.Length > 0 && err * 100 <= s.Length * 15) return s;
            }
            catch { }
            // 3) 按 GBK 读（旧版简体地图脚本的常态）
            try { return Encoding.GetEncoding(936).GetString(b); }
            catch { }
            return Encoding.GetEncoding(1252).GetString(b);
        }
    }
}
