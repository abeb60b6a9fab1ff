/*
 * Shows one recruit offer in a RecruitSlayMenu and reports the player's choice through an optional
 * yes/no callback. Awake finds the menu, either the serialized one or the first child including
 * inactive ones, stops its SmoothScaler from showing by itself, and subscribes to the recruit and
 * exit buttons. ShowRecruit fills a private preview member from the given recruit with CopyTo,
 * rebuilds its stats, activates and shows the menu, and stores the callback. Accepting passes true
 * to that callback and exiting passes false; either one also hides the menu. The static Instance
 * points at whichever controller ran Awake most recently.
 */
using System;
using UnityEngine;

public class RecruitSlayMenuController : MonoBehaviour
{
    [SerializeField]
    private RecruitSlayMenu recruitMenu;

    private SmoothScaler scaler;
    private PartyMember previewMember;
    private bool isShowing;
    private Action<bool> pendingDecision;

    public bool IsShowing => isShowing;
    public RecruitSlayMenu Menu => recruitMenu;
    /// <summary>The offer controller that woke last, which the field menu key closes first.</summary>
    public static RecruitSlayMenuController Instance { get; private set; }

    private void Awake()
    {
        // Each Awake overwrites Instance, so when a second controller is added at runtime it takes
        // over. OnDestroy clears Instance only if it still points here.
        Instance = this;
        if (recruitMenu == null)
        {
            recruitMenu = GetComponentInChildren<RecruitSlayMenu>(true);
        }

        if (recruitMenu != null)
        {
            scaler = recruitMenu.GetComponent<SmoothScaler>();
            if (scaler != null)
            {
                // The controller decides when the menu appears, so the scaler is told not to show
                // on its own at Awake.
                scaler.ShowOnAwake = false;
                scaler.ManageCanvasGroup = false;
            }

            // The same handler references are removed in OnDestroy, so the menu stops calling into
            // this controller once it is destroyed.
            recruitMenu.RecruitClicked += AcceptRecruit;
            recruitMenu.ExitClicked += HideRecruit;
            return;
        }

        Debug.LogWarning("[RecruitSlayMenuController] RecruitSlayMenu reference not assigned.");
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        if (recruitMenu != null)
        {
            recruitMenu.RecruitClicked -= AcceptRecruit;
            recruitMenu.ExitClicked -= HideRecruit;
        }
    }

    private void Start()
    {
        // If ShowRecruit has already run before Start, isShowing is true and the offer stays open;
        // otherwise the menu starts hidden and inactive.
        if (!isShowing)
        {
            HideRecruitImmediate();
        }
    }

    private void HideRecruitImmediate()
    {
        if (recruitMenu == null)
        {
            return;
        }

        recruitMenu.HideImmediate();
        previewMember = null;
        isShowing = false;
        pendingDecision = null;
        // The scaler is told to hide only while the menu is active in the hierarchy, but the
        // object is deactivated either way. This path drops any pending callback without invoking
        // it.
        if (scaler != null && recruitMenu.gameObject.activeInHierarchy)
        {
            scaler.Hide();
        }
        recruitMenu.gameObject.SetActive(false);
    }

    public void ShowRecruit(PartyMember recruit)
    {
        ShowRecruit(recruit, null);
    }

    public void ShowRecruit(PartyMember recruit, Action<bool> onDecision)
    {
        if (recruitMenu == null || recruit == null)
        {
            return;
        }

        // The preview is reused while shown and set to null on hide, so a fresh member is
        // allocated on the first show after each hide. The menu displays this preview, not the
        // caller's object.
        if (previewMember == null)
        {
            previewMember = new PartyMember();
        }

        // Copy relevant fields
        recruit.CopyTo(previewMember);
        
        // Stats are initialized first and derived stats are recalculated after, so derived values
        // are built from the copied base data.
        previewMember.InitializeStats();
        previewMember.RecalculateDerivedStats();

        // A second ShowRecruit replaces an earlier callback without invoking it.
        pendingDecision = onDecision;

        if (!recruitMenu.gameObject.activeSelf)
        {
            recruitMenu.gameObject.SetActive(true);
        }

        recruitMenu.ShowRecruit(previewMember);

        if (scaler != null)
        {
            scaler.Show();
        }
        
        isShowing = true;
    }

    private void HideRecruitInternal()
    {
        if (recruitMenu == null)
        {
            return;
        }
        recruitMenu.Hide();
        if (scaler != null)
        {
            scaler.Hide();
        }
        previewMember = null;
        isShowing = false;
    }

    private void ResolveDecision(bool accepted)
    {
        if (!isShowing)
        {
            return;
        }

        // The callback is taken and cleared before hiding and invoking. A re-entrant accept or
        // exit then finds isShowing false and does nothing, so each show fires its callback at
        // most once.
        var callback = pendingDecision;
        pendingDecision = null;
        HideRecruitInternal();
        callback?.Invoke(accepted);
    }

    public void HideRecruit()
    {
        // Closing counts as refusing, so the callback receives false. Nothing happens when no
        // offer is showing.
        if (!isShowing || recruitMenu == null)
        {
            return;
        }

        var callback = pendingDecision;
        pendingDecision = null;

        HideRecruitInternal();
        callback?.Invoke(false);
    }

    public void AcceptRecruit()
    {
        ResolveDecision(true);
    }
}
