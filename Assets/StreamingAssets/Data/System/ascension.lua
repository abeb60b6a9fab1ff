-- Battle rules of the ascension layers that act in battle; onBattleStart runs at the start of
-- every battle of a run above Ascension 0.
local rules = {}

-- Hardened Foes (Ascension 1 and up): every enemy starts the battle with Guard.
function rules.onBattleStart(f)
    for _, enemy in ipairs(f:GetAllEnemies()) do
        f:applyStatus("guard", enemy)
    end
end

return rules
