using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using CysaNia.Abertura;
using CysaNia.Criaturas;
using CysaNia.Itens;
using CysaNia.Mundo;

namespace CysaNia.Chefes
{
    /// O FORJADOR: o chefe da Forja Caída.
    /// Levantar ele custa 3 Núcleos Fundidos numa BIGORNA PRIMORDIAL. Abaixo de 66% chama aprendizes;
    /// abaixo de 33% ergue 3 Moldes Incandescentes ao seu redor — enquanto um molde existir perto dele,
    /// o dano que ele recebe cai a 25%. Moldes esfriam sozinhos após ~20s sem um Forjador vivo por perto.
    internal static class Forjador
    {
        /// <summary>
        /// These names become prefab names and, hashed with GetStableHashCode, the keys in
        /// ZNetScene.m_namedPrefabs. Prefab itself is matched against Utils.GetPrefabName in the
        /// mould and anvil proximity scans, so renaming it breaks those checks.
        /// </summary>
        internal const string Prefab = "Helheim_Forjador";
        internal const string PrefabBigorna = "Helheim_BigornaPrimordial";
        internal const string PrefabPilar = "Helheim_PilarDaForja";
        internal const string PrefabMolde = "Helheim_MoldeIncandescente";
        internal const string PrefabPedra = "Helheim_PedraDoForjador";
        // Chave CUSTOM que a PEDRA aposenta na morte (a do Eikthyr fica livre).
        internal const string ChaveDerrotado = "helheim_forjador_derrotado";
        internal const string NomePoder = "GP_Helheim_PeleTemperada";
        internal const int NucleosParaChamar = 3;
        internal const int MoldesNaTempera = 3;
        internal const float VidaDoMolde = 4000f;
        // Fator aplicado ao dano que entra no Forjador enquanto ele está temperado.
        internal const float DanoNaTempera = 0.25f;
        /// <summary>
        /// This molten orange is used for the tint, the point lights and, scaled by 1.6, the mould
        /// emission.
        /// </summary>
        internal static readonly Color Fundido = new Color(1f, 0.5f, 0.15f);

        /// <summary>
        /// Cached clones. Each one stays null until its source prefab is found, so a later
        /// ZNetScene.Awake retries only the missing ones.
        /// </summary>
        private static GameObject _bigorna, _pilar, _molde, _pedra;
        // O status do GUARDIÃO que a Pedra do Forjador entrega.
        private static SE_Stats _poder;

        /// A FORJA TEM VIRADA FIXA: olha de volta para o centro do mundo.
        internal static Quaternion GiroDaForja()
        {
            // The direction (-c.x, 0, -c.y) points from the forge centre back toward the world
            // origin. For c = (100, 0), local +z faces world -x.
            Vector2 c = Anel.CentroDaForja();
            return Quaternion.LookRotation(new Vector3(-c.x, 0f, -c.y).normalized);
        }

        internal static Vector3 NaForja(float x, float z)
        {
            // Turns a forge-local offset into a world position: it rotates by GiroDaForja, then
            // adds the forge origin. x is local right and z is local forward, toward the world
            // centre.
            return Anel.Forja() + GiroDaForja() * new Vector3(x, 0f, z);
        }

        /// <summary>
        /// The boss appears 12 m along the forge's forward axis and 1 m above that point.
        /// </summary>
        internal static Vector3 OndeNasce() => NaForja(0f, 12f) + Vector3.up;

        /// Postos em torno da Forja: pilares a 19 m e moldes a 14 m do centro.
        internal static Vector3 Pilar(int i)
        {
            // Four pillars at 45°, 135°, 225° and 315°. For i = 0, the offset is (19·sin45, 0,
            // 19·cos45), about (13.4, 0, 13.4).
            float a = (45f + i * 90f) * Mathf.Deg2Rad;
            return NaForja(Mathf.Sin(a) * 19f, Mathf.Cos(a) * 19f);
        }

        internal static Vector3 Molde(int i)
        {
            // Three moulds at 60°, 180° and 300°. For i = 1, the offset is about (0, 0, -14),
            // directly behind the forge origin.
            float a = (i * 120f + 60f) * Mathf.Deg2Rad;
            return NaForja(Mathf.Sin(a) * 14f, Mathf.Cos(a) * 14f);
        }
        /// O portal do posto na Forja e o seu par no Acampamento.
        internal static Vector3 PortalDoPosto() => NaForja(0f, 26f);
        /// <summary>
        /// The offset is expressed in the camp's rotated frame, not in world axes.
        /// </summary>
        internal static Vector3 PortalDoPostoNoAcampamento() => Anel.Acampamento() + Objetos.GiroDoAcampamento() * new Vector3(16f, 0f, -4f);

        /// A PEDRA DO FORJADOR no Acampamento: recebe o troféu do Forjador.
        internal static Vector3 PedraDoForjador() => Anel.Acampamento() + Objetos.GiroDoAcampamento() * new Vector3(-3f, 0f, -15f);

        internal static bool Derrotado => Chaves.Tem(ChaveDerrotado);
        /// O efeito que a Pedra entrega.
        internal static SE_Stats Poder => _poder;

        /// O efeito que a Pedra entrega: leve resistência a corte, perfuração e impacto, e resistência a fogo.
        internal static void RegistraPoder(ObjectDB db)
        {
            // Both ObjectDB patches call this, and a null database is simply skipped.
            if (db == null) return;
            // The effect is built only once, so the same SE_Stats instance is shared by every
            // database it gets added to.
            if (_poder == null)
            {
                _poder = ScriptableObject.CreateInstance<SE_Stats>();
                _poder.name = NomePoder;
                _poder.m_name = "Pele Temperada";
                _poder.m_tooltip = "Sua pele foi temperada na Forja Caída: levemente resistente a corte, perfuração e impacto, e resistente a fogo.";
                _poder.m_ttl = 300f;      // 5 minutos
                _poder.m_cooldown = 1200f; // o trofeu pede 20 minutos entre um brinde e outro
                _poder.m_mods = new List<HitData.DamageModPair>
                {
                    new HitData.DamageModPair { m_type = HitData.DamageType.Blunt,  m_modifier = HitData.DamageModifier.SlightlyResistant },
                    new HitData.DamageModPair { m_type = HitData.DamageType.Slash,  m_modifier = HitData.DamageModifier.SlightlyResistant },
                    new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.SlightlyResistant },
                    new HitData.DamageModPair { m_type = HitData.DamageType.Fire,   m_modifier = HitData.DamageModifier.Resistant }
                };
            }
            // The icon is looked up on every call until it is found, because the item may not
            // exist in an earlier database.
            if (_poder.m_icon == null)
            {
                // If any link in this chain is missing, the result is null and the icon stays
                // unset for a later call.
                Sprite ic = db.GetItemPrefab("TrophyCharredMelee")?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
                if (ic != null) _poder.m_icon = ic;
            }
            // Without this Contains check, Awake followed by CopyOtherDB on the same database
            // would add the effect twice.
            if (!db.m_StatusEffects.Contains(_poder)) db.m_StatusEffects.Add(_poder);
        }

        /// Decora um objeto da Forja mantendo a carcaça e tirando o COMPORTAMENTO do dono.
        private static GameObject Enfeite(GameObject fonte, string nome)
        {
            // The clone is parented under Criaturas.Raiz and renamed, so its name is the one that
            // gets registered.
            GameObject g = Object.Instantiate(fonte, Criaturas.Criaturas.Raiz);
            g.name = nome;
            // The search includes inactive children. Every script except networking, transform
            // sync and LOD fading is destroyed immediately, so nothing of the source behaviour
            // runs before the clone is registered.
            foreach (var mb in g.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && !(mb is ZNetView) && !(mb is ZSyncTransform) && !(mb is LodFadeInOut)) Object.DestroyImmediate(mb);
            return g;
        }

        /// <summary>
        /// Runs after every ZNetScene.Awake. Each null-guarded block builds its clone only once; a
        /// missing source leaves the field null and skips it.
        /// </summary>
        internal static void RegistraPrefabs(ZNetScene cena)
        {
            if (_bigorna == null)
            {
                // Falls back to "forge" when the first source prefab is absent.
                var fonte = cena.GetPrefab("Ashlands_Altar") ?? cena.GetPrefab("forge");
                if (fonte != null)
                {
                    _bigorna = Enfeite(fonte, PrefabBigorna);
                    Criaturas.Criaturas.Corrompe(_bigorna, Fundido, 0.6f, 0.75f, true, false);
                    // A child light 2 m up makes the anvil glow, with a range of 14 m.
                    var brasa = new GameObject("Helheim_BrasaDaBigorna");
                    brasa.transform.SetParent(_bigorna.transform, false); brasa.transform.localPosition = Vector3.up * 2f;
                    var luz = brasa.AddComponent<Light>(); luz.type = LightType.Point; luz.color = Fundido; luz.range = 14f; luz.intensity = 1.8f;
                    // This component lets players interact with the anvil to summon the boss.
                    _bigorna.AddComponent<BigornaPrimordial>();
                }
            }
            if (_pilar == null)
            {
                var fonte = cena.GetPrefab("Ashlands_Boss_Pillar");
                if (fonte != null)
                {
                    _pilar = Enfeite(fonte, PrefabPilar);
                    Criaturas.Criaturas.Corrompe(_pilar, Fundido, 0.8f, 0.6f, true, false);
                }
            }
            if (_molde == null)
            {
                // Candidates are tried in order, and the first one that exists and carries a
                // Destructible is used; the break ends the search.
                foreach (var c in new[] { "ashland_pot2_red", "ashland_pot1_red", "ashland_pot3_red", "SeekerEgg" }) // peças prontas da Ashlands, primeira que já existir
                {
                    var fonte = cena.GetPrefab(c);
                    // A candidate without a Destructible is skipped, because the mould's health
                    // and breaking come from that component.
                    if (fonte == null || fonte.GetComponent<Destructible>() == null) continue;
                    _molde = Object.Instantiate(fonte, Criaturas.Criaturas.Raiz);
                    _molde.name = PrefabMolde;
                    // Unlike Enfeite, this keeps Destructible and drops ZSyncTransform.
                    foreach (var mb in _molde.GetComponentsInChildren<MonoBehaviour>(true))
                        if (mb != null && !(mb is ZNetView) && !(mb is Destructible) && !(mb is LodFadeInOut)) Object.DestroyImmediate(mb);
                    // Scaled to three times the source's own local scale.
                    _molde.transform.localScale = fonte.transform.localScale * 3f;
                    var des = _molde.GetComponent<Destructible>();
                    // Sem limiar de ferramenta, sem modificadores de dano e sem nada ao quebrar.
                    des.m_health = VidaDoMolde; des.m_minToolTier = 0; des.m_damages = default; des.m_spawnWhenDestroyed = null;
                    // Escurece a carcaça e acende o brilho da forja.
                    foreach (var ren in _molde.GetComponentsInChildren<Renderer>(true))
                    {
                        // Particle renderers keep their original materials.
                        if (ren is ParticleSystemRenderer) continue;
                        Material[] mats = ren.sharedMaterials;
                        for (int m = 0; m < mats.Length; m++)
                        {
                            if (mats[m] == null) continue;
                            // Copying each material leaves the source prefab's shared materials
                            // untouched.
                            var novo = new Material(mats[m]) { name = mats[m].name + "_molde" };
                            // The base colour is darkened: white becomes (0.35, 0.3, 0.28).
                            if (novo.HasProperty("_Color")) novo.color *= new Color(0.35f, 0.3f, 0.28f, 1f);
                            if (novo.HasProperty("_EmissionColor"))
                            {
                                novo.EnableKeyword("_EMISSION");
                                // The emission works out to about (1.6, 0.8, 0.24) in RGB, above 1
                                // so it glows.
                                novo.SetColor("_EmissionColor", Fundido * 1.6f);
                            }
                            mats[m] = novo;
                        }
                        // sharedMaterials returns a copy of the array, so it has to be assigned
                        // back for the new materials to take effect.
                        ren.sharedMaterials = mats;
                    }
                    var brasa = new GameObject("Helheim_BrasaDoMolde");
                    brasa.transform.SetParent(_molde.transform, false); brasa.transform.localPosition = Vector3.up * 0.5f;
                    var luz = brasa.AddComponent<Light>(); luz.type = LightType.Point; luz.color = Fundido; luz.range = 6f; luz.intensity = 2f;
                    _molde.AddComponent<MoldeIncandescente>();
                    Plugin.Log.LogInfo($"[Forjador] molde feito de '{c}'.");
                    break;
                }
            }
            // A pedra só nasce quando o troféu do Forjador já existe: é o único item que ela aceita.
            var item = Materiais.Prefab("Helheim_TrofeuForjador");
            if (_pedra == null && item != null)
            {
                var fonte = cena.GetPrefab("BossStone_Eikthyr");
                if (fonte != null)
                {
                    _pedra = Object.Instantiate(fonte, Criaturas.Criaturas.Raiz);
                    _pedra.name = PrefabPedra;
                    var stone = _pedra.GetComponent<BossStone>();
                    if (stone != null) { stone.m_setsWorldKey = ""; stone.m_completedMessage = "A Pedra do Forjador desperta."; }
                    var stand = _pedra.GetComponentInChildren<ItemStand>(true);
                    // The stand accepts only the trophy and grants whatever _poder holds at this
                    // moment.
                    if (stand != null) { stand.m_supportedItems = new List<ItemDrop> { item.GetComponent<ItemDrop>() }; stand.m_guardianPower = _poder; stand.m_name = "Pedra do Forjador"; }
                    Criaturas.Criaturas.Corrompe(_pedra, Fundido, 0f, 0.65f, false, false);
                }
            }
            // Contains keeps the list free of duplicates on repeated Awake calls, and the
            // dictionary indexer overwrites any earlier entry with the same hash.
            foreach (var prefab in new[] { _bigorna, _pilar, _molde, _pedra })
            {
                if (prefab == null) continue;
                if (!cena.m_prefabs.Contains(prefab)) cena.m_prefabs.Add(prefab);
                cena.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    /// O Forjador: chama aprendizes abaixo de 66% e se tempera nos moldes abaixo de 33%.
    internal sealed class LutaDoForjador : MonoBehaviour
    {
        /// <summary>
        /// The phase lives in the ZDO, so it is shared and persists across owner changes. A missing
        /// value reads as phase 1.
        /// </summary>
        private const string ChaveFase = "helheim_fase";
        private Character _c; private float _t;
        internal bool Temperado;

        private void Awake()
        {
            _c = GetComponent<Character>();
            if (_c != null) ReiSemOlhos.EscalaDoFenvelor(_c);
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // Throttles the checks to about twice per second.
            if (_t < 0.5f) return;
            _t = 0f;
            // todo cliente lê o estado, não só o dono.
            Temperado = HaMolde();
            // Only the living owner advances phases, so apprentices and moulds are spawned once
            // and not once per client.
            if (_c == null || _c.m_nview == null || !_c.m_nview.IsValid() || !_c.m_nview.IsOwner() || _c.IsDead()) return;
            var zdo = _c.m_nview.GetZDO();
            int fase = zdo.GetInt(ChaveFase, 1);
            // Max(1, …) avoids dividing by zero. For example, 1900 of 3000 HP gives 0.633.
            float hp = _c.GetHealth() / Mathf.Max(1f, _c.GetMaxHealth());
            // The phase is written before spawning, so later ticks do not repeat it. Because fase
            // is read once, a single drop from above 66% to 33% or less fires both branches in the
            // same tick.
            if (fase < 2 && hp <= 0.66f) { zdo.Set(ChaveFase, 2); Aprendizes(); }
            if (fase < 3 && hp <= 0.33f) { zdo.Set(ChaveFase, 3); Tempera(); }
        }

        /// Há um molde queimando a menos de 80 m do Forjador.
        private bool HaMolde()
        {
            // A linear scan of the shared list. Null entries are skipped, and any mould closer
            // than 80 m counts.
            foreach (var m in MoldeIncandescente.Todos)
                if (m != null && Vector3.Distance(m.transform.position, transform.position) < 80f) return true;
            return false;
        }

        /// O Forjador luta dentro da Forja (a menos de 50 m do centro).
        private bool NaForja => Vector3.Distance(transform.position, Anel.Forja()) < 50f;

        internal void Aprendizes()
        {
            // Four entries, and index i also selects pillar i. A missing prefab is skipped without
            // shifting the positions of the others.
            string[] aprs = { "Helheim_Mineiro", "Helheim_Mineiro", "Helheim_Fundidor", "Helheim_Mineiro" };
            for (int i = 0; i < aprs.Length; i++)
            {
                var prefab = ZNetScene.instance.GetPrefab(aprs[i]);
                if (prefab == null) continue;
                Vector3 spawn;
                // Inside the forge, apprentice i appears 3 m inward from pillar i toward the forge
                // origin. Outside, it appears 10 m from the boss at 45° + 90°·i.
                if (NaForja) spawn = Forjador.Pilar(i) + (Anel.Forja() - Forjador.Pilar(i)).normalized * 3f;
                else { float a = (i * 90f + 45f) * Mathf.Deg2Rad; spawn = transform.position + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 10f; }
                // The spawn point is snapped to the ground plus 0.5 m so the body does not start
                // inside the terrain.
                spawn.y = ZoneSystem.instance.GetGroundHeight(spawn) + 0.5f;
                var go = Object.Instantiate(prefab, spawn, Quaternion.identity);
                go.GetComponent<MonsterAI>()?.SetHuntPlayer(true);
                var fx = ZNetScene.instance.GetPrefab("fx_seeker_spawn");
                if (fx != null) Object.Instantiate(fx, spawn, Quaternion.identity);
            }
            Player.MessageAllInRange(transform.position, 70f, MessageHud.MessageType.Center, "O Forjador chama seus aprendizes!");
            Plugin.Log.LogInfo("[Forjador] aprendizes chamados.");
        }

        internal void Tempera()
        {
            var prefab = ZNetScene.instance.GetPrefab(Forjador.PrefabMolde);
            // If the mould prefab was never registered, the loop spawns nothing.
            for (int i = 0; prefab != null && i < Forjador.MoldesNaTempera; i++)
            {
                Vector3 p;
                // Moldes erguem na FORJA (ao redor da bigorna); longe dela, em volta do corpo.
                if (NaForja) p = Forjador.Molde(i);
                else { float a = (i * 120f + 60f) * Mathf.Deg2Rad; p = transform.position + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 12f; }
                // Moulds sit exactly on the ground height, with no lift.
                p.y = ZoneSystem.instance.GetGroundHeight(p);
                // Each mould gets a random yaw.
                Object.Instantiate(prefab, p, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                var fx = ZNetScene.instance.GetPrefab("fx_QueenPierceGround");
                if (fx != null) Object.Instantiate(fx, p, Quaternion.identity);
            }
            Player.MessageAllInRange(transform.position, 70f, MessageHud.MessageType.Center,
                "O Forjador se tempera nos moldes! Quebre os Moldes Incandescentes.");
            Plugin.Log.LogInfo($"[Forjador] tempera: {Forjador.MoldesNaTempera} molde(s).");
        }
    }

    /// Um molde incandescente: esfria sozinho após ~20s sem um Forjador vivo a menos de 90 m.
    internal sealed class MoldeIncandescente : MonoBehaviour
    {
        /// <summary>
        /// Static registry: Awake adds each mould and OnDestroy removes it. It is read on every
        /// client by LutaDoForjador.HaMolde.
        /// </summary>
        internal static readonly List<MoldeIncandescente> Todos = new List<MoldeIncandescente>();
        private ZNetView _nv; private float _sozinho; private float _relogio;

        private void Awake() { _nv = GetComponent<ZNetView>(); Todos.Add(this); }
        private void OnDestroy() { Todos.Remove(this); }
        private void Update()
        {
            // Only the owner counts idle time and destroys the mould.
            if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;
            _relogio += Time.deltaTime;
            if (_relogio < 1f) return;
            // Idle time grows by each elapsed interval of at least 1 s and resets to 0 whenever
            // the boss is near. With no boss, about twenty ticks push it past 20.
            _sozinho = ForjadorPerto() ? 0f : _sozinho + _relogio;
            _relogio = 0f;
            if (_sozinho > 20f) ZNetScene.instance.Destroy(gameObject);
        }
        private bool ForjadorPerto()
        {
            // Matches a living character whose prefab name equals Forjador.Prefab and that is
            // closer than 90 m.
            foreach (var ch in Character.GetAllCharacters())
                if (ch != null && !ch.IsDead() && Utils.GetPrefabName(ch.gameObject) == Forjador.Prefab
                    && Vector3.Distance(ch.transform.position, transform.position) < 90f) return true;
            return false;
        }
    }

    /// A Bigorna onde o Forjador nasce: 3 Núcleos Fundidos o invocam.
    internal sealed class BigornaPrimordial : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverName() => "Bigorna Primordial";
        public float GetHoverOffset() => 0f;
        public string GetHoverText()
        {
            if (ForjadorVivoPerto()) return "Bigorna Primordial\n<color=#e73>O Forjador está desperto</color>";
            // Localize replaces $KEY_Use with the player's bound use key.
            return Localization.instance.Localize($"Bigorna Primordial\n[<color=yellow><b>$KEY_Use</b></color>] Oferecer {Forjador.NucleosParaChamar} Núcleos Fundidos");
        }
        /// Um Forjador VIVO a menos de 120 m impede uma nova invocação.
        private bool ForjadorVivoPerto()
        {
            // A wider radius than the mould's 90 m. A dead boss does not block a new summon.
            foreach (var ch in Character.GetAllCharacters())
                if (ch != null && !ch.IsDead() && Utils.GetPrefabName(ch.gameObject) == Forjador.Prefab
                    && Vector3.Distance(ch.transform.position, transform.position) < 120f) return true;
            return false;
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold interactions and non-player users are refused by returning false.
            if (hold || !(user is Player p)) return false;
            // Returns true so the interaction counts as handled even though nothing is spawned.
            if (ForjadorVivoPerto()) { p.Message(MessageHud.MessageType.Center, "O Forjador já está desperto."); return true; }
            var inv = p.GetInventory();
            // The shared item name is used to count the cores. Any missing link yields null, which
            // is treated as not having enough cores.
            var nucleo = Materiais.Prefab("Helheim_NucleoFundido")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            if (nucleo == null || inv.CountItems(nucleo) < Forjador.NucleosParaChamar)
            { p.Message(MessageHud.MessageType.Center, $"A bigorna pede {Forjador.NucleosParaChamar} Núcleos Fundidos. Os Fundidores e os Morgen das Minas os carregam."); return true; }
            // The cores are removed only after the count check passes.
            inv.RemoveItem(nucleo, Forjador.NucleosParaChamar);
            var boss = ZNetScene.instance.GetPrefab(Forjador.Prefab);
            Vector3 nasce = Forjador.OndeNasce();
            // Turned 180° from the forge's facing, so the boss looks back toward the forge origin,
            // which sits 12 m behind its spawn point.
            var go = Object.Instantiate(boss, nasce, Forjador.GiroDaForja() * Quaternion.Euler(0f, 180f, 0f));
            go.GetComponent<MonsterAI>()?.SetHuntPlayer(true);
            var fx = ZNetScene.instance.GetPrefab("fx_Queen_Death");
            if (fx != null) Object.Instantiate(fx, nasce, Quaternion.identity);
            Player.MessageAllInRange(transform.position, 90f, MessageHud.MessageType.Center, "O Forjador desperta na Forja Caída.");
            Plugin.Log.LogInfo("[Forjador] invocado na Bigorna Primordial.");
            return true;
        }
        /// <summary>
        /// Using an item on the anvil is always refused.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    /// A tempera: com um molde queimando perto, o dano que entra no Forjador cai a 25%.
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class Character_RPCDamage_TemperaPatch
    {
        /// <summary>
        /// Runs before RPC_Damage applies the hit. Modify scales every damage type by the factor,
        /// so 200 fire becomes 50. Temperado is refreshed only every 0.5 s, so the effect can lag
        /// by up to that much.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null) return;
            var luta = __instance.GetComponent<LutaDoForjador>();
            if (luta != null && luta.Temperado) hit.m_damage.Modify(Forjador.DanoNaTempera);
        }
    }

    /// Registra no log o começo e o fim da morte do Forjador.
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class Character_OnDeath_ForjadorPatch
    {
        /// <summary>
        /// These two patches only log; they do not change how the death itself is handled.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            if (__instance != null && __instance.GetComponent<LutaDoForjador>() != null)
                Plugin.Log.LogInfo("[Forjador] morte: comeco");
        }
        private static void Postfix(Character __instance)
        {
            if (__instance != null && __instance.GetComponent<LutaDoForjador>() != null)
                Plugin.Log.LogInfo("[Forjador] morte: fim");
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class ZNetScene_Awake_ForjadorPatch
    {
        /// <summary>
        /// Priority 100 is below Harmony's default of 400, so this postfix runs after
        /// default-priority postfixes on ZNetScene.Awake.
        /// </summary>
        [HarmonyPriority(100)]
        private static void Postfix(ZNetScene __instance) => Forjador.RegistraPrefabs(__instance);
    }
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class ObjectDB_Awake_ForjadorPatch
    {
        /// <summary>
        /// RegistraPoder's Contains check keeps this patch and the CopyOtherDB patch from adding
        /// the effect twice to the same database.
        /// </summary>
        private static void Postfix(ObjectDB __instance) => Forjador.RegistraPoder(__instance);
    }
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDB_CopyOtherDB_ForjadorPatch
    {
        private static void Postfix(ObjectDB __instance) => Forjador.RegistraPoder(__instance);
    }
}
