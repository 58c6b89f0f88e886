/*
 * Moves an approval folder back to an earlier workflow step, answers yes/no questions about its
 * limits and approval state, and generates follow-up tasks for its limits. Most instance methods
 * find the folder's "C_OLI/001" document or its latest main approval procedure from mID, then
 * query DB. MoveBackOnStepLevelIII also writes through the workflow connection mWfDB, and both
 * connections commit or roll back together. The static task generators run one stored procedure
 * per limit and, when it reports a result, notify by mail.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using cz.belletix.db;
using Frame = cz.belletix.isor.Frame;
using cz.belletix.isor.Frame;
using cz.belletix.isor.Utils;
using cz.belletix.workflow.workflowbase;
using RM;

namespace cz.belletix.ISRCorporateBase
{
	public partial class isrEssApprovalFolder : isrFolder
	{
		/// <summary>
		/// Puts the current request back into a reopened copy of a step from the previous request's
		/// process. It cancels the active step of the current external procedure and any step after
		/// it. It clones the previous process's "ST/001/04" step, relinks it behind that process's
		/// "ST/001/03" step and copies its valid rules. It then opens the clone for aIdUserLevelII
		/// and records notes and folder owners. On any failure both transactions are rolled back
		/// and the exception is rethrown.
		/// </summary>
		public long MoveBackOnStepLevelIII(long aIdUser, string aUser, long aIdUserLevelII)
		{
			StepActionResult lResult;
			wfStep NewStep = null;

			// Both connections join one unit of work; each commit and rollback below runs only if
			// its BeginTransaction call returned true.
			bool lControler = mWfDB.BeginTransaction();
			bool lMain = DB.BeginTransaction();

			try
			{
				DataTable dtProcessSteps;
				DataRow[] closedStep;

				long idStep;		//IDSTEP LEVEL IV
				long idStepControll;	//IDSTEP CONTROLLING
				long level2Step;	//NEXT STEP

				string sqlInsertStepSequence;
				string sqlUpdateStepSequence;
				string sqlQueryCopyStepRule;
				string sqlForUpdateNoteApproveProcedure;

				wfProcess wfProcessCurr;

				// Month 3 is padded to " 3" with a space, not a zero, so these prefixes keep a
				// fixed width. The step and rule codes built from them follow the same pattern.
				string stepcode = "S/" + DateTime.Now.Year.ToString() + "/" + DateTime.Now.Month.ToString().PadLeft(2, ' ') + "/";
				string sequencecode = "SR/" + DateTime.Now.Year.ToString() + "/" + DateTime.Now.Month.ToString().PadLeft(2, ' ') + "/";

				// The old sequence link is closed by ending its validity rather than by deleting
				// it, so the process history stays readable.
				sqlUpdateStepSequence = "UPDATE STEPSEQUENCE SET VALIDTO = @BEFORESEC WHERE IDSTEPBEFORE = @IDBEF AND IDSTEPAFTER = @IDAFT";

				sqlInsertStepSequence = @"INSERT INTO STEPSEQUENCE (IDSTEPSEQUENCE, IDSTEPBEFORE, IDSTEPAFTER, VALIDFROM, VALIDTO) VALUES (ID_GEN('STEPSEQUENCE'), @IDBEF, @IDAFT, @NOW, @MAXDATE)";

				sqlForUpdateNoteApproveProcedure = @"UPDATE RM_APPROVALPROCEDURE SET NOTE = @NOTE, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDAPPROVALPROCEDURE = @IDAP";

				sqlQueryCopyStepRule = @"SELECT IDSTEPRULETEMPLATE, ID0, RULEDESC, MANUALLYEDITED FROM STEPRULE WHERE ID0 = @IDSTEP AND @NOW BETWEEN VALIDFROM AND VALIDTO";

				//datasety zadosti
				var allInfo = GetFolderAllProcessInfos(DB, mID);

				// "CURR" supplies the procedure being cancelled; "PREV" supplies the process whose
				// step is restored and the procedure that gets the return note.
				var currentApp = (isrFolderProcessInfo)allInfo["CURR"];
				var previousApp = (isrFolderProcessInfo)allInfo["PREV"];

				long idApproveProcedure = currentApp.IdApprovalProcedure;
				long IdApprovalProcedureExt = currentApp.IdExternalProcedure;

				long idApproveProcedurePrev = previousApp.IdApprovalProcedure;
				long IdApprovalProcedureExtPrev = previousApp.IdExternalProcedure;

				//IDSTEP GET LEVEL III
				idStep = wfUtils.GetActiveStep(mWfDB, IdApprovalProcedureExt);

				//NEW wfProcess
				wfProcessCurr = new wfProcess(mWfDB, IdApprovalProcedureExtPrev);

				// Steps come from the previous request's process, not the current one, because the
				// step to restore lives there.
				dtProcessSteps = wfProcessCurr.GetProcessSteps(true);

				// A CLOSED match is preferred. The query has no sort order, so with several CLOSED
				// rows the first row returned is used.
				closedStep = dtProcessSteps.Select(@"STATECODE = 'CLOSED' AND STEPTEMPLATECODE IN ('ST/001/04')");

				if (closedStep.Length == 0)
				{
					// Fallback when no CLOSED step exists: the CANCELED one with the highest CODE,
					// which is the first row under "CODE DESC".
					closedStep = dtProcessSteps.Select(@"STATECODE = 'CANCELED' AND STEPTEMPLATECODE IN ('ST/001/04')", "CODE DESC");
				}


				if (closedStep.Length == 0)
				{
					throw new Exception("Can not find closed step Level III for return");
				}

				level2Step = Convert.ToInt64(closedStep[0]["IDSTEP"]);
				closedStep = dtProcessSteps.Select(@"STATECODE = 'CLOSED' AND STEPTEMPLATECODE IN ('ST/001/03')");

				if (closedStep.Length == 0)
				{
					closedStep = dtProcessSteps.Select(@"STATECODE = 'CANCELED' AND STEPTEMPLATECODE IN ('ST/001/03')", "CODE DESC");
				}

				if (closedStep.Length == 0)
				{
					throw new Exception("Can not find closed or canceled step Team Head for binding");
				}

				// idStepControll becomes the predecessor of the new step in STEPSEQUENCE.
				idStepControll = Convert.ToInt64(closedStep[0]["IDSTEP"]);

				wfStep CurrentStep = new wfStep(mWfDB, idStep);
				// The next step is read before the current step is cancelled, while the sequence
				// still points to it. A value of 0 or less means there is no next step.
				long NextStep = CurrentStep.GetNextStepId(true);

				//MOVE BACK AND CANCELED ACTUAL 4 STEP (PARAMETER FOR NEXT ACTUAL STEPS)
				CurrentStep.InsertStepAction("BACK", aIdUser);
				CurrentStep.SetObjectState("CANCELED", aIdUser);

				//IF IS NO CANCELED (CONTROL MOVE ON IN PROCESS LEVEL IV)
				if (NextStep > 0)
				{
					// Any step already created after the active one is cancelled too, so no open
					// step is left in the abandoned path.
					wfStep CurrentNextStep = new wfStep(mWfDB, NextStep);
					CurrentNextStep.SetObjectState("CANCELED", aIdUser);
				}



				//CREATE NEW STEP LEVEL IV
				wfStep IStepLvl2 = new wfStep(mWfDB, level2Step);
				NewStep = new wfStep(mWfDB);

				// Each new step draws a number from the sequence for this month's prefix; 42
				// becomes "    42" (six wide) after the prefix.
				long idCreateStep = wfObject.GetSequenceNextVal(mWfDB, stepcode);

				NewStep.IdStepTemplate = IStepLvl2.IdStepTemplate;
				NewStep.IdProcess = IStepLvl2.IdProcess;
				NewStep.IdStepGroup = IStepLvl2.IdStepGroup;
				NewStep.Name = IStepLvl2.Name;
				NewStep.Code = stepcode + idCreateStep.ToString().PadLeft(6, ' ');
				NewStep.StateCode = "INSERT";

				// Save returns the new step id; a negative value means failure, and LastError
				// carries the cause.
				long idStepRule = NewStep.Save(aIdUser);
				if (idStepRule < 0)
				{
					throw NewStep.LastError;
				}

				ParameterCollection pars = new ParameterCollection(mWfDB);
				// Ending the old link one second before now, while the new link starts now, keeps
				// the two validity ranges from overlapping.
				pars.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
				pars.AddLong("IDBEF", idStepControll);
				pars.AddLong("IDAFT", level2Step);
				mWfDB.ExecuteNonQuery(sqlUpdateStepSequence, pars);

				pars = new ParameterCollection(mWfDB);
				pars.AddDateTime("MAXDATE", Lib.sMaxDate);
				pars.AddLong("IDBEF", idStepControll);
				pars.AddLong("IDAFT", idStepRule);
				pars.AddDateTime("NOW", DateTime.Now);
				mWfDB.ExecuteNonQuery(sqlInsertStepSequence, pars);

				// Only rules valid at this moment on the restored step are copied; expired rules
				// are left behind.
				pars = new ParameterCollection(mWfDB);
				pars.AddLong("IDSTEP", level2Step);
				pars.AddDateTime("NOW", DateTime.Now);

				dtProcessSteps = new DataTable();
				mWfDB.FillDataTable(dtProcessSteps, sqlQueryCopyStepRule, pars);

				foreach (DataRow lData in dtProcessSteps.Rows)
				{
					// dtProcessSteps is reused here for the rule rows. Each copy gets its own
					// "SR/" code and is attached to the new step through Id0.
					idCreateStep = wfObject.GetSequenceNextVal(mWfDB, sequencecode);

					var lStepRule = new wfStepRule(mWfDB);
					lStepRule.IdStepRuleTemplate = Convert.ToInt64(lData["IDSTEPRULETEMPLATE"]);
					lStepRule.Id0 = idStepRule;
					lStepRule.Code = sequencecode + idCreateStep.ToString().PadLeft(6, ' ');
					lStepRule.RuleDesc = lData["RULEDESC"].ToString();
					// MANUALLYEDITED is stored as "Y" or another value; only "Y" maps to true.
					lStepRule.ManuallyEdited = lData["MANUALLYEDITED"].ToString() == "Y";
					lStepRule.ValidFrom = DateTime.Now;
					lStepRule.ValidTo = Lib.sMaxDate;

					if (lStepRule.Save(aIdUser) < 0) throw lStepRule.LastError;
				}

				// The original step is cancelled after the copy is complete, so the restored work
				// now lives only in NewStep.
				IStepLvl2.SetObjectState("CANCELED", aIdUser);


				//STEP LEVEL IV OPEN
				lResult = NewStep.OpenStep(aIdUser, new long[] { aIdUserLevelII }, true);


				// The current procedure is marked "CANCELED"; the previous one gets a Czech return
				// note with today's date.
				pars = new ParameterCollection(DB);
				pars.AddString("NOTE", "CANCELED");
				pars.AddString("U", aUser);
				pars.AddLong("IDAP", idApproveProcedure);
				pars.AddDateTime("NOW", DateTime.Now);
				DB.ExecuteNonQuery(sqlForUpdateNoteApproveProcedure, pars);


				pars = new ParameterCollection(DB);
				pars.AddString("NOTE", "Návrat do kroku Level III " + Format.DateToString(DateTime.Now));
				pars.AddString("U", aUser);
				pars.AddLong("IDAP", idApproveProcedurePrev);
				pars.AddDateTime("NOW", DateTime.Now);
				DB.ExecuteNonQuery(sqlForUpdateNoteApproveProcedure, pars);

				// The acting user and the Level II user are both set as folder owners.
				isrFolder.SetFolderUser(DB, mID, aIdUser, "OWNER", true, aUser);
				isrFolder.SetFolderUser(DB, mID, aIdUserLevelII, "OWNER", true, aUser);

				//CHECK WF RESULT
				if (lResult != StepActionResult.Success)
				{
					// The OpenStep result is checked only after the writes. A non-Success result
					// still discards them, because the throw leads to the rollbacks in the catch
					// block.
					throw new Exception("OpenStep has result: " + lResult.ToString());
				}

				if (lControler) mWfDB.CommitTransaction();
				if (lMain) DB.CommitTransaction();
			}
			catch (Exception lEx)
			{
				// Each rollback has its own try, so a failing workflow rollback is logged and the
				// main rollback still runs.
				log.Error(lEx);

				if (lControler)
				{
					try
					{
						mWfDB.RollbackTransaction();
					}
					catch (Exception lErrRol_wrkflw)
					{
						log.Error(lErrRol_wrkflw);
					}
				}

				if (lMain)
				{
					try
					{
						DB.RollbackTransaction();
					}
					catch (Exception lErrRol)
					{
						log.Error(lErrRol);
					}
				}
				// The exception is rethrown as a new one with the same message; the original stays
				// available as the inner exception.
				throw new Exception(lEx.Message, lEx);
			}

			// The StepActionResult is returned as its numeric value. Because any other result
			// throws, a normal return always carries the value of Success.
			return Convert.ToInt64(lResult);
		}

		/// <summary>
		/// Passes the folder's "C_OLI/001" document, its latest main approval procedure and the
		/// rate date to isrLimitOverView.GetGccLimit and returns its value unchanged.
		/// </summary>
		public decimal GetGccLimit(DateTime aDateForRate)
		{
			return isrLimitOverView.GetGccLimit(DB, mWfDB, isrFolder.GetFolderDocumentId(DB, mID, false, "C_OLI/001"),
													GetLatestIdMainApprovalProcedure(DB, mID), aDateForRate);
		}


		/// <summary>
		/// True when at least one item of the folder's "C_OLI/001" document is not CANCELED and has
		/// a product whose category type is 'WIENER'. The category row must be valid at this
		/// moment.
		/// </summary>
		public bool ExistWienerLimit()
		{
			string sql = @"SELECT COUNT(1) 
							FROM RM_DOCUMENTITEM DI
							JOIN RM_DOCUMENTITEMSTATETYPE DIST ON DIST.IDDOCUMENTITEMSTATETYPE = DI.IDDOCUMENTITEMSTATETYPE
							JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
							JOIN ID_PRODUCTCATEGORY C ON C.IDPRODUCT = CP.IDPRODUCT
							JOIN ID_PRODUCTCATEGORYTYPE T ON T.IDPRODUCTCATEGORYTYPE = C.IDPRODUCTCATEGORYTYPE
							WHERE DI.IDDOCUMENT = @IDDOC AND DIST.CODE <> 'CANCELED' AND T.CODE = 'WIENER' AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO";

			ParameterCollection lPars = new ParameterCollection(DB);
			lPars.AddLong("IDDOC", isrFolder.GetFolderDocumentId(DB, mID, false, "C_OLI/001"));
			lPars.AddDateTime("NOW", DateTime.Now);

			return DB.GetLongResult(sql, lPars) > 0;
		}

		/// <summary>
		/// Same document and CANCELED filter as above, but it matches the limit currency code 'USD'
		/// and has no validity-date condition.
		/// </summary>
		public bool ExistUSDLimit()
		{
			string sql = @"SELECT COUNT(1) 
							FROM RM_DOCUMENTITEM DI
							JOIN RM_DOCUMENTITEMSTATETYPE DIST ON DIST.IDDOCUMENTITEMSTATETYPE = DI.IDDOCUMENTITEMSTATETYPE
							JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
							JOIN RM_CURRENCY C ON C.IDCURRENCY = CP.IDLIMITCURRENCY
							WHERE DI.IDDOCUMENT = @IDDOC AND DIST.CODE <> 'CANCELED' AND C.CODE = 'USD'";

			ParameterCollection lPars = new ParameterCollection(DB);
			lPars.AddLong("IDDOC", isrFolder.GetFolderDocumentId(DB, mID, false, "C_OLI/001"));

			return DB.GetLongResult(sql, lPars) > 0;
		}

		/// <summary>
		/// A simple standpoint on the "C_STAP/001" document wins: "SIMPLE" is returned without
		/// looking at the procedure. Otherwise the procedure's region/industry flag maps "I" and
		/// "R" to names, and any other value throws.
		/// </summary>
		public string GetCodeApproveType(long idApprovalProcedure)
		{
			if (isrStandpoint.LoadIsSimple(DB, isrFolder.GetFolderDocumentId(DB, ID, false, "C_STAP/001")))
			{
				return "SIMPLE";
			}


			switch (GetProcedureRegionIndustry(DB, idApprovalProcedure))
			{
				case "I":
					return "INDUSTRY";
				case "R":
					return "REGION";
				default:
					throw new Exception($"Not selected Region/Industry choice in idApprovalProcedure = {idApprovalProcedure}!");
			}
		}

		/// <summary>
		/// Runs through a new TaskDb on the Frame.Db connection, not through DB. Ids are narrowed
		/// to int, so an id above Int32.MaxValue throws an OverflowException.
		/// </summary>
		public void GenerateDealingTask(long aIdUser, string aUser)
		{
			TaskDb db = new TaskDb();
			db.GenerateDealingTask(Frame.Db.GetConnection(), Convert.ToInt32(ID), Convert.ToInt32(aIdUser), aUser, true);
		}

		/// <summary>
		/// Runs "RM_Task_pkg.GenerateGemTask" once for each id in localApprove, or for the
		/// document's GEM limits when localApprove is null. An empty list generates nothing. Output
		/// parameters return the task, step and move result for each limit.
		/// </summary>
		public static void GenerateGemTask(DBLib aDb, long aIdDocument, long aIdUser, string aUser, List<long> localApprove)
		{
			List<long> lGemLimits = localApprove ?? isrLimit.GetGemLimits(aDb, aIdDocument, false);

			foreach (long limitId in lGemLimits)
			{
				ParameterCollection lPars = new ParameterCollection(aDb);
				lPars.AddLong("aIdLimit", limitId);
				lPars.AddLong("aIdUser", aIdUser);
				lPars.AddString("aUser", aUser);
				var pIdTask = lPars.Add("aIdTask", Int64.MinValue);
				pIdTask.Direction = ParameterDirection.Output;
				var pIdStep = lPars.Add("aIdStep", Int64.MinValue);
				pIdStep.Direction = ParameterDirection.Output;
				var pResult = lPars.Add("aResult", Int64.MinValue);
				pResult.Direction = ParameterDirection.Output;

				aDb.ExecuteProcedure("RM_Task_pkg.GenerateGemTask", lPars);

				// LCActionResult.Unknown is the outcome that sends the normal "NEXT" notification;
				// every other result is logged as an error.
				LCActionResult moveResult = (LCActionResult)Convert.ToInt32(pResult.Value);
				int taskId = Convert.ToInt32(pIdTask.Value);
				int idstep = Convert.ToInt32(pIdStep.Value);

				if (moveResult == LCActionResult.Unknown)
				{
					TaskStepAction.SendMailNotifyInfo(taskId, idstep, "NEXT");
				}
				else
				{
					try
					{
						// The log entry names the current user from UserIdentity.Current, which
						// may differ from aIdUser.
						string lError = $"GenerateGemTask: IdTask={taskId}, idstep={idstep}, idUser={UserIdentity.Current.IdUser}, User={UserIdentity.Current.ShortName}, idLimit={limitId}, LCActionResult(MoveOnNextStep)={moveResult} ";
						log.Error(lError);

						//SEND MAIL
						if (moveResult == LCActionResult.NoneForMove)
						{
							// A trailing '/' is added when the configured base address lacks one,
							// so the relative task-detail path joins correctly.
							string lServer = Lib.GetServerAppUrl();
							if (lServer[lServer.Length - 1] != '/')
							{
								lServer += '/';
							}
							lServer = lServer + "app/MainFrame.aspx?PgUrl=Rcb/TaskDetailView.ascx&IdTab=KU&IdTask=" + taskId.ToString();

							Exception lEx;
							// The mail goes to the current user's id and tells them they stay the
							// task owner and must finish in KÚ. A send failure comes back through
							// lEx rather than as a thrown exception.
							RB.Isor.Common.Services.Mail.SendEmail(Frame.Db.GetConnectionDB(), "Chyba přiřazení vlastníka úkolu.", $"Úkol se nepodařilo přiřadit oprávněnému řešiteli, zůstal jste vlastníkem úkolu. Akci dokončete manuálně v KÚ.\n\n {lServer} \n", UserIdentity.Current.IdUser, out lEx);
							if (lEx != null) log.Error("Send mail with MoveOnNextStep error crashed, because: " + lEx.Message);
						}
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Only rows of the folder's "C_OLI/001" document with FBCODE "FBR_Y" get a task. Each such
		/// row runs "RM_Task_pkg.GenerateFbrTask", and the result is handled the same way as in
		/// GenerateGemTask.
		/// </summary>
		public static void GenerateForbearanceTask(DBLib aDb, long aIdDocument, long aIdUser, string aUser, long aIdFolder, Int64 aIdApprovalProcedure)
		{
			long lIdDoc = isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_OLI/001");
			DataTable lLimistSilences = isrCollateralSheetNew.GetLimitsForbearance(aDb, lIdDoc);

			foreach (DataRow lDr in lLimistSilences.Rows)
			{
				if (lDr["FBCODE"].ToString() == "FBR_Y")
				{
					long limitId = Convert.ToInt64(lDr["IDDOCUMENTITEM"]);

					ParameterCollection lPars = new ParameterCollection(aDb);
					lPars.AddLong("aIdLimit", limitId);
					lPars.AddLong("aIdUser", aIdUser);
					lPars.AddString("aUser", aUser);
					var pIdTask = lPars.Add("aIdTask", Int64.MinValue);
					pIdTask.Direction = ParameterDirection.Output;
					var pIdStep = lPars.Add("aIdStep", Int64.MinValue);
					pIdStep.Direction = ParameterDirection.Output;
					var pResult = lPars.Add("aResult", Int64.MinValue);
					pResult.Direction = ParameterDirection.Output;

					aDb.ExecuteProcedure("RM_Task_pkg.GenerateFbrTask", lPars);

					// Same result handling as the GEM path: Unknown sends the "NEXT" notice, and
					// NoneForMove also mails the user a link to the task.
					LCActionResult moveResult = (LCActionResult)Convert.ToInt32(pResult.Value);
					int taskId = Convert.ToInt32(pIdTask.Value);
					int idstep = Convert.ToInt32(pIdStep.Value);

					if (moveResult == LCActionResult.Unknown)
					{
						TaskStepAction.SendMailNotifyInfo(taskId, idstep, "NEXT");
					}
					else
					{
						try
						{
							string lError = $"GenerateFbrTask: IdTask={taskId}, idstep={idstep}, idUser={UserIdentity.Current.IdUser}, User={UserIdentity.Current.ShortName}, idLimit={limitId}, LCActionResult(MoveOnNextStep)={moveResult} ";
							log.Error(lError);

							//SEND MAIL
							if (moveResult == LCActionResult.NoneForMove)
							{
								string lServer = Lib.GetServerAppUrl();
								if (lServer[lServer.Length - 1] != '/')
								{
									lServer += '/';
								}
								lServer = lServer + "app/MainFrame.aspx?PgUrl=Rcb/TaskDetailView.ascx&IdTab=KU&IdTask=" + taskId.ToString();

								Exception lEx;
								// The bare catch below means a failure while logging or mailing
								// does not stop the remaining limits from being processed.
								RB.Isor.Common.Services.Mail.SendEmail(Frame.Db.GetConnectionDB(), 
									"Chyba přiřazení vlastníka úkolu.", 
									$"Úkol se nepodařilo přiřadit oprávněnému řešiteli, zůstal jste vlastníkem úkolu. Akci dokončete manuálně v KÚ.\n\n {lServer} \n", 
									UserIdentity.Current.IdUser, out lEx);

								if (lEx != null) log.Error("Send mail with MoveOnNextStep error crashed, because: " + lEx.Message);
							}
						}
						catch
						{
						}
					}
				}
			}
		}

		/// <summary>
		/// The count is 0 when the latest main procedure's APPROVED_SALES is not 'B' or 'N',
		/// including NULL, and also when no such procedure row exists. In both cases the method
		/// returns true.
		/// </summary>
		public bool IsSalesApproved()
		{
			String sql;
			ParameterCollection lPars;

			var lLatestIdMainApprovalProcedure = GetLatestIdMainApprovalProcedure(DB, mID);
			sql = @"SELECT COUNT(1) FROM RM_APPROVALPROCEDURE WHERE APPROVED_SALES IN ('B', 'N') AND IDAPPROVALPROCEDURE = @ID";

			lPars = new ParameterCollection(DB);
			lPars.AddLong("ID", lLatestIdMainApprovalProcedure);

			return (DB.GetLongResult(sql, lPars) == 0);
		}

		/// <summary>
		/// Replace strips every occurrence of the Czech prefix, not only a leading one.
		/// </summary>
		public string GetApprovalAuthorityName(long aIdApprovalProcedure)
		{
			ParameterCollection lPars;

			string sql = @"SELECT LASTSTEPNAME FROM RM_APPROVALPROCEDURE WHERE IDAPPROVALPROCEDURE = @ID";

			lPars = new ParameterCollection(DB);
			lPars.AddLong("ID", aIdApprovalProcedure);
			return DB.GetResult(sql, lPars).Replace("Vyjádření ", "");
		}

		/// <summary>
		/// Returns TRUE, when fx limit (created or edited) on this approval revow is exist.
		/// </summary>
		/// <returns></returns>
		public bool ExistAnyChangedFxLimit()
		{
			// Returns false early when the latest procedure has APPROVED_SALES 'B' or 'N'. After
			// that, the first detected difference returns true.
			String sql;
			ParameterCollection lPars;

			var lLatestIdMainApprovalProcedure = GetLatestIdMainApprovalProcedure(DB, mID);
			sql = @"SELECT COUNT(1) FROM RM_APPROVALPROCEDURE WHERE APPROVED_SALES IN ('B', 'N') AND IDAPPROVALPROCEDURE = @ID";

			lPars = new ParameterCollection(DB);
			lPars.AddLong("ID", lLatestIdMainApprovalProcedure);

			if (DB.GetLongResult(sql, lPars) > 0)
			{
				return false;
			}

			long prevApprov = GetPreviousIdMainApprovalProcedure(DB, ID, lLatestIdMainApprovalProcedure);

			// A negative previous id means there is no earlier main procedure, so any
			// non-cancelled FX limit of type C_LIM or C_NWULIM counts as a change.
			if (prevApprov < 0)
			{
				// je to první žádost
				sql = @"SELECT COUNT(1)
								FROM RM_DOCUMENTITEM DI 
								JOIN RM_DOCUMENT D ON(D.IDDOCUMENT = DI.IDDOCUMENT) 
								JOIN RM_DOCUMENTITEMTYPE DIT ON(DIT.IDDOCUMENTITEMTYPE = DI.IDDOCUMENTITEMTYPE) 
								JOIN RM_DOCUMENTITEMSTATETYPE DIST ON(DIST.IDDOCUMENTITEMSTATETYPE = DI.IDDOCUMENTITEMSTATETYPE) 
								JOIN ID_CORPLIMITPROPERTY CP ON(CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) 
								LEFT JOIN RM_LIST P ON (P.IDLIST = CP.IDPRODUCT)
								LEFT JOIN ID_PRODUCTCATEGORY C ON C.IDPRODUCT = CP.IDPRODUCT
								LEFT JOIN ID_PRODUCTCATEGORYTYPE T ON T.IDPRODUCTCATEGORYTYPE = C.IDPRODUCTCATEGORYTYPE
								WHERE DI.IDDOCUMENT = @IDDOC 
								AND T.CODE = 'FX' AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO
								AND DIT.CODE IN ('C_LIM', 'C_NWULIM')
								AND DIST.CODE <> 'CANCELED'";

				lPars = new ParameterCollection(DB);
				lPars.AddLong("IDDOC", isrFolder.GetFolderDocumentId(DB, mID, false, "C_OLI/001"));
				lPars.AddDateTime("NOW", DateTime.Now);

				return (DB.GetLongResult(sql, lPars) > 0);
			}
			else
			{
				// je to další žádost
				sql = @"SELECT DI.IDDOCUMENTITEM, CP.IDPRODUCT, P.CODE PRODUCTCODE, DI.IDDOCUMENTITEMSTATETYPE, 
								(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWEUR')) AS LIMITEUR, 
								(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'EXISTINGEUR')) AS EXISTINGEUR 
								FROM RM_DOCUMENTITEM DI 
								JOIN RM_DOCUMENT D ON(D.IDDOCUMENT = DI.IDDOCUMENT) 
								JOIN RM_DOCUMENTITEMTYPE DIT ON(DIT.IDDOCUMENTITEMTYPE = DI.IDDOCUMENTITEMTYPE) 
								JOIN ID_CORPLIMITPROPERTY CP ON(CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) 
								LEFT JOIN RM_LIST P ON (P.IDLIST = CP.IDPRODUCT)
								LEFT JOIN ID_PRODUCTCATEGORY C ON C.IDPRODUCT = CP.IDPRODUCT
								LEFT JOIN ID_PRODUCTCATEGORYTYPE T ON T.IDPRODUCTCATEGORYTYPE = C.IDPRODUCTCATEGORYTYPE
								WHERE DI.IDDOCUMENT = @IDDOC 
								AND T.CODE = 'FX' AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO
								AND DIT.CODE IN ('C_LIM', 'C_NWULIM')";

				lPars = new ParameterCollection(DB);
				lPars.AddLong("IDDOC", isrFolder.GetFolderDocumentId(DB, mID, false, "C_OLI/001"));
				lPars.AddDateTime("NOW", DateTime.Now);

				DataTable lLimits = new DataTable();
				DB.FillDataTable(lLimits, sql, lPars);

				var idApprovedCurrentDoucmenID = isrFolder.GetApprovedDocumentId(DB, ID, prevApprov, "C_OLI/001");


				// The CONNECT BY walk goes from the current item back through
				// IDDOCUMENTITEMCLONEDFROM. Only ancestors inside the document approved with the
				// previous procedure are kept, which finds the previous version of this limit.
				sql = @"select di.iddocumentitem, cp.idproduct, DI.IDDOCUMENTITEMSTATETYPE,
							(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWEUR')) AS LIMITEUR, 
							(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'EXISTINGEUR')) AS EXISTINGEUR 
							from (select * from rm_documentitem
							start with iddocumentitem = @IDDI
							connect by prior iddocumentitemclonedfrom = iddocumentitem) di
							join id_corplimitproperty cp on di.iddocumentitem = cp.iddocumentitem
							where di.iddocument = @IDDOC";

				foreach (DataRow lDr in lLimits.Rows)
				{

					lPars = new ParameterCollection(DB);
					lPars.AddLong("IDDI", lDr["iddocumentitem"]);
					lPars.AddLong("IDDOC", idApprovedCurrentDoucmenID);
					lPars.AddDateTime("NOW", DateTime.Now);

					DataTable lLimitsPrev = new DataTable();
					DB.FillDataTable(lLimitsPrev, sql, lPars);

					// No ancestor in the approved document means the limit was added in this
					// request.
					if (lLimitsPrev.Rows.Count == 0 || lLimitsPrev.Rows[0]["iddocumentitem"] == System.DBNull.Value)
					{
						// šlo o novou LC. Na vstupu je platná a schválená žádost od 1.4.2018 v PRU a v AV obou tabulkách je nyní nový limit. 
						return true;
					}
					else
					{
						// Previous state id "3" with current state id "4" is treated as a change.
						// States are compared as their numeric ids in text form.
						if (lLimitsPrev.Rows[0]["iddocumentitemstatetype"].ToString() == "3" && lDr["iddocumentitemstatetype"].ToString() == "4")
						{
							// storno uplně nového limitu 
							return true;
						}

						// LIMITEUR values are compared as text, so two NULLs (both "") count as
						// equal, while a NULL and a number differ. Only the first previous row is
						// compared.
						if (!lLimitsPrev.Rows[0]["limiteur"].ToString().Equals(lDr["limiteur"].ToString()))
						{
							// uživatel zvýšil limit, doporučil navýšit schvalovatel nebo někdo v prvním kole žádost upravil a posléze vrátil k editaci.
							return true;
						}

						long prevDoc = Convert.ToInt64(lLimitsPrev.Rows[0]["iddocumentitem"]);
						long currDoc = Convert.ToInt64(lDr["iddocumentitem"]);

						// The group codes are passed already wrapped in single quotes.
						if (ExistChangeInAttributesBetweenLimitVersions(currDoc, prevDoc, "'C_TC_2001'"))
						{
							return true;
						}

						if (ExistChangeInAttributesBetweenLimitVersions(currDoc, prevDoc, "'C_TC_3005'"))
						{
							return true;
						}

						if (ExistChangeInAttributesBetweenLimitVersions(currDoc, prevDoc, "'C_TC_3017'"))
						{
							return true;
						}

						if (ExistChangeInAttributesBetweenLimitVersions(currDoc, prevDoc, "'C_TC_7002'"))
						{
							return true;
						}

						if (ExistChangeInDrawingPartnersBetweenLimitVersions(currDoc, prevDoc))
						{
							return true;
						}

						// Four attribute groups, then drawing partners, then collaterals are
						// checked in that order, and the loop stops at the first difference.
						if (ExistChangeInCollateralsBetweenLimitVersions(currDoc, prevDoc))
						{
							return true;
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// A different number of attribute groups between the two versions counts as a change at
		/// once. Otherwise each group id of the current version is checked by isrLimit against both
		/// limit ids. Groups that exist only in the previous version are not visited on their own.
		/// </summary>
		private bool ExistChangeInAttributesBetweenLimitVersions(long aCurrLimitId, long aPrevLimitId, string aAttrGroupCode)
		{
			DataTable dtCurLim = isrLimit.GetLimitAttrGroups((DBLib)mDB, aCurrLimitId, aAttrGroupCode, mLanguage);
			DataTable dtPrevLim = isrLimit.GetLimitAttrGroups((DBLib)mDB, aPrevLimitId, aAttrGroupCode, mLanguage);

			if (dtCurLim.Rows.Count != dtPrevLim.Rows.Count)
			{
				return true;
			}

			foreach (DataRow dr in dtCurLim.Rows)
			{
				if (isrLimit.ExistChangeInAttributesBetweenLimitVersions(mDB, Convert.ToInt64(dr["IDCORPLIMITATTRGROUP"]),
					aCurrLimitId, aPrevLimitId, mLanguage))
				{
					return true;
				}
			}

			return false;
		}
	}
}
