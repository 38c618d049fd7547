/*
 * Coroutine checks for the Helheim expedition: death without loss, the mounts' data and behaviour
 * in play, mount portraits, the camp board, and stacked coin drops. Registrar hands each coroutine
 * to T under the key G, and nothing runs at registration. Most coroutines open the temple when
 * Chaves.EstaAberto is false, move the local player through Rota and Anel points, and read state
 * through Eu, which re-reads Player.m_localPlayer on every access. The mount tests clear reins
 * with TiraRedeas before and after they run. The screenshot steps share the static camera fields
 * RetratoTests.CamPos and CamAlvo and set CamPos back to null after their prints.
 */
using System.Collections;
using System.Linq;
using CysaNia.Abertura;
using CysaNia.Acampamento;
using CysaNia.Expedicao;
using CysaNia.Mundo;
using CysaNia.Viagem;
using UnityEngine;

namespace CysaNia.Testing
{
    /// Morte em Helheim não pune; o templo, no mundo normal, não conta como Helheim.
    internal static class ExpedicaoTests
    {
        /// <summary>
        /// Passed as the first argument of all six registrations below, so every entry shares this
        /// key.
        /// </summary>
        private const string G = "helheim";

        internal static void Registrar()
        {
            // Each registration pairs G and a description with one of the coroutines below; only
            // the method reference is handed over here.
            T.Registrar(G, "expedicao: morrer em Helheim nao perde nada e renasce no acampamento", MorteEmHelheim);
            T.Registrar(
                G,
                "expedicao: montarias -- redeas, receitas e criaturas",
                MontariasRegistradas
            );
            T.Registrar(
                G,
                "expedicao: montaria so em Helheim, monta ao equipar, corre e some",
                MontariaNoJogo
            );
            T.Registrar(
                G,
                "retrato: as quatro montarias, montadas, no bioma delas",
                RetratosDasMontarias
            );
            T.Registrar(
                G,
                "expedicao: quadro da expedicao no acampamento",
                QuadroNoAcampamento
            );
            T.Registrar(
                G,
                "loot grande cai em pilhas (o ouro do chefe travava o jogo)",
                LootEmPilhas
            );
        }

        /// Morre no tier 10 e confere que itens, equipamento, habilidades e XP ficam, que
        /// não nasce lápide e que o personagem renasce no acampamento.
        private static IEnumerator MorteEmHelheim()
        {
            yield return T.PersonagemPronto();
            if (Eu == null)
            {
                T.Ok(false, "personagem");
                yield break;
            }
            // Checks the negative case first, at the temple point, so the later tier 10 check is
            // compared against a location that must not count.
            T.Ok(
                !Protecao.NoHelheim(Rota.Templo()),
                "o templo (mundo normal) nao conta como Helheim"
            );
            if (!Chaves.EstaAberto)
            {
                Templo.Abre();
            }

            // Tier 10 midpoint: the mean of its start and end along the ring, so a tier running
            // from 100 to 140 gives 120, then raised 2 units above the ring point.
            var meio = Anel.PontoNoMeio((Anel.InicioDoTier(10) + Anel.FimDoTier(10)) * 0.5f)
                + Vector3.up * 2f;
            yield return T.Vai(meio);
            yield return T.Espera(3f);
            // Runs after the 3 s settle at tier 10 and before god mode is turned off below.
            CysaNia.Abertura.Raid.Recolhe(Eu.transform.position, 60f);

            var p = Eu;
            // With god mode off, the hit at the Damage call can kill the player; otherwise the
            // death wait would time out.
            p.SetGodMode(false);
            var inv = p.GetInventory();
            // The sword is equipped so the respawn checks can tell whether equipment stays worn;
            // it is found by drop prefab name because AddItem returns nothing used here.
            inv.AddItem("Helheim_EspadaDaNinhada", 1, 1, 0, 0L, "", false, false);
            var espada = inv.GetAllItems()
                .Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Helheim_EspadaDaNinhada");
            p.EquipItem(espada, true);
            // A distinctive 13 wood; the same 13 are removed in the cleanup at the end.
            inv.AddItem("Wood", 13, 1, 0, 0L, "", false, false);
            yield return T.Espera(0.5f);

            // Baselines taken before death: item count, wood count, each skill's level keyed by
            // skill type, and Fenvelor XP and level, which fall back to 0 when PlayerProgress.Get
            // returns null.
            var itens = inv.GetAllItems().Count;
            var madeira = inv.CountItems("$item_wood", -1, true);
            var skills = p.GetSkills()
                .GetSkillList()
                .ToDictionary(s => s.m_info.m_skill, s => s.m_level);
            var progresso = ValheimMMO.Progression.PlayerProgress.Get(p);
            var xp = progresso != null ? progresso.Xp : 0L;
            var nivel = progresso != null ? progresso.Level : 0;
            var onde = p.transform.position;
            T.Ok(Morte.EmHelheim(p), $"o tier 10 conta como Helheim ({Anel.Tier(onde)})");
            T.Nota(
                $"antes: {itens} itens, {madeira} madeira, {skills.Count} skills, XP {xp} nivel {nivel}"
            );

            // Counts every TombStone in the scene, not only those near the player, so a grave
            // spawned anywhere changes the count.
            var lapidesAntes = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Length;
            var golpe = new HitData();
            // Damage is 100 times max health, e.g. 150 max health gives a 15000 hit, far beyond
            // what the player can have left.
            golpe.m_damage.m_damage = p.GetMaxHealth() * 100f;
            golpe.m_point = p.transform.position;
            p.Damage(golpe);
            // A null local player is also accepted, because the dead Player object may already be
            // gone when the condition is polled.
            yield return T.EsperaAte(
                () => Player.m_localPlayer == null || Player.m_localPlayer.IsDead(),
                10f,
                "personagem morre"
            );
            yield return T.Espera(1f);
            var lapidesDepois = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Length;
            T.Igual(lapidesAntes, lapidesDepois, "nenhuma lapide nova com a morte");

            // Respawn is recognised by a local Player that is a different instance from p, alive
            // and not teleporting; waiting up to 90 s.
            yield return T.EsperaAte(
                () =>
                    Player.m_localPlayer != null
                    && Player.m_localPlayer != p
                    && !Player.m_localPlayer.IsDead()
                    && !Player.m_localPlayer.IsTeleporting(),
                90f,
                "renascer"
            );
            yield return T.Espera(3f);
            // Eu now yields the new instance; p still holds the dead one and is not used after
            // this point.
            var novo = Eu;
            if (novo == null)
            {
                yield break;
            }

            // The respawn counts as in the camp when it lies within 15 units of the tier 9 point,
            // which the message calls the portal exit.
            var saida = Rota.PontoDoTier(9);
            var distancia = Vector3.Distance(novo.transform.position, saida);
            T.Ok(
                distancia < 15f,
                $"renasceu no acampamento ({distancia:0.0} m da saida do portal)"
            );
            var invNovo = novo.GetInventory();
            T.Igual(invNovo.GetAllItems().Count, itens, "mochila com o mesmo numero de itens");
            T.Igual(invNovo.CountItems("$item_wood", -1, true), madeira, "a madeira continua la");
            var espadaNova = invNovo.GetAllItems()
                .Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Helheim_EspadaDaNinhada");
            T.Ok(espadaNova != null && espadaNova.m_equipped, "a espada continua equipada");

            // Counts skills whose level dropped more than 0.001 below the snapshot; skills missing
            // from the snapshot are ignored, and the tolerance absorbs float noise.
            int caidas = 0;
            foreach (var s in novo.GetSkills().GetSkillList())
            {
                if (skills.TryGetValue(s.m_info.m_skill, out var antes) && s.m_level < antes - 0.001f)
                {
                    caidas++;
                }
            }
            T.Igual(caidas, 0, "nenhuma habilidade caiu");

            // Level must match exactly, while XP may only stay equal or grow; both checks are
            // skipped when the new player has no progress record.
            var progressoNovo = ValheimMMO.Progression.PlayerProgress.Get(novo);
            if (progressoNovo != null)
            {
                T.Igual(progressoNovo.Level, nivel, "nivel do Fenvelor igual");
                T.Ok(
                    progressoNovo.Xp >= xp,
                    $"XP do Fenvelor nao caiu ({xp} -> {progressoNovo.Xp})"
                );
            }
            yield return TelaTests.Print("expedicao-1-renasceu");

            // Cleanup so the sword and the 13 wood do not carry into later tests.
            if (espadaNova != null)
            {
                novo.UnequipItem(espadaNova, true);
                invNovo.RemoveItem(espadaNova);
            }
            invNovo.RemoveItem("$item_wood", 13, -1, true);
        }

        /// Loot grande cai em pilhas cheias, e não uma instância por moeda.
        private static IEnumerator LootEmPilhas()
        {
            yield return T.PersonagemPronto();
            // Drop point 6 units ahead of the player and 2 up.
            var onde = Eu.transform.position + Eu.transform.forward * 6f + Vector3.up * 2f;

            // limpa o chão do lado do teste, ou ele conta as moedas das outras semeadas
            var prefab = ZNetScene.instance.GetPrefab("Coins");
            // The prefab's max stack size sets the expected upper bound on pile count further
            // down.
            var max = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
            // Clears within 20 units, wider than the 15-unit counting radius, so coins left near
            // the edge cannot be counted. Ownership of each networked object is claimed before it
            // is destroyed.
            foreach (var v in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (
                    v != null
                    && Utils.GetPrefabName(v.gameObject) == "Coins"
                    && Vector3.Distance(v.transform.position, onde) < 20f
                )
                {
                    var z = v.GetComponent<ZNetView>();
                    if (z != null && z.IsValid())
                    {
                        z.ClaimOwnership();
                        ZNetScene.instance.Destroy(v.gameObject);
                    }
                }
            }
            yield return T.Espera(0.5f);

            // A single entry, the coin prefab with amount 4500, in the list form
            // CharacterDrop.DropItems takes.
            var drops = new System.Collections.Generic.List<
                System.Collections.Generic.KeyValuePair<
                    GameObject,
                    int
                >
            >();
            drops.Add(
                new System.Collections.Generic.KeyValuePair<GameObject, int>(prefab, 4500)
            );

            // Frame count and real time are sampled around the drop and a 2 s real-time wait; fps
            // is frames over elapsed time, e.g. 120 frames in 2.0 s gives 60. The 0.01 floor keeps
            // the division away from zero.
            var quadros0 = Time.frameCount;
            var tempo0 = Time.realtimeSinceStartup;
            CharacterDrop.DropItems(drops, onde, 0.75f, false);
            // Real-time wait, so the measurement does not depend on Time.timeScale.
            yield return new WaitForSecondsRealtime(2f);
            var fps = (Time.frameCount - quadros0)
                / Mathf.Max(0.01f, Time.realtimeSinceStartup - tempo0);

            // Sums piles and coins within 15 units of the drop point.
            int pilhas = 0,
                moedas = 0;
            foreach (var v in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (
                    v != null
                    && Utils.GetPrefabName(v.gameObject) == "Coins"
                    && Vector3.Distance(v.transform.position, onde) < 15f
                )
                {
                    pilhas++;
                    moedas += v.m_itemData.m_stack;
                }
            }
            T.Nota(
                $"4500 moedas: {pilhas} objeto(s), {moedas} moeda(s) no chao, pilha maxima {max}, {fps:0} fps"
            );
            // The bound is full stacks plus one. With a max stack of 2000, for example,
            // ceil(4500/2000) = 3, so up to 4 objects pass. The coin total must reach at least
            // 4500.
            T.Ok(
                pilhas <= Mathf.CeilToInt(4500f / max) + 1 && moedas >= 4500,
                $"as moedas caem em pilhas ({pilhas} objetos)"
            );
            // é o que travava: milhares de moedas soltas de uma vez
            T.Ok(fps > 20f, $"o jogo segue rodando ({fps:0} fps)");
            // Removes the dropped coins inside the same 15-unit radius used for counting.
            foreach (var v in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (
                    v != null
                    && Utils.GetPrefabName(v.gameObject) == "Coins"
                    && Vector3.Distance(v.transform.position, onde) < 15f
                )
                {
                    var z = v.GetComponent<ZNetView>();
                    if (z != null && z.IsValid())
                    {
                        z.ClaimOwnership();
                        ZNetScene.instance.Destroy(v.gameObject);
                    }
                }
            }
        }

        /// O quadro existe no acampamento e diz, de cada chefe de Helheim, o bioma e se foi
        /// derrotado ou não.
        private static IEnumerator QuadroNoAcampamento()
        {
            yield return T.PersonagemPronto();
            if (!Chaves.EstaAberto)
            {
                Templo.Abre();
            }

            // Travels to the tier 9 point, then polls up to 15 s for any QuadroDaExpedicao, since
            // the board can appear after arrival.
            yield return Vai(Rota.PontoDoTier(9));
            yield return T.EsperaAte(
                () => Object.FindObjectsByType<QuadroDaExpedicao>(FindObjectsSortMode.None).Length
                        > 0,
                15f,
                "quadro carregado no acampamento"
            );
            // Queried again because the wait can time out; an empty result fails and ends the
            // test.
            var quadros = Object.FindObjectsByType<QuadroDaExpedicao>(FindObjectsSortMode.None);
            if (quadros.Length == 0)
            {
                T.Ok(false, "quadro da expedicao no acampamento");
                yield break;
            }

            // Only the first board found is checked, and only the first is photographed.
            T.Ok(
                Vector3.Distance(quadros[0].transform.position, Quadro.Onde()) < 3f,
                "quadro em frente ao portal do acampamento"
            );
            var texto = quadros[0].GetHoverText();
            T.Nota($"quadro: {texto.Replace("\n", " | ")}");
            // Every tier in Quadro.Chefes must have its biome name in the hover text. The boss
            // name and state word are checked only for tiers where Progresso.Liberado is true:
            // "derrotado" when ChefeMorto holds, otherwise "vivo".
            foreach (var (tier, chefe) in Quadro.Chefes)
            {
                var nomeBioma = Mundo.Setores.Nome(tier);
                T.Ok(texto.Contains(nomeBioma), $"quadro cita {nomeBioma}");
                if (!Progresso.Liberado(tier))
                {
                    continue;
                }
                T.Ok(
                    texto.Contains(chefe)
                        && texto.Contains(Progresso.ChefeMorto(tier) ? "derrotado" : "vivo"),
                    $"quadro: {chefe} {(Progresso.ChefeMorto(tier) ? "derrotado" : "vivo")}"
                );
            }

            // foto do poste, olhando pra ele, com jogo de fundo
            var quadroPos = quadros[0].transform.position;
            // Camera 4 units in front of the board and 2.2 up, aimed 1.2 above its base; CamPos is
            // cleared after the print, while CamAlvo stays set.
            RetratoTests.CamPos =
                quadroPos + quadros[0].transform.forward * 4f + Vector3.up * 2.2f;
            RetratoTests.CamAlvo = quadroPos + Vector3.up * 1.2f;
            yield return T.Espera(1.5f);
            yield return TelaTests.Print("expedicao-2-quadro");
            RetratoTests.CamPos = null;
        }

        /// Redeas do tier no inventário (cria se não tiver).
        private static ItemDrop.ItemData Redeas(Player p, DefMontaria d)
        {
            // Looks up the reins by drop prefab name d.Item. When none are found, one is added and
            // searched for again, so the result is null only if that second search also fails.
            var inv = p.GetInventory();
            var item = inv.GetAllItems()
                .Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == d.Item);
            if (item == null)
            {
                inv.AddItem(d.Item, 1, 1, 0, 0L, "", false, false);
                item = inv.GetAllItems()
                    .Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == d.Item);
            }
            return item;
        }

        /// Tira as redeas das mochilas e de cima do equipado: comeca o teste do zero.
        private static void TiraRedeas(Player p)
        {
            // A null player is skipped. For each mount definition only the first matching item is
            // removed, and it is unequipped before removal.
            if (p == null)
            {
                return;
            }
            foreach (var d in Montaria.Defs)
            {
                var item = p.GetInventory()
                    .GetAllItems()
                    .Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == d.Item);
                if (item != null)
                {
                    if (item.m_equipped)
                    {
                        p.UnequipItem(item, true);
                    }
                    p.GetInventory().RemoveItem(item);
                }
            }
        }

        /// <summary>
        /// Read on every access, so after a respawn it returns the new Player instance.
        /// </summary>
        private static Player Eu => Player.m_localPlayer;

        /// Vai e espera o personagem se assentar.
        private static IEnumerator Vai(Vector3 destino)
        {
            // Travels, then waits 1 s more for the character to settle.
            yield return T.Vai(destino);
            yield return T.Espera(1f);
        }

        /// Itens, receitas e criaturas das montarias; cada tier corre mais que o anterior.
        private static IEnumerator MontariasRegistradas()
        {
            // A conferência é só de crescimento: que cada tier passe o anterior.
            var db = ObjectDB.instance;
            // Starts at 0, so the first definition only needs a positive run speed; each later one
            // is compared with the entry before it in Montaria.Defs order.
            var velAnterior = 0f;
            foreach (var d in Montaria.Defs)
            {
                // The null-conditional chain gives null when the prefab or its ItemDrop is
                // missing, so the checks below fail instead of throwing.
                var item = db.GetItemPrefab(d.Item)?.GetComponent<ItemDrop>()?.m_itemData;
                T.Ok(
                    item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility,
                    $"{d.NomeDoItem}: item de utilidade"
                );
                var receita = item != null ? db.GetRecipe(item) : null;
                T.Ok(
                    receita != null && receita.m_craftingStation == Itens.Forja.Estacao,
                    $"{d.NomeDoItem}: receita na Forja de Helheim"
                );
                // mesmo feitio do equipamento: metal do tier
                var material = Itens.Equipamento.LinhaDo(d.Tier).Material;
                // The recipe must use the material of the equipment line for the same tier,
                // matched by resource prefab name.
                T.Ok(
                    receita != null
                        && System.Array.Exists(
                            receita.m_resources,
                            r =>
                                r.m_resItem != null
                                && r.m_resItem.name == material
                        ),
                    $"{d.NomeDoItem}: com {material}"
                );
                // evolução sobre a montaria anterior: o item aponta as redeas que troca
                var anterior = Montaria.DoTier(d.Tier - 1);
                // DoTier(d.Tier - 1) is null for the lowest tier, so only later mounts must take
                // the previous reins as an ingredient.
                if (anterior != null)
                {
                    T.Ok(
                        receita != null
                            && System.Array.Exists(
                                receita.m_resources,
                                r =>
                                    r.m_resItem != null && r.m_resItem.name == anterior.Item
                            ),
                        $"{d.NomeDoItem}: pede as redeas do tier anterior"
                    );
                }
                var prefab = ZNetScene.instance.GetPrefab(d.Prefab);
                var personagem = prefab != null ? prefab.GetComponent<Character>() : null;
                T.Ok(
                    personagem != null && prefab.GetComponentInChildren<Sadle>(true) != null,
                    $"{d.Nome}: criatura com sela"
                );
                // Skips the remaining checks when the prefab has no Character, so GetComponent
                // calls and the speed comparison do not run on a missing creature.
                if (personagem == null)
                {
                    continue;
                }
                T.Ok(
                    prefab.GetComponent<Tameable>().m_startsTamed
                        && !prefab.GetComponent<ZNetView>().m_persistent
                        && prefab.GetComponent<MontariaViva>() != null,
                    $"{d.Nome}: domada, nao salva no mundo"
                );
                T.Ok(
                    personagem.m_runSpeed > velAnterior,
                    $"{d.Nome}: corre {personagem.m_runSpeed:0.0} m/s (acima do tier anterior, {velAnterior:0.0})"
                );
                // Only reached when a Character exists, so a missing creature leaves the previous
                // speed as the reference for the next tier.
                velAnterior = personagem.m_runSpeed;
            }
            // No waits, so the coroutine completes on its first step.
            yield break;
        }

        /// Ponta a ponta: a montaria do tier 9 aparece ao equipar as redeas em Helheim, monta
        /// no dono, corre mais do que o jogador, não toma dano e desaparece ao tirar.
        private static IEnumerator MontariaNoJogo()
        {
            yield return T.PersonagemPronto();
            var eu = Eu;
            if (eu == null)
            {
                T.Ok(false, "personagem");
                yield break;
            }
            if (!Chaves.EstaAberto)
            {
                Templo.Abre();
            }
            // Removes every set of reins so the first equip starts from a known state.
            TiraRedeas(eu); // comeca do zero

            var mamute = Montaria.DoTier(9);
            // fora de Helheim as redeas não chamam nada
            yield return Vai(Rota.Templo());
            // Equipped at the temple, outside Helheim: after 2.5 s there must be no mount and no
            // riding.
            eu.EquipItem(Redeas(eu, mamute), true);
            yield return T.Espera(2.5f);
            T.Ok(
                Montaria.DoJogador(eu) == null && !eu.IsRiding(),
                "fora de Helheim as redeas nao chamam nada"
            );
            // Removed again so the tier 9 equip below adds fresh reins.
            TiraRedeas(eu);

            yield return RetratoTests.PreparaNoTier(9);
            eu.SetGodMode(false);
            // Called with radius 80 around the player after the tier 9 setup and before the reins
            // are equipped.
            CysaNia.Abertura.Raid.Recolhe(eu.transform.position, 80f); // chefe saqueador nao mata a montaria no caminho
            eu.EquipItem(Redeas(eu, mamute), true);
            // Two waits: first for the mount to exist (5 s), then for the player to be riding it
            // (6 s).
            yield return T.EsperaAte(
                () => Montaria.DoJogador(eu) != null,
                5f,
                "montaria aparece"
            );
            yield return T.EsperaAte(() => eu.IsRiding(), 6f, "jogador montado");

            var viva = Montaria.DoJogador(eu);
            T.Ok(
                viva != null && eu.IsRiding(),
                "equipar as redeas chamou o Mamute com o jogador montado"
            );
            if (viva == null)
            {
                yield break;
            }
            var sela = viva.GetComponentInChildren<Sadle>();
            var criatura = viva.GetComponent<Character>();

            // Direção: para longe do portal do acampamento.
            var atrasV = viva.transform.position - Objetos.PortalDoAcampamento();
            atrasV.y = 0f;
            var frente = atrasV.sqrMagnitude > 1f ? atrasV.normalized : eu.transform.forward;

            // Corre montado: depois do embalo, mede a distância andada no tempo da corrida.
            const float dur = 4f;
            const float embalo = 2f;
            var inicio = Time.time;
            var de = Vector3.zero;
            while (Time.time - inicio < embalo + dur)
            {
                // Vector3.zero marks the start point as not yet taken.
                if (de == Vector3.zero && Time.time - inicio >= embalo)
                {
                    de = viva.transform.position;
                }
                sela.ApplyControlls(Vector3.forward, frente, true, false, false);
                yield return null;
            }
            var percurso = viva.transform.position - de;
            percurso.y = 0f;
            var vel = percurso.magnitude / dur;
            T.Nota(
                $"o Mamute correu {percurso.magnitude:0.0} m em {dur:0} s (depois de {embalo:0} s de embalo) = {vel:0.0} m/s (config {Montaria.Velocidade(9):0.0}); stamina da sela {sela.GetStamina():0}/{sela.GetMaxStamina():0}"
            );
            // The 6.5 threshold sits just under the ~7 m/s the message gives for a running player.
            T.Ok(
                vel > 6.5f,
                $"montado anda mais rapido que o jogador correndo (~7 m/s): {vel:0.0} m/s"
            );

            // solta o controle e para
            sela.ApplyControlls(Vector3.back, frente, false, false, false);
            yield return T.Espera(1f);

            // um golpe enorme não tira vida da montaria
            var hp = criatura.GetHealth();
            var golpe = new HitData();
            golpe.m_damage.m_slash = 5000f;
            golpe.m_point = criatura.transform.position;
            criatura.Damage(golpe);
            yield return T.Espera(0.5f);
            T.Perto(hp, criatura.GetHealth(), 0.01f, "a montaria nao toma dano");

            // tira as redeas: desmonta e a montaria some
            var redeas = eu.GetInventory()
                .GetAllItems()
                .Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == mamute.Item);
            eu.UnequipItem(redeas, true);
            yield return T.EsperaAte(
                () => Montaria.DoJogador(eu) == null && !eu.IsRiding(),
                4f,
                "montaria some ao tirar as redeas"
            );
            T.Ok(
                Montaria.DoJogador(eu) == null && !eu.IsRiding(),
                "tirou as redeas: desmontou e a montaria sumiu"
            );

            // equipa de novo, desmonta e vai ao tier 10: a montaria volta ao lado do dono
            eu.EquipItem(redeas, true);
            yield return T.EsperaAte(() => eu.IsRiding(), 6f, "monta de novo");
            eu.StopDoodadControl();
            yield return T.Espera(1f);
            yield return Vai(Rota.PontoDoTier(10));
            yield return T.EsperaAte(
                () =>
                    Montaria.DoJogador(eu) != null
                    && Vector3.Distance(
                        Montaria.DoJogador(eu).transform.position,
                        eu.transform.position
                    ) < 15f,
                8f,
                "montaria volta ao lado do dono"
            );
            T.Ok(
                Montaria.DoJogador(eu) != null && !eu.IsRiding(),
                "depois do portal a montaria voltou ao lado, sem montar"
            );

            // fora de Helheim ela não existe
            yield return Vai(Rota.Templo());
            yield return T.EsperaAte(
                () => Montaria.DoJogador(eu) == null,
                5f,
                "montaria some fora de Helheim"
            );
            T.Ok(
                Montaria.DoJogador(eu) == null,
                "do lado de ca do abismo a montaria nao existe"
            );

            // Leaves no reins behind and god mode off.
            TiraRedeas(eu);
            eu.SetGodMode(false);
        }

        /// Cada montaria montada, do lado, de frente: o que as redeas fazem de verdade.
        private static IEnumerator RetratosDasMontarias()
        {
            yield return T.PersonagemPronto();
            var eu = Eu;
            // Without a player or a window there is nothing to photograph, so the test only logs a
            // note.
            if (eu == null || !TelaTests.TemTela)
            {
                T.Nota("precisa do jogo com janela.");
                yield break;
            }
            if (!Chaves.EstaAberto)
            {
                Templo.Abre();
            }

            foreach (var d in Montaria.Defs)
            {
                // uma montaria por vez
                TiraRedeas(eu);
                yield return RetratoTests.PreparaNoTier(d.Tier);
                RetratoTests.LimpaChefe(d.Prefab);
                eu.EquipItem(Redeas(eu, d), true);
                yield return T.EsperaAte(() => eu.IsRiding(), 8f, $"montado no {d.Nome}");
                var viva = Montaria.DoJogador(eu);
                if (viva == null)
                {
                    T.Ok(false, d.Nome);
                    continue;
                }
                yield return T.Espera(1.5f); // espera a montaria assentar

                // do lado: a primeira posição sem nada entre a câmera e a montaria
                var tr = viva.transform;
                var alvo = tr.position + Vector3.up * 1.6f;
                // Four camera spots: right and left of the mount at side 5.5, forward 2.5, up 2.2,
                // then two higher spots at 4, 4, 4. Each linecast scores 0 if clear and 1 if
                // blocked.
                var opcoes = new[]
                {
                    tr.position + tr.right * 5.5f + tr.forward * 2.5f + Vector3.up * 2.2f,
                    tr.position - tr.right * 5.5f + tr.forward * 2.5f + Vector3.up * 2.2f,
                    tr.position + tr.right * 4f + tr.forward * 4f + Vector3.up * 4f,
                    tr.position - tr.right * 4f + tr.forward * 4f + Vector3.up * 4f
                };
                var camPos = opcoes[0];
                int melhor = int.MaxValue;
                // The strict < keeps the first clear option. If option 0 is blocked and option 1
                // is clear, option 1 is chosen and later clear ones do not replace it; if all are
                // blocked, option 0 stays.
                foreach (var o in opcoes)
                {
                    int bloqueios = Physics.Linecast(
                        o,
                        alvo,
                        LayerMask.GetMask(
                            "Default",
                            "static_solid",
                            "terrain",
                            "piece",
                            "Default_small"
                        )
                    ) ? 1 : 0;
                    if (bloqueios < melhor)
                    {
                        melhor = bloqueios;
                        camPos = o;
                    }
                }
                RetratoTests.CamPos = camPos;
                RetratoTests.CamAlvo = alvo;
                yield return T.Espera(1.5f);
                yield return TelaTests.Print($"montaria-{d.Tier}-lado");

                // Front shot from 6 units ahead of the mount and 2 up, aimed at the same point 1.6
                // above it.
                RetratoTests.CamPos = tr.position + tr.forward * 6f + Vector3.up * 2f;
                RetratoTests.CamAlvo = alvo;
                yield return T.Espera(1.2f);
                yield return TelaTests.Print($"montaria-{d.Tier}-frente");
                RetratoTests.CamPos = null;
            }
            // Final cleanup after the last mount: no reins left and god mode off.
            TiraRedeas(eu);
            eu.SetGodMode(false);
            // não deixa o sol parado na saída
            EnvMan.instance.m_debugTimeOfDay = false;
        }
    }
}
