-- The battle's stock sounds, by event: what plays when an action names no sound of its own.
return {
    charge = "battle/charge",
    death = "battle/death",
    crit = "battle/crit",
    heal = "battle/heal",
}
