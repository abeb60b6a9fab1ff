-- Focus: +3 magic.
local passive = {}

function passive.onCalculateStat(unit, stat, self)
    if stat == "magicattack" then
        return { flat = 3 }
    end
end

return passive
