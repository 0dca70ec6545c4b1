// Stand-in for the game's PlayerVisionTarget: the point of a player that enemies look and aim at.
using UnityEngine;

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;

    private void Awake()
    {
        if (VisionTransform == null) VisionTransform = transform;
    }
}
