// Stand-in for Unity's Netcode for GameObjects: host, server and client roles, spawning, ownership, visibility,
// network variables and scene loading inside one process. RPC methods are plain methods: they run where they are
// called. Between processes only UnityTransport's connection requests, approvals and disconnects travel.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }

    public enum NetworkVariableWritePermission { Server, Owner }

    [Serializable]
    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        [SerializeField] T m_InternalValue;
        [SerializeField] NetworkVariableReadPermission readPermission;
        [SerializeField] NetworkVariableWritePermission writePermission;

        public OnValueChangedDelegate OnValueChanged;

        public NetworkVariable() { }

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            m_InternalValue = value;
            readPermission = readPerm;
            writePermission = writePerm;
        }

        /// <summary>
        /// Setting a different value calls OnValueChanged with the old and the new one.
        /// </summary>
        public T Value
        {
            get { return m_InternalValue; }
            // No read or write permission is checked and the value goes nowhere else, so any
            // caller may set it; Unity's Netcode rejects a write that the write permission forbids
            // and sends server writes to the clients.
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_InternalValue, value)) return;
                T previous = m_InternalValue;
                m_InternalValue = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsLocalPlayer => NetworkObject != null && NetworkObject.IsLocalPlayer;
        public bool IsOwnedByServer => NetworkObject.IsOwnedByServer;
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public ulong OwnerClientId => NetworkObject.OwnerClientId;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        static ulong nextId = 1;
        readonly HashSet<ulong> hiddenFrom = new HashSet<ulong>();

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool IsPlayerObject { get; private set; }
        public bool IsSceneObject { get; internal set; }
        public Func<ulong, bool> CheckObjectVisibility;

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
        public bool IsOwnedByServer => OwnerClientId == NetworkManager.ServerClientId;
        public bool IsLocalPlayer => IsPlayerObject && IsOwner;

        /// <summary>
        /// All three spawn methods ignore destroyWithScene, unlike Unity's Netcode, which uses it
        /// to decide whether the object is destroyed when its scene changes.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnInternal(NetworkManager.ServerClientId, false);
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId, false);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId, true);

        internal void SpawnInternal(ulong owner, bool player)
        {
            // Spawning is allowed on a client, and a second spawn is silently skipped; Unity's
            // Netcode throws in both cases.
            if (IsSpawned) return;
            NetworkObjectId = nextId++;
            OwnerClientId = owner;
            IsPlayerObject = player;
            IsSpawned = true;
            hiddenFrom.Clear();
            // Visibility is checked only for the clients connected at spawn time, so a client that
            // connects later always sees the object; Unity's Netcode also runs the check when a
            // client connects.
            foreach (ulong client in NetworkManager.ConnectedClientsIds)
            {
                if (CheckObjectVisibility != null && !CheckObjectVisibility(client)) hiddenFrom.Add(client);
            }
            NetworkManager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (NetworkBehaviour b in Behaviours()) PlayerLoop.Guard(b.OnNetworkSpawn);
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            NetworkManager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            foreach (NetworkBehaviour b in Behaviours()) PlayerLoop.Guard(b.OnNetworkDespawn);
            IsPlayerObject = false;
            if (destroy) Destroy(gameObject);
        }

        IEnumerable<NetworkBehaviour> Behaviours() =>
            transform.Hierarchy().SelectMany(g => g.components.OfType<NetworkBehaviour>()).Where(b => b.NetworkObject == this).ToList();

        public bool IsNetworkVisibleTo(ulong clientId) => IsSpawned && !hiddenFrom.Contains(clientId);
        /// <summary>
        /// Only records the client; Unity's Netcode requires the server, throws when asked to hide
        /// an object from the server itself, and despawns the object on that client.
        /// </summary>
        public void NetworkHide(ulong clientId) => hiddenFrom.Add(clientId);

        void OnDestroy()
        {
            if (IsSpawned && NetworkManager != null) NetworkManager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
        }
    }

    public class NetworkConfig
    {
        public bool ConnectionApproval;
        public byte[] ConnectionData = new byte[0];
        public GameObject PlayerPrefab;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();

        public NetworkObject GetPlayerNetworkObject(ulong clientId) =>
            SpawnedObjects.Values.FirstOrDefault(o => o != null && o.IsPlayerObject && o.OwnerClientId == clientId);

        public NetworkObject GetLocalPlayerObject() => GetPlayerNetworkObject(NetworkManager.Singleton.LocalClientId);
    }

    public enum SceneEventType { LoadComplete }

    public enum SceneEventProgressStatus { Started }

    public class SceneEvent
    {
        public SceneEventType SceneEventType;
        public string SceneName;
        public ulong ClientId;
    }

    public class NetworkSceneManager
    {
        public delegate void SceneEventDelegate(SceneEvent sceneEvent);

        public event SceneEventDelegate OnSceneEvent;

        /// <summary>
        /// Loads the scene at the end of the frame; the server then spawns the scene's network objects and the
        /// local client is told its load is complete.
        /// </summary>
        public SceneEventProgressStatus LoadScene(string sceneName, LoadSceneMode loadSceneMode)
        {
            SceneManager.LoadScene(sceneName, loadSceneMode);
            PlayerLoop.endOfFrame.Add(() => Loaded(sceneName));
            return SceneEventProgressStatus.Started;
        }

        internal void Loaded(string sceneName)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening) return;
            if (manager.IsServer) manager.SpawnSceneObjects();
            // Only the local client's LoadComplete is raised; in Unity's Netcode the server also
            // gets one for each client that finishes loading.
            OnSceneEvent?.Invoke(new SceneEvent { SceneEventType = SceneEventType.LoadComplete, SceneName = sceneName, ClientId = manager.LocalClientId });
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public delegate void ConnectionApprovedDelegate(bool createPlayerObject, uint? playerPrefabHash, bool approved, Vector3? position, Quaternion? rotation);

        public static NetworkManager Singleton { get; internal set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public NetworkSpawnManager SpawnManager { get; private set; } = new NetworkSpawnManager();
        public NetworkSceneManager SceneManager { get; private set; } = new NetworkSceneManager();

        public event Action<byte[], ulong, ConnectionApprovedDelegate> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        /// <summary>
        /// A client connected to a server of another process; a host is not one.
        /// </summary>
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>
        /// The reason the server gave when it dropped this client, null when it gave none.
        /// </summary>
        public string DisconnectReason { get; private set; }

        public readonly List<ulong> ConnectedClientsIds = new List<ulong>();
        ulong nextClientId = 1;

        UnityTransport Transport => GetComponent<UnityTransport>();

        void Awake()
        {
            Singleton = this;
            UnityEngine.SceneManagement.SceneManager.Keep = g =>
                g.GetComponent<NetworkObject>() is NetworkObject o && o.IsSpawned && !o.IsSceneObject;
        }

        void Update() => Transport?.Poll();

        public bool StartHost()
        {
            if (!StartServer()) return false;
            IsClient = true;
            LocalClientId = ServerClientId;
            Approve(ServerClientId, NetworkConfig.ConnectionData);
            return true;
        }

        public bool StartServer()
        {
            if (IsListening) return false;
            IsServer = true;
            IsListening = true;
            LocalClientId = ServerClientId;
            Transport?.Listen();
            SpawnSceneObjects();
            return true;
        }

        /// <summary>
        /// Connects through the transport; the server's answer arrives in a later frame.
        /// </summary>
        public bool StartClient()
        {
            if (IsListening) return false;
            IsClient = true;
            IsListening = true;
            Transport.Connect(NetworkConfig.ConnectionData);
            return true;
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            ShutdownInProgress = true;
            Transport?.Close();
            foreach (NetworkObject o in SpawnManager.SpawnedObjects.Values.ToList()) if (o != null) o.Despawn(!o.IsSceneObject);
            PlayerLoop.endOfFrame.Add(() =>
            {
                IsServer = IsClient = IsListening = IsConnectedClient = ShutdownInProgress = false;
                ConnectedClientsIds.Clear();
                SpawnManager = new NetworkSpawnManager();
            });
        }

        public void DisconnectClient(ulong clientId, string reason = null)
        {
            Transport?.DisconnectRemoteClient(clientId, reason);
        }

        /// <summary>
        /// Spawns the scenes' network objects; one spawned at run time and despawned since is not one of them.
        /// </summary>
        internal void SpawnSceneObjects()
        {
            foreach (NetworkObject o in PlayerLoop.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<NetworkObject>())
                .Where(o => !o.IsSpawned && o && (o.IsSceneObject || o.NetworkObjectId == 0)).ToList())
            {
                o.IsSceneObject = true;
                o.SpawnInternal(ServerClientId, false);
            }
        }

        /// <summary>
        /// The server's side of a connection request: the approval callback decides, then the player object is made
        /// and the client counts as connected. Returns whether it was approved and whether it has a player object.
        /// </summary>
        internal (bool approved, bool player) Approve(ulong clientId, byte[] connectionData)
        {
            bool approved = true, create = true;
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                // The callback runs synchronously, and only its create and approved flags are
                // used; the prefab hash, position and rotation are dropped, whereas Unity's
                // Netcode uses them to choose and place the player object.
                ConnectionApprovalCallback(connectionData, clientId, (c, hash, a, pos, rot) =>
                {
                    create = c;
                    approved = a;
                });
            }
            if (!approved) return (false, false);
            ConnectedClientsIds.Add(clientId);
            if (create && NetworkConfig.PlayerPrefab != null)
            {
                Instantiate(NetworkConfig.PlayerPrefab).GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId);
            }
            OnClientConnectedCallback?.Invoke(clientId);
            return (true, SpawnManager.GetPlayerNetworkObject(clientId) != null);
        }

        internal ulong NextClientId() => nextClientId++;

        /// <summary>
        /// The client's side of the server's answer.
        /// </summary>
        internal void Approved(bool approved, ulong clientId, string scene, bool player)
        {
            if (!approved)
            {
                Debug.LogWarning("The server refused the connection");
                Disconnected(LocalClientId);
                return;
            }
            LocalClientId = clientId;
            IsConnectedClient = true;
            SceneManager.LoadScene(scene, LoadSceneMode.Single);
            PlayerLoop.endOfFrame.Add(() =>
            {
                if (player && NetworkConfig.PlayerPrefab != null)
                {
                    Instantiate(NetworkConfig.PlayerPrefab).GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId);
                }
                OnClientConnectedCallback?.Invoke(clientId);
            });
        }

        internal void Disconnected(ulong clientId, string reason = null)
        {
            if (IsServer)
            {
                ConnectedClientsIds.Remove(clientId);
                // Only the client's player objects are despawned; Unity's Netcode also despawns
                // the other objects that client owns, unless they are set not to be destroyed with
                // their owner.
                foreach (NetworkObject o in SpawnManager.SpawnedObjects.Values.Where(o => o.OwnerClientId == clientId && o.IsPlayerObject).ToList()) o.Despawn(true);
                OnClientDisconnectCallback?.Invoke(clientId);
                return;
            }
            DisconnectReason = reason;
            Shutdown();
            OnClientDisconnectCallback?.Invoke(clientId);
        }
    }
}
