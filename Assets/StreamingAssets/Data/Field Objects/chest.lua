-- Chest: a field object without hooks of its own.
return {}
