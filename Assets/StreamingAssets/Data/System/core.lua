-- Rules script. The game calls core.<name> by name: stat formulas, hit and crit rolls,
-- crowd-control scaling and levelling. A rule left out falls back to the game's default.
core = {}

-- A party member's derived stats from its base stats (heart, lungs, feet, arms, mind) and level.
-- Stats not listed here start from their definition's default value.
local formulas = {
    maxhp = function(m) return 50 + 5 * m:getBaseStat("heart") + 3 * (m:getLevel() - 1) end,
    maxmp = function(m) return 8 + 2 * m:getBaseStat("lungs") end,
    speed = function(m) return 9 + m:getBaseStat("feet") end,
    combatartchargespeed = function(m) return 9 + m:getBaseStat("feet") end,
    spellchargespeed = function(m) return 9 + m:getBaseStat("mind") end,
    mhandattack = function(m) return 8 + 2 * m:getBaseStat("arms") end,
    magicattack = function(m) return 8 + 2 * m:getBaseStat("mind") end,
}

function core.evaluateStat(member, stat)
    local formula = formulas[stat]
    if formula then return formula(member) end
    return nil
end

-- Nine hits in ten land.
function core.hitCheck(attacker, target)
    return RNG:chanceHit(0.9)
end

function core.checkCrit(caster, target)
    return RNG:chanceCrit(caster:getFinalStat("critchance") / 100)
end

-- Each stun or sleep on the same unit lasts half as long as the one before it.
function core.scaleCrowdControl(member, statusId, turns, resist)
    return math.floor(turns * resist), resist * 0.5
end

-- Total Exp to reach a level: 0, 20, 80, 180, ...
function core.getExpForLevel(member, level)
    return 20 * (level - 1) * (level - 1)
end

-- Total JP to reach a job level: 0, 10, 30, 60, ...
function core.getJpForLevel(member, jobLevel)
    return 5 * (jobLevel - 1) * jobLevel
end

-- Each level brings two stat points to spend.
function core.onLevelUp(member, level)
    member:addUnspentStatPoints(2)
end

-- Heroes have no innate passives: every passive is a learned sigil, a personality or gear.
function core.getInnatePassives(member)
    return {}
end
