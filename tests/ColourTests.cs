// Jobs 7, 8 and 9: the colour settings, the outfit's own tinted material, and colour sync.
using System.IO;
using System.Linq;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RallaTo.Tests
{
    /// <summary>
    /// Each test first calls FreshGame.Run, which runs the same method again in a load context and
    /// working folder of its own. The outer call then returns true and ends there, so the
    /// assertions only ever run against a new game.
    /// </summary>
    public class ColourTests
    {
        /// <summary>
        /// The path is relative, so it resolves inside the temporary folder that FreshGame.Run
        /// makes current, and each test reads and writes a config of its own.
        /// </summary>
        const string ConfigPath = "BepInEx/config/com.Jallanor.RallaTo.cfg";
        /// <summary>
        /// The outfit's emission colour when no setting or sync has changed it, given as 0–255
        /// channels scaled to Color's 0–1 range.
        /// </summary>
        static readonly Color Pink = new Color(255 / 255f, 161 / 255f, 244 / 255f);

        /// <summary>
        /// Rounds all four channels to three decimals before comparing, so values that went through
        /// division or a lerp still match. For example, 161/255f is about 0.63137 and becomes 0.631
        /// on both sides.
        /// </summary>
        static void SameColour(Color expected, Color actual) =>
            Assert.Equal(new[] { expected.r, expected.g, expected.b, expected.a }.Select(c => System.Math.Round(c, 3)), new[] { actual.r, actual.g, actual.b, actual.a }.Select(c => System.Math.Round(c, 3)));

        [Fact]
        public void SavedConfigValuesAreUsed()
        {
            if (FreshGame.Run(this)) return;
            Directory.CreateDirectory("BepInEx/config");
            // Written before Start so that the plugin binds to these saved values. Rainbow Speed
            // is left out so the last assertion can check that a missing key is written back with
            // its default.
            File.WriteAllText(ConfigPath, "[Colors]\nStatic Color = 00FF00FF\nEmission Power = 2.5\n");
            Game.Start();
            Game.OpenCatalog();
            var model = Game.Lobby(Game.User(true))[0];

            // Index 2 is the added skin, after the two skins the body already has.
            model.ApplySkin(2);
            Game.Frames(2);

            // The saved 00FF00FF comes through as opaque green instead of Pink, so the config
            // value wins over the default.
            SameColour(new Color(0, 1, 0), Game.Outfit(model).GetColor("_EmColor"));
            Assert.Equal(2.5f, Game.Outfit(model).GetFloat("_EmPower"));
            Assert.Contains("Rainbow Speed = 20", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void OptionsAppearInTheMenuAndEachChangeIsBroadcast()
        {
            if (FreshGame.Run(this)) return;
            Game.Start();
            // The settings are found under the same GUID the chainloader registers the plugin
            // with.
            var settings = ModSettingsManager.Mods["com.Jallanor.RallaTo"];
            int broadcasts = 0;
            // Each SetValue below should raise OnAuthorityColorChanged once, so this counter
            // tracks broadcasts.
            RaldetecColorController.OnAuthorityColorChanged += () => broadcasts++;

            Assert.Equal("Config options relating to the RallaTo skin mod.", settings.Description);
            Assert.Equal("DefRallaToIcon", settings.Icon.name);
            // Order matters here, since the lines below address the options by index 0 to 3.
            Assert.Equal(new[] { "Static Color", "Emission Power", "Rainbow Mode", "Rainbow Speed" }, settings.Options.Select(option => option.ConfigEntry.Key));
            Assert.IsType<ColorOption>(settings.Options[0]);
            Assert.IsType<CheckBoxOption>(settings.Options[2]);
            // Only the two sliders carry a StepSliderConfig, so the tuples are Emission Power and
            // then Rainbow Speed.
            Assert.Equal(new[] { (0f, 10f, 0.05f), (0.5f, 60f, 0.05f) },
                settings.Options.Select(option => option.Config).OfType<StepSliderConfig>().Select(slider => (slider.min, slider.max, slider.increment)));

            settings.Options[0].SetValue(new Color(0, 0, 1));
            settings.Options[1].SetValue(4f);
            settings.Options[2].SetValue(true);
            settings.Options[3].SetValue(7f);

            // Four changes give four broadcasts, and none is merged or dropped.
            Assert.Equal(4, broadcasts);
            // Lines without " = ", such as the section header and blanks, are filtered out. The
            // file already holds each new value, so every change is saved as it is made.
            Assert.Equal(new[] { "Static Color = 0000FFFF", "Emission Power = 4", "Rainbow Mode = True", "Rainbow Speed = 7" },
                File.ReadAllLines(ConfigPath).Where(line => line.Contains(" = ")));
        }

        [Fact]
        public void OutfitShowsItsOwnCopyInStaticThenRainbowColours()
        {
            if (FreshGame.Run(this)) return;
            Game.Start();
            Game.OpenCatalog();
            var model = Game.ModelOf(Game.Stage());

            model.ApplySkin(2);
            Game.Frames(2);

            var outfit = Game.Outfit(model);
            // The renderer gets its own material rather than the shared bodyMaterial, so tinting
            // it leaves the shared material alone. The copy still keeps the outfit's name.
            Assert.NotSame(RallaToPlugin.bodyMaterial, outfit);
            Assert.Equal("matRaldetecOutfit", outfit.name);
            SameColour(Pink, outfit.GetColor("_EmColor"));
            Assert.Equal(1f, outfit.GetFloat("_EmPower"));

            // With a period of 7 s the gradient's keys are 1 s apart; each frame shows the colour at
            // the time before its step.
            var settings = ModSettingsManager.Mods["com.Jallanor.RallaTo"].Options;
            // The period is set before rainbow mode is switched on, so the very first rainbow
            // frame already uses 7 s.
            settings[3].SetValue(7f);
            settings[2].SetValue(true);
            Game.Frames(1, 1f);
            // A 1 s step from time 0 shows the colour at time 0, which is the first key.
            SameColour(new Color(255 / 255f, 79 / 255f, 81 / 255f), outfit.GetColor("_EmColor"));
            Game.Frames(1, 0.5f);
            // The next 0.5 s step shows time 1 s, which is exactly the second key.
            SameColour(new Color(163 / 255f, 255 / 255f, 79 / 255f), outfit.GetColor("_EmColor"));
            Game.Frames(1, 1f);
            // A further 1 s step shows time 1.5 s, halfway between the second and third keys,
            // hence the 0.5 lerp.
            SameColour(Color.Lerp(new Color(163 / 255f, 255 / 255f, 79 / 255f), new Color(77 / 255f, 255 / 255f, 135 / 255f), 0.5f), outfit.GetColor("_EmColor"));
        }

        [Fact]
        public void ZeroPeriodHoldsTheFirstColour()
        {
            if (FreshGame.Run(this)) return;
            Directory.CreateDirectory("BepInEx/config");
            // Lowercase "true" is accepted. After thirty 1 s frames the colour must still be the
            // first key, so a zero period does not cycle.
            File.WriteAllText(ConfigPath, "[Colors]\nRainbow Mode = true\nRainbow Speed = 0\n");
            Game.Start();
            Game.OpenCatalog();
            var model = Game.ModelOf(Game.Stage());

            model.ApplySkin(2);
            Game.Frames(30, 1f);

            SameColour(new Color(255 / 255f, 79 / 255f, 81 / 255f), Game.Outfit(model).GetColor("_EmColor"));
        }

        [Fact]
        public void SyncColorReachesTheSlotOfItsUserOnly()
        {
            if (FreshGame.Run(this)) return;
            Game.Start();
            Game.OpenCatalog();
            // models[0] belongs to the authority user and models[1] to this non-authority one.
            var other = Game.User(false);
            var models = Game.Lobby(Game.User(true), other);
            foreach (var model in models)
                model.ApplySkin(2);
            Game.Frames(2);
            var blue = new Color(0.2f, 0.6f, 1f);

            // Addresses the netId of a new third user who has no slot, so neither display may
            // change.
            new SyncColor(ColorMode.Static, blue, Game.User(false).netIdentity.netId, 20, 0, 3).Send(NetworkDestination.Clients);
            Game.Frames(1);

            SameColour(Pink, Game.Outfit(models[0]).GetColor("_EmColor"));
            // The non-authority display has no colour until a sync names its user, so it reads as
            // default.
            SameColour(default, Game.Outfit(models[1]).GetColor("_EmColor"));

            // This time the message names the second slot's own user.
            new SyncColor(ColorMode.Static, blue, other.netIdentity.netId, 20, 0, 3).Send(NetworkDestination.Clients);
            Game.Frames(1);

            SameColour(Pink, Game.Outfit(models[0]).GetColor("_EmColor"));
            SameColour(blue, Game.Outfit(models[1]).GetColor("_EmColor"));
            // The last constructor argument lands in _EmPower.
            Assert.Equal(3f, Game.Outfit(models[1]).GetFloat("_EmPower"));
        }

        [Fact]
        public void SyncColorReachesItsBodyInAStage()
        {
            if (FreshGame.Run(this)) return;
            Game.Start();
            Game.OpenCatalog();
            var body = Game.Stage();
            Game.ModelOf(body).ApplySkin(2);
            Game.Frames(1);

            // In a stage the message names the body's own NetworkIdentity. There are no frames
            // between sending and checking, so the change is applied during Send.
            new SyncColor(ColorMode.Static, new Color(1, 0, 0), body.GetComponent<NetworkIdentity>().netId, 20, 0, 5).Send(NetworkDestination.Clients);

            SameColour(new Color(1, 0, 0), Game.Outfit(Game.ModelOf(body)).GetColor("_EmColor"));
            Assert.Equal(5f, Game.Outfit(Game.ModelOf(body)).GetFloat("_EmPower"));
        }

        [Fact]
        public void SyncColorRoundTripKeepsEveryField()
        {
            var writer = new NetworkWriter();
            // Every field gets a distinct, non-default value, so a dropped or swapped field would
            // change the bytes. No game is needed, so FreshGame is not used.
            new SyncColor(ColorMode.Rainbow, new Color(0.1f, 0.2f, 0.3f, 0.4f), new NetworkInstanceId(42), 12.5f, 3.25f, 7.75f).Serialize(writer);
            var received = new SyncColor();
            received.Deserialize(new NetworkReader(writer.ToArray()));
            var again = new NetworkWriter();
            received.Serialize(again);

            // Byte equality after a second serialisation shows that Deserialize reads the fields
            // in the same order and width that Serialize writes them.
            Assert.Equal(writer.ToArray(), again.ToArray());
        }
    }
}
