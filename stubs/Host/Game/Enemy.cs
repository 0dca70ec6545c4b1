// Stand-in for the game's Enemy (the hub on Enable/Controller that links an enemy's parts) and its
// EnemyState. The host writes CurrentState (Despawn or Despawning to start the way out); EnemyParent
// sets Roaming when the enemy spawns and Despawn when it is taken out.
using Photon.Pun;
using UnityEngine;

// The mod waits on both exit names: the Evoker and the Vindicator on Despawn, the Pillager on Despawning.
public enum EnemyState { Roaming, Despawn, Despawning }

public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState = EnemyState.Roaming;
    public EnemyParent EnemyParent;
    public PhotonView PhotonView;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyHealth Health;
    public bool HasHealth;
    public EnemyStateStunned StateStunned;
    public bool HasStateStunned;
    public Transform CenterTransform;
    public Vector3 moveDirection;

    private void Awake() => Link();

    private void Start() => Link();

    // Parts left empty in the prefab are found on this object (the rigidbody and parent around it).
    private void Link()
    {
        if (EnemyParent == null) EnemyParent = GetComponentInParent<EnemyParent>();
        if (PhotonView == null) PhotonView = GetComponent<PhotonView>();
        if (NavMeshAgent == null) NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        if (Rigidbody == null) Rigidbody = GetComponentInChildren<EnemyRigidbody>(true);
        if (Health == null) Health = GetComponent<EnemyHealth>();
        HasHealth = Health != null;
        if (StateStunned == null) StateStunned = GetComponent<EnemyStateStunned>();
        HasStateStunned = StateStunned != null;
        if (CenterTransform == null) CenterTransform = transform;
    }

    // The way the enemy is moving (kept when it stops).
    private void Update()
    {
        Vector3 velocity = NavMeshAgent != null ? NavMeshAgent.AgentVelocity : Vector3.zero;
        if (velocity.sqrMagnitude > 0.01f) moveDirection = velocity.normalized;
    }

    public bool IsStunned() => HasStateStunned && StateStunned != null && StateStunned.stunTimer > 0f;
}
