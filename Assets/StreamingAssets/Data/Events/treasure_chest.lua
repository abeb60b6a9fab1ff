-- Treasure Chest: an old chest by the road, long since looted.
local chest = {}

function chest.run(event)
    coroutine.yield(event:ShowResultText("The lid creaks open on nothing but dust. Someone got here first."))
end

return chest
