// Stand-in for Unity's RenderTexture: a screen-sized target that nothing is drawn into; Release frees it.
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        private bool created = true;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public bool IsCreated() => created;

        public void Release() => created = false;
    }
}
