-- ISR database: the collateral sheet (isrCollateralSheet, isrCollateralSheetNew) and the mapping of
-- collateral-register cards onto the sheet's collaterals (isrCollateralKZ).
--
-- Own tables: the register mapping (ID_KZCOLLMAP, ID_KZCOLLATTRDEF, ID_KZCOLLATTRCOND,
-- ID_KZTYPECODE) and the differences found by RM_Corporate_pkg.CompareCS (ID_CSDIFF).

-- A card type of the register (KZ_KODTYPU) maps onto the collateral types (list group
-- C_TC_COLLATERALTYPE) a collateral of that card may have.
CREATE TABLE ID_KZCOLLMAP (
  IDKZCOLLMAP NUMBER(18) PRIMARY KEY,
  KZ_KODTYPU VARCHAR2(50) NOT NULL,
  IDCOLLATERALTYPE NUMBER(18) NOT NULL,
  VALIDFROM DATE NOT NULL,
  VALIDTO DATE NOT NULL
);

-- For a card type and an attribute control (ID_CORPCOLLATTRCONTROL), the list item the attribute
-- takes by default (IDLISTENABLED) ...
CREATE TABLE ID_KZCOLLATTRDEF (
  IDKZCOLLATTRDEF NUMBER(18) PRIMARY KEY,
  KZ_KODTYPU VARCHAR2(50) NOT NULL,
  IDCOLLATTRCONTROL NUMBER(18) NOT NULL,
  IDLISTENABLED NUMBER(18),
  VALIDFROM DATE NOT NULL,
  VALIDTO DATE NOT NULL
);

-- ... and the list items the attribute's list is reduced to.
CREATE TABLE ID_KZCOLLATTRCOND (
  IDKZCOLLATTRCOND NUMBER(18) PRIMARY KEY,
  KZ_KODTYPU VARCHAR2(50) NOT NULL,
  IDCOLLATTRCONTROL NUMBER(18) NOT NULL,
  IDLISTENABLED NUMBER(18) NOT NULL,
  VALIDFROM DATE NOT NULL,
  VALIDTO DATE NOT NULL
);

-- What RM_Corporate_pkg.CompareCS found changed in a limit overview (IDDOCUMENT) against the
-- previous approved one: a limit (IDDOCUMENTITEM), a sublimit (IDCORPSUBLIMIT), a collateral
-- (IDCORPLIMITCOLLATERAL), or a relation (a limit, its sublimit if any, and a collateral).
CREATE TABLE ID_CSDIFF (
  IDCSDIFF NUMBER(18) PRIMARY KEY,
  IDDOCUMENT NUMBER(18) NOT NULL,
  IDDOCUMENTITEM NUMBER(18),
  IDCORPSUBLIMIT NUMBER(18),
  IDCORPLIMITCOLLATERAL NUMBER(18),
  CREATEDAT DATE
);
CREATE INDEX ID_CSDIFF_DOC ON ID_CSDIFF (IDDOCUMENT);
CREATE SEQUENCE ID_CSDIFF_SEQ START WITH 100000;

-- Relations between document items (a limit item and a collateral item) by type.
INSERT INTO RM_DOCITEMRELATIONSHIPTYPE (IDDOCITEMRELATIONSHIPTYPE, CODE, NAME) VALUES (87001, 'LIMIT-COLLATERAL', 'Limit - kolaterál');

-- The values of document items valid now.
CREATE OR REPLACE VIEW ID_VALUE_VALID AS SELECT * FROM ID_VALUE WHERE SYSDATE BETWEEN VALIDFROM AND VALIDTO;

-- The other collateral types (in the group the limit part starts) and the lists the register's
-- card fields map onto.
INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, ORDERNUM, VALIDFROM, VALIDTO) VALUES
  (87003, (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = 'C_TC_COLLATERALTYPE'), 'C_TC_COL05', 'Ručení', 'Guarantee by a guarantor', 5, DATE '2000-01-01', DATE '2999-12-31'),
  (87004, (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = 'C_TC_COLLATERALTYPE'), 'C_TC_COL07', 'Bankovní záruka', 'Bank guarantee', 7, DATE '2000-01-01', DATE '2999-12-31'),
  (87005, (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = 'C_TC_COLLATERALTYPE'), 'C_TC_COL11', 'Akreditiv', 'Letter of credit', 11, DATE '2000-01-01', DATE '2999-12-31'),
  (87006, (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = 'C_TC_COLLATERALTYPE'), 'C_TC_COL23', 'Ostatní zajištění', 'Other collateral', 23, DATE '2000-01-01', DATE '2999-12-31');
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (87002, 'C_TC_COLL_LAW', 'Právo ručení');
INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, ORDERNUM, VALIDFROM, VALIDTO) VALUES
  (87011, 87002, 'C_TC_COLLW1', 'České právo', 'Czech law', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (87012, 87002, 'C_TC_COLLW2', 'Zahraniční právo', 'Foreign law', 2, DATE '2000-01-01', DATE '2999-12-31');
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (87003, 'C_TC_COLL_GUALIMIT', 'Limit závazků ručitele');
INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, ORDERNUM, VALIDFROM, VALIDTO) VALUES
  (87021, 87003, 'C_TC_COLGL1', 'Bez limitu', 'No limit', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (87022, 87003, 'C_TC_COLGL2', 'Minimální', 'Minimum', 2, DATE '2000-01-01', DATE '2999-12-31'),
  (87023, 87003, 'C_TC_COLGL3', 'Maximální', 'Maximum', 3, DATE '2000-01-01', DATE '2999-12-31');

-- The register's card types: ručení (guarantee by a person), směnka (promissory note), bankovní
-- záruka (bank guarantee) and nemovitost (real estate), and the collateral types each maps onto (a
-- real estate card maps onto none, so it takes the code's fallback, other collateral).
INSERT INTO ID_KZTYPECODE (KZTYPECODE, KZTYPENAME, PRINTCODE) VALUES
  ('10101', 'Nemovitost', 'RE'),
  ('10201', 'Ručení', 'GUA'),
  ('10202', 'Směnka', 'PN'),
  ('10203', 'Bankovní záruka', 'BG');
INSERT INTO ID_KZCOLLMAP (IDKZCOLLMAP, KZ_KODTYPU, IDCOLLATERALTYPE, VALIDFROM, VALIDTO) VALUES
  (87002, '10201', 87003, DATE '2000-01-01', DATE '2999-12-31'),
  (87003, '10202', 85072, DATE '2000-01-01', DATE '2999-12-31'),
  (87004, '10202', 87003, DATE '2000-01-01', DATE '2999-12-31'),
  (87005, '10203', 87004, DATE '2000-01-01', DATE '2999-12-31');

-- The attribute controls of the guarantee (C_TC_COL05): guarantor, law, limit of the guarantor's
-- obligations, amount and the description; the law of a guarantee card is Czech by default and
-- may be Czech or foreign.
INSERT INTO ID_CORPCOLLATTRCONTROL (IDCORPCOLLATTRCONTROL, IDCOLLATERALTYPE, COLUMNNAME, DATATYPE, KZ_FROM, ORDERNUM, VALIDFROM, VALIDTO) VALUES
  (87001, 87003, 'SUBJECT2', 'PARTNER', 'Ruceni.Rucitel', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (87002, 87003, 'IDLIST1', 'LIST', 'Ruceni.Pravo', 2, DATE '2000-01-01', DATE '2999-12-31'),
  (87003, 87003, 'IDLIST3', 'LIST', 'Ruceni.LimitZavazkuRucitele', 3, DATE '2000-01-01', DATE '2999-12-31'),
  (87004, 87003, 'NUM1', 'NUMBER', 'Ruceni.Castka', 4, DATE '2000-01-01', DATE '2999-12-31'),
  (87005, 87003, 'NOTE', 'TEXT', 'Popis', 5, DATE '2000-01-01', DATE '2999-12-31');
INSERT INTO ID_KZCOLLATTRDEF (IDKZCOLLATTRDEF, KZ_KODTYPU, IDCOLLATTRCONTROL, IDLISTENABLED, VALIDFROM, VALIDTO) VALUES
  (87001, '10201', 87002, 87011, DATE '2000-01-01', DATE '2999-12-31');
INSERT INTO ID_KZCOLLATTRCOND (IDKZCOLLATTRCOND, KZ_KODTYPU, IDCOLLATTRCONTROL, IDLISTENABLED, VALIDFROM, VALIDTO) VALUES
  (87001, '10201', 87002, 87011, DATE '2000-01-01', DATE '2999-12-31'),
  (87002, '10201', 87002, 87012, DATE '2000-01-01', DATE '2999-12-31');
