// Stand-in for Unity's CanvasGroup: alpha and whether the UI below it takes clicks and interaction
// (Selectable.IsInteractable reads `interactable` up the hierarchy).
namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
