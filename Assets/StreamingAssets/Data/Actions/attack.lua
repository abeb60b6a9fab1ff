-- Attack: one weapon hit, as strong as the attacker's weapon attack.
local attack = {}

function attack.onExecute(action)
    local caster = action:getCaster()
    coroutine.yield(action:hitAttempt(caster:getFinalStat("mhandattack"), { checkhit = true }, caster, action:getChosenTargets()))
end

return attack
