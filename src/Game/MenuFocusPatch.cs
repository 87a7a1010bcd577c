/*
 * Harmony patches make a LocalUser report UI focus and get no UI passthrough while the plugin
 * blocks gameplay for that user; with no plugin instance, both leave the game's own behavior.
 */
using HarmonyLib;
using RoR2;
using RoR2.UI;

namespace CommandQueueRemastered.Game
{
    [HarmonyPatch(typeof(LocalUser), "get_isUIFocused")]
    internal static class MenuFocusPatch
    {
        private static void Postfix(LocalUser __instance, ref bool __result)
        {
            if (RemasteredPlugin.Instance?.BlocksGameplay(__instance) == true)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(LocalUser), "GetUIPassthrough")]
    internal static class MenuPassthroughPatch
    {
        private static bool Prefix(LocalUser __instance, ref UIInputPassthrough __result)
        {
            if (RemasteredPlugin.Instance?.BlocksGameplay(__instance) != true)
            {
                return true;
            }

            __result = null;
            // Returning false skips the original GetUIPassthrough, so the null result is what
            // callers receive.
            return false;
        }
    }
}
