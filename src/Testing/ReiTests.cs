/*
 * Scripted end-to-end run of the King fight, registered under the "helheim" group. Luta resets the
 * defeat key, the inventory and placed objects, opens the temple, and fixes the time of day at 0.5
 * with god mode on. It then teleports beside the throne and drives each phase by setting the
 * boss's health directly, checking the world's reaction after each change. The checks cover: the
 * throne refusing without eyes, summoning with three, braziers going out and Carnicais rising,
 * refuelling, Corruption rising, the death key and trophy, the outpost portals, and the power
 * chosen at the stone. FogoDosBraseiros, Rei and Perto are lookups that are repeated after every
 * step because the objects they find appear and disappear as the fight proceeds.
 */
using System.Collections;

using CysaNia.Chefes;
using UnityEngine;

namespace CysaNia.Testing
{
    /// <summary>
    /// Luta do Rei sem Olhos: invocacao pelo Trono Vazio (sem olho, com olho), fases por vida
    /// (transformacao, Carnicais, recarga dos braseiros pelo jogo, parede de fogo), morte marcando
    /// o mundo, e a Pedra do Rei com o poder escolhido.
    /// </summary>
    internal static class ReiTests
    {
        /// <summary>
        /// Group name given, together with the description, when the test is registered.
        /// </summary>
        private const string G = "helheim";
        /// <summary>
        /// Read again on every access, so it tracks the current local player after teleports.
        /// </summary>
        private static Player Eu => Player.m_localPlayer;

        internal static void Registrar() => T.Registrar(G, "rei: arena, invocacao, fases, morte, posto e poder", Luta);

        /// <summary>
        /// The wait condition requires the player to exist and no longer be teleporting, with a
        /// 90-second limit, followed by a three-second pause before the caller continues.
        /// </summary>
        private static IEnumerator Vai(Vector3 p)
        {
            CysaNia.Viagem.Rota.Leva(Eu, p);
            yield return T.EsperaAte(() => Eu != null && !Eu.IsTeleporting(), 90f, "fim do teleporte");
            yield return T.Espera(3f);
        }

        /// <summary>
        /// Adds up the fuel stored in the ZDO of each fireplace tagged as Braseiro, and reports in
        /// achados how many were found. For example, four braziers holding 2 fuel each return 8
        /// with achados = 4.
        /// </summary>
        private static float FogoDosBraseiros(out int achados)
        {
            float soma = 0f;
            achados = 0;
            foreach (Fireplace f in UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
            {
                if (f == null || Abertura.Marca.De(f.m_nview) != CysaNia.Abertura.TipoObjeto.Braseiro)
                {
                    continue;
                }

                achados++;
                soma += f.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
            }

            return soma;
        }

        /// <summary>
        /// Returns the first character whose prefab is Helheim_ReiSemOlhos, or null if none exists
        /// yet.
        /// </summary>
        private static Character Rei()
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c != null && Utils.GetPrefabName(c.gameObject) == "Helheim_ReiSemOlhos")
                {
                    return c;
                }
            }

            return null;
        }

        private static IEnumerator Luta()
        {
            if (Eu == null)
            {
                T.Ok(false, "personagem");
                yield break;
            }

            // Clears the defeat key and earlier placed objects so the run starts from an
            // undefeated world. Otherwise the death check further down could pass before the boss
            // dies.
            CysaNia.Abertura.Chaves.Desliga("helheim_rei_derrotado");
            Eu.UnequipAllItems();
            Eu.GetInventory().RemoveAll();
            CysaNia.Abertura.Objetos.RemoveTudo();
            CysaNia.Abertura.Templo.Abre();
            // Holds the time of day at 0.5. Each exit path turns this back off.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            Eu.SetGodMode(true);

            // The destination is the arena centre plus the offset (6, 0, 16) rotated by the
            // throne's orientation, raised by 2 units.
            yield return Vai(Mundo.Anel.Arena() + ReiSemOlhos.GiroDoTrono() * new Vector3(6f, 0f, 16f) + Vector3.up * 2f);
            CysaNia.Abertura.Raid.Recolhe(Mundo.Anel.Arena(), 120f);
            yield return T.EsperaAte(
                () => UnityEngine.Object.FindObjectsByType<TronoVazio>(FindObjectsSortMode.None).Length > 0,
                20f, "Trono Vazio na arena");
            // The fuel sum is discarded here; only the count of tagged braziers must reach 4. The
            // lit check comes right after.
            yield return T.EsperaAte(
                () =>
                {
                    FogoDosBraseiros(out int n);
                    return n >= 4;
                },
                20f, "4 braseiros na arena");
            T.Ok(FogoDosBraseiros(out int _) > 0f, "braseiros acesos");

            Eu.SetLookDir((Mundo.Anel.Arena() - Eu.transform.position).normalized);
            yield return T.Espera(1f);
            yield return TelaTests.Print("rei-1-arena");

            // Sem olhos: o trono nao chama ninguem.
            TronoVazio[] tronos = UnityEngine.Object.FindObjectsByType<TronoVazio>(FindObjectsSortMode.None);
            // This early exit and the one after the boss lookup restore god mode and time, because
            // the cleanup at the end would otherwise be skipped.
            if (tronos.Length == 0)
            {
                Eu.SetGodMode(false);
                EnvMan.instance.m_debugTimeOfDay = false;
                yield break;
            }
            TronoVazio trono = tronos[0];
            // Passes only if the interaction returns true and no boss exists, meaning the throne
            // answers but summons nothing.
            T.Ok(trono.Interact(Eu, false, false) && Rei() == null, "sem olhos, o trono nao chama ninguem");

            // O Rei: os tres olhos.
            Eu.GetInventory().AddItem("Helheim_OlhoVazio", 3, 1, 0, 0L, "", false, false);
            trono.Interact(Eu, false, false);
            yield return T.EsperaAte(() => Rei() != null, 10f, "o Rei desperta");
            Character rei = Rei();
            if (rei == null)
            {
                Eu.SetGodMode(false);
                EnvMan.instance.m_debugTimeOfDay = false;
                yield break;
            }

            // With the AI disabled the boss stays put, so the health changes alone drive the
            // phases.
            rei.GetComponent<BaseAI>().enabled = false;
            T.Nota($"Rei: vida {rei.GetMaxHealth():0}, escala {rei.transform.localScale.x:0.0}");
            T.Ok(rei.GetMaxHealth() >= 80000f, "vida de chefe");
            T.Igual(0, Eu.GetInventory().CountItems("Olho Vazio"), "os 3 olhos foram consumidos");
            Eu.SetLookDir((rei.transform.position - Eu.transform.position).normalized);
            yield return T.Espera(1.5f);
            yield return TelaTests.Print("rei-2-desperto");

            // Counts Carnicais before the phase so the check afterwards measures only those the
            // phase summoned.
            int carnicais0 = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (Utils.GetPrefabName(c.gameObject) == "Helheim_Carnical")
                {
                    carnicais0++;
                }
            }

            // Fase 66%: os braseiros se apagam, sobem Carnicais.
            rei.SetHealth(rei.GetMaxHealth() * 0.6f);
            yield return T.EsperaAte(
                () => FogoDosBraseiros(out int _) <= 0.01f,
                6f, "66%: braseiros apagados");
            int carnicais = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (Utils.GetPrefabName(c.gameObject) == "Helheim_Carnical")
                {
                    carnicais++;
                }
            }

            // Requires at least four new Carnicais. For example, 2 before and 6 after passes,
            // while 2 before and 5 after fails.
            T.Ok(carnicais >= carnicais0 + 4, $"66%: Carnicais chamados ({carnicais0} -> {carnicais})");

            // Os braseiros podem ser recarregados e reacendem.
            foreach (Fireplace f in UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
            {
                if (Abertura.Marca.De(f.m_nview) == CysaNia.Abertura.TipoObjeto.Braseiro)
                {
                    f.m_nview.InvokeRPC("RPC_AddFuel");
                }
            }

            yield return T.Espera(1f);
            T.Ok(FogoDosBraseiros(out int _) > 0f, "braseiro reacende com osso");

            // 33%: parede de fogo. O jogador fica junto do Trono Vazio, longe do fogo, e o grito
            // do Rei faz a Corrupcao subir.
            CysaNia.Abertura.Raid.Recolhe(Mundo.Anel.Arena(), 120f);
            Vector3 juntoAoTrono = Mundo.Anel.Arena() + ReiSemOlhos.GiroDoTrono() * new Vector3(0f, 0f, 4f);
            // The player is placed 0.3 above ground height, and body position, velocity and
            // transform are all set so physics does not carry the player elsewhere.
            juntoAoTrono.y = ZoneSystem.instance.GetGroundHeight(juntoAoTrono) + 0.3f;
            Eu.m_body.position = juntoAoTrono;
            Eu.m_body.velocity = Vector3.zero;
            Eu.transform.position = juntoAoTrono;
            // Corruption starts at 10, so reaching 24 within 8 seconds has to come from what
            // happens at 30% health.
            CysaNia.Corrupcao.Corrupcao.Define(Eu, 10f);
            rei.SetHealth(rei.GetMaxHealth() * 0.3f);
            yield return T.EsperaAte(
                () => CysaNia.Corrupcao.Corrupcao.Valor(Eu) >= 24f, 8f,
                "33%: o grito corrompe longe do fogo");

            // Morte: marca o mundo e solta o trofeu.
            HitData fatal = new HitData();
            // The damage far exceeds the at least 80000 health checked above, so this single hit,
            // credited to the player, kills the boss.
            fatal.m_damage.m_damage = 100000000f;
            fatal.m_point = rei.GetCenterPoint();
            fatal.SetAttacker(Eu);
            rei.Damage(fatal);
            yield return T.EsperaAte(
                () => CysaNia.Abertura.Chaves.Tem("helheim_rei_derrotado"), 10f,
                "Rei derrotado marca o mundo");
            yield return T.EsperaAte(
                () =>
                {
                    foreach (ItemDrop i in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    {
                        if (Utils.GetPrefabName(i.gameObject) == "Helheim_TrofeuRei")
                        {
                            return true;
                        }
                    }

                    return false;
                }, 10f, "trofeu do Rei no chao");

            // Posto avancado: a derrota cria os dois lados do teleporte.
            yield return T.EsperaAte(
                () => CysaNia.Abertura.Objetos.Acha(ReiSemOlhos.PortalDoPosto(), CysaNia.Abertura.TipoObjeto.PortalPosto9, 12f) != null
                      && CysaNia.Abertura.Objetos.Acha(ReiSemOlhos.PortalDoPostoNoAcampamento(), CysaNia.Abertura.TipoObjeto.PortalPostoCamp9, 12f) != null,
                10f, "posto avancado: portais criados");

            // O portal do posto leva ao acampamento.
            yield return T.EsperaAte(() => Perto<TeleportWorld>(ReiSemOlhos.PortalDoPosto(), 6f) != null, 15f, "portal do posto carregado");
            // Perto returns the first component in range, which is not necessarily the closest.
            TeleportWorld portal = Perto<TeleportWorld>(ReiSemOlhos.PortalDoPosto(), 6f);
            if (portal != null)
            {
                // Expects the teleport to start within 5 seconds and end within 90, after which
                // the player must be within 15 units of the camp-side portal.
                portal.Teleport(Eu);
                yield return T.EsperaAte(() => Eu.IsTeleporting(), 5f, "teleporte do posto comeca");
                yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "chega ao acampamento");
                yield return T.Espera(2f);
                T.Ok(Vector3.Distance(Eu.transform.position, ReiSemOlhos.PortalDoPostoNoAcampamento()) < 15f,
                    "posto avancado leva ao acampamento");
            }

            // Pendura o trofeu e escolhe o poder.
            yield return T.EsperaAte(() => Perto<ItemStand>(ReiSemOlhos.PedraDoRei(), 6f) != null, 15f, "Pedra do Rei carregada");
            ItemStand pedra = Perto<ItemStand>(ReiSemOlhos.PedraDoRei(), 6f);
            if (pedra != null)
            {
                // The trophy goes straight into the inventory and is then looked up by drop prefab
                // name to hang on the stone.
                Eu.GetInventory().AddItem("Helheim_TrofeuRei", 1, 1, 0, 0L, "", false, false);
                ItemDrop.ItemData trofeu = Eu.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Helheim_TrofeuRei");
                pedra.UseItem(Eu, trofeu);
                yield return T.EsperaAte(() => pedra.HaveAttachment(), 5f, "trofeu pendurado na Pedra do Rei");
                pedra.Interact(Eu, false, false);
                yield return T.EsperaAte(() => Eu.GetGuardianPowerName() == "GP_Helheim_VisaoDoRei", 10f, "poder escolhido na Pedra do Rei");

                // O poder escolhido tem efeito de verdade (aqui: reduz o ganho de Corrupcao).
                Eu.m_guardianPowerCooldown = 0f;
                Eu.StartGuardianPower();
                yield return T.EsperaAte(() => Eu.GetSEMan().HaveStatusEffect("GP_Helheim_VisaoDoRei".GetStableHashCode()), 6f, "Visao do Rei ativa");
                // Starting from 10, adding 10 with the power active should give 15 within 0.1,
                // which is half of the gain.
                CysaNia.Corrupcao.Corrupcao.Define(Eu, 10f);
                CysaNia.Corrupcao.Corrupcao.Soma(Eu, 10f);
                T.Perto(15f, CysaNia.Corrupcao.Corrupcao.Valor(Eu), 0.1f, "com a Visao do Rei, a Corrupcao ganha cai pela metade");
                // Removes the effect so later runs start without it.
                Eu.GetSEMan().RemoveStatusEffect("GP_Helheim_VisaoDoRei".GetStableHashCode(), true);
                yield return TelaTests.Print("rei-3-pedra");
            }

            // Limpa: Corrupcao zerada, vida e tempo voltam ao normal.
            CysaNia.Corrupcao.Corrupcao.Define(Eu, 0f);
            Eu.SetGodMode(false);
            EnvMan.instance.m_debugTimeOfDay = false;
        }

        /// <summary>
        /// Returns the first component of type T within raio of p, in no set order, or null if none
        /// is found.
        /// </summary>
        private static T Perto<T>(Vector3 p, float raio) where T : Component
        {
            foreach (T c in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
            {
                if (c != null && Vector3.Distance(c.transform.position, p) < raio)
                {
                    return c;
                }
            }

            return null;
        }
    }
}
