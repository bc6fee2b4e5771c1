/*
 * One bone's change while a skin is on: the bone's path under the model, the factors its local scale
 * is multiplied by per axis, and the offset added to its local position.
 */
using UnityEngine;

namespace MwSkinAdditions
{
    public class BoneTransformation
    {
        public readonly string path;
        public readonly Vector3 scale;
        public readonly Vector3 offset;

        public BoneTransformation(string path, Vector3 scale, Vector3 offset)
        {
            this.path = path;
            this.scale = scale;
            this.offset = offset;
        }
    }
}
