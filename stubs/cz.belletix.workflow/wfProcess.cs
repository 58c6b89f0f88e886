// Stand-in for the workflow engine (cz.belletix.workflow.workflowbase): wfProcess, a process made
// from a process template (PROCESS of the WF database): its steps, its first and its active step,
// and the removal of a step that waits ahead.
using System;
using System.Data;
using cz.belletix.db;

namespace cz.belletix.workflow.workflowbase
{
    public class wfProcess : wfObject
    {
        private long mIdProcessTemplate;
        private string mName, mNameEng;

        /// <summary>The process with the id; throws when there is none.</summary>
        public wfProcess(DBLib aWfDb, long aIdProcess) : base(aWfDb)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("ID", aIdProcess);
            lPars.AddDateTime("NOW", Now());
            DataTable lTable = aWfDb.GetDataTable("SELECT IDPROCESSTEMPLATE, CODE, NAME, NAMEENG, GetObjectStateCode(IDPROCESS, @NOW) STATECODE FROM PROCESS WHERE IDPROCESS = @ID", lPars);
            if (lTable.Rows.Count != 1)
                throw new Exception("Process " + aIdProcess + " not found.");
            DataRow lRow = lTable.Rows[0];
            mId = aIdProcess;
            mIdProcessTemplate = Convert.ToInt64(lRow["IDPROCESSTEMPLATE"]);
            Code = lRow.IsNull("CODE") ? null : lRow["CODE"].ToString();
            mName = lRow.IsNull("NAME") ? null : lRow["NAME"].ToString();
            mNameEng = lRow.IsNull("NAMEENG") ? null : lRow["NAMEENG"].ToString();
            LoadedState(lRow.IsNull("STATECODE") ? null : lRow["STATECODE"].ToString());
        }

        private wfProcess(DBLib aWfDb, long aIdProcessTemplate, string aName, string aNameEng) : base(aWfDb)
        {
            mIdProcessTemplate = aIdProcessTemplate;
            mName = aName;
            mNameEng = aNameEng;
        }

        protected override string Table { get { return "PROCESS"; } }

        protected override void Insert(long aIdUser)
        {
            ParameterCollection lPars = new ParameterCollection(mDb);
            lPars.AddLong("ID", mId);
            lPars.AddLong("IDPT", mIdProcessTemplate);
            lPars.AddString("CODE", Code);
            lPars.AddString("NAME", mName);
            lPars.AddString("NAMEENG", mNameEng);
            lPars.AddLong("IDUSER", aIdUser);
            lPars.AddDateTime("NOW", Now());
            mDb.ExecuteNonQuery("INSERT INTO PROCESS (IDPROCESS, IDPROCESSTEMPLATE, CODE, NAME, NAMEENG, IDUSERCREATEDBY, CREATEDAT) VALUES (@ID, @IDPT, @CODE, @NAME, @NAMEENG, @IDUSER, @NOW)", lPars);
        }

        protected override void Update(long aIdUser)
        {
            ParameterCollection lPars = new ParameterCollection(mDb);
            lPars.AddLong("ID", mId);
            lPars.AddString("CODE", Code);
            mDb.ExecuteNonQuery("UPDATE PROCESS SET CODE = @CODE WHERE IDPROCESS = @ID", lPars);
        }

        /// <summary>
        /// A new process (in process) from the valid template with the code, with the steps of
        /// the template's order (state INSERT), linked in that order; long.MinValue when there is
        /// no such template.
        /// </summary>
        internal static long Create(DBLib aWfDb, string aProcessTemplateCode, RuleDescription[] aRules, long aIdUser)
        {
            DateTime lNow = Now();
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddString("CODE", aProcessTemplateCode);
            lPars.AddDateTime("NOW", lNow);
            DataTable lTemplate = aWfDb.GetDataTable("SELECT IDPROCESSTEMPLATE, NAME, NAMEENG FROM PROCESSTEMPLATE WHERE CODE = @CODE AND @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY IDPROCESSTEMPLATE DESC", lPars);
            if (lTemplate.Rows.Count == 0)
                return long.MinValue;
            DataRow lRow = lTemplate.Rows[0];
            long lIdTemplate = Convert.ToInt64(lRow["IDPROCESSTEMPLATE"]);

            wfProcess lProcess = new wfProcess(aWfDb, lIdTemplate, lRow.IsNull("NAME") ? null : lRow["NAME"].ToString(), lRow.IsNull("NAMEENG") ? null : lRow["NAMEENG"].ToString());
            lProcess.Code = NewCode(aWfDb, "P");
            lProcess.StateCode = "INPROCESS";
            long lIdProcess = lProcess.Save(aIdUser);
            if (lIdProcess < 0)
                throw lProcess.LastError;

            lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("IDPT", lIdTemplate);
            lPars.AddDateTime("NOW", lNow);
            long lIdStepTemplate = aWfDb.GetLongResult("SELECT ST.IDSTEPTEMPLATE FROM STEPTEMPLATE ST WHERE ST.IDPROCESSTEMPLATE = @IDPT AND @NOW BETWEEN ST.VALIDFROM AND ST.VALIDTO "
                + "AND NOT EXISTS (SELECT 1 FROM STEPTEMPLATESEQUENCE Q JOIN STEPTEMPLATE B ON (B.IDSTEPTEMPLATE = Q.IDSTEPTEMPLATEBEFORE) "
                + "WHERE Q.IDSTEPTEMPLATEAFTER = ST.IDSTEPTEMPLATE AND B.IDPROCESSTEMPLATE = @IDPT AND @NOW BETWEEN Q.VALIDFROM AND Q.VALIDTO) "
                + "ORDER BY ST.STEPORDER, ST.IDSTEPTEMPLATE", lPars);
            System.Collections.Generic.HashSet<long> lSeen = new System.Collections.Generic.HashSet<long>();
            long lIdPrevious = long.MinValue;
            while (lIdStepTemplate != long.MinValue && lSeen.Add(lIdStepTemplate))
            {
                long lIdStep = wfStep.Create(aWfDb, lIdProcess, lIdStepTemplate, aRules, null, aIdUser);
                if (lIdPrevious != long.MinValue)
                    wfStep.Link(aWfDb, lIdPrevious, lIdStep);
                lIdPrevious = lIdStep;

                lPars = new ParameterCollection(aWfDb);
                lPars.AddLong("ID", lIdStepTemplate);
                lPars.AddDateTime("NOW", lNow);
                lIdStepTemplate = aWfDb.GetLongResult("SELECT ST.IDSTEPTEMPLATE FROM STEPTEMPLATESEQUENCE Q JOIN STEPTEMPLATE ST ON (ST.IDSTEPTEMPLATE = Q.IDSTEPTEMPLATEAFTER) "
                    + "WHERE Q.IDSTEPTEMPLATEBEFORE = @ID AND @NOW BETWEEN Q.VALIDFROM AND Q.VALIDTO AND @NOW BETWEEN ST.VALIDFROM AND ST.VALIDTO "
                    + "ORDER BY ST.STEPORDER, ST.IDSTEPTEMPLATE", lPars);
            }
            return lIdProcess;
        }

        /// <summary>The process's steps (IDSTEP, CODE, IDSTEPTEMPLATE, STEPTEMPLATECODE, STEPNAME,
        /// IDSTEPGROUP, STATECODE) in the order they were made; the canceled ones only with
        /// aIncludeCanceled.</summary>
        public DataTable GetProcessSteps(bool aIncludeCanceled)
        {
            return Steps(mDb, mId, aIncludeCanceled);
        }

        internal static DataTable Steps(DBLib aWfDb, long aIdProcess, bool aIncludeCanceled)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("ID", aIdProcess);
            lPars.AddDateTime("NOW", Now());
            DataTable lSteps = aWfDb.GetDataTable("SELECT S.IDSTEP, S.CODE, S.IDSTEPTEMPLATE, ST.CODE STEPTEMPLATECODE, GetObjectName(S.IDSTEP, 'CZ') STEPNAME, S.IDSTEPGROUP, "
                + "GetObjectStateCode(S.IDSTEP, @NOW) STATECODE FROM STEP S JOIN STEPTEMPLATE ST ON (S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE) "
                + "WHERE S.IDPROCESS = @ID ORDER BY S.IDSTEP", lPars);
            if (!aIncludeCanceled)
                foreach (DataRow lRow in lSteps.Select("STATECODE = 'CANCELED'"))
                    lSteps.Rows.Remove(lRow);
            return lSteps;
        }

        /// <summary>The step that the process's order of steps begins with (no step leads to it;
        /// the latest such step), long.MinValue when it has none.</summary>
        public static long GetFirstStepId(DBLib aWfDb, long aIdProcess)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("ID", aIdProcess);
            lPars.AddDateTime("NOW", Now());
            return aWfDb.GetLongResult("SELECT S.IDSTEP FROM STEP S WHERE S.IDPROCESS = @ID AND NVL(GetObjectStateCode(S.IDSTEP, @NOW), 'INSERT') <> 'CANCELED' "
                + "AND NOT EXISTS (SELECT 1 FROM STEPSEQUENCE Q WHERE Q.IDSTEPAFTER = S.IDSTEP AND @NOW BETWEEN Q.VALIDFROM AND Q.VALIDTO) ORDER BY S.IDSTEP DESC", lPars);
        }

        /// <summary>The process's step in process (the latest one), long.MinValue when none
        /// is.</summary>
        public static long GetActiveStepId(long aIdProcess, DBLib aWfDb)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("ID", aIdProcess);
            lPars.AddDateTime("NOW", Now());
            return aWfDb.GetLongResult("SELECT IDSTEP FROM STEP WHERE IDPROCESS = @ID AND GetObjectStateCode(IDSTEP, @NOW) = 'INPROCESS' ORDER BY IDSTEP DESC", lPars);
        }

        /// <summary>
        /// Cancels the process's step of the template that waits (state INSERT), the first one
        /// after the active step, and links the steps on either side of it together. Nothing
        /// happens when no such step waits.
        /// </summary>
        public static void RemoveStep(DBLib aWfDb, long aIdProcess, string aStepTemplateCode, long aIdUser)
        {
            DateTime lNow = Now();
            long lIdStep = long.MinValue;
            long lId = GetActiveStepId(aIdProcess, aWfDb);
            while (lId != long.MinValue && lIdStep == long.MinValue)
            {
                lId = wfStep.GetNextStepId(aWfDb, lId, true);
                if (lId != long.MinValue && GetStateCode(aWfDb, lId, lNow) == "INSERT" && new wfStep(aWfDb, lId).getCodeStepTemplate() == aStepTemplateCode)
                    lIdStep = lId;
            }
            if (lIdStep == long.MinValue)
            {
                ParameterCollection lPars = new ParameterCollection(aWfDb);
                lPars.AddLong("ID", aIdProcess);
                lPars.AddString("CODE", aStepTemplateCode);
                lPars.AddDateTime("NOW", lNow);
                lIdStep = aWfDb.GetLongResult("SELECT S.IDSTEP FROM STEP S JOIN STEPTEMPLATE ST ON (S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE) "
                    + "WHERE S.IDPROCESS = @ID AND ST.CODE = @CODE AND GetObjectStateCode(S.IDSTEP, @NOW) = 'INSERT' ORDER BY S.IDSTEP", lPars);
                if (lIdStep == long.MinValue)
                    return;
            }

            aWfDb.InTransaction(() =>
            {
                wfStep lStep = new wfStep(aWfDb, lIdStep);
                long lIdBefore = lStep.GetPreviousStepId(true);
                long lIdAfter = lStep.GetNextStepId(true);
                lStep.SetObjectState("CANCELED", aIdUser);
                wfStep.Unlink(aWfDb, lIdStep, true, true);
                if (lIdBefore != long.MinValue && lIdAfter != long.MinValue)
                    wfStep.Link(aWfDb, lIdBefore, lIdAfter);
            });
        }
    }
}
