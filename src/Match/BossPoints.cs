/*
 * Holds one fighter's boss-stage tallies and turns them into points. Hits and status hits grow by
 * square root, dodges and blocks are capped, and survival time pays 3 points per 5 seconds. Total
 * subtracts the penalty, rounds and floors at zero. The owner writes and reads a fixed binary
 * block of its own tallies, and the full form appends the rest. Readers must consume fields in
 * exactly the order they were written.
 */
using System.IO;
using UnityEngine;

namespace GungeonRounds.Match
{
    /// <summary>
    /// One fighter's points for the boss stage, kept apart from the regular ones.
    /// </summary>
    public sealed class BossPoints
    {
        public int Hits, Dodges, Blocks, Deaths;
        public float AliveS, Penalty, DamagePts;
        public int StatusHits, Bursts;
        public int Place = -1;
        public byte Reward;
        public bool Lucky;

        /// <summary>
        /// Square-root growth: 25 hits give 60 points, 100 hits give 120.
        /// </summary>
        public float HitPts { get { return 12f * Mathf.Sqrt(Hits); } }
        /// <summary>
        /// Capped at 120, reached at 30 dodges; blocks cap at 100 after 10.
        /// </summary>
        public float DodgePts { get { return Mathf.Min(120f, Dodges * 4f); } }
        public float BlockPts { get { return Mathf.Min(100f, Blocks * 10f); } }
        public float StatusPts { get { return 6f * Mathf.Sqrt(StatusHits) + Bursts * 15f; } }
        /// <summary>
        /// Example: 60 s alive gives 36 points.
        /// </summary>
        public float AlivePts { get { return AliveS / 5f * 3f; } }
        public float Raw
        {
            get { return HitPts + DodgePts + BlockPts + StatusPts + AlivePts + DamagePts; }
        }
        /// <summary>
        /// Deaths count nowhere in Raw. Example: Raw 40.6 with Penalty 50 gives 0, not -9.
        /// </summary>
        public int Total { get { return Mathf.Max(0, Mathf.RoundToInt(Raw - Penalty)); } }

        public void Clear()
        {
            Hits = Dodges = Blocks = Deaths = 0;
            AliveS = Penalty = DamagePts = 0f;
            StatusHits = Bursts = 0;
            Place = -1;
            Reward = 0;
            Lucky = false;
        }

        /// <summary>The part the owning fighter records.</summary>
        public void WriteOwner(BinaryWriter w)
        {
            // Four ints and two floats: 24 bytes.
            w.Write(Hits); w.Write(Dodges); w.Write(Blocks); w.Write(Deaths); w.Write(AliveS); w.Write(Penalty);
        }
        public void ReadOwner(BinaryReader r)
        {
            Hits = r.ReadInt32(); Dodges = r.ReadInt32(); Blocks = r.ReadInt32(); Deaths = r.ReadInt32();
            AliveS = r.ReadSingle(); Penalty = r.ReadSingle();
        }

        /// <summary>Every field; reading can skip over the owner's part to keep the local values.</summary>
        public void WriteAll(BinaryWriter w)
        {
            WriteOwner(w);
            w.Write(StatusHits); w.Write(Bursts); w.Write(DamagePts);
            // Place is written as a signed byte so -1 survives the trip; values outside -128 to
            // 127 would not.
            w.Write((sbyte)Place); w.Write(Reward); w.Write(Lucky);
        }
        public void ReadAll(BinaryReader r, bool keepOwner)
        {
            // With keepOwner the owner block is read into a throwaway object, only to move the
            // stream past it, so local tallies stay as they are.
            if (keepOwner) { var scratch = new BossPoints(); scratch.ReadOwner(r); }
            else ReadOwner(r);
            StatusHits = r.ReadInt32(); Bursts = r.ReadInt32(); DamagePts = r.ReadSingle();
            Place = r.ReadSByte(); Reward = r.ReadByte(); Lucky = r.ReadBoolean();
        }
    }
}
