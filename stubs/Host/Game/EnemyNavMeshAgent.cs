// Stand-in for the game's EnemyNavMeshAgent: the enemy's wrapper around Unity's NavMeshAgent (which
// moves straight toward its destination at its speed). It adds timed stops and timed speed overrides;
// the enemy's own brain turns it (the agent does not rotate it).
using UnityEngine;
using UnityEngine.AI;

public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public float DefaultSpeed = 2f;

    private float defaultAcceleration;
    private float stopTimer;
    private float overrideTimer;

    public Vector3 AgentVelocity => Agent != null ? Agent.velocity : Vector3.zero;

    private void Awake()
    {
        if (Agent == null) Agent = GetComponent<NavMeshAgent>();
        if (Agent == null) Agent = gameObject.AddComponent<NavMeshAgent>();
        Agent.speed = DefaultSpeed;
        defaultAcceleration = Agent.acceleration;
    }

    private void Update()
    {
        stopTimer -= Time.deltaTime;
        overrideTimer -= Time.deltaTime;
        Agent.isStopped = stopTimer > 0f;
        if (overrideTimer <= 0f)
        {
            Agent.speed = DefaultSpeed;
            Agent.acceleration = defaultAcceleration;
        }
    }

    // Stands still for `time` seconds (the path is kept).
    public void Stop(float time)
    {
        stopTimer = time;
        Agent.isStopped = true;
        Agent.velocity = Vector3.zero;
    }

    // Moves at `speed` (with `acceleration`) for `time` seconds, then at DefaultSpeed again.
    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideTimer = time;
        Agent.speed = speed;
        Agent.acceleration = acceleration;
    }

    public void SetDestination(Vector3 position)
    {
        if (Agent.enabled) Agent.SetDestination(position);
    }

    public void ResetPath()
    {
        if (Agent.enabled) Agent.ResetPath();
    }
}
