using Example;
using UnityEngine;

// Boots the plug-in as BepInEx would; its log goes to the console.
GameHost.Boot();

// A level with one player; each scene spawns its enemies, runs frames and prints what happened.
Scenes.RunAll();

namespace Example
{
    public static partial class Scenes
    {
        public static void RunAll()
        {
            Pillager();
            Evoker();
            Vex();
            Vindicator();
            Totem();
            LevelChange();
            Debug.Log("[Example] done.");
        }

        static partial void Pillager();
        static partial void Evoker();
        static partial void Vex();
        static partial void Vindicator();
        static partial void Totem();
        static partial void LevelChange();
    }
}
