using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Everything the end-of-run summary shows, read off the run, the profile and the last fight at
/// the moment the run ends, so the screen can be built after the run state has been reset.
/// </summary>
public class RunSummaryReport
{
    /// <summary>One enemy of the fight that ended the run, as it stood at the wipe.</summary>
    public class EnemyLine
    {
        public string name;
        public float currHp;
        public float maxHp;
    }

    /// <summary>One party member: who they were and how far their job had come.</summary>
    public class MemberLine
    {
        public string name;
        public bool aliveAtWipe;
        public bool wasInBattle;
        public string jobName;
        public int jobLevel;
        public int level;
        public string personalityName;
        public int jpCurrent;
        public int jpNeeded;
        public int nextJobLevel;
        public float jpFraction;
    }

    public bool victory;
    public int act;
    public int floor;
    /// <summary>Map layer of the boss node, -1 without a map.</summary>
    public int bossLayer = -1;
    /// <summary>Map layer the party stood on.</summary>
    public int mapLayer;
    public int ascension;
    public int battlesWon;
    public string runTimeText;
    public int gold;
    public int totalExp;
    public int totalJp;
    public int runsPlayed;
    public int runsWon;
    public int newDiscoveries;
    public string seed;
    public bool isDeepestRunYet;
    public int previousBestFloor;
    public int unlockedAscension;

    public string causeOfDeath;
    public bool hasFinalFightRecord;
    public int enemyHpRemainingPercent;
    public bool nearMiss;
    public string finalBossName;
    public List<EnemyLine> enemies = new List<EnemyLine>();
    public List<MemberLine> members = new List<MemberLine>();

    /// <summary>A lost run: the fight that ended it comes from the defeat snapshot.</summary>
    public static RunSummaryReport Capture()
    {
        RunSummaryReport report = FromRun(false);
        DefeatSnapshot snap = DefeatSnapshot.Latest;
        if (snap == null)
        {
            report.causeOfDeath = "Unknown";
            report.members = PartyLines(null);
            return report;
        }

        report.causeOfDeath = snap.formationDisplayName;
        report.hasFinalFightRecord = snap.enemies.Count > 0;
        report.enemyHpRemainingPercent = Mathf.CeilToInt(snap.enemyHpRemainingFraction * 100f);
        report.nearMiss = snap.wasNearMiss;
        report.enemies = snap.enemies.Select(e => new EnemyLine { name = e.name, currHp = e.currHp, maxHp = e.maxHp }).ToList();
        report.members = PartyLines(snap);
        return report;
    }

    /// <summary>A won run: the final foe is the formation just beaten.</summary>
    public static RunSummaryReport CaptureVictory()
    {
        RunSummaryReport report = FromRun(true);
        string formation = ExpeditionState.Instance?.currentFormation;
        report.finalBossName = string.IsNullOrEmpty(formation)
            ? "The final boss"
            : GameDatabase.Instance?.GetFormation(formation)?.Json?.displayName ?? formation;
        report.members = PartyLines(null);
        return report;
    }

    static RunSummaryReport FromRun(bool victory)
    {
        var report = new RunSummaryReport { victory = victory };
        var run = ExpeditionState.Instance;
        if (run != null)
        {
            report.act = run.CurrentAct;
            report.floor = run.currentFloorNumber;
            report.ascension = run.AscensionLevel;
            report.battlesWon = run.BattlesCompleted;
            report.gold = run.Gold;
            report.totalExp = run.TotalExpAwarded;
            report.totalJp = run.TotalJpAwarded;
            report.newDiscoveries = run.NewDiscoveriesThisRun;
            report.seed = run.seed;
            report.previousBestFloor = run.BestFloorAtRunStart;
            report.isDeepestRunYet = run.currentFloorNumber > run.BestFloorAtRunStart;
            int seconds = Mathf.FloorToInt(run.RunTimeSeconds);
            report.runTimeText = seconds >= 3600
                ? $"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}"
                : $"{seconds / 60}:{seconds % 60:00}";
            Map.Map map = run.currentSlayMap;
            if (map != null)
            {
                report.bossLayer = map.GetBossNode()?.point.y ?? -1;
                report.mapLayer = map.path.Count > 0 ? map.path[map.path.Count - 1].y : 0;
            }
        }
        report.runsPlayed = ProfileService.Data.runsPlayed;
        report.runsWon = ProfileService.Data.runsWon;
        return report;
    }

    /// <summary>The party as the snapshot saw it, or the live party when there is none.</summary>
    static List<MemberLine> PartyLines(DefeatSnapshot snap)
    {
        var lines = new List<MemberLine>();
        if (snap != null)
        {
            foreach (DefeatSnapshot.MemberState state in snap.party)
                lines.Add(Line(state.member, state.name, state.aliveAtWipe, state.wasInBattle));
            return lines;
        }
        foreach (PartyMember member in ExpeditionState.Instance?.party?.PartyMembers ?? new List<PartyMember>())
            lines.Add(Line(member, member.Name, member.isAlive, true));
        return lines;
    }

    static MemberLine Line(PartyMember member, string name, bool alive, bool inBattle)
    {
        var line = new MemberLine { name = name, aliveAtWipe = alive, wasInBattle = inBattle };
        if (member == null) return line;
        line.level = member.Level;
        line.personalityName = member.Personality?.GetHeader()?.Json?.displayName ?? string.Empty;
        JobInstance job = member.currentJob;
        if (job == null) return line;
        line.jobName = job.GetDisplayName();
        line.jobLevel = job.jobLevel;
        line.nextJobLevel = job.jobLevel + 1;
        // JP is counted within the current job level: what this level has earned of what the
        // next one asks.
        int floorJp = LuaLevelingRules.GetJpForLevel(member, job.jobLevel);
        line.jpNeeded = LuaLevelingRules.GetJpForLevel(member, job.jobLevel + 1) - floorJp;
        line.jpCurrent = job.jobPoints - floorJp;
        line.jpFraction = line.jpNeeded > 0 ? (float)line.jpCurrent / line.jpNeeded : 1f;
        return line;
    }
}
