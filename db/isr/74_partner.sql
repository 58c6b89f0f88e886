-- ISR database: partners (types, legal forms, the extension row, bank relations, contacts, care,
-- CRM numbers), the approval attributes' sector lists, the next review's procedure relations,
-- the track record's partner links and the standpoints' resolutions, with the rows the code
-- looks up by code.

-- Partner types; the ids are IdentifierPartnerType's (1 company, 3 municipality, 4 delicate).
CREATE TABLE RM_PARTNERTYPE (
  IDPARTNERTYPE NUMBER(18) PRIMARY KEY,
  CODE VARCHAR2(50) NOT NULL,
  NAME VARCHAR2(200),
  VALIDFROM DATE NOT NULL,
  VALIDTO DATE NOT NULL
);
INSERT INTO RM_PARTNERTYPE VALUES (1, 'PO', 'Právnická osoba', DATE '2000-01-01', DATE '2999-12-31');
INSERT INTO RM_PARTNERTYPE VALUES (2, 'FO', 'Fyzická osoba', DATE '2000-01-01', DATE '2999-12-31');
INSERT INTO RM_PARTNERTYPE VALUES (3, 'OBEC', 'Obec', DATE '2000-01-01', DATE '2999-12-31');
INSERT INTO RM_PARTNERTYPE VALUES (4, 'CITLIVY', 'Citlivý subjekt', DATE '2000-01-01', DATE '2999-12-31');
INSERT INTO RM_PARTNERTYPE VALUES (5, 'FOP', 'Fyzická osoba podnikatel', DATE '2000-01-01', DATE '2999-12-31');

CREATE TABLE RM_LEGALFORM (
  IDLEGALFORM NUMBER(18) PRIMARY KEY,
  IDPARTNERTYPE NUMBER(18) NOT NULL,
  CODE VARCHAR2(50),
  NAME VARCHAR2(200),
  VALIDFROM DATE NOT NULL,
  VALIDTO DATE NOT NULL
);
INSERT INTO RM_LEGALFORM VALUES (101, 1, 'AS', 'Akciová společnost', DATE '2000-01-01', DATE '2999-12-31');
INSERT INTO RM_LEGALFORM VALUES (102, 1, 'SRO', 'Společnost s ručením omezeným', DATE '2000-01-01', DATE '2999-12-31');
INSERT INTO RM_LEGALFORM VALUES (501, 5, 'OSVC', 'Osoba samostatně výdělečně činná', DATE '2000-01-01', DATE '2999-12-31');

-- The partner's extension row: contact data, identity card, court register, and the bank's
-- staff, industry and region (RM_LIST ids) assigned to the partner.
CREATE TABLE RM_PARTNEREX (
  IDPARTNER NUMBER(18) PRIMARY KEY,
  PHONE VARCHAR2(100),
  MOBILE VARCHAR2(100),
  FAX VARCHAR2(100),
  EMAIL VARCHAR2(200),
  BORNPLACE VARCHAR2(200),
  IDBORNCOUNTRY NUMBER(18),
  IDENTCARD VARCHAR2(50),
  IDENTCARDRELEASEDBY VARCHAR2(200),
  IDENTCARDRELEASEDDATE DATE,
  IDENTCARDVALIDDATE DATE,
  COURTTYPE VARCHAR2(100),
  COURTCITY VARCHAR2(100),
  COURTPORTION VARCHAR2(50),
  COURTENCLOSURE VARCHAR2(50),
  BANKOFFICE VARCHAR2(200),
  POSTALPERSONFIRSTNAME VARCHAR2(100),
  POSTALPERSONSURNAME VARCHAR2(100),
  IDUSERAM NUMBER(18),
  IDUSERCA NUMBER(18),
  IDUSERRM NUMBER(18),
  IDINDUSTRY NUMBER(18),
  IDREGION NUMBER(18)
);

-- The partner's relation to the bank (client, prospect ...).
CREATE TABLE RM_PARTNERBANKRELTYPE (
  IDPARTNERBANKRELTYPE NUMBER(18) PRIMARY KEY,
  CODE VARCHAR2(50) NOT NULL,
  NAME VARCHAR2(200)
);
INSERT INTO RM_PARTNERBANKRELTYPE VALUES (1, 'CLIENT', 'Klient');
INSERT INTO RM_PARTNERBANKRELTYPE VALUES (2, 'PROSPECT', 'Potenciální klient');

CREATE TABLE RM_PARTNERBANKREL (
  IDPARTNERBANKREL NUMBER(18) PRIMARY KEY,
  IDPARTNER NUMBER(18) NOT NULL,
  IDPARTNERBANKRELTYPE NUMBER(18) NOT NULL,
  KEY RM_PARTNERBANKREL_PARTNER (IDPARTNER)
);

-- The partner's contacts as the subject directory hands them over (SD_CONTACTTYPE is the
-- directory's code of the contact), each time-valid; PREFFERED_ISOR marks the one ISOR prefers
-- for its contact type.
CREATE TABLE RM_PARTNERCONTACT (
  IDPARTNERCONTACT NUMBER(18) PRIMARY KEY,
  IDPARTNER NUMBER(18) NOT NULL,
  IDPARTNERCONTACTTYPE NUMBER(18) NOT NULL,
  SD_CONTACTTYPE VARCHAR2(50),
  VALUE VARCHAR2(400),
  PREFFERED_ISOR CHAR(1) DEFAULT 'N',
  VALIDFROM DATE NOT NULL,
  VALIDTO DATE NOT NULL,
  CREATEDBY VARCHAR2(50),
  CREATEDAT DATE,
  LASTLYEDITEDBY VARCHAR2(50),
  LASTLYEDITEDAT DATE,
  KEY RM_PARTNERCONTACT_PARTNER (IDPARTNER)
);
CREATE SEQUENCE RM_PARTNERCONTACT_SEQ START WITH 100000;

-- The bank's people caring for a partner, by care type (e.g. 'PrimaryCare.RiskManager').
CREATE TABLE RM_PARTNERCARE (
  IDPARTNERCARE NUMBER(18) PRIMARY KEY,
  IDPARTNER NUMBER(18) NOT NULL,
  IDUSER NUMBER(18) NOT NULL,
  PARTNERCARETYPE VARCHAR2(100) NOT NULL,
  VALIDFROM DATE NOT NULL,
  VALIDTO DATE NOT NULL
);

-- The operators (RM_LIST items) a covenant may use.
CREATE TABLE RM_COVOPERATOR (
  IDCOVENANT NUMBER(18) NOT NULL,
  IDOPERATOR NUMBER(18) NOT NULL,
  PRIMARY KEY (IDCOVENANT, IDOPERATOR)
);

-- The list groups the approval attributes, the executive summary, the next review and the
-- standpoints read their items from (the disagreement reasons' group id 1024 is the one
-- isrClientStandpoint names).
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (84001, 'C_AA_TRANSATYPE', 'Typ transakce');
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (84002, 'C_AA_INDUSTGROUP', 'Industry group (NACE)');
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (84003, 'C_AA_SECTOR', 'Sektor');
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (84004, 'C_AA_SECTINDUSTRY', 'Obor sektoru');
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (84005, 'C_AA_MARKETPOS', 'Tržní pozice');
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (84006, 'C_AA_FORINFO', 'Pro informaci');
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (84007, 'C_AA_HEATMAP', 'Heat map');
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (84008, 'C_ES_DEPT', 'Útvar');
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (84009, 'C_NRD_CRS', 'Credit risk strategy');
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (84010, 'C_NRD_CNB', 'Klasifikace ČNB');
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (84011, 'STANDPOINTAGREE', 'Souhlas s návrhem');
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (84012, 'RETURNREASON_TYPE', 'Důvod vrácení');
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (84013, 'ANALYZERETURNREASON_TYPE', 'Důvod vrácení posouzení');
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (1024, 'CLIENTDISAGREEREASON', 'Důvod nesouhlasu klienta');
INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, ORDERNUM, VALIDFROM, VALIDTO) VALUES (84101, 84011, 'Y', 'Souhlasím', 'Agree', 1, DATE '2000-01-01', DATE '2999-12-31');
INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, ORDERNUM, VALIDFROM, VALIDTO) VALUES (84102, 84011, 'N', 'Nesouhlasím', 'Disagree', 2, DATE '2000-01-01', DATE '2999-12-31');
INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, ORDERNUM, VALIDFROM, VALIDTO) VALUES (84103, 84011, 'R', 'Vráceno', 'Returned', 3, DATE '2000-01-01', DATE '2999-12-31');

-- Their items: the approval attributes' choices, sectors with their industries (which a nest
-- names too) and these with their NACE groups (ID_SECTORINDUSTRY, which GetSectorIndustries and GetSectorIndustryNaces
-- walk), the executive summary's departments, the ČNB classification of a review, the reasons a
-- standpoint or an analysis is returned, and the client's disagreement reasons with their texts
-- per language (the only names GetDisagreeReasons reads).
INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, ORDERNUM, VALIDFROM, VALIDTO) VALUES
  (94201, 84001, 'NEW', 'Nový obchod', 'New business', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (94202, 84001, 'REFIN', 'Refinancování', 'Refinancing', 2, DATE '2000-01-01', DATE '2999-12-31'),
  (94203, 84001, 'ACQ', 'Akviziční financování', 'Acquisition finance', 3, DATE '2000-01-01', DATE '2999-12-31'),
  (94211, 84005, 'LEADER', 'Lídr trhu', 'Market leader', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (94212, 84005, 'STRONG', 'Silná pozice', 'Strong position', 2, DATE '2000-01-01', DATE '2999-12-31'),
  (94213, 84005, 'WEAK', 'Slabá pozice', 'Weak position', 3, DATE '2000-01-01', DATE '2999-12-31'),
  (94221, 84006, 'BOARD', 'Představenstvo', 'Management board', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (94222, 84006, 'SUPERVISORY', 'Dozorčí rada', 'Supervisory board', 2, DATE '2000-01-01', DATE '2999-12-31'),
  (94231, 84003, 'SEC_IND', 'Průmysl', 'Industry', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (94232, 84003, 'SEC_ENE', 'Energetika a stavebnictví', 'Energy and construction', 2, DATE '2000-01-01', DATE '2999-12-31'),
  (94241, 84004, 'IND_ENG', 'Strojírenství', 'Engineering', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (94242, 84004, 'IND_CHEM', 'Chemie', 'Chemistry', 2, DATE '2000-01-01', DATE '2999-12-31'),
  (94243, 84004, 'IND_ENER', 'Energetika', 'Energy', 3, DATE '2000-01-01', DATE '2999-12-31'),
  (94244, 84004, 'IND_CONS', 'Stavebnictví', 'Construction', 4, DATE '2000-01-01', DATE '2999-12-31'),
  (94251, 84002, 'C28', 'Výroba strojů a zařízení', 'Manufacture of machinery and equipment', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (94252, 84002, 'C20', 'Výroba chemických látek', 'Manufacture of chemicals', 2, DATE '2000-01-01', DATE '2999-12-31'),
  (94253, 84002, 'D35', 'Výroba a rozvod elektřiny, plynu a tepla', 'Electricity, gas and heat supply', 3, DATE '2000-01-01', DATE '2999-12-31'),
  (94254, 84002, 'F41', 'Výstavba budov', 'Construction of buildings', 4, DATE '2000-01-01', DATE '2999-12-31'),
  (94271, 84008, 'KORP', 'Korporátní bankovnictví', 'Corporate banking', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (94272, 84008, 'STRUKT', 'Strukturované financování', 'Structured finance', 2, DATE '2000-01-01', DATE '2999-12-31'),
  (94281, 84010, 'STD', 'Standardní', 'Standard', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (94282, 84010, 'SLED', 'Sledovaná', 'Watch', 2, DATE '2000-01-01', DATE '2999-12-31'),
  (94283, 84010, 'NESTD', 'Nestandardní', 'Substandard', 3, DATE '2000-01-01', DATE '2999-12-31'),
  (94284, 84010, 'POCH', 'Pochybná', 'Doubtful', 4, DATE '2000-01-01', DATE '2999-12-31'),
  (94285, 84010, 'ZTR', 'Ztrátová', 'Loss', 5, DATE '2000-01-01', DATE '2999-12-31'),
  (94291, 84012, 'DATA', 'Chybí podklady', 'Missing documents', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (94292, 84012, 'TERMS', 'Nevhodné podmínky', 'Unsuitable terms', 2, DATE '2000-01-01', DATE '2999-12-31'),
  (94293, 84013, 'ANA_DATA', 'Neúplná analýza', 'Incomplete analysis', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (94294, 84013, 'ANA_RATING', 'Rating nesouhlasí', 'Rating does not match', 2, DATE '2000-01-01', DATE '2999-12-31'),
  (94311, 1024, 'PRICE', 'Cena', 'Price', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (94312, 1024, 'COLLATERAL', 'Zajištění', 'Collateral', 2, DATE '2000-01-01', DATE '2999-12-31');
INSERT INTO ID_SECTORINDUSTRY (IDSECTORINDUSTRY, IDSECTOR, IDINDUSTRY, IDNACE, VALIDFROM, VALIDTO) VALUES
  (94261, 94231, 94241, 94251, DATE '2000-01-01', DATE '2999-12-31'),
  (94262, 94231, 94242, 94252, DATE '2000-01-01', DATE '2999-12-31'),
  (94263, 94232, 94243, 94253, DATE '2000-01-01', DATE '2999-12-31'),
  (94264, 94232, 94244, 94254, DATE '2000-01-01', DATE '2999-12-31');
INSERT INTO RM_LANGUAGETEXT (OBJECTTYPE, ID0, CODELANGUAGE, VALUE, VALIDFROM, VALIDTO) VALUES
  ('LIST', 94311, 'CZ', 'Vysoká cena', DATE '2000-01-01', DATE '2999-12-31'),
  ('LIST', 94311, 'ENG', 'The price is too high', DATE '2000-01-01', DATE '2999-12-31'),
  ('LIST', 94312, 'CZ', 'Požadované zajištění', DATE '2000-01-01', DATE '2999-12-31'),
  ('LIST', 94312, 'ENG', 'The collateral asked for', DATE '2000-01-01', DATE '2999-12-31');

-- The resolutions a standpoint may take.
CREATE TABLE RM_STANDPOINTAGREE (
  CODE VARCHAR2(10) PRIMARY KEY,
  NAME VARCHAR2(200)
);
INSERT INTO RM_STANDPOINTAGREE (CODE, NAME) VALUES ('Y', 'Souhlasím');
INSERT INTO RM_STANDPOINTAGREE (CODE, NAME) VALUES ('N', 'Nesouhlasím');
INSERT INTO RM_STANDPOINTAGREE (CODE, NAME) VALUES ('R', 'Vráceno');

-- The item types of the track record, the standpoints and the requested standpoints (ids the code
-- names; the next review's client review 100301 is in 71_folder.sql).
INSERT INTO RM_DOCUMENTITEMTYPE (IDDOCUMENTITEMTYPE, IDDOCUMENTTYPE, CODE, NAME) VALUES (100701, 7004, 'C_HTR_ITEM', 'History and Track Record Item');
INSERT INTO RM_DOCUMENTITEMTYPE (IDDOCUMENTITEMTYPE, IDDOCUMENTTYPE, CODE, NAME) VALUES (101301, 7003, 'C_STAP_ITEM', 'Stanovisko');
INSERT INTO RM_DOCUMENTITEMTYPE (IDDOCUMENTITEMTYPE, IDDOCUMENTTYPE, CODE, NAME) VALUES (101401, 7007, 'C_RSTA_ITEM', 'Vyžádané stanovisko');

-- The executive summary's document type.
INSERT INTO RM_DOCUMENTTYPE (IDDOCUMENTTYPE, CODE, NAME, VALIDFROM, VALIDTO) VALUES (84001, 'C_EXSUM/001', 'Executive summary', DATE '2000-01-01', DATE '2999-12-31');

