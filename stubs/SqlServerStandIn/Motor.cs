// Stand-in for SQL Server, used on machines without one.
// Turns the T-SQL that ObvoNex and the setup scripts send into SQLite and runs it,
// one SQLite connection per client connection (so @@IDENTITY is per connection).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

// One result of a statement: a row set (Kols != null) and/or a row count.
class Resultat
{
    public List<Kol> Kols;
    public List<object[]> Rader = new();
    public long Antall;
    public int Cmd;
    public bool HarAntall;
}

class Motor : IDisposable
{
    readonly SqliteConnection c;
    const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    public Motor(string fil)
    {
        c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = fil, Pooling = false }.ToString());
        c.Open();
        c.CreateFunction("getdate", () => Les.Iso(DateTime.Now), isDeterministic: false);
        c.CreateFunction("sysdatetime", () => Les.Iso(DateTime.Now), isDeterministic: false);
        Kjør("CREATE TABLE IF NOT EXISTS __prosedyre (navn TEXT PRIMARY KEY COLLATE NOCASE, parametre TEXT, kropp TEXT)", new());
    }

    public void Dispose() => c.Dispose();

    // ---------- scripts ----------

    // Runs a T-SQL script: batches split on GO lines, statements on ';'.
    public void KjørSkript(string tekst)
    {
        tekst = Regex.Replace(tekst, @"--[^\r\n]*", "");
        foreach (var batch in Regex.Split(tekst, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            Batch(batch, new(), new());
    }

    // ---------- batches and statements ----------

    public void Batch(string sql, Dictionary<string, object> p, List<Resultat> ut)
    {
        var proc = Regex.Match(sql, @"^\s*CREATE\s+PROC(?:EDURE)?\s+([\w.\[\]]+)(.*?)\bAS\b(.*)$", I);
        if (proc.Success)
        {
            var navn = Regex.Matches(proc.Groups[2].Value, @"@\w+").Select(m => m.Value);
            Kjør("INSERT OR REPLACE INTO __prosedyre VALUES (@n, @p, @k)", new()
            {
                ["@n"] = Siste(proc.Groups[1].Value), ["@p"] = string.Join(",", navn), ["@k"] = proc.Groups[3].Value
            });
            return;
        }
        // SqlBulkCopy's first batch: select @@trancount; SET FMTONLY ON select * from T SET FMTONLY OFF exec ..sp_tablecollations_100 N'T'
        var fmt = Regex.Match(sql, @"^(.*?)SET\s+FMTONLY\s+ON\s+select\s+\*\s+from\s+(\S+)\s+SET\s+FMTONLY\s+OFF(.*)$", I);
        if (fmt.Success)
        {
            Batch(fmt.Groups[1].Value, p, ut);
            ut.Add(new Resultat { Kols = TabellKols(Siste(fmt.Groups[2].Value)), Cmd = 0xC1 });
            Batch(fmt.Groups[3].Value, p, ut);
            return;
        }
        foreach (var s in Del(sql, ';')) Setning(s.Trim(), p, ut);
    }

    void Setning(string s, Dictionary<string, object> p, List<Resultat> ut)
    {
        if (s.Length == 0) return;
        string ord = Regex.Match(s, @"^\w+").Value.ToUpperInvariant();
        // SET, USE, PRINT and CREATE SCHEMA statements are dropped here with no effect, whereas
        // SQL Server runs them; for example, USE switches the database and PRINT sends an
        // informational message.
        if (ord is "SET" or "USE" or "PRINT" || Regex.IsMatch(s, @"^CREATE\s+SCHEMA\b", I)) return;
        if (ord is "EXEC" or "EXECUTE") { Exec(s, p, ut); return; }
        ut.Add(Kjør(Oversett(s), p, ord));
    }

    // Runs SQLite text and reads its result into a Resultat.
    Resultat Kjør(string sql, Dictionary<string, object> p, string ord = "")
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in p) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        using var rd = cmd.ExecuteReader();
        var r = new Resultat();
        if (rd.FieldCount == 0)
        {
            r.Antall = Math.Max(rd.RecordsAffected, 0);
            r.Cmd = ord switch { "INSERT" => 0xC3, "UPDATE" => 0xC5, "DELETE" => 0xC4, _ => 0 };
            r.HarAntall = r.Cmd != 0;
            return r;
        }
        string[] dekl = null;
        while (rd.Read())
        {
            dekl ??= Dekl(rd);
            var v = new object[rd.FieldCount];
            rd.GetValues(v);
            r.Rader.Add(v);
        }
        dekl ??= Dekl(rd);
        r.Kols = Enumerable.Range(0, rd.FieldCount).Select(i => ResKol(rd.GetName(i), dekl[i], r.Rader, i)).ToList();
        r.Antall = r.Rader.Count; r.Cmd = 0xC1; r.HarAntall = true;
        return r;
    }

    static string[] Dekl(SqliteDataReader rd) => Enumerable.Range(0, rd.FieldCount).Select(i =>
    {
        try { return rd.GetDataTypeName(i) ?? ""; } catch { return ""; }
    }).ToArray();

    // EXEC name @a = @a, @b = 'x', ... : runs a procedure stored by CREATE PROCEDURE.
    void Exec(string s, Dictionary<string, object> p, List<Resultat> ut)
    {
        var m = Regex.Match(s, @"^EXEC(?:UTE)?\s+(?:@\w+\s*=\s*)?([\w.\[\]]+)\s*(.*)$", I);
        if (!m.Success) throw new Exception("Ugyldig EXEC: " + s);
        var args = new List<(string, object)>();
        foreach (var a in Del(m.Groups[2].Value, ',').Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            var nv = Regex.Match(a, @"^(@\w+)\s*=\s*(.*)$", I);
            string uttr = nv.Success ? nv.Groups[2].Value.Trim() : a;
            object v = uttr.StartsWith('@') ? (p.TryGetValue(uttr, out var pv) ? pv : throw new Exception($"Parameteren {uttr} mangler"))
                : Regex.IsMatch(uttr, @"^N?'", I) ? uttr[(uttr.IndexOf('\'') + 1)..^1].Replace("''", "'")
                : uttr.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? DBNull.Value
                : long.TryParse(uttr, out var l) ? l : double.Parse(uttr, CultureInfo.InvariantCulture);
            args.Add((nv.Success ? nv.Groups[1].Value : null, v));
        }
        KallProsedyre(Siste(m.Groups[1].Value), args, ut);
    }

    public void KallProsedyre(string navn, List<(string Navn, object Verdi)> args, List<Resultat> ut)
    {
        // Any procedure name starting with sp_tablecollations is answered from the SQLite table
        // layout, whatever its suffix. Every other name, system procedures included, must have
        // been stored by CREATE PROCEDURE, or the call fails as not found.
        if (navn.StartsWith("sp_tablecollations", StringComparison.OrdinalIgnoreCase))
        {
            ut.Add(Kollasjoner(Siste(Convert.ToString(args[0].Verdi))));
            return;
        }
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT parametre, kropp FROM __prosedyre WHERE navn = @n";
        cmd.Parameters.AddWithValue("@n", navn);
        string parametre, kropp;
        using (var rd = cmd.ExecuteReader())
        {
            if (!rd.Read()) throw new Exception($"Could not find stored procedure '{navn}'.");
            parametre = rd.GetString(0); kropp = rd.GetString(1);
        }
        var navnene = parametre.Split(',', StringSplitOptions.RemoveEmptyEntries);
        // Every declared parameter starts as NULL, and any parameter the caller leaves out stays
        // NULL. SQL Server instead applies the declared default, and raises an error for a missing
        // parameter that has no default.
        var p = navnene.ToDictionary(n => n, n => (object)DBNull.Value, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Count; i++)
        {
            string n = args[i].Navn ?? (i < navnene.Length ? navnene[i] : throw new Exception($"For mange argumenter til {navn}"));
            if (!n.StartsWith('@')) n = "@" + n;
            p[n] = args[i].Verdi;
        }
        Batch(kropp, p, ut);
    }

    // ---------- SqlBulkCopy support ----------

    List<Kol> TabellKols(string tabell)
    {
        var kols = new List<Kol>();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT name, type, \"notnull\", pk FROM pragma_table_info(@t)";
        cmd.Parameters.AddWithValue("@t", tabell);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var k = FraDekl(rd.GetString(0), rd.GetString(1), true);
            k.Null = rd.GetInt64(2) == 0 && rd.GetInt64(3) == 0;
            k.Ident = rd.GetInt64(3) == 1 && rd.GetString(1).Equals("INTEGER", StringComparison.OrdinalIgnoreCase);
            kols.Add(k);
        }
        if (kols.Count == 0) throw new Exception($"Invalid object name '{tabell}'.");
        return kols;
    }

    // The result of sp_tablecollations_100: colid, name, tds_collation_100, collation_name.
    Resultat Kollasjoner(string tabell)
    {
        var r = new Resultat { Kols = new() { Kol.Int("colid"), Kol.NVar("name", 256), Kol.VarBin("tds_collation_100", 5), Kol.NVar("collation_name", 256) }, Cmd = 0xC1 };
        int id = 0;
        foreach (var k in TabellKols(tabell))
            r.Rader.Add(new object[] { ++id, k.Navn, k.Koll != null ? k.Koll : DBNull.Value, DBNull.Value });
        return r;
    }

    // Inserts the rows of a bulk load into the table; gives the row count.
    public int SettInn(string tabell, List<Kol> kols, IEnumerable<object[]> rader)
    {
        using var tx = c.BeginTransaction();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"INSERT INTO [{tabell}] ({string.Join(",", kols.Select(k => "[" + k.Navn + "]"))}) VALUES ({string.Join(",", kols.Select((_, i) => "@b" + i))})";
        var ps = kols.Select((_, i) => cmd.Parameters.Add(new SqliteParameter("@b" + i, DBNull.Value))).ToArray();
        int n = 0;
        foreach (var rad in rader)
        {
            for (int i = 0; i < ps.Length; i++) ps[i].Value = rad[i] ?? DBNull.Value;
            cmd.ExecuteNonQuery();
            n++;
        }
        tx.Commit();
        return n;
    }

    // ---------- types ----------

    static int Lengde(string dekl)
    {
        var m = Regex.Match(dekl, @"\(\s*(\d+)");
        return m.Success && long.TryParse(m.Groups[1].Value, out var l) ? (int)Math.Min(l, int.MaxValue) : -1;
    }

    // TDS column from a declared column type. bulk: the destination types SqlBulkCopy converts to.
    static Kol FraDekl(string navn, string dekl, bool bulk)
    {
        string d = dekl.ToLowerInvariant();
        int n = Lengde(d);
        if (d.Contains("bigint")) return Kol.Int(navn, 8);
        if (d.Contains("int")) return Kol.Int(navn, 4);
        if (d == "bit") return new Kol { Navn = navn, Type = 0x68, Len = 1 };
        if (d.Contains("binary") || d.Contains("blob") || d == "image") return Kol.VarBin(navn, n < 1 || n > 8000 ? 0xFFFF : n);
        if (Regex.IsMatch(d, "real|float|double|decimal|numeric|money")) return new Kol { Navn = navn, Type = 0x6D, Len = 8 };
        if (bulk && d.StartsWith("date")) return new Kol { Navn = navn, Type = 0x2A, Scale = 7 };
        if (bulk && d.Contains("char") && !d.StartsWith("n"))
            return new Kol { Navn = navn, Type = 0xA7, Len = n < 1 || n > 8000 ? 0xFFFF : n, Koll = Kol.StdKoll };
        return Kol.NVar(navn, n < 1 || n > 4000 ? 0xFFFF : n * 2);
    }

    // TDS column for a query result, from the declared type and the values themselves.
    static Kol ResKol(string navn, string dekl, List<object[]> rader, int i)
    {
        var verdier = rader.Select(r => r[i]).Where(v => v is not DBNull).ToList();
        if (dekl is "" or "INTEGER" or "REAL" or "TEXT" or "BLOB" && verdier.Count > 0)
            dekl = verdier[0] switch { long => "int", double => "float", byte[] => "varbinary", _ => "text" };
        var k = FraDekl(navn, dekl, false);
        bool passer = k.Type switch
        {
            0x26 or 0x68 => verdier.All(v => v is long),
            0x6D => verdier.All(v => v is long or double),
            0xA5 => verdier.All(v => v is byte[]),
            _ => true
        };
        if (!passer) k = Kol.NVar(navn);
        if (k.Type == 0x26 && verdier.Any(v => (long)v is > int.MaxValue or < int.MinValue)) k.Len = 8;
        if (k.Type == 0xE7) k.Len = verdier.Any(v => Convert.ToString(v, CultureInfo.InvariantCulture).Length > 4000) ? 0xFFFF : 8000;
        if (k.Type == 0xA5) k.Len = verdier.Any(v => ((byte[])v).Length > 8000) ? 0xFFFF : 8000;
        return k;
    }

    // ---------- T-SQL -> SQLite ----------

    // Last part of a multi-part name, without brackets: Postmottak2.dbo.[X] -> X.
    public static string Siste(string navn)
    {
        navn = navn.Trim().Trim('\'');
        if (navn.StartsWith("N'", StringComparison.OrdinalIgnoreCase)) navn = navn[2..];
        return navn.Split('.').Last().Trim('[', ']', '"');
    }

    // Splits on a separator outside 'strings', [names] and (parentheses).
    static List<string> Del(string s, char skille)
    {
        var deler = new List<string>();
        int dybde = 0, start = 0;
        char i_str = '\0';
        for (int i = 0; i < s.Length; i++)
        {
            char t = s[i];
            if (i_str != '\0') { if (t == i_str) i_str = '\0'; continue; }
            if (t == '\'') i_str = '\'';
            else if (t == '[') i_str = ']';
            else if (t == '(') dybde++;
            else if (t == ')') dybde--;
            else if (t == skille && dybde == 0) { deler.Add(s[start..i]); start = i + 1; }
        }
        deler.Add(s[start..]);
        return deler;
    }

    public static string Oversett(string sql)
    {
        // Work only outside string literals; N'..' becomes '..'.
        var sb = new StringBuilder();
        foreach (Match m in Regex.Matches(sql, @"N?'(?:[^']|'')*'|(?:[^'N]|N(?!'))+", RegexOptions.Singleline))
        {
            string del = m.Value;
            if (del.StartsWith("N'")) { sb.Append(del[1..]); continue; }
            if (del.StartsWith("'")) { sb.Append(del); continue; }
            // Both @@IDENTITY and SCOPE_IDENTITY() become SQLite's last_insert_rowid(), so SQL
            // Server's distinction between them is not kept. In SQL Server, @@IDENTITY also sees
            // identities generated outside the current scope, such as by triggers.
            del = Regex.Replace(del, @"@@IDENTITY|SCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", I);
            // @@TRANCOUNT always reads 0 here, even inside an open transaction. In SQL Server it
            // gives the number of open transactions on the connection.
            del = Regex.Replace(del, @"@@TRANCOUNT", "0", I);
            // Database and schema qualifiers: Postmottak2.dbo.X, foretak.dbo.X, dbo.X, Info.X, db..X
            del = Regex.Replace(del, @"(?<![\w.\]])(?:\[?\w+\]?)?\.\.(?=[\[\w])", "");
            del = Regex.Replace(del, @"(?<![\w.\]])(?:\[?\w+\]?\.)?\[?(?:dbo|Info)\]?\.(?=[\[\w])", "", RegexOptions.IgnoreCase);
            del = Regex.Replace(del, @"\b([A-Za-z_]\w*\.\[?\w+\]?)\s*\+\s*([A-Za-z_]\w*\.\[?\w+\]?)", "$1 || $2");
            del = Regex.Replace(del, @"\bSTRING_AGG\s*\(", "group_concat(", I);
            del = Regex.Replace(del, @"\bISNULL\s*\(", "ifnull(", I);
            // DDL
            del = Regex.Replace(del, @"\b(?:big)?int\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(?:\s+NOT\s+NULL)?(?:\s+PRIMARY\s+KEY)?(?:\s+CLUSTERED)?", "INTEGER PRIMARY KEY AUTOINCREMENT", I);
            del = Regex.Replace(del, @"\(\s*max\s*\)", "(2147483647)", I);
            sb.Append(del);
        }
        string s = sb.ToString();
        // SELECT name = expr [, ...] [FROM ...]  ->  SELECT expr AS name
        var sel = Regex.Match(s, @"^\s*SELECT\s+(.*?)(\s+FROM\s+.*)?$", I);
        if (sel.Success && Regex.IsMatch(sel.Groups[1].Value, @"^\s*\[?\w+\]?\s*=(?!=)"))
        {
            var liste = Del(sel.Groups[1].Value, ',').Select(x =>
            {
                var a = Regex.Match(x, @"^\s*(\[?\w+\]?)\s*=\s*(.+?)\s*$", I);
                return a.Success && !a.Groups[1].Value.StartsWith('@') ? $"{a.Groups[2].Value} AS {a.Groups[1].Value}" : x;
            });
            s = "SELECT " + string.Join(",", liste) + sel.Groups[2].Value;
        }
        return s;
    }
}
