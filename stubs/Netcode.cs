// Stand-in for Unity's Netcode for GameObjects (Unity.Netcode) and its Unity Transport
// (Unity.Netcode.Transports.UTP). It is NOT the real library: one process, no transport, no
// messages. [Rpc] is inert, so an RPC method simply runs where it is called. Only the members the
// scripts and the host use are here, written from those callers.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>Where an RPC would be sent. Recorded only; RPCs run locally.</summary>
    public enum SendTo { Server, NotServer, ClientsAndHost, Everyone }

    /// <summary>Marks an RPC method. Inert: the method runs where it is called.</summary>
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public class RpcAttribute : System.Attribute
    {
        public RpcAttribute(SendTo target) { Target = target; }
        public SendTo Target { get; }
        public bool RequireOwnership { get; set; }
    }

    /// <summary>The objects that are spawned, by NetworkObjectId.</summary>
    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
        internal ulong nextObjectId = 1;
    }

    /// <summary>
    /// StartHost: server, client and host, id 0, clients [0]. StartClient: client, id 1, connected
    /// on the next frame. Shutdown: back to nothing, without OnClientStopped. ConnectClient(id) is
    /// this stand-in's own member: a remote client connecting, as the server sees it.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        // StartClient may come from a socket thread (Test1): every state change holds this lock.
        readonly object gate = new object();
        bool connectPending;
        List<ulong> connectedClientsIds = new List<ulong>();

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds { get { lock (gate) return connectedClientsIds; } }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        public event System.Action<ulong> OnClientConnectedCallback;
#pragma warning disable CS0067 // never raised by the stand-in (see Shutdown)
        public event System.Action<bool> OnClientStopped;
#pragma warning restore CS0067

        void Awake()
        {
            Singleton = this;
        }

        void OnDestroy()
        {
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        public bool StartHost()
        {
            lock (gate)
            {
                if (IsListening)
                {
                    Debug.LogWarning("[Netcode] Cannot start Host while an instance is already running");
                    return false;
                }
                IsServer = IsClient = IsHost = IsListening = true;
                LocalClientId = 0;
                connectedClientsIds = new List<ulong> { 0 };
                return true;
            }
        }

        /// <summary>The connection completes later: OnClientConnectedCallback is raised on the next frame.</summary>
        public bool StartClient()
        {
            lock (gate)
            {
                if (IsListening)
                {
                    Debug.LogWarning("[Netcode] Cannot start Client while an instance is already running");
                    return false;
                }
                IsClient = IsListening = true;
                IsServer = IsHost = false;
                LocalClientId = 1;
                connectedClientsIds = new List<ulong>();
                connectPending = true;
                return true;
            }
        }

        /// <summary>
        /// Clears the state and empties SpawnedObjects (the objects stay). It does not raise
        /// OnClientStopped: its handlers' RPCs would run here, while the real library drops RPCs
        /// once it stops listening.
        /// </summary>
        public void Shutdown(bool discard = false)
        {
            lock (gate)
            {
                IsServer = IsClient = IsHost = IsListening = false;
                LocalClientId = 0;
                connectedClientsIds = new List<ulong>();
                connectPending = false;
            }
            foreach (NetworkObject obj in SpawnManager.SpawnedObjects.Values) obj.spawned = false;
            SpawnManager.SpawnedObjects.Clear();
        }

        /// <summary>The stand-in's own: a remote client with this id connects to this server.</summary>
        public void ConnectClient(ulong id)
        {
            lock (gate)
            {
                var ids = new List<ulong>(connectedClientsIds);
                if (!ids.Contains(id)) ids.Add(id);
                connectedClientsIds = ids;
            }
            OnClientConnectedCallback?.Invoke(id);
        }

        void Update()
        {
            bool connect;
            ulong id;
            lock (gate)
            {
                connect = connectPending;
                connectPending = false;
                id = LocalClientId;
            }
            if (connect) OnClientConnectedCallback?.Invoke(id);
        }
    }

    /// <summary>A networked object: spawned with an owner, listed in SpawnManager.SpawnedObjects.</summary>
    public class NetworkObject : MonoBehaviour
    {
        internal bool spawned;
        NetworkManager spawnedBy;

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsOwner
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && OwnerClientId == nm.LocalClientId;
            }
        }

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer)
                throw new System.InvalidOperationException("[Netcode] Only the server can spawn NetworkObjects");
            OwnerClientId = clientId;
            NetworkObjectId = nm.SpawnManager.nextObjectId++;
            nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            spawned = true;
            spawnedBy = nm;
            foreach (NetworkBehaviour behaviour in GetComponents<NetworkBehaviour>())
                behaviour.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (spawned && spawnedBy != null) spawnedBy.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            spawned = false;
            if (destroy) Destroy(gameObject);
        }

        // A spawned object that is destroyed (e.g. with its scene) leaves SpawnedObjects.
        void OnDestroy()
        {
            if (spawned && !ReferenceEquals(spawnedBy, null)
                && spawnedBy.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject listed)
                && ReferenceEquals(listed, this))
                spawnedBy.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            spawned = false;
        }
    }

    /// <summary>A script of a networked object; its state is read live from NetworkManager.Singleton.</summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsOwner
        {
            get
            {
                NetworkObject obj = NetworkObject;
                return obj != null && obj.IsOwner;
            }
        }
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnDestroy() { }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>Holds the address and port; nothing is sent.</summary>
    public class UnityTransport : MonoBehaviour
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        public void SetConnectionData(string address, ushort port)
        {
            ConnectionData.Address = address;
            ConnectionData.Port = port;
        }
    }
}
