// Stand-in for UnityEngine's Material and Shader (the engine can't be had here): a material is a table of named colours, floats and textures plus keywords; a shader is a name.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) => this.shader = shader;

        /// <summary>A copy of the source's shader, properties and keywords.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var p in source.colors) colors[p.Key] = p.Value;
            foreach (var p in source.floats) floats[p.Key] = p.Value;
            foreach (var p in source.textures) textures[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; set; }

        // The material has a property once it holds a value of that name (the shader's own list isn't known here).
        public bool HasProperty(string name) => colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name);

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;

        public void SetFloat(string name, float value) => floats[name] = value;

        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

        private Shader() { }

        /// <summary>Every name is known here: the same shader object for the same name.</summary>
        public static Shader Find(string name)
        {
            if (!byName.TryGetValue(name, out var s) || !s) byName[name] = s = new Shader { name = name };
            return s;
        }
    }
}
