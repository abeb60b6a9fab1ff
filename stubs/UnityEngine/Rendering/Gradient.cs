// Stand-in for Unity's Gradient and GradientColorKey: colour keys over 0..1 (white to white by default).
namespace UnityEngine
{
    public class Gradient
    {
        private GradientColorKey[] keys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };

        /// <summary>A copy of the keys each way, as in Unity.</summary>
        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])keys.Clone();
            set => keys = (GradientColorKey[])value.Clone();
        }

        internal Gradient Copy() => new Gradient { keys = (GradientColorKey[])keys.Clone() };
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
}
