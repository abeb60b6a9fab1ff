-- Hard Ground (rest stop): the party may change jobs before moving on.
local rest = {}

function rest.run(event)
    local choice = coroutine.yield(event:ChooseOption("A quiet spot out of the wind.", { "Change jobs", "Move on" }))
    if choice == 1 then
        coroutine.yield(event:OpenJobSwitch())
    end
end

return rest
