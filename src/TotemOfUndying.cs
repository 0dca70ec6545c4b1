/*
 * A component sharing a GameObject with ItemReviveItem that customizes that one revive item. When
 * it wakes or is enabled, it writes the revive charge time into the instance and can empty the
 * vanilla Sound clips and stop its AudioSources. When the RPC patch calls PlayReviveEffects, it
 * spawns particles and a random sound at the revive point, then starts a spinning, shrinking exit
 * animation. The destroy patch calls TryTakeOverDestroy on every DestroyObject. The state moves
 * Idle → Animating → Done. The coroutine's final DestroyObject passes once the state is Done, and
 * a deadline lets a later call pass if the coroutine stopped.
 */
using System;
using System.Collections;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Illagers
{
    // 【不死图腾】与 ItemReviveItem 挂在同一节点上。
    //
    // 这个组件只管使用后的表现（粒子 / 音效 / 退场动画），外加本实例上 ItemReviveItem 的复活充能时长与静音；
    // 全部按实例判定，不动 ItemReviveItem 的任何静态状态。
    //
    // ── 二阶段退场：先表现、后销毁 ──
    // ItemReviveItem.ReviveAndDestroy 复活完成后调 PhysGrabObjectImpactDetector.DestroyObject()。
    // 退场动画已起时，补丁拦截那一下调用、本次不批准销毁（返回 false 跳过原版方法体）。
    // 动画播完后才真正调一次 DestroyObject——那次会被补丁放行（_exitState 已是 Done）。
    // 放行的判据是状态字段，**绝不看调用者是谁**：DestroyObject 是原版公开方法，别的物品也在用。
    [DisallowMultipleComponent]
    public sealed class TotemOfUndying : MonoBehaviour
    {
        // ── 调参（Inspector 可调）──

        [Tooltip("检索半径相对原版基准的倍数（原版：普通 3 m / 全员倒地 6 m）。按半径放大，不按面积/体积换算。" +
                 "设为 1 可临时关掉扩范围。默认值来自配置项 TotemRangeMultiplier（cfg 里改）。")]
        public float RangeMultiplier = IllagerConfig.TotemRangeMultiplier.Value;

        [Tooltip("复活充能时长（秒）。原版硬编码 5 s。\n" +
                 "有效下限 2.5 s —— 原版还要求尸体静止满 2.5 s 才结算复活，再低不会更快（低于下限会被钳住并告警）。")]
        public float ReviveSeconds = EvokerTuning.TotemReviveSeconds;

        [Tooltip("暂时关闭原版「复活无人机」的全部音效（图腾复用了 ItemReviveItem）。\n" +
                 "将来要加回复活音效时：取消勾选本项，或直接删除本标记里的静音逻辑。")]
        public bool MuteVanillaSounds = true;

        [Header("使用后表现")]

        [Tooltip("复活瞬间同时播放的粒子（数组里每个都会 Instantiate 一份再播）。\n" +
                 "⚠️ 必须关掉这些粒子的 Play On Awake，否则会先自己播一轮再被 Play，出现重影。\n" +
                 "注意：原版 ItemReviveItem 自己的复活粒子已由补丁跳过，两套别同时开。\n" +
                 "【位置】粒子出现在**复活点**（倒地玩家的位置），不是节点自己摆的地方 —— 所以节点挂在哪个父物体下、" +
                 "摆在哪，都不影响它出现的位置；" +
                 "但**别把节点放进 reviver（模型根）里**：退场动画会把它缩到 0，而内容会继承那条父链的缩放" +
                 "（reviver 的 localScale 只有 0.15，副本会变成 15% 大小）。")]
        public ParticleSystem[] ReviveParticles;

        [Tooltip("复活瞬间随机播放一条的音效（数组随机取非空项）。\n" +
                 "播放走原版 Sound 链路，宿主被销毁也不会被掐断。")]
        public AudioClip[] ReviveSounds;

        [Tooltip("退场动画缩放的模型根。留空则自动找 Enable/Mesh and Colliders/Mesh/reviver。\n" +
                 "找不到就只播粒子/音效、不做动画（不会卡住销毁）。")]
        public Transform ExitScaleTarget;

        [Tooltip("退场动画时长（秒）。动画期间抓取被锁、物品不显示，结束才真正销毁。")]
        public float ExitAnimationSeconds = 0.5f;

        [Tooltip("退场动画全程绕 Y 轴转过的总角度（度）。720 = 两圈。")]
        public float ExitSpinDegrees = 720f;

        // ── 退场状态（二阶段销毁）──

        private enum ExitState { Idle, Animating, Done }

        /// <summary>
        /// Done is never left once reached. Animating is entered only by the first intercepted
        /// DestroyObject after the animation started, never by the coroutine itself.
        /// </summary>
        private ExitState _exitState = ExitState.Idle;
        /// <summary>
        /// Tells "animation started" apart from "never started" while the state is still Idle. It
        /// is set only after the coroutine has been started.
        /// </summary>
        private bool _exitStarted;
        /// <summary>
        /// Keeps the effects to at most one run per instance, even if the RPC arrives again.
        /// </summary>
        private bool _reviveEffectsFired;

        private Transform _exitTarget;
        /// <summary>
        /// Records only a successful path lookup; a failed lookup is tried again on the next call.
        /// </summary>
        private bool _exitTargetResolved;
        private Vector3 _exitStartScale;
        private float _exitElapsed;
        /// <summary>
        /// Time.time after which an Animating gate stops blocking. It stays 0 until the animation
        /// starts.
        /// </summary>
        private float _exitDeadline;
        private bool _muted;

        /// <summary>
        /// Awake and OnEnable both call the Ensure methods; their flags make repeat calls do
        /// nothing, so each runs its work once per instance.
        /// </summary>
        private void Awake()
        {
            // 复活充能时长写**本实例**的字段（见 EnsureReviveTimeApplied）。
            EnsureVanillaSoundsMuted();
            EnsureReviveTimeApplied();
        }

        private void OnEnable()
        {
            EnsureVanillaSoundsMuted();
            EnsureReviveTimeApplied();
        }

        // 复活充能时长：原版是 5 s 的字段初值，这里只改本实例上的那一份。
        // 原版还要求**尸体静止满 reviveTime 秒**才结算复活，低于下限的值没有意义——钳到下限并告警。
        private const float ReviveSecondsFloor = 2.5f;

        /// <summary>
        /// Writes ReviveSeconds into this instance's reviveTime through the cached accessor. The
        /// flag is set before any check, so a missing ItemReviveItem or accessor is not retried on
        /// a later OnEnable. The negated comparison also catches NaN: NaN &gt;= 2.5 is false, so
        /// NaN, 1.0 or negative values all become 2.5, while 3.0 is written unchanged.
        /// </summary>
        private void EnsureReviveTimeApplied()
        {
            if (_reviveTimeApplied) return;
            _reviveTimeApplied = true;
            try
            {
                var item = GetComponent<ItemReviveItem>();
                if (item == null)
                {
                    Plugin.Log?.LogError("[Totem] 本节点上没有 ItemReviveItem，复活充能时长改不了（图腾应与它同节点，G7 第 3 条）—— 保持原版的 5 s。");
                    return;
                }
                var field = ReviveTimeRef.Get();
                if (field == null) return;
                var seconds = ReviveSeconds;
                if (!(seconds >= ReviveSecondsFloor))
                {
                    Plugin.Log?.LogWarning($"[Totem] ReviveSeconds={seconds} 无效或低于下限，已钳到 {ReviveSecondsFloor:F1}s。" +
                                           $"原版还要求尸体静止满 {ReviveSecondsFloor:F1}s 才结算复活，再低不会更快（见 EvokerTuning.TotemReviveSeconds）。");
                    seconds = ReviveSecondsFloor;
                }
                field(item) = seconds;
                Plugin.Debug($"[Totem] 复活充能时长已按实例写为 {seconds:F2}s（原版硬编码 5 s）。");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[Totem] 写入复活充能时长失败（保持原版 5 s）：" + e);
            }
        }

        private bool _reviveTimeApplied;

        // 每个实例只静音一次；MuteVanillaSounds 关掉时原版音效原样保留。
        private void EnsureVanillaSoundsMuted()
        {
            // _muted is set before MuteInstance runs, so a failure is logged once and not retried.
            if (_muted || !MuteVanillaSounds) return;
            _muted = true;
            try
            {
                MuteInstance();
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[Totem] 静音原版复活无人机音效失败（不影响图腾本身功能）：" + e);
            }
        }

        /// <summary>
        /// 清空这颗图腾挂着的 <see cref="ItemReviveItem"/> 上所有 Sound 字段的音效数组——改的是**这一个对象自己的 Sound**；
        /// 再停掉子树里的全部 AudioSource 并关掉它们的 playOnAwake。
        /// 详细背景见 <see cref="MuteVanillaSounds"/>。
        /// </summary>
        private void MuteInstance()
        {
            // Reflects over all public and non-public instance fields of ItemReviveItem declared
            // as Sound. For each non-null Sound, it replaces the clip array with an empty one.
            // Arrays already empty are skipped, so the count reports only real changes.
            var item = GetComponent<ItemReviveItem>();
            if (item == null) return;

            var cleared = 0;
            foreach (var field in typeof(ItemReviveItem).GetFields(System.Reflection.BindingFlags.NonPublic
                                                                   | System.Reflection.BindingFlags.Public
                                                                   | System.Reflection.BindingFlags.Instance))
            {
                if (field.FieldType != typeof(Sound)) continue;
                if (!(field.GetValue(item) is Sound sound)) continue;
                if (sound.Sounds != null && sound.Sounds.Length == 0) continue;
                sound.Sounds = new AudioClip[0];
                cleared++;
            }

            // The true argument includes inactive children. Turning off playOnAwake keeps sources
            // that are enabled later from starting by themselves.
            var sources = GetComponentsInChildren<AudioSource>(true);
            for (var i = 0; i < sources.Length; i++)
            {
                sources[i].Stop();
                sources[i].playOnAwake = false;
            }

            Plugin.Debug($"[Totem] 已静音原版复活无人机音效：清空 {cleared} 条 Sound，停止 {sources.Length} 个 AudioSource。");
        }

        // ─────────────────────────────────────────────────────────
        // 补丁调用的入口（按实例判定，不给 ItemReviveItem 加任何状态）
        // ─────────────────────────────────────────────────────────

        /// <summary>该复活物体是否就是一颗不死图腾（挂了本组件）。</summary>
        internal static TotemOfUndying FindOn(ItemReviveItem reviveItem)
        {
            return reviveItem == null ? null : reviveItem.GetComponent<TotemOfUndying>();
        }

        /// <summary>
        /// 复活瞬间的表现：粒子 + 音效 + 退场动画起手（补丁拦下原版 ReviveParticlesRPC 后调用）。
        /// 只做一次；异常吞掉只写日志（表现是锦上添花，不影响复活和销毁本身）。
        /// </summary>
        internal void PlayReviveEffects(Vector3 effectPosition)
        {
            if (_reviveEffectsFired) return;
            _reviveEffectsFired = true;

            try
            {
                Plugin.Debug($"[Totem] 复活表现：开始（复活点 {effectPosition}）。");
                // Runs in order: particles, then sound, then exit animation. An exception in an
                // earlier step skips the later ones, including the animation, and the destroy gate
                // then lets the vanilla destroy through because the animation never started.
                SpawnReviveParticles(effectPosition);
                Plugin.Debug($"[Totem] 复活表现：粒子完成（ReviveParticles 配置 {(ReviveParticles == null ? "null（字段未接）" : $"{ReviveParticles.Length} 只")}）。");
                PlayReviveSound(effectPosition);
                Plugin.Debug("[Totem] 复活表现：音效完成。");
                StartExitAnimation();
                Plugin.Debug("[Totem] 复活表现：退场动画完成。");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[Totem] 复活表现异常（本次跳过表现，复活流程继续）：" + e);
            }
        }

        // ── 粒子：在复活点（倒地玩家身上）瞬间爆一下，播完自毁 ──

        private void SpawnReviveParticles(Vector3 effectPosition)
        {
            if (ReviveParticles == null) return;

            for (var i = 0; i < ReviveParticles.Length; i++)
            {
                var src = ReviveParticles[i];
                if (src == null) continue;

                // 留空的数组槽常见（prefab 上故意留空），跳过
                var instance = UnityEngine.Object.Instantiate(src, effectPosition, src.transform.rotation);
                instance.Play(true); // 子树一并播
                UnityEngine.Object.Destroy(instance.gameObject, BurstLifetime(instance));
            }
        }

        /// <summary>
        /// 副本存活秒数 = 粒子时长 + 最长粒子寿命，夹在 [1,10]，再加 0.5 秒余量。
        /// 一次性爆发类特效本来就该自己播完就走——把寿命交给它自己的时间轴，而不是写死数字。
        /// </summary>
        private static float BurstLifetime(ParticleSystem ps)
        {
            var seconds = 1f;
            try
            {
                var main = ps.main;
                // Example: duration 2 plus a start lifetime of 1.5 gives 3.5, which lies within
                // [1,10], plus 0.5 makes 4 seconds; a total of 30 would become 10.5.
                seconds = main.duration + main.startLifetime.constantMax;
            }
            catch (Exception)
            {
                // 读数失败：按 1 秒处理
            }
            return Mathf.Clamp(seconds, 1f, 10f) + 0.5f;
        }

        // ── 音效：随机取一条，走原版 Sound 链路（宿主被销毁也不会被掐断） ──

        private void PlayReviveSound(Vector3 effectPosition)
        {
            // A null array, an empty array or one holding only null slots gives no sound and a
            // warning; particles are already out, and the exit animation still starts.
            var clip = PickRandomClip(ReviveSounds);
            if (clip == null)
            {
                Plugin.Log?.LogWarning("[Totem] 复活音效未播放：ReviveSounds " +
                                       (ReviveSounds == null ? "为 null（字段未接）" : $"长度为 {ReviveSounds.Length}（空数组或全是空槽）") +
                                       "。若你确信 prefab 上已接好音效，请检查**导出的 bundle 与 r2modman profile 里的 DLL 是否为最新**" +
                                       "——本仓库已知坑：Unity 工程里的手动快照 DLL 与 profile 里的包会互相覆盖，会让新字段在运行时\"莫名消失\"" +
                                       "（ReviveSounds 是 2026-10-04 才加的字段）。");
                return;
            }

            try
            {
                // 原版 Sound 链路：宿主被 Destroy 也不会被掐掉
                var sound = new Sound
                {
                    Sounds = new[] { clip },
                    Volume = 0.5f,
                    VolumeRandom = 0f,
                    // 3D 化：有距离衰减与遮挡
                    SpatialBlend = 1f,
                };
                // If this throws, the catch falls back to PlayClipAtPoint with the same clip,
                // position and volume.
                sound.Play(effectPosition, 1f, 1f, 1f, 1f);
                // Only reached when Play returned normally; the fallback below plays the same clip
                // at the same spot and volume.
                Plugin.Debug($"[Totem] 复活音效播放：路径=原版 Sound.Play，clip={clip.name}，时长 {clip.length:F2}s，位置={effectPosition}。");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Totem] 原版 Sound 播放失败，已退回 PlayClipAtPoint（听感会略有差异）：" + e.Message);
                AudioSource.PlayClipAtPoint(clip, effectPosition, 0.5f);
            }
        }

        private static AudioClip PickRandomClip(AudioClip[] clips)
        {
            if (clips == null || clips.Length == 0) return null;

            // Starts at a random index and walks forward with wrap-around, returning the first
            // non-null clip. Example: length 4 with start 2 checks slots 2, 3, 0, 1.
            var start = UnityEngine.Random.Range(0, clips.Length);
            for (var i = 0; i < clips.Length; i++)
            {
                var clip = clips[(start + i) % clips.Length];
                if (clip != null) return clip;
            }
            return null;
        }

        // ── 退场动画：越转越小消失（整个过程只重设局部缩放，不依赖当前缩放值的正负符号） ──

        private Transform ResolveExitTarget()
        {
            // A target set in the Inspector always wins; otherwise the fixed-path lookup is used
            // and kept once it succeeds.
            if (ExitScaleTarget != null) return ExitScaleTarget;
            if (_exitTargetResolved) return _exitTarget;

            // 按固定路径在本节点下找模型根
            _exitTarget = transform.Find("Enable/Mesh and Colliders/Mesh/reviver");
            if (_exitTarget != null) _exitTargetResolved = true;
            return _exitTarget;
        }

        private void StartExitAnimation()
        {
            var target = ResolveExitTarget();
            // Returns before locking grab, setting the deadline or _exitStarted, so the gate
            // treats this revive as having no animation and lets the vanilla destroy run.
            if (target == null)
            {
                // 找不到缩放目标：不启动动画，原版销毁照常放行（不会卡死图腾）
                Plugin.Log?.LogWarning("[Totem] 找不到退场缩放目标（ExitScaleTarget 未拖，且 Enable/Mesh and Colliders/Mesh/reviver 不存在）：" +
                                       "本次不做退场动画，销毁照常放行。");
                return;
            }

            // 动画全程锁住抓取
            LockGrabForExit();

            _exitTarget = target;
            _exitStartScale = target.localScale;
            _exitElapsed = 0f;
            // 期限 = 动画时长 + 1 s 余量；动画协程若被失活中断，期限到了也会放行销毁（见 TryTakeOverDestroy）
            _exitDeadline = Time.time + Mathf.Max(0.05f, ExitAnimationSeconds) + 1f;
            StartCoroutine(ExitAnimationRoutine());

            // Set last, so if an earlier line throws, the gate still sees no animation and does
            // not block the destroy.
            _exitStarted = true;
        }

        /// <summary>
        /// 动画期间禁止被抓取（PhysGrabObject.OverrideGrabDisable）。
        /// 本机玩家正抓着时顺手释放一次，避免残留抓取体照着缩放的模型走。
        /// </summary>
        private void LockGrabForExit()
        {
            try
            {
                var physGrab = GetComponent<PhysGrabObject>();
                if (physGrab == null) return;

                // 比动画稍长，覆盖掉动画结束前的最后一帧
                physGrab.OverrideGrabDisable(Mathf.Max(0.05f, ExitAnimationSeconds) + 0.25f);

                // 已有人抓着时释放一次；只动本机那位，不替别人松手
                if (physGrab.playerGrabbing != null)
                {
                    for (var i = 0; i < physGrab.playerGrabbing.Count; i++)
                    {
                        var grabber = physGrab.playerGrabbing[i];
                        // Only the local player's grab is released; other players' grabs are left
                        // alone.
                        if (grabber != null && grabber.isLocal) grabber.OverrideGrabRelease(-1, 0.5f);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[Totem] 锁抓取失败（动画照常播，只是这 0.5 秒仍可被抓）：" + e);
            }
        }

        /// <summary>
        /// Works on local copies of the target and its start scale. Each frame it rotates by the
        /// spin rate times deltaTime and sets the scale to startScale × (1 − elapsed/seconds).
        /// Example: 720° over 0.5 s spins at 1440°/s, and at 0.25 s elapsed the scale is half the
        /// start.
        /// </summary>
        private IEnumerator ExitAnimationRoutine()
        {
            var target = _exitTarget;
            var startScale = _exitStartScale;
            var seconds = Mathf.Max(0.05f, ExitAnimationSeconds);

            while (_exitElapsed < seconds)
            {
                if (target == null) break; // 目标被外力销毁 → 直接收尾

                var dt = Time.deltaTime;
                _exitElapsed += dt;

                // 转出来的角度只用 Rotate 相对旋转：不读当前 localEulerAngles，
                // 所以无论预制体里设的是 0~360 还是 -360~0 都不影响最终效果
                target.Rotate(Vector3.up, ExitSpinDegrees / seconds * dt);

                // 每帧从开局缩放算一次，不累乘 Time.deltaTime —— 避免低帧率下提前跌破零
                target.localScale = startScale * (1f - Mathf.Clamp01(_exitElapsed / seconds));

                yield return null;
            }

            if (target != null) target.localScale = Vector3.zero;

            // Done is set before DestroyObject is called, so the prefix sees Done and lets this
            // call run the original destroy.
            _exitState = ExitState.Done;

            // 真正销毁：经由原版入口 DestroyObject，补丁此时会放行
            // （_exitState 已是 Done，判据是状态字段，不看调用来路）
            try
            {
                var detector = GetComponent<PhysGrabObjectImpactDetector>();
                if (detector != null) detector.DestroyObject(true, false);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[Totem] 退场动画收尾后的销毁调用异常（图腾可能不会自行消失）：" + e);
            }
        }

        /// <summary>退场动画是否已经播完（动画播完 → 该真正销毁了）。</summary>
        internal bool ExitAnimationDone => _exitState == ExitState.Done;

        /// <summary>
        /// 补丁在拦截原版销毁时调用：true = 本次销毁请求归这颗图腾，由动画收尾再放行。
        /// 退场动画没起过（例如找不到缩放目标）时返回 false，原版销毁照常执行。
        ///
        /// 超时保险：动画协程若被失活中断，<see cref="_exitDeadline"/> 到期后**放行**
        /// （图腾可见地多活一个动画工期，也不会卡死销毁）。
        /// </summary>
        internal bool TryTakeOverDestroy()
        {
            // Done returns false. Animating returns true until the deadline passes, then switches
            // to Done and returns false. Idle with no animation returns false. Idle after the
            // animation started becomes Animating and returns true. If no destroy request arrives
            // before the coroutine ends, the state goes straight from Idle to Done.
            if (_exitState == ExitState.Done) return false; // 动画已播完 → 原版销毁明确放行

            if (_exitState == ExitState.Animating)
            {
                if (_exitDeadline > 0f && Time.time > _exitDeadline)
                {
                    _exitState = ExitState.Done;
                    Plugin.Log?.LogWarning("[Totem] 退场动画超时未收尾（协程可能被失活中断），放行原版销毁。");
                    return false;
                }
                return true; // 动画播放中 → 拦下本次销毁
            }

            // Idle：退场动画没起过 → 原版销毁照常放行
            if (!_exitStarted) return false;

            // 退场动画已起：标记播放中，本次销毁让位给动画
            _exitState = ExitState.Animating;
            return true;
        }
    }
}
