using System;
using System.Collections;
using System.Data;
using System.Linq;

using cz.belletix.db;
using cz.belletix.isor.Utils;
using cz.belletix.isor.Frame;
using log4net;
using RB.Isor.KartaZajisteni.Data;
using RB.Isor.Common.Data;
using RB.Isor.Common.Lists;
using RB.Isor.Common.Services;

namespace cz.belletix.ISRCorporateBase
{
	public partial class isrEssApprovalFolder : isrFolder
	{
		public const string PROCESSTEMPLATECODE = "PRTE/001";
		public const string SUBPROCESSCODE_LEVEL2 = "PRTE/001/02";
		public const string SUBPROCESSCODE_LEVEL1 = "PRTE/001/03";
		public const string SUBPROCESSCODE_CC = "PRTE/001/06";
		public const string SUBPROCESSCODE_ECCC = "PRTE/001/08";
		public const string SUBPROCESSCODE_CLIENT = "PRTE/001/09";

		public const string STEPTEMPLATECODE_AM = "ST/001/01";
		public const string STEPTEMPLATECODE_LPAM = "ST/001/02";
		public const string STEPTEMPLATECODE_NADRIZENY_AM = "ST/001/03";
		public const string STEPTEMPLATECODE_OBCHOD_L3 = "ST/001/L3O";
		public const string STEPTEMPLATECODE_OBCHOD_L2 = "ST/001/L2O";
		public const string STEPTEMPLATECODE_OBCHOD_L1 = "ST/001/L1O";
		public const string STEPTEMPLATECODE_CRS = "ST/001/CRS";
		public const string STEPTEMPLATECODE_OBCHOD_L3_CRS = "ST/001/L3C";
		public const string STEPTEMPLATECODE_OBCHOD_L2_CRS = "ST/001/L2C";
		public const string STEPTEMPLATECODE_OBCHOD_L1_CRS = "ST/001/L1C";

		public const string STEPTEMPLATECODE_RISK_L3 = "ST/001/04";
		public const string STEPTEMPLATECODE_RISK_L2 = "ST/001/L2R";
		public const string STEPTEMPLATECODE_RISK_L1 = "ST/001/L1R";

		public const string STEPTEMPLATECODE_CC = "ST/001/CC";

		public const string STEPTEMPLATECODE_EC_VIA_CC = "ST/001/EC";
		
		public const string STEPTEMPLATECODE_SALES = "ST/001/SAL";

		public const string STEPTEMPLATECODE_RISK_L2_OLD = "ST/001/02/01";
		public const string STEPTEMPLATECODE_RISK_L1_OLD = "ST/001/03/01";
		public const string STEPTEMPLATECODE_CC_OLD = "ST/001/06/01";
		public const string STEPTEMPLATECODE_CC_TO_EC_OLD = "ST/001/08/01";
		public const string STEPTEMPLATECODE_EC_VIA_CC_OLD = "ST/001/08/02";
		public const string STEPTEMPLATECODE_SALES_OLD = "ST/001/09/01";

		public const string STEPTEMPLATECODE_ESKALACE = "ST/001/10/01";

		public const string AUTHORITY_L3 = "C_AUTH_CC1";
		public const string AUTHORITY_L2 = "C_AUTH_CC2";
		public const string AUTHORITY_L1 = "C_AUTH_CC3";
		public const string AUTHORITY_CC = "C_AUTH_CC4";
		public const string AUTHORITY_EC = "C_AUTH_CC5";

		public const string USERROLE_ESS_CORP_AM = "ESS_CORP_AM";
		public const string USERROLE_ESS_CORP_AM_LC = "ESS_CORP_AM_LC";

		public const string USERROLE_ESS_CORP_LPAMGCC = "ESS_CORP_LPAMGCC";

		public const string USERROLE_ESS_CORP_TH = "ESS_CORP_TH";
		public const string USERROLE_ESS_CORP_TH_LC = "ESS_CORP_TH_LC";

		public const string USERROLE_ESS_CORP_SALES_L3 = "ESS_CORP_SALES_L3";
		public const string USERROLE_ESS_CORP_SALES_L3_I = "ESS_CORP_SALES_L3_I";
		public const string USERROLE_ESS_CORP_SALES_L3_LC = "ESS_CORP_SALES_L3_LC";

		public const string USERROLE_ESS_CORP_SALES_L2 = "ESS_CORP_SALES_L2";
		public const string USERROLE_ESS_CORP_SALES_L2_I = "ESS_CORP_SALES_L2_I";
		public const string USERROLE_ESS_CORP_SALES_L2_LC = "ESS_CORP_SALES_L2_LC";

		public const string USERROLE_ESS_CORP_SALES_L1 = "ESS_CORP_SALES_L1";
		public const string USERROLE_ESS_CORP_SALES_L1_I = "ESS_CORP_SALES_L1_I";
		public const string USERROLE_ESS_CORP_SALES_L1_LC = "ESS_CORP_SALES_L1_LC";

		public const string USERROLE_ESS_CORP_LIII = "ESS_CORP_LIII";
		public const string USERROLE_ESS_CORP_LIII_I = "ESS_CORP_LIII_I";

		public const string USERROLE_ESS_CORP_LII = "ESS_CORP_LII";
		public const string USERROLE_ESS_CORP_LII_I = "ESS_CORP_LII_I";

		public const string USERROLE_ESS_CORP_LI = "ESS_CORP_LI";
		public const string USERROLE_ESS_CORP_LI_I = "ESS_CORP_LI_I";

		public const string USERROLE_ESS_CORP_CC = "ESS_CORP_CC";

		public const string USERROLE_ESS_CORP_EC = "ESS_CORP_EC";

		public const string USERROLE_ESS_CORP_RM = "ESS_CORP_RM";

		public const string USERROLE_ESS_CORP_LIII_SIMPLE = "SIMPLE_ESS";

		//ESS MODELLING ROLES

		public const string USERROLE_ESS_CORP_AM_STRF = "ESS_CORP_AM_STRF";

		public const string USERROLE_ESS_CORP_TH_STRF = "ESS_CORP_TH_STRF";

		public const string USERROLE_ESS_CORP_SALES_L3_STRF = "ESS_CORP_SALES_L3_STRF";

		public const string USERROLE_ESS_CORP_SALES_L2_STRF = "ESS_CORP_SALES_L2_STRF";

		public const string USERROLE_ESS_CORP_SALES_L1_STRF = "ESS_CORP_SALES_L1_STRF";

		public const string USERROLE_ESS_CORP_LIII_STRF = "ESS_CORP_LIII_STRF";

		public const string USERROLE_ESS_CORP_LII_STRF = "ESS_CORP_LII_STRF";

		public const string USERROLE_ESS_CORP_LI_STRF = "ESS_CORP_LI_STRF";

		protected override string FolderTypeCodePrefix => "AF";

		protected override string FolderTypeCode => "APPROVALFILE_CORP";

		public override string FolderPageUrl => "EssCorp/CorporateFolderDetail.ascx";

		public override string FolderSubsystem => "ESS";

		public string ApprovalDate
		{
			get
			{
				// The raw value is cached after the first read, but only when it is non-null. A
				// DBNull is cached, so later reads skip the database until the object is
				// recreated.
				if (mApprovalDate == null)
				{
					mApprovalDate = GetMyProperty("APPRDATE", isrFolder.PROPERTYVALUETYPE_DATE);
				}
				// DBNull and an absent value both come out as an empty string.
				if (mApprovalDate != null && mApprovalDate != DBNull.Value)
				{
					return Format.DateToStringShortSafe(mApprovalDate);
				}
				return string.Empty;
			}
			set
			{
				SaveProperty("APPRDATE", value, isrFolder.PROPERTYVALUETYPE_DATE);
			}
		}

		public object IdApprovalAuthority
		{
			get
			{
				return GetMyProperty("APPRAUTHORITY", isrFolder.PROPERTYVALUETYPE_LONG);
			}
			set
			{
				SaveProperty("APPRAUTHORITY", value, isrFolder.PROPERTYVALUETYPE_LONG);
				// Every assignment stamps the change time, even when the same authority is saved
				// again.
				SaveProperty("APPRAUTHCHANGED", DateTime.Now, isrFolder.PROPERTYVALUETYPE_DATE);
			}
		}

		public object IdApprovalAuthorityLastStep
		{
			get
			{
				// Falls back to the current approval authority when no last-step authority has
				// been stored.
				return GetMyProperty("APPRAUTHSTEP", isrFolder.PROPERTYVALUETYPE_LONG) ?? IdApprovalAuthority;
			}
			set
			{
				SaveProperty("APPRAUTHSTEP", value, isrFolder.PROPERTYVALUETYPE_LONG);
			}
		}

		public DateTime? ApprovalAuthorityChanged
		{
			get
			{
				// If the stored value cannot be converted to a date, null is returned instead of
				// an exception.
				try
				{
					return Convert.ToDateTime(GetMyProperty("APPRAUTHCHANGED", isrFolder.PROPERTYVALUETYPE_DATE));
				}
				catch (Exception)
				{
					return null;
				}
			}
		}

		public string ApprovalAuthorityName
		{
			get
			{
				string result = string.Empty;
				try
				{
					// Lookup failures are logged, and an empty name is returned rather than an
					// exception.
					result = Lib.GetListItemName(DB, "C_AUTHORITY_CC", Convert.ToInt64(IdApprovalAuthority), mLanguage);
				}
				catch (Exception exception)
				{
					log.Error(exception);
				}
				return result;
			}
		}

		public long LatestIdApprovalProcedure
		{
			get
			{
				// These values are cached for the object's lifetime. A procedure created later
				// through this same instance is not picked up by properties already read.
				if (!mLatestIdApprovalProcedure.HasValue)
				{
					mLatestIdApprovalProcedure = GetLatestIdMainApprovalProcedure(DB, ID);
				}
				return mLatestIdApprovalProcedure.Value;
			}
		}

		public bool IsLC
		{
			get
			{
				if (!mIsLC.HasValue)
				{
					mIsLC = IsProcedureLargeCorporate(DB, LatestIdApprovalProcedure);
				}
				return mIsLC.Value;
			}
		}

		public String RegionIndustry
		{
			get
			{
				// A null or empty result is looked up again on every read.
				if(string.IsNullOrEmpty(mRegionIndustry))
					mRegionIndustry = GetProcedureRegionIndustry(DB, LatestIdApprovalProcedure);
				return mRegionIndustry;
			}
		}

		public bool IsSimple
		{
			get
			{
				if (!mIsSimple.HasValue)
				{
					mIsSimple = isrStandpoint.LoadIsSimple(DB, GetFolderDocumentId(DB, ID, false, "C_STAP/001"));
				}
				return mIsSimple.Value;
			}
		}

		public string ApprovalAuthorityCode
		{
			get
			{
				string result = string.Empty;
				try
				{
					result = Lib.GetListItemCode(DB, "C_AUTHORITY_CC", Convert.ToInt64(IdApprovalAuthority), mLanguage);
				}
				catch (Exception exception)
				{
					log.Error(exception);
				}
				return result;
			}
		}

		public bool AdHocRecount
        {
			get
            {
				var value = GetMyProperty("AdHocRecount", isrFolder.PROPERTYVALUETYPE_BOOLCHAR);
				// Only an exact "Y" counts as true. Null, DBNull and any other text read as false.
				return value != null && ((value != DBNull.Value) && (value.ToString() == "Y"));
			}
            set
            {
				SaveProperty("AdHocRecount", value ? "Y" : "N", isrFolder.PROPERTYVALUETYPE_BOOLCHAR);
            }
        }

		public DateTime LastRecountAt
        {
			get
            {
				// With no stored value this yields DateTime.MinValue, which makes any rate change
				// since then count toward NeedsRecount.
				return Convert.ToDateTime(GetMyProperty("LAST_CURRENCY_RECOUNT", isrFolder.PROPERTYVALUETYPE_DATE));
			}
			set
            {
				SaveProperty("LAST_CURRENCY_RECOUNT", value, isrFolder.PROPERTYVALUETYPE_DATE);
			}
        }

		public bool NeedsRecount
        {
			get
            {
				// The check runs inside the folder cache's currency-rate gate, keyed by folder ID.
				// A recount is needed only while the folder is INPROCESS and its latest main
				// approval procedure is not yet approved, and then only if an ad hoc recount was
				// requested or the EUR or USD rate moved since LastRecountAt.
				return AppFolderCache.CanFolderUpdateOnCurrencyRateChange(ID, () =>
				{
					return this.StateCode == "INPROCESS"
					&& !IsMainApprovalProcedureApproved(this.DB, GetLatestIdMainApprovalProcedure(this.DB, ID))
					&& (this.AdHocRecount || CurrencyRate.AreCurrencyRateEurOrUsdChanged(this.DB, this.LastRecountAt, DateTime.Now, ExistUSDLimit())); 
				});				
            }
        }

		public bool GenerateDealingTasks
		{
			get
			{
				// When the property is missing it defaults to "N", meaning false.
				object result = GetMyProperty("GENERATEDEALING", isrFolder.PROPERTYVALUETYPE_BOOLCHAR) ?? "N";
				return result.ToString() == "Y";
			}
			set
			{
				SaveProperty("GENERATEDEALING", value ? "Y" : "N", isrFolder.PROPERTYVALUETYPE_BOOLCHAR);
			}
		}

		public isrEssApprovalFolder(DBLib aDb, DBLib aWfDb, string aLanguage)
			: base(aDb, aWfDb)
		{
			mLanguage = aLanguage;
			// The new-instance constructor prepares an empty data row so that Save can insert it.
			// The ID-based constructor loads an existing folder instead.
			createNewDsRow();
		}

		public isrEssApprovalFolder(DBLib aDb, DBLib aWfDb, long aId, string aLanguage)
			: base(aDb, aWfDb, aId)
		{
			this.mLanguage = aLanguage;
		}

		/// <summary>
		/// Creates the folder, its partner and its first approval procedure as one unit. The new
		/// procedure's ID is returned through aIdApprProc, and the folder ID is the return value.
		/// </summary>
		public long Create(long aIdPartner, string aProcessTemplateCode, long aIdUser, string aUser, out long aIdApprProc)
		{
			bool transactionStarted = DB.BeginTransaction();

			try
			{
				Save(aIdUser, aUser);
				AddPartner(aIdPartner, aUser);
				// This seeds the recount baseline, so currency-rate changes are measured from the
				// moment the folder is created.
				LastRecountAt = DateTime.Now;
				aIdApprProc = CreateProcedure(DB, mWfDB, mID, aIdPartner, aProcessTemplateCode, aIdUser, aUser);
				// The folder is flagged as first in business only after the procedure exists. It
				// is part of the same transaction as the rest of creation.
				SetFolderFirstInBusiness(DB, mID, true);

				//vytvoreni PZ
				var idCollateralSheet = GetFolderDocumentId(DB, mID, false, "C_OLI/001");

				// The collateral sheet document must already be attached to the folder at this
				// point, because its ID is looked up from the folder.
				isrCollateralSheetNew.SetNewCollSheet(DB, idCollateralSheet);

				if (transactionStarted)
				{
					DB.CommitTransaction();
				}
				return mID;
			}
			catch (Exception exception)
			{
				log.Error(exception);
				if (transactionStarted)
				{
					// Rollback failures are logged and swallowed, so the original exception is the
					// one rethrown.
					try
					{
						DB.RollbackTransaction();
					}
					catch (Exception exception2)
					{
						log.Error(exception2);
					}
				}
				// aIdApprProc is never assigned on this path, which is legal only because the
				// method exits by throwing.
				throw;
			}
		}

		/// <summary>
		/// Returns false without changing anything if the partner is shared: either it draws a
		/// limit together with other partners, or it holds a current track record together with
		/// another partner. Otherwise it cancels the partner's track records and removes its limits
		/// in one transaction.
		/// </summary>
		public bool RemovePartnerSubFolder(long aIdPartner, long aIdUser, string aUser, DateTime aDateForRate)
		{
			string sqlString = @"SELECT DI.IDDOCUMENTITEM 
								  FROM RM_DOCINFOLDER DIF 
								  JOIN RM_DOCUMENT D ON (D.IDDOCUMENT = DIF.IDDOCUMENT) 
								  JOIN RM_DOCUMENTTYPE DT ON (D.IDDOCUMENTTYPE = DT.IDDOCUMENTTYPE) 
								  JOIN RM_DOCUMENTSTATETYPE DST ON (D.IDDOCUMENTSTATETYPE = DST.IDDOCUMENTSTATETYPE) 
								  JOIN RM_DOCUMENTITEM DI ON (DI.IDDOCUMENT = D.IDDOCUMENT) 
								  JOIN RM_DOCUMENTITEMSTATETYPE DIST ON (DIST.IDDOCUMENTITEMSTATETYPE = DI.IDDOCUMENTITEMSTATETYPE) 
								  JOIN RM_DOCUMENTITEMTYPE DIT ON(DIT.IDDOCUMENTITEMTYPE = DI.IDDOCUMENTITEMTYPE) 
								  JOIN ID_CORPLIMITPROPERTY CP ON(CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) 
								  JOIN RM_CURRENCY C ON (C.IDCURRENCY = CP.IDLIMITCURRENCY) 
								  JOIN RM_LIST P ON (P.IDLIST = CP.IDPRODUCT) 
								  WHERE DIF.IDFOLDER = @IDF AND DT.CODE = 'C_OLI/001' AND DST.CODE <> 'CANCELED' AND DIST.CODE <> 'CANCELED' 
								  AND DIT.CODE IN ('C_LIM', 'C_NWULIM')";
			ParameterCollection pc = new ParameterCollection(this.DB);
			pc.AddLong("IDF", this.ID);
			var dt = new DataTable();
			DB.FillDataTable(dt, sqlString, pc);
			ArrayList limits = new ArrayList();
			foreach (DataRow dr in dt.Rows)
			{
				var currentDt = isrLimit.GetLimitDrawedPartners(DB, mWfDB, Convert.ToInt64(dr["IDDOCUMENTITEM"]), mLanguage);
				// A limit counts as the partner's only when the partner appears exactly once among
				// the limit's drawing partners.
				if (currentDt.Select(@"IDPARTNER = " + aIdPartner).Count() == 1)
				{
					// If the partner shares even one limit, the whole removal is refused. Limits
					// collected so far are dropped without any change to the database.
					if (currentDt.Rows.Count > 1)
					{
						return false;
					}
					limits.Add(dr["IDDOCUMENTITEM"]);
				}
			}

			sqlString = @"SELECT COUNT(1) 
						   FROM RM_DOCINFOLDER DIF 
						   JOIN RM_DOCUMENT D ON (D.IDDOCUMENT = DIF.IDDOCUMENT) 
						   JOIN RM_DOCUMENTTYPE DT ON (D.IDDOCUMENTTYPE = DT.IDDOCUMENTTYPE) 
						   JOIN RM_DOCUMENTSTATETYPE DST ON (D.IDDOCUMENTSTATETYPE = DST.IDDOCUMENTSTATETYPE) 
						   JOIN RM_DOCUMENTITEM DI ON (DI.IDDOCUMENT = D.IDDOCUMENT) 
						   JOIN RM_DOCUMENTITEMSTATETYPE DIST ON (DIST.IDDOCUMENTITEMSTATETYPE = DI.IDDOCUMENTITEMSTATETYPE) 
						   JOIN RM_DOCITEMPARTNER DIP ON (DIP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) 
						   WHERE DIF.IDFOLDER = @IDF AND DT.CODE = 'C_HTR/001' AND DST.CODE <> 'CANCELED' AND DIST.CODE <> 'CANCELED' 
						   AND @NOW BETWEEN DIP.VALIDFROM AND DIP.VALIDTO AND DIP.IDPARTNER = @IDP 
						   AND (SELECT COUNT(DIPA.IDPARTNER) FROM RM_DOCITEMPARTNER DIPA WHERE DIPA.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) > 1";
			pc = new ParameterCollection(this.DB);
			pc.AddLong("IDF", this.ID);
			pc.AddLong("IDP", aIdPartner);
			pc.AddDateTime("NOW", DateTime.Now);
			// This runs before the transaction starts, so a refusal leaves no partial edits
			// behind.
			if (DB.GetLongResult(sqlString, pc) > 0)
			{
				return false;
			}

			// BeginTransaction reports whether this call opened the transaction. Commit and
			// rollback happen only then, so an outer transaction keeps control of its own scope.
			bool transactionStarted = DB.BeginTransaction();
			try
            {
				// The partner is marked as not financed first, then its current track records are
				// cancelled and its limits removed. Any failure rolls all three back together.
				EditLMGroupMemberFinanced(DB, ID, aIdPartner, false, aIdUser, aUser);
				sqlString = @"SELECT DI.IDDOCUMENTITEM 
								FROM RM_DOCINFOLDER DIF 
								JOIN RM_DOCUMENT D ON (D.IDDOCUMENT = DIF.IDDOCUMENT) 
								JOIN RM_DOCUMENTTYPE DT ON (D.IDDOCUMENTTYPE = DT.IDDOCUMENTTYPE) 
								JOIN RM_DOCUMENTSTATETYPE DST ON (D.IDDOCUMENTSTATETYPE = DST.IDDOCUMENTSTATETYPE) 
								JOIN RM_DOCUMENTITEM DI ON (DI.IDDOCUMENT = D.IDDOCUMENT) 
								JOIN RM_DOCUMENTITEMSTATETYPE DIST ON (DIST.IDDOCUMENTITEMSTATETYPE = DI.IDDOCUMENTITEMSTATETYPE) 
								JOIN RM_DOCITEMPARTNER DIP ON (DIP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) 
								WHERE DIF.IDFOLDER = @IDF AND DT.CODE = 'C_HTR/001' AND DST.CODE <> 'CANCELED' AND DIST.CODE <> 'CANCELED' 
								AND @NOW BETWEEN DIP.VALIDFROM AND DIP.VALIDTO AND DIP.IDPARTNER = @IDP";

				pc = new ParameterCollection(this.DB);
				pc.AddLong("IDF", this.ID);
				pc.AddLong("IDP", aIdPartner);
				pc.AddDateTime("NOW", DateTime.Now);
				dt = new DataTable();
				DB.FillDataTable(dt, sqlString, pc);

				foreach(DataRow dr in dt.Rows)
                {
					isrTrackRecordItem tr = new isrTrackRecordItem(DB, Convert.ToInt64(dr["IDDOCUMENTITEM"]));
					// Track records are cancelled under the current session user, not under
					// aIdUser/aUser.
					tr.SetDocItemState("CANCELED", UserIdentity.Current.IdUser, UserIdentity.Current.ShortName, true);
				}

				// Only the limits collected above are removed, meaning the non-canceled C_LIM and
				// C_NWULIM items drawn by this partner alone.
				isrLimit.RemoveLimits(DB, mWfDB, ID, limits, aIdUser, aUser, mLanguage, aDateForRate);
				if (transactionStarted)
				{
					DB.CommitTransaction();
				}
				return true;
            }
            catch (Exception exception)
            {
				log.Error(exception);
				if (transactionStarted)
				{
					DB.RollbackTransaction();
				}
				// The rollback here has no inner try, unlike Create. A failing rollback would
				// replace the original exception, although the original is already logged.
				throw;
            }
		}

		public bool CanEditTrackRecords(long aIdUser)
		{
			if (!CanEditFolderDocuments(aIdUser))
			{
				return false;
			}
			long idDocument = GetFolderDocumentId(DB, ID, false, "C_HTR/001");
			return isrDocument.GetDocumentState(DB, idDocument) == "INPROCESS";
		}

		public bool CanEditInfos(long aIdUser)
		{
			if (!CanEditFolderDocuments(aIdUser))
			{
				return false;
			}
			long idDocument = GetFolderDocumentId(DB, ID, false, "C_HTR/001");
			return isrDocument.GetDocumentState(DB, idDocument) == "INPROCESS";
		}

		public bool CanEditAttachments(long aIdUser)
		{
			if (!CanEditFolderDocuments(aIdUser))
			{
				return false;
			}
			long idDocument = GetFolderDocumentId(DB, ID, false, "C_ATTA/001");
			return isrDocument.GetDocumentState(DB, idDocument) == "INPROCESS";
		}

		public bool CanAddStandpoint(long aIdUser)
		{
			if (!CanEditFolder(aIdUser))
			{
				return false;
			}
			long idDocument = GetFolderDocumentId(DB, ID, false, "C_STAP/001");
			return !isrStandpoint.ExistStandpointInCurrentStep(DB, mWfDB, idDocument);
		}

		public bool CanChangeApprovalAuthority(long aIdUser)
		{
			if (!CanEditFolder(aIdUser))
			{
				return false;
			}
			string activeStepTemplateCode = GetActiveStepTemplateCode(DB, mWfDB, mID);
			// The approval authority may be changed only in the AM, LPAM and superior-AM steps, or
			// in the risk L1–L3 and CC steps. Old-style and sales step codes are excluded.
			if ((((activeStepTemplateCode != STEPTEMPLATECODE_AM
				&& activeStepTemplateCode != STEPTEMPLATECODE_LPAM
				&& activeStepTemplateCode != STEPTEMPLATECODE_NADRIZENY_AM)
				&& (activeStepTemplateCode != STEPTEMPLATECODE_RISK_L1))
				&& (activeStepTemplateCode != STEPTEMPLATECODE_RISK_L2)
				&& (activeStepTemplateCode != STEPTEMPLATECODE_RISK_L3))
				&& (activeStepTemplateCode != STEPTEMPLATECODE_CC))
			{
				return false;
			}
			long idDocument = GetFolderDocumentId(DB, ID, false, "C_APPATR/001");
			return isrDocument.GetDocumentState(DB, idDocument) == "INPROCESS";
		}

		public bool CanReopenFolder(long aIdUser)
		{
			if (StateCode != "CLOSED")
			{
				return false;
			}
			long idSalesOwner = GetLastFolderSalesOwner(mDB, mWfDB, this.ID);
			// Either the folder author or the last sales owner may reopen, and so may anyone in
			// the same team as either of them. Reopening is possible only from CLOSED.
			return IdFolderAuthor == aIdUser || RM.UserDb.IsUsersInSameTeam(DB, aIdUser, IdFolderAuthor) || idSalesOwner == aIdUser || RM.UserDb.IsUsersInSameTeam(DB, aIdUser, idSalesOwner);
		}

		public bool CanCancelFolder(long aIdUser)
		{
			if (StateCode == "CANCELED")
			{
				return false;
			}

			// The query counts folder users who are either the caller or a current member of the
			// caller's ESS_TEAM and of the AM or AM_LC group. Every membership is checked against
			// the current validity window.
			mSqlString = @"SELECT COUNT(1) FROM RM_FOLDERUSER WHERE IDFOLDER = @IDF AND (IDUSER = @IDU OR IDUSER IN (SELECT IDUSER FROM RM_USERINGROUP WHERE IDUSER IN (SELECT IDUSER FROM RM_USERINGROUP WHERE IDUSERGROUP IN (SELECT UG.IDUSERGROUP FROM RM_USERGROUP UG JOIN RM_USERGROUPTYPE UGT ON (UGT.IDUSERGROUPTYPE = UG.IDUSERGROUPTYPE) JOIN RM_USERINGROUP UIG ON (UIG.IDUSERGROUP = UG.IDUSERGROUP) WHERE @NOW BETWEEN UIG.VALIDFROM AND UIG.VALIDTO AND UGT.CODE = 'ESS_TEAM' AND UIG.IDUSER = @IDU) AND @NOW BETWEEN VALIDFROM AND VALIDTO) AND IDUSERGROUP IN (@IDUG, @IDUG_LC)) AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
			if (RM.UserDb.IsUserInGroup(DB, aIdUser, USERROLE_ESS_CORP_AM) || RM.UserDb.IsUserInGroup(DB, aIdUser, USERROLE_ESS_CORP_AM_LC))
            {
				ParameterCollection pc = new ParameterCollection(DB);
				pc.AddLong("IDF", ID);
				pc.AddLong("IDU", aIdUser);
				pc.AddLong("IDUG", (long)RM.User.enmUserGroups.ESS_CORP_AM);
				pc.AddLong("IDUG_LC", (long)RM.User.enmUserGroups.ESS_CORP_AM_LC);
				pc.AddDateTime("NOW", DateTime.Now);

				if (DB.GetLongResult(mSqlString, pc) > 0)
                {
					return true;
                }
			}

			// ADMIN may always cancel a folder that is not already canceled, even if the AM check
			// fails.
			return RM.UserDb.IsUserInGroup(DB, aIdUser, "ADMIN");
		}

		public bool CanOpenNewComment(long aIdUser)
        {
			// No one, not even audit, may comment while the first approval procedure is still in
			// process.
			if (IsFirstApprovalProcedureInprocess(DB, ID))
            {
				return false;
            }

			if (RM.UserDb.IsUserInGroup(DB, aIdUser, (long)RM.User.enmUserGroups.ESS_CORP_AUDIT))
            {
				return true;
			}			

			// This restricts to folder users of type 2 and accepts both ESS_TEAM and ESS_CORP_TEAM
			// teams.
			mSqlString = @"SELECT COUNT(1) FROM RM_FOLDERUSER WHERE IDFOLDER = @IDF AND IDFOLDERUSERTYPE = 2 AND (IDUSER = @IDU OR IDUSER IN (SELECT IDUSER FROM RM_USERINGROUP WHERE IDUSER IN (SELECT IDUSER FROM RM_USERINGROUP WHERE IDUSERGROUP IN (SELECT UG.IDUSERGROUP FROM RM_USERGROUP UG JOIN RM_USERGROUPTYPE UGT ON (UGT.IDUSERGROUPTYPE = UG.IDUSERGROUPTYPE) JOIN RM_USERINGROUP UIG ON (UIG.IDUSERGROUP = UG.IDUSERGROUP) WHERE @NOW BETWEEN UIG.VALIDFROM AND UIG.VALIDTO AND UGT.CODE IN ('ESS_TEAM', 'ESS_CORP_TEAM') AND UIG.IDUSER = @IDU) AND @NOW BETWEEN VALIDFROM AND VALIDTO) AND IDUSERGROUP IN (@IDUG, @IDUG_LC)))";

			//AM mohou pridavat komentare v libovolnem stavu folderu mimo prvotni lvl1 skupiny
			if (RM.UserDb.IsUserInGroup(DB, aIdUser, USERROLE_ESS_CORP_AM) || RM.UserDb.IsUserInGroup(DB, aIdUser, USERROLE_ESS_CORP_AM_LC))
            {
				ParameterCollection pc = new ParameterCollection(DB);
				pc.AddLong("IDF", ID);
				pc.AddLong("IDU", aIdUser);
				pc.AddLong("IDUG", (long)RM.User.enmUserGroups.ESS_CORP_AM);
				pc.AddLong("IDUG_LC", (long)RM.User.enmUserGroups.ESS_CORP_AM_LC);
				pc.AddDateTime("NOW", DateTime.Now);

				if (DB.GetLongResult(mSqlString, pc) > 0)
                {
					return true;
                }
            }

			//Sales 3 mohou pridavat komentare v libovolnem stavu folderu mimo prvotni lvl1 skupiny
			if (RM.UserDb.IsUserInGroup(DB, aIdUser, (long)RM.User.enmUserGroups.ESS_CORP_SALES_L3))
            {
				ParameterCollection pc = new ParameterCollection(DB);
				pc.AddLong("IDF", ID);
				pc.AddLong("IDU", aIdUser);
				pc.AddLong("IDUG", (long)RM.User.enmUserGroups.ESS_CORP_SALES_L3);
				// Sales L3 has no LC group, so IDUG_LC is bound to null. The IN list then matches
				// only IDUG.
				pc.Add("IDUG_LC", null);
				pc.AddDateTime("NOW", DateTime.Now);

				if (DB.GetLongResult(mSqlString, pc) > 0)
				{
					return true;
				}
			}

			return false;
		}

		public bool ExistAnyCommitedLimit()
        {
			// Folder IDs are concatenated into the SQL text. The list must be non-empty, or the IN
			// clause becomes invalid.
			mSqlString = @"SELECT COUNT(1) FROM RM_FOLDERUSER WHERE IDFOLDER IN (" + String.Join(",", GetFolderIds()) + ") AND IDFOLDERUSERTYPE = 4 AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			ParameterCollection pc = new ParameterCollection(DB);
			pc.AddDateTime("NOW", DateTime.Now);

			return DB.GetLongResult(mSqlString, pc) > 0;								
        }

		public bool ExistAnyLimitWoRequest()
        {
			// This counts non-canceled limits of the folder's C_OLI/001 document that have no
			// currently valid request description.
			mSqlString = @"SELECT COUNT(1) 
							FROM ID_CORPLIMITPROPERTY CP 
							JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENTITEM = CP.IDDOCUMENTITEM
							WHERE DI.IDDOCUMENT = @IDDOC
							AND DI.IDDOCUMENTITEMSTATETYPE <> 4
							AND 0 = (SELECT COUNT(1) FROM ID_REQUESTDESCRIPTION WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
			ParameterCollection pc = new ParameterCollection(DB);
			pc.AddLong("IDDOC", GetFolderDocumentId(DB, this.ID, false, "C_OLI/001"));
			pc.AddDateTime("NOW", DateTime.Now);

			return DB.GetLongResult(mSqlString, pc) > 0;
		}

		#region Private

		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
		private object mApprovalDate;
		private long? mLatestIdApprovalProcedure;
		private bool? mIsLC;
		private String mRegionIndustry;
		private bool? mIsSimple;
		private string mLanguage;
		#endregion
	}
}
