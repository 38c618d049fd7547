/*
 * Runs the Brood Mother fight end to end as one coroutine, Luta, which T.Registrar receives under
 * the group G. It starts from a reset state: the defeat key is cleared, the inventory is emptied,
 * tracked objects are removed, god mode is on and the time of day is held fixed. The player is
 * moved to the nest, and the boss is woken with three jellies. Its phases are forced by setting
 * its health directly, and then it is killed. The world key, the tier unlock, the trophy drop, the
 * outpost portal, the trophy stand and the guardian power are checked in that order. The Mae,
 * Conta and Perto helpers rescan live objects each time they are called, and Foto drives the
 * shared camera fields in RetratoTests.
 */
using System;
using System.Collections;
using HarmonyLib;
using CysaNia.Abertura;
using CysaNia.Acampamento;
using CysaNia.Chefes;
using CysaNia.Corrupcao;
using CysaNia.Criaturas;
using CysaNia.Mundo;
using CysaNia.Viagem;
using UnityEngine;

namespace CysaNia.Testing
{
    /// <summary>Luta da Mae da Ninhada em 6 passos.</summary>
    internal static class MaeTests
    {
        private const string G = "helheim";

        internal static void Registrar()
        {
            T.Registrar(G, "mae: ninho, invocacao, postura, seiva, morte, posto e poder", Luta);
        }

        /// <summary>
        /// Player.m_localPlayer is re-read on every access, so it can turn null between steps. The
        /// wait conditions therefore test Eu for null each time they run.
        /// </summary>
        private static Player Eu { get { return Player.m_localPlayer; } }

        /// <summary>
        /// Rota.Leva starts the trip, and the condition that follows clears only once Eu exists and
        /// is no longer teleporting, with a 90-second limit. The extra 3 seconds follow the
        /// teleport before the caller continues.
        /// </summary>
        private static IEnumerator Vai(Vector3 p)
        {
            Rota.Leva(Eu, p);
            yield return T.EsperaAte(() => Eu != null && !Eu.IsTeleporting(), 90f, "fim do teleporte");
            yield return T.Espera(3f);
        }

        /// <summary>
        /// Returns the first living character whose prefab name matches the boss, or null. The test
        /// reads null as the boss not being awake.
        /// </summary>
        private static Character Mae()
        {
            foreach (var c in Character.GetAllCharacters())
            {
                if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == "Helheim_MaeDaNinhada") return c;
            }
            return null;
        }

        /// <summary>
        /// Applies the same living-and-prefab filter as Mae, but counts every match. Comparing a
        /// count taken before with one taken after shows that a new creature has appeared.
        /// </summary>
        private static int Conta(string prefab)
        {
            var n = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab) n++;
            }
            return n;
        }

        /// <summary>
        /// Points the camera through RetratoTests.CamPos and CamAlvo, pauses 1.2 seconds, then
        /// takes the screenshot. Only CamPos is set back to null afterwards.
        /// </summary>
        private static IEnumerator Foto(string nome, Vector3 alvo, Vector3 de)
        {
            Testing.RetratoTests.CamPos = de;
            Testing.RetratoTests.CamAlvo = alvo;
            yield return T.Espera(1.2f);
            yield return Testing.TelaTests.Print(nome);
            Testing.RetratoTests.CamPos = null;
        }

        private static IEnumerator Luta()
        {
            if (Eu == null)
            {
                T.Ok(false, "personagem");
                yield break;
            }
            // Clearing the defeat key first keeps the tier-11 check below meaningful. It also
            // means the later wait for the key can only pass through this kill.
            Abertura.Chaves.Desliga("helheim_mae_derrotada");
            Eu.UnequipAllItems();
            Eu.GetInventory().RemoveAll();
            RetratoTests.LimpaChefe("Helheim_MaeDaNinhada");
            Objetos.RemoveTudo();
            Templo.Abre();
            // Holds the time of day at 0.5 until the last step. The night photo briefly switches
            // it to 0.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            // God mode keeps the player alive through the fight and the sap. Each yield break
            // after this point switches it and the time override back off.
            Eu.SetGodMode(true);
            T.Ok(!Progresso.Liberado(11), "tier 11 fechado com a Mae viva");
            MaeDaNinhada.GiroDoNinho();
            yield return Vai(MaeDaNinhada.NoNinho(8f, 22f) + Vector3.up * 2f);
            Raid.Recolhe(Anel.Ninho(), 120f);

            // 1. o Ovo Primordial no Ninho e os objetos quebraveis em volta
            yield return T.EsperaAte(() => UnityEngine.Object.FindObjectsByType<OvoPrimordial>(FindObjectsSortMode.None).Length > 0, 25f, "Ovo Primordial no Ninho");
            // Counts destructibles within 26 units of the nest center, leaving out brood eggs. The
            // number is only logged and is not asserted.
            var objetos = 0;
            foreach (var d in UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
            {
                if (d != null && Vector3.Distance(d.transform.position, Anel.Ninho()) < 26f && d.GetComponent<OvoDaNinhada>() == null) objetos++;
            }
            T.Nota("objetos quebraveis dentro do Ninho: " + objetos);
            yield return Foto("mae-1-ninho", Anel.Ninho() + Vector3.up * 3f, MaeDaNinhada.NoNinho(10f, 26f) + Vector3.up * 9f);

            // 1b. sem geleias, a Mae nao acorda; com 3, acorda e consome tudo
            var ovos = UnityEngine.Object.FindObjectsByType<OvoPrimordial>(FindObjectsSortMode.None);
            // With no Primordial Egg, the fight cannot start, so the overrides are restored and
            // the coroutine ends.
            if (ovos.Length == 0) { Eu.SetGodMode(false); EnvMan.instance.m_debugTimeOfDay = false; yield break; }
            var ovo = ovos[0];
            // Both parts must hold: Interact returns true, yet no boss appears while the player
            // carries no jellies.
            T.Ok(ovo.Interact(Eu, false, false) && Mae() == null, "sem geleias, o ovo nao chama ninguem");
            // The jellies are added by prefab name. The later consumption check counts by the name
            // "Geleia da Ninhada" instead.
            Eu.GetInventory().AddItem("Helheim_GeleiaDaNinhada", 3, 1, 0, 0L, "", false, false);
            ovo.Interact(Eu, false, false);
            yield return T.EsperaAte(() => Mae() != null, 10f, "a Mae desperta");
            var mae = Mae();
            if (mae == null) { Eu.SetGodMode(false); EnvMan.instance.m_debugTimeOfDay = false; yield break; }
            // Disabling the AI keeps the boss in place. The photo cameras are placed relative to
            // its position and facing, so it must not move.
            mae.GetComponent<BaseAI>().enabled = false;
            T.Nota("Mae: vida " + mae.GetMaxHealth().ToString("0") + ", escala " + mae.transform.localScale.x.ToString("0.0") + "; visual: " + VisualDaMae.Relato);
            T.Ok(mae.GetMaxHealth() >= 110000f, "vida de chefe");
            T.Ok(mae.IsBoss(), "e chefe (barra de chefe)");
            T.Igual(0, Eu.GetInventory().CountItems("Geleia da Ninhada", -1, true), "as 3 geleias foram consumidas");
            // The search includes inactive children, and any child whose name starts with the
            // prefix counts. At least two are required.
            var ovosNasCostas = 0;
            foreach (var parte in mae.GetComponentsInChildren<Transform>(true))
            {
                if (parte.name.StartsWith("Helheim_OvoNasCostas")) ovosNasCostas++;
            }
            T.Ok(ovosNasCostas >= 2, "ovos nas costas (" + ovosNasCostas + ")");
            yield return T.Espera(2f);
            // The position and axes are captured once and reused for all four shots. For example,
            // the front camera sits 15 units ahead, 4 to the right and 6 up from the boss.
            var mp = mae.transform.position;
            var mfw = mae.transform.forward;
            var mr = mae.transform.right;
            var centro = mp + Vector3.up * 4f;
            yield return Foto("mae-2-frente", centro, mp + mfw * 15f + mr * 4f + Vector3.up * 6f);
            yield return Foto("mae-3-lado", centro, mp + mr * 16f + Vector3.up * 5f);
            yield return Foto("mae-4-costas", centro, mp - mfw * 15f + mr * 3f + Vector3.up * 8f);
            // Time 0 gives the night shot from the same front angle, and the time is then set back
            // to 0.5.
            EnvMan.instance.m_debugTime = 0f;
            yield return T.Espera(1.5f);
            yield return Foto("mae-5-noite", centro, mp + mfw * 15f + mr * 4f + Vector3.up * 6f);
            EnvMan.instance.m_debugTime = 0.5f;

            // 2. a postura em 66%: 4 ovos, e o primeiro chocado rende um Carrapatinho
            var carrapatos0 = Conta("Helheim_Carrapato");
            mae.SetHealth(mae.GetMaxHealth() * 0.6f);
            yield return T.EsperaAte(() => UnityEngine.Object.FindObjectsByType<OvoDaNinhada>(FindObjectsSortMode.None).Length >= 4, 8f, "66%: os ovos da postura");
            yield return T.EsperaAte(() => Conta("Helheim_Carrapato") > carrapatos0, 13f, "um ovo choca um Carrapato");
            yield return Foto("mae-6-postura", Anel.Ninho() + Vector3.up * 2f, MaeDaNinhada.NoNinho(0f, -24f) + Vector3.up * 12f);

            // 3. os ovos: todos precisam cair
            foreach (var o in UnityEngine.Object.FindObjectsByType<OvoDaNinhada>(FindObjectsSortMode.None))
            {
                // Each egg takes 6000 blunt damage at tool tier 10 from the player. Eggs without a
                // Destructible are skipped by the null-conditional.
                var d = new HitData();
                d.m_damage.m_blunt = 6000f;
                d.m_point = o.transform.position;
                d.m_toolTier = 10;
                d.SetAttacker(Eu);
                o.GetComponent<Destructible>()?.Damage(d);
            }
            yield return T.EsperaAte(() => UnityEngine.Object.FindObjectsByType<OvoDaNinhada>(FindObjectsSortMode.None).Length == 0, 5f, "os ovos quebram");
            T.Nota("passo: ovos quebrados");
            Raid.Recolhe(Anel.Ninho(), 120f);

            // 4. 33%: a seiva que corrompe
            var pontoNoNinho = MaeDaNinhada.NoNinho(6f, 4f);
            // The point is set 0.3 above the ground height. Both the rigidbody and the transform
            // are moved, with velocity zeroed, so physics does not carry the player away from the
            // sap.
            pontoNoNinho.y = ZoneSystem.instance.GetGroundHeight(pontoNoNinho) + 0.3f;
            Eu.m_body.position = pontoNoNinho;
            Eu.m_body.velocity = Vector3.zero;
            Eu.transform.position = pontoNoNinho;
            // Corruption starts at 10, and health drops to 30%, below 33%. The condition then
            // needs at least 11 more corruption within 15 seconds to reach 21.
            Corrupcao.Corrupcao.Define(Eu, 10f);
            mae.SetHealth(mae.GetMaxHealth() * 0.3f);
            yield return T.EsperaAte(() => Corrupcao.Corrupcao.Valor(Eu) >= 21f, 15f, "33%: a seiva corrompe quem fica nela");
            T.Nota("passo: seiva");

            // 5. 0%: morte e a recompensa visivel
            var hd = new HitData();
            // Generic damage of 1e9 is far beyond the boss's 110000-plus health, so this single
            // hit kills it.
            hd.m_damage.m_damage = 1e9f;
            hd.m_point = mae.GetCenterPoint();
            hd.SetAttacker(Eu);
            mae.Damage(hd);
            T.Nota("passo: golpe de morte");
            yield return T.EsperaAte(() => Chaves.Tem("helheim_mae_derrotada"), 10f, "Mae derrotada marca o mundo");
            T.Ok(Progresso.Liberado(11), "Mae morta libera o tier 11 no mercador");
            // Scans every ItemDrop for the trophy prefab name. The first match ends the wait.
            yield return T.EsperaAte(() =>
            {
                foreach (var it in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                {
                    if (Utils.GetPrefabName(it.gameObject) == "Helheim_TrofeuMae") return true;
                }
                return false;
            }, 10f, "trofeu da Mae no chao");
            T.Nota("passo: trofeu");

            // 6. o posto avancado e a pedra da chefia
            yield return T.EsperaAte(() => Objetos.Acha(MaeDaNinhada.PortalDoPosto(), TipoObjeto.PortalPosto10, 12f) != null
                && Objetos.Acha(MaeDaNinhada.PortalDoPostoNoAcampamento(), TipoObjeto.PortalPostoCamp10, 12f) != null, 10f, "posto avancado: portais criados");
            yield return T.EsperaAte(() => Perto<TeleportWorld>(MaeDaNinhada.PortalDoPosto(), 6f) != null, 15f, "portal do posto carregado");
            // The lambda's result is not kept, so the portal is looked up again. When it is still
            // missing, the travel check is skipped.
            var portal = Perto<TeleportWorld>(MaeDaNinhada.PortalDoPosto(), 6f);
            if (portal != null)
            {
                portal.Teleport(Eu);
                yield return T.EsperaAte(() => Eu.IsTeleporting(), 5f, "teleporte do posto comeca");
                yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "chega ao acampamento");
                yield return T.Espera(2f);
                // Arrival counts when the player ends within 15 units of the camp-side portal.
                T.Ok(Vector3.Distance(Eu.transform.position, MaeDaNinhada.PortalDoPostoNoAcampamento()) < 15f, "posto avancado leva ao acampamento");
            }
            yield return T.EsperaAte(() => Perto<ItemStand>(MaeDaNinhada.PedraDaMae(), 6f) != null, 15f, "Pedra da Mae carregada");
            var pedra = Perto<ItemStand>(MaeDaNinhada.PedraDaMae(), 6f);
            if (pedra != null)
            {
                // The trophy is found by its drop prefab name and hung on the stand with UseItem.
                // Interact on the stand then picks the power.
                Eu.GetInventory().AddItem("Helheim_TrofeuMae", 1, 1, 0, 0L, "", false, false);
                var trofeu = Eu.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Helheim_TrofeuMae");
                pedra.UseItem(Eu, trofeu);
                yield return T.EsperaAte(() => pedra.HaveAttachment(), 5f, "trofeu pendurado na Pedra da Mae");
                pedra.Interact(Eu, false, false);
                yield return T.EsperaAte(() => Eu.GetGuardianPowerName() == "GP_Helheim_InstintoDaNinhada", 10f, "poder escolhido na Pedra da Mae");

                // o poder funciona: ativa e mede o ganho de velocidade
                Eu.m_guardianPowerCooldown = 0f;
                Eu.StartGuardianPower();
                yield return T.EsperaAte(() => Eu.GetSEMan().HaveStatusEffect("GP_Helheim_InstintoDaNinhada".GetStableHashCode()), 6f, "Instinto da Ninhada ativo");
                // ApplyStatusEffectSpeedMods adjusts mult in place, starting from 1. The value
                // read is therefore the net speed factor, and anything above 1.1 is a gain of more
                // than 10%.
                var mult = 1f;
                Eu.GetSEMan().ApplyStatusEffectSpeedMods(ref mult, Vector3.forward);
                T.Ok(mult > 1.1f, "Instinto da Ninhada: velocidade x" + mult.ToString("0.00"));
                yield return Testing.TelaTests.Print("mae-7-pedra");
                Eu.GetSEMan().RemoveStatusEffect("GP_Helheim_InstintoDaNinhada".GetStableHashCode(), true);
            }
            // Resets corruption, gear, god mode and the time override. This leaves the player in a
            // neutral state for later tests.
            Corrupcao.Corrupcao.Define(Eu, 0f);
            Eu.UnequipAllItems();
            Eu.GetInventory().RemoveAll();
            Eu.SetGodMode(false);
            EnvMan.instance.m_debugTimeOfDay = false;
        }

        /// <summary>
        /// Returns the first component of the type within raio of p, or null.
        /// FindObjectsSortMode.None gives no defined order, so the match is arbitrary when several
        /// lie in range.
        /// </summary>
        private static TComponente Perto<TComponente>(Vector3 p, float raio) where TComponente : Component
        {
            foreach (var c in UnityEngine.Object.FindObjectsByType<TComponente>(FindObjectsSortMode.None))
            {
                if (c != null && Vector3.Distance(c.transform.position, p) < raio) return c;
            }
            return null;
        }
    }
}
