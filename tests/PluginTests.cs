/*
 * After Jogo.Inicia(), checks that Plugin.PatchesComFalha is empty, and that the log reports an
 * applied-class count equal to the assembly's types carrying [HarmonyPatch] and names the expected
 * version.
 */
using System.Linq;
using CysaNia;
using HarmonyLib;
using Xunit;

namespace LorviRo.Tests
{
    public class PluginTests
    {
        // BepInEx starts the plug-in; every [HarmonyPatch] class of the mod applies.
        [Fact]
        public void Awake_aplica_todas_as_classes_de_patch_e_anuncia_a_versao()
        {
            Jogo.Inicia();
            // The expected count is computed by reflection with inherit set to true, so a type
            // whose base class carries [HarmonyPatch] is also counted.
            int classes = AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly)
                .Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0);
            Assert.Empty(Plugin.PatchesComFalha);
            Assert.Contains(Jogo.Log, l => l.EndsWith("Patches aplicados: " + classes + " classes."));
            Assert.Contains(Jogo.Log, l => l.EndsWith("LorviRo v0.14.0 carregado."));
        }
    }
}
