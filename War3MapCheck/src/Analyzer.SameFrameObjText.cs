/*
 * Holds two report rules and a bank of static patterns for an analyzer that scans script function
 * bodies and object-editor text. The same-frame rule walks each function tied to a trigger. It
 * pairs each creation line with the first later destroy of the same variable, and reports a pair
 * only when nothing between them yields or runs other code and the name appears exactly twice in
 * the body. The object-text rule scans the CJK-containing text fields of seven object kinds, using
 * ObjTypoHit to find repeated characters, placeholders and unexpanded formulas. Both rules build
 * findings with Mk and append them to the caller's list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace War3MapCheck
{
    internal static partial class Analyzer
    {
        /// <summary>
        /// Emits at most one finding per function, each listing up to eight pairs, and at most
        /// thirteen overall: twelve findings plus one summary. Findings are gathered in a local
        /// list first so the cap can be applied before anything reaches F.
        /// </summary>
        private static void RuleSameFrameCreateDestroy(Model m, List<Finding> F)
        {
            List<Finding> list = new List<Finding>();
            int total = 0;
            foreach (FuncInfo f in m.Funcs)
            {
                if (f.Body == null || f.Body.Count == 0) continue;
                string tid = null;
                // Linear scan over FuncToTrigger; the first entry whose key equals the function
                // name supplies the trigger id, and a function with no entry is skipped entirely.
                foreach (KeyValuePair<string, string> kv in m.FuncToTrigger)
                {
                    if (kv.Key == f.Name) { tid = kv.Value; break; }
                }
                if (tid == null) continue;
                List<string> pairs = new List<string>();
                // Source line of the first reported pair only, computed as f.Start + i + 1; zero
                // means none is recorded yet. Example: Start 100 and a pair at body index 4 give
                // 105.
                int line = 0;
                for (int i = 0; i < f.Body.Count; i++)
                {
                    Match c = SameFrameCreateRx.Match(f.Body[i]);
                    if (!c.Success) continue;
                    // Group 1 is the name from a set form and group 2 the name from a local
                    // declaration; for example, "local effect fx = AddSpecialEffect(" yields "fx".
                    string hv = c.Groups[1].Success ? c.Groups[1].Value : c.Groups[2].Value;
                    if (hv.Length == 0) continue;
                    // Whole-word pattern, so "u" is not counted inside "udg_u" or "u2". It is used
                    // only for the occurrence count below.
                    Regex rx = new Regex(@"\b" + Regex.Escape(hv) + @"\b", RegexOptions.Compiled);
                    int dAt = -1;
                    // Only the first later destroy whose first argument is exactly this name is
                    // paired; a creation with no later destroy is never reported.
                    for (int j = i + 1; j < f.Body.Count; j++)
                    {
                        Match d = SameFrameDestroyRx.Match(f.Body[j]);
                        if (d.Success && d.Groups[2].Value == hv) { dAt = j; break; }
                    }
                    if (dAt < 0) continue;
                    bool useful = false;
                    // Any wait, trigger execute or evaluate, or ExecuteFunc between creation and
                    // destruction means the frame may be split or other code may see the handle,
                    // so the pair is dropped.
                    for (int j = i + 1; j < dAt; j++)
                    {
                        if (SameFrameSplitRx.IsMatch(f.Body[j])) { useful = true; break; }
                    }
                    if (useful) continue;
                    int occ = 0;
                    // Counts whole-word mentions across the entire body, including lines before
                    // the creation, and several mentions on one line each count. Exactly two means
                    // only the create and the destroy. A separate local declaration, any use or a
                    // second destroy raises the count and suppresses the pair. Example: set u =
                    // CreateUnit, call SetUnitX(u,0), call RemoveUnit(u) gives 3.
                    for (int j = 0; j < f.Body.Count; j++)
                    {
                        occ += rx.Matches(f.Body[j]).Count;
                    }
                    if (occ != 2) continue;
                    // Entry text is the creating call's name plus the variable, for example
                    // "CreateGroup g".
                    pairs.Add(c.Groups[3].Value + " " + hv);
                    if (line == 0) line = f.Start + i + 1;
                }
                if (pairs.Count == 0) continue;
                total += pairs.Count;
                StringBuilder desc = new StringBuilder();
                desc.AppendLine("下面这些句柄/单位是「建出来 → 同一帧内销毁」，中间一次都没用过 —— 纯白花开销（多半是笔误或改到一半的残留）：");
                // Only the first eight pairs are printed; the following line states the full
                // count.
                foreach (string l in pairs.Take(8)) desc.AppendLine("    " + l);
                if (pairs.Count > 8) desc.AppendLine("    …（共 " + pairs.Count + " 处）");
                desc.AppendLine("注：马甲单位「创建→施法→删除」因为中间会用到它，不会命中这条；这里只报「压根没用过就删」。");
                string trig = tid;
                LastDepth = 0;   // 直接对上的触发器，不带上一次 Attr 的深度
                // The trigger falls back to null when its id is absent from m.Triggers, so the
                // finding still carries the function and line.
                list.Add(Mk("卡顿", "提示",
                    "同帧「建完即删」（建了没用就销毁）：" + pairs.Count + " 处",
                    m.Triggers.TryGetValue(trig, out TriggerInfo ti) ? ti : null, f, line, desc.ToString(),
                    "确认是不是笔误：无用就删掉这段；本该有用的，说明中间有步骤漏了。"));
            }
            // Example: 15 hit functions leave 12 findings plus a 13th summary that reports 3 more
            // and 15 in all.
            if (list.Count > 12)
            {
                int all = list.Count;
                list = list.Take(12).ToList();
                list.Add(Mk("卡顿", "提示", "另有「同帧建完即删」结论 " + (all - 12) + " 处（已截断）", null, null, 0,
                    "本图共命中 " + all + " 个触发器；报告只列前 12 处。", "逐条核对。"));
            }
            // total is positive exactly when list is non-empty, because every added finding
            // carries at least one pair.
            if (total > 0) F.AddRange(list);
        }
        /// <summary>
        /// Tries the three patterns in a fixed order and reports only the first category that
        /// matches, together with the matched text. It returns an empty string when none match, and
        /// the caller tests for that by length.
        /// </summary>
        private static string ObjTypoHit(string v)
        {
            Match a = ObjTyposRx.Match(v);
            if (a.Success) return "重复字词「" + a.Value + "」";
            a = ObjTodoRx.Match(v);
            if (a.Success) return "占位符「" + a.Value + "」";
            a = ObjFormulaRx.Match(v);
            if (a.Success) return "公式残留「" + a.Value + "」";
            return "";
        }
        /// <summary>
        /// Scans the kinds in the fixed order below with ids sorted ordinally, so the detail list
        /// and its 20-line cap stay stable between runs. Returns without a finding when the table
        /// is absent or nothing matches.
        /// </summary>
        private static void RuleObjTextSuspicious(Model m, List<Finding> F)
        {
            ObjTable ot = m.Obj;
            if (ot == null) return;
            List<KeyValuePair<string, Dictionary<string, ObjEntry>>> kinds =
                new List<KeyValuePair<string, Dictionary<string, ObjEntry>>>();
            kinds.Add(new KeyValuePair<string, Dictionary<string, ObjEntry>>("单位", ot.Unit));
            kinds.Add(new KeyValuePair<string, Dictionary<string, ObjEntry>>("技能", ot.Ability));
            kinds.Add(new KeyValuePair<string, Dictionary<string, ObjEntry>>("物品", ot.Item));
            kinds.Add(new KeyValuePair<string, Dictionary<string, ObjEntry>>("魔法效果", ot.Buff));
            kinds.Add(new KeyValuePair<string, Dictionary<string, ObjEntry>>("科技", ot.Upgrade));
            kinds.Add(new KeyValuePair<string, Dictionary<string, ObjEntry>>("可破坏物", ot.Destructable));
            kinds.Add(new KeyValuePair<string, Dictionary<string, ObjEntry>>("装饰物", ot.Doodad));
            int total = 0;
            List<string> details = new List<string>();
            foreach (KeyValuePair<string, Dictionary<string, ObjEntry>> pk in kinds)
            {
                foreach (ObjEntry e in pk.Value.Values.OrderBy(x => x.Id, StringComparer.Ordinal))
                {
                    HashSet<string> hit = new HashSet<string>(StringComparer.Ordinal);
                    List<KeyValuePair<string, string>> vals = new List<KeyValuePair<string, string>>();
                    // The editor suffix is checked like any other field under the key
                    // EditorSuffix, but only when it is non-empty.
                    if (e.Suffix.Length > 0) vals.Add(new KeyValuePair<string, string>("EditorSuffix", e.Suffix));
                    foreach (KeyValuePair<string, string> f in e.F) vals.Add(f);
                    foreach (KeyValuePair<string, string> f in vals)
                    {
                        string v = f.Value;
                        if (v.Length == 0) continue;
                        if (!ObjCjkRx.IsMatch(v)) continue;
                        string desc = ObjTypoHit(v);
                        if (desc.Length == 0) continue;
                        // Formula-residue hits are ignored for ids present in StdName; the other
                        // two categories still report for those ids.
                        if (desc.StartsWith("公式残留", StringComparison.Ordinal) &&
                            ot.StdName.ContainsKey(e.Id)) continue;
                        // Deduplicates per entry by exact description. The same category with the
                        // same matched text in several fields of one object counts once, while a
                        // different matched text counts again.
                        if (!hit.Add(desc)) continue;
                        // details holds at most 20 lines while total keeps counting; the summary
                        // line reports the full total.
                        if (details.Count < 20)
                        {
                            string lab = e.Label(f.Key);
                            // Prefers the entry's label for the field key and falls back to the
                            // raw key. Values over 60 characters are cut to 60 plus an ellipsis.
                            details.Add("[" + pk.Key + " " + e.Id + "] " + (lab.Length > 0 ? lab : f.Key) + " = " +
                                (v.Length > 60 ? v.Substring(0, 60) + "…" : v) + "\u3000→ " + desc);
                        }
                        total++;
                    }
                }
            }
            if (total == 0) return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("物编里的文本字段命中下面这些模式（作者手写文本里的疏漏，不影响运行、影响观感与检索）：");
            foreach (string d in details) sb.AppendLine("    " + d);
            if (total > details.Count) sb.AppendLine("    …（合计 " + total + " 处）");
            sb.AppendLine("签名：重复字词（的的/了了/，，/。。…）、占位符（暂定/待定/未完成/测试用…）、公式残留（<< 或 <技能ID,字段> 没被工具展开）。");
            F.Add(Mk("文本", "提示",
                "物编文本可疑（占位符 / 重复字词 / 公式残留）：" + total + " 处", null, null, 0,
                sb.ToString(),
                "逐条看一眼：该补的补上、该改名的改名；占位符（如【暂定】）说明该对象还没定稿。"));
        }
        private static readonly Regex HxCreatedRx = new Regex(@"(AddSpecialEffect|AddSpecialEffectTarget|EXCreateEffect"
            + @"|CreateTimer|CreateItem|CreateDestructable|CreateLightning|CreateGroup)", RegexOptions.Compiled);
        private static readonly Regex HxBreakRx = new Regex(@"PolledWait|TriggerSleepAction|TriggerWaitForSound",
            RegexOptions.Compiled);
        private static readonly Regex HxFlushRx = new Regex(@"\bFlushChildHashtable\s*\(|\bFlushParentHashtable\s*\(",
            RegexOptions.Compiled);
        private static readonly Regex UiModRx = new Regex(@"DzFrame(?:Show|Hide|SetTextColor|SetText|SetSize|SetFont|SetTexture|SetAlpha|SetPoint|SetAllPoints|SetEnable|SetVisible|SetVertexColor|SetScale|SetModel|SetPriority|ClearAllPoints)\b");
        private static readonly HashSet<string> SlotKinds = new HashSet<string>(StringComparer.Ordinal) { "EffectHandle", "ItemHandle", "GroupHandle", "TimerHandle", "LightningHandle", "DestructableHandle", "TextTagHandle" };
        private static readonly Regex SlotDangerRx = new Regex(@"\b(EX\w+|Destroy\w+|RemoveItem|RemoveUnit|RemoveSavedHandle|KillUnit|ShowUnit|SetUnitPosition|SetUnitX|SetUnitY|UnitApplyTimedLife)\b", RegexOptions.Compiled);
        private static readonly Regex SlotSaveRx = new Regex(@"\bSave(\w+Handle)\s*\(", RegexOptions.Compiled);
        private static readonly Regex SlotLoadRx = new Regex(@"\bLoad(\w+Handle)\s*\(", RegexOptions.Compiled);
        /// <summary>
        /// Captures ZMS_SlotE, ZMS_SlotG, ZMS_SlotI or ZMS_SlotT as group 1.
        /// </summary>
        private static readonly Regex SlotZmsRx = new Regex(@"\b(ZMS_Slot[EGIT])\s*\(", RegexOptions.Compiled);
        private static readonly Regex SlotRawDestroyRx = new Regex(@"\b(DestroyEffect|DestroyGroup|RemoveItem|DestroyTimer|DestroyLightning|DestroyTextTag|RemoveUnit)\s*\(", RegexOptions.Compiled);
        /// <summary>
        /// Anchored at both ends and Singleline, so it matches only when the whole text is a single
        /// Load...Handle call. Group 1 is the handle type and group 2 the complete argument text,
        /// nested commas included.
        /// </summary>
        private static readonly Regex SlotExactLoadRx = new Regex(@"^Load(\w+Handle)\s*\((.*)\)$", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Matches a raw destroy whose argument begins directly with a Load...Handle call, as in
        /// DestroyEffect(LoadEffectHandle(.
        /// </summary>
        private static readonly Regex SlotDoubleDestroyRx = new Regex(@"\b(DestroyEffect|DestroyGroup|RemoveItem|DestroyTimer|DestroyLightning|DestroyTextTag|RemoveUnit)\s*\(\s*Load\w+Handle\(", RegexOptions.Compiled);
        private static readonly Regex SlotCopyRx = new Regex(@"^\s*call\s+Save\w+Handle\s*\(", RegexOptions.Compiled);
        private class SlotEv
        {
            public int SrcLine; public string Kind = "", Ht = "", Pg = "", Key = ""; public bool Zms;
            public string Func = "", TName = "", Text = ""; public string DestroyFn = "";
            public List<string> Path = new List<string>();
        }
        private class SlotRef
        {
            public string Kind = "", Ht = "", Pg = "", Key = "", Pk = "";
        }
        private class SlotHit
        {
            public SlotEv Read; public SlotEv Prev; public bool Danger;
            public string Bucket = "";
        }
        private class IfNode
        {
            public int Id; public int Group; public int Parent; public bool HasDisc;
            public string Disc = "", GroupDisc = "";
        }
        private static string _rateNote = "";
        /// <summary>
        /// Public and shared by every rule. It starts at -1, and RuleSameFrameCreateDestroy sets it
        /// to 0 before each Mk call.
        /// </summary>
        public static int LastDepth = -1;
        private class TimerStartCall { public int Line; public double Period; public bool Periodic; public bool Literal; public string Fn = ""; }
        private class HType { public string Key = "", Name = "", DelKey = "", ExtraKey; public bool Handoff; }
        /// <summary>
        /// Fourteen handle types, each pairing a creation key with the deletion key of the same
        /// prefix. Only the Location entry has an extra key (locMove), and every entry has Handoff
        /// set.
        /// </summary>
        private static HType[] Types = new HType[]
        {
            new HType{Key="locAdd",Name="Location 点",DelKey="locDel",ExtraKey="locMove",Handoff=true},
            new HType{Key="grpAdd",Name="单位组 Group",DelKey="grpDel",ExtraKey=null,Handoff=true},
            new HType{Key="frcAdd",Name="玩家组 Force",DelKey="frcDel",ExtraKey=null,Handoff=true},
            new HType{Key="effAdd",Name="特效 Effect",DelKey="effDel",ExtraKey=null,Handoff=true},
            new HType{Key="lgtAdd",Name="闪电 Lightning",DelKey="lgtDel",ExtraKey=null,Handoff=true},
            new HType{Key="tmrAdd",Name="计时器 Timer",DelKey="tmrDel",ExtraKey=null,Handoff=true},
            new HType{Key="trgAdd",Name="触发器 Trigger",DelKey="trgDel",ExtraKey=null,Handoff=true},
            new HType{Key="fogAdd",Name="迷雾修改器 FogModifier",DelKey="fogDel",ExtraKey=null,Handoff=true},
            new HType{Key="ttAdd",Name="飘字 TextTag",DelKey="ttDel",ExtraKey=null,Handoff=true},
            new HType{Key="wthAdd",Name="天气 Weather",DelKey="wthDel",ExtraKey=null,Handoff=true},
            new HType{Key="imgAdd",Name="图像 Image",DelKey="imgDel",ExtraKey=null,Handoff=true},
            new HType{Key="tdlAdd",Name="计时器窗口 TimerDialog",DelKey="tdlDel",ExtraKey=null,Handoff=true},
            new HType{Key="rgnAdd",Name="区域 Region",DelKey="rgnDel",ExtraKey=null,Handoff=true},
            new HType{Key="itmAdd",Name="物品 Item",DelKey="itmDel",ExtraKey=null,Handoff=true},
        };
        internal static readonly Dictionary<string, Regex> RxMap = BuildRxMap();
        private static readonly Regex HxStoreRx = new Regex(
            @"call\s+Save(\w+Handle)\s*\(([^,]+),([^,]+),([^,]+),\s*(?:Add\w+|Create\w+)", RegexOptions.Compiled);
        private static readonly Regex HxLoadToVarRx = new Regex(
            @"^\s*set\s+([A-Za-z_]\w*)(\s*\[[^\]]*\])?\s*=\s*Load(\w+Handle)\s*\(([^,]+?),([^,]+?),([^,]+?)\)", RegexOptions.Compiled);
        private static readonly Regex HxDestroyLoadRx = new Regex(
            @"\b(?:Destroy\w+|Remove\w+)\s*\(\s*Load(\w+Handle)\s*\(([^,]+?),([^,]+?),([^,]+?)\)", RegexOptions.Compiled);
        private static readonly Regex HxDestroyVarRx = new Regex(
            @"\b(?:Destroy\w+|Remove\w+)\s*\(\s*([A-Za-z_]\w*)", RegexOptions.Compiled);
        private static readonly Regex LoopTimerStartRx = new Regex(
            @"TimerStart\s*\(\s*[^,]+,\s*[^,]+,\s*true\s*,", RegexOptions.Compiled);
        private static readonly Regex TrigRegisterRx = new Regex(@"TriggerRegister\w+\s*\(", RegexOptions.Compiled);
        /// <summary>
        /// Seven ids in descending order with 8 and 7 absent, the same count as the rows of
        /// CondTierKeys.
        /// </summary>
        private static readonly int[] CondTierIds = { 9, 6, 5, 4, 3, 2, 1 };
        private static readonly string[][] CondTierKeys = new string[][]
        {
            new string[]{"YDWEGetObjectPropertyString","EXExecuteScript","YDWEGetObjectPropertyInteger","OperatorCompareString"},
            new string[]{"GetEventDamage","YDWEIsEventPhysicalDamage","YDWEIsEventDamageType","YDWEIsEventAttackDamage","GetEventDamageSource"},
            new string[]{"UnitHasBuffBJ"},
            new string[]{"GetUnitAbilityLevel","GetUnitState","UnitState","GetUnitLifePercent","GetHeroStatBJ","GetUnitMoveSpeed","GetUnitTypeId","YDWEGetUnitAbilityState","YDWELoadAnyTypeDataByUserData","YDWEHaveSavedAnyTypeDataByUserData"},
            new string[]{"IsUnitRace","IsUnitAlly","IsUnitEnemy","UnitTypeHero","UnitTypeUndead"},
            new string[]{"IsUnitType","UnitTypeSummoned","IsUnitIllusionBJ"},
            new string[]{"UnitHasItemOfTypeBJ"}
        };
        private static readonly string[] InjectedLibFuncs = new string[]{"YDWEH2I","YDLocalGet","YDLocalSet","YDLocalGetArray","YDLocalSetArray","YDLocalExecuteTrigger","YDTriggerExecuteTrigger","YDWEPolledWaitNull","YDWEMultiboardSetItemValueBJNull"};
        private static readonly Regex SaveCall = new Regex(@"\bSave[A-Za-z0-9_]*\(\s*YDLOC\s*,", RegexOptions.Compiled);
        private static readonly Regex LoadCall = new Regex(@"\bLoad[A-Za-z0-9_]*\(\s*YDLOC\s*,", RegexOptions.Compiled);
        private static readonly Regex EffSaveRx = new Regex(@"\bSaveEffectHandle\s*\(", RegexOptions.Compiled);
        private static readonly Regex EffSetRx = new Regex(@"^\s*set\s+([A-Za-z_]\w*)\s*=\s*AddSpecialEffect", RegexOptions.Compiled);
        private static readonly Regex EffDestroyRx = new Regex(@"\b(?:DestroyEffect|ZMS_SlotE)\s*\(", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 holds a quoted model path; when the path comes from LoadStr( the group does not
        /// succeed.
        /// </summary>
        private static readonly Regex EffModelRx = new Regex(@"AddSpecialEffect(?:Loc|Target)?\s*\(\s*(?:""([^""]+)""|LoadStr\()", RegexOptions.Compiled);
        private static readonly Regex SetAbilLvRx = new Regex(@"\bSetUnitAbilityLevel\s*\(", RegexOptions.Compiled);
        /// <summary>
        /// Matches a plus or minus before a digit, optionally after opening parentheses, or a digit
        /// directly before a plus or minus; for example, it finds "+1" in
        /// "GetUnitAbilityLevel(u,'A000')+1".
        /// </summary>
        private static readonly Regex AbilLvAddRx = new Regex(@"[+\-]\s*\(*\s*[0-9]|[0-9]\s*[+\-]", RegexOptions.Compiled);
        private static readonly Regex CoordSetRx = new Regex(@"\bSetUnit([XY])\s*\(", RegexOptions.Compiled);
        /// <summary>
        /// Group 2 is the right-hand side; the lazy capture before \s*$ leaves trailing spaces out
        /// of it.
        /// </summary>
        private static readonly Regex CoordAssignRx = new Regex(@"^\s*set\s+([A-Za-z_]\w*)\s*=\s*(.+?)\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Matches identifiers of at least six characters.
        /// </summary>
        private static readonly Regex OptTokRx = new Regex(@"[A-Za-z_][A-Za-z0-9_]{5,}", RegexOptions.Compiled);
        private static readonly Regex SameFrameCreateRx = new Regex(
            @"^\s*(?:set\s+([A-Za-z_]\w*)|local\s+[A-Za-z_]\w*\s+([A-Za-z_]\w*))\s*=\s*(Create[A-Za-z]*|AddSpecialEffect[A-Za-z]*)\s*\(", RegexOptions.Compiled);
        private static readonly Regex SameFrameDestroyRx = new Regex(
            @"\b(Destroy[A-Za-z]*|Remove[A-Za-z]*|KillUnit)\s*\(\s*([A-Za-z_]\w*)\b", RegexOptions.Compiled);
        private static readonly Regex SameFrameSplitRx = new Regex(
            @"TriggerSleepAction|PolledWait|TriggerExecute|TriggerEvaluate|ExecuteFunc", RegexOptions.Compiled);
        private static readonly Regex ObjTyposRx = new Regex(@"(的的|了了|是是|在在|，，|。。|、、|；；|：：)", RegexOptions.Compiled);
        private static readonly Regex ObjTodoRx = new Regex(@"(暂定|待定|待补|未完成|待填|待制作|TODO|FIXME|测试用|临时用)", RegexOptions.Compiled);
        /// <summary>
        /// Matches "&lt;&lt;", "&gt;&gt;", or "&lt;" followed by four letters or digits and a
        /// comma, as in "&lt;A00B,".
        /// </summary>
        private static readonly Regex ObjFormulaRx = new Regex(@"(<<|>>|<[A-Za-z0-9]{4},)", RegexOptions.Compiled);
        /// <summary>
        /// Covers only the basic CJK Unified Ideographs block, U+4E00 to U+9FFF.
        /// </summary>
        private static readonly Regex ObjCjkRx = new Regex(@"[\u4e00-\u9fff]", RegexOptions.Compiled);
    }
}
