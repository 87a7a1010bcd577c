/*
 * Supplies the description text for an item. It prefers an optional LookingGlass stats method,
 * found by reflection, and falls back to the game's language tokens. The constructor looks the
 * method up once. While the method is missing, Get retries the lookup no more than once every five
 * seconds of unscaled time. A single exception from the call disables it for the rest of this
 * object's life.
 */
using System;
using System.Linq;
using System.Reflection;
using CommandQueueRemastered;
using RoR2;
using UnityEngine;

namespace CommandQueueRemastered.Integrations
{
    internal sealed class ItemDescriptions
    {
        private readonly RemasteredPlugin plugin;
        private MethodInfo enhanced;
        private float nextLookup;
        private bool failed;
        private bool reportedMismatch;

        public ItemDescriptions(RemasteredPlugin plugin)
        {
            this.plugin = plugin;
            FindIntegration();
        }

        private void FindIntegration()
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("LookingGlass.ItemStatsNameSpace.ItemStats")).FirstOrDefault(candidate => candidate != null);
            enhanced = type?.GetMethod("GetItemDescription", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(ItemDef), typeof(int), typeof(CharacterMaster), typeof(bool), typeof(bool) }, null);
            // The warning is written once, and only when the type exists but no method has this
            // exact signature, so repeated retries do not flood the log.
            if (type != null && enhanced == null && !reportedMismatch) { reportedMismatch = true; plugin.LogWarning("LookingGlass API differs; using vanilla descriptions."); }
        }

        public string Get(ItemDef item, CharacterMaster master)
        {
            if (enhanced == null && Time.unscaledTime >= nextLookup)
            {
                nextLookup = Time.unscaledTime + 5f;
                FindIntegration();
            }
            if (enhanced != null && !failed && master)
            {
                try
                {
                    int count = master.inventory ? master.inventory.GetItemCountEffective(item.itemIndex) : 0;
                    // Only a non-empty string result is used. A null, non-string or empty result
                    // falls through to the vanilla text without setting failed.
                    if (enhanced.Invoke(null, new object[] { item, count, master, true, false }) is string text && text.Length > 0) return text;
                }
                catch (Exception error) { failed = true; plugin.LogError("LookingGlass description failed; using vanilla descriptions", error); }
            }
            string description = Language.GetString(item.descriptionToken);
            // A lookup that is blank or returns the token itself counts as missing, and the pickup
            // token's text is used instead.
            if (string.IsNullOrWhiteSpace(description) || description == item.descriptionToken) return Language.GetString(item.pickupToken);
            return description;
        }
    }
}
