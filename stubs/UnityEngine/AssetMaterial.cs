// Stand-in for UnityEngine (engine): Shader, Material and MaterialPropertyBlock, with every property value really stored.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // The built-in shaders this stand-in knows: render queue and the properties each declares (c colour, f float, t texture).
        static readonly Dictionary<string, (int queue, string props)> Builtin = new Dictionary<string, (int, string)>
        {
            { "Standard", (2000, "c_Color t_MainTex f_Cutoff f_Glossiness f_GlossMapScale f_Metallic t_MetallicGlossMap t_BumpMap f_BumpScale t_OcclusionMap c_EmissionColor t_EmissionMap") },
            { "Sprites/Default", (3000, "t_MainTex c_Color") },
            { "UI/Default", (3000, "t_MainTex c_Color") },
            { "Unlit/Color", (2000, "c_Color") },
            { "Unlit/Texture", (2000, "t_MainTex") },
            { "Unlit/Transparent", (3000, "t_MainTex") },
            { "Particles/Standard Unlit", (3000, "t_MainTex c_Color") },
        };
        static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();

        internal readonly Dictionary<string, char> Properties = new Dictionary<string, char>();
        internal int Queue;

        Shader() { }

        // Unknown names give null, as in the engine.
        public static Shader Find(string name)
        {
            // Names outside the table give null even where Unity ships that shader.
            if (name == null || !Builtin.TryGetValue(name, out var def)) return null;
            if (_found.TryGetValue(name, out Shader s) && s) return s;
            s = new Shader { name = name, Queue = def.queue };
            foreach (string p in def.props.Split(' ')) s.Properties[p.Substring(1)] = p[0];
            _found[name] = s;
            return s;
        }
    }

    // Named values shared by Material and MaterialPropertyBlock.
    internal sealed class PropertyStore
    {
        internal readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, float> Floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Texture> Textures = new Dictionary<string, Texture>();
        internal readonly Dictionary<string, Vector2> Scales = new Dictionary<string, Vector2>();

        internal void Clear()
        {
            Colors.Clear(); Floats.Clear(); Textures.Clear(); Scales.Clear();
        }

        internal void CopyFrom(PropertyStore other)
        {
            Clear();
            foreach (var kv in other.Colors) Colors[kv.Key] = kv.Value;
            foreach (var kv in other.Floats) Floats[kv.Key] = kv.Value;
            foreach (var kv in other.Textures) Textures[kv.Key] = kv.Value;
            foreach (var kv in other.Scales) Scales[kv.Key] = kv.Value;
        }
    }

    public class Material : Object
    {
        PropertyStore _values = new PropertyStore();
        HashSet<string> _keywords = new HashSet<string>();
        Shader _shader;
        int _renderQueue = -1;

        public Material(Shader shader) => _shader = shader;

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            _shader = source._shader;
            name = source.name;
            _renderQueue = source._renderQueue;
            _values.CopyFrom(source._values);
            _keywords.UnionWith(source._keywords);
        }

        // -1 means "the shader's own queue", as in the engine.
        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : (_shader != null ? _shader.Queue : 2000);
            set => _renderQueue = value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public Texture mainTexture
        {
            get => _values.Textures.TryGetValue("_MainTex", out Texture t) ? t : null;
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string name) => _shader != null && _shader.Properties.ContainsKey(name);

        public void SetColor(string name, Color value) => _values.Colors[name] = value;

        // A declared colour never set reads white (the shaders' default tint).
        public Color GetColor(string name) => _values.Colors.TryGetValue(name, out Color c) ? c : HasProperty(name) ? Color.white : Color.black;

        public void SetFloat(string name, float value) => _values.Floats[name] = value;

        public void SetTexture(string name, Texture value) => _values.Textures[name] = value;

        public void SetTextureScale(string name, Vector2 value) => _values.Scales[name] = value;

        // The shader's texture slots, then any texture set by name that the shader does not declare.
        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            if (_shader != null)
                foreach (var kv in _shader.Properties)
                    if (kv.Value == 't') names.Add(kv.Key);
            foreach (string n in _values.Textures.Keys)
                if (!names.Contains(n)) names.Add(n);
            return names.ToArray();
        }

        /// <summary>
        /// Keywords are only recorded; in Unity they select the shader variant drawn.
        /// </summary>
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);

        protected internal override Object CloneForInstantiate()
        {
            var copy = (Material)MemberwiseClone();
            copy._values = new PropertyStore();
            copy._values.CopyFrom(_values);
            copy._keywords = new HashSet<string>(_keywords);
            return copy;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore Values = new PropertyStore();

        public void SetColor(string name, Color value) => Values.Colors[name] = value;
    }
}
