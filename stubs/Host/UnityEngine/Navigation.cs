// Stand-in for Unity's NavMeshAgent (UnityEngine.AI): no navmesh; it moves straight toward its destination at its speed and reports its velocity.
using System;

namespace UnityEngine.AI
{
    /// <summary>
    /// Each Advance moves the transform straight toward the destination across the horizontal
    /// plane, stopping at stoppingDistance; unlike Unity, SetDestination always returns true and
    /// acceleration is never used.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f, acceleration = 8f, stoppingDistance;
        [NonSerialized] public bool isStopped;
        [NonSerialized] Vector3 target;
        [NonSerialized] bool hasTarget;
        [NonSerialized] Vector3 v;

        public Vector3 velocity { get => v; set => v = value; }
        static Vector3 Flat(Vector3 d) => new Vector3(d.x, 0f, d.z);

        public bool SetDestination(Vector3 target) { this.target = target; hasTarget = true; return true; }
        public void ResetPath() { hasTarget = false; v = Vector3.zero; }

        internal void Advance(float dt)
        {
            Vector3 d = hasTarget ? Flat(target - transform.position) : Vector3.zero;
            float dist = d.magnitude;
            if (isStopped || !hasTarget || dist <= Math.Max(stoppingDistance, 1e-3f) || dt <= 0f) { v = Vector3.zero; return; }
            float step = Math.Min(speed * dt, dist - stoppingDistance);
            v = d / dist * (step / dt);
            transform.position += d / dist * step;
        }
        internal override void OnEngineDisable() => v = Vector3.zero;
    }
}
