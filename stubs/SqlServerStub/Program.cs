// Stands in for Microsoft SQL Server holding the mail queue table (emails) that SimpleMailerDb and
// SimpleMailer in MODE.DB write to through System.Data.SqlClient. It speaks just enough TDS 7.4:
// PRELOGIN is answered without encryption, any LOGIN7 gets a login acknowledgement, and an
// sp_executesql RPC whose statement is an INSERT INTO emails is appended to the record file as one
// JSON line (the statement and every parameter's name and value as the client sent them) and
// answered with a DONE token counting one row. Anything else gets a TDS error back.
// Usage: mono SqlServerStub.exe PORT RECORD_FILE   (listens on 127.0.0.1:PORT)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace SqlServerStub
{
    public static class Program
    {
        private static string recordFile;
        private static readonly object recordLock = new object();

        public static void Main(string[] args)
        {
            recordFile = args[1];
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SqlServerStub listening on " + listener.LocalEndpoint);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (ReadMessage(stream, out byte type, out byte[] data))
                        Write(stream, Answer(type, data));
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private static byte[] Answer(byte type, byte[] data)
        {
            try
            {
                switch (type)
                {
                    case 0x12: return PreLogin();
                    case 0x10: return LoginAck();
                    case 0x03: return Rpc(data);
                    default: return Error($"Message type 0x{type:X2} is not supported by the stand-in.");
                }
            }
            catch (Exception ex)
            {
                return Error("The stand-in could not read the request: " + ex.Message);
            }
        }

        // A message is one or more packets, each with an 8-byte header (type, status, big-endian
        // length including the header, SPID, packet id, window); status bit 0x01 ends the message.
        private static bool ReadMessage(Stream stream, out byte type, out byte[] data)
        {
            var body = new MemoryStream();
            byte status;
            type = 0;
            data = null;
            do
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null)
                    return false;
                type = header[0];
                status = header[1];
                byte[] chunk = ReadExactly(stream, (header[2] << 8 | header[3]) - 8);
                if (chunk == null)
                    return false;
                body.Write(chunk, 0, chunk.Length);
            } while ((status & 0x01) == 0);
            data = body.ToArray();
            return true;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return null;
            }
            return buffer;
        }

        // Answers go back as one tabular-result packet (type 0x04) marked end of message.
        private static void Write(Stream stream, byte[] payload)
        {
            int length = payload.Length + 8;
            var header = new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 };
            stream.Write(header, 0, 8);
            stream.Write(payload, 0, payload.Length);
        }

        // Option table (token, big-endian offset and length) ended by 0xFF, then the data:
        // VERSION 15.0.0.0 and ENCRYPTION 0x02 (not supported), so the client never starts TLS.
        private static byte[] PreLogin()
        {
            return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 0x02 };
        }

        private static byte[] LoginAck()
        {
            byte[] ack = Build(w =>
            {
                w.Write((byte)1);                               // interface: T-SQL
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4, high byte first
                BVarChar(w, "SqlServerStub");
                w.Write(new byte[] { 15, 0, 0, 0 });            // program version
            });
            return Build(w =>
            {
                // ENVCHANGE type 7: the server collation (LCID 0x0409 case-insensitive, sort id 52,
                // i.e. SQL_Latin1_General_CP1_CI_AS); the client puts it on every string parameter.
                w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
                w.Write((byte)0xAD);
                w.Write((ushort)ack.Length);
                w.Write(ack);
                Done(w, 0x0000, 0);
            });
        }

        // RPC request: ALL_HEADERS (its DWORD length counts itself), the procedure as a name or as
        // 0xFFFF and a well-known id (10 is sp_executesql), option flags, then the parameters.
        private static byte[] Rpc(byte[] data)
        {
            var reader = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
            reader.BaseStream.Position = reader.ReadUInt32();
            ushort nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "") : Chars(reader, nameLength);
            reader.ReadUInt16();                                 // option flags
            var values = new List<string>();
            var parameters = new Dictionary<string, string>();
            while (reader.BaseStream.Position < data.Length)
            {
                string name = Chars(reader, reader.ReadByte());
                reader.ReadByte();                               // status flags
                string value = ReadValue(reader);
                values.Add(value);
                if (name.Length > 0)
                    parameters[name] = value;
            }

            // sp_executesql takes the statement and the parameter declarations unnamed, then the
            // statement's own parameters by name.
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count < 2 || values[0] == null
                || !values[0].StartsWith("INSERT INTO emails ", StringComparison.OrdinalIgnoreCase))
                return Error("The stand-in only takes the parameterised INSERT INTO emails sent through sp_executesql.");

            lock (recordLock)
                File.AppendAllText(recordFile, JsonConvert.SerializeObject(new { statement = values[0], parameters }) + "\n");
            return Build(w => Done(w, 0x0010, 1));               // DONE_COUNT: one row inserted
        }

        // The types the mailers' parameters arrive as: INTN (0x26) and NVARCHAR (0xE7, with a
        // 5-byte collation); nvarchar(max) values come as PLP chunks. NULL is recorded as null.
        private static string ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type == 0x26)
            {
                reader.ReadByte();
                switch (reader.ReadByte())
                {
                    case 0: return null;
                    case 1: return reader.ReadByte().ToString();
                    case 2: return reader.ReadInt16().ToString();
                    case 4: return reader.ReadInt32().ToString();
                    default: return reader.ReadInt64().ToString();
                }
            }
            if (type != 0xE7)
                throw new NotSupportedException($"parameter type 0x{type:X2} is not supported.");

            ushort maxLength = reader.ReadUInt16();
            reader.ReadBytes(5);
            if (maxLength != 0xFFFF)
            {
                ushort length = reader.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
            }
            if (reader.ReadUInt64() == ulong.MaxValue)
                return null;
            var text = new MemoryStream();
            for (int chunk; (chunk = reader.ReadInt32()) != 0;)
                text.Write(reader.ReadBytes(chunk), 0, chunk);
            return Encoding.Unicode.GetString(text.ToArray());
        }

        // ERROR token (number 50000, state 1, class 16, message, server, procedure, line) and a
        // DONE with the error bit, so the client throws a SqlException with this message.
        private static byte[] Error(string message)
        {
            byte[] error = Build(w =>
            {
                w.Write(50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(w, "SqlServerStub");
                BVarChar(w, "");
                w.Write(0);
            });
            return Build(w =>
            {
                w.Write((byte)0xAA);
                w.Write((ushort)error.Length);
                w.Write(error);
                Done(w, 0x0002, 0);
            });
        }

        private static void Done(BinaryWriter w, ushort status, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static string Chars(BinaryReader reader, int count)
        {
            return Encoding.Unicode.GetString(reader.ReadBytes(count * 2));
        }

        private static byte[] Build(Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
                write(writer);
            return stream.ToArray();
        }
    }
}
