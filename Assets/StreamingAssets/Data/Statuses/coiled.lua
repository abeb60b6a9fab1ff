-- Coiled: the holder's Feet is doubled until the battle ends.
local coiled = {}

function coiled.onCalculateStat(unit, stat, status)
    if stat == "feet" then
        return { multiplier = 2 }
    end
end

return coiled
