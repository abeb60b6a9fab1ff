/*
 * Player world actor. It supplies its own command menu anchor, toggles a turn shadow, refreshes
 * the sprite for the current job, and plays its idle pose through a coroutine that waits for
 * BattleUnitPose to resolve the animation name. Each new request cancels any pending one.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// World representation of a player during combat.
/// </summary>
public class BattlePlayerActor : BattleActor
{
    [SerializeField]
    public Transform commandMenuAnchor;

    [SerializeField]
    public GameObject turnShadow;

    private Coroutine _playAnimCoroutine;

    public override Transform GetAnchor(BattleAnchor anchor)
    {
        if (anchor == BattleAnchor.CommandMenu)
        {
            return commandMenuAnchor;
        }

        return base.GetAnchor(anchor);
    }

    public override void PlayIdlePose()
    {
        PlayAnimationIShouldBe();
    }

    public override void SetTurnMarker(bool on)
    {
        if (turnShadow != null)
        {
            turnShadow.SetActive(on);
        }
    }

    public override void RefreshAppearance()
    {
        if (unit is BattlePlayer playerUnit)
        {
            RefreshSpriteForJob(playerUnit.partyMember.currentJob.jobId);
        }
    }

    public string WhatAnimationShouldIBe()
    {
        return BattleUnitPose.FromState(unit);
    }

    public void PlayAnimationIShouldBe()
    {
        // Coroutines cannot start on an inactive object, so the request is dropped rather than
        // queued.
        if (!isActiveAndEnabled || gameObject == null || !gameObject.activeInHierarchy)
        {
            return;
        }

        if (_playAnimCoroutine != null)
        {
            // Only the latest request plays; a pending resolution is cancelled.
            StopCoroutine(_playAnimCoroutine);
        }

        _playAnimCoroutine = StartCoroutine(PlayAnimationRoutine());
    }

    private void OnDisable()
    {
        if (_playAnimCoroutine != null)
        {
            StopCoroutine(_playAnimCoroutine);
            _playAnimCoroutine = null;
        }
    }

    private IEnumerator PlayAnimationRoutine()
    {
        string anim = null;
        // Resolve may take several frames; its callback stores the pose name.
        yield return BattleUnitPose.Resolve(unit, r => anim = r);

        PlayAnimation(anim, 1f);
        // Cleared so a later call does not try to stop a finished coroutine.
        _playAnimCoroutine = null;
    }
}
