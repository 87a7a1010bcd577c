/*
 * Registers the plugin's config entries with RiskOfOptions only through reflection, and only when
 * an assembly containing ModSettingsManager is loaded; otherwise BepInEx configuration is used
 * alone. For each entry it builds an option config by setting public fields by name, creates the
 * matching option type, and passes it to AddOption with the plugin's Guid and Name. After that it
 * loads the embedded PNG icon and passes it to SetModIcon. Each registration catches its own
 * exceptions, so one failure does not stop the rest.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace CommandQueueRemastered.Integrations {
    internal static class OptionalOptions {
        public static void Register(RemasteredPlugin plugin) {
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(candidate => candidate.GetType("RiskOfOptions.ModSettingsManager") != null);
            if (assembly == null) {
                plugin.LogInfo("RiskOfOptions not installed; using BepInEx configuration.");
                return;
            }
            // Every group toggle gets a checkbox.
            foreach (ConfigEntry<bool> entry in plugin.GroupOptions.Values)
                RegisterEntry(plugin, assembly, "CheckBoxOption", "CheckBoxConfig", entry);
            RegisterEntry(plugin, assembly, "CheckBoxOption", "CheckBoxConfig", plugin.RotateRepeatedItems);
            RegisterEntry(plugin, assembly, "ChoiceOption", "ChoiceConfig", plugin.BlockGameplayInput);
            RegisterEntry(plugin, assembly, "SliderOption", "SliderConfig", plugin.MenuScale);
            RegisterEntry(plugin, assembly, "SliderOption", "SliderConfig", plugin.ItemScale);
            RegisterEntry(plugin, assembly, "ChoiceOption", "ChoiceConfig", plugin.TemporaryItemBehavior);
            RegisterEntry(plugin, assembly, "ChoiceOption", "ChoiceConfig", plugin.EtherealItemBehavior);
            RegisterEntry(plugin, assembly, "ChoiceOption", "ChoiceConfig", plugin.ExclusiveItemSelection);
            RegisterIcon(plugin, assembly);
        }

        private static void RegisterEntry(RemasteredPlugin plugin, Assembly assembly, string optionName, string configName, ConfigEntryBase entry) {
            try {
                // With throwOnError true, a missing type throws here and is logged by the catch
                // below.
                object configuration = Activator.CreateInstance(assembly.GetType($"RiskOfOptions.OptionConfigs.{configName}", true));
                Set(configuration, "name", entry.Definition.Key);
                Set(configuration, "category", entry.Definition.Section);
                Set(configuration, "description", entry.Description.Description);
                Set(configuration, "restartRequired", false);
                // Both scale sliders use 0.5 to 2, and a value of 1.25 displays as "1.25x".
                if (entry == plugin.ItemScale) { Set(configuration, "min", 0.5f); Set(configuration, "max", 2f); Set(configuration, "formatString", "{0:0.00}x"); }
                if (entry == plugin.MenuScale) { Set(configuration, "min", 0.5f); Set(configuration, "max", 2f); Set(configuration, "formatString", "{0:0.00}x"); }
                // Activator selects the constructor from the runtime argument types; for example a
                // ConfigEntry<bool> together with a CheckBoxConfig.
                object option = Activator.CreateInstance(assembly.GetType($"RiskOfOptions.Options.{optionName}", true), entry, configuration);
                Type manager = assembly.GetType("RiskOfOptions.ModSettingsManager", true);
                // Asks for the exact overload taking a BaseOption and two strings; anything else
                // is treated as missing.
                MethodInfo add = manager.GetMethod("AddOption", new[] { assembly.GetType("RiskOfOptions.Options.BaseOption", true), typeof(string), typeof(string) });
                if (add == null) throw new MissingMethodException(manager.FullName, "AddOption");
                add.Invoke(null, new[] { option, RemasteredPlugin.Guid, RemasteredPlugin.Name });
                plugin.LogInfo($"RiskOfOptions registered {entry.Definition.Key}.");
            } catch (Exception exception) {
                plugin.LogError($"RiskOfOptions registration failed for {entry.Definition.Key}", exception);
            }
        }

        /// <summary>
        /// Only public fields are found. A missing or renamed field throws, and the caller logs
        /// that as a registration failure for the entry.
        /// </summary>
        private static void Set(object configuration, string name, object value) {
            FieldInfo field = configuration.GetType().GetField(name);
            if (field == null) throw new MissingFieldException(configuration.GetType().FullName, name);
            field.SetValue(configuration, value);
        }

        private static void RegisterIcon(RemasteredPlugin plugin, Assembly assembly) {
            try {
                using Stream resource = typeof(RemasteredPlugin).Assembly.GetManifestResourceStream("CommandQueueRemastered.icon.png");
                if (resource == null) { plugin.LogWarning("Embedded mod icon is missing."); return; }
                using var memory = new MemoryStream(); resource.CopyTo(memory);
                // The 2x2 size is a placeholder; LoadImage replaces the texture contents with the
                // PNG's own size.
                plugin.ModIconTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(plugin.ModIconTexture, memory.ToArray())) throw new InvalidDataException("Invalid mod icon PNG.");
                // Covers the whole texture, with a centred pivot.
                plugin.ModIcon = Sprite.Create(plugin.ModIconTexture, new Rect(0, 0, plugin.ModIconTexture.width, plugin.ModIconTexture.height), new Vector2(0.5f, 0.5f));
                Type manager = assembly.GetType("RiskOfOptions.ModSettingsManager", true);
                MethodInfo register = manager.GetMethod("SetModIcon", new[] { typeof(Sprite), typeof(string), typeof(string) });
                if (register == null) throw new MissingMethodException(manager.FullName, "SetModIcon");
                register.Invoke(null, new object[] { plugin.ModIcon, RemasteredPlugin.Guid, RemasteredPlugin.Name });
                plugin.LogInfo("RiskOfOptions mod icon registered.");
            } catch (Exception exception) {
                plugin.LogError("RiskOfOptions mod icon registration failed", exception);
            }
        }
    }
}
