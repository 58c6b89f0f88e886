/*
 * Queries and actions for an approval folder's procedures and workflow steps, split between two
 * databases: aDb/DB holds the RM_APPROVALPROCEDURE records and aWfDb/mWfDB holds the workflow
 * steps. The static lookups classify step template codes and pick a folder's procedures of type
 * 11101, newest CREATEDAT first, returning long.MinValue or DateTime.MinValue when nothing
 * matches. AproveSalesRisk stores sales and risk resolutions on the newest procedure, and
 * FinalApprovalOfProcedure later folds them into APPROVED before running follow-up tasks and
 * collateral card checks. Agree and AproveAndMoveNext wrap final approval and the next workflow
 * move in transactions on both databases. GenerateNewSteps chooses which step templates to append
 * from the current step, the action and ApprovalAuthorityCode.
 */
using cz.belletix.db;
using cz.belletix.isor.Frame;
using cz.belletix.workflow.workflowbase;
using RB.Isor.Common.Services;
using RM;
using System;
using System.Data;
using System.Web;

namespace cz.belletix.ISRCorporateBase
{
	public partial class isrEssApprovalFolder : isrFolder
	{
		#region Tovární metody

		/// <summary>
		/// Resolves the folder's active step template code and hands it to IsRiscStep, so the
		/// answer depends only on the currently active step.
		/// </summary>
		public static bool IsFolderInRiscStep(DBLib aDb, DBLib aWfDb, long aIdFolder)
		{
			// ziskame aktivitu jsrFolderu
			string stepTemplateCode = GetActiveStepTemplateCode(aDb, aWfDb, aIdFolder);
			return IsRiscStep(stepTemplateCode);
		}

		/// <summary>
		/// Plain string equality against the sales-side templates: the account manager steps, both
		/// sales codes, and each business level with its CRS variant. Any other code gives false.
		/// </summary>
		public static bool IsSalesStep(string aStepTemplate)
		{
			return (aStepTemplate == STEPTEMPLATECODE_AM
				|| aStepTemplate == STEPTEMPLATECODE_LPAM
				|| aStepTemplate == STEPTEMPLATECODE_NADRIZENY_AM
				|| aStepTemplate == STEPTEMPLATECODE_SALES_OLD
				|| aStepTemplate == STEPTEMPLATECODE_SALES
				|| aStepTemplate == STEPTEMPLATECODE_OBCHOD_L1
				|| aStepTemplate == STEPTEMPLATECODE_OBCHOD_L1_CRS
				|| aStepTemplate == STEPTEMPLATECODE_OBCHOD_L2
				|| aStepTemplate == STEPTEMPLATECODE_OBCHOD_L2_CRS
				|| aStepTemplate == STEPTEMPLATECODE_OBCHOD_L3
				|| aStepTemplate == STEPTEMPLATECODE_OBCHOD_L3_CRS);
		}

		/// <summary>
		/// Overlaps IsSalesStep only on the two sales codes and the three CRS business steps.
		/// ESKALACE is included here although it is not a sales step, while AM, LPAM, NADRIZENY_AM
		/// and the non-CRS business levels are not.
		/// </summary>
		public static bool IsNoEditStep(string aStepTemplate)
		{
			return (aStepTemplate == STEPTEMPLATECODE_SALES_OLD
				|| aStepTemplate == STEPTEMPLATECODE_SALES
				|| aStepTemplate == STEPTEMPLATECODE_OBCHOD_L1_CRS
				|| aStepTemplate == STEPTEMPLATECODE_OBCHOD_L2_CRS
				|| aStepTemplate == STEPTEMPLATECODE_OBCHOD_L3_CRS
				|| aStepTemplate == STEPTEMPLATECODE_ESKALACE);
		}

		/// <summary>
		/// Same lookup as IsFolderInRiscStep, tested with IsSalesStep instead.
		/// </summary>
		public static bool IsFolderInSalesStep(DBLib aDb, DBLib aWfDb, long aIdFolder)
		{
			// ziskame aktivitu jsrFolderu
			string stepTemplateCode = GetActiveStepTemplateCode(aDb, aWfDb, aIdFolder);
			return IsSalesStep(stepTemplateCode);
		}

		/// <summary>
		/// Returns the owner of the last non-cancelled sales step that precedes the active step in
		/// the row order of GetFolderSteps. It returns -1 when the active step is not a risk step
		/// or no such sales step precedes it.
		/// </summary>
		public static long GetLastSalesStepOwnerID(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdApprovalProcedure)
		{
			long lastSalesUser = -1;
			// najdeme aktivitu
			string[] aFolderIDs = { aIdFolder.ToString() };
			// Only the first id returned for the single folder is treated as the active step.
			long idStep = GetActiveStepIds(aDb, aWfDb, aFolderIDs)[0];
			DataTable dt = GetFolderSteps(aDb, aWfDb, aIdFolder, aIdApprovalProcedure, true);
			wfStep step = new wfStep(aWfDb, idStep);
			// ziskame sablonu aktivni aktivity
			string sStepTemplate = step.getCodeStepTemplate();
			bool found = false;
			int index = 0;

			// Example: rows are AM owned by 5, LPAM owned by 6 but CANCELED, then the active
			// RISK_L3 step. User 5 is kept, the cancelled row is skipped, and the loop stops at
			// the active row, giving 5.
			if (IsRiscStep(sStepTemplate))
			{
				// projdeme aktivity dokumentu
				while (!found && index < dt.Rows.Count)
				{
					DataRow dr = dt.Rows[index];
					string st = dr["STEPTEMPLATECODE"].ToString();
					// aktivita je obchodni a neni zrusena
					if (IsSalesStep(st) && (dr["STATECODE"].ToString() != "CANCELED"))
					{
						// ulozime si id pracovnika
						lastSalesUser = Convert.ToInt64(dr["IDOWNER"]);
					}
					// aktivita je aktivni, koncime
					else if (Convert.ToInt64(dr["IDSTEP"]) == idStep)
					{
						// Stops the scan so sales steps after the active step are ignored.
						found = true;
					}
					index++;  // counter
				}
			}

			return lastSalesUser;
		}

		/// <summary>
		/// Funkce vrati id uzivatele, ktery naposledy uzavrel aktivitu se zadanou sablonou.
		/// </summary>
		/// <param name="closedAt">Vystupni datum uzavreni aktivity</param>
		public static long GetLastStepOwnerID(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdApprovalProcedure, string stepTemplateCode, out DateTime closedAt)
		{
			closedAt = DateTime.MinValue;
			// Rows are filtered to the requested template, with apostrophes doubled for the
			// DataTable expression syntax, and sorted newest CLOSEDAT first. The first row
			// carrying a closing user is therefore the latest closure.
			DataTable dt = GetFolderSteps(aDb, aWfDb, aIdFolder, aIdApprovalProcedure, true);
			foreach (DataRow row in dt.Select($"STEPTEMPLATECODE = '{stepTemplateCode?.Replace("'", "''")}'", "CLOSEDAT DESC"))
			{
				// Rows without a closing user are skipped rather than ending the search.
				if (!string.IsNullOrEmpty(row["IDUSERCLOSEDBY"].ToString()))
				{
					closedAt = Convert.ToDateTime(row["CLOSEDAT"].ToString());
					return Convert.ToInt64(row["IDUSERCLOSEDBY"].ToString());
				}
			}

			// No closed step of that template: the method returns long.MinValue and leaves
			// closedAt at DateTime.MinValue.
			return long.MinValue;
		}

		/// <summary>
		/// Funkce najde id schvalovaci procedury typu FINAL s nejvetsim datem vytvoreni.
		/// </summary>
		public static long GetLatestIdMainApprovalProcedure(DBLib aDb, long aIdFolder)
		{
			// Rows come newest first, so row 0 is the latest procedure of type 11101 for the
			// folder.
			string sqlString = "SELECT IDAPPROVALPROCEDURE, CREATEDAT FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = @IDFOLDER AND IDAPPROVALPROCEDURETYPE = 11101 ORDER BY CREATEDAT DESC";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDFOLDER", aIdFolder);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sqlString, pc);
			if (dt.Rows.Count > 0)
			{
				return Convert.ToInt64(dt.Rows[0]["IDAPPROVALPROCEDURE"]);
			}
			// long.MinValue marks a folder with no such procedure.
			return long.MinValue;
		}

		/// <summary>
		/// Funkce najde datum startu schvalovaci procedury typu FINAL s nejvetsim datem vytvoreni.
		/// </summary>
		public static DateTime GetLatestMainApprovalProcedureStartedAt(DBLib aDb, long aIdFolder)
		{
			// Same query as GetLatestIdMainApprovalProcedure, but returns the CREATEDAT of the
			// newest row, so it describes the same procedure that method returns.
			string sqlString = "SELECT IDAPPROVALPROCEDURE, CREATEDAT FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = @IDFOLDER AND IDAPPROVALPROCEDURETYPE = 11101 ORDER BY CREATEDAT DESC";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDFOLDER", aIdFolder);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sqlString, pc);
			if (dt.Rows.Count > 0)
			{
				return Convert.ToDateTime(dt.Rows[0]["CREATEDAT"]);
			}
			return DateTime.MinValue;
		}

		/// <summary>
		/// Funkce najde id predchozi schvalovaci procedury typu FINAL od procedury se zadanym idem procedury.
		/// </summary>
		public static long GetPreviousIdMainApprovalProcedure(DBLib aDb, long aIdFolder, long aIdMainApprovalProcedure)
		{
			// Newest-first order means the row after a match is the next older procedure.
			string sqlString = "SELECT IDAPPROVALPROCEDURE, CREATEDAT FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = @IDFOLDER AND IDAPPROVALPROCEDURETYPE = 11101 ORDER BY CREATEDAT DESC";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDFOLDER", aIdFolder);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sqlString, pc);
			if (dt.Rows.Count > 0)
			{
				for (int i = 0; i < dt.Rows.Count; i++)
				{
					// Example: ids in order 30, 20, 10. Passing 20 returns 10. Passing 10 finds no
					// following row, and an id not in the list never matches; both end with
					// long.MinValue.
					if (Convert.ToInt64(dt.Rows[i]["IDAPPROVALPROCEDURE"]) == aIdMainApprovalProcedure)
					{
						if (i + 1 < dt.Rows.Count)
						{
							return Convert.ToInt64(dt.Rows[i + 1]["IDAPPROVALPROCEDURE"]);
						}
					}
				}
			}
			return long.MinValue;
		}

		/// <summary>
		/// Funkce najde id schvalovaci procedury typu FINAL s nejvetsim datem vytvoreni, ktera je zaroven uzavrena.
		/// </summary>
		public static long GetLastClosedIdMainApprovalProcedure(DBLib aDb, long aIdFolder)
		{
			// Only procedures with DATECLOSED set are considered, so a newer open procedure is
			// passed over in favour of the newest closed one.
			string sqlString = "SELECT IDAPPROVALPROCEDURE FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = @IDFOLDER AND DATECLOSED IS NOT NULL AND IDAPPROVALPROCEDURETYPE = 11101 ORDER BY CREATEDAT DESC";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDFOLDER", aIdFolder);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sqlString, pc);
			if (dt.Rows.Count > 0)
			{
				return Convert.ToInt64(dt.Rows[0]["IDAPPROVALPROCEDURE"]);
			}
			return long.MinValue;
		}

		/// <summary>
		/// Funkce najde id schvalovaci procedury typu FINAL s nejvetsim datem vytvoreni, ktera je schvalena.
		/// </summary>
		public static long GetLastApprovedIdMainApprovalProcedure(DBLib aDb, long aIdFolder)
		{
			// Same pattern filtered on DATEAPPROVAL, the column FinalApprovalOfProcedure fills.
			string sqlString = "SELECT IDAPPROVALPROCEDURE FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = @IDFOLDER AND DATEAPPROVAL IS NOT NULL AND IDAPPROVALPROCEDURETYPE = 11101 ORDER BY CREATEDAT DESC";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDFOLDER", aIdFolder);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sqlString, pc);
			if (dt.Rows.Count > 0)
			{
				return Convert.ToInt64(dt.Rows[0]["IDAPPROVALPROCEDURE"]);
			}
			return long.MinValue;
		}

		/// <summary>
		/// Funkce vrati priznak, zda procedura je uzavrena.
		/// </summary>
		public static bool IsMainApprovalProcedureClosed(DBLib aDb, long aIdApprovalProcedure)
		{
			// COUNT over the procedure id is 0 or 1; an unknown id yields false just like an open
			// procedure.
			string sqlString = $"SELECT COUNT(1) FROM RM_APPROVALPROCEDURE WHERE IDAPPROVALPROCEDURE = @IDAP AND DATECLOSED IS NOT NULL";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDAP", aIdApprovalProcedure);
			return (aDb.GetLongResult(sqlString, pc) > 0);
		}

		/// <summary>
		/// Funkce vrati priznak, zda procedura je schvalena.
		/// </summary>
		public static bool IsMainApprovalProcedureApproved(DBLib aDb, long aIdApprovalProcedure)
		{
			// Tests DATEAPPROVAL rather than the APPROVED flag. A procedure whose APPROVED came
			// out as N still counts as approved here once FinalApprovalOfProcedure has written its
			// date.
			string sqlString = $"SELECT COUNT(1) FROM RM_APPROVALPROCEDURE WHERE IDAPPROVALPROCEDURE = @IDAP AND DATEAPPROVAL IS NOT NULL";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDAP", aIdApprovalProcedure);
			return (aDb.GetLongResult(sqlString, pc) > 0);
		}

		/// <summary>
		/// Funkce vrati priznak, zda procedura je posledni schvalena procedura ze všech procedur z daného složky.
		/// </summary>
		public static bool IsMainApprovalProcedureLastApproved(DBLib aDb, long aIdApprovalProcedure)
		{
			// Counts 1 only when the procedure has an approval date and no procedure in the same
			// folder has a strictly later one; equal dates still count as last. The subquery has
			// no type filter, so a later approval of any procedure type in the folder makes this
			// false.
			string sqlString = @"SELECT COUNT(1) FROM RM_APPROVALPROCEDURE AP
								WHERE AP.IDAPPROVALPROCEDURE = @IDAP AND AP.DATEAPPROVAL IS NOT NULL
								AND NOT EXISTS (SELECT AP2.IDAPPROVALPROCEDURE FROM RM_APPROVALPROCEDURE AP2 
								WHERE AP2.IDFOLDER = AP.IDFOLDER AND AP2.DATEAPPROVAL IS NOT NULL AND AP2.DATEAPPROVAL > AP.DATEAPPROVAL)";

			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDAP", aIdApprovalProcedure);
			return (aDb.GetLongResult(sqlString, pc) > 0);
		}

		/// <summary>
		/// Funkce vrati priznak, zda u predane procedury je priznak napojeni na karty zajisteni.
		/// </summary>
		public static bool GetApprovalProcedureNapojeniKZ(DBLib aDb, long aIdApprovalProcedure)
		{
			// Reads the collateral card link flag stored on the procedure.
			string sqlString = $"SELECT NAPOJENI_KZ FROM RM_APPROVALPROCEDURE WHERE IDAPPROVALPROCEDURE = @IDAP";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDAP", aIdApprovalProcedure);
			// Only the exact value Y gives true; any other value, or no row, gives false.
			return (aDb.GetResult(sqlString, pc) == "Y");
		}

		#endregion Tovární metody

		/// <summary>
		/// Runs final approval, closes the process through CloseProcess, creates the follow-up
		/// client procedure for aIdNextOwner and records folder ownership, all inside transactions
		/// on both databases.
		/// </summary>
		public void Agree(long aIdNextOwner, long aIdUser, string aUser)
		{
			// Both transactions are opened before any write. A failure anywhere, including the
			// collateral checks in FinalApprovalOfProcedure, then rolls back the procedure update
			// and the workflow changes together.
			mWfDB.BeginTransaction();
			this.DB.BeginTransaction();
			try
			{
				// schvalime proceduru
				FinalApprovalOfProcedure(aIdUser, aUser);
				//schvalime IH
				CloseProcess(mWfDB, aIdUser, aUser, false);
				// vytvorime nasledujici dodatek
				CreateSubsequentProcedure(DB, mWfDB, ID, SUBPROCESSCODE_CLIENT, aIdUser, aUser, true, aIdNextOwner);
				// Ownership is written for the acting user first and then for the next owner.
				SetFolderUser(DB, ID, aIdUser, "OWNER", true, aUser);
				SetFolderUser(DB, ID, aIdNextOwner, "OWNER", true, aUser);

				mWfDB.CommitTransaction();
				this.DB.CommitTransaction();
			}
			catch (Exception ex)
			{
				// Every failure, including the ObjectDisposedException raised by the collateral
				// checks, is rethrown as a plain Exception with the same message once both
				// rollbacks have run.
				log.Error(ex);
				this.DB.RollbackTransaction();
				mWfDB.RollbackTransaction();
				throw new Exception(ex.Message, ex);
			}
		}

		/// <summary>
		/// Writes lastResolution into the sales flag, the risk flag, or both, of the newest
		/// procedure. FinalApprovalOfProcedure reads these two flags, and N or B in either one
		/// makes APPROVED N.
		/// </summary>
		public void AproveSalesRisk(string activeStep, string lastResolution)
		{
			// The two checks are independent, so a step matching both writes both columns.
			if (IsBussApprovalStep(activeStep, ApprovalAuthorityCode))
			{
				string sqlString = "UPDATE RM_APPROVALPROCEDURE SET APPROVED_SALES = @A WHERE IDAPPROVALPROCEDURE = @ID";
				ParameterCollection pc = new ParameterCollection(this.DB);
				pc.AddString("A", lastResolution);
				// ziskame aktivni proceduru, ve variante imprementace Handler, kde je posunuti entit,  je id procedury nastavené na id staré
				pc.AddLong("ID", GetLatestIdMainApprovalProcedure(DB, mID));
				DB.ExecuteNonQuery(sqlString, pc);
			}
			if (IsRiscStep(activeStep))
			{
				string sqlString = "UPDATE RM_APPROVALPROCEDURE SET APPROVED_RISK = @A WHERE IDAPPROVALPROCEDURE = @ID";
				ParameterCollection pc = new ParameterCollection(this.DB);
				pc.AddString("A", lastResolution);
				// ziskame aktivni proceduru, ve variante imprementace Handler, kde je posunuti entit,  je id procedury nastavené na id staré
				pc.AddLong("ID", GetLatestIdMainApprovalProcedure(DB, mID));
				DB.ExecuteNonQuery(sqlString, pc);
			}
		}

		/// <summary>
		/// Final approval followed by the move to the next workflow step for aIdNextOwner, using
		/// the same two-database transaction pattern as Agree.
		/// </summary>
		public void AproveAndMoveNext(long aIdNextOwner, long aIdUser, string aUser)
		{
			string aError = string.Empty;
			mWfDB.BeginTransaction();
			this.DB.BeginTransaction();
			try
			{
				// schvalime proceduru
				FinalApprovalOfProcedure(aIdUser, aUser);
				// provedeme posun
				this.MoveOnNextStep(aIdNextOwner, aIdUser, aUser, out aError, true);
				// Copies the current authority into IdApprovalAuthorityLastStep only after the
				// move has succeeded.
				IdApprovalAuthorityLastStep = IdApprovalAuthority;
				// prirazeni vlastnika
				SetFolderUser(DB, ID, aIdUser, "OWNER", true, aUser);
				SetFolderUser(DB, ID, aIdNextOwner, "OWNER", true, aUser);

				mWfDB.CommitTransaction();
				this.DB.CommitTransaction();
			}
			catch (ObjectDisposedException ex)
			{
				// ObjectDisposedException keeps its type on rethrow, so callers can tell
				// collateral card rejections from FinalApprovalOfProcedure apart; their localized
				// text is also in the session. Other failures are rethrown with an
				// AproveAndMoveNext prefix.
				log.Error(ex);
				this.DB.RollbackTransaction();
				mWfDB.RollbackTransaction();
				throw new ObjectDisposedException(ex.Message, ex);
			}
			catch (Exception ex)
			{
				log.Error(ex);
				this.DB.RollbackTransaction();
				mWfDB.RollbackTransaction();
				throw new Exception("AproveAndMoveNext: " + ex.Message, ex);
			}
		}

		/// <summary>
		/// Appends workflow steps to the folder's newest external process. CRS adds a
		/// three-template chain chosen by authority, LEVEL3 adds the level 3 business step, NEXT
		/// adds the successor of currentStep, and any other action adds nothing.
		/// </summary>
		public void GenerateNewSteps(string currentStep, string action, long idUser)
		{
			long idDocument = GetLatestIdExternalProcess(DB, ID);
			// Process rules are loaded once and passed to every AddStep call.
			RuleDescription[] ruleDescription = GetProcessRules(mWfDB, PROCESSTEMPLATECODE);

			switch (action)
			{
				case "CRS":
					switch (ApprovalAuthorityCode)
					{
						case AUTHORITY_L3:
							wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_CRS, STEPTEMPLATECODE_OBCHOD_L3_CRS, STEPTEMPLATECODE_RISK_L3 }, ruleDescription, idUser);
							break;

						case AUTHORITY_L2:
							wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_CRS, STEPTEMPLATECODE_OBCHOD_L2_CRS, STEPTEMPLATECODE_RISK_L3 }, ruleDescription, idUser);
							break;

						case AUTHORITY_L1:
							wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_CRS, STEPTEMPLATECODE_OBCHOD_L1_CRS, STEPTEMPLATECODE_RISK_L3 }, ruleDescription, idUser);
							break;

						// Authorities other than L1 to L3 leave a CRS request without new steps.
						default:
							return;
					}
					break;

				case "LEVEL3":
					wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_OBCHOD_L3 }, ruleDescription, idUser);
					break;

				case "NEXT":
					switch (currentStep)
					{
						// From AM, both the LPAM step and the NADRIZENY_AM step are added, in two
						// separate calls.
						case STEPTEMPLATECODE_AM:
							wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_LPAM }, ruleDescription, idUser);
							wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_NADRIZENY_AM }, ruleDescription, idUser);
							break;

						case STEPTEMPLATECODE_LPAM:
							wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_NADRIZENY_AM }, ruleDescription, idUser);
							break;

						// vygenerujeme podle zvoleneho zpusobu schvalovani
						case STEPTEMPLATECODE_NADRIZENY_AM:
							// Example: with authority L2, the superior step leads to OBCHOD_L2,
							// then RISK_L3, then RISK_L2 and finally SALES. With CC or EC the
							// business level is skipped and RISK_L3 follows directly.
							switch (ApprovalAuthorityCode)
							{
								case AUTHORITY_L3:
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_RISK_L3 }, ruleDescription, idUser);
									break;

								case AUTHORITY_L2:
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_OBCHOD_L2 }, ruleDescription, idUser);
									break;

								case AUTHORITY_L1:
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_OBCHOD_L1 }, ruleDescription, idUser);
									break;

								case AUTHORITY_CC:
								case AUTHORITY_EC:
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_RISK_L3 }, ruleDescription, idUser);
									break;

								default:
									break;
							}
							break;

						case STEPTEMPLATECODE_OBCHOD_L3:
						case STEPTEMPLATECODE_OBCHOD_L2:
						case STEPTEMPLATECODE_OBCHOD_L1:
							wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_RISK_L3 }, ruleDescription, idUser);
							break;

						// RISK_L3 is the common entry into risk review. The authority decides
						// whether it ends with SALES or continues to a lower risk level or to the
						// committee steps.
						case STEPTEMPLATECODE_RISK_L3:
							switch (ApprovalAuthorityCode)
							{
								case AUTHORITY_L3:
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_SALES }, ruleDescription, idUser);
									break;

								case AUTHORITY_L2:
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_RISK_L2 }, ruleDescription, idUser);
									break;

								case AUTHORITY_L1:
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_RISK_L1 }, ruleDescription, idUser);
									break;

								case AUTHORITY_CC:
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_CC }, ruleDescription, idUser);
									break;

								case AUTHORITY_EC:
									// For EC, the CC step and the EC_VIA_CC step are both added at
									// once.
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_CC, STEPTEMPLATECODE_EC_VIA_CC }, ruleDescription, idUser);
									break;

								default:
									break;
							}
							break;

						case STEPTEMPLATECODE_RISK_L2:
							switch (ApprovalAuthorityCode)
							{
								// An L3 authority adds nothing from RISK_L2, and an unknown
								// authority adds nothing in any of these inner switches.
								case AUTHORITY_L3:
									break;

								case AUTHORITY_L2:
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_SALES }, ruleDescription, idUser);
									break;

								case AUTHORITY_L1:
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_RISK_L1 }, ruleDescription, idUser);
									break;

								case AUTHORITY_CC:
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_CC }, ruleDescription, idUser);
									break;

								case AUTHORITY_EC:
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_CC, STEPTEMPLATECODE_EC_VIA_CC }, ruleDescription, idUser);
									break;

								default:
									break;
							}
							break;

						case STEPTEMPLATECODE_RISK_L1:
							switch (ApprovalAuthorityCode)
							{
								case AUTHORITY_L3:
								case AUTHORITY_L2:
									break;

								case AUTHORITY_L1:
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_SALES }, ruleDescription, idUser);
									break;

								case AUTHORITY_CC:
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_CC }, ruleDescription, idUser);
									break;

								case AUTHORITY_EC:
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_CC, STEPTEMPLATECODE_EC_VIA_CC }, ruleDescription, idUser);
									break;

								default:
									break;
							}
							break;

						case STEPTEMPLATECODE_CC:
							switch (ApprovalAuthorityCode)
							{
								case AUTHORITY_L3:
								case AUTHORITY_L2:
								case AUTHORITY_L1:
									break;

								case AUTHORITY_CC:
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_SALES }, ruleDescription, idUser);
									break;

								case AUTHORITY_EC:
									// From CC under EC authority, EC_VIA_CC is added, and SALES
									// follows only from that step.
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_EC_VIA_CC }, ruleDescription, idUser);
									break;

								default:
									break;
							}
							break;

						case STEPTEMPLATECODE_EC_VIA_CC:
							switch (ApprovalAuthorityCode)
							{
								case AUTHORITY_L3:
								case AUTHORITY_L2:
								case AUTHORITY_L1:
								case AUTHORITY_CC:
									break;

								case AUTHORITY_EC:
									wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_SALES }, ruleDescription, idUser);
									break;

								default:
									break;
							}
							break;

						// The older template codes go straight to SALES whatever the authority.
						case STEPTEMPLATECODE_CC_OLD:
						case STEPTEMPLATECODE_EC_VIA_CC_OLD:
						case STEPTEMPLATECODE_RISK_L1_OLD:
						case STEPTEMPLATECODE_RISK_L2_OLD:
							wfUtils.AddStep(mWfDB, idDocument, new string[] { STEPTEMPLATECODE_SALES }, ruleDescription, idUser);
							break;

						default:
							// Under NEXT, an unlisted current step throws, unlike an unknown
							// action or authority, which adds nothing.
							throw new NotImplementedException($"GenerateNewSteps for stepTemplate '{currentStep}', action '{action}' and authority '{ApprovalAuthorityName}' not implemented");
					}
					break;

				default:
					return;
			}
		}

		/// <summary>
		/// Hides the base method with new, so calls made through an isrFolder reference do not
		/// reach this version. It records the approval on the newest procedure, then runs follow-up
		/// tasks and, for procedures linked to collateral cards, validates and writes those cards.
		/// It opens no transaction itself; Agree and AproveAndMoveNext supply one.
		/// </summary>
		public new void FinalApprovalOfProcedure(long aIdUser, string aUser)
		{
			PerformanceLog.SaveExtraCode(DB, "FinalApproval");
			long mainBorrower = GetFolderMainBorrower(DB, ID);
			var partnerGroup = GroupCache.GetPartnerGroup(mainBorrower, this.DB);
			// A borrower without a partner group counts as not quoted, which is written as 0.
			bool quoted = partnerGroup?.Quoted ?? false;
			AppFolderCache.ClearIsMainApprovalProcedureApproved(ID);

			// ziskame posledni proceduru dodatku
			long lastIdMainApprovalProcedure = GetLatestIdMainApprovalProcedure(DB, ID);

			// ziskame aktivniu aktivitu
			long idActiveStep = GetFolderActiveStep(DB, mWfDB, ID);
			wfStep step = new wfStep(mWfDB, idActiveStep);

			// zapiseme informaci o confirm procedure - schvaleni obchodniho oddleni
			ParameterCollection pc = new ParameterCollection(DB);
			// kdyz je isor v pripade Finalu zaslan datum schvaleni, pouzijeme jej mGetMyProperty
			object propValue = GetMyProperty("APPRDATE", PROPERTYVALUETYPE_DATE);
			// An approval date sent as the APPRDATE property takes precedence over the current
			// time.
			if (propValue != null && propValue != DBNull.Value)
				pc.AddDateTime("CLOSDAT", propValue);
			else
				pc.AddDateTime("CLOSDAT", DateTime.Now);
			pc.AddLong("IDAP", lastIdMainApprovalProcedure);
			pc.AddLong("IDU", aIdUser);
			pc.AddString("LASTN", step.Name);
			pc.AddInt("QUOTED", quoted ? 1 : 0);
			// APPROVED is N when APPROVED_SALES is N or B, otherwise N when APPROVED_RISK is N or
			// B, otherwise Y. For example, sales Y with risk B gives N, and sales Y with no risk
			// value gives Y.
			mSqlString = @"UPDATE RM_APPROVALPROCEDURE SET DATEAPPROVAL = @CLOSDAT, IDUSERCLOSEDBY = @IDU, LASTSTEPNAME = @LASTN, 
								APPROVED = DECODE(APPROVED_SALES, 'N', 'N', 'B', 'N', DECODE(APPROVED_RISK, 'N', 'N', 'B', 'N', 'Y')), QUOTED = @QUOTED
								WHERE IDAPPROVALPROCEDURE = @IDAP";
			DB.ExecuteNonQuery(mSqlString, pc);

			// zapsat rovnou odchylka schvalovatele k aktualni aktivite, dodatku - pro pozdejsi reporting
			WriteApprovedDocuments(lastIdMainApprovalProcedure, aUser);

			/////////////////////// Začátek - Blok pro zachození do bodu G ///////////////////////

			// čistění hodnot v dokumentu C_APPATR po pipech,GZU aj.
			isrApprovalAttributeDoc approvalAttributeDoc = new isrApprovalAttributeDoc(DB, GetFolderDocumentId(DB, Convert.ToInt64(ID), false, "C_APPATR/001"));
			// Clears the NACE code in the folder's C_APPATR/001 document as part of the approval.
			approvalAttributeDoc.ClearNaceCode();

			// The C_OLI/001 document id feeds the GEM and forbearance tasks and the collateral
			// block. Those two tasks use the current user identity, while the dealing task uses
			// aIdUser and aUser.
			long idCollateralSheetDocument = GetFolderDocumentId(DB, Convert.ToInt64(ID), false, "C_OLI/001");
			//kontrola a vytvareni gem kola
			GenerateGemTask(DB, idCollateralSheetDocument, UserIdentity.Current.IdUser, UserIdentity.Current.ShortName, null);

			//kontrola a vytvareni forbearance kola
			GenerateForbearanceTask(DB, idCollateralSheetDocument, UserIdentity.Current.IdUser, UserIdentity.Current.ShortName, ID, lastIdMainApprovalProcedure);

			//kontrola a vytvareni dealingu
			if (GenerateDealingTasks && ExistAnyChangedFxLimit())
				GenerateDealingTask(aIdUser, aUser);

			// Everything below runs only when the procedure is flagged as linked to collateral
			// cards.
			bool napojeniKz = GetApprovalProcedureNapojeniKZ(DB, lastIdMainApprovalProcedure);
			if (napojeniKz)
			{
				//zjistení NOVÉ KZ
				bool isNewCollSheet = isrCollateralSheetNew.IsNewCollSheet(DB, idCollateralSheetDocument);
				DataTable dt = isrCollateralSheetNew.GetDocumentCollaterals(DB, idCollateralSheetDocument);
				//Zjištění zda napojení na karty zajištění jsou platné
				// Z C_COLL i M_COLL extenduji takže je můžu brát jedny verze karet pro Novou i Starou KZ
                if (!isrCollateralSheet.CheckActualVersionsKZ(DB, dt, idCollateralSheetDocument, mLanguage))
                {
                    // Each failed check stores a localized message in the session under the same
                    // key, replacing any earlier one, and throws ObjectDisposedException. The
                    // procedure update above is undone only by the caller's rollback.
                    HttpContext.Current.Session.Add("FINALAPPROVALOFPROCEDURE_ERROR", RmUtil.GetString("ErrorMsg_UpdateKZRequired"));
                    throw new ObjectDisposedException("Některá zajištění nejsou napojena na aktuální verze karet zajištění\r\nnebo nejsou karty zajištění v přípustném stavu, proveďte aktualizaci.");
                }

				//Zjištění zda není některá ze karet zajištění union karta (typ 140) zamčena pro jiného uživatele nebo v jiné registraci
				string lockedArchivesIDs = isrCollateralSheet.CheckKZLocks(DB, dt, mLanguage);
				// A non-empty result lists the locked card ids, which are appended to both the
				// session and exception messages.
				if (!string.IsNullOrEmpty(lockedArchivesIDs))
				{
					HttpContext.Current.Session.Add("FINALAPPROVALOFPROCEDURE_ERROR", RmUtil.GetString("ErrorMsg_KZLocked") + lockedArchivesIDs);
					throw new ObjectDisposedException("Následující karty zajištění jsou zamčeny pro jiného uživatele nebo úlohu:\r\n" + lockedArchivesIDs);
				}

				//Zjištění zda nejsou některé z karet zajištění smazaných oproti předchozí proceduře (typ 140) zamčeny pro jiného uživatele nebo v jiné registraci
				lockedArchivesIDs = isrCollateralSheet.CheckDeletedKZLocks(DB, ID, lastIdMainApprovalProcedure, dt, mLanguage);
				// Cards removed since the previous procedure must also be unlocked. Discounts are
				// recalculated and the sheet written into the cards only after all three checks
				// pass, so a rejection stops before any card is changed.
				if (!string.IsNullOrEmpty(lockedArchivesIDs))
				{
					HttpContext.Current.Session.Add("FINALAPPROVALOFPROCEDURE_ERROR", RmUtil.GetString("ErrorMsg_DeletedKZLocked") + lockedArchivesIDs);
					throw new ObjectDisposedException("Následující karty zajištění, které byly oproti předchozí proceduře odebrány,\r\njsou zamčeny pro jiného uživatele nebo úlohu:\r\n" + lockedArchivesIDs);
				}

				//Aktualizace a přepočet diskontů v kartách zajištění (všechny, např. včetně regionálních diskontů u nemovitostí získaných aktualizací z X2)
				isrCollateralSheet.UpdateDiscountsInKZ(DB, mWfDB, idCollateralSheetDocument, mLanguage);
				// Zápis do karty zajištění
				isrCollateralSheet.WriteCsToKzAndGenerateCollateralTask(DB, mWfDB, Db.GetConnection(), lastIdMainApprovalProcedure, mID, isNewCollSheet, mLanguage);
			}

			/////////////////////// Konec - Blok pro zachození do bodu G ///////////////////////
		}
	}
}
