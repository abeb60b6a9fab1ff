-- Stall: costs only half the readiness of a full turn, so the caster is ready again sooner.
local stall = {}

function stall.onExecute(action)
end

return stall
