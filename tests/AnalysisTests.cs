/*
 * Tests for the JASS parser and analyzer. Parse splits a script into lines and fills a Model with
 * Parser.Build. Analyze also runs Analyzer.Run and collects its Findings. Most tests check the
 * parsed structure or the findings' category, severity, title and rate. Several then analyze an
 * edited copy of the same script to show that a finding appears or disappears. The last test
 * starts the checker executable in its QA mode.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace War3MapCheck.Tests
{
    public class AnalysisTests
    {
        internal static Model Parse(string jass)
        {
            // CRLF is turned into LF before splitting, so the line numbers come out the same for
            // either line ending. A script ending in "\n" leaves an empty last element, which lets
            // string.Join rebuild it exactly.
            var m = new Model { FilePath = "t.j", Lines = jass.Replace("\r\n", "\n").Split('\n') };
            // Build fills the model in place, so the same instance is returned with its functions,
            // triggers and call graph set.
            Parser.Build(m);
            return m;
        }

        /// <summary>
        /// The parsed model is handed back through out so a test can edit m.Lines and analyze
        /// again.
        /// </summary>
        internal static List<Finding> Analyze(string jass, out Model m)
        {
            m = Parse(jass);
            var F = new List<Finding>();
            // Run appends to the list it is given, so a fresh list per call keeps findings from
            // two analyses apart.
            Analyzer.Run(m, F);
            return F;
        }

        // 一个施法触发器：动作里建点，用计时器回调去删
        const string Trig =
            "function Trig_A_Actions takes nothing returns nothing\n" +   // 1
            "    local location l = Location(0, 0)\n" +
            "    call SaveLocationHandle(udg_H, 1, 2, l)\n" +
            "    call TimerStart(CreateTimer(), 0.50, false, function A_Later)\n" +
            "endfunction\n" +                                                // 5
            "function A_Later takes nothing returns nothing\n" +
            "    call RemoveLocation(LoadLocationHandle(udg_H, 1, 2))\n" +
            "    call DestroyTimer(GetExpiredTimer())\n" +
            "endfunction\n" +
            "function InitTrig_A takes nothing returns nothing\n" +           // 10
            "    set gg_trg_A = CreateTrigger()\n" +
            "    call TriggerRegisterAnyUnitEventBJ(gg_trg_A, EVENT_PLAYER_UNIT_SPELL_EFFECT)\n" +
            "    call TriggerAddAction(gg_trg_A, function Trig_A_Actions)\n" +
            "endfunction\n";

        [Fact]
        public void Parser_FillsFunctionsTriggersAndCallGraph()
        {
            var m = Parse(Trig);
            // Functions stay in declaration order.
            Assert.Equal(new[] { "Trig_A_Actions", "A_Later", "InitTrig_A" }, m.Funcs.Select(f => f.Name));
            var a = m.ByName["Trig_A_Actions"];
            Assert.Equal(1, a.Start); Assert.Equal(5, a.End); Assert.Equal(3, a.Body.Count);
            // Location( is counted as a location creation and CreateTimer as a timer creation.
            Assert.Equal(1, a.Counts["locAdd"]); Assert.Equal(1, a.Counts["tmrAdd"]);
            Assert.Equal(new[] { "A_Later" }, a.TimerChildren);
            Assert.Equal(1, m.ByName["A_Later"].Counts["expTimerDel"]);
            var t = m.Triggers["gg_trg_A"];
            Assert.Equal("Trig_A_Actions", t.ActionFunc);
            Assert.Equal("A", t.Key);
            Assert.Contains("EVENT_PLAYER_UNIT_SPELL_EFFECT", t.Events[0]);
            Assert.Equal("gg_trg_A", m.FuncToTrigger["Trig_A_Actions"]);
            Assert.Equal(new[] { "Trig_A_Actions" }, m.Parents["A_Later"]);
            // A trigger's action function is repeated, and a timer child of a repeated function is
            // repeated as well. InitTrig_ runs once.
            Assert.Contains("Trig_A_Actions", m.Repeated);
            Assert.Contains("A_Later", m.Repeated);
            Assert.Contains("InitTrig_A", m.OneTime);
            // -1 means no loop without its own exit was found.
            Assert.Equal(-1, a.BadLoopLine);
        }

        [Fact]
        public void Parser_LoopsRecursionAndComments()
        {
            var m = Parse(
                "function F takes integer n returns integer\n" +
                "    loop\n" +
                "        loop\n" +
                "            exitwhen n > 3\n" +
                "        endloop\n" +
                "        call CreateGroup() // call F(1)\n" +
                "    endloop\n" +
                "    return F(n - 1)\n" +
                "endfunction\n");
            var f = m.ByName["F"];
            Assert.Equal(2, f.BadLoopLine);                     // 外层 loop 没有自己的 exitwhen
            Assert.True(f.HasSelfRecursion); Assert.Equal(8, f.SelfRecLine);  // 注释里的调用不算
            // A CreateGroup inside a loop is counted under the pa_l: prefixed key rather than the
            // plain one.
            Assert.Equal(1, f.Counts["pa_l:grpAdd"]);
        }

        [Fact]
        public void Leak_HandoffThroughHashtableAndTimerChainIsNotReported()
        {
            Model m;
            var F = Analyze(Trig, out m);
            // Saving the point into a hashtable and removing it from the timer callback counts as
            // a handoff, so no leak is reported.
            Assert.DoesNotContain(F, f => f.Category == "泄露");
            // 同一个触发器不删 → 每次执行漏 1 个点，可反复触发 → 中危
            F = Analyze(Trig.Replace("    call RemoveLocation(LoadLocationHandle(udg_H, 1, 2))\n", ""), out m);
            var leak = Assert.Single(F, f => f.Category == "泄露");
            Assert.Equal("中危", leak.Severity);
            Assert.StartsWith("Location", leak.Title);
            // The rate is compared to three decimal places.
            Assert.Equal(0.2, leak.Rate, 3);
        }

        [Fact]
        public void Leak_MutuallyExclusiveBranchesAreFolded()
        {
            Model m;
            var F = Analyze(
                "function Trig_B_Actions takes nothing returns nothing\n" +
                "    if (GetUnitTypeId(GetTriggerUnit()) == 'h000') then\n" +
                "        call AddSpecialEffect(\"a.mdl\", 0, 0)\n" +
                "    endif\n" +
                "    if (GetUnitTypeId(GetTriggerUnit()) == 'h001') then\n" +
                "        call AddSpecialEffect(\"b.mdl\", 0, 0)\n" +
                "        call AddSpecialEffect(\"b2.mdl\", 0, 0)\n" +
                "    endif\n" +
                "    if (GetTriggerPlayer() == Player(0)) then\n" +
                "        call AddSpecialEffect(\"c.mdl\", 0, 0)\n" +
                "    else\n" +
                "        call AddSpecialEffect(\"e.mdl\", 0, 0)\n" +
                "    endif\n" +
                "    call AddSpecialEffect(\"d.mdl\", 0, 0)\n" +
                "endfunction\n" +
                "function InitTrig_B takes nothing returns nothing\n" +
                "    set gg_trg_B = CreateTrigger()\n" +
                "    call TriggerRegisterAnyUnitEventBJ(gg_trg_B, EVENT_PLAYER_UNIT_DEATH)\n" +
                "    call TriggerAddAction(gg_trg_B, function Trig_B_Actions)\n" +
                "endfunction\n", out m);
            // All six effect creations are folded into one leak finding rather than one finding
            // per line.
            var leak = Assert.Single(F, f => f.Category == "泄露");
            // 6 处创建：判同一单位类型的两个 if 互斥取 2，if/else 取 1，外面 1 → 每次执行最多 4 个
            Assert.Contains("每次执行约 4 个", leak.Title);
            Assert.Contains("原始创建点 6 处", leak.Title);
            // A per-run peak of 4 raises the severity above the single-point case in the Trig
            // test.
            Assert.Equal("高危", leak.Severity);
        }

        [Fact]
        public void Crash2_ExecuteFuncToMissingFunctionAndWaitInCondition()
        {
            Model m;
            var F = Analyze(
                "function Cond takes nothing returns boolean\n" +
                "    call TriggerSleepAction(1)\n" +
                "    return true\n" +
                "endfunction\n" +
                "function Go takes nothing returns nothing\n" +
                "    call ExecuteFunc(\"Go\")\n" +
                "    call ExecuteFunc(\"Gone\")\n" +
                "    call GroupEnumUnitsInRange(udg_G, 0, 0, 100, Filter(function Cond))\n" +
                "endfunction\n", out m);
            var ex = Assert.Single(F, f => f.Title.StartsWith("ExecuteFunc"));
            Assert.Equal("高危", ex.Severity); Assert.Equal(7, ex.Line);
            var w = Assert.Single(F, f => f.Title.StartsWith("条件 / 过滤函数里含有等待"));
            // Cond is flagged because it is passed through Filter into a group enumeration while
            // it calls TriggerSleepAction.
            Assert.Equal("Cond", w.FuncName);
        }

        [Fact]
        public void Perf_ShortPeriodsEnumerationAndEndlessMotionTimers()
        {
            Model m;
            var F = Analyze(
                "function Move takes nothing returns nothing\n" +
                "    call SetUnitX(udg_U, GetUnitX(udg_U) + 5)\n" +
                "    call GroupEnumUnitsInRange(udg_G, 0, 0, 100, null)\n" +
                "endfunction\n" +
                "function Trig_C_Actions takes nothing returns nothing\n" +
                "    call TimerStart(CreateTimer(), 0.005, true, function Move)\n" +
                "endfunction\n" +
                "function InitTrig_C takes nothing returns nothing\n" +
                "    set gg_trg_C = CreateTrigger()\n" +
                "    call TriggerRegisterPlayerChatEvent(gg_trg_C, Player(0), \"-m\", true)\n" +
                "    call TriggerAddAction(gg_trg_C, function Trig_C_Actions)\n" +
                "endfunction\n", out m);
            // Hint-level findings are dropped. Each finding is reduced to severity plus the first
            // six title characters and sorted, so the comparison does not depend on report order.
            var perf = F.Where(f => f.Category == "卡顿" && f.Severity != "提示").Select(f => f.Severity + f.Title.Substring(0, 6)).OrderBy(x => x).ToList();
            Assert.Equal(new[] { "中危循环定时器周", "中危高频周期回调", "高危每次触发都新" }, perf);
            // 回调里销毁了自己的计时器 → 不再算永不停的运动计时器
            F = Analyze(string.Join("\n", m.Lines).Replace("+ 5)\n", "+ 5)\n    call DestroyTimer(GetExpiredTimer())\n"), out m);
            Assert.DoesNotContain(F, f => f.Title.StartsWith("每次触发都新"));
        }


        [Fact]
        public void Qa_SampleScriptAndInteractiveSelfTestPass()
        {
            string outp;
            // Proc.Run returns the exit code and captures the output. Exit code 0 and both PASS
            // markers are required.
            Assert.Equal(0, Proc.Run(Proc.Checker, "--qa", out outp));
            Assert.Contains("QA PASS", outp);
            Assert.Contains("交互自测 PASS", outp);
        }
    }
}
