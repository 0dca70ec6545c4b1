// Stand-in for Unity's SceneManagement: Scene and the SceneManager events (EngineLoop.UnloadScene raises sceneUnloaded).
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public Scene(string name) { this.name = name; }
        public string name { get; }
        public override string ToString() => name;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene> sceneUnloaded;
        internal static void RaiseUnloaded(Scene scene) => sceneUnloaded?.Invoke(scene);
    }
}
