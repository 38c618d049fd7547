/*
 * xUnit tests of the temple opening and its camp objects, run inside a live game session rather
 * than on isolated classes. A test starts the game with Jogo.Inicia, drives it through "helheim"
 * console commands and travel, lets game time pass with GameHost.Run or polls with Jogo.Espera,
 * then asserts on global keys, ZDOs, the message HUD and the inventory. The two classes share no
 * fields; their shared state is the world itself. So most tests reset with "helheim resetar"
 * before acting, and undo what they changed in finally: stone items, the random event, config,
 * inventory or position.
 */
using System.Linq;
using CysaNia.Abertura;
using UnityEngine;
using Xunit;

namespace LorviRo.Tests
{
    public class AberturaTests
    {
        /// <summary>
        /// Reads a world-wide global key; the tests watch helheim_invasao and helheim_aberto
        /// through it.
        /// </summary>
        private static bool Chave(string k) => ZoneSystem.instance.GetGlobalKey(k);

        // With the eight temple stones lit, the server's frame starts the invasion.
        [Fact]
        public void Oito_pedras_acesas_comecam_a_invasao()
        {
            Jogo.Inicia();
            // Resetting first stops a key or stone left set by an earlier test from starting the
            // invasion early.
            Jogo.Comando("helheim resetar");
            Jogo.Viaja("helheim voltar");
            var pedras = Templo.ZdosDasPedras();
            // Exactly eight stones are required: Take(7) fills all but one, and pedras[7] below is
            // the last.
            Assert.Equal(8, pedras.Count);
            try
            {
                // Writing s_item straight into seven ZDOs lights them with no player involved;
                // three seconds later the invasion must still be off, so seven of eight is below
                // the threshold.
                foreach (var z in pedras.Take(7)) z.Set(ZDOVars.s_item, "TrophyDeer");
                GameHost.Run(3f);
                Assert.False(Chave("helheim_invasao"));
                // The eighth trophy is offered by the player, so the stone keeps it as the game does.
                var eu = Player.m_localPlayer;
                // AddItem returns the new ItemData, which is handed to the stand; UseItem must
                // accept it.
                Assert.True(ZNetScene.instance.FindInstance(pedras[7]).GetComponentInChildren<ItemStand>().UseItem(eu, eu.GetInventory().AddItem("TrophyFader", 1)));
                // The state command reports both lit and found stones, and the exact sentence is
                // asserted.
                Assert.Contains("Pedras do templo: 8 de 8 acesas (8 encontradas).", Jogo.Comando("helheim estado"));
                // The key is polled through Jogo.Espera rather than read once, and the result must
                // be true.
                Assert.True(Jogo.Espera(() => Chave("helheim_invasao"), 5f));
                // Both out values are discarded; only whether the temple portal exists is checked.
                Assert.True(Chaves.PortalDoTemplo(out _, out _));
                // With no current event the ?. gives null, so the equality fails.
                Assert.Equal(Raid.Nome, RandEventSystem.instance.GetCurrentRandomEvent()?.m_name);
                Assert.Contains("As oito pedras despertam. Algo atravessa a borda do mundo...", MessageHud.instance.m_messages);
            }
            finally
            {
                // Every stone is cleared, including the one the player offered, and the event is
                // reset so later tests do not start inside the raid.
                foreach (var z in pedras) z.Set(ZDOVars.s_item, "");
                RandEventSystem.instance.ResetRandomEvent();
                Jogo.Comando("helheim resetar");
            }
        }

        // The raid sends its waves by the temple portal, and at its end the portal opens, the leftovers go and
        // the players nearby get the prize.
        [Fact]
        public void Raid_manda_ondas_e_no_fim_abre_o_portal_e_premia()
        {
            Jogo.Inicia();
            Jogo.Comando("helheim resetar");
            var eu = Player.m_localPlayer;
            // An empty inventory makes the prize sums below exact.
            eu.GetInventory().RemoveAll();
            // A one-minute raid lets it finish within the 120 passed to Jogo.Espera below; finally
            // sets it back to 10.
            CysaNia.Cfg.RaidMinutos.Value = 1f;
            try
            {
                Jogo.Comando("helheim invasao");
                int carnicais = 0;
                Assert.True(Jogo.Espera(() =>
                {
                    // The count keeps the highest number seen on any poll, because the raiders are
                    // gone once the raid ends. Only those within 150 of the player count.
                    carnicais = Mathf.Max(carnicais, Character.GetAllCharacters().Count(c => c.name.StartsWith("Helheim_Carnical") && Utils.DistanceXZ(c.transform.position, Player.m_localPlayer.transform.position) < 150f));
                    return Chave("helheim_aberto");
                }, 120f), string.Join("\n", Jogo.Log.Where(l => l.Contains("Raid") || l.Contains("Abertura") || l.Contains("Message")).TakeLast(30)));
                Assert.True(carnicais > 0);
                // One more second passes before checking that no raider is left near the portal.
                GameHost.Run(1f);
                Assert.True(Chaves.PortalDoTemplo(out var portal, out _));
                Assert.DoesNotContain(Character.GetAllCharacters(), c => c.name.StartsWith("Helheim_Carnical") && Vector3.Distance(c.transform.position, portal) < 150f);
                var inv = eu.GetInventory();
                // Stacks are summed over all slots, so a prize split across slots still totals 3,
                // 10 and 2.
                Assert.Equal(3, inv.GetAllItems().Where(i => i.m_dropPrefab?.name == "Helheim_HidromelPurificacao").Sum(i => i.m_stack));
                Assert.Equal(10, inv.GetAllItems().Where(i => i.m_dropPrefab?.name == "Helheim_OssoCorrompido").Sum(i => i.m_stack));
                Assert.Equal(2, inv.GetAllItems().Where(i => i.m_dropPrefab?.name == "Helheim_EssenciaSombria").Sum(i => i.m_stack));
            }
            finally
            {
                CysaNia.Cfg.RaidMinutos.Value = 10f;
                eu.GetInventory().RemoveAll();
                Jogo.Comando("helheim resetar");
            }
        }
    }
}

namespace LorviRo.Tests
{
    public class ObjetosTests
    {
        /// <summary>
        /// Scans every ZDO held by ZDOMan and keeps those whose mark is anything but Nenhum.
        /// </summary>
        private static System.Collections.Generic.List<ZDO> Marcados()
            => ZDOMan.instance.m_objectsByID.Values.Where(z => Marca.De(z) != TipoObjeto.Nenhum).ToList();

        /// <summary>
        /// Gives the first loaded component of type T with the given mark, or null when none has
        /// it.
        /// </summary>
        private static T Instancia<T>(TipoObjeto tipo) where T : Component
            => Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(c => Marca.De(c) == tipo);

        // The open camp's objects are persistent marked ZDOs; "resetar" removes them and clears the keys.
        [Fact]
        public void Abertura_garante_os_objetos_e_resetar_os_remove()
        {
            Jogo.Inicia();
            Jogo.Comando("helheim resetar");
            Jogo.Comando("helheim abrir");
            GameHost.Run(3f);
            var tipos = Marcados().Select(Marca.De).ToList();
            // Right after opening, the PortalPosto9 object is absent; it appears only once
            // helheim_rei_derrotado is set below.
            Assert.DoesNotContain(TipoObjeto.PortalPosto9, tipos);
            Chaves.Liga("helheim_rei_derrotado");
            GameHost.Run(3f);
            tipos = Marcados().Select(Marca.De).ToList();
            // The key is cleared straight after the read, so the later reset check does not depend
            // on it.
            Chaves.Desliga("helheim_rei_derrotado");
            foreach (var t in new[] { TipoObjeto.PortalPosto9, TipoObjeto.PortalPostoCamp9, TipoObjeto.PortalAcampamento, TipoObjeto.Fogueira, TipoObjeto.Bau, TipoObjeto.Forja,
                TipoObjeto.Fornalha, TipoObjeto.Trono, TipoObjeto.Braseiro, TipoObjeto.Mercador, TipoObjeto.Emissario, TipoObjeto.QuadroDaExpedicao })
                Assert.True(tipos.Contains(t), t + " em " + string.Join(",", tipos));
            Assert.All(Marcados(), z => Assert.True(z.Persistent));
            // The command returns its output lines, and one must begin with "Abertura desfeita".
            Assert.Contains(Jogo.Comando("helheim resetar"), l => l.StartsWith("Abertura desfeita"));
            GameHost.Run(0.5f);
            Assert.Empty(Marcados());
            Assert.False(ZoneSystem.instance.GetGlobalKey("helheim_aberto"));
        }

        // The temple portal is sealed until open, then leads to the camp and back.
        [Fact]
        public void Portal_do_templo_selado_depois_leva_ao_acampamento_e_volta()
        {
            Jogo.Inicia();
            var eu = Player.m_localPlayer;
            Jogo.Comando("helheim resetar");
            Jogo.Viaja("helheim voltar");
            try
            {
                Jogo.Comando("helheim invasao");
                GameHost.Run(3f);
                var templo = Instancia<TeleportWorld>(TipoObjeto.PortalTemplo);
                Assert.NotNull(templo);
                // Before opening, the temple portal has no target, so the teleport below must not
                // start.
                Assert.False(templo.HaveTarget());
                var antes = eu.transform.position;
                templo.Teleport(eu);
                Assert.False(eu.IsTeleporting());
                Assert.Contains("O portal está selado. Sobreviva à invasão.", MessageHud.instance.m_messages);

                Jogo.Comando("helheim abrir");
                GameHost.Run(3f);
                Assert.True(templo.HaveTarget());
                templo.Teleport(eu);
                // The wait's result is not asserted; the distance check that follows decides the
                // test.
                Jogo.Espera(() => !eu.IsTeleporting());
                Assert.True(Vector3.Distance(eu.transform.position, CysaNia.Mundo.Anel.Acampamento()) < 30f);
                GameHost.Run(2.5f);
                Instancia<TeleportWorld>(TipoObjeto.PortalAcampamento).Teleport(eu);
                Jogo.Espera(() => !eu.IsTeleporting());
                Assert.True(Vector3.Distance(eu.transform.position, templo.transform.position) < 30f);
            }
            finally
            {
                RandEventSystem.instance.ResetRandomEvent();
                Jogo.Comando("helheim resetar");
                Jogo.Viaja("helheim voltar");
            }
        }

        // An ordinary portal pair that the game links, with ends on the two sides of radius 10,500, refuses the walk in.
        [Fact]
        public void Portais_comuns_nao_atravessam_o_abismo()
        {
            Jogo.Inicia();
            var eu = Player.m_localPlayer;
            var volta = eu.transform.position;
            var prefab = ZNetScene.instance.GetPrefab("portal_wood");
            var aqui = Object.Instantiate(prefab, eu.transform.position + Vector3.forward * 8f, Quaternion.identity).GetComponent<TeleportWorld>();
            // The second portal is placed by CysaNia.Mundo.Anel.PontoNoMeio(90f).
            var la = Object.Instantiate(prefab, CysaNia.Mundo.Anel.PontoNoMeio(90f), Quaternion.identity).GetComponent<TeleportWorld>();
            try
            {
                // The same tag on both ends is what lets the game link them; 2.5 seconds are then
                // run before the walk in.
                aqui.SetText("casa"); la.SetText("casa");
                GameHost.Run(2.5f);
                eu.transform.position = aqui.transform.position;
                GameHost.Run(1f);
                // If the player is still within one unit of the entry portal, no teleport
                // happened.
                Assert.True(Vector3.Distance(eu.transform.position, aqui.transform.position) < 1f);
                Assert.Contains("Portais comuns não atravessam o abismo. Use o portal do templo.", MessageHud.instance.m_messages);
            }
            finally { ZNetScene.instance.Destroy(aqui.gameObject); ZNetScene.instance.Destroy(la.gameObject); eu.transform.position = volta; }
        }

        // A marked object takes no damage and cannot be removed; the camp fire never runs out, the arena braziers do.
        [Fact]
        public void Objetos_marcados_protegidos_e_fogueira_infinita()
        {
            Jogo.Inicia();
            Jogo.Comando("helheim abrir");
            Jogo.Viaja("helheim ir");
            try
            {
                GameHost.Run(3f);
                var bau = Instancia<WearNTear>(TipoObjeto.Bau);
                float vida = bau.GetHealth();
                var golpe = new HitData();
                // A 5000 blunt hit; the chest's health must be unchanged afterwards.
                golpe.m_damage.m_blunt = 5000f;
                bau.Damage(golpe);
                Assert.Equal(vida, bau.GetHealth());
                Assert.False(bau.GetComponent<Piece>().CanBeRemoved());
                bau.Remove();
                GameHost.Run(0.5f);
                // Unity's overloaded != reports a destroyed object as null, so this proves Remove
                // left the chest in place.
                Assert.True(bau != null);
                Assert.True(Instancia<Fireplace>(TipoObjeto.Fogueira).m_infiniteFuel);
            }
            finally { Jogo.Viaja("helheim voltar"); }
        }
    }
}
