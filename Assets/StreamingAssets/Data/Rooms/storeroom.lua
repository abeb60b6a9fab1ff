-- Storeroom: a plain room with no scripted behaviour.
return {}
