using tk2dRuntime.TileMap;

namespace GungeonRounds.Arena
{
    /// <summary>
    /// Remeshes one chunk of a tile map after its cells crumbled, through the tile map's own
    /// chunk builder, instead of rebuilding the whole map. Crumble sets around each call what the
    /// builder reads: the cell offsets of the map's render data (RenderMeshBuilder) and the
    /// layer's mask of the cells a room chunk already draws (preprocessedFlags).
    /// </summary>
    public static class ChunkBuilder
    {
        /// <summary>
        /// baseX and baseY are the chunk's first cell: a room chunk's start, or a normal chunk's
        /// index times the layer's division. The builder moves the chunk's object there.
        /// </summary>
        public static void Build(tk2dTileMap map, SpriteChunk ch, bool useColor, bool skipPrefabs,
            int baseX, int baseY, LayerInfo info)
        {
            RenderMeshBuilder.BuildForChunk(map, ch, useColor, skipPrefabs, baseX, baseY, info);
        }
    }
}
