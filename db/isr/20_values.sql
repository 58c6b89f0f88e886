-- ISR database: time-valid typed properties of folders, documents and document items.

CREATE TABLE ID_PROPERTY (
  IDPROPERTY NUMBER(18) PRIMARY KEY,
  CODE VARCHAR2(50) NOT NULL,
  NAME VARCHAR2(200),
  VALIDFROM DATE NOT NULL,
  VALIDTO DATE NOT NULL
);

-- The index by document is IGNORED: the executive summary writes its long texts on the frame's own
-- connection while the document's other values wait uncommitted in the DBLib transaction. Oracle's
-- statements pass over rows that another session has inserted and not committed; MariaDB's
-- read-committed statements do so only when they scan the table itself, not a secondary index, so
-- the optimizer leaves this one aside.
CREATE TABLE ID_VALUE (
  IDVALUE NUMBER(18) PRIMARY KEY,
  IDPROPERTY NUMBER(18) NOT NULL REFERENCES ID_PROPERTY (IDPROPERTY),
  IDFOLDER NUMBER(18),
  IDDOCUMENT NUMBER(18),
  IDDOCUMENTITEM NUMBER(18),
  NUMERICVALUE NUMBER(38,10),
  DATEVALUE DATE,
  STRINGVALUE VARCHAR2(4000),
  BOOLEANVALUE VARCHAR2(10),
  TEXTVALUE CLOB,
  XMLVALUE CLOB,
  CHARVALUE VARCHAR2(10),
  FILENAME VARCHAR2(400),
  VALIDFROM DATE NOT NULL,
  VALIDTO DATE NOT NULL,
  KEY ID_VALUE_FOLDER (IDFOLDER),
  KEY ID_VALUE_DOCUMENT (IDDOCUMENT) IGNORED,
  KEY ID_VALUE_DOCUMENTITEM (IDDOCUMENTITEM)
);
CREATE SEQUENCE ID_VALUE_SEQ;
