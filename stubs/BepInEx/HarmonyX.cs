// Stand-in for HarmonyX's addition to Harmony that BepInEx ships: Harmony.UnpatchSelf (Lib.Harmony 2.4.3 lacks it).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes only the patches made under this instance's id (never all owners').</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
