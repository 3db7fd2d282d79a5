/*
 * Holds one script's analysis state in dictionaries and sets keyed by case-sensitive ordinal
 * names. Parser.Build fills the function, trigger, parent and reachability members from Lines.
 * Wtg, Bridge, Obj and the source fields are attached separately, and Reporter reads all of them.
 */
using System;
using System.Collections.Generic;

namespace War3MapCheck
{
    // 一份脚本的分析模型：Parser.Build 按 Lines 填函数/触发器/调用关系，再挂上 wtg、对象数据与桥接。
    internal class Model
    {
        public string FilePath = "";
        public string[] Lines = new string[0];
        public List<FuncInfo> Funcs = new List<FuncInfo>();
        public Dictionary<string, FuncInfo> ByName = new Dictionary<string, FuncInfo>(StringComparer.Ordinal);
        public Dictionary<string, TriggerInfo> Triggers = new Dictionary<string, TriggerInfo>(StringComparer.Ordinal);
        public Dictionary<string, string> FuncToTrigger = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Callee name → distinct direct callers and timer starters. Executed triggers are not
        /// followed here.
        /// </summary>
        public Dictionary<string, List<string>> Parents = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Callback function → smallest positive period seen, from repeating TimerStart calls and
        /// periodic trigger events.
        /// </summary>
        public Dictionary<string, double> TimerPeriod = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// Excludes anything also in Repeated or reachable from a timer.
        /// </summary>
        public HashSet<string> OneTime = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> Repeated = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// HotReach covers functions within three steps of a timer callback, and PeriodicReach
        /// covers the rest of what timers reach.
        /// </summary>
        public HashSet<string> HotReach = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> PeriodicReach = new HashSet<string>(StringComparer.Ordinal);
        public WtgFile Wtg;
        public TriggerBridge Bridge;
        public ObjTable Obj;
        public string SrcKind = "";
        public string SrcNote = "";
        public string SrcPath = "";
    }
}
