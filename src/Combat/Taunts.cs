/*
 * Shows short speech-bubble taunts above fighters. A press of player 0's drop-item button reaches
 * LocalTaunt, which applies a 1.5 s cooldown, picks the next category in turn and a random line,
 * applies it through Do and broadcasts the two indices. Bots may also taunt after a kill, on the
 * authority only. Do stores the taunt on the fighter, and Draw reads it every frame to draw a
 * bubble that pops in and fades out over Life seconds.
 */
using System;
using UnityEngine;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.Net;
using GungeonRounds.UI;
namespace GungeonRounds.Combat
{
    public static class Taunts
    {
        /// <summary>
        /// Seconds a bubble stays visible; it fades over the last 0.3 s.
        /// </summary>
        public const float Life = 2.2f;
        /// <summary>
        /// Indexed as [kind][line]. These indices are what gets sent over the network, so
        /// reordering changes what other clients show.
        /// </summary>
        public static readonly string[][] Lines = new string[][]
        {
            new string[] { "YEEHAW!", "GIDDY UP!", "YEE-HAW, PARTNER!" },
            new string[] { "TOO SLOW, PARTNER.", "REACH FOR THE SKY!", "FASTEST GUN IN THE GUNGEON" },
            new string[] { "*TIPS HAT*", "MUCH OBLIGED.", "EVENIN', PARTNER." },
            new string[] { "THIS TOWN AIN'T BIG ENOUGH", "GIT ALONG NOW!", "IS THAT ALL YOU GOT?" },
        };
        static readonly System.Random _rng = new System.Random();
        /// <summary>
        /// _next is the end of the local cooldown; _cycle moves through the categories in turn.
        /// </summary>
        static float _next;
        static int _cycle;
        public static void Tick()
        {
            if (!MatchState.Active || !Pressed()) return;
            LocalTaunt();
        }
        public static void LocalTaunt()
        {
            Fighter f = MatchState.Local;
            if (f == null || !f.HasBody || f.Dead || f.Eliminated || Time.time < _next) return;
            switch (MatchState.Phase)
            {
                case Phase.Lobby: case Phase.Loading: case Phase.Shop: case Phase.MatchEnd: return;
            }
            _next = Time.time + 1.5f;
            // Kind goes 0, 1, 2, 3, 0 and so on; only the line within it is random.
            int kind = _cycle++ % Lines.Length, line = _rng.Next(Lines[kind].Length);
            Do(f, kind, line);
            Sync.SendTaunt(f.Slot, kind, line);
        }
        /// <summary>
        /// Returns false while paused or if reading input throws, so a taunt never fires from a
        /// failed input read.
        /// </summary>
        static bool Pressed()
        {
            try
            {
                if (GameManager.HasInstance && GameManager.Instance.IsPaused) return false;
                BraveInput bi = BraveInput.GetInstanceForPlayer(0);
                return bi != null && bi.ActiveActions != null && bi.ActiveActions.DropItemAction.WasPressed;
            }
            catch { return false; }
        }
        public static void Do(Fighter f, int kind, int line)
        {
            if (f == null || kind < 0 || kind >= Lines.Length) return;
            f.TauntKind = kind; f.TauntLine = Mathf.Clamp(line, 0, Lines[kind].Length - 1); f.TauntAt = Time.time;
            f.Taunts++;
            Faces.Blob b = Faces.BlobOf(f);
            if (b != null) { b.TauntKind = kind; b.TauntAt = Time.time; }
            if (f.HasBody) Sfx.Ready();
            Plugin.Log.LogInfo("[taunt] " + f.Name + ": " + Lines[kind][f.TauntLine]);
        }
        public static void BotAfterKill(Fighter killer)
        {
            // Bots taunt only on the authority and not on boss stages, at most once per 6 s and
            // with a 35% chance.
            if (killer == null || killer.Kind != FighterKind.Bot || !NetSession.IsAuthority || killer.Dead || MatchState.IsBossStage) return;
            if (Time.time - killer.TauntAt < 6f || _rng.NextDouble() > 0.35f) return;
            int kind = _rng.Next(Lines.Length), line = _rng.Next(Lines[kind].Length);
            Do(killer, kind, line);
            Sync.SendTaunt(killer.Slot, kind, line);
        }
        public static void Draw(float s)
        {
            if (!MatchState.Active) return;
            float ui = West.Small;
            foreach (Fighter f in MatchState.Fighters)
            {
                float age = Time.time - f.TauntAt;
                Vector2 p;
                // Skips taunts older than Life, fighters that never taunted (negative kind), and
                // points off screen.
                if (age < 0f || age > Life || f.TauntKind < 0 || !f.HasBody || f.Dead || f.Eliminated || !Gfx.WorldToGui(f.Center + new Vector2(0f, 2.4f), out p)) continue;
                string text = Lines[f.TauntKind][Mathf.Clamp(f.TauntLine, 0, Lines[f.TauntKind].Length - 1)];
                // Scale grows from 0.6 to 1.08 over 0.12 s, then settles to 1 by 0.2 s.
                float pop = age < 0.12f ? Mathf.Lerp(0.6f, 1.08f, age / 0.12f) : age < 0.2f ? Mathf.Lerp(1.08f, 1f, (age - 0.12f) / 0.08f) : 1f;
                // Stays opaque until the last 0.3 s; e.g. at age 2.05 alpha is 0.5.
                float a = Mathf.Clamp01((Life - age) / 0.3f);
                // Rounded to a whole scale of at least 1 so the pixel font stays crisp.
                float k = Mathf.Max(1f, Mathf.Round(ui * pop));
                float tw = West.Measure(text, k);
                var r = new Rect(Mathf.Round(p.x - tw / 2f - 5f * k), Mathf.Round(p.y - West.LineH(k) - 6f * k), tw + 10f * k, West.LineH(k) + 6f * k);
                West.Sheet(r, k, a);
                // These two small fills draw the bubble's tail below its center.
                Gfx.Fill(new Rect(Mathf.Round(p.x - k), r.yMax, 3f * k, 2f * k), new Color(0.93f, 0.86f, 0.7f, a));
                Gfx.Fill(new Rect(Mathf.Round(p.x), r.yMax + 2f * k, 2f * k, 2f * k), new Color(0.93f, 0.86f, 0.7f, a));
                West.Ink(r.center.x, r.y + 3f * k, text, k, new Color(0.23f, 0.11f, 0.05f), TextAnchor.UpperCenter, a);
            }
        }
    }
}
