-- Coiled Spring (key item): at the start of each battle the slowest living party member (the
-- first of them on a tie) becomes Coiled. Every member hears the start, so a battle variable
-- makes sure only one is picked.
local spring = {}

function spring.onApply(passive)
    passive:registerHook("onBattleStart")
end

function spring.onBattleStart(passive, unit)
    if passive:GetBattleVar("coiled_spring") == true then return end
    local slowest = nil
    for _, member in ipairs(passive:GetLivingBattlePlayers()) do
        if slowest == nil or member:getFinalStat("feet") < slowest:getFinalStat("feet") then
            slowest = member
        end
    end
    if slowest ~= nil and slowest:isSameUnit(unit) then
        passive:SetBattleVar("coiled_spring", true)
        passive:applyStatus("coiled", unit, unit)
    end
end

return spring
