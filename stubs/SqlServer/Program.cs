// A stand-in for SQL Server, not SQL Server: it answers System.Data.SqlClient over TDS on
// 127.0.0.1:1433 (SQL Browser on 1434) for what this project sends, accepts any login, and runs
// every statement on a SQLite data file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static SqliteConnection db;

        // Arguments: the SQLite data file, then script files (the schema) to run at start.
        public static void Main(string[] args)
        {
            db = new SqliteConnection("Data Source=" + args[0]);
            db.Open();
            foreach (var script in args.Skip(1))
                Execute(File.ReadAllText(script), new Dictionary<string, object>(), new BinaryWriter(new MemoryStream()));
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            var tcp = new TcpListener(IPAddress.Loopback, 1433);
            tcp.Start();
            new Thread(() => Browser(udp)) { IsBackground = true }.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:1433, SQL Browser on 127.0.0.1:1434, data in " + args[0]);
            while (true)
            {
                var client = tcp.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Browser(UdpClient udp)
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                var request = udp.Receive(ref from);
                // Only the single-instance request 0x04 is answered, and for any instance name,
                // always with port 1433. SQL Server Browser also answers the enumeration requests
                // and replies only for instances that exist.
                if (request.Length < 2 || request[0] != 0x04)
                    continue;
                var instance = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
                var text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + instance
                    + ";IsClustered;No;Version;11.0.2100.60;tcp;1433;;");
                var reply = new byte[] { 0x05, (byte)text.Length, (byte)(text.Length >> 8) }.Concat(text).ToArray();
                udp.Send(reply, reply.Length, from);
            }
        }

        // Serves one pooled connection, message after message, until the client closes it.
        static void Serve(TcpClient client)
        {
            using var stream = client.GetStream();
            try
            {
                while (true)
                {
                    var message = Read(stream, out var type);
                    var reply = new MemoryStream();
                    var w = new BinaryWriter(reply);
                    switch (type)
                    {
                        case 0x12: // PRELOGIN: VERSION, and ENCRYPTION 0x02 (not supported)
                            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0x08, 0x34, 0, 0, 2 });
                            break;
                        case 0x10: // LOGIN7, any login: ENVCHANGE collation, LOGINACK, DONE
                            w.Write(new byte[] { 0xE3, 8, 0, 7, 5 }); w.Write(collation); w.Write((byte)0);
                            var name = Encoding.Unicode.GetBytes("SQL Server stand-in");
                            w.Write((byte)0xAD); w.Write((ushort)(10 + name.Length)); w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                            w.Write((byte)(name.Length / 2)); w.Write(name); w.Write(new byte[] { 11, 0, 0x08, 0x34 });
                            Done(w, 0, 0);
                            break;
                        case 0x01: // SQL batch
                            var skip = BitConverter.ToInt32(message, 0);
                            Execute(Encoding.Unicode.GetString(message, skip, message.Length - skip), new Dictionary<string, object>(), w);
                            break;
                        case 0x03: // RPC: sp_executesql
                            Rpc(new BinaryReader(new MemoryStream(message)), w);
                            break;
                        // Other message types get no reply here. SQL Server answers them, for
                        // instance an attention to cancel a request with a DONE that acknowledges
                        // it.
                        default:
                            continue;
                    }
                    Send(stream, reply.ToArray());
                }
            }
            catch (IOException)
            {
            }
        }

        static byte[] Read(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(payload);
                message.Write(payload);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        static void Send(Stream stream, byte[] data)
        {
            byte id = 1;
            for (var at = 0; ; at += 4088)
            {
                var length = Math.Min(4088, data.Length - at);
                var last = at + length == data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
                stream.Write(data, at, length);
                if (last)
                    return;
            }
        }

        // sp_executesql: the statement, its declarations (skipped), then the named values.
        static void Rpc(BinaryReader r, BinaryWriter w)
        {
            r.ReadBytes(r.ReadInt32() - 4 + 6); // ALL_HEADERS, 0xFFFF, proc id 10, option flags
            string sql = null;
            var values = new Dictionary<string, object>();
            for (var i = 0; r.BaseStream.Position < r.BaseStream.Length; i++)
            {
                var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                // Each parameter is read as NVARCHAR whatever its declaration says, and the
                // declarations string is dropped. SQL Server accepts and types parameters by their
                // declared types.
                r.ReadBytes(2); // status, type 0xE7 (NVARCHAR)
                var max = r.ReadUInt16();
                r.ReadBytes(5); // collation
                string value = null;
                if (max != 0xFFFF)
                {
                    var n = r.ReadUInt16();
                    if (n != 0xFFFF)
                        value = Encoding.Unicode.GetString(r.ReadBytes(n));
                }
                else if (r.ReadUInt64() != ulong.MaxValue) // PLP: chunks ended by a 0 length
                {
                    var bytes = new MemoryStream();
                    for (int n; (n = r.ReadInt32()) != 0;)
                        bytes.Write(r.ReadBytes(n));
                    value = Encoding.Unicode.GetString(bytes.ToArray());
                }
                if (i == 0)
                    sql = value;
                else if (i > 1)
                    values[name] = value;
            }
            Execute(sql, values, w);
        }

        // Runs the statement on SQLite and answers its rows (all as text) or its count, or ERROR.
        static void Execute(string sql, Dictionary<string, object> values, BinaryWriter w)
        {
            lock (db)
            {
                try
                {
                    using var cmd = new SqliteCommand(sql, db);
                    foreach (var value in values)
                        cmd.Parameters.AddWithValue(value.Key, value.Value ?? DBNull.Value);
                    using var reader = cmd.ExecuteReader();
                    long rows = 0;
                    if (reader.FieldCount > 0)
                    {
                        w.Write((byte)0x81); w.Write((ushort)reader.FieldCount);
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            w.Write(0); w.Write((ushort)1); w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(collation);
                            w.Write((byte)reader.GetName(i).Length); w.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
                        }
                        for (; reader.Read(); rows++)
                        {
                            w.Write((byte)0xD1);
                            for (var i = 0; i < reader.FieldCount; i++)
                            {
                                if (reader.IsDBNull(i))
                                {
                                    w.Write(ulong.MaxValue);
                                    continue;
                                }
                                var bytes = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                                w.Write((ulong)bytes.Length);
                                if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                                w.Write(0);
                            }
                        }
                    }
                    else
                        rows = Math.Max(0, reader.RecordsAffected);
                    Done(w, 0x10, rows);
                }
                catch (Exception e)
                {
                    w.BaseStream.SetLength(0);
                    var message = Encoding.Unicode.GetBytes(e.Message);
                    // Every failure is answered as error 50000, state 1, class 16, with SQLite's
                    // own message text (such as "no such table: x"). SQL Server sends the engine's
                    // own error number and message for each error instead.
                    w.Write((byte)0xAA); w.Write((ushort)(14 + message.Length)); w.Write(50000); w.Write((byte)1); w.Write((byte)16);
                    w.Write((ushort)e.Message.Length); w.Write(message); w.Write((byte)0); w.Write((byte)0); w.Write(1);
                    Done(w, 0x02, 0);
                }
            }
        }

        static void Done(BinaryWriter w, ushort status, long rows)
        {
            w.Write((byte)0xFD); w.Write(status); w.Write((ushort)0); w.Write(rows);
        }
    }
}
