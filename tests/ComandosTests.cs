using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace LorviRo.Tests
{
    public class ComandosTests
    {
        // The value a user edited in the .cfg before the start is the one the ring uses.
        [Fact]
        public void Config_editada_antes_do_inicio_vale_para_o_anel()
        {
            Jogo.Inicia();
            var linhas = File.ReadAllLines(Jogo.ArquivoDeConfig);
            int entradas = typeof(CysaNia.Cfg).GetFields().Count(f => f.FieldType.Name.StartsWith("ConfigEntry"));
            Assert.Equal(entradas, linhas.Count(l => l.Contains(" = ") && !l.StartsWith("#")));
            Assert.Contains("RaioInterno = 10950", linhas);
            Assert.Contains(Jogo.Comando("helheim info"), l => l.Contains("anel de 10950 a 12200 m"));
        }

        // "helheim ir 10" lands the player on the ring's ground in tier 10, as "info" then shows.
        [Fact]
        public void Ir_10_leva_ao_tier_10_no_chao_do_anel()
        {
            Jogo.Inicia();
            Jogo.Viaja("helheim ir 10");
            var p = Player.m_localPlayer.transform.position;
            Assert.Contains(Jogo.Comando("helheim info"), l => l.StartsWith("Voce esta no tier 10"));
            Assert.InRange(p.y - CysaNia.Mundo.Anel.AlturaEmMetros(p.x, p.z), -0.01f, 3f);
            Jogo.Viaja("helheim voltar");
        }

        // The command's error paths: a tier that is no number, an unknown word, and no world yet.
        [Fact]
        public void Palavras_erradas_mostram_o_uso_e_sem_mundo_pede_um()
        {
            Jogo.Inicia();
            Assert.Equal(new[] { "Uso: helheim ir [9-12]" }, Jogo.Comando("helheim ir abc"));
            Assert.StartsWith("Uso: helheim [info", Jogo.Comando("helheim xyz").Single());
            var eu = Player.m_localPlayer;
            Player.m_localPlayer = null;
            try { Assert.Equal(new[] { "Entre em um mundo primeiro." }, Jogo.Comando("helheim estado")); }
            finally { Player.m_localPlayer = eu; }
        }

        // "helheim teste <filter>" starts the selected in-game cases on ValheimMMO's runner, which reports
        // them in the log down to the totals.
        [Fact]
        public void Teste_inicia_a_suite_pelo_MmoTest()
        {
            Jogo.Inicia();
            Assert.Equal(new[] { "Suite iniciada; resultado no log com o prefixo [MMOTEST]." }, Jogo.Comando("helheim teste patches"));
            Assert.True(Jogo.Espera(() => Jogo.Log.Any(l => l.Contains("[MMOTEST] fim: 1 passaram, 0 falharam."))));
        }
    }
}
