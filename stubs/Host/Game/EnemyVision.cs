// Stand-in for the game's EnemyVision: an enemy's sight cones as dot-product thresholds (the prefab sets
// them; below 0 the enemy sees all round, as the mod notes of the base bomb thrower). Nothing here
// detects players: the host sets each enemy's target.
using UnityEngine;

public class EnemyVision : MonoBehaviour
{
    public float VisionDotStanding = -1f;
    public float VisionDotCrouch = -1f;
    public float VisionDotCrawl = -1f;
    public float PhysObjectVisionDot = -1f;
}
