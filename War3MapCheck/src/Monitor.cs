/*
 * Runs a background tray monitor that watches the clipboard and the foreground dialog for text
 * that scores as JASS, then shows a Chinese rendering in a floating topmost window. Run hides the
 * console and starts an STA thread whose message loop owns the tray icon, its menu and a 500 ms
 * timer. Each tick polls the clipboard and then the foreground dialog, both on that one thread, so
 * the static fields below are touched only from it. Both pollers pass their text to LooksLikeJass
 * and then to ShowTranslation, which calls TranslateToChinese and fills a reused TransForm.
 * SelfTest runs the same detector, translator and window once and reports the result on the
 * console.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace War3MapCheck
{
    /// <summary>
    /// 自动监听（后台常驻）：你把一段 JASS 复制/弹窗报错出来，小窗就弹出中文译文。
    /// </summary>
    internal static class Monitor
    {
        private const int WM_GETTEXT = 0x000D;
        private const int WM_GETTEXTLENGTH = 0x000E;

        [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int n);
        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr wp, StringBuilder lp);
        [DllImport("user32.dll")] private static extern int SendMessage(IntPtr h, int msg, IntPtr wp, IntPtr lp);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr h, EnumProc cb, IntPtr l);
        private delegate bool EnumProc(IntPtr h, IntPtr l);

        /// <summary>
        /// Context model built by Program.BuildCtxModel. It stays null when no path is given or the
        /// build fails, and is passed unchanged to the block renderer and the per-line translation.
        /// </summary>
        private static Model _ctx;
        private static bool _paused;
        private static bool _watchDialogs = true;
        private static string _lastClip = "";
        /// <summary>
        /// Foreground dialog handles that have already been read. A handle is added whether or not
        /// its text turned out to be JASS.
        /// </summary>
        private static readonly HashSet<IntPtr> _seenDlg = new HashSet<IntPtr>();

        /// <summary>
        /// Returns only after the UI thread's message loop ends, which happens through the Exit
        /// menu item; the return value is always 0.
        /// </summary>
        public static int Run(string ctxPath)
        {
            if (ctxPath != null && ctxPath.Length > 0)
            {
                string note;
                _ctx = Program.BuildCtxModel(ctxPath, out note);
                Console.WriteLine("上下文: " + (_ctx != null ? note : "没用上（" + note + "）"));
            }
            var ch = GetConsoleWindow();
            // A show command of 0 hides the console window, leaving only the tray icon visible.
            if (ch != IntPtr.Zero) ShowWindow(ch, 0);
            var th = new Thread(UiLoop);
            // WinForms controls and the clipboard need a single-threaded apartment. Join blocks
            // the caller until Application.Exit stops the loop.
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
            th.Join();
            return 0;
        }

        private static void UiLoop()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            _tray = new NotifyIcon();
            try
            {
                var ic = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                _tray.Icon = ic != null ? ic : SystemIcons.Application;
            }
            catch { _tray.Icon = SystemIcons.Application; }
            _tray.Text = "JASS 自动翻译：监听中（复制 JASS 即出中文）";
            var menu = new ContextMenuStrip();
            menu.Items.Add("立即翻译剪贴板里的内容", null, delegate(object a, EventArgs b) { PollClipboard(true); });
            _miPause = new ToolStripMenuItem("暂停监听");
            _miPause.Click += delegate(object a, EventArgs b)
            {
                _paused = !_paused;
                _miPause.Checked = _paused;
                _miPause.Text = _paused ? "继续监听" : "暂停监听";
                TrayTip(_paused ? "已暂停" : "继续监听中");
            };
            menu.Items.Add(_miPause);
            var miDlg = new ToolStripMenuItem("也监听报错弹窗（实验）");
            miDlg.CheckOnClick = true;
            miDlg.Checked = true;
            miDlg.CheckedChanged += delegate(object a, EventArgs b) { _watchDialogs = miDlg.Checked; };
            menu.Items.Add(miDlg);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("退出", null, delegate(object a, EventArgs b) { Application.Exit(); });
            _tray.ContextMenuStrip = menu;
            _tray.Visible = true;
            _tray.DoubleClick += delegate(object a, EventArgs b) { PollClipboard(true); };
            // A WinForms timer raises Tick on the UI thread, so polls never overlap with each
            // other or with the menu handlers.
            var tm = new System.Windows.Forms.Timer { Interval = 500 };
            tm.Tick += delegate(object a, EventArgs b)
            {
                PollClipboard(false);
                PollDialogs();
            };
            tm.Start();
            TrayTip("已开始监听：复制一段 JASS（例如报错弹窗里那几行）就会自动弹出中文译文。");
            Application.Run();
        }

        private static void TrayTip(string s)
        {
            try
            {
                if (_tray != null)
                {
                    _tray.BalloonTipTitle = "JASS 自动翻译";
                    _tray.BalloonTipText = s;
                    _tray.ShowBalloonTip(2500);
                }
            }
            catch { }
        }

        /// <summary>
        /// A forced poll skips both the pause check and the unchanged-text check. An empty
        /// clipboard returns before _lastClip is touched.
        /// </summary>
        private static void PollClipboard(bool force)
        {
            if (_paused && !force) return;
            var s = Program.ClipGet();
            if (s.Length == 0) return;
            // _lastClip is updated even when the text is not JASS. Only a forced poll (menu item
            // or double-click) translates an unchanged clipboard again.
            if (s == _lastClip && !force) return;           // 不处理同一份（否则你复制同一段会反复窗体）
            _lastClip = s;
            if (!LooksLikeJass(s)) return;
            ShowTranslation("剪贴板", s);
        }

        /// <summary>
        /// Only the current foreground window is examined, and only if it has the standard dialog
        /// class "#32770" and is visible.
        /// </summary>
        private static void PollDialogs()
        {
            if (_paused || !_watchDialogs) return;
            var h = GetForegroundWindow();
            if (h == IntPtr.Zero) return;
            if (_seenDlg.Contains(h)) return;
            var sb = new StringBuilder(64);
            GetClassName(h, sb, sb.Capacity);
            if (sb.ToString() != "#32770") return;       // 不是对话框
            if (!IsWindowVisible(h)) return;
            var blob = CollectWindowText(h);
            // Marking the handle before the JASS test means a non-JASS dialog is also not read
            // again on later ticks.
            _seenDlg.Add(h);
            if (!LooksLikeJass(blob)) return;
            ShowTranslation("报错弹窗", blob);
        }

        private static readonly List<string> _collect = new List<string>();
        // 子窗枚举回调要一个稳定的引用（不能每次 new delegate 传进去）
        private static readonly EnumProc _enumKeepAlive = new EnumProc(OnChild);
        /// <summary>
        /// Callback for EnumChildWindows; returning false stops the enumeration. Once more than 60
        /// texts are gathered it stops, so the list holds at most 61. Windows whose text length is
        /// outside 1..100000 are skipped, but enumeration goes on.
        /// </summary>
        private static bool OnChild(IntPtr h, IntPtr l)
        {
            if (_collect.Count > 60) return false;
            var len = (int)SendMessage(h, WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero);
            if (len <= 0 || len > 100000) return true;
            var sb = new StringBuilder(len + 2);
            // The wParam of WM_GETTEXT is the buffer size in characters. A capacity of len + 2
            // leaves room for the terminating null.
            SendMessage(h, WM_GETTEXT, (IntPtr)sb.Capacity, sb);
            var t = sb.ToString();
            if (t.Trim().Length > 0) _collect.Add(t);
            return true;
        }
        /// <summary>
        /// Fills the shared _collect list, which is cleared first, through the kept-alive delegate.
        /// The result is the window title on the first line, followed by each non-blank child text
        /// on its own line.
        /// </summary>
        private static string CollectWindowText(IntPtr h)
        {
            _collect.Clear();
            try { EnumChildWindows(h, _enumKeepAlive, IntPtr.Zero); }
            catch { }
            var sb = new StringBuilder();
            var titleSb = new StringBuilder(512);
            GetWindowText(h, titleSb, titleSb.Capacity);
            sb.AppendLine(titleSb.ToString());
            foreach (var x in _collect) sb.AppendLine(x);
            return sb.ToString();
        }

        // === 判据（怎么区分"正常代码"和"JASS 报错的那几行"）===
        // 规则：按 JASS 信号打分，总分 >= 3 才当作是 JASS
        internal static bool LooksLikeJass(string s)
        {
            // Scores signals and needs a total of 3. For example, "call Foo(x)" scores 3 and
            // passes on its own. "set udg_a = 1" scores only 1 for udg_ plus 1 for the set
            // pattern, so it fails. Trimmed text shorter than 12 characters is rejected outright.
            if (s == null) return false;
            var t = s.Trim();
            if (t.Length < 12) return false;
            int sig = 0;
            if (Regex.IsMatch(t, @"\bcall\s+[A-Za-z_]\w*\s*\(")) sig += 3;
            if (t.IndexOf("endfunction", StringComparison.Ordinal) >= 0) sig += 3;
            // Multiline makes ^ match at each line start, so any line opening with if, endif,
            // loop, function, globals or } earns these points.
            if (Regex.IsMatch(t, @"^\s*(end)?(if|loop|function|globals|\})", RegexOptions.Multiline)) sig += 2;
            if (t.IndexOf("war3map.j", StringComparison.Ordinal) >= 0) sig += 2;
            if (t.IndexOf("YDLOC", StringComparison.Ordinal) >= 0 || t.IndexOf("ydl_", StringComparison.Ordinal) >= 0) sig += 2;
            if (t.IndexOf("udg_", StringComparison.Ordinal) >= 0) sig += 1;
            if (Regex.IsMatch(t, @"\b(exitwhen|endif|endloop|then|set\s+\w+\s*=)")) sig += 1;
            return sig >= 3;
        }

        // === 把一段 JASS 翻成中文 ===
        internal static string TranslateToChinese(string text)
        {
            // CR LF and lone CR are both turned into LF first, so every kind of line ending splits
            // the same way.
            var lines = new List<string>();
            foreach (var l in text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n')) lines.Add(l);
            var sb = new StringBuilder();
            // The whole block is rendered in one call; each output line the renderer emits is
            // appended, and trailing whitespace is trimmed afterward.
            Program.RenderEditorBlock(_ctx, lines, delegate(string ln) { sb.AppendLine(ln); });
            var cn = sb.ToString().TrimEnd();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var names = new List<string>();
            foreach (var a in lines)
            {
                // Each trimmed line is also translated on its own. Empty results and names already
                // seen (ordinal comparison) are dropped.
                var t = a.Trim();
                var n = JToGui.TranslateOne(_ctx, t);
                if (n.Length == 0 || !seen.Add(n)) continue;
                names.Add("· " + n);
            }
            // The name list is appended only when there are between 1 and 12 distinct names; a
            // longer list is omitted.
            if (names.Count > 0 && names.Count <= 12) cn = cn + "\n\n-- 逐句节点名 --\n" + string.Join("\n", names.ToArray());
            return cn;
        }

        private static void ShowTranslation(string from, string text)
        {
            string cn;
            // A translation failure becomes the displayed text, so the window still opens and
            // shows the error message.
            try { cn = TranslateToChinese(text); }
            catch (Exception e) { cn = "（翻译出错：" + e.Message + "）"; }
            if (cn.Trim().Length == 0) { TrayTip("这段没认出来（不像编辑器里的节点），已跳过。"); return; }
            // The window is reused across translations. Closing it only hides it, so it is
            // recreated only after it has been disposed.
            if (_win == null || _win.IsDisposed) _win = new TransForm();
            // The header counts lines of the original text, splitting on LF after CR LF is
            // normalized.
            var lines = text.Replace("\r\n", "\n").Split('\n').Length;
            _win.SetText(cn, "来自" + from + " · 原文 " + lines + " 行");
            if (!_win.Visible) _win.Show();
            _win.BringToFront();
        }

        // ========== 监听：自测 =====================
        // 把判定逻辑和翻译逻辑单独跑一次，结果写到控制台。
        public static int SelfTest()
        {
            // The detector should accept this sample. "call SaveReal(" gives 3, YDLOC gives 2, a
            // line starting with endif gives 2, and then/endif gives 1, for a total of 8.
            string sample =
                "if ( ( LoadStr(YDHT, GetHandleId(LoadPlayerHandle(YDLOC, GetHandleId(GetTriggeringTrigger()) * ydl_localvar_step, 0x3455ABD9)), 0x874413BE) == \"商贸论谕\" ) ) then\n" +
                "\tcall SaveReal(YDLOC, GetHandleId(GetTriggeringTrigger()) * ydl_localvar_step, 0x4368BDEF, ( LoadReal(YDLOC, GetHandleId(GetTriggeringTrigger()) * ydl_localvar_step, 0x4368BDEF) * ( 1.00 - 0.20 ) ))\n" +
                "else\n" +
                "endif";
            if (!LooksLikeJass(sample))
            {
                Console.WriteLine("[监听自测] FAIL：判据没认出这段 JASS");
                return 1;
            }
            var cn = TranslateToChinese(sample);
            Console.WriteLine("[监听自测] 译文：");
            Console.WriteLine(cn);
            // The check passes only if the output contains the multi-condition if label, the slot
            // label carrying the hex key, and the arithmetic kept verbatim.
            bool ok = cn.IndexOf("如果 - 多项条件", StringComparison.Ordinal) >= 0
                && cn.IndexOf("局变槽 0x4368BDEF", StringComparison.Ordinal) >= 0
                && cn.IndexOf("1.00 - 0.20", StringComparison.Ordinal) >= 0;
            Console.WriteLine("[监听自测] 译文断言（如果 / 局变槽 / 算式保留）：" + (ok ? "OK" : "FAIL"));

            // 再测一次：真把小窗弹出来，确认它真能动
            var th = new Thread(delegate()
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Sets the same static _tray and _win fields that the monitor uses, on its own STA
                // thread with its own message loop.
                _tray = new NotifyIcon();
                try { _tray.Icon = SystemIcons.Application; } catch { }
                _tray.Text = "JASS 自动翻译（自测中）";
                _tray.Visible = true;
                _win = new TransForm();
                _win.SetText(cn, "自测 · 来自剪贴板 · 原文 " + sample.Replace("\r\n", "\n").Split('\n').Length + " 行");
                _win.Show();
                Console.WriteLine("[监听自测] 小窗已弹出：可见=" + _win.Visible + "　尺寸=" + _win.Width + "x" + _win.Height);
                if (!_win.Visible) ok = false;
                // The test window stays up for 4 seconds, then the timer stops itself and ends
                // this thread's loop.
                var t2 = new System.Windows.Forms.Timer { Interval = 4000 };
                t2.Tick += delegate { t2.Stop(); Application.Exit(); };
                t2.Start();
                Application.Run();
            });
            th.SetApartmentState(ApartmentState.STA);
            // The thread may clear ok. Join makes sure that change is seen before the final
            // verdict is printed.
            th.Start();
            th.Join();
            Console.WriteLine(ok ? "[监听自测] PASS" : "[监听自测] FAIL");
            return ok ? 0 : 1;
        }

        private static TransForm _win;
        private static NotifyIcon _tray;
        private static ToolStripMenuItem _miPause;
    }

    /// <summary>浮动中文小窗：自动跟着出，不用你手动打开。</summary>
    internal sealed class TransForm : UiForm
    {
        private readonly TextBox _box = new TextBox();
        private readonly Label _head = new Label();
        /// <summary>
        /// Builds a borderless-style, topmost tool window that does not appear in the taskbar. It
        /// has a header label, a read-only wrapping text box, and a bottom bar with copy and close
        /// buttons.
        /// </summary>
        public TransForm()
        {
            Text = "JASS → 中文";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(680, 420);
            MinimizeBox = false;
            BackColor = Color.White;
            _head.Dock = DockStyle.Top; _head.Height = 26;
            _head.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            _head.Padding = new Padding(8, 0, 0, 0);
            _head.ForeColor = Color.FromArgb(70, 70, 70);
            _box.Multiline = true; _box.ReadOnly = true; _box.ScrollBars = ScrollBars.Vertical;
            _box.WordWrap = true; _box.BorderStyle = BorderStyle.FixedSingle;
            _box.Font = new Font("Consolas", 10f);
            _box.Dock = DockStyle.Fill; _box.BackColor = Color.White;
            var panel = new Panel { Dock = DockStyle.Bottom, Height = 38 };
            var copy = new Button { Text = "复制中文", Width = 96, Height = 26, Left = 8, Top = 6 };
            copy.Click += delegate
            {
                // After a successful copy the window title changes to a notice. Clipboard errors
                // are swallowed.
                try { System.Windows.Forms.Clipboard.SetText(_box.Text); Text = "已复制到剪贴板"; } catch { }
            };
            var close = new Button { Text = "关闭", Width = 72, Height = 26, Left = 110, Top = 6 };
            // Hiding instead of closing keeps the form alive, so ShowTranslation can show it
            // again.
            close.Click += delegate { Hide(); };
            panel.Controls.Add(copy); panel.Controls.Add(close);
            // Docking is laid out in reverse order of adding. Because the fill box is added first,
            // it takes only the space left after the bottom panel and the top header.
            Controls.Add(_box); Controls.Add(panel); Controls.Add(_head);
        }
        /// <summary>
        /// Sizes the window to the text and anchors it 16 px from the bottom-right of the primary
        /// screen's working area. Width is a third of that area, kept between 420 and 680; a
        /// 1920-wide area gives 640. Height comes from the line count plus 2, kept between 6 and 24
        /// rows of 22 px. For 10 lines that is 12 rows, so need = 22*12 + 20 = 284 and Height = 64
        /// + 284 = 348, capped at the working height minus 120 and never below 200.
        /// </summary>
        public void SetText(string cn, string head)
        {
            _head.Text = head;
            _box.Text = cn;
            _box.SelectionStart = 0; _box.SelectionLength = 0;
            var wa = Screen.PrimaryScreen.WorkingArea;
            var w = Math.Min(680, Math.Max(420, wa.Width / 3));
            Width = w;
            var need = 22 * Math.Max(6, Math.Min(24, cn.Split('\n').Length + 2)) + 20;
            Height = Math.Max(200, 64 + Math.Min(wa.Height - 120, need));
            Left = wa.Right - Width - 16;
            Top = wa.Bottom - Height - 16;
        }
    }
}
