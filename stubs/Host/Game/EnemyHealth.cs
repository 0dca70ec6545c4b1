// Stand-in for the game's EnemyHealth: an enemy's health. Hurt lowers it and fires onHurt; at 0 the
// enemy dies: onDeathStart, a valuable where it fell (spawnValuable), then onDeath (where the species'
// death handlers listen and take the enemy out).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public bool dead;
    public bool spawnValuable = true;
    public List<MeshRenderer> renderers = new List<MeshRenderer>(); // flashed by the game on hurt
    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onDeathStart = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();
    public UnityEvent onObjectHurt = new UnityEvent();

    private float resistance;
    private float resistanceTimer;

    private void Awake()
    {
        if (healthCurrent <= 0) healthCurrent = health;
    }

    private void Update()
    {
        if (resistanceTimer > 0f) resistanceTimer -= Time.deltaTime;
    }

    // Full health again, alive.
    public void OnSpawn()
    {
        healthCurrent = health;
        dead = false;
    }

    // For `time` seconds damage is cut by `resistance` (0..1).
    public void OverrideDamageResistance(float resistance, float time)
    {
        this.resistance = Mathf.Clamp01(resistance);
        resistanceTimer = time;
    }

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead || damage <= 0) return;
        if (resistanceTimer > 0f) damage = Mathf.RoundToInt(damage * (1f - resistance));
        healthCurrent = Mathf.Max(0, healthCurrent - damage);
        onHurt.Invoke();
        if (healthCurrent > 0) return;
        dead = true;
        onDeathStart.Invoke();
        if (spawnValuable && SemiFunc.IsMasterClientOrSingleplayer())
        {
            var orb = new GameObject("Enemy Valuable");
            orb.transform.position = transform.position + Vector3.up * 0.5f;
            orb.AddComponent<ValuableObject>();
        }
        onDeath.Invoke();
    }
}
