// Stand-in for the game's GameManager: multiplayer is on when PhotonNetwork is in an online room.
using Photon.Pun;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;

    private void Awake() => instance = this;

    public static bool Multiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
}
