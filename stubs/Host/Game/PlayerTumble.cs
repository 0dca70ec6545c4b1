// Stand-in for the game's PlayerTumble: the knocked-down state of a player; records the force and
// torque it was given and gets up after a fixed time (a plain rule: 2 s).
using UnityEngine;

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool isTumbling;
    public Vector3 lastForce;  // stand-in only
    public Vector3 lastTorque; // stand-in only
    public const float GetUpSeconds = 2f; // stand-in only
    private float getUpAt;

    private void Awake()
    {
        if (playerAvatar == null) playerAvatar = GetComponentInParent<PlayerAvatar>();
    }

    private void Update()
    {
        if (isTumbling && Time.time >= getUpAt) isTumbling = false;
    }

    public void TumbleRequest(bool tumble, bool playerInput)
    {
        isTumbling = tumble;
        getUpAt = Time.time + GetUpSeconds;
    }

    public void TumbleForce(Vector3 force)
    {
        lastForce = force;
    }

    public void TumbleTorque(Vector3 torque)
    {
        lastTorque = torque;
    }
}
