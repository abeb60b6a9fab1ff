using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Static cache describing the battle that just ended: the formation fought,
/// the remaining state of the enemies and the party, and whether the enemy
/// side was close to being defeated.
/// </summary>
public class DefeatSnapshot
{
    /// <summary>
    /// Holds only the most recent capture; each Capture replaces it.
    /// </summary>
    public static DefeatSnapshot Latest { get; private set; }

    public static void Clear() { Latest = null; }

    /// <summary>
    /// "Narrowly" threshold: when the share of total enemy HP remaining is at
    /// or below this value, the battle counts as a near miss.
    /// </summary>
    public const float NearMissThreshold = 0.25f;

    /// <summary>Formation id for the encounter, pulled from
    /// ExpeditionState.currentFormation at capture time.</summary>
    public string formationId;
    public string formationDisplayName;
    public int battleTurns;

    public readonly List<EnemyState>  enemies = new List<EnemyState>();
    public readonly List<MemberState> party   = new List<MemberState>();

    /// <summary>Share of total enemy HP that remained at the moment the
    /// battle ended. Used to flag how close the run felt.</summary>
    public float enemyHpRemainingFraction;
    public bool  wasNearMiss;

    // ----------------------------------------------------------------------
    // Capture
    // ----------------------------------------------------------------------

    /// <summary>
    /// Capture a snapshot from both sides of the battle. Enemies and party
    /// members are recorded with their post-battle HP; active party members
    /// that did not take part in the battle are added as well.
    /// </summary>
    public static void Capture(IReadOnlyList<BattlePlayer> players, IReadOnlyList<BattleEnemy> enemies)
    {
        var snap = new DefeatSnapshot();
        // A missing expedition or formation falls back to the "an unknown foe" display name.
        snap.formationId = ExpeditionState.Instance?.currentFormation;
        var formation = string.IsNullOrEmpty(snap.formationId)
            ? null
            : GameDatabase.Instance?.GetFormation(snap.formationId);
        snap.formationDisplayName = formation?.Json?.displayName ?? "an unknown foe";

        float enemyHpSum = 0f, enemyMaxSum = 0f;
        if (enemies != null)
        {
            foreach (var e in enemies)
            {
                // Enemies removed from battle are left out of both the list and the HP totals.
                if (e == null || e.IsRemovedFromBattle) continue;
                // Max is at least 1 so the fraction never divides by zero; current HP is clamped
                // into [0, max].
                float max = Mathf.Max(1f, e.MaxHP);
                float cur = Mathf.Clamp(e.CurrHP, 0f, max);
                enemyHpSum += cur;
                enemyMaxSum += max;
                snap.enemies.Add(new EnemyState
                {
                    name = e.member?.Name ?? e.UnitName,
                    currHp = cur,
                    maxHp = max,
                    alive = e.IsAlive()
                });
                // Battle length is the highest turn count of any unit on either side.
                if (e.TurnNumber > snap.battleTurns) snap.battleTurns = e.TurnNumber;
            }
        }
        // For example, enemies at 20/100 and 0/100 give 20/200 = 0.1, which is a near miss at the
        // 0.25 threshold.
        snap.enemyHpRemainingFraction = enemyMaxSum > 0f ? Mathf.Clamp01(enemyHpSum / enemyMaxSum) : 0f;
        // With no counted enemies the fraction is 0, but it is never flagged as a near miss.
        snap.wasNearMiss = enemyMaxSum > 0f && snap.enemyHpRemainingFraction <= NearMissThreshold;

        // Used to avoid listing a member twice when they are also in the active party.
        var capturedPartyMembers = new HashSet<PartyMember>();
        if (players != null)
        {
            foreach (var p in players)
            {
                if (p?.partyMember == null) continue;
                capturedPartyMembers.Add(p.partyMember);
                snap.party.Add(new MemberState
                {
                    member = p.partyMember,
                    name = p.partyMember.Name,
                    currHp = Mathf.Max(0f, p.CurrHP),
                    maxHp = Mathf.Max(1f, p.MaxHP),
                    aliveAtWipe = p.IsAlive() && !p.IsRemovedFromBattle,
                    wasInBattle = true
                });
                if (p.TurnNumber > snap.battleTurns) snap.battleTurns = p.TurnNumber;
            }
        }

        var activePartyMembers = ExpeditionState.Instance?.party?.PartyMembers;
        if (activePartyMembers != null)
        {
            foreach (var member in activePartyMembers)
            {
                // Party members who sat out are still recorded, with wasInBattle false and their
                // field HP.
                if (member == null || capturedPartyMembers.Contains(member)) continue;
                snap.party.Add(new MemberState
                {
                    member = member,
                    name = member.Name,
                    currHp = Mathf.Max(0f, member.CurrHP),
                    maxHp = Mathf.Max(1f, member.GetFinalStat("maxhp")),
                    aliveAtWipe = member.isAlive,
                    wasInBattle = false
                });
            }
        }

        Latest = snap;
    }

    // ----------------------------------------------------------------------
    // Embedded state classes
    // ----------------------------------------------------------------------

    public class EnemyState
    {
        public string name;
        public float currHp;
        public float maxHp;
        public bool alive;

        /// <summary>
        /// Returns 0 instead of dividing when max HP is 0 or less.
        /// </summary>
        public float Fraction => maxHp > 0f ? Mathf.Clamp01(currHp / maxHp) : 0f;
    }

    public class MemberState
    {
        public PartyMember member;
        public string name;
        public float currHp;
        public float maxHp;
        public bool aliveAtWipe;
        public bool wasInBattle;
    }
}
