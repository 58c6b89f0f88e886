-- ISR database: the package of the partner fusion (PartnerFusion): the acceptance of a fusion that
-- moves the predecessor's live folders to the successor (RM_Document_pkg, which it and
-- PartnerFusion's SQL call, is in 84_partner_pkg.sql).

DELIMITER $$

-- A fusion: the predecessor partner is taken over by the successor. Accepting it marks the
-- predecessor obsolete (FUSION_ACCEPTEDAT) and moves its live folders (the current state neither
-- CLOSED nor CANCELED) as they stand to the successor; closed and cancelled folders stay with the
-- predecessor (a reopened analysis follows the successor then). An ESS approval folder also takes
-- the successor's economic group aIdGroup (an LM group without a folder, -1 when the successor
-- has none) as the group of its latest main approval procedure.
CREATE PACKAGE RM_PartnerFusion_pkg AS
  FUNCTION ExistCompletedProductFolder(aIdPartner NUMBER, aIdListProduct NUMBER) RETURN VARCHAR2;
  PROCEDURE FusionAcceptance(aIdPredecessor NUMBER, aIdSuccessor NUMBER, aIdGroup NUMBER, aIdUser NUMBER, aUser VARCHAR2, aNow DATE);
  PROCEDURE FusionEssFolder(aIdFolder NUMBER, aIdPredecessor NUMBER, aIdSuccessor NUMBER, aIdGroup NUMBER, aUser VARCHAR2, aNow DATE);
END$$

CREATE PACKAGE BODY RM_PartnerFusion_pkg AS
  -- 'Y' when the partner is the main borrower of a COMPLETED DM folder whose valid contract
  -- document (DMZI/001, DMZD/001, not cancelled) has an item of the product, else 'N'.
  FUNCTION ExistCompletedProductFolder(aIdPartner NUMBER, aIdListProduct NUMBER) RETURN VARCHAR2 AS
    lCount NUMBER(18);
  BEGIN
    SELECT COUNT(1) INTO lCount FROM RM_PARTNERFOLDER PF
      JOIN RM_PARTNERFOLDERTYPE PFT ON (PFT.IDPARTNERFOLDERTYPE = PF.IDPARTNERFOLDERTYPE)
      JOIN RM_FOLDER F ON (F.IDFOLDER = PF.IDFOLDER)
      JOIN RM_FOLDERTYPE FT ON (FT.IDFOLDERTYPE = F.IDFOLDERTYPE)
      JOIN RM_FOLDERSTATETYPE FST ON (FST.IDFOLDERSTATETYPE = F.IDFOLDERSTATETYPE)
      JOIN RM_DOCINFOLDER DIF ON (DIF.IDFOLDER = F.IDFOLDER)
      JOIN RM_DOCUMENT DOC ON (DOC.IDDOCUMENT = DIF.IDDOCUMENT)
      JOIN RM_DOCUMENTTYPE DT ON (DT.IDDOCUMENTTYPE = DOC.IDDOCUMENTTYPE)
      JOIN RM_DOCUMENTITEM DI ON (DI.IDDOCUMENT = DOC.IDDOCUMENT)
      JOIN RM_DOCUMENTITEMEX DIE ON (DIE.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
      JOIN RM_AUTHPRODUCTLOANTYPE ALTP ON (ALTP.IDAUTHPRODUCTLOANTYPE = DIE.IDAUTHPRODUCTLOANTYPE)
      WHERE PF.IDPARTNER = aIdPartner AND PFT.CODE = 'MAINBORROWER' AND FT.CODE = 'DMFILE'
        AND FST.CODE = 'COMPLETED' AND DT.CODE IN ('DMZI/001', 'DMZD/001')
        AND SYSDATE BETWEEN DIF.VALIDFROM AND DIF.VALIDTO
        AND ALTP.IDLISTPRODUCT = aIdListProduct
        AND NVL(RM_Document_pkg.GetDocumentStateCode(DOC.IDDOCUMENT), 'X') <> 'CANCELED';
    IF lCount > 0 THEN
      RETURN 'Y';
    END IF;
    RETURN 'N';
  END;

  PROCEDURE FusionAcceptance(aIdPredecessor NUMBER, aIdSuccessor NUMBER, aIdGroup NUMBER, aIdUser NUMBER, aUser VARCHAR2, aNow DATE) AS
  BEGIN
    UPDATE RM_PARTNER SET IDPARTNER_SUCCESSOR = NVL(IDPARTNER_SUCCESSOR, aIdSuccessor), FUSION_ACCEPTEDAT = aNow,
        LASTLYEDITEDBY = aUser, LASTLYEDITEDAT = aNow
      WHERE IDPARTNER = aIdPredecessor;

    FOR lFolder IN (SELECT DISTINCT PF.IDFOLDER FROM RM_PARTNERFOLDER PF
                      JOIN RM_FOLDER F ON (F.IDFOLDER = PF.IDFOLDER)
                      JOIN RM_FOLDERTYPE FT ON (FT.IDFOLDERTYPE = F.IDFOLDERTYPE)
                      JOIN RM_FOLDERSTATETYPE FST ON (FST.IDFOLDERSTATETYPE = F.IDFOLDERSTATETYPE)
                      WHERE PF.IDPARTNER = aIdPredecessor AND FT.CODE = 'APPROVALFILE_CORP'
                        AND FST.CODE NOT IN ('CLOSED', 'CANCELED')) LOOP
      FusionEssFolder(lFolder.IDFOLDER, aIdPredecessor, aIdSuccessor, aIdGroup, aUser, aNow);
    END LOOP;

    -- The other live folders: a folder the successor already has in the same role keeps that
    -- link only.
    DELETE FROM RM_PARTNERFOLDER
      WHERE IDPARTNER = aIdPredecessor
        AND IDFOLDER IN (SELECT F.IDFOLDER FROM RM_FOLDER F JOIN RM_FOLDERSTATETYPE FST ON (FST.IDFOLDERSTATETYPE = F.IDFOLDERSTATETYPE)
                          WHERE FST.CODE NOT IN ('CLOSED', 'CANCELED'))
        AND (IDFOLDER, IDPARTNERFOLDERTYPE) IN (SELECT S.IDFOLDER, S.IDPARTNERFOLDERTYPE FROM RM_PARTNERFOLDER S WHERE S.IDPARTNER = aIdSuccessor);
    UPDATE RM_PARTNERFOLDER SET IDPARTNER = aIdSuccessor
      WHERE IDPARTNER = aIdPredecessor
        AND IDFOLDER IN (SELECT F.IDFOLDER FROM RM_FOLDER F JOIN RM_FOLDERSTATETYPE FST ON (FST.IDFOLDERSTATETYPE = F.IDFOLDERSTATETYPE)
                          WHERE FST.CODE NOT IN ('CLOSED', 'CANCELED'));
  END;

  -- Moves one ESS approval folder: its partner links, and the members of the LM group of its
  -- latest main approval procedure (type 11101). With a successor's group (aIdGroup > 0) that
  -- group replaces the folder's group; the members it shares with the old group, and the
  -- successor in the predecessor's place, keep their main, financed and out-of-group flags.
  -- Without one, the predecessor's member row is the successor's (dropped when the successor is
  -- a member already).
  PROCEDURE FusionEssFolder(aIdFolder NUMBER, aIdPredecessor NUMBER, aIdSuccessor NUMBER, aIdGroup NUMBER, aUser VARCHAR2, aNow DATE) AS
    lIdAp NUMBER(18);
    lIdOld NUMBER(18);
  BEGIN
    DELETE FROM RM_PARTNERFOLDER
      WHERE IDFOLDER = aIdFolder AND IDPARTNER = aIdPredecessor
        AND IDPARTNERFOLDERTYPE IN (SELECT S.IDPARTNERFOLDERTYPE FROM RM_PARTNERFOLDER S WHERE S.IDFOLDER = aIdFolder AND S.IDPARTNER = aIdSuccessor);
    UPDATE RM_PARTNERFOLDER SET IDPARTNER = aIdSuccessor WHERE IDFOLDER = aIdFolder AND IDPARTNER = aIdPredecessor;

    SELECT MAX(IDAPPROVALPROCEDURE) INTO lIdAp FROM RM_APPROVALPROCEDURE
      WHERE IDFOLDER = aIdFolder AND IDAPPROVALPROCEDURETYPE = 11101;
    SELECT MAX(IDLMGROUP) INTO lIdOld FROM ID_LMGROUP WHERE IDFOLDER = aIdFolder AND IDAPPROVALPROCEDURE = lIdAp;

    IF aIdGroup > 0 THEN
      IF lIdOld IS NOT NULL THEN
        FOR lOld IN (SELECT DECODE(IDPARTNER, aIdPredecessor, aIdSuccessor, IDPARTNER) IDPARTNER, MAINPARTNER, FINANCED, OUTFROMGROUP
                       FROM ID_LMGROUPMEMBER WHERE IDLMGROUP = lIdOld) LOOP
          UPDATE ID_LMGROUPMEMBER SET MAINPARTNER = lOld.MAINPARTNER, FINANCED = lOld.FINANCED, OUTFROMGROUP = lOld.OUTFROMGROUP,
              LASTLYEDITEDBY = aUser, LASTLYEDITEDAT = aNow
            WHERE IDLMGROUP = aIdGroup AND IDPARTNER = lOld.IDPARTNER;
        END LOOP;
        DELETE FROM ID_LMGROUPMEMBER WHERE IDLMGROUP = lIdOld;
        DELETE FROM ID_LMGROUP WHERE IDLMGROUP = lIdOld;
      END IF;
      IF lIdAp IS NOT NULL THEN
        UPDATE ID_LMGROUP SET IDFOLDER = aIdFolder, IDAPPROVALPROCEDURE = lIdAp, LASTLYEDITEDBY = aUser, LASTLYEDITEDAT = aNow
          WHERE IDLMGROUP = aIdGroup;
      END IF;
    ELSIF lIdOld IS NOT NULL THEN
      DELETE FROM ID_LMGROUPMEMBER
        WHERE IDLMGROUP = lIdOld AND IDPARTNER = aIdPredecessor
          AND EXISTS (SELECT 1 FROM ID_LMGROUPMEMBER S WHERE S.IDLMGROUP = lIdOld AND S.IDPARTNER = aIdSuccessor);
      UPDATE ID_LMGROUPMEMBER M SET IDPARTNER = aIdSuccessor,
          MEMBERNAME = (SELECT DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1)
                          FROM RM_PARTNER P WHERE P.IDPARTNER = aIdSuccessor),
          IDENTIFIER = (SELECT DECODE(P.IDPARTNERTYPE, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, 4, DECODE(P.IDPARTNERTYPE2, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, P.IDENTIFICATIONNUMBER), P.IDENTIFICATIONNUMBER)
                          FROM RM_PARTNER P WHERE P.IDPARTNER = aIdSuccessor),
          IDSUBJECTDIRECTORY = (SELECT P.CODE FROM RM_PARTNER P WHERE P.IDPARTNER = aIdSuccessor),
          LASTLYEDITEDBY = aUser, LASTLYEDITEDAT = aNow
        WHERE IDLMGROUP = lIdOld AND IDPARTNER = aIdPredecessor;
    END IF;
  END;
END$$

DELIMITER ;
