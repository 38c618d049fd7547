/*
 * Registers one test case, in group "telaanel", that takes the local player to the points of tiers
 * 9 and 12, reveals the whole map and takes two screenshots at each point: the ground, then the
 * large map. Print is also used by other tests. It writes a PNG into a folder under the BepInEx
 * root and waits for the file to exist. Without a graphics device, nothing is captured.
 */
using System.Collections;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaNia.Testing
{
    /// <summary>
    /// Fotos de cada tier: o chão com o mapa explorado e o mapa inteiro.
    /// As fotos ficam na pasta do BepInEx.
    /// </summary>
    internal static class TelaTests
    {
        internal static void Registrar()
        {
            T.Registrar("telaanel", "chao, minimapa e mapa de cada tier", CadaTier);
        }

        private static string Pasta()
        {
            // Directory.CreateDirectory does not fail when the folder already exists, so every
            // call can safely repeat it.
            string dir = Path.Combine(Paths.BepInExRootPath, "helheim-prints");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Sem placa de vídeo, nada de tela.
        /// </summary>
        internal static bool TemTela => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        internal static IEnumerator Print(string nome)
        {
            if (!TemTela) yield break;
            string arq = Path.Combine(Pasta(), nome + ".png");
            // An older file with the same name is deleted first, so the wait below passes only
            // once the new capture has been written.
            if (File.Exists(arq)) File.Delete(arq);
            ScreenCapture.CaptureScreenshot(arq);
            // CaptureScreenshot writes the file after the call returns, not during it. The file's
            // appearance is therefore polled for up to 10 seconds.
            yield return T.EsperaAte(() => File.Exists(arq), 10f, "print " + nome);
            T.Nota("print: " + arq);
        }

        private static IEnumerator CadaTier()
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                T.Nota("sem placa de video: nada a fotografar.");
                yield break;
            }
            Minimap m = Minimap.instance;
            if (m == null || Player.m_localPlayer == null) { T.Ok(false, "mapa e personagem"); yield break; }
            T.Nota($"escala do mapa: {m.m_pixelSize:0.##} m por pixel");

            foreach (int t in new[] { 9, 12 })
            {
                Viagem.Rota.Leva(Player.m_localPlayer, Viagem.Rota.PontoDoTier(t));
                yield return T.EsperaAte(() => !Player.m_localPlayer.IsTeleporting(), 90f, "fim do teleporte");
                yield return T.Espera(6f);

                m.ExploreAll();
                yield return Print($"t{t}-chao");

                m.SetMapMode(Minimap.MapMode.Large);
                yield return T.Espera(2f);
                yield return Print($"t{t}-mapa");
                m.SetMapMode(Minimap.MapMode.Small); // volta ao HUD para a proxima entrada
            }
        }
    }
}
