// Stand-in for Unity's Material: draws nothing; holds the shader properties set on it, so a property
// exists once something has set it (or the material it was copied from had it).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors;
        private readonly Dictionary<string, float> floats;

        private readonly Shader shader;
        public Vector2 mainTextureScale { get; set; } = Vector2.one;

        /// <summary>A blank material (what a placeholder or a clone starts from).</summary>
        private Material() : this((Shader)null) { }

        public Material(Shader shader)
        {
            this.shader = shader;
            colors = new Dictionary<string, Color>();
            floats = new Dictionary<string, float>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            mainTextureScale = source.mainTextureScale;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
        }

        public bool HasProperty(string name) => colors.ContainsKey(name) || floats.ContainsKey(name);
        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetFloat(string name, float value) => floats[name] = value;
    }
}
