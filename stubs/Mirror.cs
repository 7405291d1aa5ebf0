// Stand-in for the networking library (Mirror): messages written to and read from real bytes, and
// one ordered in-process queue that carries the server's messages and ClientRpc calls to the
// client of the same process. Not the library, and no real transport.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage { }

    public static class Channels
    {
        public const int Reliable = 0;
        public const int Unreliable = 1;
    }

    public static class Writer<T>
    {
        public static Action<NetworkWriter, T> write;
    }

    public static class Reader<T>
    {
        public static Func<NetworkReader, T> read;
    }

    public class NetworkWriter
    {
        readonly MemoryStream _stream = new();

        static NetworkWriter()
        {
            Writer<Vector3>.write = NetworkWriterExtensions.WriteVector3;
            Writer<Quaternion>.write = NetworkWriterExtensions.WriteQuaternion;
        }

        public void WriteByte(byte value) => _stream.WriteByte(value);
        public byte[] ToArray() => _stream.ToArray();
    }

    public class NetworkReader
    {
        readonly byte[] _buffer;
        int _position;

        static NetworkReader()
        {
            Reader<Vector3>.read = NetworkReaderExtensions.ReadVector3;
            Reader<Quaternion>.read = NetworkReaderExtensions.ReadQuaternion;
        }

        public NetworkReader(byte[] bytes) => _buffer = bytes;

        public int Remaining => _buffer.Length - _position;

        public byte ReadByte()
        {
            if (Remaining < 1)
                throw new EndOfStreamException("ReadByte out of range");
            return _buffer[_position++];
        }
    }

    public static class NetworkWriterExtensions
    {
        public static void WriteUShort(this NetworkWriter writer, ushort value)
        {
            writer.WriteByte((byte)value);
            writer.WriteByte((byte)(value >> 8));
        }

        public static void WriteUInt(this NetworkWriter writer, uint value)
        {
            writer.WriteUShort((ushort)value);
            writer.WriteUShort((ushort)(value >> 16));
        }

        public static void WriteInt(this NetworkWriter writer, int value) => writer.WriteUInt((uint)value);

        /// <summary>Seven bits a byte, the high bit set while more bytes follow.</summary>
        public static void WriteVarUInt(this NetworkWriter writer, uint value)
        {
            for (; value >= 0x80; value >>= 7)
                writer.WriteByte((byte)(value | 0x80));
            writer.WriteByte((byte)value);
        }

        public static void WriteFloat(this NetworkWriter writer, float value) => writer.WriteUInt(BitConverter.SingleToUInt32Bits(value));

        public static void WriteVector3(this NetworkWriter writer, Vector3 value)
        {
            writer.WriteFloat(value.x);
            writer.WriteFloat(value.y);
            writer.WriteFloat(value.z);
        }

        public static void WriteQuaternion(this NetworkWriter writer, Quaternion value)
        {
            writer.WriteFloat(value.x);
            writer.WriteFloat(value.y);
            writer.WriteFloat(value.z);
            writer.WriteFloat(value.w);
        }

        /// <summary>A count of length + 1 (0 for null), then each item through Writer&lt;T&gt;.</summary>
        public static void WriteArray<T>(this NetworkWriter writer, T[] array)
        {
            if (array == null)
            {
                writer.WriteVarUInt(0);
                return;
            }
            writer.WriteVarUInt((uint)array.Length + 1);
            foreach (var item in array)
                Writer<T>.write(writer, item);
        }
    }

    public static class NetworkReaderExtensions
    {
        public static ushort ReadUShort(this NetworkReader reader) => (ushort)(reader.ReadByte() | reader.ReadByte() << 8);
        public static uint ReadUInt(this NetworkReader reader) => reader.ReadUShort() | (uint)reader.ReadUShort() << 16;
        public static int ReadInt(this NetworkReader reader) => (int)reader.ReadUInt();

        public static uint ReadVarUInt(this NetworkReader reader)
        {
            uint value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = reader.ReadByte();
                value |= (uint)(b & 0x7F) << shift;
                if (b < 0x80)
                    return value;
            }
        }

        public static float ReadFloat(this NetworkReader reader) => BitConverter.UInt32BitsToSingle(reader.ReadUInt());
        public static Vector3 ReadVector3(this NetworkReader reader) => new(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        public static Quaternion ReadQuaternion(this NetworkReader reader) => new(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());

        public static T[] ReadArray<T>(this NetworkReader reader)
        {
            uint count = reader.ReadVarUInt();
            if (count == 0)
                return null;
            if (count - 1 > reader.Remaining)
                throw new EndOfStreamException($"ReadArray: invalid length {count - 1} with {reader.Remaining} bytes remaining");
            var array = new T[count - 1];
            for (int i = 0; i < array.Length; i++)
                array[i] = Reader<T>.read(reader);
            return array;
        }
    }

    public static class Compression
    {
        /// <summary>Maps value from [minValue, maxValue] onto [minTarget, maxTarget], clamped, rounded to the nearest step.</summary>
        public static ushort ScaleFloatToUShort(float value, float minValue, float maxValue, ushort minTarget, ushort maxTarget)
        {
            double t = Math.Clamp(((double)value - minValue) / ((double)maxValue - minValue), 0, 1);
            return (ushort)Math.Round(minTarget + t * (maxTarget - minTarget));
        }

        public static float ScaleUShortToFloat(ushort value, ushort minValue, ushort maxValue, float minTarget, float maxTarget)
        {
            double t = ((double)value - minValue) / ((double)maxValue - minValue);
            return (float)(minTarget + t * ((double)maxTarget - minTarget));
        }

        const float SmallestThreeRange = 0.70710678f; // 1/sqrt(2): the largest that a smaller component can be

        /// <summary>
        /// The index of the largest component in 2 bits, then the other three in 10 bits each; the
        /// largest is rebuilt from unit length and taken positive (q and -q are the same rotation).
        /// </summary>
        public static uint CompressQuaternion(Quaternion q)
        {
            q = q.normalized;
            float[] c = { q.x, q.y, q.z, q.w };
            int largest = 0;
            for (int i = 1; i < 4; i++)
                if (MathF.Abs(c[i]) > MathF.Abs(c[largest]))
                    largest = i;
            float sign = c[largest] < 0 ? -1 : 1;
            uint packed = (uint)largest << 30;
            int shift = 20;
            for (int i = 0; i < 4; i++)
            {
                if (i == largest)
                    continue;
                packed |= (uint)ScaleFloatToUShort(c[i] * sign, -SmallestThreeRange, SmallestThreeRange, 0, 1023) << shift;
                shift -= 10;
            }
            return packed;
        }

        public static Quaternion DecompressQuaternion(uint packed)
        {
            int largest = (int)(packed >> 30);
            var c = new float[4];
            float sum = 0;
            int shift = 20;
            for (int i = 0; i < 4; i++)
            {
                if (i == largest)
                    continue;
                c[i] = ScaleUShortToFloat((ushort)((packed >> shift) & 1023), 0, 1023, -SmallestThreeRange, SmallestThreeRange);
                sum += c[i] * c[i];
                shift -= 10;
            }
            c[largest] = MathF.Sqrt(MathF.Max(0, 1 - sum));
            return new Quaternion(c[0], c[1], c[2], c[3]).normalized;
        }
    }

    public static class NetworkTime
    {
        /// <summary>The host's clock, in seconds; the host advances it.</summary>
        public static double time;
        public static double predictedTime;
    }

    public class NetworkConnection
    {
        /// <summary>The sender's NetworkTime.time of the message being handled.</summary>
        public double remoteTimeStamp;
    }

    public class NetworkIdentity : Component
    {
        public uint netId;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>Set when the object is created on an active server; a test turns it off to play a remote client.</summary>
        public bool isServer = NetworkServer.active;
        public float syncInterval = 0.1f;
        public ulong syncVarDirtyBits;

        public bool isClientOnly => NetworkClient.active && !isServer;
        public NetworkIdentity netIdentity => gameObject.GetComponent<NetworkIdentity>();
        public uint netId => netIdentity.netId;

        public void SetDirty() => syncVarDirtyBits = ulong.MaxValue;
        public void ClearAllDirtyBits() => syncVarDirtyBits = 0;

        /// <summary>A ClientRpc: the call is queued and runs on the client when the queue is delivered.</summary>
        protected void SendRPC(Action call) => NetworkClient.Enqueue(NetworkTime.time, call);
    }

    public static class NetworkServer
    {
        public static bool active;

        public static void SendToAll<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage => Send(message);

        public static void SendToReadyObservers<T>(NetworkIdentity identity, T message, bool includeOwner = true, int channelId = Channels.Reliable)
            where T : struct, NetworkMessage => Send(message);

        static void Send<T>(T message) where T : struct, NetworkMessage
        {
            var writer = new NetworkWriter();
            if (Writer<T>.write == null)
                throw new InvalidOperationException($"No writer found for {typeof(T)}");
            Writer<T>.write(writer, message);
            var bytes = writer.ToArray();
            NetworkClient.Enqueue(NetworkTime.time, () => NetworkClient.Handle<T>(bytes));
        }
    }

    public static class NetworkClient
    {
        public static bool active;
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new();
        public static readonly NetworkConnection connection = new();

        static readonly Dictionary<Type, Delegate> Handlers = new();
        static readonly Queue<(double sentAt, Action deliver)> Pending = new();

        public static IReadOnlyCollection<Type> registeredMessages => Handlers.Keys;

        public static void RegisterHandler<T>(Action<T> handler) where T : struct, NetworkMessage
        {
            if (!Handlers.TryAdd(typeof(T), handler))
                throw new InvalidOperationException($"A handler for {typeof(T)} is registered already; use ReplaceHandler");
        }

        public static void ReplaceHandler<T>(Action<T> handler) where T : struct, NetworkMessage => Handlers[typeof(T)] = handler;

        /// <summary>Drops the handlers and whatever is still queued, as a disconnect does.</summary>
        public static void Shutdown()
        {
            Handlers.Clear();
            Pending.Clear();
        }

        internal static void Enqueue(double sentAt, Action deliver) => Pending.Enqueue((sentAt, deliver));

        internal static void Handle<T>(byte[] bytes)
        {
            if (Handlers.TryGetValue(typeof(T), out var handler))
                ((Action<T>)handler)(Reader<T>.read(new NetworkReader(bytes)));
        }

        /// <summary>The client's update: delivers everything queued so far, in order.</summary>
        public static void Update()
        {
            while (Pending.TryDequeue(out var item))
            {
                connection.remoteTimeStamp = item.sentAt;
                item.deliver();
            }
        }
    }

    public static class Prediction
    {
        /// <summary>
        /// Finds the two entries around timestamp: before and after, the index of after, and the
        /// fraction t between them. False when timestamp lies outside the history.
        /// </summary>
        public static bool Sample<T>(SortedList<double, T> history, double timestamp, out T before, out T after, out int afterIndex, out double t)
        {
            before = after = default;
            afterIndex = -1;
            t = 0;
            for (int i = 1; i < history.Count; i++)
            {
                double start = history.Keys[i - 1], end = history.Keys[i];
                if (timestamp < start || timestamp > end)
                    continue;
                before = history.Values[i - 1];
                after = history.Values[i];
                afterIndex = i;
                t = end > start ? (timestamp - start) / (end - start) : 0;
                return true;
            }
            return false;
        }
    }
}
