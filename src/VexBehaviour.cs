/*
 * Runs the close-range behaviour, lifetime and presentation of a hovering enemy on top of an
 * existing EnemySlowMouth state machine, and leaves that machine's movement in place. Patches call
 * RunAttachToPlayer, RunAttackState and RunDeathLifecycle from the host's state updates. On the
 * master or in single player, Update applies timed self-damage, pins max health, confirms the
 * spawn moment, and broadcasts health and the Fly/Attack visual state by RPC; on every machine it
 * updates facing, model scale and local voices. EnsureInit runs once and silences the host's
 * original animation, sounds and particles, while ResetForSpawn re-arms all per-life fields on
 * each enable so pooled reuse starts fresh.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;

namespace Illagers
{
    /// <summary>
    /// 恼鬼 Vex 的意识 / 表现层。挂在与 EnemySlowMouth 同对象的
    /// `Enable/Controller` 上，只管「那只鬼那一刻该干什么」，不碰移动。
    ///
    ///   远征追逐 = 原版移动：EnemySlowMouth 的悬浮 + NavMeshAgent 寻路 + 索敌 + 卡顿换路。
    ///       一行都不重写（爬楼梯 / NavMesh / OffMeshLink 本该全部交给原版）。
    ///   近身了 = 贴着玩家横移（ApplyHoverNudge：原版悬浮就地左右晃的一半出力）
    ///       + 面朝玩家 + 挥击冷却回来就转进 Attack。
    ///   这一下 = Attack：Model_Attack 两段扫刀 + 节拍对齐扫掠结算 + 出剑咬手 +
    ///       搅剑音 + 剑花；动画与挥击节拍是同一组秒数，不存在「动画完了伤害还没落地」。
    ///   自损：出生起算，满 20s 后每 1s 一跳，最多 5 跳，
    ///       每跳扣 SelfDamagePerSecond × SelfDamageInterval = 3，本体绕过抗性；扣到 0 或第 25s 硬上限 → 死亡。
    ///
    /// --- 曾经错误的版本（满血溢出）---
    ///
    /// 旧版本用 EnemyParent.spawnTimer 在每一跳直接写 healthCurrent = target。
    /// 既然「玩家伤害不能把血扣到血量上限以下」已是硬规则（默认 TakeDamage=5），
    /// 那么满血 15 在第 20s 时被重写成 13 = Vex 永不死亡。
    ///
    /// 现在的实现完全不碰 spawnTimer、不依赖 EnemyHealth 子类。
    /// 默认寿命 <= 25s < spawnTimer 阈值 30s，直接读写 spawnTimer 只会留下
    /// 一次性、无法取消的 UpdateTimerRPC；而且那条原版通路
    /// 一样会按血量比例同步 visualScale，没有自损跳那么细的表现节奏。
    /// </summary>
    public sealed class VexBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Every use goes through ?., so a missing reference silences animation and voice instead
        /// of throwing; its ModelAnimator also supplies the swing length and the model root.
        /// </summary>
        [Header("引用（G6 第 4 条）")]
        [Tooltip("同一 Controller 上的表现层组件。")]
        public VexVisuals Visuals;

        /// <summary>
        /// Its world position is sampled each frame of a swing, and consecutive samples form the
        /// segment that players are tested against.
        /// </summary>
        [Tooltip("挥击扫掠的原点与方向参考（一般指剑 / 手臂节点）。未拖引用时退回本组件 Transform。")]
        public Transform AttackOrigin;

        // ------------------------------------------------------------ 引用
        private EnemySlowMouth _mouth;
        /// <summary>
        /// Taken from this object or, failing that, a parent. Init aborts without it, and it
        /// supplies the PhotonView, the centre transform and the enemy index used for hit
        /// attribution.
        /// </summary>
        private Enemy _enemy;
        /// <summary>
        /// Its Spawned flag gates birth confirmation, the idle voice and the client sync request;
        /// its transform is the root of the particle sweep.
        /// </summary>
        private EnemyParent _parent;
        /// <summary>
        /// May be null: lifetime, self-damage, max-health pinning, health sync and the hurt/death
        /// callbacks then all return early.
        /// </summary>
        private EnemyHealth _health;
        /// <summary>
        /// Read only by IsStunned, which pauses the idle voice.
        /// </summary>
        private EnemyStateStunned _stunState;     // 同对象的 Stunned 状态机；没有就是 null（原版就这样）
        /// <summary>
        /// Prefers the Enemy's view and falls back to one on this object; when it is null, no RPC
        /// is ever sent.
        /// </summary>
        private PhotonView _photonView;

        /// <summary>
        /// _initDone records that EnsureInit has run at all, and _initOk records whether it
        /// succeeded; later calls just return _initOk.
        /// </summary>
        private bool _initDone;
        private bool _initOk;
        /// <summary>
        /// Refreshed at the top of every Update, so a change of master role takes effect on the
        /// next frame.
        /// </summary>
        private bool _isAuthority;

        // ------------------------------------------------------------ 寿命 / 自损
        private const float SelfDamageResistClearSeconds = 0.1f;

        // 与 VexTuning.LifetimeSeconds / SelfDamageGraceSeconds 对齐；GameObject 池化复用时也一样，
        // 所以用「上次 OnEnable 的 Time.time」算寿命，而不是对象创建时的时间戳。
        private int _spawnGeneration;
        /// <summary>
        /// Lifetime origin: set in ResetForSpawn and moved forward once by ConfirmBorn; the age
        /// used for self-damage is measured from here.
        /// </summary>
        private float _bornAt;
        /// <summary>
        /// False while the parent has not spawned yet; ConfirmBorn then waits and re-stamps
        /// _bornAt.
        /// </summary>
        private bool _bornConfirmed;

        // 已结算的自损跳数（基于 age 计算，所以中断后会按 age 补齐到期的跳）
        private int _selfDamageTicks;
        /// <summary>
        /// Guards ForceLifetimeKill so the full-health damage is sent at most once per life.
        /// </summary>
        private bool _lifetimeKillDone;
        /// <summary>
        /// Non-null once a death or exit reason is recorded; FinishOnce keeps the first one, and
        /// ResetForSpawn clears it.
        /// </summary>
        private string _finishReason;

        // ------------------------------------------------------------ 挥击状态机
        private bool _swingStarted;
        /// <summary>
        /// Time.time at which the current swing window closes; RunAttackState resolves sweeps until
        /// then.
        /// </summary>
        private float _attackEndsAt;
        /// <summary>
        /// Measured from the swing start, and never earlier than that swing's end.
        /// </summary>
        private float _nextAttackAt;                              // 各 Vex 实例独立冷却
        /// <summary>
        /// Keys of players already hit this swing (PhotonView ViewID, else instance ID), so each
        /// player is damaged at most once per swing.
        /// </summary>
        private readonly HashSet<int> _swingHits = new HashSet<int>();
        /// <summary>
        /// End point of the previous sweep sample; the next frame's segment starts here.
        /// </summary>
        private Vector3 _swingPrevOrigin;
        /// <summary>
        /// Set by the first hit of a swing, so the hit sound plays once even when several players
        /// are struck.
        /// </summary>
        private bool _swingHitSoundPlayed;

        // ------------------------------------------------------------ 悬浮横移（原版的一半出力）
        private bool _hoverMovingLeft = true;
        /// <summary>
        /// Together with _hoverMovingLeft this picks the push side; the pair flips whenever the
        /// direction timer has run out.
        /// </summary>
        private bool _hoverMovingRight;
        /// <summary>
        /// Seconds left before the push direction flips; re-rolled between 0.2 and 3 s on each
        /// flip.
        /// </summary>
        private float _hoverDirectionTimer;

        // ------------------------------------------------------------ 表现层
        private VexVisualState _appliedVisual = (VexVisualState)(-1);
        /// <summary>
        /// int.MinValue stands for "nothing sent yet"; ResetForSpawn and RequestSyncRPC restore it
        /// so the next authority Update resends.
        /// </summary>
        private int _lastSyncedVisual = int.MinValue;
        /// <summary>
        /// Makes EnterExitCleanup run once per life; ResetForSpawn clears it.
        /// </summary>
        private bool _exitCleanupDone;

        // 待机嗡鸣计时；发现目标的上升沿由 TickTargetNotice 判定
        private float _idleVoiceTimer;
        /// <summary>
        /// The previous frame's has-target flag; TickTargetNotice plays the notice voice only on a
        /// false-to-true change.
        /// </summary>
        private bool _hadTarget;

        // ------------------------------------------------------------ 模型朝向 / 缩放接管
        private Transform _modelRoot;
        /// <summary>
        /// The model root's local rotation captured at rest; the facing yaw is applied on top of
        /// it.
        /// </summary>
        private Quaternion _modelRestRot;
        /// <summary>
        /// Once true, the rest rotation is kept across respawns, because ResetForSpawn does not
        /// clear it.
        /// </summary>
        private bool _modelRestValid;
        /// <summary>
        /// The last yaw that came from a usable direction; reused when no facing source yields one.
        /// </summary>
        private float _modelYaw;

        private int _facingTier = -1;              // 仅用于朝向日志去重

        // ------------------------------------------------------------ 血量/表现层联机
        private bool _healthEventsBound;
        /// <summary>
        /// Starts at -20 so the first hit warning passes WarnThrottled's 10 s check at once, since
        /// even at Time.time 0 the gap is 20 s.
        /// </summary>
        private float _lastHitWarnAt = -20f;
        /// <summary>
        /// A squared length matching 0.01 m; horizontal directions shorter than that count as no
        /// direction.
        /// </summary>
        private const float FacingDirMinSqr = 0.0001f;
        /// <summary>
        /// The last max and current health broadcast; -1 forces a resend after a spawn or a sync
        /// request.
        /// </summary>
        private int _lastHealthMax = -1;
        private int _lastHealthCurrent = -1;

        // ------------------------------------------------------------ 私有粒子兜底
        private bool _warnedNoParticleList;

        // ---------------------------------------------------------------- 查找 / 状态

        internal static VexBehaviour FindOn(EnemySlowMouth mouth)
            => mouth == null ? null : mouth.GetComponent<VexBehaviour>();

        /// <summary>
        /// Resolves through the anim's enemySlowMouth field and then looks on that component's
        /// object.
        /// </summary>
        internal static VexBehaviour FindOnAnim(EnemySlowMouthAnim anim)
            => anim == null ? null : FindOn(anim.enemySlowMouth);

        /// <summary>
        /// True only between BeginSwing and the swing end time. _swingStarted is set only on the
        /// master or in single player, so on other clients this stays false.
        /// </summary>
        internal bool AttackInFlight => _swingStarted && _attackEndsAt > Time.time;

        /// <summary>
        /// Incremented on each ResetForSpawn, so two lives of one pooled object carry different
        /// numbers in logs.
        /// </summary>
        internal int SpawnGeneration => _spawnGeneration;

        /// <summary>
        /// The same value that TickLifetime measures age from.
        /// </summary>
        internal float BornAt => _bornAt;

        // ---------------------------------------------------------------- 总控入口

        /// <summary>Attack 状态每帧由 EnemySlowMouth.StateAttack 调用（经 PatchVexAttackState）。</summary>
        internal void RunAttackState()
        {
            // Works in three phases across frames: the first call starts a swing, calls before
            // _attackEndsAt sweep for hits, and the first call after it hands control back to the
            // host state machine.
            try
            {
                if (_mouth == null) return;
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

                float now = Time.time;
                if (!_swingStarted)
                {
                    BeginSwing(now);
                    return;
                }

                if (now < _attackEndsAt)
                {
                    ResolveSwingSweep();
                    return;
                }

                // Cleared before UpdateState, so a later re-entry into Attack starts a fresh swing
                // instead of exiting again.
                _swingStarted = false;
                // Target presence decides the exit: a remaining player target resumes the chase,
                // and no target drops to Idle.
                bool targetAlive = SlowMouthPrivate.PlayerTarget(_mouth) != null;
                Plugin.Debug($"[Vex] 挥击结束（节拍 {_swingSeconds:F2}s，{_swingSecondsSource}），" +
                              $"退出到 {(targetAlive ? "GoToPlayer" : "Idle")}");
                _mouth.UpdateState(targetAlive
                    ? EnemySlowMouth.State.GoToPlayer
                    : EnemySlowMouth.State.Idle);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError($"[Vex] 攻击状态异常（本帧跳过，下帧继续；不会脱出原状态机）：{ex}");
            }
        }

        /// <summary>GoToPlayer 的近身分支每帧调用；贴着玩家横移，进入挥击冷却就转进 Attack。</summary>
        internal void RunAttachToPlayer()
        {
            // Only acts within horizontal melee reach; outside it, the host's own hover and
            // pathing act alone.
            try
            {
                if (_mouth == null) return;
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

                PlayerAvatar target = SlowMouthPrivate.PlayerTarget(_mouth);
                Transform followTarget = SlowMouthPrivate.CurrentTarget(_mouth);
                Transform center = _mouth.centerTransform;
                EnemyRigidbody enemyRb = _mouth.enemyRigidbody;
                if (target == null || followTarget == null || center == null || enemyRb == null || enemyRb.rb == null) return;

                // 只动 XZ。进入挥击范围（原版 1m）才横向发力，其余一切都是原版悬浮。
                if (HorizontalDistance(center.position, followTarget.position) >= VexTuning.MeleeReachMeters) return;

                // The sideways push runs on every frame in reach, including while waiting for the
                // cooldown.
                ApplyHoverNudge(enemyRb.rb, center);

                // Uses _nextAttackAt from BeginSwing; it is 0 after spawn, so the first swing can
                // start as soon as reach is met.
                if (Time.time >= _nextAttackAt) _mouth.UpdateState(EnemySlowMouth.State.Attack);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError($"[Vex] 近身横移 / 攻击起手异常（本帧跳过）：{ex}");
            }
        }

        /// <summary>死亡状态的每帧收尾（死亡 → EnemyParent.Despawn）。</summary>
        internal void RunDeathLifecycle()
        {
            // Despawn is requested on the parent first, then the host state moves to Despawn; both
            // happen only on the master or in single player.
            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                if (_enemy != null && _enemy.EnemyParent != null) _enemy.EnemyParent.Despawn();
                if (_mouth != null) _mouth.UpdateState(EnemySlowMouth.State.Despawn);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError($"[Vex] 死亡收尾异常（Despawn 未执行，可能留在场上）：{ex}");
            }
        }
        /// <summary>
        /// With a LifetimeSeconds of 25, a grace of 20 and a 1s interval, this gives floor(5) = 5 ticks. It is
        /// clamped to 0 if the grace runs past the lifetime.
        /// </summary>
        private static int MaxSelfDamageTicks => Mathf.Max(0, Mathf.FloorToInt((VexTuning.LifetimeSeconds - VexTuning.SelfDamageGraceSeconds) / VexTuning.SelfDamageInterval));

        // ---------------------------------------------------------------- Unity 生命周期

        private void Awake()
        {
            // Init is attempted here so missing components disable the behaviour before the first
            // OnEnable; EnsureInit's cached result makes the later calls cheap.
            EnsureInit();
        }

        private void OnEnable()
        {
            // Each enable counts as a new life, pooled or not, so per-life state is reset here.
            if (!EnsureInit()) return;
            ResetForSpawn();
        }

        private void OnDisable()
        {
            // 退场 / 收尾：Despawn 关掉 Controller。
            if (!_initOk) return;
            // Only ends any swing and logs the exit; none of the init work is undone.
            EnterExitCleanup();
        }

        private void OnDestroy()
        {
            // 解绑原版 UnityEvent，避免场景切换后悬空委托累积。
            if (_health != null && _healthEventsBound)
            {
                // Paired with BindHealthEvents; the flag prevents removing listeners that were
                // never added.
                _health.onHurt?.RemoveListener(OnHurtCallback);
                _health.onDeath?.RemoveListener(OnDeathCallback);
                _healthEventsBound = false;
            }
        }

        private void Update()
        {
            if (!EnsureInit()) return;
            float now = Time.time;
            try
            {
                // Must run before the ticks below, since UpdateVisualState and the authority-only
                // block read it.
                _isAuthority = SemiFunc.IsMasterClientOrSingleplayer();

                // —— 所有客户端都做：状态 → 动画/特效订阅
                if (_isAuthority) TickLifetime(now);   // 寿命/自损只有房主做
                // Order matters: the interrupt check clears a stale swing before UpdateVisualState
                // and the facing ticks read AttackInFlight in the same frame.
                TickSwingInterrupt();              // 攻击态被打断即作废本次动作
                UpdateVisualState();               // 房主算表现状态
                TickAttackFacing();                // 攻击起手定心：面朝本次的目标
                TickVisualRotation();              // 模型朝向接管（全部客户端，Visual）
                TickVisualScale();                 // 模型缩放：除出生 / 死亡外钉在 1（全部客户端，Visual）
                TickTargetNotice();                // 发现目标喊一声（全部客户端，本地播放）
                UpdateIdleVoice(Time.deltaTime);   // 待机嗡鸣（全部客户端，本地播放）

                // —— 仅房主做：血量交付 / 表现广播确认
                if (!_isAuthority) return;
                EnsureMaxHealth();                  // 血量上限以权威 VexTuning 为准
                // Health and the visual state are each sent only when they changed since the last
                // broadcast.
                SyncHealthToClients();
                SyncVisualToClients();
                // Runs after TickLifetime, so a re-stamped birth time is used from the next frame
                // on.
                ConfirmBorn(now);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError($"[Vex] Update 异常（本帧已跳过，下帧继续）：{ex}");
            }
        }

        /// <summary>
        /// 取得所有组件引用。缺同对象组件就停用，
        /// 并且只记一次，绝不逐帧刷日志。
        /// </summary>
        private bool EnsureInit()
        {
            // The result is cached after the first attempt, success or not, so Awake, OnEnable and
            // every Update share one lookup.
            if (_initDone) return _initOk;
            // 关键：先标记为已尝试。任何一步抛异常，组件都不会每帧重跑对象查找并刷日志。
            _initDone = true;
            try
            {
                _mouth = GetComponent<EnemySlowMouth>();
                // Enemy may sit on a parent object; EnemyParent is always searched upward.
                _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
                _parent = GetComponentInParent<EnemyParent>();
                _health = GetComponent<EnemyHealth>();
                _stunState = GetComponent<EnemyStateStunned>();

                // EnemyHealth and the stun state are optional; only these three references are
                // required.
                if (_mouth == null || _enemy == null || _parent == null)
                {
                    Plugin.Log?.LogError(
                        "[Vex] VexBehaviour 必须与 EnemySlowMouth / Enemy 同挂 `Enable/Controller`，" +
                        "并通过父物体找到 EnemyParent。组件已停用，不做半死不活的静默运行。");
                    _initOk = false;
                    enabled = false;
                    return false;
                }

                // Every RPC in this class goes through this view.
                _photonView = _enemy.PhotonView != null ? _enemy.PhotonView : GetComponent<PhotonView>();

                // 表现层没挂 → 动画 / 语音静默跳过，同样只记一次
                if (Visuals == null)
                    Plugin.Log?.LogWarning("[Vex] VexVisuals 未拖引用：Fly / Attack 动画与语音全部静默跳过（G6 第 9 条）。");
                if (AttackOrigin == null)
                    Plugin.Log?.LogWarning("[Vex] AttackOrigin 未拖引用：挥击扫掠退回本组件 Transform（G6 第 4 条）。");

                // Must run after Visuals is known, because the swing length is read from its
                // animator's clips.
                ResolveSwingSeconds();

                // 战利品：恼鬼无掉落
                if (_health != null && _health.spawnValuable)
                {
                    _health.spawnValuable = false;
                    Plugin.Log?.LogWarning("[Vex] EnemyHealth.spawnValuable 原本是开的 —— V1 要求恼鬼**完全无掉落**，已强制关闭。");
                }

                // 停掉原版程序化动画、音效与粒子，表现全部交给 VexVisuals。
                DisableLegacyAnim();
                MuteLegacySounds();
                SilenceLegacyParticles();

                // Bound during init only, so the listeners are added once per component, not once
                // per spawn.
                BindHealthEvents();

                _initOk = true;
                Plugin.Log?.LogInfo($"[Vex] 初始化完成：{VexTuning.Preview()}");
                Plugin.Log?.LogInfo(
                    "[Vex] 能力：移动=原版（EnemySlowMouth 悬浮 + NavMeshAgent 寻路），" +
                    $"表现={(Visuals != null ? "有" : "无")}，" +
                    $"挥击={_swingSeconds:F2}s（{_swingSecondsSource}）");
                return true;
            }
            catch (System.Exception ex)
            {
                _initOk = false;
                Plugin.Log?.LogError($"[Vex] 初始化异常，组件已停用：{ex}");
                enabled = false;
                return false;
            }
        }
        /// <summary>
        /// Also callable from outside. Every field that a life writes is reset here, because pooled
        /// objects keep their old values.
        /// </summary>
        internal void ResetForSpawn()
        {
            // 新场次：本次生命周期用到的字段全部回到初始值（池化复用时不能依赖字段默认值）。
            _swingStarted = false;
            _attackEndsAt = 0f;
            _nextAttackAt = 0f;
            _swingHits.Clear();
            _swingPrevOrigin = Vector3.zero;
            _hoverMovingLeft = true;
            _hoverMovingRight = false;
            _hoverDirectionTimer = 0f;

            // Provisional birth time; if the parent has not spawned yet, ConfirmBorn replaces it
            // once Spawned turns true.
            _bornAt = Time.time;
            // With no EnemyParent, the birth counts as confirmed at once.
            _bornConfirmed = _parent == null || _parent.Spawned;
            _selfDamageTicks = 0;
            _lifetimeKillDone = false;
            _finishReason = null;
            _exitCleanupDone = false;
            _spawnGeneration++;

            // Reset to a sentinel so the next UpdateVisualState re-applies the computed state to
            // Visuals.
            _appliedVisual = (VexVisualState)(-1);
            _lastSyncedVisual = int.MinValue;
            // The first idle hum comes after a random 4 to 9 s.
            _idleVoiceTimer = UnityEngine.Random.Range(IdleVoiceIntervalMin, IdleVoiceIntervalMax);
            _hadTarget = false;
            Visuals?.ResetForSpawn();
            // Captures the rest rotation only on the first life; later calls return early.
            CaptureModelRest();

            // 重置血量广播标记。
            _lastHealthMax = -1;
            _lastHealthCurrent = -1;

            // The master restores max health and calls OnSpawn; a client that enables after the
            // parent has spawned asks the master for a snapshot instead.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // 出生即满血；自损靠 TickLifetime 一跳一跳扣下去，寿命不经 spawnTimer。
                EnsureMaxHealth();
                _health?.OnSpawn();
            }
            else if (SemiFunc.IsMultiplayer() && _photonView != null && _parent != null && _parent.Spawned)
            {
                // 客户机路径：出生后向房主请求一次快照，否则到下一次
                // healthCurrent 变化前本地条会一直停在上一场的残留值。
                _photonView.RPC(nameof(RequestSyncRPC), RpcTarget.MasterClient);
            }
            // Diagnostic only; it runs once per component because _alignReported is never reset.
            ReportModelAlignmentOnce();
        }
        private bool _alignReported;

        private void ReportModelAlignmentOnce()
        {
            if (_alignReported) return;
            _alignReported = true;
            try
            {
                Transform modelTr = Visuals != null && Visuals.ModelAnimator != null
                    ? Visuals.ModelAnimator.transform : null;
                Transform centerTr = _enemy != null ? _enemy.CenterTransform : null;
                if (modelTr == null || centerTr == null)
                {
                    Plugin.Log?.LogInfo(
                        "[Vex] 模型对位检查跳过：" +
                        (modelTr == null ? "拿不到 ModelAnimator" : "拿不到 CenterTransform"));
                    return;
                }
                var parentRef = Visuals != null ? Visuals.transform : transform;
                // Both points are expressed in the same local space, so their difference is an
                // offset in the model's parent frame.
                Vector3 modelInParent = parentRef.InverseTransformPoint(modelTr.position);
                Vector3 centerInParent = parentRef.InverseTransformPoint(centerTr.position);
                Vector3 delta = centerInParent - modelInParent;
                Plugin.Log?.LogInfo(
                    "[Vex] 模型对位检查（模型实例父节点局部空间）：" +
                    $"模型锚点=({modelInParent.x:F3},{modelInParent.y:F3},{modelInParent.z:F3})，" +
                    $"判定中心=({centerInParent.x:F3},{centerInParent.y:F3},{centerInParent.z:F3})，" +
                    $"需要补偿 delta=({delta.x:F3},{delta.y:F3},{delta.z:F3})" +
                    " —— 把这三位直接加到模型实例的 LocalPosition 上即可对齐。");
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning($"[Vex] 模型对位检查异常：{ex.Message}");
            }
        }
        private void EnterExitCleanup()
        {
            if (_exitCleanupDone) return;
            _exitCleanupDone = true;

            _swingStarted = false;
            _attackEndsAt = 0f;

            // A reason is assigned only when none was recorded and the Vex still had health, that
            // is, it left without going through a death.
            if (_finishReason == null && (_health == null || _health.healthCurrent > 0))
                _finishReason = "退场/场景卸载（未见死亡流程）";

            Plugin.Debug($"[Vex] 退场收尾（{_finishReason ?? "已死亡"}）：存活 {Time.time - _bornAt:F2}s，" +
                         $"自损跳数 {_selfDamageTicks}/{MaxSelfDamageTicks}");
        }

        // ---------------------------------------------------------------- 寿命 / 自损

        private void TickLifetime(float now)
        {
            // All of the lifetime logic needs EnemyHealth; without it the Vex never self-damages
            // or times out.
            if (_health == null) return;

            // 被玩家或机关提前击杀 → 原版死亡流程已经接管；后续不补刷任何跳。
            if (_health.dead || _health.healthCurrent <= 0)
            {
                // The 0.05s margin only chooses the log reason. A death just before LifetimeSeconds
                // still counts as a lifetime death rather than an early kill.
                FinishOnce(now - _bornAt < VexTuning.LifetimeSeconds - 0.05f ? "提前击杀（血量 ≤ 0）" : "寿命截止（自损致死）");
                return;
            }

            float age = Mathf.Max(0f, now - _bornAt);

            // 基于寿命重算「已到期跳数」并补刷 —— 状态机被中断也不会丢跳。
            int due = Mathf.FloorToInt((age - VexTuning.SelfDamageGraceSeconds) / VexTuning.SelfDamageInterval);
            // Before the grace ends the result is negative and clamps to 0; the max clamp stops
            // ticks once the tick budget is used.
            if (due < 0) due = 0;
            int max = MaxSelfDamageTicks;
            if (due > max) due = max;

            while (_selfDamageTicks < due)
            {
                _selfDamageTicks++;
                ApplySelfDamageTick(_selfDamageTicks);

                // Stops the catch-up as soon as health reaches 0, so no further ticks hit the Vex
                // in the same frame.
                if (_health.healthCurrent <= 0)
                {
                    FinishOnce(age < VexTuning.LifetimeSeconds - 0.05f
                        ? "提前击杀（自损 + 外部伤害）" : "寿命截止（自损致死）");
                    return;
                }
            }

            // The hard cap: at or past LifetimeSeconds, the remaining health is removed whatever
            // number of ticks was applied.
            if (age >= VexTuning.LifetimeSeconds)
            {
                FinishOnce("寿命截止（25s 硬上限）");
                ForceLifetimeKill();
            }
        }

        /// <summary>
        /// Per-tick damage is rounded and at least 1. For example, 3 per second × 1 s gives 3,
        /// while 0.4 × 1 s rounds to 0 and becomes 1.
        /// </summary>
        private void ApplySelfDamageTick(int index)
        {
            // 每跳 = VexTuning.SelfDamagePerSecond × SelfDamageInterval（默认 3 × 1s = 3）。
            int damage = Mathf.Max(1, Mathf.RoundToInt(VexTuning.SelfDamagePerSecond * VexTuning.SelfDamageInterval));
            ApplyDamageIgnoringResistance(damage, $"自损第 {index}/{MaxSelfDamageTicks} 跳");
        }

        private void ForceLifetimeKill()
        {
            if (_lifetimeKillDone) return;
            if (_health == null || _health.dead || _health.healthCurrent <= 0) return;

            _lifetimeKillDone = true;
            // Passes the whole current health as damage, bypassing resistance like the regular
            // ticks.
            ApplyDamageIgnoringResistance(_health.healthCurrent, "寿命硬上限斩杀");
        }

        private void ApplyDamageIgnoringResistance(int damage, string label)
        {
            if (damage <= 0 || _health == null) return;

            int before = _health.healthCurrent;
            // 抗性在 Health.Update 里的平滑速度是 Mathf.Abs(currentResistance) * 10 ——
            // resistance=0 时恒为 0，动不了。所以这里用**安全下限**（0.1s）兜底：
            // 绝不能用 UpdateDamageResistance，也绝不能把抗性直接清零一帧。
            _health.OverrideDamageResistance(0f, SelfDamageResistClearSeconds);
            // Given a zero position, because self-damage has no source point.
            _health.Hurt(damage, Vector3.zero);
            Plugin.Debug($"[Vex] {label}：-{damage} → {_health.healthCurrent}/{_health.health}（原 {before}）");
        }

        /// <summary>
        /// The first reason wins; later calls in the same life are ignored until ResetForSpawn
        /// clears _finishReason.
        /// </summary>
        private void FinishOnce(string reason)
        {
            if (_finishReason != null) return;
            _finishReason = reason;
            Plugin.Debug($"[Vex] 收尾（{reason}）：born={_bornAt:F2}，存活 {Time.time - _bornAt:F2}s，" +
                         $"血量 {(_health != null ? _health.healthCurrent : -1)}，" +
                         $"代次 {_spawnGeneration}");
        }
        /// <summary>
        /// 出生时点确认。出生会顺序执行 Init → SetInTruckRPC
        /// → Spawn；OnEnable 早于 SetInTruckRPC。
        /// 所以 OnEnable 时若还没生成，等 EnemyParent.Spawned 变 true 才把出生时刻
        /// 确认为「现在」。EnemyParent 为 null 时直接确认。
        /// </summary>
        private void ConfirmBorn(float now)
        {
            // Called on every authority Update, but it acts only once per life.
            if (_bornConfirmed) return;
            if (_parent != null && !_parent.Spawned) return;     // 还在室内

            _bornAt = now;                                        // 出生时点以 EnemyParent.Spawned 为准
            _bornConfirmed = true;
            Plugin.Debug($"[Vex] 出生确认：寿命 {VexTuning.LifetimeSeconds:F0}s 从 {_bornAt:F2} 起算（代次 {_spawnGeneration}）");
        }
        /// <summary>
        /// 原版 XZ 左右晃的一半出力。
        /// </summary>
        private void ApplyHoverNudge(Rigidbody rb, Transform center)
        {
            // Force is added only on frames the rate gate passes, while the direction timer at the
            // end drains on every call.
            if (rb == null || center == null) return;

            // 节拍由 SemiFunc.PerSecond 门控。
            if (SemiFunc.PerSecond(30f, _mouth))
            {
                if (_hoverMovingLeft)
                {
                    // Pushes along the centre's left axis; when the timer has run out, it switches
                    // to the right side with a new random duration.
                    rb.AddForce(-center.right * 5f, ForceMode.Force);
                    if (_hoverDirectionTimer <= 0f)
                    {
                        _hoverMovingLeft = false;
                        _hoverMovingRight = true;
                        _hoverDirectionTimer = Random.Range(0.2f, 3f);
                    }
                }

                if (_hoverMovingRight)
                {
                    rb.AddForce(center.right * 5f, ForceMode.Force);
                    if (_hoverDirectionTimer <= 0f)
                    {
                        _hoverMovingRight = false;
                        _hoverMovingLeft = true;
                        _hoverDirectionTimer = Random.Range(0.2f, 3f);
                    }
                }
            }

            // Counts down on every call, including frames the gate skipped, so flip timing follows
            // real time.
            if (_hoverDirectionTimer > 0f) _hoverDirectionTimer -= Time.deltaTime;
        }
        /// <summary>
        /// Only has an effect where BeginSwing ran, since that is the only place _swingStarted
        /// turns true.
        /// </summary>
        private void TickSwingInterrupt()
        {
            if (!_swingStarted || _mouth == null) return;
            if (_mouth.currentState == EnemySlowMouth.State.Attack) return;

            _swingStarted = false;
            _attackEndsAt = 0f;
            Plugin.Debug("[Vex] 挥击被打断（已离开 State.Attack），作废本次动作。");
        }
        /// <summary>
        /// 攻击起手：节拍锚在动画上，扫掠锚在剑尖上。
        /// 本次结算窗口 = _attackEndsAt − now = 动画实际长度，两者同一组秒数。
        /// </summary>
        private void BeginSwing(float now)
        {
            _swingStarted = true;
            // The window length equals the Attack clip length (or the fallback), so the sweep
            // lasts exactly as long as the animation.
            _attackEndsAt = now + _swingSeconds;
            // The next swing waits for the configured cooldown, but never less than one swing. For
            // example, a 1.0 s cooldown with a 1.5 s swing gives now + 1.5 s.
            _nextAttackAt = now + Mathf.Max(IllagerConfig.VexAttackCooldown.Value, _swingSeconds);
            _swingHits.Clear();
            _swingHitSoundPlayed = false;
            // Seeding the previous origin here makes the first sweep segment start at the blade's
            // starting position.
            _swingPrevOrigin = SwingOrigin();

            // 挥击动画 = "Model_Attack"（由 VexVisuals 驱动）。节拍继续锚在 _swingSeconds 上。
            Visuals?.ApplyState(VexVisualState.Attack);
            // Recorded so that UpdateVisualState does not re-apply Attack in the same frame.
            _appliedVisual = VexVisualState.Attack;

            Plugin.Debug($"[Vex] 挥击开始 t={now:F2}（节拍 {_swingSeconds:F2}s，{_swingSecondsSource}），" +
                         $"下次最早 {_nextAttackAt:F2}");
        }
        private void ResolveSwingSweep()
        {
            Vector3 end = SwingOrigin();
            Vector3 start = _swingPrevOrigin;
            // Each frame tests the segment from last frame's origin to this frame's, so motion
            // between frames still catches players on the path.
            _swingPrevOrigin = end;

            List<PlayerAvatar> players = SemiFunc.PlayerGetList();
            if (players == null) return;

            // This enemy's index, passed to HurtOther as the damage source; -1 when Enemy is
            // missing.
            int sourceIndex = _enemy != null ? SemiFunc.EnemyGetIndex(_enemy) : -1;

            foreach (PlayerAvatar player in players)
            {
                if (!IsValidTarget(player)) continue;

                // Networked players are keyed by ViewID so the same player matches across frames;
                // the instance ID is the fallback.
                int key = player.photonView != null ? player.photonView.ViewID : player.GetInstanceID();
                if (_swingHits.Contains(key)) continue;

                Vector3 playerPos = player.transform.position;
                // Reach is measured horizontally from the swept segment, using the same
                // MeleeReachMeters as the approach check.
                if (DistancePointToSegment(playerPos, start, end) > VexTuning.MeleeReachMeters) continue;

                // Marked as hit before HurtOther, so a call that throws still blocks a second
                // attempt on that player this swing.
                _swingHits.Add(key);
                try
                {
                    int damage = IllagerConfig.VexDamage.Value;
                    player.playerHealth.HurtOther(damage, playerPos, true, sourceIndex, false);
                    PlayAttackHitSound();
                    Plugin.Debug($"[Vex] 挥击命中 {player.playerName}-{key}：{damage} 点（扫掠 {start:F2}→{end:F2}）");
                }
                catch (System.Exception ex)
                {
                    // 吞异常 ≠ 忽略，记一次（限流）再继续
                    WarnThrottled(ref _lastHitWarnAt, $"[Vex] 挥击结算异常（该玩家本次不扣血）：{ex.Message}");
                }
            }
        }
        private Vector3 SwingOrigin()
            => AttackOrigin != null ? AttackOrigin.position : transform.position;
        // ---------------------------------------------------------------- 纯计算（可被替身单测复用）
        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            // Distance on the XZ plane only. Example: (0,5,0) to (3,0,4) gives 5.
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
        /// <summary>
        /// 点到线段的水平距离。
        /// </summary>
        private static float DistancePointToSegment(Vector3 point, Vector3 a, Vector3 b)
        {
            // Heights are flattened so vertical gaps do not count. Example: a=(0,0,0), b=(2,0,0)
            // and point (1,5,0.5) give t=0.5, closest point (1,0,0), distance 0.5.
            point.y = 0f; a.y = 0f; b.y = 0f;
            Vector3 segment = b - a;
            float lenSq = segment.sqrMagnitude;
            // A near-zero segment, as when the origin did not move, falls back to plain point
            // distance.
            if (lenSq < 1e-6f) return Vector3.Distance(point, a);

            // t is clamped to 0..1, so points beyond either end are measured to that end.
            float t = Mathf.Clamp01(Vector3.Dot(point - a, segment) / lenSq);
            return Vector3.Distance(point, a + segment * t);
        }
        /// <summary>
        /// Disabled or dead players, and those without PlayerHealth, are skipped for both hits and
        /// facing.
        /// </summary>
        private static bool IsValidTarget(PlayerAvatar player)
        {
            if (player == null || player.isDisabled || player.deadSet) return false;
            return player.playerHealth != null;
        }
        /// <summary>
        /// Starts at the fallback, so the swing length is defined even if init fails before
        /// ResolveSwingSeconds.
        /// </summary>
        private float _swingSeconds = VexTuning.MeleeSwingFallbackSeconds;
        private string _swingSecondsSource = "常量兜底";

        private void ResolveSwingSeconds()
        {
            // The fallback is set first and is replaced only on a successful clip match.
            _swingSeconds = VexTuning.MeleeSwingFallbackSeconds;
            _swingSecondsSource = "常量兜底（未能从 Animator 读到 Attack clip）";

            try
            {
                Animator animator = Visuals != null ? Visuals.ModelAnimator : null;
                var controller = animator != null ? animator.runtimeAnimatorController : null;
                AnimationClip[] clips = controller != null ? controller.animationClips : null;
                if (clips == null) return;

                for (int i = 0; i < clips.Length; i++)
                {
                    AnimationClip clip = clips[i];
                    if (clip == null) continue;
                    // Takes the first clip in the controller's list whose name contains Attack in
                    // any case and which is longer than 0.05 s; list order decides between several
                    // matches.
                    if (clip.name.IndexOf("Attack", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (clip.length <= 0.05f) continue;

                    _swingSeconds = clip.length;
                    _swingSecondsSource = $"clip `{clip.name}` {clip.length:F2}s";
                    return;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning($"[Vex] 读取 Attack clip 长度失败，挥击节拍用兜底值：{ex.Message}");
            }
        }
        /// <summary>房主算状态；表现层由 VexVisuals 消费。</summary>
        private void UpdateVisualState()
        {
            // Clients skip this and take their state from VisualStateRPC instead.
            if (!_isAuthority) return;

            var next = AttackInFlight ? VexVisualState.Attack : VexVisualState.Fly;
            // Only changes are pushed to Visuals, so ApplyState is not called every frame.
            if (next == _appliedVisual) return;

            _appliedVisual = next;
            Visuals?.ApplyState(next);
        }
        private void SyncVisualToClients()
        {
            if (_photonView == null || !SemiFunc.IsMultiplayer()) return;

            int packed = (int)_appliedVisual;
            // Deduplicated against the last send; RequestSyncRPC clears the marker to force one
            // resend.
            if (_lastSyncedVisual == packed) return;

            _lastSyncedVisual = packed;
            _photonView.RPC(nameof(VisualStateRPC), RpcTarget.Others, packed);
        }
        // ---------------------------------------------------------------- 表现层联机

        [PunRPC]
        private void VisualStateRPC(int state, PhotonMessageInfo info = default)
        {
            // Messages that do not come from the master are dropped.
            if (!SemiFunc.MasterOnlyRPC(info)) return;   // 房主才算攻击窗口
            _appliedVisual = (VexVisualState)state;
            Visuals?.ApplyState(_appliedVisual);
        }

        /// <summary>攻击命中音：每次挥击只播一次，本地播放并通知其他客户端。</summary>
        private void PlayAttackHitSound()
        {
            if (_swingHitSoundPlayed) return;
            _swingHitSoundPlayed = true;
            Visuals?.PlayVoice(VexVoice.Attack);
            // Other clients get the sound through AttackHitRPC, because they never run the hit
            // test.
            if (_photonView != null && SemiFunc.IsMultiplayer())
                _photonView.RPC(nameof(AttackHitRPC), RpcTarget.Others);
        }

        [PunRPC]
        private void AttackHitRPC(PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return; // 只有判命中的房主能发；伪造 RPC 直接丢掉，不播
            Visuals?.PlayVoice(VexVoice.Attack);
        }
        /// <summary>
        /// Facing is applied to the model root on every client, using the best direction available
        /// each frame.
        /// </summary>
        private void TickVisualRotation()
        {
            if (_mouth == null) return;

            Transform root = ModelRoot;
            if (root == null) return;

            // The first call only captures the rest rotation; turning starts on the next frame.
            if (!_modelRestValid)
            {
                _modelRestRot = root.localRotation;
                _modelRestValid = true;
            }
            else
            {
                float yaw;
                if (TryGetFacingYaw(out yaw))
                    _modelYaw = yaw;
                else
                    yaw = _modelYaw;

                // The world rotation becomes the yaw about Y composed with the captured rest
                // rotation; the assignment is skipped when it is already equal.
                Quaternion target = Quaternion.Euler(0f, yaw, 0f) * _modelRestRot;
                if (root.rotation != target)
                    root.rotation = target;
            }
        }
        private void TickVisualScale()
        {
            if (_mouth == null) return;
            Transform visuals = _mouth.enemyVisuals;
            if (visuals == null) return;

            var state = _mouth.currentState;
            // In the Spawn and Death states the host's scale is left untouched.
            if (state == EnemySlowMouth.State.Spawn || state == EnemySlowMouth.State.Death) return;
            if (visuals.localScale != Vector3.one)
                visuals.localScale = Vector3.one;
        }

        /// <summary>
        /// Tries sources in order until one has horizontal length: the current attack target, the
        /// host's follow target, the nearest valid player, the NavMesh agent's velocity, then the
        /// host's moveDirection.
        /// </summary>
        private bool TryGetFacingYaw(out float yaw)
        {
            yaw = 0f;
            if (_mouth == null) return false;

            Transform center = _mouth.centerTransform;
            Vector3 origin = center != null ? center.position : transform.position;
            Vector3 dir = Vector3.zero;
            int tier = 0;   // 0=none 1=攻击中目标 2=索敌 currentTarget 3=最近玩家 4=AgentVelocity 5=moveDirection

            if (AttackInFlight)
            {
                PlayerAvatar target = SlowMouthPrivate.PlayerTarget(_mouth);
                if (target != null)
                {
                    dir = target.transform.position - origin;
                    tier = 1;
                }
            }

            if (!HasHorizontal(dir))
            {
                Transform follow = SlowMouthPrivate.CurrentTarget(_mouth);
                if (follow != null)
                {
                    dir = follow.position - origin;
                    tier = 2;
                }
            }

            if (!HasHorizontal(dir))
            {
                PlayerAvatar nearest = NearestPlayer(origin);
                if (nearest != null)
                {
                    dir = nearest.transform.position - origin;
                    tier = 3;
                }
            }

            if (!HasHorizontal(dir))
            {
                Enemy enemyForMove = SlowMouthPrivate.EnemyOf(_mouth);
                EnemyNavMeshAgent agent = enemyForMove != null ? enemyForMove.NavMeshAgent : null;
                if (agent != null)
                {
                    dir = agent.AgentVelocity;
                    tier = 4;
                }
            }

            if (!HasHorizontal(dir))
            {
                Enemy enemyForMove = SlowMouthPrivate.EnemyOf(_mouth);
                if (enemyForMove != null)
                {
                    dir = enemyForMove.moveDirection;
                    tier = 5;
                }
            }

            dir.y = 0f;
            // With no usable direction, the caller keeps the previous yaw and the tier log shows
            // 0.
            if (dir.sqrMagnitude < FacingDirMinSqr)
            {
                LogFacingTier(0);
                return false;
            }

            // Yaw follows Unity's +Z-as-0° convention: direction (1,0,0) gives 90°, and (0,0,-1)
            // gives 180°.
            yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            LogFacingTier(tier);
            return true;
        }
        /// <summary>
        /// Compares squared distances in full 3D; returns null when no valid player exists.
        /// </summary>
        private static PlayerAvatar NearestPlayer(Vector3 origin)
        {
            var players = SemiFunc.PlayerGetList();
            if (players == null) return null;
            PlayerAvatar best = null;
            float bestSq = float.MaxValue;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerAvatar p = players[i];
                if (!IsValidTarget(p)) continue;
                float d = (p.transform.position - origin).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = p; }
            }
            return best;
        }
        /// <summary>
        /// Logs only when the source tier changes, so steady facing does not flood the debug log.
        /// </summary>
        private void LogFacingTier(int tier)
        {
            if (tier == _facingTier) return;
            _facingTier = tier;
            string src = tier switch
            {
                0 => "（保持上一帧）",
                1 => "（攻击中：目标）",
                2 => "（索敌：currentTarget）",
                3 => "（最近的玩家）",
                4 => "（寻路：AgentVelocity）",
                _ => "（原版 moveDirection）",
            };
            Plugin.Debug($"[Vex] 朝向源 -> {tier}{src}");
        }

        private static bool HasHorizontal(Vector3 v)
            => v.x * v.x + v.z * v.z >= FacingDirMinSqr;

        // ------------------------------------------------------------ Vex 覆盖：攻击起手定心
        private void TickAttackFacing()
        {
            // Has an effect only where swings run; it turns the host's followTarget to face the
            // player horizontally.
            if (!AttackInFlight || _mouth == null) return;

            Transform follow = _mouth.followTarget;
            Transform center = _mouth.centerTransform;
            PlayerAvatar target = SlowMouthPrivate.PlayerTarget(_mouth);
            if (follow == null || center == null || target == null) return;

            Vector3 dir = target.transform.position - center.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < FacingDirMinSqr) return;

            // LookRotation with Y as up keeps the rotation level, because dir has no vertical
            // part.
            follow.rotation = Quaternion.LookRotation(dir, Vector3.up);
        }

        private void CaptureModelRest()
        {
            if (_modelRestValid) return;
            Transform root = ModelRoot;
            if (root == null) return;
            _modelRestRot = root.localRotation;
            _modelRestValid = true;
        }
        /// <summary>
        /// Walks up from the animator to the ancestor that is a direct child of enemyVisuals and
        /// caches it as the model root. If no ancestor sits under enemyVisuals, the animator's own
        /// transform is used and cached.
        /// </summary>
        private Transform ModelRoot
        {
            get
            {
                if (_modelRoot != null) return _modelRoot;
                if (Visuals == null || Visuals.ModelAnimator == null) return null;

                Transform enemyVisuals = _mouth != null ? _mouth.enemyVisuals : null;
                Transform t = Visuals.ModelAnimator.transform;
                while (t != null && t.parent != null)
                {
                    if (enemyVisuals != null && t.parent == enemyVisuals)
                    {
                        _modelRoot = t;
                        return _modelRoot;
                    }
                    t = t.parent;
                }
                _modelRoot = Visuals.ModelAnimator.transform;
                return _modelRoot;
            }
        }

        private void TickTargetNotice()
        {
            if (_mouth == null) return;
            PlayerAvatar target = SlowMouthPrivate.PlayerTarget(_mouth);
            // A disabled target counts as no target, so regaining the target afterwards plays the
            // notice again.
            bool hasTarget = target != null && !target.isDisabled;
            if (hasTarget && !_hadTarget)
                Visuals?.PlayVoice(VexVoice.Charge);
            _hadTarget = hasTarget;
        }

        private void UpdateIdleVoice(float dt)
        {
            // Being dead, unspawned or stunned holds the timer at 0, so the hum plays on the first
            // active frame afterwards.
            if (_health != null && (_health.dead || _health.healthCurrent <= 0))
            {
                _idleVoiceTimer = 0f;
                return;
            }
            if (_parent != null && !_parent.Spawned)
            {
                _idleVoiceTimer = 0f;
                return;
            }
            if (IsStunned())
            {
                _idleVoiceTimer = 0f;
                return;
            }

            _idleVoiceTimer -= dt;
            if (_idleVoiceTimer > 0f) return;

            _idleVoiceTimer = Random.Range(IdleVoiceIntervalMin, IdleVoiceIntervalMax);
            Visuals?.PlayVoice(VexVoice.Idle);
        }

        /// <summary>
        /// 血量上限只认权威常量 <see cref="VexTuning.MaxHealth"/>。
        /// 放在 Update 里逐帧收敛；与 <see cref="SyncHealthToClients"/> 同样只在
        /// 权威身份上跑，不会造成分歧。
        /// </summary>
        private void EnsureMaxHealth()
        {
            // Checked every authority frame; it logs and rewrites only when the max differs, and
            // it never touches current health.
            if (_health == null || _health.health == VexTuning.MaxHealth) return;

            Plugin.Log?.LogInfo(
                $"[Vex] EnemyHealth.health {_health.health} → {VexTuning.MaxHealth}" +
                "（来源 VexTuning.MaxHealth，恼鬼刻意不开放血量配置）");
            _health.health = VexTuning.MaxHealth;
        }

        private void SyncHealthToClients()
        {
            if (_photonView == null || !SemiFunc.IsMultiplayer()) return;            // 单机权威在本地，不发
            if (_health == null) return;
            // Sends only when max or current health changed since the last send.
            if (_lastHealthMax == _health.health && _lastHealthCurrent == _health.healthCurrent) return;

            _lastHealthMax = _health.health;
            _lastHealthCurrent = _health.healthCurrent;
            _photonView.RPC(nameof(SyncHealthRPC), RpcTarget.Others, _health.health, _health.healthCurrent);
        }
        [PunRPC]
        private void SyncHealthRPC(int maxHealth, int currentHealth, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;   // 伪造 RPC 不生效；与 SemiFunc.EnemyHurt 同一判据
            if (_health == null) return;
            // Both values are overwritten, so the client's bar mirrors the master's numbers
            // directly.
            _health.health = maxHealth;
            _health.healthCurrent = currentHealth;
        }

        /// <summary>
        /// 请求全量同步。客户机在出生时发起一次；房主清掉广播标记，
        /// 下一帧 Update 会重新发送血量与表现状态。
        /// </summary>
        [PunRPC]
        private void RequestSyncRPC(PhotonMessageInfo info = default)
        {
            // Runs on the receiving master. Resetting the last-sent markers makes its next Update
            // resend health and the visual state to all other clients.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            _lastHealthMax = -1;
            _lastHealthCurrent = -1;
            _lastSyncedVisual = int.MinValue;

            Plugin.Debug("[Vex] 收到血量/表现快照请求，重置广播标记");
        }
        private void BindHealthEvents()
        {
            if (_healthEventsBound || _health == null) return;
            // The flag is set before adding, so a second call cannot add duplicate listeners.
            _healthEventsBound = true;

            // 只绑 Vex：绑在实例本体上，跟着根物体一起销毁，
            // 不是静态表、不会跨场次累积；OnDestroy 里仍会显式解绑。
            if (_health.onHurt == null) _health.onHurt = new UnityEngine.Events.UnityEvent();
            // Null events are created first so that AddListener always has an event to attach to.
            _health.onHurt.AddListener(OnHurtCallback);
            if (_health.onDeath == null) _health.onDeath = new UnityEngine.Events.UnityEvent();
            _health.onDeath.AddListener(OnDeathCallback);
        }

        /// <summary>受击（这里只在**房主上**会被调用，原因见 EnemyHealth.Hurt）。</summary>
        private void OnHurtCallback()
        {
            // Flash and voice play only on the machine where the event fires.
            Visuals?.FlashHurt();
            Visuals?.PlayVoice(VexVoice.Hurt);
        }

        /// <summary>
        /// 死亡。Vex 的死亡音 / 溃散 VFX 由 VexVisuals 显式再现。
        /// </summary>
        private void OnDeathCallback()
        {
            // Voice and burst come from VexVisuals, because the host's own sounds and particles
            // were silenced during init.
            Visuals?.PlayVoice(VexVoice.Death);
            Visuals?.PlayDeathBurst();
        }
        private void DisableLegacyAnim()
        {
            EnemySlowMouthAnim anim = _mouth != null ? _mouth.enemySlowMouthAnim : null;
            if (anim == null) return;
            if (!anim.enabled) return;
            // Nothing in this class re-enables it, so it stays off across respawns.
            anim.enabled = false;
            Plugin.Debug("[Vex] 已停用旧 SlowMouth 程序化动画（EnemySlowMouthAnim）；新模型动画由 VexVisuals 驱动。");
        }
        /// <summary>
        /// Works in three passes. Every ParticleSystem under the parent except the DeathBurst
        /// subtree is stopped, cleared and deactivated; the host's private spawnParticles list is
        /// stopped and emptied by reflection; and the SemiPuke component is disabled.
        /// </summary>
        private void SilenceLegacyParticles()
        {
            if (_mouth == null) return;
            int n = 0;

            // 白名单：自己的 Vex 爆炸资源不能被自己清掉
            Transform keep = Visuals != null && Visuals.DeathBurst != null ? Visuals.DeathBurst.transform : null;

            // ① 出厂默认带的 Puke/Bubbles/Smoke（整棵层次清扫）
            Transform hierarchyRoot = _parent != null ? _parent.transform : transform;
            // includeInactive true also catches systems whose objects are currently switched off.
            ParticleSystem[] all = hierarchyRoot.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null) continue;
                // Skips the death burst and anything nested under it; every other system in the
                // hierarchy is turned off, whichever component owns it.
                if (keep != null && (all[i].transform == keep || all[i].transform.IsChildOf(keep))) continue;
                all[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                all[i].gameObject.SetActive(false);
                n++;
            }

            // ② 自声明的 spawnParticles（兜底，防万一不在 GetComponentsInChildren 覆盖范围内）
            List<ParticleSystem> spawnParticles = null;
            try
            {
                // Read by reflection because the field is non-public; a missing field yields null,
                // and the pass is skipped.
                var f = typeof(EnemySlowMouth).GetField("spawnParticles",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                spawnParticles = f != null ? f.GetValue(_mouth) as List<ParticleSystem> : null;
            }
            catch (System.Exception ex)
            {
                WarnOnce(ref _warnedNoParticleList,
                    $"[Vex] 拿不到 EnemySlowMouth.spawnParticles（清空失败，可能仍会偶发喷原版粒子）：{ex.Message}");
            }
            if (spawnParticles != null)
            {
                for (int i = 0; i < spawnParticles.Count; i++)
                {
                    if (spawnParticles[i] != null) spawnParticles[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                // Emptying the host's own list leaves it nothing to play later.
                spawnParticles.Clear();
            }

            // ③ 原版 SemiPuke（MonoBehaviour，自成一体吐痰；与粒子数组无关）
            try
            {
                SemiPuke sp = _mouth.semiPuke;
                if (sp != null && sp.enabled)
                {
                    sp.enabled = false;
                    n++;
                }
            }
            catch (System.Exception ex)
            {
                WarnOnce(ref _warnedNoParticleList, $"[Vex] 停用 SemiPuke 失败（吐痰粒子可能仍会偶发）：{ex.Message}");
            }

            if (n > 0 || spawnParticles != null)
                Plugin.Debug($"[Vex] 已停掉 {n} 个原版 SlowMouth 粒子并清空 spawnParticles" +
                             "（全层次清扫：出/退场、Puke、Bubbles、Smoke 都不会再冒）。");
        }

        /// <summary>
        /// One flag is shared by both warning sites in SilenceLegacyParticles, so only the first
        /// failure is logged.
        /// </summary>
        private void WarnOnce(ref bool flag, string message)
        {
            if (flag) return;
            flag = true;
            Plugin.Log?.LogWarning(message);
        }
        /// <summary>
        /// 清零原版 SlowMouth / EnemySlowMouthAnim 里的 Sound.Sounds。
        /// 清空就是静音；语音再现完全留在 VexVisuals 内部。
        /// </summary>
        private void MuteLegacySounds()
        {
            // The count serves only the debug line at the end.
            int n = 0;

            // ① 宿主本体上的 Sound 字段
            if (_mouth != null)
                n += MuteSoundFields(_mouth, typeof(EnemySlowMouth));

            // ② EnemySlowMouthAnim 里的 Sound 字段
            EnemySlowMouthAnim anim = _mouth != null ? _mouth.enemySlowMouthAnim : null;
            if (anim != null)
                n += MuteSoundFields(anim, typeof(EnemySlowMouthAnim));

            if (n > 0) Plugin.Debug($"[Vex] 已静音 {n} 条原版 SlowMouth 音（清空 Sound.Sounds；语音改由 VexVisuals 播）。");
        }

        /// <summary>
        /// Scans the type's public and non-public instance fields of type Sound and swaps each
        /// Sounds array, null ones included, for an empty array; arrays that are already empty are
        /// neither replaced nor counted.
        /// </summary>
        private static int MuteSoundFields(object target, System.Type type)
        {
            if (target == null || type == null) return 0;
            FieldInfo[] fields = type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            int n = 0;
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].FieldType != typeof(Sound)) continue;
                Sound snd = fields[i].GetValue(target) as Sound;
                if (snd == null) continue;
                if (snd.Sounds != null && snd.Sounds.Length == 0) continue;

                // 数组长度 0 即可
                snd.Sounds = new AudioClip[0];
                n++;
            }
            return n;
        }

        /// <summary>
        /// Stunned when either the Enemy reports it or the stun state's timer is still running.
        /// </summary>
        private bool IsStunned()
        {
            if (_enemy == null) return false;
            if (_enemy.IsStunned()) return true;
            return _stunState != null && _stunState.stunTimer > 0f;
        }

        /// <summary>
        /// Drops messages that arrive within WarnInterval of the last logged one; each caller
        /// passes its own timestamp field.
        /// </summary>
        private void WarnThrottled(ref float lastAt, string message)
        {
            if (Time.time - lastAt < WarnInterval) return;
            lastAt = Time.time;
            Plugin.Log?.LogWarning(message);
        }

        private const float WarnInterval = 10f;
        /// <summary>
        /// Bounds of the idle hum delay in seconds; each wait is re-rolled between them.
        /// </summary>
        private const float IdleVoiceIntervalMin = 4f;
        private const float IdleVoiceIntervalMax = 9f;
    }
}
