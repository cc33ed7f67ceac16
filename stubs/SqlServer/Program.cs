// Stand-in for SQL Server (a server that cannot run here): a TDS 7.4 front on 127.0.0.1 that
// runs every statement in SQLite. Usage: SqlServer DATAFILE [PORT]. The data file is attached as
// schema dbo; a new one gets db/schema.sql. It speaks only the part of TDS that the program's
// SqlClient sends: PRELOGIN, LOGIN7, SQL batches and sp_executesql RPCs.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

/// <summary>
/// Main builds a new data file from the schema script, then gives each accepted connection its own
/// thread and Session. A Session opens a private in-memory SQLite connection with the file
/// attached, reads whole TDS messages, lets Handle write reply tokens into one buffer, and Send
/// flushes that buffer after each message. fmtOnly and browse hold per-connection SET state, which
/// a packet's reset flag clears. A failing message becomes an error token plus a DONE with the
/// error bit.
/// </summary>
static class Program
{
    static string dataFile;

    static void Main(string[] args)
    {
        dataFile = Path.GetFullPath(args[0]);
        int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
        bool isNew = !File.Exists(dataFile);
        using (var db = new Session().Db)
        {
            if (isNew)
            {
                new SqliteCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")), db).ExecuteNonQuery();
            }
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", data in " + dataFile);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new Session().Serve(client)) { IsBackground = true }.Start();
        }
    }

    class Session
    {
        public readonly SqliteConnection Db = new SqliteConnection("Data Source=:memory:");
        bool fmtOnly, browse;
        Stream net;
        readonly MemoryStream reply = new MemoryStream();
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public Session()
        {
            Db.Open();
            var attach = new SqliteCommand("ATTACH DATABASE @file AS dbo", Db);
            attach.Parameters.AddWithValue("@file", dataFile);
            attach.ExecuteNonQuery();
        }

        public void Serve(TcpClient client)
        {
            using (client)
            using (Db)
            {
                net = client.GetStream();
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(out type)) != null)
                    {
                        try
                        {
                            Handle(type, message);
                        }
                        catch (Exception e) when (!(e is IOException))
                        {
                            reply.SetLength(0);
                            Error(e.Message);
                            Done(0xFD, 0x02, 0, -1);
                        }
                        Send(0x04);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        byte[] ReadMessage(out byte type)
        {
            type = 0;
            var body = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!ReadExactly(header))
                {
                    return null;
                }
                type = header[0];
                if ((header[1] & 0x08) != 0)
                {
                    fmtOnly = browse = false; // the pool's reset of a reused connection
                }
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(data))
                {
                    return null;
                }
                body.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            return body.ToArray();
        }

        bool ReadExactly(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = net.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        void Handle(byte type, byte[] message)
        {
            switch (type)
            {
                case 0x12: // PRELOGIN: version, encryption not supported, instance, thread id, no MARS
                    byte[][] options = { new byte[] { 10, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
                    int offset = options.Length * 5 + 1;
                    for (int i = 0; i < options.Length; i++)
                    {
                        reply.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                        offset += options[i].Length;
                    }
                    reply.WriteByte(0xFF);
                    foreach (byte[] option in options)
                    {
                        reply.Write(option);
                    }
                    return;
                case 0x10: // LOGIN7: accepted as it is
                    int database = BitConverter.ToUInt16(message, 68);
                    EnvChange(1, Encoding.Unicode.GetBytes(Encoding.Unicode.GetString(message, database, BitConverter.ToUInt16(message, 70) * 2)), 2);
                    EnvChange(7, Collation, 1);
                    EnvChange(4, Encoding.Unicode.GetBytes("4096"), 2);
                    var ack = new MemoryStream();
                    ack.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
                    BVarChar(ack, "SQLite");
                    ack.Write(new byte[] { 10, 0, 0, 0 });
                    reply.WriteByte(0xAD);
                    UShort(reply, (int)ack.Length);
                    ack.WriteTo(reply);
                    Done(0xFD, 0, 0, -1);
                    return;
                case 0x01: // SQL batch: ALL_HEADERS, then the text
                    int headers = BitConverter.ToInt32(message, 0);
                    Run(Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<SqliteParameter>(), 0xFD);
                    Done(0xFD, 0, 0, -1);
                    return;
                case 0x03:
                    Rpc(message);
                    return;
                case 0x06: // attention
                    Done(0xFD, 0x20, 0, -1);
                    return;
                default:
                    // Other message types end here as an error, among them the transaction manager
                    // request that SqlConnection.BeginTransaction sends, which SQL Server carries
                    // out.
                    throw new NotSupportedException("TDS message type " + type + " is not supported");
            }
        }

        /// <summary>An sp_executesql call: the statement, its declarations, then its parameters.</summary>
        void Rpc(byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.BaseStream.Position = r.ReadInt32();
            int nameLength = r.ReadUInt16();
            bool executeSql = nameLength == 0xFFFF ? r.ReadUInt16() == 10 : new string(r.ReadChars(nameLength)).ToLowerInvariant().EndsWith("sp_executesql");
            r.ReadUInt16();
            var values = new List<SqliteParameter>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = new string(r.ReadChars(r.ReadByte()));
                r.ReadByte();
                values.Add(new SqliteParameter(name, ReadValue(r)));
            }
            if (!executeSql || values.Count == 0)
            {
                // Any other procedure, such as a command of type StoredProcedure, is refused,
                // where SQL Server runs it.
                throw new NotSupportedException("Only sp_executesql is supported");
            }
            // The second value, the declaration list, is dropped: each parameter keeps the type it
            // was sent with instead of being converted to its declared type as SQL Server does.
            Run(Convert.ToString(values[0].Value), values.Skip(2).ToList(), 0xFF);
            reply.WriteByte(0x79);
            reply.Write(BitConverter.GetBytes(0));
            Done(0xFE, 0, 0, -1);
        }

        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN and the other byte-length types
                case 0x68:
                case 0x6D:
                    r.ReadByte();
                    byte length = r.ReadByte();
                    byte[] fixedValue = r.ReadBytes(length);
                    switch (length)
                    {
                        case 0: return DBNull.Value;
                        case 1: return type == 0x68 ? (object)(fixedValue[0] != 0) : fixedValue[0];
                        case 2: return BitConverter.ToInt16(fixedValue, 0);
                        case 4: return type == 0x6D ? (object)BitConverter.ToSingle(fixedValue, 0) : BitConverter.ToInt32(fixedValue, 0);
                        default: return type == 0x6D ? (object)BitConverter.ToDouble(fixedValue, 0) : BitConverter.ToInt64(fixedValue, 0);
                    }
                case 0xE7: // NVARCHAR
                case 0xA5: // BIGVARBINARY
                    int maxLength = r.ReadUInt16();
                    if (type == 0xE7)
                    {
                        r.ReadBytes(5);
                    }
                    byte[] data = maxLength == 0xFFFF ? ReadPlp(r) : ReadShortBytes(r);
                    if (data == null)
                    {
                        return DBNull.Value;
                    }
                    return type == 0xE7 ? (object)Encoding.Unicode.GetString(data) : data;
                default:
                    throw new NotSupportedException("parameter type 0x" + type.ToString("X2") + " is not supported");
            }
        }

        static byte[] ReadShortBytes(BinaryReader r)
        {
            int length = r.ReadUInt16();
            return length == 0xFFFF ? null : r.ReadBytes(length);
        }

        static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            var data = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) != 0;)
            {
                data.Write(r.ReadBytes(chunk));
            }
            return data.ToArray();
        }

        /// <summary>
        /// Runs T-SQL in SQLite: SET FMTONLY and SET NO_BROWSETABLE change this session's
        /// state, N'...' reads as '...', and every result set goes back as TDS tokens.
        /// </summary>
        void Run(string sql, List<SqliteParameter> parameters, byte done)
        {
            sql = Regex.Replace(sql, @"'(?:[^']|'')*'|\b[Nn](?=')", m => m.Value.Length == 1 ? "" : m.Value);
            int start = 0;
            // Options other than FMTONLY and NO_BROWSETABLE are only cut out, so SET NOCOUNT ON
            // still leaves row counts in the DONE tokens, unlike SQL Server.
            foreach (Match set in Regex.Matches(sql, @"\bSET\s+(\w+)\s+(ON|OFF)\b\s*;?", RegexOptions.IgnoreCase))
            {
                Statements(sql.Substring(start, set.Index - start), parameters, done);
                bool on = set.Groups[2].Value.ToUpperInvariant() == "ON";
                string option = set.Groups[1].Value.ToUpperInvariant();
                fmtOnly = option == "FMTONLY" ? on : fmtOnly;
                browse = option == "NO_BROWSETABLE" ? on : browse;
                start = set.Index + set.Length;
            }
            Statements(sql.Substring(start), parameters, done);
        }

        void Statements(string sql, List<SqliteParameter> parameters, byte done)
        {
            if (sql.Trim().Length == 0)
            {
                return;
            }
            var command = new SqliteCommand(sql, Db);
            command.Parameters.AddRange(parameters.Select(p => new SqliteParameter(p.ParameterName, p.Value)));
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                bool results = false;
                do
                {
                    if (reader.FieldCount > 0)
                    {
                        results = true;
                        Result(reader, done);
                    }
                }
                while (reader.NextResult());
                if (!results)
                {
                    Done(done, 0x10 | 0x01, 0, reader.RecordsAffected);
                }
            }
        }

        void Result(SqliteDataReader reader, byte done)
        {
            int count = reader.FieldCount;
            char[] types = new char[count];
            reply.WriteByte(0x81);
            UShort(reply, count);
            for (int i = 0; i < count; i++)
            {
                string declared = reader.GetDataTypeName(i).ToUpperInvariant();
                // Every column goes out as int, varbinary or nvarchar whatever its declared type,
                // so a DATETIME, DECIMAL or BIT column reads back as a string, which SQL Server
                // would send typed.
                types[i] = declared.Contains("INT") ? 'i' : declared.Contains("BINARY") || declared.Contains("BLOB") ? 'b' : 's';
                reply.Write(new byte[] { 0, 0, 0, 0, 0x09, 0 });
                switch (types[i])
                {
                    case 'i':
                        reply.Write(new byte[] { 0x26, 4 });
                        break;
                    case 'b':
                        reply.WriteByte(0xA5);
                        UShort(reply, 8000);
                        break;
                    default:
                        reply.WriteByte(0xE7);
                        UShort(reply, 8000);
                        reply.Write(Collation);
                        break;
                }
                BVarChar(reply, reader.GetName(i));
            }
            if (browse)
            {
                Browse(reader.GetSchemaTable());
            }
            long rows = 0;
            while (!fmtOnly && reader.Read())
            {
                rows++;
                reply.WriteByte(0xD1);
                for (int i = 0; i < count; i++)
                {
                    object value = reader.GetValue(i);
                    if (types[i] == 'i')
                    {
                        reply.WriteByte(value is DBNull ? (byte)0 : (byte)4);
                        if (!(value is DBNull))
                        {
                            reply.Write(BitConverter.GetBytes(Convert.ToInt32(value)));
                        }
                        continue;
                    }
                    byte[] data = value is DBNull ? null : value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value));
                    // Binary and text values stop at 8000 bytes, 4000 characters of text, where
                    // SQL Server sends max-length values whole.
                    UShort(reply, data == null ? 0xFFFF : Math.Min(data.Length, 8000));
                    reply.Write(data ?? new byte[0], 0, data == null ? 0 : Math.Min(data.Length, 8000));
                }
            }
            Done(done, 0x10 | 0x01, 0xC1, rows);
        }

        /// <summary>TABNAME and COLINFO: the base table of each column, which SqlCommandBuilder needs.</summary>
        void Browse(DataTable schema)
        {
            var tables = new List<string>();
            var info = new MemoryStream();
            foreach (DataRow column in schema.Rows)
            {
                string table = column["BaseTableName"] as string;
                string catalog = column["BaseCatalogName"] as string;
                string qualified = string.IsNullOrEmpty(table) ? null : catalog + "." + table;
                if (qualified != null && !tables.Contains(qualified))
                {
                    tables.Add(qualified);
                }
                info.WriteByte((byte)(Convert.ToInt32(column["ColumnOrdinal"]) + 1));
                info.WriteByte((byte)(qualified == null ? 0 : tables.IndexOf(qualified) + 1));
                info.WriteByte(qualified == null ? (byte)0x04 : (byte)0);
            }
            var names = new MemoryStream();
            foreach (string table in tables)
            {
                string[] parts = table.Split('.');
                names.WriteByte((byte)parts.Length);
                foreach (string part in parts)
                {
                    UShort(names, part.Length);
                    names.Write(Encoding.Unicode.GetBytes(part));
                }
            }
            reply.WriteByte(0xA4);
            UShort(reply, (int)names.Length);
            names.WriteTo(reply);
            reply.WriteByte(0xA5);
            UShort(reply, (int)info.Length);
            info.WriteTo(reply);
        }

        void EnvChange(byte type, byte[] value, int unit)
        {
            reply.WriteByte(0xE3);
            UShort(reply, 3 + value.Length);
            reply.Write(new byte[] { type, (byte)(value.Length / unit) });
            reply.Write(value);
            reply.WriteByte(0);
        }

        void Error(string text)
        {
            var token = new MemoryStream();
            // Every error carries number 50000, state 1 and class 16, so SqlException.Number never
            // shows the code SQL Server would give.
            token.Write(BitConverter.GetBytes(50000));
            token.Write(new byte[] { 1, 16 });
            UShort(token, text.Length);
            token.Write(Encoding.Unicode.GetBytes(text));
            BVarChar(token, "SQLite");
            BVarChar(token, "");
            token.Write(BitConverter.GetBytes(1));
            reply.WriteByte(0xAA);
            UShort(reply, (int)token.Length);
            token.WriteTo(reply);
        }

        void Done(byte token, int status, int command, long rows)
        {
            reply.WriteByte(token);
            UShort(reply, status);
            UShort(reply, command);
            reply.Write(BitConverter.GetBytes(Math.Max(rows, 0)));
        }

        static void UShort(Stream s, int value)
        {
            s.Write(BitConverter.GetBytes((ushort)value));
        }

        static void BVarChar(Stream s, string text)
        {
            s.WriteByte((byte)text.Length);
            s.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>Sends the reply in packets of at most 4096 bytes.</summary>
        void Send(byte type)
        {
            byte[] data = reply.ToArray();
            reply.SetLength(0);
            int offset = 0;
            do
            {
                int length = Math.Min(4088, data.Length - offset);
                bool last = offset + length == data.Length;
                net.Write(new byte[] { type, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
                net.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
        }
    }
}
