-- Pummel: a weapon hit; a target it lands on loses its charge and is stunned.
local pummel = { cost = 2, costType = "mp" }

function pummel.onExecute(action)
    local caster = action:getCaster()
    local results = coroutine.yield(action:hitAttempt(caster:getFinalStat("mhandattack"), { checkhit = true }, caster, action:getChosenTargets()))
    for _, result in ipairs(results) do
        if result.hit and result.target.isAlive then
            coroutine.yield(action:interrupt(caster, { result.target }, { "spell", "combatart" }))
            action:applyStatus("stun", result.target, caster)
        end
    end
end

return pummel
