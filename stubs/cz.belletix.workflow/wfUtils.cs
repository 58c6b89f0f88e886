// Stand-in for the workflow engine (cz.belletix.workflow.workflowbase): wfUtils, the engine's
// entry points over the WF database: make a process from its template, add steps to it, act on its
// active step (NEXT, BACK, CLOSE), and read its steps, the actions offered on a step, the rules of
// steps and of a process template, and the names of step templates.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using cz.belletix.db;

namespace cz.belletix.workflow.workflowbase
{
    public static class wfUtils
    {
        /// <summary>
        /// A new process from the valid process template with the code: its steps follow the
        /// template's order of step templates and wait to be opened; their rules are those of
        /// their templates, each replaced by the description given for its rule template.
        /// Returns the process's id, -1 when there is no such template.
        /// </summary>
        public static long CreateProcess(DBLib aWfDb, string aProcessTemplateCode, RuleDescription[] aRules, long aIdUser)
        {
            long lIdProcess = 0;
            aWfDb.InTransaction(() =>
            {
                lIdProcess = wfProcess.Create(aWfDb, aProcessTemplateCode, aRules, aIdUser);
            });
            return lIdProcess == long.MinValue ? -1 : lIdProcess;
        }

        /// <summary>
        /// Adds steps of the templates with the codes, in that order, after the last step of the
        /// process's order of steps; they wait to be opened.
        /// </summary>
        public static void AddStep(DBLib aWfDb, long aIdProcess, string[] aStepTemplateCodes, RuleDescription[] aRules, long aIdUser)
        {
            DateTime lNow = wfObject.Now();
            long lIdLast = wfProcess.GetActiveStepId(aIdProcess, aWfDb);
            if (lIdLast == long.MinValue)
                lIdLast = wfProcess.GetFirstStepId(aWfDb, aIdProcess);
            for (long lId = lIdLast; lId != long.MinValue; lId = wfStep.GetNextStepId(aWfDb, lId, true))
                lIdLast = lId;

            aWfDb.InTransaction(() =>
            {
                // Whatever the last step still leads to was canceled.
                if (lIdLast != long.MinValue)
                    wfStep.Unlink(aWfDb, lIdLast, true, false);
                foreach (string lCode in aStepTemplateCodes)
                {
                    ParameterCollection lPars = new ParameterCollection(aWfDb);
                    lPars.AddString("CODE", lCode);
                    lPars.AddDateTime("NOW", lNow);
                    long lIdStepTemplate = aWfDb.GetLongResult("SELECT IDSTEPTEMPLATE FROM STEPTEMPLATE WHERE CODE = @CODE AND @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY IDSTEPTEMPLATE DESC", lPars);
                    if (lIdStepTemplate == long.MinValue)
                        throw new ArgumentException("Step template " + lCode + " not found.", "aStepTemplateCodes");
                    long lIdStep = wfStep.Create(aWfDb, aIdProcess, lIdStepTemplate, aRules, null, aIdUser);
                    if (lIdLast != long.MinValue)
                        wfStep.Link(aWfDb, lIdLast, lIdStep);
                    lIdLast = lIdStep;
                }
            });
        }

        /// <summary>
        /// Acts on the process's step of the template that is in process:
        /// NEXT closes it and opens the step after it;
        /// BACK cancels it and makes the steps anew from the latest earlier step of the template
        /// CodeStepTemplateReturnTo (the step before it when not given) up to it, with the rules
        /// RuleDescriptions where given, and opens the first of them;
        /// CLOSE closes it, cancels the steps waiting after it and closes the process.
        /// The step opened gets the owners IdStepOwners when aSetOwners is set; BACK gives it the
        /// owners of the step returned to otherwise. The step after NEXT stays waiting without
        /// aOpenNextStep.
        /// </summary>
        public static StepActionResult ActStep(DBLib aWfDb, long aIdProcess, string aStepTemplateCode, string aActionCode, Hashtable aAttributes, long aIdUser, bool aOpenNextStep, bool aSetOwners)
        {
            DateTime lNow = wfObject.Now();
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("ID", aIdProcess);
            lPars.AddString("CODE", aStepTemplateCode);
            lPars.AddDateTime("NOW", lNow);
            long lIdStep = aWfDb.GetLongResult("SELECT S.IDSTEP FROM STEP S JOIN STEPTEMPLATE ST ON (S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE) "
                + "WHERE S.IDPROCESS = @ID AND ST.CODE = @CODE AND GetObjectStateCode(S.IDSTEP, @NOW) = 'INPROCESS' ORDER BY S.IDSTEP DESC", lPars);
            if (lIdStep == long.MinValue)
                return StepActionResult.StepNotActive;
            wfStep lStep = new wfStep(aWfDb, lIdStep);
            long[] lOwners = aAttributes == null ? null : aAttributes[wfActionAttributeType.IdStepOwners] as long[];
            if (!aSetOwners)
                lOwners = null;

            switch (aActionCode)
            {
                case "NEXT":
                {
                    long lIdNext = lStep.GetNextStepId(true);
                    if (lIdNext == long.MinValue)
                        return StepActionResult.NoNextStep;
                    wfStep lNext = new wfStep(aWfDb, lIdNext);
                    if (aOpenNextStep && lNext.StateCode != "INSERT")
                        return StepActionResult.OpenStepFailed;
                    return InTransaction(aWfDb, () =>
                    {
                        lStep.InsertStepAction("NEXT", aIdUser);
                        lStep.SetObjectState("CLOSED", aIdUser);
                        return aOpenNextStep ? lNext.OpenStep(aIdUser, lOwners, true) : StepActionResult.Success;
                    });
                }

                case "CLOSE":
                    return InTransaction(aWfDb, () =>
                    {
                        lStep.InsertStepAction("CLOSE", aIdUser);
                        lStep.SetObjectState("CLOSED", aIdUser);
                        for (long lId = lStep.GetNextStepId(true); lId != long.MinValue; lId = wfStep.GetNextStepId(aWfDb, lId, true))
                        {
                            wfStep lWaiting = new wfStep(aWfDb, lId);
                            if (lWaiting.StateCode == "INSERT")
                                lWaiting.SetObjectState("CANCELED", aIdUser);
                        }
                        wfObject.SetState(aWfDb, aIdProcess, "CLOSED", aIdUser);
                        return StepActionResult.Success;
                    });

                case "BACK":
                {
                    string lReturnTo = aAttributes == null ? null : aAttributes[wfActionAttributeType.CodeStepTemplateReturnTo] as string;
                    RuleDescription[] lRules = aAttributes == null ? null : aAttributes[wfActionAttributeType.RuleDescriptions] as RuleDescription[];
                    // The steps from the one returned to up to this one, in order.
                    List<wfStep> lSegment = new List<wfStep> { lStep };
                    HashSet<long> lSeen = new HashSet<long> { lIdStep };
                    long lIdEarlier = lStep.GetPreviousStepId(true);
                    while (true)
                    {
                        if (lIdEarlier == long.MinValue || !lSeen.Add(lIdEarlier))
                            return StepActionResult.NoStepToReturnTo;
                        wfStep lEarlier = new wfStep(aWfDb, lIdEarlier);
                        lSegment.Insert(0, lEarlier);
                        if (lReturnTo == null || lEarlier.getCodeStepTemplate() == lReturnTo)
                            break;
                        lIdEarlier = lEarlier.GetPreviousStepId(true);
                    }
                    long lIdBefore = lSegment[0].GetPreviousStepId(true);
                    long lIdAfter = lStep.GetNextStepId(true);
                    long[] lReturnOwners = lOwners ?? wfObject.Ids(lSegment[0].getStepOwners());
                    return InTransaction(aWfDb, () =>
                    {
                        lStep.InsertStepAction("BACK", aIdUser);
                        lStep.SetObjectState("CANCELED", aIdUser);
                        foreach (wfStep lOld in lSegment)
                            wfStep.Unlink(aWfDb, lOld.Id, true, true);
                        long lIdPrevious = lIdBefore, lIdFirst = long.MinValue;
                        foreach (wfStep lOld in lSegment)
                        {
                            long lIdNew = wfStep.Create(aWfDb, aIdProcess, lOld.IdStepTemplate, lRules, lOld, aIdUser);
                            if (lIdPrevious != long.MinValue)
                                wfStep.Link(aWfDb, lIdPrevious, lIdNew);
                            if (lIdFirst == long.MinValue)
                                lIdFirst = lIdNew;
                            lIdPrevious = lIdNew;
                        }
                        if (lIdAfter != long.MinValue)
                            wfStep.Link(aWfDb, lIdPrevious, lIdAfter);
                        return new wfStep(aWfDb, lIdFirst).OpenStep(aIdUser, lReturnOwners, true);
                    });
                }

                default:
                    return StepActionResult.UnknownAction;
            }
        }

        private static StepActionResult InTransaction(DBLib aWfDb, Func<StepActionResult> aWork)
        {
            bool lOwn = aWfDb.BeginTransaction();
            try
            {
                StepActionResult lResult = aWork();
                if (lOwn)
                {
                    if (lResult == StepActionResult.Success)
                        aWfDb.CommitTransaction();
                    else
                        aWfDb.RollbackTransaction();
                }
                return lResult;
            }
            catch
            {
                if (lOwn)
                    aWfDb.RollbackTransaction();
                throw;
            }
        }

        /// <summary>The process's step in process, long.MinValue when none is.</summary>
        public static long GetActiveStep(DBLib aWfDb, long aIdProcess)
        {
            return wfProcess.GetActiveStepId(aIdProcess, aWfDb);
        }

        /// <summary>The valid rules (XML text) of the steps, step by step; a step without rules
        /// adds none.</summary>
        public static string[] GetStepRules(DBLib aWfDb, long[] aIdSteps)
        {
            List<string> lRules = new List<string>();
            foreach (DataRow lRow in Rules(aWfDb, aIdSteps))
                lRules.Add(lRow["RULEDESC"].ToString());
            return lRules.ToArray();
        }

        /// <summary>The valid rules of the steps with their rule templates.</summary>
        public static RuleDescription[] GetStepRuleDescriptions(DBLib aWfDb, long[] aIdSteps)
        {
            List<RuleDescription> lRules = new List<RuleDescription>();
            foreach (DataRow lRow in Rules(aWfDb, aIdSteps))
            {
                RuleDescription lRule = new RuleDescription();
                lRule.IdStepRuleTemplate = lRow.IsNull("IDSTEPRULETEMPLATE") ? long.MinValue : Convert.ToInt64(lRow["IDSTEPRULETEMPLATE"]);
                lRule.ruleDesc = lRow["RULEDESC"].ToString();
                lRules.Add(lRule);
            }
            return lRules.ToArray();
        }

        private static List<DataRow> Rules(DBLib aWfDb, long[] aIdSteps)
        {
            List<DataRow> lRows = new List<DataRow>();
            if (aIdSteps == null)
                return lRows;
            DateTime lNow = wfObject.Now();
            foreach (long lIdStep in aIdSteps)
            {
                ParameterCollection lPars = new ParameterCollection(aWfDb);
                lPars.AddLong("ID", lIdStep);
                lPars.AddDateTime("NOW", lNow);
                foreach (DataRow lRow in aWfDb.GetDataTable("SELECT IDSTEPRULETEMPLATE, RULEDESC FROM STEPRULE WHERE ID0 = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY IDSTEPRULE", lPars).Rows)
                    lRows.Add(lRow);
            }
            return lRows;
        }

        /// <summary>
        /// The actions offered on the step (by its template), named in the language, each with
        /// the user groups that may act on the step.
        /// </summary>
        public static wfActionInfo[] GetActions(DBLib aWfDb, long aIdStep, string aLanguage)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("ID", aIdStep);
            lPars.AddString("LANG", aLanguage);
            lPars.AddDateTime("NOW", wfObject.Now());
            DataTable lActions = aWfDb.GetDataTable("SELECT L.CODE, GetObjectName(L.IDLIST, @LANG) NAME FROM STEP S "
                + "JOIN STEPTEMPLATEACTION A ON (A.IDSTEPTEMPLATE = S.IDSTEPTEMPLATE) JOIN LIST L ON (L.IDLIST = A.IDACTTYPE) "
                + "WHERE S.IDSTEP = @ID AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO ORDER BY A.IDSTEPTEMPLATEACTION", lPars);
            long[] lGroups = wfStep.getAllowedUserGroupsToAct(aWfDb, aIdStep);
            wfActionInfo[] lInfos = new wfActionInfo[lActions.Rows.Count];
            for (int i = 0; i < lInfos.Length; i++)
            {
                lInfos[i] = new wfActionInfo();
                lInfos[i].ActionCode = lActions.Rows[i]["CODE"].ToString();
                lInfos[i].ActionName = lActions.Rows[i]["NAME"].ToString();
                lInfos[i].IdUserGroupsAllowed = (long[])lGroups.Clone();
            }
            return lInfos;
        }

        /// <summary>
        /// The process's steps, one DataSet a step group (in the order the groups began), each
        /// with the table STEP (IDSTEP, CODE, IDSTEPTEMPLATE, STEPTEMPLATECODE, STEPNAME,
        /// IDSTEPGROUP, STATECODE); the canceled steps only with aIncludeCanceled.
        /// </summary>
        public static DataSet[] GetSteps(DBLib aWfDb, long aIdProcess, bool aIncludeCanceled)
        {
            DataTable lSteps = wfProcess.Steps(aWfDb, aIdProcess, aIncludeCanceled);
            List<DataSet> lGroups = new List<DataSet>();
            Dictionary<string, DataTable> lByGroup = new Dictionary<string, DataTable>();
            foreach (DataRow lRow in lSteps.Rows)
            {
                string lGroup = lRow["IDSTEPGROUP"].ToString();
                DataTable lTable;
                if (!lByGroup.TryGetValue(lGroup, out lTable))
                {
                    lTable = lSteps.Clone();
                    lTable.TableName = "STEP";
                    DataSet lSet = new DataSet();
                    lSet.Tables.Add(lTable);
                    lGroups.Add(lSet);
                    lByGroup.Add(lGroup, lTable);
                }
                lTable.ImportRow(lRow);
            }
            return lGroups.ToArray();
        }

        /// <summary>
        /// The step templates of the process's template that can be added to it (none of its
        /// steps of the template waits or is in process): table STEPTEMPLATE (IDSTEPTEMPLATE,
        /// CODE, NAME, STEPORDER).
        /// </summary>
        public static DataSet GetStepsToAdd(DBLib aWfDb, long aIdProcess)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("ID", aIdProcess);
            lPars.AddDateTime("NOW", wfObject.Now());
            DataSet lSet = new DataSet();
            DataTable lTable = aWfDb.GetDataTable("SELECT ST.IDSTEPTEMPLATE, ST.CODE, ST.NAME, ST.STEPORDER FROM PROCESS P "
                + "JOIN STEPTEMPLATE ST ON (ST.IDPROCESSTEMPLATE = P.IDPROCESSTEMPLATE) WHERE P.IDPROCESS = @ID AND @NOW BETWEEN ST.VALIDFROM AND ST.VALIDTO "
                + "AND NOT EXISTS (SELECT 1 FROM STEP S WHERE S.IDPROCESS = P.IDPROCESS AND S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE "
                + "AND GetObjectStateCode(S.IDSTEP, @NOW) IN ('INSERT', 'INPROCESS')) ORDER BY ST.STEPORDER, ST.IDSTEPTEMPLATE", lPars);
            lTable.TableName = "STEPTEMPLATE";
            lSet.Tables.Add(lTable);
            return lSet;
        }

        /// <summary>
        /// The valid rule templates of the step templates of the process template with the code:
        /// Tables[0] (IDSTEPRULETEMPLATE, IDSTEPTEMPLATE, STEPTEMPLATECODE, CODE, RULEDESC).
        /// </summary>
        public static DataSet GetProcesTemplateRules(DBLib aWfDb, string aProcessTemplateCode)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddString("CODE", aProcessTemplateCode);
            lPars.AddDateTime("NOW", wfObject.Now());
            DataSet lSet = new DataSet();
            DataTable lTable = aWfDb.GetDataTable("SELECT RT.IDSTEPRULETEMPLATE, RT.IDSTEPTEMPLATE, ST.CODE STEPTEMPLATECODE, RT.CODE, RT.RULEDESC "
                + "FROM PROCESSTEMPLATE PT JOIN STEPTEMPLATE ST ON (ST.IDPROCESSTEMPLATE = PT.IDPROCESSTEMPLATE) "
                + "JOIN STEPRULETEMPLATE RT ON (RT.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE) WHERE PT.CODE = @CODE "
                + "AND @NOW BETWEEN PT.VALIDFROM AND PT.VALIDTO AND @NOW BETWEEN ST.VALIDFROM AND ST.VALIDTO AND @NOW BETWEEN RT.VALIDFROM AND RT.VALIDTO "
                + "ORDER BY ST.STEPORDER, RT.IDSTEPRULETEMPLATE", lPars);
            lTable.TableName = "STEPRULETEMPLATE";
            lSet.Tables.Add(lTable);
            return lSet;
        }

        /// <summary>The name in the language of the valid step template with the code; empty when
        /// there is none.</summary>
        public static string GetStepTemplateName(DBLib aWfDb, string aStepTemplateCode, string aLanguage)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddString("CODE", aStepTemplateCode);
            lPars.AddString("LANG", aLanguage);
            lPars.AddDateTime("NOW", wfObject.Now());
            return aWfDb.GetResult("SELECT GetObjectName(IDSTEPTEMPLATE, @LANG) FROM STEPTEMPLATE WHERE CODE = @CODE AND @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY IDSTEPTEMPLATE DESC", lPars);
        }
    }
}
