/*
 * Builds a networked expedition board by cloning the first stone prefab that exists, stripping its
 * behaviours and adding a hover-only component, then registers it with ZNetScene every time the
 * scene awakes. The clone is made once and reused for later scenes. Its hover text is built from
 * Progresso: each of the four bosses is shown as closed, alive or defeated, followed by either the
 * frontier sector or a victory line after the tier-12 boss falls.
 */
using System.Text;
using HarmonyLib;
using UnityEngine;
using ValheimMMO;

namespace CysaNia.Acampamento
{
    // O Quadro da Expedição: um prefab clonado de uma pedra do jogo, que
    // mostra no hover o estado dos quatro chefes e a fronteira.
    internal static class Quadro
    {
        /// <summary>
        /// The clone's name, also hashed as its key in m_namedPrefabs.
        /// </summary>
        internal const string Prefab = "Helheim_QuadroDaExpedicao";

        // pedras do jogo de onde o quadro é clonado, em ordem de preferência
        private static readonly string[] Bases =
        {
            "guard_stone", "RuneStone_Boars", "Runestone_Boars", "RuneStone_Draugr",
            "Runestone_Draugr", "RuneStone_Greydwarfs", "Runestone_Greydwarfs", "sign",
        };

        /// <summary>
        /// Tier and display name of each sector's boss, in the order the board lists them.
        /// </summary>
        internal static readonly (int, string)[] Chefes =
        {
            (9,  "O Rei Sem Olhos"),
            (10, "A Mãe da Ninhada"),
            (11, "O Forjador"),
            (12, "Hel e Níðhöggr"),
        };

        /// <summary>
        /// Built on the first Registra call and kept for later scene awakes.
        /// </summary>
        private static GameObject _prefab;

        internal static Vector3 Onde()
        {
            // Placed relative to the camp's rotation, so the board turns with the camp.
            return Mundo.Anel.Acampamento()
                 + Abertura.Objetos.GiroDoAcampamento() * new Vector3(-5f, 0f, 8f);
        }

        /// <summary>
        /// Turned half a turn from the camp's rotation.
        /// </summary>
        internal static Quaternion Giro()
        {
            // meia volta em relação ao giro do acampamento
            return Abertura.Objetos.GiroDoAcampamento() * Quaternion.Euler(0f, 180f, 0f);
        }
        internal static void Registra(ZNetScene cena)
        {
            if (cena == null) { return; }
            // The first base prefab found in the list is used.
            if (_prefab == null)
            {
                GameObject modelo = null;
                for (int i = 0; i < Bases.Length; i++)
                {
                    modelo = cena.GetPrefab(Bases[i]);
                    if (modelo != null) { break; }
                }
                if (modelo == null) { Plugin.Log.LogWarning("[Quadro] nenhuma runa do jogo para o desenho."); return; }
                // Parented under Criaturas.Raiz instead of left loose in the scene.
                _prefab = Object.Instantiate(modelo, Criaturas.Criaturas.Raiz);
                _prefab.name = Prefab;
                // tira do clone todo script que não seja de rede ou de LOD:
                // o que restar fica como peça do cenário
                foreach (MonoBehaviour mb in _prefab.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) { continue; }
                    // ZNetView, ZSyncTransform and LodFadeInOut are kept so the object stays
                    // networked and fades by distance.
                    if (mb is ZNetView || mb is ZSyncTransform || mb is LodFadeInOut) { continue; }
                    // DestroyImmediate removes the behaviour at once, so none of them stays on the
                    // prefab while it is being set up and registered.
                    Object.DestroyImmediate(mb);
                }

                _prefab.AddComponent<QuadroDaExpedicao>();
                Plugin.Log.LogInfo("[Quadro] quadro da expedicao a partir de '" + modelo.name + "'.");
            }

            // registra o prefab na cena
            if (!cena.m_prefabs.Contains(_prefab)) { cena.m_prefabs.Add(_prefab); }
            // Keyed by the stable hash of the name, so a ZDO carrying that hash resolves to this
            // prefab.
            cena.m_namedPrefabs[StringExtensionMethods.GetStableHashCode(Prefab)] = _prefab;
        }

        internal static string Texto()
        {
            var sb = new StringBuilder("<color=#e8c890>Quadro da Expedição</color>\n");
            for (int i = 0; i < Chefes.Length; i++)
            {
                int tier = Chefes[i].Item1;
                string chefe = Chefes[i].Item2;
                bool liberado = Progresso.Liberado(tier);
                bool morto = Progresso.ChefeMorto(tier);
                string setor = Mundo.Setores.Nome(tier);
                // A sector that is not yet unlocked shows only its name and "still closed", with
                // no boss name.
                if (!liberado)
                {
                    sb.Append("\n<color=#777>" + setor + ": ainda fechado</color>");
                    continue;
                }
                sb.Append("\n<b>" + setor + "</b> — " + chefe + ": ");
                sb.Append(morto ? "<color=#8f8>derrotado</color> · posto avançado <color=#8f8>aberto</color>"
                                : "<color=#f88>vivo</color>");
            }
            int fronteira = Progresso.Fronteira();
            // Once the tier-12 boss is dead, the victory line replaces the frontier line.
            sb.Append(Progresso.ChefeMorto(12)
                ? "\n\n<color=#e8c890>O Coração de Helheim silenciou. A expedição venceu.</color>"
                : "\n\nFronteira da expedição: <b>" + Mundo.Setores.Nome(fronteira) + "</b>");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Hover-only component: the text is rebuilt on every hover, and interacting or using an item
    /// on it does nothing.
    /// </summary>
    internal sealed class QuadroDaExpedicao : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverName() => "Quadro da Expedição";
        public float GetHoverOffset() => 0f;
        public string GetHoverText() => Quadro.Texto();
        public bool Interact(Humanoid user, bool hold, bool alt) => false;
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    // registra o quadro quando a cena nasce
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_QuadroPatch
    {
        /// <summary>
        /// Low priority runs this after normal-priority postfixes on ZNetScene.Awake.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ZNetScene __instance) { Quadro.Registra(__instance); }
    }
}
