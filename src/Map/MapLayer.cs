using System;

namespace Map
{
    /// <summary>
    /// One row of the map: the stop kind it holds by default, how far it sits above the previous
    /// row, how far apart its nodes stand, how much their positions wander, and the chance that a
    /// node is rolled to another kind.
    /// </summary>
    [Serializable]
    public class MapLayer
    {
        public NodeType nodeType;
        public FloatMinMax distanceFromPreviousLayer;
        public float nodesApartDistance;
        public float randomizePosition;
        public float randomizeNodes;
    }
}
