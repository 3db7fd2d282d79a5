/*
 * Checks for a newer build and installs it, using a URL read from 更新地址.txt beside the exe. Fetch
 * downloads a key=value description and rejects it unless it has a parseable version and a file
 * name. Newer compares that version numerically with the assembly version. StartBackgroundCheck
 * fetches once on a background thread and leaves a message in _pending, which ShowPendingIfAny
 * prints after a short wait. SelfTestUpdate downloads the named file, verifies its SHA-256 and,
 * with apply, renames the running exe aside before moving the new one in. CleanupOldFiles removes
 * the leftovers on a later start.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace War3MapCheck
{
    // 自更新：问 exe 旁 更新地址.txt 里写的地址要最新版本的说明（version= / file= / sha256= / notes= 每行一项），
    // 下载说明里的文件、核对 sha256，--apply 时把新 exe 换上，原来的改名成「旧版」，下次启动时清掉。
    // 没写地址就什么也不做。
    internal static class Updater
    {
        private const string SettingFile = "更新地址.txt";
        /// <summary>
        /// Written by the background thread and read by ShowPendingIfAny. It stays null when the
        /// fetch fails or the release is not newer.
        /// </summary>
        private static string _pending;
        private static Thread _bg;

        public static string CurrentVersion { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); } }

        private static string ExeDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        /// <summary>
        /// Falls back to the executing assembly when there is no entry assembly.
        /// </summary>
        private static string ExePath { get { return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location; } }

        private class Release
        {
            public string Version = "", File = "", Sha256 = "", Notes = "";
        }

        // exe 旁 更新地址.txt 里的地址；没有就是 ""
        private static string ConfiguredUrl()
        {
            try
            {
                string cfg = Path.Combine(ExeDir, SettingFile);
                // The whole file, trimmed, is the URL. Any read error is swallowed and treated as
                // no URL.
                if (File.Exists(cfg)) return File.ReadAllText(cfg, Encoding.UTF8).Trim();
            }
            catch { }
            return "";
        }

        // 上次更新留下的「旧版」exe 和没下完的临时文件
        public static void CleanupOldFiles()
        {
            try
            {
                string stem = Path.GetFileNameWithoutExtension(ExePath);
                // Only files that begin with the exe's name stem are considered. Each one
                // containing 旧版, or ending in .新版.tmp, is deleted, and delete failures are
                // ignored.
                foreach (string p in Directory.GetFiles(ExeDir, stem + "*"))
                {
                    string n = Path.GetFileName(p);
                    if (n.IndexOf("旧版", StringComparison.Ordinal) >= 0 || n.EndsWith(".新版.tmp", StringComparison.Ordinal))
                    {
                        try { File.Delete(p); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null with err set when the download fails, version= does not parse, or file= is
        /// empty.
        /// </summary>
        private static Release Fetch(string url, out string err)
        {
            err = "";
            string text;
            try
            {
                using (var wc = new WebClient()) { wc.Encoding = Encoding.UTF8; text = wc.DownloadString(url); }
            }
            catch (Exception ex) { err = "取不到版本说明（" + url + "）：" + ex.Message; return null; }
            var r = new Release();
            // Removing CR first lets CRLF and LF text both split on LF. Lines with no '=' or a
            // leading '=' are skipped, keys are case-insensitive, and a repeated key overwrites
            // the earlier value.
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                int eq = raw.IndexOf('=');
                if (eq <= 0) continue;
                string k = raw.Substring(0, eq).Trim().ToLowerInvariant(), v = raw.Substring(eq + 1).Trim();
                if (k == "version") r.Version = v;
                else if (k == "file") r.File = v;
                else if (k == "sha256") r.Sha256 = v.ToLowerInvariant();
                else if (k == "notes") r.Notes = v;
            }
            Version tmp;
            if (!System.Version.TryParse(r.Version, out tmp)) { err = "版本说明里没有合法的 version="; return null; }
            if (r.File.Length == 0) { err = "版本说明里没有 file="; return null; }
            return r;
        }

        private static bool Newer(Release r)
        {
            // Fetch has already checked that r.Version parses. The comparison is numeric per part,
            // so 1.10.0 is newer than 1.9.0.
            return new Version(r.Version) > new Version(CurrentVersion);
        }

        // 有设置时在后台问一次；有新版就记下，等控制台跑完由 ShowPendingIfAny 说出来
        public static void StartBackgroundCheck(string[] args)
        {
            string url = ConfiguredUrl();
            if (url.Length == 0) return;
            _bg = new Thread(delegate()
            {
                string err;
                Release r = Fetch(url, out err);
                if (r != null && Newer(r))
                    _pending = "[更新] 有新版本 v" + r.Version + "（当前 v" + CurrentVersion + "）" + (r.Notes.Length > 0 ? "：" + r.Notes : "") + "。运行 --检查更新 查看。";
            });
            // A background thread does not keep the process alive at exit if the request hangs.
            _bg.IsBackground = true;
            _bg.Start();
        }

        public static void ShowPendingIfAny()
        {
            // Waits at most 3 seconds. If the check is still running, _pending is usually still
            // null and nothing is printed.
            if (_bg != null) _bg.Join(3000);
            if (_pending != null) Console.WriteLine(_pending);
        }

        /// <summary>
        /// Returns 0 when no URL is set or the check succeeds, and 1 when the fetch fails.
        /// </summary>
        public static int CheckInteractively()
        {
            Console.WriteLine("当前版本：v" + CurrentVersion);
            string url = ConfiguredUrl();
            if (url.Length == 0)
            {
                Console.WriteLine("没有设置更新地址（在 exe 旁边的 " + SettingFile + " 里写上版本说明的地址），不检查。");
                return 0;
            }
            string err;
            Release r = Fetch(url, out err);
            if (r == null) { Console.WriteLine("[错误] " + err); return 1; }
            Console.WriteLine("最新版本：v" + r.Version + (r.Notes.Length > 0 ? "（" + r.Notes + "）" : ""));
            if (Newer(r)) Console.WriteLine("有新版本。安装：--更新自测 --apply（从 " + SettingFile + " 的地址下载、核对后替换本 exe，原来的改名为旧版）。");
            else Console.WriteLine("已是最新，不用更新。");
            return 0;
        }

        // 取说明 → 下载文件 → 核对 sha256；apply 且比当前新时换上新 exe
        public static int SelfTestUpdate(string urlOrNull, bool apply)
        {
            // An explicit URL overrides the setting file.
            string url = string.IsNullOrEmpty(urlOrNull) ? ConfiguredUrl() : urlOrNull;
            Console.WriteLine("[更新自测] 当前版本 v" + CurrentVersion);
            // Exit codes: 2 means no URL, 1 means any failure, 0 means pass.
            if (url.Length == 0) { Console.WriteLine("[更新自测] FAIL：没给地址，exe 旁也没有 " + SettingFile); return 2; }
            string err;
            Release r = Fetch(url, out err);
            if (r == null) { Console.WriteLine("[更新自测] FAIL：" + err); return 1; }
            Console.WriteLine("[更新自测] 说明：v" + r.Version + "  文件 " + r.File + "  sha256 " + r.Sha256);
            byte[] data;
            try
            {
                // r.File is resolved against the description URL, so a bare file name is fetched
                // from the same directory.
                using (var wc = new WebClient()) data = wc.DownloadData(new Uri(new Uri(url), r.File));
            }
            catch (Exception ex) { Console.WriteLine("[更新自测] FAIL：下载失败：" + ex.Message); return 1; }
            string sha;
            using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            Console.WriteLine("[更新自测] 已下载 " + data.Length + " 字节，sha256 " + sha);
            // An empty download or a digest mismatch stops before anything is written.
            if (data.Length == 0 || sha != r.Sha256) { Console.WriteLine("[更新自测] FAIL：文件和说明里的 sha256 对不上"); return 1; }
            if (!apply) { Console.WriteLine("[更新自测] PASS（未替换；加 --apply 才替换）"); return 0; }
            // Replacing needs both --apply and a strictly newer version; an equal or older release
            // passes without a swap.
            if (!Newer(r)) { Console.WriteLine("[更新自测] PASS：v" + r.Version + " 不比当前新，不替换"); return 0; }
            string exe = ExePath;
            string tmp = Path.Combine(ExeDir, Path.GetFileNameWithoutExtension(exe) + ".新版.tmp");
            string old = Path.Combine(ExeDir, Path.GetFileNameWithoutExtension(exe) + ".旧版.exe");
            try
            {
                // The new bytes are fully written to a temporary file before the exe is touched.
                // An old 旧版 copy is removed so the rename cannot collide, and the exe is renamed
                // aside before the temp file takes its name.
                File.WriteAllBytes(tmp, data);
                if (File.Exists(old)) File.Delete(old);
                File.Move(exe, old);
                File.Move(tmp, exe);
            }
            catch (Exception ex) { Console.WriteLine("[更新自测] FAIL：替换失败：" + ex.Message); return 1; }
            Console.WriteLine("[更新自测] PASS：已换上 v" + r.Version + "，原来的 exe 改名为 " + Path.GetFileName(old) + "（下次启动时清掉）");
            return 0;
        }
    }
}
