using HarmonyLib;
using CysaNia.Mundo;
using ValheimMMO.Progression;
using UnityEngine;

namespace CysaNia.Expedicao
{
    // Morrer na expedicao NAO pode perder nada: nem XP, nem skill, nem a mochila.
    // Renasce de volta no acampamento da entrada de Helheim.
    internal static class Morte
    {
        /// <summary>
        /// These flags are set at death and each is consumed once by its patch.
        /// </summary>
        internal static bool SemLapide;            // o Player.CreateTombStone cede uma vez
        internal static Vector3? RenascerEm;       // o Game.FindSpawnPoint cede uma vez

        internal static bool EmHelheim(Player p) =>
            p != null && p == Player.m_localPlayer && Estado.Ativo && Cfg.MorteSemPerda.Value
            && Abertura.Protecao.NoHelheim(p.transform.position);

        internal static void AoMorrer(Player p)
        {
            // Both flags are cleared on every death, so a death outside Helheim never reuses a
            // value left from an earlier death.
            SemLapide = false;
            RenascerEm = null;
            if (!EmHelheim(p))
                return;
            SemLapide = true;
            // a entrada de Helheim: o ponto do tier 9
            RenascerEm = Viagem.Rota.PontoDoTier(9);
            Plugin.Log.LogInfo($"[Morte] {p.GetPlayerName()} caiu em Helheim (tier {Anel.Tier(p.transform.position)}): " +
                               $"sem lapide, sem perda de skill nem XP; renasce no acampamento " +
                               $"{RenascerEm.Value:F0}.");
        }
    }

    // Na morte do jogador local, com o corpo sob controle local, decide se a morte e em Helheim.
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class Player_OnDeath_HelheimMortePatch
    {
        private static void Prefix(Player __instance)
        {
            // Only the local player whose ZNetView this client owns decides, so the death is
            // handled once.
            if (__instance == Player.m_localPlayer
                && __instance.m_nview != null && __instance.m_nview.IsOwner())
                Morte.AoMorrer(__instance);
        }
    }

    // sem lapide: a morte em Helheim nao espalha os itens pelo mundo
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class Player_CreateTombStone_HelheimPatch
    {
        private static bool Prefix(Player __instance)
        {
            if (!Morte.SemLapide || __instance != Player.m_localPlayer)
                return true;
            // The flag is cleared before returning false, so only one tombstone is skipped.
            Morte.SemLapide = false;
            __instance.Message(MessageHud.MessageType.Center,
                "Você caiu em Helheim: nada se perde. A expedição te traz de volta ao acampamento.");
            return false;
        }
    }

    // sem perda de skills
    [HarmonyPatch(typeof(Skills), "OnDeath")]
    internal static class Skills_OnDeath_HelheimPatch
    {
        /// <summary>
        /// The skill loss is skipped only for the local player while EmHelheim is true, as checked
        /// at the moment Skills.OnDeath runs.
        /// </summary>
        private static bool Prefix(Skills __instance) => !Morte.EmHelheim(__instance.m_player);
    }

    // sem penalidade de XP (0 = nada perdido)
    [HarmonyPatch(typeof(PlayerProgress), "ApplyDeathPenalty")]
    internal static class PlayerProgress_ApplyDeathPenalty_HelheimPatch
    {
        private static bool Prefix(Player owner, ref int __result)
        {
            if (!Morte.EmHelheim(owner))
                return true;
            __result = 0;
            return false;
        }
    }

    // o renascer: em vez de soltar o jogador num spawn qualquer do mundo, nasce no acampamento,
    // esperando a area ficar pronta
    [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
    internal static class Game_FindSpawnPoint_HelheimPatch
    {
        private static bool Prefix(Game __instance, ref Vector3 point, ref bool usedLogoutPoint,
            float dt, ref bool __result)
        {
            if (!Morte.RenascerEm.HasValue || !__instance.m_respawnAfterDeath)
                return true;
            Vector3 alvo = Morte.RenascerEm.Value;
            // While waiting, the respawn point and the network reference position are held at the
            // camp, so that area loads. RenascerEm is cleared only once the player spawns there.
            __instance.m_respawnWait += dt;
            usedLogoutPoint = false;
            point = alvo;
            ZNet.instance.SetReferencePosition(alvo);
            // Spawning waits for both the respawn load time and the area to be ready. Until then
            // the result is false and the game calls this again.
            if (__instance.m_respawnWait > __instance.m_respawnLoadDuration && ZNetScene.instance.IsAreaReady(alvo))
            {
                Morte.RenascerEm = null;
                __result = true;
            }
            else
            {
                __result = false;
            }
            return false;
        }
    }
}
