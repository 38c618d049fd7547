/*
 * Defines four tiered mounts. At scene startup each one is cloned from a vanilla creature that has
 * a saddle, and it is paired with a reins item cloned from a vanilla saddle item, plus a recipe
 * that chains each tier's reins to the previous tier's. The ZNetScene.Awake patch registers the
 * creatures, and RegistraItens registers the reins and recipes in an ObjectDB. When the local
 * player equips reins, or holds them in the utility slot, Invoca spawns the matching mount beside
 * them and stores the owner ID and tier in its ZDO. Each spawned mount carries a MontariaViva,
 * which despawns it when the owner's conditions lapse. Patches block all damage to it and its
 * alternate saddle interaction.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using CysaNia.Criaturas;
using CysaNia.Itens;
using CysaNia.Mundo;
using UnityEngine;

namespace CysaNia.Expedicao
{
    // Uma montaria nova por tier, criada a partir das criaturas com sela do vanilla (Lox, Asksvin).
    // E chamada pelas rédeas equipadas e some quando o dono se afasta ou tira as rédeas.
    internal static class Montaria
    {
        /// <summary>
        /// ZDO key holding the summoning player's ID; MontariaViva.Dono reads it back with 0 as the
        /// default, and DoJogador matches on it.
        /// </summary>
        internal const string ZdoDono = "helheim_montaria_dono";
        /// <summary>
        /// ZDO key holding the mount's tier; MontariaViva.Tier reads it back with 9 as the default.
        /// </summary>
        internal const string ZdoTier = "helheim_montaria_tier";

        /// <summary>
        /// The tiers are consecutive (9 to 12). The recipe code relies on this: DoTier(d.Tier - 1)
        /// finds the previous reins, and tier 9 has no predecessor.
        /// </summary>
        internal static readonly DefMontaria[] Defs = new[]
        {
            new DefMontaria
            {
                Tier = 9, Prefab = "Helheim_MontariaErmos", Base = "Lox",
                Nome = "Mamute do Ermos", Item = "Helheim_RedeasErmos",
                NomeDoItem = "Rédeas do Mamute do Ermos", BaseDoItem = "SaddleLox",
                Descricao = "Um lox que morreu no Ermos e não percebeu. Lento de pensar, incansável de pernas: carrega a expedição pelos ossos."
            },
            new DefMontaria
            {
                Tier = 10, Prefab = "Helheim_MontariaNinhada", Base = "Asksvin",
                Nome = "Corredor da Ninhada", Item = "Helheim_RedeasNinhada",
                NomeDoItem = "Rédeas do Corredor da Ninhada", BaseDoItem = "SaddleAsksvin",
                Descricao = "Criado entre as árvores da Mata, com a quitina da ninhada nas costas. Corre entre os troncos como os Tecelões."
            },
            new DefMontaria
            {
                Tier = 11, Prefab = "Helheim_MontariaMinas", Base = "Asksvin",
                Nome = "Asksvin de Brasa Negra", Item = "Helheim_RedeasMinas",
                NomeDoItem = "Rédeas do Asksvin de Brasa Negra", BaseDoItem = "SaddleAsksvin",
                Descricao = "Um asksvin que dormiu nas galerias quentes das Minas. O metal derretido corre nas rachaduras da pele."
            },
            new DefMontaria
            {
                Tier = 12, Prefab = "Helheim_MontariaCoracao", Base = "Asksvin",
                Nome = "Corcel de Hel", Item = "Helheim_RedeasCoracao",
                NomeDoItem = "Rédeas do Corcel de Hel", BaseDoItem = "SaddleAsksvin",
                Descricao = "A montaria das servas de Hel. Não cansa, não sangra, não para."
            },
        };
        
        /// <summary>
        /// Linear scan that maps a reins prefab name to its definition. Any other name, or null,
        /// yields null, and callers use that to tell whether an equipped item is reins at all.
        /// </summary>
        internal static DefMontaria DoItem(string prefab)
        {
            if (prefab == null)
                return null;
            foreach (DefMontaria d in Defs)
                if (d.Item == prefab)
                    return d;
            return null;
        }

        /// <summary>
        /// Returns null for a tier that has no definition. For example, DoTier(8) while building
        /// the tier 9 recipe gives null, so no earlier reins are required.
        /// </summary>
        internal static DefMontaria DoTier(int tier)
        {
            foreach (DefMontaria d in Defs)
                if (d.Tier == tier)
                    return d;
            return null;
        }

        // O Ermos (tier 9) fica na velocidade base; cada passo do anel multiplica por
        // `MontariaPorTier`.
        internal static float Velocidade(int tier) =>
            Cfg.MontariaVelocidade.Value * Mathf.Pow(Cfg.MontariaPorTier.Value, tier - 9);

        // Estilos visuais exclusivos de cada montaria:
        // cores, veias, olhos, brilho, luz e enfeites por anel.
        private static void Estilos()
        {
            // Styles are keyed by the creature prefab name. CriaCriatura reads them back through
            // Visual.De and Visual.Aplica, so Estilos must run before any creature is built.
            Visual.PorCriatura["Helheim_MontariaErmos"] = new Estilo
            {
                Matiz = -0.06f, Saturacao = -0.7f, Valor = 0.22f, Clareia = 1.45f,
                Veias = Visual.Brasa, ForcaDasVeias = 9f, TamanhoDasVeias = 2.5f,
                Olhos = Visual.Brasa, ForcaDosOlhos = 4f
            };
            // Two identical SeekerEgg ornaments sit mirrored at x = ±0.28 on the Spine3 bone, with
            // the light on the same bone.
            Visual.PorCriatura["Helheim_MontariaNinhada"] = new Estilo
            {
                Saturacao = -0.25f, Valor = -0.05f, Clareia = 1.10f, Veias = Visual.Violeta,
                ForcaDasVeias = 12f, TamanhoDasVeias = 2.5f,
                Olhos = Visual.Violeta, ForcaDosOlhos = 4f,
                BrilhoDoCorpo = 0.04f,
                Luz = 0.8f, CorDaLuz = Visual.Violeta, OssoDaLuz = "Spine3",
                Enfeites = new[]
                {
                    new Enfeite { Prefab = "SeekerEgg", Osso = "Spine3", Pos = new Vector3(0.28f, 0.30f, 0f),
                        Tamanho = 0.50f, Cor = new Color(0.5f, 0.4f, 0.6f), Brilho = 0.8f,
                        CorDoBrilho = Visual.Violeta },
                    new Enfeite { Prefab = "SeekerEgg", Osso = "Spine3", Pos = new Vector3(-0.28f, 0.30f, 0f),
                        Tamanho = 0.50f, Cor = new Color(0.5f, 0.4f, 0.6f), Brilho = 0.8f,
                        CorDoBrilho = Visual.Violeta }
                }
            };
            Visual.PorCriatura["Helheim_MontariaMinas"] = new Estilo
            {
                Saturacao = -0.45f, Valor = 0.08f, Clareia = 1.20f, Veias = Visual.Fundido,
                ForcaDasVeias = 14f, TamanhoDasVeias = 2.5f,
                Olhos = Visual.Fundido, ForcaDosOlhos = 5f,
                Luz = 1.6f, CorDaLuz = Visual.Lampiao, OssoDaLuz = "Spine3",
                Enfeites = new[]
                {
                    new Enfeite { Prefab = "Lantern", Filho = "attach", Osso = "Spine3",
                        Pos = new Vector3(0.32f, 0.10f, 0f), Tamanho = 0.45f,
                        Cor = new Color(0.55f, 0.50f, 0.45f), Brilho = 1.2f, CorDoBrilho = Visual.Lampiao }
                }
            };
            Visual.PorCriatura["Helheim_MontariaCoracao"] = new Estilo
            {
                Saturacao = -0.6f, Valor = 0.10f, Clareia = 1.3f, Veias = Visual.Sangue,
                ForcaDasVeias = 16f, TamanhoDasVeias = 2.5f,
                Olhos = Visual.Sangue, ForcaDosOlhos = 6f, BrilhoDoCorpo = 0.035f,
                Luz = 1.0f, CorDaLuz = Visual.Sangue, OssoDaLuz = "Head",
                Enfeites = new[]
                {
                    new Enfeite { Prefab = "HelmetCrownofValheim", Filho = "attach", Osso = "Head",
                        Pos = new Vector3(0f, 0.18f, 0f), Tamanho = 0.55f,
                        Cor = new Color(0.45f, 0.30f, 0.30f), Brilho = 1.2f, CorDoBrilho = Visual.Sangue }
                }
            };
        }

        /// <summary>
        /// Built creature templates, cached by prefab name, so a later ZNetScene.Awake re-registers
        /// the same objects instead of cloning again. An entry that reads as null under Unity's
        /// destroyed-object check is rebuilt.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _criaturas = new Dictionary<string, GameObject>();
        /// <summary>
        /// Same cache for the reins item templates, reused across RegistraItens calls.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _itens = new Dictionary<string, GameObject>();

        // -------- criaturas --------
        internal static void RegistraCriaturas(ZNetScene cena)
        {
            if (cena == null)
                return;
            // Runs on every registration and overwrites the same keys, so a repeated scene just
            // rewrites identical styles.
            Estilos();
            var registradas = 0;
            foreach (DefMontaria d in Defs)
            {
                if (!_criaturas.TryGetValue(d.Prefab, out GameObject prefab) || prefab == null)
                {
                    GameObject fonte = cena.GetPrefab(d.Base);
                    // A base without a Sadle, even an inactive one in a child, cannot be ridden.
                    // That tier is logged and skipped, and the final count then reports fewer
                    // mounts.
                    if (fonte == null || fonte.GetComponentInChildren<Sadle>(true) == null)
                    {
                        Plugin.Log.LogWarning($"[Montaria] base '{d.Base}' sem sela; {d.Prefab} nao criada.");
                        continue;
                    }
                    prefab = CriaCriatura(cena, d, fonte);
                    _criaturas[d.Prefab] = prefab;
                }
                // The prefab list gets the template only once, but the hash lookup is refreshed
                // each time so that GetPrefab(d.Prefab) in Invoca resolves it.
                if (!cena.m_prefabs.Contains(prefab))
                    cena.m_prefabs.Add(prefab);
                cena.m_namedPrefabs[d.Prefab.GetStableHashCode()] = prefab;
                // Counts cached templates as well as freshly built ones.
                registradas++;
            }
            Plugin.Log.LogInfo($"[Montaria] {registradas} montaria(s) registrada(s).");
        }

        private static GameObject CriaCriatura(ZNetScene cena, DefMontaria d, GameObject fonte)
        {
            // The clone becomes the template that is registered; spawned mounts are later
            // instantiated from it, not from the vanilla base.
            GameObject criatura = UnityEngine.Object.Instantiate(fonte, Criaturas.Criaturas.Raiz);
            criatura.name = d.Prefab;

            var nv = criatura.GetComponent<ZNetView>();
            // Efemera: nao grava em disco entre sessoes
            if (nv != null)
                nv.m_persistent = false;

            var c = criatura.GetComponent<Character>();
            c.m_name = d.Nome;
            // Worked example: with a base speed of 10 and MontariaPorTier of 1.2, tier 11 targets
            // 10 × 1.2² = 14.4. If the base creature runs at 8, walk speed and base speed are both
            // multiplied by 14.4 / 8 = 1.8, so they keep their proportion to running.
            float corridaAlvo = Velocidade(d.Tier);
            // The floor of 0.1 keeps the ratio finite if the base has a zero run speed.
            float corridaBase = Mathf.Max(0.1f, c.m_runSpeed);
            c.m_speed *= corridaAlvo / corridaBase;
            c.m_walkSpeed *= corridaAlvo / corridaBase;
            c.m_runSpeed = corridaAlvo;
            // High health on top of the Damage prefix, which already skips every hit on a
            // MontariaViva.
            c.m_health = 10000f;

            // Removes breeding, growth and loot components, including those on children.
            // DestroyImmediate takes them off at once, so the template is already stripped when it
            // is registered.
            foreach (System.Type t in new[] { typeof(Procreation), typeof(Growup), typeof(CharacterDrop) })
                foreach (Component comp in criatura.GetComponentsInChildren(t, true))
                    Object.DestroyImmediate(comp);

            var tam = criatura.GetComponent<Tameable>();
            if (tam != null)
            {
                // Starts tamed but cannot be given commands, so the only control over it is riding
                // and the follow logic in MontariaViva.
                tam.m_startsTamed = true;
                tam.m_commandable = false;
                // No saddle item is tied to the mount, and none is dropped if it dies.
                tam.m_saddleItem = null;
                tam.m_dropSaddleOnDeath = false;
                // nao deixa a sela por ai e nunca fica com fome
                tam.m_fedDuration = 1e9f;
            }

            // sem comida, e nao busca inimigo: so responde ao dono
            var ai = criatura.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_consumeItems = new List<ItemDrop>();
                ai.m_viewRange = 0f;
                ai.m_hearRange = 0f;
                ai.m_enableHuntPlayer = false;
            }

            // stamina da sela de 1 a 1,75 vezes conforme o anel
            float escala = 1f + 0.25f * (d.Tier - 9);
            // The scale runs 1.0 at tier 9, 1.25, 1.5, then 1.75 at tier 12. For example, a saddle
            // with 100 max stamina becomes 175 on the tier 12 mount.
            foreach (var sela in criatura.GetComponentsInChildren<Sadle>(true))
            {
                sela.m_maxStamina *= escala;
                sela.m_staminaRegen *= escala;
                // Hungry regeneration is set equal to the scaled normal regeneration, so hunger
                // does not slow stamina recovery.
                sela.m_staminaRegenHungry = sela.m_staminaRegen;
                sela.m_hoverText = d.Nome;
            }

            // Added to the template so each spawned copy runs Awake and joins Todas. The Damage
            // and Sadle.Interact patches recognise mounts by this component.
            criatura.AddComponent<MontariaViva>();

            // Uses the vein colour from the style registered in Estilos, or white when no style
            // exists.
            Color veia = Visual.De(d.Prefab)?.Veias ?? Color.white;
            Criaturas.Criaturas.Corrompe(criatura, veia, 0.4f, 0.9f, true, false);
            // geometria exclusiva, depois das cores
            Visual.Aplica(criatura, d.Prefab, cena);
            return criatura;
        }

        // -------- itens e receitas --------
        internal static void RegistraItens(ObjectDB db, CraftingStation estacao)
        {
            // Does nothing while the ObjectDB has no items, since the base items cannot be found
            // yet; a later call with a filled database registers them.
            if (db == null || db.m_items == null || db.m_items.Count == 0)
                return;
            foreach (DefMontaria d in Defs)
            {
                if (!_itens.TryGetValue(d.Item, out GameObject prefab) || prefab == null)
                {
                    // Falls back to BeltStrength if the saddle item is missing; if both are
                    // missing, that tier gets neither an item nor a recipe.
                    GameObject baseItem = db.GetItemPrefab(d.BaseDoItem) ?? db.GetItemPrefab("BeltStrength");
                    if (baseItem == null)
                        continue;
                    prefab = Object.Instantiate(baseItem, Criaturas.Criaturas.Raiz);
                    prefab.name = d.Item;
                    var drop = prefab.GetComponent<ItemDrop>();
                    ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
                    s.m_name = d.NomeDoItem;
                    // The description embeds the computed speed with one optional decimal, for
                    // example "14.4 m/s", or "12 m/s" for a whole number.
                    s.m_description = d.Descricao + "\n\n<color=#b48cff>Montaria de Helheim:</color> " +
                        "equipada do lado de Helheim, chama o " + d.Nome + " já com você montado. " +
                        $"Corre a {Velocidade(d.Tier):0.#} m/s. Fora de Helheim, não responde.";
                    // The Utility type makes the reins equip into the utility slot, which is the
                    // slot Equipada reads.
                    s.m_itemType = ItemDrop.ItemData.ItemType.Utility;
                    s.m_maxStackSize = 1;
                    s.m_weight = 4f;
                    s.m_teleportable = true;
                    s.m_equipStatusEffect = null;
                    s.m_useDurability = false;
                    s.m_maxQuality = 1;
                    // as rédeas SAO a montaria: equipadas (slot utility) chamam a criatura do anel
                    s.m_questItem = false;
                    // The icons are tinted with the vein colour of the tier's equipment line. A
                    // new array is built, so the base item's icon array is not modified.
                    Color veiaItem = Equipamento.LinhaDo(d.Tier).Veias;
                    if (s.m_icons != null && s.m_icons.Length > 0)
                    {
                        var tinto = new Sprite[s.m_icons.Length];
                        for (int i = 0; i < tinto.Length; i++)
                            tinto[i] = Icone.Tinge(s.m_icons[i], veiaItem, 0.55f);
                        s.m_icons = tinto;
                    }
                    // The drop prefab points at the clone itself. Equipada and the EquipItem patch
                    // identify reins by m_dropPrefab.name, which equals d.Item.
                    drop.m_itemData.m_dropPrefab = prefab;
                    Criaturas.Criaturas.Corrompe(prefab, veiaItem, 0.6f, 0.8f, true, false);
                    _itens[d.Item] = prefab;
                }
                if (!db.m_items.Contains(prefab))
                    db.m_items.Add(prefab);
                // Refreshes the hash lookup on every call so GetItemPrefab(d.Item) resolves, even
                // when the template came from the cache.
                db.m_itemByHash[d.Item.GetStableHashCode()] = prefab;
                // When a scene already exists, the item is registered there too, so it also
                // resolves by hash as a networked prefab.
                if (ZNetScene.instance != null)
                {
                    if (!ZNetScene.instance.m_prefabs.Contains(prefab))
                        ZNetScene.instance.m_prefabs.Add(prefab);
                    ZNetScene.instance.m_namedPrefabs[d.Item.GetStableHashCode()] = prefab;
                }

                // Without a crafting station the items are still registered, but no recipe is
                // made.
                if (estacao == null)
                    continue;
                string nomeReceita = "Recipe_" + d.Item;
                // Removes any earlier recipe with the same name, so repeated calls replace the
                // recipe instead of duplicating it.
                db.m_recipes.RemoveAll(r => r != null && r.name == nomeReceita);
                var reqs = new List<Piece.Requirement>();
                // Silently skips unknown items or zero amounts, so a missing material just
                // disappears from the recipe's requirements.
                void Add(string item, int qtd)
                {
                    GameObject p = db.GetItemPrefab(item);
                    if (p != null && qtd > 0)
                        reqs.Add(new Piece.Requirement
                        {
                            m_resItem = p.GetComponent<ItemDrop>(), m_amount = qtd, m_recover = true
                        });
                }
                Add(Equipamento.LinhaDo(d.Tier).Material, 25);
                Add("Helheim_FerroSepulcral", 10);
                Add("Helheim_EssenciaSombria", 8);
                // a receita pede as rédeas do anel anterior; as do Ermos não pedem nenhuma
                DefMontaria anterior = DoTier(d.Tier - 1);
                // For example, tier 11 also asks for one Helheim_RedeasNinhada, so the reins must
                // be crafted in tier order.
                if (anterior != null) Add(anterior.Item, 1);

                var receita = ScriptableObject.CreateInstance<Recipe>();
                receita.name = nomeReceita;
                receita.m_item = prefab.GetComponent<ItemDrop>();
                receita.m_amount = 1;
                receita.m_enabled = true;
                receita.m_craftingStation = estacao;
                receita.m_repairStation = estacao;
                receita.m_minStationLevel = 1;
                receita.m_resources = reqs.ToArray();
                db.m_recipes.Add(receita);
            }
        }

        // -------- uso --------
        internal static DefMontaria Equipada(Player p)
        {
            // Returns a definition only when the utility slot holds an item whose drop prefab name
            // belongs to a reins definition.
            if (p == null || p.m_utilityItem == null || p.m_utilityItem.m_dropPrefab == null)
                return null;
            return DoItem(p.m_utilityItem.m_dropPrefab.name);
        }

        /// <summary>
        /// Scans the live mounts on this client and returns the first whose ZDO owner equals the
        /// player's ID.
        /// </summary>
        internal static MontariaViva DoJogador(Player p)
        {
            if (p == null)
                return null;
            long id = p.GetPlayerID();
            foreach (MontariaViva m in MontariaViva.Todas)
                if (m != null && m.Dono == id)
                    return m;
            return null;
        }

        /// <summary>
        /// Summoning needs a live player who is not teleporting, an active expedition, the mount
        /// option enabled, and a position inside Helheim.
        /// </summary>
        internal static bool PodeAqui(Player p)
        {
            return p != null && !p.IsDead() && !p.IsTeleporting() && Estado.Ativo
                   && Cfg.MontariaAtiva.Value
                   && Abertura.Protecao.NoHelheim(p.transform.position);
        }

        internal static MontariaViva Invoca(Player p, DefMontaria d, bool montar)
        {
            // Returns null when the template was not registered, for example when its base
            // creature had no saddle.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(d.Prefab) : null;
            if (prefab == null)
                return null;
            Transform t = p.transform;
            // do lado do dono, nao em cima dele
            Vector3 pos = t.position + t.right * 2.2f + t.forward * 0.5f;
            // no chao, mas nunca mais de 2 m abaixo do dono
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float ground))
                pos.y = Mathf.Max(ground, t.position.y - 2f) + 0.3f;

            GameObject criatura = Object.Instantiate(prefab, pos, Quaternion.LookRotation(t.forward));
            var nv = criatura.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid())
                return null;
            // Owner and tier go into the ZDO, where MontariaViva reads them on every client.
            nv.GetZDO().Set(ZdoDono, p.GetPlayerID());
            nv.GetZDO().Set(ZdoTier, d.Tier);
            // Sets the saddle flag in the ZDO and tells all clients through SetSaddle, so the
            // mount shows its saddle and can be ridden.
            nv.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
            nv.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);

            var mv = criatura.GetComponent<MontariaViva>();
            Plugin.Log.LogInfo($"[Montaria] {p.GetPlayerName()} chamou o {d.Nome} (tier {d.Tier})" +
                               $"{(montar ? ", montando" : "")}.");
            // montar is true only from the equip patch; the periodic summon in Player.Update
            // brings the mount without seating the player.
            if (montar && mv != null)
                mv.StartCoroutine(mv.MontaEm(p));
            return mv;
        }

        /// <summary>
        /// Seats the player through the saddle's own Interact with alt false, the same path as a
        /// normal use; the Sadle patch blocks only the alternate interaction.
        /// </summary>
        internal static bool Monta(Player p, MontariaViva m)
        {
            var sela = m != null ? m.GetComponentInChildren<Sadle>() : null;
            if (p == null || sela == null)
                return false;
            sela.Interact(p, false, false);
            return true;
        }

        internal static bool Montado(Player p) => p != null && p.IsRiding();
    }

    // a montaria chamada por um jogador; dono e tier ficam no ZDO
    internal sealed class MontariaViva : MonoBehaviour
    {
        /// <summary>
        /// Registry of the live MontariaViva instances on this client, kept by Awake and OnDestroy;
        /// DoJogador scans it.
        /// </summary>
        internal static readonly List<MontariaViva> Todas = new List<MontariaViva>();

        private ZNetView _nv;
        private MonsterAI _ai;
        /// <summary>
        /// Time before which Update skips its checks, so the checks run at most twice a second.
        /// </summary>
        private float _proxima;

        /// <summary>
        /// Returns 0 while the network view is missing or invalid.
        /// </summary>
        internal long Dono => _nv != null && _nv.IsValid()
            ? _nv.GetZDO().GetLong(Montaria.ZdoDono, 0L) : 0L;

        internal int Tier => _nv != null && _nv.IsValid()
            ? _nv.GetZDO().GetInt(Montaria.ZdoTier, 9) : 9;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
            Todas.Add(this);
        }

        private void OnDestroy() => Todas.Remove(this);

        /// <summary>
        /// Waits 0.4 s for the new mount to settle, then makes up to 10 attempts 0.3 s apart,
        /// stopping once the player rides. It gives up after about 3.4 s.
        /// </summary>
        internal IEnumerator MontaEm(Player p)
        {
            yield return new WaitForSeconds(0.4f);
            for (int i = 0; i < 10 && p != null && !p.IsRiding(); i++)
            {
                Montaria.Monta(p, this);
                yield return new WaitForSeconds(0.3f);
            }
        }

        private void Update()
        {
            if (Time.time < _proxima || _nv == null || !_nv.IsValid())
                return;
            _proxima = Time.time + 0.5f;
            Player local = Player.m_localPlayer;
            // Only the client of the owning player acts; copies seen by other players do nothing
            // here.
            if (local == null || Dono != local.GetPlayerID())
                return;
            DefMontaria d = Montaria.Equipada(local);
            // The mount goes away if the reins are unequipped or swapped for another tier, if
            // summoning is no longer allowed, if the mount leaves Helheim, or if it is at least
            // MontariaDistancia from its owner.
            if (d == null || d.Tier != Tier || !Montaria.PodeAqui(local)
                || !Abertura.Protecao.NoHelheim(transform.position)
                || Vector3.Distance(local.transform.position, transform.position) >= Cfg.MontariaDistancia.Value)
            {
                Some(local);
                return;
            }
            // Claims ownership so this client simulates the mount's AI.
            if (!_nv.IsOwner())
                _nv.ClaimOwnership();
            // Follows the owner only while the owner is not riding it.
            if (_ai != null && !local.IsRiding() &&
                _ai.GetFollowTarget() != local.gameObject)
                _ai.SetFollowTarget(local.gameObject);
        }

        internal void Some(Player dono)
        {
            // If the owner is riding this mount, the ride is stopped first, so the player is not
            // left controlling a destroyed character.
            if (dono != null && dono.IsRiding())
            {
                if (dono.GetDoodadController()?.GetControlledComponent() == GetComponent<Character>())
                    dono.StopDoodadControl();
            }
            if (_nv != null && _nv.IsValid())
            {
                // Ownership is claimed before the networked destroy, so this client carries it
                // out.
                if (!_nv.IsOwner())
                    _nv.ClaimOwnership();
                ZNetScene.instance.Destroy(gameObject);
            }
        }
    }

    // --- patches ---
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class Humanoid_EquipItem_MontariaPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            var p = __instance as Player;
            // Reacts only to a successful equip by the local player of an item that has a drop
            // prefab.
            if (!__result || p == null || p != Player.m_localPlayer
                || item?.m_dropPrefab == null)
                return;
            DefMontaria d = Montaria.DoItem(item.m_dropPrefab.name);
            if (d == null)
                return;
            // fora de Helheim so avisa
            if (!Montaria.PodeAqui(p))
            {
                p.Message(MessageHud.MessageType.Center, "O " + d.Nome + " só responde do lado de Helheim.");
                return;
            }
            // as rédeas têm tier: uma montaria de outro tier sai e troca pela nova
            MontariaViva atual = Montaria.DoJogador(p);
            // A mount of another tier is despawned and replaced; a mount of the same tier is
            // reused, and the player is seated on it again.
            if (atual != null && atual.Tier != d.Tier)
            {
                atual.Some(p);
                atual = null;
            }
            if (atual == null)
                Montaria.Invoca(p, d, true);
            else
                atual.StartCoroutine(atual.MontaEm(p));
        }
    }

    // chama a montaria do anel quando o jogador esta de rédeas mas nao ha montaria sua ali
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_MontariaPatch
    {
        /// <summary>
        /// Shared throttle; only the local player reaches it, so the check runs once a second.
        /// </summary>
        private static float _proxima;

        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Time.time < _proxima)
                return;
            _proxima = Time.time + 1f;
            DefMontaria d = Montaria.Equipada(__instance);
            if (d == null || !Montaria.PodeAqui(__instance))
                return;
            // Summons without mounting; if the mount later despawns, it comes back on a later tick
            // while the conditions still hold.
            if (Montaria.DoJogador(__instance) == null)
                Montaria.Invoca(__instance, d, false);
        }
    }

    // a montaria nunca morre: nao toma dano algum
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class Character_Damage_MontariaPatch
    {
        /// <summary>
        /// Skips Character.Damage entirely for any character that carries a MontariaViva, so no hit
        /// on a mount takes effect.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            if (__instance.GetComponent<MontariaViva>() != null)
                return false;
            return true;
        }
    }

    // a sela da montaria de Helheim ignora a interacao alternativa
    [HarmonyPatch(typeof(Sadle), "Interact")]
    internal static class Sadle_Interact_MontariaPatch
    {
        /// <summary>
        /// Blocks only the alternate interaction, and only on the saddle of one of these mounts;
        /// normal riding still goes through.
        /// </summary>
        private static bool Prefix(Sadle __instance, bool alt)
        {
            if (__instance.GetComponentInParent<MontariaViva>() != null && alt)
                return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_MontariaPatch
    {
        /// <summary>
        /// Low priority makes this postfix run after higher-priority postfixes on ZNetScene.Awake.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ZNetScene __instance) => Montaria.RegistraCriaturas(__instance);
    }
}
