/*
 * Holds what is gathered about one JASS function: its line range and body, the names it refers to,
 * named counters, and a self-recursion flag with its line.
 */
using System;
using System.Collections.Generic;

namespace War3MapCheck
{
    // 脚本里的一个 JASS 函数。Start/End 是 function/endfunction 的 1 起算行号，Body[i] 是第 Start+1+i 行。
    internal class FuncInfo
    {
        public string Name = "";
        public int Start, End;
        public List<string> Body = new List<string>();
        public List<string> Calls = new List<string>();
        public List<string> TimerChildren = new List<string>();
        public List<string> ExecTriggers = new List<string>();
        // 计数器：wait / createUnit / ttLife 总是在，其余（locAdd、grpDel、pa_l:… 等）出现才有
        public Dictionary<string, int> Counts = new Dictionary<string, int>(StringComparer.Ordinal) { { "wait", 0 }, { "createUnit", 0 }, { "ttLife", 0 } };
        public bool HasSelfRecursion;
        public int SelfRecLine;
        /// <summary>
        /// Starts at -1 to mean no such line is set, because real line numbers count from 1.
        /// </summary>
        public int BadLoopLine = -1;
    }
}
