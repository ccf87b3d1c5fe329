// Stand-in for the session layer's packet reader/writer (Microsoft.Xna.Framework.Net): little-endian BinaryReader/Writer
// with the layer's extra pairs (half floats, RGB colours, size-prefixed strings).
using System;
using System.IO;
using System.Text;

namespace Microsoft.Xna.Framework.Net
{
    public class PacketWriter : BinaryWriter
    {
        public PacketWriter() : base(new MemoryStream()) { }

        /// <summary>Bytes written since the last send.</summary>
        public int Position { get { return (int)BaseStream.Position; } }

        public void Write(Vector2 v) { Write(v.X); Write(v.Y); }
        public void WriteByte(byte v) { Write(v); }
        public void WriteBool(bool v) { Write(v); }
        public void WriteInt16(short v) { Write(v); }
        public void WriteInt32(int v) { Write(v); }
        public void WriteUInt16(ushort v) { Write(v); }
        public void WriteSingle(float v) { Write(v); }
        public void WriteHalfSingle(float v) { Write((Half)v); }
        public void WriteVector2(Vector2 v) { Write(v); }
        public void WriteSolidColor(Color c) { Write(c.R); Write(c.G); Write(c.B); }

        public void WriteStringPrefixSize(string s, Encoding encoding)
        {
            byte[] b = encoding.GetBytes(s ?? "");
            Write((ushort)b.Length);
            Write(b);
        }

        /// <summary>Takes the written bytes and empties the writer (a send does this).</summary>
        internal byte[] TakeData()
        {
            var ms = (MemoryStream)BaseStream;
            Flush();
            byte[] data = ms.ToArray();
            ms.SetLength(0);
            return data;
        }
    }

    public class PacketReader : BinaryReader
    {
        public PacketReader() : base(new MemoryStream()) { }

        public int Length { get { return (int)BaseStream.Length; } }
        /// <summary>
        /// Read-only in this stub, unlike XNA's PacketReader.Position, which can also be set to
        /// seek within the packet.
        /// </summary>
        public int Position { get { return (int)BaseStream.Position; } }

        public float ReadSingleFromHalfSingle() { return (float)ReadHalf(); }
        public Vector2 ReadVector2() { return new Vector2(ReadSingle(), ReadSingle()); }
        public Color ReadSolidColor() { return new Color(ReadByte(), ReadByte(), ReadByte()); }

        public string ReadStringPrefixedWithSize(Encoding encoding)
        {
            return encoding.GetString(ReadBytes(ReadUInt16()));
        }

        internal void SetData(byte[] data)
        {
            var ms = (MemoryStream)BaseStream;
            ms.SetLength(0);
            ms.Write(data, 0, data.Length);
            ms.Position = 0;
        }
    }
}
