/*
 * Keeps a list of timed ground hazard circles (fire, ice, toxic, web), each owned by a fighter,
 * and applies their effects on a shared quarter-second cadence. Add registers a zone and may relay
 * it through Relics2. Tick drops expired or ownerless zones and draws every zone each frame. On
 * its cadence it sends status effects to rival fighters, damages and chills enemies, and slows
 * enemies standing in webs. Only the authority decides web slowdown, recording slowed enemies in
 * _webbed so their speed is restored when they leave or when Clear runs.
 */
using System.Collections.Generic;
using UnityEngine;
using GungeonRounds.Fx;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.Net;

namespace GungeonRounds.Combat
{
    public static class Zones
    {
        public enum Kind : byte { Fire = 1, Ice = 2, Toxic = 3, Web = 4 }
        /// <summary>
        /// R is the radius in world units; Born and Until are Time.time stamps, and a zone lives
        /// until Time.time reaches Until.
        /// </summary>
        private sealed class Z { public Fighter Owner; public Kind K; public Vector2 Pos; public float R, Born, Until; }
        private static readonly List<Z> _z = new List<Z>();
        /// <summary>
        /// One timestamp for all zones, so each damage pass handles every zone together.
        /// </summary>
        private static float _nextTick;

        public static void Clear()
        {
            _z.Clear();
            // Enemies slowed by webs get their normal time scale back; the Unity bool check skips
            // destroyed ones.
            foreach (var e in _webbed) if (e) e.LocalTimeScale = 1f;
            _webbed.Clear();
        }

        public static void Add(Fighter owner, Kind k, Vector2 pos, float r, float life, bool fromNet = false, bool broadcast = false)
        {
            if (owner == null || !MatchState.InRound) return;
            // cap per fighter
            int n = 0;
            // Walks newest to oldest counting this owner's zones and removes any past the 30th, so
            // after the add an owner holds at most 31; with 32 existing, the 2 oldest go.
            for (int i = _z.Count - 1; i >= 0; i--) if (_z[i].Owner == owner) if (++n > 30) _z.RemoveAt(i);
            _z.Add(new Z { Owner = owner, K = k, Pos = pos, R = r, Born = Time.time, Until = Time.time + life });
            // Only the local owner relays, and never a zone that arrived from the net, so it is
            // not echoed back; life goes out in milliseconds, 2.5s becoming 2500.
            if (broadcast && !fromNet && owner.IsMine) Relics2.SendFromCards(Relics2.Ev.Zone, owner, (byte)k, Mathf.RoundToInt(life * 1000f), pos, Vector2.zero, r);
        }

        public static bool InRivalWeb(Fighter f)
        {
            // Strict less-than on squared distance, so a centre exactly on the rim is outside; the
            // fighter's own webs never count.
            if (!f.HasBody || MatchState.IsBossStage) return false;
            Vector2 c = f.Center;
            foreach (var z in _z)
                if (z.K == Kind.Web && z.Owner != f && (z.Pos - c).sqrMagnitude < z.R * z.R) return true;
            return false;
        }

        private static bool InOwn(Fighter f, Kind k)
        {
            Vector2 c = f.Center;
            foreach (var z in _z)
                if (z.K == k && z.Owner == f && (z.Pos - c).sqrMagnitude < z.R * z.R) return true;
            return false;
        }

        public static void Tick(float dt)
        {
            float now = Time.time;
            // Backward iteration keeps RemoveAt from skipping the next zone.
            for (int i = _z.Count - 1; i >= 0; i--)
            { if (now >= _z[i].Until || _z[i].Owner == null) _z.RemoveAt(i); }

            Draw(now);               // visuals run even if damage has to wait

            // A non-empty _webbed keeps the pass running after the last web expires, so slowed
            // enemies still get released.
            if (_z.Count == 0 && _webbed.Count == 0) return;
            if (now < _nextTick) return;   // hazard damage 4×/sec (looks like continuous)
            _nextTick = now + 0.25f;

            // When false the zone loop breaks at once and web stays empty, so the authority below
            // restores every webbed enemy.
            bool fight = MatchState.InRound && !MatchState.DuelCountdown && !Ceasefire.On;
            var web = new HashSet<AIActor>();
            foreach (var z in _z)
            {
                Fighter owner = z.Owner;
                if (!fight) break;
                // Fire/Ice/Toxic hurt rival players inside the circle; the owner is immune and
                // there is none of this on boss stages.
                if (owner.IsMine && !MatchState.IsBossStage && z.K != Kind.Web) foreach (var rv in MatchState.Fighters)
                {
                    // Only the owner's client sends, so each status lands once across clients.
                    if (rv == owner || !rv.CanFight || (PvpHits.BodyCenter(rv) - z.Pos).sqrMagnitude > z.R * z.R) continue;
                    switch (z.K)
                    {
                        case Kind.Fire:  PvpHits.SendStatus(owner, rv, 10f, 0f, 0f, 0f); break;   // burn 10s (not a hit — it's an aura)
                        // A frost_queen value of 40 sends a chill of 10.
                        case Kind.Ice:   PvpHits.SendStatus(owner, rv, 0f, Relics.Value("frost_queen", 40f) * 0.25f, 0f, 0f); break;   // a chill 25%, shortened
                        case Kind.Toxic: PvpHits.SendStatus(owner, rv, 0f, 0f, 0f, Relics.Value("plague_mask", 25f) * 0.25f); break;
                    }
                }
                // enemies take the hazard's damage at most every half second. Webs don't
                // damage anything — they slow whoever runs through them, and it's the authority's call
                // who is in one, so every client agrees on who is slowed and who isn't.
                foreach (var a in StaticReferenceManager.AllEnemies)
                {
                    if (!a || !a.healthHaver || !a.healthHaver.IsAlive || a.IsHarmlessEnemy || Relics2.IsAlly(a)) continue;
                    if ((a.CenterPosition - z.Pos).sqrMagnitude > z.R * z.R) continue;
                    if (z.K == Kind.Web) { if (NetSession.IsAuthority && !a.healthHaver.IsBoss) web.Add(a); continue; }
                    // The cooldown key is 60 plus the kind (61 fire, 62 ice, 63 toxic) with the
                    // enemy's instance id, so each kind runs its own half-second timer per enemy.
                    if (owner.IsMine && Cards2.Ready(owner.Slot, (byte)(60 + z.K), a.GetInstanceID(), 0.5f))
                        PvpHits.DamageEnemy(a, owner, z.K == Kind.Toxic ? 3f : 4f, false);
                    // The authority chills on every pass, whoever owns the zone.
                    if (z.K == Kind.Ice && NetSession.IsAuthority) Status.ChillEnemy(a, 10f);
                }
            }
            if (NetSession.IsAuthority)
            {
                // A spider_brooch value of 0.3 gives a time scale of 0.7.
                foreach (var e in web) e.LocalTimeScale = 1f - Relics.Value("spider_brooch", 0.3f);
                // Enemies no longer in any web are released before the set is replaced.
                foreach (var e in _webbed) if (e && !web.Contains(e)) e.LocalTimeScale = 1f;
                _webbed.Clear(); _webbed.UnionWith(web);
            }
            // pyromancer heals in own fire
            foreach (var f in MatchState.Fighters)
                if (f.IsMine && f.CanFight && f.HasRelic("pyromancer") && f.Hp < f.MaxHp && InOwn(f, Kind.Fire)) f.Hp = Mathf.Min(f.MaxHp, f.Hp + Relics.Value("pyromancer", 4f) * 0.25f * Status.HealMult(f));
        }

        // Ground hazards are procedural (a soft disc plus drifting particles);
        // the spiderweb gets its own image.
        private static void Draw(float now)
        {
            foreach (var z in _z)
            {
                // Fade factor stays 1 until the last 0.6s, then falls linearly; 0.3s left gives
                // 0.5.
                float f = Mathf.Clamp01((z.Until - now) / 0.6f);
                switch (z.K)
                {
                    case Kind.Fire:
                        if (Random.value < 0.35f) Particles.One(z.Pos + Random.insideUnitCircle * z.R * 0.8f, new Vector2(Random.Range(-0.2f, 0.2f), 1.3f), Random.value < 0.5f ? new Color(1f, 0.45f, 0.08f) : new Color(1f, 0.8f, 0.2f), 0.35f, 0.09f, Particles.Shape.Ember, 0f, 0f, -1.5f);
                        Particles.Frame(z.Pos, new Color(1f, 0.35f, 0.05f, 0.18f * f), z.R * 2f, Particles.Shape.Puff);
                        break;
                    case Kind.Ice:
                        if (Random.value < 0.2f) Particles.One(z.Pos + Random.insideUnitCircle * z.R * 0.8f, Vector2.zero, new Color(0.85f, 0.95f, 1f), 0.4f, 0.06f, Particles.Shape.Spark, 0f, 0f, -1.5f);
                        Particles.Frame(z.Pos, new Color(0.6f, 0.85f, 1f, 0.22f * f), z.R * 2f, Particles.Shape.Puff);
                        break;
                    case Kind.Toxic:
                        if (Random.value < 0.25f) Particles.One(z.Pos + Random.insideUnitCircle * z.R * 0.7f, new Vector2(0f, 0.3f), new Color(0.45f, 0.85f, 0.3f, 0.6f), 0.7f, 0.18f, Particles.Shape.Puff, 0f, 0f, -1.5f);
                        Particles.Frame(z.Pos, new Color(0.4f, 0.8f, 0.3f, 0.2f * f), z.R * 2f, Particles.Shape.Puff);
                        break;
                    case Kind.Web:
                        Particles.Frame(z.Pos, new Color(1f, 1f, 1f, 0.55f * f), z.R * 1.6f, Particles.Shape.Custom, Fx.Art3.Web);
                        break;
                }
            }
        }

        /// <summary>
        /// Enemies whose time scale this class lowered, owned by the authority's web pass and
        /// Clear.
        /// </summary>
        private static readonly HashSet<AIActor> _webbed = new HashSet<AIActor>();
    }
}
