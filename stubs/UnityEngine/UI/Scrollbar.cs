// Stand-in for Unity UI's Scrollbar: a Selectable a ScrollRect may point at (its navigation is what the game edits).
namespace UnityEngine.UI
{
    public class Scrollbar : Selectable
    {
    }
}
