using MoonSharp.Interpreter;

/// <summary>
/// Read-only Lua view of a piece of gear, e.g. the main-hand weapon a skill checks before it acts.
/// </summary>
[MoonSharpUserData]
public class EquipmentLua
{
    private readonly EquipmentJson equipment;

    public EquipmentLua(EquipmentJson equipment)
    {
        this.equipment = equipment;
    }
}
