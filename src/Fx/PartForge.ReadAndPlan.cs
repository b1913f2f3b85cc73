/*
 * Turns a gun sprite's raw ARGB pixels into a Style and then a parts Plan. ReadGun first tallies
 * the opaque pixels into an outline color, a body color, a darker shade, an accent, and wood, gold
 * and neon flags. It then finds the front and back edges with Run and records each column's
 * topmost and bottommost solid rows. Those columns feed FindBulb, which looks for a round loop at
 * the front. PlanFor runs last and reads the theme, loop radius, width, double-barrel flag and
 * names, so every field it uses must be filled before it is called.
 */
using System;
using System.Collections.Generic;

namespace GungeonRounds.Fx
{
    /// The weapon-parts machine. It reads a freshly made gun sprite and decides
    /// which parts the gun should WEAR: a charm, a scope on its top, a magazine
    /// slung under it, a stock off the butt, a muzzle attachment at the mouth.
    public static partial class PartForge
    {
        /// Picks, per theme, which part goes to which anchor, then layers the
        /// revolver, loop and charm rules on top.
        public static Plan PlanFor(Style st, string names)
        {
            // Lower-cases the names and pads them with a space on each side, so a key with a
            // trailing space such as "m1 " can still match when it ends the names; null names
            // become "  ".
            string n = " " + (names ?? "").ToLowerInvariant() + " ";
            // The plan name starts as the lower-cased theme, and the rules after the switch may
            // append to it, e.g. "heavy+revolver+bulb".
            var p = new Plan { Name = st.Theme.ToString().ToLowerInvariant() };
            // FindBulb leaves BulbR at 0 when it finds no loop, or sets it to a radius between 5
            // and 12, so this threshold is true only when a loop was found.
            bool loop = st.BulbR >= 5f;

            // The seed is handed to every One call, which receives a slot and alternative
            // anchor/form pairs for it.
            int s = st.Seed;

            // Each case fixes some slots with Set and leaves others to One. Theme.Default and any
            // theme without a case add nothing here, so only the revolver, loop and charm rules
            // below shape their plan.
            switch (st.Theme)
            {
            // Music sets its whole kit at once, and both later rules skip Music, so nothing below
            // changes these parts except a charm.
            case Theme.Music:
                p.Set("barrel", Anchor.FrontTip, "neck")
                 .Set("scope", Anchor.FrontTop, "tuner")
                 .Set("magazine", Anchor.UnderBack, "amp")
                 .Set("grip", Anchor.BodyUnder, "whammy")
                 .Set("stock", Anchor.Back, "wing")
                 .Set("core", Anchor.BodyCenter, "pickup")
                 .Set("ammo", Anchor.Strap, "strap")
                 .Set("underbarrel", Anchor.BelowParallel, "neck2")
                 .Set("muzzle", Anchor.AfterBarrel, "speaker");
                break;
            case Theme.Void:
                // With a loop the core sits at the loop's centre, otherwise at the front centre.
                p.Set("barrel", Anchor.AroundFront, "rings")
                 .Set("core", loop ? Anchor.BulbCenter : Anchor.FrontCenter, "spark")
                 .Set("ammo", Anchor.Orbit, "orbit")
                 .Set("underbarrel", Anchor.BulbUnder, "claw");
                One(p, s, "scope", Anchor.FloatAbove, "eye",
                                   Anchor.TopMid, "eye");
                One(p, s, "magazine", Anchor.UnderMid, "canister",
                                      Anchor.UnderBack, "canister");
                One(p, s, "stock", Anchor.Back, "comet", Anchor.Back, "comet", Anchor.Default, null);
                // With a loop, the loop rule below would set jets at FrontCenter anyway. The check
                // matters only for choosing flare when there is no loop.
                if (loop) p.Set("muzzle", Anchor.FrontCenter, "jets");
                            else p.Set("muzzle", Anchor.AfterBarrel, "flare");
                break;
            case Theme.SciFi:
                // Electric-sounding names get a coil barrel and spark gap. Any other SciFi gun
                // gets an emitter, lens and a floating holo scope.
                if (Named(n, "thunder", "shock", "jolt", "raiden", "coil", "tesla",
                             "storm", "lightning", "charge", "volt", "zap", "flash",
                             "spark", "plasma"))
                {
                    p.Set("barrel", Anchor.FrontTip, "coil")
                     .Set("muzzle", Anchor.AfterBarrel, "sparkgap")
                     .Set("core", Anchor.BodyCenter, "reactor");
                    One(p, s, "scope", Anchor.TopMid, "rod", Anchor.TopBack, "rod", Anchor.FrontTop, "rod");
                    One(p, s, "magazine", Anchor.UnderMid, "capacitor", Anchor.UnderBack, "capacitor");
                    One(p, s, "ammo", Anchor.UnderMid, "cells", Anchor.UnderBack, "cells");
                    One(p, s, "stock", Anchor.Back, "fins", Anchor.Default, null);
                    One(p, s, "underbarrel", Anchor.UnderFront, "pods", Anchor.UnderMid, "pods");
                }
                else
                {
                    p.Set("barrel", Anchor.FrontTip, "emitter")
                     .Set("muzzle", Anchor.AfterBarrel, "lens")
                     .Set("core", Anchor.BodyCenter, "reactor");
                    One(p, s, "scope", Anchor.FloatAbove, "holo",
                                       Anchor.FrontTop, "holo", Anchor.TopMid, "holo");
                    // Unlike the electric branch, this magazine may ride on top as a cell or hang
                    // underneath as a capacitor.
                    One(p, s, "magazine", Anchor.TopBack, "cell", Anchor.TopMid, "cell",
                                          Anchor.UnderMid, "capacitor", Anchor.UnderBack, "capacitor");
                    One(p, s, "stock", Anchor.Back, "fins", Anchor.Default, null);
                    One(p, s, "ammo", Anchor.UnderMid, "cells", Anchor.UnderBack, "cells");
                    One(p, s, "underbarrel", Anchor.UnderFront, "pods", Anchor.UnderMid, "pods");
                }
                break;
            case Theme.Heavy:
                // Heavy fixes the magazine on top as a rack, which leaves the under anchors free
                // for the bipod and grenade choices.
                p.Set("barrel", Anchor.FrontTip, "tube")
                 .Set("muzzle", Anchor.AfterBarrel, "brake")
                 .Set("magazine", Anchor.TopBack, "rack")
                 .Set("stock", Anchor.Back, "vents");
                One(p, s, "grip", Anchor.FrontTop, "handle", Anchor.Default, null);
                One(p, s, "underbarrel", Anchor.UnderFront, "bipod", Anchor.UnderMid, "bipod");
                One(p, s, "ammo", Anchor.UnderMid, "grenades", Anchor.UnderBack, "grenades");
                break;
            case Theme.Fire:
                p.Set("barrel", Anchor.FrontTip, "nozzle")
                 .Set("muzzle", Anchor.AfterBarrel, "flames")
                 .Set("magazine", Anchor.TopBack, "tank")
                 .Set("scope", Anchor.FrontTop, "pilot");
                One(p, s, "ammo", Anchor.UnderMid, "canisters", Anchor.UnderBack, "canisters");
                One(p, s, "stock", Anchor.Back, "comet", Anchor.Default, null);
                break;
            case Theme.Ice:
                p.Set("barrel", Anchor.FrontTip, "crystal")
                 .Set("muzzle", Anchor.AfterBarrel, "frostbloom")
                 .Set("stock", Anchor.Back, "icetail");
                One(p, s, "magazine", Anchor.UnderMid, "iceblock", Anchor.UnderBack, "iceblock");
                One(p, s, "ammo", Anchor.UnderMid, "shards", Anchor.UnderFront, "shards");
                One(p, s, "scope", Anchor.TopMid, "icicle", Anchor.TopBack, "icicle", Anchor.FrontTop, "icicle");
                break;
            case Theme.Organic:
                // Organic splits three ways, tested in this order: plant names, then bee names,
                // then a creature kit of tentacle, maw, heart and eyestalk for everything else.
                if (Named(n, "cactus", "plant", "leaf", "vine", "seed", "pea", "flower",
                             "grass", "lotus", "wood"))
                {
                    p.Set("barrel", Anchor.FrontTip, "branch")
                     .Set("muzzle", Anchor.AfterBarrel, "bloom")
                     .Set("stock", Anchor.Back, "roots")
                     .Set("ammo", Anchor.UnderMid, "seeds");
                    One(p, s, "scope", Anchor.TopMid, "flower", Anchor.FrontTop, "flower", Anchor.TopBack, "flower");
                    One(p, s, "magazine", Anchor.UnderMid, "seedpod", Anchor.UnderBack, "seedpod");
                    One(p, s, "underbarrel", Anchor.UnderFront, "vine", Anchor.UnderMid, "vine");
                }
                else if (Named(n, "bee", "hive", "honey", "buzz"))
                {
                    p.Set("barrel", Anchor.FrontTip, "branch")
                     .Set("muzzle", Anchor.AfterBarrel, "bloom")
                     .Set("magazine", Anchor.UnderMid, "hive")
                     .Set("stock", Anchor.Back, "tail");
                    One(p, s, "scope", Anchor.TopMid, "flower", Anchor.FrontTop, "flower");
                    One(p, s, "underbarrel", Anchor.UnderFront, "vine", Anchor.UnderFront, "jaw");
                    p.Set("ammo", Anchor.UnderMid, "seeds");
                }
                else
                {
                    p.Set("barrel", Anchor.FrontTip, "tentacle")
                     .Set("muzzle", Anchor.AfterBarrel, "maw")
                     .Set("stock", Anchor.Back, "tail")
                     .Set("core", Anchor.BodyCenter, "heart");
                    One(p, s, "scope", Anchor.TopMid, "eyestalk", Anchor.TopBack, "eyestalk", Anchor.FrontTop, "eyestalk");
                    One(p, s, "magazine", Anchor.UnderMid, "sac", Anchor.UnderBack, "sac");
                    One(p, s, "underbarrel", Anchor.UnderFront, "jaw", Anchor.UnderMid, "jaw");
                    One(p, s, "ammo", Anchor.UnderMid, "teeth", Anchor.UnderBack, "teeth");
                }
                break;
            case Theme.Bone:
                p.Set("barrel", Anchor.FrontTip, "vertebrae")
                 .Set("muzzle", Anchor.AfterBarrel, "maw")
                 .Set("magazine", Anchor.UnderMid, "ribcage")
                 .Set("stock", Anchor.Back, "spinetail")
                 .Set("ammo", Anchor.UnderBack, "teeth");
                One(p, s, "scope", Anchor.TopMid, "skull", Anchor.TopBack, "skull");
                One(p, s, "underbarrel", Anchor.UnderFront, "jaw", Anchor.UnderMid, "jaw");
                break;
            case Theme.Arcane:
                // Blade names turn the barrel into a blade with a crossguard at the hilt. Other
                // Arcane guns get a crystal barrel and an orb or halo scope.
                if (Named(n, "sword", "excalib", "blade", "sabre", "saber", "glaive",
                             "trident", "javelin", "knight", "katana", "lance", "vorpal"))
                {
                    p.Set("barrel", Anchor.FrontTip, "blade")
                     .Set("grip", Anchor.Hilt, "crossguard")
                     .Set("scope", Anchor.FloatAbove, "halo")
                     .Set("muzzle", Anchor.AfterBarrel, "flare")
                     .Set("stock", Anchor.Back, "ribbon")
                     .Set("core", Anchor.BodyCenter, "gem");
                    One(p, s, "magazine", Anchor.UnderMid, "potion", Anchor.UnderBack, "potion");
                    One(p, s, "ammo", Anchor.UnderMid, "beads", Anchor.UnderBack, "beads");
                }
                else
                {
                    p.Set("barrel", Anchor.FrontTip, "crystal")
                     .Set("muzzle", Anchor.AfterBarrel, "flare")
                     .Set("core", Anchor.BodyCenter, "gem");
                    One(p, s, "scope", Anchor.FloatAbove, "orb", Anchor.FloatAbove, "halo", Anchor.TopMid, "orb");
                    One(p, s, "magazine", Anchor.UnderMid, "potion", Anchor.UnderBack, "potion");
                    One(p, s, "stock", Anchor.Back, "ribbon", Anchor.Default, null);
                    One(p, s, "ammo", Anchor.UnderMid, "beads", Anchor.UnderBack, "beads");
                }
                break;
            case Theme.Royal:
                // Royal fixes scepter, crown, cape and gem, and leaves only the magazine and ammo
                // to One.
                p.Set("barrel", Anchor.FrontTip, "scepter")
                 .Set("muzzle", Anchor.AfterBarrel, "flare")
                 .Set("scope", Anchor.TopMid, "crown")
                 .Set("stock", Anchor.Back, "cape")
                 .Set("core", Anchor.BodyCenter, "gem");
                One(p, s, "magazine", Anchor.UnderMid, "jewelbox", Anchor.UnderBack, "jewelbox");
                One(p, s, "ammo", Anchor.UnderMid, "pearls", Anchor.UnderBack, "pearls");
                break;
            case Theme.Junk:
                p.Set("barrel", Anchor.FrontTip, "pipe")
                 .Set("muzzle", Anchor.AfterBarrel, "tincan")
                 .Set("stock", Anchor.Back, "plank");
                One(p, s, "scope", Anchor.TopMid, "bottle", Anchor.TopBack, "bottle", Anchor.FrontTop, "bottle");
                One(p, s, "magazine", Anchor.UnderMid, "can", Anchor.UnderBack, "can");
                One(p, s, "ammo", Anchor.UnderMid, "nails", Anchor.UnderBack, "nails");
                One(p, s, "underbarrel", Anchor.UnderFront, "spring", Anchor.UnderMid, "spring");
                break;
            case Theme.Toy:
                p.Set("barrel", Anchor.FrontTip, "toy")
                 .Set("muzzle", Anchor.AfterBarrel, "cork")
                 .Set("stock", Anchor.Back, "windup");
                One(p, s, "scope", Anchor.TopMid, "periscope", Anchor.TopMid, "propeller", Anchor.TopBack, "propeller");
                One(p, s, "magazine", Anchor.UnderMid, "gumball", Anchor.UnderBack, "gumball");
                One(p, s, "ammo", Anchor.UnderMid, "darts", Anchor.UnderBack, "darts");
                One(p, s, "underbarrel", Anchor.UnderFront, "glove", Anchor.UnderFront, "spring");
                break;
            case Theme.Frontier:
                // Order decides the kit: bow names first, then the double-barrel flag, then narrow
                // width or revolver names, and otherwise a rifle. Because && binds tighter than
                // ||, the third test passes for any gun 1 to 17 px wide or any revolver-like name.
                // A 16 px wide gun with Double set therefore gets a saddle, not a cylinder.
                if (Named(n, "bow", "crossbow", "huntsman", "arbalest"))
                {
                    // a bow: a bolt for a barrel, a quiver on top, a bandolier by the stock
                    p.Set("barrel", Anchor.FrontTip, "bolt")
                     .Set("muzzle", Anchor.AfterBarrel, "flare")
                     .Set("magazine", Anchor.TopBack, "quiver")
                     .Set("ammo", Anchor.StockSide, "bandolier");
                    One(p, s, "scope", Anchor.TopMid, "spyglass", Anchor.Default, null);
                }
                else if (st.Double)
                {
                    p.Set("muzzle", Anchor.AfterBarrel, "bell")
                     .Set("magazine", Anchor.BodySide, "saddle")
                     .Set("ammo", Anchor.StockSide, "bandolier");
                    One(p, s, "scope", Anchor.TopMid, "spyglass", Anchor.Default, null);
                }
                else if (st.GunW > 0 && st.GunW <= 17 || Named(n, "revolver", "colt",
                             "saa", "magnum", "special", "judge", "derringer", "pistol", "peacemaker"))
                {
                    // a revolver: the magazine is a cylinder on its side
                    p.Set("muzzle", Anchor.AfterBarrel, "bell")
                     .Set("magazine", Anchor.BodySide, "cylinder");
                    One(p, s, "ammo", Anchor.UnderMid, "gunbelt", Anchor.UnderBack, "gunbelt");
                    // The revolver's scope is a top spyglass or a null form at one of two anchors.
                    One(p, s, "scope", Anchor.TopMid, "spyglass", Anchor.Default, null, Anchor.FrontTop, null);
                }
                else
                {
                    // a rifle: tube magazine under the barrel and a lever grip
                    p.Set("muzzle", Anchor.AfterBarrel, "bell")
                     .Set("magazine", Anchor.BelowParallel, "tubemag")
                     .Set("grip", Anchor.UnderBack, "lever");
                    // The rifle's ammo is a gunbelt underneath or a bandolier on the stock side.
                    One(p, s, "ammo", Anchor.UnderMid, "gunbelt", Anchor.StockSide, "bandolier");
                    One(p, s, "scope", Anchor.TopMid, "spyglass", Anchor.TopBack, "spyglass");
                }
                break;
            case Theme.Military:
                // Every Military gun gets a suppressor before the split.
                p.Set("muzzle", Anchor.AfterBarrel, "suppressor");
                // Width is tested before the sniper names, so a gun 17 px wide or narrower counts
                // as a sidearm even if its name says "rifle". GunW > 0 keeps a zero width out of
                // this branch.
                if (st.GunW > 0 && st.GunW <= 17)
                {
                    // a slim sidearm: no magazine, a sight on the top edge, a foregrip
                    p.Set("magazine", Anchor.UnderBack, null)
                     .Set("scope", Anchor.FrontTop, "reddot")
                     .Set("ammo", Anchor.UnderMid, "gunbelt");
                    One(p, s, "underbarrel", Anchor.UnderFront, "foregrip", Anchor.Default, null);
                }
                else if (Named(n, "sniper", "a.w.p", "awp", "m1 ", "marksman",
                                  "crestfaller", "huntsman", "rifle"))
                    {
                        // Snipers, like sidearms, set a null magazine form at UnderBack, instead
                        // of the banana choice the other military guns get.
                        p.Set("magazine", Anchor.UnderBack, null)
                         .Set("underbarrel", Anchor.UnderFront, "bipod")
                         .Set("ammo", Anchor.UnderMid, "gunbelt");
                        One(p, s, "scope", Anchor.Default, null, Anchor.TopBack, null);    // mount its own scope or stand down
                        One(p, s, "stock", Anchor.Back, "skeleton", Anchor.Default, null);
                    }
                else
                {
                    One(p, s, "magazine", Anchor.UnderMid, "banana", Anchor.UnderBack, "banana");
                    One(p, s, "scope", Anchor.TopMid, "reddot", Anchor.Default, null, Anchor.TopBack, "reddot");
                    One(p, s, "stock", Anchor.Back, "skeleton", Anchor.Default, null);
                    One(p, s, "underbarrel", Anchor.UnderFront, "foregrip", Anchor.UnderMid, "foregrip");
                    One(p, s, "ammo", Anchor.UnderBack, "grenades", Anchor.UnderMid, "grenades");
                }
                break;
            }

            // Frontier plans revolvers itself and Music is left alone. For Theme.Default, which
            // the switch left empty, this adds the frontier revolver muzzle, ammo and scope. Every
            // other theme keeps its parts and only trades its magazine for a side cylinder.
            if (IsRevolver(n) && st.Theme != Theme.Frontier && st.Theme != Theme.Music)
            {
                if (st.Theme == Theme.Default)
                {
                    p.Set("muzzle", Anchor.AfterBarrel, "bell");
                    One(p, s, "ammo", Anchor.UnderMid, "gunbelt", Anchor.UnderBack, "gunbelt");
                    One(p, s, "scope", Anchor.TopMid, "spyglass", Anchor.Default, null, Anchor.FrontTop, null);
                }
                p.Set("magazine", Anchor.BodySide, "cylinder");
                p.Name += "+revolver";
            }

            // a gun that sits on a loop wears rings, an orbit and jets from the loop
            if (loop && st.Theme != Theme.Music)
            {
                // These three slots are overwritten whatever the theme chose. A Heavy gun with a
                // loop thus swaps its tube for rings and its brake for jets.
                p.Set("barrel", Anchor.AroundFront, "rings")
                 .Set("ammo", Anchor.Orbit, "orbit")
                 .Set("muzzle", Anchor.FrontCenter, "jets");
                // The underbarrel and core are only filled when still empty, so a theme's own jaw,
                // bipod or reactor survives.
                if (p.FormOf("underbarrel") == null) p.Set("underbarrel", Anchor.BulbUnder, "claw");
                if (p.FormOf("core") == null) p.Set("core", Anchor.FrontCenter, "spark");
                p.Name += "+bulb";
            }

            // The charm is placed last so it sees the finished plan, and only when no charm anchor
            // other than Default has been planned.
            if (p.AnchorOf("charm") == Anchor.Default)
                One(p, s, "charm", Anchor.UnderBack, null, Anchor.UnderFront, null, Anchor.Default, null);

            return p;
        }

        // ---- the loop, read off the frame

        /// Looks for the largest circle (radius 12 down to 5) flush with the
        /// gun's front whose outline the silhouette follows on at least 85% of
        /// its columns.
        internal static void FindBulb(ref Style st)
        {
            // Reset first, so an early return or a failed search reads as no loop to PlanFor.
            st.BulbR = 0f;
            // Needs the column arrays from ReadGun and a found front edge.
            if (st.TopAt == null || st.FrontX < 0) return;
            // Starting at the front column, mr walks right over consecutive non-empty columns.
            // With FrontX 40, columns 41 and 42 filled and 43 empty, mr ends at 42.
            int w = st.TopAt.Length, mr = st.FrontX;
            while (mr + 1 < w && st.TopAt[mr + 1] >= 0) mr++;
            // Height is the tallest single column span, BotAt - TopAt + 1, not the sprite height.
            int height = 0;
            for (int x = 0; x < w; x++)
                if (st.TopAt[x] >= 0) height = Math.Max(height, st.BotAt[x] - st.TopAt[x] + 1);
            // Radii are tried from largest to smallest in half-pixel steps, and the first that
            // fits wins. Height 18 starts at r = 9. A height below 10 gives a start under 5, so
            // the loop body never runs and no loop is found.
            for (float r = Math.Min(12f, height / 2f); r >= 5f; r -= 0.5f)
            {
                // The circle's right edge lands on mr + 1, the boundary just past the last column.
                // With mr 42 and r 9 this gives cx0 = 34.
                float cx0 = mr + 1 - r;                             // circle center column, flush right
                float bestFill = 0f, bestCy = 0f;
                // The centre row is scanned in half steps from touching row 0 to 2 rows beyond the
                // tallest span.
                for (float cy = r; cy <= height + 2 - r; cy += 0.5f)
                {
                    int span = 0, solid = 0;
                    // Only columns from the centre to the right edge are tested, so only the
                    // circle's front half has to match the silhouette.
                    for (int x = Math.Max(0, (int)Math.Ceiling(cx0)); x <= mr; x++)
                    {
                        // Distances are measured from the pixel's centre, x + 0.5.
                        float dx = x + 0.5f - cx0;
                        if (dx * dx >= r * r) continue;
                        // Half is the circle's half-height at this column, so the expected top is
                        // cy - half and the expected bottom is cy + half.
                        float half = (float)Math.Sqrt(r * r - dx * dx);
                        span++;
                        // A column matches when its top row and its bottom boundary (BotAt + 1)
                        // both lie within 1.1 rows of the circle.
                        if (st.TopAt[x] >= 0 && Math.Abs(st.TopAt[x] - (cy - half)) <= 1.1f
                            && Math.Abs(st.BotAt[x] + 1 - (cy + half)) <= 1.1f)
                            solid++;
                    }
                    // A circle pushed mostly off the left side of the frame tests too few columns
                    // to judge.
                    if (span < 3) continue;
                    float fill = (float)solid / span;
                    // Strict > keeps the lowest centre row among equal fills.
                    if (fill > bestFill) { bestFill = fill; bestCy = cy; }
                }
                // At least 85% of the tested columns must match. With 9 columns, 8 matches (0.89)
                // pass and 7 (0.78) fail.
                if (bestFill >= 0.85f)
                {
                    st.BulbX = cx0; st.BulbY = bestCy; st.BulbR = r;
                    return;
                }
            }
        }

        // ---- reading the gun -------------------------------------------------

        /// Reads palette, front and back edges, per-column silhouette, theme,
        /// loop and double-barrel flag off the sprite, then plans its parts.
        public static Style ReadGun(int w, int h, uint[] px, float bx, float by,
            string names, string gunClass, int seed)
        {
            // FrontX and BackX start at -1 to mean not found, which FindBulb checks.
            var st = new Style { Seed = seed, GunW = w, GunH = h, FrontX = -1, BackX = -1 };

            var buckets = new Dictionary<uint, int>();
            var dark = new Dictionary<uint, int>();   // deep near-blacks, counted separately
            int opaque = 0;
            foreach (uint raw in px)
            {
                // Pixels with alpha below 128 are skipped, the same cut IsSolid uses.
                if (raw >> 24 < 128) continue;
                opaque++;
                // Alpha is forced to full, so one color drawn at different opacities counts once.
                uint c = raw | 0xFF000000;
                // Near-black pixels are counted by exact color. All others are bucketed by
                // dropping the low 3 bits of each channel, so channels 0x7B and 0x7F both land on
                // 0x78.
                if (Luma(c) < 0.12f) { int dc0; dark.TryGetValue(c, out dc0); dark[c] = dc0 + 1; }
                else { uint q0 = 0xFF000000 | (c & 0xF8F8F8); int qc; buckets.TryGetValue(q0, out qc); buckets[q0] = qc + 1; }
            }
            int top = 0;
            // Outline becomes the most frequent near-black color, and keeps its default when the
            // sprite has none.
            foreach (var kv in dark) if (kv.Value > top) { top = kv.Value; st.Outline = kv.Key; }
            bool wood = false, gold = false, neon = false;
            if (buckets.Count > 0)
            {
                uint body = 0; int bodyN = 0;
                // Body is the most frequent non-dark bucket.
                foreach (var kv in buckets) if (kv.Value > bodyN) { bodyN = kv.Value; body = kv.Key; }
                st.Body = body;
                uint grey = 0; int greyN = 0;
                // The darker shade is the most frequent bucket below 80% of the body's luma. A
                // found key always carries full alpha, so 0 means none qualified and a darkened
                // body is used instead.
                foreach (var kv in buckets)
                    if (kv.Value > greyN && Luma(kv.Key) < Luma(body) * 0.8f) { greyN = kv.Value; grey = kv.Key; }
                st.Dark = grey != 0 ? grey : Dark(body, 0.35f);
                uint accent = 0; float best = 0f;
                foreach (var kv in buckets)
                {
                    // Buckets seen once, or within an RGB distance of 60 from the body, cannot
                    // become the accent.
                    if (kv.Value < 2 || ColDist(kv.Key, body) < 60f) continue;
                    // Saturation times brightness times the square root of the count favours vivid
                    // colors over sheer area: a count of 4 adds a factor of 2 and a count of 16 a
                    // factor of 4. Accent stays 0 if nothing qualifies.
                    float score = Sat(kv.Key) * MaxC(kv.Key) * (float)Math.Sqrt(kv.Value);
                    if (score > best) { best = score; accent = kv.Key; }
                }
                st.Accent = accent;

                // The shares are taken over non-dark opaque pixels only. Hue is in degrees, so
                // wood is 15 to 42 and gold 40 to 58; hues of 40 to 42 can count toward both.
                int woodPx = 0, goldPx = 0, neonPx = 0, all = 0;
                foreach (var kv in buckets)
                {
                    float h0 = HueOf(kv.Key), s = Sat(kv.Key), mg = MaxC(kv.Key);
                    all += kv.Value;
                    if (h0 >= 15f && h0 <= 42f && s > .30f && s < .85f && mg > .25f && mg < .75f) woodPx += kv.Value;
                    if (h0 >= 40f && h0 <= 58f && s > .45f && mg > .70f) goldPx += kv.Value;
                    if (s > .55f && mg > .90f && (h0 < 15f || h0 > 150f)) neonPx += kv.Value;
                }
                // A sprite is wood above a 30% share, gold above 35% and neon above 12%. These
                // flags go only to ThemeFor.
                wood = woodPx > all * 0.3f;
                gold = goldPx > all * 0.35f;
                neon = neonPx > all * 0.12f;
            }

            // the front edge: from the given point, walk forward while the body continues
            int ky = Clamp((int)Math.Floor(by), 0, Math.Max(0, h - 1));
            // Starting from the given point, the walk goes right while any of the three rows
            // around ky is solid in the next column, so a one-row step in the edge does not stop
            // it.
            int kx = Clamp((int)Math.Floor(bx), 0, Math.Max(0, w - 1));
            while (kx + 1 < w && (IsSolid(px, w, h, kx + 1, ky) || IsSolid(px, w, h, kx + 1, ky - 1)
                                  || IsSolid(px, w, h, kx + 1, ky + 1))) kx++;
            // Run scans back leftward from there to find the front column and up to 7 of its
            // colors. FrontH is that count plus 2, so at most 9.
            st.FrontRows = Run(w, h, px, kx, -1, ky, out int fx, out int fa, out int fb);
            st.FrontH = st.FrontRows != null ? st.FrontRows.Length + 2 : 0;
            // FrontY is the middle of the front's solid run: rows 10 to 15 give (10 + 15 + 1) / 2
            // = 13.
            if (st.FrontRows != null) { st.FrontX = fx; st.FrontY = (fa + fb + 1) / 2f; }
            // The back edge is the first column from the left with solid pixels near the front's
            // row, or near ky when there is no front.
            if (Run(w, h, px, 0, 1, st.FrontRows != null ? (int)st.FrontY : ky, out int bk, out _, out _) != null)
                st.BackX = bk;

            // per column: the topmost and bottommost solid row, -1 for an empty column
            st.TopAt = new int[w];
            // These arrays are what FindBulb reads, so they must be filled before it is called.
            st.BotAt = new int[w];
            for (int x = 0; x < w; x++)
            {
                st.TopAt[x] = st.BotAt[x] = -1;
                for (int y = 0; y < h; y++) if (IsSolid(px, w, h, x, y))
                {
                    if (st.TopAt[x] < 0) st.TopAt[x] = y;
                    st.BotAt[x] = y;
                }
            }

            // Theme, loop and the double flag are all set before PlanFor, which reads each of
            // them.
            st.Theme = ThemeFor(names, gunClass, wood, gold, neon);
            FindBulb(ref st);                       // the loop, if any
            string q = (names ?? "").ToLowerInvariant();
            // Double is set by the class name compared case-insensitively, or by any of four words
            // in the names.
            st.Double = string.Equals(gunClass, "SHOTGUN", StringComparison.OrdinalIgnoreCase)
                || q.Contains("shotgun") || q.Contains("double") || q.Contains("sawed")
                || q.Contains("blunderbuss");
            st.Plan = PlanFor(st, names);
            return st;
        }

        /// <summary>
        /// Walks columns from x0 in steps of dx and returns the colors of the first column that has
        /// a solid pixel within 3 rows of row. The out values give that column and its top and
        /// bottom rows, or stay -1 when the result is null.
        /// </summary>
        private static uint[] Run(int w, int h, uint[] px, int x0, int dx, int row,
            out int rx, out int ra, out int rb)
        {
            rx = ra = rb = -1;
            for (int x = x0; x >= 0 && x < w; x += dx)
            {
                int yy = -1;
                // At each distance the row above is checked before the row below, so an upward hit
                // wins a tie.
                for (int dy = 0; dy <= 3 && yy < 0; dy++)
                    if (IsSolid(px, w, h, x, row - dy)) yy = row - dy;
                    else if (IsSolid(px, w, h, x, row + dy)) yy = row + dy;
                if (yy < 0) continue;
                int a = yy, b = yy;                 // the whole edge column, not just the scan hit
                while (IsSolid(px, w, h, x, a - 1)) a--;
                while (IsSolid(px, w, h, x, b + 1)) b++;
                var cols = new List<uint>();
                for (int y = a; y <= b; y++)
                {
                    // The index is in range because a and b were reached only through IsSolid's
                    // bounds checks.
                    uint c2 = px[y * w + x] | 0xFF000000;
                    if ((y == a || y == b) && Luma(c2) < 0.12f) continue;   // skip a dark outline at either end
                    cols.Add(c2);
                }
                // A column that holds only outline pixels is passed over and the walk goes on.
                if (cols.Count == 0) continue;
                // Trimming alternates top and bottom and keeps the middle. Ten colors lose the
                // first, then the last, then the first again, ending with 7.
                while (cols.Count > 7)
                {
                    cols.RemoveAt(0);
                    if (cols.Count > 7) cols.RemoveAt(cols.Count - 1);
                }
                rx = x; ra = a; rb = b;
                return cols.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Coordinates outside the frame count as empty, so callers may probe neighbours such as ky
        /// - 1 without checking bounds.
        /// </summary>
        private static bool IsSolid(uint[] px, int w, int h, int x, int y) =>
            x >= 0 && y >= 0 && x < w && y < h && px[y * w + x] >> 24 >= 128u;

        /// <summary>
        /// Euclidean distance over the red, green and blue channels, ignoring alpha, from 0 up to
        /// about 441.7.
        /// </summary>
        private static float ColDist(uint a, uint b)
        {
            uint dr = (uint)((a >> 16 & 0xFF) - (b >> 16 & 0xFF));
            int dg = (int)(a >> 8 & 0xFF) - (int)(b >> 8 & 0xFF);
            int db = (int)(a & 0xFF) - (int)(b & 0xFF);
            return (float)Math.Sqrt(dr * dr + dg * dg + db * db);
        }

        /// <summary>
        /// The brightest channel, scaled to 0 to 1.
        /// </summary>
        private static float MaxC(uint c) => Math.Max(c >> 16 & 0xFF, Math.Max(c >> 8 & 0xFF, c & 0xFF)) / 255f;

        /// <summary>
        /// HSV hue in degrees, in the range 0 to under 360. Pure orange (1, 0.5, 0) has red as its
        /// maximum, so (0.5 - 0) / 1 × 60 gives 30, inside the wood range.
        /// </summary>
        private static float HueOf(uint c)
        {
            float r = (c >> 16 & 0xFF) / 255f, g = (c >> 8 & 0xFF) / 255f, b = (c & 0xFF) / 255f;
            float mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
            float d = mx - mn;
            // A grey pixel has hue 0. The neon test also needs saturation above .55, so greys
            // never count toward it.
            if (d <= 0f) return 0f;
            // When red is the maximum and blue exceeds green the result is negative, and it is
            // wrapped into range by adding 360.
            float h = mx == r ? (g - b) / d : mx == g ? 2f + (b - r) / d : 4f + (r - g) / d;
            h *= 60f;
            return h < 0f ? h + 360f : h;
        }
    }
}
