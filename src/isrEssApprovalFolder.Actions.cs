/*
 * Adds the workflow-action logic of the approval folder: which workflow actions a user may see or
 * run at the folder's active step, which earlier steps the folder can jump back to, and checks on
 * the folder's documents and limits. The checks read folder documents by fixed document codes
 * through GetFolderDocumentId and load them into typed wrappers. They also read the active step
 * and its actions from the workflow database (mWfDB) and approval procedures from the main
 * database (DB). IsUserActionAllowed and GetAllowedActions use GetClosedStepsForActions to decide
 * whether BACK is offered. JumpBackToStep performs the move inside transactions on both databases.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using cz.belletix.db;
using cz.belletix.isor.Frame;
using cz.belletix.workflow.workflowbase;
using RB.Isor.Common.Lists;
using RM;

namespace cz.belletix.ISRCorporateBase
{
    public partial class isrEssApprovalFolder: isrFolder
    {
        /// <summary>
        /// Returns true only when the active step uses one of the two sales step templates and the
        /// "C_CSTA/001" document's ClientAgreement holds the text "NULL", which is a string value
        /// and not a null reference. At any other step it returns false without loading the
        /// document.
        /// </summary>
        public bool IsEmptyRequiredClientStandpoint()
        {
            string stepTemplateCode = GetActiveStepTemplateCode(DB, mWfDB, mID);
            if (stepTemplateCode != STEPTEMPLATECODE_SALES && stepTemplateCode != STEPTEMPLATECODE_SALES_OLD)
                return false;
            long idClientStandpoint = GetFolderDocumentId(DB, mID, false, "C_CSTA/001");
            isrClientStandpoint clientStandpoint = new isrClientStandpoint(DB, idClientStandpoint);
            return clientStandpoint.ClientAgreement == "NULL";
        }

        /// <summary>
        /// Reads the "C_APPATR/001" document and returns true when IdIndustryNew is null or does
        /// not resolve through Industry.GetById. It returns false only when an industry record is
        /// found.
        /// </summary>
        public bool IsNaceAndGicsEmpty()
        {
            long idDocument = GetFolderDocumentId(DB, ID, false, "C_APPATR/001");
            isrApprovalAttributeDoc approvalAttr = new isrApprovalAttributeDoc(DB, idDocument);
            if(approvalAttr.IdIndustryNew == null)
            {
                return true;
            }
            Industry industry = Industry.GetById(Convert.ToInt64(approvalAttr.IdIndustryNew));
            if(industry == null)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Metoda zkontroluje zda limity obsahují hodnotu použitou v propočtu rizikovosti 
        /// </summary>
        /// <returns></returns>
        public string ExistsLimitsRequestType()
        {
            // Walks the limits of the "C_OLI/001" document and returns the request type of the
            // first limit for which ProcessLimitChanged reports true. That early return skips
            // SetProcessGravity. Only when no limit reports true, including when there are no
            // limits at all, is SetProcessGravity run and null returned.
            long idLimits = isrFolder.GetFolderDocumentId(DB, ID, false, "C_OLI/001");
            DataTable dt = isrLimitOverView.GetLimits(DB, idLimits);
            // One variable serves as the out argument for every limit, so the value returned is
            // the one written by the call that returned true.
            string limitRequestType = null;
            foreach (DataRow row in dt.Rows)
            {
                long idLimit = Convert.ToInt64(row["IDDOCUMENTITEM"]);
                if (isrLimit.ProcessLimitChanged(DB, idLimit, out limitRequestType))
                {
                    return limitRequestType;
                }
            }
            SetProcessGravity(DB, ID, idLimits);
            return null;
        }


        /// <summary>
        /// Metoda přepočítá limit v EUR dle aktuálního kurzu
        /// </summary>
        public void RecountByCurrencyRate()
        {
            // Recomputes the four EUR amounts of each limit in the "C_OLI/001" document and saves
            // each limit on its own; this method opens no transaction. Each conversion call reads
            // DateTime.Now again.
            long idLimits = isrFolder.GetFolderDocumentId(DB, Convert.ToInt64(ID), false, "C_OLI/001");
            DataTable dt = isrLimitOverView.GetLimits(DB, idLimits);
            foreach (DataRow row in dt.Rows)
            {
                isrLimit limit = new isrLimit(DB, mWfDB, Convert.ToInt64(row["IDDOCUMENTITEM"]), mLanguage);
                // Items of type 100800 or 100802 are converted from their own IdLimitCurrency.
                // Every other item goes through GetCZKInEUR, and only when IsManuallySet is not
                // "Y". Manually set limits keep their stored EUR amounts and are not saved.
                if (limit.IdDocumentItemType == 100800 || limit.IdDocumentItemType == 100802)
                {
                    limit.Outstand_EUR = CurrencyRate.GetAmountInEUR(DB, limit.Outstand,
                        limit.IdLimitCurrency, DateTime.Now);
                    limit.Existing_EUR = CurrencyRate.GetAmountInEUR(DB, limit.Existing,
                        limit.IdLimitCurrency, DateTime.Now);
                    limit.New_EUR = CurrencyRate.GetAmountInEUR(DB, limit.New,
                        limit.IdLimitCurrency, DateTime.Now);
                    limit.Change_EUR = CurrencyRate.GetAmountInEUR(DB, limit.Change,
                        limit.IdLimitCurrency, DateTime.Now);
                    limit.Save(UserIdentity.Current.IdUser, UserIdentity.Current.ShortName, DateTime.Now);
                }
                else
                {
                    if (limit.IsManuallySet != "Y")
                    {
                        limit.Outstand_EUR = CurrencyRate.GetCZKInEUR(DB, limit.Outstand, DateTime.Now);
                        limit.Existing_EUR = CurrencyRate.GetCZKInEUR(DB, limit.Existing, DateTime.Now);
                        limit.New_EUR = CurrencyRate.GetCZKInEUR(DB, limit.New, DateTime.Now);
                        limit.Change_EUR = CurrencyRate.GetCZKInEUR(DB, limit.Change, DateTime.Now);
                        limit.Save(UserIdentity.Current.IdUser, UserIdentity.Current.ShortName, DateTime.Now);
                    }
                }
            }
            // These two properties are set even when the document has no limits, so the recount is
            // recorded as done in every case.
            LastRecountAt = DateTime.Now;
            AdHocRecount = false;
        }

        /// <summary>
        /// Returns a one-element array that holds only this folder's id as a string.
        /// </summary>
        protected override string[] GetFolderIds()
        {
            string[] results = new string[] { mID.ToString() };
            return results;
        }

        /// <summary>
        /// Uses the first id returned for the active step; indexing throws if no active step id
        /// comes back. It returns the allowed group ids of the first action whose code matches
        /// exactly, or null when the step has no such action.
        /// </summary>
        public long[] GetAllowedGroupsForAction(string aActionCode)
        {
            string[] ids = new string[] { mID.ToString() };
            long idStep = GetActiveStepIds(DB, mWfDB, ids)[0];
            wfActionInfo[] actions = wfUtils.GetActions(mWfDB, idStep, mLanguage);
            foreach (wfActionInfo action in actions)
            {
                if (action.ActionCode == aActionCode)
                    return action.IdUserGroupsAllowed;
            }
            return null;
        }

        /// <summary>
        /// Approval-type codes are folded into NEXT, so their permission and state checks use the
        /// NEXT action of the active step. The checks run in a fixed order and stop at the first
        /// failure: the action exists (A), the user is in an allowed group (B), documents are in
        /// the required state (C), BACK has a closed step to return to (D), and NEXT at the risk L3
        /// step has an approval authority (E).
        /// </summary>
        public static bool IsUserActionAllowed(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdUser, string aActionCode, string aCurrentStep)
        {
            if (aActionCode == "AGREE2" || aActionCode == "REFER" || aActionCode == "ESCALATE" || aActionCode == "AGREE" || aActionCode == "REFUSE")
                aActionCode = "NEXT";
            string[] ids = new string[] { aIdFolder.ToString() };
            long idStep = GetActiveStepIds(aDb, aWfDb, ids)[0];
            // Action names and the folder are loaded with the fixed language "CZ", because only
            // codes and group ids are compared here.
            wfActionInfo[] actions = wfUtils.GetActions(aWfDb, idStep, "CZ");
            wfActionInfo currAction = Array.Find(actions, delegate (wfActionInfo i)
            {
                return i.ActionCode.Equals(aActionCode);
            });
            // The folder is loaded before the first check, so it is loaded even when the action
            // turns out to be missing.
            isrEssApprovalFolder vFolder = new isrEssApprovalFolder(aDb, aWfDb, aIdFolder, "CZ");
            if (currAction == null)
            {
                // The trailing letter in each debug message identifies which check rejected the
                // action.
                log.Debug(String.Format("ESS.IsUserActionAllowed A:{0} S:{1} F:{2} U:{3} A", aActionCode, aCurrentStep, aIdFolder, aIdUser));
                return false;
            }
            if (!UserDb.IsUserInGroup(aDb, aIdUser, currAction.IdUserGroupsAllowed))
            {
                log.Debug(String.Format("ESS.IsUserActionAllowed A:{0} S:{1} F:{2} U:{3} B", aActionCode, aCurrentStep, aIdFolder, aIdUser));
                return false;
            }
            if (aActionCode == "NEXT" || aActionCode == "CLOSE" || aActionCode == "BACK" || aActionCode == "ESCALATE" || aActionCode == "BUSINESSCLOSE")
            {
                if (!vFolder.VerifyAllDocumentStates())
                {
                    log.Debug(String.Format("ESS.IsUserActionAllowed A:{0} S:{1} F:{2} U:{3} C", aActionCode, aCurrentStep, aIdFolder, aIdUser));
                    return false;
                }
            }
            if (currAction.ActionCode == "BACK")
            {
                // BACK is refused when GetClosedStepsForActions, called without the current step,
                // finds no earlier step that qualifies.
                List<StepInfo> stepsActions = GetClosedStepsForActions(aDb, aWfDb, aIdFolder, false, aCurrentStep);
                if (stepsActions.Count == 0)
                {
                    log.Debug(String.Format("ESS.IsUserActionAllowed A:{0} S:{1} F:{2} U:{3} D", aActionCode, aCurrentStep, aIdFolder, aIdUser));
                    return false;
                }
            }
            if (aCurrentStep == isrEssApprovalFolder.STEPTEMPLATECODE_RISK_L3 && aActionCode == "NEXT")
            {
                if (vFolder.ApprovalAuthorityName == "")
                {
                    log.Debug(String.Format("ESS.IsUserActionAllowed A:{0} S:{1} F:{2} U:{3} E", aActionCode, aCurrentStep, aIdFolder, aIdUser));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the table of actions shown to the user for the active step. Some actions are
        /// dropped and others stay visible with an explanatory suffix on their name. ESCALATE,
        /// BUSINESSCLOSE, OPEN and DELETEDACTION are never listed. Texts are Czech when mLanguage
        /// is "CZ" and English otherwise.
        /// </summary>
        public DataTable GetAllowedActions(long aIdUser)
        {
            DataTable vTable = new DataTable();
            vTable.Columns.Add("ACTIONNAME");
            vTable.Columns.Add("ACTIONCODE");
            vTable.Columns.Add("IDUSERGROUPSALLOWED");
            vTable.Columns.Add("ORDERNUM");
            string[] ids = new string[] { mID.ToString() };
            long idStep = GetActiveStepIds(DB, mWfDB, ids)[0];
            wfStep step = new wfStep(mWfDB, idStep);
            string stepTemplateCode = step.getCodeStepTemplate();
            wfActionInfo[] actions = wfUtils.GetActions(mWfDB, idStep, mLanguage);
            ArrayList vActions = new ArrayList();
            foreach(wfActionInfo action in actions)
            {
                // BACK is dropped when there is no earlier closed step to jump to.
                if (action.ActionCode == "BACK" && GetClosedStepsForActions(DB, mWfDB, ID, false, stepTemplateCode).Count == 0)
                {
                    continue;//skok bez plnění podmínek
                }
                if (action.ActionCode == "BACK")
                {
                    // At the three CRS business steps, BACK stays only when the "C_STAP/001"
                    // standpoint's current resolution is "N" or "B".
                    if (stepTemplateCode == STEPTEMPLATECODE_OBCHOD_L1_CRS || stepTemplateCode == STEPTEMPLATECODE_OBCHOD_L2_CRS || stepTemplateCode == STEPTEMPLATECODE_OBCHOD_L3_CRS)
                    {
                        string standpointResolution = isrStandpoint.GetCurrentStepResolution(DB, mWfDB, GetFolderDocumentId(DB, ID, false, "C_STAP/001"));
                        if (standpointResolution != "N" && standpointResolution != "B")
                        {
                            continue;//skok na CRS stanovisko bude možný pouze pro stanovisko s kladným nebo podmíněně kladným výsledkem
                        }
                    }
                }

                if (action.ActionCode == "ESCALATE" || action.ActionCode == "BUSINESSCLOSE")
                    continue;

                // A missing permission does not remove the action; it stays listed with a suffix,
                // so the user sees why it cannot be used.
                if (!UserDb.IsUserInGroup(DB, aIdUser, action.IdUserGroupsAllowed))
                {
                    action.ActionName += (mLanguage == "CZ") ? " (Uživatel nemá oprávnění akci provádět)" : " (User does not have permission to perform the action)";
                }
                else if (stepTemplateCode == STEPTEMPLATECODE_NADRIZENY_AM || stepTemplateCode == STEPTEMPLATECODE_RISK_L3)
                {
                    // At the superior-AM and risk L3 steps, NEXT, LEVEL3 and CRS get a note when
                    // no approval authority has been set, but they remain listed.
                    if (action.ActionCode == "NEXT" || action.ActionCode == "LEVEL3" || action.ActionCode == "CRS")
                    {
                        if (ApprovalAuthorityName == "")
                        {
                            action.ActionName += (mLanguage == "CZ") ? " (Nebyla určena schvalovací autorita)" : " (Approval authority has not been determined)";
                        }
                    }
                }
                // LEVEL3 is offered only for the authority "Level III". CRS at the superior-AM
                // step follows the same rule.
                if (ApprovalAuthorityName != "Level III" && action.ActionCode == "LEVEL3")
                    continue;
                if (ApprovalAuthorityName != "Level III" && action.ActionCode == "CRS" && stepTemplateCode == STEPTEMPLATECODE_NADRIZENY_AM)
                    continue;

                // This lookup runs again on each pass of the loop and does not depend on the
                // action.
                long idMainApprovalProcedure = GetLatestIdMainApprovalProcedure(DB, ID);
                // With authority "Level III" at the superior-AM step, NEXT is hidden unless the
                // user is in the group allowed at the L3 business step. That group is chosen from
                // the latest main procedure's large-corporate flag, its region and industry, and
                // whether the "C_STAP/001" standpoint is simple.
                if (action.ActionCode == "NEXT" && stepTemplateCode == STEPTEMPLATECODE_NADRIZENY_AM && ApprovalAuthorityName == "Level III" &&
                    !UserDb.IsUserInGroup(DB, aIdUser, GetAllowedUserGroupToStep(STEPTEMPLATECODE_OBCHOD_L3, IsProcedureLargeCorporate(DB, idMainApprovalProcedure), GetProcedureRegionIndustry(DB, idMainApprovalProcedure), isrStandpoint.LoadIsSimple(DB, GetFolderDocumentId(DB, ID, false, "C_STAP/001")))))
                    continue;

                if (action.ActionCode == "OPEN")
                    continue;

                vActions.Add(action);
            }

            // When documents are not in their required state, the moving actions get a documents
            // note. An action whose name already ends with ")" keeps its earlier note, so "Next
            // (User does not have permission to perform the action)" is left unchanged.
            if (VerifyAllDocumentStates() == false)
            {
                foreach(wfActionInfo action in vActions)
                {
                    if (action.ActionCode == "NEXT" || action.ActionCode == "CLOSE" || action.ActionCode == "BACK" || action.ActionCode == "LEVEL3" || action.ActionCode == "CRS" || action.ActionCode == "BUSINESSCLOSE")
                    {
                        if (!action.ActionName.EndsWith(")"))
                            action.ActionName += (mLanguage == "CZ") ? " (Dokumenty nejsou v požadovaném stavu)" : " (Documents are not in the required condition)";
                    }
                }
            }
            foreach (wfActionInfo action in vActions)
            {
                if (action.ActionCode == "DELETEDACTION")
                    continue;
                DataRow vRow = vTable.NewRow();
                vRow["ACTIONNAME"] = action.ActionName;
                vRow["ACTIONCODE"] = action.ActionCode;
                vRow["IDUSERGROUPSALLOWED"] = action.IdUserGroupsAllowed;
                // The order number comes from GetActionInfoOrder for the action code.
                vRow["ORDERNUM"] = GetActionInfoOrder(action.ActionCode);
                vTable.Rows.Add(vRow);
            }
            // Only the DefaultView is sorted; the Rows collection stays in insertion order, so
            // callers must read through DefaultView to get the ordering.
            vTable.DefaultView.Sort = "ORDERNUM";
            return vTable;
        }

        /// <summary>
        /// Maps the approval authority name to a subprocess template code. "Level III" maps to the
        /// client subprocess. Any unlisted name, including "Head of workout" and an empty name,
        /// yields an empty string.
        /// </summary>
        public string GetSubProcessTemplateCode()
        {
            switch (ApprovalAuthorityName)
            {
                case "Level III":
                    return SUBPROCESSCODE_CLIENT;
                case "Level II":
                    return SUBPROCESSCODE_LEVEL2;
                case "Level I":
                    return SUBPROCESSCODE_LEVEL1;
                case "CC":
                    return SUBPROCESSCODE_CC;
                case "EC via CC":
                    return SUBPROCESSCODE_ECCC;
            }
            return String.Empty;
        }

        public bool CanEscalate()
        {
            // This overwrites the shared mSqlString field. Any approval procedure of type 11110 on
            // the folder blocks escalation, whichever main procedure it belongs to.
            mSqlString = "SELECT COUNT(1) FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = @ID AND IDAPPROVALPROCEDURETYPE = 11110";
            ParameterCollection vCol = new ParameterCollection(DB);
            vCol.AddLong("ID", mID);
            long result = DB.GetLongResult(mSqlString, vCol);
            if (result > 0)//duplicitní volání BUSINESSCLOSE
                return false;

            // Escalation is possible only for these four authority names.
            if (ApprovalAuthorityName == "Level III" || ApprovalAuthorityName == "Level II" || ApprovalAuthorityName == "Level I" || ApprovalAuthorityName == "Head of workout")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns false when a type 11110 procedure exists under the folder's latest main approval
        /// procedure. Otherwise it returns true only if some folder step built from the risk L3
        /// template is CLOSED.
        /// </summary>
        public bool CanBackToLevelIII()
        {
            mSqlString = "SELECT COUNT(1) FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = @ID AND IDAPPROVALPROCEDURETYPE = 11110 AND IDMAINAPPROVALPROCEDURE = @IDMAIN";
            ParameterCollection vCol = new ParameterCollection(DB);
            vCol.AddLong("ID", mID);
            vCol.AddLong("IDMAIN", GetLatestIdMainApprovalProcedure(DB, mID));
            long result = DB.GetLongResult(mSqlString, vCol);
            if (result != 0)
                return false;
            DataTable vDt = GetFolderSteps(false);
            DataRow[] vRows = vDt.Select("STATECODE = 'CLOSED' AND STEPTEMPLATECODE IN ('" + STEPTEMPLATECODE_RISK_L3 + "')");
            return vRows.Length > 0;
        }

        /// <summary>
        /// Requires three things: the user may edit the folder's documents, the active step is not
        /// "ST/009/01" or "ST/010/01", and the "C_RSTA/001" document is in state INPROCESS.
        /// </summary>
        public bool CanStandpointRequest(long aIdUser)
        {
            if (!CanEditFolderDocuments(aIdUser))
                return false;
            string stepTemplateCode = GetActiveStepTemplateCode(DB, mWfDB, mID);
            if (stepTemplateCode == "ST/009/01" || stepTemplateCode == "ST/010/01")
                return false;
            return isrDocument.GetDocumentState(DB, GetFolderDocumentId(DB, ID, false, "C_RSTA/001")) == "INPROCESS";//requestStandpoint
        }

        /// <summary>
        /// Wraps a single step template, with its localized name and order, in the same list shape
        /// that GetClosedStepsForActions returns.
        /// </summary>
        public static List<StepInfo> GetOneStepForAction(DBLib aWfDb, string stepCodeTemplate, string codeLanguage)
        {
            return new List<StepInfo>() { new StepInfo(stepCodeTemplate, wfUtils.GetStepTemplateName(aWfDb, stepCodeTemplate, codeLanguage), GetStepTemplateOrder(stepCodeTemplate)) };
        }

        /// <summary>
        /// Lists the earlier steps of the latest main approval procedure that a folder may jump
        /// back to, sorted by ascending template order. It returns an empty list when there is no
        /// main procedure (id 0 or less) or when no procedure row carries an external process.
        /// </summary>
        public static List<StepInfo> GetClosedStepsForActions(DBLib aDb, DBLib aWfDb, long aIdFolder, bool aIncludeCurrent, string activeStep)
        {
            long idMainApprovalProcedure = GetLatestIdMainApprovalProcedure(aDb, aIdFolder);
            List<StepInfo> vTemplates = new List<StepInfo>();
            if (idMainApprovalProcedure > 0)
            {
                // The first query collects the main procedure and its subprocedures, keeping only
                // rows that have a workflow process id.
                DataTable vDt = new DataTable();
                //step
                string vSqlString = @"SELECT CODE, NAME, IDEXTERNALPROCESS, CREATEDAT 
									FROM RM_APPROVALPROCEDURE 
									WHERE IDFOLDER = @ID AND IDAPPROVALPROCEDURE = @IDAP AND IDEXTERNALPROCESS > 0 
									UNION 
									SELECT CODE, NAME, IDEXTERNALPROCESS, CREATEDAT 
									FROM RM_APPROVALPROCEDURE 
									WHERE IDFOLDER = @ID AND IDMAINAPPROVALPROCEDURE = @IDAP AND IDEXTERNALPROCESS > 0 
									ORDER BY CREATEDAT";
                ParameterCollection vCol = new ParameterCollection(aDb);
                vCol.AddLong("ID", aIdFolder);
                vCol.AddLong("IDAP", idMainApprovalProcedure);
                aDb.FillDataTable(vDt, vSqlString, vCol);
                if (vDt.Rows.Count > 0)
                {
                    // The process ids are joined into a comma list that is placed directly into
                    // the IN clause of the workflow query.
                    string idProcesses = string.Empty;
                    foreach (DataRow vRow in vDt.Rows)
                    {
                        if (idProcesses.Length > 0)
                        {
                            idProcesses += ",";
                        }
                        idProcesses += vRow["IDEXTERNALPROCESS"].ToString();
                    }
                    //step
                    vSqlString = @"SELECT S.IDSTEP, ST.CODE STEPTEMPLATECODE, GetObjectName(S.IDSTEP, 'CZ') STEPNAME, S.IDPROCESS, GetObjectStateCode(S.IDSTEP, @NOW) STATE
						  FROM STEP S 
						  JOIN STEPTEMPLATE ST ON (S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE) 
						  JOIN PROCESSTEMPLATE PT ON (PT.IDPROCESSTEMPLATE = ST.IDPROCESSTEMPLATE) 
						  LEFT JOIN OBJECT_STATE OS ON OS.ID0 = S.IDSTEP AND @NOW BETWEEN OS.VALIDFROM AND OS.VALIDTO
						  JOIN STEPOWNER O ON O.IDSTEP = S.IDSTEP AND @NOW BETWEEN O.VALIDFROM AND O.VALIDTO
						  WHERE S.IDPROCESS IN (" + idProcesses + ") AND GetObjectStateCode(S.IDSTEP) IN ('CLOSED', 'CANCELED', 'INPROCESS') " +
                         "ORDER BY PT.CODE DESC, S.CODE DESC, DECODE(STATE, 'INPROCESS', 1, 'CLOSED', 2, 3), OS.VALIDFROM DESC";
                    vCol = new ParameterCollection(aWfDb);
                    vCol.AddDateTime("NOW", DateTime.Now);
                    DataTable vTable = new DataTable();
                    aWfDb.FillDataTable(vTable, vSqlString, vCol);
                    string stepTemplateCode = "";
                    bool isStepPassed = false; // true kdy máme prvni in process a je true, kdyz je osetren step aby se mohl skocit
                    int currentStepTemplateOrder = GetStepTemplateOrder(activeStep);
                    // Example: active step order 5; rows are INPROCESS X, CLOSED A (order 3),
                    // CLOSED A, CLOSED B (order 7). The first A is added. The second A matches the
                    // previous template and is skipped. B is skipped because 5 is not greater than
                    // 7. The result is [A].
                    foreach (DataRow vStep in vTable.Rows)
                    {
                        // Nothing before the first INPROCESS row is collected. With
                        // aIncludeCurrent, the in-process template itself is added once.
                        if(vStep["STATE"].ToString() == "INPROCESS")
                        {
                            isStepPassed = true;
                            if(aIncludeCurrent)
                            {
                                if (!vTemplates.Exists(s => s.StepTemplateCode == vStep["STEPTEMPLATECODE"].ToString()))
                                    vTemplates.Add(new StepInfo(vStep["STEPTEMPLATECODE"].ToString(), vStep["STEPNAME"].ToString(), GetStepTemplateOrder(vStep["STEPTEMPLATECODE"].ToString())));
                            }
                        }
                        else
                        {
                            // Business and CRS step templates are never offered as jump targets,
                            // and a template is skipped when it repeats the one just before it.
                            if (isStepPassed && stepTemplateCode != vStep["STEPTEMPLATECODE"].ToString()
                                && vStep["STEPTEMPLATECODE"].ToString() != STEPTEMPLATECODE_CRS 
                                && vStep["STEPTEMPLATECODE"].ToString() != STEPTEMPLATECODE_OBCHOD_L1
                                && vStep["STEPTEMPLATECODE"].ToString() != STEPTEMPLATECODE_OBCHOD_L1_CRS
                                && vStep["STEPTEMPLATECODE"].ToString() != STEPTEMPLATECODE_OBCHOD_L2
                                && vStep["STEPTEMPLATECODE"].ToString() != STEPTEMPLATECODE_OBCHOD_L2_CRS
                                && vStep["STEPTEMPLATECODE"].ToString() != STEPTEMPLATECODE_OBCHOD_L3
                                && vStep["STEPTEMPLATECODE"].ToString() != STEPTEMPLATECODE_OBCHOD_L3_CRS
                                )//jednoho uzivatele jsme vzdy zaradili 2x a to take az do minulosti, takze jsme szkakali i zpet. 
                            {
                                if (!vTemplates.Exists(s => s.StepTemplateCode == vStep["STEPTEMPLATECODE"].ToString()))
                                {
                                    // The active step's own template is excluded unless
                                    // aIncludeCurrent is set. Only templates ordered before the
                                    // active step are kept.
                                    if (aIncludeCurrent || activeStep != vStep["STEPTEMPLATECODE"].ToString())
                                    {
                                        if (currentStepTemplateOrder > GetStepTemplateOrder(vStep["STEPTEMPLATECODE"].ToString()))
                                            vTemplates.Add(new StepInfo(vStep["STEPTEMPLATECODE"].ToString(), vStep["STEPNAME"].ToString(), GetStepTemplateOrder(vStep["STEPTEMPLATECODE"].ToString())));
                                    }
                                }
                            }
                            // The previous template is updated even for rows that were rejected,
                            // so a run of repeated templates adds at most one entry.
                            stepTemplateCode = vStep["STEPTEMPLATECODE"].ToString();
                        }
                    }
                }
            }
            vTemplates.Sort((s1, s2) => s1.StepTemplateOrder.CompareTo(s2.StepTemplateOrder));
            return vTemplates;
        }

        /// <summary>
        /// Moves the folder back inside transactions on both databases. It commits or rolls back
        /// only those transactions for which BeginTransaction returned true.
        /// </summary>
        public void JumpBackToStep(string stepTemplateCodeFrom, string stepTemplateCodeTo, long aIdUser, string aUser, long aIdStepOwner)
        {
            bool wfTrans = mWfDB.BeginTransaction();
            bool essTrans = DB.BeginTransaction();
            try
            {
                switch (stepTemplateCodeFrom)
                {
                    // For these older step templates the target is ignored, and the folder is
                    // moved back to level III.
                    case STEPTEMPLATECODE_RISK_L2_OLD:
                    case STEPTEMPLATECODE_RISK_L1_OLD:
                    case STEPTEMPLATECODE_CC_OLD:
                    case STEPTEMPLATECODE_CC_TO_EC_OLD:
                    case STEPTEMPLATECODE_EC_VIA_CC_OLD:
                        MoveBackOnStepLevelIII(aIdUser, aUser, aIdStepOwner);
                        break;
                    default:
                        MoveBackOnStep(stepTemplateCodeTo, aIdUser, aUser, aIdStepOwner);
                        break;
                }
                if (wfTrans) mWfDB.CommitTransaction();
                if (essTrans) DB.CommitTransaction();
            }
            catch (Exception ex)
            {
                if (wfTrans) mWfDB.RollbackTransaction();
                if (essTrans) DB.RollbackTransaction();
                // The exception is wrapped with its own message and rethrown after rollback, so
                // callers still see the failure.
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
