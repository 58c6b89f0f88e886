// Stand-in for the workflow engine (cz.belletix.workflow.workflowbase): wfStep, a step of a
// process (STEP of the WF database) made from a step template: its place in the process's order of
// steps (STEPSEQUENCE), its state, owners, actions and rules, and the user groups that may act on
// it.
using System;
using System.Collections.Generic;
using System.Data;
using cz.belletix.db;

namespace cz.belletix.workflow.workflowbase
{
    public class wfStep : wfObject
    {
        private string mNameEng;

        /// <summary>A new step, written by Save.</summary>
        public wfStep(DBLib aWfDb) : base(aWfDb)
        {
        }

        /// <summary>The step with the id; throws when there is none.</summary>
        public wfStep(DBLib aWfDb, long aIdStep) : base(aWfDb)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("ID", aIdStep);
            lPars.AddDateTime("NOW", Now());
            DataTable lTable = aWfDb.GetDataTable("SELECT IDSTEP, IDPROCESS, IDSTEPTEMPLATE, IDSTEPGROUP, CODE, NAME, NAMEENG, GetObjectStateCode(IDSTEP, @NOW) STATECODE "
                + "FROM STEP WHERE IDSTEP = @ID", lPars);
            if (lTable.Rows.Count != 1)
                throw new Exception("Step " + aIdStep + " not found.");
            DataRow lRow = lTable.Rows[0];
            mId = aIdStep;
            IdStepTemplate = Convert.ToInt64(lRow["IDSTEPTEMPLATE"]);
            IdProcess = lRow.IsNull("IDPROCESS") ? long.MinValue : Convert.ToInt64(lRow["IDPROCESS"]);
            IdStepGroup = lRow.IsNull("IDSTEPGROUP") ? long.MinValue : Convert.ToInt64(lRow["IDSTEPGROUP"]);
            Code = lRow.IsNull("CODE") ? null : lRow["CODE"].ToString();
            Name = lRow.IsNull("NAME") ? null : lRow["NAME"].ToString();
            mNameEng = lRow.IsNull("NAMEENG") ? null : lRow["NAMEENG"].ToString();
            LoadedState(lRow.IsNull("STATECODE") ? null : lRow["STATECODE"].ToString());
        }

        public long IdStepTemplate { get; set; }

        public long IdProcess { get; set; }

        public long IdStepGroup { get; set; }

        /// <summary>The step's (Czech) name.</summary>
        public string Name { get; set; }

        protected override string Table { get { return "STEP"; } }

        protected override void Insert(long aIdUser)
        {
            ParameterCollection lPars = StepPars();
            lPars.AddString("NAMEENG", mNameEng);
            lPars.AddLong("IDUSER", aIdUser);
            lPars.AddDateTime("NOW", Now());
            mDb.ExecuteNonQuery("INSERT INTO STEP (IDSTEP, IDPROCESS, IDSTEPTEMPLATE, IDSTEPGROUP, CODE, NAME, NAMEENG, IDUSERCREATEDBY, CREATEDAT) "
                + "VALUES (@ID, @IDPROCESS, @IDST, @IDSG, @CODE, @NAME, @NAMEENG, @IDUSER, @NOW)", lPars);
        }

        protected override void Update(long aIdUser)
        {
            ParameterCollection lPars = StepPars();
            mDb.ExecuteNonQuery("UPDATE STEP SET IDPROCESS = @IDPROCESS, IDSTEPTEMPLATE = @IDST, IDSTEPGROUP = @IDSG, CODE = @CODE, NAME = @NAME WHERE IDSTEP = @ID", lPars);
        }

        /// <summary>The step's columns that an insert and an update write alike.</summary>
        private ParameterCollection StepPars()
        {
            ParameterCollection lPars = new ParameterCollection(mDb);
            lPars.AddLong("ID", mId);
            lPars.AddLong("IDPROCESS", IdProcess > 0 ? (object)IdProcess : null);
            lPars.AddLong("IDST", IdStepTemplate);
            lPars.AddLong("IDSG", IdStepGroup > 0 ? (object)IdStepGroup : null);
            lPars.AddString("CODE", Code);
            lPars.AddString("NAME", Name);
            return lPars;
        }

        /// <summary>The code of the step's template.</summary>
        public string getCodeStepTemplate()
        {
            ParameterCollection lPars = new ParameterCollection(mDb);
            lPars.AddLong("ID", IdStepTemplate);
            return mDb.GetResult("SELECT CODE FROM STEPTEMPLATE WHERE IDSTEPTEMPLATE = @ID", lPars);
        }

        /// <summary>The step that follows this one, long.MinValue when none does; with
        /// aSkipCanceled the canceled steps on the way are passed over.</summary>
        public long GetNextStepId(bool aSkipCanceled)
        {
            return GetNextStepId(mDb, mId, aSkipCanceled);
        }

        /// <summary>The step that this one follows, long.MinValue when it follows none; with
        /// aSkipCanceled the canceled steps on the way are passed over.</summary>
        public long GetPreviousStepId(bool aSkipCanceled)
        {
            return Follow(mDb, mId, aSkipCanceled, false);
        }

        public static long GetNextStepId(DBLib aWfDb, long aIdStep, bool aSkipCanceled)
        {
            return Follow(aWfDb, aIdStep, aSkipCanceled, true);
        }

        private static long Follow(DBLib aWfDb, long aIdStep, bool aSkipCanceled, bool aForward)
        {
            DateTime lNow = Now();
            HashSet<long> lSeen = new HashSet<long> { aIdStep };
            long lId = aIdStep;
            while (true)
            {
                lId = Linked(aWfDb, lId, aForward, lNow);
                if (lId == long.MinValue || !lSeen.Add(lId))
                    return long.MinValue;
                if (!aSkipCanceled || GetStateCode(aWfDb, lId, lNow) != "CANCELED")
                    return lId;
            }
        }

        /// <summary>The step the valid link from (or to) the step leads to; the newest link wins.</summary>
        private static long Linked(DBLib aWfDb, long aIdStep, bool aForward, DateTime aNow)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("ID", aIdStep);
            lPars.AddDateTime("NOW", aNow);
            return aWfDb.GetLongResult(aForward
                ? "SELECT IDSTEPAFTER FROM STEPSEQUENCE WHERE IDSTEPBEFORE = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY VALIDFROM DESC, IDSTEPSEQUENCE DESC"
                : "SELECT IDSTEPBEFORE FROM STEPSEQUENCE WHERE IDSTEPAFTER = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY VALIDFROM DESC, IDSTEPSEQUENCE DESC", lPars);
        }

        /// <summary>The user groups that may act on the step (through its template).</summary>
        public static long[] getAllowedUserGroupsToAct(DBLib aWfDb, long aIdStep)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("ID", aIdStep);
            lPars.AddDateTime("NOW", Now());
            return Ids(aWfDb.GetDataTable("SELECT DISTINCT A.IDUSERGROUP FROM STEP S JOIN ALLOWEDUSERGROUPTOACT A ON (A.IDSTEPTEMPLATE = S.IDSTEPTEMPLATE) "
                + "WHERE S.IDSTEP = @ID AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO ORDER BY A.IDUSERGROUP", lPars));
        }

        /// <summary>The user groups that may act on a step of the template.</summary>
        public static long[] getAllowedUserGroupsToAct(DBLib aWfDb, string aStepTemplateCode)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddString("CODE", aStepTemplateCode);
            lPars.AddDateTime("NOW", Now());
            return Ids(aWfDb.GetDataTable("SELECT DISTINCT A.IDUSERGROUP FROM STEPTEMPLATE ST JOIN ALLOWEDUSERGROUPTOACT A ON (A.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE) "
                + "WHERE ST.CODE = @CODE AND @NOW BETWEEN ST.VALIDFROM AND ST.VALIDTO AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO ORDER BY A.IDUSERGROUP", lPars));
        }

        /// <summary>Records the action (OPEN, NEXT, BACK, CLOSE ...) as done now by the user.</summary>
        public void InsertStepAction(string aActionCode, long aIdUser)
        {
            ParameterCollection lPars = new ParameterCollection(mDb);
            lPars.AddLong("IDSA", NewId(mDb, "STEPACTION"));
            lPars.AddLong("ID", mId);
            lPars.AddLong("IDACT", ListId(mDb, aActionCode));
            lPars.AddLong("IDUSER", aIdUser);
            lPars.AddDateTime("NOW", Now());
            mDb.ExecuteNonQuery("INSERT INTO STEPACTION (IDSTEPACTION, IDSTEP, IDACTTYPE, IDUSER, ACTIONDATE) VALUES (@IDSA, @ID, @IDACT, @IDUSER, @NOW)", lPars);
        }

        /// <summary>The owner becomes the step's only owner: the owners so far end one second
        /// back.</summary>
        public void SetStepOwner(long aIdOwner, long aIdUser)
        {
            mDb.InTransaction(() =>
            {
                EndOwners();
                AddStepOwner(aIdOwner, aIdUser);
            });
        }

        /// <summary>The owner joins the step's owners (unless owning it already).</summary>
        public void AddStepOwner(long aIdOwner, long aIdUser)
        {
            DateTime lNow = Now();
            ParameterCollection lPars = new ParameterCollection(mDb);
            lPars.AddLong("ID", mId);
            lPars.AddLong("IDOWNER", aIdOwner);
            lPars.AddDateTime("NOW", lNow);
            if (mDb.GetLongResult("SELECT COUNT(1) FROM STEPOWNER WHERE IDSTEP = @ID AND IDUSER = @IDOWNER AND @NOW BETWEEN VALIDFROM AND VALIDTO", lPars) > 0)
                return;
            lPars.AddLong("IDSO", NewId(mDb, "STEPOWNER"));
            lPars.AddDateTime("MAXDATE", sMaxDate);
            lPars.AddLong("IDUSER", aIdUser);
            mDb.ExecuteNonQuery("INSERT INTO STEPOWNER (IDSTEPOWNER, IDSTEP, IDUSER, VALIDFROM, VALIDTO, IDUSERCREATEDBY) VALUES (@IDSO, @ID, @IDOWNER, @NOW, @MAXDATE, @IDUSER)", lPars);
        }

        private void EndOwners()
        {
            DateTime lNow = Now();
            ParameterCollection lPars = new ParameterCollection(mDb);
            lPars.AddLong("ID", mId);
            lPars.AddDateTime("NOW", lNow);
            lPars.AddDateTime("BEFORE", lNow.AddSeconds(-1));
            mDb.ExecuteNonQuery("UPDATE STEPOWNER SET VALIDTO = @BEFORE WHERE IDSTEP = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO", lPars);
        }

        /// <summary>The step's owners now (IDUSER), the latest first.</summary>
        public DataTable getStepOwners()
        {
            ParameterCollection lPars = new ParameterCollection(mDb);
            lPars.AddLong("ID", mId);
            lPars.AddDateTime("NOW", Now());
            return mDb.GetDataTable("SELECT IDUSER, VALIDFROM FROM STEPOWNER WHERE IDSTEP = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY VALIDFROM DESC, IDSTEPOWNER DESC", lPars);
        }

        /// <summary>The owners now of the process's latest step of the template, the latest
        /// first.</summary>
        public static long[] getStepOwners(DBLib aWfDb, long aIdProcess, string aStepTemplateCode)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("IDPROCESS", aIdProcess);
            lPars.AddString("CODE", aStepTemplateCode);
            long lIdStep = aWfDb.GetLongResult("SELECT S.IDSTEP FROM STEP S JOIN STEPTEMPLATE ST ON (S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE) "
                + "WHERE S.IDPROCESS = @IDPROCESS AND ST.CODE = @CODE ORDER BY S.CREATEDAT DESC, S.IDSTEP DESC", lPars);
            if (lIdStep == long.MinValue)
                return new long[0];
            return Ids(new wfStep(aWfDb, lIdStep).getStepOwners());
        }

        /// <summary>
        /// Opens a step that waits to be opened (state INSERT): records OPEN, puts it in process
        /// and gives it the owners (in place of the ones it has with aReplaceOwners). Owners null
        /// leave the owners as they are. A step in another state stays as it is (OpenStepFailed).
        /// </summary>
        public StepActionResult OpenStep(long aIdUser, long[] aIdOwners, bool aReplaceOwners)
        {
            if (GetStateCode(mDb, mId, Now()) != "INSERT")
                return StepActionResult.OpenStepFailed;
            mDb.InTransaction(() =>
            {
                InsertStepAction("OPEN", aIdUser);
                SetObjectState("INPROCESS", aIdUser);
                if (aIdOwners != null)
                {
                    if (aReplaceOwners)
                        EndOwners();
                    foreach (long lIdOwner in aIdOwners)
                        AddStepOwner(lIdOwner, aIdUser);
                }
            });
            return StepActionResult.Success;
        }

        /// <summary>
        /// A new step (state INSERT) of the process from the template, in the process's group of
        /// the template's group template (made when missing) unless a group is given, named as the
        /// template unless a step to copy is given. Its rules are those of the step copied, else
        /// of the template, each replaced by the description given for its rule template.
        /// </summary>
        internal static long Create(DBLib aWfDb, long aIdProcess, long aIdStepTemplate, RuleDescription[] aRules, wfStep aCopyOf, long aIdUser)
        {
            DateTime lNow = Now();
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("ID", aIdStepTemplate);
            DataTable lTemplate = aWfDb.GetDataTable("SELECT NAME, NAMEENG, IDSTEPGROUPTEMPLATE FROM STEPTEMPLATE WHERE IDSTEPTEMPLATE = @ID", lPars);
            if (lTemplate.Rows.Count != 1)
                throw new ArgumentException("Step template " + aIdStepTemplate + " not found.", "aIdStepTemplate");
            DataRow lRow = lTemplate.Rows[0];

            wfStep lStep = new wfStep(aWfDb);
            lStep.IdProcess = aIdProcess;
            lStep.IdStepTemplate = aIdStepTemplate;
            if (aCopyOf != null)
            {
                lStep.IdStepGroup = aCopyOf.IdStepGroup;
                lStep.Name = aCopyOf.Name;
                lStep.mNameEng = aCopyOf.mNameEng;
            }
            else
            {
                lStep.IdStepGroup = lRow.IsNull("IDSTEPGROUPTEMPLATE") ? long.MinValue : StepGroup(aWfDb, aIdProcess, Convert.ToInt64(lRow["IDSTEPGROUPTEMPLATE"]));
                lStep.Name = lRow.IsNull("NAME") ? null : lRow["NAME"].ToString();
                lStep.mNameEng = lRow.IsNull("NAMEENG") ? null : lRow["NAMEENG"].ToString();
            }
            lStep.Code = NewCode(aWfDb, "S");
            lStep.StateCode = "INSERT";
            long lIdStep = lStep.Save(aIdUser);
            if (lIdStep < 0)
                throw lStep.LastError;

            lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("ID", aCopyOf != null ? aCopyOf.mId : aIdStepTemplate);
            lPars.AddDateTime("NOW", lNow);
            DataTable lSources = aWfDb.GetDataTable(aCopyOf != null
                ? "SELECT IDSTEPRULETEMPLATE, RULEDESC, MANUALLYEDITED FROM STEPRULE WHERE ID0 = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY IDSTEPRULE"
                : "SELECT IDSTEPRULETEMPLATE, RULEDESC, 'N' MANUALLYEDITED FROM STEPRULETEMPLATE WHERE IDSTEPTEMPLATE = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY IDSTEPRULETEMPLATE", lPars);
            foreach (DataRow lSource in lSources.Rows)
            {
                wfStepRule lRule = new wfStepRule(aWfDb);
                lRule.IdStepRuleTemplate = lSource.IsNull("IDSTEPRULETEMPLATE") ? long.MinValue : Convert.ToInt64(lSource["IDSTEPRULETEMPLATE"]);
                lRule.Id0 = lIdStep;
                lRule.Code = NewCode(aWfDb, "SR");
                lRule.RuleDesc = lSource.IsNull("RULEDESC") ? null : lSource["RULEDESC"].ToString();
                lRule.ManuallyEdited = lSource["MANUALLYEDITED"].ToString() == "Y";
                RuleDescription lGiven = aRules == null ? null : Array.Find(aRules, r => r != null && r.IdStepRuleTemplate == lRule.IdStepRuleTemplate);
                if (lGiven != null && lGiven.ruleDesc != lRule.RuleDesc)
                {
                    lRule.RuleDesc = lGiven.ruleDesc;
                    lRule.ManuallyEdited = true;
                }
                if (lRule.Save(aIdUser) < 0)
                    throw lRule.LastError;
            }
            return lIdStep;
        }

        /// <summary>The process's group of the group template, made when it has none.</summary>
        private static long StepGroup(DBLib aWfDb, long aIdProcess, long aIdStepGroupTemplate)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("IDPROCESS", aIdProcess);
            lPars.AddLong("IDSGT", aIdStepGroupTemplate);
            long lId = aWfDb.GetLongResult("SELECT MAX(IDSTEPGROUP) FROM STEPGROUP WHERE IDPROCESS = @IDPROCESS AND IDSTEPGROUPTEMPLATE = @IDSGT", lPars);
            if (lId != long.MinValue)
                return lId;
            lId = NewId(aWfDb, "STEPGROUP");
            lPars.AddLong("ID", lId);
            lPars.AddString("CODE", NewCode(aWfDb, "SG"));
            aWfDb.ExecuteNonQuery("INSERT INTO STEPGROUP (IDSTEPGROUP, IDSTEPGROUPTEMPLATE, IDPROCESS, CODE, NAME, NAMEENG) "
                + "SELECT @ID, IDSTEPGROUPTEMPLATE, @IDPROCESS, @CODE, NAME, NAMEENG FROM STEPGROUPTEMPLATE WHERE IDSTEPGROUPTEMPLATE = @IDSGT", lPars);
            return lId;
        }

        /// <summary>Links the step after the other (from now on).</summary>
        internal static void Link(DBLib aWfDb, long aIdBefore, long aIdAfter)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("ID", NewId(aWfDb, "STEPSEQUENCE"));
            lPars.AddLong("IDBEF", aIdBefore);
            lPars.AddLong("IDAFT", aIdAfter);
            lPars.AddDateTime("NOW", Now());
            lPars.AddDateTime("MAXDATE", sMaxDate);
            aWfDb.ExecuteNonQuery("INSERT INTO STEPSEQUENCE (IDSTEPSEQUENCE, IDSTEPBEFORE, IDSTEPAFTER, VALIDFROM, VALIDTO) VALUES (@ID, @IDBEF, @IDAFT, @NOW, @MAXDATE)", lPars);
        }

        /// <summary>Ends the valid links from (aFrom) or to (aTo) the step one second back.</summary>
        internal static void Unlink(DBLib aWfDb, long aIdStep, bool aFrom, bool aTo)
        {
            DateTime lNow = Now();
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("ID", aIdStep);
            lPars.AddDateTime("NOW", lNow);
            lPars.AddDateTime("BEFORE", lNow.AddSeconds(-1));
            if (aFrom)
                aWfDb.ExecuteNonQuery("UPDATE STEPSEQUENCE SET VALIDTO = @BEFORE WHERE IDSTEPBEFORE = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO", lPars);
            if (aTo)
                aWfDb.ExecuteNonQuery("UPDATE STEPSEQUENCE SET VALIDTO = @BEFORE WHERE IDSTEPAFTER = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO", lPars);
        }
    }
}
