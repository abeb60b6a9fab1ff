-- Tough: +20% max HP.
local passive = {}

function passive.onCalculateStat(unit, stat, self)
    if stat == "maxhp" then
        return { percent = 0.2 }
    end
end

return passive
