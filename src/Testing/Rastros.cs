/*
 * Installs call tracing and extra logging when the command line contains -mmotest. Liga gathers a
 * fixed list of game methods plus every mod method whose IL body is at least 24 bytes, and patches
 * each one with a prefix that pushes "Type.Method" onto a 64-slot stack and a finalizer that pops
 * it. Both hooks act only on the thread that called Liga, so Liga has to run on the main thread
 * for the stack to follow it. Foto renders the frames that are open right now. Marcados counts the
 * patched methods, and a non-zero count enables two more patches: one logs the drop list, and the
 * other logs awake rigidbodies near a dead boss on every frame for four seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaNia.Testing
{
    /// <summary>Entrada e saida de cada metodo. Ligado so com -mmotest.</summary>
    internal static class Rastro
    {
        /// <summary>
        /// Counts the methods Harmony accepted in Liga. It stays zero when -mmotest is absent, and
        /// both patches below check it before doing anything.
        /// </summary>
        internal static int Marcados;

        /// <summary>
        /// One prefix serves every patched method because Harmony fills __originalMethod with the
        /// method being entered.
        /// </summary>
        private static void Entra(MethodBase __originalMethod)
        {
            // So a thread principal de Unity.
            if (Thread.CurrentThread != _principal)
            {
                return;
            }

            // Beyond 64 nested frames the name is not stored, but _topo still grows. Each matching
            // Sai then pops the right level, and the stored names line up again once the depth
            // drops back under 64.
            if (_topo < _pilha.Length)
            {
                _pilha[_topo] = __originalMethod.DeclaringType?.Name + "." + __originalMethod.Name;
            }

            _topo++;
        }

        /// <summary>
        /// The finalizer runs whether the method returns or throws, so a frame is popped even on an
        /// exception. Returning __exception unchanged makes Harmony rethrow it instead of
        /// swallowing it.
        /// </summary>
        private static Exception Sai(Exception __exception)
        {
            // The _topo > 0 guard keeps the depth from going negative when a method was already
            // running at patch time and exits without a matching Entra.
            if (Thread.CurrentThread == _principal && _topo > 0)
            {
                _topo--;
            }

            return __exception;
        }

        /// <summary>
        /// Depois de uma morte de chefe, em todo frame por 4 segundos: quantos corpos estao acordados.
        /// </summary>
        internal static IEnumerator FisicaDepoisDaMorte(Vector3 onde, string quem)
        {
            // Real time keeps the four-second window independent of time scale. Because the loop
            // yields once per frame, quadro counts frames since the death.
            float fim = Time.realtimeSinceStartup + 4f;
            int quadro = 0;
            while (Time.realtimeSinceStartup < fim)
            {
                Dictionary<string, int> porPrefab = new Dictionary<string, int>();
                int acordados = 0;
                int juntas = 0;
                foreach (Rigidbody r in UnityEngine.Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
                {
                    // Only dynamic, awake bodies within 60 units of the death point are counted.
                    if (r == null || r.isKinematic || r.IsSleeping() || Vector3.Distance(r.position, onde) > 60f)
                    {
                        continue;
                    }

                    acordados++;
                    juntas += r.GetComponents<Joint>().Length;
                    // Bodies are grouped by the name of their root transform, so the several
                    // rigidbodies of one object add up under a single name.
                    string nome = r.transform.root.name;
                    porPrefab.TryGetValue(nome, out int n);
                    porPrefab[nome] = n + 1;
                }

                List<KeyValuePair<string, int>> lista = new List<KeyValuePair<string, int>>(porPrefab);
                // Counts are sorted in descending order and at most six reach the log. For
                // example, {A:9, B:2} logs "A 9, B 2".
                lista.Sort((a, b) => b.Value.CompareTo(a.Value));
                List<string> topo = new List<string>();
                for (int i = 0; i < Math.Min(6, lista.Count); i++)
                {
                    topo.Add($"{lista[i].Key} {lista[i].Value}");
                }

                Plugin.Log.LogInfo(
                    $"[Fisica] {quem} +{quadro} quadro(s): {acordados} corpo(s) acordado(s), " +
                    $"{juntas} junta(s): {string.Join(", ", topo)}");
                quadro++;
                yield return null;
            }
        }

        internal static string Foto()
        {
            // _topo can exceed 64 (see Entra), so only the stored slots are read.
            int abertos = Math.Min(_topo, _pilha.Length);
            if (abertos <= 0)
            {
                return "(nenhum metodo marcado aberto: preso fora do Helheim e dos lacos marcados -- fisica, render ou carga)";
            }

            string[] saida = new string[abertos];
            for (int i = 0; i < abertos; i++)
            {
                saida[i] = _pilha[i];
            }

            // The outermost call comes first and the innermost last, for example "Game.Update >
            // Player.Update".
            return string.Join(" > ", saida);
        }

        internal static void Liga(Harmony harmony)
        {
            // Without the flag nothing is patched, Marcados stays 0 and the other patches stay
            // silent.
            if (Environment.CommandLine.IndexOf("-mmotest", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            // Remembers the caller's thread. Entra and Sai ignore every other thread.
            _principal = Thread.CurrentThread;
            HarmonyMethod prefixo = new HarmonyMethod(typeof(Rastro), nameof(Entra));
            HarmonyMethod finalizador = new HarmonyMethod(typeof(Rastro), nameof(Sai));

            List<MethodBase> metodos = new List<MethodBase>();

            // Os metodos do jogo que o rastro cobre.
            foreach ((Type t, string m) in DoJogo)
            {
                foreach (MethodInfo mi in AccessTools.GetDeclaredMethods(t))
                {
                    // Matching by name adds every non-abstract, non-generic overload with that
                    // name declared on the type itself.
                    if (mi.Name == m && !mi.IsAbstract && !mi.IsGenericMethod)
                    {
                        metodos.Add(mi);
                    }
                }
            }

            // Todos os do Helheim com corpo de 24 bytes ou mais.
            foreach (Type t in typeof(Plugin).Assembly.GetTypes())
            {
                // Leaves out the testing namespace so the tracer never patches itself. It also
                // skips generic types, interfaces and types whose names contain "<".
                if (t.Namespace == null || !t.Namespace.StartsWith("CysaNia") ||
                    t.Namespace.StartsWith("CysaNia.Testing") || t.IsGenericType || t.IsInterface ||
                    t.Name.Contains("<"))
                {
                    continue;
                }

                foreach (MethodInfo m in t.GetMethods(
                             BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    if (m.IsAbstract || m.IsGenericMethod || m.GetMethodBody() == null ||
                        m.Name.Contains("<"))
                    {
                        continue;
                    }

                    // Methods with fewer than 24 bytes of IL are left out, which drops tiny
                    // accessors.
                    if (m.GetMethodBody().GetILAsByteArray().Length >= 24)
                    {
                        metodos.Add(m);
                    }
                }
            }

            foreach (MethodBase metodo in metodos)
            {
                try
                {
                    // Each failure is caught on its own, so one rejected method does not stop the
                    // rest. Marcados counts only the successes.
                    harmony.Patch(metodo, prefix: prefixo, finalizer: finalizador);
                    Marcados++;
                }
                catch
                {
                    // alguns metodos nao aceitam o patch.
                }
            }

            Plugin.Log.LogInfo($"[Rastro] {Marcados} metodo(s) marcados (Helheim e lacos do jogo).");
        }
        private static readonly string[] _pilha = new string[64];

        private static int _topo;

        private static Thread _principal;

        /// <summary>
        /// Lists the game's update, physics, AI, death, spawn and portal methods to trace, each
        /// given by type and method name.
        /// </summary>
        private static readonly (Type Tipo, string Metodo)[] DoJogo =
        {
            (typeof(ZNetScene), "Update"),
            (typeof(ZDOMan), "Update"),
            (typeof(ZoneSystem), "Update"),
            (typeof(Game), "Update"),
            (typeof(Pathfinding), "Update"),
            (typeof(EnemyHud), "LateUpdate"),
            (typeof(Player), "Update"),
            (typeof(Player), "FixedUpdate"),
            (typeof(Character), "FixedUpdate"),
            (typeof(Humanoid), "FixedUpdate"),
            (typeof(MonsterAI), "UpdateAI"),
            (typeof(BaseAI), "UpdateAI"),
            (typeof(Ragdoll), "FixedUpdate"),
            (typeof(TeleportWorld), "UpdatePortal"),
            (typeof(Character), "OnDeath"),
            (typeof(Ragdoll), "DestroyNow"),
            (typeof(CharacterDrop), "OnDeath"),
            (typeof(ZNetScene), "CreateObject"),
            (typeof(Game), "ConnectPortals"),
            (typeof(Player), "TeleportTo"),
            (typeof(SpawnSystem), "UpdateSpawning"),
            (typeof(Hud), "Update"),
            (typeof(Minimap), "Update"),
            (typeof(EnvMan), "Update")
        };
    }

    // So as mortes de chefe tem a fisica olhada em todo quadro.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class Character_OnDeath_RastroPatch
    {
        /// <summary>
        /// Acts only on bosses and only while tracing is on. The coroutine runs on the plugin
        /// instance and starts from the position where the boss died.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (Rastro.Marcados == 0 || __instance == null || !__instance.IsBoss())
            {
                return;
            }

            Plugin.Instance.StartCoroutine(Rastro.FisicaDepoisDaMorte(__instance.transform.position, __instance.m_name));
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), "DropItems")]
    internal static class CharacterDrop_DropItems_RastroPatch
    {
        /// <summary>
        /// Runs ahead of lower-priority prefixes, so the list is logged as it arrived.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos)
        {
            if (Rastro.Marcados == 0 || drops == null)
            {
                return;
            }

            // total adds up every stack count, but the names stop at 12, so the log can show fewer
            // piles than drops.Count.
            int total = 0;
            List<string> nomes = new List<string>();
            foreach (KeyValuePair<GameObject, int> drop in drops)
            {
                total += drop.Value;
                if (nomes.Count < 12)
                {
                    nomes.Add($"{drop.Key?.name} x{drop.Value}");
                }
            }

            Plugin.Log.LogInfo($"[Loot] {total} item(ns) em {drops.Count} pilha(s) em {centerPos:F0}: {string.Join(", ", nomes)}");
        }
    }
}
