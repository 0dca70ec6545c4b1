/*
 * Makes a melee enemy use an existing EnemyRobe for movement, targeting and turning, while
 * replacing the robe's damage, sounds and walking smoke with its own attack logic. EnsureInit must
 * succeed before anything else runs. It caches the sibling components, turns off the robe's hurt
 * colliders, particles and sound clips, and sets the walk speed. On the master client or in
 * singleplayer, Update keeps health at the configured value, handles a delayed smash when the robe
 * is stuck, runs despawn, syncs health, and ticks a swing cycle. Each swing's hit is resolved
 * after a delay against the robe's current target. Visual state and voices go to the
 * VindicatorVisuals reference and are mirrored to other clients through Photon RPCs, which those
 * clients accept only from the master.
 */
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace Illagers
{
    /// <summary>
    /// 卫道士行为层。挂在 Prefab 的 Enable/Controller 子物体上。
    ///
    /// 设计：不继承 EnemyRobe。复用同物体上 robe 的移动/索敌/转向状态机，
    /// 把 robe 原版的伤害体、音效、行走黑烟隔离 ——
    ///   · 攻击完全重写：叠刀、命中延迟、单怪挥空重刀时叠刀归零。
    ///   · 纯表现层：模型切换、语音交给 VindicatorVisuals。逻辑不碰模型引用。
    /// </summary>
    public sealed class VindicatorBehaviour : MonoBehaviour
    {
        /// <summary>
        /// EnsureInit reads this once, clamps it to at least 0.1 and caches the result, so edits
        /// made after initialisation do not reach the cached walk or chase speed.
        /// </summary>
        [Header("移动（实机校准，机制.md 未给定最终值）")]
        [Tooltip("本怪常规行走速度。追击 = 该值 × VindicatorTuning.ChaseMultiplier，只乘一次。" +
                 "同时写入 EnemyNavMeshAgent.DefaultSpeed，所以巡逻/勘察也按它走。")]
        public float WalkSpeed = 2.0f;

        /// <summary>
        /// The same horizontal range and vertical reach also decide which players the stuck smash
        /// hurts. In both cases the distance is measured from AttackOriginPosition to the player's
        /// HitPoint.
        /// </summary>
        [Header("攻击（实机校准）")]
        [Tooltip("攻击距离（米）。按**水平**距离算（2026-09-30 起），高度差由 AttackVerticalReach 单独判。")]
        public float AttackRange = 2.5f;

        [Tooltip("允许的最大高差（米）：攻击起点与目标受击点之间的**竖直**距离上限，超过就判「够不着」。" +
                 "参考值（起点在怪脚下约 1.07m，受击点在玩家头部约脚下 +1.6m）：" +
                 "平地高差约 0.5；1.2m 高的柜台约 1.7；2m 高的平台约 2.5；隔一层楼约 3.5。")]
        public float AttackVerticalReach = 2.5f;

        /// <summary>
        /// StartSwing sets the pending hit time to now plus this delay, and TickAttackCycle
        /// resolves the hit on the first frame at or after that time. The real delay is therefore
        /// rounded up to frame boundaries.
        /// </summary>
        [Tooltip("从动作开始到命中结算的延迟（秒）。与 Attack clip 的**命中帧 f5** 对齐，2026-10-08 起取 0.25" +
                 "（10 帧 @20fps 的动画里，第 5 帧出手 ≈ 0.25s）。" +
                 "⚠️ 改动画就得回来改它：命中结算早于/晚于实际挥到的那一刻，观感是「隔着空气被打到」或「挥完了才掉血」。")]
        public float AttackHitDelay = 0.25f;

        /// <summary>
        /// This is read once through ResolvedAttackDuration and cached. A value of zero or less
        /// falls back to Visuals.AttackClipLength. Anything shorter than the hit delay plus 0.05 is
        /// raised to that value, so with a 0.25 delay a 0.2 setting becomes 0.30.
        /// </summary>
        [Tooltip("一次攻击动作的总时长（秒），按导入 clip 校准；不得短于 AttackHitDelay。" +
                 "2026-10-08 起取 0.5（10 帧 @20fps = 0.5s 的整段动画）。")]
        public float AttackDuration = 0.5f;

        [Header("引用")]
        [Tooltip("同 Prefab 上的 VindicatorVisuals。表现层唯一入口。")]
        public VindicatorVisuals Visuals;

        /// <summary>
        /// When this is left empty, AttackOriginPosition uses Enemy.CenterTransform, then a point
        /// 1.2 m above this transform, and it logs the warning only once.
        /// </summary>
        [Tooltip("攻击判定起点。要求稳定、可解释，不能因为无手版隐藏而变成失效引用。")]
        public Transform AttackOrigin;

        /// <summary>
        /// ResolveBlockMask caches this on its first call, so changing it after the first occlusion
        /// raycast has no effect.
        /// </summary>
        [Tooltip("命中遮挡检测用的 LayerMask：床、家具、墙等阻挡近战的层。0 = 未配置，实现需有明确兜底并打一次警告日志。")]
        public LayerMask AttackBlockMask;

        // ---------------- 常量 ----------------

        private const float AttackFacingAngle = 70f;
        private const float LowCeilingProbe = 1.1f;
        /// <summary>
        /// RefreshEngagedMemory stamps the time on every authority frame while the robe is chasing
        /// or attacking. If the robe leaves those states at t=10, RobeEngaged stays true until
        /// t=11.
        /// </summary>
        private const float EngagedGraceSeconds = 1f;      // robe 丢目标后还算「还在打」的宽限
        /// <summary>
        /// IsIgnoredCollider compares this exact name against a collider's transform name, and such
        /// colliders never block a hit.
        /// </summary>
        private const string HealthGrabColliderName = "Health Grab";
        /// <summary>
        /// UpdateDespawn starts this timer on the first Despawn frame and counts it down on later
        /// frames, so the real wait is at least one frame plus 0.2 s.
        /// </summary>
        private const float DespawnGraceDelay = 0.2f;
        /// <summary>
        /// Nav agent speed above this value counts as moving. It is only checked while the desired
        /// visual state is Walk.
        /// </summary>
        private const float MovingSpeedThreshold = 0.2f;
        /// <summary>
        /// The idle voice timer is redrawn from this range with Random.Range after every idle line
        /// and on spawn.
        /// </summary>
        private const float IdleVoiceIntervalMin = 4f;
        private const float IdleVoiceIntervalMax = 7f;
        /// <summary>
        /// Together with BlockedReasonKey, a block reason of the same kind is logged again at most
        /// every 3 s, while a different kind logs at once.
        /// </summary>
        private const float BlockedLogRepeatSeconds = 3f;  // 同一原因的「未开挥」刷屏节流

        // ---------------- 状态 ----------------

        public bool IsAuthority => _isAuthority;

        /// <summary>
        /// These are filled once by EnsureInit. _enemy may come from a parent object, but _health,
        /// _nav and _robe are looked up only on this GameObject.
        /// </summary>
        private Enemy _enemy;
        private EnemyParent _parent;
        private EnemyHealth _health;
        private EnemyNavMeshAgent _nav;
        private EnemyRobe _robe;
        private PhotonView _photonView;

        /// <summary>
        /// _initDone is set before the lookups, so a failed initialisation is never retried, and
        /// every later EnsureInit call just returns _initOk.
        /// </summary>
        private bool _initDone;
        private bool _initOk;
        private bool _isAuthority;
        /// <summary>
        /// This is set on the first BindEvents pass and stops it from running again. OnDestroy only
        /// removes listeners when it is set.
        /// </summary>
        private bool _boundHealth;

        /// <summary>
        /// These cached speeds come from WalkSpeed and VindicatorTuning.ChaseMultiplier in
        /// EnsureInit.
        /// </summary>
        private float _walkSpeed;
        private float _chaseSpeed;

        // 攻击调度
        private float _cycleEndsAt;
        /// <summary>
        /// This is the index passed to VindicatorTuning.ComboDamageAt and IsHeavyCut for the next
        /// swing. It is advanced in ResolveAttack and reset on spawn or on a heavy-cut miss.
        /// </summary>
        private int _comboTier;                // 0-2
        private bool _attackInProgress;
        /// <summary>
        /// This counter goes up once per swing and is sent to clients. ResolveAttack ignores a call
        /// whose sequence no longer matches it.
        /// </summary>
        private int _attackSequence;
        /// <summary>
        /// True means no hit is pending. Spawn reset and CancelSwingInternal set it, so
        /// TickAttackCycle cannot resolve a cancelled swing.
        /// </summary>
        private bool _hitResolved;
        private float _swingStartedAt;
        private float _pendingHitAt;
        private float _attackEndsAt;
        private int _pendingDamage;
        private int _pendingTier;
        /// <summary>
        /// This holds the normalised reason key last logged and when it was logged, used only for
        /// debug throttling.
        /// </summary>
        private string _lastBlockedWhy;
        private float _lastBlockedLogAt = float.NegativeInfinity;
        private float _lastEngagedAt = float.NegativeInfinity;
        /// <summary>
        /// Both OcclusionClear and AttackSpaceClear reuse this buffer, so each raycast sees at most
        /// 16 hits and anything beyond that is dropped.
        /// </summary>
        private readonly RaycastHit[] _hitBuffer = new RaycastHit[16];
        /// <summary>
        /// A value of -1 means ResolvedAttackDuration has not cached a duration yet.
        /// </summary>
        private float _resolvedAttackDuration = -1f;

        // 砸击阻挡
        private bool _stuckSmashArmed;
        /// <summary>
        /// _stuckSmashAt is when an armed smash fires. _stuckVisualUntil keeps the Attack visual
        /// showing for one attack duration after the smash.
        /// </summary>
        private float _stuckSmashAt;
        private float _stuckVisualUntil;

        // 生命周期
        private bool _deathHandled;
        /// <summary>
        /// _despawnCountdown and _despawnTimer make up the grace countdown. _despawnEntered makes
        /// EnterDespawn run once per spawn and is cleared only in ResetForSpawn.
        /// </summary>
        private bool _despawnCountdown;
        private float _despawnTimer;
        private bool _despawnEntered;

        // 语音
        private float _idleVoiceTimer;

        // 表现层
        private VindicatorVisualState _appliedVisualState = VindicatorVisualState.Walk;
        /// <summary>
        /// The applied values track what Visuals currently shows. The sent values track the last
        /// VisualStateRPC payload, and clearing _visualSynced forces the next frame to resend.
        /// </summary>
        private bool _appliedMoving;
        private bool _visualSynced;
        private VindicatorVisualState _sentVisualState;
        private bool _sentMoving;
        /// <summary>
        /// A value of -1 cannot match real health, so it forces SyncHealthToClients to broadcast on
        /// the next authority frame.
        /// </summary>
        private int _lastHealthMax = -1;
        private int _lastHealthCurrent = -1;
        /// <summary>
        /// This flag keeps the missing AttackOrigin warning to a single log line.
        /// </summary>
        private bool _warnedAttackOrigin;

        // 遮挡检测
        private bool _blockMaskResolved;
        /// <summary>
        /// The block mask is resolved on first use and cached for the component's lifetime.
        /// </summary>
        private LayerMask _blockMask;

        // ---------------- 公共接口 ----------------

        /// <summary>从 robe 找到同一 Prefab 上的行为组件。</summary>
        internal static VindicatorBehaviour FindOn(EnemyRobe robe)
        {
            // This only finds a component on the same GameObject as the robe, not one on a parent
            // or child.
            return robe == null ? null : robe.GetComponent<VindicatorBehaviour>();
        }

        /// <summary>
        /// These are read-only views for other code. AttackRemainingSeconds is clamped to zero once
        /// the swing has ended.
        /// </summary>
        internal bool AttackInFlight => _attackInProgress;
        internal float AttackRemainingSeconds => Mathf.Max(0f, _attackEndsAt - Time.time);
        internal float ChaseSpeedMps => _chaseSpeed;

        /// <summary>
        /// Every attack check targets whatever player the robe is currently chasing, so losing the
        /// target on the robe side stops new swings.
        /// </summary>
        private PlayerAvatar TargetPlayerOfRobe => _robe != null ? _robe.targetPlayer : null;

        // ---------------- 生命周期 ----------------

        private void Awake()
        {
            // Initialising here lets the OnEnable that follows find its references already cached.
            EnsureInit();
        }

        private void OnEnable()
        {
            // ResetForSpawn runs each time the component is enabled, so a re-enabled enemy starts
            // with a fresh combo, timers and health sync.
            if (!EnsureInit()) return;
            ResetForSpawn();
        }

        private void OnDisable()
        {
            // Clearing the pending hit means a swing cut short by disabling can never land after
            // the component is enabled again.
            CancelSwingInternal("退场/失活");
            Visuals?.CancelAttack();
        }

        private void OnDestroy()
        {
            // Listeners are removed only if BindEvents added them, which also covers the case
            // where initialisation failed.
            if (_health != null && _boundHealth)
            {
                _health.onHurt?.RemoveListener(OnHurtEvent);
                _health.onDeathStart?.RemoveListener(OnDeathStartEvent);
                _health.onDeath?.RemoveListener(OnDeathEvent);
            }
        }

        // ---------------- Update ----------------

        private void Update()
        {
            if (!EnsureInit()) return;
            // Authority is worked out again every frame, so a change of master client takes effect
            // on the next Update.
            _isAuthority = ComputeAuthority();
            // BindEvents runs before the authority return, so hurt flashes and death voices play
            // on every client.
            BindEvents();

            // Non-authority clients stop here, and their visuals are driven only by the RPC
            // handlers below.
            if (!_isAuthority) return;

            // Stuck smash, engagement memory, health sync and despawn are ticked even while
            // stunned or despawning, and only the swing cycle and idle voice depend on the branch
            // below.
            EnsureMaxHealth();
            TickStuckSmash();
            RefreshEngagedMemory();
            SyncHealthToClients();
            UpdateDespawn();

            // The stunned branch cancels any swing and skips idle voice and new swings, but
            // _cycleEndsAt keeps counting down.
            if (IsStunned())            // 攻击期间被控：中断，不保存剩余命中
            {
                TickCycleWhileStunned();
                UpdateVisualState();
            }
            else if (_enemy.CurrentState == EnemyState.Despawn)
            {
                // While despawning, no swing starts and no idle voice plays; only the visual state
                // keeps updating.
                UpdateVisualState();
            }
            else
            {
                TickAttackCycle();
                UpdateIdleVoice(Time.deltaTime);
                UpdateVisualState();
            }
        }

        private bool EnsureInit()
        {
            if (_initDone) return _initOk;
            _initDone = true;

            _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
            _parent = GetComponentInParent<EnemyParent>();
            _health = GetComponent<EnemyHealth>();
            _nav = GetComponent<EnemyNavMeshAgent>();
            _robe = GetComponent<EnemyRobe>();

            // Enemy, EnemyParent and EnemyHealth are required and disable the component when
            // missing, while a missing robe, nav agent or Visuals only produces a warning.
            if (_enemy == null || _parent == null || _health == null)
            {
                Plugin.Log?.LogWarning("[Vindicator] VindicatorBehaviour 需要与 Enemy / EnemyHealth 同挂 Enable/Controller，" +
                    "并通过父物体找到 EnemyParent。组件已停用，不做半死不活的静默运行。");
                _initOk = false;
                enabled = false;
                return false;
            }

            _photonView = _enemy.PhotonView != null ? _enemy.PhotonView : GetComponent<PhotonView>();

            // A WalkSpeed of 0 becomes 0.1, and chase speed is that value times ChaseMultiplier,
            // applied once.
            _walkSpeed = Mathf.Max(0.1f, WalkSpeed);
            _chaseSpeed = _walkSpeed * VindicatorTuning.ChaseMultiplier;

            if (_robe == null)
            {
                Plugin.Log?.LogWarning("[Vindicator] 找不到 EnemyRobe！移动/索敌/转向不会发生。" +
                    "必须在这个 prefab 的 Enable/Controller 上启用 EnemyRobe（不能只在运行时 enabled = true，" +
                    "它的 photonView 只在 Awake 里赋值）。");
            }
            else if (!_robe.enabled)
            {
                Plugin.Log?.LogWarning("[Vindicator] EnemyRobe 组件是禁用状态，移动/索敌/转向不会发生。" +
                    "请在 prefab 里启用它，而不是靠运行时代码打开（Awake 时机问题）。");
            }
            if (_nav == null) Plugin.Log?.LogWarning("[Vindicator] 找不到 EnemyNavMeshAgent，卫道士将无法移动。");
            if (Visuals == null) Plugin.Log?.LogWarning("[Vindicator] VindicatorVisuals 未拖引用：模型切换与语音全部静默跳过。" +
                "GUI 里请把同 Prefab 上的 VindicatorVisuals 拖到 Visuals 字段（G5 第 5 条）。");

            // These one-time changes act on the robe's own components and objects across the whole
            // EnemyParent hierarchy, so they persist across later enable cycles.
            DisableHurtCollider();
            SuppressRobeAmbientParticles();
            ApplyWalkSpeedToNav();
            MuteRobeSounds();

            _initOk = true;
            Plugin.Log?.LogInfo($"[Vindicator] 初始化完成：walk={_walkSpeed:F2}，chase={_chaseSpeed:F2}" +
                $"（×{VindicatorTuning.ChaseMultiplier}），attackRange={AttackRange:F2}，" +
                $"hitDelay={AttackHitDelay:F2}，间隔={VindicatorTuning.AttackIntervalSeconds:F1}，" +
                $"叠刀={VindicatorTuning.ComboDamagePreview()}");
            return true;
        }

        private void ApplyWalkSpeedToNav()
        {
            // After initialisation _walkSpeed is always at least 0.1, so only a missing nav agent
            // skips this.
            if (_nav == null || _walkSpeed <= 0f) return;
            _nav.DefaultSpeed = _walkSpeed;
        }

        /// <summary>robe 原版挥斧的 HurtCollider 不受 robe 禁用影响，必须显式关掉。</summary>
        private void DisableHurtCollider()
        {
            // The search includes inactive children, and each collider has both its component
            // disabled and its GameObject deactivated.
            Transform root = _parent != null ? _parent.transform : transform;
            HurtCollider[] all = root.GetComponentsInChildren<HurtCollider>(true);
            for (int i = 0; i < all.Length; i++)
            {
                all[i].enabled = false;
                all[i].gameObject.SetActive(false);
            }
            if (all.Length == 0)
                Plugin.Log?.LogWarning("[Vindicator] 找不到任何 HurtCollider，原版挥斧伤害体可能仍然生效" +
                    "（预期在 Enable/Visual/Main Animation/Hurt Collider）。");
            else
                Plugin.Debug($"[Vindicator] 已关闭 {all.Length} 个 HurtCollider。");
        }

        /// <summary>
        /// 行走时身后的黑烟是 robe 的 EnemyRobePersistent 持久粒子：停掉组件并关掉粒子物体。
        /// 纯表现层：不碰判定与 AI 状态机。
        /// </summary>
        private void SuppressRobeAmbientParticles()
        {
            Transform root = _parent != null ? _parent.transform : transform;
            EnemyRobePersistent[] all = root.GetComponentsInChildren<EnemyRobePersistent>(true);
            for (int i = 0; i < all.Length; i++)
            {
                EnemyRobePersistent p = all[i];
                p.enabled = false;
                if (p.particleConstant != null)
                {
                    // StopEmittingAndClear also removes smoke particles that were already emitted,
                    // not just future ones.
                    p.particleConstant.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    p.particleConstant.gameObject.SetActive(false);
                }
            }
            if (all.Length != 0)
                Plugin.Debug($"[Vindicator] 已关闭 {all.Length} 个 EnemyRobePersistent（原版行走黑烟）。");
        }

        /// <summary>
        /// 只静音：robe 动画组件上每个 Sound 的 Sounds 数组改成空数组。不禁用 AudioSource、不动 Sound 结构、
        /// 不动动画/粒子/判定。
        /// </summary>
        private void MuteRobeSounds()
        {
            EnemyRobeAnim anim = _robe != null ? _robe.robeAnim : null;
            if (anim == null) anim = GetComponentInChildren<EnemyRobeAnim>(true);
            if (anim == null) return;

            // Reflection reaches private fields as well. Only fields declared exactly as Sound are
            // touched; other field types and subclasses are skipped.
            FieldInfo[] fields = typeof(EnemyRobeAnim).GetFields(
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            int muted = 0;
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].FieldType != typeof(Sound)) continue;
                Sound s = fields[i].GetValue(anim) as Sound;
                // Null fields and already empty arrays are skipped, while a null Sounds array is
                // replaced with an empty one and counted.
                if (s == null || (s.Sounds != null && s.Sounds.Length == 0)) continue;
                s.Sounds = new AudioClip[0];
                muted++;
            }
            if (muted > 0)
                Plugin.Log?.LogInfo($"[Vindicator] 已静音 {muted} 条 Robe 音效（清空 Sound.Sounds，纯防御层）。");
        }

        private void BindEvents()
        {
            if (_boundHealth || _health == null) return;
            _boundHealth = true;
            int severed = 0;
            // Only persistent listeners aimed at EnemyRobe are switched off, and other listeners
            // on the same events keep working.
            severed += DisableRobeListeners(_health.onHurt);
            severed += DisableRobeListeners(_health.onDeath);
            severed += DisableRobeListeners(_health.onObjectHurt);
            if (severed > 0)
                Plugin.Log?.LogInfo($"[Vindicator] 已隔离 {severed} 条指向旧 EnemyRobe 的持久化监听" +
                    "（enabled=false 挡不住 UnityEvent 直调，必须在运行时置 Off）。");
            // A missing event is created first so AddListener has something to attach to. Runtime
            // listeners added here are not affected by the persistent-state changes above.
            _health.onHurt ??= new UnityEngine.Events.UnityEvent();
            _health.onHurt.AddListener(OnHurtEvent);
            _health.onDeathStart ??= new UnityEngine.Events.UnityEvent();
            _health.onDeathStart.AddListener(OnDeathStartEvent);
            _health.onDeath ??= new UnityEngine.Events.UnityEvent();
            _health.onDeath.AddListener(OnDeathEvent);
        }

        /// <summary>
        /// UnityEvent 的持久化监听不受组件 enabled=false 影响。
        /// 只停掉指向 EnemyRobe 的那些，不影响其它监听者。
        /// </summary>
        private static int DisableRobeListeners(UnityEngine.Events.UnityEvent evt)
        {
            if (evt == null) return 0;
            int cut = 0;
            int n = evt.GetPersistentEventCount();
            for (int i = 0; i < n; i++)
            {
                // The check matches any EnemyRobe target, not just the robe on this object.
                if (!(evt.GetPersistentTarget(i) is EnemyRobe)) continue;
                evt.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
                cut++;
            }
            return cut;
        }

        private static bool DebugOn => Plugin.DebugLogging != null && Plugin.DebugLogging.Value;

        /// <summary>单人或 Master Client 执行模拟。只拥有模拟，不拥有外观（机制.md「客户端模型」）。</summary>
        private static bool ComputeAuthority()
        {
            // Without a GameManager instance nothing counts as authority, so Update skips all
            // simulation.
            if (GameManager.instance == null) return false;
            return SemiFunc.IsMasterClientOrSingleplayer();
        }

        private void EnsureMaxHealth()
        {
            // The configured value is enforced every frame, so any other change to max health is
            // overwritten and logged on the next authority frame.
            int target = IllagerConfig.VindicatorHealth.Value;
            if (_health == null || _health.health == target) return;
            Plugin.Log?.LogInfo($"[Vindicator] EnemyHealth.health {_health.health} → {target}" +
                "（来源：配置项 VindicatorHealth）");
            _health.health = target;
        }

        private void ResetForSpawn()
        {
            _attackInProgress = false;
            // Marking the hit as resolved and the cycle end as 0 means nothing is pending, and the
            // first swing can start as soon as CanStartSwing passes.
            _hitResolved = true;
            _pendingDamage = 0;
            _pendingTier = 0;
            _cycleEndsAt = 0f;
            _comboTier = 0;
            _lastBlockedWhy = null;
            _lastBlockedLogAt = float.NegativeInfinity;
            _lastEngagedAt = float.NegativeInfinity;
            _stuckSmashArmed = false;
            _stuckSmashAt = 0f;
            _stuckVisualUntil = 0f;
            _deathHandled = false;
            _despawnCountdown = false;
            _despawnTimer = 0f;
            _despawnEntered = false;
            _idleVoiceTimer = UnityEngine.Random.Range(IdleVoiceIntervalMin, IdleVoiceIntervalMax);
            _appliedVisualState = VindicatorVisualState.Walk;
            _appliedMoving = false;
            // Clearing this makes the next authority frame rebroadcast visual state to clients.
            _visualSynced = false;
            _lastHealthMax = -1;
            _lastHealthCurrent = -1;
            Visuals?.ResetForSpawn();
            ApplyWalkSpeedToNav();
            if (_nav != null)
            {
                // Stopping the agent and dropping its path keeps a respawned enemy from continuing
                // an old route.
                _nav.Stop(0f);
                _nav.ResetPath();
            }
            // The authority sets max health before calling OnSpawn. A non-authority client in
            // multiplayer instead asks the master to rebroadcast health and visuals, but only once
            // the parent reports Spawned.
            if (ComputeAuthority())
            {
                EnsureMaxHealth();
                _health.OnSpawn();
            }
            else if (SemiFunc.IsMultiplayer() && _photonView != null && _parent != null && _parent.Spawned)
            {
                _photonView.RPC("RequestSyncRPC", RpcTarget.MasterClient);
            }
        }

        // ---------------- 退场流程 ----------------

        private void UpdateDespawn()
        {
            // Leaving the Despawn state abandons the countdown, but _despawnEntered stays set
            // until the next spawn.
            if (_enemy.CurrentState != EnemyState.Despawn)
            {
                _despawnCountdown = false;
                _despawnTimer = 0f;
                return;
            }
            if (_parent == null) return;

            EnterDespawn();

            // The first Despawn frame only arms the timer, and the countdown starts on the next
            // frame.
            if (!_despawnCountdown)
            {
                _despawnCountdown = true;
                _despawnTimer = DespawnGraceDelay;
                return;
            }
            _despawnTimer -= Time.deltaTime;
            if (_despawnTimer > 0f) return;

            _despawnCountdown = false;
            // Despawn is skipped if the parent is already despawned or health is zero, because the
            // death path handles that case.
            if (!_parent.Spawned) return;
            if (_health != null && _health.healthCurrent <= 0) return;
            _parent.Despawn();
        }

        private void EnterDespawn()
        {
            // The guard makes cancelling the swing and clearing the path happen once per spawn,
            // even though UpdateDespawn calls this every frame.
            if (_despawnEntered) return;
            _despawnEntered = true;
            CancelSwingInternal("退场");
            _nav?.ResetPath();
            Visuals?.CancelAttack();
        }

        // ---------------- 受击 / 死亡挂点 ----------------

        private void OnHurtEvent()
        {
            // 纯表现层：挨打闪红 + 受伤语音。
            Visuals?.FlashHurt();
            Visuals?.PlayVoice(VindicatorVoice.Hurt);
        }

        private void OnDeathStartEvent()
        {
            CancelSwingInternal("死亡前摇");
            Visuals?.CancelAttack();
        }

        private void OnDeathEvent()
        {
            Visuals?.PlayVoice(VindicatorVoice.Death);
            Visuals?.CancelAttack();
            CancelSwingInternal("死亡");
            // The voice and cancel run on every client, but only the authority despawns, and
            // _deathHandled limits that to once per spawn.
            if (!ComputeAuthority() || _deathHandled) return;
            _deathHandled = true;
            EnterDespawn();
            if (_enemy != null && _enemy.EnemyParent != null) _enemy.EnemyParent.Despawn();
        }

        // ---------------- 攻击调度 ----------------

        private void TickAttackCycle()
        {
            // For a swing started at t=10 with delay 0.25 and duration 0.5, the hit resolves on
            // the first frame at or after 10.25 and the swing ends at 10.5. The next swing waits
            // for both 10.5 and the cycle end that ResolveAttack set from 10.25.
            float now = Time.time;
            if (_attackInProgress)
            {
                // The hit and the end of the swing can both land on the same frame when a frame is
                // long.
                if (!_hitResolved && now >= _pendingHitAt)
                {
                    _hitResolved = true;
                    ResolveAttack(_attackSequence, _pendingDamage, _pendingTier);
                }
                if (now >= _attackEndsAt)
                {
                    _attackInProgress = false;
                    Plugin.Debug($"[Vindicator] 攻击#{_attackSequence} 动作结束 t={now:F2}");
                }
                return;
            }
            if (now < _cycleEndsAt) return;

            string why;
            if (CanStartSwing(out why))
            {
                _lastBlockedWhy = null;
                _lastBlockedLogAt = float.NegativeInfinity;
                // Damage comes from the current combo tier's entry in VindicatorTuning, and the
                // tier is passed along so ResolveAttack uses the same one even if it changes.
                StartSwing(VindicatorTuning.ComboDamageAt(_comboTier), _comboTier);
            }
            else if (DebugOn)
            {
                // 原因串里带动态数据，整串比较会让被挡住时每帧打一行。按原因种类归一化。
                string key = BlockedReasonKey(why);
                if (key != _lastBlockedWhy || now >= _lastBlockedLogAt + BlockedLogRepeatSeconds)
                {
                    _lastBlockedWhy = key;
                    _lastBlockedLogAt = now;
                    Plugin.Debug($"[Vindicator] 攻击就绪但条件不满足（{why}）");
                }
            }
        }

        private void TickCycleWhileStunned()
        {
            // Cancelling leaves the combo tier and _cycleEndsAt unchanged, so a new swing can
            // start as soon as the stun ends if the interval has already passed.
            if (_attackInProgress) CancelSwingInternal("被控中断");
        }

        private void StartSwing(int damage, int tier)
        {
            float now = Time.time;
            _attackSequence++;
            _attackInProgress = true;
            _hitResolved = false;
            _pendingDamage = damage;
            _pendingTier = tier;
            _swingStartedAt = now;
            _pendingHitAt = now + AttackHitDelay;
            _attackEndsAt = now + ResolvedAttackDuration();
            Visuals?.ApplyState(VindicatorVisualState.Attack);
            // Setting the applied state here stops UpdateVisualState from applying Attack a second
            // time in the same frame.
            _appliedVisualState = VindicatorVisualState.Attack;
            // Other clients get the sequence and tier so they can show the swing without running
            // any hit logic.
            if (SemiFunc.IsMultiplayer() && _photonView != null)
                _photonView.RPC("AttackStartRPC", RpcTarget.Others, _attackSequence, tier);
            Plugin.Debug($"[Vindicator] 攻击#{_attackSequence} 动作开始 t={now:F2}" +
                $"（第 {_comboTier + 1} 刀 {damage}），命中预定 t={_pendingHitAt:F2}（+{AttackHitDelay:F2}s）");
        }

        private void ResolveAttack(int sequence, int damage, int tier)
        {
            // A stale sequence from an earlier swing is ignored.
            if (sequence != _attackSequence) return;
            float now = Time.time;
            string why;
            // All range, facing and occlusion checks are repeated at hit time, because the target
            // may have moved or ducked during the delay.
            if (!CanHitNow(out why))
            {
                // 单怪挥空：最后一刀挥空时整个叠刀重置。
                bool heavyMiss = VindicatorTuning.IsHeavyCut(tier);
                // A miss on a light tier keeps the combo where it was, and only a heavy-cut miss
                // sends it back to the first tier.
                if (heavyMiss) _comboTier = 0;
                Plugin.Debug($"[Vindicator] 攻击#{sequence} 挥空 t={now:F2}（动作开始后 {now - _swingStartedAt:F2}s）：{why}"
                    + (heavyMiss ? "，最后一刀作废 → 叠刀归零" : ""));
            }
            else
            {
                PlayerAvatar player = TargetPlayerOfRobe;
                int enemyIndex = SemiFunc.EnemyGetIndex(_enemy);
                player.playerHealth.HurtOther(damage, player.transform.position, true, enemyIndex, false);
                bool heavy = VindicatorTuning.IsHeavyCut(tier);
                // The hit point is only computed for heavy cuts; lighter tiers send Vector3.zero,
                // and clients only use it for heavy particles.
                Vector3 hitAt = heavy ? HitPoint(player) : Vector3.zero;
                Visuals?.PlayVoice(VindicatorTuning.HitVoiceAt(tier));
                if (SemiFunc.IsMultiplayer() && _photonView != null)
                    _photonView.RPC("AttackHitRPC", RpcTarget.Others, tier, hitAt);
                // Only tier 1 pushes the player back, and the heavy tier knocks them down instead.
                if (tier == 1) PushPlayer(player);
                Plugin.Debug($"[Vindicator] 攻击#{sequence} 命中结算 t={now:F2}" +
                    $"（动作开始后 {now - _swingStartedAt:F2}s） damage={damage} （第 {_comboTier + 1} 刀） target={player.playerName} enemyIndex={enemyIndex}");
                if (heavy)
                {
                    ApplyKnockdown(player);
                    Visuals?.PlayHeavyHitParticles(hitAt);
                }
                // The tier wraps with modulo, so with three tiers a hit at tier 2 returns to 0.
                _comboTier = (_comboTier + 1) % VindicatorTuning.ComboLength;
            }
            // Both hits and misses start the next interval from the moment the hit was resolved,
            // not from when the swing began.
            BeginNewCycle(now);
        }

        /// <summary>
        /// 第三刀击倒：通过 PlayerTumble 的 TumbleRequest + TumbleForce + TumbleTorque，
        /// 把玩家放进原版的翻滚状态。
        /// </summary>
        private void ApplyKnockdown(PlayerAvatar target)
        {
            if (target == null) return;
            if (target.playerHealth == null || target.playerHealth.health <= 0) return;
            PlayerTumble tumble = target.tumble;
            if (tumble == null) return;
            // The push direction is flattened to horizontal and falls back to the enemy's forward
            // when the two positions overlap.
            Vector3 dir = target.transform.position - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = transform.forward;
            dir.Normalize();
            // The 6-unit force pushes away from the enemy, and the 25-unit torque around the
            // horizontal axis perpendicular to that direction rolls the player over.
            tumble.TumbleRequest(true, false);
            tumble.TumbleForce(dir * 6f);
            tumble.TumbleTorque(Vector3.Cross(Vector3.up, dir) * 25f);
            Plugin.Debug($"[Vindicator] 第三刀击倒 {target.playerName}（软控：1s 后玩家可自行按跳起身）");
        }

        private void PushPlayer(PlayerAvatar target)
        {
            if (target == null) return;
            // A player who is already tumbling is not pushed again.
            if (target.tumble != null && target.tumble.isTumbling) return; // 击倒态自带位移
            Vector3 dir = Flat(target.transform.position - transform.position);
            if (dir.sqrMagnitude < 0.0001f) dir = Flat(transform.forward);
            dir.Normalize();
            // The impulse of 10 is horizontal and points away from the enemy.
            target.ForceImpulse(dir * 10f);
            Plugin.Debug($"[Vindicator] 第二刀击退 {target.playerName}（{10f:F1} m/s）");
        }

        // ---------------- 砸击阻挡 ----------------

        /// <summary>
        /// robe 进入卡住攻击状态时，延迟一段时间后砸一次面前的物件并伤到附近玩家。砸一次、不循环。
        /// </summary>
        private void TickStuckSmash()
        {
            if (_stuckSmashArmed)
            {
                // An armed smash is dropped if the enemy is stunned or the despawn countdown is
                // running.
                if (IsStunned() || _despawnCountdown)
                {
                    Plugin.Debug("[Vindicator] 砸击被打断（被控 / 退场）");
                    _stuckSmashArmed = false;
                }
                else if (Time.time >= _stuckSmashAt)
                {
                    _stuckSmashArmed = false;
                    PerformStuckSmash();
                }
                return;
            }

            EnemyRobe robe = _robe;
            // Arming happens whenever the robe reports StuckAttack and nothing is armed. If the
            // robe is still stuck the frame after a smash fires, it arms again, so one smash
            // follows each arm interval while that state lasts.
            if (robe == null || robe.currentState != EnemyRobe.State.StuckAttack) return;
            _stuckSmashArmed = true;
            _stuckSmashAt = Time.time + VindicatorTuning.StuckSmashArmSeconds;
            Plugin.Debug("[Vindicator] 被挡住了 → 起手砸挡路物件" +
                $"（{VindicatorTuning.StuckSmashArmSeconds:F1}s 后结算）");
        }

        private void PerformStuckSmash()
        {
            // The smash shows the Attack visual for one attack duration but does not touch the
            // swing cycle or combo.
            _stuckVisualUntil = Time.time + ResolvedAttackDuration();
            int objects = SmashBlockingObjects();
            int players = HurtPlayersNearSmash();
            Plugin.Debug($"[Vindicator] 砸挡路物件 t={Time.time:F2}：物件 {objects} 个、玩家 {players} 个");
        }

        private int SmashBlockingObjects()
        {
            Vector3 originPosition = AttackOriginPosition();
            Vector3 facing = Flat(transform.forward);
            // The search covers a 3 m sphere around the attack origin, limited to the grab-object
            // layers.
            LayerMask mask = LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge");
            Collider[] colliders = Physics.OverlapSphere(originPosition, 3f, mask);
            int found = 0;
            for (int i = 0; i < colliders.Length; i++)
            {
                PhysGrabObject physGrabObject = colliders[i] != null
                    ? colliders[i].GetComponentInParent<PhysGrabObject>()
                    : null;
                if (physGrabObject == null || physGrabObject.rb == null) continue;
                // Enemy rigidbodies, tumbling players and kinematic bodies are never smashed.
                if (physGrabObject.GetComponent<EnemyRigidbody>() != null) continue;
                if (physGrabObject.GetComponentInParent<PlayerTumble>() != null) continue;
                if (physGrabObject.rb.isKinematic) continue;

                Vector3 offset = Flat(physGrabObject.centerPoint - originPosition);
                if (offset.sqrMagnitude < 0.0001f) continue;
                Vector3 outward = offset.normalized;
                // A dot product of 0.3 or more limits smashing to objects within about 72.5° of
                // the flattened forward direction.
                if (Vector3.Dot(facing, outward) < 0.3f) continue;   // 只砸面前的物件

                // Only the first object hit is logged.
                if (found == 0) Plugin.Debug($"[Vindicator] 砸 {physGrabObject.gameObject.name}（距离 {offset.magnitude:F2}m）");
                physGrabObject.rb.AddForce(outward * 10f, ForceMode.Impulse);
                physGrabObject.rb.AddTorque(
                    Vector3.Cross(outward, -physGrabObject.transform.up) * 10f,
                    ForceMode.Impulse);

                // Hinged objects have their hinge destroyed, while other objects are flagged with
                // heavyBreakImpulse.
                PhysGrabHinge hinge = physGrabObject.GetComponent<PhysGrabHinge>();
                if (hinge != null) hinge.DestroyHinge();
                else physGrabObject.heavyBreakImpulse = true;

                found++;
            }
            return found;
        }

        private int HurtPlayersNearSmash()
        {
            GameDirector gameDirector = GameDirector.instance;
            if (gameDirector == null || gameDirector.PlayerList == null) return 0;
            Vector3 originPosition = AttackOriginPosition();
            Vector3 facing = Flat(transform.forward);
            int enemyIndex = SemiFunc.EnemyGetIndex(_enemy);
            int hurt = 0;
            // This uses the same range, height, facing and occlusion tests as CanHitNow, but
            // checks every listed player and does not require the robe to be engaged.
            foreach (PlayerAvatar candidate in gameDirector.PlayerList)
            {
                if (candidate == null || candidate.deadSet || candidate.isDisabled) continue;
                if (candidate.playerHealth == null || candidate.playerHealth.health <= 0) continue;
                Vector3 hitAt = HitPoint(candidate);
                Vector3 toTarget = Flat(hitAt - originPosition);
                if (toTarget.magnitude > AttackRange) continue;
                if (Mathf.Abs(hitAt.y - originPosition.y) > AttackVerticalReach) continue;
                if (toTarget.sqrMagnitude > 0.0001f && Vector3.Angle(facing, toTarget) > AttackFacingAngle) continue;
                string occBlocker;
                if (!OcclusionClear(originPosition, hitAt, out occBlocker)) continue;
                if (!AttackSpaceClear(hitAt, out occBlocker)) continue;
                // Each player who passes takes the fixed smash damage from VindicatorTuning and is
                // pushed away.
                candidate.playerHealth.HurtOther(VindicatorTuning.StuckSmashPlayerDamage, candidate.transform.position, true, enemyIndex, false);
                PushPlayer(candidate);
                hurt++;
            }
            return hurt;
        }

        // ---------------- 攻击周期 ----------------

        private void BeginNewCycle(float now)
        {
            _cycleEndsAt = now + VindicatorTuning.AttackIntervalSeconds;
            Plugin.Debug($"[Vindicator] 下一刀就绪 t={_cycleEndsAt:F2}，" +
                $"当前叠刀 {_comboTier + 1}/{VindicatorTuning.ComboLength}");
        }

        private void CancelSwingInternal(string reason)
        {
            // Calling this with no swing in flight does nothing, and the combo tier is never
            // changed here.
            if (!_attackInProgress) return;
            _attackInProgress = false;
            _hitResolved = true;
            _pendingDamage = 0;
            Plugin.Debug($"[Vindicator] 攻击#{_attackSequence} 取消（{reason}），命中未结算");
        }

        /// <summary>
        /// DEBUG 诊断日志按原因种类归一化：去掉括号里每次都变的动态数据，
        /// 否则「攻击就绪但条件不满足」会被刷成每帧一行。
        /// </summary>
        private static string BlockedReasonKey(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return reason;
            // The key is the text before the first ASCII parenthesis, so an occlusion reason
            // naming any blocker keys as the same occlusion kind. A parenthesis at index 0 keeps
            // the whole string.
            int paren = reason.IndexOf('(');
            return paren > 0 ? reason.Substring(0, paren) : reason;
        }

        // ---------------- 可打判定 ----------------

        private bool CanStartSwing(out string reason)
        {
            // Spawn, death and stun are checked first, and only then the target checks shared with
            // hit resolution.
            if (_parent != null && !_parent.Spawned) { reason = "未 Spawn"; return false; }
            if (_health != null && (_health.healthCurrent <= 0 || _health.dead)) { reason = "已死亡"; return false; }
            if (IsStunned()) { reason = "被控"; return false; }
            return CanHitNow(out reason);
        }

        /// <summary>robe 处于追目标或攻击状态，或刚离开这些状态不超过宽限时间。</summary>
        private bool RobeEngaged
        {
            get
            {
                if (_robe == null) return false;
                EnemyRobe.State s = _robe.currentState;
                // Chasing or attacking counts at once, and any other state counts only within the
                // grace period after the last engaged frame.
                if (s == EnemyRobe.State.TargetPlayer || s == EnemyRobe.State.Attack) return true;
                return Time.time - _lastEngagedAt <= EngagedGraceSeconds;
            }
        }

        private void RefreshEngagedMemory()
        {
            if (_robe == null) return;
            EnemyRobe.State s = _robe.currentState;
            if (s == EnemyRobe.State.TargetPlayer || s == EnemyRobe.State.Attack) _lastEngagedAt = Time.time;
        }

        /// <summary>
        /// 目标有效、水平距离在射程内、高差在可及范围内、朝向 ≤70°，
        /// 且视线与目标头顶空间都没有被遮挡。
        /// </summary>
        private bool CanHitNow(out string reason)
        {
            // The checks run in a fixed order and report the first failure. A target 2.6 m away
            // horizontally fails on range before height is looked at.
            reason = null;
            PlayerAvatar target = TargetPlayerOfRobe;
            if (target == null) { reason = "无目标"; return false; }
            if (!RobeEngaged) { reason = "已脱战"; return false; }
            if (target.deadSet || target.isDisabled) { reason = "目标失效(dead/disabled)"; return false; }
            if (target.playerHealth == null) { reason = "目标没有 PlayerHealth"; return false; }
            Vector3 attackOrigin = AttackOriginPosition();
            Vector3 hitAt = HitPoint(target);
            Vector3 toTarget = Flat(hitAt - attackOrigin);
            float horizontalDist = toTarget.magnitude;
            float verticalDist = Mathf.Abs(hitAt.y - attackOrigin.y);
            if (horizontalDist > AttackRange)
            {
                reason = $"超出射程(水平{horizontalDist:F2}>{AttackRange:F2}，高差{verticalDist:F2})";
                return false;
            }
            if (verticalDist > AttackVerticalReach)
            {
                reason = $"高差过大({verticalDist:F2}>{AttackVerticalReach:F2}，水平{horizontalDist:F2})";
                return false;
            }
            // The facing test is skipped when the target is almost straight above or below, where
            // the flattened direction has no usable angle.
            if (toTarget.sqrMagnitude > 0.0001f
                && Vector3.Angle(Flat(transform.forward), toTarget) > AttackFacingAngle)
            { reason = "朝向不符"; return false; }

            string occlusionBlocker;
            // The line of sight runs from the attack origin to the target's head, and then the
            // space above the head is probed for a low ceiling.
            if (!OcclusionClear(attackOrigin, hitAt, out occlusionBlocker)) { reason = "被遮挡(" + occlusionBlocker + ")"; return false; }
            if (!AttackSpaceClear(hitAt, out occlusionBlocker)) { reason = "目标处于低矮空间(" + occlusionBlocker + ")"; return false; }
            return true;
        }

        private Vector3 AttackOriginPosition()
        {
            if (AttackOrigin != null) return AttackOrigin.position;
            if (!_warnedAttackOrigin)
            {
                _warnedAttackOrigin = true;
                Plugin.Log?.LogWarning("[Vindicator] Attack Origin 未拖引用，命中判定退回 CenterTransform。" +
                    "GUI 里请拖一个稳定、可解释的判定起点（G5 第 6 条）。");
            }
            if (_enemy != null && _enemy.CenterTransform != null) return _enemy.CenterTransform.position;
            // This last fallback point is 1.2 m above this transform.
            return transform.position + Vector3.up * 1.2f;
        }

        /// <summary>玩家受击点：玩家头部（PlayerVisionTarget.VisionTransform），缺失时退回玩家位置。</summary>
        private static Vector3 HitPoint(PlayerAvatar player)
        {
            if (player == null) return Vector3.zero;
            // The head position is used when available, otherwise the player's root position.
            if (player.PlayerVisionTarget != null && player.PlayerVisionTarget.VisionTransform != null)
                return player.PlayerVisionTarget.VisionTransform.position;
            return player.transform.position;
        }

        private bool OcclusionClear(Vector3 from, Vector3 to, out string blocker)
        {
            blocker = null;
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // Segments shorter than 0.05 m count as clear without a raycast.
            if (distance < 0.05f) return true;
            LayerMask mask = ResolveBlockMask();
            // Triggers are ignored. Because any hit that is not ignored blocks the attack, the
            // unsorted order of hits does not matter.
            int count = Physics.RaycastNonAlloc(from, delta / distance, _hitBuffer, distance, mask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                if (IsIgnoredCollider(_hitBuffer[i].collider)) continue;
                blocker = _hitBuffer[i].collider != null ? _hitBuffer[i].collider.name : "?";
                return false;
            }
            return true;
        }

        /// <summary>从受击点上方向下打射线，受击点上方有遮挡即为低矮空间。</summary>
        private bool AttackSpaceClear(Vector3 hitPoint, out string blocker)
        {
            blocker = null;
            // The probe starts 1.15 m above the hit point and casts down to it.
            Vector3 probeStart = hitPoint + Vector3.up * 1.15f;
            LayerMask mask = ResolveBlockMask();
            int count = Physics.RaycastNonAlloc(probeStart, Vector3.down, _hitBuffer, 1.15f, mask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider collider = _hitBuffer[i].collider;
                if (IsIgnoredCollider(collider)) continue;
                // Hits at or below 0.05 m above the hit point are skipped, so a shelf 0.6 m above
                // the head blocks but the player's own surroundings at head level do not.
                if (_hitBuffer[i].point.y <= hitPoint.y + 0.05f) continue;
                blocker = collider != null ? collider.name : "?";
                return false;
            }
            return true;
        }

        /// <summary>遮挡层掩码；0 表示未配置，以内置层兜底。</summary>
        private LayerMask ResolveBlockMask()
        {
            if (_blockMaskResolved) return _blockMask;
            _blockMaskResolved = true;
            // A configured non-zero mask is used as it is, and zero falls back to the built-in
            // layers with a single warning.
            if (AttackBlockMask.value != 0)
            {
                _blockMask = AttackBlockMask;
                return _blockMask;
            }
            _blockMask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart",
                "PhysGrabObjectHinge", "StaticGrabObject");
            Plugin.Log?.LogWarning("[Vindicator] Attack Block Mask 未配置（值为 0），已回退到内置遮挡层" +
                $"（mask={_blockMask.value}：Default + PhysGrabObject 系列）。" +
                "请在 GUI 里把床/家具/墙所在的层勾上，否则狭窄空间判定只能靠这条兜底。");
            return _blockMask;
        }

        /// <summary>
        /// 忽略不算遮挡的碰撞体：自身及父物体、Health Grab、翻滚中的玩家、死亡头颅、当前目标玩家。
        /// </summary>
        private bool IsIgnoredCollider(Collider collider)
        {
            if (collider == null) return true;
            Transform t = collider.transform;
            // The enemy's own hierarchy and the whole EnemyParent hierarchy never block its own
            // attack.
            if (t == transform || t.IsChildOf(transform)) return true;
            if (_parent != null && (t == _parent.transform || t.IsChildOf(_parent.transform))) return true;
            if (t.name == HealthGrabColliderName) return true;
            if (t.GetComponentInParent<PlayerTumble>() != null) return true;
            if (t.GetComponentInParent<PlayerDeathHead>() != null) return true;     // 死亡头颅
            PlayerAvatar target = TargetPlayerOfRobe;
            // Colliders belonging to the current target player do not block the line to that same
            // player.
            if (target != null && t.GetComponentInParent<PlayerAvatar>() == target) return true;
            return false;
        }

        private float ResolvedAttackDuration()
        {
            // Once cached, the duration is never recomputed, even if AttackDuration or the clip
            // length changes later.
            if (_resolvedAttackDuration > 0f) return _resolvedAttackDuration;
            float duration = AttackDuration;
            if (duration <= 0f && Visuals != null) duration = Visuals.AttackClipLength;
            if (duration < AttackHitDelay + 0.05f)
            {
                Plugin.Log?.LogWarning($"[Vindicator] Attack Duration（{duration:F2}）短于命中延迟 " +
                    $"{AttackHitDelay:F2}s，已钳到 {AttackHitDelay + 0.05f:F2}s。请在 GUI 里按导入 clip 校准。");
                duration = AttackHitDelay + 0.05f;
            }
            _resolvedAttackDuration = duration;
            return _resolvedAttackDuration;
        }

        private bool IsStunned()
        {
            if (_enemy == null) return false;
            // The enemy counts as stunned either through Enemy.IsStunned or through a stunned
            // state whose timer is still running.
            if (_enemy.IsStunned()) return true;
            return _enemy.HasStateStunned && _enemy.StateStunned != null && _enemy.StateStunned.stunTimer > 0f;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        // ---------------- 语音 ----------------

        private void UpdateIdleVoice(float dt)
        {
            // Zeroing the timer during a swing or stun makes an idle line play on the first
            // eligible frame afterwards, and the timer is then redrawn.
            if (_attackInProgress || IsStunned())
            {
                _idleVoiceTimer = 0f;
                return;
            }
            _idleVoiceTimer -= dt;
            if (_idleVoiceTimer > 0f) return;
            _idleVoiceTimer = UnityEngine.Random.Range(IdleVoiceIntervalMin, IdleVoiceIntervalMax);
            PlayIdleVoice();
        }

        private void PlayIdleVoice()
        {
            if (Visuals == null) return;
            Visuals.PlayVoice(VindicatorVoice.Idle);
            if (SemiFunc.IsMultiplayer() && _photonView != null)
                _photonView.RPC("IdleVoiceRPC", RpcTarget.Others);
        }

        // ---------------- 表现层 ----------------

        private VindicatorVisualState DesiredVisualState()
        {
            // Attack takes priority over Chase, and Chase over Walk. A stuck smash shows Attack
            // without any swing in flight.
            if (_attackInProgress || Time.time < _stuckVisualUntil) return VindicatorVisualState.Attack;
            if (RobeEngaged) return VindicatorVisualState.Chase;
            return VindicatorVisualState.Walk;
        }

        private bool DesiredMoving()
        {
            if (_nav == null || _nav.Agent == null || !_nav.Agent.enabled) return false;
            return _nav.Agent.velocity.magnitude > MovingSpeedThreshold;
        }

        private void UpdateVisualState()
        {
            VindicatorVisualState state = DesiredVisualState();
            // Movement is only tracked in the Walk state, and every other state reports and sends
            // moving as false.
            bool moving = state == VindicatorVisualState.Walk && DesiredMoving();
            if (state != _appliedVisualState)
            {
                _appliedVisualState = state;
                Visuals?.ApplyState(state);
            }
            if (state == VindicatorVisualState.Walk && moving != _appliedMoving)
            {
                _appliedMoving = moving;
                Visuals?.SetMoving(moving);
            }
            if (!SemiFunc.IsMultiplayer() || _photonView == null) return;
            // The RPC is sent only when state or movement changes, or after a sync request clears
            // _visualSynced.
            if (_visualSynced && state == _sentVisualState && moving == _sentMoving) return;
            _visualSynced = true;
            _sentVisualState = state;
            _sentMoving = moving;
            _photonView.RPC("VisualStateRPC", RpcTarget.Others, (int)state, moving);
        }

        // ---------------- RPC ----------------

        [PunRPC]
        private void VisualStateRPC(int state, bool moving, PhotonMessageInfo info = default)
        {
            // The handler returns early unless SemiFunc.MasterOnlyRPC accepts the sender info; the
            // same gate guards the other client handlers.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            _appliedVisualState = (VindicatorVisualState)state;
            _appliedMoving = moving;
            // Any state other than Attack clears the client's attack flag, which AttackStartRPC
            // had set.
            if (_appliedVisualState != VindicatorVisualState.Attack) _attackInProgress = false;
            Visuals?.ApplyState(_appliedVisualState);
            if (_appliedVisualState == VindicatorVisualState.Walk) Visuals?.SetMoving(moving);
        }

        [PunRPC]
        private void AttackStartRPC(int sequence, int tier, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // Clients only show the swing; no hit time or damage is scheduled, because hits are
            // resolved on the authority.
            _attackInProgress = true;
            _attackSequence = sequence;
            Visuals?.ApplyState(VindicatorVisualState.Attack);
            Plugin.Debug($"[Vindicator] 收到攻击#{sequence} 开始（第 {tier + 1} 刀），客户端只演出");
        }

        [PunRPC]
        private void AttackHitRPC(int tier, Vector3 hitPosition, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            Visuals?.PlayVoice(VindicatorTuning.HitVoiceAt(tier));
            if (VindicatorTuning.IsHeavyCut(tier)) Visuals?.PlayHeavyHitParticles(hitPosition);
        }

        [PunRPC]
        private void IdleVoiceRPC(PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            Visuals?.PlayVoice(VindicatorVoice.Idle);
        }

        [PunRPC]
        private void RequestSyncRPC(PhotonMessageInfo info = default)
        {
            // Only the master resets its broadcast markers, so its next Update resends health and
            // visual state to all others.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            _lastHealthMax = -1;
            _lastHealthCurrent = -1;
            _visualSynced = false;
            Plugin.Debug("[Vindicator] 收到快照请求，重置广播标记");
        }

        private void SyncHealthToClients()
        {
            if (_photonView == null || !SemiFunc.IsMultiplayer() || _health == null) return;
            // Health is broadcast only when the maximum or current value differs from the last one
            // sent.
            if (_lastHealthMax == _health.health && _lastHealthCurrent == _health.healthCurrent) return;
            _lastHealthMax = _health.health;
            _lastHealthCurrent = _health.healthCurrent;
            _photonView.RPC("SyncHealthRPC", RpcTarget.Others, _health.health, _health.healthCurrent);
        }

        [PunRPC]
        private void SyncHealthRPC(int maxHealth, int currentHealth, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            if (_health == null) return;
            // Clients overwrite both values directly with what the master sent.
            _health.health = maxHealth;
            _health.healthCurrent = currentHealth;
        }
    }
}
