// Stand-in for the game's PhysGrabHinge: the hinge of a door. Breaking it removes the joint and
// records the break; the door is then a loose body that can be pushed.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PhysGrabHinge : MonoBehaviour
{
    public HingeJoint joint;
    public bool broken; // stand-in only

    private void Awake()
    {
        if (joint == null) joint = GetComponent<HingeJoint>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HingeBreakImpulse()
    {
        DestroyHinge();
    }

    public void DestroyHinge()
    {
        if (broken) return;
        broken = true;
        if (joint != null) Destroy(joint);
        joint = null;
        var body = GetComponent<Rigidbody>();
        if (body != null) body.isKinematic = false;
    }
}
