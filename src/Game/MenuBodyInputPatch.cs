/*
 * Hooks the player master controller's per-frame update to control gameplay input while the
 * plugin's menu is involved. Before the update, in Allow mode, buffered buttons are released.
 * After the update, when gameplay is blocked, the game's own button suppression is invoked and the
 * body's input bank is zeroed.
 */
using System;
using System.Reflection;
using CommandQueueRemastered.Core;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace CommandQueueRemastered.Game
{
    [HarmonyPatch(typeof(PlayerCharacterMasterController), "Update")]
    internal static class MenuBodyInputPatch
    {
        private static readonly Action<PlayerCharacterMasterController> releaseButtons =
            ButtonBufferAccess.CreateReleaseAction<PlayerCharacterMasterController>();
        private static readonly MethodInfo suppressButtons = AccessTools.Method(
            typeof(PlayerCharacterMasterController), "SuppressAllButtonsUntilReleased");
        private static bool reportedFailure;

        /// <summary>
        /// Harmony skips the whole patch when Prepare returns false, so neither prefix nor postfix
        /// runs if the release action could not be built.
        /// </summary>
        private static bool Prepare() => releaseButtons != null;

        internal static void SuppressButtons(PlayerCharacterMasterController controller)
        {
            // Once one invoke has failed, later calls return here, so the error is logged only
            // once and suppression stays off afterwards.
            if (!controller || reportedFailure) return;
            try { suppressButtons.Invoke(controller, null); }
            catch (Exception exception)
            {
                reportedFailure = true;
                RemasteredPlugin.Instance?.LogError(
                    "Could not suppress buffered gameplay buttons", exception);
            }
        }

        private static void Prefix(PlayerCharacterMasterController __instance)
        {
            var user = __instance.networkUser?.localUser;
            // A missing plugin instance gives null, which never equals Allow, so nothing is
            // released.
            if (RemasteredPlugin.Instance?.InputMode(user) == MenuInputMode.Allow)
                releaseButtons(__instance);
        }

        private static void Postfix(PlayerCharacterMasterController __instance)
        {
            var user = __instance.networkUser?.localUser;
            // Comparing with true makes a null plugin instance count as not blocking.
            if (RemasteredPlugin.Instance?.BlocksGameplay(user) != true) return;

            SuppressButtons(__instance);
            var bank = user.cachedBody ? user.cachedBody.inputBank : null;
            if (!bank) return;

            // Running in the postfix lets these zeroed movement and button states replace whatever
            // the original Update set this frame.
            bank.moveVector = Vector3.zero;
            bank.SetRawMoveStates(Vector2.zero);
            bank.skill1.PushState(false);
            bank.skill2.PushState(false);
            bank.skill3.PushState(false);
            bank.skill4.PushState(false);
            bank.interact.PushState(false);
            bank.jump.PushState(false);
            bank.sprint.PushState(false);
            bank.rawSprintInput.PushState(false);
            bank.activateEquipment.PushState(false);
            bank.activateKeyItem.PushState(false);
            bank.ping.PushState(false);
            bank.keyItemNextElement.PushState(false);
            bank.keyItemPrevElement.PushState(false);
        }
    }
}
