/*
 * Copies the checker into a scratch app directory and puts a newer build, the same bytes plus
 * three more, in a second scratch directory served by the repository's update_server.py. It then
 * drives the exe's update self-test with apply, and checks that a later update check deletes the
 * backup of the old version. The server process lives for the whole test and is killed in finally.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace War3MapCheck.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void SelfTestApply_ReplacesExeFromStandInServer()
        {
            string app = Proc.TempDir(), srv = Proc.TempDir();
            string exe = Path.Combine(app, "War3Map检查器.exe");
            File.Copy(Proc.Checker, exe);
            byte[] newer = File.ReadAllBytes(Proc.Checker).Concat(new byte[] { 0, 1, 2 }).ToArray();
            File.WriteAllBytes(Path.Combine(srv, "War3Map检查器.exe"), newer);
            // With --port 0 the script chooses the port, and its first stdout line, "listening
            // <url>", gives the address read below.
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Proc.Repo, "stubs", "update_server.py") + "\" --dir \"" + srv + "\" --version 9.9.9 --port 0")
            { UseShellExecute = false, RedirectStandardOutput = true };
            using (var server = Process.Start(psi))
            {
                try
                {
                    string url = server.StandardOutput.ReadLine().Substring("listening ".Length);
                    string outp;
                    Assert.Equal(2, Proc.Run(exe, "--更新自测", out outp));   // 没地址、没设置
                    // The self-test is given the URL directly, and --apply replaces the copied exe
                    // with the served bytes.
                    Assert.Equal(0, Proc.Run(exe, "--更新自测=" + url + " --apply", out outp));
                    Assert.Contains("PASS", outp);
                    Assert.Equal(newer, File.ReadAllBytes(exe));
                    // Applying keeps the old exe beside the new one under the 旧版 name.
                    Assert.True(File.Exists(Path.Combine(app, "War3Map检查器.旧版.exe")));
                    // The address file next to the exe lets --检查更新 reach the server without a URL
                    // argument.
                    File.WriteAllText(Path.Combine(app, "更新地址.txt"), url);
                    Assert.Equal(0, Proc.Run(exe, "--检查更新", out outp));   // 下次启动清掉旧版
                    Assert.Contains("v9.9.9", outp);
                    Assert.False(File.Exists(Path.Combine(app, "War3Map检查器.旧版.exe")));
                }
                finally { server.Kill(); }
            }
        }
    }
}
