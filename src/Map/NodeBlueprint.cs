/*
 * Asset holding a node type and the sprite MapIconLibrary falls back to.
 */
using UnityEngine;

namespace Map
{
    [CreateAssetMenu]
    public class NodeBlueprint : ScriptableObject
    {
        public Sprite sprite;
        public NodeType nodeType;
    }
}
