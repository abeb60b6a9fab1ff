-- Cure: a charged heal of twice the caster's magic.
local cure = { cost = 3, costType = "mp" }

-- With a caster at hand the description names the amount it heals.
function cure.getDescription(action)
    local caster = action:getCaster()
    if caster == nil then return nil end
    return "Heal one ally for " .. math.floor(caster:getFinalStat("magicattack") * 2) .. " HP after a short charge. Costs 3 MP."
end

function cure.getChargeTime(action)
    return 40
end

function cure.onExecute(action)
    local caster = action:getCaster()
    action:heal(caster:getFinalStat("magicattack") * 2, caster, action:getChosenTargets())
end

return cure
