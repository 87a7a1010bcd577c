/*
 * Optional compatibility with LookingGlass's NoWindowBlur type, looked up by name across the
 * loaded assemblies. When its OnDisplayBegin has the expected signature, a transpiler inserts an
 * early return before the code that reads the picker's panelInstance field. The return happens
 * only when the plugin has a pending selection for that picker and no panel object exists. A
 * signature mismatch logs a warning, and a patch failure logs an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace CommandQueueRemastered.Integrations {
    internal static class LookingGlassCommandCompatibility {
        /// <summary>
        /// This private field is used twice: to find the instruction in the IL and to read the
        /// panel at run time.
        /// </summary>
        private static readonly FieldInfo panelField = AccessTools.Field(typeof(PickupPickerController), "panelInstance");

        internal static void Register(Harmony harmony, RemasteredPlugin plugin) {
            Type window = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType("LookingGlass.CommandWindowBlur.NoWindowBlur"))
                .FirstOrDefault(candidate => candidate != null);
            if (window == null) return;
            MethodInfo target = AccessTools.DeclaredMethod(window, "OnDisplayBegin", new[] {
                typeof(Action<PickupPickerController, NetworkUIPromptController, LocalUser, CameraRigController>),
                typeof(PickupPickerController), typeof(NetworkUIPromptController), typeof(LocalUser), typeof(CameraRigController)
            });
            // The inserted code assumes an instance method with a void return. Ldarg_2 must be the
            // picker (after this and the delegate), and Ret must leave nothing on the stack.
            if (target == null || target.IsStatic || target.ReturnType != typeof(void) || panelField == null) {
                plugin.LogWarning("LookingGlass Command panel API differs; automatic selection compatibility needs verification.");
                return;
            }
            try {
                harmony.Patch(target, transpiler: new HarmonyMethod(typeof(LookingGlassCommandCompatibility), nameof(GuardMissingPanel)));
                plugin.LogInfo("LookingGlass Command panel compatibility registered for panel-free queue selection.");
            } catch (Exception exception) {
                plugin.LogError("LookingGlass Command panel compatibility could not be registered", exception);
            }
        }

        private static IEnumerable<CodeInstruction> GuardMissingPanel(IEnumerable<CodeInstruction> instructions, ILGenerator generator) {
            var code = instructions.ToList();
            // The first ldfld of panelInstance must be preceded by ldarg_2, and the wrapped
            // delegate must be invoked earlier. The guard therefore runs only after the original
            // display logic has been called.
            int panelUse = code.FindIndex(item => item.opcode == OpCodes.Ldfld && Equals(item.operand, panelField));
            if (panelUse < 1 || code[panelUse - 1].opcode != OpCodes.Ldarg_2
                || !code.Take(panelUse - 1).Any(item => item.opcode == OpCodes.Callvirt
                    && item.operand is MethodInfo method && method.Name == "Invoke"
                    && method.DeclaringType == typeof(Action<PickupPickerController, NetworkUIPromptController, LocalUser, CameraRigController>))) {
                throw new InvalidOperationException("LookingGlass Command panel IL differs from the supported layout.");
            }
            int start = panelUse - 1;
            Label normalPath = generator.DefineLabel();
            var normalStart = new CodeInstruction(OpCodes.Ldarg_2);
            // The labels move from the original ldarg_2 to the new first instruction, so branches
            // that targeted this point now pass through the guard. The original instruction gets
            // normalPath as its label.
            var existingLabels = code[start].labels;
            var duplicatedLabels = normalStart.labels;
            foreach (Label label in existingLabels) duplicatedLabels.Add(label);
            existingLabels.Clear(); existingLabels.Add(normalPath);
            // Inserted sequence: push the picker, call SkipPanelWork, branch to the untouched code
            // if it returns false, otherwise return.
            code.InsertRange(start, new[] {
                normalStart,
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LookingGlassCommandCompatibility), nameof(SkipPanelWork))),
                new CodeInstruction(OpCodes.Brfalse, normalPath),
                new CodeInstruction(OpCodes.Ret)
            });
            return code;
        }

        /// <summary>
        /// All three conditions must hold. The "as GameObject" cast together with Unity's bool
        /// conversion treats a null or destroyed panel as missing.
        /// </summary>
        private static bool SkipPanelWork(PickupPickerController picker) => picker
            && RemasteredPlugin.Instance != null && RemasteredPlugin.Instance.HasPendingSelection(picker)
            && !(panelField.GetValue(picker) as GameObject);
    }
}
