/*
 * Fills the shared event subscriber's options with per-bone scale and offset entries; the plugin
 * calls this in Awake, before the subscriber is initialised.
 */
using MwSkinAdditions;
using UnityEngine;

namespace RallaTo
{
    public static class BoneTransformations
    {
        public static void Init(EventSub eventSub)
        {
            // Assigning a new array replaces any earlier entries. Arms change only on Y, mirrored
            // left and right: upper arm 0.813, lower arm 1.887, hand 0.652. The backpack is scaled
            // by 0.7 on every axis and its second vector holds 0.05 on X.
            eventSub.options.boneTransformations = new[]
            {
                    new BoneTransformation("RailGunnerArmature/ROOT/base/stomach/chest/clavicle.l/upper_arm.l", new Vector3(1f, 0.813f, 1f), Vector3.zero),
                    new BoneTransformation("RailGunnerArmature/ROOT/base/stomach/chest/clavicle.l/upper_arm.l/lower_arm.l", new Vector3(1f, 1.887f,1f) , Vector3.zero),
                    new BoneTransformation("RailGunnerArmature/ROOT/base/stomach/chest/clavicle.l/upper_arm.l/lower_arm.l/hand.l", new Vector3(1f, 0.652f, 1f), Vector3.zero),

                    new BoneTransformation("RailGunnerArmature/ROOT/base/stomach/chest/clavicle.r/upper_arm.r", new Vector3(1f, 0.813f, 1f), Vector3.zero),
                    new BoneTransformation("RailGunnerArmature/ROOT/base/stomach/chest/clavicle.r/upper_arm.r/lower_arm.r", new Vector3(1f, 1.887f,1f) , Vector3.zero),
                    new BoneTransformation("RailGunnerArmature/ROOT/base/stomach/chest/clavicle.r/upper_arm.r/lower_arm.r/hand.r", new Vector3(1f, 0.652f, 1f), Vector3.zero),

                    new BoneTransformation("RailGunnerArmature/ROOT/base/stomach/backpack", Vector3.one * 0.7f, new Vector3(0.05f, 0f, 0f)),

            };
        }
    }
}
