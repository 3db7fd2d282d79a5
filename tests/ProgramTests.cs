/*
 * Checks that Program.DecodeSmart returns valid UTF-8 as it is and decodes bytes that are not
 * valid UTF-8 with code page 936.
 */
using System.Text;
using Xunit;

namespace War3MapCheck.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void DecodeSmart_ReadsUtf8_ThenFallsBackToGbk()
        {
            Assert.Equal("触发器", Program.DecodeSmart(Encoding.UTF8.GetBytes("触发器")));
            // 「触发器」的 GBK 字节不是合法 UTF-8，必须按 936 解出来
            byte[] gbk = { 0xB4, 0xA5, 0xB7, 0xA2, 0xC6, 0xF7 };
            Assert.Equal("触发器", Program.DecodeSmart(gbk));
        }
    }
}
