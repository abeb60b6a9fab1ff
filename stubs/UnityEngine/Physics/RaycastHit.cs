// Stand-in for Unity's RaycastHit: what a ray hit, where, and how far along the ray.
namespace UnityEngine
{
    public struct RaycastHit
    {
        public Collider collider { get; }
        public Vector3 point { get; set; }
        public float distance { get; set; }

        public RaycastHit(Collider collider, Vector3 point, float distance)
        {
            this.collider = collider;
            this.point = point;
            this.distance = distance;
        }
    }
}
