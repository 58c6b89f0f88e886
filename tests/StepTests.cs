/*
 * Tests for isrStep and isrFolderActionLog. The first fact seeds a step with its type and state
 * rows and loads it. The second seeds templates and steps in the workflow database reached through
 * WfDb and compares the steps' templates. The third writes two folder log entries and reads them
 * back with plain SQL.
 */
using System;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    public class StepTests : HostTest
    {
        [Fact]
        public void StepLoadsWithItsTypeAndState()
        {
            long lType = NewId(), lState = NewId(), lStep = NewId();
            Sql("INSERT INTO RM_STEPTYPE (IDSTEPTYPE, CODE, NAME) VALUES (@P0, 'ANA', 'Analýza')", lType);
            Sql("INSERT INTO RM_STEPSTATETYPE (IDSTEPSTATETYPE, CODE, NAME) VALUES (@P0, 'OPEN', 'Otevřený')", lState);
            Sql("INSERT INTO RM_STEP (IDSTEP, IDSTEPTYPE, IDSTEPSTATETYPE, CODE, NAME, CREATEDBY, CREATEDAT) VALUES (@P0, @P1, @P2, 'S1', 'Krok', 'tester', @P3)", lStep, lType, lState, new DateTime(2026, 3, 1, 8, 30, 0));

            // The constructor loads the step by id, and the checks below read values from its type
            // and state rows.
            isrStep lLoaded = new isrStep(Db, lStep);
            Assert.True(lLoaded.IsLoaded);
            Assert.Equal("ANA", lLoaded.StepTypeCode);
            Assert.Equal("Otevřený", lLoaded.StepStateName);
            Assert.Equal(new DateTime(2026, 3, 1, 8, 30, 0), lLoaded.CreatedAt);
            // No close date yet: the empty value stands in for NULL.
            Assert.Equal(DateTime.MinValue, lLoaded.Closed);
            Assert.True(lLoaded.IsUserAllowedToActStep(1, "NEXT"));
            Assert.Throws<Exception>(() => lLoaded.Save(1, "tester"));

            // An id with no row leaves the object unloaded instead of throwing.
            Assert.False(new isrStep(Db, -5).IsLoaded);
        }

        [Fact]
        public void StepsShareATemplateThroughTheWorkflowDatabase()
        {
            long lProcess = NewId(), lTemplate1 = NewId(), lTemplate2 = NewId();
            Sql(WfDb, "INSERT INTO PROCESSTEMPLATE (IDPROCESSTEMPLATE, CODE) VALUES (@P0, 'PT')", lProcess);
            Sql(WfDb, "INSERT INTO STEPTEMPLATE (IDSTEPTEMPLATE, IDPROCESSTEMPLATE, CODE) VALUES (@P0, @P1, 'ST/1')", lTemplate1, lProcess);
            Sql(WfDb, "INSERT INTO STEPTEMPLATE (IDSTEPTEMPLATE, IDPROCESSTEMPLATE, CODE) VALUES (@P0, @P1, 'ST/2')", lTemplate2, lProcess);
            long lStep1 = NewId(), lStep2 = NewId(), lStep3 = NewId();
            Sql(WfDb, "INSERT INTO STEP (IDSTEP, IDSTEPTEMPLATE) VALUES (@P0, @P1)", lStep1, lTemplate1);
            Sql(WfDb, "INSERT INTO STEP (IDSTEP, IDSTEPTEMPLATE) VALUES (@P0, @P1)", lStep2, lTemplate1);
            Sql(WfDb, "INSERT INTO STEP (IDSTEP, IDSTEPTEMPLATE) VALUES (@P0, @P1)", lStep3, lTemplate2);

            // Steps 1 and 2 share template 1, and step 3 has template 2. A step matches itself,
            // and id 0, which has no step, gives false.
            Assert.True(isrStep.IsStepsSameTemplate(WfDb, lStep1, lStep2));
            Assert.False(isrStep.IsStepsSameTemplate(WfDb, lStep1, lStep3));
            Assert.True(isrStep.IsStepsSameTemplate(WfDb, lStep3, lStep3));
            Assert.False(isrStep.IsStepsSameTemplate(WfDb, lStep1, 0));
        }

        [Fact]
        public void FolderActionIsLogged()
        {
            long lFolder = NewId();
            DateTime lNow = new DateTime(2026, 5, 4, 3, 2, 1);
            isrFolderActionLog.FolderLog(Db, 7, lFolder, "POSTPONE", "ST/001/08/01", "tester", lNow, "waiting for data");
            // A null note is accepted.
            isrFolderActionLog.FolderLog(Db, 7, lFolder, "REVITALIZE", "ST/001/08/01", "tester", lNow, null);
            System.Data.DataTable lLog = Db.GetDataTable("SELECT ACTION, NOTE, CREATEDAT FROM RM_FOLDERACTIONLOG WHERE IDFOLDER = " + lFolder + " ORDER BY IDFOLDERACTIONLOG", null);
            Assert.Equal(2, lLog.Rows.Count);
            Assert.Equal("waiting for data", lLog.Rows[0]["NOTE"]);
            // CREATEDAT keeps the time passed in, not the time of the insert.
            Assert.Equal(lNow, lLog.Rows[1]["CREATEDAT"]);
        }
    }
}
