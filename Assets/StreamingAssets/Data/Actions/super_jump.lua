-- Super Jump: every living member of the caster's side goes up (the "jump" status) and starts
-- charging a Jump at a random foe; the caster's own Jump follows once this action is done. A
-- member who is asleep or stunned cannot leap and stays on the ground.
local superJump = { cost = 6, costType = "mp" }

-- The party crouches for the leap.
function superJump.getChargeTime(action)
    return 30
end

function superJump.onExecute(action)
    local caster = action:getCaster()
    for _, ally in ipairs(action:GetLivingAlliesOf(caster)) do
        if not (ally:hasStatus("sleep") or ally:hasStatus("stun")) then
            action:applyStatus("jump", ally, caster)
            local target = { action:GetRandomEnemyOf(ally) }
            if ally:isSameUnit(caster) then
                action:setQueuedAction(ally, "jump", target)
            else
                action:StartChargingAction(ally, "jump", target)
            end
        end
    end
end

return superJump
