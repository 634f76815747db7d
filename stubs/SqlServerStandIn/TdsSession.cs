/*
 * Handles one client connection, answering each TDS request in turn from its own SQLite
 * connection. Stored procedures live only as body text in a dictionary shared by all sessions, not
 * in the database file, so they are lost when the process ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// One client connection of the stand-in: reads TDS messages and answers them from SQLite.
    /// </summary>
    class TdsSession
    {
        static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROC(?:EDURE)?\s+([^\s(]+)[\s\S]*?\bAS\b([\s\S]*)$", RegexOptions.IgnoreCase);
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        const byte DoneToken = 0xFD, DoneProcToken = 0xFE;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly SqliteConnection db;
        readonly Dictionary<string, string> procedures;
        readonly MemoryStream output = new MemoryStream();
        readonly BinaryWriter reply;

        public TdsSession(TcpClient client, string dbFile, Dictionary<string, string> procedures)
        {
            this.client = client;
            stream = client.GetStream();
            db = new SqliteConnection("Data Source=" + dbFile);
            this.procedures = procedures;
            reply = new BinaryWriter(output);
        }

        public void Run()
        {
            using (client)
            using (db)
            {
                try
                {
                    db.Open();
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(out type)) != null)
                    {
                        switch (type)
                        {
                            case 0x12: PreLogin(); break;
                            case 0x10: Login(); break;
                            case 0x01: Execute(Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)), null, DoneToken); break;
                            case 0x03: Rpc(message); break;
                            case 0x0E: TransactionRequest(message); break;
                            // Attention only gets its DONE: requests are handled one at a time, so
                            // the request it would cancel has already been answered, whereas SQL
                            // Server stops a running request.
                            case 0x06: Done(DoneToken, DoneAttention, 0); break;
                        }
                        Send();
                    }
                }
                catch (IOException) { }
            }
        }

        byte[] ReadMessage(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(header)) return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(body)) return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        bool ReadFully(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the reply as tabular-result packets of at most 4096 bytes, the last one marked end of message.
        /// </summary>
        void Send()
        {
            byte[] data = output.ToArray();
            output.SetLength(0);
            int offset = 0;
            byte packet = 1;
            do
            {
                int length = Math.Min(4088, data.Length - offset);
                byte status = (byte)(offset + length == data.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 }, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            } while (offset < data.Length);
        }

        static int HeadersLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        void PreLogin()
        {
            // Options VERSION, ENCRYPTION (not supported), INSTOPT and MARS (off), then their data.
            reply.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                11, 0, 0x0C, 0x38, 0, 0, 0x02, 0x00, 0x00 });
        }

        void Login()
        {
            // ENVCHANGE with the default collation, which the client sends with its string parameters.
            reply.Write((byte)0xE3);
            reply.Write((ushort)8);
            reply.Write((byte)7);
            reply.Write((byte)5);
            reply.Write(Collation);
            reply.Write((byte)0);
            // LOGINACK: T-SQL, TDS 7.4, program name and version.
            string name = "SQL Server stand-in";
            reply.Write((byte)0xAD);
            reply.Write((ushort)(10 + name.Length * 2));
            reply.Write((byte)1);
            reply.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(name);
            reply.Write(new byte[] { 11, 0, 0x0C, 0x38 });
            Done(DoneToken, 0, 0);
        }

        void Rpc(byte[] message)
        {
            int pos = HeadersLength(message);
            int nameLength = BitConverter.ToUInt16(message, pos);
            pos += 2;
            string name = null;
            int procId = 0;
            if (nameLength == 0xFFFF) { procId = BitConverter.ToUInt16(message, pos); pos += 2; }
            else { name = Encoding.Unicode.GetString(message, pos, nameLength * 2); pos += nameLength * 2; }
            pos += 2; // option flags
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            string sql = null;
            try
            {
                while (pos < message.Length)
                {
                    string parameterName = ReadBVarChar(message, ref pos);
                    pos++; // status flags
                    object value = ReadValue(message, ref pos);
                    parameters.Add(new SqliteParameter(parameterName.Length == 0 || parameterName.StartsWith("@") ? parameterName : "@" + parameterName, value));
                }
            }
            catch (NotSupportedException e)
            {
                // A parameter of a type ReadValue does not read, such as decimal or varchar, fails
                // the whole call, where SQL Server would accept it.
                Error(e.Message);
                Done(DoneProcToken, DoneError, 0);
                return;
            }
            if (name == null && procId == 10)
            {
                // sp_executesql: @stmt, the parameter declarations, then the named parameters.
                sql = (string)parameters[0].Value;
                parameters.RemoveRange(0, Math.Min(2, parameters.Count));
            }
            else if (name != null)
            {
                lock (procedures) procedures.TryGetValue(name, out sql);
            }
            if (sql == null)
            {
                // Any RPC called by number other than sp_executesql, such as sp_prepare, ends
                // here, where SQL Server would run it.
                Error("Could not find stored procedure '" + (name ?? "#" + procId) + "'.");
                Done(DoneProcToken, DoneError, 0);
                return;
            }
            // The body runs with the caller's parameters matched only by name: declared types,
            // defaults and OUTPUT are ignored, and no return status is sent, unlike SQL Server.
            Execute(sql, parameters, DoneProcToken);
        }

        static object ReadValue(byte[] m, ref int pos)
        {
            byte type = m[pos++];
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMN
                    int length = m[pos + 1];
                    int start = pos + 2;
                    pos = start + length;
                    if (length == 0) return DBNull.Value;
                    if (type == 0x68) return m[start] != 0;
                    if (type == 0x6D) return length == 4 ? BitConverter.ToSingle(m, start) : BitConverter.ToDouble(m, start);
                    if (type == 0x6F) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, start)).AddTicks(BitConverter.ToUInt32(m, start + 4) * TimeSpan.TicksPerSecond / 300);
                    if (length == 1) return m[start];
                    if (length == 2) return BitConverter.ToInt16(m, start);
                    if (length == 4) return BitConverter.ToInt32(m, start);
                    return BitConverter.ToInt64(m, start);
                case 0xE7: // NVARCHAR
                case 0xA5: // BIGVARBINARY
                    int maxLength = BitConverter.ToUInt16(m, pos);
                    pos += type == 0xE7 ? 7 : 2; // with the collation of a string
                    byte[] data = maxLength == 0xFFFF ? ReadPlp(m, ref pos) : ReadShortBytes(m, ref pos);
                    if (data == null) return DBNull.Value;
                    return type == 0xE7 ? (object)Encoding.Unicode.GetString(data) : data;
                default:
                    throw new NotSupportedException("The stand-in does not read parameters of TDS type 0x" + type.ToString("X2") + ".");
            }
        }

        static byte[] ReadShortBytes(byte[] m, ref int pos)
        {
            int length = BitConverter.ToUInt16(m, pos);
            pos += 2;
            if (length == 0xFFFF) return null;
            pos += length;
            return m.Skip(pos - length).Take(length).ToArray();
        }

        /// <summary>
        /// Reads a partially length-prefixed value: total length, then chunks up to one of length 0.
        /// </summary>
        static byte[] ReadPlp(byte[] m, ref int pos)
        {
            ulong total = BitConverter.ToUInt64(m, pos);
            pos += 8;
            if (total == ulong.MaxValue) return null;
            MemoryStream data = new MemoryStream();
            for (int chunk; (chunk = BitConverter.ToInt32(m, pos)) != 0; pos += chunk)
            {
                pos += 4;
                data.Write(m, pos, chunk);
            }
            pos += 4;
            return data.ToArray();
        }

        static string ReadBVarChar(byte[] m, ref int pos)
        {
            int length = m[pos++] * 2;
            pos += length;
            return Encoding.Unicode.GetString(m, pos - length, length);
        }

        void TransactionRequest(byte[] message)
        {
            // Only begin, commit and rollback are accepted, each always with descriptor 1; a save
            // point or any other request gets an error, and the rest of the request is not read.
            int request = BitConverter.ToUInt16(message, HeadersLength(message));
            string sql = request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : request == 8 ? "ROLLBACK" : null;
            if (sql == null)
            {
                Error("The stand-in does not take transaction manager requests of type " + request + ".");
                Done(DoneToken, DoneError, 0);
                return;
            }
            try
            {
                using (SqliteCommand command = new SqliteCommand(sql, db))
                {
                    command.ExecuteNonQuery();
                }
                // ENVCHANGE begin (8) gives the transaction descriptor as its new value; commit (9)
                // and rollback (10) give it as the old one.
                reply.Write((byte)0xE3);
                reply.Write((ushort)11);
                reply.Write((byte)(request == 5 ? 8 : request == 7 ? 9 : 10));
                if (request != 5) reply.Write((byte)0);
                reply.Write((byte)8);
                reply.Write(1L);
                if (request == 5) reply.Write((byte)0);
                Done(DoneToken, 0, 0);
            }
            catch (SqliteException e)
            {
                Error(e.Message);
                Done(DoneToken, DoneError, 0);
            }
        }

        /// <summary>
        /// Runs a batch or procedure body and sends each result set, or stores a CREATE PROCEDURE.
        /// </summary>
        void Execute(string sql, List<SqliteParameter> parameters, byte doneToken)
        {
            Match procedure = CreateProcedure.Match(sql);
            if (procedure.Success)
            {
                // A second CREATE PROCEDURE with the same name silently replaces the first, where
                // SQL Server refuses a name already in use; the body is not checked until it runs.
                lock (procedures) procedures[procedure.Groups[1].Value] = procedure.Groups[2].Value;
                Done(doneToken, 0, 0);
                return;
            }
            try
            {
                using (SqliteCommand command = new SqliteCommand(sql, db))
                {
                    if (parameters != null) command.Parameters.AddRange(parameters.ToArray());
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0) Result(reader);
                        } while (reader.NextResult());
                        int affected = reader.RecordsAffected;
                        // One final DONE carries the count for the whole batch, where SQL Server
                        // sends one per statement.
                        Done(doneToken, affected >= 0 ? DoneCount : (ushort)0, Math.Max(affected, 0));
                    }
                }
            }
            catch (Exception e)
            {
                Error(e.Message);
                Done(doneToken, DoneError, 0);
            }
        }

        /// <summary>
        /// Sends one result set: COLMETADATA, a ROW for each row, then DONE with the row count.
        /// Column types: i int, l bigint, f float, x bit, d datetime, b varbinary, s nvarchar.
        /// </summary>
        void Result(SqliteDataReader reader)
        {
            int count = reader.FieldCount;
            Type[] types = Enumerable.Range(0, count).Select(reader.GetFieldType).ToArray();
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[count];
                reader.GetValues(row);
                rows.Add(row);
            }
            char[] kinds = new char[count];
            reply.Write((byte)0x81);
            reply.Write((ushort)count);
            for (int i = 0; i < count; i++)
            {
                object sample = rows.Select(r => r[i]).FirstOrDefault(v => v != DBNull.Value);
                // Column types follow the values SQLite returns, not the declared types: integers
                // go out as int unless BIGINT is declared or a value overflows int, decimals go
                // out as float, and text or unknown types as nvarchar(max).
                kinds[i] = Kind(sample != null ? sample.GetType() : types[i], reader.GetDataTypeName(i), rows.Select(r => r[i]));
                reply.Write(0); // user type
                reply.Write((ushort)0x0001); // nullable
                reply.Write(TypeInfo(kinds[i]));
                WriteBVarChar(reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                reply.Write((byte)0xD1);
                for (int i = 0; i < count; i++) WriteValue(kinds[i], row[i]);
            }
            Done(DoneToken, DoneMore | DoneCount, rows.Count);
        }

        static char Kind(Type type, string declared, IEnumerable<object> values)
        {
            if (type == typeof(long) || type == typeof(int) || type == typeof(short) || type == typeof(byte))
            {
                bool big = (declared ?? "").ToUpperInvariant().Contains("BIGINT") || values.Any(v => v is long n && (n > int.MaxValue || n < int.MinValue));
                return big ? 'l' : 'i';
            }
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal)) return 'f';
            if (type == typeof(bool)) return 'x';
            if (type == typeof(DateTime)) return 'd';
            if (type == typeof(byte[])) return 'b';
            return 's';
        }

        static byte[] TypeInfo(char kind)
        {
            switch (kind)
            {
                case 'i': return new byte[] { 0x26, 4 };
                case 'l': return new byte[] { 0x26, 8 };
                case 'f': return new byte[] { 0x6D, 8 };
                case 'x': return new byte[] { 0x68, 1 };
                case 'd': return new byte[] { 0x6F, 8 };
                case 'b': return new byte[] { 0xA5, 0xFF, 0xFF };
                default: return new byte[] { 0xE7, 0xFF, 0xFF }.Concat(Collation).ToArray();
            }
        }

        void WriteValue(char kind, object value)
        {
            bool plp = kind == 'b' || kind == 's';
            if (value == DBNull.Value)
            {
                if (plp) reply.Write(ulong.MaxValue); else reply.Write((byte)0);
                return;
            }
            switch (kind)
            {
                case 'i': reply.Write((byte)4); reply.Write(Convert.ToInt32(value)); break;
                case 'l': reply.Write((byte)8); reply.Write(Convert.ToInt64(value)); break;
                case 'f': reply.Write((byte)8); reply.Write(Convert.ToDouble(value)); break;
                case 'x': reply.Write((byte)1); reply.Write(Convert.ToBoolean(value)); break;
                case 'd':
                    DateTime date = (DateTime)value;
                    reply.Write((byte)8);
                    reply.Write((date.Date - new DateTime(1900, 1, 1)).Days);
                    reply.Write((uint)(date.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
                    break;
                default:
                    byte[] data = kind == 'b' ? (byte[])value : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    reply.Write((ulong)data.Length);
                    if (data.Length > 0) { reply.Write(data.Length); reply.Write(data); }
                    reply.Write(0);
                    break;
            }
        }

        void WriteBVarChar(string text)
        {
            if (text.Length > 255) text = text.Substring(0, 255);
            reply.Write((byte)text.Length);
            reply.Write(Encoding.Unicode.GetBytes(text));
        }

        void Error(string message)
        {
            reply.Write((byte)0xAA);
            reply.Write((ushort)(14 + message.Length * 2));
            reply.Write(50000); // number
            reply.Write((byte)1); // state
            reply.Write((byte)16); // class: the statement failed, the connection stays
            reply.Write((ushort)message.Length);
            reply.Write(Encoding.Unicode.GetBytes(message));
            reply.Write((byte)0); // server name
            reply.Write((byte)0); // procedure name
            reply.Write(1); // line
        }

        void Done(byte token, ushort status, long count)
        {
            reply.Write(token);
            reply.Write(status);
            reply.Write((ushort)0);
            reply.Write(count);
        }
    }
}
