/*
 * Stand-in for Unity's networking layer (UnityEngine.Networking), not Unity's own code: network ids,
 * an identity with an authority flag that the host sets for the local player's objects, and the
 * writer and reader that messages are serialized with.
 */
using System.IO;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value)
        {
            Value = value;
        }

        public uint Value { get; }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        static uint lastId;

        /// <summary>
        /// Given when the object wakes, so unique among live objects; a prefab's stays 0.
        /// </summary>
        public NetworkInstanceId netId { get; private set; }

        /// <summary>
        /// Set by the host for the local player's objects.
        /// </summary>
        public bool hasAuthority { get; set; }

        void Awake() => netId = new NetworkInstanceId(++lastId);
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;

        public NetworkWriter()
        {
            writer = new BinaryWriter(stream);
        }

        public void Write(int value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(NetworkInstanceId value) => writer.Write(value.Value);

        public void Write(Color value)
        {
            writer.Write(value.r);
            writer.Write(value.g);
            writer.Write(value.b);
            writer.Write(value.a);
        }

        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;

        public NetworkReader(byte[] buffer)
        {
            reader = new BinaryReader(new MemoryStream(buffer));
        }

        public int ReadInt32() => reader.ReadInt32();
        public float ReadSingle() => reader.ReadSingle();
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(reader.ReadUInt32());
        public Color ReadColor() => new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
}
