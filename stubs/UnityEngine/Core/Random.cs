// Stand-in for Unity's Random: Unity's xorshift128 generator, with a saveable state. It starts from seed 0
// (and again at Engine.Reset) so headless runs repeat exactly.
namespace UnityEngine
{
    public static class Random
    {
        [System.Serializable]
        public struct State
        {
            internal uint s0, s1, s2, s3;
        }

        static State current;

        static Random() { InitState(0); }

        public static State state
        {
            get => current;
            set => current = value;
        }

        public static void InitState(int seed)
        {
            current.s0 = (uint)seed;
            current.s1 = current.s0 * 1812433253u + 1u;
            current.s2 = current.s1 * 1812433253u + 1u;
            current.s3 = current.s2 * 1812433253u + 1u;
        }

        static uint Next()
        {
            uint t = current.s0 ^ (current.s0 << 11);
            current.s0 = current.s1;
            current.s1 = current.s2;
            current.s2 = current.s3;
            current.s3 = current.s3 ^ (current.s3 >> 19) ^ t ^ (t >> 8);
            return current.s3;
        }

        /// <summary>A number from 0 to 1, both included, as in Unity.</summary>
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;
    }
}
