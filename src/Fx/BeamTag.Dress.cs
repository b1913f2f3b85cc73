using GungeonRounds.Shop;
using UnityEngine;

namespace GungeonRounds.Fx
{
    public sealed partial class BeamTag
    {
        int _dressI;

        /// <summary>The beam dressed as a shot is: its own colour and its cards' colours in turn, shed in
        /// the gun's shape along the path. It runs every BeamEvery frames, flows from the muzzle
        /// outward, and creeps out with the beam, reaching the tip after ReachTimeS of firing.</summary>
        void Dress(GunBuild B, float now)
        {
            if (_path.Count < 2 || Time.frameCount % BeamEvery != 0) return;
            int nc = _cols != null ? _cols.Length : 0;
            // As with a shot, a beam with no card colours and no trail colour wears no dress.
            if (nc == 0 && B.Trail.a <= 0f) return;
            Color own = B.Trail.a > 0f ? Color.Lerp(_main, B.Trail, 0.5f) : _main;
            int slots = 1 + nc;
            // Example: 1 s into a 2 s reach the dress covers the first half of the beam.
            float reach = Mathf.Min(1f, _firing / ReachTimeS);
            // One mote per colour, thinned like a shot's trail when many shots are live.
            int n = Mathf.Max(1, Mathf.RoundToInt(slots * BulletTag.DressShare));
            float flow = Mathf.Repeat(now * 1.5f, 1f);
            Vector2 rise = _shape == Particles.Shape.Note || _shape == Particles.Shape.Puff ? Vector2.up * 0.5f : Vector2.zero;
            float sz = (0.08f + 0.03f * nc) * (_shape == Particles.Shape.Note ? 1.3f : 1f);
            for (int i = 0; i < n; i++)
            {
                int roll = (_dressI++) % slots;
                Color c = roll == 0 ? own : _cols[roll - 1];
                Vector2 at = PointAt(reach * (i + flow) / n);
                Particles.One(at + UnityEngine.Random.insideUnitCircle * Width * 0.5f, rise, c,
                    _shape == Particles.Shape.Puff ? 0.35f : 0.24f, sz, _shape, 0f, 0f, 0.5f);
            }
        }
    }
}
