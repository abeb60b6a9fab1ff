using UnityEngine;

/// <summary>
/// Shows and hides a panel by easing its scale between zero and its shown scale, so menus pop in
/// and out instead of blinking. While hidden, a managed CanvasGroup also stops taking input.
/// </summary>
public class SmoothScaler : MonoBehaviour
{
    [SerializeField] private float duration = 0.15f;

    /// <summary>When set, the panel eases in by itself once it starts.</summary>
    public bool ShowOnAwake;
    /// <summary>When set, Show and Hide also switch the CanvasGroup's input and alpha.</summary>
    public bool ManageCanvasGroup = true;
    /// <summary>When set, a finished Hide also switches the object off, for panels whose owners
    /// read "shown" as the object being active.</summary>
    public bool DeactivateWhenHidden;

    public Vector3 ShownScale { get; private set; } = Vector3.one;
    public bool IsAnimating { get; private set; }

    private Vector3 targetScale;
    private Vector3 startScale;
    private float elapsed;

    private void Start()
    {
        if (ShowOnAwake) Show();
    }

    public void SetShownScale(float scale)
    {
        ShownScale = new Vector3(scale, scale, 1f);
        if (targetScale != Vector3.zero) targetScale = ShownScale;
    }

    public void Show()
    {
        gameObject.SetActive(true);
        SetCanvasGroup(true);
        AnimateTo(ShownScale);
    }

    public void Hide()
    {
        SetCanvasGroup(false);
        AnimateTo(Vector3.zero);
    }

    /// <summary>Stops any easing and snaps to where the last Show or Hide was heading.</summary>
    public void ResetScale()
    {
        IsAnimating = false;
        transform.localScale = targetScale;
    }

    private void AnimateTo(Vector3 scale)
    {
        startScale = transform.localScale;
        targetScale = scale;
        elapsed = 0f;
        IsAnimating = startScale != scale;
    }

    private void Update()
    {
        if (!IsAnimating) return;
        // Unscaled, so menus still open while the game is paused.
        elapsed += Time.unscaledDeltaTime;
        float t = duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;
        transform.localScale = Vector3.Lerp(startScale, targetScale, t);
        if (t >= 1f) IsAnimating = false;
        if (t >= 1f && DeactivateWhenHidden && targetScale == Vector3.zero) gameObject.SetActive(false);
    }

    private void SetCanvasGroup(bool shown)
    {
        if (!ManageCanvasGroup || !TryGetComponent(out CanvasGroup group)) return;
        group.interactable = shown;
        group.blocksRaycasts = shown;
        group.alpha = shown ? 1f : 0f;
    }
}
