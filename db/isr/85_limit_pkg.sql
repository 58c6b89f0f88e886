-- ISR database: the packages of the limits of a limit overview. RM_Corporate_pkg clones a limit
-- overview and its limits into a new document (or a limit within its document); RM_CorpLimit_pkg
-- keeps the collateral values of the partners. A SELECT INTO that finds no row raises an error
-- here as Oracle's NO_DATA_FOUND does (MariaDB only warns).

DELIMITER $$

CREATE PACKAGE RM_Corporate_pkg AS
  PROCEDURE CloneLimitOverview(aIdDocumentNew NUMBER(18), aIdDocumentOld NUMBER(18), aNow DATE, aUser VARCHAR2);
  PROCEDURE CloneLimit(aIdDocumentItemNew NUMBER(18), aIdDocumentItemOld NUMBER(18), aIdDocumentNew NUMBER(18), aNow DATE, aUser VARCHAR2);
  PROCEDURE CloneDocumentItemEx(aIdDocumentItemNew NUMBER(18), aIdDocumentItemOld NUMBER(18));
END$$

CREATE PACKAGE BODY RM_Corporate_pkg AS

  -- Copies the rows of aTable that aWhere selects, with all their columns (those other areas add
  -- too): aSet (an UPDATE's SET list over the copies) changes what differs, and the key aKey
  -- takes the next value of aSeq.
  PROCEDURE CopyRows(aTable VARCHAR2, aKey VARCHAR2, aSeq VARCHAR2, aWhere VARCHAR2, aSet VARCHAR2) AS
  BEGIN
    EXECUTE IMMEDIATE 'CREATE TEMPORARY TABLE TMP_CLONE AS SELECT * FROM ' || aTable || ' WHERE ' || aWhere;
    EXECUTE IMMEDIATE 'UPDATE TMP_CLONE SET ' || aSet || ', ' || aKey || ' = NEXTVAL(' || aSeq || ')';
    EXECUTE IMMEDIATE 'INSERT INTO ' || aTable || ' SELECT * FROM TMP_CLONE';
    EXECUTE IMMEDIATE 'DROP TEMPORARY TABLE TMP_CLONE';
  END;

  -- The condition "valid at aNow" and the audit columns of a copy, as SQL text.
  FUNCTION ValidAt(aNow DATE) RETURN VARCHAR2 AS
  BEGIN
    RETURN QUOTE(aNow) || ' BETWEEN VALIDFROM AND VALIDTO';
  END;

  FUNCTION Created(aNow DATE, aUser VARCHAR2) RETURN VARCHAR2 AS
  BEGIN
    RETURN 'CREATEDBY = ' || QUOTE(aUser) || ', CREATEDAT = ' || QUOTE(aNow) || ', LASTLYEDITEDBY = NULL, LASTLYEDITEDAT = NULL';
  END;

  -- The new document of a limit overview (a new approval procedure) gets the overview's valid
  -- collaterals, covenants, the partners' covenant details and the partners' collateral values
  -- held without a limit, each copy pointing to its original (IDCLONEDFROM) so that the limits
  -- cloned after it (CloneLimit) find their collaterals and covenants.
  PROCEDURE CloneLimitOverview(aIdDocumentNew NUMBER(18), aIdDocumentOld NUMBER(18), aNow DATE, aUser VARCHAR2) AS
  BEGIN
    CopyRows('ID_CORPLIMITCOLLATERAL', 'IDCORPLIMITCOLLATERAL', 'ID_CORPLIMITCOLLATERAL_SEQ',
             'IDDOCUMENT = ' || aIdDocumentOld || ' AND ' || ValidAt(aNow),
             'IDCLONEDFROM = IDCORPLIMITCOLLATERAL, IDDOCUMENT = ' || aIdDocumentNew || ', ' || Created(aNow, aUser));
    CopyRows('ID_CORPLIMITCOLLPARTNERREL', 'IDCORPLIMITCOLLPARTNERREL', 'ID_CORPLIMITCOLLPARTNERREL_SEQ',
             'IDDOCUMENTITEM IS NULL AND ' || ValidAt(aNow) || ' AND IDCORPLIMITCOLLATERAL IN (SELECT IDCLONEDFROM FROM ID_CORPLIMITCOLLATERAL WHERE IDDOCUMENT = ' || aIdDocumentNew || ')',
             'IDCORPLIMITCOLLATERAL = (SELECT C.IDCORPLIMITCOLLATERAL FROM ID_CORPLIMITCOLLATERAL C WHERE C.IDCLONEDFROM = TMP_CLONE.IDCORPLIMITCOLLATERAL AND C.IDDOCUMENT = ' || aIdDocumentNew || '), ' || Created(aNow, aUser));
    CopyRows('ID_CORPLIMITCOVENANT', 'IDCORPLIMITCOVENANT', 'ID_CORPLIMITCOVENANT_SEQ',
             'IDDOCUMENT = ' || aIdDocumentOld || ' AND ' || ValidAt(aNow),
             'IDCLONEDFROM = IDCORPLIMITCOVENANT, IDDOCUMENT = ' || aIdDocumentNew || ', ' || Created(aNow, aUser));
    CopyRows('ID_CORPLIMITPARTNERCOVENANT', 'IDCORPLIMITPARTNERCOVENANT', 'ID_CORPLIMITPARTNERCOV_SEQ',
             ValidAt(aNow) || ' AND IDCORPLIMITCOVENANT IN (SELECT IDCLONEDFROM FROM ID_CORPLIMITCOVENANT WHERE IDDOCUMENT = ' || aIdDocumentNew || ')',
             'IDCORPLIMITCOVENANT = (SELECT C.IDCORPLIMITCOVENANT FROM ID_CORPLIMITCOVENANT C WHERE C.IDCLONEDFROM = TMP_CLONE.IDCORPLIMITCOVENANT AND C.IDDOCUMENT = ' || aIdDocumentNew || '), ' || Created(aNow, aUser));
  END;

  -- A copy of a limit (the item aIdDocumentItemNew, already saved in aIdDocumentNew, its
  -- properties copied) gets the limit's terms (ID_CORPLIMITPROPERTY), its valid sublimits,
  -- partners, request types, deviations, forbearance flags and attribute groups with their values
  -- and partners, and its relations to the collaterals and covenants of the overview. A copy in
  -- another document is the next version of the limit and keeps its LIMIT_UID and the sublimits'
  -- SUBLIMIT_UID; its collaterals and covenants are the overview's copies of the originals (see
  -- CloneLimitOverview), and the groups it shares with other limits of the overview (those
  -- without IDDOCUMENTITEM) are copied once for the new document. A copy in the same document is
  -- another limit: it gets new UIDs and shares the originals.
  PROCEDURE CloneLimit(aIdDocumentItemNew NUMBER(18), aIdDocumentItemOld NUMBER(18), aIdDocumentNew NUMBER(18), aNow DATE, aUser VARCHAR2) AS
    lIdDocumentOld NUMBER(18);
    lSame BOOLEAN;
    lCount NUMBER(18);
    lIdGroup NUMBER(18);
    lNew VARCHAR2(40);
    lOld VARCHAR2(40);
    lSublimit VARCHAR2(400);
    lSublimitValid VARCHAR2(400);
    lCollateral VARCHAR2(400);
    lCovenant VARCHAR2(400);
  BEGIN
    SELECT IDDOCUMENT INTO lIdDocumentOld FROM RM_DOCUMENTITEM WHERE IDDOCUMENTITEM = aIdDocumentItemOld;
    IF lIdDocumentOld IS NULL THEN
      SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'ORA-01403: no data found (RM_DOCUMENTITEM)';
    END IF;
    lSame := lIdDocumentOld = aIdDocumentNew;
    lNew := CAST(aIdDocumentItemNew AS CHAR);
    lOld := CAST(aIdDocumentItemOld AS CHAR);

    SELECT COUNT(1) INTO lCount FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = aIdDocumentItemNew;
    IF lCount = 0 THEN
      CREATE TEMPORARY TABLE TMP_CLONELIMIT AS SELECT * FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = aIdDocumentItemOld;
      UPDATE TMP_CLONELIMIT SET IDDOCUMENTITEM = aIdDocumentItemNew;
      IF lSame THEN
        UPDATE TMP_CLONELIMIT SET LIMIT_UID = NEXTVAL(LIMIT_UID_SEQ);
      END IF;
      INSERT INTO ID_CORPLIMITPROPERTY SELECT * FROM TMP_CLONELIMIT;
      DROP TEMPORARY TABLE TMP_CLONELIMIT;
    END IF;

    CopyRows('ID_CORPSUBLIMIT', 'IDCORPSUBLIMIT', 'ID_CORPSUBLIMIT_SEQ',
             'IDDOCUMENTITEM = ' || lOld || ' AND ' || ValidAt(aNow),
             'IDCLONEDFROM = IDCORPSUBLIMIT, IDDOCUMENTITEM = ' || lNew || ', ' || Created(aNow, aUser));
    IF lSame THEN
      UPDATE ID_CORPSUBLIMIT SET SUBLIMIT_UID = NEXTVAL(SUBLIMIT_UID_SEQ) WHERE IDDOCUMENTITEM = aIdDocumentItemNew;
    END IF;
    -- The copy's sublimit of a row's sublimit; rows of sublimits no longer valid are left out.
    lSublimit := 'IDCORPSUBLIMIT = (SELECT S.IDCORPSUBLIMIT FROM ID_CORPSUBLIMIT S WHERE S.IDCLONEDFROM = TMP_CLONE.IDCORPSUBLIMIT AND S.IDDOCUMENTITEM = ' || lNew || ')';
    lSublimitValid := '(IDCORPSUBLIMIT IS NULL OR IDCORPSUBLIMIT IN (SELECT IDCLONEDFROM FROM ID_CORPSUBLIMIT WHERE IDDOCUMENTITEM = ' || lNew || '))';

    CopyRows('ID_CORPLIMITPARTNERREL', 'IDCORPLIMITPARTNERREL', 'ID_CORPLIMITPARTNERREL_SEQ',
             'IDDOCUMENTITEM = ' || lOld || ' AND ' || ValidAt(aNow) || ' AND ' || lSublimitValid,
             'IDCLONEDFROM = IDCORPLIMITPARTNERREL, IDDOCUMENTITEM = ' || lNew || ', ' || lSublimit || ', ' || Created(aNow, aUser));
    CopyRows('ID_REQUESTDESCRIPTION', 'IDREQUESTDESCRIPTION', 'ID_REQUESTDESCRIPTION_SEQ',
             'IDDOCUMENTITEM = ' || lOld || ' AND ' || ValidAt(aNow),
             'IDDOCUMENTITEM = ' || lNew || ', ' || Created(aNow, aUser));
    CopyRows('ID_LPDEVIATION', 'IDLPDEVIATION', 'ID_LPDEVIATION_SEQ',
             'IDDOCUMENTITEM = ' || lOld || ' AND ' || ValidAt(aNow),
             'IDDOCUMENTITEM = ' || lNew || ', ' || Created(aNow, aUser));
    CopyRows('ID_FORBEARANCE', 'IDFORBEARANCE', 'ID_FORBEARANCE_SEQ',
             'IDDOCUMENTITEM = ' || lOld || ' AND ' || ValidAt(aNow),
             'IDDOCUMENTITEM = ' || lNew || ', ' || Created(aNow, aUser));

    -- The limit's own attribute groups, numbered as the copy's groups (item id and counter).
    CopyRows('ID_CORPLIMITATTRGROUP', 'IDCORPLIMITATTRGROUP', 'ID_CORPLIMITATTRGROUP_SEQ',
             'IDDOCUMENTITEM = ' || lOld || ' AND ' || ValidAt(aNow),
             'IDCLONEDFROM = IDCORPLIMITATTRGROUP, IDDOCUMENTITEM = ' || lNew || ', CODE = ' || QUOTE(lNew) || ' || SUBSTR(CODE, ' || (LENGTH(lOld) + 1) || '), ' || Created(aNow, aUser));
    CopyRows('ID_CORPLIMITATTRIBUTE', 'IDCORPLIMITATTRIBUTE', 'ID_CORPLIMITATTRIBUTE_SEQ',
             ValidAt(aNow) || ' AND IDCORPLIMITATTRGROUP IN (SELECT IDCLONEDFROM FROM ID_CORPLIMITATTRGROUP WHERE IDDOCUMENTITEM = ' || lNew || ')',
             'IDCLONEDFROM = IDCORPLIMITATTRIBUTE, IDCORPLIMITATTRGROUP = (SELECT G.IDCORPLIMITATTRGROUP FROM ID_CORPLIMITATTRGROUP G WHERE G.IDCLONEDFROM = TMP_CLONE.IDCORPLIMITATTRGROUP AND G.IDDOCUMENTITEM = ' || lNew || '), ' || Created(aNow, aUser));
    CopyRows('ID_ATTRGROUPPARTNERREL', 'IDATTRGROUPPARTNERREL', 'ID_ATTRGROUPPARTNERREL_SEQ',
             ValidAt(aNow) || ' AND ' || lSublimitValid || ' AND IDCORPLIMITATTRGROUP IN (SELECT IDCLONEDFROM FROM ID_CORPLIMITATTRGROUP WHERE IDDOCUMENTITEM = ' || lNew || ')',
             'IDCORPLIMITATTRGROUP = (SELECT G.IDCORPLIMITATTRGROUP FROM ID_CORPLIMITATTRGROUP G WHERE G.IDCLONEDFROM = TMP_CLONE.IDCORPLIMITATTRGROUP AND G.IDDOCUMENTITEM = ' || lNew || '), '
             || 'IDDOCUMENTITEM = DECODE(IDDOCUMENTITEM, ' || lOld || ', ' || lNew || ', IDDOCUMENTITEM), ' || lSublimit || ', ' || Created(aNow, aUser));

    -- Groups shared with other limits, reached through the limit's partner relations.
    FOR rG IN (SELECT DISTINCT G.IDCORPLIMITATTRGROUP FROM ID_CORPLIMITATTRGROUP G
               JOIN ID_ATTRGROUPPARTNERREL R ON R.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP
               WHERE G.IDDOCUMENTITEM IS NULL AND R.IDDOCUMENTITEM = aIdDocumentItemOld
               AND aNow BETWEEN G.VALIDFROM AND G.VALIDTO AND aNow BETWEEN R.VALIDFROM AND R.VALIDTO) LOOP
      IF lSame THEN
        lIdGroup := rG.IDCORPLIMITATTRGROUP;
      ELSE
        SELECT MIN(G.IDCORPLIMITATTRGROUP) INTO lIdGroup FROM ID_CORPLIMITATTRGROUP G
        JOIN ID_ATTRGROUPPARTNERREL R ON R.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP
        JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENTITEM = R.IDDOCUMENTITEM
        WHERE G.IDCLONEDFROM = rG.IDCORPLIMITATTRGROUP AND DI.IDDOCUMENT = aIdDocumentNew;
        IF lIdGroup IS NULL THEN
          CopyRows('ID_CORPLIMITATTRGROUP', 'IDCORPLIMITATTRGROUP', 'ID_CORPLIMITATTRGROUP_SEQ',
                   'IDCORPLIMITATTRGROUP = ' || rG.IDCORPLIMITATTRGROUP,
                   'IDCLONEDFROM = IDCORPLIMITATTRGROUP, ' || Created(aNow, aUser));
          SELECT MAX(IDCORPLIMITATTRGROUP) INTO lIdGroup FROM ID_CORPLIMITATTRGROUP WHERE IDCLONEDFROM = rG.IDCORPLIMITATTRGROUP;
          CopyRows('ID_CORPLIMITATTRIBUTE', 'IDCORPLIMITATTRIBUTE', 'ID_CORPLIMITATTRIBUTE_SEQ',
                   'IDCORPLIMITATTRGROUP = ' || rG.IDCORPLIMITATTRGROUP || ' AND ' || ValidAt(aNow),
                   'IDCLONEDFROM = IDCORPLIMITATTRIBUTE, IDCORPLIMITATTRGROUP = ' || lIdGroup || ', ' || Created(aNow, aUser));
        END IF;
      END IF;
      CopyRows('ID_ATTRGROUPPARTNERREL', 'IDATTRGROUPPARTNERREL', 'ID_ATTRGROUPPARTNERREL_SEQ',
               'IDCORPLIMITATTRGROUP = ' || rG.IDCORPLIMITATTRGROUP || ' AND IDDOCUMENTITEM = ' || lOld || ' AND ' || ValidAt(aNow),
               'IDCORPLIMITATTRGROUP = ' || lIdGroup || ', IDDOCUMENTITEM = ' || lNew || ', ' || Created(aNow, aUser));
    END LOOP;

    -- Collaterals and covenants: the same ones in the same document, their copies in another.
    IF lSame THEN
      lCollateral := 'IDCORPLIMITCOLLATERAL = IDCORPLIMITCOLLATERAL';
      lCovenant := 'IDCORPLIMITCOVENANT = IDCORPLIMITCOVENANT';
    ELSE
      lCollateral := 'IDCORPLIMITCOLLATERAL = (SELECT C.IDCORPLIMITCOLLATERAL FROM ID_CORPLIMITCOLLATERAL C WHERE C.IDCLONEDFROM = TMP_CLONE.IDCORPLIMITCOLLATERAL AND C.IDDOCUMENT = ' || aIdDocumentNew || ')';
      lCovenant := 'IDCORPLIMITCOVENANT = (SELECT C.IDCORPLIMITCOVENANT FROM ID_CORPLIMITCOVENANT C WHERE C.IDCLONEDFROM = TMP_CLONE.IDCORPLIMITCOVENANT AND C.IDDOCUMENT = ' || aIdDocumentNew || ')';
    END IF;
    CopyRows('ID_CORPLIMITCOLLATERALREL', 'IDCORPLIMITCOLLATERALREL', 'ID_CORPLIMITCOLLATERALREL_SEQ',
             'IDDOCUMENTITEM = ' || lOld || ' AND ' || ValidAt(aNow) || ' AND ' || lSublimitValid
             || ' AND IDCORPLIMITCOLLATERAL IN (SELECT ' || CASE WHEN lSame THEN 'IDCORPLIMITCOLLATERAL' ELSE 'IDCLONEDFROM' END || ' FROM ID_CORPLIMITCOLLATERAL WHERE IDDOCUMENT = ' || aIdDocumentNew || ' AND ' || ValidAt(aNow) || ')',
             'IDCLONEDFROM = IDCORPLIMITCOLLATERALREL, IDDOCUMENTITEM = ' || lNew || ', ' || lSublimit || ', ' || lCollateral || ', ' || Created(aNow, aUser));
    CopyRows('ID_CORPLIMITCOLLPARTNERREL', 'IDCORPLIMITCOLLPARTNERREL', 'ID_CORPLIMITCOLLPARTNERREL_SEQ',
             'IDDOCUMENTITEM = ' || lOld || ' AND ' || ValidAt(aNow) || ' AND ' || lSublimitValid
             || ' AND (IDCORPLIMITCOLLATERAL IS NULL OR IDCORPLIMITCOLLATERAL IN (SELECT ' || CASE WHEN lSame THEN 'IDCORPLIMITCOLLATERAL' ELSE 'IDCLONEDFROM' END || ' FROM ID_CORPLIMITCOLLATERAL WHERE IDDOCUMENT = ' || aIdDocumentNew || ' AND ' || ValidAt(aNow) || '))',
             'IDDOCUMENTITEM = ' || lNew || ', ' || lSublimit || ', ' || lCollateral || ', ' || Created(aNow, aUser));
    CopyRows('ID_COVENANTPARTNERREL', 'IDCOVENANTPARTNERREL', 'ID_COVENANTPARTNERREL_SEQ',
             'IDDOCUMENTITEM = ' || lOld || ' AND ' || ValidAt(aNow)
             || ' AND IDCORPLIMITCOVENANT IN (SELECT ' || CASE WHEN lSame THEN 'IDCORPLIMITCOVENANT' ELSE 'IDCLONEDFROM' END || ' FROM ID_CORPLIMITCOVENANT WHERE IDDOCUMENT = ' || aIdDocumentNew || ' AND ' || ValidAt(aNow) || ')',
             'IDCLONEDFROM = IDCOVENANTPARTNERREL, IDDOCUMENTITEM = ' || lNew || ', ' || lCovenant || ', ' || Created(aNow, aUser));
  END;

  -- The item's extension row, copied to the new item when it has none yet.
  PROCEDURE CloneDocumentItemEx(aIdDocumentItemNew NUMBER(18), aIdDocumentItemOld NUMBER(18)) AS
    lCount NUMBER(18);
  BEGIN
    SELECT COUNT(1) INTO lCount FROM RM_DOCUMENTITEMEX WHERE IDDOCUMENTITEM = aIdDocumentItemNew;
    IF lCount = 0 THEN
      CREATE TEMPORARY TABLE TMP_CLONEITEMEX AS SELECT * FROM RM_DOCUMENTITEMEX WHERE IDDOCUMENTITEM = aIdDocumentItemOld;
      UPDATE TMP_CLONEITEMEX SET IDDOCUMENTITEM = aIdDocumentItemNew;
      INSERT INTO RM_DOCUMENTITEMEX SELECT * FROM TMP_CLONEITEMEX;
      DROP TEMPORARY TABLE TMP_CLONEITEMEX;
    END IF;
  END;
END$$

CREATE PACKAGE RM_CorpLimit_pkg AS
  PROCEDURE SaveCorpLimitCollPartnerValue(aIDCorpLimitCollateral NUMBER(18), aIDPartner NUMBER(18), aValue NUMBER(38,10), aUser VARCHAR2);
END$$

CREATE PACKAGE BODY RM_CorpLimit_pkg AS

  -- The part of a collateral of the overview that falls to a partner (held without a limit): the
  -- partner's valid value is closed a second ago and the new one is valid from now.
  PROCEDURE SaveCorpLimitCollPartnerValue(aIDCorpLimitCollateral NUMBER(18), aIDPartner NUMBER(18), aValue NUMBER(38,10), aUser VARCHAR2) AS
    lNow DATE;
  BEGIN
    lNow := SYSDATE;
    UPDATE ID_CORPLIMITCOLLPARTNERREL SET VALIDTO = lNow - INTERVAL 1 SECOND, LASTLYEDITEDBY = aUser, LASTLYEDITEDAT = lNow
    WHERE IDCORPLIMITCOLLATERAL = aIDCorpLimitCollateral AND IDPARTNER = aIDPartner AND IDDOCUMENTITEM IS NULL
    AND lNow BETWEEN VALIDFROM AND VALIDTO;
    INSERT INTO ID_CORPLIMITCOLLPARTNERREL (IDCORPLIMITCOLLPARTNERREL, IDCORPLIMITCOLLATERAL, IDPARTNER, VALUE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
    VALUES (ID_CORPLIMITCOLLPARTNERREL_SEQ.NEXTVAL, aIDCorpLimitCollateral, aIDPartner, aValue, lNow, DATE '2999-12-31', aUser, lNow);
  END;
END$$

DELIMITER ;
