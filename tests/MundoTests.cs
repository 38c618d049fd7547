using System.Collections.Generic;
using System.IO;
using System.Linq;
using CysaNia.Mundo;
using UnityEngine;
using Xunit;

namespace LorviRo.Tests
{
    public class MundoTests
    {
        private static Vector3 NoTier(int tier)
        {
            return Anel.PontoNoMeio((Anel.InicioDoTier(tier) + Anel.FimDoTier(tier)) * 0.5f);
        }

        // The ring's biome, height and sector come from the mod; outside it, the game's own answer.
        [Fact]
        public void Gerador_responde_o_anel_e_fora_dele_o_jogo()
        {
            Jogo.Inicia();
            var wg = WorldGenerator.instance;
            var p = NoTier(10);
            Assert.Equal(Heightmap.Biome.BlackForest, wg.GetBiome(p.x, p.z, 0.02f, false));
            Assert.Equal(Anel.AlturaEmMetros(p.x, p.z), wg.GetHeight(p.x, p.z), 3);
            var setor = wg.GetBiomeSector(AltBiomeWorldData.WorldSpaceToMapSpace(p.x), AltBiomeWorldData.WorldSpaceToMapSpace(p.z), false);
            Assert.Equal("helheim_t10", setor.GetAltBiome().m_name);
            Assert.Equal(Heightmap.Biome.Ocean, wg.GetBiome(0f, 13500f, 0.02f, false));
            Assert.Null(wg.GetBiomeSector(AltBiomeWorldData.WorldSpaceToMapSpace(500f), AltBiomeWorldData.WorldSpaceToMapSpace(500f), false).GetAltBiome());
            // Either side of north, where the angle wraps, the ground meets: no step along the seam.
            for (float r = Anel.Rin + 100f; r < Anel.Rout - 100f; r += 50f)
                Assert.True(Mathf.Abs(wg.GetHeight(-0.05f, r) - wg.GetHeight(0.05f, r)) < 0.5f, $"r = {r}");
        }

        // The main menu's world never gets the ring.
        [Fact]
        public void Mundo_do_menu_nao_tem_anel()
        {
            Jogo.Inicia();
            var wg = WorldGenerator.instance;
            var p = NoTier(9);
            wg.m_world.m_menu = true;
            try { Assert.Equal(Heightmap.Biome.Ocean, wg.GetBiome(p.x, p.z, 0.02f, false)); }
            finally { wg.m_world.m_menu = false; }
        }

        // A sky per tier, cloned from the first base environment that exists, with the configured fog.
        [Fact]
        public void Ceu_de_cada_tier_vem_do_ambiente_base()
        {
            Jogo.Inicia();
            foreach (int tier in new[] { 9, 10, 11, 12 })
            {
                var env = EnvMan.instance.GetEnv("Helheim_T" + tier);
                Assert.NotNull(env);
                Assert.Equal(CysaNia.Cfg.Nevoa.Value, env.m_fogDensityDay, 5);
            }
            Assert.Equal("Ashlands_ashrain", Ambiente.Base);
        }

        // In the ring lava only cools, the wind turns with the server's clock and the edge does not push.
        [Fact]
        public void Regras_do_anel_lava_vento_e_borda()
        {
            Jogo.Inicia();
            var eu = Player.m_localPlayer;
            var volta = eu.transform.position;
            var sul = Anel.PontoNoMeio(180f);
            Assert.True(ZoneSystem.instance.IsLava(sul));
            try
            {
                eu.transform.position = sul;
                eu.m_lavaHeatLevel = 0.5f;
                eu.UpdateLava(0.1f);
                Assert.True(eu.m_lavaHeatLevel < 0.5f);

                EnvMan.instance.SetTargetWind(Vector3.right, 1f);
                float ang = (float)(ZNet.instance.GetTimeSeconds() / 900.0 % (Mathf.PI * 2f));
                Assert.True(Vector3.Distance(new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)), EnvMan.instance.GetWindDir()) < 0.01f);

                eu.EdgeOfWorldKill(1f);
                Assert.Equal(sul, eu.transform.position);
            }
            finally { eu.transform.position = volta; }
        }

        // The map's scale reaches the ring, the ring is painted, the cache mark is written (another ring setting
        // rejects the cache), and the saved
        // map keeps its explored points when read back at another scale.
        [Fact]
        public void Mapa_alcanca_o_anel_e_guarda_a_escala()
        {
            Jogo.Inicia();
            var m = Minimap.instance;
            Assert.True(m.m_textureSize * m.m_pixelSize / 2f >= Anel.Rout);
            Assert.True(File.Exists(m.m_cachedMinimapMetaPath + "_helheim"));
            CysaNia.Cfg.RaioInterno.Value += 100f;
            try { Assert.False(m.TryLoadMinimapTextureData()); }
            finally { CysaNia.Cfg.RaioInterno.Value -= 100f; }
            Assert.True(m.TryLoadMinimapTextureData());
            var anel = NoTier(11);
            m.WorldToPixel(anel, out int ax, out int ay);
            Assert.Equal((Color)Minimapa.Cor(11), m.m_mapTexture.GetPixel(ax, ay));

            float escala = m.m_pixelSize;
            var ponto = new Vector3(900f, 0f, -700f);
            m.Reset();
            m.Explore(ponto, 40f);
            var dado = m.GetMapData();
            m.m_pixelSize = escala * 2f;
            m.SetMapData(dado);
            m.WorldToPixel(ponto, out int px, out int py);
            Assert.True(m.m_explored[py * m.m_textureSize + px]);
            m.m_pixelSize = escala;
        }

        // Loot of a stackable item drops as one full stack.
        [Fact]
        public void Saque_empilhavel_cai_numa_pilha()
        {
            Jogo.Inicia();
            var osso = ZNetScene.instance.GetPrefab("BoneFragments");
            var onde = Player.m_localPlayer.transform.position + Vector3.forward * 5f;
            int antes = ItemDrop.s_instances.Count;
            CharacterDrop.DropItems(new List<KeyValuePair<GameObject, int>> { new KeyValuePair<GameObject, int>(osso, 7) }, onde, 0.5f, false);
            var novos = ItemDrop.s_instances.Skip(antes).ToList();
            Assert.Single(novos);
            Assert.Equal(7, novos[0].m_itemData.m_stack);
        }
    }
}
