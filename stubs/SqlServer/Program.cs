// Stand-in for SQL Server: speaks the TDS 7.4 that System.Data.SqlClient speaks (no TLS) and hands
// logins and batches to MariaDB through MySqlConnector.
// Usage: dotnet SqlServerStandIn.dll [port (1433)] [mariadb host:port (127.0.0.1:3306)]
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
string maria = args.Length > 1 ? args[1] : "127.0.0.1:3306";
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, MariaDB at {maria}");
int spid = 50;
while (true)
{
    var session = new Session(listener.AcceptTcpClient(), maria, (ushort)Interlocked.Increment(ref spid));
    new Thread(session.Run) { IsBackground = true }.Start();
}

class Session(TcpClient client, string maria, ushort spid)
{
    const int PacketSize = 4096;
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // Latin1_General, case-insensitive
    readonly NetworkStream net = client.GetStream();
    readonly object gate = new();     // guards busy/attention/running and writing to the client
    bool busy, attention;
    MySqlCommand? running;
    MySqlConnection? db;

    public void Run()
    {
        try
        {
            var (type, msg) = Read();
            if (type == 0x12) { Send(Prelogin()); (type, msg) = Read(); }
            if (type != 0x10 || !Login(msg)) return;
            // A reader thread watches for ATTENTION while this thread runs batches.
            var queue = new BlockingCollection<(byte, byte[])>();
            new Thread(() => ReadLoop(queue)) { IsBackground = true }.Start();
            foreach (var (t, m) in queue.GetConsumingEnumerable()) Handle(t, m);
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { Console.WriteLine($"[{spid}] {e}"); }
        finally { db?.Dispose(); client.Close(); }
    }

    // ---- packets ----

    // Reads one message (one or more packets up to the EOM status bit). The reset-connection bit is ignored.
    (byte, byte[]) Read()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            net.ReadExactly(header);
            var part = new byte[(header[2] << 8 | header[3]) - 8];
            net.ReadExactly(part);
            body.Write(part);
            if ((header[1] & 1) != 0) return (header[0], body.ToArray());
        }
    }

    // Sends a reply (packet type 0x04) split into packets of at most PacketSize bytes.
    void Send(Tokens reply)
    {
        var data = reply.ToArray();
        int off = 0;
        byte id = 0;
        do
        {
            int n = Math.Min(PacketSize - 8, data.Length - off);
            var p = new byte[n + 8];
            p[0] = 0x04;
            p[1] = (byte)(off + n == data.Length ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
            p[4] = (byte)(spid >> 8); p[5] = (byte)spid;
            p[6] = ++id;
            Buffer.BlockCopy(data, off, p, 8, n);
            net.Write(p);
            off += n;
        } while (off < data.Length);
    }

    void ReadLoop(BlockingCollection<(byte, byte[])> queue)
    {
        try
        {
            while (true)
            {
                var (type, msg) = Read();
                lock (gate)
                {
                    if (type != 0x06) { busy = true; queue.Add((type, msg)); }
                    else if (busy)
                    {
                        Console.WriteLine($"[{spid}] attention: cancelling the running batch");
                        attention = true;
                        try { running?.Cancel(); } catch (Exception e) { Console.WriteLine($"[{spid}] cancel failed: {e.Message}"); }
                    }
                    else Send(new Tokens().Done(0x20, 0)); // nothing running: acknowledge at once
                }
            }
        }
        catch (Exception) { }
        finally { queue.CompleteAdding(); }
    }

    // ---- PRELOGIN and LOGIN7 ----

    static Tokens Prelogin()
    {
        // Options: VERSION, ENCRYPTION = NOT_SUP, INSTOPT = 0, MARS = off; then the terminator and the data.
        var t = new Tokens();
        (byte option, byte[] data)[] options = [(0, [11, 0, 0x0B, 0xB8, 0, 0]), (1, [0x02]), (2, [0]), (4, [0])];
        int offset = options.Length * 5 + 1;
        foreach (var (option, data) in options)
        {
            t.W.Write(option);
            t.W.Write((byte)(offset >> 8)); t.W.Write((byte)offset);
            t.W.Write((byte)0); t.W.Write((byte)data.Length);
            offset += data.Length;
        }
        t.W.Write((byte)0xFF);
        foreach (var (_, data) in options) t.W.Write(data);
        return t;
    }

    static string Field(byte[] m, int at, Func<byte[], byte[]>? decode = null)
    {
        int off = BitConverter.ToUInt16(m, at), len = BitConverter.ToUInt16(m, at + 2) * 2;
        var bytes = m[off..(off + len)];
        return Encoding.Unicode.GetString(decode == null ? bytes : decode(bytes));
    }

    bool Login(byte[] m)
    {
        string user = Field(m, 40), database = Field(m, 68);
        // Password: each byte was nibble-swapped, then XORed with 0xA5.
        string password = Field(m, 44, bytes => bytes.Select(b => (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4)).ToArray());
        var hostPort = maria.Split(':');
        var cs = new MySqlConnectionStringBuilder
        {
            Server = hostPort[0], Port = uint.Parse(hostPort[1]), UserID = user, Password = password,
            Database = database, AllowUserVariables = true, GuidFormat = MySqlGuidFormat.None,
            Pooling = false, SslMode = MySqlSslMode.None,
        };
        var reply = new Tokens();
        try
        {
            db = new MySqlConnection(cs.ConnectionString);
            db.Open();
        }
        catch (MySqlException e)
        {
            Console.WriteLine($"[{spid}] login {user}/{database} refused: {e.Message}");
            if (e.Number is 1049 or 1044)
                reply.Error(4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
            else
                reply.Error(18456, 14, e.Number == 1045 ? $"Login failed for user '{user}'." : e.Message);
            Send(reply.Done(0x02, 0));
            return false;
        }
        Console.WriteLine($"[{spid}] login {user}/{database}");
        reply.EnvChange(1, database, "");
        reply.Sized(0xE3, w => { w.Write((byte)7); w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0); });
        reply.Sized(0xAD, w =>
        {
            w.Write((byte)1);                               // interface: T-SQL
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
            Tokens.BVarChar(w, "MariaDB stand-in");
            w.Write(new byte[] { 11, 0, 0x0B, 0xB8 });      // "11.0.3000"
        });
        // The packet size stays at 4096 whatever the LOGIN7 message asked for. The requested size
        // is read at offset 8 and only echoed as the old value, whereas SQL Server adopts the size
        // the client requests.
        reply.EnvChange(4, PacketSize.ToString(), BitConverter.ToUInt32(m, 8).ToString());
        Send(reply.Done(0, 0));
        return true;
    }

    // ---- batches ----

    void Handle(byte type, byte[] m)
    {
        var reply = new Tokens();
        if (type == 0x01)
        {
            int headers = BitConverter.ToInt32(m, 0); // ALL_HEADERS total length
            // The batch text goes to MariaDB unchanged, with no T-SQL translation. Syntax MariaDB
            // lacks, such as TOP or bracketed names, fails with a MariaDB error instead of running
            // as it would on SQL Server.
            var cmd = new MySqlCommand(Encoding.Unicode.GetString(m, headers, m.Length - headers), db);
            bool cancelled;
            lock (gate) { cancelled = attention; if (!cancelled) running = cmd; }
            if (!cancelled) Execute(cmd, reply);
        }
        else
        {
            // Only SQL batches are served. RPC requests, which SqlClient sends for commands with
            // parameters or for stored procedures, get this error, whereas SQL Server would run
            // them.
            reply.Error(50000, 16, $"The SQL Server stand-in does not handle TDS packet type 0x{type:X2}.").Done(0x02, 0);
        }
        lock (gate)
        {
            running = null;
            busy = false;
            if (attention) { attention = false; reply = new Tokens().Done(0x20, 0); }
            Send(reply);
        }
    }

    static void Execute(MySqlCommand cmd, Tokens reply)
    {
        bool open = false; // a result set whose DONE is not written yet
        long rows = 0;
        try
        {
            using var r = cmd.ExecuteReader();
            bool anySet = false;
            while (true)
            {
                if (r.FieldCount > 0) { anySet = open = true; rows = reply.ResultSet(r); }
                bool next = r.NextResult();
                if (open) { reply.Done((ushort)(0x10 | (next ? 0x01 : 0)), rows); open = false; }
                if (!next) break;
            }
            if (!anySet) reply.Done((ushort)(r.RecordsAffected >= 0 ? 0x10 : 0), Math.Max(r.RecordsAffected, 0));
        }
        catch (Exception e)
        {
            if (open) reply.Done(0x11, rows);
            // Error numbers are MariaDB's own rather than SQL Server's, so code that checks
            // SqlException.Number sees MariaDB codes.
            int number = e is MySqlException { Number: > 0 } me ? me.Number : 50000;
            reply.Error(number, 16, e.Message).Done(0x02, 0);
        }
    }
}

// A reply being built: TDS tokens in little-endian order.
class Tokens
{
    readonly MemoryStream ms = new();
    public readonly BinaryWriter W;
    public Tokens() => W = new BinaryWriter(ms);
    public byte[] ToArray() => ms.ToArray();

    public static void BVarChar(BinaryWriter w, string s)
    {
        if (s.Length > 255) s = s[..255];
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    // A token with a 2-byte length before its body.
    public Tokens Sized(byte token, Action<BinaryWriter> body)
    {
        var m = new MemoryStream();
        body(new BinaryWriter(m));
        W.Write(token); W.Write((ushort)m.Length); W.Write(m.ToArray());
        return this;
    }

    public Tokens EnvChange(byte type, string newValue, string oldValue) =>
        Sized(0xE3, w => { w.Write(type); BVarChar(w, newValue); BVarChar(w, oldValue); });

    public Tokens Error(int number, byte severity, string message) => Sized(0xAA, w =>
    {
        w.Write(number); w.Write((byte)1); w.Write(severity);
        w.Write((ushort)message.Length); w.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(w, "MariaDB"); BVarChar(w, ""); w.Write(1); // server, procedure, line
    });

    // Status bits: 0x01 more, 0x02 error, 0x10 count valid, 0x20 attention acknowledged.
    public Tokens Done(ushort status, long rows)
    {
        W.Write((byte)0xFD); W.Write(status); W.Write((ushort)0); W.Write(rows);
        return this;
    }

    // COLMETADATA and ROW tokens: integers as bigint, real numbers as float, all else as nvarchar(max).
    public long ResultSet(MySqlDataReader r)
    {
        int n = r.FieldCount;
        var kinds = new char[n];
        W.Write((byte)0x81); W.Write((ushort)n);
        for (int i = 0; i < n; i++)
        {
            kinds[i] = Type.GetTypeCode(r.GetFieldType(i)) switch
            {
                TypeCode.Boolean or TypeCode.SByte or TypeCode.Byte or TypeCode.Int16 or TypeCode.UInt16 or
                TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Int64 or TypeCode.UInt64 => 'i',
                TypeCode.Single or TypeCode.Double or TypeCode.Decimal => 'f',
                _ => 's',
            };
            W.Write(0u); W.Write((ushort)1); // user type; flags: nullable
            // Decimals travel as float, and dates and all other non-numeric types travel as text.
            // Precision and the CLR types that SqlDataReader returns therefore differ from SQL
            // Server's decimal and date columns.
            if (kinds[i] == 'i') { W.Write((byte)0x26); W.Write((byte)8); }           // INTN(8)
            else if (kinds[i] == 'f') { W.Write((byte)0x6D); W.Write((byte)8); }      // FLTN(8)
            else { W.Write((byte)0xE7); W.Write((ushort)0xFFFF); W.Write(Session.Collation); } // NVARCHAR(MAX)
            BVarChar(W, r.GetName(i));
        }
        long rows = 0;
        var values = new object[n];
        while (r.Read())
        {
            r.GetValues(values);
            rows++;
            W.Write((byte)0xD1);
            for (int i = 0; i < n; i++)
            {
                object v = values[i];
                if (v is DBNull) { if (kinds[i] == 's') W.Write(ulong.MaxValue); else W.Write((byte)0); }
                else if (kinds[i] == 'i') { W.Write((byte)8); W.Write(v is ulong u ? unchecked((long)u) : Convert.ToInt64(v)); }
                else if (kinds[i] == 'f') { W.Write((byte)8); W.Write(Convert.ToDouble(v)); }
                else
                {
                    var bytes = Encoding.Unicode.GetBytes(Text(v));
                    W.Write((ulong)bytes.Length); // PLP: total length, one chunk, terminator
                    if (bytes.Length > 0) { W.Write(bytes.Length); W.Write(bytes); }
                    W.Write(0);
                }
            }
        }
        return rows;
    }

    static string Text(object v) => v switch
    {
        DateTime d => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture),
        byte[] b => Encoding.UTF8.GetString(b),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
    };
}
