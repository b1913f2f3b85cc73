using Dungeonator;
using UnityEngine;
using GungeonRounds.Arena;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Match;
using GungeonRounds.Shop;

namespace GungeonRounds.Fighters
{
    /// <summary>
    /// The mind of a bot, and of our own body on autopilot: each tick it picks a target, keeps
    /// its range, aims, fires, rolls, reloads and keeps off crumbling floor by filling the
    /// fighter's command. Every machine builds one for each bot, so the constructor only
    /// remembers its fighter and tuning; only the owner calls Think.
    /// </summary>
    public sealed class BotBrain
    {
        const float RetargetS = 1.5f;       // how long a chosen target is kept
        const float AimWobbleS = 0.4f;      // how often the aim error is drawn again
        const float FireRange = 18f;
        const float ThreatRange = 4f;       // bullets closer than this can be rolled away from
        const float TombRange = 20f;
        const float ChestRange = 12f;       // how far a bot with a key walks for a chest
        const float ViaS = 0.5f;            // how long a way around a wall is kept
        const float OutOfSight = 1e6f;      // added to the squared distance of a target behind a wall
        const float RollReach = 6f;         // about how far a roll carries

        readonly Fighter _f;
        readonly BotsRow _row;
        Fighter _rival;
        AIActor _mob;
        float _retargetAt, _seenAt, _errAt, _err, _strafeAt, _threatAt, _safeAt, _viaAt;
        int _strafe = 1;
        Vector2 _aim, _safe, _via;

        public BotBrain(Fighter f, BotsRow row)
        {
            _f = f;
            _row = row;
        }

        /// <summary>Fill the fighter's command for this tick. Drive turns it into input.</summary>
        public void Think(float dt)
        {
            Hang.At = "BotBrain.Think";
            Fighter f = _f;
            if (!f.CanFight) { f.Cmd.Move = Vector2.zero; f.Cmd.Fire = false; return; }
            float now = Time.time;
            Vector2 me = f.Center;

            // Rivals are fair game only while shots between fighters count.
            bool pvp = !MatchState.IsBossStage && !MatchState.DuelCountdown;
            if (_rival != null && (!pvp || !_rival.CanFight)) _rival = null;
            if (_mob != null && (!_mob || !_mob.healthHaver || !_mob.healthHaver.IsAlive)) _mob = null;
            if (now >= _retargetAt || (_rival == null && _mob == null))
            {
                _retargetAt = now + RetargetS;
                Fighter rival = pvp ? NearestRival(me) : null;
                AIActor mob = NearestMob(me);
                Fighter wasRival = _rival;
                AIActor wasMob = _mob;
                // A target in sight comes first; between two alike the bias picks.
                bool rivalSeen = rival != null && Clear(me, rival.Center), mobSeen = mob != null && Clear(me, mob.CenterPosition);
                bool takeRival = rival != null && (mob == null || (rivalSeen == mobSeen ? UnityEngine.Random.value < _row.TargetFighterBias : rivalSeen));
                _rival = takeRival ? rival : null;
                _mob = takeRival ? null : mob;
                // A new target has to be noticed before it is aimed at.
                if (_rival != wasRival || _mob != wasMob) _seenAt = now;
            }
            bool has = _rival != null || _mob != null;
            Vector2 at = _rival != null ? _rival.Center : _mob != null ? _mob.CenterPosition : me;
            Vector2 to = at - me;
            float dist = to.magnitude;
            bool seen = has && Clear(me, at);

            // Keep the preferred range, sidestepping one way or the other; a target out of sight is walked to around the walls.
            Vector2 move = Vector2.zero;
            if (now >= _strafeAt) { _strafeAt = now + _row.StrafeChangeS; _strafe = UnityEngine.Random.value < 0.5f ? -1 : 1; }
            if (has && !seen)
            {
                if (now >= _viaAt || (_via - me).sqrMagnitude < 0.25f) { _viaAt = now + ViaS; _via = Via(me, at); }
                move = (_via - me).normalized;
            }
            else if (has && dist > 0.01f)
            {
                Vector2 dir = to / dist;
                move = dir * Mathf.Clamp(dist - _row.PreferredRange, -1f, 1f) + new Vector2(-dir.y, dir.x) * (_strafe * 0.6f);
            }

            Vector2 tomb;
            if (MatchState.Phase == Phase.Boss && Revive.NearestTomb(f, me, TombRange, out tomb))
                move = tomb - me;                                   // standing on a tomb helps the count
            else if (MatchState.InDuel)
            {
                Vector2 c = Crumble.FinalCenter - me;
                if (c.magnitude > Crumble.CircleRadiusAt(MatchState.Clock) - 1.5f) move = c;
            }
            else if (f.Keys > 0 && (_rival == null || dist > _row.PreferredRange) && Chests.NearestOpenable(me, ChestRange, out int chest, out Vector2 box))
            {
                // A chest close by is worth the walk unless a rival is too close; within reach the host opens it.
                move = box - me;
                if (Net.NetSession.IsAuthority && Chests.Near(chest, f, 0f)) Chests.HostClaim(chest, f);
            }

            // The crumble's cells keep their last state after it stops, so they count only while it runs.
            if (Crumble.Running && Crumble.TimeUntilFall(me.ToIntVector2(), MatchState.Clock) < 3f)
            {
                // The floor underfoot is going: run for a safe spot, through warned cells if need be.
                if (now >= _safeAt)
                {
                    _safeAt = now + 2f;
                    if (!Respawn.FindSafeSpot(f, out _safe)) _safe = Crumble.FinalCenter;
                }
                move = Steer(me, _safe - me);
                if (move == Vector2.zero) move = _safe - me;
            }
            else if (Crumble.Running) move = Steer(me, move);

            // Aim after the reaction time, off by up to AimErrorDeg; without a target look where we walk.
            bool ready = has && now >= _seenAt + _row.ReactionS;
            if (ready)
            {
                if (now >= _errAt) { _errAt = now + AimWobbleS; _err = UnityEngine.Random.Range(-_row.AimErrorDeg, _row.AimErrorDeg); }
                _aim = me + BraveMathCollege.DegreesToVector(to.ToAngle() + _err, Mathf.Max(1f, dist));
            }
            else if (!has && move.sqrMagnitude > 0.01f) _aim = me + move.normalized * 3f;
            else if (_aim == Vector2.zero) _aim = me + Vector2.right;

            f.Cmd.Move = move;
            f.Cmd.Aim = _aim;
            f.Cmd.Fire = ready && dist <= FireRange && seen;

            Gun gun = f.Pc.CurrentGun;
            if (gun != null)
            {
                if (gun.ClipShotsRemaining == 0 && !gun.IsReloading) f.Cmd.Reload = true;
                QuickReload.BotTick(f, _row.QuickReloadChance);
            }

            Vector2 vel;
            if (now >= _threatAt)
            {
                _threatAt = now + 0.1f;
                if (Threatened(me, pvp, out vel))
                {
                    _threatAt = now + 0.5f;
                    // A frozen or badly hurt bot blanks; otherwise it may roll across the bullet's path.
                    if (f.Frozen || f.Hp < f.MaxHp * 0.35f) BlankDash.Try(f);
                    else if (UnityEngine.Random.value < _row.RollOnThreatChance)
                    {
                        // Only to a side the roll does not carry over warned or fallen floor.
                        Vector2 side = new Vector2(-vel.y, vel.x).normalized * _strafe;
                        if (!SafeRoll(me, side)) side = -side;
                        if (SafeRoll(me, side)) { f.Cmd.Roll = true; f.Cmd.RollDir = side; }
                    }
                }
            }
        }

        Fighter NearestRival(Vector2 me)
        {
            Fighter best = null;
            float bd = float.MaxValue;
            foreach (Fighter o in MatchState.Fighters)
            {
                if (o == _f || !o.CanFight) continue;
                float d = (o.Center - me).sqrMagnitude + (Clear(me, o.Center) ? 0f : OutOfSight);
                if (d < bd) { bd = d; best = o; }
            }
            return best;
        }

        /// <summary>The nearest live wave enemy or boss.</summary>
        static AIActor NearestMob(Vector2 me)
        {
            AIActor best = null;
            float bd = float.MaxValue;
            foreach (AIActor a in Waves.Live.Values) Consider(a, me, ref best, ref bd);
            foreach (HealthHaver h in BossStage.Bosses) if (h) Consider(h.aiActor, me, ref best, ref bd);
            return best;
        }

        static void Consider(AIActor a, Vector2 me, ref AIActor best, ref float bd)
        {
            if (!a || !a.healthHaver || !a.healthHaver.IsAlive) return;
            float d = (a.CenterPosition - me).sqrMagnitude + (Clear(me, a.CenterPosition) ? 0f : OutOfSight);
            if (d < bd) { bd = d; best = a; }
        }

        /// <summary>A bullet close by and heading at us, not our own; fighters' bullets only count in PvP.</summary>
        bool Threatened(Vector2 me, bool pvp, out Vector2 vel)
        {
            vel = Vector2.zero;
            var all = StaticReferenceManager.AllProjectiles;
            for (int i = 0; i < all.Count; i++)
            {
                Projectile p = all[i];
                if (!p || !p.specRigidbody || p.Owner == _f.Pc || (!pvp && p.Owner is PlayerController)) continue;
                Vector2 d = me - p.specRigidbody.UnitCenter;
                Vector2 v = p.specRigidbody.Velocity;
                if (d.sqrMagnitude > ThreatRange * ThreatRange || v.sqrMagnitude < 0.01f) continue;
                // Within about 25 degrees of straight at us.
                if (Vector2.Dot(v.normalized, d.normalized) < 0.9f) continue;
                vel = v;
                return true;
            }
            return false;
        }

        static readonly float[] Turns = { 0f, 40f, -40f, 80f, -80f };

        /// <summary>Bend a walk away from warned and fallen floor; stand still if every way is bad.</summary>
        static Vector2 Steer(Vector2 me, Vector2 move)
        {
            if (move.sqrMagnitude < 0.01f) return move;
            float a = move.ToAngle(), m = Mathf.Min(1f, move.magnitude);
            foreach (float t in Turns)
            {
                Vector2 d = BraveMathCollege.DegreesToVector(a + t, 1f);
                if (!Crumble.IsWarnedOrFallen((me + d * 1.2f).ToIntVector2())) return d * m;
            }
            return Vector2.zero;
        }

        /// <summary>No warned or fallen cell along a roll from `me` that way.</summary>
        static bool SafeRoll(Vector2 me, Vector2 dir)
        {
            for (float s = 0.5f; s <= RollReach; s += 0.5f)
                if (Crumble.IsWarnedOrFallen((me + dir * s).ToIntVector2())) return false;
            return true;
        }

        /// <summary>
        /// The farthest cell still in sight along the shortest walk over the floor's cells to `at`
        /// (RespawnPath's walking distances), or `at` itself when there is no such walk.
        /// </summary>
        static Vector2 Via(Vector2 me, Vector2 at)
        {
            Dungeon d = GameManager.Instance.Dungeon;
            if (d == null || ArenaBuilder.FloorCells.Count == 0) return at;
            RespawnPath.Build(d, ArenaBuilder.FloorCells, MatchState.Clock);
            float[] dist = RespawnPath.DistancesFrom(RespawnPath.NearestCell(at));
            IntVector2 c = me.ToIntVector2();
            Vector2 via = at;
            for (int i = RespawnPath.IndexOf(c), steps = 0; i >= 0; steps++)
            {
                // Step to the neighbour with the shortest walk left, while it stays in sight.
                int next = -1; IntVector2 nc = c;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        IntVector2 n = new IntVector2(c.x + dx, c.y + dy);
                        int j = RespawnPath.IndexOf(n);
                        if (j >= 0 && dist[j] < dist[next < 0 ? i : next]) { next = j; nc = n; }
                    }
                if (next < 0 || (steps > 0 && !Clear(me, nc.ToCenterVector2()))) break;
                i = next; c = nc; via = c.ToCenterVector2();
            }
            return via;
        }

        /// <summary>No wall cell between the two points.</summary>
        static bool Clear(Vector2 a, Vector2 b)
        {
            Dungeon d = GameManager.Instance.Dungeon;
            if (d == null) return true;
            float len = Vector2.Distance(a, b);
            for (float s = 0.5f; s < len; s += 0.5f)
            {
                IntVector2 c = Vector2.Lerp(a, b, s / len).ToIntVector2();
                if (d.data.CheckInBounds(c) && d.data[c] != null && d.data[c].type == CellType.WALL) return false;
            }
            return true;
        }

        /// <summary>
        /// Host only, once the offers exist: buy up to BuysPerShop offers the wallet covers, one
        /// at a time, in the order the bot's ShopStyle names: "best" the priciest first, "cheap"
        /// the cheapest first, anything else ("random") any affordable offer at random.
        /// </summary>
        public static void Shop(Fighter f)
        {
            ShopOffer o;
            if (!ShopLogic.Offers.TryGetValue(f.Slot, out o)) return;
            BotsRow row = f.Brain != null ? f.Brain._row : FighterManager.BotProfile();
            int bought = 0;
            for (int n = 0; n < row.BuysPerShop; n++)
            {
                ShopAct act = ShopAct.BuyCard;
                int pick = -1, pickPrice = 0, seen = 0;
                for (int i = 0; i < o.Cards.Length + o.Guns.Length; i++)
                {
                    bool card = i < o.Cards.Length;
                    int price;
                    if (card)
                    {
                        CardsRow c = o.Cards[i] == null ? null : CardEffects.Card(o.Cards[i]);
                        if (c == null) continue;
                        price = f.FreeCards > 0 ? 0 : PowerCurve.PriceFor(f, c);
                    }
                    else
                    {
                        int g = o.Guns[i - o.Cards.Length];
                        GunsRow gr = g < 0 ? null : GunShop.Row(g);
                        if (gr == null) continue;
                        price = GunShop.PriceFor(f, gr);
                    }
                    if (price > f.Money) continue;
                    seen++;
                    bool take;
                    if (pick < 0) take = true;
                    else if (row.ShopStyle == "best") take = price > pickPrice;
                    else if (row.ShopStyle == "cheap") take = price < pickPrice;
                    else take = UnityEngine.Random.Range(0, seen) == 0;     // each affordable offer equally likely
                    if (!take) continue;
                    act = card ? ShopAct.BuyCard : ShopAct.BuyGun;
                    pick = card ? i : i - o.Cards.Length;
                    pickPrice = price;
                }
                if (pick < 0 || !ShopLogic.Apply(f, act, pick)) break;
                bought++;
            }
            Plugin.Log.LogInfo(string.Format("[bots] {0} ({1}) bought {2}, ${3} left", f.Name, row.ShopStyle, bought, f.Money));
        }
    }
}
