// 示例脚本：War3Map 检查器 --qa 的回归样本。
// 每个函数各放一两处典型问题：递归、死循环、数组越界、除零、遍历回调里等待、
// 条件函数里等待、本地分支改战局、不同步取值、句柄泄露、周期过短、高频选取单位。
// 期望：95 行（含末尾换行）/ 11 个函数 / 4 个触发器；高危 4 / 中危 10 / 低危 2 / 提示 2。
// 改动本文件会改变 QA 的期望计数（行数 / 函数 / 触发器 / 各等级条数）。

globals
    trigger gg_trg_Cast = null
    trigger gg_trg_Chat = null
    trigger gg_trg_Tick = null
    trigger gg_trg_Start = null
    group udg_G = CreateGroup()
    timer udg_T = CreateTimer()
    integer array udg_Data
endglobals

function Helper_Recurse takes integer n returns integer
    return Helper_Recurse(n + 1)
endfunction

function Helper_Spin takes nothing returns nothing
    local integer i = 0
    loop
        set i = i + 1
    endloop
endfunction

function Helper_Index takes unit u returns nothing
    set udg_Data[GetHandleId(u)] = 1
    set udg_Data[9000] = 2
    set udg_Data[1] = udg_Data[2] / 0
endfunction

function Helper_PickCb takes nothing returns nothing
    call TriggerSleepAction(1.00)
    call KillUnit(GetEnumUnit())
endfunction

function Helper_IsLocal takes player p returns boolean
    return GetLocalPlayer() == p
endfunction

function Helper_Orphan takes nothing returns nothing
    // 没有任何触发器或计时器会调用它：泄露按「一次性或不可达」算低危
    local location l = Location(0, 0)
    call PingMinimapLocForForce(GetPlayersAll(), l, 1.00)
endfunction

function Trig_Cast_Conditions takes nothing returns boolean
    call TriggerSleepAction(0.50)
    return GetSpellAbilityId() == 'A000'
endfunction

function Trig_Cast_Actions takes nothing returns nothing
    local location a = GetUnitLoc(GetTriggerUnit())
    local location b = Location(GetLocationX(a), GetLocationY(a))
    local location c = Location(0, 0)
    local location d = Location(1, 1)
    if (GetLocalPlayer() == GetTriggerPlayer()) then
        call CreateUnit(GetTriggerPlayer(), 'hfoo', 0, 0, 0)
    endif
    call ForGroup(udg_G, function Helper_PickCb)
    call RemoveLocation(b)
endfunction

function Trig_Chat_Actions takes nothing returns nothing
    local group g = CreateGroup()
    if (IsUnitVisible(GetTriggerUnit(), GetTriggerPlayer())) then
        call DisplayTextToPlayer(GetTriggerPlayer(), 0, 0, "hi")
    endif
    call GroupEnumUnitsOfPlayer(g, GetTriggerPlayer(), null)
endfunction

function Trig_Tick_Actions takes nothing returns nothing
    call GroupEnumUnitsInRange(udg_G, 0, 0, 600, null)
endfunction

function InitCustomTriggers takes nothing returns nothing
    set gg_trg_Cast = CreateTrigger()
    call TriggerRegisterAnyUnitEventBJ(gg_trg_Cast, EVENT_PLAYER_UNIT_SPELL_EFFECT)
    call TriggerAddCondition(gg_trg_Cast, Condition(function Trig_Cast_Conditions))
    call TriggerAddAction(gg_trg_Cast, function Trig_Cast_Actions)
    set gg_trg_Chat = CreateTrigger()
    call TriggerRegisterPlayerChatEvent(gg_trg_Chat, Player(0), "-go", true)
    call TriggerAddAction(gg_trg_Chat, function Trig_Chat_Actions)
    set gg_trg_Tick = CreateTrigger()
    call TriggerRegisterTimerEventPeriodic(gg_trg_Tick, 0.03)
    call TriggerAddAction(gg_trg_Tick, function Trig_Tick_Actions)
    set gg_trg_Start = CreateTrigger()
    call TriggerRegisterTimerEventSingle(gg_trg_Start, 0.00)
    call TriggerAddAction(gg_trg_Start, function Helper_Spin)
    call TimerStart(udg_T, 0, false, function Helper_IsLocal)
    call TimerStart(CreateTimer(), 0.005, true, function Trig_Tick_Actions)
endfunction
