// Stand-in for the two HarmonyX calls the code makes, over Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXCalls
    {
        /// <summary>Patches with the one class's attributes.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes every patch this instance's id made.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
