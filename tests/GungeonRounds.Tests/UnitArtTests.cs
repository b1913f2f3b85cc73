/*
 * Tests three drawing paths: face painting with a per-pixel owner map, the remeshing of room
 * chunks when floor crumbles into pits, and the particle dress on a fighter's beam. The chunk and
 * beam tests each start a solo round through UnitSolo and return to the title afterwards. They
 * read private fields by reflection with the shared Any flags. The chunk test also fits a Harmony
 * postfix that records every chunk BuildForChunk receives in the static _built list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dungeonator;
using GungeonRounds.Arena;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Shop;
using HarmonyLib;
using tk2dRuntime.TileMap;
using UnityEngine;
using Xunit;

namespace GungeonRounds.Tests
{
    // Faces, crumbled floor and beams are drawn.
    [Collection("Game")]
    public class UnitArtTests
    {
        /// <summary>
        /// Covers every visibility and both static and instance members, so one set of flags serves
        /// the private static _inst, the instance fields _cols and _live, and the private static
        /// spy method.
        /// </summary>
        static readonly BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UnitFacePaintMarksTheOwnerOfEachPixel(bool noHat)
        {
            var d = new FaceDesign { Eyes = 1, Mouth = 1, Hair = 1, Hat = 1, HatColor = 2, HairColor = 1 };
            var t = FaceArt.NewTex();
            FaceArt.Paint(t, d, noHat);
            var px = t.GetPixels();
            // A pixel must have alpha exactly when Owner marks it with a non-zero part, so Owner
            // is read in the same order as GetPixels, just after this Paint call.
            for (int i = 0; i < px.Length; i++)
                Assert.True((px[i].a > 0f) == (FaceArt.Owner[i] != 0), "pixel " + i + ": alpha " + px[i].a + ", owner " + FaceArt.Owner[i]);
            var parts = new HashSet<byte>(FaceArt.Owner.Where(o => o != 0));
            // Dropping the hat removes owner 4 alone: with noHat the parts are 1 to 3, otherwise 1
            // to 4.
            Assert.Equal(noHat ? new byte[] { 1, 2, 3 } : new byte[] { 1, 2, 3, 4 }, parts.OrderBy(b => b).ToArray());
        }

        /// <summary>
        /// Cleared before the patch goes in, so only chunks rebuilt during this test are counted.
        /// </summary>
        static readonly List<SpriteChunk> _built = new List<SpriteChunk>();
        static void BuiltSpy(SpriteChunk chunk) { _built.Add(chunk); }

        [Fact]
        public void UnitCrumbledCellsRemeshTheirRoomChunk()
        {
            UnitSolo.Round();
            var dungeon = GameManager.Instance.Dungeon;
            var map = dungeon.MainTilemap;
            // The stand-in's tile map has no chunks: give it one overlay layer with a chunk per room.
            var info = new LayerInfo { name = "Pit Layer" };
            var layer = new Layer();
            // Gives the layer one blank chunk through its non-public chunks field.
            typeof(Layer).GetField("chunks", Any).SetValue(layer, new[] { new SpriteChunk() });
            var chunks = new List<SpriteChunk>();
            foreach (var r in dungeon.data.rooms)
            {
                var go = new GameObject("Chunk_" + r.GetRoomName());
                // Each chunk spans its room's area; a room based at (10,20) with dimensions 8x6
                // covers x 10 to 18 and y 20 to 26. roomReference lets a rebuilt chunk be traced
                // back to its room.
                chunks.Add(new SpriteChunk
                {
                    roomReference = r, spriteIds = new[] { 1 }, gameObject = go, mesh = new Mesh(),
                    startX = r.area.basePosition.x, startY = r.area.basePosition.y,
                    endX = r.area.basePosition.x + r.area.dimensions.x, endY = r.area.basePosition.y + r.area.dimensions.y,
                });
            }
            map.data.Layers = new[] { info };
            map.Layers = new[] { layer };
            map.renderData = new GameObject("Tilemap render data");
            // Keyed by the same LayerInfo that goes into map.data.Layers, so lookups of room
            // chunks for that layer find this list.
            SpriteChunk.s_roomChunks = new Dictionary<LayerInfo, List<SpriteChunk>> { { info, chunks } };

            var h = new Harmony("unittests.chunkspy");
            _built.Clear();
            try
            {
                h.Patch(AccessTools.Method(typeof(RenderMeshBuilder), nameof(RenderMeshBuilder.BuildForChunk)),
                    postfix: new HarmonyMethod(typeof(UnitArtTests).GetMethod(nameof(BuiltSpy), Any)));
                // The failure message reports Crumble.Fallen, showing whether any floor fell at
                // all within the 3000 frames.
                Assert.True(Game.Until(() => _built.Count > 0, 3000), "no chunk remeshed; fallen " + Crumble.Fallen);
                var room = _built[0].roomReference;
                // Ties the remesh to crumbling: the first rebuilt chunk's room must hold at least
                // one pit cell.
                Assert.Contains(room.Cells, c => dungeon.data[c] != null && dungeon.data[c].type == CellType.PIT);
            }
            finally
            {
                // Removes the patch and empties the layers and the room chunk table, so later
                // tests in the Game collection see none of these chunks.
                h.UnpatchAll("unittests.chunkspy");
                SpriteChunk.s_roomChunks = null;
                map.Layers = new Layer[0];
                map.data.Layers = new LayerInfo[0];
                Game.ToTitle();
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UnitBeamOfAFighterWithCardsIsDressed(bool cards)
        {
            UnitSolo.Round();
            var me = UnitSolo.Me;
            me.Cards.Clear();
            if (cards) { me.Cards["frostfire_barrel"] = 1; me.Cards["cryo_coil"] = 1; }
            // Called after Cards changes, so the gun build is worked out again from the new cards.
            GunBuild.Invalidate(me);
            Particles.Clear();
            var go = UnitSolo.Beam(me, me.Center, Vector2.up, 8f);
            try
            {
                Game.Frames(8);

                var tag = go.GetComponent<BeamTag>();
                Assert.NotNull(tag);
                var cols = (Color[])typeof(BeamTag).GetField("_cols", Any).GetValue(tag);
                // _live is read from the Particles instance held in its static _inst field.
                var live = (IList)typeof(Particles).GetField("_live", Any).GetValue(typeof(Particles).GetField("_inst", Any).GetValue(null));
                var dress = new List<Color>();
                // Counts only particles whose Z is exactly 0.5 as beam dress, and keeps their
                // colours.
                foreach (var m in live)
                    if ((float)m.GetType().GetField("Z", Any).GetValue(m) == 0.5f) dress.Add((Color)m.GetType().GetField("Col", Any).GetValue(m));
                // Particles.Clear above leaves only this beam's particles. With two cards the tag
                // holds two colours and at least one dress particle uses one of them. With no
                // cards, no dress particles appear.
                if (cards)
                {
                    Assert.Equal(2, cols.Length);
                    Assert.Contains(dress, c => cols.Contains(c));
                }
                else Assert.Empty(dress);
            }
            finally { UnityEngine.Object.DestroyImmediate(go); me.Cards.Clear(); GunBuild.Invalidate(me); }
        }
    }
}
