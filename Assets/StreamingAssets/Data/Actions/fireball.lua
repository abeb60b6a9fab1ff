-- Fireball: a charged spell dealing one and a half times the caster's magic as magic damage.
local fireball = {
    cost = 4,
    costType = "mp",
    sounds = { cast = "battle/fireball", hit = "battle/fire_hit" },
}

function fireball.getChargeTime(action)
    return 50
end

function fireball.onExecute(action)
    local caster = action:getCaster()
    coroutine.yield(action:hitAttempt(caster:getFinalStat("magicattack") * 1.5, { magic = true }, caster, action:getChosenTargets()))
end

return fireball
