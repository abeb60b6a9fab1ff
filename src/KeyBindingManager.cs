using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Owns what each game action is bound to: two keyboard keys and one controller button per action
/// (the Key, Alt Key and Controller cells of <see cref="ControlsPage"/>). Every screen asks it
/// whether an action was pressed or is held instead of reading keys itself, so a rebind reaches the
/// whole game at once. Code (the test harness) can also press actions through the injected keys,
/// which read exactly like a real key going down. Rebinds persist in the profile folder.
/// </summary>
public class KeyBindingManager : MonoBehaviour
{
    public enum GameAction
    {
        Confirm,
        Cancel,
        NavigateUp,
        NavigateDown,
        NavigateLeft,
        NavigateRight,
        FieldMenu,
        OpenCombatLog,
        ToggleBattleSpeed,
        ToggleMultiTarget,
        ToggleTickDisplay,
        ToggleStatusLock,
        ToggleKeyItemBarLock,
        ToggleFormation,
    }

    /// <summary>Slots per action: 0 key, 1 alt key, 2 controller button.</summary>
    public const int SlotCount = 3;

    const string FileName = "bindings.json";

    /// <summary>The shipped layout; <see cref="ResetToDefaults"/> and <see cref="HasRebinds"/>
    /// compare against it.</summary>
    static readonly Dictionary<GameAction, KeyCode[]> Defaults = new Dictionary<GameAction, KeyCode[]>
    {
        { GameAction.Confirm, new[] { KeyCode.Return, KeyCode.Z, KeyCode.JoystickButton0 } },
        { GameAction.Cancel, new[] { KeyCode.Escape, KeyCode.X, KeyCode.JoystickButton1 } },
        { GameAction.NavigateUp, new[] { KeyCode.UpArrow, KeyCode.W, KeyCode.None } },
        { GameAction.NavigateDown, new[] { KeyCode.DownArrow, KeyCode.S, KeyCode.None } },
        { GameAction.NavigateLeft, new[] { KeyCode.LeftArrow, KeyCode.A, KeyCode.None } },
        { GameAction.NavigateRight, new[] { KeyCode.RightArrow, KeyCode.D, KeyCode.None } },
        { GameAction.FieldMenu, new[] { KeyCode.Tab, KeyCode.None, KeyCode.JoystickButton7 } },
        { GameAction.OpenCombatLog, new[] { KeyCode.J, KeyCode.None, KeyCode.JoystickButton3 } },
        { GameAction.ToggleBattleSpeed, new[] { KeyCode.F, KeyCode.None, KeyCode.JoystickButton2 } },
        { GameAction.ToggleMultiTarget, new[] { KeyCode.E, KeyCode.None, KeyCode.JoystickButton4 } },
        { GameAction.ToggleTickDisplay, new[] { KeyCode.T, KeyCode.None, KeyCode.JoystickButton6 } },
        { GameAction.ToggleStatusLock, new[] { KeyCode.C, KeyCode.None, KeyCode.JoystickButton5 } },
        { GameAction.ToggleKeyItemBarLock, new[] { KeyCode.R, KeyCode.None, KeyCode.JoystickButton8 } },
        { GameAction.ToggleFormation, new[] { KeyCode.V, KeyCode.None, KeyCode.JoystickButton9 } },
    };

    public static KeyBindingManager Instance { get; private set; }

    /// <summary>Open key captures (see <see cref="BeginCapture"/>); while any is open no action
    /// reads as pressed or held, so the key being captured cannot also act.</summary>
    static int captureDepth;

    readonly Dictionary<GameAction, KeyCode[]> bindings = new Dictionary<GameAction, KeyCode[]>();

    /// <summary>Actions held down by code, and the frame each press was made on: the press reads
    /// as new on the frame after, exactly once, like a key going down between frames.</summary>
    readonly HashSet<GameAction> injectedHeld = new HashSet<GameAction>();
    readonly Dictionary<GameAction, int> injectedPressFrame = new Dictionary<GameAction, int>();
    /// <summary>The frame whose presses were used up (see <see cref="ConsumePresses"/>).</summary>
    int consumedFrame = -1;

    static string FilePath => Path.Combine(ProfileService.Folder, FileName);

    void Awake()
    {
        // As with the other persistent managers, only the first instance stays.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }
        Instance = this;
        LoadBindings();
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Starts a key capture: every action reads as up until the matching
    /// <see cref="EndCapture"/>.</summary>
    public static void BeginCapture() => captureDepth++;

    public static void EndCapture() => captureDepth = Mathf.Max(0, captureDepth - 1);

    /// <summary>True while any slot differs from the shipped layout.</summary>
    public bool HasRebinds => bindings.Any(b => !b.Value.SequenceEqual(Defaults[b.Key]));

    public KeyCode GetKey(GameAction action, int slot) => bindings[action][slot];

    public List<KeyCode> GetKeys(GameAction action) => new List<KeyCode>(bindings[action]);

    /// <summary>Binds one slot. Checks on what may be bound (an action keeping a key) are the
    /// caller's, as the controls page makes them.</summary>
    public void SetKey(GameAction action, int slot, KeyCode key)
    {
        bindings[action][slot] = key;
        SaveBindings();
    }

    public void ResetToDefaults()
    {
        foreach (var pair in Defaults) bindings[pair.Key] = (KeyCode[])pair.Value.Clone();
        SaveBindings();
    }

    /// <summary>True on the one frame the action goes down, by a bound key or by code.</summary>
    public bool IsPressed(GameAction action)
    {
        if (captureDepth > 0 || consumedFrame == Time.frameCount) return false;
        if (injectedPressFrame.TryGetValue(action, out int frame) && Time.frameCount == frame + 1) return true;
        foreach (KeyCode key in bindings[action])
            if (key != KeyCode.None && Input.GetKeyDown(key)) return true;
        return false;
    }

    /// <summary>True for as long as a bound key or code holds the action down.</summary>
    public bool IsHeld(GameAction action)
    {
        if (captureDepth > 0) return false;
        if (injectedHeld.Contains(action)) return true;
        foreach (KeyCode key in bindings[action])
            if (key != KeyCode.None && Input.GetKey(key)) return true;
        return false;
    }

    /// <summary>Uses up this frame's presses: for the rest of the frame no action reads as pressed,
    /// so the key that closed a screen does nothing more underneath.</summary>
    public void ConsumePresses() => consumedFrame = Time.frameCount;

    public bool IsInjectedHeld(GameAction action) => injectedHeld.Contains(action);

    /// <summary>Puts the action down by code: pressed on the next frame, held until
    /// <see cref="InjectRelease"/>.</summary>
    public void InjectPress(GameAction action)
    {
        injectedHeld.Add(action);
        injectedPressFrame[action] = Time.frameCount;
    }

    public void InjectRelease(GameAction action) => injectedHeld.Remove(action);

    void LoadBindings()
    {
        ResetBindingsInMemory();
        if (!File.Exists(FilePath)) return;
        try
        {
            var saved = JsonConvert.DeserializeObject<Dictionary<GameAction, KeyCode[]>>(File.ReadAllText(FilePath));
            // Only complete entries for known actions are taken; anything else keeps its default.
            foreach (var pair in saved ?? new Dictionary<GameAction, KeyCode[]>())
                if (Defaults.ContainsKey(pair.Key) && pair.Value != null && pair.Value.Length == SlotCount)
                    bindings[pair.Key] = pair.Value;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[KeyBindingManager] Could not read {FilePath}: {e.Message}");
        }
    }

    void ResetBindingsInMemory()
    {
        foreach (var pair in Defaults) bindings[pair.Key] = (KeyCode[])pair.Value.Clone();
    }

    void SaveBindings()
    {
        Directory.CreateDirectory(ProfileService.Folder);
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(bindings, Formatting.Indented));
    }
}
