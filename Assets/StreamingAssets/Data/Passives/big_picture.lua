-- Big Picture: a spell that targets one ally can be switched to target every ally.
local passive = {}

function passive.onApply(passive)
    passive:registerHook("modifyTargeting")
end

function passive.modifyTargeting(passive, unit, action)
    if action:getType() == "spell" and action:getTargeting() == "Ally" then
        action:setTargeting("OptionalAlly")
    end
end

return passive
