/*
 * Drives the Vex model's presentation on calls from gameplay code: animator state, voice lines, a
 * red hurt flash and a one-shot death particle burst. Each public entry point catches its own
 * exceptions and logs them, so a visual failure does not propagate to the caller. Missing
 * references never throw; they produce a single warning through a per-problem flag. ResetForSpawn
 * must run on each spawn of a pooled body. It clears the hurt flash before dropping the cached
 * renderer list, forces the Fly animation to replay, and logs a one-time audio summary. Voices and
 * the death burst play on objects detached from the enemy, so despawning does not cut them off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Illagers
{
    /// <summary>
    /// What the Vex body is doing at this instant.
    /// </summary>
    public enum VexVisualState
    {
        Fly,      // floating, default
        Attack    // attack swing
    }

    /// <summary>
    /// Animation, voice, hurt flash and death particles of the Vex model.
    /// </summary>
    public sealed class VexVisuals : MonoBehaviour
    {
        // ---- Prefab-wired references ----

        [Header("模型（G6 第 8/9 条）")]
        [Tooltip("模型自己的 Animator，Controller = Vex.controller（State 名见 VexTuning.AnimState*）。" +
                 "关闭 Apply Root Motion —— 移动交给原版 EnemySlowMouth（悬浮 + NavMeshAgent 寻路）。")]
        public Animator ModelAnimator;

        [Header("音效（G9：3D 空间音效）")]
        public AudioSource AudioSource;

        [Tooltip("Assets/Illager/Voice/Evoker-and-Vex/vex/ 下 ambient 类。留空则静默，不报错。")]
        public AudioClip[] IdleClips;

        [Tooltip("charge 类 —— **恼鬼发现玩家 / 锁定目标**时播一条（MC 里 vex 的 charge 就是这个作用）。" +
                 "不是挥击起手音：挥击起手不发声，命中另有 AttackClips。")]
        public AudioClip[] ChargeClips;

        [Tooltip("**挥剑砍中玩家**的命中音，与 Charge 的起手音是两回事：空挥不响。" +
                 "恼鬼语音包里没有这一档，从 `Assets/Illager/Voice/sword-and-axe/`（crit / sweep）或 `weak/` / `strong/` 里挑一档拖进来即可。留空则静默，不报错。")]
        public AudioClip[] AttackClips;

        [Tooltip("hurt 类。")]
        public AudioClip[] HurtClips;

        [Tooltip("death 类。**由代码走脱离敌人的临时声源播**，否则会被 Despawn 当帧掐断。留空则静默。")]
        public AudioClip[] DeathClips;

        [Header("特效")]
        [Tooltip("恼鬼**死亡时放一次**的粒子（用户要的\"一点点蓝色\"）。留空 = 不放，只报一次警告。\n" +
                 "⚠\uFE0F1 prefab 里这个粒子必须 **Play On Awake = 关**，否则召唤出来就一直在冒。\n" +
                 "⚠\uFE0F2 它是被 `Instantiate` 一份**脱离敌人层级**再播的（见 PlayDeathBurst 的注释），所以原件留在 prefab 里、池化下一世照常可用；不要把它挂到会被 Despawn 关掉的子树里指望它自己播。")]
        public ParticleSystem DeathBurst;

        #region Flash tunables

        /// <summary>
        /// Total length of one flash in seconds; the overlay peaks at half this time.
        /// </summary>
        private const float HurtFlashDuration = 0.4f;

        /// <summary>
        /// Property IDs are hashed once here rather than looked up by string on every flash frame.
        /// </summary>
        private static readonly int ColorOverlayId = Shader.PropertyToID("_ColorOverlay");
        private static readonly int ColorOverlayAmountId = Shader.PropertyToID("_ColorOverlayAmount");
        private static readonly Color HurtColor = Color.red;

        #endregion

        #region State

        /// <summary>
        /// _state and _visualsApplied together decide whether ApplyState can skip a call.
        /// _justShown requests one immediate animator evaluation on the next PlayState.
        /// </summary>
        private VexVisualState _state = VexVisualState.Fly;
        private bool _visualsApplied;
        private bool _justShown;

        /// <summary>
        /// Set only once the animator and its controller both exist, so validation is retried on
        /// each ApplyState until then.
        /// </summary>
        private bool _validated;

        /// <summary>
        /// One flag per distinct problem, so each warning is logged at most once per component
        /// instance.
        /// </summary>
        private bool _warnedNoAnimator;
        private bool _warnedNoController;
        private bool _warnedMissingState;
        private bool _warnedHurtNoAnimator;
        private bool _warnedHurtNoRenderer;
        private bool _warnedHurtShader;
        private bool _warnedNoAudioSource;
        private bool _warnedNoAudioClip;
        private bool _warnedNoDeathBurst;

        /// <summary>
        /// Set before the work they guard, so even a failed report is not attempted again.
        /// </summary>
        private bool _audioReported;
        private bool _lowPassStripped;
        private bool _firstPlayReported;

        /// <summary>
        /// Null means the renderers have not been collected for this spawn. ResetForSpawn nulls it
        /// so the next FlashHurt collects them again.
        /// </summary>
        private List<HurtTarget> _hurtTargets;
        private bool _enemyHealthCoversModels;
        private Coroutine _hurtRoutine;

        /// <summary>
        /// Each renderer gets its own MaterialPropertyBlock, so overrides never touch the shared
        /// material.
        /// </summary>
        private sealed class HurtTarget
        {
            public Renderer Renderer;
            public MaterialPropertyBlock Block;
        }

        #endregion

        #region Public API (filled by VexBehaviour, all guarded)

        /// <summary>
        /// Applying a gameplay state and playing its animation.
        /// </summary>
        public void ApplyState(VexVisualState state)
        {
            try
            {
                // Runs before the skip check, so a body that was missing its controller on an
                // earlier call is validated as soon as one appears.
                EnsureValidated();
                // Repeated calls with the same state are no-ops. For example, ApplyState(Attack)
                // twice plays the attack once, unless OnEnable or ResetForSpawn cleared
                // _visualsApplied in between.
                if (state == _state && _visualsApplied) return;
                _state = state;
                _visualsApplied = true;

                switch (state)
                {
                    case VexVisualState.Attack: PlayState(VexTuning.AnimStateAttack); break;
                    // Fly and any value not listed fall back to the Fly animation.
                    default: PlayState(VexTuning.AnimStateFly); break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError(
                    $"[VexVisuals] ApplyState({state}) 异常，本次切换已跳过（表现层不连带崩行为层）：{e}");
            }
        }

        /// <summary>
        /// Hurt red flash.
        /// </summary>
        public void FlashHurt()
        {
            try
            {
                // The list is always non-null after this call, even when collection bails out
                // early, so the Count check below is safe.
                EnsureHurtTargets();
                // EnemyHealth already flashes these renderers itself.
                if (_enemyHealthCoversModels) return;
                if (_hurtTargets.Count == 0) return;
                // Stopping first restarts the curve from zero on every hit instead of running two
                // coroutines on the same blocks.
                StopHurtFlash();
                _hurtRoutine = StartCoroutine(HurtFlashRoutine());
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[VexVisuals] FlashHurt 异常（这次受击不闪红）：" + e);
            }
        }

        /// <summary>
        /// Plays a random clip of <paramref name="voice"/> at the audio source's position through a
        /// temporary source. Silent when the source or the clip is missing.
        /// </summary>
        public void PlayVoice(VexVoice voice)
        {
            try
            {
                if (AudioSource == null)
                {
                    WarnOnce(ref _warnedNoAudioSource,
                        "[VexVisuals] AudioSource 没拖引用 —— 所有语音静默（GUI 里补上，G6 第 9 条）。");
                    return;
                }

                AudioClip clip = PickClip(voice);
                if (clip == null)
                {
                    WarnOnce(ref _warnedNoAudioClip,
                        $"[VexVisuals] PlayVoice({voice})：取不到 clip —— 该类数组为空，或数组里的资源没进 bundle" +
                        "（对照启动时那条「音频链路」日志里的 非空数/总数）。");
                    return;
                }

                // The voice is placed at the audio source's world position at the moment of the
                // call.
                Vector3 position = AudioSource != null ? AudioSource.transform.position : transform.position;
                // PlayClipAtPoint spawns its own temporary audio object that Unity destroys after
                // the clip, so the voice outlives the enemy. It does not go through the
                // component's own AudioSource settings.
                AudioSource.PlayClipAtPoint(clip, position, 1f);
                ReportFirstPlayOnce(voice, AudioSource);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[VexVisuals] PlayVoice({voice}) 异常（本次静音）：{e}");
            }
        }

        /// <summary>
        /// Death burst.
        /// </summary>
        internal void PlayDeathBurst()
        {
            if (DeathBurst == null)
            {
                WarnOnce(ref _warnedNoDeathBurst, "[VexVisuals] 未拖死亡粒子引用（DeathBurst）：死亡时不会有粒子表现。");
                return;
            }

            try
            {
                // A detached copy plays, so Despawn cannot cut it off and the prefab original stays reusable.
                ParticleSystem source = DeathBurst;
                // Instantiating without a parent makes the copy a scene root, placed at the
                // original's current world pose.
                ParticleSystem burst = Instantiate(source, source.transform.position, source.transform.rotation);
                // Passing true also plays child particle systems of the copy.
                burst.Play(true);
                // The copy is destroyed after BurstLifetime seconds, so each death leaves nothing
                // behind.
                Destroy(burst.gameObject, BurstLifetime(burst));
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[VexVisuals] PlayDeathBurst 异常（这次死亡没有粒子）：" + e);
            }
        }

        /// <summary>
        /// Resets the visuals for a fresh spawn: Fly state, no hurt flash, normal animator speed.
        /// </summary>
        public void ResetForSpawn()
        {
            try
            {
                // Runs at most once per component, and only once an AudioSource is assigned.
                StripLegacyLowPass();
                StopHurtFlash();
                // Must follow StopHurtFlash. Nulling the list first would make RestoreHurt a no-op
                // and could leave the previous life's red overlay on the renderers.
                _hurtTargets = null;
                if (ModelAnimator != null) ModelAnimator.speed = 1f;
                // Together these force the following ApplyState(Fly) to play and evaluate
                // immediately instead of being skipped as already applied.
                _justShown = true;
                _state = VexVisualState.Fly;
                _visualsApplied = false;
                ApplyState(VexVisualState.Fly);
                // Flagged once per component, so only the first spawn logs the summary and plays
                // the Idle test voice.
                ReportAudioOnce();
                Plugin.Debug("[Vex] 表现层已按 Spawn 复位（Fly，闪红与速率归零）。");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[VexVisuals] ResetForSpawn 异常（本世表现可能带残留）：" + e);
            }
        }

        #endregion

        #region Animation

        private void OnEnable()
        {
            // Re-enabling a pooled body forces the next ApplyState to replay its animation and
            // evaluate the pose immediately.
            _justShown = true;
            _visualsApplied = false;
        }

        private void PlayState(string stateName)
        {
            if (ModelAnimator == null)
            {
                WarnOnce(ref _warnedNoAnimator, "[VexVisuals] Model Animator 没拖引用，动画播不出来（GUI 里补上，G6 第 9 条）。");
                return;
            }
            if (ModelAnimator.runtimeAnimatorController == null)
            {
                WarnOnce(ref _warnedNoController, "[VexVisuals] Model Animator 上没有 AnimatorController（G6 第 8 条：Controller = Vex.controller）。");
                return;
            }

            int hash = Animator.StringToHash(stateName);
            // Only layer 0 is checked and played; a state on another layer counts as missing.
            if (!ModelAnimator.HasState(0, hash))
            {
                WarnOnce(ref _warnedMissingState,
                    "[VexVisuals] Vex.controller 里找不到状态 \"" + stateName + "\"，脚本与 Controller 的状态名对不上（G6 第 8 条要求逐字一致：Fly / Attack）。");
                return;
            }

            // Resets any speed set elsewhere. Play with normalized time 0 restarts the state from
            // its first frame even if it is already playing.
            ModelAnimator.speed = 1f;
            ModelAnimator.Play(hash, 0, 0f);
            if (_justShown)
            {
                // Evaluate once right away so a freshly shown body does not render a stale pose.
                _justShown = false;
                ModelAnimator.Update(0f);
            }
        }

        private void EnsureValidated()
        {
            if (_validated) return;
            if (ModelAnimator == null)
            {
                WarnOnce(ref _warnedNoAnimator, "[VexVisuals] Model Animator 没拖引用，动画播不出来（GUI 里补上，G6 第 9 条）。");
                return;
            }
            if (ModelAnimator.runtimeAnimatorController == null)
            {
                WarnOnce(ref _warnedNoController, "[VexVisuals] Model Animator 上没有 AnimatorController（G6 第 8 条：Controller = Vex.controller）。");
                return;
            }

            _validated = true;
            // Turned off so animation clips cannot move the body; movement stays with the
            // SlowMouth pathing.
            ModelAnimator.applyRootMotion = false;

            string missing = null;
            // Missing names are gathered into a single warning, for example "Fly, Attack" when
            // both are absent.
            if (!HasState(VexTuning.AnimStateFly)) missing = Append(missing, VexTuning.AnimStateFly);
            if (!HasState(VexTuning.AnimStateAttack)) missing = Append(missing, VexTuning.AnimStateAttack);

            if (missing != null)
                Plugin.Log?.LogWarning("[VexVisuals] Vex.controller 里缺这些状态：" + missing +
                    "。状态名必须与 VexTuning.AnimState* 逐字一致，否则对应状态不会切动画（G6 第 8 条）。");
            else
                Plugin.Debug("[VexVisuals] 两个动画状态全部就位（Fly / Attack）。");
        }

        private bool HasState(string stateName)
        {
            return ModelAnimator != null
                && ModelAnimator.runtimeAnimatorController != null
                && ModelAnimator.HasState(0, Animator.StringToHash(stateName));
        }

        /// <summary>
        /// Builds a comma-separated list, starting from null for an empty list.
        /// </summary>
        private static string Append(string list, string name)
        {
            return list == null ? name : list + ", " + name;
        }

        #endregion

        #region Audio

        private void StripLegacyLowPass()
        {
            if (_lowPassStripped || AudioSource == null) return;
            // Set before the lookup, so a throw here is not retried on later spawns.
            _lowPassStripped = true;
            try
            {
                AudioLowPassFilter filter = AudioSource.GetComponent<AudioLowPassFilter>();
                AudioLowPassLogic logic = AudioSource.GetComponent<AudioLowPassLogic>();
                // A source without either component is left untouched, including bypassEffects.
                if (filter == null && logic == null) return;
                if (logic != null) logic.enabled = false;
                if (filter != null) filter.enabled = false;
                // bypassEffects also skips any other filter components on this source.
                AudioSource.bypassEffects = true;
                Plugin.Log?.LogInfo("[VexVisuals] 已拆掉借来的声源上的原版隔墙闷音链（AudioLowPassLogic + AudioLowPassFilter，cutoff 会被压到 1000 Hz），并置 bypassEffects —— Vex 的语音不再被它滤没。");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[VexVisuals] 拆隔墙闷音链失败（语音可能仍然很闷 / 听不见）：" + e.Message);
            }
        }

        private void ReportFirstPlayOnce(VexVoice voice, AudioSource source)
        {
            if (_firstPlayReported) return;
            _firstPlayReported = true;
            try
            {
                if (source == null) return;
                // A scene-wide search, which is acceptable here because it runs only for the first
                // voice played.
                AudioListener listener = FindObjectOfType<AudioListener>();
                string listenerDistance = "拿不到听者";
                if (listener != null)
                    listenerDistance = Vector3.Distance(source.transform.position, listener.transform.position).ToString("F2") + "m";

                Plugin.Log?.LogInfo(
                    "[VexVisuals] 首次语音实际播放：voice=" + voice.ToString() +
                    "，声源=" + source.gameObject.name +
                    "，声源世界坐标=" + source.transform.position.ToString("F2") +
                    "，activeInHierarchy=" + source.gameObject.activeInHierarchy.ToString() +
                    "，距听者=" + listenerDistance +
                    "，volume=" + source.volume.ToString() +
                    "，isPlaying=" + source.isPlaying.ToString() +
                    "，衰减范围=" + source.minDistance.ToString() + "~" + source.maxDistance.ToString() + "m");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[VexVisuals] 首次播放报告异常：" + e.Message);
            }
        }

        private void ReportAudioOnce()
        {
            if (_audioReported) return;
            _audioReported = true;

            Plugin.Log?.LogInfo(
                "[VexVisuals] 音频链路：AudioSource=" + (AudioSource != null ? "已接" : "**未接**") +
                "，Idle=" + ClipSummary(IdleClips) +
                "，Charge=" + ClipSummary(ChargeClips) +
                "，Attack=" + ClipSummary(AttackClips) +
                "，Hurt=" + ClipSummary(HurtClips) +
                "，Death=" + ClipSummary(DeathClips) +
                "（各项为「非空 clip 数/数组长度」）");

            // The probe draws a random Idle clip; PlayVoice then draws again, so the clip named in
            // the log may differ from the clip that plays.
            AudioClip probe = PickClip(VexVoice.Idle);
            if (probe != null && AudioSource != null)
            {
                PlayVoice(VexVoice.Idle);
                Plugin.Log?.LogInfo(
                    "[VexVisuals] 音频试播（PlayClipAtPoint）：Idle「" + probe.name +
                    "」，位置=" + AudioSource.transform.position.ToString("F2") +
                    "，AudioListener.volume=" + AudioListener.volume.ToString());
            }
        }

        private static string ClipSummary(AudioClip[] clips)
        {
            // Returns non-null slots over array length, for example "2/3" for [clip, null, clip],
            // or "null" for an unassigned array.
            if (clips == null) return "null";
            int nonNull = 0;
            for (int i = 0; i < clips.Length; i++)
            {
                if (clips[i] != null) nonNull++;
            }
            return nonNull.ToString() + "/" + clips.Length.ToString();
        }

        private AudioClip PickClip(VexVoice voice)
        {
            AudioClip[] pool;
            switch (voice)
            {
                case VexVoice.Idle: pool = IdleClips; break;
                case VexVoice.Charge: pool = ChargeClips; break;
                case VexVoice.Attack: pool = AttackClips; break;
                case VexVoice.Hurt: pool = HurtClips; break;
                case VexVoice.Death: pool = DeathClips; break;
                default: return null;
            }
            if (pool == null || pool.Length == 0) return null;
            // The integer Random.Range excludes its upper bound, so the index falls between 0 and
            // Length - 1. An empty slot yields null, and PlayVoice then warns once.
            AudioClip clip = pool[UnityEngine.Random.Range(0, pool.Length)];
            // Unity's overloaded null check treats a missing or destroyed asset as null, so
            // callers get a true null rather than a dead object reference.
            return clip != null ? clip : null;
        }

        #endregion

        #region Hurt flash

        private void EnsureHurtTargets()
        {
            if (_hurtTargets != null) return;
            _hurtTargets = new List<HurtTarget>();

            EnemyHealth health = GetComponentInParent<EnemyHealth>();
            List<MeshRenderer> healthRenderers = health != null ? health.renderers : null;
            Transform model = ModelAnimator != null ? ModelAnimator.transform : null;
            if (model == null)
            {
                WarnOnce(ref _warnedHurtNoAnimator, "[VexVisuals] ModelAnimator 未拖引用，收集不到模型 Renderer，受击不会闪红（G6 第 9 条）。");
                return;
            }

            // Passing true includes inactive children, so parts hidden at collection time still
            // flash once shown.
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            int meshCount = 0;
            int coveredCount = 0;
            int missingPropertyCount = 0;
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null) continue;
                // Only mesh and skinned mesh renderers count; particle, line and other renderers
                // are ignored.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;

                meshCount++;
                // A SkinnedMeshRenderer casts to null here, so it counts as covered only if the
                // health list holds a null entry.
                if (healthRenderers != null && healthRenderers.Contains(renderer as MeshRenderer)) coveredCount++;

                Material material = renderer.sharedMaterial;
                // Only the first shared material is checked. A renderer whose shader lacks the
                // overlay amount is counted and left out of the flash.
                if (material == null || !material.HasProperty(ColorOverlayAmountId))
                {
                    missingPropertyCount++;
                    continue;
                }
                _hurtTargets.Add(new HurtTarget { Renderer = renderer, Block = new MaterialPropertyBlock() });
            }

            // For example, with three mesh renderers all listed on EnemyHealth the Vex flash is
            // skipped. With zero renderers, or with any renderer unlisted, this code flashes the
            // eligible ones itself.
            _enemyHealthCoversModels = meshCount > 0 && coveredCount == meshCount;

            if (meshCount == 0)
            {
                WarnOnce(ref _warnedHurtNoRenderer, "[VexVisuals] ModelAnimator 子树里没找到任何网格 Renderer，受击不会闪红。");
            }
            else if (missingPropertyCount > 0)
            {
                WarnOnce(ref _warnedHurtShader,
                    $"[VexVisuals] 有 {missingPropertyCount} 个 Renderer 的材质缺少 _ColorOverlayAmount 属性，" +
                    "它们不会闪红。模型材质请统一用 Hurtable/Hurtable（或其变体）；Standard 之类没有这个属性的 shader 上写值会被静默忽略。");
            }
        }

        private IEnumerator HurtFlashRoutine()
        {
            float elapsed = 0f;
            while (elapsed < HurtFlashDuration)
            {
                elapsed += Time.deltaTime;
                // The sine rises from 0 to 1 at the midpoint and back to 0. For example, elapsed
                // 0.1 gives t = 0.25 and an amount of about 0.71.
                float t = Mathf.Clamp01(elapsed / HurtFlashDuration);
                ApplyHurtAmount(Mathf.Sin(t * Mathf.PI));
                yield return null;
            }
            // Forces a clean end, because the last in-loop sample is rarely exactly zero.
            ApplyHurtAmount(0f);
            _hurtRoutine = null;
        }

        private void ApplyHurtAmount(float amount)
        {
            if (_hurtTargets == null) return;
            if (amount <= 0f)
            {
                // At zero or below, blocks are removed rather than written with 0, which clears
                // every per-renderer override on these renderers.
                RestoreHurt();
                return;
            }

            foreach (HurtTarget target in _hurtTargets)
            {
                if (target.Renderer == null) continue;
                // Clearing first leaves exactly the overlay colour and amount in the block on each
                // frame.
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
                // Stopping the coroutine alone would freeze the overlay mid-flash, which is why
                // RestoreHurt always follows.
                StopCoroutine(_hurtRoutine);
                _hurtRoutine = null;
            }
            RestoreHurt();
        }

        private void RestoreHurt()
        {
            if (_hurtTargets == null) return;
            foreach (HurtTarget target in _hurtTargets)
            {
                if (target.Renderer != null) target.Renderer.SetPropertyBlock(null);
            }
        }

        #endregion

        private static float BurstLifetime(ParticleSystem ps)
        {
            float lifetime = 1f;
            try
            {
                ParticleSystem.MainModule main = ps.main;
                // Duration plus the longest start lifetime covers a particle emitted at the very
                // end. For a curve lifetime, constantMax is assumed to hold the upper bound.
                lifetime = main.duration + main.startLifetime.constantMax;
            }
            catch (Exception)
            {
            }
            // Clamped to between 1 and 10 seconds, plus a 0.5 s margin. For example, 1 + 2 gives
            // 3.5 s, 0.2 + 0.3 gives 1.5 s, and a throw gives 1.5 s.
            return Mathf.Clamp(lifetime, 1f, 10f) + 0.5f;
        }

        /// <summary>
        /// The flag is passed by reference so each caller's field records that its warning has
        /// already been logged.
        /// </summary>
        private static void WarnOnce(ref bool warned, string message)
        {
            if (warned) return;
            warned = true;
            Plugin.Log?.LogWarning(message);
        }
    }
}
