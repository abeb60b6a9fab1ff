-- Wishing Well (mystery): a wish weakens the enemies of the next battle; walking on does nothing.
local well = {}

-- Damage every enemy of the next battle starts with (BattleSceneLoader reads this variable).
local CURSE = 10

function well.run(event)
    local choice = coroutine.yield(event:ChooseOption("An old well hums when you lean over it.", { "Make a wish", "Walk on" }))
    if choice == 1 then
        event:SetExpeditionVar("prebattle_formation_damage", CURSE)
        coroutine.yield(event:ShowResultText("The humming stops. The enemies of your next battle start " .. CURSE .. " HP down."))
    else
        coroutine.yield(event:ShowResultText("You leave the well in peace."))
    end
end

return well
