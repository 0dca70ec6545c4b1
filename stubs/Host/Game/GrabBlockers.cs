// Stand-in for the game's PhysGrabCart, ItemVehicle, ItemDuckBucket, ItemLadder, ShopKeycardDoor and
// ModuleBlockObject: only their presence on a grab object is read (what stops an arrow, which door stays on).
using UnityEngine;

public class PhysGrabCart : MonoBehaviour { }

public class ItemVehicle : MonoBehaviour { }

public class ItemDuckBucket : MonoBehaviour { }

public class ItemLadder : MonoBehaviour { }

public class ShopKeycardDoor : MonoBehaviour { }

public class ModuleBlockObject : MonoBehaviour { }
