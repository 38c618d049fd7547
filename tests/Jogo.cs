// The tests' start, as the program's: BepInEx's part (the plug-ins' GameObject) and the game's (the stand-in world's boot),
// once for the whole run; the log is kept so tests can read what the mod wrote.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorviRo.Tests
{
    internal static class Jogo
    {
        public static readonly List<string> Log = new List<string>();
        public static readonly List<string> Console = new List<string>();
        private static bool _iniciado;
        public static readonly string ArquivoDeConfig = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "com.fenvelor.helheim.cfg");

        public static void Inicia()
        {
            if (_iniciado) return;
            _iniciado = true;
            // A user's edits of the config before the start: the ring starts 50 m further out, the Carniçal is tougher, the gear hits harder.
            System.IO.Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            System.IO.File.WriteAllText(ArquivoDeConfig, "[2 - Anel]\nRaioInterno = 10950\n[6 - Criaturas]\nVidaEDano = Helheim_Carnical=3100:260\n[7 - Equipamento]\nMultiplicadorDano = 1.5\n");
            BepInEx.Logging.Logger.LineWritten += l => { lock (Log) Log.Add(l); };
            Terminal.LineAdded += l => Console.Add(l);
            var bepinex = new GameObject("BepInEx_Manager");
            bepinex.AddComponent<ValheimMMO.MmoPlugin>();
            bepinex.AddComponent<AdagasCruzadas.AdagasPlugin>();
            bepinex.AddComponent<CysaNia.Plugin>();
            GameHost.Boot();
        }

        /// <summary>Types a line in the game's console and returns what the console printed for it.</summary>
        public static List<string> Comando(string linha)
        {
            int antes = Console.Count;
            global::Console.instance.TryRunCommand(linha);
            return Console.Skip(antes).ToList();
        }

        /// <summary>Types a command, once the game lets the player teleport again (two seconds after a landing, with some room), and runs frames until
        /// the local player has landed from any teleport it started.</summary>
        public static List<string> Viaja(string linha)
        {
            GameHost.Run(2.5f);
            var saida = Comando(linha);
            Espera(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting());
            return saida;
        }

        /// <summary>After a death, runs the game until the player is back, then puts him where he was.</summary>
        public static void Renasce(Vector3 onde)
        {
            Espera(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead(), 30f);
            Player.m_localPlayer.transform.position = onde;
            Player.m_localPlayer.SetGodMode(false);
        }

        /// <summary>Runs frames until the condition holds or the game time runs out.</summary>
        public static bool Espera(System.Func<bool> ate, float segundos = 10f)
        {
            for (float t = 0f; t < segundos; t += 0.1f)
            {
                if (ate()) return true;
                GameHost.Frame(0.1f);
            }
            return ate();
        }
    }
}
