/*
 * Loads an embedded asset bundle, switches two of its materials to the game's standard shader, and
 * hooks language loading so the skin's name token resolves. Once the body catalog is available, it
 * builds the skin twice: once against the gameplay body model and once against the survivor's
 * lobby display. Each copy is appended to that model's skin controller and recorded in a two-slot
 * array. That array goes to a shared event subscriber, whose lobby and run skin-applied events
 * attach a colour controller; a global different-skin event removes it. Awake creates the
 * subscriber and sets bone transformations before Start runs.
 */
using BepInEx;
using MonoMod.RuntimeDetour.HookGen;
using MwSkinAdditions;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RallaTo
{
    [BepInPlugin("com.Jallanor.RallaTo", "RallaTo", "1.0.0")]
    [BepInDependency(R2API.Networking.NetworkingAPI.PluginGUID)]
    public class RallaToPlugin : BaseUnityPlugin
    {
        internal static RallaToPlugin Instance
        {
            get; private set;
        }
        /// <summary>
        /// Returns null until Start has set Instance. Callers dereference the result directly, so
        /// they depend on Start having run first.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger
        {
            get
            {
                return Instance?.Logger;
            }
        }

        /// <summary>
        /// Shared by every static loader here; it is filled once in Start before any LoadAsset call
        /// reads it.
        /// </summary>
        private static AssetBundle assetBundle;
        /// <summary>
        /// Created and given bone transformations in Awake, then given the skins and event handlers
        /// in AfterBodyCatalogInit before its Init call.
        /// </summary>
        private static MwSkinAdditions.EventSub eventSub;

        /// <summary>
        /// Loaded from the outfit material path in AfterStart, which runs after ReplaceShaders has
        /// retargeted that path's material.
        /// </summary>
        public static Material bodyMaterial;


        /// <summary>
        /// Order matters: the bundle must exist before ReplaceShaders and AfterStart read from it.
        /// Skin creation is deferred through the catalog callback because it needs the body
        /// prefabs.
        /// </summary>
        void Start()
        {
            Instance = this;

            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RallaTo.miyowirallato"))
            {
                assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
            }

            // Defers skin building until the body catalog is available, since both skin copies
            // look up the survivor's body prefab through it.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Installs a detour on Language.LoadStrings; the handler receives the original method
            // as its first argument and must call it.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));

            ReplaceShaders();

            AfterStart();
        }

        private void AfterStart()
        {
            Options.Init(assetBundle);

            bodyMaterial = assetBundle.LoadAsset<Material>("Assets/SkinAssets/RallaTo/matRaldetecOutfit.mat");
        }

        /// <summary>
        /// The skins array may still hold null slots if either skin copy failed to build, because
        /// the add methods log and return without filling their slot. Handlers are subscribed
        /// before Init so they are in place when the subscriber starts.
        /// </summary>
        private static void AfterBodyCatalogInit()
        {
            eventSub.skinDefs = skins;

            eventSub.SkinAppliedLobby += AddColorController;
            eventSub.SkinAppliedRun += AddColorController;

            // This is a static event, so the removal handler is registered on the type rather than
            // on this subscriber instance.
            EventSub.DifferentSkinAppliedGlobal += RemoveColorController;

            eventSub.Init();
        }

        /// <summary>
        /// Holds every material whose shader was swapped. It is filled only by
        /// LoadMaterialsWithReplacedShader.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                "Assets/SkinAssets/RallaTo/matRaldetecBody.mat",
                "Assets/SkinAssets/RallaTo/matRaldetecOutfit.mat"
            );
        }

        /// <summary>
        /// Loads the shader once and blocks until the Addressables request finishes, then gives
        /// that same shader to every listed bundle material. A path missing from the bundle makes
        /// LoadAsset return null, and the shader assignment then throws.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (var materialPath in materialPaths)
            {
                var mat = assetBundle.LoadAsset<Material>(materialPath);
                mat.shader = shader;
                materialsWithRoRShader.Add(mat);
            }
        }

        /// <summary>
        /// The original loader runs first so the game's own strings exist. The added token is the
        /// same one set as the skin's nameToken.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);

            self.SetStringByToken("JALLANOR_SKIN_DEFRALLATO_NAME", "Raldetec");

        }


        /// <summary>
        /// Skin creation must come first, because AfterBodyCatalogInit hands the filled skins array
        /// to the subscriber.
        /// </summary>
        private static void BodyCatalogInit()
        {
            AddRailgunnerBodyDefRallaToSkin();

            AfterBodyCatalogInit();
        }





        /// <summary>
        /// Slot 0 holds the gameplay-body skin and slot 1 the lobby-display skin. A slot stays null
        /// if that copy was not added.
        /// </summary>
        private static RoR2.SkinDef[] skins = new RoR2.SkinDef[2];

        private static void RailgunnerBodyDefRallaToSkinAdded(RoR2.SkinDef skinDef, GameObject bodyPrefab)
        {
            skins[0] = skinDef;
        }

        /// <summary>
        /// Builds one SkinDef for any model root and its skin controller; it is called once for the
        /// body model and once for the lobby display. Each section is wrapped in
        /// Helpers.TryCatchThrow with a label. The caller logs a FieldException's message as the
        /// field causing the issue, and the trailing numbers given to ThrowIfNull match each
        /// entry's array position.
        /// </summary>
        private static SkinDef CreateRailgunnerBodyDefRallaToSkin(GameObject mdl, ModelSkinController skinController)
        {
            // Get the renderers and lights that are children of the model prefab
            var renderers = mdl.GetComponentsInChildren<Renderer>(true);
            var lights = mdl.GetComponentsInChildren<Light>(true);

            // Initialize the skin's objects
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            SkinDefParams skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams = skinParams;

            // Set data
            skin.name = "DefRallaTo";
            // Must match the token added in LanguageLoadStrings, or the skin menu shows the raw
            // token.
            skin.nameToken = "JALLANOR_SKIN_DEFRALLATO_NAME";
            // The renderer references and bone paths below are all resolved under this same root.
            skin.rootObject = mdl;

            // Filled after the mesh replacements are set and before the activation section, so the
            // InsertBones components configured there receive these paths.
            var skinnedRendererPaths = new List<string>();

            Helpers.TryCatchThrow("Icon", () =>
            {
                // The icon used in the skins menu and anywhere else.
                skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\RallaTo\\Icons\\DefRallaToIcon.png");
            });
            Helpers.TryCatchThrow("Unlockable Name", () =>
            {
                // For achievement-based skins
                skin.unlockableDef = null;
            });
            Helpers.TryCatchThrow("Base Skins", () =>
            {
                // Index 1 is read from the controller's original array, because the caller appends
                // the new skin only after this method returns. A controller with fewer than two
                // skins fails this section.
                skin.baseSkins = new SkinDef[]
                {
                    skinController.skins.ThrowIfOutOfBounds(1, $"Index 1 is out of bounds of skins array")
                };
            });
            // Both renderers are found by object name among all child renderers, including
            // inactive ones. Only the outfit renderer ignores material overrides.
            Helpers.TryCatchThrow("Renderer Infos", () =>
            {
                // Mechanism to add materials to the model
                skinParams.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new RoR2.CharacterModel.RendererInfo
                    {
                        // This is the body material whose shader ReplaceShaders switched to the
                        // game's standard shader.
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/SkinAssets/RallaTo/matRaldetecBody.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.FirstOrDefault(r => r.name == "mdlRailGunnerBase").ThrowIfNull("There is no renderer with the name \"mdlRailGunnerBase\"", 0),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new RoR2.CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/SkinAssets/RallaTo/matRaldetecOutfit.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.FirstOrDefault(r => r.name == "mdlRailGunnerMetal").ThrowIfNull("There is no renderer with the name \"mdlRailGunnerMetal\"", 1),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = true
                    },
                };
            });
            // Three meshes replace those on the body, outfit and backpack renderers, again found
            // by name.
            Helpers.TryCatchThrow("MeshReplacements", () =>
            {
                // Mechanism to replace meshes on renderers
                skinParams.meshReplacements = new SkinDefParams.MeshReplacement[]
                {
                        new SkinDefParams.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\RallaTo\\Meshes\\RaldetecBody.mesh"),
                            renderer = renderers.FirstOrDefault(r => r.name == "mdlRailGunnerBase").ThrowIfNull("There is no renderer with the name \"mdlRailGunnerBase\"", 0)
                        },
                        new SkinDefParams.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\RallaTo\\Meshes\\RaldetecOutfit.mesh"),
                            renderer = renderers.FirstOrDefault(r => r.name == "mdlRailGunnerMetal").ThrowIfNull("There is no renderer with the name \"mdlRailGunnerMetal\"", 1)
                        },
                        new SkinDefParams.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\RallaTo\\Meshes\\mdlRailgunBackpackMesh.mesh"),
                            renderer = renderers.FirstOrDefault(r => r.name == "mdlRailgunBackpackMesh").ThrowIfNull("There is no renderer with the name \"mdlRailgunBackpackMesh\"", 2)
                        },
                };
            });

            // Create list of all replacements for renderers that are SkinnedMeshRenderers
            foreach (var replacement in skinParams.meshReplacements)
            {
                // Only skinned mesh renderers are recorded, since these are the renderers the
                // InsertBones components receive paths for. Each path is relative to the model
                // root.
                if (replacement.renderer is SkinnedMeshRenderer)
                {
                    skinnedRendererPaths.Add(Util.BuildPrefabTransformPath(mdl.transform, replacement.renderer.transform));
                }
            }

            // Each entry pairs an armature bone found by path (pelvis, then chest) with a cloned
            // prefab and the local position, rotation and scale used for it on that bone.
            Helpers.TryCatchThrow("Game Object Activations", () =>
            {
                // Mechanism to activate or deactivate game objects on the model prefab
                skinParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[]
                {
                        new SkinDefParams.GameObjectActivation
                        {
                            // Transform.Find returns null for a missing path, so ThrowIfNull stops
                            // this section with element 0.
                            gameObject = mdl.transform.Find("RailGunnerArmature/ROOT/base/pelvis").ThrowIfNull("There is no renderer at path \"RailGunnerArmature/ROOT/base/pelvis\"", 0).gameObject,
                            shouldActivate = false,
                            spawnPrefabOnModelObject = true,
                            localPosition = new Vector3(5.719758E-05f, 0.263644f, 0.1136707f),
                            localRotation = new Vector3(349.0738f, 180f, 180f),
                            localScale = new Vector3(1f, 1f, 1.000001f),
                            prefab = assetBundle.LoadAsset<GameObject>("Assets/SkinAssets/RallaTo/Prefabs/PelvisAdditions.prefab").ClonePrefab().WithComponent<InsertBones>(c =>
                            {
                                c.rendererPaths.AddRange(skinnedRendererPaths);
                                c.afterPath = "RailGunnerArmature/ROOT/base/pelvis/belt.r/satchel1/satchel1_end";
                                // Each GetChild call adds the child and also binds it for the next
                                // step. The list is therefore the prefab root followed by a single
                                // chain of first children, backpack through gunEnd: 13 transforms
                                // in all. Reordering the prefab hierarchy changes this list.
                                var prefabRoot = c.transform;
                                c.newBones.Add(prefabRoot);
                                c.newBones.Add(prefabRoot.GetChild(0, out var backpack));
                                c.newBones.Add(backpack.GetChild(0, out var backpackEnd));
                                c.newBones.Add(backpackEnd.GetChild(0, out var strap1));
                                c.newBones.Add(strap1.GetChild(0, out var strap1End));
                                c.newBones.Add(strap1End.GetChild(0, out var strap2));
                                c.newBones.Add(strap2.GetChild(0, out var strap2End));
                                c.newBones.Add(strap2End.GetChild(0, out var GunBase));
                                c.newBones.Add(GunBase.GetChild(0, out var GunBaseEnd));
                                c.newBones.Add(GunBaseEnd.GetChild(0, out var rod));
                                c.newBones.Add(rod.GetChild(0, out var rodEnd));
                                c.newBones.Add(rodEnd.GetChild(0, out var gun));
                                c.newBones.Add(gun.GetChild(0, out var gunEnd));
                            })
                        },
                        new SkinDefParams.GameObjectActivation
                        {
                            gameObject = mdl.transform.Find("RailGunnerArmature/ROOT/base/stomach/chest").ThrowIfNull("There is no renderer at path \"RailGunnerArmature/ROOT/base/stomach/chest\"", 1).gameObject,
                            shouldActivate = false,
                            spawnPrefabOnModelObject = true,
                            localPosition = new Vector3(-7.057567E-05f, -0.09830481f, 0.05679398f),
                            localRotation = new Vector3(352.6582f, 359.7031f, 0.1301684f),
                            localScale = new Vector3(1f, 1f, 1f),
                            prefab = assetBundle.LoadAsset<GameObject>("Assets/SkinAssets/RallaTo/Prefabs/ChestAdditions.prefab").ClonePrefab().WithComponent<InsertBones>(c =>
                            {
                                c.rendererPaths.AddRange(skinnedRendererPaths);
                                c.afterPath = "RailGunnerArmature/ROOT/base/stomach/chest/scarf1/scarf2/scarf2_end";
                                // The list begins at the chest prefab root and then takes its
                                // children in the order 0, 2, 1, 3 rather than by index. Each
                                // child's chain follows first children: scarf (2), BG (2),
                                // headwear (9) and headpiece (9), for 23 transforms in total.
                                var prefabRoot = c.transform;
                                c.newBones.Add(prefabRoot);
                                c.newBones.Add(prefabRoot.GetChild(0, out var scarf1));
                                c.newBones.Add(scarf1.GetChild(0, out var scarfEnd));
                                c.newBones.Add(prefabRoot.GetChild(2, out var BG));
                                c.newBones.Add(BG.GetChild(0, out var BG_end));
                                c.newBones.Add(prefabRoot.GetChild(1, out var headwear));
                                c.newBones.Add(headwear.GetChild(0, out var headwear1));
                                c.newBones.Add(headwear1.GetChild(0, out var headwear1_end));
                                c.newBones.Add(headwear1_end.GetChild(0, out var headwear2));
                                c.newBones.Add(headwear2.GetChild(0, out var headwear2_end));
                                c.newBones.Add(headwear2_end.GetChild(0, out var headwear2_flap));
                                c.newBones.Add(headwear2_flap.GetChild(0, out var headwear2_flap_end));
                                c.newBones.Add(headwear2_flap_end.GetChild(0, out var headwear3));
                                c.newBones.Add(headwear3.GetChild(0, out var headwear3_end));
                                c.newBones.Add(prefabRoot.GetChild(3, out var headpiece));
                                c.newBones.Add(headpiece.GetChild(0, out var headpiece_end));
                                c.newBones.Add(headpiece_end.GetChild(0, out var headpiece_end_end));
                                c.newBones.Add(headpiece_end_end.GetChild(0, out var visor));
                                c.newBones.Add(visor.GetChild(0, out var visor_end));
                                c.newBones.Add(visor_end.GetChild(0, out var visor_end_end));
                                c.newBones.Add(visor_end_end.GetChild(0, out var visor_topWing));
                                c.newBones.Add(visor_topWing.GetChild(0, out var visor_topWing_end));
                                c.newBones.Add(visor_topWing_end.GetChild(0, out var visor_topWing_end_end));
                            })
                        },
                };
            });
            // Empty arrays are assigned here rather than leaving these fields unset.
            Helpers.TryCatchThrow("Light Infos", () =>
            {
                skinParams.lightReplacements = Array.Empty<CharacterModel.LightInfo>();
            });
            Helpers.TryCatchThrow("Minion Skin Replacements", () =>
            {
                // This is where you can define what minion skin a unit will send out
                skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
            });
            Helpers.TryCatchThrow("Projectile Ghost Replacements", () =>
            {
                skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
            }
            );

            return skin;
        }

        /// <summary>
        /// Only records the lobby copy; the display prefab argument is not read.
        /// </summary>
        private static void RailgunnerBodyDefRallaToLobbySkinAdded(RoR2.SkinDef skinDef, GameObject displayPrefab)
        {
            skins[1] = skinDef;
        }



        /// <summary>
        /// Runs two phases, each in its own try/catch, so an exception while building the body skin
        /// is logged and the lobby phase still runs. The early returns inside the first phase leave
        /// the whole method, however, and then skip the lobby skin.
        /// </summary>
        private static void AddRailgunnerBodyDefRallaToSkin()
        {
            string bodyName = "RailgunnerBody";
            string skinName = "DefRallaTo";

            GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

            // The Unity object check is false for both null and destroyed objects.
            if (!bodyPrefab)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                return;
            }

            try
            {
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();

                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }
                // A missing modelTransform throws here, and the general catch below logs it.
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Create and value the new skin
                SkinDef skin = CreateRailgunnerBodyDefRallaToSkin(model, skinController);

                // Add the new skin to the skin list (array)
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                RailgunnerBodyDefRallaToSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                var elementException = e.InnerException as ElementException;
                if (elementException is not null)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}, element: {elementException.Index}");
                    InstanceLogger.LogWarning(elementException.Message);
                    InstanceLogger.LogError(e.InnerException);
                }
                else
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                    InstanceLogger.LogError(e.InnerException);
                }
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }

            try
            {
                // Third party render support (lobby, stage intro, run summary screen)
                SurvivorDef survivor = ContentManager.survivorDefs.FirstOrDefault(d => d.bodyPrefab == bodyPrefab);
                if (!survivor)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\" because SurvivorDef doesn't exist");
                    return;
                }
                GameObject display = survivor.displayPrefab;
                // Searching the children is needed because the controller may sit below the
                // display root. Its own GameObject becomes the model root, so the renderer names
                // and bone paths must also exist under it.
                ModelSkinController skinController = display.GetComponentInChildren<ModelSkinController>();
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Create and value the new skin
                SkinDef skin = CreateRailgunnerBodyDefRallaToSkin(skinController.gameObject, skinController);

                // Add the new skin to the skin list (array)
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                RailgunnerBodyDefRallaToLobbySkinAdded(skin, display);
            }
            catch (FieldException e)
            {
                var elementException = e.InnerException as ElementException;
                if (elementException is not null)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}, element: {elementException.Index}");
                    InstanceLogger.LogWarning(elementException.Message);
                    InstanceLogger.LogError(e.InnerException);
                }
                else
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                    InstanceLogger.LogError(e.InnerException);
                }
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Unity calls Awake before Start, so the subscriber and its bone transformations exist
        /// before the catalog callback can configure it.
        /// </summary>
        private void Awake()
        {
            R2API.Networking.NetworkingAPI.RegisterMessageType<SyncColor>();
            R2API.Networking.NetworkingAPI.RegisterMessageType<RequestGlobalColorSync>();
            eventSub = new EventSub();
            BoneTransformations.Init(eventSub);
        }
        /// <summary>
        /// Runs for both lobby and run skin application and adds a new component each time it is
        /// called. The Unity check skips null or destroyed models.
        /// </summary>
        private static void AddColorController(GameObject mdl)
        {
            if (mdl)
                mdl.AddComponent<RaldetecColorController>();
        }
        /// <summary>
        /// Does nothing when the body lacks the controller. Destroy removes the component at the
        /// end of the current frame, not immediately.
        /// </summary>
        private static void RemoveColorController(GameObject body)
        {
            if (body && body.TryGetComponent<RaldetecColorController>(out var controller))
                Destroy(controller);
        }
    }
}
