/*
 * Hooks the game's skin application. After one of skinDefs is applied to a model, the options' bone
 * transformations are applied to it once and SkinAppliedRun (with the body, in a run) or
 * SkinAppliedLobby (with the model itself) is raised. After any other skin, the bones changed on that
 * model are put back and DifferentSkinAppliedGlobal is raised with the same event body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using UnityEngine;

namespace MwSkinAdditions
{
    public class EventSubOptions
    {
        public BoneTransformation[] boneTransformations = Array.Empty<BoneTransformation>();
    }

    public class EventSub
    {
        public EventSubOptions options = new EventSubOptions();
        public SkinDef[] skinDefs = Array.Empty<SkinDef>();

        public event Action<GameObject> SkinAppliedLobby;
        public event Action<GameObject> SkinAppliedRun;
        public static event Action<GameObject> DifferentSkinAppliedGlobal;

        /// <summary>
        /// The bones changed on each model, with the local scale and position they had before.
        /// </summary>
        readonly Dictionary<GameObject, List<(Transform bone, Vector3 scale, Vector3 position)>> changedBones = new Dictionary<GameObject, List<(Transform, Vector3, Vector3)>>();

        public void Init()
        {
            HookEndpointManager.Add(typeof(ModelSkinController).GetMethod(nameof(ModelSkinController.ApplySkin)), new Action<Action<ModelSkinController, int>, ModelSkinController, int>(ApplySkin));
        }

        private void ApplySkin(Action<ModelSkinController, int> orig, ModelSkinController self, int skinIndex)
        {
            orig(self, skinIndex);

            var model = self.gameObject;
            var characterModel = model.GetComponent<CharacterModel>();
            var body = characterModel && characterModel.body ? characterModel.body.gameObject : null;

            if (skinDefs.Contains(self.skins[skinIndex]))
            {
                if (!changedBones.ContainsKey(model))
                {
                    changedBones[model] = TransformBones(model.transform);
                }
                if (body)
                    SkinAppliedRun?.Invoke(body);
                else
                    SkinAppliedLobby?.Invoke(model);
            }
            else
            {
                if (changedBones.TryGetValue(model, out var bones))
                {
                    foreach (var (bone, scale, position) in bones)
                    {
                        if (bone)
                        {
                            bone.localScale = scale;
                            bone.localPosition = position;
                        }
                    }
                    changedBones.Remove(model);
                }
                DifferentSkinAppliedGlobal?.Invoke(body ? body : model);
            }
        }

        private List<(Transform, Vector3, Vector3)> TransformBones(Transform model)
        {
            var changed = new List<(Transform, Vector3, Vector3)>();
            foreach (var transformation in options.boneTransformations)
            {
                var bone = model.Find(transformation.path);
                if (!bone)
                    continue;
                changed.Add((bone, bone.localScale, bone.localPosition));
                bone.localScale = Vector3.Scale(bone.localScale, transformation.scale);
                bone.localPosition += transformation.offset;
            }
            return changed;
        }
    }
}
