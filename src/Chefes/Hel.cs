/*
 * Builds a boss fight for a pair of creatures, Hel and Níðhöggr. On ZNetScene.Awake it clones
 * existing game prefabs into a throne, a bone pile and a boss stone and registers them by name; on
 * ObjectDB load it registers one shared guardian-power status effect. Interacting with the throne
 * spends seals and spawns both creatures at offsets measured in the throne's own rotated frame.
 * Each boss carries a LutaDeHel component that, on the owning client, keeps phase and fury flags
 * in the ZDO. A Damage prefix scales fury damage, and an OnDeath postfix sets the defeat key only
 * once no living partner remains in range.
 */
using System.Collections.Generic;
using HarmonyLib;
using CysaNia.Abertura;
using CysaNia.Criaturas;
using CysaNia.Itens;
using CysaNia.Mundo;
using UnityEngine;

namespace CysaNia.Chefes
{
    internal static class Hel
    {
        internal const string PrefabHel = "Helheim_Hel", PrefabNidhogg = "Helheim_Nidhogg";
        internal const string PrefabTrono = "Helheim_TronoDeHel", PrefabOssada = "Helheim_OssadaDeHel", PrefabPedra = "Helheim_PedraDeHel";
        internal const string ChaveDerrotada = "helheim_hel_derrotada", NomePoder = "GP_Helheim_GracaDeHel";
        internal const int SelosParaChamar = 3;
        internal const float CuraDaFuria = 0.25f, DanoDaFuria = 1.3f, AlcanceDoCasal = 150f;

        private static GameObject _trono, _ossada, _pedra;
        private static SE_Stats _poder;

        /// <summary>
        /// Faces along the negated horizontal vector from Anel.CentroDoTrono, so every offset
        /// passed to NoTrono is measured in this rotated frame instead of world axes.
        /// </summary>
        internal static Quaternion GiroDoTrono()
        {
            Vector2 d = Anel.CentroDoTrono();
            return Quaternion.LookRotation(new Vector3(-d.x, 0f, -d.y).normalized);
        }
        /// <summary>
        /// Rotates the local offset (x sideways, z forward) by the throne rotation and adds it to
        /// the throne position; for example (0, 34) lands 34 units ahead of the throne along its
        /// facing.
        /// </summary>
        internal static Vector3 NoTrono(float x, float z) => Anel.Trono() + GiroDoTrono() * new Vector3(x, 0f, z);
        internal static Vector3 OndeNasceHel() => NoTrono(-6f, 14f) + Vector3.up;
        internal static Vector3 OndeNasceNidhogg() => NoTrono(10f, 20f) + Vector3.up;
        /// <summary>
        /// Spreads indices around a circle of radius 30 at 45°, 135°, 225° and 315°; i = 0 gives
        /// about (21.2, 21.2) in throne space.
        /// </summary>
        internal static Vector3 Ossada(int i)
        {
            float a = (45f + (i * 90f)) * Mathf.Deg2Rad;
            return NoTrono(Mathf.Sin(a) * 30f, Mathf.Cos(a) * 30f);
        }
        internal static Vector3 PortalDoPosto() => NoTrono(0f, 34f);
        internal static Vector3 PortalDoPostoNoAcampamento() => Anel.Acampamento() + Objetos.GiroDoAcampamento() * new Vector3(-16f, 0f, 2f);
        internal static Vector3 PedraDeHel() => Anel.Acampamento() + Objetos.GiroDoAcampamento() * new Vector3(-10f, 0f, -14f);
        internal static bool Derrotada => Chaves.Tem(ChaveDerrotada);
        internal static bool EhDoCasal(string prefab) => prefab == PrefabHel || prefab == PrefabNidhogg;
        internal static SE_Stats Poder => _poder;

        internal static readonly Color Sangue = new(1f, 0.1f, 0.08f);

        /// <summary>
        /// Called from both ObjectDB.Awake and CopyOtherDB, so it builds the effect once and only
        /// adds it to the list when it is not already there, which keeps duplicates out.
        /// </summary>
        internal static void RegistraPoder(ObjectDB db)
        {
            if (db == null) return;
            if (_poder == null)
            {
                _poder = ScriptableObject.CreateInstance<SE_Stats>();
                _poder.name = NomePoder;
                _poder.m_name = "Graça de Hel";
                _poder.m_tooltip = "Hel te reconhece: a Corrupção não sobe e a vida volta 50% mais rápido.";
                // The power lasts 300 seconds with a 1200 second cooldown, and the 1.5 multiplier
                // is the 50% faster regeneration promised in the tooltip.
                _poder.m_ttl = 300f;
                _poder.m_cooldown = 1200f;
                _poder.m_healthRegenMultiplier = 1.50f;
            }
            // The icon is filled in separately because the trophy item may not be loadable on an
            // earlier call; a later call retries while the icon is still missing.
            if (_poder.m_icon == null)
            {
                var trofeu = db.GetItemPrefab("TrophyJotunWitch")?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
                if (trofeu != null) _poder.m_icon = trofeu;
            }
            if (!db.m_StatusEffects.Contains(_poder)) db.m_StatusEffects.Add(_poder);
        }

        /// <summary>
        /// Clones the source under Criaturas.Raiz and strips every behaviour except ZNetView,
        /// ZSyncTransform and LodFadeInOut, keeping the mesh and network identity while dropping
        /// the original gameplay logic.
        /// </summary>
        private static GameObject Enfeite(GameObject fonte, string nome)
        {
            GameObject go = Object.Instantiate(fonte, Criaturas.Criaturas.Raiz);
            go.name = nome;
            // Passing true also visits inactive children, so disabled scripts are removed as well.
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && !(mb is ZNetView) && !(mb is ZSyncTransform) && !(mb is LodFadeInOut))
                    Object.DestroyImmediate(mb);
            return go;
        }

        /// <summary>
        /// Adds a point light as a child placed altura units above the object's origin, so it moves
        /// with the object and is copied into each spawned instance.
        /// </summary>
        private static void Luz(GameObject go, Color cor, float alcance, float forca, float altura)
        {
            GameObject l = new("Helheim_LuzDeSangue");
            l.transform.SetParent(go.transform, false);
            l.transform.localPosition = Vector3.up * altura;
            Light luz = l.AddComponent<Light>();
            luz.type = LightType.Point;
            luz.color = cor;
            luz.range = alcance;
            luz.intensity = forca;
        }

        /// <summary>
        /// Each prefab is built at most once, because the static fields survive later scene loads;
        /// a prefab whose source is missing stays null and is skipped at registration.
        /// </summary>
        internal static void RegistraPrefabs(ZNetScene cena)
        {
            if (_trono == null)
            {
                // Falls back to a second altar prefab when the first is not found.
                GameObject fonte = cena.GetPrefab("offeraltar_FrozenKing_bossroom") ?? cena.GetPrefab("Ashlands_Altar");
                if (fonte != null)
                {
                    _trono = Enfeite(fonte, PrefabTrono);
                    Criaturas.Criaturas.Corrompe(_trono, Sangue, 0.8f, 0.55f, soOndeTemMapa: true, mapaCinza: false);
                    Luz(_trono, Sangue, 16f, 2f, 2.5f);
                    _trono.AddComponent<TronoDeHel>();
                }
            }
            if (_ossada == null)
            {
                GameObject fonte = cena.GetPrefab("giant_skull");
                if (fonte != null)
                {
                    _ossada = Enfeite(fonte, PrefabOssada);
                    Criaturas.Criaturas.Corrompe(_ossada, Sangue, 0f, 0.50f, soOndeTemMapa: false, mapaCinza: false);
                    Luz(_ossada, Sangue, 10f, 1.2f, 3f);
                }
            }
            // The stone is only built once the trophy prefab exists, since its item stand accepts
            // only that trophy.
            GameObject trofeu = Materiais.Prefab("Helheim_TrofeuHel");
            if (_pedra == null && trofeu != null)
            {
                GameObject fonte = cena.GetPrefab("BossStone_Eikthyr");
                if (fonte != null)
                {
                    _pedra = Object.Instantiate(fonte, Criaturas.Criaturas.Raiz);
                    _pedra.name = PrefabPedra;
                    var bs = _pedra.GetComponent<BossStone>();
                    // Blanks the stone's world key so placing the trophy does not set the original
                    // boss key, and replaces the completion message.
                    if (bs != null) { bs.m_setsWorldKey = ""; bs.m_completedMessage = "A Pedra de Hel desperta."; }
                    var stand = _pedra.GetComponentInChildren<ItemStand>(true);
                    if (stand != null)
                    {
                        stand.m_supportedItems = new List<ItemDrop> { trofeu.GetComponent<ItemDrop>() };
                        // The stand grants the power made by RegistraPoder, so that method must
                        // have run first or the stand gets null.
                        stand.m_guardianPower = _poder;
                        stand.m_name = "Pedra de Hel";
                    }
                    Criaturas.Criaturas.Corrompe(_pedra, Sangue, 0f, 0.55f, soOndeTemMapa: false, mapaCinza: false);
                }
            }
            // Registers both in the prefab list and in the name-hash table, so GetPrefab by name
            // and network spawning can find the clones; an existing list entry is not added twice.
            foreach (GameObject go in new[] { _trono, _ossada, _pedra })
            {
                if (go == null) continue;
                if (!cena.m_prefabs.Contains(go)) cena.m_prefabs.Add(go);
                cena.m_namedPrefabs[go.name.GetStableHashCode()] = go;
            }
        }

        // Tira a chave global de derrota e as criaturas que nascem da morte do chefe original,
        // destrói limites temporizados e acrescenta a fase/fúria da luta.
        internal static void PreparaChefe(GameObject go)
        {
            var c = go.GetComponent<Character>();
            if (c != null)
            {
                // Blanking the defeat key stops the original boss from setting its own global key,
                // leaving OnDeath here to set ChaveDerrotada.
                c.m_defeatSetGlobalKey = "";
                int removed = 0;
                if (c.m_deathEffects?.m_effectPrefabs != null)
                {
                    var kept = new List<EffectList.EffectData>();
                    foreach (EffectList.EffectData fx in c.m_deathEffects.m_effectPrefabs)
                    {
                        // A death effect whose prefab has a Character is a creature spawn and is
                        // dropped; null entries and plain visual effects are kept.
                        if (fx?.m_prefab != null && fx.m_prefab.GetComponent<Character>() != null)
                            removed++;
                        else
                            kept.Add(fx);
                    }
                    c.m_deathEffects.m_effectPrefabs = kept.ToArray();
                }
                if (removed > 0)
                    Plugin.Log.LogInfo($"[Hel] {go.name}: {removed} criatura(s) tirada(s) da morte.");
            }
            foreach (var limite in go.GetComponentsInChildren<CharacterTimedDestruction>(true))
                Object.DestroyImmediate(limite);
            foreach (var limite in go.GetComponentsInChildren<TimedDestruction>(true))
                Object.DestroyImmediate(limite);
            go.AddComponent<LutaDeHel>();
        }

        /// <summary>
        /// Finds the other half of the pair: it looks for the opposite prefab name and returns the
        /// first living one within AlcanceDoCasal (150 units), or null.
        /// </summary>
        internal static Character Parceiro(Character eu)
        {
            string prefab = Utils.GetPrefabName(eu.gameObject) == PrefabHel ? PrefabNidhogg : PrefabHel;
            foreach (Character outro in Character.GetAllCharacters())
            {
                if (outro == null || outro == eu || outro.IsDead()) continue;
                if (Utils.GetPrefabName(outro.gameObject) != prefab) continue;
                if (Vector3.Distance(outro.transform.position, eu.transform.position) < AlcanceDoCasal)
                    return outro;
            }
            return null;
        }
    }

    // Roda no dono da instância e guarda o estado no ZDO. Fase 2 a 66% e chamado dos mortos;
    // se o par cair com este vivo, a fúria é concedida uma única vez no ZDO.
    internal sealed class LutaDeHel : MonoBehaviour
    {
        private const string ChaveFase = "helheim_fase", ChaveFuria = "helheim_furia", ChaveViu = "helheim_viu_par";
        private Character _c;
        /// <summary>
        /// Time since the last check; the logic below runs about every half second instead of every
        /// frame.
        /// </summary>
        private float _t;

        private void Awake()
        {
            _c = GetComponent<Character>();
            // EscalaDoFenvelor is called once when the component is created.
            if (_c != null) ReiSemOlhos.EscalaDoFenvelor(_c);
        }

        /// <summary>
        /// Reads the shared ZDO flag, so every client sees the same fury state that the Damage
        /// prefix checks.
        /// </summary>
        internal bool EmFuria => _c != null && _c.m_nview != null && _c.m_nview.IsValid()
            && _c.m_nview.GetZDO().GetBool(ChaveFuria, false);

        private void Update()
        {
            _t += Time.deltaTime;
            if (_t < 0.5f) return;
            _t = 0f;
            // Only the owner writes the ZDO, so one client decides phase and fury; dead or invalid
            // bosses are skipped.
            if (_c == null || _c.m_nview == null || !_c.m_nview.IsValid() || !_c.m_nview.IsOwner() || _c.IsDead())
                return;

            ZDO zdo = _c.m_nview.GetZDO();
            // Fury needs the partner to have been seen nearby at least once, so a boss spawned
            // alone never enrages; after that, the partner missing from the 150 unit range while
            // the fury flag is still false triggers it.
            if (Hel.Parceiro(_c) != null) zdo.Set(ChaveViu, true);
            else if (zdo.GetBool(ChaveViu, false) && !zdo.GetBool(ChaveFuria, false))
            {
                zdo.Set(ChaveFuria, true);
                // Heals a quarter of max health; with 4000 max that is 1000 health.
                _c.Heal(_c.GetMaxHealth() * Hel.CuraDaFuria, true);
                string quem = Utils.GetPrefabName(gameObject) == Hel.PrefabHel ? "Hel" : "Níðhöggr";
                Player.MessageAllInRange(transform.position, 90f, MessageHud.MessageType.Center,
                    $"{quem} se enfurece com a queda do seu par!");
                Plugin.Log.LogInfo($"[Hel] furia: {quem}.");
            }

            // Only Hel has a second phase; Níðhöggr stops here after the fury check.
            if (Utils.GetPrefabName(gameObject) != Hel.PrefabHel) return;
            // Max(1, …) guards against dividing by zero; with 3000 max and 1980 health the ratio
            // is 0.66, which triggers phase 2.
            float vida = _c.GetHealth() / Mathf.Max(1f, _c.GetMaxHealth());
            // The phase stored in the ZDO stays at 2 once set, so the summoning happens once even
            // if she heals back above 66%.
            if (zdo.GetInt(ChaveFase, 1) < 2 && vida <= 0.66f)
            {
                zdo.Set(ChaveFase, 2);
                ChamadoDosMortos();
            }
        }

        internal void ChamadoDosMortos()
        {
            // Within 60 units of the throne the ring centres on the throne, otherwise on the boss
            // itself.
            bool noTrono = Vector3.Distance(transform.position, Anel.Trono()) < 60f;
            string[] mortos = { "Helheim_Condenado", "Helheim_Condenado", "Helheim_Alma", "Helheim_Condenado", "Helheim_Alma" };
            for (int i = 0; i < mortos.Length; i++)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(mortos[i]);
                if (prefab == null) continue;
                // Five spawns spaced 72° apart on a 16 unit ring; index 0 is straight along +z.
                float a = i * (360f / mortos.Length) * Mathf.Deg2Rad;
                Vector3 pos = (noTrono ? Anel.Trono() : transform.position)
                    + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 16f;
                // Snaps each spawn to the ground height plus half a unit so it does not start
                // buried or floating.
                pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.5f;
                GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
                // Summoned dead hunt players at once instead of idling.
                go.GetComponent<MonsterAI>()?.SetHuntPlayer(true);
                var fx = ZNetScene.instance.GetPrefab("fx_QueenPierceGround");
                if (fx != null) Object.Instantiate(fx, pos, Quaternion.identity);
            }
            Player.MessageAllInRange(transform.position, 90f, MessageHud.MessageType.Center, "Hel chama os mortos!");
            Plugin.Log.LogInfo("[Hel] chamado dos mortos.");
        }
    }

    internal sealed class TronoDeHel : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverName() => "Trono de Hel";
        public float GetHoverOffset() => 0f;
        public string GetHoverText()
        {
            // While any living member of the pair is within 160 units, the prompt shows that the
            // bosses are awake and hides the use key.
            if (CasalPerto()) return "Trono de Hel\n<color=#c22>Hel e Níðhöggr estão despertos</color>";
            return Localization.instance.Localize($"Trono de Hel\n[<color=yellow><b>$KEY_Use</b></color>] Oferecer {Hel.SelosParaChamar} Selos de Hel");
        }

        private bool CasalPerto()
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (!Hel.EhDoCasal(Utils.GetPrefabName(c.gameObject))) continue;
                if (Vector3.Distance(c.transform.position, transform.position) < 160f) return true;
            }
            return false;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses and non-players do nothing; the cases below return true so the press is
            // treated as handled even when nothing spawns.
            if (hold || !(user is Player player)) return false;
            if (CasalPerto())
            {
                player.Message(MessageHud.MessageType.Center, "Hel já está desperta.");
                return true;
            }
            Inventory inv = user.GetInventory();
            // Counts seals by their shared display name; if the seal prefab cannot be found, the
            // null name sends the player to the message below.
            string selo = Materiais.Prefab("Helheim_SeloDeHel")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            if (selo == null || inv.CountItems(selo) < Hel.SelosParaChamar)
            {
                player.Message(MessageHud.MessageType.Center,
                    $"O trono pede {Hel.SelosParaChamar} Selos de Hel. Os Condenados, as Almas e as Valquírias do Coração os guardam.");
                return true;
            }
            // Seals are removed before spawning, so a press that reaches this point always spends
            // exactly SelosParaChamar.
            inv.RemoveItem(selo, Hel.SelosParaChamar);
            // Turns the throne facing by 180° so both bosses spawn looking the opposite way.
            Quaternion frenteParaOCentro = Hel.GiroDoTrono() * Quaternion.Euler(0f, 180f, 0f);
            var casal = new[]
            {
                (Hel.PrefabHel, Hel.OndeNasceHel()),
                (Hel.PrefabNidhogg, Hel.OndeNasceNidhogg())
            };
            foreach ((string prefab, Vector3 pos) in casal)
            {
                GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), pos, frenteParaOCentro);
                go.GetComponent<MonsterAI>()?.SetHuntPlayer(true);
                var chegada = ZNetScene.instance.GetPrefab("fx_Queen_Death");
                if (chegada != null) Object.Instantiate(chegada, pos, Quaternion.identity);
            }
            Player.MessageAllInRange(transform.position, 120f, MessageHud.MessageType.Center,
                "Hel e Níðhöggr despertam no Coração de Helheim.");
            Plugin.Log.LogInfo("[Hel] o casal foi invocado no Trono.");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    // Fúria: +30% de dano gerado e +25% de vida de uma vez só.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Character_Damage_FuriaPatch
    {
        /// <summary>
        /// Runs before damage is applied, so the 1.3 multiplier scales every damage type of the
        /// hit: 100 becomes 130.
        /// </summary>
        private static void Prefix(HitData hit)
        {
            var atk = hit?.GetAttacker();
            var luta = atk != null ? atk.GetComponent<LutaDeHel>() : null;
            if (luta != null && luta.EmFuria)
                hit.m_damage.Modify(Hel.DanoDaFuria);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class Character_OnDeath_HelPatch
    {
        private static void Postfix(Character __instance)
        {
            // Only bosses carrying LutaDeHel count; other creatures dying are ignored.
            if (__instance == null || __instance.GetComponent<LutaDeHel>() == null) return;
            if (Hel.Parceiro(__instance) != null)
            {
                Plugin.Log.LogInfo("[Hel] um do casal caiu; o outro segue.");
                return;   // ainda há luta: não desbloqueia nada
            }
            // With no living partner within 150 units, this death ends the fight and sets the
            // shared defeat key once.
            Chaves.Liga(Hel.ChaveDerrotada);
            Player.MessageAllInRange(__instance.transform.position, 150f, MessageHud.MessageType.Center,
                "O Coração de Helheim silencia.");
            Plugin.Log.LogInfo("[Hel] o casal caiu: Helheim vencido.");
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class ZNetScene_Awake_HelPatch
    {
        /// <summary>
        /// Very low priority makes this postfix run after other ZNetScene.Awake postfixes, so
        /// prefabs they register, such as the trophy, exist first.
        /// </summary>
        [HarmonyPriority(Priority.VeryLow)]
        private static void Postfix(ZNetScene __instance) => Hel.RegistraPrefabs(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class ObjectDB_Awake_HelPatch
    {
        private static void Postfix(ObjectDB __instance) => Hel.RegistraPoder(__instance);
    }

    /// <summary>
    /// Also runs after CopyOtherDB, so the copied database gets the power too; RegistraPoder skips
    /// adding it twice.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDB_CopyOtherDB_HelPatch
    {
        private static void Postfix(ObjectDB __instance) => Hel.RegistraPoder(__instance);
    }
}
