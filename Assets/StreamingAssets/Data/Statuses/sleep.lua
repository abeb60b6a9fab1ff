-- Sleep: falling asleep breaks the holder's charge, and the holder loses its turns until it wears
-- off or the holder is hit.
local sleep = { duration = 2 }

function sleep.onBattleApply(status, target, applier)
    status:registerHook("onShouldSkipInput")
    status:registerHook("onHitTaken")
    coroutine.yield(status:interrupt(applier, { target }, {}))
end

function sleep.onShouldSkipInput(status, unit)
    return true
end

function sleep.onHitTaken(status, unit, attacker, damage, isCrit, source, action)
    status:remove()
end

return sleep
