// Stand-in for HarmonyX's Harmony.PatchAll(Type), added over Lib.Harmony's Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
