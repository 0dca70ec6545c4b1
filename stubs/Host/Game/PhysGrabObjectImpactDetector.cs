// Stand-in for the game's PhysGrabObjectImpactDetector: breaks (a valuable loses 10 % of its
// original value per heavy break, a plain rule) and destroys the grab object it sits on.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public int heavyBreaks; // stand-in only: how often BreakHeavy ran

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject(bool effects = true, bool silent = false)
    {
        Destroy(gameObject);
    }

    public void BreakHeavy(Vector3 contactPoint, bool forceBreak = false, float minimumValue = 0f)
    {
        heavyBreaks++;
        var valuable = GetComponent<ValuableObject>();
        if (valuable != null)
            valuable.dollarValueCurrent = Mathf.Max(0f, valuable.dollarValueCurrent - valuable.dollarValueOriginal * 0.1f);
    }
}
