-- Burn: for three turns the holder takes a 10-power physical hit from whoever lit it at the end
-- of each of its turns (so Guard halves it).
local burn = { duration = 3 }

function burn.onBattleApply(status, target, applier)
    status:registerHook("onTurnEnd")
end

function burn.onTurnEnd(status, unit)
    coroutine.yield(status:hitAttempt(10, {}, status:getApplier(), { unit }))
end

return burn
