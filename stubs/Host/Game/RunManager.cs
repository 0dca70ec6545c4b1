// Stand-in for the game's RunManager: the run's progress. The moon level is a plain rule: one
// level per 5 completed levels, 0 (no moon) to 4.
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;

    private void Awake() => instance = this;

    public int CalculateMoonLevel(int levelsCompleted) => Mathf.Clamp(levelsCompleted / 5, 0, 4);
}
