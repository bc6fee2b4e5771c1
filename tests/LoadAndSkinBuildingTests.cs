// Jobs 1 to 3: loading, the skin's name, and building the skin for the body and the lobby display.
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RallaTo.Tests
{
    /// <summary>
    /// Each test reruns itself in a fresh game through FreshGame.Run, then checks what the plugin
    /// built after Start and after the body catalog became available.
    /// </summary>
    public class LoadAndSkinBuildingTests
    {
        /// <summary>
        /// Every material the skin builds is expected to use this shader.
        /// </summary>
        const string Shader = "RoR2/Base/Shaders/HGStandard.shader";

        [Fact]
        public void LoadingRunsAwakeAndStart()
        {
            if (FreshGame.Run(this)) return;
            Game.Start();

            Assert.True(Chainloader.PluginInfos["com.Jallanor.RallaTo"].Instance is RallaToPlugin);
            Assert.Equal("matRaldetecOutfit", RallaToPlugin.bodyMaterial.name);
            Assert.Equal(Shader, RallaToPlugin.bodyMaterial.shader.name);
            Assert.Contains("Rainbow Speed = 20", File.ReadAllText("BepInEx/config/com.Jallanor.RallaTo.cfg"));
            // Sending a colour sync request right after load, with no lobby or body present, must
            // not throw.
            new RequestGlobalColorSync().Send(NetworkDestination.Clients);
        }

        [Fact]
        public void SkinNameTokenReadsRaldetec()
        {
            if (FreshGame.Run(this)) return;
            Game.Start();
            // A new Language that loads its strings after Start picks up the token the plugin
            // registered during load.
            var language = new Language();
            language.LoadStrings();

            Assert.Equal("Raldetec", language.GetLocalizedStringByToken("JALLANOR_SKIN_DEFRALLATO_NAME"));
        }

        [Fact]
        public void SkinIsAppendedToBodyAndDisplay()
        {
            if (FreshGame.Run(this)) return;
            Game.Start();
            Game.OpenCatalog();

            foreach (var controller in new[] { Game.ModelOf(Game.BodyPrefab), Game.DisplayPrefab.GetComponentInChildren<ModelSkinController>() })
            {
                // The two skins already there, plus the added one.
                Assert.Equal(3, controller.skins.Length);
                var skin = controller.skins[2];
                Assert.Equal(("DefRallaTo", "JALLANOR_SKIN_DEFRALLATO_NAME", "DefRallaToIcon"), (skin.name, skin.nameToken, skin.icon.name));
                Assert.Same(controller.gameObject, skin.rootObject);
                // baseSkins holds exactly one entry, the controller's skin at index 1, so the new
                // skin builds on the second skin.
                Assert.Same(controller.skins[1], Assert.Single(skin.baseSkins));
                var parameters = skin.skinDefParams;
                // Only the outfit renderer ignores material overrides, which keeps its tinted
                // material in place.
                Assert.Equal(new[] { ("mdlRailGunnerBase", "matRaldetecBody", false), ("mdlRailGunnerMetal", "matRaldetecOutfit", true) },
                    parameters.rendererInfos.Select(info => (info.renderer.name, info.defaultMaterial.name, info.ignoresMaterialOverrides)));
                Assert.All(parameters.rendererInfos, info => Assert.Equal(Shader, info.defaultMaterial.shader.name));
                // The backpack's replacement mesh carries the renderer's own name, while the other
                // two get new meshes.
                Assert.Equal(new[] { ("mdlRailGunnerBase", "RaldetecBody"), ("mdlRailGunnerMetal", "RaldetecOutfit"), ("mdlRailgunBackpackMesh", "mdlRailgunBackpackMesh") },
                    parameters.meshReplacements.Select(replacement => (replacement.renderer.name, replacement.mesh.name)));

                // The stored prefabs wait inactive, named as their sources, each with its bones.
                Assert.Equal(new[] { ("pelvis", "PelvisAdditions", 13, "gunEnd"), ("chest", "ChestAdditions", 23, "visor_topWing_end_end") },
                    parameters.gameObjectActivations.Select(activation =>
                    {
                        // InsertBones lists the bones each prefab splices in. The counts 13 and 23
                        // are the growth SkinApplicationTests checks for.
                        var insert = activation.prefab.GetComponent<InsertBones>();
                        return (activation.gameObject.name, activation.prefab.name, insert.newBones.Count, insert.newBones.Last().name);
                    }));
                // The prefabs stay inactive until the skin activates them on a model.
                Assert.All(parameters.gameObjectActivations, activation => Assert.False(activation.prefab.activeInHierarchy));
                // The chest additions target all three renderers.
                Assert.Equal(new[] { "mdlRailGunnerBase", "mdlRailGunnerMetal", "mdlRailgunBackpackMesh" }, parameters.gameObjectActivations[1].prefab.GetComponent<InsertBones>().rendererPaths);
            }
        }

        [Fact]
        public void MissingRendererIsLoggedAndLobbySkinStillBuilt()
        {
            if (FreshGame.Run(this)) return;
            Game.Start();
            RailgunnerContent.Load();
            // Removing the base renderer before MakeAvailable breaks element 0 of the body skin's
            // rendererInfos, and only on the body.
            Object.Destroy(Game.ModelOf(Game.BodyPrefab).transform.Find("mdlRailGunnerBase").GetComponent<SkinnedMeshRenderer>());
            BodyCatalog.availability.MakeAvailable();

            Assert.Contains("Field causing issue: Renderer Infos, element: 0", Game.Log.ToString());
            // The body keeps two skins while the display still gets three, so one failed model
            // does not stop the other.
            Assert.Equal(2, Game.ModelOf(Game.BodyPrefab).skins.Length);
            Assert.Equal(3, Game.DisplayPrefab.GetComponentInChildren<ModelSkinController>().skins.Length);
        }

        [Fact]
        public void ControllerWithOneSkinFailsBaseSkins()
        {
            if (FreshGame.Run(this)) return;
            Game.Start();
            RailgunnerContent.Load();
            var controller = Game.ModelOf(Game.BodyPrefab);
            // With a single skin left, the base skin at index 1 has nothing to point at.
            controller.skins = controller.skins.Take(1).ToArray();
            BodyCatalog.availability.MakeAvailable();

            Assert.Contains("Field causing issue: Base Skins, element: 1", Game.Log.ToString());
            Assert.Single(controller.skins);
        }

        [Fact]
        public void MissingBodyIsLoggedAndNothingIsAdded()
        {
            if (FreshGame.Run(this)) return;
            Game.Start();
            RailgunnerContent.Load();
            // Emptied before availability, so the body lookup fails. The display is then left at
            // two skins as well.
            BodyCatalog.bodyPrefabs.Clear();
            BodyCatalog.availability.MakeAvailable();

            Assert.Contains("Failed to add \"DefRallaTo\" skin because \"RailgunnerBody\" doesn't exist", Game.Log.ToString());
            Assert.Equal(2, Game.DisplayPrefab.GetComponentInChildren<ModelSkinController>().skins.Length);
        }
    }
}
