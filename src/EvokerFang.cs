/*
 * Drives one spawned fang from placement to self-destruction. Configure places and turns the root,
 * measures how far the visual model must rise, snaps it to the buried pose, then starts the
 * Lifecycle coroutine. Lifecycle waits out the stagger delay, plays sound and particles, raises
 * the model, and runs a hold window that samples an OverlapBox every frame. It then stops particle
 * emission, retracts the model and destroys the object. Only authoritative instances deal damage.
 * A per-fang set allows one hit per target, and a static map shared by all fangs enforces a
 * cross-fang cooldown until ClearLevelState empties it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Illagers
{
    /// <summary>
    /// 失牙唤魔者的「伸缩地刺」——生成后的视觉 / 时间线 / 伤害行为载体。
    /// 唤魔者「伸缩地刺」。
    ///
    /// 同时承载两件过去不属于「行为」、却关系到这个生物演出稳定性的职责：
    ///   - <see cref="VisualRoot"/> 是模型实例的根：闭合 → 升起 → 收回 的运动挂在它身上，
    ///     而不是挂在带着碰撞体和地方裂化状态的地形物体上。
    ///   - <see cref="AudioSource"/> 是地刺<b>自己</b>的音源：本根只靠世界坐标自保，
    ///     不再向施法者兜底要音频源——施法者倒地、被移出或解除 AI 都不能让它静音或崩掉
    ///     （「地逼/地刺声音挂自身，不依赖施法者存活」）。
    /// </summary>
    public sealed class EvokerFang : MonoBehaviour
    {
        [Header("表现（G5 第 2/3 条）")]
        [Tooltip("模型实例的根。以模型地面基准建立，+Y 向上；闭合/埋地状态为初始姿态。")]
    public Transform VisualRoot;

        /// <summary>
        /// Serves only as a size description for HitHalfExtents and MeasureRiseHeight; the damage
        /// query is built from the root's position and rotation, not from this collider's own
        /// center or transform.
        /// </summary>
        [Tooltip("伤害体积（专用 Trigger / 几何描述）。设 Trigger，不产生物理推挤。有效窗口与显示高度对齐，见 EvokerTuning.FangHitVolumeYOffset。")]
        public BoxCollider HitVolume;

        [Header("音效（G5 第 5 条：地刺声音挂自身，不依赖施法者存活）")]
    public AudioSource AudioSource;

        [Tooltip("entity.evoker_fangs.attack.fangs。留空则静默，不报错。")]
    public AudioClip AttackClip;

        [Header("粒子（破土扬起）")]
        [Tooltip("地刺「破土升起」时播放的粒子。"
                 + "**必须关掉 Play On Awake** —— 生命周期由本文件按时间线显式启停"
                 + "（升起段 Play、收回段停发射），自动播会和协程抢时机。"
                 + "留空则静默跳过，不报错。"
                 + "注意：这是地刺自己的资产，与唤魔者的施法粒子是**不同的**两份资产，不要复用同一个引用。")]
        public ParticleSystem RiseParticles;

        // ============ 伤害判定（纯配置 / 纯数学，不依赖 Unity 场景）============

        private const float DefaultRiseHeight = 1f; // ↑ 由 CapturePoses() 优先从网格边界测定；测不到时的默认升程

        // ============ 状态 ============

        private readonly HashSet<Component> _hitTargets = new HashSet<Component>();
        /// <summary>
        /// Guards Configure so a second call changes nothing: no re-placement and no second
        /// lifecycle coroutine.
        /// </summary>
        private bool _configured;
        private bool _authoritative;             // 仅权威实例判定伤害
        private int _index;
        /// <summary>
        /// A negative value turns off the self-exclusion check in IsExcludedEnemy.
        /// </summary>
        private int _enemyIndex;                 // ↑ 施法者唤魔者的 enemyIndex，怪物命中归因用
        private float _delay;
        private Vector3 _buriedLocal;            // ↑ 用 localPosition 写入埋地 / 升起姿态（不改 transform.position）
        private Vector3 _risenLocal;
        /// <summary>
        /// Makes CapturePoses run its measurement once per instance.
        /// </summary>
        private bool _posesCaptured;

        // 同 target 短时去重
        private const float LastHitMemorySeconds = 5f;
        /// <summary>
        /// Stale entries are only scanned for once the map holds more than this many targets, so
        /// small maps cost nothing extra per hit.
        /// </summary>
        private const int LastHitPruneThreshold = 16;
        /// <summary>
        /// Static, so it is shared by every fang. A target hit by one fang is on cooldown for all
        /// others, and entries outlive the fang that wrote them until pruned or cleared.
        /// </summary>
        private static readonly Dictionary<Component, float> _lastHitAt = new Dictionary<Component, float>();

        /// <summary>
        /// Per instance, so each fang logs its first sampling exception once.
        /// </summary>
        private bool _warnedSampleError;

        /// <summary>
        /// Half extents, so the fallback query box is a 1m cube.
        /// </summary>
        private static readonly Vector3 DefaultHitHalfExtents = new Vector3(0.5f, 0.5f, 0.5f);
        /// <summary>
        /// int.MinValue marks "not yet computed" for these lazily cached statics. NameToLayer
        /// returns -1 for a missing layer, so that result is cached too.
        /// </summary>
        private static int _targetMask = int.MinValue;
        private static int _playerLayer = int.MinValue;

        private static int TargetMask
        {
            get
            {
                if (_targetMask == int.MinValue)
                {
                    // ↑ **怪打怪必须能命中**：
                    // 玩家层 + 物体层取 SemiFunc.LayerMaskGetPlayersAndPhysObjects()；再 OR 上 Enemy 层（唤魔者自己就在 Enemy 层，自伤由 TryDamageEnemy 里的施法者/召唤物排除完成）。
                    int mask = SemiFunc.LayerMaskGetPlayersAndPhysObjects().value;
                    // Falls back to the Player layer alone if the helper returns an empty mask.
                    if (mask == 0) mask = LayerMask.GetMask("Player");

                    int enemyMask = LayerMask.GetMask("Enemy");
                    // GetMask yields 0 when no Enemy layer exists, so the mask is then left
                    // without enemies.
                    if (enemyMask != 0)
                        mask |= enemyMask;

                    _targetMask = mask;
                }

                return _targetMask;
            }
        }

        private static int PlayerLayer
        {
            get
            {
                if (_playerLayer == int.MinValue)
                    _playerLayer = LayerMask.NameToLayer("Player");

                return _playerLayer;
            }
        }

        // ============ 生成时由服务器侧调用 ============

        internal void Configure(Vector3 groundPosition, float yaw, int index, float delay, bool authoritative, int enemyIndex)
        {
            if (_configured) return;
            _configured = true;
            _index = index;
            // A negative delay becomes 0, so Lifecycle skips its wait entirely.
            _delay = Mathf.Max(0f, delay);
            _authoritative = authoritative;
            _enemyIndex = enemyIndex;

            transform.position = groundPosition;
            // Only yaw is applied, so the fang always stands upright.
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);

            // 量升程 + 先钉死「埋地」姿态——必须在起进程之前完成，避免首帧以初始姿态显示后才被改写
            // ↑ 用 localPosition 写入（VisualRoot 与本根之间无额外变换，结果等同世界坐标）
            CapturePoses();
            ApplyLocalPose(_buriedLocal);
            Plugin.Debug($"[Evoker] 地刺#{_index} 生成于 " +
                      $"({groundPosition.x:F2},{groundPosition.y:F2},{groundPosition.z:F2})，" +
                      $"延迟 {_delay:F2}s，权威={_authoritative}，升程 {_risenLocal.y - _buriedLocal.y:F2}m。");
            StartCoroutine(Lifecycle());
        }

        // ============ 生命周期 ============

        private IEnumerator Lifecycle()
        {
            // 1) 间隔延迟 —— 本组地刺整组瞬间生成，靠 tickSpacing 形成地面滚动
            if (_delay > 0f)
                yield return new WaitForSeconds(_delay);

            // 2) 升起（约 0.25s）—— 方块结构穿出地面；命中窗口**无条件**开启（升起完成瞬间起采样）
            PlayAttackSound();
            PlayRiseParticles();  // ↑ 破土粒子与升起动画同刻开播，时间线不受影响
            // Yielding a nested IEnumerator runs the whole rise to completion before the hold
            // window starts, so damage never begins mid-rise.
            yield return MovePose(_buriedLocal, _risenLocal, EvokerTuning.FangRiseSeconds);
            yield return HoldWindow();
            StopRiseParticles();  // ↑ 在 MovePose(收回) 之前止发射：残余粒子会在发射暂停后继续播到消亡，不会被收回动画截断

            // 3) 收回（≈0.3s → 共约 0.95s）后销毁
            yield return MovePose(_risenLocal, _buriedLocal, EvokerTuning.FangRetractSeconds);

            // Ends the instance and its per-fang hit set; entries this fang added to the static
            // cooldown map remain.
            Destroy(gameObject);
        }

        /// <summary>
        /// Linear interpolation over real frame time. With a 0.25s duration and 0.1s frames, the
        /// fractions go 0.4, 0.8, then 1.0, because 0.3/0.25 is clamped. The pose never overshoots
        /// the target.
        /// </summary>
        private IEnumerator MovePose(Vector3 from, Vector3 to, float duration)
        {
            // Still waits the same duration, so the timeline and the later damage window keep
            // their timing.
            if (VisualRoot == null)
            {
                // 没有视觉根也要按同样的时长推进时间线，避免伤害窗口开始得过早
                if (duration > 0f) yield return new WaitForSeconds(duration);
                yield break;
            }

            // A zero or negative duration snaps straight to the end pose instead of dividing by
            // zero.
            if (duration <= 0f)
            {
                ApplyLocalPose(to);
                yield break;
            }

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                ApplyLocalPose(Vector3.Lerp(from, to, Mathf.Clamp01(elapsed / duration)));
                yield return null;
            }

            // Writes the exact end pose after the loop, whatever fraction the last frame reached.
            ApplyLocalPose(to);
        }

        /// <summary>
        /// Samples once on entry, then once per frame while elapsed time stays under
        /// FangHoldSeconds. With a 0.4s hold and 0.15s frames, this samples at 0, 0.15 and 0.3s; at
        /// 0.45s it skips the sample and exits.
        /// </summary>
        private IEnumerator HoldWindow()
        {
            float elapsed = 0f;
            // 立刻先采一次，再逐帧持续采样至窗口结束
            SampleAndDamage();
            while (elapsed < EvokerTuning.FangHoldSeconds)
            {
                elapsed += Time.deltaTime;
                if (elapsed < EvokerTuning.FangHoldSeconds) SampleAndDamage();
                yield return null;
            }
        }

        //姿态应用 ============

        /// <summary>
        /// 把 VisualRoot 的「本地位置」设到指定姿态（直接写 <see cref="Transform.localPosition"/>，
        /// 不碰世界坐标接口）。父链无缩放时，写 localPosition 的结果与把这些
        /// 本地量加到生成位置上等价；刻意这样写，是为了让「改了谁」一眼可读——这里改的是视觉根的
        /// 相对姿态，唯一世界位姿在 Configure 里从未被生命周期代码改过。
        /// </summary>
    private void ApplyLocalPose(Vector3 localPosition)
        {
            // Without a visual root the pose calls do nothing, but the timeline still runs.
            if (VisualRoot == null) return;
            VisualRoot.localPosition = localPosition;
        }

        // ============ 音效 ============

        private void PlayAttackSound()
        {
            // Needs both the source and the clip; either missing means silence.
            if (AudioSource == null || AttackClip == null) return;
            AudioSource.PlayOneShot(AttackClip);
        }

        private void PlayRiseParticles()
        {
            if (RiseParticles == null) return;
            // A particle failure is only logged, so the coroutine keeps running.
            try
            {
                RiseParticles.Play();
            }
            catch (Exception e)
            {
                Plugin.Debug($"[Evoker] 地刺#{_index} 破土粒子播放失败（时间线不受影响）：{e.Message}");
            }
        }

        private void StopRiseParticles()
        {
            // ↑ StopEmitting（停发射不清粒子）：升起段粒子是「扬起来」的视觉，应当自然飘完而不是被截断
            if (RiseParticles == null) return;
            try
            {
                // The first argument also stops child particle systems.
                RiseParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            catch (Exception e)
            {
                Plugin.Debug($"[Evoker] 地刺#{_index} 破土粒子停止失败（时间线不受影响）：{e.Message}");
            }
        }

        // ============ 升程测定 ============

        internal static void ClearLevelState() { _lastHitAt.Clear(); }

        private void CapturePoses()
        {
            if (_posesCaptured) return;
            _posesCaptured = true;

            // Without a visual root both poses stay at zero, which is harmless because
            // ApplyLocalPose then does nothing.
            if (VisualRoot == null) return;

            // 记录视觉根的埋地本地位置。
            _buriedLocal = VisualRoot.localPosition;

            // 父链若带 Y 缩放（防御分支），把世界升程折回本地量，保证升起后**世界位置**确为升程本身。
            float parentYScale = 1f;
            if (VisualRoot.parent != null)
            {
                parentYScale = Mathf.Abs(VisualRoot.parent.lossyScale.y);
                // A near-zero parent scale is treated as 1 to avoid dividing by zero. With a
                // parent Y scale of 2, a 1.5m rise becomes a 0.75 local offset.
                if (parentYScale < 1e-4f) parentYScale = 1f;
            }

            _risenLocal = _buriedLocal + Vector3.up * (MeasureRiseHeight() / parentYScale);
        }

        private float MeasureRiseHeight()
        {
            // ① 优先：视觉根下所有渲染器的世界包围盒 Y 跨度——天然跟随模型真实形体
            if (VisualRoot != null)
            {
                // The argument true includes inactive children, so hidden parts of the model still
                // count toward the height.
                Renderer[] renderers = VisualRoot.GetComponentsInChildren<Renderer>(true);
                bool found = false;
                float minY = float.MaxValue;
                float maxY = float.MinValue;
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (r == null) continue;

                    // Only mesh renderers count, so particle or other renderers under the root
                    // cannot stretch the measured height.
                    if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;

                    Bounds b = r.bounds;
                    if (b.min.y < minY) minY = b.min.y;
                    if (b.max.y > maxY) maxY = b.max.y;
                    found = true;
                }

                // A span of 0.01m or less is treated as unmeasured and falls through to the next
                // source.
                if (found && maxY - minY > 0.01f)
                    return maxY - minY;
            }

            // ② 退路：伤害体积高度（专用 Trigger，作几何描述；不用碰撞体做判定）
            if (HitVolume != null)
            {
                // The collider's height in world units, including its transform's scale.
                float fromCollider = Mathf.Abs(HitVolume.size.y * HitVolume.transform.lossyScale.y);
                if (fromCollider > 0.01f)
                    return fromCollider;
            }

            // ③ 最后退路：默认值
            return DefaultRiseHeight;
        }

        // ============ 伤害 ============

        /// <summary>
        /// 一次伤害窗口采样：以本根上方 0.5m 为中心按伤害体积尺寸做 OverlapBox。
        /// 客户端实例不做判定。
        /// </summary>
        private void SampleAndDamage()
        {
            // Non-authoritative copies still animate and play sound but skip the physics query.
            if (!_authoritative) return;

            try
            {
                Vector3 sampleCenter = transform.position + Vector3.up * EvokerTuning.FangHitVolumeYOffset;
                Vector3 halfExtents = HitHalfExtents();
                Collider[] hits = Physics.OverlapBox(
                    sampleCenter,
                    halfExtents,
                    transform.rotation,
                    TargetMask,
                    QueryTriggerInteraction.Collide);

                for (int i = 0; i < hits.Length; i++)
                {
                    Collider c = hits[i];
                    if (c == null) continue;

                    // Player resolution runs first, so a collider that maps to a player never
                    // reaches the enemy path.
                    PlayerAvatar player = ResolvePlayer(c, sampleCenter);
                    if (player != null)
                    {
                        TryDamage(player);
                        continue;
                    }

                    Enemy enemy = ResolveEnemy(c);
                    if (enemy != null)
                        TryDamageEnemy(enemy, sampleCenter);
                }
            }
            catch (Exception e)
            {
                // 首次异常节流为 error（避免多实例刷屏）
                if (!_warnedSampleError)
                {
                    _warnedSampleError = true;
                    Plugin.Log?.LogError(
                        $"[Evoker] 地刺#{_index} 命中采样异常（本根后续仍会尝试，只是不刷屏）：{e}");
                }
            }
        }

        /// <summary>**怪打怪必须能命中**。唤魔者自身与其召唤物是已知例外（自伤保护），其余存活怪物一律正常受击。</summary>
    private bool IsEnemyHittable(Enemy enemy)
        {
            if (enemy == null) return false;

            EnemyHealth health = enemy.Health;
            if (health == null || !enemy.HasHealth) return false;
            // Dead enemies or those at zero health are skipped, even while their colliders still
            // overlap.
            if (health.dead || health.healthCurrent <= 0) return false;

            return !IsExcludedEnemy(enemy);
        }

        /// <summary>伤害体积的世界半长：HitVolume.size × 自身 lossyScale；无体积或尺寸退化时用默认值。</summary>
    private Vector3 HitHalfExtents()
        {
            if (HitVolume == null) return DefaultHitHalfExtents;

            Vector3 size = HitVolume.size;
            Vector3 scale = HitVolume.transform.lossyScale;
            Vector3 world = new Vector3(
                Mathf.Abs(size.x * scale.x),
                Mathf.Abs(size.y * scale.y),
                Mathf.Abs(size.z * scale.z));

            // If any axis is 0.01m or less, the whole default box is used instead of the
            // degenerate one.
            if (world.x <= 0.01f || world.y <= 0.01f || world.z <= 0.01f) return DefaultHitHalfExtents;
            return world * 0.5f;
        }

        /// <summary>命中体由 <see cref="TryDamage"/> 去重。玩家碰撞体可能在子物体上；玩家层碰撞体取最近的玩家。</summary>
    private static PlayerAvatar ResolvePlayer(Collider collider, Vector3 sampleCenter)
        {
            // The tumble component points back to its avatar, covering colliders that sit outside
            // the avatar's own hierarchy.
            PlayerTumble tumble = collider.GetComponentInParent<PlayerTumble>();
            if (tumble != null && tumble.playerAvatar != null)
                return tumble.playerAvatar;

            // A bare player-layer collider is matched to whichever listed player stands closest to
            // its bounds center.
            if (collider.gameObject.layer == PlayerLayer)
                return NearestPlayer(collider.bounds.center);

            return collider.GetComponentInParent<PlayerAvatar>();
        }

        private static PlayerAvatar NearestPlayer(Vector3 point)
        {
            GameDirector director = GameDirector.instance;
            List<PlayerAvatar> players = director != null ? director.PlayerList : null;
            // With no director or list, nothing resolves and the collider is then tried as an
            // enemy.
            if (players == null) return null;

            PlayerAvatar best = null;
            float bestSqr = float.MaxValue;

            for (int i = 0; i < players.Count; i++)
            {
                PlayerAvatar candidate = players[i];
                if (candidate == null) continue;

                float sqr = (candidate.transform.position - point).sqrMagnitude;
                // On equal distance the earlier player in the list is kept.
                if (sqr >= bestSqr) continue;
                bestSqr = sqr;
                best = candidate;
            }

            return best;
        }

        /// <summary>怪物候选同理取 Enemy；与玩家层一样兼容子物体上的碰撞体。</summary>
    private static Enemy ResolveEnemy(Collider collider)
        {
            Enemy enemy = collider.GetComponentInParent<Enemy>();
            if (enemy != null) return enemy;

            EnemyParent parent = collider.GetComponentInParent<EnemyParent>();
            // Falls back to searching down from an EnemyParent, including inactive children, when
            // the collider is not under the Enemy itself.
            if (parent != null)
                enemy = parent.GetComponentInChildren<Enemy>(true);

            return enemy;
        }

        private void TryDamage(PlayerAvatar player)
        {
            if (!IsPlayerHittable(player)) return;
            // The target joins this fang's set before the cooldown check. A target already on
            // cooldown when this fang first reaches it is therefore never hit by this fang, even
            // after the cooldown ends.
            if (!_hitTargets.Add(player)) return;
            float now = Time.time;
            // Cooldown is shared across fangs. If it were 0.5s, a second fang reaching the same
            // player 0.3s later would deal nothing.
            if (_lastHitAt.TryGetValue(player, out float lastHit) && now - lastHit < EvokerTuning.FangHitCooldownSeconds) return;
            RecordLastHit(player, now);

            // The config value is read at hit time, so changes apply to fangs already spawned.
            int dmg = IllagerConfig.EvokerFangDamage.Value;

            // ↑ _enemyIndex 是施法者唤魔者的 enemyIndex（写进地刺归因，用于击杀播报与计分）。
            // HurtOther 签名：(damage, center, playSound, enemyIndex, callEnemyOnHurt)
            player.playerHealth.HurtOther(dmg, player.transform.position, true, _enemyIndex, false);

            Plugin.Debug(
                $"[Evoker] 地刺#{_index} 命中 {player.name}：{dmg} 点" +
                $"（归因 enemyIndex={_enemyIndex}）。");
        }

        /// <summary>
        /// 对怪物施放伤害——**权威侧**用 IllagerConfig.EvokerFangDamage 造成。
        ///
        /// Hurt(damage, hitForce) 需要一个击退方向：以**采样中心 → 怪物**
        /// 的水平方向（归一化），退化（怪物恰在中心上下）时退回世界前向。
        /// </summary>
    private void TryDamageEnemy(Enemy enemy, Vector3 sampleCenter)
        {
            if (!IsEnemyHittable(enemy)) return;
            if (!_hitTargets.Add(enemy)) return;
            float now = Time.time;
            if (_lastHitAt.TryGetValue(enemy, out float lastHit) && now - lastHit < EvokerTuning.FangHitCooldownSeconds) return;
            RecordLastHit(enemy, now);

            Vector3 toEnemy = enemy.transform.position - sampleCenter;
            toEnemy.y = 0f;
            // Knockback is horizontal only. An enemy offset (3, 2, 4) from the center gets (0.6,
            // 0, 0.8). Offsets under 1mm fall back to world forward.
            Vector3 force = toEnemy.sqrMagnitude >= 1e-6f ? toEnemy.normalized : Vector3.forward;

            int dmg = IllagerConfig.EvokerFangDamage.Value;
            // 怪物侧 Hurt(damage, hitForce)：敌人侧无归因参数，只传击退方向
            enemy.Health.Hurt(dmg, force);

            Plugin.Debug(
                $"[Evoker] 地刺#{_index} 命中怪物 {enemy.name}：{dmg} 点" +
                $"（击退方向 ({force.x:F2},{force.y:F2},{force.z:F2})，归因 enemyIndex={_enemyIndex} —— 敌人侧无归因参数）。");
        }

        private bool IsExcludedEnemy(Enemy enemy)
        {
            // 自身唤魔者：避免把自己的地刺伤给自己
            if (_enemyIndex >= 0 && SemiFunc.EnemyGetIndex(enemy) == _enemyIndex) return true;

            // Only a VexBehaviour on the Enemy's own object counts; parents and children are not
            // checked.
            if (enemy.GetComponent<VexBehaviour>() != null) return true;

            return false;
        }

        /// <summary>
        /// Pruning collects keys first, then removes them, because the dictionary cannot change
        /// during foreach. If every entry is still recent, the map keeps growing past the threshold
        /// and every later hit rescans it.
        /// </summary>
        private static void RecordLastHit(Component target, float now)
        {
            _lastHitAt[target] = now;
            if (_lastHitAt.Count <= LastHitPruneThreshold) return;

            float expireBefore = now - LastHitMemorySeconds;
            List<Component> stale = null;
            foreach (KeyValuePair<Component, float> pair in _lastHitAt)
            {
                // Unity's null check also catches destroyed objects still held as keys, so these
                // are removed along with entries older than five seconds.
                if (pair.Key != null && pair.Value >= expireBefore) continue;
                if (stale == null) stale = new List<Component>();
                stale.Add(pair.Key);
            }
            if (stale == null) return;

            for (int i = 0; i < stale.Count; i++) _lastHitAt.Remove(stale[i]);
        }

        private static bool IsPlayerHittable(PlayerAvatar player)
        {
            // Disabled or dead players and players without a health component are skipped before
            // any bookkeeping.
            return player != null && !player.isDisabled && !player.deadSet && player.playerHealth != null;
        }
    }
}
