// Stand-in for Unity UI's legacy Text: holds its string; draws nothing.
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
    }
}
