-- Sharpened: the next hit the holder lands is critical; landing it spends the status.
local sharpened = {}

function sharpened.onBattleApply(status, target, applier)
    status:registerHook("onHit")
end

function sharpened.onCalculateStat(unit, stat, status)
    if stat == "critchance" then
        return { flat = 100 }
    end
end

function sharpened.onHit(status, unit, target, damage, isCrit, action)
    status:remove()
end

return sharpened
