-- Chaser: steps one cell toward the player, along the longer axis first, when that cell is free.
local chaser = {}

function chaser.GetNextCell(movement, obj, px, py)
    local x, y = obj:getX(), obj:getY()
    local dx, dy = px - x, py - y
    local nx, ny = x, y
    if math.abs(dx) >= math.abs(dy) then
        nx = x + (dx > 0 and 1 or (dx < 0 and -1 or 0))
    else
        ny = y + (dy > 0 and 1 or -1)
    end
    if movement:IsCellWalkable(nx, ny, obj) then
        return nx, ny
    end
    return x, y
end

return chaser
