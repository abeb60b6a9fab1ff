-- Potion: restores 30 HP. In battle it heals the chosen ally as an item; from the party menu it
-- heals the member it is used on.
local potion = {}

local AMOUNT = 30

function potion.onExecute(use)
    -- Only the battle context (an action) has healItem; the field context has not.
    if pcall(function() return use.healItem end) then
        use:healItem(AMOUNT, use:getCaster(), use:getChosenTargets())
    else
        local member = use:getFirstTarget()
        member:setHP(member:getHP() + AMOUNT)
    end
end

return potion
