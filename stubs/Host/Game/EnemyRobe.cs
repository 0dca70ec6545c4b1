// Stand-in for the game's EnemyRobe (the Robe's brain on Enable/Controller), its EnemyRobeAnim (sounds)
// and EnemyRobePersistent (the smoke it trails). The AI is not rebuilt: the host sets targetPlayer and
// the state (UpdateState); Update runs the method of the current state. The prefab's EnemyHealth events
// hold persistent listeners pointing at OnHurt / OnDeath here.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyRobe : MonoBehaviour
{
    public enum State { Idle, TargetPlayer, Attack, StuckAttack }

    public State currentState = State.Idle;
    public PlayerAvatar targetPlayer;
    public EnemyRobeAnim robeAnim;

    private Enemy enemy;
    private EnemyNavMeshAgent nav;
    private float stateTimer;
    private bool stateImpulse = true;

    private void Awake() => Link();

    private void Start() => Link();

    private void Link()
    {
        enemy = GetComponent<Enemy>();
        nav = GetComponent<EnemyNavMeshAgent>();
        if (robeAnim == null) robeAnim = GetComponentInChildren<EnemyRobeAnim>(true);
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (enemy != null && enemy.IsStunned()) return;
        switch (currentState)
        {
            case State.Idle: StateIdle(); break;
            case State.TargetPlayer: StateTargetPlayer(); break;
            case State.Attack: StateAttack(); break;
            case State.StuckAttack: StateStuckAttack(); break;
        }
    }

    public void UpdateState(State _state)
    {
        currentState = _state;
        stateImpulse = true;
        stateTimer = 0f;
    }

    private void StateIdle()
    {
        if (!stateImpulse) return;
        stateImpulse = false;
        if (nav != null) nav.ResetPath();
    }

    // Chases the target, facing it; swings when within 1.5 m.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateTargetPlayer()
    {
        stateImpulse = false;
        if (!TargetValid()) { UpdateState(State.Idle); return; }
        if (nav != null) nav.SetDestination(targetPlayer.transform.position);
        FaceTarget();
        Vector3 gap = targetPlayer.transform.position - transform.position;
        gap.y = 0f;
        if (gap.magnitude < 1.5f) UpdateState(State.Attack);
    }

    // One swing (1 s, standing), then the chase again.
    private void StateAttack()
    {
        Swing(1f);
    }

    // Blocked on its way: swings at what is in front for 1.5 s, then chases again.
    private void StateStuckAttack()
    {
        Swing(1.5f);
    }

    private void Swing(float seconds)
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = seconds;
            if (nav != null) nav.ResetPath();
            if (robeAnim != null) robeAnim.soundAttack?.Play(transform.position);
        }
        FaceTarget();
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f) UpdateState(TargetValid() ? State.TargetPlayer : State.Idle);
    }

    // Persistent listener of EnemyHealth.onHurt (and onObjectHurt).
    public void OnHurt()
    {
        if (robeAnim != null) robeAnim.soundHurt?.Play(transform.position);
    }

    // Persistent listener of EnemyHealth.onDeath: the robe leaves the level.
    public void OnDeath()
    {
        if (robeAnim != null) robeAnim.soundDeath?.Play(transform.position);
        if (enemy != null && enemy.EnemyParent != null) enemy.EnemyParent.Despawn();
    }

    private bool TargetValid() => targetPlayer != null && !targetPlayer.isDisabled && !targetPlayer.deadSet;

    private void FaceTarget()
    {
        if (!TargetValid()) return;
        Vector3 flat = targetPlayer.transform.position - transform.position;
        flat.y = 0f;
        if (flat.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(flat.normalized);
    }
}

public class EnemyRobeAnim : MonoBehaviour
{
    public Sound soundAttack = new Sound();
    public Sound soundHurt = new Sound();
    public Sound soundDeath = new Sound();
}

public class EnemyRobePersistent : MonoBehaviour
{
    public ParticleSystem particleConstant;

    // Keeps the smoke going while enabled.
    private void Update()
    {
        if (particleConstant != null && !particleConstant.isPlaying) particleConstant.Play();
    }
}
