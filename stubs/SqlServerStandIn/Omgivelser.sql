-- Stand-in for SQL Server, used on machines without one: the systems around ObvoNex
-- (Postmottak2, foretak, BRILATORLogg) with seed rows for local runs. T-SQL; the stand-in
-- translates it to SQLite and keeps every database in one file, so the USE lines are only
-- for a real server.

USE Postmottak2;
GO

-- Received submissions. filSti is relative to the repository root (the working folder of a run),
-- with forward slashes: under Mono a relative path with backslashes is not found.
CREATE TABLE dbo.Forsendelse (
    forsendelseId int PRIMARY KEY,
    filSti varchar(500) NULL,
    filNavn varchar(260) NULL,
    opprettetDatoTid datetime2 NULL,
    leveransetypeId int NULL,
    hodemldId int NULL
);
GO

CREATE TABLE dbo.InstMelding (
    instMeldingId int IDENTITY(1,1) PRIMARY KEY,
    forsendelseId int NOT NULL,
    versjon varchar(20) NULL,
    institusjonID varchar(20) NULL,
    fraDatoPeriode date NULL,
    tilDatoPeriode date NULL,
    lopenr varchar(50) NULL
);
GO

-- Contact persons of an institution; typeKontaktperson 1 and 3 are technical contacts.
CREATE TABLE dbo.Kontaktperson (
    kontaktpersonId int IDENTITY(1,1) PRIMARY KEY,
    institusjonID varchar(20) NOT NULL,
    typeKontaktperson int NOT NULL,
    navn varchar(200) NULL,
    telefon varchar(50) NULL,
    epost varchar(200) NULL
);
GO

-- Password for the zip file returned to an institution.
CREATE TABLE dbo.Krypteringsnokkel (
    institusjonID varchar(20) PRIMARY KEY,
    krypteringsnokkel varchar(100) NOT NULL
);
GO

-- One row for the submission: all matching phone numbers comma-joined, e-mails ';'-joined.
CREATE PROCEDURE dbo.presenterKontaktinformasjonOgKrypteringsnokkel
    @forsendelseId int,
    @typeKontaktPersonListe varchar(100)
AS
SELECT STRING_AGG(k.telefon, ',') AS meldTelefon,
       STRING_AGG(k.epost, ';') AS meldEpost,
       MAX(n.krypteringsnokkel) AS krypteringsnokkel
FROM dbo.InstMelding AS im
    INNER JOIN dbo.Kontaktperson AS k ON k.institusjonID = im.institusjonID
    LEFT JOIN dbo.Krypteringsnokkel AS n ON n.institusjonID = im.institusjonID
WHERE im.forsendelseId = @forsendelseId
  AND (@typeKontaktPersonListe IS NULL
       OR CONCAT(',', REPLACE(@typeKontaktPersonListe, ' ', ''), ',') LIKE CONCAT('%,', k.typeKontaktperson, ',%'))
GROUP BY im.forsendelseId;
GO

INSERT INTO dbo.Forsendelse (forsendelseId, filSti, filNavn, opprettetDatoTid, leveransetypeId, hodemldId) VALUES
    (1001, 'eksempler/', 'melding_57_0_1_ord.xml', '2025-01-15 10:15:00', 9, 501),
    (1002, 'eksempler/', 'melding_57_0_1_ord.xml', '2025-01-16 08:30:00', 1, 502),
    (1003, 'eksempler/', 'finnesIkke1003.xml', '2025-01-17 12:00:00', 1, 503);

INSERT INTO dbo.InstMelding (forsendelseId, versjon, institusjonID, fraDatoPeriode, tilDatoPeriode, lopenr) VALUES
    (1001, '57.0.1', '974589095', '2024-12-01', '2024-12-31', '{A1B2C3D4-1001-4E5F-8A9B-0C1D2E3F4A5B}'),
    (1002, '57.0.1', '974589095', '2024-11-01', '2024-11-30', '{A1B2C3D4-1002-4E5F-8A9B-0C1D2E3F4A5B}'),
    (1003, '57.0.1', '974589095', '2024-12-01', '2024-12-31', '{A1B2C3D4-1003-4E5F-8A9B-0C1D2E3F4A5B}');

INSERT INTO dbo.Kontaktperson (institusjonID, typeKontaktperson, navn, telefon, epost) VALUES
    ('974589095', 1, 'Kari Nordmann', '91234567', 'kari.nordmann@testby-sykehus.example'),
    ('974589095', 3, 'Ola Hansen', '47654321', 'ola.hansen@testby-sykehus.example'),
    ('974589095', 2, 'Per Leder', '99887766', 'per.leder@testby-sykehus.example');

INSERT INTO dbo.Krypteringsnokkel (institusjonID, krypteringsnokkel) VALUES
    ('974589095', 'Zip-Testby-2024!');
GO

USE foretak;
GO

CREATE TABLE dbo.Foretakregister (
    KodeVerdi varchar(20) PRIMARY KEY,
    KortBeskrivelse varchar(200) NULL
);
GO

INSERT INTO dbo.Foretakregister (KodeVerdi, KortBeskrivelse) VALUES ('974589095', 'Testby sykehus HF');
GO

USE BRILATORLogg;
GO

CREATE TABLE dbo.ProsessLogg (
    prosessLoggId int IDENTITY(1,1) PRIMARY KEY,
    prosessNavn varchar(100) NULL,
    prosessStatus varchar(50) NULL,
    startDatoTid datetime2 NULL,
    sluttDatoTid datetime2 NULL
);
GO

-- Orders to send a file back through the message server.
CREATE TABLE dbo.MeldingUtParameter (
    meldingUtParameterId int IDENTITY(1,1) PRIMARY KEY,
    prosessLoggId int NOT NULL,
    postmottakId int NULL,
    dataFil varchar(500) NULL,
    meldingsFormat varchar(20) NULL,
    meldingsFunksjonDN varchar(200) NULL,
    meldingsFunksjonV varchar(50) NULL
);
GO
