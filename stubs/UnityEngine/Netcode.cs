// Stand-in for Unity Netcode for GameObjects (Unity.Netcode), all peers in one process: one
// NetworkManager per peer, a host that clients join (through its approval callback), named messages
// delivered at once to the handler on the peer whose LocalClientId is the target (with Singleton
// set to that peer while it runs, and what it sends going out from that peer), network objects
// spawned for the whole session, and FastBufferWriter/Reader that really serialise values in order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    public enum LogLevel { Developer = 0, Normal = 1, Error = 2, Nothing = 3 }

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        private static readonly List<NetworkManager> Running = new List<NetworkManager>();

        public static NetworkManager Singleton { get; private set; }

        public LogLevel LogLevel { get; set; } = LogLevel.Normal;
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = "";
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public NetworkSceneManager SceneManager { get; private set; }

        // Decides each joining client, the host's own connection included. Unset: everyone is let in.
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private NetworkManager _host;
        private readonly List<NetworkManager> _peers = new List<NetworkManager>();
        private readonly List<ulong> _clients = new List<ulong>();
        private ulong _nextClientId;

        public IReadOnlyList<ulong> ConnectedClientsIds => (IsServer ? this : _host)?._clients.ToArray() ?? Array.Empty<ulong>();

        public struct ConnectionApprovalRequest
        {
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public string Reason;
        }

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        private void OnDestroy()
        {
            if (IsListening) Shutdown();
            if (Singleton == this) Singleton = null;
        }

        public void SetSingleton() => Singleton = this;

        // Runs code as this peer: Singleton is this manager until it returns. What it throws is
        // logged, as it would be on that peer's own machine.
        internal static void As(NetworkManager peer, Action action)
        {
            NetworkManager before = Singleton;
            Singleton = peer;
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { Singleton = before; }
        }

        internal IEnumerable<NetworkManager> Session()
        {
            NetworkManager host = IsServer ? this : _host;
            return host == null ? Enumerable.Empty<NetworkManager>() : new[] { host }.Concat(host._peers).ToArray();
        }

        internal NetworkManager Peer(ulong clientId) => Session().FirstOrDefault(p => p.LocalClientId == clientId && p.IsListening);

        internal static IEnumerable<NetworkManager> AllRunning => Running.ToArray();

        private void Begin(bool server, ulong clientId)
        {
            IsServer = server;
            IsListening = true;
            LocalClientId = clientId;
            DisconnectReason = "";
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
            SceneManager = new NetworkSceneManager();
            Running.Add(this);
        }

        private void End()
        {
            IsServer = IsListening = false;
            CustomMessagingManager = null;
            SpawnManager = null;
            SceneManager = null;
            _host = null;
            _peers.Clear();
            _clients.Clear();
            Running.Remove(this);
        }

        private ConnectionApprovalResponse Approve(ulong clientId)
        {
            var request = new ConnectionApprovalRequest { ClientNetworkId = clientId };
            var response = new ConnectionApprovalResponse { Approved = ConnectionApprovalCallback == null };
            if (ConnectionApprovalCallback != null) As(this, () => ConnectionApprovalCallback(request, response));
            return response;
        }

        public bool StartHost()
        {
            if (IsListening) return false;
            Begin(true, ServerClientId);
            _nextClientId = 1;
            if (!Approve(ServerClientId).Approved)
            {
                End();
                return false;
            }
            _clients.Add(ServerClientId);
            As(this, () => OnClientConnectedCallback?.Invoke(ServerClientId));
            return true;
        }

        // Joins the running host. A refused client is disconnected at once with the host's reason.
        public bool StartClient()
        {
            if (IsListening) return false;
            NetworkManager host = Running.FirstOrDefault(m => m != this && m.IsServer);
            if (host == null) return false;
            ulong id = host._nextClientId++;
            ConnectionApprovalResponse response = host.Approve(id);
            if (!response.Approved)
            {
                DisconnectReason = response.Reason ?? "";
                // The refused client's disconnect callback runs before StartClient returns; real
                // Netcode reports the refusal only on a later frame, once it arrives from the
                // host.
                As(this, () => OnClientDisconnectCallback?.Invoke(id));
                return true;
            }
            Begin(false, id);
            _host = host;
            host._peers.Add(this);
            host._clients.Add(id);
            foreach (var spawned in host.SpawnManager.SpawnedObjects) SpawnManager.SpawnedObjects[spawned.Key] = spawned.Value;
            // Approval, joining and both connected callbacks all happen inside StartClient, so
            // code right after the call already sees the client connected; in real Netcode the
            // connection completes over later frames, after StartClient has returned.
            As(host, () => host.OnClientConnectedCallback?.Invoke(id));
            As(this, () => OnClientConnectedCallback?.Invoke(id));
            return true;
        }

        private void Dropped(string reason)
        {
            ulong id = LocalClientId;
            End();
            DisconnectReason = reason ?? "";
            As(this, () => OnClientDisconnectCallback?.Invoke(id));
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening) return;
            if (IsServer)
            {
                foreach (NetworkManager peer in _peers.ToArray()) peer.Dropped("The host has shut down.");
                End();
                return;
            }
            NetworkManager host = _host;
            ulong id = LocalClientId;
            End();
            if (host == null) return;
            host._peers.Remove(this);
            host._clients.Remove(id);
            As(host, () => host.OnClientDisconnectCallback?.Invoke(id));
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        // Non-fragmented deliveries carry at most this many bytes.
        private const int MaxUnfragmented = 1300;
        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        // The peer whose handler is running now.
        private static NetworkManager _handling;

        internal CustomMessagingManager(NetworkManager owner) { _owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => SendNamedMessage(messageName, new[] { clientId }, messageStream, networkDelivery);

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!_owner.IsListening || _owner.CustomMessagingManager != this) throw new InvalidOperationException("Can't send a named message when not connected.");
            byte[] payload = messageStream.ToArray();
            if (payload.Length > MaxUnfragmented && networkDelivery != NetworkDelivery.ReliableFragmentedSequenced)
                throw new OverflowException($"A {payload.Length}-byte message can't go out as {networkDelivery}; only ReliableFragmentedSequenced carries more than {MaxUnfragmented} bytes.");
            // The peers share this process, so a plug-in's statics too: what a handler sends through a
            // manager kept from another peer of the session goes out from the handler's own peer.
            NetworkManager from = _handling != null && _owner.Session().Contains(_handling) ? _handling : _owner;
            foreach (ulong id in clientIds.ToArray())
            {
                if (!from.IsServer && id != NetworkManager.ServerClientId) throw new InvalidOperationException("Clients can only send named messages to the server.");
                from.Peer(id)?.CustomMessagingManager?.Receive(messageName, from.LocalClientId, payload);
            }
        }

        private void Receive(string messageName, ulong sender, byte[] payload)
        {
            if (!_handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler)) return;
            NetworkManager before = _handling;
            _handling = _owner;
            try { NetworkManager.As(_owner, () => handler(sender, new FastBufferReader(payload))); }
            finally { _handling = before; }
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkSceneManager
    {
        private readonly Dictionary<string, uint> _byPath = new Dictionary<string, uint>();
        private readonly Dictionary<string, uint> _byName = new Dictionary<string, uint>();

        // The build list as it was when the session started.
        internal NetworkSceneManager()
        {
            foreach (string path in SceneUtility.BuildScenePaths)
            {
                uint hash = 2166136261;
                foreach (char c in path) hash = (hash ^ c) * 16777619;
                _byPath[path] = hash;
                _byName.TryAdd(Path.GetFileNameWithoutExtension(path), hash);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal uint SceneHashFromNameOrPath(string sceneNameOrPath)
        {
            bool isPath = sceneNameOrPath.Contains('/') || sceneNameOrPath.EndsWith(".unity");
            if ((isPath ? _byPath : _byName).TryGetValue(sceneNameOrPath, out uint hash)) return hash;
            throw new Exception($"Scene '{sceneNameOrPath}' couldn't be loaded because it has not been added to the build settings scenes in build list.");
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        // Where a generated RPC call stands: None when called (send it), Server when a server rpc
        // arrives, Client when a client rpc arrives (run its body), as in the game's Netcode.
        public enum __RpcExecStage { None = 0, Server = 1, Client = 2 }
        public __RpcExecStage __rpc_exec_stage;

        /// <summary>
        /// Here this is always the current Singleton, which As switches per peer, so one shared
        /// object reports IsServer and IsOwner for whichever peer is running at the moment; in
        /// Netcode a behaviour answers through its own object's manager.
        /// </summary>
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        private static ulong _lastId;

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        private NetworkBehaviour[] Behaviours => GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == this).ToArray();

        private static NetworkManager Server()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || !nm.IsServer) throw new InvalidOperationException("Only the server can spawn, despawn or change the owner of network objects.");
            return nm;
        }

        // Spawned on the server, the object is known to every peer in its session under one id.
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager nm = Server();
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned.");
            NetworkObjectId = ++_lastId;
            IsSpawned = true;
            // Every peer's table points at this same instance, and StartClient copies the host's
            // table into a late joiner, so clients share the server's object rather than getting
            // instances of their own as in Netcode, and OnNetworkSpawn runs only once, on this
            // object.
            foreach (NetworkManager peer in nm.Session()) peer.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (NetworkBehaviour b in Behaviours) b.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            Server();
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned.");
            Forget();
            foreach (NetworkBehaviour b in Behaviours) b.OnNetworkDespawn();
            if (destroy) Destroy(gameObject);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            Server();
            // Neither spawn state nor any callback is involved here: Netcode throws when the
            // object is not spawned and notifies behaviours through OnLostOwnership and
            // OnGainedOwnership.
            OwnerClientId = newOwnerClientId;
        }

        private void Forget()
        {
            IsSpawned = false;
            foreach (NetworkManager peer in NetworkManager.AllRunning)
                if (peer.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject o) && ReferenceEquals(o, this))
                    peer.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }

        private void OnDestroy()
        {
            // Destroying a spawned object only drops it from every running peer's table;
            // OnNetworkDespawn is not called, whereas Netcode despawns the object on destroy and
            // calls that hook.
            if (IsSpawned) Forget();
        }

        // A copy is a new object, not spawned until the server spawns it.
        internal override void ResetCopy()
        {
            base.ResetCopy();
            IsSpawned = false;
            NetworkObjectId = 0;
        }
    }

    // Values go in one after another as their raw bytes; the buffer holds at most its size.
    public struct FastBufferWriter : IDisposable
    {
        public struct ForPrimitives { }

        private List<byte> _bytes;
        private readonly int _maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _bytes = new List<byte>(size);
            _maxSize = Math.Max(size, maxSize);
        }

        private void Write(ReadOnlySpan<byte> bytes)
        {
            if (_bytes == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
            if (_bytes.Count + bytes.Length > _maxSize) throw new OverflowException($"Writing past the end of the buffer ({_bytes.Count} + {bytes.Length} > {_maxSize} bytes).");
            foreach (byte b in bytes) _bytes.Add(b);
        }

        public void WriteValueSafe<T>(in T value, ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
            => Write(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)));

        public void WriteValueSafe(in Vector3 value)
        {
            WriteValueSafe(value.x);
            WriteValueSafe(value.y);
            WriteValueSafe(value.z);
        }

        public byte[] ToArray() => _bytes?.ToArray() ?? Array.Empty<byte>();

        public void Dispose() { _bytes = null; }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly byte[] _data;
        private int _position;

        internal FastBufferReader(byte[] data) { _data = data; _position = 0; }

        public int Length => _data?.Length ?? 0;

        private ReadOnlySpan<byte> Take(int count)
        {
            if (_data == null || _position + count > _data.Length) throw new OverflowException($"Reading past the end of the buffer ({_position} + {count} > {Length} bytes).");
            var span = new ReadOnlySpan<byte>(_data, _position, count);
            _position += count;
            return span;
        }

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
            => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));

        public void ReadValueSafe(out Vector3 value)
        {
            ReadValueSafe(out float x);
            ReadValueSafe(out float y);
            ReadValueSafe(out float z);
            value = new Vector3(x, y, z);
        }

        public void Dispose() { }
    }
}
