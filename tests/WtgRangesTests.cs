/*
 * Runs WtgRanges.exe from the repository's Debug build on the wtg from TriggerTests and checks its
 * TSV. Columns 9 and 10 are byte offsets into the file, verified by reading the zero-terminated
 * name found at those offsets. Column 5 is a path whose prefix groups child rows. The ranges must
 * nest and follow each other, ending at the file's length. A truncated file then gives exit code 1
 * when a TSV path is passed and exit code 2 when only the file is given.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace War3MapCheck.Tests
{
    public class WtgRangesTests
    {
        static string Exe { get { return Path.Combine(Proc.Repo, "WtgRanges", "bin", "Debug", "WtgRanges.exe"); } }

        [Fact]
        public void Ranges_PointAtEachRecordInTheWtg()
        {
            string dir = Proc.TempDir(), wtg = Path.Combine(dir, "war3map.wtg"), tsv = Path.Combine(dir, "out.tsv"), txt = Path.Combine(dir, "out.txt");
            byte[] b = TriggerTests.WtgBytes();
            File.WriteAllBytes(wtg, b);
            string o;
            Assert.Equal(0, Proc.Run(Exe, "\"" + wtg + "\" \"" + tsv + "\" --text \"" + txt + "\"", out o));
            // Skip(1) drops the header row.
            var rows = File.ReadAllLines(tsv).Skip(1).Select(l => l.Split('\t')).ToList();
            Assert.Equal(2, rows.Count(r => r[0] == "T"));
            Func<string[], int> start = r => int.Parse(r[9]), end = r => int.Parse(r[10]);
            // nameAt reads UTF-8 from p up to the next zero byte.
            Func<int, string> nameAt = p => Encoding.UTF8.GetString(b, p, Array.IndexOf(b, (byte)0, p) - p);
            var t1 = rows[0];
            // A trigger row has 11 columns, an empty column 7 and the trigger name in column 8.
            // Its start points at the name.
            Assert.Equal(11, t1.Length); Assert.Equal("", t1[7]); Assert.Equal("Spawn", t1[8]);
            Assert.Equal("Spawn", nameAt(start(t1)));
            var ifRow = rows.Single(r => r[7] == "IfThenElseMultiple");
            Assert.Equal("IfThenElseMultiple", nameAt(start(ifRow) + 4));               // 顶层：类型 + 名字
            var kids = rows.Where(r => r[5].StartsWith(ifRow[5] + "/")).ToList();
            Assert.Equal(3, kids.Count);
            Assert.Equal("2", kids[0][4]);
            // Worked through: 4 bytes of type, 18 of name, 1 zero byte, then 8 for the enable flag
            // and child count, so start + 31. IfThenElseMultiple has no arguments, so the first
            // child begins right there.
            Assert.Equal(start(ifRow) + 4 + "IfThenElseMultiple".Length + 1 + 8, start(kids[0]));  // 名字、启用、子动作数之后
            Assert.Equal("DoNothing", nameAt(start(kids[2]) + 8));                       // 子动作：类型 + 槽号 + 名字
            // The last child ends where the if ends, the if ends where the first trigger ends, and
            // that is where the second trigger starts. So the ranges nest and leave no gaps.
            Assert.Equal(end(kids[2]), end(ifRow));
            Assert.Equal(end(ifRow), end(t1));
            Assert.Equal(end(t1), start(rows.Last(r => r[0] == "T")));
            Assert.Equal(b.Length, end(rows.Last()));
            Assert.Contains("    布尔值比较 (true, OperatorEqualENE, true)", File.ReadAllText(txt));

            // Cutting the last 10 bytes must give exit code 1 and an output that names
            // WtgLoader.LoadLog.
            File.WriteAllBytes(wtg, b.Take(b.Length - 10).ToArray());
            Assert.Equal(1, Proc.Run(Exe, "\"" + wtg + "\" \"" + tsv + "\"", out o));
            Assert.Contains("WtgLoader.LoadLog", o);
            // The same truncated file with only the wtg argument gives exit code 2.
            Assert.Equal(2, Proc.Run(Exe, "\"" + wtg + "\"", out o));
        }
    }
}
