using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A member's card: sprite, name, level and job, and HP and MP bars. Works for any member, so the
/// battle inspector can show enemies on the same card the field menu uses for the party. Builds
/// its own children on first wake.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class FieldMenuBaseMemberEntry : MonoBehaviour
{
    public static readonly Vector2 CardSize = new Vector2(440f, 120f);
    protected static readonly Color CardColor = new Color(0.1f, 0.1f, 0.14f, 0.92f);
    private static readonly Color HpColor = new Color(0.35f, 0.8f, 0.35f, 1f);
    private static readonly Color MpColor = new Color(0.35f, 0.55f, 0.95f, 1f);

    protected BaseMember member;
    protected Image background;
    private Image sprite;
    private TextMeshProUGUI nameText;
    private TextMeshProUGUI infoText;
    private TextMeshProUGUI hpText;
    private TextMeshProUGUI mpText;
    private Image hpFill;
    private Image mpFill;
    private bool battleSprite;

    protected virtual void Awake()
    {
        ((RectTransform)transform).sizeDelta = CardSize;

        background = CodeUIBuilder.CreatePanel(transform, "Background", CardColor);
        sprite = CodeUIBuilder.CreatePanel(transform, "Sprite", Color.white, false);
        sprite.preserveAspect = true;
        CodeUIBuilder.Place(sprite.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(12f, 0f), new Vector2(96f, 96f));

        nameText = Text("Name", 28f, new Vector2(120f, -8f), new Vector2(300f, 34f));
        infoText = Text("Info", 20f, new Vector2(120f, -42f), new Vector2(300f, 26f));
        hpText = Text("HP", 18f, new Vector2(120f, -70f), new Vector2(140f, 22f));
        mpText = Text("MP", 18f, new Vector2(270f, -70f), new Vector2(140f, 22f));
        hpFill = Bar("HPBar", new Vector2(120f, -96f), HpColor);
        mpFill = Bar("MPBar", new Vector2(270f, -96f), MpColor);
    }

    private TextMeshProUGUI Text(string name, float size, Vector2 position, Vector2 box)
    {
        TextMeshProUGUI text = CodeUIBuilder.CreateText(transform, name, "", size, Color.white, TextAlignmentOptions.TopLeft);
        CodeUIBuilder.Place(text.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), position, box);
        return text;
    }

    private Image Bar(string name, Vector2 position, Color color)
    {
        RectTransform bar = CodeUIBuilder.CreateBar((RectTransform)transform, name, new Vector2(140f, 10f),
            new Color(0f, 0f, 0f, 0.6f), color, out Image fill);
        CodeUIBuilder.Place(bar, new Vector2(0f, 1f), new Vector2(0f, 1f), position, new Vector2(140f, 10f));
        return fill;
    }

    public void SetMember(BaseMember value)
    {
        member = value;
        nameText.text = member?.Name ?? "";
        infoText.text = member is PartyMember partyMember
            ? $"Lv {partyMember.Level} {partyMember.currentJob?.GetDisplayName()}"
            : "";
        RefreshSprite();
        RefreshVitals();
    }

    /// <summary>Mirrored or not, and battle art instead of the field walk sprite.</summary>
    public void ConfigureSpritePresentation(bool flipped, bool useBattleSprite)
    {
        battleSprite = useBattleSprite;
        sprite.rectTransform.localScale = new Vector3(flipped ? -1f : 1f, 1f, 1f);
        if (member != null) RefreshSprite();
    }

    public void RefreshVitals()
    {
        if (member == null) return;
        SetHPDisplay(member.GetFinalStat("maxhp"), member.CurrHP);
        SetMPDisplay(member.GetFinalStat("maxmp"), member.CurrMP);
    }

    public void SetHPDisplay(float max, float current) => ShowVital(hpText, hpFill, "HP", max, current);

    public void SetMPDisplay(float max, float current) => ShowVital(mpText, mpFill, "MP", max, current);

    /// <summary>Marks HP as a value a stat point would change, without a point to spend.</summary>
    public void SetHPPassivePreview() => hpText.color = Color.yellow;

    public void SetMPPassivePreview() => mpText.color = Color.yellow;

    private static void ShowVital(TMP_Text text, Image fill, string label, float max, float current)
    {
        text.text = $"{label} {current:0}/{max:0}";
        text.color = Color.white;
        CodeUIBuilder.SetBarFill(fill, max > 0f ? current / max : 0f);
    }

    /// <summary>Shows the member as they look now: their job's sprite, or an enemy's own art.</summary>
    public void RefreshSprite()
    {
        if (member is PartyMember partyMember) ShowSpriteForJob(partyMember.currentJob?.jobId);
        else if (member is EnemyMember enemy) ShowFrame(SpriteSheetLibrary.GetBattleSpritesForEnemy(enemy.EnemyID), true);
    }

    /// <summary>Shows the member as the given job would look, e.g. while a job is previewed.</summary>
    public void ShowSpriteForJob(string jobId)
    {
        if (string.IsNullOrEmpty(jobId))
        {
            ShowFrame(null, battleSprite);
            return;
        }
        ShowFrame(battleSprite ? SpriteSheetLibrary.GetBattleSpritesForJob(jobId) : SpriteSheetLibrary.GetFieldSpritesForJob(jobId), battleSprite);
    }

    /// <summary>The idle pose: the first frame of the idle clip (battle) or of walking down (field).</summary>
    private void ShowFrame(Sprite[] sheet, bool battle)
    {
        Sprite frame = null;
        if (sheet != null && sheet.Length > 0)
        {
            List<SpriteAnimationClip> clips = battle ? SpriteSheetLibrary.GetSharedBattleClips() : SpriteSheetLibrary.GetSharedFieldClips();
            SpriteAnimationClip idle = clips.Find(c => c.name == (battle ? "idle" : "walk_down"));
            int index = idle != null && idle.frames.Count > 0 ? idle.frames[0] : 0;
            frame = index >= 0 && index < sheet.Length ? sheet[index] : sheet[0];
        }
        sprite.sprite = frame;
        sprite.enabled = frame != null;
    }
}
