using HarmonyLib;
using UnityEngine;

namespace CysaNia.Testing
{
    /// <summary>Mantém a câmera parada: move a câmera no LateUpdate, depois do jogo.</summary>
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class GameCamera_LateUpdate_RetratoPatch
    {
        /// <summary>
        /// The postfix runs after GameCamera's own LateUpdate, so this pose replaces the game's
        /// pose on the same frame and the camera never drifts toward the player.
        /// </summary>
        private static void Postfix(GameCamera __instance)
        {
            // When CamPos is null the game camera runs normally. Setting it back to null is what
            // releases the pin.
            if (RetratoTests.CamPos == null) return;
            __instance.transform.position = RetratoTests.CamPos.Value;
            __instance.transform.rotation =
                Quaternion.LookRotation(RetratoTests.CamAlvo - RetratoTests.CamPos.Value);
        }
    }
}
