/*
 * Keeps one corporate credit-analysis folder in the workflow system: it reads the folder's
 * properties, fixed documents and linked CT folder from the main database, and writes property
 * changes back as folder properties. The instance path is construct, then Load (which fills the
 * borrower, document ids, CT link and properties), then getters and Save, with the action and
 * state methods reading the fields Load set. Links to CT folders are time-bounded
 * RM_FOLDERRELATIONSHIP rows, with the analysis folder in IDFOLDER2 and the CT folder in
 * IDFOLDER1. Static helpers create the approval procedure, decide which user actions a step
 * allows, list analyses per partner or envelope, reassign role users and move the workflow between
 * steps. Several of them span both the main and the workflow database.
 */
using System;
using System.Data;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using log4net;
using cz.belletix.db;
using cz.belletix.workflow.workflowbase;
using cz.belletix.isor.Utils;

using RB.Isor.Common.Services;
using RB.Isor.CreditAnalysis.Bll;

namespace cz.belletix.ISRCorporateBase
{
	/// <summary>
	/// Holds per-folder state: the main borrower id, the ids of the folder's fixed documents, the
	/// CT folder data picked by LoadRelatedCT, and the properties read in Load. Instance methods
	/// work from these fields, so they reflect the last Load or LoadFolderDocumentIds call and not
	/// later changes made elsewhere in the database.
	/// </summary>
	public class isrRcbAnalysisFolder : isrFolder
	{
		public const string PROCESSTEMPLATECODE = "PRTE/0002";
		/// <summary>
		/// User group ids for the AM, ANA and admin roles. The same numbers are stored as
		/// RM_FOLDERROLEUSER.IDUSERGROUP and are passed to IsUserInGroup, so one constant serves as
		/// both the folder role and the group a user must belong to.
		/// </summary>
		public const long USERROLE_AM			= 21001;
		public const long USERROLE_ANA			= 21002;
		public const long USERROLE_ADMIN		= 21003;
		/// <summary>
		/// Values of the ANALYSISPROCESS property. Load falls back to PROC_TYPE_LARGECORPORATE when
		/// reading the property fails, and the envelope queries below keep only folders whose
		/// ANALYSISPROCESS string is the same literal 'CORPORATE'.
		/// </summary>
		public const string PROC_TYPE_LARGECORPORATE = "CORPORATE";
		public const string PROC_TYPE_SPECIAL	= "SPECIAL";

		/// <summary>
		/// Property codes shared by Load and Save. If one of them is renamed, values stored under
		/// the old code are no longer read back.
		/// </summary>
		protected const string IsGccPropertyCode = "AN_IS_GCC";
		protected const string GccIdPropertyCode = "AN_GCC_ID";
		protected const string ProcessChangedPropertyCode = "AN_PROCESS_CHANGED";
		protected const string ProcessChangedIdPropertyCode = "AN_PROCESS_CHANGED_ID";

		/// <summary>
		/// After Load, the flag fields hold 'N' and the id fields hold null when the property is
		/// absent.
		/// </summary>
		private string mIsGcc;
		private long? mGccId;
		private string mProcessChanged;
		private long? mProcessChangedId;

		private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

		private string mAnalysisType;
		private string mAnalysisProcess;
		private long mIdPartner;

		/// <summary>
		/// Document ids filled by LoadFolderDocumentIds. They stay 0 on an object built with the
		/// first constructor, except mIdCAExtDoc, which Create sets.
		/// </summary>
		private long mIdBackpapersDoc;
		private long mIdBackpapersFilesDoc;
		private long mIdStandpointsDoc;
		private long mIdNotesDoc;
		private long mIdQuestionsDoc;
		private long mIdAnalysisDoc;
		private long mIdCAExtDoc;
		/// <summary>
		/// Data of the related CT folder, copied from the first row that LoadRelatedCT finds. These
		/// fields keep their previous values when no relationship row exists or the query throws.
		/// </summary>
		private long mIdFolderCreditTool;
		private long mLastRelatedIdDocumentCT;
		private string mCreditToolCode;
		private string mCreditToolState;

		/// <summary>
		/// Type codes and the view page this folder kind reports to its isrFolder base.
		/// </summary>
		protected override string FolderTypeCodePrefix {
			get { return "BF"; }
		}
		protected override string FolderTypeCode {
			get { return "ANALYSISFILE_CORP"; }
		}
		public	override string	FolderPageUrl {
			get { return "RcbCorp/AnalysisFolderView.ascx"; }
		}
		public	override string		FolderSubsystem {
			get { return "RCB";	}
		}

		public string IsGcc {
			get { return mIsGcc; }
			set { mIsGcc = value; }
		}
		public long? GccId {
			get { return mGccId; }
			set { mGccId = value; }
		}
		public string ProcessChanged {
			get { return mProcessChanged; }
			set { mProcessChanged = value; }
		}
		public long? ProcessChangedId {
			get { return mProcessChangedId; }
			set { mProcessChangedId = value; }
		}

		public string AnalysisType {
			get { return mAnalysisType; }
			set { mAnalysisType = value; }
		}

		public string AnalysisProcess {
			get { return mAnalysisProcess; }
			set { mAnalysisProcess = value; }
		}

		public long IdPartner {
			get { return mIdPartner; }
			set { mIdPartner = value; }
		}

		public long IdBackpapersDoc {
			get { return mIdBackpapersDoc;	}
		}
		public long IdBackpapersFilesDoc {
			get { return mIdBackpapersFilesDoc; }
		}
		public long IdStandpointsDoc {
			get { return mIdStandpointsDoc;	}
		}
		public long IdNotesDoc {
			get { return mIdNotesDoc; }
		}
		public long IdQuestionsDoc {
			get { return mIdQuestionsDoc; }
		}
		public long IdAnalysisDoc {
			get { return mIdAnalysisDoc; }
		}
		public long IdCAExtDoc {
			get { return mIdCAExtDoc; }
		}
		public long IdFolderCreditTool {
			get { return mIdFolderCreditTool;}
		}
		public long LastRelatedIdDocumentCT {
			get { return mLastRelatedIdDocumentCT;	}
		}
		public string CreditToolCode {
			get { return mCreditToolCode; }
		}
		public string CreditToolState {
			get { return mCreditToolState; }
		}

		/// <summary>
		/// For a new, unsaved folder: createNewDsRow runs before any Save. No property or document
		/// id is loaded here.
		/// </summary>
		public isrRcbAnalysisFolder(DBLib aDb, DBLib aWfDb) : base(aDb, aWfDb) 
		{
			createNewDsRow();
		}

		/// <summary>
		/// For an existing folder: the body adds nothing, so the fields of this class are filled
		/// only through Load.
		/// </summary>
		public isrRcbAnalysisFolder(DBLib aDb, DBLib aWfDb, long aId) : base(aDb, aWfDb, aId) 
		{

		}

		/// <summary>
		/// The extra loading runs only when base.Load succeeds. It needs mID, which base.Load has
		/// set, because every helper called here queries by it.
		/// </summary>
		public override bool Load(long aId)
		{
			bool result = base.Load(aId);
			if (result) {
				// The borrower id comes from the folder's main-borrower link, not from a stored
				// property, so Save never writes it back.
				mIdPartner		= isrFolder.GetFolderMainBorrower(DB, mID);
				LoadFolderDocumentIds();
				LoadRelatedCT();
				// A missing ANALYSISPROCESS value, or a failed read, ends in the catch block, so
				// the process always gets a value and defaults to CORPORATE.
				try
				{
					mAnalysisProcess = GetMyProperty("ANALYSISPROCESS", PROPERTYVALUETYPE_STRING).ToString();
				}
				catch
				{
					mAnalysisProcess = PROC_TYPE_LARGECORPORATE;
				}

				// ANALYSISTYPE keeps its earlier value when absent, which is null on a fresh
				// object. GetAnalysisBackpapers then treats the folder as REVIEW.
				object property = GetMyProperty("ANALYSISTYPE",PROPERTYVALUETYPE_STRING);
				if (property != null)
					mAnalysisType = property.ToString();

				// Absent flags default to "N" and absent ids to null. Save then writes these
				// defaults back, so the first Save after Load creates the properties.
				property = GetMyProperty(IsGccPropertyCode, PROPERTYVALUETYPE_BOOLCHAR);
				mIsGcc = (property == null) ? ("N") : (property.ToString());
				property = GetMyProperty(GccIdPropertyCode, PROPERTYVALUETYPE_LONG);
				// Convert.ToInt64 accepts the stored value whatever its numeric type. For example,
				// a stored decimal 42 becomes 42L.
				mGccId = (property == null) ? ((long?) null) : (Convert.ToInt64(property));
				property = GetMyProperty(ProcessChangedPropertyCode, PROPERTYVALUETYPE_BOOLCHAR);
				mProcessChanged = (property == null) ? ("N") : (property.ToString());
				property = GetMyProperty(ProcessChangedIdPropertyCode, PROPERTYVALUETYPE_LONG);
				mProcessChangedId = (property == null) ? ((long?) null) : (Convert.ToInt64(property));
			}
			return result;
		}

		/// <summary>
		/// Looks up each fixed document of the folder by its document type code.
		/// OpenDocumentForEdit calls this again after cloning, so the ids are re-read after the
		/// folder's documents change.
		/// </summary>
		private void LoadFolderDocumentIds() {
			mIdBackpapersDoc    = isrFolder.GetFolderDocumentId(DB, mID, false, "C_BACK/001");
			mIdBackpapersFilesDoc = isrFolder.GetFolderDocumentId(DB, mID, false, "C_BACF/001");
			mIdStandpointsDoc   = isrFolder.GetFolderDocumentId(DB, mID, false, "C_STAP/001");
			mIdNotesDoc			= isrFolder.GetFolderDocumentId(DB, mID, false, "C_NOTE/001");
			mIdQuestionsDoc     = isrFolder.GetFolderDocumentId(DB, mID, false, "C_QUEST/001");
			mIdAnalysisDoc      = isrFolder.GetFolderDocumentId(DB, mID, false, "C_ANAL/001");
			mIdCAExtDoc			= isrFolder.GetFolderDocumentId(DB, mID, false, "C_CAEXT/001");
		}

		/// <summary>
		/// Finds the CT folder in two stages. First it looks for a link valid now, newest VALIDFROM
		/// first. If there is none, it takes any link for this folder, latest VALIDTO first, so a
		/// CT whose link has already ended is still reported. Only row 0 of each query is used.
		/// </summary>
		private void LoadRelatedCT() {
			try
			{
				// The analysis folder is matched on IDFOLDER2 and the CT folder comes from
				// IDFOLDER1, the same orientation SaveRelationCT inserts.
				mSqlString = @"SELECT F.IDFOLDER, F.CODE, FST.NAME STATE, FS.IDDOCUMENT
								FROM RM_FOLDERRELATIONSHIP FS
								JOIN RM_FOLDER F ON F.IDFOLDER = FS.IDFOLDER1
								JOIN RM_FOLDERSTATETYPE FST ON FST.IDFOLDERSTATETYPE = F.IDFOLDERSTATETYPE
								WHERE FS.IDFOLDER2 = @ID AND @NOW BETWEEN FS.VALIDFROM AND FS.VALIDTO
								order by FS.VALIDFROM desc";

				ParameterCollection pms = new ParameterCollection(DB);
				pms.AddLong("ID",mID);
				pms.AddDateTime("NOW",DateTime.Now);

				DataTable dt = new DataTable();
				DB.FillDataTable(dt, mSqlString, pms);

				
				if (dt.Rows.Count > 0) {
					mIdFolderCreditTool		 = Convert.ToInt64(dt.Rows[0]["IDFOLDER"]);
					mCreditToolCode			 = dt.Rows[0]["CODE"].ToString();
					mCreditToolState		 = dt.Rows[0]["STATE"].ToString();
					// A null IDDOCUMENT makes Convert.ToInt64 throw after the three fields above
					// are already set. The catch below then keeps them, and only this field is
					// left unchanged.
					mLastRelatedIdDocumentCT = Convert.ToInt64(dt.Rows[0]["IDDOCUMENT"]);
				}
				else {
					mSqlString = @"SELECT F.IDFOLDER, F.CODE, FST.NAME STATE, FS.IDDOCUMENT
									FROM RM_FOLDERRELATIONSHIP FS
									JOIN RM_FOLDER F ON F.IDFOLDER = FS.IDFOLDER1
									JOIN RM_FOLDERSTATETYPE FST ON FST.IDFOLDERSTATETYPE = F.IDFOLDERSTATETYPE
									WHERE FS.IDFOLDER2 = @ID order by FS.VALIDTO desc";

					pms = new ParameterCollection(DB);
					pms.AddLong("ID",mID);
					dt = new DataTable();
					DB.FillDataTable(dt, mSqlString, pms);

					
					if (dt.Rows.Count > 0) {
						mIdFolderCreditTool		 = Convert.ToInt64(dt.Rows[0]["IDFOLDER"]);
						mCreditToolCode			 = dt.Rows[0]["CODE"].ToString();
						mCreditToolState		 = dt.Rows[0]["STATE"].ToString();
						mLastRelatedIdDocumentCT = Convert.ToInt64(dt.Rows[0]["IDDOCUMENT"]);
						
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// base.Save runs first, so the folder is persisted before the properties that belong to it
		/// are written. The method returns mID as it stands afterwards.
		/// </summary>
		public override long Save(long aIdUser, string aUser) {
			base.Save(aIdUser, aUser);

			SaveProperty("ANALYSISPROCESS", mAnalysisProcess, PROPERTYVALUETYPE_STRING);
			// An empty or null ANALYSISTYPE is not written, so a stored value is never overwritten
			// with an empty one from here.
			if (!String.IsNullOrEmpty(mAnalysisType))
				SaveProperty("ANALYSISTYPE", mAnalysisType, PROPERTYVALUETYPE_STRING);

			SaveProperty(IsGccPropertyCode, mIsGcc, PROPERTYVALUETYPE_BOOLCHAR);
			SaveProperty(GccIdPropertyCode, mGccId, PROPERTYVALUETYPE_LONG);
			SaveProperty(ProcessChangedPropertyCode, mProcessChanged, PROPERTYVALUETYPE_BOOLCHAR);
			SaveProperty(ProcessChangedIdPropertyCode, mProcessChangedId, PROPERTYVALUETYPE_LONG);

			return mID;
		}

		/// <summary>
		/// Links this folder (mID) to the given CT folder on the object's own connection.
		/// </summary>
		public void SaveRelationCT(long aIdFolderCT, string aUser) {
			SaveRelationCT(DB, ID, aIdFolderCT, aUser);
		}

		/// <summary>
		/// Inserts a new link of relationship type 5, valid from now to Lib.sMaxDate, with the CT
		/// folder in IDFOLDER1. It also records the CT folder's CREDITTOOL document id. Earlier
		/// links are not ended here; UpdateRelationCT ends the old link before calling this.
		/// </summary>
		public static void SaveRelationCT(DBLib db, long IdFolderAnalysis, long IdFolderCT, string aUser) {
			string sql = @"INSERT INTO RM_FOLDERRELATIONSHIP 
								(IDFOLDERRELATIONSHIP, IDFOLDER1, IDFOLDER2, IDDOCUMENT, IDFOLDERRELATIONSHIPTYPE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
								VALUES (RM_FOLDERRELATIONSHIP_SEQ.NEXTVAL, @IDFCT, @IDFAN, @IDDOC, 5, @NOW, @MAXDATE, @U, @NOW)";
				ParameterCollection pms = new ParameterCollection(db);
				pms.AddLong("IDFCT",IdFolderCT);
				pms.AddLong("IDFAN",IdFolderAnalysis);
				pms.AddLong("IDDOC",isrFolder.GetFolderDocumentId(db, IdFolderCT, false, "CREDITTOOL"));
				pms.AddDateTime("MAXDATE",Lib.sMaxDate);
				pms.AddString("U",aUser);
				pms.AddDateTime("NOW",DateTime.Now);
				db.ExecuteNonQuery(sql,pms);
		}

		/// <summary>
		/// Returns the CT folder id using the same two-stage lookup as LoadRelatedCT, without
		/// touching any field. long.MinValue means no link was found or a query threw, which is why
		/// every caller tests for an id greater than 0.
		/// </summary>
		public long GetRelatedCT() {
			try
			{
				mSqlString = "SELECT DISTINCT IDFOLDER1 FROM RM_FOLDERRELATIONSHIP WHERE IDFOLDER2 = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				ParameterCollection pms = new ParameterCollection(DB);
				pms.AddLong("ID",mID);
				pms.AddDateTime("NOW",DateTime.Now);
				long result = DB.GetLongResult(mSqlString, pms);
				if (result == long.MinValue) {
					// The fallback ignores validity. After CancelRelationCT has ended a link, it
					// still returns that CT folder, so Cancel, Close and the action checks keep
					// seeing it.
					mSqlString = "SELECT IDFOLDER1 FROM RM_FOLDERRELATIONSHIP WHERE IDFOLDER2 = @ID order by VALIDTO desc";
					pms = new ParameterCollection(DB);
					pms.AddLong("ID",mID);
					result = DB.GetLongResult(mSqlString, pms);
				}
				return result;
				
				
			}
			catch (Exception)
			{
				return long.MinValue;
			}
		}

		/// <summary>
		/// Does nothing when no CT is found. Otherwise it cancels the CT folder only; this folder's
		/// state is left unchanged.
		/// </summary>
		public void CancelRelatedCreditTool(long aIdUser, string aUser) {
			long idFolderCT = GetRelatedCT();
			if (idFolderCT > 0) {
				isrFolder.SetFolderState(DB, idFolderCT, "CANCELED", aIdUser, aUser, true);
			}
		}

		/// <summary>
		/// Like CancelRelatedCreditTool, but sets the CT folder to CLOSEWANA.
		/// </summary>
		public void CloseRelatedCreditTool(long aIdUser, string aUser) {
			long idFolderCT = GetRelatedCT();
			if (idFolderCT > 0) {
				isrFolder.SetFolderState(DB, idFolderCT, "CLOSEWANA", aIdUser, aUser, true);
			}
		}

		/// <summary>
		/// Moves this folder to REJECTEDTOCT and the CT folder to REJTOCOMP. Unlike
		/// RejectToReworkCT, it leaves the workflow step where it is, and it does nothing at all
		/// when no CT exists.
		/// </summary>
		public void RejectToCompleteWithCT(long userId, string user)
		{
			long idFolderCT = GetRelatedCT();
			if (idFolderCT > 0) {
				SetFolderState("REJECTEDTOCT",userId,user,true);
				isrFolder.SetFolderState(DB, idFolderCT, "REJTOCOMP", userId, user, true);				
			}
		}

		/// <summary>
		/// Moves the workflow back one step to the given owner, with no CT lookup and no state
		/// change on either folder.
		/// </summary>
		public void RejectToCompleteWithoutCT(long userId, string user, long idNextOwner)
		{
			MoveBackOnPreviousStep(idNextOwner, userId, user);
		}

		/// <summary>
		/// Applies three changes in order: this folder goes to REJECTEDTOCT, the CT folder to
		/// REJTOREVI, and the workflow moves back one step to idNextOwner. All three are skipped
		/// when no CT exists.
		/// </summary>
		public void RejectToReworkCT(long userId, string user, long idNextOwner)
		{
			long idFolderCT = GetRelatedCT();
			if (idFolderCT > 0) {
				SetFolderState("REJECTEDTOCT",userId,user,true);
				isrFolder.SetFolderState(DB, idFolderCT, "REJTOREVI", userId, user, true);
				MoveBackOnPreviousStep(idNextOwner, userId, user);				
			}
		}

		/*ZMENI V DB NAVAZANI MEZI ANALYZOU A UV*/
		public static void UpdateRelationCT(DBLib db, long OldIdFolderCT, long NewIdFolderCT, long IdAnalysisFolder, long IdUser, string UserName)
		{
			// Ends the link by setting VALIDTO to now on every row for the old CT/analysis pair,
			// then inserts a fresh link to the new CT. There is no transaction here, so the two
			// statements are atomic only inside a caller's transaction.
			string sql = @"update RM_FOLDERRELATIONSHIP set VALIDTO = @NOW, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW where IDFOLDER2 = @IDFAN and IDFOLDER1 = @IDFCT";
			ParameterCollection pms = new ParameterCollection(db);
			pms.AddLong("IDFCT",OldIdFolderCT);
			pms.AddLong("IDFAN",IdAnalysisFolder);			
			pms.AddDateTime("NOW",DateTime.Now);
			pms.AddString("U",UserName);
			db.ExecuteNonQuery(sql,pms);
			SaveRelationCT(db, IdAnalysisFolder, NewIdFolderCT, UserName);
		}

		public static void CancelRelationCT(DBLib db, long IdFolderAN, long IdFolderCT, long IdUser, string UserName)
		{
			// Ends the link without replacing it. After this, GetRelatedCT's first query finds
			// nothing, but its fallback still returns this CT folder.
			string sql = @"update RM_FOLDERRELATIONSHIP set VALIDTO = @NOW, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW where IDFOLDER2 = @IDFAN and IDFOLDER1 = @IDFCT";
			ParameterCollection pms = new ParameterCollection(db);
			pms.AddLong("IDFCT",IdFolderCT);
			pms.AddLong("IDFAN",IdFolderAN);			
			pms.AddDateTime("NOW",DateTime.Now);
			pms.AddString("U",UserName);
			db.ExecuteNonQuery(sql,pms);
		}

		public DataTable GetAnalysisBackpapers()
		{
			DataTable result = new DataTable();
			// Any AnalysisType other than exactly "APPROVAL", including null, selects the REVIEW
			// flag column and the REVIEWTOOL tooltip column.
			string colName = (mAnalysisType == "APPROVAL") ? "APPROVAL" : "REVIEW";
			// The left join keeps active backpapers that have no saved state for this document,
			// returning null BACKSTATE and NOTE for them. Rows are ordered by backpaper id.
			mSqlString = "SELECT A.IDANALYSISBACKS, A.NAME, S.BACKSTATE, S.NOTE, A."+colName+"TOOL TOOLTIP FROM RM_ANALYSISBACKS A" +
				" LEFT OUTER JOIN RM_ANALYSISBACKSSTATE S ON (S.IDANALYSISBACKS = A.IDANALYSISBACKS AND S.IDDOCUMENT = @IDDOC)" +
				" WHERE A."+colName+"='Y' AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO ORDER BY A.IDANALYSISBACKS";
			ParameterCollection pms = new ParameterCollection(DB);
			pms.AddLong("IDDOC", mIdBackpapersDoc);
			pms.AddDateTime("NOW",DateTime.Now);
			DB.FillDataTable(result, mSqlString, pms);
			return result;
		}

		/// <summary>
		/// Removes every saved backpaper state of this folder's backpapers document. Afterwards,
		/// CheckAnalysisBackState returns false while any active backpaper applies.
		/// </summary>
		public void ClearBacks(){
			mSqlString = "DELETE FROM RM_ANALYSISBACKSSTATE WHERE IDDOCUMENT = @IDDOC";
			ParameterCollection pms = new ParameterCollection(DB);
			pms.AddLong("IDDOC", mIdBackpapersDoc);
			DB.ExecuteNonQuery(mSqlString, pms);
		}

		/// <summary>
		/// The following three readers list the files of one fixed folder document each, using ids
		/// resolved by LoadFolderDocumentIds.
		/// </summary>
		public DataTable GetAnalysisBackpapersFiles()
		{
			return isrUSDoc.GetDocumentUSDocs(DB, mIdBackpapersFilesDoc);
		}

		public DataTable GetQuestionsFiles()
		{
			return isrUSDoc.GetDocumentUSDocs(DB, mIdQuestionsDoc);
		}

		public DataTable GetAnalysisDocuments()
		{
			return isrUSDoc.GetDocumentUSDocs(DB, mIdAnalysisDoc);
		}

		/// <summary>
		/// Static lookup for callers without a loaded folder. It resolves the folder's C_ANAL/001
		/// document and reads its ID_ANAMAINUSDOC row valid now. It returns long.MinValue when
		/// nothing is found or any step throws.
		/// </summary>
		public static long GetMainAnalysisIdUSDoc(DBLib aDb, long aIdFolder) {
			long retVal = long.MinValue;
			try {
				string sql = "SELECT IDUSDOC FROM ID_ANAMAINUSDOC WHERE IDDOCUMENT = @IDDOC AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				ParameterCollection ppc = new ParameterCollection(aDb);
				ppc.AddLong("IDDOC", isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_ANAL/001"));
				ppc.AddDateTime("NOW", DateTime.Now);
				retVal = aDb.GetLongResult(sql, ppc);
			}
			catch (Exception) {
			}
			return retVal;
		}

		/// <summary>
		/// Standpoints and notes use the same reader and differ only in the document whose entries
		/// are read.
		/// </summary>
		public DataTable GetStandpoints(string aCodeLanguage)
		{
			return isrStandpoint.GetStandpoints(DB, mWfDB, mIdStandpointsDoc, aCodeLanguage);
		}

		public DataTable GetNotes(string aCodeLanguage)
		{
			return isrStandpoint.GetStandpoints(DB, mWfDB, mIdNotesDoc, aCodeLanguage);
		}

		/// <summary>
		/// The Get methods return the raw property object, null when unset, which
		/// CheckAnalysisDeadline tests. The Save methods write at once and are independent of Save.
		/// </summary>
		public object GetDeadline()
		{
			return GetMyProperty("DEADLINE", PROPERTYVALUETYPE_DATE);
		}

		public void SaveDeadline(DateTime aDeadline)
		{
			SaveProperty("DEADLINE", aDeadline, PROPERTYVALUETYPE_DATE);
		}

		public object GetGrossIncome()
		{
			return GetMyProperty("GROSSINCOME", PROPERTYVALUETYPE_DECIMAL);
		}

		public void SaveGrossIncome(decimal aGrossIncome)
		{
			SaveProperty("GROSSINCOME", aGrossIncome, PROPERTYVALUETYPE_DECIMAL);
		}

		public object GetGccLimit()
		{
			return GetMyProperty("GCCLIMIT", PROPERTYVALUETYPE_DECIMAL);
		}

		public void SaveGccLimit(decimal aGccLimit)
		{
			SaveProperty("GCCLIMIT", aGccLimit, PROPERTYVALUETYPE_DECIMAL);
		}

		public object GetMaxTenor()
		{
			return GetMyProperty("MAXTENOR", PROPERTYVALUETYPE_LONG);
		}

		/// <summary>
		/// The int is stored under the LONG value type, so GetMaxTenor reads it back through that
		/// type.
		/// </summary>
		public void SaveMaxTenor(int aMaxTenor)
		{
			SaveProperty("MAXTENOR", aMaxTenor, PROPERTYVALUETYPE_LONG);
		}
		
		public object GetRorwa()
		{
			return GetMyProperty("RORWA", PROPERTYVALUETYPE_DECIMAL);
		}

		public void SaveRorwa(decimal aRorwa)
		{
			SaveProperty("RORWA", aRorwa, PROPERTYVALUETYPE_DECIMAL);
		}

		public object GetRoscc()
		{
			return GetMyProperty("ROSCC", PROPERTYVALUETYPE_DECIMAL);
		}

		public void SaveRoscc(decimal aRoscc)
		{
			SaveProperty("ROSCC", aRoscc, PROPERTYVALUETYPE_DECIMAL);
		}

		public object GetAssetVolume()
		{
			return GetMyProperty("ASSET_VOLUME", PROPERTYVALUETYPE_DECIMAL);
		}

		public void SaveAssetVolume(decimal aAssetVolume)
		{
			SaveProperty("ASSET_VOLUME", aAssetVolume, PROPERTYVALUETYPE_DECIMAL);
		}

		public object GetIdRegion()
		{
			return GetMyProperty("REGION", PROPERTYVALUETYPE_LONG);
		}

		/// <summary>
		/// Returns -1 only when reading or converting throws. A null property converts to 0 under
		/// Convert.ToInt64(object), not to -1.
		/// </summary>
		public long GetIdRegionLong()
		{
			try {
				return Convert.ToInt64(GetMyProperty("REGION", PROPERTYVALUETYPE_LONG));
			}
			catch (Exception)
			{
				return -1;
			}
		}

		/// <summary>
		/// Translates the stored region id through the C_ANA_REGION list in the given language. It
		/// returns an empty string when the read or the lookup throws.
		/// </summary>
		public string GetRegion(string aCodeLanguage)
		{
			try {
				return Lib.GetListItemName(DB,"C_ANA_REGION",Convert.ToInt64(GetMyProperty("REGION", PROPERTYVALUETYPE_LONG)),aCodeLanguage);
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		public void SaveRegion(long aIdRegion)
		{
			SaveProperty("REGION", aIdRegion, PROPERTYVALUETYPE_LONG);
		}

		/// <summary>
		/// Makes a document editable according to its current state and reports whether editing may
		/// go on. INPROCESS is already editable. INSERT and REQUIRED are switched to INPROCESS. Any
		/// state starting with AUTH is cloned, and the folder's document ids are then re-read so
		/// the fields follow the folder's documents after the clone. Every other state returns
		/// false.
		/// </summary>
		public bool OpenDocumentForEdit(long aIdDocument, long aIdUser, string aUser)
		{
			string strDocState = isrDocument.GetDocumentState(base.DB, aIdDocument);
			
			if (strDocState == "INPROCESS")
			{
				return true;
			}
			else
			{
				isrDocument doc = new isrDocument(base.DB, aIdDocument);

				if (strDocState == "INSERT" || strDocState == "REQUIRED")
				{
					doc.SetDocState("INPROCESS", aIdUser, aUser, true);
					return true;
				}
				else if (strDocState.Substring(0, 4) == "AUTH")
				{
					doc.CloneDocument(aIdUser, aUser);
					LoadFolderDocumentIds();
					return true;
				}
				else
				{
					return false;
				}
			}
		}
		
		/// <summary>
		/// Creates the folder with its first procedure and its CA extension document. This method
		/// commits or rolls back only when BeginTransaction reports that it started the
		/// transaction, so inside a caller's transaction the work joins that one. The procedure id
		/// comes back through aIdApprProc.
		/// </summary>
		public long Create(long aIdPartner, string aProcessTemplateCode, long aIdUser, string aUser, out long aIdApprProc)
		{
			bool isTd = base.DB.BeginTransaction();

			try
			{
				// Save comes first because the role, partner, procedure and document rows below
				// all need mID.
				this.Save(aIdUser, aUser);
				// The creating user becomes the folder's AM role user.
				AddFolderRoleUser(base.DB, mID, USERROLE_AM, aIdUser, aUser);
				this.AddPartner(aIdPartner, aUser);
				
				// With aOpenStep true, the first workflow step opens with the creator as its only
				// owner.
				aIdApprProc = CreateProcedure(base.DB, mWfDB, mID, aIdPartner, aProcessTemplateCode, aIdUser, aUser, true);

			
				// The id is taken from the sequence first, because the same value goes into both
				// RM_DOCUMENT and RM_DOCINFOLDER.
				String sql = "SELECT RM_DOCUMENT_SEQ.NEXTVAL FROM DUAL";
				long idDoc = base.DB.GetLongResult(sql, null);

				sql = @"INSERT INTO RM_DOCUMENT (IDDOCUMENT, CODE, NAME, VERSION, IDDOCUMENTTYPE, IDPARTNER, IDDOCUMENTSTATETYPE, 
									 IDUSERCREATEDBY, ISSUED, MANUALLYCREATED, CREATEDBY, CREATEDAT)
									 VALUES (@IDDOC, @CODE, 'Credit Analysis Extension', 1, 6001, @IDPARTNER, 3, 
									 @IDUSER, @NOW, 'Y', @USERNAME, @NOW)";

				ParameterCollection pms = new ParameterCollection(base.DB);
				pms.AddLong("IDDOC", idDoc);
				// The document code is the folder code with "/1" appended.
				pms.AddString("CODE", Code + "/1");
				pms.AddLong("IDPARTNER", aIdPartner);
				pms.AddDateTime("NOW", DateTime.Now);
				pms.AddLong("IDUSER", aIdUser);
				pms.AddString("USERNAME", aUser);

				base.DB.ExecuteNonQuery(sql, pms);

				sql = "INSERT INTO RM_DOCINFOLDER (IDDOCINFOLDER, IDFOLDER, IDDOCUMENT, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " + 
						"VALUES (RM_DOCINFOLDER_SEQ.NEXTVAL, @FOLDER, @ID, @NOW, @MAX_DATE, @USERNAME, @NOW)";

				pms = new ParameterCollection(base.DB);
				pms.AddLong("FOLDER", base.ID);
				pms.AddLong("ID", idDoc);
				pms.AddDateTime("NOW", System.DateTime.Now);
				pms.AddDateTime("MAX_DATE", new System.DateTime(2999, 1, 1));
				pms.AddString("USERNAME", aUser);

				base.DB.ExecuteNonQuery(sql, pms);

				isrDocument doc = new isrDocument(base.DB, idDoc);
				
				// The state is set through isrDocument after the raw insert, so the INPROCESS
				// change goes through its normal state handling.
				doc.SetDocState("INPROCESS", aIdUser, aUser, true);

				// Storing the id here lets IdCAExtDoc work straight after Create, without a
				// reload.
				mIdCAExtDoc	   = idDoc;

				if (isTd)
				{
					base.DB.CommitTransaction();
				}

				return mID;
			}
			catch (Exception ex)
			{
				if (isTd)
				{
					base.DB.RollbackTransaction();
				}
				throw ex;
			}
		}

		/// <summary>
		/// Returns the IDUSER of the first owner row of the previous workflow step. It returns null
		/// when there is no previous step, when the previous step is the active one, or when that
		/// step has no owners.
		/// </summary>
		public object GetPreviousStepOwner()
		{
			long idStep = isrFolder.GetFolderActiveStep(base.DB, mWfDB, base.ID);
			wfStep step = new wfStep(mWfDB, idStep);
			long prevStepId = step.GetPreviousStepId(true);

			if ((prevStepId != long.MinValue) && (prevStepId != idStep))
			{
				wfStep prevStep = new wfStep(mWfDB, prevStepId);
				DataTable dtOwners = prevStep.getStepOwners();
				if (dtOwners.Rows.Count > 0)
				{
					return dtOwners.Rows[0]["IDUSER"];
				}
				else
				{
					return null;
				}
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Sets folder documents to the states required by the active step's rules. Only the first
		/// rule string is parsed. Each CODEDOCUMENTTYPE is paired by position with the
		/// REQUIREDSTATECODE at the same index, so the two lists must match in count and order.
		/// </summary>
		public void ApproveFolderDocuments(long aIdUser, string aUser)
		{
			long[] stepIds = isrFolder.GetActiveStepIds(DB, mWfDB, GetFolderIds());
			string[] rules = wfUtils.GetStepRules(mWfDB, stepIds);

			if ((rules.Length > 0) && (rules[0] != string.Empty))
			{
				System.Xml.XmlDocument stepRules = new System.Xml.XmlDocument();

				stepRules.LoadXml(rules[0]);

				XmlNodeList documentCodes = stepRules.GetElementsByTagName("CODEDOCUMENTTYPE");
				XmlNodeList documentStateCodes = stepRules.GetElementsByTagName("REQUIREDSTATECODE");

				for (int index = 0; index < documentCodes.Count; index++)
				{
					string code = documentCodes[index].InnerText;
					string stateCode = documentStateCodes[index].InnerText;

					long idDocument = isrFolder.GetFolderDocumentId(DB, mID, false, code);
					isrDocument doc = new isrDocument(DB, idDocument);

					// The state is read before SetDocState changes it. Only documents that were
					// INPROCESS or INSERT record the acting user as their processed user.
					bool processedUser = (doc.DocumentStateCode == "INPROCESS") || (doc.DocumentStateCode == "INSERT");

					doc.SetDocState(stateCode, aIdUser, aUser, true);

					if (processedUser)
					{
						doc.SaveProcessedUser(aIdUser);
					}

				}
			}
		}

		/// <summary>
		/// Decides whether a user may run an action on the folder in the given step. The checks run
		/// in order: the step's action list and group, the CT gate, then the take-over rules. The
		/// letters A to D in the debug log show which check refused.
		/// </summary>
		public static bool IsUserActionAllowed(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdUser, string aActionCode, string aCurrentStep)
		{		
			// combine code for next step and next step with missing budget
			if (aActionCode == "NEXT_ANA_SKIP" || aActionCode == "NEXT_ANA_SKIP_M" || aActionCode == "DP_NEXT_ANA"
				|| aActionCode == "DP_NEXT_ANA_M") {
				// These skip and DP variants are checked as the step's plain NEXT action.
				aActionCode = "NEXT";
			}

			// Only the first active step of the folder is considered.
			long idCurrentStep = isrFolder.GetActiveStepIds(aDb, aWfDb, new string[] {aIdFolder.ToString()})[0];
			
			isrRcbAnalysisFolder folder = new isrRcbAnalysisFolder(aDb, aWfDb, aIdFolder);

			// Role changes, take-overs and the two CT back actions are not step actions, so they
			// skip the step's action list and group check.
			if (aActionCode != "AMCHANGE" && aActionCode != "ANCHANGE" 
				&& aActionCode != "AMTAKING" && aActionCode != "ANTAKING" && aActionCode != "BACKCOMPCT"
				&& aActionCode != "BACKREWORKCT")
			{
				// check if action is allowed for current user
				wfActionInfo[] actions  = wfUtils.GetActions(aWfDb, idCurrentStep, "CZ");   // load step actions for proper language
				// The action list is loaded in CZ. Only ActionCode and IdUserGroupsAllowed are
				// used, so the language does not affect the result.
				wfActionInfo userAction = Array.Find(actions, delegate(wfActionInfo i) { return i.ActionCode.Equals(aActionCode); });

				if (userAction == null || !RM.UserDb.IsUserInGroup(aDb, aIdUser, userAction.IdUserGroupsAllowed))
				{              
					log.Debug(String.Format("RCB.IsUserActionAllowed A:{0} S:{1} F:{2} U:{3} A", aActionCode, aCurrentStep, aIdFolder, aIdUser)); 
					return false;
				}
			}

			long idRelatedCT = folder.GetRelatedCT();

			bool isInAnaStep = aCurrentStep == "ST/0002/00001" || aCurrentStep == "ST/0002/00004";
			// The CT gate: when a CT exists and is not in SENDTOANA, the two listed steps allow
			// only AMCHANGE and ANCHANGE. For example, ANTAKING in step ST/0002/00004 with the CT
			// still open returns false.
			if (idRelatedCT > 0 && GetFolderState(aDb, idRelatedCT) != "SENDTOANA")
			{                
				if (isInAnaStep && aActionCode != "AMCHANGE" && aActionCode != "ANCHANGE"){

					log.Debug(String.Format("RCB.IsUserActionAllowed A:{0} S:{1} F:{2} U:{3} B", aActionCode, aCurrentStep, aIdFolder, aIdUser)); 
					return false;
				}
			}
			
			// am can take folder
			if (aActionCode == "AMTAKING")
			{
				string roleUserName;
				long roleUserId;
				
				// AMTAKING needs the folder to be INPROCESS, a current AM role user, and a step
				// other than ST/0002/2/001. Here, unlike GetAnalysisUserAllowedActions, team
				// membership is not checked.
				if (folder.StateCode != "INPROCESS" ||
					!GetFolderRoleUser(aDb, aIdFolder, USERROLE_AM, out roleUserName, out roleUserId) || aCurrentStep == "ST/0002/2/001")
				{     
					log.Debug(String.Format("RCB.IsUserActionAllowed A:{0} S:{1} F:{2} U:{3} C", aActionCode, aCurrentStep, aIdFolder, aIdUser)); 
					return false;             
				}			
			}

			// ana can take folder
			if (aActionCode == "ANTAKING")
			{
				string roleUserName;
				long roleUserId;
				
				// ANTAKING needs the folder to be INPROCESS, a current ANA role user, and the
				// caller in the same team as that user.
				if (folder.StateCode != "INPROCESS" ||
					!GetFolderRoleUser(aDb, aIdFolder, USERROLE_ANA, out roleUserName, out roleUserId) ||
					!RM.UserDb.IsUsersInSameTeam(aDb, aIdUser, roleUserId))
				{
					log.Debug(String.Format("RCB.IsUserActionAllowed A:{0} S:{1} F:{2} U:{3} D", aActionCode, aCurrentStep, aIdFolder, aIdUser)); 
					return false;
				}			
			}
			
			return true;
		}

		/// <summary>
		/// Checks the caller's action code against the list built by GetAnalysisUserAllowedActions,
		/// so it follows the same CT gate and role rules.
		/// </summary>
		public bool IsAnalysisUserAllowedAction(long aIdUser, string aActionCode) {
			DataTable retVal = GetAnalysisUserAllowedActions(aIdUser);
			if (retVal.Rows.Count <= 0) 
				return false;

			return ((retVal.Select("ACTIONCODE = '" + aActionCode + "'").Length > 0));
		}

		/// <summary>
		/// Builds the action list for one user, starting from the base folder's allowed actions.
		/// Rows are added by position as name, code and order number, so the base table's columns
		/// must come in that order, with ACTIONNAME, ACTIONCODE and ORDERNUM present.
		/// </summary>
		public DataTable GetAnalysisUserAllowedActions(long aIdUser) {
			DataTable retVal = GetUserAllowedActions(aIdUser);
			string roleUserName;
			long roleUserId;
			long ctFolderId = GetRelatedCT();
			// True only when a CT exists and is in SENDTOANA. It decides whether the CT back
			// actions are offered.
			bool ctStateClosed = (ctFolderId > 0 ? GetFolderState(DB, ctFolderId) == "SENDTOANA" : false);
			string stepTemplateCode = isrFolder.GetActiveStepTemplateCode(DB, mWfDB, this.ID);
			bool isInAnaStep = stepTemplateCode == "ST/0002/00001" || stepTemplateCode == "ST/0002/00004";

			// clear all actions if ct is not closed
			if (ctFolderId > 0 && GetFolderState(DB, ctFolderId) != "SENDTOANA" && isInAnaStep)
			{                
				retVal.Rows.Clear();
			}
			else
			{
				// AMTAKING is offered to an AM group member who is not the current AM and is in
				// that AM's team, while the folder is INPROCESS and outside step ST/0002/2/001.
				if (StateCode == "INPROCESS"
					&& GetFolderRoleUser(DB, mID, USERROLE_AM, out roleUserName, out roleUserId) &&
					stepTemplateCode != "ST/0002/2/001" && roleUserId != aIdUser &&
					RM.UserDb.IsUserInGroup(DB, aIdUser, USERROLE_AM))
				{
					if (RM.UserDb.IsUsersInSameTeam(DB, aIdUser, roleUserId))
					{
						retVal.Rows.Add( new object[] { "Převzetí složky obchodníkem", "AMTAKING", 61 } );
					}
				}

				if (StateCode == "INPROCESS" &&
					GetFolderRoleUser(DB, mID, USERROLE_ANA, out roleUserName, out roleUserId)){
					if (roleUserId != aIdUser &&
						RM.UserDb.IsUserInGroup(DB, aIdUser, USERROLE_ANA))
					{
						if (RM.UserDb.IsUsersInSameTeam(DB, aIdUser, roleUserId))
						{
							retVal.Rows.Add( new object[] { "Převzetí složky analytikem", "ANTAKING", 62 } );
						}
					}
					// When the CT is in SENDTOANA, the existing BACK row is renamed and two back
					// actions that involve the CT are added next to it.
					if (retVal.Select("ACTIONCODE = 'BACK'").Length > 0) {
						if (ctStateClosed) {
							retVal.Select("ACTIONCODE = 'BACK'")[0]["ACTIONNAME"] = "Vrátit k doplnění bez CT";
							retVal.Rows.Add( new object[] { "Vrátit k doplnění včetně CT", "BACKCOMPCT", 31 } );
							retVal.Rows.Add( new object[] { "Vrátit na přepracování CT", "BACKREWORKCT", 41 } );						
						}
					}
				}
			}

			// The admin actions ignore the CT gate and also apply in REJECTEDTOCT. AMCHANGE is
			// still withheld in step ST/0002/2/001.
			if (StateCode == "INPROCESS" || StateCode == "REJECTEDTOCT") {
				if (RM.UserDb.IsUserInGroup(DB, aIdUser, USERROLE_ADMIN) && (stepTemplateCode != "ST/0002/2/001"))
				{
					retVal.Rows.Add( new object[] { "Změna aktuálního AM", "AMCHANGE", 65 } );
				}

				if (RM.UserDb.IsUserInGroup(DB, aIdUser, USERROLE_ADMIN))
				{
					retVal.Rows.Add( new object[] { "Změna aktuálního Analytika", "ANCHANGE", 66} );
				}
			}

			// Only DefaultView is sorted. Rows keep the order they were added in, so callers must
			// read the view to get ORDERNUM order.
			retVal.DefaultView.Sort = "ORDERNUM";

			return retVal;
		}

		/// <summary>
		/// Creates the workflow process, its RM_APPROVALPROCEDURE row and the empty documents its
		/// rules require, inside transactions on both databases. The new procedure id is returned.
		/// Each database commits or rolls back only the transaction this call started.
		/// </summary>
		public static long CreateProcedure(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdPartner, string aProcessTemplateCode, 
			long aIdUser, string aUser, bool aOpenStep)
		{
			bool isTd = aDb.BeginTransaction();
			bool isWfTd = aWfDb.BeginTransaction();
			
			try
			{
				DataSet dsRules = wfUtils.GetProcesTemplateRules(aWfDb, aProcessTemplateCode);
				
				ArrayList rules =  new ArrayList();
				Hashtable ccOfDocs = new Hashtable();

				foreach (DataRow row in dsRules.Tables[0].Rows)
				{	
					// RULEDESC is wrapped under a synthetic root, so a rule with several top-level
					// elements still parses as one document.
					XmlDocument xmlRules = new XmlDocument();
                    xmlRules.LoadXml("<root/>");
                    XmlDocumentFragment docftf = xmlRules.CreateDocumentFragment();
                    docftf.InnerXml = row["RULEDESC"].ToString();
                    xmlRules.DocumentElement.AppendChild(docftf);

					XmlNodeList documentCodes = xmlRules.GetElementsByTagName("CODEDOCUMENTTYPE");

					for (int index = 0; index < documentCodes.Count; index++)
					{
						string code = documentCodes[index].InnerText;

						// ccOfDocs is shared across all rule rows, so each document type gets
						// exactly one empty INSERT document in the folder, even when several rules
						// name it.
						if (!ccOfDocs.ContainsKey(code))
						{
							isrDocument doc = new isrDocument(aDb);
							long idDocCc = doc.CreateEmptyDocument(code, "INSERT", aIdPartner, "N", aIdUser, aUser);
							doc.AddDocumentToFolder(aIdFolder, aUser);
							ccOfDocs.Add(code, idDocCc);
						}  
						 
						// One RuleDescription is added per CODEDOCUMENTTYPE occurrence. A rule
						// that names two codes is passed twice, and a rule with no code is not
						// passed at all.
						RuleDescription ruleDesc = new RuleDescription();
						ruleDesc.IdStepRuleTemplate = Convert.ToInt64(row["IDSTEPRULETEMPLATE"]);
						ruleDesc.ruleDesc = row["RULEDESC"].ToString();

						rules.Add(ruleDesc);
					}
				}
				
				long idProc = wfUtils.CreateProcess(aWfDb, aProcessTemplateCode, (RuleDescription[]) rules.ToArray(typeof(RuleDescription)), aIdUser);

				// The new procedure id comes back through the RETURNING output parameter p, which
				// is converted and returned at the end.
				string sql = @"INSERT INTO RM_APPROVALPROCEDURE (IDFOLDER, IDAPPROVALPROCEDURETYPE, CODE, NAME, DATEINSERT, CREATEDBY, CREATEDAT, IDEXTERNALPROCESS ) 
								VALUES( @IDFOLDER, (SELECT IDAPPROVALPROCEDURETYPE FROM RM_APPROVALPROCEDURETYPE WHERE CODE = @TC), @C, @N, @NOW, @U, @NOW, @IDPROCESS)
								RETURNING IDAPPROVALPROCEDURE INTO @IDAPPRPROC";

				ParameterCollection pms = new ParameterCollection(aDb);
				pms.AddLong("IDFOLDER",aIdFolder);
				pms.AddString("C",GenNewApprProcCode(aDb));
				pms.AddString("TC",aProcessTemplateCode);pms.AddString("N","Proces analýzy");
				pms.AddLong("IDPROCESS",idProc);
				pms.AddString("U",aUser);
				pms.AddDateTime("NOW",DateTime.Now);
				IDbDataParameter p = pms.AddLong("IDAPPRPROC",null);
				p.Direction = ParameterDirection.Output;

				aDb.ExecuteNonQuery(sql,pms);


				// A failure to open the first step throws, which rolls back both the procedure row
				// and the workflow process.
				if (aOpenStep)
				{
					long idFirstStep = wfProcess.GetFirstStepId(aWfDb, idProc);
					wfStep step = new wfStep(aWfDb, idFirstStep);

					long[] ownerIds = new long[] { aIdUser };
					StepActionResult openResult = step.OpenStep(aIdUser, ownerIds, true); 

					if (openResult != StepActionResult.Success)
					{
						throw new Exception("Cannot open first step");
					}
				}

				if (isTd)
				{
					aDb.CommitTransaction();
				}
				
				if (isWfTd)
				{
					aWfDb.CommitTransaction();
				}

				return Convert.ToInt64(p.Value);
			}
			catch (Exception ex)
			{
				if (isTd)
				{
					aDb.RollbackTransaction();
				}

				if (isWfTd)
				{
					aWfDb.RollbackTransaction();
				}

				throw ex;
			}
		}

		/// <summary>
		/// Keeps only the comma-separated parts that parse as long and rewrites them in invariant
		/// form. For example, " 12, x,7 " becomes "12,7". Null or empty input is returned
		/// unchanged, and input with no valid part becomes an empty string.
		/// </summary>
		private static string ToIdList(string aIds)
		{
			if (String.IsNullOrEmpty(aIds))
				return aIds;

			List<string> ids = new List<string>();
			foreach (string part in aIds.Split(',')) {
				long id;
				if (long.TryParse(part.Trim(), out id))
					ids.Add(id.ToString(System.Globalization.CultureInfo.InvariantCulture));
			}
			return String.Join(",", ids);
		}

		/// <summary>
		/// Lists folders of type 102 linked to any of the given partners as main borrower. The
		/// inner joins need both a current OWNER and a current AUTHOR, so folders missing either
		/// are left out. Canceled folders are excluded unless aIncludeCanceled is true. Rows are
		/// ordered by folder code, descending.
		/// </summary>
		public static DataTable GetPartnerAnalyses(DBLib aDb, string aIdPartners, bool aIncludeCanceled)
		{
			DataTable retVal = new DataTable();
			string sql = @"SELECT F.IDFOLDER, F.NAME, F.CODE, F.CREATEDAT, FA.IDUSER IDAUTHOR, 
										 A.SURNAME || ' ' || A.FIRSTNAME AUTHOR, 
										 FST.CODE STATECODE, FST.NAME STATENAME, FU.IDUSER IDOWNER, 
										 U.SURNAME || ' ' || U.FIRSTNAME OWNERNAME,
										 P.IDPARTNER,
										 DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3,  P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3,  P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNER,
										 DECODE(P.IDPARTNER_SUCCESSOR, NULL, 'N', 'Y') HASPARTNERSUCCESOR,
										 DECODE(P.FUSION_ACCEPTEDAT, NULL, 'N', 'Y') ISPARTNEROBSOLETE
									FROM RM_FOLDER F 
									JOIN RM_PARTNERFOLDER PF ON (PF.IDFOLDER = F.IDFOLDER) 
									JOIN RM_FOLDERSTATETYPE FST ON (FST.IDFOLDERSTATETYPE = F.IDFOLDERSTATETYPE) 
									JOIN RM_PARTNER P ON P.IDPARTNER = PF.IDPARTNER
									JOIN RM_FOLDERUSER FU ON (FU.IDFOLDER = F.IDFOLDER AND @NOW BETWEEN FU.VALIDFROM AND FU.VALIDTO 
																AND FU.IDFOLDERUSERTYPE = (SELECT IDFOLDERUSERTYPE FROM RM_FOLDERUSERTYPE WHERE CODE='OWNER')) 
									JOIN RM_USER U ON (U.IDUSER = FU.IDUSER) 
									JOIN RM_FOLDERUSER FA ON (FA.IDFOLDER = F.IDFOLDER AND @NOW BETWEEN FA.VALIDFROM AND FA.VALIDTO 
																AND FA.IDFOLDERUSERTYPE = (SELECT IDFOLDERUSERTYPE FROM RM_FOLDERUSERTYPE WHERE CODE='AUTHOR')) 
									JOIN RM_USER A ON (A.IDUSER = FA.IDUSER) 
								   WHERE P.IDPARTNER IN (" + ToIdList(aIdPartners) + @") 
										 AND F.IDFOLDERTYPE = 102 
										 AND PF.IDPARTNERFOLDERTYPE = (SELECT IDPARTNERFOLDERTYPE FROM RM_PARTNERFOLDERTYPE WHERE CODE = 'MAINBORROWER')";
			if (!aIncludeCanceled)
			{
				sql += " AND FST.CODE <> 'CANCELED'";
			}
			sql	+= " ORDER BY F.Code DESC";

			ParameterCollection ppc = new ParameterCollection(aDb);
			ppc.AddDateTime("NOW", DateTime.Now);

			aDb.FillDataTable(retVal, sql, ppc);
			return retVal;
		}

		/// <summary>
		/// Like GetPartnerAnalyses, but keeps only INPROCESS folders whose ANALYSISPROCESS is
		/// CORPORATE and whose envelope membership is valid now. Folders listed in aIdTempFolders
		/// are excluded.
		/// </summary>
		public static DataTable GetPartnerAnalysesInEnvelope(DBLib aDb, string aIdPartners, long aIdEnvelope, string aIdTempFolders = "")
		{
			DataTable retVal = new DataTable();
			string sql = @"SELECT F.IDFOLDER, F.NAME, F.CODE, F.CREATEDAT, FA.IDUSER IDAUTHOR, 
										 A.SURNAME || ' ' || A.FIRSTNAME AUTHOR, 
										 FST.CODE STATECODE, FST.NAME STATENAME, FU.IDUSER IDOWNER, 
										 U.SURNAME || ' ' || U.FIRSTNAME OWNERNAME,
										 P.IDPARTNER,
										 DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3,  P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3,  P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNER,
										 DECODE(P.IDPARTNER_SUCCESSOR, NULL, 'N', 'Y') HASPARTNERSUCCESOR,
										 DECODE(P.FUSION_ACCEPTEDAT, NULL, 'N', 'Y') ISPARTNEROBSOLETE
									FROM RM_FOLDER F 
									JOIN RM_PARTNERFOLDER PF ON (PF.IDFOLDER = F.IDFOLDER) 
									JOIN RM_FOLDERSTATETYPE FST ON (FST.IDFOLDERSTATETYPE = F.IDFOLDERSTATETYPE) 
									JOIN RM_PARTNER P ON P.IDPARTNER = PF.IDPARTNER
									JOIN RM_FOLDERUSER FU ON (FU.IDFOLDER = F.IDFOLDER AND @NOW BETWEEN FU.VALIDFROM AND FU.VALIDTO 
																AND FU.IDFOLDERUSERTYPE = (SELECT IDFOLDERUSERTYPE FROM RM_FOLDERUSERTYPE WHERE CODE='OWNER')) 
									JOIN RM_USER U ON (U.IDUSER = FU.IDUSER) 
									JOIN RM_FOLDERUSER FA ON (FA.IDFOLDER = F.IDFOLDER AND @NOW BETWEEN FA.VALIDFROM AND FA.VALIDTO 
																AND FA.IDFOLDERUSERTYPE = (SELECT IDFOLDERUSERTYPE FROM RM_FOLDERUSERTYPE WHERE CODE='AUTHOR')) 
									JOIN RM_USER A ON (A.IDUSER = FA.IDUSER) 
									JOIN ID_VALUE IDVA ON (IDVA.IDFOLDER = F.IDFOLDER 
																AND IDVA.IDPROPERTY = (SELECT IDPP.IDPROPERTY FROM ID_PROPERTY IDPP WHERE CODE = 'ANALYSISPROCESS')) 
									WHERE P.IDPARTNER IN (" + ToIdList(aIdPartners) + @") 
										AND F.IDFOLDERTYPE = 102 
										AND F.IDFOLDER IN (SELECT FIE.IDFOLDER FROM RM_FOLDERINENVELOPE FIE WHERE FIE.IDENVELOPE = @IDENV AND @NOW BETWEEN FIE.VALIDFROM AND FIE.VALIDTO) 
										AND PF.IDPARTNERFOLDERTYPE = (SELECT IDPARTNERFOLDERTYPE FROM RM_PARTNERFOLDERTYPE WHERE CODE = 'MAINBORROWER')
										AND FST.CODE = 'INPROCESS' 
										AND IDVA.STRINGVALUE = 'CORPORATE' ";
			aIdTempFolders = ToIdList(aIdTempFolders);
			if (!String.IsNullOrEmpty(aIdTempFolders)) {
				sql += " AND F.IDFOLDER NOT IN (" + aIdTempFolders + ") ";
			}
			sql	+= " ORDER BY F.CODE DESC";

			ParameterCollection ppc = new ParameterCollection(aDb);
			ppc.AddDateTime("NOW", DateTime.Now);
			ppc.AddLong("IDENV", aIdEnvelope);

			aDb.FillDataTable(retVal, sql, ppc);
			return retVal;
		}

		/// <summary>
		/// This overload lists only INPROCESS folders.
		/// </summary>
		public static DataTable GetAnalyseFoldersInEnvelope(DBLib aDb, long aIdEnvelope, string aIdTempFolders = "") {
			return GetAnalyseFoldersInEnvelope(aDb, aIdEnvelope, true, aIdTempFolders);
		}
		public static DataTable GetAnalyseFoldersInEnvelope(DBLib aDb, long aIdEnvelope, bool aOnlyInprocess, string aIdTempFolders = "")
		{
			DataTable retVal = new DataTable();
			string sql = @"SELECT F.IDFOLDER, F.NAME, F.CODE, F.CREATEDAT, FA.IDUSER IDAUTHOR, 
										 A.SURNAME || ' ' || A.FIRSTNAME AUTHOR, 
										 FST.CODE STATECODE, FST.NAME STATENAME, FU.IDUSER IDOWNER, 
										 U.SURNAME || ' ' || U.FIRSTNAME OWNERNAME,
										 P.IDPARTNER,
										 DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3,  P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3,  P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNER,
										 DECODE(P.IDPARTNER_SUCCESSOR, NULL, 'N', 'Y') HASPARTNERSUCCESOR,
										 DECODE(P.FUSION_ACCEPTEDAT, NULL, 'N', 'Y') ISPARTNEROBSOLETE
									FROM RM_FOLDER F 
									JOIN RM_PARTNERFOLDER PF ON (PF.IDFOLDER = F.IDFOLDER) 
									JOIN RM_FOLDERSTATETYPE FST ON (FST.IDFOLDERSTATETYPE = F.IDFOLDERSTATETYPE) 
									JOIN RM_PARTNER P ON P.IDPARTNER = PF.IDPARTNER
									JOIN RM_FOLDERUSER FU ON (FU.IDFOLDER = F.IDFOLDER AND @NOW BETWEEN FU.VALIDFROM AND FU.VALIDTO 
																AND FU.IDFOLDERUSERTYPE = (SELECT IDFOLDERUSERTYPE FROM RM_FOLDERUSERTYPE WHERE CODE='OWNER')) 
									JOIN RM_USER U ON (U.IDUSER = FU.IDUSER) 
									JOIN RM_FOLDERUSER FA ON (FA.IDFOLDER = F.IDFOLDER AND @NOW BETWEEN FA.VALIDFROM AND FA.VALIDTO 
																AND FA.IDFOLDERUSERTYPE = (SELECT IDFOLDERUSERTYPE FROM RM_FOLDERUSERTYPE WHERE CODE='AUTHOR')) 
									JOIN RM_USER A ON (A.IDUSER = FA.IDUSER) 
									JOIN ID_VALUE IDVA ON (IDVA.IDFOLDER = F.IDFOLDER 
																AND IDVA.IDPROPERTY = (SELECT IDPP.IDPROPERTY FROM ID_PROPERTY IDPP WHERE CODE = 'ANALYSISPROCESS')) 
									WHERE F.IDFOLDERTYPE = 102 
										AND F.IDFOLDER IN (SELECT FIE.IDFOLDER FROM RM_FOLDERINENVELOPE FIE WHERE FIE.IDENVELOPE = @IDENV AND @NOW BETWEEN FIE.VALIDFROM AND FIE.VALIDTO) 
										AND PF.IDPARTNERFOLDERTYPE = (SELECT IDPARTNERFOLDERTYPE FROM RM_PARTNERFOLDERTYPE WHERE CODE = 'MAINBORROWER')
										AND IDVA.STRINGVALUE = 'CORPORATE' ";
			// With aOnlyInprocess false, every state except CANCELED is listed.
			if (aOnlyInprocess) {
				sql += " AND FST.CODE = 'INPROCESS' ";
			}
			else {
				sql += " AND FST.CODE <> 'CANCELED' ";
			}
			aIdTempFolders = ToIdList(aIdTempFolders);
			if (!String.IsNullOrEmpty(aIdTempFolders)) {
				sql += " AND F.IDFOLDER NOT IN (" + aIdTempFolders + ") ";
			}
			sql	+= " ORDER BY F.CODE DESC";

			ParameterCollection ppc = new ParameterCollection(aDb);
			ppc.AddDateTime("NOW", DateTime.Now);
			ppc.AddLong("IDENV", aIdEnvelope);

			aDb.FillDataTable(retVal, sql, ppc);
			return retVal;
		}

		/// <summary>
		/// Lists every CORPORATE analysis in the envelope, with no state filter, so canceled
		/// folders are included.
		/// </summary>
		public static DataTable GetAnalyseFolderListInEnvelope(DBLib aDb, long aIdEnvelope)
		{
			DataTable retVal = new DataTable();
			string sql = @"SELECT F.IDFOLDER, F.NAME, F.CODE, F.CREATEDAT, FA.IDUSER IDAUTHOR, 
										 A.SURNAME || ' ' || A.FIRSTNAME AUTHOR, 
										 FST.CODE STATECODE, FST.NAME STATENAME, FU.IDUSER IDOWNER, 
										 U.SURNAME || ' ' || U.FIRSTNAME OWNERNAME,
										 P.IDPARTNER,
										 DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3,  P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3,  P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNER,
										 DECODE(P.IDPARTNER_SUCCESSOR, NULL, 'N', 'Y') HASPARTNERSUCCESOR,
										 DECODE(P.FUSION_ACCEPTEDAT, NULL, 'N', 'Y') ISPARTNEROBSOLETE
									FROM RM_FOLDER F 
									JOIN RM_PARTNERFOLDER PF ON (PF.IDFOLDER = F.IDFOLDER) 
									JOIN RM_FOLDERSTATETYPE FST ON (FST.IDFOLDERSTATETYPE = F.IDFOLDERSTATETYPE) 
									JOIN RM_PARTNER P ON P.IDPARTNER = PF.IDPARTNER
									JOIN RM_FOLDERUSER FU ON (FU.IDFOLDER = F.IDFOLDER AND @NOW BETWEEN FU.VALIDFROM AND FU.VALIDTO 
																AND FU.IDFOLDERUSERTYPE = (SELECT IDFOLDERUSERTYPE FROM RM_FOLDERUSERTYPE WHERE CODE='OWNER')) 
									JOIN RM_USER U ON (U.IDUSER = FU.IDUSER) 
									JOIN RM_FOLDERUSER FA ON (FA.IDFOLDER = F.IDFOLDER AND @NOW BETWEEN FA.VALIDFROM AND FA.VALIDTO 
																AND FA.IDFOLDERUSERTYPE = (SELECT IDFOLDERUSERTYPE FROM RM_FOLDERUSERTYPE WHERE CODE='AUTHOR')) 
									JOIN RM_USER A ON (A.IDUSER = FA.IDUSER) 
									JOIN ID_VALUE IDVA ON (IDVA.IDFOLDER = F.IDFOLDER 
																AND IDVA.IDPROPERTY = (SELECT IDPP.IDPROPERTY FROM ID_PROPERTY IDPP WHERE CODE = 'ANALYSISPROCESS')) 
									WHERE F.IDFOLDERTYPE = 102 
										AND F.IDFOLDER IN (SELECT FIE.IDFOLDER FROM RM_FOLDERINENVELOPE FIE WHERE FIE.IDENVELOPE = @IDENV AND @NOW BETWEEN FIE.VALIDFROM AND FIE.VALIDTO) 
										AND PF.IDPARTNERFOLDERTYPE = (SELECT IDPARTNERFOLDERTYPE FROM RM_PARTNERFOLDERTYPE WHERE CODE = 'MAINBORROWER')
										AND IDVA.STRINGVALUE = 'CORPORATE' 
									ORDER BY F.CODE DESC";
			
			ParameterCollection ppc = new ParameterCollection(aDb);
			ppc.AddDateTime("NOW", DateTime.Now);
			ppc.AddLong("IDENV", aIdEnvelope);

			aDb.FillDataTable(retVal, sql, ppc);
			return retVal;
		}

		/// <summary>
		/// Lists the partner's CLOSED analyses. The closer and closing time come from the folder
		/// state row valid now with state type 3, and rows are ordered by that time, newest first.
		/// </summary>
		public static DataTable GetClosedPartnerAnalyses(DBLib aDb, object aIdPartner)
		{
			DataTable retVal = new DataTable();
			string sql = @"SELECT F.IDFOLDER, F.NAME, F.CODE, U.IDUSER IDUSERCLOSEDBY, U.SURNAME || ' ' || U.FIRSTNAME CLOSEDBY, FS.VALIDFROM CLOSEDAT FROM RM_FOLDER F JOIN RM_PARTNERFOLDER PF ON (PF.IDFOLDER = F.IDFOLDER) JOIN RM_FOLDERSTATETYPE FST ON (FST.IDFOLDERSTATETYPE = F.IDFOLDERSTATETYPE) JOIN RM_FOLDERSTATE FS ON (FS.IDFOLDER = F.IDFOLDER AND @NOW BETWEEN FS.VALIDFROM AND FS.VALIDTO AND FS.IDFOLDERSTATETYPE = 3) JOIN RM_USER U ON (U.IDUSER = FS.IDUSER) WHERE PF.IDPARTNER = @IDPARTNER AND F.IDFOLDERTYPE = 102 AND PF.IDPARTNERFOLDERTYPE = (SELECT IDPARTNERFOLDERTYPE FROM RM_PARTNERFOLDERTYPE WHERE CODE = 'MAINBORROWER') AND FST.CODE = 'CLOSED' ORDER BY CLOSEDAT DESC";

			ParameterCollection ppc = new ParameterCollection(aDb);
			ppc.AddLong("IDPARTNER", aIdPartner);
			ppc.AddDateTime("NOW", DateTime.Now);

			aDb.FillDataTable(retVal, sql, ppc);
			return retVal;
		}

		/// <summary>
		/// Writes one backpaper state per document and backpaper pair. It inserts when no row
		/// exists and otherwise updates BACKSTATE and NOTE in place.
		/// </summary>
		public static void SaveAnalysisBackpaperState(DBLib aDb, long aIdDocument, long aIdAnalysisBacks, int aState, string aNote, string aUser)
		{
			string sql = "SELECT COUNT(1) FROM RM_ANALYSISBACKSSTATE WHERE IDDOCUMENT = @IDDOC AND IDANALYSISBACKS = @IDBACK";
			ParameterCollection ppc		  = new ParameterCollection(aDb);
			ppc.AddLong("IDDOC",aIdDocument);
			ppc.AddLong("IDBACK",aIdAnalysisBacks);

			long id = aDb.GetLongResult(sql, ppc);

			if (id == 0) {
				sql = "INSERT INTO RM_ANALYSISBACKSSTATE (IDANALYSISBACKSSTATE, IDDOCUMENT, IDANALYSISBACKS, BACKSTATE, NOTE, CREATEDBY, CREATEDAT) VALUES (RM_ANALYSISBACKSSTATE_SEQ.NEXTVAL, @IDDOC, @IDBACK, @ST, @N, @U, @NOW)";
			}
			else {
				sql = "UPDATE RM_ANALYSISBACKSSTATE SET BACKSTATE = @ST, NOTE = @N, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDDOCUMENT = @IDDOC AND IDANALYSISBACKS = @IDBACK";
			}
			ppc = new ParameterCollection(aDb);
			ppc.AddLong("IDDOC",aIdDocument);
			ppc.AddLong("IDBACK",aIdAnalysisBacks);
			ppc.AddInt("ST",aState);
			ppc.AddString("N",aNote);
			ppc.AddString("U",aUser);
			ppc.AddDateTime("NOW",DateTime.Now);
			aDb.ExecuteNonQuery(sql,ppc);
		}

		/// <summary>
		/// True when no active backpaper for the folder's type lacks a saved state. For example,
		/// with three active backpapers of which two have states, the count is 1 and the result is
		/// false.
		/// </summary>
		public static bool CheckAnalysisBackState(DBLib aDb, DBLib aWfDb, long aIdFolder)
		{
			isrRcbAnalysisFolder f = new isrRcbAnalysisFolder(aDb,aWfDb,aIdFolder);
			string colName		   = (f.AnalysisType == "APPROVAL")?("APPROVAL"):("REVIEW");
			string sql			   = "SELECT COUNT(1) FROM RM_ANALYSISBACKS A" +
				" LEFT OUTER JOIN RM_ANALYSISBACKSSTATE S ON (S.IDANALYSISBACKS = A.IDANALYSISBACKS AND S.IDDOCUMENT = @IDDOC)" +
				" WHERE A."+colName+" = 'Y' AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO AND S.BACKSTATE IS NULL";
			ParameterCollection ppc = new ParameterCollection(aDb);
			ppc.AddLong("IDDOC", f.IdBackpapersDoc);
			ppc.AddDateTime("NOW",DateTime.Now);

			return (aDb.GetLongResult(sql, ppc) == 0);
		}

		/// <summary>
		/// Requires a deadline of today or later, numeric gross income and GCC limit, and an
		/// integer max tenor. A deadline at midnight today passes. A null gross income, limit or
		/// tenor returns false.
		/// </summary>
		public static bool CheckAnalysisDeadline(DBLib aDb, DBLib aWfDb, long aIdFolder)
		{
			isrRcbAnalysisFolder f = new isrRcbAnalysisFolder(aDb, aWfDb,aIdFolder);
			if (f.GetDeadline() == null)
			{
				return false;
			}
			// Non-date values are rejected here, before Convert.ToDateTime, which would throw on
			// them.
			if (!Format.ObjectToDateTimeSafe(f.GetDeadline()).HasValue) {
				return false;
			}

			// The deadline is compared with DateTime.Today, so any time on the current day passes.
			if (Convert.ToDateTime(f.GetDeadline()) < DateTime.Today)
			{
				return false;
			}

			// The values are checked through their string form, so a stored number passes as long
			// as its text is a valid number.
			if (f.GetGrossIncome() == null || !Format.IsValidNumber(f.GetGrossIncome().ToString()))
			{
				return false;
			}

			if (f.GetGccLimit() == null || !Format.IsValidNumber(f.GetGccLimit().ToString()))
			{
				return false;
			}

			if (f.GetMaxTenor() == null || !Format.IsValidInteger(f.GetMaxTenor().ToString()))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Reopens a closed analysis. One transaction covers the INPROCESS state, the caller as
		/// OWNER, a new PRTE/0002/2 procedure and the partner-fusion check. The method returns
		/// whether that check changed the partner.
		/// </summary>
		public static bool ReopenAnalysis(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdUser, string aUser)
		{
			bool changePartner = false;
			try
			{
				aDb.BeginTransaction();
				isrRcbAnalysisFolder f = new isrRcbAnalysisFolder(aDb, aWfDb, aIdFolder);

				f.SetFolderState("INPROCESS", aIdUser, aUser, true);
				isrFolder.SetFolderUser(aDb, aIdFolder, aIdUser, "OWNER", true, aUser);
				isrFolder.CreateSubsequentProcedure(aDb, aWfDb, aIdFolder, "PRTE/0002/2", aIdUser, aUser, true, aIdUser);
				changePartner = SubjectDirectory.CheckPartnerFusionFolder(aDb, aIdFolder, f.IdPartner, aUser);

				aDb.CommitTransaction();

				// NewAnalysisVersion runs after the commit, so its document clone is not part of
				// the transaction above.
				NewAnalysisVersion(aDb, aWfDb, f, aIdUser, aUser);
			}
			catch (Exception e)
			{
				aDb.RollbackTransaction();
				throw new Exception(e.Message, e);
			}
			return changePartner;
		}

		/// <summary>
		/// Makes aIdUser the folder's user for one role group.
		/// </summary>
		public static void AddFolderRoleUser(DBLib aDb, long aIdFolder, long aIdRole, long aIdUser, string aUserExecuted)
		{
			// disable rights for previous owner         
			string sql = "SELECT COUNT(1) FROM RM_FOLDERROLEUSER WHERE IDFOLDER = @IDF AND IDUSERGROUP = @IDUG AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			ParameterCollection pms = new ParameterCollection(aDb);
			pms.AddLong("IDF",aIdFolder);
			pms.AddLong("IDUG",aIdRole);
			pms.AddDateTime("NOW",DateTime.Now);
	        
			long rowCount = aDb.GetLongResult(sql, pms);

			// Current holders are ended one second before now, so their rows no longer overlap the
			// new row that starts at now.
			if (rowCount > 0)
			{
				sql = "UPDATE RM_FOLDERROLEUSER SET VALIDTO = @BEFORESEC, LASTLYEDITEDAT = @NOW, LASTLYEDITEDBY = @U " 
					+ "WHERE IDFOLDER = @IDF AND IDUSERGROUP = @IDUG AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				pms = new ParameterCollection(aDb);
				pms.AddLong("IDF",aIdFolder);
				pms.AddLong("IDUG",aIdRole);
				pms.AddDateTime("BEFORESEC",DateTime.Now.AddSeconds(-1));
				pms.AddString("U",aUserExecuted);
				pms.AddDateTime("NOW",DateTime.Now);
				aDb.ExecuteNonQuery(sql, pms);
			}

			// save new user as owner
			sql = "INSERT INTO RM_FOLDERROLEUSER (IDFOLDERROLEUSER, IDFOLDER, IDUSERGROUP, IDUSER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)" 
				+ " VALUES (RM_FOLDERROLEUSER_SEQ.NEXTVAL, @IDF, @IDUG, @IDU, @NOW, @MAXDATE, @U, @NOW)";
			pms = new ParameterCollection(aDb);
			pms.AddLong("IDF",aIdFolder);
			pms.AddLong("IDUG",aIdRole);
			pms.AddLong("IDU",aIdUser);
			pms.AddDateTime("MAXDATE",Lib.sMaxDate);
			pms.AddString("U",aUserExecuted);
			pms.AddDateTime("NOW",DateTime.Now);
			aDb.ExecuteNonQuery(sql, pms);

			// For the ANA role, the new user is also recorded as the folder's ANALYST user.
			if (aIdRole == USERROLE_ANA)
			{
				isrFolder.SetFolderUser(aDb, aIdFolder, aIdUser, "ANALYST", true, aUserExecuted);
			}
		}

		/// <summary>
		/// Replaces a role user in transactions on both databases, without checking the results of
		/// BeginTransaction.
		/// </summary>
		public static void ChangeUser(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdRole, long aIdNewUser, string aUser)
		{
			aWfDb.BeginTransaction();
			aDb.BeginTransaction();

			try
			{                
				AddFolderRoleUser(aDb, aIdFolder, aIdRole, aIdNewUser, aUser);				

				string stepTemplateCode = isrFolder.GetActiveStepTemplateCode(aDb, aWfDb, aIdFolder);

				// OWNER and the active step owner follow the new user only when the role works in
				// the current step: AM in ST/0002/00001 or 00004, or ANA in the listed analyst
				// steps. Otherwise only the role row changes.
				if ( ( aIdRole == USERROLE_AM && (stepTemplateCode == "ST/0002/00001" 
					|| stepTemplateCode == "ST/0002/00004") ) 
					|| ( aIdRole == USERROLE_ANA && (stepTemplateCode == "ST/0002/00002" 
					|| stepTemplateCode == "ST/0002/00003" || stepTemplateCode == "ST/0002/00005" || stepTemplateCode == "ST/0002/00006"
					|| stepTemplateCode == "ST/0002/2/001") ))
				{ 
					isrFolder.SetFolderUser(aDb, aIdFolder, aIdNewUser, "OWNER", true, aUser);
					isrFolder.SetActiveStepOwner(aDb, aWfDb, aIdFolder, aIdNewUser);
				}
                
				aDb.CommitTransaction();
				aWfDb.CommitTransaction();
			}
			catch (Exception e)
			{
				aDb.RollbackTransaction();
				aWfDb.RollbackTransaction();
				throw new Exception("ChangeCurrentOwner failed: " + e.Message, e);
			}
		}

		/// <summary>
		/// Proposes the next step's owner from the first group allowed to act there. It uses that
		/// group's current role user on the folder, or else the group's only member. It returns
		/// false when the group has several members and none holds the role.
		/// </summary>
		public static bool GetAllowedNextStepOwner(DBLib aDb, DBLib aWfDb, long aIdFolder, out string aOwnerName, out long aIdNextOwner) {

			// return folder role user for next step as possible owner
			long idActualFolderStep           = isrFolder.GetFolderActiveStep(aDb, aWfDb, aIdFolder);
			long idNextStepId                 = wfStep.GetNextStepId(aWfDb, idActualFolderStep, true);
			long[] idAllowedSkGroupsToAct     = wfStep.getAllowedUserGroupsToAct(aWfDb, idNextStepId);
			bool isLoaded = GetFolderRoleUser(aDb, aIdFolder, idAllowedSkGroupsToAct[0], out aOwnerName, out aIdNextOwner);
			if (isLoaded) {
				return true;
			}

			DataTable users = RM.UserDb.GetUsersInGroup(aDb, idAllowedSkGroupsToAct[0]);
			if (users.Rows.Count == 1)
			{
				aOwnerName = users.Rows[0]["DISPLAYNAME"].ToString();
				aIdNextOwner = Convert.ToInt64(users.Rows[0]["IDUSER"]);
				return true;
			}

			return false;

		}
		
		/// <summary>
		/// Returns the folder's current role user for the first group allowed to act in the
		/// previous step, with no fallback to group members.
		/// </summary>
		public static bool GetAllowedPrevStepOwner(DBLib aDb, DBLib aWfDb, long aIdFolder, out string aOwnerName, out long aIdNextOwner) {
			
			// return previous step owner
			long idActualFolderStep       = isrFolder.GetFolderActiveStep(aDb, aWfDb, aIdFolder);
			wfStep activeStep			  = new wfStep(aWfDb, idActualFolderStep);
			long previousStepId			  = activeStep.GetPreviousStepId(true);
			long[] idGroupsAllowedToAct   = wfStep.getAllowedUserGroupsToAct(aWfDb, previousStepId);

			return GetFolderRoleUser(aDb, aIdFolder, idGroupsAllowedToAct[0], out aOwnerName, out aIdNextOwner);
		}

		/// <summary>
		/// Returns long.MinValue when the folder has no current AM who is still in the AM group.
		/// </summary>
		public static long GetFolderAM(DBLib aDb, long aIdFolder) {
			long result = long.MinValue;
			string roleOwnerName;
			GetFolderRoleUser(aDb, aIdFolder, USERROLE_AM, out roleOwnerName, out result);
			return result;
		}

		public static long GetFolderAnalyst(DBLib aDb, long aIdFolder) {
			long result = long.MinValue;
			string roleOwnerName;
			GetFolderRoleUser(aDb, aIdFolder, USERROLE_ANA, out roleOwnerName, out result);
			return result;
		}

		/// <summary>
		/// Finds the role user only while both the role row and that user's membership in the same
		/// group are valid now. A user who has left the group therefore no longer counts. On a
		/// miss, it returns false, a fixed placeholder name and long.MinValue.
		/// </summary>
		private static bool GetFolderRoleUser(DBLib aDb, long aIdFolder, long aIdRole, out string aUserName, out long aIdRoleUser) {
			// check if user/group can be taken because he is in same team
			string sqlFolderRoleUser = @"SELECT FU.IDUSER FROM RM_FOLDERROLEUSER FU
									INNER JOIN RM_USERINGROUP UG ON FU.IDUSER=UG.IDUSER AND FU.IDUSERGROUP=UG.IDUSERGROUP AND @NOW BETWEEN UG.VALIDFROM AND UG.VALIDTO
									WHERE FU.IDFOLDER = @IDF AND FU.IDUSERGROUP = @IDUG AND @NOW BETWEEN FU.VALIDFROM AND FU.VALIDTO";

			ParameterCollection ppc = new ParameterCollection(aDb);
			ppc.AddLong("IDF", aIdFolder);
			ppc.AddLong("IDUG", aIdRole);
			ppc.AddDateTime("NOW", DateTime.Now);
    
			long userRoleId = aDb.GetLongResult(sqlFolderRoleUser, ppc);
			if (userRoleId > 0) {
				aIdRoleUser = userRoleId;
				aUserName = RM.UserDb.GetCachedUserDisplayName(aDb, userRoleId);
				return true;
			}

			aUserName = "Nenalezen nový vlastník";
			aIdRoleUser = long.MinValue;
			return false;
		}

		/// <summary>
		/// True when the user holds any current role on the folder.
		/// </summary>
		public static bool IsUserFolderUser(DBLib aDb, long aIdFolder, long aIdUser) {
			string sqlFolderRoleUser = "SELECT COUNT(1) FROM RM_FOLDERROLEUSER WHERE IDFOLDER = @IDF AND IDUSER = @IDU AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			ParameterCollection ppc  = new ParameterCollection(aDb);
			ppc.AddLong("IDF", aIdFolder);
			ppc.AddLong("IDU", aIdUser);
			ppc.AddDateTime("NOW", DateTime.Now);
			return (aDb.GetLongResult(sqlFolderRoleUser, ppc) > 0);
		}

		/// <summary>
		/// Returns the folder's state code. Rows[0] throws when the folder id does not exist.
		/// </summary>
		public static string GetFolderState(DBLib aDb, long aIdFolder) {
			string sqlFolder = @"SELECT FST.CODE FROM RM_FOLDERSTATETYPE FST JOIN RM_FOLDER F ON F.IDFOLDERSTATETYPE = FST.IDFOLDERSTATETYPE 
									WHERE F.IDFOLDER = @IDF";
			ParameterCollection ppc = new ParameterCollection(aDb);
			ppc.AddLong("IDF", aIdFolder);
			DataTable dtFolder = new DataTable();
			aDb.FillDataTable(dtFolder, sqlFolder, ppc);
			return dtFolder.Rows[0]["CODE"].ToString();
		}

		/// <summary>
		/// codes: skip options
		/// </summary>
		public static DataTable GetStepsForAnaSkip() {
			// A fixed list built in code, not read from the database. The codes are the targets
			// accepted by JumpToNextNextStep.
			return new DataTable() {
				Columns = {"STEPNAME", "STEPTEMPLATECODE"},
				Rows = {
					new object[] {"Odpovědi na dotazy analytika", "ST/0002/00004"},
					new object[] {"Zpracování analýzy", "ST/0002/00006"},
				}
			};
		}

		/// <summary>
		/// Closes the active step with a NEXT action, then walks forward through next steps. Each
		/// step passed over is canceled, until one with the requested template code is opened for
		/// aIdNextStepOwner. The method throws when the chain ends first.
		/// </summary>
		public static void JumpToNextNextStep(DBLib aDb, DBLib aWfDb, long aIdFolder, string aStepToJumpTemplateCode, long aIdNextStepOwner, long aIdUser, string aUser, string aLanguage)
		{
			// Only 0 is rejected here. A long.MinValue owner id passes this check.
			if (aIdNextStepOwner == 0) {
				throw new ArgumentException(String.Format("Parameter has invalid value: {0}", aIdNextStepOwner), "aIdNextstepOwner");
			}
			bool isTd = aWfDb.BeginTransaction();
			try
			{                
				// close current step
				long idActStepId = isrFolder.GetFolderActiveStep(aDb, aWfDb, aIdFolder);
				wfStep actStep = new wfStep(aWfDb, idActStepId);
				actStep.InsertStepAction("NEXT", aIdUser);
				actStep.SetObjectState("CLOSED", aIdUser);             
       
				// find subsequent steps
				while (true)
				{
					long idStep = actStep.GetNextStepId(true);       
					if (idStep == long.MinValue) {
						throw new Exception("Can not find specified step for open (CODE: " + aStepToJumpTemplateCode + ").");
					}
					
					actStep = new wfStep(aWfDb, idStep);

					if (actStep.getCodeStepTemplate().Equals(aStepToJumpTemplateCode))
					{
						actStep.InsertStepAction("OPEN", aIdUser);
						actStep.SetObjectState("INPROCESS", aIdUser);
						actStep.AddStepOwner(aIdNextStepOwner, aIdUser);
						break;
					}
					else
					{
						actStep.SetObjectState("CANCELED", aIdUser);
					}
				}

				if (isTd) {
					aWfDb.CommitTransaction();
				}

				// The OWNER updates run after the workflow commit, first for aIdUser and then for
				// aIdNextStepOwner. They are outside the rolled-back transaction.
				isrFolder.SetFolderUser(aDb, aIdFolder, aIdUser, "OWNER", true, aUser);
				isrFolder.SetFolderUser(aDb, aIdFolder, aIdNextStepOwner, "OWNER", true, aUser);
			}
			catch (Exception ex)
			{
				if (isTd) {
					try { aWfDb.RollbackTransaction(); } catch {} 
				}
				throw new Exception(ex.Message, ex);
			}
		}

		/// <summary>
		/// Clones the CA extension document and reports the new version through AnalysisEventBll,
		/// using the folder id, doc.ID after the clone and the folder's analysis process.
		/// </summary>
		public static void NewAnalysisVersion(DBLib aDb, DBLib aWfDb, isrRcbAnalysisFolder folder, long aIdUser, string aUser)
		{
			// Nova verze analýzy, reset simulace (nově jsou hodnoty vždy v ISRu)
			isrDocument doc = new isrDocument(aDb, folder.IdCAExtDoc);
			doc.CloneDocument(aIdUser, aUser);
			AnalysisEventBll.NewVersion(folder.ID, doc.ID, folder.AnalysisProcess, aIdUser, aUser);
		}

	}
}
