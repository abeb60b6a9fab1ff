using MoonSharp.Interpreter;

/// <summary>
/// A loaded scripted asset: its JSON card, the script its Lua file ran in and the table that file
/// returned. Hooks are looked up by name in the table and called in the script.
/// </summary>
public class BaseHeader<T> where T : BaseJson
{
    public T Json { get; }
    public Script Script { get; }
    public Table Table { get; }

    public string Id => Json.id;

    public BaseHeader(T json, Script script, Table table)
    {
        Json = json;
        Script = script;
        Table = table;
    }

    /// <summary>The table's entry of that name, or null when the table has none.</summary>
    protected DynValue Entry(string name)
    {
        DynValue value = Table.Get(name);
        return value.IsNil() ? null : value;
    }
}
