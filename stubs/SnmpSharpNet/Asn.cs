// Stand-in for the SnmpSharpNet library, which no registry here serves: BER values and varbinds,
// only the members that RenneVex calls, written from those callers and RFC 3416.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SnmpSharpNet
{
    public class SnmpException : Exception
    {
        public SnmpException(string message) : base(message) { }
    }

    // A BER value as received: its tag and its content octets.
    public class AsnType
    {
        public byte Type { get; protected set; }
        protected byte[] data;

        /// <summary>
        /// SnmpSharpNet's AsnType is abstract, with one subclass per type; in this stub, one class
        /// holds any tag's raw content and ToString decodes it by tag.
        /// </summary>
        public AsnType(byte type, byte[] data)
        {
            Type = type;
            this.data = data;
        }

        public override string ToString()
        {
            switch (Type)
            {
                case 0x02:
                    return Number(data, true).ToString();
                case 0x04:
                case 0x44:
                    if (data.All(b => b >= 0x20 || b == '\r' || b == '\n' || b == '\t'))
                        return Encoding.UTF8.GetString(data);
                    return BitConverter.ToString(data).Replace('-', ' ');
                case 0x06:
                    List<ulong> ids = new List<ulong>();
                    ulong id = 0;
                    foreach (byte b in data)
                    {
                        id = (id << 7) | (uint)(b & 0x7F);
                        if ((b & 0x80) != 0) continue;
                        if (ids.Count == 0) { ids.Add(Math.Min(id / 40, 2)); id -= ids[0] * 40; }
                        ids.Add(id);
                        id = 0;
                    }
                    return string.Join(".", ids);
                case 0x40:
                    return string.Join(".", data);
                case 0x41:
                case 0x42:
                case 0x43:
                case 0x46:
                    return ((ulong)Number(data, false)).ToString();
                default:
                    return SnmpConstants.GetTypeName(Type);
            }
        }

        // A big-endian two's complement (signed) or unsigned integer.
        internal static long Number(byte[] data, bool signed)
        {
            long v = signed && data.Length > 0 && (data[0] & 0x80) != 0 ? -1 : 0;
            foreach (byte b in data)
                v = (v << 8) | b;
            return v;
        }
    }

    public class OctetString : AsnType
    {
        public OctetString(byte[] data) : base(0x04, data) { }
        public OctetString(string value) : this(Encoding.UTF8.GetBytes(value)) { }

        public int Length { get { return data.Length; } }

        public byte[] ToArray() { return data; }

        public void Set(OctetString value) { data = (byte[])value.data.Clone(); }

        public override bool Equals(object obj)
        {
            OctetString other = obj as OctetString;
            return other != null && data.SequenceEqual(other.data);
        }

        public override int GetHashCode() { return ToString().GetHashCode(); }
    }

    public class Vb
    {
        /// <summary>
        /// Oid is a plain AsnType field here, whereas SnmpSharpNet's Vb exposes Oid as a property
        /// of its own Oid type.
        /// </summary>
        public AsnType Oid;
        public AsnType Value;
    }

    /// <summary>
    /// Only V2Trap is defined here, while SnmpSharpNet's PduType also lists Get, GetNext, Response,
    /// Set, GetBulk, Inform, Report and the v1 Trap.
    /// </summary>
    public enum PduType { V2Trap = 0xA7 }

    public class Pdu
    {
        public PduType Type;
        /// <summary>
        /// VbList is a List&lt;Vb&gt; here; SnmpSharpNet uses its VbCollection class instead.
        /// </summary>
        public List<Vb> VbList = new List<Vb>();
    }

    public static class SnmpConstants
    {
        public static string GetTypeName(byte type)
        {
            switch (type)
            {
                case 0x02: return "Integer32";
                case 0x04: return "OctetString";
                case 0x05: return "Null";
                case 0x06: return "ObjectId";
                case 0x40: return "IPAddress";
                case 0x41: return "Counter32";
                case 0x42: return "Gauge32";
                case 0x43: return "TimeTicks";
                case 0x44: return "Opaque";
                case 0x46: return "Counter64";
                case 0x80: return "noSuchObject";
                case 0x81: return "noSuchInstance";
                case 0x82: return "endOfMibView";
                default: return "Unknown";
            }
        }
    }

    // Reads BER tag-length-value items from a part of a buffer.
    internal class BerReader
    {
        private readonly byte[] buf;
        private readonly int end;
        public int Pos;

        public BerReader(byte[] buf, int pos, int end)
        {
            this.buf = buf;
            Pos = pos;
            this.end = end;
        }

        // Reads the given tag and a length; returns the length and leaves Pos at the content.
        public int Next(byte tag)
        {
            if (buf[Pos++] != tag)
                throw new SnmpException("Unexpected BER tag");
            int len = buf[Pos++];
            if (len > 0x80 && len <= 0x84)
            {
                int n = len & 0x7F;
                for (len = 0; n > 0; n--)
                    len = (len << 8) | buf[Pos++];
            }
            else if (len >= 0x80)
                throw new SnmpException("Unsupported BER length");
            if (len < 0 || Pos + len > end)
                throw new SnmpException("BER item longer than the packet");
            return len;
        }

        // Enters a constructed item with the given tag; returns where it ends.
        public int Enter(byte tag)
        {
            int len = Next(tag);
            return Pos + len;
        }

        public byte[] Bytes(byte tag)
        {
            byte[] v = new byte[Next(tag)];
            Array.Copy(buf, Pos, v, 0, v.Length);
            Pos += v.Length;
            return v;
        }

        public int Int()
        {
            return (int)AsnType.Number(Bytes(0x02), true);
        }

        public byte Peek() { return buf[Pos]; }

        public AsnType Value()
        {
            byte tag = Peek();
            byte[] v = Bytes(tag);
            return tag == 0x04 ? new OctetString(v) : new AsnType(tag, v);
        }
    }
}
