-- Storm Eagle (elite): cleaves the party every other turn, else attacks the weakest hero.
local enemy = {}

function enemy.onTurn(behavior)
    local self = behavior:getSelf()
    local turn = (self:GetUnitBattleVar("turn") or 0) + 1
    self:SetUnitBattleVar("turn", turn)
    if turn % 2 == 0 then
        behavior:StartChargingAction(self, "cleave", behavior:GetLivingEnemiesOf(self))
    else
        behavior:StartChargingAction(self, "attack", { behavior:GetLowestHPPlayer() })
    end
end

return enemy
