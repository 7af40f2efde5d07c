// Stand-in for the game's engine (Unity): scenes, time, application, screen and resources, driven by the start.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(int handle, string name, int buildIndex)
        {
            this.handle = handle;
            this.name = name;
            this.buildIndex = buildIndex;
        }

        public int handle { get; }
        public string name { get; }
        public int buildIndex { get; }
        public bool isLoaded => handle != 0 && (handle == SceneManager.DontDestroyOnLoadScene.handle || SceneManager.GetActiveScene().handle == handle);
        public bool IsValid() => handle != 0;

        public GameObject[] GetRootGameObjects()
        {
            var own = handle;
            return SceneManager.LoadedRoots().Where(go => go.scene.handle == own).ToArray();
        }

        public static bool operator ==(Scene left, Scene right) => left.handle == right.handle;
        public static bool operator !=(Scene left, Scene right) => left.handle != right.handle;
        public override bool Equals(object obj) => obj is Scene other && other.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        private static readonly List<string> BuildOrder = new();
        private static int nextHandle = 1;
        private static Scene active;

        internal static readonly Scene DontDestroyOnLoadScene = new(-1, "DontDestroyOnLoad", -1);

        public static int sceneCount => active.IsValid() ? 1 : 0;

        public static Scene GetActiveScene() => active;

        internal static IEnumerable<GameObject> LoadedRoots() =>
            UnityEngine.Object.Live.OfType<GameObject>().Where(go => !go.destroyed && go.transform.parent is null && go.scene.isLoaded).ToList();

        /// <summary>
        /// Unloads the active scene (its objects are destroyed, DontDestroyOnLoad objects stay) and makes a new
        /// scene of that name active. Returns the new scene's build index.
        /// </summary>
        internal static Scene Load(string name)
        {
            foreach (var root in LoadedRoots().Where(go => go.scene.handle == active.handle).ToList())
                root.DestroyNow();
            if (!BuildOrder.Contains(name))
                BuildOrder.Add(name);
            // The build index here is the order in which names were first loaded (0, 1, 2…),
            // unlike Unity, where it comes from the build settings list and is -1 for a scene not
            // in it.
            active = new Scene(nextHandle++, name, BuildOrder.IndexOf(name));
            return active;
        }
    }
}

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;

        /// <summary>Advances the clocks by one frame of the given real length.</summary>
        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            realtimeSinceStartup += seconds;
            // deltaTime is never capped here, unlike Unity, which limits it to
            // Time.maximumDeltaTime, so one long Advance gives one long step.
            deltaTime = seconds * timeScale;
            time += deltaTime;
        }
    }

    public static class Application
    {
        public static string dataPath => System.IO.Path.Combine(Environment.CurrentDirectory, "Game_Data");
        public static string version { get; internal set; } = "1.0";
        public static bool isQuitting { get; private set; }
        public static event Action quitting;

        public static void Quit()
        {
            isQuitting = true;
            quitting?.Invoke();
        }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.Live.OfType<T>().Where(o => !o.destroyed).ToArray();

        /// <summary>
        /// A name that no object has makes a new object of that name here, unlike Unity, which logs
        /// an error and returns null for an unknown built-in resource.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object =>
            FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == path) ?? CreateBuiltin<T>(path);

        private static T CreateBuiltin<T>(string path) where T : Object
        {
            var resource = (T)Activator.CreateInstance(typeof(T), true);
            resource.name = path;
            return resource;
        }
    }
}
