/*
 * Stand-in for the one HarmonyX member the mod uses that Lib.Harmony lacks. The game's BepInEx
 * host ships HarmonyX (BepInEx's fork of Harmony); here the real Lib.Harmony 2.4.3 from NuGet
 * patches the stand-in's methods. HarmonyX adds Harmony.UnpatchSelf() (remove every patch this
 * Harmony instance's id applied); Lib.Harmony has the same through UnpatchAll(id), so this
 * extension method keeps the mod's `_harmony?.UnpatchSelf()` call working.
 */
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
