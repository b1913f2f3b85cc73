using System.Collections.Generic;
using UnityEngine;
using GungeonRounds.Match;

namespace GungeonRounds.UI
{
    /// <summary>
    /// Marks the bosses of the Boss Stage. A boss on screen gets a pulsing
    /// outline, corner brackets and a health bar with its name; a boss off
    /// screen gets an arrow at the screen edge with the distance to it.
    /// </summary>
    public static class BossMarker
    {
        /// <summary>The edge arrow, painted once and then reused.</summary>
        private static Texture2D _arrow;

        /// <summary>
        /// The markers show only in an active Boss Stage, in the Boss or Countdown phase, and never
        /// while the boss intro plays.
        /// </summary>
        private static bool Showing
        {
            get
            {
                if (!MatchState.Active || !MatchState.IsBossStage) return false;
                if (MatchState.Phase != Phase.Boss && MatchState.Phase != Phase.Countdown) return false;
                return !GameManager.IsBossIntro;
            }
        }

        public static void Draw(float s, float now)
        {
            // Forgetting the outlined sprites here means the next fight checks and adds outlines
            // afresh.
            if (!Showing) { _outlined.Clear(); return; }

            // Now and then, say so when the stage has no boss yet.
            if (BossStage.Bosses.Count == 0 && Event.current != null
                && Event.current.type == EventType.Repaint && Time.realtimeSinceStartup >= _nextNote)
            {
                // This shares its timer with Note, so at most one log line of either kind is
                // written every ten seconds.
                _nextNote = Time.realtimeSinceStartup + 10f;
                Plugin.Log.LogInfo("[boss marker] no boss known yet");
            }

            // The glow and the notes only happen on Repaint.
            bool paint = Event.current != null && Event.current.type == EventType.Repaint;
            // The pulse runs from 0 to 1 with a period of 2π/6, about 1.05 seconds.
            float pulse = 0.5f + 0.5f * Mathf.Sin(now * 6f);
            // Pulses between red and gold.
            Color col = Color.Lerp(new Color(1f, 0.16f, 0.06f), new Color(1f, 0.82f, 0.25f), pulse);

            foreach (var hh in BossStage.Bosses)
            {
                // A boss is skipped if it is null, not alive, or flagged dead.
                if (hh == null || !hh.IsAlive || hh.IsDead) continue;
                var ai = hh.aiActor;
                if (ai == null) continue;

                // A boss whose renderer is off is not shown.
                tk2dBaseSprite sprite = ai.sprite;
                // A hidden sprite gets no glow, frame or arrow.
                if (sprite == null || sprite.renderer == null || !sprite.renderer.enabled)
                {
                    Note(hh, "its sprite is hidden");
                    continue;
                }

                // Draw runs once per GUI event, so the outline is only re-tinted once a frame.
                if (paint)
                {
                    Glow(sprite, col);
                }

                // The hitbox where there is one, otherwise the sprite's bounds.
                SpeculativeRigidbody srb = ai.specRigidbody;
                Vector2 lo, hi;
                if (srb != null && srb.HitboxPixelCollider != null)
                { lo = srb.HitboxPixelCollider.UnitBottomLeft; hi = srb.HitboxPixelCollider.UnitTopRight; }
                else
                { lo = sprite.WorldBottomLeft; hi = sprite.WorldTopRight; }

                // The marker is placed at the centre of the box. For example, lo (2,4) and hi
                // (6,10) give (4,7).
                Vector2 world = (lo + hi) * 0.5f;
                // A point counts as on screen only if it converts and lies strictly inside the
                // screen.
                bool onScreen = ToGui(world, out Vector2 pt)
                                && pt.x > 0f && pt.x < Screen.width && pt.y > 0f && pt.y < Screen.height;
                if (onScreen)
                    Frame(hh, lo, hi, s, col);
                else
                    Arrow(hh, world, pt, s, col);
                if (paint) Note(hh, (onScreen ? "framed" : "arrow") + " at " + pt + ", world " + lo + "-" + hi);
            }
        }

        private static float _nextNote;

        /// <summary>A note about a boss, at most one every ten seconds.</summary>
        private static void Note(HealthHaver hh, string what)
        {
            if (Time.realtimeSinceStartup < _nextNote) return;
            _nextNote = Time.realtimeSinceStartup + 10f;
            Plugin.Log.LogInfo("[boss marker] " + (hh.aiActor != null ? hh.aiActor.GetActorName() : "boss") + ": " + what);
        }

        /// <summary>Sprites that have already been given an outline.</summary>
        private static readonly HashSet<tk2dBaseSprite> _outlined = new HashSet<tk2dBaseSprite>();

        /// <summary>
        /// Any exception is dropped, so a failed outline still leaves the boss framed or arrowed.
        /// </summary>
        private static void Glow(tk2dBaseSprite spr, Color col)
        {
            try
            {
                // The set spares a HasOutline lookup every frame. A sprite already outlined
                // elsewhere is adopted and only re-tinted.
                if (!_outlined.Contains(spr))
                {
                    if (!SpriteOutlineManager.HasOutline(spr)) SpriteOutlineManager.AddOutlineToSprite(spr, col);
                    _outlined.Add(spr);
                }
                // Re-tinted every frame, overdriven so it reads as light
                // rather than as an outline.
                Material mat = SpriteOutlineManager.GetOutlineMaterial(spr);
                // Color times a float scales all four channels, alpha too. Gold (1, 0.82, 0.25)
                // becomes (1.6, 1.31, 0.4).
                if (mat != null) mat.SetColor("_OverrideColor", col * 1.6f);
            }
            catch { }
        }

        /// <summary>Corner brackets around the boss, with their bar and name above it.</summary>
        private static void Frame(HealthHaver hh, Vector2 lo, Vector2 hi, float s, Color col)
        {
            // If either corner fails to convert, nothing is drawn for this boss.
            if (!ToGui(new Vector2(lo.x, hi.y), out Vector2 nw) || !ToGui(new Vector2(hi.x, lo.y), out Vector2 se)) return;

            // A pad, or the box and the boss are the same line.
            float p = 4f * s;
            // Min and max are needed because GUI y runs down, so the world top maps to the smaller
            // y.
            Rect box = Rect.MinMaxRect(
                Mathf.Min(nw.x, se.x) - p, Mathf.Min(nw.y, se.y) - p,
                Mathf.Max(nw.x, se.x) + p, Mathf.Max(nw.y, se.y) + p);

            // Corners rather than a full rectangle: this is the convention
            // for "this is the one" (viewfinders, reticles), it does not
            // read as a grey wall, and the corners say exactly what a
            // frame says.
            float len = Mathf.Max(8f * s, Mathf.Min(box.width, box.height) * 0.28f);
            // The result is a whole number of pixels and never thinner than 2.
            float th = Mathf.Max(2f, Mathf.Round(2f * s));
            // dx and dy point each corner's arms inward from the box's corner.
            Corner(box.xMin, box.yMin, len, th, +1, +1, col);
            Corner(box.xMax, box.yMin, len, th, -1, +1, col);
            Corner(box.xMin, box.yMax, len, th, +1, -1, col);
            Corner(box.xMax, box.yMax, len, th, -1, -1, col);

            // The bar sits just above the box, the name above the bar.
            float small = West.Small;
            // A 40-unit box still gets a 60·s bar, and a huge boss gets at most 160·s.
            float barW = Mathf.Clamp(box.width, 60f * s, 160f * s);
            float barH = 7f * small;
            Rect bar = new Rect(Mathf.Round(box.center.x - barW / 2f), Mathf.Round(box.yMin - barH - 6f * s), barW, barH);
            // Zero max health gives an empty bar instead of a division by zero. Overheal is
            // clamped to full.
            float hp = hh.GetMaxHealth() > 0f ? Mathf.Clamp01(hh.GetCurrentHealth() / hh.GetMaxHealth()) : 0f;
            // The outline goes first, th wider on every side, so the fill covers its middle.
            Gfx.Fill(new Rect(bar.x - th, bar.y - th, bar.width + th * 2f, bar.height + th * 2f), West.Outline);
            Gfx.Fill(bar, new Color(0.25f, 0.04f, 0.03f, 0.9f));
            Gfx.Fill(new Rect(bar.x, bar.y, bar.width * hp, bar.height), col);

            string name = hh.aiActor != null ? hh.aiActor.GetActorName() : "BOSS";
            West.Text(bar.center.x, bar.y - West.LineH(small) - 2f * s, name.ToUpperInvariant(), small, col, TextAnchor.UpperCenter);
        }

        /// <summary>
        /// With +1 an arm grows right or down from x,y, and with −1 it grows left or up to end at
        /// x,y. The underlay is 1 wider on each side and drawn first.
        /// </summary>
        private static void Corner(float x, float y, float len, float th, int dx, int dy, Color col)
        {
            // x,y is the corner itself; a dark underlay so it reads over
            // busy floor as well as against black
            Gfx.Fill(new Rect(dx > 0 ? x - 1 : x - len - 1, dy > 0 ? y - 1 : y - th - 1, len + 2, th + 2), West.Outline);
            Gfx.Fill(new Rect(dx > 0 ? x - 1 : x - th - 1, dy > 0 ? y - 1 : y - len - 1, th + 2, len + 2), West.Outline);
            Gfx.Fill(new Rect(dx > 0 ? x : x - len, dy > 0 ? y : y - th, len, th), col);
            Gfx.Fill(new Rect(dx > 0 ? x : x - th, dy > 0 ? y : y - len, th, len), col);
        }

        /// <summary>An arrow on the screen edge, pointing at a boss that is not on screen, with the distance to them.</summary>
        private static void Arrow(HealthHaver hh, Vector2 world, Vector2 gui, float s, Color col)
        {
            Fighters.Fighter me = MatchState.Local;
            Vector2 c = new Vector2(Screen.width / 2f, Screen.height / 2f);
            Vector2 dir = gui - c;
            // A boss at the exact centre has no bearing to show.
            if (dir.sqrMagnitude < 1f) return;

            // The arrow sits on the screen edge, along the bearing from the centre.
            float margin = 46f * s;
            // The direction is scaled to meet a rectangle inset by the margin, and the smaller
            // scale is the edge hit first. On 1920×1080 with s=1 and dir (1000,200), sx=0.914 and
            // sy=2.47, so the arrow lands at x≈1874.
            float sx = (Screen.width / 2f - margin) / Mathf.Max(0.001f, Mathf.Abs(dir.x));
            float sy = (Screen.height / 2f - margin) / Mathf.Max(0.001f, Mathf.Abs(dir.y));
            Vector2 at = c + dir * Mathf.Min(sx, sy);
            // The texture is built on first use and kept for every later frame.
            if (_arrow == null)
                _arrow = Fx.PixelArt.Tex("boss_arrow", new[]
                {
                    "....OO......",
                    "....OWO.....",
                    "....OWWO....",
                    "OOOOOWWWO...",
                    "OWWWWWWWWO..",
                    "OWWWWWWWWWO.",
                    "OWWWWWWWWWO.",
                    "OWWWWWWWWO..",
                    "OOOOOWWWO...",
                    "....OWWO....",
                    "....OWO.....",
                    "....OO......",
                }, Fx.PixelArt.Pal('O', "#1a0d06", 'W', "#ffffff"));
            float d = 26f * s;
            // The art points right, so it is turned by the bearing itself.
            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            // RotateAroundPivot changes GUI.matrix, so the matrix and colour are restored to keep
            // later GUI straight and untinted.
            Matrix4x4 save = GUI.matrix;
            Color prev = GUI.color;
            GUIUtility.RotateAroundPivot(angle, at);
            GUI.color = col;
            GUI.DrawTexture(new Rect(at.x - d / 2f, at.y - d / 2f, d, d), _arrow);
            GUI.matrix = save;
            GUI.color = prev;

            // With no local body the distance stays 0 and the label is just "BOSS".
            float dist = me != null && me.HasBody ? Vector2.Distance(me.Center, world) : 0f;
            // The label is pulled back toward the centre by 0.9 arrow sizes, so it sits inside the
            // arrow, not under it.
            Vector2 inset = at - dir.normalized * (d * 0.9f);
            West.Text(inset.x, inset.y - West.LineH(West.Small) / 2f, dist > 0f ? "BOSS " + Mathf.RoundToInt(dist) : "BOSS", West.Small, col, TextAnchor.UpperCenter);
        }

        /// <summary>World point to GUI point, origin top-left, y down, through the
        /// camera's own viewport mapping; false without a camera or behind it.</summary>
        private static bool ToGui(Vector2 world, out Vector2 gui)
        {
            gui = Vector2.zero;
            if (!GameManager.HasInstance || GameManager.Instance.MainCameraController == null) return false;
            Camera cam = GameManager.Instance.MainCameraController.Camera;
            if (cam == null) return false;
            Vector3 vp = cam.WorldToViewportPoint(new Vector3(world.x, world.y, world.y));
            // A point behind the camera has negative viewport z.
            if (vp.z < 0f) return false; // behind the camera
            Rect rect = BraveCameraUtility.GetRect();
            // The viewport point is mapped through the camera's rect, and y is flipped for GUI. A
            // full rect with vp.y 0.25 on a 1080 screen gives y 810.
            gui.x = (rect.x + vp.x * rect.width) * Screen.width;
            gui.y = Screen.height - (rect.y + vp.y * rect.height) * Screen.height;
            return true;
        }
    }
}
