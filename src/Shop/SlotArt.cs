using GungeonRounds.Fx;
using GungeonRounds.UI;
using UnityEngine;

namespace GungeonRounds.Shop
{
    // Everything that makes the slot machine LOOK like one: the cabinet's lights, the
    // ticker tape, the lever, the reel window's glass. All IMGUI drawing, no scene UI
    // (those fight every other screen for depth).
    public static class SlotArt
    {
        /// <summary>
        /// Built on first use by Coin() and Star(), then reused for the rest of the process.
        /// </summary>
        static Texture2D _coin, _star;

        // ---- real time: the machine keeps flashing while the world freezes ----
        private static float Now { get { return Time.realtimeSinceStartup; } }

        // The marquee: a rectangle of bulbs, chasing while it turns and strobing on a jackpot.
        public static void Cabinet(Rect r, string title, float s, bool spinning, bool jackpot, int seed)
        {
            float frame = West.Big;
            West.Board(r, frame, new Color(0.78f, 0.42f, 0.34f), 1f);
            Rect face = new Rect(r.x + 10 * s, r.y + 22 * s, r.width - 20 * s, r.height - 32 * s);
            Gfx.Fill(new Rect(face.x - frame, face.y - frame, face.width + 2 * frame, face.height + 2 * frame), West.BrassLo);
            Gfx.Fill(face, new Color(0.10f, 0.05f, 0.03f, 0.95f));

            // At least 10 bulbs, so n - 1 is never zero in the spacing below. For example, a width
            // of 440 at s = 1 gives 20 bulbs.
            int n = Mathf.Max(10, (int)(r.width / (22 * s)));
            for (int i = 0; i < n; i++)
            {
                // i / (n - 1) runs from 0 to 1, so the first and last bulbs sit exactly on the
                // 16*s insets and the rest are spaced evenly between them.
                float x = r.x + 16 * s + (r.width - 32 * s) * i / (n - 1);
                // On a jackpot, every bulb blinks together four times a second. While spinning,
                // every third bulb is lit and the pattern steps 18 times a second, which reads as
                // a chase. At rest, every fourth bulb is lit at 5 steps a second.
                bool on = jackpot ? Mathf.Repeat(Now * 8f, 1f) < 0.5f
                        : spinning ? ((int)(Now * 18f) + i) % 3 == 0
                        : ((int)(Now * 5f) + i) % 4 == 0;        // a slow walk at rest
                // Repeat(i * 0.37) gives each bulb its own fixed hue between red and yellow, so
                // the jackpot strobe isn't a single flat colour.
                Color bulb = on
                    ? (jackpot ? Color.Lerp(new Color(1f, 0.30f, 0.30f), new Color(1f, 0.95f, 0.40f), Mathf.Repeat(i * 0.37f, 1f))
                               : new Color(1f, 0.92f, 0.50f))
                    : new Color(0.42f, 0.26f, 0.10f);
                Bulb(new Vector2(x, r.y + 9 * s), 4.5f * s, bulb, on);
                Bulb(new Vector2(x, r.yMax - 9 * s), 4.5f * s, bulb, on);
            }

            // the sign itself, hanging off the top edge like a real one
            float w = Mathf.Min(r.width * 0.5f, 260f * s);
            // Starting 18*s above r makes the sign straddle the frame's top edge.
            Rect sign = new Rect(r.center.x - w / 2, r.y - 18 * s, w, 34 * s);
            West.Plate(sign, West.Small);
            float f = West.Fit(title, sign.width - 16 * s, West.Small + 1f);
            West.Ink(sign.center.x, sign.center.y - West.LineH(f) / 2, title, f, West.InkDark, TextAnchor.UpperCenter);
        }

        // ---- the ticker tape: a tout's spiel, scrolling forever ------------------
        public static void Ticker(Rect r, float s, string name, bool jackpot)
        {
            float f = West.Small;
            West.Strip(r, f, 1f, new Color(0.06f, 0.03f, 0.02f));
            // The string is rebuilt only when the name or the jackpot state changes, not every
            // frame. A null name leaves the word GUNSLINGER in place.
            if (_tickerText == null || _tickerName != name || _tickerJackpot != jackpot)
            {
                _tickerName = name; _tickerJackpot = jackpot;
                // one string, ended with a wall, so the repeat seam is a space, not a cut word
                _tickerText = (jackpot ? "*** JACKPOT *** JACKPOT *** JACKPOT ***"
                                       : string.Join("   +++   ", Lines).Replace("GUNSLINGER", (name ?? "GUNSLINGER").ToUpperInvariant())) + "   +++   ";
            }
            string band = _tickerText;
            Color ink = jackpot ? (Mathf.Repeat(Now * 6f, 1f) < 0.5f ? West.Red : West.Gold)
                                : new Color(1f, 0.6f, 0.2f);
            // One copy's width plus a 4*f gap. Copies tile at exactly this pitch, so the loop is
            // seamless.
            float wrap = West.Measure(band, f) + 4 * f;
            GUI.BeginGroup(new Rect(r.x + 3 * f, r.y, r.width - 6 * f, r.height));
            // it streams; on a jackpot the SAME text sits still and flashes instead
            float x0 = jackpot ? 0f : -Mathf.Repeat(Now * 90f * s, wrap);
            // The group clips whatever runs past its right edge.
            for (float x = x0; x < r.width; x += wrap)
                West.Text(x, (r.height - West.LineH(f)) / 2, band, f,
                          Color.Lerp(ink, Color.white, 0.55f), ink, Color.Lerp(ink, Color.black, 0.32f),
                          TextAnchor.UpperLeft, 1f, null, 0f, r.width);
            GUI.EndGroup();
        }

        // ---- the lever: a swing with one elastic overshoot, not a tween ----------
        // Returns true on the click. `fee` is the button: what it costs / that it's free.
        public static bool Lever(Rect r, float s, bool spinning, float spinAt, string fee, bool afford)
        {
            // the housing
            Rect housing = new Rect(r.center.x - r.width * 0.68f, r.yMax - 58 * s, r.width * 1.36f, 58 * s);
            West.Plate(housing, West.Small);

            // the arm: mounted at its own top, swinging out with momentum and one elastic overshoot
            float t = 0f, since = Now - spinAt;
            // For the first 0.15s the arm is pulled linearly (t goes 0 to 1). Over the next 0.45s
            // it returns while wobbling ±15%. At since = 0.6 it is back at rest, and outside that
            // window t stays 0.
            if (since >= 0f && since < 0.60f)
                t = since < 0.15f ? since / 0.15f : Mathf.Max(0f, 1f - (since - 0.15f) / 0.45f) * (1f + 0.15f * Mathf.Sin((since - 0.15f) * 30f));
            float y0 = r.y + 14 * s, y1 = housing.y + 8 * s;
            // The clamp keeps the ball between y0 and 24*s above the housing, even at the top of
            // the wobble.
            float ball = Mathf.Lerp(y0, y1 - 24 * s, Mathf.Clamp01(t));
            float cx = r.center.x;
            Gfx.Fill(new Rect(cx - 4 * s, ball, 8 * s, y1 - ball), new Color(0.80f, 0.82f, 0.86f));
            Gfx.Fill(new Rect(cx - 4 * s, ball, 3 * s, y1 - ball), new Color(1f, 1f, 1f, 0.6f));
            Bulb(new Vector2(cx, ball), 15 * s, afford ? new Color(0.95f, 0.15f, 0.15f) : new Color(0.45f, 0.40f, 0.40f), true);

            // the painted fee inside the housing (two lines when it's long, so it never overflows)
            string[] lines = (spinning ? "..." : fee).Split('\n');
            float f = West.Small;
            // Lines are stacked with a 3*f gap. Two lines take 2 * LineH(f) + 3*f.
            float total = lines.Length * West.LineH(f) + (lines.Length - 1) * 3 * f;
            float y = housing.center.y - total / 2;
            foreach (string ln in lines)
            {
                // Each line is shrunk to fit on its own, but the step below always uses LineH(f),
                // so the spacing stays even.
                float fs = West.Fit(ln, housing.width - 8 * f, f);
                West.Ink(housing.center.x, y, ln, fs, afford ? West.InkDark : new Color(0.45f, 0.20f, 0.12f), TextAnchor.UpperCenter);
                y += West.LineH(f) + 3 * f;
            }
            // hover: a gold line under the lever, the way a button glows in this skin
            if (r.Contains(Event.current.mousePosition) && !spinning)
                Gfx.Fill(new Rect(r.x, r.yMax + 2 * s, r.width, 2 * s), new Color(1f, 0.85f, 0.4f, 0.8f));
            // While spinning, GUI.Button is never called (short-circuit), so no click can
            // register.
            return !spinning && GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // ---- the reel window: shaded edges and the glass catching the light -----
        public static void Glass(Rect r, float s, bool settled)
        {
            // shade along the top and bottom of the window
            Gfx.Fill(new Rect(r.x, r.y, r.width, 16 * s), new Color(0, 0, 0, 0.45f));
            Gfx.Fill(new Rect(r.x, r.yMax - 16 * s, r.width, 16 * s), new Color(0, 0, 0, 0.45f));
            // the payline: two red ticks that vanish when it settles
            if (!settled)
            {
                Gfx.Fill(new Rect(r.x - 6 * s, r.center.y - 1.5f * s, 6 * s, 3 * s), new Color(1f, 0.2f, 0.2f));
                Gfx.Fill(new Rect(r.xMax, r.center.y - 1.5f * s, 6 * s, 3 * s), new Color(1f, 0.2f, 0.2f));
            }
            // the glare a real pane has: a white band moving along a slanted axis
            Matrix4x4 old = GUI.matrix;
            // The rotation applies to every GUI draw that follows, until the matrix is restored
            // below.
            GUIUtility.RotateAroundPivot(-20f, r.center);
            // u runs from -0.3 to 1.3, so the glare enters and leaves off the pane. One pass takes
            // 1.6 / 0.35, about 4.6s.
            float u = Mathf.Repeat(Now * 0.35f, 1.6f) - 0.3f;
            Gfx.Fill(new Rect(r.x + r.width * u, r.y - r.height * 0.2f, 14 * s, r.height * 1.4f), new Color(1f, 1f, 1f, 0.07f));
            GUI.matrix = old;
        }

        // The bounce a card does when it's bought: a damped drop, alive for ~0.35s.
        public static float Bounce(float sinceSettle, float s)
        {
            if (sinceSettle < 0f || sinceSettle > 0.35f) return 0f;
            float u = sinceSettle / 0.35f;
            // The offset is negative because GUI y points down, so this lifts the card. Abs(sin)
            // over 2.5 half-turns gives the hops, damped by (1 - u) from a 16*s peak.
            return -Mathf.Abs(Mathf.Sin(u * Mathf.PI * 2.5f)) * (1f - u) * 16f * s;
        }

        // ---- the jackpot treatment, all of it, for one frame-stack ---------------
        public static void Jackpot(Rect r, float age, Color c, float s)
        {
            if (age < 0f || age > 2.2f) return;
            // heat ramps from 0 to 1 over the first 0.15s and back to 0 over the last 0.5s (1.7s
            // to 2.2s).
            float heat = Mathf.Clamp01(age / 0.15f) * Mathf.Clamp01((2.2f - age) / 0.5f);
            Color old = GUI.color;
            Matrix4x4 m = GUI.matrix;
            GUI.color = new Color(c.r, c.g, c.b, 0.6f * heat);
            float big = Mathf.Max(r.width, r.height) * 1.6f;
            // The rays turn at 60 degrees a second.
            GUIUtility.RotateAroundPivot(age * 60f, r.center);
            GUI.DrawTexture(new Rect(r.center.x - big / 2, r.center.y - big / 2, big, big), PixelArt.Rays());
            GUI.matrix = m;
            GUI.color = new Color(1f, 1f, 1f, heat);
            // the coin shower: real coins, gravity, and they DRAIN (no infinite pile)
            for (int i = 0; i < 14; i++)
            {
                float seed = i * 12.9898f;
                // Coins leave in 7 waves 0.08s apart. Coins i and i + 7 share a start time but get
                // different positions from their seeds.
                float born = age - (i % 7) * 0.08f;
                if (born < 0f) continue;
                // The fractional part of a scaled sine gives each coin a fixed pseudo-random x.
                float x0 = r.x + Mathf.Repeat(Mathf.Sin(seed) * 43758.547f, 1f) * r.width;
                float drift = (Mathf.Repeat(seed * 7.1f, 1f) - 0.5f) * 140f * s;
                // This is a parabola: launch speed 220*s upward, gravity 1040*s px/s². The apex
                // comes at about 0.21s.
                float y = r.y + 10 * s - 220f * s * born + 520f * s * born * born;
                float sz = 16 * s;
                // Scaling the height by |cos| makes the coin look like it spins. The +2 keeps it
                // at least 2px tall.
                Rect cr = new Rect(x0 + drift * born - sz / 2, y - sz / 2, sz, sz * Mathf.Abs(Mathf.Cos(born * 9f + i)) + 2);
                if (cr.y > r.yMax + 40 * s) continue;               // fallen in: gone
                GUI.DrawTexture(cr, Coin());
            }
            // the little 4-point glints wandering over and off the slots
            for (int i = 0; i < 6; i++)
            {
                float u = Mathf.Repeat(age * 2.5f + i * 0.17f, 1f);
                Vector2 at = new Vector2(r.x + Mathf.Repeat(i * 0.618f, 1f) * r.width,
                                         r.y + Mathf.Repeat(i * 0.382f + 0.2f, 1f) * r.height);
                // Each glint grows and shrinks once per 0.4s cycle.
                float sz = 18 * s * Mathf.Sin(u * Mathf.PI);
                GUI.DrawTexture(new Rect(at.x - sz / 2, at.y - sz / 2, sz, sz), Star());
            }
            GUI.color = old;
            // and the word, big, up over the marquee, strobing
            float shake = age < 0.2f ? (1.5f - age * 2.5f) : 1f + 0.06f * Mathf.Sin(age * 12f);
            float fs = Mathf.Round(West.Big * shake);
            West.Text(r.center.x, r.y - 14 * s - West.LineH(fs), "JACKPOT!", fs,
                      Mathf.Repeat(age * 6f, 1f) < 0.5f ? West.Gold : West.Red, TextAnchor.UpperCenter, heat);
        }

        // A bulb: a round glow sprite, hot core, dead white pinprick when lit
        static void Bulb(Vector2 c, float rad, Color col, bool glow)
        {
            Sprite dot = PixelArt.Dot(16, 0.8f);
            Color old = GUI.color;
            if (glow)
            {
                // Multiplying by old.a lets a fade set by the caller dim the whole bulb.
                GUI.color = new Color(col.r, col.g, col.b, 0.35f * old.a);
                DrawSprite(new Rect(c.x - rad * 2, c.y - rad * 2, rad * 4, rad * 4), dot);
            }
            GUI.color = new Color(col.r, col.g, col.b, old.a);
            // Three layers: a 35% halo four radii wide, the body, then a white pinprick offset up
            // and to the left.
            DrawSprite(new Rect(c.x - rad, c.y - rad, rad * 2, rad * 2), dot);
            GUI.color = new Color(1f, 1f, 1f, 0.7f * old.a);
            DrawSprite(new Rect(c.x - rad * 0.55f, c.y - rad * 0.6f, rad * 0.6f, rad * 0.6f), dot);
            GUI.color = old;
        }

        // Sprites are drawn through the fighters' face drawer
        static void DrawSprite(Rect r, Sprite sp) => Fighters.Faces.DrawSprite(r, sp);

        static Texture2D Coin() => _coin != null ? _coin : (_coin = PixelArt.Tex("slot_coin", new[]
        {
            "..OOOO..",
            ".OYYYYO.",
            "OYWYYYYO",
            "OYWY$YYO",
            "OYYY$YYO",
            "OYYYYYYO",
            ".OYYYYO.",
            "..OOOO..",
        }, PixelArt.Pal('O', "#b06a10", 'Y', "#ffd23a", 'W', "#fff6c0", '$', "#c07a10")));
        static Texture2D Star() => _star != null ? _star : (_star = PixelArt.Tex("slot_star", new[]
        {
            "...W...",
            "...W...",
            "..WWW..",
            "WWWWWWW",
            "..WWW..",
            "...W...",
            "...W...",
        }, PixelArt.Pal('W', "#fffbe0")));

        // the ticker's spiel, read like a tout's
        static readonly string[] Lines =
        {
            "SPIN TO WIN",
            "EVERY PART FITS EVERY GUN",
            "THE HOUSE ALWAYS... LOSES?",
            "FEELING LUCKY, GUNSLINGER?",
            "NO REFUNDS - NO REGRETS",
            "BUILD THE GUN THEY'LL FEAR",
            "BEES? BEES.",
            "ONE MORE SPIN...",
        };

        static string _tickerText, _tickerName;
        static bool _tickerJackpot;
    }
}
