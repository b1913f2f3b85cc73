// Stand-in for the host game's tk2d sprite and tile map types.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A sprite drawn from a definition of a sprite collection. The stand-in keeps the values.</summary>
public class tk2dBaseSprite : MonoBehaviour
{
    /// <summary>
    /// Imitates tk2d sprite, animation and tile map types by storing values. A sprite keeps its
    /// collection, id, color and scale, looks up the current definition from them, and copies that
    /// definition's material to its renderer; flipping works through the sign of the scale. A blank
    /// collection, built on first use, holds one transparent 16x16 definition for sprites that have
    /// no art. Outlines are kept per sprite in a static dictionary. The tile map pieces build no
    /// meshes and only move each chunk's object to its base cell.
    /// </summary>
    public enum SpriteMaterialOverrideMode { NONE, OVERRIDE_MATERIAL_SIMPLE, OVERRIDE_MATERIAL_COMPLEX }

    public SpriteMaterialOverrideMode OverrideMaterialMode;
    public float HeightOffGround;

    private tk2dSpriteCollectionData collection;
    private int _spriteId;
    private Color _color = Color.white;
    private Vector3 _scale = Vector3.one;

    public tk2dSpriteCollectionData Collection
    {
        get { return collection; }
        set { collection = value; }
    }

    public int spriteId
    {
        get { return _spriteId; }
        set { _spriteId = value; }
    }

    public Color color
    {
        get { return _color; }
        set { _color = value; }
    }

    public Vector3 scale
    {
        get { return _scale; }
        set { _scale = value; }
    }

    public bool FlipX
    {
        get { return _scale.x < 0f; }
        set { _scale.x = value ? -Mathf.Abs(_scale.x) : Mathf.Abs(_scale.x); }
    }

    public bool FlipY
    {
        get { return _scale.y < 0f; }
        set { _scale.y = value ? -Mathf.Abs(_scale.y) : Mathf.Abs(_scale.y); }
    }

    /// <summary>The renderer on this object; one is added when there is none.</summary>
    public Renderer renderer
    {
        get
        {
            var r = GetComponent<Renderer>();
            if (r == null) r = gameObject.AddComponent<MeshRenderer>();
            return r;
        }
    }

    public tk2dSpriteDefinition CurrentSprite
    {
        get
        {
            if (collection == null || collection.spriteDefinitions == null || _spriteId < 0 || _spriteId >= collection.spriteDefinitions.Length) return null;
            return collection.spriteDefinitions[_spriteId];
        }
    }

    public void SetSprite(tk2dSpriteCollectionData newCollection, int newSpriteId)
    {
        collection = newCollection;
        _spriteId = newSpriteId;
        ForceUpdateMaterial();
    }

    public void ForceUpdateMaterial()
    {
        var def = CurrentSprite;
        if (def != null && def.material != null) renderer.sharedMaterial = def.material;
    }

    public void UpdateZDepth()
    {
    }

    /// <summary>Local bounds of the current definition, scaled.</summary>
    public Bounds GetBounds()
    {
        var def = CurrentSprite;
        Vector3 min = def != null ? Vector3.Min(def.position0, def.position3) : Vector3.zero;
        Vector3 max = def != null ? Vector3.Max(def.position0, def.position3) : new Vector3(1f, 1f, 0f);
        min = Vector3.Scale(min, _scale);
        max = Vector3.Scale(max, _scale);
        var b = new Bounds();
        b.SetMinMax(Vector3.Min(min, max), Vector3.Max(min, max));
        return b;
    }

    public Vector2 WorldBottomLeft { get { return (Vector2)(transform.position + GetBounds().min); } }
    public Vector2 WorldTopRight { get { return (Vector2)(transform.position + GetBounds().max); } }
    public Vector2 WorldCenter { get { return (Vector2)(transform.position + GetBounds().center); } }

    public static T AddComponent<T>(GameObject go, tk2dSpriteCollectionData spriteCollection, int spriteId) where T : tk2dBaseSprite
    {
        var s = go.AddComponent<T>();
        s.SetSprite(spriteCollection, spriteId);
        return s;
    }
}

public class tk2dSprite : tk2dBaseSprite
{
}

/// <summary>A list of sprite definitions sharing one atlas.</summary>
public class tk2dSpriteCollectionData : MonoBehaviour
{
    public tk2dSpriteDefinition[] spriteDefinitions = new tk2dSpriteDefinition[0];

    private static tk2dSpriteCollectionData s_blank;

    /// <summary>Stand-in only, for missing art: a collection with one 16x16 blank definition
    /// (a 1x1 world-unit quad on a blank placeholder texture).</summary>
    public static tk2dSpriteCollectionData Blank
    {
        get
        {
            if (s_blank) return s_blank;
            var go = new GameObject("BlankSpriteCollection");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_blank = go.AddComponent<tk2dSpriteCollectionData>();
            s_blank.spriteDefinitions = new[] { tk2dSpriteDefinition.Blank("blank") };
            return s_blank;
        }
    }
}

public class tk2dSpriteDefinition
{
    public enum FlipMode { None, Tk2d, TPackerCW }

    public string name = "";
    public Material material;
    public Vector2[] uvs = new Vector2[0];
    public Vector3 position0, position1, position2, position3;
    public FlipMode flipped;

    private static Texture2D s_blankTexture;

    /// <summary>Missing art: a 16x16 transparent texture.</summary>
    public static Texture2D BlankTexture
    {
        get
        {
            if (s_blankTexture) return s_blankTexture;
            s_blankTexture = new Texture2D(16, 16);
            s_blankTexture.name = "blank";
            var px = new Color[16 * 16];
            for (int i = 0; i < px.Length; i++) px[i] = Color.clear;
            s_blankTexture.SetPixels(px);
            s_blankTexture.Apply();
            return s_blankTexture;
        }
    }

    /// <summary>Stand-in only: a definition over the whole blank texture, 1x1 world unit.</summary>
    public static tk2dSpriteDefinition Blank(string name)
    {
        var mat = new Material(Shader.Find("tk2d/BlendVertexColor"));
        mat.mainTexture = BlankTexture;
        return new tk2dSpriteDefinition
        {
            name = name,
            material = mat,
            uvs = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) },
            position0 = new Vector3(0f, 0f, 0f),
            position1 = new Vector3(1f, 0f, 0f),
            position2 = new Vector3(0f, 1f, 0f),
            position3 = new Vector3(1f, 1f, 0f),
        };
    }
}

public class tk2dSpriteAnimationClip
{
    public string name = "";
}

public class tk2dSpriteAnimation : MonoBehaviour
{
    public tk2dSpriteAnimationClip[] clips = new tk2dSpriteAnimationClip[0];
}

public class tk2dSpriteAnimator : MonoBehaviour
{
    public tk2dSpriteAnimation Library;
    public int DefaultClipId;

    public tk2dSpriteAnimationClip DefaultClip
    {
        get { return Library != null && DefaultClipId >= 0 && DefaultClipId < Library.clips.Length ? Library.clips[DefaultClipId] : null; }
    }

    /// <summary>
    /// Play and Stop do nothing in this stub, unlike tk2d, where Play starts the clip and steps the
    /// sprite through its frames.
    /// </summary>
    public void Play(tk2dSpriteAnimationClip clip) { }
    public void Play(string name) { }
    public void Stop() { }
    /// <summary>True on the invulnerable frames of a player's roll (see PlayerController.OnInvulnerableRollFrame).</summary>
    public bool QueryInvulnerabilityFrame()
    {
        var player = GetComponent<PlayerController>();
        return player != null && player.OnInvulnerableRollFrame;
    }
}

public class TileIndexGrid : ScriptableObject
{
}

/// <summary>Sprite outlines; the stand-in keeps one outline material per sprite.</summary>
public static class SpriteOutlineManager
{
    private static readonly Dictionary<tk2dBaseSprite, Material> m_outlines = new Dictionary<tk2dBaseSprite, Material>();

    public static bool HasOutline(tk2dBaseSprite sprite) { return sprite != null && m_outlines.ContainsKey(sprite); }

    public static void AddOutlineToSprite(tk2dBaseSprite sprite, Color color)
    {
        if (sprite == null || m_outlines.ContainsKey(sprite)) return;
        var m = new Material(Shader.Find("Brave/Internal/SinglePassOutline"));
        m.SetColor("_OverrideColor", color);
        m_outlines[sprite] = m;
    }

    public static Material GetOutlineMaterial(tk2dBaseSprite sprite)
    {
        Material m;
        return sprite != null && m_outlines.TryGetValue(sprite, out m) ? m : null;
    }

    public static void ToggleOutlineRenderers(tk2dBaseSprite sprite, bool value) { }
}

/// <summary>A tile map: layers of chunks of tile ids. The stand-in builds no meshes.</summary>
public class tk2dTileMap : MonoBehaviour
{
    public tk2dRuntime.TileMap.TileMapData data = new tk2dRuntime.TileMap.TileMapData();
    public tk2dRuntime.TileMap.Layer[] Layers = new tk2dRuntime.TileMap.Layer[0];
    public tk2dRuntime.TileMap.ColorChannel ColorChannel;
    public GameObject renderData;
    public int width;
    public int height;
    public int partitionSizeX = 32;
    public int partitionSizeY = 32;

    public void TouchMesh(Mesh mesh) { }
}

public static class tk2dUtil
{
    public static GameObject CreateGameObject(string name) { return new GameObject(name); }
    public static T AddComponent<T>(GameObject go) where T : Component { return go.AddComponent<T>(); }
    public static Mesh CreateMesh() { return new Mesh(); }
}

namespace tk2dRuntime.TileMap
{
    public class TileMapData
    {
        public Vector3 tileSize = new Vector3(1f, 1f, 0f);
        public bool useSortingLayers;
        public LayerInfo[] Layers = new LayerInfo[0];

        public int NumLayers { get { return Layers.Length; } }
    }

    public class SpriteChunk
    {
        /// <summary>The room override chunks of the last main tile map build, per layer.</summary>
        public static Dictionary<LayerInfo, List<SpriteChunk>> s_roomChunks;

        public int[] spriteIds = new int[0];
        public GameObject gameObject;
        public Mesh mesh;
        public Dungeonator.RoomHandler roomReference;
        public int startX, startY, endX, endY;
        public bool Dirty;
        public bool IrrelevantToGameplay;

        public bool IsEmpty
        {
            get
            {
                foreach (var id in spriteIds) if (id >= 0) return false;
                return true;
            }
        }
    }

    public class LayerInfo
    {
        public string name = "";
        public int unityLayer;
        public string sortingLayerName = "";
        public int sortingOrder;
        public bool useColor;
        public bool skipMeshGeneration;
        public int overrideChunkXOffset;
        public int overrideChunkYOffset;
        public bool[] preprocessedFlags;
    }

    public class Layer
    {
        public GameObject gameObject;
        public int divX = 32;
        public int divY = 32;
        public int numRows;
        public int numColumns;
        /// <summary>
        /// Nothing in this stub ever fills chunks, so GetChunk always gives null, IsEmpty is always
        /// true and ClearDirtyFlag touches nothing, unlike tk2d, whose layers create their chunks
        /// when the map is built.
        /// </summary>
        private SpriteChunk[] chunks = new SpriteChunk[0];

        public bool IsEmpty { get { return chunks.Length == 0; } }

        public SpriteChunk GetChunk(int x, int y)
        {
            int i = y * numColumns + x;
            return i >= 0 && i < chunks.Length ? chunks[i] : null;
        }

        public void CreateOverrideChunk(SpriteChunk chunk) { }
        public void ClearDirtyFlag() { foreach (var c in chunks) if (c != null) c.Dirty = false; }
    }

    public class ColorChannel
    {
        /// <summary>
        /// Always true in this stub, whatever colors were meant to be set, unlike tk2d, where the
        /// answer depends on whether the channel holds any colors.
        /// </summary>
        public bool IsEmpty { get { return true; } }
    }

    public static class BuilderUtil
    {
        public static void CreateOverrideChunkData(SpriteChunk chunk, tk2dTileMap tileMap, int layerId, string name) { }

        /// <summary>The tile index of a raw tile id (flags stripped), -1 for none.</summary>
        public static int GetTileFromRawTile(int rawTile)
        {
            return rawTile < 0 ? -1 : rawTile & 0x00ffffff;
        }
    }

    public static class RenderMeshBuilder
    {
        public static int CurrentCellXOffset;
        public static int CurrentCellYOffset;

        /// <summary>Builds one chunk's mesh from its tile ids. The stand-in draws no tiles: it empties
        /// the mesh and moves the chunk's object to its base cell.</summary>
        public static void BuildForChunk(tk2dTileMap tileMap, SpriteChunk chunk, bool useColor, bool skipPrefabs,
            int baseX, int baseY, LayerInfo layerData)
        {
            if (chunk.mesh != null) chunk.mesh.Clear();
            if (chunk.gameObject == null) return;
            chunk.gameObject.transform.localPosition = new Vector3(tileMap.data.tileSize.x * baseX, tileMap.data.tileSize.y * baseY, 0f);
        }
    }
}
