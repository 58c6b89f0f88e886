-- Oracle functions that MariaDB's Oracle mode lacks, loaded into both databases (ISR and WF)
-- before their own files.

DELIMITER $$

-- Oracle's TO_DATE(text, format) for the format elements the SQL uses (DD, MM, YYYY, YY, HH24,
-- HH, MI, SS, in any case); any run of separators matches any other.
CREATE FUNCTION TO_DATE(aText VARCHAR2, aFormat VARCHAR2) RETURN DATE AS
  lFormat VARCHAR2(200);
BEGIN
  lFormat := UPPER(aFormat);
  lFormat := REPLACE(lFormat, 'YYYY', '%Y');
  lFormat := REPLACE(lFormat, 'HH24', '%H');
  lFormat := REPLACE(lFormat, 'HH', '%h');
  lFormat := REPLACE(lFormat, 'MI', '%i');
  lFormat := REPLACE(lFormat, 'SS', '%s');
  lFormat := REPLACE(lFormat, 'MM', '%m');
  lFormat := REPLACE(lFormat, 'DD', '%d');
  lFormat := REPLACE(lFormat, 'YY', '%y');
  RETURN STR_TO_DATE(REGEXP_REPLACE(aText, '[^0-9A-Za-z]+', ' '), REGEXP_REPLACE(lFormat, '[^%0-9A-Za-z]+', ' '));
END$$

-- Oracle's TRUNC(number, digits): the number cut (not rounded) to the digits after the point.
CREATE FUNCTION TRUNC(aValue DECIMAL(38,10), aDigits INT) RETURN DECIMAL(38,10) DETERMINISTIC AS
BEGIN
  RETURN TRUNCATE(aValue, aDigits);
END$$

DELIMITER ;
