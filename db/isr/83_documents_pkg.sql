-- ISR database: the corporate package's routines that the documents call.

DELIMITER $$

CREATE PACKAGE RM_Corporate_pkg AS
  PROCEDURE CloneDocumentItemEx(aIdDocumentItemNew NUMBER, aIdDocumentItemOld NUMBER);
END$$

CREATE PACKAGE BODY RM_Corporate_pkg AS

  -- The copy of a document item takes over the extension row of the item it was copied from,
  -- every column but the key.
  PROCEDURE CloneDocumentItemEx(aIdDocumentItemNew NUMBER, aIdDocumentItemOld NUMBER) AS
    lColumns VARCHAR2(32000);
  BEGIN
    SELECT GROUP_CONCAT(COLUMN_NAME ORDER BY ORDINAL_POSITION) INTO lColumns FROM INFORMATION_SCHEMA.COLUMNS
      WHERE TABLE_SCHEMA = DATABASE() AND UPPER(TABLE_NAME) = 'RM_DOCUMENTITEMEX' AND UPPER(COLUMN_NAME) <> 'IDDOCUMENTITEM';
    EXECUTE IMMEDIATE 'INSERT INTO RM_DOCUMENTITEMEX (IDDOCUMENTITEM, ' || lColumns || ') SELECT ?, ' || lColumns
      || ' FROM RM_DOCUMENTITEMEX WHERE IDDOCUMENTITEM = ?' USING aIdDocumentItemNew, aIdDocumentItemOld;
  END;

END$$

DELIMITER ;
