-- Wounded (Lingering Wounds): -25% max HP until the wound is rested away.
local passive = {}

function passive.onCalculateStat(unit, stat, self)
    if stat == "maxhp" then
        return { percent = -0.25 }
    end
end

return passive
