-- Jump: the holder is in the air, out of every attack's reach; it comes down when its Jump
-- lands or is cut short.
local jump = {}

function jump.onBattleApply(status, target, applier)
    status:SetStatusBattleVar("hide_targeting", true)
    status:registerHook("onActionExecuted")
    status:registerHook("onInterrupted")
end

function jump.onActionExecuted(status, unit, action)
    if action:getId() == "jump" then
        status:remove()
    end
end

function jump.onInterrupted(status, unit, interrupter, action)
    status:remove()
end

return jump
