-- Minion: a summoned enemy; the battle gives no rewards for it. The status itself does nothing.
return {}
