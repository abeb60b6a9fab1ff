/*
 * Lets the player doodle freehand strokes on this object's collider with the right mouse button.
 * Update starts a stroke when the button is pressed over the collider, adds points while it is
 * held, and ends the stroke on release. Each stroke is a child object with a LineRenderer whose
 * points are kept in this object's local space, so strokes move with it. Points closer than
 * minPointDistance to the previous one are skipped. All strokes share one static material, and
 * ClearAllDoodles destroys every stroke made so far.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// The collider is required because mouse rays are tested only against it, not against the
    /// whole scene.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class MapDoodleDrawer : MonoBehaviour
    {
        [Header("Doodle Settings")]
        public Color drawColor = Color.red;
        [Min(0.005f)] public float lineWidth = 0.06f;
        /// <summary>
        /// Compared squared in local space: with 0.04 the threshold is 0.0016, so a 0.03-unit move
        /// (0.0009) adds no point, and the object's scale changes the on-screen spacing.
        /// </summary>
        [Min(0.005f)] public float minPointDistance = 0.04f;

        private Camera mainCamera;
        private Collider targetCollider;
        private LineRenderer activeLine;
        /// <summary>
        /// Points of the stroke being drawn, cleared whenever a new stroke begins.
        /// </summary>
        private readonly List<Vector3> points = new List<Vector3>();
        /// <summary>
        /// Every stroke object created, kept so ClearAllDoodles can destroy them.
        /// </summary>
        private readonly List<GameObject> doodleLines = new List<GameObject>();
        private bool drawing;

        /// <summary>
        /// Static, so it is created once and shared by every drawer and stroke.
        /// </summary>
        private static Material sharedLineMaterial;

        private void Awake()
        {
            mainCamera = Camera.main;
            targetCollider = GetComponent<Collider>();
        }

        private void Update()
        {
            if (mainCamera == null || targetCollider == null)
                return;

            // Only RMB starts a doodle so other interactions (LMB) keep working normally.
            if (Input.GetMouseButtonDown(1) && !TutorialTips.BlocksInput)
            {
                TryBeginDrawing();
            }

            // On the press frame this also runs, but the cursor has not moved from the first
            // point, so the distance check normally drops it.
            if (drawing && Input.GetMouseButton(1))
            {
                AppendPointIfNeeded();
            }

            if (drawing && Input.GetMouseButtonUp(1))
            {
                drawing = false;
            }
        }

        private void TryBeginDrawing()
        {
            Vector3 worldPoint;
            if (!TryGetWorldPointOnMap(out worldPoint))
                return;

            drawing = true;
            points.Clear();
            // Stored in local space to match useWorldSpace = false, so the stroke stays on the
            // surface as its parent scrolls.
            points.Add(transform.InverseTransformPoint(worldPoint));

            GameObject lineObject = new GameObject($"MapDoodle_{Time.frameCount}");
            // Passing false keeps the stroke object at the drawer's origin, so its local positions
            // line up with those in points.
            lineObject.transform.SetParent(transform, false);
            doodleLines.Add(lineObject);

            activeLine = lineObject.AddComponent<LineRenderer>();
            activeLine.useWorldSpace = false;
            activeLine.positionCount = 1;
            activeLine.SetPosition(0, points[0]);
            activeLine.startWidth = lineWidth;
            activeLine.endWidth = lineWidth;
            activeLine.numCapVertices = 4;
            activeLine.numCornerVertices = 4;
            activeLine.startColor = drawColor;
            activeLine.endColor = drawColor;
            activeLine.material = GetOrCreateLineMaterial();
        }

        public void ClearAllDoodles()
        {
            foreach (GameObject line in doodleLines)
            {
                if (line != null)
                    Destroy(line);
            }
            doodleLines.Clear();
            points.Clear();
            drawing = false;
            activeLine = null;
        }

        private void AppendPointIfNeeded()
        {
            // A stroke destroyed elsewhere compares equal to null in Unity, so drawing stops
            // instead of writing to it.
            if (activeLine == null)
            {
                drawing = false;
                return;
            }

            Vector3 worldPoint;
            // While the cursor is off the collider, points are skipped but the stroke continues,
            // so returning joins with one straight segment.
            if (!TryGetWorldPointOnMap(out worldPoint))
                return;

            Vector3 localPoint = transform.InverseTransformPoint(worldPoint);
            Vector3 lastPoint = points[points.Count - 1];
            if ((localPoint - lastPoint).sqrMagnitude < minPointDistance * minPointDistance)
                return;

            points.Add(localPoint);
            activeLine.positionCount = points.Count;
            activeLine.SetPosition(points.Count - 1, localPoint);
        }

        private bool TryGetWorldPointOnMap(out Vector3 worldPoint)
        {
            worldPoint = default;
            Ray ray = mainCamera.ScreenPointToRay(Input.mousePosition);
            RaycastHit hit;
            if (!targetCollider.Raycast(ray, out hit, 1000f))
                return false;

            worldPoint = hit.point;
            return true;
        }

        private static Material GetOrCreateLineMaterial()
        {
            if (sharedLineMaterial != null)
                return sharedLineMaterial;

            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
                shader = Shader.Find("Unlit/Color");

            sharedLineMaterial = new Material(shader);
            return sharedLineMaterial;
        }
    }
}
