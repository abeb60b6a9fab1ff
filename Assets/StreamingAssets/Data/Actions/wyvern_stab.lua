-- Wyvern Stab: a short wind-up, then one hit at 1.5 times weapon attack.
local stab = { cost = 2, costType = "mp" }

function stab.getChargeTime(action)
    return 30
end

function stab.onExecute(action)
    local caster = action:getCaster()
    coroutine.yield(action:hitAttempt(caster:getFinalStat("mhandattack") * 1.5, { checkhit = true }, caster, action:getChosenTargets()))
end

return stab
