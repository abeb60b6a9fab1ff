using MoonSharp.Interpreter;

/// <summary>
/// Lua view of an object placed in a field room, handed to its room hooks and to movement scripts.
/// </summary>
[MoonSharpUserData]
public class RoomObjectLua
{
    public readonly RoomObjectInstance instance;

    public RoomObjectLua(RoomObjectInstance instance)
    {
        this.instance = instance;
    }

    public int getX() => instance.x;

    public int getY() => instance.y;
}
