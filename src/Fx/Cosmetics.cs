/*
 * Draws and animates relic and ascension wearables around one fighter, and for some relics adds a
 * gameplay effect: the guon stones destroy enemy projectiles they touch. Refresh is the entry
 * point. It creates or reuses one component per fighter, stored in the static map, and calls
 * Rebuild, which destroys every existing piece and recreates renderers from the cosmetic id of
 * each relic and the look of each ascension. Each LateUpdate then moves every piece to the body's
 * current position and animates it. Pieces live in two name-keyed maps plus a few fixed arrays,
 * and the per-frame code finds them by the same names, so a key added in Rebuild or RebuildExtra
 * only moves if a matching lookup exists in LateUpdateInner, LateExtra or LateAscension.
 * StandLunge and ArmGunOf are static hooks that reach the per-fighter instance through the same
 * map.
 */
using System.Collections.Generic;
using UnityEngine;
using GungeonRounds.Combat;
using GungeonRounds.Fighters;
using Blob = GungeonRounds.Fighters.Faces.Blob;
using GungeonRounds.Match;

namespace GungeonRounds.Fx
{
    /// <summary>Attaches relic/ascension wearables to a fighter, as a child of the character.
    /// Adding a new cosmetic is one case in Rebuild + one in LateUpdate + one drawn sprite.</summary>
    public sealed class Cosmetics : MonoBehaviour
    {
        /// <summary>
        /// The fighter these pieces belong to. Refresh sets it straight after AddComponent and
        /// before the first Rebuild, and every update reads it without a null guard until
        /// LateUpdateInner's first check, so the component is only usable once Refresh has set
        /// this.
        /// </summary>
        public Fighter F;
        /// <summary>
        /// Renderers made by Rebuild through Get, keyed by piece name such as "wingL" or "halo".
        /// LateUpdateInner finds each piece with TryGetValue on the same key, so a piece whose key
        /// is never looked up keeps its spawn offset under this object and is not animated.
        /// </summary>
        private readonly Dictionary<string, SpriteRenderer> _r = new Dictionary<string, SpriteRenderer>();
        /// <summary>
        /// Tail segments in order from the root at index 0 towards the tip, each placed a little
        /// further back along _path.
        /// </summary>
        private readonly List<SpriteRenderer> _tail = new List<SpriteRenderer>();
        /// <summary>
        /// Recent tail anchor positions, newest at index 0, capped at 60 entries. It is cleared
        /// whenever the body is hidden, so after the fighter reappears the tail does not stretch
        /// back to where it was before.
        /// </summary>
        private readonly List<Vector2> _path = new List<Vector2>();
        /// <summary>
        /// The two orbiting stones, with the blue sprite in slot 0 and the red in slot 1. Empty
        /// slots are null, and UpdateGuon tests slot 0 alone to decide whether stones exist.
        /// </summary>
        private readonly SpriteRenderer[] _guon = new SpriteRenderer[2];
        /// <summary>
        /// Time.time at which each stone may block again. The initial 0 makes both ready from the
        /// first frame.
        /// </summary>
        private readonly float[] _guonReadyAt = new float[2];
        /// <summary>
        /// Three orbiting bees, filled only for the "bees" cosmetic; null slots are skipped in
        /// LateUpdateInner.
        /// </summary>
        private readonly SpriteRenderer[] _bees = new SpriteRenderer[3];
        /// <summary>
        /// Time of the last StandLunge call. Starting at -99 keeps the lunge factor at 0 from the
        /// first frame, because 1 - (now + 99) / 0.45 is negative for any non-negative time.
        /// </summary>
        private float _lungeAt = -99f;
        /// <summary>
        /// World-space point the stand punches towards, set together with _lungeAt.
        /// </summary>
        private Vector2 _lungeTo;
        /// <summary>
        /// Earliest Time.time at which Motes may spawn another round of ambient particles.
        /// </summary>
        private float _nextMote;

        /// <summary>
        /// One Cosmetics per fighter, shared by Refresh, StandLunge and ArmGunOf. Entries are not
        /// removed when a component destroys itself, so each lookup also tests the stored value
        /// against null with Unity's equality, which treats a destroyed component as null.
        /// </summary>
        private static readonly Dictionary<Fighter, Cosmetics> _all = new Dictionary<Fighter, Cosmetics>();

        /// <summary>
        /// Creates the fighter's cosmetics object on first use, rebuilds every piece from its
        /// current relics and ascensions, and then re-picks the face sprite. Call it whenever the
        /// loadout changes.
        /// </summary>
        public static void Refresh(Fighter f)
        {
            // A null fighter or one without a body gets nothing, and the map is not touched.
            if (f == null || !f.HasBody) return;
            Cosmetics c;
            // A stored component that LateUpdateInner has destroyed compares equal to null here,
            // so a fresh object is made and written over the stale entry.
            if (!_all.TryGetValue(f, out c) || c == null)
            {
                var go = new GameObject("GR_Cosmetics");
                // Parenting under the player controller ties the object's lifetime to the
                // character. Its world position is still rewritten every LateUpdate from the body,
                // so the parent's own offset does not matter.
                go.transform.parent = f.Pc.transform;
                c = go.AddComponent<Cosmetics>();
                c.F = f;
                _all[f] = c;
            }
            // Runs on every call, for new and reused components alike, so the pieces always match
            // the current relic list.
            c.Rebuild();
            // the face sprite depends on whether a hat is hidden - re-pick it on every loadout change
            Blob fb = Faces.BlobOf(f);
            // Faces.HatHidden is passed to FaceSprite, so the sprite can change even when face and
            // look are the same. Only a differing sprite is assigned.
            if (fb != null && fb.Face != null)
            {
                var sp = Faces.FaceSprite(f.Face, f.Look, Faces.HatHidden(f));
                if (fb.Face.sprite != sp) fb.Face.sprite = sp;
            }
        }

        /// <summary>Stand Strike right cross aimed at a point. No-op for fighters without Stand Strike.</summary>
        public static void StandLunge(Fighter f, Vector2 at)
        {
            Cosmetics c;
            if (f != null && _all.TryGetValue(f, out c) && c != null) { c._lungeAt = Time.time; c._lungeTo = at; }
        }

        /// <summary>
        /// Returns the renderer stored under key in _r, creating it as a child of this object at
        /// local (0, 0, z) if it is missing or destroyed, and always sets its sprite. Because
        /// Rebuild empties _r first, the reuse path only applies when two relics share a cosmetic
        /// in one rebuild. The second call then finds the same key and makes no duplicate.
        /// </summary>
        private SpriteRenderer Get(string key, Sprite sp, float z)
        {
            SpriteRenderer r;
            if (!_r.TryGetValue(key, out r) || r == null)
            {
                // The z given here is only the spawn offset. Place sets the same offset again
                // every frame, so the two values in Rebuild and LateUpdateInner are kept equal.
                r = PixelArt.Renderer(transform, key, sp, new Vector3(0f, 0f, z));
                _r[key] = r;
            }
            r.sprite = sp;
            return r;
        }

        /// <summary>
        /// Destroys every piece this component owns and recreates them from F.Relics, then hands
        /// over to RebuildExtra. Tearing everything down first is what removes pieces of relics the
        /// fighter no longer has. The cost is that unchanged pieces are also recreated.
        /// </summary>
        private void Rebuild()
        {
            // Testing kv.Value skips renderers Unity has already destroyed, such as ones removed
            // along with a parent.
            foreach (var kv in _r) if (kv.Value) Destroy(kv.Value.gameObject);
            _r.Clear();
            foreach (var kv in _x) if (kv.Value) Destroy(kv.Value.gameObject);
            _x.Clear();
            foreach (var r in _tail) if (r) Destroy(r.gameObject);
            _tail.Clear();
            // The fixed arrays are nulled as well as destroyed, so the per-frame loops and
            // UpdateGuon's slot-0 test see empty slots afterwards.
            for (var i = 0; i < 2; i++) { if (_guon[i]) Destroy(_guon[i].gameObject); _guon[i] = null; }
            for (var i = 0; i < 3; i++) { if (_bees[i]) Destroy(_bees[i].gameObject); _bees[i] = null; }

            // size the body first
            Blob blob = Faces.BlobOf(F);
            // Body scale is the big-head factor times RelicFx.BodyScale. For example, with
            // big_head, Value2 giving 1.35 and BodyScale 0.8, the blob scale is 1.08. Without
            // big_head it is just BodyScale.
            if (blob != null) blob.Scale = (F.HasRelic("big_head") ? Relics.Value2("big_head", 1.35f) : 1f) * RelicFx.BodyScale(F);

            // Relics without a row are skipped. A cosmetic id not listed in this switch gets
            // nothing here and may still be handled by RebuildExtra's switch.
            foreach (var id in F.Relics)
            {
                var def = Relics.Row(id);
                if (def == null) continue;
                switch (def.Cosmetic)
                {
                    case "halo": Get("halo", Art.Halo, -0.06f); break;
                    case "wings": Get("wingL", Art.WingUp, 0.06f); Get("wingR", Art.WingUp, 0.06f); break;
                    case "horns": Get("hornL", Art.Horn, -0.05f); Get("hornR", Art.Horn, -0.05f); break;
                    case "crown": Get("crown", Art.Crown, -0.07f); break;
                    case "tail":
                        // Nine segments per tail cosmetic. Index 8 takes the tip sprite and the
                        // rest take the plain segment. Their positions are set each frame by
                        // UpdateTail, so the spawn offset is zero.
                        for (var i = 0; i < 9; i++)
                        {
                            var r = PixelArt.Renderer(transform, "tail" + i, i == 8 ? Art.TailTip : Art.TailSeg, Vector3.zero);
                            _tail.Add(r);
                        }
                        break;
                    // Stand and fist are always created together. UpdateStand indexes "fist"
                    // directly once "stand" is found, and would throw if only one existed.
                    case "stand": Get("stand", Art.Stand, 0.08f); Get("fist", Art.Fist, -0.08f); break;
                    case "third_eye": Get("eye", Art.Eye, -0.06f); break;
                    // Guon stones bypass Get and go into fixed slots, because UpdateGuon addresses
                    // them by index.
                    case "guon":
                        _guon[0] = PixelArt.Renderer(transform, "guon0", Art.GuonBlue, Vector3.zero);
                        _guon[1] = PixelArt.Renderer(transform, "guon1", Art.GuonRed, Vector3.zero);
                        break;
                    case "phoenix": Get("crest", Art.Crest(0), -0.065f); break;
                    case "iron": Get("iron", Art.Iron, -0.035f); break;
                    case "cape": Get("cape", Art.Cape(0), 0.07f); break;
                    case "jetpack": Get("jet", Art.Jetpack, 0.065f); break;
                    case "crystal_heart": Get("heart", Art.CrystalHeart, -0.06f); break;
                    case "war_paint": Get("paint", Art.WarPaint, -0.045f); break;
                    case "bees":
                        // Like the wings and horns, both antennae are made together, because
                        // LateUpdateInner indexes "antR" directly once "antL" is found.
                        Get("antL", Art.Antenna, -0.05f); Get("antR", Art.Antenna, -0.05f);
                        for (var i = 0; i < 3; i++) _bees[i] = PixelArt.Renderer(transform, "bee" + i, Art.Bee, Vector3.zero);
                        break;
                    case "heart_spirit": Get("spirit", Art.HeartSpirit, -0.06f); break;
                    case "feather": Get("feather", Art.Feather, -0.066f); break;
                    case "magnet": Get("magnet", Art.Magnet, -0.06f); break;
                    case "bandana": Get("band", Art.Bandana, -0.05f); Get("bandTail", Art.BandanaTail, 0.05f); break;
                    case "echo_gun": Get("echo", Art.EchoGun, 0.06f); break;
                    case "battery_pack": Get("battery", Art.Battery, 0.065f); break;
                    case "red_eyes": Get("blood", Art.RedEyes, -0.07f); break;
                }
            }

            // Runs last, so the blob scale set above is already in place when the ascension tint
            // and overlay are applied to the same blob.
            RebuildExtra(blob);
        }

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so the pieces follow where the body
        /// ended up this frame. The work is bracketed by Prof.T and Prof.Add under a fixed label.
        /// </summary>
        private void LateUpdate()
        {
            var t0 = Prof.T;
            LateUpdateInner();
            Prof.Add("Cosmetics.Late", t0);
        }

        private void LateUpdateInner()
        {
            // Once the fighter is gone or bodyless, the component destroys its own object. The
            // stale map entry is replaced the next time Refresh runs for that fighter.
            if (F == null || !F.HasBody) { Destroy(gameObject); return; }
            Blob blob = Faces.BlobOf(F);
            // Visibility follows the body renderer's enabled flag, so pieces vanish whenever the
            // body is hidden, and also when there is no blob at all.
            bool vis = blob != null && blob.Body != null && blob.Body.enabled;
            float now = Time.time;
            // The blob's position is the anchor when there is one, otherwise the controller's.
            // Every piece is placed relative to this point.
            Vector3 feetV = blob != null ? blob.transform.position : F.Pc.transform.position;
            Vector2 c = feetV;
            float z = feetV.z;
            // Only the big-head factor, not RelicFx.BodyScale, scales head-mounted pieces. With
            // 1.35, top below is 0.55 × 1.35 = 0.7425 instead of 0.55.
            float scale = F.HasRelic("big_head") ? Relics.Value2("big_head", 1.35f) : 1f;
            // head height - accessories on top hang off this, so they rise with a bigger head
            float top = 0.55f * scale;
            bool left = F.FacingLeft;
            // side is +1 facing right and -1 facing left. Offsets written as -side × d therefore
            // sit on the side the fighter faces away from, such as cape, jetpack and battery.
            float side = left ? -1f : 1f;
            float alpha = blob != null ? blob.Alpha : 1f;
            // Moves the root to the anchor first. Place reads transform.position, so every Place
            // call in this frame depends on this line running before them.
            transform.position = new Vector3(c.x, c.y, z);

            // Every piece takes the body's visibility here. Later code may switch some back off,
            // such as the fist, cloud bolt, laser, bubble and watch ring, and those later writes
            // win.
            foreach (var kv in _r) if (kv.Value) kv.Value.enabled = vis;
            foreach (var kv in _x) if (kv.Value) kv.Value.enabled = vis;
            foreach (var r in _tail) if (r) r.enabled = vis;
            for (var i = 0; i < 2; i++) if (_guon[i]) _guon[i].enabled = vis;
            for (var i = 0; i < 3; i++) if (_bees[i]) _bees[i].enabled = vis;
            // While hidden, nothing is positioned or animated, and the tail history is dropped.
            if (!vis) { _path.Clear(); return; }

            // Shared bob of ±0.05 units with a period of 2π/3 ≈ 2.09 seconds, used by the halo,
            // spirit and magnet.
            float bob = Mathf.Sin(now * 3f) * 0.05f;

            // halo: gold ring bobbing above the head, gently pulsing
            SpriteRenderer r0;
            if (_r.TryGetValue("halo", out r0))
            {
                Place(r0, 0f, top + 0.42f + bob, -0.06f);
                // Alpha swings between 0.7 and 1.0 of the blob's alpha at 5 radians per second, so
                // the halo fades with the body.
                r0.color = new Color(1f, 1f, 1f, alpha * (0.85f + 0.15f * Mathf.Sin(now * 5f)));
            }

            // wings flap, faster while moving
            if (_r.TryGetValue("wingL", out r0))
            {
                // sqrMagnitude > 1 means moving faster than 1 unit per second. The flap then runs
                // at 14 rather than 5 radians per second, and the up sprite shows for the half of
                // each cycle where the sine is positive.
                bool flying = Mathf.Sin(now * (F.Pc.specRigidbody.Velocity.sqrMagnitude > 1f ? 14f : 5f)) > 0f;
                // Indexed directly because the wings case in Rebuild always adds wingR alongside
                // wingL. Both share one sprite and are mirrored with flipX.
                SpriteRenderer r1 = _r["wingR"];
                r0.sprite = r1.sprite = flying ? Art.WingUp : Art.WingDown;
                Place(r0, -0.42f, 0.1f, 0.06f); r0.flipX = true;
                Place(r1, +0.42f, 0.1f, 0.06f); r1.flipX = false;
                r0.color = r1.color = new Color(1f, 1f, 1f, alpha);
            }

            // horns spread with the head's scale
            if (_r.TryGetValue("hornL", out r0))
            {
                // Horns sit ±0.28 × scale apart, so with a 1.35 head they spread to ±0.378.
                Place(r0, -0.28f * scale, top - 0.02f, -0.05f); r0.flipX = false;
                SpriteRenderer r1 = _r["hornR"];
                Place(r1, +0.28f * scale, top - 0.02f, -0.05f); r1.flipX = true;
            }

            // crown sits a touch lower under a halo
            if (_r.TryGetValue("crown", out r0))
                Place(r0, 0f, top + (F.HasRelic("halo") ? 0.02f : 0.04f), -0.07f);

            // third eye blinks every few seconds
            if (_r.TryGetValue("eye", out r0))
            {
                Place(r0, 0f, 0.32f * scale, -0.06f);
                // Mathf.Repeat wraps time into 0 to 3.2 seconds, so the eye is shut for the first
                // 0.12 seconds of each 3.2-second cycle.
                r0.sprite = Mathf.Repeat(now, 3.2f) < 0.12f ? Art.EyeShut : Art.Eye;
            }

            // ember crest above the head, flickering through three frames
            if (_r.TryGetValue("crest", out r0))
            {
                // (int)(now × 10) % 3 steps through crest frames 0, 1 and 2 ten times a second,
                // and stays inside the three cached frames of Art.Crest.
                r0.sprite = Art.Crest((int)(now * 10f) % 3);
                Place(r0, 0f, top + 0.02f, -0.065f);
            }

            // iron plate over the body, scaled with the head
            if (_r.TryGetValue("iron", out r0))
            {
                Place(r0, 0f, 0f, -0.035f);
                // The plate is scaled by the head factor in both axes, and its alpha follows the
                // blob.
                r0.transform.localScale = new Vector3(scale, scale, 1f);
                r0.color = new Color(1f, 1f, 1f, alpha);
            }

            // cape flaps behind and flips with facing
            if (_r.TryGetValue("cape", out r0))
            {
                // Two cape frames alternate six times a second. The x offset of -side × 0.32 keeps
                // the cape behind the facing direction, and flipX mirrors it to match.
                r0.sprite = Art.Cape((int)(now * 6f) % 2);
                Place(r0, -side * 0.32f, -0.05f, 0.07f);
                r0.flipX = left;
            }

            // thruster pack - flame sparks while a speed buff is up
            if (_r.TryGetValue("jet", out r0))
            {
                Place(r0, -side * 0.48f, -0.02f, 0.065f); r0.flipX = left;
                // Sparks appear only while the speed buff reads above 0.05, and even then on about
                // 80% of frames, which gives an uneven stream.
                if (Buffs.Current(F, BuffKind.Speed) > 0.05f && Random.value < 0.8f)
                    Particles.One(c + new Vector2(-side * 0.5f, -0.35f), new Vector2(-side * 0.5f, -3f),
                        Random.value < 0.5f ? new Color(1f, 0.6f, 0.1f) : new Color(1f, 0.9f, 0.3f), 0.25f, 0.12f, Particles.Shape.Ember, 0f, 0f, -1.5f);
            }

            // crystal heart pulses at the chest
            if (_r.TryGetValue("heart", out r0))
            {
                Place(r0, side * 0.12f, -0.2f * scale, -0.06f);
                // Alpha pulses between 0.5 and 1.0 of the blob's alpha at 6 radians per second.
                r0.color = new Color(1f, 1f, 1f, alpha * (0.75f + 0.25f * Mathf.Sin(now * 6f)));
            }

            // war paint: follows facing and the head's scale
            if (_r.TryGetValue("paint", out r0)) { Place(r0, 0f, 0f, -0.045f); r0.transform.localScale = new Vector3(scale, scale, 1f); r0.flipX = left; }

            // antennae on the head
            SpriteRenderer r2;
            if (_r.TryGetValue("antL", out r0))
            {
                Place(r0, -0.18f * scale, top + 0.05f, -0.05f); r0.flipX = true;
                r2 = _r["antR"]; Place(r2, +0.18f * scale, top + 0.05f, -0.05f); r2.flipX = false;
            }
            // three bees buzzing round the fighter
            for (var i = 0; i < 3; i++)
            {
                if (!_bees[i]) continue;
                // Phases 2.094 radians apart (about a third of a turn) spread the bees evenly. The
                // vertical term uses ang × 1.3, so vertical and horizontal cycles drift apart and
                // the path never closes. A 25 radians-per-second term of ±0.04 adds buzz.
                float ang = now * 4f + i * 2.094f;
                Vector2 o = new Vector2(Mathf.Cos(ang) * 0.95f, Mathf.Sin(ang * 1.3f) * 0.45f + 0.15f + Mathf.Sin(now * 25f + i) * 0.04f);
                // The z offset flips around the vertical centre of 0.15, so each bee is on one
                // side of the body in the upper half of its path and on the other side in the
                // lower half.
                _bees[i].transform.position = new Vector3(c.x + o.x, c.y + o.y, z + (o.y > 0.15f ? 0.05f : -0.05f));
                // sin(ang) > 0 is the half of the orbit where cos(ang), and so x, is falling, so
                // the sprite is mirrored while a bee moves towards -x.
                _bees[i].flipX = Mathf.Sin(ang) > 0f;
            }

            // heart spirit floats beside them
            if (_r.TryGetValue("spirit", out r0))
            {
                // The spirit bobs twice as far as the shared bob, ±0.1, on the facing side.
                Place(r0, side * 0.75f, 0.55f + bob * 2f, -0.06f);
            }

            // feather sways on the head
            if (_r.TryGetValue("feather", out r0))
            {
                Place(r0, side * 0.18f, top + 0.08f, -0.066f); r0.flipX = left;
                // The feather rocks ±8 degrees at 4 radians per second. Rotation turns about the
                // sprite's pivot, which Art.Feather sets on the bottom edge.
                r0.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(now * 4f) * 8f);
            }

            // magnet bobs behind the head
            if (_r.TryGetValue("magnet", out r0))
            {
                Place(r0, -side * 0.5f, top + 0.3f + bob, -0.06f);
            }

            // bandana: band over the brow with the tail flowing off behind
            if (_r.TryGetValue("band", out r0))
            {
                Place(r0, 0f, 0.3f * scale, -0.05f); r0.flipX = left;
                // The band stretches only horizontally with the head factor, so its height stays
                // fixed.
                r0.transform.localScale = new Vector3(scale, 1f, 1f);
                SpriteRenderer t = _r["bandTail"];
                // The tail's sprite is set again each frame, then it is placed behind the facing
                // side and bounced ±0.03 at 12 radians per second.
                t.sprite = Art.BandanaTail;
                Place(t, -side * 0.62f * scale, 0.25f * scale + Mathf.Sin(now * 12f) * 0.03f, 0.05f); t.flipX = left;
            }

            // echo gun hovers behind the shoulder, fading in and out
            if (_r.TryGetValue("echo", out r0))
            {
                Place(r0, -side * 0.7f, 0.45f + bob, 0.06f); r0.flipX = left;
                // Alpha runs between 0.35 and 0.75 at 4 radians per second.
                r0.color = new Color(1f, 1f, 1f, 0.55f + 0.2f * Mathf.Sin(now * 4f));
            }

            // battery pack on the back
            if (_r.TryGetValue("battery", out r0)) { Place(r0, -side * 0.5f, -0.02f, 0.065f); r0.flipX = left; }

            // red eyes: steady glow and sparks while a fire-rate buff is up
            if (_r.TryGetValue("blood", out r0))
            {
                // The same 0.05 threshold as the jetpack, here against the fire-rate buff.
                bool raging = Buffs.Current(F, BuffKind.FireRate) > 0.05f;
                Place(r0, side * 0.07f * scale, 0.1f * scale, -0.07f); r0.flipX = left;
                // Fully opaque while the buff is up, otherwise pulsing between 0.4 and 0.9 of the
                // blob's alpha.
                r0.color = new Color(1f, 1f, 1f, alpha * (raging ? 1f : 0.65f + 0.25f * Mathf.Sin(now * 6f)));
                // About half of raging frames emit a spark from near the eyes, drifting away from
                // the facing side.
                if (raging && Random.value < 0.5f)
                    Particles.One(c + new Vector2(side * 0.07f * scale + Random.Range(-0.12f, 0.12f), 0.1f * scale), new Vector2(-side * 1.5f, Random.Range(0.2f, 0.8f)),
                        new Color(1f, 0.15f, 0.1f), 0.3f, 0.06f, Particles.Shape.Ember, 0f, 0f, -1.5f);
            }

            // Pieces with their own state or moving parts are handled after the fixed pieces.
            // LateExtra also runs LateAscension, and Motes runs last with its own time throttle.
            UpdateStand(c, z, side, now, alpha);
            UpdateTail(c, z, scale);
            UpdateGuon(c, z, now);
            LateExtra(c, z, side, top, scale, now, alpha, left);
            Motes(c, now);
        }

        /// <summary>
        /// Sets a piece's world position to the root plus the given offset. Because it writes world
        /// position directly, parent rotation and scale do not affect where the piece lands. It is
        /// only valid after LateUpdateInner has moved the root this frame.
        /// </summary>
        private void Place(SpriteRenderer r, float x, float y, float zOff)
        {
            r.transform.position = new Vector3(transform.position.x + x, transform.position.y + y, transform.position.z + zOff);
        }

        /// <summary>
        /// Floats the stand behind the fighter and, for 0.45 seconds after StandLunge, sweeps it
        /// out towards the target and back while the fist jabs along the way.
        /// </summary>
        private void UpdateStand(Vector2 c, float z, float side, float now, float alpha)
        {
            SpriteRenderer st;
            if (!_r.TryGetValue("stand", out st)) return;
            SpriteRenderer fist = _r["fist"];
            // Example: 0.225 seconds after a lunge, lungeT is 1 - 0.225 / 0.45 = 0.5. From 0.45
            // seconds onward it is clamped to 0 and the stand rests.
            float lungeT = Mathf.Clamp01(1f - (now - _lungeAt) / 0.45f);
            // The rest spot is 0.55 units behind the facing side and 0.55 up, bobbing ±0.06 at 2.5
            // radians per second.
            Vector2 bodyAt = c + new Vector2(-side * 0.55f, 0.55f + Mathf.Sin(now * 2.5f) * 0.06f);
            Vector2 standAt = bodyAt;
            if (lungeT > 0f)
            {
                // The punch point lies 60% of the way from the body to the target. A target 2
                // units to the right gives a point 1.2 units to the right.
                Vector2 punch = Vector2.Lerp(c, _lungeTo, 0.6f);
                // Weighting by sin(lungeT × π) gives 0 at the start and end of the lunge and 1 at
                // its midpoint, so the stand goes out and comes back.
                standAt = Vector2.Lerp(bodyAt, punch, Mathf.Sin(lungeT * Mathf.PI));
            }
            st.transform.position = new Vector3(standAt.x, standAt.y, z + 0.08f);
            st.flipX = side < 0f;
            st.color = new Color(1f, 1f, 1f, 0.72f * alpha);
            // The fist shows only during a lunge and only while the stand is visible. This
            // overrides the visibility set earlier in the frame.
            fist.enabled = st.enabled && lungeT > 0f;
            if (fist.enabled)
            {
                Vector2 dir = (_lungeTo - standAt).normalized;
                // reach is a sawtooth running from 0 to 1 twenty times a second, so the fist
                // repeatedly shoots from 0.3 to 0.9 units along the aim. The sine term shakes it
                // ±0.25 units sideways at 37 radians per second.
                float reach = Mathf.Repeat(now * 20f, 1f);
                Vector2 fistAt = standAt + dir * (0.3f + 0.6f * reach)
                               + new Vector2(-dir.y, dir.x) * (Mathf.Sin(now * 37f) * 0.25f);
                fist.transform.position = new Vector3(fistAt.x, fistAt.y, z - 0.08f);
            }
        }

        /// <summary>
        /// Lays the tail segments along the recent path of a point just below the body, so the tail
        /// trails the way the fighter walked. s is the head factor passed from LateUpdateInner.
        /// </summary>
        private void UpdateTail(Vector2 c, float z, float s)
        {
            if (_tail.Count == 0) return;
            // The anchor sits 0.25 × s below the body's anchor point.
            Vector2 anchor = c + new Vector2(0f, -0.25f * s);
            // A new point is recorded only after moving more than √0.012 ≈ 0.11 units from the
            // newest one, so standing still adds nothing and the 60-point history spans real
            // distance.
            if (_path.Count == 0 || (anchor - _path[0]).sqrMagnitude > 0.012f)
            {
                _path.Insert(0, anchor);
                if (_path.Count > 60) _path.RemoveAt(_path.Count - 1);
            }
            // Opposite to the cosmetics' own side: facing left gives +1, so segments beyond the
            // recorded path extend to the right.
            float side = F.FacingLeft ? 1f : -1f;
            for (var i = 0; i < _tail.Count; i++)
            {
                // Segment i targets 0.16 × (i + 1) units along the path, which for nine segments
                // is 0.16 to 1.44.
                float want = 0.16f * (i + 1);
                Vector2 p = SampleBehind(anchor, want, side, i);
                var tr = _tail[i].transform;
                // Size tapers from 1 towards 0.55. For nine segments, segment 8 gets Lerp(1, 0.55,
                // 8/9) ≈ 0.6, times s.
                float fade = Mathf.Lerp(1f, 0.55f, (float)i / _tail.Count) * s;
                // Each later segment is 0.002 deeper, so segments keep a fixed draw order. A
                // ±0.025 ripple travels down the tail at 6 radians per second.
                tr.position = new Vector3(p.x, p.y + Mathf.Sin(Time.time * 6f + i * 0.7f) * 0.025f, z + 0.04f + i * 0.002f);
                tr.localScale = new Vector3(fade, fade, 1f);
            }
        }

        /// <summary>
        /// Walks the polyline from anchor through _path, newest first, and returns the point dist
        /// units along it. When the history is too short, it continues from the last point with a
        /// synthetic trail.
        /// </summary>
        private Vector2 SampleBehind(Vector2 anchor, float dist, float side, int i)
        {
            float walked = 0f;
            Vector2 prev = anchor;
            for (var k = 0; k < _path.Count; k++)
            {
                float seg = Vector2.Distance(prev, _path[k]);
                // Segments of 0.0001 or less are skipped, which avoids dividing by zero. This
                // happens when _path[0] is the anchor that was just inserted.
                if (walked + seg >= dist && seg > 0.0001f)
                    return Vector2.Lerp(prev, _path[k], (dist - walked) / seg);
                walked += seg;
                prev = _path[k];
            }
            // beyond recorded history: extrapolate straight back with a gentle sine wobble
            float extra = dist - walked;
            // Example: with an empty path, dist 0.32 and side 1, the result is the anchor plus
            // (0.288, -|sin 0.96| × 0.15 ≈ -0.123).
            return prev + new Vector2(side * extra * 0.9f, -Mathf.Abs(Mathf.Sin(extra * 3f)) * 0.15f);
        }

        /// <summary>
        /// Orbits the two stones and, while they are ready and a round is on, lets each destroy one
        /// enemy projectile it touches, then rest for the recharge time.
        /// </summary>
        private void UpdateGuon(Vector2 c, float z, float now)
        {
            if (_guon[0] == null) return;
            // Guon stones orbit the fighter and pop enemy shots they touch, then recharge.
            float orbitR = Relics.Value2("guon", 1.3f);
            // Orbit radius and recharge seconds are read each frame from Relics.Value2 and
            // Relics.Value for "guon".
            float rechargeS = Relics.Value("guon", 1.5f);
            for (var i = 0; i < 2; i++)
            {
                // The stones are π apart and circle at 2.6 radians per second, one turn in about
                // 2.4 seconds. The vertical axis is squashed to 0.75 of the radius.
                float ang = now * 2.6f + i * Mathf.PI;
                var p = c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang) * 0.75f) * orbitR;
                bool ready = now >= _guonReadyAt[i];
                // The z offset flips with the sign of sin(ang), so each stone is on one side of
                // the body for the upper half of the orbit and on the other side for the lower
                // half.
                _guon[i].transform.position = new Vector3(p.x, p.y, z + (Mathf.Sin(ang) > 0f ? 0.05f : -0.05f));
                // A recharging stone is drawn at 35% alpha.
                _guon[i].color = ready ? Color.white : new Color(1f, 1f, 1f, 0.35f);
                // Outside a round, or while recharging, the projectile scan is skipped, though the
                // stone still moves.
                if (!ready || !MatchState.InRound) continue;
                var all = StaticReferenceManager.AllProjectiles;
                for (var k = all.Count - 1; k >= 0; k--)
                {
                    Projectile pr = all[k];
                    if (!pr || !pr.specRigidbody) continue;
                    // 0.16 is 0.4 squared, so a projectile whose centre is within 0.4 units of the
                    // stone counts as touching.
                    if ((pr.specRigidbody.UnitCenter - p).sqrMagnitude > 0.16f) continue;
                    // The fighter's own shots pass through, while projectiles with no owner are
                    // blocked.
                    if (pr.Owner != null && pr.Owner == F.Pc) continue;
                    // Any exception from DieInAir is swallowed, so the stone still enters its
                    // cooldown and plays its burst and sound.
                    try { pr.DieInAir(false, false, false, false); } catch { }
                    _guonReadyAt[i] = now + rechargeS;
                    Particles.Burst(p, i == 0 ? new Color(0.5f, 0.8f, 1f) : new Color(1f, 0.45f, 0.45f), 8, 4f, 0.3f, 0.1f, Particles.Shape.Spark, Vector2.zero, 360f, 0f, 2f, true, -1.5f);
                    Sfx.GuonBlock(F.Pc.gameObject);
                    // One projectile per stone per frame. Any others touching wait for the stone
                    // to recharge.
                    break;
                }
            }
        }

        /// <summary>
        /// Spawns ambient particles for a set of relics, at most once every 0.08 seconds, which is
        /// 12.5 rounds a second whatever the frame rate. Each relic then rolls its own chance.
        /// </summary>
        private void Motes(Vector2 c, float now)
        {
            if (now < _nextMote) return;
            _nextMote = now + 0.08f;
            // The extra relics share the same tick, so they follow the same 0.08-second rate.
            MotesExtra(c, now);
            if (F.HasRelic("midas") && Random.value < 0.5f)
                Particles.One(c + Random.insideUnitCircle * 0.6f, new Vector2(0f, 0.4f),
                    new Color(1f, 0.85f, 0.25f), 0.5f, 0.07f, Particles.Shape.Spark, 0f, 0f, -1.5f);
            if (F.HasRelic("halo") && Random.value < 0.25f)
                Particles.One(c + new Vector2(Random.Range(-0.3f, 0.3f), 0.9f), new Vector2(0f, -0.2f),
                    new Color(1f, 0.95f, 0.6f), 0.6f, 0.06f, Particles.Shape.Spark, 0f, 0f, -1.5f);
            if (F.HasRelic("ectoplasm") && Random.value < 0.35f)
                Particles.One(c + Random.insideUnitCircle * 0.5f, new Vector2(0f, 0.6f),
                    new Color(0.6f, 1f, 0.85f, 0.5f), 0.7f, 0.1f, Particles.Shape.Dot, 0f, 0f, -1.5f);
            if (F.HasRelic("blood_rush") && Random.value < 0.35f)
                Particles.One(c + Random.insideUnitCircle * 0.55f, new Vector2(0f, 0.5f),
                    new Color(0.9f, 0.1f, 0.1f, 0.7f), 0.6f, 0.09f, Particles.Shape.Dot, 0f, 0f, -1.5f);
            if (F.HasRelic("phoenix") && Random.value < 0.4f)
                Particles.One(c + new Vector2(Random.Range(-0.2f, 0.2f), 0.7f), new Vector2(Random.Range(-0.3f, 0.3f), 1.4f),
                    new Color(1f, 0.6f, 0.15f), 0.4f, 0.07f, Particles.Shape.Ember, 0f, 0f, -1.5f);
            if (F.HasRelic("seraph_wings") && Random.value < 0.08f)
                Particles.One(c + new Vector2(Random.Range(-0.6f, 0.6f), 0.2f), new Vector2(Random.Range(-0.3f, 0.3f), -0.4f),
                    Color.white, 1.2f, 0.08f, Particles.Shape.Dot, 0f, 0f, -1.5f);
        }

        /// <summary>
        /// Maps a cosmetic id to a representative sprite, reusing the sprites drawn on the fighter.
        /// Ids not handled here are passed to RelicLooks.Icon.
        /// </summary>
        public static Sprite Icon(string cosmetic)
        {
            switch (cosmetic)
            {
                case "halo": return Art.Halo; case "wings": return Art.WingUp; case "horns": return Art.Horn;
                case "crown": return Art.Crown; case "tail": return Art.TailTip; case "stand": return Art.Fist;
                case "third_eye": return Art.Eye; case "guon": return Art.GuonBlue; case "phoenix": return Art.Crest(0);
                case "iron": return Art.Iron; case "cape": return Art.Cape(0); case "jetpack": return Art.Jetpack;
                case "crystal_heart": return Art.CrystalHeart; case "war_paint": return Art.WarPaint;
                case "bees": return Art.Bee; case "heart_spirit": return Art.HeartSpirit; case "feather": return Art.Feather;
                case "magnet": return Art.Magnet; case "bandana": return Art.BandanaTail; case "echo_gun": return Art.EchoGun;
                case "battery_pack": return Art.Battery; case "red_eyes": return Art.RedEyes;
                default: return RelicLooks.Icon(cosmetic);
            }
        }

        // ---------- extra relic bits ----------

        private readonly Dictionary<string, SpriteRenderer> _x = new Dictionary<string, SpriteRenderer>();
        /// <summary>
        /// _x holds the pieces from RebuildExtra, keyed by name like _r and emptied by Rebuild.
        /// _looks lists the Look string of every current ascension. LateAscension is skipped when
        /// _looks is empty, and its void and prism overlay effects check it by name.
        /// </summary>
        private readonly List<string> _looks = new List<string>();

        /// <summary>
        /// Same find-or-create behaviour as Get, but on _x. A null sprite is allowed, which the
        /// twin pieces rely on.
        /// </summary>
        private SpriteRenderer X(string key, Sprite sp, float z)
        {
            SpriteRenderer r;
            if (!_x.TryGetValue(key, out r) || r == null)
            {
                r = PixelArt.Renderer(transform, key, sp, new Vector3(0f, 0f, z));
                _x[key] = r;
            }
            r.sprite = sp;
            return r;
        }

        /// <summary>
        /// Adds the second set of relic pieces, then the ascension pieces, and sets the body's tint
        /// and overlay from the ascension looks.
        /// </summary>
        private void RebuildExtra(Blob blob)
        {
            _looks.Clear();
            foreach (var id in F.Relics)
            {
                var def = Relics.Row(id);
                if (def == null) continue;
                switch (def.Cosmetic)
                {
                    case "blades": X("bladeL", Art2.Blade, 0.03f); X("bladeR", Art2.Blade, 0.03f); break;
                    case "frost": X("ice0", Art2.IceShard, -0.06f); X("ice1", Art2.IceShard, -0.06f); break;
                    case "spikes": X("spikes", Art2.Spikes, 0.05f); break;
                    case "visor": X("visor", Art2.Visor, -0.075f); X("laser", PixelArt.Block(1), -0.02f); break;
                    case "cloud": X("cloud", Art2.Cloud, -0.08f); X("bolt", Art2.Bolt, -0.08f); break;
                    case "clover": X("clover", Art2.Clover, -0.066f); break;
                    case "fangs": X("fangs", Art2.Fangs, -0.075f); break;
                    case "springs": X("springL", Art2.Spring, 0.02f); X("springR", Art2.Spring, 0.02f); break;
                    case "prism": X("prism", Art2.PrismOverlay, -0.004f); break;
                    case "beast": X("earL", Art2.Ear, -0.05f); X("earR", Art2.Ear, -0.05f); X("nose", Art2.Nose, -0.076f); break;
                    case "moneybag": X("bag", Art2.MoneyBag, 0.06f); break;
                    // The twin's pieces are created without sprites. LateExtra copies the body and
                    // face sprites into them every frame.
                    case "twin": X("twinBody", null, 0.07f); X("twinFace", null, 0.068f); break;
                    // The watch ring reuses the field sprite. LateExtra shows it only while the
                    // chrono ability is ready.
                    case "watch": X("watch", Art2.Watch, -0.06f); X("watchRing", Art2.Field, -0.02f); break;
                    case "bubble": X("bubble", Art2.Bubble, -0.09f); break;
                    case "field": X("field", Art2.Field, 0.01f); break;
                    case "knives": for (var i = 0; i < 3; i++) X("knife" + i, Art2.Knife, -0.04f); break;
                    case "third_arm": X("arm", Art2.Arm, 0.05f); break;
                    case "giant": X("belt", Art2.Belt, -0.045f); break;
                    case "tiny": X("bow", Art2.Bow, -0.07f); break;
                }
            }

            // ascensions: the first one with a look gets the tint/overlay
            List<Data.AscensionsRow> ascs = Shop.GunBuild.For(F).Ascensions;
            // tint, overlay and oColor start neutral, and white tint with no overlay is what the
            // blob gets when no ascension changes them.
            Color tint = Color.white; Sprite overlay = null; Color oColor = Color.white;
            foreach (var a in ascs)
            {
                // Every look is recorded, including ones this switch does not handle.
                _looks.Add(a.Look);
                switch (a.Look)
                {
                    case "hive":
                        // The overlay == null guard lets only the first look that supplies an
                        // overlay set tint, overlay and colour. Later looks still add their own
                        // pieces.
                        if (overlay == null) { tint = new Color(1f, 0.85f, 0.25f); overlay = Art2.Stripes; oColor = new Color(0.12f, 0.08f, 0.02f, 0.9f); }
                        X("hive_wingL", Art2.BeeWing, 0.07f); X("hive_wingR", Art2.BeeWing, 0.07f);
                        X("hive_crown", Get_CrownSprite(), -0.08f);
                        for (var i = 0; i < 4; i++) X("hive_bee" + i, Art2.Bee, 0f);
                        break;
                    case "storm":
                        if (overlay == null) { tint = new Color(0.55f, 0.75f, 1.25f); overlay = Art2.Crackle; oColor = new Color(0.85f, 0.95f, 1f, 0.9f); }
                        X("storm_cloud", Art2.StormCloud, -0.085f); X("storm_bolt", Art2.Bolt, -0.084f); X("storm_eyes", Art2.GlowEyes, -0.078f);
                        break;
                    case "inferno":
                        if (overlay == null) { tint = new Color(1.1f, 0.35f, 0.2f); overlay = Art2.Embers; oColor = new Color(1f, 0.8f, 0.3f, 0.85f); }
                        X("inf_flame", Art2.Flame(0), -0.07f); X("inf_hornL", Art2.BigHorn, -0.06f); X("inf_hornR", Art2.BigHorn, -0.06f);
                        break;
                    case "frost":
                        if (overlay == null) { tint = new Color(0.7f, 0.92f, 1.15f); overlay = Art2.Cracks; oColor = new Color(1f, 1f, 1f, 0.8f); }
                        X("frost_crown", Art2.IceCrown, -0.08f); X("frost_cloak", Art2.SnowCloak, 0.075f);
                        break;
                    case "plague":
                        // Plague sets a tint but no overlay, so a later look with an overlay
                        // replaces it. For example, plague then storm ends with storm's tint and
                        // crackle overlay.
                        if (overlay == null) { tint = new Color(0.45f, 0.75f, 0.4f); }
                        X("plague_mask", Art2.PlagueMask, -0.08f); X("plague_hat", Art2.PlagueHat, -0.085f);
                        break;
                    case "void":
                        if (overlay == null) { tint = new Color(0.35f, 0.25f, 0.55f); overlay = Art2.Stars(0); oColor = Color.white; }
                        X("void_eyes", Art2.VoidEyes, -0.078f);
                        break;
                    case "gunslinger":
                        X("gs_hat", Art2.CowboyHat, -0.085f); X("gs_poncho", Art2.Poncho, -0.03f);
                        X("gs_spurL", Art2.Spur, 0.01f); X("gs_spurR", Art2.Spur, 0.01f);
                        break;
                    case "seraph":
                        if (overlay == null) { tint = new Color(1.25f, 1.2f, 1.05f); }
                        // Three wing layers per side, each 0.002 deeper than the last so the
                        // layers keep a fixed draw order.
                        for (var i = 0; i < 3; i++) { X("ser_wL" + i, Wing(true), 0.07f + 0.002f * i); X("ser_wR" + i, Wing(true), 0.07f + 0.002f * i); }
                        X("ser_halo", Halo2(), -0.09f);
                        break;
                    case "clockwork":
                        if (overlay == null) { tint = new Color(1.1f, 0.85f, 0.45f); overlay = Art2.Rivets; oColor = new Color(0.45f, 0.3f, 0.1f, 0.9f); }
                        X("cw_gear0", Art2.Gear, 0.06f); X("cw_gear1", Art2.Gear, -0.05f); X("cw_key", Art2.WindKey, 0.065f);
                        break;
                    case "juggernaut":
                        if (overlay == null) { tint = new Color(0.75f, 0.78f, 0.85f); overlay = Art2.Armour; oColor = Color.white; }
                        X("jg_padL", Art2.Pauldron, -0.05f); X("jg_padR", Art2.Pauldron, -0.05f); X("jg_visor", Art2.HelmVisor, -0.078f);
                        break;
                    case "prism":
                        if (overlay == null) { tint = Color.white; overlay = Art2.PrismOverlay; oColor = Color.white; }
                        for (var i = 0; i < 3; i++) X("pr_shard" + i, Art2.IceShard, -0.06f);
                        break;
                    case "beast":
                        if (overlay == null) { tint = new Color(0.8f, 0.55f, 0.3f); overlay = Art2.Fur; oColor = new Color(0.4f, 0.25f, 0.1f, 0.7f); }
                        X("bst_earL", Art2.Ear, -0.05f); X("bst_earR", Art2.Ear, -0.05f);
                        X("bst_tail", Art2.FluffTail, 0.06f); X("bst_claw", Art2.Claws, -0.04f); X("bst_fangs", Art2.Fangs, -0.076f);
                        break;
                }
            }

            // LookTint is assigned even when it is white, which clears any tint from an earlier
            // rebuild.
            if (blob != null)
            {
                blob.LookTint = tint;
                // The overlay renderer is created on the blob the first time a look needs one and
                // is kept after that.
                if (blob.Overlay == null && overlay != null)
                    blob.Overlay = PixelArt.Renderer(blob.transform, "GR_LookOverlay", overlay, new Vector3(0f, 0f, -0.005f));
                // When no look supplies an overlay, the kept renderer gets a null sprite and white
                // colour, so it shows nothing.
                if (blob.Overlay != null) { blob.Overlay.sprite = overlay; blob.Overlay.color = oColor; }
            }
        }

        /// <summary>
        /// These helpers take the same sprites as Icon for crown, halo and wings.
        /// </summary>
        private static Sprite Get_CrownSprite() { return Icon("crown"); }
        private static Sprite Halo2() { return Icon("halo"); }
        private static Sprite Wing(bool up) { return Icon("wings"); }
        /// <summary>
        /// True only when the key exists in _x and its renderer has not been destroyed. r still
        /// receives whatever the map held.
        /// </summary>
        private bool Has(string key, out SpriteRenderer r) { return _x.TryGetValue(key, out r) && r; }

        /// <summary>
        /// Positions and animates the pieces in _x each frame, in the same frame space as
        /// LateUpdateInner, with s as the head factor. It is called only while the body is visible.
        /// </summary>
        private void LateExtra(Vector2 c, float z, float side, float top, float s, float now, float alpha, bool left)
        {
            float bob = Mathf.Sin(now * 3f) * 0.05f;
            bool rolling = F.Pc.IsDodgeRolling;
            Blob blob = Faces.BlobOf(F);

            SpriteRenderer r0, r1;
            // Blades spin 1400 degrees a second while dodge rolling, otherwise they rock ±6
            // degrees. The right blade turns the opposite way, so the pair mirror each other.
            if (Has("bladeL", out r0) && Has("bladeR", out r1))
            {
                float spin = rolling ? (now * 1400f) : Mathf.Sin(now * 4f) * 6f;
                Place(r0, -0.52f * s, -0.02f, 0.03f); r0.flipX = true; r0.transform.localRotation = Quaternion.Euler(0f, 0f, spin);
                Place(r1, +0.52f * s, -0.02f, 0.03f); r1.flipX = false; r1.transform.localRotation = Quaternion.Euler(0f, 0f, -spin);
            }
            for (var i = 0; i < 2; i++)
            {
                if (!Has("ice" + i, out r0)) continue;
                // The two ice shards are π apart on an ellipse above the head, with an x radius of
                // 0.45 × s and a y swing of ±0.1.
                float ang = now * 2.2f + i * Mathf.PI;
                Place(r0, Mathf.Cos(ang) * 0.45f * s, top + 0.2f + Mathf.Sin(ang) * 0.1f, -0.06f);
            }
            // The spikes turn 25 degrees a second and scale with the head.
            if (Has("spikes", out r0)) { Place(r0, 0f, 0f, 0.05f); r0.transform.localRotation = Quaternion.Euler(0f, 0f, now * 25f); r0.transform.localScale = new Vector3(s, s, 1f); }
            if (Has("visor", out r0)) { Place(r0, side * 0.04f * s, 0.12f * s, -0.075f); r0.flipX = left; r0.transform.localScale = new Vector3(s, 1f, 1f); }
            if (Has("laser", out r0))
            {
                Gun g = F.Pc.CurrentGun;
                // The assignment inside the condition switches the beam on only with a gun, a
                // fighter able to fight, an active round and no duel countdown.
                if (r0.enabled = g != null && F.CanFight && MatchState.InRound && !MatchState.DuelCountdown)
                {
                    // Without a barrel offset the beam starts from the body's anchor point.
                    Vector2 tip = g.barrelOffset != null ? (Vector2)g.barrelOffset.position : c;
                    float ang = g.CurrentAngle;
                    const float len = 9f;
                    // The beam is placed at the midpoint of a 9-unit line from the muzzle along
                    // the aim angle, rotated to that angle, and stretched along x by len ×
                    // PixelArt.Ppu.
                    Vector2 mid = tip + BraveMathCollege.DegreesToVector(ang, len * 0.5f);
                    r0.transform.position = new Vector3(mid.x, mid.y, z - 0.02f);
                    r0.transform.rotation = Quaternion.Euler(0f, 0f, ang);
                    r0.transform.localScale = new Vector3(len * PixelArt.Ppu, 1f, 1f);
                    // The beam's alpha flickers between 0.25 and 0.45 at 20 radians per second.
                    r0.color = new Color(1f, 0.15f, 0.1f, 0.35f + 0.1f * Mathf.Sin(now * 20f));
                }
            }
            if (Has("cloud", out r0))
            {
                Place(r0, -side * 0.1f, top + 0.95f + bob, -0.08f);
                // The bolt flashes for 0.12 seconds of every 2 seconds, and only while the cloud
                // itself is visible.
                if (Has("bolt", out r1)) { r1.enabled = r0.enabled && Mathf.Repeat(now, 2f) < 0.12f; Place(r1, -side * 0.1f, top + 0.62f, -0.08f); }
            }
            // Unlike most facing pieces, the clover uses flipX = !left.
            if (Has("clover", out r0)) { Place(r0, -side * 0.2f, top + 0.06f, -0.066f); r0.flipX = !left; }
            if (Has("fangs", out r0))
            {
                Place(r0, side * 0.05f * s, -0.05f * s, -0.075f);
                // With blood_moon and under half health, about 30% of frames add a red ember. The
                // MaxHp > 0 test keeps the division safe.
                if (F.HasRelic("blood_moon") && F.MaxHp > 0f && F.Hp / F.MaxHp < 0.5f && Random.value < 0.3f)
                    Particles.One(c + Random.insideUnitCircle * 0.5f, new Vector2(0f, 0.6f), new Color(0.9f, 0.05f, 0.1f, 0.8f), 0.5f, 0.08f, Particles.Shape.Ember, 0f, 0f, -1.5f);
            }
            if (Has("springL", out r0) && Has("springR", out r1))
            {
                // Above √0.5 ≈ 0.71 units per second, the springs squash between 0.75 and 1.25 in
                // y at 22 radians per second. Below that they stay at 1.
                float squash = F.Pc.specRigidbody.Velocity.sqrMagnitude > 0.5f ? (1f + 0.25f * Mathf.Sin(now * 22f)) : 1f;
                Place(r0, -0.18f * s, -0.5f * s, 0.02f); Place(r1, +0.18f * s, -0.5f * s, 0.02f);
                r0.transform.localScale = r1.transform.localScale = new Vector3(1f, squash, 1f);
            }
            // The prism piece copies the blob's position and scale instead of using Place, so it
            // overlays the body exactly.
            if (Has("prism", out r0) && blob != null && blob.Body != null)
            {
                r0.transform.position = blob.transform.position + new Vector3(0f, 0f, -0.004f);
                r0.transform.localScale = blob.transform.localScale;
                // The hue cycles once every 4 seconds at saturation 0.35, multiplied by an alpha
                // of 0.55 times the blob's alpha.
                r0.color = Color.HSVToRGB(Mathf.Repeat(now * 0.25f, 1f), 0.35f, 1f) * new Color(1f, 1f, 1f, 0.55f * alpha);
            }
            if (Has("earL", out r0) && Has("earR", out r1))
            {
                Place(r0, -0.24f * s, top - 0.04f, -0.05f); r0.flipX = false;
                Place(r1, +0.24f * s, top - 0.04f, -0.05f); r1.flipX = true;
                SpriteRenderer nose;
                // The nose is only placed when the ears are, because both come from the beast
                // relic.
                if (Has("nose", out nose)) Place(nose, side * 0.12f * s, 0.02f * s, -0.076f);
            }
            // The bag hops up to 0.03 units, with |sin| giving a bounce that never dips below its
            // rest point.
            if (Has("bag", out r0)) { Place(r0, -side * 0.48f, 0.05f + Mathf.Abs(Mathf.Sin(now * 7f)) * 0.03f, 0.06f); r0.flipX = left; }
            if (Has("twinBody", out r0) && Has("twinFace", out r1) && blob != null)
            {
                // Copying the sprites every frame keeps the twin matching the body's current
                // animation frame and face.
                r0.sprite = blob.Body.sprite; r1.sprite = blob.Face.sprite;
                // The twin floats 0.7 units to the facing side and 0.45 up, at 0.8 scale and
                // partly transparent.
                Vector2 tw = c + new Vector2(side * 0.7f, 0.45f + Mathf.Sin(now * 2f) * 0.06f);
                r0.transform.position = new Vector3(tw.x, tw.y, z + 0.07f);
                r1.transform.position = new Vector3(tw.x, tw.y, z + 0.068f);
                r0.transform.localScale = r1.transform.localScale = new Vector3(0.8f, 0.8f, 1f);
                r1.flipX = blob.Face.flipX;
                r0.color = new Color(0.6f, 0.95f, 1f, 0.35f * alpha);
                r1.color = new Color(0.8f, 1f, 1f, 0.45f * alpha);
            }
            if (Has("watch", out r0))
            {
                Place(r0, side * 0.14f, -0.22f * s, -0.06f);
                SpriteRenderer ring;
                if (Has("watchRing", out ring))
                {
                    // The ring shows only once Time.time reaches F.ChronoReadyAt, and only while
                    // the watch is visible. It turns 90 degrees a second.
                    bool ready = Time.time >= F.ChronoReadyAt;
                    ring.enabled = r0.enabled && ready;
                    Place(ring, 0f, 0f, -0.02f);
                    ring.transform.localRotation = Quaternion.Euler(0f, 0f, -now * 90f);
                    ring.transform.localScale = new Vector3(1.15f, 1.15f, 1f);
                    ring.color = new Color(1f, 0.85f, 0.4f, 0.35f * alpha);
                }
            }
            if (Has("bubble", out r0))
            {
                // The bubble shows while ShieldUntil is in the future, or, for a fighter that is
                // not IsMine, while bit value 2 of ViewFlags is set.
                bool active = F.ShieldUntil > Time.time || (!F.IsMine && (F.ViewFlags & 2) != 0);
                r0.enabled = r0.enabled && active;
                Place(r0, 0f, 0.05f, -0.09f);
                float p = 1f + 0.04f * Mathf.Sin(now * 5f);
                r0.transform.localScale = new Vector3(p * s, p * s, 1f);
                r0.color = new Color(0.7f, 0.95f, 1f, 0.6f * alpha);
            }
            if (Has("field", out r0))
            {
                // The field sits on the body, turns 40 degrees a second at double size, and is
                // faint blue at 0.3 of the blob's alpha.
                Place(r0, 0f, 0f, 0.01f);
                r0.transform.localRotation = Quaternion.Euler(0f, 0f, now * 40f);
                r0.transform.localScale = new Vector3(2f, 2f, 1f);
                r0.color = new Color(0.5f, 0.75f, 1f, 0.3f * alpha);
            }
            for (var i = 0; i < 3; i++)
            {
                if (!Has("knife" + i, out r0)) continue;
                // Knife positions come from RelicFx.BladePos. Each knife is rotated to point 90
                // degrees from the direction from the body's anchor point to the knife.
                Vector2 bp = RelicFx.BladePos(F, i);
                r0.transform.position = new Vector3(bp.x, bp.y, z - 0.04f);
                r0.transform.rotation = Quaternion.Euler(0f, 0f, (bp - c).ToAngle() + 90f);
            }
            if (Has("arm", out r0))
            {
                Place(r0, -side * 0.42f, -0.12f, 0.05f);
                r0.flipX = !left;
                // The arm sits behind the facing side, and the third-arm gun is drawn 0.22 further
                // back and 0.01 nearer in z.
                ArmGun(r0.transform.position + new Vector3(-side * 0.22f, -0.02f, -0.01f), left);
            }
            else if (_armGun != null) { Destroy(_armGun.gameObject); _armGun = null; _armGunId = -2; }
            if (Has("belt", out r0)) { Place(r0, 0f, -0.22f * s, -0.045f); r0.transform.localScale = new Vector3(s, 1f, 1f); }
            if (Has("bow", out r0))
            {
                Place(r0, side * 0.16f * s, top + 0.02f, -0.07f);
            }

            // Ascension pieces are only animated when at least one ascension exists.
            if (_looks.Count > 0) LateAscension(c, z, side, top, s, now, alpha, left, blob);
        }

        /// <summary>
        /// Sprite copy shown in the third arm, owned by this object and replaced whenever the other
        /// gun's id changes.
        /// </summary>
        private tk2dSprite _armGun;
        /// <summary>
        /// -2 makes the first ArmGun call rebuild for any id other than -2, including negative ids
        /// that mean no gun.
        /// </summary>
        private int _armGunId = -2;

        /// <summary>The third arm's gun sprite, or null.</summary>
        public static tk2dSprite ArmGunOf(Fighter f)
        {
            // Null when the fighter has no live component or no third-arm gun sprite.
            Cosmetics c;
            return f != null && _all.TryGetValue(f, out c) && c != null && c._armGun != null ? c._armGun : null;
        }

        /// <summary>
        /// Keeps the third-arm sprite matching RelicFx.OtherGun. The sprite is rebuilt only when
        /// that id changes, then placed, flipped and shown or hidden every frame.
        /// </summary>
        private void ArmGun(Vector3 at, bool left)
        {
            // The third arm shows another gun's sprite. A separate tk2dSprite is made instead of moving
            // the real one, so the actual gun stays in its own hand.
            int id = RelicFx.OtherGun(F);
            // The id is stored before the lookup, so an id with no usable sprite is not retried
            // every frame. It is retried only once the id changes.
            if (id != _armGunId)
            {
                _armGunId = id;
                if (_armGun != null) { Destroy(_armGun.gameObject); _armGun = null; }
                // Negative ids give no gun. Otherwise the pickup is fetched from
                // PickupObjectDatabase and cast to Gun, which yields null for non-gun pickups.
                var def = id >= 0 ? PickupObjectDatabase.GetById(id) as Gun : null;
                // The sprite may sit on a child rather than the root, so look in children too.
                tk2dBaseSprite src = null;
                if (def)
                {
                    src = def.GetComponent<tk2dBaseSprite>();
                    if (!src) src = def.GetComponentInChildren<tk2dBaseSprite>(true);
                }
                // A sprite without a collection is left alone, and _armGun stays null until the id
                // changes.
                if (src && src.Collection != null)
                {
                    var go = new GameObject("GR_ThirdArmGun");
                    go.transform.parent = transform;
                    _armGun = tk2dSprite.AddComponent<tk2dSprite>(go, src.Collection, src.spriteId);
                    _armGun.HeightOffGround = 0.5f;
                }
            }
            if (_armGun == null) return;
            _armGun.transform.position = at;
            _armGun.FlipX = left;
            _armGun.transform.localScale = new Vector3(0.8f, 0.8f, 1f);
            // The gun is hidden while the fighter cannot fight or is dead, but keeps being
            // positioned.
            _armGun.GetComponent<Renderer>().enabled = F.CanFight && !F.Dead;
        }

        /// <summary>
        /// Positions and animates the ascension pieces from RebuildExtra, in the same frame space
        /// as LateExtra, and animates the void and prism overlays.
        /// </summary>
        private void LateAscension(Vector2 c, float z, float side, float top, float s, float now, float alpha, bool left, Blob blob)
        {
            float bob = Mathf.Sin(now * 3f) * 0.05f;
            SpriteRenderer r, r2;
            if (Has("hive_wingL", out r) && Has("hive_wingR", out r2))
            {
                // |sin| at 30 radians per second makes the wings buzz between 0.75 and 1.0 of
                // their y size, on top of the fixed 1.3 scale.
                float flap = 0.75f + 0.25f * Mathf.Abs(Mathf.Sin(now * 30f));
                Place(r, -0.5f * s, 0.25f, 0.07f); r.flipX = true;
                Place(r2, 0.5f * s, 0.25f, 0.07f); r2.flipX = false;
                r.transform.localScale = r2.transform.localScale = new Vector3(1.3f, 1.3f * flap, 1f);
                r.color = r2.color = new Color(0.9f, 0.97f, 1f, 0.75f * alpha);
            }
            if (Has("hive_crown", out r)) { Place(r, 0f, top + 0.06f, -0.08f); r.color = new Color(1f, 0.75f, 0.2f, alpha); }
            for (var i = 0; i < 4; i++)
            {
                if (!Has("hive_bee" + i, out r)) continue;
                // Four bees a quarter turn apart (1.57 radians) on a wider, higher path than the
                // relic bees. The z offset flips around their vertical centre of 0.3.
                float ang = now * 3.2f + i * 1.57f;
                Vector2 o = new Vector2(Mathf.Cos(ang) * 1.3f, Mathf.Sin(ang * 1.4f) * 0.55f + 0.3f);
                r.transform.position = new Vector3(c.x + o.x, c.y + o.y, z + (o.y > 0.3f ? 0.05f : -0.05f));
                r.flipX = Mathf.Sin(ang) > 0f;
            }
            if (Has("storm_cloud", out r))
            {
                Place(r, 0f, top + 0.75f + bob, -0.085f);
                r.transform.localScale = new Vector3(1.4f, 1.3f, 1f);
                r.color = new Color(0.55f, 0.6f, 0.75f, alpha);
                if (Has("storm_bolt", out r2))
                {
                    // Repeat(now × 1.3, 1) < 0.1 lights the bolt for about 0.077 seconds in every
                    // 0.77. Its x is re-rolled each frame within ±0.2, so it jitters.
                    r2.enabled = r.enabled && Mathf.Repeat(now * 1.3f, 1f) < 0.1f;
                    Place(r2, Random.Range(-0.2f, 0.2f), top + 0.4f, -0.084f);
                }
                // About a quarter of frames draw a short lightning arc between two random points
                // near the body.
                if (Random.value < 0.25f) Particles.Lightning(c + Random.insideUnitCircle * 0.4f, c + Random.insideUnitCircle * 0.8f, new Color(0.7f, 0.9f, 1f));
            }
            if (Has("storm_eyes", out r)) { Place(r, side * 0.07f * s, 0.12f * s, -0.078f); r.flipX = left; r.color = new Color(1f, 1f, 1f, alpha * (0.8f + 0.2f * Mathf.Sin(now * 12f))); }
            if (Has("inf_flame", out r))
            {
                // Two flame frames alternate ten times a second. The horns are placed only inside
                // this block, so they depend on the flame piece existing.
                r.sprite = Art2.Flame((int)(now * 10f) % 2);
                Place(r, 0f, top + 0.12f, -0.07f);
                if (Has("inf_hornL", out r2)) { Place(r2, -0.3f * s, top + 0.02f, -0.06f); r2.flipX = false; }
                if (Has("inf_hornR", out r2)) { Place(r2, 0.3f * s, top + 0.02f, -0.06f); r2.flipX = true; }
                // Embers rise from below the body on about 60% of frames.
                if (Random.value < 0.6f) Particles.One(c + new Vector2(Random.Range(-0.3f, 0.3f), -0.4f), new Vector2(Random.Range(-0.4f, 0.4f), 1.6f), Random.value < 0.5f ? new Color(1f, 0.5f, 0.1f) : new Color(1f, 0.85f, 0.25f), 0.5f, 0.08f, Particles.Shape.Ember, 0f, 0f, -1.5f);
            }
            if (Has("frost_crown", out r))
            {
                Place(r, 0f, top + 0.08f, -0.08f);
                // Snow falls from 1.2 units above across ±0.8 on about 30% of frames.
                if (Random.value < 0.3f) Particles.One(c + new Vector2(Random.Range(-0.8f, 0.8f), 1.2f), new Vector2(Random.Range(-0.2f, 0.2f), -0.6f), Color.white, 1.5f, 0.06f, Particles.Shape.Block, 0f, 0f, -1.5f);
            }
            // The cloak's sprite is set again every frame before it is placed behind the facing
            // side.
            if (Has("frost_cloak", out r)) { r.sprite = Art2.SnowCloak; Place(r, -side * 0.3f, -0.08f, 0.075f); r.flipX = left; }
            if (Has("plague_mask", out r))
            {
                Place(r, side * 0.18f * s, 0.06f * s, -0.08f); r.flipX = left;
                // A green haze spawns around the body on about 40% of frames.
                if (Random.value < 0.4f) Particles.One(c + Random.insideUnitCircle * 0.6f, new Vector2(Random.Range(-0.3f, 0.3f), 0.5f), new Color(0.45f, 0.9f, 0.3f, 0.45f), 1.2f, 0.14f, Particles.Shape.Dot, 0f, 0f, -1.5f);
            }
            if (Has("plague_hat", out r)) Place(r, 0f, top + 0.08f, -0.085f);
            if (Has("void_eyes", out r)) { Place(r, side * 0.07f * s, 0.12f * s, -0.078f); r.flipX = left; }
            // Whenever void is among the looks, the blob's overlay is switched between two star
            // frames three times a second, whichever look supplied the overlay.
            if (_looks.Contains("void") && blob != null && blob.Overlay != null)
            {
                blob.Overlay.sprite = Art2.Stars((int)(now * 3f) % 2);
                if (Random.value < 0.35f)
                {
                    // Particles start on a ring of radius 1.1 and move inward at 0.8 of that
                    // direction, plus a perpendicular push, so they swirl towards the body.
                    var dir = Random.insideUnitCircle.normalized * 1.1f;
                    Particles.One(c + dir, (-dir) * 0.8f + new Vector2(-dir.y, dir.x), new Color(0.6f, 0.3f, 1f, 0.7f), 0.7f, 0.07f, Particles.Shape.Dot, 0f, 0f, -1.5f);
                }
            }
            if (Has("gs_hat", out r)) { Place(r, 0f, top + 0.05f, -0.085f); r.flipX = left; }
            if (Has("gs_poncho", out r)) { Place(r, 0f, -0.25f * s, -0.03f); r.transform.localScale = new Vector3(s, 1f, 1f); }
            if (Has("gs_spurL", out r) && Has("gs_spurR", out r2))
            {
                Place(r, -0.2f * s, -0.52f * s, 0.01f); Place(r2, 0.2f * s, -0.52f * s, 0.01f);
                // Both spurs spin 200 degrees a second.
                r.transform.localRotation = r2.transform.localRotation = Quaternion.Euler(0f, 0f, now * 200f);
            }
            for (var i = 0; i < 3; i++)
            {
                if (!Has("ser_wL" + i, out r) || !Has("ser_wR" + i, out r2)) continue;
                // Each layer flutters ±8 degrees at 5 radians per second, offset 0.6 radians per
                // layer.
                float flutter = Mathf.Sin(now * 5f + i * 0.6f) * 8f;
                // The layers fan at -25, 0 and 25 degrees. The left side uses the negated angle,
                // so the two sides mirror.
                float baseAng = -25f + i * 25f;
                // Outer layers sit further out and higher: layer 0 at x ±0.42, y 0.03, and layer 2
                // at x ±0.58, y 0.27.
                Place(r, -0.42f - 0.08f * i, 0.15f + 0.12f * (i - 1), 0.07f + 0.002f * i); r.flipX = true;
                r.transform.localRotation = Quaternion.Euler(0f, 0f, -(baseAng + flutter));
                Place(r2, 0.42f + 0.08f * i, 0.15f + 0.12f * (i - 1), 0.07f + 0.002f * i); r2.flipX = false;
                r2.transform.localRotation = Quaternion.Euler(0f, 0f, baseAng + flutter);
                // Layer alphas step down from 0.95 to 0.8 to 0.65, times the blob's alpha.
                r.color = r2.color = new Color(1f, 1f, 0.95f, (0.95f - 0.15f * i) * alpha);
            }
            if (Has("ser_halo", out r))
            {
                Place(r, 0f, top + 0.5f + bob, -0.09f);
                r.transform.localScale = new Vector3(1.5f, 1.5f, 1f);
                r.color = new Color(1f, 0.97f, 0.7f, alpha * (0.85f + 0.15f * Mathf.Sin(now * 6f)));
                // About 30% of frames add a rising sparkle somewhere across the body.
                if (Random.value < 0.3f) Particles.One(c + new Vector2(Random.Range(-0.9f, 0.9f), Random.Range(-0.5f, 1f)), new Vector2(0f, 0.8f), new Color(1f, 0.98f, 0.8f), 0.8f, 0.06f, Particles.Shape.Spark, 0f, 0f, -1.5f);
            }
            if (Has("cw_gear0", out r)) { Place(r, -side * 0.48f, 0.15f, 0.06f); r.transform.localRotation = Quaternion.Euler(0f, 0f, now * 120f); }
            // The two gears turn opposite ways at 120 and 160 degrees a second. The second is
            // drawn at 0.65 size on the facing side.
            if (Has("cw_gear1", out r)) { Place(r, side * 0.32f, -0.3f, -0.05f); r.transform.localRotation = Quaternion.Euler(0f, 0f, -now * 160f); r.transform.localScale = new Vector3(0.65f, 0.65f, 1f); }
            // Scaling y by cos(4t) squashes the key through zero and flips it, so it reads as
            // turning.
            if (Has("cw_key", out r)) { Place(r, -side * 0.55f, 0f, 0.065f); r.flipX = left; r.transform.localScale = new Vector3(1f, Mathf.Cos(now * 4f), 1f); }
            if (Has("jg_padL", out r) && Has("jg_padR", out r2))
            {
                Place(r, -0.42f * s, 0.12f * s, -0.05f); r.flipX = false;
                Place(r2, 0.42f * s, 0.12f * s, -0.05f); r2.flipX = true;
                // About 8% of frames puff a pale cloud up from the back pauldron.
                if (Random.value < 0.08f) Particles.One(c + new Vector2(-side * 0.4f, 0.4f), new Vector2(-side * 0.5f, 1.2f), new Color(0.9f, 0.9f, 0.95f, 0.6f), 0.8f, 0.12f, Particles.Shape.Dot, 0f, 0f, -1.5f);
            }
            if (Has("jg_visor", out r)) { Place(r, side * 0.05f * s, 0.14f * s, -0.078f); r.flipX = left; r.transform.localScale = new Vector3(s, 1f, 1f); }
            // For the prism look, the overlay colour is rewritten every frame with a hue cycle of
            // about 3.3 seconds.
            if (_looks.Contains("prism") && blob != null && blob.Overlay != null)
                blob.Overlay.color = Color.HSVToRGB(Mathf.Repeat(now * 0.3f, 1f), 0.45f, 1f) * new Color(1f, 1f, 1f, 0.75f);
            for (var i = 0; i < 3; i++)
            {
                if (!Has("pr_shard" + i, out r)) continue;
                // Three shards 2.09 radians (about a third of a turn) apart on a flat ellipse,
                // each with its own hue offset of 0.33.
                float ang = now * 1.8f + i * 2.09f;
                r.transform.position = new Vector3(c.x + Mathf.Cos(ang) * 0.9f, c.y + 0.2f + Mathf.Sin(ang) * 0.4f, z - 0.06f);
                r.color = Color.HSVToRGB(Mathf.Repeat(now * 0.4f + i * 0.33f, 1f), 0.5f, 1f);
            }
            if (Has("bst_earL", out r) && Has("bst_earR", out r2))
            {
                Place(r, -0.26f * s, top - 0.02f, -0.05f); r.flipX = false;
                Place(r2, 0.26f * s, top - 0.02f, -0.05f); r2.flipX = true;
            }
            // The tail wags ±15 degrees at 8 radians per second behind the facing side.
            if (Has("bst_tail", out r)) { Place(r, -side * 0.5f, -0.3f, 0.06f); r.flipX = left; r.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(now * 8f) * 15f); }
            if (Has("bst_claw", out r)) { Place(r, side * 0.5f, -0.15f, -0.04f); r.flipX = left; }
            if (Has("bst_fangs", out r)) Place(r, side * 0.05f * s, -0.05f * s, -0.076f);
        }

        /// <summary>
        /// Extra ambient particles for two more relics. Called from Motes, so it runs on the same
        /// 0.08-second tick.
        /// </summary>
        private void MotesExtra(Vector2 c, float now)
        {
            if (F.HasRelic("winters_breath") && Random.value < 0.4f)
            {
                // The breath puffs out on the facing side and drifts that way.
                float fl = F.FacingLeft ? -1f : 1f;
                Particles.One(c + new Vector2(fl * 0.3f, 0.05f), new Vector2(fl * 1.2f, 0.2f), new Color(0.85f, 0.95f, 1f, 0.55f), 0.6f, 0.08f, Particles.Shape.Dot, 0f, 0f, -1.5f);
            }
            if (F.HasRelic("kings_ransom") && Random.value < 0.15f)
                Particles.One(c + Random.insideUnitCircle * 0.5f, new Vector2(0f, 0.5f), new Color(1f, 0.85f, 0.25f), 0.5f, 0.06f, Particles.Shape.Spark, 0f, 0f, -1.5f);
        }

        // ---------- art ----------
        private static class Art
        {
            /// <summary>
            /// Each property builds its sprite through S from row strings and a palette, with the
            /// pivot given as fractions of width and height and defaulting to the centre.
            /// </summary>
            public static Sprite RedEyes { get { return S("red_eyes", new[]{
                ".R...R.",
                "RWR.RWR",
                ".R...R."}, P('R', "#ff2a2a", 'W', "#ffe0e0")); } }

            public static Sprite Halo { get { return S("halo", new[]{
                "...YYYYYYYY...",
                ".YYW......WYY.",
                "YW..........WY",
                ".YYW......WYY.",
                "...YYYYYYYY..."}, P('Y', "#ffd84a", 'W', "#fff8c0")); } }

            /// <summary>
            /// The pivot sits on the left edge at 0.2 of the height. Place positions and flips the
            /// wings about this point.
            /// </summary>
            public static Sprite WingUp { get { return S("wing_up", new[]{
                "..........WWW",
                "........WWWWB",
                "......WWWWWB.",
                ".....WWWWWB..",
                "....WWWWWWB..",
                "...WWWWWWB...",
                "..WWWWWWBB...",
                ".WWWWWWB.....",
                "WWWWWWB......",
                "WWWWB.B......",
                ".WWB.B.......",
                "..W.........."}, P('W', "#ffffff", 'B', "#b8d8ff"), 0f, 0.2f); } }

            /// <summary>
            /// This frame uses its own pivot height, 0.75 rather than 0.2, on the same left edge.
            /// </summary>
            public static Sprite WingDown { get { return S("wing_down", new[]{
                ".............",
                "WWWWW........",
                "WWWWWWWB.....",
                ".WWWWWWWWBB..",
                "..WWWWWWWWWB.",
                "...WWWWWWWWWB",
                "....WWWWWB.B.",
                ".....WWWB.B..",
                "......WB....."}, P('W', "#ffffff", 'B', "#b8d8ff"), 0f, 0.75f); } }

            public static Sprite Horn { get { return S("horn", new[]{
                "R...",
                "RR..",
                "DRR.",
                ".DRR",
                ".DRR",
                "..DR"}, P('R', "#d4202a", 'D', "#7a0d12"), 0.6f, 0.1f); } }

            public static Sprite Crown { get { return S("crown", new[]{
                "G.....G.....G",
                "GG...GWG...GG",
                "GGG.GGRGG.GGG",
                "GGGGGGGGGGGGG",
                "GRGGBGGGBGGRG",
                "GGGGGGGGGGGGG",
                "DDDDDDDDDDDDD"}, P('G', "#ffcc33", 'W', "#fff6c8", 'R', "#e8203a", 'B', "#3a7bff", 'D', "#b07a10"), 0.5f, 0f); } }

            // gecko tail segment
            public static Sprite TailSeg { get { return S("tail_seg", new[]{
                "..GGGG..",
                ".GLGGLG.",
                "GGGDDGGG",
                "GLGGGGLG",
                "GGGDDGGG",
                ".GGGGGG.",
                "..YYYY.."}, P('G', "#3fbf5f", 'L', "#7fe08a", 'D', "#22803a", 'Y', "#e8d070"), 0.5f, 0.5f); } }

            public static Sprite TailTip { get { return S("tail_tip", new[]{
                "..B..",
                ".BYB.",
                "BYBYB",
                ".BYB.",
                "..B.."}, P('B', "#8a6a30", 'Y', "#d8b860"), 0.5f, 0.5f); } }

            // stand projection: a lavender spirit figure beside them
            public static Sprite Stand { get { return S("stand", new[]{
                ".......PPPPPP.......",
                "......PPPPPPPP......",
                "......PWPPPPWP......",
                "......PPPPPPPP......",
                ".......PPDDPP.......",
                "........PPPP........",
                "...PPPPPPPPPPPPPP...",
                "..PPPPPPPPPPPPPPPP..",
                ".PPPPPPPPPPPPPPPPPP.",
                ".PPPDPPPPPPPPPPDPPP.",
                "PPPDDPPPPPPPPPPDDPPP",
                "PPP.PPPPPPPPPPPP.PPP",
                "PPP.PPPPDDDDPPPP.PPP",
                "PP..PPPPPPPPPPPP..PP",
                "YY..PPPPPPPPPPPP..YY",
                "YY...PPPPPPPPPP...YY",
                "......PPPPPPPP......",
                ".......PPPPPP.......",
                "........PPPP........",
                ".........PP........."}, P('P', "#a070ff", 'D', "#6a40c0", 'W', "#ffffff", 'Y', "#ffd84a"), 0.5f, 0.3f); } }

            public static Sprite Fist { get { return S("fist", new[]{
                ".YYY.",
                "YYYYY",
                "YWYYY",
                "YYYYY",
                ".YYY."}, P('Y', "#c8a0ff", 'W', "#ffffff")); } }

            public static Sprite Eye { get { return S("eye", new[]{
                "..WWW..",
                ".WPPPW.",
                "WPPKPPW",
                ".WPPPW.",
                "..WWW.."}, P('W', "#ffffff", 'P', "#b050ff", 'K', "#200030")); } }

            public static Sprite EyeShut { get { return S("eye_shut", new[]{
                ".......",
                ".......",
                "WWWWWWW",
                ".......",
                "......."}, P('W', "#e0c0ff")); } }

            // Guon stone: sea-glass marble orbiting the fighter
            public static Sprite GuonBlue { get { return S("guon_b", new[]{
                "..C..",
                ".CWC.",
                "CCWCC",
                "CCCCC",
                ".CDC.",
                "..C.."}, P('C', "#4fb4ff", 'W', "#e0f4ff", 'D', "#1f6ab0")); } }

            public static Sprite GuonRed { get { return S("guon_r", new[]{
                "..C..",
                ".CWC.",
                "CCWCC",
                "CCCCC",
                ".CDC.",
                "..C.."}, P('C', "#ff5a5a", 'W', "#ffe0e0", 'D', "#a01f1f")); } }

            // iron plate outline
            public static Sprite Iron { get { return S("iron", new[]{
                "........................",
                "........SSSSSSSS........",
                "......SS.o....o.SS......",
                ".....S............S.....",
                "....S..............S....",
                "...S................S...",
                "..So................oS..",
                "..S..................S..",
                ".S....................S.",
                ".S....................S.",
                ".SSSSSSSSSSSSSSSSSSSSSS.",
                ".S.o................o.S.",
                ".S....................S.",
                ".S....................S.",
                ".SSSSSSSSSSSSSSSSSSSSSS.",
                "..So................oS..",
                "..S..................S..",
                "...S................S...",
                "....S..............S....",
                ".....S............S.....",
                "......SS.o....o.SS......",
                "........SSSSSSSS........",
                "........................",
                "........................"}, P('S', "#c8d0dc", 'o', "#f0f4ff")); } }

            public static Sprite Jetpack { get { return S("jet", new[]{
                ".GGGGGG.",
                "GSGGGGSG",
                "GSGGGGSG",
                "GSGDDGSG",
                "GSGDDGSG",
                "GSGGGGSG",
                "GGGGGGGG",
                ".OO..OO.",
                ".YO..YO."}, P('G', "#7a8494", 'S', "#c8d0dc", 'D', "#ff8040", 'O', "#4a4f5a", 'Y', "#ffb040")); } }

            public static Sprite CrystalHeart { get { return S("heart", new[]{
                ".PP.PP.",
                "PWPPPPP",
                "PPWPPPP",
                ".PPPPP.",
                "..PPP..",
                "...P..."}, P('P', "#ff5fa0", 'W', "#ffe0f0")); } }

            public static Sprite WarPaint { get { return S("paint", new[]{
                "........................",
                "........................",
                "........................",
                "........................",
                "........................",
                "........................",
                "........................",
                "........................",
                "........................",
                "........................",
                "........................",
                ".....RRR........RRR.....",
                "........................",
                "......RRR........RRR....",
                "........................",
                "........................",
                "........................",
                "........................",
                "........................",
                "........................",
                "........................",
                "........................",
                "........................",
                "........................"}, P('R', "#c81e1e")); } }

            public static Sprite Antenna { get { return S("ant", new[]{
                "K..",
                ".K.",
                ".K.",
                "..K",
                "..K"}, P('K', "#2a2010"), 0.5f, 0f); } }

            public static Sprite Bee { get { return S("bee", new[]{
                "..WW..",
                ".WWW..",
                "YKYKY.",
                "KYKYKK",
                ".YKY.."}, P('W', "#e8f4ff", 'Y', "#ffcc00", 'K', "#2a2010")); } }

            public static Sprite HeartSpirit { get { return S("spirit", new[]{
                ".PP.PP.",
                "PPPPPPP",
                "PKPPPKP",
                "PPPPPPP",
                ".PPPPP.",
                "..PPP..",
                "...P..."}, P('P', "#ff7ab0", 'K', "#5a1030")); } }

            /// <summary>
            /// The pivot is at 0.3 across on the bottom edge, which is the point LateUpdateInner
            /// rocks the feather around.
            /// </summary>
            public static Sprite Feather { get { return S("feather", new[]{
                "...B",
                "..WB",
                ".WWB",
                ".WB.",
                "WWB.",
                "WB..",
                "W...",
                "G..."}, P('W', "#e8f4ff", 'B', "#9fd8ff", 'G', "#c0a070"), 0.3f, 0f); } }

            public static Sprite Magnet { get { return S("magnet", new[]{
                "SS..SS",
                "RR..RR",
                "RR..RR",
                "RR..RR",
                "RRRRRR",
                ".RRRR."}, P('S', "#e8eef8", 'R', "#ff3a3a")); } }

            public static Sprite Bandana { get { return S("band", new[]{
                "RRRRRRRRRRRRRRRRRRRR",
                "RWRRRWRRRRWRRRWRRRWR",
                "RRRRRRRRRRRRRRRRRRRR"}, P('R', "#ff3030", 'W', "#ffffff")); } }

            /// <summary>
            /// The pivot is at the right edge, 0.8 up, so the tail hangs from that corner when
            /// placed behind the band.
            /// </summary>
            public static Sprite BandanaTail { get { return S("band_tail", new[]{
                "RRR...",
                "RRRRR.",
                ".RRRRR",
                "..RR.R"}, P('R', "#e02424"), 1f, 0.8f); } }

            public static Sprite EchoGun { get { return S("echo", new[]{
                "GGGGGGGGGG.",
                "GGGGGGGGGGG",
                ".GGGW......",
                ".GG.G......",
                ".GG........"}, P('G', "#ffd700", 'W', "#fff6c0")); } }

            public static Sprite Battery { get { return S("battery", new[]{
                ".DDDDDD.",
                "DDCCCCDD",
                "DDCWCCDD",
                "DDDDDDDD",
                "DDCCCCDD",
                "DDCCCCDD",
                "DDDDDDDD",
                ".D....D."}, P('D', "#2a3040", 'C', "#4fe0ff", 'W', "#d0faff")); } }

            /// <summary>
            /// Forwards alternating character and colour pairs to PixelArt.Pal to build the
            /// palette.
            /// </summary>
            private static Dictionary<char, Color> P(params object[] kv) { return PixelArt.Pal(kv); }
            /// <summary>
            /// Every cosmetic sprite name gets the "cos_" prefix before being handed to
            /// PixelArt.Sprite.
            /// </summary>
            private static Sprite S(string key, string[] rows, Dictionary<char, Color> pal, float px = 0.5f, float py = 0.5f)
            {
                return PixelArt.Sprite("cos_" + key, rows, pal, new Vector2(px, py), 20f);
            }

            /// <summary>
            /// Crest frames are cached here, so each of the three is built at most once.
            /// </summary>
            private static readonly Sprite[] _crest = new Sprite[3];
            /// <summary>
            /// Valid frame indices are 0 to 2. LateUpdateInner derives them with % 3.
            /// </summary>
            public static Sprite Crest(int k)
            {
                if (_crest[k] != null) return _crest[k];
                var rows = new[]
                {
                    new[]{"....Y....","...YOY...","..YORrY..",".YORRrOY.","YORRRRrOY",".ORRRRRO.","..RRRRR.."},
                    new[]{"...Y.....","..YOY..Y.","..YORY.Y.",".YORRrYO.","YORRRRrOY",".ORRRRRO.","..RRRRR.."},
                    new[]{".....Y...",".Y..YOY..",".Y.YROY..",".OYRrROY.","YORrRRROY",".ORRRRRO.","..RRRRR.."},
                };
                return _crest[k] = S("crest" + k, rows[k], P('Y', "#fff070", 'O', "#ffa020", 'R', "#ff5010", 'r', "#ffd040"), 0.5f, 0f);
            }

            /// <summary>
            /// Cape frames are cached the same way. Valid indices are 0 and 1, which
            /// LateUpdateInner derives with % 2.
            /// </summary>
            private static readonly Sprite[] _cape = new Sprite[2];
            public static Sprite Cape(int k)
            {
                if (_cape[k] != null) return _cape[k];
                var rows = new[]
                {
                    new[]{"RRRR.........","RRRRRR.......","RRRRRRRR.....","RRRRRRRRR....","RRRRRRRRRR...","DRRRRRRRRRR..","DDRRRRRRRRRR.",".DDRRRRRRRRRR","..DDRRRRRRRR.","...DDDRRRRR..",".....DDDD...."},
                    new[]{"RRRR.........","RRRRRR.......","RRRRRRRR.....","RRRRRRRRR....","RRRRRRRRRRR..","DRRRRRRRRRRR.","DDRRRRRRRRRRR",".DDRRRRRRRRRR","..DDRRRRRRRRR","...DDDRRRRRR.","......DDDDD.."},
                };
                // The pivot at 0.95 across and 0.85 up puts the anchor near the cape's top edge by
                // the shoulder.
                return _cape[k] = S("cape" + k, rows[k], P('R', "#e0262e", 'D', "#8a1016"), 0.95f, 0.85f);
            }
        }
    }
}
