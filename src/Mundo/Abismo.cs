using System;
using System.Collections.Generic;
using HarmonyLib;
using Object = UnityEngine.Object;
using UnityEngine;

namespace CysaNia.Mundo
{
    /// <summary>
    /// Na área do anel a lava não esquenta ninguém: o calor só esfria.
    /// </summary>

    [HarmonyPatch(typeof(Character), "UpdateLava")]
    internal static class Character_UpdateLava_HelheimPatch
    {
        private static bool Prefix(Character __instance, float dt)
        {
            if (!Estado.Ativo || !Borda.NaAreaDoAnel(__instance.transform.position)) return true;
            // This runs instead of vanilla: heat only drops by the base cooldown rate and is
            // clamped at 0.
            __instance.m_lavaHeatLevel = Mathf.Max(0f, __instance.m_lavaHeatLevel - dt * __instance.m_heatCooldownBase);
            return false;
        }
    }

    /// <summary>
    /// Depois das localizações do vanilla, monta vegetação, listas dos setores,
    /// ambientes e nascimentos do anel.
    /// </summary>

    [HarmonyPatch(typeof(ZoneSystem), "SetupLocations")]
    internal static class ZoneSystem_SetupLocations_HelheimPatch
    {
        /// <summary>
        /// Order matters. The sector lists and environments are built after vegetation is added,
        /// and spawns are configured last.
        /// </summary>
        private static void Postfix(ZoneSystem __instance)
        {
            Ermos.AdicionaVegetacao(__instance);
            Setores.MontaListas(__instance);
            Ambiente.Cria(EnvMan.instance);
            Ermos.ConfiguraNascimentos();
        }
    }

    /// <summary>
    /// Zonas dentro do anel usam a vegetação do anel. O Finalizer devolve a
    /// lista original depois de cada zona.
    /// </summary>

    [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
    internal static class ZoneSystem_PlaceVegetation_HelheimPatch
    {
        private static void Prefix(ZoneSystem __instance, Vector3 zoneCenterPos,
                                   ref List<ZoneSystem.ZoneVegetation> __state)
        {
            __state = null;
            if (Setores.VegetacaoDoAnel == null) return;
            if (!Anel.NoAnel(zoneCenterPos) || !Estado.Ativo) return;
            // The original list is saved in __state. The Finalizer restores it even if
            // PlaceVegetation throws.
            __state = __instance.m_vegetation;
            __instance.m_vegetation = Setores.VegetacaoDoAnel;
        }

        private static void Finalizer(ZoneSystem __instance,
                                      List<ZoneSystem.ZoneVegetation> __state)
        {
            if (__state != null) __instance.m_vegetation = __state;
        }
    }

    /// <summary>
    /// Dentro do anel a lista de spawn do vanilla não roda, exceto para os
    /// grupos cujo sal começa com "m".
    /// </summary>

    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    internal static class SpawnSystem_UpdateSpawnList_HelheimPatch
    {
        private static bool Prefix(SpawnSystem __instance, string groupSalt)
        {
            // Salts starting with "m" always run. All other lists are skipped only when the
            // spawner sits in the ring and the mod is active.
            if (groupSalt != null && groupSalt.StartsWith("m")) return true;
            return !Anel.NoAnel(__instance.transform.position) || !Estado.Ativo;
        }
    }
}
