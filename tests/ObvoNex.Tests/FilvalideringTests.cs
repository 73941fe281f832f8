/*
 * Runs the program end to end through Kjoring, with no arguments or on one message file placed in
 * k.Katalog. Each test checks the exit code, the console text in Utskrift, the result XML written
 * to Utfilsti and the zip beside it. Every test builds its own Kjoring, writes or copies its input
 * files first and calls Kjør last, so each assertion reads only what that one run left behind. The
 * closing Theory covers the stopping cases, which all leave Utfilsti without files.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace ObvoNex.Tests
{
    /// <summary>Programmet startet uten parametre og med en meldingsfil.</summary>
    public class FilvalideringTests
    {
        /// <summary>
        /// Every element of the result document is in this namespace; looking one up by its bare
        /// local name gives null, and the attribute read that follows then throws.
        /// </summary>
        static readonly XNamespace R = "http://www.brilator.no/xmlstds/brilatorMelding_skjemavalideringResultat_1.1.xsd";

        /// <summary>
        /// Returns the children of feilmeldinger in document order, one per reported error; a
        /// result without that element makes the call throw, which fails the test.
        /// </summary>
        static XElement[] Feilmeldinger(XDocument d) => d.Root.Element(R + "feilmeldinger").Elements().ToArray();

        [Fact]
        public void UtenParametreSkrivesBrukOgIngentingLages()
        {
            // A run with no arguments counts as a normal stop: exit code 0, the usage text, and an
            // empty Temp folder showing that no output or work file was made.
            var k = new Kjoring().Kjør();

            Assert.Equal(0, k.Avslutningskode);
            Assert.Contains("Parametre for bruk av programmet: <fulltFilnavn | forsendelseId> [<utfilsti>] [/DEBUG]", k.Utskrift);
            Assert.Contains("OBS manglende parametre, programmet avslutter!", k.Utskrift);
            Assert.Empty(Directory.GetFileSystemEntries(k.Temp));
        }

        [Fact]
        public void MeldingMedFeilGirResultatXmlCsvOgZip()
        {
            var k = new Kjoring();
            File.Copy(Path.Combine(Kjoring.RepoRot, "eksempler", "melding_57_0_1_ord.xml"), Path.Combine(k.Katalog, "melding.xml"));
            // Utfilstien uten skråstrek til slutt: resultatene skal likevel legges i katalogen
            k.Kjør("melding.xml", k.Utfilsti.TrimEnd('/'));

            Assert.Equal(0, k.Avslutningskode);
            Assert.Contains("antall skjemavalideringsfeil: 3", k.Utskrift);
            var resultat = XDocument.Load(Path.Combine(k.Utfilsti, "VAL_(ORD)_melding.xml"));
            var m = resultat.Root.Element(R + "metadata");
            Assert.Equal("false", (string)m.Attribute("erValidertOk"));
            // The three errors split into 2 non-code errors and 1 code-value error, and that
            // code-value error is the one counted as ignored below, so the total is 2 + 1 = 3.
            Assert.Equal("3", (string)m.Attribute("antallValideringsfeil"));
            Assert.Equal("2", (string)m.Attribute("antallIkkeKodeverdiRelaterteFeil"));
            // Episode E2 er skrevet ut i 2022, før kodeverkets gyldighetsår 2023: feilen telles, men holdes utenfor
            Assert.Equal("1", (string)m.Attribute("antallKodeverdiValideringsfeilIgnorert_dataAarFoerCodingSchemePeriode"));
            Assert.Equal("http://www.brilator.no/xmlstds/57_0_1_ord", (string)m.Attribute("navneromAngivelse"));
            // Each pair builds an attribute name; for example ("Episode", 2) checks
            // antallEpisodeElementer="2". Counts are compared as strings because attributes are
            // read as text.
            foreach (var (teller, antall) in new[] { ("Objektholder", 2), ("Pasient", 2), ("Henvisningsperiode", 2), ("Henvisning", 2), ("PlanlagtEpisode", 1), ("Episode", 2), ("Kode", 2), ("Russituasjon", 1), ("Personskade", 1), ("Hendelse", 1), ("Forlop", 1) })
                Assert.Equal(antall.ToString(), (string)m.Attribute("antall" + teller + "Elementer"));
            Assert.Equal("1", (string)m.Attribute("antallVedtaksmeldingVedtak"));

            var f = Feilmeldinger(resultat);
            Assert.Equal(3, f.Length);
            // The first error is the code-value error on Episode E1: the flag is the string
            // "true", the offending attribute is named, and kjennetegn gives element, key
            // attribute and value.
            Assert.Equal(("Episode", "true", "omsorgsniva", "Episode.episodeID='E1'"), ((string)f[0].Attribute("xmlElement"), (string)f[0].Attribute("erKodeverdiRelatertFeil"), (string)f[0].Attribute("attributtnavnForKodeVerdiRelatertFeilmelding"), (string)f[0].Attribute("kjennetegn")));
            Assert.Equal(("974589095", "1001", "HP1", "H1", "E1"), ((string)f[0].Attribute("institusjonID"), (string)f[0].Attribute("pasientNr"), (string)f[0].Attribute("henvisningsperiodeID"), (string)f[0].Attribute("henvisningID"), (string)f[0].Attribute("episodeID")));
            Assert.Equal(("Tilstand", "false", "Tilstand.tilstNr='abc'"), ((string)f[1].Attribute("xmlElement"), (string)f[1].Attribute("erKodeverdiRelatertFeil"), (string)f[1].Attribute("kjennetegn")));
            // Keyref-feil på P_ID: bare institusjonen tas med som kontekst
            Assert.Contains("P_ID' Keyref fails to refer to some key", (string)f[2].Attribute("melding"));
            // pasientNr must be present and empty, because a missing attribute casts to null and
            // would fail against "". Only the institution appears in elementStiInfo.
            Assert.Equal(("974589095", "", "institusjonID='974589095'"), ((string)f[2].Attribute("institusjonID"), (string)f[2].Attribute("pasientNr"), (string)f[2].Attribute("elementStiInfo")));

            using var zip = ZipFile.OpenRead(Path.Combine(k.Utfilsti, "VAL_(ORD)_melding.xml.zip"));
            // Names are sorted ordinally, so the upper-case VAL entries come before lesmeg.txt;
            // the zip must hold exactly these four entries.
            Assert.Equal(new[] { "VAL_(ORD)_melding.xml.csv", "VAL_(ORD)_melding.xml.html", "VAL_(ORD)_melding.xml.xml", "lesmeg.txt" }, zip.Entries.Select(e => e.Name).OrderBy(n => n, System.StringComparer.Ordinal));
            // The CSV is decoded as Latin-1. TrimEnd drops the final line break, so splitting on
            // '\n' gives the header plus one row per error: 1 + 3 = 4. Any '\r' left at a line end
            // does not disturb the StartsWith checks.
            string[] csv = new StreamReader(zip.GetEntry("VAL_(ORD)_melding.xml.csv").Open(), Encoding.Latin1).ReadToEnd().TrimEnd().Split('\n');
            Assert.Equal(4, csv.Length);
            Assert.StartsWith("linje;posisjon;erKodeverdiRelatertFeil;", csv[0]);
            Assert.StartsWith("14;100;True;omsorgsniva;Error;Episode;\"Episode.episodeID='E1'\";", csv[1]);
            Assert.Contains("<td>Tilstand.tilstNr='abc'</td>", new StreamReader(zip.GetEntry("VAL_(ORD)_melding.xml.html").Open()).ReadToEnd());
        }

        [Fact]
        public void HodemeldingensFeilOgPlanlagtEpisodeUtenTjenesteI5312RapporteresIkke()
        {
            var k = new Kjoring();
            // The content message sits inside a MsgHead envelope whose MsgInfo, second Document
            // and Signature hold parts the header schema rejects, and none of these may become
            // reported errors. tilDatoPeriode is written as day.month.year, unlike every other
            // date in the file.
            k.SkrivFil("hode.xml", """
                <MsgHead xmlns="http://www.brilator.no/xmlstds/msghead">
                  <MsgInfo><Ukjent feil="1" /></MsgInfo>
                  <Document><RefDoc><Content>
                    <Melding versjon="53.1.2" xmlns="http://www.brilator.no/xmlstds/53_1_2_ord" uttakDato="2019-01-15" fraDatoPeriode="2018-12-01" tilDatoPeriode="31.12.2018">
                      <Institusjon institusjonID="974589095">
                        <Objektholder pasientNr="7"><Pasient pasientNr="7" kjonn="1" />
                          <Henvisningsperiode henvisningsperiodeID="HP7" ansienDato="2018-10-01">
                            <Henvisning henvID="H7" mottaksDato="2018-10-02" henvType="1">
                              <PlanlagtEpisode planlagtID="PE7" planlagtDatoTid="2018-12-01T08:00:00" omsorgsniva="1"></PlanlagtEpisode>
                              <Episode episodeID="E7" innDatoTid="2018-12-02T08:00:00" omsorgsniva="5" />
                            </Henvisning>
                          </Henvisningsperiode>
                        </Objektholder>
                      </Institusjon>
                    </Melding>
                  </Content></RefDoc></Document>
                  <Document><RefDoc><MimeType V="text/plain" /></RefDoc></Document>
                  <Signature><SignedInfo feil="x" /></Signature>
                </MsgHead>
                """);
            k.Kjør("hode.xml", k.Utfilsti);

            Assert.Contains("Meldingsfilen har hodemelding", k.Utskrift);
            // With a header, the result name is VAL__ plus the input name, with nothing between
            // the underscores, even though the content namespace ends in _ord.
            var resultat = XDocument.Load(Path.Combine(k.Utfilsti, "VAL__hode.xml"));
            Assert.Equal("1", (string)resultat.Root.Element(R + "metadata").Attribute("antallValideringsfeilIgnorert_ihhtOvrigeParameterSettinger"));
            // Feilen i Meldings eget attributt hører til innholdsmeldingen og tas med
            var f = Feilmeldinger(resultat);
            Assert.Equal(new[] { "Melding", "Episode" }, f.Select(e => (string)e.Attribute("xmlElement")));
            Assert.Contains("tilDatoPeriode", (string)f[0].Attribute("melding"));
            Assert.Equal("Episode.episodeID='E7'", (string)f[1].Attribute("kjennetegn"));
        }

        [Fact]
        public void MeldingMedBrilatorPrefiksTellesOgValideres()
        {
            var k = new Kjoring();
            // Every element carries the brilator prefix instead of a default namespace, and the
            // namespace has no type suffix; kjonn="4" on Pasient is the one expected error.
            k.SkrivFil("prefiks.xml", """
                <brilator:Melding versjon="50.0.2" xmlns:brilator="http://www.brilator.no/xmlstds/50_0_2" uttakDato="2015-02-01" fraDatoPeriode="2015-01-01" tilDatoPeriode="2015-01-31">
                  <brilator:Institusjon institusjonID="873000001">
                    <brilator:Objektholder pasientNr="3"><brilator:Pasient pasientNr="3" kjonn="4" /></brilator:Objektholder>
                  </brilator:Institusjon>
                </brilator:Melding>
                """);
            k.Kjør("prefiks.xml", k.Utfilsti);

            var resultat = XDocument.Load(Path.Combine(k.Utfilsti, "VAL__prefiks.xml"));
            Assert.Equal("1", (string)resultat.Root.Element(R + "metadata").Attribute("antallObjektholderElementer"));
            var f = Assert.Single(Feilmeldinger(resultat));
            // Prefixed names are kept as written, so xmlElement and kjennetegn both start with
            // brilator:Pasient, and the counter above still found the one Objektholder.
            Assert.Equal(("brilator:Pasient", "brilator:Pasient.pasientNr='3'", "3", "kjonn"), ((string)f.Attribute("xmlElement"), (string)f.Attribute("kjennetegn"), (string)f.Attribute("pasientNr"), (string)f.Attribute("attributtnavnForKodeVerdiRelatertFeilmelding")));
        }

        [Fact]
        public void SisMeldingValideresMotSittSkjema()
        {
            var k = new Kjoring();
            // This is the sample file with its namespace switched from _ord to _sis, so the same
            // content is checked against the sis schema.
            k.SkrivFil("sis.xml", File.ReadAllText(Path.Combine(Kjoring.RepoRot, "eksempler", "melding_57_0_1_ord.xml")).Replace("57_0_1_ord", "57_0_1_sis"));
            k.Kjør("sis.xml", k.Utfilsti);

            Assert.Contains("XPR(sis).xsd", k.Utskrift);
            Assert.Equal(3, Feilmeldinger(XDocument.Load(Path.Combine(k.Utfilsti, "VAL_(SIS)_sis.xml"))).Length);
        }

        [Fact]
        public void EgendefinertStylesheetBrukesNaarDetErSlaattPaa()
        {
            var k = new Kjoring();
            // The custom stylesheet is used only while xslBenyttEgendefinert is true.
            // xslEgendefinertFil gets a full path, built from Katalog and the name that SkrivFil
            // returns.
            k.SettInnstilling("xslBenyttEgendefinert", "true");
            k.SettInnstilling("xslEgendefinertFil", Path.Combine(k.Katalog, k.SkrivFil("egen.xsl", """<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"><xsl:template match="/"><p>egen</p></xsl:template></xsl:stylesheet>""")));
            File.Copy(Path.Combine(Kjoring.RepoRot, "eksempler", "melding_57_0_1_ord.xml"), Path.Combine(k.Katalog, "melding.xml"));
            k.Kjør("melding.xml", k.Utfilsti);

            // The HTML report is read from Temp/skjemavalidering, not from Utfilsti; finding the
            // stylesheet's fixed output there shows that the custom stylesheet was applied.
            Assert.Contains("<p>egen</p>", File.ReadAllText(Path.Combine(k.Temp, "skjemavalidering", "VAL_(ORD)_melding.xml.html")));
        }

        /// <summary>
        /// Four stopping cases: an output path that does not exist, a Melding without version and
        /// namespace, a namespace the program does not handle, and XML that is not well formed
        /// because Institusjon is never closed. Only the last ends with exit code 255.
        /// </summary>
        [Theory]
        [InlineData("<Melding versjon=\"57.0.1\" xmlns=\"http://www.brilator.no/xmlstds/57_0_1_ord\" />", "finnes/ikke/", "FEIL: utfilsti \"finnes/ikke/\" finnes ikke", 0)]
        [InlineData("<Melding><Institusjon institusjonID=\"1\" /></Melding>", null, "Versjon og namespace angivelse ikke funnet", 0)]
        [InlineData("<Melding versjon=\"59.0.1\" xmlns=\"http://www.brilator.no/xmlstds/59_0_1_ord\" />", null, "Foreløpig ikke implementert namespace-angivelse i DETTE programmet: \"59_0_1_ord\"", 0)]
        [InlineData("<Melding versjon=\"57.0.1\" xmlns=\"http://www.brilator.no/xmlstds/57_0_1_ord\"><Institusjon></Melding>", null, "en XmlException feil oppsto", 255)]
        public void FeilsituasjonerStopperUtenResultatfil(string innhold, string utfilsti, string forventet, int avslutningskode)
        {
            var k = new Kjoring();
            k.Kjør(k.SkrivFil("m.xml", innhold), utfilsti ?? k.Utfilsti);

            Assert.Contains(forventet, k.Utskrift);
            Assert.Equal(avslutningskode, k.Avslutningskode);
            // Whatever the cause, no file may land in the test's Utfilsti. In the first case that
            // folder is not even the path the program was given.
            Assert.Empty(Directory.GetFiles(k.Utfilsti));
        }
    }
}
