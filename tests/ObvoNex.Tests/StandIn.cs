using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

namespace ObvoNex.Tests
{
    /// <summary>
    /// SQL Server-stand-in (stubs/SqlServerStandIn) på en ledig port med sin egen SQLite-fil, og en
    /// kjøring av programmet som peker på den. Testene legger inn forsendelser og leser radene
    /// direkte i SQLite-filen.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        public const string InstitusjonID = "883000001";
        public readonly Kjoring K;
        readonly Process prosess;
        readonly string dbFil;

        public StandIn()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            K = new Kjoring(port);
            dbFil = Path.Combine(K.Katalog, "standin.sqlite");
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in new[] { Path.Combine(Kjoring.RepoRot, "stubs", "SqlServerStandIn", "bin", Kjoring.Konfigurasjon, "net10.0", "SqlServerStandIn.dll"), "--port", port.ToString(), "--db", dbFil })
                psi.ArgumentList.Add(a);
            prosess = Process.Start(psi);
            // Standard error is drained with an empty handler so the child never blocks on a full
            // pipe.
            prosess.ErrorDataReceived += (_, _) => { };
            prosess.BeginErrorReadLine();
            if (prosess.StandardOutput.ReadLine()?.StartsWith("lytter på") != true) throw new Exception("stand-in startet ikke");
        }

        /// <summary>
        /// Forsendelsen med meldingsfilen (eksempelmeldingen med institusjonen byttet ut hvis ikke
        /// annen er gitt), foretaket, kontaktpersonene og zip-passordet.
        /// </summary>
        public static string Eksempel() => File.ReadAllText(Path.Combine(Kjoring.RepoRot, "eksempler", "melding_57_0_1_ord.xml")).Replace("974589095", InstitusjonID);

        public void LeggInnForsendelse(int forsendelseId, int leveransetypeId, int hodemldId, string melding = null)
        {
            K.SkrivFil("melding.xml", melding ?? Eksempel());
            // Forsendelse is filled by position, so the values must follow its column order from
            // the setup script. The path is the run directory with a trailing slash, which is
            // where SkrivFil just wrote melding.xml.
            Utfør("INSERT INTO Forsendelse VALUES (@id, @sti, 'melding.xml', '2025-01-15 10:00:00', @type, @hode)", ("@id", forsendelseId), ("@sti", K.Katalog + "/"), ("@type", leveransetypeId), ("@hode", hodemldId));
            Utfør("INSERT INTO InstMelding (forsendelseId, versjon, institusjonID, fraDatoPeriode, tilDatoPeriode, lopenr) VALUES (@id, '57.0.1', @inst, '2024-12-01', '2024-12-31', '{LNR-7}')", ("@id", forsendelseId), ("@inst", InstitusjonID));
            Utfør("INSERT INTO Foretakregister VALUES (@inst, 'Test HF')", ("@inst", InstitusjonID));
            // Samme nummer to ganger, én gang med et semikolon bak; type 2 er ikke teknisk kontakt
            Utfør("INSERT INTO Kontaktperson (institusjonID, typeKontaktperson, navn, telefon, epost) VALUES (@inst, 1, 'A', '92345678;', 'a@test.example'), (@inst, 3, 'B', '92345678', 'b@test.example'), (@inst, 3, 'C', '41234567', 'c@test.example'), (@inst, 2, 'D', '99999999', 'd@test.example')", ("@inst", InstitusjonID));
            Utfør("INSERT INTO Krypteringsnokkel VALUES (@inst, 'Hemmelig-883')", ("@inst", InstitusjonID));
        }

        public List<Dictionary<string, object>> Rader(string sql)
        {
            using var c = new SqliteConnection("Data Source=" + dbFil);
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            using var r = cmd.ExecuteReader();
            var rader = new List<Dictionary<string, object>>();
            while (r.Read())
            {
                var rad = new Dictionary<string, object>();
                for (int i = 0; i < r.FieldCount; i++) rad[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
                rader.Add(rad);
            }
            return rader;
        }

        void Utfør(string sql, params (string, object)[] parametre)
        {
            using var c = new SqliteConnection("Data Source=" + dbFil);
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (n, v) in parametre) cmd.Parameters.AddWithValue(n, v);
            cmd.ExecuteNonQuery();
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException if the process has already exited; that case
            // is ignored.
            try { prosess.Kill(); } catch (InvalidOperationException) { }
            prosess.Dispose();
        }
    }
}
