-- ISR database: the partner package (RM_Partner_pkg: the partner's display name). The collateral
-- sheet's other routines stand in the one package they belong to: the limits a collateral
-- secures in RM_CorpLimit_pkg (86_overview_pkg.sql), the comparison of two sheets in
-- RM_Corporate_pkg (81_folder_pkg.sql).

DELIMITER $$

CREATE OR REPLACE PACKAGE RM_Partner_pkg AS
  FUNCTION GetDisplayName(aIdPartner NUMBER, aWithIdent VARCHAR2) RETURN VARCHAR2;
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
END$$

DELIMITER ;
