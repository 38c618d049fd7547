using HarmonyLib;
using CysaNia.Abertura;
using CysaNia.Criaturas;
using CysaNia.Itens;
using CysaNia.Mundo;
using System.Collections.Generic;
using UnityEngine;

namespace CysaNia.Chefes
{
    /// <summary>
    /// O Rei Sem Olhos — o chefe da arena.
    ///
    /// Os Olhos Vazios oferecidos ao Trono Vazio o invocam. A Pedra do Rei,
    /// junto do acampamento, guarda o troféu dele e concede a Visão do Rei.
    /// </summary>
    internal static class ReiSemOlhos
    {
        internal const string Prefab = "Helheim_ReiSemOlhos";

        /// <summary>O trono onde ele senta.</summary>
        internal const string PrefabTrono = "Helheim_TronoVazio";

        /// <summary>A Pedra do Rei — o pedestal do troféu.</summary>
        internal const string PrefabPedra = "Helheim_PedraDoRei";

        /// <summary>A chave que o mundo ganha quando o Rei cai.</summary>
        internal const string ChaveDerrotado = "helheim_rei_derrotado";

        /// <summary>O efeito da Visão do Rei.</summary>
        internal const string NomePoder = "GP_Helheim_VisaoDoRei";

        private const string RpcGrito = "Helheim_GritoDoRei";

        /// <summary>Quantos Olhos Vazios o trono pede.</summary>
        internal const int OlhosParaChamar = 3;

        /// <summary>A Corrupção que o grito soma, e até onde ele alcança.</summary>
        internal const float CorrupcaoDoGrito = 15f;
        internal const float AlcanceDoGrito = 45f;

        private static GameObject _trono;
        private static GameObject _pedra;
        private static SE_Stats _poder;

        /// <summary>
        /// O molde do Trono Vazio. Os Chair dele são removidos: o Trono Vazio
        /// não senta, então não precisa do componente.
        /// </summary>
        private const string PrefabMoldeDoTrono = "piece_bone_throne";

        /// <summary>
        /// O braseiro no ângulo i da arena.
        /// </summary>
        internal static Vector3 Braseiro(int i)
        {
            // Four braziers, one per quadrant, offset 45° from the axes. With i = 0..3 the angles
            // are 45, 135, 225 and 315 degrees, each 12 m from the arena centre.
            float a = (45f + i * 90f) * Mathf.Deg2Rad;
            return Anel.Arena() + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 12f;
        }

        /// <summary>Onde o Rei nasce, à frente do centro da arena.</summary>
        internal static Vector3 OndeNasce() => Anel.Arena() + GiroDoTrono() * Vector3.forward * 10f + Vector3.up;

        /// <summary>O giro da arena, voltado contra o centro dela.</summary>
        internal static Quaternion GiroDoTrono()
        {
            Vector2 centro = Anel.CentroDaArena();
            // The direction is the negated arena centre, flattened to the XZ plane. Facing points
            // from the arena back toward the world origin. A centre at (0, 0) normalizes to zero,
            // and LookRotation then gets a zero vector.
            return Quaternion.LookRotation(new Vector3(-centro.x, 0f, -centro.y).normalized);
        }

        /// <summary>O portal de volta, DENTRO da arena.</summary>
        internal static Vector3 PortalDoPosto() => Anel.Arena() + GiroDoTrono() * new Vector3(0f, 0f, 22f);

        /// <summary>
        /// O portal de volta ao Posto, no acampamento.
        /// </summary>
        internal static Vector3 PortalDoPostoNoAcampamento() =>
            Anel.Acampamento() + Objetos.GiroDoAcampamento()
                * new Vector3(-7f, 0f, -9f);

        /// <summary>Ao lado do acampamento. A Pedra do Rei.</summary>
        internal static Vector3 PedraDoRei() =>
            Anel.Acampamento() + Objetos.GiroDoAcampamento()
                * new Vector3(4f, 0f, -9f);

        internal static bool Derrotado => Chaves.Tem(ChaveDerrotado);

        internal static SE_Stats Poder => _poder;

        internal static void RegistraPoder(ObjectDB db)
        {
            // Called from both ObjectDB.Awake and CopyOtherDB. The single _poder instance is
            // reused so the status effect stays one object across databases.
            if (db == null) return;
            if (_poder == null)
            {
                _poder = ScriptableObject.CreateInstance<SE_Stats>();
                _poder.name = NomePoder;
                _poder.m_name = "Visão do Rei";
                _poder.m_tooltip = "O olhar que o Rei perdeu agora é seu: -50% de Corrupção ganha.";
                _poder.m_ttl = 300f;
                _poder.m_cooldown = 1200f;
            }

            // The icon is retried on each call because the trophy item may not be loaded in the
            // first database that arrives.
            if (_poder.m_icon == null)
            {
                Sprite s = db.GetItemPrefab("TrophyDraugrElite")?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
                if (s != null) _poder.m_icon = s;
            }

            // This guard keeps repeated Awake/CopyOtherDB calls from adding the same effect twice.
            if (!db.m_StatusEffects.Contains(_poder)) db.m_StatusEffects.Add(_poder);
        }

        internal static void RegistraPrefabs(ZNetScene cena)
        {
            Color osso = new Color(0.85f, 0.8f, 0.7f);

            if (_trono == null)
            {
                GameObject cadeira = cena.GetPrefab(PrefabMoldeDoTrono);
                if (cadeira != null)
                {
                    // The clone is parented under Criaturas.Raiz rather than left loose in the
                    // scene, and keeps the mold's components apart from Chair.
                    _trono = Object.Instantiate(cadeira, Criaturas.Criaturas.Raiz);
                    _trono.name = PrefabTrono;

                    // Tira qualquer Chair, também dos filhos.
                    foreach (Chair c in _trono.GetComponentsInChildren<Chair>(true)) Object.DestroyImmediate(c);

                    // TronoVazio supplies Hoverable/Interactable in place of the removed seat
                    // behaviour.
                    _trono.AddComponent<TronoVazio>();
                    Piece p = _trono.GetComponent<Piece>();
                    if (p != null) p.m_name = "Trono Vazio";

                    // Maior que o molde: é o trono de um rei.
                    _trono.transform.localScale = cadeira.transform.localScale * 1.6f;

                    Criaturas.Criaturas.Corrompe(_trono, osso, 0.25f, 0.7f);
                }
            }

            GameObject trofeu = Materiais.Prefab("Helheim_TrofeuRei");
            // The stone is only built once the trophy item exists, because the ItemStand is
            // restricted to that single item.
            if (_pedra == null && trofeu != null)
            {
                GameObject eikthyr = cena.GetPrefab("BossStone_Eikthyr");
                if (eikthyr != null)
                {
                    _pedra = Object.Instantiate(eikthyr, Criaturas.Criaturas.Raiz);
                    _pedra.name = PrefabPedra;

                    // A Pedra do Rei não marca chave de mundo.
                    BossStone pedra = _pedra.GetComponent<BossStone>();
                    if (pedra != null)
                    {
                        // An empty key stops completing the stone from setting any global key.
                        // Defeat is tracked through ChaveDerrotado instead.
                        pedra.m_setsWorldKey = "";
                        pedra.m_completedMessage = "A Pedra do Rei desperta.";
                    }

                    ItemStand suporte = _pedra.GetComponentInChildren<ItemStand>(true);
                    if (suporte != null)
                    {
                        suporte.m_supportedItems = new List<ItemDrop>
                        {
                            trofeu.GetComponent<ItemDrop>()
                        };
                        // _poder must already exist here. If ObjectDB has not registered it yet,
                        // the stand gets a null power.
                        suporte.m_guardianPower = _poder;
                        suporte.m_name = "Pedra do Rei";
                    }

                    Criaturas.Criaturas.Corrompe(_pedra, osso, 0f, 0.75f);
                }
            }

            // Registering both prefabs under their stable name hash lets ZNetScene instantiate
            // them from network data. An overwrite here is harmless on repeated Awake.
            foreach (GameObject g in new[] { _trono, _pedra })
            {
                if (g == null) continue;
                if (!cena.m_prefabs.Contains(g)) cena.m_prefabs.Add(g);
                cena.m_namedPrefabs[g.name.GetStableHashCode()] = g;
            }
        }

        internal static string PrefabBraseiro()
        {
            foreach (string nome in new[] { "piece_brazierfloor01", "piece_brazierfloor02", "fire_pit_iron" })
            {
                // This takes the first available prefab name in order of preference. When the
                // scene isn't ready or none is found, it falls back to fire_pit_iron.
                if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(nome) != null) return nome;
            }
            return "fire_pit_iron";
        }

        internal static void RegistraRpc()
        {
            ZRoutedRpc.instance?.Register<Vector3>(RpcGrito, AoGrito);
        }

        internal static void Grita(Vector3 de)
        {
            // Target 0 broadcasts to every peer, including the sender. Each client then judges its
            // own distance in AoGrito.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, RpcGrito, de);
        }

        // Cada cliente confere se o grito o alcança.
        private static void AoGrito(long remetente, Vector3 de)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            // Range is measured from the position sent with the RPC, not from the king's current
            // position.
            if (Vector3.Distance(p.transform.position, de) > AlcanceDoGrito) return;

            // A nearby fire fully cancels the shout's corruption for this player.
            if (Corrupcao.Corrupcao.PertoDoFogo(p.transform.position))
            {
                p.Message(MessageHud.MessageType.Center, "O Rei grita. O fogo te protege.");
                return;
            }

            Corrupcao.Corrupcao.Soma(p, CorrupcaoDoGrito);
            p.Message(MessageHud.MessageType.Center, "O grito do Rei te corrompe! Volte para um braseiro aceso.");
        }

        /// <summary>
        /// A escala do Fenvelor, pedida ao mod companheiro por reflexão —
        /// nunca dependência dura.
        /// </summary>
        internal static void EscalaDoFenvelor(Character c)
        {
            try
            {
                // The type is looked up by name so the companion mod is optional. When it is
                // absent, escala is null and Method returns null, so nothing is invoked.
                System.Type escala = AccessTools.TypeByName("ValheimMMO.Dungeons.BossScaling");
                AccessTools.Method(escala, "Attach", new[] { typeof(Character) })?.Invoke(null, new object[] { c });
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Rei] escala do Fenvelor: " + e.Message);
            }
        }
    }

    /// <summary>
    /// A luta do Rei. Abaixo de 2/3 da vida ele apaga os braseiros da arena
    /// e solta esqueletos; abaixo de 1/3 grita a cada 12 s.
    /// </summary>
    internal sealed class LutaDoRei : MonoBehaviour
    {
        private const string ChaveFase = "helheim_fase";

        private Character _c;
        private float _t;
        private float _grito;

        private void Awake()
        {
            _c = GetComponent<Character>();
            if (_c != null) ReiSemOlhos.EscalaDoFenvelor(_c);
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // Logic runs only every 0.5 s, and dt carries the whole accumulated interval so the
            // shout timer stays accurate.
            if (_t < 0.5f) return;
            float dt = _t;
            _t = 0f;

            // Only the owner of the ZNetView advances the phases. This keeps braziers from being
            // put out and skeletons from spawning once per client.
            if (_c == null || _c.m_nview == null || !_c.m_nview.IsValid() || !_c.m_nview.IsOwner() || _c.IsDead()) return;

            ZDO zdo = _c.m_nview.GetZDO();
            // The phase lives in the ZDO so it survives ownership changes and reloads, and each
            // threshold fires only once.
            int fase = zdo.GetInt(ChaveFase, 1);
            // The Max(1) guard prevents division by zero when max health reads as 0.
            float vida = _c.GetHealth() / Mathf.Max(1f, _c.GetMaxHealth());

            // 2/3 da vida apaga os braseiros da arena.
            if (fase < 2 && vida <= 0.66f)
            {
                zdo.Set(ChaveFase, 2);
                Escuridao();
            }

            // 1/3: o grito periódico.
            if (fase < 3 && vida <= 0.33f)
            {
                zdo.Set(ChaveFase, 3);
                // Starting at 9 with the 12 s interval makes the first shout come after about 3 s.
                // Later shouts come every 12 s.
                _grito = 9f; // o primeiro grito vem em ~3 s
            }

            // The phase is re-read from the ZDO so phase 3 set just above takes effect in this
            // same tick.
            if (zdo.GetInt(ChaveFase, 1) >= 3)
            {
                _grito += dt;
                if (_grito >= 12f)
                {
                    _grito = 0f;
                    ReiSemOlhos.Grita(transform.position);
                }
            }
        }

        /// <summary>
        /// Apaga os braseiros num raio de 45 m e solta os esqueletos no escuro.
        /// Braseiro aceso pede o osso.
        /// </summary>
        internal void Escuridao()
        {
            int apagados = 0;
            foreach (Fireplace f in Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
            {
                if (f == null) continue;
                // Only fires marked as arena braziers are affected. Ordinary player fires nearby
                // stay lit.
                if (Abertura.Marca.De(f.m_nview) != TipoObjeto.Braseiro) continue;
                if (Vector3.Distance(f.transform.position, transform.position) > 45f) continue;
                // Ownership is claimed before writing, since only the owner's changes to the ZDO
                // persist.
                f.m_nview.ClaimOwnership();
                f.m_nview.GetZDO().Set(ZDOVars.s_fuel, 0f);
                apagados++;
            }

            GameObject esqueleto = ZNetScene.instance.GetPrefab("Helheim_Carnical");
            // Four skeletons are placed at 20, 110, 200 and 290 degrees, 9 m out. Nothing spawns
            // if the prefab is missing.
            for (int i = 0; esqueleto != null && i < 4; i++)
            {
                float a = (i * 90f + 20f) * Mathf.Deg2Rad;
                Vector3 p = transform.position + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 9f;
                // Ground height plus 0.5 m keeps the spawns from appearing inside the terrain.
                p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.5f;
                MonsterAI ai = Object.Instantiate(esqueleto, p, Quaternion.identity).GetComponent<MonsterAI>();
                ai?.SetHuntPlayer(true);
            }

            Player.MessageAllInRange(transform.position, 60f, MessageHud.MessageType.Center,
                "O Rei apaga as luzes! Reacenda os braseiros com osso.");
            Plugin.Log.LogInfo($"[Rei] escuridao: {apagados} braseiro(s) apagado(s).");
        }
    }

    /// <summary>
    /// O trono onde ele senta. Oferecer os Olhos Vazios o invoca; com o Rei
    /// desperto por perto, o trono recusa.
    /// </summary>
    internal sealed class TronoVazio : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverName() => "Trono Vazio";
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            if (ReiVivoPerto()) return "Trono Vazio\n<color=#a33>O Rei está desperto</color>";
            return Localization.instance.Localize($"Trono Vazio\n[<color=yellow><b>$KEY_Use</b></color>] Oferecer {ReiSemOlhos.OlhosParaChamar} Olhos Vazios");
        }

        private bool ReiVivoPerto()
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) != ReiSemOlhos.Prefab) continue;
                // Any living king within 100 m blocks a new summon, whoever summoned it.
                if (Vector3.Distance(c.transform.position, transform.position) < 100f) return true;
            }
            return false;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user is not Player p) return false;
            if (ReiVivoPerto()) { p.Message(MessageHud.MessageType.Center, "O Rei já está desperto."); return true; }

            Inventory inv = p.GetInventory();
            string olho = Materiais.Prefab("Helheim_OlhoVazio")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            // The item is matched by its shared display name, which is what CountItems and
            // RemoveItem compare.
            if (olho == null || inv.CountItems(olho) < ReiSemOlhos.OlhosParaChamar)
            {
                p.Message(MessageHud.MessageType.Center,
                    $"O trono pede {ReiSemOlhos.OlhosParaChamar} Olhos Vazios. Os Espectros os guardam, no escuro.");
                return true;
            }

            inv.RemoveItem(olho, ReiSemOlhos.OlhosParaChamar);
            GameObject prefab = ZNetScene.instance.GetPrefab(ReiSemOlhos.Prefab);
            // The king spawns 10 m in front of the arena centre and is turned 180° to face back
            // toward the throne side.
            GameObject rei = Object.Instantiate(prefab, ReiSemOlhos.OndeNasce(), ReiSemOlhos.GiroDoTrono() * Quaternion.Euler(0f, 180f, 0f));
            rei.GetComponent<MonsterAI>()?.SetHuntPlayer(true);
            Player.MessageAllInRange(transform.position, 80f, MessageHud.MessageType.Center,
                "O Rei Sem Olhos desperta.");
            Plugin.Log.LogInfo("[Rei] invocado no Trono Vazio.");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    // ---- Patches ------------------------------------------------------

    /// <summary>
    /// O combustível do braseiro da arena: osso corrompido, no máximo 4,
    /// 300 s cada.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Awake))]
    internal static class Fireplace_Awake_BraseiroPatch
    {
        private static void Postfix(Fireplace __instance)
        {
            if (Marca.De(__instance.m_nview) != TipoObjeto.Braseiro) return;

            GameObject osso = Materiais.Prefab("Helheim_OssoCorrompido");
            if (osso != null) __instance.m_fuelItem = osso.GetComponent<ItemDrop>();
            __instance.m_infiniteFuel = false;
            // Four units at 300 s each gives 1200 s, which is 20 minutes of light per full
            // brazier.
            __instance.m_maxFuel = 4f;       // 20 min com 300 s cada
            __instance.m_secPerFuel = 300f;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class ZNetScene_Awake_ReiPatch
    {
        /// <summary>
        /// Very low priority runs after other mods' postfixes, so the vanilla prefabs cloned here
        /// are already present.
        /// </summary>
        [HarmonyPriority(Priority.VeryLow)]
        private static void Postfix(ZNetScene __instance) => ReiSemOlhos.RegistraPrefabs(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class ObjectDB_Awake_ReiPatch
    {
        private static void Postfix(ObjectDB __instance) => ReiSemOlhos.RegistraPoder(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDB_CopyOtherDB_ReiPatch
    {
        private static void Postfix(ObjectDB __instance) => ReiSemOlhos.RegistraPoder(__instance);
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class Game_Start_ReiPatch
    {
        /// <summary>
        /// The RPC is registered once per game session, when ZRoutedRpc.instance exists.
        /// </summary>
        private static void Postfix() => ReiSemOlhos.RegistraRpc();
    }
}
