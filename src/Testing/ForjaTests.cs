/*
 * Runs four coroutine checks on the Helheim forge content: the stats, icons, recipes and models of
 * the equipment lines; the forge and smelter in the camp, with ore turning into ingots; the black
 * flame that a Sepulcral hit leaves on its target; and the four-piece set bonuses. Registrar
 * passes each coroutine, with a description, to T.Registrar under the group G. The coroutines
 * share no fields; they act on the local player read through Eu. Acampamento and Dreno teleport
 * the player, and Linha and Conjuntos empty the player's inventory. Dreno and Conjuntos first
 * check that a local player exists.
 */
using System.Collections;
using BepInEx.Configuration;
using UnityEngine;
using CysaNia.Abertura;
using CysaNia.Corrupcao;
using CysaNia.Itens;
using CysaNia.Mundo;
using CysaNia.Viagem;
using ValheimMMO.Config;

namespace CysaNia.Testing
{
    // A Forja de Helheim.
    internal static class ForjaTests
    {
        /// <summary>
        /// Group key passed as the first argument of every registration in Registrar, so all four
        /// coroutines go in under the same string.
        /// </summary>
        private const string G = "helheim";

        /// <summary>
        /// Read again on every access, not cached, so each null check sees the local player as it
        /// is at that moment.
        /// </summary>
        private static Player Eu => Player.m_localPlayer;

        /// <summary>
        /// Only hands the iterator methods over as delegates. None of them starts running here.
        /// </summary>
        internal static void Registrar()
        {
            T.Registrar(G, "forja: linha Sepulcral com receitas e numeros", Linha);
            T.Registrar(G, "forja: forja e fornalha no acampamento; minerio vira ferro", Acampamento);
            T.Registrar(G, "forja: chama negra queima o alvo e soma corrupcao", Dreno);
            T.Registrar(G, "forja: conjuntos pesado, agil e mago (bonus de 4 pecas)", Conjuntos);
        }

        // =========================================================== a linha
        private static IEnumerator Linha()
        {
            ObjectDB db = ObjectDB.instance;
            // The station's m_name must be exactly this string. Acampamento finds the placed
            // station by comparing the same string, so renaming the station affects both checks.
            T.Ok(Forja.Estacao != null && Forja.Estacao.m_name == "Forja de Helheim", "estacao Forja de Helheim");
            T.Ok(ZNetScene.instance.GetPrefab("Helheim_Fornalha") != null, "Fornalha de Helheim");
            T.Ok(ZNetScene.instance.GetPrefab("Helheim_VeioSepulcral") != null, "Veio Sepulcral");
            T.Igual(Equipamento.Defs.Length, Equipamento.Receitas, "uma receita por peca");

            foreach (DefEquip d in Equipamento.Defs)
            {
                // The null-conditional chain gives null for a missing prefab or a missing ItemDrop
                // instead of throwing. The pair is then reported under the prefab name, and
                // continue moves on to the next definition.
                ItemDrop.ItemData peca = db.GetItemPrefab(d.Prefab)?.GetComponent<ItemDrop>()?.m_itemData;
                ItemDrop.ItemData baseIt = db.GetItemPrefab(d.Base)?.GetComponent<ItemDrop>()?.m_itemData;
                if (peca == null || baseIt == null)
                {
                    T.Ok(false, d.Prefab);
                    continue;
                }

                Recipe r = db.GetRecipe(peca);
                T.Ok(r != null && r.m_craftingStation == Forja.Estacao, $"{d.Nome}: receita na Forja de Helheim");

                // A weapon needs more than 1.3 times the base total damage, so a base of 100 needs
                // above 130. Any other piece passes if either its armor or its block power reaches
                // 1.25 times the base, so a shield can pass on block power alone.
                if (d.EhArma)
                    T.Ok(peca.GetDamage().GetTotalDamage() > baseIt.GetDamage().GetTotalDamage() * 1.3f,
                        $"{d.Nome}: dano {peca.GetDamage().GetTotalDamage():0} acima de "
                        + $"{baseIt.GetDamage().GetTotalDamage():0}");
                else
                    T.Ok(peca.m_shared.m_armor >= baseIt.m_shared.m_armor * 1.25f
                         || peca.m_shared.m_blockPower >= baseIt.m_shared.m_blockPower * 1.25f,
                        $"{d.Nome}: protecao acima da base");
                // Compares the first icon of each item by reference. Both items are assumed to
                // have at least one icon.
                T.Ok(peca.m_shared.m_icons[0] != baseIt.m_shared.m_icons[0], $"{d.Nome}: icone proprio");
            }

            // Tier resolvido no jogo: cada linha acompanha os minérios do Helheim,
            // e cada anel entrega uma camada a mais — dano e receita.
            foreach (string chave in new[] { "Espada", "Peitoral", "Arco", "Tunica" })
                for (int tier = 10; tier <= 12; tier++)
                {
                    // For tiers 10 to 12, each piece is compared with the same key one tier below,
                    // so tier 10 is measured against tier 9.
                    ItemDrop.ItemData antes = db.GetItemPrefab(Equipamento.PrefabDe(chave, tier - 1))?.GetComponent<ItemDrop>()?.m_itemData;
                    ItemDrop.ItemData depois = db.GetItemPrefab(Equipamento.PrefabDe(chave, tier))?.GetComponent<ItemDrop>()?.m_itemData;
                    if (antes == null || depois == null)
                    {
                        T.Ok(false, $"{chave} tier {tier}");
                        continue;
                    }
                    // Damage and armor are summed, so one formula covers weapons and armor. The
                    // new tier must beat the old by more than 8%: a previous power of 200 needs
                    // above 216.
                    float poderAntes = antes.GetDamage().GetTotalDamage() + antes.m_shared.m_armor;
                    float poderDepois = depois.GetDamage().GetTotalDamage() + depois.m_shared.m_armor;
                    T.Ok(poderDepois > poderAntes * 1.08f, $"{depois.m_shared.m_name}: {poderDepois:0} acima de {antes.m_shared.m_name} ({poderAntes:0})");

                    Recipe receita = db.GetRecipe(depois);
                    // The tier's line names one material. The recipe passes only if one of its
                    // resources has a prefab named exactly that.
                    string material = Equipamento.LinhaDo(tier).Material;
                    T.Ok(receita != null && System.Array.Exists(receita.m_resources,
                            r => r.m_resItem != null && r.m_resItem.name == material),
                        $"{depois.m_shared.m_name}: receita com {material}");
                }

            // As peças com modelo próprio do bioma. O ataque é o do molde
            // vanilla, senão a arma troca de gesto ao trocar de tier.
            foreach (Linha linha in Equipamento.Linhas)
            {
                // Tier 9 is skipped because it is the template. Every other line's expected value
                // is scaled from the tier 9 piece with the same key.
                if (linha.Tier == 9)
                    continue;
                int comModelo = 0;
                var semModelo = new System.Collections.Generic.List<string>();
                foreach (DefEquip d in Equipamento.Defs)
                {
                    if (d.Tier != linha.Tier)
                        continue;
                    if (d.Modelo == null)
                    {
                        semModelo.Add(d.Nome);
                        continue;
                    }
                    comModelo++;
                    // These lookups do not guard against null. They rely on every definition with
                    // a model resolving, which the first loop already reports on.
                    ItemDrop.ItemData peca = db.GetItemPrefab(d.Prefab).GetComponent<ItemDrop>().m_itemData;
                    ItemDrop.ItemData matriz = db.GetItemPrefab(Equipamento.PrefabDe(d.Chave, 9)).GetComponent<ItemDrop>().m_itemData;
                    // Expected value is the tier 9 value times the tier's scale. The tolerance is
                    // 1% plus 0.5: a template of 100 at scale 1.2 expects 120 and accepts 118.3 to
                    // 121.7.
                    float escala = Equipamento.DoTier(linha.Tier);
                    float esperado = d.EhArma ? matriz.GetDamage().GetTotalDamage() * escala
                                              : matriz.m_shared.m_armor * escala;
                    float real = d.EhArma ? peca.GetDamage().GetTotalDamage() : peca.m_shared.m_armor;
                    T.Ok(Mathf.Abs(real - esperado) <= esperado * 0.01f + 0.5f,
                        $"{d.Nome} (modelo {d.Modelo}): {real:0} = Sepulcral x{escala:0.00} ({esperado:0})");
                    // With null-conditional access, two items that both have no attack compare as
                    // null equal to null and pass.
                    T.Ok(peca.m_shared.m_attack?.m_attackAnimation == matriz.m_shared.m_attack?.m_attackAnimation,
                        $"{d.Nome}: mesmo ataque da base");
                }
                // Lists which pieces of the line still use the template's model, for reading in
                // the output. The pass condition below depends only on the count.
                T.Nota($"linha {linha.Tier}: {comModelo} peca(s) com modelo do bioma"
                       + (semModelo.Count > 0 ? "; com o modelo do molde: " + string.Join(", ", semModelo) : ""));
                // At least 16 definitions per line must have a model. The /25 in the message is
                // fixed text, not a computed count.
                T.Ok(comModelo >= 16, $"linha {linha.Tier}: a maior parte com modelo proprio ({comModelo}/25)");
            }

            // As Adagas Cruzadas: o mod reconhece as sombrias como as dele, a
            // golpe-duplo entrega dois hits e a habilidade é a das facas — sem
            // isso o recomendado é uma adaga que arranha.
            if (Adagas.ModPresente)
            {
                T.Igual(Adagas.Ganchos, 2, "ganchos na lista das Adagas Cruzadas");
                foreach (Linha linha in Equipamento.Linhas)
                {
                    // Unlike the tier loops above, this covers every line, tier 9 included.
                    GameObject prefab = db.GetItemPrefab(Equipamento.PrefabDe("Adagas", linha.Tier));
                    ItemDrop.ItemData item = prefab?.GetComponent<ItemDrop>()?.m_itemData;
                    if (item == null)
                    {
                        T.Ok(false, $"adagas do tier {linha.Tier}");
                        continue;
                    }
                    T.Ok(Adagas.ModReconhece(item), $"{item.m_shared.m_name}: o mod reconhece como adaga cruzada");
                    T.Ok(item.m_shared.m_skillType == Skills.SkillType.Knives
                         && item.m_shared.m_animationState == ItemDrop.ItemData.AnimationState.Knives,
                        $"{item.m_shared.m_name}: habilidade de facas, golpe das duas maos");
                    // The second blade is found by the child path attach/offhand on the prefab
                    // itself.
                    T.Ok(prefab.transform.Find("attach/offhand") != null,
                        $"{item.m_shared.m_name}: segunda lamina");
                }

                // Counts every descendant named "Burny vfx", inactive ones too because of the true
                // argument. Two or more counts as flame on both blades. A missing prefab leaves
                // the count at 0, so the check fails.
                GameObject adagasSepulcrais = db.GetItemPrefab(Equipamento.PrefabDe("Adagas", 9));
                int chamas = 0;
                if (adagasSepulcrais != null)
                    foreach (Transform filho in adagasSepulcrais.GetComponentsInChildren<Transform>(true))
                        if (filho.name == "Burny vfx")
                            chamas++;
                T.Ok(chamas >= 2, $"Adagas Sepulcrais: chamas do Fogogelo nas duas laminas ({chamas})");
            }
            else
                T.Nota("mod AdagasCruzadas ausente: sem adagas no Helheim.");

            // What follows only sets up a screenshot. Without a player the coroutine ends here,
            // with every check above already made.
            if (Eu == null)
                yield break;
            // Empties the player's inventory, then adds sword, shield, helmet and chestplate from
            // every line plus 10 of each of the six materials.
            Eu.GetInventory().RemoveAll();
            foreach (Linha linha in Equipamento.Linhas)
                foreach (string chave in new[] { "Espada", "Escudo", "Elmo", "Peitoral" })
                    Eu.GetInventory().AddItem(Equipamento.PrefabDe(chave, linha.Tier), 1);
            foreach (string mat in new[] { "Helheim_FerroSepulcral", "Helheim_OssoCorrompido",
                                           "Helheim_QuitinaNegra", "Helheim_OssoCalcinado",
                                           "Helheim_SangueNegro", "Helheim_EssenciaSombria" })
                Eu.GetInventory().AddItem(mat, 10);
            // Opens the inventory panel with no container. It stays open through the wait and the
            // capture and is hidden afterwards.
            InventoryGui.instance.Show(null, 1);
            yield return T.Espera(1.5f);
            yield return TelaTests.Print("forja-1-mochila");
            InventoryGui.instance.Hide();
        }

        // ================================================ forja e fornalha
        private static IEnumerator Acampamento()
        {
            if (Eu == null)
            {
                T.Ok(false, "personagem");
                yield break;
            }
            // Opens the Templo when Chaves reports it closed, and only then travels to the tier 9
            // point.
            if (!Chaves.EstaAberto)
                Templo.Abre();
            Rota.Leva(Eu, Rota.PontoDoTier(9));
            // Waits up to 90 s for the teleport to end, then lets 3 s pass. It then waits up to 15
            // s for a forge and a smelter within 12 m of their expected positions.
            yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "teleporte");
            yield return T.Espera(3f);
            yield return T.EsperaAte(() =>
                    Objetos.Acha(Objetos.Forja(), TipoObjeto.Forja, 12f) != null
                    && Objetos.Acha(Objetos.Fornalha(), TipoObjeto.Fornalha, 12f) != null,
                15f, "forja e fornalha criadas no acampamento");

            // These locals are assigned inside the lambda and keep their values after the wait. If
            // several objects match, the last one enumerated in the final scan is kept.
            CraftingStation forja = null;
            Smelter fornalha = null;
            yield return T.EsperaAte(() =>
            {
                // The station is matched by display name and the smelter by prefab name.
                foreach (CraftingStation c in Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
                    if (c.m_name == "Forja de Helheim") forja = c;
                foreach (Smelter f in Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None))
                    if (Utils.GetPrefabName(f.gameObject) == "Helheim_Fornalha") fornalha = f;
                return forja != null && fornalha != null;
            }, 20f, "forja e fornalha carregadas");

            // O raw data já traz a estação usável ao ar livre — sem a torre.
            if (forja != null)
                T.Ok(forja.CheckUsable(Eu, false), "Forja de Helheim usavel ao ar livre");

            if (fornalha != null)
            {
                // Cutting the time per product to 2 s lets the single ore finish well inside the
                // 30 s wait below. Four fuel RPCs go out before the ore RPC.
                fornalha.m_secPerProduct = 2f;
                ZNetView nv = fornalha.GetComponent<ZNetView>();
                for (int i = 0; i < 4; i++)
                    nv.InvokeRPC("RPC_AddFuel");
                nv.InvokeRPC("RPC_AddOre", new object[] { "Helheim_MinerioSepulcral", false });
                // The baseline count turns success into an increase rather than mere presence.
                // Ingots already in the bag do not pass the check.
                int naMochila = Eu.GetInventory().CountItems("Ferro Sepulcral");
                yield return T.EsperaAte(() =>
                {
                    // Passes either when the inventory count rises or when an ingot has been
                    // dropped within 8 m of the smelter.
                    if (Eu.GetInventory().CountItems("Ferro Sepulcral") > naMochila)
                        return true;
                    foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                        if (Utils.GetPrefabName(drop.gameObject) == "Helheim_FerroSepulcral"
                            && Vector3.Distance(drop.transform.position, fornalha.transform.position) < 8f)
                            return true;
                    return false;
                }, 30f, "Ferro Sepulcral sai da fornalha");
                // Runs whether the wait passed or not. It logs the queue, fuel, activity,
                // ownership, roof and smoke state, plus the distance of every ingot on the ground,
                // as data for finding why smelting stalled.
                var noChao = new System.Collections.Generic.List<string>();
                foreach (ItemDrop d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (Utils.GetPrefabName(d.gameObject) == "Helheim_FerroSepulcral")
                        noChao.Add(Vector3.Distance(d.transform.position, fornalha.transform.position).ToString("0.0") + " m");
                T.Nota($"fornalha: fila {fornalha.GetQueueSize()}, combustivel {fornalha.GetFuel():0.0}, "
                       + $"ativa {fornalha.IsActive()}, dono {nv.IsOwner()}, "
                       + $"telhado {fornalha.m_haveRoof}/{fornalha.m_requiresRoof}, "
                       + $"fumaca bloqueada {fornalha.m_blockedSmoke}, "
                       + $"ferro no chao: {string.Join(", ", noChao)}; "
                       + $"inventario tem {Eu.GetInventory().CountItems("Ferro Sepulcral")}");
            }

            // Fixes the time of day at 0.5 for the screenshots. The debug flag is switched off
            // again at the end of the method.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            Vector3 alvo = Objetos.Forja();
            // The horizontal direction from the camp centre to the forge. Stepping 7 m past the
            // forge along it, then looking back, frames the forge with the camp behind it.
            Vector3 dir = alvo - Anel.Acampamento();
            dir.y = 0;
            Vector3 ponto = alvo + dir.normalized * 7f;
            ponto.y = ZoneSystem.instance.GetGroundHeight(ponto) + 0.2f;
            // Body position, velocity and transform are all set, so physics carries no leftover
            // motion. The extra 0.2 m above ground height keeps the player out of the terrain.
            Eu.m_body.position = ponto;
            Eu.m_body.velocity = Vector3.zero;
            Eu.transform.position = ponto;
            Eu.SetLookDir((alvo - ponto).normalized, 0f);
            yield return T.Espera(3f);
            yield return TelaTests.Print("forja-2-acampamento");

            // Na bancada: as receitas na lista.
            if (forja != null)
            {
                // At 1.3 m the player is close enough to interact. The inventory panel being
                // visible half a second later is taken as the forge screen having opened.
                Vector3 perto = alvo + dir.normalized * 1.3f;
                perto.y = ZoneSystem.instance.GetGroundHeight(perto) + 0.2f;
                Eu.m_body.position = perto;
                Eu.m_body.velocity = Vector3.zero;
                Eu.transform.position = perto;
                Eu.SetLookDir((alvo - perto).normalized, 0f);
                yield return T.Espera(1f);
                forja.Interact(Eu, false, false);
                yield return T.Espera(0.5f);
                T.Ok(InventoryGui.IsVisible(), "tela da Forja de Helheim abre");
                yield return T.Espera(1.5f);
                yield return TelaTests.Print("forja-3-receitas");
                InventoryGui.instance.Hide();
            }
            EnvMan.instance.m_debugTimeOfDay = false;
        }

        // ============================================== Chama Negra (Dreno)
        private static IEnumerator Dreno()
        {
            if (Eu == null)
            {
                T.Ok(false, "personagem");
                yield break;
            }
            // Midpoint between the start and end of the tier 9 ring: a ring from 1000 to 1400
            // gives 1200. The player lands 2 m above that point.
            float meio = (Anel.InicioDoTier(9) + Anel.FimDoTier(9)) * 0.5f;
            Rota.Leva(Eu, Anel.PontoNoMeio(meio) + Vector3.up * 2f);
            yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "teleporte");
            yield return T.Espera(2f);
            Raid.Recolhe(Eu.transform.position, 120f);

            Eu.GetInventory().AddItem("Helheim_EspadaSepulcral", 1);
            // Finds the sword by drop prefab name. If the player already carried one, the first
            // match in the list is equipped.
            ItemDrop.ItemData espada = Eu.GetInventory().GetAllItems().Find(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == "Helheim_EspadaSepulcral");
            Eu.EquipItem(espada, true);
            yield return T.Espera(1f);

            // Spawned 1.8 m ahead of the player with its BaseAI disabled, so the target stays in
            // reach of the swing.
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Helheim_Guardiao"),
                                               Eu.transform.position + Eu.transform.forward * 1.8f, Quaternion.identity);
            go.GetComponent<BaseAI>().enabled = false;
            Character alvo = go.GetComponent<Character>();
            yield return T.Espera(1f);

            // Removes only timed status effects (ttl above 0), so leftover timed effects do not
            // change health during the measurement.
            foreach (StatusEffect se in Eu.GetSEMan().GetStatusEffects().ToArray())
                if (se != null && se.m_ttl > 0)
                    Eu.GetSEMan().RemoveStatusEffect(se.NameHash(), true);
            // Half health leaves room to notice any healing. Corruption is set to a known start of
            // 10, and the food regen timer is reset.
            Eu.SetHealth(Eu.GetMaxHealth() * 0.5f);
            Corrupcao.Corrupcao.Define(Eu, 10);
            Eu.m_foodRegenTimer = 0;
            // Sobe o limiar de saciedade da regeneração de vida para ela não
            // curar durante o teste.
            ConfigEntry<float> minSaciedade = ModConfig.HealthRegenMinSatiety;
            float minAntes = minSaciedade.Value;
            // The previous value is saved and put back right after the life-steal check, before
            // the burn is measured.
            minSaciedade.Value = 101f;

            float vida0 = Eu.GetHealth();
            float cor0 = Corrupcao.Corrupcao.Valor(Eu);
            float alvo0 = alvo.GetHealth();
            Eu.SetLookDir((alvo.transform.position - Eu.transform.position).normalized, 0f);
            // Stamina is topped up before the attack, so lack of stamina does not leave it without
            // a hit.
            Eu.AddStamina(999f);
            Eu.StartAttack(null, false);
            // Waits up to 2 s for the target's health to drop, then one more frame before reading
            // the hit damage. antesDaQueima is the baseline that the burn is measured from.
            yield return T.EsperaAte(() => alvo.GetHealth() < alvo0, 2f, "golpe entrar");
            yield return null;
            float tirou = alvo0 - alvo.GetHealth();
            float antesDaQueima = alvo.GetHealth();
            yield return T.Espera(0.4f);
            T.Nota($"golpe da Espada Sepulcral: {tirou:0} no Guardiao; "
                   + $"corrupcao {cor0:0.0} -> {Corrupcao.Corrupcao.Valor(Eu):0.0}");
            T.Ok(tirou > 0, "acertou o golpe");
            // Corruption must rise by more than 0.3 from the starting 10.
            T.Ok(Corrupcao.Corrupcao.Valor(Eu) > cor0 + 0.3f, "golpe Sepulcral somou corrupcao");
            T.Ok(alvo.GetSEMan().HaveStatusEffect(Itens.SE_ChamaNegra.Hash), "alvo pegou a Chama Negra");
            // Health may rise by at most 0.5. More than that would count as life steal.
            T.Ok(Eu.GetHealth() <= vida0 + 0.5f,
                $"sem roubo de vida (o Dreno virou a Chama Negra): vida {vida0:0.0} -> {Eu.GetHealth():0.0}");
            minSaciedade.Value = minAntes;

            yield return T.EsperaAte(() =>
                go.transform.Find("Helheim_Queimando") != null, 3f, "fogo negro visivel no alvo");
            yield return T.Espera(0.8f);
            yield return TelaTests.Print("forja-4-chama-negra");
            // Waits the burn's duration plus 1.5 s. Expected burn is the hit times the configured
            // fraction: a 50 hit at 0.4 expects 20 and accepts anything strictly between 10 and
            // 50.
            yield return T.Espera(Cfg.ChamaNegraSegundos.Value + 1.5f);
            float queimou = antesDaQueima - alvo.GetHealth();
            float esperado = tirou * Cfg.ChamaNegraDano.Value;
            T.Nota($"Chama Negra: queimou {queimou:0.0} (esperado ~{esperado:0.0}, "
                   + $"{Cfg.ChamaNegraDano.Value:P0} do golpe)");
            T.Ok(queimou > esperado * 0.5f && queimou < esperado * 2.5f, "queimou perto do esperado");
            // Once the wait is over, the Helheim_Queimando child must be gone from the target.
            T.Ok(go.transform.Find("Helheim_Queimando") == null, "fogo negro apaga no fim");

            // Desfaz o Guardião do teste.
            go.GetComponent<ZNetView>().ClaimOwnership();
            ZNetScene.instance.Destroy(go);
            Corrupcao.Corrupcao.Define(Eu, 0);
        }

        // ============================================================ Conjuntos
        private static IEnumerator Conjuntos()
        {
            if (Eu == null)
            {
                T.Ok(false, "personagem");
                yield break;
            }
            (string set, string[] pecas)[] sets = {
                ("Helheim_SetBastiao", new[]{ "Helheim_ElmoSepulcral", "Helheim_PeitoralSepulcral", "Helheim_GrevasSepulcrais", "Helheim_CapaSepulcral" }),
                ("Helheim_SetPasso", new[]{ "Helheim_CapuzSepulcral", "Helheim_GibaoSepulcral", "Helheim_CalcasSepulcrais", "Helheim_MantoSepulcral" }),
                ("Helheim_SetVeu", new[]{ "Helheim_CapeloSepulcral", "Helheim_TunicaSepulcral", "Helheim_PerneirasSepulcrais", "Helheim_MortalhaSepulcral" }),
                (Itens.Conjuntos.NomeDoSet(Conjunto.Pesado, 12), new[]{ "Helheim_ElmoSepulcral", "Helheim_PeitoralDeHel", "Helheim_GrevasDeHel", "Helheim_CapaDeHel" }),
                (Itens.Conjuntos.NomeDoSet(Conjunto.Agil, 10), new[]{ "Helheim_CapuzDaNinhada", "Helheim_GibaoDaNinhada", "Helheim_CalcasDaNinhada", "Helheim_MantoDaNinhada" }),
                (Itens.Conjuntos.NomeDoSet(Conjunto.Mago, 11), new[]{ "Helheim_CapeloDeBrasaNegra", "Helheim_TunicaDeBrasaNegra", "Helheim_PerneirasDeBrasaNegra", "Helheim_MortalhaDeBrasaNegra" })
            };
            foreach (var (set, pecas) in sets)
            {
                // Each set starts from an empty equipment and inventory. Pieces are then added and
                // equipped one at a time, with 0.3 s after each.
                Eu.UnequipAllItems();
                Eu.GetInventory().RemoveAll();
                yield return T.Espera(0.5f);
                for (int i = 0; i < pecas.Length; i++)
                {
                    // A null here means the item was not added. That is reported, and the loop
                    // goes on to the remaining pieces.
                    ItemDrop.ItemData peca = Eu.GetInventory().AddItem(pecas[i], 1);
                    T.Ok(peca != null, pecas[i] + " existe");
                    if (peca == null)
                        continue;
                    T.Ok(peca.m_shared.m_armor > 0, $"{peca.m_shared.m_name}: armadura {peca.m_shared.m_armor:0.#}");
                    Eu.EquipItem(peca, true);
                    yield return T.Espera(0.3f);
                    // After the third piece the bonus, looked up by the stable hash of the set
                    // name, must not be active yet.
                    if (i == 2)
                        T.Ok(!Eu.GetSEMan().HaveStatusEffect(set.GetStableHashCode()),
                            $"{set}: com 3 pecas, sem bonus");
                }
                yield return T.Espera(0.5f);
                // Com o elmo de outro tier na cabeça, o conjunto não conta.
                if (pecas[0] == "Helheim_ElmoSepulcral" && set != "Helheim_SetBastiao")
                {
                    // Only the heavy tier 12 set reaches this: its first piece is the tier 9
                    // helmet, so the bonus must be off. The tier 12 helmet is then equipped in its
                    // place.
                    T.Ok(!Eu.GetSEMan().HaveStatusEffect(set.GetStableHashCode()),
                        $"{set}: com o elmo de outro tier, sem bonus");
                    ItemDrop.ItemData elmo = Eu.GetInventory().AddItem("Helheim_ElmoDeHel", 1);
                    if (elmo != null)
                        Eu.EquipItem(elmo, true);
                    yield return T.Espera(0.5f);
                }
                // With four matching pieces the bonus must be active. The corruption gain
                // multiplier must be 1 minus the config value within 0.01: a value of 0.25 expects
                // 0.75.
                T.Ok(Eu.GetSEMan().HaveStatusEffect(set.GetStableHashCode()), $"{set}: com 4 pecas, bonus ativo");
                T.Perto(1f - Cfg.SetCorrupcao.Value, Corrupcao.Corrupcao.MultiplicadorDeGanho(Eu),
                    0.01f, $"{set}: {Cfg.SetCorrupcao.Value:P0} a menos de Corrupcao");
            }
            // Leaves the player with nothing equipped and an empty inventory.
            Eu.UnequipAllItems();
            Eu.GetInventory().RemoveAll();
        }
    }
}
