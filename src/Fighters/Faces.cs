/*
 * Replaces each fighter's player sprite with a procedurally drawn body disc, face sprite and drop
 * shadow. Attach builds a Blob object under the player controller, or refreshes an existing one,
 * and ApplyLook picks the body and face sprites. The Blob's LateUpdate then hides the player's own
 * sprite every frame. It also places, turns, squashes and tints the blob from the rigidbody, dodge
 * roll, taunt, flash and invulnerability state. Flash, SetVisible and BlobOf reach the same Blob
 * through GetComponentInChildren, and body sprites are cached per RGB colour for both blobs and
 * IMGUI portraits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GungeonRounds.Fx;

namespace GungeonRounds.Fighters
{
    /// <summary>
    /// Placeholder visual for a fighter: disable the player's sprite and draw a smiley
    /// blob instead, parented to the player so it follows it around.
    /// </summary>
    public static class Faces
    {
        /// <summary>
        /// Body texture is Px by Px texels; at BodyPpu of 20 texels per world unit, the 24-texel
        /// disc spans 1.2 world units.
        /// </summary>
        private const int Px = 24; // body sprite resolution
        private const float BodyPpu = 20f;

        /// <summary>One body per colour, cached for the whole session.</summary>
        private static readonly Dictionary<int, Sprite> _bodies = new Dictionary<int, Sprite>();
        private static Sprite _shadow;
        private static Material _mat;

        /// <summary>
        /// One material is shared by the body, face and shadow renderers of every blob. It is
        /// created on first use and falls back to Sprites/Default when the tk2d vertex-colour
        /// shader is not found.
        /// </summary>
        private static Material Mat
        {
            get
            {
                if (_mat == null)
                    _mat = new Material(Shader.Find("tk2d/BlendVertexColor") ?? Shader.Find("Sprites/Default"));
                return _mat;
            }
        }

        /// <summary>
        /// Calling this again for a fighter that already has a blob re-points the existing one at
        /// this Fighter and refreshes its aura, sprites and cosmetics, without building a second
        /// blob.
        /// </summary>
        public static void Attach(Fighter f)
        {
            if (!f.HasBody) return;
            var old = f.Pc.GetComponentInChildren<Blob>();
            if (old != null)
            {
                old.F = f;
                Aura.Attach(old, f);
                ApplyLook(f);
                global::GungeonRounds.Fx.Cosmetics.Refresh(f);
                return;
            }
            var go = new GameObject("GR_Blob");
            go.transform.parent = f.Pc.transform;

            var blob = go.AddComponent<Blob>();
            blob.F = f;
            blob.Body = go.AddComponent<SpriteRenderer>();
            blob.Body.sharedMaterial = Mat;

            // The face is a child of the body, 0.01 closer on z so it draws over it, and it
            // inherits the body's spin and squash.
            var fo = new GameObject("face");
            fo.transform.parent = go.transform;
            fo.transform.localPosition = new Vector3(0f, 0f, -0.01f);
            blob.Face = fo.AddComponent<SpriteRenderer>();
            blob.Face.sharedMaterial = Mat;

            // The shadow hangs off the player rather than the blob, so the blob's rotation and
            // scale never reach it. For the same reason, Detach has to destroy it separately.
            var sh = new GameObject("GR_BlobShadow");
            sh.transform.parent = f.Pc.transform;
            blob.Shadow = sh.AddComponent<SpriteRenderer>();
            blob.Shadow.sharedMaterial = Mat;
            blob.Shadow.sprite = ShadowSprite();

            Aura.Attach(blob, f);
            ApplyLook(f);
            global::GungeonRounds.Fx.Cosmetics.Refresh(f);
        }

        /// <summary>
        /// Destroys the shadow first, while the Blob still references it, and then the blob
        /// together with its face child.
        /// </summary>
        public static void Detach(Fighter f)
        {
            if (!f.HasBody) return;
            var b = f.Pc.GetComponentInChildren<Blob>();
            if (b && b.Shadow) UnityEngine.Object.Destroy(b.Shadow.gameObject);
            if (b) UnityEngine.Object.Destroy(b.gameObject);
        }

        /// <summary>
        /// Does nothing until Attach has built a Blob. The body sprite comes from the colour cache;
        /// the face comes from the look, the face index and relic-driven hat hiding.
        /// </summary>
        public static void ApplyLook(Fighter f)
        {
            if (!f.HasBody) return;
            var b = f.Pc.GetComponentInChildren<Blob>();
            if (b == null) return;
            b.Body.sprite = BodySprite(f.Color);
            b.Face.sprite = FaceSprite(f.Face, f.Look, HatHidden(f));
        }

        /// <summary>
        /// Per-player component that holds the renderers and the short-lived animation state
        /// (flash, punch, taunt, spin), which LateUpdate turns into transform and colour each
        /// frame.
        /// </summary>
        public sealed class Blob : MonoBehaviour
        {
            public Fighter F;
            public SpriteRenderer Body, Face, Shadow;
            public float FlashUntil;
            public float FlashStrength = 1f;
            /// <summary>
            /// -99 puts the last punch far in the past, so no squash plays until Flash sets it.
            /// </summary>
            public float PunchAt = -99f;
            public bool Visible = true;
            public SpriteRenderer Overlay; // status overlay: tinted body sprite, alpha-multiplied
            public Color StatusTint = Color.white;
            public float Alpha = 1f;
            public float Scale = 1f;
            float _spin;
            public Color LookTint = Color.white;
            /// <summary>
            /// Frame counter, so the player's outline renderers are switched off only on every
            /// tenth LateUpdate.
            /// </summary>
            int _outlineCheck;
            public int TauntKind = -1;
            public float TauntAt = -99f;
            /// <summary>
            /// Seconds since the taunt started. The value is negative if TauntAt lies in the
            /// future, which every taunt curve treats as idle.
            /// </summary>
            float TauntT { get { return Time.time - TauntAt; } }

            /// <summary>
            /// Kind 0 makes two hops in 0.7 s: |sin| with a 0.35 s half-period, peaking at 0.45
            /// units at t = 0.175 and t = 0.525.
            /// </summary>
            float TauntHop()
            {
                float t = TauntT;
                if (TauntKind != 0 || t < 0f || t >= 0.7f) return 0f;
                return Mathf.Abs(Mathf.Sin(t * (float)Math.PI / 0.35f)) * 0.45f;
            }

            /// <summary>
            /// Kind 1 spins a full turn in 0.5 s, eased by SmoothStep, with the sign set by facing.
            /// Kind 3 wobbles ±18 degrees under an envelope that falls linearly to zero at 0.8 s.
            /// </summary>
            float TauntRot(bool left)
            {
                float t = TauntT;
                if (TauntKind == 1 && t >= 0f && t < 0.5f)
                    return Mathf.SmoothStep(0f, 360f, t / 0.5f) * (left ? 1f : -1f);
                if (TauntKind == 3 && t >= 0f && t < 0.8f)
                    return 18f * Mathf.Sin(t * 25f) * (1f - t / 0.8f);
                return 0f;
            }

            /// <summary>
            /// Kind 2 returns a 0→1→0 sine over 0.6 s, peaking at t = 0.3, which widens, flattens
            /// and lowers the face.
            /// </summary>
            float TauntBow()
            {
                float t = TauntT;
                return TauntKind == 2 && t >= 0f && t < 0.6f
                    ? Mathf.Sin((float)Math.PI * t / 0.6f) : 0f;
            }

            /// <summary>
            /// Runs after Update, so the blob follows the player's position for this frame. The
            /// work is timed with Prof under the key Faces.Late.
            /// </summary>
            void LateUpdate()
            {
                long t0 = Prof.T;
                LateUpdateInner();
                Prof.Add("Faces.Late", t0);
            }

            void LateUpdateInner()
            {
                PlayerController p = F != null ? F.Pc : null;
                // A fighter without a player controller would leave an orphan blob, so the blob
                // destroys itself.
                if (p == null) { UnityEngine.Object.Destroy(gameObject); return; }
                // Checked every frame, so the player's sprite is turned off again whenever it
                // becomes enabled.
                if (p.sprite && p.sprite.renderer && p.sprite.renderer.enabled)
                    p.sprite.renderer.enabled = false;
                if (p.sprite && ((_outlineCheck++ % 10) == 0))
                    SpriteOutlineManager.ToggleOutlineRenderers(p.sprite, false);
                bool ghost = F.IsGhost;
                // Ghosts stay shown while dead or eliminated and ignore Visible; everyone else
                // needs Visible and must be alive and still in the round. Ghosts never get a
                // shadow.
                bool show = ghost || (Visible && !F.Dead && !F.Eliminated);
                Body.enabled = Face.enabled = show;
                Shadow.enabled = show && !ghost;
                if (Overlay && !show) Overlay.enabled = false;
                if (!show) return;

                Vector2 center;
                try
                {
                    // Prefers the rigidbody's unit centre; a NullReferenceException while reading
                    // it falls back to the transform position.
                    center = p.specRigidbody ? p.specRigidbody.UnitCenter : (Vector2)p.transform.position;
                }
                catch (System.NullReferenceException)
                {
                    center = p.transform.position;
                }
                // Walking bob of up to 0.08 units, applied only when squared speed exceeds 0.5. A
                // ghost instead floats between 0.13 and 0.37 units.
                float bob = p.specRigidbody && p.specRigidbody.Velocity.sqrMagnitude > 0.5f
                    ? Mathf.Abs(Mathf.Sin(Time.time * 14f)) * 0.08f : 0f;
                if (ghost) bob = 0.25f + Mathf.Sin(Time.time * 3f) * 0.12f;
                // Depth is taken from the hidden player sprite minus 0.05. The shadow goes 0.3
                // beyond that depth and 0.42 below the centre.
                float zBase = p.sprite ? p.sprite.transform.position.z - 0.05f : center.y;
                transform.position = new Vector3(center.x, center.y + 0.15f + bob + TauntHop(), zBase);
                Shadow.transform.position = new Vector3(center.x, center.y - 0.42f, zBase + 0.3f);

                Vector2 vel = p.specRigidbody ? p.specRigidbody.Velocity : Vector2.zero;
                // Facing changes only on horizontal speed above 0.6, so stopping or moving
                // vertically keeps the last side.
                if (Mathf.Abs(vel.x) > 0.6f) F.FacingLeft = vel.x < 0f;
                bool left = F.FacingLeft;
                Face.flipX = left;
                // The face slides up to 0.08 sideways and 0.05 vertically toward the movement
                // direction, or toward the facing side when nearly still.
                Vector2 aim = vel.sqrMagnitude > 0.3f ? vel.normalized : new Vector2(left ? -1 : 1, 0);
                Face.transform.localPosition = new Vector3(aim.x * 0.08f, aim.y * 0.05f, -0.01f);
                // Dodge rolls spin the body at 900 degrees per second in the facing direction. The
                // angle snaps back to zero once the roll ends.
                if (p.IsDodgeRolling) _spin += Time.deltaTime * 900f * (left ? 1f : -1f);
                else _spin = 0f;
                transform.localRotation = Quaternion.Euler(0f, 0f, _spin + TauntRot(left));

                float since = Time.time - PunchAt;
                // Punch squash lasts 0.16 s: x grows by 0.28 × FlashStrength and decays linearly,
                // while y shrinks by the same amount. With strength 1, since = 0 gives 1.28 × 0.72
                // and since = 0.08 gives 1.14 × 0.86.
                float punch = since < 0.16f ? 1f + 0.28f * FlashStrength * (1f - since / 0.16f) : 1f;
                float bow = TauntBow();
                // At its peak, a bow widens the body by 15%, flattens it by 35% and drops the face
                // 0.12 units.
                float sx = Scale * punch * (1f + 0.15f * bow), sy = Scale * (2f - punch) * (1f - 0.35f * bow);
                if (bow > 0f) Face.transform.localPosition += new Vector3(0f, -0.12f * bow, 0f);
                transform.localScale = new Vector3(sx, sy, 1f);
                Color tint = StatusTint;
                // During a flash, the first 0.05 s is pure white; after that the tint is pulled
                // toward red by FlashStrength until FlashUntil.
                if (Time.time < FlashUntil)
                    tint = since < 0.05f ? Color.white : Color.Lerp(tint, new Color(1f, 0.3f, 0.3f), FlashStrength);
                // Invulnerability blinks only in its last 6 seconds, at 5 cycles per second,
                // spending half of each cycle at 45% alpha.
                bool iFlicker = Time.time < F.InvulnUntil && F.InvulnUntil - Time.time < 6f
                             && Mathf.Repeat(Time.time * 10f, 1f) < 0.5f;
                float a = (iFlicker ? 0.45f : 1f) * Alpha;
                // Ghosts replace alpha with a 0.30–0.46 pulse, skip the invulnerability blink,
                // blend toward pale blue and hide the status overlay.
                if (ghost)
                {
                    a = 0.38f + 0.08f * Mathf.Sin(Time.time * 4f);
                    tint = Color.Lerp(tint * LookTint, new Color(0.75f, 0.9f, 1f), Faces.BodyRadiusWorld);
                    Body.color = new Color(tint.r, tint.g, tint.b, a);
                    if (Overlay) Overlay.enabled = false;
                    Face.color = new Color(0.85f, 0.95f, 1f, a);
                }
                else
                {
                    // LookTint multiplies the status and flash tint per channel. The overlay keeps
                    // its own RGB, takes only the shared alpha, and shows only when it has a
                    // sprite.
                    Body.color = new Color(tint.r * LookTint.r, tint.g * LookTint.g, tint.b * LookTint.b, a);
                    if (Overlay)
                    {
                        Overlay.enabled = Overlay.sprite != null;
                        var oc = Overlay.color; Overlay.color = new Color(oc.r, oc.g, oc.b, a);
                    }
                    // The face drops to 30% alpha during the same first 0.05 s of a flash in which
                    // the body is pure white.
                    Face.color = since < 0.05f && Time.time < FlashUntil
                        ? new Color(1f, 1f, 1f, a * 0.3f) : new Color(1f, 1f, 1f, a);
                }
            }
        }

        /// <summary>
        /// Works only through the Visible flag read by LateUpdate, which ghosts ignore.
        /// </summary>
        public static void SetVisible(Fighter f, bool v) { if (f.HasBody) { var b = f.Pc.GetComponentInChildren<Blob>(); if (b) b.Visible = v; } }
        /// <summary>
        /// A flash lasts 0.12 s; only strengths of 0.9 or more also start the 0.16 s punch squash.
        /// </summary>
        public static void Flash(Fighter f, float strength = 1f)
        {
            if (!f.HasBody) return;
            var b = f.Pc.GetComponentInChildren<Blob>();
            if (b) { b.FlashUntil = Time.time + 0.12f; b.FlashStrength = strength; if (strength >= 0.9f) b.PunchAt = Time.time; }
        }

        public static Blob BlobOf(Fighter f)
        {
            return f.HasBody ? f.Pc.GetComponentInChildren<Blob>() : null;
        }

        /// <summary>
        /// Packs 8-bit RGB into one int and ignores alpha. For example, (1, 0.5, 0) gives
        /// 255&lt;&lt;16 | 127&lt;&lt;8 | 0. Colours that round to the same bytes share one sprite.
        /// </summary>
        private static int ColorKey(Color c) { return ((int)(c.r * 255) << 16) | ((int)(c.g * 255) << 8) | (int)(c.b * 255); }

        /// <summary>Flat-colour body disc with a darker rim and a lighter top-left highlight, cached per colour.</summary>
        public static Sprite BodySprite(Color c)
        {
            int key = ColorKey(c);
            Sprite cached;
            // A cached sprite is reused only if it has not been destroyed; otherwise a new one is
            // built and replaces the entry.
            if (_bodies.TryGetValue(key, out cached) && cached) return cached;
            var t = NewTex(Px, Px);
            float r = Px / 2f - 1f; // outer radius of the rim
            Color outline = Color.Lerp(c, Color.black, BodyRadiusWorld);
            Color shine = Color.Lerp(c, Color.white, 0.35f);
            float fillR = r - 1.6f; // rim is ~2px
            for (int y = 0; y < Px; y++)
                for (int x = 0; x < Px; x++)
                {
                    // Distances run from texel centres to the texture centre. With Px 24, the fill
                    // reaches 9.4, the rim runs from 9.4 to 11, and everything beyond is
                    // transparent.
                    float dx = x + 0.5f - Px / 2f, dy = y + 0.5f - Px / 2f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    Color px = new Color(0, 0, 0, 0);
                    if (d <= r)
                    {
                        // The highlight covers fill texels more than 2 left of and above the
                        // centre and within 7 of it. Texture y grows upward, which makes this the
                        // top-left.
                        if (d <= fillR) px = (dx < -2f && dy > 2f && d < r - 4f) ? Color.Lerp(c, shine, 0.6f) : c;
                        else px = outline;
                    }
                    t.SetPixel(x, y, px);
                }
            t.Apply();
            Sprite s = Sprite.Create(t, new Rect(0, 0, Px, Px), new Vector2(0.5f, 0.5f), BodyPpu);
            _bodies[key] = s;
            return s;
        }

        /// <summary>
        /// Either relic hides the hat drawn on the face sprite.
        /// </summary>
        public static bool HatHidden(Fighter f)
        {
            return f.HasRelic("crown") || f.HasRelic("devil_horns");
        }

        /// <summary>
        /// FaceDesign.Resolve picks the design from the look and face index, and FaceArt draws it
        /// at the same pixels-per-unit as the body.
        /// </summary>
        public static Sprite FaceSprite(int face, string look, bool noHat = false)
        {
            return FaceArt.Sprite(FaceDesign.Resolve(look, face), noHat, BodyPpu);
        }

        /// <summary>Portrait for a face index and look.</summary>
        public static void DrawPortrait(Rect r, Color body, int face, string look)
        {
            DrawPortrait(r, body, FaceDesign.Resolve(look, face), null);
        }

        /// <summary>
        /// Square portrait: the flat body disc with the face drawn on the front.
        /// Pass faceTex to use another face texture instead of the design's own.
        /// </summary>
        public static void DrawPortrait(Rect r, Color body, FaceDesign d, Texture2D faceTex = null)
        {
            // IMGUI draws only in the Repaint event; Layout and input events return here without
            // drawing.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            DrawSprite(r, BodySprite(body));
            // k is screen pixels per body texel. The face is a 32-texel square centred
            // horizontally on the rect, with its top BodyPpu texels above the centre.
            float k = r.width / Px;
            GUI.DrawTexture(new Rect(r.center.x - 16 * k, r.center.y - BodyPpu * k, 32 * k, 32 * k), faceTex ?? FaceArt.Texture(d, false));
        }

        /// <summary>Draws a sprite into a GUI rect.</summary>
        public static void DrawSprite(Rect r, Sprite sp)
        {
            if (sp == null || sp.texture == null) return;
            var t = sp.texture;
            var tr = sp.textureRect;
            // textureRect is in texels, so it is divided by the texture size to get the 0–1 UV
            // rect, which also covers sprites packed into a larger texture.
            GUI.DrawTextureWithTexCoords(r, t, new Rect(tr.x / t.width, tr.y / t.height, tr.width / t.width, tr.height / t.height));
        }

        /// <summary>Soft elliptical drop shadow at the player's feet.</summary>
        private static Sprite ShadowSprite()
        {
            if (_shadow) return _shadow;
            const int w = 20, h = 8;
            var t = NewTex(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Texel centres are normalised to the half-axes, so x² + y² ≤ 1 picks the 20×8
                    // ellipse, which is filled with 35% black.
                    float dx = (x + 0.5f - w / 2f) / (w / 2f), dy = (y + 0.5f - h / 2f) / (h / 2f);
                    t.SetPixel(x, y, dx * dx + dy * dy <= 1f
                        ? new Color(0, 0, 0, 0.35f) : new Color(0, 0, 0, 0));
                }
            t.Apply();
            _shadow = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), BodyPpu);
            return _shadow;
        }

        /// <summary>
        /// Point filtering keeps texels crisp, and Clamp stops edge wrap. HideAndDontSave keeps the
        /// texture out of the hierarchy, scene saves and unused-asset unloads.
        /// </summary>
        private static Texture2D NewTex(int w, int h)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>Body radius in world units at the body sprite's pixels-per-unit.</summary>
        public const float BodyRadiusWorld = 0.55f;
    }
}
