// Stand-in for REPOLib's networked events and network prefabs. One machine: an event raised to All
// (or to the master, which this machine is) reaches this machine's handler at once, sent by the
// local actor; NetworkedEvent.Deliver lets a test deliver one from another actor.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseAll = new RaiseEventOptions { Receivers = ReceiverGroup.All };
    }

    public class NetworkedEvent
    {
        private static byte _lastCode;
        private readonly Action<EventData> _eventAction;

        // Stand-in only: every event raised through any NetworkedEvent, with its code, data and local sender.
        public static readonly List<EventData> StandInRaised = new List<EventData>();

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            Name = name;
            _eventAction = eventAction;
            EventCode = ++_lastCode;
        }

        public string Name { get; }
        public byte EventCode { get; }

        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            var data = new EventData { Code = EventCode, CustomData = eventContent, Sender = PhotonNetwork.LocalPlayer.ActorNumber };
            StandInRaised.Add(data);
            if (raiseEventOptions == null || raiseEventOptions.Receivers != ReceiverGroup.Others) _eventAction?.Invoke(data);
        }

        // Stand-in only: delivers an event to this machine's handler as if sent by that actor.
        public void Deliver(object data, int senderActor)
        {
            _eventAction?.Invoke(new EventData { Code = EventCode, CustomData = data, Sender = senderActor });
        }
    }

    public static class NetworkPrefabs
    {
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static void RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (prefab != null) Prefabs.TryAdd(prefabId, prefab);
        }

        public static GameObject SpawnNetworkPrefab(string prefabId, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!Prefabs.TryGetValue(prefabId, out GameObject prefab) || prefab == null)
            {
                Debug.LogError($"Failed to spawn network prefab \"{prefabId}\": it is not registered.");
                return null;
            }
            return UnityEngine.Object.Instantiate(prefab, position, rotation);
        }
    }
}
