/*
 * Stages the cinematic "high noon" scene that plays over the final duel's countdown: wanted
 * posters for each fighter, a tumbleweed, drifting dust, ringing bells and a numbered countdown,
 * then a "DRAW!" flash. Begin resets the shared static state and takes over the music. Tick is
 * called per frame to ring bells and spawn dust, while OnGUI draws the overlay; both read the same
 * elapsed time since the last room began. Draw marks the moment the countdown ends and switches to
 * duel music, and End tears the scene down and restores the music. Every texture is generated
 * procedurally once and cached in static fields.
 */
using Dungeonator;
using GungeonRounds.Arena;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.UI;
using UnityEngine;

namespace GungeonRounds.Match
{
    /// <summary>
    /// Noon: the last dawn. A spaghetti-western scene before the final duel. Posters roll in,
    /// an outlaw who had a bounty is stamped DEAD OR ALIVE. Sun, dust, a bell with every
    /// poster and every second of the countdown, then DRAW! and the music breaks loose.
    /// </summary>
    public static class Showdown
    {
        /// <summary>
        /// True between Begin and End; Tick, Draw and Showing all do nothing while it is false.
        /// </summary>
        private static bool _on;
        private static bool _drawn;
        /// <summary>
        /// Real-time stamp of the draw. The -99 sentinel makes "now minus _drawAt" large, so the
        /// post-draw display window in Showing stays closed until Draw sets it.
        /// </summary>
        private static float _drawAt = -99f;
        /// <summary>
        /// Set once the music has been taken over, whether by Begin or by SwitchMusic, so that End
        /// knows to call Match.Music.Restore exactly once.
        /// </summary>
        private static bool _music;
        /// <summary>
        /// How many posters have had their bell rung so far. Tick advances it so each poster rings
        /// once even when several reveal times pass within one frame.
        /// </summary>
        private static int _postersRung;
        /// <summary>
        /// Scaled-time (Time.time) threshold for the next dust particle. Begin does not reset it.
        /// </summary>
        private static float _nextDust;

        /// <summary>
        /// Seconds since the current room began on the match clock. Every timing in the countdown
        /// phase is measured against this.
        /// </summary>
        private static float T { get { return MatchState.Clock - MatchState.LastRoomAt; } }
        /// <summary>
        /// Always resolves to 10 seconds, the full length of the scene's window.
        /// </summary>
        private static float Len { get { return Mathf.Max(3f, 10f); } }
        /// <summary>The countdown it leads into.</summary>
        private static int CountS { get { return Mathf.Clamp(Mathf.RoundToInt(5f), 1, Mathf.FloorToInt(Len) - 2); } }

        /// <summary>
        /// The overlay shows while the duel countdown runs, and for 1.4 real seconds after Draw.
        /// That window is long enough for DrawDraw's text, which is gone by 1.2 seconds.
        /// </summary>
        public static bool Showing
        {
            get { return _on && (MatchState.DuelCountdown || Time.realtimeSinceStartup - _drawAt < 1.4f); }
        }

        public static void Begin()
        {
            _on = true;
            _drawn = false;
            _drawAt = -99f;
            // Clearing these makes the poster bells and countdown bells ring again from the start
            // for a new scene.
            _lastBell = -1;
            _postersRung = 0;
            try
            {
                // Only marks the music as taken over if stopping it did not throw. A failure is
                // swallowed so the scene still starts.
                if (GameManager.HasInstance) { Sfx.MusicStop(GameManager.Instance.gameObject); }
                _music = true;
            }
            catch
            {
            }
            Sfx.ShowdownWhistle();
            Sfx.ShowdownMusic();
            Plugin.Log.LogInfo("[showdown] high noon");
        }

        /// <summary>The countdown ran out - the seal breaks.</summary>
        public static void Draw()
        {
            // Guards against a draw outside the scene or a second draw, so the shot, music switch
            // and dust burst happen once per scene.
            if (!_on || _drawn) { return; }
            _drawn = true;
            // Uses real time, not the match clock, so the post-draw animation and Showing's 1.4 s
            // window run on wall time.
            _drawAt = Time.realtimeSinceStartup;
            // the draw shot, boss theme over it
            Sfx.StopStage();
            Sfx.DrawShot();
            SwitchMusic("Play_MUS_Boss_Theme_Gull", delegate { Sfx.DuelMusic(); });
            // A tan dust puff just below each fighter that can still fight.
            foreach (Fighter f in MatchState.Fighters)
            {
                if (!f.CanFight) { continue; }
                Particles.Burst(f.Center + new Vector2(0f, -0.4f), new Color(0.85f, 0.72f, 0.5f),
                    10, 3f, 0.6f, 0.14f, Particles.Shape.Dot, Vector2.zero, 360f, 0f, 2f, true, -1.5f);
            }
        }

        public static void End()
        {
            // Stage sound is only stopped if the scene was actually running. The music restore is
            // tied to _music, so End is harmless when called twice.
            bool was = _on;
            _on = false;
            if (was) { Sfx.StopStage(); }
            if (_music)
            {
                _music = false;
                Match.Music.Restore();
            }
        }

        /// <summary>
        /// Switches to the named boss-music event through the dungeon music controller when one
        /// exists. Otherwise it stops music and runs the fallback. Either success path sets _music
        /// so End restores the music. On an exception only a warning is logged, and _music keeps
        /// its previous value.
        /// </summary>
        private static void SwitchMusic(string evt, System.Action fallback)
        {
            try
            {
                var mc = GameManager.HasInstance ? GameManager.Instance.DungeonMusicController : null;
                if (mc != null)
                {
                    mc.SwitchToBossMusic(evt, GameManager.Instance.gameObject);
                    _music = true;
                }
                else
                {
                    Sfx.MusicStop();
                    fallback();
                    _music = true;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[showdown] music " + evt + ": " + e.Message);
            }
        }

        public static void Tick()
        {
            // Only does work during the countdown, so no bells or dust are produced after Draw or
            // outside the scene.
            if (!_on || !MatchState.DuelCountdown) { return; }
            float t = T;
            int n = MatchState.Fighters.Count;
            // posters roll in one by one, bells under them
            while (_postersRung < n && t >= PosterAt(_postersRung, n))
            {
                _postersRung++;
                Sfx.ShowdownBell();
            }
            // one bell a second through the countdown
            int s = Mathf.CeilToInt(Len - t);
            // The range test limits bells to the last CountS seconds (s = 5 down to 1). The
            // _lastBell comparison rings each second only once, however many frames fall inside
            // it.
            if (s <= CountS && s >= 1 && s != _lastBell)
            {
                _lastBell = s;
                Sfx.ShowdownBell();
                Sfx.DuelWarningTick();
            }
            // the sun-bleached dust in the crumble site
            if (Time.time >= _nextDust)
            {
                _nextDust = Time.time + 0.06f;
                var c = Crumble.FinalCenter;
                // Particles start one unit left of the final crumble circle at a random height
                // within its radius, and are pushed right at 3–6 units per second. The radius is
                // floored at 4 so a tiny or zero circle still gets a spread.
                float r = Mathf.Max(4f, Crumble.FinalRadius);
                Particles.One(c + new Vector2(-r - 1f, Random.Range(-r, r)),
                    new Vector2(Random.Range(3f, 6f), Random.Range(-0.3f, 0.3f)),
                    new Color(0.82f, 0.68f, 0.45f, 0.7f), 2.2f, Random.Range(0.06f, 0.14f),
                    Particles.Shape.Dot, 0f, 0f, -1.5f);
            }
        }

        /// <summary>Poster rev times across the window (even spread under the countdown).</summary>
        private static float PosterAt(int i, int n)
        {
            // The first poster appears at 18% of Len (1.8 s). Later ones are spaced by 3/n
            // seconds, capped at 0.45 s. For n = 8 the spacing is 0.375, so the last poster
            // appears at 4.425 s, before the countdown starts at 5 s. Max(1, n) avoids dividing by
            // zero when there are no fighters.
            return Len * 0.18f + i * Mathf.Min(0.45f, Len * 0.3f / Mathf.Max(1, n));
        }

        /// <summary>
        /// s is the UI scale factor applied to every pixel size in the scene.
        /// </summary>
        public static void OnGUI(float s)
        {
            if (!Showing) { return; }
            float now = Time.realtimeSinceStartup;
            // after the draw the scene runs on real time
            float t = _drawn ? Len + (now - _drawAt) : T;
            float W = Screen.width, H = Screen.height;
            // cinematic letterbox, heat-coloured wash, vignette
            float sho = Mathf.Clamp01(t / 0.6f);
            float drawAge = _drawn ? Mathf.Clamp01((now - _drawAt) / 0.7f) : 0f;
            float boxK = sho * (1f - drawAge);
            Gfx.Fill(new Rect(0, 0, W, H), new Color(0.6f, 0.38f, 0.14f, 0.24f * boxK));
            var oldCol = GUI.color;
            GUI.color = new Color(0.2f, 0.1f, 0.03f, 0.85f * boxK);
            GUI.DrawTexture(new Rect(0, 0, W, H), PixelArt.Vignette());
            GUI.color = oldCol;
            // Each black bar is 11% of screen height at full strength and shrinks with boxK.
            float bar = H * 0.11f * boxK;
            Gfx.Fill(new Rect(0, 0, W, bar), Color.black);
            Gfx.Fill(new Rect(0, H - bar, W, bar), Color.black);
            if (!_drawn)
            {
                DrawTitle(s, t, W, H);
                DrawPosters(s, t, W, H);
                DrawTumbleweed(s, t, W, H, bar);
                DrawCount(s, t, W, H);
            }
            else
            {
                DrawDraw(s, now - _drawAt, W, H);
            }
        }

        // ---------------- scene ---------------------------------------------------

        private static void DrawTitle(float s, float t, float W, float H)
        {
            // PosterAt(0, 1) is 1.8, so the title rises from 36% to 17% of screen height and
            // shrinks to 60% scale between T = 1.4 and 2.0, just as the first poster drops in.
            float fadeIn = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - PosterAt(0, 1) + 0.4f) / 0.6f));
            float y = Mathf.Lerp(H * 0.36f, H * 0.17f, fadeIn);
            float u = Mathf.Lerp(1f, 0.6f, fadeIn);
            // Title opacity ramps from T = 0.25 to 0.75. Before that nothing is drawn.
            float a = Mathf.Clamp01((t - 0.25f) / 0.5f);
            if (a <= 0f) { return; }

            // a slow gold ray burst behind the title, heat-gradient sunburst
            var oldCol = GUI.color;
            var oldM = GUI.matrix;
            GUI.color = new Color(1f, 0.82f, 0.45f, 0.35f * a * (1f - fadeIn * 0.6f));
            float rs = 520f * s * u;
            // Rotates the ray burst 12 degrees per second around the title centre. The saved
            // matrix and colour are restored right after, so the rotation does not leak into later
            // drawing.
            GUIUtility.RotateAroundPivot(t * 12f, new Vector2(W / 2f, y));
            GUI.DrawTexture(new Rect(W / 2f - rs / 2f, y - rs / 2f, rs, rs), PixelArt.Rays());
            GUI.matrix = oldM;
            GUI.color = oldCol;

            // Between T = 0.25 and 0.75 the multiplier falls from 1.4 to 1, so the title lands
            // slightly oversized and settles. West.Big is the floor size.
            float titleSize = Mathf.Max(West.Big, Mathf.Round(West.Big * 4f * u
                * (t < 0.75f ? 1.4f - 0.4f * Mathf.Clamp01((t - 0.25f) / 0.5f) : 1f)));
            West.Text(W / 2f, y - West.LineH(titleSize) / 2f, "HIGH NOON", titleSize,
                West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperCenter, a);

            int n = 0;
            // Counts only fighters not yet eliminated, whereas DrawPosters shows a poster for
            // every fighter in the list.
            foreach (Fighter f in MatchState.Fighters) { if (!f.Eliminated) { n++; } }
            West.PaperLine(W / 2f, y + West.LineH(titleSize) / 2f + 4f * West.Big,
                "THE FINAL DUEL - " + n + " GUNSLINGERS, ONE WALKS AWAY", a);
        }

        private static void DrawPosters(float s, float t, float W, float H)
        {
            var fs = MatchState.Fighters;
            int n = fs.Count;
            // Nothing is drawn without fighters, or before the first reveal time minus a 0.05 s
            // lead.
            if (n == 0 || t < PosterAt(0, n) - 0.05f) { return; }
            // Up to 4 posters sit in one row. More use two rows with ceil(n/2) columns: n = 5
            // gives 3 columns, and the shorter second row of 2 is centred on its own by rowN
            // below.
            int cols = n <= 4 ? n : Mathf.CeilToInt(n / 2f);
            int rows = n <= 4 ? 1 : 2;
            // Posters are at most 180 scaled pixels wide, and narrower if the columns plus gaps
            // would exceed 86% of screen width.
            float w = Mathf.Min(180f * s, W * 0.86f / cols - 14f * s);
            float h = w * 1.36f; // on the 60x82 WANTED-paper proportions
            float gap = 14f * s;
            float y = rows == 1 ? H * 0.32f : H * 0.25f;
            // Posters stay fully opaque until T = 4.1, then fade to 12% by T = 4.6, leaving the
            // screen clear for the countdown that begins at T = 5.
            float alpha = Mathf.Clamp01((Showdown.Len - Showdown.CountS - 0.4f - t) / 0.5f) * 0.88f + 0.12f;

            for (int i = 0; i < n; i++)
            {
                float rev = PosterAt(i, n);
                if (t < rev) { continue; }
                Fighter f = fs[i];
                int row = i / cols, col = i % cols;
                int rowN = row == rows - 1 ? n - cols * (rows - 1) : cols;
                float rowW = rowN * w + (rowN - 1) * gap;
                float x = W / 2f - rowW / 2f + col * (w + gap);
                float ry = y + row * (h + gap);
                // revs in from the top, one little sway
                float age = t - rev;
                // During the first 0.18 s a poster drops from 60 scaled pixels above its slot. It
                // then makes one half-sine bob of up to 6 pixels over the next 0.25 s.
                float dy = age < 0.18f ? (1f - age / 0.18f) * -60f * s
                    : Mathf.Sin(Mathf.Clamp01((age - 0.18f) / 0.25f) * Mathf.PI) * -6f * s;
                // A small fixed tilt derived from the slot, from -3.6 to 3.6 degrees, keeps each
                // fighter's poster angle the same every frame. For example, slot 1 gives (37 % 9 -
                // 4) * 0.9 = -2.7 degrees.
                float tilt = ((f.Slot * 37) % 9 - 4) * 0.9f;
                Rect r = new Rect(x, ry + dy, w, h);
                DrawPoster(s, r, f, tilt, f.HadBounty, alpha);
            }
        }

        /// <summary>
        /// Draws one wanted poster inside the rect r, rotated by tilt about its centre. It shows
        /// the fighter's portrait, name, money and record, adds a DEAD OR ALIVE stamp when leader
        /// is set, and pins a CLAIMED BY note when another fighter's slot is recorded as the bounty
        /// claimer. The GUI matrix and colour are saved on entry and restored at the end.
        /// </summary>
        private static void DrawPoster(float s, Rect r, Fighter f, float tilt, bool leader, float alpha)
        {
            var oldM = GUI.matrix;
            var oldCol = GUI.color;
            GUIUtility.RotateAroundPivot(tilt, r.center);
            GUI.color = new Color(1f, 1f, 1f, alpha);
            Gfx.Fill(new Rect(r.x + 6f * s, r.y + 8f * s, r.width, r.height), new Color(0f, 0f, 0f, 0.45f)); // cast shadow
            GUI.DrawTexture(r, Parchment());
            float inner = r.width * 0.08f;
            Color ink = new Color(0.27f, 0.15f, 0.07f, alpha);
            float wh = West.Fit("WANTED", r.width * 0.78f, 8f, 2f);
            West.Ink(r.center.x, r.y + inner * 0.6f + r.height * 0.14f / 2f - West.LineH(wh) / 2f, "WANTED", wh, ink);

            // the gunslinger's own look inside the frame
            float pw = r.width * 0.56f;
            // The portrait box is a square 56% of the poster width, placed 19% down the poster.
            Rect pr = new Rect(r.center.x - pw / 2f, r.y + r.height * 0.19f, pw, pw);
            Gfx.Fill(new Rect(pr.x - 3f * s, pr.y - 3f * s, pr.width + 6f * s, pr.height + 6f * s), ink);
            Gfx.Fill(pr, new Color(0.93f, 0.84f, 0.64f, alpha));
            float face = pw * 0.66f;
            // The face covers 66% of the portrait box and sits near its bottom edge.
            Faces.DrawPortrait(new Rect(pr.center.x - face / 2f, pr.yMax - face - pw * 0.05f, face, face),
                f.Color, f.Face, f.Look);

            float ny = pr.yMax + 6f * s;
            float nh = West.Fit(f.Name, r.width * 0.86f, 4f, 2f);
            // The name is drawn in the fighter's own colour darkened to 55%, so it stays readable
            // on the cream paper.
            West.Ink(r.center.x, ny + 2f * s, f.Name, nh,
                new Color(f.Color.r * 0.55f, f.Color.g * 0.55f, f.Color.b * 0.55f, alpha));
            ny += West.LineH(nh) + 7f * s;

            string money = "$" + f.Money + " REWARD";
            float mh = West.Fit(money, r.width * 0.8f, 3f, 2f);
            West.Ink(r.center.x, ny, money, mh, ink);
            ny += West.LineH(mh) + 6f * s;

            // Uses a singular or plural label for both wins and relics. The relic part is omitted
            // entirely when there are none.
            string record = f.RoundWins == 1 ? "1 ROUND WON" : f.RoundWins + " ROUNDS WON";
            if (f.Relics.Count > 0) { record += " - " + f.Relics.Count + (f.Relics.Count == 1 ? " RELIC" : " RELICS"); }
            float rh = West.Fit(record, r.width * 0.86f, 2f, 1f);
            West.Ink(r.center.x, ny, record, rh, ink);

            if (f.IsLocalHuman)
            {
                West.Text(r.center.x, r.yMax + 4f * s, "YOU", West.Small, West.GoldHi, West.Gold,
                    West.GoldLo, TextAnchor.UpperCenter, alpha);
            }
            // A negative BountyClaimedBy means unclaimed. If BySlot returns null for a slot, the
            // poster is treated as unclaimed too.
            Fighter claimer = f.BountyClaimedBy >= 0 ? MatchState.BySlot(f.BountyClaimedBy) : null;
            if (leader)
            {
                // DEAD OR ALIVE: heavy rust, tilted, over the sitting one
                var oldM2 = GUI.matrix;
                // Rotating again here compounds with the poster's tilt. Restoring oldM2 afterwards
                // returns to the tilted poster frame, not the unrotated screen.
                GUIUtility.RotateAroundPivot(-18f, new Vector2(r.center.x, r.y + r.height * 0.5f));
                // A claimed bounty makes the stamp and its text fainter (0.55 and 0.65 of the
                // opacity), so the claim note reads on top.
                GUI.color = new Color(1f, 1f, 1f, (claimer != null ? 0.55f : 0.85f) * alpha);
                Rect st = new Rect(r.x + r.width * 0.05f, r.y + r.height * 0.42f,
                    r.width * 0.9f, r.height * 0.13f);
                GUI.DrawTexture(st, Stamp());
                float dh = West.Fit("DEAD OR ALIVE", st.width * 0.86f, 3f, 1f);
                West.Ink(st.center.x, st.center.y - West.LineH(dh) / 2f, "DEAD OR ALIVE", dh,
                    new Color(0.75f, 0.08f, 0.05f, alpha * (claimer != null ? 0.65f : 1f)));
                GUI.matrix = oldM2;
            }
            if (claimer != null)
            {
                // the hat that took it is reticled on the poster, and its name is
                // stamped on it - the bounty is WON, and the poster says by whom
                GUI.color = new Color(1f, 1f, 1f, alpha);
                // The crosshair is 12% wider than the portrait box and is centred on it.
                float rs = pw * 1.12f;
                GUI.DrawTexture(new Rect(pr.center.x - rs / 2f, pr.center.y - rs / 2f, rs, rs), Crosshair());
                var oldM2 = GUI.matrix;
                // The note hangs off the poster's lower right corner, tilted 7 degrees. It is
                // drawn as a shadow, a dark border, a cream face and a tack at its top centre.
                Rect pr2 = new Rect(r.xMax - r.width * 0.62f, r.yMax - r.height * 0.27f,
                    r.width * 0.7f, r.height * 0.22f);
                GUIUtility.RotateAroundPivot(7f, pr2.center);
                Gfx.Fill(new Rect(pr2.x + 3f * s, pr2.y + 4f * s, pr2.width, pr2.height),
                    new Color(0f, 0f, 0f, 0.35f * alpha));
                Gfx.Fill(pr2, new Color(0.3f, 0.18f, 0.08f, alpha));
                Gfx.Fill(new Rect(pr2.x + 2f * s, pr2.y + 2f * s, pr2.width - 4f * s, pr2.height - 4f * s),
                    new Color(0.96f, 0.9f, 0.74f, alpha));
                float oh = West.Fit("CLAIMED BY", pr2.width * 0.8f, 2f, 1f);
                West.Ink(pr2.center.x, pr2.y + pr2.height * 0.16f, "CLAIMED BY", oh,
                    new Color(0.45f, 0.1f, 0.05f, alpha));
                float nhh = West.Fit(claimer.Name, pr2.width * 0.86f, 3f, 1f);
                West.Ink(pr2.center.x, pr2.y + pr2.height * 0.16f + West.LineH(oh) + 3f * s, claimer.Name, nhh,
                    new Color(claimer.Color.r * 0.55f, claimer.Color.g * 0.55f, claimer.Color.b * 0.55f, alpha));
                Gfx.Fill(new Rect(pr2.center.x - 3f * s, pr2.y - 2f * s, 6f * s, 6f * s),
                    new Color(0.25f, 0.12f, 0.05f, alpha)); // the tack's shadow
                Gfx.Fill(new Rect(pr2.center.x - 2f * s, pr2.y - 1f * s, 4f * s, 4f * s),
                    new Color(0.85f, 0.65f, 0.25f, alpha));
                GUI.matrix = oldM2;
            }
            // Restores the state saved on entry, undoing the tilt and the alpha tint for whatever
            // is drawn next.
            GUI.matrix = oldM;
            GUI.color = oldCol;
        }

        private static void DrawTumbleweed(float s, float t, float W, float H, float bar)
        {
            // across the street once, over 60% of the window
            float p = (t - 0.8f) / Mathf.Max(1f, Showdown.Len * 0.6f);
            if (p < 0f || p > 1f) { return; }
            float d = 70f * s;
            float x = Mathf.Lerp(-d, W + d, p);
            // The absolute sine gives 7 hops of up to 34 scaled pixels, resting just above the
            // bottom letterbox bar.
            float y = H - bar - d - 6f * s - Mathf.Abs(Mathf.Sin(p * Mathf.PI * 7f)) * 34f * s;
            var oldM = GUI.matrix;
            // 1440 degrees over the crossing makes four full spins.
            GUIUtility.RotateAroundPivot(p * 1440f, new Vector2(x + d / 2f, y + d / 2f));
            GUI.DrawTexture(new Rect(x, y, d, d), Weed());
            GUI.matrix = oldM;
        }

        private static void DrawCount(float s, float t, float W, float H)
        {
            float left = Showdown.Len - t;
            // Shown only while 0 < Len - T <= CountS, so the number runs from 5 down to 1.
            if (left > Showdown.CountS || left <= 0f) { return; }
            int n = Mathf.CeilToInt(left);
            // Punch is above 1 only in the first quarter of each second, decaying from 1.5 to 1.
            // For example, left = 4.9 has fraction 0.9, giving (0.15/0.25) = 0.6 and a punch of
            // 1.3.
            float punch = 1f + 0.5f * Mathf.Clamp01((left - Mathf.Floor(left) - 0.75f) / 0.25f);
            float starPx = West.Small;
            float numSize = West.Big;
            // Uses the full bar height rather than the faded one, since the letterbox is already
            // at full strength once the countdown starts.
            float bar = H * 0.11f;
            Vector2 pos = new Vector2(W / 2f, H - bar - 34f * s);
            // a sheriff's star behind the number, punched at the start of each second
            Rect star = West.Star(pos, starPx, 1f, (punch - 1f) * 40f);
            float size = numSize;
            // The last two numbers turn red and the caption changes to STEADY.
            Color fill = n <= 2 ? new Color(0.55f, 0.08f, 0.04f) : new Color(0.27f, 0.13f, 0.05f);
            West.Text(W / 2f, pos.y - West.LineH(size) / 2f, n.ToString(), size,
                Color.Lerp(fill, Color.white, 0.25f), fill, Color.Lerp(fill, Color.black, 0.3f),
                TextAnchor.UpperCenter, 1f, new Color(1f, 0.93f, 0.62f));
            West.PaperLine(W / 2f, star.y - 17f * West.Small,
                n > 2 ? "HANDS OFF YOUR HOLSTERS..." : "STEADY...", 1f);
        }

        private static void DrawDraw(float s, float age, float W, float H)
        {
            // A cream flash starts at 85% opacity and fades out over 0.35 s.
            Gfx.Fill(new Rect(0, 0, W, H), new Color(1f, 0.98f, 0.9f, Mathf.Clamp01(1f - age / 0.35f) * 0.85f));
            if (age > 1.2f) { return; }
            float bs = West.Big;
            // DRAW! starts up to 4 × West.Big larger and snaps down to 6 × Big within 0.15 s. It
            // fades between ages 0.8 and 1.2, after which only the (already faded) flash call
            // remains.
            float ds = bs * 6f
                + (age < 0.15f ? Mathf.Round((1f - age / 0.15f) * bs * 4f) : 0f);
            West.Text(W / 2f, H * 0.36f - West.LineH(ds) / 2f, "DRAW!", ds,
                West.RedHi, West.Red, West.RedLo, TextAnchor.UpperCenter, Mathf.Clamp01((1.2f - age) / 0.4f));
        }

        /// <summary>
        /// Lazily built textures, created on first use and then reused for the rest of the session.
        /// </summary>
        private static Texture2D _parchment, _stamp, _crosshair, _weed;

        /// <summary>Wanted-poster stock: cream paper, dog-eared, heat-coloured foxing.</summary>
        internal static Texture2D Parchment()
        {
            if (_parchment != null) { return _parchment; }
            var t = PixelArt.NewTex(60, 82);
            // The fixed seed produces the same paper texture every time it is built.
            System.Random r = new System.Random(77);
            Color lt = new Color(0.9f, 0.79f, 0.57f);
            Color dk = new Color(0.62f, 0.45f, 0.26f);
            Color rim = new Color(0.45f, 0.3f, 0.15f);
            for (int y = 0; y < 82; y++)
            {
                for (int x = 0; x < 60; x++)
                {
                    // Distance in pixels to the nearest border. Pixels within 3 of the border
                    // darken, by up to 80%.
                    int edge = Mathf.Min(Mathf.Min(x, 59 - x), Mathf.Min(y, 81 - y));
                    // Skips about one border pixel in four, leaving them as PixelArt.NewTex left
                    // them, which gives a ragged edge.
                    if (edge == 0 && r.Next(4) == 0) { continue; }
                    float foxing = (float)r.NextDouble();
                    Color c = Color.Lerp(lt, dk, Mathf.Clamp01((3 - edge) / 3f) * 0.8f + foxing * 0.12f);
                    if (edge == 0) { c = rim; }
                    // The spot pass runs after the rim is set, so rim pixels can be darkened too.
                    if (r.Next(60) == 0) { c = Color.Lerp(c, dk, 0.5f); } // coffee ring
                    t.SetPixel(x, y, c);
                }
            }
            // the tack holes at the top corners
            Vector2[] corners = { new Vector2(4, 77), new Vector2(55, 77) };
            foreach (Vector2 co in corners) { t.SetPixel((int)co.x, (int)co.y, new Color(0.15f, 0.1f, 0.05f)); }
            // A rule 15 pixels from the top (texture y = 0 is the bottom row), beneath where the
            // WANTED header sits.
            for (int x = 6; x < 54; x++) { t.SetPixel(x, 67, rim); }
            t.Apply();
            _parchment = t;
            return t;
        }

        private static Texture2D Crosshair()
        {
            if (_crosshair != null) { return _crosshair; }
            // The centre falls at 23.5, so every dx and dy is a half-integer. The 0.6 test below
            // therefore picks exactly two central columns and rows, giving 2-pixel lines.
            int n = 48;
            _crosshair = new Texture2D(n, n, TextureFormat.RGBA32, false);
            _crosshair.filterMode = FilterMode.Point;
            _crosshair.wrapMode = TextureWrapMode.Clamp;
            _crosshair.hideFlags = HideFlags.HideAndDontSave;
            Color refCol = new Color(0.55f, 0.07f, 0.04f, 0.92f);
            Color inkCol = new Color(0.55f, 0.07f, 0.04f, 0.55f);
            Color black = new Color(0.12f, 0.06f, 0.03f, 1f);
            Color brown = new Color(0.42f, 0.24f, 0.1f, 0.85f);
            float cx = (n - 1) / 2f;
            var rng = new System.Random(9);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float dx = x - cx, dy = y - cx;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    Color c = Color.clear;
                    // reference ring - thick
                    if (d >= 19.2f && d <= 21.4f) { c = refCol; }
                    // inner ring, only where it crosses the axes
                    if (d >= 11.5f && d <= 12.4f)
                    {
                        if (Mathf.Abs(dx) < 2f || Mathf.Abs(dy) < 2f) { c = refCol; }
                    }
                    // crosshairs from ring to center
                    if (Mathf.Abs(dx) <= 0.6f || Mathf.Abs(dy) <= 0.6f)
                    {
                        if (d > 6.5f && d < cx) { c = refCol; }
                    }
                    // quadrant ticks just outside the reference ring
                    if (d > 21.4f && d < cx)
                    {
                        // The 1.6 limit makes each tick 4 pixels wide. The ticks extend from the
                        // ring out to the inscribed edge at 23.5.
                        if (Mathf.Abs(dx) <= 1.6f || Mathf.Abs(dy) <= 1.6f) { c = refCol; }
                    }
                    // center spot with irregular edge
                    float spot = 3.2f + (float)rng.NextDouble() * 1.1f;
                    if (d < 2.4f) { c = black; }
                    else if (d < spot) { c = brown; }
                    else if (d < spot + 1f && rng.NextDouble() < 0.35) { c = inkCol; }
                    _crosshair.SetPixel(x, y, c);
                }
            }
            _crosshair.Apply();
            return _crosshair;
        }

        private static Texture2D Stamp()
        {
            if (_stamp != null) { return _stamp; }
            var t = PixelArt.NewTex(64, 12);
            Color c = new Color(0.8f, 0.1f, 0.06f, 0.9f);
            var rng = new System.Random(5);
            for (int y = 0; y < 12; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Only a 2-pixel frame is painted, and the inside is skipped. About 6 in 7
                    // frame pixels are set, giving a worn stamp border.
                    if (x >= 2 && x < 62 && y >= 2 && y < 10) { continue; }
                    if (rng.Next(7) != 0) { t.SetPixel(x, y, c); }
                }
            }
            t.Apply();
            _stamp = t;
            return t;
        }

        private static Texture2D Weed()
        {
            if (_weed != null) { return _weed; }
            var t = PixelArt.NewTex(32, 32);
            System.Random r = new System.Random(11);
            Color[] colors = { new Color(0.55f, 0.4f, 0.2f), new Color(0.7f, 0.55f, 0.3f), new Color(0.42f, 0.3f, 0.15f) };
            // 26 arcs with random radius (4–15), length (0.8–2.8 radians) and colour. Each is
            // wobbled by ±2 pixels and stepped every 0.06 radians.
            for (int k = 0; k < 26; k++)
            {
                float a0 = (float)r.NextDouble() * Mathf.PI * 2f;
                float rad = 4f + (float)r.NextDouble() * 11f;
                float len = 0.8f + (float)r.NextDouble() * 2f;
                Color c = colors[r.Next(colors.Length)];
                for (float a = a0; a < a0 + len; a += 0.06f)
                {
                    float rr = rad + Mathf.Sin(a * 3f + k) * 2f;
                    int x = Mathf.RoundToInt(16f + Mathf.Cos(a) * rr);
                    int y = Mathf.RoundToInt(16f + Mathf.Sin(a) * rr);
                    if (x < 0 || y < 0 || x >= 32 || y >= 32) { continue; }
                    // Clips strokes to a 15.5-pixel circle around the centre, so the rotating weed
                    // never shows square corners.
                    if ((x - 16f) * (x - 16f) + (y - 16f) * (y - 16f) >= 15.5f * 15.5f) { continue; }
                    t.SetPixel(x, y, c);
                }
            }
            t.Apply();
            _weed = t;
            return t;
        }

        /// <summary>
        /// The last countdown second that rang, or -1 for none. It is reset by Begin.
        /// </summary>
        private static int _lastBell = -1;
    }
}
