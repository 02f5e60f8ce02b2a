// Stand-in for Microsoft SQL Server, which can't be had where SQL Investigator is built and tested.
// It speaks as much of SQL Server's wire protocol (TDS 7.4, without TLS) on 127.0.0.1 as the program's
// own System.Data.SqlClient code uses, and hands each statement to SQLite: one SQLite file a database
// in the data folder, master always there. sys.databases, sys.tables, sys.configurations and
// SERVERPROPERTY are served from its real state.
// Usage: SqlServerStandIn PORT USER PASSWORD DATAFOLDER (PORT 0 takes a free one; the port is printed)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        public const int PacketSize = 4096;
        public static string User, Password, DataFolder, Address;

        public static void Main(string[] args)
        {
            User = args[1];
            Password = args[2];
            DataFolder = Path.GetFullPath(args[3]);
            Directory.CreateDirectory(DataFolder);
            OpenDatabase("master").Dispose();

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Address = "127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port;
            Console.WriteLine("Listening on " + Address);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
            }
        }

        public static string DatabaseFile(string name)
        {
            return Path.Combine(DataFolder, name + ".db");
        }

        /// <summary>
        /// Opens the SQLite file of a database, made when missing
        /// </summary>
        public static SqliteConnection OpenDatabase(string name)
        {
            SqliteConnection db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabaseFile(name), Pooling = false }.ToString());
            db.Open();
            return db;
        }
    }

    /// <summary>
    /// One client connection: reads TDS messages and answers each one
    /// </summary>
    public class Session
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly TcpClient m_Client;
        readonly NetworkStream m_Stream;
        SqliteConnection m_Db;
        BinaryWriter m_Out;
        byte[] m_In;
        int m_At;

        public Session(TcpClient client)
        {
            m_Client = client;
            m_Stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type = ReadMessage();
                    m_Out = new BinaryWriter(new MemoryStream());
                    if (type == 0x12)
                        m_Out.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });  // VERSION, ENCRYPTION not supported
                    else if (type == 0x10 && !Login())
                        break;
                    else if (type == 0x01 || type == 0x03)
                        Request(type);
                    else if (type == 0x06)
                        Done(0x20, 0, 0);  // attention
                    Send();
                }
                Send();
            }
            catch (IOException) { }
            finally
            {
                m_Db?.Dispose();
                m_Client.Dispose();
            }
        }

        byte ReadMessage()
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                m_Stream.ReadExactly(header);
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                m_Stream.ReadExactly(payload);
                message.Write(payload);
            }
            while ((header[1] & 1) == 0);
            m_In = message.ToArray();
            m_At = 0;
            return header[0];
        }

        /// <summary>
        /// Sends what m_Out holds as a tabular result, in packets of Program.PacketSize
        /// </summary>
        void Send()
        {
            byte[] data = ((MemoryStream)m_Out.BaseStream).ToArray();
            byte id = 1;
            for (int at = 0; at < data.Length; at += Program.PacketSize - 8)
            {
                int size = Math.Min(Program.PacketSize - 8, data.Length - at);
                bool last = at + size == data.Length;
                m_Stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, id++, 0 });
                m_Stream.Write(data, at, size);
            }
        }

        /// <summary>
        /// LOGIN7: checks the one login and opens the database asked for (master when none)
        /// </summary>
        bool Login()
        {
            string user = Field(40, false), password = Field(44, true), database = Field(68, false);
            if (database == "")
                database = "master";
            // Only the one login given on the command line is taken, unlike SQL Server, which
            // checks against its own set of logins; of the LOGIN7 message only the user, password
            // and database fields are read.
            if (user != Program.User || password != Program.Password)
                Error(18456, 14, "Login failed for user '" + user + "'.");
            else if (!File.Exists(Program.DatabaseFile(database)))
                Error(4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
            else
                m_Db = Program.OpenDatabase(database);
            if (m_Db == null)
            {
                Done(0x02, 0, 0);
                return false;
            }

            using (SqliteCommand cmd = m_Db.CreateCommand())
            {
                cmd.CommandText = "ATTACH ':memory:' AS sys;"
                    + "CREATE TABLE sys.databases (name, database_id, create_date);"
                    + "CREATE VIEW sys.tables AS SELECT name FROM pragma_table_list WHERE schema = 'main' AND type = 'table' AND name NOT LIKE 'sqlite_%';"
                    + "CREATE TABLE sys.configurations (name, value, value_in_use, description);"
                    + "INSERT INTO sys.configurations VALUES ('address', $address, $address, 'Where it listens');"
                    + "INSERT INTO sys.configurations VALUES ('data folder', $folder, $folder, 'Folder of the database files, one SQLite file a database');"
                    + "INSERT INTO sys.configurations VALUES ('login', $user, $user, 'The one login it takes');"
                    + "INSERT INTO sys.configurations VALUES ('packet size', $packet, $packet, 'Size of the packets it sends');";
                cmd.Parameters.AddWithValue("$address", Program.Address);
                cmd.Parameters.AddWithValue("$folder", Program.DataFolder);
                cmd.Parameters.AddWithValue("$user", Program.User);
                cmd.Parameters.AddWithValue("$packet", Program.PacketSize);
                cmd.ExecuteNonQuery();
            }
            m_Db.CreateFunction("SERVERPROPERTY", (string name) => ServerProperty(name));

            m_Out.Write((byte)0xE3);  // ENVCHANGE: SQL collation
            m_Out.Write((ushort)8);
            m_Out.Write((byte)7);
            m_Out.Write((byte)5);
            m_Out.Write(Collation);
            m_Out.Write((byte)0);
            string program = "SqlServerStandIn";
            m_Out.Write((byte)0xAD);  // LOGINACK
            m_Out.Write((ushort)(10 + 2 * program.Length));
            m_Out.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            BVarChar(program);
            m_Out.Write(new byte[] { 16, 0, 0, 0 });
            Done(0, 0, 0);
            return true;
        }

        /// <summary>
        /// A LOGIN7 string, by the place of its offset and length
        /// </summary>
        string Field(int place, bool password)
        {
            byte[] text = new byte[2 * BitConverter.ToUInt16(m_In, place + 2)];
            Array.Copy(m_In, BitConverter.ToUInt16(m_In, place), text, 0, text.Length);
            if (password)
            {
                for (int i = 0; i < text.Length; i++)
                {
                    int b = text[i] ^ 0xA5;
                    text[i] = (byte)(b << 4 | b >> 4);
                }
            }
            return Encoding.Unicode.GetString(text);
        }

        object ServerProperty(string name)
        {
            switch (name)
            {
                // ProductVersion gives the SQLite library version of this connection, not a SQL
                // Server version number as SQL Server does.
                case "ProductVersion": return m_Db.ServerVersion;
                case "MachineName": return Environment.MachineName;
                case "ServerName": return Program.Address;
                case "Edition": return "SqlServerStandIn (SQL Server stand-in on SQLite)";
                default: return null;
            }
        }

        /// <summary>
        /// SQL batch, or RPC of sp_executesql with its parameters
        /// </summary>
        void Request(byte type)
        {
            try
            {
                m_At = BitConverter.ToInt32(m_In, 0);  // past ALL_HEADERS
                string sql;
                List<SqliteParameter> parameters = new List<SqliteParameter>();
                if (type == 0x01)
                {
                    sql = Encoding.Unicode.GetString(m_In, m_At, m_In.Length - m_At);
                }
                else
                {
                    if (U16() != 0xFFFF || U16() != 10)
                        throw new NotSupportedException("Only sp_executesql is served as RPC");
                    m_At += 2;
                    sql = (string)ReadParameter().Value;
                    ReadParameter();  // the declarations
                    while (m_At < m_In.Length)
                        parameters.Add(ReadParameter());
                }
                Execute(sql, parameters);
            }
            catch (Exception exc)
            {
                // Every failure is reported as error 50000, or 50000 plus the SQLite error code,
                // rather than with SQL Server's own error numbers.
                Error(exc is SqliteException sqliteExc ? 50000 + sqliteExc.SqliteErrorCode : 50000, 16, exc.Message);
                Done(0x02, 0, 0);
            }
        }

        void Execute(string sql, List<SqliteParameter> parameters)
        {
            // Only the bare form CREATE DATABASE name is recognized here; any other form, such as
            // one with options, goes on to SQLite.
            Match create = Regex.Match(sql, @"^\s*CREATE\s+DATABASE\s+(\w+)\s*;?\s*$", RegexOptions.IgnoreCase);
            if (create.Success)
            {
                string name = create.Groups[1].Value;
                if (File.Exists(Program.DatabaseFile(name)))
                    throw new InvalidOperationException("Database '" + name + "' already exists.");
                Program.OpenDatabase(name).Dispose();
                Done(0, 0, 0);
                return;
            }

            using (SqliteCommand cmd = m_Db.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM sys.databases";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "INSERT INTO sys.databases VALUES ($name, $id, $created)";
                int id = 1;
                foreach (FileInfo file in new DirectoryInfo(Program.DataFolder).GetFiles("*.db")
                    .OrderBy(f => f.Name != "master.db").ThenBy(f => f.CreationTimeUtc).ThenBy(f => f.Name))
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("$name", Path.GetFileNameWithoutExtension(file.Name));
                    cmd.Parameters.AddWithValue("$id", id++);
                    cmd.Parameters.AddWithValue("$created", file.CreationTimeUtc.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                }
            }

            using (SqliteCommand cmd = m_Db.CreateCommand())
            {
                // The text runs as SQLite SQL, not T-SQL, so syntax that only SQL Server knows
                // fails and comes back to the client as an error.
                cmd.CommandText = sql;
                cmd.Parameters.AddRange(parameters);
                long changesBefore = SQLitePCL.raw.sqlite3_total_changes(m_Db.Handle);
                bool results = false;
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                            continue;
                        results = true;
                        ColumnMetadata(reader);
                        long rows = 0;
                        for (; reader.Read(); rows++)
                            Row(reader);
                        Done(0x11, 0xC1, rows);  // MORE | COUNT, after SELECT
                    }
                    while (reader.NextResult());
                }
                if (results)
                    Done(0, 0, 0);
                else
                    Done(0x10, 0, SQLitePCL.raw.sqlite3_total_changes(m_Db.Handle) - changesBefore);
            }
        }

        /// <summary>
        /// COLMETADATA: every column as a nullable nvarchar(max)
        /// </summary>
        void ColumnMetadata(SqliteDataReader reader)
        {
            m_Out.Write((byte)0x81);
            m_Out.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                m_Out.Write(0);  // user type
                m_Out.Write((ushort)1);  // nullable
                m_Out.Write((byte)0xE7);
                m_Out.Write((ushort)0xFFFF);
                m_Out.Write(Collation);
                BVarChar(reader.GetName(i));
            }
        }

        /// <summary>
        /// ROW: each value as text in one PLP chunk, NULL as PLP null
        /// </summary>
        void Row(SqliteDataReader reader)
        {
            m_Out.Write((byte)0xD1);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                object value = reader.GetValue(i);
                if (value == DBNull.Value)
                {
                    m_Out.Write(ulong.MaxValue);
                    continue;
                }
                // Every value is sent as text, with blobs as 0x-prefixed hex. A client therefore
                // reads SELECT 1 as the string "1", where SQL Server would send an int.
                byte[] text = Encoding.Unicode.GetBytes(value is byte[] blob ? "0x" + Convert.ToHexString(blob) : Convert.ToString(value, CultureInfo.InvariantCulture));
                m_Out.Write((ulong)text.Length);
                if (text.Length > 0)
                {
                    m_Out.Write(text.Length);
                    m_Out.Write(text);
                }
                m_Out.Write(0);
            }
        }

        /// <summary>
        /// An RPC parameter: name, status, TYPE_INFO and value
        /// </summary>
        SqliteParameter ReadParameter()
        {
            string name = Encoding.Unicode.GetString(Take(2 * m_In[m_At++]));
            m_At++;  // status
            byte type = m_In[m_At++];
            byte[] data;
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D:  // INTN, BITN, FLTN
                    m_At++;
                    int size = m_In[m_At++];
                    data = size == 0 ? null : Take(size);
                    break;
                case 0xE7: case 0xA7: case 0xEF: case 0xAF:  // NVARCHAR, VARCHAR, NCHAR, CHAR
                    int max = U16();
                    m_At += 5;  // collation
                    data = max == 0xFFFF ? ReadPlp() : U16Data();
                    break;
                case 0x63: case 0x23:  // NTEXT, TEXT
                    m_At += 4 + 5;
                    int length = BitConverter.ToInt32(m_In, m_At);
                    m_At += 4;
                    data = length == -1 ? null : Take(length);
                    break;
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not served");
            }
            object value = data == null ? DBNull.Value : type switch
            {
                0x26 => data.Length == 1 ? data[0] : data.Length == 2 ? BitConverter.ToInt16(data) : data.Length == 4 ? BitConverter.ToInt32(data) : (object)BitConverter.ToInt64(data),
                0x68 => data[0] != 0,
                0x6D => data.Length == 4 ? BitConverter.ToSingle(data) : (object)BitConverter.ToDouble(data),
                0xE7 or 0xEF or 0x63 => Encoding.Unicode.GetString(data),
                _ => Encoding.Latin1.GetString(data)
            };
            return new SqliteParameter(name, value);
        }

        byte[] U16Data()
        {
            int length = U16();
            return length == 0xFFFF ? null : Take(length);
        }

        byte[] ReadPlp()
        {
            if (BitConverter.ToUInt64(Take(8)) == ulong.MaxValue)
                return null;
            MemoryStream data = new MemoryStream();
            for (int chunk; (chunk = BitConverter.ToInt32(Take(4))) != 0; )
                data.Write(Take(chunk));
            return data.ToArray();
        }

        byte[] Take(int count)
        {
            m_At += count;
            return m_In[(m_At - count)..m_At];
        }

        int U16()
        {
            return BitConverter.ToUInt16(Take(2));
        }

        void BVarChar(string text)
        {
            m_Out.Write((byte)text.Length);
            m_Out.Write(Encoding.Unicode.GetBytes(text));
        }

        void Done(ushort status, ushort command, long count)
        {
            m_Out.Write((byte)0xFD);
            m_Out.Write(status);
            m_Out.Write(command);
            m_Out.Write(count);
        }

        void Error(int number, byte severity, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            m_Out.Write((byte)0xAA);
            m_Out.Write((ushort)(14 + text.Length));
            m_Out.Write(number);
            m_Out.Write((byte)1);  // state
            m_Out.Write(severity);
            m_Out.Write((ushort)message.Length);
            m_Out.Write(text);
            m_Out.Write((byte)0);  // server name
            m_Out.Write((byte)0);  // procedure name
            m_Out.Write(0);  // line number
        }
    }
}
