// Stand-in for Unity's Shader: a named handle; the stand-in renders nothing, so every built-in name is found.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

        private Shader() { }

        /// <summary>One shader object per name, as Unity returns the same asset on each call.</summary>
        public static Shader Find(string name)
        {
            if (!byName.TryGetValue(name, out var s))
                byName[name] = s = new Shader { name = name };
            return s;
        }
    }
}
