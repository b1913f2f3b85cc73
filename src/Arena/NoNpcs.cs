/*
 * Removes listed kinds of NPCs, shops, shrines and interactables from the floor. Schedule sweeps
 * at once and arms two deadlines; Tick, called repeatedly, runs each pending sweep once. Each
 * sweep finds every loaded object carrying one of a fixed set of component types, detaches its
 * interactables from its room and from every player, then erases or destroys it. The removed names
 * are logged.
 */
using System;
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;
using GungeonRounds.Match;

namespace GungeonRounds.Arena
{
    // Shopkeepers, shrines, NPCs and other interactables are removed from the floor once it
    // is ready, and the sweep runs again one and four seconds later to catch anything that
    // appeared late.
    public static class NoNpcs
    {
        /// <summary>
        /// A value of -1 means no sweep is pending. The deadlines use real time, so a paused or
        /// slowed game clock does not delay them.
        /// </summary>
        private static float _again1 = -1f, _again2 = -1f;

        public static void Schedule()
        {
            Sweep("floor ready");
            _again1 = Time.realtimeSinceStartup + 1f;
            _again2 = Time.realtimeSinceStartup + 4f;
        }

        public static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            // Resetting to -1 before sweeping means each deadline fires once, even when Tick runs
            // many times after it passes.
            if (_again1 > 0f && now >= _again1) { _again1 = -1f; Sweep("+1 s"); }
            if (_again2 > 0f && now >= _again2) { _again2 = -1f; Sweep("+4 s"); }
        }

        public static int Sweep(string when)
        {
            // Outside a match, or with no dungeon, nothing is swept and the count is 0.
            if (!MatchState.Active || !GameManager.HasInstance || GameManager.Instance.Dungeon == null) return 0;
            var names = new List<string>();
            // One try guards every type, so a throw in one Kill skips the types after it, but
            // names gathered so far are still logged.
            try
            {
                Kill<TalkDoerLite>(names);
                Kill<TalkDoer>(names);
                Kill<BaseShopController>(names);
                Kill<ShopItemController>(names);
                Kill<ShrineController>(names);
                Kill<AdvancedShrineController>(names);
                Kill<ChallengeShrineController>(names);
                Kill<BeholsterShrineController>(names);
                Kill<GunberMuncherController>(names);
                Kill<SellCellController>(names);
                Kill<NoteDoer>(names);
                Kill<MirrorController>(names);
                Kill<BabyDragunJailController>(names);
                Kill<SecretFloorInteractableController>(names);
                Kill<ParadoxPortalController>(names);
                Kill<BasicInteractItemGiver>(names);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[npcs] sweep: {e.Message}"); }
            if (names.Count > 0) Plugin.Log.LogInfo($"[npcs] removed {names.Count} ({when}): {string.Join(", ", names.ToArray())}");
            return names.Count;
        }

        private static void Kill<T>(List<string> names) where T : MonoBehaviour
        {
            foreach (var a in UnityEngine.Object.FindObjectsOfType<T>())
            {
                if (a == null) continue;
                GameObject go = a.gameObject;
                if (go == null) continue;
                // Nothing that belongs to a player.
                if (go.GetComponentInParent<PlayerController>() != null) continue;
                RoomHandler absolute = null;
                // If no room is found, absolute stays null, so only the players' lists are
                // cleared.
                try { absolute = go.transform.position.GetAbsoluteRoom(); } catch { }
                // Passing true also reaches inactive children, so disabled interactables are
                // unhooked before the object goes.
                foreach (var beh in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    var interactable = beh as IPlayerInteractable;
                    if (interactable == null) continue;
                    try
                    {
                        if (absolute != null && absolute.IsRegistered(interactable)) absolute.DeregisterInteractable(interactable);
                        for (int i = 0; i < GameManager.Instance.AllPlayers.Length; i++)
                        {
                            var player = GameManager.Instance.AllPlayers[i];
                            if (player) player.RemoveBrokenInteractable(interactable);
                        }
                    }
                    catch { }
                }
                names.Add(go.name);
                // AI actors are erased through their own path; if that throws, a plain Destroy is
                // the fallback, and continue avoids destroying twice.
                var actor = go.GetComponent<AIActor>();
                if (actor != null)
                {
                    try { actor.EraseFromExistence(true); }
                    catch { UnityEngine.Object.Destroy(go); }
                    continue;
                }
                UnityEngine.Object.Destroy(go);
            }
        }
    }
}
