-- Bunnies: in a field room, the player can walk into them.
local bunnies = {}

function bunnies.onPlayerCollide(obj)
    print("The bunnies at (" .. obj:getX() .. "," .. obj:getY() .. ") squeak and scatter.")
end

return bunnies
