/*
 * Moves an arrow without a Rigidbody and resolves what it hits each frame. Initialize places and
 * aims it, Awake takes over its trail, and Update ends it on timeout or calls SweepAndAdvance.
 * SweepAndAdvance gathers overlap and sphere-cast hits for the frame's step, sorted by distance,
 * and runs ClassifyHit on each until one ends the flight at its hit point. Every copy uses the
 * same classification to decide where it stops, but only the authoritative copy damages players
 * and enemies, pops balloons, breaks valuables, knocks doors and broadcasts the end. Per-arrow
 * sets stop repeat handling, and a static reflection cache for the hinge break is shared by all
 * arrows.
 */
using HarmonyLib;
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Illagers
{
    /// <summary>
    /// 掠夺者的箭：自进位运动学弹道（`transform.position += dir * speed * dt`），不持有 `Rigidbody`；
    /// 每帧以 `OverlapSphere` + `SphereCastAll` 对本帧位移段做命中检测。
    /// </summary>
    public sealed class PillagerArrowProjectile : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // 引用
        // ------------------------------------------------------------------

        [Header("引用（G5 第 3 条）")]
        [Tooltip("箭的可见模型根。命中 / 终止时只处理展示对象，**不误销毁射手或整个 EnemyParent**（§T5）。")]
        public GameObject VisualRoot;

        // ------------------------------------------------------------------
        // 运行冻结的拖尾参数
        // ------------------------------------------------------------------

        /// <summary>拖尾粒子生存时间（秒，== 映射 <c>ParticleSystem.MainModule.startLifetime</c>）。</summary>
        private const float TrailLifetime = 0.6f;

        /// <summary>拖尾发射密度（个 / 秒，== 映射 <c>EmissionModule.rateOverTime</c>）。</summary>
        private const float TrailRateOverTime = 80f;

        /// <summary>拖尾起始粒径（== 映射 <c>MainModule.startSize</c>）。</summary>
        private const float TrailStartSize = 0.25f;

        /// <summary>拖尾发射体半径（== 映射 <c>ShapeModule.radius</c>）。</summary>
        private const float TrailShapeRadius = 0.03f;

        /// <summary>拖尾粒子池上限。</summary>
        private const int TrailMaxParticles = 200;

        // ------------------------------------------------------------------
        // 实例状态
        // ------------------------------------------------------------------

        private int _shotId;
        /// <summary>
        /// Unit flight vector once Initialize has run; also used as the push direction for players,
        /// enemies and doors.
        /// </summary>
        private Vector3 _direction = Vector3.forward;
        /// <summary>
        /// Distance per second; each frame moves speed * dt, e.g. 20 * 0.016 = 0.32.
        /// </summary>
        private float _speed;
        /// <summary>
        /// Compared with _elapsedSeconds in Update; if Initialize is never called this stays 0 and
        /// the first Update with dt &gt; 0 terminates the arrow.
        /// </summary>
        private float _lifeSeconds;
        /// <summary>
        /// Passed to HurtOther as the shooter's enemy index.
        /// </summary>
        private int _enemyIndex;
        /// <summary>
        /// Gates every side effect and the end broadcast; non-authoritative copies only decide
        /// where to stop.
        /// </summary>
        private bool _authoritative;
        private float _elapsedSeconds;
        /// <summary>
        /// May stay null when the prefab has no ParticleSystem; every trail use checks for that.
        /// </summary>
        private ParticleSystem _trail;
        /// <summary>
        /// Highest live-particle count seen in Update, only reported in the debug log on
        /// termination.
        /// </summary>
        private int _trailPeakParticles;

        /// <summary>射手的根 Transform。用于碰撞排除，防止箭在出手帧命中射手自身。</summary>
        private Transform _shooterRoot;

        /// <summary>终止闸门：保证 `Terminate` / `ForceTerminate` 只执行一次。</summary>
        private bool _terminated;

        /// <summary>本支箭已处理过的气球（每只气球只处理一次）。</summary>
        private readonly HashSet<BirthdayBoyBalloon> _handledBalloons = new HashSet<BirthdayBoyBalloon>();

        /// <summary>本支箭已伤过的玩家（每名玩家只扣一次）。</summary>
        private readonly HashSet<PlayerAvatar> _damagedPlayers = new HashSet<PlayerAvatar>();

        /// <summary>反射取到的原版 `PhysGrabHinge.HingeBreakImpulse`；取不到或调用失败后为 null。</summary>
        private static MethodInfo _hingeBreakImpulseMethod;

        /// <summary>
        /// Set before the lookup, so a failed lookup is never repeated by any arrow.
        /// </summary>
        private static bool _hingeBreakMethodResolved;
        /// <summary>
        /// Limits the invoke-failure warning to a single log line across all arrows.
        /// </summary>
        private static bool _hingeBreakInvokeWarned;

        /// <summary>
        /// 由生成方在实例化后立刻调用：写入射击序号、初速度方向 / 速度 / 生存时间、射手敌人序号、权威位，
        /// **并把箭摆到弹道起点**、朝向飞行方向。
        /// </summary>
        public void Initialize(
            int shotId,
            Vector3 origin,
            Vector3 direction,
            float speed,
            float lifeSeconds,
            int enemyIndex,
            bool authoritative)
        {
            // Awake has already run by now, so the trail is emitting from wherever the arrow was
            // spawned until the position is set below.
            _shotId = shotId;
            // A zero direction falls back to the arrow's current forward; normalizing makes each
            // step exactly speed * dt long.
            _direction = direction.sqrMagnitude > 0f ? direction.normalized : transform.forward;
            _speed = speed;
            _lifeSeconds = lifeSeconds;
            _enemyIndex = enemyIndex;
            _authoritative = authoritative;

            // 用生成方传入的射手发射口位置作为弹道起点。
            transform.position = origin;

            if (_direction.sqrMagnitude > 0f)
            {
                // Points the model's forward axis along the flight path; the arrow never turns
                // after this.
                transform.rotation = Quaternion.LookRotation(_direction);
            }
        }

        /// <summary>
        /// 实例化后由生成方调用——把射手记下来，供碰撞排除（`SweepAndAdvance` 跳过射手）。
        /// </summary>
        internal void BindShooter(Transform shooterRoot)
        {
            // Without this call _shooterRoot stays null, IsShooterCollider returns false, and the
            // shooter's own colliders can be hit.
            _shooterRoot = shooterRoot;
        }

        /// <summary>
        /// Runs at instantiation, before the spawner can call Initialize or BindShooter.
        /// </summary>
        private void Awake()
        {
            // 在箭根（或其子层级）里找拖尾 ParticleSystem。
            _trail = GetComponentInChildren<ParticleSystem>(true);
            // Lacking a trail is not an error: the arrow still flies and hits, and the warning
            // appears only with debug logging on.
            if (_trail == null)
            {
                if (Plugin.DebugLogging != null && Plugin.DebugLogging.Value)
                {
                    Plugin.Log?.LogWarning("[Pillager] 箭 prefab 的子层级里没有 ParticleSystem，本次没有拖尾。");
                }

                return;
            }

            // Only reached with a non-null _trail, which ConfigureTrail relies on.
            ConfigureTrail();
        }

        /// <summary>
        /// **拖尾代码化**：把 `MainModule` / `EmissionModule` / `ShapeModule` 按常量强制覆写一遍，
        /// 并关掉所有发射后改动粒子速度 / 寿命的模块，然后重新播放。
        /// </summary>
        private void ConfigureTrail()
        {
            // 先停掉并清空已发射的粒子，再改参数。
            _trail.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // Module properties are views into the ParticleSystem, so assigning to these locals
            // changes the system itself.
            var main = _trail.main;
            // Looping keeps emission going for the arrow's whole life rather than one burst.
            main.loop = true;
            main.playOnAwake = false;
            // 世界空间模拟：粒子留在发射时的位置，形成拖尾。
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = TrailLifetime;
            // Zero start speed and zero gravity leave each particle where it was emitted, so the
            // line of particles traces the path.
            main.startSpeed = 0f;
            main.startSize = TrailStartSize;
            main.gravityModifier = 0f;
            // At 80 per second with a 0.6 s lifetime about 48 particles are alive at once, well
            // below this cap.
            main.maxParticles = TrailMaxParticles;
            // The emitter velocity is taken from transform movement because the arrow moves its
            // transform and has no Rigidbody.
            main.emitterVelocityMode = ParticleSystemEmitterVelocityMode.Transform;

            var shape = _trail.shape;
            // A small sphere scatters spawn points slightly around the path instead of on a single
            // line.
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = TrailShapeRadius;

            var emission = _trail.emission;
            emission.rateOverTime = TrailRateOverTime;

            // 关掉一切「发射后改速度 / 力 / 限速 / 按发射体速度调寿命」的模块。
            var velocity = _trail.velocityOverLifetime;
            // Each of these modules could move particles or change their lifetime after emission;
            // turning them off keeps the trail fixed in place.
            velocity.enabled = false;
            var force = _trail.forceOverLifetime;
            force.enabled = false;
            var limit = _trail.limitVelocityOverLifetime;
            limit.enabled = false;
            var byEmitter = _trail.lifetimeByEmitterSpeed;
            byEmitter.enabled = false;

            // The search in Awake includes inactive children, so the trail object may have been
            // found switched off.
            _trail.gameObject.SetActive(true);

            // Passing true also plays any child particle systems.
            _trail.Play(true);
            if (Plugin.DebugLogging != null && Plugin.DebugLogging.Value)
            {
                Plugin.Log?.LogInfo(
                    $"[Pillager] 箭拖尾已按代码参数接管：寿命 {TrailLifetime:F2}s、"
                    + $"密度 {TrailRateOverTime:F0}/s、大小 {TrailStartSize:F2}、发射半径 {TrailShapeRadius:F2}、"
                    + $"世界空间模拟、粒子数上限 {TrailMaxParticles}。");
            }
        }

        /// <summary>
        /// 逐帧自进位驱动弹道 + 本帧位移段的命中检测；超过生存时间则终止。
        /// </summary>
        private void Update()
        {
            // A zero or negative delta, such as while paused, neither moves the arrow nor advances
            // its lifetime.
            float dt = Time.deltaTime;
            if (dt <= 0f)
            {
                return;
            }

            // Checked before moving, so the frame that reaches the lifetime ends the arrow where
            // it stands, without a final step.
            if (_elapsedSeconds >= _lifeSeconds)
            {
                // 超时——走终止流程（权威箭同样发终止广播，远端同一支箭一起消失）。
                Terminate(transform.position, ArrowHitResult.None);
                return;
            }

            // If the sweep terminated, Destroy only takes effect at the end of the frame, so the
            // lines below still run once without harm.
            SweepAndAdvance(dt);
            _elapsedSeconds += dt;

            // peak 存活粒子统计：箭存活期内取拖尾粒子峰值，供终止时的日志使用。
            if (_trail != null)
            {
                // Sampled once per frame, so the logged peak is the highest count seen at frame
                // ends.
                int current = _trail.particleCount;
                if (current > _trailPeakParticles)
                {
                    _trailPeakParticles = current;
                }
            }
        }

        // ------------------------------------------------------------------
        // 逐帧自进位 + 位移段的命中检测
        // ------------------------------------------------------------------

        /// <summary>
        /// 计算本帧位移，收集候选命中后按距离依次跑 `ClassifyHit`：
        /// 需要终止则停在命中点并终止，否则前进一整步。
        /// </summary>
        private void SweepAndAdvance(float dt)
        {
            // e.g. speed 0 gives step 0, which returns early: the arrow neither moves nor checks
            // hits and only ends by timeout.
            Vector3 start = transform.position;
            float step = _speed * dt;
            if (step <= 0.00001f)
            {
                return;
            }

            Vector3 stepVec = _direction * step;

            // Fills _hits sorted nearest first, so the loop meets colliders in the order the arrow
            // would reach them.
            CollectHits(start, stepVec, step);

            // 逐个候选跑 ClassifyHit；跳过箭自身与射手的碰撞体。
            for (int i = 0; i < _hits.Count; i++)
            {
                // A copy of the struct; nothing is written back to the list.
                HitInfo h = _hits[i];
                if (h.Collider == null)
                {
                    continue;
                }

                // The arrow's own colliders and the shooter's are skipped before classification,
                // so the shooter cannot stop its own arrow on the release frame.
                if (!IsOwnCollider(h.Collider) && !IsShooterCollider(h.Collider))
                {
                    // Non-ending results let the loop go on, so a balloon and a wall behind it in
                    // the same step are both handled in order.
                    ArrowHitResult result = ClassifyHit(h.Collider, h.Point, out bool terminate);
                    if (terminate)
                    {
                        // 停在命中点；权威箭发出广播，然后销毁。
                        transform.position = h.Point;
                        Terminate(h.Point, result);
                        return;
                    }
                }

                // 不终止的命中——继续遍历下一个命中者。
            }

            // 没有终止类命中——前进一整步。
            transform.position = start + stepVec;
        }

        /// <summary>
        /// 两轮扫描收集命中：① 起点处 `OverlapSphere`（箭已经在碰撞体内）；② 沿本帧步长的 `SphereCastAll`。
        /// 两轮都包含 Trigger（气球要靠 Trigger 命中），结果按距离升序排列。
        /// </summary>
        private void CollectHits(Vector3 origin, Vector3 stepVec, float stepLen)
        {
            // The list is reused every frame to avoid allocating a new one.
            _hits.Clear();
            // Uses the game's own hit mask, so the arrow collides with the layers the game marks
            // as hittable.
            var checkMask = SemiFunc.LayerMaskGetShouldHits();
            // Catches colliders the arrow already sits inside; the same collider may also come
            // back from the cast, and the per-arrow sets stop balloons and players being handled
            // twice.
            Collider[] overlaps = Physics.OverlapSphere(origin, PillagerTuning.ArrowRadius, checkMask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < overlaps.Length; i++)
            {
                var c = overlaps[i];
                if (c == null)
                {
                    continue;
                }

                _hits.Add(new HitInfo
                {
                    Collider = c,
                    Point = c.ClosestPointOnBounds(origin),
                    Distance = 0f,
                });
            }

            // The cast covers exactly this frame's step, so nothing beyond the next position is
            // tested.
            RaycastHit[] sweep = Physics.SphereCastAll(
                origin,
                PillagerTuning.ArrowRadius,
                _direction,
                stepLen,
                checkMask,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < sweep.Length; i++)
            {
                RaycastHit h = sweep[i];
                if (h.collider == null)
                {
                    continue;
                }

                _hits.Add(new HitInfo
                {
                    Collider = h.collider,
                    // A sweep that starts inside a collider reports it at distance 0 with no
                    // usable point; it gets the same point as its overlap entry.
                    Point = h.distance > 0f ? h.point : h.collider.ClosestPointOnBounds(origin),
                    Distance = h.distance,
                });
            }

            // 按 Distance 升序：起点处已在体内的命中（Distance 0）排在最前。
            if (_hits.Count > 1)
            {
                // List.Sort is not stable, so entries with equal distances, such as several at 0,
                // can come out in any order.
                _hits.Sort(HitComparer);
            }
        }

        /// <summary>
        /// `Player` 层号（首次使用时查询并缓存）。
        /// </summary>
        private static int PlayerLayer
        {
            get
            {
                // int.MinValue marks "not looked up". NameToLayer returns -1 for an unknown name,
                // and that is cached too and never equals a real layer.
                if (_playerLayer == int.MinValue)
                {
                    _playerLayer = LayerMask.NameToLayer("Player");
                }

                return _playerLayer;
            }
        }

        /// <summary>
        /// 命中 `Player` 层、但 `GetComponentInParent<PlayerAvatar>()` 拿到 null 的碰撞体时，
        /// 按命中点取距离最近的玩家。
        /// </summary>
        private static PlayerAvatar NearestPlayer(Vector3 point)
        {
            // Returns null when the director or its list is missing or every entry is null;
            // squared distances avoid square roots and rank the same.
            var gd = GameDirector.instance;
            var list = gd != null ? gd.PlayerList : null;
            if (list == null)
            {
                return null;
            }

            PlayerAvatar best = null;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                if (p == null)
                {
                    continue;
                }

                float sqr = (p.transform.position - point).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = p;
                }
            }

            return best;
        }

        /// <summary>
        /// 对一个命中者分类：
        /// 气球 → 弹掉、不终止；玩家 → 权威箭扣血并终止（不可命中的玩家放行）；其余 Trigger → 放行；
        /// 贵重物 → 权威箭 `BreakHeavy` 并终止；门 / 推车等阻挡物 → 权威箭打门并终止；其他可抓物 → 放行；
        /// 怪物 → 权威箭扣血并终止；其余环境障碍 → 终止。
        /// </summary>
        private ArrowHitResult ClassifyHit(Collider col, Vector3 point, out bool terminate)
        {
            // Balloons are checked first so their trigger colliders are not passed through by the
            // generic trigger rule below.
            BirthdayBoyBalloon balloon = ResolveBalloon(col);
            if (balloon != null)
            {
                // 只弹掉气球——不终止，箭继续飞。
                terminate = false;
                HandleBalloon(balloon);
                return ArrowHitResult.Balloon;
            }

            // Players are checked before the trigger rule, so player trigger colliders can still
            // stop the arrow.
            PlayerAvatar player = col.GetComponentInParent<PlayerAvatar>();
            if (player == null && col.gameObject.layer == PlayerLayer)
            {
                player = NearestPlayer(point);
            }

            if (player != null)
            {
                // 只有权威箭施加伤害；非权威箭只判断玩家是否可命中。
                bool applied = _authoritative ? TryDamagePlayer(player, point) : IsPlayerHittable(player);
                if (!applied)
                {
                    // 玩家已死亡 / 禁用，或已被本支箭伤过：不终止，箭继续飞。
                    terminate = false;
                    return ArrowHitResult.None;
                }

                terminate = true;
                return ArrowHitResult.Player;
            }

            // Any other trigger, such as a zone volume, is ignored.
            if (col.isTrigger)
            {
                terminate = false;
                return ArrowHitResult.None;
            }

            PhysGrabObject grab = col.GetComponentInParent<PhysGrabObject>();

            // 不属于怪物 / 玩家的可抓物先处理。
            if (grab != null && !grab.isEnemy && !grab.isPlayer && col.GetComponentInParent<Enemy>() == null)
            {
                // Valuables stop every copy of the arrow, but only the authoritative one breaks
                // them.
                if (grab.isValuable)
                {
                    if (_authoritative)
                    {
                        HandleValuable(grab, point);
                    }

                    terminate = true;
                    return ArrowHitResult.Obstacle;
                }

                // Doors, carts, vehicles, buckets and ladders stop the arrow; only the
                // authoritative copy tries to knock a door off.
                if (BlocksArrow(grab))
                {
                    if (_authoritative)
                    {
                        TryKnockDoorOff(grab, _direction);
                    }

                    terminate = true;
                    return ArrowHitResult.Obstacle;
                }

                // Other loose grabbable objects do not block the flight.
                terminate = false;
                return ArrowHitResult.None;
            }

            // 怪物：权威箭扣血；怪物与其余环境障碍一律终止。
            EnemyHealth enemyHealth = ResolveEnemyHealth(col);
            // Any enemy with health stops the arrow; one without health ends up at the generic
            // stop below.
            if (enemyHealth != null)
            {
                if (_authoritative)
                {
                    HurtEnemy(enemyHealth, point);
                }

                terminate = true;
                return ArrowHitResult.Obstacle;
            }

            // Everything else, such as level geometry, stops the arrow.
            terminate = true;
            return ArrowHitResult.Obstacle;
        }

        /// <summary>
        /// 取命中者所属怪物的 `EnemyHealth`；命中者不属于怪物时返回 null。
        /// </summary>
        private static EnemyHealth ResolveEnemyHealth(Collider col)
        {
            // Prefers the enemy held by an EnemyParent up the hierarchy, then any Enemy up the
            // hierarchy, then the Health reference or a component beside it.
            EnemyParent parent = col.GetComponentInParent<EnemyParent>();
            Enemy enemyComponent = parent != null ? parent.Enemy : null;
            if (enemyComponent == null)
            {
                enemyComponent = col.GetComponentInParent<Enemy>();
            }

            if (enemyComponent == null)
            {
                return null;
            }

            return enemyComponent.Health != null ? enemyComponent.Health : enemyComponent.GetComponent<EnemyHealth>();
        }

        private void HurtEnemy(EnemyHealth health, Vector3 point)
        {
            // Read from config at hit time, so a changed setting applies to arrows already in
            // flight.
            int damage = IllagerConfig.PillagerDamage.Value;
            health.Hurt(damage, _direction);
            if (Plugin.DebugLogging != null && Plugin.DebugLogging.Value)
            {
                Plugin.Log?.LogInfo(
                    $"[Pillager] 箭#{_shotId} 命中其他怪物，已按原版 EnemyHealth.Hurt 扣 " +
                    $"{damage} 点（命中点 {point.x:F2},{point.y:F2},{point.z:F2}）。");
            }
        }

        /// <summary>
        /// The cart check looks only at the grab object itself; the other four also search inactive
        /// children.
        /// </summary>
        private static bool BlocksArrow(PhysGrabObject grab)
        {
            if (grab == null)
            {
                return false;
            }

            return grab.GetComponentInChildren<PhysGrabHinge>(true) != null
                || grab.GetComponent<PhysGrabCart>() != null
                || grab.GetComponentInChildren<ItemVehicle>(true) != null
                || grab.GetComponentInChildren<ItemDuckBucket>(true) != null
                || grab.GetComponentInChildren<ItemLadder>(true) != null;
        }

        /// <summary>
        /// 箭打到带铰链的门：商店门卡门与带 `ModuleBlockObject` 的门不动；
        /// 其余门经原版 `HingeBreakImpulse` 打掉并沿箭的方向给一点冲量，反射不可用时回退为清零关节阈值。
        /// </summary>
        private static void TryKnockDoorOff(PhysGrabObject grab, Vector3 direction)
        {
            // Without a hinge joint there is nothing to break.
            var hinge = grab.GetComponentInChildren<PhysGrabHinge>(true);
            if (hinge == null || hinge.joint == null)
            {
                return;
            }

            // Keycard shop doors and doors with a ModuleBlockObject are never knocked off.
            if (grab.GetComponentInChildren<ShopKeycardDoor>(true) != null)
            {
                return;
            }

            if (grab.GetComponentInChildren<ModuleBlockObject>(true) != null)
            {
                return;
            }

            // Zero break force and torque let the physics engine break the joint under any later
            // nonzero load; the extra impulse is given only when the game's own break ran.
            if (!BreakHingeViaVanilla(hinge))
            {
                hinge.joint.breakForce = 0f;
                hinge.joint.breakTorque = 0f;
            }
            else
            {
                // 门铰打掉后沿箭的方向给一个冲量，让门真的倒下。
                var body = grab.rb;
                if (body != null)
                {
                    // An impulse changes velocity at once, independent of the frame time.
                    body.AddForce(direction * PillagerTuning.DoorKnockImpulse, ForceMode.Impulse);
                }
            }
        }

        /// <summary>
        /// 反射调用原版私有的 `PhysGrabHinge.HingeBreakImpulse()`（只解析一次并缓存）。
        /// 取不到方法或调用抛异常时返回 false，各只警告一次；调用失败后本局不再尝试反射。
        /// </summary>
        private static bool BreakHingeViaVanilla(PhysGrabHinge hinge)
        {
            // Lazy one-time lookup shared by every arrow; after an invoke failure the method is
            // null but the flag stays set, so it is not looked up again.
            if (_hingeBreakImpulseMethod == null && !_hingeBreakMethodResolved)
            {
                _hingeBreakMethodResolved = true;
                // AccessTools.Method also finds non-public methods, which the private
                // HingeBreakImpulse needs.
                _hingeBreakImpulseMethod = AccessTools.Method(typeof(PhysGrabHinge), "HingeBreakImpulse");
                if (_hingeBreakImpulseMethod == null)
                {
                    Plugin.Log?.LogWarning(
                        "[Pillager] 反射取不到 PhysGrabHinge.HingeBreakImpulse（原版可能改名或移除）：箭击门已回退到「清零关节阈值」的老路径，**关门状态下的门将打不掉**。");
                }
            }

            if (_hingeBreakImpulseMethod == null)
            {
                return false;
            }

            try
            {
                // No arguments are passed; an exception thrown inside the method arrives wrapped
                // in a TargetInvocationException, and that wrapper's type name is what the warning
                // logs.
                _hingeBreakImpulseMethod.Invoke(hinge, null);
                return true;
            }
            catch (Exception ex)
            {
                if (!_hingeBreakInvokeWarned)
                {
                    _hingeBreakInvokeWarned = true;
                    Plugin.Log?.LogWarning(
                        "[Pillager] 调用 HingeBreakImpulse 抛异常，本局起回退到老路径："
                        + ex.GetType().Name + "：" + ex.Message);
                }

                // 本局该反射失效——之后一律走清零关节阈值的老路径。
                _hingeBreakImpulseMethod = null;
                // Tells the caller to use the joint-threshold path for this door.
                return false;
            }
        }

        /// <summary>
        /// Looks up the hierarchy first; for a trigger with no balloon above it, also searches the
        /// trigger's siblings under its parent.
        /// </summary>
        private static BirthdayBoyBalloon ResolveBalloon(Collider col)
        {
            var balloon = col.GetComponentInParent<BirthdayBoyBalloon>();
            if (balloon != null)
            {
                return balloon;
            }

            if (!col.isTrigger)
            {
                return null;
            }

            Transform parent = col.transform.parent;
            return parent != null ? parent.GetComponentInChildren<BirthdayBoyBalloon>() : null;
        }

        /// <summary>
        /// 弹掉气球：每支箭对每只气球只处理一次，已弹掉的气球跳过；只有权威箭才会设 <c>popped</c>。
        /// </summary>
        private void HandleBalloon(BirthdayBoyBalloon balloon)
        {
            // HashSet.Add returns false for a balloon already seen, such as one reported by both
            // the overlap and the cast pass.
            if (balloon == null || !_handledBalloons.Add(balloon))
            {
                return;
            }

            // Already popped by anything else: nothing to do, and the arrow still passes.
            if (balloon.popped)
            {
                return;
            }

            // 非权威箭不弹气球。
            if (!_authoritative)
            {
                return;
            }

            // Only the flag is set; no popper is assigned.
            balloon.popped = true;
            if (Plugin.DebugLogging != null && Plugin.DebugLogging.Value)
            {
                Plugin.Log?.LogInfo($"[Pillager] 箭#{_shotId} 命中气球（非终止，继续飞），popper 保持 null 交回原版。");
            }
        }

        /// <summary>
        /// 玩家可命中：未禁用、未死亡，且有 `PlayerHealth`。
        /// </summary>
        private static bool IsPlayerHittable(PlayerAvatar player)
        {
            // A player missing a PlayerHealth counts as not hittable, so the arrow passes through
            // rather than failing on the damage call.
            return player != null
                && !player.isDisabled
                && !player.deadSet
                && player.playerHealth != null;
        }

        /// <summary>
        /// 权威箭对玩家造成伤害（每支箭每名玩家只扣一次）并施加受击推力；未造成伤害时返回 false。
        /// </summary>
        private bool TryDamagePlayer(PlayerAvatar player, Vector3 point)
        {
            // A player found unhittable is not recorded, so the same arrow can still damage them
            // later in its flight.
            if (!IsPlayerHittable(player))
            {
                return false;
            }

            // Recorded before damage is applied, so one arrow damages each player at most once.
            if (!_damagedPlayers.Add(player))
            {
                return false;
            }

            // Damage and the hit point come from the arrow, and _enemyIndex identifies the
            // shooting enemy.
            player.playerHealth.HurtOther(
                IllagerConfig.PillagerDamage.Value,
                point,
                false,
                _enemyIndex,
                false);

            // 受击推力：沿箭的飞行方向。
            player.ForceImpulse(_direction * PillagerTuning.ArrowKnockback);

            return true;
        }

        // ------------------------------------------------------------------
        // 命中自身过滤
        // ------------------------------------------------------------------

        /// <summary>
        /// 箭自己的 Collider（含子层级，用 Transform 比对）不算命中。
        /// </summary>
        private bool IsOwnCollider(Collider col)
        {
            // IsChildOf matches any depth of descendant, so every collider inside the arrow's
            // hierarchy is excluded.
            Transform t = col.transform;
            return t == transform || t.IsChildOf(transform);
        }

        /// <summary>
        /// 射手根 Transform 及其整棵子层级的 Collider 不算命中（防止射手被自己的箭打到）。
        /// </summary>
        private bool IsShooterCollider(Collider col)
        {
            // With no shooter bound, no collider is excluded as the shooter's.
            if (_shooterRoot == null)
            {
                return false;
            }

            Transform t = col.transform;
            return t == _shooterRoot || t.IsChildOf(_shooterRoot);
        }

        /// <summary>
        /// 终止（只执行一次）：权威箭发 <c>PillagerNetwork.RaiseHit</c> 广播（终点 + <c>ArrowHitResult</c>），然后销毁箭。
        /// </summary>
        private void Terminate(Vector3 endPoint, ArrowHitResult result)
        {
            // Timeout and hit paths, plus ForceTerminate, share this gate, so the broadcast and
            // the destroy each happen once.
            if (_terminated)
            {
                return;
            }

            _terminated = true;

            // 权威箭发「箭结束了」广播，远端同一支箭随之消失。
            if (_authoritative)
            {
                // Sends the shot id, end point and result so other instances can end their copy of
                // this shot.
                PillagerNetwork.RaiseHit(_shotId, endPoint, result);
            }

            if (Plugin.DebugLogging != null && Plugin.DebugLogging.Value)
            {
                Plugin.Log?.LogInfo(
                    $"[Pillager] 箭#{_shotId} 终止：result={result}"
                    + $"，终点=({endPoint.x:F2},{endPoint.y:F2},{endPoint.z:F2})，权威={_authoritative}");
                if (_trail != null)
                {
                    Plugin.Log?.LogInfo(
                        $"[Pillager] 箭#{_shotId} 拖尾自检：本支峰值存活粒子 = {_trailPeakParticles}"
                        + $"（箭存活 {_elapsedSeconds:F2}s）。");
                }
            }

            // Destroying the whole object also removes the trail and every child of the arrow.
            UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// 由外部强制终止：不广播、不记日志，直接销毁箭（只执行一次）。
        /// </summary>
        internal void ForceTerminate(Vector3 endPoint)
        {
            // Sets the same gate as Terminate, so a later timeout or hit on this arrow does
            // nothing.
            if (_terminated)
            {
                return;
            }

            _terminated = true;
            UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// 仅权威箭执行：对贵重物调原版 `BreakHeavy`；调试开关打开时记录扣掉的价值。
        /// </summary>
        private void HandleValuable(PhysGrabObject grab, Vector3 point)
        {
            // A valuable without an impact detector is left untouched, but ClassifyHit still ends
            // the flight.
            var detector = grab.impactDetector;
            if (detector == null)
            {
                return;
            }

            // 只在调试开关打开时读取价值，用于日志里显示扣了多少。
            ValuableObject valuable = Plugin.DebugLogging != null && Plugin.DebugLogging.Value
                ? grab.GetComponent<ValuableObject>()
                : null;
            // e.g. 1000 before and 850 after BreakHeavy logs a drop of 150.
            float before = valuable != null ? valuable.dollarValueCurrent : 0f;
            float orig = valuable != null ? valuable.dollarValueOriginal : 0f;

            // Hands the hit point to the game's own heavy-break handling, which applies the value
            // loss.
            detector.BreakHeavy(point, false, 0f);

            if (Plugin.DebugLogging != null && Plugin.DebugLogging.Value)
            {
                string dropInfo = valuable != null
                    ? $"，扣 {before - valuable.dollarValueCurrent:F0}"
                      + $"（原价 {orig:F0} → 剩 {valuable.dollarValueCurrent:F0}）"
                    : "（未取到 ValuableObject，无法打印数值）";
                Plugin.Log?.LogInfo($"[Pillager] 箭#{_shotId} 命中贵重物：BreakHeavy{dropInfo}");
            }
        }

        // ------------------------------------------------------------------
        // 命中扫描用的预分配列表 + 比较
        // ------------------------------------------------------------------

        /// <summary>
        /// 两轮扫描（<c>OverlapSphere</c> + <c>SphereCastAll</c>）的命中收集；
        /// 先 <c>Clear</c> 再填充，预留容量 16。
        /// </summary>
        private readonly List<HitInfo> _hits = new List<HitInfo>(16);

        /// <summary>
        /// `Player` 层号缓存；<c>int.MinValue</c> 表示尚未查询。
        /// </summary>
        private static int _playerLayer = int.MinValue;

        /// <summary>
        /// 命中列表按 <c>Distance</c> 升序排列。
        /// </summary>
        private static readonly Comparison<HitInfo> HitComparer = (a, b) => a.Distance.CompareTo(b.Distance);

        /// <summary>
        /// One candidate hit: the collider, the point the arrow stops at if it ends here, and the
        /// distance used for sorting, which is 0 for overlap hits.
        /// </summary>
        private struct HitInfo
        {
            public Collider Collider;
            public Vector3 Point;
            public float Distance;
        }
    }
}
