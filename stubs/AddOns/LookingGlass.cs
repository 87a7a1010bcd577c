// Stand-in for the optional stats add-on (LookingGlass): item descriptions with the player's
// count, and its hook around every picker's OnDisplayBegin, which turns the menu's blur off.
// The hook is installed with Harmony as the assembly loads, as such add-ons hook game methods.
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RoR2;
using UnityEngine.UI;

namespace LookingGlass.ItemStatsNameSpace
{
    public static class ItemStats
    {
        public static string GetItemDescription(ItemDef itemDef, int newItemCount, CharacterMaster master, bool withOneMore, bool forceNew) =>
            Language.GetString(itemDef.descriptionToken) + "\nStats for " + newItemCount + (newItemCount == 1 ? " stack." : " stacks.");
    }
}

namespace LookingGlass.CommandWindowBlur
{
    public class NoWindowBlur
    {
        private static readonly NoWindowBlur instance = new NoWindowBlur();
        [ThreadStatic] private static bool calling;

        [ModuleInitializer]
        internal static void Hook() => new Harmony("stand-in.lookingglass").Patch(
            AccessTools.Method(typeof(PickupPickerController), "OnDisplayBegin"),
            prefix: new HarmonyMethod(typeof(NoWindowBlur), nameof(Around)) { priority = Priority.First });

        /// <summary>Runs the hook in place of the method; the hook's orig runs the method itself.</summary>
        private static bool Around(PickupPickerController __instance, NetworkUIPromptController networkUIPromptController, LocalUser localUser, CameraRigController cameraRigController)
        {
            if (calling) return true;
            calling = true;
            try
            {
                instance.OnDisplayBegin((self, prompt, user, camera) => AccessTools.Method(typeof(PickupPickerController), "OnDisplayBegin").Invoke(self, new object[] { prompt, user, camera }),
                    __instance, networkUIPromptController, localUser, cameraRigController);
            }
            finally { calling = false; }
            return false;
        }

        public void OnDisplayBegin(Action<PickupPickerController, NetworkUIPromptController, LocalUser, CameraRigController> orig, PickupPickerController self,
            NetworkUIPromptController networkUIPromptController, LocalUser localUser, CameraRigController cameraRigController)
        {
            orig(self, networkUIPromptController, localUser, cameraRigController);
            foreach (var image in self.panelInstance.GetComponentsInChildren<Image>(true))
                if (image.name.Contains("Blur")) image.enabled = false;
        }
    }
}
