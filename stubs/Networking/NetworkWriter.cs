// Stand-in for UNet's NetworkWriter and NetworkReader (UnityEngine.Networking): little-endian primitives, packed
// uint32, Vector3 and Quaternion, and the message frame (payload size, message type, payload).
using System;
using System.Buffers.Binary;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        private byte[] buffer = new byte[64];
        private int position;
        private int messageStart;

        public short Position => (short)position;

        public byte[] AsArray() => buffer;

        public byte[] ToArray() => buffer.AsSpan(0, position).ToArray();

        private Span<byte> Take(int count)
        {
            if (position + count > buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, position + count));
            Span<byte> span = buffer.AsSpan(position, count);
            position += count;
            return span;
        }

        public void Write(byte value) => Take(1)[0] = value;
        public void Write(bool value) => Write((byte)(value ? 1 : 0));
        public void Write(short value) => BinaryPrimitives.WriteInt16LittleEndian(Take(2), value);
        public void Write(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), value);
        public void Write(int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
        public void Write(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), value);
        public void Write(float value) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), value);
        public void Write(double value) => BinaryPrimitives.WriteDoubleLittleEndian(Take(8), value);

        public void Write(Vector3 value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }

        public void Write(Quaternion value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
            Write(value.w);
        }

        /// <summary>UNet's variable-length encoding: 1 byte up to 240, growing to 5 bytes for the largest values.</summary>
        public void WritePackedUInt32(uint value)
        {
            if (value <= 240)
            {
                Write((byte)value);
            }
            else if (value <= 2287)
            {
                Write((byte)((value - 240) / 256 + 241));
                Write((byte)((value - 240) % 256));
            }
            else if (value <= 67823)
            {
                Write((byte)249);
                Write((byte)((value - 2288) / 256));
                Write((byte)((value - 2288) % 256));
            }
            else
            {
                // Every value above 67823 gets marker 250 and four little-endian bytes, e.g. 70000
                // as 250 then 112, 17, 1, 0; UNet writes 250 with three bytes up to 16777215 and
                // 251 with four beyond, so such values differ from UNet on the wire, though this
                // writer and ReadPackedUInt32 agree.
                Write((byte)250);
                Write(value);
            }
        }

        /// <summary>Starts a frame: two bytes of payload size, filled by FinishMessage, then the message type.</summary>
        public void StartMessage(short msgType)
        {
            messageStart = position;
            Write((ushort)0);
            Write(msgType);
        }

        public void FinishMessage() =>
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(messageStart), (ushort)(position - messageStart - 4));
    }

    public class NetworkReader
    {
        private readonly byte[] buffer;

        public NetworkReader(byte[] buffer)
        {
            this.buffer = buffer;
        }

        public int Position { get; private set; }
        public int Length => buffer.Length;

        private ReadOnlySpan<byte> Take(int count)
        {
            if (Position + count > buffer.Length) throw new IndexOutOfRangeException("NetworkReader read past the end of the message");
            ReadOnlySpan<byte> span = buffer.AsSpan(Position, count);
            Position += count;
            return span;
        }

        public byte ReadByte() => Take(1)[0];
        public bool ReadBoolean() => ReadByte() != 0;
        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public double ReadDouble() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

        public uint ReadPackedUInt32()
        {
            byte a0 = ReadByte();
            if (a0 <= 240) return a0;
            if (a0 <= 248) return 240 + 256 * (uint)(a0 - 241) + ReadByte();
            if (a0 == 249) return 2288 + 256 * (uint)ReadByte() + ReadByte();
            return ReadUInt32();
        }
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public sealed class NetworkMessage
    {
        public NetworkConnection conn;
        /// <summary>Covers this message's payload only.</summary>
        public NetworkReader reader;

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            TMsg msg = new TMsg();
            msg.Deserialize(reader);
            return msg;
        }
    }
}
