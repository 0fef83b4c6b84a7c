// Stand-in for the Unity engine (UnityEngine): shaders, materials and property blocks that keep their values, for running the mod outside the game.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10,
    }

    public enum RenderQueue
    {
        Background = 1000,
        Geometry = 2000,
        AlphaTest = 2450,
        GeometryLast = 2500,
        Transparent = 3000,
        Overlay = 4000,
    }
}

namespace UnityEngine
{
    [System.Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4,
        AnyEmissive = 3,
    }

    /// <summary>
    /// A shader is only its name here. The stand-in has every shader: Find always answers, with
    /// one shader object per name.
    /// </summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

        Shader(string name) { this.name = name; isAsset = true; }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!byName.TryGetValue(name, out Shader s) || s == null) byName[name] = s = new Shader(name);
            return s;
        }

        /// <summary>
        /// Whether the shader has the property. Unity's own shaders (URP Lit and the like) have no
        /// "_Layer_" properties: those belong to the game's layered avatar shader. Every other
        /// property is declared by every shader here.
        /// </summary>
        public bool Declares(string property)
        {
            bool unitys = name.StartsWith("Universal Render Pipeline/") || name.StartsWith("Standard") || name.StartsWith("Unlit/") || name.StartsWith("Sprites/");
            return !(unitys && property.StartsWith("_Layer_"));
        }
    }

    /// <summary>Named values (floats, colours, vectors, textures) as a material or property block keeps them.</summary>
    internal sealed class PropertySheet
    {
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        internal readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        internal bool IsEmpty => floats.Count == 0 && colors.Count == 0 && vectors.Count == 0 && textures.Count == 0;

        internal void Clear() { floats.Clear(); colors.Clear(); vectors.Clear(); textures.Clear(); }

        internal void CopyFrom(PropertySheet o)
        {
            Clear();
            foreach (var kv in o.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in o.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in o.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in o.textures) textures[kv.Key] = kv.Value;
        }

        internal Texture Tex(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
    }

    /// <summary>
    /// A material keeps every value it is given, by property name. The stand-in's shaders declare
    /// every property but the avatar's layers on Unity's own shaders (Shader.Declares); unset values read as Unity's defaults
    /// (0, black, no texture, scale 1, offset 0).
    /// </summary>
    public class Material : Object
    {
        PropertySheet sheet = new PropertySheet();
        HashSet<string> keywords = new HashSet<string>();
        Dictionary<string, string> tags = new Dictionary<string, string>();
        int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        /// <summary>A copy of another material: shader, values, keywords, tags and queue.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            sheet.CopyFrom(source.sheet);
            keywords = new HashSet<string>(source.keywords);
            tags = new Dictionary<string, string>(source.tags);
            queue = source.queue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get; set; }

        /// <summary>-1 until set: the shader's own queue (Geometry, 2000) is reported then.</summary>
        public int renderQueue
        {
            get => queue >= 0 ? queue : (int)Rendering.RenderQueue.Geometry;
            set => queue = value;
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public Vector2 mainTextureScale
        {
            get => GetTextureScale("_MainTex");
            set => SetTextureScale("_MainTex", value);
        }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset("_MainTex");
            set => SetTextureOffset("_MainTex", value);
        }

        public bool HasProperty(string name) => name != null && (shader == null || shader.Declares(name));

        public void SetFloat(string name, float value) => sheet.floats[name] = value;

        public float GetFloat(string name) => sheet.floats.TryGetValue(name, out float f) ? f : 0f;

        public void SetInt(string name, int value) => sheet.floats[name] = value;

        public void SetColor(string name, Color value) => sheet.colors[name] = value;

        public Color GetColor(string name) => sheet.colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);

        public void SetTexture(string name, Texture value) => sheet.textures[name] = value;

        public Texture GetTexture(string name) => sheet.Tex(name);

        /// <summary>The names of the texture properties set on this material.</summary>
        public string[] GetTexturePropertyNames()
        {
            var names = new string[sheet.textures.Count];
            sheet.textures.Keys.CopyTo(names, 0);
            return names;
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            Vector4 st = ST(name);
            sheet.vectors[name + "_ST"] = new Vector4(value.x, value.y, st.z, st.w);
        }

        Vector2 GetTextureScale(string name) { Vector4 st = ST(name); return new Vector2(st.x, st.y); }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 st = ST(name);
            sheet.vectors[name + "_ST"] = new Vector4(st.x, st.y, value.x, value.y);
        }

        Vector2 GetTextureOffset(string name) { Vector4 st = ST(name); return new Vector2(st.z, st.w); }

        Vector4 ST(string name) => sheet.vectors.TryGetValue(name + "_ST", out Vector4 v) ? v : new Vector4(1f, 1f, 0f, 0f);

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public void SetOverrideTag(string tag, string val) => tags[tag] = val;

        protected override Object CloneObject()
        {
            var m = (Material)MemberwiseClone();
            m.sheet = new PropertySheet();
            m.sheet.CopyFrom(sheet);
            m.keywords = new HashSet<string>(keywords);
            m.tags = new Dictionary<string, string>(tags);
            return m;
        }
    }

    /// <summary>Per-renderer values laid over its materials.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet sheet = new PropertySheet();

        public void Clear() => sheet.Clear();

        public void SetTexture(string name, Texture value) => sheet.textures[name] = value;

        public Texture GetTexture(string name) => sheet.Tex(name);
    }
}
