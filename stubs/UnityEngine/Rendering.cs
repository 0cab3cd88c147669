// Stand-in for Unity's rendering objects as plain state: renderers and their materials (per-renderer
// copies from Renderer.materials), meshes, materials with colour properties their shader declares, shaders,
// lights, cameras, canvases, RectTransform, and asset bundles (a list of asset paths).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Rendering objects here only hold state and draw nothing; a material's colours sit in a
    /// dictionary, and a colour that was never set reads as its shader's declared default.
    /// </summary>
    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        // Set once this renderer has made its own copies, so Renderer.materials copies only once.
        private bool _ownCopies;

        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set { _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); _ownCopies = false; }
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public Material[] materials
        {
            get { OwnCopies(); return (Material[])_materials.Clone(); }
            set { sharedMaterials = value; _ownCopies = true; }
        }

        private void OwnCopies()
        {
            if (_ownCopies) return;
            _materials = _materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
            _ownCopies = true;
        }

        internal override void ResetCopy() { base.ResetCopy(); _ownCopies = false; }
    }

    public class MeshRenderer : Renderer { }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Shader : Object
    {
        // The colour properties each known shader declares, with their defaults.
        private static readonly Dictionary<string, (string prop, Color value)[]> Declared = new Dictionary<string, (string, Color)[]>
        {
            ["HDRP/Lit"] = new[] { ("_BaseColor", Color.white), ("_Color", Color.white), ("_EmissiveColor", Color.black) },
            ["HDRP/Unlit"] = new[] { ("_UnlitColor", Color.white), ("_Color", Color.white), ("_EmissiveColor", Color.black) },
            ["Standard"] = new[] { ("_Color", Color.white), ("_EmissionColor", Color.black) },
            ["Unlit/Color"] = new[] { ("_Color", Color.white) },
        };
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        private Dictionary<string, Color> _props;

        /// <summary>
        /// Only the four names in Declared resolve, each to one cached Shader; any other name gives
        /// null here, unlike Unity, where Find returns any shader included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null || !Declared.TryGetValue(name, out var props)) return null;
            if (!Loaded.TryGetValue(name, out Shader s))
                Loaded[name] = s = new Shader { name = name, _props = props.ToDictionary(p => p.prop, p => p.value) };
            return s;
        }

        internal bool Declares(string property) => _props.ContainsKey(property);
        internal Color Default(string property) => _props.TryGetValue(property, out Color c) ? c : default;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public Shader shader { get; set; }

        private Material() : this(Shader.Find("HDRP/Lit")) { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
        }

        public bool HasProperty(string name) => shader != null && shader.Declares(name);
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : shader != null ? shader.Default(name) : default;
        public void SetColor(string name, Color value) => _colors[name] = value;
    }

    public class Light : Behaviour { }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour { }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
    }

    // A bundle file lists one asset path a line; loading an asset makes one object of the asked type,
    // named after the file, kept for later loads.
    public class AssetBundle : Object
    {
        private readonly List<string> _paths = new List<string>();
        private readonly Dictionary<(string, Type), Object> _loaded = new Dictionary<(string, Type), Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            bundle._paths.AddRange(File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0));
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            string path = _paths.FirstOrDefault(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase))
                ?? _paths.FirstOrDefault(p => string.Equals(Path.GetFileNameWithoutExtension(p), name, StringComparison.OrdinalIgnoreCase));
            if (path == null || typeof(T).IsAbstract) return null;
            if (_loaded.TryGetValue((path, typeof(T)), out Object done) && done != null) return (T)done;
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = Path.GetFileNameWithoutExtension(path);
            _loaded[(path, typeof(T))] = asset;
            return asset;
        }
    }
}
