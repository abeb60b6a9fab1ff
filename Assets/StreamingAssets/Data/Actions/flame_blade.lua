-- Flame Blade: a weapon hit; a target it lands on is Burned.
local blade = {}

function blade.getChargeTime(action)
    return 100
end

function blade.onExecute(action)
    local caster = action:getCaster()
    local results = coroutine.yield(action:hitAttempt(caster:getFinalStat("mhandattack"), { checkhit = true }, caster, action:getChosenTargets()))
    for _, result in ipairs(results) do
        if result.hit and result.target.isAlive then
            action:applyStatus("burn", result.target, caster)
        end
    end
end

return blade
