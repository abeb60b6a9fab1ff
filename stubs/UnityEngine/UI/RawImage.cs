// Stand-in for Unity UI's RawImage: holds the texture it shows; draws nothing.
namespace UnityEngine.UI
{
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }
}
