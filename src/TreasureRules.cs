/*
 * Removes extra treasure drops from the game's own fish. It rewrites FishingFloat.Catch so that
 * each read of Fish.m_extraDrops calls GetDrops instead, and fish of other prefab names keep their
 * own table.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace FishermansFixes
{
    internal static class TreasureRules
    {
        private static readonly AccessTools.FieldRef<Fish, DropTable> extra =
            AccessTools.FieldRefAccess<Fish, DropTable>("m_extraDrops");
        private static readonly DropTable empty = new DropTable();

        /// <summary>
        /// Accepts Fish1 to Fish12 and Fish4_cave; "Fish01" fails because rebuilding the name from
        /// the number must give the same text.
        /// </summary>
        internal static bool IsVanillaFish(string name)
        {
            if (name == "Fish4_cave") return true;
            if (!name.StartsWith("Fish", StringComparison.Ordinal)) return false;
            int id;
            return int.TryParse(name.Substring(4), out id) && id >= 1 && id <= 12 &&
                name == "Fish" + id;
        }

        internal static DropTable GetDrops(Fish fish)
        {
            if (!IsVanillaFish(BaitRules.PrefabName(fish.gameObject))) return extra(fish);
            return empty;
        }
    }

    [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Catch))]
    internal static class RemoveTreasure
    {
        /// <summary>
        /// The field load pops the Fish reference and pushes the table. The static call takes that
        /// same Fish and returns a DropTable, so the stack is unchanged. Finding no load throws,
        /// which makes the treasure group's Set unpatch.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo field = AccessTools.Field(typeof(Fish), "m_extraDrops");
            MethodInfo replace = AccessTools.Method(typeof(TreasureRules), nameof(TreasureRules.GetDrops));
            int changed = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.LoadsField(field, false))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replace;
                    changed++;
                }
                yield return instruction;
            }
            if (changed == 0) throw new MissingMethodException("Cannot locate the native fishing treasure table.");
        }
    }
}
