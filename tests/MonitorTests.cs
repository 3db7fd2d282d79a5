/*
 * Starts the checker executable through Proc.Run in its monitor self-test mode and its translate
 * mode, then checks the exit codes and the console text it prints.
 */
using System.IO;
using Xunit;

namespace War3MapCheck.Tests
{
    public class MonitorTests
    {
        [Fact]
        public void MonitorSelfTest_PopsTheTranslationWindow()
        {
            string o;
            Assert.Equal(0, Proc.Run(Proc.Checker, "--监听自测", out o));
            Assert.Contains("[监听自测] 小窗已弹出：可见=True", o);
            Assert.Contains("[监听自测] PASS", o);
        }

        [Fact]
        public void Translate_FileLineRangeWithItsTrigger()
        {
            string root = TriggerTests.Project(), j = Path.Combine(root, "map", "war3map.j"), o;
            // --行 accepts a range such as 35-37 or a single line such as 12. Each line is echoed
            // with its number, along with the trigger that contains it.
            Assert.Equal(0, Proc.Run(Proc.Checker, "--翻译 \"" + j + "\" --行 35-37 --不写剪贴板", out o));
            Assert.Contains("来源: war3map.j  第 35~37 行", o);
            Assert.Contains("     35  if (GetLocalPlayer() == Player(0)) then", o);
            Assert.Contains("关闭触发器（触发器=Spawn）", o);
            Assert.Equal(0, Proc.Run(Proc.Checker, "--翻译 \"" + j + "\" --行 12 --不写剪贴板", out o));
            Assert.Contains("所在触发器: Spawn", o);
            // A line spec that is not a number makes the command exit with 1 and print an error.
            Assert.Equal(1, Proc.Run(Proc.Checker, "--翻译 \"" + j + "\" --行 abc --不写剪贴板", out o));
            Assert.Contains("[错误] --行 写法", o);
        }
    }
}
