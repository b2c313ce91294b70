using HarmonyLib;
using UnityEngine;

namespace JellyInteractMod
{
    /// <summary>
    /// While the test panel is open, the game cannot lock or hide the cursor: every setter call is
    /// turned into an unlocked, visible cursor.
    /// </summary>
    internal static class CursorPatcher
    {
        [HarmonyPatch(typeof(Cursor), nameof(Cursor.lockState), MethodType.Setter)]
        [HarmonyPrefix]
        private static void LockStatePrefix(ref CursorLockMode value)
        {
            if (Plugin.PanelVisible) value = CursorLockMode.None;
        }

        [HarmonyPatch(typeof(Cursor), nameof(Cursor.visible), MethodType.Setter)]
        [HarmonyPrefix]
        private static void VisiblePrefix(ref bool value)
        {
            if (Plugin.PanelVisible) value = true;
        }
    }
}
