// Stand-in for UNet's NetworkWriter and NetworkReader (the engine can't be had here): a real little-endian byte encoding, varint packed uints, GameObjects by net id.
using System;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        private byte[] buffer = new byte[64];
        private int length;

        public int Position => length;

        public byte[] ToArray()
        {
            var bytes = new byte[length];
            Array.Copy(buffer, bytes, length);
            return bytes;
        }

        public void Write(byte value)
        {
            if (length == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
            buffer[length++] = value;
        }

        public void Write(sbyte value) => Write((byte)value);

        public void Write(bool value) => Write((byte)(value ? 1 : 0));

        public void Write(float value)
        {
            uint bits = (uint)BitConverter.SingleToInt32Bits(value);
            for (int i = 0; i < 4; i++) Write((byte)(bits >> (8 * i)));
        }

        public void Write(Vector3 value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }

        // By net id; null, or an object without a NetworkIdentity, is written as 0 and read back as null.
        public void Write(GameObject value)
        {
            var identity = value ? value.GetComponent<NetworkIdentity>() : null;
            WritePackedUInt32(identity ? identity.netId.Value : 0u);
        }

        // A varint: 7 bits a byte, low bits first, the high bit set while more bytes follow.
        public void WritePackedUInt32(uint value)
        {
            while (value >= 0x80u)
            {
                Write((byte)(value | 0x80u));
                value >>= 7;
            }
            Write((byte)value);
        }
    }

    public class NetworkReader
    {
        private readonly byte[] buffer;
        private int position;

        public NetworkReader(byte[] buffer)
        {
            this.buffer = buffer ?? Array.Empty<byte>();
        }

        public int Position => position;

        public int Length => buffer.Length;

        public byte ReadByte()
        {
            if (position >= buffer.Length)
                throw new IndexOutOfRangeException("NetworkReader: read past the end (" + buffer.Length + " bytes)");
            return buffer[position++];
        }

        public sbyte ReadSByte() => (sbyte)ReadByte();

        public bool ReadBoolean() => ReadByte() != 0;

        public float ReadSingle()
        {
            uint bits = 0;
            for (int i = 0; i < 4; i++) bits |= (uint)ReadByte() << (8 * i);
            return BitConverter.Int32BitsToSingle((int)bits);
        }

        public Vector3 ReadVector3()
        {
            float x = ReadSingle(), y = ReadSingle(), z = ReadSingle();
            return new Vector3(x, y, z);
        }

        // The live object with that net id, or null (0, or an object gone meanwhile).
        public GameObject ReadGameObject()
        {
            var identity = NetworkIdentity.Find(ReadPackedUInt32());
            return identity ? identity.gameObject : null;
        }

        public uint ReadPackedUInt32()
        {
            uint value = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                byte b = ReadByte();
                value |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return value;
            }
            throw new FormatException("NetworkReader: packed uint longer than 5 bytes");
        }
    }
}
