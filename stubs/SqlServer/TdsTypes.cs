// Part of the SQL Server stand-in (see Program.cs): TDS token writing, parameter reading and column types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A failure answered with an ERROR token carrying SQL Server's number.</summary>
    internal sealed class TdsError : Exception
    {
        public readonly int Number;

        public TdsError(int number, string message) : base(message)
        {
            Number = number;
        }
    }

    internal sealed class TdsReader
    {
        public readonly byte[] Data;
        public int Position;

        public TdsReader(byte[] data)
        {
            Data = data;
        }

        public byte U8() => Data[Position++];
        public ushort U16() { var v = BitConverter.ToUInt16(Data, Position); Position += 2; return v; }
        public uint U32() { var v = BitConverter.ToUInt32(Data, Position); Position += 4; return v; }
        public ulong U64() { var v = BitConverter.ToUInt64(Data, Position); Position += 8; return v; }
        public byte[] Bytes(int n) { var v = new byte[n]; Array.Copy(Data, Position, v, 0, n); Position += n; return v; }
        public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

        /// <summary>ALL_HEADERS (transaction descriptor, outstanding requests) precedes batches, RPCs and TM requests.</summary>
        public void SkipAllHeaders() => Position += (int)BitConverter.ToUInt32(Data, Position);
    }

    internal sealed class TdsWriter
    {
        public const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        // SQL_Latin1_General_CP1_CI_AS: LCID 1033, case- and accent-insensitive flags, sort id 52.
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream _out = new MemoryStream();

        public byte[] ToArray() => _out.ToArray();
        public void U8(byte v) => _out.WriteByte(v);
        public void Bytes(byte[] v) => _out.Write(v, 0, v.Length);
        public void U16(ushort v) => Bytes(BitConverter.GetBytes(v));
        public void U16BE(ushort v) { U8((byte)(v >> 8)); U8((byte)v); }
        public void I32(int v) => Bytes(BitConverter.GetBytes(v));
        public void U32(uint v) => Bytes(BitConverter.GetBytes(v));
        public void U64(ulong v) => Bytes(BitConverter.GetBytes(v));
        public void BVarChar(string s) { U8((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { U16((ushort)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            U8(0xE3);
            U16((ushort)(3 + (newValue.Length + oldValue.Length) * 2));
            U8(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
        {
            U8(0xE3);
            U16((ushort)(3 + newValue.Length + oldValue.Length));
            U8(type);
            U8((byte)newValue.Length);
            Bytes(newValue);
            U8((byte)oldValue.Length);
            Bytes(oldValue);
        }

        public void Error(int number, byte state, byte severity, string message)
        {
            // The server name is fixed, the procedure name is empty and the line number is always
            // 1, unlike SQL Server, which reports its own name and the procedure and line where
            // the error arose.
            const string server = "127.0.0.1";
            U8(0xAA);
            U16((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            I32(number);
            U8(state);
            U8(severity);
            UsVarChar(message);
            BVarChar(server);
            BVarChar("");
            I32(1);
        }

        public void Done(byte token, ushort status, ushort command, long count)
        {
            U8(token);
            U16(status);
            U16(command);
            U64((ulong)count);
        }

        public void ReturnStatus(int value)
        {
            U8(0x79);
            I32(value);
        }

        public void ColumnMetadata(IList<Column> columns)
        {
            U8(0x81);
            U16((ushort)columns.Count);
            foreach (var c in columns)
            {
                U32(0);
                // Every column is described as nullable, whereas SQL Server marks NOT NULL columns
                // as such.
                U16(0x0001); // nullable
                TdsTypes.WriteTypeInfo(this, c);
                BVarChar(c.Name);
            }
        }

        public void Row(IList<Column> columns, object[] values)
        {
            U8(0xD1);
            for (var i = 0; i < columns.Count; i++) TdsTypes.WriteValue(this, columns[i], values[i]);
        }
    }

    internal enum SqlType { Int, BigInt, SmallInt, TinyInt, Bit, Float, DateTime, DateTime2, Date, Time, Guid, NVarChar, VarBinary }

    internal sealed class Column
    {
        public string Name;
        public SqlType Type;
        public bool Max;
    }

    internal static class TdsTypes
    {
        private static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);
        private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

        /// <summary>The SQL Server type of a declared column type (SQLite's decltype keeps the T-SQL name), or null.</summary>
        public static SqlType? FromDeclared(string declared)
        {
            if (string.IsNullOrEmpty(declared)) return null;
            var paren = declared.IndexOf('(');
            switch ((paren < 0 ? declared : declared.Substring(0, paren)).Trim().ToLowerInvariant())
            {
                case "int": return SqlType.Int;
                case "bigint": return SqlType.BigInt;
                case "smallint": return SqlType.SmallInt;
                case "tinyint": return SqlType.TinyInt;
                case "bit": return SqlType.Bit;
                // Exact numeric and money types are answered as float, so clients get a double
                // where SQL Server would send DECIMAL or MONEY.
                case "float": case "decimal": case "numeric": case "money": case "smallmoney": return SqlType.Float;
                case "datetime": case "smalldatetime": return SqlType.DateTime;
                // A datetimeoffset column is sent as datetime2 without its offset, unlike SQL
                // Server.
                case "datetime2": case "datetimeoffset": return SqlType.DateTime2;
                case "date": return SqlType.Date;
                case "time": return SqlType.Time;
                case "uniqueidentifier": return SqlType.Guid;
                // Single-byte character types and xml are all sent as nvarchar, where SQL Server
                // keeps each of their own types.
                case "nvarchar": case "varchar": case "nchar": case "char": case "ntext": case "text": case "sysname": case "xml": return SqlType.NVarChar;
                case "varbinary": case "binary": case "image": case "rowversion": case "timestamp": return SqlType.VarBinary;
                default: return null; // SQLite's own names (INTEGER, REAL, TEXT, BLOB): typed by value
            }
        }

        /// <summary>Types a column SQLite couldn't type from its declaration, by the values it holds.</summary>
        public static SqlType FromValues(List<object[]> rows, int ordinal)
        {
            SqlType? type = null;
            foreach (var row in rows)
            {
                switch (row[ordinal])
                {
                    case long l: type = l < int.MinValue || l > int.MaxValue || type == SqlType.BigInt ? SqlType.BigInt : SqlType.Int; break;
                    case double _: return SqlType.Float;
                    case string _: return SqlType.NVarChar;
                    case byte[] _: return SqlType.VarBinary;
                }
            }
            return type ?? SqlType.NVarChar;
        }

        public static void WriteTypeInfo(TdsWriter w, Column c)
        {
            switch (c.Type)
            {
                case SqlType.Int: w.U8(0x26); w.U8(4); break;
                case SqlType.BigInt: w.U8(0x26); w.U8(8); break;
                case SqlType.SmallInt: w.U8(0x26); w.U8(2); break;
                case SqlType.TinyInt: w.U8(0x26); w.U8(1); break;
                case SqlType.Bit: w.U8(0x68); w.U8(1); break;
                case SqlType.Float: w.U8(0x6D); w.U8(8); break;
                case SqlType.DateTime: w.U8(0x6F); w.U8(8); break;
                // datetime2 and time are always sent with scale 7, whatever scale the column
                // declares, unlike SQL Server.
                case SqlType.DateTime2: w.U8(0x2A); w.U8(7); break;
                case SqlType.Date: w.U8(0x28); break;
                case SqlType.Time: w.U8(0x29); w.U8(7); break;
                case SqlType.Guid: w.U8(0x24); w.U8(16); break;
                // Non-max nvarchar and varbinary columns always declare 8000 bytes rather than the
                // declared length that SQL Server reports.
                case SqlType.NVarChar: w.U8(0xE7); w.U16(c.Max ? (ushort)0xFFFF : (ushort)8000); w.Bytes(TdsWriter.Collation); break;
                case SqlType.VarBinary: w.U8(0xA5); w.U16(c.Max ? (ushort)0xFFFF : (ushort)8000); break;
            }
        }

        public static void WriteValue(TdsWriter w, Column c, object value)
        {
            if (value == null || value is DBNull)
            {
                if (c.Type == SqlType.NVarChar || c.Type == SqlType.VarBinary)
                {
                    if (c.Max) w.U64(ulong.MaxValue);
                    else w.U16(0xFFFF);
                }
                else w.U8(0);
                return;
            }
            var inv = CultureInfo.InvariantCulture;
            switch (c.Type)
            {
                case SqlType.Int: w.U8(4); w.I32((int)Convert.ToInt64(value, inv)); break;
                case SqlType.BigInt: w.U8(8); w.U64((ulong)Convert.ToInt64(value, inv)); break;
                case SqlType.SmallInt: w.U8(2); w.U16((ushort)Convert.ToInt64(value, inv)); break;
                case SqlType.TinyInt: w.U8(1); w.U8((byte)Convert.ToInt64(value, inv)); break;
                case SqlType.Bit: w.U8(1); w.U8(Convert.ToDouble(value, inv) != 0 ? (byte)1 : (byte)0); break;
                case SqlType.Float: w.U8(8); w.Bytes(BitConverter.GetBytes(Convert.ToDouble(value, inv))); break;
                case SqlType.DateTime:
                    var d = ParseDateTime(value);
                    var ticks = (uint)Math.Min(Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3), 25919999);
                    w.U8(8);
                    w.I32((d.Date - Epoch1900).Days);
                    w.U32(ticks);
                    break;
                case SqlType.DateTime2:
                    var d2 = ParseDateTime(value);
                    w.U8(8);
                    w.Bytes(LittleEndian(d2.TimeOfDay.Ticks, 5));
                    w.Bytes(LittleEndian(d2.Date.Ticks / TimeSpan.TicksPerDay, 3));
                    break;
                case SqlType.Date:
                    w.U8(3);
                    w.Bytes(LittleEndian(ParseDateTime(value).Date.Ticks / TimeSpan.TicksPerDay, 3));
                    break;
                case SqlType.Time:
                    w.U8(5);
                    w.Bytes(LittleEndian(TimeSpan.Parse(Convert.ToString(value, inv), inv).Ticks, 5));
                    break;
                case SqlType.Guid:
                    w.U8(16);
                    w.Bytes(value is byte[] raw ? raw : Guid.Parse(Convert.ToString(value, inv)).ToByteArray());
                    break;
                case SqlType.NVarChar:
                    WriteVariable(w, c.Max, Encoding.Unicode.GetBytes(value is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(value, inv)));
                    break;
                case SqlType.VarBinary:
                    WriteVariable(w, c.Max, value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, inv)));
                    break;
            }
        }

        private static void WriteVariable(TdsWriter w, bool max, byte[] bytes)
        {
            if (!max)
            {
                w.U16((ushort)bytes.Length);
                w.Bytes(bytes);
                return;
            }
            // PLP: total length, one chunk, terminator.
            w.U64((ulong)bytes.Length);
            if (bytes.Length > 0)
            {
                w.U32((uint)bytes.Length);
                w.Bytes(bytes);
            }
            w.U32(0);
        }

        private static DateTime ParseDateTime(object value) =>
            DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);

        private static byte[] LittleEndian(long value, int length)
        {
            var bytes = new byte[length];
            for (var i = 0; i < length; i++) bytes[i] = (byte)(value >> (8 * i));
            return bytes;
        }

        private static long FromLittleEndian(byte[] bytes, int offset, int length)
        {
            long value = 0;
            for (var i = length - 1; i >= 0; i--) value = (value << 8) | bytes[offset + i];
            return value;
        }

        /// <summary>Reads one RPC parameter (TYPE_INFO and value) as the value handed to SQLite.</summary>
        public static object ReadParameter(TdsReader r)
        {
            var type = r.U8();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: case 0x6E: // INTN BITN FLTN DATETIMN GUIDN MONEYN
                {
                    r.U8();
                    var length = r.U8();
                    if (length == 0) return null;
                    var b = r.Bytes(length);
                    switch (type)
                    {
                        case 0x26: return length == 1 ? b[0] : FromLittleEndian(b, 0, length) << (64 - 8 * length) >> (64 - 8 * length);
                        case 0x68: return (long)b[0];
                        case 0x6D: return length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                        case 0x24: return new Guid(b).ToString().ToUpperInvariant();
                        case 0x6E:
                            var money = length == 4 ? BitConverter.ToInt32(b, 0) : ((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4);
                            return money / 10000.0;
                        default:
                            var date = length == 4
                                ? Epoch1900.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2))
                                : Epoch1900.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
                            return date.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                    }
                }
                case 0x6A: case 0x6C: // DECIMALN NUMERICN
                {
                    r.U8();
                    r.U8();
                    var scale = r.U8();
                    var length = r.U8();
                    if (length == 0) return null;
                    var sign = r.U8();
                    var m = r.Bytes(length - 1);
                    var mag = new byte[16];
                    Array.Copy(m, mag, m.Length);
                    var d = new decimal(BitConverter.ToInt32(mag, 0), BitConverter.ToInt32(mag, 4), BitConverter.ToInt32(mag, 8), sign == 0, scale);
                    // Decimal and numeric values, like money above, become doubles, so digits
                    // beyond double precision are lost, where SQL Server keeps them exact.
                    return (double)d;
                }
                case 0x28: case 0x29: case 0x2A: case 0x2B: // DATEN TIMEN DATETIME2N DATETIMEOFFSETN
                {
                    var scale = type == 0x28 ? (byte)0 : r.U8();
                    var length = r.U8();
                    if (length == 0) return null;
                    var b = r.Bytes(length);
                    var timeLength = type == 0x28 ? 0 : (type == 0x29 ? length : length - (type == 0x2B ? 5 : 3));
                    var time = TimeSpan.FromTicks(FromLittleEndian(b, 0, timeLength) * (long)Math.Pow(10, 7 - scale));
                    if (type == 0x29) return time.ToString("c", CultureInfo.InvariantCulture);
                    var value = new DateTime(FromLittleEndian(b, timeLength, 3) * TimeSpan.TicksPerDay).Add(time);
                    // The UTC value is shifted by the offset and the offset itself is dropped,
                    // while SQL Server keeps a datetimeoffset together with its offset.
                    if (type == 0x2B) value = value.AddMinutes((short)BitConverter.ToUInt16(b, timeLength + 3));
                    return value.ToString(type == 0x28 ? "yyyy-MM-dd" : DateTimeFormat, CultureInfo.InvariantCulture);
                }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: // NVARCHAR NCHAR VARCHAR CHAR VARBINARY BINARY
                {
                    var maxLength = r.U16();
                    if (type != 0xA5 && type != 0xAD) r.Bytes(5);
                    byte[] bytes;
                    if (maxLength == 0xFFFF)
                    {
                        if (r.U64() == ulong.MaxValue) return null;
                        var plp = new MemoryStream();
                        uint chunk;
                        while ((chunk = r.U32()) != 0) plp.Write(r.Bytes((int)chunk), 0, (int)chunk);
                        bytes = plp.ToArray();
                    }
                    else
                    {
                        var length = r.U16();
                        if (length == 0xFFFF) return null;
                        bytes = r.Bytes(length);
                    }
                    return Decode(type, bytes);
                }
                case 0x63: case 0x23: case 0x22: // NTEXT TEXT IMAGE
                {
                    r.U32();
                    if (type != 0x22) r.Bytes(5);
                    var length = r.U32();
                    return length == uint.MaxValue ? null : Decode(type, r.Bytes((int)length));
                }
                default:
                    // Parameter types not listed, such as table-valued parameters or sql_variant,
                    // are refused with error 8016, while SQL Server accepts them.
                    throw new TdsError(8016, $"The parameter type 0x{type:X2} is not supported.");
            }
        }

        private static object Decode(byte type, byte[] bytes)
        {
            switch (type)
            {
                case 0xE7: case 0xEF: case 0x63: return Encoding.Unicode.GetString(bytes);
                // Single-byte strings are read as Latin-1 whatever collation the parameter
                // carries, whereas SQL Server decodes them by the collation's code page.
                case 0xA7: case 0xAF: case 0x23: return Encoding.Latin1.GetString(bytes);
                default: return bytes;
            }
        }
    }
}
