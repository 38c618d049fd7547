/*
 * Tests the ring's world generation and spawning: its vegetation list filtered from the game's
 * list, clear arenas and tier-dependent grass, per-tier spawn lists and their config switch, and
 * which spawn lists run in a ring zone and where. The game is booted once and shared by every
 * test. Tests that change global state, such as the config flag, the player's position or spawned
 * objects, put it back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CysaNia.Mundo;
using UnityEngine;
using Xunit;

namespace LorviRo.Tests
{
    public class ErmosTests
    {
        // The ring's vegetation comes from the game's list through the allowed and forbidden fragments;
        // a ring zone is planted from it and the game's list is back afterwards.
        [Fact]
        public void Vegetacao_do_anel_filtrada_e_lista_do_jogo_restaurada()
        {
            Jogo.Inicia();
            var zs = ZoneSystem.instance;
            // Prefab names are taken so they can be compared with the names of the planted
            // GameObjects below.
            var nomes = Setores.VegetacaoDoAnel.Select(v => v.m_prefab.name).ToList();
            Assert.Contains("rock1_mountain", nomes);
            Assert.DoesNotContain("Beech1", nomes);
            Assert.DoesNotContain("MineRock_Tin", nomes);

            // The game's list object is held so the last assert can check, by reference, that
            // planting a ring zone left it in place.
            var doJogo = zs.m_vegetation;
            var anel = Anel.PontoNoMeio(30f);
            var plantado = new List<GameObject>();
            // An empty clear-area list and Full mode plant the zone containing a point 30 m into
            // the ring, and every planted object is collected in plantado.
            zs.PlaceVegetation(ZoneSystem.GetZone(anel), anel, null, null, new List<ZoneSystem.ClearArea>(), ZoneSystem.SpawnMode.Full, plantado);
            Assert.NotEmpty(plantado);
            // Each planted object's name is expected to equal one of the filtered prefab names.
            Assert.All(plantado, g => Assert.Contains(g.name, nomes));
            Assert.Same(doJogo, zs.m_vegetation);
        }

        // Arenas stay clear; grass grows in the ring only in tier 10.
        [Fact]
        public void Arena_limpa_e_grama_so_no_tier_10()
        {
            Jogo.Inicia();
            // The clear-area list is empty, so a true result can only come from the arena itself
            // counting as clear.
            Assert.True(ZoneSystem.instance.InsideClearArea(new List<ZoneSystem.ClearArea>(), Anel.Arena()));
            Assert.False(ZoneSystem.instance.InsideClearArea(new List<ZoneSystem.ClearArea>(), Anel.PontoNoMeio(80f)));
            var clutter = ClutterSystem.instance;
            // Maps a world position to grass-patch coordinates by dividing x and z by the patch
            // size and rounding; with a patch size of 10, x = 124 gives 12.
            Vector2Int Patch(Vector3 p) => new Vector2Int(Mathf.RoundToInt(p.x / clutter.m_grassPatchSize), Mathf.RoundToInt(p.z / clutter.m_grassPatchSize));
            // Points 50 m and 150 m into the ring are expected to lie in different tiers, so only
            // the second gets a grass patch.
            Assert.Null(clutter.GenerateVegPatch(Patch(Anel.PontoNoMeio(50f)), 10f));
            Assert.NotNull(clutter.GenerateVegPatch(Patch(Anel.PontoNoMeio(150f)), 10f));
        }

        // Each tier has its Helheim spawn list, and none with NascemNoErmos off.
        [Fact]
        public void Nascimentos_por_tier_e_desligados_pela_config()
        {
            Jogo.Inicia();
            Assert.All(new[] { 9, 10, 11, 12 }, t => Assert.Contains(Setores.Alt(t).m_spawn, s => s.m_prefab.name.StartsWith("Helheim_")));
            CysaNia.Cfg.CriaturasNascem.Value = false;
            try
            {
                // SetupLocations is rerun after the flag changes so the tier lists are rebuilt
                // from config. The finally block reruns it with the flag restored so later tests
                // see the spawn lists again.
                ZoneSystem.instance.SetupLocations();
                Assert.Empty(Setores.Alt(9).m_spawn);
            }
            finally
            {
                CysaNia.Cfg.CriaturasNascem.Value = true;
                ZoneSystem.instance.SetupLocations();
            }
        }

        // In the ring the game's own lists do not run (a biome modifier's list does), and nothing spawns
        // within 60 m of the camp.
        [Fact]
        public void No_anel_so_as_listas_do_helheim_e_nada_perto_do_acampamento()
        {
            Jogo.Inicia();
            var eu = Player.m_localPlayer;
            var volta = eu.transform.position;
            var anel = Anel.PontoNoMeio(250f);
            // A zone controller is instantiated at the centre of the ring zone to get a
            // SpawnSystem that the test can drive directly.
            var ss = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("_ZoneCtrl"), ZoneSystem.GetZonePos(ZoneSystem.GetZone(anel)), Quaternion.identity).GetComponent<SpawnSystem>();
            var lista = ss.m_spawnLists[0].m_spawners;
            int Greylings() => Character.GetAllCharacters().Count(c => c.name.StartsWith("Greyling"));
            try
            {
                // The player is moved onto the controller for the spawn attempts; the finally
                // block moves it back.
                eu.transform.position = ss.transform.position;
                int antes = Greylings();
                // With an empty modifier string, no Greyling appears. Passing "mhelheim_t11" lets
                // that biome modifier's list spawn exactly one.
                ss.UpdateSpawnList(lista, new DateTime(2000, 1, 1), false, "");
                Assert.Equal(antes, Greylings());
                ss.UpdateSpawnList(lista, new DateTime(2000, 1, 1), false, "mhelheim_t11");
                Assert.Equal(antes + 1, Greylings());

                var sd = lista[0];
                var acampamento = Anel.Acampamento();
                // The camp point is rejected, while a point 40 m into the ring is accepted for the
                // same spawn data.
                Assert.False(ss.IsSpawnPointGood(sd, ref acampamento));
                var longe = Anel.PontoNoMeio(40f);
                Assert.True(ss.IsSpawnPointGood(sd, ref longe));
            }
            finally
            {
                eu.transform.position = volta;
                // ToList takes the matches first, so destroying characters does not run against
                // the live query.
                foreach (var c in Character.GetAllCharacters().Where(c => c.name.StartsWith("Greyling")).ToList()) ZNetScene.instance.Destroy(c.gameObject);
                ZNetScene.instance.Destroy(ss.gameObject);
            }
        }
    }
}
