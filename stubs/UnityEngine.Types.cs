/*
 * Stand-in for Unity's renderers, assets, value types and asset loading (UnityEngine,
 * UnityEngine.Rendering, UnityEngine.AddressableAssets), not Unity's own code. AssetBundle reads the
 * plain text form of the mod's placeholder bundle: one asset a line, "<Kind> <path>", where a
 * GameObject line starts a prefab and each following "+ a/b/c" line adds a chain of children to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = Array.Empty<Transform>();
        public Mesh sharedMesh;
    }

    public class Light : Behaviour { }
    public class Mesh : Object { }
    public class Sprite : Object { }
    public class Shader : Object { }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            properties = new Dictionary<string, object>(source.properties);
        }

        public Shader shader { get; set; }

        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out var value) ? (Color)value : default;
        public float GetFloat(string name) => properties.TryGetValue(name, out var value) ? (float)value : 0;
    }

    public class AssetBundle : Object
    {
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            GameObject prefab = null;
            foreach (var line in new StreamReader(stream).ReadToEnd().Split('\n').Select(line => line.Trim()))
            {
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                // Each asset line needs a space after its kind; without one, IndexOf gives -1 and
                // Substring throws.
                var kind = line.Substring(0, line.IndexOf(' '));
                var path = line.Substring(kind.Length + 1).Trim();
                // A "+" line adds to the last GameObject line above it, so the first such line has
                // to come after a GameObject line; otherwise prefab is still null here and the
                // load throws.
                if (kind == "+")
                {
                    prefab.transform.FindOrCreate(path);
                    continue;
                }
                Object asset;
                switch (kind)
                {
                    case "Material": asset = new Material((Shader)null); break;
                    case "Sprite": asset = new Sprite(); break;
                    case "Mesh": asset = new Mesh(); break;
                    case "GameObject": asset = prefab = new GameObject(); break;
                    default: throw new InvalidDataException($"Unknown asset kind in bundle line: {line}");
                }
                asset.name = Path.GetFileNameWithoutExtension(path.Replace('\\', '/'));
                bundle.assets[path] = asset;
            }
            return bundle;
        }

        /// <summary>
        /// The same object for the same path each time; null for a path not in the bundle or an
        /// asset of another kind.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var asset) ? asset as T : null;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>
        /// Unlike Unity, which clamps t to the range 0 to 1, this stub extrapolates: from black to
        /// white with t = 2 gives RGBA(2, 2, 2, 1).
        /// </summary>
        public static Color Lerp(Color from, Color to, float t) =>
            new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t, from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);

        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);

        public static Vector3 operator *(Vector3 v, float d) => new Vector3(v.x * d, v.y * d, v.z * d);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public override string ToString() => FormattableString.Invariant($"({x:F3}, {y:F3}, {z:F3})");
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        GradientColorKey[] colorKeys = { new GradientColorKey(new Color(1, 1, 1), 0) };
        GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1, 0) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys.OrderBy(key => key.time).ToArray();
            this.alphaKeys = alphaKeys.OrderBy(key => key.time).ToArray();
        }

        /// <summary>
        /// Interpolates linearly between the keys on each side of the time, colour and alpha apart.
        /// </summary>
        public Color Evaluate(float time)
        {
            var color = Sample(time, colorKeys.Select(key => (key.time, key.color)).ToArray(), Color.Lerp);
            color.a = Sample(time, alphaKeys.Select(key => (key.time, key.alpha)).ToArray(), (from, to, t) => from + (to - from) * t);
            return color;
        }

        static T Sample<T>(float time, (float time, T value)[] keys, Func<T, T, float, T> lerp)
        {
            if (time <= keys[0].time)
                return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return lerp(keys[i - 1].value, keys[i].value, (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time));
            return keys[keys.Length - 1].value;
        }
    }

    public static class Mathf
    {
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>
    /// The game's addressable assets are not here: each key gives one blank asset of the asked
    /// kind, named by the key, the same one each time.
    /// </summary>
    public static class Addressables
    {
        static readonly Dictionary<object, Object> loaded = new Dictionary<object, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new()
        {
            if (!loaded.TryGetValue(key, out var asset))
                loaded[key] = asset = new T { name = key.ToString() };
            return new AsyncOperationHandle<T>((T)asset);
        }
    }

    public struct AsyncOperationHandle<T>
    {
        readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion() => result;
    }
}

// Namespaces the mod names in using directives and takes nothing from.
namespace UnityEngine.UI { internal static class NamespaceMarker { } }
namespace UnityEngine.UIElements { internal static class NamespaceMarker { } }
