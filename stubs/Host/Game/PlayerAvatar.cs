// Stand-in for the game's PlayerAvatar: one player, its parts, the static list of live players,
// death (a PlayerDeathHead where the body fell) and revive.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    // Stand-in only: every live player; SemiFunc.PlayerGetList and GameDirector.PlayerList return it.
    public static readonly List<PlayerAvatar> all = new List<PlayerAvatar>();

    public string playerName;
    public bool isDisabled;
    public bool deadSet;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerDeathHead playerDeathHead;
    public PhotonView photonView;
    public Vector3 lastImpulse; // stand-in only: the last ForceImpulse

    private void Awake()
    {
        Link();
        if (!all.Contains(this)) all.Add(this);
    }

    private void Start() => Link();

    private void OnDestroy() => all.Remove(this);

    // Finds the parts on this object or below (parts added after Awake are found at Start).
    private void Link()
    {
        if (string.IsNullOrEmpty(playerName)) playerName = name;
        if (playerHealth == null) playerHealth = GetComponentInChildren<PlayerHealth>(true);
        if (tumble == null) tumble = GetComponentInChildren<PlayerTumble>(true);
        if (tumble != null) tumble.playerAvatar = this;
        if (PlayerVisionTarget == null) PlayerVisionTarget = GetComponentInChildren<PlayerVisionTarget>(true);
        if (photonView == null) photonView = GetComponent<PhotonView>();
    }

    // A shove of `force` metres per second, recorded and given to the player's rigidbody if it has one.
    public void ForceImpulse(Vector3 force)
    {
        lastImpulse = force;
        var body = GetComponent<Rigidbody>();
        if (body != null) body.AddForce(force, ForceMode.VelocityChange);
    }

    // Stand-in only: PlayerHealth calls it at 0 health. The player is dead and disabled, its death head lies where it fell.
    public void Die()
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        var head = new GameObject(playerName + " Death Head");
        head.transform.position = transform.position;
        playerDeathHead = head.AddComponent<PlayerDeathHead>();
    }

    // Stand-in only: the revive drone calls it; the player stands up at its death head (removed at the frame's end), health 0 until healed.
    public void Revive()
    {
        if (!deadSet) return;
        deadSet = false;
        isDisabled = false;
        if (playerHealth != null) playerHealth.health = 0;
        if (playerDeathHead != null)
        {
            transform.position = playerDeathHead.transform.position;
            Destroy(playerDeathHead.gameObject);
        }
    }
}
