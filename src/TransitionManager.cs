using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Persistent singleton that runs one screen transition at a time; every public entry point is
/// ignored while InTransition is true.
/// </summary>
public class TransitionManager : MonoBehaviour
{
    public static TransitionManager Instance { get; private set; }

    [SerializeField] private List<MonoBehaviour> effects;

    private bool _inTransition;
    private List<ITransitionEffect> _typed;

    /// <summary>
    /// Most recent battle-entry transition that supports reverse playback.
    /// Null if the last battle entry used a forward-only effect. Overwritten
    /// by every battle entry so a new battle can't inherit a stale effect
    /// reference.
    /// </summary>
    private IReversibleTransitionEffect _lastBattleFx;

    public bool InTransition => _inTransition;

    private void Awake()
    {
        // A duplicate created by reloading the scene destroys itself, so the first instance and
        // its effect list survive.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);

        _typed = new List<ITransitionEffect>();
        foreach (var e in effects)
        {
            // BoxCloseTransition only holds black for room changes, so it is kept out of the
            // random battle pool.
            if (e is ITransitionEffect t && !(e is BoxCloseTransition))
                _typed.Add(t);
        }
    }

    private void Update()
    {
    }

    /// <summary>Starts a battle transition — picks a random battle effect and runs it over the field.</summary>
    public void PlayRandomBattleTransition(string formationId)
    {
        if (_inTransition)
        {
            Debug.LogWarning($"[TransitionManager] Ignoring new transition while another is running");
            return;
        }
        // Set before the coroutine starts so a second call in the same frame is rejected.
        _inTransition = true;
        BattleSceneLoader.BeginPreload();
        StartCoroutine(DoTransition(formationId));
    }

    private IEnumerator DoTransition(string formationId)
    {
        // Close the field menu before the transition starts so it doesn't
        // visually linger underneath the overlay.
        if (FieldMenu.Instance != null)
        {
            FieldMenu.Instance.Close();
        }

        // The upper bound is exclusive, giving an index in 0.._typed.Count-1; an empty pool makes
        // this index fail.
        int index = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Visual, 0, _typed.Count);
        ITransitionEffect fx = _typed[index];
        // Stored even when null, so a forward-only effect clears any reversible effect left from
        // an earlier battle.
        _lastBattleFx = fx as IReversibleTransitionEffect;
        yield return fx.Play();

        // Hold until the battle scene preload is ready.
        while (!BattleSceneLoader.IsPreloadReady)
        {
            yield return null;
        }

        // Cleared before StartBattle so the battle scene can start its own transitions straight
        // away.
        _inTransition = false;
        GameFlowController.Instance.StartBattle(formationId);
    }

    // ---------- Last-battle reveal ---------------------------------

    /// <summary>
    /// Plays the most recent battle-entry transition in reverse.
    ///
    ///   Effects with a variable duration run with half their duration,
    ///   which is restored afterwards.
    ///
    ///   Other reversible effects run with <see cref="Time.timeScale"/>
    ///   set to 2, with a try/finally so the timeScale always restores.
    ///
    /// No-op while another transition is running or if the last battle
    /// entry had no reversible effect.
    /// </summary>
    public IEnumerator PlayLastBattleReverse()
    {
        if (_inTransition) yield break;
        if (_lastBattleFx == null) yield break;

        _inTransition = true;
        var fx = _lastBattleFx;

        // Halving the duration keeps the reverse at double speed without touching Time.timeScale;
        // for example 0.5 s becomes 0.25 s and is set back to 0.5 s afterwards.
        if (fx is IVariableDurationTransitionEffect variableDuration)
        {
            float originalDuration = variableDuration.Duration;
            variableDuration.Duration = originalDuration * 0.5f;
            yield return _lastBattleFx.PlayReverse();
            variableDuration.Duration = originalDuration;
        }
        else
        {
            // These effects cannot be shortened directly, so game time is doubled instead; the
            // finally block restores it even if the coroutine is stopped.
            float originalTimeScale = Time.timeScale;
            Time.timeScale = 2f;
            try
            {
                yield return _lastBattleFx.PlayReverse();
            }
            finally
            {
                Time.timeScale = originalTimeScale;
            }
        }

        _inTransition = false;
    }

    // ---------- Room transitions (field → field) ---------------------
    //
    //   1. Pixelate closes while BoxCloseTransition holds black and the
    //      next room loads via <c>loadRoom</c>, held before activation.
    //   2. The room is activated and given a frame to settle.
    //   3. BoxCloseTransition reverses and Pixelate opens around the
    //      player in the new room.

    /// <summary>
    /// Kicks off the room-transition over a fresh field load.
    /// <c>loadRoom</c> starts loading the destination room; its activation
    /// is held until the closing effects have finished and the load has
    /// reached 90% progress.
    /// </summary>
    public void PlayRoomTransition(Func<AsyncOperation> loadRoom)
    {
        if (_inTransition)
        {
            Debug.LogWarning($"[TransitionManager] Ignoring new transition while another is running");
            return;
        }
        _inTransition = true;
        StartCoroutine(DoRoomTransition(loadRoom));
    }

    private IEnumerator DoRoomTransition(Func<AsyncOperation> loadRoom)
    {
        // Both effects are looked up in the serialized list, including BoxCloseTransition, which
        // is left out of _typed.
        var pixelate = effects.Find(e => e is PixelateTransition) as PixelateTransition;
        var box      = effects.Find(e => e is BoxCloseTransition)  as BoxCloseTransition;
        if (pixelate == null || box == null)
        {
            Debug.LogError("[TransitionManager] Required transition effects not found for room change");
            _inTransition = false;
            yield break;
        }

        // loadRoom may be null or return null; the close effects then run without waiting on a
        // load.
        var op = loadRoom?.Invoke();
        if (op != null)
            op.allowSceneActivation = false;

        if (op != null)
        {
            // All three must finish: the close effects play out while the load reaches 90%,
            // whichever takes longer.
            yield return LuaExecutor.Instance.RunConcurrently(
                pixelate.PlayClose(),
                box.PlayHoldBlack(),
                WaitForLoad(op)
            );
        }
        else
        {
            yield return LuaExecutor.Instance.RunConcurrently(
                pixelate.PlayClose(),
                box.PlayHoldBlack()
            );
        }

        // Let the scene activate, then wait a frame and the end of the
        // next frame before revealing the new room.
        if (op != null)
        {
            op.allowSceneActivation = true;
            while (!op.isDone)
                yield return null;
        }
        // One frame plus end of frame lets objects in the new room run their start-up code before
        // the player is searched for.
        yield return null;
        yield return new WaitForEndOfFrame();

        var player = UnityEngine.Object.FindObjectOfType<RoomPlayerController>();
        // If no RoomPlayerController is found, a null transform is passed to PlayOpen.
        yield return LuaExecutor.Instance.RunConcurrently(
            box.PlayReverse(),
            pixelate.PlayOpen(player?.transform)
        );
        _inTransition = false;
    }

    private IEnumerator WaitForLoad(AsyncOperation op)
    {
        // With activation held, Unity stops progress at 0.9, so waiting for isDone here would
        // never end.
        while (op != null && op.progress < 0.9f)
            yield return null;
    }
}
