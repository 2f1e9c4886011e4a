// Stand-in for SQL Server, and no database: it speaks just enough of the TDS protocol for
// System.Data.SqlClient to log in and run this library's commands (see ../../../shared/tds-notes.md),
// records each request it is sent, answers done, and stores no rows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Dravidor.Stubs
{
    public class SqlServerStub
    {
        public class Request
        {
            /// <summary>BATCH, RPC, BEGIN, COMMIT or ROLLBACK.</summary>
            public string Kind { get; set; }
            /// <summary>The batch text, or the statement of an RPC.</summary>
            public string Text { get; set; }
            /// <summary>An RPC's parameters as "@name=value", in order.</summary>
            public List<string> Parameters { get; } = new List<string>();

            public override string ToString()
            {
                StringBuilder builder = new StringBuilder(Kind);
                if (Text != null)
                    builder.Append(" ").Append(Text);
                foreach (string parameter in Parameters)
                    builder.AppendLine().Append("    ").Append(parameter);
                return builder.ToString();
            }
        }

        readonly TcpListener listener;
        long transactions;

        public List<Request> Requests { get; } = new List<Request>();
        public event Action<Request> Received;
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>Listens on 127.0.0.1 at the port, or at any free port for 0.</summary>
        public SqlServerStub(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        static void Main(string[] args)
        {
            SqlServerStub server = new SqlServerStub(args.Length > 0 ? int.Parse(args[0]) : 0);
            server.Received += request => Console.WriteLine(request);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // stopped
            }
        }

        void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    byte[] transaction = new byte[8];
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        byte[] reply = Answer(type, message, transaction);
                        byte[] header = { 0x04, 0x01, (byte)((reply.Length + 8) >> 8), (byte)(reply.Length + 8), 0, 0, 1, 0 };
                        stream.Write(header, 0, header.Length);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (IOException)
            {
                // the client went away
            }
        }

        /// <summary>Joins the packets of one message; null when the client has closed.</summary>
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header, 8))
                    return null;
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, data, data.Length))
                    return null;
                message.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        byte[] Answer(byte type, byte[] message, byte[] transaction)
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            switch (type)
            {
                case 0x12: // PRELOGIN: VERSION, ENCRYPTION (not supported), INSTOPT, MARS
                    writer.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF });
                    writer.Write(new byte[] { 10, 0, 0, 0, 0, 0, 0x02, 0, 0 });
                    break;
                // Any login is answered with success: the LOGIN7 message is never read, so user
                // name and password are ignored, unlike SQL Server, which checks them.
                case 0x10: // LOGIN7: the collation, LOGINACK, DONE
                    writer.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
                    byte[] program = Encoding.Unicode.GetBytes("SqlServerStub");
                    writer.Write((byte)0xAD);
                    writer.Write((ushort)(10 + program.Length));
                    writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(program.Length / 2) });
                    writer.Write(program);
                    writer.Write(new byte[] { 1, 0, 0, 0 });
                    WriteDone(writer, 0xFD);
                    break;
                // Nothing is run: each batch or RPC is only recorded and answered with one DONE
                // carrying a zero row count, whereas SQL Server executes it and can send rows or
                // errors.
                case 0x01: // SQL batch
                    int headers = BitConverter.ToInt32(message, 0);
                    Record(new Request { Kind = "BATCH", Text = Encoding.Unicode.GetString(message, headers, message.Length - headers) });
                    WriteDone(writer, 0xFD);
                    break;
                case 0x03: // RPC of sp_executesql
                    Record(ReadRpc(message));
                    WriteDone(writer, 0xFE);
                    break;
                case 0x0E: // transaction manager request
                    int request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
                    writer.Write((byte)0xE3);
                    writer.Write((ushort)11);
                    if (request == 5)
                    {
                        Array.Copy(BitConverter.GetBytes(Interlocked.Increment(ref transactions)), transaction, 8);
                        Record(new Request { Kind = "BEGIN" });
                        writer.Write(new byte[] { 8, 8 });
                        writer.Write(transaction);
                        writer.Write((byte)0);
                    }
                    else
                    {
                        Record(new Request { Kind = request == 7 ? "COMMIT" : "ROLLBACK" });
                        writer.Write(new byte[] { (byte)(request == 7 ? 9 : 10), 0, 8 });
                        writer.Write(transaction);
                    }
                    WriteDone(writer, 0xFD);
                    break;
                default:
                    // Any other message type throws, and the catch in Serve then ends the
                    // connection, whereas SQL Server would answer it.
                    throw new IOException("TDS message type 0x" + type.ToString("X2") + " is not served");
            }
            return reply.ToArray();
        }

        static void WriteDone(BinaryWriter writer, byte token)
        {
            writer.Write(token);
            writer.Write((ushort)0); // status: final
            writer.Write((ushort)0); // current command
            writer.Write(0L);        // row count
        }

        void Record(Request request)
        {
            lock (Requests)
                Requests.Add(request);
            Received?.Invoke(request);
        }

        /// <summary>
        /// Reads an RPC of sp_executesql: the statement, the declarations, then @p0, @p1, ...
        /// </summary>
        static Request ReadRpc(byte[] message)
        {
            Request request = new Request { Kind = "RPC" };
            int position = BitConverter.ToInt32(message, 0) + 4 + 2; // ALL_HEADERS, FF FF 0A 00, option flags
            for (int index = 0; position < message.Length; index++)
            {
                int nameLength = message[position] * 2;
                string name = Encoding.Unicode.GetString(message, position + 1, nameLength);
                position += 1 + nameLength + 1; // name, status
                string value = ReadValue(message, ref position);
                if (index == 0)
                    request.Text = value;
                else if (index > 1)
                    request.Parameters.Add(name + "=" + value);
            }
            return request;
        }

        /// <summary>Reads one parameter's TYPE_INFO and value, and gives the value in readable form.</summary>
        static string ReadValue(byte[] message, ref int position)
        {
            byte type = message[position++];
            int length;
            switch (type)
            {
                case 0xE7: // nvarchar: max length (2), collation (5), length (2; FF FF = NULL)
                    length = BitConverter.ToUInt16(message, position + 7);
                    position += 9;
                    if (length == 0xFFFF)
                        return "NULL";
                    position += length;
                    return Encoding.Unicode.GetString(message, position - length, length);
                case 0x63: // ntext: max length (4), collation (5), length (4)
                    length = BitConverter.ToInt32(message, position + 9);
                    position += 13 + length;
                    return Encoding.Unicode.GetString(message, position - length, length);
                case 0x6C: // decimal: max length, precision, scale, length, sign, magnitude
                    byte scale = message[position + 2];
                    length = message[position + 3];
                    position += 4 + length;
                    if (length == 0)
                        return "NULL";
                    byte[] magnitude = new byte[16];
                    Array.Copy(message, position - length + 1, magnitude, 0, length - 1);
                    return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4),
                        BitConverter.ToInt32(magnitude, 8), message[position - length] == 0, scale).ToString(CultureInfo.InvariantCulture);
            }

            // fixed-length types: max length (1), length (1; 0 = NULL), little-endian bytes
            length = message[position + 1];
            position += 2 + length;
            if (length == 0)
                return "NULL";
            int start = position - length;
            switch (type)
            {
                case 0x24:
                    byte[] guid = new byte[16];
                    Array.Copy(message, start, guid, 0, 16);
                    return new Guid(guid).ToString();
                case 0x26:
                case 0x68:
                    long number = 0;
                    for (int i = length - 1; i >= 0; i--)
                        number = (number << 8) | message[start + i];
                    return (length == 2 ? (short)number : length == 4 ? (int)number : number).ToString(CultureInfo.InvariantCulture);
                case 0x6D:
                    if (length == 4)
                        return BitConverter.ToSingle(message, start).ToString("R", CultureInfo.InvariantCulture);
                    return BitConverter.ToDouble(message, start).ToString("R", CultureInfo.InvariantCulture);
                case 0x6F: // days since 1900-01-01, then 1/300 s since midnight
                    DateTime date = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(message, start))
                        .AddTicks(BitConverter.ToUInt32(message, start + 4) * TimeSpan.TicksPerSecond / 300);
                    return date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                default:
                    // Parameters of any other type throw the same way and end the connection,
                    // whereas SQL Server accepts them.
                    throw new IOException("TDS type 0x" + type.ToString("X2") + " is not served");
            }
        }
    }
}
