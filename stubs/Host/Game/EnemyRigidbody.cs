// Stand-in for the game's EnemyRigidbody: the enemy's physical body (its Rigidbody), a child of the
// Controller that moves and turns with it.
using UnityEngine;

public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;

    private void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
    }
}
