/*
 * Turns features on and off at runtime by patching or unpatching groups of Harmony patch classes.
 * Each group has its own Harmony id, so unpatching one group leaves the others intact. Refresh
 * works out each group's state from the settings and readiness, and Dispose unpatches all four
 * groups.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace FishermansFixes
{
    internal sealed class SectionPatches : IDisposable
    {
        private sealed class Group
        {
            private readonly Harmony harmony;
            private readonly Type[] types;
            private bool active;

            internal Group(string name, params Type[] patches)
            {
                harmony = new Harmony("lanvara.fishermansfixes." + name);
                types = patches;
            }

            /// <summary>
            /// Does nothing when the state is unchanged. If any class fails to patch, the group
            /// undoes its own patches and rethrows, leaving active unchanged.
            /// </summary>
            internal void Set(bool enabled)
            {
                if (active == enabled) return;
                if (enabled)
                {
                    try
                    {
                        foreach (Type type in types) harmony.CreateClassProcessor(type).Patch();
                    }
                    catch
                    {
                        harmony.UnpatchSelf();
                        throw;
                    }
                }
                else harmony.UnpatchSelf();
                active = enabled;
            }
        }

        private readonly Group bait = new Group("Bait", typeof(BaitCatch));
        private readonly Group locks = new Group("BaitLocks", typeof(BaitEquip), typeof(BaitFindAmmo),
            typeof(BaitAutoEquip), typeof(BaitDraw), typeof(BaitCast));
        private readonly Group recipes = new Group("Recipes", typeof(DatabaseAwake),
            typeof(DatabaseCopy), typeof(SceneAwake));
        private readonly Group treasure = new Group("Treasure", typeof(RemoveTreasure));

        internal void Refresh(Settings s, bool ready)
        {
            // Bite rules are patched only if at least one bait has a fish section.
            bool baits = ready && s.Bait;
            bool fish = false;
            if (baits) foreach (BaitDefinition b in s.Catalog.Baits.Values) if (b.HasFish) { fish = true; break; }
            bait.Set(baits && fish);

            bool locked = false, craftedBait = false;
            if (baits) foreach (BaitDefinition b in s.Catalog.Baits.Values)
            {
                if (b.Level > 0) locked = true;
                if (b.Recipe.Length > 0) craftedBait = true;
            }
            // Locks act only on the local player, so a dedicated server skips them; a missing ZNet
            // counts as not dedicated.
            locks.Set(ready && (!ZNet.instance || !ZNet.instance.IsDedicated()) && baits && s.Lock && locked);
            // baits already includes ready, so both branches need readiness.
            recipes.Set((baits && craftedBait) || (ready && s.Rods && s.Craft));
            treasure.Set(ready && s.Treasure);
        }

        public void Dispose()
        {
            bait.Set(false); locks.Set(false); recipes.Set(false); treasure.Set(false);
        }
    }
}
