// Stand-in for what BepInEx's HarmonyX adds to Harmony and the mod calls: UnpatchSelf, removing only this instance's patches.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
