-- Power Strike: one hit at one and a half times weapon attack.
local strike = { cost = 3, costType = "mp" }

function strike.onExecute(action)
    local caster = action:getCaster()
    coroutine.yield(action:hitAttempt(caster:getFinalStat("mhandattack") * 1.5, { checkhit = true }, caster, action:getChosenTargets()))
end

return strike
