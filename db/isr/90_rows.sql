-- ISR database: the rows that the code looks up by code or by fixed id.

INSERT INTO RM_LANGUAGE (IDLANGUAGE, CODE, NAME) VALUES (1, 'CZ', 'Čeština');
INSERT INTO RM_LANGUAGE (IDLANGUAGE, CODE, NAME) VALUES (2, 'ENG', 'English');

-- The approval attributes' choices for information and of lending policy, and the PAM units (RBCZ
-- is the one a folder's approval attributes take when every partner is in RBCZ's PAM).
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (1, 'APPROVEATTRFORINFO', 'Approval attributes: for information');
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (2, 'APPROVEATTRLENDINGPOLICY', 'Approval attributes: lending policy');
INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (3, 'CorpNWU', 'PAM units');
INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, ORDERNUM, VALIDFROM, VALIDTO) VALUES
  (94101, 1, 'FI_BOARD', 'Představenstvo', 'Management board', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (94102, 1, 'FI_SUPERVISORY', 'Dozorčí rada', 'Supervisory board', 2, DATE '2000-01-01', DATE '2999-12-31'),
  (94111, 2, 'LP_COMPLIANT', 'V souladu s úvěrovou politikou', 'Compliant with the lending policy', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (94112, 2, 'LP_DEVIATION', 'S odchylkou od úvěrové politiky', 'Deviating from the lending policy', 2, DATE '2000-01-01', DATE '2999-12-31'),
  (94121, 3, 'RBCZ', 'PAM v RBCZ', 'PAM in RBCZ', 1, DATE '2000-01-01', DATE '2999-12-31'),
  (94122, 3, 'GROUP', 'PAM ve skupině', 'PAM in the group', 2, DATE '2000-01-01', DATE '2999-12-31');

INSERT INTO RM_USERGROUPTYPE (IDUSERGROUPTYPE, CODE, NAME) VALUES (1, 'ESS_TEAM', 'ESS team');

INSERT INTO RM_RCBPARAM (CODE, NAME, DVALUE) VALUES ('SIEBEL_GO_LIVE', 'Siebel go-live date', DATE '2019-04-01');
INSERT INTO RM_RCBPARAM (CODE, NAME, DVALUE) VALUES ('ENHANCED_GO_LIVE', 'Enhanced go-live date', DATE '2021-01-01');
