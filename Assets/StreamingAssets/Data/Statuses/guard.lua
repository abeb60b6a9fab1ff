-- Guard: physical damage taken is halved until the end of the holder's next turn (turns count
-- down at the end of each of the holder's turns, the one it was raised in included).
local guard = { duration = 2 }

function guard.onCalculateStat(unit, stat, status)
    if stat == "incomingphysicaldamagepercent" then
        return { multiplier = 0.5 }
    end
end

return guard
