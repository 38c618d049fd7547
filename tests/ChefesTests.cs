/*
 * Integration tests for the four Helheim boss fights and the parts they share, driven through
 * GameHost's simulated time. Each fight test calls NaArena, which opens Helheim, places an
 * invulnerable player near an arena with natural spawning off, and returns the arena's altar. The
 * test then offers items to that altar and moves the boss across its phase thresholds with
 * SetHealth. After each step it advances time and checks adds, effects and the defeat key. Fim
 * undoes the global state the test changed and runs in finally, so a failed assertion still leaves
 * the world usable for the next test.
 */
using System.Linq;
using CysaNia.Chefes;
using CysaNia.Mundo;
using UnityEngine;
using Xunit;

namespace LorviRo.Tests
{
    public class ChefesTests
    {
        /// <summary>
        /// Evaluated on every access, not cached, so it always refers to whichever local player
        /// exists at that moment.
        /// </summary>
        private static Player Eu => Player.m_localPlayer;

        /// <summary>Opens Helheim, stands the player beside the arena and lets its objects load; returns the offering object.</summary>
        private static T NaArena<T>(Vector3 arena) where T : Component
        {
            Jogo.Inicia();
            Jogo.Comando("helheim abrir");
            // Puts the player 12 m along +x from the arena centre, then snaps the height to the
            // terrain so they neither sink nor fall when the zone loads.
            var lugar = arena + Vector3.right * 12f;
            lugar.y = ZoneSystem.instance.GetGroundHeight(lugar);
            Eu.transform.position = lugar;
            // God mode keeps the player alive through every phase, and m_nospawn stops natural
            // spawns so creature counts near the arena reflect only what the boss summons.
            Eu.SetGodMode(true);
            SpawnSystem.m_nospawn = true;
            // Three simulated seconds let the zone around the new position load its objects before
            // they are searched.
            GameHost.Run(3f);
            // Picks the component of type T nearest the arena centre; First throws if none has
            // loaded, which fails the test at setup.
            return Object.FindObjectsByType<T>(FindObjectsSortMode.None).OrderBy(t => Vector3.Distance(t.transform.position, arena)).First();
        }

        /// <summary>
        /// Returns null when no living instance exists, which is how the tests check that a boss
        /// has not woken.
        /// </summary>
        private static Character Vivo(string prefab) => Character.GetAllCharacters().FirstOrDefault(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab);
        /// <summary>
        /// Counts only living characters strictly inside raio of perto; tests take a count before a
        /// phase and compare it afterwards.
        /// </summary>
        private static int Quantos(string prefab, Vector3 perto, float raio) => Character.GetAllCharacters().Count(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab && Vector3.Distance(c.transform.position, perto) < raio);
        private static void Oferta(string material, int n) => Eu.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(material), n);

        /// <summary>
        /// Resets what the fight tests change: god mode, the spawn switch, inventory, every
        /// non-player character, the defeat key, corruption and the player's position.
        /// </summary>
        private static void Fim(string chave, Vector3 volta)
        {
            Eu.SetGodMode(false);
            SpawnSystem.m_nospawn = false;
            Eu.GetInventory().RemoveAll();
            // The list is copied first so destroying characters does not alter the sequence being
            // iterated.
            foreach (var c in Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer()).ToList()) ZNetScene.instance.Destroy(c.gameObject);
            // Removing the defeat key lets the same boss test run again in the same world.
            ZoneSystem.instance.RemoveGlobalKey(chave);
            CysaNia.Corrupcao.Corrupcao.Define(Eu, 0f);
            Eu.transform.position = volta;
            // Half a second lets the destroys and the move take effect before the next test
            // starts.
            GameHost.Run(0.5f);
        }

        // The Empty Throne takes three Empty Eyes and wakes the King (not with fewer, not twice); at 66% the
        // arena braziers go out and four Carniçais come, at 33% his shout corrupts; his death sets his key; his
        // stone takes his trophy and gives his power.
        [Fact]
        public void Rei_sem_olhos_do_trono_a_pedra()
        {
            Jogo.Inicia();
            // Starting position, handed to Fim so the player is returned there.
            var volta = Player.m_localPlayer.transform.position;
            var trono = NaArena<TronoVazio>(Anel.Arena());
            try
            {
                // Two eyes, one short of the offering, must leave the King asleep.
                Oferta("Helheim_OlhoVazio", 2);
                trono.Interact(Eu, false, false);
                Assert.Null(Vivo(ReiSemOlhos.Prefab));
                // The third eye makes three in the inventory, enough to wake him.
                Oferta("Helheim_OlhoVazio", 1);
                trono.Interact(Eu, false, false);
                var rei = Vivo(ReiSemOlhos.Prefab);
                Assert.NotNull(rei);
                // Checked by display name while the items were added by prefab name; zero means
                // all three were taken.
                Assert.Equal(0, Eu.GetInventory().CountItems("Olho Vazio"));
                // A fresh full offering while the King is awake must be refused with the message
                // checked below.
                Oferta("Helheim_OlhoVazio", 3);
                trono.Interact(Eu, false, false);
                Assert.Contains("O Rei já está desperto.", MessageHud.instance.m_messages);

                // Braziers are Fireplaces whose Marca.De tag is TipoObjeto.Braseiro and that lie
                // within 45 m of the King.
                var braseiros = Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None).Where(f => CysaNia.Abertura.Marca.De(f.m_nview) == CysaNia.Abertura.TipoObjeto.Braseiro && Vector3.Distance(f.transform.position, rei.transform.position) < 45f).ToList();
                Assert.NotEmpty(braseiros);
                // Baseline count within 20 m, so the later check measures exactly the four
                // summoned.
                int carnicais = Quantos("Helheim_Carnical", rei.transform.position, 20f);
                // 60% is below the 66% threshold but above 33%, so only the first phase fires.
                rei.SetHealth(rei.GetMaxHealth() * 0.6f);
                GameHost.Run(1f);
                Assert.All(braseiros, f => Assert.Equal(0f, f.GetFuel()));
                Assert.Equal(carnicais + 4, Quantos("Helheim_Carnical", rei.transform.position, 20f));

                // Standing 5 m from the King with corruption zeroed isolates what the shout adds.
                Eu.transform.position = rei.transform.position + Vector3.forward * 5f;
                CysaNia.Corrupcao.Corrupcao.Define(Eu, 0f);
                // 30% crosses the 33% threshold; four seconds leave time for the shout to land.
                rei.SetHealth(rei.GetMaxHealth() * 0.3f);
                GameHost.Run(4f);
                // A lower bound, so other corruption gained during the wait does not fail the
                // check.
                Assert.True(CysaNia.Corrupcao.Corrupcao.Valor(Eu) >= 15f);

                // The key is checked without advancing time, so the death must set it at once.
                rei.SetHealth(0f);
                Assert.True(ZoneSystem.instance.GetGlobalKey(ReiSemOlhos.ChaveDerrotado));

                // The stone is spawned beside the player instead of being found in the world.
                var pedra = Object.Instantiate(ZNetScene.instance.GetPrefab(ReiSemOlhos.PrefabPedra), Eu.transform.position + Vector3.back * 3f, Quaternion.identity);
                var suporte = pedra.GetComponentInChildren<ItemStand>();
                var trofeu = Eu.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Helheim_TrofeuRei"), 1);
                // UseItem places the trophy on the stand; the Interact that follows claims the
                // power.
                Assert.True(suporte.UseItem(Eu, trofeu));
                suporte.Interact(Eu, false, false);
                Assert.Equal(ReiSemOlhos.NomePoder, Eu.GetGuardianPowerName());
                ZNetScene.instance.Destroy(pedra);
            }
            finally { Fim(ReiSemOlhos.ChaveDerrotado, volta); }
        }

        // The Primordial Egg takes three jellies and wakes the Mother; at 66% four eggs hatch ticks (two at most
        // each) while she lives; at 33% her sap pools hurt and corrupt the player on them; her death sets her key.
        [Fact]
        public void Mae_da_ninhada_ovos_seiva_e_chave()
        {
            Jogo.Inicia();
            var volta = Player.m_localPlayer.transform.position;
            var ovo = NaArena<OvoPrimordial>(Anel.Ninho());
            try
            {
                // Exactly three jellies, the full offering.
                Oferta("Helheim_GeleiaDaNinhada", 3);
                ovo.Interact(Eu, false, false);
                var mae = Vivo(MaeDaNinhada.Prefab);
                Assert.NotNull(mae);
                mae.SetHealth(mae.GetMaxHealth() * 0.6f);
                GameHost.Run(1f);
                // The eggs are captured right after the 66% phase, so the later check follows
                // these same eggs.
                var ovos = Object.FindObjectsByType<OvoDaNinhada>(FindObjectsSortMode.None);
                Assert.Equal(MaeDaNinhada.OvosNaPostura, ovos.Length);
                // A minute lets every egg hatch; each must then have one or two ticks within 3 m.
                GameHost.Run(60f);
                Assert.All(ovos, o => Assert.InRange(Quantos("Helheim_Carrapato", o.transform.position, 3f), 1, 2));

                // God mode off so the sap's damage shows in health.
                Eu.SetGodMode(false);
                Eu.SetHealth(Eu.GetMaxHealth());
                Eu.transform.position = mae.transform.position + Vector3.forward * 6f;
                CysaNia.Corrupcao.Corrupcao.Define(Eu, 0f);
                float vida = Eu.GetHealth();
                mae.SetHealth(mae.GetMaxHealth() * 0.3f);
                GameHost.Run(5f);
                Assert.True(CysaNia.Corrupcao.Corrupcao.Valor(Eu) >= MaeDaNinhada.CorrupcaoDaSeiva);
                // Health must fall by at least GolpeDaSeiva of max health; the 0.01 absorbs float
                // error.
                Assert.True(Eu.GetHealth() <= vida - Eu.GetMaxHealth() * MaeDaNinhada.GolpeDaSeiva + 0.01f);
                // God mode back on before the kill, as Fim expects.
                Eu.SetGodMode(true);

                mae.SetHealth(0f);
                Assert.True(ZoneSystem.instance.GetGlobalKey(MaeDaNinhada.ChaveDerrotada));
            }
            finally { Fim(MaeDaNinhada.ChaveDerrotada, volta); }
        }

        // The Primordial Anvil takes three molten cores and wakes the Forger; at 66% apprentices, at 33% three
        // molds, and while a mold stands he takes a quarter of each hit; his death sets his key.
        [Fact]
        public void Forjador_aprendizes_moldes_e_tempera()
        {
            Jogo.Inicia();
            var volta = Player.m_localPlayer.transform.position;
            var bigorna = NaArena<BigornaPrimordial>(Anel.Forja());
            try
            {
                Oferta("Helheim_NucleoFundido", 3);
                bigorna.Interact(Eu, false, false);
                var forjador = Vivo(Forjador.Prefab);
                Assert.NotNull(forjador);
                forjador.SetHealth(forjador.GetMaxHealth() * 0.6f);
                GameHost.Run(1f);
                // Apprentices are counted as Mineiros within 40 m of the Forger.
                Assert.True(Quantos("Helheim_Mineiro", forjador.transform.position, 40f) > 0);
                forjador.SetHealth(forjador.GetMaxHealth() * 0.3f);
                GameHost.Run(1f);
                Assert.Equal(3, MoldeIncandescente.Todos.Count);
                float antes = forjador.GetHealth();
                // A bare 1000 of generic damage; the loss must equal 1000 × DanoNaTempera to one
                // decimal.
                var golpe = new HitData();
                golpe.m_damage.m_damage = 1000f;
                forjador.Damage(golpe);
                Assert.Equal(1000f * Forjador.DanoNaTempera, antes - forjador.GetHealth(), 1);
                forjador.SetHealth(0f);
                Assert.True(ZoneSystem.instance.GetGlobalKey(Forjador.ChaveDerrotado));
            }
            finally
            {
                foreach (var m in MoldeIncandescente.Todos.ToList()) if (m != null) ZNetScene.instance.Destroy(m.gameObject);
                Fim(Forjador.ChaveDerrotado, volta);
            }
        }

        // Hel's throne takes three seals and wakes Hel and Nidhogg; at 66% Hel calls the dead; when one falls the
        // other heals a quarter once and hits harder; the key comes only when both are down.
        [Fact]
        public void Hel_e_nidhogg_furia_e_chave_so_com_os_dois()
        {
            Jogo.Inicia();
            var volta = Player.m_localPlayer.transform.position;
            var trono = NaArena<TronoDeHel>(Anel.Trono());
            try
            {
                Oferta("Helheim_SeloDeHel", 3);
                trono.Interact(Eu, false, false);
                var hel = Vivo(Hel.PrefabHel);
                var nidhogg = Vivo(Hel.PrefabNidhogg);
                Assert.NotNull(hel); Assert.NotNull(nidhogg);
                // One second after waking, before any phase.
                GameHost.Run(1f);
                hel.SetHealth(hel.GetMaxHealth() * 0.6f);
                GameHost.Run(1f);
                // Condenados are counted around the throne centre, not around Hel.
                Assert.True(Quantos("Helheim_Condenado", Anel.Trono(), 40f) > 0);

                nidhogg.SetHealth(0f);
                // With one of the pair alive, the key must stay unset.
                Assert.False(ZoneSystem.instance.GetGlobalKey(Hel.ChaveDerrotada));
                // Health read right after Nidhogg's death, before the fury heal.
                float vida = hel.GetHealth();
                GameHost.Run(1f);
                // Hel must gain CuraDaFuria of max health within a second, compared to whole
                // points.
                Assert.Equal(vida + hel.GetMaxHealth() * Hel.CuraDaFuria, hel.GetHealth(), 0);
                // A Draugr with 100000 health, 30 m away, takes the test hit without dying.
                var alvo = Object.Instantiate(ZNetScene.instance.GetPrefab("Draugr"), Eu.transform.position + Vector3.left * 30f, Quaternion.identity).GetComponent<Character>();
                alvo.SetMaxHealth(100000f); alvo.SetHealth(100000f);
                var golpe = new HitData();
                golpe.m_damage.m_slash = 100f;
                golpe.SetAttacker(hel);
                float antes = alvo.GetHealth();
                alvo.Damage(golpe);
                // The loss must exceed 100 slash scaled by Hel's Def ratio DanoPorGolpe/60 and
                // then by a further 1.29.
                Assert.True(antes - alvo.GetHealth() > 100f * 1.29f * (CysaNia.Criaturas.Criaturas.Def(Hel.PrefabHel).DanoPorGolpe / 60f));
                hel.SetHealth(0f);
                Assert.True(ZoneSystem.instance.GetGlobalKey(Hel.ChaveDerrotada));
            }
            finally { Fim(Hel.ChaveDerrotada, volta); }
        }
    
        // The four guardian powers; boss bars stacked apart; in Helheim a boss's corpse drops its loot and goes
        // at once, and an unstamped one goes when it loads; a boss fight asks ValheimMMO to scale the boss.
        [Fact]
        public void Poderes_barras_corpos_e_escala()
        {
            Jogo.Inicia();
            // Each power must be registered in ObjectDB under the stable hash of its name.
            foreach (var poder in new[] { ReiSemOlhos.NomePoder, MaeDaNinhada.NomePoder, Forjador.NomePoder, Hel.NomePoder })
                Assert.NotNull(ObjectDB.instance.GetStatusEffect(poder.GetStableHashCode()));
            var volta = Eu.transform.position;
            var progresso = ValheimMMO.Progression.PlayerProgress.Get(Eu);
            // Level 21 is saved because the scale check below depends on it; finally resets it to
            // 1.
            progresso.Level = 21; progresso.Save();
            // Anel.PontoNoMeio(70f) places the player in the ring, where the corpse rules apply.
            Eu.transform.position = Anel.PontoNoMeio(70f);
            SpawnSystem.m_nospawn = true;
            try
            {
                var rei = Object.Instantiate(ZNetScene.instance.GetPrefab(ReiSemOlhos.Prefab), Eu.transform.position + Vector3.forward * 10f, Quaternion.identity).GetComponent<Character>();
                var forjador = Object.Instantiate(ZNetScene.instance.GetPrefab(Forjador.Prefab), Eu.transform.position + Vector3.back * 10f, Quaternion.identity).GetComponent<Character>();
                // Max health must be the prefab's m_health × 1.2, compared to whole numbers.
                Assert.Equal(rei.m_health * 1.2f, rei.GetMaxHealth(), 0);

                // One HUD update creates bars for both bosses; their vertical anchors must differ
                // by at least 40.
                EnemyHud.instance.UpdateHuds(Eu, null, 0.1f);
                var alturas = new[] { rei, forjador }.Select(c => ((RectTransform)EnemyHud.instance.m_huds[c].m_gui.transform).anchoredPosition.y).ToList();
                Assert.True(Mathf.Abs(alturas[0] - alturas[1]) >= 40f);

                var onde = rei.transform.position;
                // Log size taken first so only lines written after the death are searched.
                int antes = Jogo.Log.Count;
                rei.SetHealth(0f);
                GameHost.Run(1f);
                Assert.Contains(Jogo.Log.Skip(antes), l => l.Contains("[Corpos] ") && l.Contains("de chefe ou gigante") && l.Contains("finalizado ao nascer"));
                // No ragdoll within 5 m and a King trophy on the ground there show the corpse was
                // finalized when it spawned.
                Assert.DoesNotContain(Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None), r => Vector3.Distance(r.transform.position, onde) < 5f);
                Assert.Contains(ItemDrop.s_instances, d => d != null && d.name.StartsWith("Helheim_TrofeuRei") && Vector3.Distance(d.transform.position, onde) < 5f);

                // A plain Draugr ragdoll lacks the stamp and must be gone after a second; Unity's
                // == null is true for a destroyed object.
                var velho = Object.Instantiate(ZNetScene.instance.GetPrefab("Draugr_ragdoll"), Eu.transform.position + Vector3.right * 6f, Quaternion.identity);
                GameHost.Run(1f);
                Assert.True(velho == null);
                ZNetScene.instance.Destroy(forjador.gameObject);
            }
            finally
            {
                progresso.Level = 1; progresso.Save();
                SpawnSystem.m_nospawn = false;
                Eu.transform.position = volta;
            }
        }
    }
}
