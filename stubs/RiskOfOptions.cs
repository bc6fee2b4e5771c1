/*
 * Stand-in for the RiskOfOptions settings-menu mod (RiskOfOptions, RiskOfOptions.Options,
 * RiskOfOptions.OptionConfigs), not its own code: a plugin under its GUID and a manager that keeps
 * each mod's options, description and icon, as its menu would show them. SetValue stands for a
 * change a player makes through an option in the menu.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.0")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin { }

    public class ModSettings
    {
        public List<BaseOption> Options { get; } = new List<BaseOption>();
        public string Description { get; internal set; }
        public Sprite Icon { get; internal set; }
    }

    public static class ModSettingsManager
    {
        /// <summary>
        /// Each mod's settings, by the GUID of the plugin in the calling assembly.
        /// </summary>
        public static Dictionary<string, ModSettings> Mods { get; } = new Dictionary<string, ModSettings>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddOption(BaseOption option) => SettingsOf(Assembly.GetCallingAssembly()).Options.Add(option);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetModDescription(string description) => SettingsOf(Assembly.GetCallingAssembly()).Description = description;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetModIcon(Sprite iconSprite) => SettingsOf(Assembly.GetCallingAssembly()).Icon = iconSprite;

        static ModSettings SettingsOf(Assembly mod)
        {
            var guid = mod.GetTypes().Select(type => type.GetCustomAttribute<BepInPlugin>()).First(plugin => plugin != null).GUID;
            if (!Mods.TryGetValue(guid, out var settings))
                Mods[guid] = settings = new ModSettings();
            return settings;
        }
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase configEntry, BaseOptionConfig config)
        {
            ConfigEntry = configEntry;
            Config = config;
        }

        public ConfigEntryBase ConfigEntry { get; }
        public BaseOptionConfig Config { get; }

        /// <summary>
        /// A change made through the option sets its config entry.
        /// </summary>
        public void SetValue(object value) => ConfigEntry.BoxedValue = value;
    }

    public class ColorOption : BaseOption
    {
        public ColorOption(ConfigEntry<Color> configEntry, ColorOptionConfig config) : base(configEntry, config) { }
    }

    public class StepSliderOption : BaseOption
    {
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) : base(configEntry, config) { }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) : base(configEntry, config) { }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig { }
    public class ColorOptionConfig : BaseOptionConfig { }
    public class CheckBoxConfig : BaseOptionConfig { }

    public class StepSliderConfig : BaseOptionConfig
    {
        public float min;
        public float max;
        public float increment;
    }
}
