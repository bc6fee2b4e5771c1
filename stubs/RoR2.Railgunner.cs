/*
 * Stand-in for the game's own Railgunner content, which is not here: built plainly, as the mod
 * expects to find it. The body prefab RailgunnerBody (network identity, body, model locator) and the
 * lobby display prefab each hold a model with a skin controller of two plain skins, a character
 * model, the three skinned renderers and the armature they are bound to.
 */
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class RailgunnerContent
    {
        /// <summary>
        /// For the host: builds the prefabs, inactive as prefabs are, and enters them in the body
        /// catalog and the survivor list.
        /// </summary>
        public static void Load()
        {
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);

            var body = new GameObject("RailgunnerBody");
            body.transform.SetParent(prefabs.transform);
            body.AddComponent<NetworkIdentity>();
            var characterBody = body.AddComponent<CharacterBody>();
            var model = BuildModel(body.transform);
            model.GetComponent<CharacterModel>().body = characterBody;
            body.AddComponent<ModelLocator>().modelTransform = model.transform;

            var display = new GameObject("RailgunnerDisplay");
            display.transform.SetParent(prefabs.transform);
            BuildModel(display.transform);

            BodyCatalog.bodyPrefabs.Add(body);
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = "Railgunner";
            survivor.bodyPrefab = body;
            survivor.displayPrefab = display;
            ContentManager.survivorDefs.Add(survivor);
        }

        static GameObject BuildModel(Transform parent)
        {
            var model = parent.FindOrCreate("mdlRailGunner").gameObject;
            var armature = model.transform.FindOrCreate("RailGunnerArmature/ROOT/base");
            armature.FindOrCreate("pelvis/belt.r/satchel1/satchel1_end");
            armature.FindOrCreate("stomach/chest/scarf1/scarf2/scarf2_end");
            armature.FindOrCreate("stomach/chest/clavicle.l/upper_arm.l/lower_arm.l/hand.l");
            armature.FindOrCreate("stomach/chest/clavicle.r/upper_arm.r/lower_arm.r/hand.r");
            armature.FindOrCreate("stomach/backpack");
            var bones = model.transform.Find("RailGunnerArmature").gameObject.GetComponentsInChildren<Transform>(true);

            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.baseRendererInfos = new[] { "mdlRailGunnerBase", "mdlRailGunnerMetal", "mdlRailgunBackpackMesh" }.Select(name =>
            {
                var renderer = model.transform.FindOrCreate(name).gameObject.AddComponent<SkinnedMeshRenderer>();
                renderer.bones = bones.ToArray();
                renderer.sharedMesh = new Mesh { name = name };
                return new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = new Material((Shader)null) { name = "mat" + name } };
            }).ToArray();

            model.AddComponent<ModelSkinController>().skins = new[] { PlainSkin("skinRailGunnerDefault", characterModel), PlainSkin("skinRailGunnerAlt", characterModel) };
            return model;
        }

        /// <summary>
        /// A skin of the model's own meshes, with materials of its own.
        /// </summary>
        static SkinDef PlainSkin(string name, CharacterModel characterModel)
        {
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = name;
            skin.nameToken = name.ToUpperInvariant();
            skin.rootObject = characterModel.gameObject;
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams.rendererInfos = characterModel.baseRendererInfos.Select(info =>
            {
                info.defaultMaterial = new Material(info.defaultMaterial) { name = info.defaultMaterial.name + "_" + name };
                return info;
            }).ToArray();
            skin.skinDefParams.meshReplacements = characterModel.baseRendererInfos
                .Select(info => new SkinDefParams.MeshReplacement { renderer = info.renderer, mesh = ((SkinnedMeshRenderer)info.renderer).sharedMesh }).ToArray();
            return skin;
        }
    }
}
