// Stand-in for Unity's Color32: a texture's pixel. The game reads only its alpha (to find the rows of a
// sprite that show anything), so that is all it holds.
namespace UnityEngine
{
    public struct Color32
    {
        public byte a;
    }
}
