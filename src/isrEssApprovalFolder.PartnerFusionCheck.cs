/*
 * Keeps a folder's economic-group member tables in step with the subject directory service, and
 * reads and edits approval-procedure and analysis data for folders through DBLib with named
 * parameters. CheckPartnerFusion and AddFolderAnalyses resolve the folder's current main procedure
 * through GetLatestIdMainApprovalProcedure, and the authority and date getters go through
 * GetLastApprovedIdMainApprovalProcedure. ActualizeLMGroupsInPartnerFolders picks the in-process
 * folders where a partner is a financed member and runs ActualizeLMGroup on each. ActualizeLMGroup
 * loads the member tables, fetches the group from the service, and adds or marks members both in
 * the tables and in the DB. The analysis methods keep ID_CORPANALYSISREL rows valid by date range:
 * adding opens a range up to Lib.sMaxDate, removing closes it, and the readers return only rows
 * whose range covers the current time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using cz.belletix.db;
using cz.belletix.isor.Utils;
using cz.belletix.isor.Frame;
using RM;
using RB.Isor.Common.Services;

namespace cz.belletix.ISRCorporateBase
{

        public partial class isrEssApprovalFolder : isrFolder
        {
            #region Api

            /// <summary>
            /// Returns true when no financed member in any group of the folder's latest main
            /// approval procedure is blocked by a partner merger. A member blocks when its partner
            /// has a fusion acceptance date, or has a successor partner that is not itself a member
            /// of any group of that procedure. Example: financed partner A has successor B; if B is
            /// in a group of the procedure, A is not counted, but if B is absent the count is 1 and
            /// the result is false.
            /// </summary>
            public bool CheckPartnerFusion()
            {
                DBLib _db = (DBLib)this.DB;
                string sGetFusionMembersCount = @"SELECT COUNT(1)
								FROM ID_LMGROUPMEMBER M 
								JOIN ID_LMGROUP G ON G.IDLMGROUP = M.IDLMGROUP 
								JOIN RM_PARTNER P ON P.IDPARTNER = M.IDPARTNER 
								WHERE G.IDAPPROVALPROCEDURE = @IDAP AND M.FINANCED = 'Y' 
								AND (P.FUSION_ACCEPTEDAT IS NOT NULL 
									OR (P.IDPARTNER_SUCCESSOR IS NOT NULL 
										AND 0 = (SELECT COUNT(1) 
												FROM ID_LMGROUPMEMBER M1 
												JOIN ID_LMGROUP G1 ON G1.IDLMGROUP = M1.IDLMGROUP 
												WHERE G1.IDAPPROVALPROCEDURE = @IDAP AND M1.IDPARTNER = P.IDPARTNER_SUCCESSOR)))";
                ParameterCollection pars = new ParameterCollection(_db);
                // The one @IDAP value binds both the outer query and the correlated subquery, so
                // the successor is looked for under the same procedure.
                pars.AddLong("IDAP", GetLatestIdMainApprovalProcedure(_db, this.mID));
                return _db.GetLongResult(sGetFusionMembersCount, pars) == 0;
            }

            /// <summary>
            /// For one partner, re-syncs the economic group of each folder where the partner is a
            /// financed group member, the folder state code is INPROCESS and the folder type is
            /// 101. The folder must also have a type 11101 procedure with no type 11109 procedure
            /// under it. Processing stops at the first failing folder: the error is logged with the
            /// partner and folder ids and false is returned, while folders already processed keep
            /// their changes. No matching folder gives true.
            /// </summary>
            static public bool ActualizeLMGroupsInPartnerFolders(DBLib aDb, long aIdPartner, long aIdUser, string aUser)
            {
                // These only receive ActualizeLMGroup's out values; each call overwrites them, and
                // nothing reads them afterwards.
                DataTable fins;
                DataTable unfins;
                string error;

                // DISTINCT keeps a folder that the joins reach through several groups or
                // procedures from being synced more than once.
                string sGetPartnersActualFolders = @"SELECT DISTINCT F.IDFOLDER
									FROM RM_PARTNER P
									JOIN ID_LMGROUPMEMBER GM ON GM.IDPARTNER = P.IDPARTNER
									JOIN ID_LMGROUP G ON G.IDLMGROUP = GM.IDLMGROUP
									JOIN RM_FOLDER F ON G.IDFOLDER = F.IDFOLDER
									JOIN RM_FOLDERSTATETYPE FS ON F.IDFOLDERSTATETYPE = FS.IDFOLDERSTATETYPE
									JOIN RM_APPROVALPROCEDURE AP ON AP.IDFOLDER = F.IDFOLDER
									WHERE P.IDPARTNER = @IDP AND AP.IDAPPROVALPROCEDURETYPE = 11101
									AND 0 = (SELECT COUNT(1) FROM RM_APPROVALPROCEDURE APX WHERE APX.IDAPPROVALPROCEDURETYPE = 11109 AND APX.IDMAINAPPROVALPROCEDURE = AP.IDAPPROVALPROCEDURE)
									AND FS.CODE = 'INPROCESS' AND F.IDFOLDERTYPE = 101 AND GM.FINANCED = 'Y'";

                ParameterCollection pars = new ParameterCollection(aDb);
                pars.AddLong("IDP", aIdPartner);

                DataTable validGroups = new DataTable();
                aDb.FillDataTable(validGroups, sGetPartnersActualFolders, pars);

                foreach (DataRow dr in validGroups.Rows)
                {
                    // updateName keeps its default, so each synced folder's name is also checked
                    // against the group name.
                    if (!ActualizeLMGroup(aDb, Convert.ToInt64(dr["IDFOLDER"]), aIdUser, aUser, out fins, out unfins, out error))
                    {
                        log.Error(string.Format("{0} IdPartner:{1} IdFolder:{2}", error, aIdPartner, dr["IDFOLDER"]));
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Brings the folder's economic group in line with the subject directory. Members new
            /// in the directory are added as unfinanced. Financed members that have left are
            /// flagged OUTFROMGROUP and marked out of the group in the DB. Unfinanced members that
            /// have left are dropped from the table and marked out of the group in the DB. Both
            /// out tables are filled before the try block, so callers get them even when false is
            /// returned.
            /// </summary>
            static public bool ActualizeLMGroup(DBLib aDb, long aIdFolder, long aIdUser, string aUser, out DataTable aFinancedPartners, out DataTable aUnfinancedPartners, out string aErrorMsg, bool updateName = true)
            {
                // Stays null when the method returns early; the final folder-name check runs only
                // when a group was fetched.
                SubjebelleTixService.Group group = null;
                // fase records the last step reached, and the catch block puts it into the error
                // message. For example, an exception while resolving a partner leaves "23" in the
                // message.
                string fase = "01";

                // Both tables are loaded before the try block, so an exception from these loads
                // reaches the caller instead of being turned into false.
                aFinancedPartners = GetAPFinancedPartners(aDb, GetLatestIdMainApprovalProcedure(aDb, aIdFolder));
                aUnfinancedPartners = GetAPUnFinancedPartnersFromGroup(aDb, aIdFolder);

                aErrorMsg = "";
                try
                {
                    fase = "02";

                    // lmGroupId is passed to the service's GetGroup and decides the branch below;
                    // idLMGroup is the id under which member inserts and edits are written.
                    long lmGroupId = GetLMGroupId(aDb, aIdFolder);
                    long idLMGroup = GetIdLMGroup(aDb, aIdFolder);
                    //Econ skupina jiz existuje pri procedure typu "zmena složení ekon skupiny"

                    fase = "03";

                    // A positive id means the folder already has a group id for the service, so
                    // that group is fetched directly. Otherwise the group is found from the first
                    // financed partner's subject id.
                    if (lmGroupId > 0)
                    {
                        fase = "10";

                        group = SubjebelleTix.GetGroup(lmGroupId);

                        fase = "11";

                        // A missing group ends the sync with an error message and no table or DB
                        // change, because this call has written nothing yet.
                        if (group == null)
                        {
                            aErrorMsg = "Nepodařilo se získat aktuální informace o ekonomicky spjaté skupině.";
                            return false;
                        }

                        fase = "12";

                        // Collects the local partner id of each member the service reports. It is
                        // the reference list for deciding which table rows have left the group.
                        ArrayList lSubjectIds = new ArrayList();

                        fase = "13";

                        if (group.GroupMember != null)
                        {
                            fase = "20";

                            foreach (SubjebelleTixService.GroupMember f in group.GroupMember)
                            {
                                fase = "21";

                                // Members without a subject identifier are skipped. They never
                                // reach lSubjectIds, so a row that matches one of them is treated
                                // as having left.
                                if (f != null && f.SubjectIdentifier != null)
                                {
                                    fase = "22";

                                    SubjectDirectory.ExternalSource lIdSource;

                                    try
                                    {
                                        // The service's source value is matched by name,
                                        // case-insensitively, to the local enum. A name with no
                                        // match makes Enum.Parse throw, and the source falls back
                                        // to Undefined.
                                        lIdSource = (SubjectDirectory.ExternalSource)Enum.Parse(typeof(SubjectDirectory.ExternalSource), f.SubjectIdentifier.Source.ToString(), true);
                                    }
                                    catch
                                    {
                                        lIdSource = SubjectDirectory.ExternalSource.Undefined;
                                    }

                                    fase = "23";

                                    // Resolves the external id to a local Partner. An exception
                                    // here, or a null result used on the next step, ends in the
                                    // catch block with fase "23" or "24".
                                    Partner partner = SubjectDirectory.GetPartnerByExternalId(aDb, f.SubjectIdentifier.Value, lIdSource, aUser);

                                    fase = "24";
                                    lSubjectIds.Add(partner.IdPartner);

                                    //zjisti, zda partner v aktuální situaci v ekonomcky spjaté skupině jiz není, pokud neni, tak jej v nezajištěné skupině vytvoří
                                    fase = "25";
                                    // DataTable.Select with a filter such as "IDPARTNER = 4711"
                                    // finds existing rows. A partner already present in either
                                    // table is left as it is, so running the sync again adds no
                                    // duplicates.
                                    if (aFinancedPartners.Select("IDPARTNER = " + partner.IdPartner).Length == 0 &&
                                        aUnfinancedPartners.Select("IDPARTNER = " + partner.IdPartner).Length == 0)
                                    {
                                        fase = "26";
                                        // The new row fills the columns the load methods return.
                                        // The two flag columns hold "Y" or "N" strings.
                                        DataRow row = aUnfinancedPartners.NewRow();
                                        row["IDPARTNER"] = partner.IdPartner;
                                        row["PARTNERNAME"] = partner.DisplayName;
                                        row["PARTNERIDENT"] = partner.DisplayIdent;
                                        row["HASPARTNERSUCCESOR"] = partner.HasPartnerSuccesor ? "Y" : "N";
                                        row["ISPARTNEROBSOLETE"] = partner.IsPartnerObsolete ? "Y" : "N";

                                        aUnfinancedPartners.Rows.Add(row);

                                        fase = "27";
                                        Partner lmGroupMember;
                                        // The new member is written to the DB with action code
                                        // "ADD" and three false flags, matching the unfinanced row
                                        // just added to the table. The out Partner is not used
                                        // afterwards.
                                        AddLMGroupMember(aDb, aIdFolder, idLMGroup, partner.DisplayName, partner.DisplayIdent, "ADD",
                                                            (long)partner.IdPartner, partner.IdSubject.ToString(),
                                                            false, false, false, aIdUser, aUser, out lmGroupMember);
                                    }
                                }

                                fase = "28";
                            }
                        }

                        // Rows stay in the tables and are only marked or edited, as the note below
                        // says. Any partner no longer in the group is marked out of it in the DB
                        // at once.
                        fase = "14";

                        //nelze jen tak mazat z tabulky aFinanced a aUnfinanced jeji uprava jen editaci prislusneho radku, jinak 
                        //dochazi k odstraneni nove cileneho polozky z EGS i bez odstraneni v EGS adresari v DB a na pechodu na zalozku Obtizne certifikovatelni

                        foreach (DataRow dr in aFinancedPartners.Rows)
                        {
                            fase = "31";

                            if (!lSubjectIds.Contains(System.Convert.ToInt64(dr["IDPARTNER"])))
                            {
                                dr["OUTFROMGROUP"] = "Y";

                                //membery z prvniho schéma u kterých během úprav došlo ke smazání ze schéma v SD aktualizovat v DB ihned na N
                                fase = "32";

                                EditLMGroupMemberInGroup(aDb, idLMGroup, Convert.ToInt64(dr["IDPARTNER"]), false, aUser);
                            }

                        }

                        // Rows to drop are gathered first and removed after the loop, because
                        // removing rows from a DataRowCollection while foreach enumerates it
                        // throws InvalidOperationException.
                        ArrayList toRemove = new ArrayList();
                        fase = "15";

                        foreach (DataRow dr in aUnfinancedPartners.Rows)
                        {
                            fase = "41";

                            if (!lSubjectIds.Contains(System.Convert.ToInt64(dr["IDPARTNER"])))
                            {
                                fase = "42";
                                toRemove.Add(dr);
                                fase = "43";
                                // The DB membership is switched off at once, even though the row
                                // only leaves the table after the loop.
                                EditLMGroupMemberInGroup(aDb, idLMGroup, Convert.ToInt64(dr["IDPARTNER"]), false, aUser);
                            }
                        }
                        fase = "16";
                        if (toRemove.Count > 0)
                        {
                            foreach (DataRow row in toRemove)
                            {
                                aUnfinancedPartners.Rows.Remove(row);
                            }
                        }
                    }
                    else
                    {
                        fase = "50";

                        // Without a group id, the folder's main group is looked up from the IDSD
                        // column of the first financed row. The folder must therefore have at
                        // least one financed partner row at this point.
                        group = SubjebelleTix.GetSubjectMainGroup(aFinancedPartners.Rows[0]["IDSD"].ToString());

                        fase = "51";
                        // A group that is absent, has no positive id or has no members counts as
                        // nothing to sync. True is returned with the tables as loaded and no name
                        // check.
                        if (group == null || group.Id <= 0 || group.GroupMember == null || group.GroupMember.Length < 1)
                        {
                            return true;
                        }

                        fase = "52";
                        // Stores the service group's name, code and id on the folder's local
                        // group.
                        UpdateLMGroup(aDb, aIdFolder, group.Name, group.Code, group.Id.ToString(), aUser);

                        List<string> sdIds = new List<string>();

                        fase = "53";

                        foreach (SubjebelleTixService.GroupMember item in group.GroupMember)
                        {
                            fase = "61";
                            if (item != null && item.SubjectIdentifier != null)
                            {
                                fase = "62";
                                SubjectDirectory.ExternalSource lIdSource;

                                try
                                {
                                    lIdSource = (SubjectDirectory.ExternalSource)Enum.Parse(typeof(SubjectDirectory.ExternalSource), item.SubjectIdentifier.Source.ToString(), true);
                                }
                                catch
                                {
                                    lIdSource = SubjectDirectory.ExternalSource.Undefined;
                                }

                                fase = "63";
                                Partner partner = SubjectDirectory.GetPartnerByExternalId(aDb, item.SubjectIdentifier.Value, lIdSource, aUser);

                                fase = "64";
                                if (sdIds.Contains(partner.IdSubject.ToString()) == false)
                                {
                                    fase = "65";
                                    if (aFinancedPartners.Select("IDPARTNER = " + partner.IdPartner).Length == 0 &&
                                        aUnfinancedPartners.Select("IDPARTNER = " + partner.IdPartner).Length == 0)
                                    {
                                        fase = "66";
                                        // Follows the same add path as the first branch: the table
                                        // row first, then the DB member with action "ADD".
                                        DataRow row = aUnfinancedPartners.NewRow();
                                        row["IDPARTNER"] = partner.IdPartner;
                                        row["PARTNERNAME"] = partner.DisplayName;
                                        row["PARTNERIDENT"] = partner.DisplayIdent;
                                        row["HASPARTNERSUCCESOR"] = partner.HasPartnerSuccesor ? "Y" : "N";
                                        row["ISPARTNEROBSOLETE"] = partner.IsPartnerObsolete ? "Y" : "N";

                                        fase = "67";

                                        aUnfinancedPartners.Rows.Add(row);

                                        fase = "68";
                                        Partner lmGroupMember;
                                        AddLMGroupMember(aDb, aIdFolder, idLMGroup, partner.DisplayName, partner.DisplayIdent, "ADD",
                                                            (long)partner.IdPartner, partner.IdSubject.ToString(),
                                                            false, false, false, aIdUser, aUser, out lmGroupMember);
                                    }
                                }
                            }
                        }
                        fase = "54";
                        // Sorting changes only DefaultView. Code reading Rows still sees insertion
                        // order, while views and bindings see partners by name.
                        aUnfinancedPartners.DefaultView.Sort = "PARTNERNAME";

                        fase = "55";

                        // An empty unfinanced table ends the sync here with true, so the folder
                        // name is not checked in that case.
                        if (aUnfinancedPartners == null || aUnfinancedPartners.Rows.Count == 0)
                        {
                            return true;
                        }

                    }

                    // The folder name is checked against the group's name only when updateName is
                    // set and a group was fetched.
                    if (updateName && group != null)
                    {
                        isrFolder.VerifyFolderNameAndUpdate(aDb, aIdFolder, group.Name);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including one from the service or the DB helpers, is logged
                    // and turned into false with the step code. Rows already added to the tables
                    // and DB writes made before the failure are not undone here.
                    log.Error(ex);
                    aErrorMsg = "Chyba při aktualizaci členů ekonomické skupiny (faze" + fase + "): " + ex.Message;
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Returns the id of the folder's oldest type 11101 procedure by CREATEDAT. It returns
            /// Int64.MinValue when the folder has none, so callers must test for that value rather
            /// than for zero.
            /// </summary>
            static public long GetFirstIdMainApprovalProcedure(DBLib aDb, long aIdFolder)
            {
                string sql = @"SELECT IDAPPROVALPROCEDURE, CREATEDAT FROM RM_APPROVALPROCEDURE 
								WHERE IDFOLDER = @IDFOLDER AND IDAPPROVALPROCEDURETYPE = 11101 ORDER BY CREATEDAT ASC";

                ParameterCollection pars = new ParameterCollection(aDb);
                pars.AddLong("IDFOLDER", aIdFolder);
                DataTable firstAP = new DataTable();
                aDb.FillDataTable(firstAP, sql, pars);

                if (firstAP.Rows.Count > 0)
                {
                    return Convert.ToInt64(firstAP.Rows[0]["IDAPPROVALPROCEDURE"]);
                }

                return Int64.MinValue;
            }

            /// <summary>
            /// True only when the folder has exactly one type 11101 procedure; none, or two or
            /// more, give false.
            /// </summary>
            static public bool IsFirstApprovalProcedure(DBLib aDb, long aIdFolder)
            {
                string sql = @"SELECT COUNT(1) FROM RM_APPROVALPROCEDURE 
								WHERE IDFOLDER = @IDFOLDER AND IDAPPROVALPROCEDURETYPE = 11101";

                ParameterCollection pars = new ParameterCollection(aDb);
                pars.AddLong("IDFOLDER", aIdFolder);
                return aDb.GetLongResult(sql, pars) == 1;
            }

            /// <summary>
            /// True when that single procedure has neither an approval date nor a close date. A
            /// folder with a second procedure always gives false, even if the newer one is open.
            /// </summary>
            static public bool IsFirstApprovalProcedureInprocess(DBLib aDb, long aIdFolder)
            {
                if (!IsFirstApprovalProcedure(aDb, aIdFolder))
                {
                    return false;
                }

                string sql = @"SELECT COUNT(1) FROM RM_APPROVALPROCEDURE 
								WHERE IDFOLDER = @IDFOLDER AND IDAPPROVALPROCEDURETYPE = 11101 AND DATEAPPROVAL IS NULL AND DATECLOSED IS NULL";

                ParameterCollection pars = new ParameterCollection(aDb);
                pars.AddLong("IDFOLDER", aIdFolder);
                return aDb.GetLongResult(sql, pars) == 1;
            }

            /// <summary>
            /// Takes the closed type 11101 procedure that was created last, not the one closed
            /// last, and returns its DATECLOSED. If A was created before B but closed after it, B's
            /// date is returned. DateTime.MinValue means no procedure was closed.
            /// </summary>
            static public DateTime GetLastClosedProcedureCloseDate(DBLib aDb, long aIdFolder)
            {
                string sql = @"SELECT IDAPPROVALPROCEDURE, CREATEDAT, DATECLOSED FROM RM_APPROVALPROCEDURE 
								WHERE IDFOLDER = @IDFOLDER AND IDAPPROVALPROCEDURETYPE = 11101 
								AND DATECLOSED IS NOT NULL
								ORDER BY CREATEDAT DESC";

                ParameterCollection pars = new ParameterCollection(aDb);
                pars.AddLong("IDFOLDER", aIdFolder);
                DataTable firstAP = new DataTable();
                aDb.FillDataTable(firstAP, sql, pars);

                if (firstAP.Rows.Count > 0)
                {
                    return Convert.ToDateTime(firstAP.Rows[0]["DATECLOSED"]);
                }

                return DateTime.MinValue;
            }

            /// <summary>
            /// Reads LASTSTEPNAME of the last approved main procedure. The procedure id must match
            /// a row, because the first row is read without a check.
            /// </summary>
            static public string GetLastApprovalAuthority(DBLib aDb, long aIdFolder)
            {
                string sql = "SELECT LASTSTEPNAME FROM RM_APPROVALPROCEDURE WHERE IDAPPROVALPROCEDURE = @ID";

                ParameterCollection pars = new ParameterCollection(aDb);
                pars.AddLong("ID", GetLastApprovedIdMainApprovalProcedure(aDb, aIdFolder));
                DataTable authority = new DataTable();
                aDb.FillDataTable(authority, sql, pars);

                return authority.Rows[0]["LASTSTEPNAME"].ToString();
            }

            static public string GetCurrentApprovalAuthorityCode(DBLib aDb, long aIdFolder)
            {
                // Reads the folder's APPRAUTHORITY property as a long and maps it to its item code
                // in list C_AUTHORITY_CC for "CZ". A missing or DB-null property yields an empty
                // string.
                object lEditor = isrObject.GetProperty(aDb, "IDFOLDER", aIdFolder, "APPRAUTHORITY", PROPERTYVALUETYPE_LONG);

                if (lEditor != null && lEditor != DBNull.Value)
                {
                    return Lib.GetListItemCode(aDb, "C_AUTHORITY_CC", Convert.ToInt64(lEditor), "CZ");
                }

                return string.Empty;
            }
            /// <summary>
            /// Does the same date read as GetApprovalDate, but for the last approved main procedure
            /// and with the failure logged. No row, or a null DATEAPPROVAL, makes the conversion
            /// throw, which returns null.
            /// </summary>
            static public DateTime? GetLastApprovalDate(DBLib aDb, long aIdFolder)
            {
                string sql = "SELECT DATEAPPROVAL FROM RM_APPROVALPROCEDURE WHERE IDAPPROVALPROCEDURE = @ID";

                ParameterCollection pars = new ParameterCollection(aDb);
                pars.AddLong("ID", GetLastApprovedIdMainApprovalProcedure(aDb, aIdFolder));
                DataTable approvalDate = new DataTable();
                aDb.FillDataTable(approvalDate, sql, pars);

                try
                {
                    return Convert.ToDateTime(approvalDate.Rows[0]["DATEAPPROVAL"]);
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    return null;
                }
            }

            /// <summary>
            /// Returns null for an unknown id or for a procedure without an approval date. Both
            /// cases go through the exception path and are not logged.
            /// </summary>
            static public DateTime? GetApprovalDate(DBLib aDb, long aIdApprovalProcedure)
            {
                string sql = "SELECT DATEAPPROVAL FROM RM_APPROVALPROCEDURE WHERE IDAPPROVALPROCEDURE = @ID";

                ParameterCollection pars = new ParameterCollection(aDb);
                pars.AddLong("ID", aIdApprovalProcedure);
                DataTable approvalDate = new DataTable();
                aDb.FillDataTable(approvalDate, sql, pars);

                try
                {
                    return Convert.ToDateTime(approvalDate.Rows[0]["DATEAPPROVAL"]);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Returns the approval date as a short date string, or an empty string in the cases
            /// where GetApprovalDate gives null.
            /// </summary>
            static public String GetApprovalDateString(DBLib aDb, long aIdApprovalProcedure)
            {
                string sql = "SELECT DATEAPPROVAL FROM RM_APPROVALPROCEDURE WHERE IDAPPROVALPROCEDURE = @ID";

                ParameterCollection pars = new ParameterCollection(aDb);
                pars.AddLong("ID", aIdApprovalProcedure);
                DataTable approvalDate = new DataTable();
                aDb.FillDataTable(approvalDate, sql, pars);

                try
                {
                    return Format.DateToStringShortSafe(Convert.ToDateTime(approvalDate.Rows[0]["DATEAPPROVAL"]));
                }
                catch (Exception)
                {
                    return String.Empty;
                }
            }

            /// <summary>
            /// Reads the closing user's id and turns it into a name for the current identity. Any
            /// failure in the read or in the name lookup gives an empty string.
            /// </summary>
            static public String GetApprovingUser(DBLib aDb, long aIdApprovalProcedure)
            {
                string sql = "SELECT IDUSERCLOSEDBY FROM RM_APPROVALPROCEDURE WHERE IDAPPROVALPROCEDURE = @ID";

                ParameterCollection pars = new ParameterCollection(aDb);
                pars.AddLong("ID", aIdApprovalProcedure);

                try
                {
                    return UserDb.GetUserName(UserIdentity.Current, aDb.GetLongResult(sql, pars));
                }
                catch (Exception)
                {
                    return String.Empty;
                }
            }

            /// <summary>
            /// Loads the folder's document with code C_APPATR/001 and converts its NextReviewDate.
            /// Any exception while finding, loading or converting is logged and gives null.
            /// </summary>
            static public DateTime? GetNextReviewDate(DBLib aDb, long aIdFolder)
            {
                try
                {
                    isrApprovalAttributeDoc doc = new isrApprovalAttributeDoc(aDb, isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_APPATR/001"));
                    return Convert.ToDateTime(doc.NextReviewDate);
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    return null;
                }
            }

        /// <summary>
        /// Lists the analyses linked to the folder for one approval procedure that are valid now,
        /// in ORDERNUM order. DECODE yields the state's VALIDFROM, user id and user name only for
        /// state type 3; type 2 and any other type give NULL. PARTNER shows NAME(IDENTNUMBER) for
        /// partner types 1 and 3, and for type 4 when IDPARTNERTYPE2 is 1 or 3; every other case
        /// shows SURNAME FIRSTNAME1(IDENTIFICATIONNUMBER).
        /// </summary>
        static public System.Data.DataTable GetFolderAnalyses(DBLib aDb, long aIdFolder, long aIdApprovalProcedure)
        {
            string sql = @"SELECT A.IDCORPANALYSISREL, A.IDANALYSIS, A.ANALYSISCODE, FS.IDFOLDERSTATETYPE STATETYPE, 
								DECODE(FS.IDFOLDERSTATETYPE, 2, NULL, 3, FS.VALIDFROM) CLOSEDAT, 
								DECODE(FS.IDFOLDERSTATETYPE, 2, NULL, 3, FS.IDUSER) IDUSERCLOSEDBY, 
								A.IDPARTNER, A.ORDERNUM, 
								DECODE(FS.IDFOLDERSTATETYPE, 2, NULL, 3, U.SURNAME || ' ' || U.FIRSTNAME) CLOSEDBY, 
								DECODE(P.IDPARTNERTYPE, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')'), P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')') PARTNER 
								FROM ID_CORPANALYSISREL A 
								JOIN RM_PARTNER P ON (A.IDPARTNER = P.IDPARTNER) 
								JOIN RM_FOLDERSTATE FS ON (FS.IDFOLDER = A.IDANALYSIS AND @NOW BETWEEN FS.VALIDFROM AND FS.VALIDTO)
								LEFT JOIN RM_USER U ON (U.IDUSER = FS.IDUSER) 
								WHERE A.IDFOLDER = @ID AND A.IDAPPROVALPROCEDURE = @IDAP AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO 
								ORDER BY A.ORDERNUM";

            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("ID", aIdFolder);
            pars.AddLong("IDAP", aIdApprovalProcedure);
            // One NOW value is bound for both date-range checks, so the relation and the state are
            // tested at the same instant.
            pars.AddDateTime("NOW", DateTime.Now);

            DataTable analyses = new DataTable();
            aDb.FillDataTable(analyses, sql, pars);
            return analyses;
        }

        /// <summary>
        /// Returns the distinct users whose current state on a linked analysis is type 3, each as
        /// "first last", in name order and joined with ", ". No match gives an empty string.
        /// </summary>
        static public string GetFolderAnalyst(DBLib aDb, long aIdFolder, long aIdApprovalProcedure)
        {
            string sql = @"SELECT DISTINCT U.IDUSER, 
						U.FIRSTNAME || ' ' || U.SURNAME USERNAME 
						FROM ID_CORPANALYSISREL A 
						JOIN RM_FOLDERSTATE FS ON (FS.IDFOLDER = A.IDANALYSIS AND @NOW BETWEEN FS.VALIDFROM AND FS.VALIDTO)
						JOIN RM_USER U ON (U.IDUSER = FS.IDUSER) 
						WHERE A.IDFOLDER = @ID AND A.IDAPPROVALPROCEDURE = @IDAP AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO 
						AND FS.IDFOLDERSTATETYPE = 3
						ORDER BY USERNAME";

            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("ID", aIdFolder);
            pars.AddLong("IDAP", aIdApprovalProcedure);
            pars.AddDateTime("NOW", DateTime.Now);

            DataTable analysts = new DataTable();
            aDb.FillDataTable(analysts, sql, pars);

            List<string> lAnalysts = new List<string>();
            foreach (DataRow row in analysts.Rows)
            {
                lAnalysts.Add(row["USERNAME"].ToString());
            }

            return string.Join(", ", lAnalysts);
        }

        static public void AddFolderAnalyses(DBLib aDb, long aIdFolder, string aIdAnalyses, string aUser)
        {
            // Inserts one row for each pair of analysis folder and RM_PARTNERFOLDER link. The LEFT
            // JOIN keeps analyses without a current type 3 state, and their closing columns stay
            // null. ORDERNUM continues after the folder's highest number, including rows no longer
            // valid: with a maximum of 4 and three rows inserted, ROWNUM makes them 5, 6 and 7;
            // NVL starts an empty folder at 1. The id list goes into the SQL text only after
            // ToIdList.
            string sql = @"INSERT INTO ID_CORPANALYSISREL (IDCORPANALYSISREL, IDFOLDER, IDANALYSIS, ANALYSISCODE, CLOSEDAT, 
					  IDUSERCLOSEDBY, IDPARTNER, ORDERNUM, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT, IDAPPROVALPROCEDURE) 
					  SELECT ID_CORPANALYSISREL_SEQ.NEXTVAL, @IDF, F.IDFOLDER, F.CODE, FS.VALIDFROM, FS.IDUSER, PF.IDPARTNER,
					  (SELECT NVL(MAX(ORDERNUM),0) FROM ID_CORPANALYSISREL WHERE IDFOLDER = @IDF) + ROWNUM, @NOW, @MAXDATE, @U, @NOW, @IDAP 
					  FROM RM_FOLDER F 
					  JOIN RM_PARTNERFOLDER PF ON (PF.IDFOLDER = F.IDFOLDER) 
					  LEFT JOIN RM_FOLDERSTATE FS ON (FS.IDFOLDER = F.IDFOLDER AND @NOW BETWEEN FS.VALIDFROM AND FS.VALIDTO AND FS.IDFOLDERSTATETYPE = 3)
					  WHERE F.IDFOLDER IN (" + ToIdList(aIdAnalyses) + ")";

            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("IDF", aIdFolder);
            pars.AddDateTime("NOW", DateTime.Now);
            pars.AddLong("IDAP", GetLatestIdMainApprovalProcedure(aDb, aIdFolder));
            // VALIDTO gets Lib.sMaxDate, so the new links pass the readers' date-range filters
            // until they are removed.
            pars.AddDateTime("MAXDATE", Lib.sMaxDate);
            pars.AddString("U", aUser);

            aDb.ExecuteNonQuery(sql, pars);
        }

        static public void RemoveFolderAnalyses(DBLib aDb, string aIdFolderAnalyses, string aUser)
        {
            string sql = "UPDATE ID_CORPANALYSISREL SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDCORPANALYSISREL IN ("
                    + ToIdList(aIdFolderAnalyses) + ")";

            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
            pars.AddString("U", aUser);
            pars.AddDateTime("NOW", DateTime.Now);

            aDb.ExecuteNonQuery(sql, pars);
        }

        /// <summary>
        /// Turns a comma-separated string into a number list for an SQL IN clause: " 12, x,7"
        /// becomes "12,7", with spaces and non-numbers dropped. A null, empty or fully invalid
        /// string gives "NULL", so IN (NULL) matches no row and the statement changes nothing.
        /// </summary>
        static private string ToIdList(string aIds)
        {
            List<string> ids = new List<string>();
            if (!string.IsNullOrEmpty(aIds))
            {
                foreach (string item in aIds.Split(','))
                {
                    long id;
                    if (long.TryParse(item.Trim(), out id))
                    {
                        ids.Add(id.ToString());
                    }
                }
            }

            return ids.Count > 0 ? string.Join(",", ids) : "NULL";
        }

        /// <summary>
        /// Swaps the ORDERNUM of two relations in three statements: read the first value, copy the
        /// second value into the first through a subquery, then write the saved value into the
        /// second. Example: values 2 and 5 end as 5 and 2. The first value must be read before the
        /// first update, because that update overwrites it.
        /// </summary>
        static public void InterchangeFolderAnalysesOrdernum(DBLib aDb, long aIdFolderAnalysis1, long aIdFolderAnalysis2)
        {
            string sql = "SELECT ORDERNUM FROM ID_CORPANALYSISREL WHERE IDCORPANALYSISREL = @ID1";

            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("ID1", aIdFolderAnalysis1);
            long lOrdernum = aDb.GetLongResult(sql, pars);

            sql = "UPDATE ID_CORPANALYSISREL SET ORDERNUM = (SELECT ORDERNUM FROM ID_CORPANALYSISREL WHERE IDCORPANALYSISREL = @ID2) WHERE IDCORPANALYSISREL = @ID1";

            pars = new ParameterCollection(aDb);
            pars.AddLong("ID1", aIdFolderAnalysis1);
            pars.AddLong("ID2", aIdFolderAnalysis2);

            aDb.ExecuteNonQuery(sql, pars);

            sql = "UPDATE ID_CORPANALYSISREL SET ORDERNUM = @TMP WHERE IDCORPANALYSISREL = @ID2";

            pars = new ParameterCollection(aDb);
            pars.AddLong("TMP", lOrdernum);
            pars.AddLong("ID2", aIdFolderAnalysis2);

            aDb.ExecuteNonQuery(sql, pars);
        }

        #endregion
    }
}
