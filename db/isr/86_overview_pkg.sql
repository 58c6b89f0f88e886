-- ISR database: the corporate limit package's routines that the limit overview's SQL and the
-- stored-procedure reads of isrLimit call (RM_CorpLimit_pkg: ShowLimit, GetPartnerGravity and
-- GetPartnerRequest; SaveCorpLimitCollPartnerValue as the limit part's package has it).

DELIMITER $$

CREATE PACKAGE RM_CorpLimit_pkg AS
  FUNCTION ShowLimit(aIdDocumentItem NUMBER, aIdDocument NUMBER) RETURN VARCHAR2;
  FUNCTION GetPartnerGravity(aIdPartner NUMBER, aIdDocument NUMBER) RETURN VARCHAR2;
  FUNCTION GetPartnerRequest(aIdPartner NUMBER, aIdDocument NUMBER) RETURN VARCHAR2;
  PROCEDURE SaveCorpLimitCollPartnerValue(aIDCorpLimitCollateral NUMBER, aIDPartner NUMBER, aValue NUMBER(38,10), aUser VARCHAR2);
END$$

CREATE PACKAGE BODY RM_CorpLimit_pkg AS
  -- 'Y' for an item of the overview that is not cancelled, and for a cancelled one whose limit
  -- (LIMIT_UID) stands in an approved document of another round; 'N' otherwise.
  FUNCTION ShowLimit(aIdDocumentItem NUMBER, aIdDocument NUMBER) RETURN VARCHAR2 AS
    lState NUMBER(18);
    lCount NUMBER(18);
  BEGIN
    SELECT MAX(IDDOCUMENTITEMSTATETYPE) INTO lState FROM RM_DOCUMENTITEM
      WHERE IDDOCUMENTITEM = aIdDocumentItem AND IDDOCUMENT = aIdDocument;
    IF lState IS NULL THEN
      RETURN 'N';
    END IF;
    IF lState <> 4 THEN
      RETURN 'Y';
    END IF;
    SELECT COUNT(1) INTO lCount FROM ID_CORPLIMITPROPERTY CP
      JOIN ID_CORPLIMITPROPERTY CP2 ON (CP2.LIMIT_UID = CP.LIMIT_UID)
      JOIN RM_DOCUMENTITEM DI2 ON (DI2.IDDOCUMENTITEM = CP2.IDDOCUMENTITEM)
      JOIN ID_APPROVEDDOCUMENT AD ON (AD.IDDOCUMENT = DI2.IDDOCUMENT)
      WHERE CP.IDDOCUMENTITEM = aIdDocumentItem AND DI2.IDDOCUMENT <> aIdDocument;
    IF lCount > 0 THEN
      RETURN 'Y';
    END IF;
    RETURN 'N';
  END;

  -- The gravest gravity (C_TC_GRAVITY_S above C_TC_GRAVITY_MCH above C_TC_GRAVITY_NI) of the
  -- partner's limits in the overview that are not cancelled, by its name; NULL when none has one.
  FUNCTION GetPartnerGravity(aIdPartner NUMBER, aIdDocument NUMBER) RETURN VARCHAR2 AS
    lName VARCHAR2(400);
  BEGIN
    SELECT SUBSTR(MIN(DECODE(G.CODE, 'C_TC_GRAVITY_S', '1', 'C_TC_GRAVITY_MCH', '2', '3') || G.NAME), 2)
      INTO lName
      FROM RM_DOCUMENTITEM DI
      JOIN ID_CORPLIMITPROPERTY CP ON (CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
      JOIN ID_CORPLIMITPARTNERREL R ON (R.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND R.IDCORPSUBLIMIT IS NULL AND SYSDATE BETWEEN R.VALIDFROM AND R.VALIDTO)
      JOIN RM_LIST G ON (G.IDLIST = CP.IDGRAVITY)
      WHERE DI.IDDOCUMENT = aIdDocument AND DI.IDDOCUMENTITEMSTATETYPE <> 4 AND R.IDPARTNER = aIdPartner;
    RETURN lName;
  END;

  -- The request types (names) of the partner's limits in the overview that are not cancelled,
  -- each once, in list order and joined with ', '; NULL when there are none.
  FUNCTION GetPartnerRequest(aIdPartner NUMBER, aIdDocument NUMBER) RETURN VARCHAR2 AS
    lText VARCHAR2(4000);
  BEGIN
    SELECT GROUP_CONCAT(NAME ORDER BY ORDERNUM, NAME SEPARATOR ', ') INTO lText FROM (
      SELECT DISTINCT L.NAME, L.ORDERNUM
        FROM RM_DOCUMENTITEM DI
        JOIN ID_CORPLIMITPARTNERREL R ON (R.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND R.IDCORPSUBLIMIT IS NULL AND SYSDATE BETWEEN R.VALIDFROM AND R.VALIDTO)
        JOIN ID_REQUESTDESCRIPTION RD ON (RD.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND SYSDATE BETWEEN RD.VALIDFROM AND RD.VALIDTO)
        JOIN RM_LIST L ON (L.IDLIST = RD.IDLIST)
        WHERE DI.IDDOCUMENT = aIdDocument AND DI.IDDOCUMENTITEMSTATETYPE <> 4 AND R.IDPARTNER = aIdPartner) T;
    RETURN lText;
  END;

  -- The part of a collateral of the overview that falls to a partner (held without a limit): the
  -- partner's valid value is closed a second ago and the new one is valid from now.
  PROCEDURE SaveCorpLimitCollPartnerValue(aIDCorpLimitCollateral NUMBER, aIDPartner NUMBER, aValue NUMBER(38,10), aUser VARCHAR2) AS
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
