// Stand-in for the one HarmonyX member the plug-in calls that Lib.Harmony lacks, Harmony.PatchAll(Type),
// handed on to Lib.Harmony: the patches declared on that one class are applied.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
