/*
 * Validates one BRILATOR message file against the XSD chosen by its namespace and reports the
 * outcome. Main reads the file three times with XmlReader. The first pass finds version,
 * namespace, prefix and header, the second collects contact e-mails, and the third runs schema
 * validation. During that pass ValidationCallBack turns each event into a ValidationError tagged
 * with the IDs that BehandleBRILATORMeldingsXmlNode keeps in static fields. The list is written as
 * XML, HTML, CSV and a zip. When args[0] is a numeric forsendelseId it is also stored in SQL
 * Server and returned by message server, e-mail file and SMS file. All state is static, so one
 * process handles one file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Text;
using System.Data.SqlClient;
using System.Net.Mail;
using System.Globalization;
using System.Text.RegularExpressions;
using Ionic.Zip;

namespace ObvoNex
{
  /// <summary>
  /// Holds the whole run in static members that are initialised once per process, and neither the
  /// counters nor the context fields are ever reset. Most config-backed fields call ToString on
  /// AppSettings values during type initialisation. AppSettings returns null for a missing key, so
  /// a missing key throws before Main prints anything.
  /// </summary>
  class Program
    {
        // Programmets versjonsnummer, tilsvarer filversjon/produktversjon for exe-filen:
        static string programVersion = "0.30.2.1 (2026-01-20)";

        // Namespace-angivelser som programmet støtter:
        static string implementerteNamespaceAngivelser =
             "\"50_0_2\"," +
             "\"52_0_2\", \"52_0_2_ord\",\"52_0_2_sbs\",\"52_0_2_ska\"," +
             "\"53_1_1\", \"53_1_1_ord\", \"53_1_2\", \"53_1_2_ord\",\"53_1_2_pre\",\"53_1_2_sbs\",\"53_1_2_ska\",\"53_1_2_str\", " +
             "\"53_1_3\", \"53_1_3_ord\",\"53_1_3_pak\",\"53_1_3_pre\",\"53_1_3_rad\",\"53_1_3_sbs\",\"53_1_3_ska\",\"53_1_3_str\"," +
             "\"54_0_1\", \"54_0_1_ord\",\"54_0_1_pak\",\"54_0_1_pre\",\"54_0_1_rad\",\"54_0_1_sbs\",\"54_0_1_ska\",\"54_0_1_str\",\"54_0_1_vtk\"," +
             "\"55_0_1\", \"55_0_1_ord\",\"55_0_1_pak\",\"55_0_1_pre\",\"55_0_1_rad\",\"55_0_1_sbs\",\"55_0_1_ska\",\"55_0_1_str\",\"55_0_1_vtk\",\"55_0_1_ext\"," +
             // XSD-location path angivelsen for versjon 5.6.1 og senere av skjemaene er differensiert, ikke rot men v5601, v5701 osv. foran melding-navn: v5601\\XPR(sis).xsd
             "\"56_0_1_err\",\"56_0_1_ext\",\"56_0_1_gtt\",\"56_0_1_hst\",\"56_0_1_ide\",\"56_0_1_kpp\", \"56_0_1_ord\",\"56_0_1_pak\",\"56_0_1_pre\",\"56_0_1_raa\",\"56_0_1_rad\",\"56_0_1_sbs\",\"56_0_1_sis\",\"56_0_1_ska\",\"56_0_1_str\",\"56_0_1_vtk\"," +
             "\"57_0_1_err\",\"57_0_1_ext\",\"57_0_1_gtt\",\"57_0_1_hst\",\"57_0_1_ide\",\"57_0_1_kpp\", \"57_0_1_ord\",\"57_0_1_pak\",\"57_0_1_pre\",\"57_0_1_raa\",\"57_0_1_rad\",\"57_0_1_sbs\",\"57_0_1_sis\",\"57_0_1_ska\",\"57_0_1_str\",\"57_0_1_vtk\"," +
             "\"57_1_1_err\",\"57_1_1_ext\",\"57_1_1_gtt\",\"57_1_1_hst\",\"57_1_1_ide\",\"57_1_1_kpp\", \"57_1_1_ord\",\"57_1_1_pak\",\"57_1_1_pre\",\"57_1_1_raa\",\"57_1_1_rad\",\"57_1_1_sbs\",\"57_1_1_sis\",\"57_1_1_ska\",\"57_1_1_str\",\"57_1_1_vtk\"," +
             "\"58_0_1_err\",\"58_0_1_ext\",\"58_0_1_gtt\",\"58_0_1_ide\",\"58_0_1_kpp\", \"58_0_1_ord\",\"58_0_1_pak\",\"58_0_1_pre\",\"58_0_1_raa\",\"58_0_1_rad\",\"58_0_1_sbs\",\"58_0_1_sis\",\"58_0_1_ska\",\"58_0_1_str\",\"58_0_1_vtk\""
            ;

        /// <summary>
        /// Captured once when the type is initialised. The SMS text later takes its month name and
        /// year from this value, not from the time the SMS file is written.
        /// </summary>
        public static DateTime tid = DateTime.Now;
        
        // Paramtere gitt ved programkjøring
        // =================================
        private static int inputParameterForsendelseId = 0;
        /// <summary>
        /// Full path given as args[0] in file mode. It stays empty in database mode, where the path
        /// comes from the forsendelse row instead.
        /// </summary>
        private static string inputParameterFulltInnfilnavn = "";
        /// <summary>
        /// Set by a /D switch in args[1] or args[2]. It blocks only the two immediate sends: the
        /// message-server order in ProduserOppsummeringOgGiBeskjed and the out-folder copy of the
        /// .eml in ProduserEpostTilbakemelding. Result files and database rows are still produced.
        /// </summary>
        private static Boolean DEBUGMODE = false;
        /// <summary>
        /// True when args[0] parses as an Int32 forsendelseId. Every database write, the yyyy-MM
        /// subfolders, the e-mail and SMS steps and the NPRref style of result file name depend on
        /// it. In file mode the run only writes files.
        /// </summary>
        private static Boolean NPRMODE = false;
        private static string meldingsfilensFilnavn = "";
        /// <summary>
        /// Version text from the Melding element's versjon attribute, such as 57.1.1. The summary
        /// parses its first two characters as the main version, and the 53.1.2 ignore rule compares
        /// it exactly.
        /// </summary>
        private static string meldingsfilensVersjonsAngivelse = null;
        /// <summary>
        /// Full namespace URI of Melding. It is also the target namespace passed to
        /// XmlSchemaSet.Add, so the selected XSD must declare the same namespace.
        /// </summary>
        private static string meldingsfilensNamespaceAngivelse = null;
        /// <summary>
        /// Either an empty string or "brilator:", as set by the pre-scan. Every element-name test
        /// in this class prepends it to a local name. A file using any other prefix therefore
        /// matches none of the tests, and its counters stay at zero.
        /// </summary>
        private static string meldingsfilensNamespacePrefix = null;
        /// <summary>
        /// Last path segment of the namespace, such as 57_1_1_ord. It selects the switch case, the
        /// XSD and the coding-scheme year, and it appears in the e-mail subject.
        /// </summary>
        private static string namespaceKortAngivelse = null;
        /// <summary>
        /// Comma-joined, distinct e-mail addresses from the file's Kontaktperson elements, or null
        /// when none match. Null prevents the e-mail feedback and is stored as NULL in
        /// epostmeldingTil.
        /// </summary>
        private static string meldingsfilensTekniskeKontaktpersoner = null;
        /// <summary>
        /// Comma-separated contact-person types from config. This text goes unchanged to the stored
        /// procedure in HentKontaktpersonerOgPassord, and Main turns it into a semicolon list for
        /// the file scan.
        /// </summary>
        private static string kontaktpersontyperAaFinne = ConfigurationManager.AppSettings["tekniskKontaktpersonType"].ToString();
        /// <summary>
        /// SMS template. OpprettMeldingstekst replaces [ref0], [ref1] and [ref2] in it with the
        /// company name, the month and year, and the zip password.
        /// </summary>
        private static string smsMeldingstekst = ConfigurationManager.AppSettings["smsMeldingstekst"];
        /// <summary>
        /// Field separator and header line for the SMS CSV. Semicolons are stripped from the
        /// message and the phone numbers, so neither can add a field to a row.
        /// </summary>
        private static string smsMeldingSpacer = ";";
        private static string smsMeldingHeader = "TelefonNr;Melding;";
        /// <summary>
        /// Directory where ProduserSmsTilbakemeldinger creates one GUID-named CSV file per run.
        /// </summary>
        private static string smsMeldingOutKatalog = ConfigurationManager.AppSettings["smsOutKatalog"];
        /// <summary>
        /// Phone numbers taken from the last row returned by the stored procedure.
        /// ProduserSmsTilbakemeldinger splits this value on commas.
        /// </summary>
        private static string kontaktpersonTelefonnummer;
        /// <summary>
        /// Period, creation time and first institution copied from the forsendelse row. They are
        /// kept as the database value's ToString text and parsed again only when written to the
        /// result XML.
        /// </summary>
        private static string meldingsfil_fraDatoPeriode = null;
        private static string meldingsfil_tilDatoPeriode = null;
        private static string meldingsfil_filOpprettetDatoTid = null;
        private static string meldingsfil_forsteInstitusjonID = null;
        /// <summary>
        /// Sequence number from the InstMelding row. Braces are removed before it goes into the
        /// result file name. It is written to the result XML only when not null, so file mode omits
        /// it.
        /// </summary>
        private static string meldingLopenr = null;
        /// <summary>
        /// Company short name, or "institusjonId " followed by the ID when the register has none.
        /// It is used in the file name and as [ref0] in the SMS text.
        /// </summary>
        private static string foretakNavn = null;
        /// <summary>
        /// Delivery type of the forsendelse. It must equal an entry of a comma-separated config
        /// list before an immediate send can happen, and type 9 allows those sends even with zero
        /// non-code errors.
        /// </summary>
        private static int meldingsfil_leveransetypeId = 0;
        /// <summary>
        /// Header-message ID from the forsendelse row. It is -1 in file mode and 0 when the column
        /// does not parse. The message-server order is placed only when it is above 0.
        /// </summary>
        private static int meldingsfil_hodemeldingId = 0;
        private static string meldEpost;
        /// <summary>
        /// Zip password from the stored procedure. When blank the zip is written unencrypted. When
        /// null or empty no e-mail and no SMS are produced, which is always the case in file mode.
        /// </summary>
        private static string krypteringsnokkel;
        /// <summary>
        /// True when both MsgHead and Content were seen before Melding in the pre-scan. Then a
        /// Signature element after Melding also ends the content part.
        /// </summary>
        private static Boolean meldingsfil_harHodemelding = false;
        /// <summary>
        /// Set when Melding is reached, either by BehandleBRILATORMeldingsXmlNode or earlier by
        /// ValidationCallBack. Until then every validation event counts as a header event and is
        /// dropped.
        /// </summary>
        private static bool innholdsmeldingFunnet = false;
        /// <summary>
        /// Set at the end tag of Melding, or at Signature when the file has a header. After that
        /// ValidationCallBack drops every event without counting it.
        /// </summary>
        private static bool innholdsmeldingSlutt = false;
        /// <summary>
        /// Error-severity events that were kept. Zero here yields erValidertOk true in the XML and
        /// erValidert 1 in the job row.
        /// </summary>
        private static int antallValideringsfeil = 0;
        /// <summary>
        /// Kept errors that ErKodeverdiRelatertFeilmelding did not class as invalid code values. It
        /// drives erValidertMedUnntakAvKodeverdier and is one of the conditions for the feedback
        /// sends.
        /// </summary>
        private static int antallIkkeKodeverdiRelaterteFeil = 0;
        /// <summary>
        /// Code-value errors dropped because the related date's year lies before
        /// codingSchemeGyldighetsAar. These errors are neither counted in antallValideringsfeil nor
        /// stored in the list.
        /// </summary>
        private static int antallKodeverdiValideringsfeilIgnorert_dataAarFoerCodingSchemePeriode = 0;
        /// <summary>
        /// Errors dropped by the optional 53.1.2 PlanlagtEpisode rule. Like the year-based drops,
        /// they are neither counted as errors nor stored.
        /// </summary>
        private static int antallValideringsfeilIgnorert_ihhtOvrigeParameterSettinger = 0;
        /// <summary>
        /// Warning-severity events kept. Warnings are stored in the list but do not affect
        /// erValidertOk.
        /// </summary>
        private static int antallValideringsadvarslerRapportert = 0;
        /// <summary>
        /// Start time of the run, written to the result XML as valideringsjobbStartDatoTid.
        /// </summary>
        private static DateTime programStartDatoTid = DateTime.Now;

        // Andre globale variable
        // ======================
        private static int xmlValideringId;
        /// <summary>
        /// Shared reader. The two pre-scans assign and close their own readers here, and Main then
        /// assigns the validating reader. ValidationCallBack reads this field, so it must point at
        /// the validating reader while validation runs.
        /// </summary>
        private static XmlReader reader;
        /// <summary>
        /// Copies of the latest validation event. Each event also copies these values into its own
        /// ValidationError, so they only ever hold the most recent one.
        /// </summary>
        private static int exceptionLineNumber;
        private static int exceptionPositionNumber;
        private static string exceptionMessage;
        private static string exceptionSeverity;
        /// <summary>
        /// Result names. gyldigFilNavn is the base name shared by every temp result file, while
        /// utfilnavn and zippetXmlUtfilnavn are the final XML and zip paths in utfilsti.
        /// </summary>
        private static string zippetXmlUtfilnavn;
        private static string utfilnavn;
        private static string gyldigFilNavn;
        /// <summary>
        /// First year covered by the selected XSD's code lists, set by the namespace switch. When
        /// the ignore parameter is "true", code-value errors whose related date falls in an earlier
        /// year are dropped.
        /// </summary>
        private static int codingSchemeGyldighetsAar;
        /// <summary>
        /// Work folder under %TEMP%. GetEnvironmentVariable returns null when TEMP is unset, and
        /// null concatenates as empty text, so the path would then start at the drive root.
        /// </summary>
        static string tempXmlFilePath = Environment.GetEnvironmentVariable("TEMP") + "\\skjemavalidering\\";
        /// <summary>
        /// Initial name of the temp result XML. ProduserXmlOgCsvUtfil replaces it with
        /// gyldigFilNavn plus .xml before writing, and LagreResultatIDatabase later reads the file
        /// back through this field.
        /// </summary>
        static string tempXmlFilename = tempXmlFilePath + "BRILATOR_VAL-skjemavalideringsresultat.xml";
        /// <summary>
        /// Pickup directory for SmtpClient. It is emptied on each start, so the only .eml file in
        /// it is the one this run writes.
        /// </summary>
        static string tempEpostProduksjonFilePath = Environment.GetEnvironmentVariable("TEMP") + "\\skjemavalidering\\epost\\";
        static string tempCsvFilePath = Environment.GetEnvironmentVariable("TEMP") + "\\skjemavalidering\\";
        /// <summary>
        /// Message-type tag such as "(ORD)", set only for 56.0.1 and later. For older versions it
        /// stays empty, so file names contain "VAL__".
        /// </summary>
        static string meldingstypeAkronym = "";
        /// <summary>
        /// Resource folder next to the executable. Its files are copied into the temp folder on
        /// every start.
        /// </summary>
        static string eksportFiler = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "export\\");

        /// <summary>
        /// Collects every kept ValidationError in the order the events arrive. The XML, CSV and
        /// database writers all read this one list.
        /// </summary>
        static ValidationErrorsRepository _validationErrorsRepository = new ValidationErrorsRepository();

        // Variabler med info om aktuelle feilobjekter
        // =============================================
        private static string aktuell_institusjonID = null;
        /// <summary>
        /// Context of the element being validated. Each start tag sets its own ID and clears the
        /// levels below it, in the order Institusjon, Objektholder or Pasient, Henvisningsperiode,
        /// Henvisning, PlanlagtEpisode, Episode. Each error is then tagged with the nearest
        /// enclosing IDs.
        /// </summary>
        private static string aktuell_pasientNr = null;
        private static string aktuell_episodeID = null;
        private static string aktuell_episodeInnDatoTid = null;
        private static string aktuell_episodeUtDatoTid = null;
        private static string aktuell_henvisningsperiodeID = null;
        private static string aktuell_henvisningsperiodeAnsienDato = null;
        private static string aktuell_henvisningID = null;
        private static string aktuell_henvisningMottaksDato = null;
        private static string aktuell_planlagtEpisodeID = null;
        private static string aktuell_planlagtEpisodePlanlagtDatoTid = null;
       
        // Variabler med tellere for de ulike BRILATOR-elementene
        // ==================================================
        private static int antallXmlElementerLest = 0;
        private static int antallObjektholderElementer = 0;
        private static int antallPasientElementer = 0;
        private static int antallEpisodeElementer = 0;
        private static int antallKodeElementer = 0;
        private static int antallHenvisningsperiodeElementer = 0;
        private static int antallHenvisningElementer = 0;
        private static int antallPlanlagtEpisodeElementer = 0;
        private static int antallRussituasjonElementer = 0;
        private static int antallPersonskadeElementer = 0;
        private static int antallHendelseElementer = 0;
        private static int antallVedtaksmeldingVedtak = 0;
        private static int antallForlopElementer = 0;
        /// <summary>
        /// XSD root next to the executable. The namespace switch appends a file name, plus a
        /// version folder such as v5601 for 56.0.1 and later.
        /// </summary>
        private static string setting_xsdfilSti = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "xsd\\");
        /// <summary>
        /// Output folder from config. args[1] can replace it, Main appends a trailing backslash
        /// when missing, and in database mode a yyyy-MM subfolder is added.
        /// </summary>
        private static string utfilsti = ConfigurationManager.AppSettings["paramXmlUtfilSti"].ToString();
        /// <summary>
        /// Destination folder for the .eml copy, with a yyyy-MM subfolder in database mode.
        /// paramEmailUtFolder receives a second copy only when the mail is posted at once.
        /// </summary>
        private static string paramEmailfilDestinasjonFolder = ConfigurationManager.AppSettings["paramEmailfilDestinasjonFolder"].ToString();
        private static string paramEmailUtFolder = ConfigurationManager.AppSettings["paramEmailUtFolder"].ToString();
        private static string paramVisValideringsfeilTilKonsoll = ConfigurationManager.AppSettings["paramVisValideringsfeilTilKonsoll"].ToString();
        /// <summary>
        /// These switches are compared with the exact lowercase text "true", so values like "True"
        /// or "1" leave the behaviour off.
        /// </summary>
        private static string param5312_ignorer_PlanlagtEpisodeManglendeTjenesteElement = ConfigurationManager.AppSettings["param5312_ignorer_PlanlagtEpisodeManglendeTjenesteElement"].ToString();
        private static string param_ignorer_kodeverksfeilDatertFørCodingSchemeGyldighetsperiode = ConfigurationManager.AppSettings["param_ignorer_kodeverksfeilDatertFørCodingSchemeGyldighetsperiode"].ToString();
        private static string paramSkalEpostfilLages = ConfigurationManager.AppSettings["paramSkalEpostfilLages"].ToString();
        private static string paramReturnerResultatXmlFilViaMeldingstjener = ConfigurationManager.AppSettings["paramReturnerResultatXmlFilViaMeldingstjener"].ToString();
        /// <summary>
        /// Comma-separated delivery-type IDs. An ID matches only as an exact entry after
        /// Split(','), so a list written as "3, 9" holds " 9" and never matches type 9.
        /// </summary>
        private static string paramLeveransetyperSomSkalReturneresViaMeldingstjener = ConfigurationManager.AppSettings["paramLeveransetyperSomSkalReturneresViaMeldingstjener"].ToString();
        private static string paramLeveransetyperSomSkalReturneresViaEpostMedDetSamme = ConfigurationManager.AppSettings["paramLeveransetyperSomSkalReturneresViaEpostMedDetSamme"].ToString();
        /// <summary>
        /// Prints each kept error's element, message and ID context to the console while
        /// validating.
        /// </summary>
        private static Boolean visValideringsfeilTilKonsoll = paramVisValideringsfeilTilKonsoll == "true";
        private static string smsOutKatalog= ConfigurationManager.AppSettings["smsOutKatalog"];
        private static string smsHeader=ConfigurationManager.AppSettings["smsHeader"];

        // =======================================================================
        // MAIN
        // =======================================================================
        static void Main(string[] args)
        {
            // Never changed, so both catch blocks always append the stack trace.
            Boolean DEBUG = true;
            string strXmlSkjemaAKA_XsdFilePath = "";
            Boolean funnetMeldingsfil = false;
            string divider = "-------------------------------------------------------------------------------";

            Console.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString());
            Console.WriteLine(divider);
            Console.WriteLine("ObvoNex (v. " + programVersion + "): Program for");
            Console.WriteLine("å validere BRILATOR meldingen mot XSD og tilhørende CodingSchemes" + Environment.NewLine);
            Console.WriteLine("LORRINOR, Pasientregistre" + Environment.NewLine);
            Console.WriteLine("Parametre for bruk av programmet: <fulltFilnavn | forsendelseId> [<utfilsti>] [/DEBUG]");
            Console.WriteLine("(Når utfilsti parameter ikke er angitt brukes paramUtfilSti fra programmets konfigurasjonsfil)" + Environment.NewLine);
            Console.WriteLine("Følgende BRILATOR-meldinger (med disse namespace-angivelser) støttes pr. nå:");
            Console.WriteLine(" " + implementerteNamespaceAngivelser);
            Console.WriteLine(divider);
            Console.WriteLine();

            // Først sjekke input-parametre og hvordan programmet skal kjøres
            if (args.Length < 1)
            {
                // Manglende parametre, programmet avsluttes
                Console.WriteLine(Environment.NewLine + "OBS manglende parametre, programmet avslutter!");
                Console.WriteLine("Parametre for bruk: <fulltFilnavn | forsendelseId> [<utfilsti>] [/DEBUG]");
                return;
            }
            else
            {
                // Sjekke om første parameter er en forsendelse ID eller fullt filnavn med sti
                NPRMODE = Int32.TryParse(args[0], out inputParameterForsendelseId);
                // Int32.TryParse decides the mode. "4711" starts database mode with forsendelseId
                // 4711, while "C:\in\melding.xml" does not parse and is used as the file path.
                // TryParse also accepts surrounding whitespace and a sign, so " 12" and "+12"
                // count as IDs too.
                if (!NPRMODE)
                {
                    inputParameterFulltInnfilnavn = args[0];

                    // Ved kjøring med filnavn finnes ingen tilhørende databaserader
                    xmlValideringId = -1;
                    // No database rows exist in file mode, so -1 marks both IDs as unused. A
                    // hodemeldingId of -1 also keeps the message-server order off.
                    meldingsfil_hodemeldingId = -1;
                }


                // args[1] is either a debug switch or an existing output folder. Anything else
                // ends the run before any file or row is created.
                if (args.Length >= 2)
                {
                    string tmpStr = args[1];
                    // Any argument whose uppercase text contains /D counts, so /d, /debug and
                    // /DEBUG all switch debug on. Such an argument is never used as a folder.
                    if (tmpStr.ToUpper().Contains("/D"))
                    {
                        DEBUGMODE = true;
                    }
                    else
                    {
                        // The folder is not created here; a folder that does not exist ends the
                        // run.
                        if (Directory.Exists(tmpStr))
                        {
                            utfilsti = tmpStr;
                        }
                        else
                        {
                            Console.WriteLine(Environment.NewLine + "FEIL: utfilsti \"{0}\" finnes ikke, programmet avslutter", tmpStr);
                            return;
                        }
                    }
                }

                // args[2] is only checked for the debug switch and other text there is ignored, so
                // an output folder can come only from args[1].
                if (args.Length >= 3)
                {
                    if (args[2].ToUpper().Contains("/D"))
                    {
                        DEBUGMODE = true;
                    }
                }
            }

            // Klargjøre temp-fil-kataloger, og kopiere ressursfiler hit:
            try
            {
                // Klargjøre temp-filkataloger
                KlargjørTempFilkataloger();

                // Kontaktpersontyper som skal letes etter i meldingsfilen:
                string kontaktpersontyperStr;


                // Mangler sluttbackslash i utfilparameteren?
                if (!utfilsti.EndsWith("\\")) utfilsti += "\\";

                // Database mode must keep this order. The job row is created first so that later
                // failures can be recorded against it. The forsendelse lookup then supplies the
                // file path, and only after that are contacts and password fetched.
                if (NPRMODE) // Man har kjørt programmet med forsendelseId som input-parameter
                {
                    // Folder name is the year, a dash and the zero-padded month, so month 3 gives
                    // a name ending in -03 and the folders sort in time order.
                    string ekstraSti = DateTime.Now.Year.ToString() + "-" + DateTime.Now.Month.ToString("D2");
                    if (!Directory.Exists(utfilsti + ekstraSti)) Directory.CreateDirectory(utfilsti + ekstraSti);
                    utfilsti = Path.Combine(utfilsti, ekstraSti + "\\");

                    // Sette opp rad i db-tabellen som reflekterer denne skjemavalideringsjobben
                    xmlValideringId = OpprettKjøringInfoRadIDatabase();
                    // Without a job row nothing later could be recorded, so the run stops at once.
                    if (xmlValideringId == -1)
                    {
                        Console.WriteLine("- FEIL: Feil ved opprettelse av rad i tabell Info.XmlValidering ...");
                        return;
                    }

                    // Finne informasjon om filen med meldingen
                    funnetMeldingsfil = FinnBRILATORMeldingFilen(inputParameterForsendelseId, out meldingsfilensFilnavn,
                                                                out meldingsfil_fraDatoPeriode, out meldingsfil_tilDatoPeriode, out meldingsfil_filOpprettetDatoTid,
                                                                out meldingsfil_forsteInstitusjonID, out meldingsfil_leveransetypeId,
                                                                out meldingsfil_hodemeldingId, out meldingLopenr, out foretakNavn);
                    // Reached both when no row exists and when the path does not exist on disk.
                    // The reason is stored on the job row before the run stops.
                    if (!funnetMeldingsfil) 
                    {
                        string strErrInfo = "BRILATOR meldingsfilen ikke funnet!";
                        Console.WriteLine(Environment.NewLine + "- OOPS: " + strErrInfo + " - programmet avslutter!");
                        LagreKjøringUnntaksfeilIDatabase(xmlValideringId, strErrInfo);
                        return;
                    }

                    // Her også finne kontaktpersoner og krypteringsnøkkel
                    HentKontaktpersonerOgPassord(inputParameterForsendelseId);
                } else { // Man har kjørt programmet med full filsti
                    meldingsfilensFilnavn = inputParameterFulltInnfilnavn;
                }

                // Finne meldingsfilens versjonsangivelse og namespace angivelse
                Boolean funnetVersjonOgNamespaceAngivelse = FinnMeldingsfilensVersjonOgNamespaceAngivelseMedMer(meldingsfilensFilnavn, out meldingsfilensVersjonsAngivelse, out meldingsfilensNamespaceAngivelse, out meldingsfilensNamespacePrefix, out meldingsfil_harHodemelding);
                // Keeps the text after the last slash, so a namespace ending in
                // /xmlstds/57_1_1_ord gives 57_1_1_ord. A namespace with no slash is kept whole.
                if (funnetVersjonOgNamespaceAngivelse)
                    namespaceKortAngivelse = meldingsfilensNamespaceAngivelse.Substring(meldingsfilensNamespaceAngivelse.LastIndexOf("/") + 1); //-  det som kommer bak siste skråstrek
                else
                {
                    // Dette er ikke en BRILATOR melding, eller versjon/namespace mangler
                    string strErrInfo = "" + Environment.NewLine + "- Versjon og namespace angivelse ikke funnet i BRILATOR meldingsfilen, programmet avslutter!";
                    strErrInfo += DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString();
                    Console.WriteLine(strErrInfo);

                    // Only database mode records the reason; in file mode the console text is the
                    // only trace.
                    if (NPRMODE)
                    {
                        LagreKjøringUnntaksfeilIDatabase(xmlValideringId, strErrInfo);
                    }
                    return;
                }

                // Forsøke å finne epost-adresser til meldingsfilens kontaktpersoner:
                kontaktpersontyperStr = kontaktpersontyperAaFinne.Replace(",", ";") + ";"; // See key: "tekniskKontaktpersonType" in Config-file for acceptable types defs
                // The file scan expects a semicolon list with a trailing separator, so config
                // "A,B" becomes "A;B;". This call must follow the version pre-scan, because it
                // matches Kontaktperson using meldingsfilensNamespacePrefix.
                meldingsfilensTekniskeKontaktpersoner = FinnMeldingsfilensTekniskeKontaktpersoner(meldingsfilensFilnavn, kontaktpersontyperStr);

                // Hvis man ikke får en BRILATOR melding av disse spesifikke namespace-angivelsene, avsluttes programmet:
                if (namespaceKortAngivelse.Length < 1 || implementerteNamespaceAngivelser.IndexOf(namespaceKortAngivelse) <= 0)
                {
                    // Reached for an empty short name or one not found in the supported list.
                    // IndexOf is a plain substring search over the quoted list, which starts with
                    // a quote, so a real entry is found at index 1 or later. A short name that is
                    // only part of an entry also passes that test and is then stopped by the
                    // switch default.
                    string strErrInfo = "- INFO: Foreløpig ikke implementert namespace-angivelse i DETTE programmet: \"" +  namespaceKortAngivelse + "\"" + Environment.NewLine;
                           strErrInfo +=  "  Implementerte namespace-angivelser i programmet er så langt:";
                           strErrInfo +=  " " + implementerteNamespaceAngivelser;
                    Console.WriteLine(strErrInfo);
                    if (NPRMODE)
                    {
                        LagreKjøringUnntaksfeilIDatabase(xmlValideringId, strErrInfo);
                    }
                    return;
                }

                // Annonsere at programmet starter:
                Console.WriteLine("- INFO: Sjekker meldingen mot XSD angitt av namespace angivelse: \"" + meldingsfilensNamespaceAngivelse + "\" ...");

                // Sett opp streng for xsdLocation-referansen (banen/stien) til skjemaet:
                switch (namespaceKortAngivelse)
                {
                    // Each case fixes the XSD file and codingSchemeGyldighetsAar. Cases before
                    // 56.0.1 use files in the XSD root and leave meldingstypeAkronym empty. A
                    // short name without a type suffix, such as 53_1_1, selects the file with
                    // _uspes_dvs_ord in its name.
                    case "50_0_2":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5002(vanligMedSkadeOgTsb)(PBSsammenmekka).xsd";
                        codingSchemeGyldighetsAar = 2015;
                        break;
                    case "52_0_2_ord":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5202(ord)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2017;
                        break;
                    case "52_0_2":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5202_uspes_dvs_ord(PBS).xsd";
                        codingSchemeGyldighetsAar = 2017;
                        break;
                    case "52_0_2_sbs":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5202(sbs)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2017;
                        break;
                    case "52_0_2_ska":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5202(ska)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2017;
                        break;
                    case "53_1_1_ord":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5311(ord)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2018;
                        break;
                    case "53_1_1":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5311_uspes_dvs_ord(PBS).xsd";
                        codingSchemeGyldighetsAar = 2018;
                        break;
                    case "53_1_2_ord":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5312(ord)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2018;
                        break;
                    case "53_1_2":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5312_uspes_dvs_ord(PBS).xsd";
                        codingSchemeGyldighetsAar = 2018;
                        break;
                    case "53_1_2_pre":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5312(pre)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2018;
                        break;
                    case "53_1_2_sbs":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5312(sbs)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2018;
                        break;
                    case "53_1_2_ska":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5312(ska)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2018;
                        break;
                    case "53_1_2_str":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5312(str)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2018;
                        break;
                    case "53_1_3_ord":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5313(ord)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2019;
                        break;
                    case "53_1_3":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5313_uspes_dvs_ord(PBS).xsd";
                        codingSchemeGyldighetsAar = 2019;
                        break;
                    case "53_1_3_pak":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5313(pak)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2019;
                        break;
                    case "53_1_3_pre":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5313(pre)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2019;
                        break;
                    case "53_1_3_rad":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5313(rad)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2019;
                        break;
                    case "53_1_3_sbs":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5313(sbs)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2019;
                        break;
                    case "53_1_3_ska":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5313(ska)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2019;
                        break;
                    case "53_1_3_str":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5313(str)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2019;
                        break;
                    case "54_0_1_ord":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5401(ord)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2020;
                        break;
                    case "54_0_1":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5401_uspes_dvs_ord(PBS).xsd";
                        codingSchemeGyldighetsAar = 2020;
                        break;
                    case "54_0_1_pak":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5401(pak)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2020;
                        break;
                    case "54_0_1_pre":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5401(pre)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2020;
                        break;
                    case "54_0_1_rad":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5401(rad)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2020;
                        break;
                    case "54_0_1_sbs":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5401(sbs)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2020;
                        break;
                    case "54_0_1_ska":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5401(ska)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2020;
                        break;
                    case "54_0_1_str":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5401(str)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2020;
                        break;
                    case "54_0_1_vtk":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5401(vtk)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2020;
                        break;
                    case "55_0_1_ord":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5501(ord)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2021;
                        break;
                    case "55_0_1":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5501_uspes_dvs_ord(PBS).xsd";
                        codingSchemeGyldighetsAar = 2021;
                        break;
                    case "55_0_1_pak":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5501(pak)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2021;
                        break;
                    case "55_0_1_pre":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5501(pre)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2021;
                        break;
                    case "55_0_1_rad":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5501(rad)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2021;
                        break;
                    case "55_0_1_sbs":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5501(sbs)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2021;
                        break;
                    case "55_0_1_ska":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5501(ska)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2021;
                        break;
                    case "55_0_1_str":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5501(str)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2021;
                        break;
                    case "55_0_1_vtk":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5501(vtk)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2021;
                        break;
                    case "55_0_1_ext":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "BRILATOR5501(ext)(PBS).xsd";
                        codingSchemeGyldighetsAar = 2021;
                        break;

                    // XSD-location path angivelsen for versjon 5.6.1 og senere versjoner av skjemaene er differensiert, ikke rot men v5601 og v5701 etc foran melding-navnene:
                    case "56_0_1_err":
                        // From 56.0.1 on, the XSDs sit in a per-version folder and share the name
                        // pattern XPR(type).xsd. Each case also sets the uppercase type tag used
                        // in result file names. For example, 56_0_1_sis gives
                        // xsd\v5601\XPR(sis).xsd, year 2022 and "(SIS)".
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5601\\" + "XPR(err).xsd";
                        codingSchemeGyldighetsAar = 2022;
                        meldingstypeAkronym = "(ERR)";
                        break;
                    case "56_0_1_ext":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5601\\" + "XPR(ext).xsd";
                        codingSchemeGyldighetsAar = 2022;
                        meldingstypeAkronym = "(EXT)";
                        break;
                    case "56_0_1_gtt":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5601\\" + "XPR(gtt).xsd";
                        codingSchemeGyldighetsAar = 2022;
                        meldingstypeAkronym = "(GTT)";
                        break;
                    case "56_0_1_hst":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5601\\" + "XPR(hst).xsd";
                        codingSchemeGyldighetsAar = 2022;
                        meldingstypeAkronym = "(HST)";
                        break;
                    case "56_0_1_ide":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5601\\" + "XPR(ide).xsd";
                        codingSchemeGyldighetsAar = 2022;
                        meldingstypeAkronym = "(IDE)";
                        break;
                    case "56_0_1_kpp":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5601\\" + "XPR(kpp).xsd";
                        codingSchemeGyldighetsAar = 2022;
                        meldingstypeAkronym = "(KPP)";
                        break;
                    case "56_0_1_ord":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5601\\" + "XPR(ord).xsd";
                        codingSchemeGyldighetsAar = 2022;
                        meldingstypeAkronym = "(ORD)";
                        break;
                    case "56_0_1_pak":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5601\\" + "XPR(pak).xsd";
                        codingSchemeGyldighetsAar = 2022;
                        meldingstypeAkronym = "(PAK)";
                        break;
                    case "56_0_1_pre":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5601\\" + "XPR(pre).xsd";
                        codingSchemeGyldighetsAar = 2022;
                        meldingstypeAkronym = "(PRE)";
                        break;
                    case "56_0_1_raa":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5601\\" + "XPR(raa).xsd";
                        codingSchemeGyldighetsAar = 2022;
                        meldingstypeAkronym = "(RAA)";
                        break;
                    case "56_0_1_rad":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5601\\" + "XPR(rad).xsd";
                        codingSchemeGyldighetsAar = 2022;
                        meldingstypeAkronym = "(RAD)";
                        break;
                    case "56_0_1_sbs":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5601\\" + "XPR(sbs).xsd";
                        codingSchemeGyldighetsAar = 2022;
                        meldingstypeAkronym = "(SBS)";
                        break;
                    case "56_0_1_sis":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5601\\" + "XPR(sis).xsd";
                        codingSchemeGyldighetsAar = 2022;
                        meldingstypeAkronym = "(SIS)";
                        break;
                    case "56_0_1_ska":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5601\\" + "XPR(ska).xsd";
                        codingSchemeGyldighetsAar = 2022;
                        meldingstypeAkronym = "(SKA)";
                        break;
                    case "56_0_1_str":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5601\\" + "XPR(str).xsd";
                        codingSchemeGyldighetsAar = 2022;
                        meldingstypeAkronym = "(STR)";
                        break;
                    case "56_0_1_vtk":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5601\\" + "XPR(vtk).xsd";
                        codingSchemeGyldighetsAar = 2022;
                        meldingstypeAkronym = "(VTK)";
                        break;

                    // 57.0.1 uses folder v5701 and year 2023, with the same message types as
                    // 56.0.1.
                    case "57_0_1_err":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5701\\" + "XPR(err).xsd";
                        codingSchemeGyldighetsAar = 2023;
                        meldingstypeAkronym = "(ERR)";
                        break;
                    case "57_0_1_ext":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5701\\" + "XPR(ext).xsd";
                        codingSchemeGyldighetsAar = 2023;
                        meldingstypeAkronym = "(EXT)";
                        break;
                    case "57_0_1_gtt":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5701\\" + "XPR(gtt).xsd";
                        codingSchemeGyldighetsAar = 2023;
                        meldingstypeAkronym = "(GTT)";
                        break;
                    case "57_0_1_hst":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5701\\" + "XPR(hst).xsd";
                        codingSchemeGyldighetsAar = 2023;
                        meldingstypeAkronym = "(HST)";
                        break;
                    case "57_0_1_ide":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5701\\" + "XPR(ide).xsd";
                        codingSchemeGyldighetsAar = 2023;
                        meldingstypeAkronym = "(IDE)";
                        break;
                    case "57_0_1_kpp":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5701\\" + "XPR(kpp).xsd";
                        codingSchemeGyldighetsAar = 2023;
                        meldingstypeAkronym = "(KPP)";
                        break;
                    case "57_0_1_ord":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5701\\" + "XPR(ord).xsd";
                        codingSchemeGyldighetsAar = 2023;
                        meldingstypeAkronym = "(ORD)";
                        break;
                    case "57_0_1_pak":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5701\\" + "XPR(pak).xsd";
                        codingSchemeGyldighetsAar = 2023;
                        meldingstypeAkronym = "(PAK)";
                        break;
                    case "57_0_1_pre":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5701\\" + "XPR(pre).xsd";
                        codingSchemeGyldighetsAar = 2023;
                        meldingstypeAkronym = "(PRE)";
                        break;
                    case "57_0_1_raa":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5701\\" + "XPR(raa).xsd";
                        codingSchemeGyldighetsAar = 2023;
                        meldingstypeAkronym = "(RAA)";
                        break;
                    case "57_0_1_rad":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5701\\" + "XPR(rad).xsd";
                        codingSchemeGyldighetsAar = 2023;
                        meldingstypeAkronym = "(RAD)";
                        break;
                    case "57_0_1_sbs":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5701\\" + "XPR(sbs).xsd";
                        codingSchemeGyldighetsAar = 2023;
                        meldingstypeAkronym = "(SBS)";
                        break;
                    case "57_0_1_sis":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5701\\" + "XPR(sis).xsd";
                        codingSchemeGyldighetsAar = 2023;
                        meldingstypeAkronym = "(SIS)";
                        break;
                    case "57_0_1_ska":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5701\\" + "XPR(ska).xsd";
                        codingSchemeGyldighetsAar = 2023;
                        meldingstypeAkronym = "(SKA)";
                        break;
                    case "57_0_1_str":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5701\\" + "XPR(str).xsd";
                        codingSchemeGyldighetsAar = 2023;
                        meldingstypeAkronym = "(STR)";
                        break;
                    case "57_0_1_vtk":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5701\\" + "XPR(vtk).xsd";
                        codingSchemeGyldighetsAar = 2023;
                        meldingstypeAkronym = "(VTK)";
                        break;
                    // 57.1.1 uses folder v5711 and year 2024.
                    case "57_1_1_err":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5711\\" + "XPR(err).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(ERR)";
                        break;
                    case "57_1_1_ext":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5711\\" + "XPR(ext).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(EXT)";
                        break;
                    case "57_1_1_gtt":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5711\\" + "XPR(gtt).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(GTT)";
                        break;
                    case "57_1_1_hst":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5711\\" + "XPR(hst).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(HST)";
                        break;
                    case "57_1_1_ide":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5711\\" + "XPR(ide).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(IDE)";
                        break;
                    case "57_1_1_kpp":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5711\\" + "XPR(kpp).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(KPP)";
                        break;
                    case "57_1_1_ord":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5711\\" + "XPR(ord).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(ORD)";
                        break;
                    case "57_1_1_pak":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5711\\" + "XPR(pak).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(PAK)";
                        break;
                    case "57_1_1_pre":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5711\\" + "XPR(pre).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(PRE)";
                        break;
                    case "57_1_1_raa":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5711\\" + "XPR(raa).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(RAA)";
                        break;
                    case "57_1_1_rad":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5711\\" + "XPR(rad).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(RAD)";
                        break;
                    case "57_1_1_sbs":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5711\\" + "XPR(sbs).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(SBS)";
                        break;
                    case "57_1_1_sis":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5711\\" + "XPR(sis).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(SIS)";
                        break;
                    case "57_1_1_ska":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5711\\" + "XPR(ska).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(SKA)";
                        break;
                    case "57_1_1_str":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5711\\" + "XPR(str).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(STR)";
                        break;
                    case "57_1_1_vtk":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5711\\" + "XPR(vtk).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(VTK)";
                        break;

                    // 58.0.1 uses folder v5801 and keeps year 2024, the same as 57.1.1. It has no
                    // hst case, which matches the supported-names list.
                    case "58_0_1_err":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5801\\" + "XPR(err).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(ERR)";
                        break;
                    case "58_0_1_ext":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5801\\" + "XPR(ext).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(EXT)";
                        break;
                    case "58_0_1_gtt":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5801\\" + "XPR(gtt).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(GTT)";
                        break;
                    case "58_0_1_ide":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5801\\" + "XPR(ide).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(IDE)";
                        break;
                    case "58_0_1_kpp":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5801\\" + "XPR(kpp).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(KPP)";
                        break;
                    case "58_0_1_ord":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5801\\" + "XPR(ord).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(ORD)";
                        break;
                    case "58_0_1_pak":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5801\\" + "XPR(pak).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(PAK)";
                        break;
                    case "58_0_1_pre":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5801\\" + "XPR(pre).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(PRE)";
                        break;
                    case "58_0_1_raa":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5801\\" + "XPR(raa).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(RAA)";
                        break;
                    case "58_0_1_rad":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5801\\" + "XPR(rad).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(RAD)";
                        break;
                    case "58_0_1_sbs":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5801\\" + "XPR(sbs).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(SBS)";
                        break;
                    case "58_0_1_sis":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5801\\" + "XPR(sis).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(SIS)";
                        break;
                    case "58_0_1_ska":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5801\\" + "XPR(ska).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(SKA)";
                        break;
                    case "58_0_1_str":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5801\\" + "XPR(str).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(STR)";
                        break;
                    case "58_0_1_vtk":
                        strXmlSkjemaAKA_XsdFilePath = setting_xsdfilSti + "v5801\\" + "XPR(vtk).xsd";
                        codingSchemeGyldighetsAar = 2024;
                        meldingstypeAkronym = "(VTK)";
                        break;
                    default:
                        // Only short names that passed the substring test but have no case end up
                        // here, and the run stops before any validation.
                        string strErrInfo = "- OOPS, BUG, ikke implementert xsdLocationString angivelse for namespace angivelse \"" + meldingsfilensNamespaceAngivelse + "\"";
                        Console.WriteLine(strErrInfo);
                        if (NPRMODE)
                        {
                            LagreKjøringUnntaksfeilIDatabase(xmlValideringId, strErrInfo);
                        }
                        return;
                }
                Console.WriteLine("- INFO: Beregnet xsdLocationString: \"" + strXmlSkjemaAKA_XsdFilePath + "\" ....");

                // Sett opp XmlSchemaSet med xsd-skjemaet som skal brukes for dokumentet:
                XmlSchemaSet xmlSchemaSet = new XmlSchemaSet();
                // Registers the XSD under the file's own namespace and reads it from disk here. A
                // missing or unreadable XSD throws into the general catch, which records it in
                // database mode and exits with -1.
                xmlSchemaSet.Add(meldingsfilensNamespaceAngivelse, strXmlSkjemaAKA_XsdFilePath);

                // http://msdn.microsoft.com/en-us/library/system.xml.xmlreader_members(v=vs.110).aspx
                // When you create an XmlReader object, you can modify its behavior by using the 
                // XmlReaderSettings object. You can enable a set of conformance rules, 
                // use XML Schema definition (XSD) schemas, and check namespace well-formedness.
                Console.WriteLine("- INFO: Instansierer XmlReaderSettings objekt .. ");
                XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();

                // Schema validation reports through the handler instead of throwing. With no
                // handler attached, the reader would throw on the first error. The warnings flag
                // makes warnings reach ValidationCallBack too, with severity Warning.
                xmlReaderSettings.ValidationType = ValidationType.Schema;
                xmlReaderSettings.Schemas = xmlSchemaSet;
                xmlReaderSettings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
                xmlReaderSettings.ValidationEventHandler += new ValidationEventHandler(ValidationCallBack); // Method invoked to manage the errors

                // Programmet leser inn meldingen node for node, ikke hele filen på en gang,
                // valideringsfeil rapporteres fortløpende via ValidationCallBack
                Console.WriteLine("- INFO: Klar til å validere BRILATOR melding fil \"" + meldingsfilensFilnavn + "\" ...");

                // Gå gjennom og sjekk hver node i henhold til oppsatt schema:
                // ---------------------------------------------------------------------------
                reader = XmlReader.Create(meldingsfilensFilnavn, xmlReaderSettings);

                if (meldingsfil_harHodemelding)
                {
                    Console.WriteLine("- INFO: Meldingsfilen har hodemelding, ignorerer eventuelle valideringsfeil i denne ... ({0}) " + Environment.NewLine, DateTime.Now);
                    Console.WriteLine("- INFO: Leser og validerer innholdsmeldingen ... ({0}) " + Environment.NewLine, DateTime.Now);
                }
                else
                {
                    Console.WriteLine("- INFO: Leser og validerer ...({0}) " + Environment.NewLine, DateTime.Now);
                }

                Console.WriteLine();
                // Validation events fire from inside Read, before the loop body sees the node, so
                // ValidationCallBack also updates the context fields itself. Malformed XML, unlike
                // schema errors, throws XmlException out of Read and ends the run.
                while (reader.Read())
                {
                    // Since the XmlReader provides a fast, non-cached stream of character data, XML 
                    // documents must be processed in a linear, top-down fashion. After an event 
                    // has been processed by the calling application, it is generally discarded and cannot be revisited.
                    // -----------------------------------------------------------------------------

                    // Lese på linje .. 
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        antallXmlElementerLest++;

                        // Start tags update counters and context; end tags are passed on only so
                        // that the end of Melding can close the content part.
                        BehandleBRILATORMeldingsXmlNode(reader);// hvis element, tell opp og ta vare på aktuelle attributter
                    
                        // Prints one dot per 250,000 elements as progress, so 1,000,000 elements
                        // give four dots.
                        if (antallXmlElementerLest % 250000 == 0) Console.Write(".");
                    }
                    // Slutten på Melding avslutter innholdsmeldingen:
                    else if (reader.NodeType == XmlNodeType.EndElement) BehandleBRILATORMeldingsXmlNode(reader);
                }
                
                Console.WriteLine();

                // In database mode, an empty file or one without Objektholder is recorded as a job
                // exception, but the run still goes on to write result files and the summary.
                // Messages whose short name ends in _pre are exempt from the Objektholder check.
                if (antallXmlElementerLest == 0 && NPRMODE) LagreKjøringUnntaksfeilIDatabase(xmlValideringId, "Ingen XML-elementer funnet!");
                if (antallObjektholderElementer == 0 && NPRMODE && !namespaceKortAngivelse.EndsWith("_pre")) LagreKjøringUnntaksfeilIDatabase(xmlValideringId, "Ingen objektholder-elementer funnet!");

                // Sette opp filnavn for resultatfilene:
                if (NPRMODE)
                {

                    // Database-mode base name has the form
                    // VAL_(ORD)_<company>_<institution>_lnr_<lopenr>_NPRref_4711, with braces
                    // removed from lopenr. LagGyldigFilNavn then turns spaces, Nordic letters and
                    // invalid file-name characters into underscores. aktuell_institusjonID here is
                    // the last Institusjon seen in the file.
                    gyldigFilNavn = LagGyldigFilNavn("VAL_" + meldingstypeAkronym + "_" + foretakNavn + "_" + aktuell_institusjonID + "_lnr_" + meldingLopenr.Replace("{", "").Replace("}", "") + "_NPRref_" + inputParameterForsendelseId.ToString());
                    utfilnavn = utfilsti + gyldigFilNavn + ".xml";
                    zippetXmlUtfilnavn = utfilsti + gyldigFilNavn + ".zip";
                }
                else
                {
                    // File-mode base name keeps the source name with its extension.
                    // C:\in\melding.xml with an empty tag gives VAL__melding.xml, so the result
                    // XML is utfilsti\VAL__melding.xml and the zip is
                    // utfilsti\VAL__melding.xml.zip.
                    string sourceFilenameWithoutPath = meldingsfilensFilnavn.Substring(meldingsfilensFilnavn.LastIndexOf("\\") + 1);
                    gyldigFilNavn = "VAL_" + meldingstypeAkronym + "_" + sourceFilenameWithoutPath;

                    utfilnavn = utfilsti + gyldigFilNavn;
                    zippetXmlUtfilnavn = utfilsti + gyldigFilNavn + ".zip";
                }

                // Must run before LagreResultatIDatabase, which reads the temp result XML written
                // here and stores its bytes in resultatXmlFil.
                ProduserXmlOgCsvUtfil(utfilnavn, zippetXmlUtfilnavn);

                // Lagre resultater av skjemavalideringsjobben i databasen
                if (NPRMODE)
                {
                    LagreResultatIDatabase(xmlValideringId, _validationErrorsRepository._validationErrorsList);
                }

                // Sends feedback and prints the summary. It needs the counters, file names and
                // stored rows set above, so it comes last.
                ProduserOppsummeringOgGiBeskjed(xmlValideringId, zippetXmlUtfilnavn, utfilnavn);

                // Vellykket avsluttning av programmet
                Console.WriteLine(Environment.NewLine + "- Programmet ferdig, dett var dett  .. ({0})", DateTime.Now);
                Console.WriteLine("  TIPS: Om du ønsker output fra konsoll til fil: Rediriger output på standard måte :-)");

                // Exit(0) ends the process at once. The early returns above also end with exit
                // code 0, so only the catch blocks report failure with -1.
                Environment.Exit(0);
            }
            catch (XmlException xmlEx)
            {
                // Covers malformed XML in any of the three passes. Line and position come from the
                // exception, not from the callback fields.
                string strStatusInfo = String.Format("OOPS, en XmlException feil oppsto, line {0} position {1}, feilmelding: {2}", xmlEx.LineNumber, xmlEx.LinePosition, xmlEx.Message + Environment.NewLine);
                strStatusInfo += "Exception type: " + xmlEx.GetType().ToString() + Environment.NewLine;
                strStatusInfo += "Exception source: " + xmlEx.Source + Environment.NewLine;
                if (xmlEx.InnerException != null) strStatusInfo += "Inner exception: " + xmlEx.InnerException + Environment.NewLine;
                if (DEBUG) strStatusInfo += "Stack trace: " + xmlEx.StackTrace + Environment.NewLine;
                Console.WriteLine(Environment.NewLine + strStatusInfo + "PROGRAMMET AVBRYTES");

                if (NPRMODE)
                {
                    LagreKjøringUnntaksfeilIDatabase(xmlValideringId, strStatusInfo);
                }

                Environment.Exit(-1);
            }
            catch (Exception ex)
            {
                // Any other exception, such as SQL, file, zip or XSLT errors, is reported and
                // recorded the same way.
                string strStatusInfo = "OOPS, en feil oppsto: " + ex.Message + Environment.NewLine;
                strStatusInfo += "Exception type: " + ex.GetType().ToString() + Environment.NewLine;
                strStatusInfo += "Exception source: " + ex.Source + Environment.NewLine;
                if (ex.InnerException != null) strStatusInfo += "Inner exception: " + ex.InnerException + Environment.NewLine;
                if (DEBUG) strStatusInfo += "Stack trace: " + ex.StackTrace + Environment.NewLine;
                Console.WriteLine(Environment.NewLine + strStatusInfo + "PROGRAMMET AVBRYTES");

                if (NPRMODE)
                {
                    LagreKjøringUnntaksfeilIDatabase(xmlValideringId, strStatusInfo);
                }

                Environment.Exit(-1);

            }

        }

        /// <summary>
        /// Makes a file name from free text in two passes. The first pass turns each run of
        /// characters Windows forbids in file names, or a run of trailing dots, into one
        /// underscore. The second does the same for commas, spaces, æøå, ä, ö in both cases, braces
        /// and square brackets. "VAL_(ORD)_Helse Øst" becomes "VAL_(ORD)_Helse_st", because the
        /// space and Ø form one run.
        /// </summary>
        private static string LagGyldigFilNavn(string filenavn)
        {
            // Regex.Escape makes every invalid character literal, so the set can be placed inside
            // a regex character class.
            string invalidFileCharactersAsReStr = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            string reStrMedInvalidFileCharacters = String.Format(@"([{0}]*\.+$)|([{0}]+)", invalidFileCharactersAsReStr);

            string str1 = Regex.Replace(filenavn, reStrMedInvalidFileCharacters, "_");

            string reStrMedExtraCharacters = String.Format(@"([{0}]*\.+$)|([{0}]+)", ", æøåÆØÅäÄöÖ{}[\\]"); //some_file.name
            string str2 = Regex.Replace(str1, reStrMedExtraCharacters, "_");

            while (str2.EndsWith(" ") || str2.EndsWith("."))
                str2.Remove(str2.Length - 1); //" some file name. " -> "some_file_name"

            return (str2);
        }

        /// <summary>
        /// Prepares the work folders and copies resources into them. The zip step later takes every
        /// VAL_* and lesmeg* file in the temp folder, and the e-mail step takes the first .eml in
        /// the pickup folder. Files left by an earlier run are therefore removed first.
        /// </summary>
        private static void KlargjørTempFilkataloger()
        {
            // On the first run both folders are simply created empty.
            if (!Directory.Exists(tempXmlFilePath))
            {
                Directory.CreateDirectory(tempXmlFilePath);
                Directory.CreateDirectory(tempEpostProduksjonFilePath);
            }
            else
            {
                // Only top-level files are deleted; subfolders other than the e-mail folder are
                // left in place.
                string[] tempXmlFil = Directory.GetFiles(tempXmlFilePath);
                foreach (string file in tempXmlFil)
                {
                    File.Delete(file);
                }

                // The e-mail folder is deleted with all its contents and recreated, so no .eml
                // from an earlier run remains.
                if (Directory.Exists(tempEpostProduksjonFilePath)) Directory.Delete(tempEpostProduksjonFilePath, true);
                Directory.CreateDirectory(tempEpostProduksjonFilePath);
            }

            // Kopiere ressursfilene fra export-katalogen til temp-katalogen
            DirectoryInfo d = new DirectoryInfo(eksportFiler);
            // Only files directly in the export folder are copied; its subfolders are not.
            FileInfo[] Files = d.GetFiles();
            foreach (FileInfo file in Files)
            {
                // Overwrites files of the same name, so the resources are refreshed on every
                // start. Any copied file whose name starts with VAL_ or lesmeg also ends up in the
                // zip.
                file.CopyTo(Path.Combine(tempXmlFilePath, file.Name), true);
            }
        }

        /// <summary>
        /// Updates counters and the current-ID context for each start tag of the validation pass,
        /// and marks the end of the content part. Names are compared with the prefix found in the
        /// pre-scan, so with prefix brilator: only brilator:Episode counts as an Episode. Each
        /// level clears the IDs below it, so an error in a later Episode never carries an earlier
        /// Episode's ID.
        /// </summary>
        private static void BehandleBRILATORMeldingsXmlNode(XmlReader reader)
        {
            if (reader.NodeType == XmlNodeType.Element)
            {
                // Sjekke om her ønsker å telle opp eller behandle element:
                if (reader.Name == meldingsfilensNamespacePrefix + "Melding")
                {
                    Console.WriteLine("Melding-element funnet: " + reader.Name);
                    innholdsmeldingFunnet = true;
                    // These values are only printed; the version used elsewhere comes from the
                    // pre-scan.
                    if (reader.HasAttributes)
                    {
                        Console.WriteLine("  versjon=" + reader.GetAttribute("versjon"));
                        Console.WriteLine("  xmlns=" + reader.GetAttribute("xmlns"));
                        Console.WriteLine("  fraDatoPeriode=" + reader.GetAttribute("fraDatoPeriode"));
                        Console.WriteLine("  tilDatoPeriode=" + reader.GetAttribute("tilDatoPeriode"));
                    }
                }
                else if (reader.Name == meldingsfilensNamespacePrefix + "Institusjon")
                {
                    Console.WriteLine("Institusjon-element funnet: " + reader.Name);
                    if (reader.HasAttributes)
                    {
                        Console.WriteLine("  InstitusjonID=" + reader.GetAttribute("institusjonID") + Environment.NewLine);
                        // Sette dagens aktuelle institusjonsID som senere kan benyttes i evnt valideringsmeldinger:
                        aktuell_institusjonID = reader.GetAttribute("institusjonID");
                        // A new institution clears every lower ID, but only when the element has
                        // attributes. An Institusjon without attributes keeps the previous
                        // institution's context.
                        aktuell_pasientNr = null;
                        aktuell_henvisningID = null;
                        aktuell_henvisningsperiodeID = null;
                        aktuell_planlagtEpisodeID = null;
                        aktuell_episodeID = null;
                        aktuell_episodeInnDatoTid = null;
                        aktuell_episodeUtDatoTid = null;
                    }
                }
                else if (reader.Name == meldingsfilensNamespacePrefix + "Objektholder")
                {
                    // Counted whether or not it has attributes; the context is reset only when it
                    // does.
                    antallObjektholderElementer++;
                    if (reader.HasAttributes)
                    {
                        // Sette dagens aktuelle pasientId (=pasientNr) som senere kan benyttes i evnt valideringsmeldinger:
                        aktuell_pasientNr = reader.GetAttribute("pasientNr");
                        aktuell_henvisningsperiodeID = null;
                        aktuell_henvisningsperiodeAnsienDato = null;
                        // henvisningID is set to an empty string, not null. The null tests in
                        // ValidationCallBack's year rules see it as present until a
                        // Henvisningsperiode or Henvisning tag sets it again, while the stiInfo
                        // text skips it as empty.
                        aktuell_henvisningID = "";
                        aktuell_henvisningMottaksDato = null;
                        aktuell_planlagtEpisodeID = null;
                        aktuell_planlagtEpisodePlanlagtDatoTid = null;
                        aktuell_episodeID = null;
                        aktuell_episodeInnDatoTid = null;
                        aktuell_episodeUtDatoTid = null;
                    }
                }
                else if (reader.Name == meldingsfilensNamespacePrefix + "Pasient")
                {
                    // Pasient replaces only pasientNr and leaves the lower IDs as they were.
                    // ValidationCallBack clears them when an error is raised on a Pasient start
                    // tag.
                    antallPasientElementer++;
                    if (reader.HasAttributes)
                    {
                        // Sette dagens aktuelle pasientId (=pasientNr) som senere kan benyttes i evnt valideringsmeldinger:
                        aktuell_pasientNr = reader.GetAttribute("pasientNr");
                    }
                }
                else if (reader.Name == meldingsfilensNamespacePrefix + "Henvisningsperiode")
                {
                    // Lower levels are cleared before the attributes are read, so a
                    // Henvisningsperiode without attributes leaves every ID from this level down
                    // null.
                    antallHenvisningsperiodeElementer++;
                    aktuell_henvisningsperiodeID = null;
                    aktuell_henvisningsperiodeAnsienDato = null;
                    aktuell_henvisningID = null;
                    aktuell_henvisningMottaksDato = null;
                    aktuell_planlagtEpisodeID = null;
                    aktuell_planlagtEpisodePlanlagtDatoTid = null;
                    aktuell_episodeID = null;
                    aktuell_episodeInnDatoTid = null;
                    aktuell_episodeUtDatoTid = null;
                    if (reader.HasAttributes)
                    {
                        // Sette dagens aktuelle henvisningsperiodeID som senere kan benyttes i evnt valideringsmeldinger:
                        aktuell_henvisningsperiodeID = reader.GetAttribute("henvisningsperiodeID");
                        // GetAttribute returns null for a missing attribute, so a period without
                        // ansienDato stores null and its year rule does not apply.
                        try
                        {
                            aktuell_henvisningsperiodeAnsienDato = reader.GetAttribute("ansienDato");
                        }
                        catch { }
                    }
                }
                else if (reader.Name == meldingsfilensNamespacePrefix + "Henvisning")
                {
                    // Clears the referral and everything below it. Its mottaksDato year later
                    // decides the year rule for errors raised outside any planned episode or
                    // episode.
                    antallHenvisningElementer++;
                    aktuell_henvisningID = null;
                    aktuell_henvisningMottaksDato = null;
                    aktuell_henvisningMottaksDato = null;
                    aktuell_planlagtEpisodeID = null;
                    aktuell_planlagtEpisodePlanlagtDatoTid = null;
                    aktuell_episodeID = null;
                    aktuell_episodeInnDatoTid = null;
                    aktuell_episodeUtDatoTid = null;
                    if (reader.HasAttributes)
                    {
                        // Sette dagens aktuelle henvisningID som senere kan benyttes i evnt valideringsmeldinger:
                        aktuell_henvisningID = reader.GetAttribute("henvID");
                        aktuell_planlagtEpisodeID = null;
                        
                        try
                        {
                            aktuell_henvisningMottaksDato = reader.GetAttribute("mottaksDato");
                        }
                        catch { }
                    }
                }
                else if (reader.Name == meldingsfilensNamespacePrefix + "PlanlagtEpisode")
                {
                    // Also clears the episode IDs, so an error here is tagged with the planned
                    // episode and not with an earlier Episode.
                    antallPlanlagtEpisodeElementer++;
                    aktuell_planlagtEpisodeID = null;
                    aktuell_planlagtEpisodePlanlagtDatoTid = null;
                    aktuell_episodeID = null;
                    aktuell_episodeInnDatoTid = null;
                    aktuell_episodeUtDatoTid = null;
                    if (reader.HasAttributes)
                    {
                        // Sette dagens aktuelle planlagtEpisodeID som senere kan benyttes i evnt valideringsmeldinger:
                        aktuell_planlagtEpisodeID = reader.GetAttribute("planlagtID");
                        try
                        {
                            aktuell_planlagtEpisodePlanlagtDatoTid = reader.GetAttribute("planlagtDatoTid");
                        }
                        catch { }
                    }
                }
                else if (reader.Name == meldingsfilensNamespacePrefix + "Episode")
                {
                    // Clears the planned-episode IDs, so after this tag the two are never set at
                    // once. The year rules use that to tell which date applies.
                    antallEpisodeElementer++;
                    aktuell_planlagtEpisodeID = null;
                    aktuell_planlagtEpisodePlanlagtDatoTid = null;
                    aktuell_episodeID = null;
                    aktuell_episodeInnDatoTid = null;
                    aktuell_episodeUtDatoTid = null;
                    if (reader.HasAttributes)
                    {
                        // Sette dagens aktuelle episodeID som senere kan benyttes i evnt valideringsmeldinger:
                        aktuell_episodeID = reader.GetAttribute("episodeID");
                        aktuell_episodeInnDatoTid = null;
                        aktuell_episodeUtDatoTid = null;
                        try
                        {
                            aktuell_episodeInnDatoTid = reader.GetAttribute("innDatoTid");
                            aktuell_episodeUtDatoTid = reader.GetAttribute("utDatoTid");
                        }
                        catch { }
                    }
                }
                else if (reader.Name == meldingsfilensNamespacePrefix + "Kode")
                {
                    // The remaining element types are only counted, for the summary and the
                    // database row.
                    antallKodeElementer++;
                }
                else if (reader.Name == meldingsfilensNamespacePrefix + "Russituasjon")
                {
                    antallRussituasjonElementer++;
                }
                else if (reader.Name == meldingsfilensNamespacePrefix + "Personskade")
                {
                    antallPersonskadeElementer++;
                }
                else if (reader.Name == meldingsfilensNamespacePrefix + "Hendelse")
                {
                    antallHendelseElementer++;
                }
                else if (reader.Name == meldingsfilensNamespacePrefix + "Vedtak")
                {
                    antallVedtaksmeldingVedtak++;
                }
                else if (reader.Name == meldingsfilensNamespacePrefix + "Forlop")
                {
                    antallForlopElementer++;
                }

                // Signaturen etter innholdsmeldingen markerer slutten på innholdsmeldingen:
                if (meldingsfil_harHodemelding && innholdsmeldingFunnet && reader.Name == "Signature")
                {
                    // With a header present, Signature after Melding ends the content part. It is
                    // matched by name without a prefix.
                    innholdsmeldingSlutt = true;
                }
                
            }

            // Only the end of Melding matters here; it ends the content part, so later events are
            // dropped.
            if (reader.NodeType == XmlNodeType.EndElement)
            {
                // Slutt på innholdsmeldingen:
                if (reader.Name == meldingsfilensNamespacePrefix + "Melding")
                {
                    innholdsmeldingSlutt = true;
                }
            }
        }

        /// <summary>
        /// Handles each schema event raised inside Read. Header events and events after the content
        /// part are dropped first. It then finds the element the event concerns and brings the ID
        /// context up to date. Next it drops code-value errors dated before the coding-scheme year
        /// and the optional 53.1.2 case. Each remaining event is counted by severity and added to
        /// the shared list.
        /// </summary>
        private static void ValidationCallBack(object sender, System.Xml.Schema.ValidationEventArgs e)
        {
            // These locals start at 0 on every call. Zero means no usable year, and every year
            // rule requires a value above 0.
            Boolean erKodeverdiFeil = false;
            string funnetAttributtnavn = "";
            int datoMottakAar = 0;
            int datoPlanlagtAar = 0;
            int datoAnsienAar = 0;
            int datoEpisodeUtAar = 0;
            int datoUtsettelseAar = 0;
            int datoIndividuellPlanAar = 0;

            // Ta vare på informasjon om valideringshendelsen:
            exceptionLineNumber = e.Exception.LineNumber;
            // Line and position come from the XmlSchemaException carried by the event, so they
            // point into the source file.
            exceptionPositionNumber = e.Exception.LinePosition;
            exceptionMessage = e.Message;
            String exceptionMessageToLog = e.Message;
            exceptionSeverity = e.Severity.ToString();

            // Legge verdien levert i e-argumentet til et bufferobjekt som legges i vår validationErrorsList:
            ValidationError newValidationError = new ValidationError();
            newValidationError.exceptionLineNumber = exceptionLineNumber;
            newValidationError.exceptionPositionNumber = exceptionPositionNumber;
            newValidationError.exceptionSeverity = exceptionSeverity;
            newValidationError.exceptionMessage = exceptionMessage;
            // The sender is the validating reader, positioned on the node being checked. Any move
            // made here must end where it began, or Read would continue from the wrong node.
            System.Xml.XmlReader obj_XmlReader = (System.Xml.XmlReader)sender;

            // Before the Melding element is seen, every event belongs to the header (MsgHead).
            // Such events are dropped unless the event is for the Melding element itself or one
            // of its attributes; for an attribute the reader steps to the owning element and back.
            if (!innholdsmeldingFunnet)
            {
                string feilAttributt = reader.NodeType == XmlNodeType.Attribute ? reader.Name : null;
                if (feilAttributt != null) reader.MoveToElement();
                if (reader.NodeType == XmlNodeType.Element && reader.Name == meldingsfilensNamespacePrefix + "Melding")
                {
                    innholdsmeldingFunnet = true;
                }
                if (feilAttributt != null) reader.MoveToAttribute(feilAttributt);
                if (!innholdsmeldingFunnet)
                {
                    // Feil i hodemeldingen før innholdsmeldingen ignoreres
                    return;
                }
            }
            
            // When both flags are set the content part has ended, so the event is dropped without
            // being counted.
            if (innholdsmeldingFunnet && innholdsmeldingSlutt)
            {
                // Feil som finnes etter at innholdsmeldingen er slutt ignoreres
            } else
            { 
                // Finne elementet som valideringsfeilen gjelder:
                // ---------------------------------------------------------------------
                string attributtnavnPaaValideringsfeilendeElement = "";
                string sisteAktuelleElementnavn = "";
                // Only attribute, element and end-tag nodes give a name; for other node types the
                // name stays empty. For an invalid kodeNr attribute on brilator:Kode, the
                // attribute is kodeNr and the element is brilator:Kode.
                switch (obj_XmlReader.NodeType)
                {
                    case XmlNodeType.Attribute:
                        attributtnavnPaaValideringsfeilendeElement = obj_XmlReader.Name;
                        // Steps to the owning element to read its name, then back to the same
                        // attribute by name, so the reader stays where validation left it.
                        obj_XmlReader.MoveToElement();
                        sisteAktuelleElementnavn = obj_XmlReader.Name;
                        // Gå tilbake til attributtet:
                        obj_XmlReader.MoveToAttribute(attributtnavnPaaValideringsfeilendeElement);
                        break;
                    case XmlNodeType.Element:
                        sisteAktuelleElementnavn = obj_XmlReader.Name;
                        break;
                    case XmlNodeType.EndElement:
                        sisteAktuelleElementnavn = obj_XmlReader.Name;
                        break;
                }
                newValidationError.xmlElement = sisteAktuelleElementnavn;

                if (visValideringsfeilTilKonsoll)
                {
                    Console.WriteLine("   Element: {0}", sisteAktuelleElementnavn);
                }

                // -----------------------------------------------------------

                if (visValideringsfeilTilKonsoll)
                {
                    Console.WriteLine("VALIDERINGSFEIL: I linje {0} posisjon {1}: {2}  Severity: {3}", e.Exception.LineNumber, e.Exception.LinePosition, e.Message, e.Severity);
                }

                // A Signature event after the content part ends it here as well, in case the event
                // arrives before BehandleBRILATORMeldingsXmlNode sees the tag. That event is then
                // dropped without being counted or stored.
                if (meldingsfil_harHodemelding && innholdsmeldingFunnet && reader.Name == "Signature")
                {
                    innholdsmeldingSlutt = true;
                } else { 
                    // The callback can fire before BehandleBRILATORMeldingsXmlNode has seen this
                    // element, so the context is set here as well. The error on an element can
                    // then carry that element's own IDs. An error at an end tag keeps the context.
                    if (sisteAktuelleElementnavn == meldingsfilensNamespacePrefix + "Objektholder")
                    {
                        //Hvis element er Objektholder:
                        if (obj_XmlReader.HasAttributes)
                        {
                            // For Objektholder only pasientNr is refreshed, and the lower IDs keep
                            // their values. Unlike the checks below, this one also runs for end
                            // tags.
                            aktuell_pasientNr = obj_XmlReader.GetAttribute("pasientNr");
                        }
                    }

                    // An error on a Pasient start tag clears every level and then sets pasientNr,
                    // so the error carries only institution and patient.
                    if (sisteAktuelleElementnavn == meldingsfilensNamespacePrefix + "Pasient" && obj_XmlReader.NodeType != XmlNodeType.EndElement)
                    {
                        aktuell_pasientNr = null;
                        aktuell_henvisningsperiodeID = null;
                        aktuell_henvisningsperiodeAnsienDato = null;
                        aktuell_henvisningID = null;
                        aktuell_henvisningMottaksDato = null;
                        aktuell_planlagtEpisodeID = null;
                        aktuell_planlagtEpisodePlanlagtDatoTid = null;
                        aktuell_episodeID = null;
                        aktuell_episodeInnDatoTid = null;
                        aktuell_episodeUtDatoTid = null;
                        //Hvis element er Pasient:
                        if (obj_XmlReader.HasAttributes)
                        {
                            aktuell_pasientNr = obj_XmlReader.GetAttribute("pasientNr");
                        }
                    }

                    // An error on a Henvisningsperiode start tag sets that period's ID and
                    // ansienDato and clears every lower level.
                    if (sisteAktuelleElementnavn == meldingsfilensNamespacePrefix + "Henvisningsperiode" && obj_XmlReader.NodeType != XmlNodeType.EndElement)
                    {
                        aktuell_henvisningsperiodeID = null;
                        aktuell_henvisningsperiodeAnsienDato = null;
                        aktuell_henvisningID = null;
                        aktuell_henvisningMottaksDato = null;
                        aktuell_planlagtEpisodeID = null;
                        aktuell_planlagtEpisodePlanlagtDatoTid = null;
                        aktuell_episodeID = null;
                        aktuell_episodeInnDatoTid = null;
                        aktuell_episodeUtDatoTid = null;
                        // Sette dagens aktuelle henvisningsperiodeID som senere kan benyttes i evnt valideringsmeldinger:
                        if (obj_XmlReader.HasAttributes)
                        {
                            aktuell_henvisningsperiodeID = obj_XmlReader.GetAttribute("henvisningsperiodeID");
                            try
                            {
                                aktuell_henvisningsperiodeAnsienDato = reader.GetAttribute("ansienDato");
                            }
                            catch { }
                        }
                    }

                    if (sisteAktuelleElementnavn == meldingsfilensNamespacePrefix + "Henvisning" && obj_XmlReader.NodeType != XmlNodeType.EndElement)
                    {
                        // An error on a Henvisning start tag sets the referral ID and mottaksDato
                        // and clears the planned-episode and episode IDs, so the year rules treat
                        // the error as referral-level.
                        aktuell_henvisningID = null;
                        aktuell_henvisningMottaksDato = null;
                        aktuell_planlagtEpisodeID = null;
                        aktuell_planlagtEpisodePlanlagtDatoTid = null;
                        aktuell_episodeID = null;
                        aktuell_episodeInnDatoTid = null;
                        aktuell_episodeUtDatoTid = null;
                       
                        // Sette dagens aktuelle henvisningID som senere kan benyttes i evnt valideringsmeldinger:
                        if (obj_XmlReader.HasAttributes)
                        {
                            aktuell_henvisningID = obj_XmlReader.GetAttribute("henvID");
                            try
                            {
                                aktuell_henvisningMottaksDato = reader.GetAttribute("mottaksDato");
                            }
                            catch { }
                        }
                    }

                    if (sisteAktuelleElementnavn == meldingsfilensNamespacePrefix + "Utsettelse")
                    { 
                        // Utsettelse and IndividuellPlan do not change the context. Their dates go
                        // only into this call's locals, so their year rules apply only to errors
                        // on those elements themselves. DateTime.TryParse uses the current
                        // culture, and a failed parse leaves the year at 0.
                        if (obj_XmlReader.HasAttributes)
                        {
                            DateTime dTid;
                            if (DateTime.TryParse(obj_XmlReader.GetAttribute("utsettDato"), out dTid)) datoUtsettelseAar = dTid.Year;
                        }
                    }
                    if (sisteAktuelleElementnavn == meldingsfilensNamespacePrefix + "IndividuellPlan")
                    { 
                        if (obj_XmlReader.HasAttributes)
                        {
                            DateTime dTid;
                            if (DateTime.TryParse(obj_XmlReader.GetAttribute("individuellPlanDato"), out dTid)) datoIndividuellPlanAar = dTid.Year;
                        }
                    }

                    if (sisteAktuelleElementnavn == meldingsfilensNamespacePrefix + "PlanlagtEpisode" && obj_XmlReader.NodeType != XmlNodeType.EndElement)
                    {
                        // The planned-episode ID is read only when attributes exist, while
                        // planlagtDatoTid is read either way; a missing value is stored as null.
                        aktuell_planlagtEpisodeID = null;
                        aktuell_planlagtEpisodePlanlagtDatoTid = null;
                        aktuell_episodeID = null;
                        aktuell_episodeInnDatoTid = null;
                        aktuell_episodeUtDatoTid = null;
                        // Sette dagens aktuelle planlagtEpisodeID som senere kan benyttes i evnt valideringsmeldinger:
                        if (obj_XmlReader.HasAttributes)
                        {
                            aktuell_planlagtEpisodeID = obj_XmlReader.GetAttribute("planlagtID");
                        }
                        try
                        {
                            aktuell_planlagtEpisodePlanlagtDatoTid = reader.GetAttribute("planlagtDatoTid");
                        }
                        catch { }
                    }

                    if (sisteAktuelleElementnavn == meldingsfilensNamespacePrefix + "Episode" && obj_XmlReader.NodeType != XmlNodeType.EndElement)
                    {
                        // An error on an Episode start tag sets the episode ID and its dates and
                        // clears the planned-episode IDs.
                        aktuell_episodeID = null;
                        aktuell_episodeInnDatoTid = null;
                        aktuell_episodeUtDatoTid = null;
                        aktuell_planlagtEpisodeID = null;
                        aktuell_planlagtEpisodePlanlagtDatoTid = null;
                        // Sette dagens aktuelle episodeID som senere kan benyttes i evnt valideringsmeldinger:
                        if (obj_XmlReader.HasAttributes)
                        {
                            aktuell_episodeID = obj_XmlReader.GetAttribute("episodeID");
                            try
                            {
                                aktuell_episodeInnDatoTid = reader.GetAttribute("innDatoTid");
                                aktuell_episodeUtDatoTid = reader.GetAttribute("utDatoTid");
                            }
                            catch { }
                        }
                    }
                    // -----------------------------------------------------------

                    // Utvide streng med dagens institusjonId, pasientId og evnt øvrige attributter som er relevante:
                    string attributterInfoStr = "";

                    // Ved keyref-feil på pasientID tas kun institusjonID med
                    if (exceptionMessageToLog.StartsWith("The key sequence") && exceptionMessageToLog.Contains("P_ID") && exceptionMessageToLog.Contains("Keyref fails to refer to some key"))
                    {
                        // For a keyref failure that names P_ID, only the institution goes into
                        // stiInfo, and the ValidationError below also leaves the lower IDs empty.
                        attributterInfoStr = "institusjonID='" + aktuell_institusjonID + "'";
                    } else { 
                        // Each ID is appended only when not empty, after a comma and space.
                        // Institution 123, patient P1 and episode E7 give institusjonID='123',
                        // pasientID='P1', episodeID='E7'. With no institution the text starts with
                        // ", ".
                        if (!string.IsNullOrEmpty(aktuell_institusjonID)) attributterInfoStr = "institusjonID='" + aktuell_institusjonID + "'";
                        if (!string.IsNullOrEmpty(aktuell_pasientNr)) attributterInfoStr +=  ", pasientID='" + aktuell_pasientNr + "'";
                        if (!string.IsNullOrEmpty(aktuell_henvisningsperiodeID)) attributterInfoStr +=  ", henvisningsperiodeID='" + aktuell_henvisningsperiodeID + "'";
                        if (!string.IsNullOrEmpty(aktuell_henvisningID)) attributterInfoStr +=  ", henvisningID='" + aktuell_henvisningID + "'";
                        if (!string.IsNullOrEmpty(aktuell_planlagtEpisodeID)) attributterInfoStr +=  ", planlagtEpisodeID='" + aktuell_planlagtEpisodeID + "'";
                        if (!string.IsNullOrEmpty(aktuell_episodeID)) attributterInfoStr +=  ", episodeID='" + aktuell_episodeID + "'";
                    }
                    // -----------------------------------------------------------

                    // Adds the element's identifying attribute, for example
                    // "brilator:Episode.episodeID='123'". The context fields are filled only when this
                    // value is not null.
                    String sisteAktuelleElementForLogisktIdentifiserendeAttributt = FinnLogiskIdentifiserendeAttributtsVerdi(obj_XmlReader, sisteAktuelleElementnavn);
                    if (sisteAktuelleElementForLogisktIdentifiserendeAttributt != null)
                    {
                        // Double quotes in the label become single quotes, matching the quoting
                        // used in stiInfo.
                        newValidationError.kjennetegn = sisteAktuelleElementForLogisktIdentifiserendeAttributt.Replace("\"", "'");
                        newValidationError.institusjonID = aktuell_institusjonID;

                        // Ved keyref-feil på pasientID settes ikke de øvrige identifiserende verdiene:
                        if (!(exceptionMessageToLog.StartsWith("The key sequence") && exceptionMessageToLog.Contains("P_ID") && exceptionMessageToLog.Contains("Keyref fails to refer to some key")))
                        {
                            newValidationError.pasientNr = aktuell_pasientNr;
                            newValidationError.henvisningsperiodeID = aktuell_henvisningsperiodeID;
                            newValidationError.henvisningsperiodeAnsienDato = aktuell_henvisningsperiodeAnsienDato;
                            newValidationError.henvisningID = aktuell_henvisningID;
                            newValidationError.henvisningMottaksDato = aktuell_henvisningMottaksDato;
                            newValidationError.planlagtEpisodeID = aktuell_planlagtEpisodeID;
                            newValidationError.episodeID = aktuell_episodeID;
                            newValidationError.episodeInnDatoTid = aktuell_episodeInnDatoTid;
                            newValidationError.episodeUtDatoTid = aktuell_episodeUtDatoTid;
                        }

                        newValidationError.elementStiInfo = attributterInfoStr;
                    }
                    

                    // Classifies the message text. The attribute name it finds is stored with the
                    // error, and only errors it rejects add to antallIkkeKodeverdiRelaterteFeil.
                    erKodeverdiFeil = ErKodeverdiRelatertFeilmelding(exceptionMessageToLog, out funnetAttributtnavn);
                    newValidationError.erKodeverdiRelatertFeil = erKodeverdiFeil;
                    newValidationError.attributtnavnForKodeVerdiRelatertFeilmelding = funnetAttributtnavn;

                    // For kodeverdifeilene må man også vurdere evnt datoer hvis parameteren om dette er på 
                    if (erKodeverdiFeil && param_ignorer_kodeverksfeilDatertFørCodingSchemeGyldighetsperiode == "true")
                    {
                        // Each stored date's first four characters are parsed as its year. XML
                        // date values start with the year, so a date in 2023 gives 2023. A value
                        // shorter than four characters or not numeric leaves 0, which switches its
                        // rule off.
                        if (aktuell_henvisningsperiodeAnsienDato != null && aktuell_henvisningsperiodeAnsienDato.Length >= 4) int.TryParse(aktuell_henvisningsperiodeAnsienDato.Substring(0, 4), out datoAnsienAar);
                        if (aktuell_henvisningMottaksDato != null && aktuell_henvisningMottaksDato.Length >= 4) int.TryParse(aktuell_henvisningMottaksDato.Substring(0, 4), out datoMottakAar);
                        if (aktuell_planlagtEpisodePlanlagtDatoTid != null && aktuell_planlagtEpisodePlanlagtDatoTid.Length >= 4) int.TryParse(aktuell_planlagtEpisodePlanlagtDatoTid.Substring(0, 4), out datoPlanlagtAar);
                        if (aktuell_episodeUtDatoTid != null && aktuell_episodeUtDatoTid.Length >= 4) int.TryParse(aktuell_episodeUtDatoTid.Substring(0, 4), out datoEpisodeUtAar);

                        // The rules run in order, and the first match drops the error without
                        // storing it. The first three look at the error's own element; the rest
                        // decide from which IDs are set. With year 2024, an invalid code inside an
                        // Episode whose utDatoTid starts with 2023 gives 2023 < 2024, so it is
                        // counted as ignored.
                        if (sisteAktuelleElementnavn.EndsWith("IndividuellPlan") && datoIndividuellPlanAar > 0 && datoIndividuellPlanAar < codingSchemeGyldighetsAar)
                        {
                            antallKodeverdiValideringsfeilIgnorert_dataAarFoerCodingSchemePeriode++;
                            return; // return from method
                        }
                        if (sisteAktuelleElementnavn.EndsWith("Utsettelse") && datoUtsettelseAar > 0 && datoUtsettelseAar < codingSchemeGyldighetsAar)
                        {
                            antallKodeverdiValideringsfeilIgnorert_dataAarFoerCodingSchemePeriode++;
                            return; // return from method
                        }
                        if (sisteAktuelleElementnavn.EndsWith("PlanlagtEpisode") && datoPlanlagtAar > 0 && datoPlanlagtAar < codingSchemeGyldighetsAar)
                        {
                            antallKodeverdiValideringsfeilIgnorert_dataAarFoerCodingSchemePeriode++;
                            return; // return from method
                        }
                        // Inside a planned episode with no Episode open, the year of
                        // planlagtDatoTid decides.
                        if (aktuell_henvisningID != null && aktuell_planlagtEpisodeID != null && aktuell_planlagtEpisodePlanlagtDatoTid != null && aktuell_episodeID == null && datoPlanlagtAar > 0 && datoPlanlagtAar < codingSchemeGyldighetsAar)
                        {
                            antallKodeverdiValideringsfeilIgnorert_dataAarFoerCodingSchemePeriode++;
                            return; // return from method
                        }
                        // Inside a referral with neither a planned episode nor an episode open,
                        // the year of mottaksDato decides.
                        if (aktuell_henvisningID != null && aktuell_henvisningMottaksDato != null && aktuell_episodeID == null && aktuell_planlagtEpisodeID == null && datoMottakAar > 0 && datoMottakAar < codingSchemeGyldighetsAar)
                        {
                            antallKodeverdiValideringsfeilIgnorert_dataAarFoerCodingSchemePeriode++;
                            return; // return from method
                        }
                        // At referral-period level, with no planned episode or episode open, the
                        // year of ansienDato decides, even when a referral ID is also set.
                        if (aktuell_henvisningsperiodeID != null && aktuell_henvisningsperiodeAnsienDato != null && aktuell_planlagtEpisodeID == null && aktuell_episodeID == null && datoAnsienAar > 0 && datoAnsienAar < codingSchemeGyldighetsAar)
                        {
                            antallKodeverdiValideringsfeilIgnorert_dataAarFoerCodingSchemePeriode++;
                            return; // return from method
                        }
                        // Whenever an Episode is open, the year of its utDatoTid decides, whatever
                        // the higher levels hold.
                        if (aktuell_episodeID != null && aktuell_episodeUtDatoTid != null && datoEpisodeUtAar > 0 && datoEpisodeUtAar < codingSchemeGyldighetsAar)
                        {
                            antallKodeverdiValideringsfeilIgnorert_dataAarFoerCodingSchemePeriode++;
                            return; // return from method
                        }
                    }

                    // For versjon 53.1.2 kan manglende Tjeneste-element i PlanlagtEpisode ignoreres når parameteren er satt til true
                    if (param5312_ignorer_PlanlagtEpisodeManglendeTjenesteElement == "true" && meldingsfilensVersjonsAngivelse == "53.1.2" && sisteAktuelleElementnavn.EndsWith("PlanlagtEpisode") && aktuell_planlagtEpisodeID != null && aktuell_henvisningID != null && aktuell_episodeID == null && (exceptionMessageToLog.StartsWith("The element 'PlanlagtEpisode' in namespace 'http://www.brilator.no/xmlstds/53_1_2_ord' has incomplete content. List of possible elements expected: 'Tjeneste") || exceptionMessageToLog.StartsWith("The element 'PlanlagtEpisode' in namespace 'http://www.brilator.no/xmlstds/53_1_2' has incomplete content. List of possible elements expected: 'Tjeneste")))
                    {
                        // Applies only to version 53.1.2, to a planned episode under a referral
                        // with no Episode open, and to the exact opening of the message for either
                        // 53_1_2 namespace. The test is on English message text.
                        antallValideringsfeilIgnorert_ihhtOvrigeParameterSettinger++;
                        return; // return from method
                    }


                    // Severity is the enum name, so only Error and Warning occur. Events dropped
                    // above never reach these counters.
                    if (exceptionSeverity == "Error")
                    {
                        antallValideringsfeil++;
                        if (!erKodeverdiFeil)
                        {
                            antallIkkeKodeverdiRelaterteFeil++;
                        }
                    }
                    else if (exceptionSeverity == "Warning") antallValideringsadvarslerRapportert++;

                    // Every event that reaches this point is stored, warnings included.
                    if (visValideringsfeilTilKonsoll)
                    {
                        Console.WriteLine("   Sti informasjon: {0}", attributterInfoStr + Environment.NewLine);
                    }

                    //------- Tilføye til den samlede listen av mottatte feilmeldingsobjekter:
                    _validationErrorsRepository._validationErrorsList.Add(newValidationError);

                }
            }
        }

        /// <summary>
        /// Oppretter tabellrad i INFO databasen
        /// </summary>
        private static int OpprettKjøringInfoRadIDatabase()
        {
            // Creates the job row and returns its identity, or -1 when none is read back. The
            // identity comes from SELECT @@IDENTITY on the same connection right after the insert.
            // That is the last identity created in the session, including any created by triggers.
            int xmlValideringId = -1;

            // Opprette databasetilkoblingen:
            string connString = ObvoNex.Properties.Settings.Default.DbConnectionString;

            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();

                Console.WriteLine("- INFO: Lagrer info om valideringsjobben i  tabeller Info.XmlValidering og Info.XmlValideringFeilmelding ..");
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    string sql = "INSERT INTO Info.XmlValidering([forsendelseId],[startDatoTid]) VALUES  (@p1, @p2)";
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = sql;

                    cmd.Parameters.Add("@p1", System.Data.SqlDbType.Int).Value = inputParameterForsendelseId;
                    cmd.Parameters.Add("@p2", System.Data.SqlDbType.DateTime2).Value = DateTime.Now;

                    cmd.ExecuteNonQuery();

                    // Hente id-kolonneverdien for raden som nettopp ble satt inn
                    sql = "SELECT @@IDENTITY As xmlValideringId";
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = sql;

                    SqlDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        // TryParse writes 0 on failure, so a value that is not an integer turns
                        // the -1 default into 0.
                        Int32.TryParse(rdr["xmlValideringId"].ToString(), out xmlValideringId);
                    }
                }
                // Close conn
                conn.Close();
            }

            return xmlValideringId;
        }

        /// <summary>
        /// Henter telefonnummer og epost til kontaktpersoner for forsendelsen, 
        /// samt passordet som zip-filen returneres med
        /// </summary>
        private static void HentKontaktpersonerOgPassord(int forsendelsesId)
        {
            // Opprette databasetilkoblingen:
            string connString = ObvoNex.Properties.Settings.Default.DbConnectionString;

            // Runs a stored procedure with the forsendelseId and the raw comma-separated contact
            // types. Each returned row overwrites the three fields, so the last row wins. With no
            // rows they stay null, which prevents the e-mail and SMS feedback and leaves the zip
            // unencrypted.
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();

                Console.WriteLine("- INFO: Henter kontaktpersoner og zip-passord fra postmottak2 ..");
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    string sql = @"EXEC Postmottak2.dbo.presenterKontaktinformasjonOgKrypteringsnokkel 
                                 @forsendelseId = @forsendelseId, 
                                 @typeKontaktPersonListe = @typeKontaktPersonListe";
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = sql;

                    cmd.Parameters.Add("@forsendelseId", System.Data.SqlDbType.Int).Value = forsendelsesId;
                    // The null-coalescing operator sends NULL when the config value is null.
                    cmd.Parameters.Add("@typeKontaktPersonListe", System.Data.SqlDbType.VarChar).Value = (object)kontaktpersontyperAaFinne ?? DBNull.Value;

                    SqlDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        kontaktpersonTelefonnummer = rdr["meldTelefon"].ToString();
                        meldEpost = rdr["meldEpost"].ToString();
                        krypteringsnokkel = rdr["krypteringsnokkel"].ToString();
                    }
                }
                // Close conn
                conn.Close();
            }
        }

        /// <summary>
        /// Lagrer resultater av Skjemavalidering-jobben i database tabellene Info.XmlValidering og Info.XmlValideringFeilmelding
        /// </summary>
        private static void LagreResultatIDatabase(int xmlValideringId_iDatabase, List<ValidationError> errors)
        {
            // Opprette databasetilkoblingen:
            string connString = ObvoNex.Properties.Settings.Default.DbConnectionString;

            // Writes the results over one connection in three steps. First the error list is
            // bulk-inserted, then the job row is updated with counts and the result XML bytes, and
            // finally aggregate rows are built from the detail rows. The aggregate insert must
            // come after the bulk copy, because it reads Info.XmlValideringFeilmelding for this
            // job.
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();

                Console.WriteLine("- INFO: Antall valideringsfeil funnet: " + antallValideringsfeil.ToString());
                // Detail rows are written only when at least one Error was counted. A run with
                // only warnings stores none of them here, though they stay in the result files.
                if (antallValideringsfeil > 0)
                {
                    // Lagre info om evnt valideringsfeil funnet i skjemavalideringsjobben i egen database-tabell:
                    Console.WriteLine("- INFO: Lagrer informasjon om valideringsfeil funnet til databasetabell Info.XmlValideringFeilmelding .. ({0})", DateTime.Now);

                    DateTime dTidx;

                    // Lagre resultatene med SqlBulkCopy til Feilmelding-tabellen
                    DataTable tabell = new DataTable();
                    // Pre-sizes the table for every error plus 50 spare rows.
                    tabell.MinimumCapacity = (errors.Count + 50);

                    // Column names equal the destination columns and the mappings below. The first
                    // four columns reject null, and posisjon is Int64 while linje is Int32.
                    var xmlValideringIdColumn = new DataColumn("xmlValideringId");
                    xmlValideringIdColumn.DataType = System.Type.GetType("System.Int32");
                    xmlValideringIdColumn.AllowDBNull = false;
                    tabell.Columns.Add(xmlValideringIdColumn);

                    var xmlValideringSeverityColumn = new DataColumn("xmlValideringSeverity");
                    xmlValideringSeverityColumn.DataType = System.Type.GetType("System.String");
                    xmlValideringSeverityColumn.AllowDBNull = false;
                    tabell.Columns.Add(xmlValideringSeverityColumn);

                    var linjeColumn = new DataColumn("linje");
                    linjeColumn.DataType = System.Type.GetType("System.Int32");
                    linjeColumn.AllowDBNull = false;
                    tabell.Columns.Add(linjeColumn);

                    var posisjonColumn = new DataColumn("posisjon");
                    posisjonColumn.DataType = System.Type.GetType("System.Int64");
                    posisjonColumn.AllowDBNull = false;
                    tabell.Columns.Add(posisjonColumn);

                    var meldingColumn = new DataColumn("melding");
                    meldingColumn.DataType = System.Type.GetType("System.String");
                    tabell.Columns.Add(meldingColumn);

                    var xmlElementColumn = new DataColumn("xmlElement");
                    xmlElementColumn.DataType = System.Type.GetType("System.String");
                    tabell.Columns.Add(xmlElementColumn);

                    var stiInfoColumn = new DataColumn("stiInfo");
                    stiInfoColumn.DataType = System.Type.GetType("System.String");
                    tabell.Columns.Add(stiInfoColumn);

                    var institusjonIDColumn = new DataColumn("institusjonID");
                    institusjonIDColumn.DataType = System.Type.GetType("System.String");
                    tabell.Columns.Add(institusjonIDColumn);

                    var pasientNrColumn = new DataColumn("pasientNr");
                    pasientNrColumn.DataType = System.Type.GetType("System.String");
                    tabell.Columns.Add(pasientNrColumn);

                    var henvisningsperiodeIDColumn = new DataColumn("henvisningsperiodeID");
                    henvisningsperiodeIDColumn.DataType = System.Type.GetType("System.String");
                    tabell.Columns.Add(henvisningsperiodeIDColumn);

                    var henvisningsperiodeAnsienDatoColumn = new DataColumn("henvisningsperiodeAnsienDato");
                    henvisningsperiodeAnsienDatoColumn.DataType = System.Type.GetType("System.String");
                    tabell.Columns.Add(henvisningsperiodeAnsienDatoColumn);

                    var henvisningIDColumn = new DataColumn("henvisningID");
                    henvisningIDColumn.DataType = System.Type.GetType("System.String");
                    tabell.Columns.Add(henvisningIDColumn);

                    var henvisningMottaksDatoColumn = new DataColumn("henvisningMottaksDato");
                    henvisningMottaksDatoColumn.DataType = System.Type.GetType("System.String");
                    tabell.Columns.Add(henvisningMottaksDatoColumn);

                    var planlagtEpisodeIDColumn = new DataColumn("planlagtEpisodeID");
                    planlagtEpisodeIDColumn.DataType = System.Type.GetType("System.String");
                    tabell.Columns.Add(planlagtEpisodeIDColumn);

                    var episodeIDColumn = new DataColumn("episodeID");
                    episodeIDColumn.DataType = System.Type.GetType("System.String");
                    tabell.Columns.Add(episodeIDColumn);

                    var episodeInnDatoTidColumn = new DataColumn("episodeInnDatoTid");
                    episodeInnDatoTidColumn.DataType = System.Type.GetType("System.String");
                    tabell.Columns.Add(episodeInnDatoTidColumn);

                    var episodeUtDatoTidColumn = new DataColumn("episodeUtDatoTid");
                    episodeUtDatoTidColumn.DataType = System.Type.GetType("System.String");
                    tabell.Columns.Add(episodeUtDatoTidColumn);

                    var erKodeverdiRelatertFeilColumn = new DataColumn("erKodeverdiRelatertFeil");
                    erKodeverdiRelatertFeilColumn.DataType = System.Type.GetType("System.Boolean");
                    tabell.Columns.Add(erKodeverdiRelatertFeilColumn);

                    var attributtnavnForKodeVerdiRelatertFeilmeldingColumn = new DataColumn("attributtnavnForKodeVerdiRelatertFeilmelding");
                    attributtnavnForKodeVerdiRelatertFeilmeldingColumn.DataType = System.Type.GetType("System.String");
                    tabell.Columns.Add(attributtnavnForKodeVerdiRelatertFeilmeldingColumn);

                    var kjennetegnColumn = new DataColumn("kjennetegn");
                    kjennetegnColumn.DataType = System.Type.GetType("System.String");
                    tabell.Columns.Add(kjennetegnColumn);

                    //------------

                    foreach (ValidationError item in errors)
                    { 
                        // Initialize a new DataRow object from the DataTable being populated.
                        DataRow row = tabell.NewRow();
                        row.SetField("xmlValideringId", xmlValideringId_iDatabase);
                        row.SetField("xmlValideringSeverity", item.exceptionSeverity);
                        row.SetField("linje", item.exceptionLineNumber);
                        row.SetField("posisjon", item.exceptionPositionNumber);
                        row.SetField("melding", item.exceptionMessage);

                        row.SetField("xmlElement", item.xmlElement);

                        row.SetField("stiInfo", item.elementStiInfo);

                        row.SetField("institusjonID", item.institusjonID);

                        row.SetField("pasientNr", item.pasientNr);

                        row.SetField("henvisningsperiodeID", item.henvisningsperiodeID);

                        // Sikre at ugyldige/tomme datoer blir lagret som null:
                        if (String.IsNullOrEmpty(item.henvisningsperiodeAnsienDato) || !DateTime.TryParse(item.henvisningsperiodeAnsienDato, out dTidx))
                            row.SetField("henvisningsperiodeAnsienDato", DBNull.Value);
                        else
                            row.SetField("henvisningsperiodeAnsienDato", item.henvisningsperiodeAnsienDato);

                        row.SetField("henvisningID", item.henvisningID);
                       
                        // Same rule as for ansienDato. DateTime.TryParse uses the current culture,
                        // so a value it cannot read is stored as NULL, while a readable one is
                        // passed on as the original text.
                        if (String.IsNullOrEmpty(item.henvisningMottaksDato) || !DateTime.TryParse(item.henvisningMottaksDato, out dTidx))
                            row.SetField("henvisningMottaksDato", DBNull.Value);
                        else
                            row.SetField("henvisningMottaksDato", item.henvisningMottaksDato);

                        row.SetField("planlagtEpisodeID", item.planlagtEpisodeID);
                       
                        row.SetField("episodeID", item.episodeID);

                        if (String.IsNullOrEmpty(item.episodeInnDatoTid) || !DateTime.TryParse(item.episodeInnDatoTid, out dTidx))
                           row.SetField("episodeInnDatoTid", DBNull.Value);
                        else
                            row.SetField("episodeInnDatoTid", item.episodeInnDatoTid);

                        if (String.IsNullOrEmpty(item.episodeUtDatoTid) || !DateTime.TryParse(item.episodeUtDatoTid, out dTidx))
                            row.SetField("episodeUtDatoTid", DBNull.Value);
                        else
                            row.SetField("episodeUtDatoTid", item.episodeUtDatoTid);

                        row.SetField("erKodeverdiRelatertFeil", item.erKodeverdiRelatertFeil);

                        row.SetField("attributtnavnForKodeVerdiRelatertFeilmelding", item.attributtnavnForKodeVerdiRelatertFeilmelding);

                        // An empty kjennetegn is stored as NULL instead of an empty string.
                        if (String.IsNullOrEmpty(item.kjennetegn))
                            row.SetField("kjennetegn", DBNull.Value);
                        else
                            row.SetField("kjennetegn", item.kjennetegn);


                        tabell.Rows.Add(row);
                    }

                    // Bulk copy runs on the already open connection. BatchSize 50000 sends 120,000
                    // errors as three batches.
                    using (SqlBulkCopy sbc = new SqlBulkCopy(conn))
                    {

                        // mappings for hvert av kolonneverdiene
                        sbc.ColumnMappings.Add("xmlValideringId", "xmlValideringId");
                        sbc.ColumnMappings.Add("xmlValideringSeverity", "xmlValideringSeverity");
                        sbc.ColumnMappings.Add("linje", "linje");
                        sbc.ColumnMappings.Add("posisjon", "posisjon");
                        sbc.ColumnMappings.Add("melding", "melding");
                        sbc.ColumnMappings.Add("xmlElement", "xmlElement");
                        sbc.ColumnMappings.Add("stiInfo", "stiInfo");
                        sbc.ColumnMappings.Add("institusjonID", "institusjonID");
                        sbc.ColumnMappings.Add("pasientNr", "pasientNr");
                        sbc.ColumnMappings.Add("henvisningsperiodeID", "henvisningsperiodeID");
                        sbc.ColumnMappings.Add("henvisningsperiodeAnsienDato", "henvisningsperiodeAnsienDato");
                        sbc.ColumnMappings.Add("henvisningID", "henvisningID");
                        sbc.ColumnMappings.Add("henvisningMottaksDato", "henvisningMottaksDato");
                        sbc.ColumnMappings.Add("planlagtEpisodeID", "planlagtEpisodeID");
                        sbc.ColumnMappings.Add("episodeID", "episodeID");
                        sbc.ColumnMappings.Add("episodeInnDatoTid", "episodeInnDatoTid");
                        sbc.ColumnMappings.Add("episodeUtDatoTid", "episodeUtDatoTid");
                        sbc.ColumnMappings.Add("erKodeverdiRelatertFeil", "erKodeverdiRelatertFeil");
                        sbc.ColumnMappings.Add("attributtnavnForKodeVerdiRelatertFeilmelding", "attributtnavnForKodeVerdiRelatertFeilmelding");
                        sbc.ColumnMappings.Add("kjennetegn", "kjennetegn");

                        // table at is sent to the database
                        sbc.DestinationTableName = "Info.XmlValideringFeilmelding";
                        sbc.BatchSize = 50000;

                        // sending the data set to the MSSQL server
                        sbc.WriteToServer(tabell);
                    }

                    tabell.Dispose();
                }

                // Oppdatere opprinnelig info-rad i Info.XmlValidering:
                Console.WriteLine("- INFO: Lagrer informasjon om kjørt valideringsjobb i  databasetabell Info.XmlValidering ..({0})", DateTime.Now);
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    // Fills the job row with the verdicts, counts, result XML bytes and output
                    // paths. Each @pN parameter maps to one column.
                    string sql = "UPDATE Info.XmlValidering SET [erValidert] = @p1, [antallFeil] = @p2, [antallAdvarsler] = @p3,[sluttDatoTid] = @p4,[resultatXmlFil] = @p5  ,[antallObjektholderElementer] = @p6, [antallPasientElementer] = @p7 ,[antallHenvisningsperiodeElementer] = @p8, [antallHenvisningElementer] = @p9 ,[antallPlanlagtEpisodeElementer] = @p10, [antallEpisodeElementer] = @p11 ,[antallKodeElementer] = @p12, [antallRussituasjonElementer] = @p13 ,[antallPersonskadeElementer] = @p14, [antallHendelseElementer] = @p15, [epostmeldingTil] = @p16 ,[erValidertMedUnntakAvKodeverdier] = @p17, [antallIkkeKodeverdiRelaterteFeil] = @p18 ,[antallKodeverdiValideringsfeilIgnorert_dataAarFoerCodingSchemePeriode] = @p19 ,[antallValideringsfeilIgnorert_ihhtOvrigeParameterSettinger] = @p20 ,[antallVedtaksmeldingVedtak] = @p21 ,[antallForlopElementer] = @p22 ,[xmlUtfilnavn] = @p23 ,[zipUtfilnavn] = @p24  WHERE xmlValideringId = @p0";

                    // Convert the source file to an array of bytes for lagring
                    byte[] imageBytes;
                    // Reads the temp result XML through tempXmlFilename. That field points at the
                    // file only after ProduserXmlOgCsvUtfil has run, so this method depends on
                    // that call coming first.
                    using (FileStream fStream = new FileStream(tempXmlFilename, FileMode.Open, FileAccess.Read))
                    {
                        using (BinaryReader binReader = new BinaryReader(fStream))
                        {
                            // ReadBytes takes an int, so the long file length is cast.
                            imageBytes = binReader.ReadBytes((int)fStream.Length);
                        }
                    }

                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = sql;

                    cmd.Parameters.Add("@p0", System.Data.SqlDbType.Int).Value = xmlValideringId_iDatabase;

                    // erValidert is 1 only when no error was counted; warnings do not affect it.
                    if (antallValideringsfeil > 0) cmd.Parameters.Add("@p1", System.Data.SqlDbType.Bit).Value = 0; else cmd.Parameters.Add("@p1", System.Data.SqlDbType.Bit).Value = 1;

                    cmd.Parameters.Add("@p2", System.Data.SqlDbType.Int).Value = antallValideringsfeil;
                    cmd.Parameters.Add("@p3", System.Data.SqlDbType.Int).Value = antallValideringsadvarslerRapportert;
                    cmd.Parameters.Add("@p4", System.Data.SqlDbType.DateTime2).Value = DateTime.Now;

                    // AddWithValue infers the parameter type from the byte array.
                    cmd.Parameters.AddWithValue("@p5", imageBytes);

                    cmd.Parameters.Add("@p6", System.Data.SqlDbType.Int).Value = antallObjektholderElementer;
                    cmd.Parameters.Add("@p7", System.Data.SqlDbType.Int).Value = antallPasientElementer;
                    cmd.Parameters.Add("@p8", System.Data.SqlDbType.Int).Value = antallHenvisningsperiodeElementer;
                    cmd.Parameters.Add("@p9", System.Data.SqlDbType.Int).Value = antallHenvisningElementer;
                    cmd.Parameters.Add("@p10", System.Data.SqlDbType.Int).Value = antallPlanlagtEpisodeElementer;
                    cmd.Parameters.Add("@p11", System.Data.SqlDbType.Int).Value = antallEpisodeElementer;
                    cmd.Parameters.Add("@p12", System.Data.SqlDbType.Int).Value = antallKodeElementer;
                    cmd.Parameters.Add("@p13", System.Data.SqlDbType.Int).Value = antallRussituasjonElementer;
                    cmd.Parameters.Add("@p14", System.Data.SqlDbType.Int).Value = antallPersonskadeElementer;
                    cmd.Parameters.Add("@p15", System.Data.SqlDbType.Int).Value = antallHendelseElementer;

                    // Epostadressene som er funnet i meldingen:
                    if (meldingsfilensTekniskeKontaktpersoner == null)
                        cmd.Parameters.Add("p16", System.Data.SqlDbType.VarChar).Value = DBNull.Value;
                    else
                        cmd.Parameters.Add("p16", System.Data.SqlDbType.VarChar).Value = meldingsfilensTekniskeKontaktpersoner; // Sette til liste med epostadresser man har "funnet";

                    
                    // erValidertMedUnntakAvKodeverdier is 1 when every counted error was a
                    // code-value error, or when there were none.
                    if (antallIkkeKodeverdiRelaterteFeil == 0) cmd.Parameters.Add("@p17", System.Data.SqlDbType.Bit).Value = 1; else cmd.Parameters.Add("@p17", System.Data.SqlDbType.Bit).Value = 0;

                    cmd.Parameters.Add("@p18", System.Data.SqlDbType.Int).Value = antallIkkeKodeverdiRelaterteFeil;
                    cmd.Parameters.Add("@p19", System.Data.SqlDbType.Int).Value = antallKodeverdiValideringsfeilIgnorert_dataAarFoerCodingSchemePeriode;
                    cmd.Parameters.Add("@p20", System.Data.SqlDbType.Int).Value = antallValideringsfeilIgnorert_ihhtOvrigeParameterSettinger;
                    cmd.Parameters.Add("@p21", System.Data.SqlDbType.Int).Value = antallVedtaksmeldingVedtak;
                    cmd.Parameters.Add("@p22", System.Data.SqlDbType.Int).Value = antallForlopElementer;

                    cmd.Parameters.Add("@p23", System.Data.SqlDbType.VarChar).Value = utfilnavn;
                    cmd.Parameters.Add("@p24", System.Data.SqlDbType.VarChar).Value = zippetXmlUtfilnavn;

                    cmd.ExecuteNonQuery();
                }

                // Lagre aggregert informasjon om valideringsfeilene for enklere spørringer senere:
                Console.WriteLine("- INFO: Lagrer aggregert informasjon om valideringsfeil funnet i  databasetabell Info.XmlValideringFeilAggregert ..({0})", DateTime.Now);

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    // Error counts are grouped by element and message, with the "brilator:" prefix
                    // removed from the element name. Example: 120 identical enumeration errors on
                    // brilator:Tilstand become one row with klasse "Tilstand" and antallFeil 120. The
                    // timeout is 300 seconds because this grouping scans all rows of the job.
                    string sql = "INSERT INTO Info.XmlValideringFeilAggregert (xmlValideringId, erKodeverdiRelatertFeil, klasse, feilmelding, antallFeil) SELECT xmlValideringId, erKodeverdiRelatertFeil, REPLACE(xmlElement,'brilator:', '') As klasse, melding As feilmelding, count(*) As antallFeil FROM Info.XmlValideringFeilmelding WHERE xmlValideringId = @xmlValideringId GROUP BY xmlValideringId, erKodeverdiRelatertFeil, xmlElement, melding";

                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = sql;
                    cmd.CommandTimeout = 300;

                    cmd.Parameters.Add("@xmlValideringId", System.Data.SqlDbType.Int).Value = xmlValideringId_iDatabase;
                    
                    cmd.ExecuteNonQuery();
                }

                // Close conn
                conn.Close();
            }
        }

        /// <summary>
        ///  Oppdaterer Info.XmlValidering med unntaksmelding
        /// </summary>
        private static void LagreKjøringUnntaksfeilIDatabase(int xmlValideringId_iDatabase, string unntaksmelding)
        {
            // Opprette databasetilkoblingen:
            string connString = ObvoNex.Properties.Settings.Default.DbConnectionString;

            // Writes the end time and a message to the job row without checking that the row
            // exists, so an ID of -1 matches no row. Several calls in one run overwrite each
            // other, and the row keeps the last message.
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();

                // End time for running the schema validator-job:
                Console.WriteLine("- INFO: Lagrer informasjon om unntakshendelse i Info.XmlValidering ......");
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    string sql = "UPDATE Info.XmlValidering SET [sluttDatoTid] = @p1, [valideringsjobbUnntaksmelding] = @p2 " +
                                 "  WHERE xmlValideringId = @p3";
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = sql;

                    cmd.Parameters.Add("@p1", System.Data.SqlDbType.DateTime2).Value = DateTime.Now;
                    cmd.Parameters.Add("@p2", System.Data.SqlDbType.VarChar).Value = unntaksmelding;
                    cmd.Parameters.Add("@p3", System.Data.SqlDbType.Int).Value = xmlValideringId_iDatabase;
                    cmd.ExecuteNonQuery();
                }

                // Close conn
                conn.Close();
            }
        }

        /// <summary>
        /// Renders the result XML to HTML in the temp folder, named gyldigFilNavn plus .html, so
        /// the VAL_* pattern of the zip step picks it up. The stylesheet is the one under styling
        /// next to the executable, unless xslBenyttEgendefinert is true and xslEgendefinertFil
        /// gives the path. Boolean.Parse throws on a missing or non-boolean setting.
        /// </summary>
        private static String TransformerXmlMedXslt(string xmlFil)
        {
            string returnFil = Path.Combine(tempXmlFilePath, gyldigFilNavn + ".html");

            Boolean benyttSpesifiktStylesheet = Boolean.Parse(ConfigurationManager.AppSettings["xslBenyttEgendefinert"]);

            string xslFil = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"styling\stylesheet_skjemavalidering.xsl");
            Boolean enableDebug = false;

            if (benyttSpesifiktStylesheet)
            {
                xslFil = ConfigurationManager.AppSettings["xslEgendefinertFil"].ToString();
            }

            try
            {
                XslCompiledTransform xctrans = new XslCompiledTransform(enableDebug);
                xctrans.Load(xslFil);

                var xws = new XmlWriterSettings { Indent = true };

                var writer = XmlWriter.Create(returnFil, xws);

                xctrans.Transform(xmlFil, writer);
                // Closing the writer flushes the HTML to disk.
                writer.Close();

            }
            catch (Exception ex)
            {
                throw (ex);
            }

            return (returnFil);
        }

        /// <summary>
        /// Writes every result file into the temp folder under one base name, copies the XML to its
        /// final path and packs the rest into the zip. The XML must exist before the copy and the
        /// XSLT, and all VAL_* files must exist before the zip is made.
        /// </summary>
        private static void ProduserXmlOgCsvUtfil(string utfilnavn, string zipfilnavn)
        {
            // Every temp result file takes its name from gyldigFilNavn, which starts with VAL_ in
            // both modes, and that prefix is what the zip step searches for. This line also
            // redirects tempXmlFilename, which LagreResultatIDatabase reads later.
            tempXmlFilename = tempXmlFilePath + gyldigFilNavn + ".xml";

            Console.WriteLine("- INFO: XML utfil produseres: ' ..({0})", DateTime.Now);
            LagreResultatIXMLfil(_validationErrorsRepository._validationErrorsList);

            File.Copy(tempXmlFilename, utfilnavn, true);

            Console.WriteLine("- INFO: Genererer leservennlig (HTML) skjemavalideringsresultat ' ..({0})", DateTime.Now);
            string htmlFilname = TransformerXmlMedXslt(tempXmlFilename);

            Console.WriteLine("- INFO: Oppretter CSV fil med skjemavalideringsfeil ' ..({0})", DateTime.Now);
            LagreResultatICsvFil(_validationErrorsRepository._validationErrorsList);


            // OPPRETTE ZIP MED RESULTATFILENE
            // -------------------------------
            Console.WriteLine("- INFO: Lager zippet av resulterende filer av skjemavalideringen, utfil: '" + zipfilnavn + "' ..({0})", DateTime.Now);
            // An existing zip of the same name is removed so that nothing from it carries over
            // into the new archive.
            if (File.Exists(zipfilnavn))
            {
                File.Delete(zipfilnavn);
            }

            // Collects the temp XML, HTML and CSV, plus any other top-level file whose name starts
            // with VAL_.
            string[] filesInFolderToProcess = Directory.GetFiles(tempXmlFilePath, "VAL_*", SearchOption.TopDirectoryOnly);
            String zippetXmlFilnavn = OpprettZip(zipfilnavn, filesInFolderToProcess, krypteringsnokkel);

            // Legg til lesmeg i samme zip fil:
            filesInFolderToProcess = Directory.GetFiles(tempXmlFilePath, "lesmeg*", SearchOption.TopDirectoryOnly);
            // lesmeg* files are added in a second step without a password argument, so LeggTilIZip
            // skips its encryption branch for them.
            zippetXmlFilnavn = LeggTilIZip(zippetXmlFilnavn, filesInFolderToProcess);
            // -------------------------------


        }

        /// <summary>
        /// Creates a new zip with the given files at its root. A non-blank password is set before
        /// the files are added, so it applies to all of them, with AES-256 encryption.
        /// </summary>
        private static string OpprettZip(string zipFilSti, string[] kildeFiler, string passord = null)
        {
            Console.WriteLine("- INFO: Oppretter zip og legger til filer ..");
            using (ZipFile zipFil = new ZipFile())
            {
                // IsNullOrWhiteSpace treats null, empty and blank passwords alike, and the zip is
                // then written without encryption.
                if (!(string.IsNullOrWhiteSpace(passord)))
                {
                    zipFil.Password = passord;
                    zipFil.Encryption = EncryptionAlgorithm.WinZipAes256;
                }
                foreach (string file in kildeFiler)
                {
                    //Add the file to the Zip file's root directory.
                    zipFil.AddFile(file, "");
                }
                // Save writes the archive; nothing exists at the path before this call.
                zipFil.Save(zipFilSti);
                zipFil.Dispose();
            }
            return zipFilSti;
        }

        /// <summary>
        /// Opens an existing zip, adds the files at its root and saves it in place. The password
        /// settings apply only when a non-blank password is passed.
        /// </summary>
        private static string LeggTilIZip(string zipFilSti, string[] kildeFiler, string passord = null)
        {
            Console.WriteLine("- INFO: Legger til ny fil i zip ..");
            using (ZipFile zip = ZipFile.Read(zipFilSti))
            {
                if (!(string.IsNullOrWhiteSpace(passord)))
                {
                    zip.Password = passord;
                    zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                }

                foreach (string file in kildeFiler)
                {
                    //Add the file to the Zip file's root directory.
                    zip.AddFile(file, "");
                }
                zip.Save(zipFilSti);
                zip.Dispose();
            }
            return zipFilSti;
        }

        /// <summary>
        /// Writes the result XML to tempXmlFilename. A root element in its own namespace holds one
        /// metadata element with run counts and message facts as attributes, followed by one
        /// feilmelding element per stored error. NewLineHandling.Entitize writes line breaks in
        /// attribute values as character references, so multi-line messages survive in one
        /// attribute.
        /// </summary>
        private static void LagreResultatIXMLfil(List<ValidationError> errors)
        {
            DateTime datoTid;
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.NewLineOnAttributes = false;
            settings.NewLineChars = Environment.NewLine;
            settings.NewLineHandling = NewLineHandling.Entitize;

            using (XmlWriter writer = XmlWriter.Create(tempXmlFilename, settings))
            {
                writer.WriteStartDocument();

                // elementet skjemavalideringResultat som rot:
                writer.WriteStartElement("skjemavalideringResultat", "http://www.brilator.no/xmlstds/brilatorMelding_skjemavalideringResultat_1.1.xsd");
                writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");

                // metadata for denne XML-resultatfilen:
                writer.WriteStartElement("metadata");

                // erValidertOk follows the counted errors only, so a file with warnings alone is
                // still true.
                if (antallValideringsfeil > 0) writer.WriteAttributeString("erValidertOk", "false"); else writer.WriteAttributeString("erValidertOk", "true");
                if (antallIkkeKodeverdiRelaterteFeil > 0) writer.WriteAttributeString("erValidertMedUnntakAvKodeverdier", "false"); else writer.WriteAttributeString("erValidertMedUnntakAvKodeverdier", "true");
                writer.WriteAttributeString("antallValideringsfeil", antallValideringsfeil.ToString());
                writer.WriteAttributeString("antallIkkeKodeverdiRelaterteFeil", antallIkkeKodeverdiRelaterteFeil.ToString());
                writer.WriteAttributeString("antallKodeverdiValideringsfeilIgnorert_dataAarFoerCodingSchemePeriode", antallKodeverdiValideringsfeilIgnorert_dataAarFoerCodingSchemePeriode.ToString());
                writer.WriteAttributeString("antallValideringsfeilIgnorert_ihhtOvrigeParameterSettinger", antallValideringsfeilIgnorert_ihhtOvrigeParameterSettinger.ToString());
                // In a custom format ':' is the culture's time separator. The Replace turns a '.'
                // separator back into ':', and the format contains no other dots.
                writer.WriteAttributeString("valideringsjobbStartDatoTid", programStartDatoTid.ToString("yyyy-MM-ddTHH:mm:ss").Replace(".", ":"));
                writer.WriteAttributeString("valideringsjobbSluttDatoTid", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss").Replace(".", ":"));

                // Written only when the sequence number is known; in file mode it stays null and
                // the attribute is left out.
                if(meldingLopenr!=null) {writer.WriteAttributeString("meldingLopenr", meldingLopenr); }

                // Forsendelse facts exist only in database mode. DateTime.TryParse leaves
                // DateTime.MinValue on failure, so an unreadable date is written as 0001-01-01.
                if ( NPRMODE )  // informasjon om forsendelsen som er valideringsobjektet
                {
                    writer.WriteAttributeString("brilatorForsendelseId", inputParameterForsendelseId.ToString());
                    writer.WriteAttributeString("forsteInstitusjonID", meldingsfil_forsteInstitusjonID);

                    DateTime.TryParse(meldingsfil_fraDatoPeriode, out datoTid);
                    writer.WriteAttributeString("meldingFraDatoPeriode", datoTid.ToString("yyyy-MM-dd"));

                    DateTime.TryParse(meldingsfil_tilDatoPeriode, out datoTid);
                    writer.WriteAttributeString("meldingTilDatoPeriode", datoTid.ToString("yyyy-MM-dd"));

                    DateTime.TryParse(meldingsfil_filOpprettetDatoTid, out datoTid);
                    writer.WriteAttributeString("meldingFilOpprettetDatoTid", datoTid.ToString("yyyy-MM-ddTHH:mm:ss").Replace(".", ":"));
                }

                writer.WriteAttributeString("versjon", meldingsfilensVersjonsAngivelse);

                writer.WriteAttributeString("navneromAngivelse",meldingsfilensNamespaceAngivelse);
                writer.WriteAttributeString("antallObjektholderElementer",antallObjektholderElementer.ToString());
                writer.WriteAttributeString("antallPasientElementer",antallPasientElementer.ToString());
                writer.WriteAttributeString("antallHenvisningsperiodeElementer",antallHenvisningsperiodeElementer.ToString());
                writer.WriteAttributeString("antallHenvisningElementer",antallHenvisningElementer.ToString());
                writer.WriteAttributeString("antallPlanlagtEpisodeElementer",antallPlanlagtEpisodeElementer.ToString());
                writer.WriteAttributeString("antallEpisodeElementer",antallEpisodeElementer.ToString());
                writer.WriteAttributeString("antallKodeElementer",antallKodeElementer.ToString());
                writer.WriteAttributeString("antallRussituasjonElementer",antallRussituasjonElementer.ToString());
                writer.WriteAttributeString("antallPersonskadeElementer",antallPersonskadeElementer.ToString());
                writer.WriteAttributeString("antallHendelseElementer",antallHendelseElementer.ToString());
                writer.WriteAttributeString("antallVedtaksmeldingVedtak",antallVedtaksmeldingVedtak.ToString());
                writer.WriteAttributeString("antallForlopElementer",antallForlopElementer.ToString());
                writer.WriteAttributeString("validatorProgramversjon",programVersion);
               

                writer.WriteEndElement();
                // slutt metadata

                // feilmeldinger knyttet til denne valideringsjobben:
                writer.WriteStartElement("feilmeldinger");

                // Attribute names here match the CSV header and the database columns, so a new
                // ValidationError field has to be added in all three writers.
                foreach (ValidationError item in errors)
                {
                    writer.WriteStartElement("feilmelding");

                    writer.WriteAttributeString("linje", item.exceptionLineNumber.ToString());
                    writer.WriteAttributeString("posisjon", item.exceptionPositionNumber.ToString());
                    // Boolean.ToString gives True or False; lowering it gives XML boolean text.
                    writer.WriteAttributeString("erKodeverdiRelatertFeil", item.erKodeverdiRelatertFeil.ToString().ToLower());
                    writer.WriteAttributeString("attributtnavnForKodeVerdiRelatertFeilmelding", item.attributtnavnForKodeVerdiRelatertFeilmelding);
                    writer.WriteAttributeString("xmlValideringSeverity", item.exceptionSeverity);
                    writer.WriteAttributeString("xmlElement", item.xmlElement);
                    writer.WriteAttributeString("kjennetegn", item.kjennetegn);
                    writer.WriteAttributeString("elementStiInfo", item.elementStiInfo);
                    writer.WriteAttributeString("institusjonID", item.institusjonID);
                    writer.WriteAttributeString("pasientNr", item.pasientNr);
                    writer.WriteAttributeString("henvisningsperiodeID", item.henvisningsperiodeID);
                    writer.WriteAttributeString("henvisningsperiodeAnsienDato", item.henvisningsperiodeAnsienDato);
                    writer.WriteAttributeString("henvisningID", item.henvisningID);
                    writer.WriteAttributeString("henvisningMottaksDato", item.henvisningMottaksDato);
                    writer.WriteAttributeString("planlagtEpisodeID", item.planlagtEpisodeID);
                    writer.WriteAttributeString("episodeID", item.episodeID);
                    writer.WriteAttributeString("episodeInnDatoTid", item.episodeInnDatoTid);
                    writer.WriteAttributeString("episodeUtDatoTid", item.episodeUtDatoTid);
                    writer.WriteAttributeString("melding", item.exceptionMessage);
                    writer.WriteEndElement();
                }// end error

                writer.WriteEndElement();
                // slutt feilmeldinger (errors)

                // slutt skjemavalideringResultat
                writer.WriteEndElement();

                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Writes the error list as a semicolon-separated CSV next to the temp XML, with the same
        /// base name so the zip step picks it up. Text fields are wrapped in double quotes, and
        /// only the message has its own double quotes turned into single quotes. Three year columns
        /// take the first four characters of their date text, so an episodeUtDatoTid in 2023 gives
        /// episodeUtAar 2023.
        /// </summary>
        private static void LagreResultatICsvFil(List<ValidationError> errors)
        {
            string returnFil = tempCsvFilePath + gyldigFilNavn + ".csv";
            // ISO-8859-1 stores æøå as single bytes.
            using (StreamWriter outputFile = new StreamWriter(returnFil, false, Encoding.GetEncoding("iso-8859-1")))
            {
                outputFile.WriteLine("linje;posisjon;erKodeverdiRelatertFeil;attributtnavnForKodeVerdiRelatertFeilmelding;xmlValideringSeverity;xmlElement;kjennetegn;elementStiInfo;institusjonID;pasientNr;henvisningsperiodeID;henvisningsperiodeAnsienDato;henvisningsperiodeAnsienAar;henvisningID;henvisningMottaksDato;henvisningMottaksAar;planlagtEpisodeID;episodeID;episodeInnDatoTid;episodeUtDatoTid;episodeUtAar;melding");
                foreach (ValidationError item in errors)
                {
                    string henvisningsperiodeAnsienAar = "";
                    string henvisningMottaksAar = "";
                    string episodeUtAar = "";
                    if (item.henvisningsperiodeAnsienDato != null && item.henvisningsperiodeAnsienDato.Length >= 4) henvisningsperiodeAnsienAar = item.henvisningsperiodeAnsienDato.Substring(0, 4);
                    if (item.henvisningMottaksDato != null && item.henvisningMottaksDato.Length >= 4) henvisningMottaksAar = item.henvisningMottaksDato.Substring(0, 4);
                    if (item.episodeUtDatoTid != null && item.episodeUtDatoTid.Length >= 4) episodeUtAar = item.episodeUtDatoTid.Substring(0, 4);

                    // The ansienDato and mottaksDato fields carry a space after the opening quote,
                    // and the derived year columns are unquoted. erKodeverdiRelatertFeil is
                    // written as True or False.
                    string linje = item.exceptionLineNumber.ToString() + ";" + item.exceptionPositionNumber.ToString() + ";" + item.erKodeverdiRelatertFeil.ToString() + ";" + item.attributtnavnForKodeVerdiRelatertFeilmelding + ";" + item.exceptionSeverity + ";" + item.xmlElement + ";\"" + item.kjennetegn + "\";\"" + item.elementStiInfo + "\";\"" + item.institusjonID + "\";\"" + item.pasientNr + "\";\"" + item.henvisningsperiodeID + "\";\" " + item.henvisningsperiodeAnsienDato + "\";" + henvisningsperiodeAnsienAar + ";\"" + item.henvisningID + "\";\" " + item.henvisningMottaksDato + "\";" + henvisningMottaksAar + ";\"" + item.planlagtEpisodeID + "\";\"" + item.episodeID + "\";\"" + item.episodeInnDatoTid + "\";\"" + item.episodeUtDatoTid + "\";" + episodeUtAar + ";\"" + item.exceptionMessage.Replace("\"", "'") + "\"";

                    outputFile.WriteLine(linje);
                }
            }
        }

        // FINNE RIKTIG BRILATOR MELDINGSFIL FOR FORSENDELSEN
        // -----------------------------------------------------------------------------------------------
        private static Boolean FinnBRILATORMeldingFilen(int forsendelseId, out string fullFilsti, out string fraDatoPeriode, out string tilDatoPeriode,
                                                                      out string filOpprettetDatoTid, out string forsteInstitusjonID, out int leveransetypeId,
                                                                      out int hodemeldingId, out string meldingLopenr, out string foretakNavn)
        {
            // Looks up the forsendelse through the Postmottak2 connection and returns true only
            // when a row exists and its path exists on disk. The query joins InstMelding and
            // optionally the company register on institusjonID. With several rows each overwrites
            // the values, so the last row wins. DBNull values come back as empty strings, and IDs
            // that do not parse come back as 0.
            Boolean found = false;
            String filsti = null;
            string fraDato="", tilDato="";
            string opprettetDatoTid = "";
            string institusjonID = "";
            string lopenr = "";
            string fkNavn = null;
            int _leveransetypeId = 0;
            int _hodemeldingId = 0;

            // Opprette databasetilkoblingen til postmottak2:
            string connStringPostmottak2 = ObvoNex.Properties.Settings.Default.DbConnectionStringPostmottak2;

            using (SqlConnection conn = new SqlConnection(connStringPostmottak2))
            {
                conn.Open();

                Console.WriteLine("- Sjekker i Postmottak2 hvor filen med forsendelseId {0}  finnes ......", forsendelseId);
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    string sql = @"SELECT 
                                    f.forsendelseId, im.versjon, f.filSti, f.filNavn, f.filsti + f.filnavn as fullFilsti, 
                                    f.opprettetDatoTid, im.institusjonID, im.fraDatoPeriode, im.tilDatoPeriode, f.leveransetypeId, 
                                    f.hodemldId, im.lopenr, fr.KortBeskrivelse
                                  FROM dbo.Forsendelse As f 
                                   INNER JOIN dbo.InstMelding As im ON im.forsendelseId = f.forsendelseId 
                                   LEFT JOIN foretak.dbo.Foretakregister fr ON fr.KodeVerdi = im.institusjonID
                                  WHERE f.forsendelseId = @p1";

                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = sql;
                    
                    cmd.Parameters.Add("@p1", System.Data.SqlDbType.Int).Value = inputParameterForsendelseId;
                 
                    SqlDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        // The path is filSti and filNavn joined in SQL, so filSti must already end
                        // with a separator.
                        filsti = rdr["fullFilsti"].ToString();
                        fraDato = rdr["fraDatoPeriode"].ToString();
                        tilDato = rdr["tilDatoPeriode"].ToString();
                        institusjonID = rdr["institusjonID"].ToString();
                        opprettetDatoTid = rdr["opprettetDatoTid"].ToString();
                        lopenr = rdr["lopenr"].ToString();
                        fkNavn = rdr["KortBeskrivelse"].ToString();

                        Int32.TryParse(rdr["leveransetypeId"].ToString(), out _leveransetypeId);
                        Int32.TryParse(rdr["hodemldId"].ToString(), out _hodemeldingId);

                    }
                }

                // Sjekke om full sti og filnavn eksisterer i filsystemet:
                if (filsti != null)
                {
                    // With the path missing on disk, the path, dates and IDs are still returned,
                    // but found stays false and Main stops.
                    if (!File.Exists(filsti))
                    {
                        Console.WriteLine("- Filen '{0}' ikke funnet i filsystemet!", filsti);
                    }
                    else
                    {
                        found = true;
                    }
                }
            }

            // Parametrene som skal returneres:
            fullFilsti = filsti;
            fraDatoPeriode = fraDato;
            tilDatoPeriode = tilDato;
            filOpprettetDatoTid = opprettetDatoTid;
            forsteInstitusjonID = institusjonID;
            leveransetypeId = _leveransetypeId;
            hodemeldingId = _hodemeldingId;
            meldingLopenr = lopenr;
            // An empty company name falls back to "institusjonId " plus the ID, such as
            // "institusjonId 123". With no row at all the ID part is empty as well.
            foretakNavn = !string.IsNullOrEmpty(fkNavn) ? fkNavn : ("institusjonId " + institusjonID);

            return found;
            // -----------------------------------------------------------------------------------------------
        }

        // FINNE RIKTIG BRILATOR NAMESPACE ANGIVELSE FOR AKTUELL BRILATOR_MELDING_FILEN
        // -----------------------------------------------------------------------------------------------
        private static Boolean FinnMeldingsfilensVersjonOgNamespaceAngivelseMedMer(string filnavn, out string versjon, out string namespaceAngivelse, out string namespacePrefix, out Boolean harHodemelding)
        {
            // Pre-scans the file without validation to find Melding and read its versjon and
            // namespace declaration. Melding is recognised only with a default namespace or with
            // the exact prefix brilator:. MsgHead and Content count only when they come before
            // Melding, since the scan stops there, and it gives up after 1000 elements.
            int antallElementerLest = 0;
            string versjonAngivelse = null;
            string namespaceAngivelseStr = null;
            string namespacePrefixStr = null;

            Boolean harMsgHead = false;
            Boolean harContent = false;
            

            // Melding-elementet kan forekomme med eller uten namespace-prefix, f.eks.:
            //   <Melding versjon="51.0.2" xmlns="...">
            // eller
            //   <brilator:Melding versjon="50.0.2" xmlns:brilator="http://www.brilator.no/xmlstds/50_0_2">

            Console.WriteLine("  INFO: Finner versjon- og namespace angivelse i BRILATOR melding filen \"" + filnavn + "\" ...");
            // Assigns the shared reader field. It is closed after the scan and later replaced by
            // the validating reader.
            reader = XmlReader.Create(filnavn);

            // The loop ends once a Melding with attributes has been read, after 1000 start tags,
            // or at the end of the file. A Melding without attributes is passed over and the scan
            // continues.
            while (reader.Read() && antallElementerLest < 1000 && (versjonAngivelse == null && namespaceAngivelseStr == null))
            {
                // Lese på linje .. 
                if (reader.NodeType == XmlNodeType.Element)
                {
                    antallElementerLest++;

                    switch (reader.Name)
                    {
                        case "MsgHead":
                            harMsgHead = true;
                            break;
                        case "Content":
                            harContent = true;
                            break;
                        case "Melding":
                            if (reader.HasAttributes)
                            {
                                versjonAngivelse = reader.GetAttribute("versjon");
                                // GetAttribute("xmlns") reads the declaration on this element
                                // only. If the default namespace is declared on an ancestor, this
                                // stays null and the method returns false.
                                namespaceAngivelseStr = reader.GetAttribute("xmlns");
                                namespacePrefixStr = "";
                            }
                            break;
                        case "brilator:Melding":
                            if (reader.HasAttributes)
                            {
                                versjonAngivelse = reader.GetAttribute("versjon");
                                namespaceAngivelseStr = reader.GetAttribute("xmlns:brilator");
                                namespacePrefixStr = "brilator:";
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            reader.Close();

           // There are three outcomes. Version and namespace found returns true. A version without
           // a namespace attribute returns false, with the header flag still set. No version
           // returns false, with every output null or false. <Melding versjon="57.1.1"
           // xmlns=".../57_1_1_ord"> gives 57.1.1, the full URI and prefix "".
           if (versjonAngivelse != null) {
                // Vi klarte å finne ut versjonsnr og namespace angivelse:
                versjon = versjonAngivelse;

                if (namespaceAngivelseStr != null)
                {
                    namespaceAngivelse = namespaceAngivelseStr;
                    namespacePrefix = namespacePrefixStr;

                    // Meldingen har hodemelding dersom både MsgHead og Content finnes:
                    harHodemelding = harMsgHead && harContent;

                    return true;
                } else
                {
                    namespaceAngivelse = null;
                    namespacePrefix = null;
                    harHodemelding = harMsgHead && harContent;

                    return false;
                }
            } else
            {
                versjon = null;
                namespaceAngivelse = null;
                namespacePrefix = null;
                harHodemelding = false;

                return false;
            }
        }

        /// <summary>
        /// Scans the first 1000 start tags for Kontaktperson elements with the current prefix whose
        /// typeKontaktperson is in the wanted list, and gathers meldEpost1 and meldEpost2. An
        /// address is taken only when it contains @ and no comma. Semicolons become commas and
        /// spaces are removed, so two addresses separated by "; " end up joined by a bare comma.
        /// Distinct results are comma-joined, or null is returned.
        /// </summary>
        private static string FinnMeldingsfilensTekniskeKontaktpersoner(string filnavn, string ønskedeKontaktpersontyper)
        {
            int antallElementerLest = 0;
            List<string> epostadresser = new List<string>();
            List<string> typelisteAaLete = ønskedeKontaktpersontyper.Split(';').ToList();
            // Drops empty entries left by the trailing separator, so "A;B;" gives the types A and
            // B.
            typelisteAaLete.RemoveAll(item => String.IsNullOrWhiteSpace(item));

            Console.WriteLine("  INFO: Finner epost-adresser til meldingsfilens kontaktpersoner av typer {0} ...", ønskedeKontaktpersontyper);
            reader = XmlReader.Create(filnavn);

            while (reader.Read() && antallElementerLest < 1000 )
            {
                // Lese på linje .. 
                if (reader.NodeType == XmlNodeType.Element)
                {
                    antallElementerLest++;

                    if (reader.Name== meldingsfilensNamespacePrefix + "Kontaktperson")
                    {
                        if (reader.HasAttributes)
                        {
                            // For a wanted type without meldEpost1, Contains is called on null and
                            // throws; the catch then skips the rest of that element, including
                            // meldEpost2.
                            try {
                                string ptypeStr = reader.GetAttribute("typeKontaktperson");
                                
                                if (typelisteAaLete.Contains(ptypeStr))
                                {
                                    if (reader.GetAttribute("meldEpost1").Contains("@") && !reader.GetAttribute("meldEpost1").Contains(",")) {
                                        string epostadresse1 = reader.GetAttribute("meldEpost1");
                                        epostadresse1 = epostadresse1.Replace(";", ",").Replace(" ", "");
                                        epostadresser.Add(epostadresse1);
                                    }
                                        
                                    if (reader.GetAttribute("meldEpost2") != null)
                                    {
                                        if (reader.GetAttribute("meldEpost2").Contains("@") && !reader.GetAttribute("meldEpost2").Contains(","))
                                        {
                                            string epostadresse2 = reader.GetAttribute("meldEpost2");
                                            epostadresse2 = epostadresse2.Replace(";", ",").Replace(" ", "");
                                            epostadresser.Add(epostadresse2);
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            reader.Close();

            if (epostadresser.Count > 0) {
                // Distinct compares whole strings exactly, so the same address in different letter
                // case is kept twice.
                string[] epostAdresserArr = epostadresser.Distinct().ToArray();
                string returnOrgStr = string.Join(",", epostAdresserArr);
                    
                Console.WriteLine("  INFO: Fant følgende epost-adresser: " + returnOrgStr + " ");
                return returnOrgStr;
            } else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the console summary, then decides on the message-server order, the e-mail file
        /// and the SMS file. The order needs the config flag "true", database mode, a header
        /// message ID above 0, the delivery type in its list and no debug switch. It also needs
        /// either type 9 or at least one non-code error. The e-mail needs its flag, a zip password
        /// and database mode.
        /// </summary>
        private static void ProduserOppsummeringOgGiBeskjed(int xmlValideringId_iDatabase, string zipfilnavnet, string utfilnavnet)
        {
            // Sette opp oppsummering av valideringsjobben:
            string advarselAktuelt = "";
            int hovedVersjonsnr = 0;
            // The first two characters give the main version, so 57.1.1 gives 57. A start that
            // does not parse, such as "5.", gives 0.
            Int32.TryParse(meldingsfilensVersjonsAngivelse.Substring(0, 2), out hovedVersjonsnr);
            // The marker is added when no element was read, or when version 51 or later has no
            // Objektholder; both count lines then carry it.
            if (antallXmlElementerLest == 0 || ( antallObjektholderElementer == 0 && hovedVersjonsnr >= 51)) advarselAktuelt = " OBS OBS OBS!! ";

            string meldingsOppsummeringStr =  "  Antall XML-elementer funnet i meldingen: " + antallXmlElementerLest.ToString() + advarselAktuelt + Environment.NewLine +
                                               "  antall Objektholder-elementer: " + antallObjektholderElementer.ToString() + advarselAktuelt + Environment.NewLine +

                                               "  antall Pasient-elementer: " + antallPasientElementer.ToString() + Environment.NewLine +
                                               "  antall Henvisningsperiode-elementer: " + antallHenvisningsperiodeElementer.ToString() + Environment.NewLine +
                                               "  antall Henvisning-elementer: " + antallHenvisningElementer.ToString() + Environment.NewLine +
                                               "  antall PlanlagtEpisode-elementer: " + antallPlanlagtEpisodeElementer.ToString() + Environment.NewLine +
                                               "  antall Episode-elementer: " + antallEpisodeElementer.ToString() + Environment.NewLine + 
                                               
                                               "  antall Kode-elementer:               " + antallKodeElementer.ToString()  + Environment.NewLine +
                                               "  antall Russituasjon-elementer:       " + antallRussituasjonElementer.ToString() + Environment.NewLine +
                                               "  antall Personskade-elementer:        " + antallPersonskadeElementer.ToString() + Environment.NewLine +
                                               "  antall Hendelse-elementer:           " + antallHendelseElementer.ToString() + Environment.NewLine +
                                               "  antall Vedtak-elementer:             " + antallVedtaksmeldingVedtak.ToString() + Environment.NewLine +
                                               "  antall Forlop-elementer:             " + antallForlopElementer.ToString() + Environment.NewLine +
                                               Environment.NewLine + "  antall skjemavalideringsfeil: " + antallValideringsfeil.ToString() + Environment.NewLine +
                                               "  antall ikke kodeverdi-relaterte valideringsfeil: " + antallIkkeKodeverdiRelaterteFeil.ToString() + Environment.NewLine + 
                                               "  (antall ignorerte kodeverdi feil pga (forelder-)element år før coding schemes gyldighetsperiode (" + codingSchemeGyldighetsAar + "): " + antallKodeverdiValideringsfeilIgnorert_dataAarFoerCodingSchemePeriode + ")" + Environment.NewLine +
                                               "  (antall ignorerte feil pga øvrig valgte parameterinnstillinger i app.config: " + antallValideringsfeilIgnorert_ihhtOvrigeParameterSettinger + ")" + Environment.NewLine;



            // Bestille utsendelse av resultatfilen via meldingstjener om aktuelt i henhold til applikasjonsinnstillingene:
            if (paramReturnerResultatXmlFilViaMeldingstjener == "true" && NPRMODE && meldingsfil_hodemeldingId > 0)
            {
                // The delivery-type list is comma-separated, and the id must equal one of its entries.
                if (paramLeveransetyperSomSkalReturneresViaMeldingstjener.Split(',').Contains(meldingsfil_leveransetypeId.ToString()) && DEBUGMODE == false)
                {
                    // Delivery type 3 with list "3,9" and two non-code errors places the order.
                    // Type 3 with only code-value errors does not, while type 9 always does once
                    // the list and debug checks pass.
                    if (meldingsfil_leveransetypeId == 9 || antallIkkeKodeverdiRelaterteFeil > 0 )
                    {
                        Console.WriteLine("- INFO: Bestiller utsendelse av XML utfil via meldingstjener .. ");
                        PostleggResultatXmlFilViaMeldingstjener(inputParameterForsendelseId, utfilnavnet);
                    }
                }
            }

            // A blank password means no e-mail and also no SMS, since the SMS step sits inside
            // this block.
            if (paramSkalEpostfilLages == "true" && !string.IsNullOrEmpty(krypteringsnokkel) && NPRMODE)
            {
                // Lage epost-tilbakemelding med zip-filen som vedlegg:
                int postlagtIEpostlogg = ProduserEpostTilbakemelding(xmlValideringId_iDatabase, meldingsOppsummeringStr, zipfilnavnet);

                // SMS med passordet til zip-filen:
                if ( (postlagtIEpostlogg == 1 && meldingsfil_leveransetypeId == 9) || antallIkkeKodeverdiRelaterteFeil>0 )
                {
                    // Lag sms-tilbakemeldingsrad med definert melding:
                    List<string> referanseListe = new List<string>();
                    // The SMS is written when the e-mail for a type-9 delivery was posted at once,
                    // or whenever non-code errors exist, even if the mail was not posted. The
                    // month name is Norwegian Bokmål and taken from tid. The references fill
                    // [ref0] with the company, [ref1] with month and year, and [ref2] with the
                    // password.
                    string manedStr = tid.ToString("MMMM", CultureInfo.CreateSpecificCulture("nb-NO"));
                    string aarStr = tid.Year.ToString();
                    referanseListe.Add(foretakNavn);
                    referanseListe.Add(manedStr + " " + aarStr);
                    referanseListe.Add(krypteringsnokkel);
  
                    string nySmsMeldingstekst = OpprettMeldingstekst(smsMeldingstekst, referanseListe);
                    ProduserSmsTilbakemeldinger(kontaktpersonTelefonnummer, nySmsMeldingstekst, smsMeldingOutKatalog, smsMeldingHeader, smsMeldingSpacer);
                }
            }

            // Annonsere kort oppsummering om programmet:
            Console.WriteLine(Environment.NewLine + "- INFO: Lesing av meldingen ferdig, kort oppsummering:");
            Console.WriteLine(meldingsOppsummeringStr);
        }

        /// <summary>
        /// Erstatter [ref0], [ref1] osv. i meldingsteksten med referanseverdiene
        /// </summary>
        private static string OpprettMeldingstekst(string meldingstekst, List<string> referanser)
        {
            // Replaces each [refN] tag with the reference at index N, where N comes from IndexOf
            // and so is the first equal entry. With references "Foretak", "<month year>" and "k1",
            // the text "Til [ref0], passord [ref2]" becomes "Til Foretak, passord k1". If two
            // references are equal both get the first index, so the later tag is left in the text.
            Console.WriteLine("- INFO: Justerer sms-meldingstekst ..");
            string tmpstr = meldingstekst;
            foreach (var referanse in referanser)
            {
                int ind = referanser.IndexOf(referanse);
                string tag = String.Format("[ref{0}]",ind);
                tmpstr = tmpstr.Replace(tag, referanse);
            }
            return tmpstr;
        }

        /// <summary>
        /// Skriver SMS-tilbakemeldinger til en CSV-fil i angitt katalog
        /// </summary>
        private static void ProduserSmsTilbakemeldinger(string telefonNummerListe, string melding, string filSti, string header, string spacer)
        { 
            // With no phone numbers only a warning is printed and no file is written.
            if (string.IsNullOrEmpty(telefonNummerListe)) {
                Console.WriteLine("- WARNING: Ingen fant ingen SMS-mottakere ..");
            } else { 
                Console.WriteLine("- INFO: Produserer sms-tilbakemeldinger ..");

                // Each run creates a new GUID-named file, so files in the SMS folder never
                // overwrite each other.
                string filename = Guid.NewGuid().ToString() + ".csv";
                string path = Path.Combine(filSti, filename);

                // Semicolons are removed from the message and the numbers because ';' separates
                // the CSV fields.
                melding = melding.Replace(";", string.Empty);
                telefonNummerListe = telefonNummerListe.Replace(";", string.Empty);
                // Numbers are split on commas and written once each, in first-seen order, so
                // "111,222,111" gives rows for 111 and 222 only. Matching is exact, so "111" and "
                // 111" count as different numbers.
                List<string> tlfListe = telefonNummerListe.Split(',').ToList();
                List<string> allerede = new List<string>();

                using (TextWriter file = new StreamWriter(path))
                {
                    if (!string.IsNullOrEmpty(header))
                    {
                        file.WriteLine(header);
                    }

                    foreach (string tlfnr in tlfListe)
                    {
                        if (!allerede.Contains(tlfnr))
                        {
                            // Each row ends with a separator, matching the TelefonNr;Melding;
                            // header.
                            file.WriteLine(tlfnr + spacer + melding + spacer);
                            allerede.Add(tlfnr);
                        }
                    }
                    file.Close();
                }
            }
        }

        /// <summary>
        /// Produserer epost-tilbakemelding som .eml-fil og legger den i destinasjonsmappen
        /// </summary>
        /// <param name="xmlValideringId_iDatabase"></param>
        /// <param name="oppsummeringInfo"></param>
        /// <returns>1 dersom eposten er postlagt med det samme, ellers 0</returns>
        private static int ProduserEpostTilbakemelding(int xmlValideringId_iDatabase, string oppsummeringInfo, string zipfilnavn)
        {
            // Writes the feedback e-mail as an .eml file by sending it through SmtpClient to a
            // pickup folder. The file is then copied to the destination folder and, when allowed,
            // to the out folder. It returns 1 only when that out-folder copy was made and logged.
            // Failures inside the try are printed and recorded on the job row, and 0 is returned.
            int returVerdi = 0;

            // The body is the file's text as it stands. This read sits outside the try, so a
            // missing file throws through to Main's catch.
            string  eposttekst = System.IO.File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"styling\emailBody.txt"));
            if (meldingsfilensTekniskeKontaktpersoner != null) { 
                Console.WriteLine("- INFO: Produserer epost tilbakemelding til '" + meldingsfilensTekniskeKontaktpersoner + "' .. ({0})", DateTime.Now);

                try
                {
                    SmtpClient smtpClient = new SmtpClient();
                    // With SpecifiedPickupDirectory, Send writes the message as an .eml file into
                    // that folder instead of contacting a server.
                    smtpClient.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                    smtpClient.PickupDirectoryLocation = tempEpostProduksjonFilePath;
                    MailMessage message = new MailMessage();

                    // Generate the email
                    message.From = new System.Net.Mail.MailAddress("noreply@registry.example");
                    message.ReplyTo = new System.Net.Mail.MailAddress("svar@registry.example");

                    // MailAddressCollection.Add accepts the comma-separated list built by
                    // FinnMeldingsfilensTekniskeKontaktpersoner.
                    message.To.Add(meldingsfilensTekniskeKontaktpersoner);

                    message.Subject = "Resultat av skjemavalidering av mottatt BRILATOR-melding (institusjonID " + meldingsfil_forsteInstitusjonID + ", type '" + namespaceKortAngivelse + "', vår meldingsreferanse " + inputParameterForsendelseId.ToString() + ", Melding.lopenr " + meldingLopenr + ")";

                    message.IsBodyHtml = false;
                    message.Body = eposttekst;
                    // The zip is attached as it is. When a password was set the attachment is
                    // encrypted, and the SMS carries the password.
                    message.Attachments.Add(new System.Net.Mail.Attachment(zipfilnavn));

                    // Produsere en epostmelding (.eml fil) i pickup-katalogen:
                    smtpClient.Send(message);
                    
                    message.Dispose();
                    smtpClient.Dispose();

                    // Kopiere eml filen til destinasjonsmappen
                    string[] fileArray = Directory.GetFiles(tempEpostProduksjonFilePath, "*.eml");
                    // Takes the first .eml in the pickup folder. KlargjørTempFilkataloger emptied
                    // that folder at start, so it holds only this message.
                    string epostprodFilnavn = fileArray[0];
                    string epostmeldingFilnavn = paramEmailfilDestinasjonFolder + gyldigFilNavn + ".eml";
                    if (NPRMODE)
                    {
                        // Uses the same yyyy-MM subfolder scheme as the result files.
                        string ekstraSti = DateTime.Now.Year.ToString() + "-" + DateTime.Now.Month.ToString("D2");
                        if (!Directory.Exists(paramEmailfilDestinasjonFolder + ekstraSti)) Directory.CreateDirectory(paramEmailfilDestinasjonFolder + ekstraSti);
                        epostmeldingFilnavn = paramEmailfilDestinasjonFolder + ekstraSti + "\\" + gyldigFilNavn + ".eml";
                    }

                    File.Copy(epostprodFilnavn, epostmeldingFilnavn, true);

                    // Dersom meldingen med skjemavalideringsresultat skal postlegges med det samme:
                    if (NPRMODE)
                    {
                        // Uses the same delivery-type list match and the same type-9 or
                        // non-code-error condition as the return order through the message server.
                        if (paramLeveransetyperSomSkalReturneresViaEpostMedDetSamme.Split(',').Contains(meldingsfil_leveransetypeId.ToString()) && DEBUGMODE == false)
                        {
                            // For a listed type, an immediate post needs type 9 or at least one
                            // non-code error; otherwise nothing about the mail is logged.
                            if (meldingsfil_leveransetypeId == 9 || antallIkkeKodeverdiRelaterteFeil > 0)
                            {
                                string epostProdPostFilnavn = paramEmailUtFolder + gyldigFilNavn + ".eml";
                                File.Copy(epostmeldingFilnavn, epostProdPostFilnavn, true);
                                LoggførEpostProduksjonIDatabaseRad(xmlValideringId_iDatabase, epostmeldingFilnavn, true);
                                returVerdi = 1; //OK, eposten er postlagt og registrert i tabellen Info.XmlValidering
                            }
                        } else { 
                            // Types not in the list record only the file name, with posted set to
                            // 0.
                            LoggførEpostProduksjonIDatabaseRad(xmlValideringId_iDatabase, epostmeldingFilnavn, false);
                        }
                    }
                }
                catch (Exception e)
                {
                    string strStatusInfo = string.Format("OOPS, feil ved produksjon eller sending av epost: " + e.Message + Environment.NewLine);
                    strStatusInfo += "Exception source: " + e.Source + Environment.NewLine;
                    if (e.InnerException != null) strStatusInfo += "Inner exception: " + e.InnerException + Environment.NewLine;
                    strStatusInfo += "Stack trace: " + e.StackTrace + Environment.NewLine;
                    Console.WriteLine(Environment.NewLine + strStatusInfo);

                    if (NPRMODE)
                    {
                        LagreKjøringUnntaksfeilIDatabase(xmlValideringId, strStatusInfo);
                    }
                }
            }
            else
            {
                // No addresses in the file means no e-mail. This is recorded as the job's
                // exception message, which ProduserEpostTilbakemelding does outside BRILATOR mode as
                // well.
                string strStatusInfo = "Epost tilbakemelding IKKE produsert, tilbakemelding kontaktperson adresser ikke funnet i meldingen";
                LagreKjøringUnntaksfeilIDatabase(xmlValideringId, strStatusInfo);
                Console.WriteLine("- INFO: " +strStatusInfo + " .. ({0})", DateTime.Now);
            }

            return returVerdi;
        }

        /// <summary>
        ///  Bestiller utsendelse av resultatfilen via meldingstjener ved å registrere 
        ///  en prosesslogg-rad og tilhørende parametre i dbo.MeldingUtParameter
        /// </summary>
        private static void PostleggResultatXmlFilViaMeldingstjener(int forsendelseId, string utfilnavnet)
        {
            // Opprette databasetilkoblingen til loggdatabasen:
            string connStringBRILATORLogg = ObvoNex.Properties.Settings.Default.DbConnectionStringBRILATORLogg;

            // Orders delivery of the result XML in two inserts. A ProsessLogg row named
            // lagOgSendMelding comes first, then a MeldingUtParameter row that points to it with
            // the forsendelse ID, the XML path and fixed format and function texts. The new log ID
            // is read with @@IDENTITY on the same connection. When it is 0 the parameter row is
            // skipped, leaving a log row without parameters.
            using (SqlConnection conn = new SqlConnection(connStringBRILATORLogg))
            {
                conn.Open();

                // Opprette prosesslogg-rad for utsendelsesbestillingen:
                int utsendingsbestillingensProsessLoggId = 0;
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    string sql = "INSERT INTO  dbo.ProsessLogg " +
                                 "(prosessNavn, prosessStatus, startDatoTid) " +
                                 "VALUES (@p1, NULL, getdate()) ";

                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = sql;

                    cmd.Parameters.Add("@p1", System.Data.SqlDbType.VarChar).Value = "lagOgSendMelding";
                    cmd.ExecuteNonQuery();

                    // Hente id-kolonneverdien for raden som nettopp ble satt inn
                    sql = "SELECT utsendingsbestillingensProsessLoggId = @@IDENTITY";
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = sql;

                    SqlDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        Int32.TryParse(rdr["utsendingsbestillingensProsessLoggId"].ToString(), out utsendingsbestillingensProsessLoggId);
                    }
                    // Close
                    rdr.Close();
                }

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    if (utsendingsbestillingensProsessLoggId > 0)
                    {
                        string sql = "INSERT INTO  dbo.MeldingUtParameter " +
                                     "(prosessLoggId,postmottakId,dataFil,meldingsFormat,meldingsFunksjonDN, meldingsFunksjonV) " +
                                     "VALUES (@p1, @p2, @p3, @p4, @p5, @p6) ";

                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.CommandText = sql;

                        cmd.Parameters.Add("@p1", System.Data.SqlDbType.Int).Value = utsendingsbestillingensProsessLoggId;
                        cmd.Parameters.Add("@p2", System.Data.SqlDbType.Int).Value = forsendelseId;
                        cmd.Parameters.Add("@p3", System.Data.SqlDbType.VarChar).Value = utfilnavnet;
                        cmd.Parameters.Add("@p4", System.Data.SqlDbType.VarChar).Value = "XML";
                        cmd.Parameters.Add("@p5", System.Data.SqlDbType.VarChar).Value = "BRILATOR Tilbakemelding på teknisk validering mot XML-skjema";
                        cmd.Parameters.Add("@p6", System.Data.SqlDbType.VarChar).Value = "BRILATOR_VAL";
                        cmd.ExecuteNonQuery();
                    }
                }
                // Close
                conn.Close();
            }
        }

        /// <summary>
        ///  Lagre informasjon om evnt epost i  databasetabell Info.XmlValidering, også angi om postlagt med det samme er 1/0
        /// </summary>
        private static void LoggførEpostProduksjonIDatabaseRad(int xmlValideringId_iDatabase, string epostfilnavn, Boolean postlagtMedDetSamme)
        {
            // Opprette databasetilkoblingen:
            string connString = ObvoNex.Properties.Settings.Default.DbConnectionString;

            // Stores the .eml path on the job row, together with whether the mail was posted at
            // once.
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    string sql = "UPDATE Info.XmlValidering SET [epostmeldingFilnavn] = @p1, [epostmeldingPostlagt] = @p2 WHERE xmlValideringId = @p0";

                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = sql;

                    cmd.Parameters.Add("@p0", System.Data.SqlDbType.Int).Value = xmlValideringId_iDatabase;
                    cmd.Parameters.Add("@p1", System.Data.SqlDbType.VarChar).Value = epostfilnavn;
                    if (postlagtMedDetSamme) cmd.Parameters.Add("@p2", System.Data.SqlDbType.Bit).Value = 1; else cmd.Parameters.Add("@p2", System.Data.SqlDbType.Bit).Value = 0;

                    cmd.ExecuteNonQuery();
                }
                // Close conn
                conn.Close();
            }
        }

        // Sjekker om valideringsfeilen gjelder en ugyldig kodeverdi i et attributt, og finner i så fall attributtnavnet
        private static Boolean ErKodeverdiRelatertFeilmelding(string exceptionMessage, out string funnetAttributtnavn)
        {
            // Recognises the schema message for an attribute whose value fails an enumeration or
            // union type. It returns the text between the quotes after "The '". "The 'kodeNr'
            // attribute is invalid - The value 'X99' is invalid according to its datatype 'String'
            // - The Enumeration constraint failed." gives kodeNr. It matches English message text
            // only; any other message returns false and an empty name.
            string foundAttributeName = "";

            int indStart = 0;
            int indSlutt = 0;

            // Sjekk for å fange opp navnet på attributt med ugyldig kodeverdi:
            if (exceptionMessage.StartsWith("The ") &&
                exceptionMessage.Contains(" attribute is invalid - The value ") &&
                exceptionMessage.Contains(" is invalid according to its datatype ") &&
              (exceptionMessage.Contains(" - The Enumeration constraint failed") ||
                exceptionMessage.Contains("' is not valid according to any of the memberTypes of the union"))
              )
            {
                indStart = exceptionMessage.IndexOf("The '") + 5;
                indSlutt = exceptionMessage.IndexOf("'", indStart);
                foundAttributeName = exceptionMessage.Substring(indStart, indSlutt - indStart);

                funnetAttributtnavn = foundAttributeName;
                
                return true;
            } else
            {
                funnetAttributtnavn = "";
                return false;
            }
        }

        /// <summary>
        /// FINNE EV LOGISK IDENTIFISERENDE ATTRIBUTTVERDI FOR AKTUELT <MELDING><INSTITUSJON><OBJEKTHOLDER .. <ELEMENT>-ELEMENT
        /// </summary>
        private static String FinnLogiskIdentifiserendeAttributtsVerdi(XmlReader theSender, string elementnavnet)
        {
            // Builds a label for the element an error belongs to: the element name, a dot, and its
            // identifying attribute with its value. brilator:Kode with kodeNr K1 gives
            // brilator:Kode.kodeNr='K1'. The prefix is stripped only to choose the attribute, and
            // the label keeps the full name. A missing attribute gives empty quotes.
            string returnValue = null;
            string kortElementnavn;

            // Fjerne prefix til elementnavnet hvis det er tilstede:
            int tmpInt = elementnavnet.LastIndexOf(":");
            // Strips any prefix, so brilator:Episode gives Episode, while a name without a colon
            // stays as it is.
            if (tmpInt == -1) kortElementnavn = elementnavnet; else kortElementnavn = elementnavnet.Substring(tmpInt + 1);

            // Finne attributtet som identifiserer det aktuelle elementet:
            string aktuellAttrNavn = null;

            // Elements mapped to null, and names not listed, have no identifying attribute.
            // Several elements share an attribute name, such as startDatoTid or episodeID.
            switch (kortElementnavn)
            {
                // A
                case "AmbJournal":
                    aktuellAttrNavn = "skadeDatoTid";
                    break;
                case "ApparatFremmote":
                    aktuellAttrNavn = "episodeID"; // NY VERDI, velge en aktuell verdi
                    break;
                case "ArbeidsUlykke":
                    aktuellAttrNavn = "beskrivelse";
                    break;
                case "AvdOpp":
                    aktuellAttrNavn = "avdOppAktivitet";
                    break;
                // B
                case "Barn":
                    aktuellAttrNavn = "barnsAlder"; // 54.0.1 NY VERDI, velge en aktuell verdi
                    break;
                case "Barnevernet":
                    aktuellAttrNavn = "datoRolle";
                    break;
                case "Behandlingsserie":
                    aktuellAttrNavn = "serieID";
                    break;
                case "Behandlingstiltak":
                    aktuellAttrNavn = "behandlingDatoTid";
                    break;
                case "BorSammenMed":
                    aktuellAttrNavn = "borSammenMed"; // NY VERDI, velge en aktuell verdi
                    break;
                // D
                case "Deltaker":
                    aktuellAttrNavn = "deltakerType";
                    break;
                case "Dosebidrag":
                    aktuellAttrNavn = "referansevolumID";
                    break;

                // E
                case "Enhet":
                    aktuellAttrNavn = "enhetID";
                    break;
                case "Episode":
                    aktuellAttrNavn = "episodeID";
                    break;
                // F
                case "Forlop":
                    aktuellAttrNavn = "episodeID"; // NY VERDI, velge en aktuell verdi
                    break;
                case "ForlopHendelse":
                    aktuellAttrNavn = "forlopID"; // NY VERDI, velge en aktuell verdi
                    break;
                // H
                case "Helseperson":
                    aktuellAttrNavn = "rolle";
                    break;
                case "Hendelse":
                    aktuellAttrNavn = "hendelseID";
                    break;
                case "Henvendelse":
                    aktuellAttrNavn = "henvendelseID"; // NY VERDI, velge en aktuell verdi
                    break;
                case "Henvisning":
                    aktuellAttrNavn = "henvID";
                    break;
                case "Henvisningsgrunn":
                    aktuellAttrNavn = "henvisningsgrunnNr";
                    break;
                case "Henvisningsperiode":
                    aktuellAttrNavn = "henvisningsperiodeID";
                    break;
                case "Henvisningstilstand":
                    aktuellAttrNavn = null;
                    break;
                // I
                case "IndividuellPlan":
                    aktuellAttrNavn = "individuellPlanDato";
                    break;
                case "Institusjon":
                    aktuellAttrNavn = "institusjonID";
                    break;
                // K                  
                case "Kalibrering":
                    aktuellAttrNavn = "kalibreringDato";
                    break;

                case "Klage":
                    aktuellAttrNavn = "datoKlage"; // NY VERDI, datoUtfKK er også m.
                    break;
                case "Kode":
                    aktuellAttrNavn = "kodeNr";
                    break;
                case "Kontakt":
                    aktuellAttrNavn = "kontaktType";
                    break;
                case "Kontaktperson":
                    aktuellAttrNavn = "kontPerson";
                    break;
                //M
                case "Maleresultat":
                    aktuellAttrNavn = "maleresultatNr";
                    break;
                case "Maling":
                    aktuellAttrNavn = "malingDatoTid";
                    break;
                case "Medikament":
                    aktuellAttrNavn = "doseDatoTid"; // NY VERDI, velge en aktuell verdi
                    break;
                case "MedisinskStraling":
                    aktuellAttrNavn = "medisinskStralingID";
                    break;
                case "Melding":
                    aktuellAttrNavn = "uttakDato";
                    break;
                case "Objektholder":
                    aktuellAttrNavn = "pasientNr";
                    break;

                case "Observasjon":
                    aktuellAttrNavn = "observasjonDatoTid";
                    break;
                case "Omsorgsperson":
                    aktuellAttrNavn = "datoTidRegistrert";
                    break;
                case "Oppdrag":
                    aktuellAttrNavn = "oppdragID";
                    break;
                case "Oppfolging":
                    aktuellAttrNavn = "oppfolgingType";
                    break;
                case "Pasient":
                    aktuellAttrNavn = "pasientNr";
                    break;
                case "Pasientkontakt":
                    aktuellAttrNavn = "pasientkontaktNr";
                    break;
                case "PasientTilstand":
                    aktuellAttrNavn = null;
                    break;
                case "Permisjon":
                    aktuellAttrNavn = "startDatoTid";
                    break;
                case "Personskade":
                    aktuellAttrNavn = "skadeDatoTid";
                    break;
                case "PlanlagtEpisode":
                    aktuellAttrNavn = "planlagtID";
                    break;
                case "PostOpp":
                    aktuellAttrNavn = "innDatoTid"; // NY VERDI, velge en aktuell verdi
                    break;
                case "ProduktUlykke":
                    aktuellAttrNavn = "produktnavn";
                    break;
                case "Prosedyre":
                    aktuellAttrNavn = "prosNr";
                    break;
                case "PsykiskHelse":
                    aktuellAttrNavn = null;
                    break;
                case "RefEnhet":
                    aktuellAttrNavn = "enhetID";
                    break;
                case "Referansevolum":
                    aktuellAttrNavn = "referansevolumID";
                    break;
                case "Rusmiddel":
                    aktuellAttrNavn = "rusmiddeltype";
                    break;
                case "Russituasjon":
                    aktuellAttrNavn = "kartleggingDatoTid";
                    break;
                case "Samarbeidspart":
                    aktuellAttrNavn = null;
                    break;
                case "SkadestedKropp":
                    aktuellAttrNavn = "skadeKropp";
                    break;
                // S
                case "Slett":
                    aktuellAttrNavn = "slettGUID"; // NY VERDI, velge en aktuell verdi
                    break;
                case "Spesialistvedtak":
                    aktuellAttrNavn = "spesialistvedtakID";
                    break;
                // T
                case "Takst":
                    aktuellAttrNavn = "takstnummer";
                    break;
                case "Terapikilde":
                    aktuellAttrNavn = "kildeform";
                    break;
                case "Tidspunkt":
                    aktuellAttrNavn = "tidspunkt";
                    break;
                case "Tilstand":
                    aktuellAttrNavn = "tilstNr";
                    break;
                case "Tiltak":
                    aktuellAttrNavn = "startDatoTid";
                    break;
                case "TiltakAmk":
                    aktuellAttrNavn = "tiltakID";
                    break;
                case "TiltakBehandling":
                    aktuellAttrNavn = null;
                    break;
                case "Tjeneste":
                    aktuellAttrNavn = "startDatoTid";
                    break;
                case "Trafikkulykke":
                    aktuellAttrNavn = "beskrivelseVeitrafikkskade";
                    break;
                case "Tvang":
                    aktuellAttrNavn = "datoVedtak";
                    break;
                // U
                case "Utfall":
                    aktuellAttrNavn = "typeUtfall";
                    break;
                case "Utsettelse":
                    aktuellAttrNavn = "utsettDato";
                    break;
                case "Utstyr":
                    aktuellAttrNavn = "utstyrID";
                    break;
                case "Utstyrsegenskaper":
                    aktuellAttrNavn = "egenskapType";
                    break;
                case "Utstyrselementer":
                    aktuellAttrNavn = "typeElement";
                    break;
                // V
                case "Verneutstyr":
                    aktuellAttrNavn = "verneutstyr";
                    break;
                case "Vilkar":
                    aktuellAttrNavn = "vilkarType";
                    break;
                // Y
                case "Yrke":
                    aktuellAttrNavn = "yrkeFritekst"; // NY VERDI, velge en aktuell verdi
                    break;
                default:
                    aktuellAttrNavn = null;
                    break;
            }

            // Sette sammen elementnavn, attributtnavn og attributtverdi:
            string returnStr = "";
            try
            {
                // The reader is where the caller left it, back on the attribute for attribute
                // errors, and GetAttribute looks the name up among the owning element's
                // attributes. If the call throws, returnStr stays empty.
                returnStr = aktuellAttrNavn + "='" + theSender.GetAttribute(aktuellAttrNavn) + "'";
            }
            catch
            {
            }

            // returnStr is never null here, so the result always starts with the element name and
            // a dot. With no attribute it ends right after the dot, as in
            // brilator:PasientTilstand.
            if (returnStr != null) returnValue = elementnavnet + "." + returnStr; else returnValue = null;

            return returnValue;
        }
    }
}
