// Stand-in for Unity's old UNet high-level API (UnityEngine.Networking) over an in-process loopback. Messages and
// state go through NetworkWriter/NetworkReader bytes. A client's Send queues bytes that the host's frame hands to
// the server's handlers with that client's connection; the server's SendToAll and its dirty NetworkBehaviours'
// OnSerialize bytes are queued to every client. A remote client is its own world: it holds replicas of what the
// server spawns (instantiated from the registered prefab, fed by OnDeserialize) and runs with the server inactive.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Networking
{
    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new();
        readonly BinaryWriter w;
        public NetworkWriter() => w = new BinaryWriter(stream);
        public void Write(byte value) => w.Write(value);
        public void Write(bool value) => w.Write(value);
        public void Write(uint value) => w.Write(value);
        public void Write(float value) => w.Write(value);
        public void Write(Vector2 value) { Write(value.x); Write(value.y); }
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(Quaternion value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
        public void Write(NetworkInstanceId value) => Write(value.Value);
        internal byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        internal NetworkReader(byte[] data) => r = new BinaryReader(new MemoryStream(data));
        public byte ReadByte() => r.ReadByte();
        public bool ReadBoolean() => r.ReadBoolean();
        public uint ReadUInt32() => r.ReadUInt32();
        public float ReadSingle() => r.ReadSingle();
        public Vector2 ReadVector2() => new(ReadSingle(), ReadSingle());
        public Vector3 ReadVector3() => new(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new(ReadUInt32());
    }

    public struct NetworkInstanceId
    {
        internal NetworkInstanceId(uint value) => Value = value;
        public uint Value { get; }
        public static NetworkInstanceId Invalid => new(uint.MaxValue);
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && other.Value == Value;
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);
    public class NetworkMessage
    {
        internal NetworkReader reader;
        public NetworkConnection conn { get; internal set; }
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() { var message = new TMsg(); message.Deserialize(reader); return message; }
    }

    /// <summary>The server's end of one client's connection.</summary>
    public class NetworkConnection
    {
        internal readonly NetworkClient client;
        internal NetworkConnection(NetworkClient client) => this.client = client;
    }

    public class NetworkClient
    {
        internal readonly Dictionary<short, NetworkMessageDelegate> handlers = new();
        internal readonly Queue<(short id, byte[] data, NetworkIdentity target)> inbox = new();
        internal readonly Dictionary<uint, NetworkIdentity> replicas = new();
        internal readonly NetworkConnection connection;
        internal bool remote;
        public NetworkClient() => connection = new NetworkConnection(this);
        public bool isConnected { get; internal set; }
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        public bool Send(short msgType, MessageBase msg)
        {
            if (isConnected) NetworkServer.inbox.Enqueue((msgType, Net.Bytes(msg.Serialize), connection));
            return isConnected;
        }
        /// <summary>Makes this client's copy of a spawned object from its registered prefab, with the server's state.</summary>
        internal void Replicate(NetworkIdentity source)
        {
            if (!source.source) return;
            var was = Net.World;
            Net.Enter(this);
            var copy = Object.Instantiate(source.source, source.transform.position, source.transform.rotation).GetComponent<NetworkIdentity>();
            copy.netId = source.netId; copy.owner = source.owner;
            replicas[copy.netId.Value] = copy;
            Apply(copy, Net.State(source, true), true);
            copy.gameObject.SetActive(true);
            Net.Enter(was);
        }
        static void Apply(NetworkIdentity target, byte[] data, bool initial)
        {
            var reader = new NetworkReader(data);
            foreach (var b in target.gameObject.GetComponents<NetworkBehaviour>()) b.OnDeserialize(reader, initial);
        }
        internal void Deliver()
        {
            while (inbox.Count > 0)
            {
                var (id, data, target) = inbox.Dequeue();
                // A message with no registered handler is dropped silently here, where Unity's
                // connection logs an unknown message ID error.
                if (target) Apply(target, data, false);
                else if (handlers.TryGetValue(id, out var handler)) handler(new NetworkMessage { conn = connection, reader = new NetworkReader(data) });
            }
        }
    }

    public static class NetworkServer
    {
        internal static readonly Dictionary<short, NetworkMessageDelegate> handlers = new();
        internal static readonly Queue<(short id, byte[] data, NetworkConnection conn)> inbox = new();
        internal static readonly Dictionary<uint, NetworkIdentity> objects = new();
        internal static uint lastId;
        public static bool active { get; internal set; }
        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        public static bool SendToAll(short msgType, MessageBase msg)
        {
            var data = Net.Bytes(msg.Serialize);
            foreach (var c in Net.clients.Where(c => c.isConnected)) c.inbox.Enqueue((msgType, data, null));
            return true;
        }
        public static void Spawn(GameObject obj)
        {
            var identity = obj.GetComponent<NetworkIdentity>();
            identity.netId = new NetworkInstanceId(++lastId);
            objects[lastId] = identity;
            foreach (var c in Net.clients.Where(c => c.remote)) c.Replicate(identity);
        }
        public static void Destroy(GameObject obj)
        {
            var id = obj.GetComponent<NetworkIdentity>().netId.Value;
            objects.Remove(id);
            foreach (var c in Net.clients)
                if (c.replicas.TryGetValue(id, out var copy)) { c.replicas.Remove(id); Object.Destroy(copy.gameObject); }
            Object.Destroy(obj);
        }
        /// <summary>Hands queued messages to the handlers, then queues the dirty objects' state to the clients.</summary>
        internal static void Deliver()
        {
            while (inbox.Count > 0)
            {
                var (id, data, conn) = inbox.Dequeue();
                // As on the client side, a message ID with no server handler is discarded without
                // the error Unity logs.
                if (handlers.TryGetValue(id, out var handler)) handler(new NetworkMessage { conn = conn, reader = new NetworkReader(data) });
            }
            foreach (var identity in objects.Values.ToList())
            {
                var behaviours = identity.gameObject.GetComponents<NetworkBehaviour>();
                if (!identity || behaviours.All(b => b.dirty == 0)) continue;
                // OnSerialize's bool result is ignored, and every dirty bit is cleared afterwards;
                // Unity sends an object's update only when an OnSerialize returns true, and clears
                // a behaviour's bits only in that case.
                var data = Net.State(identity, false);
                foreach (var b in behaviours) b.dirty = 0;
                foreach (var c in Net.clients)
                    if (c.replicas.TryGetValue(identity.netId.Value, out var copy)) c.inbox.Enqueue((0, data, copy));
            }
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; private set; }
        public NetworkClient client { get; internal set; }
        /// <summary>
        /// Each Awake takes over the singleton, so the last manager to wake wins; Unity's
        /// NetworkManager set to survive scene loads destroys a second manager instead.
        /// </summary>
        void Awake() => singleton = this;
    }

    public class NetworkIdentity : MonoBehaviour
    {
        internal NetworkInstanceId netId;
        internal NetworkConnection owner;
        /// <summary>The registered prefab that clients instantiate.</summary>
        internal GameObject source;
        internal bool hasAuthority => Net.World == null ? owner == null || !owner.client.remote : owner == Net.World.connection;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        internal uint dirty;
        NetworkIdentity identity => GetComponent<NetworkIdentity>();
        public bool hasAuthority => identity && identity.hasAuthority;
        public NetworkInstanceId netId => identity ? identity.netId : default;
        public NetworkConnection connectionToClient => identity ? identity.owner : null;
        public void SetDirtyBit(uint dirtyBit) => dirty |= dirtyBit;
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }

    /// <summary>Which side the code runs on: the server's world (null) or a remote client's.</summary>
    internal static class Net
    {
        internal static NetworkClient World;
        internal static readonly List<NetworkClient> clients = new();
        internal static bool serverStarted;
        internal static void Enter(NetworkClient world)
        {
            World = world;
            NetworkServer.active = serverStarted && world == null;
            if (NetworkManager.singleton) NetworkManager.singleton.client = world ?? clients.FirstOrDefault(c => !c.remote);
        }
        internal static byte[] Bytes(Action<NetworkWriter> write) { var w = new NetworkWriter(); write(w); return w.ToArray(); }
        internal static byte[] State(NetworkIdentity identity, bool initial)
            => Bytes(w => { foreach (var b in identity.gameObject.GetComponents<NetworkBehaviour>()) b.OnSerialize(w, initial); });
    }
}
