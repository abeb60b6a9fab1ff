using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Owns every pointing finger of the battle HUD: fingers on units (target aim, enemy intent), on
/// screen UI (commands, stat rows) and the one world finger that follows the target cursor.
/// </summary>
public class BattleFingersManager : MonoBehaviour
{
    public static BattleFingersManager Instance { get; private set; }

    /// <summary>Fingers showing what an enemy is about to hit.</summary>
    public static Color EnemyIntentColor => new Color(1f, 0.38f, 0.32f, 1f);

    private readonly List<BattleFinger> fingers = new List<BattleFinger>();
    private BattleFinger worldFinger;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Points a finger at the target (or at <paramref name="anchor"/> when given, which it then
    /// follows). An action's finger takes the action's bar colour unless a colour is given.
    /// </summary>
    public BattleFinger ShowFinger(Transform target, RectTransform anchor = null, bool twoHands = false,
        bool pointerSide = false, ActionInstance action = null, bool placeOnLeft = false, string label = "",
        Color? color = null)
    {
        if (target == null) return null;
        Color tint = color ?? ActionColor(action);
        var go = new GameObject("BattleFinger", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        var finger = go.AddComponent<BattleFinger>();
        finger.Show(anchor != null ? anchor : target, twoHands, pointerSide, placeOnLeft, label, tint);
        fingers.Add(finger);
        return finger;
    }

    private static Color ActionColor(ActionInstance action)
    {
        var colors = MasterSettings.Instance?.colorSettings;
        if (action?.Source == null || colors == null) return Color.white;
        return action.Type == ActionType.Spell ? colors.spellBarColor : colors.combatArtBarColor;
    }

    /// <summary>Moves the target cursor's finger to a world position, showing it if needed.</summary>
    public void UpdateWorldFinger(Vector3 position)
    {
        if (worldFinger == null)
        {
            worldFinger = ShowFinger(transform);
            worldFinger.SetFollowAnchor(false);
        }
        worldFinger.transform.position = position;
    }

    public void RemoveFinger(BattleFinger finger)
    {
        if (finger == null) return;
        fingers.Remove(finger);
        if (finger == worldFinger) worldFinger = null;
        Destroy(finger.gameObject);
    }

    public void ClearAllFingers()
    {
        foreach (var finger in fingers.ToList()) RemoveFinger(finger);
        fingers.Clear();
    }

    /// <summary>Removes the fingers on screen UI, leaving those on units.</summary>
    public void ClearScreenFingers()
    {
        foreach (var finger in fingers.Where(f => f != null && f != worldFinger && f.OnScreenUi).ToList())
            RemoveFinger(finger);
    }
}
