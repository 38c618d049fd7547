/*
 * Tests the Helheim items: material registration, crafting stations, the scaled gear lines and
 * their recipes, four-piece sets, on-hit effects of the Sepulcral and tier weapons, purification
 * items, and the Adagas Cruzadas integration. Four helpers cover the common steps. They read a
 * prefab's shared item data, add and equip an item, spawn a creature with 100000 health, and build
 * a slash hit attributed to the player. Tests that equip or spawn something undo it in finally,
 * because the game is booted once for all tests.
 */
using System.Linq;
using CysaNia.Itens;
using CysaNia.Mundo;
using UnityEngine;
using Xunit;

namespace LorviRo.Tests
{
    public class ItensTests
    {
        /// <summary>
        /// Reads the shared data from the item prefab in ObjectDB, so the values are those
        /// registered at boot.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;

        private static ItemDrop.ItemData Equipa(Player eu, string prefab)
        {
            // The item returned by AddItem is equipped and returned so the caller can inspect or
            // unequip it.
            var it = eu.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
            eu.EquipItem(it);
            return it;
        }

        private static Character Nasce(string prefab, Vector3 onde)
        {
            var c = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), onde, Quaternion.identity).GetComponent<Character>();
            // Max and current health are set to 100000 so test hits never kill the creature by
            // accident and damage stays measurable.
            c.SetMaxHealth(100000f); c.SetHealth(100000f);
            return c;
        }

        private static HitData Golpe(Player eu, float dano)
        {
            var h = new HitData();
            h.m_damage.m_slash = dano;
            // The hit carries the player as attacker, so the effects of the player's equipped
            // weapon can apply to it.
            h.SetAttacker(eu);
            return h;
        }

        // The twenty materials are in the database and the scene with their names, stacks and weights.
        [Fact]
        public void Materiais_registrados_com_nome_pilha_e_peso()
        {
            Jogo.Inicia();
            // Exactly twenty material definitions are expected.
            Assert.Equal(20, Materiais.Defs.Length);
            foreach (var d in Materiais.Defs)
            {
                var s = Shared(d.Prefab);
                // Name, stack size and weight are compared as one tuple.
                Assert.Equal((d.Nome, d.Pilha, d.Peso), (s.m_name, s.m_maxStackSize, s.m_weight));
                Assert.NotNull(ZNetScene.instance.GetPrefab(d.Prefab));
            }
        }

        // The forge is the Helheim recipes' station, the furnace melts sepulchral ore with corrupted bone, the vein exists.
        [Fact]
        public void Estacoes_forja_fornalha_e_veio()
        {
            Jogo.Inicia();
            Assert.Same(ZNetScene.instance.GetPrefab("Helheim_Forja").GetComponent<CraftingStation>(), Forja.Estacao);
            var fornalha = ZNetScene.instance.GetPrefab("Helheim_Fornalha").GetComponent<Smelter>();
            Assert.Equal("Helheim_OssoCorrompido", fornalha.m_fuelItem.name);
            // The furnace must hold a conversion from sepulchral ore to sepulchral iron.
            Assert.Contains(fornalha.m_conversion, c => c.m_from.name == "Helheim_MinerioSepulcral" && c.m_to.name == "Helheim_FerroSepulcral");
            Assert.NotNull(ZNetScene.instance.GetPrefab("Helheim_VeioSepulcral"));
            // Every recipe named with the Recipe_Helheim_ prefix must use the forge.
            Assert.All(ObjectDB.instance.m_recipes.Where(r => r.name.StartsWith("Recipe_Helheim_")), r => Assert.Same(Forja.Estacao, r.m_craftingStation));
        }

        // Every piece of the four lines, with the base's numbers times the (edited) multipliers, and its recipe.
        [Fact]
        public void Equipamento_das_quatro_linhas_escalado_com_receita()
        {
            Jogo.Inicia();
            // Counts the definitions whose prefab is registered; all 100 must be present.
            Assert.Equal(100, Equipamento.Defs.Count(d => ObjectDB.instance.GetItemPrefab(d.Prefab) != null));
            // Reads 1.5 from the config file written by Jogo.Inicia, not the default.
            Assert.Equal(1.5f, CysaNia.Cfg.EquipDano.Value);
            // 90 base slash × 1.5 config × 1.12 = 151.2, checked to two decimals.
            Assert.Equal(90f * 1.5f * 1.12f, Shared("Helheim_EspadaDaNinhada").m_damages.m_slash, 2);
            // For the tier-11 helm, 30 base armour × 1.3 × 1.12 × 1.12 = 48.9216.
            Assert.Equal(30f * 1.3f * 1.12f * 1.12f, Shared(Equipamento.PrefabDe("Elmo", 11)).m_armor, 2);
            Assert.All(Equipamento.Defs, d => Assert.Contains(ObjectDB.instance.m_recipes, r => r.name == "Recipe_" + d.Prefab));
            // DefaultValue is read rather than Value, so this checks the shipped catalogue entry:
            // tier 10, price 75000.
            Assert.Contains("Helheim_EspadaDaNinhada=10:75000", (string)CysaNia.Cfg.LojaCatalogo.DefaultValue);
        }

        // The four pieces of a line carry its set; worn together they give its effect, three do not.
        [Fact]
        public void Conjunto_de_quatro_pecas_da_o_efeito()
        {
            Jogo.Inicia();
            var eu = Player.m_localPlayer;
            var elmo = Shared("Helheim_ElmoSepulcral");
            // The helm carries the heavy tier-9 set name and a set size of 4.
            Assert.Equal((Conjuntos.NomeDoSet(Conjunto.Pesado, 9), 4), (elmo.m_setName, elmo.m_setSize));
            Assert.NotNull(elmo.m_setStatusEffect);
            try
            {
                // Three pieces are equipped first, and the set effect must stay off until the cape
                // makes four.
                foreach (var chave in new[] { "Elmo", "Peitoral", "Grevas" }) Equipa(eu, Equipamento.PrefabDe(chave, 9));
                Assert.False(Conjuntos.ComConjunto(eu));
                Equipa(eu, Equipamento.PrefabDe("Capa", 9));
                Assert.True(Conjuntos.ComConjunto(eu));
            }
            finally { eu.UnequipAllItems(); eu.GetInventory().RemoveAll(); }
        }

        // A Sepulcral hit lights the Black Flame on the target (with the drain in the ring), the flame burns a share
        // of the damage over its time, and the mark it writes shows the fire on the target.
        [Fact]
        public void Chama_negra_acende_queima_e_aparece()
        {
            Jogo.Inicia();
            var eu = Player.m_localPlayer;
            var volta = eu.transform.position;
            // The player stands 40 m into the ring, where hits drain corruption.
            eu.transform.position = Anel.PontoNoMeio(40f);
            var alvo = Nasce("Draugr", eu.transform.position + Vector3.forward * 3f);
            try
            {
                Equipa(eu, "Helheim_EspadaSepulcral");
                // Corruption is zeroed so that afterwards it must equal DrenoCorrupcao alone, to
                // three decimals.
                CysaNia.Corrupcao.Corrupcao.Define(eu, 0f);
                float vida = alvo.GetHealth();
                alvo.Damage(Golpe(eu, 100f));
                Assert.NotNull(alvo.GetSEMan().GetStatusEffect(SE_ChamaNegra.Hash));
                Assert.Equal(CysaNia.Cfg.DrenoCorrupcao.Value, CysaNia.Corrupcao.Corrupcao.Valor(eu), 3);
                // The flame's ZDO value must be a time later than the current network time.
                Assert.True(alvo.m_nview.GetZDO().GetFloat(SE_ChamaNegra.ChaveZdo) > ZNet.instance.GetTimeSeconds());
                GameHost.Run(1f);
                Assert.Contains(alvo.GetComponentsInChildren<Transform>(true), t => t.name == "Helheim_Queimando");
                // Frames run for the flame's configured duration plus one second, so it has burned
                // out.
                GameHost.Run(CysaNia.Cfg.ChamaNegraSegundos.Value + 1f);
                // Total loss is the 100 hit plus 100 × ChamaNegraDano, to whole units; with a
                // share of 0.3 the target loses 130.
                Assert.Equal(100f + 100f * CysaNia.Cfg.ChamaNegraDano.Value, vida - alvo.GetHealth(), 0);
            }
            finally { eu.UnequipAllItems(); eu.GetInventory().RemoveAll(); ZNetScene.instance.Destroy(alvo.gameObject); eu.transform.position = volta; CysaNia.Corrupcao.Corrupcao.Define(eu, 0f); }
        }

        // Tier 10 infests (and the larvae jump at death), tier 11 charges and discharges, tier 12 hits harder with corruption.
        [Fact]
        public void Tracos_infestacao_sobrecarga_e_pacto()
        {
            Jogo.Inicia();
            var eu = Player.m_localPlayer;
            var perto = eu.transform.position + Vector3.right * 30f;
            var alvo = Nasce("Draugr", perto);
            var vizinho = Nasce("Draugr", perto + Vector3.forward * 2f);
            try
            {
                Equipa(eu, Equipamento.PrefabDe("Espada", 10));
                alvo.Damage(Golpe(eu, 50f));
                Assert.NotNull(alvo.GetSEMan().GetStatusEffect(SE_Larvas.Hash));
                // Setting health to zero kills the target, and the larvae must then reach the
                // neighbour 2 m away.
                alvo.SetHealth(0f);
                Assert.NotNull(vizinho.GetSEMan().GetStatusEffect(SE_Larvas.Hash));

                eu.UnequipAllItems();
                Equipa(eu, Equipamento.PrefabDe("Espada", 11));
                // Carga is static, so it is reset before this part, and the Descargas count is
                // kept as a baseline.
                Tracos.Carga = 0;
                int descargas = Tracos.Descargas;
                // With SobrecargaGolpes at 5, five hits leave a charge of 5. The sixth hit adds
                // one discharge and resets the charge to 0.
                for (int i = 0; i < CysaNia.Cfg.SobrecargaGolpes.Value; i++) vizinho.Damage(Golpe(eu, 10f));
                Assert.Equal(CysaNia.Cfg.SobrecargaGolpes.Value, Tracos.Carga);
                vizinho.Damage(Golpe(eu, 10f));
                Assert.Equal((descargas + 1, 0), (Tracos.Descargas, Tracos.Carga));

                eu.UnequipAllItems();
                Equipa(eu, Equipamento.PrefabDe("Espada", 12));
                // With corruption at 50, the tier-12 hit must come out scaled by 1 + PactoMaximo ×
                // 0.5; with PactoMaximo 0.4, a 100 hit becomes 120.
                CysaNia.Corrupcao.Corrupcao.Define(eu, 50f);
                var golpe = Golpe(eu, 100f);
                vizinho.Damage(golpe);
                // The HitData is changed in place, so the boosted damage can be read from the
                // object that was passed in.
                Assert.Equal(100f * (1f + CysaNia.Cfg.PactoMaximo.Value * 0.5f), golpe.m_damage.m_slash, 2);
            }
            finally
            {
                eu.UnequipAllItems(); eu.GetInventory().RemoveAll(); CysaNia.Corrupcao.Corrupcao.Define(eu, 0f);
                // The Unity null check skips a creature that is already destroyed.
                foreach (var c in new[] { alvo, vizinho }) if (c != null) ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        // The lantern and the mead are forged; the brazier is on the hammer; drinking purifies and a held lantern
        // is a lantern nearby, and both cut the corruption gained.
        [Fact]
        public void Purificacao_lanterna_hidromel_e_braseiro()
        {
            Jogo.Inicia();
            var eu = Player.m_localPlayer;
            // The lantern and the mead recipes must both be made at the Helheim forge.
            foreach (var item in new[] { Luz.Lanterna, "Helheim_HidromelPurificacao" })
                Assert.Same(Forja.Estacao, ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_" + item).m_craftingStation);
            // The brazier must be among the hammer's build pieces.
            Assert.Contains(Shared("Hammer").m_buildPieces.m_pieces, p => p.name == Luz.Braseiro);
            try
            {
                // The gain multiplier with no purification is the baseline for both comparisons.
                float livre = CysaNia.Corrupcao.Corrupcao.MultiplicadorDeGanho(eu);
                var hidromel = eu.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Helheim_HidromelPurificacao"), 1);
                Assert.True(eu.ConsumeItem(eu.GetInventory(), hidromel));
                Assert.True(Luz.Purificado(eu));
                float comHidromel = CysaNia.Corrupcao.Corrupcao.MultiplicadorDeGanho(eu);
                Assert.True(comHidromel < livre);
                // A held lantern counts as a lantern nearby and lowers the multiplier below the
                // mead-only value, so the two effects stack.
                Equipa(eu, Luz.Lanterna);
                Assert.True(Luz.LanternaPerto(eu));
                Assert.True(CysaNia.Corrupcao.Corrupcao.MultiplicadorDeGanho(eu) < comHidromel);
            }
            finally { eu.UnequipAllItems(); eu.GetInventory().RemoveAll(); eu.GetSEMan().RemoveStatusEffect(Luz.NomePurificado.GetStableHashCode()); }
        }

        // With Adagas Cruzadas present both registry hooks are in, each line has its dagger, and the registry knows them.
        [Fact]
        public void Adagas_cruzadas_reconhecem_as_do_helheim()
        {
            Jogo.Inicia();
            // Both registry hooks must be in place, counted as 2.
            Assert.Equal(2, Adagas.Ganchos);
            foreach (var linha in Equipamento.Linhas)
            {
                // Each line's dagger is found by its tier and must be known to the registry both
                // as item data and by name hash.
                var prefab = ObjectDB.instance.GetItemPrefab(Equipamento.PrefabDe("Adagas", linha.Tier));
                Assert.True(AdagasCruzadas.Combat.DualDaggerRegistry.IsDualDagger(prefab.GetComponent<ItemDrop>().m_itemData));
                Assert.True(AdagasCruzadas.Combat.DualDaggerRegistry.IsDualDaggerHash(prefab.name.GetStableHashCode()));
            }
            // A sword from a Helheim line must not be taken for a dual dagger.
            Assert.False(AdagasCruzadas.Combat.DualDaggerRegistry.IsDualDaggerHash("Helheim_EspadaSepulcral".GetStableHashCode()));
        }
    }
}
