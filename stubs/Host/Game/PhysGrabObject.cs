// Stand-in for the game's PhysGrabObject (a physics object players can grab) and PhysGrabber (a
// player's grab, here a plain component that holds one object).
using System.Collections.Generic;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public bool isEnemy;
    public bool isPlayer;
    public bool isValuable;
    public Rigidbody rb;
    public PhysGrabObjectImpactDetector impactDetector;
    public bool heavyBreakImpulse; // set: the next FixedUpdate breaks the object heavily
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    private float grabDisabledUntil;

    public Vector3 centerPoint => transform.position;
    public bool grabDisabled => Time.time < grabDisabledUntil; // stand-in only

    private void Awake() => Link();

    private void Start() => Link();

    // Finds the parts on this object (parts added after Awake are found at Start).
    private void Link()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (impactDetector == null) impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        isValuable |= GetComponent<ValuableObject>() != null;
        isEnemy |= GetComponentInParent<EnemyParent>() != null;
        isPlayer |= GetComponentInParent<PlayerAvatar>() != null;
    }

    private void FixedUpdate()
    {
        if (!heavyBreakImpulse) return;
        heavyBreakImpulse = false;
        if (impactDetector != null) impactDetector.BreakHeavy(centerPoint, false, 0f);
    }

    // Nobody may grab the object for `time` seconds.
    public void OverrideGrabDisable(float time)
    {
        grabDisabledUntil = Time.time + time;
    }
}

public class PhysGrabber : MonoBehaviour
{
    public bool isLocal = true;
    public PhysGrabObject grabbedPhysGrabObject; // stand-in only: what this grabber holds

    // Lets go of the held object.
    public void OverrideGrabRelease(int photonViewId, float time)
    {
        if (grabbedPhysGrabObject != null) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbedPhysGrabObject = null;
    }
}
