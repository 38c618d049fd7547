using HarmonyLib;
using UnityEngine;

namespace CysaNia.Itens
{
    /// <summary>
    /// Chama negra no ALVO: o golpe com arma de dreno aplica o SE_ChamaNegra, e o dano
    /// efetivamente sofrido alimenta a queima.
    /// </summary>
    internal static class ChamaNoAlvo
    {
        /// <summary>Modelo registrado no ObjectDB.</summary>
        static SE_ChamaNegra _modelo;

        internal static void Registra(ObjectDB db)
        {
            if (db == null) return;
            if (_modelo == null)
            {
                _modelo = ScriptableObject.CreateInstance<SE_ChamaNegra>();
                _modelo.name     = SE_ChamaNegra.NomeSE;
                _modelo.m_name    = "Chama Negra";
                _modelo.m_tooltip = "Queima com o fogo negro de Helheim.";
            }
            _modelo.m_ttl = Mathf.Max(1f, Cfg.ChamaNegraSegundos.Value);
            if (!db.m_StatusEffects.Contains(_modelo)) db.m_StatusEffects.Add(_modelo);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class Character_Damage_ChamaNegraPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            // Players never burn.
            if (hit == null || __instance == null || __instance.IsPlayer()) return;
            // O tique da própria queima não reaplica a chama.
            if (hit.m_hitType == HitData.HitType.Burning)
                return;
            // Só o golpe do jogador local.
            var atk = hit.GetAttacker() as Player;
            if (atk == null || atk != Player.m_localPlayer) return;
            if (!Itens.Equipamento.TemDreno(atk.GetCurrentWeapon())) return;
            // Never overwrites a status effect the hit already carries; in that case no burn
            // starts, because the RPC postfix looks for this hash.
            if (hit.m_statusEffectHash == 0) hit.m_statusEffectHash = SE_ChamaNegra.Hash;
            // Corrupção só no Anel.
            if (Mundo.Estado.Ativo && Mundo.Anel.NoAnel(atk.transform.position))
                Corrupcao.Corrupcao.Soma(atk, Cfg.DrenoCorrupcao.Value);
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class Character_RPCDamage_ChamaNegraPatch
    {
        /// <summary>
        /// Health before the hit, so the postfix can measure the damage that was really taken.
        /// </summary>
        static void Prefix(Character __instance, out float __state)
            => __state = __instance != null ? __instance.GetHealth() : 0f;

        static void Postfix(Character __instance, HitData hit, float __state)
        {
            if (hit == null || __instance == null || hit.m_statusEffectHash != SE_ChamaNegra.Hash) return;
            // Só o dono do alvo soma a queima.
            if (__instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
            float sofreu = __state - __instance.GetHealth();
            if (sofreu <= 0f) return; // imune/reduzido: nada a queimar
            // The status effect must already be on the target; if not, this hit adds nothing.
            var se = __instance.GetSEMan().GetStatusEffect(SE_ChamaNegra.Hash) as SE_ChamaNegra;
            // Burn damage equals a configured fraction of the health lost.
            se?.Soma(sofreu * Cfg.ChamaNegraDano.Value);
        }
    }
}
