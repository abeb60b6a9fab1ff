using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A full-screen flash over everything (crits, big heals) that fades out on its own.
/// </summary>
public class ScreenFlashManager : MonoBehaviour
{
    private const float DefaultDuration = 0.25f;
    private const float PeakAlpha = 0.6f;

    public static ScreenFlashManager Instance { get; private set; }

    private Image flash;
    private Color color;
    private float duration, left;

    private void Awake()
    {
        Instance = this;
        var canvas = CodeUIBuilder.CreateCanvas(transform, "ScreenFlashCanvas", 900);
        flash = CodeUIBuilder.CreatePanel(canvas.transform, "Flash", Color.clear);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Flashes the colour and fades it over the duration; a negative duration uses the default.</summary>
    public void Flash(Color color, float duration)
    {
        this.color = color;
        this.duration = duration < 0f ? DefaultDuration : Mathf.Max(duration, 0.01f);
        left = this.duration;
        Apply();
    }

    private void Update()
    {
        if (left <= 0f) return;
        left -= Time.unscaledDeltaTime;
        Apply();
    }

    private void Apply()
    {
        float alpha = PeakAlpha * Mathf.Clamp01(left / duration);
        flash.color = new Color(color.r, color.g, color.b, alpha);
    }
}
