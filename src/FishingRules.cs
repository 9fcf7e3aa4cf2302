/*
 * Applies the bait catalog in play. A prefix on Fish.TestBate decides bites from the allowed map,
 * and other prefixes and a postfix stop the local player from equipping, auto-picking or casting
 * bait above their Fishing level. Configure swaps the catalog and the allowed map and drops the
 * per-fish cache. Each fish's native bait list is read once into the cache. Whenever a bait has no
 * entry in the allowed map, the game's own logic runs unchanged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace FishermansFixes
{
    internal static class BaitRules
    {
        /// <summary>
        /// Fallback is the chance used for an allowed bait that the fish lists no native chance
        /// for; it stays 1 if no native chance is positive.
        /// </summary>
        private sealed class FishInfo
        {
            internal string Name;
            internal float Fallback = 1f;
            internal readonly Dictionary<string, float> Chances = new Dictionary<string, float>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Field accessor for the fish's private m_baits list.
        /// </summary>
        private static readonly AccessTools.FieldRef<Fish, List<Fish.BaitSetting>> nativeBaits =
            AccessTools.FieldRefAccess<Fish, List<Fish.BaitSetting>>("m_baits");
        /// <summary>
        /// Weak keys let entries disappear with their fish; Configure replaces the whole table.
        /// </summary>
        private static ConditionalWeakTable<Fish, FishInfo> cache = new ConditionalWeakTable<Fish, FishInfo>();
        private static Dictionary<string, HashSet<string>> allowed =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        private static BaitCatalog catalog = BaitCatalog.Empty;

        /// <summary>
        /// When not ready or with bait off, the empty catalog yields an empty allowed map, so Test
        /// defers to the game for every bait.
        /// </summary>
        internal static void Configure(Settings s, bool ready)
        {
            catalog = ready && s.Bait ? s.Catalog : BaitCatalog.Empty;
            allowed = catalog.BuildAllowed(s.Lower);
            cache = new ConditionalWeakTable<Fish, FishInfo>();
        }

        /// <summary>
        /// Cuts "(Clone)" and anything after it, so "Fish1(Clone)" gives "Fish1"; a missing or
        /// destroyed object gives "".
        /// </summary>
        internal static string PrefabName(GameObject obj)
        {
            if (!obj) return "";
            string n = obj.name;
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return i < 0 ? n : n.Substring(0, i);
        }

        /// <summary>
        /// Repeated entries for one bait combine as independent chances: 0.5 and 0.5 give 1 - 0.5 ×
        /// 0.5 = 0.75. Fallback is the largest single clamped chance, and keys are the bait
        /// object's raw name.
        /// </summary>
        private static FishInfo ReadFish(Fish fish)
        {
            FishInfo info = new FishInfo();
            info.Name = PrefabName(fish.gameObject);
            float max = 0f;
            List<Fish.BaitSetting> baits = nativeBaits(fish);
            if (baits != null)
            {
                foreach (Fish.BaitSetting setting in baits)
                {
                    if (setting == null || !setting.m_bait) continue;
                    float chance = Mathf.Clamp01(setting.m_chance);
                    string key = setting.m_bait.name;
                    float old;
                    info.Chances.TryGetValue(key, out old);
                    // For a first entry old is 0, so the stored value is the chance itself.
                    info.Chances[key] = 1f - (1f - old) * (1f - chance);
                    max = Mathf.Max(max, chance);
                }
            }
            if (max > 0f) info.Fallback = max;
            return info;
        }

        /// <summary>
        /// Returns false to let the game decide. Returning true with result false means the bait
        /// may not catch this fish. Otherwise it rolls against the fish's native chance for that
        /// bait or its fallback; with a best native chance of 0.6, it bites when Random.value &lt;
        /// 0.6.
        /// </summary>
        internal static bool Test(Fish fish, FishingFloat ff, out bool result)
        {
            result = false;
            if (!fish || !ff) return false;
            string bait = ff.GetBait();
            HashSet<string> fishIds;
            if (!allowed.TryGetValue(bait, out fishIds)) return false;
            FishInfo info = cache.GetValue(fish, ReadFish);
            if (!fishIds.Contains(info.Name)) return true;
            float c;
            if (!info.Chances.TryGetValue(bait, out c)) c = info.Fallback;
            result = UnityEngine.Random.value < c;
            return true;
        }

        /// <summary>
        /// Looks up by drop prefab name; items that are not in the catalog need level 0.
        /// </summary>
        internal static int Required(ItemDrop.ItemData item)
        {
            if (item == null || !item.m_dropPrefab) return 0;
            BaitDefinition def;
            if (!catalog.Baits.TryGetValue(item.m_dropPrefab.name, out def)) return 0;
            return def.Level;
        }

        /// <summary>
        /// Only the local player is checked; other characters, and items that need no level, always
        /// pass.
        /// </summary>
        internal static bool CanUse(Humanoid player, ItemDrop.ItemData bait, bool message)
        {
            if (!IsLocalPlayer(player)) return true;
            int required = Required(bait);
            if (required <= 0 || !player || BaitCatalog.MeetsLevel(player.GetSkillLevel(Skills.SkillType.Fishing), required)) return true;
            if (message) ShowLockMessage(required);
            return false;
        }

        internal static bool IsLocalPlayer(Humanoid player)
        {
            return player && player == Player.m_localPlayer;
        }

        private static void ShowLockMessage(int level)
        {
            if (MessageHud.instance)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    "Requires Fishing level " + level + " to use this bait.");
        }

        internal static bool IsFishingRod(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && ((item.m_dropPrefab && item.m_dropPrefab.name == "FishingRod") ||
                item.m_shared.m_skillType == Skills.SkillType.Fishing);
        }

        /// <summary>
        /// Keeps the equipped ammo when it is still in the inventory and matches the rod's ammo
        /// type; otherwise it asks the inventory for an item of that type.
        /// </summary>
        internal static ItemDrop.ItemData NativeAmmo(Humanoid player, ItemDrop.ItemData weapon)
        {
            ItemDrop.ItemData current = player.GetAmmoItem(), bait = null;
            Inventory inv = player.GetInventory();
            string type = weapon.m_shared.m_ammoType;
            if (current != null && inv.ContainsItem(current) && current.m_shared.m_ammoType == type)
                bait = current;
            return bait ?? inv.GetAmmoItem(type, null);
        }

        /// <summary>
        /// If the normal pick is locked, scans the inventory in its own order for another item of
        /// the rod's ammo type that the level allows, skipping rods; returns null if none is found.
        /// </summary>
        internal static ItemDrop.ItemData UnlockedAmmo(Humanoid player, ItemDrop.ItemData weapon)
        {
            ItemDrop.ItemData bait = NativeAmmo(player, weapon);
            if (!IsLocalPlayer(player) || bait == null) return bait;
            int required = Required(bait);
            if (required <= 0) return bait;
            float level = player.GetSkillLevel(Skills.SkillType.Fishing);
            if (BaitCatalog.MeetsLevel(level, required)) return bait;
            foreach (ItemDrop.ItemData alternate in player.GetInventory().GetAllItems())
                if (!IsFishingRod(alternate) && alternate.m_shared.m_ammoType == weapon.m_shared.m_ammoType && alternate.m_stack > 0 &&
                    BaitCatalog.MeetsLevel(level, Required(alternate))) return alternate;
            return null;
        }

        /// <summary>
        /// Blocks only when bait exists but none is usable; with no bait at all, the game handles
        /// the cast. The message names the level of the normal pick.
        /// </summary>
        internal static bool CanCast(Humanoid player, ItemDrop.ItemData weapon)
        {
            if (!IsLocalPlayer(player) || !IsFishingRod(weapon)) return true;
            ItemDrop.ItemData current = NativeAmmo(player, weapon);
            if (current == null || UnlockedAmmo(player, weapon) != null) return true;
            ShowLockMessage(Required(current));
            return false;
        }
    }

    [HarmonyPatch(typeof(Fish), nameof(Fish.TestBate))]
    internal static class BaitCatch
    {
        /// <summary>
        /// Returning false skips TestBate and uses the decided bite.
        /// </summary>
        private static bool Prefix(Fish __instance, FishingFloat ff, ref bool __result)
        {
            bool bites;
            if (!BaitRules.Test(__instance, ff, out bites)) return true;
            __result = bites;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class BaitEquip
    {
        /// <summary>
        /// A refused equip reports false and shows the lock message.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (BaitRules.CanUse(__instance, item, true)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Attack), "FindAmmo")]
    internal static class BaitFindAmmo
    {
        /// <summary>
        /// Replaces the game's choice with an unlocked bait, or null when every bait is locked.
        /// </summary>
        private static void Postfix(Humanoid character, ItemDrop.ItemData weapon, ref ItemDrop.ItemData __result)
        {
            if (BaitRules.IsLocalPlayer(character) && BaitRules.IsFishingRod(weapon)) __result = BaitRules.UnlockedAmmo(character, weapon);
        }
    }

    [HarmonyPatch(typeof(Attack), "EquipAmmoItem")]
    internal static class BaitAutoEquip
    {
        /// <summary>
        /// For the local player with a rod, the original never runs. With nothing unlocked, CanUse
        /// is called only to show the message, and its result is ignored.
        /// </summary>
        private static bool Prefix(Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
        {
            if (!BaitRules.IsLocalPlayer(character) || !BaitRules.IsFishingRod(weapon)) return true;
            ItemDrop.ItemData unlocked = BaitRules.UnlockedAmmo(character, weapon);
            if (unlocked == null)
            {
                ItemDrop.ItemData native = BaitRules.NativeAmmo(character, weapon);
                if (native != null) BaitRules.CanUse(character, native, true);
                __result = false;
            }
            else __result = character.EquipItem(unlocked);
            return false;
        }
    }

    [HarmonyPatch(typeof(Attack), "StartDraw")]
    internal static class BaitDraw
    {
        private static bool Prefix(Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
        {
            if (BaitRules.CanCast(character, weapon)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class BaitCast
    {
        private static readonly AccessTools.FieldRef<Player, float> queuedAttack =
            AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");

        /// <summary>
        /// Secondary attacks pass. The cast to Player holds because IsLocalPlayer matched
        /// Player.m_localPlayer, and zeroing the queued timer stops the refused cast from being
        /// retried from the queue.
        /// </summary>
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            if (secondaryAttack || !BaitRules.IsLocalPlayer(__instance)) return true;
            if (BaitRules.CanCast(__instance, __instance.GetCurrentWeapon())) return true;
            queuedAttack((Player)__instance) = 0f;
            __result = false;
            return false;
        }
    }
}
