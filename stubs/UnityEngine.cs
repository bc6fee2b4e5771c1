/*
 * Stand-in for the Unity engine's object model (UnityEngine), not Unity's own code: objects that read
 * as null once destroyed, GameObjects with components and a transform hierarchy, Instantiate and
 * Destroy, and the message methods Unity calls by name (Awake, Start, Update, OnDestroy). The host
 * advances frames with Time.AdvanceFrame, which exists only in this stand-in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public static implicit operator bool(Object obj) => !(obj is null) && !obj.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static void DontDestroyOnLoad(Object target) { }

        public static T FindFirstObjectByType<T>() where T : Object =>
            MonoBehaviour.live.Where(behaviour => behaviour.isActiveAndEnabled).OfType<T>().FirstOrDefault();

        /// <summary>
        /// Copies the object's whole hierarchy and the public fields of its components, points every
        /// reference to an object inside the copied hierarchy at its copy, appends "(Clone)" to the
        /// root's name and wakes the copy when it lands in an active hierarchy.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copies = new Dictionary<Object, Object>();
            var copy = CopyTree(source, copies);
            foreach (var pair in copies)
                if (pair.Key is Component component && !(component is Transform))
                    for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                        foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                            if (!field.IsInitOnly)
                                field.SetValue(pair.Value, Repoint(field.GetValue(component), copies));
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent);
            return (T)copies[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(source.name) { active = source.active };
            copies[source] = copy;
            copies[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localEulerAngles = source.transform.localEulerAngles;
            copy.transform.localScale = source.transform.localScale;
            foreach (var component in source.components.Where(component => !(component is Transform)))
                copies[component] = copy.Attach((Component)Activator.CreateInstance(component.GetType()));
            foreach (var child in source.transform.children)
            {
                var childCopy = CopyTree(child.gameObject, copies).transform;
                childCopy.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy);
            }
            return copy;
        }

        static object Repoint(object value, Dictionary<Object, Object> copies)
        {
            switch (value)
            {
                case Object obj:
                    return copies.TryGetValue(obj, out var copy) ? copy : obj;
                case Array array:
                    var newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                        newArray.SetValue(Repoint(array.GetValue(i), copies), i);
                    return newArray;
                case IList list:
                    var newList = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list)
                        newList.Add(Repoint(item, copies));
                    return newList;
                case ValueType _ when !value.GetType().IsPrimitive && !value.GetType().IsEnum:
                    // A boxed struct: its fields are repointed in place and the box is returned.
                    foreach (var field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                        field.SetValue(value, Repoint(field.GetValue(value), copies));
                    return value;
                default:
                    return value;
            }
        }

        /// <summary>
        /// Destroys at once (Unity waits for the end of the frame): a GameObject with its children
        /// and components, or one component; woken behaviours get OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
                return;
            if (obj is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToArray())
                    Destroy(child.gameObject);
                foreach (var component in gameObject.components.Where(component => !(component is Transform)).ToArray())
                    Destroy(component);
                gameObject.transform.parentTransform?.children.Remove(gameObject.transform);
                gameObject.transform.destroyed = true;
            }
            else if (obj is Transform)
                return;
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour behaviour && MonoBehaviour.live.Remove(behaviour))
                    behaviour.Send("OnDestroy");
            }
            obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
        }

        public Transform transform { get; }
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = Attach((Component)Activator.CreateInstance(componentType));
            Wake(this);
            return component;
        }

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        /// <summary>
        /// Calls Awake on each behaviour not yet woken, here and below, when this object is active
        /// in its hierarchy.
        /// </summary>
        internal static void Wake(GameObject gameObject)
        {
            if (!gameObject.activeInHierarchy)
                return;
            foreach (var behaviour in gameObject.components.OfType<MonoBehaviour>().ToArray())
                if (behaviour && !MonoBehaviour.live.Contains(behaviour))
                {
                    MonoBehaviour.live.Add(behaviour);
                    behaviour.Send("Awake");
                }
            foreach (var child in gameObject.transform.children.ToArray())
                Wake(child.gameObject);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>
        /// This object and those below it, depth first; without includeInactive, an object that is
        /// itself inactive is passed over with all below it.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Walk(includeInactive).SelectMany(gameObject => gameObject.components.OfType<T>()).ToArray();

        IEnumerable<GameObject> Walk(bool includeInactive) => includeInactive || active
            ? transform.children.SelectMany(child => child.gameObject.Walk(includeInactive)).Prepend(this)
            : Enumerable.Empty<GameObject>();

        public T GetComponentInParent<T>()
        {
            for (var transform = this.transform; transform != null; transform = transform.parent)
                if (transform.gameObject.TryGetComponent<T>(out var component))
                    return component;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition;
        public Vector3 localEulerAngles;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform parent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            GameObject.Wake(gameObject);
        }

        /// <summary>
        /// The descendant at a "a/b/c" path of child names, or null.
        /// </summary>
        public Transform Find(string path)
        {
            var found = this;
            foreach (var part in path.Split('/'))
                if ((found = found.children.FirstOrDefault(child => child.name == part)) is null)
                    return null;
            return found;
        }

        /// <summary>
        /// Stand-in only, for building content: finds or creates each object along the path.
        /// </summary>
        internal Transform FindOrCreate(string path)
        {
            var found = this;
            foreach (var part in path.Split('/'))
            {
                var next = found.Find(part);
                if (next is null)
                    (next = new GameObject(part).transform).SetParent(found);
                found = next;
            }
            return found;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Every woken behaviour not yet destroyed, in the order woken.
        /// </summary>
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal bool started;

        /// <summary>
        /// Calls a message method by name, as Unity does; an exception is logged and the caller
        /// goes on.
        /// </summary>
        internal void Send(string message)
        {
            try
            {
                GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }

        /// <summary>
        /// Stand-in only, for the host: one frame. Sets deltaTime, calls Start on each active
        /// behaviour that has not had it, then Update on each.
        /// </summary>
        public static void AdvanceFrame(float deltaTime = 1 / 60f)
        {
            Time.deltaTime = deltaTime;
            var running = MonoBehaviour.live.Where(behaviour => behaviour.isActiveAndEnabled).ToList();
            foreach (var behaviour in running)
                if (behaviour && !behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Send("Start");
                }
            foreach (var behaviour in running)
                if (behaviour)
                    behaviour.Send("Update");
        }
    }
}
