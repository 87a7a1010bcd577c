/*
 * Prefix on three PauseManager methods. Returning false skips the original, so while
 * SuppressPauseShortcut is true the pause screen is not toggled, opened or closed.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;

namespace CommandQueueRemastered.Game {
    [HarmonyPatch]
    internal static class QueueEscapePausePatch {
        private static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.DeclaredMethod(typeof(PauseManager), "TogglePauseScreen");
            yield return AccessTools.DeclaredMethod(typeof(PauseManager), "OpenMinimalPauseScreen");
            yield return AccessTools.DeclaredMethod(typeof(PauseManager), "ClosePauseScreen");
        }

        /// <summary>
        /// With no plugin instance the comparison is null != true, which is true, so the original
        /// method runs.
        /// </summary>
        private static bool Prefix() => RemasteredPlugin.Instance?.SuppressPauseShortcut != true;
    }
}
