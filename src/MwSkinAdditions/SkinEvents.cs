/*
 * Turns the GameObject that a skin event hands on back into the model: a body in a run reaches its
 * model through its ModelLocator, and a lobby display model is handed on as itself.
 */
using RoR2;
using UnityEngine;

namespace MwSkinAdditions
{
    public static class SkinEvents
    {
        public static GameObject GetModelFromEventBody(GameObject eventBody)
        {
            return eventBody.TryGetComponent<ModelLocator>(out var modelLocator) ? modelLocator.modelTransform.AsValidOrNull()?.gameObject : eventBody;
        }
    }
}
