using UnityEngine;

namespace GungeonRounds.Fx
{
    /// <summary>A renderer's own copy of a shared material, destroyed with that
    /// renderer, so changes to it don't touch every other user of the shared
    /// asset.</summary>
    public sealed class OwnedMaterial : MonoBehaviour
    {
        public Material M;
        /// <summary>
        /// Unity's bool check skips a material that is null or already destroyed.
        /// </summary>
        private void OnDestroy() { if (M) Destroy(M); }
    }
}
