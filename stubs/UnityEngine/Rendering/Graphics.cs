// Stand-in for Unity's Graphics: GPU copies between textures. The stand-in draws nothing and its
// textures hold no pixels, so a copy has nothing to move.
namespace UnityEngine
{
    public static class Graphics
    {
        /// <summary>Copies source's picture into dest: with no pixels on either side there is nothing to do.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
        }
    }
}
