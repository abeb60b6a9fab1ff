-- Calm (personality): +3 max MP.
local passive = {}

function passive.onCalculateStat(unit, stat, self)
    if stat == "maxmp" then
        return { flat = 3 }
    end
end

return passive
