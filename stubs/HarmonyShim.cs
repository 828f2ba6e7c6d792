// Stand-in for the two Harmony members that Lib.Harmony 2.4.3 lacks; both hand on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyShim
    {
        public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
