/*
 * Connects existing dynamic bone colliders on the model to dynamic bones on this object when it
 * wakes. Each pair names a bone relative to this object, where an empty path means this object
 * itself, and a collider relative to the model root found through the ModelSkinController parent.
 */
using HG;
using MwSkinAdditions;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


namespace RallaTo
{
    [Serializable]
    public struct PathPair
    {
        public string path1;
        public string path2;
    }

    public class AddDynamicColliders : MonoBehaviour
    {
        public List<PathPair> pathPairs = new List<PathPair>();

        public void Awake()
        {
            var root = GetComponentInParent<ModelSkinController>().transform;
            foreach (var pair in pathPairs)
            {
                var bone = pair.path1 == string.Empty ? transform : transform.Find(pair.path1);
                var bonePartner = root.Find(pair.path2);
                // Pairs with a missing transform or component are skipped silently; a repeated
                // pair adds the same collider twice.
                if (bone && bonePartner && bone.TryGetComponent<DynamicBone>(out var db) && bonePartner.TryGetComponent<DynamicBoneCollider>(out var dbc))
                {
                    db.m_Colliders.Add(dbc);
                }
            }
        }
    }
}
