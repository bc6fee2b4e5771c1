/*
 * Helpers used while building and patching prefabs. They include a cloning routine that parks
 * copies under a hidden, persistent, inactive holder, and chainable extensions for adding
 * components and capturing children. Guard methods turn bad lookups into exceptions that carry a
 * message and, for elements, an index. RemoveClone strips the suffix Unity adds to instantiated
 * names.
 */
using System;
using R2API;
using RoR2;
using UnityEngine;
using MwSkinAdditions;

using Object = UnityEngine.Object;

namespace RallaTo
{
    public static class Helpers
    {
        static GameObject? prefabHolder;
        // vanilla ClonePrefab fails if gameObject is culled before being cloned
        public static GameObject ClonePrefab(this GameObject gameObject)
        {
            // The holder is created once, survives scene loads and stays inactive, so clones
            // parented under it do not run Awake or Update while they sit there.
            if (!prefabHolder)
            {
                prefabHolder = new GameObject("PrefabHolder");
                Object.DontDestroyOnLoad(prefabHolder);
                prefabHolder.SetActive(false);
            }

            var clone = Object.Instantiate(gameObject, prefabHolder.transform);
            // RemoveClone's Awake does not run while the copy sits under the inactive holder; it
            // runs when the stored copy is later instantiated into an active scene and trims that
            // instance's name.
            clone.AddComponent<RemoveClone>();
            // Instantiate appends "(Clone)", so the name is reset to match the source.
            clone.name = gameObject.name;
            return clone;
        }

        // used for sweeping for changes to a vanilla object / prefab
        public static Transform GetChild(this Transform transform, int index, out Transform child)
        {
            // Returns the child and also hands it out, so a chain of calls can keep each
            // intermediate transform in a variable.
            return child = transform.GetChild(index);
        }

        // Add component and invoke an optional modifier function when finished.
        public static GameObject WithComponent<T>(this GameObject gameObject, Action<T>? modifier = null) where T : Component
        {
            T component = gameObject.AddComponent<T>();
            modifier?.Invoke(component);
            return gameObject;
        }
        public static GameObject WithTryComponent<T>(this GameObject gameObject, Action<T>? modifier = null) where T : Component
        {
            // Nothing is added when the object is missing or already has a T; the modifier runs
            // only on a newly added component.
            if (gameObject && !gameObject.GetComponent<T>())
            {
                T component = gameObject.AddComponent<T>();
                modifier?.Invoke(component);
            }
            return gameObject;
        }

        public static T ThrowIfEquals<T>(int index, string message, T value, T expected) where T : Enum
        {
            if (value.Equals(expected))
            {
                throw new ElementException(index, message);
            }
            return value;
        }
        public static T ThrowIfOutOfBounds<T>(this T[] array, int elementIndex, string message) where T : class
        {
            // A null array, or an index at or past the end, throws ElementException carrying that
            // element index.
            if (array == null || array.Length <= elementIndex)
            {
                throw new ElementException(elementIndex, message);
            }
            return array[elementIndex];
        }
        public static T ThrowIfNull<T>(this T value, string message, int index) where T : class
        {
            if (value is null)
            {
                throw new ElementException(index, message);
            }
            return value;
        }

        public static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                // Any exception from the action is wrapped with the message, and the original is
                // kept as the inner exception; a null action does nothing.
                throw new FieldException(message, ex);
            }
        }
    }
    public class RemoveClone : MonoBehaviour
    {
        public void Awake()
        {
            var name = this.name;
            // Drops the last seven characters, the length of "(Clone)", so "Foo(Clone)" becomes
            // "Foo". A name shorter than seven characters makes the range invalid and throws.
            this.name = name[0..(name.Length - 7)];
        }
    }

    public class FieldException : Exception
    {
        public FieldException(string message, Exception innerException) : base(message, innerException) { }
    }
    public class ElementException : Exception
    {
        public int Index { get; }
        public ElementException(int index, string message) : base(message) { Index = index; }
    }
}
