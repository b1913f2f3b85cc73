/*
 * Turns a fighter's card counts, relics and gun build into game stat modifiers, volley changes and
 * shot hooks on that fighter's PlayerController. Apply is the entry point: it strips the modifiers
 * and volley handler it stored for that controller last time, builds and stores fresh ones,
 * recalculates stats and then refreshes the gun sound, attachments, synergies, ascensions and
 * health cap. The static dictionaries, keyed by controller, are the shared state that lets the
 * next Apply undo the previous one; Forget and ClearClones drop that state. AddProjectiles runs
 * whenever the game builds a volley, adding fanned or mirrored clone modules.
 */
using System;
using System.Collections.Generic;
using GungeonRounds.Fighters;

namespace GungeonRounds.Shop
{
    // CARDS, applied as per-player StatModifiers (multiplicative, so they stack).
    //
    // They live in the player's own modifier list (ownerlessStatModifiers); the previous set is
    // removed before the new one is added.
    public static class CardEffects
    {
        /// <summary>
        /// Builds the id lookup from Data.Sheets.Cards on the first call and reuses it afterwards;
        /// if two rows share an Id, the later one wins.
        /// </summary>
        public static Data.CardsRow Card(string id)
        {
            if (_byId == null)
            {
                _byId = new Dictionary<string, Data.CardsRow>();
                foreach (var c in Data.Sheets.Cards)
                {
                    _byId[c.Id] = c;
                }
            }
            Data.CardsRow row;
            // A null id or an id missing from the sheet gives null rather than throwing.
            return id != null && _byId.TryGetValue(id, out row) ? row : null;
        }

        private static Dictionary<string, Data.CardsRow> _byId;

        /// <summary>
        /// Multiplies one card column over all held cards, raising it to the number of copies: a
        /// column of 1.1 on a card held twice gives 1.21. Ids with no sheet row are skipped, so
        /// they count as 1.
        /// </summary>
        private static float Mult(Fighter f, System.Func<Data.CardsRow, float> col)
        {
            var m = 1f;
            foreach (var kv in f.Cards)
            {
                var c = Card(kv.Key);
                if (c != null)
                {
                    m *= UnityEngine.Mathf.Pow(col(c), kv.Value);
                }
            }
            return m;
        }

        private static float Sum(Fighter f, System.Func<Data.CardsRow, float> col)
        {
            return Combat.FighterHealth.CardSum(f, col);
        }

        /// <summary>
        /// Exactly the modifiers Apply last added per controller, so the next Apply can remove
        /// those same instances from ownerlessStatModifiers.
        /// </summary>
        private static readonly Dictionary<PlayerController, List<StatModifier>> _mods
            = new Dictionary<PlayerController, List<StatModifier>>();

        // VOLLEY modifiers (extra projectiles / mirror), removed and re-added with _mods.
        private static readonly Dictionary<PlayerController, Action<ProjectileVolleyData>> _volley
            = new Dictionary<PlayerController, Action<ProjectileVolleyData>>();

        /// <summary>
        /// Controllers whose shot and beam events are already subscribed, so repeated Apply calls
        /// subscribe only once.
        /// </summary>
        private static readonly HashSet<PlayerController> _hooked = new HashSet<PlayerController>();

        // Modules cloned for extra beams and for the mirror, with a bounded history per player.
        private static readonly HashSet<ProjectileModule> _beamClones = new HashSet<ProjectileModule>();
        private static readonly HashSet<ProjectileModule> _mirrorClones = new HashSet<ProjectileModule>();
        /// <summary>
        /// Clones in the order they were remembered per controller, so the oldest can be evicted
        /// from both clone sets.
        /// </summary>
        private static readonly Dictionary<PlayerController, Queue<ProjectileModule>> _clonesBy
            = new Dictionary<PlayerController, Queue<ProjectileModule>>();
        /// <summary>
        /// Past this many remembered clones per controller, the oldest are dropped from the clone
        /// sets.
        /// </summary>
        private const int MaxClonesPerPlayer = 160;

        /// <summary>
        /// Offsets in degrees from the beam's aim for one, two, and three or more mirror copies.
        /// </summary>
        private static readonly float[] MirrorBack = new float[] { 180f };
        private static readonly float[] MirrorCross = new float[] { 180f, 90f, -90f };
        private static readonly float[] MirrorStar = new float[] { 180f, 90f, -90f, 45f, -45f, 135f, -135f };

        private const float BeamSpacing = 14f;
        private const float BulletSpacing = 9f;

        /// <summary>
        /// Must run again whenever cards, relics or the build change, since every value is
        /// recomputed from scratch. A fighter with no body gets only the build invalidated and
        /// keeps whatever was applied earlier.
        /// </summary>
        public static void Apply(Fighter f)
        {
            Hang.At = "CardEffects.Apply";
            GunBuild.Invalidate(f);
            if (!f.HasBody)
            {
                return;
            }
            var pc = f.Pc;
            var b = GunBuild.For(f);

            // Removing the earlier set first keeps the multipliers from compounding on every
            // Apply.
            List<StatModifier> old;
            if (_mods.TryGetValue(pc, out old))
            {
                foreach (var m in old)
                {
                    pc.ownerlessStatModifiers.Remove(m);
                }
            }

            var mods = new List<StatModifier>();
            // Relic factors have defaults used by Relics.Value when no value is configured;
            // mini_me stacks with seraph_wings by multiplying, e.g. 1.15 times 1.15 is about 1.32.
            var hornsDamage = f.HasRelic("devil_horns") ? Combat.Relics.Value("devil_horns", 1.25f) : 1f;
            var seraphMove = f.HasRelic("seraph_wings") ? 1f + Combat.Relics.Value("seraph_wings", 0.15f) : 1f;
            if (f.HasRelic("mini_me"))
            {
                seraphMove *= 1f + Combat.Relics.Value2("mini_me", 0.15f);
            }
            var bootsDist = (f.HasRelic("spring_heels") ? Combat.Relics.Value("spring_heels", 1.4f) : 1f)
                * Combat.Relics2.RollDistanceMult(f);
            var bootsSpeed = f.HasRelic("spring_heels") ? Combat.Relics.Value2("spring_heels", 1.2f) : 1f;

            // Multiplicative.
            Action<PlayerStats.StatType, float> set = (t, v) =>
            {
                // A factor of about 1 changes nothing, so no modifier is created for it.
                if (!UnityEngine.Mathf.Approximately(v, 1f))
                {
                    mods.Add(StatModifier.Create(t, StatModifier.ModifyMethod.MULTIPLICATIVE, v));
                }
            };
            // Additive.
            Action<PlayerStats.StatType, float> addFlat = (t, v) =>
            {
                // Same skip for additive stats: a flat bonus of about 0 adds no modifier.
                if (!UnityEngine.Mathf.Approximately(v, 0f))
                {
                    mods.Add(StatModifier.Create(t, StatModifier.ModifyMethod.ADDITIVE, v));
                }
            };

            set(PlayerStats.StatType.Damage, PowerCurve.Damage(f) * hornsDamage);
            set(PlayerStats.StatType.RateOfFire, PowerCurve.FireRate(f) * b.FireRateMult);
            set(PlayerStats.StatType.ReloadSpeed, PowerCurve.Reload(f));
            set(PlayerStats.StatType.AdditionalClipCapacityMultiplier, PowerCurve.Clip(f));
            set(PlayerStats.StatType.ProjectileSpeed, PowerCurve.Speed(f));
            set(PlayerStats.StatType.RangeMultiplier, PowerCurve.Range(f));
            set(PlayerStats.StatType.MovementSpeed, PowerCurve.Move(f) * seraphMove);
            set(PlayerStats.StatType.Accuracy, PowerCurve.Spread(f)); // a multiplier of spread: lower is better
            set(PlayerStats.StatType.PlayerBulletScale, PowerCurve.Size(f));
            set(PlayerStats.StatType.KnockbackMultiplier, PowerCurve.Knockback(f));
            set(PlayerStats.StatType.DodgeRollSpeedMultiplier, PowerCurve.RollSpeed(f) * bootsSpeed);
            set(PlayerStats.StatType.DodgeRollDistanceMultiplier, PowerCurve.RollDistance(f) * bootsDist);
            // Bounces and piercing are counts, so they are added rather than multiplied.
            addFlat(PlayerStats.StatType.AdditionalShotBounces,    PowerCurve.Bounces(f));
            addFlat(PlayerStats.StatType.AdditionalShotPiercing, PowerCurve.Pierce(f));

            // The list is stored after adding, so the same instances can be found and removed
            // later.
            pc.ownerlessStatModifiers.AddRange(mods);
            _mods[pc] = mods;

            // Extra projectiles AND the mirror, through ONE volley modifier (stats.AdditionalVolleyModifiers).
            // AddProjectiles fans the bullet modules; a beam-only volley gets extra and mirrored beams.
            Action<ProjectileVolleyData> old2;
            // Unsubscribes the previous handler before a new one is made; without this, extras
            // would be added twice per volley.
            if (_volley.TryGetValue(pc, out old2))
            {
                pc.stats.AdditionalVolleyModifiers -= old2;
            }

            var extra = PowerCurve.ExtraBullets(f);
            var mirror = b.MirrorN;
            // The handler captures extra and mirror as they are now; a later Apply replaces it
            // rather than updating it.
            Action<ProjectileVolleyData> h = vol => AddProjectiles(vol, extra, mirror, pc);
            _volley[pc] = h;
            // The handler is stored even when nothing is subscribed, so the next Apply's removal
            // has a value to use.
            if (extra > 0 || mirror > 0)
            {
                pc.stats.AdditionalVolleyModifiers += h;
            }

            // HashSet.Add is true only the first time, so the lambdas are attached once per
            // controller until Forget clears the mark.
            if (_hooked.Add(pc))
            {
                pc.PostProcessProjectile += (p, s) =>
                {
                    // The fighter is looked up on every shot rather than captured, so shots from a
                    // controller no longer in the match do nothing.
                    var fr = Match.MatchState.ByPc(pc);
                    if (fr != null)
                    {
                        Combat.Respawn.SpawnShieldShot(fr);
                        Fx.BulletFx.OnShot(fr, p);
                    }
                };
                pc.PostProcessBeam += (beam) =>
                {
                    var fr = Match.MatchState.ByPc(pc);
                    if (fr != null)
                    {
                        Combat.Respawn.SpawnShieldShot(fr);
                        Fx.BeamFx.OnBeam(fr, beam, false);
                    }
                };
            }

            // Applies the changed modifier list and volley handler to the player's stats.
            pc.stats.RecalculateStats(pc, false, false);

            // Gun sound: every gun takes the switch group of the build's sound weapon, or keeps its own.
            ApplySound(f, b);
            GungeonRounds.Fx.GunAttachments.Refresh(f);

            // Synergies from the new card counts.
            Synergies.Check(f);
            Combat.Ascensions.Check(f);

            // Card health upgrades live in MaxHp: shift Hp by the change in the cap, and refill
            // a fighter at zero that is not dead.
            var oldMax = f.MaxHp;
            // Example: cap 100 to 120 with 70 Hp gives 90. A fall from 100 to 80 with 10 Hp gives
            // -10, clamped to 1 so a smaller cap never kills a living fighter.
            f.MaxHp = Combat.FighterHealth.MaxHpFor(f);
            if (oldMax > 0f && f.Hp > 0f)
            {
                // Heal the difference.
                f.Hp = UnityEngine.Mathf.Clamp(f.Hp + (f.MaxHp - oldMax), 1f, f.MaxHp);
            }
            else if (f.Hp <= 0f && !f.Dead)
            {
                // A fighter at zero Hp who is not dead, or whose old cap was not positive, is
                // refilled to the new cap.
                f.Hp = f.MaxHp;
            }
        }

        // -------- gun SOUND ------------------------------------------------------------------------------
        //
        // The shoot sound follows gun.gunSwitchGroup. Each gun's original switch group is remembered so
        // it comes back when the build no longer names a sound weapon.
        private static readonly Dictionary<Gun, string> _originalSound = new Dictionary<Gun, string>();
        private const string SoundControlGuns = "WPN_Guns";

        /// <summary>
        /// SoundFrom is a pickup id; zero or less, or an id that is not a Gun, leaves sg null and
        /// every gun goes back to its remembered group.
        /// </summary>
        private static void ApplySound(Fighter f, GunBuild b)
        {
            string sg = null;
            if (b.SoundFrom > 0)
            {
                var g = PickupObjectDatabase.GetById(b.SoundFrom) as Gun;
                if (g != null)
                {
                    sg = g.gunSwitchGroup;
                }
            }

            foreach (var gun in f.Pc.inventory.AllGuns)
            {
                if (gun == null)
                {
                    continue;
                }
                string orig;
                // The first group seen for each gun is stored before any change, so later
                // overrides never replace the saved value.
                if (!_originalSound.TryGetValue(gun, out orig))
                {
                    orig = gun.gunSwitchGroup;
                    _originalSound[gun] = orig;
                }
                // An empty group from the sound weapon also counts as none and restores the
                // original.
                string eff = string.IsNullOrEmpty(sg) ? orig : sg;
                if (gun.gunSwitchGroup != eff)
                {
                    gun.gunSwitchGroup = eff;
                    // Any exception from the sound engine is swallowed, so a failed switch leaves
                    // only the field changed and does not stop the loop.
                    try
                    {
                        if (!string.IsNullOrEmpty(eff))
                        {
                            AkSoundEngine.SetSwitch(SoundControlGuns, eff, gun.gameObject);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// How many extra beams a given number of extra projectiles yields; the second output of
        /// BeamExtras is discarded.
        /// </summary>
        public static int ExtraBeams(int extra)
        {
            float ignored;
            return PowerCurve.BeamExtras(extra, out ignored);
        }

        /// <summary>
        /// Drops every record of this controller, so a later Apply starts fresh and hooks the
        /// events again.
        /// </summary>
        public static void Forget(PlayerController pc)
        {
            _mods.Remove(pc);
            _volley.Remove(pc);
            _hooked.Remove(pc);
            _clonesBy.Remove(pc);
        }

        public static bool IsBeamClone(ProjectileModule m)
        {
            return m != null && _beamClones.Contains(m);
        }

        public static bool IsMirrorClone(ProjectileModule m)
        {
            return m != null && _mirrorClones.Contains(m);
        }

        /// <summary>
        /// Marks a clone as beam or mirror; with a null controller the clone is never evicted by
        /// the per-controller limit.
        /// </summary>
        private static void Remember(PlayerController pc, ProjectileModule m, bool mirror)
        {
            (mirror ? _mirrorClones : _beamClones).Add(m);
            if (pc == null)
            {
                return;
            }
            Queue<ProjectileModule> queue;
            if (!_clonesBy.TryGetValue(pc, out queue))
            {
                queue = new Queue<ProjectileModule>();
                _clonesBy[pc] = queue;
            }
            queue.Enqueue(m);
            // Evicting takes the clone out of both sets, since it can sit in either.
            while (queue.Count > MaxClonesPerPlayer)
            {
                var gone = queue.Dequeue();
                _beamClones.Remove(gone);
                _mirrorClones.Remove(gone);
            }
        }

        /// <summary>
        /// Clears every clone record for all players at once.
        /// </summary>
        public static void ClearClones()
        {
            _beamClones.Clear();
            _mirrorClones.Clear();
            _clonesBy.Clear();
        }

        public static float[] MirrorAngles(int copies)
        {
            if (copies >= 3)
            {
                return MirrorStar;
            }
            return copies == 2 ? MirrorCross : MirrorBack;
        }

        /// <summary>
        /// Volley-modifier handler. Clones get ammoCost 0 and are ignored for reload, so the extras
        /// cost nothing and are skipped by later counting here.
        /// </summary>
        private static void AddProjectiles(ProjectileVolleyData volley, int extra, int mirror, PlayerController pc)
        {
            if ((extra <= 0 && mirror <= 0) || volley == null || volley.projectiles == null)
            {
                return;
            }
            // Captured before any clone is appended, so the scans below see only the volley's own
            // modules.
            var count = volley.projectiles.Count;

            // Real bullet modules: not reload-ignored, not mirrored, not beams.
            var bullets = new List<int>();
            for (var i = 0; i < count; i++)
            {
                var mod = volley.projectiles[i];
                if (mod != null && !mod.ignoredForReloadPurposes && !mod.mirror
                    && mod.shootStyle != ProjectileModule.ShootStyle.Beam)
                {
                    bullets.Add(i);
                }
            }

            // Extra projectiles on a beam volley become extra beams; mirror copies exist only for
            // beam-only volleys.
            if (bullets.Count == 0)
            {
                // Beam-only volley: fan the first beam module and add the mirror copies.
                for (var i = 0; i < count; i++)
                {
                    var beam = volley.projectiles[i];
                    if (beam == null || beam.ignoredForReloadPurposes || beam.mirror
                        || beam.shootStyle != ProjectileModule.ShootStyle.Beam)
                    {
                        continue;
                    }
                    var beams = extra > 0 ? ExtraBeams(extra) : 0;
                    var aim = beam.angleFromAim;
                    var source = beam.CloneSourceIndex >= 0 ? beam.CloneSourceIndex : i;
                    // The source beam itself is moved to the left edge of the fan. With aim 0 and
                    // 2 extra beams: the source at -14, clones at 0 and 14.
                    var start = beam.angleFromAim = aim - BeamSpacing * beams / 2f;
                    for (var k = 0; k < beams; k++)
                    {
                        var clone = ProjectileModule.CreateClone(beam, false, source);
                        clone.angleFromAim = start + BeamSpacing * (k + 1);
                        clone.ignoredForReloadPurposes = true;
                        clone.ammoCost = 0;
                        volley.projectiles.Add(clone);
                        Remember(pc, clone, false);
                    }
                    if (mirror > 0)
                    {
                        foreach (var angle in MirrorAngles(mirror))
                        {
                            var copy = ProjectileModule.CreateClone(beam, false, source);
                            copy.angleFromAim = aim + angle;
                            copy.ignoredForReloadPurposes = true;
                            copy.ammoCost = 0;
                            volley.projectiles.Add(copy);
                            Remember(pc, copy, true);
                        }
                    }
                    // Only the first eligible beam module is fanned and mirrored.
                    return;
                }
                return;
            }

            // A bullet volley with a mirror but no extras is left as it is.
            if (extra <= 0)
            {
                return;
            }

            // Tiered volleys fan each module as if it stood alone (count 1); a single bullet
            // module gets its share from the whole module count.
            if (volley.ModulesAreTiers || bullets.Count == 1)
            {
                // Fan each bullet module on its own.
                foreach (var index in bullets)
                {
                    var mod = volley.projectiles[index];
                    var source = mod.CloneSourceIndex >= 0 ? mod.CloneSourceIndex : index;
                    var n = PowerCurve.ModuleExtras(volley.ModulesAreTiers ? 1 : count, extra);
                    if (n <= 0)
                    {
                        continue;
                    }
                    // Same centring as the beam fan: with n of 2 and aim 0, the module moves to -9
                    // and clones land at 0 and 9.
                    var start = mod.angleFromAim = mod.angleFromAim - BulletSpacing * n / 2f;
                    for (var k = 0; k < n; k++)
                    {
                        var clone = ProjectileModule.CreateClone(mod, false, source);
                        clone.angleFromAim = start + BulletSpacing * (k + 1);
                        clone.ignoredForReloadPurposes = true;
                        clone.ammoCost = 0;
                        volley.projectiles.Add(clone);
                    }
                }
                return;
            }

            // Several bullet modules: spread the extras over them, alternating sides.
            var total = PowerCurve.ModuleExtras(count, extra);
            for (var k = 0; k < total; k++)
            {
                // Starts at the middle module and steps through the list. With 3 modules and 4
                // extras, the indices are bullets[1], [1], [2], [0].
                var index = bullets[(k * bullets.Count / total + bullets.Count / 2) % bullets.Count];
                var mod = volley.projectiles[index];
                var clone = ProjectileModule.CreateClone(mod, false, mod.CloneSourceIndex >= 0 ? mod.CloneSourceIndex : index);
                // Alternates left and right at widening offsets: k 0 to 3 give -4.5, +4.5, -9 and
                // +9 degrees from the chosen module's aim.
                clone.angleFromAim = mod.angleFromAim + (k % 2 == 0 ? -1f : 1f) * BulletSpacing * 0.5f * (k / 2 + 1);
                clone.ignoredForReloadPurposes = true;
                clone.ammoCost = 0;
                volley.projectiles.Add(clone);
            }
        }
    }
}
