/*
 * Three postfixes with the lowest priority hand the object database to Plugin.Database when it
 * wakes, when it copies another database, and when the scene wakes, so the plugin sees each new or
 * refreshed database after other patches have run.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FishermansFixes
{
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class DatabaseAwake
    {
        [HarmonyPostfix][HarmonyPriority(Priority.Last)]
        private static void Postfix(ObjectDB __instance) { Plugin.Instance?.Database(__instance); }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class DatabaseCopy
    {
        [HarmonyPostfix][HarmonyPriority(Priority.Last)]
        private static void Postfix(ObjectDB __instance) { Plugin.Instance?.Database(__instance); }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class SceneAwake
    {
        [HarmonyPostfix][HarmonyPriority(Priority.Last)]
        private static void Postfix() { Plugin.Instance?.Database(ObjectDB.instance); }
    }
}
