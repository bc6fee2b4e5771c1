/*
 * Gives each character its own copy of the skin's body material, tints it with a fixed or looping
 * rainbow emission color, and keeps every client's copy in step. Awake swaps that copy into the
 * model's renderer infos. Start finds which network identity owns this character and, if the local
 * player has authority, subscribes to the shared static authority event, then asks every client to
 * resend its settings. Incoming SyncColor messages arrive through SyncColorSettings, and Update
 * moves the rainbow forward each frame. The same component serves lobby mannequins and in-stage
 * bodies, and it picks its identity by whether a stage is running.
 */
using MwSkinAdditions;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.SurvivorMannequins;
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace RallaTo
{
    public class RaldetecColorController : MonoBehaviour
    {
        /// <summary>
        /// The first and last entries are equal, so the gradient ends on the color it starts with
        /// and the loop in Update shows no jump when the stopwatch wraps.
        /// </summary>
        static Color[] rainbowColors = new Color[] {
            new Color(255/255f,79/255f,81/255f),
            new Color(163/255f,255/255f,79/255f),
            new Color(77/255f,255/255f,135/255f),
            new Color(76/255f,255/255f,243/255f),
            new Color(79/255f,81/255f,255/255f),
            new Color(189/255f,79/255f,255/255f),
            new Color(255/255f,79/255f,209/255f),
            new Color(255/255f,79/255f,81/255f),
        };

        public static SurvivorMannequinDioramaController _dioramaController;
        /// <summary>
        /// The search runs only while no stage exists and the cached reference is missing or
        /// destroyed; otherwise the cached value is returned as is.
        /// </summary>
        public static SurvivorMannequinDioramaController dioramaController
        {
            get
            {
                if (!Stage.instance && !_dioramaController)
                {
                    _dioramaController = FindFirstObjectByType<SurvivorMannequinDioramaController>();
                }
                return _dioramaController;
            }
        }
        Material materialInstance;
        SkinnedMeshRenderer _outfitRenderer;
        SkinnedMeshRenderer outfitRenderer
        {
            get
            {
                // A failed lookup leaves the field empty, so the search for the named child runs
                // again on the next access.
                if (!_outfitRenderer)
                {
                    GameObject model = SkinEvents.GetModelFromEventBody(this.gameObject);
                    _outfitRenderer = model.AsValidOrNull()?.transform.Find("mdlRailGunnerMetal").AsValidOrNull()?.GetComponent<SkinnedMeshRenderer>();                
                }
                return _outfitRenderer;
            }
        }

        CharacterModel characterModel;
        ModelSkinController modelSkinController;

        public static event Action OnAuthorityColorChanged;

        NetworkIdentity netIdentity;
        bool resolvedAuthority;

        static Gradient _rainbowGradient;
        static Gradient rainbowGradient
        {
            get
            {
                if (_rainbowGradient == null)
                {
                    _rainbowGradient = new Gradient();

                    GradientColorKey[] colorKeys = new GradientColorKey[rainbowColors.Length];

                    // The keys are spread evenly over 0 to 1: with eight colors the step is 1/7,
                    // so key j sits at j/7 and the last key lands exactly on 1.
                    float step = 1f / (rainbowColors.Length - 1);
                    for (int j = 0; j < rainbowColors.Length; j++)
                    {
                        colorKeys[j] = new GradientColorKey(rainbowColors[j], step * j);
                    }

                    // One alpha key keeps the whole gradient fully opaque.
                    _rainbowGradient.SetKeys(colorKeys, new GradientAlphaKey[] { new GradientAlphaKey(1, 0) });
                }
                return _rainbowGradient;
            }
        }

        ColorMode mode;
        float rainbowStopwatch;
        /// <summary>
        /// This is the reciprocal of the period, kept current by the rainbowPeriod setter so that
        /// Update multiplies instead of dividing.
        /// </summary>
        float rainbowTimeScale;
        float _rainbowPeriod;
        float rainbowPeriod
        {
            get
            {
                return _rainbowPeriod;
            }
            set 
            {
                _rainbowPeriod = value;
                // A period near zero would make the reciprocal blow up, so the scale drops to 0
                // and the rainbow holds the gradient's first color.
                if (Mathf.Approximately(value, 0))
                {
                    rainbowTimeScale = 0;
                    return;
                }
                rainbowTimeScale = 1 / value;
            }
        }

        public static void InvokeAuthorityColorChanged()
        {
            OnAuthorityColorChanged?.Invoke();
        }

        public void Awake()
        {
            // These start from the local option values; for other players' characters they are
            // replaced once that player's SyncColor message arrives.
            mode = Options.rainbowMode.Value ? ColorMode.Rainbow : ColorMode.Static;
            rainbowPeriod = Options.rainbowModePeriod.Value;

            // Each controller owns its own clone, so recoloring one character never changes the
            // shared plugin material or other players.
            materialInstance = new Material(RallaToPlugin.bodyMaterial);

            GameObject model = SkinEvents.GetModelFromEventBody(this.gameObject);
            if (model)
            {
                characterModel = model.GetComponent<CharacterModel>();
                modelSkinController = model.GetComponent<ModelSkinController>();
                if (modelSkinController && characterModel)
                {
                    UpdateBaseRendererInfos();
                }
            }
        }

        void UpdateBaseRendererInfos()
        {
            for (int i = 0; i < characterModel.baseRendererInfos.Length; i++)
            {
                CharacterModel.RendererInfo localInfo = characterModel.baseRendererInfos[i];
                // Only the first renderer that uses the shared body material is redirected to the
                // clone; the element is copied out, changed and written back so the array holds
                // the change.
                if (localInfo.defaultMaterial == RallaToPlugin.bodyMaterial)
                {
                    localInfo.defaultMaterial = materialInstance;

                    characterModel.baseRendererInfos[i] = localInfo;

                    return;
                }
            }
        }

        public void Start()
        {
            // With no stage this is a lobby mannequin, owned by its slot's network user; in a
            // stage the body carries its own NetworkIdentity. Both ids match what
            // SyncColor.OnReceived looks up.
            if (!Stage.instance)
            {
                var slotController = GetComponentInParent<SurvivorMannequinSlotController>();
                if (slotController && slotController.networkUser && slotController.networkUser.netIdentity)
                {
                    netIdentity = slotController.networkUser.netIdentity;
                }
            }
            else
            {
                netIdentity = GetComponent<NetworkIdentity>();
            }
            // Only the controller the local player has authority over subscribes, so a settings
            // change broadcasts that player's colors and no one else's.
            if (netIdentity && Util.HasEffectiveAuthority(netIdentity))
            {
                OnAuthorityColorChanged += SendColorChangedMessage;
                resolvedAuthority = true;
            }
            // Every receiver raises the authority event, so each player's own controller
            // rebroadcasts its settings and this new copy learns everyone's current colors.
            new RequestGlobalColorSync().Send(R2API.Networking.NetworkDestination.Clients);
        }

        public void OnDestroy()
        {
            // The event is static, so the handler must be removed here or the destroyed component
            // would keep being called.
            if (resolvedAuthority)
            {
                OnAuthorityColorChanged -= SendColorChangedMessage;
            }

            if (materialInstance)
            {
                Destroy(materialInstance);
            }
        }

        void SendColorChangedMessage()
        {
            if (netIdentity)
            {
                // This sends the live option values rather than this controller's fields, plus the
                // current stopwatch, so receivers start the rainbow at the same phase.
                new SyncColor(Options.rainbowMode.Value ? ColorMode.Rainbow : ColorMode.Static, Options.staticColor.Value, netIdentity.netId, Options.rainbowModePeriod.Value, rainbowStopwatch, Options.emissionPower.Value).Send(R2API.Networking.NetworkDestination.Clients);
            }
        }

        public void SyncColorSettings(ColorMode colorMode, Color color, float rainbowPeriod, float rainbowStopwatch, float emissionPower)
        {
            mode = colorMode;
            // Assigning through the property also recomputes rainbowTimeScale.
            this.rainbowPeriod = rainbowPeriod;
            this.rainbowStopwatch = rainbowStopwatch;
            // In rainbow mode Update drives the color; emission power is applied in both modes.
            if (colorMode == ColorMode.Static)
            {
                SetColor(color);
            }
            SetEmissionPower(emissionPower);
        }

        public void SetColor(Color color)
        {
            if (materialInstance)
            {
                materialInstance.SetColor("_EmColor", color);
                if (characterModel)
                {
                    // This marks the CharacterModel's materials dirty so it picks up the new value
                    // on its next refresh.
                    characterModel.materialsDirty = true;
                }
            }
        }

        public void SetEmissionPower(float power)
        {
            if (materialInstance)
            {
                materialInstance.SetFloat("_EmPower", power);
                if (characterModel)
                {
                    characterModel.materialsDirty = true;
                }
            }
        }

        void Update()
        {
            if (mode == ColorMode.Rainbow)
            {
                // The gradient position is elapsed time divided by the period: with a 20 second
                // period and 5 seconds elapsed, the color is read at 0.25.
                SetColor(rainbowGradient.Evaluate(rainbowStopwatch * rainbowTimeScale));
                rainbowStopwatch += Time.deltaTime;
                // Subtracting one period instead of resetting to zero keeps the leftover time so
                // the phase does not drift: 20.01 seconds becomes 0.01.
                if (rainbowStopwatch > rainbowPeriod)
                {
                    rainbowStopwatch -= rainbowPeriod;
                }
            }
        }
    }
}
