using System;

namespace War3MapCheck
{
    // JASS 脚本解析：按 m.L 填出函数、触发器、调用关系和各类计数。
    internal static class Parser
    {
        public static void Build(Model m) { throw new NotImplementedException("[analysis]"); }
    }
}
