// Stand-in for SQL Server, used on machines without one.
// Reading and writing the TDS 7.4 byte formats (MS-TDS): column types, values and tokens.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

// One column or parameter: name and TYPE_INFO.
class Kol
{
    public string Navn = "";
    public byte Type;
    public int Len;
    public byte Scale;
    public bool Null = true, Ident;
    public byte[] Koll;
    public bool Plp => Len == 0xFFFF && Type is 0xA5 or 0xA7 or 0xE7;

    // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, CI/KI/WI, sort id 52 (code page 1252).
    public static readonly byte[] StdKoll = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    public static Encoding Ansi => Encoding.GetEncoding(1252);

    public static Kol Int(string n, int len = 4) => new Kol { Navn = n, Type = 0x26, Len = len };
    public static Kol NVar(string n, int len = 8000) => new Kol { Navn = n, Type = 0xE7, Len = len, Koll = StdKoll };
    public static Kol VarBin(string n, int len = 8000) => new Kol { Navn = n, Type = 0xA5, Len = len };
}

// Reads a message payload (little-endian).
class Les
{
    readonly byte[] b;
    public int P;
    public Les(byte[] data, int p = 0) { b = data; P = p; }
    public bool Slutt => P >= b.Length;
    public byte U8() => b[P++];
    public ushort U16() { var v = BitConverter.ToUInt16(b, P); P += 2; return v; }
    public uint U32() { var v = BitConverter.ToUInt32(b, P); P += 4; return v; }
    public ulong U64() { var v = BitConverter.ToUInt64(b, P); P += 8; return v; }
    public byte[] Bytes(int n) { var r = new byte[n]; Array.Copy(b, P, r, 0, n); P += n; return r; }
    public string Uni(int tegn) => Encoding.Unicode.GetString(Bytes(tegn * 2));
    public string BVar() => Uni(U8());

    // The types the program sends: int, bit, datetime2, varbinary, varchar and nvarchar; a bulk
    // load sends NOT NULL bit, int and bigint columns as the fixed-length types.
    static int FastLen(byte t) => t switch { 0x32 => 1, 0x38 => 4, 0x7F => 8, _ => -1 };

    public Kol TypeInfo()
    {
        var k = new Kol { Type = U8() };
        int fast = FastLen(k.Type);
        if (fast >= 0) { k.Len = fast; return k; }
        switch (k.Type)
        {
            case 0x26: case 0x68: k.Len = U8(); break;
            case 0x2A: k.Scale = U8(); break;
            case 0xA5: k.Len = U16(); break;
            case 0xA7: case 0xE7: k.Len = U16(); k.Koll = Bytes(5); break;
            // Any other type code, such as decimal, money or uniqueidentifier, makes this reader
            // throw NotSupportedException, whereas SQL Server accepts those types.
            default: throw new NotSupportedException($"TDS-typen 0x{k.Type:X2} støttes ikke av stand-in-serveren");
        }
        return k;
    }

    // Reads one value in the format of k; gives DBNull, long, string or byte[].
    public object Verdi(Kol k)
    {
        int fast = FastLen(k.Type);
        if (fast >= 0) return Tolk(k, Bytes(fast));
        if (k.Type is 0xA5 or 0xA7 or 0xE7)
        {
            if (k.Plp) return LesPlp(k);
            int n = U16();
            return n == 0xFFFF ? DBNull.Value : Tolk(k, Bytes(n));
        }
        int len = U8();
        return len == 0 ? DBNull.Value : Tolk(k, Bytes(len));
    }

    object LesPlp(Kol k)
    {
        if (U64() == ulong.MaxValue) return DBNull.Value;
        var ms = new MemoryStream();
        for (uint n; (n = U32()) != 0;) ms.Write(Bytes((int)n));
        return Tolk(k, ms.ToArray());
    }

    static long Tall(byte[] d, int fra, int n) { long v = 0; for (int i = n - 1; i >= 0; i--) v = (v << 8) | d[fra + i]; return v; }

    public static string Iso(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);

    static object Tolk(Kol k, byte[] d)
    {
        switch (k.Type)
        {
            case 0xE7: return Encoding.Unicode.GetString(d);
            case 0xA7: return Kol.Ansi.GetString(d);
            case 0xA5: return d;
            case 0x32: case 0x68: return d[0] != 0 ? 1L : 0L;
            case 0x38: case 0x7F: case 0x26: return d.Length == 4 ? (long)BitConverter.ToInt32(d) : BitConverter.ToInt64(d);
            default: // 0x2A datetime2: time in 10^-scale seconds, then days since 0001-01-01
                long ticks = Tall(d, 0, d.Length - 3) * (long)Math.Pow(10, 7 - k.Scale);
                return Iso(new DateTime(1, 1, 1).AddDays(Tall(d, d.Length - 3, 3)).AddTicks(ticks));
        }
    }
}

// Builds a token stream (little-endian).
class Skriv
{
    public readonly MemoryStream M = new();
    public void U8(int v) => M.WriteByte((byte)v);
    public void U16(int v) => M.Write(BitConverter.GetBytes((ushort)v));
    public void U32(uint v) => M.Write(BitConverter.GetBytes(v));
    public void I32(int v) => M.Write(BitConverter.GetBytes(v));
    public void I64(long v) => M.Write(BitConverter.GetBytes(v));
    public void Bytes(byte[] b) => M.Write(b);
    public void Uni(string s) => M.Write(Encoding.Unicode.GetBytes(s));
    public void BVar(string s) { U8(s.Length); Uni(s); }

    // A token with a 2-byte length: writes the body through f and fills the length in.
    void MedLengde(int token, Action f)
    {
        U8(token);
        long p = M.Position;
        U16(0);
        f();
        long slutt = M.Position;
        M.Position = p;
        U16((int)(slutt - p - 2));
        M.Position = slutt;
    }

    public void EnvChange(int type, string ny, string gml) => MedLengde(0xE3, () => { U8(type); BVar(ny); BVar(gml); });
    public void EnvChangeBin(int type, byte[] ny) => MedLengde(0xE3, () => { U8(type); U8(ny.Length); Bytes(ny); U8(0); });

    public void LoginAck() => MedLengde(0xAD, () =>
    {
        U8(1);                              // SQL_TSQL
        // The acknowledgement always carries this fixed interface, TDS version and program
        // version, whatever the client asked for in its login, whereas SQL Server answers with the
        // version it negotiated and its own build.
        Bytes(new byte[] { 0x74, 0, 0, 4 }); // TDS 7.4
        BVar("Microsoft SQL Server");
        Bytes(new byte[] { 16, 0, 0, 1 });
    });

    public void Feil(int nr, string tekst) => MedLengde(0xAA, () =>
    {
        I32(nr); U8(1); U8(16);
        if (tekst.Length > 4000) tekst = tekst[..4000];
        U16(tekst.Length); Uni(tekst);
        BVar("standin"); BVar(""); I32(1);
    });

    public void Done(int token, int status, int cmd, long antall) { U8(token); U16(status); U16(cmd); I64(antall); }

    public void ReturStatus(int v) { U8(0x79); I32(v); }

    public void TypeInfo(Kol k)
    {
        U8(k.Type);
        switch (k.Type)
        {
            case 0x26: case 0x68: case 0x6D: U8(k.Len); break;
            case 0x2A: U8(k.Scale); break;
            case 0xA5: U16(k.Len); break;
            case 0xA7: case 0xE7: U16(k.Len); Bytes(k.Koll ?? Kol.StdKoll); break;
            default: throw new NotSupportedException($"kan ikke sende TDS-type 0x{k.Type:X2}");
        }
    }

    public void ColMeta(List<Kol> kols)
    {
        U8(0x81); U16(kols.Count);
        foreach (var k in kols)
        {
            U32(0);
            U16((k.Null ? 1 : 0) | (k.Ident ? 0x10 : 0x08));
            TypeInfo(k);
            BVar(k.Navn);
        }
    }

    public void Row(List<Kol> kols, object[] verdier)
    {
        U8(0xD1);
        for (int i = 0; i < kols.Count; i++) Verdi(kols[i], verdier[i]);
    }

    void Verdi(Kol k, object v)
    {
        bool nul = v == null || v is DBNull;
        switch (k.Type)
        {
            case 0x26:
                if (nul) { U8(0); break; }
                U8(k.Len);
                if (k.Len == 4) I32(Convert.ToInt32(v)); else I64(Convert.ToInt64(v));
                break;
            case 0x68:
                if (nul) { U8(0); break; }
                U8(1); U8(Convert.ToInt64(v) != 0 ? 1 : 0);
                break;
            case 0x6D:
                if (nul) { U8(0); break; }
                U8(8); M.Write(BitConverter.GetBytes(Convert.ToDouble(v)));
                break;
            case 0xA5: case 0xA7: case 0xE7:
                {
                    byte[] d = nul ? null
                        : k.Type == 0xA5 ? (v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)))
                        : (k.Type == 0xE7 ? Encoding.Unicode : Kol.Ansi).GetBytes(v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture));
                    if (!k.Plp) { U16(d == null ? 0xFFFF : d.Length); if (d != null) Bytes(d); break; }
                    if (d == null) { I64(-1); break; }
                    I64(d.Length);
                    if (d.Length > 0) { I32(d.Length); Bytes(d); }
                    I32(0);
                    break;
                }
            default: throw new NotSupportedException($"kan ikke sende verdi av TDS-type 0x{k.Type:X2}");
        }
    }
}
