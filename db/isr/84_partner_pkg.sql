-- ISR database: the partner package (a partner's display name and CRM party number) and the
-- document package's functions (a document's state code, a requested standpoint's respondents)
-- that the SQL of src calls. Each package is one object: other parts that need more of it add
-- their functions here.

DELIMITER $$

CREATE OR REPLACE PACKAGE RM_Partner_pkg AS
  FUNCTION GetDisplayName(aIdPartner NUMBER, aWithIdent VARCHAR2) RETURN VARCHAR2;
  FUNCTION GetPartnerSiebel(aIdPartner NUMBER) RETURN VARCHAR2;
END$$

CREATE OR REPLACE PACKAGE BODY RM_Partner_pkg AS
  -- The partner's name: a legal person (type 1 or 3, or type 4 whose second type is 1 or 3) by its
  -- name, a natural person by surname and first name; with aWithIdent 'Y' followed by its
  -- identification number in brackets. NULL for an unknown partner.
  FUNCTION GetDisplayName(aIdPartner NUMBER, aWithIdent VARCHAR2) RETURN VARCHAR2 AS
    lName VARCHAR2(400);
    lIdent VARCHAR2(50);
  BEGIN
    SELECT MAX(CASE WHEN IDPARTNERTYPE IN (1, 3) OR IDPARTNERTYPE = 4 AND IDPARTNERTYPE2 IN (1, 3) THEN NAME ELSE SURNAME || ' ' || FIRSTNAME1 END),
           MAX(CASE WHEN IDPARTNERTYPE IN (1, 3) OR IDPARTNERTYPE = 4 AND IDPARTNERTYPE2 IN (1, 3) THEN IDENTNUMBER ELSE IDENTIFICATIONNUMBER END)
      INTO lName, lIdent FROM RM_PARTNER WHERE IDPARTNER = aIdPartner;
    IF aWithIdent = 'Y' AND lIdent IS NOT NULL THEN
      RETURN lName || ' (' || lIdent || ')';
    END IF;
    RETURN lName;
  END;

  -- The partner's party number in the CRM (Siebel) valid now; NULL when it has none.
  FUNCTION GetPartnerSiebel(aIdPartner NUMBER) RETURN VARCHAR2 AS
    lNumber VARCHAR2(50);
  BEGIN
    SELECT MAX(SIEBELNUMBER) INTO lNumber FROM RM_PARTNERSIEBEL
      WHERE IDPARTNER = aIdPartner AND SYSDATE BETWEEN VALIDFROM AND VALIDTO;
    RETURN lNumber;
  END;
END$$

CREATE OR REPLACE PACKAGE RM_Document_pkg AS
  FUNCTION GetDocumentStateCode(aIdDocument NUMBER) RETURN VARCHAR2;
  FUNCTION GetStandpointRespondentNames(aIdDocumentItem NUMBER, aMaxLength NUMBER, aDate DATE) RETURN VARCHAR2;
END$$

CREATE OR REPLACE PACKAGE BODY RM_Document_pkg AS
  -- The code of the document's state; NULL for an unknown document.
  FUNCTION GetDocumentStateCode(aIdDocument NUMBER) RETURN VARCHAR2 AS
    lCode VARCHAR2(50);
  BEGIN
    SELECT MAX(DST.CODE) INTO lCode FROM RM_DOCUMENT D
      JOIN RM_DOCUMENTSTATETYPE DST ON (DST.IDDOCUMENTSTATETYPE = D.IDDOCUMENTSTATETYPE)
      WHERE D.IDDOCUMENT = aIdDocument;
    RETURN lCode;
  END;

  -- The users a requested standpoint (the item or an earlier or later version of it) is addressed
  -- to at the date (RM_FOLDERUSER of type 3), as 'surname first name' by surname, joined by
  -- commas; longer than aMaxLength characters, the text is cut and ends in '...'.
  FUNCTION GetStandpointRespondentNames(aIdDocumentItem NUMBER, aMaxLength NUMBER, aDate DATE) RETURN VARCHAR2 AS
    lNames VARCHAR2(4000);
  BEGIN
    SELECT GROUP_CONCAT(DISTINCT U.SURNAME || ' ' || U.FIRSTNAME ORDER BY U.SURNAME, U.FIRSTNAME SEPARATOR ', ') INTO lNames
      FROM RM_FOLDERUSER FU JOIN RM_USER U ON (U.IDUSER = FU.IDUSER)
      WHERE FU.IDFOLDERUSERTYPE = 3 AND aDate BETWEEN FU.VALIDFROM AND FU.VALIDTO
        AND FU.IDDOCUMENTITEM IN (
          WITH RECURSIVE LATER (ID) AS (
            SELECT aIdDocumentItem FROM DUAL
            UNION SELECT DI.IDDOCUMENTITEM FROM RM_DOCUMENTITEM DI JOIN LATER L ON (DI.IDDOCUMENTITEMCLONEDFROM = L.ID)),
          EARLIER (ID) AS (
            SELECT aIdDocumentItem FROM DUAL
            UNION SELECT DI.IDDOCUMENTITEMCLONEDFROM FROM RM_DOCUMENTITEM DI JOIN EARLIER E ON (DI.IDDOCUMENTITEM = E.ID) WHERE DI.IDDOCUMENTITEMCLONEDFROM IS NOT NULL)
          SELECT ID FROM LATER UNION SELECT ID FROM EARLIER);
    IF LENGTH(lNames) > aMaxLength THEN
      RETURN SUBSTR(lNames, 1, aMaxLength - 3) || '...';
    END IF;
    RETURN lNames;
  END;
END$$

DELIMITER ;
