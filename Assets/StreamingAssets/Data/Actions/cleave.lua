-- Cleave: a charged sweep hitting every enemy of the caster at its weapon attack.
local cleave = {}

function cleave.getChargeTime(action)
    return 60
end

function cleave.onExecute(action)
    local caster = action:getCaster()
    coroutine.yield(action:hitAttempt(caster:getFinalStat("mhandattack"), { checkhit = true }, caster, action:getChosenTargets()))
end

return cleave
