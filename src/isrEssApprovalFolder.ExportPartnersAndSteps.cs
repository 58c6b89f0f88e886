/*
 * Builds DataTables for exporting an approval folder: its signers, its guarantors, the unfinanced
 * members of its group, the users allowed to own a next step, and its workflow steps. Partner
 * queries read the approved document when the main approval procedure is closed and the folder's
 * current document otherwise. Step queries first collect external process IDs from approval
 * procedures in aDb, then read steps from the workflow database aWfDb, then resolve user names
 * back in aDb. Caller-supplied partner ID lists pass through SanitizeIdList before they are
 * concatenated into SQL.
 */
using System;
using System.Data;
using System.Globalization;
using cz.belletix.db;
using cz.belletix.ISRCorporateBase;

namespace cz.belletix.ISRCorporateBase
{
	public partial class isrEssApprovalFolder:cz.belletix.ISRCorporateBase.isrFolder
	{
		public static DataTable GetAPSignersForExport(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, string aIdPartnersOut, string aLanguage)
		{
			if (!IsMainApprovalProcedureClosed(aDb, aIdApprovalProcedure))
				GetFolderDocumentId(aDb, aIdFolder, false, "C_NRD/001");
			else
				GetApprovedDocumentId(aDb, aIdFolder, aIdApprovalProcedure, "C_NRD/001");

			// A closed main procedure means the approved "C_OLI/001" document is read; otherwise
			// the folder's current one is used.
			long IdDocument = (IsMainApprovalProcedureClosed(aDb, aIdApprovalProcedure))?
			                  GetApprovedDocumentId(aDb, aIdFolder, aIdApprovalProcedure, "C_OLI/001"):GetFolderDocumentId(aDb, aIdFolder, false, "C_OLI/001");

			// PARTNERNAME uses NAME for partner types 1 and 3; type 4 repeats that test on
			// IDPARTNERTYPE2; every other case gives SURNAME, a space and FIRSTNAME1. Only
			// relations of type 2 that are valid now and whose item state is not CANCELED are
			// kept. OWNERSHIP is always NULL here.
			string sql = @"SELECT P.IDPARTNER, P.CODE IDSD, DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNERNAME, 
										 NULL OWNERSHIP
								  FROM ID_CORPLIMITPARTNERREL REL 
									   JOIN RM_DOCUMENTITEM DI ON (DI.IDDOCUMENTITEM = REL.IDDOCUMENTITEM) 
									   JOIN RM_PARTNER P ON (P.IDPARTNER = REL.IDPARTNER)
									   JOIN RM_DOCUMENTITEMSTATETYPE DOITS ON (DI.IDDOCUMENTITEMSTATETYPE = DOITS.IDDOCUMENTITEMSTATETYPE)
								  WHERE DI.IDDOCUMENT = @IDDOC 
										AND REL.IDCORPLIMITPARTNERRELTYPE = 2 
										AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO
										AND DOITS.CODE != 'CANCELED' 
									   AND P.IDPARTNER NOT IN (" + SanitizeIdList(aIdPartnersOut) + ") ORDER BY PARTNERNAME";
			ParameterCollection parameters = new ParameterCollection(aDb);
			parameters.AddLong("IDDOC", IdDocument);
			// NOW comes from the local clock of the machine running this code, not from the
			// database server.
			parameters.AddDateTime("NOW", DateTime.Now);

			DataTable dataTable = new DataTable();
			aDb.FillDataTable(dataTable, sql, parameters);

			return dataTable;
		}

		public static DataTable GetAPGuarantorsForExport(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, string aIdPartnersOut)
		{
			long IdDocument = (IsMainApprovalProcedureClosed(aDb, aIdApprovalProcedure)) ?
			                  GetApprovedDocumentId(aDb, aIdFolder, aIdApprovalProcedure, "C_OLI/001") : GetFolderDocumentId(aDb, aIdFolder, false, "C_OLI/001");

			// Types COL03 and COL10 take the partner name through SUBJECT1, COL05 and COL12 give
			// fixed names, and COL21 gives the free text in STR1. For the exclusion filter,
			// non-partner types map to 0, so they drop out only when 0 is in the list; for example
			// "12,0" removes partner 12 and all fixed-name and free-text rows.
			string sql = @"SELECT DECODE(CT.CODE,
								'C_TC_COL03',(SELECT DECODE(IDPARTNERTYPE, 1, NAME, 3, NAME, 4, DECODE(IDPARTNERTYPE2, 1, NAME, 3, NAME, SURNAME || ' ' || FIRSTNAME1), SURNAME || ' ' || FIRSTNAME1) FROM RM_PARTNER WHERE IDPARTNER = C.SUBJECT1),
								'C_TC_COL10',(SELECT DECODE(IDPARTNERTYPE, 1, NAME, 3, NAME, 4, DECODE(IDPARTNERTYPE2, 1, NAME, 3, NAME, SURNAME || ' ' || FIRSTNAME1), SURNAME || ' ' || FIRSTNAME1) FROM RM_PARTNER WHERE IDPARTNER = C.SUBJECT1),
								'C_TC_COL05','ČMZRB',
								'C_TC_COL12','PGRLF',
								'C_TC_COL21',C.STR1) PARTNERNAME 
								FROM ID_CORPLIMITCOLLATERAL C 
								JOIN RM_LIST CT ON (CT.IDLIST = C.IDCOLLATERALTYPE) 
								WHERE C.IDDOCUMENT = @IDDOC AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO 
								AND CT.CODE IN ('C_TC_COL03','C_TC_COL10','C_TC_COL05','C_TC_COL12','C_TC_COL21') 
								AND DECODE(CT.CODE, 'C_TC_COL03',SUBJECT1,'C_TC_COL10',SUBJECT1,0) NOT IN (" + SanitizeIdList(aIdPartnersOut) + ") ORDER BY PARTNERNAME";
			ParameterCollection parameters = new ParameterCollection(aDb);
			parameters.AddLong("IDDOC", IdDocument);
			parameters.AddDateTime("NOW", DateTime.Now);
			DataTable dataTable = new DataTable();
			aDb.FillDataTable(dataTable, sql, parameters);

			return dataTable;
		}

        public static DataTable GetAPUnFinancedPartnersFromGroup(DBLib aDb, long aIdFolder)
        {
            // The latest main approval procedure of the folder is used, not one passed in by the
            // caller.
            long IdApprovalProcedure = GetLatestIdMainApprovalProcedure(aDb, aIdFolder);
			// HASPARTNERSUCCESOR and ISPARTNEROBSOLETE are 'Y' when the successor ID or the fusion
			// acceptance date is set. A NULL in FINANCED or OUTFROMGROUP also drops the row,
			// because <> against NULL is never true.
			string sql = @"SELECT M.IDPARTNER, 
								DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNERNAME, 
								DECODE(P.IDPARTNERTYPE, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, 4, DECODE(P.IDPARTNERTYPE2, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, P.IDENTIFICATIONNUMBER), P.IDENTIFICATIONNUMBER) PARTNERIDENT,
								DECODE(P.IDPARTNER_SUCCESSOR, NULL, 'N', 'Y') HASPARTNERSUCCESOR,
								DECODE(P.FUSION_ACCEPTEDAT, NULL, 'N', 'Y') ISPARTNEROBSOLETE
								FROM ID_LMGROUPMEMBER M 
								JOIN ID_LMGROUP G ON (G.IDLMGROUP = M.IDLMGROUP) 
								JOIN RM_PARTNER P ON (P.IDPARTNER = M.IDPARTNER) 
								WHERE G.IDAPPROVALPROCEDURE = @IDAP AND M.FINANCED <> 'Y' AND M.OUTFROMGROUP <> 'Y' ORDER BY PARTNERNAME";

			ParameterCollection parameters = new ParameterCollection(aDb);
			parameters.AddLong("IDAP", IdApprovalProcedure);

			DataTable dataTable = new DataTable();
			aDb.FillDataTable(dataTable, sql, parameters);

			return dataTable;
		}

		/// <summary>
		/// Returns null when no user group may act on the step template or when any exception is
		/// thrown; the exception is logged.
		/// </summary>
		public static DataTable GetAllowedFutureNextStepOwners(DBLib aDb, DBLib aWfDb, string aNextSubprocessCode)
		{
			DataTable dataTable = null;
			try
			{
				//vyhledani ID URK/USR, kteri mohou rozpracovavat dalsi podproces/krok
				string sql = @"SELECT AUG.IDUSERGROUP FROM ALLOWEDUSERGROUPTOACT AUG " +
					@"JOIN STEPTEMPLATE ST ON (ST.IDSTEPTEMPLATE = AUG.IDSTEPTEMPLATE) " +
					@"WHERE @NOW BETWEEN AUG.VALIDFROM AND AUG.VALIDTO AND ST.CODE = @STCODE";
				ParameterCollection parameters = new ParameterCollection(aWfDb);
				// The step template code is derived by replacing every "PRTE" with "ST" and
				// appending "/01", e.g. "PRTE_X" becomes "ST_X/01". A null code throws here and
				// ends in the catch below.
				parameters.AddString("STCODE", aNextSubprocessCode.Replace("PRTE", "ST") + "/01");
				parameters.AddDateTime("NOW", DateTime.Now);
				DataTable dataTableGroups = new DataTable();
				aWfDb.FillDataTable(dataTableGroups, sql, parameters);
				if (dataTableGroups.Rows.Count == 0)
					return null;

				// Group IDs are joined with commas, e.g. groups 5 and 9 give "5,9".
				string idGroups = "";
				foreach (DataRow row in dataTableGroups.Rows)
				{
					if (idGroups.Length > 0)
						idGroups += ",";
					idGroups += row["IDUSERGROUP"].ToString();
				}
				//vyhledani vsech uzivatelu pro nalezene URK/USR
				dataTable = RM.UserDb.GetUsersInGroups(aDb, idGroups);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

            return dataTable;
		}

		/// <summary>
		/// Returns an empty table when aIdApprovalProcedure is not positive or no procedure in the
		/// folder has an external process.
		/// </summary>
		public static DataTable GetFolderSteps(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdApprovalProcedure, bool aIncludeCanceled)
		{
			DataTable dataTable = new DataTable();

			if (aIdApprovalProcedure > 0)
			{
				DataTable subprocessTable = new DataTable();
				// Reads the procedure itself together with its sub-procedures (those whose main
				// procedure is @IDAP), only when linked to an external process, ordered by
				// creation time. UNION also removes duplicate rows.
				string sqlcount = "SELECT CODE, NAME, IDEXTERNALPROCESS, CREATEDAT " +
					"FROM RM_APPROVALPROCEDURE " +
					"WHERE IDFOLDER = @ID AND IDAPPROVALPROCEDURE = @IDAP AND IDEXTERNALPROCESS > 0 " +
					"UNION " +
					"SELECT CODE, NAME, IDEXTERNALPROCESS, CREATEDAT " +
					"FROM RM_APPROVALPROCEDURE " +
					"WHERE IDFOLDER = @ID AND IDMAINAPPROVALPROCEDURE = @IDAP AND IDEXTERNALPROCESS > 0 " +
					"ORDER BY CREATEDAT";

				ParameterCollection parameters = new ParameterCollection(aDb);
				parameters.AddLong("ID", aIdFolder);
				parameters.AddLong("IDAP", aIdApprovalProcedure);

				aDb.FillDataTable(subprocessTable, sqlcount, parameters);

				//sestav seznam ID procesu
				if (subprocessTable.Rows.Count > 0)
				{
					string sqlowner = "SELECT FIRSTNAME || ' ' || SURNAME DISPLAYNAME FROM RM_USER WHERE IDUSER = @IDUSER";

					// The IN list is built from numeric IDEXTERNALPROCESS values read from the
					// database, not from caller input.
					string idprocesses = string.Empty;
					foreach (DataRow row in subprocessTable.Rows)
					{
						if (idprocesses.Length > 0)
							idprocesses += ",";
						idprocesses += row["IDEXTERNALPROCESS"].ToString();
					}

					// APCODE, OWNERNAME and CLOSEDBY start as NULL and are filled per row below,
					// because codes and user names live in aDb. CREATEDAT is the INSERT state time
					// cut to minutes. Canceled steps are removed unless aIncludeCanceled is set.
					// Sorting puts closed and canceled steps first, in-process steps next and the
					// rest last, then by step order, then by close time (for canceled steps the
					// close time or else the cancel time).
					string sql = @"SELECT NULL APCODE, S.IDPROCESS, ST.STEPORDER, ST.STEPORDER,
										S.IDSTEP, S.CODE, ST.IDSTEPTEMPLATE, ST.CODE STEPTEMPLATECODE, SG.IDSTEPGROUP, 
										SG.IDSTEPGROUPTEMPLATE, STG.CODE STEPGROUPTEMPLATECODE, PT.CODE PROCESSTEMPLATECODE, 
										GetObjectName(S.IDSTEP, 'CZ') STEPNAME, 
										GetObjectName(SG.IDSTEPGROUP, 'CZ') STEPGROUPNAME, 
										GetObjectStateCode(S.IDSTEP) STATECODE, 
										GetObjectStateName(S.IDSTEP, 'CZ') STATENAME, 
										COALESCE( SO.IDUSER, NULL) IDOWNER, 
										NULL OWNERNAME, 
										TO_DATE(TO_CHAR((SELECT VALIDFROM FROM OBJECT_STATE WHERE ID0 = S.IDSTEP AND IDSTATETYPE = (SELECT IDLIST FROM LIST WHERE CODE = ('INSERT'))),'YYYY.MM.DD hh24:mi'),'YYYY.MM.DD hh24:mi') CREATEDAT, 
										(SELECT ACTIONDATE FROM STEPACTION WHERE IDSTEP = S.IDSTEP AND IDACTTYPE IN (SELECT IDLIST FROM LIST WHERE CODE IN ('CLOSE','NEXT','BACK'))) CLOSEDAT, 
										(SELECT VALIDFROM FROM OBJECT_STATE WHERE ID0 = S.IDSTEP AND IDSTATETYPE IN (SELECT IDLIST FROM LIST WHERE CODE IN ('CANCELED'))) CANCELEDAT, 
										(SELECT IDUSER FROM STEPACTION WHERE IDSTEP = S.IDSTEP AND IDACTTYPE IN (SELECT IDLIST FROM LIST WHERE CODE IN ('CLOSE','NEXT','BACK'))) IDUSERCLOSEDBY, 
										NULL CLOSEDBY 
										FROM STEP S 
										JOIN STEPTEMPLATE ST ON (S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE) 
										JOIN PROCESSTEMPLATE PT ON (PT.IDPROCESSTEMPLATE = ST.IDPROCESSTEMPLATE) 
										JOIN STEPGROUP SG ON (S.IDSTEPGROUP = SG.IDSTEPGROUP) 
										JOIN STEPGROUPTEMPLATE STG ON (SG.IDSTEPGROUPTEMPLATE = STG.IDSTEPGROUPTEMPLATE) 
										LEFT OUTER JOIN STEPOWNER SO ON (S.IDSTEP = SO.IDSTEP AND @NOW BETWEEN SO.VALIDFROM AND SO.VALIDTO) 
										WHERE S.IDPROCESS IN (" + idprocesses + ") " +
							(aIncludeCanceled ? string.Empty : "AND GetObjectStateCode(S.IDSTEP) != 'CANCELED' ") +
							@"ORDER BY DECODE(STATECODE, 'CLOSED', 1, 'CANCELED', 1, 'INPROCESS', 2, 3), ST.STEPORDER, DECODE(STATECODE, 'CLOSED', CLOSEDAT, 'CANCELED', NVL(CLOSEDAT, CANCELEDAT), NULL)";

					// NOW limits the owner join to owners valid now; a step with no current owner
					// keeps IDOWNER null.
					parameters = new ParameterCollection(aWfDb);
					parameters.AddDateTime("NOW", DateTime.Now);
					aWfDb.FillDataTable(dataTable, sql, parameters);


					foreach (DataRow dr in dataTable.Rows)
					{
						// Maps the step's process back to its approval procedure code; a match
						// exists, since every IDPROCESS came from subprocessTable.
						dr["APCODE"] = subprocessTable.Select("IDEXTERNALPROCESS = " + dr["IDPROCESS"].ToString())[0]["CODE"];

						// Each name lookup has its own try, so a missing user (Rows[0] throws)
						// leaves only that column null and the loop continues.
						try
						{
							if (dr["IDOWNER"] != System.DBNull.Value)
							{
								long idowner = Convert.ToInt64(dr["IDOWNER"]);
								parameters = new ParameterCollection(aDb);
								parameters.AddLong("IDUSER", idowner);
								DataTable dt = new DataTable();
								aDb.FillDataTable(dt, sqlowner, parameters);
								dr["OWNERNAME"] = dt.Rows[0]["DISPLAYNAME"].ToString();
							}
						}
						catch (Exception ex)
						{
							log.Error(ex);
						}
						try
						{
							if (dr["IDUSERCLOSEDBY"] != System.DBNull.Value)
							{
								long iduser = Convert.ToInt64(dr["IDUSERCLOSEDBY"]);
								parameters = new ParameterCollection(aDb);
								parameters.AddLong("IDUSER", iduser);
								DataTable dt = new DataTable();
								aDb.FillDataTable(dt, sqlowner, parameters);
								dr["CLOSEDBY"] = dt.Rows[0]["DISPLAYNAME"].ToString();
							}
						}
						catch (Exception ex)
						{
							log.Error(ex);
						}
					}
				}
			}
			return dataTable;
		}

		/// <summary>
		/// Returns the STEPTEMPLATECODE of the step with the most recent BACK action across the
		/// procedure and its sub-procedures, or an empty string when there is none.
		/// </summary>
		public static string GetFolderLastBackStep(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdApprovalProcedure)
		{
			DataTable dataTable = new DataTable();

			if (aIdApprovalProcedure > 0)
			{
				DataTable subprocessTable = new DataTable();
				string sqlcount = "SELECT CODE, NAME, IDEXTERNALPROCESS, CREATEDAT " +
					"FROM RM_APPROVALPROCEDURE " +
					"WHERE IDFOLDER = @ID AND IDAPPROVALPROCEDURE = @IDAP AND IDEXTERNALPROCESS > 0 " +
					"UNION " +
					"SELECT CODE, NAME, IDEXTERNALPROCESS, CREATEDAT " +
					"FROM RM_APPROVALPROCEDURE " +
					"WHERE IDFOLDER = @ID AND IDMAINAPPROVALPROCEDURE = @IDAP AND IDEXTERNALPROCESS > 0 " +
					"ORDER BY CREATEDAT";

				ParameterCollection parameters = new ParameterCollection(aDb);
				parameters.AddLong("ID", aIdFolder);
				parameters.AddLong("IDAP", aIdApprovalProcedure);

				aDb.FillDataTable(subprocessTable, sqlcount, parameters);

				//sestav seznam ID procesu
				if (subprocessTable.Rows.Count > 0)
				{
					string idprocesses = string.Empty;
					foreach (DataRow row in subprocessTable.Rows)
					{
						if (idprocesses.Length > 0)
							idprocesses += ",";
						idprocesses += row["IDEXTERNALPROCESS"].ToString();
					}

					// ORDER BY ACTIONDATE DESC puts the latest BACK action in row 0.
					string sql = @"SELECT S.IDPROCESS, ST.STEPORDER, S.IDSTEP, S.CODE, ST.IDSTEPTEMPLATE, ST.CODE STEPTEMPLATECODE, SA.ACTIONDATE
										FROM STEP S 
										JOIN STEPTEMPLATE ST ON S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE
										JOIN STEPACTION SA ON SA.IDSTEP = S.IDSTEP
										WHERE S.IDPROCESS IN (" + idprocesses + ") AND SA.IDACTTYPE = (SELECT IDLIST FROM LIST WHERE CODE IN ('BACK')) ORDER BY SA.ACTIONDATE DESC";
					// The query takes no parameters, so the collection stays empty.
					parameters = new ParameterCollection(aWfDb);
					aWfDb.FillDataTable(dataTable, sql, parameters);

					if (dataTable.Rows.Count > 0)
					{
						return dataTable.Rows[0]["STEPTEMPLATECODE"].ToString();
					}
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Splits on commas, trims each part, and keeps only parts that parse as an
		/// invariant-culture long, writing them back in invariant form. For example, " 12, abc,7 "
		/// gives "12,7".
		/// </summary>
		private static string SanitizeIdList(string aIds)
		{
			string result = string.Empty;
			if (aIds != null)
			{
				foreach (string part in aIds.Split(','))
				{
					long id;
					if (long.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
					{
						if (result.Length > 0)
							result += ",";
						result += id.ToString(CultureInfo.InvariantCulture);
					}
				}
			}
			// Null, empty or fully unparsable input gives "-1", so the NOT IN list in the callers
			// is never empty.
			return result.Length > 0 ? result : "-1";
		}
	}
}
