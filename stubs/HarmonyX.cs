// Stands in for HarmonyX's Harmony.PatchAll(Type), which Lib.Harmony lacks: it applies the
// [HarmonyPatch] methods of one class.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
