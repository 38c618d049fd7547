/*
 * Harmony postfix on the chest, legs and shoulder setters of VisEquipment; whenever one returns
 * true, AuraDeCalor.LimpaOssos strips the flame from bones that no equipped sepulchral piece still
 * covers.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace CysaNia.Criaturas;

// O fim do ciclo da armadura: desequipada ou trocada.
[HarmonyPatch]
internal static class VisEquipment_SetArmadura_AuraPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(VisEquipment), "SetChestEquipped");
        yield return AccessTools.Method(typeof(VisEquipment), "SetLegEquipped");
        yield return AccessTools.Method(typeof(VisEquipment), "SetShoulderEquipped");
    }

    /// <summary>
    /// Runs after the original setter, so LimpaOssos reads the item hashes it has just set.
    /// </summary>
    private static void Postfix(VisEquipment __instance, bool __result)
    {
        if (__result)
        {
            AuraDeCalor.LimpaOssos(__instance);
        }
    }
}
