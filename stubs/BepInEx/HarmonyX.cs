// Stand-in for the HarmonyX member that BepInEx ships and the plain Harmony package lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch this Harmony instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
