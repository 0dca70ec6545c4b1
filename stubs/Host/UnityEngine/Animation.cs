// Stand-in for Unity's Animator, AnimatorStateInfo, RuntimeAnimatorController and AnimationClip: records the state played and advances its time.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public class AnimationClip : Object
    {
        public AnimationClip() { }
        public AnimationClip(string name, float length, bool isLooping = false) { this.name = name; this.length = length; this.isLooping = isLooping; }
        public float length { get; private set; }
        public bool isLooping { get; private set; }
        public float frameRate = 60f;
    }

    // A controller is a set of states; each clip of the controller makes a state of its name (more can be added to `states`).
    public class RuntimeAnimatorController : Object
    {
        readonly AnimationClip[] clips;
        public readonly List<string> states;
        public RuntimeAnimatorController(string name, params AnimationClip[] clips)
        {
            this.name = name;
            this.clips = clips ?? new AnimationClip[0];
            states = this.clips.Where(c => c != null).Select(c => c.name).ToList();
        }
        public AnimationClip[] animationClips => (AnimationClip[])clips.Clone();
        internal AnimationClip Clip(string state) => clips.FirstOrDefault(c => c != null && c.name == state);
    }

    public struct AnimatorStateInfo
    {
        internal string name;
        public int shortNameHash { get; internal set; }
        public int fullPathHash { get; internal set; }
        public int nameHash => fullPathHash;
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public float speed { get; internal set; }
        public float speedMultiplier => 1f;
        public bool loop { get; internal set; }
        public int tagHash => 0;
        public bool IsName(string n) => n == name || n == "Base Layer." + name;
        public bool IsTag(string tag) => false;
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public bool applyRootMotion, keepAnimatorStateOnDisable;
        public AnimatorCullingMode cullingMode;
        static readonly Dictionary<int, string> hashNames = new Dictionary<int, string>();
        [NonSerialized] readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        [NonSerialized] string state;
        [NonSerialized] float time;
        // Stand-in-only: the state playing now, its normalized time, and every Play/CrossFade as "state@time".
        public string currentStateName => state;
        public float currentNormalizedTime => time;
        [NonSerialized] public readonly List<string> playedStates = new List<string>();

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (char ch in name ?? "")
            {
                crc ^= (byte)ch;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            int h = (int)~crc;
            hashNames[h] = name;
            return h;
        }
        string NameOf(int hash) => runtimeAnimatorController?.states.FirstOrDefault(s => StringToHash(s) == hash || StringToHash("Base Layer." + s) == hash);

        public bool HasState(int layerIndex, int stateID) => layerIndex == 0 && NameOf(stateID) != null;
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            string s = NameOf(stateNameHash);
            if (s == null)
            {
                hashNames.TryGetValue(stateNameHash, out string n);
                Debug.LogWarning($"Animator.GotoState: State could not be found ({n ?? stateNameHash.ToString()}) on {name}");
                return;
            }
            if (!float.IsNegativeInfinity(normalizedTime)) time = normalizedTime;
            else if (s != state) time = 0f;
            state = s;
            playedStates.Add($"{s}@{time:0.###}");
        }
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
            => CrossFade(StringToHash(stateName), normalizedTransitionDuration, layer, normalizedTimeOffset);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
            => Play(stateHashName, layer, float.IsNegativeInfinity(normalizedTimeOffset) ? 0f : normalizedTimeOffset);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
            => CrossFadeInFixedTime(StringToHash(stateName), fixedTransitionDuration, layer, fixedTimeOffset);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            float len = runtimeAnimatorController?.Clip(NameOf(stateHashName))?.length ?? 0f;
            Play(stateHashName, layer, len > 0f ? fixedTimeOffset / len : 0f);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (state == null) return default;
            AnimationClip clip = runtimeAnimatorController?.Clip(state);
            return new AnimatorStateInfo
            {
                name = state, shortNameHash = StringToHash(state), fullPathHash = StringToHash("Base Layer." + state),
                normalizedTime = time, length = clip != null && clip.length > 0f ? clip.length : 1f, speed = 1f, loop = clip?.isLooping ?? false,
            };
        }
        public bool IsInTransition(int layerIndex) => false;
        public int layerCount => 1;

        // Advances the current state's time by dt * speed / clip length (clip of the state's name); also Unity's manual Update.
        public void Update(float deltaTime) => Advance(deltaTime);
        internal void Advance(float dt)
        {
            AnimationClip clip = state == null ? null : runtimeAnimatorController?.Clip(state);
            if (clip != null && clip.length > 0f) time += dt * speed / clip.length;
        }
        internal override void OnEngineDisable() { if (!keepAnimatorStateOnDisable) { state = null; time = 0f; } }

        T Get<T>(int id) => parameters.TryGetValue(id, out object v) && v is T t ? t : default;
        public void SetFloat(string name, float value) => parameters[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => parameters[id] = value;
        public float GetFloat(string name) => Get<float>(StringToHash(name));
        public float GetFloat(int id) => Get<float>(id);
        public void SetBool(string name, bool value) => parameters[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => parameters[id] = value;
        public bool GetBool(string name) => Get<bool>(StringToHash(name));
        public bool GetBool(int id) => Get<bool>(id);
        public void SetInteger(string name, int value) => parameters[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => parameters[id] = value;
        public int GetInteger(string name) => Get<int>(StringToHash(name));
        public int GetInteger(int id) => Get<int>(id);
        public void SetTrigger(string name) => parameters[StringToHash(name)] = true;
        public void SetTrigger(int id) => parameters[id] = true;
        public void ResetTrigger(string name) => parameters[StringToHash(name)] = false;
        public void ResetTrigger(int id) => parameters[id] = false;
    }
}
