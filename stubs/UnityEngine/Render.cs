// Stand-in for the engine's rendering classes: Renderer and its kinds, LineRenderer, MeshFilter, Mesh,
// Material, Shader, Texture/Texture2D, Light, Camera, Canvas, TextMesh. They hold their data and draw
// nothing; bounds, mesh data and the camera projection are computed for real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        bool _enabled = true;
        bool _forceRenderingOff;
        bool _receiveShadows = true;
        Rendering.ShadowCastingMode _shadowCastingMode = Rendering.ShadowCastingMode.On;
        Material[] _materials = new Material[0];
        bool _materialsInstanced;

        // Not a Behaviour, but has a plain enabled flag (no OnEnable/OnDisable).
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public bool forceRenderingOff { get { return _forceRenderingOff; } set { _forceRenderingOff = value; } }
        /// <summary>
        /// isVisible here only checks the enabled flags and whether the object is active; Unity's
        /// isVisible is true only while some camera actually renders the renderer, so an enabled
        /// renderer out of view reads false there but true here.
        /// </summary>
        public bool isVisible => _enabled && !_forceRenderingOff && gameObject.activeInHierarchy;
        public bool receiveShadows { get { return _receiveShadows; } set { _receiveShadows = value; } }
        public Rendering.ShadowCastingMode shadowCastingMode { get { return _shadowCastingMode; } set { _shadowCastingMode = value; } }

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set { if (_materials.Length == 0) _materials = new[] { value }; else _materials[0] = value; }
        }
        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set { _materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        // Like the engine: the first read makes per-renderer copies of the shared materials.
        public Material material
        {
            get { InstanceMaterials(); return sharedMaterial; }
            set { sharedMaterial = value; }
        }
        public Material[] materials
        {
            get { InstanceMaterials(); return sharedMaterials; }
            set { sharedMaterials = value; }
        }

        void InstanceMaterials()
        {
            if (_materialsInstanced) return;
            _materialsInstanced = true;
            for (int i = 0; i < _materials.Length; i++)
                if (_materials[i] != null) _materials[i] = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
        }

        // World-space axis-aligned box.
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        internal static Bounds TransformBounds(Bounds b, Transform t)
        {
            Vector3 c = b.center, e = b.extents;
            Bounds r = new Bounds(t.TransformPoint(c - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
                r.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
            return r;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            Mesh m = mf != null ? mf.sharedMesh : null;
            return m != null ? TransformBounds(m.bounds, transform) : base.WorldBounds();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Mesh _sharedMesh;

        public Mesh sharedMesh { get { return _sharedMesh; } set { _sharedMesh = value; } }

        internal override Bounds WorldBounds() => _sharedMesh != null ? TransformBounds(_sharedMesh.bounds, transform) : base.WorldBounds();
    }

    public class SpriteRenderer : Renderer
    {
        Color _color = Color.white;

        public Color color { get { return _color; } set { _color = value; } }
    }

    // Widths and colours are independent plain values (the engine links them to widthCurve/colorGradient).
    public class LineRenderer : Renderer
    {
        bool _useWorldSpace = true;
        bool _loop;
        Vector3[] _positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        Color _startColor = Color.white, _endColor = Color.white;
        float _startWidth = 1f, _endWidth = 1f, _widthMultiplier = 1f;
        AnimationCurve _widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        Gradient _colorGradient = new Gradient();
        int _numCapVertices, _numCornerVertices;

        public bool useWorldSpace { get { return _useWorldSpace; } set { _useWorldSpace = value; } }
        public bool loop { get { return _loop; } set { _loop = value; } }
        public int positionCount
        {
            get { return _positions.Length; }
            set { Array.Resize(ref _positions, Math.Max(0, value)); }
        }
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < _positions.Length) _positions[index] = position; }
        public Vector3 GetPosition(int index) => index >= 0 && index < _positions.Length ? _positions[index] : Vector3.zero;
        public void SetPositions(Vector3[] positions) { Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length)); }
        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, _positions.Length);
            Array.Copy(_positions, positions, n);
            return n;
        }

        public Color startColor { get { return _startColor; } set { _startColor = value; } }
        public Color endColor { get { return _endColor; } set { _endColor = value; } }
        public float startWidth { get { return _startWidth; } set { _startWidth = value; } }
        public float endWidth { get { return _endWidth; } set { _endWidth = value; } }
        public float widthMultiplier { get { return _widthMultiplier; } set { _widthMultiplier = value; } }
        public AnimationCurve widthCurve { get { return _widthCurve; } set { _widthCurve = value; } }
        public Gradient colorGradient { get { return _colorGradient; } set { _colorGradient = value; } }
        public int numCapVertices { get { return _numCapVertices; } set { _numCapVertices = value; } }
        public int numCornerVertices { get { return _numCornerVertices; } set { _numCornerVertices = value; } }

        internal override Bounds WorldBounds()
        {
            if (_positions.Length == 0) return base.WorldBounds();
            Bounds b = new Bounds(WorldPoint(0), Vector3.zero);
            for (int i = 1; i < _positions.Length; i++) b.Encapsulate(WorldPoint(i));
            return b;
        }

        Vector3 WorldPoint(int i) => _useWorldSpace ? _positions[i] : transform.TransformPoint(_positions[i]);
    }

    public class MeshFilter : Component
    {
        Mesh _sharedMesh;

        public Mesh sharedMesh { get { return _sharedMesh; } set { _sharedMesh = value; } }
        /// <summary>
        /// Reading mesh returns the shared mesh itself. In Unity, the first read of MeshFilter.mesh
        /// makes a per-filter copy and assigns it, so edits there do not reach other filters, while
        /// here they reach every filter sharing the mesh.
        /// </summary>
        public Mesh mesh { get { return _sharedMesh; } set { _sharedMesh = value; } }
    }

    // Mesh data stays readable. Arrays are replaced, never changed in place, so a copied Mesh shares nothing
    // that one side can change under the other.
    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector2[][] _uvs = new Vector2[8][];
        int[][] _subMeshes = { new int[0] };

        public Mesh() { }

        public int vertexCount => _vertices.Length;
        public Vector3[] vertices { get { return (Vector3[])_vertices.Clone(); } set { _vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])_normals.Clone(); } set { _normals = value == null ? new Vector3[0] : (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return _uvs[0] == null ? new Vector2[0] : (Vector2[])_uvs[0].Clone(); } set { SetUV(0, value); } }
        public int[] triangles
        {
            get { return _subMeshes.SelectMany(s => s).ToArray(); }
            set { _subMeshes = new[] { value == null ? new int[0] : (int[])value.Clone() }; }
        }
        public int subMeshCount
        {
            get { return _subMeshes.Length; }
            set
            {
                int[][] s = new int[Math.Max(0, value)][];
                for (int i = 0; i < s.Length; i++) s[i] = i < _subMeshes.Length ? _subMeshes[i] : new int[0];
                _subMeshes = s;
            }
        }

        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh >= _subMeshes.Length) throw new IndexOutOfRangeException("Invalid submesh index " + submesh);
            int[][] s = (int[][])_subMeshes.Clone();
            s[submesh] = (int[])triangles.Clone();
            _subMeshes = s;
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) { SetTriangles(triangles.ToArray(), submesh, calculateBounds); }
        public void SetVertices(List<Vector3> inVertices) { _vertices = inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { _normals = inNormals.ToArray(); }
        public void SetUVs(int channel, List<Vector2> uvs) { SetUV(channel, uvs.ToArray()); }

        void SetUV(int channel, Vector2[] uvs)
        {
            Vector2[][] u = (Vector2[][])_uvs.Clone();
            u[channel] = uvs == null ? null : (Vector2[])uvs.Clone();
            _uvs = u;
        }

        // Always computed from the vertices.
        public Bounds bounds
        {
            get
            {
                if (_vertices.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
                Bounds b = new Bounds(_vertices[0], Vector3.zero);
                for (int i = 1; i < _vertices.Length; i++) b.Encapsulate(_vertices[i]);
                return b;
            }
        }

        /// <summary>
        /// Does nothing here, because bounds is rebuilt from the current vertices on every read. In
        /// Unity, bounds is a stored value that can also be assigned.
        /// </summary>
        public void RecalculateBounds() { }

        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[_vertices.Length];
            foreach (int[] tris in _subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        public void Clear()
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _uvs = new Vector2[8][];
            _subMeshes = new[] { new int[0] };
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> _known = new Dictionary<string, Shader>();
        /// <summary>
        /// Only these names resolve here, while Unity's Shader.Find returns any shader available to
        /// the build. Each shader here also exposes only the fixed property list built below, not
        /// the properties the real shader declares.
        /// </summary>
        static readonly string[] _names =
        {
            "ULTRAKILL/Master", "Standard", "Unlit/Color", "Unlit/Texture", "Sprites/Default",
            "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit", "UI/Default",
        };

        internal readonly string[] Properties;

        Shader(string name, string[] properties) { this.name = name; Properties = properties; }

        // The same instance for a name each time; null for an unknown name.
        public static Shader Find(string name)
        {
            lock (_known)
            {
                if (_known.TryGetValue(name, out Shader s)) return s;
                if (Array.IndexOf(_names, name) < 0) return null;
                string[] props = name == "ULTRAKILL/Master"
                    ? new[] { "_Color", "_MainTex", "_EmissiveTex", "_EmissiveColor", "_EmissiveIntensity" }
                    : new[] { "_Color", "_MainTex" };
                s = new Shader(name, props);
                _known[name] = s;
                return s;
            }
        }
    }

    public class Material : Object
    {
        Shader _shader;
        Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        Dictionary<string, float> _floats = new Dictionary<string, float>();
        Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        HashSet<string> _keywords = new HashSet<string>();
        int _renderQueue = -1;

        public Material(Shader shader)
        {
            _shader = shader;
            // Only _Color gets a start value (white). Other properties read as zero, null or the
            // default colour until set, whereas Unity takes their defaults from the shader's
            // declarations.
            if (HasProperty("_Color")) _colors["_Color"] = Color.white;
        }

        public Material(Material source)
        {
            name = source.name;
            _shader = source._shader;
            _colors = new Dictionary<string, Color>(source._colors);
            _floats = new Dictionary<string, float>(source._floats);
            _textures = new Dictionary<string, Texture>(source._textures);
            _keywords = new HashSet<string>(source._keywords);
            _renderQueue = source._renderQueue;
        }

        public Shader shader { get { return _shader; } set { _shader = value; } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        /// <summary>
        /// A stored -1 always reads as 2000 here. In Unity, -1 means the shader's own queue is
        /// used, which need not be 2000.
        /// </summary>
        public int renderQueue { get { return _renderQueue >= 0 ? _renderQueue : 2000; } set { _renderQueue = value; } }

        public bool HasProperty(string name) => _shader != null && Array.IndexOf(_shader.Properties, name) >= 0;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : default(Color);
        public void SetColor(string name, Color value) { _colors[name] = value; }
        public float GetFloat(string name) => _floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetFloat(string name, float value) { _floats[name] = value; }
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTexture(string name, Texture value) { _textures[name] = value; }
        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        protected int _width, _height;
        FilterMode _filterMode = FilterMode.Bilinear;
        TextureWrapMode _wrapMode = TextureWrapMode.Repeat;

        protected Texture() { }

        public virtual int width { get { return _width; } set { _width = value; } }
        public virtual int height { get { return _height; } set { _height = value; } }
        public FilterMode filterMode { get { return _filterMode; } set { _filterMode = value; } }
        public TextureWrapMode wrapMode { get { return _wrapMode; } set { _wrapMode = value; } }
    }

    // Pixels are held as set; LoadImage keeps the encoded bytes and reads only the size (no decoding).
    public class Texture2D : Texture
    {
        static Texture2D _white, _black;
        Color[] _pixels;
        byte[] _imageData;

        public Texture2D(int width, int height) { _width = width; _height = height; }

        public static Texture2D whiteTexture => _white ?? (_white = Solid("UnityWhite", Color.white));
        public static Texture2D blackTexture => _black ?? (_black = Solid("UnityBlack", Color.black));

        static Texture2D Solid(string name, Color c)
        {
            Texture2D t = new Texture2D(4, 4) { name = name };
            for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) t.SetPixel(x, y, c);
            return t;
        }

        internal byte[] ImageData => _imageData;

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= _width || y >= _height) return;
            if (_pixels == null || _pixels.Length != _width * _height) _pixels = Enumerable.Repeat(Color.white, _width * _height).ToArray();
            _pixels[y * _width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            // Coordinates are always clamped here, whatever wrapMode says, and pixels that were
            // never set read white. Unity's GetPixel clamps or repeats out-of-range coordinates
            // according to the texture's wrap mode.
            if (_pixels == null || _pixels.Length != _width * _height) return Color.white;
            x = Mathf.Clamp(x, 0, _width - 1);
            y = Mathf.Clamp(y, 0, _height - 1);
            return _pixels[y * _width + x];
        }

        /// <summary>
        /// Both Apply overloads do nothing: there is no GPU upload, and makeNoLongerReadable is
        /// ignored, so the pixels stay readable. In Unity, passing true frees the CPU copy.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        internal bool Load(byte[] data)
        {
            // PNG: 8-byte signature, then the IHDR chunk with big-endian width and height at bytes 16-23.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G')
                return false;
            _imageData = (byte[])data.Clone();
            _width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            _height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            _pixels = null;
            return true;
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Only PNG data is accepted here, and the pixels are never decoded, so GetPixel afterwards
        /// gives white. Unity's LoadImage also reads JPG and replaces the pixel data, and with
        /// markNonReadable set it frees the CPU copy; the second overload here ignores that flag.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.Load(data);
    }

    public enum LightType { Spot, Directional, Point, Area }

    public class Light : Behaviour
    {
        LightType _type = LightType.Point;
        Color _color = Color.white;
        float _range = 10f, _intensity = 1f;

        public LightType type { get { return _type; } set { _type = value; } }
        public Color color { get { return _color; } set { _color = value; } }
        public float range { get { return _range; } set { _range = value; } }
        public float intensity { get { return _intensity; } set { _intensity = value; } }
    }

    public class Camera : Behaviour
    {
        int _cullingMask = -1;
        float _depth;
        float _fieldOfView = 60f;
        float _nearClipPlane = 0.3f, _farClipPlane = 1000f;

        public int cullingMask { get { return _cullingMask; } set { _cullingMask = value; } }
        public float depth { get { return _depth; } set { _depth = value; } }
        public float fieldOfView { get { return _fieldOfView; } set { _fieldOfView = value; } }
        public float nearClipPlane { get { return _nearClipPlane; } set { _nearClipPlane = value; } }
        public float farClipPlane { get { return _farClipPlane; } set { _farClipPlane = value; } }
        /// <summary>
        /// aspect is read-only here and always follows the whole screen. In Unity it can be
        /// assigned, and by default it follows the camera's own pixel rect.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        // Enabled cameras on active objects in the scene, lowest depth first.
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();
        public static int allCamerasCount => allCameras.Length;

        // The first enabled camera by depth (the engine uses the "MainCamera" tag; there are no tags here).
        public static Camera main => allCameras.FirstOrDefault();

        // Perspective projection onto the 1920x1080 screen; z is the distance along the camera's forward.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = Mathf.Tan(_fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = v.z == 0f ? 1e-6f : v.z;
            float nx = v.x / (z * t * aspect), ny = v.y / (z * t);
            return new Vector3((nx + 1f) * 0.5f * Screen.width, (ny + 1f) * 0.5f * Screen.height, v.z);
        }
    }

    public class Canvas : Behaviour
    {
    }

    public class TextMesh : Component
    {
        string _text = "";

        public string text { get { return _text; } set { _text = value; } }
    }
}
