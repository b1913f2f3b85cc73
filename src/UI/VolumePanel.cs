/*
 * Draws a VOLUME heading and three stepper rows, MUSIC, SOUND and SHAKE, that move by tens between
 * 0 and 100. Music and sound write to the game's options and save at once when changed; sound also
 * sets the UI volume. Shake writes the plugin's screen-shake setting as an integer. `Draw` returns
 * the y below the panel, and `DrawPaused` wraps it in its own board.
 */
using UnityEngine;

namespace GungeonRounds.UI
{
    /// <summary>
    /// Three rows — MUSIC, SOUND, and SHAKE — each a minus button, the value,
    /// and a plus button, stepping by ten between 0 and 100.
    /// </summary>
    public static class VolumePanel
    {
        private const float Step = 10f;

        /// <summary>Returns the y below the panel. <paramref name="w"/> is the
        /// column it sits in.</summary>
        public static float Draw(float x, float y, float w, float s)
        {
            // Without game options, nothing is drawn and y comes back unchanged.
            if (!GameManager.HasInstance || GameManager.Options == null) return y;
            GameOptions opts = GameManager.Options;

            float px = West.Small;
            float bodyPx = Mathf.Max(1f, Mathf.Round(2f * s));
            West.Body(x + w / 2f, y, "VOLUME", bodyPx,
                      new Color(0.95f, 0.85f, 0.65f, 0.85f), TextAnchor.UpperCenter);
            y += West.BodyLineH(bodyPx) + 6f * s;

            float v = Row(x, y, w, s, "MUSIC", opts.MusicVolume);
            // `Row` returns the value unchanged unless a button was pressed, so this exact
            // comparison saves only on a click.
            if (v != opts.MusicVolume) { opts.MusicVolume = v; Save(); }
            y += 50f * s;

            v = Row(x, y, w, s, "SOUND", opts.SoundVolume);
            // UI volume is tied to the sound setting; there is no row of its own.
            if (v != opts.SoundVolume) { opts.SoundVolume = v; opts.UIVolume = v; Save(); }
            y += 50f * s;

            float sh = Row(x, y, w, s, "SHAKE", Plugin.ScreenShake.Value);
            // Compared after rounding, since the setting holds whole numbers.
            if (Mathf.RoundToInt(sh) != Plugin.ScreenShake.Value)
                Plugin.ScreenShake.Value = Mathf.RoundToInt(sh);
            y += 50f * s;
            return y;
        }

        /// <summary>
        /// Returns the value after this frame's click, or the input value if neither button was
        /// pressed.
        /// </summary>
        private static float Row(float x, float y, float w, float s, string label, float value)
        {
            float px = West.Small;
            float bodyPx = Mathf.Max(1f, Mathf.Round(2f * s));
            Color edge = new Color(0.42f, 0.3f, 0.24f);

            // - and + with the value between, lining up across all three rows.
            float btn = 52f * s, h = 42f * s, rowLeft = w * 0.38f;
            West.Body(x, y + h / 2f - West.BodyLineH(bodyPx) / 2f + bodyPx, label, bodyPx,
                      West.Cream, TextAnchor.UpperLeft);

            float bar = x + rowLeft;
            // Used for display and for enabling buttons only; the value returned is not clamped
            // here.
            int pct = Mathf.RoundToInt(Mathf.Clamp(value, 0f, 100f));
            if (West.Button(new Rect(bar, y, btn, h), "-", Mathf.Round(3f * s), edge, enabled: pct > 0))
            {
                // Steps then snaps to a multiple of ten, so an off-grid value lands on the grid:
                // 37 becomes 27, which rounds to 30.
                value = Mathf.Max(0f, Mathf.Round((value - Step) / Step) * Step);
                Sfx.UiMove();
            }
            // The value text is centred in the space between the two buttons.
            float valueX = bar + btn, barW = w - rowLeft - 2f * btn;

            West.Body(valueX + barW / 2f, y + h / 2f - West.BodyLineH(bodyPx) / 2f + bodyPx,
                      pct == 0 ? "OFF" : pct.ToString(), bodyPx, West.GoldHi, TextAnchor.UpperCenter);
            // The plus button sits against the column's right edge; 37 plus a step gives 47, which
            // rounds to 50.
            if (West.Button(new Rect(x + w - btn, y, btn, h), "+", Mathf.Round(3f * s), edge, enabled: pct < 100))
            {
                value = Mathf.Min(100f, Mathf.Round((value + Step) / Step) * Step);
                Sfx.UiMove();
            }
            return value;
        }

        private static void Save()
        {
            // A failed save is logged and not rethrown; the changed volume stays in memory.
            try { GameOptions.Save(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[volume] save: " + e.Message); }
        }

        /// <summary>Standalone board for use while a round is paused.</summary>
        public static void DrawPaused()
        {
            // The board is 360×240 scaled units at the top-left, and the panel sits inside it with
            // 24-unit side margins.
            float s = Gfx.Scale;
            Rect board = new Rect(24f * s, 24f * s, 360f * s, 240f * s);
            West.Board(board, West.Small, new Color(0.55f, 0.4f, 0.3f));
            Draw(board.x + 24f * s, board.y + 22f * s, board.width - 48f * s, s);
        }
    }
}
