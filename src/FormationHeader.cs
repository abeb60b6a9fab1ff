using MoonSharp.Interpreter;

/// <summary>
/// A loaded formation. The Lua file is optional; without it the table is empty.
/// </summary>
public class FormationHeader : BaseHeader<FormationJson>
{
    public FormationHeader(FormationJson json, Script script, Table table) : base(json, script, table)
    {
    }

    /// <summary>The table's onBattleStart hook, run when a battle against this formation begins.</summary>
    public DynValue OnBattleStart => Entry("onBattleStart");
}
