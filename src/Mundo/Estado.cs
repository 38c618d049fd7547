/*
 * Decides when the ring is active and, during world generation, overrides the biome, height and
 * biome sector for every point inside it. Ativo needs the config switch on and a running ZNet, and
 * then either the server role or ServidorTemHelheim; GeraAnel also requires that the generator is
 * not building the menu world.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaNia.Mundo
{
    internal static class Estado
    {
        /// <summary>
        /// Lets a client that is not the server still count as active.
        /// </summary>
        internal static bool ServidorTemHelheim;

        internal static bool Ativo
        {
            get
            {
                if (Cfg.Ativo == null || !Cfg.Ativo.Value) return false;
                ZNet net = ZNet.instance;
                if (net == null) return false;
                return net.IsServer() || ServidorTemHelheim;
            }
        }

        internal static bool GeraAnel(WorldGenerator g)
            => g != null && g.m_world != null && !g.m_world.m_menu && Ativo;
    }

    [HarmonyPatch(typeof(WorldGenerator), "GetBiome", new Type[] { typeof(float), typeof(float), typeof(float), typeof(bool) })]
    internal static class WorldGenerator_GetBiome_HelheimPatch
    {
        private static bool Prefix(WorldGenerator __instance, float wx, float wy, ref Heightmap.Biome __result)
        {
            // Points outside the ring, or with generation off, fall through to the game's own
            // method.
            if (!Anel.NoAnel(wx, wy) || !Estado.GeraAnel(__instance)) return true;
            __result = Setores.BiomaDeMotor(Anel.Tier(wx, wy));
            return false;
        }
    }

    [HarmonyPatch(typeof(WorldGenerator), "GetBiomeHeight")]
    internal static class WorldGenerator_GetBiomeHeight_HelheimPatch
    {
        private static bool Prefix(WorldGenerator __instance, float wx, float wy, out Color mask, ref float __result)
        {
            // The out parameter must be assigned before any return, including the early one that
            // lets the original run.
            mask = Color.black;
            if (!Anel.NoAnel(wx, wy) || !Estado.GeraAnel(__instance)) return true;
            int tier = Anel.Tier(wx, wy);
            // The mask alpha is 0 for tiers textured as AshLands and 1 for all the others.
            mask = new Color(0f, 0f, 0f, Setores.Textura(tier) == Heightmap.Biome.AshLands ? 0f : 1f);
            __result = Anel.AlturaEmMetros(wx, wy);
            return false;
        }
    }

    [HarmonyPatch(typeof(WorldGenerator), "GetBiomeSector", new Type[] { typeof(int), typeof(int), typeof(bool) })]
    internal static class WorldGenerator_GetBiomeSector_HelheimPatch
    {
        private static bool Prefix(WorldGenerator __instance, int gridx, int gridy, ref BiomeSector __result)
        {
            // Grid coordinates are converted to world coordinates first, since the ring tests work
            // in world space.
            float x = AltBiomeWorldData.MapSpaceToWorldSpace(gridx);
            float y = AltBiomeWorldData.MapSpaceToWorldSpace(gridy);
            if (!Anel.NoAnel(x, y) || !Estado.GeraAnel(__instance)) return true;
            __result = Setores.De(Anel.Tier(x, y));
            return false;
        }
    }
}
