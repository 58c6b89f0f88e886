-- ISR database: the packages of the web application's data layer (RM) that src's SQL and the RM
-- stand-in (stubs/RM) call: folders (current step, valid document of a type, last approval
-- procedure), users (same team) and tasks (generation and the look-up by limit).

DELIMITER $$

CREATE PACKAGE RM_Folder_pkg AS
  FUNCTION GetFolderCurrentStepId(aIdFolder NUMBER, aDate DATE) RETURN NUMBER;
  FUNCTION GetFolderValidIdDocByTypeCode(aIdFolder NUMBER, aCode VARCHAR2) RETURN NUMBER;
  FUNCTION GetFolderLastApprovalProcedure(aIdFolder NUMBER) RETURN NUMBER;
END$$

CREATE PACKAGE BODY RM_Folder_pkg AS
  -- The folder's step (RM_STEP) open at the date, else the last one opened by then; NULL when
  -- there is none.
  FUNCTION GetFolderCurrentStepId(aIdFolder NUMBER, aDate DATE) RETURN NUMBER AS
    lId NUMBER(18);
  BEGIN
    SELECT MAX(IDSTEP) INTO lId FROM RM_STEP
      WHERE IDFOLDER = aIdFolder AND CREATEDAT <= aDate AND (CLOSED IS NULL OR CLOSED > aDate);
    IF lId IS NULL THEN
      SELECT MAX(IDSTEP) INTO lId FROM RM_STEP WHERE IDFOLDER = aIdFolder AND CREATEDAT <= aDate;
    END IF;
    RETURN lId;
  END;

  -- The folder's document of the type with the code that is in the folder now and not
  -- cancelled; NULL when there is none.
  FUNCTION GetFolderValidIdDocByTypeCode(aIdFolder NUMBER, aCode VARCHAR2) RETURN NUMBER AS
    lId NUMBER(18);
  BEGIN
    SELECT MAX(D.IDDOCUMENT) INTO lId FROM RM_DOCINFOLDER DF
      JOIN RM_DOCUMENT D ON (D.IDDOCUMENT = DF.IDDOCUMENT)
      JOIN RM_DOCUMENTTYPE DT ON (DT.IDDOCUMENTTYPE = D.IDDOCUMENTTYPE)
      WHERE DF.IDFOLDER = aIdFolder AND DT.CODE = aCode AND SYSDATE BETWEEN DF.VALIDFROM AND DF.VALIDTO
        AND NVL(D.IDDOCUMENTSTATETYPE, 0) <> (SELECT IDDOCUMENTSTATETYPE FROM RM_DOCUMENTSTATETYPE WHERE CODE = 'CANCELED');
    RETURN lId;
  END;

  -- The folder's latest approval procedure.
  FUNCTION GetFolderLastApprovalProcedure(aIdFolder NUMBER) RETURN NUMBER AS
    lId NUMBER(18);
  BEGIN
    SELECT MAX(IDAPPROVALPROCEDURE) INTO lId FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = aIdFolder;
    RETURN lId;
  END;
END$$

CREATE PACKAGE RM_User_pkg AS
  FUNCTION AreUsersInSameTeam(aIdUser1 NUMBER, aIdUser2 NUMBER) RETURN VARCHAR2;
END$$

CREATE PACKAGE BODY RM_User_pkg AS
  -- 'Y' when both users are members now of one group of type ESS_TEAM, else 'N'.
  FUNCTION AreUsersInSameTeam(aIdUser1 NUMBER, aIdUser2 NUMBER) RETURN VARCHAR2 AS
    lCount NUMBER(18);
  BEGIN
    SELECT COUNT(1) INTO lCount FROM RM_USERINGROUP UIG
      JOIN RM_USERGROUP UG ON (UG.IDUSERGROUP = UIG.IDUSERGROUP)
      JOIN RM_USERGROUPTYPE UGT ON (UGT.IDUSERGROUPTYPE = UG.IDUSERGROUPTYPE)
      JOIN RM_USERINGROUP UIG2 ON (UIG2.IDUSERGROUP = UIG.IDUSERGROUP)
      WHERE UGT.CODE = 'ESS_TEAM' AND UIG.IDUSER = aIdUser1 AND UIG2.IDUSER = aIdUser2
        AND SYSDATE BETWEEN UIG.VALIDFROM AND UIG.VALIDTO AND SYSDATE BETWEEN UIG2.VALIDFROM AND UIG2.VALIDTO;
    IF lCount > 0 THEN
      RETURN 'Y';
    END IF;
    RETURN 'N';
  END;
END$$

-- Tasks. A task of a type takes the first lifecycle of the type; the step templates of the
-- lifecycle follow each other in the order they were linked to it (IDLCTEMPLSTEPTEMPL). A generated task opens its first step for the
-- author and moves on to the next step, whose owner is the given owner when the step template
-- names no user group or he is a member of it, else the one member of that group. aResult is
-- RM.LCActionResult: 1 moved on (aIdStep is the new step), 2 no step to move to, 3 no owner for
-- the next step (the task stays with the author, aIdStep is his step).
CREATE PACKAGE RM_Task_pkg AS
  FUNCTION ExistsTaskForLimit(aIdDocumentItem NUMBER, aTaskTypeCode VARCHAR2, aWithFulfilled VARCHAR2) RETURN VARCHAR2;
  PROCEDURE GenerateTask(aTaskTypeCode VARCHAR2, aIdPartner NUMBER, aIdFolder NUMBER, aIdDocumentItem NUMBER, aReviewOnly VARCHAR2,
    aIdOwner NUMBER, aIdUser NUMBER, aUser VARCHAR2, aNow DATE, aIdTask OUT NUMBER, aIdStep OUT NUMBER, aResult OUT NUMBER);
  PROCEDURE GenerateGemTask(aIdLimit NUMBER, aIdUser NUMBER, aUser VARCHAR2, aIdTask OUT NUMBER, aIdStep OUT NUMBER, aResult OUT NUMBER);
  PROCEDURE GenerateFbrTask(aIdLimit NUMBER, aIdUser NUMBER, aUser VARCHAR2, aIdTask OUT NUMBER, aIdStep OUT NUMBER, aResult OUT NUMBER);
  PROCEDURE GenerateSetCollateralTaskNew(aIdFolder NUMBER, aReviewOnly VARCHAR2, aIdPartner NUMBER, aIdOwner NUMBER, aIdUser NUMBER,
    aUser VARCHAR2, aNow DATE, aIdTask OUT NUMBER, aIdStep OUT NUMBER, aResult OUT NUMBER);
END$$

CREATE PACKAGE BODY RM_Task_pkg AS
  -- 'Y' when the limit item has a task of the type in process (or fulfilled, with 'Y').
  FUNCTION ExistsTaskForLimit(aIdDocumentItem NUMBER, aTaskTypeCode VARCHAR2, aWithFulfilled VARCHAR2) RETURN VARCHAR2 AS
    lCount NUMBER(18);
  BEGIN
    SELECT COUNT(1) INTO lCount FROM RM_TASK T
      JOIN RM_TASKTYPE TT ON (TT.IDTASKTYPE = T.IDTASKTYPE)
      JOIN RM_TASKSTATETYPE TST ON (TST.IDTASKSTATETYPE = T.IDTASKSTATETYPE)
      WHERE T.IDDOCUMENTITEM = aIdDocumentItem AND TT.CODE = aTaskTypeCode
        AND (TST.CODE = 'INPROCESS' OR (aWithFulfilled = 'Y' AND TST.CODE = 'FULFILLED'));
    IF lCount > 0 THEN
      RETURN 'Y';
    END IF;
    RETURN 'N';
  END;

  PROCEDURE GenerateTask(aTaskTypeCode VARCHAR2, aIdPartner NUMBER, aIdFolder NUMBER, aIdDocumentItem NUMBER, aReviewOnly VARCHAR2,
    aIdOwner NUMBER, aIdUser NUMBER, aUser VARCHAR2, aNow DATE, aIdTask OUT NUMBER, aIdStep OUT NUMBER, aResult OUT NUMBER) AS
    lIdTaskType NUMBER(18);
    lName VARCHAR2(400);
    lIdLifecycle NUMBER(18);
    lOrder NUMBER(18);
    lIdTemplate NUMBER(18);
    lIdGroup NUMBER(18);
    lIdOwner NUMBER(18);
    lCount NUMBER(18);
  BEGIN
    SELECT IDTASKTYPE, NAME INTO lIdTaskType, lName FROM RM_TASKTYPE WHERE CODE = aTaskTypeCode AND aNow BETWEEN VALIDFROM AND VALIDTO;
    SELECT MIN(IDLIFECYCLETEMPLATE) INTO lIdLifecycle FROM RM_TASKTYPELCTEMPLATE
      WHERE IDTASKTYPE = lIdTaskType AND aNow BETWEEN VALIDFROM AND VALIDTO;
    aIdTask := RM_TASK_SEQ.NEXTVAL;
    INSERT INTO RM_TASK (IDTASK, IDTASKTYPE, IDTASKSTATETYPE, IDLIFECYCLETEMPLATE, IDPARTNER, IDFOLDER, IDDOCUMENTITEM, NAME, REVIEWONLY, IDUSERAUTHOR, CREATEDBY, CREATEDAT)
      VALUES (aIdTask, lIdTaskType, (SELECT IDTASKSTATETYPE FROM RM_TASKSTATETYPE WHERE CODE = 'INPROCESS'), lIdLifecycle, aIdPartner, aIdFolder,
        aIdDocumentItem, lName, NVL(aReviewOnly, 'N'), aIdUser, aUser, aNow);
    aIdStep := NULL;
    aResult := 2;

    SELECT MIN(IDLCTEMPLSTEPTEMPL) INTO lOrder FROM RM_LCTEMPLSTEPTEMPL WHERE IDLIFECYCLETEMPLATE = lIdLifecycle AND aNow BETWEEN VALIDFROM AND VALIDTO;
    SELECT MIN(IDTTSTEPTEMPLATE) INTO lIdTemplate FROM RM_LCTEMPLSTEPTEMPL WHERE IDLCTEMPLSTEPTEMPL = lOrder;
    IF lIdTemplate IS NOT NULL THEN
      aIdStep := RM_TASKSTEP_SEQ.NEXTVAL;
      INSERT INTO RM_TASKSTEP (IDTASKSTEP, IDTASK, IDTTSTEPTEMPLATE, IDUSEROWNER, OPENED, CREATEDBY)
        VALUES (aIdStep, aIdTask, lIdTemplate, aIdUser, aNow, aUser);

      SELECT MIN(IDLCTEMPLSTEPTEMPL) INTO lOrder FROM RM_LCTEMPLSTEPTEMPL
        WHERE IDLIFECYCLETEMPLATE = lIdLifecycle AND IDLCTEMPLSTEPTEMPL > lOrder AND aNow BETWEEN VALIDFROM AND VALIDTO;
      SELECT MIN(IDTTSTEPTEMPLATE) INTO lIdTemplate FROM RM_LCTEMPLSTEPTEMPL WHERE IDLCTEMPLSTEPTEMPL = lOrder;
      IF lIdTemplate IS NOT NULL THEN
        SELECT MAX(IDUSERGROUP) INTO lIdGroup FROM RM_TTSTEPTEMPLATEUSERGROUP WHERE IDTTSTEPTEMPLATE = lIdTemplate AND aNow BETWEEN VALIDFROM AND VALIDTO;
        lIdOwner := NULL;
        IF aIdOwner IS NOT NULL THEN
          SELECT COUNT(1) INTO lCount FROM RM_USERINGROUP WHERE IDUSER = aIdOwner AND IDUSERGROUP = lIdGroup AND aNow BETWEEN VALIDFROM AND VALIDTO;
          IF lIdGroup IS NULL OR lCount > 0 THEN
            lIdOwner := aIdOwner;
          END IF;
        END IF;
        IF lIdOwner IS NULL AND lIdGroup IS NOT NULL THEN
          SELECT COUNT(DISTINCT IDUSER), MAX(IDUSER) INTO lCount, lIdOwner FROM RM_USERINGROUP
            WHERE IDUSERGROUP = lIdGroup AND aNow BETWEEN VALIDFROM AND VALIDTO;
          IF lCount <> 1 THEN
            lIdOwner := NULL;
          END IF;
        END IF;
        IF lIdOwner IS NULL THEN
          aResult := 3;
        ELSE
          UPDATE RM_TASKSTEP SET CLOSED = aNow, ACTIONCODE = 'NEXT' WHERE IDTASKSTEP = aIdStep;
          aIdStep := RM_TASKSTEP_SEQ.NEXTVAL;
          INSERT INTO RM_TASKSTEP (IDTASKSTEP, IDTASK, IDTTSTEPTEMPLATE, IDUSEROWNER, OPENED, CREATEDBY)
            VALUES (aIdStep, aIdTask, lIdTemplate, lIdOwner, aNow, aUser);
          aResult := 1;
        END IF;
      END IF;
    END IF;
  END;

  -- A task of the type for the limit item, for the main borrower of the folder the item's
  -- document is in now; the task keeps the limit item and the limit's LIMIT_IDENT.
  PROCEDURE GenerateLimitTask(aTaskTypeCode VARCHAR2, aIdLimit NUMBER, aIdUser NUMBER, aUser VARCHAR2, aIdTask OUT NUMBER, aIdStep OUT NUMBER, aResult OUT NUMBER) AS
    lIdFolder NUMBER(18);
    lIdPartner NUMBER(18);
  BEGIN
    SELECT MAX(DF.IDFOLDER) INTO lIdFolder FROM RM_DOCUMENTITEM DI JOIN RM_DOCINFOLDER DF ON (DF.IDDOCUMENT = DI.IDDOCUMENT)
      WHERE DI.IDDOCUMENTITEM = aIdLimit AND SYSDATE BETWEEN DF.VALIDFROM AND DF.VALIDTO;
    SELECT MIN(PF.IDPARTNER) INTO lIdPartner FROM RM_PARTNERFOLDER PF
      JOIN RM_PARTNERFOLDERTYPE PFT ON (PFT.IDPARTNERFOLDERTYPE = PF.IDPARTNERFOLDERTYPE)
      WHERE PF.IDFOLDER = lIdFolder AND PFT.CODE = 'MAINBORROWER';
    GenerateTask(aTaskTypeCode, lIdPartner, lIdFolder, aIdLimit, 'N', NULL, aIdUser, aUser, SYSDATE, aIdTask, aIdStep, aResult);
    UPDATE RM_TASK SET IDLIMIT = aIdLimit, LIMIT_IDENT = (SELECT MAX(V.NUMERICVALUE) FROM ID_VALUE V JOIN ID_PROPERTY P ON (P.IDPROPERTY = V.IDPROPERTY)
      WHERE V.IDDOCUMENTITEM = aIdLimit AND P.CODE = 'LIMIT_IDENT' AND SYSDATE BETWEEN V.VALIDFROM AND V.VALIDTO) WHERE IDTASK = aIdTask;
  END;

  PROCEDURE GenerateGemTask(aIdLimit NUMBER, aIdUser NUMBER, aUser VARCHAR2, aIdTask OUT NUMBER, aIdStep OUT NUMBER, aResult OUT NUMBER) AS
  BEGIN
    GenerateLimitTask('GEM', aIdLimit, aIdUser, aUser, aIdTask, aIdStep, aResult);
  END;

  PROCEDURE GenerateFbrTask(aIdLimit NUMBER, aIdUser NUMBER, aUser VARCHAR2, aIdTask OUT NUMBER, aIdStep OUT NUMBER, aResult OUT NUMBER) AS
  BEGIN
    GenerateLimitTask('FBR', aIdLimit, aIdUser, aUser, aIdTask, aIdStep, aResult);
  END;

  PROCEDURE GenerateSetCollateralTaskNew(aIdFolder NUMBER, aReviewOnly VARCHAR2, aIdPartner NUMBER, aIdOwner NUMBER, aIdUser NUMBER,
    aUser VARCHAR2, aNow DATE, aIdTask OUT NUMBER, aIdStep OUT NUMBER, aResult OUT NUMBER) AS
  BEGIN
    GenerateTask('SETCOLLATERAL_AUT', aIdPartner, aIdFolder, NULL, aReviewOnly, aIdOwner, aIdUser, aUser, aNow, aIdTask, aIdStep, aResult);
  END;
END$$

DELIMITER ;
