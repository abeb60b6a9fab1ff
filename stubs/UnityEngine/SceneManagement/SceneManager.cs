// Stand-in for Unity's SceneManager. There are no scene files: the start registers, per scene name, what
// puts that scene's root objects in place (Register). Loads and unloads happen at the start of the next
// frame (Engine.Step), as in Unity; objects created while a scene's builder runs belong to that scene,
// later ones to the active scene. DontDestroyOnLoad objects live in a scene of their own that no load
// unloads.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static readonly List<SceneData> scenes = new List<SceneData>();
        static readonly List<AsyncOperation> queue = new List<AsyncOperation>();
        static SceneData active, building;
        internal static SceneData dontDestroyScene = NewDontDestroyScene();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Stand-in only: <paramref name="build"/> puts the root objects of scene
        /// <paramref name="sceneName"/> in place (e.g. with Engine.PlaceRoot) each time it loads.</summary>
        public static void Register(string sceneName, Action build) => builders[sceneName] = build;

        static SceneData NewDontDestroyScene() => new SceneData("DontDestroyOnLoad") { loaded = true };

        /// <summary>The scene a new object joins: the one being built, else the active one (an untitled
        /// scene is opened when none is loaded).</summary>
        internal static SceneData SceneForNewObject() => building ?? ActiveOrDefault();

        static SceneData ActiveOrDefault()
        {
            if (active == null)
            {
                active = new SceneData("Untitled") { loaded = true };
                scenes.Add(active);
            }
            return active;
        }

        internal static void AddRoot(GameObject go, SceneData scene)
        {
            go.sceneData = scene;
            scene.roots.Add(go);
        }

        internal static void MoveRoot(GameObject go, SceneData scene)
        {
            go.transform.Detach();
            AddRoot(go, scene);
        }

        /// <summary>The roots of every scene, in load order, then the DontDestroyOnLoad ones.</summary>
        internal static IEnumerable<GameObject> AllRoots() => scenes.SelectMany(s => s.roots).Concat(dontDestroyScene.roots);

        public static int sceneCount => scenes.Count;

        public static Scene GetSceneAt(int index) => new Scene(scenes[index]);

        public static Scene GetActiveScene() => new Scene(building != null && active == null ? building : ActiveOrDefault());

        public static Scene GetSceneByName(string name) => new Scene(scenes.FirstOrDefault(s => s.name == name));

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded)
            {
                Debug.LogError("SceneManager.SetActiveScene failed; scene '" + scene.name + "' is not loaded.");
                return false;
            }
            active = scene.data;
            return true;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null)
            {
                Debug.LogError("Gameobject is not a root in a scene");
                return;
            }
            MoveRoot(go, scene.data);
        }

        public static void LoadScene(string sceneName) => StartLoad(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode) => StartLoad(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName) => StartLoad(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => StartLoad(sceneName, mode);

        static AsyncOperation StartLoad(string sceneName, LoadSceneMode mode)
        {
            Engine.EnsureInitialized();
            if (!builders.ContainsKey(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var data = new SceneData(sceneName);
            scenes.Add(data);
            var op = new AsyncOperation { scene = data, mode = mode };
            queue.Add(op);
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.isLoaded)
            {
                Debug.LogError("Scene to unload is invalid");
                return null;
            }
            var op = new AsyncOperation { scene = scene.data, unload = true };
            queue.Add(op);
            return op;
        }

        /// <summary>Carries out the queued loads and unloads in order, at the start of a frame. A load first
        /// reaches 0.9; it completes once allowSceneActivation is set, and until then holds back the rest.</summary>
        internal static void ProcessOperations()
        {
            while (queue.Count > 0)
            {
                var op = queue[0];
                if (!op.unload)
                {
                    op.progress = Math.Max(op.progress, 0.9f);
                    if (!op.allowSceneActivation) return;
                }
                queue.RemoveAt(0);
                if (op.unload) Unload(op.scene);
                else Activate(op);
                op.Complete();
            }
        }

        static void Activate(AsyncOperation op)
        {
            var data = op.scene;
            if (op.mode == LoadSceneMode.Single)
            {
                foreach (var other in scenes.Where(s => s != data && s.loaded).ToList()) Unload(other);
                active = data;
            }
            var outer = building;
            building = data;
            try
            {
                Lifecycle.Build(builders[data.name]);
            }
            finally
            {
                building = outer;
            }
            data.loaded = true;
            if (active == null) active = data;
            foreach (UnityAction<Scene, LoadSceneMode> handler in sceneLoaded?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    handler(new Scene(data), op.mode);
                }
                catch (Exception e)
                {
                    Debug.Exception(e);
                }
            }
        }

        static void Unload(SceneData data)
        {
            foreach (var root in data.roots.ToList()) Lifecycle.DestroyNow(root);
            data.loaded = false;
            data.unloaded = true;
            scenes.Remove(data);
            if (active == data) active = scenes.FirstOrDefault(s => s.loaded);
        }

        internal static void ResetState()
        {
            scenes.Clear();
            queue.Clear();
            active = building = null;
            dontDestroyScene = NewDontDestroyScene();
            sceneLoaded = null;
        }
    }
}
