-- Oracle functions that MariaDB's Oracle mode lacks, loaded into both databases (ISR and WF)
-- before their own files.

-- Oracle's TO_DATE(text, format), which MariaDB 10.11 lacks: the usual format elements
-- (YYYY, YY, MM, MON, DD, HH24, HH, MI, SS) turned into STR_TO_DATE's.
DELIMITER $$

CREATE FUNCTION TO_DATE(aText VARCHAR2, aFormat VARCHAR2) RETURN DATE AS
  lFormat VARCHAR2(200);
BEGIN
  lFormat := UPPER(aFormat);
  lFormat := REPLACE(lFormat, 'YYYY', '%Y');
  lFormat := REPLACE(lFormat, 'YY', '%y');
  lFormat := REPLACE(lFormat, 'HH24', '%H');
  lFormat := REPLACE(lFormat, 'HH', '%h');
  lFormat := REPLACE(lFormat, 'MON', '%b');
  lFormat := REPLACE(lFormat, 'MM', '%m');
  lFormat := REPLACE(lFormat, 'MI', '%i');
  lFormat := REPLACE(lFormat, 'DD', '%d');
  lFormat := REPLACE(lFormat, 'SS', '%s');
  RETURN STR_TO_DATE(aText, lFormat);
END$$

DELIMITER ;
