/*
 * Hooks another mod's dual-dagger registry, found by type name at runtime, so that its checks also
 * accept the Helheim daggers. Integra patches the registry's item check and hash check with
 * postfixes. These postfixes only ever turn a false answer into true, and Integra records how many
 * of the two hooks it applied. A weapon counts as a Helheim dagger when its definition's key
 * equals Chave. It also counts when its hash matches the stable hash of the prefab name built from
 * Chave for some tier in Equipamento.Linhas.
 */
using HarmonyLib;

namespace CysaNia.Itens
{
    /// <summary>
    /// Integracao com o mod Adagas Cruzadas: a lista de adagas duplas dele passa a
    /// reconhecer tambem as adagas do Helheim, sem copiar a mecanica.
    /// </summary>
    internal static class Adagas
    {
        internal const string BaseNordica  = "AdagasCruzadas_KnifeGold_Dual";
        internal const string Prefixo      = "AdagasCruzadas_";
        internal const string Chave        = "Adagas";

        /// <summary>
        /// Resolves the registry type by name on every read; the result is not cached.
        /// </summary>
        internal static bool ModPresente => HarmonyLib.AccessTools.TypeByName("AdagasCruzadas.Combat.DualDaggerRegistry") != null;

        /// <summary>A adaga do Helheim (qualquer tier)?</summary>
        internal static bool EhAdagaDoHelheim(string prefab)
        {
            var d = Equipamento.Def(prefab);
            return d != null && d.Chave == Chave;
        }

        /// <summary>
        /// Scans the tier of each line in turn and returns on the first built prefab name whose
        /// stable hash equals the given one.
        /// </summary>
        internal static bool EhAdagaDoHelheim(int hash)
        {
            foreach (var l in Equipamento.Linhas)
                if (Equipamento.PrefabDe(Chave, l.Tier).GetStableHashCode() == hash) return true;
            return false;
        }

        /// <summary>Acrescenta o reconhecimento das adagas do Helheim na lista do mod de adagas,
        /// se ele estiver presente.</summary>
        internal static void Integra(HarmonyLib.Harmony harmony)
        {
            var t = HarmonyLib.AccessTools.TypeByName("AdagasCruzadas.Combat.DualDaggerRegistry");
            if (t == null)
            {
                Plugin.Log.LogInfo("[Adagas] mod AdagasCruzadas ausente: o Helheim fica sem adagas cruzadas.");
                return;
            }
            int n = 0;
            // Both methods are looked up by their exact parameter list. A method with another
            // signature yields null, and that hook is skipped, which lowers the count logged
            // below.
            var metodoPorItem = HarmonyLib.AccessTools.Method(t, "IsDualDagger", new[] { typeof(ItemDrop.ItemData) });
            var metodoPorHash = HarmonyLib.AccessTools.Method(t, "IsDualDaggerHash", new[] { typeof(int) });
            if (metodoPorItem != null) { harmony.Patch(metodoPorItem, postfix: new HarmonyLib.HarmonyMethod(typeof(Adagas), nameof(PorItem))); n++; }
            if (metodoPorHash != null) { harmony.Patch(metodoPorHash, postfix: new HarmonyLib.HarmonyMethod(typeof(Adagas), nameof(PorHash))); n++; }
            Plugin.Log.LogInfo($"[Adagas] lista das Adagas Cruzadas reconhece as do Helheim ({n}/2 ganchos).");
            // Stays at its default 0 when the registry type is absent, because the early return
            // skips this assignment.
            Ganchos = n;
        }

        internal static int Ganchos { get; private set; }

        static void PorItem(ItemDrop.ItemData weapon, ref bool __result)
        {
            // A true answer from the registry is kept, so the postfix only adds Helheim daggers. A
            // null weapon or drop prefab leaves the result as it was.
            if (__result) return;
            if (weapon?.m_dropPrefab != null && EhAdagaDoHelheim(weapon.m_dropPrefab.name)) __result = true;
        }

        static void PorHash(int prefabHash, ref bool __result)
        {
            if (!__result && EhAdagaDoHelheim(prefabHash)) __result = true;
        }

        /// <summary>Diagnóstico/teste: a lista deles, direto.</summary>
        internal static bool ModReconhece(ItemDrop.ItemData it)
        {
            var t = HarmonyLib.AccessTools.TypeByName("AdagasCruzadas.Combat.DualDaggerRegistry");
            var m = t != null ? HarmonyLib.AccessTools.Method(t, "IsDualDagger", new[] { typeof(ItemDrop.ItemData) }) : null;
            // Returns false when the type or method is missing. Otherwise it invokes the
            // registry's method by reflection, so a postfix applied by Integra takes part in the
            // answer.
            return m != null && (bool)m.Invoke(null, new object[] { it });
        }
    }
}
