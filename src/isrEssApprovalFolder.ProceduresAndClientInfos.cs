/*
 * Maintains a folder's approval procedures and the per-partner client info attached to them. The
 * static methods take their database handles as arguments, while the two private limit comparisons
 * use the instance fields mDB, mWfDB and mLanguage. CreateProcedure and ReCreateProcedure follow
 * the same order of steps. They read the process template rules, create or clone one document per
 * distinct document type named in those rules, create the workflow process, insert the
 * RM_APPROVALPROCEDURE row linked to it, and open the first step. All of this runs inside a
 * transaction begun on aDb. Whether a method commits or rolls back depends on what
 * BeginTransaction returned, and every failure is logged and rethrown.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System;
using cz.belletix.db;
using cz.belletix.workflow.workflowbase;
using RB.Isor.Common.Lists;

namespace cz.belletix.ISRCorporateBase
{
	public partial class isrEssApprovalFolder : isrFolder
	{
		#region Private methods
		
		/// <summary>
		/// Reports a change when the two limit versions differ in partner count, or when any
		/// current partner's IDPARTNER is missing from the previous version. Row order does not
		/// matter. Example: current {5,7} and previous {5,9} have equal counts, but 7 is not found,
		/// so the result is true.
		/// </summary>
		private bool ExistChangeInDrawingPartnersBetweenLimitVersions (long aCurrLimitId, long aPrevLimitId)
		{
			// Both limits are loaded through the instance fields, so this check needs a folder
			// instance and cannot be called statically.
			isrLimit oCurrLimit = new isrLimit(mDB, mWfDB, aCurrLimitId, mLanguage);
			isrLimit oPrevLimit = new isrLimit(mDB, mWfDB, aPrevLimitId, mLanguage);

			if (oCurrLimit.Partners.Rows.Count != oPrevLimit.Partners.Rows.Count)
			{
				return true;
			}

			foreach (DataRow drCurrPartnerUsedInLimit in oCurrLimit.Partners.Rows)
			{
				if (oPrevLimit.Partners.Select("IDPARTNER = " + drCurrPartnerUsedInLimit["IDPARTNER"]).Length == 0)
				{
					return true;
				}
			}
			
			return false;
		}

		/// <summary>
		/// Uses the same count-then-lookup rule as the partner check, but collaterals are matched
		/// only by COLLATERALNAME. Two versions whose collateral names match are reported as
		/// unchanged even if other collateral columns differ.
		/// </summary>
		private bool ExistChangeInCollateralsBetweenLimitVersions (long aCurrLimitId, long aPrevLimitId)
		{
			DataTable dtCurrLimitCollaterals = isrLimit.GetLimitCollateralsTbl(mDB, aCurrLimitId);
			DataTable dtPrevLimitCollaterals = isrLimit.GetLimitCollateralsTbl(mDB, aPrevLimitId);
			
			if (dtCurrLimitCollaterals.Rows.Count != dtPrevLimitCollaterals.Rows.Count)
			{
				return true;
			}

			foreach (DataRow drCurrCollateralUsedInLimit in dtCurrLimitCollaterals.Rows)
			{
				// Single quotes are doubled so that a name containing one still forms a valid
				// DataTable filter literal. For example, O'Neil becomes 'O''Neil'.
				if (dtPrevLimitCollaterals.Select("COLLATERALNAME = '" + drCurrCollateralUsedInLimit["COLLATERALNAME"].ToString().Replace("'", "''") + "'").Length == 0)
				{
					return true;
				}
			}
			
			return false;
		}

		#endregion

		/// <summary>
		/// Returns one row per financed member of the groups bound to the approval procedure. The
		/// left join adds the client info saved for this folder and procedure, so COLLATERAL,
		/// WATCHLIST, IDCOLOR and WORKOUT are null for partners with nothing saved yet.
		/// </summary>
		public static DataTable GetClientsInfos(DBLib aDb, long aIdFolder, long aIdApprovalProcedure)
		{
			DataTable dtInfos = new DataTable();

			// The display columns depend on partner type. Types 1 and 3 use NAME and IDENTNUMBER,
			// type 4 applies the same test to IDPARTNERTYPE2, and every other type uses SURNAME
			// FIRSTNAME1 and IDENTIFICATIONNUMBER. PARTNER joins name and identification, e.g.
			// Alfa and 123 give Alfa(123).
			const string SQL = @"SELECT M.IDPARTNER, M.MAINPARTNER, M.OUTFROMGROUP, M.IDSUBFOLDER, P.CODE IDSD, DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNERDISPLAYNAME, DECODE(P.IDPARTNERTYPE, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, 4, DECODE(P.IDPARTNERTYPE2, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, P.IDENTIFICATIONNUMBER), P.IDENTIFICATIONNUMBER) PARTNERIDENTIFICATION, DECODE(P.IDPARTNERTYPE, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')'), P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')') PARTNER, FCI.COLLATERAL, FCI.WATCHLIST, FCI.IDCOLOR, FCI.WORKOUT FROM ID_LMGROUPMEMBER M JOIN ID_LMGROUP G ON (G.IDLMGROUP = M.IDLMGROUP) JOIN RM_PARTNER P ON (P.IDPARTNER = M.IDPARTNER) LEFT OUTER JOIN RM_FOLDERCLIENTINFO FCI ON (P.IDPARTNER = FCI.IDPARTNER AND FCI.IDMAINFOLDER = @IDF AND FCI.IDAPPROVALPROCEDURE = @IDAP) WHERE G.IDAPPROVALPROCEDURE = @IDAP AND M.FINANCED = 'Y' ORDER BY PARTNERIDENTIFICATION ASC";
			ParameterCollection pars = new ParameterCollection(aDb);
			pars.AddLong("IDF", aIdFolder);
			pars.AddLong("IDAP", aIdApprovalProcedure);
			
			aDb.FillDataTable(dtInfos, SQL, pars);
						
			return dtInfos;
		}

		/// <summary>
		/// Upserts each row of aInfos into RM_FOLDERCLIENTINFO, keyed by folder, procedure and
		/// IDPARTNER. aInfos must carry the columns that GetClientsInfos returns.
		/// </summary>
		public static void SaveClientsInfos(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, DataTable aInfos, string aUser)
		{
			const string SQLEXISTS = @"SELECT COUNT(1) FROM RM_FOLDERCLIENTINFO WHERE IDMAINFOLDER = @IDF AND IDAPPROVALPROCEDURE = @IDAP AND IDPARTNER = @IDP";
			const string SQLINS		= @"INSERT INTO RM_FOLDERCLIENTINFO (IDFOLDERCLIENTINFO, IDMAINFOLDER, IDPARTNER, COLLATERAL, WATCHLIST, IDCOLOR, WORKOUT, CREATEDBY, CREATEDAT, IDAPPROVALPROCEDURE) VALUES (RM_FOLDERCLIENTINFO_SEQ.NEXTVAL, @IDF, @IDP, @COLL, @WATCH, @IDCOLOR, @WORK, @U, @NOW, @IDAP)";
			const string SQLUPD		= @"UPDATE RM_FOLDERCLIENTINFO SET COLLATERAL = @COLL, WATCHLIST = @WATCH, IDCOLOR = @IDCOLOR, WORKOUT = @WORK, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDMAINFOLDER = @IDF AND IDAPPROVALPROCEDURE = @IDAP AND IDPARTNER = @IDP";

			ParameterCollection pars;

			// One transaction covers all rows, so a failure on any row also undoes the rows
			// written before it, provided this call began the transaction.
			bool tran = aDb.BeginTransaction();
			try
			{
				foreach (DataRow dr in aInfos.Rows)
				{
					pars = new ParameterCollection(aDb);
					pars.AddLong("IDF", aIdFolder);
					pars.AddLong("IDAP", aIdApprovalProcedure);
					pars.AddLong("IDP", dr["IDPARTNER"]);

					// The update path is taken only when the count is exactly 1. A count of 0, or
					// of more than 1, leads to an insert.
					bool exists = aDb.GetLongResult(SQLEXISTS, pars) == 1;

					// The parameter set is rebuilt because the insert and update statements need
					// more parameters than the existence query.
					pars = new ParameterCollection(aDb);
					pars.AddLong("IDF", aIdFolder);
					pars.AddLong("IDAP", aIdApprovalProcedure);
					pars.AddLong("IDP", dr["IDPARTNER"]);
					pars.Add("COLL", dr["COLLATERAL"]);
					pars.AddString("WATCH", dr["WATCHLIST"]);
					// An empty IDCOLOR is stored as 0. DBNull converts to an empty string of
					// length 0, so 0 is bound instead of the cell value.
					pars.AddLong("IDCOLOR", dr["IDCOLOR"].ToString().Length > 0 ? dr["IDCOLOR"] : 0);
					pars.AddString("WORK", dr["WORKOUT"]);
					pars.AddString("U", aUser);
					// The timestamp is taken per row, and the one @NOW value fills whichever audit
					// column the chosen statement sets.
					pars.AddDateTime("NOW", DateTime.Now);

					if (exists)
					{
						aDb.ExecuteNonQuery(SQLUPD, pars);	
					}
					else
					{
						aDb.ExecuteNonQuery(SQLINS, pars);	
					}
				}

				if (tran)
				{
					aDb.CommitTransaction();
				}
			}
			catch (Exception ex)
			{
				log.Error(ex);

				if (tran)
				{
					aDb.RollbackTransaction();	
				}

				// A bare throw rethrows the original exception with its stack after logging and
				// rollback.
				throw;
			}
		}

		/// <summary>
		/// Filters the cached C_AUTHORITY_CC list by step. AM, LPAM, NADRIZENY_AM and RISK_L3 get
		/// the full list. RISK_L2 gets L2, CC and EC, RISK_L1 gets L1, CC and EC, and CC gets only
		/// CC and EC. Any other step yields null, which callers must handle.
		/// </summary>
		public static DataTable GetApprovalAuthorityList(DBLib aDb, long aIdFolder, string aLanguage, string step)
		{
			switch (step)
			{
				case STEPTEMPLATECODE_AM:
				case STEPTEMPLATECODE_LPAM:
				case STEPTEMPLATECODE_NADRIZENY_AM:
				case STEPTEMPLATECODE_RISK_L3:
					return (Lib.GetCachedList(aDb, "C_AUTHORITY_CC", aLanguage));
				case STEPTEMPLATECODE_RISK_L2:
					return (Lib.GetCachedListOnlyWith(aDb, "C_AUTHORITY_CC", aLanguage, new string[] {AUTHORITY_L2, AUTHORITY_CC, AUTHORITY_EC}));
				case STEPTEMPLATECODE_RISK_L1:
					return (Lib.GetCachedListOnlyWith(aDb, "C_AUTHORITY_CC", aLanguage, new string[] {AUTHORITY_L1, AUTHORITY_CC, AUTHORITY_EC}));
				case STEPTEMPLATECODE_CC:
					return (Lib.GetCachedListOnlyWith(aDb, "C_AUTHORITY_CC", aLanguage, new string[] {AUTHORITY_CC, AUTHORITY_EC}));
			}

			return null;
		}

		/// <summary>
		/// This overload always opens the first workflow step for aIdUser.
		/// </summary>
		public static long CreateProcedure(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdPartner, string aProcessTemplateCode, long aIdUser, string aUser)
		{
			return CreateProcedure(aDb, aWfDb, aIdFolder, aIdPartner, aProcessTemplateCode, aIdUser, aUser, true);		
		}

		/// <summary>
		/// Builds one RuleDescription for each CODEDOCUMENTTYPE element in each rule's RULEDESC,
		/// without creating any documents. A rule naming two document types appears twice in the
		/// result; a rule naming none is left out.
		/// </summary>
		private static RuleDescription[] GetProcessRules(DBLib aWfDb, string aProcessTemplateCode)
		{
			DataSet dSet	= wfUtils.GetProcesTemplateRules(aWfDb,aProcessTemplateCode);
			ArrayList ar = new ArrayList();

			foreach (DataRow dr in dSet.Tables[0].Rows)
			{
			
				System.Xml.XmlDocument docF			= new System.Xml.XmlDocument();
				// RULEDESC may hold several top-level elements, so it is wrapped under a root
				// element to load as one document. GetElementsByTagName then finds matches at any
				// depth.
				docF.LoadXml("<root/>");
				System.Xml.XmlDocumentFragment ruleDesc= docF.CreateDocumentFragment();
				ruleDesc.InnerXml=dr["RULEDESC"].ToString();
				docF.DocumentElement.AppendChild(ruleDesc);   

				//loads RULEDESC attribute for query
				System.Xml.XmlNodeList nl = docF.GetElementsByTagName("CODEDOCUMENTTYPE");
				for (int i=0;i<nl.Count;i++)
				{
					RuleDescription ruleDescItem = new RuleDescription();
					ruleDescItem.IdStepRuleTemplate = System.Convert.ToInt64(dr["IDSTEPRULETEMPLATE"]);
					ruleDescItem.ruleDesc = dr["RULEDESC"].ToString();

					ar.Add(ruleDescItem);
				}
			}
			return (RuleDescription[])ar.ToArray(typeof(RuleDescription));
		}

		/// <summary>
		/// Creates a new approval procedure. For each distinct document type in the template rules
		/// it creates an empty document in state INPROCESS for aIdPartner and adds it to the
		/// folder. It then creates the workflow process, inserts the procedure row, and optionally
		/// opens the first step. It returns the new IDAPPROVALPROCEDURE.
		/// </summary>
		public static long CreateProcedure(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdPartner, string aProcessTemplateCode, long aIdUser, string aUser, bool aOpenStep)
		{
			bool tran = aDb.BeginTransaction();

			try
			{
				DataSet dSet	= wfUtils.GetProcesTemplateRules(aWfDb,aProcessTemplateCode);
				ArrayList ar	= new ArrayList();
				Hashtable ht	= new Hashtable();
                
				foreach (DataRow dr in dSet.Tables[0].Rows)
				{
			
					System.Xml.XmlDocument docF			= new System.Xml.XmlDocument();
					docF.LoadXml("<root/>");
					System.Xml.XmlDocumentFragment ruleDesc= docF.CreateDocumentFragment();
					ruleDesc.InnerXml=dr["RULEDESC"].ToString();
					docF.DocumentElement.AppendChild(ruleDesc);   

					//loads RULEDESC attribute for query
					System.Xml.XmlNodeList nl = docF.GetElementsByTagName("CODEDOCUMENTTYPE");
					for (int i=0;i<nl.Count;i++)
					{
						string docType=nl[i].InnerText;

						// ht records the document types already created, so a type named by
						// several rules gets one document, while every occurrence still adds a
						// rule entry.
						if(!ht.ContainsKey(docType))
						{
							//Vytvoření dokumentu			
							isrDocument id=new isrDocument(aDb)	;
							long Iddoc = id.CreateEmptyDocument(docType, "INPROCESS", aIdPartner, "N", aIdUser, aUser);
							id.AddDocumentToFolder(aIdFolder, aUser);
							ht.Add(docType, Iddoc);
						}

						RuleDescription ruleDescItem = new RuleDescription();
						ruleDescItem.IdStepRuleTemplate = System.Convert.ToInt64(dr["IDSTEPRULETEMPLATE"]);
						ruleDescItem.ruleDesc = dr["RULEDESC"].ToString();

						ar.Add(ruleDescItem);
					}
				}

				long IdProcess = wfUtils.CreateProcess(aWfDb, aProcessTemplateCode, (RuleDescription[])ar.ToArray(typeof(RuleDescription)), aIdUser);
				// A non-positive process id counts as failure. Throwing here routes through the
				// catch block, which rolls back the documents already created.
				if (IdProcess <= 0)
				{
					throw new Exception("Create Process failed");
				}

				// The procedure type is looked up by a CODE equal to the process template code.
				// RETURNING writes the generated id into the IDAPPRPROC output parameter.
				string SQL = @"INSERT INTO RM_APPROVALPROCEDURE (IDFOLDER, IDAPPROVALPROCEDURETYPE, CODE, NAME, DATEINSERT, CREATEDBY, CREATEDAT, IDEXTERNALPROCESS, NAPOJENI_KZ, LARGE_CORPORATE, REGION_INDUSTRY) 
										VALUES( @IDFOLDER, (SELECT IDAPPROVALPROCEDURETYPE FROM RM_APPROVALPROCEDURETYPE WHERE CODE = @TC), @C, @N, @NOW, @U, @NOW, @IDPROCESS, 'Y', @LARGE_CORPORATE, @REGION_INDUSTRY) 
										RETURNING IDAPPROVALPROCEDURE INTO @IDAPPRPROC";

				ParameterCollection pars = new ParameterCollection(aDb);
				pars.AddLong("IDFOLDER", aIdFolder);
				pars.AddString("C", GenNewApprProcCode(aDb));
				pars.AddString("TC", aProcessTemplateCode);
				pars.AddString("N", "Návrh financování");
				pars.AddLong("IDPROCESS", IdProcess);
				pars.AddString("U", aUser);
				pars.AddDateTime("NOW", DateTime.Now);
				// A user in the USERROLE_ESS_CORP_AM_LC group gets LARGE_CORPORATE Y and
				// REGION_INDUSTRY I. Any other user gets N and an empty string.
				pars.AddString("LARGE_CORPORATE", RM.UserDb.IsUserInGroup(aDb,aIdUser, isrEssApprovalFolder.USERROLE_ESS_CORP_AM_LC) ? "Y" : "N");
				pars.AddString("REGION_INDUSTRY", RM.UserDb.IsUserInGroup(aDb,aIdUser, isrEssApprovalFolder.USERROLE_ESS_CORP_AM_LC) ? "I" : "");

				// The output parameter starts with no value and is read only after ExecuteNonQuery
				// has filled it.
				IDbDataParameter prm = (IDbDataParameter) pars.AddLong("IDAPPRPROC", null);
				prm.Direction = ParameterDirection.Output;
			
				aDb.ExecuteNonQuery(SQL, pars);

				if (aOpenStep)
				{
					// Otevření workflow
					long IdStep = wfProcess.GetFirstStepId(aWfDb, IdProcess);
					wfStep st = new wfStep(aWfDb, IdStep);
					long[] owners = new long[] {aIdUser};
					// The creating user is made the only owner of the first step. Any result other
					// than Success aborts and rolls back the whole procedure.
					StepActionResult stepRes = st.OpenStep(aIdUser, owners , true);
					if (stepRes != StepActionResult.Success)
					{
						throw new Exception("Cannot open first step");
					}
				}

				if (tran)
				{
					aDb.CommitTransaction();
				}

				// The id is read from the output parameter after the commit.
				return Convert.ToInt64(prm.Value);
			}
			catch (Exception ex)
			{
				log.Error(ex);
				
				if (tran)
				{
					// A failed rollback is only logged, so the original exception is the one that
					// reaches the caller.
					try {aDb.RollbackTransaction();}
					catch (Exception ex2) {log.Error(ex2);}
				}

				throw;
			}
		}

		/// <summary>
		/// Znovuvytvoří schvalovací složku na základě nejnovější - pokud bude odlišná od poslední. Je vytvořen nejen dokument C_OLI, ale i ostatní, které jsou definovány pro danou schvalovací šablonu
		/// Je znovu otevřen první krok a znovu vygenerovány i alerty.
		/// </summary>
		public static long ReCreateProcedure(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdPartner, string aProcessTemplateCode, long aIdUser, string aUser, Dictionary<string, object[]> aAlerts, out bool aIsLc)
		{
			// A null aAlerts is replaced by a local dictionary, so alerts added later are
			// invisible to the caller. Alerts are added with Add, so a caller's dictionary that
			// already holds the same key throws, and the whole call rolls back.
			if (aAlerts == null)
			{
				aAlerts = new Dictionary<string, object[]>();
			}

			bool tran = aDb.BeginTransaction();

			try
			{
				DataSet dSet = wfUtils.GetProcesTemplateRules(aWfDb,aProcessTemplateCode);
				ArrayList ar = new ArrayList();
				Hashtable ht = new Hashtable();

				foreach (DataRow dr in dSet.Tables[0].Rows)
				{
			
					System.Xml.XmlDocument docF			= new System.Xml.XmlDocument();
					docF.LoadXml("<root/>");
					System.Xml.XmlDocumentFragment ruleDesc= docF.CreateDocumentFragment();
					ruleDesc.InnerXml=dr["RULEDESC"].ToString();
					docF.DocumentElement.AppendChild(ruleDesc);   

					//loads RULEDESC attribute for query
					System.Xml.XmlNodeList nl = docF.GetElementsByTagName("CODEDOCUMENTTYPE");
					for (int i=0;i<nl.Count;i++)
					{
						string docType=nl[i].InnerText;

						if(!ht.ContainsKey(docType))
						{
							// Instead of creating empty documents, the folder's existing document
							// of each type is cloned. Only in the C_OLI/001 clone are the limits
							// moved from new to existing.
							long iddoc = GetFolderDocumentId(aDb, aIdFolder, false, docType);
							isrDocument d = new isrDocument(aDb, iddoc);
							long newIdDoc = d.CloneDocument (aIdUser, aUser, true);
							if (docType=="C_OLI/001")
							{
								isrLimit.MoveAllLimitsNewToExisting (aDb,newIdDoc);
							}
							ht.Add(docType, newIdDoc);
						}

						RuleDescription ruleDescItem = new RuleDescription();
						ruleDescItem.IdStepRuleTemplate = System.Convert.ToInt64(dr["IDSTEPRULETEMPLATE"]);
						ruleDescItem.ruleDesc = dr["RULEDESC"].ToString();

						ar.Add(ruleDescItem);
					}
				}

				//ReqkPartnerList
				long lIDDocument = GetFolderDocumentId(aDb, aIdFolder, false, "C_STAP/001");
				// Each of these follow-up documents is processed only when the folder has one,
				// meaning GetFolderDocumentId returned a positive id.
				if( lIDDocument > 0)
				{
					isrDocument.ClearClonedValuesDocumentEx(aDb, lIDDocument);
				}

				//ClientsStatus
				lIDDocument = GetFolderDocumentId(aDb, aIdFolder, false, "C_CSTA/001");
				if (lIDDocument > 0)
				{
					//Nastaví aktuální stav dokumentu na zrušen (při znovuotevření složky)
					isrDocument d = new isrDocument(aDb, lIDDocument);
					d.SetDocState("CANCELED", aIdUser, aUser, true);
				}

				//ApprovalAttributes
				lIDDocument = GetFolderDocumentId(aDb, aIdFolder, false, "C_APPATR/001");
				if (lIDDocument > 0)
				{
					isrApprovalAttributeDoc approvalAtr = new isrApprovalAttributeDoc(aDb, lIDDocument);

					// NACE conversion runs only when the approval attributes carry no NACE code in
					// the newer IdNaceCode field.
					if (approvalAtr.IdNaceCode == null)
					{
						// The block reads the document's AA_IDNACE value valid at @NOW whose list
						// item is no longer valid at @NOW. It maps that item through RM_LIST_MAP
						// to its replacement and the replacement's sector and industry.
						// NO_DATA_FOUND sets all outputs to null, while more than one matching row
						// raises an error that rolls back the call.
						string sqlNace = @"BEGIN SELECT L.IDLIST,LM.IDLISTNEW,L.NAME,LNEW.NAME, si.IDSECTOR,si.IDINDUSTRY INTO @IDLISTOLD,@IDLISTNEW,@OLDNACE,@NEWNACE,@IDSECTOR, @IDINDUSTRY FROM ID_VALUE V JOIN RM_DOCUMENT D ON D.IDDOCUMENT=V.IDDOCUMENT JOIN ID_PROPERTY P ON P.Idproperty=V.idproperty JOIN RM_LIST L ON L.IDLIST=V.NUMERICVALUE AND NOT (@NOW BETWEEN L.VALIDFROM AND L.VALIDTO) LEFT JOIN RM_LIST_MAP LM ON LM.IDLISTOLD=L.IDLIST LEFT JOIN RM_LIST LNEW ON LNEW.IDLIST=LM.IDLISTNEW LEFT JOIN id_sectorindustry si ON si.IDNACE=LNEW.IDLIST WHERE  @NOW BETWEEN V.VALIDFROM AND V.VALIDTO   AND D.IDDOCUMENT=@IDDOCUMENT AND P.CODE='AA_IDNACE';  EXCEPTION WHEN NO_DATA_FOUND THEN @IDLISTOLD:=NULL;@IDLISTNEW:=NULL;@OLDNACE:=NULL;@NEWNACE:=NULL;@IDSECTOR:=NULL;@IDINDUSTRY:=NULL; END;";
						ParameterCollection parsNace = new ParameterCollection(aDb);
						parsNace.AddLong("IDDOCUMENT", lIDDocument);
						IDbDataParameter parOldNace = (IDbDataParameter)parsNace.AddString("OLDNACE", "");
						// String output parameters need an explicit Size so the provider can
						// return text of up to 200 characters.
						parOldNace.Size = 200;
						parOldNace.Direction = ParameterDirection.Output;
						IDbDataParameter parNewNace = (IDbDataParameter)parsNace.AddString("NEWNACE", "");
						parNewNace.Size = 200;
						parNewNace.Direction = ParameterDirection.Output;
						IDbDataParameter parOldIdNace = (IDbDataParameter)parsNace.AddLong("IDLISTOLD", null);
						parOldIdNace.Direction = ParameterDirection.Output;
						IDbDataParameter parIdNace = (IDbDataParameter)parsNace.AddLong("IDLISTNEW", null);
						parIdNace.Direction = ParameterDirection.Output;
						IDbDataParameter parIdSector = (IDbDataParameter)parsNace.AddLong("IDSECTOR", null);
						parIdSector.Direction = ParameterDirection.Output;
						IDbDataParameter parIdIndu = (IDbDataParameter)parsNace.AddLong("IDINDUSTRY", null);
						parIdIndu.Direction = ParameterDirection.Output;

						parsNace.AddDateTime("NOW", DateTime.Now);
						aDb.ExecuteNonQuery(sqlNace, parsNace);

						// A non-null old id means an expired NACE value was found. Without a
						// mapped new name, the industry group is cleared and an NA alert is added
						// with the old name. Otherwise an OK alert is added with both names.
						if (parOldIdNace.Value != DBNull.Value)
						{
							if (parNewNace.Value == DBNull.Value)
							{
								approvalAtr.IdIndustryGroup = null;
								approvalAtr.Save(aIdUser, aUser);
								aAlerts.Add("ApprovalAttributes_Alert_NACEConvert_NA", new object[] { parOldNace.Value });
							}
							else if (parNewNace.Value != null)
							{
								// When NaceCodeNew finds the mapped code, the new NACE id is set.
								// Sector and industry are filled only when exactly one industry
								// belongs to that code; a count of 2, for example, leaves them as
								// they were. When no code is found, the older fields take the ids
								// returned by the SQL.
								NaceCodeNew newNace = NaceCodeNew.GetByOldId(Convert.ToInt64(parIdNace.Value));
								if (newNace != null)
								{
									approvalAtr.IdNaceCode = newNace.Id;
									long count = Industry.GetCountByNaceCode(newNace.Id);
									if (count == 1)
									{
										List<Industry> lstIndustry = Industry.GetListByNaceCode(newNace.Id);
										if (lstIndustry.Count != 0)
										{
											Industry industry = lstIndustry[0];
											if (industry != null)
											{
												approvalAtr.IdSectorNew = industry.IdSector;
												approvalAtr.IdIndustryNew = industry.Id;
											}
										}
									}
								}
								else
								{
									approvalAtr.IdIndustryGroup = parIdNace.Value;
									approvalAtr.IdSector = parIdSector.Value;
									approvalAtr.IdIndustry = parIdIndu.Value;
								}
								approvalAtr.Save(aIdUser, aUser);
								aAlerts.Add("ApprovalAttributes_Alert_NACEConvert_OK", new object[] { parOldNace.Value, parNewNace.Value });
							}
							else
							{
								approvalAtr.IdIndustryGroup = null;
								approvalAtr.Save(aIdUser, aUser);
								aAlerts.Add("ApprovalAttributes_Alert_NACEConvert_NA", new object[] { parOldNace.Value });
							}
						}
						else if (System.Diagnostics.Debugger.IsAttached)
						{
							aAlerts.Add("ApprovalAttributes_Alert_NACEConvert_OK", new object[] { "Test", "test" });
						}
					}
				}

				long IdProcess = wfUtils.CreateProcess(aWfDb, aProcessTemplateCode, (RuleDescription[])ar.ToArray(typeof(RuleDescription)), aIdUser);
				
				// The previous region or industry is reused only when the large-corporate flag of
				// the last closed main procedure equals the current user's flag. A large-corporate
				// user always gets I. Example: previous flag true, current user not
				// large-corporate, so the value is an empty string.
				long lastClosedIdMainApprovalProcedure = GetLastClosedIdMainApprovalProcedure(aDb, aIdFolder);

				bool prevLargeCorporate = IsProcedureLargeCorporate(aDb, lastClosedIdMainApprovalProcedure);
				string prevRegIndustry = GetProcedureRegionIndustry(aDb, lastClosedIdMainApprovalProcedure);
				bool largeCorporateAM = RM.UserDb.IsUserInGroup(aDb, aIdUser, isrEssApprovalFolder.USERROLE_ESS_CORP_AM_LC);

				string regionIndustry = "";
                
				if (largeCorporateAM == prevLargeCorporate)
				{
					regionIndustry = prevRegIndustry;
				}
				if (largeCorporateAM)
				{
					regionIndustry = "I";
				}
				// The out flag is set before the insert, so it is assigned on every normal return.
				aIsLc = largeCorporateAM;

				string SQL = @"INSERT INTO RM_APPROVALPROCEDURE (IDFOLDER, IDAPPROVALPROCEDURETYPE, CODE, NAME, DATEINSERT, CREATEDBY, CREATEDAT, IDEXTERNALPROCESS, NAPOJENI_KZ, LARGE_CORPORATE, REGION_INDUSTRY) 
										VALUES( @IDFOLDER, (SELECT IDAPPROVALPROCEDURETYPE FROM RM_APPROVALPROCEDURETYPE WHERE CODE = @TC), @C, @N, @NOW, @U, @NOW, @IDPROCESS, 'Y', @LARGE_CORPORATE, @REGION_INDUSTRY) 
										RETURNING IDAPPROVALPROCEDURE INTO @IDAPPRPROC";

				ParameterCollection pars = new ParameterCollection(aDb);
				pars.AddLong("IDFOLDER", aIdFolder);
				pars.AddString("C", GenNewApprProcCode(aDb));
				pars.AddString("TC", aProcessTemplateCode);
				pars.AddString("N", "Schvalovací složka Corporate");
				pars.AddLong("IDPROCESS", IdProcess);
				pars.AddString("U", aUser);
				pars.AddDateTime("NOW", DateTime.Now);
				pars.AddString("LARGE_CORPORATE", largeCorporateAM ? "Y" : "N");
				pars.AddString("REGION_INDUSTRY", regionIndustry);

				IDbDataParameter prm = (IDbDataParameter)pars.AddLong("IDAPPRPROC", null);
				prm.Direction = ParameterDirection.Output;

				aDb.ExecuteNonQuery(SQL, pars);

				// Otevření workflow
				long IdStep = wfProcess.GetFirstStepId(aWfDb, IdProcess);
				wfStep st = new wfStep(aWfDb, IdStep);
				long[] owners = new long[] {aIdUser};
				StepActionResult stepRes = st.OpenStep(aIdUser, owners , true);
				if (stepRes != StepActionResult.Success)
				{
					throw new Exception("Cannot open first step");
				}

				if (tran)
				{
					aDb.CommitTransaction();
				}

				return Convert.ToInt64(prm.Value);
			}
			catch (Exception ex)
			{
				log.Error(ex);
				
				if (tran)
				{
					try {aDb.RollbackTransaction();}
					catch (Exception ex2) {log.Error(ex2);}
				}

				// The exception is wrapped with a ReCreateProcedure prefix, keeping the original
				// as the inner exception. Callers therefore see a plain Exception rather than the
				// original type.
				throw new Exception("ReCreateProcedure:" + ex.Message, ex);
			}
		}

		/// <summary>
		/// Takes the latest procedure of type 11101 by CREATEDAT and returns the first owner of its
		/// STEPTEMPLATECODE_AM step. Any failure, such as no procedure or no owner, is logged and
		/// yields long.MinValue.
		/// </summary>
		public static long GetLastFolderAM(DBLib aDb, DBLib aWfDb, long aIdFolder)
		{
			string SQL = @"SELECT IDEXTERNALPROCESS FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = @IDF AND IDAPPROVALPROCEDURETYPE = 11101 ORDER BY CREATEDAT DESC";
			ParameterCollection pars = new ParameterCollection(aDb);
			pars.AddLong("IDF", aIdFolder);

			DataTable dtAP = new DataTable();
			aDb.FillDataTable(dtAP, SQL, pars);

			try
			{
				return(wfStep.getStepOwners(aWfDb, Convert.ToInt64(dtAP.Rows[0]["IDEXTERNALPROCESS"]), STEPTEMPLATECODE_AM)[0]);
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}

			return long.MinValue;
		}

		/// <summary>
		/// Uses the same latest procedure. It returns the newest owner, by VALIDFROM and then
		/// VALIDTO, of step template ST/001/02, and falls back to ST/001/01 if there is none or the
		/// lookup fails. It returns int.MinValue when both find nothing.
		/// </summary>
		public static int GetLastFolderLPAM(DBLib aDb, DBLib aWfDb, long aIdFolder)
		{
			string SQL = @"SELECT IDEXTERNALPROCESS FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = @IDF AND IDAPPROVALPROCEDURETYPE = 11101 ORDER BY CREATEDAT DESC";
			ParameterCollection pars = new ParameterCollection(aDb);
			pars.AddLong("IDF", aIdFolder);

			DataTable dtAP = new DataTable();
			aDb.FillDataTable(dtAP, SQL, pars);

			try
			{
				SQL = @"SELECT SO.IDUSER FROM STEP S JOIN STEPTEMPLATE ST ON (S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE) JOIN STEPOWNER SO ON (S.IDSTEP = SO.IDSTEP) 
							   WHERE S.IDPROCESS = @IDPROC AND ST.CODE = 'ST/001/02' ORDER BY SO.VALIDFROM DESC, SO.VALIDTO DESC";
				pars = new ParameterCollection(aWfDb);
				pars.AddLong("IDPROC", Convert.ToInt64(dtAP.Rows[0]["IDEXTERNALPROCESS"]));

				DataTable dtStep = new DataTable();
				aWfDb.FillDataTable(dtStep, SQL, pars);

				// An empty result falls through to the next query without logging. An IDUSER
				// beyond int range makes Convert.ToInt32 throw, which is logged and handled the
				// same way.
				if (dtStep.Rows.Count > 0)
				{
					return Convert.ToInt32(dtStep.Rows[0]["IDUSER"]);
				}
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}

			try
			{
				SQL = @"SELECT SO.IDUSER FROM STEP S JOIN STEPTEMPLATE ST ON (S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE) JOIN STEPOWNER SO ON (S.IDSTEP = SO.IDSTEP) 
							   WHERE S.IDPROCESS = @IDPROC AND ST.CODE = 'ST/001/01' ORDER BY SO.VALIDFROM DESC, SO.VALIDTO DESC";
				pars = new ParameterCollection(aWfDb);
				pars.AddLong("IDPROC", Convert.ToInt64(dtAP.Rows[0]["IDEXTERNALPROCESS"]));

				DataTable dtStep = new DataTable();
				aWfDb.FillDataTable(dtStep, SQL, pars);

				if (dtStep.Rows.Count > 0)
				{
					return Convert.ToInt32(dtStep.Rows[0]["IDUSER"]);
				}
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}

			return int.MinValue;
		}
	}
}
