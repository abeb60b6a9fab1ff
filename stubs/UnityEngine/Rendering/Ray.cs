// Stand-in for Unity's Ray: an origin and a unit direction.
namespace UnityEngine
{
    public struct Ray
    {
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction * (1f / direction.magnitude);
        }

        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }
}
