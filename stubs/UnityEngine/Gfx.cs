// Stand-in for the engine's graphics objects: textures (real pixels, PNG encoding), sprites, materials, shaders, renderers, meshes, cameras, lights, fonts, asset bundles.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }
    public enum LightType { Spot, Directional, Point, Area }

    public class Texture : Object
    {
        internal int m_w, m_h;
        public virtual int width { get { return m_w; } set { m_w = value; } }
        public virtual int height { get { return m_h; } set { m_h = value; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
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
        public void SetPixel(int x, int y, Color color) { Touch(); if (x >= 0 && y >= 0 && x < m_w && y < m_h) m_px[y * m_w + x] = color; }
        public Color[] GetPixels() => GetPixels(0, 0, m_w, m_h);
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
        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_w, m_h, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            Touch();
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, m_w, m_h, colors);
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
        /// <summary>
        /// Both Apply overloads do nothing here because pixel writes already land in the array that
        /// GUI drawing, Blit and ReadPixels read; in Unity, the GPU copy changes only on Apply.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }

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
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_w = Math.Max(1, width); m_h = Math.Max(1, height); m_px = new Color32[m_w * m_h];
        }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp) DestroyImmediate(temp); }
    }

    public static class Graphics
    {
        // Copies source into dest with nearest sampling.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest makes this a no-op in this stub, unlike Unity, where a null destination
            // blits to the screen.
            if (source == null || source.m_px == null || dest == null) return;
            dest.Touch();
            for (int y = 0; y < dest.m_h; y++)
                for (int x = 0; x < dest.m_w; x++)
                    dest.m_px[y * dest.m_w + x] = source.Texel(x * source.m_w / dest.m_w, y * source.m_h / dest.m_h);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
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
            // Any name yields a shader, created and cached on first request, unlike Unity, which
            // returns null for a shader it cannot find.
            if (!s_found.TryGetValue(name, out s) || !s) s_found[name] = s = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            return s;
        }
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
        T Get<T>(string n, T def) { object v; return m_props.TryGetValue(n, out v) && v is T t ? t : def; }
        /// <summary>
        /// Every property name reports as present in this stub, unlike Unity, which checks the name
        /// against the shader's properties.
        /// </summary>
        public bool HasProperty(string n) => true;
        public void SetColor(string n, Color v) => m_props[n] = v;
        public Color GetColor(string n) => Get(n, Color.white);
        public void SetTexture(string n, Texture v) => m_props[n] = v;
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public void CopyPropertiesFromMaterial(Material mat) { m_props = new Dictionary<string, object>(mat.m_props); m_keywords = new HashSet<string>(mat.m_keywords); }
    }


    public class Renderer : Component
    {
        Material[] m_mats = new Material[0];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get { return m_mats.Length > 0 ? m_mats[0] : null; } set { if (m_mats.Length == 0) m_mats = new Material[1]; m_mats[0] = value; } }
        /// <summary>
        /// The getter hands back the shared material itself, unlike Unity, which clones it into a
        /// per-renderer instance on first access, so changes here reach every renderer sharing it.
        /// </summary>
        public Material material
        {
            get { return sharedMaterial; }
            set { sharedMaterial = value; }
        }
        public Material[] sharedMaterials { get { return (Material[])m_mats.Clone(); } set { m_mats = value != null ? (Material[])value.Clone() : new Material[0]; } }
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// mesh returns the shared mesh without copying it, unlike Unity, which instantiates a
        /// per-filter copy on first access.
        /// </summary>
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
        /// <summary>
        /// Clear leaves normals and uv2 untouched in this stub, unlike Unity, which clears all
        /// vertex data.
        /// </summary>
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; uv = new Vector2[0]; colors = new Color[0]; colors32 = new Color32[0]; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// The submesh index is ignored, so each call replaces the whole triangle list, unlike
        /// Unity, which keeps a separate list per submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        /// <summary>
        /// Every channel other than 0 writes uv2, unlike Unity, where each channel has its own UV
        /// set.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); else uv2 = uvs.ToArray(); }
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
    }


    // An orthographic camera at its transform's position, looking down -z at the x/y plane.
    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> s_cams = new List<Camera>();
        public Camera() { s_cams.Add(this); }
        internal override void OnCloned() { s_cams.Add(this); }
        public float orthographicSize { get; set; } = 8.4375f;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public int pixelWidth => (int)(rect.width * (targetTexture != null ? targetTexture.width : Screen.width));
        public int pixelHeight => (int)(rect.height * (targetTexture != null ? targetTexture.height : Screen.height));
        /// <summary>
        /// The setter ignores its value, so aspect always follows the pixel size, unlike Unity,
        /// where setting it overrides that ratio.
        /// </summary>
        public float aspect { get { return pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; } set { } }

        Vector3 Pos => transform != null ? transform.position : Vector3.zero;
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 c = Pos;
            float h = orthographicSize * 2f, w = h * aspect;
            return new Vector3((p.x - c.x) / w + 0.5f, (p.y - c.y) / h + 0.5f, p.z - c.z);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Font : Object
    {
        public Font() { }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }
    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    // Bundles hold no assets here; loading a file gives none.
    public sealed class AssetBundle : Object
    {
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest();
        public AssetBundleRequest LoadAssetAsync<T>(string name) => new AssetBundleRequest();
    }
}
