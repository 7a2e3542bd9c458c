// Stand-in for Unity Netcode and the runtime RPC validator. The network is loopback: this process
// is the server and every client, so an RPC method runs where it is called.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
    }

    /// <summary>
    /// Whether this process hosts the game, and which client it is.
    /// </summary>
    public class NetworkManager
    {
        public static NetworkManager Singleton { get; set; }
        public bool IsServer;
        public ulong LocalClientId;
    }

    /// <summary>
    /// The network state of one object: its owner and whether it has spawned.
    /// </summary>
    public class NetworkObject : MonoBehaviour
    {
        internal static event Action<NetworkObject> Spawned;

        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }

        public void SpawnWithOwnership(ulong clientId)
        {
            OwnerClientId = clientId;
            IsSpawned = true;
            Spawned?.Invoke(this);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsSpawned => NetworkObject && NetworkObject.IsSpawned;
        public bool IsServer => NetworkManager.Singleton is not null && NetworkManager.Singleton.IsServer;
        public bool IsOwner => IsSpawned && NetworkManager.Singleton is not null && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;
    }
}

namespace RuntimeNetcodeRPCValidator
{
    using Unity.Netcode;

    public class NetcodeValidator
    {
        private static readonly List<Action<GameObject>> Bindings = new();

        static NetcodeValidator()
        {
            NetworkObject.Spawned += spawned => Bindings.ForEach(bind => bind(spawned.gameObject));
        }

        public NetcodeValidator(string pluginGuid)
        {
        }

        /// <summary>
        /// On loopback every RPC already runs where it is called, so there is nothing to reroute.
        /// </summary>
        public void PatchAll()
        {
        }

        /// <summary>
        /// Gives every object that has a TObject a TBehaviour: those in the scene now, and those
        /// that spawn later.
        /// </summary>
        public void BindToPreExistingObjectByBehaviour<TBehaviour, TObject>() where TBehaviour : NetworkBehaviour where TObject : Component
        {
            void Bind(GameObject gameObject)
            {
                if (gameObject.GetComponent<TObject>() && !gameObject.GetComponent<TBehaviour>())
                {
                    gameObject.AddComponent<TBehaviour>();
                }
            }
            foreach (var existing in UnityEngine.Object.FindObjectsOfType<TObject>())
            {
                Bind(existing.gameObject);
            }
            Bindings.Add(Bind);
        }
    }
}
