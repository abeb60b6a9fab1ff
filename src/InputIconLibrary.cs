using System.IO;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Button prompt art: Sprites/Icons/Input/&lt;style&gt;/&lt;name&gt;.png under StreamingAssets, where the
/// style is "keyboard", a controller family or "ui". A sprite is named "style/name", e.g.
/// "keyboard/j"; a missing file gives null once and is not looked for again.
/// </summary>
public static class InputIconLibrary
{
    /// <summary>The controller family whose glyphs the pad prompts use.</summary>
    public static string ControllerStyle { get; set; } = "xbox";

    /// <summary>The glyph of a key or pad button; a key's file is its KeyCode name in lower case.</summary>
    public static Sprite GetIcon(string style, KeyCode key) => GetIcon(style, key.ToString().ToLowerInvariant());

    public static Sprite GetIcon(string style, string name)
    {
        Sprite sprite = ItemIconLibrary.Load(Path.Combine("Input", style), name);
        if (sprite != null) sprite.name = (style + "/" + name).ToLowerInvariant();
        return sprite;
    }

    /// <summary>
    /// Shows on <paramref name="image"/> the prompt of the input bound to the action on the device
    /// in use: the controller button on a pad, else the first bound key. Hidden when there is none.
    /// </summary>
    public static void Apply(Image image, KeyBindingManager.GameAction action)
    {
        if (image == null) return;
        Sprite sprite = null;
        var bindings = KeyBindingManager.Instance;
        if (bindings != null)
        {
            bool pad = CursorModeService.UsingController;
            KeyCode key = pad ? bindings.GetKey(action, 2) : bindings.GetKey(action, 0);
            if (!pad && key == KeyCode.None) key = bindings.GetKey(action, 1);
            if (key != KeyCode.None) sprite = GetIcon(pad ? ControllerStyle : "keyboard", key);
        }
        image.sprite = sprite;
        image.enabled = sprite != null;
    }
}
