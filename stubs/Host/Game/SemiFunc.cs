// Stand-in for the game's SemiFunc: the static helpers the mod calls (network role, enemy index,
// player list, a per-second gate, layer masks built from the layer table).
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    private static readonly Dictionary<Object, float> nextTick = new Dictionary<Object, float>();

    public static bool IsMultiplayer() => GameManager.Multiplayer();

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    // An RPC counts only when it comes from the master (always in single player).
    public static bool MasterOnlyRPC(PhotonMessageInfo info)
    {
        if (!IsMultiplayer()) return true;
        var master = PhotonNetwork.MasterClient;
        return info.Sender != null && master != null && info.Sender.ActorNumber == master.ActorNumber;
    }

    // The enemy's place in EnemyDirector.enemiesSpawned, -1 when it is not there.
    public static int EnemyGetIndex(Enemy enemy)
    {
        var director = EnemyDirector.instance;
        if (enemy == null || director == null || director.enemiesSpawned == null) return -1;
        for (int i = 0; i < director.enemiesSpawned.Count; i++)
        {
            var parent = director.enemiesSpawned[i];
            if (parent != null && parent.Enemy == enemy) return i;
        }
        return -1;
    }

    public static List<PlayerAvatar> PlayerGetList() => PlayerAvatar.all;

    // True at most `timesPerSecond` times a second for each owner.
    public static bool PerSecond(float timesPerSecond, Object owner)
    {
        if (nextTick.TryGetValue(owner, out float next) && Time.time < next) return false;
        nextTick[owner] = Time.time + 1f / Mathf.Max(timesPerSecond, 0.0001f);
        return true;
    }

    public static LayerMask LayerMaskGetPlayersAndPhysObjects() =>
        LayerMask.GetMask("Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge");

    public static LayerMask LayerMaskGetVisionObstruct() =>
        LayerMask.GetMask("Default", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");

    public static LayerMask LayerMaskGetShouldHits() =>
        LayerMask.GetMask("Default", "Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge",
            "Enemy", "StaticGrabObject");
}
