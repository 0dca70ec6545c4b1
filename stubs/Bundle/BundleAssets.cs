// Stand-in for the mod's asset bundle: the prefabs and enemy setups it holds, built once as assets
// (blank models, placeholder clips and controllers) carrying the mod's components wired as the editor would.
using UnityEngine;

namespace Bundle
{
    public static partial class BundleAssets
    {
        public static EnemySetup Vindicator, Pillager, Evoker, Vex;
        public static EnemySetup PlainBombThrower, PlainSlowMouth, PlainRobe; // vanilla, without the mod's components
        public static GameObject Totem, PlainReviveDrone;

        private static bool _loaded;

        public static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            EngineLoop.BeginAssets();
            try
            {
                // The Evoker refers to the Vex setup and the totem, so they come first.
                BuildVex();
                BuildTotem();
                BuildPillager();
                BuildEvoker();
                BuildVindicator();
            }
            finally { EngineLoop.EndAssets(); }
        }

        // The setups the bundle hands REPOLib for the level's natural pools (the Vex stays out).
        public static EnemySetup[] NaturalSetups()
        {
            Load();
            return new[] { Vindicator, Pillager, Evoker };
        }

        static partial void BuildVex();
        static partial void BuildTotem();
        static partial void BuildPillager();
        static partial void BuildEvoker();
        static partial void BuildVindicator();
    }
}
