/*
 * Stores one validation problem as a plain mutable record: two integer positions, message and
 * severity text, the element and its path, several identifying strings, and a flag with an
 * attribute name for code-value related errors. Callers set and read the properties directly.
 */
namespace ObvoNex
{
    class ValidationError
    {
        public int exceptionLineNumber { get; set; }
        public int exceptionPositionNumber { get; set; }
        public string exceptionMessage { get; set; }
        public string exceptionSeverity { get; set; }
        public string xmlElement { get; set; }
        public string kjennetegn { get; set; }
        public string elementStiInfo { get; set; }
        public string institusjonID { get; set; }
        public string pasientNr { get; set; }
        public string henvisningsperiodeID { get; set; }
        /// <summary>
        /// Dates and date-times are held as strings, so assigning them involves no parsing or
        /// format check.
        /// </summary>
        public string henvisningsperiodeAnsienDato { get; set; }
        public string henvisningID { get; set; }
        public string henvisningMottaksDato { get; set; }
        public string planlagtEpisodeID { get; set; }
        public string episodeID { get; set; }
        public string episodeInnDatoTid { get; set; }
        public string episodeUtDatoTid { get; set; }


        public bool erKodeverdiRelatertFeil { get; set; }
        public string attributtnavnForKodeVerdiRelatertFeilmelding { get; set; }

    }
}
