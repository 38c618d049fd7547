using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using CysaNia.Abertura;
using CysaNia.Criaturas;
using CysaNia.Mundo;
using UnityEngine;

namespace CysaNia.Chefes
{
    // empilha as barras de chefe visiveis a partir da posicao da barra base
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
    internal static class EnemyHud_UpdateHuds_EmpilhaPatch
    {
        // o passo cobre a altura da barra mais 15% de folga
        internal const float Degrau = 1.15f;

        static Vector2? _base;
        static readonly List<KeyValuePair<Character, EnemyHud.HudData>> _chefes =
            new List<KeyValuePair<Character, EnemyHud.HudData>>();

        static void Postfix(EnemyHud __instance)
        {
            if (__instance == null || __instance.m_huds == null)
                return;

            // The base position is captured once, before any bar is moved, and reused so stacking
            // never compounds its own offsets.
            if (
                !_base.HasValue
                && (__instance.m_baseHudBoss != null)
            )
            {
                var rt = __instance.m_baseHudBoss.transform as RectTransform;
                if (rt != null)
                    _base = rt.anchoredPosition;
            }

            if (!_base.HasValue)
                return;

            _chefes.Clear();
            foreach (var kv in __instance.m_huds)
            {
                if (kv.Key == null || !kv.Key.IsBoss())
                    continue;
                // so' entra o que esta na tela
                if (
                    kv.Value?.m_gui != null
                    && kv.Value.m_gui.activeSelf
                )
                    _chefes.Add(kv);
            }

            if (_chefes.Count == 0)
                return;

            // ordem estavel entre frames: InstanceID decrescente
            _chefes.Sort((a, b) => a.Key.GetInstanceID().CompareTo(b.Key.GetInstanceID()) * -1);

            for (int i = 0; i < _chefes.Count; i++)
            {
                if (!(_chefes[i].Value.m_gui.transform is RectTransform rt))
                    continue;

                // A minimum height of 40 keeps the step from collapsing while the rect is still
                // zero; 40 * 1.15 = 46 per slot.
                float h = Mathf.Max(40f, rt.rect.height) * Degrau;
                rt.anchoredPosition = _base.Value - new Vector2(0f, h * i);
            }
        }

        // altura da barra do chefe de fila i entre os que estao na tela: NaN se nao ha
        internal static float AlturaDa(int i, EnemyHud hud)
        {
            int fila = 0;
            foreach (var kv in hud.m_huds)
            {
                // The same filter as the postfix, but in dictionary order and not sorted, so index
                // i here need not match stacking slot i.
                if (kv.Key == null || !kv.Key.IsBoss() || kv.Value?.m_gui == null || !kv.Value.m_gui.activeSelf)
                    continue;
                if (fila == i && kv.Value.m_gui.transform is RectTransform rt)
                    return rt.anchoredPosition.y;
                fila++;
            }

            return float.NaN;
        }
    }

    // Corpos no Helheim: o de chefe ou gigante some ao nascer (loot e some);
    // o que passou do tempo de vida + folga, ou nao tem carimbo, some na carga
    internal static class Corpos
    {
        internal const string ZdoNasceu = "helheim_corpo_nasceu";
        internal const float Folga = 20f;
        internal static int Finalizados;
        // corpo de chefe (IsBoss) ou em escala gigante (localScale.x > 1.5) nasce com este ZDO
        internal const string ZdoGigante = "helheim_corpo_gigante";
        // verdadeiro enquanto o OnDeath de um chefe/gigante esta em curso
        internal static bool MorrendoGigante;

        internal static bool EmHelheim(Ragdoll r) =>
            r != null && Estado.Ativo && Protecao.NoHelheim(r.transform.position);

        internal static bool Gigante(Character c) =>
            c != null && (c.IsBoss() || c.transform.localScale.x > 1.5f);

        // nasceu no Helheim e e' o dono: carimba o nascimento
        internal static void Marca(Ragdoll r)
        {
            var view = r != null ? r.GetComponent<ZNetView>() : null;
            if (!EmHelheim(r) || view == null || !view.IsValid() || !view.IsOwner())
                return;
            // carimba com o tempo da rede
            view.GetZDO().Set(ZdoNasceu, (long)ZNet.instance.GetTimeSeconds());
            // The flag set during OnDeath identifies bosses that are not scaled; the scale check
            // also catches giants created outside OnDeath.
            if (MorrendoGigante || r.transform.localScale.x > 1.5f)
                view.GetZDO().Set(ZdoGigante, true);
        }

        // aguarda a propriedade do corpo antes de conferir
        internal static IEnumerator ConfereQuandoDono(Ragdoll r)
        {
            // Up to 30 tries 0.5 s apart, about 15 s; if ownership never arrives, the corpse is
            // left unchecked.
            for (int i = 0; i < 30 && r != null; i++)
            {
                var view = r.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                    yield break;
                if (view.IsOwner())
                {
                    Confere(r);
                    yield break;
                }

                if (view.GetZDO().GetOwner() == 0)
                    view.ClaimOwnership(); // so' pede o sem-dono
                yield return new WaitForSeconds(0.5f);
            }
        }

        internal static void Confere(Ragdoll r)
        {
            var view = r != null ? r.GetComponent<ZNetView>() : null;
            if (!EmHelheim(r) || view == null || !view.IsValid() || !view.IsOwner())
                return;

            long born = view.GetZDO().GetLong(ZdoNasceu, 0);
            double idade = ZNet.instance.GetTimeSeconds() - born;
            // Giants are removed as soon as they are checked, whatever their age, before the
            // timestamp is looked at.
            if (view.GetZDO().GetBool(ZdoGigante, false))
            {
                Finalizados++;
                Plugin.Log.LogInfo(
                    $"[Corpos] {Utils.GetPrefabName(r.gameObject)} de chefe ou gigante (escala {r.transform.localScale.x:0.0}): finalizado ao nascer (loot e some)."
                );
                r.DestroyNow();
                return;
            }

            // com carimbo e ainda dentro do tempo de vida + folga: segue
            if (born != 0 && idade <= r.m_ttl + Folga)
            {
                Plugin.Log.LogInfo(
                    $"[Corpos] {Utils.GetPrefabName(r.gameObject)} novo ({idade:0} s de {r.m_ttl:0} s de vida): segue."
                );
                return;
            }

            Finalizados++;
            Plugin.Log.LogInfo(
                $"[Corpos] {Utils.GetPrefabName(r.gameObject)} velho em {r.transform.position:F0} ({(born == 0 ? "sem marca" : $"{idade:0} s")}): finalizado na carga (loot e some)."
            );
            r.DestroyNow();
        }
    }

    // marca se quem morre e' chefe/gigante enquanto o corpo e' criado no OnDeath
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class Character_OnDeath_CorposPatch
    {
        /// <summary>
        /// Set early and cleared late so Ragdoll.Setup, which runs inside OnDeath, sees the flag.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        static void Prefix(Character __instance) => Corpos.MorrendoGigante = Corpos.Gigante(__instance);

        [HarmonyPriority(Priority.Last)]
        static void Postfix() => Corpos.MorrendoGigante = false;
    }

    // carimba o corpo ao nascer
    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
    internal static class Ragdoll_Setup_CorposPatch
    {
        static void Postfix(Ragdoll __instance) => Corpos.Marca(__instance);
    }

    // confere o corpo; se ainda nao e' dono, espera a propriedade
    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Start))]
    internal static class Ragdoll_Start_CorposPatch
    {
        static void Postfix(Ragdoll __instance)
        {
            if (!Corpos.EmHelheim(__instance))
                return;
            var view = __instance.GetComponent<ZNetView>();
            // The owner checks right away; anyone else waits in the coroutine until the corpse is
            // owned.
            if (view != null && view.IsValid() && view.IsOwner())
                Corpos.Confere(__instance);
            else
                __instance.StartCoroutine(Corpos.ConfereQuandoDono(__instance));
        }
    }
}
