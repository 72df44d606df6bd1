// SQL Server stand-in, for the tests and the example only: a small TCP server on 127.0.0.1 that speaks
// the part of the TDS protocol (MS-TDS) that Mono's System.Data.SqlClient sends for this library's calls,
// and hands every statement to SQLite (Microsoft.Data.Sqlite). It is not SQL Server: no TLS, one login.
// Usage: SqlServer <port> <user> <password> <sqlite file>
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{args[0]}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new Session(client, args[1], args[2], args[3]).Run());
}

class Session(TcpClient client, string user, string password, string file)
{
    readonly NetworkStream net = client.GetStream();
    readonly MemoryStream buffer = new();
    BinaryWriter w = null!;
    SqliteConnection? db;
    byte[]? transaction;
    static long transactionCount;
    static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public void Run()
    {
        w = new BinaryWriter(buffer, Encoding.Unicode);
        try
        {
            while (ReadMessage(out var type, out var status, out var m))
            {
                // A pooled connection being reused: SQL Server rolls back what it left open.
                if ((status & 0x08) != 0) EndTransaction();
                var open = true;
                try { open = Handle(type, m); }
                catch (Exception e) when (e is not IOException)
                {
                    buffer.SetLength(0);
                    // The error number is the SQLite error code, or 50000 for any other failure,
                    // always at severity 16, unlike SQL Server, which reports its own error
                    // numbers for the same failures.
                    Error(e is SqliteException s ? s.SqliteErrorCode : 50000, 16, e.Message);
                    Done(0x02);
                }
                Send();
                if (!open) break;
            }
        }
        catch (IOException) { }
        finally
        {
            EndTransaction();
            db?.Dispose();
            client.Dispose();
        }
    }

    bool ReadMessage(out byte type, out byte status, out byte[] message)
    {
        var header = new byte[8];
        var body = new MemoryStream();
        type = status = 0;
        for (var first = true; ; first = false)
        {
            if (net.ReadAtLeast(header, 8, false) < 8) { message = []; return false; }
            if (first) { type = header[0]; status = header[1]; }
            var part = new byte[(header[2] << 8 | header[3]) - 8];
            net.ReadExactly(part);
            body.Write(part);
            if ((header[1] & 0x01) != 0) break;
        }
        message = body.ToArray();
        return true;
    }

    // Returns false when the session must end after this answer (a refused login).
    bool Handle(byte type, byte[] m)
    {
        switch (type)
        {
            case 0x12: PreLogin(); return true;
            case 0x10: return Login(m);
            case 0x01: Execute(Encoding.Unicode.GetString(m[HeadersLength(m)..]), []); return true;
            case 0x03: Rpc(m); return true;
            case 0x0E: TransactionRequest(m); return true;
            case 0x06: Done(0x20); return true;
            default: throw new NotSupportedException($"TDS packet type 0x{type:X2}");
        }
    }

    static int HeadersLength(byte[] m) => BitConverter.ToInt32(m, 0);

    void PreLogin()
    {
        // Options VERSION, ENCRYPTION, INSTOPT, THREADID, MARS: token, big-endian offset and length.
        byte[][] values = { [16, 0, 0, 0, 0, 0], [2], [0], [], [0] };
        var offset = values.Length * 5 + 1;
        for (var i = 0; i < values.Length; i++)
        {
            w.Write(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)values[i].Length });
            offset += values[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var value in values) w.Write(value);
    }

    bool Login(byte[] m)
    {
        string Field(int at, bool password = false)
        {
            int offset = BitConverter.ToUInt16(m, at), length = BitConverter.ToUInt16(m, at + 2) * 2;
            var bytes = m[offset..(offset + length)];
            if (password)
                for (var i = 0; i < bytes.Length; i++)
                {
                    var b = bytes[i] ^ 0xA5;
                    bytes[i] = (byte)(b << 4 | b >> 4);
                }
            return Encoding.Unicode.GetString(bytes);
        }
        var login = Field(40);
        if (login != user || Field(44, true) != password)
        {
            Error(18456, 14, $"Login failed for user '{login}'.");
            Done(0x02);
            return false;
        }
        // Every login opens the same SQLite file and ignores the database named in the login,
        // unlike SQL Server, which opens the requested initial catalog.
        db = new SqliteConnection($"Data Source={file}");
        db.Open();
        EnvChange(7, collation, []);
        var name = "SQL Server stand-in";
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
        w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
        ShortText(name);
        w.Write(new byte[] { 16, 0, 0, 0 });
        Done(0);
        return true;
    }

    // sp_executesql: the statement and the parameter list (sent unnamed), then the values by name.
    void Rpc(byte[] m)
    {
        var at = HeadersLength(m);
        if (BitConverter.ToUInt16(m, at) != 0xFFFF || BitConverter.ToUInt16(m, at + 2) != 10)
            throw new NotSupportedException("only sp_executesql is served");
        at += 6;
        var values = new List<KeyValuePair<string, object?>>();
        while (at < m.Length)
        {
            var name = Encoding.Unicode.GetString(m, at + 1, m[at] * 2);
            at += 1 + m[at] * 2 + 1;
            var type = m[at++];
            int length;
            switch (type)
            {
                case 0x26: // INTN
                case 0x6D: // FLTN
                    length = m[at + 1];
                    at += 2;
                    values.Add(new(name, length == 0 ? null : (type, length) switch
                    {
                        (0x26, 1) => m[at],
                        (0x26, 2) => BitConverter.ToInt16(m, at),
                        (0x26, 4) => BitConverter.ToInt32(m, at),
                        (0x26, _) => BitConverter.ToInt64(m, at),
                        (_, 4) => BitConverter.ToSingle(m, at),
                        _ => BitConverter.ToDouble(m, at),
                    }));
                    break;
                case 0xE7: // NVARCHAR: maximum length, collation, length (FF FF for NULL)
                    length = BitConverter.ToUInt16(m, at + 7);
                    at += 9;
                    values.Add(new(name, length == 0xFFFF ? null : Encoding.Unicode.GetString(m, at, length)));
                    if (length == 0xFFFF) length = 0;
                    break;
                default:
                    throw new NotSupportedException($"parameter type 0x{type:X2}");
            }
            at += length;
        }
        Execute((string)values[0].Value!, values.Skip(2));
    }

    void Execute(string sql, IEnumerable<KeyValuePair<string, object?>> parameters)
    {
        using var command = db!.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        using var reader = command.ExecuteReader();
        do
        {
            if (reader.FieldCount > 0) Result(reader);
        } while (reader.NextResult());
        var counted = Regex.IsMatch(sql, @"^\s*(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase);
        // Only statements that start with INSERT, UPDATE or DELETE report a row count, unlike SQL
        // Server, which also reports how many rows a SELECT returned.
        Done(counted ? (ushort)0x10 : (ushort)0, counted ? reader.RecordsAffected : 0);
    }

    // Each column is sent as a nullable INTN(8), FLTN(8) or NVARCHAR(MAX), after the kind of its values.
    void Result(SqliteDataReader reader)
    {
        // Unlike SQL Server, which describes each column by its declared type and size, the type
        // here follows the values that were read. The declared type counts only when every value
        // in the column is NULL.
        var declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        w.Write((byte)0x81);
        w.Write((ushort)reader.FieldCount);
        var kinds = new byte[reader.FieldCount];
        for (var i = 0; i < kinds.Length; i++)
        {
            var present = rows.Select(row => row[i]).Where(value => value is not DBNull).ToList();
            kinds[i] = present.Count == 0
                ? declared[i].ToUpperInvariant() switch
                {
                    var d when d.Contains("INT") => (byte)0x26,
                    var d when d.Contains("REAL") || d.Contains("FLOA") || d.Contains("DOUB") => (byte)0x6D,
                    _ => (byte)0xE7,
                }
                : present.All(value => value is long) ? (byte)0x26
                : present.All(value => value is long or double) ? (byte)0x6D
                : (byte)0xE7;
            w.Write(0);
            w.Write((ushort)0x0001);
            w.Write(kinds[i]);
            if (kinds[i] == 0xE7) { w.Write((ushort)0xFFFF); w.Write(collation); }
            else w.Write((byte)8);
            ShortText(reader.GetName(i));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (var i = 0; i < kinds.Length; i++)
            {
                var value = row[i];
                if (kinds[i] == 0xE7)
                {
                    if (value is DBNull) { w.Write(ulong.MaxValue); continue; }
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!);
                    w.Write((ulong)text.Length);
                    if (text.Length > 0) { w.Write(text.Length); w.Write(text); }
                    w.Write(0);
                }
                else if (value is DBNull) w.Write((byte)0);
                else
                {
                    w.Write((byte)8);
                    if (kinds[i] == 0x26) w.Write(Convert.ToInt64(value));
                    else w.Write(Convert.ToDouble(value));
                }
            }
        }
        Done(0x01);
    }

    void TransactionRequest(byte[] m)
    {
        switch (BitConverter.ToUInt16(m, HeadersLength(m)))
        {
            case 5:
                Sql("BEGIN");
                transaction = BitConverter.GetBytes(Interlocked.Increment(ref transactionCount));
                EnvChange(8, transaction, []);
                break;
            case 7:
                Sql("COMMIT");
                EnvChange(9, [], transaction ?? []);
                transaction = null;
                break;
            case 8:
                Sql("ROLLBACK");
                EnvChange(10, [], transaction ?? []);
                transaction = null;
                break;
            default:
                throw new NotSupportedException("transaction request");
        }
        Done(0);
    }

    void EndTransaction()
    {
        if (transaction == null) return;
        transaction = null;
        Sql("ROLLBACK");
    }

    void Sql(string text)
    {
        using var command = db!.CreateCommand();
        command.CommandText = text;
        command.ExecuteNonQuery();
    }

    void ShortText(string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write((byte)newValue.Length);
        w.Write(newValue);
        w.Write((byte)oldValue.Length);
        w.Write(oldValue);
    }

    void Error(int number, byte level, string text)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + 1 + 4));
        w.Write(number);
        w.Write((byte)1);
        w.Write(level);
        w.Write((ushort)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
        w.Write((byte)0);
        w.Write((byte)0);
        w.Write(0);
    }

    void Done(ushort status, long count = 0)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    // Answers go out as packets of type 4 of at most 4096 bytes; the last one has status 0x01.
    void Send()
    {
        var data = buffer.ToArray();
        buffer.SetLength(0);
        byte id = 1;
        var at = 0;
        do
        {
            var n = Math.Min(4088, data.Length - at);
            var last = at + n == data.Length;
            net.Write([4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0]);
            net.Write(data, at, n);
            at += n;
        } while (at < data.Length);
    }
}
