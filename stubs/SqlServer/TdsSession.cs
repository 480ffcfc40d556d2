// Part of the SQL Server stand-in (see Program.cs): one client connection speaking TDS 7.4.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    internal sealed class TdsSession
    {
        private const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
        private const ushort SpExecuteSql = 10;

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly Options _options;
        private int _packetSize = 4096;
        private string _loginDatabase;
        private Executor _executor;

        public TdsSession(TcpClient client, Options options)
        {
            _client = client;
            _stream = client.GetStream();
            _options = options;
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] data;
                while ((data = ReadMessage(out type, out status)) != null)
                {
                    // RESETCONNECTION (0x08) or RESETCONNECTIONSKIPTRAN (0x10): a pooled connection is handed out again.
                    if ((status & 0x18) != 0 && _executor != null) _executor.Reset(_loginDatabase, (status & 0x10) != 0);
                    switch (type)
                    {
                        case PreLogin: SendPreLoginResponse(); break;
                        case Login7: if (!Login(new TdsReader(data))) return; break;
                        case SqlBatch: Batch(new TdsReader(data)); break;
                        case Rpc: RemoteProcedureCall(new TdsReader(data)); break;
                        case TransactionManager: Transaction(new TdsReader(data)); break;
                        case Attention:
                            var w = new TdsWriter();
                            w.Done(TdsWriter.DoneToken, TdsWriter.DoneAttention, 0, 0);
                            Send(w);
                            break;
                        default:
                            Console.Error.WriteLine($"sqlserver: unhandled packet type {type}");
                            return;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("sqlserver: " + e);
            }
            finally
            {
                _executor?.Dispose();
                _client.Dispose();
            }
        }

        private void SendPreLoginResponse()
        {
            // Options: VERSION, ENCRYPTION = NOT_SUP (no TLS at all), INSTOPT, THREADID, MARS off; then the terminator.
            var options = new (byte token, byte[] data)[]
            {
                (0, new byte[] { 13, 0, 0x0F, 0xA1, 0, 0 }),
                (1, new byte[] { 2 }),
                (2, new byte[] { 0 }),
                (3, new byte[0]),
                (4, new byte[] { 0 }),
            };
            var w = new TdsWriter();
            var offset = options.Length * 5 + 1;
            foreach (var (token, data) in options)
            {
                w.U8(token);
                w.U16BE((ushort)offset);
                w.U16BE((ushort)data.Length);
                offset += data.Length;
            }
            w.U8(0xFF);
            foreach (var (_, data) in options) w.Bytes(data);
            Send(w);
        }

        private bool Login(TdsReader r)
        {
            var data = r.Data;
            var packetSize = (int)BitConverter.ToUInt32(data, 8);
            string Field(int at) => Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);
            var user = Field(40);
            var passwordBytes = new byte[BitConverter.ToUInt16(data, 46) * 2];
            Array.Copy(data, BitConverter.ToUInt16(data, 44), passwordBytes, 0, passwordBytes.Length);
            for (var i = 0; i < passwordBytes.Length; i++)
            {
                var b = (byte)(passwordBytes[i] ^ 0xA5);
                passwordBytes[i] = (byte)((b << 4) | (b >> 4));
            }
            var password = Encoding.Unicode.GetString(passwordBytes);
            var database = Field(68);
            if (string.IsNullOrEmpty(database)) database = "master";

            var w = new TdsWriter();
            // Only SQL Server authentication is checked, against the configured user table; a
            // login carrying integrated (SSPI) credentials has no matching user here and fails,
            // whereas SQL Server accepts such logins.
            if (!_options.Users.TryGetValue(user, out var expected) || expected != password)
            {
                Console.Error.WriteLine($"sqlserver: login failed for user '{user}'");
                w.Error(18456, 1, 14, $"Login failed for user '{user}'.");
                w.Done(TdsWriter.DoneToken, TdsWriter.DoneError, 0, 0);
                Send(w);
                return false;
            }
            try
            {
                _executor = new Executor(_options, database);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"sqlserver: cannot open database '{database}': {e.Message}");
                w.Error(4060, 1, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
                w.Done(TdsWriter.DoneToken, TdsWriter.DoneError, 0, 0);
                Send(w);
                return false;
            }
            _loginDatabase = database;
            if (packetSize >= 512 && packetSize <= 32767) _packetSize = packetSize;

            w.EnvChange(1, database, "master");
            w.EnvChangeBytes(7, TdsWriter.Collation, new byte[0]);
            w.EnvChange(2, "us_english", "");
            w.EnvChange(4, _packetSize.ToString(), "4096");
            // LOGINACK: interface T-SQL, TDS 7.4, program name and version 13.0.4001 (SQL Server 2016).
            var name = "Microsoft SQL Server";
            w.U8(0xAD);
            w.U16((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
            w.U8(1);
            w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.BVarChar(name);
            w.Bytes(new byte[] { 13, 0, 0x0F, 0xA1 });
            w.Done(TdsWriter.DoneToken, 0, 0, 0);
            Send(w);
            return true;
        }

        private void Batch(TdsReader r)
        {
            r.SkipAllHeaders();
            var sql = Encoding.Unicode.GetString(r.Data, r.Position, r.Data.Length - r.Position);
            var w = new TdsWriter();
            _executor.RunBatch(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), w, false);
            Send(w);
        }

        private void RemoteProcedureCall(TdsReader r)
        {
            r.SkipAllHeaders();
            var w = new TdsWriter();
            var nameLength = r.U16();
            var proc = nameLength == 0xFFFF ? null : r.Unicode(nameLength);
            var procId = nameLength == 0xFFFF ? r.U16() : (ushort)0;
            r.U16(); // option flags
            var values = new List<(string name, object value)>();
            while (r.Position < r.Data.Length && r.Data[r.Position] != 0x80 && r.Data[r.Position] != 0xFF)
            {
                var name = r.Unicode(r.U8());
                r.U8(); // status flags
                values.Add((name, TdsTypes.ReadParameter(r)));
            }
            // Only sp_executesql, by name or by procedure id 10, is run; every other procedure,
            // sp_prepare and sp_execute included, gets error 2812, where SQL Server would run it.
            if (procId != SpExecuteSql && !string.Equals(proc, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine($"sqlserver: unhandled procedure {proc ?? procId.ToString()}");
                w.Error(2812, 62, 16, $"Could not find stored procedure '{proc ?? procId.ToString()}'.");
                w.Done(TdsWriter.DoneProcToken, TdsWriter.DoneError, 0, 0);
                Send(w);
                return;
            }
            // sp_executesql: the statement, the parameter declarations, then the parameters themselves.
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (var i = 2; i < values.Count; i++) parameters[values[i].name] = values[i].value;
            _executor.RunBatch((string)values[0].value, parameters, w, true);
            Send(w);
        }

        private void Transaction(TdsReader r)
        {
            r.SkipAllHeaders();
            var request = r.U16();
            var w = new TdsWriter();
            try
            {
                switch (request)
                {
                    case 5: // begin
                        // The isolation level byte is read and ignored, whereas SQL Server applies
                        // it to the new transaction.
                        r.U8();
                        r.Unicode(r.U8());
                        w.EnvChangeBytes(8, BitConverter.GetBytes(_executor.Begin()), new byte[0]);
                        break;
                    case 7: // commit
                    case 8: // rollback
                        var name = r.Unicode(r.U8());
                        var descriptor = request == 7 ? _executor.Commit() : _executor.Rollback(name);
                        if (descriptor != 0) w.EnvChangeBytes(request == 7 ? (byte)9 : (byte)10, new byte[0], BitConverter.GetBytes(descriptor));
                        break;
                    case 9: // save
                        _executor.Save(r.Unicode(r.U8()));
                        break;
                    // Distributed transaction requests such as propagating or promoting a
                    // transaction are refused here with error 50000, while SQL Server supports
                    // them.
                    default:
                        throw new TdsError(50000, $"Transaction manager request {request} is not supported.");
                }
                w.Done(TdsWriter.DoneToken, 0, 0, 0);
            }
            catch (TdsError e)
            {
                Console.Error.WriteLine($"sqlserver: transaction request {request}: {e.Message}");
                w.Error(e.Number, 1, 16, e.Message);
                w.Done(TdsWriter.DoneToken, TdsWriter.DoneError, 0, 0);
            }
            Send(w);
        }

        private byte[] ReadMessage(out byte type, out byte status)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = status = 0;
            var first = true;
            while (true)
            {
                if (!ReadExactly(header, 8)) return null;
                if (first)
                {
                    type = header[0];
                    status = header[1];
                    first = false;
                }
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(body, body.Length)) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            var read = 0;
            while (read < count)
            {
                var n = _stream.Read(buffer, read, count - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        private void Send(TdsWriter w)
        {
            var payload = w.ToArray();
            var offset = 0;
            byte packetId = 1;
            var output = new MemoryStream();
            do
            {
                var length = Math.Min(_packetSize - 8, payload.Length - offset);
                var last = offset + length >= payload.Length;
                // Each reply packet header carries one fixed session id, unlike SQL Server, which
                // puts the connection's own session id there.
                output.Write(new byte[] { Reply, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0x33, packetId++, 0 }, 0, 8);
                output.Write(payload, offset, length);
                offset += length;
            } while (offset < payload.Length);
            _stream.Write(output.GetBuffer(), 0, (int)output.Length);
        }
    }
}
