/*
 * Runs an analysis of a Warcraft III map package on a pool thread and shows its findings in a
 * filterable list, a per-trigger summary panel and a rich-text detail pane. Analyses, single
 * fixes, whole-map runs and re-checks all run as background work whose callback is posted back
 * with BeginInvoke, and the shared _busy flag keeps them from overlapping. Fixes go to a working
 * copy whose path is derived from the map path in the text box, and that path stays the key for
 * the detail pane, fixes and exports. Exemptions are written to a per-map profile file and are
 * also held in an in-memory set that the list filter reads. Export builds CSV or HTML from the
 * rows that passed the current filters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace War3MapCheck
{
    // 检查 + 优化主窗口：
    //   1. 把每条结论挂到地图里的编辑器触发器上
    //   2. 能做的「存疑动作」直接做掉（原图不动，改在工作副本上）
    //   3. 做不掉的明确列出来
    class 主窗口 : UiForm
    {
        /// <summary>
        /// Set while the trigger combo box is rebuilt. The combo handlers and the summary-panel
        /// handler check it, so clearing and reselecting items does not call 填列表 again while 填列表 is
        /// still running.
        /// </summary>
        bool _刷新触发器下拉中;
        /// <summary>
        /// True while an analysis, single fix, whole-map run or re-check is in flight. 开始分析,
        /// 优化这一条_点了, 一键优化_点了 and 重置副本 return without a message when it is set, and every background
        /// callback clears it.
        /// </summary>
        bool _busy;
        readonly TextBox _map = new TextBox();
        readonly Label _status = new Label();
        readonly ListView _list = new ListView();
        readonly RichTextBox _detail = new RichTextBox();
        readonly TextBox _log = new TextBox();
        readonly CheckBox _cHi = new CheckBox(), _cMid = new CheckBox(), _cLow = new CheckBox(), _cInfo = new CheckBox(), _onlyFixable = new CheckBox();
        readonly ComboBox _cmbCat = new ComboBox(), _cmbTrig = new ComboBox(), _cmbEx = new ComboBox();
        readonly TextBox _kw = new TextBox();
        readonly Label _cnt = new Label();
        /// <summary>
        /// Findings that passed the filters in the last 填列表, kept in _findings order rather than
        /// the on-screen sort order, so an export follows the analysis order.
        /// </summary>
        readonly List<Finding> _shown = new List<Finding>();
        readonly ListView _lvTrig = new ListView();
        readonly Button _btnCsv = new Button(), _btnHtml = new Button(), _btnExMgr = new Button();
        /// <summary>
        /// Full result of the latest analysis. It is replaced wholesale, not merged, each time an
        /// analysis finishes, including the run on the working copy after a whole-map fix.
        /// </summary>
        List<Finding> _findings = new List<Finding>();
        readonly Button _btnAnalyze = new Button(), _btnFixOne = new Button(), _btnFixAll = new Button(), _btnOpenWs = new Button(), _btnEnv = new Button(), _btnReset = new Button(), _btnExempt = new Button();
        /// <summary>
        /// Session-only exemption marks, matched with Finding's own equality. 取消豁免 removes entries
        /// here and leaves the profile file alone, so only the file carries an exemption into a
        /// later analysis.
        /// </summary>
        readonly HashSet<Finding> _已豁免 = new HashSet<Finding>();
        static readonly Color 红 = Color.FromArgb(190, 20, 20);
        static readonly Color 灰 = Color.FromArgb(110, 110, 110);

        public 主窗口(string map)
        {
            // The title shows the assembly version cut to three parts, or "?" when no version is
            // available.
            Text = "War3Map 检查器 v" + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?") + " —— 检查 + 优化（直接改 war3map.wtg，原图不动）";
            Font = new Font("Microsoft YaHei", 9f);
            ClientSize = new Size(1560, 920);
            StartPosition = FormStartPosition.CenterScreen;
            AllowDrop = true;
            MinimumSize = new Size(1150, 680);

            var top = new Panel { Dock = DockStyle.Top, Height = 78, Padding = new Padding(10, 8, 10, 4) };
            var row1 = new Panel { Dock = DockStyle.Top, Height = 30 };
            var lblMap = new Label { Text = "地图包", Dock = DockStyle.Left, Width = 60, TextAlign = ContentAlignment.MiddleLeft };
            var flTop = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 240, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 1, 0, 0) };
            var btnPick = new Button { Text = "选择地图…", Width = 100, Height = 27 }; btnPick.Click += (a, b) => 选地图();
            // Starts disabled; picking, dropping or passing a map path enables it.
            _btnAnalyze.Text = "开始分析"; _btnAnalyze.Width = 110; _btnAnalyze.Height = 27; _btnAnalyze.Enabled = false; _btnAnalyze.Click += (a, b) => 开始分析();
            flTop.Controls.Add(_btnAnalyze); flTop.Controls.Add(btnPick);
            _map.Dock = DockStyle.Fill; _map.ReadOnly = true;
            row1.Controls.Add(lblMap); row1.Controls.Add(flTop); row1.Controls.Add(_map);
            _status.Dock = DockStyle.Fill; _status.ForeColor = Color.FromArgb(60, 60, 60);
            _status.Text = "把 .w3x 拖进窗口，或点「选择地图…」。分析约 1 分钟（与检查器同一套判定）。";
            top.Controls.Add(_status); top.Controls.Add(row1);

            // 筛选条。主按钮放右边（整图优化 / 导出 / 豁免档案）。
            var filt = new Panel { Dock = DockStyle.Top, Height = 66, Padding = new Padding(10, 4, 10, 2) };
            _cHi.Text = "高危"; _cHi.Checked = true; _cHi.Location = new Point(10, 7); _cHi.AutoSize = true;
            _cMid.Text = "中危"; _cMid.Checked = true; _cMid.Location = new Point(70, 7); _cMid.AutoSize = true;
            _cLow.Text = "低危"; _cLow.Checked = true; _cLow.Location = new Point(130, 7); _cLow.AutoSize = true;
            _cInfo.Text = "提示"; _cInfo.Checked = true; _cInfo.Location = new Point(190, 7); _cInfo.AutoSize = true;
            _onlyFixable.Text = "只看能「优化这一条」的"; _onlyFixable.Location = new Point(250, 7); _onlyFixable.AutoSize = true;
            _btnFixAll.Text = "一键优化（整图，按类别）…"; _btnFixAll.SetBounds(430, 3, 210, 26); _btnFixAll.Click += (a, b) => 一键优化_点了();
            _btnCsv.Text = "导出 CSV…"; _btnCsv.SetBounds(660, 3, 96, 26); _btnCsv.Click += (a, b) => 导出表格(false);
            _btnHtml.Text = "导出 HTML…"; _btnHtml.SetBounds(762, 3, 96, 26); _btnHtml.Click += (a, b) => 导出表格(true);
            _btnExMgr.Text = "豁免档案…"; _btnExMgr.SetBounds(864, 3, 96, 26); _btnExMgr.Click += (a, b) => 豁免档案_点了();
            filt.Controls.AddRange(new Control[] { _btnCsv, _btnHtml, _btnExMgr });
            // Severity and fixable-only boxes re-filter at once. They need no guard flag because
            // 刷新触发器下拉 never touches them.
            foreach (var cb in new[] { _cHi, _cMid, _cLow, _cInfo, _onlyFixable }) cb.CheckedChanged += (a, b) => 填列表();

            _cmbCat.DropDownStyle = ComboBoxStyle.DropDownList; _cmbCat.SetBounds(10, 38, 100, 24);
            _cmbCat.Items.AddRange(new object[] { "全部类别", "卡顿", "崩图", "异步", "泄露", "文本" }); _cmbCat.SelectedIndex = 0;
            _cmbTrig.DropDownStyle = ComboBoxStyle.DropDownList; _cmbTrig.SetBounds(118, 38, 118, 24);
            _cmbTrig.Items.Add("全部触发器"); _cmbTrig.SelectedIndex = 0;
            var lblKw = new Label { Text = "搜:", AutoSize = true }; lblKw.SetBounds(244, 42, 24, 18);
            _kw.SetBounds(270, 38, 140, 24);
            _cmbEx.DropDownStyle = ComboBoxStyle.DropDownList; _cmbEx.SetBounds(418, 38, 140, 24);
            _cmbEx.Items.AddRange(new object[] { "只看未豁免（默认）", "全部结论", "只看已豁免" }); _cmbEx.SelectedIndex = 0;
            _cnt.AutoSize = true; _cnt.SetBounds(568, 42, 380, 18); _cnt.ForeColor = 灰;
            filt.Controls.Add(lblKw);
            // Without the flag check, reselecting the trigger combo inside 刷新触发器下拉 would re-enter
            // 填列表 from inside 填列表.
            _cmbCat.SelectedIndexChanged += (a, b) => { if (!_刷新触发器下拉中) 填列表(); };
            _cmbTrig.SelectedIndexChanged += (a, b) => { if (!_刷新触发器下拉中) 填列表(); };
            _cmbEx.SelectedIndexChanged += (a, b) => { if (!_刷新触发器下拉中) 填列表(); };
            _kw.TextChanged += (a, b) => 填列表();
            filt.Controls.AddRange(new Control[] { _cHi, _cMid, _cLow, _cInfo, _onlyFixable, _btnFixAll, _kw, _cmbCat, _cmbTrig, _cmbEx, _cnt });

            _list.View = View.Details; _list.FullRowSelect = true; _list.MultiSelect = false; _list.Dock = DockStyle.Fill;
            // Column order must match the sub-items added in 填列表: severity, fix mode, category,
            // title, trigger, then the referenced-trigger count.
            _list.Columns.Add("严重度", 55); _list.Columns.Add("优化", 55); _list.Columns.Add("类别", 45); _list.Columns.Add("标题", 300); _list.Columns.Add("编辑器触发器", 175); _list.Columns.Add("涉及", 45);
            _list.SelectedIndexChanged += (a, b) => 显示详情();
            var cm = new ContextMenuStrip();
            cm.Items.Add("只优化这一条…", null, (a, b) => 优化这一条_点了());
            cm.Items.Add("豁免这一条…", null, (a, b) => 豁免这一条_点了());
            cm.Items.Add("取消这条的豁免（如果已豁免过）", null, (a, b) => 取消豁免());
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("复制证据", null, (a, b) => 复制证据());
            cm.Items.Add("在资源管理器里打开工作副本目录", null, (a, b) => 打开副本目录());
            _list.ContextMenuStrip = cm;

            var sp = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
            var left = new Panel { Dock = DockStyle.Fill }; left.Controls.Add(_list);
            // 触发器维度的汇总面板（列表左侧）
            _lvTrig.Dock = DockStyle.Left; _lvTrig.Width = 216;
            _lvTrig.View = View.Details;
            _lvTrig.FullRowSelect = true;
            _lvTrig.MultiSelect = false;
            _lvTrig.HideSelection = false;
            _lvTrig.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            _lvTrig.Font = new Font("微软雅黑", 9f);
            _lvTrig.Columns.Add("触发器", 120, HorizontalAlignment.Left);
            _lvTrig.Columns.Add("条", 34, HorizontalAlignment.Right);
            _lvTrig.Columns.Add("可优化", 48, HorizontalAlignment.Right);
            _lvTrig.SelectedIndexChanged += (a, b) => 汇总选了();
            left.Controls.Add(_lvTrig);
            sp.Panel1.Controls.Add(left);
            var right = new Panel { Dock = DockStyle.Fill };
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 76, Padding = new Padding(8) };
            _btnFixOne.Text = "只优化这一条"; _btnFixOne.SetBounds(8, 8, 120, 28); _btnFixOne.Click += (a, b) => 优化这一条_点了();
            _btnExempt.Text = "豁免这一条…"; _btnExempt.SetBounds(136, 8, 120, 28); _btnExempt.Click += (a, b) => 豁免这一条_点了();
            _btnOpenWs.Text = "工作副本目录"; _btnOpenWs.SetBounds(264, 8, 120, 28); _btnOpenWs.Click += (a, b) => 打开副本目录();
            _btnEnv.Text = "环境…"; _btnEnv.SetBounds(0, 0, 90, 28); _btnEnv.Click += (a, b) => { using (var d = new 环境弹窗()) d.ShowDialog(this); };
            _btnReset.Text = "副本：从原图重来"; _btnReset.SetBounds(392, 8, 140, 28); _btnReset.Click += (a, b) => 重置副本();
            var flBottom = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(6, 6, 6, 0) };
            flBottom.Controls.AddRange(new Control[] { _btnFixOne, _btnExempt, _btnOpenWs, _btnReset, _btnEnv });
            bottom.Controls.Add(flBottom);
            _detail.ReadOnly = true; _detail.Dock = DockStyle.Fill; _detail.BackColor = Color.White; _detail.Font = new Font("Microsoft YaHei", 10f); _detail.WordWrap = true; _detail.DetectUrls = false;
            right.Controls.Add(_detail); right.Controls.Add(bottom);
            sp.Panel2.Controls.Add(right);

            _log.Multiline = true; _log.ReadOnly = true; _log.ScrollBars = ScrollBars.Vertical; _log.Dock = DockStyle.Bottom; _log.Height = 90; _log.BackColor = Color.FromArgb(250, 250, 250); _log.Font = new Font("Consolas", 9f);

            Controls.Add(sp); Controls.Add(_log); Controls.Add(filt); Controls.Add(top);
            // —— 分隔条位置。钳制放到 Resize + Shown，避免面板宽 0 失败 ——
            bool 正在摆 = false;
            // Sets SplitterDistance and the two minimum sizes, each in its own try, because those
            // setters can throw while the container is narrower than the minimums allow. 正在摆 stops
            // a nested call while one is running.
            EventHandler 摆分隔 = (a, b) =>
            {
                if (正在摆) return;
                正在摆 = true;
                try { sp.SplitterDistance = Math.Max(1, sp.Width / 2); } catch { }
                try { sp.Panel1MinSize = 460; } catch { }
                try { sp.Panel2MinSize = 540; } catch { }
                try
                {
                    // Aims for 52% of the width, clamped into [Panel1MinSize, width −
                    // Panel2MinSize]. At width 1200: v = 624, hi = 660, so the splitter moves to
                    // 624. At width 900: v = 468, hi = 360 < 460, so nothing is clamped, the final
                    // check fails, and the earlier half-width value stays.
                    int v = (int)(sp.Width * 0.52);
                    if (v < sp.Panel1MinSize) v = sp.Panel1MinSize;
                    int hi = sp.Width - sp.Panel2MinSize;
                    if (hi > sp.Panel1MinSize && v > hi) v = hi;
                    if (v >= sp.Panel1MinSize && v <= hi) sp.SplitterDistance = v;
                }
                catch { }
                正在摆 = false;
            };
            sp.Resize += 摆分隔;
            // Runs once more after the form is shown, when the container has its real width.
            Shown += (a, b) => 摆分隔(null, EventArgs.Empty);
            DragEnter += (s, e) => { if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            // Only the first dropped file is used. A map package replaces the path and starts
            // analysis at once; anything else only shows a message.
            DragDrop += (s, e) =>
            {
                if (e.Data == null) return;
                if (!(e.Data.GetData(DataFormats.FileDrop) is string[] fs) || fs.Length == 0) return;
                if (工具.是地图包(fs[0]))
                {
                    _map.Text = fs[0]; _btnAnalyze.Enabled = true;
                    开始分析();
                }
                else MessageBox.Show(this, "拖进来的不是地图包（要 .w3x / .w3m / .w3n）", "提示");
            };
            填列表默认();
            // When a path comes from the caller, analysis waits for Shown so the window exists
            // before the background callback calls BeginInvoke.
            if (map != null) { _map.Text = map; _btnAnalyze.Enabled = true; Shown += (a, b) => 开始分析(); }
        }

        void 选地图()
        {
            using (var d = new OpenFileDialog { Filter = "地图包 (*.w3x;*.w3m;*.w3n)|*.w3x;*.w3m;*.w3n|所有文件|*.*", Title = "选要优化的地图（原图不会被改）" })
            {
                if (d.ShowDialog(this) == DialogResult.OK) { _map.Text = d.FileName; _btnAnalyze.Enabled = true; }
            }
        }

        /// <summary>
        /// Called from the constructor while _findings is empty. It fills the list, combo and
        /// summary with zero counts and puts the "no selection" text in the detail pane.
        /// </summary>
        void 填列表默认() { 填列表(); }

        void 开始分析(string 目标 = null)
        {
            // _busy is also set during a fix, so a new analysis cannot start while the working
            // copy is being written. 目标 is the map to analyse; null means the map in the path
            // box.
            if (_busy) return;
            // 目标 lets the whole-map path analyse the working copy while _map.Text keeps the
            // original path, so later fixes, exports and the detail pane still start from the
            // original.
            var map = 目标 ?? _map.Text;
            if (!File.Exists(map)) { MessageBox.Show(this, "地图不存在：" + map, "提示"); return; }
            _busy = true; _btnAnalyze.Enabled = false;
            _status.Text = "分析中…（约 1 分钟，和检查器同一套判定）";
            _log.AppendText("分析 " + map + Environment.NewLine);
            // r starts as an empty list, so if 工具.分析 throws, the callback still gets a list
            // (empty) and err holds the exception message.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string err;
                var r = new List<Finding>();
                try { r = 工具.分析(map, out err); }
                catch (Exception e) { err = e.Message; }
                // As in 后台跑, the result is dropped when the window has been closed meanwhile.
                try { BeginInvoke(new Action(() =>
                {
                    // The old list is dropped. Entries in _已豁免 from earlier lists stay in the set.
                    _findings = r;
                    _busy = false; _btnAnalyze.Enabled = true;
                    _status.Text = "分析完成：" + r.Count + " 条结论（已按豁免档案过滤）" + (err.Length > 0 ? "　⚠ " + err : "");
                    if (err.Length > 0) _log.AppendText(err + Environment.NewLine);
                    _log.AppendText("分析完成：" + r.Count + " 条" + Environment.NewLine);
                    填列表();
                })); } catch { }
            });
        }

        /// <summary>
        /// Filters _findings through exemption mode, severity boxes, category, trigger, keyword and
        /// fixability, sorts the survivors, rebuilds the list, then refreshes the counter, trigger
        /// combo, summary panel and detail pane, in that order.
        /// </summary>
        void 填列表()
        {
            var show = new List<Finding>();
            _shown.Clear();
            foreach (var f in _findings)
            {
                bool 豁 = _已豁免.Contains(f);
                // 0 hides exempted findings, 1 shows all, 2 shows only exempted ones.
                int mode = _cmbEx.SelectedIndex; // 0=只看未豁免 1=全部 2=只看已豁免
                if (mode == 0 && 豁) continue;
                if (mode == 2 && !豁) continue;
                if (!可见(f)) continue;
                if (_cmbCat.SelectedIndex > 0 && f.Category != (string)_cmbCat.SelectedItem) continue;
                // The combo item carries a "（N）" count suffix, so it is stripped before comparing
                // with the finding's trigger name.
                if (_cmbTrig.SelectedIndex > 0 && 工具.触发器名(f) != 下拉项触发器名((string)_cmbTrig.SelectedItem)) continue;
                var kw = _kw.Text.Trim();
                if (kw.Length > 0 && !匹配关键词(f, kw)) continue;
                // Throughout this window an empty string from 单条可行性 means "can be fixed singly";
                // non-empty text is the reason it cannot.
                if (_onlyFixable.Checked && 工具.单条可行性(f).Length > 0) continue;
                show.Add(f); _shown.Add(f);
            }
            // 清单排序：先按排序等级，再按严重度、类别、标题。
            show.Sort((a, b) =>
            {
                // Primary key is 工具.排序等级; ties fall back to severity (高危 first), then ordinal
                // category, then ordinal title.
                int ka = 工具.排序等级(a), kb = 工具.排序等级(b);
                if (ka != kb) return ka.CompareTo(kb);
                int k2 = 严重度序(a).CompareTo(严重度序(b));
                if (k2 != 0) return k2;
                int k3 = string.Compare(a.Category, b.Category, StringComparison.Ordinal);
                if (k3 != 0) return k3;
                return string.Compare(a.Title, b.Title, StringComparison.Ordinal);
            });
            _list.BeginUpdate(); _list.Items.Clear();
            foreach (var f in show)
            {
                // The fix column reads 单条 when a single fix is offered, else 整图 when a whole-map
                // run covers it, else 仅建议 when the title is judged unfit for automatic change,
                // else —.
                var fixText = 工具.单条可行性(f).Length == 0 ? "单条" : (工具.可整图(f) ? "整图" : (工具.不合自动改(f.Title ?? "") ? "仅建议" : "—"));
                var li = new ListViewItem(f.Severity);
                li.SubItems.Add(fixText);
                li.SubItems.Add(f.Category);
                li.SubItems.Add(f.Title ?? "");
                li.SubItems.Add(工具.触发器名(f));
                // Left blank when the finding references zero or one trigger, so only
                // multi-trigger findings stand out.
                li.SubItems.Add(f.TriggerRefs.Count > 1 ? f.TriggerRefs.Count + " 个" : "");
                li.Tag = f;
                if (f.Severity == "高危") li.ForeColor = 红;
                else if (f.Severity == "中危") li.ForeColor = Color.FromArgb(190, 100, 10);
                else if (fixText == "仅建议") li.ForeColor = 灰;
                _list.Items.Add(li);
            }
            _list.EndUpdate();
            // ex counts exemptions over the whole list. hid counts every finding whose severity
            // box is unchecked, whatever the other filters say.
            int ex = 0, hid = 0;
            foreach (var f in _findings) { if (_已豁免.Contains(f)) ex++; if (!可见(f)) hid++; }
            _cnt.Text = "显示 " + _list.Items.Count + " / 共 " + _findings.Count + " 条（已豁免 " + ex + "）"
                + (hid > 0 ? "　⚠ 另有 " + hid + " 条被「高危/中危/低危/提示」勾选挡掉" : "");
            // The combo is rebuilt before the summary because 刷新触发器汇总 reads the combo's selection
            // to re-highlight its row.
            刷新触发器下拉();
            刷新触发器汇总();
            // After Items.Clear nothing is selected, so whenever the list has rows the first one
            // becomes selected.
            if (_list.Items.Count > 0 && _list.SelectedIndices.Count == 0) _list.Items[0].Selected = true;
            显示详情();
        }

        static bool 匹配关键词(Finding f, string kw)
        {
            // Case-insensitive match in title, category, raw evidence, advice and trigger name;
            // null fields are skipped. EvidenceCn is not searched.
            foreach (var t in new[] { f.Title, f.Category, f.Evidence, f.Advice, 工具.触发器名(f) })
                if (t != null && t.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // —— 触发器下拉框：按全部结论统计每个触发器的条数 ——
        // 保持当前选中的触发器名；若该名字在新条件下已不存在，就回退到「全部触发器」。
        void 刷新触发器下拉()
        {
            if (_cmbTrig == null) return;
            _刷新触发器下拉中 = true;
            try
            {
                // Remembers the selected trigger without its count so the selection survives a
                // count change.
                string keep = _cmbTrig.SelectedIndex > 0 ? 下拉项触发器名((string)_cmbTrig.SelectedItem) : "全部触发器";
                // Counts run over every finding, not the filtered ones, so the combo offers every
                // trigger that has findings. Empty trigger names are skipped.
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var f in _findings)
                {
                    var n = 工具.触发器名(f);
                    if (n.Length == 0) continue;
                    if (!counts.TryGetValue(n, out int c)) c = 0;
                    counts[n] = c + 1;
                }
                _cmbTrig.Items.Clear();
                _cmbTrig.Items.Add("全部触发器");
                // Sorted by count, largest first, then by ordinal name. A trigger with 3 findings
                // shows as "Name（3）".
                foreach (var kv in counts.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal))
                    _cmbTrig.Items.Add(kv.Key + "（" + kv.Value + "）");
                int idx = -1;
                for (int i = 1; i < _cmbTrig.Items.Count; i++)
                {
                    var it = (string)_cmbTrig.Items[i];
                    // Matching the "keep（" prefix finds the trigger even if its count changed. If
                    // no entry matches, the combo falls back to index 0 (全部触发器).
                    if (it.StartsWith(keep + "（", StringComparison.Ordinal) || it == keep) { idx = i; break; }
                }
                _cmbTrig.SelectedIndex = idx >= 0 ? idx : 0;
            }
            finally { _刷新触发器下拉中 = false; }
        }
        /// <summary>
        /// Cuts at the last full-width parenthesis: "Init（3）" gives "Init" and "A（b）（2）" gives
        /// "A（b）". A string that starts with "（" is returned unchanged, and null gives "".
        /// </summary>
        static string 下拉项触发器名(string s)
        {
            // s 可能带「（N）」后缀，摘掉
            if (s == null) return "";
            int p = s.LastIndexOf('（');
            return p > 0 ? s.Substring(0, p) : s;
        }

        // —— 左侧汇总面板：枚举所有受影响的触发器及每个的信息 ——
        // 选中哪个触发器，等价于把筛选器的触发器下拉选到那项。
        void 刷新触发器汇总()
        {
            if (_lvTrig == null) return;
            // Empty when the combo shows all triggers, so no named row gets preselected.
            string keep = _cmbTrig.SelectedIndex > 0 ? 下拉项触发器名((string)_cmbTrig.SelectedItem) : "";
            _lvTrig.BeginUpdate();
            _lvTrig.Items.Clear();
            // The fixed first row stands for "no trigger filter"; 汇总选了 maps it back to combo index
            // 0.
            var allItem = new ListViewItem("(全部触发器)");
            allItem.SubItems.Add(_findings.Count.ToString());
            allItem.SubItems.Add(_findings.Count.ToString());
            allItem.ForeColor = Color.FromArgb(60, 60, 60);
            _lvTrig.Items.Add(allItem);
            var totalByTrig = new Dictionary<string, int>(StringComparer.Ordinal);
            var fixByTrig = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var f in _findings)
            {
                var n = 工具.触发器名(f);
                if (n.Length == 0) continue;
                // Per-trigger totals, plus a second tally of findings that 单条可行性 reports as
                // fixable singly.
                int c0; totalByTrig[n] = totalByTrig.TryGetValue(n, out c0) ? c0 + 1 : 1;
                if (工具.单条可行性(f).Length == 0)
                {
                    int c1; fixByTrig[n] = fixByTrig.TryGetValue(n, out c1) ? c1 + 1 : 1;
                }
            }
            foreach (var kv in totalByTrig.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal))
            {
                var li = new ListViewItem(kv.Key);
                li.SubItems.Add(kv.Value.ToString());
                // If the trigger has no fixable findings, TryGetValue sets fixN to 0, so the row
                // shows "0" and is drawn grey.
                int fixN; var fixText = fixByTrig.TryGetValue(kv.Key, out fixN) ? fixN.ToString() : "0";
                li.SubItems.Add(fixText);
                li.ForeColor = fixN > 0 ? Color.FromArgb(0, 110, 60) : Color.Gray;
                // Preselects the row matching the combo's current trigger so the panel and the
                // combo show the same choice.
                if (kv.Key == keep) li.Selected = true;
                _lvTrig.Items.Add(li);
            }
            _lvTrig.EndUpdate();
        }

        // 用户点了左侧某行触发器 → 把顶部下拉设到对应项
        void 汇总选了()
        {
            // Maps the clicked row name back to the combo entry carrying that name; if no entry
            // matches, the combo goes to "全部触发器". The combo change then re-filters.
            if (_刷新触发器下拉中 || _lvTrig.SelectedItems.Count == 0) return;
            var name = _lvTrig.SelectedItems[0].Text;
            if (name == "(全部触发器)") { _cmbTrig.SelectedIndex = 0; return; }
            for (int i = 1; i < _cmbTrig.Items.Count; i++)
                if (下拉项触发器名((string)_cmbTrig.Items[i]) == name) { _cmbTrig.SelectedIndex = i; return; }
            _cmbTrig.SelectedIndex = 0;
        }

        // —— 把当前筛选出来的结论导出成一份「像样的表格」—— CSV（能用 Excel 打开）/ HTML（浏览器直接看）——
        // 导的是「当前窗口里筛出来的那些」（_shown）；筛出来为空时导全部。
        void 导出表格(bool html)
        {
            // Exports the filtered rows, or the whole list when the filter left nothing. Only an
            // empty analysis reaches the message.
            var rows = _shown.Count > 0 ? new List<Finding>(_shown) : new List<Finding>(_findings);
            if (rows.Count == 0) { MessageBox.Show(this, "当前筛选结果是空的，没东西可导出。", "War3Map 检查器"); return; }
            var map = _map.Text.Trim();
            using (var d = new SaveFileDialog { Filter = html ? "网页报告 (*.html)|*.html|所有文件 (*.*)|*.*" : "CSV 表格 (*.csv)|*.csv|所有文件 (*.*)|*.*" })
            {
                string baseName = map.Length > 0 ? Path.GetFileNameWithoutExtension(map) : "检查结果";
                // Default name is the map's base name (or 检查结果), then _报告_ or _结论_, then a
                // yyyyMMdd_HHmmss timestamp.
                d.FileName = baseName + "_" + (html ? "报告_" : "结论_") + DateTime.Now.ToString("yyyyMMdd_HHmmss") + (html ? ".html" : ".csv");
                try { if (map.Length > 0) d.InitialDirectory = Path.GetDirectoryName(map); } catch { }
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // UTF8Encoding(true) writes a byte-order mark so spreadsheet programs read the
                    // Chinese text in the CSV as UTF-8.
                    if (html) File.WriteAllText(d.FileName, 造HTML(rows, map), new UTF8Encoding(true));
                    else File.WriteAllText(d.FileName, 造CSV(rows), new UTF8Encoding(true));
                    if (MessageBox.Show(this, "已导出 " + rows.Count + " 条：\n" + d.FileName + "\n\n现在打开看看？", "War3Map 检查器", MessageBoxButtons.YesNo) == DialogResult.Yes)
                        Process.Start(d.FileName);
                }
                catch (Exception e) { MessageBox.Show(this, "导出失败：" + e.Message, "War3Map 检查器"); }
            }
        }

        /// <summary>
        /// Always quotes and doubles inner quotes; null becomes "". For example a"b becomes "a""b".
        /// </summary>
        static string CSV格(string s) { s = s ?? ""; return "\"" + s.Replace("\"", "\"\"") + "\""; }

        internal static string 造CSV(List<Finding> rows)
        {
            var s = new StringBuilder();
            // Eight header columns; each row below writes exactly eight fields in the same order.
            s.AppendLine("严重度,优化,类别,标题,编辑器触发器,涉及触发器数,证据,建议");
            foreach (var f in rows)
                s.AppendLine(string.Join(",", CSV格(f.Severity), CSV格(工具.单条可行性(f)), CSV格(f.Category), CSV格(f.Title),
                    (工具.触发器名(f).IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0) ? CSV格(工具.触发器名(f)) : 工具.触发器名(f),
                    f.TriggerRefs.Count.ToString(), CSV格(f.Evidence), CSV格(f.Advice)));
            return s.ToString();
        }

        internal static string 造HTML(List<Finding> rows, string map)
        {
            var s = new StringBuilder();
            s.AppendLine("<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\">");
            s.AppendLine("<title>War3Map 检查结果</title><style>");
            s.AppendLine("body{font-family:'Microsoft YaHei',sans-serif;margin:18px;color:#222}");
            s.AppendLine("h1{font-size:19px;margin:0 0 6px}.meta{color:#666;font-size:13px;margin-bottom:12px}");
            s.AppendLine("table{border-collapse:collapse;width:100%;font-size:13px}");
            s.AppendLine("th,td{border:1px solid #d0d0d0;padding:5px 7px;vertical-align:top}");
            s.AppendLine("th{background:#f2f2f2;text-align:left}tr:nth-child(even) td{background:#fafafa}");
            s.AppendLine(".h{color:#c00;font-weight:bold}.m{color:#d2691e;font-weight:bold}.l{color:#666}.i{color:#888}");
            s.AppendLine("pre{margin:0;white-space:pre-wrap;font-family:Consolas,monospace;font-size:12px}");
            s.AppendLine("</style></head><body>");
            s.AppendLine("<h1>War3Map 检查结果</h1>");
            // The map path is HTML-escaped because it is user text placed straight into the page.
            s.AppendLine("<div class=\"meta\">地图：" + (map.Length > 0 ? HE(map) : "(未指定)") + "　·　导出时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "　·　本页 " + rows.Count + " 条（= 窗口里当时筛出来的那些）</div>");
            s.AppendLine("<table><tr><th>严重度</th><th>优化</th><th>类别</th><th>标题</th><th>编辑器触发器</th><th>证据</th><th>建议</th></tr>");
            foreach (var f in rows)
            {
                // Maps severity to a CSS class; any severity other than the three named ones gets
                // the 提示 class "i".
                string cls = f.Severity == "高危" ? "h" : (f.Severity == "中危" ? "m" : (f.Severity == "低危" ? "l" : "i"));
                s.AppendLine("<tr><td class=\"" + cls + "\">" + HE(f.Severity ?? "") + "</td>"
                    + "<td>" + HE(工具.单条可行性(f)) + "</td><td>" + HE(f.Category ?? "") + "</td><td>" + HE(f.Title ?? "") + "</td>"
                    + "<td>" + HE(工具.触发器名(f)) + "</td><td><pre>" + HE(f.Evidence ?? "") + "</pre></td><td><pre>" + HE(f.Advice ?? "") + "</pre></td></tr>");
            }
            s.AppendLine("</table></body></html>");
            return s.ToString();
        }

        // —— 「豁免档案」—— 看这张图有哪些豁免决定、能撤；如果还没有，就提示怎么建 ——
        void 豁免档案_点了()
        {
            var map = _map.Text.Trim();
            if (map.Length == 0) { MessageBox.Show(this, "先在窗口里选（或拖入）一张地图。", "War3Map 检查器"); return; }
            // An empty profile name is treated as "this map has no profile yet".
            var profile = Exempt.MatchProfile(map, "");
            if (profile.Length == 0)
            {
                MessageBox.Show(this, "这张图还没有豁免档案 —— 在列表里选一条点「豁免这一条…」就会自动建。", "War3Map 检查器");
                return;
            }
            using (var f = new 豁免档案窗口(Exempt.ProfilePath(profile)))
            {
                f.ShowDialog(this);
                // Re-analysis is offered only when the dialog reports that the profile changed.
                if (!f.改了) return;
            }
            if (MessageBox.Show(this, "豁免档案改了，要**重新分析**一次让它生效吗？（约 1 分钟）", "War3Map 检查器", MessageBoxButtons.YesNo) == DialogResult.Yes)
                开始分析();
        }

        // —— 导出前都要转义 HTML 里的 < > & "（否则原文里的标签/符号会把表格冲乱）——
        static string HE(string s)
        {
            // & is replaced first so the & in the entities added by later replacements is not
            // escaped again: "<a&b>" gives "&lt;a&amp;b&gt;".
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        // —— 严重度排序：高危 > 中危 > 低危 > 提示 ——
        static int 严重度序(Finding f)
        {
            // Any severity not listed sorts last, together with 提示.
            if (f.Severity == "高危") return 0;
            if (f.Severity == "中危") return 1;
            if (f.Severity == "低危") return 2;
            return 3;
        }

        bool 可见(Finding f)
        {
            // Findings with any other severity follow the 提示 box.
            if (f.Severity == "高危") return _cHi.Checked;
            if (f.Severity == "中危") return _cMid.Checked;
            if (f.Severity == "低危") return _cLow.Checked;
            return _cInfo.Checked;
        }

        Finding 选中()
        {
            // Returns the Finding stored in the row's Tag by 填列表, or null when no row is selected.
            if (_list.SelectedItems.Count == 0) return null;
            return _list.SelectedItems[0].Tag as Finding;
        }

        void 显示详情()
        {
            // Rebuilt from the map file on every selection change: the trigger's editor text when
            // available, otherwise the J lines rendered in editor form, then title, trigger,
            // evidence, advice and fixability.
            var f = 选中(); _detail.Clear();
            if (f == null) { _detail.Text = "（没选中结论）"; return; }
            var map = _map.Text;
            // When the map file is missing, lines stays empty and the suspect-block lookup is
            // skipped, because those blocks are shown through the J lines.
            string why; var lines = File.Exists(map) ? 工具.取J行(map, out why) : new string[0];
            var model = 工具.上下文模型(map);
            var blks = lines.Length != 0 ? 工具.找存疑(map, f, out why) : new List<工具.代码块>();
            // 上：编辑器里这个触发器的原文（带层级与问题动作标记）
            加(_detail, "存疑动作\n", 11.5f, FontStyle.Bold, Color.FromArgb(40, 40, 40));
            string why2 = "";
            var editor = new List<工具.原文行>();
            if (File.Exists(map)) editor = 工具.编辑器原文(map, f, out why2);
            if (editor.Count > 0)
            {
                加(_detail, "编辑器里的这个触发器（" + 工具.触发器名(f) + "）：\n", 10.5f, FontStyle.Bold, Color.FromArgb(11, 93, 173));
                foreach (var l in editor)
                {
                    var txt = (l.文 ?? "").Replace("\r", "").TrimEnd();
                    if (txt.Length == 0) continue;
                    // Group lines are bold with no indent. Action lines are indented two spaces
                    // per 深 level, and flagged ones get a ★ and red bold text.
                    if (l.分组)
                        加(_detail, txt + "\n", 10.5f, FontStyle.Bold, Color.FromArgb(60, 60, 60));
                    else
                        加(_detail, (l.问题 ? "  ★ " : "    ") + new string(' ', l.深 * 2) + txt + "\n", l.问题 ? 10.5f : 10f, l.问题 ? FontStyle.Bold : FontStyle.Regular, l.问题 ? 红 : Color.FromArgb(30, 30, 30));
                }
                加(_detail, "（★ = 本条结论点名的那几个动作）\n", 9f, FontStyle.Regular, 灰);
            }
            else if (editor.Count == 0 && why2.Length > 0)
                加(_detail, "（读不到编辑器原文：" + why2 + "）\n", 9.5f, FontStyle.Regular, 灰);
            // 下：对应的 J 行（YDWE 注入行已略）+ 逐行编辑器写法
            if (editor.Count == 0)
            {
                加(_detail, "\n这个包里没有 war3map.wtg（纯脚本图）—— 只能看脚本了。下面是对应的 J 行（YDWE 注入的局部变量维护行已略去）：\n", 10f, FontStyle.Bold, Color.FromArgb(40, 40, 40));
                if (blks.Count == 0)
                    加(_detail, "这条结论没有给出具体行号 —— 它的「存疑点」是触发器/节点的写法本身，看下面的证据与建议。\n", 10f, FontStyle.Regular, 灰);
                else foreach (var blk in blks)
                {
                    var keep = new List<int>(); var outs = new List<string[]>();
                    // Block bounds are 1-based line numbers (hence lines[i − 1]), and the loop
                    // also stops at the last script line, so a block running past the end is cut
                    // short.
                    for (int i = blk.起; i <= blk.止 && i <= lines.Length; i++)
                    {
                        var ed = 编辑器写法(model, lines[i - 1]);
                        // Lines with no editor rendering, including YDWE-injected ones, are
                        // dropped; keep holds the line numbers that survive.
                        if (ed.Length > 0) { keep.Add(i); outs.Add(ed); }
                    }
                    if (keep.Count == 0) continue;
                    var shots = new List<int>();
                    foreach (var v in blk.红行) if (keep.Contains(v)) shots.Add(v);
                    string tag = shots.Count > 0
                        ? "▶ 第 " + keep[0] + "–" + keep[keep.Count - 1] + " 行（问题动作在第 " + string.Join("、", shots.ConvertAll(v => v.ToString()).ToArray()) + " 行）"
                        : "▶ 第 " + keep[0] + "–" + keep[keep.Count - 1] + " 行";
                    加(_detail, "\n" + tag + "\n", 10.5f, FontStyle.Bold, 红);
                    for (int k = 0; k < keep.Count; k++)
                    {
                        int ln = keep[k]; var isRed = blk.是红(ln); var cur = outs[k];
                        加(_detail, isRed ? "  ★ " : "    ", 10f, FontStyle.Bold, isRed ? 红 : 灰);
                        加(_detail, cur[0] + "\n", isRed ? 10.5f : 10f, isRed ? FontStyle.Bold : FontStyle.Regular, isRed ? 红 : Color.FromArgb(80, 80, 80));
                        // Continuation lines of a multi-line rendering are indented six spaces and
                        // keep the red style of their J line.
                        for (int i = 1; i < cur.Length; i++)
                            加(_detail, "      " + cur[i] + "\n", isRed ? 10f : 9.5f, isRed ? FontStyle.Bold : FontStyle.Regular, isRed ? 红 : Color.FromArgb(80, 80, 80));
                    }
                }
            }
            加(_detail, "\n" + f.Severity + "　" + f.Category + "　" + f.Title + "\n", 10.5f, FontStyle.Bold, Color.FromArgb(30, 30, 30));
            var tname = 工具.触发器名(f);
            if (tname.Length > 0) 加(_detail, "编辑器触发器　" + tname + (f.TriggerRefs.Count > 1 ? "　（本条涉及 " + f.TriggerRefs.Count + " 个触发器）" : "") + "\n", 10f, FontStyle.Regular, Color.FromArgb(11, 93, 173));
            // The Chinese evidence is preferred when it is non-empty; otherwise the raw evidence
            // is shown.
            var ev = f.EvidenceCn.Length > 0 ? f.EvidenceCn : f.Evidence;
            if (ev.Length > 0) 加(_detail, "\n证据\n" + ev + "\n", 10f, FontStyle.Regular, Color.FromArgb(30, 30, 30));
            if (f.Advice.Length > 0) 加(_detail, "\n建议\n" + f.Advice + "\n", 10f, FontStyle.Regular, Color.FromArgb(120, 90, 20));
            // 可行性
            var fixable = 工具.单条可行性(f);
            加(_detail, "\n", 10f, FontStyle.Regular, 灰);
            // An empty reason string means a single fix is offered.
            if (fixable.Length == 0)
            {
                加(_detail, "→ 可以「只优化这一条」（改动落在工作副本上）\n", 10f, FontStyle.Bold, Color.FromArgb(20, 120, 60));
            }
            else
            {
                加(_detail, "→ 不提供单条优化：" + fixable + "\n", 10f, FontStyle.Regular, 灰);
            }
            if (File.Exists(map)) 加(_detail, "原图不动：改动只写在工作副本 " + Path.GetFileName(工具.工作副本路径(map)) + "\n", 9f, FontStyle.Regular, 灰);
        }

        /// <summary>一行 JASS → 编辑器写法。YDWE 注入行返回空数组（调用方跳过）。</summary>
        static string[] 编辑器写法(Model ctx, string jassLine)
        {
            // Tries RenderEditor first, then TranslateOne on the trimmed line. A multi-line result
            // is split so the caller can indent continuation lines.
            if (工具.是YDWE注入行(jassLine)) return new string[0];
            var 写法 = JToGui.RenderEditor(ctx, jassLine);
            if (写法.Length == 0) 写法 = JToGui.TranslateOne(ctx, jassLine.Trim());
            if (写法.Length == 0) return new string[0];
            return 写法.Split('\n');
        }

        static void 加(RichTextBox r, string 文本, float 字号, FontStyle 样式, Color 色)
        {
            // Moving the caret to the end with an empty selection makes the font and colour set
            // next apply to the text appended after them.
            r.SelectionStart = r.TextLength; r.SelectionLength = 0;
            r.SelectionFont = new Font("Microsoft YaHei", 字号, 样式); r.SelectionColor = 色;
            r.AppendText(文本);
        }

        void 复制证据()
        {
            var f = 选中(); if (f == null) return;
            Clipboard.SetText(f.EvidenceCn.Length > 0 ? f.EvidenceCn : f.Evidence);
        }

        void 优化这一条_点了()
        {
            // Checks, in order: no job running, a row selected, a single fix offered, the map file
            // present. Each failure ends with a message except the busy case.
            if (_busy) return;
            var f = 选中();
            if (f == null) { MessageBox.Show(this, "先在列表里选一条结论", "提示"); return; }
            var fixable = 工具.单条可行性(f);
            if (fixable.Length > 0) { MessageBox.Show(this, "这一条不做单条优化：\n\n" + fixable, "提示"); return; }
            var map = _map.Text;
            if (!File.Exists(map)) { MessageBox.Show(this, "地图不存在", "提示"); return; }
            var model = 工具.上下文模型(map);
            string target = "";
            // The two title phrases mark dispatch findings, which need a dispatch target chosen
            // before the fix.
            bool 是派发 = (f.Title ?? "").IndexOf("无视条件", StringComparison.Ordinal) >= 0
                      || (f.Title ?? "").IndexOf("绕过目标的重入锁", StringComparison.Ordinal) >= 0;
            if (是派发)
            {
                // 派发类结论：先定下要改的是指向哪个目标的派发点
                var names = 工具.派发目标(f, model);
                // No target aborts, one target is used directly, and several targets open a picker
                // whose cancel aborts.
                if (names.Count == 0) { MessageBox.Show(this, "这条卡里没列出能还原成编辑器触发器的目标名（可以照证据里的名字用命令行跑）。", "提示"); return; }
                if (names.Count == 1) target = names[0];
                else
                {
                    using (var d = new 选目标弹窗(names))
                    {
                        if (d.ShowDialog(this) != DialogResult.OK) return;
                        target = d.选中;
                    }
                }
            }
            // The confirmation text depends on the finding: dispatch flip, reordering of condition
            // order, or reentry guards for the UI callbacks counted by 工具.回调名.
            var 类别 = !是派发
                ? ((f.Title ?? "").IndexOf("条件顺序逆序", StringComparison.Ordinal) >= 0
                    ? "只重排触发器「" + 工具.触发器名(f) + "」里的条件顺序（war3map.wtg，等长置换、行为等价）"
                    : "只给这条结论命中的 " + 工具.回调名(f).Count + " 个 UI 回调加/对齐重入守卫（war3map.j 侧）")
                : "只把「指向 " + target + " 的派发点」从「无视条件」改成「检查条件」\n（war3map.wtg + 镜像 war3map.j；这会让该目标自己的重入锁真的生效）";
            using (var d = new 只优化弹窗(类别, 工具.工作副本路径(map)))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
            }
            // _busy blocks a new analysis or fix until the fix callback clears it.
            _busy = true; _btnFixOne.Enabled = false;
            _log.AppendText("---- 只优化这一条 ----" + Environment.NewLine);
            // The work returns { ok, log, finding }. If it throws, 后台跑 hands back the two-element
            // { false, message } instead; ok is then false and r[2] is never read.
            后台跑(() =>
            {
                string log;
                var ok = 工具.修复一条(f, map, out log, target);
                return new object[] { ok, log, f };
            }, o =>
            {
                var r = (object[])o;
                bool ok = (bool)r[0];
                _log.AppendText((string)r[1] + Environment.NewLine);
                _busy = false; _btnFixOne.Enabled = true;
                // The path in the message is computed from _map.Text when the callback runs.
                MessageBox.Show(this, (ok ? "改完了（改在工作副本上）\n\n" : "没改成，看下面日志\n\n") + 工具.工作副本路径(_map.Text), ok ? "完成" : "失败");
                if (ok) 复检((Finding)r[2]);
            });
        }

        // —— 把这一条的豁免判定写进这张图的豁免档案，下次分析就不再报它 ——
        void 豁免这一条_点了()
        {
            var f = 选中(); if (f == null) { MessageBox.Show(this, "先在列表里选一条结论", "提示"); return; }
            var map = _map.Text;
            if (!File.Exists(map)) { MessageBox.Show(this, "地图不存在", "提示"); return; }
            // Uses the existing profile if one matches, else creates one named after the map file.
            // An empty name at either step means no profile could be set up.
            var profile = Exempt.MatchProfile(map, "");
            if (profile.Length == 0) profile = Exempt.EnsureProfile(map, Path.GetFileNameWithoutExtension(map));
            if (profile.Length == 0) { MessageBox.Show(this, "确定不了这张图的豁免档案名（地图路径里没有可用作档案名的片段）", "提示"); return; }
            var 建议行 = 构造豁免行(f);
            using (var d = new 豁免弹窗(profile, 建议行, f.Title ?? ""))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string err;
                // If the write fails, the finding is not marked and the list stays as it was.
                if (!Exempt.AddRule(profile, "", d.结果行, out err)) { MessageBox.Show(this, "写档案失败：" + err, "失败"); return; }
                // The in-memory mark hides the row at once under the default "只看未豁免" mode, before
                // any re-analysis.
                _已豁免.Add(f);
                _log.AppendText("已豁免并写入 豁免\\" + profile + ".txt：" + f.Title + Environment.NewLine);
                _status.Text = "已豁免 1 条（下次分析就不会再报它了）";
                填列表();
            }
        }

        // 有触发器名时写「触发器 + 标题包含」；没有就退回「函数」，再没有才退回只用「标题包含」。
        // 完整标题放在尾部那段理由里。
        static string 构造豁免行(Finding f)
        {
            // For trigger "Init" and title "内存泄露：12 处", the line is "触发器 = Init | 标题包含 = 内存泄露 | 理由
            // = 内存泄露：12 处".
            var trig = 工具.触发器名(f);
            // Rule fields are separated by " | ", so a half-width | in the title is changed to a
            // full-width one.
            var title = (f.Title ?? "").Replace("|", "｜"); // 「标题包含」的值本身不能带 |
            var 锚 = trig.Length > 0 ? "触发器 = " + trig + " | 标题包含 = " + 取标题片段(title)
                   : f.FuncName.Length > 0 ? "函数 = " + f.FuncName
                   : "标题包含 = " + 取标题片段(title);
            return 锚 + " | 理由 = " + title;
        }

        static string 取标题片段(string title)
        {
            // 「前缀：数字…」这样的标题摘冒号前的前缀作为短标记，否则取前 18 个字
            var m = Regex.Match(title, @"^(.*?)[：:]\s*\d");
            if (m.Success && m.Groups[1].Value.Length >= 4) return m.Groups[1].Value;
            return title.Length <= 18 ? title : title.Substring(0, 18);
        }

        void 取消豁免()
        {
            var f = 选中(); if (f == null) return;
            // Only the session mark is removed; the list re-filters so the row reappears under the
            // default mode.
            _已豁免.Remove(f);
            填列表();
            MessageBox.Show(this, "只是从本次列表里放回来（档案没动）。要从档案里删规则，就编辑 豁免\\*.txt 里那一行。", "提示");
        }

        void 一键优化_点了()
        {
            // Like 开始分析: no second job on the working copy while one is running.
            if (_busy) return;
            var map = _map.Text;
            if (!File.Exists(map)) { MessageBox.Show(this, "先选地图并分析", "提示"); return; }
            string sel;
            // The dialog receives every current finding and returns the id of the chosen whole-map
            // category.
            using (var d = new 一键优化弹窗(_findings))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                sel = d.选中Id;
            }
            // This one category asks for an extra warning confirmation before the run.
            if (sel == "flip_dispatch_lock")
            {
                if (MessageBox.Show(this,
                    "「无视条件 → 检查条件」会让带「触发器已启用」条件的锁真的生效 ——\n2026-09-18 你亲自回退过 52 处（会造成 BOSS 不再无敌、小怪伤害不结算）。\n\n确定要整图跑吗？",
                    "这一类有风险", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            }
            _busy = true; _btnFixAll.Enabled = false;
            _log.AppendText("---- 一键优化（整图）：" + sel + " ----" + Environment.NewLine);
            // The whole-map job returns { ok, log }, the same shape as the error array from 后台跑,
            // so both paths unpack the same way.
            后台跑(() => { string log; var ok = 工具.跑修复器(sel, map, out log); return new object[] { ok, log }; }, o =>
            {
                var r = (object[])o;
                _log.AppendText((string)r[1] + Environment.NewLine);
                _busy = false; _btnFixAll.Enabled = true;
                MessageBox.Show(this, (bool)r[0] ? "跑完了（改在工作副本上）" : "没跑成，看日志", (bool)r[0] ? "完成" : "失败");
                // After a whole-map run, the working copy is analysed so the list reflects the
                // new state.
                if ((bool)r[0]) 开始分析(工具.工作副本路径(map));
            });
        }

        void 复检(Finding f)
        {
            // Re-analyses the working copy after a single fix. The fixed finding counts as gone
            // only if no new finding has the same title.
            var ws = 工具.工作副本(_map.Text, false);
            _status.Text = "复检中…（重新分析工作副本）";
            _busy = true;
            // Sets _busy without disabling buttons. The callback clears it on both the failure and
            // the success path.
            后台跑(() => { string err; var r = 工具.分析(ws, out err); return new object[] { r, err }; }, o =>
            {
                var r = (object[])o;
                _busy = false;
                var list = r[0] as List<Finding>; var err = (string)r[1];
                // 后台跑 hands back { false, message } when the analysis threw.
                if (list == null) { _status.Text = "复检失败：" + err; _log.AppendText("复检（工作副本）失败：" + err + Environment.NewLine); return; }
                bool 残 = false;
                // The match is by title only, so any finding sharing the title keeps it marked as
                // still present.
                foreach (var x in list) if ((x.Title ?? "") == (f.Title ?? "")) { 残 = true; break; }
                _status.Text = "复检完成：" + list.Count + " 条" + (err.Length > 0 ? "　⚠ " + err : "");
                _log.AppendText("复检（工作副本）" + list.Count + " 条；该条「" + f.Title + "」"
                    + (残 ? "仍在（这条可能是汇总卡，或同类不止一处）" : "已消失 ✓") + Environment.NewLine);
            });
        }

        void 打开副本目录()
        {
            try
            {
                // If the working-copy path has no directory part, it falls back to 工具.工作区.
                // Failures to launch Explorer are ignored.
                var dir = Path.GetDirectoryName(工具.工作副本路径(_map.Text)) ?? 工具.工作区;
                Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch { }
        }

        void 重置副本()
        {
            var map = _map.Text;
            // Returns silently while a job is running or when the map file is missing.
            if (_busy || !File.Exists(map)) return;
            if (MessageBox.Show(this, "用原图覆盖工作副本（丢弃副本上已经做过的改动）？", "确认", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            var ws = 工具.工作副本(map, true);
            _log.AppendText("工作副本已从原图重来：" + ws + Environment.NewLine);
            MessageBox.Show(this, "已重置：\n" + ws, "完成");
        }

        /// <summary>
        /// Runs work on a pool thread and posts its result to done on the UI thread. An exception
        /// becomes { false, "出错：…" }, so callbacks reading r[0] as bool and r[1] as string see a
        /// failure rather than crashing.
        /// </summary>
        void 后台跑(Func<object> work, Action<object> done)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                object r; try { r = work(); } catch (Exception e) { r = new object[] { false, "出错：" + e.Message }; }
                try { BeginInvoke(done, r); } catch { } // 窗口若已被用户关掉就不再回调了
            });
        }
    }
}
