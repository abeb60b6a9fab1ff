// Stand-in for Unity UI's ColorBlock: the tint a Selectable shows in its normal state.
namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
    }
}
