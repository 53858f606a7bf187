// Stand-in for Microsoft SQL Server: a small TDS server that the real System.Data.SqlClient talks to.
// It answers prelogin (no encryption), login, SQL batches and sp_executesql calls, and runs each in one in-memory SQLite database.
using Microsoft.Data.Sqlite;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new TdsListener(args.Length > 0 ? int.Parse(args[0]) : 1433, args.Length > 1 ? args[1] : null);
            Console.WriteLine($"SQL Server (stand-in) escuchando en 127.0.0.1:{listener.Port}");
            listener.Run();
        }
    }

    /// <summary>
    /// Servidor TDS sobre una base SQLite en memoria.
    /// </summary>
    public class TdsListener
    {
        private readonly TcpListener _listener;
        private readonly SqliteConnection _database = new SqliteConnection("Data Source=:memory:");

        /// <summary>
        /// Abre la base, ejecuta el script de esquema (si hay) y escucha en el puerto (0: uno libre).
        /// </summary>
        public TdsListener(int port, string schemaFile)
        {
            _database.Open();
            if (schemaFile != null)
            {
                using var command = new SqliteCommand(File.ReadAllText(schemaFile), _database);
                command.ExecuteNonQuery();
            }

            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Atiende cada conexión en su propio hilo, sin fin.
        /// </summary>
        public void Run()
        {
            while (true)
            {
                var client = _listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var (type, message) = Receive(stream);
                        var answer = new BinaryWriter(new MemoryStream());
                        if (type == 0x12)
                            answer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                        else if (type == 0x10)
                            LoginAck(answer);
                        else if (type == 0x01)
                            Execute(answer, Encoding.Unicode.GetString(message.AsSpan(BitConverter.ToInt32(message))), []);
                        else if (type == 0x03)
                            ExecuteSql(answer, message);
                        Send(stream, ((MemoryStream)answer.BaseStream).ToArray());
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Lee un mensaje completo, que puede ocupar varios paquetes.
        /// </summary>
        private static (byte Type, byte[] Message) Receive(Stream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            return (header[0], message.ToArray());
        }

        /// <summary>
        /// Envía la respuesta en paquetes de tipo 0x04 de 4096 bytes como máximo.
        /// </summary>
        private static void Send(Stream stream, byte[] data)
        {
            var packetId = 1;
            var offset = 0;
            do
            {
                var size = Math.Min(4088, data.Length - offset);
                var last = offset + size == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, (byte)packetId++, 0 });
                stream.Write(data, offset, size);
                offset += size;
            }
            while (offset < data.Length);
        }

        /// <summary>
        /// The login packet is never read, so any user and password are accepted, unlike SQL
        /// Server, which checks them.
        /// </summary>
        private static void LoginAck(BinaryWriter answer)
        {
            Token(answer, 0xE3, token => token.Write(new byte[] { 7, 5, 9, 4, 0xD0, 0, 0x34, 0 }));
            Token(answer, 0xAD, token =>
            {
                token.Write((byte)1);
                token.Write(new byte[] { 0x74, 0, 0, 4 });
                Text(token, "SQL Server (stand-in)", false);
                token.Write(new byte[] { 16, 0, 0, 0 });
            });
            Done(answer, 0, 0, 0);
        }

        /// <summary>
        /// Lee una llamada a sp_executesql (tras ALL_HEADERS, 0xFFFF, el ProcID y las opciones: texto, declaración y parámetros NVARCHAR o INTN) y la ejecuta.
        /// </summary>
        private void ExecuteSql(BinaryWriter answer, byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            // Every RPC is run as sp_executesql: the procedure is not checked, six bytes after the
            // headers are skipped and the first parameter is executed as SQL, unlike SQL Server,
            // which calls the procedure requested.
            reader.BaseStream.Position = BitConverter.ToInt32(message) + 6;
            var values = new List<SqliteParameter>();
            while (reader.BaseStream.Position < message.Length)
            {
                var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                object value;
                // Only NVARCHAR parameters are read as text; any other type is read as an integer,
                // unlike SQL Server, which takes every declared type.
                if (reader.ReadByte() == 0xE7)
                {
                    reader.ReadBytes(7);
                    var length = reader.ReadUInt16();
                    value = length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(length));
                }
                else
                {
                    reader.ReadByte();
                    var bytes = reader.ReadBytes(reader.ReadByte());
                    value = bytes.Length == 0 ? DBNull.Value : bytes.Length == 4 ? BitConverter.ToInt32(bytes) : BitConverter.ToInt64(bytes);
                }
                values.Add(new SqliteParameter(name, value));
            }

            Execute(answer, (string)values[0].Value, values.Skip(2));
        }

        /// <summary>
        /// Ejecuta el batch en SQLite y escribe filas, filas afectadas o el error.
        /// </summary>
        private void Execute(BinaryWriter answer, string query, IEnumerable<SqliteParameter> parameters)
        {
            // Only a leading SELECT TOP n and a DELETE without FROM are rewritten; everything else
            // runs as SQLite SQL, not T-SQL.
            query = Regex.Replace(query, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*)$", "SELECT $2 LIMIT $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            query = Regex.Replace(query, @"^\s*DELETE\s+(?!FROM\s)(\S+)\s+WHERE\b", "DELETE FROM $1 WHERE", RegexOptions.IgnoreCase);
            lock (_database)
            {
                try
                {
                    using var command = new SqliteCommand(query, _database);
                    command.Parameters.AddRange(parameters);
                    using var reader = command.ExecuteReader();
                    if (reader.FieldCount == 0)
                    {
                        Done(answer, 0x10, 0, reader.RecordsAffected);
                        return;
                    }

                    answer.Write((byte)0x81);
                    answer.Write((ushort)reader.FieldCount);
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        // Every column is declared NVARCHAR and each value is sent as its text,
                        // unlike SQL Server, which sends each column's own type.
                        answer.Write(new byte[] { 0, 0, 0, 0, 9, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                        Text(answer, reader.GetName(i), false);
                    }

                    var rows = 0;
                    while (reader.Read())
                    {
                        answer.Write((byte)0xD1);
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            if (reader.IsDBNull(i))
                                answer.Write((ushort)0xFFFF);
                            else
                            {
                                var bytes = Encoding.Unicode.GetBytes(reader.GetString(i));
                                answer.Write((ushort)bytes.Length);
                                answer.Write(bytes);
                            }
                        }
                        rows++;
                    }

                    Done(answer, 0x10, 0xC1, rows);
                }
                catch (SqliteException ex)
                {
                    // Any SQLite failure becomes one error carrying SQLite's message, unlike SQL
                    // Server, which reports its own error numbers and text.
                    Token(answer, 0xAA, token =>
                    {
                        token.Write(50000);
                        token.Write((byte)1);
                        token.Write((byte)16);
                        Text(token, ex.Message, true);
                        Text(token, "SqlServer", false);
                        Text(token, string.Empty, false);
                        token.Write(1);
                    });
                    Done(answer, 0x02, 0, 0);
                }
            }
        }

        private static void Done(BinaryWriter answer, ushort status, ushort command, long rows)
        {
            answer.Write((byte)0xFD);
            answer.Write(status);
            answer.Write(command);
            answer.Write(rows);
        }

        /// <summary>
        /// Escribe un token con su longitud de 2 bytes delante.
        /// </summary>
        private static void Token(BinaryWriter answer, byte type, Action<BinaryWriter> write)
        {
            var token = new BinaryWriter(new MemoryStream());
            write(token);
            answer.Write(type);
            answer.Write((ushort)token.BaseStream.Length);
            answer.Write(((MemoryStream)token.BaseStream).ToArray());
        }

        /// <summary>
        /// Escribe un texto UCS-2 precedido de su longitud en caracteres (2 bytes si wide, si no 1).
        /// </summary>
        private static void Text(BinaryWriter writer, string text, bool wide)
        {
            var bytes = Encoding.Unicode.GetBytes(text);
            if (wide)
                writer.Write((ushort)text.Length);
            else
                writer.Write((byte)text.Length);
            writer.Write(bytes);
        }
    }
}
