// Stand-in for Unity's Animator, RuntimeAnimatorController and AnimationClip: records the state played and advances its time.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public AnimationClip() { }
        public AnimationClip(string name, float length) { this.name = name; this.length = length; }
        public float length { get; private set; }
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

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public bool applyRootMotion;
        static readonly Dictionary<int, string> hashNames = new Dictionary<int, string>();
        [NonSerialized] string state;
        [NonSerialized] float time;
        // Stand-in-only: the state playing now, its normalized time, and every Play/CrossFade as "state@time".
        public string currentStateName => state;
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

        // Advances the current state's time by dt * speed / clip length (clip of the state's name); also Unity's manual Update.
        public void Update(float deltaTime) => Advance(deltaTime);
        internal void Advance(float dt)
        {
            AnimationClip clip = state == null ? null : runtimeAnimatorController?.Clip(state);
            if (clip != null && clip.length > 0f) time += dt * speed / clip.length;
        }
        internal override void OnEngineDisable() { state = null; time = 0f; }
    }
}
