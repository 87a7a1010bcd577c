// Stand-in for the optional settings-menu add-on (RiskOfOptions): keeps each option under its
// mod, with the config the plug-in fills, and the mod's icon; a menu change sets the entry.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static readonly List<(string modGuid, string modName, BaseOption option)> Options = new List<(string, string, BaseOption)>();
        public static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        public static void AddOption(BaseOption option, string modGuid, string modName) => Options.Add((modGuid, modName, option));
        public static void SetModIcon(Sprite icon, string modGuid, string modName) => Icons[modGuid] = icon;
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public string name;
        public string category;
        public string description;
        public bool restartRequired;
    }

    public class CheckBoxConfig : BaseOptionConfig { }
    public class ChoiceConfig : BaseOptionConfig { }

    public class SliderConfig : BaseOptionConfig
    {
        public float min;
        public float max = 100;
        public string formatString = "{0}";
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public ConfigEntryBase Entry { get; }
        public BaseOptionConfig Config { get; }
        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config) { Entry = entry; Config = config; }
        /// <summary>What the menu does when the player changes the option.</summary>
        public virtual void Change(object value) => Entry.BoxedValue = value;
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) : base(configEntry, config) { }
    }

    public class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase configEntry, ChoiceConfig config) : base(configEntry, config) { }
    }

    public class SliderOption : BaseOption
    {
        public SliderOption(ConfigEntry<float> configEntry, SliderConfig config) : base(configEntry, config) { }
        /// <summary>The slider keeps its value between min and max, shown with the format string.</summary>
        public override void Change(object value)
        {
            var config = (SliderConfig)Config;
            base.Change(Math.Clamp((float)value, config.min, config.max));
        }
        public string Shown => string.Format(((SliderConfig)Config).formatString, Entry.BoxedValue);
    }
}
