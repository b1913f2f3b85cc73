/*
 * Draws each fighter's card parts onto the held gun and onto the second gun shown on the arm, and
 * draws the same kit in a build panel. Refresh finds or adds one component per fighter and calls
 * Rebuild, which collects each slot's genes and resets the styled-for markers. LateUpdate then
 * forges one sprite per slot for the current gun's style, but only when the gun id changes, and
 * lays renderers under a child object of the gun. Forged sprites live in one static cache keyed by
 * slot, genes and style, which the world parts and the panel share. Outside a match, once the
 * cache holds more than 400 entries, sprites that no live component or the panel still holds are
 * destroyed.
 */
using System;
using System.Collections.Generic;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Shop;
using GungeonRounds.UI;
using UnityEngine;

namespace GungeonRounds.Fx {
    /// <summary>Card parts drawn onto the held gun and the arm gun, one
    /// forged sprite per slot. Rarity sets the colour and the sparks.</summary>
    public sealed class GunAttachments : MonoBehaviour {
        /// <summary>
        /// The slot order used by Rebuild and by the panel table; every loop over Order in this
        /// class skips "boots", so that slot is never forged or drawn.
        /// </summary>
        public static readonly string[] Order = { "barrel", "muzzle", "scope", "magazine", "grip", "stock", "core", "ammo", "underbarrel", "charm", "boots" };

        // Most genes one slot's kit holds.
        public const int MaxGenes = 8;

        /// <summary>
        /// Fighter whose kit this component shows; Refresh sets it when it registers the component.
        /// </summary>
        public Fighter F;

        /// <summary>
        /// Renderers per slot under the held gun's root, created on demand by Renderer and hidden
        /// by Lay when their slot has no sprite.
        /// </summary>
        readonly Dictionary<string, SpriteRenderer> _parts = new Dictionary<string, SpriteRenderer>();
        readonly Dictionary<string, SpriteRenderer> _armParts = new Dictionary<string, SpriteRenderer>();
        /// <summary>
        /// Forged sprites per slot for the held gun's style and the arm gun's style; Forge's
        /// pruning keeps these alive for every registered component.
        /// </summary>
        readonly Dictionary<string, Sprite> _slotSprite = new Dictionary<string, Sprite>();
        readonly Dictionary<string, Sprite> _armSprite = new Dictionary<string, Sprite>();
        // Every slot's whole kit, down to the order within it.
        readonly Dictionary<string, List<PartForge.Gene>> _genes = new Dictionary<string, List<PartForge.Gene>>();
        /// <summary>
        /// Pickup id of the gun _slotSprite was last forged for; Rebuild sets it to int.MinValue so
        /// the next LateUpdate forges again.
        /// </summary>
        int _styledFor = int.MinValue;
        /// <summary>
        /// Same marker for the arm gun, compared against RelicFx.OtherGun's id.
        /// </summary>
        int _armStyledFor = int.MinValue;
        /// <summary>
        /// Highest rarity rank per slot; Sparks reads it to pick which parts throw sparks.
        /// </summary>
        readonly Dictionary<string, int> _slotRank = new Dictionary<string, int>();
        // The top card's own colour, not a max over the slot.
        readonly Dictionary<string, Color> _slotColor = new Dictionary<string, Color>();
        GameObject _root, _armRoot;
        /// <summary>
        /// Last arm sprite seen; a change tears down and rebuilds _armRoot.
        /// </summary>
        tk2dSprite _armGun;
        /// <summary>
        /// Gun the root is parented to; null forces a re-parent on the next LateUpdate.
        /// </summary>
        Gun _gun;
        float _nextSpark;

        /// <summary>
        /// One component per fighter, so Refresh reuses it and Forge can collect the sprites still
        /// in use; destroyed components are skipped by Unity's null test.
        /// </summary>
        static readonly Dictionary<Fighter, GunAttachments> _all = new Dictionary<Fighter, GunAttachments>();

        /// <summary>
        /// Does nothing for a null or bodiless fighter; otherwise reuses the registered component,
        /// or one already on the player object, or adds one, then rebuilds the kit.
        /// </summary>
        public static void Refresh(Fighter f) {
            if (f == null || !f.HasBody) return;
            GunAttachments g;
            if (!_all.TryGetValue(f, out g) || g == null) {
                g = f.Pc.gameObject.GetComponent<GunAttachments>() ?? f.Pc.gameObject.AddComponent<GunAttachments>();
                g.F = f;
                _all[f] = g;
            }
            g.Rebuild();
        }

        /// <summary>
        /// _follow is true only between FollowFrame and the end of the held gun's Lay, so the arm
        /// gun's Lay never applies it.
        /// </summary>
        bool _follow;
        Rect _restBox, _frameBox;

        // The live gun sprite may show another frame than the database gun's
        // own sprite (a skin). When their opaque boxes differ, parts placed
        // against the database frame follow into the live one.
        void FollowFrame(Gun gun) {
            // Cleared first so every early return leaves parts at their unmoved mounts.
            _follow = false;
            try {
                tk2dBaseSprite b = gun.sprite;
                Gun common = PickupObjectDatabase.GetById(gun.PickupObjectId) as Gun;
                tk2dBaseSprite c = common != null ? common.GetComponent<tk2dBaseSprite>() : null;
                if (b == null || c == null || b.Collection == null || c.Collection == null) return;
                // The very same frame moves nothing.
                if (b.Collection == c.Collection && b.spriteId == c.spriteId) return;
                if (!OpaqueBox(c.Collection, c.spriteId, out _restBox)
                 || !OpaqueBox(b.Collection, b.spriteId, out _frameBox)) return;
                // Follows only when widths, heights or lower-left corners differ by more than 0.01
                // units; for example a rest box 1.0 wide against a live box 1.2 wide turns
                // following on.
                _follow = Mathf.Abs(_restBox.width - _frameBox.width) > 0.01f
                       || Mathf.Abs(_restBox.height - _frameBox.height) > 0.01f
                       || Vector2.Distance(_restBox.min, _frameBox.min) > 0.01f;
            } catch { _follow = false; }
        }

        // Opaque box of a sprite definition, cached per collection and sprite index.
        static readonly Dictionary<long, Rect> _opaque = new Dictionary<long, Rect>();

        /// <summary>
        /// Returns false for a null collection or an index outside its definitions; otherwise
        /// measures once and caches the box, empty boxes included.
        /// </summary>
        static bool OpaqueBox(tk2dSpriteCollectionData coll, int id, out Rect box) {
            box = new Rect(0, 0, 0, 0);
            if (coll == null || id < 0 || coll.spriteDefinitions == null || id >= coll.spriteDefinitions.Length) return false;
            // Shifts the collection's instance id left 20 bits and XORs in the index, so indexes
            // below 2^20 never disturb the id bits.
            long k = ((long)coll.GetInstanceID() << 20) ^ (uint)id;
            // A cached empty box answers false again without rereading pixels.
            if (_opaque.TryGetValue(k, out box)) return box.width > 0;
            box = new Rect(0, 0, 0, 0);
            try {
                // The top byte of each pixel is read as alpha; u0..v1 give the sprite's extent in
                // local units, used to turn pixel columns and rows into positions.
                uint[] px = GunStyles.ReadSprite(coll.spriteDefinitions[id], 160, out int w, out int h, out float u0, out float v0, out float u1, out float v1);
                if (px != null) {
                    int l = w, r = -1, b = h, t = -1;
                    for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) if (px[y * w + x] >> 24 > 24) { if (x < l) l = x; if (x > r) r = x; if (y < b) b = y; if (y > t) t = y; }
                    // With no opaque pixel r stays -1, so the box stays zero wide and the result
                    // is false.
                    if (r >= l && t >= b) {
                        float pw = (u1 - u0) / w, ph = (v1 - v0) / h;
                        // Example: w = 4 over u 0..1 gives pw = 0.25; opaque columns 1..2 give x0
                        // = 0.25 and x1 = 0.75. Rows are counted from the top, so they subtract
                        // from v1.
                        float x0 = u0 + l * pw, x1 = u0 + (r + 1) * pw, y1 = v1 - b * ph, y0 = v1 - (t + 1) * ph;
                        box = new Rect(x0, y0, x1 - x0, y1 - y0);    // y-up
                    }
                }
            } catch { }
            // Failures and empty boxes are cached too, so a sprite that cannot be read is tried
            // only once.
            _opaque[k] = box;
            return box.width > 0;
        }

        // A mount's point in the current frame: when the gun's frame moved, the
        // part rides over the measured size ratio, clamped to 0.5-1.8.
        Vector2 Follow(float x, float y) {
            // Without a frame change the mount is used as given.
            if (!_follow) return new Vector2(x, y);
            // The rest size is floored at 0.05 before dividing; a ratio of 2.0 is clamped to 1.8.
            float rx = Mathf.Clamp(_frameBox.width / Mathf.Max(0.05f, _restBox.width), 0.5f, 1.8f);
            float ry = Mathf.Clamp(_frameBox.height / Mathf.Max(0.05f, _restBox.height), 0.5f, 1.8f);
            // Example: rest xMin 0, width 1; live xMin 0.1, width 1.2; a mount at x = 0.5 lands at
            // 0.1 + 0.5 × 1.2 = 0.7.
            return new Vector2(_frameBox.xMin + (x - _restBox.xMin) * rx, _frameBox.yMin + (y - _restBox.yMin) * ry);
        }

        // Forged sprites per kit key; entries no kit or panel still shows are
        // released once the cache grows past 400 entries while no match is running.
        static readonly Dictionary<string, Sprite> _forged = new Dictionary<string, Sprite>();

        /// <summary>
        /// Must run after the fighter's cards change; it does not forge, but hides every renderer
        /// and clears _gun and both styled-for markers, so the next LateUpdate re-parents and
        /// reforges.
        /// </summary>
        void Rebuild() {
            _genes.Clear(); _slotRank.Clear(); _slotColor.Clear();
            foreach (string slot in Order) {
                if (slot == "boots") continue;
                var gs = Genes(F, slot);
                if (gs.Count == 0) continue;
                _genes[slot] = gs;
                int r = 0;
                // A slot's rank is the highest rank among its genes.
                foreach (PartForge.Gene g in gs) r = Mathf.Max(r, g.Rank);
                _slotRank[slot] = r;
                // The slot colour is decoded from the last gene's packed accent, not blended
                // across the kit.
                _slotColor[slot] = ToColor(gs[gs.Count - 1].Accent);
            }
            // Lay turns the renderers back on for slots that still have sprites.
            foreach (var kv in _parts) if (kv.Value) kv.Value.enabled = false;
            foreach (var kv in _armParts) if (kv.Value) kv.Value.enabled = false;
            _gun = null;
            _styledFor = _armStyledFor = int.MinValue;
        }

        // Forges every slot's kit for one gun look.
        void ForgeFor(GunStyles.Look look, Dictionary<string, Sprite> into) {
            // Clearing first drops slots that lost their genes, and Lay then hides their
            // renderers; a slot whose forging returns null is left out in the same way.
            into.Clear();
            foreach (KeyValuePair<string, List<PartForge.Gene>> kv in _genes) {
                Sprite s = Forge(kv.Key, kv.Value, look.St);
                if (s != null) into[kv.Key] = s;
            }
        }

        // The card kit of fighter 'f' for one slot: one gene per card copy,
        // at most MaxGenes per card.
        public static List<PartForge.Gene> Genes(Fighter f, string slot) {
            // A null fighter yields an empty kit, which Forge turns into no sprite.
            List<PartForge.Gene> genes = new List<PartForge.Gene>();
            if (f == null) return genes;
            foreach (KeyValuePair<string, int> c in f.Cards) {
                CardsRow k = GungeonRounds.Shop.CardEffects.Card(c.Key);
                // Cards the sheet does not know, or cards for another slot, add nothing.
                if (k == null || k.Part != slot) continue;
                for (int i = 0; i < c.Value; i++) {
                    // The cap counts the slot's whole list: 5 copies of one card then 5 of another
                    // give 5 and 3 genes, since each later copy breaks at once.
                    if (genes.Count >= MaxGenes) break;
                    genes.Add(GeneOf(k));
                }
            }
            return genes;
        }

        // One card's gene: the opaque part colour plus the rarity rank.
        public static PartForge.Gene GeneOf(CardsRow c) {
            Color32 col = PartColor(c);
            // Packs the colour as 0xFFRRGGBB with full alpha, plus the rank for the card's rarity.
            return new PartForge.Gene(c.Id, 0xFF000000u | ((uint)col.r << 16) | ((uint)col.g << 8) | col.b, GungeonRounds.Shop.GunBuild.RarityRank(c.Rarity));
        }

        /// <summary>
        /// Reads back only RGB from a packed colour; the top byte is ignored.
        /// </summary>
        static Color ToColor(uint c) { return new Color(((c >> 16) & 0xFF) / 255f, ((c >> 8) & 0xFF) / 255f, (c & 0xFF) / 255f); }

        /// <summary>The forged sprite for one kit, cached per (slot, genes, style).</summary>
        public static Sprite Forge(string slot, List<PartForge.Gene> genes) { return Forge(slot, genes, PartForge.Style.Plain); }
        /// <summary>
        /// Returns null for an empty kit; a cached sprite is reused only while Unity still reports
        /// it alive.
        /// </summary>
        public static Sprite Forge(string slot, List<PartForge.Gene> genes, PartForge.Style style) {
            if (genes == null || genes.Count == 0) return null;
            string k = PartForge.KeyOf(slot, genes, style);
            Sprite s;
            if (_forged.TryGetValue(k, out s) && s) return s;
            PartForge.Forged f;
            // A failed build is logged and returns null without caching, so the next call tries
            // again.
            try { f = PartForge.Build(slot, genes, style); }
            catch (Exception e) { Plugin.Log.LogWarning("[parts] forging " + k + ": " + e.Message); return null; }
            if (f == null) return null;
            // Pruning runs only before a new sprite is cached, above 400 entries and while no
            // match runs; it keeps the panel's sprites and every registered component's held and
            // arm sprites, and destroys the rest along with their textures.
            if (_forged.Count > 400 && !GungeonRounds.Match.MatchState.Active) {
                HashSet<Sprite> keep = new HashSet<Sprite>(_panelForged.Values);
                foreach (GunAttachments g in _all.Values) {
                    if (!g) continue;
                    keep.UnionWith(g._slotSprite.Values);
                    keep.UnionWith(g._armSprite.Values);
                }
                List<string> gone = new List<string>();
                foreach (KeyValuePair<string, Sprite> kv in _forged) {
                    Sprite old = kv.Value;
                    if (old && keep.Contains(old)) continue;
                    if (old) {
                        Destroy(old.texture);
                        Destroy(old);
                    }
                    // Keys of already-destroyed sprites are removed as well.
                    gone.Add(kv.Key);
                }
                foreach (string key in gone) _forged.Remove(key);
            }
            Texture2D tex = PixelArt.NewTex(f.W, f.H);
            Color32[] px = new Color32[f.W * f.H];
            // Forged rows run top-down while texture rows start at the bottom, so row y goes to
            // H-1-y; with H = 16, row 0 becomes texture row 15. Channels are unpacked from ARGB.
            for (int y = 0; y < f.H; y++) for (int x = 0; x < f.W; x++) { uint c = f.Px[y * f.W + x]; px[(f.H - 1 - y) * f.W + x] = new Color32((byte)(c >> 16), (byte)(c >> 8), (byte)c, (byte)(c >> 24)); }
            tex.SetPixels32(px);
            tex.Apply(false);
            // The anchor is given in pixels from the top left and converted to a bottom-up
            // fraction: W = 8, AX = 2 gives 0.25; H = 4, AY = 1 gives 0.75. At 16 pixels per unit
            // one pixel is 0.0625 units, the step Lay uses.
            s = Sprite.Create(tex, new Rect(0, 0, f.W, f.H), new Vector2(f.AX / f.W, 1 - f.AY / f.H), 16f);
            // Kept out of the scene and out of saving; only the pruning above destroys these
            // sprites.
            s.hideFlags = HideFlags.HideAndDontSave;
            _forged[k] = s;
            return s;
        }

        /// <summary>Card art: the card's own part, forged alone.</summary>
        public static Sprite CardArt(CardsRow c) { return CardArt(c, PartForge.Style.Plain); }
        public static Sprite CardArt(CardsRow c, PartForge.Style style) {
            // A one-gene kit goes through the same cache as the in-world parts.
            return c == null ? null : Forge(c.Part, new List<PartForge.Gene> { GeneOf(c) }, style);
        }

        public static PartForge.Style StyleOf(Fighter f) {
            // Plain when the fighter has no body or holds no gun.
            if (f == null || !f.HasBody || f.Pc.CurrentGun == null) return PartForge.Style.Plain;
            return GunStyles.For(f.Pc.CurrentGun).St; // the gun skin decides
        }

        void LateUpdate() {
            // Times the inner work under the "GunParts.Late" profiler label.
            long t = Prof.T;
            LateUpdateInner();
            Prof.Add("GunParts.Late", t);
        }

        void LateUpdateInner() {
            if (F == null || !F.HasBody) return;
            Gun gun = F.Pc.CurrentGun;
            // With no gun the held parts hide, but the arm gun is still updated.
            if (gun == null || gun.sprite == null) {
                if (_root) _root.SetActive(false);
                ArmParts();
                return;
            }
            // The root sits at the gun's origin with no rotation or scale, so mounts are in the
            // gun's local space.
            if (gun != _gun || _root == null) {
                _gun = gun;
                if (_root == null) _root = new GameObject("GR_GunParts");
                _root.transform.parent = gun.transform;
                _root.transform.localPosition = Vector3.zero;
                _root.transform.localRotation = Quaternion.identity;
                _root.transform.localScale = Vector3.one;
            }
            Renderer shown = gun.sprite.GetComponent<Renderer>();
            // Hidden while the gun's renderer is off, the fighter is dead, or the kit is empty.
            bool visible = shown != null && shown.enabled && !F.Dead && _genes.Count > 0;
            _root.SetActive(visible);
            if (visible) {
                GunStyles.Look look = GunStyles.For(gun);
                // Sprites are reforged only when the gun id changes or Rebuild has reset the
                // marker.
                if (_styledFor != gun.PickupObjectId) {
                    _styledFor = gun.PickupObjectId;
                    ForgeFor(look, _slotSprite);
                }
                bool flipped = gun.sprite.FlipY;
                float sy = flipped ? -1f : 1f;
                Bounds b = gun.sprite.GetBounds();
                // When flipped, the bounds are negated and swapped so the frame is in unflipped
                // space; Lay multiplies y by sy again. Example: y bounds -0.2..0.3 flipped give
                // bot -0.3 and top 0.2.
                float bot = flipped ? -b.max.y : b.min.y;
                float top = flipped ? -b.min.y : b.max.y;
                float cy = (bot + top) / 2f;
                float half = (top - bot) / 2f;
                // The tip comes from the barrel offset when present, else from the right edge at
                // mid-height; Line multiplies its y by sy into the same unflipped space.
                Vector2 tip = gun.barrelOffset != null ? (Vector2)gun.barrelOffset.localPosition : new Vector2(b.max.x, cy);
                Frame fr = new Frame { Back = b.min.x, Top = cy + half, Bot = cy - half, Cy = cy, Line = tip.y * sy };
                // Front takes the larger of 0.05 in from the right edge and 0.1 behind the tip;
                // Len is floored at 0.4 units.
                fr.Front = Mathf.Max(b.max.x - 0.05f, tip.x - 0.1f);
                fr.Len = Mathf.Max(0.4f, fr.Front - fr.Back);
                FollowFrame(gun);
                Lay(_root.transform, _parts, _slotSprite, fr, look, flipped, sy);
                // Reset right after Lay so ArmParts' Lay places parts without following.
                _follow = false;
                Sparks();
            }
            ArmParts();
        }

        // The second gun shown on the fighter's arm carries the same kit,
        // styled for that gun.
        void ArmParts() {
            // When the arm sprite changes, the old root is destroyed with its child renderers, so
            // the renderer table is cleared with it.
            tk2dSprite arm = Cosmetics.ArmGunOf(F);
            if (arm != _armGun) {
                _armGun = arm;
                if (_armRoot != null) {
                    Destroy(_armRoot);
                    _armRoot = null;
                    _armParts.Clear();
                }
                if (arm != null) {
                    _armRoot = new GameObject("GR_ArmGunParts");
                    _armRoot.transform.parent = arm.transform;
                    _armRoot.transform.localPosition = Vector3.zero;
                    _armRoot.transform.localRotation = Quaternion.identity;
                }
            }
            if (_armRoot == null || arm == null) return;
            Renderer shown = arm.GetComponent<Renderer>();
            // Unlike the held gun, this does not check whether the fighter is dead.
            bool visible = shown != null && shown.enabled && _genes.Count > 0;
            _armRoot.SetActive(visible);
            if (!visible) return;
            // A negative x scale mirrors all arm parts when the arm sprite is flipped.
            _armRoot.transform.localScale = new Vector3(arm.FlipX ? -1f : 1f, 1f, 1f);
            // Styled for the fighter's other gun, reforged only when that id changes.
            int other = RelicFx.OtherGun(F);
            GunStyles.Look look = GunStyles.For(other);
            if (_armStyledFor != other) {
                _armStyledFor = other;
                ForgeFor(look, _armSprite);
            }
            Bounds b = arm.GetBounds();
            // The centre x is negated when flipped because the root's scale mirrors it back.
            float cx = arm.FlipX ? -b.center.x : b.center.x;
            Frame fr = new Frame { Back = cx - b.extents.x, Front = cx + b.extents.x - 0.05f, Top = b.center.y + b.extents.y, Bot = b.center.y - b.extents.y, Cy = b.center.y };
            // The barrel line sits 30% of the half-height above the centre.
            fr.Line = b.center.y + b.extents.y * 0.3f;
            fr.Len = Mathf.Max(0.4f, fr.Front - fr.Back);
            // The arm gun is never flipped vertically, so sy is 1.
            Lay(_armRoot.transform, _armParts, _armSprite, fr, look, false, 1f);
        }

        // Places each forged part: at the style's own mount when the look has
        // one, else at a fixed spot on the gun's frame.
        void Lay(Transform root, Dictionary<string, SpriteRenderer> parts, Dictionary<string, Sprite> sprites, Frame fr, GunStyles.Look look, bool flipped, float sy) {
            // One time sample drives the core pulse and the charm swing for all parts laid in this
            // call.
            float time = Time.time;
            Sprite barrel, mag;
            // tip is the barrel sprite's width in pixels right of its pivot; magPivot is the
            // magazine pivot's height in pixels from the bottom.
            float tip = sprites.TryGetValue("barrel", out barrel) ? barrel.rect.width - barrel.pivot.x : 0f;
            float magPivot = sprites.TryGetValue("magazine", out mag) ? mag.pivot.y : 0f;
            // Example: a barrel 12 pixels wide with pivot x 2 gives tip 10, so the muzzle sits
            // 10/16 - 0.0625 = 0.5625 units past Front.
            float muzzleX = fr.Front + (tip > 0f ? tip / 16f - 0.0625f : 0f);
            foreach (KeyValuePair<string, Sprite> kv in sprites) {
                string slot = kv.Key;
                SpriteRenderer sr = Renderer(root, parts, slot, kv.Value);
                float z = -0.02f, x = 0f, y = 0f;
                // A style mount from PartForge.Place wins, at 0.0625 units per pixel, and then
                // passes through Follow; otherwise a fixed spot on the frame is used.
                if (look.HasPixels && PartForge.Place(slot, look.St, look.MinX, look.MaxY, 0.0625f, tip, magPivot, out x, out y, out z)) {
                    Vector2 p = Follow(x, y);
                    x = p.x;
                    y = p.y;
                } else {
                    Vector2 p;
                    // The sign of z follows the panel's rule, where parts with z above zero go
                    // behind the gun; unknown slots are skipped.
                    switch (slot) {
                        case "barrel":
                            p = new Vector2(fr.Front, fr.Line);
                            break;
                        case "muzzle":
                            p = new Vector2(muzzleX, fr.Line);
                            z = -0.021f;
                            break;
                        case "scope":
                            p = new Vector2(fr.Back + fr.Len * 0.55f, fr.Top - 0.04f);
                            z = 0.015f;
                            break;
                        case "magazine":
                            p = new Vector2(fr.Back + fr.Len * 0.48f, fr.Bot + 0.04f);
                            z = 0.016f;
                            break;
                        case "grip":
                            p = new Vector2(fr.Back + fr.Len * 0.2f, fr.Bot + 0.05f);
                            z = 0.017f;
                            break;
                        case "stock":
                            p = new Vector2(fr.Back + 0.04f, fr.Line - 0.04f);
                            z = 0.02f;
                            break;
                        case "core":
                            p = new Vector2(fr.Back + fr.Len * 0.4f, (fr.Line + fr.Cy) * 0.5f);
                            z = -0.03f;
                            break;
                        case "ammo":
                            p = new Vector2(fr.Back + fr.Len * 0.5f, fr.Bot + 0.06f - magPivot / 16f);
                            z = 0.013f;
                            break;
                        case "underbarrel":
                            p = new Vector2(fr.Back + fr.Len * 0.78f, fr.Bot + 0.04f);
                            z = 0.014f;
                            break;
                        case "charm":
                            p = new Vector2(fr.Back + fr.Len * 0.08f, fr.Bot + 0.02f);
                            z = 0.01f;
                            break;
                        default:
                            continue;
                    }
                    x = p.x;
                    y = p.y;
                }
                sr.enabled = true;
                sr.flipY = flipped;
                // y is multiplied by sy to return to the gun's possibly flipped space.
                sr.transform.localPosition = new Vector3(x, y * sy, z);
                if (slot == "core") {
                    // The core's brightness swings between 0.6 and 1.0 at 7 radians per second.
                    float glow = 0.8f + 0.2f * Mathf.Sin(time * 7f);
                    sr.color = new Color(glow, glow, glow, 1f);
                }
                if (slot == "charm") {
                    // The charm swings up to 18 degrees, its phase offset by the fighter's slot so
                    // fighters sway out of step; the sign follows the flip.
                    sr.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(time * 5f + F.Slot) * 18f * sy);
                } else {
                    sr.transform.localRotation = Quaternion.identity;
                }
            }
            foreach (KeyValuePair<string, SpriteRenderer> kv in parts) {
                // Renderers for slots without a sprite this time are hidden.
                if (kv.Value && !sprites.ContainsKey(kv.Key)) kv.Value.enabled = false;
            }
        }

        /// <summary>
        /// Reuses a live renderer, re-parenting it if the root changed and swapping its sprite only
        /// when different; otherwise creates one named "gp_" plus the slot.
        /// </summary>
        SpriteRenderer Renderer(Transform root, Dictionary<string, SpriteRenderer> parts, string slot, Sprite sp) {
            SpriteRenderer sr;
            if (parts.TryGetValue(slot, out sr) && sr) {
                if (sr.transform.parent != root) sr.transform.parent = root;
                if (sr.sprite != sp) sr.sprite = sp;
                return sr;
            }
            return parts[slot] = PixelArt.Renderer(root, "gp_" + slot, sp, Vector3.zero);
        }

        // Rare parts (rank 3 and up) throw a spark now and then.
        void Sparks() {
            float time = Time.time;
            // At most one spark pass every 0.18 seconds.
            if (time < _nextSpark) return;
            _nextSpark = time + 0.18f;
            foreach (KeyValuePair<string, int> kv in _slotRank) {
                SpriteRenderer sr;
                // Each slot of rank 3 or more sparks with about even odds per pass.
                if (kv.Value < 3 || UnityEngine.Random.value > 0.5f) continue;
                // Only visible held-gun parts spark; arm parts never do.
                if (!_parts.TryGetValue(kv.Key, out sr) || !sr || !sr.enabled) continue;
                // The spark starts at the part, drifts sideways up to 0.4 and rises 0.4 to 1.2, in
                // the slot's colour.
                Particles.One((Vector2)sr.transform.position, new Vector2(UnityEngine.Random.Range(-0.4f, 0.4f), UnityEngine.Random.Range(0.4f, 1.2f)), _slotColor[kv.Key], 0.35f, 0.05f, Particles.Shape.Spark, 0f, 0f, -1.5f);
            }
        }

        // A card's part colour: its tint, else its trail, else its rarity's colour.
        public static Color PartColor(CardsRow c) {
            Color col;
            // A tint or trail of "none", or one that does not parse, falls through to the next
            // source.
            if (c.Tint != "none" && ColorUtility.TryParseHtmlString(c.Tint, out col)) return col;
            if (c.Trail != "none" && ColorUtility.TryParseHtmlString(c.Trail, out col)) return col;
            RaritiesRow rarity = Array.Find(Sheets.Rarities, x => x.Id == c.Rarity);
            // An unknown rarity falls back to a pale grey.
            if (rarity == null) return new Color(0.8f, 0.8f, 0.85f);
            return Gfx.Hex(rarity.ColorHex);
        }

        static readonly Dictionary<string, string> _upper = new Dictionary<string, string>();

        /// <summary>
        /// Caches each uppercased label so the panel does not build new strings every frame.
        /// </summary>
        static string Upper(string s) {
            string up;
            if (!_upper.TryGetValue(s, out up)) up = _upper[s] = s.ToUpperInvariant();
            return up;
        }

        /// <summary>
        /// Build serial and gun id the panel cache was made for; the starting values force a build
        /// on the first draw.
        /// </summary>
        static int _panelSerial = -1;
        static int _panelGun = int.MinValue;
        /// <summary>
        /// Panel sprites; Forge's pruning keeps these alive.
        /// </summary>
        static readonly Dictionary<string, Sprite> _panelForged = new Dictionary<string, Sprite>();
        static readonly Dictionary<string, string> _panelNames = new Dictionary<string, string>();
        /// <summary>
        /// Reused lists of screen rects for parts drawn behind and in front of the gun icon.
        /// </summary>
        static readonly List<KeyValuePair<Rect, Sprite>> _panelPlaced = new List<KeyValuePair<Rect, Sprite>>();
        static readonly List<KeyValuePair<Rect, Sprite>> _panelFront = new List<KeyValuePair<Rect, Sprite>>();

        // The build panel: the gun icon with its parts, the slot table and the
        // unlocked synergies. Parts behind the gun draw before its icon.
        public static void DrawPanel(Rect r, Fighter me, float s) {
            // s scales every panel distance; small is one size below the body text, but never
            // below 1.
            float size = West.Small;
            float small = Mathf.Max(1f, size - 1f);
            West.Board(r, West.Big, new Color(0.42f, 0.33f, 0.27f), 0.97f);
            GunBuild build = GunBuild.For(me);
            // Uses the held gun, else the last gun in the fighter's list, else -1 for none.
            int gunId = me.HasBody && me.Pc.CurrentGun != null ? me.Pc.CurrentGun.PickupObjectId : me.Guns.Count > 0 ? me.Guns[me.Guns.Count - 1] : -1;
            West.Text(r.x + 12f * s, r.y + 7f * s, "YOUR GUN", size, West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperLeft, 1f, default(Color?), float.MinValue, float.MaxValue);
            Rect iconBox = new Rect(r.x + 14f * s, r.y + 22f * s, 200f * s, r.height - 26f * s);
            // Screen size of one sprite pixel: 3 × s rounded, at least 2.
            float px = Mathf.Max(2f, Mathf.Round(3f * s));
            // A 20 by 12 pixel placeholder around the icon centre, replaced by the rect
            // DrawGunIcon reports when there is a gun.
            Rect gunRect = new Rect(iconBox.center.x - 10f * px, iconBox.center.y - 6f * px, 20f * px, 12f * px);
            if (gunId >= 0) Gfx.DrawGunIcon(iconBox, gunId, out gunRect, px);
            // The barrel line sits 35% down the gun rect, since GUI y grows downward.
            float line = gunRect.y + gunRect.height * 0.35f;
            GunStyles.Look look = gunId >= 0 ? GunStyles.For(gunId) : new GunStyles.Look();

            // Sprites and names are rebuilt only when the build's serial or the gun changes.
            if (_panelSerial != build.Serial || _panelGun != gunId) {
                _panelSerial = build.Serial;
                _panelGun = gunId;
                _panelForged.Clear();
                _panelNames.Clear();
                foreach (string slot in Order) {
                    if (slot == "boots") continue;
                    Sprite sp = Forge(slot, Genes(me, slot), look.St);
                    if (sp != null) _panelForged[slot] = sp;
                    CardsRow top;
                    build.Slots.TryGetValue(slot, out top);
                    List<CardsRow> stack;
                    // Extra cards stacked in the slot show as a count, as in "Name +2"; an empty
                    // slot shows "-".
                    int extra = build.SlotParts.TryGetValue(slot, out stack) ? stack.Count - 1 : 0;
                    _panelNames[slot] = top != null ? top.Name + (extra > 0 ? " +" + extra : "") : "-";
                }
            }

            Sprite barrel, mag;
            float tip = _panelForged.TryGetValue("barrel", out barrel) ? barrel.rect.width - barrel.pivot.x : 0f;
            float magPivot = _panelForged.TryGetValue("magazine", out mag) ? mag.pivot.y : 0f;
            // The same muzzle rule as Lay in screen pixels: one pixel in from the right edge, plus
            // tip - 1 pixels.
            float muzzleX = gunRect.xMax - px + (tip > 0f ? (tip - 1f) * px : 0f);
            _panelPlaced.Clear();
            _panelFront.Clear();
            foreach (KeyValuePair<string, Sprite> kv in _panelForged) {
                Sprite sp = kv.Value;
                float w = sp.rect.width * px;
                float h = sp.rect.height * px;
                float pivX = sp.pivot.x * px;
                // The sprite pivot counts from the bottom, so it is turned into a distance from
                // the top for GUI space.
                float pivY = (sp.rect.height - sp.pivot.y) * px;
                Vector2 at;
                float placeX, placeY, z;
                if (look.HasPixels && PartForge.Place(kv.Key, look.St, gunRect.x, 0f, px, tip, magPivot, out placeX, out placeY, out z)) {
                    // Place's y grows upward, so it is subtracted from the rect's top.
                    at = new Vector2(placeX, gunRect.y - placeY);
                } else {
                    // Fallback parts: barrel, muzzle and core go in front; every other part goes
                    // behind.
                    z = kv.Key == "barrel" || kv.Key == "muzzle" || kv.Key == "core" ? -0.01f : 0.01f;
                    switch (kv.Key) {
                        case "barrel": at = new Vector2(gunRect.xMax - px, line); break;
                        case "muzzle": at = new Vector2(muzzleX, line); break;
                        case "scope": at = new Vector2(gunRect.x + gunRect.width * 0.55f, gunRect.y + px); break;
                        case "magazine": at = new Vector2(gunRect.x + gunRect.width * 0.48f, gunRect.yMax - px); break;
                        case "grip": at = new Vector2(gunRect.x + gunRect.width * 0.2f, gunRect.yMax - px); break;
                        case "stock": at = new Vector2(gunRect.x + px, line + px); break;
                        case "core": at = new Vector2(gunRect.x + gunRect.width * 0.4f, gunRect.center.y); break;
                        case "ammo": at = new Vector2(gunRect.x + gunRect.width * 0.48f, gunRect.yMax - px + magPivot * px); break;
                        case "underbarrel": at = new Vector2(gunRect.x + gunRect.width * 0.78f, gunRect.yMax - px); break;
                        case "charm": at = new Vector2(gunRect.x + gunRect.width * 0.08f, gunRect.yMax); break;
                        default: continue;
                    }
                }
                // The rect is offset by the pivot so the pivot lands on the mount point.
                Rect dst = new Rect(at.x - pivX, at.y - pivY, w, h);
                (z > 0f ? _panelPlaced : _panelFront).Add(new KeyValuePair<Rect, Sprite>(dst, sp));
            }
            // Behind-gun parts are drawn first, then the icon, then the front parts.
            foreach (KeyValuePair<Rect, Sprite> kv in _panelPlaced) Faces.DrawSprite(kv.Key, kv.Value);
            if (gunId >= 0) {
                Rect drawn;
                Gfx.DrawGunIcon(iconBox, gunId, out drawn, px);
            }
            foreach (KeyValuePair<Rect, Sprite> kv in _panelFront) Faces.DrawSprite(kv.Key, kv.Value);

            float colX = iconBox.xMax + 14f * s;
            float rowY = r.y + 8f * s;
            float colW = 220f * s;
            float rowH = 20f * s;
            int col = 0, row = 0;
            float label = 0f;
            foreach (string slot in Order) {
                // The label column is as wide as the widest uppercased slot name plus 8 × s, so
                // names line up.
                if (slot != "boots") label = Mathf.Max(label, West.Measure(Upper(slot), small));
            }
            label += 8f * s;
            foreach (string slot in Order) {
                if (slot == "boots") continue;
                CardsRow top;
                build.Slots.TryGetValue(slot, out top);
                Rect cell = new Rect(colX + col * colW, rowY + row * rowH, colW - 8f * s, rowH);
                West.Text(cell.x, cell.y + (cell.height - West.LineH(small)) / 2f, Upper(slot), small, new Color(0.82f, 0.74f, 0.6f), TextAnchor.UpperLeft, 1f);
                string name;
                if (!_panelNames.TryGetValue(slot, out name)) name = "-";
                // A name wider than the room after the label is drawn one size smaller.
                float nameSize = West.BodyMeasure(name, size) > cell.width - label ? small : size;
                // Filled slots take their top card's colour lifted 25% toward white; empty slots
                // are greyed.
                West.Body(cell.x + label, cell.y + (cell.height - West.BodyLineH(nameSize)) / 2f + nameSize, name, nameSize, top != null ? Color.Lerp(PartColor(top), Color.white, 0.25f) : new Color(0.6f, 0.55f, 0.5f), TextAnchor.UpperLeft, 1f, true);
                // Four rows per column, so the ten drawn slots fill columns of 4, 4 and 2.
                if (++row >= 4) {
                    row = 0;
                    col++;
                }
            }

            float synX = colX + 3f * colW;
            // The synergy column follows three table columns and is drawn only when at least 120 ×
            // s remains; at most three synergies are listed.
            if (synX < r.xMax - 120f * s) {
                West.Text(synX, rowY + 4f * s, "SYNERGIES", small, new Color(0.82f, 0.74f, 0.6f), TextAnchor.UpperLeft, 1f);
                if (build.Synergies.Count == 0)
                    West.BodyWrap(new Rect(synX, rowY + rowH + 2f * s, r.xMax - synX - 12f * s, rowH * 2f), "combine the right parts to unlock one", small, new Color(0.75f, 0.7f, 0.62f), TextAnchor.UpperLeft, 1f, true, 1f);
                for (int i = 0; i < build.Synergies.Count && i < 3; i++) {
                    SynergiesRow syn = build.Synergies[i];
                    West.Text(synX, rowY + rowH * (i + 1) + 4f * s, syn.Name, small, Gfx.Hex(syn.ColorHex), TextAnchor.UpperLeft, 1f);
                }
            }
        }

        // The gun's outline a part is laid against, in the gun's local space.
        struct Frame {
            /// <summary>
            /// Back and Front are the x extents the parts use; Top, Bot and Cy the vertical extent
            /// and centre; Line the barrel's height; Len is Front - Back floored at 0.4.
            /// </summary>
            public float Back;
            public float Front;
            public float Top;
            public float Bot;
            public float Line;
            public float Cy;
            public float Len;
        }
    }
}
