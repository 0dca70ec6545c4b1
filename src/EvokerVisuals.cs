/*
 * Drives the evoker's look from requests made by other code. ApplyState shows one of two model
 * roots and plays the Stand, Walk or Cast animator state on it, while FlashHurt, PlayVoice and the
 * cast particle methods add a hurt tint, voice lines and hand particles. A Cast request starts a
 * lock measured against Time.time, and a Stand or Walk request made in that same frame is parked
 * until Update applies it once the lock ends. Animator setup is checked lazily inside ApplyState
 * and hurt renderers are collected lazily inside FlashHurt, and ResetForSpawn clears this cached
 * and timed state so a reused instance starts again from Stand. Every public entry catches and
 * logs its own exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using REPOLib.Modules;
using UnityEngine;

namespace Illagers
{
    /// <summary>
    /// 唤魔者表现层（EvokerVisuals.cs）。
    ///
    /// 载体：`WalkModel` / `CastModel` 两个 GameObject 互斥开关，各挂自己的 `Animator`。
    ///
    /// 【状态机】`Stand / Walk / Cast`。与 Cast 请求同帧到达的 Stand/Walk 请求会暂存，
    /// 待施法锁结束后由 Update 套用，避免 Cast 当帧被顶掉闪一下。
    ///
    /// `ApplyState(Cast, normalizedTime)` 可从施法窗口中段接入；普通唤起仍从头播。
    /// </summary>
    public sealed class EvokerVisuals : MonoBehaviour
    {
        // ==================== ① 模型 ====================
        // 每个状态切一个模型 GameObject：Stand/Walk→WalkModel / Cast→CastModel。
        // 拖引用丢了只 warn、不崩。

        [Header("模型（G3 第 1/2 条）")]
        [Tooltip("无手版模型（EvokerWithoutHands）根。Stand / Walk 用它。初始只显示这一个。")]
        public GameObject WalkModel;

        [Tooltip("有手版模型（Evoker）根。Cast 用它。")]
        public GameObject CastModel;

        [Tooltip("无手版模型自己的 Animator，Controller = EvokerWalk.controller（State 名见 EvokerTuning.AnimState*）。")]
        public Animator WalkAnimator;

        [Tooltip("有手版模型自己的 Animator，Controller = EvokerCast.controller。**不要**把新 Controller 填到原版 Bomb Animator 上。")]
        public Animator CastAnimator;

        [Header("施法粒子")]
        [Tooltip("**召唤恼鬼**施法时播的粒子。**数组**：唤魔者是双手同时抬手，左右手各放一只才对称，所以按「一只手一个」拖进来（通常 2 个；多拖几个也行，整组一起播）。留空 = 不播，静默跳过。\n⚠\uFE0F prefab 里每一只都必须 **Play On Awake = 关**：它们一直挂在模型上，不会像 VexVisuals.DeathBurst 那样每次 Instantiate 一份，所以一旦出生即自播，就成了「这只怪被召唤出来就一直冒烟」；池化复用更糟 —— 上一世播到一半被 Despawn，下一世带着残留接着冒。播放 / 停止完全由 ShowCastParticles / HideCastParticles 控制。")]
        public ParticleSystem[] SummonCastParticles;

        [Tooltip("**地刺**施法时播的粒子，必须与召唤那组是**不同的资产**（两个技能的起手区分就靠它）。数组语义与 SummonCastParticles 相同：也是按「一只手一个」拖进来（通常 2 个）。\n⚠\uFE0F 同上：prefab 里每一只都要 **Play On Awake = 关**，否则出生即常驻冒烟（VexVisuals.DeathBurst 踩过的坑）。留空 = 不播，静默跳过。")]
        public ParticleSystem[] FangCastParticles;

        // ==================== ② 音效 ====================
        // 挂一个 AudioSource，spatialBlend=1（3D）。

        [Header("音效（G9：3D 空间音效）")]
        public AudioSource AudioSource;

        [Tooltip("Assets/Illager/Voice/Evoker-and-Vex/evoker/ 下 ambient 类。留空则静默，不报错。")]
        public AudioClip[] IdleClips;

        [Tooltip("cast_spell 类。")]
        public AudioClip[] CastClips;

        [Tooltip("hurt 类。")]
        public AudioClip[] HurtClips;

        [Tooltip("death 类。**由代码走脱离敌人的临时声源播**，否则会被 Despawn 当帧掐断。留空则静默。")]
        public AudioClip[] DeathClips;

        // ==================== 内部状态 ====================

        /// <summary>Cast 锁定窗口（秒）。</summary>
        private const float CastWindowSeconds = 1f;
        /// <summary>
        /// Length of the hurt tint in seconds; HurtFlashRoutine reaches full red at the midpoint,
        /// 0.2 s, and is back to none at 0.4 s.
        /// </summary>
        private const float HurtFlashDuration = 0.4f;

        /// <summary>
        /// False until the current _state has been pushed to the models and animators. While it is
        /// false, a request for the same state is still applied instead of skipped, and
        /// ResetForSpawn relies on this.
        /// </summary>
        private bool _visualsApplied;
        /// <summary>
        /// Time.time value at which the cast lock ends; ApplyState, EnterCast and Update all
        /// compare against it.
        /// </summary>
        private float _castLockUntil;
        /// <summary>
        /// The Stand or Walk state parked during a cast lock; it is read only while
        /// _hasPendingState is true.
        /// </summary>
        private EvokerVisualState _pendingState;
        private bool _hasPendingState;
        /// <summary>
        /// Set only once both animators and both controllers exist, so until then the check repeats
        /// on every ApplyState call, while its warning is printed once.
        /// </summary>
        private bool _validated;
        /// <summary>
        /// Shared by EnsureValidated and every PlayState call, so once any one animator warning has
        /// been logged, all the other animator warnings stay silent.
        /// </summary>
        private bool _warnedAnimatorMissing;
        private bool _warnedModelMissing;

        private EvokerVisualState _state = EvokerVisualState.Stand;
        // 追踪 Cast 请求所在帧：同帧到达的 Stand/Walk 请求暂存到 _pendingState，
        // Update 再于施法锁结束后套用，避免当帧顶掉 Cast 形成闪帧。
        private int _castRequestFrame = -1;

        // ==================== 受击闪红 ====================

        private static readonly int ColorOverlayId = Shader.PropertyToID("_ColorOverlay");
        private static readonly int ColorOverlayAmountId = Shader.PropertyToID("_ColorOverlayAmount");
        private static readonly Color HurtColor = Color.red;

        /// <summary>
        /// Null until EnsureHurtTargets runs. An empty list means the scan ran but found no
        /// tintable renderer, and FlashHurt then does nothing.
        /// </summary>
        private List<HurtTarget> _hurtTargets;
        /// <summary>
        /// True only when the enemy health's renderer list holds every counted renderer; FlashHurt
        /// then leaves the tint to that component.
        /// </summary>
        private bool _enemyHealthCoversModels;
        private bool _warnedHurtShader;
        /// <summary>
        /// Handle of the running flash coroutine, kept so a new hit or a reset can stop it before
        /// starting over.
        /// </summary>
        private Coroutine _hurtRoutine;

        // ==================== 对外入口 ====================

        /// <summary>
        /// 切表现状态。`normalizedTime` 仅 Cast 生效：0 = 从头播；>0 = 从该比例接入。
        /// </summary>
        public void ApplyState(EvokerVisualState state, float normalizedTime = 0f)
        {
            try
            {
                // Validation never blocks the switch: a missing animator only makes PlayState skip
                // the animation, while the model still changes.
                EnsureValidated();

                // Cast skips the parking logic. EnterCast also clears any parked request, so a
                // later Cast wins over an earlier Walk made in the same frame.
                if (state == EvokerVisualState.Cast)
                {
                    EnterCast(normalizedTime);
                    return;
                }

                // 与 Cast 请求同帧、且仍在施法锁内的请求暂存，交给 Update
                bool castLocked = _state == EvokerVisualState.Cast
                                  && Time.time < _castLockUntil
                                  && Time.frameCount == _castRequestFrame;
                // Parking happens only in the frame of the Cast request. A Walk request one frame
                // later, still inside the lock, falls through and replaces Cast at once.
                if (castLocked)
                {
                    _pendingState = state;
                    _hasPendingState = true;
                    return;
                }

                // A direct switch cancels any parked request, so Update cannot overwrite it later.
                _hasPendingState = false;
                // A repeat request for the state already shown is a no-op, so callers can send the
                // state every frame without restarting its animation.
                if (state == _state && _visualsApplied)
                    return;

                _state = state;
                _visualsApplied = true;
                ApplyVisualState(state);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[EvokerVisuals] ApplyState({state}) 异常，本次切换已跳过（表现层不连带崩行为层）：{ex}");
            }
        }

        /// <summary>
        /// 受击闪红（协程驱动）。若原版 EnemyHealth 的 renderers 已覆盖全部模型 Renderer，则交给原版闪红。
        /// </summary>
        public void FlashHurt()
        {
            try
            {
                // The scan runs once per spawn; ResetForSpawn nulls the list to force a fresh
                // scan.
                EnsureHurtTargets();
                // 原版已覆盖全部模型 Renderer 时不重复闪红。
                if (_enemyHealthCoversModels)
                    return;
                if (_hurtTargets.Count == 0)
                    return;

                // Stops a running flash and removes its tint first, so back-to-back hits restart
                // the 0.4 s curve instead of running two coroutines at once.
                StopHurtFlash();
                _hurtRoutine = StartCoroutine(HurtFlashRoutine());
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[EvokerVisuals] FlashHurt 异常（这次受击不闪红）：" + ex);
            }
        }

        public void PlayVoice(EvokerVoice voice)
        {
            try
            {
                // PickClips returns null for an unknown voice and for a null or empty array, so
                // the index below always falls inside the array.
                var clips = PickClips(voice);
                if (clips == null) return;

                // The integer Random.Range excludes its upper bound, so every index from 0 to
                // Length - 1 can be picked.
                var clip = clips[UnityEngine.Random.Range(0, clips.Length)];
                if (clip == null) return;

                // Idle goes through IllagerAudio at the current position and plays even without an
                // AudioSource. The other voices need the AudioSource and are silent without it.
                if (voice == EvokerVoice.Idle)
                {
                    IllagerAudio.PlayClip(clip, transform.position, IllagerAudio.VoiceVolume);
                }
                else if (AudioSource != null)
                {
                    // PlayDetached copies this source's mixer group, volume, pitch and distances
                    // onto a new object that is not a child of this one.
                    if (voice == EvokerVoice.Death)
                        PlayDetached(clip);
                    else
                        AudioSource.PlayOneShot(clip);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[EvokerVisuals] PlayVoice({voice}) 异常（本次静音）：" + ex);
            }
        }

        // ==================== 施法粒子 ====================

        /// <summary>按技能起播对应那组粒子；起播前先停掉两组残留。</summary>
        public void ShowCastParticles(EvokerSpell spell)
        {
            try
            {
                ParticleSystem[] systems;
                // An unknown spell leaves systems null; both groups are still stopped below, so
                // the call then acts like HideCastParticles.
                switch (spell)
                {
                    case EvokerSpell.Summon: systems = SummonCastParticles; break;
                    case EvokerSpell.Fang:   systems = FangCastParticles;   break;
                    default: systems = null; break;
                }

                // Both groups stop before either starts, so switching from Summon to Fang leaves
                // no particles from the other group, and repeating the same spell restarts its
                // group from empty.
                StopCastParticles(SummonCastParticles);
                StopCastParticles(FangCastParticles);

                if (systems == null) return;
                // Null entries are skipped, so a partly filled array still plays the entries that
                // are set.
                for (int i = 0; i < systems.Length; i++)
                {
                    var ps = systems[i];
                    if (ps != null) ps.Play(true);   // withChildren
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[EvokerVisuals] ShowCastParticles({spell}) 异常（本次不放粒子）：" + ex);
            }
        }

        /// <summary>两组施法粒子都停掉并清空。</summary>
        public void HideCastParticles()
        {
            try
            {
                StopCastParticles(SummonCastParticles);
                StopCastParticles(FangCastParticles);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[EvokerVisuals] HideCastParticles 异常（本次停不掉粒子）：" + ex);
            }
        }

        /// <summary>池化复活时把表现层恢复到新 Spawn 后可用的 Stand 态。</summary>
        public void ResetForSpawn()
        {
            try
            {
                // The flash is stopped and its tint removed while the old target list still
                // exists; RestoreHurt does nothing on a null list, so nulling it first would leave
                // the old tint on the renderers.
                StopHurtFlash();
                // The next FlashHurt rescans both models.
                _hurtTargets = null;
                HideCastParticles();

                _hasPendingState = false;
                // Clearing the lock and setting the request frame to -1 make the castLocked test
                // false, so the Stand request below cannot be parked.
                _castLockUntil = 0f;
                _castRequestFrame = -1;

                // 两套 Animator 速度复位
                if (WalkAnimator != null) WalkAnimator.speed = 1f;
                if (CastAnimator != null) CastAnimator.speed = 1f;

                _state = EvokerVisualState.Stand;
                // Forcing _visualsApplied to false defeats the same-state skip in ApplyState, so
                // Stand is pushed to the models even though _state already reads Stand.
                _visualsApplied = false;
                ApplyState(EvokerVisualState.Stand);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[EvokerVisuals] ResetForSpawn 异常（本世表现可能带残留）：" + ex);
            }
        }

        // ==================== 内部 ====================

        private void Update()
        {
            // Update only does work while a request is parked.
            if (!_hasPendingState)
                return;

            // If the state has left Cast since the request was parked, that request is dropped
            // without being applied.
            if (_state != EvokerVisualState.Cast)
            {
                _hasPendingState = false;
                return;
            }

            // Waits until the lock end set by EnterCast.
            if (Time.time < _castLockUntil)
                return;

            // Applies the parked state directly rather than through ApplyState, so neither the
            // same-state skip nor the lock test runs again.
            EvokerVisualState pending = _pendingState;
            _hasPendingState = false;
            _state = pending;
            _visualsApplied = true;
            ApplyVisualState(pending);
        }

        private void EnterCast(float normalizedTime)
        {
            // 已在施法锁内的重复 Cast 请求直接忽略。
            bool alreadyCast = _state == EvokerVisualState.Cast && Time.time < _castLockUntil;
            // The frame is recorded even for an ignored repeat, so Stand or Walk requests in that
            // frame are still parked.
            _castRequestFrame = Time.frameCount;
            _hasPendingState = false;
            // A repeat Cast inside the lock keeps the first end time and animation position; it
            // does not extend the lock.
            if (alreadyCast && _visualsApplied)
                return;

            _state = EvokerVisualState.Cast;
            _visualsApplied = true;
            // Lock length is the share of the 1 s window still left. A normalizedTime of 0.25
            // gives 0.75 s, and 0 gives 1 s; 1 or above gives 0, which the next line turns into
            // the full 1 s. Negative values clamp to a full window.
            float entryRemaining = Mathf.Clamp01(1f - normalizedTime) * CastWindowSeconds;
            _castLockUntil = Time.time + (entryRemaining > 0f ? entryRemaining : CastWindowSeconds);
            ApplyVisualState(EvokerVisualState.Cast, normalizedTime);
        }

        private void ApplyVisualState(EvokerVisualState state, float normalizedTime = 0f)
        {
            // 两态开关：Cast → 有手版，其余（Stand/Walk）→ 无手版。
            // 先切模型再播动画：就算对应 Animator 拖引用丢了，模型也会切对。
            bool useWalk = state != EvokerVisualState.Cast;
            // Both calls run every time. Only the call that turned a model on returns true, which
            // triggers an immediate animator evaluation for that model.
            bool justShownWalk = SetModelActive(WalkModel, useWalk);
            bool justShownCast = SetModelActive(CastModel, !useWalk);

            switch (state)
            {
                case EvokerVisualState.Stand:
                    // The label argument only appears in warning text.
                    PlayState(WalkAnimator, EvokerTuning.AnimStateStand, justShownWalk, EvokerTuning.AnimStateWalk, ref _warnedAnimatorMissing);
                    break;
                case EvokerVisualState.Walk:
                    PlayState(WalkAnimator, EvokerTuning.AnimStateWalk, justShownWalk, EvokerTuning.AnimStateWalk, ref _warnedAnimatorMissing);
                    break;
                case EvokerVisualState.Cast:
                    PlayCast(justShownCast, normalizedTime);
                    break;
            }

            Plugin.Debug($"[Evoker] 表现状态 → {state}（无手版={useWalk}，施法锁至 {_castLockUntil:F2}）。");
        }

        /// <summary>切换模型的 active；没拖引用则跳过。
        /// 返回是否刚从 inactive 切到 active（调用方据此让 Animator 立刻重评估一帧）。</summary>
        private static bool SetModelActive(GameObject model, bool active)
        {
            // Returns false when the model is null, already in the requested state, or being
            // turned off; it returns true only for a change from inactive to active.
            if (model == null) return false;
            if (model.activeSelf == active) return false;
            model.SetActive(active);
            return active;
        }

        private void PlayCast(bool justShown, float normalizedTime = 0f)
        {
            // Speed stays 1 when no clip length can be found.
            float cycle = 1f;
            if (TryGetClipLength(CastAnimator, EvokerTuning.AnimStateCast, out float castClipLen) && castClipLen > 0f)
                cycle = castClipLen / CastWindowSeconds;
            // The start point is kept between 0 and just below the end of the clip.
            PlayState(CastAnimator, EvokerTuning.AnimStateCast, justShown, EvokerTuning.AnimStateCast, ref _warnedAnimatorMissing, Mathf.Clamp(normalizedTime, 0f, 0.999f), cycle);
        }
        /// <summary>刚显示（从 inactive 切到 active）的那一帧，立刻 Update(0) 让 Animator
        /// 评估一次，避免新开启的 Animator 留一帧错位的可见缝隙。</summary>
        private void PlayState(Animator animator, string stateName, bool justShown, string label, ref bool warned, float normalizedTime = 0f, float speed = 1f)
        {
            // Each failed check logs through the shared flag and returns before the speed is
            // touched.
            if (animator == null)
            {
                WarnOnce(ref warned, $"[EvokerVisuals] {label} Animator 没拖引用，状态 \"{stateName}\" 播不出来（G3 第 7 条）。");
                return;
            }
            if (animator.runtimeAnimatorController == null)
            {
                WarnOnce(ref warned, $"[EvokerVisuals] {label} Animator 上没有 AnimatorController，状态 \"{stateName}\" 播不出来（G3 第 4 条）。");
                return;
            }
            int stateHash = Animator.StringToHash(stateName);
            // 先查状态是否存在：Play 一个不存在的名字会静默无效。
            if (!animator.HasState(0, stateHash))
            {
                WarnOnce(ref warned, $"[EvokerVisuals] {label} Controller 里找不到状态 \"{stateName}\"，脚本与 Controller 的状态名对不上（G3 第 5 条）。");
                return;
            }
            // Zero or negative speed falls back to 1.
            animator.speed = speed > 0f ? speed : 1f;
            // Only layer 0 is played and checked.
            animator.Play(stateHash, 0, normalizedTime);
            if (justShown)
                animator.Update(0f);
        }

        private void EnsureValidated()
        {
            if (_validated)
                return;

            // A missing reference returns before _validated is set, so the check runs again on the
            // next ApplyState.
            if (WalkAnimator == null || CastAnimator == null)
            {
                WarnOnce(ref _warnedAnimatorMissing, "[EvokerVisuals] Walk Animator / Cast Animator 还有没拖引用的，动画播不出来（G3 第 7 条）。");
                return;
            }
            if (WalkAnimator.runtimeAnimatorController == null || CastAnimator.runtimeAnimatorController == null)
            {
                WarnOnce(ref _warnedAnimatorMissing, "[EvokerVisuals] 有 Animator 上没挂 AnimatorController（G3 第 4 条）。");
                return;
            }

            _validated = true;

            // 关掉 RootMotion，位移只由行为层驱动。
            WalkAnimator.applyRootMotion = false;
            CastAnimator.applyRootMotion = false;

            // 两边状态拆开查：Stand/Walk 在无手版，Cast 在有手版。
            string missing = null;
            // Missing state names are joined into one comma-separated list, so one warning covers
            // all of them.
            if (!HasState(WalkAnimator, EvokerTuning.AnimStateStand)) missing = Append(missing, EvokerTuning.AnimStateStand);
            if (!HasState(WalkAnimator, EvokerTuning.AnimStateWalk)) missing = Append(missing, EvokerTuning.AnimStateWalk);
            if (!HasState(CastAnimator, EvokerTuning.AnimStateCast)) missing = Append(missing, EvokerTuning.AnimStateCast);

            if (missing != null)
            {
                Plugin.Log?.LogWarning($"[EvokerVisuals] Controller 里缺这些状态：{missing}。状态名必须与 EvokerTuning.AnimState* 逐字一致，否则对应状态不会切动画（G3 第 5/10 条）。");
            }
            else
            {
                Plugin.Debug("[EvokerVisuals] 三个动画状态全部就位（Stand / Walk / Cast）。");
            }
        }

        private static bool HasState(Animator animator, string stateName)
        {
            return animator != null
                   && animator.runtimeAnimatorController != null
                   && animator.HasState(0, Animator.StringToHash(stateName));
        }

        private static string Append(string list, string name)
        {
            // On the first call the list is null and the name is returned alone; later names are
            // added after ", ".
            return list == null ? name : list + ", " + name;
        }

        /// <summary> clip 名未必等于状态名；先按名匹配，再按 _{State} 后缀匹配。 </summary>
        private static bool TryGetClipLength(Animator animator, string stateName, out float length)
        {
            // Length stays 0 on every failure path.
            length = 0f;
            if (animator == null)
                return false;
            RuntimeAnimatorController ac = animator.runtimeAnimatorController;
            if (ac == null)
                return false;
            AnimationClip[] clips = ac.animationClips;
            if (clips == null)
                return false;

            // Exact name match comes first, and the first match ends the search, so a zero-length
            // clip with the exact name returns false without trying the suffix match.
            for (int i = 0; i < clips.Length; i++)
            {
                AnimationClip clip = clips[i];
                if (clip != null && clip.name == stateName)
                {
                    length = clip.length;
                    return length > 0f;
                }
            }

            // Suffix match: a state named X matches a clip named Something_X, and the first such
            // clip in array order wins.
            for (int i = 0; i < clips.Length; i++)
            {
                AnimationClip clip = clips[i];
                if (clip != null && clip.name != null && clip.name.EndsWith("_" + stateName))
                {
                    length = clip.length;
                    return length > 0f;
                }
            }

            return false;
        }

        private AudioClip[] PickClips(EvokerVoice voice)
        {
            AudioClip[] clips;
            switch (voice)
            {
                case EvokerVoice.Idle:  clips = IdleClips;  break;
                case EvokerVoice.Cast:  clips = CastClips;  break;
                case EvokerVoice.Hurt:  clips = HurtClips;  break;
                case EvokerVoice.Death: clips = DeathClips; break;
                default: return null;
            }
            // An empty array is treated the same as a null one.
            return clips != null && clips.Length > 0 ? clips : null;
        }

        /// <summary>死亡音效走脱离敌人的临时声源，不随 Despawn 被掐。</summary>
        private void PlayDetached(AudioClip clip)
        {
            // The new object has no parent, so it stays in the scene when this object is disabled
            // or destroyed.
            var go = new GameObject("EvokerVoice (detached)");
            go.transform.position = transform.position;
            var source = go.AddComponent<AudioSource>();
            if (AudioSource != null)
            {
                source.outputAudioMixerGroup = AudioSource.outputAudioMixerGroup;
                source.volume = AudioSource.volume;
                source.pitch = AudioSource.pitch;
            }
            source.spatialBlend = 1f;         // 3D 空间音效
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            // The 3 and 15 distances apply only when there is no source to copy from.
            source.minDistance = AudioSource != null ? AudioSource.minDistance : 3f;
            source.maxDistance = AudioSource != null ? AudioSource.maxDistance : 15f;
            source.clip = clip;
            source.Play();
            // The object is destroyed 0.2 s after the clip's length in seconds.
            UnityEngine.Object.Destroy(go, clip.length + 0.2f);
        }

        // ==================== 受击闪红 ====================

        /// <summary>收集两个模型根下的 MeshRenderer/SkinnedMeshRenderer，逐个改 PropertyBlock。
        /// 不带 `_ColorOverlayAmount` 的材质只 warn，不静默。</summary>
        private void EnsureHurtTargets()
        {
            if (_hurtTargets != null) return;

            _hurtTargets = new List<HurtTarget>();

            // 原版 EnemyHealth 自己闪红的 renderers；全部覆盖时交给原版。
            var enemyHealth = GetComponentInParent<EnemyHealth>();
            // Stays null when no EnemyHealth is found among the parents; then nothing counts as
            // covered.
            List<MeshRenderer> vanillaCovered = enemyHealth != null ? enemyHealth.renderers : null;

            int found = 0;
            int covered = 0;
            int unsupported = 0;
            // Both roots are scanned, inactive children included, because only one model is active
            // at a time.
            CollectHurtTargets(WalkModel, vanillaCovered, ref found, ref covered, ref unsupported);
            CollectHurtTargets(CastModel, vanillaCovered, ref found, ref covered, ref unsupported);
            // With 4 counted renderers all in the list, the tint is left to EnemyHealth. With 3 of
            // 4 covered, this class tints every supported renderer, the covered ones too. With
            // none found, the flag stays false.
            _enemyHealthCoversModels = found > 0 && covered == found;

            if (found == 0)
            {
                WarnOnce(ref _warnedModelMissing, "[EvokerVisuals] Walk Model / Cast Model 上一个 Renderer 都没找到，受击不会闪红（G3 第 7 条拖引用了吗）。");
                return;
            }

            if (unsupported > 0)
            {
                WarnOnce(ref _warnedHurtShader,
                    $"[EvokerVisuals] 有 {unsupported} 个 Renderer 的材质缺少 _ColorOverlayAmount 属性，"
                    + "它们不会闪红。两套模型的材质请用 Hurtable/Hurtable（或其变体），Standard 之类没有这个属性的 shader 上写值会被静默忽略。");
            }
        }

        private void CollectHurtTargets(GameObject model, List<MeshRenderer> vanillaCovered,
            ref int found, ref int covered, ref int unsupported)
        {
            if (model == null) return;
            // The true argument includes inactive children in the scan.
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers)
            {
                if (renderer == null)
                    continue;

                // 只算 MeshRenderer/SkinnedMeshRenderer，粒子等其他 Renderer 不计入
                bool candidate = renderer is MeshRenderer || renderer is SkinnedMeshRenderer;
                if (!candidate)
                    continue;

                found++;
                // A SkinnedMeshRenderer becomes null through the cast here, so only MeshRenderers
                // are matched against the list.
                if (vanillaCovered != null && vanillaCovered.Contains(renderer as MeshRenderer))
                    covered++;

                // Renderers without the overlay property still count toward found and covered, so
                // they affect the hand-over test even though they are never tinted.
                Material material = renderer.sharedMaterial;
                if (material == null || !material.HasProperty(ColorOverlayAmountId))
                {
                    unsupported++;
                    continue;
                }

                _hurtTargets.Add(new HurtTarget
                {
                    Renderer = renderer,
                    Block = new MaterialPropertyBlock()
                });
            }
        }

        private IEnumerator HurtFlashRoutine()
        {
            float elapsed = 0f;
            // Runs once per frame until the elapsed time reaches the duration.
            while (elapsed < HurtFlashDuration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / HurtFlashDuration);
                // The sine of t times pi rises from 0 to 1 at t = 0.5 and falls back to 0 at t =
                // 1.
                float amount = Mathf.Sin(t * Mathf.PI);
                ApplyHurtAmount(amount);
                yield return null;
            }
            // Ending at 0 removes the blocks through RestoreHurt, so no tint is left after the
            // last frame.
            ApplyHurtAmount(0f);
            _hurtRoutine = null;
        }

        private void ApplyHurtAmount(float amount)
        {
            if (_hurtTargets == null) return;
            // An amount of 0 or less removes the block entirely instead of writing a zero overlay.
            if (amount <= 0f)
            {
                RestoreHurt();
                return;
            }

            for (int i = 0; i < _hurtTargets.Count; i++)
            {
                HurtTarget target = _hurtTargets[i];
                if (target.Renderer == null)
                    continue;

                // Each block is cleared before writing, so it holds only the overlay colour and
                // amount.
                target.Block.Clear();
                target.Block.SetColor(ColorOverlayId, HurtColor);
                target.Block.SetFloat(ColorOverlayAmountId, Mathf.Clamp01(amount));
                target.Renderer.SetPropertyBlock(target.Block);
            }
        }

        private void StopHurtFlash()
        {
            if (_hurtRoutine != null)
            {
                StopCoroutine(_hurtRoutine);
                _hurtRoutine = null;
            }
            RestoreHurt();
        }

        private void RestoreHurt()
        {
            // Setting a null block removes the per-renderer overrides, so the material's own
            // values show again.
            if (_hurtTargets == null) return;
            for (int i = 0; i < _hurtTargets.Count; i++)
            {
                HurtTarget target = _hurtTargets[i];
                if (target.Renderer != null)
                    target.Renderer.SetPropertyBlock(null);
            }
        }

        private sealed class HurtTarget
        {
            public Renderer Renderer;
            public MaterialPropertyBlock Block;
        }

        private static void StopCastParticle(ParticleSystem ps)
        {
            if (ps == null) return;
            // withChildren=开、StopEmittingAndClear：停发射并清掉已发出的粒子
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>一组粒子（一只手一个）统一停掉。</summary>
        private static void StopCastParticles(ParticleSystem[] systems)
        {
            if (systems == null) return;
            for (int i = 0; i < systems.Length; i++)
                StopCastParticle(systems[i]);
        }

        /// <summary>
        /// The caller's flag is set before logging, so each flag yields at most one warning however
        /// many callers share it.
        /// </summary>
        private static void WarnOnce(ref bool warned, string message)
        {
            if (warned)
                return;
            warned = true;
            Plugin.Log?.LogWarning(message);
        }
    }
}
