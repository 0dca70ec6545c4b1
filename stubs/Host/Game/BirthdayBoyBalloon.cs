// Stand-in for the game's BirthdayBoyBalloon: a balloon; once `popped` is set it bursts (is destroyed) on its next Update.
using UnityEngine;

public class BirthdayBoyBalloon : MonoBehaviour
{
    public bool popped;

    private void Update()
    {
        if (popped) Destroy(gameObject);
    }
}
