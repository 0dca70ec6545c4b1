// Stand-in for Unity's SceneManagement: Scene and the SceneManager events (EngineLoop.UnloadScene raises sceneUnloaded).
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        public Scene(string name) { this.name = name; }
        public string name { get; }
        public bool isLoaded => name != null;
        public int buildIndex => -1;
        public bool IsValid() => name != null;
        public override string ToString() => name;
    }

    public static class SceneManager
    {
#pragma warning disable CS0067 // no scene is ever loaded by the stand-in
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
#pragma warning restore CS0067
        public static event UnityAction<Scene> sceneUnloaded;
        public static int sceneCount => 1;
        public static Scene GetActiveScene() => new Scene("Level");
        internal static void RaiseUnloaded(Scene scene) => sceneUnloaded?.Invoke(scene);
    }
}
