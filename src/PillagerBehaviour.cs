/*
 * Runs a crossbow-style ranged attack on top of an existing bomb-thrower enemy. It reuses that
 * enemy's controller, health, navigation and Photon view, and switches off its melee hurt
 * colliders, sounds, particles and the mesh renderers outside the new model. Each Update drives
 * the visual layer on every peer. Then, only on the master or in single player, it advances a
 * timed reload/ready/fire state machine and sends health and phase snapshots to the other peers. A
 * round starts only while the host controller is in its Throwing or Close state with a live target
 * inside the preferred range, and a shot goes out through PillagerNetwork only after a
 * line-of-sight raycast and an elevation clamp. EnsureInit must succeed before anything else does
 * work, and ResetForSpawn re-arms the per-life state on each enable.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

namespace Illagers
{
    /// <summary>
    /// Isolated Pillager enemy behaviour owned by Illagers.dll.
    ///
    /// 复用 Enable 上的 EnemyBombThrower / Enemy 控制链，
    /// 新增中距离弩状态机、弩箭网络和 GUI 绑定的引用。
    ///
    /// 约定：
    ///   Visuals     - PillagerVisuals 组件（Prefabs/PillagerEnemyVisual）
    ///   Muzzle      - 弩口 Transform；没拖时退回本组件的 Transform
    ///   ArrowPrefab - 箭 Prefab 根
    /// </summary>
    public sealed class PillagerBehaviour : MonoBehaviour
    {
        /// <summary>同 Prefab 上的 PillagerVisuals。表现层唯一入口。</summary>
        [Header("引用")]
        [Tooltip("同 Prefab 上的 PillagerVisuals。表现层唯一入口。")]
        public PillagerVisuals Visuals;
        /// <summary>弩口。出射点沿它的 +Z（Scene 轴向核实，不凭模型命名猜）。</summary>
        [Tooltip("弩口。出射点沿它的 +Z（Scene 轴向核实，不凭模型命名猜，G3 第 5 条）。")]
        public Transform Muzzle;

        /// <summary>
        /// 箭 Prefab 根（Prefabs/PillagerArrow.prefab）。网络服务也从同一资产取，不能只在主机运行期临时找。
        /// </summary>
        [Tooltip("箭 Prefab 根（Prefabs/PillagerArrow.prefab）。网络服务也从同一资产取，不能只在主机运行期临时找。")]
        public GameObject ArrowPrefab;

        /// <summary>本 Pillager 是否由本机权威运行（主机或单机）。每帧刷新。</summary>
        private bool _isAuthority = false;
        /// <summary>
        /// Exposes the value cached at the top of each Update, so code that reads it before this
        /// component's first Update sees false.
        /// </summary>
        public bool IsAuthority => _isAuthority;

        /// <summary>状态机当前阶段。只被权威端推进，客户端永远看到 None。</summary>
        private PillagerWeaponPhase _phase = PillagerWeaponPhase.None;
        /// <summary>
        /// Besides staying None on non-authority peers, the phase returns to None on spawn, on
        /// cancel, on exit cleanup and after a successful shot.
        /// </summary>
        public PillagerWeaponPhase Phase => _phase;

        /// <summary>装填阶段的 0→1 进度，供动画/诊断读（弯弓进度）。取并集：Reloading 和 Ready。</summary>
        public float PhaseProgress01
        {
            get
            {
                // Reloading measures from _roundStartAt and Ready measures from _readyAt, each
                // divided by its tuned duration with a 0.01 s floor so a zero duration cannot
                // divide by zero. Example: with ReloadDuration 3 and a round begun at t=10, t=11.5
                // gives 0.5; in Ready with ReadyDelay 1 and _readyAt 13, t=13.25 gives 0.25.
                switch (_phase)
                {
                    case PillagerWeaponPhase.Reloading:
                        return Mathf.Clamp01((Time.time - _roundStartAt) / Mathf.Max(0.01f, PillagerTuning.ReloadDuration));
                    case PillagerWeaponPhase.Ready:
                        return Mathf.Clamp01((Time.time - _readyAt) / Mathf.Max(0.01f, PillagerTuning.ReadyDelay));
                    default:
                        return 0f;
                }
            }
        }

        /// <summary>单调递增的发射序号，随事件广播（日志里可追同一发）。</summary>
        private int _shotSequence = 0;
        /// <summary>
        /// Restarts at 0 on each ResetForSpawn and advances only after PillagerNetwork.RaiseShot
        /// reports success, so a failed broadcast reuses the same number on the next attempt.
        /// </summary>
        public int ShotSequence => _shotSequence;

        /// <summary>每次 OnEnable/重生递增，拒绝上一次生命周期的旧事件。</summary>
        private int _spawnGeneration = 0;
        /// <summary>
        /// Sent with every phase and shot broadcast; ResetForSpawn increments it, so each enable
        /// carries a new value.
        /// </summary>
        internal int SpawnGeneration => _spawnGeneration;

        /// <summary>射线遮挡判定的共享缓冲（零分配）。</summary>
        private readonly RaycastHit[] _occlusionBuffer = new RaycastHit[OcclusionBufferSize];
        /// <summary>
        /// A const may be declared after the buffer that uses it. When a raycast fills all 32
        /// slots, MuzzlePathClear treats the path as blocked because hits beyond the buffer are
        /// unknown.
        /// </summary>
        private const int OcclusionBufferSize = 32;

        // ---- 本 Pillager 捆绑的手柄碰撞体。射线遮挡判定按名字放行它。 ----
        private const string HealthGrabColliderName = "Health Grab";

        // ---- 与原版同 Prefab 的登场组件（GetComponent 取，不找子节点名）----
        private EnemyBombThrower      _bomb;
        /// <summary>
        /// _enemy falls back to a parent lookup, and EnsureInit disables this component if _bomb,
        /// _enemy or _parent is missing; _health, _stunState, _photonView and _navMesh may stay
        /// null, and the code reading them checks for that.
        /// </summary>
        private Enemy                 _enemy;
        private EnemyParent           _parent;
        private EnemyHealth           _health;
        private EnemyStateStunned     _stunState;
        private PhotonView            _photonView;
        /// <summary>导航组件。只读 Agent.velocity 决定行走动画，不参与移动。</summary>
        private EnemyNavMeshAgent     _navMesh;

        /// <summary>
        /// _initDone is set before any lookup, so a failed init is not retried: later Awake,
        /// OnEnable and Update calls get the cached false.
        /// </summary>
        private bool   _initDone = false;
        private bool   _initOk   = false;

        // ---- 装填/发射时序（权威可读）。真相源走 Time.time ----
        private float        _roundStartAt  = 0f;   // 本轮开始装填
        /// <summary>
        /// One round's timeline: BeginRound sets all three times, TickReloading compares Time.time
        /// against _readyAt and _fireAt, and ClearRoundState zeroes them.
        /// </summary>
        private float        _readyAt       = 0f;   // 装好
        private float        _fireAt        = 0f;   // 击发（= _readyAt + 蓄弓时长）
        /// <summary>
        /// The player the round began on; TickReloading cancels the round when the controller's
        /// current target differs from it.
        /// </summary>
        private PlayerAvatar _roundTarget   = null;

        // ---- 弩机记忆：装好待击的一发。取消装填不再扔掉它 ----
        // 触发器是"装填完成"，不是"成功出手"：出手前目标被掩、目标死亡/消失都会
        // 走取消分支，而已经装好的弩机不退弹。
        private bool   _boltLoaded = false;

        // ---- 幂等退场清理 ----
        private bool _exitCleanupDone = false;

        // ---- 目标距离（供日志和射击带门禁读）----
        private float _lastTargetDistance = 0f;

        // ---- 身份自检：OnEnable 时 PhotonView.IsMine 只报告服务器所有权，不能拿它判权威 ----
        private bool _authorityChecked = false;

        // --- 视效层 ---
        private bool _hurtVoiceBound = false;
        /// <summary>
        /// Makes CollectLegacyVisuals run at most once, so renderers are gathered only at init and
        /// not again on later respawns.
        /// </summary>
        private bool _legacyVisualsCollected = false;

        // === 消失收尾 ===
        private const float DespawnDelay = 1.17f;
        /// <summary>
        /// Seconds UpdateDespawn waits after the enemy enters the Despawning state before it calls
        /// EnemyParent.Despawn itself.
        /// </summary>
        private bool  _despawning    = false;
        /// <summary>
        /// _despawning marks that the countdown is armed; _despawnTimer holds the seconds left.
        /// </summary>
        private float _despawnTimer  = 0f;

        // === 闲置语音 ===
        private float _idleVoiceTimer = 0f;

        /// <summary>
        /// Lookup helpers for code that holds the host controller or its anim/head parts; each
        /// returns null for a null argument or when no PillagerBehaviour sits on the controller's
        /// GameObject.
        /// </summary>
        internal static PillagerBehaviour FindOn(EnemyBombThrower bomb)
        {
            return bomb == null ? null : bomb.GetComponent<PillagerBehaviour>();
        }

        internal static PillagerBehaviour FindOnAnim(EnemyBombThrowerAnim anim)
        {
            return anim == null ? null : FindOn(anim.controller);
        }

        internal static PillagerBehaviour FindOnHead(EnemyBombThrowerHead head)
        {
            return head == null ? null : FindOn(head.controller);
        }

        /// <summary>
        /// Read from the config entry on each access, so a changed value takes effect on the next
        /// CanEngage check.
        /// </summary>
        private static float PreferredDistance => IllagerConfig.PillagerPreferredDistance.Value;

        private void Awake()
        {
            EnsureInit();
        }

        private void OnEnable()
        {
            // Awake has already run EnsureInit, so this returns the cached result; on success the
            // per-life state is re-armed every time the object is enabled.
            if (!EnsureInit()) return;
            ResetForSpawn();
        }

        private void OnDisable()
        {
            // A component whose init failed has nothing to clean up. _exitCleanupDone, cleared by
            // ResetForSpawn, stops repeated disables within one life from cancelling twice.
            if (!_initOk) return;
            EnterExitCleanup("退场/失活");
        }

        private void OnDestroy()
        {
            if (_health != null && _hurtVoiceBound)
            {
                // Removes exactly the two listeners BindHealthVoices added, so EnemyHealth events
                // no longer call back into a destroyed component.
                _health.onHurt?.RemoveListener(OnHurtVoice);
                _health.onDeath?.RemoveListener(OnDeathVoice);
                _hurtVoiceBound = false;
            }
        }

        private void Update()
        {
            if (!EnsureInit()) return;

            // Recomputed every frame rather than cached at enable, so the authority layer follows
            // SemiFunc's current answer.
            _isAuthority = SemiFunc.IsMasterClientOrSingleplayer();

            // 身份自检只做一次，写入调试日志
            if (!_authorityChecked && _photonView != null)
            {
                // The flag is set before logging so the self-check runs once per component, not
                // once per spawn.
                _authorityChecked = true;
                Plugin.Debug($"[Pillager] 权威自检：IsMasterClientOrSingleplayer={_isAuthority}，" +
                             $"PhotonView.IsMine={_photonView.IsMine}，ViewID={_photonView.ViewID}");
            }

            // ---- 第 1 层：视效与权威无关，每帧两端都跑 ----
            UpdateMovingVisual();
            UpdateIdleVoice(Time.deltaTime);
            // Sits in the every-peer layer but returns at once on non-authority peers.
            UpdateDespawn();

            // Everything below changes gameplay state or sends network traffic, so non-authority
            // peers stop here.
            if (!_isAuthority) return;

            // ---- 第 2 层：仅权威端，在 Update 中执行 ----
            EnsureMaxHealth();
            // The configured max is applied before broadcasting, so a config change reaches
            // clients in the same frame's snapshot.
            SyncHealthToClients();

            // The weapon tick runs before the visual push and the phase broadcast, so both see the
            // phase after this frame's transitions.
            TickReloading();

            // 装填相位在权威端逐帧推给表现层（弯弓进度）；客户端看到 None、进度 0
            PushPhaseToVisuals();

            // 相位变化才广播
            SyncPhaseIfChanged();
        }

        /// <summary>权威端：阶段相位与最后广播值不同则广播一次。客户端靠这条事件画蓄弓/重置。</summary>
        private void SyncPhaseIfChanged()
        {
            // Compares against the last broadcast value rather than last frame's, so a phase that
            // changes and changes back between checks sends nothing. Progress is sampled only at
            // the moment of change; this path gives clients no per-frame progress.
            if (_phase == _lastSyncedPhase) return;
            _lastSyncedPhase = _phase;
            PillagerNetwork.RaisePhase(OwnerTag(), _spawnGeneration, _phase, PhaseProgress01);
        }

        // ------------------ 移动判定（防抖）------------------
        //
        // Agent.velocity 能体现绕障、出生、退场位移。阈值 0.2 m/s 吸收路径重算带来的
        // 短促抖动，宁可让跑步腿慢少许半周期也不闪烁。

        private void UpdateMovingVisual()
        {
            // 0.04 is the squared speed threshold, i.e. 0.2 m/s; comparing sqrMagnitude avoids a
            // square root. A missing or disabled agent counts as not moving.
            bool moving = _navMesh != null
                       && _navMesh.Agent != null
                       && _navMesh.Agent.enabled
                       && _navMesh.Agent.velocity.sqrMagnitude > 0.04f;
            Visuals?.SetMoving(moving);
        }

        // ------------------ 视效：闲置语音 ------------------

        private void UpdateIdleVoice(float dt)
        {
            // Dead, unspawned or stunned enemies hold the timer at 0, so the first eligible frame
            // afterwards plays an Idle line at once and then draws a fresh random interval.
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
            _idleVoiceTimer = UnityEngine.Random.Range(PillagerTuning.IdleVoiceIntervalMin, PillagerTuning.IdleVoiceIntervalMax);
            Visuals?.PlayVoice(PillagerVoice.Idle);
        }

        /// <summary>OnEnable/重生时把弩状态机、弩机记忆、原版头部和血量广播标记一起重置。</summary>
        internal void ResetForSpawn()
        {
            // Clears the round and the loaded bolt; unlike CancelRound, a respawn does discard a
            // bolt that was already loaded.
            _phase               = PillagerWeaponPhase.None;
            _shotSequence        = 0;
            _roundTarget         = null;
            _boltLoaded          = false;
            _roundStartAt        = 0f;
            _readyAt             = 0f;
            _fireAt              = 0f;
            // Cleared so the OnDisable that ends this life runs EnterExitCleanup again.
            _exitCleanupDone     = false;
            _lastTargetDistance  = 0f;
            // The increment makes the generation sent with later phase and shot broadcasts differ
            // from the previous life's.
            _spawnGeneration++;
            // Resetting the last-sent phase to None means the first non-None phase after respawn
            // is broadcast.
            _lastSyncedPhase     = PillagerWeaponPhase.None;

            // Seeds the idle countdown so an already-spawned enemy does not speak on its first
            // frame; the Update guards still zero it while it is unspawned.
            _idleVoiceTimer = UnityEngine.Random.Range(PillagerTuning.IdleVoiceIntervalMin, PillagerTuning.IdleVoiceIntervalMax);

            // 原版重生接力：头部状态归位（头部状态机回 Idle）。
            ResetLegacyHead();

            // The -1 sentinel differs from the snapshots normally recorded, so the next authority
            // frame treats health as changed and sends it.
            _lastHealthMax = -1;
            _lastHealthCurrent = -1;

            // The authority applies the configured max and calls EnemyHealth.OnSpawn. A spawned
            // multiplayer client instead asks the master through RequestSyncRPC, which clears the
            // master's sentinels so its next Update resends health.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                EnsureMaxHealth();
                _health?.OnSpawn();
            }
            else if (SemiFunc.IsMultiplayer()
                     && _photonView != null
                     && _parent != null
                     && _parent.Spawned)
            {
                _photonView.RPC(nameof(RequestSyncRPC), RpcTarget.MasterClient);
            }

            Visuals?.ResetForSpawn();
        }

        // ------------------ 初始化（只取组件引用，不订阅原版事件）------------------

        /// <summary>
        /// 组件初始化。幂等。
        ///
        /// 这里不订阅 EnemyBombThrower 的任何事件——原版原样跑，避免循环。
        /// </summary>
        private bool EnsureInit()
        {
            if (_initDone) return _initOk;
            _initDone = true;

            _bomb       = GetComponent<EnemyBombThrower>();
            _enemy      = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
            _parent     = GetComponentInParent<EnemyParent>();
            _health     = GetComponent<EnemyHealth>();
            _stunState  = GetComponent<EnemyStateStunned>();
            _navMesh    = GetComponent<EnemyNavMeshAgent>();

            // Missing any of these three is fatal: the component disables itself and returns
            // false, which also stops OnEnable from calling ResetForSpawn.
            if (_bomb == null || _enemy == null || _parent == null)
            {
                Plugin.Log?.LogWarning("[Pillager] PillagerBehaviour 必须与 EnemyBombThrower / Enemy 同挂 Enable/Controller，并通过父物体找到 EnemyParent。组件已停用，不做半死不活的静默运行。");
                _initOk = false;
                enabled = false;
                return false;
            }

            // Prefers the Enemy's PhotonView and falls back to one on this GameObject. It may stay
            // null, which skips health RPCs and makes OwnerTag use the enemy index.
            _photonView = _enemy.PhotonView != null ? _enemy.PhotonView : GetComponent<PhotonView>();

            // A missing Visuals, Muzzle or ArrowPrefab only logs a warning; init still succeeds.
            if (Visuals == null)
                Plugin.Log?.LogWarning("[Pillager] PillagerVisuals 未拖引用：动画与语音全部静默跳过。GUI 里请把同 Prefab 上的 PillagerVisuals 拖到 Visuals 字段（G2 第 2 条）。");
            if (Muzzle == null)
                Plugin.Log?.LogWarning("[Pillager] Muzzle 未拖引用：出射点会退回本组件 Transform，箭可能从身体里出生。");
            // The prefab is handed to PillagerNetwork on every peer that initialises, not only on
            // the authority.
            if (ArrowPrefab == null)
                Plugin.Log?.LogWarning("[Pillager] ArrowPrefab 未拖引用：无法发射（G5 第 5 条）。");
            else
                PillagerNetwork.SetArrowPrefab(ArrowPrefab);

            // These suppression steps run once, in this order, at init; only the head reset
            // repeats per spawn. CollectLegacyVisuals comes last and reads Visuals to exclude the
            // new model's renderers.
            VerifyVisionDots();
            DisableLegacyHurtCollider();
            MuteLegacySounds();
            SuppressLegacyParticles();
            ResetLegacyHead();
            BindHealthVoices();
            CollectLegacyVisuals();

            _initOk = true;
            Plugin.Log?.LogInfo("[Pillager] 初始化完成：" + PillagerTuning.RhythmPreview());
            return true;
        }

        /// <summary>
        /// 读原版视野组件的配置值自检（不改）。
        ///
        /// 负数 Dot 会让 Pillager 全向感知，表现就是"绕后也被发现"。
        /// 正确的值应在 prefab `Enemy - Pillager` 的 `Controller > Enemy Vision` 上配置，
        /// 代码不注入，Inspector 是权威来源。
        ///
        /// 这里做的是启动时自检，只写日志，目的是
        /// 能一眼看出"是配置问题还是代码问题"。
        /// </summary>
        private void VerifyVisionDots()
        {
            // Only reads and logs: a negative dot on any of the four fields triggers the warning
            // and skips the debug summary.
            var vision = GetComponent<EnemyVision>();
            if (vision == null)
            {
                Plugin.Log?.LogWarning("[Pillager] 找不到 EnemyVision：无法核对视野配置。");
                return;
            }

            bool anyNegative =
                vision.VisionDotStanding  < 0f ||
                vision.VisionDotCrouch    < 0f ||
                vision.VisionDotCrawl     < 0f ||
                vision.PhysObjectVisionDot < 0f;

            if (anyNegative)
            {
                Plugin.Log?.LogWarning(
                    $"[Pillager] 视野 Dot 仍是负数（全向感知）—— prefab `Enemy - Pillager` 的 " +
                    $"`Controller > Enemy Vision` 没配。应为 Standing/Crouch/Crawl = 0.4/0.5/0.7、" +
                    $"PhysObjectVisionDot = 0.1；" +
                    $"当前 = {vision.VisionDotStanding:F2}/{vision.VisionDotCrouch:F2}/" +
                    $"{vision.VisionDotCrawl:F2}/{vision.PhysObjectVisionDot:F2}。");
                return;
            }

            Plugin.Debug($"[Pillager] 视野 Dot（来自 prefab）：" +
                         $"{vision.VisionDotStanding:F2}/{vision.VisionDotCrouch:F2}/" +
                         $"{vision.VisionDotCrawl:F2}，物理对象 = {vision.PhysObjectVisionDot:F2}");
        }

        /// <summary>关原版近战伤害体，防止"换皮攻击"。</summary>
        private void DisableLegacyHurtCollider()
        {
            // Searches from the EnemyParent root with inactive objects included, so hurt colliders
            // anywhere in the enemy hierarchy are found.
            Transform search = _parent != null ? _parent.transform : transform;
            var hurts = search.GetComponentsInChildren<HurtCollider>(true);
            int killed = 0;
            for (int i = 0; i < hurts.Length; i++)
            {
                var h = hurts[i];
                // Disables the component, deactivates its object and disables every Collider on
                // it, so reactivating the object alone still leaves the colliders off.
                h.enabled = false;
                h.gameObject.SetActive(false);
                killed++;
                var cols = h.GetComponents<Collider>();
                for (int k = 0; k < cols.Length; k++) cols[k].enabled = false;
            }
            // Finding none is only a warning; init continues.
            if (killed == 0)
                Plugin.Log?.LogWarning("[Pillager] 找不到任何 HurtCollider（预期在 Enable/Visuals/Hurt Collider）：原版近战伤害体可能仍然生效，GUI 里请核对这个节点。");
            else
                Plugin.Debug($"[Pillager] 已关闭 {killed} 个原版近战 HurtCollider（含其专用 Collider）。");
        }

        // ------------------ 视效：静音/停粒子/头部复位 ------------------

        private void MuteLegacySounds()
        {
            var anim = _bomb != null ? _bomb.anim : null;
            if (anim == null) anim = GetComponentInChildren<EnemyBombThrowerAnim>(true);
            if (anim == null) return;
            // Reflection over public and non-public instance fields reaches every Sound the anim
            // component holds without naming them; the type check is exact, so fields of derived
            // Sound types are skipped.
            var fields = typeof(EnemyBombThrowerAnim).GetFields(
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            int muted = 0;
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].FieldType != typeof(Sound)) continue;
                var s = fields[i].GetValue(anim) as Sound;
                if (s == null) continue;
                // An already-empty array is not counted; a null Sounds array falls through and is
                // replaced with an empty one.
                if (s.Sounds != null && s.Sounds.Length == 0) continue;   // 已经是空的
                s.Sounds = new AudioClip[0];
                muted++;
            }
            if (muted > 0)
                Plugin.Debug($"[Pillager] 已静音 {muted} 条原版炸弹音（清空 Sound.Sounds）。");
        }

        private void SuppressLegacyParticles()
        {
            var anim = _bomb != null ? _bomb.anim : null;
            if (anim == null) anim = GetComponentInChildren<EnemyBombThrowerAnim>(true);
            if (anim == null) return;
            // Stops and deactivates the systems, then swaps the anim's arrays for empty ones, so
            // anything that later iterates those arrays finds nothing to replay.
            int stopped = 0;
            stopped += StopAll(anim.teleportParticles);
            stopped += StopAll(anim.headDetachParticles);
            stopped += StopAll(anim.deathParticles);
            anim.teleportParticles = new ParticleSystem[0];
            anim.headDetachParticles = new ParticleSystem[0];
            anim.deathParticles = new ParticleSystem[0];
            if (stopped > 0)
                Plugin.Debug($"[Pillager] 已停掉 {stopped} 个原版炸弹粒子并清空 anim 的粒子数组。");
        }

        private static int StopAll(ParticleSystem[] systems)
        {
            // A null array counts as 0 and null entries are skipped without counting; passing true
            // also stops and clears child systems.
            if (systems == null) return 0;
            int n = 0;
            for (int i = 0; i < systems.Length; i++)
            {
                var ps = systems[i];
                if (ps == null) continue;
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ps.gameObject.SetActive(false);
                n++;
            }
            return n;
        }

        /// <summary>
        /// 把原版"头已经被炸飞"的状态归位，三件事：
        ///   1. `_bomb.headGrown` 设回 true。
        ///   2. `_bomb.headCollider` 重新激活。
        ///   3. `_bomb.head` 的头部状态机回 Idle。
        /// </summary>
        private void ResetLegacyHead()
        {
            // Each of the three writes happens only when the value differs, so calling this at
            // init and again on every spawn changes nothing when the head is already in place.
            if (_bomb == null) return;
            if (!_bomb.headGrown)
                _bomb.headGrown = true;
            if (_bomb.headCollider != null && !_bomb.headCollider.gameObject.activeSelf)
                _bomb.headCollider.gameObject.SetActive(true);
            var head = _bomb.head;
            if (head != null && head.currentState != EnemyBombThrowerHead.State.Idle)
                head.UpdateState(EnemyBombThrowerHead.State.Idle);
        }

        private void BindHealthVoices()
        {
            // The flag is set before subscribing, so a second call adds no duplicate listeners;
            // missing UnityEvents are created first so AddListener has a target.
            if (_hurtVoiceBound || _health == null) return;
            _hurtVoiceBound = true;
            if (_health.onHurt == null) _health.onHurt = new UnityEvent();
            _health.onHurt.AddListener(OnHurtVoice);
            if (_health.onDeath == null) _health.onDeath = new UnityEvent();
            _health.onDeath.AddListener(OnDeathVoice);
        }

        private void OnHurtVoice()
        {
            Visuals?.PlayVoice(PillagerVoice.Hurt);
            Visuals?.FlashHurt();
        }

        private void OnDeathVoice()
        {
            Visuals?.PlayVoice(PillagerVoice.Death);
        }

        internal bool FireLocked
        {
            get
            {
                // True on the authority while Ready, from FireLockSeconds before _fireAt onward,
                // including overdue frames. Example: _fireAt 14.0 and FireLockSeconds 0.3 give
                // true from t=13.7.
                if (!_isAuthority || _phase != PillagerWeaponPhase.Ready) return false;
                return _fireAt - Time.time <= PillagerTuning.FireLockSeconds;
            }
        }

        private int OwnerTag()
        {
            // A positive ViewID is preferred; a missing view or a non-positive ID falls back to a
            // tag derived from the enemy index, or from -1 when there is no Enemy.
            int tag = _photonView != null ? _photonView.ViewID : -1;
            if (tag > 0) return tag;
            return PillagerNetwork.OwnerTagFromEnemyIndex(_enemy != null ? SemiFunc.EnemyGetIndex(_enemy) : -1);
        }

        /// <summary>
        /// 退场状态下原版 Animator 已关、EventDespawn 不会触发：延时后补一次 Despawn。
        /// </summary>
        private void UpdateDespawn()
        {
            // Leaving the Despawning state disarms any pending countdown.
            if (!_isAuthority || _enemy == null) return;

            if (_enemy.CurrentState != EnemyState.Despawning)
            {
                if (_despawning)
                {
                    _despawning   = false;
                    _despawnTimer = 0f;
                }
                return;
            }

            var parent = _enemy.EnemyParent;
            if (parent == null) return;

            // The arming frame does not count down, so the call lands at least DespawnDelay after
            // the first Despawning frame.
            if (!_despawning)
            {
                _despawning   = true;
                _despawnTimer = DespawnDelay;
            }
            else
            {
                _despawnTimer -= Time.deltaTime;
                if (_despawnTimer > 0f) return;

                // The flag clears before the checks. If the enemy is still Despawning next frame,
                // the countdown re-arms, so another Despawn follows after a further DespawnDelay
                // while it stays Spawned with health.
                _despawning = false;
                if (!parent.Spawned) return;
                if (_health != null && _health.healthCurrent <= 0) return;

                Plugin.Debug("[Pillager] 到点补一次 EnemyParent.Despawn()（原版 Animator 已关，EventDespawn 不会触发）");
                parent.Despawn();
            }
        }

        // ----------------------------------- 视效：骨架显隐 -----------------------------------

        /// <summary>记录原版视觉物件。MeshRenderer 是唯一压制对象，绝不碰 SkinnedMeshRenderer。</summary>
        private void CollectLegacyVisuals()
        {
            if (_legacyVisualsCollected) return;
            _legacyVisualsCollected = true;
            // Falls back to the root of this transform when no EnemyParent exists; inactive
            // renderers are included.
            Transform search = _parent != null ? _parent.transform : transform.root;
            if (search == null) return;
            // Renderers under the Visuals ModelAnimator belong to the new model and are excluded.
            // If Visuals or its animator is missing, nothing is excluded and every MeshRenderer
            // found is suppressed.
            Transform legacyBoneRoot =
                Visuals != null && Visuals.ModelAnimator != null
                    ? Visuals.ModelAnimator.transform
                    : null;
            var mrs = search.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < mrs.Length; i++)
            {
                var mr = mrs[i];
                if (mr == null) continue;
                if (legacyBoneRoot != null &&
                    (mr.transform == legacyBoneRoot || mr.transform.IsChildOf(legacyBoneRoot)))
                    continue;      // 自己生成的整只弓手模型
                _legacyRenderers.Add(mr);
                // Objects that were already inactive are remembered so LateUpdate keeps them
                // inactive; active ones only have their renderer disabled.
                if (!mr.gameObject.activeSelf) _legacyHiddenObjects.Add(mr.gameObject);
            }
            Plugin.Debug($"[Pillager] 原版美术压制：采集到 {_legacyRenderers.Count} 个渲染器，" +
                         $"其中 {_legacyHiddenObjects.Count} 个是本来就失活的部件。");
        }

        /// <summary>强制原版美术保持不可见（这里反复强制是防原版动画/事件再把它点亮）。</summary>
        private void EnforceLegacyVisualsHidden()
        {
            // Destroyed entries compare as null and are skipped; a write happens only when
            // something was switched back on.
            for (int i = 0; i < _legacyRenderers.Count; i++)
            {
                var mr = _legacyRenderers[i];
                if (mr != null && mr.enabled) mr.enabled = false;
            }
            for (int i = 0; i < _legacyHiddenObjects.Count; i++)
            {
                var go = _legacyHiddenObjects[i];
                if (go != null && go.activeSelf) go.SetActive(false);
            }
        }

        private void LateUpdate()
        {
            // LateUpdate runs after Update and after Unity evaluates animations, so renderers
            // re-enabled by legacy animation or events during the frame are switched off again
            // before rendering. It runs on every peer, regardless of authority.
            if (_legacyRenderers.Count == 0 && _legacyHiddenObjects.Count == 0) return;
            EnforceLegacyVisualsHidden();
        }

        // ------------------ 游戏逻辑：血量 ------------------

        /// <summary>只改写基础 `EnemyHealth.health`；本 mod 不碰 Enemy 阶段缩放字段。</summary>
        private void EnsureMaxHealth()
        {
            // Runs each authority frame and writes only when the configured value differs;
            // healthCurrent is not touched here.
            int desiredHealth = IllagerConfig.PillagerHealth.Value;
            if (_health == null || _health.health == desiredHealth) return;
            Plugin.Log?.LogInfo($"[Pillager] EnemyHealth.health {_health.health} → {desiredHealth}" +
                $"（来源：配置项 PillagerHealth）");
            _health.health = desiredHealth;
        }

        /// <summary>
        /// 权威端把当前血量快照广播给其他客户端。
        /// EnemyHealth 的字段是本地的，不走 Photon 自动同步。
        /// 每 Update 帧独立判值，确保血量靠近 0 时不漏末段小步扣减。
        /// </summary>
        private void SyncHealthToClients()
        {
            // Skipped in single player, without a PhotonView, or without EnemyHealth.
            if (_photonView == null
             || !SemiFunc.IsMultiplayer()
             || _health == null)
                return;

            // Sends only when max or current differs from the last pair sent. Example: a hit
            // taking healthCurrent from 100 to 95 sends one RPC that frame; frames with no change
            // send nothing.
            if (_lastHealthMax == _health.health
             && _lastHealthCurrent == _health.healthCurrent)
                return;

            _lastHealthMax = _health.health;
            _lastHealthCurrent = _health.healthCurrent;

            // Called by name string, which must match the SyncHealthRPC method below.
            _photonView.RPC("SyncHealthRPC", RpcTarget.Others,
                _health.health, _health.healthCurrent);
        }

        [PunRPC]
        private void SyncHealthRPC(int maxHealth, int currentHealth,
            PhotonMessageInfo info = default)
        {
            // Accepted only when SemiFunc.MasterOnlyRPC passes for the sender; the snapshot then
            // overwrites both values outright.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            if (_health == null) return;
            _health.health = maxHealth;
            _health.healthCurrent = currentHealth;
        }

        [PunRPC]
        private void RequestSyncRPC(PhotonMessageInfo info = default)
        {
            // Non-master peers ignore the request. Nothing is sent from here; the reply is the
            // next SyncHealthToClients call, which goes to all other peers, not only the
            // requester.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // 客户端请求血量快照：清掉广播标记，下一帧重新广播。
            _lastHealthMax = -1;
            _lastHealthCurrent = -1;
            Plugin.Debug("[Pillager] 收到血量快照请求，重置广播标记");
        }

        // ------------------ 游戏逻辑：装填 / 发射 ------------------

        /// <summary>
        /// 每帧驱动装填节奏。
        ///
        /// 状态机：None →（目标+状态满足）→ Reloading ─3s→ Ready ─1s→ fire → None
        ///         任一环节失败（失去目标/状态不满足/发射校验失败）→ CancelRound 取消装填。
        /// </summary>
        private void TickReloading()
        {
            // The arrival distance gate applies only when no round is active; once reloading, the
            // round survives the target moving out of range and ends only on the other CanEngage
            // checks.
            float now = Time.time;
            bool requireArrival = (_phase == PillagerWeaponPhase.None);
            if (!CanEngage(out string reason, out var target, requireArrival))
            {
                // Failing checks while idle do nothing. CancelRound keeps _boltLoaded, so a bolt
                // finished earlier survives.
                if (_phase != PillagerWeaponPhase.None)
                    CancelRound(reason);
                return;
            }

            // 换人：废弃本轮并重开
            if (_phase != PillagerWeaponPhase.None && _roundTarget != null && _roundTarget != target)
                CancelRound("目标切换");

            // After a target switch the phase is None here, so a new round starts on the new
            // target in the same frame.
            if (_phase == PillagerWeaponPhase.None)
                BeginRound(now, target);

            // Transitions can chain in one frame because begin, Ready and fire are checked in
            // sequence. Example: ReloadDuration 3 and ReadyDelay 1 with a round begun at t=10 give
            // Ready at t=13 and the shot at t=14.
            if (_phase == PillagerWeaponPhase.Reloading && now >= _readyAt)
            {
                _phase = PillagerWeaponPhase.Ready;
                // The bolt counts as loaded at Ready, not at firing, which lets a later round skip
                // the reload after a cancel.
                _boltLoaded = true;
                Plugin.Debug($"[Pillager] 装填完成 t={now:F2}（t0={_roundStartAt:F2}，" +
                             $"+{PillagerTuning.ReloadDuration:F1}s），待发至 {_fireAt:F2}");
            }

            if (_phase == PillagerWeaponPhase.Ready && now >= _fireAt)
            {
                // TryFire cancels on each of its own failure paths, so the CancelRound in the else
                // branch finds None and returns without logging.
                if (TryFire(now, target))
                {
                    // Only a successful broadcast consumes the bolt.
                    _boltLoaded = false;
                    ClearRoundState();
                }
                else
                {
                    CancelRound("发射前校验未通过");
                }
            }
        }

        /// <summary>开始一段新周期。</summary>
        private void BeginRound(float now, PlayerAvatar target)
        {
            // With a remembered bolt the reload is skipped: the phase goes straight to Ready with
            // _readyAt = now, so PhaseProgress01 starts the draw at 0. Example: a round begun at
            // t=20 fires at t=20+ReadyDelay.
            _roundStartAt = now;
            _roundTarget  = target;
            if (_boltLoaded)
            {
                _readyAt = now;                                        // 记忆生效：装好时刻=蓄弓开始时刻
                _fireAt  = now + PillagerTuning.ReadyDelay;
                _phase   = PillagerWeaponPhase.Ready;
                Plugin.Debug($"[Pillager] 复用已上膛的箭 t={now:F2}，跳过装填，发射 {_fireAt:F2}，" +
                             $"目标={NameOf(target)}，距离={_lastTargetDistance:F2}m");
            }
            else
            {
                // A fresh round fires ReloadDuration + ReadyDelay after it begins.
                _readyAt = now + PillagerTuning.ReloadDuration;
                _fireAt  = _readyAt + PillagerTuning.ReadyDelay;
                _phase   = PillagerWeaponPhase.Reloading;
                Plugin.Debug($"[Pillager] 装填开始 t={now:F2}，装好 {_readyAt:F2}，发射 {_fireAt:F2}，" +
                             $"目标={NameOf(target)}，距离={_lastTargetDistance:F2}m");
            }
        }

        /// <summary>
        /// 中止本轮装填（状态被眩晕 / 目标失活 / 脱出射击带 / 权威失效）。
        /// 幂等：相位已是 None 时不打日志。
        /// </summary>
        private void CancelRound(string reason)
        {
            // Clears the timing and the target but leaves _boltLoaded as it is.
            if (_phase == PillagerWeaponPhase.None) return;
            Plugin.Debug($"[Pillager] 取消本轮（{reason}）阶段={_phase}，" +
                         $"已装填 {Time.time - _roundStartAt:F2}s，未发射，目标={NameOf(_roundTarget)}");
            ClearRoundState();
        }

        private void ClearRoundState()
        {
            // Shared end step for a successful shot and for a cancel; it does not touch
            // _boltLoaded or _shotSequence, which the callers handle.
            _phase        = PillagerWeaponPhase.None;
            _roundTarget  = null;
            _roundStartAt = 0f;
            _readyAt      = 0f;
            _fireAt       = 0f;
        }

        /// <summary>
        /// 幂等退场清理。
        ///
        /// _exitCleanupDone 守住重复进入；`_phase` 走 CancelRound，
        /// 幂等由它自己的早退保证（None 时不重复取消、不重复 Log）。
        /// </summary>
        private void EnterExitCleanup(string reason)
        {
            // The visual phase is reset directly, even on non-authority peers where CancelRound
            // finds None; no phase broadcast is sent from here.
            if (_exitCleanupDone) return;
            _exitCleanupDone = true;

            if (_phase != PillagerWeaponPhase.None) CancelRound(reason);
            Visuals?.SetPhase(PillagerWeaponPhase.None, 0f);
        }

        /// <summary>
        /// 校验一次完整的"能不能拉弓"问题。两个调用侧：
        /// - requireArrival=true：开始装填前要求目标在射击带内（PreferredDistance + 0.5m）。
        /// - requireArrival=false：装填中只判目标与状态是否仍然有效，不再卡距离。
        /// </summary>
        private bool CanEngage(out string reason, out PlayerAvatar target, bool requireArrival)
        {
            // Checks run in a fixed order and stop at the first failure, whose reason feeds
            // CancelRound logging; target stays null when a check before TryGetTarget fails.
            reason = null;
            target = null;

            if (_parent != null && !_parent.Spawned)
            {
                reason = "未 Spawn";
                return false;
            }
            if (_health != null && (_health.dead || _health.healthCurrent <= 0))
            {
                reason = "已死亡";
                return false;
            }
            if (_enemy != null && _enemy.CurrentState == EnemyState.Despawning)
            {
                reason = "退场中";
                return false;
            }

            if (IsStunned())
            {
                reason = "被眩晕";
                return false;
            }

            // The host controller's own state gates engagement, and only Throwing or Close
            // qualify; _bomb is non-null because EnsureInit required it.
            var st = _bomb.currentState;
            if (st != EnemyBombThrower.State.Throwing && st != EnemyBombThrower.State.Close)
            {
                reason = "非接敌状态";
                return false;
            }

            if (!TryGetTarget(out target))
            {
                reason = "无有效目标";
                return false;
            }

            // Distance runs from this component's transform to the player root, not from the
            // muzzle, and is cached for logs even when the gate rejects. Example:
            // PreferredDistance 8 and ArrivalTolerance 0.5 let a round start at 8.5 m but not at
            // 8.6 m.
            _lastTargetDistance = Vector3.Distance(target.transform.position, transform.position);
            if (requireArrival && _lastTargetDistance > PreferredDistance + PillagerTuning.ArrivalTolerance)
            {
                reason = "未抵达射击带";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Also refreshes _lastTargetDistance through CanEngage; on non-authority peers the phase
        /// is None, so this is false there.
        /// </summary>
        internal bool IsEngaged => _phase != PillagerWeaponPhase.None && CanEngage(out _, out _, false);

        /// <summary>从原版控制器的目标里取一个尚有效的玩家。</summary>
        internal bool TryGetTarget(out PlayerAvatar target)
        {
            // Reads the host controller's current playerTarget on each call, so aiming follows the
            // original targeting; disabled or deadSet players count as no target.
            target = _bomb != null ? _bomb.playerTarget : null;
            if (target == null || target.isDisabled)
            {
                target = null;
                return false;
            }
            if (target.deadSet)
            {
                target = null;
                return false;
            }
            return true;
        }

        /// <summary>Ready 到期：能不能真开弩的最后一关。校验目标后广播。</summary>
        private bool TryFire(float now, PlayerAvatar target)
        {
            // Re-reads the target instead of trusting the argument, which is used only in the log
            // line; the fresh player's vision point sets the aim.
            if (!TryGetTarget(out var fresh) || fresh == null)
            {
                CancelRound("发射时无有效目标");
                return false;
            }

            _lastTargetDistance = Vector3.Distance(fresh.transform.position, transform.position);
            Vector3 aimPoint = AimPoint(fresh);
            Vector3 muzzle = MuzzlePosition;
            Vector3 toTarget = aimPoint - muzzle;
            float dist = toTarget.magnitude;
            // A muzzle within 1 cm of the aim point gives no usable direction.
            if (dist < 0.01f)
            {
                CancelRound("弩口与目标重合");
                return false;
            }
            if (!MuzzlePathClear(muzzle, aimPoint, fresh, out string blocker))
            {
                CancelRound($"目标被遮挡：{blocker}");
                return false;
            }

            // raw is a unit vector here because dist is at least 0.01.
            Vector3 raw = toTarget / dist;
            // 无水平分量时方向任意：取躯干朝向的水平投影补位。
            Vector3 direction = ClampElevation(raw, PillagerTuning.MaxFireElevationDegrees, transform.forward);
            // The spawn point moves along the clamped direction, so the arrow starts ahead of the
            // muzzle on its actual flight line.
            Vector3 origin = SpawnOrigin(muzzle, direction);

            int ownerTag   = OwnerTag();
            int enemyIndex = SemiFunc.EnemyGetIndex(_enemy);
            // The next sequence number is computed here but stored only after RaiseShot succeeds.
            int seq        = _shotSequence + 1;

            if (!PillagerNetwork.RaiseShot(ownerTag, _spawnGeneration, seq,
                                           origin, direction,
                                           PillagerTuning.ArrowSpeed, PillagerTuning.ArrowLifeSeconds,
                                           enemyIndex))
            {
                CancelRound("发射未广播（无 ViewID / 网络未就绪）");
                return false;
            }

            _shotSequence = seq;
            Visuals?.PlayFire();

            Plugin.Debug($"[Pillager] 发射#{_shotSequence} t={now:F2}（t0={_roundStartAt:F2}，" +
                         $"+{now - _roundStartAt:F2}s）origin={Fmt(origin)} dir={Fmt(direction)} " +
                         $"target={NameOf(target)} 距离={dist:F2}m enemyIndex={enemyIndex}");

            // Diagnostics only: these are the angles of the fired direction against the muzzle and
            // body forward, with -1 when either reference is missing. Elevation is the asin of the
            // y component because both vectors are unit length.
            float muzzleOff = Muzzle != null
                            ? Vector3.Angle(Muzzle.forward, direction) : -1f;
            Transform body = _enemy != null && _enemy.Rigidbody != null
                            ? _enemy.Rigidbody.transform : null;
            float bodyOff = body != null ? Vector3.Angle(body.forward, direction) : -1f;
            float rawDeg = Mathf.Asin(Mathf.Clamp(raw.y, -1f, 1f)) * Mathf.Rad2Deg;
            float firedDeg = Mathf.Asin(Mathf.Clamp(direction.y, -1f, 1f)) * Mathf.Rad2Deg;
            Plugin.Debug($"[Pillager] 瞄准自检：仰角 {firedDeg:F1}°（原始 {rawDeg:F1}°）" +
                         $"弩口偏 {muzzleOff:F1}°，身体偏 {bodyOff:F1}°（0 = 完全对准）");
            return true;
        }

        /// <summary>箭出生点 = 弩口沿发射方向前移 0.5m。</summary>
        private static Vector3 SpawnOrigin(Vector3 muzzle, Vector3 direction) =>
            muzzle + direction * PillagerTuning.ArrowSpawnForwardOffset;

        /// <summary>竖直角上限。</summary>
        private static Vector3 ClampElevation(Vector3 dir, float maxDeg, Vector3 fallbackForward)
        {
            // Caps pitch by limiting |y| to horiz·tan(maxDeg) while keeping the horizontal part,
            // then normalising; the input need not be unit length. Example: dir (3,4,0) with
            // maxDeg 30 gives maxY ≈ 1.73, so the result is (3,1.73,0) normalised, a 30° climb.
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            float horiz = flat.magnitude;
            float maxRad = maxDeg * Mathf.Deg2Rad;

            // With almost no horizontal part, yaw comes from the flat projection of
            // fallbackForward, or from world forward if that is also vertical. The result sits
            // exactly at the cap with the sign of dir.y.
            if (horiz < 1e-4f)
            {
                // 近乎竖直：水平分量方向任意。
                // 取躯干朝向投影到水平面补位，单位化后按仰角上限合成。
                Vector3 fallback = new Vector3(fallbackForward.x, 0f, fallbackForward.z);
                if (fallback.sqrMagnitude < 1e-6f) fallback = Vector3.forward;
                fallback.Normalize();
                float ey = dir.y >= 0f ? 1f : -1f;
                return fallback * Mathf.Cos(maxRad) + Vector3.up * (ey * Mathf.Sin(maxRad));
            }

            float maxY = horiz * Mathf.Tan(maxRad);
            // Directions already within the cap are only normalised.
            if (Mathf.Abs(dir.y) <= maxY) return dir.normalized;
            Vector3 clamped = flat + Vector3.up * (Mathf.Sign(dir.y) * maxY);
            return clamped.normalized;
        }

        /// <summary>目标的视线点；没有时退回玩家根位置。</summary>
        private static Vector3 AimPoint(PlayerAvatar player)
        {
            // A null player yields the world origin; TryFire does not reach this with null because
            // it has just checked the target.
            if (player == null) return Vector3.zero;
            if (player.PlayerVisionTarget != null
                && player.PlayerVisionTarget.VisionTransform != null)
                return player.PlayerVisionTarget.VisionTransform.position;
            return player.transform.position;
        }

        /// <summary>
        /// 弩口位置（+Z 是枪口）；没拖引用时退回本组件的 Transform。
        /// </summary>
        internal Vector3 MuzzlePosition => Muzzle != null
            ? Muzzle.position
            : transform.position;

        /// <summary>
        /// 弩口到目标的视线是否没被实体地形挡住。
        /// 本 Pillager 自身、手柄碰撞体、翻滚/死亡头颅以及
        /// PlayerLayer 直接忽略；其余命中一律判 false，
        /// 命中缓冲装满时也判 false。
        /// </summary>
        private bool MuzzlePathClear(Vector3 from, Vector3 to, PlayerAvatar target, out string blocker)
        {
            blocker = null;
            var delta = to - from;
            float dist = delta.magnitude;
            // A path shorter than 5 cm counts as clear without casting.
            if (dist < 0.05f) return true;

            var mask = SemiFunc.LayerMaskGetVisionObstruct();
            // Triggers are ignored and only the SemiFunc vision-obstruction mask is tested.
            // RaycastNonAlloc returns hits in no particular order, so any single non-ignored hit
            // blocks the shot.
            int count = Physics.RaycastNonAlloc(from, delta / dist, _occlusionBuffer,
                                                dist, mask,
                                                QueryTriggerInteraction.Ignore);

            // A full buffer means more hits may exist than were returned, so the path is judged
            // blocked rather than on partial data.
            if (count >= _occlusionBuffer.Length)
            {
                blocker = $"命中缓冲已满({count})";
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                var col = _occlusionBuffer[i].collider;
                if (IsIgnoredCollider(col, target)) continue;

                blocker = DescribeBlocker(col);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 遮挡调试打印：命中的碰撞体自身信息 + 父链路径 +
        /// 沿途解析到的玩家 / 敌人 / 刚体名。
        /// </summary>
        private static string DescribeBlocker(Collider c)
        {
            if (c == null) return "?";
            var t = c.transform;
            string path = t.name;
            // Builds the root-to-collider path by prepending each parent's name; the result
            // appears only in the cancel reason text.
            for (var p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;

            var pa = c.GetComponentInParent<PlayerAvatar>();
            var ep = c.GetComponentInParent<EnemyParent>();
            var rb = c.attachedRigidbody;
            return $"\"{c.name}\" isTrigger={c.isTrigger} 层={LayerMask.LayerToName(c.gameObject.layer)}" +
                   $" 玩家={(pa != null ? pa.name : "无")} 敌人={(ep != null ? ep.name : "无")}" +
                   $" 刚体={(rb != null ? rb.name : "无")} 路径={path}";
        }

        /// <summary>本 Pillager 自身 + 手柄碰撞体 + 翻滚/死亡头颅 + PlayerLayer。</summary>
        private bool IsIgnoredCollider(Collider collider, PlayerAvatar target)
        {
            // The first matching rule ignores the hit. The grab-collider rule matches the collider
            // object's own name, so it applies to any object with that name, not only to this
            // enemy's.
            if (collider == null) return true;

            var t = collider.transform;
            if (t == transform || t.IsChildOf(transform)) return true;

            var parent = _parent != null ? _parent : GetComponentInParent<EnemyParent>();
            if (parent != null && (t == parent.transform || t.IsChildOf(parent.transform))) return true;
            if (parent != null && collider.GetComponentInParent<EnemyParent>() == parent) return true;

            if (t.name == HealthGrabColliderName) return true;

            // 翻滚中的玩家和死亡头颅不能挡弩箭。
            if (collider.GetComponentInParent<PlayerTumble>() != null) return true;
            if (collider.GetComponentInParent<PlayerDeathHead>() != null) return true;

            // PlayerLayer 命中直接放行。
            if (collider.gameObject.layer == PlayerLayer) return true;

            return false;
        }

        private static int _playerLayer = int.MinValue;
        private static int PlayerLayer
        {
            get
            {
                // int.MinValue marks a layer not yet looked up. NameToLayer returns -1 for an
                // unknown name, which is cached and then matches no object's layer.
                if (_playerLayer == int.MinValue) _playerLayer = LayerMask.NameToLayer("Player");
                return _playerLayer;
            }
        }

        /// <summary>本地眩晕判定：眩晕时取消上膛。</summary>
        private bool IsStunned()
        {
            // Either the Enemy's own stun report or a positive timer on the stunned-state
            // component counts; without an Enemy this returns false.
            if (_enemy == null) return false;
            if (_enemy.IsStunned()) return true;
            return _stunState != null && _stunState.stunTimer > 0f;
        }

        /// <summary>血量上次广播值（-1 = 未初始化）。全值比对。</summary>
        private int _lastHealthMax     = -1;
        /// <summary>
        /// Compared as a pair with the live values; ResetForSpawn and RequestSyncRPC both reset the
        /// pair to -1.
        /// </summary>
        private int _lastHealthCurrent = -1;

        /// <summary>本组件压制的原版视觉物件。</summary>
        private readonly List<MeshRenderer> _legacyRenderers = new List<MeshRenderer>();
        /// <summary>
        /// Filled once by CollectLegacyVisuals and read every LateUpdate; nothing removes entries,
        /// and destroyed ones just compare as null.
        /// </summary>
        private readonly List<GameObject>   _legacyHiddenObjects = new List<GameObject>();

        /// <summary>权威端上次广播过的阶段，用于"变化才广播"。</summary>
        private PillagerWeaponPhase _lastSyncedPhase = PillagerWeaponPhase.None;

        /// <summary>推相位到视觉层。</summary>
        private void PushPhaseToVisuals()
        {
            // Called only on the authority, every frame, after TickReloading.
            Visuals?.SetPhase(_phase, PhaseProgress01);
        }

        /// <summary>
        /// Log helpers; NameOf accepts a null player.
        /// </summary>
        private static string NameOf(PlayerAvatar p) => p != null ? p.playerName : "<无>";
        private static string Fmt(Vector3 v) => $"({v.x:F2},{v.y:F2},{v.z:F2})";
    }
}
