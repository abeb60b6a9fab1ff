using System;

namespace Map
{
    /// <summary>
    /// A range of distances from the map settings, e.g. how far a layer sits above the one before it.
    /// </summary>
    [Serializable]
    public class FloatMinMax
    {
        public float min;
        public float max;
    }
}
