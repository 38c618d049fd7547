/*
 * Shows dark flames on any non-player character, on every client, while its burn lasts. The Awake
 * patch adds the component once per character. Update reads the end time that SE_ChamaNegra stores
 * in the ZDO and compares it with network time. It creates the flames once and destroys them when
 * that time passes or the character dies.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaNia.Itens
{
    /// <summary>
    /// Marca visível do SE_ChamaNegra: lê no ZDO até quando o alvo queima e mostra
    /// chamas no corpo em todos os clientes.
    /// </summary>
    internal sealed class FogoNegroVisivel : MonoBehaviour
    {
        private Character _c;
        private GameObject _fogo;
        private float _relogio;

        void Awake() { _c = GetComponent<Character>(); }

        void Update()
        {
            // Checks only every quarter second; the timer resets to 0 and drops any overshoot.
            _relogio += Time.deltaTime;
            if (_relogio < 0.25f) return;
            _relogio = 0f;

            var nv = _c != null ? _c.m_nview : null;
            if (nv == null || !nv.IsValid() || ZNet.instance == null) return;

            bool queima = !_c.IsDead()
                && nv.GetZDO().GetFloat(SE_ChamaNegra.ChaveZdo, 0f) > ZNet.instance.GetTimeSeconds();

            if (queima && _fogo == null)
            {
                _fogo = Criaturas.AuraDeCalor.ChamasNoCorpo(gameObject, 1.0f);
                return;
            }
            if (!queima && _fogo != null)
            {
                Destroy(_fogo);
                _fogo = null;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    static class Character_Awake_FogoNegroPatch
    {
        static void Postfix(Character __instance)
        {
            if (__instance != null && !__instance.IsPlayer()
                && __instance.GetComponent<FogoNegroVisivel>() == null)
                __instance.gameObject.AddComponent<FogoNegroVisivel>();
        }
    }
}
