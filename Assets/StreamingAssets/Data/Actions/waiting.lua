-- Waiting: a charge that holds a unit with nothing to target until the next event; the battle
-- stores the wait in the "wait_time" variable. It costs no readiness, so the unit acts next.
local waiting = {}

function waiting.getChargeTime(action)
    return action:GetActionBattleVar("wait_time")
end

function waiting.onExecute(action)
end

return waiting
