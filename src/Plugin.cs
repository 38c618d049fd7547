/*
 * Entry point of the plugin: BepInEx creates it and Awake binds the configuration, applies the
 * Harmony patches class by class, tries the optional dagger integration, then registers the test
 * suites and diagnostic tools. Update ticks the watcher every frame, and OnDestroy removes every
 * patch applied under this plugin's Harmony id. The hard dependency keeps the plugin from loading
 * without the named plugin, while the soft one only affects load order.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace CysaNia
{
    // Helheim: um anel alem da borda do mundo, dividido em tiers, aberto por uma invasao no templo.
    [BepInPlugin(PluginId, PluginName, PluginVersion)]
    [BepInDependency("com.meldara.valheimmmo", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.mayhem.adagascruzadas", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin GUID and as the Harmony id, so UnpatchSelf undoes only
        /// patches made under this id.
        /// </summary>
        public const string PluginId = "com.fenvelor.helheim";
        public const string PluginName = "LorviRo";
        public const string PluginVersion = "0.14.0";

        internal static ManualLogSource Log;
        internal static Plugin Instance;
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Comes first, so every Cfg field is set before any patch, integration or test suite
            // can read it.
            Cfg.Bind(Config);

            _harmony = new Harmony(PluginId);
            // Patching happens before the integration, which receives the same Harmony instance.
            PatchIsolated();
            // A failure here is logged as a warning and loading goes on, so the optional
            // integration cannot stop the rest of the plugin.
            try { Itens.Adagas.Integra(_harmony); }
            catch (System.Exception e) { Log.LogWarning("[Adagas] integracao com as Adagas Cruzadas falhou: " + e.Message); }
            // Suites de teste, sempre registradas; rodam com "helheim teste [filtro]".
            Testing.HelheimTests.Registrar();
            Testing.AberturaTests.Registrar();
            Testing.CorrupcaoTests.Registrar();
            Testing.ErmosTests.Registrar();
            Testing.ForjaTests.Registrar();
            Testing.ReiTests.Registrar();
            Testing.MaeTests.Registrar();
            Testing.ForjadorTests.Registrar();
            Testing.HelTests.Registrar();
            Testing.LuzTests.Registrar();
            Testing.TelaTests.Registrar();
            Testing.DiagnosticoTests.Registrar();
            Testing.GaleriaTests.Registrar();
            Testing.MedidaTests.Registrar();
            Testing.AcampamentoTests.Registrar();
            Testing.VisualTests.Registrar();
            Testing.RetratoTests.Registrar();
            Testing.ExpedicaoTests.Registrar();
            Testing.TracosTests.Registrar();
            // Ferramentas de diagnostico.
            Testing.Vigia.Liga();
            // Gets the shared Harmony instance, so any patch it applies with it is also undone in
            // OnDestroy.
            Testing.Rastro.Liga(_harmony);
            Log.LogInfo(PluginName + " v" + PluginVersion + " carregado.");
        }

        // Cada patch num try proprio: um metodo que o jogo mudou no update nao pode derrubar o mod inteiro.
        internal static readonly List<string> PatchesComFalha = new List<string>();

        /// <summary>
        /// Finds each type in this assembly marked with HarmonyPatch (inherited attributes
        /// included) and patches it on its own. A throwing class goes into PatchesComFalha and is
        /// logged, and the loop moves on. The count includes only successes: 40 classes with 2
        /// failures log "Patches aplicados: 38 classes, 2 com falha."
        /// </summary>
        private void PatchIsolated()
        {
            var aplicados = 0;
            // Cleared first so that a repeated call does not pile up failures from an earlier run.
            PatchesComFalha.Clear();
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0)
                {
                    continue;
                }
                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                    aplicados++;
                }
                catch (System.Exception e)
                {
                    PatchesComFalha.Add(type.FullName + ": " + e.Message);
                    Log.LogError("Falha ao aplicar patch " + type.FullName + ": " + e.Message);
                }
            }
            Log.LogInfo("Patches aplicados: " + aplicados + " classes" + (PatchesComFalha.Count > 0 ? ", " + PatchesComFalha.Count + " com falha." : "."));
        }

        private void Update()
        {
            // Unity calls Update once per frame, so the watcher is ticked every frame while the
            // plugin lives.
            Testing.Vigia.Bate();
        }

        private void OnDestroy()
        {
            // The null check covers the case where Awake stopped before the Harmony instance was
            // created.
            _harmony?.UnpatchSelf();
        }
    }
}
