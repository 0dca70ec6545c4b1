/*
 * Drives an enemy built on the bomb-thrower base as a caster with two spells. On the master client
 * or in singleplayer, Update runs a phase machine (None → Gap → Casting → release) that picks
 * between a summon and a ground-fang spell. Other peers only mirror the phase, spell and remaining
 * time received over RPC, and use them to choose animation, particles and voice. A release goes
 * through EvokerSummons.SummonBatch or through a batch of fang shots, sampled against the level
 * geometry and sent with EvokerNetwork.RaiseFangBatch; cooldowns and the first-summon flag change
 * only when a release succeeds. EnsureInit must succeed before anything else runs, and each
 * OnEnable calls ResetForSpawn, which clears the per-spawn state and bumps a generation number
 * that is attached to every summon and fang batch.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

namespace Illagers
{
    /// <summary>
    /// 唤魔者（Evoker）控制流程：
    ///
    ///   无目标 ──接敌──▶ 首次施法必须是召唤 ──▶ 空档 ──▶ 施法表现（1s）
    ///        ──▶ 释放 ──▶ 冷却 ──▶ 优先级决议（两者都就绪时取较早就绪者）
    ///        ──▶ 再入空档 ──▶ …… ──▶ 目标丢失 / 门控失效 ──▶ 取消未释放的施法
    ///        ──▶ 本组件自己按 1.17s 补退场
    ///
    /// 与 <see cref="PillagerBehaviour"/>一样采用"本组件自己收尾"的架构：
    /// 施法状态、视觉映射与退场都在这里收口。
    ///
    /// 保留的原版系统：EnemyBombThrower（是否进入投弹态）、
    /// 索敌目标、死亡与血量事件。
    /// </summary>
    public sealed class EvokerBehaviour : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // 引用
        // ------------------------------------------------------------------

        [Header("引用（G1 第 7 条 / G5 第 7 条）")]
        [Tooltip("同一 Controller 上的表现层组件；由 EvokerVisuals 拖入这里。")]
        public EvokerVisuals Visuals;

        /// <summary>
        /// Handed to EvokerSummons.SetVexAssets together with VexPrefab; summoning is enabled only
        /// when both references are assigned.
        /// </summary>
        [Tooltip("恼鬼专用的 Enemy Setup（G8 第 4 条）。**不要**为它创建会进自然刷怪池的 EnemyContent。")]
        public EnemySetup VexSetup;

        [Tooltip("恼鬼 Prefab。用于独立注册网络 Prefab（不走 EnemyContent 的自然敌人注册路径）。")]
        public GameObject VexPrefab;

        /// <summary>
        /// Its presence alone decides _fangAvailable in EnsureInit; when it is null, SelectSpell
        /// never picks fang and ReleaseFang refuses.
        /// </summary>
        [Tooltip("地刺 Prefab（G5 第 1 条）。仅作为本地展示物的模板，不注册网络 Prefab。")]
        public GameObject FangPrefab;

        /// <summary>
        /// When null, OnDeathCallback still marks the drop as done for this spawn but skips
        /// TryDropTotem.
        /// </summary>
        [Tooltip("不死图腾 Prefab（G7）。掉落时走网络 Prefab 生成。")]
        public GameObject TotemPrefab;

        [Tooltip("施法表现的原点（G5 第 6 条）：直线阵型的起点方向、召唤点的参考。" +
                 "必须挂在稳定节点下，**不要**放进会被双模型显隐关闭的子树。")]
        public Transform SpellOrigin;

        /// <summary>
        /// Passed whole to EvokerSummons.SummonBatch; a null or empty array makes ReleaseSummon
        /// fail without spending the cooldown.
        /// </summary>
        [Tooltip("E3 的 3 个出生点（G5 第 6 条）。数量与顺序对应 EvokerTuning.SummonCount。")]
        public Transform[] SummonPoints;

        // ------------------------------------------------------------------
        // 动画状态判定
        // ------------------------------------------------------------------
        private const float MovingSpeedThreshold = 0.1f;

        // ------------------------------------------------------------------
        // 待机语音（IdleLoop，4-7s）
        // ------------------------------------------------------------------
        private const float IdleVoiceIntervalMin = 4f;
        /// <summary>
        /// UnityEngine.Random.Range with floats includes both ends, so each idle wait falls
        /// anywhere from 4 to 7 seconds.
        /// </summary>
        private const float IdleVoiceIntervalMax = 7f;

        // ------------------------------------------------------------------
        // 退场延时（1.17s）
        // ------------------------------------------------------------------
        private const float DespawnDelay = 1.17f;

        // ------------------------------------------------------------------
        // 自定义地面采样口径
        // ------------------------------------------------------------------

        /// <summary>采样从"基准 Y + 1.5m"处向下投射。</summary>
        private const float GroundSearchUp = 1.5f;

        /// <summary>在基准 Y 以下再向下投射 3.0m。</summary>
        private const float GroundSearchDown = 3f;

        /// <summary>候选面 normal.y 下限。</summary>
        private const float MinSupportNormalY = 0.5f;

        /// <summary>占用检测半径。</summary>
        private const float OccupancyRadius = 0.15f;
        /// <summary>地面高度以上 0.5m 处做球形占用检测。</summary>
        private const float OccupancyProbeHeight = 0.5f;

        /// <summary>地面采样射线命中缓冲大小。</summary>
        private const int GroundBufferSize = 24;

        /// <summary>本批地刺各原因的跳过计数（用于诊断日志）。</summary>
        private int _skipNoGround;
        /// <summary>
        /// These counters are reset at the start of each ReleaseFang and filled by TryAddFang, so
        /// they describe only the latest batch.
        /// </summary>
        private int _skipBlocked;
        private int _skipHeight;

        // ------------------------------------------------------------------
        // 阵型参数
        // ------------------------------------------------------------------

        /// <summary>直线阵型第一根地刺离施法者的间隔。</summary>
        private const float LineStartOffset = 1f;

        /// <summary>诊断刷屏上限（自己节流）。</summary>
        private const float WarnInterval = 10f;

        // ------------------------------------------------------------------
        // 引用
        // ------------------------------------------------------------------
        private EnemyBombThrower _bomb;
        /// <summary>
        /// Cached once by EnsureInit. _bomb, _enemy and _parent are required; the rest may stay
        /// null, and each use checks for that.
        /// </summary>
        private Enemy _enemy;
        private EnemyParent _parent;
        private EnemyHealth _health;
        private EnemyStateStunned _stunState;
        private EnemyNavMeshAgent _navMesh;
        private PhotonView _photonView;

        // ------------------------------------------------------------------
        // 施法状态机（仅权威端推进；客户端用网络标记做本地表现）
        // ------------------------------------------------------------------
        private EvokerCastPhase _phase = EvokerCastPhase.None;
        /// <summary>
        /// _phase and _currentSpell change only on the authority; other peers read _netPhase and
        /// _netSpell through DisplayPhase and DisplaySpell.
        /// </summary>
        private EvokerSpell _currentSpell = EvokerSpell.None;

        // ------------------------------------------------------------------
        // 初始化与代际
        // ------------------------------------------------------------------
        private bool _initDone;
        /// <summary>
        /// _initDone latches after the first EnsureInit call, so later calls return the cached
        /// _initOk without retrying.
        /// </summary>
        private bool _initOk;
        /// <summary>
        /// Refreshed at the top of every Update. Until the first Update it is false, so
        /// DisplayPhase and the CastPhaseRPC guard treat this peer as a client.
        /// </summary>
        private bool _isAuthority;

        /// <summary>
        /// 每次 OnEnable 递增的单调代际。
        /// 召唤批次与地刺批次都带上当前代际。
        /// </summary>
        private int _spawnGeneration;

        // ------------------------------------------------------------------
        // 计时（全部以 Time.time 为基准）
        // ------------------------------------------------------------------
        /// <summary>当前施法动作的释放时刻。</summary>
        private float _actionEndsAt;

        /// <summary>空档结束时刻（进入 Casting 的时刻）。</summary>
        private float _gapEndsAt;

        // ------------------------------------------------------------------
        // 首发与冷却
        // ------------------------------------------------------------------
        /// <summary>已成功释放的次数。</summary>
        private int _castSequence;

        /// <summary>召唤就绪时刻。</summary>
        private float _summonReadyAt;

        /// <summary>地刺就绪时刻。</summary>
        private float _fangReadyAt;

        /// <summary>首次召唤是否已成功发动。</summary>
        private bool _firstSummonDone;

        /// <summary>退场清理只跑一次（ResetForSpawn 时复位）。</summary>
        private bool _exitCleanupDone;

        /// <summary>召唤能力是否可用（VexSetup + VexPrefab 均非空）。</summary>
        private bool _summonAvailable;

        /// <summary>地刺能力是否可用（FangPrefab 非空）。缺失时只关闭对应技能。</summary>
        private bool _fangAvailable;

        /// <summary>
        /// Seconds until the next idle voice; UpdateIdleVoice refills it from the 4–7 s range.
        /// </summary>
        private float _idleVoiceTimer;
        /// <summary>客户端本地计算的施法动作绝对结束时刻（由 CastPhaseRPC 写入）。</summary>
        private float _netActionEndsAt;

        // ------------------------------------------------------------------
        // 退场收尾：1.17s 后补一次 EnemyParent.Despawn
        // ------------------------------------------------------------------
        private bool _despawning;
        /// <summary>
        /// Seconds left before UpdateDespawn calls EnemyParent.Despawn; it only means something
        /// while _despawning is true.
        /// </summary>
        private float _despawnTimer;

        // ------------------------------------------------------------------
        // 死亡掉落：同一具身体只允许掷签一次。
        // ------------------------------------------------------------------
        private bool _deathDropDone;

        // ------------------------------------------------------------------
        // 血量同步
        // ------------------------------------------------------------------
        private int _lastHealthMax = -1;
        /// <summary>
        /// The last max and current health sent to clients. They start at -1 so the first sync
        /// after a reset or a snapshot request sends.
        /// </summary>
        private int _lastHealthCurrent = -1;
        private bool _healthEventsBound;

        // ------------------------------------------------------------------
        // 日志限频、视觉与网络标记、采样缓冲
        // ------------------------------------------------------------------
        private float _lastSummonWarnAt = -20f;
        /// <summary>
        /// Per-channel timestamps for WarnThrottled. Starting at -20 lets the first warning on each
        /// channel print even at Time.time 0, because 0 − (−20) = 20 is not below the 10 s
        /// WarnInterval.
        /// </summary>
        private float _lastFangWarnAt = -20f;
        private float _lastGroundWarnAt = -20f;

        /// <summary>
        /// Cast from -1 so it differs from Stand, Walk and Cast, and the first UpdateVisualState
        /// after a reset always applies a state.
        /// </summary>
        private EvokerVisualState _appliedVisual = (EvokerVisualState)(-1);
        private EvokerCastPhase _netPhase = EvokerCastPhase.None;
        private EvokerSpell _netSpell = EvokerSpell.None;
        /// <summary>
        /// The same -1 sentinel. SyncCastPhaseToClients sends whenever _phase differs from it, so
        /// writing -1 forces a resend.
        /// </summary>
        private EvokerCastPhase _lastSyncedCastPhase = (EvokerCastPhase)(-1);

        /// <summary>
        /// Preallocated so the non-alloc physics queries in ground sampling allocate nothing per
        /// fang. GatherSupportCandidates also compacts its valid hits into the front of
        /// _groundBuffer, where its callers read them.
        /// </summary>
        private readonly RaycastHit[] _groundBuffer = new RaycastHit[GroundBufferSize];
        private readonly Collider[] _overlapBuffer = new Collider[12];

        /// <summary>
        /// int.MinValue marks "not looked up yet"; -1 cannot serve as the marker because
        /// LayerMask.NameToLayer returns -1 for an unknown layer. Both caches are static, so every
        /// instance shares them.
        /// </summary>
        private static int _playerLayer = int.MinValue;
        private static int _levelMask = int.MinValue;

        /// <summary>地面采样失败原因。</summary>
        private enum GroundMiss
        {
            /// <summary>
            /// NoGround also covers a sample whose hit buffer overflowed, since
            /// GatherSupportCandidates then returns 0 without counting any blocked hits.
            /// </summary>
            None = 0,
            NoGround = 1,
            Blocked = 2,
            HeightTolerance = 3,
        }

        // 外部（Harmony）入口：在 prefab 上定位 EvokerBehaviour。
        // ------------------------------------------------------------------
        internal static EvokerBehaviour FindOn(EnemyBombThrower controller)
        {
            // Lets Harmony-side code tell Evoker instances apart from plain bomb throwers. The
            // result is null when the controller is missing or has no EvokerBehaviour.
            return controller == null ? null : controller.GetComponent<EvokerBehaviour>();
        }

        internal static EvokerBehaviour FindOnAnim(EnemyBombThrowerAnim anim)
        {
            // Anim and head hold a reference back to their controller, so both lookups route
            // through FindOn.
            return anim == null ? null : FindOn(anim.controller);
        }

        internal static EvokerBehaviour FindOnHead(EnemyBombThrowerHead head)
        {
            return head == null ? null : FindOn(head.controller);
        }

        internal EvokerCastPhase CurrentPhase { get { return _phase; } }
        /// <summary>
        /// True through both Gap and Casting, that is, from BeginAction until release, cancel or
        /// exit cleanup.
        /// </summary>
        internal bool CastInFlight { get { return _phase != EvokerCastPhase.None; } }
        /// <summary>距离当前动作释放时刻的剩余秒数（用于调试观测）。</summary>
        internal float CastRemainingSeconds { get { return _actionEndsAt - Time.time; } }

        /// <summary>本次生成的代际号（单调递增）。</summary>
        internal int SpawnGeneration { get { return _spawnGeneration; } }

        // ------------------------------------------------------------------
        // 一次性初始化
        // ------------------------------------------------------------------
        private bool EnsureInit()
        {
            // Called from Awake, OnEnable and every Update, but only the first call does the work,
            // so a failed init stays failed and the component stays disabled.
            if (_initDone) return _initOk;
            _initDone = true;

            try
            {
                _bomb = GetComponent<EnemyBombThrower>();
                // Enemy may sit on this object or on a parent, while EnemyParent is always looked
                // up through the parents.
                _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
                _parent = GetComponentInParent<EnemyParent>();
                _health = GetComponent<EnemyHealth>();
                _stunState = GetComponent<EnemyStateStunned>();
                _navMesh = GetComponent<EnemyNavMeshAgent>();

                // Setting enabled = false stops Update; the OnDisable that follows sees _initOk
                // false and skips exit cleanup.
                if (_bomb == null || _enemy == null || _parent == null)
                {
                    Plugin.Log?.LogError(
                        "[Evoker] EvokerBehaviour 必须与 EnemyBombThrower / Enemy 同挂" +
                        " Enable/Controller，并通过父物体找到 EnemyParent。" +
                        "组件已停用，不做半死不活的静默运行。");
                    _initOk = false;
                    enabled = false;
                    return false;
                }

                // Prefers the Enemy's PhotonView and falls back to one on this object. If neither
                // exists it stays null, and every RPC send is then skipped.
                _photonView = (_enemy.PhotonView != null) ? _enemy.PhotonView : GetComponent<PhotonView>();

                // ---- 地刺：按 Prefab 是否拖引用独立判定。
                _fangAvailable = FangPrefab != null;
                // Each ability is gated on its own, so a missing fang prefab leaves summoning
                // working and vice versa.
                if (_fangAvailable)
                    EvokerNetwork.SetFangPrefab(FangPrefab);
                else
                    Plugin.Log?.LogError(
                        "[Evoker] FangPrefab 未拖引用：地刺技能已关闭" +
                        "（不会用空壳假装释放成功，G5 第 1/7 条）。GUI 里请把" +
                        " Prefabs/EvokerFang.prefab 拖到该字段。");

                // ---- 召唤：恼鬼配置齐全才开启。
                _summonAvailable = VexSetup != null && VexPrefab != null;
                if (_summonAvailable)
                {
                    // 召唤可用：把 Vex 配置交给 EvokerSummons。
                    EvokerSummons.SetVexAssets(VexSetup, VexPrefab);
                }
                else
                {
                    Plugin.Log?.LogError(
                        "[Evoker] VexSetup / VexPrefab 未拖引用：召唤技能已关闭" +
                        "（G8 第 4 条）。");
                }

                // ---- 死亡掉落：图腾 Prefab。
                if (TotemPrefab != null)
                    EvokerSummons.SetTotemPrefab(TotemPrefab);
                else
                    Plugin.Log?.LogWarning(
                        "[Evoker] TotemPrefab 未拖引用：死亡不会掉落不死图腾" +
                        "（D1），其余功能不受影响。");

                // Missing optional references only log; every later use goes through a
                // null-conditional call or an explicit check.
                if (Visuals == null)
                    Plugin.Log?.LogWarning(
                        "[Evoker] EvokerVisuals 未拖引用：动画与语音全部静默跳过（G1 第 7 条）。");
                if (SpellOrigin == null)
                    Plugin.Log?.LogWarning(
                        "[Evoker] SpellOrigin 未拖引用：直线阵型退回用自身 Transform 定方向（G5 第 6 条）。");
                if (SummonPoints == null || SummonPoints.Length == 0)
                    Plugin.Log?.LogWarning(
                        "[Evoker] SummonPoints 未配：召唤点为空，SummonBatch 会拿不到出生点（G5 第 6 条要求数量与 EvokerTuning.SummonCount 对应）。");

                // These one-time steps run before _initOk is set, so an exception in any of them
                // lands in the catch and disables the component.
                VerifyVisionDots();
                DisableLegacyHurtCollider();
                MuteLegacySounds();
                SuppressLegacyParticles();
                ResetLegacyHead();
                // Must run before the capability log below, which reports the totem as on only
                // when the health events were actually bound.
                BindHealthEvents();

                _initOk = true;
                Plugin.Log?.LogInfo("[Evoker] 初始化完成：" + EvokerTuning.Preview());
                Plugin.Log?.LogInfo(
                    "[Evoker] 能力：地刺=" + (_fangAvailable ? "开" : "关") +
                    "，召唤=" + (_summonAvailable ? "开" : "关") +
                    "，图腾=" + (_healthEventsBound ? "开" : "关") +
                    "，表现层=" + (Visuals != null ? "有" : "无"));
                return true;
            }
            catch (Exception e)
            {
                _initOk = false;
                Plugin.Log?.LogError("[Evoker] 初始化异常，组件已停用：" + e);
                enabled = false;
                return false;
            }
        }

        // ------------------------------------------------------------------
        // 生命周期
        // ------------------------------------------------------------------
        private void Awake()
        {
            // Initialising in Awake lets the prefab references and the suppression of base-enemy
            // behaviour take effect before OnEnable resets the spawn.
            EnsureInit();
        }

        private void OnEnable()
        {
            // Every enable is treated as a fresh spawn, so all per-spawn state is cleared here,
            // provided init succeeded.
            if (!EnsureInit()) return;
            ResetForSpawn();
        }

        private void OnDisable()
        {
            // Exit cleanup itself is latched per spawn, so repeated disables in one spawn cancel
            // at most once.
            if (!_initOk) return;
            EnterExitCleanup("退场/失活");
        }

        private void OnDestroy()
        {
            // Guarded by _healthEventsBound so listeners are removed only when BindHealthEvents
            // actually added them.
            if (_health != null && _healthEventsBound)
            {
                _health.onHurt?.RemoveListener(OnHurtCallback);
                _health.onDeath?.RemoveListener(OnDeathCallback);
                _healthEventsBound = false;
            }
        }

        /// <summary>
        /// 每次生成时重置施法、冷却、退场与网络标记，并递增代际。
        /// 权威端补满血量并触发 OnSpawn；客户端向主机请求一次快照。
        /// </summary>
        internal void ResetForSpawn()
        {
            // The new generation goes with every summon and fang batch started afterwards, so
            // batches from different spawns of this body carry different numbers.
            _spawnGeneration++;
            _phase = EvokerCastPhase.None;
            _currentSpell = EvokerSpell.None;
            _gapEndsAt = 0f;
            _actionEndsAt = 0f;
            _castSequence = 0;
            _firstSummonDone = false;
            _exitCleanupDone = false;
            _summonReadyAt = 0f;
            _fangReadyAt = 0f;
            _despawning = false;
            _despawnTimer = 0f;
            _deathDropDone = false;
            // These sentinels force the next UpdateVisualState, SyncHealthToClients and
            // SyncCastPhaseToClients to act, whatever they last saw.
            _appliedVisual = (EvokerVisualState)(-1);
            _idleVoiceTimer = UnityEngine.Random.Range(IdleVoiceIntervalMin, IdleVoiceIntervalMax);
            _lastHealthMax = -1;
            _lastHealthCurrent = -1;
            _netPhase = EvokerCastPhase.None;
            _netSpell = EvokerSpell.None;
            _netActionEndsAt = 0f;
            _lastSyncedCastPhase = (EvokerCastPhase)(-1);

            ResetLegacyHead();
            Visuals?.ResetForSpawn();

            if (_parent != null && !_parent.Spawned)
                Plugin.Debug("[Evoker] ResetForSpawn 时 EnemyParent.Spawned 仍为 false（SpawnRPC 尚未执行）");

            // Only the authority restores health. A client asks the master for a health and cast
            // snapshot instead, but only once EnemyParent reports Spawned; before that the request
            // is skipped.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                EnsureMaxHealth();
                _health?.OnSpawn();
            }
            else if (SemiFunc.IsMultiplayer() && _photonView != null && _parent != null && _parent.Spawned)
            {
                _photonView.RPC("RequestSyncRPC", RpcTarget.MasterClient);
            }
        }

        /// <summary>
        /// 退场清理（每次生成内**只执行一次**）：取消未释放的施法，
        /// 清掉网络标记并把视觉复位到站立。
        /// </summary>
        private void EnterExitCleanup(string reason)
        {
            // Latched until ResetForSpawn clears it, so a second disable in the same spawn does
            // nothing.
            if (_exitCleanupDone) return;
            _exitCleanupDone = true;

            // Cancelling only clears the action: nothing is released and no cooldown or
            // first-summon flag changes.
            if (_phase != EvokerCastPhase.None)
            {
                Plugin.Debug($"[Evoker] 取消未释放的施法（{reason}）阶段={_phase} 技能={_currentSpell}");
                ClearAction();
            }

            // Clearing the network copies as well lets a client body drop the Cast pose without
            // waiting for another RPC.
            _netPhase = EvokerCastPhase.None;
            _netSpell = EvokerSpell.None;
            _netActionEndsAt = 0f;
            Visuals?.ApplyState(EvokerVisualState.Stand, 0f);
            // Recorded so that the next UpdateVisualState reapplies only if the state it computes
            // differs from Stand.
            _appliedVisual = EvokerVisualState.Stand;
            Visuals?.HideCastParticles();
        }

        // ------------------------------------------------------------------
        // 主循环
        // ------------------------------------------------------------------
        private void Update()
        {
            if (!EnsureInit()) return;

            try
            {
                // Recomputed every frame because the Photon master-client role can move to another
                // peer.
                _isAuthority = SemiFunc.IsMasterClientOrSingleplayer();

                // Visuals, idle voice and despawn timing run on every peer; UpdateDespawn checks
                // authority itself.
                UpdateVisualState();
                UpdateIdleVoice(Time.deltaTime);
                UpdateDespawn();

                // Everything below runs only on the master client or in singleplayer.
                if (!_isAuthority) return;

                EnsureMaxHealth();
                SyncHealthToClients();

                // Sync runs before TickCasting, so a phase change made in this frame is broadcast
                // on the next frame.
                SyncCastPhaseToClients();
                TickCasting(Time.time);
            }
            catch (Exception e)
            {
                // An exception is logged and swallowed, so the phase machine keeps ticking from
                // whatever state it reached.
                Plugin.Log?.LogError("[Evoker] Update 异常（本帧已跳过，下帧继续）：" + e);
            }
        }

        /// <summary>把施法阶段变化广播给非权威端（离开 Casting 时一并广播）。</summary>
        private void SyncCastPhaseToClients()
        {
            // Sends only when _phase changes (or after a sentinel reset), so Gap→Casting and the
            // return to None each cost one RPC.
            if (_photonView == null || !SemiFunc.IsMultiplayer()) return;
            if (_lastSyncedCastPhase == _phase) return;
            _lastSyncedCastPhase = _phase;

            // 用 remainingSeconds 替代绝对时刻（绝对 Time.time 跨机器不一致）。
            // 客户端在收包时刻用 Time.time + remaining 重建本地基准。
            float remaining = Mathf.Max(0f, _actionEndsAt - Time.time);
            // During Gap the remaining time covers the gap plus the cast; in Casting it is the
            // cast time left. After ClearAction, _actionEndsAt is 0, so remaining clamps to 0.
            _photonView.RPC("CastPhaseRPC", RpcTarget.Others,
                (int)_phase, (int)_currentSpell, remaining);
        }

        [PunRPC]
        private void CastPhaseRPC(int phase, int spell, float remainingSeconds,
            PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            // Drops the packet unless SemiFunc.MasterOnlyRPC accepts the sender.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            if (_isAuthority) return;      // 权威端自己驱动，不接回执

            EvokerCastPhase newPhase = (EvokerCastPhase)phase;
            // Detects the edge against the previous _netPhase, so repeated Casting packets, such
            // as a resend after RequestSyncRPC, do not replay the cast voice.
            bool phaseBegan = newPhase == EvokerCastPhase.Casting
                              && _netPhase != EvokerCastPhase.Casting;

            _netPhase = newPhase;
            _netSpell = (EvokerSpell)spell;
            // Rebuilt from the moment of receipt. Example: 0.4 s remaining, received at local
            // Time.time 100, gives a local end of 100.4.
            _netActionEndsAt = Time.time + Mathf.Max(0f, remainingSeconds);

            // 施法开始的本地语音反馈：非权威端只在进入 Casting 的边沿播。
            if (phaseBegan)
                Visuals?.PlayVoice(EvokerVoice.Cast);

            Plugin.Debug($"[Evoker] 收到施法阶段 {newPhase} / 技能 {_netSpell}" +
                         $"（剩余 {remainingSeconds:F2}s），客户端只演出");
        }

        /// <summary>
        /// 权威侧推进 <c>_phase</c>：
        ///   None    → 选技能并起手；
        ///   Gap     → 门控失效即取消，空档结束进入 Casting；
        ///   Casting → 到点且门控有效则释放，成功才记 CD 与首发标记，失败不消耗 CD。
        /// </summary>
        private void TickCasting(float now)
        {
            // At most one phase transition happens per call, so after BeginAction it takes at
            // least two more frames to reach release, even with a zero gap.
            switch (_phase)
            {
                case EvokerCastPhase.None:
                    EvokerSpell chosen = SelectSpell(now);
                    // When nothing is selected (gate failed or no spell ready), the phase stays
                    // None and selection is retried next frame.
                    if (chosen == EvokerSpell.None) return;
                    BeginAction(now, chosen);
                    break;

                case EvokerCastPhase.Gap:
                    // The gate is rechecked on every Gap frame, not only when the gap ends, so
                    // losing the target mid-gap cancels at once.
                    if (!GateOk(requireDistance: true, phaseLabel: "空档结束"))
                    {
                        CancelAction("空档结束时门控失效");
                        return;
                    }

                    if (now < _gapEndsAt) return;

                    // 空档结束：进入施法表现
                    _phase = EvokerCastPhase.Casting;
                    Visuals?.PlayVoice(EvokerVoice.Cast);
                    Plugin.Debug($"[Evoker] 开始施法 {_currentSpell}，释放时刻 {_actionEndsAt:F2}");
                    break;

                case EvokerCastPhase.Casting:
                    // While casting, the gate is not checked again until the release moment; a
                    // target lost mid-cast is caught only then.
                    if (now < _actionEndsAt) return;

                    if (!GateOk(requireDistance: true, phaseLabel: "释放"))
                    {
                        CancelAction("释放时门控失效");
                        return;
                    }

                    // ---- 释放：门控通过 + 到点恰好 1 次。
                    EvokerSpell castSpell = _currentSpell;
                    // GateOk has just validated this same target; this lookup hands the object on
                    // to ReleaseFang.
                    PlayerAvatar target;
                    if (!TryGetTarget(out target))
                    {
                        CancelAction("释放时无有效目标");
                        return;
                    }

                    bool released;
                    // Any spell other than Summon or Fang counts as a failed release.
                    if (castSpell == EvokerSpell.Summon)
                        released = ReleaseSummon(now);
                    else if (castSpell == EvokerSpell.Fang)
                        released = ReleaseFang(now, target);
                    else
                        released = false;

                    if (released)
                    {
                        // 释放成功才推进计数 / 首发 / CD。
                        _castSequence++;
                        // Cooldowns run from the release time. Example: with a 20 s summon
                        // cooldown, a summon released at now = 35 sets _summonReadyAt to 55.
                        if (castSpell == EvokerSpell.Summon)
                        {
                            _firstSummonDone = true;
                            _summonReadyAt = now + IllagerConfig.EvokerSummonCooldown.Value;
                        }
                        else if (castSpell == EvokerSpell.Fang)
                        {
                            _fangReadyAt = now + IllagerConfig.EvokerFangCooldown.Value;
                        }
                        Plugin.Debug($"[Evoker] 释放#{_castSequence} {castSpell}（召唤就绪 {_summonReadyAt:F2}，" +
                                     $"地刺就绪 {_fangReadyAt:F2}）");
                    }
                    else
                    {
                        // A failed release leaves the ready times as they were, so SelectSpell may
                        // pick the same spell next frame and go through a new gap.
                        Plugin.Debug($"[Evoker] {castSpell} 释放失败：不消耗 CD，下一帧重新走门控");
                    }
                    // Both outcomes return to None, and the next spell starts again from
                    // SelectSpell.
                    ClearAction();
                    break;
            }
        }

        /// <summary>
        /// 施法决议。
        ///
        /// 首次施法必须是召唤；之后哪个就绪用哪个，都就绪取较早就绪者。
        /// 门控失效本次不起手，下一帧继续判定。
        /// </summary>
        private EvokerSpell SelectSpell(float now)
        {
            // Distance is required here as well, so a target outside EvokerEngageRange stops any
            // cast from starting.
            if (!GateOk(requireDistance: true, phaseLabel: "选技能")) return EvokerSpell.None;

            // 首次起手必须是召唤；召唤被关闭时永不起手。
            if (!_firstSummonDone)
            {
                // Until a summon has succeeded, fang is never chosen, even when fang is available
                // and ready.
                if (!_summonAvailable)
                {
                    WarnThrottled(ref _lastSummonWarnAt,
                        "[Evoker] 首次施法必须是召唤，但召唤能力已关闭" +
                        "（VexSetup/VexPrefab 缺失）：唤魔者将一直不起手，直到补齐引用。");
                    return EvokerSpell.None;
                }
                // _summonReadyAt is 0 after a reset and is only set on success, so before the
                // first summon this is true whenever the gate passes.
                return now >= _summonReadyAt ? EvokerSpell.Summon : EvokerSpell.None;
            }

            bool summonReady = _summonAvailable && now >= _summonReadyAt;
            bool fangReady = _fangAvailable && now >= _fangReadyAt;

            // Example: fang ready since 8, summon ready since 10, now 12 gives Fang. On a tie
            // summon wins, because the comparison is strict.
            if (summonReady && fangReady)
                return _fangReadyAt < _summonReadyAt ? EvokerSpell.Fang : EvokerSpell.Summon;   // 较早就绪者
            if (summonReady) return EvokerSpell.Summon;
            if (fangReady) return EvokerSpell.Fang;
            return EvokerSpell.None;
        }

        /// <summary>
        /// 起手：首次施法无空档，之后空档 1.5s；施法段固定 1s。
        /// 本次动作在选定时刻写死 gap/cast 时长。
        /// </summary>
        private void BeginAction(float now, EvokerSpell spell)
        {
            // The gap is skipped only while no cast has succeeded this spawn. This keys on
            // _castSequence, not on the spell, so a failed first summon retries without a gap.
            float gapDuration = _castSequence == 0 ? 0f : EvokerTuning.PreCastGap;
            float castDuration = EvokerTuning.CastDuration;

            _currentSpell = spell;
            _phase = EvokerCastPhase.Gap;
            _gapEndsAt = now + gapDuration;
            // The release moment is fixed now as gap end plus cast length. Example: now 10, gap
            // 1.5, cast 1 gives Casting from 11.5 and release at 12.5.
            _actionEndsAt = _gapEndsAt + castDuration;

            Plugin.Debug($"[Evoker] 起手 {spell}：空档 {gapDuration:F2}s，" +
                         $"施法 {castDuration:F2}s，释放 {_actionEndsAt:F2}");
        }

        /// <summary>
        /// 取消施法动作（阶段 → None，不发动、不消耗 CD/首发）。
        /// </summary>
        private void CancelAction(string reason)
        {
            // Does nothing when idle, which keeps empty cancels out of the log.
            if (_phase == EvokerCastPhase.None) return;
            Plugin.Debug($"[Evoker] 取消施法（{reason}）阶段={_phase} 技能={_currentSpell}");
            ClearAction();
        }

        /// <summary>清回 None（不切视觉——视觉由 UpdateVisualState 按阶段映射）。</summary>
        private void ClearAction()
        {
            // The visual follows on the next UpdateVisualState, which maps None to Walk or Stand.
            _phase = EvokerCastPhase.None;
            _currentSpell = EvokerSpell.None;
            _gapEndsAt = 0f;
            _actionEndsAt = 0f;
        }

        /// <summary>
        /// 施法侧门控：已生成、存活、未退场、未眩晕、处于投弹态、有有效目标。
        ///
        /// <paramref name="requireDistance"/>：目标超出接敌范围（EvokerEngageRange）时不通过。
        /// </summary>
        private bool GateOk(bool requireDistance, string phaseLabel)
        {
            // Checks run cheapest first, and any failure returns false; only the distance check
            // logs, and only with debug logging on.
            if (_parent != null && !_parent.Spawned) return false;
            if (_health != null && (_health.dead || _health.healthCurrent <= 0)) return false;
            if (_enemy != null && _enemy.CurrentState == EnemyState.Despawn) return false;

            if (IsStunned()) return false;

            // 必须处于投弹态
            EnemyBombThrower.State state = _bomb.currentState;
            // Only the Investigate and Attack states of the base bomb-thrower AI count as engaged;
            // every other state keeps the spell machine idle.
            if (state != EnemyBombThrower.State.Investigate
                && state != EnemyBombThrower.State.Attack)
                return false;

            PlayerAvatar target;
            if (!TryGetTarget(out target)) return false;

            if (requireDistance)
            {
                // Uses full 3D distance, unlike the horizontal distance ReleaseFang uses to pick a
                // formation, so height difference counts toward the engage range.
                float dist = Vector3.Distance(target.transform.position, transform.position);
                float engage = IllagerConfig.EvokerEngageRange.Value;
                if (dist > engage)
                {
                    if (DebugOn)
                        Plugin.Debug($"[Evoker] {phaseLabel}：目标 {dist:F2}m > 接敌范围 {engage:F1}m");
                    return false;
                }
            }

            return true;
        }

        private static bool DebugOn
        {
            // A DebugLogging entry that is not bound yet reads as off.
            get { return Plugin.DebugLogging != null && Plugin.DebugLogging.Value; }
        }

        private bool TryGetTarget(out PlayerAvatar target)
        {
            // A target that is missing, disabled or dead-set counts as no target.
            target = (_bomb != null) ? _bomb.playerTarget : null;
            if (target == null || target.isDisabled) { target = null; return false; }
            if (target.deadSet) { target = null; return false; }
            return true;
        }

        // ------------------------------------------------------------------
        // 释放：召唤
        // ------------------------------------------------------------------

        /// <summary>
        /// 一次召唤 3 只恼鬼，交给 <see cref="EvokerSummons.SummonBatch"/>。
        /// </summary>
        private bool ReleaseSummon(float now)
        {
            // Every failure path returns false, so TickCasting spends neither the cooldown nor the
            // first-summon flag.
            if (!_summonAvailable)
            {
                WarnThrottled(ref _lastSummonWarnAt,
                    "[Evoker] 召唤失败：VexSetup / VexPrefab 未配（技能已关闭）。");
                return false;
            }

            if (SummonPoints == null || SummonPoints.Length == 0)
            {
                WarnThrottled(ref _lastSummonWarnAt,
                    "[Evoker] 召唤失败：SummonPoints 为空（G5 第 6 条）。");
                return false;
            }

            int summoned;
            try
            {
                // 召唤批次带上当前代际。
                summoned = EvokerSummons.SummonBatch(_parent, SummonPoints,
                    EvokerTuning.SummonCount, _spawnGeneration);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[Evoker] 召唤抛异常，本次按失败处理（不消耗 CD）：" + e);
                return false;
            }

            // Any positive count counts as success, so a partial batch, for example 2 of 3, still
            // starts the summon cooldown.
            if (summoned <= 0)
            {
                WarnThrottled(ref _lastSummonWarnAt,
                    $"[Evoker] 召唤失败：SummonBatch 返回 {summoned}（期望 {EvokerTuning.SummonCount}）。" +
                    "首次标记与 CD 都不消耗，会限频重试。");
                return false;
            }

            Plugin.Debug($"[Evoker] 召唤成功 {summoned}/{EvokerTuning.SummonCount} 只恼鬼" +
                         $"（代次 {_spawnGeneration}）");
            return true;
        }

        // ------------------------------------------------------------------
        // 释放：地刺阵型
        // ------------------------------------------------------------------

        /// <summary>
        /// 发动地刺阵型：目标水平距离 ≤ 3m 用两环圆阵，否则朝目标放直线阵型。
        /// 每个候选点单独做地面采样，采不到的点跳过但保留原序号与延迟；
        /// 整批为空或广播失败都按失败处理（不消耗 CD）。
        /// </summary>
        private bool ReleaseFang(float now, PlayerAvatar target)
        {
            if (!_fangAvailable)
            {
                WarnThrottled(ref _lastFangWarnAt,
                    "[Evoker] 地刺失败：FangPrefab 未配（技能已关闭）。");
                return false;
            }

            // 施法者水平坐标 + 水平朝向
            Vector3 casterHoriz = new Vector3(transform.position.x, 0f, transform.position.z);
            // A caster facing straight up or down has no horizontal forward, so +Z is used instead
            // of normalising a near-zero vector.
            Vector3 forwardHoriz = transform.forward; forwardHoriz.y = 0f;
            if (forwardHoriz.sqrMagnitude < 0.0001f) forwardHoriz = Vector3.forward;
            else forwardHoriz.Normalize();

            // 目标水平坐标（距离判据与阵型方向只认水平距离）
            Vector3 targetHoriz = new Vector3(target.transform.position.x, 0f, target.transform.position.z);

            // The circle formation starts its rings at this facing angle.
            float baseYaw = YawOf(forwardHoriz);

            // 基准层取玩家脚下的支撑面；采样不到时退回施法者 Y。
            float groundLevelY;
            Vector3 targetSurface;
            // Samples beneath the target, using the target's own Y as the reference, so fangs
            // follow the floor the player stands on rather than the caster's.
            if (TryGetSurfaceBelowPoint(targetHoriz, target.transform.position.y, out targetSurface))
            {
                groundLevelY = targetSurface.y;
            }
            else
            {
                groundLevelY = transform.position.y;
                if (DebugOn) Plugin.Debug("[Evoker] 玩家脚下采样不到支撑面，基准层退回施法者 Y（本次落点可能仍落在施法者那一层）");
            }

            // The capacity is only a starting size; the list grows to however many shots pass
            // sampling.
            var shots = new System.Collections.Generic.List<EvokerFangShot>(10);
            int skipped = 0;
            _skipNoGround = 0; _skipBlocked = 0; _skipHeight = 0;

            // Horizontal distance only, so a target standing directly above the caster, within
            // NearFormationRange, gets the circle.
            float distance = Vector3.Distance(casterHoriz, targetHoriz);
            if (distance <= EvokerTuning.NearFormationRange)
                BuildCircle(casterHoriz, baseYaw, groundLevelY, shots, ref skipped);
            else
                BuildLine(casterHoriz, targetHoriz, forwardHoriz, groundLevelY, shots, ref skipped);

            // A partly skipped batch is still released; only an empty batch fails below.
            if (skipped > 0)
            {
                string detail = $"{_skipNoGround} / 墙内 {_skipBlocked} / 高差 {_skipHeight}";
                Plugin.Debug($"[Evoker] 地刺批次：跳过 {skipped} 个候选点（无地面 {detail}），保留原序号与延迟");
                WarnThrottled(ref _lastGroundWarnAt,
                    $"[Evoker] 地刺批次有 {skipped} 个点没生成（无地面 {detail}），已跳过。" +
                    $"高差那一档的阈值是 {EvokerTuning.FangGroundHeightTolerance:F1}m；" +
                    $"墙内那一档由 OccupancyRadius 控制。" +
                    $"若整批都被跳过，检查 Scene 里地面层与采样搜索区间。");
            }

            if (shots.Count == 0)
            {
                WarnThrottled(ref _lastFangWarnAt,
                    "[Evoker] 地刺批次为空：全部候选点都没有有效地面，本次不生成（不消耗 CD）。");
                return false;
            }

            // 单 RPC 携带整批。
            int sourceView = _photonView != null ? _photonView.ViewID : 0;
            // The batch carries the source view, owner tag, spawn generation and this cast's
            // sequence number. _castSequence + 1 equals the value TickCasting stores after this
            // success. With no view, 0 is sent; with no Enemy, index -1 is passed.
            int ownerTag = PillagerNetwork.OwnerTagFromEnemyIndex(
                _enemy != null ? SemiFunc.EnemyGetIndex(_enemy) : -1);
            bool ok;
            try
            {
                ok = EvokerNetwork.RaiseFangBatch(sourceView, ownerTag, _spawnGeneration,
                                                   _castSequence + 1, shots);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[Evoker] 地刺批次广播抛异常，本次按失败处理（不消耗 CD）：" + e);
                return false;
            }

            // A false return from RaiseFangBatch is handled like an exception: the batch is
            // dropped and no cooldown is spent.
            if (!ok)
            {
                WarnThrottled(ref _lastFangWarnAt,
                    "[Evoker] 地刺批次未广播出去（网络未就绪 / 载荷非法）：本批作废，不消耗 CD。");
                return false;
            }

            Plugin.Debug($"[Evoker] 地刺释放#{_castSequence + 1}：{shots.Count} 根" +
                         $"（{(distance <= EvokerTuning.NearFormationRange ? "圆阵" : "直线")}，距离 {distance:F2}m，" +
                         $"首延迟 {EvokerTuning.FangDelay:F2}s）");
            return true;
        }

        /// <summary>
        /// 圆阵：第一环 6 根、半径 2m，从基准角正方向排布；
        /// 第二环 10 根、半径 3m，从基准角反方向排布。两环共最多 16 根。
        /// </summary>
        private void BuildCircle(Vector3 center, float baseYaw, float groundLevelY,
                                 System.Collections.Generic.List<EvokerFangShot> shots,
                                 ref int skipped)
        {
            // idx carries over between rings so outer-ring delays continue after the inner ring.
            // For example, 6 inner points use indices 0–5 and the outer ring starts at 6, whether
            // or not inner points were skipped.
            int idx = 0;
            // 第一环：正方向、半径 2m、6 根
            idx = AppendRing(center, baseYaw, EvokerTuning.InnerRingCount, EvokerTuning.InnerRingRadius, 1f, idx, groundLevelY, shots, ref skipped);
            // 第二环：负方向、半径 3m、10 根
            AppendRing(center, baseYaw, EvokerTuning.OuterRingCount, EvokerTuning.OuterRingRadius, -1f, idx, groundLevelY, shots, ref skipped);
        }

        /// <summary>
        /// 追加一环地刺。
        /// 第一根落在基准角上，其后每根按 360°/count 递进；
        /// <paramref name="direction"/> = ±1 决定递进方向。
        /// </summary>
        private int AppendRing(Vector3 center, float baseYaw, int count, float radius,
                               float direction, int startIndex, float groundLevelY,
                               System.Collections.Generic.List<EvokerFangShot> shots,
                               ref int skipped)
        {
            // A non-positive count adds nothing and returns the start index unchanged, so the next
            // ring's numbering is unaffected.
            if (count <= 0) return startIndex;

            // Example: a count of 6 gives 60° steps; with baseYaw 0 and direction −1 the angles
            // are 0, −60, −120 and so on.
            float stepDeg = 360f / count;
            int index = startIndex;

            // index advances for skipped points too, so each later shot keeps the delay it would
            // have in a complete ring.
            for (int i = 0; i < count; i++, index++)
            {
                float angle = baseYaw + direction * stepDeg * i;
                Vector3 horizontalPoint = center + DirOfYaw(angle) * radius;
                TryAddFang(horizontalPoint, groundLevelY, angle, index, shots, ref skipped);
            }
            return index;
        }

        /// <summary>
        /// 直线阵型：从施法者前方 1m 起，朝目标方向到 15m 处，均匀 16 个点。
        /// 目标恰在正上/下方时退回施法者朝向，终点取 4m。
        /// 每个点单独做地面采样。
        /// </summary>
        private void BuildLine(Vector3 casterHoriz, Vector3 targetHoriz, Vector3 forwardHoriz,
                               float groundLevelY, System.Collections.Generic.List<EvokerFangShot> shots,
                               ref int skipped)
        {
            // 水平朝向（y 归零）；若玩家恰好在正上/下方 → 退回施法者自身朝向
            Vector3 toTarget = targetHoriz - casterHoriz; toTarget.y = 0f;
            Vector3 direction;
            Vector3 end;
            if (toTarget.sqrMagnitude < 0.0001f)
            {
                direction = forwardHoriz;
                // A fixed 4 m end replaces FarReachMeters in this degenerate case.
                end = casterHoriz + direction * 4f;
            }
            else
            {
                direction = toTarget.normalized;
                end = casterHoriz + direction * EvokerTuning.FarReachMeters;
            }

            // Points run from 1 m in front of the caster to end. Because end is measured from the
            // caster, the line spans the reach minus 1 m.
            Vector3 lineStart = casterHoriz + direction * LineStartOffset;

            int count = EvokerTuning.LineFangCount;
            for (int i = 0; i < count; i++)
            {
                // Example: 16 points from 1 m to 15 m give t = i/15, one point every 14/15 ≈ 0.93
                // m. A single point sits at lineStart.
                float t = count <= 1 ? 0f : i / (float)(count - 1);
                Vector3 horizontalPoint = Vector3.Lerp(lineStart, end, t);

                // 朝向：施法者 → 该点
                Vector3 fromCaster = horizontalPoint - casterHoriz; fromCaster.y = 0f;
                // Each fang faces away from the caster; a point on top of the caster falls back to
                // the caster's facing.
                float yaw = fromCaster.sqrMagnitude < 0.0001f ? YawOf(forwardHoriz) : YawOf(fromCaster);
                TryAddFang(horizontalPoint, groundLevelY, yaw, i, shots, ref skipped);
            }
        }

        /// <summary>
        /// 对一个候选点做地面采样：成功则按序号加入一根地刺（延迟 0.5s + 序号 × 0.05s），
        /// 失败则按原因计数并累加 <paramref name="skipped"/>。
        /// </summary>
        private void TryAddFang(Vector3 horizontalPoint, float groundLevelY, float yaw, int index,
                                System.Collections.Generic.List<EvokerFangShot> shots, ref int skipped)
        {
            Vector3 ground;
            GroundMiss miss;
            // A skipped point uses up its index but adds no shot, and the reason goes to the
            // per-batch counters.
            if (!SampleGround(horizontalPoint, groundLevelY, out ground, out miss))
            {
                skipped++;
                switch (miss)
                {
                    case GroundMiss.Blocked:
                        _skipBlocked++;
                        break;
                    case GroundMiss.HeightTolerance:
                        _skipHeight++;
                        break;
                    // NoGround and any unspecified reason both land in the no-ground counter.
                    default:
                        _skipNoGround++;
                        break;
                }
                return;
            }

            // The delay grows linearly with index, so index 3 fires at FangDelay + 3 ×
            // FangInterval and the fangs ripple out in order.
            shots.Add(new EvokerFangShot
            {
                Delay = EvokerTuning.FangDelay + index * EvokerTuning.FangInterval,
                Position = ground,
                Yaw = yaw
            });
        }

        // ------------------------------------------------------------------
        // 地面过滤候选
        // ------------------------------------------------------------------

        /// <summary>
        /// 从基准 Y 上方向下投射，收集有效支撑面（按距离升序，写回 _groundBuffer 前部）。
        /// 过滤掉法线过陡、运动实体以及被占用的落点；返回有效个数。
        /// </summary>
        private int GatherSupportCandidates(Vector3 horizontalPoint, float rayBaseY,
                                            out int blockedFiltered)
        {
            blockedFiltered = 0;

            // The ray starts 1.5 m above rayBaseY and travels 4.5 m down, covering rayBaseY + 1.5
            // down to rayBaseY − 3.
            Vector3 origin = new Vector3(horizontalPoint.x, rayBaseY + GroundSearchUp, horizontalPoint.z);
            float castHeight = GroundSearchUp + GroundSearchDown;

            // Only the Default layer is hit, and triggers are ignored. RaycastNonAlloc returns
            // hits in no defined order, hence the sort below.
            int n = Physics.RaycastNonAlloc(origin, Vector3.down, _groundBuffer, castHeight, LevelMask,
                                            QueryTriggerInteraction.Ignore);
            if (n <= 0) return 0;

            // A full buffer may mean hits were dropped and the nearest surface could be missing,
            // so the point is abandoned instead of trusting a partial set. Callers then see 0 with
            // no blocked count.
            if (n >= _groundBuffer.Length)
            {
                // 命中数达到缓冲上限（罕见）：记一行诊断并跳过该点。
                WarnThrottled(ref _lastGroundWarnAt,
                    $"[Evoker] 地面采样命中缓冲已满（{n}），该点跳过。" +
                    "房间结构过于密集时会看到这条日志。");
                return 0;
            }

            // 按 distance 升序做插入排序（规模受缓冲上限约束，O(n²) 无妨）
            for (int i = 1; i < n; i++)
            {
                RaycastHit key = _groundBuffer[i];
                int j = i - 1;
                while (j >= 0 && _groundBuffer[j].distance > key.distance)
                {
                    _groundBuffer[j + 1] = _groundBuffer[j];
                    j--;
                }
                _groundBuffer[j + 1] = key;
            }

            // Valid hits are compacted in place. Since valid never exceeds i, each write only
            // overwrites an entry already read, and the distance order is kept.
            int valid = 0;
            for (int i = 0; i < n; i++)
            {
                RaycastHit hit = _groundBuffer[i];
                // A hit without a collider is skipped; it also does not count as blocked.
                Collider c = hit.collider; if (c == null) continue;

                // 候选面法线 normal.y 下限 0.5
                if (hit.normal.y < MinSupportNormalY) continue;

                // 玩家、敌人与物理抓取物不算支撑面
                if (IsMovableEntityCollider(c)) continue;

                // 落点占用检测：地面高度以上 0.5m 做球形占用
                if (IsBlockedAt(hit.point, c)) { blockedFiltered++; continue; }

                _groundBuffer[valid++] = hit;
            }

            return valid;
        }

        /// <summary>
        /// 玩家脚下的支撑面（用于把地刺基准层挂到**玩家所在层**）。
        /// 按距离从上往下取第一个不高于玩家 Y + 0.05m 的有效面；
        /// 找不到则返回 false，调用方退回施法者基准层。
        /// </summary>
        private bool TryGetSurfaceBelowPoint(Vector3 horizontalPoint, float rayBaseY, out Vector3 ground)
        {
            // Only called with the target's position, so rayBaseY is the player's Y.
            ground = Vector3.zero;

            int blocked;
            int count = GatherSupportCandidates(horizontalPoint, rayBaseY, out blocked);
            if (count <= 0) return false;

            // The 0.05 m slack accepts floors a hair above the feet. Example: player at Y 3 with
            // hits at 4.2 (an overhead platform) and 3.0 in ray order: 4.2 is skipped and 3.0 is
            // returned.
            float playerLevelY = rayBaseY + 0.05f;
            for (int i = 0; i < count; i++)
            {
                if (_groundBuffer[i].point.y > playerLevelY) continue;   // 高于玩家脚下的面（如头顶平台）跳过

                ground = _groundBuffer[i].point;
                return true;
            }

            // Also false when every valid surface lies above the feet.
            return false;
        }

        /// <summary>
        /// 候选点的地面采样：取与基准层高差最小的有效面；
        /// 高差 ≥ 2.5m 时跳过，并通过 <paramref name="miss"/> 报告原因。
        /// </summary>
        private bool SampleGround(Vector3 horizontalPoint, float groundLevelY,
                                  out Vector3 ground, out GroundMiss miss)
        {
            ground = Vector3.zero; miss = GroundMiss.None;

            int blocked;
            // Rays are anchored at the formation's ground level, not at the point's own terrain,
            // so only surfaces from 1.5 m above to 3 m below that level are seen.
            int count = GatherSupportCandidates(horizontalPoint, groundLevelY, out blocked);
            if (count <= 0)
            {
                // If nothing is valid and at least one hit was rejected for occupancy, the result
                // is Blocked, even if other hits were too steep or belonged to entities.
                miss = blocked > 0 ? GroundMiss.Blocked : GroundMiss.NoGround;
                return false;
            }

            // 按 |point.y - groundLevelY| 取最近一个有效面
            int best = -1;
            float bestDelta = float.MaxValue;
            // Picks the surface nearest in height, not along the ray. Example: level 0 with
            // surfaces at 1.2 and −0.3 gives −0.3. A tie keeps the earlier hit, which is nearer
            // along the ray, because the comparison is strict.
            for (int i = 0; i < count; i++)
            {
                float delta = Mathf.Abs(_groundBuffer[i].point.y - groundLevelY);
                if (delta < bestDelta) { bestDelta = delta; best = i; }
            }

            if (best < 0)
            {
                miss = GroundMiss.NoGround;
                return false;
            }

            // 高差 2.5m 硬跳过
            if (bestDelta >= EvokerTuning.FangGroundHeightTolerance)
            {
                // A delta exactly equal to the tolerance already counts as too far.
                miss = GroundMiss.HeightTolerance;
                return false;
            }

            ground = _groundBuffer[best].point;
            return true;
        }

        /// <summary>
        /// 落点占用检测：地面高度以上 0.5m 做球形占用（r=0.15）。
        /// 用 OverlapSphere 在落点一次性拿全部相交 Collider，过滤掉自身 support
        /// 与运动实体后，剩下的碎石/墙体一律视为占用 = 跳过。
        /// </summary>
        private bool IsBlockedAt(Vector3 ground, Collider support)
        {
            // The probe sphere is centred 0.5 m above the ground point with radius 0.15 m, so it
            // covers 0.35 m to 0.65 m above the ground; clutter lower than 0.35 m does not block.
            Vector3 probe = ground + Vector3.up * OccupancyProbeHeight;
            int n = Physics.OverlapSphereNonAlloc(probe, OccupancyRadius, _overlapBuffer, LevelMask,
                                                  QueryTriggerInteraction.Ignore);
            if (n <= 0) return false;

            // Hits at or above the local buffer size are treated as blocked territory,
            // using the same capacity convention as the ground-sample bail-out gate.
            if (n >= _overlapBuffer.Length) return true;

            // Any remaining hit blocks, so one static collider is enough to reject the point.
            for (int i = 0; i < n; i++)
            {
                Collider c = _overlapBuffer[i];
                if (c == null || c == support) continue;     // 自身 support 不算阻挡

                // 运动实体不算阻挡
                if (IsMovableEntityCollider(c)) continue;

                return true;   // 命中既有碎石/墙体 = 占用
            }

            return false;
        }

        /// <summary>
        /// 运动实体判定：Player 层，或父链上挂有 PlayerAvatar / PlayerHealth /
        /// EnemyParent / PhysGrabObject 的 Collider。这些不进候选面池，也不算占用。
        /// </summary>
        private static bool IsMovableEntityCollider(Collider c)
        {
            // A null collider is treated as an entity, so both callers simply skip it.
            if (c == null) return true;

            // Layer=Player 作为快速过滤
            if (c.gameObject.layer == PlayerLayer) return true;

            // 本地玩家 / 远端复制都会在父链上挂 PlayerAvatar；
            // 活体身体会挂 PlayerHealth。
            if (c.GetComponentInParent<PlayerAvatar>() != null) return true;
            if (c.GetComponentInParent<PlayerHealth>() != null) return true;

            // 其它敌人也属运动实体
            if (c.GetComponentInParent<EnemyParent>() != null) return true;

            // 物理抓取物也算运动实体
            if (c.GetComponentInParent<PhysGrabObject>() != null) return true;

            return false;
        }

        private static int PlayerLayer
        {
            get
            {
                // Looked up on first use. If the layer does not exist, the -1 result is cached too
                // and matches no collider's layer.
                if (_playerLayer == int.MinValue) _playerLayer = LayerMask.NameToLayer("Player");
                return _playerLayer;
            }
        }

        private static int LevelMask
        {
            get
            {
                // GetMask returns 0 for an unknown layer name, and a 0 mask makes every ground and
                // occupancy query return no hits.
                if (_levelMask == int.MinValue) _levelMask = LayerMask.GetMask("Default");
                return _levelMask;
            }
        }

        /// <summary>水平方向向量（yaw，绕 Y 顺时针，0 = +Z 正北）。</summary>
        private static Vector3 DirOfYaw(float yawDegrees)
        {
            // Example: 90° gives (1, 0, 0), i.e. +X. YawOf is its inverse and returns angles in
            // the range −180 to 180.
            float rad = yawDegrees * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));
        }

        /// <summary>把一个水平 Vector3 换算成 yaw（绕 Y 顺时针，0 = +Z 正北）。</summary>
        private static float YawOf(Vector3 direction)
        {
            return Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        }

        // ------------------------------------------------------------------
        // 动画状态判定 & Animator（施法中优先于移动）
        // ------------------------------------------------------------------
        private void UpdateVisualState()
        {
            // Casting wins over movement. Gap still shows Walk or Stand, so the cast animation
            // covers only the Casting phase.
            EvokerCastPhase phase = DisplayPhase;

            EvokerVisualState newState;
            if (phase == EvokerCastPhase.Casting)
            {
                newState = EvokerVisualState.Cast;
            }
            else
            {
                // Compared squared: a speed above 0.1 m/s, i.e. squared speed above 0.01, counts
                // as walking.
                newState = (_navMesh != null && _navMesh.Agent != null
                            && _navMesh.Agent.enabled
                            && _navMesh.Agent.velocity.sqrMagnitude > MovingSpeedThreshold * MovingSpeedThreshold)
                    ? EvokerVisualState.Walk
                    : EvokerVisualState.Stand;
            }

            // Applied only when the state changes, so Animator calls and particles are not
            // restarted every frame.
            if (newState == _appliedVisual) return;

            EvokerVisualState oldState = _appliedVisual;
            _appliedVisual = newState;

            // Entering Cast passes how far into the cast window the body is, so a client that
            // learns of the phase late starts the animation part-way through.
            Visuals?.ApplyState(newState,
                newState == EvokerVisualState.Cast ? CastNormalizedTime : 0f);

            // 施法粒子：进入 Cast 显示，离开时停播
            if (newState == EvokerVisualState.Cast)
                Visuals?.ShowCastParticles(DisplaySpell);
            else if (oldState == EvokerVisualState.Cast)
                Visuals?.HideCastParticles();
        }

        /// <summary>
        /// 施法表现阶段：非权威端读接收 RPC 后写入的 <c>_netPhase</c>。
        /// </summary>
        private EvokerCastPhase DisplayPhase
        {
            // The authority shows its own state; other peers show what the last CastPhaseRPC
            // reported.
            get { return _isAuthority ? _phase : _netPhase; }
        }

        private EvokerSpell DisplaySpell
        {
            get { return _isAuthority ? _currentSpell : _netSpell; }
        }

        private float DisplayActionEndsAt
        {
            get { return _isAuthority ? _actionEndsAt : _netActionEndsAt; }
        }

        /// <summary>当前施法动作的归一化时间：按 1s 施法段从 0 走到 1。</summary>
        private float CastNormalizedTime
        {
            get
            {
                // Example: a 1 s cast with 0.25 s left gives (1 − 0.25) / 1 = 0.75. Remaining time
                // longer than the cast, as during Gap, clamps to the cast length and gives 0.
                float castDuration = EvokerTuning.CastDuration;   // 施法段固定 1s
                if (castDuration <= 0f) return 0f;
                float remaining = Mathf.Clamp(DisplayActionEndsAt - Time.time, 0f, castDuration);
                return Mathf.Clamp01((castDuration - remaining) / castDuration);
            }
        }

        // ------------------------------------------------------------------
        // 待机语音（IdleLoop）
        // ------------------------------------------------------------------
        private void UpdateIdleVoice(float dt)
        {
            // Being dead, unspawned or stunned sets the timer to 0, so once the body recovers the
            // next idle voice plays on the first frame that passes these checks.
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

            // 施法中不叠加待机语音
            if (DisplayPhase != EvokerCastPhase.None)
            {
                // Refilled to a full interval on every frame of a cast, so the idle voice waits
                // 4–7 s after the cast ends.
                _idleVoiceTimer = UnityEngine.Random.Range(IdleVoiceIntervalMin, IdleVoiceIntervalMax);
                return;
            }

            _idleVoiceTimer -= dt;
            if (_idleVoiceTimer > 0f) return;

            _idleVoiceTimer = UnityEngine.Random.Range(IdleVoiceIntervalMin, IdleVoiceIntervalMax);
            Visuals?.PlayVoice(EvokerVoice.Idle);
        }

        // ------------------------------------------------------------------
        // 退场
        // ------------------------------------------------------------------

        /// <summary>进入 Despawn 状态后，本组件自己按 1.17s 补退场。</summary>
        private void UpdateDespawn()
        {
            // Only the authority counts down and calls Despawn.
            if (!_isAuthority || _enemy == null) return;

            if (_enemy.CurrentState != EnemyState.Despawn)
            {
                // Leaving the Despawn state before the timer runs out cancels the pending call.
                if (_despawning) { _despawning = false; _despawnTimer = 0f; }
                return;
            }

            // Prefers the Enemy's own EnemyParent and falls back to the one found at init.
            EnemyParent parent = (_enemy.EnemyParent != null) ? _enemy.EnemyParent : _parent;
            if (parent == null) return;

            if (!_despawning)
            {
                // The first Despawn frame only arms the timer and counting starts on the next
                // frame, so the call lands about 1.17 s plus one frame later.
                _despawning = true;
                _despawnTimer = DespawnDelay;
            }
            else
            {
                _despawnTimer -= Time.deltaTime;
                if (_despawnTimer > 0f) return;
                _despawning = false;

                // Skipped when the parent has already despawned or the body has no health left, so
                // a late call never hits a dead or already removed body.
                if (!parent.Spawned) return;
                if (_health != null && _health.healthCurrent <= 0) return;

                Plugin.Debug("[Evoker] 到点补一次 EnemyParent.Despawn()（原版 Animator 已关，EventDespawn 不会触发）");
                parent.Despawn();
            }
        }

        // ------------------------------------------------------------------
        // 血量（来源：配置项 EvokerHealth）
        // ------------------------------------------------------------------
        private void EnsureMaxHealth()
        {
            // Runs every authority frame, so a changed config value applies on the next frame.
            // Only max health is set; current health is left as it is.
            int hp = IllagerConfig.EvokerHealth.Value;
            if (_health == null || _health.health == hp) return;

            Plugin.Log?.LogInfo(
                $"[Evoker] EnemyHealth.health {_health.health} → {hp}" +
                $"（来源：配置项 EvokerHealth）");
            _health.health = hp;
        }

        private void SyncHealthToClients()
        {
            if (_photonView == null || !SemiFunc.IsMultiplayer() || _health == null) return;
            // Sends only when max or current health changed since the last send.
            if (_lastHealthMax == _health.health && _lastHealthCurrent == _health.healthCurrent) return;

            _lastHealthMax = _health.health;
            _lastHealthCurrent = _health.healthCurrent;
            _photonView.RPC("SyncHealthRPC", RpcTarget.Others,
                _health.health, _health.healthCurrent);
        }

        [PunRPC]
        private void SyncHealthRPC(int maxHealth, int currentHealth, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            // Accepted only from the master; both values overwrite the local EnemyHealth without
            // further checks.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            if (_health == null) return;
            _health.health = maxHealth;
            _health.healthCurrent = currentHealth;
        }

        /// <summary>客户端生成后请求一次快照，避免晚加入时显示满血。</summary>
        [PunRPC]
        private void RequestSyncRPC(PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            // Clients ignore this. On the master it only clears the markers; the regular Update
            // path then resends to every other peer, not only the requester, because both syncs
            // use RpcTarget.Others.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // 所有"已广播"标记一起重置，让下一次 Update 补发一包健康态与施法态。
            _lastHealthMax = -1;
            _lastHealthCurrent = -1;
            // 把施法态标记清空，下一帧 SyncCastPhaseToClients 会重新广播当前施法态
            _lastSyncedCastPhase = (EvokerCastPhase)(-1);
            Plugin.Debug("[Evoker] 收到快照请求，重置广播标记");
        }

        // ------------------------------------------------------------------
        // 血量事件：受击 + 死亡
        // ------------------------------------------------------------------
        private void BindHealthEvents()
        {
            // _healthEventsBound makes this run only once, and null events are created so
            // AddListener has something to attach to.
            if (_healthEventsBound || _health == null) return;
            _healthEventsBound = true;

            if (_health.onHurt == null) _health.onHurt = new UnityEvent();
            _health.onHurt.AddListener(OnHurtCallback);

            if (_health.onDeath == null) _health.onDeath = new UnityEvent();
            _health.onDeath.AddListener(OnDeathCallback);
        }

        private void OnHurtCallback()
        {
            // Only voice and hurt flash here; no game state changes on hurt.
            Visuals?.PlayVoice(EvokerVoice.Hurt);
            Visuals?.FlashHurt();
        }

        private void OnDeathCallback()
        {
            // The death voice plays before the authority check, so every peer on which onDeath
            // fires hears it.
            Visuals?.PlayVoice(EvokerVoice.Death);

            // 死亡掉落掷签：仅权威端，同一身体只允许掷签一次。
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (_deathDropDone) return;
            // The flag is set before the prefab check, so even without a totem the drop counts as
            // done for this spawn; ResetForSpawn clears it.
            _deathDropDone = true;
            if (TotemPrefab == null) return;

            try
            {
                // Chance and spawning are left to EvokerSummons.TryDropTotem, and an exception
                // from it is logged here rather than thrown back into the onDeath invocation.
                bool dropped = EvokerSummons.TryDropTotem(_parent);
                Plugin.Debug($"[Evoker] 死亡掉落掷签（D1 {IllagerConfig.TotemDropChance.Value:P0}）：{(dropped ? "生成图腾" : "未掉落")}");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[Evoker] 图腾掉落异常（不影响死亡流程）：" + e);
            }
        }
        // ------------------------------------------------------------------
        // 视野配置核对
        // ------------------------------------------------------------------
        /// <summary>
        /// 核对 prefab 上的视野 Dot：仍为负数（全向感知）时发警告，否则只记调试日志。
        /// 只检测，不改值。
        /// </summary>
        private void VerifyVisionDots()
        {
            EnemyVision vision = GetComponent<EnemyVision>();
            if (vision == null)
            {
                Plugin.Log?.LogWarning("[Evoker] 找不到 EnemyVision：无法核对视野配置（G2）。");
                return;
            }

            // One negative dot is enough to warn; the values are only read, never changed.
            bool stillWide = vision.VisionDotStanding < 0f
                             || vision.VisionDotCrouch < 0f
                             || vision.VisionDotCrawl < 0f
                             || vision.PhysObjectVisionDot < 0f;
            if (stillWide)
            {
                Plugin.Log?.LogWarning(
                    "[Evoker] 视野 Dot 仍是负数（全向感知）—— prefab `Enemy - Evoker` 的 `Controller > Enemy Vision` " +
                    $"没配（基线 Bomb 是四个 -1）。G2 期望 Standing/Crouch/Crawl = 0.4/0.6/0.9、PhysObjectVisionDot = 0.4；" +
                    $"当前 = {vision.VisionDotStanding:F2}/{vision.VisionDotCrouch:F2}/" +
                    $"{vision.VisionDotCrawl:F2}/{vision.PhysObjectVisionDot:F2}。");
            }
            else
            {
                Plugin.Debug($"[Evoker] 视野 Dot（来自 prefab）：{vision.VisionDotStanding:F2}/" +
                             $"{vision.VisionDotCrouch:F2}/{vision.VisionDotCrawl:F2}，物理对象 = {vision.PhysObjectVisionDot:F2}");
            }
        }

        // ------------------------------------------------------------------
        // 原版近身攻击碰撞体关闭
        // ------------------------------------------------------------------
        /// <summary>关闭身体上的原版近身攻击碰撞器：
        /// 从 EnemyParent 起扫描全部 HurtCollider，组件、节点与同一节点上的 Collider 一并关闭。</summary>
        private void DisableLegacyHurtCollider()
        {
            Transform root = _parent != null ? _parent.transform : transform;
            // Includes inactive children, so hurt colliders already hidden in the prefab are still
            // turned off at the component level.
            HurtCollider[] hurts = root.GetComponentsInChildren<HurtCollider>(true);

            int closedComponents = 0;

            foreach (HurtCollider hc in hurts)
            {
                if (hc == null) continue;

                // 1. 组件 enabled=false
                hc.enabled = false;

                // 2. 节点 inactive
                hc.gameObject.SetActive(false);
                closedComponents++;

                // 3. 同一节点上的 Collider 也 enabled=false
                Collider[] own = hc.GetComponents<Collider>();
                foreach (Collider c in own)
                {
                    c.enabled = false;
                }
            }

            if (closedComponents == 0)
            {
                Plugin.Log?.LogWarning(
                    "[Evoker] 找不到任何 HurtCollider（预期是 Enable/Visuals 下的 Hurt Collider 节点）：" +
                    "G1 第 4 条要求它 inactive 且组件 / 专用 Collider 都取消 enabled，GUI 里请核对。");
                return;
            }

            Plugin.Debug($"[Evoker] 已关闭 {closedComponents} 个原版 HurtCollider（含同一节点上的专用 Collider）。");
        }

        // ------------------------------------------------------------------
        // 原版音效静音
        // ------------------------------------------------------------------
        /// <summary>
        /// 静音 `EnemyBombThrowerAnim` 与 `EnemyBombThrowerHead` 上每个 `Sound` 字段：
        /// 只把 `Sounds` 置为空数组，不动其它设置。
        /// </summary>
        private void MuteLegacySounds()
        {
            // 从 EnemyBombThrower 拿 Anim，拿不到再在子物体里找
            EnemyBombThrowerAnim anim = _bomb != null ? _bomb.anim : null;
            // Falls back to searching children, inactive ones included, when the controller's anim
            // reference is empty.
            if (anim == null) anim = GetComponentInChildren<EnemyBombThrowerAnim>(true);
            if (anim == null)
            {
                Plugin.Log?.LogWarning("[Evoker] 找不到 EnemyBombThrowerAnim：无法静音原版炸弹音（T1）。");
                return;
            }

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Reflection over public and non-public instance fields finds every Sound on the
            // component without naming the fields.
            FieldInfo[] fields = typeof(EnemyBombThrowerAnim).GetFields(flags);
            int muted = MuteSoundFields(anim, fields);

            // Head 层
            EnemyBombThrowerHead head = _bomb != null ? _bomb.head : null;
            if (head != null)
            {
                muted += MuteSoundFields(head, typeof(EnemyBombThrowerHead).GetFields(flags));
            }

            if (muted > 0)
                Plugin.Debug($"[Evoker] 已静音 {muted} 条原版炸弹音（清空 Sound.Sounds）。");
        }

        private static int MuteSoundFields(object target, FieldInfo[] fields)
        {
            if (target == null || fields == null) return 0;
            int muted = 0;
            for (int i = 0; i < fields.Length; i++)
            {
                // Matches the exact field type only; fields typed as a subclass of Sound or as
                // arrays of Sound are left alone.
                if (fields[i].FieldType != typeof(Sound)) continue;
                Sound s = fields[i].GetValue(target) as Sound;
                if (s == null) continue;
                // Already-empty arrays are skipped so the count reports only newly muted fields; a
                // null Sounds array is replaced as well.
                if (s.Sounds != null && s.Sounds.Length == 0) continue;   // 已被静音
                s.Sounds = new AudioClip[0];
                muted++;
            }
            return muted;
        }

        // ------------------------------------------------------------------
        // 原版粒子停用 + anim 数组清空
        // ------------------------------------------------------------------
        /// <summary>
        /// 初始化时一次性停播原版传送 / 头部分离 / 死亡粒子并关闭其节点，
        /// 再清空 anim 上对应数组，使原版路径不再启用这些粒子。
        /// </summary>
        private void SuppressLegacyParticles()
        {
            EnemyBombThrowerAnim anim = _bomb != null ? _bomb.anim : null;
            if (anim == null) anim = GetComponentInChildren<EnemyBombThrowerAnim>(true);
            if (anim == null) return;

            // Each system is stopped with clear and deactivated before the arrays are emptied, so
            // particles already playing disappear and the anim's arrays hold nothing left to play.
            int stopped = 0;
            stopped += StopAll(anim.teleportParticles);
            stopped += StopAll(anim.headDetachParticles);
            stopped += StopAll(anim.deathParticles);

            // 清空数组
            anim.teleportParticles = new ParticleSystem[0];
            anim.headDetachParticles = new ParticleSystem[0];
            anim.deathParticles = new ParticleSystem[0];

            if (stopped > 0)
                Plugin.Debug($"[Evoker] 已停掉 {stopped} 个原版炸弹粒子并清空 anim 的粒子数组。");
        }

        private static int StopAll(ParticleSystem[] systems)
        {
            // Null arrays and null entries are skipped, so the count covers only systems actually
            // stopped.
            if (systems == null) return 0;
            int n = 0;
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem ps = systems[i];
                if (ps == null) continue;
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ps.gameObject.SetActive(false);
                n++;
            }
            return n;
        }

        // ------------------------------------------------------------------
        // 原版头部状态复位
        // ------------------------------------------------------------------
        /// <summary>
        /// 把原版头部复位：headGrown 强制为 true，头部碰撞体保持激活，
        /// 头部状态回到正常位。
        /// </summary>
        private void ResetLegacyHead()
        {
            // Runs at init and on every spawn, so the base enemy's head logic starts each spawn
            // grown, with its collider active and its state Normal.
            if (_bomb == null) return;

            // headGrown 强制为 true
            if (!_bomb.headGrown)
                _bomb.headGrown = true;

            // HeadCollider 必须保持激活
            if (_bomb.headCollider != null && !_bomb.headCollider.gameObject.activeSelf)
                _bomb.headCollider.gameObject.SetActive(true);

            // 头回到正常位
            EnemyBombThrowerHead head = _bomb.head;
            // UpdateState is called only when the state differs, so no redundant transition is
            // triggered.
            if (head != null && head.currentState != EnemyBombThrowerHead.State.Normal)
                head.UpdateState(EnemyBombThrowerHead.State.Normal);
        }

        // ------------------------------------------------------------------
        // 状态判定与限频
        // ------------------------------------------------------------------
        private bool IsStunned()
        {
            // Either the Enemy's own stun check or a running stun timer counts as stunned.
            if (_enemy == null) return false;
            if (_enemy.IsStunned()) return true;
            return _stunState != null && _stunState.stunTimer > 0f;
        }

        private void WarnThrottled(ref float lastAt, string message)
        {
            // Each caller passes its own timestamp field, so summon, fang and ground warnings
            // throttle independently; a suppressed message is dropped, not queued.
            if (Time.time - lastAt < WarnInterval) return;
            lastAt = Time.time;
            Plugin.Log?.LogWarning(message);
        }
    }
}
