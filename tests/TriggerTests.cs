/*
 * Builds a small project on disk and loads it the way the checker does. The project has a
 * war3map.j with two trigger blocks and a helper section, a matching war3map.wtg written by Wtg,
 * and unit and item lni tables. Load chains parsing, either the wtg loader or JLedger, ObjTable,
 * the bridge, then Analyzer.Run, TriggerRules.Run and CrossFilter, in that order. The tests cover
 * name matching between script blocks and editor triggers, severity lowering, the ledger built
 * from the script alone, gated call sites, and the object table reader.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static War3MapCheck.Tests.Wtg;

namespace War3MapCheck.Tests
{
    public class TriggerTests
    {
        // 两个触发器块：Spawn（每次死亡建特效不删，条件锁死单位类型），Boss-掉落（掉物品）
        internal const string J =
            "globals\n" +
            "    trigger gg_trg_Spawn = null\n" +
            "    trigger gg_trg_Boss_Drop = null\n" +
            "endglobals\n" +
            "//===========================================================================\n" +
            "// Trigger: Spawn\n" +
            "//===========================================================================\n" +
            "function Trig_Spawn_Conditions takes nothing returns boolean\n" +
            "    return GetUnitTypeId(GetTriggerUnit()) == 'hfoo'\n" +
            "endfunction\n" +
            "function Trig_Spawn_Actions takes nothing returns nothing\n" +
            "    call AddSpecialEffectLoc(\"a.mdl\", GetUnitLoc(GetTriggerUnit()))\n" +
            "    call AddSpecialEffectLoc(\"b.mdl\", GetUnitLoc(GetTriggerUnit()))\n" +
            "endfunction\n" +
            "function InitTrig_Spawn takes nothing returns nothing\n" +
            "    set gg_trg_Spawn = CreateTrigger()\n" +
            "    call TriggerRegisterAnyUnitEventBJ(gg_trg_Spawn, EVENT_PLAYER_UNIT_DEATH)\n" +
            "    call TriggerAddCondition(gg_trg_Spawn, Condition(function Trig_Spawn_Conditions))\n" +
            "    call TriggerAddAction(gg_trg_Spawn, function Trig_Spawn_Actions)\n" +
            "endfunction\n" +
            "//===========================================================================\n" +
            "// Trigger: Boss-掉落\n" +
            "//===========================================================================\n" +
            "function Trig_Boss_Drop_Actions takes nothing returns nothing\n" +
            "    call CreateItemLoc('ratc', GetUnitLoc(GetTriggerUnit()))\n" +
            "    call CreateItemLoc('bspd', GetUnitLoc(GetTriggerUnit()))\n" +
            "endfunction\n" +
            "function InitTrig_Boss_Drop takes nothing returns nothing\n" +
            "    set gg_trg_Boss_Drop = CreateTrigger()\n" +
            "    call TriggerRegisterAnyUnitEventBJ(gg_trg_Boss_Drop, EVENT_PLAYER_UNIT_DEATH)\n" +
            "    call TriggerAddAction(gg_trg_Boss_Drop, function Trig_Boss_Drop_Actions)\n" +
            "endfunction\n" +
            "//***************************************************************************\n" +
            "function Helper_Sync takes nothing returns nothing\n" +
            "    if (GetLocalPlayer() == Player(0)) then\n" +
            "        call DisableTrigger(gg_trg_Spawn)\n" +
            "    endif\n" +
            "endfunction\n" +
            "function main takes nothing returns nothing\n" +
            "endfunction\n";

        /// <summary>
        /// Editor-side view of the same triggers. In Spawn, the IfThenElseMultiple holds slot 0
        /// condition, slot 1 a second effect and slot 2 DoNothing. The second trigger is named
        /// "Boss 掉落" with a space where J has a hyphen.
        /// </summary>
        internal static byte[] WtgBytes()
        {
            var spawn = new Trig { Name = "Spawn", Category = "战斗" };
            spawn.Ecas.Add(N(0, "TriggerRegisterAnyUnitEventBJ", "EVENT_PLAYER_UNIT_DEATH"));
            // A type-1 condition whose first argument is the nested call
            // GetUnitTypeId(GetTriggerUnit()), built with Call.
            spawn.Ecas.Add(N(1, "OperatorCompareUnitCode", Call("GetUnitTypeId", Call("GetTriggerUnit")), "OperatorEqualENE", "hfoo"));
            spawn.Ecas.Add(N(2, "AddSpecialEffectLocBJ", Call("GetUnitLoc", Call("GetTriggerUnit")), "a.mdl"));
            spawn.Ecas.Add(N(2, "IfThenElseMultiple",
                In(0, N(1, "OperatorCompareBoolean", "true", "OperatorEqualENE", "true")),
                In(1, N(2, "AddSpecialEffectLocBJ", Call("GetUnitLoc", Call("GetTriggerUnit")), "b.mdl")),
                In(2, N(2, "DoNothing"))));
            var drop = new Trig { Name = "Boss 掉落", Category = "战斗" };
            drop.Ecas.Add(N(0, "TriggerRegisterAnyUnitEventBJ", "EVENT_PLAYER_UNIT_DEATH"));
            drop.Ecas.Add(N(2, "CreateItemLoc", "ratc", Call("GetUnitLoc", Call("GetTriggerUnit"))));
            // Both triggers share the category 战斗, so Write emits a single category.
            return Write(spawn, drop);
        }

        internal static string Project()
        {
            // TempDir, so the whole project is deleted when the test process exits.
            string root = Proc.TempDir();
            Directory.CreateDirectory(Path.Combine(root, "map"));
            Directory.CreateDirectory(Path.Combine(root, "table"));
            File.WriteAllText(Path.Combine(root, "map", "war3map.j"), J);
            File.WriteAllBytes(Path.Combine(root, "map", "war3map.wtg"), WtgBytes());
            // unit.ini covers several lni forms: quoted values, "--" comment lines above keys, a
            // modelScale of 0, a {…} list for Tip, and a [=[ ]=] long string for Ubertip. The
            // tables are written without a BOM.
            File.WriteAllText(Path.Combine(root, "table", "unit.ini"),
                "[h001]\n_parent = \"hfoo\"\n-- 名字\nName = \"队长\"\n-- 编辑器后缀\nEditorSuffix = \"(精英)\"\n-- 模型缩放\nmodelScale = 0\n" +
                "-- 提示\nTip = {\n\"一级\",\n\"二级\",\n}\n-- 说明\nUbertip = [=[\n第一行\n第二行]=]\n", new UTF8Encoding(false));
            // The repeated characters in this item name are what the ObjTable test expects to
            // yield a 物编文本可疑 finding.
            File.WriteAllText(Path.Combine(root, "table", "item.ini"), "[I000]\nName = \"测试测试的的物品\"\n", new UTF8Encoding(false));
            return root;
        }

        /// <summary>
        /// When withWtg is false, JLedger builds the trigger model from the script lines alone, so
        /// the same rules can run without war3map.wtg.
        /// </summary>
        static Model Load(string root, out List<Finding> F, bool withWtg = true)
        {
            string jp = Path.Combine(root, "map", "war3map.j");
            var m = AnalysisTests.Parse(File.ReadAllText(jp));
            m.FilePath = jp;
            m.Wtg = withWtg ? WtgLoader.Load(Path.Combine(root, "map", "war3map.wtg")) : JLedger.Build(m.Lines, jp);
            // The loader's Error is the assert message, so a failed load shows its reason.
            Assert.True(m.Wtg.Ok, m.Wtg.Error);
            m.Obj = ObjTable.LoadFromNear(jp);
            m.Bridge = TriggerBridge.Build(m.Lines, m.Wtg);
            F = new List<Finding>();
            // Analyzer.Run and TriggerRules.Run fill F, and CrossFilter runs last because it
            // lowers severities of findings both passes produced.
            Analyzer.Run(m, F);
            TriggerRules.Run(m, F);
            TriggerRules.CrossFilter(m, F);
            return m;
        }

        [Fact]
        public void Bridge_MatchesBlocksToEditorTriggersByNormalisedName()
        {
            List<Finding> F;
            var m = Load(Project(), out F);
            var b = m.Bridge;
            // Two script sections, both matched, out of two editor triggers.
            Assert.Equal(2, b.Sections.Count); Assert.Equal(2, b.Matched); Assert.Equal(2, b.WtgTotal);
            Assert.Equal("Boss 掉落", b.OfVar("gg_trg_Boss_Drop").Name);     // 「Boss-掉落」与「Boss 掉落」规范化后相同
            Assert.Equal("Spawn", b.OfFunc("Trig_Spawn_Conditions").Name);
            // OfLine(26) lands inside Trig_Boss_Drop_Actions whether the lines are counted from 0
            // or from 1.
            Assert.Equal("Boss 掉落", b.OfLine(26).Name);
            Assert.Null(b.OfLine(37));                                         // //**** 之后不属于任何触发器块
            Assert.Null(b.OfFunc("main"));
            // The bridge returns the same object through ByName and OfVar, not a copy.
            Assert.Same(b.ByName["Spawn"], b.OfVar("gg_trg_Spawn"));
            // With no editor data, nothing matches, yet Sections still has an entry whose name is
            // empty.
            var none = TriggerBridge.Build(m.Lines, null);
            Assert.Equal(0, none.Matched); Assert.Equal("", none.Sections[0].Name);
        }

        [Fact]
        public void CrossFilter_DowngradesDesignedDropsAndUnitTypeLockedLeaks()
        {
            List<Finding> F;
            foreach (bool withWtg in new[] { true, false })   // wtg 与由 war3map.j 合成的模型都要生效
            {
                Load(Project(), out F, withWtg);
                var fx = Assert.Single(F, f => f.Title.StartsWith("特效"));
                Assert.Equal("中危", fx.Severity);                             // 可反复触发 2 个 → 高危，条件锁死单位类型降一档
                Assert.Contains("条件锁死单位类型", fx.Advice);
                var item = Assert.Single(F, f => f.Title.StartsWith("物品"));
                Assert.Equal("提示", item.Severity);                           // 掉落类触发器里的物品 → 设计掉落
                Assert.Contains("设计掉落", item.Advice);
            }
        }

        [Fact]
        public void Ledger_ElseIfNestsInElseAndLastBlockStopsBeforeInitCustomTriggers()
        {
            // Splitting on '\n' leaves an empty last element, because the text ends with a
            // newline.
            var L = ("// Trigger: A\n" +
                "function Trig_A_Actions takes nothing returns nothing\n" +
                "    if ( x ) then\n" +
                "        call KillUnit(u)\n" +
                "    elseif ( y ) then\n" +
                "        call RemoveUnit(u)\n" +
                "    else\n" +
                "        call ShowUnit(u, false)\n" +
                "    endif\n" +
                "    call ClearTextMessages()\n" +
                "endfunction\n" +
                "function InitCustomTriggers takes nothing returns nothing\n" +
                "    call InitTrig_A()\n" +
                "endfunction\n" +
                "function main takes nothing returns nothing\n" +
                "    call SetCameraBounds(0, 0, 0, 0, 0, 0, 0, 0)\n" +
                "endfunction\n").Split('\n');
            // The ledger yields exactly one trigger, A. Its 动作 root holds the top-level actions in
            // script order.
            var acts = JLedger.Build(L, "t.j").Triggers.Single().Roots.Single(r => r.Label == "动作").Items;
            Assert.Equal(new[] { "IfThenElseMultiple", "ClearTextMessages" }, acts.Select(e => e.Name));
            // Children slots are 0 condition, 1 then and 2 else. The elseif becomes a single
            // IfThenElseMultiple in the outer else slot. Its then branch holds RemoveUnit and its
            // else branch holds ShowUnit.
            var inner = acts[0].Children[2].Items.Single();                    // elseif = 否则里的如果
            Assert.Equal("RemoveUnit", inner.Children[1].Items.Single().Name);
            Assert.Equal("ShowUnit", inner.Children[2].Items.Single().Name);
            Assert.Null(TriggerBridge.Build(L, null).OfFunc("InitCustomTriggers"));   // 桥接的触发器块也在这里收尾
        }

        // 「如果 局部变量 p = 1」里的派发点带门控；派发前把 p 设成常量，门控就不再成立
        [Fact]
        public void CallSites_DropTheGateOnceTheLocalIsSetToALiteral()
        {
            // E wraps string arguments in WtgArg and adds anything else, such as a nested WtgEca,
            // as it is. Only OperatorCompareInteger gets a title that differs from its name.
            System.Func<string, object[], WtgEca> E = (n, a) =>
            {
                var e = new WtgEca { Name = n, Title = n == "OperatorCompareInteger" ? "整数比较" : n };
                foreach (var x in a) e.Args.Add(x is string ? new WtgArg { Value = (string)x } : x);
                return e;
            };
            System.Func<string, WtgEca> run = v => E("YDWEExecuteTriggerMultiple", new object[] { v, "notcondition" });
            System.Func<string, WtgEca> set = v => E("YDWESetAnyTypeLocalVariable", new object[] { "integer", "p", v });
            // ifP builds "if p == 1" with the given actions in the then slot and an empty else.
            System.Func<WtgEca[], WtgEca> ifP = then =>
            {
                var e = E("IfThenElseMultiple", new object[0]);
                e.Children.Add(new WtgEcaList { Label = "条件", Items = { E("OperatorCompareInteger", new object[] { E("YDWEGetAnyTypeLocalVariable", new object[] { "p" }), "OperatorEqualENE", "1" }) } });
                e.Children.Add(new WtgEcaList { Label = "动作" }); e.Children[1].Items.AddRange(then);
                e.Children.Add(new WtgEcaList { Label = "否则" });
                return e;
            };
            var t = new WtgTrigger();
            // The tree is: if p == 1 then run B, set p = 2, run C; then set p = 1; then if p == 1
            // run D. B keeps its one gate. C follows p = 2 inside the branch and loses it. D
            // follows p = 1 and loses it.
            t.Roots.Add(new WtgEcaList { Label = "动作", Items = { ifP(new[] { run("gg_trg_B"), set("2"), run("gg_trg_C") }), set("1"), ifP(new[] { run("gg_trg_D") }) } });
            // ExtractCalls is private static and is called by reflection, so renaming it or
            // changing its signature breaks this test only at run time. It fills t.CallSites.
            typeof(WtgLoader).GetMethod("ExtractCalls", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { t });
            // Each site is rendered as callee variable and gate count, in tree order.
            Assert.Equal(new[] { "gg_trg_B:1", "gg_trg_C:0", "gg_trg_D:0" }, t.CallSites.Select(c => c.CalleeVar + ":" + c.Gates.Count));
        }

        [Fact]
        public void ObjTable_ReadsLniTablesNearTheScriptAndStandardNames()
        {
            string root = Project();
            // In this project layout the tables sit in root/table, next to root/map, where the
            // script is.
            var t = ObjTable.LoadFromNear(Path.Combine(root, "map", "war3map.j"));
            // Total is 2: one unit entry and one item entry.
            Assert.True(t.Loaded); Assert.Equal(2, t.Total);
            var e = t.Unit["h001"];
            Assert.Equal("队长", e.Name); Assert.Equal("(精英)", e.Suffix);
            // A key that is absent reads as "" rather than null.
            Assert.Equal("0", e.Get("modelScale")); Assert.Equal("", e.Get("scale"));
            // List values are joined with " / ".
            Assert.Equal("一级 / 二级", e.Get("Tip"));
            // The long string keeps its inner newline and drops the newline right after [=[.
            Assert.Equal("第一行\n第二行", e.Get("Ubertip"));
            // Label comes from the "--" comment line above a key. A key without one gives "".
            Assert.Equal("模型缩放", e.Label("modelScale")); Assert.Equal("", e.Label("Name2"));
            // NameOf prefers the table entry, falls back to the standard name for hfoo, and
            // returns "" for an unknown code.
            Assert.Equal("队长", t.NameOf("h001")); Assert.Equal("步兵", t.NameOf("hfoo")); Assert.Equal("", t.NameOf("zzzz"));
            List<Finding> F;
            Load(root, out F);
            // Loading with these tables makes the rules report the zero model scale and the
            // suspicious item text.
            Assert.Contains(F, f => f.Title.StartsWith("模型缩放为 0"));
            Assert.Contains(F, f => f.Title.StartsWith("物编文本可疑"));
        }
    }
}
