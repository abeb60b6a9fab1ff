-- Defend: the caster guards until its next turn ends.
local defend = {}

function defend.onExecute(action)
    local caster = action:getCaster()
    action:applyStatus("guard", caster, caster)
end

return defend
