-- Hallway: a plain room with no scripted behaviour.
return {}
