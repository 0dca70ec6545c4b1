// Stand-in for the game's PlayerDeathHead: the head a dead player leaves where the body fell (PlayerAvatar.Die makes it).
using UnityEngine;

public class PlayerDeathHead : MonoBehaviour
{
}
