// Stand-in for SQL Server, used on machines without one.
// Listens on 127.0.0.1 only, speaks enough TDS 7.4 (no TLS) for the managed SqlClient that
// ObvoNex uses under Mono, and hands all SQL work to one SQLite file.
// Usage: dotnet run --project stubs/SqlServerStandIn -- [--port 14330] [--db standin.sqlite] [--logg]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

static class Program
{
    static int Main(string[] args)
    {
        int port = 14330;
        string db = Path.Combine(AppContext.BaseDirectory, "standin.sqlite");
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
            else if (args[i] == "--db" && i + 1 < args.Length) db = Path.GetFullPath(args[++i]);
            else if (args[i] == "--logg") Økt.Logg = true;
            else { Console.Error.WriteLine("Bruk: SqlServerStandIn [--port N] [--db <sqlite-fil>] [--logg]"); return 2; }
        }
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        if (!File.Exists(db))
        {
            try
            {
                using var m = new Motor(db);
                foreach (var f in new[] { "Info.sql", "Omgivelser.sql" })
                    m.KjørSkript(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, f)));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Kunne ikke opprette databasen: " + e.Message);
                File.Delete(db);
                return 1;
            }
            Console.Error.WriteLine("opprettet " + db);
        }

        var lytter = new TcpListener(IPAddress.Loopback, port);
        lytter.Start();
        Console.WriteLine($"lytter på 127.0.0.1:{port}");
        while (true)
        {
            var tc = lytter.AcceptTcpClient();
            new Thread(() => new Økt(tc, db).Kjør()) { IsBackground = true }.Start();
        }
    }
}

// One client connection: reads TDS messages and answers them.
class Økt
{
    public static bool Logg;
    readonly TcpClient tc;
    readonly Stream s;
    readonly string dbFil;
    Motor motor;
    int pakke = 4096, nyPakke;
    string bulkTabell;

    public Økt(TcpClient tc, string dbFil) { this.tc = tc; s = tc.GetStream(); this.dbFil = dbFil; }

    public void Kjør()
    {
        try
        {
            while (true)
            {
                var (type, status, data) = LesMelding();
                if (data == null) break;
                Behandle(type, status, data);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { Console.Error.WriteLine("økt avbrutt: " + e.Message); }
        finally { motor?.Dispose(); tc.Dispose(); }
    }

    // A message is one or more packets; the last has the EOM bit (0x01) in its status.
    (int, int, byte[]) LesMelding()
    {
        var ms = new MemoryStream();
        var h = new byte[8];
        int type = -1, status = 0;
        while (true)
        {
            if (!LesAlt(h)) return (0, 0, null);
            var d = new byte[((h[2] << 8) | h[3]) - 8];
            if (!LesAlt(d)) return (0, 0, null);
            if (type < 0) { type = h[0]; status = h[1]; }
            ms.Write(d);
            if ((h[1] & 1) != 0) return (type, status, ms.ToArray());
        }
    }

    bool LesAlt(byte[] b)
    {
        for (int n = 0, r; n < b.Length; n += r)
            if ((r = s.Read(b, n, b.Length - n)) <= 0) return false;
        return true;
    }

    void Send(byte[] data)
    {
        int maks = pakke - 8, pos = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(maks, data.Length - pos);
            bool siste = pos + n >= data.Length;
            s.Write(new byte[] { 4, (byte)(siste ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
            s.Write(data, pos, n);
            pos += n;
        } while (pos < data.Length);
        s.Flush();
    }

    void Behandle(int type, int status, byte[] data)
    {
        var w = new Skriv();
        if ((status & 0x18) != 0) w.EnvChangeBin(18, Array.Empty<byte>()); // RESETCONNECTION acknowledged
        switch (type)
        {
            case 18: // PRELOGIN: VERSION, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, MARS
                w.Bytes(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
                break;
            case 16: Login(data, w); break;
            case 1: Batch(data, w); break;
            case 3: Rpc(data, w); break;
            case 7: Bulk(data, w); break;
            case 6: w.Done(0xFD, 0x20, 0, 0); break; // ATTENTION
            default: throw new Exception("ukjent TDS-meldingstype " + type);
        }
        Send(w.M.ToArray());
        if (type == 16) pakke = nyPakke;
    }

    void Login(byte[] d, Skriv w)
    {
        // No credentials are checked, so every login succeeds. The database named in the login is
        // only echoed back in the ENVCHANGE, and every connection opens the same SQLite file. SQL
        // Server, by contrast, authenticates the login and switches to the named database.
        int ønsket = BitConverter.ToInt32(d, 8);
        int off = BitConverter.ToUInt16(d, 68), len = BitConverter.ToUInt16(d, 70);
        string db = len > 0 ? Encoding.Unicode.GetString(d, off, len * 2) : "master";
        nyPakke = ønsket == 0 ? 4096 : Math.Clamp(ønsket, 512, 32767);
        motor = new Motor(dbFil);
        w.EnvChange(1, db, "master");
        w.EnvChangeBin(7, Kol.StdKoll);
        w.LoginAck();
        w.EnvChange(4, nyPakke.ToString(), "4096");
        w.Done(0xFD, 0, 0, 0);
    }

    // Skips ALL_HEADERS (TotalLength first) that precedes SQL batches and RPCs.
    static int Hoder(byte[] d) => d.Length >= 4 && BitConverter.ToUInt32(d, 0) is var n && n >= 4 && n <= d.Length ? (int)n : 0;

    void Batch(byte[] d, Skriv w)
    {
        int p = Hoder(d);
        string sql = Encoding.Unicode.GetString(d, p, d.Length - p);
        if (Logg) Console.WriteLine("batch: " + sql);
        var bulk = Regex.Match(sql, @"^\s*insert\s+bulk\s+([^\s(]+)", RegexOptions.IgnoreCase);
        if (bulk.Success)
        {
            bulkTabell = Motor.Siste(bulk.Groups[1].Value);
            w.Done(0xFD, 0, 0, 0);
            return;
        }
        var ut = new List<Resultat>();
        string feil = Kjør(() => motor.Batch(sql, new(), ut));
        Resultater(w, ut, 0xFD, feil != null);
        // Every failure is reported as error number 50000 (4866 for bulk loads) carrying the
        // exception text. SQL Server instead sends the specific number, state and severity of the
        // actual error.
        if (feil != null) { w.Feil(50000, feil); w.Done(0xFD, 2, 0, 0); }
    }

    void Rpc(byte[] d, Skriv w)
    {
        var r = new Les(d, Hoder(d));
        int nl = r.U16();
        // Of the procedure IDs a client may send instead of a name, only 10 (sp_executesql) is
        // recognised. Any other ID, such as those SQL Server defines for sp_prepare or sp_execute,
        // becomes the name "ukjent" and then fails as a procedure that is not found.
        string proc = nl == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "ukjent") : r.Uni(nl);
        r.U16(); // OptionFlags
        var prm = new List<(string Navn, object Verdi)>();
        while (!r.Slutt && d[r.P] is not (0xFF or 0x80 or 0xFE))
        {
            string navn = r.BVar();
            r.U8(); // StatusFlags
            prm.Add((navn, r.Verdi(r.TypeInfo())));
        }
        if (Logg) Console.WriteLine($"rpc {proc}: " + string.Join(" | ", prm.Select(x => $"{x.Navn}={Kort(x.Verdi)}")));
        var ut = new List<Resultat>();
        string feil = Kjør(() =>
        {
            if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) { motor.KallProsedyre(Motor.Siste(proc), prm, ut); return; }
            var par = prm.Skip(2).ToDictionary(x => x.Navn.StartsWith('@') ? x.Navn : "@" + x.Navn, x => x.Verdi, StringComparer.OrdinalIgnoreCase);
            motor.Batch(Convert.ToString(prm[0].Verdi), par, ut);
        });
        Resultater(w, ut, 0xFF, true);
        if (feil != null) w.Feil(50000, feil);
        w.ReturStatus(feil == null ? 0 : -6);
        w.Done(0xFE, feil == null ? 0 : 2, 0xE0, 0);
    }

    // BULK LOAD: COLMETADATA, ROW ..., DONE from the client; rows go into the table named by 'insert bulk'.
    void Bulk(byte[] d, Skriv w)
    {
        var r = new Les(d);
        List<Kol> kols = null;
        var rader = new List<object[]>();
        string feil = Kjør(() =>
        {
            while (!r.Slutt)
            {
                int t = r.U8();
                if (t == 0x81)
                {
                    kols = new();
                    for (int n = r.U16(); n > 0; n--)
                    {
                        r.U32(); r.U16();
                        var k = r.TypeInfo();
                        k.Navn = r.BVar();
                        kols.Add(k);
                    }
                }
                else if (t == 0xD1) rader.Add(kols.Select(k => r.Verdi(k)).ToArray());
                else if (t == 0xFD) break;
                else throw new Exception($"uventet token 0x{t:X2} i bulk-data");
            }
            int antall = motor.SettInn(bulkTabell, kols, rader);
            if (Logg) Console.WriteLine($"bulk: {antall} rader inn i {bulkTabell}");
            w.Done(0xFD, 0x10, 0, antall);
        });
        if (feil != null) { w.Feil(4866, feil); w.Done(0xFD, 2, 0, 0); }
    }

    static string Kjør(Action a)
    {
        try { a(); return null; }
        catch (Exception e) when (e is not (IOException or SocketException))
        {
            if (Logg) Console.WriteLine("feil: " + e.Message);
            return e.Message;
        }
    }

    static string Kort(object v) => v is byte[] b ? $"<{b.Length} bytes>" : v is string t && t.Length > 200 ? t[..200] + "…" : Convert.ToString(v);

    // COLMETADATA/ROW for each row set, and a DONE (or DONEINPROC) after each statement.
    static void Resultater(Skriv w, List<Resultat> ut, int doneToken, bool merEtter)
    {
        for (int i = 0; i < ut.Count; i++)
        {
            var r = ut[i];
            if (r.Kols != null)
            {
                w.ColMeta(r.Kols);
                foreach (var rad in r.Rader) w.Row(r.Kols, rad);
            }
            bool mer = i < ut.Count - 1 || merEtter;
            w.Done(doneToken, (mer ? 1 : 0) | (r.HarAntall ? 0x10 : 0), r.Cmd, r.Antall);
        }
        if (ut.Count == 0 && !merEtter && doneToken == 0xFD) w.Done(0xFD, 0, 0, 0);
    }
}
