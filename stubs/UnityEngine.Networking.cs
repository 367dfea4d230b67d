// Stand-in for Unity's UNet (UnityEngine.Networking), which can't be had here. One process holds the server
// and every client: a client's connection and its server-side connection are two ends of a loopback link, and
// a Send on one end serializes the message (NetworkWriter -> bytes) and hands a NetworkReader over those bytes
// to the handler registered for that message type on the other end, with the receiving end's connection as
// NetworkMessage.conn. NetworkManager.StartHost starts the server with the host's local client;
// NetworkServer.ConnectLoopbackClient adds a remote player's client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine.Networking
{
    public partial struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public bool Equals(NetworkInstanceId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId id && id.Value == Value;
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public abstract partial class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    /// <summary>Little-endian binary writer; strings are length-prefixed UTF-8 (null writes as "").</summary>
    public partial class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream, Encoding.UTF8); }
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
        public void Write(bool value) => w.Write(value);
        public void Write(byte value) => w.Write(value);
        public void Write(ushort value) => w.Write(value);
        public void Write(int value) => w.Write(value);
        public void Write(uint value) => w.Write(value);
        public void Write(ulong value) => w.Write(value);
        public void Write(float value) => w.Write(value);
        public void Write(string value) => w.Write(value ?? "");
        public void Write(Vector3 value) { w.Write(value.x); w.Write(value.y); w.Write(value.z); }
        public void Write(NetworkInstanceId value) => w.Write(value.Value);
    }

    /// <summary>Reads back what a NetworkWriter wrote, in the same order.</summary>
    public partial class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer, false), Encoding.UTF8); }
        public bool ReadBoolean() => r.ReadBoolean();
        public byte ReadByte() => r.ReadByte();
        public ushort ReadUInt16() => r.ReadUInt16();
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public ulong ReadUInt64() => r.ReadUInt64();
        public float ReadSingle() => r.ReadSingle();
        public string ReadString() => r.ReadString();
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(r.ReadUInt32());
        public T ReadMessage<T>() where T : MessageBase, new() { var message = new T(); message.Deserialize(this); return message; }
    }

    public partial class NetworkMessage
    {
        public NetworkConnection conn;
        public NetworkReader reader;
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() => reader.ReadMessage<TMsg>();
    }

    /// <summary>One end of a loopback link. Send reaches the handlers registered at the other end.</summary>
    public partial class NetworkConnection
    {
        static int nextId;
        internal NetworkConnection peer;
        internal Dictionary<short, NetworkMessageDelegate> peerHandlers;
        public int connectionId { get; } = nextId++;
        public bool isConnected => peer != null;
        public virtual bool Send(short msgType, MessageBase msg)
        {
            if (peer == null || !peerHandlers.TryGetValue(msgType, out var handler)) return false;
            var writer = new NetworkWriter(); msg.Serialize(writer);
            handler(new NetworkMessage { conn = peer, reader = new NetworkReader(writer.ToArray()) });
            return true;
        }
        public override string ToString() => "connection " + connectionId;
    }

    public partial class NetworkClient
    {
        internal readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        /// <summary>This client's end of its link to the server.</summary>
        public NetworkConnection connection { get; internal set; }
        /// <summary>The server's end of this client's link: the `conn` that server handlers see for its messages.</summary>
        public NetworkConnection serverSideConnection => connection?.peer;
        public bool isConnected => connection != null && connection.isConnected;
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        public bool Send(short msgType, MessageBase msg) => isConnected && connection.Send(msgType, msg);
    }

    public static partial class NetworkServer
    {
        static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        /// <summary>The server's end of the host's own local client, if a host runs.</summary>
        internal static NetworkConnection hostConnection;
        public static bool active { get; private set; }
        public static bool Listen(int serverPort) => active = true;
        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        /// <summary>Connects a new client to the running server over a loopback link (a remote player's machine
        /// in the game): returns the client; its serverSideConnection is the player's connection on the server.</summary>
        public static NetworkClient ConnectLoopbackClient()
        {
            if (!active) throw new InvalidOperationException("The server is not running.");
            var client = new NetworkClient();
            NetworkConnection clientEnd = new NetworkConnection { peerHandlers = handlers }, serverEnd = new NetworkConnection { peerHandlers = client.handlers };
            clientEnd.peer = serverEnd; serverEnd.peer = clientEnd;
            client.connection = clientEnd;
            return client;
        }
        /// <summary>Gives the connection's client authority over the object.</summary>
        public static bool SpawnWithClientAuthority(GameObject obj, NetworkConnection conn)
        {
            var identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (!active || !identity) return false;
            identity.clientAuthorityOwner = conn;
            return true;
        }
        public static GameObject FindLocalObject(NetworkInstanceId netId) => Engine.Live<NetworkIdentity>().FirstOrDefault(i => i.netId == netId)?.gameObject;
    }

    /// <summary>Every live object with a NetworkIdentity gets its own net id when it wakes.</summary>
    public sealed partial class NetworkIdentity : MonoBehaviour
    {
        static uint nextId;
        public NetworkInstanceId netId { get; private set; }
        /// <summary>The server-side connection of the client that has authority over this object (null: the server).</summary>
        public NetworkConnection clientAuthorityOwner { get; internal set; }
        public NetworkConnection connectionToClient => clientAuthorityOwner;
        public bool hasAuthority => clientAuthorityOwner == null ? NetworkServer.active : clientAuthorityOwner == NetworkServer.hostConnection;
        void Awake() => netId = new NetworkInstanceId(++nextId);
    }

    [RequireComponent(typeof(NetworkIdentity))]
    public partial class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity identity => GetComponent<NetworkIdentity>();
        public NetworkInstanceId netId => identity.netId;
        public bool hasAuthority => identity.hasAuthority;
        public NetworkConnection connectionToClient => identity.connectionToClient;
        public uint syncVarDirtyBits { get; private set; }
        public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }

    /// <summary>The game's network manager: StartHost runs the server with the host's local client.</summary>
    public partial class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; private set; }
        public NetworkClient client { get; private set; }
        protected virtual void Awake() { if (!singleton) singleton = this; }
        public NetworkClient StartHost()
        {
            NetworkServer.Listen(7777);
            client = NetworkServer.ConnectLoopbackClient();
            NetworkServer.hostConnection = client.serverSideConnection;
            return client;
        }
    }
}
