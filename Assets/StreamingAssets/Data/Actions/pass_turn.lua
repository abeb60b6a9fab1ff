-- Pass: the turn is spent and nothing happens; its cast sound is silenced.
local pass = { sounds = { cast = false } }

function pass.onExecute(action)
end

return pass
