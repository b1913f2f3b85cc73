// Stand-in for the engine's graphics objects: textures (real pixels, PNG encoding), sprites, materials, shaders, renderers, meshes, cameras, lights, fonts, asset bundles.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum LightType { Spot, Directional, Point, Area }

    public class Texture : Object
    {
        internal int m_w, m_h;
        public virtual int width { get { return m_w; } set { m_w = value; } }
        public virtual int height { get { return m_h; } set { m_h = value; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public Vector2 texelSize => new Vector2(1f / m_w, 1f / m_h);
        // Pixels, bottom row first.
        internal Color32[] m_px;
        internal Color32 Texel(int x, int y) => m_px[y * m_w + x];
        // Set while a recorded GUI draw holds these pixels; a change then goes to a fresh copy.
        internal bool m_drawn;
        internal void Touch() { if (m_drawn) { m_px = (Color32[])m_px.Clone(); m_drawn = false; } }
    }

    public sealed class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public int mipmapCount => 1;
        public bool isReadable => true;
        public bool alphaIsTransparency { get; set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_w = Math.Max(1, width); m_h = Math.Max(1, height); format = textureFormat;
            m_px = new Color32[m_w * m_h];
            var blank = new Color32(205, 205, 205, 205);
            for (int i = 0; i < m_px.Length; i++) m_px[i] = blank;
        }
        internal override void OnCloned() { m_px = (Color32[])m_px.Clone(); }

        static Texture2D s_white, s_black;
        public static Texture2D whiteTexture { get { if (!s_white) { s_white = new Texture2D(4, 4); s_white.Fill(new Color32(255, 255, 255, 255)); } return s_white; } }
        public static Texture2D blackTexture { get { if (!s_black) { s_black = new Texture2D(4, 4); s_black.Fill(new Color32(0, 0, 0, 255)); } return s_black; } }
        void Fill(Color32 c) { for (int i = 0; i < m_px.Length; i++) m_px[i] = c; }

        int Wrap(int v, int n) => wrapMode == TextureWrapMode.Repeat ? ((v % n) + n) % n : Math.Max(0, Math.Min(n - 1, v));
        public Color GetPixel(int x, int y) => m_px[Wrap(y, m_h) * m_w + Wrap(x, m_w)];
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)Math.Floor(u * m_w), (int)Math.Floor(v * m_h));
        public void SetPixel(int x, int y, Color color) { Touch(); if (x >= 0 && y >= 0 && x < m_w && y < m_h) m_px[y * m_w + x] = color; }
        public Color[] GetPixels() => GetPixels(0, 0, m_w, m_h);
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > m_w || y + blockHeight > m_h)
                throw new ArgumentException("Texture rectangle is out of bounds");
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = m_px[(y + j) * m_w + x + i];
            return r;
        }
        public Color32[] GetPixels32() => (Color32[])m_px.Clone();
        public Color32[] GetPixels32(int miplevel) => GetPixels32();
        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_w, m_h, colors);
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            Touch();
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel) => SetPixels(x, y, blockWidth, blockHeight, colors);
        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, m_w, m_h, colors);
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            Touch();
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                {
                    int px = x + i, py = y + j;
                    if (px >= 0 && py >= 0 && px < m_w && py < m_h) m_px[py * m_w + px] = colors[j * blockWidth + i];
                }
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Resize(int width, int height) { Touch(); m_w = Math.Max(1, width); m_h = Math.Max(1, height); m_px = new Color32[m_w * m_h]; return true; }
        public bool Resize(int width, int height, TextureFormat f, bool hasMipMap) { format = f; return Resize(width, height); }
        public void Compress(bool highQuality) { }

        // Reads from RenderTexture.active, or from the screen buffer of the last Repaint when none is active.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            Touch();
            RenderTexture rt = RenderTexture.active;
            Color32[] screen = rt == null ? GUI.Pixels : null;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int x = sx + i, y = sy + j;
                    Color32 c;
                    if (rt != null) { if (x < 0 || y < 0 || x >= rt.m_w || y >= rt.m_h) continue; c = rt.Texel(x, y); }
                    else { if (x < 0 || y < 0 || x >= Screen.width || y >= Screen.height) continue; c = screen[(Screen.height - 1 - y) * Screen.width + x]; }
                    int dx = destX + i, dy = destY + j;
                    if (dx >= 0 && dy >= 0 && dx < m_w && dy < m_h) m_px[dy * m_w + dx] = c;
                }
        }

        public byte[] EncodeToPNG() => Png.Encode(m_px, m_w, m_h, true);
        public bool LoadImage(byte[] data) => false;
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodeToPNG();
    }

    // PNG writer: 8-bit RGBA, zlib stream (header, deflate, adler32), CRC32 per chunk.
    internal static class Png
    {
        static uint[] s_crc;
        static uint Crc(byte[] b, int off, int len)
        {
            if (s_crc == null)
            {
                s_crc = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; s_crc[n] = c; }
            }
            uint r = 0xFFFFFFFFu;
            for (int i = off; i < off + len; i++) r = s_crc[(r ^ b[i]) & 0xFF] ^ (r >> 8);
            return r ^ 0xFFFFFFFFu;
        }
        static void BE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static void Chunk(Stream s, string type, byte[] data)
        {
            BE(s, (uint)data.Length);
            var buf = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) buf[i] = (byte)type[i];
            Buffer.BlockCopy(data, 0, buf, 4, data.Length);
            s.Write(buf, 0, buf.Length);
            BE(s, Crc(buf, 0, buf.Length));
        }
        // bottomUp: the pixel array's first row is the image's bottom row.
        internal static byte[] Encode(Color32[] px, int w, int h, bool bottomUp)
        {
            var raw = new byte[(w * 4 + 1) * h];
            int o = 0;
            for (int row = 0; row < h; row++)
            {
                int y = bottomUp ? h - 1 - row : row;
                raw[o++] = 0;
                for (int x = 0; x < w; x++) { Color32 c = px[y * w + x]; raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a; }
            }
            uint a = 1, b = 0;
            foreach (byte v in raw) { a = (a + v) % 65521; b = (b + a) % 65521; }
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionMode.Compress, true)) d.Write(raw, 0, raw.Length);
            BE(z, (b << 16) | a);
            var ms = new MemoryStream();
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream();
            BE(ihdr, (uint)w); BE(ihdr, (uint)h);
            ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(ms, "IHDR", ihdr.ToArray());
            Chunk(ms, "IDAT", z.ToArray());
            Chunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_w = Math.Max(1, width); m_h = Math.Max(1, height); m_px = new Color32[m_w * m_h];
        }
        public int depth { get; set; }
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp) DestroyImmediate(temp); }
    }

    public static class Graphics
    {
        // Copies source into dest with nearest sampling.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || source.m_px == null || dest == null) return;
            dest.Touch();
            for (int y = 0; y < dest.m_h; y++)
                for (int x = 0; x < dest.m_w; x++)
                    dest.m_px[y * dest.m_w + x] = source.Texel(x * source.m_w / dest.m_w, y * source.m_h / dest.m_h);
        }
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
        public static void DrawTexture(Rect screenRect, Texture texture) => GUI.DrawTexture(screenRect, texture);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public bool packed => false;
        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size / pixelsPerUnit;
                Vector2 c = (rect.size * 0.5f - pivot) / pixelsPerUnit;
                return new Bounds(c, size);
            }
        }
        public Vector2[] uv
        {
            get
            {
                float w = texture != null ? texture.width : 1, h = texture != null ? texture.height : 1;
                return new[] { new Vector2(rect.xMin / w, rect.yMin / h), new Vector2(rect.xMax / w, rect.yMin / h), new Vector2(rect.xMin / w, rect.yMax / h), new Vector2(rect.xMax / w, rect.yMax / h) };
            }
        }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            // The pivot is given normalised and kept in pixels.
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        public static Shader Find(string name)
        {
            Shader s;
            if (name == null) return null;
            if (!s_found.TryGetValue(name, out s) || !s) s_found[name] = s = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            return s;
        }
        public static int PropertyToID(string name)
        {
            int id;
            if (!s_ids.TryGetValue(name, out id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
        public bool isSupported => true;
        public int renderQueue => 3000;
        public static void SetGlobalFloat(string name, float value) { }
        public static void SetGlobalColor(string name, Color value) { }
        public static void SetGlobalTexture(string name, Texture value) { }
        public static void SetGlobalVector(string name, Vector4 value) { }
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
    }

    public class Material : Object
    {
        Dictionary<string, object> m_props = new Dictionary<string, object>();
        HashSet<string> m_keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { CopyPropertiesFromMaterial(source); shader = source.shader; name = source.name; renderQueue = source.renderQueue; }
        internal override void OnCloned() { m_props = new Dictionary<string, object>(m_props); m_keywords = new HashSet<string>(m_keywords); }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public string[] shaderKeywords { get { var a = new string[m_keywords.Count]; m_keywords.CopyTo(a); return a; } set { m_keywords = new HashSet<string>(value ?? new string[0]); } }
        T Get<T>(string n, T def) { object v; return m_props.TryGetValue(n, out v) && v is T t ? t : def; }
        public bool HasProperty(string n) => true;
        public bool HasProperty(int id) => true;
        public void SetColor(string n, Color v) => m_props[n] = v;
        public Color GetColor(string n) => Get(n, Color.white);
        public void SetFloat(string n, float v) => m_props[n] = v;
        public float GetFloat(string n) => Get(n, 0f);
        public void SetInt(string n, int v) => m_props[n] = (float)v;
        public int GetInt(string n) => (int)Get(n, 0f);
        public void SetVector(string n, Vector4 v) => m_props[n] = v;
        public Vector4 GetVector(string n) => Get(n, Vector4.zero);
        public void SetTexture(string n, Texture v) => m_props[n] = v;
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public void SetTextureOffset(string n, Vector2 v) => m_props[n + "_ST_off"] = v;
        public Vector2 GetTextureOffset(string n) => Get(n + "_ST_off", Vector2.zero);
        public void SetTextureScale(string n, Vector2 v) => m_props[n + "_ST_scale"] = v;
        public Vector2 GetTextureScale(string n) => Get(n + "_ST_scale", Vector2.one);
        public void SetColor(int id, Color v) => m_props["#" + id] = v;
        public Color GetColor(int id) => Get("#" + id, Color.white);
        public void SetFloat(int id, float v) => m_props["#" + id] = v;
        public float GetFloat(int id) => Get("#" + id, 0f);
        public void SetVector(int id, Vector4 v) => m_props["#" + id] = v;
        public void SetTexture(int id, Texture v) => m_props["#" + id] = v;
        public Texture GetTexture(int id) => Get<Texture>("#" + id, null);
        public void EnableKeyword(string k) => m_keywords.Add(k);
        public void DisableKeyword(string k) => m_keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => m_keywords.Contains(k);
        public void CopyPropertiesFromMaterial(Material mat) { m_props = new Dictionary<string, object>(mat.m_props); m_keywords = new HashSet<string>(mat.m_keywords); }
        public bool SetPass(int pass) => true;
    }

    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public class Renderer : Component
    {
        Material[] m_mats = new Material[0];
        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        public Material sharedMaterial { get { return m_mats.Length > 0 ? m_mats[0] : null; } set { if (m_mats.Length == 0) m_mats = new Material[1]; m_mats[0] = value; } }
        public Material material
        {
            get { return sharedMaterial; }
            set { sharedMaterial = value; }
        }
        public Material[] sharedMaterials { get { return (Material[])m_mats.Clone(); } set { m_mats = value != null ? (Material[])value.Clone() : new Material[0]; } }
        public Material[] materials { get { return sharedMaterials; } set { sharedMaterials = value; } }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool receiveShadows { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public virtual Bounds bounds => new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { }
    }

    public sealed class MaterialPropertyBlock
    {
        public void SetColor(string name, Color value) { }
        public void SetFloat(string name, float value) { }
        public void SetTexture(string name, Texture value) { }
        public void Clear() { }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; }
        public override Bounds bounds
        {
            get
            {
                if (sprite == null || transform == null) return base.bounds;
                Bounds b = sprite.bounds;
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(b.center), Vector3.Scale(b.size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))));
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; uv = new Vector2[0]; colors = new Color[0]; colors32 = new Color32[0]; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals() { }
        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); else uv2 = uvs.ToArray(); }
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    // An orthographic camera at its transform's position, looking down -z at the x/y plane.
    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> s_cams = new List<Camera>();
        public Camera() { s_cams.Add(this); }
        internal override void OnCloned() { s_cams.Add(this); }
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in s_cams)
                    if (c && c.isActiveAndEnabled) { if (c.tag == "MainCamera") return c; if (first == null) first = c; }
                return first;
            }
        }
        public static Camera current => main;
        public static Camera[] allCameras { get { var l = new List<Camera>(); foreach (Camera c in s_cams) if (c && c.isActiveAndEnabled) l.Add(c); return l.ToArray(); } }
        public static int allCamerasCount => allCameras.Length;
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 8.4375f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = Color.black;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.SolidColor;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public Rect pixelRect { get { return new Rect(rect.x * Screen.width, rect.y * Screen.height, pixelWidth, pixelHeight); } set { } }
        public int pixelWidth => (int)(rect.width * (targetTexture != null ? targetTexture.width : Screen.width));
        public int pixelHeight => (int)(rect.height * (targetTexture != null ? targetTexture.height : Screen.height));
        public float aspect { get { return pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; } set { } }
        public bool allowHDR { get; set; }
        public bool useOcclusionCulling { get; set; }

        Vector3 Pos => transform != null ? transform.position : Vector3.zero;
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 c = Pos;
            float h = orthographicSize * 2f, w = h * aspect;
            return new Vector3((p.x - c.x) / w + 0.5f, (p.y - c.y) / h + 0.5f, p.z - c.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            Vector3 c = Pos;
            float h = orthographicSize * 2f, w = h * aspect;
            return new Vector3(c.x + (v.x - 0.5f) * w, c.y + (v.y - 0.5f) * h, c.z + v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { Vector3 v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z));
        public Vector3 ScreenToViewportPoint(Vector3 s) => new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z);
        public Vector3 ViewportToScreenPoint(Vector3 v) => new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        public Ray ScreenPointToRay(Vector3 s) => new Ray(ScreenToWorldPoint(s), Vector3.forward);
        public Ray ViewportPointToRay(Vector3 v) => new Ray(ViewportToWorldPoint(v), Vector3.forward);
        public void Render() { }
        public void ResetAspect() { }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public Material material { get; set; }
        public int fontSize => 16;
        public bool dynamic => true;
        public int lineHeight => 16;
        public string[] fontNames { get; set; } = new string[0];
        public bool HasCharacter(char c) => true;
        public void RequestCharactersInTexture(string characters) { }
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname);
        public static string[] GetOSInstalledFontNames() => new string[0];
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }
    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
        public Object[] allAssets => asset != null ? new[] { asset } : new Object[0];
    }

    // Bundles hold no assets here; loading a file gives none.
    public sealed class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => null;
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest();
        public Object LoadAsset(string name) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public Object LoadAsset(string name, Type type) => null;
        public AssetBundleRequest LoadAssetAsync<T>(string name) => new AssetBundleRequest();
        public AssetBundleRequest LoadAssetAsync(string name, Type type) => new AssetBundleRequest();
        public T[] LoadAllAssets<T>() where T : Object => new T[0];
        public string[] GetAllAssetNames() => new string[0];
        public bool Contains(string name) => false;
        public void Unload(bool unloadAllLoadedObjects) { DestroyImmediate(this); }
        public static AssetBundle[] GetAllLoadedAssetBundles() => new AssetBundle[0];
    }
}
