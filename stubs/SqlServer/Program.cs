// SQL Server stand-in for TestGrid: not SQL Server. It takes System.Data.SqlClient's TDS connection on
// 127.0.0.1 and runs each stored procedure call (RPC) as CALL <name>(<the parameters, in the order sent>)
// on MariaDB, handing back every result set. Any login is taken; nothing is encrypted.
// Usage: dotnet SqlServer.dll <port> <MariaDB connection string>
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

// Each accepted connection is served on its own task with its own MariaDB connection, which stays
// closed until the first RPC arrives.
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client, args[1]));
}

static void Serve(TcpClient client, string mariaDb)
{
    using var stream = client.GetStream();
    using var db = new MySqlConnection(mariaDb);
    try
    {
        while (true)
        {
            var (type, message) = ReadMessage(stream);
            // Message types other than pre-login, login and RPC, such as a SQL batch, get no
            // answer here, whereas SQL Server answers them.
            if (type == 0x12) Send(stream, PreLogin());
            else if (type == 0x10) Send(stream, Login());
            else if (type == 0x03) Send(stream, Rpc(db, message));
        }
    }
    catch (IOException) { }
    finally { client.Close(); }
}

// A message is one or more packets; bit 0x01 of the status marks the last one.
static (int, byte[]) ReadMessage(Stream stream)
{
    var message = new MemoryStream();
    var header = new byte[8];
    do
    {
        stream.ReadExactly(header);
        var body = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(body);
        message.Write(body);
    } while ((header[1] & 0x01) == 0);
    return (header[0], message.ToArray());
}

static void Send(Stream stream, byte[] data)
{
    byte packetId = 1;
    for (int at = 0; ; at += 4088)
    {
        int length = Math.Min(4088, data.Length - at);
        bool last = at + length == data.Length;
        stream.Write([0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0]);
        stream.Write(data, at, length);
        if (last) return;
    }
}

static byte[] PreLogin()
{
    // VERSION, ENCRYPTION (0x02: not supported), INSTOPT, THREADID, MARS, then the terminator and the data.
    byte[] lengths = [6, 1, 1, 4, 1];
    var w = new MemoryStream();
    int offset = lengths.Length * 5 + 1;
    for (int option = 0; option < lengths.Length; option++)
    {
        w.Write([(byte)option, 0, (byte)offset, 0, lengths[option]]);
        offset += lengths[option];
    }
    w.Write([0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02, 0, 0, 0, 0, 0, 0]);
    return w.ToArray();
}

static byte[] Login()
{
    var w = new BinaryWriter(new MemoryStream());
    w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
    var program = Encoding.Unicode.GetBytes("TestGrid");
    w.Write((byte)0xAD); w.Write((ushort)(10 + program.Length)); w.Write((byte)1);
    w.Write([0x74, 0, 0, 0x04]); w.Write((byte)(program.Length / 2)); w.Write(program); w.Write([15, 0, 0x07, 0xD0]);
    Done(w, 0xFD, 0, 0);
    return ((MemoryStream)w.BaseStream).ToArray();
}

static byte[] Rpc(MySqlConnection db, byte[] m)
{
    var w = new BinaryWriter(new MemoryStream());
    try
    {
        int p = BitConverter.ToInt32(m, 0); // ALL_HEADERS
        int nameLength = BitConverter.ToUInt16(m, p) * 2;
        string procedure = Encoding.Unicode.GetString(m, p + 2, nameLength);
        p += 2 + nameLength + 2; // the name and the option flags
        var values = new List<object>();
        // Only INTN and NVARCHAR parameters are read, and any other type fails the call, while SQL
        // Server accepts all of its parameter types.
        while (p < m.Length)
        {
            p += 1 + m[p] * 2 + 1; // the parameter's name and status
            byte type = m[p++];
            if (type == 0x26) // INTN
            {
                int length = m[p + 1];
                values.Add(length == 0 ? DBNull.Value : BitConverter.ToInt32(m, p + 2));
                p += 2 + length;
            }
            else if (type == 0xE7) // NVARCHAR: max length, collation, then the value
            {
                int length = BitConverter.ToUInt16(m, p + 7);
                values.Add(length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(m, p + 9, length));
                p += 9 + (length == 0xFFFF ? 0 : length);
            }
            else throw new NotSupportedException($"parameter type 0x{type:X2}");
        }
        if (db.State != ConnectionState.Open) db.Open();
        using var command = new MySqlCommand($"CALL {procedure}({string.Join(", ", values.Select((_, i) => "@p" + i))})", db);
        for (int i = 0; i < values.Count; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
        using var reader = command.ExecuteReader();
        do
        {
            if (reader.FieldCount > 0) ResultSet(w, reader);
        } while (reader.NextResult());
        Done(w, 0xFE, 0, 0);
    }
    catch (Exception e) when (e is MySqlException or NotSupportedException)
    {
        w = new BinaryWriter(new MemoryStream());
        var text = Encoding.Unicode.GetBytes(e.Message);
        w.Write((byte)0xAA); w.Write((ushort)(14 + text.Length)); w.Write(50000); w.Write((byte)1); w.Write((byte)16);
        w.Write((ushort)(text.Length / 2)); w.Write(text); w.Write((byte)0); w.Write((byte)0); w.Write(0);
        Done(w, 0xFD, 0x02, 0);
    }
    return ((MemoryStream)w.BaseStream).ToArray();
}

// COLMETADATA and ROW tokens: integer columns as INTN of length 4, all else as NVARCHAR.
static void ResultSet(BinaryWriter w, MySqlDataReader reader)
{
    int count = reader.FieldCount;
    var integer = new bool[count];
    w.Write((byte)0x81); w.Write((ushort)count);
    for (int i = 0; i < count; i++)
    {
        var code = Type.GetTypeCode(reader.GetFieldType(i));
        // Every integer column is sent as a 4-byte int and every other column as NVARCHAR text,
        // whereas SQL Server sends each column's own type.
        integer[i] = code >= TypeCode.SByte && code <= TypeCode.UInt64;
        w.Write(0); w.Write((ushort)0x0001); // user type; flags: nullable
        if (integer[i]) w.Write([0x26, 4]);
        else { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); }
        var name = Encoding.Unicode.GetBytes(reader.GetName(i));
        w.Write((byte)(name.Length / 2)); w.Write(name);
    }
    long rows = 0;
    for (; reader.Read(); rows++)
    {
        w.Write((byte)0xD1);
        for (int i = 0; i < count; i++)
        {
            if (reader.IsDBNull(i)) { if (integer[i]) w.Write((byte)0); else w.Write((ushort)0xFFFF); }
            else if (integer[i]) { w.Write((byte)4); w.Write(Convert.ToInt32(reader.GetValue(i))); }
            else
            {
                var text = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)!);
                w.Write((ushort)text.Length); w.Write(text);
            }
        }
    }
    Done(w, 0xFF, 0x11, rows); // DONEINPROC: more, count
}

static void Done(BinaryWriter w, byte token, ushort status, long rows)
{
    w.Write(token); w.Write(status); w.Write((ushort)0); w.Write(rows);
}

partial class Program
{
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
}
