using System;
using UnityEngine;

/// <summary>
/// The game's settings object, kept alive across scenes: player options, colours, internal tuning
/// and the balance knobs for rewards and runs.
/// </summary>
public class MasterSettings : MonoBehaviour
{
    public static MasterSettings Instance { get; private set; }

    public GameplayOptions gameplayOptions = new GameplayOptions();
    public ColorSettings colorSettings = new ColorSettings();
    public InternalSettings internalSettings = new InternalSettings();
    public GameBalance gameBalance = new GameBalance();

    [Serializable]
    public class GameBalance
    {
        public GeneralBalance generalBalance = new GeneralBalance();
        public LevelingBalance Leveling = new LevelingBalance();
        public RewardBalance Rewards = new RewardBalance();
    }

    [Serializable]
    public class GeneralBalance
    {
        public int startingGold = 50;
        /// <summary>Enemies pay their actions' costs; off, they act for free.</summary>
        public bool enemiesUseMP = true;
        /// <summary>A max HP/MP raised in battle also raises current HP/MP by the same amount.</summary>
        public bool battleStatUpsAffectCurrentHpMp = true;
        /// <summary>The act whose boss ends the run; 0 or less means no act is final.</summary>
        public int finalAct = 1;
    }

    /// <summary>Multipliers on the EXP and JP a battle awards.</summary>
    [Serializable]
    public class LevelingBalance
    {
        public float expRate = 1f;
        public float jpRate = 1f;
    }

    /// <summary>Multiplier on the gold a battle awards.</summary>
    [Serializable]
    public class RewardBalance
    {
        public float gold = 1f;
    }

    void Awake()
    {
        // As with GameDatabase, only the first instance stays.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
    }
}
