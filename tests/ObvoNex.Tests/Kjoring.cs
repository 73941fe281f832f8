/*
 * Prepares one isolated run of ObvoNex.exe under mono in a fresh temp directory, with its own
 * output folders, its own copy of the built program and a rewritten config. The constructor must
 * run first, because it copies the build and edits the copied config. SettInnstilling and SkrivFil
 * then adjust that copy and directory. Kjør starts mono with the directory as working directory
 * and its temp subfolder as TEMP, and collects the output text and exit code.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ObvoNex.Tests
{
    /// <summary>
    /// Én kjøring av ObvoNex.exe under mono, i en egen arbeidskatalog med egen TEMP, en egen kopi
    /// av programmet og en konfigurasjon der utkatalogene og databaseporten er testens egne.
    /// </summary>
    class Kjoring
    {
        public static readonly string RepoRot = FinnRepoRot();
        public string Katalog { get; } = Path.Combine(Path.GetTempPath(), "obvonex-test-" + Guid.NewGuid().ToString("N"));
        public string ExeKatalog;
        public string Utfilsti => Path.Combine(Katalog, "ut", "xml") + "/";
        public string Temp => Path.Combine(Katalog, "temp");
        string Konfig => Path.Combine(ExeKatalog, "ObvoNex.exe.config");
        public string Utskrift { get; private set; }
        public int Avslutningskode { get; private set; }

        public static readonly string Konfigurasjon = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

        public Kjoring(int port = 14330)
        {
            foreach (string k in new[] { "temp", "ut/xml", "ut/sms", "ut/epost", "ut/epostUt" })
                Directory.CreateDirectory(Path.Combine(Katalog, k));
            string bygget = Path.Combine(RepoRot, "src", "bin", Konfigurasjon, "net48");
            ExeKatalog = Path.Combine(Katalog, "bin");
            foreach (string f in Directory.GetFiles(bygget, "*", SearchOption.AllDirectories))
            {
                string mål = Path.Combine(ExeKatalog, Path.GetRelativePath(bygget, f));
                Directory.CreateDirectory(Path.GetDirectoryName(mål));
                File.Copy(f, mål);
            }
            File.WriteAllText(Konfig, File.ReadAllText(Konfig).Replace("/tmp/obvonex/", Katalog + "/").Replace("127.0.0.1,14330;", "127.0.0.1," + port + ";"));
        }

        public void SettInnstilling(string nøkkel, string verdi)
        {
            File.WriteAllText(Konfig, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(Konfig), "(key=\"" + nøkkel + "\" value=\")[^\"]*", "${1}" + verdi));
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
            // Standard error is read asynchronously while standard output is read to its end, so
            // neither pipe can fill up and stall the child. Both reads end only when the child
            // closes its streams, before the 120-second wait starts.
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
