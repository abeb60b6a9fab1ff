-- Brave (personality): +10% weapon attack.
local passive = {}

function passive.onCalculateStat(unit, stat, self)
    if stat == "mhandattack" then
        return { percent = 0.1 }
    end
end

return passive
