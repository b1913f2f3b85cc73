// Stand-in for the host game's tk2d builder of one tile map chunk's mesh.
using UnityEngine;

namespace tk2dRuntime.TileMap
{
    /// <summary>Builds one chunk's mesh from its tile ids. The stand-in draws no tiles: it empties
    /// the mesh and moves the chunk's object to its base cell.</summary>
    public static class ChunkMeshBuilder
    {
        public static void BuildForChunk(tk2dTileMap tileMap, SpriteChunk chunk, bool useColor, bool skipPrefabs,
            int baseX, int baseY, LayerInfo layerData)
        {
            if (chunk.mesh != null) chunk.mesh.Clear();
            if (chunk.gameObject == null) return;
            chunk.gameObject.transform.localPosition = new Vector3(tileMap.data.tileSize.x * baseX, tileMap.data.tileSize.y * baseY, 0f);
        }
    }
}
