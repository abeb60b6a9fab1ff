-- Chest: opened by the player facing it.
local chest = {}

function chest.onInteract(obj)
    print("The chest at (" .. obj:getX() .. "," .. obj:getY() .. ") creaks open: it is empty.")
end

return chest
