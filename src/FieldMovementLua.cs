/*
 * Lets C# ask a movement definition's Lua GetNextCell function where a room object should move
 * next. It passes this wrapper as the first argument, so the script can call IsCellWalkable back
 * through it.
 */
using System.Collections.Generic;
using MoonSharp.Interpreter;

[MoonSharpUserData]
public class FieldMovementLua
{
    private readonly MovementHeader header;

    public FieldMovementLua(MovementHeader def)
    {
        header = def;
    }

    public (int x, int y) InvokeGetNextCell(RoomObjectInstance obj, int px, int py)
    {
        var objWrapper = new RoomObjectLua(obj);
        var getNextCell = header.Table.Get("GetNextCell");
        var res = header.Script.Call(getNextCell, new DynValue[] {
            DynValue.FromObject(header.Script, this),
            DynValue.FromObject(header.Script, objWrapper),
            DynValue.NewNumber(px),
            DynValue.NewNumber(py)
        });

        // The script must return at least two numbers. Each one is truncated toward zero, so 2.7
        // becomes 2.
        int x = (int)res.Tuple[0].Number;
        int y = (int)res.Tuple[1].Number;

        return (x, y);
    }

    public bool IsCellWalkable(int x, int y, RoomObjectLua ignore = null)
    {
        HashSet<RoomObjectInstance> ignored = null;
        bool ignoreIsFormation = false;
        if (ignore != null)
        {
            // Leaves the given object out of the blocking check and passes along its formation
            // flag.
            ignored = new() { ignore.instance };
            ignoreIsFormation = ignore.instance.isFormation;
        }

        return FloorController.Instance.IsCellWalkable(x, y, ignored, ignoreIsFormation);
    }
}
