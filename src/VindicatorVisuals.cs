/*
 * Turns calls from the behaviour into animation, sound and hit effects for one Vindicator.
 * ApplyState, SetMoving and CancelAttack all end in PlayCurrent, which maps the stored state and
 * moving flag to one named animator state and restarts it from frame 0. Voices pick a random clip
 * from a per-voice array. The hurt flash builds its renderer list on the first hit and animates a
 * property block from a coroutine. ResetForSpawn restores the renderers, drops that list and
 * returns to a standing Walk. Setup problems are logged once each through WarnOnce flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Illagers
{
    /// <summary>
    /// 卫道士表现层：一个模型 Animator（命名状态 Idle / Walk / Chase / Attack，见 VindicatorTuning.AnimState*），
    /// 按 VindicatorVoice 分池的语音，受击闪红，第三刀的重击粒子。只由 VindicatorBehaviour 推送，不拉取。
    /// </summary>
    public sealed class VindicatorVisuals : MonoBehaviour
    {
        [Header("模型")]
        [Tooltip("模型自己的 Animator，状态名见 VindicatorTuning.AnimState*（Idle 可缺，缺了站立也播 Walk）。" +
                 "关闭 Apply Root Motion —— 移动交给原版 EnemyRobe。")]
        public Animator ModelAnimator;

        [Header("音效（3D 空间音效）")]
        public AudioSource AudioSource;

        [Tooltip("闲时语音。留空则静默，不报错。")]
        public AudioClip[] IdleClips;

        [Tooltip("受伤语音。")]
        public AudioClip[] HurtClips;

        [Tooltip("死亡语音。**走脱离敌人的临时声源播**，否则会被 Despawn 当帧掐断。")]
        public AudioClip[] DeathClips;

        [Tooltip("第 1 刀命中音。")]
        public AudioClip[] Hit1Clips;

        [Tooltip("第 2 刀命中音。")]
        public AudioClip[] Hit2Clips;

        [Tooltip("第 3 刀（重击）命中音。")]
        public AudioClip[] Hit3Clips;

        [Header("特效")]
        [Tooltip("第 3 刀命中时在受击点放的粒子。prefab 里 Play On Awake = 关。留空 = 不放，只警告一次。")]
        public ParticleSystem HeavyHitParticles;

        /// <summary>
        /// Whole flash length; HurtFlashRoutine peaks at half of it.
        /// </summary>
        private const float HurtFlashDuration = 0.4f;
        /// <summary>
        /// Hashed once. A material lacking _ColorOverlayAmount is left out of the flash entirely.
        /// </summary>
        private static readonly int ColorOverlayId = Shader.PropertyToID("_ColorOverlay");
        private static readonly int ColorOverlayAmountId = Shader.PropertyToID("_ColorOverlayAmount");
        private static readonly Color HurtColor = Color.red;

        /// <summary>
        /// _state is what PlayCurrent shows. While _visualsApplied is false nothing has been
        /// played, so the next ApplyState plays even if the state is unchanged.
        /// </summary>
        private VindicatorVisualState _state = VindicatorVisualState.Walk;
        private bool _visualsApplied;
        private bool _moving;
        /// <summary>
        /// Stays false until an animator with a controller is found, so EnsureValidated retries on
        /// every ApplyState until then.
        /// </summary>
        private bool _validated;
        private bool _warnedAnimator;
        private bool _warnedNoParticles;

        /// <summary>
        /// Null means not built for this spawn; an empty list means built with nothing to flash.
        /// </summary>
        private List<HurtTarget> _hurtTargets;
        /// <summary>
        /// True when every mesh renderer found is also in EnemyHealth.renderers; FlashHurt then
        /// leaves the flash to EnemyHealth.
        /// </summary>
        private bool _enemyHealthCoversModels;
        private Coroutine _hurtRoutine;
        private bool _warnedHurtNoRenderer;
        private bool _warnedHurtShader;

        private sealed class HurtTarget
        {
            public Renderer Renderer;
            public MaterialPropertyBlock Block;
        }

        /// <summary>Length of the Attack clip in seconds, 0 when there is none.</summary>
        public float AttackClipLength
        {
            // No animator, no Attack clip and a zero-length clip all give 0 alike.
            get { return TryGetClipLength(VindicatorTuning.AnimStateAttack, out float length) ? length : 0f; }
        }

        /// <summary>Switches the shown state. Attack always restarts from its first frame: one request, one swing.</summary>
        public void ApplyState(VindicatorVisualState state)
        {
            try
            {
                EnsureValidated();
                // Repeat requests for Walk or Chase are dropped, since each call would otherwise
                // rewind the loop to frame 0.
                if (state == _state && _visualsApplied && state != VindicatorVisualState.Attack) return;
                _state = state;
                _visualsApplied = true;
                PlayCurrent();
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed. _state may already hold the new value if
                // PlayCurrent threw.
                Plugin.Log?.LogError($"[VindicatorVisuals] ApplyState({state}) 异常，本次切换已跳过：{ex}");
            }
        }

        /// <summary>Walk plays Walk while moving and Idle while standing; other states only store the flag.</summary>
        public void SetMoving(bool moving)
        {
            if (_moving == moving) return;
            _moving = moving;
            // Before the first ApplyState nothing plays, and in Chase or Attack the flag waits for
            // the next return to Walk.
            if (_state == VindicatorVisualState.Walk && _visualsApplied) PlayCurrent();
        }

        /// <summary>Ends an Attack pose early (death, despawn, disable): back to Walk.</summary>
        public void CancelAttack()
        {
            if (_state != VindicatorVisualState.Attack) return;
            _state = VindicatorVisualState.Walk;
            // Marked applied, so a following ApplyState(Walk) counts as a repeat and does not
            // rewind the clip just started.
            _visualsApplied = true;
            PlayCurrent();
        }

        public void PlayVoice(VindicatorVoice voice)
        {
            try
            {
                AudioClip[] pool = PickClips(voice);
                if (pool == null || pool.Length == 0) return;
                // The integer Range excludes its upper bound, so indices 0 to Length-1 are all
                // possible.
                AudioClip clip = pool[UnityEngine.Random.Range(0, pool.Length)];
                // A null slot silences that roll; no other clip is tried.
                if (clip == null) return;
                // Idle and Death play at a point, detached from the enemy, so a despawn cannot cut
                // them off; the rest go through the enemy's own source when it has one.
                if (voice == VindicatorVoice.Idle || voice == VindicatorVoice.Death || AudioSource == null)
                    IllagerAudio.PlayClip(clip, transform.position, IllagerAudio.VoiceVolume);
                else
                    AudioSource.PlayOneShot(clip);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[VindicatorVisuals] PlayVoice({voice}) 异常（本次静音）：" + ex);
            }
        }

        /// <summary>Plays the heavy-hit particles at the hit point of the 3rd cut.</summary>
        public void PlayHeavyHitParticles(Vector3 hitPosition)
        {
            if (HeavyHitParticles == null)
            {
                WarnOnce(ref _warnedNoParticles, "[VindicatorVisuals] 未拖重击粒子引用（HeavyHitParticles）：第 3 刀命中没有粒子。");
                return;
            }
            // One particle system serves every heavy hit: it is moved to the latest hit point
            // before playing.
            HeavyHitParticles.transform.position = hitPosition;
            HeavyHitParticles.Play(true);
        }

        /// <summary>Back to a fresh spawn: Walk (standing), no flash, no particles, speed 1.</summary>
        public void ResetForSpawn()
        {
            try
            {
                // Must run while the target list exists, so the renderers are restored.
                StopHurtFlash();
                _hurtTargets = null;
                if (HeavyHitParticles != null)
                    HeavyHitParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                // Set here so that a slowed or frozen animator restarts at normal speed, even if
                // no state can be played.
                if (ModelAnimator != null) ModelAnimator.speed = 1f;
                _moving = false;
                _state = VindicatorVisualState.Walk;
                // Cleared so that ApplyState does not take this Walk for a repeat and skip it.
                _visualsApplied = false;
                ApplyState(VindicatorVisualState.Walk);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[VindicatorVisuals] ResetForSpawn 异常（本世表现可能带残留）：" + ex);
            }
        }

        // ==================== 动画 ====================

        private void PlayCurrent()
        {
            switch (_state)
            {
                case VindicatorVisualState.Walk:
                    // Without an Idle state, a standing Vindicator keeps playing Walk.
                    bool idle = !_moving && HasState(VindicatorTuning.AnimStateIdle);
                    PlayState(idle ? VindicatorTuning.AnimStateIdle : VindicatorTuning.AnimStateWalk);
                    break;
                case VindicatorVisualState.Chase:
                    PlayState(VindicatorTuning.AnimStateChase);
                    break;
                case VindicatorVisualState.Attack:
                    PlayState(VindicatorTuning.AnimStateAttack);
                    break;
            }
        }

        private void PlayState(string stateName)
        {
            // Without an animator or controller nothing plays and nothing is logged;
            // EnsureValidated has already warned.
            if (ModelAnimator == null || ModelAnimator.runtimeAnimatorController == null) return;
            int hash = Animator.StringToHash(stateName);
            // A missing state is skipped; EnsureValidated has reported it once.
            if (!ModelAnimator.HasState(0, hash)) return;
            // Speed is reset on every play, so each state starts at normal rate.
            ModelAnimator.speed = 1f;
            // A normalized time of 0 rewinds even when the same state is already playing, which is
            // what makes Attack restart.
            ModelAnimator.Play(hash, 0, 0f);
        }

        private void EnsureValidated()
        {
            if (_validated) return;
            if (ModelAnimator == null || ModelAnimator.runtimeAnimatorController == null)
            {
                // Not marked validated, so the check retries until the animator is wired.
                WarnOnce(ref _warnedAnimator, "[VindicatorVisuals] Model Animator 没拖引用或没挂 AnimatorController，动画播不出来。");
                return;
            }
            _validated = true;
            // Forced off in code, whatever the prefab's setting.
            ModelAnimator.applyRootMotion = false;

            string missing = null;
            // Idle is optional and is only mentioned in the success log.
            string[] expected = { VindicatorTuning.AnimStateWalk, VindicatorTuning.AnimStateChase, VindicatorTuning.AnimStateAttack };
            for (int i = 0; i < expected.Length; i++)
            {
                // Builds a comma list; with Chase and Attack missing, the warning names "Chase,
                // Attack".
                if (!HasState(expected[i])) missing = missing == null ? expected[i] : missing + ", " + expected[i];
            }
            if (missing != null)
                Plugin.Log?.LogWarning($"[VindicatorVisuals] Controller 里缺这些状态：{missing}。状态名必须与 VindicatorTuning.AnimState* 逐字一致。");
            else
                Plugin.Debug("[VindicatorVisuals] 动画状态就位（Walk / Chase / Attack" +
                             (HasState(VindicatorTuning.AnimStateIdle) ? " / Idle）。" : "，无 Idle）。"));
        }

        private bool HasState(string stateName)
        {
            return ModelAnimator != null
                   && ModelAnimator.runtimeAnimatorController != null
                   && ModelAnimator.HasState(0, Animator.StringToHash(stateName));
        }

        /// <summary>Clip names may carry a model prefix: an exact name wins, then a "_State" suffix.</summary>
        private bool TryGetClipLength(string stateName, out float length)
        {
            length = 0f;
            if (ModelAnimator == null || ModelAnimator.runtimeAnimatorController == null) return false;
            AnimationClip[] clips = ModelAnimator.runtimeAnimatorController.animationClips;
            if (clips == null) return false;
            // Pass 0 wants an exact name and pass 1 a "_" suffix. For Attack, a clip named
            // "Attack" wins over "Vindicator_Attack", and the suffix is only tried when no exact
            // clip exists.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < clips.Length; i++)
                {
                    AnimationClip clip = clips[i];
                    if (clip == null || clip.name == null) continue;
                    bool match = pass == 0 ? clip.name == stateName : clip.name.EndsWith("_" + stateName);
                    if (!match) continue;
                    length = clip.length;
                    // The first match decides. An exact clip of length 0 returns false without the
                    // suffix pass being tried.
                    return length > 0f;
                }
            }
            return false;
        }

        private AudioClip[] PickClips(VindicatorVoice voice)
        {
            switch (voice)
            {
                case VindicatorVoice.Idle: return IdleClips;
                case VindicatorVoice.Hurt: return HurtClips;
                case VindicatorVoice.Death: return DeathClips;
                case VindicatorVoice.Hit1: return Hit1Clips;
                case VindicatorVoice.Hit2: return Hit2Clips;
                case VindicatorVoice.Hit3: return Hit3Clips;
                default: return null;
            }
        }

        // ==================== 受击闪红 ====================
        // 与 PillagerVisuals / EvokerVisuals 相同：_ColorOverlay + _ColorOverlayAmount 写进属性块，0.4s 正弦起落。

        /// <summary>Hurt flash; left to the vanilla EnemyHealth when its renderers cover the whole model.</summary>
        public void FlashHurt()
        {
            try
            {
                EnsureHurtTargets();
                // Either vanilla handles the flash or no material supports it, so no coroutine
                // starts.
                if (_enemyHealthCoversModels || _hurtTargets.Count == 0) return;
                // A new hit restarts the flash instead of stacking coroutines.
                StopHurtFlash();
                _hurtRoutine = StartCoroutine(HurtFlashRoutine());
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[VindicatorVisuals] FlashHurt 异常（这次受击不闪红）：" + ex);
            }
        }

        private void EnsureHurtTargets()
        {
            // Built once per spawn; ResetForSpawn drops it.
            if (_hurtTargets != null) return;
            _hurtTargets = new List<HurtTarget>();

            EnemyHealth enemyHealth = GetComponentInParent<EnemyHealth>();
            List<MeshRenderer> vanillaCovered = enemyHealth != null ? enemyHealth.renderers : null;
            // Inactive children are included, so renderers hidden at first hit are flashed once
            // they show.
            Renderer[] renderers = ModelAnimator != null
                ? ModelAnimator.GetComponentsInChildren<Renderer>(true)
                : new Renderer[0];

            int found = 0, covered = 0, unsupported = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                // Only mesh and skinned mesh renderers count; particle, line and other renderers
                // are ignored.
                if (renderer == null || (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))) continue;
                found++;
                if (vanillaCovered != null && vanillaCovered.Contains(renderer as MeshRenderer)) covered++;
                // Only read: the flash goes through property blocks, which leave the shared
                // material untouched.
                Material material = renderer.sharedMaterial;
                if (material == null || !material.HasProperty(ColorOverlayAmountId))
                {
                    unsupported++;
                    continue;
                }
                _hurtTargets.Add(new HurtTarget { Renderer = renderer, Block = new MaterialPropertyBlock() });
            }
            // Coverage counts every found renderer, including those without the shader property.
            // With 3 found and all 3 in EnemyHealth's list, vanilla flashes. With 3 found and 2
            // covered, the custom flash runs on the supported ones. With none found, the result is
            // false.
            _enemyHealthCoversModels = found > 0 && covered == found;

            if (found == 0)
                WarnOnce(ref _warnedHurtNoRenderer, "[VindicatorVisuals] 模型上没找到任何网格 Renderer，受击不会闪红。");
            else if (unsupported > 0)
                WarnOnce(ref _warnedHurtShader, $"[VindicatorVisuals] 有 {unsupported} 个 Renderer 的材质缺少 _ColorOverlayAmount 属性，它们不会闪红。");
        }

        private IEnumerator HurtFlashRoutine()
        {
            float elapsed = 0f;
            while (elapsed < HurtFlashDuration)
            {
                // Driven by Time.deltaTime, so the flash follows game time and stretches when time
                // is slowed.
                elapsed += Time.deltaTime;
                // Sine pulse: 0 at start, full red at 0.2 s, back to 0 at 0.4 s.
                ApplyHurtAmount(Mathf.Sin(Mathf.Clamp01(elapsed / HurtFlashDuration) * Mathf.PI));
                yield return null;
            }
            // The final zero goes through ApplyHurtAmount's restore branch, so the renderers end
            // with no block.
            ApplyHurtAmount(0f);
            _hurtRoutine = null;
        }

        private void ApplyHurtAmount(float amount)
        {
            if (_hurtTargets == null) return;
            // Zero or below clears the blocks instead of writing 0, giving the renderers back
            // their material values.
            if (amount <= 0f)
            {
                RestoreHurt();
                return;
            }
            for (int i = 0; i < _hurtTargets.Count; i++)
            {
                HurtTarget target = _hurtTargets[i];
                if (target.Renderer == null) continue;
                // The block is reused every frame; clearing it first keeps only the two overlay
                // values.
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
            if (_hurtTargets == null) return;
            for (int i = 0; i < _hurtTargets.Count; i++)
            {
                // A null block removes every per-renderer override on that renderer, not only the
                // overlay.
                if (_hurtTargets[i].Renderer != null) _hurtTargets[i].Renderer.SetPropertyBlock(null);
            }
        }

        /// <summary>
        /// Passed by ref, so each warning has its own once-only flag on this instance. The same
        /// warning can still appear once per Vindicator.
        /// </summary>
        private static void WarnOnce(ref bool warned, string message)
        {
            if (warned) return;
            warned = true;
            Plugin.Log?.LogWarning(message);
        }
    }
}
