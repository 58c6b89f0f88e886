/*
 * Static helpers for an approval folder that moves between business and risk stages, reading
 * approval procedures through aDb and workflow steps and their owners through aWfDb. Several
 * lookups find the newest procedure of a folder and then the most recent owner of one step in its
 * workflow process, returning a marker value instead of throwing. ReopenFolder runs one
 * transaction that puts the folder back in process, creates a new procedure and resets limits,
 * collateral and group members. The FIRSTINBUSINESS property links the flows: ReopenFolder sets
 * it, MoveFromBusinessToRisc clears it, and IsFolderFirstInBusiness reads it.
 * GetAllowedUserGroupToStep maps a step template code to one user role, and the permission and
 * owner-list methods build on that mapping.
 */
using cz.belletix.db;
using System;
using System.Collections.Generic;
using System.Data;
using cz.belletix.isor.Frame;
using System.Linq;
using isr = NORSATIX.Isor.Common.Services;

namespace cz.belletix.ISRCorporateBase
{
    public partial class isrEssApprovalFolder : isrFolder
    {
        /// <summary>
        /// Finds the procedures of type 11101 in aDb, takes the newest by CREATEDAT, then reads the
        /// owners of step ST/001/03 in its workflow process in aWfDb, newest validity first. No
        /// procedure, no owner or a null process id throws inside the try, which is logged and
        /// turns into int.MinValue, so callers must test for that marker.
        /// </summary>
        public static int GetLastFolderTeamHead(DBLib aDb, DBLib aWfDb, long aIdFolder)
        {
            try
            {
                string lSql = "SELECT IDEXTERNALPROCESS FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = @IDF AND IDAPPROVALPROCEDURETYPE = 11101 ORDER BY CREATEDAT DESC";
                ParameterCollection lPc = new ParameterCollection(aDb);
                lPc.AddLong("IDF", aIdFolder);
                DataTable lDt = new DataTable();
                aDb.FillDataTable(lDt, lSql, lPc);

                lSql = @"SELECT SO.IDUSER FROM STEP S JOIN STEPTEMPLATE ST ON (S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE) JOIN STEPOWNER SO ON (S.IDSTEP = SO.IDSTEP) 
							   WHERE S.IDPROCESS = @IDPROC AND ST.CODE = 'ST/001/03' ORDER BY SO.VALIDFROM DESC, SO.VALIDTO DESC";
                lPc = new ParameterCollection(aWfDb);
                // Row 0 is the most recently created procedure. An empty table throws here and
                // reaches the catch.
                lPc.AddLong("IDPROC", Convert.ToInt64(lDt.Rows[0]["IDEXTERNALPROCESS"]));
                DataTable lDt2 = new DataTable();
                aWfDb.FillDataTable(lDt2, lSql, lPc);
                return Convert.ToInt32(lDt2.Rows[0]["IDUSER"]);
            }
            catch (Exception e) { log.Error(e); }
            // Reached only after a logged exception.
            return int.MinValue;
        }

        /// <summary>
        /// Same two-step lookup as GetLastFolderTeamHead, but the procedure is matched by its type
        /// code PRTE/001 and the step by ST/001/04. The raw IDUSER cell is returned unconverted, so
        /// a caller may get a DBNull cell, or null after a logged failure.
        /// </summary>
        public static object GetLastFolderLevelIII(DBLib aDb, DBLib aWfDb, long aIdFolder)
        {
            try
            {
                string lSql = @"SELECT AP.IDEXTERNALPROCESS FROM RM_APPROVALPROCEDURE AP 
										JOIN Rm_Approvalproceduretype APT ON APT.IDAPPROVALPROCEDURETYPE=AP.IDAPPROVALPROCEDURETYPE 
										WHERE Ap.IDFOLDER = @IDF AND APT.CODE='PRTE/001' ORDER BY AP.CREATEDAT DESC";
                ParameterCollection lPc = new ParameterCollection(aDb);
                lPc.AddLong("IDF", aIdFolder);
                DataTable lDt = new DataTable();
                aDb.FillDataTable(lDt, lSql, lPc);

                lSql = @"SELECT SO.IDUSER 
							FROM STEP S 
							JOIN STEPTEMPLATE ST ON (S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE) 
							JOIN STEPOWNER SO ON (S.IDSTEP = SO.IDSTEP)
							WHERE S.IDPROCESS = @IDPROC AND ST.CODE = 'ST/001/04' ORDER BY SO.VALIDFROM DESC, SO.VALIDTO DESC";
                lPc = new ParameterCollection(aWfDb);
                lPc.AddLong("IDPROC", Convert.ToInt64(lDt.Rows[0]["IDEXTERNALPROCESS"]));
                DataTable lDt2 = new DataTable();
                aWfDb.FillDataTable(lDt2, lSql, lPc);
                return (lDt2.Rows[0]["IDUSER"]);

            }
            catch (Exception e) { log.Error(e); }
            // null signals that no procedure or owner was found or a query failed.
            return null;
        }

        /// <summary>
        /// Runs the same queries as GetLastFolderLevelIII, but the owner id is read through
        /// GetLongResult and passed to RM.UserDb.GetUserName. Any exception is logged and yields
        /// string.Empty.
        /// </summary>
        public static string GetLastFolderLevelIIIName(DBLib aDb, DBLib aWfDb, long aIdFolder)
        {
            try
            {
                string lSql = @"SELECT AP.IDEXTERNALPROCESS FROM RM_APPROVALPROCEDURE AP 
										JOIN Rm_Approvalproceduretype APT ON APT.IDAPPROVALPROCEDURETYPE=AP.IDAPPROVALPROCEDURETYPE 
										WHERE Ap.IDFOLDER = @IDF AND APT.CODE='PRTE/001' ORDER BY AP.CREATEDAT DESC";
                ParameterCollection lPc = new ParameterCollection(aDb);
                lPc.AddLong("IDF", aIdFolder);
                DataTable lDt = new DataTable();
                aDb.FillDataTable(lDt, lSql, lPc);

                lSql = @"SELECT SO.IDUSER 
							FROM STEP S 
							JOIN STEPTEMPLATE ST ON (S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE) 
							JOIN STEPOWNER SO ON (S.IDSTEP = SO.IDSTEP)
							WHERE S.IDPROCESS = @IDPROC AND ST.CODE = 'ST/001/04' ORDER BY SO.VALIDFROM DESC, SO.VALIDTO DESC";
                lPc = new ParameterCollection(aWfDb);
                lPc.AddLong("IDPROC", Convert.ToInt64(lDt.Rows[0]["IDEXTERNALPROCESS"]));

                return RM.UserDb.GetUserName(UserIdentity.Current, aWfDb.GetLongResult(lSql, lPc));
            }
            catch (Exception e) { log.Error(e); }
            return string.Empty;
        }
        /// <summary>
        /// Reads the steps of the folder's last closed main procedure and returns IDOWNER of the
        /// first row whose template code is ST/001/09/01 or ST/001/SAL. There is no try here, so
        /// query errors reach the caller, and long.MinValue means neither step exists.
        /// </summary>
        public static long GetLastFolderSalesOwner(DBLib aDb, DBLib aWfDb, long aIdFolder)
        {
            DataTable lDtSteps = GetFolderSteps(aDb, aWfDb, aIdFolder, GetLastClosedIdMainApprovalProcedure(aDb, aIdFolder), false);

            DataRow[] lDrS = lDtSteps.Select(@"STEPTEMPLATECODE IN ('ST/001/09/01','ST/001/SAL')");
            if (lDrS.Length > 0)
                return Convert.ToInt64(lDrS[0]["IDOWNER"]);

            return long.MinValue;
        }

        /// <summary>
        /// Reopens a folder in one transaction and returns true when at least one group member
        /// partner was obsolete and got fused into its successor. A null aAlerts is replaced with
        /// an empty dictionary, so ReCreateProcedure always gets a dictionary to fill. On failure
        /// the transaction is rolled back and the error is rethrown with a "ReopenFolder:" prefix
        /// and the original as inner exception.
        /// </summary>
        public static bool ReopenFolder(DBLib aDb, DBLib aWfDb, long aIdFolder, DataTable aLMGroup, string aGroupId, string aGroupCode, string aGroupName, long aIdUser, string aUser
            , string aLanguage, Dictionary<string, object[]> aAlerts)
        {
            bool fusedPartners = false;
            if (aAlerts == null)
                aAlerts = new Dictionary<string, object[]>();

            // Commit and rollback below run only when lIsTra is true.
            bool lIsTra = aDb.BeginTransaction();
            List<RB.Isor.Common.Services.Partner> moveOutPartners = new List<RB.Isor.Common.Services.Partner>();
            try
            {
                //aktualizace atributu FIRSTINBUSINESS
                SetFolderFirstInBusiness(aDb, aIdFolder, true);

                //aktualizace datumu odesílání ESS a předání na úvěrovou analýzu
                isrEssApprovalFolder lFolderR = new isrEssApprovalFolder(aDb, aWfDb, aIdFolder, aLanguage);
                // Clears the stored approval date by saving null as a date property.
                lFolderR.SaveProperty("APPRDATE", null, PROPERTYVALUETYPE_DATE);

                //Pokud byla nalezena schvalovací procedura, ve které ZP-CM nabízel úvěr ke schválení, je nalezena,
                //je nutné ji znovu otevřít a založit novou na CM.
                lFolderR.SetFolderState("INPROCESS", aIdUser, aUser, true);

                //Nalezení vhodné procedury pro znovuotevření
                long lMainBorrower = GetFolderMainBorrower(aDb, aIdFolder);
                // Set by ReCreateProcedure and passed later to MoveObsoleteProductTypes, which
                // treats products differently depending on whether the reopened procedure is the
                // old one.
                bool oldProcess;
                //Re-odeslání Procedury
                long lIdNewMain = ReCreateProcedure(aDb, aWfDb, aIdFolder, lMainBorrower, PROCESSTEMPLATECODE, aIdUser, aUser, aAlerts, out oldProcess);

                // The id of the folder's C_OLI/001 document. The limit, product template and
                // collateral steps below all work on this document.
                long lDocLO = isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_OLI/001");
                //Přesunutí produktů souhrnného návrhu do neschválených úvěrů
                isrLimitOverView.SetSummaryLimitsAutomat(aDb, lDocLO);
                isrLimitOverView.MoveObsoleteProducts(aDb, lDocLO);

                //Přesunutí produktů do neschválených úvěrů pokud nejsmr na stejné procedúře, která se otevírá.
                isrLimitOverView.MoveObsoleteProductTypes(aDb, lDocLO, oldProcess);

                //Odstranění veškerých posunů u limitů	
                isrLimit.RemoveAllShiftInDocument(aDb, lDocLO, aUser);
                // The flag is true only when the folder's approval authority code equals
                // AUTHORITY_EC.
                isrLimit.DisableLocalAuthorityLimits(aDb, aIdFolder, lFolderR.ApprovalAuthorityCode == AUTHORITY_EC);
                //Prenos zda produkty jsou ve stavu SPPI
                isrLimit.TransferSPPIStatusOnLimits(aDb, lDocLO);

                ProductTemplate.ClearTemplateByReopenFolder(aDb, lDocLO, aUser);

                // rovněž CCH = nastavení příznaku NEWCOLLSHEET = Y v celém složce ESS
                isrCollateralSheetNew.SetNewCollSheet(aDb, lDocLO);
                //Vytvoření nové skupiny LMGroup
                long lIdFolderLMGroup = CreateLMGroup(aDb, aGroupName, aGroupCode, aGroupId, aIdFolder, lIdNewMain, UserIdentity.Current.ShortName);

                // Out value of AddLMGroupMember. A non-null partner is collected in
                // moveOutPartners.
                RB.Isor.Common.Services.Partner partner;

                // Each row of aLMGroup must carry NAME, IDENT, TYPE, IDPARTNER, IDSD, MAIN,
                // FINANCED and OUTFROMGROUP. The three flag columns count as true only for the
                // exact string "Y".
                foreach (System.Data.DataRow lDr in aLMGroup.Rows)
                {
                    AddLMGroupMember(aDb, aIdFolder, lIdFolderLMGroup, lDr["NAME"].ToString(), lDr["IDENT"].ToString(), lDr["TYPE"].ToString(), lDr["IDPARTNER"], lDr["IDSD"].ToString(),
                        lDr["MAIN"].ToString() == "Y", lDr["FINANCED"].ToString() == "Y", lDr["OUTFROMGROUP"].ToString() == "Y",
                        UserIdentity.Current.IdUser, UserIdentity.Current.ShortName, out partner);
                    if (partner != null)
                        moveOutPartners.Add(partner);
                }

                // The reopening user becomes the folder OWNER.
                isrFolder.SetFolderUser(aDb, aIdFolder, aIdUser, "OWNER", true, aUser);

                // Compares string forms, so a null authority becomes "" and never matches the list
                // id. When it matches, the authority is cleared on the loaded folder object.
                if (lFolderR.IdApprovalAuthority.ToString().Equals(Lib.GetIdListByCode(aDb, "C_AUTHORITY_BUSINESS", "C_AUTHORITY_BUSINESS_SAM", aLanguage).ToString()))
                {
                    lFolderR.IdApprovalAuthority = null;
                }

                // The second pass runs after all members are added. IDPARTNER is read through
                // ToString and parsed, so it must hold a number.
                foreach (System.Data.DataRow lDr in aLMGroup.Rows)
                {
                    partner = isr.SubjectDirectory.GetPartnerByIdPartner(aDb, Convert.ToInt64(lDr["IDPARTNER"].ToString()), aUser);
                    if (partner.IsPartnerObsolete)
                    {
                        // The obsolete partner's data in the folder is fused into the first active
                        // successor that the subject directory reports.
                        PartnerFusion.FusionEssFolder(aDb, aIdFolder, partner.IdPartner, isr.SubjectDirectory.GetFirstActiveSuccessor(aDb, partner, aUser), aIdUser, aUser);
                        fusedPartners = true;
                    }
                }

                // Runs last, so the name check sees the new group name and the fused partners.
                isrFolder.VerifyFolderNameAndUpdate(aDb, aIdFolder, aGroupName);
                if (lIsTra)
                    aDb.CommitTransaction();
            }
            catch (Exception e)
            {
                log.Error(e);
                if (lIsTra)
                    aDb.RollbackTransaction();
                // The wrapped exception leaves the folder unchanged when this call owned the
                // transaction.
                throw new Exception("ReopenFolder:" + e.Message, e);
            }

            return fusedPartners;
        }

        /// <summary>
        /// Builds a table of at most two isrFolderProcessInfo entries, "PREV" and "CURR", from the
        /// latest main procedure and its child procedures that have a workflow process. Rows come
        /// newest first, taking LASTLYEDITEDAT or CREATEDAT when it is null.
        /// </summary>
        public static System.Collections.Hashtable GetFolderAllProcessInfos(DBLib aDb, long aIdFolder)
        {
            long lIdMainApp = GetLatestIdMainApprovalProcedure(aDb, aIdFolder);

            System.Collections.Hashtable lHt = new System.Collections.Hashtable();

            string lSql = @"SELECT A.IDAPPROVALPROCEDURE, A.IDFOLDER, A.IDEXTERNALPROCESS, AT.CODE FROM RM_APPROVALPROCEDURE A 
				JOIN RM_APPROVALPROCEDURETYPE AT ON (AT.IDAPPROVALPROCEDURETYPE = A.IDAPPROVALPROCEDURETYPE) WHERE A.IDFOLDER = @ID AND A.IDEXTERNALPROCESS > 0 AND (A.IDMAINAPPROVALPROCEDURE = @IDMAIN OR A.IDAPPROVALPROCEDURE = @IDMAIN) ORDER BY DECODE (A.LASTLYEDITEDAT, NULL, A.CREATEDAT, A.LASTLYEDITEDAT) DESC";
            ParameterCollection lPc = new ParameterCollection(aDb);
            DataTable lDtPoc = new DataTable();
            isrFolderProcessInfo lFP = null;

            lPc.AddLong("ID", Convert.ToInt64(aIdFolder));
            lPc.AddLong("IDMAIN", lIdMainApp);

            aDb.FillDataTable(lDtPoc, lSql, lPc);

            // Trace: with codes newest first X, PROCESSTEMPLATECODE, PROCESSTEMPLATECODE, row 1
            // becomes CURR, row 2 becomes PREV and row 3 is skipped. If the newest row already has
            // PROCESSTEMPLATECODE it becomes PREV, and the next row of any code becomes CURR.
            foreach (DataRow lDr in lDtPoc.Rows)
            {
                lFP = new isrFolderProcessInfo();
                lFP.IdFolder = aIdFolder;
                lFP.IdApprovalProcedure = Convert.ToInt64(lDr["IDAPPROVALPROCEDURE"]);
                lFP.IdExternalProcedure = Convert.ToInt64(lDr["IDEXTERNALPROCESS"]);

                string lKey;
                // PREV takes the first row of the main process template. Every other row goes to
                // CURR until that key is filled.
                if (!lHt.ContainsKey("PREV") && lDr["CODE"].ToString() == PROCESSTEMPLATECODE)
                    lKey = "PREV";
                else if (!lHt.ContainsKey("CURR"))
                    lKey = "CURR";
                else
                    continue;

                // Add throws on a duplicate key; the ContainsKey checks above prevent one.
                lHt.Add(lKey, lFP);
            }

            return lHt;
        }

        /// <summary>
        /// Stores the flag as "Y" or "N". Errors are logged and rethrown with the method name as
        /// prefix.
        /// </summary>
        public static void SetFolderFirstInBusiness(DBLib aDb, long aIdFolder, bool aFlag)
        {
            try
            {
                SaveProperty(aDb, "IDFOLDER", aIdFolder, "FIRSTINBUSINESS", aFlag ? "Y" : "N", PROPERTYVALUETYPE_BOOLCHAR);
            }
            catch (Exception e)
            {
                log.Error(e);
                throw new Exception("SetFolderFirstInBusiness:" + e.Message, e);
            }
        }

        /// <summary>
        /// Returns the user role allowed to own a step of the given template. lc picks the LC role
        /// variant where one exists, and regionIndustry must be exactly "I" or "R" for the
        /// level-based steps. For example, OBCHOD_L2 with "I" and lc true gives
        /// USERROLE_ESS_CORP_SALES_L2_LC, with "R" it gives USERROLE_ESS_CORP_SALES_L2 whatever lc
        /// is, and with any other value it gives string.Empty.
        /// </summary>
        public static string GetAllowedUserGroupToStep(string stepTemplateCode, bool lc, string regionIndustry, bool isSimple)
        {
            switch (stepTemplateCode)
            {
                case STEPTEMPLATECODE_AM:
                case STEPTEMPLATECODE_SALES:
                case STEPTEMPLATECODE_SALES_OLD:
                case STEPTEMPLATECODE_ESKALACE:
                    return lc ? USERROLE_ESS_CORP_AM_LC : USERROLE_ESS_CORP_AM;
                case STEPTEMPLATECODE_LPAM:
                    return USERROLE_ESS_CORP_LPAMGCC;
                case STEPTEMPLATECODE_NADRIZENY_AM:
                    return lc ? USERROLE_ESS_CORP_TH_LC : USERROLE_ESS_CORP_TH;
                case STEPTEMPLATECODE_OBCHOD_L3:
                case STEPTEMPLATECODE_OBCHOD_L3_CRS:
                    switch (regionIndustry)
                    {
                        case "I": return lc ? USERROLE_ESS_CORP_SALES_L3_LC : USERROLE_ESS_CORP_SALES_L3_I;
                        case "R": return USERROLE_ESS_CORP_SALES_L3;
                    }
                    // Reached when regionIndustry is neither "I" nor "R". It falls out of the
                    // switch to the empty result.
                    break;
                case STEPTEMPLATECODE_OBCHOD_L2:
                case STEPTEMPLATECODE_OBCHOD_L2_CRS:
                    switch (regionIndustry)
                    {
                        case "I": return lc ? USERROLE_ESS_CORP_SALES_L2_LC : USERROLE_ESS_CORP_SALES_L2_I;
                        case "R": return USERROLE_ESS_CORP_SALES_L2;
                    }
                    break;
                case STEPTEMPLATECODE_OBCHOD_L1:
                case STEPTEMPLATECODE_OBCHOD_L1_CRS:
                    switch (regionIndustry)
                    {
                        case "I": return lc ? USERROLE_ESS_CORP_SALES_L1_LC : USERROLE_ESS_CORP_SALES_L1_I;
                        case "R": return USERROLE_ESS_CORP_SALES_L1;
                    }
                    break;
                case STEPTEMPLATECODE_RISK_L3:
                    // A simple procedure overrides the region: the L3 risk step then always maps
                    // to the simple role.
                    if (isSimple)
                        return USERROLE_ESS_CORP_LIII_SIMPLE;

                    switch (regionIndustry)
                    {
                        case "I": return USERROLE_ESS_CORP_LIII_I;
                        case "R": return USERROLE_ESS_CORP_LIII;
                    }
                    break;
                case STEPTEMPLATECODE_RISK_L2:
                case STEPTEMPLATECODE_RISK_L2_OLD:
                    switch (regionIndustry)
                    {
                        case "I": return USERROLE_ESS_CORP_LII_I;
                        case "R": return USERROLE_ESS_CORP_LII;
                    }
                    break;
                case STEPTEMPLATECODE_RISK_L1:
                case STEPTEMPLATECODE_RISK_L1_OLD:
                    switch (regionIndustry)
                    {
                        case "I": return USERROLE_ESS_CORP_LI_I;
                        case "R": return USERROLE_ESS_CORP_LI;
                    }
                    break;
                case STEPTEMPLATECODE_CC:
                case STEPTEMPLATECODE_CC_OLD:
                case STEPTEMPLATECODE_CC_TO_EC_OLD:
                    return USERROLE_ESS_CORP_CC;
                case STEPTEMPLATECODE_EC_VIA_CC:
                case STEPTEMPLATECODE_EC_VIA_CC_OLD:
                    return USERROLE_ESS_CORP_EC;
                case STEPTEMPLATECODE_CRS:
                    return USERROLE_ESS_CORP_RM;
            }

            // Also returned for any template code not listed above.
            return string.Empty;
        }

        /// <summary>
        /// Checks the user's membership in the role mapped for the step. Any exception, including
        /// one from the group lookup, is logged and read as not allowed.
        /// </summary>
        public static bool IsApprStepAllowedForUser(DBLib aDb, string stepTemplateCode, bool lc, string regionIndustry, bool isSimple, long aIdUser)
        {
            try
            {
                return RM.UserDb.IsUserInGroup(aDb, aIdUser, GetAllowedUserGroupToStep(stepTemplateCode, lc, regionIndustry, isSimple));
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            return false;
        }

        /// <summary>
        /// Lists the users of the mapped role. Only DefaultView is sorted by DISPLAYNAME, so
        /// callers must read lDt.DefaultView and not lDt.Rows to get that order.
        /// </summary>
        public static DataTable GetAllowedStepOwners(DBLib aDb, string stepTemplateCode, bool lc, string regionIndustry, bool isSimple)
        {
            DataTable lDt = RM.UserDb.GetUsersInGroup(aDb, GetAllowedUserGroupToStep(stepTemplateCode, lc, regionIndustry, isSimple));

            lDt.DefaultView.Sort = "DISPLAYNAME";
            return lDt;
        }

        /// <summary>
        /// False when the property row is missing or holds anything but "Y".
        /// </summary>
        public static bool IsFolderFirstInBusiness(DBLib aDb, long aIdFolder)
        {
            string lSql = "SELECT BOOLEANVALUE FROM ID_VALUE WHERE IDFOLDER = @ID AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'FIRSTINBUSINESS')";
            ParameterCollection lPc = new ParameterCollection(aDb);
            lPc.AddLong("ID", aIdFolder);
            DataTable lDt = new DataTable();
            aDb.FillDataTable(lDt, lSql, lPc);

            return lDt.Rows.Count > 0 && lDt.Rows[0]["BOOLEANVALUE"].ToString() == "Y";
        }


        /// <summary>
        /// Sets the large corporate flag of the procedure.
        /// </summary>
        public static void SetProcedureLargeCorporate(DBLib aDb, long aIdApprovalProcedure, bool aIsLargeCorporate)
        {
            // NVL makes a NULL flag read as "N", so a NULL and an explicit "N" compare the same.
            string lSql = "SELECT NVL(LARGE_CORPORATE, 'N') FROM RM_APPROVALPROCEDURE WHERE IDAPPROVALPROCEDURE = @IDAPPROVALPROCEDURE";
            ParameterCollection lPc = new ParameterCollection(aDb);
            lPc.AddLong("IDAPPROVALPROCEDURE", aIdApprovalProcedure);
            string lResult = aDb.GetResult(lSql, lPc);

            // Writes only when the stored flag differs. Trace: stored NULL and aIsLargeCorporate
            // false compare "N" with false and skip the update, so the region is left alone. With
            // true, both the flag and the region ("I") are written.
            if ((lResult == "Y") != aIsLargeCorporate)
            {
                lSql = "UPDATE RM_APPROVALPROCEDURE SET LARGE_CORPORATE = @LARGE_CORPORATE WHERE IDAPPROVALPROCEDURE = @IDAPPROVALPROCEDURE";
                lPc = new ParameterCollection(aDb);
                lPc.AddLong("IDAPPROVALPROCEDURE", aIdApprovalProcedure);
                lPc.AddString("LARGE_CORPORATE", aIsLargeCorporate ? "Y" : "N");
                aDb.ExecuteNonQuery(lSql, lPc);

                //large corporate automaticky znamená region industry = I
                SetProcedureRegionIndustry(aDb, aIdApprovalProcedure, aIsLargeCorporate ? "I" : "");
            }
        }

        /// <summary>
        /// No NVL here: a NULL value, a missing procedure and any value but "Y" all give false.
        /// </summary>
        public static bool IsProcedureLargeCorporate(DBLib aDb, long aIdApprovalProcedure)
        {
            string lSql = "SELECT LARGE_CORPORATE FROM RM_APPROVALPROCEDURE WHERE IDAPPROVALPROCEDURE = @IDAPPROVALPROCEDURE";
            ParameterCollection lPc = new ParameterCollection(aDb);
            lPc.AddLong("IDAPPROVALPROCEDURE", aIdApprovalProcedure);
            DataTable lDt = new DataTable();
            aDb.FillDataTable(lDt, lSql, lPc);

            return lDt.Rows.Count > 0 && lDt.Rows[0]["LARGE_CORPORATE"].ToString() == "Y";
        }


        /// <summary>
        /// Overwrites the value with no check of the old one. SetProcedureLargeCorporate calls
        /// this, with "I" for a large corporate procedure and with "" otherwise.
        /// </summary>
        public static void SetProcedureRegionIndustry(DBLib aDb, long aIdApprovalProcedure, string aRegionIndustry)
        {
            string lSql = "UPDATE RM_APPROVALPROCEDURE SET REGION_INDUSTRY = @REGION_INDUSTRY WHERE IDAPPROVALPROCEDURE = @IDAPPROVALPROCEDURE";
            ParameterCollection lPc = new ParameterCollection(aDb);
            lPc.AddLong("IDAPPROVALPROCEDURE", aIdApprovalProcedure);
            lPc.AddString("REGION_INDUSTRY", aRegionIndustry);
            aDb.ExecuteNonQuery(lSql, lPc);
        }

        /// <summary>
        /// Returns "" both when the procedure is missing and when the column is NULL, since
        /// DBNull.ToString gives an empty string.
        /// </summary>
        public static string GetProcedureRegionIndustry(DBLib aDb, long aIdApprovalProcedure)
        {
            string lSql = "SELECT REGION_INDUSTRY FROM RM_APPROVALPROCEDURE WHERE IDAPPROVALPROCEDURE = @IDAPPROVALPROCEDURE";
            ParameterCollection lPc = new ParameterCollection(aDb);
            lPc.AddLong("IDAPPROVALPROCEDURE", aIdApprovalProcedure);
            DataTable lDt = new DataTable();
            aDb.FillDataTable(lDt, lSql, lPc);

            if (lDt.Rows.Count <= 0)
                return "";
            return lDt.Rows[0]["REGION_INDUSTRY"].ToString();
        }

        /// <summary>
        /// Counts request descriptions on items of the given document that have one of the four
        /// listed list codes, are valid at the local DateTime.Now, and whose item state type is not
        /// 4.
        /// </summary>
        public static bool ExistInProcedureSignificantLimit(DBLib aDb, long aIdLimitOverview)
        {
            string lSql = @"SELECT COUNT(1) FROM ID_REQUESTDESCRIPTION R  
							JOIN RM_LIST l ON L.IDLIST = R.IDLIST
							JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENTITEM = R.IDDOCUMENTITEM
							WHERE DI.IDDOCUMENT = @ID AND DI.IDDOCUMENTITEMSTATETYPE <> 4 AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO AND L.CODE IN ('C_TC_RQ01','C_TC_RQ02','C_TC_RQ04','C_TC_RQ06')";
            ParameterCollection lPc = new ParameterCollection(aDb);
            lPc.AddLong("ID", aIdLimitOverview);
            lPc.AddDateTime("NOW", DateTime.Now);
            return aDb.GetLongResult(lSql, lPc) > 0;
        }

        /// <summary>
        /// True whenever the package function returns a non-empty value. A NULL result reads as
        /// false.
        /// </summary>
        public static bool ExistChecklistInProcedure(DBLib aDb, long aIdApprovalProcedure)
        {
            string lSql = @"SELECT RM_Corporate_pkg.ExistCompletedChecklist(@ID) FROM DUAL";
            ParameterCollection lPc = new ParameterCollection(aDb);
            lPc.AddLong("ID", aIdApprovalProcedure);
            return !string.IsNullOrEmpty(aDb.GetResult(lSql, lPc));
        }

        //Kontroluje, zda ve složce existuje úvěr schválený v posledním měsíci.
        public static bool ExistProcWithChecklistLastMonthBefore(DBLib aDb, long aIdFolder, long aIdApprovalProcedure)
        {
            // Trace: if the procedure @IDP was inserted on the 15th of a month, the limit is the
            // 15th of the month before, and another procedure of the same folder that has
            // checklist comments and was approved after that limit counts. A NULL DATEAPPROVAL
            // never passes the comparison.
            string lSql = @"SELECT COUNT(1)
								  FROM RM_APPROVALPROCEDURE AP
								  JOIN ID_CHECKLISTCOMMENT CC ON AP.IDAPPROVALPROCEDURE = CC.IDAPPROVALPROCEDURE
								  WHERE AP.IDFOLDER = @ID AND 
										AP.IDAPPROVALPROCEDURE <> @IDP AND
										AP.DATEAPPROVAL > (SELECT ADD_MONTHS(DATEINSERT, -1) FROM RM_APPROVALPROCEDURE WHERE IDAPPROVALPROCEDURE = @IDP)";
            ParameterCollection lPc = new ParameterCollection(aDb);
            lPc.AddLong("ID", aIdFolder);
            lPc.AddLong("IDP", aIdApprovalProcedure);

            return aDb.GetLongResult(lSql, lPc) > 0;
        }

        /// <summary>
        /// Moves an ESS folder from the business stage to the risk stage. aFolder must be an
        /// isrEssApprovalFolder, or the cast throws. It clears FIRSTINBUSINESS, writes the "BUSS"
        /// document history for the latest main procedure and clears limit shifts with the
        /// FineiLimitConfirmed status, then moves the collateral sheet folders to aIdNextStepOwner.
        /// Returns 0, or int.MinValue when a simple analysis could not be moved, with details in
        /// aErrMsg.
        /// </summary>
        public static int MoveFromBusinessToRisc(DBLib aDb, DBLib aWfDb, isrFolder aFolder, long aIdNextStepOwner, string aUser, out string aErrMsg)
        {
            int retVal = 0;
            aErrMsg = string.Empty;
            isrEssApprovalFolder lFolder = (isrEssApprovalFolder)aFolder;
            SetFolderFirstInBusiness(aDb, lFolder.ID, false);
            // The latest main procedure scopes both the history record and the simple analyses
            // moved below.
            long loID = GetLatestIdMainApprovalProcedure(aDb, lFolder.ID);
            //zápis historie schválených / vracených dokumentů
            isrFolder.WriteBussRiscApprovedDocuments(aDb, lFolder.ID, loID, aUser, "BUSS");
            // move all ShiftRequest to my trigger to next step 
            isrLimit.RemoveAllShiftInDocument(aDb, isrFolder.GetFolderDocumentId(aDb, lFolder.ID, false, "C_OLI/001"),
                (long)isrLimit.eShiftReqStatus.shiftReqStatus_FineiLimitConfirmed, aUser);
            // XC Collateral Sheet
            try
            {
                // Any failure in this block, including one from the analysis move, is rethrown
                // under the collateral sheet message. The steps before the try propagate their own
                // exceptions unwrapped.
                log.Debug("isrCollateralSheet.MoveCSFoldersNextForESSFolder " + lFolder.ID + " " + UserIdentity.Current.ShortName);
                isrCollateralSheet.MoveCSFoldersNextForESSFolder(aDb, Db.GetConnection(), lFolder.ID, aIdNextStepOwner);

                // Only lFAC.ID is used, as the folder id for the analysis lookup.
                isrRcbAnalysisFolder lFAC = new isrRcbAnalysisFolder(aDb, aWfDb, lFolder.ID);
                // Only simple folders move their analyses. For other folders retVal stays 0.
                if (lFolder.IsSimple)
                    retVal = MoveSimpleAnalyzeFromSalesToRisk(aDb, aWfDb, lFAC.ID, loID, aIdNextStepOwner, UserIdentity.Current.IdUser, UserIdentity.Current.ShortName, out aErrMsg);
            }
            catch (Exception e)
            {
                log.ErrorFormat("isrCollateralSheet.MoveCSFoldersNextForESSFolder ERROR: {0}", e);
                throw new Exception("isrCollateralSheet.MoveCSFoldersNextForESSFolder ERROR", e);
            }
            return retVal;
        }

        /// <summary>
        /// Moves the folder back from risk to business: writes the "RISC" history, clears limit
        /// shifts with the carCalculate status and moves the collateral sheet folders back.
        /// FIRSTINBUSINESS is not changed here.
        /// </summary>
        public static void MoveBackFromRiscToBusiness(DBLib aDb, long aIdFolder, string aUser)
        {
            long loID = GetLatestIdMainApprovalProcedure(aDb, aIdFolder);
            //zápis historie schválených / vracených dokumentů
            isrFolder.WriteBussRiscApprovedDocuments(aDb, aIdFolder, loID, aUser, "RISC");
            //posun odtahu CRR statusu zpracování
            // move all ShiftRequest to my trigger to next step 
            isrLimit.RemoveAllShiftInDocument(aDb, isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_OLI/001"),
                (long)isrLimit.eShiftReqStatus.shiftReqStatus_carCalculate, aUser);
            // XC Collateral Sheet
            try
            {
                log.Debug("isrCollateralSheet.MoveCSFoldersBackForESSFolder " + aIdFolder + " " + UserIdentity.Current.ShortName);
                // Collateral failures are logged and rethrown with their own message.
                isrCollateralSheet.MoveCSFoldersBackForESSFolder(aDb, Db.GetConnection(), aIdFolder);
            }
            catch (Exception e)
            {
                log.ErrorFormat("isrCollateralSheet.MoveCSFoldersBackForESSFolder ERROR: {0}", e);
                throw new Exception("isrCollateralSheet.MoveCSFoldersBackForESSFolder ERROR", e);
            }
        }

        /// <summary>
        /// Moves each SIMPLE analysis of the procedure that is active on step ST/0002/00001 and in
        /// state INPROCESS to the next step owner, and gives that owner the RM folder role. An
        /// analysis that fails does not stop the loop. Its message is appended to errMsg and the
        /// result becomes int.MinValue. Zero analyses give 0 at once.
        /// </summary>
        public static int MoveSimpleAnalyzeFromSalesToRisk(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdApprovalProcedure, long aIdNextStepOwner, long aIdUser, string aUser, out string errMsg)
        {
            errMsg = string.Empty;
            int retVal = 0;

            // The analyses are read through AppFolderCache, which gets a lambda that calls
            // GetFolderAnalyses.
            DataTable lDtAn = AppFolderCache.GetFolderAnalyses(aIdFolder, aIdApprovalProcedure, () => GetFolderAnalyses(aDb, aIdFolder, aIdApprovalProcedure));
            if (lDtAn.Rows.Count == 0)
                return retVal;

            foreach (DataRow loDRAn in lDtAn.Rows)
            {
                long loIdAn = Convert.ToInt64(loDRAn["IDANALYSIS"]);
                isrRcbAnalysisFolder loFAC = new isrRcbAnalysisFolder(aDb, aWfDb, loIdAn);

                if (loFAC.AnalysisProcess == "SIMPLE")
                {
                    // All four values must be non-null, or the analysis is skipped with a "no
                    // basic data" message.
                    var deadline = loFAC.GetDeadline();
                    var grossIncome = loFAC.GetGrossIncome();
                    var gccLimit = loFAC.GetGccLimit();
                    var maxTenor = loFAC.GetMaxTenor();

                    //01-posun analyzy na riziko pokud je na análize:
                    string lStateCode = isrFolder.GetActiveStepTemplateCode(aDb, aWfDb, loIdAn);
                    // Analyses on another step or in another state are left alone without a
                    // message.
                    if (lStateCode == "ST/0002/00001" && Convert.ToInt64(loDRAn["STATETYPE"]) == (long)isrFolder.eStateType.INPROCESS)
                    {

                        if (deadline != null && grossIncome != null && gccLimit != null && maxTenor != null)
                        {
                            try
                            {
                                // errMsg is passed as the out argument here, so this call sets its
                                // value. The role is added only when the move succeeds.
                                loFAC.MoveOnNextStep(aIdNextStepOwner, aIdUser, aUser, out errMsg, false);

                                //pridani role
                                isrRcbAnalysisFolder.AddFolderRoleUser(aDb, loFAC.ID, (long)isrFolder.eFolderRole.RM, aIdNextStepOwner, UserIdentity.Current.ShortName);
                            }
                            catch (Exception e)
                            {
                                errMsg += $"\r\n{e.Message}";
                                log.Debug($"MoveSimpleAnalyzeFromSalesToRisk - MoveOnNextStep analyzy {loFAC.Code} skoncila s vyjimkou {e.Message}");
                                retVal = int.MinValue;
                            }

                        }
                        else
                        {
                            errMsg += "\r\n Analyza " + loFAC.Code + @" neosahuje základní data";
                            log.Debug($"MoveSimpleAnalyzeFromSalesToRisk - MoveOnNextStep - Analyza {loFAC.Code} nema zakladni data");
                            retVal = int.MinValue;
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// True for the current and the older risk level, CC and EC step codes and for the CRS
        /// step. Business steps and the CRS variants of the business levels give false.
        /// </summary>
        public static bool IsRiscStep(string aStepTemplate)
        {
            return aStepTemplate == STEPTEMPLATECODE_RISK_L3 || aStepTemplate == STEPTEMPLATECODE_RISK_L2_OLD ||
                   aStepTemplate == STEPTEMPLATECODE_RISK_L1_OLD || aStepTemplate == STEPTEMPLATECODE_CC_OLD ||
                   aStepTemplate == STEPTEMPLATECODE_CC_TO_EC_OLD || aStepTemplate == STEPTEMPLATECODE_EC_VIA_CC_OLD ||
                   aStepTemplate == STEPTEMPLATECODE_RISK_L2 || aStepTemplate == STEPTEMPLATECODE_RISK_L1 ||
                   aStepTemplate == STEPTEMPLATECODE_CC || aStepTemplate == STEPTEMPLATECODE_EC_VIA_CC ||
                   aStepTemplate == STEPTEMPLATECODE_CRS;
        }
    }
}
