-- ISR database: the corporate limit package's routines that the limit overview's SQL and the
-- stored-procedure reads of isrLimit call (RM_CorpLimit_pkg: ShowLimit, GetPartnerGravity and
-- GetPartnerRequest; SaveCorpLimitCollPartnerValue as the limit part's package has it).

DELIMITER $$

CREATE PACKAGE RM_CorpLimit_pkg AS
  FUNCTION ShowLimit(aIdDocumentItem NUMBER, aIdDocument NUMBER) RETURN VARCHAR2;
  FUNCTION GetPartnerGravity(aIdPartner NUMBER, aIdDocument NUMBER) RETURN VARCHAR2;
  FUNCTION GetPartnerRequest(aIdPartner NUMBER, aIdDocument NUMBER) RETURN VARCHAR2;
  PROCEDURE SaveCorpLimitCollPartnerValue(aIDCorpLimitCollateral NUMBER(18), aIDPartner NUMBER(18), aValue NUMBER(38,10), aUser VARCHAR2);
  FUNCTION GetCollateralLimitsCZ(aIdCollateral NUMBER) RETURN VARCHAR2;
  FUNCTION GetCollateralLimitsENG(aIdCollateral NUMBER) RETURN VARCHAR2;
  PROCEDURE GetCollateralLimitsCZExt(aIdCollateral NUMBER);
  PROCEDURE GetCollateralLimitsENGExt(aIdCollateral NUMBER);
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

  -- The limits (and sublimits) the collateral is related to now and that are not cancelled, in
  -- the order of the limit overview: the limit's name (else its product's name in the language)
  -- and the sublimit's name after a dash.
  PROCEDURE CollateralLimits(aIdCollateral NUMBER, aEnglish VARCHAR2) AS
  BEGIN
    SELECT DI.IDDOCUMENTITEM, R.IDCORPSUBLIMIT,
           NVL(CP.LIMITNAME, DECODE(aEnglish, 'Y', P.NAMEENG, P.NAME)) || NVL2(S.NAME, ' - ' || S.NAME, NULL) AS LIMITNAME,
           C.CODE AS CURRENCY, NVL2(S.IDCORPSUBLIMIT, S.NEW, V.NUMERICVALUE) AS VALUE
      FROM ID_CORPLIMITCOLLATERALREL R
      JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENTITEM = R.IDDOCUMENTITEM
      JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
      LEFT JOIN RM_LIST P ON P.IDLIST = CP.IDPRODUCT
      LEFT JOIN ID_CORPSUBLIMIT S ON S.IDCORPSUBLIMIT = R.IDCORPSUBLIMIT
      LEFT JOIN RM_CURRENCY C ON C.IDCURRENCY = NVL2(S.IDCORPSUBLIMIT, S.IDCURRENCY, CP.IDLIMITCURRENCY)
      LEFT JOIN ID_VALUE V ON V.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND SYSDATE BETWEEN V.VALIDFROM AND V.VALIDTO
        AND V.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWCZK')
      WHERE R.IDCORPLIMITCOLLATERAL = aIdCollateral AND SYSDATE BETWEEN R.VALIDFROM AND R.VALIDTO
        AND NVL(DI.IDDOCUMENTITEMSTATETYPE, 0) <> 4
      ORDER BY DI.ORDERNUM, DI.IDDOCUMENTITEM, S.ORDERNUM;
  END;

  FUNCTION CollateralLimitsText(aIdCollateral NUMBER, aEnglish VARCHAR2) RETURN VARCHAR2 AS
    lText VARCHAR2(4000);
  BEGIN
    SELECT GROUP_CONCAT(NVL(CP.LIMITNAME, DECODE(aEnglish, 'Y', P.NAMEENG, P.NAME)) || NVL2(S.NAME, ' - ' || S.NAME, NULL)
             ORDER BY DI.ORDERNUM, DI.IDDOCUMENTITEM, S.ORDERNUM SEPARATOR ', ')
      INTO lText
      FROM ID_CORPLIMITCOLLATERALREL R
      JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENTITEM = R.IDDOCUMENTITEM
      JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
      LEFT JOIN RM_LIST P ON P.IDLIST = CP.IDPRODUCT
      LEFT JOIN ID_CORPSUBLIMIT S ON S.IDCORPSUBLIMIT = R.IDCORPSUBLIMIT
      WHERE R.IDCORPLIMITCOLLATERAL = aIdCollateral AND SYSDATE BETWEEN R.VALIDFROM AND R.VALIDTO
        AND NVL(DI.IDDOCUMENTITEMSTATETYPE, 0) <> 4;
    RETURN lText;
  END;

  FUNCTION GetCollateralLimitsCZ(aIdCollateral NUMBER) RETURN VARCHAR2 AS
  BEGIN
    RETURN CollateralLimitsText(aIdCollateral, 'N');
  END;

  FUNCTION GetCollateralLimitsENG(aIdCollateral NUMBER) RETURN VARCHAR2 AS
  BEGIN
    RETURN CollateralLimitsText(aIdCollateral, 'Y');
  END;

  -- The same limits as rows (the ref cursor aLimits of the callers): IDDOCUMENTITEM,
  -- IDCORPSUBLIMIT, LIMITNAME, CURRENCY and VALUE (the sublimit's, else the limit's new amount).
  PROCEDURE GetCollateralLimitsCZExt(aIdCollateral NUMBER) AS
  BEGIN
    CollateralLimits(aIdCollateral, 'N');
  END;

  PROCEDURE GetCollateralLimitsENGExt(aIdCollateral NUMBER) AS
  BEGIN
    CollateralLimits(aIdCollateral, 'Y');
  END;
END$$

DELIMITER ;
