-- Soldier: attacks a random hero.
local enemy = {}

function enemy.onTurn(behavior)
    local self = behavior:getSelf()
    behavior:StartChargingAction(self, "attack", { behavior:GetRandomEnemyOf(self) })
end

return enemy
