-- Gilgamesh (boss): opens with a Flame Blade and repeats it every third turn after; cleaves the
-- party every third turn, and otherwise attacks a random hero.
local enemy = {}

function enemy.onTurn(behavior)
    local self = behavior:getSelf()
    local turn = (self:GetUnitBattleVar("turn") or 0) + 1
    self:SetUnitBattleVar("turn", turn)
    if turn % 3 == 0 then
        behavior:StartChargingAction(self, "cleave", behavior:GetLivingEnemiesOf(self))
    elseif turn % 3 == 1 then
        behavior:StartChargingAction(self, "flame_blade", { behavior:GetRandomEnemyOf(self) })
    else
        behavior:StartChargingAction(self, "attack", { behavior:GetRandomEnemyOf(self) })
    end
end

return enemy
