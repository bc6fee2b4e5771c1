/*
 * Splices extra bones into the bone arrays of chosen skinned mesh renderers, right after a named
 * bone, and removes them again when the component is destroyed. Paths are resolved from the
 * transform holding the ModelSkinController above this object, which must exist.
 */
using BepInEx.Bootstrap;
using HG;
using MwSkinAdditions;
using RoR2;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static RallaTo.RallaToPlugin;

namespace RallaTo
{
    public class InsertBones : MonoBehaviour
    {
        // renderer paths because all renderer paths are modelbasetransform.find
        public List<string> rendererPaths = new List<string>();
        public List<Transform> newBones = new List<Transform>();
        public string afterPath;

        readonly List<SkinnedMeshRenderer> modifiedRenderers = new List<SkinnedMeshRenderer>(); 

        public void Awake()
        {
            var root = GetComponentInParent<ModelSkinController>().transform;
            var afterBone = root.transform.Find(afterPath);
            foreach (var path in rendererPaths)
            {
                if (root.Find(path).AsValidOrNull()?.GetComponent<SkinnedMeshRenderer>().AsValidOrNull() is SkinnedMeshRenderer skinnedMeshRenderer)
                {
                    var bones = skinnedMeshRenderer.bones;
                    // IndexOf returns -1 when afterBone is absent, so after the +1 a value of 0
                    // means this renderer is skipped.
                    int boneIndex = Array.IndexOf(bones, afterBone) + 1;
                    if (boneIndex != 0)
                    {
                        Array.Resize(ref bones, bones.Length + newBones.Count);
                        // Worked case: bones [A,B,C], after B, two new bones X and Y. Resize gives
                        // [A,B,C,_,_], the tail C moves to slot 4, then CopyTo fills slots 2 and
                        // 3: [A,B,X,Y,C].
                        Array.Copy(bones, boneIndex, bones, boneIndex + newBones.Count, bones.Length - newBones.Count - boneIndex);
                        newBones.CopyTo(bones, boneIndex);

                        // Assigning the edited array back applies it; the renderer is remembered
                        // so OnDestroy can undo the change.
                        skinnedMeshRenderer.bones = bones;
                        modifiedRenderers.Add(skinnedMeshRenderer);
                    }
                }
            }
        }

        public void OnDestroy()
        {
            foreach (var renderer in modifiedRenderers)
            {
                if (renderer)
                {
                    var bones = renderer.bones;
                    // Removal starts at this component's own transform, so that transform must be
                    // the first inserted bone; the tail is then shifted left to close the gap.
                    var boneIndex = Array.IndexOf(bones, transform);
                    Array.Copy(bones, boneIndex + newBones.Count, bones, boneIndex, bones.Length - boneIndex - newBones.Count);
                    Array.Resize(ref bones, bones.Length - newBones.Count);
                    renderer.bones = bones;
                }
            }
            modifiedRenderers.Clear();
        }
    }
}
