/*
 * Declares the four color settings as BepInEx config entries and, when the RiskOfOptions plugin is
 * loaded, shows them in its in-game settings menu. Init must run before any color controller
 * wakes, because controllers read these entries' values directly. Every entry's change handler
 * raises the authority color event, so any edit is sent to all players at once.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using R2API;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RallaTo
{
    public class Options
    {
        static bool? _rooEnabled;
        public static bool rooEnabled
        {
            get
            {
                // The loaded plugin list is checked once and the answer cached, so plugins loaded
                // later are not seen.
                if (_rooEnabled == null)
                {
                    _rooEnabled = Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions");
                }
                return (bool)_rooEnabled;
            }
        }

        public static AssetBundle assetBundle;

        public static ConfigEntry<Color> staticColor { get; set; }
        public static ConfigEntry<float> emissionPower { get; set; }
        public static ConfigEntry<bool> rainbowMode { get; set; }
        public static ConfigEntry<float> rainbowModePeriod { get; set; }

        public static void Init(AssetBundle assetBundle)
        {
            Options.assetBundle = assetBundle;
            // The section and key names identify the value in the config file, so renaming them
            // would leave players' saved values behind.
            staticColor = RallaToPlugin.Instance.Config.Bind(
                "Colors",
                "Static Color",
                new Color(255 / 255f, 161 / 255f, 244 / 255f),
                "What color the halo and outfit should be."
            );
            // All four handlers do the same thing: any change, from the menu or elsewhere,
            // triggers a full resend of this player's settings.
            staticColor.SettingChanged += (obj, args) =>
                {
                    ColorSettingChanged();
                };
            emissionPower = RallaToPlugin.Instance.Config.Bind(
                "Colors",
                "Emission Power",
                1f,
                "The emission power of the outfit color."
            );
            emissionPower.SettingChanged += (obj, args) =>
            {
                ColorSettingChanged();
            };
            rainbowMode = RallaToPlugin.Instance.Config.Bind(
                "Colors",
                "Rainbow Mode",
                false,
                "Whether or not to engage epic RGB gamer mode."
                );
            rainbowMode.SettingChanged += (obj, args) =>
            {
                ColorSettingChanged();
            };
            rainbowModePeriod = RallaToPlugin.Instance.Config.Bind(
                "Colors",
                "Rainbow Speed",
                20f,
                "How may seconds Rainbow Mode takes to complete one cycle."
                );
            rainbowModePeriod.SettingChanged += (obj, args) =>
            {
                ColorSettingChanged();
            };

            if (rooEnabled)
            {
                RoOInit();
            }
        }

        public static void ColorSettingChanged()
        {
            RaldetecColorController.InvokeAuthorityColorChanged();
        }

        static void RoOInit()
        {
            ModSettingsManager.AddOption(new ColorOption(staticColor, new ColorOptionConfig()));
            // The slider bounds limit only the menu; Bind sets no allowed range, so the config
            // file can still hold values outside them, such as a period of 0, which the
            // controller's period setter handles.
            ModSettingsManager.AddOption(new StepSliderOption(emissionPower, new StepSliderConfig { min=0, max=10, increment = 0.05f}));
            ModSettingsManager.AddOption(new CheckBoxOption(rainbowMode, new CheckBoxConfig()));
            ModSettingsManager.AddOption(new StepSliderOption(rainbowModePeriod, new StepSliderConfig { min = 0.5f, max=60, increment = 0.05f}));
            ModSettingsManager.SetModDescription("Config options relating to the RallaTo skin mod.");
            // Loads the icon from the bundle passed to Init.
            ModSettingsManager.SetModIcon(assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\RallaTo\Icons\DefRallaToIcon.png"));
        }
    }
}
