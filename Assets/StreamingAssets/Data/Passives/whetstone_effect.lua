-- Whetstone (key item): every party member starts each battle Sharpened.
local whetstone = {}

function whetstone.onApply(passive)
    passive:registerHook("onBattleStart")
end

function whetstone.onBattleStart(passive, unit)
    passive:applyStatus("sharpened", unit, unit)
end

return whetstone
