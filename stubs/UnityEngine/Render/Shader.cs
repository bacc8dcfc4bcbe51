// Stand-in for UnityEngine.Shader (Unity engine rendering): a named shader looked up with Find, for making materials.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        /// <summary>The render queue materials on this shader use unless they set their own (opaque geometry).</summary>
        internal const int DefaultRenderQueue = 2000;

        private Shader() { }

        /// <summary>The shader of that name (the same object for the same name); null for an empty name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!Known.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name };
                Known[name] = shader;
            }
            return shader;
        }
    }
}
