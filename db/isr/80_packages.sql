-- ISR database: the PL/SQL packages that the SQL of the project calls.

DELIMITER $$

CREATE PACKAGE RM_Util_pkg AS
  FUNCTION GetSequenceNextVal(aCode VARCHAR2) RETURN NUMBER;
END$$

CREATE PACKAGE BODY RM_Util_pkg AS
  -- The next number of the counter kept for the code, starting at 1.
  FUNCTION GetSequenceNextVal(aCode VARCHAR2) RETURN NUMBER AS
    lValue NUMBER(18);
  BEGIN
    INSERT INTO RM_CODESEQUENCE (CODE, LASTVALUE) VALUES (aCode, 1)
      ON DUPLICATE KEY UPDATE LASTVALUE = LASTVALUE + 1;
    SELECT LASTVALUE INTO lValue FROM RM_CODESEQUENCE WHERE CODE = aCode;
    RETURN lValue;
  END;
END$$

DELIMITER ;
