// Stand-in for Unity's RenderTexture: a screen-sized target that nothing is drawn into, so it holds no
// memory for Release to free.
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public void Release()
        {
        }
    }
}
