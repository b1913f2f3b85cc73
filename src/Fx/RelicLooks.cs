/*
 * Maps each relic's cosmetic id to a sprite and a body slot, then places one sprite per worn relic
 * relative to the fighter's body blob. Look is the single id table, shared by Icon for previews
 * and by Draw. Draw resolves each relic key through its data row to that id. Per-slot counters
 * offset repeated Head, Back, Chest and Hip items so they stack rather than overlap. Each position
 * is passed to Particles.Frame; nothing persistent is created here.
 */
using System.Collections.Generic;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using UnityEngine;

namespace GungeonRounds.Fx {
// Per-relic worn look: hand-drawn sprites seated on the right part of the body.
// Pure read of f.Relics; no gameplay.
public static class RelicLooks {
    enum At : byte { Head, Face, Back, Hip, Feet, Chest, Above }

    static readonly Dictionary<string, System.Collections.Generic.KeyValuePair<Sprite, At>> _cache = new();

    // Keyed on the Cosmetic *id* (r_tome, r_flute, ...), which is stable across
    // translations -- unlike the display Name.
    static bool Look(string key, out Sprite s, out At at) {
        // Gives the out parameters values on every path; an unknown id returns false from the
        // default case.
        at = At.Hip; s = null;
        switch (key) {
            case "r_tome":      s = Art3.Tome;       at = At.Hip;   break;
            case "r_flute":     s = Art3.Flute;      at = At.Back;  break;
            case "r_whistle":   s = Art3.Whistle;    at = At.Chest; break;
            case "r_glove":     s = Art3.Glove;      at = At.Hip;   break;
            case "r_shell":     s = Art3.Shell;      at = At.Chest; break;
            case "r_spurs":     s = Art3.Spurs;      at = At.Feet;  break;
            case "r_horseshoe": s = Art3.Horseshoe;  at = At.Back;  break;
            case "r_mech":      s = Art3.Mech;       at = At.Head;  break;
            case "r_wrench":    s = Art3.Wrench;     at = At.Hip;   break;
            case "r_tricorn":   s = Art3.Tricorn;    at = At.Head;  break;
            case "r_tfeather":  s = Art3.TFeather;   at = At.Back;  break;
            case "r_paladin":   s = Art3.Paladin;    at = At.Chest; break;
            case "r_mask":      s = Art3.TribalMask; at = At.Back;  break;
            case "r_lantern":   s = Art3.Lantern;    at = At.Hip;   break;
            case "r_sash":      s = Art3.Sash;       at = At.Chest; break;
            case "r_grimoire":  s = Art3.Grimoire;   at = At.Hip;   break;
            case "r_locket":    s = Art3.Locket;     at = At.Chest; break;
            case "r_ninja":     s = Art3.Headband;   at = At.Face;  break;
            case "r_mirror":    s = Art3.Mirror;     at = At.Hip;   break;
            case "r_satchel":   s = Art3.Satchel;    at = At.Back;  break;
            case "r_thunder":   s = Art3.ThunderBoot; at = At.Feet; break;
            case "r_spider":    s = Art3.Spider;     at = At.Chest; break;
            case "r_greaves":   s = Art3.Greave;     at = At.Feet;  break;
            case "r_cloak":     s = Art3.Cloak;      at = At.Back;  break;
            case "r_mantle":    s = Art3.Mantle;     at = At.Head;  break;
            case "r_tiara":     s = Art3.Tiara;      at = At.Head;  break;
            case "r_beak":      s = Art3.Beak;       at = At.Face;  break;
            case "r_hellfire":  s = Art3.Hellfire;   at = At.Head;  break;
            case "r_axe":       s = Art3.Axe;        at = At.Back;  break;
            case "r_veil":      s = Art3.Veil;       at = At.Head;  break;
            case "r_idol":      s = Art3.Idol;       at = At.Hip;   break;
            case "r_plate":     s = Art3.Plate;      at = At.Chest; break;
            case "r_helm":      s = Art3.Helm;       at = At.Head;  break;
            case "r_pelt":      s = Art3.Pelt;       at = At.Head;  break;
            case "r_skulls":    s = Art3.Skull;      at = At.Hip;   break;
            case "r_collar":    s = Art3.Collar;     at = At.Chest; break;
            case "r_holster":   s = Art3.Holster;    at = At.Hip;   break;
            case "r_rack":      s = Art3.Rack;       at = At.Back;  break;
            case "r_star":      s = Art3.Star;       at = At.Chest; break;
            case "r_wanted":    s = Art3.Wanted;     at = At.Above; break;
            case "r_map":       s = Art3.Map;        at = At.Hip;   break;
            case "r_flask":     s = Art3.Flask;      at = At.Hip;   break;
            case "r_pendant":   s = Art3.Pendant;    at = At.Chest; break;
            case "r_chain":     s = Art3.Chain;      at = At.Chest; break;
            case "r_poncho":    s = Art3.PonchoBadge;at = At.Chest; break;
            case "r_gauntlet":  s = Art3.Gauntlet;   at = At.Hip;   break;
            default: return false;
        }
        // A known id whose Art3 sprite is null also reports false, so Icon returns null and Draw
        // skips it.
        return s != null;
    }

    /// Loadout preview icon (shop card + ban panel). Same art as the worn look.
    public static Sprite Icon(string key) =>
        key != null && Look(key, out var s, out _) ? s : null;

    public static void Draw(Fighter f) {
        // Skip dead and bodiless fighters, so no worn relic outlives its wearer.
        if (f == null || !f.HasBody || f.Dead || f.Relics.Count == 0) return;
        var blob = Faces.BlobOf(f);
        // A missing blob or a disabled body renderer draws nothing.
        if (blob == null || blob.Body == null || !blob.Body.enabled) return;
        Vector2 p = blob.transform.position;
        // s mirrors horizontal offsets with facing; Back uses -s so back items sit on the side
        // opposite the facing.
        float s = f.FacingLeft ? -1f : 1f;
        // bs scales the head radius, the face height and the feet depth only. Chest, Back and Hip
        // offsets are fixed in world units.
        float bs = RelicFx.BodyScale(f);
        // With bs 1, the first head item sits 0.65 above the blob center and each further one 0.12
        // higher.
        float r = 0.55f * bs;
        // Face, Feet and Above have no counter, so several items in one of those slots share a
        // spot.
        int chest = 0, hip = 0, back = 0, head = 0;
        float t = Time.time;
        foreach (var key in f.Relics) {
            var row = Relics.Row(key);
            // Relics with no row, no cosmetic, or a cosmetic not starting with "r_" are skipped.
            if (row == null || row.Cosmetic == null || !row.Cosmetic.StartsWith("r_")) continue;
            if (!Look(row.Cosmetic, out var sp, out var a)) continue;
            Vector2 at;
            float z = -0.06f;
            bool noFlip = f.FacingLeft;
            switch (a) {
                case At.Head:  at = p + new Vector2(0f, r + 0.10f + 0.12f * (head++)); z = -0.08f; break;
                case At.Face:  at = p + new Vector2(s * 0.05f, 0.18f * bs); z = -0.09f; break;
                // back 0 sits at (-s*0.45, 0.05) and back 1 at (-s*0.57, 0.15). Back gets the
                // largest z of any slot.
                case At.Back:  at = p + new Vector2(-s * (0.45f + 0.12f * back), 0.05f + 0.10f * back); back++; z = 0.06f; break;
                case At.Feet:  at = p + new Vector2(s * 0.18f, -0.42f * bs); z = -0.05f; break;
                // Two columns, then rows stepping 0.14 down: chest 0 at (s*0.08, -0.05), 1 at
                // (s*0.24, -0.05), 2 at (s*0.08, -0.19).
                case At.Chest: at = p + new Vector2(s * (0.08f + 0.16f * (chest % 2)), -0.05f - 0.14f * (chest / 2)); chest++; z = -0.07f; break;
                case At.Above: at = p + new Vector2(0f, r + 0.55f + 0.06f * Mathf.Sin(t * 3f)); z = -0.08f; break;   // floating
                // hip 0 sits at (s*0.38, -0.20), 1 at (s*0.38, -0.35), and 2 moves out to (s*0.48,
                // -0.20).
                default:       at = p + new Vector2(s * (0.38f + 0.10f * (hip / 2)), -0.20f - 0.15f * (hip % 2)); hip++; break;   // Hip: belt, two rows
            }
            // Tinted white with the blob's alpha so relics fade with the body. Size is pixel width
            // over Ppu, so a 10-pixel sprite is 0.5 units. Every slot's z is shifted by a further
            // -0.2.
            Particles.Frame(at, new Color(1, 1, 1, blob.Alpha), sp.rect.width / PixelArt.Ppu,
                            Particles.Shape.Custom, sp, 0f, z - 0.2f, noFlip);
        }
    }
}
}
