/*
 * Opens the 主窗口 window on its own STA thread with its own message loop, after 工具.初始化. 打开 blocks
 * until the window closes, while 后台打开 returns at once. 自测 exercises the backend calls the window
 * relies on against one map, counting failed checks instead of stopping. It then opens a real
 * window and closes it as soon as it is shown, and returns 0 only when every check passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace War3MapCheck
{
    // 优化工具窗口（主窗口）的入口：各自一条 STA 线程跑消息循环。
    internal static class 优化工具入口
    {
        private static Thread 起窗口(string map)
        {
            var t = new Thread(() =>
            {
                // Visual styles are best effort; if enabling them throws, the window still opens.
                try { Application.EnableVisualStyles(); } catch { }
                工具.初始化();
                Application.Run(new 主窗口(map));
            });
            // WinForms needs an STA thread, and the apartment must be set before Start.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return t;
        }

        // 双击 / 拖地图 / --优化工具：开窗口，关掉才返回
        public static void 打开(string mapOrNull) { 起窗口(mapOrNull).Join(); }

        // 报告页「打开优化工具窗口」：从网页请求的线程里开，不等它关
        public static void 后台打开(string map) { 起窗口(map); }

        // --优化工具自测：窗口用到的后端逐项走一遍，再真的开一次窗口
        public static int 自测(string map)
        {
            int fail = 0;
            // Prints OK or FAIL and counts failures, so later checks still run after one fails.
            Action<bool, string> 断言 = (ok, what) => { Console.WriteLine((ok ? "  OK   " : "  FAIL ") + what); if (!ok) fail++; };
            Console.WriteLine("[优化工具自测] 地图 = " + map);
            // A missing map returns 1 before any backend call.
            if (string.IsNullOrEmpty(map) || !File.Exists(map)) { Console.WriteLine("用法：--优化工具自测 <地图.w3x>"); return 1; }
            工具.初始化();
            string err;
            List<Finding> fs = 工具.分析(map, out err);
            断言(fs.Count > 0, "分析拿到结论 " + fs.Count + " 条" + (err.Length > 0 ? "（" + err + "）" : ""));
            // With no findings the remaining checks have nothing to work on, so it stops with 1.
            if (fs.Count == 0) { Console.WriteLine("[优化工具自测] FAIL"); return 1; }
            int 单条 = 0, 整图 = 0, 有名 = 0;
            foreach (var f in fs)
            {
                // An empty string from 单条可行性 means a single-item fix is possible.
                if (工具.单条可行性(f).Length == 0) 单条++;
                if (工具.可整图(f)) 整图++;
                if (工具.触发器名(f).Length > 0) 有名++;
            }
            Console.WriteLine("   单条可改 " + 单条 + " / 整图可改 " + 整图 + " / 定位到编辑器触发器 " + 有名);
            // The CSV must split into more pieces than there are findings: with 5 findings, at
            // least 6.
            断言(主窗口.造CSV(fs).Split('\n').Length > fs.Count, "导出 CSV");
            断言(主窗口.造HTML(fs, map).Contains("<table>"), "导出 HTML");
            string why;
            断言(工具.取J行(map, out why).Length > 0, "读出 war3map.j" + (why.Length > 0 ? "（" + why + "）" : ""));
            var withTrig = fs.Find(f => 工具.触发器名(f).Length > 0);
            if (withTrig != null)
            {
                var lines = 工具.编辑器原文(map, withTrig, out why);
                // Passes if lines came back or a reason was given, so a map without a wtg still
                // passes.
                断言(lines.Count > 0 || why.Length > 0, "详情：编辑器原文 " + lines.Count + " 行" + (why.Length > 0 ? "（" + why + "）" : ""));
            }
            var withLine = fs.Find(f => f.Line > 0);
            if (withLine != null) 断言(工具.找存疑(map, withLine, out why).Count > 0, "详情：存疑代码块");
            string ws = 工具.工作副本(map, true);
            // The reset copy must exist and have the same byte length as the original.
            断言(File.Exists(ws) && new FileInfo(ws).Length == new FileInfo(map).Length, "工作副本（从原图重来）：" + ws);
            断言(工具.环境检查().Count > 0, "环境检查");
            // 真的开一次窗口，显示出来就关
            int rows = -1;
            var t = new Thread(() =>
            {
                var w = new 主窗口(null);
                // rows stays -1 unless Shown fires. Closing at once ends Application.Run and lets
                // the thread finish.
                w.Shown += (a, b) => { rows = 0; w.Close(); };
                Application.Run(w);
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // Fails if the thread has not ended within 60 seconds or the window never showed.
            断言(t.Join(60000) && rows == 0, "主窗口能打开、关闭");
            Console.WriteLine(fail == 0 ? "[优化工具自测] PASS" : "[优化工具自测] FAIL（" + fail + " 项）");
            return fail == 0 ? 0 : 1;
        }
    }
}
