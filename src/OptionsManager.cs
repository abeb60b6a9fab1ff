using System.Reflection;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// Sets options by name, as the config menus and debug commands do: a snake_case name such as
/// "stage_placeholder" or "instant_enemy_turns" names a field of this manager or of the
/// gameplay options, and the value is written there, where the game reads it. Every option set
/// is also kept as a field of a Lua table (<see cref="GetField"/>) and in the profile, so it
/// carries across runs and sessions.
/// </summary>
public class OptionsManager : MonoBehaviour
{
    public static OptionsManager Instance { get; private set; }

    /// <summary>Battles draw on the placeholder 3D stage instead of the sprite stage.</summary>
    public bool stagePlaceholder;
    /// <summary>The Photon switch of the config menu (<see cref="PhotonConfigMenu"/>).</summary>
    public bool photon;

    readonly Table fields = new Table(null);

    void Awake()
    {
        // As with the other persistent managers, only the first instance stays.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }
        Instance = this;
        foreach (var pair in ProfileService.Data.options) Apply(pair.Key, pair.Value);
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>An option's value as Lua sees it (camelCase name), nil when never set.</summary>
    public DynValue GetField(string name) => fields.Get(name);

    /// <summary>Sets an option and remembers it in the profile; false for a name no option has.</summary>
    public bool SetOption(string name, string value)
    {
        if (!Apply(name, value)) return false;
        ProfileService.Data.options[name] = value;
        ProfileService.MarkDirty();
        ProfileService.FlushIfDirty();
        return true;
    }

    bool Apply(string name, string value)
    {
        string field = CamelCase(name);
        object target = this;
        FieldInfo info = GetType().GetField(field);
        if (info == null && MasterSettings.Instance != null)
        {
            target = MasterSettings.Instance.gameplayOptions;
            info = typeof(GameplayOptions).GetField(field);
        }
        if (info == null) return false;

        object parsed = System.Convert.ChangeType(value, info.FieldType, System.Globalization.CultureInfo.InvariantCulture);
        info.SetValue(target, parsed);
        fields[field] = DynValue.FromObject(null, parsed);
        return true;
    }

    static string CamelCase(string name)
    {
        string[] parts = name.Split('_');
        for (int i = 1; i < parts.Length; i++)
            if (parts[i].Length > 0) parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
        return string.Concat(parts);
    }
}
