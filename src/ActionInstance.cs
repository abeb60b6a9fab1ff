using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;

public class ActionInstance
{
    // --- SOURCE DATA ---
    public ActionMember member;
    public IActionSource Source => member?.Source;
    public BaseMember Owner => member?.Owner;

    // --- COMBAT CONTEXT ---
    public BattleUnit caster; // The Unit casting the action

    // --- CONSUMABLE DATA ---
    // Set when this instance is a field item used in battle: the item it came from and
    // whether one copy is consumed when it resolves. Null/false for Abilities.
    public string SourceItemId;
    public bool ConsumeItemOnUse;

    // --- RUNTIME STATE ---
    public int currentCooldown;
    public bool usedThisBattle;

    // --- DYNAMICS ---
    public bool IsMultiTargetToggled { get; set; } = false;

    // --- OVERRIDES & DYNAMICS ---
    // Targeting rule that replaces the source's targeting when set.
    public TargetingRule? TargetingOverride { get; set; } = null;

    public ActionInstance() { }
    public int Power => GetPowerSafe();
    public int Rpcost => GetRpcostSafe();
    
    // Variables for this specific battle instance
    public Dictionary<string, DynValue> battleVariables = new Dictionary<string, DynValue>();

    // Persistent local variables
    public Dictionary<string, DynValue> persistentVariables = new Dictionary<string, DynValue>();

    // Assigns the set of battle units actually struck by this action (replacing any prior set).
    public void SetTargets(IEnumerable<BattleUnit> units)
    {
        // Null input clears the targets rather than leaving the previous set in place.
        targets = units != null ? units.ToList() : new List<BattleUnit>();
    }
    public float GetCost()
    {
        // Normalization uses the base cost type here. ModifiedCost normalizes again with the
        // possibly modified type.
        float raw = LuaCombatRules.GetCost(this);
        return NormalizeCostForResource(LuaCombatRules.GetCostType(this), raw);
    }
    public float ModifiedCost()
    {
        float raw = GetCost();
        // Without a caster no passive can modify the cost, so the base cost is returned.
        if (caster == null) return raw;

        float modified = LuaPassiveHooks.ModifyCost(caster, this, raw);
        return NormalizeCostForResource(CostType(), modified);
    }
    private static float NormalizeCostForResource(ResourceType type, float cost)
    {
        // Zero and negative costs pass through unchanged.
        if (cost <= 0f) return cost;
        // HP costs are whole numbers: 12.7 becomes 12. Other resources keep fractions.
        return type == ResourceType.HP ? (float)System.Math.Floor(cost) : cost;
    }

    public ResourceType CostType()
    {
        ResourceType raw = LuaCombatRules.GetCostType(this);
        if (caster == null)
            return raw;
        return LuaPassiveHooks.ModifyCostType(caster, this, raw);
    }
    public int Cooldown => Source is ActionHeader h ? h.Json.cooldown : 0;
    public bool OncePerBattle => Source is ActionHeader h ? h.Json.oncePerBattle : false;
    /// <summary>
    /// Items can also step forward or stop defending. Only abilities carry cooldown and
    /// once-per-battle limits.
    /// </summary>
    public bool StepForward => Source is ActionHeader h && h.Json.stepForward || Source is ConsumableHeader h2 && h2.Json.stepForward;
    public bool StopDefend => Source is ActionHeader h && h.Json.stopDefend || Source is ConsumableHeader h2 && h2.Json.stopDefend;
    public bool IsImmediate { get; set; }

    
    public string Id => Source is ActionHeader h ? h.Json.id : (Source is ConsumableHeader h2 ? h2.Json.id : null);
    public bool IsAbility => Source is ActionHeader;

    public string GetDisplayName()
    {
        // A non-empty string in the battle variables replaces the JSON display name. Other types
        // are ignored.
        if (battleVariables.TryGetValue("displayNameOverride", out DynValue v)
            && v.Type == DataType.String
            && !string.IsNullOrEmpty(v.String))
            return v.String;

        return Source is ActionHeader h ? h.Json.displayName :
               Source is ConsumableHeader h2 ? h2.Json.displayName : "Undefined";
    }
    public string GetDescription()
    {
    return Source is ActionHeader h ? LuaJsonOverrides.GetDescription(h, new ActionLua(this)) :
               Source is ConsumableHeader h2 ? LuaJsonOverrides.GetDescription(h2, new ActionLua(this)) : null;
    }

    public string GetTargetTooltip()
    {
        return Source is ActionHeader h ? LuaJsonOverrides.GetTargetTooltip(h, new ActionLua(this)) :
               Source is ConsumableHeader h2 ? LuaJsonOverrides.GetTargetTooltip(h2, new ActionLua(this)) : null;
    }
    public ActionType Type => Source.Type;
    /// <summary>
    /// Source.Targeting is used here, while TargetingRule parses the JSON string. The two can
    /// disagree for the same source.
    /// </summary>
    public TargetingRule Targeting => TargetingOverride ?? Source.Targeting;
    public DynValue OnExecute => Source.OnExecute;
    
    public DynValue GetChargeTime => Source.GetChargeTime;
    public DynValue BeforeCharge => Source.BeforeCharge;
    
    public TargetingRule TargetingRule
    {
        get
        {
            // An override wins over the JSON targeting, so the target picker matches
            // what execution will actually do.
            if (TargetingOverride.HasValue)
                return TargetingOverride.Value;
            string raw = Source is ActionHeader header ? header.Json.targeting : (Source is ConsumableHeader header2 ? header2.Json.targeting : "Single");
            // Unparseable or missing targeting text falls back to Any. Sources that are neither
            // abilities nor items parse as "Single".
            return System.Enum.TryParse<TargetingRule>(raw, true, out var v) ? v : TargetingRule.Any;
        }
    }
    public DynValue OnCanCast => Source.OnCanCast;

    // CRITICAL: Stores the actual targets for THIS specific execution.
    public List<BattleUnit> targets = new List<BattleUnit>();

    // --- FACTORY METHODS ---

    // Used when displaying Abilities or calculating costs in Menus (No Target)
    public static ActionInstance FromAbility(ActionHeader header, BaseMember member)
    {
        if (header == null)
            return null;
        if (member == null)
            return null;

        string actionId = header.Json.id;

        // An unknown action gets a fresh member that is not stored in AllKnownActions, so its
        // state is lost after use.
        if (!member.AllKnownActions.TryGetValue(actionId, out var existingMem))
        {
            existingMem = new ActionMember
            {
                actionId = actionId,
                Source = header,
                Owner = member,
                learned = true,
                isActive = true
            };
        }

        var instance = new ActionInstance {
            member = existingMem,
        };
        // Copies the entries into the instance's own dictionary. The same DynValue objects are
        // still shared.
        foreach (var kvp in existingMem.persistentVariables)
            instance.persistentVariables[kvp.Key] = kvp.Value;
        return instance;
    }
    public static ActionInstance FromAbilityForDescription(ActionHeader header, BaseMember member)
    {
        if (header == null)
            return null;

        // With a member this is the same as FromAbility, including the unlearned fallback.
        if (member != null)
            return FromAbility(header, member); // use the real member that owns the action

        // Fallback for UI tooltips / pause menu where no caster context exists:
        // Create a lightweight ad-hoc member instead of pretending the header is a member.
        var tempMem = new ActionMember
        {
            actionId = header.Json.id,
            Source = header,
            learned = true,
            isActive = true
            // No Owner → pure description/preview mode
        };

        return new ActionInstance { member = tempMem };
    }
    // Used when Casting in Battle (Includes Caster)
    public static ActionInstance FromAbility(ActionHeader header, BattleUnit caster)
    {
        if (header == null || caster == null) 
        { 
            return null; 
        }
        if (caster.member == null)
        {
            return null;
        }
        var instance = FromAbility(header, caster.member);
        if (instance != null)
        {
            instance.caster = caster; // Attach the caster context
        }
        return instance;
    }

    // Used for a one-battle action such as an enemy's GiveSkill.
    //
    // The member is marked temporary so it is never treated as a learned ability.
    public static ActionInstance FromTemporaryAbility(ActionHeader header, BattleUnit caster)
    {
        if (header == null || caster == null)
        {
            return null;
        }
        var member = new ActionMember
        {
            actionId = header.Json.id,
            Source = header,
            Owner = caster.member,
            learned = true,
            isActive = true,
            isTemporary = true,
        };
        // Persistent variables are not copied, so a temporary action starts with empty state.
        return new ActionInstance { member = member, caster = caster };
    }

    public static ActionInstance FromConsumable(ConsumableHeader header, BattleUnit caster, string itemId = null)
    {
        // Header and caster are dereferenced without null checks, unlike the ability factories.
        var member = new ActionMember
        {
            actionId = header.Json.id,
            Source = header,
            Owner = caster.member,
            learned = true,
            isActive = true
        };
        return new ActionInstance
        {
            member = member,
            caster = caster,
            SourceItemId = string.IsNullOrEmpty(itemId) ? header.Json.GetScopedId() : itemId,
            ConsumeItemOnUse = true
        };
    }

    private int GetPowerSafe()
    {
        if (Source is ActionHeader header)
            return header.Json.power;
        
        return 0;
    }
    private int GetRpcostSafe()
    {
        // Non-ability sources, and abilities with a negative rpCost, default to 100.
        int rpCost = Source is ActionHeader header ? header.Json.rpCost : 100;
        return rpCost >= 0 ? rpCost : 100;
    }
}
