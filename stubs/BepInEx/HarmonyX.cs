// Stand-in for the one member of HarmonyX (the Harmony that BepInEx ships) that Lib.Harmony lacks: UnpatchSelf.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Removes only the patches this instance's id applied.
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
