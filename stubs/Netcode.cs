// Stand-in for Unity Netcode for GameObjects, the game's networking layer: which machine is the
// host, the network base class and the RPC attribute; only the members EvilTim, its example and its
// tests call. Nothing goes over a network: there is one machine, the host once it has started
// hosting.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Says whether this machine is the host; scripts ask the one in the scene through Singleton.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public bool IsHost { get; private set; }

        /// <summary>
        /// The host is also the server; there are no dedicated servers here.
        /// </summary>
        public bool IsServer => IsHost;

        public bool StartHost()
        {
            IsHost = true;
            return true;
        }

        private void Awake()
        {
            Singleton = this;
        }
    }

    /// <summary>
    /// The host owns every networked object, so server and owner checks both come down to
    /// whether this machine is the host.
    /// </summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => IsHostMachine;
        public bool IsOwner => IsHostMachine;

        private static bool IsHostMachine => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;

        public virtual void OnDestroy()
        {
        }
    }

    /// <summary>
    /// Marks an object as networked; nothing is sent anywhere, so it holds nothing.
    /// </summary>
    public class NetworkObject : MonoBehaviour
    {
    }

    /// <summary>
    /// Marks a method the server calls on every client. With one machine the call simply runs
    /// where it is made, as it does on the host.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
    }
}
