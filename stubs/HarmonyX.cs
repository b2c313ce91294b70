// Stand-in for the two HarmonyX calls the plugin makes, as extension methods on the real
// Lib.Harmony package (HarmonyX itself is not served); everything else is the real HarmonyLib.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies every patch declared in the given class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) { harmony.CreateClassProcessor(type).Patch(); }

        /// <summary>Removes every patch made with this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
