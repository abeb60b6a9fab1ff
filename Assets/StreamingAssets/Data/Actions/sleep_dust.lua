-- Sleep Dust: a charged spell that puts its target to sleep if it lands.
local dust = {}

function dust.getChargeTime(action)
    return 120
end

function dust.onExecute(action)
    local caster = action:getCaster()
    for _, target in ipairs(action:getChosenTargets()) do
        if caster:HitCheck(target) then
            action:applyStatus("sleep", target, caster)
        end
    end
end

return dust
