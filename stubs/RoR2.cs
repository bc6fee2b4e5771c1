/*
 * Stand-in for the game's own classes (RoR2, RoR2.ContentManagement, RoR2.SurvivorMannequins), not
 * the game's code: catalogs, skins and their application, character model and body, language
 * strings, network helpers, the lobby's mannequin slots and dynamic bones. ModelSkinController.ApplySkin
 * and Language.LoadStrings run through the hooks added for them with HookEndpointManager.Add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2
{
    public class ResourceAvailability
    {
        event Action onAvailable;
        bool available;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
                callback();
            else
                onAvailable += callback;
        }

        /// <summary>
        /// Called by the host when the resource is ready; runs what waits on it.
        /// </summary>
        public void MakeAvailable()
        {
            available = true;
            var callbacks = onAvailable;
            onAvailable = null;
            callbacks?.Invoke();
        }
    }

    public static class BodyCatalog
    {
        public static ResourceAvailability availability { get; } = new ResourceAvailability();

        /// <summary>
        /// Filled by the game's content before the host makes the catalog available.
        /// </summary>
        public static List<GameObject> bodyPrefabs { get; } = new List<GameObject>();

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(prefab => prefab && prefab.name == bodyName);
    }

    public class UnlockableDef : ScriptableObject { }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
    }

    public class CharacterBody : MonoBehaviour { }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public bool materialsDirty;

        /// <summary>
        /// Puts each renderer info's material on its renderer once the materials are marked dirty.
        /// </summary>
        void Update()
        {
            if (!materialsDirty)
                return;
            foreach (var info in baseRendererInfos)
                if (info.renderer)
                    info.renderer.sharedMaterial = info.defaultMaterial;
            materialsDirty = false;
        }

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool hideOnDeath;
            public bool ignoresMaterialOverrides;
        }

        public struct LightInfo
        {
            public Light light;
        }
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public GameObject rootObject;
        public Sprite icon;
        public UnlockableDef unlockableDef;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public SkinDefParams skinDefParams;
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
        public CharacterModel.LightInfo[] lightReplacements = Array.Empty<CharacterModel.LightInfo>();
        public MinionSkinReplacement[] minionSkinReplacements = Array.Empty<MinionSkinReplacement>();
        public ProjectileGhostReplacement[] projectileGhostReplacements = Array.Empty<ProjectileGhostReplacement>();

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
            public bool spawnPrefabOnModelObject;
            public GameObject prefab;
            public Vector3 localPosition;
            public Vector3 localRotation;
            public Vector3 localScale;
        }

        public struct MinionSkinReplacement { }
        public struct ProjectileGhostReplacement { }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        readonly List<GameObject> spawned = new List<GameObject>();

        public void ApplySkin(int skinIndex) =>
            HookEndpointManager.Chain<Action<ModelSkinController, int>>(typeof(ModelSkinController).GetMethod(nameof(ApplySkin)), (self, index) => self.ApplySkinUnhooked(index))(this, skinIndex);

        /// <summary>
        /// Destroys what the previous skin spawned, then applies the skin.
        /// </summary>
        void ApplySkinUnhooked(int skinIndex)
        {
            foreach (var instance in spawned)
                Destroy(instance);
            spawned.Clear();
            Apply(skins[skinIndex]);
        }

        /// <summary>
        /// Base skins first. A skin names objects under its own root object; each is found on this
        /// model by its path under that root.
        /// </summary>
        void Apply(SkinDef skin)
        {
            foreach (var baseSkin in skin.baseSkins ?? Array.Empty<SkinDef>())
                Apply(baseSkin);
            var parameters = skin.skinDefParams;
            if (!parameters)
                return;
            T OnThisModel<T>(Component component) => transform.Find(Util.BuildPrefabTransformPath(skin.rootObject.transform, component.transform)).GetComponent<T>();
            var characterModel = GetComponent<CharacterModel>();
            foreach (var info in parameters.rendererInfos ?? Array.Empty<CharacterModel.RendererInfo>())
            {
                var placed = info;
                placed.renderer = OnThisModel<Renderer>(info.renderer);
                var index = Array.FindIndex(characterModel.baseRendererInfos, baseInfo => baseInfo.renderer == placed.renderer);
                if (index >= 0)
                    characterModel.baseRendererInfos[index] = placed;
                characterModel.materialsDirty = true;
            }
            foreach (var replacement in parameters.meshReplacements ?? Array.Empty<SkinDefParams.MeshReplacement>())
                OnThisModel<SkinnedMeshRenderer>(replacement.renderer).sharedMesh = replacement.mesh;
            foreach (var activation in parameters.gameObjectActivations ?? Array.Empty<SkinDefParams.GameObjectActivation>())
            {
                var target = OnThisModel<Transform>(activation.gameObject.transform);
                if (!activation.spawnPrefabOnModelObject)
                {
                    target.gameObject.SetActive(activation.shouldActivate);
                    continue;
                }
                var instance = Instantiate(activation.prefab, target);
                instance.transform.localPosition = activation.localPosition;
                instance.transform.localEulerAngles = activation.localRotation;
                instance.transform.localScale = activation.localScale;
                spawned.Add(instance);
            }
        }
    }

    public class Language
    {
        /// <summary>
        /// LoadStrings puts only RAILGUNNER_BODY_NAME here in this stub, whereas the game reads its
        /// strings from its language files.
        /// </summary>
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        /// <summary>
        /// Loads the game's own strings.
        /// </summary>
        public void LoadStrings() =>
            HookEndpointManager.Chain<Action<Language>>(typeof(Language).GetMethod(nameof(LoadStrings)), language => language.SetStringByToken("RAILGUNNER_BODY_NAME", "Railgunner"))(this);

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token, out var text) ? text : token;
    }

    public static class Util
    {
        /// <summary>
        /// The "a/b/c" path from root down to the transform.
        /// </summary>
        public static string BuildPrefabTransformPath(Transform root, Transform transform)
        {
            var parts = new List<string>();
            for (var current = transform; current != root; current = current.parent)
                parts.Insert(0, current ? current.name : throw new ArgumentException($"{transform.name} is not under {root.name}"));
            return string.Join("/", parts);
        }

        /// <summary>
        /// This stub searches every live NetworkIdentity for the id, whereas the game looks it up
        /// in UNet's server or client object table.
        /// </summary>
        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId) =>
            MonoBehaviour.live.OfType<NetworkIdentity>().FirstOrDefault(identity => identity.netId.Equals(networkInstanceId))?.gameObject;

        /// <summary>
        /// This stub counts only hasAuthority, whereas the game also grants authority to the active
        /// server over an object no client owns.
        /// </summary>
        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity) => networkIdentity && networkIdentity.hasAuthority;
    }

    public static class UnityObjectExtensions
    {
        public static T AsValidOrNull<T>(this T obj) where T : UnityEngine.Object => obj ? obj : null;
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }

        void Awake() => instance = this;

        void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }
    }

    public class NetworkUser : MonoBehaviour
    {
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
    }

    /// <summary>
    /// This stub does nothing, whereas the real component moves its bones each frame.
    /// </summary>
    public class DynamicBone : MonoBehaviour
    {
        public List<DynamicBoneCollider> m_Colliders = new List<DynamicBoneCollider>();
    }

    public class DynamicBoneCollider : MonoBehaviour { }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        public static List<SurvivorDef> survivorDefs { get; } = new List<SurvivorDef>();
    }
}

namespace RoR2.SurvivorMannequins
{
    public class SurvivorMannequinDioramaController : MonoBehaviour
    {
        public SurvivorMannequinSlotController[] mannequinSlots = Array.Empty<SurvivorMannequinSlotController>();
    }

    public class SurvivorMannequinSlotController : MonoBehaviour
    {
        public NetworkUser networkUser;
    }
}

// Namespaces the mod names in using directives and takes nothing from.
namespace RoR2.Skills { internal static class NamespaceMarker { } }
namespace HG { internal static class NamespaceMarker { } }
