/*
 * Measures a strong late-game player in one coroutine, Poder. It moves to the middle of tier 9 and
 * sets level 70 with a fixed point split through reflection. It also raises every skill to 100,
 * spawns gear through console commands and equips four armor pieces. It logs health, armor and a
 * table of armor reduction. It then swings each melee weapon three times at a frozen Guardiao
 * dummy and reports the minimum, median and maximum damage per hit. A Harmony prefix on
 * Character.ApplyDamage cancels creature damage to the local player only when that player is named
 * MMOTEST.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using CysaNia.Criaturas;
using UnityEngine;

namespace CysaNia.Testing
{
    /// <summary>
    /// Mede o jogador de nivel 70 com o melhor das Miticas: vida, armadura e dano por golpe.
    /// </summary>
    internal static class MedidaTests
    {
        internal static void Registrar()
        {
            T.Registrar("medidahel", "poder do jogador com o melhor das Miticas", Poder);
        }

        private static Player Eu { get { return Player.m_localPlayer; } }

        /// <summary>
        /// Runs a console command with both flags of TryRunCommand set to true.
        /// </summary>
        private static void Comando(string c)
        {
            Console.instance.TryRunCommand(c, true, true);
        }

        private static IEnumerator Poder()
        {
            if (Eu == null) { T.Ok(false, "personagem"); yield break; }
            // The midpoint of tier 9's start and end bounds. For example, bounds of 1000 and 1400
            // give 1200.
            var meio = (Mundo.Anel.InicioDoTier(9) + Mundo.Anel.FimDoTier(9)) * 0.5f;
            Viagem.Rota.Leva(Eu, Mundo.Anel.PontoNoMeio(meio) + Vector3.up * 2f);
            yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "teleporte");
            yield return T.Espera(2f);
            Abertura.Raid.Recolhe(Eu.transform.position, 150f);
            Eu.SetGodMode(true);

            // nivel 70: reparte 50/40/0/10, como o jogador faria
            var ptype = AccessTools.TypeByName("ValheimMMO.Progression.PlayerProgress");
            // The progress type is found by name and read through reflection. When Get cannot be
            // resolved, prog is null, and the level and point split are skipped.
            var prog = AccessTools.Method(ptype, "Get", new Type[] { typeof(Player) })?.Invoke(null, new object[] { Eu });
            if (prog != null)
            {
                AccessTools.Field(ptype, "Level").SetValue(prog, 70);
                AccessTools.Field(ptype, "Xp").SetValue(prog, 0L);
                var total = (int)AccessTools.Property(ptype, "TotalPoints").GetValue(prog);
                // spent is the array object held in the field, so writing into it changes the
                // progress object before SaveTo. Rounding is absorbed by CON: a total of 210 gives
                // VIT 105, RES 84 and CON 21.
                var spent = (int[])AccessTools.Field(ptype, "Spent").GetValue(prog);
                spent[0] = Mathf.RoundToInt(total * 0.50f); // VIT
                spent[1] = Mathf.RoundToInt(total * 0.40f); // RES
                spent[2] = 0;
                spent[3] = total - spent[0] - spent[1];     // CON
                AccessTools.Method(ptype, "SaveTo", new Type[] { typeof(Player) })?.Invoke(prog, new object[] { Eu });
                T.Nota("nivel 70: " + total + " pontos -> VIT " + spent[0] + ", RES " + spent[1] + ", CON " + spent[3]);
            }
            foreach (Skills.SkillType sk in Enum.GetValues(typeof(Skills.SkillType)))
            {
                // None and All are not real skills and are skipped. Every other skill is raised by
                // its lowercased enum name.
                if (sk == Skills.SkillType.None || sk == Skills.SkillType.All) continue;
                Eu.GetSkills().CheatRaiseSkill(sk.ToString().ToLowerInvariant(), 100f, false);
            }

            // as reliquias das Miticas, como itens reais
            Eu.UnequipAllItems();
            Eu.GetInventory().RemoveAll();
            Comando("myth_kit norte 15");
            Comando("myth_armas norte 15");
            yield return T.EsperaAte(() => Eu.GetInventory().GetAllItems().Count > 6, 15f, "reliquias chegam");
            yield return T.Espera(1f);
            // Equips these four pieces by drop prefab name. A piece that did not arrive is skipped
            // without a note.
            var pecas = new[] { "HelmetDNHeavy", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs", "CapeDeepNorth" };
            foreach (var nome in pecas)
            {
                var item = Eu.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == nome);
                if (item != null) Eu.EquipItem(item);
            }
            yield return T.Espera(3f);
            var vida = Eu.GetMaxHealth();
            var armadura = Eu.GetBodyArmor();
            T.Nota("JOGADOR: vida " + vida.ToString("0") + ", stamina " + Eu.GetMaxStamina().ToString("0")
                + ", armadura " + armadura.ToString("0"));
            // Each raw hit is reduced by ApplyArmor against the body armor. It is logged with its
            // share of max health, formatted as a percentage.
            foreach (var bruto in new[] { 100f, 150f, 200f, 250f, 300f, 400f, 500f, 700f })
            {
                var liquido = HitData.DamageTypes.ApplyArmor(bruto, armadura);
                T.Nota("  golpe bruto " + bruto.ToString("0") + " -> " + liquido.ToString("0") + " de dano ("
                    + (liquido / vida).ToString("P0") + " da vida)");
            }

            // o alvo: um Guardiao congelado a um passo do jogador
            var frente = Eu.transform.position + Eu.transform.forward * 1.8f;
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Helheim_Guardiao"),
                frente, Quaternion.LookRotation(-Eu.transform.forward));
            var boneco = go.GetComponent<Character>();
            go.GetComponent<BaseAI>().enabled = false;
            boneco.m_damageModifiers = default(HitData.DamageModifiers); // sem resistencias: mede o golpe do jogador
            yield return T.Espera(1f);
            // The million health is set after the one-second pause. It is large enough that three
            // hits per weapon never kill the dummy.
            boneco.SetMaxHealth(1000000f);
            boneco.SetHealth(1000000f);

            // cada arma que nao e de arco, besta ou magia, 3 golpes no boneco
            var armas = Eu.GetInventory().GetAllItems().FindAll(i => i.IsWeapon()
                && i.m_shared.m_skillType != Skills.SkillType.Bows
                && i.m_shared.m_skillType != Skills.SkillType.Crossbows
                && i.m_shared.m_skillType != Skills.SkillType.ElementalMagic
                && i.m_shared.m_skillType != Skills.SkillType.BloodMagic);
            var resultados = new List<float>();
            foreach (var arma in armas)
            {
                Eu.EquipItem(arma);
                yield return T.Espera(1.2f);
                var soma = 0f;
                var golpes = 0;
                for (var i = 0; i < 3; i++)
                {
                    // Before each swing, the dummy is moved back to 1.8 units ahead, with its
                    // rigidbody velocity zeroed. Knockback from the previous hit would otherwise
                    // leave it out of reach.
                    var frenteAntes = Eu.transform.position + Eu.transform.forward * 1.8f;
                    var corpoBoneco = boneco.GetComponent<Rigidbody>();
                    if (corpoBoneco != null) { corpoBoneco.position = frenteAntes; corpoBoneco.velocity = Vector3.zero; }
                    boneco.transform.position = frenteAntes;
                    yield return T.Espera(0.3f);
                    Eu.SetLookDir((boneco.transform.position - Eu.transform.position).normalized);
                    Eu.AddStamina(999f); // sem stamina o golpe nao sai e o boneco nunca leva dano
                    // Damage is the health lost over 1.6 seconds. Swings that cost no health are
                    // not counted, so hits of 300 and 340 with one miss average 320 and report
                    // 2/3.
                    var vidaAntes = boneco.GetHealth();
                    Eu.StartAttack(null, false);
                    yield return T.Espera(1.6f);
                    var perdeu = vidaAntes - boneco.GetHealth();
                    if (perdeu > 0f) { soma += perdeu; golpes++; }
                }
                var media = golpes > 0 ? soma / golpes : 0f;
                // Weapons that never landed a hit are logged but left out of the summary.
                if (media > 0f) resultados.Add(media);
                T.Nota("  " + (arma.m_dropPrefab != null ? arma.m_dropPrefab.name : "") + ": "
                    + media.ToString("0") + " por golpe (" + golpes + "/3 acertos), dano nominal "
                    + arma.GetDamage().GetTotalDamage().ToString("0"));
            }
            // After the ascending sort, the median is taken at index Count/2. With 5 results that
            // is index 2, and with 4 it is also index 2, the upper of the two middle values.
            resultados.Sort();
            if (resultados.Count > 0)
                T.Nota("DANO POR GOLPE: minimo " + resultados[0].ToString("0")
                    + ", mediana " + resultados[resultados.Count / 2].ToString("0")
                    + ", maximo " + resultados[resultados.Count - 1].ToString("0"));
            T.Ok(resultados.Count > 0, "algum golpe medido");

            // Ownership is claimed before ZNetScene.Destroy removes the dummy.
            go.GetComponent<ZNetView>().ClaimOwnership();
            ZNetScene.instance.Destroy(go);
            Eu.UnequipAllItems();
            Eu.GetInventory().RemoveAll();
            Eu.SetGodMode(false);
        }
    }

    // o jogador MMOTEST nao leva dano das Criaturas
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class Character_ApplyDamage_TesteProtecaoPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip ApplyDamage. This happens only for the local player
        /// named MMOTEST hit by an attacker that Criaturas.Def recognizes. A null hit or a null
        /// attacker lets the damage through.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            var p = __instance as Player;
            if (p == null || p != Player.m_localPlayer || p.GetPlayerName() != "MMOTEST") return true;
            var atacante = hit?.GetAttacker();
            return atacante == null || Criaturas.Criaturas.Def(atacante) == null;
        }
    }
}
