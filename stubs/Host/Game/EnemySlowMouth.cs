// Stand-in for the game's EnemySlowMouth (the Slow Mouth's brain on Enable/Controller), its
// EnemySlowMouthAnim and SemiPuke (its puke emitter). The AI is not rebuilt: the host gives it a target
// (StandInSetTarget) and a state (UpdateState); Update runs the method of the current state, and
// FixedUpdate runs the physics pass of Attack. Death from EnemyHealth reaches OnDeath.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemySlowMouth : MonoBehaviour
{
    public enum State { Spawn, Idle, IdlePuke, GoToPlayer, Attack, Death, Despawn }

    public State currentState = State.Idle;
    public Transform centerTransform;
    public Transform followTarget;
    public Transform enemyVisuals;
    public EnemyRigidbody enemyRigidbody;
    public EnemySlowMouthAnim enemySlowMouthAnim;
    public SemiPuke semiPuke;
    public Sound soundAttach = new Sound();
    public Sound soundPuke = new Sound();
    [SerializeField] private List<ParticleSystem> spawnParticles = new List<ParticleSystem>();

    private Enemy enemy;
    private PlayerAvatar playerTarget;
    private Transform currentTarget;
    private float stateTimer;
    private bool stateImpulse = true;
    private float idlePukeTimer = 10f;
    private float hideTimer;

    private EnemyNavMeshAgent Nav => GetComponent<EnemyNavMeshAgent>();

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        if (centerTransform == null) centerTransform = transform;
        if (enemyRigidbody == null) enemyRigidbody = GetComponentInChildren<EnemyRigidbody>(true);
        if (enemySlowMouthAnim == null) enemySlowMouthAnim = GetComponentInChildren<EnemySlowMouthAnim>(true);
        if (semiPuke == null) semiPuke = GetComponentInChildren<SemiPuke>(true);
        var health = GetComponent<EnemyHealth>();
        if (health != null) health.onDeath.AddListener(OnDeath);
    }

    private void Start() => enemy = GetComponent<Enemy>();

    // Stand-in only: the host hands the mouth its target (null: none), as its vision would.
    public void StandInSetTarget(PlayerAvatar player)
    {
        playerTarget = player;
        currentTarget = player != null ? player.transform : null;
    }

    private void Update()
    {
        hideTimer -= Time.deltaTime;
        if (enemyVisuals != null && enemyVisuals.gameObject.activeSelf != hideTimer <= 0f)
            enemyVisuals.gameObject.SetActive(hideTimer <= 0f);
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (playerTarget != null && (playerTarget.isDisabled || playerTarget.deadSet)) StandInSetTarget(null);
        if (enemy != null && enemy.IsStunned()) return;
        switch (currentState)
        {
            case State.Spawn: StateSpawn(); break;
            case State.Idle: StateIdle(); break;
            case State.IdlePuke: StateIdlePuke(); break;
            case State.GoToPlayer: StateGoToPlayer(); break;
            case State.Attack: StateAttack(false); break;
            case State.Death: StateDeath(); break;
        }
    }

    private void FixedUpdate()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (currentState == State.Attack) StateAttack(true);
    }

    public void UpdateState(State _state)
    {
        currentState = _state;
        stateImpulse = true;
        stateTimer = 0f;
        if (enemySlowMouthAnim != null) enemySlowMouthAnim.UpdateState(_state);
    }

    // The spawn hook (EnemyParent.Spawn): the spawn particles burst and the mouth grows in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn()
    {
        foreach (ParticleSystem ps in spawnParticles) if (ps != null) ps.Play();
        UpdateState(State.Spawn);
    }

    private void StateSpawn()
    {
        if (stateImpulse) { stateImpulse = false; stateTimer = 1f; }
        stateTimer -= Time.deltaTime;
        if (enemyVisuals != null) enemyVisuals.localScale = Vector3.one * Mathf.Clamp01(1f - stateTimer);
        if (stateTimer <= 0f) UpdateState(State.Idle);
    }

    // Without a target it hides and now and then pukes.
    private void StateIdle()
    {
        if (stateImpulse) { stateImpulse = false; Nav?.ResetPath(); }
        OverrideHideEnemy();
        if (IdlePukeLogic()) UpdateState(State.IdlePuke);
    }

    // Hides the mouth's visuals for a moment (renewed every idle frame).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OverrideHideEnemy()
    {
        hideTimer = 0.2f;
    }

    // True every 10 s of idling: time to puke.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IdlePukeLogic()
    {
        idlePukeTimer -= Time.deltaTime;
        if (idlePukeTimer > 0f) return false;
        idlePukeTimer = 10f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateIdlePuke()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = 2f;
            soundPuke?.Play(transform.position);
        }
        IdlePukeExecute();
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f) UpdateState(State.Idle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IdlePukeExecute()
    {
        if (semiPuke != null) semiPuke.PukeActive(0.1f);
    }

    // Flies at the target and latches on within reach (1.5 m across).
    private void StateGoToPlayer()
    {
        stateImpulse = false;
        if (playerTarget == null || currentTarget == null) { UpdateState(State.Idle); return; }
        Nav?.SetDestination(currentTarget.position);
        Vector3 gap = currentTarget.position - centerTransform.position;
        gap.y = 0f;
        if (gap.magnitude < 1.5f) AttachToPlayer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachToPlayer()
    {
        soundAttach?.Play(transform.position);
        UpdateState(State.Attack);
    }

    // Attached: the physics pass keeps the follow target on the player, the frame pass pukes on it
    // for 3 s, then lets go (and chases again while it has a target).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateAttack(bool fixedUpdate)
    {
        if (fixedUpdate)
        {
            if (followTarget != null && currentTarget != null) followTarget.position = currentTarget.position;
            return;
        }
        if (stateImpulse) { stateImpulse = false; stateTimer = 3f; Nav?.ResetPath(); }
        if (semiPuke != null) semiPuke.PukeActive(0.1f);
        stateTimer -= Time.deltaTime;
        if (playerTarget == null) UpdateState(State.Idle);
        else if (stateTimer <= 0f) UpdateState(State.GoToPlayer);
    }

    // EnemyHealth's onDeath: the mouth shrinks away, then leaves the level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        UpdateState(State.Death);
    }

    private void StateDeath()
    {
        if (stateImpulse) { stateImpulse = false; stateTimer = 1f; Nav?.ResetPath(); }
        stateTimer -= Time.deltaTime;
        if (enemyVisuals != null) enemyVisuals.localScale = Vector3.one * Mathf.Clamp01(stateTimer);
        if (stateTimer > 0f) return;
        UpdateState(State.Despawn);
        if (enemy != null && enemy.EnemyParent != null) enemy.EnemyParent.Despawn();
    }
}

public class EnemySlowMouthAnim : MonoBehaviour
{
    public EnemySlowMouth enemySlowMouth;
    public EnemySlowMouth.State state;
    public Sound soundIdle = new Sound();
    public Sound soundAttack = new Sound();
    public Sound soundDeath = new Sound();

    private void Awake()
    {
        if (enemySlowMouth == null) enemySlowMouth = GetComponentInParent<EnemySlowMouth>();
    }

    // Follows the brain's state and voices it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(EnemySlowMouth.State _state)
    {
        state = _state;
        Sound sound = _state == EnemySlowMouth.State.Attack ? soundAttack
            : _state == EnemySlowMouth.State.Death ? soundDeath
            : _state == EnemySlowMouth.State.Idle ? soundIdle : null;
        sound?.Play(transform.position);
    }
}

public class SemiPuke : MonoBehaviour
{
    public ParticleSystem[] pukeParticles = new ParticleSystem[0];

    private float activeTimer;
    private bool playing;

    // Keeps puking for `time` more seconds.
    public void PukeActive(float time)
    {
        activeTimer = Mathf.Max(activeTimer, time);
    }

    private void Update()
    {
        activeTimer -= Time.deltaTime;
        bool on = activeTimer > 0f;
        if (on == playing) return;
        playing = on;
        foreach (ParticleSystem ps in pukeParticles)
            if (ps != null) { if (on) ps.Play(); else ps.Stop(); }
    }
}
