using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Ionic.Zip;
using Xunit;

namespace ObvoNex.Tests
{
    /// <summary>
    /// Programmet startet med en forsendelseId mot SQL Server-stand-in-en.
    /// Eksempelmeldingen har tre feil (to som ikke er kodeverdifeil) og tekniske kontakter i filen.
    /// </summary>
    public class InnsendingTests
    {
        /// <summary>
        /// Builds the base name the run gives its outputs; for id 2001 it ends in _NPRref_2001, and
        /// .xml, .zip or .eml is appended to it.
        /// </summary>
        static string Navn(int id) => "VAL_(ORD)_Test_HF_" + StandIn.InstitusjonID + "_lnr_LNR-7_NPRref_" + id;
        /// <summary>
        /// Outputs go into a folder named after the current year and month, in yyyy-MM form,
        /// computed here at assertion time.
        /// </summary>
        static string Måned => DateTime.Now.ToString("yyyy-MM");

        // Emnefeltet i .eml-filen er Q-kodet (RFC 2047)
        static string QDekod(string q)
        {
            var b = new System.Collections.Generic.List<byte>();
            for (int i = 0; i < q.Length; i++)
                if (q[i] == '=') { b.Add(Convert.ToByte(q.Substring(i + 1, 2), 16)); i += 2; }
                else b.Add((byte)(q[i] == '_' ? ' ' : q[i]));
            return Encoding.UTF8.GetString(b.ToArray());
        }

        [Fact]
        public void InnsendingLagrerJobbradFeilmeldingerOgPassordbeskyttetZip()
        {
            using var db = new StandIn();
            db.LeggInnForsendelse(2001, 1, 0);
            var k = db.K.Kjør("2001", db.K.Utfilsti);

            Assert.Equal(0, k.Avslutningskode);
            string xmlFil = Path.Combine(db.K.Utfilsti, Måned, Navn(2001) + ".xml");
            var jobb = Assert.Single(db.Rader("SELECT * FROM XmlValidering"));
            // Integer columns come back as long, hence 0L and 3L. The three errors are 2 non-code
            // errors and 1 ignored code-value error, so the job counts as neither valid nor valid
            // apart from code values.
            Assert.Equal((2001L, 0L, 3L, 0L, 2L, 1L), (jobb["forsendelseId"], jobb["erValidert"], jobb["antallFeil"], jobb["erValidertMedUnntakAvKodeverdier"], jobb["antallIkkeKodeverdiRelaterteFeil"], jobb["antallKodeverdiValideringsfeilIgnorert_dataAarFoerCodingSchemePeriode"]));
            Assert.Equal((2L, 2L, 1L, 1L, 1L), (jobb["antallObjektholderElementer"], jobb["antallEpisodeElementer"], jobb["antallPlanlagtEpisodeElementer"], jobb["antallVedtaksmeldingVedtak"], jobb["antallForlopElementer"]));
            Assert.Equal(File.ReadAllBytes(xmlFil), (byte[])jobb["resultatXmlFil"]);
            // Stored file names use backslash separators and include the month folder.
            Assert.EndsWith("\\" + Måned + "\\" + Navn(2001) + ".xml", (string)jobb["xmlUtfilnavn"]);
            Assert.EndsWith("\\" + Måned + "\\" + Navn(2001) + ".zip", (string)jobb["zipUtfilnavn"]);
            // Recipients are stored joined by a comma with no space, while the e-mail header in a
            // later test uses a comma and a space.
            Assert.Equal("kari.nordmann@sykehus.example,it-drift@sykehus.example", jobb["epostmeldingTil"]);
            Assert.Null(jobb["valideringsjobbUnntaksmelding"]);
            // Leveransetype 1 postlegges ikke med det samme, og uten hodemelding bestilles ingen retur
            Assert.Equal(0L, jobb["epostmeldingPostlagt"]);
            Assert.Empty(db.Rader("SELECT * FROM ProsessLogg"));

            var feil = db.Rader("SELECT * FROM XmlValideringFeilmelding ORDER BY linje");
            Assert.Equal(3, feil.Count);
            Assert.All(feil, f => Assert.Equal(jobb["xmlValideringId"], f["xmlValideringId"]));
            Assert.Equal(("Episode", 1L, "omsorgsniva", StandIn.InstitusjonID, "1001", "E1", "Episode.episodeID='E1'"), (feil[0]["xmlElement"], feil[0]["erKodeverdiRelatertFeil"], feil[0]["attributtnavnForKodeVerdiRelatertFeilmelding"], feil[0]["institusjonID"], feil[0]["pasientNr"], feil[0]["episodeID"], feil[0]["kjennetegn"]));
            Assert.StartsWith("2024-12-03 12:00:00", (string)feil[0]["episodeUtDatoTid"]);
            Assert.Equal(("Institusjon", null, 34L), (feil[2]["xmlElement"], feil[2]["pasientNr"], feil[2]["linje"]));
            var aggregert = db.Rader("SELECT klasse, erKodeverdiRelatertFeil, antallFeil FROM XmlValideringFeilAggregert ORDER BY klasse");
            // Each aggregate row is written as klasse:flag:count, so Episode:1:1 means one
            // code-value error on Episode.
            Assert.Equal(new[] { "Episode:1:1", "Institusjon:0:1", "Tilstand:0:1" }, aggregert.Select(a => $"{a["klasse"]}:{a["erKodeverdiRelatertFeil"]}:{a["antallFeil"]}"));

            using var zip = ZipFile.Read(Path.Combine(db.K.Utfilsti, Måned, Navn(2001) + ".zip"));
            var innhold = zip[Navn(2001) + ".xml"];
            // The entry must be WinZip AES-256 encrypted: extracting without a password throws,
            // and with the test password it yields the same bytes as the XML file.
            Assert.Equal(EncryptionAlgorithm.WinZipAes256, innhold.Encryption);
            Assert.Throws<BadPasswordException>(() => innhold.Extract(Stream.Null));
            var ms = new MemoryStream();
            innhold.ExtractWithPassword(ms, "Hemmelig-883");
            Assert.Equal(File.ReadAllBytes(xmlFil), ms.ToArray());
        }

        [Fact]
        public void ForsendelseDerFilenManglerLagrerUnntaksmelding()
        {
            using var db = new StandIn();
            db.LeggInnForsendelse(2002, 1, 0);
            // Removing the message file before the run makes the job row keep an exception message
            // instead of results.
            File.Delete(Path.Combine(db.K.Katalog, "melding.xml"));
            db.K.Kjør("2002", db.K.Utfilsti);

            Assert.Equal("BRILATOR meldingsfilen ikke funnet!", Assert.Single(db.Rader("SELECT valideringsjobbUnntaksmelding FROM XmlValidering"))["valideringsjobbUnntaksmelding"]);
        }

        [Fact]
        public void EpostfilLagesTilFilensTekniskeKontakterOgPostlegges()
        {
            using var db = new StandIn();
            db.LeggInnForsendelse(2003, 9, 0);
            db.K.Kjør("2003", db.K.Utfilsti);

            // The e-mail file goes under ut/epost in the month folder, and an identical copy goes
            // to ut/epostUt without a month folder.
            string eml = Path.Combine(db.K.Katalog, "ut", "epost", Måned, Navn(2003) + ".eml");
            string tekst = File.ReadAllText(eml);
            Assert.Contains("To: kari.nordmann@sykehus.example, it-drift@sykehus.example", tekst);
            Assert.Equal("Resultat av skjemavalidering av mottatt BRILATOR-melding (institusjonID " + StandIn.InstitusjonID + ", type '57_0_1_ord', vår meldingsreferanse 2003, Melding.lopenr {LNR-7})",
                QDekod(Regex.Match(tekst, @"Subject: =\?utf-8\?Q\?(.*?)\?=").Groups[1].Value));
            // Takes the base64 text after the content-transfer-encoding header and a blank line,
            // up to the next blank line; decoded, it must match emailBody.txt in the repository.
            string kropp = Regex.Match(tekst, @"content-transfer-encoding: base64\r?\n\r?\n([A-Za-z0-9+/=\r\n]+?)\r?\n\r?\n").Groups[1].Value;
            Assert.Equal(File.ReadAllText(Path.Combine(Kjoring.RepoRot, "src", "styling", "emailBody.txt")), Encoding.UTF8.GetString(Convert.FromBase64String(kropp)));
            Assert.Contains("filename=\"" + Navn(2003) + ".zip\"", tekst);
            Assert.Equal(tekst, File.ReadAllText(Path.Combine(db.K.Katalog, "ut", "epostUt", Navn(2003) + ".eml")));
            var jobb = Assert.Single(db.Rader("SELECT epostmeldingFilnavn, epostmeldingPostlagt FROM XmlValidering"));
            Assert.EndsWith("\\" + Navn(2003) + ".eml", (string)jobb["epostmeldingFilnavn"]);
            // With delivery type 9 the e-mail is posted at once, so the flag is 1, unlike the 0
            // seen for type 1.
            Assert.Equal(1L, jobb["epostmeldingPostlagt"]);
        }

        [Fact]
        public void SmsMedPassordLagesEnLinjePerNummerNaarEpostenErPostlagtForType9()
        {
            using var db = new StandIn();
            // Bare kodeverdifeil igjen: SMS-en lages fordi eposten for leveransetype 9 er postlagt
            db.LeggInnForsendelse(2004, 9, 0, StandIn.Eksempel().Replace("tilstNr=\"abc\"", "tilstNr=\"1\"").Replace("pasientNr=\"2002\"", "pasientNr=\"1002\""));
            db.K.Kjør("2004", db.K.Utfilsti);

            Assert.Equal(0L, Assert.Single(db.Rader("SELECT antallIkkeKodeverdiRelaterteFeil FROM XmlValidering"))["antallIkkeKodeverdiRelaterteFeil"]);
            // Builds today's Norwegian month name and year; for example, March gives index 2,
            // "mars".
            string måned = new[] { "januar", "februar", "mars", "april", "mai", "juni", "juli", "august", "september", "oktober", "november", "desember" }[DateTime.Now.Month - 1] + " " + DateTime.Now.Year;
            string melding = "Resultat av skjemavalidering av BRILATOR-melding fra Test HF for " + måned + " er sendt på epost. Passord til zip-filen: Hemmelig-883;";
            // The single CSV under ut/sms has a header line and one line per phone number, and
            // each line ends with ';'.
            Assert.Equal(new[] { "TelefonNr;Melding;", "92345678;" + melding, "41234567;" + melding }, File.ReadAllLines(Assert.Single(Directory.GetFiles(Path.Combine(db.K.Katalog, "ut", "sms"), "*.csv"))));
        }

        [Fact]
        public void ReturBestillesViaMeldingstjenerenForHodemelding()
        {
            using var db = new StandIn();
            db.LeggInnForsendelse(2005, 9, 77);
            db.K.Kjør("2005", db.K.Utfilsti);

            // Ordering a return writes one ProsessLogg row. Its MeldingUtParameter row points back
            // to it through prosessLoggId and names the job's XML output as dataFil.
            var logg = Assert.Single(db.Rader("SELECT * FROM ProsessLogg"));
            Assert.Equal("lagOgSendMelding", logg["prosessNavn"]);
            Assert.NotNull(logg["startDatoTid"]);
            var p = Assert.Single(db.Rader("SELECT * FROM MeldingUtParameter"));
            Assert.Equal((logg["prosessLoggId"], 2005L, "XML", "BRILATOR Tilbakemelding på teknisk validering mot XML-skjema", "BRILATOR_VAL"), (p["prosessLoggId"], p["postmottakId"], p["meldingsFormat"], p["meldingsFunksjonDN"], p["meldingsFunksjonV"]));
            Assert.Equal(Assert.Single(db.Rader("SELECT xmlUtfilnavn FROM XmlValidering"))["xmlUtfilnavn"], p["dataFil"]);
        }

        [Fact]
        public void DebugBestillerIngenReturOgPostleggerIngenEpost()
        {
            using var db = new StandIn();
            db.LeggInnForsendelse(2006, 9, 77);
            // /DEBUG is given where the output path would go, so no return is ordered, nothing
            // reaches ut/epostUt and the posted flag stays 0.
            db.K.Kjør("2006", "/DEBUG");

            Assert.Empty(db.Rader("SELECT * FROM ProsessLogg"));
            Assert.Empty(Directory.GetFiles(Path.Combine(db.K.Katalog, "ut", "epostUt")));
            Assert.Equal(0L, Assert.Single(db.Rader("SELECT epostmeldingPostlagt FROM XmlValidering"))["epostmeldingPostlagt"]);
            // Uten utfilsti-argument brukes paramXmlUtfilSti fra konfigurasjonen
            Assert.True(File.Exists(Path.Combine(db.K.Katalog, "ut", "xml", Måned, Navn(2006) + ".zip")));
        }

        [Fact]
        public void UtenTekniskeKontakterIFilenLagesIngenEpost()
        {
            using var db = new StandIn();
            // Changing typeKontaktperson from 1 to 2 leaves the file without technical contacts.
            db.LeggInnForsendelse(2007, 9, 0, StandIn.Eksempel().Replace("typeKontaktperson=\"1\"", "typeKontaktperson=\"2\""));
            db.K.Kjør("2007", db.K.Utfilsti);

            // No e-mail file is made in any month folder, and the job row records why.
            Assert.Empty(Directory.GetFiles(Path.Combine(db.K.Katalog, "ut", "epost"), "*", SearchOption.AllDirectories));
            Assert.StartsWith("Epost tilbakemelding IKKE produsert", (string)Assert.Single(db.Rader("SELECT valideringsjobbUnntaksmelding FROM XmlValidering"))["valideringsjobbUnntaksmelding"]);
        }
    }
}
