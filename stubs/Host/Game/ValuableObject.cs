// Stand-in for the game's ValuableObject: a grab object worth money; breaks lower its current value.
using UnityEngine;

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal = 1000f;
    public float dollarValueCurrent;

    private void Awake()
    {
        if (dollarValueCurrent <= 0f) dollarValueCurrent = dollarValueOriginal;
        var grab = GetComponent<PhysGrabObject>();
        if (grab != null) grab.isValuable = true;
    }
}
