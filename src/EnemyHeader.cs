using System;
using System.Linq;
using MoonSharp.Interpreter;

/// <summary>
/// A loaded enemy; its behaviour hooks are looked up in the table by name.
/// </summary>
public class EnemyHeader : BaseHeader<EnemyJson>
{
    public EnemyHeader(EnemyJson json, Script script, Table table) : base(json, script, table)
    {
    }

    /// <summary>Tags compare ignoring case, e.g. "minion".</summary>
    public bool HasTag(string tag) => Json.tags.Contains(tag, StringComparer.OrdinalIgnoreCase);
}
