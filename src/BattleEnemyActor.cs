/*
 * Drives an enemy's world sprite in combat. It applies the header's pixel offsets once in
 * Initialize, and each frame after base.Update it calls the enemy's Lua onIdleAnimation hook with
 * a reused context, Time.time and Time.deltaTime. A flag remembers whether the hook ran last
 * frame. When the hook stops applying (not an enemy, no valid hook, HP under 1, an error, or
 * disable), the sprite offset is reset.
 */
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// World representation of an enemy during combat.
/// </summary>
public class BattleEnemyActor : BattleActor
{
    /// <summary>
    /// Created on the first hook call and reused every frame; Initialize clears it so a new unit
    /// gets a new context.
    /// </summary>
    private EnemyBehaviorLua _idleContext;
    /// <summary>
    /// True after a frame in which the hook was called. It makes the stop cases reset the sprite
    /// offset only once, not every frame.
    /// </summary>
    private bool _idleHookWasActiveLastFrame;

    public override void Initialize(BattleUnit battleUnit)
    {
        base.Initialize(battleUnit);
        if (battleUnit is BattleEnemy enemy)
        {
            ApplyHeaderOffsets(enemy);
        }

        _idleContext = null;
        _idleHookWasActiveLastFrame = false;
    }

    protected override void Update()
    {
        base.Update();
        RunIdleAnimationHook();
    }

    private void RunIdleAnimationHook()
    {
        if (unit is not BattleEnemy enemy)
        {
            if (_idleHookWasActiveLastFrame)
            {
                ResetSpriteLocalOffset();
                _idleHookWasActiveLastFrame = false;
            }

            return;
        }

        if (!TryGetIdleHook(enemy, out DynValue function, out Script script))
        {
            if (_idleHookWasActiveLastFrame)
            {
                ResetSpriteLocalOffset();
                _idleHookWasActiveLastFrame = false;
            }

            return;
        }

        // Any HP under 1, such as 0.5, stops the hook and resets the offset.
        if (enemy.CurrHP < 1f)
        {
            if (_idleHookWasActiveLastFrame)
            {
                ResetSpriteLocalOffset();
                _idleHookWasActiveLastFrame = false;
            }

            return;
        }

        _idleHookWasActiveLastFrame = true;
        if (_idleContext == null)
        {
            _idleContext = new EnemyBehaviorLua(enemy);
        }

        // The hook is called as (self, time, deltaTime), with self wrapping the enemy in
        // EnemyBehaviorLua.
        DynValue selfUd = DynValue.FromObject(script, _idleContext);
        DynValue t = DynValue.NewNumber(Time.time);
        DynValue dt = DynValue.NewNumber(Time.deltaTime);
        try
        {
            function.Function.Call(selfUd, t, dt);
        }
        catch (ScriptRuntimeException ex)
        {
            // On error, the offset and flag are reset; nothing unregisters the hook, so it runs
            // again next frame.
            Debug.LogError($"[BattleEnemyActor] onIdleAnimation runtime error: {ex.DecoratedMessage}");
            ResetSpriteLocalOffset();
            _idleHookWasActiveLastFrame = false;
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[BattleEnemyActor] onIdleAnimation error: {ex}");
            ResetSpriteLocalOffset();
            _idleHookWasActiveLastFrame = false;
        }
    }

    private bool TryGetIdleHook(BattleEnemy enemy, out DynValue function, out Script script)
    {
        function = DynValue.Nil;
        script = null;

        EnemyMember member = enemy.enemyMember;
        if (member == null || member.enemyHeader == null)
        {
            return false;
        }

        if (!member.IsHookRegistered("onIdleAnimation"))
        {
            return false;
        }

        DynValue hookDv = member.GetHookFunction("onIdleAnimation");
        if (hookDv.Type != DataType.Function)
        {
            return false;
        }

        Closure closure = hookDv.Function;
        if (closure == null)
        {
            return false;
        }

        // The closure's owning script is preferred, with the header's script as fallback; one is
        // needed to wrap the context.
        script = closure.OwnerScript ?? member.enemyHeader.Script;
        if (script == null)
        {
            return false;
        }

        function = hookDv;
        return true;
    }

    private void OnDisable()
    {
        // Resets the sprite so a disabled actor does not keep a hook-driven offset.
        ResetSpriteLocalOffset();
        _idleHookWasActiveLastFrame = false;
    }

    private void ApplyHeaderOffsets(BattleEnemy enemy)
    {
        EnemyHeader header = enemy.enemyMember?.enemyHeader;
        // Offsets are in pixels from the header JSON; a missing header gives 0.
        int offsetX = header?.Json.horizontalOffset ?? 0;
        int offsetY = header?.Json.verticalOffset ?? 0;
        if (offsetX == 0 && offsetY == 0)
        {
            return;
        }

        // Pixels per unit come from the current sprite, else 128. For example, a 64 px offset at
        // 128 ppu moves the sprite 0.5 units.
        float ppu = spriteRenderer != null && spriteRenderer.sprite != null && spriteRenderer.sprite.pixelsPerUnit > 0f
            ? spriteRenderer.sprite.pixelsPerUnit
            : 128f;

        float localX = offsetX / ppu;
        float localY = offsetY / ppu;
        ApplyPersistentSpriteOffset(new Vector2(localX, localY));
    }
}
