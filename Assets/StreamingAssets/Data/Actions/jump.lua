-- Jump: the charge is the time in the air; landing hits one enemy for twice weapon attack.
local jump = {}

function jump.getChargeTime(action)
    return 50
end

function jump.onExecute(action)
    local caster = action:getCaster()
    coroutine.yield(action:hitAttempt(caster:getFinalStat("mhandattack") * 2, { checkhit = true }, caster, action:getChosenTargets()))
end

return jump
