using System;

namespace Map
{
    /// <summary>
    /// An inclusive whole-number range from the map settings, e.g. how many starting nodes a map may
    /// have.
    /// </summary>
    [Serializable]
    public class IntMinMax
    {
        public int min;
        public int max;
    }
}
