// Stand-in for the one HarmonyX call that Lib.Harmony lacks: PatchAll(Type), which applies a
// single patch class. Everything else is the real Lib.Harmony package.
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
