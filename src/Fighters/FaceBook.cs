/*
 * Keeps the player's face designs in a text file under Plugin.LocalDir: one "selected=" line, then
 * one encoded design per line. The file is read lazily, once per run. Every public entry point
 * calls Load first. Each change then rewrites the whole file with Save and calls Changed, so a
 * live NetSession can send the new look. A second running copy uses its own file and a fixed seed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using GungeonRounds.Net;

namespace GungeonRounds.Fighters
{
    /// <summary>The player's saved face designs, up to <see cref="MaxSlots"/>, kept on disk,
    /// and which one is worn.</summary>
    public static class FaceBook
    {
        public const int MaxSlots = 8;

        /// <summary>
        /// After Load this always holds 1 to MaxSlots designs, because Load adds a random one when
        /// the file yields none and Delete refuses to remove the last.
        /// </summary>
        public static readonly List<FaceDesign> Slots = new List<FaceDesign>();
        public static int Selected;

        private static bool _loaded;
        private static string FilePath => Path.Combine(Plugin.LocalDir, Plugin.SecondCopy ? "faces_second_copy.txt" : "faces.txt");

        public static FaceDesign Current { get { Load(); return Slots[Selected]; } }
        /// <summary>The worn design, encoded as it is sent to other players.</summary>
        public static string CurrentLook => Current.Encode();

        /// <summary>Reads the file on first touch.</summary>
        public static void Load()
        {
            if (_loaded) return;
            // Set before reading so that a failed or partial read is not retried later in the run.
            _loaded = true;
            Slots.Clear();
            Selected = 0;
            try
            {
                if (File.Exists(FilePath))
                    foreach (var line0 in File.ReadAllLines(FilePath))
                    {
                        var line = line0.Trim();
                        // Substring(9) skips "selected=", and an unparsable value leaves Selected
                        // at 0. Lines past the eighth design, or lines that fail to decode, are
                        // dropped and vanish at the next Save.
                        if (line.StartsWith("selected=")) int.TryParse(line.Substring(9), out Selected);
                        else if (Slots.Count < MaxSlots && FaceDesign.TryDecode(line, out var d)) Slots.Add(d);
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[faces] couldn't read saved faces: {e.Message}"); }

            if (Slots.Count == 0)
            {
                int seed = Plugin.SecondCopy ? 4242 : Mathf.Abs(NetSession.LocalName().GetHashCode());
                Slots.Add(FaceDesign.Random(seed));
                Save();
            }
            // Covers stale indices: "selected=9" with three designs ends up wearing #3.
            Selected = Mathf.Clamp(Selected, 0, Slots.Count - 1);
            Plugin.Log.LogInfo($"[faces] {Slots.Count} saved face(s), wearing #{Selected + 1}");
        }

        public static void Save()
        {
            try
            {
                var lines = new List<string> { "selected=" + Selected };
                foreach (var d in Slots) lines.Add(d.Encode());
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[faces] couldn't save faces: {e.Message}"); }
        }

        public static void Select(int i) { Load(); i = Mathf.Clamp(i, 0, Slots.Count - 1); if (i != Selected) { Selected = i; Save(); Changed(); } }

        public static void SetCurrent(FaceDesign d) { Load(); if (Slots[Selected].Encode() != d.Encode()) { Slots[Selected] = d; Save(); Changed(); } }

        /// <summary>Adds a fresh face (a copy of the current one, or random) and wears it. Returns false at the cap.</summary>
        public static bool Add(bool random) { Load(); if (Slots.Count >= MaxSlots) return false; Slots.Add(random ? FaceDesign.Random(UnityEngine.Random.Range(0, int.MaxValue)) : Current); Selected = Slots.Count - 1; Save(); Changed(); return true; }

        /// <summary>
        /// Keeps the same design worn when an earlier slot goes: with Selected 3, Delete(1) gives
        /// 2. Deleting the worn slot wears the next one, or the new last one when the worn slot was
        /// last.
        /// </summary>
        public static void Delete(int i) { Load(); if (Slots.Count <= 1 || i < 0 || i >= Slots.Count) return; Slots.RemoveAt(i); if (Selected >= Slots.Count || Selected > i) Selected = Mathf.Max(0, Selected - 1); Save(); Changed(); }

        private static void Changed() { if (NetSession.Instance != null) NetSession.Instance.LocalLookChanged(); }
    }
}
