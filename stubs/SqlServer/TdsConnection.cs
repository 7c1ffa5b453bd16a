// Stand-in for SQL Server (stubs/SqlServer): one client connection, speaking TDS 7.4 (MS-TDS) to the depth
// that System.Data.SqlClient uses it: PRELOGIN (answered ENCRYPT_NOT_SUP: no TLS), LOGIN7 (any user and password;
// the Initial Catalog is opened), SQL batches, RPC sp_executesql with its parameters, transaction manager requests
// (begin, commit, rollback), attention, and the pool's connection reset. Replies carry ENVCHANGE (database,
// collation, language, packet size, transaction descriptors, reset ack), LOGINACK, COLMETADATA, ROW, DONE/DONEPROC/
// DONEINPROC, RETURNSTATUS and ERROR tokens. Result columns go out as INTN, BITN, DATETIMN, DECIMALN, FLTN,
// GUID, NVARCHAR(max) and VARBINARY(max).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    class TdsConnection
    {
        const byte PacketBatch = 1, PacketRpc = 3, PacketReply = 4, PacketAttention = 6, PacketTransaction = 14, PacketLogin = 16, PacketPrelogin = 18;
        const byte TokenEnvChange = 0xE3, TokenError = 0xAA, TokenLoginAck = 0xAD, TokenColMetadata = 0x81, TokenRow = 0xD1, TokenReturnStatus = 0x79;
        const byte TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        /// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, case-insensitive</summary>
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime SqlBaseDate = new DateTime(1900, 1, 1);

        readonly TcpClient _client;
        readonly Stream _stream;
        int _packetSize = 4096;
        readonly SqlSession _session = new SqlSession();
        DatabaseFile _loginDatabase;

        public TdsConnection(TcpClient client)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte[] message = ReadMessage(out byte type, out byte status);
                    if (message == null) return;
                    Handle(type, status, message);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("SqlServer stand-in: connection closed on " + e);
            }
            finally
            {
                _session.Dispose();
                _client.Close();
            }
        }

        // ------------------------------------------------------------
        // packets
        // ------------------------------------------------------------
        byte[] ReadMessage(out byte type, out byte status)
        {
            var header = new byte[8];
            type = status = 0;
            if (!ReadExact(header)) return null;
            type = header[0];
            status = header[1];
            var message = new MemoryStream();
            while (true)
            {
                var data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExact(data)) return null;
                message.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
                if (!ReadExact(header)) return null;
            }
        }

        bool ReadExact(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = _stream.Read(buffer, read, buffer.Length - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        void Send(TdsWriter reply)
        {
            byte[] data = reply.ToArray();
            int max = _packetSize - 8, offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(max, data.Length - offset);
                var packet = new byte[n + 8];
                packet[0] = PacketReply;
                packet[1] = (byte)(offset + n == data.Length ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = id++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                _stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < data.Length);
            _stream.Flush();
        }

        // ------------------------------------------------------------
        // requests
        // ------------------------------------------------------------
        void Handle(byte type, byte status, byte[] message)
        {
            var reply = new TdsWriter();
            if (type == PacketPrelogin)
            {
                Prelogin(reply);
                Send(reply);
                return;
            }
            if (type == PacketLogin)
            {
                if (!Login(message, reply))
                {
                    Send(reply);
                    _client.Close();
                    return;
                }
                Send(reply);
                return;
            }
            if (type == PacketAttention)
            {
                // Attention gets only the DONE acknowledgement; each request is answered in full
                // before the next message is read, so nothing is left running to cancel, as there
                // can be on SQL Server.
                Done(reply, TokenDone, DoneAttention, 0, 0);
                Send(reply);
                return;
            }
            var r = new TdsReader(message);
            r.SkipAllHeaders();
            try
            {
                if ((status & 0x18) != 0)
                {
                    // the pool hands the connection out again: RESETCONNECTION (0x08) or RESETCONNECTIONSKIPTRAN (0x10)
                    _session.Reset(_loginDatabase, (status & 0x10) != 0);
                    EnvChange(reply, new EnvChange { Type = 18, New = new byte[0], Old = new byte[0] });
                }
                switch (type)
                {
                    case PacketBatch:
                        Batch(r.UnicodeRest(), new List<Parameter>(), reply, false);
                        break;
                    case PacketRpc:
                        Rpc(r, reply);
                        break;
                    case PacketTransaction:
                        TransactionRequest(r, reply);
                        break;
                    default:
                        // Any other packet type, such as bulk load, ends in error 50000 here,
                        // where SQL Server handles it.
                        throw new SqlError(50000, "TDS packet type " + type + " is not supported by this stand-in.");
                }
            }
            catch (SqlError e)
            {
                Error(reply, e);
                Done(reply, type == PacketRpc ? TokenDoneProc : TokenDone, DoneError, 0, 0);
            }
            Send(reply);
        }

        /// <summary>
        /// The reply always says no encryption (ENCRYPT_NOT_SUP) and gives a fixed version,
        /// whatever the client asks for; SQL Server reports its own version and can offer or
        /// require TLS.
        /// </summary>
        void Prelogin(TdsWriter reply)
        {
            // options: VERSION, ENCRYPTION, INSTOPT, THREADID, MARS; each token, offset, length; then the data
            byte[][] data =
            {
                new byte[] { 14, 0, 0x03, 0xE8, 0, 0 },
                new byte[] { 0x02 },        // ENCRYPT_NOT_SUP
                new byte[] { 0x00 },
                new byte[0],
                new byte[] { 0x00 }
            };
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                reply.Byte((byte)i);
                reply.UShortBE(offset);
                reply.UShortBE(data[i].Length);
                offset += data[i].Length;
            }
            reply.Byte(0xFF);
            foreach (var d in data) reply.Bytes(d);
        }

        bool Login(byte[] m, TdsWriter reply)
        {
            var r = new TdsReader(m);
            int packetSize = BitConverter.ToInt32(m, 8);
            // Integrated security is refused here with 18456, while SQL Server can accept Windows
            // logins; user name and password are never read, so any pair logs in, unlike SQL
            // Server, which checks them.
            if ((m[25] & 0x80) != 0)
            {
                Error(reply, new SqlError(18456, "Login failed: integrated security is not supported by this stand-in; give User ID and Password."));
                Done(reply, TokenDone, DoneError, 0, 0);
                return false;
            }
            string database = r.UnicodeAt(BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70));
            if (database.Length == 0) database = "master";
            try
            {
                _loginDatabase = Databases.Get(database);
                _session.Open(_loginDatabase);
            }
            catch (Exception e)
            {
                Error(reply, new SqlError(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed. " + e.Message));
                Done(reply, TokenDone, DoneError, 0, 0);
                return false;
            }
            _packetSize = packetSize <= 512 ? 4096 : Math.Min(packetSize, 32767);
            EnvChange(reply, new EnvChange { Type = 1, New = _loginDatabase.Name, Old = "master" });
            // Collation and language are fixed here; SQL Server reports the database's own
            // collation and the login's language.
            EnvChange(reply, new EnvChange { Type = 7, New = Collation, Old = new byte[0] });
            EnvChange(reply, new EnvChange { Type = 2, New = "us_english", Old = "" });
            var ack = new TdsWriter();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("Microsoft SQL Server");
            // The LOGINACK gives a fixed program name and version, not the values of a running
            // server.
            ack.Bytes(new byte[] { 14, 0, 0x03, 0xE8 });
            reply.Byte(TokenLoginAck);
            reply.UShort(ack.Length);
            reply.Bytes(ack.ToArray());
            EnvChange(reply, new EnvChange { Type = 4, New = _packetSize.ToString(CultureInfo.InvariantCulture), Old = "4096" });
            Done(reply, TokenDone, 0, 0, 0);
            return true;
        }

        void Batch(string sql, List<Parameter> parameters, TdsWriter reply, bool rpc)
        {
            var results = new List<StatementResult>();
            SqlError error = _session.Execute(sql, parameters, results);
            for (int i = 0; i < results.Count; i++)
            {
                var res = results[i];
                foreach (var env in res.Env) EnvChange(reply, env);
                if (res.Columns != null)
                {
                    try
                    {
                        var rows = new TdsWriter();
                        ColMetadata(rows, res.Columns);
                        foreach (var row in res.Rows) Row(rows, res.Columns, row);
                        reply.Bytes(rows.ToArray());
                    }
                    catch (SqlError e)
                    {
                        error = e;
                        break;
                    }
                }
                bool last = i == results.Count - 1 && error == null && !rpc;
                Done(reply, rpc ? TokenDoneInProc : TokenDone, (ushort)((last ? 0 : DoneMore) | (res.HasCount ? DoneCount : 0)), res.CurCmd, res.Count);
            }
            if (error != null)
            {
                Console.Error.WriteLine("SqlServer stand-in: error " + error.Number + ": " + error.Message + "\n  in: " + sql);
                Error(reply, error);
                Done(reply, rpc ? TokenDoneProc : TokenDone, DoneError, 0, 0);
            }
            else if (rpc)
            {
                reply.Byte(TokenReturnStatus);
                reply.Int(0);
                Done(reply, TokenDoneProc, 0, 0, 0);
            }
            else if (results.Count == 0)
            {
                Done(reply, TokenDone, 0, 0, 0);
            }
        }

        void Rpc(TdsReader r, TdsWriter reply)
        {
            int nameLength = r.UShort();
            // Only ProcID 10 (sp_executesql) is known by number here; SQL Server also takes other
            // ProcIDs, such as those of sp_prepare and sp_execute.
            string name = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Unicode(nameLength);
            r.UShort(); // option flags
            var values = new List<Parameter>();
            while (!r.End && r.Peek() != 0xFF && r.Peek() != 0x80)
            {
                string parameter = r.BVarChar();
                r.Byte(); // status flags
                values.Add(new Parameter { Name = parameter, Value = r.Value(r.TypeInfo()) });
            }
            // Any procedure other than sp_executesql fails with 2812 here, though SQL Server would
            // run it.
            if (!name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0 || !(values[0].Value is string))
            {
                throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
            }
            Batch((string)values[0].Value, values.GetRange(Math.Min(2, values.Count), Math.Max(0, values.Count - 2)), reply, true);
        }

        void TransactionRequest(TdsReader r, TdsWriter reply)
        {
            int request = r.UShort();
            EnvChange env = null;
            switch (request)
            {
                case 5: // TM_BEGIN_XACT
                    // The isolation level byte is read and ignored; SQL Server starts the
                    // transaction at that level.
                    r.Byte();
                    env = _session.BeginTransaction();
                    break;
                case 7: // TM_COMMIT_XACT
                    env = _session.CommitTransaction();
                    break;
                case 8: // TM_ROLLBACK_XACT
                    env = _session.RollbackTransaction();
                    break;
                default:
                    // Save, promote and the other transaction manager requests fail with 50000
                    // here, unlike on SQL Server.
                    throw new SqlError(50000, "Transaction manager request " + request + " is not supported by this stand-in.");
            }
            if (env != null) EnvChange(reply, env);
            Done(reply, TokenDone, 0, 0, 0);
        }

        // ------------------------------------------------------------
        // tokens
        // ------------------------------------------------------------
        static void Done(TdsWriter w, byte token, ushort status, int curCmd, long count)
        {
            w.Byte(token);
            w.UShort(status);
            w.UShort(curCmd);
            w.Long(count);
        }

        static void EnvChange(TdsWriter w, EnvChange env)
        {
            var body = new TdsWriter();
            body.Byte(env.Type);
            if (env.New is string s)
            {
                body.BVarChar(s);
                body.BVarChar((string)env.Old);
            }
            else
            {
                body.BVarByte((byte[])env.New);
                body.BVarByte((byte[])env.Old);
            }
            w.Byte(TokenEnvChange);
            w.UShort(body.Length);
            w.Bytes(body.ToArray());
        }

        static void Error(TdsWriter w, SqlError e)
        {
            var body = new TdsWriter();
            body.Int(e.Number);
            body.Byte(1);   // state
            body.Byte(16);  // class: an error the user can correct
            body.UsVarChar(e.Message);
            body.BVarChar("SqlServerStandIn");
            body.BVarChar("");
            body.Int(1);
            w.Byte(TokenError);
            w.UShort(body.Length);
            w.Bytes(body.ToArray());
        }

        static void ColMetadata(TdsWriter w, List<ColumnInfo> columns)
        {
            w.Byte(TokenColMetadata);
            w.UShort(columns.Count);
            foreach (var c in columns)
            {
                w.Int(0);           // user type
                // Every column is marked nullable here; SQL Server sends each column's real
                // nullability.
                w.UShort(0x0009);   // nullable, updateable unknown
                SqlType t = c.Type;
                if (t.IsInteger)
                {
                    w.Byte(0x26);
                    w.Byte((byte)IntSize(t));
                }
                else if (t.IsBit)
                {
                    w.Byte(0x68);
                    w.Byte(1);
                }
                else if (t.IsDateTime)
                {
                    w.Byte(0x6F);
                    w.Byte(8);
                }
                else if (t.IsDecimal)
                {
                    w.Byte(0x6A);
                    w.Byte(17);
                    w.Byte((byte)Math.Min(38, t.Precision));
                    w.Byte((byte)t.Scale);
                }
                else if (t.IsFloat)
                {
                    w.Byte(0x6D);
                    w.Byte((byte)(t.Name == "real" ? 4 : 8));
                }
                else if (t.IsGuid)
                {
                    w.Byte(0x24);
                    w.Byte(16);
                }
                else if (t.IsBinary)
                {
                    // Binary types go out as varbinary(max), and every type not matched above,
                    // including varchar, char and nvarchar(n), goes out as nvarchar(max); SQL
                    // Server keeps each column's declared type and length.
                    w.Byte(0xA5);
                    w.UShort(0xFFFF);
                }
                else
                {
                    w.Byte(0xE7);
                    w.UShort(0xFFFF);
                    w.Bytes(Collation);
                }
                w.BVarChar(c.Name);
            }
        }

        static int IntSize(SqlType t)
        {
            return t.Name == "tinyint" ? 1 : t.Name == "smallint" ? 2 : t.Name == "int" ? 4 : 8;
        }

        static void Row(TdsWriter w, List<ColumnInfo> columns, object[] row)
        {
            w.Byte(TokenRow);
            for (int i = 0; i < columns.Count; i++)
            {
                SqlType t = columns[i].Type;
                object v = row[i];
                bool isNull = v is DBNull;
                if (t.IsInteger || t.IsBit || t.IsDateTime || t.IsDecimal || t.IsFloat || t.IsGuid)
                {
                    if (isNull)
                    {
                        w.Byte(0);
                        continue;
                    }
                }
                if (t.IsInteger)
                {
                    int size = IntSize(t);
                    long l = Convert.ToInt64(v);
                    w.Byte((byte)size);
                    for (int b = 0; b < size; b++) w.Byte((byte)(l >> (8 * b)));
                }
                else if (t.IsBit)
                {
                    w.Byte(1);
                    w.Byte((byte)((bool)v ? 1 : 0));
                }
                else if (t.IsDateTime)
                {
                    DateTime d = (DateTime)v;
                    long t300 = (long)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    int days = (d.Date - SqlBaseDate).Days;
                    if (t300 >= 300L * 86400)
                    {
                        t300 = 0;
                        days++;
                    }
                    w.Byte(8);
                    w.Int(days);
                    w.Int((int)t300);
                }
                else if (t.IsDecimal)
                {
                    decimal m = (decimal)v;
                    decimal scaled = decimal.Truncate(Math.Abs(m) * Pow10(t.Scale));
                    int[] bits = decimal.GetBits(scaled);
                    w.Byte(17);
                    w.Byte((byte)(m < 0 ? 0 : 1));
                    w.Int(bits[0]);
                    w.Int(bits[1]);
                    w.Int(bits[2]);
                    w.Int(0);
                }
                else if (t.IsFloat)
                {
                    if (t.Name == "real")
                    {
                        w.Byte(4);
                        w.Bytes(BitConverter.GetBytes((float)v));
                    }
                    else
                    {
                        w.Byte(8);
                        w.Bytes(BitConverter.GetBytes((double)v));
                    }
                }
                else if (t.IsGuid)
                {
                    w.Byte(16);
                    w.Bytes(((Guid)v).ToByteArray());
                }
                else
                {
                    w.Plp(isNull ? null : t.IsBinary ? (byte[])v : Encoding.Unicode.GetBytes((string)v));
                }
            }
        }

        static decimal Pow10(int n)
        {
            decimal p = 1;
            for (int i = 0; i < n; i++) p *= 10;
            return p;
        }
    }
}
