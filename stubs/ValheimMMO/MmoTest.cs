// Stand-in for ValheimMMO's in-game test runner (ValheimMMO.Testing.MmoTest), written from the mod's bridge: registered
// cases run one after another as coroutines on the game's frame loop; each check, note, case result and the closing
// totals go to the log with the [MMOTEST] prefix. A case that throws fails and the run goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace ValheimMMO.Testing
{
    public static class MmoTest
    {
        public delegate IEnumerator Caso();
        private sealed class Registro { public string Grupo, Nome; public Caso Caso; }
        private static readonly List<Registro> _casos = new List<Registro>();
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("MmoTest");
        private static int _falhasDoCaso, _checagens;
        private static Runner _runner;
        public static bool Rodando { get; private set; }

        private sealed class Runner : MonoBehaviour { }

        public static void Registrar(string grupo, string nome, Caso caso)
        {
            _casos.RemoveAll(r => r.Grupo == grupo && r.Nome == nome);
            _casos.Add(new Registro { Grupo = grupo, Nome = nome, Caso = caso });
        }

        /// <summary>Starts the cases whose group is the filter, or whose name contains it (all for an empty filter).</summary>
        public static void Iniciar(string filtro, bool pararNaFalha)
        {
            filtro = (filtro ?? "").Trim();
            var escolhidos = _casos.Where(r => filtro == "" || string.Equals(r.Grupo, filtro, StringComparison.OrdinalIgnoreCase)
                || r.Nome.IndexOf(filtro, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (_runner == null)
            {
                var go = new GameObject("MmoTestRunner");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<Runner>();
            }
            Emite($"suite '{filtro}': {escolhidos.Count} caso(s).");
            _runner.StartCoroutine(Roda(escolhidos, pararNaFalha));
        }

        private static IEnumerator Roda(List<Registro> casos, bool pararNaFalha)
        {
            Rodando = true;
            int ok = 0, falhas = 0;
            foreach (var r in casos)
            {
                _falhasDoCaso = 0;
                _checagens = 0;
                Emite($"caso: {r.Grupo}/{r.Nome}");
                IEnumerator corpo;
                try { corpo = r.Caso(); }
                catch (Exception e) { corpo = null; Falha("excecao: " + e.Message); }
                if (corpo != null) yield return Protegido(corpo);
                if (_falhasDoCaso == 0) { ok++; Emite($"PASSOU {r.Nome} ({_checagens} checagem(ns))"); }
                else { falhas++; Emite($"FALHOU {r.Nome} ({_falhasDoCaso} falha(s))"); if (pararNaFalha) break; }
            }
            Emite($"fim: {ok} passaram, {falhas} falharam.");
            Rodando = false;
        }

        /// <summary>Steps a case (and the routines it yields) catching what it throws, so the run goes on.</summary>
        private static IEnumerator Protegido(IEnumerator corpo)
        {
            var pilha = new Stack<IEnumerator>();
            pilha.Push(corpo);
            while (pilha.Count > 0)
            {
                bool mais;
                try { mais = pilha.Peek().MoveNext(); }
                catch (Exception e) { Falha("excecao: " + e.GetType().Name + ": " + e.Message); yield break; }
                if (!mais) { pilha.Pop(); continue; }
                var atual = pilha.Peek().Current;
                if (atual is IEnumerator aninhado) pilha.Push(aninhado);
                else yield return atual;
            }
        }

        private static void Emite(string texto) => Log.LogInfo("[MMOTEST] " + texto);
        private static void Falha(string texto) { _falhasDoCaso++; Emite("  FALHA " + texto); }

        public static void Ok(bool condicao, string oque)
        {
            _checagens++;
            if (condicao) Emite("  ok " + oque); else Falha(oque);
        }
        public static void Igual(object esperado, object obtido, string oque)
            => Ok(Equals(esperado, obtido) || (esperado != null && obtido != null && esperado.ToString() == obtido.ToString()),
                  $"{oque} (esperado {esperado}, obtido {obtido})");
        public static void Perto(float esperado, float obtido, float tolerancia, string oque)
            => Ok(Math.Abs(esperado - obtido) <= tolerancia, $"{oque} (esperado {esperado} ± {tolerancia}, obtido {obtido})");
        public static void Nota(string texto) => Emite("  nota: " + texto);

        public static IEnumerator Espera(float segundos)
        {
            float ate = Time.time + segundos;
            while (Time.time < ate) yield return null;
        }
        public static IEnumerator EsperaAte(Func<bool> condicao, float limite, string oque)
        {
            float ate = Time.time + limite;
            while (!condicao())
            {
                if (Time.time >= ate) { Falha("tempo esgotado: " + oque); yield break; }
                yield return null;
            }
            _checagens++;
            Emite("  ok " + oque);
        }
    }
}
