using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Map
{
    /// <summary>
    /// Draws the current map: one MapNode per node and one dotted line per link, under a root
    /// object of the map scene ("Map") whose scroll child the player pans. It shows which nodes
    /// can be entered next and which links the player has walked.
    /// </summary>
    public class MapView : MonoBehaviour
    {
        public static MapView Instance { get; private set; }

        /// <summary>Configs the shown maps may come from; a map's blueprints are found by its configName.</summary>
        public List<MapConfig> allMapConfigs = new List<MapConfig>();
        [SerializeField] private Color lineVisitedColor = Color.white;
        [SerializeField] private Color lineLockedColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        [SerializeField] private float lineWidth = 0.08f;

        public Map Map { get; private set; }
        public List<MapNode> MapNodes { get; } = new List<MapNode>();
        public GameObject MapRoot { get; private set; }
        public MapScroll Scroll { get; private set; }

        private readonly List<LineConnection> lineConnections = new List<LineConnection>();
        private static Material lineMaterial;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>Replaces whatever was shown with <paramref name="map"/>.</summary>
        public void ShowMap(Map map)
        {
            if (MapRoot != null)
                Destroy(MapRoot);
            MapNodes.Clear();
            lineConnections.Clear();
            Map = map;

            // The root lives in this view's scene, so hiding the scene's roots hides the map too.
            MapRoot = new GameObject("Map");
            SceneManager.MoveGameObjectToScene(MapRoot, gameObject.scene);
            var scrollObject = new GameObject("MapScroll");
            scrollObject.transform.SetParent(MapRoot.transform, false);
            Scroll = scrollObject.AddComponent<MapScroll>();

            MapConfig config = allMapConfigs.FirstOrDefault(c => c != null && c.name == map.configName);
            foreach (Node node in map.nodes)
            {
                var nodeObject = new GameObject(node.blueprintName);
                nodeObject.transform.SetParent(scrollObject.transform, false);
                var mapNode = nodeObject.AddComponent<MapNode>();
                mapNode.SetUp(node, config?.nodeBlueprints.FirstOrDefault(b => b != null && b.name == node.blueprintName));
                MapNodes.Add(mapNode);
            }

            foreach (MapNode from in MapNodes)
            {
                foreach (Vector2Int point in from.Node.outgoing)
                {
                    MapNode to = GetNode(point);
                    if (to != null)
                        AddLine(scrollObject.transform, from, to);
                }
            }

            AddDoodleSurface(scrollObject.transform);
            SetAttainableNodes();
            SetLineColors();
        }

        /// <summary>
        /// The box the player doodles on with the right mouse button: over the nodes with half a
        /// screen around them, under the scrolling content so the strokes move with the map.
        /// </summary>
        private void AddDoodleSurface(Transform parent)
        {
            var surface = new GameObject("Doodles");
            surface.transform.SetParent(parent, false);
            List<Vector3> points = MapNodes.Select(n => n.transform.localPosition).ToList();
            float minX = points.Min(p => p.x), maxX = points.Max(p => p.x);
            float minY = points.Min(p => p.y), maxY = points.Max(p => p.y);
            float screen = 2f * Camera.main.orthographicSize;
            var box = surface.AddComponent<BoxCollider>();
            box.center = new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, 0f);
            box.size = new Vector3(maxX - minX + screen * Screen.width / Screen.height, maxY - minY + screen, 1f);
            surface.AddComponent<MapDoodleDrawer>();
        }

        private void AddLine(Transform parent, MapNode from, MapNode to)
        {
            var lineObject = new GameObject("Line");
            lineObject.transform.SetParent(parent, false);
            var line = lineObject.AddComponent<LineRenderer>();
            if (lineMaterial == null)
                lineMaterial = new Material(Shader.Find("Sprites/Default"));
            line.material = lineMaterial;
            line.useWorldSpace = false;
            line.positionCount = 2;
            line.SetPosition(0, from.transform.localPosition);
            line.SetPosition(1, to.transform.localPosition);
            // The dots are tiled per width, which DottedLineRenderer reads from widthMultiplier.
            line.widthMultiplier = lineWidth;
            lineObject.AddComponent<DottedLineRenderer>();
            lineConnections.Add(new LineConnection(line, from, to));
        }

        public MapNode GetNode(Vector2Int point)
        {
            return MapNodes.FirstOrDefault(n => n.Node.point == point);
        }

        /// <summary>
        /// Visited nodes are the path; the attainable ones are the links out of the last visited
        /// node, or the whole first layer before the first step.
        /// </summary>
        public void SetAttainableNodes()
        {
            foreach (MapNode node in MapNodes)
                node.SetState(NodeStates.Locked);

            if (Map.path.Count == 0)
            {
                foreach (MapNode node in MapNodes.Where(n => n.Node.point.y == 0))
                    node.SetState(NodeStates.Attainable);
                return;
            }

            foreach (Vector2Int point in Map.path)
                GetNode(point)?.SetState(NodeStates.Visited);
            foreach (Vector2Int point in Map.GetNode(Map.path[Map.path.Count - 1]).outgoing)
                GetNode(point)?.SetState(NodeStates.Attainable);
        }

        /// <summary>Links walked along the path, and the ones leading on from where the player stands, are lit.</summary>
        public void SetLineColors()
        {
            foreach (LineConnection connection in lineConnections)
                connection.SetColor(lineLockedColor);
            if (Map.path.Count == 0)
                return;

            Vector2Int current = Map.path[Map.path.Count - 1];
            foreach (LineConnection connection in lineConnections)
            {
                int fromIndex = Map.path.IndexOf(connection.from.Node.point);
                bool walked = fromIndex >= 0 && fromIndex + 1 < Map.path.Count
                              && Map.path[fromIndex + 1] == connection.to.Node.point;
                if (walked || connection.from.Node.point == current)
                    connection.SetColor(lineVisitedColor);
            }
        }
    }

    /// <summary>
    /// Tiles the line texture so its pattern keeps the same spacing whatever the line's length.
    /// </summary>
    public class DottedLineRenderer : MonoBehaviour
    {
        public bool scaleInUpdate;
        LineRenderer lR;
        Renderer rend;

        // Start is called before the first frame update
        void Start()
        {
            ScaleMaterial();
            // Update runs, rescaling every frame, only when scaleInUpdate is set. Otherwise the
            // scale set in Start stays.
            enabled = scaleInUpdate;
        }

        public void ScaleMaterial()
        {
            lR = GetComponent<LineRenderer>();
            rend = GetComponent<Renderer>();
            // One repeat per line width over the straight distance from first to last point, e.g.
            // 3 units at width 0.5 gives 6 repeats. Points in between are ignored.
            rend.material.mainTextureScale = new Vector2(Vector2.Distance(lR.GetPosition(0), lR.GetPosition(lR.positionCount - 1)) / lR.widthMultiplier, 1);
        }
        private void Update()
        {
            rend.material.mainTextureScale = new Vector2(Vector2.Distance(lR.GetPosition(0), lR.GetPosition(lR.positionCount - 1)) / lR.widthMultiplier, 1);
        }
    }

    [Serializable]
    public class LineConnection
    {
        public LineRenderer lr;
        public MapNode from;
        public MapNode to;

        public LineConnection(LineRenderer lr, MapNode from, MapNode to)
        {
            this.lr = lr;
            this.from = from;
            this.to = to;
        }

        public void SetColor(Color color)
        {
            if (lr == null)
                return;

            // The gradient and its key array are copies, so the edited keys are assigned back in
            // this order. Alpha keys are left untouched.
            Gradient grad = lr.colorGradient;
            GradientColorKey[] keys = grad.colorKeys;

            for (int i = 0; i < keys.Length; i++)
                keys[i].color = color;

            grad.colorKeys = keys;
            lr.colorGradient = grad;
        }
    }
}
