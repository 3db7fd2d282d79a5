/*
 * Starts a program the way a user would, running .exe files through mono, and returns its exit
 * code with stdout and stderr merged into one string. It also gives the tests shared paths: the
 * build output directory, the checker exe inside it, the repository root, and scratch directories
 * that are removed when the test process exits. Every end-to-end test in the suite launches its
 * programs through Run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

// WtgLoader 的读取状态是静态的（检查器本来就单线程用它），测试不并行
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace War3MapCheck.Tests
{
    // 像用户那样起一个程序（exe 走 mono），收下它的输出和退出码
    internal static class Proc
    {
        /// <summary>
        /// The app domain's base directory, where the tests expect the checker exe and the extra
        /// executables it needs to sit side by side.
        /// </summary>
        public static string TestDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string Checker { get { return Path.Combine(TestDir, "War3Map检查器.exe"); } }
        /// <summary>
        /// Goes up three levels from TestDir; for example, /r/tests/bin/Debug/ becomes /r.
        /// </summary>
        public static string Repo { get { return Path.GetFullPath(Path.Combine(TestDir, "..", "..", "..")); } }

        public static int Run(string file, string args, out string output, int timeoutMs = 120000, string cwd = null)
        {
            // The .exe check ignores case. Such files run as "mono <quoted file> args", so a path
            // with spaces or Chinese characters stays one argument. The args are appended
            // unchanged, so callers must quote their own paths.
            bool exe = file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            var psi = new ProcessStartInfo(exe ? "mono" : file, exe ? "\"" + file + "\" " + args : args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            // When cwd is null the child keeps the test process's working directory.
            if (cwd != null) psi.WorkingDirectory = cwd;
            // 与 README 的启动命令一样：exe 旁的 python.exe 等替身在 PATH 上
            psi.EnvironmentVariables["PATH"] = TestDir + Path.PathSeparator + System.Environment.GetEnvironmentVariable("PATH");
            // Both streams go into one buffer, and their callbacks can run on different threads,
            // hence the lock. Lines from stdout and stderr may interleave in any order.
            var sb = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                // A null Data marks the end of a stream and is skipped, so no blank line is added.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // On timeout the child is killed, and the exception carries the command line plus
                // whatever output was captured so far.
                if (!p.WaitForExit(timeoutMs)) { p.Kill(); throw new TimeoutException(file + " " + args + "\n" + sb); }
                // After the timed wait succeeds, this untimed wait lets the asynchronous readers
                // drain, so output is complete before it is read.
                p.WaitForExit();
                output = sb.ToString();
                return p.ExitCode;
            }
        }

        // 测试跑完（进程退出时）删掉
        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "w3mc-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            // Each directory registers its own cleanup. Errors are swallowed, so a directory still
            // in use is left behind and shutdown is not disturbed.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(d, true); } catch { } };
            return d;
        }
    }
}
