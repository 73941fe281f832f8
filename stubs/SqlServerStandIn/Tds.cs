// Stand-in for SQL Server, used on machines without one.
// Reading and writing the TDS 7.4 byte formats (MS-TDS): column types, values and tokens.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

// One column or parameter: name and TYPE_INFO.
class Kol
{
    public string Navn = "";
    public byte Type;
    public int Len;
    public byte Prec, Scale;
    public bool Null = true, Ident;
    public byte[] Koll;
    public bool Plp => Len == 0xFFFF && Type is 0xA5 or 0xA7 or 0xAD or 0xAF or 0xE7 or 0xEF;
    public bool TegnType => Type is 0xA7 or 0xAF or 0x23;
    public bool UniType => Type is 0xE7 or 0xEF or 0x63;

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

    static int FastLen(byte t) => t switch
    {
        0x1F => 0, 0x30 or 0x32 => 1, 0x34 => 2, 0x38 or 0x3A or 0x3B or 0x7A => 4,
        0x3C or 0x3D or 0x3E or 0x7F => 8, _ => -1
    };

    public Kol TypeInfo()
    {
        var k = new Kol { Type = U8() };
        int fast = FastLen(k.Type);
        if (fast >= 0) { k.Len = fast; return k; }
        switch (k.Type)
        {
            case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: k.Len = U8(); break;
            case 0x6A: case 0x6C: k.Len = U8(); k.Prec = U8(); k.Scale = U8(); break;
            case 0x28: break;
            case 0x29: case 0x2A: case 0x2B: k.Scale = U8(); break;
            case 0xA5: case 0xAD: k.Len = U16(); break;
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: k.Len = U16(); k.Koll = Bytes(5); break;
            case 0x22: k.Len = (int)U32(); break;
            case 0x23: case 0x63: k.Len = (int)U32(); k.Koll = Bytes(5); break;
            default: throw new NotSupportedException($"TDS-typen 0x{k.Type:X2} støttes ikke av stand-in-serveren");
        }
        return k;
    }

    // Reads one value in the format of k; gives DBNull, long, double, string or byte[].
    public object Verdi(Kol k)
    {
        int fast = FastLen(k.Type);
        if (fast >= 0) return fast == 0 ? DBNull.Value : Tolk(k, Bytes(fast));
        if (k.Type is 0xA5 or 0xA7 or 0xAD or 0xAF or 0xE7 or 0xEF)
        {
            if (k.Plp) return LesPlp(k);
            int n = U16();
            return n == 0xFFFF ? DBNull.Value : Tolk(k, Bytes(n));
        }
        if (k.Type is 0x22 or 0x23 or 0x63)
        {
            uint n = U32();
            return n == 0xFFFFFFFF ? DBNull.Value : Tolk(k, Bytes((int)n));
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

    static readonly DateTime Dag1 = new DateTime(1, 1, 1), Dag1900 = new DateTime(1900, 1, 1);

    static long Tall(byte[] d, int fra, int n) { long v = 0; for (int i = n - 1; i >= 0; i--) v = (v << 8) | d[fra + i]; return v; }

    public static string Iso(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);

    static object Tolk(Kol k, byte[] d)
    {
        if (k.UniType) return Encoding.Unicode.GetString(d);
        if (k.TegnType) return Kol.Ansi.GetString(d);
        switch (k.Type)
        {
            case 0xA5: case 0xAD: case 0x22: return d;
            case 0x32: case 0x68: return d[0] != 0 ? 1L : 0L;
            case 0x30: case 0x34: case 0x38: case 0x7F: case 0x26:
                return d.Length switch { 1 => (long)d[0], 2 => (long)BitConverter.ToInt16(d), 4 => (long)BitConverter.ToInt32(d), _ => BitConverter.ToInt64(d) };
            case 0x3B: case 0x3E: case 0x6D: return d.Length == 4 ? (double)BitConverter.ToSingle(d) : BitConverter.ToDouble(d);
            case 0x3C: case 0x7A: case 0x6E:
                return d.Length == 4 ? BitConverter.ToInt32(d) / 10000.0 : (((long)BitConverter.ToInt32(d) << 32) | BitConverter.ToUInt32(d, 4)) / 10000.0;
            case 0x3A: case 0x3D: case 0x6F:
                return Iso(d.Length == 4 ? Dag1900.AddDays(BitConverter.ToUInt16(d)).AddMinutes(BitConverter.ToUInt16(d, 2))
                                         : Dag1900.AddDays(BitConverter.ToInt32(d)).AddMilliseconds(BitConverter.ToUInt32(d, 4) * 10 / 3.0));
            case 0x24: return new Guid(d).ToString();
            case 0x28: return Dag1.AddDays(Tall(d, 0, 3)).ToString("yyyy-MM-dd");
            case 0x29: case 0x2A: case 0x2B:
                {
                    int tid = k.Type == 0x29 ? d.Length : k.Type == 0x2A ? d.Length - 3 : d.Length - 5;
                    long ticks = Tall(d, 0, tid) * (long)Math.Pow(10, 7 - k.Scale);
                    if (k.Type == 0x29) return new DateTime(ticks).ToString("HH:mm:ss.fffffff");
                    var t = Dag1.AddDays(Tall(d, tid, 3)).AddTicks(ticks);
                    return k.Type == 0x2A ? Iso(t) : Iso(t.AddMinutes(BitConverter.ToInt16(d, tid + 3))) + " +00:00";
                }
            case 0x6A: case 0x6C:
                {
                    var mag = new BigInteger(d.AsSpan(1), isUnsigned: true);
                    double v = (double)mag / Math.Pow(10, k.Scale);
                    return d[0] == 1 ? v : -v;
                }
        }
        throw new NotSupportedException($"TDS-typen 0x{k.Type:X2} støttes ikke");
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
