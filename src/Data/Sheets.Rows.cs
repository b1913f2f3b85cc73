namespace GungeonRounds.Data
{
    /// <summary>
    /// The rows of every table, assigned once in the static constructor. Nothing here reads
    /// another class, so the tables are ready before any reader touches them.
    /// </summary>
    public static partial class Sheets
    {
        static Sheets()
        {
            // Six chambers, by depth. Each enemy multiplier compounds with the endless loop.
            Chambers = new ChambersRow[]
            {
                new ChambersRow { Id = "keep", Order = 1, Name = "The Keep", DungeonPrefab = "Base_Castle", Scene = "tt_castle", EnemyTierMax = 2, EnemyHpMult = 1f, EnemyDamageMult = 1f },
                new ChambersRow { Id = "proper", Order = 2, Name = "Gungeon Proper", DungeonPrefab = "Base_Gungeon", Scene = "tt5", EnemyTierMax = 3, EnemyHpMult = 1.15f, EnemyDamageMult = 1.05f },
                new ChambersRow { Id = "mines", Order = 3, Name = "Black Powder Mine", DungeonPrefab = "Base_Mines", Scene = "tt_mines", EnemyTierMax = 3, EnemyHpMult = 1.3f, EnemyDamageMult = 1.1f },
                new ChambersRow { Id = "hollow", Order = 4, Name = "The Hollow", DungeonPrefab = "Base_Catacombs", Scene = "tt_catacombs", EnemyTierMax = 4, EnemyHpMult = 1.45f, EnemyDamageMult = 1.15f },
                new ChambersRow { Id = "forge", Order = 5, Name = "The Forge", DungeonPrefab = "Base_Forge", Scene = "tt_forge", EnemyTierMax = 4, EnemyHpMult = 1.6f, EnemyDamageMult = 1.2f },
                new ChambersRow { Id = "bullet_hell", Order = 6, Name = "Bullet Hell", DungeonPrefab = "Base_BulletHell", Scene = "tt_bullethell", EnemyTierMax = 5, EnemyHpMult = 1.8f, EnemyDamageMult = 1.3f },
            };

            // Monster kinds per chamber; Tier is capped by the wave and the chamber, Money is the coin drop.
            Enemies = new EnemiesRow[]
            {
                new EnemiesRow { Id = "bullet_kin", Guid = "01972dee89fc4404a5c408d50007dad5", Name = "Bullet Kin", Money = 3, Weight = 10, Tier = 1, Chambers = new[] { "keep", "proper", "mines", "hollow", "forge", "bullet_hell" } },
                new EnemiesRow { Id = "bandana_kin", Guid = "e62aaa9789862219e8974e66d46cc30a", Name = "Bandana Bullet Kin", Money = 3, Weight = 6, Tier = 1, Chambers = new[] { "keep", "proper", "mines" } },
                new EnemiesRow { Id = "bullat", Guid = "a2260ff298e6573cc6695899ab7d2988", Name = "Bullat", Money = 2, Weight = 4, Tier = 1, Chambers = new[] { "keep", "hollow" } },
                new EnemiesRow { Id = "red_shotgun_kin", Guid = "aaf75b8a8ff3bfd4ca1f4488226a8eaa", Name = "Red Shotgun Kin", Money = 5, Weight = 5, Tier = 2, Chambers = new[] { "keep", "proper", "mines", "hollow" } },
                new EnemiesRow { Id = "blobulon", Guid = "5edae12c63034569e5b29f5e8b2cd634", Name = "Blobulon", Money = 4, Weight = 4, Tier = 2, Chambers = new[] { "keep", "proper" } },
                new EnemiesRow { Id = "veteran_kin", Guid = "0fddb0690a1e64872cebaf7717896291", Name = "Veteran Bullet Kin", Money = 4, Weight = 5, Tier = 2, Chambers = new[] { "mines", "forge", "bullet_hell" } },
                new EnemiesRow { Id = "skullet", Guid = "a4e7b231a5bf1a22da86ce530d570c6b", Name = "Skullet", Money = 3, Weight = 5, Tier = 2, Chambers = new[] { "hollow", "bullet_hell" } },
                new EnemiesRow { Id = "blue_shotgun_kin", Guid = "b75dda4c17f3e5572e553202dd5480eb", Name = "Blue Shotgun Kin", Money = 6, Weight = 4, Tier = 3, Chambers = new[] { "proper", "hollow", "forge" } },
                new EnemiesRow { Id = "cubulon", Guid = "39c9d5ad6031314f3968e3df623afd25", Name = "Cubulon", Money = 6, Weight = 3, Tier = 3, Chambers = new[] { "proper", "mines" } },
                new EnemiesRow { Id = "fungun", Guid = "1e24db1ec703f6547d4f00488ba88671", Name = "Fungun", Money = 6, Weight = 3, Tier = 3, Chambers = new[] { "mines", "proper" } },
                new EnemiesRow { Id = "bookllet", Guid = "4f874756a57792702f78dc8814a7f328", Name = "Bookllet", Money = 6, Weight = 3, Tier = 3, Chambers = new[] { "proper", "mines", "forge" } },
                new EnemiesRow { Id = "mountain_cube", Guid = "c3cba2900b8042c93b69b3e529742ed5", Name = "Mountain Cube", Money = 7, Weight = 3, Tier = 3, Chambers = new[] { "hollow", "mines" } },
                new EnemiesRow { Id = "gunjurer", Guid = "f266f0c2f0eef4685036ff9afcf723b2", Name = "Gunjurer", Money = 9, Weight = 2, Tier = 4, Chambers = new[] { "hollow", "forge", "bullet_hell" } },
                new EnemiesRow { Id = "gun_nut", Guid = "1d15443553589b872ddd799daf104ae5", Name = "Gun Nut", Money = 10, Weight = 2, Tier = 4, Chambers = new[] { "forge", "bullet_hell", "hollow" } },
                new EnemiesRow { Id = "lead_maiden", Guid = "051f45573beb6a84d35e710ab903a707", Name = "Lead Maiden", Money = 12, Weight = 1, Tier = 5, Chambers = new[] { "forge", "bullet_hell" } },
            };

            Bosses = new BossesRow[0];

            // Multiplier columns (Damage .. BlankRecharge) left at 0 change nothing; Reload, Accuracy and
            // BlankRecharge below 1 are better. Fx is the effect key the combat code tests; Tint and Trail
            // are "none" when unset.
            Cards = new CardsRow[]
            {
                new CardsRow { Id = "big_bore", Name = "Big Bore", Rarity = "common", Part = "barrel", Color = "offense", Price = 25, Role = "stat", Damage = 1.3f, RateOfFire = 0.9f, BulletScale = 1.3f, Tint = "none", Trail = "none", Description = "Bigger, harder-hitting bullets, fired a little slower." },
                new CardsRow { Id = "big_iron", Name = "Big Iron", Rarity = "rare", Part = "barrel", Color = "offense", Price = 60, Role = "build", Damage = 1.1f, Range = 1.2f, Fx = "railgun", Tint = "none", Trail = "none", Description = "A shot fired after 0.6 s of quiet is a piercing rail at triple damage." },
                new CardsRow { Id = "mirror_chamber", Name = "Mirror Chamber", Rarity = "epic", Part = "barrel", Color = "chaos", Price = 85, Role = "build", Mirror = 1, Tint = "none", Trail = "none", Description = "Every shot is mirrored backwards; more copies add side and star shots.", BeamDesc = "Your beam also fires backwards; more copies add side and star beams." },
                new CardsRow { Id = "drill_bit", Name = "Drill Bit", Rarity = "uncommon", Part = "barrel", Color = "offense", Price = 40, Role = "stat", PierceAdd = 1f, Fx = "armor_pierce", Tint = "none", Trail = "none", Description = "Shots pierce one more target and cut through damage reduction." },
                new CardsRow { Id = "leech_barrel", Name = "Leech Barrel", Rarity = "uncommon", Part = "barrel", Color = "defense", Price = 40, Role = "utility", Fx = "blood_feed", Tint = "#c8283c", Trail = "none", Description = "Each hit heals 2 HP, up to 8 HP a second." },
                new CardsRow { Id = "frostfire_barrel", Name = "Frostfire Barrel", Rarity = "rare", Part = "barrel", Color = "offense", Price = 60, Role = "stat", Burn = 0.3f, Chill = 0.3f, Tint = "#c07ad8", Trail = "none", Description = "Shots both burn and chill." },
                new CardsRow { Id = "serpent_barrel", Name = "Serpent Barrel", Rarity = "uncommon", Part = "barrel", Color = "chaos", Price = 40, Role = "stat", Damage = 1.1f, Wave = 20f, Tint = "none", Trail = "none", Description = "Shots snake from side to side, with a little more damage.", BeamDesc = "Your beam sways from side to side." },
                new CardsRow { Id = "boomerang_barrel", Name = "Boomerang Barrel", Rarity = "rare", Part = "barrel", Color = "chaos", Price = 60, Role = "build", Boomerang = 1, Tint = "none", Trail = "none", Description = "Shots fly out and come back to you, hitting again on the way.", BeamDesc = "A bead runs out along your beam and back." },
                new CardsRow { Id = "rifled_barrel", Name = "Rifled Barrel", Rarity = "common", Part = "barrel", Color = "offense", Price = 25, Role = "stat", ProjectileSpeed = 1.2f, Range = 1.15f, Accuracy = 0.7f, Tint = "none", Trail = "none", Description = "Tighter, faster, longer-reaching shots." },
                new CardsRow { Id = "tri_barrel", Name = "Tri-Barrel", Rarity = "rare", Part = "barrel", Color = "offense", Price = 60, Role = "stat", Damage = 0.8f, ExtraProjectiles = 2f, Tint = "none", Trail = "none", Description = "Two extra bullets per shot, each a little weaker." },
                new CardsRow { Id = "cannon", Name = "Cannon", Rarity = "rare", Part = "barrel", Color = "offense", Price = 60, Role = "build", Fx = "cannon", Tint = "none", Trail = "none", Description = "Every 4th shot is a slow, heavy cannonball that explodes." },
                new CardsRow { Id = "echo_shot", Name = "Echo Shot", Rarity = "uncommon", Part = "barrel", Color = "offense", Price = 40, Role = "utility", Fx = "echo_shot", Tint = "#bfa6ff", Trail = "none", Description = "Each shot repeats itself at half damage 0.3 s later." },
                new CardsRow { Id = "harpoon", Name = "Harpoon", Rarity = "uncommon", Part = "barrel", Color = "offense", Price = 40, Role = "utility", Fx = "harpoon", Tint = "none", Trail = "none", Description = "Every 5th shot is a fast harpoon that pierces everything." },
                new CardsRow { Id = "twin", Name = "Twin", Rarity = "epic", Part = "barrel", Color = "offense", Price = 85, Role = "build", Fx = "twin", Tint = "none", Trail = "none", Description = "Every shot fires a twin bullet beside it." },
                new CardsRow { Id = "kinetic_muzzle", Name = "Kinetic Muzzle", Rarity = "common", Part = "muzzle", Color = "offense", Price = 25, Role = "stat", ProjectileSpeed = 1.15f, Knockback = 1.5f, Tint = "none", Trail = "none", Description = "Faster shots that knock targets back harder." },
                new CardsRow { Id = "buckshot_choke", Name = "Buckshot Choke", Rarity = "uncommon", Part = "muzzle", Color = "offense", Price = 40, Role = "stat", Range = 0.8f, Accuracy = 1.3f, ExtraProjectiles = 2f, Tint = "none", Trail = "none", Description = "Two extra pellets per shot, with more spread and less range." },
                new CardsRow { Id = "spray_nozzle", Name = "Spray Nozzle", Rarity = "uncommon", Part = "muzzle", Color = "offense", Price = 40, Role = "utility", Fx = "flamer", Tint = "#ff7a2a", Trail = "none", Description = "Each shot also spits a short burning flame." },
                new CardsRow { Id = "dragons_breath", Name = "Dragon's Breath", Rarity = "rare", Part = "muzzle", Color = "offense", Price = 60, Role = "stat", ExtraProjectiles = 1f, Burn = 0.5f, Tint = "#ff7a2a", Trail = "#ff4a1a", Description = "An extra pellet per shot, and every shot sets targets alight." },
                new CardsRow { Id = "point_blank_choke", Name = "Point-Blank Choke", Rarity = "uncommon", Part = "muzzle", Color = "offense", Price = 40, Role = "stat", PointBlank = 0.4f, Tint = "none", Trail = "none", Description = "+40% damage within 4 tiles, less at long range." },
                new CardsRow { Id = "thunderclap", Name = "Thunderclap", Rarity = "rare", Part = "muzzle", Color = "offense", Price = 60, Role = "utility", Fx = "thunderclap", Tint = "none", Trail = "none", Description = "Hits set off a small thunderclap that hurts everything around." },
                new CardsRow { Id = "laser_sight", Name = "Laser Sight", Rarity = "common", Part = "scope", Color = "offense", Price = 25, Role = "stat", ProjectileSpeed = 1.1f, Accuracy = 0.6f, Tint = "none", Trail = "none", Description = "Much tighter spread and slightly faster shots." },
                new CardsRow { Id = "seeker_chip", Name = "Seeker Chip", Rarity = "uncommon", Part = "scope", Color = "utility", Price = 40, Role = "stat", Homing = 0.6f, Tint = "none", Trail = "none", Description = "Shots curve toward the nearest target." },
                new CardsRow { Id = "puppeteer_chip", Name = "Puppeteer Chip", Rarity = "rare", Part = "scope", Color = "utility", Price = 60, Role = "build", Guidance = 0.5f, Fx = "smart", Tint = "none", Trail = "none", Description = "Shots follow your aim, pause, then dart at the nearest target." },
                new CardsRow { Id = "marksman_scope", Name = "Marksman Scope", Rarity = "uncommon", Part = "scope", Color = "offense", Price = 40, Role = "stat", Range = 1.2f, Fx = "sniper", Tint = "none", Trail = "none", Description = "+60% damage on hits 10 or more tiles away, and more range." },
                new CardsRow { Id = "lucky_seven", Name = "Lucky Seven", Rarity = "uncommon", Part = "scope", Color = "offense", Price = 40, Role = "stat", CritEvery = 7, Tint = "none", Trail = "none", Description = "Every 7th shot is a critical hit.", BeamDesc = "Every 7th beam tick is a critical hit." },
                new CardsRow { Id = "executioner_scope", Name = "Executioner Scope", Rarity = "rare", Part = "scope", Color = "offense", Price = 60, Role = "stat", Execute = 0.4f, Tint = "none", Trail = "none", Description = "+40% damage against targets under 30% health." },
                new CardsRow { Id = "thermal_scope", Name = "Thermal Scope", Rarity = "uncommon", Part = "scope", Color = "utility", Price = 40, Role = "stat", Fx = "heat_seek", Tint = "#ff8a5a", Trail = "none", Description = "Shots lock on and home in hard." },
                new CardsRow { Id = "hunter", Name = "Hunter's Mark", Rarity = "uncommon", Part = "scope", Color = "offense", Price = 40, Role = "utility", Fx = "hunter", Tint = "none", Trail = "none", Description = "+25% damage to monsters, and each monster kill pays an extra coin." },
                new CardsRow { Id = "marker", Name = "Marker", Rarity = "uncommon", Part = "scope", Color = "offense", Price = 40, Role = "utility", Fx = "marker", Tint = "none", Trail = "none", Description = "Every 5th shot marks its target; marked targets take +15% for 3 s." },
                new CardsRow { Id = "tracker", Name = "Tracker", Rarity = "uncommon", Part = "scope", Color = "utility", Price = 40, Role = "utility", Fx = "tracker", Tint = "none", Trail = "none", Description = "Shots home gently and mark the rivals they hit for 4 s." },
                new CardsRow { Id = "weakspot", Name = "Weak Spot", Rarity = "rare", Part = "scope", Color = "offense", Price = 60, Role = "stat", Fx = "weakspot", Tint = "none", Trail = "none", Description = "Every third hit in a row on one target is a critical hit." },
                new CardsRow { Id = "extended_mag", Name = "Extended Mag", Rarity = "common", Part = "magazine", Color = "utility", Price = 25, Role = "stat", Clip = 1.5f, Tint = "none", Trail = "none", Description = "Half again as many bullets per clip." },
                new CardsRow { Id = "swarm_chamber", Name = "Swarm Chamber", Rarity = "rare", Part = "magazine", Color = "offense", Price = 60, Role = "build", Damage = 0.85f, Accuracy = 1.2f, ExtraProjectiles = 2f, Tint = "none", Trail = "none", Description = "Two extra bullets per shot, slightly weaker and wider." },
                new CardsRow { Id = "blood_magazine", Name = "Blood Magazine", Rarity = "uncommon", Part = "magazine", Color = "chaos", Price = 40, Role = "stat", Damage = 1.3f, HpPerShot = 1f, Tint = "#c8283c", Trail = "none", Description = "+30% damage, paid for with 1 HP per shot." },
                new CardsRow { Id = "blank_cartridge_mag", Name = "Blank Cartridge Mag", Rarity = "uncommon", Part = "magazine", Color = "defense", Price = 40, Role = "utility", BlankCharges = 1, Tint = "none", Trail = "none", Description = "One more blank charge." },
                new CardsRow { Id = "first_strike_mag", Name = "First Strike Mag", Rarity = "uncommon", Part = "magazine", Color = "offense", Price = 40, Role = "stat", FirstShot = 1f, Tint = "none", Trail = "none", Description = "The first bullet of each clip does double damage.", BeamDesc = "The first moments of each beam burn twice as hot." },
                new CardsRow { Id = "hot_swap_mag", Name = "Hot-Swap Mag", Rarity = "uncommon", Part = "magazine", Color = "offense", Price = 40, Role = "stat", Reload = 0.9f, ReloadBoost = 0.4f, Tint = "none", Trail = "none", Description = "The shots right after a reload hit 40% harder.", BeamDesc = "A beam rested for a moment comes back 40% stronger." },
                new CardsRow { Id = "speed_loader", Name = "Speed Loader", Rarity = "common", Part = "magazine", Color = "utility", Price = 25, Role = "stat", Reload = 0.7f, Tint = "none", Trail = "none", Description = "Reloads take 30% less time." },
                new CardsRow { Id = "scattershot_drum", Name = "Scattershot Drum", Rarity = "uncommon", Part = "magazine", Color = "offense", Price = 40, Role = "stat", Clip = 1.25f, ExtraProjectiles = 1f, Tint = "none", Trail = "none", Description = "An extra bullet per shot and a bigger clip." },
                new CardsRow { Id = "splitter_chamber", Name = "Splitter Chamber", Rarity = "rare", Part = "magazine", Color = "offense", Price = 60, Role = "stat", Split = 2, Tint = "none", Trail = "none", Description = "Shots split into two shards on hit." },
                new CardsRow { Id = "grenade_mag", Name = "Grenade Mag", Rarity = "uncommon", Part = "magazine", Color = "offense", Price = 40, Role = "utility", Fx = "grenade_mag", Tint = "none", Trail = "none", Description = "The last bullet of each clip is an explosive grenade." },
                new CardsRow { Id = "hair_trigger", Name = "Hair Trigger", Rarity = "common", Part = "grip", Color = "offense", Price = 25, Role = "stat", RateOfFire = 1.2f, Tint = "none", Trail = "none", Description = "+20% fire rate." },
                new CardsRow { Id = "burst_trigger", Name = "Burst Trigger", Rarity = "rare", Part = "grip", Color = "offense", Price = 60, Role = "build", Burst = 2, Tint = "none", Trail = "none", Description = "Each shot is followed by a quick burst of two more.", BeamDesc = "Your beam pulses out two extra bursts." },
                new CardsRow { Id = "quickdraw_holster", Name = "Quickdraw Holster", Rarity = "uncommon", Part = "grip", Color = "offense", Price = 40, Role = "utility", Reload = 0.9f, Fx = "fanning", Tint = "none", Trail = "none", Description = "Semi-automatic guns fan two extra quick shots, and reloads are quicker." },
                new CardsRow { Id = "thorn_grip", Name = "Thorn Grip", Rarity = "uncommon", Part = "grip", Color = "defense", Price = 40, Role = "stat", Thorns = 6f, Tint = "none", Trail = "none", Description = "Rivals who shoot you take 6 damage back." },
                new CardsRow { Id = "adrenaline_grip", Name = "Adrenaline Grip", Rarity = "uncommon", Part = "grip", Color = "utility", Price = 40, Role = "stat", RushOnHit = 0.3f, Tint = "none", Trail = "none", Description = "Landing a hit gives a short burst of speed." },
                new CardsRow { Id = "rage", Name = "Rage", Rarity = "uncommon", Part = "grip", Color = "offense", Price = 40, Role = "utility", Fx = "rage", Tint = "#ff5040", Trail = "none", Description = "Each hit you take adds 3% fire rate this life, up to 15 stacks." },
                new CardsRow { Id = "padded_stock", Name = "Padded Stock", Rarity = "common", Part = "stock", Color = "offense", Price = 25, Role = "stat", Accuracy = 0.85f, Fx = "steady", Tint = "none", Trail = "none", Description = "Steadier aim; +15% damage after standing still for half a second." },
                new CardsRow { Id = "sentry_stock", Name = "Sentry Stock", Rarity = "rare", Part = "stock", Color = "utility", Price = 60, Role = "build", SentryS = 6f, Tint = "none", Trail = "none", Description = "A sentry fires for you every 6 seconds." },
                new CardsRow { Id = "featherweight_boots", Name = "Featherweight Frame", Rarity = "common", Part = "stock", Color = "utility", Price = 25, Role = "stat", MoveSpeed = 1.1f, RollSpeed = 1.1f, Tint = "none", Trail = "none", Description = "Move and roll a little faster." },
                new CardsRow { Id = "titanium_frame", Name = "Titanium Frame", Rarity = "common", Part = "stock", Color = "defense", Price = 25, Role = "stat", MaxHpAdd = 15f, Tint = "none", Trail = "none", Description = "+15 max HP." },
                new CardsRow { Id = "titan_frame", Name = "Titan Frame", Rarity = "rare", Part = "stock", Color = "defense", Price = 60, Role = "stat", MoveSpeed = 0.93f, MaxHpAdd = 25f, Fx = "tank", Tint = "none", Trail = "none", Description = "+25 max HP and 10% less damage taken, but slower." },
                new CardsRow { Id = "kevlar_lining", Name = "Kevlar Lining", Rarity = "uncommon", Part = "stock", Color = "defense", Price = 40, Role = "stat", MaxHpAdd = 10f, Fx = "bulwark", Tint = "none", Trail = "none", Description = "+10 max HP; standing your ground cuts damage from the front by 40%." },
                new CardsRow { Id = "bounce_stock", Name = "Bounce Stock", Rarity = "uncommon", Part = "stock", Color = "utility", Price = 40, Role = "utility", Fx = "bounce_stock", Tint = "none", Trail = "none", Description = "Rolling into a wall bounces you back with a burst of speed." },
                new CardsRow { Id = "recoil", Name = "Recoil Spring", Rarity = "common", Part = "stock", Color = "chaos", Price = 25, Role = "stat", Damage = 1.1f, Fx = "recoil", Tint = "none", Trail = "none", Description = "+10% damage, but every shot kicks you backwards." },
                new CardsRow { Id = "shock_stock", Name = "Shock Stock", Rarity = "uncommon", Part = "stock", Color = "defense", Price = 40, Role = "utility", Fx = "shock_stock", Tint = "#fff27a", Trail = "none", Description = "Getting hit sets off a shock pulse around you, at most every 2 s." },
                new CardsRow { Id = "cryo_coil", Name = "Cryo Coil", Rarity = "uncommon", Part = "core", Color = "utility", Price = 40, Role = "stat", Chill = 0.5f, Tint = "#8fe6ff", Trail = "none", Description = "Shots chill their targets." },
                new CardsRow { Id = "tesla_coil", Name = "Tesla Coil", Rarity = "rare", Part = "core", Color = "offense", Price = 60, Role = "stat", Shock = 0.3f, Chain = 1, Tint = "#fff27a", Trail = "none", Description = "Hits arc to a nearby target and shock." },
                new CardsRow { Id = "pulse_core", Name = "Pulse Core", Rarity = "rare", Part = "core", Color = "offense", Price = 60, Role = "utility", Fx = "shockwave", Tint = "none", Trail = "none", Description = "Every 6th shot sends out a damaging shockwave." },
                new CardsRow { Id = "overclocked_bolt", Name = "Overclocked Bolt", Rarity = "uncommon", Part = "core", Color = "offense", Price = 40, Role = "stat", RateOfFire = 1.25f, Reload = 1.1f, Fx = "overdrive", Tint = "none", Trail = "none", Description = "+25% fire rate, and finishing a reload gives a burst of speed." },
                new CardsRow { Id = "glass_core", Name = "Glass Core", Rarity = "rare", Part = "core", Color = "chaos", Price = 60, Role = "stat", Damage = 1.4f, MaxHpAdd = -20f, Tint = "none", Trail = "none", Description = "+40% damage, 20 less max HP." },
                new CardsRow { Id = "laser_emitter", Name = "Laser Emitter", Rarity = "rare", Part = "core", Color = "offense", Price = 60, Role = "utility", Fx = "laser_line", Tint = "#ff3050", Trail = "none", Description = "Each shot leaves a laser line that burns through whatever crosses it." },
                new CardsRow { Id = "hive_core", Name = "Hive Core", Rarity = "rare", Part = "core", Color = "chaos", Price = 60, Role = "build", Toxin = 0.2f, ProjFrom = 14, SoundFrom = 14, Fx = "wasp", Tint = "#ffd21a", Trail = "none", Description = "Every 3rd shot is a homing stinger that poisons; shots look like bees." },
                new CardsRow { Id = "vampire_core", Name = "Vampire Core", Rarity = "rare", Part = "core", Color = "defense", Price = 60, Role = "stat", Vamp = 0.04f, Tint = "#c8283c", Trail = "none", Description = "Every hit drains a little health back to you." },
                new CardsRow { Id = "storm_caller", Name = "Storm Caller", Rarity = "rare", Part = "core", Color = "offense", Price = 60, Role = "utility", Shock = 0.2f, Fx = "thunder_bolt", Tint = "#fff27a", Trail = "none", Description = "Every 4th shot is a bolt that chains lightning to nearby targets." },
                new CardsRow { Id = "blizzard_engine", Name = "Blizzard Engine", Rarity = "rare", Part = "core", Color = "utility", Price = 60, Role = "utility", Chill = 0.3f, Fx = "ice_shard", Tint = "#8fe6ff", Trail = "none", Description = "Shots chill, and every 6th is a piercing ice shard." },
                new CardsRow { Id = "demolition_core", Name = "Demolition Core", Rarity = "epic", Part = "core", Color = "offense", Price = 85, Role = "build", ExplodeEvery = 4, Tint = "#ff9a3a", Trail = "none", Description = "Every 4th shot explodes." },
                new CardsRow { Id = "black_hole_core", Name = "Black Hole Core", Rarity = "legendary", Part = "core", Color = "chaos", Price = 115, Role = "build", SingularityEvery = 12, Tint = "#9a5cff", Trail = "none", Description = "Every 12th shot becomes a travelling singularity that drags everything in.", BeamDesc = "Every few seconds a vortex opens at the end of your beam." },
                new CardsRow { Id = "blink_core", Name = "Blink Core", Rarity = "rare", Part = "core", Color = "utility", Price = 60, Role = "build", RollTeleport = 3f, Tint = "none", Trail = "none", Description = "Rolling blinks you 3 tiles further." },
                new CardsRow { Id = "spin_motor", Name = "Spin Motor", Rarity = "uncommon", Part = "core", Color = "offense", Price = 40, Role = "stat", Spinup = 0.6f, Tint = "none", Trail = "none", Description = "Fire rate climbs the longer you hold the trigger.", BeamDesc = "Your beam spins up the longer you hold it." },
                new CardsRow { Id = "chain_core", Name = "Chain Core", Rarity = "rare", Part = "core", Color = "utility", Price = 60, Role = "utility", Fx = "chain_core", Tint = "none", Trail = "none", Description = "Kills reload your gun for free and refund a quarter blank." },
                new CardsRow { Id = "ember_heart", Name = "Ember Heart", Rarity = "rare", Part = "core", Color = "offense", Price = 60, Role = "utility", Burn = 0.2f, Fx = "ember_heart", Tint = "#ff7a2a", Trail = "none", Description = "Burning targets you kill erupt in a burst of fire." },
                new CardsRow { Id = "fusion", Name = "Fusion Core", Rarity = "epic", Part = "core", Color = "chaos", Price = 85, Role = "build", Fx = "fusion", Tint = "#ff80ff", Trail = "none", Description = "Two shots in three are held back; the third fires all of their damage at once." },
                new CardsRow { Id = "nanite", Name = "Nanite Core", Rarity = "uncommon", Part = "core", Color = "defense", Price = 40, Role = "utility", Fx = "nanite", Tint = "none", Trail = "none", Description = "Each hit heals 1 HP, up to 4 HP a second." },
                new CardsRow { Id = "reactor", Name = "Reactor", Rarity = "rare", Part = "core", Color = "chaos", Price = 60, Role = "stat", Damage = 1.35f, Fx = "reactor", Tint = "none", Trail = "none", Description = "+35% damage, but firing drains 2 HP a second." },
                new CardsRow { Id = "solar", Name = "Solar Core", Rarity = "legendary", Part = "core", Color = "offense", Price = 115, Role = "build", Fx = "solar", Tint = "#ffe04a", Trail = "none", Description = "Every 10 s a shot calls down ten sunbeams that burn." },
                new CardsRow { Id = "rubber_rounds", Name = "Rubber Rounds", Rarity = "common", Part = "ammo", Color = "chaos", Price = 25, Role = "stat", BouncesAdd = 2f, Tint = "none", Trail = "none", Description = "Shots bounce twice off walls." },
                new CardsRow { Id = "tracer_rounds", Name = "Tracer Rounds", Rarity = "common", Part = "ammo", Color = "offense", Price = 25, Role = "stat", ProjectileSpeed = 1.25f, Tint = "none", Trail = "#ffd040", Description = "Faster shots that leave a bright trail." },
                new CardsRow { Id = "drift_propellant", Name = "Drift Propellant", Rarity = "common", Part = "ammo", Color = "utility", Price = 25, Role = "stat", ProjectileSpeed = 0.85f, Range = 1.35f, Tint = "none", Trail = "none", Description = "Slower shots that carry much further." },
                new CardsRow { Id = "incendiary_rounds", Name = "Incendiary Rounds", Rarity = "common", Part = "ammo", Color = "offense", Price = 25, Role = "stat", Burn = 0.5f, Tint = "#ff7a2a", Trail = "none", Description = "Shots set targets on fire." },
                new CardsRow { Id = "venom_gland", Name = "Venom Gland", Rarity = "common", Part = "ammo", Color = "offense", Price = 25, Role = "stat", Toxin = 0.5f, Tint = "#8ee04a", Trail = "none", Description = "Shots poison their targets." },
                new CardsRow { Id = "heavy_slugs", Name = "Heavy Slugs", Rarity = "uncommon", Part = "ammo", Color = "offense", Price = 40, Role = "stat", Damage = 1.2f, ProjectileSpeed = 0.85f, BulletScale = 1.15f, Knockback = 1.4f, Tint = "none", Trail = "none", Description = "Harder-hitting, slower slugs with big knockback." },
                new CardsRow { Id = "det_cord", Name = "Det Cord", Rarity = "rare", Part = "ammo", Color = "offense", Price = 60, Role = "stat", ExplodeEvery = 6, Tint = "none", Trail = "none", Description = "Every 6th shot explodes.", BeamDesc = "Your beam sets off a blast every 12 ticks." },
                new CardsRow { Id = "momentum_rounds", Name = "Momentum Rounds", Rarity = "uncommon", Part = "ammo", Color = "offense", Price = 40, Role = "stat", Grow = 0.6f, Tint = "none", Trail = "none", Description = "Shots grow bigger and hit harder the longer they fly.", BeamDesc = "Holding your beam on one target builds up its damage." },
                new CardsRow { Id = "ricochet_prism", Name = "Ricochet Prism", Rarity = "rare", Part = "ammo", Color = "chaos", Price = 60, Role = "utility", BouncesAdd = 1f, Fx = "prism_split", Tint = "#ffb0f0", Trail = "none", Description = "Shots bounce once and split into a fan partway out." },
                new CardsRow { Id = "plague_rounds", Name = "Plague Rounds", Rarity = "uncommon", Part = "ammo", Color = "offense", Price = 40, Role = "utility", Toxin = 0.3f, Fx = "hex", Tint = "#8ee04a", Trail = "none", Description = "Shots poison, and each hit on the same target adds 4% damage, up to 40%." },
                new CardsRow { Id = "finisher_round", Name = "Finisher Round", Rarity = "uncommon", Part = "ammo", Color = "offense", Price = 40, Role = "stat", LastShot = 1f, Tint = "none", Trail = "none", Description = "The last bullet of each clip does double damage.", BeamDesc = "Letting go of your beam blasts its end." },
                new CardsRow { Id = "stun_rounds", Name = "Stun Rounds", Rarity = "rare", Part = "ammo", Color = "utility", Price = 60, Role = "stat", StunEvery = 6, Tint = "#fff27a", Trail = "none", Description = "Every 6th shot stuns.", BeamDesc = "Every 12th beam tick stuns." },
                new CardsRow { Id = "rocket_propellant", Name = "Rocket Propellant", Rarity = "uncommon", Part = "ammo", Color = "offense", Price = 40, Role = "stat", Accel = 0.8f, Tint = "none", Trail = "none", Description = "Shots accelerate in flight.", BeamDesc = "Your beam reaches further the longer you hold it." },
                new CardsRow { Id = "volatile_rounds", Name = "Volatile Rounds", Rarity = "rare", Part = "ammo", Color = "offense", Price = 60, Role = "stat", KillBlast = 25f, Tint = "#ff6a2a", Trail = "none", Description = "Kills explode for 25 damage." },
                new CardsRow { Id = "phase_rounds", Name = "Phase Rounds", Rarity = "rare", Part = "ammo", Color = "chaos", Price = 60, Role = "stat", Phase = 1, Tint = "#9a5cff", Trail = "none", Description = "Shots phase through walls and pierce.", BeamDesc = "Your beam passes through walls." },
                new CardsRow { Id = "hollow_points", Name = "Hollow Points", Rarity = "uncommon", Part = "ammo", Color = "offense", Price = 40, Role = "stat", Damage = 1.15f, CritBonus = 0.25f, Tint = "none", Trail = "none", Description = "+15% damage and harder critical hits." },
                new CardsRow { Id = "airburst", Name = "Airburst Rounds", Rarity = "uncommon", Part = "ammo", Color = "offense", Price = 40, Role = "utility", Fx = "airburst", Tint = "none", Trail = "none", Description = "Shots split into three partway out." },
                new CardsRow { Id = "bola", Name = "Bola Rounds", Rarity = "uncommon", Part = "ammo", Color = "utility", Price = 40, Role = "utility", Fx = "bola", Tint = "none", Trail = "none", Description = "Every 8 s a shot carries a bola that slows its target." },
                new CardsRow { Id = "bounce_seek", Name = "Seeking Ricochet", Rarity = "uncommon", Part = "ammo", Color = "utility", Price = 40, Role = "utility", BouncesAdd = 1f, Fx = "bounce_seek", Tint = "none", Trail = "none", Description = "Shots bounce once and home in after every bounce." },
                new CardsRow { Id = "cluster", Name = "Cluster Rounds", Rarity = "rare", Part = "ammo", Color = "offense", Price = 60, Role = "utility", Fx = "cluster", Tint = "none", Trail = "none", Description = "A shot that flies its full range bursts into blasts." },
                new CardsRow { Id = "glue", Name = "Glue Rounds", Rarity = "common", Part = "ammo", Color = "utility", Price = 25, Role = "utility", Fx = "glue", Tint = "#e0e0a0", Trail = "none", Description = "Hits leave targets gummed up and slowed." },
                new CardsRow { Id = "magma", Name = "Magma Rounds", Rarity = "rare", Part = "ammo", Color = "offense", Price = 60, Role = "utility", Fx = "magma", Tint = "#ff7a2a", Trail = "none", Description = "Hits leave small patches of fire." },
                new CardsRow { Id = "mercury", Name = "Mercury Rounds", Rarity = "rare", Part = "ammo", Color = "chaos", Price = 60, Role = "utility", BouncesAdd = 1f, Fx = "mercury", Tint = "#c8d0dc", Trail = "none", Description = "Shots bounce once and split into three shards when they bounce, twice at most." },
                new CardsRow { Id = "rebound", Name = "Rebound Rounds", Rarity = "uncommon", Part = "ammo", Color = "chaos", Price = 40, Role = "utility", Fx = "rebound", Tint = "none", Trail = "none", Description = "Shots turn back once after passing a rival." },
                new CardsRow { Id = "shatter", Name = "Shatter Rounds", Rarity = "uncommon", Part = "ammo", Color = "offense", Price = 40, Role = "utility", Fx = "shatter", Tint = "none", Trail = "none", Description = "Kills burst into five shards." },
                new CardsRow { Id = "battery_pack", Name = "Battery Pack", Rarity = "common", Part = "underbarrel", Color = "defense", Price = 25, Role = "stat", BlankRecharge = 0.7f, Tint = "none", Trail = "none", Description = "Blanks recharge 30% faster." },
                new CardsRow { Id = "nova_capacitor", Name = "Nova Capacitor", Rarity = "rare", Part = "underbarrel", Color = "offense", Price = 60, Role = "stat", BlankNova = 8, Tint = "none", Trail = "none", Description = "Your blank also fires a ring of 8 bullets." },
                new CardsRow { Id = "adrenal_injector", Name = "Adrenal Injector", Rarity = "uncommon", Part = "underbarrel", Color = "utility", Price = 40, Role = "stat", RollSpeed = 1.1f, RollReload = 1, Tint = "none", Trail = "none", Description = "Rolling reloads your gun, and rolls are a little faster." },
                new CardsRow { Id = "combat_spurs", Name = "Combat Spurs", Rarity = "uncommon", Part = "underbarrel", Color = "offense", Price = 40, Role = "stat", RollDamage = 6f, RollNova = 6, Tint = "none", Trail = "none", Description = "Rolling into rivals hurts more and throws out a ring of bullets." },
                new CardsRow { Id = "lightning_rod", Name = "Lightning Rod", Rarity = "rare", Part = "underbarrel", Color = "offense", Price = 60, Role = "stat", Shock = 0.4f, Chain = 1, Tint = "#fff27a", Trail = "none", Description = "Hits arc to another target and shock.", BeamDesc = "Your beam arcs to another target." },
                new CardsRow { Id = "inferno_tank", Name = "Inferno Tank", Rarity = "rare", Part = "underbarrel", Color = "offense", Price = 60, Role = "utility", Burn = 0.2f, Fx = "magma_lob", Tint = "#ff7a2a", Trail = "none", Description = "Every 5th shot is a slow lob that leaves a fire zone where it lands." },
                new CardsRow { Id = "orbital_ring", Name = "Orbital Ring", Rarity = "rare", Part = "underbarrel", Color = "utility", Price = 60, Role = "build", Orbit = 1f, Tint = "none", Trail = "none", Description = "Shots circle you before they fly off.", BeamDesc = "Motes of light circle your beam." },
                new CardsRow { Id = "reflector_plate", Name = "Reflector Plate", Rarity = "rare", Part = "underbarrel", Color = "defense", Price = 60, Role = "utility", BlankReflect = 4f, Tint = "none", Trail = "none", Description = "Your blank reflects every shot within 4 tiles." },
                new CardsRow { Id = "smoke_launcher", Name = "Smoke Launcher", Rarity = "uncommon", Part = "underbarrel", Color = "defense", Price = 40, Role = "utility", RollGhostS = 0.5f, Tint = "none", Trail = "none", Description = "After a roll you stay a ghost half a second longer." },
                new CardsRow { Id = "hover_thrusters", Name = "Hover Thrusters", Rarity = "uncommon", Part = "underbarrel", Color = "utility", Price = 40, Role = "utility", RollDistance = 1.1f, RollGlide = 1, Tint = "none", Trail = "none", Description = "Rolls glide over pits, and go a little further." },
                new CardsRow { Id = "slick_boots", Name = "Slick Boots", Rarity = "common", Part = "underbarrel", Color = "utility", Price = 25, Role = "stat", MoveSpeed = 1.1f, RollDistance = 1.15f, Tint = "none", Trail = "none", Description = "Move faster and roll further." },
                new CardsRow { Id = "riot_shield", Name = "Riot Shield", Rarity = "rare", Part = "underbarrel", Color = "defense", Price = 60, Role = "build", FrontShield = 90f, Tint = "none", Trail = "none", Description = "While you hold fire, a shield in front of you stops shots." },
                new CardsRow { Id = "flare", Name = "Flare Launcher", Rarity = "uncommon", Part = "underbarrel", Color = "offense", Price = 40, Role = "utility", Fx = "flare", Tint = "#ff7a2a", Trail = "none", Description = "Your blank fires a flare that leaves a patch of fire." },
                new CardsRow { Id = "grapple", Name = "Grapple", Rarity = "uncommon", Part = "underbarrel", Color = "utility", Price = 40, Role = "utility", Fx = "grapple", Tint = "none", Trail = "none", Description = "Your blank pulls you along a rope up to 8 tiles." },
                new CardsRow { Id = "rocket_pod", Name = "Rocket Pod", Rarity = "rare", Part = "underbarrel", Color = "offense", Price = 60, Role = "utility", Fx = "rocket_pod", Tint = "none", Trail = "none", Description = "Fires a homing mini-rocket every 3 s." },
                new CardsRow { Id = "sticky_grenade", Name = "Sticky Grenade", Rarity = "rare", Part = "underbarrel", Color = "offense", Price = 60, Role = "utility", Fx = "sticky_grenade", Tint = "none", Trail = "none", Description = "Your blank throws a grenade that sticks to the first target and explodes." },
                new CardsRow { Id = "taser", Name = "Taser", Rarity = "uncommon", Part = "underbarrel", Color = "utility", Price = 40, Role = "utility", Fx = "taser", Tint = "#fff27a", Trail = "none", Description = "For a moment after a blank, anything you touch is shocked." },
                new CardsRow { Id = "fang_charm", Name = "Fang Charm", Rarity = "uncommon", Part = "charm", Color = "defense", Price = 40, Role = "stat", Lifesteal = 0.05f, Tint = "none", Trail = "none", Description = "Heal for part of the damage you deal to rivals." },
                new CardsRow { Id = "coin_magnet", Name = "Coin Magnet", Rarity = "common", Part = "charm", Color = "utility", Price = 25, Role = "utility", PickupRadius = 3f, Tint = "none", Trail = "none", Description = "Pick up coins from 3 tiles away." },
                new CardsRow { Id = "piggy_bank", Name = "Piggy Bank", Rarity = "uncommon", Part = "charm", Color = "utility", Price = 40, Role = "utility", Interest = 0.1f, Tint = "none", Trail = "none", Description = "Earn 10% interest on your money at each shop." },
                new CardsRow { Id = "trophy_charm", Name = "Trophy Charm", Rarity = "uncommon", Part = "charm", Color = "offense", Price = 40, Role = "utility", Fx = "bounty_scope", Tint = "none", Trail = "none", Description = "+25% damage against the bounty and the round leader." },
                new CardsRow { Id = "blast_charm", Name = "Blast Charm", Rarity = "uncommon", Part = "charm", Color = "defense", Price = 40, Role = "utility", Fx = "blast_charm", Tint = "none", Trail = "none", Description = "Take 30% less damage from explosions." },
                new CardsRow { Id = "bloodied", Name = "Bloodied", Rarity = "uncommon", Part = "charm", Color = "offense", Price = 40, Role = "utility", Fx = "bloodied", Tint = "#c8283c", Trail = "none", Description = "Up to +30% damage as your health drops." },
                new CardsRow { Id = "coupon", Name = "Coupon", Rarity = "common", Part = "charm", Color = "utility", Price = 25, Role = "utility", Fx = "coupon", Tint = "none", Trail = "none", Description = "Guns cost 15% less per copy, down to half price." },
                new CardsRow { Id = "dreamcatcher", Name = "Dreamcatcher", Rarity = "rare", Part = "charm", Color = "defense", Price = 60, Role = "utility", Fx = "dreamcatcher", Tint = "none", Trail = "none", Description = "Halves one direct hit every 8 s." },
                new CardsRow { Id = "medic", Name = "Medic's Cross", Rarity = "uncommon", Part = "charm", Color = "defense", Price = 40, Role = "utility", Fx = "medic", Tint = "none", Trail = "none", Description = "All your healing is 50% stronger." },
                new CardsRow { Id = "pocket_watch", Name = "Pocket Watch", Rarity = "common", Part = "charm", Color = "utility", Price = 25, Role = "utility", Fx = "pocket_watch", Tint = "none", Trail = "none", Description = "4 more seconds in the shop per copy." },
                new CardsRow { Id = "vital", Name = "Vital Charm", Rarity = "uncommon", Part = "charm", Color = "defense", Price = 40, Role = "utility", Fx = "vital", Tint = "none", Trail = "none", Description = "+3% max HP for each rival you kill this round, up to 30%." },
                new CardsRow { Id = "voodoo", Name = "Voodoo Doll", Rarity = "rare", Part = "charm", Color = "chaos", Price = 60, Role = "utility", Fx = "voodoo", Tint = "none", Trail = "none", Description = "Returns 20% of the damage you take to the attacker." },
                new CardsRow { Id = "wishbone", Name = "Wishbone", Rarity = "common", Part = "charm", Color = "utility", Price = 25, Role = "utility", Fx = "wishbone", Tint = "none", Trail = "none", Description = "Card rerolls cost 5 less per copy." },
                new CardsRow { Id = "zen", Name = "Zen Charm", Rarity = "uncommon", Part = "charm", Color = "offense", Price = 40, Role = "utility", Fx = "zen", Tint = "none", Trail = "none", Description = "+25% damage while at full health." },
                new CardsRow { Id = "roll_shotgun", Name = "Roll Shotgun", Rarity = "uncommon", Part = "boots", Color = "offense", Price = 40, Role = "utility", Fx = "roll_shotgun", Tint = "none", Trail = "none", Description = "Starting a roll fires a six-pellet spread." },
                new CardsRow { Id = "shoot_speed", Name = "Run and Gun", Rarity = "common", Part = "boots", Color = "utility", Price = 25, Role = "utility", Fx = "shoot_speed", Tint = "none", Trail = "none", Description = "+10% move speed just after you shoot." },
                new CardsRow { Id = "sprinter", Name = "Sprinter", Rarity = "common", Part = "boots", Color = "utility", Price = 25, Role = "utility", Fx = "sprinter", Tint = "none", Trail = "none", Description = "+15% move speed when you have not shot for half a second." },
                new CardsRow { Id = "twitch", Name = "Twitch", Rarity = "common", Part = "boots", Color = "offense", Price = 25, Role = "utility", Fx = "twitch", Tint = "none", Trail = "none", Description = "Starting a roll gives a short burst of fire rate." },
            };

            // Offer weights per band (early, mid, late); a rarity shows up from its MinStage.
            Rarities = new RaritiesRow[]
            {
                new RaritiesRow { Id = "common", WeightEarly = 50f, WeightMid = 30f, WeightLate = 18f, MinStage = 0, ColorHex = "#c8c0b0" },
                new RaritiesRow { Id = "uncommon", WeightEarly = 30f, WeightMid = 32f, WeightLate = 28f, MinStage = 1, ColorHex = "#5fbf5a" },
                new RaritiesRow { Id = "rare", WeightEarly = 14f, WeightMid = 22f, WeightLate = 26f, MinStage = 2, ColorHex = "#4a90e2" },
                new RaritiesRow { Id = "epic", WeightEarly = 5f, WeightMid = 11f, WeightLate = 18f, MinStage = 4, ColorHex = "#b060e0" },
                new RaritiesRow { Id = "legendary", WeightEarly = 1f, WeightMid = 4f, WeightLate = 10f, MinStage = 6, ColorHex = "#f2b632" },
            };

            // The hand-tuned guns of GunRanges; 89 is the starter and is never offered.
            Guns = new GunsRow[]
            {
                new GunsRow { Id = "rogue_special", PickupId = 89, Name = "Rogue Special", Tier = "starter", Price = 20 },
                new GunsRow { Id = "regular_shotgun", PickupId = 51, Name = "Regular Shotgun", Tier = "D", Price = 40 },
                new GunsRow { Id = "machine_pistol", PickupId = 43, Name = "Machine Pistol", Tier = "D", Price = 40 },
                new GunsRow { Id = "38_special", PickupId = 56, Name = "38 Special", Tier = "D", Price = 40 },
                new GunsRow { Id = "dueling_pistol", PickupId = 9, Name = "Dueling Pistol", Tier = "C", Price = 60 },
                new GunsRow { Id = "crossbow", PickupId = 12, Name = "Crossbow", Tier = "D", Price = 40 },
                new GunsRow { Id = "flare_gun", PickupId = 275, Name = "Flare Gun", Tier = "D", Price = 40 },
                new GunsRow { Id = "wind_up_gun", PickupId = 334, Name = "Wind Up Gun", Tier = "C", Price = 60 }, // pickup id not confirmed
                new GunsRow { Id = "flash_ray", PickupId = 383, Name = "Flash Ray", Tier = "B", Price = 85 }, // pickup id not confirmed
                new GunsRow { Id = "phoenix", PickupId = 384, Name = "Phoenix", Tier = "B", Price = 85 }, // pickup id not confirmed
                new GunsRow { Id = "nail_gun", PickupId = 26, Name = "Nail Gun", Tier = "D", Price = 40 },
                new GunsRow { Id = "m1911", PickupId = 30, Name = "M1911", Tier = "D", Price = 40 },
                new GunsRow { Id = "colt_1851", PickupId = 62, Name = "Colt 1851", Tier = "D", Price = 40 },
                new GunsRow { Id = "thompson_sub_machinegun", PickupId = 2, Name = "Thompson Sub-Machinegun", Tier = "C", Price = 60 },
                new GunsRow { Id = "winchester", PickupId = 1, Name = "Winchester", Tier = "C", Price = 60 },
                new GunsRow { Id = "hegemony_carbine", PickupId = 229, Name = "Hegemony Carbine", Tier = "C", Price = 60 }, // pickup id not confirmed
                new GunsRow { Id = "trank_gun", PickupId = 42, Name = "Trank Gun", Tier = "D", Price = 40 },
                new GunsRow { Id = "sniper_rifle", PickupId = 49, Name = "Sniper Rifle", Tier = "B", Price = 85 },
                new GunsRow { Id = "laser_rifle", PickupId = 54, Name = "Laser Rifle", Tier = "B", Price = 85 },
                new GunsRow { Id = "elephant_gun", PickupId = 82, Name = "Elephant Gun", Tier = "B", Price = 85 },
                new GunsRow { Id = "shadess_revolver", PickupId = 3, Name = "Shades's Revolver", Tier = "C", Price = 60 }, // pickup id not confirmed
                new GunsRow { Id = "siren", PickupId = 404, Name = "Siren", Tier = "C", Price = 60 }, // pickup id not confirmed
                new GunsRow { Id = "crestfaller", PickupId = 178, Name = "Crestfaller", Tier = "C", Price = 60 }, // pickup id not confirmed
                new GunsRow { Id = "barrel", PickupId = 7, Name = "Barrel", Tier = "D", Price = 40 },
                new GunsRow { Id = "bundle_of_wands", PickupId = 61, Name = "Bundle of Wands", Tier = "C", Price = 60 },
                new GunsRow { Id = "magnum", PickupId = 38, Name = "Magnum", Tier = "C", Price = 60 },
                new GunsRow { Id = "ak_47", PickupId = 15, Name = "AK-47", Tier = "B", Price = 85 },
                new GunsRow { Id = "void_marshal", PickupId = 32, Name = "Void Marshal", Tier = "B", Price = 85 },
                new GunsRow { Id = "hegemony_rifle", PickupId = 59, Name = "Hegemony Rifle", Tier = "B", Price = 85 },
                new GunsRow { Id = "grenade_launcher", PickupId = 19, Name = "Grenade Launcher", Tier = "B", Price = 85 },
                new GunsRow { Id = "rpg", PickupId = 39, Name = "RPG", Tier = "A", Price = 115 },
                new GunsRow { Id = "bee_hive", PickupId = 14, Name = "Bee Hive", Tier = "B", Price = 85 },
                new GunsRow { Id = "shotbow", PickupId = 126, Name = "Shotbow", Tier = "C", Price = 60 }, // pickup id not confirmed
                new GunsRow { Id = "big_iron", PickupId = 157, Name = "Big Iron", Tier = "B", Price = 85 }, // pickup id not confirmed
                new GunsRow { Id = "jolter", PickupId = 184, Name = "Jolter", Tier = "C", Price = 60 }, // pickup id not confirmed
                new GunsRow { Id = "rattler", PickupId = 405, Name = "Rattler", Tier = "C", Price = 60 }, // pickup id not confirmed
                new GunsRow { Id = "excaliber", PickupId = 377, Name = "Excaliber", Tier = "B", Price = 85 }, // pickup id not confirmed
                new GunsRow { Id = "mine_cutter", PickupId = 394, Name = "Mine Cutter", Tier = "A", Price = 115 },
                new GunsRow { Id = "hyper_light_blaster", PickupId = 22, Name = "Hyper Light Blaster", Tier = "A", Price = 115 },
                new GunsRow { Id = "shock_rifle", PickupId = 153, Name = "Shock Rifle", Tier = "B", Price = 85 },
                new GunsRow { Id = "smileys_revolver", PickupId = 35, Name = "Smiley's Revolver", Tier = "C", Price = 60 },
                new GunsRow { Id = "face_melter", PickupId = 149, Name = "Face Melter", Tier = "B", Price = 85 },
                new GunsRow { Id = "thunderclap", PickupId = 13, Name = "Thunderclap", Tier = "B", Price = 85 },
                new GunsRow { Id = "m16", PickupId = 96, Name = "M16", Tier = "B", Price = 85 },
                new GunsRow { Id = "dragunfire", PickupId = 146, Name = "Dragunfire", Tier = "A", Price = 115 },
                new GunsRow { Id = "old_goldie", PickupId = 93, Name = "Old Goldie", Tier = "A", Price = 115 },
                new GunsRow { Id = "glacier", PickupId = 130, Name = "Glacier", Tier = "B", Price = 85 },
                new GunsRow { Id = "snakemaker", PickupId = 180, Name = "Snakemaker", Tier = "B", Price = 85 }, // pickup id not confirmed
                new GunsRow { Id = "serious_cannon", PickupId = 37, Name = "Serious Cannon", Tier = "A", Price = 115 },
                new GunsRow { Id = "bullet_bore", PickupId = 362, Name = "Bullet Bore", Tier = "A", Price = 115 }, // pickup id not confirmed
                new GunsRow { Id = "vulcan_cannon", PickupId = 84, Name = "Vulcan Cannon", Tier = "S", Price = 150 },
                new GunsRow { Id = "patriot", PickupId = 98, Name = "Patriot", Tier = "A", Price = 115 },
                new GunsRow { Id = "yari_launcher", PickupId = 16, Name = "Yari Launcher", Tier = "S", Price = 150 },
                new GunsRow { Id = "gilded_hydra", PickupId = 338, Name = "Gilded Hydra", Tier = "S", Price = 150 }, // pickup id not confirmed
                new GunsRow { Id = "fightsabre", PickupId = 345, Name = "Fightsabre", Tier = "A", Price = 115 }, // pickup id not confirmed
                new GunsRow { Id = "composite_gun", PickupId = 504, Name = "Composite Gun", Tier = "S", Price = 150 }, // pickup id not confirmed
            };

            // Offer weights per band (early, mid, late); A and S are further limited by stage in GunShop.Offer.
            GunTiers = new GunTiersRow[]
            {
                new GunTiersRow { Id = "D", WeightEarly = 40f, WeightMid = 20f, WeightLate = 10f, ColorHex = "#a0a0a0" },
                new GunTiersRow { Id = "C", WeightEarly = 35f, WeightMid = 30f, WeightLate = 20f, ColorHex = "#5fbf5a" },
                new GunTiersRow { Id = "B", WeightEarly = 20f, WeightMid = 30f, WeightLate = 30f, ColorHex = "#4a90e2" },
                new GunTiersRow { Id = "A", WeightEarly = 6f, WeightMid = 15f, WeightLate = 25f, ColorHex = "#b060e0" },
                new GunTiersRow { Id = "S", WeightEarly = 2f, WeightMid = 6f, WeightLate = 14f, ColorHex = "#f2b632" },
            };

            // Spawn pacing over the round clock; spawning stops 10 s before the last room at 120 s.
            Waves = new WavesRow[]
            {
                new WavesRow { Id = "opening", FromS = 0f, ToS = 30f, IntervalS = 6f, BatchMin = 1, BatchMax = 2, MaxAlivePerFighter = 2, TierMax = 1 },
                new WavesRow { Id = "build", FromS = 30f, ToS = 60f, IntervalS = 5f, BatchMin = 2, BatchMax = 3, MaxAlivePerFighter = 3, TierMax = 2 },
                new WavesRow { Id = "press", FromS = 60f, ToS = 90f, IntervalS = 4.5f, BatchMin = 2, BatchMax = 4, MaxAlivePerFighter = 4, TierMax = 3 },
                new WavesRow { Id = "swarm", FromS = 90f, ToS = 110f, IntervalS = 4f, BatchMin = 3, BatchMax = 4, MaxAlivePerFighter = 4, TierMax = 4 },
            };

            // Fall time by share of the distance from the last room (100 = farthest); FloorPct falls as AtS rises.
            Crumble = new CrumbleRow[]
            {
                new CrumbleRow { Id = "edge", AtS = 15f, FloorPct = 100f },
                new CrumbleRow { Id = "outer", AtS = 35f, FloorPct = 80f },
                new CrumbleRow { Id = "middle", AtS = 55f, FloorPct = 60f },
                new CrumbleRow { Id = "inner", AtS = 75f, FloorPct = 40f },
                new CrumbleRow { Id = "near", AtS = 95f, FloorPct = 20f },
                new CrumbleRow { Id = "last", AtS = 115f, FloorPct = 0f },
            };

            // Difficulties in the order the lobby shows them; ids as MatchSettings.FromBytes accepts them.
            Bots = new BotsRow[]
            {
                new BotsRow { Id = "easy", Name = "Greenhorn", AimErrorDeg = 14f, ReactionS = 0.6f, RollOnThreatChance = 0.15f, PreferredRange = 7f, StrafeChangeS = 1.4f, TargetFighterBias = 0.4f, ShopStyle = "random", QuickReloadChance = 0.1f, BuysPerShop = 1 },
                new BotsRow { Id = "normal", Name = "Hired Gun", AimErrorDeg = 8f, ReactionS = 0.35f, RollOnThreatChance = 0.35f, PreferredRange = 6.5f, StrafeChangeS = 1f, TargetFighterBias = 0.6f, ShopStyle = "cheap", QuickReloadChance = 0.3f, BuysPerShop = 2 },
                new BotsRow { Id = "hard", Name = "Desperado", AimErrorDeg = 3f, ReactionS = 0.18f, RollOnThreatChance = 0.6f, PreferredRange = 6f, StrafeChangeS = 0.7f, TargetFighterBias = 0.75f, ShopStyle = "best", QuickReloadChance = 0.6f, BuysPerShop = 3 },
            };

            Systems = new SystemsRow[0];

            Hooks = new HooksRow[0];

            Ui = new UiRow[0];

            NetMessages = new NetMessagesRow[0];

            // Value is read as set (0 included); Value2 at 0 falls back to the code's default. Cosmetic names
            // the worn look in Cosmetics or RelicLooks.
            Relics = new RelicsRow[]
            {
                new RelicsRow { Id = "aegis_bubble", Name = "Aegis Bubble", Description = "A bubble shield forms around you when you have gone 12 s without one.", ColorHex = "#7ad0ff", Value = 12f, Cosmetic = "bubble" },
                new RelicsRow { Id = "alchemist_satchel", Name = "Alchemist's Satchel", Description = "Kills drop a potion: heals 10 HP and gives a burst of speed.", ColorHex = "#6ee07a", Value = 10f, Value2 = 0.3f, Cosmetic = "r_satchel" },
                new RelicsRow { Id = "banshee_veil", Name = "Banshee Veil", Description = "Once a life, dropping below 30% health lets out a wail that hurts and pushes back everyone near.", ColorHex = "#d0e8ff", Value = 4f, Value2 = 0.3f, Cosmetic = "r_veil" },
                new RelicsRow { Id = "battery", Name = "Battery", Description = "One more blank charge, blanks recharge twice as fast, and chests give a charge.", ColorHex = "#8cf06a", Value = 2f, Cosmetic = "battery_pack" },
                new RelicsRow { Id = "beast_mode", Name = "Beast Mode", Description = "Each kill this life makes you bigger and adds 8% damage, up to 5 stacks.", ColorHex = "#c87a3a", Value = 0.08f, Value2 = 5f, Cosmetic = "beast" },
                new RelicsRow { Id = "beast_whistle", Name = "Beast Whistle", Description = "A wolf runs at your side and bites whatever you fight.", ColorHex = "#b08850", Value = 12f, Cosmetic = "r_whistle" },
                new RelicsRow { Id = "berserker_axe", Name = "Berserker Axe", Description = "Taking 60 damage sends you berserk for 5 s: faster fire, more damage, and hits heal you.", ColorHex = "#d04030", Value = 60f, Value2 = 5f, Cosmetic = "r_axe" },
                new RelicsRow { Id = "big_head", Name = "Big Head", Description = "+40 max HP, but your head is a bigger target.", ColorHex = "#f0c0a0", Value = 40f, Value2 = 1.35f },
                new RelicsRow { Id = "blade_halo", Name = "Blade Halo", Description = "Three knives circle you and cut whatever they touch.", ColorHex = "#d8e0e8", Value = 6f, Value2 = 1.15f, Cosmetic = "knives" },
                new RelicsRow { Id = "blood_locket", Name = "Blood Locket", Description = "With no blank charge left, a blank costs 20 HP instead.", ColorHex = "#e02030", Value = 20f, Cosmetic = "r_locket" },
                new RelicsRow { Id = "blood_moon", Name = "Blood Moon", Description = "Below half health your hits drain 20% of their damage back to you.", ColorHex = "#a01020", Value = 0.2f, Value2 = 0.5f, Cosmetic = "fangs" },
                new RelicsRow { Id = "blood_rush", Name = "Blood Rush", Description = "Every kill gives 3 s of extra speed and fire rate.", ColorHex = "#ff3040", Value = 3f, Value2 = 0.5f, Cosmetic = "red_eyes" },
                new RelicsRow { Id = "chrono_watch", Name = "Chrono Watch", Description = "Rolling rewinds you to where you were 3 s ago, at that health; every 12 s.", ColorHex = "#f0d080", Value = 12f, Value2 = 3f, Cosmetic = "watch" },
                new RelicsRow { Id = "crown", Name = "Crown", Description = "Everything you earn is worth 30% more, and your bounty is worth two free cards.", ColorHex = "#ffd040", Value = 1.3f, Value2 = 2f, Cosmetic = "crown" },
                new RelicsRow { Id = "crystal_heart", Name = "Crystal Heart", Description = "+50 max HP.", ColorHex = "#ff80c0", Value = 50f, Cosmetic = "crystal_heart" },
                new RelicsRow { Id = "deflector_field", Name = "Deflector Field", Description = "Rival shots that come near you are bent away.", ColorHex = "#80c0ff", Value = 150f, Value2 = 2.2f, Cosmetic = "field" },
                new RelicsRow { Id = "devil_horns", Name = "Devil Horns", Description = "+25% damage and speed, 20 less max HP.", ColorHex = "#e03020", Value = 1.25f, Value2 = 20f, Cosmetic = "horns" },
                new RelicsRow { Id = "earthshaker", Name = "Earthshaker", Description = "Your blank splits the ground ahead, hurting and stunning along the crack.", ColorHex = "#b08050", Value = 35f, Value2 = 8f, Cosmetic = "r_gauntlet" },
                new RelicsRow { Id = "echo", Name = "Echo Gun", Description = "Every 4th shot is a critical hit.", ColorHex = "#a0b0ff", Value2 = 4f, Cosmetic = "echo_gun" },
                new RelicsRow { Id = "ectoplasm", Name = "Ectoplasm", Description = "After a direct hit you turn ghostly for 0.6 s.", ColorHex = "#90ffb0", Value = 0.6f },
                new RelicsRow { Id = "engineer_belt", Name = "Engineer's Belt", Description = "Your blank drops a turret that fires at rivals and monsters for 8 s.", ColorHex = "#e0c040", Value = 8f, Cosmetic = "r_wrench" },
                new RelicsRow { Id = "falcon_glove", Name = "Falcon Glove", Description = "A hawk dives at your last rival or the nearest monster every 4 s.", ColorHex = "#a07040", Value = 20f, Value2 = 4f, Cosmetic = "r_glove" },
                new RelicsRow { Id = "featherfall", Name = "Featherfall", Description = "Once a round, falling into a pit puts you back on safe ground.", ColorHex = "#a0d8ff", Cosmetic = "feather" },
                new RelicsRow { Id = "frost_queen", Name = "Frost Queen", Description = "Immune to chill; rolling leaves ice behind you.", ColorHex = "#8fe6ff", Value = 40f, Value2 = 3f, Cosmetic = "r_tiara" },
                new RelicsRow { Id = "ghost_rider", Name = "Ghost Rider", Description = "When you die, your ghost keeps shooting from where you fell for 4 s.", ColorHex = "#a0f0ff", Value = 4f, Value2 = 0.5f, Cosmetic = "r_skulls" },
                new RelicsRow { Id = "giants_belt", Name = "Giant's Belt", Description = "+60 max HP and a bigger body that is hard to knock back.", ColorHex = "#c08040", Value = 60f, Value2 = 1.2f, Cosmetic = "giant" },
                new RelicsRow { Id = "gladiator_helm", Name = "Gladiator Helm", Description = "Each rival within 6 tiles adds 10% damage and takes 5% off the damage you take.", ColorHex = "#d0a040", Value = 0.1f, Value2 = 6f, Cosmetic = "r_helm" },
                new RelicsRow { Id = "grasshopper", Name = "Grasshopper", Description = "Rolls go twice as far, fly over pits and dodge every direct hit.", ColorHex = "#8ee04a", Value = 2f, Cosmetic = "springs" },
                new RelicsRow { Id = "gunslinger_holster", Name = "Gunslinger Holster", Description = "The first shot after 1.5 s of quiet hits 50% harder and fans five more.", ColorHex = "#a06030", Value = 1.5f, Value2 = 1.5f, Cosmetic = "r_holster" },
                new RelicsRow { Id = "guon", Name = "Guon Stones", Description = "Two stones orbit you and pop the shots they touch.", ColorHex = "#60a0ff", Value = 1.5f, Value2 = 1.3f, Cosmetic = "guon" },
                new RelicsRow { Id = "halo", Name = "Halo", Description = "After 3 s without damage you heal 4 HP a second.", ColorHex = "#fff0a0", Value = 4f, Value2 = 3f, Cosmetic = "halo" },
                new RelicsRow { Id = "headhunter_sash", Name = "Headhunter Sash", Description = "Each rival you kill adds 10 max HP, up to 5 heads.", ColorHex = "#c0f0e0", Value = 10f, Value2 = 5f, Cosmetic = "r_sash" },
                new RelicsRow { Id = "hellfire_pact", Name = "Hellfire Pact", Description = "Below 30% health you turn into a demon: 30% more damage, and you burn those near you.", ColorHex = "#ff4010", Value = 1.3f, Value2 = 0.3f, Cosmetic = "r_hellfire" },
                new RelicsRow { Id = "hero_cape", Name = "Hero Cape", Description = "The first shot within 1.5 s of a roll hits 50% harder.", ColorHex = "#ff3040", Value = 1.5f, Value2 = 1.5f, Cosmetic = "cape" },
                new RelicsRow { Id = "hive_queen", Name = "Hive Queen", Description = "An extra homing shot, and bees sting anything close to you.", ColorHex = "#ffd21a", Value = 6f, Value2 = 2.2f, Cosmetic = "bees" },
                new RelicsRow { Id = "hunters_visor", Name = "Hunter's Visor", Description = "+25% damage on hits 8 or more tiles away.", ColorHex = "#ff5050", Value = 1.25f, Value2 = 8f, Cosmetic = "visor" },
                new RelicsRow { Id = "illusion_mirror", Name = "Illusion Mirror", Description = "Rolling leaves a decoy that draws monsters, then bursts.", ColorHex = "#d0d8ff", Value = 20f, Value2 = 2f, Cosmetic = "r_mirror" },
                new RelicsRow { Id = "iron_skin", Name = "Iron Skin", Description = "Take 15% less damage.", ColorHex = "#a0a8b0", Value = 0.85f, Cosmetic = "iron" },
                new RelicsRow { Id = "juggernaut_plate", Name = "Juggernaut Plate", Description = "No single hit takes more than 20% of your max HP.", ColorHex = "#a0b0c8", Value = 0.2f, Cosmetic = "r_plate" },
                new RelicsRow { Id = "kings_ransom", Name = "King's Ransom", Description = "Damage you deal to a boss pays a coin for every 25.", ColorHex = "#ffd040", Value = 1f, Value2 = 25f, Cosmetic = "r_chain" },
                new RelicsRow { Id = "kingslayer", Name = "Kingslayer", Description = "+40% damage against the fighter with the bounty.", ColorHex = "#c02020", Value = 1.4f, Cosmetic = "war_paint" },
                new RelicsRow { Id = "last_stand", Name = "Last Stand", Description = "Below 35% health your shots hit 50% harder.", ColorHex = "#ff7020", Value = 1.5f, Value2 = 0.35f, Cosmetic = "bandana" },
                new RelicsRow { Id = "lodestone", Name = "Lodestone", Description = "Coins fly to you from 4 tiles away.", ColorHex = "#c04040", Value = 4f, Cosmetic = "magnet" },
                new RelicsRow { Id = "lone_wolf", Name = "Lone Wolf", Description = "With no rival within 10 tiles you move faster and hit 20% harder.", ColorHex = "#8a7a6a", Value = 0.2f, Value2 = 10f, Cosmetic = "r_pelt" },
                new RelicsRow { Id = "lucky_clover", Name = "Lucky Clover", Description = "The first card reroll of each shop is free.", ColorHex = "#50d060", Cosmetic = "clover" },
                new RelicsRow { Id = "mad_bomber", Name = "Mad Bomber", Description = "Rolling drops a bomb that goes off 1.5 s later.", ColorHex = "#ff6020", Value = 35f, Value2 = 1.5f, Cosmetic = "r_flask" },
                new RelicsRow { Id = "mantis_blades", Name = "Mantis Blades", Description = "Rolling through rivals and monsters cuts them for 15.", ColorHex = "#60e080", Value = 15f, Cosmetic = "blades" },
                new RelicsRow { Id = "mech_helmet", Name = "Mech Helmet", Description = "Your blank calls down a mech that crashes for 40 and halves the damage you take for 3 s.", ColorHex = "#7a8494", Value = 40f, Value2 = 3f, Cosmetic = "r_mech" },
                new RelicsRow { Id = "midas", Name = "Midas Touch", Description = "Coins you pick up are worth 50% more.", ColorHex = "#ffe060", Value = 1.5f, Cosmetic = "moneybag" },
                new RelicsRow { Id = "mini_me", Name = "Mini Me", Description = "A smaller, faster you, with 20 less max HP.", ColorHex = "#ffa0d0", Value = 0.72f, Value2 = 0.15f, Cosmetic = "tiny" },
                new RelicsRow { Id = "necro_tome", Name = "Necro Tome", Description = "Monsters you kill may rise to fight for you, three at a time.", ColorHex = "#3fae5a", Value = 10f, Value2 = 3f, Cosmetic = "r_tome" },
                new RelicsRow { Id = "ninja_mark", Name = "Ninja Mark", Description = "Your blank leaves a shadow; blank again within 3 s to swap back to it.", ColorHex = "#303048", Value = 3f, Cosmetic = "r_ninja" },
                new RelicsRow { Id = "outlaw_badge", Name = "Outlaw Badge", Description = "You always carry a bounty, and it pays you 6 every 20 s.", ColorHex = "#c09050", Value = 6f, Value2 = 20f, Cosmetic = "r_wanted" },
                new RelicsRow { Id = "paladin_oath", Name = "Paladin's Oath", Description = "Your blank smites everything within 3 tiles for 30.", ColorHex = "#ffe8a0", Value = 30f, Value2 = 3f, Cosmetic = "r_paladin" },
                new RelicsRow { Id = "phantom_steed", Name = "Phantom Steed", Description = "Your blank summons a ghost horse: 60% faster for 4 s, trampling monsters.", ColorHex = "#a0e0ff", Value = 4f, Value2 = 0.6f, Cosmetic = "r_horseshoe" },
                new RelicsRow { Id = "phantom_twin", Name = "Phantom Twin", Description = "A ghostly twin fires an echo of every 3rd shot at 60% damage.", ColorHex = "#c0f0ff", Value = 0.6f, Value2 = 3f, Cosmetic = "twin" },
                new RelicsRow { Id = "phoenix", Name = "Phoenix", Description = "Once a round, rise from death at half health in a 30-damage burst of flame.", ColorHex = "#ff8020", Value = 0.5f, Value2 = 30f, Cosmetic = "phoenix" },
                new RelicsRow { Id = "pirate_hat", Name = "Pirate Hat", Description = "Your blank fires a broadside of cannonballs to both sides.", ColorHex = "#2a1a10", Value = 20f, Value2 = 4f, Cosmetic = "r_tricorn" },
                new RelicsRow { Id = "plague_mask", Name = "Plague Mask", Description = "Immune to poison; walking leaves a toxic trail.", ColorHex = "#8ee04a", Value = 25f, Value2 = 2.5f, Cosmetic = "r_beak" },
                new RelicsRow { Id = "predator_collar", Name = "Predator Collar", Description = "+15% damage against rivals under 40% health, and you see who they are.", ColorHex = "#e04030", Value = 1.15f, Value2 = 0.4f, Cosmetic = "r_collar" },
                new RelicsRow { Id = "prism_skin", Name = "Prism Skin", Description = "Every 4th bullet that hits you is blocked and refracted back as 3 shots.", ColorHex = "#ffb0f0", Value = 4f, Value2 = 3f, Cosmetic = "prism" },
                new RelicsRow { Id = "pyromancer", Name = "Pyromancer", Description = "Immune to burning; rolling leaves fire, and standing in your own fire heals.", ColorHex = "#ff6020", Value = 4f, Value2 = 3f, Cosmetic = "r_mantle" },
                new RelicsRow { Id = "rocket_pack", Name = "Rocket Pack", Description = "Blank dashes go 50% faster and fly over pits.", ColorHex = "#c0c8d0", Value = 0.5f, Cosmetic = "jetpack" },
                new RelicsRow { Id = "rodeo_spurs", Name = "Rodeo Spurs", Description = "Rolling into a monster mounts it for 4 s; it takes the hits meant for you.", ColorHex = "#e0b040", Value = 4f, Cosmetic = "r_spurs" },
                new RelicsRow { Id = "second_wind", Name = "Second Wind", Description = "Once a round, a lethal hit leaves you at 1 HP and briefly invulnerable.", ColorHex = "#ff80a0", Value = 1.5f, Cosmetic = "heart_spirit" },
                new RelicsRow { Id = "seraph_wings", Name = "Seraph Wings", Description = "Move 15% faster and glide over pits.", ColorHex = "#ffffff", Value = 0.15f, Cosmetic = "wings" },
                new RelicsRow { Id = "serpent", Name = "Serpent", Description = "Your rolls hit rivals for 30 more and poison them.", ColorHex = "#4ab04a", Value = 30f, Value2 = 40f, Cosmetic = "tail" },
                new RelicsRow { Id = "shaman_totem", Name = "Shaman Totem", Description = "Your blank plants a totem that heals you and speeds your fire while near it.", ColorHex = "#60ff90", Value = 4f, Value2 = 0.25f, Cosmetic = "r_mask" },
                new RelicsRow { Id = "sheriff_star", Name = "Sheriff Star", Description = "Monsters near you take 25% more damage and pay an extra coin.", ColorHex = "#f0d060", Value = 1.25f, Value2 = 6f, Cosmetic = "r_star" },
                new RelicsRow { Id = "siren_song", Name = "Siren Song", Description = "Monsters within 5 tiles turn on the nearest rival.", ColorHex = "#70e0ff", Value = 5f, Cosmetic = "r_shell" },
                new RelicsRow { Id = "snake_flute", Name = "Snake Flute", Description = "Your blank charms nearby monsters to fight for you for 8 s.", ColorHex = "#c060a0", Value = 4f, Value2 = 8f, Cosmetic = "r_flute" },
                new RelicsRow { Id = "soul_lantern", Name = "Soul Lantern", Description = "Kills store souls; your blank releases them as homing shots.", ColorHex = "#a0ffe0", Value = 25f, Value2 = 5f, Cosmetic = "r_lantern" },
                new RelicsRow { Id = "spider_brooch", Name = "Spider Brooch", Description = "Rolling leaves webs that slow rivals by 30%.", ColorHex = "#6a5a8a", Value = 0.3f, Value2 = 4f, Cosmetic = "r_spider" },
                new RelicsRow { Id = "spiked_shell", Name = "Spiked Shell", Description = "Anything that touches you takes 10 damage and is knocked away.", ColorHex = "#b0a080", Value = 10f, Cosmetic = "spikes" },
                new RelicsRow { Id = "spring_heels", Name = "Spring Heels", Description = "Rolls go 40% further and 20% faster.", ColorHex = "#80e080", Value = 1.4f, Value2 = 1.2f, Cosmetic = "springs" },
                new RelicsRow { Id = "stand", Name = "Stand", Description = "Every 3rd shot your stand throws a three-punch barrage at the nearest target.", ColorHex = "#b080ff", Value = 7f, Value2 = 4.5f, Cosmetic = "stand" },
                new RelicsRow { Id = "starfall_pendant", Name = "Starfall Pendant", Description = "A star falls where you make a kill, blasting for 40.", ColorHex = "#fff0a0", Value = 40f, Value2 = 2.5f, Cosmetic = "r_pendant" },
                new RelicsRow { Id = "stoneskin_idol", Name = "Stoneskin Idol", Description = "After standing still for 1 s you take 60% less damage.", ColorHex = "#a0a090", Value = 0.4f, Value2 = 1f, Cosmetic = "r_idol" },
                new RelicsRow { Id = "storm_cloud", Name = "Star of Storms", Description = "A storm cloud strikes the nearest target every 2 s.", ColorHex = "#a0c0ff", Value = 10f, Value2 = 2f, Cosmetic = "cloud" },
                new RelicsRow { Id = "sundown_poncho", Name = "Sundown Poncho", Description = "In the last room you hit 25% harder and fire 25% faster.", ColorHex = "#d08040", Value = 0.25f, Cosmetic = "r_poncho" },
                new RelicsRow { Id = "third_arm", Name = "Third Arm", Description = "Every 2nd shot a third arm fires your other gun too.", ColorHex = "#e0a080", Value = 0.6f, Value2 = 2f, Cosmetic = "third_arm" },
                new RelicsRow { Id = "third_eye", Name = "Third Eye", Description = "Your shots home in on targets.", ColorHex = "#c080ff", Cosmetic = "third_eye" },
                new RelicsRow { Id = "thunder_step", Name = "Thunder Step", Description = "The end of a roll sets off a lightning burst, every 3 s.", ColorHex = "#c0d8ff", Value = 20f, Value2 = 3f, Cosmetic = "r_thunder" },
                new RelicsRow { Id = "thunderbird", Name = "Thunderbird", Description = "Your blank turns you into a bolt of lightning that strikes everything along the way.", ColorHex = "#fff060", Value = 7f, Value2 = 20f, Cosmetic = "r_tfeather" },
                new RelicsRow { Id = "treasure_map", Name = "Treasure Map", Description = "Every chest you open also pays 15.", ColorHex = "#e0c080", Value = 15f, Cosmetic = "r_map" },
                new RelicsRow { Id = "vampire_cloak", Name = "Vampire Cloak", Description = "Rolls dodge every direct hit; rolling through targets drains 10 HP from each.", ColorHex = "#7a1020", Value = 10f, Cosmetic = "r_cloak" },
                new RelicsRow { Id = "walking_arsenal", Name = "Walking Arsenal", Description = "Switching guns fires a free volley of 3 shots.", ColorHex = "#8a8a9a", Value = 3f, Value2 = 1f, Cosmetic = "r_rack" },
                new RelicsRow { Id = "warlock_grimoire", Name = "Warlock Grimoire", Description = "Your blank curses rivals within 5 tiles: they take 20% more damage for 4 s.", ColorHex = "#6020a0", Value = 1.2f, Value2 = 4f, Cosmetic = "r_grimoire" },
                new RelicsRow { Id = "windwalker", Name = "Windwalker", Description = "Your blank spins up a whirlwind around you for 3 s.", ColorHex = "#c0f0ff", Value = 3f, Value2 = 2f, Cosmetic = "r_greaves" },
                new RelicsRow { Id = "winters_breath", Name = "Winter's Breath", Description = "A cold aura chills everything within 2.5 tiles.", ColorHex = "#8fe6ff", Value = 25f, Value2 = 2.5f, Cosmetic = "frost" },
            };

            // Met when every listed card is owned; Damage and StatusMult multiply, so 1 means no change.
            Synergies = new SynergiesRow[]
            {
                new SynergiesRow { Id = "wildfire", Name = "Wildfire", Description = "Fire spreads: burning is 40% stronger and shots hit 10% harder.", Cards = new[] { "incendiary_rounds", "dragons_breath", "inferno_tank" }, Damage = 1.1f, StatusMult = 1.4f, Tint = "#ff7a2a", ColorHex = "#ff7a2a" },
                new SynergiesRow { Id = "deep_freeze", Name = "Deep Freeze", Description = "Chill is 40% stronger.", Cards = new[] { "cryo_coil", "blizzard_engine", "frostfire_barrel" }, Damage = 1f, StatusMult = 1.4f, Tint = "#8fe6ff", ColorHex = "#8fe6ff" },
                new SynergiesRow { Id = "storm_front", Name = "Storm Front", Description = "Hits arc to two more targets and shock 25% harder.", Cards = new[] { "tesla_coil", "lightning_rod", "storm_caller" }, Damage = 1f, StatusMult = 1.25f, Chain = 2, Tint = "#fff27a", ColorHex = "#fff27a" },
                new SynergiesRow { Id = "pestilence", Name = "Pestilence", Description = "Poison is 50% stronger.", Cards = new[] { "venom_gland", "plague_rounds" }, Damage = 1f, StatusMult = 1.5f, Tint = "#8ee04a", ColorHex = "#8ee04a" },
                new SynergiesRow { Id = "hive_mind", Name = "Hive Mind", Description = "One more shot per trigger pull, and every shot is a bee.", Cards = new[] { "hive_core", "swarm_chamber" }, Damage = 1f, ExtraProjectiles = 1, StatusMult = 1.2f, ProjFrom = 14, SoundFrom = 14, Tint = "#ffd21a", ColorHex = "#ffd21a" },
                new SynergiesRow { Id = "bullet_hose", Name = "Bullet Hose", Description = "Two more bullets per shot.", Cards = new[] { "swarm_chamber", "scattershot_drum", "buckshot_choke" }, Damage = 1f, ExtraProjectiles = 2, StatusMult = 1f, Tint = "none", ColorHex = "#e0a060" },
                new SynergiesRow { Id = "dead_eye", Name = "Dead Eye", Description = "Critical hits are far harder and every shot hits 15% harder.", Cards = new[] { "marksman_scope", "rifled_barrel", "laser_sight" }, Damage = 1.15f, StatusMult = 1f, CritMultAdd = 0.5f, Tint = "none", ColorHex = "#ff5050" },
                new SynergiesRow { Id = "big_game", Name = "Big Game", Description = "Huge rounds: 25% more damage.", Cards = new[] { "big_bore", "big_iron", "heavy_slugs" }, Damage = 1.25f, StatusMult = 1f, Tint = "none", ColorHex = "#c0a080" },
                new SynergiesRow { Id = "demolition_crew", Name = "Demolition Crew", Description = "Even more of your shots explode.", Cards = new[] { "det_cord", "demolition_core", "volatile_rounds" }, Damage = 1.1f, StatusMult = 1f, ExplodeEvery = 5, Tint = "#ff9a3a", ColorHex = "#ff9a3a" },
                new SynergiesRow { Id = "bloodsucker", Name = "Bloodsucker", Description = "Blood-fed shots hit 15% harder.", Cards = new[] { "leech_barrel", "vampire_core", "fang_charm" }, Damage = 1.15f, StatusMult = 1f, Tint = "#c8283c", ColorHex = "#c8283c" },
                new SynergiesRow { Id = "ricochet_king", Name = "Ricochet King", Description = "Bouncing shots hit 15% harder.", Cards = new[] { "rubber_rounds", "ricochet_prism", "bounce_seek" }, Damage = 1.15f, StatusMult = 1f, Tint = "#ffb0f0", ColorHex = "#ffb0f0" },
            };

            // Each Needs entry must be met; "|" separates alternatives (card id, relic:<id> or gun:<id>).
            // Damage, StatusMult, Armor and FireRate multiply, so 1 means no change.
            Ascensions = new AscensionsRow[]
            {
                new AscensionsRow { Id = "hive", Name = "Hive Lord", Description = "One more shot, 25% stronger poison and 10% faster fire.", Needs = new[] { "hive_core", "relic:hive_queen|swarm_chamber" }, Look = "hive", ColorHex = "#ffd21a", Damage = 1.1f, ExtraProjectiles = 1, StatusMult = 1.25f, Armor = 1f, FireRate = 1.1f },
                new AscensionsRow { Id = "storm", Name = "Stormborn", Description = "Hits arc to two more targets and shock 30% harder.", Needs = new[] { "storm_caller|tesla_coil", "lightning_rod", "relic:storm_cloud|relic:thunderbird|relic:thunder_step" }, Look = "storm", ColorHex = "#a0c0ff", Damage = 1.05f, StatusMult = 1.3f, Chain = 2, Armor = 1f, FireRate = 1f },
                new AscensionsRow { Id = "inferno", Name = "Inferno", Description = "Burning is 35% stronger and shots hit 10% harder.", Needs = new[] { "incendiary_rounds|dragons_breath", "inferno_tank|spray_nozzle", "relic:pyromancer|relic:hellfire_pact|relic:phoenix" }, Look = "inferno", ColorHex = "#ff6020", Damage = 1.1f, StatusMult = 1.35f, Armor = 1f, FireRate = 1f },
                new AscensionsRow { Id = "frost", Name = "Frostbound", Description = "Chill is 30% stronger and you take 10% less damage.", Needs = new[] { "cryo_coil|blizzard_engine", "frostfire_barrel", "relic:frost_queen|relic:winters_breath" }, Look = "frost", ColorHex = "#8fe6ff", Damage = 1f, StatusMult = 1.3f, Armor = 0.9f, FireRate = 1f },
                new AscensionsRow { Id = "plague", Name = "Plague Doctor", Description = "Poison is 40% stronger and you regenerate 1 HP a second.", Needs = new[] { "venom_gland", "plague_rounds", "relic:plague_mask|relic:serpent|relic:spider_brooch" }, Look = "plague", ColorHex = "#8ee04a", Damage = 1f, StatusMult = 1.4f, Regen = 1f, Armor = 1f, FireRate = 1f },
                new AscensionsRow { Id = "void", Name = "Voidwalker", Description = "Every 8th shot becomes a singularity, and shots hit 10% harder.", Needs = new[] { "black_hole_core", "phase_rounds|blink_core", "relic:warlock_grimoire|relic:necro_tome|relic:ectoplasm" }, Look = "void", ColorHex = "#9a5cff", Damage = 1.1f, StatusMult = 1f, Armor = 1f, FireRate = 1f, SingularityEvery = 8 },
                new AscensionsRow { Id = "gunslinger", Name = "Legendary Gunslinger", Description = "Faster, harder shots and much harder critical hits.", Needs = new[] { "quickdraw_holster|hair_trigger", "lucky_seven", "relic:gunslinger_holster|relic:sheriff_star|relic:outlaw_badge|relic:sundown_poncho" }, Look = "gunslinger", ColorHex = "#d08040", Damage = 1.1f, StatusMult = 1f, CritMultAdd = 0.5f, Armor = 1f, FireRate = 1.15f },
                new AscensionsRow { Id = "seraph", Name = "Seraph", Description = "You regenerate 2 HP a second and take 15% less damage.", Needs = new[] { "relic:seraph_wings|relic:halo", "relic:paladin_oath|relic:phoenix|relic:aegis_bubble", "medic|fang_charm" }, Look = "seraph", ColorHex = "#fff0a0", Damage = 1.05f, StatusMult = 1f, Regen = 2f, Armor = 0.85f, FireRate = 1f },
                new AscensionsRow { Id = "clockwork", Name = "Clockwork", Description = "20% faster fire.", Needs = new[] { "spin_motor|overclocked_bolt", "sentry_stock", "relic:chrono_watch|relic:engineer_belt|relic:mech_helmet" }, Look = "clockwork", ColorHex = "#e0b060", Damage = 1f, StatusMult = 1f, Armor = 1f, FireRate = 1.2f },
                new AscensionsRow { Id = "juggernaut", Name = "Juggernaut", Description = "Take 25% less damage, and your rolls hit like a truck.", Needs = new[] { "titan_frame|titanium_frame", "kevlar_lining|riot_shield", "relic:juggernaut_plate|relic:iron_skin|relic:stoneskin_idol|relic:giants_belt" }, Look = "juggernaut", ColorHex = "#a0b0c8", Damage = 1f, StatusMult = 1f, Armor = 0.75f, FireRate = 1f, RollDamage = 15f },
                new AscensionsRow { Id = "prism", Name = "Prismatic", Description = "Shots bounce twice more and hit 10% harder.", Needs = new[] { "ricochet_prism", "rubber_rounds|mirror_chamber", "relic:prism_skin|relic:deflector_field" }, Look = "prism", ColorHex = "#ffb0f0", Damage = 1.1f, StatusMult = 1f, BouncesAdd = 2f, Armor = 1f, FireRate = 1f },
                new AscensionsRow { Id = "beast", Name = "Apex Beast", Description = "Shots hit 15% harder and your rolls maul for 20.", Needs = new[] { "fang_charm|leech_barrel", "combat_spurs|thorn_grip", "relic:beast_mode|relic:beast_whistle|relic:lone_wolf|relic:predator_collar" }, Look = "beast", ColorHex = "#c87a3a", Damage = 1.15f, StatusMult = 1f, Armor = 1f, FireRate = 1.05f, RollDamage = 20f },
            };
        }
    }
}
