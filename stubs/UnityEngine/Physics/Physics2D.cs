// Stand-in for Unity's Physics2D: point queries against the enabled 2D colliders of active objects.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics2D
    {
        public static Collider2D[] OverlapPointAll(Vector2 point)
        {
            var hits = new List<Collider2D>();
            foreach (var col in Object.FindObjectsByType<Collider2D>(FindObjectsSortMode.None))
                if (col.isActiveAndEnabled && col.OverlapPoint(point)) hits.Add(col);
            return hits.ToArray();
        }
    }
}
