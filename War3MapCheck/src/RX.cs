/*
 * Holds compiled regular expressions for scanning map script source text. The patterns pick out
 * function boundaries, calls, timer and trigger wiring, create and destroy pairs for handle types,
 * loop and if structure, waits, risky indexing or division, and state-changing or per-player
 * calls. Patterns anchored with ^ or $ match against the whole input string, so they expect a
 * single line at a time.
 */
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    static class RX
    {
        /// <summary>
        /// Compiles with no IgnoreCase or Multiline flag, so every pattern is case-sensitive and
        /// ^/$ bind to the start and end of the input.
        /// </summary>
        public static Regex C(string p) { return new Regex(p, RegexOptions.Compiled); }

        /// <summary>
        /// Group 1 is the function name, and "takes" must follow on the same text: "function Foo
        /// takes nothing returns nothing" gives Foo.
        /// </summary>
        public static readonly Regex FuncStart = C(@"^\s*function\s+([A-Za-z0-9_]+)\s+takes");
        public static readonly Regex EndFunc = C(@"^\s*endfunction");
        public static readonly Regex CallStmt = C(@"\bcall\s+([A-Za-z0-9_]+)\s*\(");
        /// <summary>
        /// Groups are the timer expression, timeout, periodic flag and callback: "call
        /// TimerStart(t, 0.03, true, function Tick)" gives t, 0.03, true, Tick.
        /// </summary>
        public static readonly Regex TimerStart = C(@"TimerStart\(\s*(.*)\s*,\s*([^,]+?)\s*,\s*(true|false)\s*,\s*function\s+([A-Za-z0-9_]+)");
        /// <summary>
        /// The period must be a numeric literal, so a variable period does not match.
        /// </summary>
        public static readonly Regex TimerPeriodicTrig = C(@"TriggerRegisterTimerEventPeriodic\(\s*(gg_trg_[A-Za-z0-9_]+)\s*,\s*([0-9.]+)");
        public static readonly Regex AddAction = C(@"TriggerAddAction\(\s*(gg_trg_[A-Za-z0-9_]+)\s*,\s*function\s+([A-Za-z0-9_]+)");
        public static readonly Regex AddCond = C(@"TriggerAddCondition\(\s*(gg_trg_[A-Za-z0-9_]+)\s*,\s*Condition\(\s*function\s+([A-Za-z0-9_]+)");
        /// <summary>
        /// There is no leading boundary, so this also matches inside DzTriggerRegister calls that
        /// DzRegister catches.
        /// </summary>
        public static readonly Regex TrigRegister = C(@"TriggerRegister[A-Za-z0-9_]*\(\s*(gg_trg_[A-Za-z0-9_]+)");
        public static readonly Regex DzRegister = C(@"DzTriggerRegister[A-Za-z0-9_]*\(\s*(gg_trg_[A-Za-z0-9_]+)");
        public static readonly Regex TrigExec = C(@"Trigger(?:Execute|Evaluate)\(\s*(gg_trg_[A-Za-z0-9_]+)");
        /// <summary>
        /// Treats assigning a gg_trg_ global to ydl_trigger as a reference to that trigger.
        /// </summary>
        public static readonly Regex TrigExecVar = C(@"set\s+ydl_trigger\s*=\s*(gg_trg_[A-Za-z0-9_]+)");
        /// <summary>
        /// Only a quoted literal name matches; a computed string argument yields nothing.
        /// </summary>
        public static readonly Regex ExecFuncStr = C(@"ExecuteFunc\(\s*""([^""]+)""");
        public static readonly Regex EventConst = C(@"EVENT_[A-Z0-9_]+");
        /// <summary>
        /// Group 1 is a digit slot, PLAYER_NEUTRAL_PASSIVE, or a nested Player(n).
        /// </summary>
        public static readonly Regex PlayerEvt = C(@"Player\(\s*([0-9]+|PLAYER_NEUTRAL_PASSIVE|Player\([0-9]+\))\s*\)");

        /// <summary>
        /// The word boundary keeps RemoveLocation( and MoveLocation( from counting as a creation.
        /// </summary>
        public static readonly Regex LocAdd = C(@"\bLocation\(");
        public static readonly Regex LocDel = C(@"\bRemoveLocation\(");
        public static readonly Regex LocMove = C(@"\bMoveLocation\(");
        public static readonly Regex GrpAdd = C(@"\bCreateGroup\(");
        /// <summary>
        /// ZMS_SlotG counts as a release alongside DestroyGroup, as the other ZMS_Slot names do for
        /// effects, timers and items.
        /// </summary>
        public static readonly Regex GrpDel = C(@"\b(?:DestroyGroup|ZMS_SlotG)\s*\(");
        public static readonly Regex FrcAdd = C(@"\bCreateForce\(");
        public static readonly Regex FrcDel = C(@"\bDestroyForce\(");
        public static readonly Regex EffAdd = C(@"\bAddSpecialEffect(Loc|Target)?\(");
        public static readonly Regex EffDel = C(@"\b(?:DestroyEffect|ZMS_SlotE)\s*\(");
        public static readonly Regex LgtAdd = C(@"\bAddLightning\w*\(");
        public static readonly Regex LgtDel = C(@"\bDestroyLightning\(");
        public static readonly Regex TmrAdd = C(@"\bCreateTimer\(");
        public static readonly Regex TmrDel = C(@"\b(?:DestroyTimer|ZMS_SlotT)\s*\(");
        /// <summary>
        /// A narrower case of TmrDel; any line it matches also matches TmrDel.
        /// </summary>
        public static readonly Regex ExpTimerDel = C(@"DestroyTimer\(\s*GetExpiredTimer\(\)\s*\)");
        public static readonly Regex UnitLife = C(@"UnitApplyTimedLife\s*\(");
        public static readonly Regex TrgAdd = C(@"\bCreateTrigger\(");
        public static readonly Regex TrgDel = C(@"\bDestroyTrigger\(");
        public static readonly Regex FogAdd = C(@"\bCreateFogModifier\w*\(");
        public static readonly Regex FogDel = C(@"\bDestroyFogModifier\(");
        public static readonly Regex TtAdd = C(@"\bCreateTextTag\(");
        public static readonly Regex TtDel = C(@"\bDestroyTextTag\(");
        public static readonly Regex WthAdd = C(@"\bAddWeatherEffect\(");
        public static readonly Regex WthDel = C(@"\bRemoveWeatherEffect\(");
        public static readonly Regex ImgAdd = C(@"\bCreateImage\(");
        public static readonly Regex ImgDel = C(@"\bDestroyImage\(");
        public static readonly Regex TdlAdd = C(@"\bCreateTimerDialog\w*\(");
        public static readonly Regex TdlDel = C(@"\bDestroyTimerDialog\(");
        public static readonly Regex RgnAdd = C(@"\bCreateRegion\(");
        public static readonly Regex RgnDel = C(@"\bRemoveRegion\(");
        /// <summary>
        /// The lookbehind stops matches inside longer names, while CreateItemLoc( still matches
        /// through the optional Loc.
        /// </summary>
        public static readonly Regex ItmAdd = C(@"(?<![\w])CreateItem(Loc)?\(");
        public static readonly Regex ItmDel = C(@"(?<![\w])(?:RemoveItem|ZMS_SlotI)\(");

        public static readonly Regex SaveAny = C(@"\bSave[A-Za-z0-9_]*\(");

        /// <summary>
        /// The \b applies only to the first alternative, and GroupEnumUnits needs no parenthesis,
        /// so GroupEnumUnitsInRange also matches.
        /// </summary>
        public static readonly Regex GroupEnum = C(@"\bGroupEnumUnits|FirstOfGroup\(|ForGroup\(|ForGroupBJ\(|CountUnitsInGroup\(");
        /// <summary>
        /// A trailing comment or any other text on the line prevents a match, as with EndLoop,
        /// ElseHead and EndIfHead.
        /// </summary>
        public static readonly Regex LoopLine = C(@"^\s*loop\s*$");
        public static readonly Regex ExitWhen = C(@"^\s*exitwhen\b");
        public static readonly Regex EndLoop = C(@"^\s*endloop\s*$");
        public static readonly Regex Wait = C(@"\b(TriggerSleepAction|PolledWait|YDWEPolledWait\w*)\(");
        public static readonly Regex HandleIdIndex = C(@"\[\s*[A-Za-z0-9_]*GetHandleId\s*\(");
        /// <summary>
        /// Literal indices of four or more digits: [8191] matches, [819] does not.
        /// </summary>
        public static readonly Regex BigIndex = C(@"\[\s*([0-9]{4,})\s*\]");
        /// <summary>
        /// Zero must be followed by ), ], a comma or the end of the input, so "x / 0.00)" matches
        /// but "x / 10" and "x / 0.5" do not.
        /// </summary>
        public static readonly Regex DivZero = C(@"[\/]\s*0(?:\.0+)?(?=\s*[\)\],]|$)|\bmod\s+0(?:\.0+)?(?=\s*[\)\],]|$)|ModuloInteger\([^,]+,\s*0\s*\)");
        /// <summary>
        /// Group 1 is the callback name; the group argument must contain no comma.
        /// </summary>
        public static readonly Regex ForGroupCb = C(@"ForGroup(?:BJ)?\(\s*[^,]+,\s*function\s+([A-Za-z0-9_]+)");

        public static readonly Regex GetLocalPlayer = C(@"GetLocalPlayer\s*\(\s*\)");

        public static readonly Regex IfHead = C(@"^\s*if\s*\(");
        public static readonly Regex ElseIfHead = C(@"^\s*elseif\b");
        public static readonly Regex ElseHead = C(@"^\s*else\s*$");
        public static readonly Regex EndIfHead = C(@"^\s*endif\s*$");

        /// <summary>
        /// The trailing \w* lets prefixes match longer names, so CreateUnitAtLoc( and
        /// TriggerRegisterTimerEvent( both match.
        /// </summary>
        public static readonly Regex UnsafeStateOp = C(@"\b(?:CreateUnit|CreateTimer|CreateGroup|CreateForce|CreateItem|CreateItemLoc|CreateDestructable|CreateTrigger|CreateRegion|CreateTextTag|CreateImage|CreateUbersplat|AddSpecialEffect|AddLightning|AddWeatherEffect|RemoveUnit|KillUnit|RemoveItem|RemoveDestructable|KillDestructable|SetUnitX|SetUnitY|SetUnitPosition|SetUnitPositionLoc|SetUnitOwner|SetUnitState|SetUnitLife|SetUnitMana|SetUnitInvulnerable|SetUnitMoveSpeed|SetUnitPathing|SetUnitAbilityLevel|SetUnitFacing|UnitAddAbility|UnitRemoveAbility|UnitAddItem|UnitRemoveItem|IssueOrder|IssuePointOrder|IssueTargetOrder|IssueImmediateOrder|IssueTrainOrderById|SetTerrainPathable|SetTerrainType|SetHeroLevel|AddHeroXP|SetHeroStr|SetHeroAgi|SetHeroInt|SetDestructableLife|SetDestructableMaxLife|TriggerRegister|EnableTrigger|DisableTrigger|UnitResetCooldown|SetUnitUserData)\w*\s*\(");
        /// <summary>
        /// Names here match exactly, with no suffix allowance.
        /// </summary>
        public static readonly Regex UnsyncedGetter = C(@"\b(?:GetCameraTargetPositionX|GetCameraTargetPositionY|GetCameraTargetPositionZ|IsUnitVisible|IsVisibleToPlayer|GetUnitPropWindow|GetWidgetX|GetMouseX|GetMouseY|GetLocalPlayer)\s*\(");
        public static readonly Regex CondFuncRef = C(@"(?:Condition|Filter)\(\s*function\s+([A-Za-z0-9_]+)");
        /// <summary>
        /// Unlike AddAction, this accepts any trigger expression, not only gg_trg_ globals.
        /// </summary>
        public static readonly Regex ActFuncRef = C(@"TriggerAddAction\(\s*[^,]+,\s*function\s+([A-Za-z0-9_]+)");
        public static readonly Regex ReturnHead = C(@"^\s*return\b");

        /// <summary>
        /// Groups are the trigger, the quoted prefix (possibly empty) and the boolean flag.
        /// </summary>
        public static readonly Regex SyncDataReg = C(@"DzTriggerRegisterSyncData\(\s*(gg_trg_[A-Za-z0-9_]+)\s*,\s*""([^""]*)""\s*,\s*(true|false)");
        /// <summary>
        /// The parenthesis right after SetUnitPosition excludes SetUnitPositionLoc.
        /// </summary>
        public static readonly Regex SetUnitXY = C(@"\bSetUnitX\(|\bSetUnitY\(|\bSetUnitPosition\(");
        public static readonly Regex CreateUnit = C(@"\bCreateUnit\(");
        public static readonly Regex DisableSelf = C(@"DisableTrigger\(\s*GetTriggeringTrigger\(\)\s*\)");
        public static readonly Regex EnableSelf = C(@"EnableTrigger\(\s*GetTriggeringTrigger\(\)\s*\)");
        public static readonly Regex TtLifespan = C(@"SetTextTagLifespan|SetTextTagPermanent");
        /// <summary>
        /// Matches a plus followed by a numeric literal, such as "i + 1" or "t + 0.03", but not "+
        /// x".
        /// </summary>
        public static readonly Regex IncTick = C(@"(?:\+\s*[0-9.]+|\+\s*1\b)");
        /// <summary>
        /// The UnitAddAbility alternative counts only when the second argument is the literal
        /// 'Aloc'.
        /// </summary>
        public static readonly Regex MotionOp = C(@"\bSetUnitX\(|\bSetUnitY\(|\bSetUnitPosition|\bSetUnitFacing\(|\bIssuePointOrder|\bIssueTargetOrder|\bIssueImmediateOrder|\bSetUnitFlyHeight|\bEXSetEffectXY|\bEXSetEffectZ|\bEXSetEffectSpeed|\bBlzSetSpecialEffect(?:Position|X|Y|Z)|\bUnitAddAbility\([^,]+,\s*'Aloc'");
    }
}
