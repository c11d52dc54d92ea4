// Stand-in for UnityEngine.Networking (UNET): the server, network identities and the wire format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Networking
{
    /// <summary>The host is a listen server: the server and its local client are both active.</summary>
    public static class NetworkServer
    {
        public static bool active;
        private static uint nextId;
        private static readonly Dictionary<uint, GameObject> Spawned = new();

        public static void Spawn(GameObject obj)
        {
            // A missing NetworkIdentity is added here, where UNET logs an error and spawns
            // nothing; there is also no check that the server is active, and nothing is sent to
            // any client.
            var identity = obj.GetComponent<NetworkIdentity>() ?? obj.AddComponent<NetworkIdentity>();
            if (identity.netId.Value != 0) return;
            identity.netId = new NetworkInstanceId(++nextId);
            // Spawning registers the object only in this table; it sends no spawn message, so no
            // other peer learns of it.
            Spawned[identity.netId.Value] = obj;
        }

        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            if (obj.GetComponent<NetworkIdentity>() is NetworkIdentity identity) Spawned.Remove(identity.netId.Value);
            Object.Destroy(obj);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            Spawned.TryGetValue(netId.Value, out var obj) && obj ? obj : null;
    }

    public static class NetworkClient
    {
        public static bool active;
    }

    public class NetworkConnection { }

    public static class ClientScene
    {
        public static NetworkConnection readyConnection;
    }

    public struct NetworkInstanceId
    {
        private readonly uint value;
        public NetworkInstanceId(uint value) => this.value = value;
        public uint Value => value;
    }

    public struct NetworkHash128 : IEquatable<NetworkHash128>
    {
        private byte[] bytes;

        /// <summary>Reads 32 hexadecimal digits.</summary>
        public static NetworkHash128 Parse(string text) => new()
        {
            bytes = Enumerable.Range(0, 16).Select(i => i * 2 < text.Length ? Convert.ToByte(text.Substring(i * 2, Math.Min(2, text.Length - i * 2)), 16) : (byte)0).ToArray()
        };
        public bool Equals(NetworkHash128 other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is NetworkHash128 other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
        public override string ToString() => bytes == null ? new string('0', 32) : Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        [SerializeField] private NetworkHash128 m_AssetId;
        public NetworkHash128 assetId => m_AssetId;
        public NetworkInstanceId netId { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId => GetComponent<NetworkIdentity>() is NetworkIdentity identity && identity ? identity.netId : default;
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new();
        private readonly BinaryWriter writer;
        public NetworkWriter() => writer = new BinaryWriter(stream);
        public void Write(byte value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(double value) => writer.Write(value);

        /// <summary>UNET's variable-length unsigned integer: one byte up to 240, up to five above.</summary>
        public void WritePackedUInt32(uint value)
        {
            if (value <= 240) { Write((byte)value); return; }
            if (value <= 2287) { Write((byte)((value - 240) / 256 + 241)); Write((byte)((value - 240) % 256)); return; }
            if (value <= 67823) { Write((byte)249); Write((byte)((value - 2288) / 256)); Write((byte)((value - 2288) % 256)); return; }
            if (value <= 16777215) { Write((byte)250); for (int i = 0; i < 3; i++) Write((byte)(value >> (8 * i))); return; }
            Write((byte)251);
            for (int i = 0; i < 4; i++) Write((byte)(value >> (8 * i)));
        }

        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) => reader = new BinaryReader(new MemoryStream(buffer));
        public byte ReadByte() => reader.ReadByte();
        public bool ReadBoolean() => reader.ReadBoolean();
        public double ReadDouble() => reader.ReadDouble();

        public uint ReadPackedUInt32()
        {
            byte first = ReadByte();
            if (first <= 240) return first;
            if (first <= 248) return 240 + 256u * (first - 241u) + ReadByte();
            if (first == 249) return 2288 + 256u * ReadByte() + ReadByte();
            uint value = 0;
            for (int i = 0; i < (first == 250 ? 3 : 4); i++) value |= (uint)ReadByte() << (8 * i);
            return value;
        }
    }
}
