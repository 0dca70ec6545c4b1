// Stand-in for the game's EnemyBombThrower (the bomb thrower's brain on Enable/Controller), its
// EnemyBombThrowerAnim (sounds, particles, animation events) and EnemyBombThrowerHead (the throwable
// head). The AI is not rebuilt: the host sets playerTarget and the state (UpdateState), and Update
// runs the method of the current state. The literals the mod's transpilers look for sit once each:
// StateNotice waits 2f; StateGotoPlayer approaches beyond 6f and backs away below 4f; StateBackAwayPlayer
// leaves at 5f.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyBombThrower : MonoBehaviour
{
    public enum State { Idle, Investigate, Notice, GotoPlayer, BackAwayPlayer, Throwing, Attack, Close }

    public State currentState = State.Idle;
    public Enemy enemy;
    public EnemyBombThrowerAnim anim;
    public EnemyBombThrowerHead head;
    public Collider headCollider;
    public bool headGrown = true;
    public PlayerAvatar playerTarget;

    private float stateTimer;
    private bool stateImpulse = true;
    private Quaternion horizontalRotationTarget = Quaternion.identity;
    private Vector3 investigatePoint;
    private float headGrowTimer;
    private float torsoBreakTimer;

    private EnemyNavMeshAgent Nav => enemy != null && enemy.NavMeshAgent != null ? enemy.NavMeshAgent : GetComponent<EnemyNavMeshAgent>();

    private void Awake()
    {
        if (enemy == null) enemy = GetComponent<Enemy>();
        if (anim == null) anim = GetComponentInChildren<EnemyBombThrowerAnim>(true);
        if (head == null) head = GetComponentInChildren<EnemyBombThrowerHead>(true);
        horizontalRotationTarget = transform.rotation;
        var health = GetComponent<EnemyHealth>();
        if (health == null) return;
        health.onHurt.AddListener(OnHurt);
        health.onDeath.AddListener(OnDeath);
    }

    private void Start()
    {
        if (enemy == null) enemy = GetComponent<Enemy>();
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (enemy != null && enemy.IsStunned()) return;
        HeadLogic();
        TorsoHeadBreakerLogic();
        switch (currentState)
        {
            case State.Idle: StateIdle(); break;
            case State.Investigate: StateInvestigate(); break;
            case State.Notice: StateNotice(); break;
            case State.GotoPlayer: StateGotoPlayer(); break;
            case State.BackAwayPlayer: StateBackAwayPlayer(); break;
            case State.Throwing: StateThrowing(); break;
            case State.Attack: StateAttack(); break;
            case State.Close: StateClose(); break;
        }
        transform.rotation = horizontalRotationTarget;
    }

    // Host-facing as in the game: enter a state; its method starts over (stateImpulse).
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
        Nav?.ResetPath();
    }

    // Walks to where the target stood when the state began and looks at it.
    private void StateInvestigate()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            investigatePoint = TargetValid() ? playerTarget.transform.position : transform.position;
            Nav?.SetDestination(investigatePoint);
        }
        FaceTarget();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateNotice()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = 2f;
            Nav?.ResetPath();
        }
        FaceTarget();
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f) UpdateState(State.GotoPlayer);
    }

    // Holds the 4-6 m band: approaches beyond it, backs away inside it, throws within it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateGotoPlayer()
    {
        stateImpulse = false;
        if (!TargetValid()) { UpdateState(State.Idle); return; }
        FaceTarget();
        float distance = TargetDistance();
        if (distance > 6f) Nav?.SetDestination(playerTarget.transform.position);
        else if (distance < 4f) UpdateState(State.BackAwayPlayer);
        else
        {
            Nav?.ResetPath();
            UpdateState(State.Throwing);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateBackAwayPlayer()
    {
        stateImpulse = false;
        if (!TargetValid()) { UpdateState(State.Idle); return; }
        FaceTarget();
        BackAwayLogic();
        if (TargetDistance() >= 5f)
        {
            Nav?.ResetPath();
            UpdateState(State.GotoPlayer);
        }
    }

    // Steps straight away from the target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BackAwayLogic()
    {
        if (!TargetValid()) return;
        Vector3 away = transform.position - playerTarget.transform.position;
        away.y = 0f;
        if (away.sqrMagnitude < 1e-4f) away = -transform.forward;
        Nav?.SetDestination(transform.position + away.normalized * 2f);
    }

    // In the band: stands facing the target, goes to melee when it comes close, throws the head when grown.
    private void StateThrowing()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            Nav?.ResetPath();
        }
        if (!TargetValid()) { UpdateState(State.Idle); return; }
        FaceTarget();
        if (MeleeSetLogic()) return;
        AttackSetLogic();
    }

    // Stands facing the target and fights from where it is.
    private void StateAttack()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            Nav?.ResetPath();
        }
        if (!TargetValid()) { UpdateState(State.Idle); return; }
        FaceTarget();
        MeleeSetLogic();
    }

    // Melee: one swing a second while the target stays within 3 m, then back to throwing.
    private void StateClose()
    {
        if (!TargetValid()) { UpdateState(State.Idle); return; }
        FaceTarget();
        stateTimer -= Time.deltaTime;
        if (stateImpulse || stateTimer <= 0f)
        {
            stateImpulse = false;
            stateTimer = 1f;
            Nav?.ResetPath();
            if (anim != null) { anim.EventMelee(); anim.EventMeleeEnd(); }
        }
        if (TargetDistance() > 3f) UpdateState(State.Throwing);
    }

    // Melee starts (Close) when the target is within 2 m; true when it did.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MeleeSetLogic()
    {
        if (!TargetValid() || TargetDistance() > 2f || currentState == State.Close) return false;
        UpdateState(State.Close);
        return true;
    }

    // Head attack: a grown head is thrown at the target (it regrows in 5 s); true when it was.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AttackSetLogic()
    {
        if (!headGrown || !TargetValid()) return false;
        headGrown = false;
        headGrowTimer = 5f;
        if (head != null) head.UpdateState(EnemyBombThrowerHead.State.Lose);
        if (anim != null) anim.EventAttack();
        return true;
    }

    // Regrows a thrown head.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HeadLogic()
    {
        if (headGrown) return;
        headGrowTimer -= Time.deltaTime;
        if (headGrowTimer > 0f) return;
        headGrown = true;
        if (head != null) head.UpdateState(EnemyBombThrowerHead.State.Idle);
    }

    // While headless the torso breaks the physics objects it touches (once a second).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TorsoHeadBreakerLogic()
    {
        if (headGrown) return;
        torsoBreakTimer -= Time.deltaTime;
        if (torsoBreakTimer > 0f) return;
        torsoBreakTimer = 1f;
        int mask = LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge");
        foreach (Collider c in Physics.OverlapSphere(transform.position + Vector3.up, 1f, mask))
        {
            var grab = c.GetComponentInParent<PhysGrabObject>();
            if (grab != null && !grab.isEnemy && !grab.isPlayer) grab.heavyBreakImpulse = true;
        }
    }

    private void OnHurt()
    {
        if (anim != null) anim.EventHurt();
    }

    // Death: the death animation's event, then the enemy leaves the level.
    private void OnDeath()
    {
        if (anim != null) anim.EventDeath();
        if (enemy != null && enemy.EnemyParent != null) enemy.EnemyParent.Despawn();
    }

    private bool TargetValid() => playerTarget != null && !playerTarget.isDisabled && !playerTarget.deadSet;

    private float TargetDistance() => Vector3.Distance(transform.position, playerTarget.transform.position);

    private void FaceTarget()
    {
        if (!TargetValid()) return;
        Vector3 flat = playerTarget.transform.position - transform.position;
        flat.y = 0f;
        if (flat.sqrMagnitude > 1e-4f) horizontalRotationTarget = Quaternion.LookRotation(flat.normalized);
    }
}

public class EnemyBombThrowerAnim : MonoBehaviour
{
    public EnemyBombThrower controller;
    public ParticleSystem[] teleportParticles = new ParticleSystem[0];
    public ParticleSystem[] headDetachParticles = new ParticleSystem[0];
    public ParticleSystem[] deathParticles = new ParticleSystem[0];
    public Sound soundAttack = new Sound();
    public Sound soundDeath = new Sound();
    public Sound soundHurt = new Sound();
    public Sound soundMelee = new Sound();
    public Sound soundMeleeEnd = new Sound();
    public Sound soundLand = new Sound();
    public Sound soundJump = new Sound();
    public Sound soundTorsoHeadGrow01 = new Sound();
    public Sound soundTorsoHeadGrow02 = new Sound();
    public Sound soundTorsoHeadGrow03 = new Sound();
    public Sound soundTorsoHeadsScream = new Sound();
    public Sound soundTorsoHeadsScreamTrigger = new Sound();
    public Sound soundTorsoHeadsMeleeTrigger = new Sound();
    public Sound soundTorsoHeadsBreakerShake = new Sound();
    public Sound soundFootstepSkinLight = new Sound();
    public Sound soundFootstepSkinHeavy = new Sound();
    public Sound soundFootstepBootLight = new Sound();
    public Sound soundFootstepBootHeavy = new Sound();
    public Sound soundTeleportIn = new Sound();
    public Sound soundTeleportOut = new Sound();

    private void Awake()
    {
        if (controller == null) controller = GetComponentInParent<EnemyBombThrower>();
    }

    // Animation events: each plays its sound (and the particles that go with it).
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventAttack() => Play(soundAttack);
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventDeath() { Play(soundDeath); PlayAll(deathParticles); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventHurt() => Play(soundHurt);
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventMelee() => Play(soundMelee);
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventMeleeEnd() => Play(soundMeleeEnd);
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventLand() => Play(soundLand);
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventJump() => Play(soundJump);
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventTorsoHeadGrow01() => Play(soundTorsoHeadGrow01);
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventTorsoHeadGrow02() => Play(soundTorsoHeadGrow02);
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventTorsoHeadGrow03() => Play(soundTorsoHeadGrow03);
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventTorsoHeadsScream() => Play(soundTorsoHeadsScream);
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventTorsoHeadsScreamTrigger() => Play(soundTorsoHeadsScreamTrigger);
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventTorsoHeadsMeleeTrigger() => Play(soundTorsoHeadsMeleeTrigger);
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventTorsoHeadsBreakerShake() => Play(soundTorsoHeadsBreakerShake);
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventFootstepSkinLight() => Play(soundFootstepSkinLight);
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventFootstepSkinHeavy() => Play(soundFootstepSkinHeavy);
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventFootstepBootLight() => Play(soundFootstepBootLight);
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventFootstepBootHeavy() => Play(soundFootstepBootHeavy);
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventTeleportIn() { Play(soundTeleportIn); PlayAll(teleportParticles); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void EventTeleportOut() { Play(soundTeleportOut); PlayAll(teleportParticles); }

    private void Play(Sound sound) => sound?.Play(transform.position);

    internal static void PlayAll(ParticleSystem[] systems)
    {
        if (systems == null) return;
        foreach (ParticleSystem ps in systems) if (ps != null) ps.Play();
    }
}

public class EnemyBombThrowerHead : MonoBehaviour
{
    // Idle and Normal: on the body; Lose: thrown off; Attachable: landed, waiting to grow back.
    public enum State { Idle, Normal, Lose, Attachable }

    public EnemyBombThrower controller;
    public State currentState = State.Idle;
    public Sound soundLose = new Sound();
    public Sound soundImpact = new Sound();

    private void Awake()
    {
        if (controller == null) controller = GetComponentInParent<EnemyBombThrower>();
    }

    // Enters a head state: a lost head takes the head collider off the body and bursts its particles.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state)
    {
        currentState = _state;
        Collider body = controller != null ? controller.headCollider : null;
        if (_state == State.Lose)
        {
            soundLose?.Play(transform.position);
            if (body != null) body.gameObject.SetActive(false);
            if (controller != null && controller.anim != null) EnemyBombThrowerAnim.PlayAll(controller.anim.headDetachParticles);
        }
        else if (_state == State.Idle || _state == State.Normal)
        {
            if (body != null) body.gameObject.SetActive(true);
        }
    }

    // The head's hurt collider hit something: impact, and the head lies there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHurtColliderHit()
    {
        soundImpact?.Play(transform.position);
        UpdateState(State.Attachable);
    }
}
