-- ObvoNex' own tables in the Info database (T-SQL, SQL Server).
-- Also run by the SQL Server stand-in (stubs/SqlServerStandIn), used on machines without one,
-- which translates this script to SQLite when it creates its database file.

CREATE SCHEMA Info;
GO

-- One row per validation job: created at start (forsendelseId, startDatoTid), updated at the end.
CREATE TABLE Info.XmlValidering (
    xmlValideringId int IDENTITY(1,1) PRIMARY KEY,
    forsendelseId int NULL,
    startDatoTid datetime2 NULL,
    sluttDatoTid datetime2 NULL,
    erValidert bit NULL,
    antallFeil int NULL,
    antallAdvarsler int NULL,
    resultatXmlFil varbinary(max) NULL,
    antallObjektholderElementer int NULL,
    antallPasientElementer int NULL,
    antallHenvisningsperiodeElementer int NULL,
    antallHenvisningElementer int NULL,
    antallPlanlagtEpisodeElementer int NULL,
    antallEpisodeElementer int NULL,
    antallKodeElementer int NULL,
    antallRussituasjonElementer int NULL,
    antallPersonskadeElementer int NULL,
    antallHendelseElementer int NULL,
    epostmeldingTil varchar(max) NULL,
    erValidertMedUnntakAvKodeverdier bit NULL,
    antallIkkeKodeverdiRelaterteFeil int NULL,
    antallKodeverdiValideringsfeilIgnorert_dataAarFoerCodingSchemePeriode int NULL,
    antallValideringsfeilIgnorert_ihhtOvrigeParameterSettinger int NULL,
    antallVedtaksmeldingVedtak int NULL,
    antallForlopElementer int NULL,
    xmlUtfilnavn varchar(500) NULL,
    zipUtfilnavn varchar(500) NULL,
    valideringsjobbUnntaksmelding varchar(max) NULL,
    epostmeldingFilnavn varchar(500) NULL,
    epostmeldingPostlagt bit NULL
);
GO

-- One row per kept validation error, written with SqlBulkCopy.
CREATE TABLE Info.XmlValideringFeilmelding (
    xmlValideringFeilmeldingId int IDENTITY(1,1) PRIMARY KEY,
    xmlValideringId int NOT NULL,
    xmlValideringSeverity varchar(20) NOT NULL,
    linje int NOT NULL,
    posisjon bigint NOT NULL,
    melding varchar(max) NULL,
    xmlElement varchar(400) NULL,
    stiInfo varchar(max) NULL,
    institusjonID varchar(100) NULL,
    pasientNr varchar(100) NULL,
    henvisningsperiodeID varchar(100) NULL,
    henvisningsperiodeAnsienDato datetime2 NULL,
    henvisningID varchar(100) NULL,
    henvisningMottaksDato datetime2 NULL,
    planlagtEpisodeID varchar(100) NULL,
    episodeID varchar(100) NULL,
    episodeInnDatoTid datetime2 NULL,
    episodeUtDatoTid datetime2 NULL,
    erKodeverdiRelatertFeil bit NULL,
    attributtnavnForKodeVerdiRelatertFeilmelding varchar(400) NULL,
    kjennetegn varchar(400) NULL
);
GO

-- Errors of a job grouped by element and message.
CREATE TABLE Info.XmlValideringFeilAggregert (
    xmlValideringFeilAggregertId int IDENTITY(1,1) PRIMARY KEY,
    xmlValideringId int NOT NULL,
    erKodeverdiRelatertFeil bit NULL,
    klasse varchar(400) NULL,
    feilmelding varchar(max) NULL,
    antallFeil int NULL
);
GO
