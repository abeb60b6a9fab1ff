-- Devout: +5 max MP.
local passive = {}

function passive.onCalculateStat(unit, stat, self)
    if stat == "maxmp" then
        return { flat = 5 }
    end
end

return passive
