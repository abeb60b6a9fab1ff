using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Map
{
    /// <summary>
    /// The on-screen stop for one map Node. Pressing it asks MapPlayerTracker to send the player
    /// there; its colour shows whether it is locked, visited or can be entered next.
    /// </summary>
    public class MapNode : MonoBehaviour, IPointerDownHandler
    {
        private static readonly Color LockedColor = new Color(0.45f, 0.45f, 0.45f, 1f);
        private static readonly Color VisitedColor = new Color(0.3f, 0.55f, 0.3f, 1f);
        private const float SwirlDuration = 0.5f;

        public Node Node { get; private set; }
        public NodeStates State { get; private set; }

        private SpriteRenderer spriteRenderer;

        public void SetUp(Node node, NodeBlueprint blueprint)
        {
            Node = node;
            transform.localPosition = node.position;
            spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = MapIconLibrary.GetIcon(node, blueprint);
            // The collider lets pointer raycasts find the stop.
            gameObject.AddComponent<BoxCollider2D>().size =
                spriteRenderer.sprite != null ? (Vector2)spriteRenderer.sprite.bounds.size : Vector2.one;
        }

        public void SetState(NodeStates state)
        {
            State = state;
            spriteRenderer.color = state == NodeStates.Locked ? LockedColor
                : state == NodeStates.Visited ? VisitedColor
                : Color.white;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && MapPlayerTracker.Instance != null)
                MapPlayerTracker.Instance.SelectNode(this);
        }

        /// <summary>
        /// Marks the chosen stop: a copy of its icon grows and fades out over half a second.
        /// </summary>
        public void ShowSwirlAnimation()
        {
            StartCoroutine(Swirl());
        }

        private IEnumerator Swirl()
        {
            var swirl = new GameObject("Swirl");
            swirl.transform.SetParent(transform, false);
            var swirlRenderer = swirl.AddComponent<SpriteRenderer>();
            swirlRenderer.sprite = spriteRenderer.sprite;
            for (float t = 0f; t < SwirlDuration; t += Time.unscaledDeltaTime)
            {
                float k = t / SwirlDuration;
                swirl.transform.localScale = Vector3.one * (1f + k);
                swirlRenderer.color = new Color(1f, 1f, 1f, 1f - k);
                yield return null;
            }
            Destroy(swirl);
        }
    }
}
