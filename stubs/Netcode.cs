// Stand-in for Unity's Netcode for GameObjects (Unity.Netcode, Unity.Netcode.Components) and its Unity
// Transport (Unity.Netcode.Transports.UTP). It is NOT the real library: programs talk over plain TCP,
// one JSON message at a time. The [Rpc] methods are intercepted with Lib.Harmony, as Unity's code weaver
// does, and run where SendTo says; spawns, despawns and NetworkTransform follow the server and the owner.
// Only the members the scripts and the host call, written from those callers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Unity.Netcode.Components;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>Where an RPC runs.</summary>
    public enum SendTo { Server, NotServer, ClientsAndHost, Everyone }

    /// <summary>Marks an RPC method: calling it runs it where Target says.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target) { Target = target; }
        public SendTo Target { get; }
        /// <summary>
        /// This flag is never read. Prefix sends the call whoever owns the object, whereas Netcode
        /// with RequireOwnership set refuses a call from a non-owner.
        /// </summary>
        public bool RequireOwnership { get; set; }
    }

    /// <summary>The objects that are spawned, by NetworkObjectId.</summary>
    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
        internal ulong nextObjectId = 1;
    }

    /// <summary>
    /// StartHost listens on all addresses at the transport's Port (client id 0); StartClient connects to
    /// its Address and Port and gets the next id from the server. What arrives on the socket threads is
    /// handled in Update, on the frame loop.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        // StartClient may come from a socket thread (Test1): starting and stopping hold this lock.
        readonly object gate = new object();
        readonly ConcurrentQueue<(int session, Action action)> inbox = new ConcurrentQueue<(int, Action)>();
        readonly Dictionary<ulong, Link> links = new Dictionary<ulong, Link>(); // the server's clients; a client's server at 0
        int session;
        TcpListener listener;
        ulong nextClientId;
        List<ulong> connectedClientsIds = new List<ulong>();

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds { get { lock (gate) return connectedClientsIds; } }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        public event Action<ulong> OnClientConnectedCallback;
        /// <summary>Raised on the server when a client's connection ends.</summary>
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action<bool> OnClientStopped;

        void Awake()
        {
            Singleton = this;
            Rpcs.Patch();
        }

        void OnDestroy()
        {
            Close();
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
                var server = new TcpListener(IPAddress.Any, GetComponent<UnityTransport>().ConnectionData.Port);
                try { server.Start(); }
                catch (SocketException e)
                {
                    Debug.LogError("[Netcode] Cannot listen: " + e.Message);
                    return false;
                }
                listener = server;
                int current = ++session;
                IsServer = IsClient = IsHost = IsListening = true;
                LocalClientId = 0;
                nextClientId = 1;
                connectedClientsIds = new List<ulong> { 0 };
                Background(() =>
                {
                    try
                    {
                        while (true)
                        {
                            TcpClient client = server.AcceptTcpClient();
                            Post(current, () => Accepted(client, current));
                        }
                    }
                    catch (Exception) { } // the listener was stopped
                });
                return true;
            }
        }

        /// <summary>The connection completes later: OnClientConnectedCallback, or OnClientStopped when it fails.</summary>
        public bool StartClient()
        {
            lock (gate)
            {
                if (IsListening)
                {
                    Debug.LogWarning("[Netcode] Cannot start Client while an instance is already running");
                    return false;
                }
                UnityTransport.ConnectionAddressData to = GetComponent<UnityTransport>().ConnectionData;
                int current = ++session;
                IsClient = IsListening = true;
                IsServer = IsHost = false;
                LocalClientId = 0;
                connectedClientsIds = new List<ulong>();
                Background(() =>
                {
                    var client = new TcpClient();
                    try { client.Connect(to.Address, to.Port); }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"[Netcode] Cannot connect to {to.Address}:{to.Port}: {e.Message}");
                        Post(current, () => Lost(0));
                        return;
                    }
                    var link = new Link(client);
                    lock (gate)
                    {
                        if (current != session) { link.Close(); return; }
                        links[0] = link;
                    }
                    link.Read(text => Post(current, () => Receive(0, text)), () => Post(current, () => Lost(0)));
                });
                return true;
            }
        }

        /// <summary>Closes the sockets and raises OnClientStopped(wasHost); the spawned objects stay, unlisted.</summary>
        public void Shutdown(bool discard = false)
        {
            // The discard argument is ignored. Sockets close and OnClientStopped is raised within
            // this call, whereas Netcode finishes shutting down in a later update.
            if (!IsListening) return;
            bool wasHost = IsHost;
            Close();
            OnClientStopped?.Invoke(wasHost);
        }

        void Close()
        {
            lock (gate)
            {
                session++;
                listener?.Stop();
                listener = null;
                foreach (Link link in links.Values) link.Close();
                links.Clear();
                IsServer = IsClient = IsHost = IsListening = false;
                LocalClientId = 0;
                connectedClientsIds = new List<ulong>();
            }
            // Spawned objects stay in the scene here; Netcode despawns and destroys them on
            // shutdown.
            foreach (NetworkObject obj in SpawnManager.SpawnedObjects.Values) obj.spawned = false;
            SpawnManager.SpawnedObjects.Clear();
        }

        void Update()
        {
            while (inbox.TryDequeue(out var item))
                if (item.session == session) Engine.Safely(item.action);
        }

        static void Background(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

        void Post(int from, Action action) => inbox.Enqueue((from, action));

        void Accepted(TcpClient client, int current)
        {
            ulong id = nextClientId++;
            var link = new Link(client);
            lock (gate)
            {
                links[id] = link;
                connectedClientsIds = new List<ulong>(connectedClientsIds) { id };
            }
            link.Send(new JObject { ["welcome"] = id }.ToString(Newtonsoft.Json.Formatting.None));
            link.Read(text => Post(current, () => Receive(id, text)), () => Post(current, () => Lost(id)));
            Debug.Log("[Netcode] Client " + id + " connected");
            OnClientConnectedCallback?.Invoke(id);
        }

        /// <summary>The server forgets a client; a client whose server is gone (or never answered) stops.</summary>
        void Lost(ulong id)
        {
            if (IsServer)
            {
                lock (gate)
                {
                    if (links.Remove(id, out Link link)) link.Close();
                    connectedClientsIds = connectedClientsIds.Where(c => c != id).ToList();
                }
                Debug.Log("[Netcode] Client " + id + " disconnected");
                OnClientDisconnectCallback?.Invoke(id);
                return;
            }
            Debug.LogWarning("[Netcode] Disconnected from the server");
            Close();
            OnClientStopped?.Invoke(false);
        }

        /// <summary>To the server from a client; to every client (but one) from the server.</summary>
        internal void Send(JObject message, ulong except = ulong.MaxValue)
        {
            string text = message.ToString(Newtonsoft.Json.Formatting.None);
            Link[] to;
            lock (gate) to = links.Where(l => l.Key != except).Select(l => l.Value).ToArray();
            foreach (Link link in to) link.Send(text);
        }

        internal static JArray Json(Vector3 v) => new JArray(v.x, v.y, v.z);
        internal static JArray Json(Quaternion q) => new JArray(q.x, q.y, q.z, q.w);
        static Vector3 Position(JObject m) => new Vector3((float)m["position"][0], (float)m["position"][1], (float)m["position"][2]);
        static Quaternion Rotation(JObject m) => new Quaternion((float)m["rotation"][0], (float)m["rotation"][1], (float)m["rotation"][2], (float)m["rotation"][3]);

        internal bool Runs(SendTo target) =>
            target == SendTo.Server ? IsServer : target == SendTo.NotServer ? !IsServer : target == SendTo.ClientsAndHost ? IsClient : true;

        void Receive(ulong from, string text)
        {
            JObject message = JObject.Parse(text);
            if (message["welcome"] != null)
            {
                LocalClientId = (ulong)message["welcome"];
                Debug.Log("[Netcode] Connected as client " + LocalClientId);
                OnClientConnectedCallback?.Invoke(LocalClientId);
                return;
            }
            // The server passes on what a client sends for the other clients.
            if (IsServer && (message["rpc"] == null || (SendTo)(int)message["target"] != SendTo.Server)) Send(message, from);
            if (message["rpc"] != null)
            {
                if (Runs((SendTo)(int)message["target"])) Rpcs.Deliver(this, message);
            }
            else if (message["spawn"] != null)
            {
                GameObject copy = Instantiate(Resources.Load<GameObject>((string)message["spawn"]));
                copy.transform.position = Position(message);
                copy.transform.rotation = Rotation(message);
                Spawned(copy.GetComponent<NetworkObject>(), (ulong)message["id"], (ulong)message["owner"]);
            }
            else if (SpawnManager.SpawnedObjects.TryGetValue((ulong)(message["despawn"] ?? message["transform"]), out NetworkObject obj))
            {
                if (message["despawn"] != null) obj.Despawn();
                else
                {
                    Transform moved = NetworkTransform.Of(obj)[(int)message["index"]].transform;
                    moved.position = Position(message);
                    moved.rotation = Rotation(message);
                }
            }
        }

        internal void Spawned(NetworkObject obj, ulong id, ulong owner)
        {
            obj.NetworkObjectId = id;
            obj.OwnerClientId = owner;
            obj.spawned = true;
            obj.spawnedBy = this;
            SpawnManager.SpawnedObjects[id] = obj;
            foreach (NetworkBehaviour behaviour in obj.GetComponents<NetworkBehaviour>())
                behaviour.OnNetworkSpawn();
        }

        /// <summary>One TCP connection: messages as length-prefixed strings.</summary>
        sealed class Link
        {
            readonly TcpClient client;
            readonly BinaryWriter writer;

            internal Link(TcpClient client)
            {
                this.client = client;
                client.NoDelay = true;
                writer = new BinaryWriter(client.GetStream());
            }

            internal void Send(string text)
            {
                lock (writer)
                    try { writer.Write(text); writer.Flush(); }
                    catch (Exception) { } // the connection is gone: its reader reports it
            }

            internal void Read(Action<string> received, Action lost) => Background(() =>
            {
                var reader = new BinaryReader(client.GetStream());
                try { while (true) received(reader.ReadString()); }
                catch (Exception) { lost(); }
            });

            internal void Close() => client.Close();
        }
    }

    /// <summary>
    /// Puts a prefix on every [Rpc] method of the NetworkBehaviours: the call is sent where its SendTo
    /// says and runs at once where the caller is a target. A call that arrives runs the real method.
    /// </summary>
    static class Rpcs
    {
        static bool patched;
        [ThreadStatic] static bool delivering;

        internal static void Patch()
        {
            if (patched) return;
            patched = true;
            var harmony = new Harmony("stand-in.netcode.rpc");
            var prefix = new HarmonyMethod(typeof(Rpcs).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic));
            string stubs = typeof(NetworkBehaviour).Assembly.GetName().Name;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetReferencedAssemblies().All(a => a.Name != stubs)) continue;
                // Every [Rpc] method is patched whatever its name, whereas Netcode rejects at
                // build time an [Rpc] method whose name does not end in "Rpc".
                foreach (Type type in assembly.GetTypes().Where(typeof(NetworkBehaviour).IsAssignableFrom))
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (method.IsDefined(typeof(RpcAttribute))) harmony.Patch(method, prefix);
            }
        }

        static bool Prefix(NetworkBehaviour __instance, MethodBase __originalMethod, object[] __args)
        {
            if (delivering)
            {
                delivering = false;
                return true;
            }
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening)
            {
                Debug.LogWarning("[Netcode] " + __originalMethod.Name + " dropped: not listening");
                return false;
            }
            SendTo target = __originalMethod.GetCustomAttribute<RpcAttribute>().Target;
            if (!(network.IsServer && target == SendTo.Server))
            {
                NetworkObject obj = __instance.NetworkObject;
                var message = new JObject
                {
                    ["rpc"] = __instance.GetType().FullName,
                    ["method"] = __originalMethod.Name,
                    ["target"] = (int)target,
                    ["args"] = JArray.FromObject(__args),
                };
                if (obj != null && obj.spawned) message["object"] = obj.NetworkObjectId;
                network.Send(message);
            }
            return network.Runs(target);
        }

        /// <summary>Runs an arrived call on this program's instance: the spawned object's, else the one in the scene.</summary>
        internal static void Deliver(NetworkManager network, JObject message)
        {
            string type = (string)message["rpc"];
            IEnumerable<NetworkBehaviour> candidates = message["object"] == null
                ? UnityEngine.Object.FindObjectsByType<NetworkBehaviour>(FindObjectsSortMode.None)
                : network.SpawnManager.SpawnedObjects.TryGetValue((ulong)message["object"], out NetworkObject obj)
                    ? obj.GetComponents<NetworkBehaviour>() : new NetworkBehaviour[0];
            NetworkBehaviour target = candidates.FirstOrDefault(b => b.GetType().FullName == type);
            if (target == null)
            {
                Debug.LogWarning("[Netcode] No " + type + " here for " + message["method"]);
                return;
            }
            MethodInfo method = target.GetType().GetMethod((string)message["method"], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            object[] args = method.GetParameters().Select((p, i) => message["args"][i].ToObject(p.ParameterType)).ToArray();
            delivering = true;
            try { method.Invoke(target, args); }
            finally { delivering = false; }
        }
    }

    /// <summary>A networked object: spawned by the server in every program, with an owner.</summary>
    public class NetworkObject : MonoBehaviour
    {
        internal bool spawned;
        internal NetworkManager spawnedBy;

        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsOwner
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && OwnerClientId == nm.LocalClientId;
            }
        }

        /// <summary>On the server: spawns this object in every program (the same prefab, place, id and owner).</summary>
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer)
                throw new InvalidOperationException("[Netcode] Only the server can spawn NetworkObjects");
            // The destroyWithScene argument is never read in this stub.
            ulong id = nm.SpawnManager.nextObjectId++;
            nm.Send(new JObject
            {
                ["spawn"] = gameObject.resourcePath,
                ["id"] = id,
                ["owner"] = clientId,
                ["position"] = NetworkManager.Json(transform.position),
                ["rotation"] = NetworkManager.Json(transform.rotation),
            });
            nm.Spawned(this, id, clientId);
        }

        /// <summary>The server's despawn removes the object in every program.</summary>
        public void Despawn(bool destroy = true)
        {
            // There is no server check here. On a client this removes the object locally and sends
            // nothing, whereas Netcode throws when a client calls Despawn.
            NetworkManager nm = spawnedBy;
            if (spawned && !ReferenceEquals(nm, null))
            {
                if (nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject listed) && ReferenceEquals(listed, this))
                    nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
                if (nm.IsServer) nm.Send(new JObject { ["despawn"] = NetworkObjectId });
            }
            spawned = false;
            if (destroy) Destroy(gameObject);
        }

        // A spawned object that is destroyed (e.g. with its scene) is despawned.
        void OnDestroy()
        {
            if (spawned) Despawn(false);
        }
    }

    /// <summary>A script of a networked object; its state is read live from NetworkManager.Singleton.</summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (t.GetComponent<NetworkObject>() is NetworkObject obj) return obj;
                return null;
            }
        }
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

namespace Unity.Netcode.Components
{
    /// <summary>Owner-authoritative: the owner's program sends position and rotation when they change.</summary>
    public class NetworkTransform : NetworkBehaviour
    {
        Vector3 sentPosition;
        Quaternion sentRotation;

        /// <summary>The NetworkTransforms of a networked object, in hierarchy order.</summary>
        internal static List<NetworkTransform> Of(NetworkObject obj) =>
            Engine.Subtree(obj.gameObject).SelectMany(g => g.GetComponents<NetworkTransform>()).ToList();

        /// <summary>
        /// The owner always has authority, and other programs jump straight to each received pose.
        /// Netcode's NetworkTransform defaults to server authority and interpolates.
        /// </summary>
        void Update()
        {
            NetworkObject obj = NetworkObject;
            NetworkManager nm = NetworkManager;
            if (obj == null || !obj.spawned || !obj.IsOwner || nm == null || !nm.IsListening) return;
            if (transform.position.Equals(sentPosition) && transform.rotation.Equals(sentRotation)) return;
            sentPosition = transform.position;
            sentRotation = transform.rotation;
            nm.Send(new JObject
            {
                ["transform"] = obj.NetworkObjectId,
                ["index"] = Of(obj).IndexOf(this),
                ["position"] = NetworkManager.Json(sentPosition),
                ["rotation"] = NetworkManager.Json(sentRotation),
            });
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>The address a client connects to and the port a host listens on.</summary>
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
