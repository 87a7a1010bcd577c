/*
 * Harmony transpiler that rewrites two PlayerCharacterMasterController methods so that their read
 * of LocalUser.isUIFocused goes through GameplayFocused. That method passes the real focus flag
 * and the plugin's input mode for the user to MenuInputPolicy, which decides whether gameplay
 * input is blocked.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using CommandQueueRemastered.Core;

namespace CommandQueueRemastered.Game {
    [HarmonyPatch]
    internal static class MenuGameplayFocusPatch {
        private static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.DeclaredMethod(typeof(PlayerCharacterMasterController), "Update");
            yield return AccessTools.DeclaredMethod(typeof(PlayerCharacterMasterController), "CanSendBodyInput");
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
            MethodInfo original = AccessTools.PropertyGetter(typeof(LocalUser), nameof(LocalUser.isUIFocused));
            MethodInfo gameplay = AccessTools.Method(typeof(MenuGameplayFocusPatch), nameof(GameplayFocused));
            int replacements = 0; List<CodeInstruction> result = new List<CodeInstruction>();
            foreach (CodeInstruction instruction in instructions) {
                // The call becomes a static call; the LocalUser that was already on the stack as
                // the getter's receiver becomes GameplayFocused's argument.
                if (instruction.Calls(original)) { instruction.opcode = OpCodes.Call; instruction.operand = gameplay; replacements++; }
                result.Add(instruction);
            }
            // Exactly one replacement is required. Zero or several replacements throw, so patching
            // fails instead of changing code in an unexpected layout.
            if (replacements != 1) throw new InvalidOperationException("Unsupported gameplay focus IL in " + __originalMethod.Name + ": " + replacements);
            return result;
        }
        /// <summary>
        /// When no plugin instance exists, the mode is KeepNative.
        /// </summary>
        private static bool GameplayFocused(LocalUser user) => MenuInputPolicy.GameplayUiFocused(user != null && user.isUIFocused, RemasteredPlugin.Instance?.InputMode(user) ?? MenuInputMode.KeepNative);
    }
}
