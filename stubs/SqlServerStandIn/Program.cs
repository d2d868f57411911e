// Stand-in for SQL Server, for development and tests only: a small TDS listener on 127.0.0.1 that
// hands each SQL batch to its own MariaDB session (database `dbo`, sql_mode MSSQL) and sends back
// MariaDB's result sets, row counts and errors. It speaks what Microsoft.Data.SqlClient sends for
// this program: PRELOGIN, LOGIN7, SQL batches, transaction begin/commit/rollback, the
// reset-connection flag and attention.
// Left out: TLS (connect with Encrypt=False), sign-in (any login is accepted), RPC and parameters,
// every result type but NVARCHAR, and all dialect work but the two rewrites below. DDL commits by
// itself in MariaDB, so a rollback does not undo it.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

var port = int.Parse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "14330");
var mariaDb = Environment.GetEnvironmentVariable("STANDIN_MARIADB")
    ?? "Server=/run/mysqld/mysqld.sock;Protocol=Unix;User ID=standin;Password=standin;Database=dbo";

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new TdsSession(client, mariaDb).RunAsync());
}

sealed class TdsSession
{
    // Replies are split into packets of this size (header included) until the client is told
    // otherwise, which this stand-in never does.
    const int PacketSize = 4096;
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    static readonly Regex Clustered = new(@"\b(NON)?CLUSTERED\s+", RegexOptions.IgnoreCase);
    static readonly Regex BareNvarchar = new(@"\bnvarchar\b(?!\s*\()", RegexOptions.IgnoreCase);

    readonly TcpClient _client;
    readonly NetworkStream _stream;
    readonly MySqlConnection _db;
    readonly MemoryStream _reply = new();
    readonly BinaryWriter _w;
    long _transactionId;

    public TdsSession(TcpClient client, string mariaDbConnectionString)
    {
        _client = client;
        _stream = client.GetStream();
        _db = new MySqlConnection(mariaDbConnectionString);
        _w = new BinaryWriter(_reply);
    }

    public async Task RunAsync()
    {
        using var client = _client;
        await using var db = _db;
        try
        {
            while (await ReadMessageAsync() is var (type, status, payload))
            {
                _reply.SetLength(0);
                try
                {
                    // Status bit 0x08: the client reopened a pooled connection.
                    if ((status & 0x08) != 0)
                        await ResetAsync();
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: await LoginAsync(); break;
                        case 0x01: await BatchAsync(payload); break;
                        case 0x0E: await TransactionAsync(payload); break;
                        case 0x06: WriteDone(0x20, 0); break;
                        default: throw new InvalidDataException($"TDS message type 0x{type:X2} is not supported");
                    }
                }
                catch (MySqlException ex)
                {
                    WriteError(ex);
                    WriteDone(0x02, 0);
                }
                await SendAsync();
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or MySqlException)
        {
            Console.WriteLine($"Session ended: {ex.Message}");
        }
    }

    async Task<(byte Type, byte Status, byte[] Payload)?> ReadMessageAsync()
    {
        var header = new byte[8];
        var payload = new MemoryStream();
        for (var first = true; ; first = false)
        {
            // Status bit 0x01 marks the last packet of a message.
            if (await _stream.ReadAtLeastAsync(header, 8, throwOnEndOfStream: false) < 8)
                return first ? null : throw new IOException("Connection closed inside a message");
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            await _stream.ReadExactlyAsync(body);
            payload.Write(body);
            if ((header[1] & 0x01) != 0)
                return (header[0], header[1], payload.ToArray());
        }
    }

    void PreLogin()
    {
        // Option table (token, offset, length; big-endian) ended by 0xFF, then the data: VERSION,
        // ENCRYPTION = 0x02 (not supported), INSTOPT and MARS.
        _w.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF });
        _w.Write(new byte[] { 16, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 });
    }

    async Task LoginAsync()
    {
        await _db.OpenAsync();
        await SetModeAsync();
        const string ProgramName = "SQL Server stand-in";
        _w.Write((byte)0xAD);
        _w.Write((ushort)(1 + 4 + 1 + ProgramName.Length * 2 + 4));
        _w.Write((byte)1);
        _w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        WriteShortString(ProgramName);
        _w.Write(new byte[] { 16, 0, 0, 0 });
        WriteDone(0, 0);
    }

    async Task ResetAsync()
    {
        await _db.ResetConnectionAsync();
        await SetModeAsync();
    }

    async Task SetModeAsync()
    {
        await using var command = new MySqlCommand("SET SESSION sql_mode='MSSQL'", _db);
        await command.ExecuteNonQueryAsync();
    }

    async Task BatchAsync(byte[] payload)
    {
        var headersLength = BinaryPrimitives.ReadInt32LittleEndian(payload);
        var sql = Encoding.Unicode.GetString(payload, headersLength, payload.Length - headersLength);
        // The only dialect work: MariaDB knows no (NON)CLUSTERED, and a bare nvarchar is
        // nvarchar(1) in T-SQL where MariaDB wants a length.
        sql = BareNvarchar.Replace(Clustered.Replace(sql, ""), "nvarchar(1)");

        await using var command = new MySqlCommand(sql, _db);
        await using var reader = await command.ExecuteReaderAsync();
        do
        {
            if (reader.FieldCount == 0)
                continue;
            _w.Write((byte)0x81);
            _w.Write((ushort)reader.FieldCount);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // Every column goes out as a nullable NVARCHAR(4000).
                _w.Write(0u);
                _w.Write((ushort)0x0001);
                _w.Write((byte)0xE7);
                _w.Write((ushort)8000);
                _w.Write(Collation);
                WriteShortString(reader.GetName(i));
            }
            long rows = 0;
            while (await reader.ReadAsync())
            {
                _w.Write((byte)0xD1);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.IsDBNull(i))
                    {
                        _w.Write((ushort)0xFFFF);
                        continue;
                    }
                    var value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) ?? "");
                    _w.Write((ushort)value.Length);
                    _w.Write(value);
                }
                rows++;
            }
            WriteDone(0x11, rows);
        }
        while (await reader.NextResultAsync());

        // With a count, ExecuteNonQuery returns it; without, -1, as SQL Server gives for DDL.
        WriteDone(reader.RecordsAffected > 0 ? 0x10 : 0, Math.Max(reader.RecordsAffected, 0));
    }

    async Task TransactionAsync(byte[] payload)
    {
        var headersLength = BinaryPrimitives.ReadInt32LittleEndian(payload);
        var request = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(headersLength));
        var (sql, change) = request switch
        {
            5 => ("START TRANSACTION", (byte)8),
            7 => ("COMMIT", (byte)9),
            8 => ("ROLLBACK", (byte)10),
            _ => throw new InvalidDataException($"Transaction request {request} is not supported")
        };
        await using (var command = new MySqlCommand(sql, _db))
            await command.ExecuteNonQueryAsync();

        // ENVCHANGE: begin names the new transaction, commit and rollback the ended one.
        if (change == 8)
            _transactionId++;
        var id = BitConverter.GetBytes(_transactionId);
        _w.Write((byte)0xE3);
        _w.Write((ushort)11);
        _w.Write(change);
        if (change == 8)
        {
            _w.Write((byte)8);
            _w.Write(id);
            _w.Write((byte)0);
        }
        else
        {
            _w.Write((byte)0);
            _w.Write((byte)8);
            _w.Write(id);
        }
        WriteDone(0, 0);
    }

    void WriteError(MySqlException ex)
    {
        var message = Encoding.Unicode.GetBytes(ex.Message);
        const string Server = "stand-in";
        _w.Write((byte)0xAA);
        _w.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + Server.Length * 2 + 1 + 4));
        _w.Write(ex.Number);
        _w.Write((byte)1);
        _w.Write((byte)16);
        _w.Write((ushort)ex.Message.Length);
        _w.Write(message);
        WriteShortString(Server);
        WriteShortString("");
        _w.Write(1);
    }

    void WriteDone(int status, long rowCount)
    {
        _w.Write((byte)0xFD);
        _w.Write((ushort)status);
        _w.Write((ushort)0);
        _w.Write(rowCount);
    }

    void WriteShortString(string text)
    {
        _w.Write((byte)text.Length);
        _w.Write(Encoding.Unicode.GetBytes(text));
    }

    async Task SendAsync()
    {
        _w.Flush();
        var data = _reply.ToArray();
        var packets = new MemoryStream();
        byte packetId = 1;
        var offset = 0;
        do
        {
            var size = Math.Min(PacketSize - 8, data.Length - offset);
            var last = offset + size == data.Length;
            packets.Write([0x04, (byte)(last ? 0x01 : 0x00), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId++, 0]);
            packets.Write(data, offset, size);
            offset += size;
        }
        while (offset < data.Length);
        await _stream.WriteAsync(packets.ToArray());
    }
}
