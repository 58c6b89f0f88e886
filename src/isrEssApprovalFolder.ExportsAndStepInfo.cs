/*
 * Static helpers for an approval folder, plus a small step record. Step template codes are mapped
 * to a sort rank, a decision-authority label and a Czech display name. The workflow helper closes
 * the folder's active step and cancels the steps after it inside one workflow transaction. Other
 * methods find output documents, queue and read export requests, compute process gravity, check
 * opportunities on limits, copy a folder with its client group and documents, and refresh a
 * contract-register flag. StepInfo carries a step's code, name, rank and optional close time.
 */
using RM;
using System;
using cz.belletix.db;
using cz.belletix.isor.Frame;
using cz.belletix.workflow.workflowbase;
using System.Data;
using System.Xml;
using RB.Isor.Common.Services;
using System.Reflection;
using log4net;

namespace cz.belletix.ISRCorporateBase
{
	public partial class isrEssApprovalFolder : isrFolder
	{
		/// <summary>
		/// Returns a sort rank for a step template code, so several codes share one rank: all three
		/// OBCHOD levels give 4, and the old and new risk and CC codes give 8. An unknown code
		/// throws NotImplementedException rather than returning a default, so callers may pass only
		/// the codes listed here.
		/// </summary>
		protected static int GetStepTemplateOrder(string stepTemplateCode)
		{
			switch (stepTemplateCode)
			{
				case STEPTEMPLATECODE_AM:		            return 1;
				case STEPTEMPLATECODE_LPAM:		            return 2;
				case STEPTEMPLATECODE_NADRIZENY_AM:          return 3;
                case STEPTEMPLATECODE_OBCHOD_L3:
				case STEPTEMPLATECODE_OBCHOD_L2:
				case STEPTEMPLATECODE_OBCHOD_L1:				return 4;
				case STEPTEMPLATECODE_CRS:						return 5;
				case STEPTEMPLATECODE_OBCHOD_L3_CRS:
				case STEPTEMPLATECODE_OBCHOD_L2_CRS:
				case STEPTEMPLATECODE_OBCHOD_L1_CRS:			return 6;
				case STEPTEMPLATECODE_RISK_L3:					return 7;
		    	case STEPTEMPLATECODE_RISK_L2:
				case STEPTEMPLATECODE_RISK_L1:
				case STEPTEMPLATECODE_CC:
				case STEPTEMPLATECODE_RISK_L2_OLD:
				case STEPTEMPLATECODE_RISK_L1_OLD:
				case STEPTEMPLATECODE_CC_OLD:
				case STEPTEMPLATECODE_CC_TO_EC_OLD:              return 8;
				case STEPTEMPLATECODE_EC_VIA_CC:
				case STEPTEMPLATECODE_EC_VIA_CC_OLD:			return 9;
				case STEPTEMPLATECODE_SALES:
				case STEPTEMPLATECODE_SALES_OLD:
				case STEPTEMPLATECODE_ESKALACE:					return 10;
				default:	throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Records a NEXT action and sets CLOSED on the folder's active step, then follows the
		/// chain of next steps, setting each to CANCELED. Only the workflow connection is written;
		/// aDb is used just to find the active step.
		/// </summary>
		public static void CloseProcessUnfinished(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdUser)
		{
			// The returned flag says whether this call opened the transaction; commit and rollback
			// below happen only when it did, so a caller that already holds a transaction keeps
			// control of it.
			bool bLocalWfTransaction = aWfDb.BeginTransaction();
			try
			{
				long idStep = GetFolderActiveStep(aDb, aWfDb, aIdFolder);
				wfStep step = new wfStep(aWfDb, idStep);
				step.InsertStepAction("NEXT", aIdUser);
				step.SetObjectState("CLOSED", aIdUser);

				// cancel all substeps
				while (true)
				{
					// Each lookup starts from the step just canceled, so the loop walks the chain
					// one link at a time and stops only when long.MinValue marks its end.
					idStep = step.GetNextStepId(true);
					if (idStep == long.MinValue)
						break;
					step = new wfStep(aWfDb, idStep);
					step.SetObjectState("CANCELED", aIdUser);
				}

				if (bLocalWfTransaction)
					aWfDb.CommitTransaction();
			}
			catch (System.Exception e)
			{
                log.Error(e);
                // Rollback happens only for a transaction opened here; a failing rollback is
                // logged and swallowed so that the rethrow passes on the first exception with its
                // stack intact.
                if (bLocalWfTransaction)
				{
					try
					{
						aWfDb.RollbackTransaction();
					}
					catch (System.Exception ex)
					{
                        log.Error(ex);
                    }
				}
				throw;
			}
		}

		/// <summary>
		/// Only the risk, CC and EC codes have a label; AM, LPAM, sales, OBCHOD and escalation
		/// codes return an empty string instead of throwing. STEPTEMPLATECODE_CC_TO_EC_OLD also
		/// returns an empty string here, while GetStepTemplateName maps it to "CC".
		/// </summary>
		public static string GetStepDecisionAuthority(string aStepTemplateCode)
		{
			switch(aStepTemplateCode)
			{
				case STEPTEMPLATECODE_RISK_L3:						return "Level III";
				case STEPTEMPLATECODE_RISK_L2_OLD:
				case STEPTEMPLATECODE_RISK_L2:						return "Level II";
				case STEPTEMPLATECODE_RISK_L1_OLD:
				case STEPTEMPLATECODE_RISK_L1:						return "Level I";
				case STEPTEMPLATECODE_CC:
				case STEPTEMPLATECODE_CC_OLD:						return "CC";
				case STEPTEMPLATECODE_EC_VIA_CC:
				case STEPTEMPLATECODE_EC_VIA_CC_OLD:				return "EC via CC";
				default:											return "";
			}
		}

		/// <summary>
		/// Czech display names for step codes; codes not listed, including the OBCHOD, SALES and
		/// ESKALACE ones, return an empty string.
		/// </summary>
		public static string GetStepTemplateName(string aCode)
		{
			switch (aCode)
			{
				case STEPTEMPLATECODE_AM:							return "Návrh Account Manager";
				case STEPTEMPLATECODE_LPAM:							return "Kompletace LPAM";
				case STEPTEMPLATECODE_NADRIZENY_AM:					return "Nadřízený AM";
				case STEPTEMPLATECODE_RISK_L3:						return "Vyjádření Level III";
				case STEPTEMPLATECODE_RISK_L2_OLD:
				case STEPTEMPLATECODE_RISK_L2:				        return "Vyjádření Level II";
				case STEPTEMPLATECODE_RISK_L1_OLD:
				case STEPTEMPLATECODE_RISK_L1:				        return "Vyjádření Level I";
				case STEPTEMPLATECODE_CC_OLD:
				case STEPTEMPLATECODE_CC_TO_EC_OLD:
				case STEPTEMPLATECODE_CC:                           return "CC";
				case STEPTEMPLATECODE_EC_VIA_CC_OLD:
				case STEPTEMPLATECODE_EC_VIA_CC:	                return "EC via CC";
				default:											return "";
			}
		}

		/// <summary>
		/// First looks for documents of the given type in the folder created strictly after the
		/// step closed, oldest first. If none exist, it takes the newest document of that type
		/// regardless of time. It returns long.MinValue when the folder has no such document at
		/// all.
		/// </summary>
		public static long GetStepApprovedOutputDoc(DBLib aDb, long aIdFolder, DateTime aStepClosedAt, long aIdDocType)
		{
			//Defaultně de dokument vytvořen v Tasku
			string sql = "SELECT D.* FROM RM_DOCUMENT D " +
						"JOIN RM_DOCINFOLDER DIF ON (DIF.IDDOCUMENT = D.IDDOCUMENT) " +
						"WHERE DIF.IDFOLDER = @IDF AND D.IDDOCUMENTTYPE = @IDDT AND D.CREATEDAT > @CLOSDAT " +
						"ORDER BY D.CREATEDAT";
			ParameterCollection pars = new ParameterCollection(aDb);
			pars.AddLong("IDF", aIdFolder);
			pars.AddLong("IDDT", aIdDocType);
			pars.AddDateTime("CLOSDAT", aStepClosedAt);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pars);

			if (dt.Rows.Count > 0)
			{
				// A copied document points back to its source; the source id is returned so that a
				// clone and its original count as one document. For example, step closed at 10:00,
				// documents at 10:05 (cloned from 77) and 11:00 gives 77. The fallback query below
				// returns the row's own id without this step.
				if (dt.Rows[0]["IDDOCUMENTCLONEDFROM"] == System.DBNull.Value)
					return Convert.ToInt64(dt.Rows[0]["IDDOCUMENT"]);
				else
					return Convert.ToInt64(dt.Rows[0]["IDDOCUMENTCLONEDFROM"]);
			}

			//Nenalezen - fallback for Security F3M218834
			sql = "SELECT D.IDDOCUMENT FROM RM_DOCUMENT D " +
						"JOIN RM_DOCINFOLDER DIF ON (DIF.IDDOCUMENT = D.IDDOCUMENT) " +
						"WHERE DIF.IDFOLDER = @IDF AND D.IDDOCUMENTTYPE = @IDDT " +
						"ORDER BY D.CREATEDAT DESC";
			pars = new ParameterCollection(aDb);
			pars.AddLong("IDF", aIdFolder);
			pars.AddLong("IDDT", aIdDocType);
			dt = new DataTable();
			aDb.FillDataTable(dt, sql, pars);

			if (dt.Rows.Count > 0)
			{
				return Convert.ToInt64(dt.Rows[0]["IDDOCUMENT"]);
			}
			else
			{
				return long.MinValue;
			}
		}

		/// <summary>
		/// Queues an export by inserting a row with an id from ID_EXPORTUAF_SEQ, state 1 and the
		/// server's local time. The row holds no file yet; GetExportFileContent reads FILENAME,
		/// FILETYPE and FILECONTENT from the same table.
		/// </summary>
		public static void SaveExportRequest(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, string aExportType, string aExportFormat, long aIdUser)
		{
			string sql = "INSERT INTO ID_EXPORTUAF " +
						"(IDEXPORTUAF, IDFOLDER, IDAPPROVALPROCEDURE, EXPORTTYPE, EXPORTFORMAT, REQUESTDAT, IDUSERREQUESTED, IDEXPORTSTATE) " +
						//Stav 1 je Čeká na generování
						"VALUES (ID_EXPORTUAF_SEQ.NextVal, @IDF, @IDAP, @EXTYPE, @EXFORM, @NOW, @IDU, 1)";
			ParameterCollection pars = new ParameterCollection(aDb);
			pars.AddLong("IDF", aIdFolder);
			pars.AddLong("IDAP", aIdApprovalProcedure);
			pars.AddString("EXTYPE", aExportType);
			pars.AddString("EXFORM", aExportFormat);
			pars.AddLong("IDU", aIdUser);
			pars.AddDateTime("NOW", DateTime.Now);
			aDb.ExecuteNonQuery(sql, pars);
		}

		/// <summary>
		/// Lists the folder's exports for one approval procedure, newest first, excluding the
		/// CANCELED state. A row is shown when the user made the request, or when the requester and
		/// the user are both current members of the same ESS_TEAM group: UIG2 joins on UIG's group
		/// id, so two different ESS_TEAM groups do not match. Inner joins drop exports whose state
		/// or requesting user has no matching row.
		/// </summary>
		public static DataTable GetGeneratedExports(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, long aIdUser)
		{
			string sql = "SELECT " +
						"E.IDEXPORTUAF, E.EXPORTTYPE, E.REQUESTDAT, UR.SURNAME || ' ' || UR.FIRSTNAME AS REQUESTED, E.IDEXPORTSTATE, EST.NAME AS STATENAME, " +
						"E.FILENAME, E.FILELENGTH, E.GENERATEDAT, E.GENERATORMSG " +
						"FROM ID_EXPORTUAF E " +
						"JOIN ID_EXPORTSTATETYPE EST ON (EST.IDEXPORTSTATETYPE = E.IDEXPORTSTATE) " +
						"JOIN RM_USER UR ON (UR.IDUSER = E.IDUSERREQUESTED) " +
						"WHERE E.IDFOLDER = @IDF AND E.IDAPPROVALPROCEDURE = @IDAP AND EST.CODE <> 'CANCELED' AND (" +
							//Pozadavek vytvoril někdo jiný, ale oba jsou členy ESS_TEAM
							"E.IDUSERREQUESTED = @IDU OR (SELECT COUNT(1) FROM RM_USERINGROUP UIG " +
															"JOIN RM_USERGROUP UG ON (UIG.IDUSERGROUP = UG.IDUSERGROUP) " +
															"JOIN RM_USERGROUPTYPE UGT ON (UG.IDUSERGROUPTYPE = UGT.IDUSERGROUPTYPE) " +
															"JOIN RM_USERINGROUP UIG2 ON (UIG.IDUSERGROUP = UIG2.IDUSERGROUP) " +
															"JOIN RM_USERGROUP UG2 ON (UIG2.IDUSERGROUP = UG2.IDUSERGROUP) " +
															"JOIN RM_USERGROUPTYPE UGT2 ON (UG2.IDUSERGROUPTYPE = UGT2.IDUSERGROUPTYPE) " +
															"WHERE UIG.IDUSER = E.IDUSERREQUESTED AND @NOW BETWEEN UIG.VALIDFROM AND UIG.VALIDTO AND UGT.CODE = 'ESS_TEAM' " +
															"AND UIG2.IDUSER = @IDU AND @NOW BETWEEN UIG2.VALIDFROM AND UIG2.VALIDTO AND UGT2.CODE = 'ESS_TEAM') > 0" +
						") " +
						"ORDER BY E.REQUESTDAT DESC";
			ParameterCollection pars = new ParameterCollection(aDb);
			pars.AddLong("IDF", aIdFolder);
			pars.AddLong("IDAP", aIdApprovalProcedure);
			pars.AddLong("IDU", aIdUser);
			// The same NOW value checks both memberships, and BETWEEN includes VALIDFROM and
			// VALIDTO themselves.
			pars.AddDateTime("NOW", DateTime.Now);

			DataTable exports = new DataTable();
			aDb.FillDataTable(exports, sql, pars);

			return exports;
		}

		/// <summary>
		/// Reads the name and type first and the content in a second query. An unknown id returns
		/// an empty array with empty out strings. A row whose content is NULL returns an empty
		/// array but does fill the name and type, so callers can tell the two cases apart by the
		/// out values.
		/// </summary>
		public static byte[] GetExportFileContent(DBLib aDb, long aIdExport, out string aFileName, out string aFileType)
		{
			aFileName = string.Empty;
			aFileType = string.Empty;
			string sql = "SELECT FILENAME, FILETYPE FROM ID_EXPORTUAF WHERE IDEXPORTUAF = @ID";
			ParameterCollection pars = new ParameterCollection(aDb);
			pars.AddLong("ID", aIdExport);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pars);
			if(dt.Rows.Count == 0)
			{
				return new byte[0];
			}
			aFileName = dt.Rows[0]["FILENAME"].ToString();
			aFileType = dt.Rows[0]["FILETYPE"].ToString();
			sql = "SELECT FILECONTENT FROM ID_EXPORTUAF WHERE IDEXPORTUAF = @ID";
			pars = new ParameterCollection(aDb);
			pars.AddLong("ID", aIdExport);
			object oContent = aDb.GetObject(sql, pars);
			if (Convert.IsDBNull(oContent))
			{
				return new byte[0];
			}
			// The cast expects the provider to return the binary column as byte[].
			return (byte[])oContent;
		}

		/// <summary>
		/// Takes the highest gravity among the document's limit items not in state 4, ranked S
		/// above MCH above NI, and stores it on the folder's latest main approval procedure, not on
		/// a procedure taken from the document. For example, items MCH, NULL, S give S; MCH, MCH
		/// give MCH; no rows give NI.
		/// </summary>
		public static void SetProcessGravity(DBLib aDb, long aIdFolder, long aIdDocument)
		{
			string sql = @"SELECT IDGRAVITY
									FROM RM_DOCUMENTITEM DI
									JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
									WHERE DI.IDDOCUMENT = @ID AND DI.IDDOCUMENTITEMSTATETYPE <> 4"; //Nestornovano
			ParameterCollection pars = new ParameterCollection(aDb);
			pars.AddLong("ID", aIdDocument);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pars);

			// Starts at the lowest level, so a document without gravity values still gets NI
			// written.
			string gravity = "C_TC_GRAVITY_NI";
			foreach (DataRow dr in dt.Rows)
			{
				if (dr["IDGRAVITY"] != System.DBNull.Value)
				{
					switch (Lib.GetListItemCode(aDb, "C_TC_GRAVITY", Convert.ToInt64(dr["IDGRAVITY"]), "CZ"))
					{
						case "C_TC_GRAVITY_S":
							gravity = "C_TC_GRAVITY_S";
							break;
						case "C_TC_GRAVITY_MCH":
							// MCH only replaces NI, so an S found in an earlier row is never
							// lowered and row order does not change the result. Codes other than S
							// and MCH leave the value as it is.
							if (gravity == "C_TC_GRAVITY_NI")
							{
								gravity = "C_TC_GRAVITY_MCH";
							}
							break;
					}
				}
			}

			//Aktualní AP
			sql = "UPDATE RM_APPROVALPROCEDURE SET IDGRAVITY = @IDG WHERE IDAPPROVALPROCEDURE = @ID";
			pars = new ParameterCollection(aDb);
			pars.AddLong("IDG", Lib.GetIdListByCode(aDb, "C_TC_GRAVITY", gravity, "CZ"));
			pars.AddLong("ID", GetLatestIdMainApprovalProcedure(aDb, aIdFolder));
			aDb.FillDataTable(dt, sql, pars);
		}

		public static bool IsLastProcessStartedAfterSiebelGoLive(DBLib aDb, long aIdFolder)
		{
			// Compares the start of the latest main approval procedure with the go-live date from
			// isrList; starting exactly on that date counts as after.
			return GetLatestMainApprovalProcedureStartedAt(aDb, aIdFolder) >= isrList.GetDateSiebelGoLive(aDb);
		}

		/// <summary>
		/// Processes started before the go-live date pass without checks. Otherwise every standard
		/// RBCZ limit of the folder's C_OLI/001 document is checked. A non-STRF limit with no
		/// opportunity id, where IsOportunityMandatory says one is needed, makes the result false
		/// at once. STRF limits are skipped, and an empty limit table gives true.
		/// </summary>
		public static bool HasFolderValidOpportunities(DBLib aDb, long aIdFolder)
		{
			if (!IsLastProcessStartedAfterSiebelGoLive(aDb, aIdFolder))
			{
				return true;
			}

			//Projit vsechny limity a opportunity k nim
			isrLimitOverView lov = new isrLimitOverView(aDb, isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_OLI/001"), "CZ");
			lov.GetLimits(false, false);
			DataTable dtLimits = lov.GetStandardLimits("RBCZ", false);
			foreach(DataRow drLimit in dtLimits.Rows)
			{
				isrLimit limit = new isrLimit(aDb, null, Convert.ToInt64(drLimit["IDDOCUMENTITEM"]), "CZ");

				//Kontrola na STRF
				if (!limit.IsSTRF)
				{
					if (drLimit["IDOPORTUNITY"] != System.DBNull.Value)
					{
						continue; //Mame oportunitu - v poradku
					}
					else if (isrLimit.IsOportunityMandatory(aDb, limit.IdRequestTypes, drLimit["IDPRODUCTRCCG"], drLimit["IDPRODUCTTYPE"], drLimit["IDLIMITTREE"], drLimit["IDPRODUCT"]))
					{
						return false; //Mel by mit ale nema
					}
				}
			}

			//Opportunity nemel nikdo nebo to nebylo nutňe u žadnýho limitu
			return true;
		}

		/// <summary>
		/// True when the given document has at least one C_LIM or C_NWULIM item, not in state 4,
		/// whose product is the old side of a currently valid substitution of type 1. The parameter
		/// is used directly as the document id of the items.
		/// </summary>
		public static bool ExistAnyLimitWithOldConditions(DBLib aDb, long aIdLimitOverview)
		{
			//C_LIM oznacene jako substituovaný _ID / NewUW substituovaný
			string sql = @"SELECT COUNT(1) FROM ID_PRODUCTSUBST P
									JOIN ID_CORPLIMITPROPERTY CP ON CP.IDPRODUCT = P.IDPRODUCTOLD
									JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENTITEM = CP.IDDOCUMENTITEM
									JOIN RM_DOCUMENTITEMTYPE DIT ON DIT.IDDOCUMENTITEMTYPE = DI.IDDOCUMENTITEMTYPE
							  WHERE DI.IDDOCUMENT = @ID AND P.IDPRODUCTSUBSTTYPE = 1
									AND DIT.CODE IN ('C_LIM', 'C_NWULIM')
									AND DI.IDDOCUMENTITEMSTATETYPE <> 4
									AND @NOW BETWEEN P.VALIDFROM AND P.VALIDTO";
			ParameterCollection pars = new ParameterCollection(aDb);
			pars.AddLong("ID", aIdLimitOverview);
			pars.AddDateTime("NOW", DateTime.Now);
			return aDb.GetLongResult(sql, pars) > 0;
		}

		/******************************************/
		/* COPY FOLDER                            */
		/******************************************/
		private static long GetFolderMainBorrower(DBLib aDb, long aIdFolder)
		{
			// Reads the partner linked to the folder with the MAINBORROWER link type.
			string sql = "SELECT IDPARTNER FROM RM_PARTNERFOLDER WHERE IDFOLDER = @IDFOLDER " +
							"AND IDPARTNERFOLDERTYPE = (SELECT IDPARTNERFOLDERTYPE FROM RM_PARTNERFOLDERTYPE WHERE CODE = 'MAINBORROWER')";
			ParameterCollection pars = new ParameterCollection(aDb);
			pars.AddLong("IDFOLDER", aIdFolder);

			return aDb.GetLongResult(sql, pars);
		}

		/// <summary>
		/// Builds a new folder with the same name and main borrower under the current user, then
		/// recreates the client LM group and its members. It next clears the new folder's document
		/// links and copies in the source documents of each type named in the rules of the new
		/// folder's active step. Returns the new folder id.
		/// </summary>
		public static long CopyFolder(DBLib aDb, DBLib aWfDB, long aIdFolder, string aCodeLanguage)
		{
			isrEssApprovalFolder apFolder          = new isrEssApprovalFolder(aDb, aWfDB, aIdFolder, aCodeLanguage);
			isrEssApprovalFolder apFolderCopy      = new isrEssApprovalFolder(aDb, aWfDB, aCodeLanguage);
			long                 newIdProcessStep  = long.MinValue;

			//Zálozak
			apFolderCopy.Name = apFolder.Name;
			// Create also returns the new process step id, which CreateLMGroup needs right after.
			long newIdFolder = apFolderCopy.Create(GetFolderMainBorrower(aDb, aIdFolder),
												  PROCESSTEMPLATECODE,
												  UserIdentity.Current.IdUser,
												  UserIdentity.Current.ShortName,
												  out newIdProcessStep);
			//Klientský LM
			DataRow drg   = GetLMGroup(aDb, aIdFolder);
			long newIdLMG = CreateLMGroup(aDb, drg["GROUPNAME"].ToString(), drg["GROUPCODE"].ToString(), drg["GROUPID"].ToString(), newIdFolder, newIdProcessStep, UserIdentity.Current.ShortName);

			//Klientský LM Clenove
			DataTable dtm  = GetLMGroupMembers(aDb, aIdFolder);
			Partner np;
			foreach (DataRow drm in dtm.Rows)
			{
				// IDPARTNER goes through as the raw cell value, so a NULL partner stays DBNull.
				// MAINPARTNER and FINANCED become true only for the exact value "Y".
				AddLMGroupMember(aDb, newIdFolder, newIdLMG, drm["MEMBERNAME"].ToString(),
															 drm["IDENTIFIER"].ToString(),
															 drm["CLIENTTYPECODE"].ToString(),
															 drm["IDPARTNER"],
															 drm["IDSUBJECTDIRECTORY"].ToString(),
															 drm["MAINPARTNER"].ToString() == "Y",
															 drm["FINANCED"].ToString() == "Y",
															 false,
															 UserIdentity.Current.IdUser,
															 UserIdentity.Current.ShortName,
															 out np);
			}

			/*******
			* Preskoceni kroku pro vytvoření zadosti a Spolupráce s klientem protože byly vytvořeny spolu
			*/
			string sql = "DELETE FROM RM_DOCINFOLDER WHERE IDFOLDER = @IDFOLDER"; //Smazat relaci na Zadost o CORP z CREATE
			// Removes every document link of the new folder, including those Create made. It must
			// run before the copy loop, since running it afterwards would also remove the copied
			// documents.
			ParameterCollection pars = new ParameterCollection(aDb);
			pars.AddLong("IDFOLDER", newIdFolder);
			aDb.ExecuteNonQuery(sql, pars);

			isrDocument newDoc;
			long newIdStep = GetFolderActiveStep(aDb, aWfDB, newIdFolder);
			// Only the first rule string of the active step is read; with no rules or an empty
			// first rule, no document is copied.
			string[] rules = wfUtils.GetStepRules(aWfDB, new long[] { newIdStep });
			if(rules.Length > 0 && rules[0] != string.Empty)
			{
				XmlDocument xml = new XmlDocument();
				xml.LoadXml(rules[0]);
				XmlNodeList DocumentsTypes = xml.GetElementsByTagName("CODEDOCUMENTTYPE");
				for (int i = 0; i < DocumentsTypes.Count; i++)
				{
					// The document of each listed type is looked up in the source folder and
					// copied into the new one.
					long idDocument = isrFolder.GetFolderDocumentId(aDb, Convert.ToInt64(aIdFolder), false, DocumentsTypes[i].InnerText);
					newDoc = new isrDocument(aDb, idDocument);
					newDoc.CopyDocumentToOtherFolder(UserIdentity.Current.IdUser, UserIdentity.Current.ShortName, newIdFolder);
				}
			}

			return newIdFolder;
		}

		public static bool IsUserInSalesGroup(DBLib aDb, long aIdUser)
		{
			// Passes the account-manager, LPAM, sales L1 to L3 and TH role constants, including
			// their _I and _LC variants, to UserDb.IsUserInGroup.
			return UserDb.IsUserInGroup(aDb, aIdUser, USERROLE_ESS_CORP_AM, USERROLE_ESS_CORP_AM_LC, USERROLE_ESS_CORP_LPAMGCC,
				USERROLE_ESS_CORP_SALES_L1, USERROLE_ESS_CORP_SALES_L1_I, USERROLE_ESS_CORP_SALES_L1_LC,
				USERROLE_ESS_CORP_SALES_L2, USERROLE_ESS_CORP_SALES_L2_I, USERROLE_ESS_CORP_SALES_L2_LC,
				USERROLE_ESS_CORP_SALES_L3, USERROLE_ESS_CORP_SALES_L3_I, USERROLE_ESS_CORP_SALES_L3_LC,
				USERROLE_ESS_CORP_TH, USERROLE_ESS_CORP_TH_LC);
		}

		public static bool IsUserInRiscGroup(DBLib aDb, long aIdUser)
		{
			return UserDb.IsUserInGroup(aDb, aIdUser, USERROLE_ESS_CORP_CC, USERROLE_ESS_CORP_EC,
				USERROLE_ESS_CORP_LI, USERROLE_ESS_CORP_LI_I, USERROLE_ESS_CORP_LII, USERROLE_ESS_CORP_LII_I, USERROLE_ESS_CORP_LIII, USERROLE_ESS_CORP_LIII_I, USERROLE_ESS_CORP_LIII_SIMPLE, USERROLE_ESS_CORP_RM);
		}

		/// <summary>
		/// For each financed member of the client groups of the approval procedure, copies the
		/// partner's REGISTR_SMLUV flag into REG_SMLUV, all in one aDb transaction. Unlike
		/// CloseProcessUnfinished, it opens, commits and rolls back without checking for an outer
		/// transaction. Members with FINANCED other than 'Y' are not touched.
		/// </summary>
		public static void SetRegSmluvForLMGroupMembers(DBLib aDb, long aIdApprovalProcedure)
		{
			aDb.BeginTransaction();
			try
			{
				//Sel vsechny Group Membery Klientske skupiny
				string sql = "SELECT M.IDLMGROUPMEMBER, M.IDPARTNER " +
							  "FROM ID_LMGROUPMEMBER M " +
							  "JOIN ID_LMGROUP G ON (G.IDLMGROUP = M.IDLMGROUP) " +
							  "WHERE G.IDAPPROVALPROCEDURE = @IDAP AND M.FINANCED = 'Y'";
				ParameterCollection pars = new ParameterCollection(aDb);
				pars.AddLong("IDAP", aIdApprovalProcedure);
				DataTable dtLM = new DataTable();
				aDb.FillDataTable(dtLM, sql, pars);

				//Pro kazdyho najdu detail partnera
				foreach (DataRow drLM in dtLM.Rows)
				{
					// The LEFT JOIN keeps the partner when no detail row is valid now, and NVL
					// then writes 'N'; a NULL flag on a valid row also becomes 'N'. The subquery
					// must give at most one row, so two detail rows valid at the same moment make
					// the update fail and roll the whole batch back.
					sql = "UPDATE ID_LMGROUPMEMBER M " +
						   "SET M.REG_SMLUV = (SELECT NVL(PD.REGISTR_SMLUV, 'N') " +
											   "FROM RM_PARTNER P " +
											   "LEFT JOIN RM_PARTNERDETAIL PD ON (PD.IDPARTNER = P.IDPARTNER AND @NOW BETWEEN PD.VALIDFROM AND PD.VALIDTO) " +
											   "WHERE P.IDPARTNER = @IDP) " +
						   "WHERE M.IDLMGROUPMEMBER = @ILGM";
					pars = new ParameterCollection(aDb);
					pars.AddLong("IDP", drLM["IDPARTNER"]);
					pars.AddLong("ILGM", drLM["IDLMGROUPMEMBER"]);
					pars.AddDateTime("NOW", DateTime.Now);
					aDb.ExecuteNonQuery(sql, pars);
				}

				aDb.CommitTransaction();
			}
			catch (Exception ex)
			{
                log.Error(ex);
                aDb.RollbackTransaction();
				// The new exception keeps the message and carries the first one as InnerException.
				throw new Exception(ex.Message, ex);
			}
		}
	}

	/// <summary>
	/// Holds a step's template code, display name, sort rank and close time; a null close time
	/// means no time was given.
	/// </summary>
	public class StepInfo
	{
		public string StepName { get; set; }
		public string StepTemplateCode { get; set; }
		public int StepTemplateOrder { get; set; }
		public DateTime? StepClosedAt { get; set; }

		/// <summary>
		/// Leaves StepClosedAt null.
		/// </summary>
		public StepInfo(string stepTemplateCode, string stepName, int order)
		{
			StepTemplateCode = stepTemplateCode;
			StepName = stepName;
			StepTemplateOrder = order;
			StepClosedAt = null;
		}

		/// <summary>
		/// Same as the first constructor, but also sets the close time, which may itself be null.
		/// </summary>
		public StepInfo(string stepTemplateCode, string stepName, int order, DateTime? closedAt)
		{

			StepTemplateCode = stepTemplateCode;
			StepName = stepName;
			StepTemplateOrder = order;
			StepClosedAt = closedAt;
		}
	}
}
