-- Butterfly: attacks, and on every third turn scatters sleep dust over a hero.
local enemy = {}

function enemy.onTurn(behavior)
    local self = behavior:getSelf()
    local turn = (self:GetUnitBattleVar("turn") or 0) + 1
    self:SetUnitBattleVar("turn", turn)
    local action = turn % 3 == 0 and "sleep_dust" or "attack"
    behavior:StartChargingAction(self, action, { behavior:GetRandomEnemyOf(self) })
end

return enemy
