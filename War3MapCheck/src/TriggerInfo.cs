/*
 * Data holder for one script trigger: variable, key, action function and events.
 */
using System.Collections.Generic;

namespace War3MapCheck
{
    // J 脚本里的一个触发器（gg_trg_ 全局变量）。
    internal class TriggerInfo
    {
        public string Var = "";
        public string Key = "";
        public string ActionFunc = "";
        public List<string> Events = new List<string>();
    }
}
