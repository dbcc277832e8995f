// Stand-in for the one member that the mod loader's Harmony fork adds to the served Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyForkExtensions
    {
        /// <summary>
        /// Removes every patch applied under this instance's id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
