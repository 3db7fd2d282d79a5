/*
 * Tests for the map optimizer, the main window and the 工具 helpers. Map packs the test project into
 * a .w3x after adding one undestroyed Location. The self-test and export modes run that map
 * through the checker with 300000 ms timeouts. The window tests build 主窗口 on an STA thread and
 * reach its private fields and methods by reflection. The last test checks how 工具 decides whether
 * a finding can be fixed on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace War3MapCheck.Tests
{
    public class OptimizerTests
    {
        // 工程图再加一处 Location 泄露（「创建未销毁 → 补销毁」修复器命中它）打成 .w3x
        internal static string Map()
        {
            string root = TriggerTests.Project(), dir = Path.Combine(root, "map");
            string j = Path.Combine(dir, "war3map.j");
            // A location local is inserted before the AddSpecialEffectLoc call, so the script
            // gains one Location that is created and never removed.
            File.WriteAllText(j, File.ReadAllText(j).Replace("    call AddSpecialEffectLoc(\"a.mdl\"", "    local location l = Location(0, 0)\n    call AddSpecialEffectLoc(\"a.mdl\""));
            // Only the script and the trigger file are packed.
            return PackTests.MakeMap(root, "优化.w3x", "war3map.j", "war3map.wtg");
        }

        [Fact]
        public void OptSelfTest_TakesReorderConditionsOnACopy()
        {
            string map = Map(), o;
            // The map's bytes are kept so that the test can prove the self-test worked only on a
            // copy.
            byte[] before = File.ReadAllBytes(map);
            Assert.Equal(0, Proc.Run(Proc.Checker, "--优化自测 \"" + map + "\"", out o, 300000));
            Assert.Contains("创建未销毁 → 补销毁（Location / 单位组 / 特效 …） ready    工具在 命中 1 类", o);
            Assert.Contains("[reorder_conditions_map.py 替身] 条件顺序重排", o);
            Assert.Contains("[优化自测] PASS", o);
            Assert.Equal(before, File.ReadAllBytes(map));                      // 原图不动
        }

        [Fact]
        public void OptToolSelfTest_WalksTheWindowBackEnd()
        {
            string map = Map(), o;
            Assert.Equal(0, Proc.Run(Proc.Checker, "--优化工具自测 \"" + map + "\"", out o, 300000));
            Assert.DoesNotContain("FAIL", o);
            // The optimized map is written next to the input, with a suffix added to its name.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(map), "优化_已优化.w3x")));
        }

        [Fact]
        public void Export_WritesCsvAndHtml()
        {
            // Both outputs sit beside the map. The CSV and HTML runs use the same flag, and their
            // contents differ by the extension of --输出.
            string map = Map(), csv = Path.ChangeExtension(map, ".csv"), html = Path.ChangeExtension(map, ".html"), o;
            Assert.Equal(0, Proc.Run(Proc.Checker, "--导出结果 \"" + map + "\" --输出 \"" + csv + "\"", out o, 300000));
            var rows = File.ReadAllLines(csv);
            // The CSV starts with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(csv).Take(3));
            Assert.Equal("严重度,优化,类别,标题,编辑器触发器,涉及触发器数,证据,建议", rows[0]);
            // Text fields are quoted. A Location leak is marked as fixable only through the
            // whole-map fix.
            Assert.Contains(rows, r => r.Contains(",\"这一类只提供整图修复（一键优化）\",\"泄露\",\"Location 点 未销毁"));
            Assert.Equal(0, Proc.Run(Proc.Checker, "--导出结果 \"" + map + "\" --输出 \"" + html + "\"", out o, 300000));
            Assert.Contains("<td>Spawn</td>", File.ReadAllText(html));
        }

        [Fact]
        public void Window_StartsEmptyAndOnlyFixableKeepsSingleRows()
        {
            string start = null, only = null, all = null;
            var t = new Thread(() =>
            {
                var w = new 主窗口(null);
                // Reads a private instance field of the window by name.
                Func<string, object> 取 = n => typeof(主窗口).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w);
                // Joins the text of column col across all items of the named ListView.
                Func<string, int, string> 行 = (n, col) => string.Join(",", ((ListView)取(n)).Items.Cast<ListViewItem>().Select(i => i.SubItems[col].Text));
                // Captured before any analysis, so it shows the empty count label and only the
                // all-triggers row.
                start = ((Label)取("_cnt")).Text + "|" + 行("_lvTrig", 0);
                // A reorder finding that names a trigger can be fixed on its own. The same finding
                // without a trigger name can only be fixed on the whole map.
                var single = new Finding { Title = "条件顺序逆序（贵条件排在便宜条件之前）：1 个 If" };
                single.TriggerRefs.Add("Spawn");
                ((List<Finding>)取("_findings")).AddRange(new[] { single, new Finding { Title = "全图条件顺序逆序合计 1 个 If" } });
                ((CheckBox)取("_onlyFixable")).Checked = true; only = 行("_list", 1);
                ((CheckBox)取("_onlyFixable")).Checked = false; all = 行("_list", 1);
            });
            // WinForms controls need an STA thread. Join waits until every captured string is set.
            t.SetApartmentState(ApartmentState.STA); t.Start(); t.Join();
            Assert.Equal("显示 0 / 共 0 条（已豁免 0）|(全部触发器)", start);
            // With the fixable-only box checked, just the single-fixable row stays in the list.
            Assert.Equal("单条", only);
            Assert.Equal("单条,整图", all);
        }

        // 窗口里跑修复：忙时不再起第二件事；整图修复后复检的是工作副本；复检出错只报失败
        [Fact]
        public void Window_FixesWaitTheirTurnAndRecheckTheWorkingCopy()
        {
            string map = Map(), busyLog = null, log = null, status = null;
            var dialogs = new List<string>(); var errors = new List<Exception>();
            // Optimizer's static _ws field is replaced later to make the recheck fail.
            var fOpt = typeof(Optimizer).GetField("_ws", BindingFlags.NonPublic | BindingFlags.Static);
            Optimizer.ExeDir = Proc.TestDir; Optimizer.OutDir = Proc.TempDir();
            // Clearing _reg to null, and putting the test directory first on PATH, make the
            // optimizer look for its tools there.
            typeof(Optimizer).GetField("_reg", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            System.Environment.SetEnvironmentVariable("PATH", Proc.TestDir + Path.PathSeparator + System.Environment.GetEnvironmentVariable("PATH"));
            var t = new Thread(() =>
            {
                // UI-thread exceptions are collected instead of thrown and are asserted empty at
                // the end.
                Application.ThreadException += (s, e) => errors.Add(e.Exception);
                var w = new 主窗口(null);
                Func<string, FieldInfo> 字段 = n => typeof(主窗口).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance);
                Action<string, object[]> 调 = (n, a) => typeof(主窗口).GetMethod(n, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w, a);
                Func<bool> 忙 = () => (bool)字段("_busy").GetValue(w);
                // Keeps pumping messages while polling, for up to 200 s. The fixes and analysis
                // finish asynchronously, and the window needs its message loop to run in the
                // meantime.
                Action<Func<bool>> 等 = ok => { var sw = System.Diagnostics.Stopwatch.StartNew(); while (!ok() && sw.ElapsedMilliseconds < 200000) { Application.DoEvents(); Thread.Sleep(20); } };
                // 弹出的对话框：整图优化选「补销毁」执行，其余（提示框）关掉
                var tm = new System.Windows.Forms.Timer { Interval = 100 };
                // The timer ticks inside modal loops, so it can answer dialogs that would
                // otherwise block the thread.
                tm.Tick += (s, e) =>
                {
                    foreach (var d in Application.OpenForms.Cast<Form>().Where(x => x != w).ToList())
                    {
                        dialogs.Add(d.GetType().Name);
                        var one = d as 一键优化弹窗;
                        // The optimize dialog is given the fix_leaks choice and confirmed. Any
                        // other window is closed.
                        if (one != null) { one.选中Id = "fix_leaks"; one.DialogResult = DialogResult.OK; } else d.Close();
                    }
                };
                w.Show(); tm.Start();
                ((TextBox)字段("_map").GetValue(w)).Text = map;
                var logBox = (TextBox)字段("_log").GetValue(w);
                // With _busy forced true, neither handler may open a dialog or write to the log.
                // busyLog must therefore end up as just "|".
                字段("_busy").SetValue(w, true);
                调("一键优化_点了", new object[0]); 调("重置副本", new object[0]);
                busyLog = string.Join(",", dialogs) + "|" + logBox.Text;
                字段("_busy").SetValue(w, false);
                调("一键优化_点了", new object[0]);
                // Returns once the fix and the recheck that follows it have finished.
                等(() => !忙() && logBox.Text.Contains("分析完成"));
                log = logBox.Text;
                // 复检那一刻分析出错（工作区里「复检」被一个文件占着）
                string ws = Proc.TempDir(); File.WriteAllText(Path.Combine(ws, "复检"), "");
                // A file named 复检 placed in the workspace makes the recheck fail, which should
                // show up only in the status label.
                fOpt.SetValue(null, ws);
                调("复检", new object[] { new Finding { Title = "Location 点 未销毁" } });
                等(() => !忙());
                status = ((Label)字段("_status").GetValue(w)).Text;
                tm.Stop(); fOpt.SetValue(null, "");
                调("开始分析", new object[] { null }); w.Close(); w.Dispose();   // 分析还没回来窗口就关了
            });
            t.SetApartmentState(ApartmentState.STA); t.Start(); t.Join();
            // The analysis started just before closing has time to come back against the disposed
            // window before the errors are checked.
            Thread.Sleep(5000);
            Assert.Empty(errors);
            Assert.Equal("|", busyLog);                                       // 忙时整图优化、重置副本都不动
            Assert.Contains("[fix_leaks]", log);
            // After a whole-map fix, the analysis runs on the working-copy path from 工具.工作副本路径
            // rather than on the original map.
            Assert.Contains("分析 " + 工具.工作副本路径(map) + System.Environment.NewLine, log);   // 整图修复后分析的是工作副本
            Assert.StartsWith("复检失败：", status);
        }

        [Fact]
        public void SingleFixability_FollowsTheFindingKind()
        {
            var reorder = new Finding { Title = "条件顺序逆序（贵条件排在便宜条件之前）：2 个 If" };
            Assert.Contains("整图", 工具.单条可行性(reorder));                  // 没定位到触发器
            reorder.TriggerRefs.Add("Spawn");
            Assert.Equal("", 工具.单条可行性(reorder));
            var ui = new Finding { Title = "平台 UI 回调重入：进入/离开回调里同步改界面 2 个", Evidence = "…\n  1. 商店界面（2 个回调）→ 动作：显示\n  2. Boss血条（1 个回调）→ 命中：DzFrameShow\n" };
            // Callback names are taken from the numbered evidence lines, up to the full-width
            // parenthesis.
            Assert.Equal(new[] { "商店界面", "Boss血条" }, 工具.回调名(ui));
            Assert.Equal("", 工具.单条可行性(ui));
            var lock1 = new Finding { Title = "「无视条件」派发绕过了目标的重入锁：1 个目标", Evidence = "…\n  1. Boss_Drop（被「无视条件」派发 3 处）\n" };
            var m = AnalysisTests.Parse(TriggerTests.J);
            // The bridge built from the trigger file maps the dispatch target in the evidence to
            // its editor trigger name.
            m.Bridge = TriggerBridge.Build(m.Lines, WtgLoader.Load(WtgFile()));
            Assert.Equal(new[] { "Boss 掉落" }, 工具.派发目标(lock1, m));
            Assert.Equal("", 工具.单条可行性(lock1));
            Assert.Contains("仅建议", 工具.单条可行性(new Finding { Title = "函数直接调用自身（递归爆栈）" }));
            Assert.Contains("汇总项", 工具.单条可行性(new Finding { Title = "累积热点榜：最高约 1 个/秒" }));
            // A line that uses YDHT and ydl_localvar is recognized as YDWE-injected, and an
            // ordinary call is not.
            Assert.True(工具.是YDWE注入行("    set ydl_localvar_step = LoadInteger(YDHT, 1, 2)"));
            Assert.False(工具.是YDWE注入行("    call KillUnit(u)"));
        }

        static string WtgFile()
        {
            // WtgLoader.Load takes a path, so the bytes are written to a fresh temp directory
            // first.
            string p = Path.Combine(Proc.TempDir(), "war3map.wtg");
            File.WriteAllBytes(p, TriggerTests.WtgBytes());
            return p;
        }
    }
}
