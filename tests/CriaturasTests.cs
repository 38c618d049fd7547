/*
 * Tests of Helheim creature prefabs and of the corruption meter. CriaturasTests spawns creatures
 * near the player with Nasce, checks prefab values, hit scaling, loot and visual attachments, and
 * destroys the creatures in finally. CorrupcaoTests moves the player between ring, camp and
 * outside, fixes the time of day through EnvMan's debug fields, sets the meter with
 * Corrupcao.Define, and reads it back after simulated seconds via Corre.
 */
using System.Linq;
using CysaNia.Corrupcao;
using CysaNia.Mundo;
using UnityEngine;
using Xunit;

namespace LorviRo.Tests
{
    public class CriaturasTests
    {
        private static GameObject Nasce(string prefab, Vector3 onde)
            => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), onde, Quaternion.identity);

        // After ZNetScene.Awake each creature is a registered prefab with its Def's name, the health of the
        // VidaEDano the user edited, and its boss parts; the base prefab is left as it was.
        [Fact]
        public void Prefabs_das_criaturas_seguem_as_defs_e_a_config()
        {
            Jogo.Inicia();
            var carnical = ZNetScene.instance.GetPrefab("Helheim_Carnical").GetComponent<Character>();
            Assert.Equal("Carniçal Pálido", carnical.m_name);
            // Health values the test expects from the edited VidaEDano config.
            Assert.Equal(3100f, carnical.m_health);
            Assert.Equal(1900f, ZNetScene.instance.GetPrefab("Helheim_Arqueiro").GetComponent<Character>().m_health);
            Assert.Equal(100f, ZNetScene.instance.GetPrefab("Draugr").GetComponent<Character>().m_health);
            var rei = ZNetScene.instance.GetPrefab("Helheim_ReiSemOlhos");
            Assert.True(rei.GetComponent<Character>().m_boss);
            Assert.Equal("helheim_rei_derrotado", rei.GetComponent<Character>().m_defeatSetGlobalKey);
            Assert.NotNull(rei.GetComponent<CysaNia.Chefes.LutaDoRei>());
        }

        // A Helheim attacker's hit is scaled by its Def, another's is not; a Helheim creature with no drops
        // rolls its Def's loot.
        [Fact]
        public void Golpe_escalado_e_saque_da_def()
        {
            Jogo.Inicia();
            var perto = Player.m_localPlayer.transform.position + Vector3.right * 20f;
            var alvo = Nasce("Draugr", perto).GetComponent<Character>();
            var carnical = Nasce("Helheim_Carnical", perto + Vector3.right * 3f).GetComponent<Character>();
            var draugr = Nasce("Draugr", perto + Vector3.left * 3f).GetComponent<Character>();
            // Huge health, so repeated test hits never kill the target.
            alvo.SetMaxHealth(100000f); alvo.SetHealth(100000f);
            // Health lost from one 10-slash hit attributed to atacante.
            float Perde(Character atacante)
            {
                float antes = alvo.GetHealth();
                var golpe = new HitData();
                golpe.m_damage.m_slash = 10f;
                golpe.SetAttacker(atacante);
                alvo.Damage(golpe);
                return antes - alvo.GetHealth();
            }
            try
            {
                // The vanilla Draugr's hit arrives unscaled, checked to two decimals.
                Assert.Equal(10f, Perde(draugr), 2);
                // 10 × 260 / 60 ≈ 43.33, checked to one decimal.
                Assert.Equal(10f * 260f / 60f, Perde(carnical), 1);
                var saque = carnical.GetComponent<CharacterDrop>().GenerateDropList();
                // The Def's loot must include one or two Helheim_OssoCorrompido.
                Assert.Contains(saque, kv => kv.Key.name == "Helheim_OssoCorrompido" && kv.Value >= 1 && kv.Value <= 2);
            }
            finally { foreach (var c in new[] { alvo, carnical, draugr }) ZNetScene.instance.Destroy(c.gameObject); }
        }

        // A Helheim creature wakes with its heat aura, a ghost does not; a tier 11 creature holds its recoloured
        // weapon copy in hand, in its style's tone; a Sepulcral chest burns on the bones it covers and the flames go
        // when it comes off.
        [Fact]
        public void Aura_de_calor_e_chama_negra_no_equipamento()
        {
            Jogo.Inicia();
            var perto = Player.m_localPlayer.transform.position + Vector3.back * 20f;
            var carnical = Nasce("Helheim_Carnical", perto);
            var espectro = Nasce("Helheim_Espectro", perto);
            var mineiro = Nasce("Helheim_Mineiro", perto);
            // Searches inactive children too, so an aura that is present but disabled still
            // counts.
            bool Aura(GameObject g) => g.GetComponentsInChildren<Transform>(true).Any(t => t.name == CysaNia.Criaturas.AuraDeCalor.Nome);
            try
            {
                Assert.True(Aura(carnical));
                Assert.False(Aura(espectro));

                // Time for the Mineiro's visual equipment to be attached.
                GameHost.Run(0.3f);
                var vis = mineiro.GetComponent<VisEquipment>();
                Assert.Equal("HelheimT11_Draugr_claws", vis.m_rightItem);
                Assert.NotNull(vis.m_rightItemInstance);
                var cor = vis.m_rightItemInstance.GetComponentInChildren<MeshRenderer>().material.color;
                var tom = CysaNia.Criaturas.Visual.De("Helheim_Mineiro").TomDoEquipamento;
                // The expected colour is gray scaled channel by channel by the style's tone, so
                // gray's 0.5 red and a tone red of 0.8 would give 0.4; only r and b are compared.
                Assert.Equal(Color.gray.r * tom.r, cor.r, 3);
                Assert.Equal(Color.gray.b * tom.b, cor.b, 3);

                var eu = Player.m_localPlayer;
                var peito = eu.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Helheim_PeitoralSepulcral"), 1);
                eu.EquipItem(peito);
                // The flames are looked for under the Spine1 bone.
                var spine1 = eu.GetComponentsInChildren<Transform>(true).First(t => t.name == "Spine1");
                Assert.NotNull(spine1.Find(CysaNia.Criaturas.AuraDeCalor.Nome));
                eu.UnequipItem(peito);
                // One frame lets the unequip remove the flames before the second look.
                GameHost.Frame(0.1f);
                Assert.Null(spine1.Find(CysaNia.Criaturas.AuraDeCalor.Nome));
                eu.GetInventory().RemoveAll();
            }
            finally { ZNetScene.instance.Destroy(carnical); ZNetScene.instance.Destroy(espectro); ZNetScene.instance.Destroy(mineiro); }
        }
    }

    public class CorrupcaoTests
    {
        /// <summary>
        /// Advances simulated time and returns the local player's meter.
        /// </summary>
        private static float Corre(float segundos)
        {
            GameHost.Run(segundos);
            return Corrupcao.Valor(Player.m_localPlayer);
        }

        // In the ring it rises by the base rate times the tier's (three times at night with no light in hand);
        // it falls in the camp and outside Helheim; it is 0 with the feature off.
        [Fact]
        public void Medidor_sobe_no_anel_e_desce_no_acampamento_e_fora()
        {
            Jogo.Inicia();
            var eu = Player.m_localPlayer;
            var volta = eu.transform.position;
            var env = EnvMan.instance;
            // Debug time 0.5 (midday) gives the day rate; 0 below gives night.
            env.m_debugTimeOfDay = true; env.m_debugTime = 0.5f;
            try
            {
                eu.transform.position = Anel.PontoNoMeio(150f);
                Corrupcao.Define(eu, 0f);
                // 10 s × 0.2 × 1.25 = 2.5, ±0.3.
                Assert.InRange(Corre(10f), 10 * 0.2f * 1.25f - 0.3f, 10 * 0.2f * 1.25f + 0.3f);
                env.m_debugTime = 0f;
                Corrupcao.Define(eu, 0f);
                // At night with no light: 2.5 × 3 = 7.5, ±0.8.
                Assert.InRange(Corre(10f), 10 * 0.2f * 1.25f * 3f - 0.8f, 10 * 0.2f * 1.25f * 3f + 0.8f);
                env.m_debugTime = 0.5f;
                eu.transform.position = Anel.Acampamento() + Vector3.right * 8f;
                Corrupcao.Define(eu, 50f);
                // In the camp, 50 falls to 35 in 5 s, 3 per second, ±3.1.
                Assert.InRange(Corre(5f), 50f - 15f - 3.1f, 50f - 15f + 3.1f);
                eu.transform.position = volta;
                Corrupcao.Define(eu, 50f);
                // Outside Helheim, 50 falls to 40 in 5 s, 2 per second, ±2.1.
                Assert.InRange(Corre(5f), 50f - 10f - 2.1f, 50f - 10f + 2.1f);
                CysaNia.Cfg.CorrupcaoAtiva.Value = false;
                // The meter left near 40 must read 0 once the feature is off.
                Assert.Equal(0f, Corre(2f));
            }
            finally { CysaNia.Cfg.CorrupcaoAtiva.Value = true; env.m_debugTimeOfDay = false; eu.transform.position = volta; Corrupcao.Define(eu, 0f); }
        }

        // The status effect shows the value; regen falls from 50 and food health from 75; at 100 the player
        // bleeds and the Eco comes; a Helheim creature's hit adds PorGolpe; death resets it.
        [Fact]
        public void Efeitos_por_estagio_golpe_e_morte()
        {
            Jogo.Inicia();
            var eu = Player.m_localPlayer;
            var volta = eu.transform.position;
            // Looked up by the stable hash of its name, as ObjectDB keys effects.
            var se = ObjectDB.instance.GetStatusEffect("Helheim_Corrupcao".GetStableHashCode());
            Assert.NotNull(se);
            var env = EnvMan.instance;
            env.m_debugTimeOfDay = true; env.m_debugTime = 0.5f;
            var carnical = Object.Instantiate(ZNetScene.instance.GetPrefab("Helheim_Carnical"), Anel.PontoNoMeio(151f), Quaternion.identity).GetComponent<Character>();
            try
            {
                eu.transform.position = Anel.PontoNoMeio(150f);
                eu.SetGodMode(true);
                Corrupcao.Define(eu, 60f);
                // A little over a second for the status effect to be applied and its text updated.
                GameHost.Run(1.1f);
                var ativo = (SE_Stats)eu.GetSEMan().GetStatusEffect(se.NameHash());
                Assert.Equal($"{Corrupcao.Valor(eu):0}%", ativo.GetIconText());
                // At 60, past the 50 stage, stamina regen multiplier is 0.75.
                Assert.Equal(0.75f, ativo.m_staminaRegenMultiplier);
                eu.GetTotalFoodValue(out float hp60, out _, out _);
                Corrupcao.Define(eu, 80f);
                eu.GetTotalFoodValue(out float hp80, out _, out _);
                // Food health at 80 must be 0.8 of its value at 60.
                Assert.Equal(hp60 * 0.8f, hp80, 3);

                float antes = Corrupcao.Valor(eu);
                var golpe = new HitData();
                golpe.m_damage.m_slash = 1f;
                golpe.SetAttacker(carnical);
                eu.Damage(golpe);
                // One Carniçal hit must add exactly CorrupcaoGolpe, to two decimals.
                Assert.Equal(antes + CysaNia.Cfg.CorrupcaoGolpe.Value, Corrupcao.Valor(eu), 2);

                eu.SetGodMode(false);
                eu.SetHealth(eu.GetMaxHealth());
                // At 100 with god mode off, 21 seconds must cost health and bring an Eco near the
                // player.
                Corrupcao.Define(eu, 100f);
                float vida = eu.GetHealth();
                GameHost.Run(21f);
                Assert.True(eu.GetHealth() < vida);
                Assert.NotNull(CysaNia.Corrupcao.Eco.Vivo(eu.transform.position));
                eu.OnDeath();
                Assert.Equal(0f, Corrupcao.Valor(eu));
            }
            finally
            {
                env.m_debugTimeOfDay = false;
                ZNetScene.instance.Destroy(carnical.gameObject);
                // Renasce brings the player back at the starting position after the death above.
                Jogo.Renasce(volta);
            }
        }
    }
}
