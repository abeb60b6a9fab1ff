using System;
using System.Collections.Generic;

/// <summary>
/// The run's random numbers, seeded from the run seed so a run repeats exactly. Each kind of draw
/// has its own stream, so extra draws of one kind (say a visual effect) never shift the others.
/// A stream's n-th draw depends only on the seed, the stream and n, so a save that stores each
/// stream's draw count resumes the same sequence.
/// </summary>
public static class ExpeditionRNG
{
    public enum RNGType
    {
        General,
        Combat,
        CombatHit,
        CombatCrit,
        Event,
        Job,
        Name,
        Personality,
        Backstory,
        Visual,
        Formation,
        Loot,
        Shop,
        Room
    }

    /// <summary>Raised for every draw with its stream and its index within that stream.</summary>
    public static event Action<RNGType, long> Drawn;

    private static string seed = string.Empty;
    private static readonly Dictionary<RNGType, long> callIndices = new Dictionary<RNGType, long>();

    /// <summary>Starts every stream over from the given seed.</summary>
    public static void Initialize(string runSeed)
    {
        seed = runSeed ?? string.Empty;
        callIndices.Clear();
    }

    /// <summary>How many draws each stream has made, keyed by stream name, for the run save.</summary>
    public static Dictionary<string, long> GetCallIndices()
    {
        var result = new Dictionary<string, long>();
        foreach (var pair in callIndices)
            result[pair.Key.ToString()] = pair.Value;
        return result;
    }

    /// <summary>Puts each named stream back at a saved draw count (after Initialize with the run's seed).</summary>
    public static void RestoreCallIndices(Dictionary<string, long> indices)
    {
        callIndices.Clear();
        if (indices == null) return;
        foreach (var pair in indices)
        {
            if (Enum.TryParse(pair.Key, out RNGType type))
                callIndices[type] = pair.Value;
        }
    }

    /// <summary>A whole number from min up to but not including max.</summary>
    public static int NextInt(RNGType type, int min, int max)
    {
        double value = Next(type);
        if (max <= min) return min;
        return min + (int)Math.Min(max - min - 1L, (long)Math.Floor(value * (max - min)));
    }

    public static float NextFloat() => (float)Next(RNGType.General);

    public static bool Chance(float probability) => Chance(RNGType.General, probability);

    public static bool Chance(RNGType type, float probability) => Next(type) < probability;

    /// <summary>
    /// A stable 32-bit hash of the two strings (FNV-1a), the same on every machine and run, for
    /// seeding things from the run seed.
    /// </summary>
    public static int DeriveSeed(string baseSeed, string key)
    {
        uint hash = 2166136261;
        foreach (char c in (baseSeed ?? string.Empty) + "|" + (key ?? string.Empty))
        {
            hash ^= c;
            hash *= 16777619;
        }
        return unchecked((int)hash);
    }

    /// <summary>A number fixed by the seed and key alone, from min up to but not including max; draws from no stream.</summary>
    public static int KeyedInt(string baseSeed, string key, int min, int max)
    {
        if (max <= min) return min;
        double value = Unit(Mix((ulong)(uint)DeriveSeed(baseSeed, key)));
        return min + (int)Math.Min(max - min - 1L, (long)Math.Floor(value * (max - min)));
    }

    private static double Next(RNGType type)
    {
        callIndices.TryGetValue(type, out long index);
        callIndices[type] = index + 1;
        ulong streamSeed = (uint)DeriveSeed(seed, type.ToString());
        double value = Unit(Mix((streamSeed << 32) ^ (ulong)index));
        Drawn?.Invoke(type, index);
        return value;
    }

    /// <summary>SplitMix64's finaliser: spreads every input bit over the whole result.</summary>
    private static ulong Mix(ulong x)
    {
        x += 0x9E3779B97F4A7C15UL;
        x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
        x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
        return x ^ (x >> 31);
    }

    /// <summary>The top 53 bits as a number in [0, 1).</summary>
    private static double Unit(ulong x) => (x >> 11) * (1.0 / (1UL << 53));
}
