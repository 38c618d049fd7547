/*
 * Checks two diagnostic behaviours. The in-process run starts without the Vigia and Rastro log
 * lines, while a separately launched example program given -mmotest prints both. A photo coroutine
 * writes its PNG under BepInEx/helheim-prints.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace LorviRo.Tests
{
    public class DiagnosticoTests
    {
        // Started with -mmotest, the program runs Vigia and Rastro; without the flag (this process) neither runs.
        [Fact]
        public void Com_mmotest_vigia_e_rastro_ligam()
        {
            Jogo.Inicia();
            Assert.DoesNotContain(Jogo.Log, l => l.Contains("[Vigia] ligado") || l.Contains("[Rastro]"));
            // Four levels above the test binaries' folder is taken as the repository root, and the
            // built Example.dll is looked up from there, so the Debug/net10.0 path must match the
            // example's build output.
            var raiz = Path.GetFullPath(Path.Combine(System.AppContext.BaseDirectory, "..", "..", "..", ".."));
            // A fresh temporary working directory keeps the child process's files apart from this
            // run's.
            var pasta = Directory.CreateTempSubdirectory("lorviro-mmotest").FullName;
            var dll = Path.Combine(raiz, "example", "bin", "Debug", "net10.0", "Example.dll");
            var psi = new ProcessStartInfo("dotnet", $"\"{dll}\" -mmotest") { WorkingDirectory = pasta, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            using var programa = Process.Start(psi);
            programa.StandardInput.WriteLine("helheim info");
            // The quit command ends the child process, which lets ReadToEnd below return.
            programa.StandardInput.WriteLine("quit");
            var saida = programa.StandardOutput.ReadToEnd();
            // Waits at most 120000 ms, two minutes, for the child to exit.
            Assert.True(programa.WaitForExit(120000));
            Assert.Contains("[Vigia] ligado (modo de teste).", saida);
            // The count must be positive, so a line reporting 0 marked methods fails.
            Assert.Matches(@"\[Rastro\] [1-9]\d* metodo\(s\) marcados", saida);
        }

        // A photo of the in-game suites goes to BepInEx/helheim-prints.
        [Fact]
        public void Foto_vai_para_helheim_prints()
        {
            Jogo.Inicia();
            var arquivo = Path.Combine(BepInEx.Paths.BepInExRootPath, "helheim-prints", "foto-teste.png");
            // Deleting any earlier file means the wait below can only succeed on a fresh write.
            if (File.Exists(arquivo)) File.Delete(arquivo);
            CysaNia.Plugin.Instance.StartCoroutine(CysaNia.Testing.TelaTests.Print("foto-teste"));
            // Frames run in 0.1 s steps for up to 5 s of game time until the file appears.
            Assert.True(Jogo.Espera(() => File.Exists(arquivo), 5f));
        }
    }
}
