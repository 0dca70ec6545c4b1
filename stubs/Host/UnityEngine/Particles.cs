// Stand-in for Unity's ParticleSystem: settings through its module structs, Play/Stop/Emit, a particle count from emission and lifetime.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Simulates a particle system only as a list of death times. Each Advance drops expired
    /// particles and, while emitting, turns rateOverTime into whole particles, carrying the
    /// fraction to the next step; playing ends once emission has stopped and the list is empty.
    /// Modules are thin views that read and write the component's own fields. Particles have no
    /// position or motion here, so startSpeed, startSize, gravityModifier, shape, simulation space
    /// and the toggled modules are stored but change nothing, unlike Unity.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemEmitterVelocityMode { Transform = 0, Rigidbody = 1, Custom = 2 }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMax;
            public MinMaxCurve(float constant) { constantMax = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => ps.duration; set => ps.duration = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxCurve gravityModifier { get => ps.gravityModifier; set => ps.gravityModifier = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get => ps.emitterVelocityMode; set => ps.emitterVelocityMode = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public float radius { get => ps.shapeRadius; set => ps.shapeRadius = value; }
        }
        // The modules the stand-in only switches on and off.
        public struct ToggleModule
        {
            readonly ParticleSystem ps; readonly string key;
            internal ToggleModule(ParticleSystem ps, string key) { this.ps = ps; this.key = key; }
            public bool enabled { get => ps.toggles.Contains(key); set { ps.toggles.Remove(key); if (value) ps.toggles.Add(key); } }
        }

        [SerializeField] internal float duration = 5f, shapeRadius = 1f, simulationSpeed = 1f;
        [SerializeField] internal bool loop = true, playOnAwake = true;
        [SerializeField] internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f, rateOverTime = 10f;
        [SerializeField] internal int maxParticles = 1000;
        [SerializeField] internal ParticleSystemSimulationSpace simulationSpace;
        [SerializeField] internal ParticleSystemEmitterVelocityMode emitterVelocityMode = ParticleSystemEmitterVelocityMode.Rigidbody;
        [SerializeField] internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        [SerializeField] internal List<string> toggles = new List<string>();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ToggleModule velocityOverLifetime => new ToggleModule(this, "velocityOverLifetime");
        public ToggleModule forceOverLifetime => new ToggleModule(this, "forceOverLifetime");
        public ToggleModule limitVelocityOverLifetime => new ToggleModule(this, "limitVelocityOverLifetime");
        public ToggleModule lifetimeByEmitterSpeed => new ToggleModule(this, "lifetimeByEmitterSpeed");

        [NonSerialized] bool playing, emitting;
        [NonSerialized] float elapsed, emitDebt;
        [NonSerialized] readonly List<double> deaths = new List<double>();
        // Stand-in-only: how many times Play started it.
        [NonSerialized] public int playCount;

        public bool isPlaying => playing;
        public int particleCount => deaths.Count;

        IEnumerable<ParticleSystem> Tree(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem p in Tree(withChildren))
                if (!p.emitting) { p.playing = p.emitting = true; p.elapsed = 0f; p.emitDebt = 0f; p.playCount++; }
        }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem p in Tree(withChildren))
            {
                p.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.deaths.Clear();
                p.playing = p.deaths.Count > 0; // stays playing until its last particle dies
            }
        }
        public void Emit(int count)
        {
            for (int i = 0; i < count && deaths.Count < maxParticles; i++) deaths.Add(Time.timeAsDouble + startLifetime.constantMax);
        }

        internal void Advance(float dt)
        {
            deaths.RemoveAll(d => d <= Time.timeAsDouble);
            if (emitting) Simulate(dt);
            if (!emitting && deaths.Count == 0) playing = false;
        }
        void Simulate(float dt)
        {
            elapsed += dt * simulationSpeed;
            emitDebt += rateOverTime.constantMax * dt * simulationSpeed;
            int n = (int)emitDebt;
            emitDebt -= n;
            Emit(n);
            if (!loop && elapsed >= duration) emitting = false;
        }
        internal override void OnEngineEnable() { if (playOnAwake) Play(false); }
        internal override void OnEngineDisable() => Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
    }
}
