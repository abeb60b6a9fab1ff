/*
 * Shows one message in the info box, chosen by priority: the newest entry on the override stack,
 * then the hover message, then the locked message. Every setter and clearer stores its value and
 * calls UpdateDisplay, which either activates the box and shows the text (cancelling any pending
 * hide), schedules a delayed shrink, or hides at once when ClearOverrideMessage asks for it. Awake
 * publishes the static Instance and starts hidden. HideInstant also wipes all three message
 * sources, so callers must set their messages again afterwards.
 */
using System.Collections;
using UnityEngine;
using TMPro;
using System.Collections.Generic;

public class InfoBoxController : MonoBehaviour
{
    public static InfoBoxController Instance { get; private set; }

    [SerializeField] private AdvancedTextDisplayer textDisplayer;

    private SmoothScaler scaler;
    
    [SerializeField] private float shrinkDelay = 0.25f;
    private Coroutine hideRoutine;

    private string lockedMessage;
    private string hoverMessage;
    /// <summary>
    /// Overrides nest: each Set pushes and each Clear pops the top entry, whichever caller pushed
    /// it.
    /// </summary>
    private readonly Stack<string> overrideMessages = new Stack<string>();
    private bool forceInstantHide;

    private void Awake()
    {
        Instance = this;
        scaler = GetComponent<SmoothScaler>();
        
        HideInstant();
    }

    public void SetHoverMessage(string text)
    {
        hoverMessage = text;
        UpdateDisplay();
    }

    public void ClearHoverMessage()
    {
        hoverMessage = null;
        UpdateDisplay();
    }

    public void SetLockedMessage(string text)
    {
        lockedMessage = text;
        UpdateDisplay();
    }

    public void ClearLockedMessage()
    {
        lockedMessage = null;
        UpdateDisplay();
    }

    /// <summary>
    /// Null or empty text is not pushed, but the display is still refreshed.
    /// </summary>
    public void SetOverrideMessage(string text)
    {
        if (!string.IsNullOrEmpty(text))
            overrideMessages.Push(text);
        UpdateDisplay();
    }

    public void ClearOverrideMessage(bool instantHide = false)
    {
        if (overrideMessages.Count > 0)
            overrideMessages.Pop();
        // The flag only applies to this single UpdateDisplay call and is reset at once, so later
        // hides go back to the delayed shrink.
        forceInstantHide = instantHide;
        UpdateDisplay();
        forceInstantHide = false;
    }

    private void UpdateDisplay()
    {
        // Example: with overrides "A" then "B" and hover "H", "B" shows; one Pop shows "A",
        // another shows "H". An empty hover string is not null, so it wins over the locked message
        // and hides the box.
        string message =
            overrideMessages.Count > 0 ? overrideMessages.Peek() :
            hoverMessage ?? lockedMessage;

        if (!string.IsNullOrEmpty(message))
        {
            // A message that arrives during the shrinkDelay cancels the pending shrink so the box
            // stays up.
            if (hideRoutine != null)
            {
                StopCoroutine(hideRoutine);
                hideRoutine = null;
            }

            gameObject.SetActive(true);
            scaler.Show();
            textDisplayer.DisplayText(message);
        }
        else if (forceInstantHide)
        {
            HideInstant();
        }
        else
        {
            HideInfo();
        }
    }

    public void HideInfo()
    {
        // A coroutine can't run on an inactive object, and an inactive box is already hidden.
        if (!gameObject.activeInHierarchy)
            return;

        if (hideRoutine != null)
            StopCoroutine(hideRoutine);

        hideRoutine = StartCoroutine(HideAfterDelay());
    }

    private IEnumerator HideAfterDelay()
    {
        // Realtime wait, so the delay still ends while timeScale is zero.
        yield return new WaitForSecondsRealtime(shrinkDelay);
        scaler.Hide();
        hideRoutine = null;
    }
    
    public void HideInstant()
    {
        if (hideRoutine != null)
        {
            StopCoroutine(hideRoutine);
            hideRoutine = null;
        }
        
        // Zero scale and no raycasts leave nothing visible or clickable even before deactivation.
        transform.localScale = Vector3.zero;
        if (TryGetComponent(out CanvasGroup canvasGroup))
        {
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }
        gameObject.SetActive(false);

        // Cleared so the next UpdateDisplay can't bring back stale text.
        lockedMessage = null;
        hoverMessage = null;
        overrideMessages.Clear();
    }
}
