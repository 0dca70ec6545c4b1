// Stand-in for the game's EnemySetup (an asset naming what one enemy spawn instantiates) and PrefabRef
// (a reference to one prefab by name and resource path).
using System;
using System.Collections.Generic;
using UnityEngine;

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

[Serializable]
public class PrefabRef
{
    public string PrefabName;
    public string ResourcePath;
    public GameObject Prefab;
}
