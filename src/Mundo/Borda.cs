using HarmonyLib;
using Object = UnityEngine.Object;
using UnityEngine;

namespace CysaNia.Mundo
{
    /// <summary>
    /// Área do anel com uma margem em volta, onde valem as regras de borda,
    /// vento e lava do anel.
    /// </summary>
    internal static class Borda
    {
        /// <summary>Margem em volta do anel.</summary>
        internal const float Margem = 30f;

        /// <summary>
        /// The test uses radius only, with the margin on both sides, so it also covers the inner
        /// and outer cliff drop.
        /// </summary>
        internal static bool NaAreaDoAnel(Vector3 p)
        {
            float r = Anel.Raio(p.x, p.z);
            return r >= Anel.Rin - Margem && r <= Anel.Rout + Margem;
        }
    }

    /// <summary>
    /// Na área do anel o vanilla não mata na borda do mundo. Só quem está vivo
    /// e afundou abaixo de -10 leva dano letal.
    /// </summary>

    [HarmonyPatch(typeof(Player), "EdgeOfWorldKill")]
    internal static class Player_EdgeOfWorldKill_HelheimPatch
    {
        /// <summary>
        /// Returning false skips the vanilla edge kill across the ring area. Below -10 m a living
        /// player takes lethal edge-of-world damage.
        /// </summary>
        private static bool Prefix(Player __instance)
        {
            if (!Estado.Ativo) return true;
            if (!Borda.NaAreaDoAnel(__instance.transform.position)) return true;
            if (!__instance.IsDead() && __instance.transform.position.y < -10f)
            {
                var soco = new HitData();
                soco.m_damage.m_damage = 99999f;
                soco.m_hitType = HitData.HitType.EdgeOfWorld;
                __instance.Damage(soco);
            }
            return false;
        }
    }

    /// <summary>
    /// Vento na área do anel: a direção gira com o tempo e a força fica no
    /// meio da faixa do ambiente atual.
    /// </summary>

    [HarmonyPatch(typeof(EnvMan), "SetTargetWind")]
    internal static class EnvMan_SetTargetWind_HelheimPatch
    {
        /// <summary>
        /// This only acts for the local player outdoors in the ring area. Everyone else keeps the
        /// vanilla wind.
        /// </summary>
        private static void Prefix(EnvMan __instance, ref Vector3 dir, ref float intensity)
        {
            var local = Player.m_localPlayer;
            if (local == null || local.InInterior()) return;
            if (!Estado.Ativo) return;
            if (!Borda.NaAreaDoAnel(local.transform.position)) return;
            var env = __instance.GetCurrentEnvironment();
            if (env == null) return;
            // A direção gira um radiano a cada 15 minutos do relógio do servidor.
            double agora = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            double radianos = agora / 900.0;
            // The angle in radians is time/900 wrapped to 2π, so one radian every 900 s and a full
            // turn in about 94 minutes.
            float ang = (float)(radianos % (Mathf.PI * 2f));
            dir = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
            intensity = Mathf.Lerp(env.m_windMin, env.m_windMax, 0.5f);
        }
    }

}
