// Stand-in for Harmony.PatchAll(Type) of the Harmony build the loader ships, which Lib.Harmony lacks.
using System;

namespace HarmonyLib
{
    public static class PatchAllExtension
    {
        // Applies the patches one [HarmonyPatch] class declares, as the loader's Harmony does.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
