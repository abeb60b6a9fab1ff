-- Attack: one weapon hit, as strong as the attacker's weapon attack.
local attack = {}

-- An enemy telegraphs its swing: on an enemy the attack winds up for a full turn first; a hero
-- strikes at once.
function attack.getChargeTime(action)
    if action.isEnemy then return 100 end
    return 0
end

function attack.onExecute(action)
    local caster = action:getCaster()
    coroutine.yield(action:hitAttempt(caster:getFinalStat("mhandattack"), { checkhit = true }, caster, action:getChosenTargets()))
end

return attack
