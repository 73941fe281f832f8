using System;
using System.Diagnostics;
using System.IO;

namespace ObvoNex.Tests
{
    /// <summary>
    /// Én kjøring av ObvoNex.exe under mono, i en egen arbeidskatalog med egen TEMP og egne
    /// utkataloger (App.config peker på ut\... relativt til arbeidskatalogen).
    /// </summary>
    class Kjoring
    {
        public static readonly string RepoRot = FinnRepoRot();
        public string Katalog { get; } = Path.Combine(Path.GetTempPath(), "obvonex-test-" + Guid.NewGuid().ToString("N"));
        public string ExeKatalog;
        public string Utfilsti => Path.Combine(Katalog, "ut", "xml") + "/";
        public string Temp => Path.Combine(Katalog, "temp");
        public string Utskrift { get; private set; }
        public int Avslutningskode { get; private set; }

        public Kjoring()
        {
            string konfigurasjon = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            ExeKatalog = Path.Combine(RepoRot, "src", "bin", konfigurasjon, "net48");
            foreach (string k in new[] { "temp", "ut/xml", "ut/sms", "ut/epost", "ut/epostUt" })
                Directory.CreateDirectory(Path.Combine(Katalog, k));
        }

        public string SkrivFil(string navn, string innhold)
        {
            File.WriteAllText(Path.Combine(Katalog, navn), innhold);
            return navn;
        }

        public Kjoring Kjør(params string[] argumenter)
        {
            var psi = new ProcessStartInfo("mono") { WorkingDirectory = Katalog, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(ExeKatalog, "ObvoNex.exe"));
            foreach (string a in argumenter) psi.ArgumentList.Add(a);
            psi.Environment["TEMP"] = Temp;
            psi.Environment["MONO_IOMAP"] = "all";
            using var p = Process.Start(psi);
            var feil = p.StandardError.ReadToEndAsync();
            Utskrift = p.StandardOutput.ReadToEnd() + feil.Result;
            if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(Utskrift); }
            Avslutningskode = p.ExitCode;
            return this;
        }

        static string FinnRepoRot()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "src", "ObvoNex.csproj"))) d = d.Parent;
            return d.FullName;
        }
    }
}
