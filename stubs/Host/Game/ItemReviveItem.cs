// Stand-in for the game's ItemReviveItem (the revive drone): near a dead player's death head (3 m,
// 6 m when every player is down) it charges for reviveTime while the head lies still, then revives
// that player with 49 health, runs its revive particles and destroys itself through its impact detector.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class ItemReviveItem : MonoBehaviour
{
    public Sound soundCharge = new Sound();
    public Sound soundRevive = new Sound();
    public ParticleSystem reviveParticles;
    public float reviveCharge;          // stand-in only: seconds charged so far
    public int reviveParticlesRuns;     // stand-in only: how often the vanilla revive effect ran
    private float reviveTime = 5f;
    private PlayerAvatar playerTarget;
    private Vector3 headLastPosition;
    private bool used;

    private void Update()
    {
        if (used || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        bool allDown = true;
        foreach (var p in SemiFunc.PlayerGetList())
            if (p != null && !p.deadSet) allDown = false;
        var found = FindClosestDeadPlayer(allDown ? 6f : 3f);
        if (found == null)
        {
            playerTarget = null;
            reviveCharge = 0f;
            return;
        }
        // A new target or a moving head starts the charge again.
        var head = found.playerDeathHead.transform.position;
        if (found != playerTarget || (head - headLastPosition).sqrMagnitude > 0.0001f)
        {
            playerTarget = found;
            headLastPosition = head;
            reviveCharge = 0f;
            return;
        }
        if (reviveCharge == 0f) soundCharge.Play(transform.position);
        reviveCharge += Time.deltaTime;
        if (reviveCharge >= reviveTime) ReviveAndDestroy();
    }

    // The dead player whose death head is closest to the drone within `range`, or null.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerAvatar FindClosestDeadPlayer(float range)
    {
        PlayerAvatar best = null;
        float bestDistance = range;
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (p == null || !p.deadSet || p.playerDeathHead == null) continue;
            float distance = Vector3.Distance(p.playerDeathHead.transform.position, transform.position);
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = p;
            }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReviveAndDestroy()
    {
        used = true;
        playerTarget.Revive();
        if (playerTarget.playerHealth != null) playerTarget.playerHealth.HealOther(49);
        var view = GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && view != null) view.RPC(nameof(ReviveParticlesRPC), RpcTarget.All);
        else ReviveParticlesRPC(default);
        var detector = GetComponent<PhysGrabObjectImpactDetector>();
        if (detector != null) detector.DestroyObject(true, false);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReviveParticlesRPC(PhotonMessageInfo _info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(_info)) return;
        reviveParticlesRuns++;
        if (reviveParticles != null) reviveParticles.Play();
        soundRevive.Play(transform.position);
    }
}
