-- ISR database: the limit overview document (C_OLI/001) and its summaries (isrLimitOverView,
-- isrLimit.RecountSummaryLimit, isrLimit_Data_Stored_Procedures): the item types and list rows the
-- code names by code or fixed id and its own tables. Ids of rows in shared tables: 86000-86999.

-- Document item types of the overview: standard limit (100800, in 56_template.sql), summary limit,
-- limit of a new working unit (NWU) and the NWU's summary, as isrLimit.LimitChange numbers them.
INSERT INTO RM_DOCUMENTITEMTYPE (IDDOCUMENTITEMTYPE, IDDOCUMENTTYPE, CODE, NAME)
  SELECT 100801, MIN(IDDOCUMENTTYPE), 'C_SUMLIM', 'Summary limit' FROM RM_DOCUMENTTYPE WHERE CODE = 'C_OLI/001';
INSERT INTO RM_DOCUMENTITEMTYPE (IDDOCUMENTITEMTYPE, IDDOCUMENTTYPE, CODE, NAME)
  SELECT 100802, MIN(IDDOCUMENTTYPE), 'C_NWULIM', 'NWU limit' FROM RM_DOCUMENTTYPE WHERE CODE = 'C_OLI/001';
INSERT INTO RM_DOCUMENTITEMTYPE (IDDOCUMENTITEMTYPE, IDDOCUMENTTYPE, CODE, NAME)
  SELECT 100803, MIN(IDDOCUMENTTYPE), 'C_NWUSUMLIM', 'NWU summary limit' FROM RM_DOCUMENTTYPE WHERE CODE = 'C_OLI/001';

-- Summary limit types (list group 1008, read by code in the recount); their order by code is the
-- position isrLimitOverView.SUMLIMIT_FX / _INTERNAL / _RISK names.
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (1008, 'CorpSummaryLimitTypes', 'Typy souhrnných limitů');
INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, ORDERNUM, VALIDFROM, VALIDTO) VALUES
  (86001, 1008, 'Internal', 'Internal limit', 'Internal limit', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (86002, 1008, 'FX', 'FX limit', 'FX limit', 2, DATE '2000-01-01', DATE '2999-12-31'),
  (86003, 1008, 'Risk', 'Risk limit', 'Risk limit', 3, DATE '2000-01-01', DATE '2999-12-31');

-- The sections a new overview gets summaries for (RBIGroup is added by CreateRbiLimits).
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (86000, 'CorpLimitSection', 'Sekce limitů');
INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, ORDERNUM, VALIDFROM, VALIDTO)
  SELECT 86011 + S.N, G.IDLISTGROUP, S.CODE, S.CODE, S.CODE, S.N + 1, DATE '2000-01-01', DATE '2999-12-31'
  FROM RM_LISTGROUP G, (SELECT 0 N, 'RBCZ' CODE FROM DUAL UNION ALL SELECT 1, 'RLCZ' FROM DUAL UNION ALL
                        SELECT 2, 'RECZ' FROM DUAL UNION ALL SELECT 3, 'RZBGroup' FROM DUAL) S
  WHERE G.CODE = 'CorpLimitSection';

-- The limit adjustment row's type.
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (86001, 'ADJUST', 'Úprava limitů');
INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, ORDERNUM, VALIDFROM, VALIDTO)
  SELECT 86021, IDLISTGROUP, 'ADJUST', 'Úprava limitu', 'Limit adjustment', 1, DATE '2000-01-01', DATE '2999-12-31'
  FROM RM_LISTGROUP WHERE CODE = 'ADJUST';

-- New working units (list group 1006): an overview may hold limits and summaries per unit.
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (1006, 'CorpLimitNWU', 'Nové pracovní jednotky');
INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, ORDERNUM, VALIDFROM, VALIDTO) VALUES
  (86031, 1006, 'NWU_PRG', 'Praha', 'Prague', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (86032, 1006, 'NWU_BRN', 'Brno', 'Brno', 2, DATE '2000-01-01', DATE '2999-12-31'),
  (86033, 1006, 'NWU_OST', 'Ostrava', 'Ostrava', 3, DATE '2000-01-01', DATE '2999-12-31');

-- Product category 6: the group credit ceiling (GCC) products the overview can leave out.
INSERT INTO ID_PRODUCTCATEGORYTYPE (IDPRODUCTCATEGORYTYPE, CODE, NAME) VALUES (6, 'GCC', 'Group credit ceiling');

-- The legal lending limit (CZK) the RBCZ risk summary is compared with.
INSERT INTO RM_RCBPARAM (CODE, NAME, FVALUE) VALUES ('LEGAL_LENDING_LIMIT', 'Legal lending limit (CZK)', 2500000000);

-- The overview's own: item values valid now, and the ARL coefficient of a product combination.
CREATE VIEW ID_VALUE_VALID AS SELECT * FROM ID_VALUE WHERE SYSDATE BETWEEN VALIDFROM AND VALIDTO;

CREATE TABLE ID_ARLCOEFLIMIT (
  IDARLCOEFLIMIT NUMBER(18) PRIMARY KEY,
  IDPRODUCTRCCG NUMBER(18),
  IDPRODUCTTYPE NUMBER(18),
  IDLIMITTREE NUMBER(18),
  IDPRODUCT NUMBER(18),
  COEFICIENT NUMBER(38,10),
  VALIDFROM DATE NOT NULL,
  VALIDTO DATE NOT NULL
);
-- An FX forward (the catalogue's products, 10_base.sql and 56_template.sql) stays out of the ARL.
INSERT INTO ID_ARLCOEFLIMIT (IDARLCOEFLIMIT, IDPRODUCTRCCG, IDPRODUCTTYPE, IDLIMITTREE, IDPRODUCT, COEFICIENT, VALIDFROM, VALIDTO)
  VALUES (91221, 91012, 91022, 91032, 91044, 0, DATE '2000-01-01', DATE '2999-12-31');

-- The attribute group whose dates give an overview's longest tenor (GetMaxToner), and the flag of
-- the attribute that holds a (sub)limit's maturity.
INSERT INTO ID_LIMATTRGROUPTYPE (IDLIMATTRGROUPTYPE, IDSUPERGROUP, CODE, GROUPNAMECZ, GROUPNAMEENG, ORDERNUM, VALIDFROM, VALIDTO)
  VALUES (86051, 91061, 'C_TC_2001', 'Splatnost', 'Tenor', 1, DATE '2000-01-01', DATE '2999-12-31');
