using BepInEx;
using Illagers;
using UnityEngine;

namespace Example
{
    // The host's part: what BepInEx, REPOLib and the game do around the plug-in, and no more.
    public static class GameHost
    {
        public static Plugin Plugin { get; private set; }

        // Starts the plug-in as BepInEx's chainloader does: a kept GameObject carrying the plug-in component.
        public static Plugin Boot(string bepInExRoot = "BepInEx")
        {
            if (Plugin != null) return Plugin;
            Paths.BepInExRootPath = bepInExRoot;
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<Plugin>();
            return Plugin;
        }
    }
}
