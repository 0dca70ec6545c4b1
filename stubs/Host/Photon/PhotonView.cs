// Stand-in for Photon PUN's PhotonView, RPCs and PhotonMessageInfo: each live view gets a unique
// ViewID; RPC runs the [PunRPC] methods on the view's object for targets that include this machine
// (nothing runs for Others).
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>
    /// Runs RPCs on this machine by reflection. Every target except Others and OthersBuffered calls
    /// each matching [PunRPC] method on the object's scripts and their base classes. A
    /// PhotonMessageInfo is appended when the method takes one as its extra last parameter. A view
    /// registers under an ID handed out the first time that ID is read.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public struct PhotonMessageInfo
    {
        /// <summary>
        /// The timestamp argument is ignored in this stub, while PUN's PhotonMessageInfo keeps it
        /// as the message's sent time.
        /// </summary>
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            photonView = view;
        }

        public readonly Player Sender;
        public readonly PhotonView photonView;
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private static int _lastViewId;
        private int _viewId;

        // Assigned when the view becomes live (Awake), or at the first read before that.
        public int ViewID
        {
            get
            {
                if (_viewId == 0)
                {
                    _viewId = ++_lastViewId;
                    Views[_viewId] = this;
                }
                return _viewId;
            }
        }

        // Stand-in: settable, so a test can make a view another machine's.
        public bool IsMine { get; set; } = true;

        public static PhotonView Find(int viewID)
        {
            if (!Views.TryGetValue(viewID, out PhotonView view)) return null;
            if (view != null) return view;
            Views.Remove(viewID);
            return null;
        }

        private void Awake() => _ = ViewID;

        private void OnDestroy()
        {
            if (_viewId != 0 && Views.TryGetValue(_viewId, out PhotonView view) && ReferenceEquals(view, this)) Views.Remove(_viewId);
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters ??= new object[0];
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered) return;
            // All*, and MasterClient: this machine is always the master.
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, 0, this);
            int called = 0;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                for (Type t = behaviour.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != methodName || m.GetCustomAttribute<PunRPC>() == null) continue;
                        ParameterInfo[] ps = m.GetParameters();
                        object[] args = parameters;
                        if (ps.Length == parameters.Length + 1 && ps[^1].ParameterType == typeof(PhotonMessageInfo))
                        {
                            args = new object[ps.Length];
                            parameters.CopyTo(args, 0);
                            args[^1] = info;
                        }
                        else if (ps.Length != parameters.Length) continue;
                        m.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, args, null);
                        called++;
                    }
                }
            }
            if (called == 0)
                Debug.LogError($"PhotonView with ID {ViewID} has no (compatible) method \"{methodName}\" marked with the [PunRPC](C#) or @PunRPC(JS) property!");
        }
    }
}
