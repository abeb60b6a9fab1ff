// Stand-in for Unity's Gradient and GradientColorKey: colour keys from a line's start to its end (white to
// white by default).
namespace UnityEngine
{
    public class Gradient
    {
        private GradientColorKey[] keys = { new GradientColorKey { color = Color.white }, new GradientColorKey { color = Color.white } };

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
    }
}
