/*
 * Tests the expedition camp across the MMO plug-in: sector unlocking by boss keys and the board's
 * text, the camp's marked merchant and emissary with their catalogue store and prices, the tier-9
 * quest list, and death and mount behaviour inside Helheim. Tests set keys, config values,
 * inventory or the player's position, then undo them in finally blocks, because one booted game is
 * shared. The assembly attribute in Jogo disables parallel tests, so these changes never overlap.
 * Travel goes through Jogo.Viaja, which waits out the teleport cooldown and the landing.
 */
using System.Linq;
using CysaNia.Abertura;
using CysaNia.Acampamento;
using CysaNia.Expedicao;
using CysaNia.Mundo;
using UnityEngine;
using ValheimMMO.Merchant;
using ValheimMMO.Quests;
using Xunit;

namespace LorviRo.Tests
{
    public class AcampamentoTests
    {
        private static Player Eu => Player.m_localPlayer;
        /// <summary>
        /// Returns the first Trader in the scene whose Marca type matches, or null if there is
        /// none. FindObjectsSortMode.None gives no order, so if two share a type either may come
        /// back.
        /// </summary>
        private static Trader Npc(TipoObjeto tipo) => Object.FindObjectsByType<Trader>(FindObjectsSortMode.None).FirstOrDefault(t => Marca.De(t) == tipo);

        // Sectors open in order as the bosses fall, and the board says so.
        [Fact]
        public void Setores_abrem_em_ordem_e_o_quadro_conta()
        {
            Jogo.Inicia();
            // The board is placed 4 m to the player's left so its component exists to build the
            // hover text.
            var quadro = Object.Instantiate(ZNetScene.instance.GetPrefab("Helheim_QuadroDaExpedicao"), Eu.transform.position + Vector3.left * 4f, Quaternion.identity);
            try
            {
                Chaves.Liga("helheim_mae_derrotada");
                // After the first boss key only sector 9 is open and the frontier is 9; the tuple
                // compare checks all three values at once.
                Assert.Equal((true, false, 9), (Progresso.Liberado(9), Progresso.Liberado(10), Progresso.Fronteira()));
                Chaves.Liga("helheim_rei_derrotado");
                // The second key moves the frontier from 9 to 11.
                Assert.Equal(11, Progresso.Fronteira());
                var texto = quadro.GetComponent<QuadroDaExpedicao>().GetHoverText();
                Assert.Contains("Ermos de Ossos</b> — ", texto);
                Assert.Contains("Coração de Helheim: ainda fechado", texto);
                // The frontier line must be the last line of the hover text.
                Assert.EndsWith("Fronteira da expedição: <b>Minas Caídas</b>", texto);
            }
            finally { Chaves.Desliga("helheim_mae_derrotada"); Chaves.Desliga("helheim_rei_derrotado"); ZNetScene.instance.Destroy(quadro); }
        }

        // The camp's residents are marked for the MMO's city and renamed; the marked merchant's open store
        // adds the catalogue of opened tiers at the unit price times the lot; buy and sell prices come from the catalogue.
        [Fact]
        public void Moradores_marcados_e_loja_do_catalogo()
        {
            Jogo.Inicia();
            var volta = Eu.transform.position;
            // A plain Haldor outside the camp acts as a control: its name must stay the game's
            // $npc_haldor, so the renaming touches camp residents only.
            var haldor = Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor"), volta + Vector3.right * 5f, Quaternion.identity).GetComponent<Trader>();
            // The camp is opened by console command before travelling there. The finally block
            // sends the player back.
            Jogo.Comando("helheim abrir");
            Jogo.Viaja("helheim ir");
            try
            {
                // Three seconds of frames pass before the residents are searched for.
                GameHost.Run(3f);
                var mercador = Npc(TipoObjeto.Mercador);
                var emissaria = Npc(TipoObjeto.Emissario);
                Assert.Equal(("Mercador da Expedição", "Emissária da Expedição", "$npc_haldor"), (mercador.m_name, emissaria.m_name, haldor.m_name));
                var z = mercador.GetComponent<ZNetView>().GetZDO();
                // The merchant's ZDO carries the MMO city 9 with the merchant role; the emissary's
                // carries the quests role.
                Assert.Equal((9, "merchant"), (z.GetInt("mmo_city"), z.GetString("mmo_city_role")));
                Assert.Equal("quests", emissaria.GetComponent<ZNetView>().GetZDO().GetString("mmo_city_role"));

                // The merchant's own list has no Helheim items, so the catalogue stock is read
                // from StoreGui while the store is shown.
                Assert.DoesNotContain(mercador.GetAvailableItems(), t => t.m_prefab.name.StartsWith("Helheim_"));
                StoreGui.instance.Show(mercador);
                var estoque = StoreGui.instance.m_itemList.ToList();
                StoreGui.instance.Hide();
                // The sword comes in a lot of 1 at 58000. The mead's price must be 600 per unit
                // times whatever stack it is sold in.
                Assert.Contains(estoque, t => t.m_prefab.name == "Helheim_EspadaSepulcral" && t.m_price == 58000 && t.m_stack == 1);
                var hidromel = estoque.Single(t => t.m_prefab.name == "Helheim_HidromelPurificacao");
                Assert.Equal(600 * hidromel.m_stack, hidromel.m_price);
                // The default catalogue entry for this sword names tier 10, and no boss key is set
                // here, so it is left out.
                Assert.DoesNotContain(estoque, t => t.m_prefab.name == "Helheim_EspadaDaNinhada");
                Assert.Equal(58000, MerchantTable.OuroDe("Helheim_EspadaSepulcral"));
                Assert.Equal(300, MerchantSellUI.PrecoDeVenda("Helheim_OssoCorrompido"));
                Assert.Equal(65000, MerchantSellUI.PrecoDeVenda("Helheim_TrofeuRei"));
                var precos = CysaNia.Cfg.LojaPrecosVenda.Value;
                // Although the config adds a sell price of 20000, the sword sells for 58000 times
                // the MMO's MerchantSellCap, truncated to int. The next line restores the setting.
                CysaNia.Cfg.LojaPrecosVenda.Value = precos + ",Helheim_EspadaSepulcral=20000";
                Assert.Equal((int)(58000 * ValheimMMO.Config.ModConfig.MerchantSellCap.Value), MerchantSellUI.PrecoDeVenda("Helheim_EspadaSepulcral"));
                CysaNia.Cfg.LojaPrecosVenda.Value = precos;
            }
            finally { ZNetScene.instance.Destroy(haldor.gameObject); Jogo.Viaja("helheim voltar"); }
        }

        // The tier-9 emissary's quests are the expedition's three, the same all day, with their state kept;
        // loading the player drops the cached ones; no hunt for tier 9; the window's title; tiers 9..12 are named Helheim.
        [Fact]
        public void Missoes_do_helheim_no_tier_9()
        {
            Jogo.Inicia();
            QuestSystem.EnsureLoaded(Eu);
            // Every active quest is abandoned so the day's list starts with nothing accepted.
            foreach (var q in QuestSystem._active.ToList()) QuestSystem.Abandon(Eu, q, out _);
            var hoje = QuestSystem.TodayFor(Eu, 9);
            Assert.Equal(3, hoje.Count);
            Assert.All(hoje, q => Assert.StartsWith("Helheim_", q.Target));
            // The three quests come in the order kill, delivery, kill.
            Assert.Equal(new[] { QuestKind.Kill, QuestKind.Delivery, QuestKind.Kill }, hoje.Select(q => q.Kind));
            // A second call gives the same targets, so the list holds for the day.
            Assert.Equal(hoje.Select(q => q.Target), QuestSystem.TodayFor(Eu, 9).Select(q => q.Target));
            Assert.True(QuestSystem.Accept(Eu, hoje[0], out _));
            Assert.True(QuestSystem.TodayFor(Eu, 9)[0].Accepted);
            QuestSystem.Abandon(Eu, hoje[0], out _);
            // Accept and abandon leave the cached objects in place; the same instance comes back.
            Assert.Same(hoje[1], QuestSystem.TodayFor(Eu, 9)[1]);
            var perfil = new ZPackage();
            Eu.Save(perfil);
            // A save and load round trip through a ZPackage drops the cached list, so the next
            // call builds new objects.
            Eu.Load(new ZPackage(perfil.GetArray()));
            Assert.NotSame(hoje[1], QuestSystem.TodayFor(Eu, 9)[1]);
            // Tier 9 has no hunt, while tier 8 keeps one.
            Assert.Null(ValheimMMO.Hunts.HuntSystem.For(9));
            Assert.NotNull(ValheimMMO.Hunts.HuntSystem.For(8));
            QuestNpcUI.Open(9);
            Assert.Equal("MISSÕES: EXPEDIÇÃO A HELHEIM", QuestNpcUI._win.Title.text);
            QuestNpcUI.Close();
            // Tier 12 is named Helheim while tier 4 keeps Mountain.
            Assert.Equal(("Helheim", "Mountain"), (ValheimMMO.Cities.BiomeTiers.Name(12), ValheimMMO.Cities.BiomeTiers.Name(4)));
        }
    }

    public class ExpedicaoTests
    {
        private static Player Eu => Player.m_localPlayer;

        // Dying in Helheim leaves no tombstone and loses no item, skill or XP, and the player comes back at the camp.
        [Fact]
        public void Morte_no_helheim_sem_perda_e_volta_ao_acampamento()
        {
            Jogo.Inicia();
            var volta = Eu.transform.position;
            // Known amounts are set up (10 wood, swords at 40, 500 saved XP) so that any loss on
            // death shows in the asserts.
            Eu.GetInventory().RemoveAll();
            Eu.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 10);
            Eu.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 40f;
            var xp = ValheimMMO.Progression.PlayerProgress.Get(Eu);
            xp.Xp = 500; xp.Save();
            // Tombstones are counted before the death to compare afterwards.
            int lapides = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Length;
            Eu.transform.position = Anel.PontoNoMeio(150f);
            Eu.OnDeath();
            // Eu is a property, so each check reads the current local player, which may be null
            // during the respawn; the wait is up to 30 s.
            Assert.True(Jogo.Espera(() => Eu != null && !Eu.IsDead(), 30f));
            try
            {
                Assert.Equal(lapides, Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Length);
                Assert.Equal(10, Eu.GetInventory().CountItems("$item_wood"));
                Assert.Equal(40f, Eu.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
                Assert.Equal(500, ValheimMMO.Progression.PlayerProgress.Get(Eu).Xp);
                // After the respawn the player must be within 30 m of the camp on the XZ plane.
                Assert.True(Utils.DistanceXZ(Eu.transform.position, Anel.Acampamento()) < 30f);
            }
            finally { Eu.GetInventory().RemoveAll(); Eu.transform.position = volta; }
        }

        // Equipping the reins in Helheim calls the tier's mount at its speed and mounts the player; it takes no
        // damage; left too far behind it comes back beside the player; it goes without the reins.
        [Fact]
        public void Redeas_chamam_a_montaria_que_nao_apanha()
        {
            Jogo.Inicia();
            var volta = Eu.transform.position;
            // The player is placed 130 m into the ring, where the mount is expected to be of tier
            // 10.
            Eu.transform.position = Anel.PontoNoMeio(130f);
            try
            {
                var redeas = Eu.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Helheim_RedeasNinhada"), 1);
                Eu.EquipItem(redeas);
                Assert.True(Jogo.Espera(() => Eu.IsRiding(), 6f));
                var montaria = Montaria.DoJogador(Eu);
                var c = montaria.GetComponent<Character>();
                // The mount's run speed must equal the tier-10 speed to two decimals.
                Assert.Equal(Montaria.Velocidade(10), c.m_runSpeed, 2);
                float vida = c.GetHealth();
                var golpe = new HitData();
                golpe.m_damage.m_slash = 500f;
                // A 500 slash hit with no attacker must leave the mount's health unchanged.
                c.Damage(golpe);
                Assert.Equal(vida, c.GetHealth());
                Eu.StopDoodadControl();
                // After dismounting, the player is moved the configured mount distance plus 20 m,
                // so the mount is beyond the limit.
                Eu.transform.position += Vector3.right * (CysaNia.Cfg.MontariaDistancia.Value + 20f);
                // The mount must be replaced by a different instance within 10 m of the player,
                // not merely moved.
                Assert.True(Jogo.Espera(() => Montaria.DoJogador(Eu) is { } m && m != montaria && Vector3.Distance(m.transform.position, Eu.transform.position) < 10f, 5f));
                Eu.UnequipItem(redeas);
                // Once the reins are unequipped, no mount may remain for the player within 5 s.
                Assert.True(Jogo.Espera(() => Montaria.DoJogador(Eu) == null, 5f));
            }
            finally { Eu.StopDoodadControl(); Eu.UnequipAllItems(); Eu.GetInventory().RemoveAll(); Eu.transform.position = volta; }
        }
    }
}
