-- Iron Fist: +3 weapon attack.
local passive = {}

function passive.onCalculateStat(unit, stat, self)
    if stat == "mhandattack" then
        return { flat = 3 }
    end
end

return passive
