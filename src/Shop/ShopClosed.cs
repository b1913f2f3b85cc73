/*
 * Draws the animated closed-shop overlay with immediate-mode GUI calls, driven only by the `age`
 * the caller passes in rather than by timers of its own. Draw paints layer over layer on a fixed
 * timeline: the dimmed backdrop and doors, then the chains, then the padlock, then the sign. It
 * times each layer with the constants and easing helpers below, while Door, Frame, Chain and
 * Padlock only paint. The one piece of shared state, _sfxStep, makes each sound fire once per
 * showing. The caller must restart `age` near zero for the animation and sounds to replay.
 */
using GungeonRounds.UI;
using UnityEngine;

namespace GungeonRounds.Shop
{
    // The closed shop:
    //
    //   - the doors swing in from the edges and shudder as they meet
    //   - two chains run corner to corner across them
    //   - a padlock drops and bounces onto the cross of the chains
    //   - the sign snaps on over the doors, with the countdown to the next
    //     round, who is still shopping, and optionally a way back in
    //
    // Draw returns true when "back to the counter" is pressed.
    public static class ShopClosed
    {
        /// <summary>
        /// Which sound has played, from 0 to 4. Each sound fires only when the counter holds the
        /// previous value, so across repeated calls they play in order and each plays once.
        /// </summary>
        static int _sfxStep;
        const float DoorT = 0.45f;
        const float ChainT = 0.4f;
        const float LockT = 0.22f;
        /// <summary>
        /// Timeline in seconds of age: chains grow from 0.5 to 0.9, the padlock falls from 0.9 to
        /// 1.12, and the sign appears at 1.17.
        /// </summary>
        static float ChainAt => 0.5f;
        static float LockAt => ChainAt + ChainT;
        static float SignAt => LockAt + LockT + 0.05f;

        /// <summary>
        /// `s` scales every size, `age` and `wait` are in seconds, and the result can be true only
        /// when canReopen is set.
        /// </summary>
        public static bool Draw(float s, float age, float wait, int shopping, bool canReopen)
        {
            // Any age under 0.02 counts as a fresh showing and re-arms the sounds.
            if (age < 0.02f) _sfxStep = 0;
            float sw = Screen.width, sh = Screen.height;
            float big = West.Big, small = West.Small;
            // The shudder runs from 0.45 to 0.63 as a 5*s sine that fades linearly to zero. At age
            // 0.54 it has used up 0.09 of its 0.18 seconds, so it is at half strength.
            float shake = age > DoorT && age < 0.63f
                ? Mathf.Sin((age - DoorT) * 70f) * 5f * s * (1f - (age - DoorT) / 0.18f) : 0f;
            Matrix4x4 outer = GUI.matrix;
            // The shake is a horizontal offset on top of the caller's matrix, which is restored at
            // the end.
            GUI.matrix = Matrix4x4.TRS(new Vector3(shake, 0f, 0f), Quaternion.identity, Vector3.one) * outer;
            // The fill runs 20 pixels past every screen edge so the shake never shows a bare
            // border. Its alpha reaches 0.55 as the doors close.
            Gfx.Fill(new Rect(-20f, -20f, sw + 40f, sh + 40f), new Color(0.03f, 0.015f, 0.01f, 0.55f * Mathf.Clamp01(age / DoorT)));

            // Doors
            float swing = BackOut(Mathf.Clamp01(age / DoorT));
            float doorH = sh * 0.86f;
            float doorY = sh * 0.07f;
            // Each door is 6*s wider than half the screen, so the closed doors overlap by 12*s and
            // leave no gap. BackOut overshoots to about 1.1 before settling, which pushes them
            // briefly further in.
            float doorW = sw / 2f + 6f * s;
            Door(new Rect(-doorW + swing * doorW, doorY, doorW, doorH), true, s, big);
            Door(new Rect(sw - swing * doorW, doorY, doorW, doorH), false, s, big);
            // The first sound fires on the first call of a showing.
            if (_sfxStep == 0) { _sfxStep = 1; Sfx.UiBack(); }

            // Chains
            Vector2 center = new Vector2(sw / 2f, sh / 2f + 40f * s);
            // Before 0.5 seconds the fraction is 0, so nothing is drawn and the second sound
            // waits.
            float chain = Ease(Mathf.Clamp01((age - ChainAt) / ChainT));
            if (chain > 0f)
            {
                if (_sfxStep == 1) { _sfxStep = 2; Sfx.KeysRefill(); }
                // Both chains start and end 20*s beyond opposite corners, so they run off-screen.
                Chain(new Vector2(-20f * s, -20f * s), new Vector2(sw + 20f * s, sh + 20f * s), chain, s);
                Chain(new Vector2(sw + 20f * s, -20f * s), new Vector2(-20f * s, sh + 20f * s), chain, s);
            }

            // Padlock
            float drop = Mathf.Clamp01((age - LockAt) / LockT);
            if (age >= LockAt)
            {
                // The padlock starts 160*s above its rest spot. Its sound waits until the drop has
                // fully landed.
                float lift = (1f - BounceOut(drop)) * 160f * s;
                Padlock(new Vector2(center.x, center.y - lift), s, big);
                if (drop >= 1f && _sfxStep == 2) { _sfxStep = 3; Sfx.KeyUse(null); }
            }

            // Sign, countdown and the way back in
            bool reopen = false;
            if (age >= SignAt)
            {
                // The sign pops in over 0.22 seconds. Its scale starts at 1.45 and settles to 1,
                // dipping slightly below on the way. Its tilt starts at -9 degrees and then keeps
                // swaying by 1.2 degrees.
                float t = Mathf.Clamp01((age - SignAt) / LockT);
                float scale = 1f + 0.45f * (1f - BackOut(t));
                float tilt = Mathf.Sin(age * 2.2f) * 1.2f + (1f - t) * -9f;
                if (_sfxStep == 3) { _sfxStep = 4; Sfx.Ready(); }
                Vector2 pivot = new Vector2(sw / 2f, center.y - 150f * s);
                // The scale and rotation must apply only to the sign. Restoring at the end of this
                // block keeps the plate and button below upright, with their hit areas where they
                // are drawn.
                Matrix4x4 saved = GUI.matrix;
                GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), pivot);
                GUIUtility.RotateAroundPivot(tilt, pivot);
                Rect sign = new Rect(pivot.x - 330f * s, pivot.y - 70f * s, 660f * s, 140f * s);
                Gfx.Fill(new Rect(sign.x + 8f * s, sign.y + 10f * s, sign.width, sign.height), new Color(0f, 0f, 0f, 0.5f));
                West.Board(sign, big, new Color(0.9f, 0.68f, 0.48f), 1f);
                // The title size is fitted into the board width minus margins, and "(FOR NOW)" is
                // drawn at half that size.
                float title = West.Fit("THE SHOP IS CLOSED", sign.width - 60f * s, Mathf.Round(6f * s), 2f);
                West.Text(pivot.x, sign.y + 18f * s, "THE SHOP IS CLOSED", title,
                    West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperCenter, 1f, null, float.MinValue, float.MaxValue);
                West.Text(pivot.x, sign.y + 26f * s + West.LineH(title), "(FOR NOW)", Mathf.Max(2f, Mathf.Round(title * 0.5f)),
                    West.CreamHi, West.Cream, West.CreamLo, TextAnchor.UpperCenter, 1f, null, float.MinValue, float.MaxValue);
                foreach (float nailX in new[] { sign.x + 16f * s, sign.xMax - 22f * s })
                    Gfx.Fill(new Rect(nailX, sign.y + 10f * s, 6f * s, 6f * s), new Color(0.75f, 0.72f, 0.65f));
                GUI.matrix = saved;

                Rect plate = new Rect(sw / 2f - 210f * s, center.y + 92f * s, 420f * s, 64f * s);
                West.Plate(plate, small, null, 1f);
                // Rounding up keeps a final fraction of a second on screen: a wait of 75.3 becomes
                // 76, shown as "1:16". A zero or negative wait gives the "HERE IT COMES" line
                // instead.
                int secs = Mathf.CeilToInt(Mathf.Max(0f, wait));
                string line = secs > 0
                    ? string.Format("NEXT ROUND IN {0}:{1:00}", secs / 60, secs % 60)
                    : "NEXT ROUND - HERE IT COMES";
                float size = West.Fit(line, plate.width - 30f * s, Mathf.Round(4f * s), 1f);
                West.Ink(plate.center.x, plate.center.y - West.LineH(size) / 2f, line, size, West.InkDark, TextAnchor.UpperCenter, 1f);
                if (shopping > 0)
                {
                    string who = shopping == 1
                        ? "1 gunslinger is still shopping"
                        : shopping + " gunslingers are still shopping";
                    West.Body(sw / 2f, plate.yMax + 10f * s, who, small, West.Cream, TextAnchor.UpperCenter, 1f, true);
                }
                // The button sits below the plate, and the "still shopping" line fits in the gap
                // between them.
                if (canReopen)
                    reopen = West.Button(new Rect(sw / 2f - 150f * s, plate.yMax + 44f * s, 300f * s, 48f * s),
                        "BACK TO THE COUNTER", small, new Color(0.7f, 0.52f, 0.36f), true, false, null);
            }
            GUI.matrix = outer;
            return reopen;
        }

        /// <summary>
        /// `left` mirrors the arch and chooses the side the hinges sit on.
        /// </summary>
        static void Door(Rect r, bool left, float s, float big)
        {
            West.Board(r, big, new Color(0.78f, 0.56f, 0.38f), 1f);
            var trim = new Color(0.16f, 0.08f, 0.04f);
            float arch = r.height * 0.16f;
            float step = Mathf.Max(2f, 3f * s);
            // The top edge curves down toward the outer side of each door.
            for (float x = 0f; x < r.width; x += step)
            {
                // `t` runs from 0 at the door's inner edge to 1 at its outer edge. The cut grows
                // with t squared, up to 16% of the door height. The dark strip hides the board
                // above the curve, and the trim line follows it.
                float t = left ? x / r.width : 1f - x / r.width;
                float cut = arch * t * t;
                Gfx.Fill(new Rect(r.x + x, r.y - 1f, step + 1f, cut + 1f), new Color(0.05f, 0.025f, 0.015f));
                Gfx.Fill(new Rect(r.x + x, r.y + cut, step + 1f, Mathf.Max(2f, 2f * s)), trim);
            }
            var upper = new Rect(r.x + r.width * 0.12f, r.y + arch + r.height * 0.08f, r.width * 0.76f, r.height * 0.34f);
            Frame(upper, trim, s);
            var lower = new Rect(upper.x, upper.yMax + r.height * 0.06f, upper.width, r.height * 0.3f);
            Frame(lower, trim, s);
            // Horizontal slats every 12*s in the lower panel, each with a faint highlight on its
            // top edge.
            for (float y = lower.y + 10f * s; y < lower.yMax - 6f * s; y += 12f * s)
            {
                Gfx.Fill(new Rect(lower.x + 6f * s, y, lower.width - 12f * s, 4f * s), new Color(0.25f, 0.13f, 0.07f));
                Gfx.Fill(new Rect(lower.x + 6f * s, y, lower.width - 12f * s, 1.5f * s), new Color(1f, 0.85f, 0.6f, 0.25f));
            }
            float plateSize = Mathf.Max(2f, big - 1f);
            West.Plate(new Rect(r.x + 8f * s, r.yMax - r.height * 0.09f, r.width - 16f * s, r.height * 0.05f), plateSize, null, 1f);
            // Hinges sit on the outer edge of each door, at 30% and 72% of its height.
            float hingeX = left ? r.x + 6f * s : r.xMax - 30f * s;
            West.Plate(new Rect(hingeX, r.y + r.height * 0.3f, 24f * s, 40f * s), plateSize, null, 1f);
            West.Plate(new Rect(hingeX, r.y + r.height * 0.72f, 24f * s, 40f * s), plateSize, null, 1f);
        }

        /// <summary>
        /// A border of thickness at least 2 with a light strip inside the top edge.
        /// </summary>
        static void Frame(Rect r, Color c, float s)
        {
            float t = Mathf.Max(2f, 3f * s);
            Gfx.Fill(new Rect(r.x, r.y, r.width, t), c);
            Gfx.Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Gfx.Fill(new Rect(r.x, r.y, t, r.height), c);
            Gfx.Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
            Gfx.Fill(new Rect(r.x + t, r.y + t, r.width - 2f * t, t), new Color(1f, 0.85f, 0.6f, 0.2f));
        }

        // Draws `frac` of a chain from a to b, alternating face-on and side-on links.
        static void Chain(Vector2 a, Vector2 b, float frac, float s)
        {
            // The chain is pure painting, so it draws only on Repaint events and skips layout and
            // input passes.
            if (Event.current.type != EventType.Repaint) return;
            Vector2 dir = b - a;
            float length = dir.magnitude * frac;
            dir.Normalize();
            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            float link = 13f * s;
            Matrix4x4 saved = GUI.matrix;
            int n = 0;
            // One link every 13*s along the grown length, alternating face-on and side-on links by
            // parity. The matrix is reset before each rotation so the rotations never stack.
            for (float d = 0f; d < length; d += link, n++)
            {
                Vector2 p = a + dir * d;
                GUI.matrix = saved;
                GUIUtility.RotateAroundPivot(angle, p);
                if ((n & 1) == 0)
                {
                    var k = new Rect(p.x - 9f * s, p.y - 6f * s, 18f * s, 12f * s);
                    Gfx.Fill(new Rect(k.x + 2f * s, k.y + 3f * s, k.width, k.height), new Color(0f, 0f, 0f, 0.45f));
                    Gfx.Fill(k, new Color(0.12f, 0.12f, 0.14f));
                    Gfx.Fill(new Rect(k.x + 2f * s, k.y + 2f * s, k.width - 4f * s, k.height - 4f * s), new Color(0.62f, 0.64f, 0.68f));
                    Gfx.Fill(new Rect(k.x + 2f * s, k.y + 2f * s, k.width - 4f * s, 2f * s), new Color(0.9f, 0.92f, 0.95f));
                    Gfx.Fill(new Rect(k.x + 6f * s, k.y + 5f * s, k.width - 12f * s, 2f * s), new Color(0.08f, 0.06f, 0.06f));
                }
                else
                {
                    var k = new Rect(p.x - 9f * s, p.y - 2.5f * s, 18f * s, 5f * s);
                    Gfx.Fill(k, new Color(0.12f, 0.12f, 0.14f));
                    Gfx.Fill(new Rect(k.x + 1f * s, k.y + 1f * s, k.width - 2f * s, k.height - 2f * s), new Color(0.5f, 0.52f, 0.56f));
                }
            }
            GUI.matrix = saved;
        }

        /// <summary>
        /// `c` is where the shackle meets the body. The shackle is drawn as a dark outline first,
        /// with the steel bars and highlight over it, and the body plate overlaps its lower end.
        /// </summary>
        static void Padlock(Vector2 c, float s, float big)
        {
            var steel = new Color(0.7f, 0.72f, 0.76f);
            var dark = new Color(0.1f, 0.08f, 0.08f);
            float w = 46f * s;
            float h = 40f * s;
            float bar = 9f * s;
            var shackle = new Rect(c.x - w / 2f, c.y - h - 4f * s, w, h + 8f * s);
            Gfx.Fill(new Rect(shackle.x - 2f * s, shackle.y - 2f * s, shackle.width + 4f * s, bar + 4f * s), dark);
            Gfx.Fill(new Rect(shackle.x - 2f * s, shackle.y - 2f * s, bar + 4f * s, shackle.height), dark);
            Gfx.Fill(new Rect(shackle.xMax - bar - 2f * s, shackle.y - 2f * s, bar + 4f * s, shackle.height), dark);
            Gfx.Fill(new Rect(shackle.x, shackle.y, shackle.width, bar), steel);
            Gfx.Fill(new Rect(shackle.x, shackle.y, bar, shackle.height - 2f * s), steel);
            Gfx.Fill(new Rect(shackle.xMax - bar, shackle.y, bar, shackle.height - 2f * s), steel);
            Gfx.Fill(new Rect(shackle.x + 2f * s, shackle.y + 2f * s, shackle.width - 4f * s, 2f * s), Color.white);
            var body = new Rect(c.x - 40f * s, c.y - 4f * s, 80f * s, 64f * s);
            Gfx.Fill(new Rect(body.x + 5f * s, body.y + 7f * s, body.width, body.height), new Color(0f, 0f, 0f, 0.5f));
            West.Plate(body, big, null, 1f);
            Gfx.Fill(new Rect(c.x - 6f * s, body.y + 18f * s, 12f * s, 12f * s), dark);
            Gfx.Fill(new Rect(c.x - 3f * s, body.y + 28f * s, 6f * s, 18f * s), dark);
        }

        /// <summary>
        /// Cubic ease-out from 0 to 1. For example, 0.5 maps to 0.875.
        /// </summary>
        static float Ease(float t) { return 1f - (1f - t) * (1f - t) * (1f - t); }

        /// <summary>
        /// Back ease-out with overshoot 1.70158. It gives 0 at t=0 and 1 at t=1, and peaks near
        /// 1.10 around t=0.58.
        /// </summary>
        static float BackOut(float t)
        {
            float u = t - 1f;
            return 1f + 2.70158f * u * u * u + 1.70158f * u * u;
        }

        /// <summary>
        /// Four parabolic arcs that each touch 1 at their ends. Between them the value rebounds
        /// down to 0.75, then 0.9375, then 0.984375, which gives the padlock its three bounces.
        /// </summary>
        static float BounceOut(float t)
        {
            if (t < 0.36363637f) return 7.5625f * t * t;
            if (t < 0.72727275f) { t -= 0.54545456f; return 7.5625f * t * t + 0.75f; }
            if (t < 0.90909094f) { t -= 0.8181818f; return 7.5625f * t * t + 0.9375f; }
            t -= 0.95454544f;
            return 7.5625f * t * t + 0.984375f;
        }
    }
}
