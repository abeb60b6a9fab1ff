-- Stun: the holder loses its turn.
local stun = { duration = 1 }

function stun.onBattleApply(status, target, applier)
    status:registerHook("onShouldSkipInput")
end

function stun.onShouldSkipInput(status, unit)
    return true
end

return stun
