using System;

namespace War3MapCheck
{
    // 优化工具窗口（主窗口）的入口。
    internal static class 优化工具入口
    {
        public static void 打开(string mapOrNull) { throw new NotImplementedException("[optimizer]"); }

        public static void 后台打开(string map) { throw new NotImplementedException("[optimizer]"); }

        public static int 自测(string map) { throw new NotImplementedException("[optimizer]"); }
    }
}
