/*
 * Provides the modal dialogs of a map checker and the shared base form they all derive from. Every
 * dialog inherits UiForm, which on first load enlarges the font, auto-scales the layout and widens
 * list columns by one process-wide factor. That factor comes from WMC_UI_SCALE or from the screen
 * DPI. The pickers hand their answer back through a public field (选中, 选中Id, 改了) or a property
 * (结果行) together with DialogResult, so callers read it after the dialog closes. Two windows read
 * outside state: the dependency list from 工具.环境检查, and the exemption manager from a rule file that
 * it parses with Exempt and rewrites in place.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System;
using System.IO.Compression;
using System.ComponentModel;
using System.Diagnostics;
using System.Resources;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace War3MapCheck
{
	/// <summary>
	/// Lists dependency status and install notes. List rows and _deps share index order, and 选中项
	/// relies on that order to map a selected row back to its entry.
	/// </summary>
	internal class 环境弹窗 : UiForm
	{
		public 环境弹窗()
		{
			this.Text = "环境（改图要用的东西在不在 / 缺了怎么装）";
			this.Font = new Font("Microsoft YaHei", 9f);
			this.ClientSize = new Size(980, 520);
			this.StartPosition = FormStartPosition.CenterParent;
			this.MinimizeBox = false;
			this.MaximizeBox = false;
			Label label = new Label();
			label.Dock = DockStyle.Top;
			label.Height = 66;
			label.Padding = new Padding(12, 8, 12, 0);
			label.Text = "检查器本身只要这一个 exe 就能出报告；但「一键优化 / 只优化这一条」要真的改地图包里的 war3map.wtg，\n得在本机有下面这几样。缺的那个会在「状态」里写清楚，选中一行看右边“怎么装”。\n（地图数据不用装：wtg 就是从你自己的地图包里抽出来的。）";
			this._lv.View = View.Details;
			this._lv.FullRowSelect = true;
			this._lv.MultiSelect = false;
			this._lv.Dock = DockStyle.Top;
			this._lv.Height = 170;
			this._lv.Columns.Add("依赖", 190);
			this._lv.Columns.Add("状态", 70);
			this._lv.Columns.Add("用途", 300);
			this._lv.Columns.Add("位置", 400);
			// Selecting the first row in 填 fires this handler, so the detail pane is filled as
			// soon as the list is.
			this._lv.SelectedIndexChanged += delegate(object s, EventArgs e)
			{
				this.显示();
			};
			this._lv.DoubleClick += delegate(object s, EventArgs e)
			{
				this.打开下载页();
			};
			this._detail.Multiline = true;
			this._detail.ReadOnly = true;
			this._detail.ScrollBars = ScrollBars.Vertical;
			this._detail.Dock = DockStyle.Fill;
			this._detail.BackColor = Color.FromArgb(248, 250, 252);
			this._detail.Font = new Font("Microsoft YaHei", 9.5f);
			Panel panel = new Panel();
			panel.Dock = DockStyle.Bottom;
			panel.Height = 46;
			panel.Padding = new Padding(10);
			this._open.Text = "打开下载页";
			this._open.Bounds = new Rectangle(10, 8, 120, 30);
			this._open.Click += delegate(object s, EventArgs e)
			{
				this.打开下载页();
			};
			Button btnRecheck = new Button();
			btnRecheck.Text = "重新检查";
			btnRecheck.Bounds = new Rectangle(140, 8, 100, 30);
			btnRecheck.Click += delegate(object s, EventArgs e)
			{
				this.填();
			};
			Button btnClose = new Button();
			btnClose.Text = "关闭";
			btnClose.Bounds = new Rectangle(870, 8, 100, 30);
			btnClose.DialogResult = DialogResult.OK;
			panel.Controls.AddRange(new Control[]
			{
				this._open,
				btnRecheck,
				btnClose
			});
			this.AcceptButton = btnClose;
			this.CancelButton = btnClose;
			// WinForms docks the last-added control first. So label takes the top edge, _lv sits
			// under it, panel takes the bottom, and _detail, added first, fills what is left.
			base.Controls.Add(this._detail);
			base.Controls.Add(panel);
			base.Controls.Add(this._lv);
			base.Controls.Add(label);
			this.填();
		}

		/// <summary>
		/// Rebuilds the list from 工具.环境检查. Any exception there is swallowed and yields an empty
		/// list, so the dialog still opens, with no rows and a blank detail pane. The constructor
		/// calls it, and so does the 重新检查 button.
		/// </summary>
		private void 填()
		{
			try
			{
				this._deps = 工具.环境检查();
			}
			catch
			{
				this._deps = new List<工具.依赖项>();
			}
			this._lv.Items.Clear();
			foreach (工具.依赖项 依赖项 in this._deps)
			{
				ListViewItem listViewItem = new ListViewItem(依赖项.名称);
				listViewItem.SubItems.Add(依赖项.就绪 ? "就绪" : "缺");
				listViewItem.SubItems.Add(依赖项.用途);
				listViewItem.SubItems.Add(依赖项.位置);
				listViewItem.ForeColor = (依赖项.就绪 ? Color.FromArgb(20, 110, 60) : Color.FromArgb(180, 60, 40));
				this._lv.Items.Add(listViewItem);
			}
			if (this._lv.Items.Count > 0)
			{
				// Selecting row 0 raises SelectedIndexChanged, which runs 显示 for that row.
				this._lv.Items[0].Selected = true;
			}
		}

		/// <summary>
		/// Returns null when nothing is selected or when the selected row has no matching entry in
		/// _deps.
		/// </summary>
		private 工具.依赖项 选中项()
		{
			if (this._lv.SelectedItems.Count == 0)
			{
				return null;
			}
			int index = this._lv.SelectedItems[0].Index;
			if (index < 0 || index >= this._deps.Count)
			{
				return null;
			}
			return this._deps[index];
		}

		private void 显示()
		{
			工具.依赖项 依赖项 = this.选中项();
			if (依赖项 == null)
			{
				this._detail.Text = "";
				return;
			}
			// 怎么装 may carry the two-character sequence backslash-n as a line break. It is turned
			// into CRLF because a multiline TextBox only breaks lines on CRLF.
			string text = (依赖项.就绪 ? "【已就绪】" : "【缺】") + 依赖项.名称 + "\r\n用途：" + 依赖项.用途 + "\r\n位置：" + 依赖项.位置 + "\r\n\r\n怎么装：\r\n" + 依赖项.怎么装.Replace("\\n", "\r\n");
			if (依赖项.下载页.Length > 0)
			{
				text = text + "\r\n\r\n下载页：" + 依赖项.下载页 + "（点左下「打开下载页」）";
			}
			this._detail.Text = text;
			// The download button follows the selected entry and is disabled when that entry has
			// no download page.
			this._open.Enabled = (依赖项.下载页.Length > 0);
		}

		private void 打开下载页()
		{
			工具.依赖项 依赖项 = this.选中项();
			if (依赖项 == null || 依赖项.下载页.Length == 0)
			{
				return;
			}
			try
			{
				// UseShellExecute makes the system open the page with its default handler; any
				// failure to start it is ignored silently.
				Process.Start(new ProcessStartInfo(依赖项.下载页)
				{
					UseShellExecute = true
				});
			}
			catch
			{
			}
		}

		private readonly ListView _lv = new ListView();

		private readonly TextBox _detail = new TextBox();

		private readonly Button _open = new Button();

		private List<工具.依赖项> _deps = new List<工具.依赖项>();
	}

	/// <summary>
	/// Lets the user pick one name from names. The pick is stored in 选中 only through 确认, which both
	/// the OK button and a double-click call.
	/// </summary>
	internal class 选目标弹窗 : UiForm
	{
		public 选目标弹窗(List<string> names)
		{
			this.Text = "选一个目标（只改指向它的派发点：无视条件 → 检查条件）";
			this.Font = new Font("Microsoft YaHei", 9f);
			this.ClientSize = new Size(560, 420);
			this.StartPosition = FormStartPosition.CenterParent;
			ListBox listBox = new ListBox
			{
				Dock = DockStyle.Fill,
				IntegralHeight = false
			};
			foreach (string item in names)
			{
				listBox.Items.Add(item);
			}
			if (listBox.Items.Count > 0)
			{
				listBox.SelectedIndex = 0;
			}
			Label label = new Label();
			label.Dock = DockStyle.Top;
			label.Height = 52;
			label.Padding = new Padding(10, 8, 10, 0);
			label.Text = "这张卡里列出的目标（已按名字还原成编辑器触发器名）。\n选一个 → 只把「指向它」的派发点改成「检查条件」；改完拿副本试玩，不对就用「副本：从原图重来」。";
			Panel panel = new Panel();
			panel.Dock = DockStyle.Bottom;
			panel.Height = 44;
			panel.Padding = new Padding(10);
			Button btnOk = new Button();
			btnOk.Text = "就这个";
			btnOk.Bounds = new Rectangle(330, 8, 100, 28);
			// The OK button carries no DialogResult, so 确认 can refuse an empty selection and keep
			// the dialog open.
			btnOk.Click += delegate(object s, EventArgs e)
			{
				this.确认(listBox);
			};
			Button btnCancel = new Button();
			btnCancel.Text = "取消";
			btnCancel.Bounds = new Rectangle(440, 8, 100, 28);
			btnCancel.DialogResult = DialogResult.Cancel;
			panel.Controls.AddRange(new Control[]
			{
				btnOk,
				btnCancel
			});
			listBox.DoubleClick += delegate(object s, EventArgs e)
			{
				this.确认(listBox);
			};
			this.CancelButton = btnCancel;
			base.Controls.Add(listBox);
			base.Controls.Add(panel);
			base.Controls.Add(label);
		}

		/// <summary>
		/// With nothing selected it shows a prompt and leaves the dialog open; otherwise it records
		/// the item text, sets OK and closes.
		/// </summary>
		private void 确认(ListBox lb)
		{
			if (lb.SelectedItem == null)
			{
				MessageBox.Show(this, "先选一个", "提示");
				return;
			}
			this.选中 = lb.SelectedItem.ToString();
			this.DialogResult = DialogResult.OK;
			this.Close();
		}

		/// <summary>
		/// Stays empty unless the dialog ended through 确认.
		/// </summary>
		public string 选中 = "";
	}

	/// <summary>
	/// Builds one row per fixer that is relevant to the current findings. It adds one advice-only
	/// row per title stem for findings that no shown fixer matches. The chosen fixer Id comes back
	/// in 选中Id.
	/// </summary>
	internal class 一键优化弹窗 : UiForm
	{
		public 一键优化弹窗(List<Finding> findings)
		{
			this.Text = "一键优化（整图，按类别）—— 一律改在工作副本上，原图不动";
			this.Font = new Font("Microsoft YaHei", 9f);
			this.ClientSize = new Size(1120, 520);
			this.StartPosition = FormStartPosition.CenterParent;
			this.MinimizeBox = false;
			this.MaximizeBox = false;
			// If Optimizer.Registry throws, the fixer list stays empty and every finding falls
			// into the advice-only groups.
			List<Optimizer.Fixer> fixers = new List<Optimizer.Fixer>();
			try
			{
				fixers.AddRange(Optimizer.Registry());
			}
			catch
			{
			}
			// covered collects every finding that at least one listed fixer matches. Findings left
			// outside it are grouped later as advice-only rows.
			HashSet<Finding> covered = new HashSet<Finding>();
			int oneClickKinds = 0;
			int reviewKinds = 0;
			int adviceOnlyFindings = 0;
			this._lv.View = View.Details;
			this._lv.FullRowSelect = true;
			this._lv.MultiSelect = false;
			this._lv.Dock = DockStyle.Fill;
			this._lv.Columns.Add("本图的问题类别 / 可用的修复器", 300);
			this._lv.Columns.Add("本图命中", 80);
			this._lv.Columns.Add("能做", 90);
			this._lv.Columns.Add("它做什么 / 要注意什么", 640);
			foreach (Optimizer.Fixer f in fixers)
			{
				List<Finding> hits = new List<Finding>();
				foreach (Finding item in findings)
				{
					if (Optimizer.MatchTitle(f, item))
					{
						hits.Add(item);
					}
				}
				// A fixer is listed when it matches at least one finding or when its status is
				// ready, so a ready fixer shows even with 0 hits.
				if (hits.Count != 0 || f.Status == "ready")
				{
					// ToolOk false overrides status: such a row reads 工具缺, and 确认 refuses it.
					// Otherwise the status ready maps to 可一键, review maps to 须逐条核, and any other
					// status maps to 还没接.
					string canDo = f.ToolOk ? ((f.Status == "ready") ? "可一键" : ((f.Status == "review") ? "须逐条核" : "还没接")) : "工具缺";
					if (canDo == "可一键")
					{
						oneClickKinds++;
					}
					else if (canDo == "须逐条核")
					{
						reviewKinds++;
					}
					string desc = f.Desc + ((f.Expect.Length > 0) ? ("（复检预期：" + f.Expect + "）") : "");
					// This one fixer gets an extra warning appended about the lock conditions it
					// makes take effect.
					if (f.Id == "flip_dispatch_lock")
					{
						desc += "　⚠ 会让带「触发器已启用」条件的锁真的生效（你 09-18 回退过 52 处）";
					}
					ListViewItem listViewItem = new ListViewItem(f.Name + "　[" + f.Id + "]");
					listViewItem.SubItems.Add(hits.Count.ToString() + " 条");
					listViewItem.SubItems.Add(canDo);
					listViewItem.SubItems.Add(desc);
					// Tag holds the fixer Id that 确认 returns; advice rows get an empty Tag
					// instead.
					listViewItem.Tag = f.Id;
					listViewItem.ForeColor = (canDo == "可一键") ? Color.FromArgb(20, 110, 60) : Color.FromArgb(90, 90, 90);
					this._lv.Items.Add(listViewItem);
					// Only shown rows add to covered. A hidden fixer with no hits has an empty
					// list, so it covers nothing.
					covered.UnionWith(hits);
				}
			}
			// Ordinal keys group findings only when their stems match exactly, character for
			// character.
			Dictionary<string, List<Finding>> byStem = new Dictionary<string, List<Finding>>(StringComparer.Ordinal);
			foreach (Finding finding in findings)
			{
				if (!covered.Contains(finding))
				{
					// A null Title is treated as empty, so 标题主干 always receives a string.
					string key = 一键优化弹窗.标题主干(finding.Title ?? "");
					List<Finding> group;
					if (!byStem.TryGetValue(key, out group))
					{
						group = byStem[key] = new List<Finding>();
					}
					group.Add(finding);
				}
			}
			foreach (KeyValuePair<string, List<Finding>> kv in byStem)
			{
				adviceOnlyFindings += kv.Value.Count;
				// Each group shows the advice of its first finding, or a generic hint when that
				// advice is empty. Advice longer than 200 characters is cut to 200 characters plus
				// an ellipsis.
				string advice = (kv.Value[0].Advice.Length > 0) ? kv.Value[0].Advice : "看卡片里的证据与建议，手工处理。";
				if (advice.Length > 200)
				{
					advice = advice.Substring(0, 200) + "…";
				}
				ListViewItem adviceItem = new ListViewItem(kv.Key + "　（本图独有，登记表里没有自动改法）");
				adviceItem.SubItems.Add(kv.Value.Count.ToString() + " 条");
				adviceItem.SubItems.Add("仅建议");
				adviceItem.SubItems.Add(advice);
				adviceItem.Tag = "";
				adviceItem.ForeColor = Color.FromArgb(120, 120, 120);
				this._lv.Items.Add(adviceItem);
			}
			if (this._lv.Items.Count > 0)
			{
				this._lv.Items[0].Selected = true;
			}
			this._lv.DoubleClick += delegate(object s, EventArgs e)
			{
				this.确认();
			};
			Label label = new Label();
			label.Dock = DockStyle.Top;
			label.Height = 58;
			label.Padding = new Padding(12, 8, 12, 0);
			// The counts are per category for fixers (oneClickKinds, reviewKinds) but per finding for
			// advice-only groups (adviceOnlyFindings).
			label.Text = "本图共 " + findings.Count.ToString() + " 条结论：可一键 " + oneClickKinds.ToString() + " 类、须逐条核 " + reviewKinds.ToString() + " 类、仅建议 " + adviceOnlyFindings.ToString() + " 条（**按这张图的结论现算的**，所以别的作者的图会不一样）。\n选中一项 → 点右下「整图执行」：只跑当前图，改动写在原图旁边的 <原名>_已优化.w3x 上（原图不动，跑完自动复检）。";
			Panel panel = new Panel();
			panel.Dock = DockStyle.Bottom;
			panel.Height = 46;
			panel.Padding = new Padding(10);
			Button btnRun = new Button();
			btnRun.Text = "整图执行";
			btnRun.Bounds = new Rectangle(880, 8, 110, 30);
			btnRun.Click += delegate(object s, EventArgs e)
			{
				this.确认();
			};
			Button btnCancel = new Button();
			btnCancel.Text = "取消";
			btnCancel.Bounds = new Rectangle(998, 8, 110, 30);
			btnCancel.DialogResult = DialogResult.Cancel;
			panel.Controls.AddRange(new Control[]
			{
				btnRun,
				btnCancel
			});
			this.CancelButton = btnCancel;
			base.Controls.Add(this._lv);
			base.Controls.Add(panel);
			base.Controls.Add(label);
		}

		/// <summary>
		/// Reduces a title to the part before its first colon, full-width or ASCII, that is
		/// followed by optional spaces and a digit, so titles that differ only in a count share one
		/// stem. Example: "触发器重复注册：37 处" gives "触发器重复注册". A prefix shorter than 4 characters is
		/// rejected. The title is then kept whole if it has at most 40 characters, otherwise it is
		/// cut to its first 40.
		/// </summary>
		private static string 标题主干(string title)
		{
			Match match = Regex.Match(title, "^(.*?)[：:]\\s*\\d");
			if (match.Success && match.Groups[1].Value.Length >= 4)
			{
				return match.Groups[1].Value.Trim();
			}
			if (title.Length <= 40)
			{
				return title;
			}
			return title.Substring(0, 40);
		}

		/// <summary>
		/// Rejects an empty selection, advice-only rows (empty Tag) and rows whose 能做 column reads
		/// 工具缺. Otherwise it stores the Id and closes with OK.
		/// </summary>
		private void 确认()
		{
			if (this._lv.SelectedItems.Count == 0)
			{
				MessageBox.Show(this, "先选一项", "提示");
				return;
			}
			ListViewItem listViewItem = this._lv.SelectedItems[0];
			string id = listViewItem.Tag as string ?? "";
			if (id.Length == 0)
			{
				MessageBox.Show(this, "这一类没有对应的自动改法（只能看卡片建议手工处理）。", "提示");
				return;
			}
			// Reads the 能做 column by its index 2, so the column order set in the constructor must
			// stay as it is.
			if (listViewItem.SubItems[2].Text == "工具缺")
			{
				MessageBox.Show(this, "这一项的工具不在（缺脚本/可执行），先补上再用。", "提示");
				return;
			}
			this.选中Id = id;
			this.DialogResult = DialogResult.OK;
			this.Close();
		}

		public string 选中Id = "";

		private readonly ListView _lv = new ListView();
	}

	/// <summary>
	/// Shows what will be done and which copy will be changed. Both buttons carry a DialogResult,
	/// so the caller gets back only OK or Cancel.
	/// </summary>
	internal class 只优化弹窗 : UiForm
	{
		public 只优化弹窗(string 做什么, string 副本)
		{
			this.Text = "只优化这一条";
			this.Font = new Font("Microsoft YaHei", 9f);
			this.ClientSize = new Size(560, 210);
			this.StartPosition = FormStartPosition.CenterParent;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			Label lblWhat = new Label();
			lblWhat.Text = "将要做：";
			lblWhat.AutoSize = true;
			lblWhat.Location = new Point(14, 14);
			TextBox txtWhat = new TextBox();
			txtWhat.Multiline = true;
			txtWhat.ReadOnly = true;
			txtWhat.Bounds = new Rectangle(14, 36, 530, 70);
			txtWhat.Text = 做什么;
			Label lblCopy = new Label();
			lblCopy.Text = "改在（原图不动）：";
			lblCopy.AutoSize = true;
			lblCopy.Location = new Point(14, 116);
			TextBox txtCopy = new TextBox();
			txtCopy.Multiline = true;
			txtCopy.ReadOnly = true;
			txtCopy.Bounds = new Rectangle(14, 138, 530, 40);
			txtCopy.Text = 副本;
			Button btnRun = new Button();
			btnRun.Text = "执行";
			btnRun.DialogResult = DialogResult.OK;
			btnRun.Bounds = new Rectangle(364, 184, 88, 26);
			Button btnCancel = new Button();
			btnCancel.Text = "取消";
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Bounds = new Rectangle(458, 184, 88, 26);
			base.Controls.AddRange(new Control[]
			{
				lblWhat,
				txtWhat,
				lblCopy,
				txtCopy,
				btnRun,
				btnCancel
			});
			this.AcceptButton = btnRun;
			this.CancelButton = btnCancel;
		}
	}

	/// <summary>
	/// Lets the user edit an exemption rule line and a reason. On OK the two are merged in
	/// OnClosing, and the caller reads the result from 结果行.
	/// </summary>
	internal class 豁免弹窗 : UiForm
	{
		public 豁免弹窗(string profile, string 规则行, string 标题)
		{
			this.Text = "豁免这一条（写进 豁免\\" + profile + ".txt）";
			this.Font = new Font("Microsoft YaHei", 9f);
			this.ClientSize = new Size(680, 250);
			this.StartPosition = FormStartPosition.CenterParent;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			Label lblTitle = new Label();
			lblTitle.Text = 标题;
			lblTitle.AutoSize = false;
			lblTitle.Bounds = new Rectangle(14, 12, 650, 34);
			lblTitle.Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold);
			Label lblRule = new Label();
			lblRule.Text = "将写进档案的规则行（可手改）：";
			lblRule.AutoSize = true;
			lblRule.Location = new Point(14, 52);
			TextBox txtRule = new TextBox();
			txtRule.Multiline = true;
			txtRule.Bounds = new Rectangle(14, 74, 650, 56);
			txtRule.Text = 规则行;
			Label lblReason = new Label();
			lblReason.Text = "理由（写进档案，给自己看的）：";
			lblReason.AutoSize = true;
			lblReason.Location = new Point(14, 138);
			TextBox txtReason = new TextBox();
			txtReason.Bounds = new Rectangle(14, 160, 650, 26);
			txtReason.Text = "这张图就是我这么写的";
			Button btnWrite = new Button();
			btnWrite.Text = "写入档案";
			btnWrite.DialogResult = DialogResult.OK;
			btnWrite.Bounds = new Rectangle(484, 200, 88, 28);
			Button btnCancel = new Button();
			btnCancel.Text = "取消";
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Bounds = new Rectangle(578, 200, 86, 28);
			this.规则行字段 = txtRule;
			this.理由字段 = txtReason;
			base.Controls.AddRange(new Control[]
			{
				lblTitle,
				lblRule,
				txtRule,
				lblReason,
				txtReason,
				btnWrite,
				btnCancel
			});
			this.AcceptButton = btnWrite;
			this.CancelButton = btnCancel;
		}

		/// <summary>
		/// Before closing with OK, drops everything from the first 理由 in the rule text onward,
		/// trims trailing spaces and pipes, and appends the current reason. Example: "X | 理由 = old"
		/// with reason "new" becomes "X | 理由 = new", so reopening and editing never stacks two
		/// reason parts.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			if (base.DialogResult == DialogResult.OK)
			{
				string line = this.规则行字段.Text.Trim();
				int reasonAt = line.IndexOf("理由", StringComparison.Ordinal);
				if (reasonAt >= 0)
				{
					line = line.Substring(0, reasonAt).TrimEnd(new char[]
					{
						' ',
						'|'
					});
				}
				line = line + " | 理由 = " + this.理由字段.Text.Trim();
				this.规则行字段.Text = line;
			}
			base.OnClosing(e);
		}

		/// <summary>
		/// Returns the trimmed rule text. After an OK close it includes the merged reason; after
		/// Cancel it is the text exactly as edited.
		/// </summary>
		public string 结果行
		{
			get
			{
				return this.规则行字段.Text.Trim();
			}
		}

		private readonly TextBox 规则行字段;

		private readonly TextBox 理由字段;
	}

	/// <summary>
	/// Base form that scales font, layout and list columns once per instance, using the shared
	/// Factor.
	/// </summary>
	internal class UiForm : Form
	{
		public UiForm()
		{
			// Font-based autoscaling against a 6x15 base lets PerformAutoScale in OnLoad resize
			// controls in proportion to the enlarged font.
			this.AutoScaleDimensions = new SizeF(6f, 15f);
			this.AutoScaleMode = AutoScaleMode.Font;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// _scaled keeps a second Load from multiplying the sizes again.
			if (this._scaled)
			{
				return;
			}
			this._scaled = true;
			float factor = UiForm.Factor;
			if (factor <= 1.001f)
			{
				return;
			}
			this.SuspendLayout();
			try
			{
				// Example: a 9 pt font at factor 1.5 becomes 13.5 pt, and ScaleColumns turns a
				// 300-pixel column into 450.
				this.Font = new Font(this.Font.FontFamily, this.Font.Size * factor, this.Font.Style, this.Font.Unit);
				this.PerformAutoScale();
				UiForm.ScaleColumns(this, factor);
			}
			catch
			{
			}
			finally
			{
				// ResumeLayout runs even when scaling threw, so the layout is never left
				// suspended.
				this.ResumeLayout(true);
			}
		}

		/// <summary>
		/// Recursively widens every ListView and DataGridView column under root. Widths of 0 or
		/// less are skipped, which leaves ListView's negative auto-size widths intact.
		/// </summary>
		private static void ScaleColumns(Control root, float f)
		{
			foreach (Control control in root.Controls)
			{
				ListView listView = control as ListView;
				if (listView != null)
				{
					foreach (ColumnHeader columnHeader in listView.Columns)
					{
						if (columnHeader.Width > 0)
						{
							columnHeader.Width = (int)Math.Round(columnHeader.Width * f);
						}
					}
				}
				DataGridView dataGridView = control as DataGridView;
				if (dataGridView != null)
				{
					foreach (DataGridViewColumn dataGridViewColumn in dataGridView.Columns)
					{
						if (dataGridViewColumn.Width > 0)
						{
							dataGridViewColumn.Width = (int)Math.Round(dataGridViewColumn.Width * f);
						}
					}
				}
				if (control.Controls.Count > 0)
				{
					UiForm.ScaleColumns(control, f);
				}
			}
		}

		[DllImport("shcore.dll", EntryPoint = "GetProcessDpiAwareness")]
		private static extern int GetProcessDpiAwareness(IntPtr hProcess, out int value);

		/// <summary>
		/// Computed once and cached in _factor for the whole process. WMC_UI_SCALE wins when it
		/// parses to a positive number. Otherwise a process reported as DPI-unaware gets 1, and any
		/// other gets screen DPI divided by 96; for example, 144 DPI gives 1.5. The result is
		/// clamped to the range 1.15 to 2.5, so 96 DPI also ends at 1.15.
		/// </summary>
		public static float Factor
		{
			get
			{
				if (UiForm._factor > 0f)
				{
					return UiForm._factor;
				}
				float factor = 0f;
				try
				{
					string environmentVariable = Environment.GetEnvironmentVariable("WMC_UI_SCALE");
					if (!string.IsNullOrEmpty(environmentVariable))
					{
						// A value that fails to parse leaves factor at 0, which falls through to DPI
						// detection.
						float.TryParse(environmentVariable, out factor);
					}
				}
				catch
				{
				}
				if (factor <= 0f)
				{
					try
					{
						int awareness = 1;
						// A return of 0 means the call succeeded, and awareness 0 marks the
						// process as not DPI-aware.
						if (UiForm.GetProcessDpiAwareness(IntPtr.Zero, out awareness) == 0 && awareness == 0)
						{
							factor = 1f;
						}
						else
						{
							using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
							{
								factor = graphics.DpiX / 96f;
							}
						}
					}
					catch
					{
						// If the DPI query throws, for example when shcore.dll cannot be loaded,
						// the factor falls back to 1 before clamping.
						factor = 1f;
					}
				}
				if (factor < 1.15f)
				{
					factor = 1.15f;
				}
				if (factor > 2.5f)
				{
					factor = 2.5f;
				}
				UiForm._factor = factor;
				return factor;
			}
		}

		private bool _scaled;

		/// <summary>
		/// -1 marks the value as not yet computed; Factor replaces it with a value from 1.15 to
		/// 2.5.
		/// </summary>
		private static float _factor = -1f;
	}

	/// <summary>
	/// Lists the rules in one exemption file and deletes chosen ones by rewriting that file. 改了
	/// tells the owner whether the file changed.
	/// </summary>
	internal sealed class 豁免档案窗口 : UiForm
	{
		public 豁免档案窗口(string file)
		{
			this._file = file;
			this.Text = "豁免档案 —— " + Path.GetFileName(file);
			base.Size = new Size(820, 480);
			this.StartPosition = FormStartPosition.CenterParent;
			this.MinimizeBox = false;
			this.MaximizeBox = false;
			this.Font = new Font("微软雅黑", 9f);
			this.BackColor = Color.White;
			this._tip.Dock = DockStyle.Top;
			this._tip.Height = 50;
			this._tip.Padding = new Padding(10, 4, 10, 0);
			this._tip.ForeColor = Color.FromArgb(70, 70, 70);
			this._box.Dock = DockStyle.Fill;
			this._box.Font = new Font("Consolas", 9.5f);
			this._box.IntegralHeight = false;
			this._box.SelectionMode = SelectionMode.MultiExtended;
			Panel panel = new Panel();
			panel.Dock = DockStyle.Bottom;
			panel.Height = 44;
			Button btnUndo = new Button();
			btnUndo.Text = "撤销选中";
			btnUndo.Width = 100;
			btnUndo.Left = 8;
			btnUndo.Top = 8;
			Button btnClear = new Button();
			btnClear.Text = "清空全部";
			btnClear.Width = 100;
			btnClear.Left = 116;
			btnClear.Top = 8;
			Button btnOpen = new Button();
			btnOpen.Text = "打开档案文件";
			btnOpen.Width = 120;
			btnOpen.Left = 224;
			btnOpen.Top = 8;
			Button btnClose = new Button();
			btnClose.Text = "关闭";
			btnClose.Width = 80;
			btnClose.Left = 350;
			btnClose.Top = 8;
			btnUndo.Click += delegate(object s, EventArgs e)
			{
				this.撤销(false);
			};
			btnClear.Click += delegate(object s, EventArgs e)
			{
				this.撤销(true);
			};
			btnOpen.Click += delegate(object s, EventArgs e)
			{
				try
				{
					// The path is quoted so that a path with spaces reaches the editor as one
					// argument.
					Process.Start("notepad.exe", "\"" + this._file + "\"");
				}
				catch (Exception ex)
				{
					MessageBox.Show(this, "打不开：" + ex.Message, "豁免档案");
				}
			};
			btnClose.Click += delegate(object s, EventArgs e)
			{
				this.Close();
			};
			panel.Controls.AddRange(new Control[]
			{
				btnUndo,
				btnClear,
				btnOpen,
				btnClose
			});
			base.Controls.Add(this._box);
			base.Controls.Add(this._tip);
			base.Controls.Add(panel);
			this.重读();
		}

		/// <summary>
		/// Reloads from disk. It skips blank lines, lines starting with # or //, and lines for
		/// which Exempt.ParseRule returns null. Each accepted raw line goes into _ruleLines at the
		/// same index as its list entry, and 撤销 depends on that.
		/// </summary>
		private void 重读()
		{
			this._ruleLines.Clear();
			this._box.Items.Clear();
			// A missing file is shown as having no rules, not as an error.
			if (!File.Exists(this._file))
			{
				this._tip.Text = "档案文件不存在（还没豁免过任何一条）：" + this._file;
				return;
			}
			int count = 0;
			try
			{
				foreach (string line in File.ReadAllLines(this._file, Encoding.UTF8))
				{
					string trimmed = line.Trim();
					if (trimmed.Length != 0 && !trimmed.StartsWith("#") && !trimmed.StartsWith("//"))
					{
						ExemptRule rule = Exempt.ParseRule(line);
						if (rule != null)
						{
							count++;
							this._ruleLines.Add(line);
							this._box.Items.Add(count.ToString() + ". " + Exempt.RuleText(rule));
						}
					}
				}
			}
			catch (Exception ex)
			{
				// On a read error, any rules added before the exception stay listed.
				this._tip.Text = "读不了档案：" + ex.Message;
				return;
			}
			this._tip.Text = "档案：" + this._file + "\r\n共 " + count.ToString() + " 条豁免规则 ——「撤销选中」= 删掉选中的规则；改完关掉窗口会问你要不要重新分析。";
		}

		/// <summary>
		/// When all is true it takes every listed rule; otherwise it maps the selected rows through
		/// _ruleLines. After confirmation it rereads the file and drops every line exactly equal to
		/// a target, so duplicates of a removed rule all go, while comments and blank lines are
		/// kept. The file is written back as UTF-8 without a byte order mark, and then the view
		/// reloads.
		/// </summary>
		private void 撤销(bool all)
		{
			List<string> toRemove = new List<string>();
			if (all)
			{
				foreach (string item in this._ruleLines)
				{
					toRemove.Add(item);
				}
			}
			else
			{
				foreach (int index in this._box.SelectedIndices)
				{
					if (index >= 0 && index < this._ruleLines.Count)
					{
						toRemove.Add(this._ruleLines[index]);
					}
				}
			}
			// This case is also reached through 清空全部 when the file holds no rules.
			if (toRemove.Count == 0)
			{
				MessageBox.Show(this, "先在上面的列表里选中要撤销的规则。", "豁免档案");
				return;
			}
			if (MessageBox.Show(this, "确定撤销 " + toRemove.Count.ToString() + " 条豁免规则？", "豁免档案", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
			{
				return;
			}
			try
			{
				List<string> kept = new List<string>();
				foreach (string line in File.ReadAllLines(this._file, Encoding.UTF8))
				{
					bool drop = false;
					foreach (string target in toRemove)
					{
						if (line == target)
						{
							drop = true;
							break;
						}
					}
					if (!drop)
					{
						kept.Add(line);
					}
				}
				File.WriteAllLines(this._file, kept.ToArray(), new UTF8Encoding(false));
				this.改了 = true;
				this.重读();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "写档案失败：" + ex.Message, "豁免档案");
			}
		}

		/// <summary>
		/// Set after a successful rewrite, for the owner to read once the window closes.
		/// </summary>
		public bool 改了;

		private readonly string _file;

		private readonly ListBox _box = new ListBox();

		private readonly Label _tip = new Label();

		private readonly List<string> _ruleLines = new List<string>();
	}
}
