/*
 * Tests map-package handling. Maps are built with the external smpq tool, and MapPack import is
 * checked for both kept and temporary unpack directories and for a broken archive. Link files that
 * lead to a w3x2lni project are resolved. The checker's translate self-test is also run.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace War3MapCheck.Tests
{
    public class PackTests
    {
        // 用 Debian 的 smpq 把工程 map\ 里的文件打成 .w3x
        internal static string MakeMap(string root, string name, params string[] files)
        {
            string map = Path.Combine(root, name);
            string o;
            // smpq runs in root/map, so the files are added by bare name. The archive is written
            // to root with a 120000 ms timeout.
            Assert.Equal(0, Proc.Run("smpq", "-c -M 1 \"" + map + "\" " + string.Join(" ", files.Select(f => "\"" + f + "\"")), out o, 120000, Path.Combine(root, "map")));
            return map;
        }

        static byte[] W3u()
        {
            var ms = new MemoryStream(); var w = new BinaryWriter(ms);
            // A unit modification table with version 2 and no changed original objects.
            w.Write(2); w.Write(0);                                     // 版本；原有对象 0 个
            // One custom object, h001, based on hfoo, with two modifications.
            w.Write(1); w.Write(Encoding.ASCII.GetBytes("hfooh001")); w.Write(2);   // 原 ID、新 ID
            // unam is written as a null-terminated UTF-8 string, followed by a zero int after the
            // value.
            w.Write(Encoding.ASCII.GetBytes("unam")); w.Write(3); w.Write(Encoding.UTF8.GetBytes("队长\0")); w.Write(0);
            // usca is written as a float 0.
            w.Write(Encoding.ASCII.GetBytes("usca")); w.Write(2); w.Write(0f); w.Write(0);
            return ms.ToArray();
        }

        [Fact]
        public void Import_ExtractsScriptTriggersAndObjectData()
        {
            string root = TriggerTests.Project(), map = Path.Combine(root, "map");
            File.WriteAllBytes(Path.Combine(map, "war3map.w3u"), W3u());
            string w3x = MakeMap(root, "测试图.w3x", "war3map.j", "war3map.wtg", "war3map.w3u");
            string outDir = Path.Combine(root, "out");
            // With true, the files are unpacked under outDir/解包/<map name> and kept. With false,
            // they go to the temp directory and Kept is false.
            var r = MapPack.Import(w3x, outDir, true);
            Assert.True(r.Ok, r.Error);
            Assert.Equal(Path.Combine(outDir, "解包", "测试图"), r.UnpackDir);
            Assert.Equal(new[] { "war3map.j", "war3map.wtg", "war3map.w3u" }, r.Extracted);
            Assert.Equal(File.ReadAllText(Path.Combine(map, "war3map.j")), File.ReadAllText(r.JPath));
            Assert.True(File.Exists(r.WtgPath));
            // The float field is read back under the name modelScale as the text "0".
            Assert.Equal("队长", r.Obj.Unit["h001"].Name); Assert.Equal("0", r.Obj.Unit["h001"].Get("modelScale"));
            Assert.Equal("测试图", Program.LabelOf(r.JPath));           // 报告 / 豁免档案按地图名
            var t = MapPack.Import(w3x, outDir, false);
            Assert.True(t.Ok, t.Error); Assert.False(t.Kept);
            Assert.StartsWith(Path.GetTempPath(), t.UnpackDir);
            Directory.Delete(t.UnpackDir, true);

            // 5000 'x' characters are not an archive. The import fails and removes the directory
            // it would have used.
            File.WriteAllText(Path.Combine(root, "坏.w3x"), new string('x', 5000));
            var bad = MapPack.Import(Path.Combine(root, "坏.w3x"), outDir, false);
            Assert.False(bad.Ok); Assert.Contains("打不开地图包", bad.Error);
            Assert.False(Directory.Exists(bad.UnpackDir));
        }

        [Fact]
        public void LinkFile_LeadsToTheLniProject()
        {
            string root = TriggerTests.Project();
            // An empty .w3x inside a project root resolves to that root. Elsewhere, a .w3x whose
            // contents are a path resolves to that path.
            File.WriteAllText(Path.Combine(root, ".w3x"), "");
            Assert.Equal(root, MapPack.FindLniProject(Path.Combine(root, ".w3x")));
            string elsewhere = Proc.TempDir();
            File.WriteAllText(Path.Combine(elsewhere, "链接.w3x"), root);
            Assert.Equal(root, MapPack.FindLniProject(Path.Combine(elsewhere, "链接.w3x")));
            // A path that is not a .w3x link yields an empty string.
            Assert.Equal("", MapPack.FindLniProject(Path.Combine(root, "map", "war3map.j").Replace("war3map.j", "war3map.wtg")));
            var p = MapPack.FromLniProject(root);
            Assert.True(p.Ok); Assert.True(p.Obj.Loaded); Assert.EndsWith("war3map.wtg", p.WtgPath);
            string o;
            // The checker accepts the link file as its input and reports the project's two editor
            // triggers.
            Assert.Equal(0, Proc.Run(Proc.Checker, "--nopause --noopen --out \"" + Path.Combine(root, "out") + "\" \"" + Path.Combine(root, ".w3x") + "\"", out o));
            Assert.Contains("w3x2lni 工程里的 .w3x 链接文件", o);
            Assert.Contains("触发器(编辑器): 2 个", o);
        }

        [Fact]
        public void GuiSelfTest_RecheckChildLocatesFindingsFromEvidence()
        {
            string root = TriggerTests.Project();
            string w3x = MakeMap(root, "翻译.w3x", "war3map.j", "war3map.wtg");
            string o;
            Assert.Equal(0, Proc.Run(Proc.Checker, "--翻译自测 \"" + w3x + "\"", out o, 300000));
            Assert.Contains("[翻译自测] PASS", o);
            Assert.Contains("· 动作：关闭触发器", o);                       // 证据译成编辑器里的动作
        }
    }
}
