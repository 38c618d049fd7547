/*
 * Runs the Forjador boss fight end to end as one ordered coroutine, where each step relies on the
 * state the previous one left. It resets the world, moves the local player to the forge and checks
 * that the anvil summons nothing until three cores are in the inventory. It then pushes the boss's
 * health below each threshold to bring in apprentices and molds, compares one hit with the molds
 * intact against one after they break, and kills the boss. Finally it checks the defeat key, the
 * tier unlock, the trophy drop, the outpost portals and the guardian power. Ele and Conta scan
 * living characters by prefab name, Perto picks the nearest component within a distance, and Foto
 * steers the camera through the shared statics on RetratoTests.
 */
using System.Collections;
using CysaNia.Abertura;
using CysaNia.Acampamento;
using CysaNia.Chefes;
using CysaNia.Mundo;
using CysaNia.Viagem;
using UnityEngine;

namespace CysaNia.Testing
{
    // A forja, ponta a ponta: a invocacao e as chaves, os aprendizes do resfriamento, a morte e a recompensa, o
    // posto avancado ligando os dois acampamentos, e o poder ja na pedra do acampamento.
    internal static class ForjadorTests
    {
        /// <summary>
        /// Passed as the first argument of the registration below, together with Luta as the
        /// coroutine.
        /// </summary>
        private const string G = "helheim";

        internal static void Registrar()
        {
            T.Registrar(G, "forjador: forja, invocacao, aprendizes, tempera, morte, posto e poder", Luta);
        }

        /// <summary>
        /// Read on every access, so it is null until a local player exists; Luta checks it before
        /// touching anything.
        /// </summary>
        private static Player Eu => Player.m_localPlayer;

        /// <summary>
        /// After handing the player to Rota.Leva, waits up to 90 s for the player to exist and stop
        /// teleporting, then settles for 3 s.
        /// </summary>
        private static IEnumerator Vai(Vector3 p)
        {
            Rota.Leva(Eu, p);
            yield return T.EsperaAte(() => Eu != null && !Eu.IsTeleporting(), 90f, "fim do teleporte");
            yield return T.Espera(3f);
        }

        /// <summary>
        /// Returns the first living character with the boss prefab, or null, so it also serves as
        /// an "is the boss alive" check; once the boss dies it returns null.
        /// </summary>
        private static Character Ele()
        {
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == "Helheim_Forjador")
                    return c;
            return null;
        }

        /// <summary>
        /// Counts only living characters of a prefab, so spawned apprentices can be compared
        /// against a count taken beforehand.
        /// </summary>
        private static int Conta(string prefab)
        {
            int n = 0;
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab) n++;
            return n;
        }

        /// <summary>
        /// Only CamPos is cleared afterwards; CamAlvo keeps the last target until the next photo
        /// sets it again.
        /// </summary>
        private static IEnumerator Foto(string nome, Vector3 alvo, Vector3 de)
        {
            RetratoTests.CamPos = de;
            RetratoTests.CamAlvo = alvo;
            yield return T.Espera(1.2f);
            yield return TelaTests.Print(nome);
            RetratoTests.CamPos = null;
        }

        private static IEnumerator Luta()
        {
            // Without a player the check fails and the coroutine stops before any world state
            // changes.
            if (Eu == null) { T.Ok(false, "personagem"); yield break; }
            RetratoTests.LimpaChefe("Helheim_Forjador");
            // Clearing the defeat key first lets the tier 12 check below start from a known locked
            // state.
            Chaves.Desliga("helheim_forjador_derrotado");
            Eu.UnequipAllItems();
            // An empty inventory makes the first anvil use core-free and the later count of
            // consumed cores exact.
            Eu.GetInventory().RemoveAll();
            Objetos.RemoveTudo();
            Templo.Abre();
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            // God mode keeps the player alive through the boss's attacks while the steps run.
            Eu.SetGodMode(true);
            T.Ok(!Progresso.Liberado(12), "tier 12 fechado com o Forjador vivo");

            // Primeiro o mundo, como ele se achou: a Forja e a Bigorna, e nada chama nada ate o nucleo.
            yield return Vai(Forjador.NaForja(8f, 22f) + Vector3.up * 2f);
            Raid.Recolhe(Anel.Forja(), 120f);
            yield return T.EsperaAte(() => Object.FindObjectsByType<BigornaPrimordial>(
                FindObjectsSortMode.None).Length > 0, 25f, "Bigorna Primordial na Forja");
            yield return Foto("forjador-1-forja", Anel.Forja() + Vector3.up * 3f,
                Forjador.NaForja(10f, 26f) + Vector3.up * 9f);

            BigornaPrimordial[] bigornas = Object.FindObjectsByType<BigornaPrimordial>(
                FindObjectsSortMode.None);
            // If no anvil is present, god mode and the time override are restored before stopping;
            // the inventory stays empty.
            if (bigornas.Length == 0) { Eu.SetGodMode(false); EnvMan.instance.m_debugTimeOfDay = false; yield break; }
            BigornaPrimordial bigorna = bigornas[0];
            // Interact must still return true while no boss appears, because the inventory holds
            // no cores at this point.
            T.Ok(bigorna.Interact(Eu, false, false) && Ele() == null,
                "sem nucleos, a bigorna nao chama ninguem");
            // Three cores are added so the second Interact can consume them and wake the boss.
            Eu.GetInventory().AddItem("Helheim_NucleoFundido", 3, 1, 0, 0, "", false, false);
            bigorna.Interact(Eu, false, false);
            yield return T.EsperaAte(() => Ele() != null, 10f, "o Forjador desperta");
            Character forjador = Ele();
            if (forjador == null) { Eu.SetGodMode(false); EnvMan.instance.m_debugTimeOfDay = false; yield break; }
            // Parado, para a foto.
            forjador.GetComponent<BaseAI>().enabled = false;

            T.Nota("Forjador: vida " + forjador.GetMaxHealth().ToString("0") + ", escala " +
                forjador.transform.localScale.x.ToString("0.0") + "; visual: " +
                (CysaNia.Criaturas.Visual.Relatos.TryGetValue("Helheim_Forjador", out string vis) ? vis : "-"));
            T.Ok(forjador.GetMaxHealth() >= 140_000f, "vida de chefe");
            T.Ok(forjador.IsBoss(), "e chefe (barra de chefe)");
            // Counts by the item's name, expecting zero once the summon has taken all three cores.
            T.Igual(0, Eu.GetInventory().CountItems("Núcleo Fundido"), "os 3 nucleos foram consumidos");

            yield return T.Espera(2.5f);
            // The pose is captured once; with the AI disabled the boss stays put, so camera spots
            // such as 13 m ahead, 4 m right and 6 m up stay valid for later shots.
            Vector3 fp = forjador.transform.position, ff = forjador.transform.forward,
                fr = forjador.transform.right;
            Vector3 centro = fp + Vector3.up * 4.5f;
            yield return Foto("forjador-2-frente", centro, fp + ff * 13f + fr * 4f + Vector3.up * 6f);
            yield return Foto("forjador-3-perto", fp + Vector3.up * 6f, fp + ff * 7f + Vector3.up * 6.5f);
            // A noite do Forjador, na mesma pose.
            EnvMan.instance.m_debugTime = 0f;
            yield return T.Espera(1.5f);
            yield return Foto("forjador-4-noite", centro, fp + ff * 13f + fr * 4f + Vector3.up * 6f);
            EnvMan.instance.m_debugTime = 0.5f;

            // 66%: os aprendizes voltam da mina e da bancada.
            int mineiros0 = Conta("Helheim_Mineiro"), fundidores0 = Conta("Helheim_Fundidor");
            forjador.SetHealth(forjador.GetMaxHealth() * 0.6f);
            yield return T.EsperaAte(() => Conta("Helheim_Mineiro") >= mineiros0 + 3 &&
                Conta("Helheim_Fundidor") >= fundidores0 + 1, 6f, "66%: os aprendizes chegam");
            Raid.Recolhe(Anel.Forja(), 120f);   // eles nao ficam de pe no forno enquanto o teste prossegue

            // 33%: os moldes surgem em volta da forja.
            forjador.SetHealth(forjador.GetMaxHealth() * 0.3f);
            yield return T.EsperaAte(() => MoldeIncandescente.Todos.Count >= 3, 6f, "33%: os moldes surgem");
            yield return T.Espera(1f);   // a foto vem depois de pousados
            yield return Foto("forjador-5-tempera", Anel.Forja() + Vector3.up * 2f,
                Forjador.NaForja(0f, -24f) + Vector3.up * 12f);

            // A tempera pelos testes: o mesmo golpe com os moldes inteiros e depois de quebrados os tres.
            float antes = forjador.GetHealth();
            // The same 1000-damage hit is used before and after the molds break, so the two health
            // drops can be compared directly.
            HitData golpe = new HitData { m_damage = { m_damage = 1000f }, m_point = forjador.GetCenterPoint() };
            golpe.SetAttacker(Eu);
            forjador.Damage(golpe);
            yield return T.Espera(0.5f);
            float temperado = antes - forjador.GetHealth();
            foreach (MoldeIncandescente mold in MoldeIncandescente.Todos.ToArray())
            {
                HitData quebra = new HitData
                    { m_damage = { m_blunt = 8000f }, m_point = mold.transform.position,
                        m_toolTier = 10 };
                quebra.SetAttacker(Eu);
                mold.GetComponent<Destructible>()?.Damage(quebra);
            }
            yield return T.EsperaAte(() => MoldeIncandescente.Todos.Count == 0, 5f, "os moldes quebram");
            yield return T.Espera(1f);
            antes = forjador.GetHealth();
            HitData segundo = new HitData { m_damage = { m_damage = 1000f }, m_point = forjador.GetCenterPoint() };
            segundo.SetAttacker(Eu);
            forjador.Damage(segundo);
            yield return T.Espera(0.5f);
            float exposto = antes - forjador.GetHealth();
            T.Nota("tempera: com molde tirou " + temperado.ToString("0") + ", sem molde " +
                exposto.ToString("0"));
            // The hit with molds intact must do less than 40% of the exposed hit; for example, if
            // the exposed hit removes 1000, the tempered one must stay under 400.
            T.Ok(exposto > 0f && temperado < exposto * 0.4f,
                "com molde inteiro o Forjador quase nao sente o golpe");

            // A morte pelo golpe final do jogador.
            HitData final = new HitData { m_damage = { m_damage = 1e9f }, m_point = forjador.GetCenterPoint() };
            final.SetAttacker(Eu);
            forjador.Damage(final);
            T.Nota("passo: golpe final dado");
            yield return T.Espera(1f);
            T.Nota("passo: 1 s depois da morte");
            yield return T.EsperaAte(() => Chaves.Tem("helheim_forjador_derrotado"),
                10f, "Forjador derrotado marca o mundo");
            T.Nota("passo: chave ligada");
            T.Ok(Progresso.Liberado(12), "Forjador morto libera o tier 12 no mercador");

            // O trofeu no chao, o posto avancado aceso ligando os dois acampamentos, e a pedra.
            yield return T.EsperaAte(() =>
            {
                foreach (ItemDrop d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (Utils.GetPrefabName(d.gameObject) == "Helheim_TrofeuForjador") return true;
                return false;
            }, 10f, "trofeu do Forjador no chao");
            // Both outpost portals must be found within 12 m of their set positions, one at the
            // outpost and one at the camp.
            yield return T.EsperaAte(() =>
                Objetos.Acha(Forjador.PortalDoPosto(), TipoObjeto.PortalPosto11, 12f) != null &&
                Objetos.Acha(Forjador.PortalDoPostoNoAcampamento(), TipoObjeto.PortalPostoCamp11, 12f) != null,
                10f, "posto avancado: portais criados");

            // O portal do posto leva o jogador ao acampamento.
            yield return T.EsperaAte(() => Perto<TeleportWorld>(Forjador.PortalDoPosto(), 6f) != null,
                15f, "portal do posto carregado");
            TeleportWorld portal = Perto<TeleportWorld>(Forjador.PortalDoPosto(), 6f);
            if (portal != null)
            {
                // Waits first for the teleport to start and then for it to end; otherwise the
                // not-teleporting wait could pass before the jump begins.
                portal.Teleport(Eu);
                yield return T.EsperaAte(() => Eu.IsTeleporting(), 5f, "teleporte do posto comeca");
                yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "chega ao acampamento");
                yield return T.Espera(2f);
                // Arrival counts when the player is within 15 m of the camp-side portal point.
                T.Ok(Vector3.Distance(Eu.transform.position, Forjador.PortalDoPostoNoAcampamento()) < 15f,
                    "posto avancado leva ao acampamento");
            }

            // O trofeu pendurado na pedra, e o poder escolhido nela.
            yield return T.EsperaAte(() => Perto<ItemStand>(Forjador.PedraDoForjador(), 5f) != null,
                15f, "Pedra do Forjador carregada");
            ItemStand pedra = Perto<ItemStand>(Forjador.PedraDoForjador(), 5f);
            if (pedra != null)
            {
                Eu.GetInventory().AddItem("Helheim_TrofeuForjador", 1, 1, 0, 0, "", false, false);
                // The trophy is looked up by its drop prefab name, because UseItem needs the
                // inventory's ItemData rather than the prefab.
                ItemDrop.ItemData trofeu = Eu.GetInventory().GetAllItems().Find(i =>
                    i.m_dropPrefab != null && i.m_dropPrefab.name == "Helheim_TrofeuForjador");
                pedra.UseItem(Eu, trofeu);
                yield return T.EsperaAte(() => pedra.HaveAttachment(), 5f,
                    "trofeu pendurado na Pedra do Forjador");
                pedra.Interact(Eu, false, false);
                yield return T.EsperaAte(() => Eu.GetGuardianPowerName() == "GP_Helheim_PeleTemperada",
                    10f, "poder escolhido na Pedra do Forjador");
                // The cooldown is zeroed so StartGuardianPower fires at once, even if the power
                // was used before.
                Eu.m_guardianPowerCooldown = 0f;
                Eu.StartGuardianPower();
                yield return T.EsperaAte(() => Eu.GetSEMan().HaveStatusEffect(
                    StringExtensionMethods.GetStableHashCode("GP_Helheim_PeleTemperada")), 6f,
                    "Pele Temperada ativa");
                // Pele Temperada: corte levemente resistente, fogo resistente.
                HitData.DamageModifiers mods = new HitData.DamageModifiers();
                Eu.GetSEMan().ApplyDamageMods(ref mods);
                T.Ok(mods.m_slash == HitData.DamageModifier.SlightlyResistant &&
                    mods.m_fire == HitData.DamageModifier.Resistant,
                    "Pele Temperada: corte " + mods.m_slash + ", fogo " + mods.m_fire);
                yield return TelaTests.Print("forjador-6-pedra");

                // Removing the power's effect keeps its resistances from leaking into whatever
                // runs next.
                Eu.GetSEMan().RemoveStatusEffect(StringExtensionMethods.GetStableHashCode(
                    "GP_Helheim_PeleTemperada"), true);
            }
            // Reached whether or not the portal and the stone were found, so the inventory, god
            // mode and time override are always reset on this path.
            Eu.UnequipAllItems();
            Eu.GetInventory().RemoveAll();
            Eu.SetGodMode(false);
            EnvMan.instance.m_debugTimeOfDay = false;
        }

        /// <summary>
        /// Returns the closest match that is strictly within raio, or null; dist shrinks to each
        /// closer hit, so a later object replaces the current one only if it is nearer.
        /// </summary>
        private static T Perto<T>(Vector3 p, float raio) where T : Component
        {
            T achado = null;
            float dist = raio;
            foreach (T o in Object.FindObjectsByType<T>(FindObjectsSortMode.None))
            {
                if (o == null) continue;
                if (Vector3.Distance(o.transform.position, p) < dist)
                {
                    dist = Vector3.Distance(o.transform.position, p);
                    achado = o;
                }
            }
            return achado;
        }
    }
}
