/*
 * Turns the weapon phase and movement flag pushed in from outside into Animator state plays, the
 * visibility of a display arrow on the crossbow, pooled voice clips and a red hurt flash. SetPhase
 * and SetMoving record their inputs and only replay an animation when the applied phase or
 * movement actually changes. PlayFire takes a timed lock so later phase pushes cannot cut the Fire
 * clip short. Update advances two timers: the delayed arrow reveal during Reloading, and the Fire
 * impact and release. ResetForSpawn must run on each respawn to clear timers, locks, the hurt
 * flash and the cached renderer list.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Illagers;

/// <summary>弩兵在地上的视觉与音效。
/// 由 <see cref="PillagerBehaviour"/> 每帧推送 <see cref="SetPhase"/>（单向推送，不拉取），
/// 这里把相位翻译成动画 + 弩上展示箭的显隐 + 音效。
///
/// 动画日后替换。每个动作都是一个 **命名状态**，
/// 其余代码只认状态名，从不提帧号—— 换模型/换动画只换 controller，本类不动。</summary>
public sealed class PillagerVisuals : MonoBehaviour
{
    /// <summary>状态机当前相位。初始为 None，首次 <see cref="SetPhase"/> 必然触发一次应用
    /// （哪怕目标相位恰好也是 None）。</summary>
    private PillagerWeaponPhase _phase = PillagerWeaponPhase.None;

    /// <summary>已落到控制器上的相位，用 int 而非枚举，好显式表达「还没应用过」这个哨兵。</summary>
    private int _appliedPhase = AppliedPhaseNone;

    /// <summary>模型自己的 <see cref="Animator"/>（挂在 Visuals/Model 上）。
    /// Inspector 里 **必须** 拖引用。
    /// 控制器 = Pillager.controller。
    /// 必须关掉 <see cref="Animator.applyRootMotion"/>，移动交给原版移动逻辑。</summary>
    [Header("模型（G5 第 8 条）")]
    [Tooltip("模型自己的 Animator，Controller = Pillager.controller（状态名见 PillagerTuning.AnimState*）。"
             + "关闭 Apply Root Motion —— 移动交给原版 EnemyBombThrower。")]
    public Animator? ModelAnimator;

    /// <summary>弩上展示箭的根（Inspector 里拖一个常驻子节点）。显隐 **只** 由相位状态机决定，
    /// 且 **默认关闭**。没拖引用则只是没有这根箭，不报错。</summary>
    [Tooltip("弩上展示箭（G5.6）。**由代码 SetActive 控制显隐，不走动画曲线**；必须挂在 Crossbow 骨骼变换下，默认 SetActive(false)。留空则不显示，不报错。")]
    public GameObject? LoadedArrow;

    /// <summary>用于装填 / 发射 / 命中 音效的声源。没拖引用则静默。</summary>
    [Header("音效（G5 第 7 条：3D 空间音效）")]
    public AudioSource? AudioSource;

    /// <summary>空闲音效池。为空则静默，不报错。</summary>
    [Tooltip("Assets/Illager/Voice/pillager/ 下 idle 类。留空则静默，不报错。")]
    public AudioClip[]? IdleClips;

    /// <summary>受伤音效池。为空则静默，不报错。</summary>
    [Tooltip("受伤语音。保留受伤语音，但不做新的 Hurt / Death 动画（§T7）。")]
    public AudioClip[]? HurtClips;

    /// <summary>死亡音效池。为空则静默，不报错。</summary>
    [Tooltip("死亡语音（`Voice/pillager/` 下 death1/death2）。**由代码走脱离敌人的临时声源播**，否则会被 Despawn 当帧掐断。留空则静默。")]
    public AudioClip[]? DeathClips;

    /// <summary>装填音效池。为空则静默，不报错。</summary>
    [Tooltip("Assets/Illager/Voice/crossbow/ 下装填类。")]
    public AudioClip[]? ChargeClips;

    /// <summary>发射音效池。为空则静默，不报错。</summary>
    [Tooltip("射出瞬间的弩声。")]
    public AudioClip[]? ShootClips;

    /// <summary>命中音效池。为空则静默，不报错。</summary>
    [Tooltip("箭真正命中时（**只在主机确认命中后播**）。")]
    public AudioClip[]? HitClips;

    /// <summary>
    /// Point in the normalized Draw progress (0..1) at which the display arrow appears;
    /// ScheduleArrowReveal turns the remaining fraction into seconds using ReloadDuration.
    /// </summary>
    private const float ArrowAppearNormalized = 0.7647059f;
    /// <summary>
    /// Delay after PlayFire before the display arrow is hidden, capped by the Fire clip length.
    /// </summary>
    private const float FireImpactSeconds = 0.05f;
    /// <summary>
    /// Length of the Fire lock in seconds, used when no Fire clip with a positive length can be
    /// found in the controller.
    /// </summary>
    private const float FallbackFireLength = 0.35f;
    /// <summary>
    /// Sentinel that no phase value casts to, so the next SetPhase or ApplyPhase always reapplies.
    /// </summary>
    private const int AppliedPhaseNone = int.MinValue;

    /// <summary>
    /// Latest movement flag from SetMoving; PlayLocomotion reads it to choose between Stand and a
    /// walk state.
    /// </summary>
    private bool _moving;
    /// <summary>
    /// Whether the crossbow counts as loaded. It is set when the arrow is revealed or Ready is
    /// applied, and cleared at reload start, at Fire impact and on respawn. It picks WalkLoaded
    /// over Walk.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Last progress pushed by SetPhase, kept so the end of the Fire lock can reapply the current
    /// phase at the right Draw position.
    /// </summary>
    private float _progress01;

    /// <summary>
    /// Movement flag that the playing locomotion state was chosen with; SetMoving compares against
    /// it so the same clip is not restarted every frame.
    /// </summary>
    private bool _appliedMoving;

    /// <summary>
    /// Set while a reload waits for the reveal time in _revealAt; Update drops it as soon as the
    /// phase is no longer Reloading.
    /// </summary>
    private bool _revealPending;
    private float _revealAt;

    /// <summary>
    /// True from PlayFire until _fireEndAt; while it is set, SetPhase only records the phase and
    /// Update keeps ticking.
    /// </summary>
    private bool _fireLocked;
    /// <summary>
    /// Makes the impact step (hide arrow, mark unloaded) run once per shot.
    /// </summary>
    private bool _fireImpactDone;
    private float _fireImpactAt;
    private float _fireEndAt;

    /// <summary>
    /// Set only once an Animator with a controller is found, so EnsureValidated keeps retrying
    /// until the references exist and then checks the states just once.
    /// </summary>
    private bool _validated;
    /// <summary>
    /// Once-only flags for WarnOnce, so a missing reference logs a single warning instead of one
    /// per frame.
    /// </summary>
    private bool _warnedNoAnimator;
    private bool _warnedNoController;

    // ---- 受击闪红：只变红，不溶解。
    // 材质上的属性 _ColorOverlay + _ColorOverlayAmount，通过属性块写入。
    private const float HurtFlashDuration = 0.4f;

    /// <summary>
    /// Cached shader property IDs; renderers whose material lacks the amount property are left out
    /// of flashing in EnsureHurtTargets.
    /// </summary>
    private static readonly int ColorOverlayId = Shader.PropertyToID("_ColorOverlay");
    private static readonly int ColorOverlayAmountId = Shader.PropertyToID("_ColorOverlayAmount");
    private static readonly Color HurtColor = Color.red;

    /// <summary>
    /// Pairs a renderer with its own property block so the flash overrides colour without touching
    /// the shared material.
    /// </summary>
    private sealed class HurtTarget
    {
        public Renderer Renderer = null!;
        public MaterialPropertyBlock Block = null!;
    }

    /// <summary>
    /// Lazily built list of flash targets; null means not collected yet, and ResetForSpawn sets it
    /// back to null so the next flash collects again.
    /// </summary>
    private List<HurtTarget>? _hurtTargets;
    /// <summary>
    /// True when every mesh renderer on the model is already in EnemyHealth.renderers; FlashHurt
    /// then leaves the flash to EnemyHealth.
    /// </summary>
    private bool _enemyHealthCoversModels;
    /// <summary>
    /// Handle of the running flash, so a new hit or a reset can stop it before anything restarts.
    /// </summary>
    private Coroutine? _hurtRoutine;
    private bool _warnedHurtNoAnimator;
    private bool _warnedHurtNoRenderer;
    private bool _warnedHurtShader;

    /// <summary>状态机每帧推送一次当前相位 + 0..1 进度；进度仅装填/发射阶段有意义，其余阶段传 0。</summary>
    /// <param name="phase">当前相位。</param>
    /// <param name="progress01">归一化进度（装填 / 发射为 0..1，其余为 0）。</param>
    public void SetPhase(PillagerWeaponPhase phase, float progress01)
    {
        // Validation runs lazily on first use, so missing references are reported when the state
        // machine first pushes.
        EnsureValidated();
        var before = _phase;
        _progress01 = progress01;
        // Fire 已锁住期间，状态机立刻 Cooldown/Idle —— 不能因为相位变了就打断动画。
        if (_fireLocked)
        {
            _phase = phase;
            // Charge voice detection runs on every path, including during the Fire lock, so a
            // reload that starts right after a shot still sounds.
            DetectChargeVoice(before, phase);
            return;
        }
        // The Animator already shows this phase, so nothing is replayed. For example, pushing
        // Reloading at 0.2 and then at 0.25 plays Draw once and lets it run on.
        if ((int)phase == _appliedPhase)
        {
            _phase = phase;
            DetectChargeVoice(before, phase);
            return;
        }
        _phase = phase;
        DetectChargeVoice(before, phase);
        // Reached only when unlocked and the phase differs from the applied one, such as the first
        // push after spawn or Reloading to Ready.
        ApplyPhase(progress01);
    }

    private void DetectChargeVoice(PillagerWeaponPhase previous, PillagerWeaponPhase next)
    {
        // Triggers only on the transition into Reloading, so a phase pushed every frame plays the
        // charge sound once per reload.
        if (previous == next || next != PillagerWeaponPhase.Reloading) return;
        PlayVoice(PillagerVoice.Charge);
    }

    /// <summary>发射瞬间推一次：播完整 Fire 一次，并播发射音效。
    /// Fire 播放期间加锁，<see cref="SetPhase"/> 只记相位、不打断动画；
    /// Fire 播满后锁自解，恢复由当前相位驱动。</summary>
    public void PlayFire()
    {
        EnsureValidated();
        // Cancels a pending reveal so an arrow scheduled during the reload cannot reappear after
        // the shot.
        _revealPending = false;

        // The lock is set first so SetPhase calls in the same frame cannot replace Fire with
        // whatever phase comes next.
        _fireLocked = true;
        _fireImpactDone = false;

        PlayState(PillagerTuning.AnimStateFire, speed: 1f, normalizedTime: 0f);
        PlayVoice(PillagerVoice.Shoot);

        var fireLength = FallbackFireLength;
        if (TryGetClipLength(PillagerTuning.AnimStateFire, out var length) && length > 0f)
            fireLength = length;

        // With no Fire clip found, the arrow hides at 0.05 s and the lock lasts 0.35 s; a 0.03 s
        // clip would hide the arrow and release the lock both at 0.03 s.
        var impactDelay = Mathf.Min(FireImpactSeconds, fireLength);
        _fireImpactAt = Time.time + impactDelay;
        _fireEndAt = Time.time + fireLength;
    }

    /// <summary>按类型播一段声源，优先 <see cref="AudioSource"/>，没拖引用则静默。
    /// 死亡音效走脱离敌人的临时声源，否则会被 Despawn 当帧掐断。</summary>
    public void PlayVoice(PillagerVoice voice)
    {
        var clip = PickClip(voice);
        if (clip == null) return;

        // Idle clips go through IllagerAudio at half volume at the current position and need no
        // AudioSource.
        if (voice == PillagerVoice.Idle)
        {
            IllagerAudio.PlayClip(clip, transform.position, 0.5f);
            return;
        }

        // Every other type, Death included, stays silent without the assigned AudioSource.
        if (AudioSource == null) return;

        if (voice == PillagerVoice.Death) PlayDetached(clip, transform.position);
        else AudioSource.PlayOneShot(clip);
    }

    /// <summary>死亡语音专用：脱离本物体播放，不会随 Despawn 一起销毁。</summary>
    /// <param name="voice">应为 <see cref="PillagerVoice.Death"/>；其余类型的池也能查到，但调用方不该这么做。</param>
    /// <param name="worldPos">播放位置。</param>
    internal void PlayVoiceAt(PillagerVoice voice, Vector3 worldPos)
    {
        var clip = PickClip(voice);
        if (clip == null) return;
        PlayDetached(clip, worldPos);
    }

    private AudioClip? PickClip(PillagerVoice voice)
    {
        AudioClip[]? pool;
        switch (voice)
        {
            case PillagerVoice.Idle: pool = IdleClips; break;
            case PillagerVoice.Hurt: pool = HurtClips; break;
            case PillagerVoice.Death: pool = DeathClips; break;
            case PillagerVoice.Charge: pool = ChargeClips; break;
            case PillagerVoice.Shoot: pool = ShootClips; break;
            case PillagerVoice.Hit: pool = HitClips; break;
            default: return null;
        }

        if (pool == null || pool.Length == 0) return null;
        // Random pick across the pool; the int overload of Random.Range excludes the upper bound,
        // so every index is valid.
        var clip = pool[Random.Range(0, pool.Length)];
        // A null slot in the pool means silence for this pick rather than an exception.
        return clip != null ? clip : null;
    }

    private void PlayDetached(AudioClip clip, Vector3 position)
    {
        // A separate GameObject with no parent, so removing the enemy does not stop the clip.
        var go = new GameObject("PillagerVoice (detached)");
        go.transform.position = position;
        var source = go.AddComponent<AudioSource>();
        if (AudioSource != null)
        {
            // 沿用敌人主声源的 mixer 组，否则临时声源会按 mixer 默认值播。
            source.outputAudioMixerGroup = AudioSource.outputAudioMixerGroup;
            source.volume = AudioSource.volume;
            source.pitch = AudioSource.pitch;
        }
        // Fully 3D with logarithmic rolloff; without an AudioSource the min and max distances fall
        // back to 3 and 15.
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = AudioSource != null ? AudioSource.minDistance : 3f;
        source.maxDistance = AudioSource != null ? AudioSource.maxDistance : 15f;
        source.clip = clip;
        source.Play();
        // Destroyed 0.2 s after the clip ends; a 1.5 s clip keeps the object alive for 1.7 s.
        Object.Destroy(go, clip.length + 0.2f);
    }

    /// <summary>状态机推送「是否实际发生位移」。只在相位为 None（移动中）时据此切站立/步行/带箭步行。</summary>
    public void SetMoving(bool moving)
    {
        EnsureValidated();
        _moving = moving;
        // Outside phase None the weapon animation owns the Animator; the stored flag is picked up
        // when ApplyPhase later falls back to locomotion.
        if (_phase != PillagerWeaponPhase.None) return;
        if (_appliedMoving == _moving) return;
        PlayLocomotion();
        _appliedMoving = _moving;
    }

    // ---------------------------------------------------------------- 弩上展示箭

    /// <summary>弩上展示箭的可见性。<b>纯代码 Hide/Show，不靠动画 SetActive 曲线</b>。</summary>
    public void SetLoadedArrowVisible(bool visible)
    {
        if (LoadedArrow == null) return;
        // Skips redundant SetActive calls, since this runs on every apply and from Update.
        if (LoadedArrow.activeSelf == visible) return;
        LoadedArrow.SetActive(visible);
    }

    /// <summary>每次重生后回到初始动画状态。</summary>
    public void ResetForSpawn()
    {
        EnsureValidated();

        _revealPending = false;
        _fireLocked = false;
        _fireImpactDone = false;
        // Stops the flash and clears overrides before the list is dropped, because RestoreHurt
        // needs the list.
        StopHurtFlash();
        _hurtTargets = null;

        _loaded = false;
        SetLoadedArrowVisible(false);
        _moving = false;

        // Restores normal speed, since PlayDraw may have left the Animator slowed down or sped up.
        if (ModelAnimator != null) ModelAnimator.speed = 1f;
        _phase = PillagerWeaponPhase.None;
        _appliedPhase = AppliedPhaseNone;
        // With phase None and _loaded false this hides the arrow and plays Stand.
        ApplyPhase(0f);
    }

    private void Update()
    {
        // 装填延迟显箭 + 开火时序 都要逐帧推进；锁定期间即使 _revealPending 为 false 也不能退出。
        if (!_revealPending && !_fireLocked) return;

        if (_revealPending)
        {
            // Leaving Reloading before the reveal time cancels the reveal, so an interrupted
            // reload never shows the arrow.
            if (_phase != PillagerWeaponPhase.Reloading) _revealPending = false;
            else if (Time.time >= _revealAt) RevealArrow();
        }

        if (_fireLocked)
        {
            // Impact step: the arrow disappears shortly after the shot starts, not at the end of
            // the clip.
            if (!_fireImpactDone && Time.time >= _fireImpactAt)
            {
                _fireImpactDone = true;
                _loaded = false;
                SetLoadedArrowVisible(false);
            }
            if (Time.time >= _fireEndAt)
            {
                _fireLocked = false;
                // Clearing the applied phase forces ApplyPhase to replay whatever phase SetPhase
                // recorded during the lock, at the latest progress.
                _appliedPhase = AppliedPhaseNone;
                ApplyPhase(_progress01);
            }
        }
    }

    private void ApplyPhase(float progress01)
    {
        switch (_phase)
        {
            case PillagerWeaponPhase.Reloading:
                // A reload restart hides the arrow and marks it unloaded first, then Draw jumps to
                // the given progress and the reveal is scheduled from there.
                _revealPending = false;
                _loaded = false;
                SetLoadedArrowVisible(false);
                PlayDraw(progress01);
                ScheduleArrowReveal(progress01);
                break;
            case PillagerWeaponPhase.Ready:
                _revealPending = false;
                // Ready forces the arrow on even if the scheduled reveal never fired.
                _loaded = true;
                SetLoadedArrowVisible(true);
                PlayReady();
                break;
            default:
                // Any other phase keeps the arrow as it was and falls back to locomotion.
                _revealPending = false;
                SetLoadedArrowVisible(_loaded);
                PlayLocomotion();
                break;
        }

        // Records what was applied so SetPhase and SetMoving can skip repeats.
        _appliedPhase = (int)_phase;
        _appliedMoving = _moving;
    }

    private void PlayLocomotion()
    {
        var state = !_moving
            ? PillagerTuning.AnimStateStand
            : (_loaded ? PillagerTuning.AnimStateWalkLoaded : PillagerTuning.AnimStateWalk);
        PlayState(state, speed: 1f, normalizedTime: 0f);
    }

    private void PlayDraw(float progress01)
    {
        var speed = 1f;
        // Scales playback so Draw spans the whole reload: a 1 s clip with a ReloadDuration of 2 s
        // plays at speed 0.5. Without a clip length it plays at 1.
        if (TryGetClipLength(PillagerTuning.AnimStateDraw, out var length) && length > 0f)
            speed = length / PillagerTuning.ReloadDuration;
        // The clamped progress is the start point, so entering mid-reload resumes Draw at the
        // matching spot.
        PlayState(PillagerTuning.AnimStateDraw, speed, Mathf.Clamp01(progress01));
    }

    private void PlayReady()
    {
        if (HasState(PillagerTuning.AnimStateReady))
        {
            PlayState(PillagerTuning.AnimStateReady, speed: 1f, normalizedTime: 0f);
            return;
        }
        // 没有 Ready 片断就回退到 Draw 片断的最后一帧停住。
        PlayState(PillagerTuning.AnimStateDraw, speed: 1f, normalizedTime: 0.999f);
    }

    private void ScheduleArrowReveal(float progress01)
    {
        if (_loaded) return;

        // With progress 0.3 and a ReloadDuration of 2 s, about 0.4647 of the reload remains,
        // putting the reveal about 0.93 s from now. Progress 0.8 is already past the point, so the
        // arrow is revealed at once.
        var remaining = ArrowAppearNormalized - Mathf.Clamp01(progress01);
        if (remaining <= 0f)
        {
            RevealArrow();
            return;
        }

        _revealAt = Time.time + remaining * PillagerTuning.ReloadDuration;
        _revealPending = true;
    }

    private void RevealArrow()
    {
        _revealPending = false;
        _loaded = true;
        SetLoadedArrowVisible(true);
    }

    // ---------------------------------------------------------------- 动画

    private void PlayState(string stateName, float speed, float normalizedTime)
    {
        if (ModelAnimator == null)
        {
            WarnOnce(ref _warnedNoAnimator,
                "[PillagerVisuals] Model Animator 没拖引用，动画播不出来（GUI 里补上，G5 第 8 条）。");
            return;
        }
        if (ModelAnimator.runtimeAnimatorController == null)
        {
            WarnOnce(ref _warnedNoController,
                "[PillagerVisuals] Model Animator 上没有 AnimatorController，动画播不出来（G4 第 4 条）。");
            return;
        }
        var hash = Animator.StringToHash(stateName);
        // States missing from layer 0 are skipped silently; EnsureValidated reports them once.
        if (!ModelAnimator.HasState(0, hash)) return;
        // Non-positive speeds are replaced with 1 so a bad ratio cannot freeze the Animator or run
        // it backwards.
        ModelAnimator.speed = speed <= 0f ? 1f : speed;
        ModelAnimator.Play(hash, 0, normalizedTime);
    }

    private void EnsureValidated()
    {
        if (_validated) return;

        if (ModelAnimator == null)
        {
            WarnOnce(ref _warnedNoAnimator,
                "[PillagerVisuals] Model Animator 没拖引用，动画播不出来（GUI 里补上，G5 第 8 条）。");
            return;
        }
        if (ModelAnimator.runtimeAnimatorController == null)
        {
            WarnOnce(ref _warnedNoController,
                "[PillagerVisuals] Model Animator 上没有 AnimatorController，动画播不出来（G4 第 4 条）。");
            return;
        }

        // Marked before the state check, so a missing-state warning is logged only once.
        _validated = true;

        // 硬要求：关闭根运动，移动交给原版逻辑。
        ModelAnimator.applyRootMotion = false;

        string[] expected =
        {
            PillagerTuning.AnimStateStand,
            PillagerTuning.AnimStateWalk,
            PillagerTuning.AnimStateWalkLoaded,
            PillagerTuning.AnimStateDraw,
            PillagerTuning.AnimStateReady,
            PillagerTuning.AnimStateFire,
        };
        string? missing = null;
        for (var i = 0; i < expected.Length; i++)
        {
            // Collects every missing name into one comma-separated message.
            if (!ModelAnimator.HasState(0, Animator.StringToHash(expected[i])))
                missing = missing == null ? expected[i] : missing + ", " + expected[i];
        }

        if (missing != null)
        {
            Plugin.Log?.LogWarning(
                $"[PillagerVisuals] Pillager.controller 里缺这些状态：{missing}。"
                + "状态名必须与 PillagerTuning.AnimState* 逐字一致，否则对应阶段不会切动画（G4 第 5/8 条）。");
            return;
        }

        Plugin.Debug(
            "[PillagerVisuals] 六个动画状态全部就位（Stand/Walk/WalkLoaded/Draw/Ready/Fire）。");
    }

    private bool HasState(string stateName)
    {
        return ModelAnimator != null
            && ModelAnimator.runtimeAnimatorController != null
            && ModelAnimator.HasState(0, Animator.StringToHash(stateName));
    }

    /// <summary>按名查片段原始时长（秒），用于把 Draw 按装填时长反算 speed。
    /// Unity <see cref="Animator.HasState"/> 只回答「有没有该状态」，不给时长；
    /// 时长要走控制器实际使用的 <see cref="RuntimeAnimatorController.animationClips"/>。
    /// 片段名可能带模型前缀（例如 <c>Spawn_Pillager_Draw</c>），故按状态名做后缀识别。</summary>
    /// <param name="stateName">状态名（逐字匹配片段名，或以 "_" + 状态名结尾）。</param>
    /// <param name="length">命中时写入该片段长度（秒）；未命中则保持 0。</param>
    /// <returns>找到了长度为正的对应片段则返回 true。</returns>
    private bool TryGetClipLength(string stateName, out float length)
    {
        length = 0f;

        var animator = ModelAnimator;
        if (animator == null) return false;
        var controller = animator.runtimeAnimatorController;
        if (controller == null) return false;
        var clips = controller.animationClips;
        if (clips == null) return false;

        // The exact-name pass runs first, so for Draw a clip named Draw wins over
        // Spawn_Pillager_Draw.
        for (var i = 0; i < clips.Length; i++)
        {
            var clip = clips[i];
            if (clip == null) continue;
            if (clip.name == stateName)
            {
                length = clip.length;
                // A matching clip with zero length ends the search with false, and length stays 0.
                return length > 0f;
            }
        }

        // The suffix pass takes the first clip ending in "_" plus the state name, in controller
        // order.
        for (var i = 0; i < clips.Length; i++)
        {
            var clip = clips[i];
            if (clip == null) continue;
            if (clip.name != null && clip.name.EndsWith("_" + stateName))
            {
                length = clip.length;
                return length > 0f;
            }
        }

        return false;
    }

    // ---------------------------------------------------------------- 受击闪红
    // 瞬时变红后在 0.4s 内回落；每次受击重新开始。

    /// <summary>受击闪红。若原版 EnemyHealth 的 renderers 已经覆盖了全部模型网格，
    /// 闪红交给原版，这里不再叠加。</summary>
    public void FlashHurt()
    {
        EnsureHurtTargets();
        if (_enemyHealthCoversModels) return;
        if (_hurtTargets!.Count == 0) return;
        // Any flash in progress is reset to zero, so each hit starts from the beginning of the
        // curve.
        StopHurtFlash();
        _hurtRoutine = StartCoroutine(HurtFlashRoutine());
    }

    private void EnsureHurtTargets()
    {
        if (_hurtTargets != null) return;

        // The list is created before any early return, so a failed collection is not retried until
        // ResetForSpawn clears it.
        _hurtTargets = new List<HurtTarget>();

        var enemyHealth = GetComponentInParent<EnemyHealth>();
        var enemyHealthRenderers = enemyHealth != null ? enemyHealth.renderers : null;

        var modelTransform = ModelAnimator != null ? ModelAnimator.transform : null;
        if (modelTransform == null)
        {
            WarnOnce(ref _warnedHurtNoAnimator,
                "[PillagerVisuals] ModelAnimator 未拖引用，收集不到模型 Renderer，受击不会闪红。");
            return;
        }

        // Animator 挂在模型根节点上，GetComponentsInChildren 会把根节点自己也扫进去。
        var renderers = modelTransform.GetComponentsInChildren<Renderer>(includeInactive: true);
        var meshRendererCount = 0;
        var coveredByEnemyHealth = 0;
        var unsupported = 0;
        for (var i = 0; i < renderers.Length; i++)
        {
            var renderer = renderers[i];
            if (renderer == null) continue;
            // Only mesh and skinned mesh renderers count; others are neither flashed nor counted.
            if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer) continue;
            meshRendererCount++;

            // Counts renderers that EnemyHealth already lists.
            if (enemyHealthRenderers != null && enemyHealthRenderers.Contains(renderer as MeshRenderer))
                coveredByEnemyHealth++;

            var mat = renderer.sharedMaterial;
            // A renderer whose shared material lacks the amount property counts as unsupported and
            // is left out.
            if (mat == null || !mat.HasProperty(ColorOverlayAmountId))
            {
                unsupported++;
                continue;
            }

            _hurtTargets.Add(new HurtTarget { Renderer = renderer, Block = new MaterialPropertyBlock() });
        }

        // If all 3 mesh renderers are listed by EnemyHealth, FlashHurt does nothing. If 2 of 3 are
        // listed, this class flashes its own targets.
        _enemyHealthCoversModels = meshRendererCount > 0 && coveredByEnemyHealth == meshRendererCount;

        if (meshRendererCount == 0)
        {
            WarnOnce(ref _warnedHurtNoRenderer,
                "[PillagerVisuals] 模型上没找到任何网格 Renderer，受击不会闪红。");
            return;
        }

        if (unsupported > 0)
        {
            WarnOnce(ref _warnedHurtShader,
                $"[PillagerVisuals] 有 {unsupported} 个 Renderer 的材质缺少 _ColorOverlayAmount 属性，"
                + "它们不会闪红。模型材质请统一用 Hurtable/Hurtable（或其变体）；Standard 之类没有这个属性的 shader 上写值会被静默忽略。");
        }
    }

    private IEnumerator HurtFlashRoutine()
    {
        float elapsed = 0f;
        while (elapsed < HurtFlashDuration)
        {
            elapsed += Time.deltaTime;
            // At 0.2 s the normalized time is 0.5 and the amount peaks at 1; at 0.1 s it is about
            // 0.71.
            var normalized = Mathf.Clamp01(elapsed / HurtFlashDuration);
            // sin(0..π)：升到峰值再回落，两头都回零。
            var amount = Mathf.Sin(normalized * Mathf.PI);
            ApplyHurtAmount(amount);
            yield return null;
        }

        // A final explicit zero clears the overrides even if the last frame ended slightly above
        // zero.
        ApplyHurtAmount(0f);
        _hurtRoutine = null;
    }

    private void ApplyHurtAmount(float amount)
    {
        if (_hurtTargets == null) return;
        // Zero or less restores the renderer by dropping the property block, rather than writing
        // an amount of 0.
        if (amount <= 0f)
        {
            RestoreHurt();
            return;
        }

        // 先清属性块再写，避免残留值。
        for (var i = 0; i < _hurtTargets.Count; i++)
        {
            var target = _hurtTargets[i];
            if (target.Renderer == null) continue;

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
        for (var i = 0; i < _hurtTargets.Count; i++)
        {
            var target = _hurtTargets[i];
            // Passing null removes the per-renderer override, returning to the shared material
            // values.
            if (target.Renderer != null) target.Renderer.SetPropertyBlock(null);
        }
    }

    private static void WarnOnce(ref bool warned, string message)
    {
        // The flag is passed by ref so each caller keeps its own once-only state.
        if (warned) return;
        warned = true;
        Plugin.Log?.LogWarning(message);
    }
}
