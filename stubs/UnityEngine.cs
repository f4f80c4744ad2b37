// Stand-in for the Unity engine (UnityEngine with its Addressables and Rendering parts): plain objects with
// the members that the plug-in, the DynamicSkins code and the host example use. Nothing is rendered.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        // Unity's null test: a destroyed object counts as null.
        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        // Copies the transform hierarchy; the root's copy is named as Unity names it.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = Copy(original, parent);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>
        /// Makes a bare GameObject with only a Transform for each original, so added components
        /// such as a DynamicBone are not copied. Unity's Instantiate clones every component with
        /// its values.
        /// </summary>
        private static GameObject Copy(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name);
            copy.transform.parent = parent;
            for (int i = 0; i < original.transform.childCount; i++)
            {
                Copy(original.transform.GetChild(i).gameObject, copy.transform);
            }
            return copy;
        }

        /// <summary>
        /// Marks the object destroyed at once and detaches a GameObject from its parent, so it
        /// leaves childCount immediately. Unity delays destruction to the end of the frame and also
        /// destroys the object's children and components.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                gameObject.transform.parent = null;
            }
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            return components.OfType<T>()
                .Concat(Enumerable.Range(0, transform.childCount)
                    .SelectMany(i => transform.GetChild(i).gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
        // Unity sends Awake to a new instance before handing it back.
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(instance, null);
            return instance;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object
    {
    }

    public class Mesh : Object
    {
    }

    public class Sprite : Object
    {
    }

    public record struct Vector3(float x, float y, float z);

    // The plug-in names it in a using directive only.
    public static class Random
    {
    }

    // Reads the placeholder bundle: an asset's name a line, a prefab's bone chain after it, joined by " > ".
    public class AssetBundle
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            foreach (string line in new StreamReader(stream).ReadToEnd().Split('\n', System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] chain = line.Trim().Split(" > ");
                Object asset = Path.GetExtension(chain[0]) switch
                {
                    ".mat" => new Material(),
                    ".mesh" => new Mesh(),
                    ".png" => new Sprite(),
                    _ => Prefab(chain)
                };
                asset.name = Path.GetFileNameWithoutExtension(chain[0].Replace('\\', '/'));
                bundle.assets[chain[0]] = asset;
            }
            return bundle;
        }

        private static GameObject Prefab(string[] chain)
        {
            var root = new GameObject(chain[0]);
            Transform parent = root.transform;
            foreach (string bone in chain.Skip(1))
            {
                var boneObject = new GameObject(bone);
                boneObject.transform.parent = parent;
                parent = boneObject.transform;
            }
            return root;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.GetValueOrDefault(name) as T;
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // The game's assets by key; any other key fails.
        private static readonly Dictionary<object, Object> gameAssets = new Dictionary<object, Object>
        {
            ["RoR2/Base/Shaders/HGStandard.shader"] = new Shader { name = "HGStandard" }
        };

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            return new AsyncOperationHandle<T>((T)gameAssets[key]);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public readonly record struct AsyncOperationHandle<T>(T Result)
    {
        public T WaitForCompletion() => Result;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}
