// Stand-in for SQL Server (stubs/SqlServer): reading and writing TDS message bodies.
// TdsReader reads requests: ALL_HEADERS, UTF-16 text, and RPC parameters (TYPE_INFO and values of the types the
// client sends with AddWithValue: INTN, BITN, FLTN, DATETIMN, DECIMALN, GUID, NVARCHAR and VARBINARY, including PLP
// (max) values, and NTEXT for a long statement). TdsWriter builds replies.
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    class TypeInfo
    {
        public byte Type;
        public int Length;
        public byte Precision;
        public byte Scale;
        public bool Plp;
    }

    class TdsReader
    {
        readonly byte[] _data;
        int _pos;
        static readonly DateTime SqlBaseDate = new DateTime(1900, 1, 1);

        public TdsReader(byte[] data)
        {
            _data = data;
        }

        public bool End { get { return _pos >= _data.Length; } }

        public byte Peek()
        {
            return _data[_pos];
        }

        public byte Byte()
        {
            return _data[_pos++];
        }

        public int UShort()
        {
            int v = BitConverter.ToUInt16(_data, _pos);
            _pos += 2;
            return v;
        }

        public int Int()
        {
            int v = BitConverter.ToInt32(_data, _pos);
            _pos += 4;
            return v;
        }

        public byte[] Bytes(int n)
        {
            var b = new byte[n];
            Buffer.BlockCopy(_data, _pos, b, 0, n);
            _pos += n;
            return b;
        }

        public void SkipAllHeaders()
        {
            // Headers such as the transaction descriptor are skipped unread here; SQL Server reads
            // them.
            if (_data.Length >= 4)
            {
                int total = BitConverter.ToInt32(_data, 0);
                if (total >= 4 && total <= _data.Length) _pos = total;
            }
        }

        public string Unicode(int chars)
        {
            string s = Encoding.Unicode.GetString(_data, _pos, chars * 2);
            _pos += chars * 2;
            return s;
        }

        public string UnicodeAt(int offset, int chars)
        {
            return Encoding.Unicode.GetString(_data, offset, chars * 2);
        }

        public string UnicodeRest()
        {
            return Unicode((_data.Length - _pos) / 2);
        }

        public string BVarChar()
        {
            return Unicode(Byte());
        }

        public TypeInfo TypeInfo()
        {
            var t = new TypeInfo { Type = Byte() };
            switch (t.Type)
            {
                case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6F:  // uniqueidentifier, int/bigint/smallint/tinyint, bit, float/real, datetime
                    t.Length = Byte();
                    break;
                case 0x6A: case 0x6C:                               // decimal, numeric
                    t.Length = Byte();
                    t.Precision = Byte();
                    t.Scale = Byte();
                    break;
                case 0xA5:                                          // varbinary
                    t.Length = UShort();
                    t.Plp = t.Length == 0xFFFF;
                    break;
                case 0xE7:                                          // nvarchar
                    t.Length = UShort();
                    t.Plp = t.Length == 0xFFFF;
                    Bytes(5);
                    break;
                case 0x63:                                          // ntext (a long statement of sp_executesql)
                    t.Length = Int();
                    Bytes(5);
                    break;
                default:
                    // Other parameter types, such as varchar, char, nchar or datetime2, fail here
                    // with 8016; SQL Server accepts them.
                    throw new SqlError(8016, "The parameter type 0x" + t.Type.ToString("X2") + " is not supported by this stand-in.");
            }
            return t;
        }

        /// <summary>A parameter value as a .NET value (null for NULL).</summary>
        public object Value(TypeInfo t)
        {
            byte[] b;
            switch (t.Type)
            {
                case 0xA5: case 0xE7:
                    if (t.Plp)
                    {
                        b = Plp();
                    }
                    else
                    {
                        int n = UShort();
                        b = n == 0xFFFF ? null : Bytes(n);
                    }
                    break;
                case 0x63:
                    int len = Int();
                    b = len == -1 ? null : Bytes(len);
                    break;
                default:
                    int count = Byte();
                    b = count == 0 ? null : Bytes(count);
                    break;
            }
            if (b == null) return null;
            switch (t.Type)
            {
                case 0x68: return b[0] != 0;
                case 0x26:
                    switch (b.Length)
                    {
                        case 1: return b[0];
                        case 2: return BitConverter.ToInt16(b, 0);
                        case 4: return BitConverter.ToInt32(b, 0);
                        default: return BitConverter.ToInt64(b, 0);
                    }
                case 0x6D: return b.Length == 4 ? (object)BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                case 0x6F:
                    if (b.Length == 4) return SqlBaseDate.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                    return SqlBaseDate.AddDays(BitConverter.ToInt32(b, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * (TimeSpan.TicksPerSecond / 300.0)));
                case 0x6A: case 0x6C:
                    var mag = new byte[12];
                    // Only 12 bytes of magnitude are kept, the range of a .NET decimal, so the
                    // high bytes of larger values are dropped here; SQL Server keeps all 38
                    // digits.
                    Buffer.BlockCopy(b, 1, mag, 0, Math.Min(12, b.Length - 1));
                    return new decimal(BitConverter.ToInt32(mag, 0), BitConverter.ToInt32(mag, 4), BitConverter.ToInt32(mag, 8), b[0] == 0, t.Scale);
                case 0x24: return new Guid(b);
                case 0xE7: case 0x63: return Encoding.Unicode.GetString(b);
                default: return b;
            }
        }

        byte[] Plp()
        {
            ulong total = BitConverter.ToUInt64(_data, _pos);
            _pos += 8;
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            while (true)
            {
                int chunk = Int();
                if (chunk == 0) return ms.ToArray();
                ms.Write(_data, _pos, chunk);
                _pos += chunk;
            }
        }
    }

    class TdsWriter
    {
        readonly MemoryStream _ms = new MemoryStream();

        public int Length { get { return (int)_ms.Length; } }

        public byte[] ToArray()
        {
            return _ms.ToArray();
        }

        public void Byte(byte b)
        {
            _ms.WriteByte(b);
        }

        public void Bytes(byte[] b)
        {
            _ms.Write(b, 0, b.Length);
        }

        public void UShort(int v)
        {
            Byte((byte)v);
            Byte((byte)(v >> 8));
        }

        public void UShortBE(int v)
        {
            Byte((byte)(v >> 8));
            Byte((byte)v);
        }

        public void Int(int v)
        {
            Bytes(BitConverter.GetBytes(v));
        }

        public void Long(long v)
        {
            Bytes(BitConverter.GetBytes(v));
        }

        public void BVarChar(string s)
        {
            Byte((byte)s.Length);
            Bytes(Encoding.Unicode.GetBytes(s));
        }

        public void UsVarChar(string s)
        {
            if (s.Length > 4000) s = s.Substring(0, 4000);
            UShort(s.Length);
            Bytes(Encoding.Unicode.GetBytes(s));
        }

        public void BVarByte(byte[] b)
        {
            Byte((byte)b.Length);
            Bytes(b);
        }

        /// <summary>A PLP (max) value: total length, one chunk, terminator; null as 0xFFFFFFFFFFFFFFFF.</summary>
        public void Plp(byte[] b)
        {
            if (b == null)
            {
                Long(-1);
                return;
            }
            Long(b.Length);
            if (b.Length > 0)
            {
                Int(b.Length);
                Bytes(b);
            }
            Int(0);
        }
    }
}
