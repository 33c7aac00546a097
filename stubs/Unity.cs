// Stand-in for the Unity engine: a bundle is a text file that lists its scene paths, one a line, and a
// scene loads at once.
using System.Reflection;

namespace UnityEngine
{
    public abstract class MonoBehaviour
    {
    }

    public sealed class GameObject
    {
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            // A public Awake is not called in this stub, unlike Unity, which calls Awake whatever
            // its access.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }
    }

    public sealed class AssetBundle
    {
        internal static readonly List<AssetBundle> Loaded = new();
        internal string[] Scenes = [];

        public static AssetBundle? LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            Loaded.Add(new AssetBundle { Scenes = File.ReadAllLines(path).Select(Path.GetFileNameWithoutExtension).ToArray()! });
            return Loaded[^1];
        }

        /// <summary>
        /// The argument is ignored here; in Unity, true also destroys objects loaded from the
        /// bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => Loaded.Remove(this);
    }

    public sealed class AsyncOperation
    {
        // Done at once, so a handler runs as it is added, as Unity does once done.
        public event Action<AsyncOperation> completed
        {
            add => value(this);
            remove { }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Additive = 1
    }

    public readonly struct Scene(bool isLoaded)
    {
        public bool isLoaded { get; } = isLoaded;
    }

    public static class SceneManager
    {
        private static readonly HashSet<string> Loaded = new();

        public static AsyncOperation? LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!AssetBundle.Loaded.Any(bundle => bundle.Scenes.Contains(sceneName)))
            {
                return null;
            }

            Loaded.Add(sceneName);
            return new AsyncOperation();
        }

        public static AsyncOperation? UnloadSceneAsync(string sceneName) =>
            Loaded.Remove(sceneName) ? new AsyncOperation() : null;

        public static Scene GetSceneByName(string name) => new(Loaded.Contains(name));
    }
}
