/*
 * Tests the exemption profiles and a full console run. Exempt parses "key = value | ..." rule
 * lines. Apply removes matching findings from the caller's list and returns them. AddRule, DelRule
 * and DelKind edit the profile file, which must come back byte for byte after an add and delete.
 * The last two tests run the checker exe through Proc and inspect its HTML report, JSON export and
 * self-test output.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace War3MapCheck.Tests
{
    public class ReportTests
    {
        [Fact]
        public void ParseRule_SkipsCommentsAndReadsKeys()
        {
            // Lines starting with # or //, and blank lines, give null rather than an empty rule.
            Assert.Null(Exempt.ParseRule("# 注释 = 不是规则"));
            Assert.Null(Exempt.ParseRule("// 也不是"));
            Assert.Null(Exempt.ParseRule("   "));
            // Spaces around the whole line, each key and each value are trimmed. RuleText shows
            // the matching keys and puts the reason in parentheses, leaving out the page ID.
            var r = Exempt.ParseRule("  触发器 = 刷怪 | 标题包含 = Location 点 | 理由 = 有意常驻 | 报告页ID = 0a1b2c3d ");
            Assert.Equal("刷怪", r.Get("触发器")); Assert.Equal("Location 点", r.Get("标题包含")); Assert.Equal("0a1b2c3d", r.Get("报告页ID"));
            Assert.Equal("触发器：刷怪，标题包含：Location 点（理由：有意常驻）", Exempt.RuleText(r));
        }

        [Fact]
        public void Apply_MatchesEveryGivenKeyAndKeepsTheBoard()
        {
            // A random profile name gives each run its own file, and the finally block deletes it.
            string prof = "测试-" + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            string path = Exempt.ProfilePath(prof);
            File.WriteAllText(path,
                "# 档案\n" +
                "函数 = F1 | 标题包含 = 未销毁 | 报告页ID = 11111111\n" +
                "写法 = 本地分支 | 报告页ID = 22222222\n" +
                "理由 = 只有理由的行什么也不匹配\n", Encoding.UTF8);
            try
            {
                var found = new List<Finding>
                {
                    new Finding { Category = "泄露", Title = "Location 点 未销毁", FuncName = "F1" },
                    new Finding { Category = "泄露", Title = "Location 点 未销毁", FuncName = "F2" },
                    new Finding { Category = "异步", Title = "本地分支…", FuncName = "F2", Kind = "本地分支" },
                    new Finding { Category = "泄露", Title = "累积热点榜：最高约 1 个/秒", FuncName = "F1" },
                };
                string name; int rules; List<string> ids;
                // There are three rules, so the reason-only line counts as one. F1's leak matches
                // rule one on both function and title. F2's async finding matches rule two by
                // Kind. F2's leak fails the function key. The hot-list title lacks 未销毁. ids holds
                // the IDs of the matched rules in rule order.
                var ex = Exempt.Apply(new Model(), "x.j", prof, found, out name, out rules, out ids);
                Assert.Equal(prof, name); Assert.Equal(3, rules);
                // Exempted findings come back in their original order, and found keeps only what
                // no rule matched.
                Assert.Equal(new[] { "F1", "F2" }, ex.Select(f => f.FuncName));
                Assert.Equal(new[] { "11111111", "22222222" }, ids);
                Assert.Equal(2, found.Count);                         // F2 的泄露和热点榜留下
                // KindsOfProfile collects the 写法 values, and only rule two has that key.
                Assert.Equal(new[] { "本地分支" }, Exempt.KindsOfProfile(prof));
                // With the profile name "!none", nothing is exempted and the reported name is
                // empty.
                Assert.Empty(Exempt.Apply(new Model(), "x.j", "!none", found, out name, out rules, out ids));
                Assert.Equal("", name);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void AddThenDelete_RestoresTheProfileByteForByte()
        {
            var m = AnalysisTests.Parse("function F1 takes nothing returns nothing\nendfunction\n");
            var f = new Finding { Category = "泄露", Title = "单位组 Group 未销毁（每次执行约 1 个）", FuncName = "F1" };
            // The ID for a finding is eight lowercase hex characters.
            string id = Exempt.UiIdOf(m, f);
            Assert.Matches("^[0-9a-f]{8}$", id);
            // BuildLine cuts the title at the full-width "（", so the per-execution count is
            // dropped. In the reason, "|" becomes the full-width "／" and a newline becomes a
            // space, so the reason cannot break the key separator or spill onto a second line.
            string line = Exempt.BuildLine(m, f, "a|b\n理由", id);
            Assert.Equal("函数 = F1 | 标题包含 = 单位组 Group 未销毁 | 理由 = a／b 理由 | 报告页ID = " + id, line);
            // Three starting files: UTF-8 with a BOM and CRLF, LF without a final newline, and
            // empty. Each must be unchanged after add then delete, so the editing must keep the
            // BOM, the line-ending style and a missing final newline.
            foreach (byte[] orig in new[]
            {
                new UTF8Encoding(true).GetBytes("# 档案\r\n\r\n"),
                Encoding.UTF8.GetBytes("# 没有尾换行的 LF 档案\n写法 = 库函数 | 报告页ID = 33333333"),
                new byte[0],
            })
            {
                string prof = "测试-" + System.Guid.NewGuid().ToString("N").Substring(0, 6);
                string path = Exempt.ProfilePath(prof);
                File.WriteAllBytes(path, orig);
                string err;
                Assert.True(Exempt.AddRule(prof, id, line, out err), err);
                // Adding the same ID again reports success but writes nothing. The count of 2
                // below confirms one line per ID.
                Assert.True(Exempt.AddRule(prof, id, line, out err), err);      // 同一个 ID 不重复写
                Assert.True(Exempt.AddRule(prof, Exempt.UiIdOfKind("初始放置"), Exempt.BuildKindLine("初始放置", "整类"), out err), err);
                Assert.Equal(2, File.ReadAllLines(path).Count(l => l.Contains("报告页ID = " + id) || l.StartsWith("写法 = 初始放置")));
                Assert.True(Exempt.DelRule(prof, id, out err), err);
                Assert.True(Exempt.DelKind(prof, "初始放置", out err), err);
                // Deleting both rules leaves exactly the original bytes.
                Assert.Equal(orig, File.ReadAllBytes(path));
                // A second delete of the same ID fails, and the error text names the ID.
                Assert.False(Exempt.DelRule(prof, id, out err));
                Assert.Contains(id, err);
                File.Delete(path);
            }
        }

        [Fact]
        public void ConsoleCheck_WritesReportAndJsonExport()
        {
            string root = TriggerTests.Project();
            string outDir = Path.Combine(root, "out"), json = Path.Combine(root, "导出.json");
            string o;
            // Runs the checker exe on the project built by TriggerTests with the options
            // --nopause, --noopen and --无豁免, plus explicit HTML output and JSON paths. The exit
            // code must be 0.
            Assert.Equal(0, Proc.Run(Proc.Checker, "--nopause --noopen --无豁免 --out \"" + outDir + "\" --json \"" + json + "\" \"" + Path.Combine(root, "map", "war3map.j") + "\"", out o));
            // Both trigger blocks in J are matched to the two editor triggers.
            Assert.Contains("触发器桥接: J 侧 2 个触发器块，与编辑器对上 2 / 2", o);
            string html = File.ReadAllText(Directory.GetFiles(outDir, "*.html").Single());
            // The single medium card is the Spawn effect leak after CrossFilter lowers it one
            // step.
            Assert.Contains("<div class=\"card md\"><b>1</b><span>中危</span>", html);
            Assert.Contains("本次已忽略 0 条", html);
            var doc = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(json));
            var fs = ((IEnumerable)doc["findings"]).Cast<Dictionary<string, object>>().ToList();
            var fx = fs.Single(x => ((string)x["title"]).StartsWith("特效"));
            Assert.Equal("Spawn", fx["trigger"]);
            Assert.Equal("Trig_Spawn_Actions", fx["func"]);
            // Splitting on the title span gives one more piece than there are titles, so this
            // checks that the HTML and the JSON list the same number of findings.
            Assert.Equal(fs.Count, html.Split(new[] { "<span class=\"ttl\">" }, System.StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void SelfTestOnAMap_ExemptsAndRestoresThroughTheReportPage()
        {
            string o;
            // The interactive self-test gets 300000 ms, longer than Run's default of 120000.
            Assert.Equal(0, Proc.Run(Proc.Checker, "--selftest \"" + OptimizerTests.Map() + "\"", out o, 300000));
            Assert.Contains("OK   勾「物品掉落」→ 写入整类豁免", o);
            Assert.Contains("交互自测 PASS", o);
        }
    }
}
