// Stand-in for the game's GameDirector: holds the level's players (the live PlayerAvatars).
using System.Collections.Generic;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    public List<PlayerAvatar> PlayerList => PlayerAvatar.all;

    private void Awake() => instance = this;
}
