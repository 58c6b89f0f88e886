/*
 * Maps one RM_DOCUMENT row to an object, along with its state history, its folder links and its
 * related rows. Load fills a one-row typed dataset from RM_DOCUMENT joined to the type and state
 * tables, then caches the property values that are current now. Save inserts or updates that row
 * and records the state through SetDocState, inside a transaction it opens only when the caller
 * has not opened one. CloneDocument and CopyDocumentToOtherFolder save a new row through the same
 * Save, then copy RM_DOCUMENTEX, attachments, items and folder links from the old id. Load(aId,
 * aIdUser) also computes the edit, approve and clone flags from the folder state, the active step,
 * the step owner and the team.
 */
using System;
using System.Collections;
using System.Data;
using RB.Isor.Common.Lists;
using log4net;

namespace cz.belletix.ISRCorporateBase
{
	/// <summary>Objekt isrDocument - popisující záznam v tabulce RM_DOCUMENT a podtabuklách RM_DOCUMENTEX atd.</summary>
	public class isrDocument : isrObject
	{
		/// <summary>
		/// Used only by SetDocState, which logs a failure here before it wraps the exception and
		/// rethrows it.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Holds exactly one tblIsrDocument row once createNewDsRow or a successful Load has run.
		/// Both replace the whole dataset rather than clearing it.
		/// </summary>
		protected TypedDataSets.tdsIsrDocument DS = new TypedDataSets.tdsIsrDocument();
		/// <summary>
		/// Maps a property CODE to its loaded isrValue. Only GetDocValues fills it, during Load, so
		/// GetProperty and SaveDocumentValues need a loaded document.
		/// </summary>
		protected Hashtable mProperties;
		/// <summary>
		/// These three flags are computed only by Load(aId, aIdUser) for that user. They stay false
		/// after a plain Load(aId) and are not recomputed when the state later changes.
		/// </summary>
		private bool mCanEditDocument = false;
		private bool mCanApproveDocument = false;
		private bool mCanCloneDocument = false;

		protected TypedDataSets.tdsIsrDocument.tblIsrDocumentRow DR
		{
			// Always the first row of the table. If a Load found no document, the table is empty
			// and this indexer throws.
			get{ return DS.tblIsrDocument[0]; }
		}
		#region Public Property
		public string Code
		{
			get{ return DR.CODE; }
			// Every setter uses this pattern: the changed flag is sticky, so once it is true it
			// stays true until a successful Save clears it. Assigning an equal value leaves the
			// flag alone.
			set{ mIsChanged = mIsChanged || (value != DR.CODE); DR.CODE = value; }
		}

		public string Name
		{
			get{ return DR.NAME; }
			set{ mIsChanged = mIsChanged || (value != DR.NAME); DR.NAME = value; }
		}
		public Int32 Version
		{
			// Save sets this to 1 on insert when it is 0 or Int32.MinValue. CloneDocument raises
			// it by one, and CopyDocumentToOtherFolder resets it to 1.
			get{ return DR.VERSION; }
		}
		public string Note
		{
			get{ return DR.NOTE; }
			set{ mIsChanged = mIsChanged || (value != DR.NOTE); DR.NOTE = value; }
		}
		public long IdDocumentType
		{
			// Only SetDocumentType changes the type. Save writes this id on insert and never
			// updates it.
			get{ return DR.IDDOCUMENTTYPE; }
		}
		public bool SetDocumentType(long aIdDocType)
		{
			// Once a type code is present, the type is fixed: the call only reports whether the
			// requested id equals the current one and writes nothing. Otherwise it looks the type
			// up, copies its id, code and name into the row and raises the changed flag. A failing
			// query returns false.
			if(DocumentTypeCode != string.Empty)
				return (aIdDocType == IdDocumentType);

			DataTable dt;
			try
			{
				// 2005-12-06: Změny v rm_documenttype
				string sql = "SELECT * FROM RM_DOCUMENTTYPE WHERE IDDOCUMENTTYPE = @IDTYPE AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(DB);
				pars.AddLong("IDTYPE", aIdDocType);
				// NOW restricts the lookup to type rows whose VALIDFROM–VALIDTO interval contains
				// the current time.
				pars.AddDateTime("NOW", DateTime.Now);
				dt = new DataTable();
				DB.FillDataTable(dt, sql, pars);
			}
			catch(Exception)
			{
				return false;
			}
			// Only the first returned row is used.
			DR.IDDOCUMENTTYPE = Convert.ToInt64(dt.Rows[0]["IDDOCUMENTTYPE"]);
			DR.DOCUMENTTYPECODE = Convert.ToString(dt.Rows[0]["CODE"]);
			DR.DOCUMENTTYPENAME = Convert.ToString(dt.Rows[0]["NAME"]);
			mIsChanged = true;
			return true;
		}
		/// <summary>
		/// Same flow as the id overload, but the lookup is by code. When a type is already set, the
		/// check is the case-sensitive string Equals on the code passed in.
		/// </summary>
		public bool SetDocumentType(string aDocTypeCode)
		{
			if(DocumentTypeCode != string.Empty)
				return aDocTypeCode.Equals(DocumentTypeCode);

			DataTable dt;
			try
			{
				// 2005-12-06: Změny v rm_documenttype
				string sql = "SELECT * FROM RM_DOCUMENTTYPE WHERE CODE = @CODE AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(DB);
				pars.AddString("CODE", aDocTypeCode);
				pars.AddDateTime("NOW", DateTime.Now);
				dt = new DataTable();
				DB.FillDataTable(dt, sql, pars);
			}
			catch(Exception)
			{
				return false;
			}
			// The code, name and id come from the database row, not from the argument.
			DR.IDDOCUMENTTYPE = Convert.ToInt64(dt.Rows[0]["IDDOCUMENTTYPE"]);
			DR.DOCUMENTTYPECODE = Convert.ToString(dt.Rows[0]["CODE"]);
			DR.DOCUMENTTYPENAME = Convert.ToString(dt.Rows[0]["NAME"]);
			mIsChanged = true;
			return true;
		}

		public string DocumentTypeCode
		{
			// Code and name come from the RM_DOCUMENTTYPE join in Load or from SetDocumentType.
			// Save stores only IDDOCUMENTTYPE.
			get{ return DR.DOCUMENTTYPECODE; }
		}
		public string DocumentTypeName
		{
			get{ return DR.DOCUMENTTYPENAME; }
		}

		public long IdPartner
		{
			get{ return DR.IDPARTNER; }
			set{ mIsChanged = mIsChanged || (value != DR.IDPARTNER); DR.IDPARTNER = value; }
		}

		public long IdDocumentStateType
		{
			// State id, code and name are set only by Load and by SetDocState. Save resolves the
			// stored state from a state code, not from these fields.
			get{ return DR.IDDOCUMENTSTATETYPE; }
		}
		public string DocumentStateCode
		{
			get{ return DR.DOCUMENTSTATECODE; }
		}

		public string DocumentStateName
		{
			get{ return DR.DOCUMENTSTATENAME; }
		}

		public DateTime Issued
		{
			get{ return DR.ISSUED; }
			// On insert Save replaces this with the current time, so a value set before the first
			// save is lost. Updates write it as set.
			set{ mIsChanged = mIsChanged || (value != DR.ISSUED); DR.ISSUED = value; }
		}

		public long IdUserCreatedBy
		{
			get{ return DR.IDUSERCREATEDBY; }
		}
		public string CreatedBy
		{
			get{ return DR.CREATEDBY; }
		}
		public DateTime CreatedAt
		{
			get{ return DR.CREATEDAT; }
		}

		public bool ManuallyCreated
		{
			// True only when the column holds exactly "Y". Save writes "Y" or "N" from this
			// property, so a stored "y" reads as false and is saved back as "N".
			get{ return (DR.MANUALLYCREATED.ToString() == "Y"); }
		}

		public long IdDocumentClonedFrom
		{
			// Save writes this on insert only when it is greater than 0, and writes NULL
			// otherwise.
			get{ return DR.IDDOCUMENTCLONEDFROM; }
		}

		public long IdUserEditedBy
		{
			get{ return DR.IDUSEREDITEDBY; }
		}
		public string LastlyEditedBy
		{
			get{ return DR.LASTLYEDITEDBY; }
		}
		public DateTime LastlyEditedAt
		{
			get{ return DR.LASTLYEDITEDAT; }
		}
		public string LastlyAuthBy
		{
			get{ return DR.LASTLYAUTHBY; }
		}
		public DateTime LastlyAuthDate
		{
			get{ return DR.LASTLYAUTHDATE; }
		}

		public DateTime PropCondDate
		{
			// Filled only by Load. No code here writes it.
			get{ return DR.PROPCONDDATE; }
		}

		public bool CanEditDocument
		{
			// These getters return the flags fixed at the last Load(aId, aIdUser).
			get{ return mCanEditDocument; }
		}
		public bool CanApproveDocument
		{
			get{ return mCanApproveDocument; }
		}
		public bool CanCloneDocument
		{
			get{ return mCanCloneDocument; }
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// Builds an empty row so the properties and setters work before anything is saved. The
		/// first Save takes the insert path while mID is not positive.
		/// </summary>
		public isrDocument(cz.belletix.db.DBLib DBLib) : base(DBLib)
		{
			createNewDsRow();
		}
		/// <summary>
		/// Passes the id to the base constructor and builds no row here.
		/// </summary>
		public isrDocument(cz.belletix.db.DBLib DBLib, long ID) : base(DBLib, ID)
		{
		}

		protected override void createNewDsRow()
		{
			// Discards any previous dataset and adds one fresh row, then runs ReplaceDBNulls on
			// the new dataset.
			DS = new TypedDataSets.tdsIsrDocument();
			TypedDataSets.tdsIsrDocument.tblIsrDocumentRow newDr = DS.tblIsrDocument.NewtblIsrDocumentRow();
			DS.tblIsrDocument.AddtblIsrDocumentRow(newDr);
			JamesBase.jmsObject.ReplaceDBNulls(DS);
		}
		protected override void setMyEntity()
		{
			// Save builds its INSERT and UPDATE statements from Entity.
			mEntity = "RM_DOCUMENT";
		}

		public bool Load(long aId, long aIdUser)
		{
			bool ret = Load(aId);
			if(ret)
			{
				// Runs only after a successful load, because each check reads the freshly loaded
				// state code and ID. A failed load leaves the flags at their previous values.
				mCanEditDocument = SetCanEditDocument(aIdUser);
				mCanApproveDocument = SetCanApproveDocument(aIdUser);
				mCanCloneDocument = SetCanCloneDocument(aIdUser);
			}
			return ret;
		}
		/// <summary>Nahraji data dle zadaného identifikátoru.</summary>
		public override bool Load(long aId)
		{
			// The load event fires before any query, even when the id turns out not to exist.
			CallLoadEvent(this);
			// 2005-12-06: Změny v rm_documenttype
			mSqlString = "SELECT D.*, T.CODE DOCUMENTTYPECODE, T.NAME DOCUMENTTYPENAME, S.CODE DOCUMENTSTATECODE, S.NAME DOCUMENTSTATENAME" +
				" FROM RM_DOCUMENT D JOIN RM_DOCUMENTTYPE T ON (D.IDDOCUMENTTYPE = T.IDDOCUMENTTYPE) JOIN RM_DOCUMENTSTATETYPE S ON (D.IDDOCUMENTSTATETYPE = S.IDDOCUMENTSTATETYPE)" +
				" WHERE D.IDDOCUMENT = @ID";
			cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(DB);
			pars.AddLong("ID", aId);
			// The dataset is replaced before the fill, so earlier in-memory data is gone even if
			// no row is found. The inner joins mean a document whose type or state id has no match
			// also yields zero rows.
			DS = new TypedDataSets.tdsIsrDocument();
			DB.FillDataTable(DS.tblIsrDocument, mSqlString, pars);
			JamesBase.jmsObject.ReplaceDBNulls(DS);
			// Runs whether or not the row was found, so mProperties is rebuilt each time. It is
			// empty for an id that has no values.
			GetDocValues(aId);
			// Success requires exactly one row. Otherwise mID goes to 0, so a later Save would
			// take the insert path.
			if(DS.tblIsrDocument.Rows.Count == 1)
			{
				mID = aId;
				mIsLoaded = true;
				return true;
			}
			else
			{
				mID = 0;
				mIsLoaded = false;
				return false;
			}
		}
		
		/// <summary>
		/// Marked obsolete with error set, so a direct call does not compile. A call through an
		/// isrObject reference still reaches this override and gets 0.
		/// </summary>
		[Obsolete("Použijte metodu Save(Int64 aIdUser, string aUser)", true),]
		public override long Save()
		{
			return 0;
		}
		public virtual long Save(long aIdUser, string aUser)
		{
			if(this.DocumentStateCode == string.Empty)
				return -1001;		// missing
			// Re-saves with the current state code. The -1001 above is returned without any
			// database access when no state code is loaded.
			return Save(this.DocumentStateCode, aIdUser, aUser, false);
		}
		public virtual long Save(string aDocStateCode, long aIdUser, string aUser)
		{
			// Passes aSaveAlways as false and, through the next overload, aCreateEx as true.
			return Save(aDocStateCode, aIdUser, aUser, false);
		}
		public virtual long Save(string aDocStateCode, long aIdUser, string aUser, bool aSaveAlways)
		{
			return Save(aDocStateCode, aIdUser, aUser, aSaveAlways, true);
		}
		public virtual long Save(string aDocStateCode, long aIdUser, string aUser, bool aSaveAlways, bool aCreateEx)
		{
			
			// A different target state counts as a change, so a save that only moves the state
			// still writes. When nothing changed and aSaveAlways is false, the method returns 0
			// before the save event and any database access.
			if(!aDocStateCode.Equals(this.DocumentStateCode))
				mIsChanged = true;

			if(!mIsChanged  && !aSaveAlways)
				return 0;
			else
				CallSaveEvent(this);
			// These snapshots let the catch restore the id and the forced flag after a failed
			// insert.
			long lIdBeforeSave = mID;
			bool lIdForcedBeforeSave = mIsIDForced;
			bool bTran = false;
			try
			{
				// Begins, commits or rolls back only when no transaction was open. Otherwise the
				// caller, such as CloneDocument, owns the transaction and decides the outcome.
				bTran = DB.IsTransactionOpen;
				if(!bTran)
					DB.BeginTransaction();
				cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(DB);
				DateTime now = DateTime.Now;

				// The insert path is taken for a new or reset id (mID ≤ 0) or when an id is
				// forced. Everything else updates the existing row.
				if(mID <= 0 || mIsIDForced)
				{
					// setNewId sets mID from the Oracle sequence, so the IDDOC parameter and the
					// later SetDocState call both use the new id.
					DR.IDDOCUMENT = setNewId();
					// Every insert generates a fresh code, replacing any Code a caller assigned.
					DR.CODE = GenNewDocCode(now);

					DR.IDUSERCREATEDBY = aIdUser;
					DR.CREATEDBY = aUser;
					DR.CREATEDAT = now;
					// A clone enters here with its raised version, so that version is kept. Only 0
					// or Int32.MinValue becomes 1.
					if(DR.VERSION == Int32.MinValue || DR.VERSION == 0)
						DR.VERSION = 1;
					DR.ISSUED = now;		// Date of issue of document

					
					// The state id is resolved inside the INSERT by a subquery on the state code,
					// so an unknown code stores NULL rather than failing the lookup here.
					mSqlString = "INSERT INTO " + Entity + " (IDDOCUMENT, CODE, NAME, VERSION, NOTE, IDDOCUMENTTYPE, IDPARTNER, IDDOCUMENTSTATETYPE, ISSUED, MANUALLYCREATED, IDUSERCREATEDBY, CREATEDBY, CREATEDAT, IDDOCUMENTCLONEDFROM)" +
						"VALUES (@IDDOC, @CODE, @N, @VER, @NOTE, @IDDOCUMENTTYPE, @IDPARTNER, (SELECT IDDOCUMENTSTATETYPE FROM RM_DOCUMENTSTATETYPE WHERE CODE = @STATECODE), @ISSUED, @MANUALLY, @IDUSER, @USERNAME, @NOW, @IDCF)";
					// 2005-12-06: Změny v rm_documenttype.... od teď zde neukládáme IDDOCUMENTSTATETYPE jako statický atribut, ale pomocí jeho Code do funkce SetDocState už se naplní

					pars.AddLong("IDDOC", mID);
					pars.AddString("CODE", this.Code);
					pars.AddString("N", this.Name);
					pars.AddLong("VER", this.Version);
					pars.AddString("NOTE", this.Note);
					pars.AddLong("IDDOCUMENTTYPE", this.IdDocumentType);
					pars.AddLong("IDPARTNER", this.IdPartner);
					pars.AddString("STATECODE", aDocStateCode);
					pars.AddDateTime("ISSUED", this.Issued);
					pars.AddString("MANUALLY", (this.ManuallyCreated)? "Y": "N");

					pars.AddLong("IDUSER", aIdUser);
					pars.AddString("USERNAME", aUser);
					pars.AddDateTime("NOW", now);
					// Without a positive source id, the placeholder is replaced by the literal
					// NULL and no IDCF parameter is bound.
					if (this.IdDocumentClonedFrom > 0) pars.AddLong("IDCF", this.IdDocumentClonedFrom); else mSqlString = mSqlString.Replace("@IDCF", "NULL");

					mDB.ExecuteNonQuery(mSqlString, pars);

					// The clone paths pass false and copy RM_DOCUMENTEX from the old document
					// instead.
					if(aCreateEx)
					{
						mSqlString = "INSERT INTO RM_DOCUMENTEX (IDDOCUMENT, FIRSTVERSINSTEP";
						// Only type id 1001 adds the IDCURRENCYMISMATCH column. Its value comes
						// from the CurrencyMismatch detail that is valid now.
						mSqlString += (this.IdDocumentType == 1001) ? ", IDCURRENCYMISMATCH) VALUES (@ID, 'Y', @IDCM)" : ") VALUES (@ID, 'Y')";
						
						pars = new cz.belletix.db.ParameterCollection(DB);
						pars.AddLong("ID", mID);
						if (this.IdDocumentType == 1001)
						{
							CurrencyMismatch CM = CurrencyMismatch.GetValidDetail(this.mDB, DateTime.Now);
							pars.AddLong("IDCM", CM.Id);
						}
						mDB.ExecuteNonQuery(mSqlString, pars);
					}
					// With aUpdateRMdoc false, the INSERT above has already stored the state.
					// SetDocState loads the state id, code and name into the row and adds the
					// RM_DOCUMENTSTATE history row inside this transaction.
					SetDocState(aDocStateCode, aIdUser, aUser, false);
					// Cleared only after a successful insert, so the next Save updates this row.
					mIsIDForced = false;
				}
				else
				{
					// SetDocState runs first so that IdDocumentStateType already holds the new
					// state's id when it is bound to the UPDATE. CODE, VERSION and the type are
					// not updated.
					SetDocState(aDocStateCode, aIdUser, aUser, false);
					DR.IDUSEREDITEDBY = aIdUser;
					DR.LASTLYEDITEDBY = aUser;
					DR.LASTLYEDITEDAT = now;
					mSqlString = "UPDATE " + Entity + " SET NAME = @NAME, NOTE = @NOTE, IDPARTNER = @IDPARTNER, IDDOCUMENTSTATETYPE = @IDDOCUMENTSTATETYPE, ISSUED = @ISSUED, IDUSEREDITEDBY = @IDUSER, LASTLYEDITEDBY = @USERNAME, LASTLYEDITEDAT = @NOW WHERE IDDOCUMENT = @ID";
					// 2005-12-06: Změny v rm_documenttype....
					pars.AddString("NAME", Name);
					pars.AddString("NOTE", Note);
					pars.AddLong("IDPARTNER", this.IdPartner);
					pars.AddLong("IDDOCUMENTSTATETYPE", this.IdDocumentStateType);
					pars.AddDateTime("ISSUED", this.Issued);

					pars.AddLong("IDUSER", aIdUser);
					pars.AddString("USERNAME", aUser);
					pars.AddDateTime("NOW", DateTime.Now);
					pars.AddLong("ID", mID);

					mDB.ExecuteNonQuery(mSqlString, pars);
				}

				// The changed flag is cleared only after commit, or after all statements succeed
				// inside a caller's transaction.
				if(!bTran)
					DB.CommitTransaction();
				mIsChanged = false;
				return ID;
			}
			catch(Exception e)
			{
				// Rollback errors are discarded so that the original exception is the one recorded
				// in mLastError.
				if(!bTran)
					try{DB.RollbackTransaction();}
					catch{}
				// The insert is rolled back, here or by the caller that owns the transaction, so a
				// retry inserts again.
				mID = lIdBeforeSave;
				mIsIDForced = lIdForcedBeforeSave;
				mLastError = e;
				// A jmsException returns its RetId, and any other exception returns
				// Int64.MinValue. CreateEmptyDocument and the clone methods treat any result ≤ 0
				// as failure and throw mLastError.
				return (e as JamesBase.jmsException) == null ? Int64.MinValue : ((JamesBase.jmsException)e).RetId;
			}

		}
		
		/// <summary>Uloží do RM_DOCUMENTEX uživatele, který dokument zpracoval, a datum zpracování</summary>
		/// <param name="aIdUser"></param>
		public void SaveProcessedUser(long aIdUser)
		{
			// Writes the user and the current time to the RM_DOCUMENTEX row for ID. If no such row
			// exists, nothing changes, and any exception is caught with nothing reported to the
			// caller.
			try	
			{				
				mSqlString = "UPDATE " + "RM_DOCUMENTEX" + " SET IDUSERPROCESSEDBY = @IDU, VALIDITYDATE = @NOW WHERE IDDOCUMENT = @ID";
				
				cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(DB);
				pars.AddLong("IDU", aIdUser);
				pars.AddLong("ID", ID);
				pars.AddDateTime("NOW", DateTime.Now);
				
				DB.ExecuteNonQuery(mSqlString, pars);
			}
			catch(Exception)
			{
			}
		}
		
		protected long setNewId()
		{
			// Each call consumes one value of the Oracle sequence, even if the insert that follows
			// rolls back.
			mSqlString = "SELECT RM_DOCUMENT_SEQ.NEXTVAL FROM DUAL";
			DataTable dt = new DataTable();
			cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(DB);
			DB.FillDataTable(dt, mSqlString, pars);
			mID = Convert.ToInt64(dt.Rows[0]["NEXTVAL"]);
			return ID;
		}
		public string GenNewDocCode(DateTime aNow)
		{
			string code = DocumentTypeCode;
			// A code with no '/' is used whole as the prefix.
			int i = code.IndexOf('/');
			if(i != -1)
				code = code.Substring(0,i);
			// Prefix is the type code cut at the first '/', then year and month (month not
			// zero-padded), then a six-digit counter. For "C_OLI/001" in March this gives
			// "C_OLI/<year>/3/000042".
			code = code + "/" + aNow.Year + "/" + aNow.Month + "/";
			// The prefix string itself goes to Lib.GetSequenceNextVal, so the counter is requested
			// per prefix. The format pads to at least six digits: 42 prints as 000042, while
			// 1234567 prints in full as seven digits.
			code = code + string.Format("{0:000000}", Lib.GetSequenceNextVal(DB, code));
			return code;
		}
		
		/// <summary>
		/// Looks up the state by code, copies it into the row, then compares it with the currently
		/// valid RM_DOCUMENTSTATE row. If exactly one current row has the same state id, nothing is
		/// written. Otherwise any current rows are closed and a new row runs from now to
		/// Lib.sMaxDate. With aUpdateRMdoc true, RM_DOCUMENT itself is also updated.
		/// </summary>
		public void SetDocState(string aDocStateCode, long aIdUser, string aUser, bool aUpdateRMdoc)
		{
			mSqlString = "";
			DateTime now = DateTime.Now;

			// Na zacatku a pote vzdy se hodnota MIsChanged vrati do stavu pred provedenim teto funkce a pokud se neco zmenilo pak se nastavi na true
			// Je to zde proto, ze funkce zpusobuje uzivatelskou zmenu i kdyz nema.
			cz.belletix.db.ParameterCollection pars;
			DataTable dt;
			// prevIsChange is restored only after RM_DOCUMENT has been written directly. In the
			// other paths the flag stays raised for the enclosing Save, which clears it on
			// success.
			bool prevIsChange = this.mIsChanged;
			this.mIsChanged = mIsChanged || (this.DocumentStateCode != aDocStateCode);
			
			// Owns the transaction only when none is open, as in ApproveDocument. Inside Save the
			// caller's transaction is reused.
			bool bTran = DB.IsTransactionOpen;
			if(!bTran)
				DB.BeginTransaction();
			try
			{
				// nejprve zjistim ID typu nove doslych dokumentu
				// 2005-12-06: Změny v rm_documenttype
				mSqlString = "SELECT * FROM RM_DOCUMENTSTATETYPE WHERE CODE = @CODE";
				pars = new cz.belletix.db.ParameterCollection(DB);
				pars.AddString("CODE", aDocStateCode);
				dt = new DataTable();
				DB.FillDataTable(dt, mSqlString, pars);
				// These in-memory fields change before the history writes, and the catch below
				// does not revert them.
				DR.IDDOCUMENTSTATETYPE = Convert.ToInt64(dt.Rows[0]["IDDOCUMENTSTATETYPE"]);
				DR.DOCUMENTSTATECODE = Convert.ToString(dt.Rows[0]["CODE"]);
				DR.DOCUMENTSTATENAME = Convert.ToString(dt.Rows[0]["NAME"]);
				
				// 2005-12-06: Změny v rm_documenttype
				// tak a ted zkontrolujeme, ze jsme uz neco zadali v RM_DOCUMENTSTATETYPE
				mSqlString = "SELECT COUNT(1) CNT FROM RM_DOCUMENTSTATE WHERE IDDOCUMENT = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				pars = new cz.belletix.db.ParameterCollection(DB);
				pars.AddLong("ID", mID);
				pars.AddDateTime("NOW", now);
				dt = new DataTable();
				DB.FillDataTable(dt, mSqlString, pars);
				int cnt = Convert.ToInt32(dt.Rows[0]["CNT"]);
				// Examples: a new document has cnt 0, so a row is inserted. cnt 1 with the same
				// state id writes nothing. cnt 2 closes both rows and inserts one.
				long docStateId = 0;
				// 2005-12-06: Změny v rm_documenttype
				if(cnt == 1)
				{
					mSqlString = "SELECT IDDOCUMENTSTATETYPE FROM RM_DOCUMENTSTATE WHERE IDDOCUMENT = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
					pars = new cz.belletix.db.ParameterCollection(DB);
					pars.AddLong("ID", mID);
					pars.AddDateTime("NOW", now);
					dt = new DataTable();
					DB.FillDataTable(dt, mSqlString, pars);
					docStateId = Convert.ToInt64(dt.Rows[0]["IDDOCUMENTSTATETYPE"]);
				}
				// 2005-12-06: Změny v rm_documenttype
				if(cnt != 1 || docStateId != this.IdDocumentStateType)
				{
					// 2005-12-06: Změny v rm_documenttype
					mSqlString = "UPDATE RM_DOCUMENTSTATE SET VALIDTO = @BEFORESEC WHERE IDDOCUMENT = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
					pars = new cz.belletix.db.ParameterCollection(DB);
					// 2005-06-21: ukládal se validto v milisekundách a tak se stávalo, že se nalezly dva záznamy
					pars.AddDateTime("BEFORESEC", now.AddSeconds(-1));
					pars.AddDateTime("NOW", DateTime.Now);
					pars.AddLong("ID", mID);
					mDB.ExecuteNonQuery(mSqlString, pars);

					// 2005-12-06: Změny v rm_documenttype
					mSqlString = "INSERT INTO RM_DOCUMENTSTATE (IDDOCUMENTSTATE, IDDOCUMENT, IDDOCUMENTSTATETYPE, IDUSER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) VALUES (RM_DOCUMENTSTATE_SEQ.NEXTVAL, @ID, @IDSTATE, @IDUSER, @NOW, @MAXDATE, @USERNAME, @NOW)";
					// The new history row records the state id just resolved above, not a value
					// from the caller.
					pars = new cz.belletix.db.ParameterCollection(DB);
					pars.AddLong("ID", mID);
					pars.AddLong("IDSTATE", this.IdDocumentStateType);
					pars.AddLong("IDUSER", aIdUser);
					pars.AddDateTime("NOW", now);
					pars.AddDateTime("MAXDATE", Lib.sMaxDate);
					pars.AddString("USERNAME", aUser);
					
					// ReturnCheck is given the affected-row count and 1 as the expected count.
					JamesBase.jmsException.ReturnCheck(mDB.ExecuteNonQuery(mSqlString, pars), 1, this);
					
					// taky neva je treba zavolat funkce pro nastaveni stavu dokumentu v RM_DOCUMENT
					// 2005-12-06: Změny v rm_documenttype
					if(aUpdateRMdoc)
					{
						// Used by ApproveDocument. Save passes false because its own INSERT or
						// UPDATE already writes the state.
						mSqlString = "UPDATE RM_DOCUMENT SET IDDOCUMENTSTATETYPE = @IDSTATE, IDUSEREDITEDBY = @IDUSER, LASTLYEDITEDBY = @USERNAME, LASTLYEDITEDAT = @NOW WHERE IDDOCUMENT = @ID";
						pars = new cz.belletix.db.ParameterCollection(DB);
						// 2005-12-06: Změny v rm_documenttype
						pars.AddLong("IDSTATE", this.IdDocumentStateType);
						pars.AddLong("ID", mID);
						pars.AddLong("IDUSER", aIdUser);
						pars.AddString("USERNAME", aUser);
						pars.AddDateTime("NOW", DateTime.Now);

						JamesBase.jmsException.ReturnCheck(mDB.ExecuteNonQuery(mSqlString, pars), 1, this);

						// Only here is the previous flag put back, because the database row
						// already carries the new state.
						this.mIsChanged = prevIsChange;
					}
				}
				if(!bTran)
					DB.CommitTransaction();
			}
			catch(Exception ex)
			{
				// The transaction is rolled back only if this method began it. Otherwise the
				// wrapped exception reaches the owner, such as Save's catch.
				if(!bTran)
					DB.RollbackTransaction();
				log.Error(ex);
				// The message carries the document id, type code and target state. The original
				// exception is kept as the inner exception.
				throw new Exception(string.Format("SetDocState IdDocument:{0} Type:{1} StateTo:{2} ERROR: {3}", mID, DocumentTypeCode, aDocStateCode, ex.Message), ex);
			}
		}

		/// <summary>
		/// SetDocumentType fails if the type lookup fails, or if this object already has a
		/// different type. Both cases raise ArgumentException before anything is written.
		/// </summary>
		public long CreateEmptyDocument(string aDocumentTypeCode, string aDocumentStateCode, long aIdPartnerOwner, string aManuallyCreated, long aIdUser, string aUser)
		{
			if(!SetDocumentType(aDocumentTypeCode))
				throw new ArgumentException("DocumentType " + aDocumentTypeCode + " is not implemented!");
			DR.MANUALLYCREATED = aManuallyCreated;
			DR.IDPARTNER = aIdPartnerOwner;

			// Saved with aSaveAlways, so the row is written even without changes. A failed save
			// throws its error.
			if(this.Save(aDocumentStateCode, aIdUser, aUser, true) <= 0)
				throw mLastError;

			// Only C_OLI/001 gets basic limits, created after the document row exists, under the
			// new ID.
			string doctypeCode = aDocumentTypeCode;
			switch(doctypeCode)
			{
				case "C_OLI/001" :
					isrLimitOverView.CreateBasicLimits(DB, ID, aIdUser, aUser);
					break;
			}

			return this.ID;
		}

		/// <summary>
		/// Naklonuje dokument
		/// </summary>
		/// <param name="aIdUser"></param>
		/// <param name="aUser"></param>
		/// <returns></returns>
		public virtual long CloneDocument(long aIdUser, string aUser)
		{
			// Delegates with aChngLimitAppendix false.
			return this.CloneDocument(aIdUser, aUser, false);
		}

		/// <summary>
		/// Cancels the current version and saves a new version under a new id, then copies the
		/// extended row, properties, type-specific rows, items and folder link. Commit and rollback
		/// happen only when BeginTransaction returned true. Any failure is rethrown with the label
		/// of the step that was running.
		/// </summary>
		public virtual long CloneDocument(long aIdUser, string aUser, bool aChngLimitAppendix)
		{
			DateTime now = System.DateTime.Now;
			cz.belletix.db.ParameterCollection pars;
			DataTable dt;
			string LogActionRegion = "Start CloneDocument";
			bool bTran = DB.BeginTransaction();
			try
			{
				// ziskam id slozky, v niz se dany dok nachazi
				mSqlString = "SELECT IDFOLDER FROM RM_DOCINFOLDER WHERE IDDOCUMENT = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO FOR UPDATE";  // lock row/datablock of DocInFolder while this transaction run, that other users could wait
				// FOR UPDATE locks the current folder link until the transaction ends. A document
				// with no current folder link throws at Rows[0], and the error is reported under
				// "Start CloneDocument".
				pars = new cz.belletix.db.ParameterCollection(DB);
				pars.AddLong("ID", this.ID);
				pars.AddDateTime("NOW", now);
				dt = new DataTable();
				DB.FillDataTable(dt, mSqlString, pars);
				long docInFolder = Convert.ToInt64(dt.Rows[0]["IDFOLDER"]);

				// 1. nejprve pujde stary doc do stavu CANCELED
				LogActionRegion = "Save old document as CANCELED";
				long oldIdDoc = this.ID;
				// aSaveAlways forces the write. Save reuses this transaction, so it neither
				// commits nor rolls back on its own.
				if(this.Save("CANCELED", aIdUser, aUser, true) <= 0)
					throw mLastError;

				// 2. "novy" dokument se stava komponentou isrDocument
				this.mID = 0;
				// With mID and IDDOCUMENT at 0, the next Save takes the insert path, which gets a
				// new id, a new code and a new Issued time. A version of 3 becomes 4.
				DR.IDDOCUMENT = 0;
				DR.IDDOCUMENTCLONEDFROM = oldIdDoc;
				DR.VERSION = DR.VERSION + 1;
				
				// 3. ulozim novy dokument
				LogActionRegion = "Save new document as INPROCESS";
				// aCreateEx false stops Save from creating an RM_DOCUMENTEX row, because the old
				// row is copied below.
				if(this.Save("INPROCESS", aIdUser, aUser, true, false) <= 0)
					throw mLastError;

				// 4. naklonuji hodnoty vlsatnosti Documentu do noveho zaznamu v RM_DOCUMENTEX
				LogActionRegion = "Copying DocumentEx";
				mSqlString = "SELECT * FROM RM_DOCUMENTEX WHERE IDDOCUMENT = @ID";
				pars = new cz.belletix.db.ParameterCollection(DB);
				pars.AddLong("ID", oldIdDoc);
				dt = new DataTable();
				DB.FillDataTable(dt, mSqlString, pars);
				if(dt.Rows.Count > 0)
				{
					string columns = string.Empty;
					// SELECT * is used only to read the column names and the row count. For
					// columns IDDOCUMENT, FIRSTVERSINSTEP and IDCURRENCYMISMATCH, the statement
					// becomes INSERT ... (IDDOCUMENT, FIRSTVERSINSTEP, IDCURRENCYMISMATCH) SELECT
					// @IDNEW, FIRSTVERSINSTEP, IDCURRENCYMISMATCH ..., so the values are copied
					// inside the database.
					foreach(DataColumn dc in dt.Columns)
						if(dc.ColumnName.ToUpper() != ("IDDOCUMENT").ToUpper())columns += ", " + dc.ColumnName;

					mSqlString = "INSERT INTO " +
								"RM_DOCUMENTEX (IDDOCUMENT" + columns + ") SELECT @IDNEW" + columns +
								" FROM RM_DOCUMENTEX WHERE IDDOCUMENT = @IDOLD";
					pars = new cz.belletix.db.ParameterCollection(DB);
					pars.AddLong("IDOLD", oldIdDoc);
					pars.AddLong("IDNEW", this.ID);
					mDB.ExecuteNonQuery(mSqlString, pars);
				}

				// Naklonovani mazatelnych vlastnosti
				LogActionRegion = "Clone all document properties";
				// Called after Save has moved mID to the new document, with the old id as the
				// argument.
				CloneMyAllProperties(oldIdDoc);

				// 5. dle typu dokumentu jeste je treba provest jeho potencionalni vlastni klonovani
				#region Documents cloning
				LogActionRegion = "Specific Copy for individual Document types. Document type is '" + this.DR.DOCUMENTTYPECODE + "'.";
				// Switches on the type code. C_BACK/001 copies backing-sheet states, the listed
				// codes copy attachments, C_OLI/001 delegates limit details to isrLimit, and every
				// other type copies nothing extra.
				switch(this.DR.DOCUMENTTYPECODE)
				{
					case "C_BACK/001":
						// zkopiruju backing sheet state
						mSqlString = "INSERT INTO RM_ANALYSISBACKSSTATE (IDANALYSISBACKSSTATE, IDDOCUMENT, IDANALYSISBACKS, BACKSTATE, NOTE, CREATEDBY, CREATEDAT) " +
							"SELECT RM_ANALYSISBACKSSTATE_SEQ.NEXTVAL, @IDDOC, IDANALYSISBACKS, BACKSTATE, NOTE, CREATEDBY, CREATEDAT " +
							"FROM RM_ANALYSISBACKSSTATE WHERE IDDOCUMENT = @IDFROM";
						// Every backing state row of the old document is copied with a new
						// sequence id and its original audit columns.
						pars = new cz.belletix.db.ParameterCollection(DB);
						pars.AddLong("IDDOC", this.ID);
						pars.AddLong("IDFROM", oldIdDoc);
						DB.ExecuteNonQuery(mSqlString, pars);
						break;
					case "C_BACF/001":
					case "C_QUEST/001":
					case "C_ANAL/001":
					case "C_ATTA/001":
					case "C_PROF/001":
					case "C_CRCH/001":
					case "C_CRSS/001":
						// zkopiruju prilohy
						mSqlString = "INSERT INTO RM_ATTACHMENT " +
							"(IDATTACHMENT, IDDOCUMENT, CODE, NAME, NOTE, ORIGINALFILENAME, SERVERFILENAME, IDUSERCREATEDBY, " +
							"CONTENTTYPE, CONTENTLENGTH, IDLIST, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT, CONTENT, ORDERNUM, IDPARTNER, IDAPPROVALPROCEDURE, IDFILESTORE) " +
							"SELECT RM_ATTACHMENT_SEQ.NEXTVAL, @IDDOC, CODE, NAME, NOTE, ORIGINALFILENAME, SERVERFILENAME, IDUSERCREATEDBY, " +
							"CONTENTTYPE, CONTENTLENGTH, IDLIST, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT, CONTENT, ORDERNUM, IDPARTNER, IDAPPROVALPROCEDURE, IDFILESTORE " +
							"FROM RM_ATTACHMENT WHERE IDDOCUMENT = @IDFROM AND @NOW BETWEEN VALIDFROM AND VALIDTO";
						// Only attachments valid now are copied. Each keeps its original validity,
						// content and audit columns.
						pars = new cz.belletix.db.ParameterCollection(DB);
						pars.AddLong("IDDOC", this.ID);
						pars.AddLong("IDFROM", oldIdDoc);
						pars.AddDateTime("NOW", DateTime.Now);
						DB.ExecuteNonQuery(mSqlString, pars);
						break;
					case "C_OLI/001":
						isrLimit.CloneLimitOverviewDetails(DB, ID, oldIdDoc, aUser);
						break;
					default:
						break;
				}
				#endregion

				// 6. ted je potreba zkopirovat jeste dokumentitems
				LogActionRegion = "Clone DocumentItems";
				// Items are read from the old id and copied one at a time, each through its own
				// isrDocumentItem instance.
				mSqlString = "SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDCLONEDFROM";
				pars = new cz.belletix.db.ParameterCollection(DB);
				pars.AddLong("IDCLONEDFROM", oldIdDoc);
				dt = new DataTable();
				DB.FillDataTable(dt, mSqlString, pars);
				foreach(DataRow dr in dt.Rows)
				{
					// aChngLimitAppendix is passed through unchanged to each item copy.
					isrDocumentItem docItem = new isrDocumentItem(DB, Convert.ToInt64(dr["IDDOCUMENTITEM"]));
					docItem.CopyItemToDocument(this.ID, aIdUser, aUser, aChngLimitAppendix);
				}

				// 7. potom pridam vztah mezi dokumentem a slozkou
				LogActionRegion = "Copy Document to Folder";
				// The SELECT over the old document's link rows supplies the inserted rows. Each
				// inserted row gets the folder read at the start and is valid from now to
				// Lib.sMaxDate.
				mSqlString = "INSERT INTO RM_DOCINFOLDER (IDDOCINFOLDER, IDFOLDER, IDDOCUMENT, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
					" SELECT RM_DOCINFOLDER_SEQ.NEXTVAL, @IDFOLDER, @ID, @NOW, @MAX_DATE, @USERNAME, @NOW FROM RM_DOCINFOLDER WHERE IDDOCUMENT = @IDCLONEDFROM";
				pars = new cz.belletix.db.ParameterCollection(DB);
				pars.AddLong("IDFOLDER", docInFolder);
				pars.AddLong("ID", this.ID);
				pars.AddLong("IDCLONEDFROM", oldIdDoc);
				pars.AddDateTime("NOW", now);
				pars.AddDateTime("MAX_DATE", Lib.sMaxDate);
				pars.AddString("USERNAME", aUser);
				mDB.ExecuteNonQuery(mSqlString, pars);
				
				if (bTran) DB.CommitTransaction();

				return this.ID;
			}
			catch(Exception e)
			{
				if(bTran)
					try{DB.RollbackTransaction();}
					catch{}
				// LogActionRegion names the step that failed, followed by the original message.
				throw new Exception(LogActionRegion + "\n" + e.Message, e);
			}
		}

		/// <summary>
		/// Same flow as CloneDocument, but the original is not cancelled and its folder link is not
		/// locked. The copy starts at version 1 with no source id, items are copied with
		/// aChngLimitAppendix false, and the copy is linked to aNewIdFolder.
		/// </summary>
		public long CopyDocumentToOtherFolder(long aIdUser, string aUser, long aNewIdFolder)
		{
			DateTime now = System.DateTime.Now;
			cz.belletix.db.ParameterCollection pars;
			DataTable dt;
			string LogActionRegion = "Start CloneDocument";
			bool bTran = DB.BeginTransaction();
			try
			{
				// 1. musim si ulozit pusvodni ID
				long oldIdDoc = this.ID;

				// 2. "novy" dokument se stava komponentou isrDocument
				this.mID = 0;
				// Resetting the id makes the following Save insert a new row with a new id and
				// code.
				DR.IDDOCUMENT = this.mID;
				// long.MinValue fails Save's "> 0" test, so IDDOCUMENTCLONEDFROM is stored as
				// NULL.
				DR.IDDOCUMENTCLONEDFROM = long.MinValue;
				DR.VERSION = 1;

				// 3. ulozim novy dokument
				LogActionRegion = "Save new document as INPROCESS";
				if(this.Save("INPROCESS", aIdUser, aUser, true, false) <= 0)
					throw mLastError;

				// 4. naklonuji hodnoty vlsatnosti Documentu do noveho zaznamu v RM_DOCUMENTEX
				LogActionRegion = "Copying DocumentEx";
				mSqlString = "SELECT * FROM RM_DOCUMENTEX WHERE IDDOCUMENT = @ID";
				pars = new cz.belletix.db.ParameterCollection(DB);
				pars.AddLong("ID", oldIdDoc);
				dt = new DataTable();
				DB.FillDataTable(dt, mSqlString, pars);
				if(dt.Rows.Count > 0)
				{
					// 2015-04-03: Existuje-li navic nejaky zaznam v RM_DOCUMENTEX vytvoreny defaultnimy triggery, tak se tento smaze
					mSqlString = "DELETE FROM RM_DOCUMENTEX WHERE IDDOCUMENT = @ID";
					// This delete runs only when the source has RM_DOCUMENTEX rows, so a row
					// created for the new id is replaced rather than duplicated.
					pars = new cz.belletix.db.ParameterCollection(DB);
					pars.AddLong("ID", this.ID);
					mDB.ExecuteNonQuery(mSqlString, pars);

					string columns = string.Empty;
					foreach (DataColumn dc in dt.Columns)
						if (dc.ColumnName.ToUpper() != ("IDDOCUMENT").ToUpper())columns += ", " + dc.ColumnName;

					mSqlString = "INSERT INTO " +
								"RM_DOCUMENTEX (IDDOCUMENT" + columns + ") SELECT @IDNEW" + columns +
								" FROM RM_DOCUMENTEX WHERE IDDOCUMENT = @IDOLD";
					pars = new cz.belletix.db.ParameterCollection(DB);
					pars.AddLong("IDOLD", oldIdDoc);
					pars.AddLong("IDNEW", this.ID);
					mDB.ExecuteNonQuery(mSqlString, pars);
				}

				// Naklonovani mazatelnych vlastnosti
				LogActionRegion = "Clone all document properties";
				CloneMyAllProperties(oldIdDoc);

				// 5. dle typu dokumentu jeste je treba provest jeho potencionalni vlastni klonovani
				#region Documents cloning
				LogActionRegion = "Specific Copy for individual Document types. Document type is '" + this.DR.DOCUMENTTYPECODE + "'.";
				switch(this.DR.DOCUMENTTYPECODE)
				{
					case "C_BACK/001":
						// zkopiruju backing sheet state
						mSqlString = "INSERT INTO RM_ANALYSISBACKSSTATE (IDANALYSISBACKSSTATE, IDDOCUMENT, IDANALYSISBACKS, BACKSTATE, NOTE, CREATEDBY, CREATEDAT) " +
							"SELECT RM_ANALYSISBACKSSTATE_SEQ.NEXTVAL, @IDDOC, IDANALYSISBACKS, BACKSTATE, NOTE, CREATEDBY, CREATEDAT " +
							"FROM RM_ANALYSISBACKSSTATE WHERE IDDOCUMENT = @IDFROM";
						pars = new cz.belletix.db.ParameterCollection(DB);
						pars.AddLong("IDDOC", this.ID);
						pars.AddLong("IDFROM", oldIdDoc);
						DB.ExecuteNonQuery(mSqlString, pars);
						break;
					case "C_BACF/001":
					case "C_QUEST/001":
					case "C_ANAL/001":
					case "C_ATTA/001":
					case "C_PROF/001":
					case "C_CRCH/001":
					case "C_CRSS/001":
						// zkopiruju priloha
						mSqlString = "INSERT INTO RM_ATTACHMENT " +
									"(IDATTACHMENT, IDDOCUMENT, CODE, NAME, NOTE, ORIGINALFILENAME, SERVERFILENAME, IDUSERCREATEDBY, " +
									"CONTENTTYPE, CONTENTLENGTH, IDLIST, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT, CONTENT, ORDERNUM, IDPARTNER, IDAPPROVALPROCEDURE, IDFILESTORE) " +
									"SELECT RM_ATTACHMENT_SEQ.NEXTVAL, @IDDOC, CODE, NAME, NOTE, ORIGINALFILENAME, SERVERFILENAME, IDUSERCREATEDBY, " +
									"CONTENTTYPE, CONTENTLENGTH, IDLIST, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT, CONTENT, ORDERNUM, IDPARTNER, IDAPPROVALPROCEDURE, IDFILESTORE " +
									"FROM RM_ATTACHMENT WHERE IDDOCUMENT = @IDFROM AND @NOW BETWEEN VALIDFROM AND VALIDTO";
						pars = new cz.belletix.db.ParameterCollection(DB);
						pars.AddLong("IDDOC", this.ID);
						pars.AddLong("IDFROM", oldIdDoc);
						pars.AddDateTime("NOW", DateTime.Now);
						DB.ExecuteNonQuery(mSqlString, pars);
						break;
					case "C_OLI/001":
						isrLimit.CloneLimitOverviewDetails(DB, ID, oldIdDoc, aUser);
						break;
					default:
						break;
				}
				#endregion

				// 6. ted je potreba zkopirovat jeste dokumentitems
				LogActionRegion = "Clone DocumentItems";
				mSqlString = "SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDCLONEDFROM";
				pars = new cz.belletix.db.ParameterCollection(DB);
				pars.AddLong("IDCLONEDFROM", oldIdDoc);
				dt = new DataTable();
				DB.FillDataTable(dt, mSqlString, pars);
				foreach (DataRow dr in dt.Rows)
				{
					isrDocumentItem docItem = new isrDocumentItem(DB, Convert.ToInt64(dr["IDDOCUMENTITEM"]));
					docItem.CopyItemToDocument(this.ID, aIdUser, aUser, false);
				}

				// 7. potom pridam vztah mezi dokumentem a slozkou
				LogActionRegion = "Add Document to Folder";
				// The new link points at aNewIdFolder. If the old document has no rows in
				// RM_DOCINFOLDER, no link is created.
				mSqlString = "INSERT INTO RM_DOCINFOLDER (IDDOCINFOLDER, IDFOLDER, IDDOCUMENT, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
					" SELECT RM_DOCINFOLDER_SEQ.NEXTVAL, @IDFOLDER, @ID, @NOW, @MAX_DATE, @USERNAME, @NOW FROM RM_DOCINFOLDER WHERE IDDOCUMENT = @IDCLONEDFROM";
				pars = new cz.belletix.db.ParameterCollection(DB);
				pars.AddLong("IDFOLDER", aNewIdFolder);
				pars.AddLong("ID", this.ID);
				pars.AddLong("IDCLONEDFROM", oldIdDoc);
				pars.AddDateTime("NOW", now);
				pars.AddDateTime("MAX_DATE", Lib.sMaxDate);
				pars.AddString("USERNAME", aUser);
				mDB.ExecuteNonQuery(mSqlString, pars);

				if(bTran)
					DB.CommitTransaction();
				
				return this.ID;
			}
			catch(Exception e)
			{
				if(bTran)
					try{DB.RollbackTransaction();}
					catch{}
				throw new Exception(LogActionRegion + "\n" + e.Message, e);
			}
		}

		/// <summary>
		/// V tuto chvíli se nelze používat na novém permantním limitu, jelikož bude obsahovat obsahovat veškerý obsah z limitu originálního
		/// </summary>
		/// <param name="aIdFolder"></param>
		public void AddDocumentToFolder(long aIdFolder, string aUser)
		{
			// Adds a link valid from now until Lib.sMaxDate. The transaction is used only if none
			// is open, and failures are stored in mLastError and rethrown.
			bool bTran = false;
			try
			{
				bTran = DB.IsTransactionOpen;
				if(!bTran)
					DB.BeginTransaction();
				mSqlString = "INSERT INTO RM_DOCINFOLDER (IDDOCINFOLDER, IDFOLDER, IDDOCUMENT, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) VALUES (RM_DOCINFOLDER_SEQ.NEXTVAL, @FOLDER, @ID, @NOW, @MAX_DATE, @USERNAME, @NOW)";
				cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(DB);
				pars.AddLong("FOLDER", aIdFolder);
				pars.AddLong("ID", this.ID);
				pars.AddDateTime("NOW", DateTime.Now);
				pars.AddDateTime("MAX_DATE", Lib.sMaxDate);
				pars.AddString("USERNAME", aUser);
				// ReturnCheck compares the inserted row count with 1.
				JamesBase.jmsException.ReturnCheck(mDB.ExecuteNonQuery(mSqlString, pars), 1, this);
				if(!bTran)
					DB.CommitTransaction();
			}
			catch(Exception e)
			{
				if(!bTran)
					try{DB.RollbackTransaction();}
					catch{}
				mLastError = e;
				throw;
			}
		}
		public void RemoveDocumentFromFolder(long aIdFolder, string aUser)
		{
			bool bTran = false;
			try
			{
				bTran = DB.IsTransactionOpen;
				if(!bTran)
					DB.BeginTransaction();
				mSqlString = "UPDATE RM_DOCINFOLDER SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @USER, LASTLYEDITEDAT = @NOW WHERE IDFOLDER = @FOLDER AND IDDOCUMENT = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(DB);
				pars.AddLong("FOLDER", aIdFolder);
				pars.AddLong("ID", this.ID);
				pars.AddDateTime("NOW", DateTime.Now);
				// 2005-06-21: ukládal se validto v milisekundách a tak se stávalo, že se nalezly dva záznamy
				pars.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
				pars.AddString("USER", aUser);
				// The expected count of 1 means exactly one current link to that folder must
				// exist.
				JamesBase.jmsException.ReturnCheck(mDB.ExecuteNonQuery(mSqlString, pars), 1, this);
				if(!bTran)
					DB.CommitTransaction();
			}
			catch(Exception e)
			{
				if(!bTran)
					try{DB.RollbackTransaction();}
					catch{}
				mLastError = e;
				throw;
			}
		}

		public bool ApproveDocument(long aIdUser, string aUser)
		{
			// Moves the document to the state that RM_STEPOUTPUT gives for the active step, and
			// updates RM_DOCUMENT directly. Returns false without any write when there is no
			// active step. It does not consult CanApproveDocument.
			long idStep = this.GetActiveStep();
			if (idStep != 0)
			{
				// k aktivnímu stepu najdu následující state-dokumentu
				mSqlString = "SELECT DST.CODE FROM RM_STEPOUTPUT SO JOIN RM_DOCUMENTSTATETYPE DST ON (SO.IDDOCUMENTSTATETYPE = DST.IDDOCUMENTSTATETYPE) WHERE SO.IDDOCUMENT = @ID AND SO.IDSTEP = @STEP";
				cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(DB);
				pars.AddLong("ID", this.ID);
				pars.AddLong("STEP", idStep);
				DataTable dt = new DataTable();
				DB.FillDataTable(dt, mSqlString, pars);
				// Only the first step-output row for this document and step is used.
				string dts = Convert.ToString(dt.Rows[0]["CODE"]);
				// no a ted nastavim dokument do tohoto stavu
				this.SetDocState(dts, aIdUser, aUser, true);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Edit is refused unless the state is REQUIRED, INSERT or INPROCESS. It is also refused
		/// when a current folder is CLOSED or the document has a current STANDPOINT folder user. A
		/// document with no step outputs is editable. Otherwise the active step must exist, no
		/// WADO/001 output of that step may be blocked, and the user must be allowed to CLOSE or
		/// NEXT the step and be its owner or on the owner's team.
		/// </summary>
		private bool SetCanEditDocument(long aIdUser)
		{
			// 2007-05-03: Přidán stav IN_PROCESS kterého se využívá u vlastností
			if(this.DocumentStateCode != "REQUIRED" && this.DocumentStateCode != "INSERT" && this.DocumentStateCode != "INPROCESS")
				// Z těchto stavů dokumentu nelze editovat
				return false;

			// taky nelze editovat, pokud je zaroven uzavrena slozka
			mSqlString = "SELECT COUNT(1) FROM RM_DOCINFOLDER DIF JOIN RM_FOLDER F ON (DIF.IDFOLDER = F.IDFOLDER) JOIN RM_FOLDERSTATETYPE FST ON (F.IDFOLDERSTATETYPE = FST.IDFOLDERSTATETYPE) WHERE DIF.IDDOCUMENT = @ID AND @NOW BETWEEN DIF.VALIDFROM AND DIF.VALIDTO AND FST.CODE = 'CLOSED'";
			// Counts current folder links whose folder is in state CLOSED. Any such link blocks
			// editing.
			cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(DB);
			pars.AddLong("ID", this.ID);
			pars.AddDateTime("NOW", System.DateTime.Now);
			long ret = this.DB.GetLongResult(mSqlString, pars);
			if(ret > 0)
				return false;
			
			// tak asi uz zbyva jen overit, zda-li mam opravneni k aktivnimu kroku
			mSqlString = "SELECT COUNT(1) FROM RM_FOLDERUSER WHERE IDDOCUMENT = @ID AND IDFOLDERUSERTYPE = (SELECT IDFOLDERUSERTYPE FROM RM_FOLDERUSERTYPE WHERE CODE = 'STANDPOINT' AND @NOW BETWEEN VALIDFROM AND VALIDTO) AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			// Any current STANDPOINT row for this document blocks editing.
			pars = new cz.belletix.db.ParameterCollection(DB);
			pars.AddLong("ID", this.ID);
			pars.AddDateTime("NOW", System.DateTime.Now);
			ret = this.DB.GetLongResult(mSqlString, pars);
			if(ret > 0)
				return false;

			// 2005-04-27: pokud dok neni OSO, pak u nej ani sebratelne objekty nebudou nastaveny a tak je dokument vzdy zamceny
			mSqlString = "SELECT COUNT(1) FROM RM_STEPOUTPUT WHERE IDDOCUMENT = @ID";
			// Without step outputs the document is not in a workflow step, so the remaining step
			// checks are skipped.
			pars = new cz.belletix.db.ParameterCollection(DB);
			pars.AddLong("ID", this.ID);
			ret = this.DB.GetLongResult(mSqlString, pars);
			if(ret == 0)
				return true;

			// zjistim si aktivni krok, ktery je naveazany na dokument
			long idActiveStep = this.GetActiveStep();
			if(idActiveStep == Int64.MinValue || idActiveStep == 0)
				// Message.ERROR: mozna je chyba na strane DB
				return false;
		
			// Pokud je Document typu WorkOut Documentatin a jeho item je enablovany tak nelze editovat
			mSqlString = "SELECT COUNT(1) " +
				"FROM RM_STEPOUTPUT SO " +
				"JOIN RM_DOCUMENT D ON (SO.IDDOCUMENT = D.IDDOCUMENT) " +
				"JOIN RM_DOCUMENTTYPE DT ON (D.IDDOCUMENTTYPE = DT.IDDOCUMENTTYPE) " +
				"WHERE SO.IDSTEP = @STEP AND DT.CODE = 'WADO/001' " +
				"AND ( SELECT COUNT(1) " +
					"FROM RM_DOCUMENTITEM DI " +
					"JOIN RM_DOCUMENTITEMEX DIEX ON (DI.IDDOCUMENTITEM = DIEX.IDDOCUMENTITEM) " +
					"JOIN RM_DOCUMENTITEMTYPE DIT ON (DI.IDDOCUMENTITEMTYPE = DIT.IDDOCUMENTITEMTYPE) " +
					"WHERE DI.IDDOCUMENT = D.IDDOCUMENT " +
					"AND DIEX.STOPPEDFROM IS NOT NULL AND DIEX.STOPPEDTO IS NULL " +
					"AND DIT.CODE = 'WADOI' " +
				" ) > 0";
			// Counts the active step's outputs that are WADO/001 documents with a WADOI item whose
			// STOPPEDFROM is set and STOPPEDTO is NULL. This applies to any such document in the
			// step, not only to this one.
			pars = new cz.belletix.db.ParameterCollection(DB);
			pars.AddLong("STEP", idActiveStep);
			ret = this.DB.GetLongResult(mSqlString, pars);
			if(ret > 0)
				return false;
		
			// tak jsme trochu zkrati, jsme na OSO, jsime vlastnikem kroku a uzavrenem kroku (neber v poradi)
			if(!isrStep.IsUserAllowedToActStep(idActiveStep, aIdUser, "CLOSE") && !isrStep.IsUserAllowedToActStep(idActiveStep, aIdUser, "NEXT"))
				return false;

			// a jsme skoro nahore, jestli se jedna o jeho dok
			mSqlString = "SELECT IDUSER FROM RM_STEPOWNER WHERE IDSTEP = @STEP AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			// The owner is read from RM_STEPOWNER rows valid now. A user other than the owner
			// passes only if Lib.AreUsersInSameTeam reports a shared team.
			pars = new cz.belletix.db.ParameterCollection(DB);
			pars.AddLong("STEP", idActiveStep);
			pars.AddDateTime("NOW", System.DateTime.Now);
			long idOwner = this.DB.GetLongResult(mSqlString, pars);
			if(aIdUser == idOwner)
				return true;
			else
			{
				if(Lib.AreUsersInSameTeam(DB, aIdUser, idOwner))
					// je ve stejne skupine
					return true;
				else
					// neni ve stejne skupine, nema prava
					return false;
			}
		}

		private bool SetCanApproveDocument(long aIdUser)
		{
			// 2007-05-03: Přidán stav IN_PROCESS kterého se využívá u vlastností
			if(this.DocumentStateCode != "INPROCESS" && this.DocumentStateCode.Substring(0,4) != "AUTH")  // 2015-10-21: Rozsireni na vicera user tokenu napriklad Sjednocene AUTH
				// Z těchto stavů dokumentu nelze schvalovat
				return false;
            // Approval is limited to INPROCESS and to any state code whose first four characters
            // are AUTH. The same closed-folder and blocked-step checks as for editing follow.
            mSqlString = "SELECT COUNT(1) FROM RM_DOCINFOLDER DIF JOIN RM_FOLDER F ON (DIF.IDFOLDER = F.IDFOLDER) JOIN RM_FOLDERSTATETYPE FST ON (F.IDFOLDERSTATETYPE = FST.IDFOLDERSTATETYPE) WHERE DIF.IDDOCUMENT = @ID AND @NOW BETWEEN DIF.VALIDFROM AND DIF.VALIDTO AND FST.CODE = 'CLOSED'";
            cz.belletix.db.ParameterCollection pars;
            pars = new cz.belletix.db.ParameterCollection(DB);
            pars.AddDateTime("NOW", System.DateTime.Now);
            pars.AddLong("ID", this.ID);
            long ret = this.DB.GetLongResult(mSqlString, pars);
            if (ret > 0)
				// kdyz je slozka uzavrena, pak nelze schvalovat
				return false;

			long idActiveStep = this.GetActiveStep();
			// Unlike editing, a document with no active step cannot be approved, even when it has
			// no step outputs.
			if(idActiveStep == 0)
				// dokument nema aktivni krok, nelze jej asi schvalit
				return false;

			// 2006-03-16: Pokud je Document typu WorkOut Documentatin a jeho item je enablovany tak nelze approvenout
			mSqlString = "SELECT COUNT(1) " +
				"FROM RM_STEPOUTPUT SO " +
				"JOIN RM_DOCUMENT D ON (SO.IDDOCUMENT = D.IDDOCUMENT) " +
				"JOIN RM_DOCUMENTTYPE DT ON (D.IDDOCUMENTTYPE = DT.IDDOCUMENTTYPE) " +
				"WHERE SO.IDSTEP = @STEP AND DT.CODE = 'WADO/001' " +
				"AND ( SELECT COUNT(1) " +
					"FROM RM_DOCUMENTITEM DI " +
					"JOIN RM_DOCUMENTITEMEX DIEX ON (DI.IDDOCUMENTITEM = DIEX.IDDOCUMENTITEM) " +
					"JOIN RM_DOCUMENTITEMTYPE DIT ON (DI.IDDOCUMENTITEMTYPE = DIT.IDDOCUMENTITEMTYPE) " +
					"WHERE DI.IDDOCUMENT = D.IDDOCUMENT " +
					"AND DIEX.STOPPEDFROM IS NOT NULL AND DIEX.STOPPEDTO IS NULL " +
					"AND DIT.CODE = 'WADOI' " +
				" ) > 0";
			pars = new cz.belletix.db.ParameterCollection(DB);
			pars.AddLong("STEP", idActiveStep);
			ret = this.DB.GetLongResult(mSqlString, pars);
			if(ret > 0)
				return false;
			
			// tak jsme trochu zkrati, jsme na OSO, jsime vlastnikem kroku a uzavrenem kroku (neber v poradi)
			if(!isrStep.IsUserAllowedToActStep(idActiveStep, aIdUser, "CLOSE") && !isrStep.IsUserAllowedToActStep(idActiveStep, aIdUser, "NEXT"))
				return false;

			mSqlString = "SELECT IDUSER FROM RM_STEPOWNER WHERE IDSTEP = @STEP AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			pars = new cz.belletix.db.ParameterCollection(DB);
			pars.AddLong("STEP", idActiveStep);
			pars.AddDateTime("NOW", System.DateTime.Now);
			long idOwner = this.DB.GetLongResult(mSqlString, pars);
			// Combines the owner and team test: the user passes as the owner or as a member of the
			// owner's team.
			if(aIdUser != idOwner && !Lib.AreUsersInSameTeam(DB, aIdUser, idOwner))
				return false;
			
			// a pro jistotu provedu vyber predepsanych kroku, kam by se nalo dostat
			long idDocStateType;
			try
			{
				// Reads the target state of this document for the active step, ignoring outputs
				// with no state. A failing query refuses approval.
				mSqlString = "SELECT IDDOCUMENTSTATETYPE FROM RM_STEPOUTPUT WHERE IDDOCUMENT = @ID AND IDSTEP = @STEP AND IDDOCUMENTSTATETYPE IS NOT NULL";
				pars = new cz.belletix.db.ParameterCollection(DB);
				pars.AddLong("ID", this.ID);
				pars.AddLong("STEP", idActiveStep);
				idDocStateType = this.DB.GetLongResult(mSqlString, pars);
			}
			catch(Exception)
			{
				return false;
			}
			// Approval must move the document to a different state. A target equal to the current
			// state id is refused.
			if(idDocStateType == this.IdDocumentStateType)
				// stejny stav je povolen, je ale asi jeste moc rano, ne schvalit
				return false;

			return true;
		}

		private bool SetCanCloneDocument(long aIdUser)
		{
			// neni mozna editace potomka v uzavrene slozce
			if(this.DocumentStateCode == "CANCELED")
				return false;
			// Cloning is refused for a CANCELED document and for a document whose current folder
			// is CLOSED. Unlike editing, there is no state whitelist and no STANDPOINT check.
			mSqlString = "SELECT COUNT(1) FROM RM_DOCINFOLDER DIF JOIN RM_FOLDER F ON (DIF.IDFOLDER = F.IDFOLDER) JOIN RM_FOLDERSTATETYPE FST ON (F.IDFOLDERSTATETYPE = FST.IDFOLDERSTATETYPE) WHERE DIF.IDDOCUMENT = @ID AND @NOW BETWEEN DIF.VALIDFROM AND DIF.VALIDTO AND FST.CODE = 'CLOSED'";
			cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(DB);
			pars.AddLong("ID", this.ID);
			pars.AddDateTime("NOW", System.DateTime.Now);
			long ret = this.DB.GetLongResult(mSqlString, pars);
			if(ret > 0)
				// kdyz je slozka uzavrena, pak nelze klonovat
				return false;


			// A document with no step outputs can always be cloned at this point.
			mSqlString = "SELECT COUNT(1) FROM RM_STEPOUTPUT WHERE IDDOCUMENT = @ID";
			pars = new cz.belletix.db.ParameterCollection(DB);
			pars.AddLong("ID", this.ID);
			ret = this.DB.GetLongResult(mSqlString, pars);
			if(ret == 0)
				// Dokument neni navazany na zadny krok, tak jej lze editovat
				return true;

			// zjistim si aktivni krok, ktery je naveazany na dokument
			long idActiveStep = this.GetActiveStep();
			if(idActiveStep == 0)
				// Message.ERROR: mozna je chyba na strane DB
				return false;
		
			// Vyškrtávárna - zjistime, se existuje aspon jeden item tímto dokumentem typu WADOI...
			mSqlString = "SELECT COUNT(1) " +
				"FROM RM_STEPOUTPUT SO " +
				"JOIN RM_DOCUMENT D ON (SO.IDDOCUMENT = D.IDDOCUMENT) " +
				"JOIN RM_DOCUMENTTYPE DT ON (D.IDDOCUMENTTYPE = DT.IDDOCUMENTTYPE) " +
				"WHERE SO.IDSTEP = @STEP AND DT.CODE = 'WADO/001' " +
				"AND ( SELECT COUNT(1) " +
					"FROM RM_DOCUMENTITEM DI " +
					"JOIN RM_DOCUMENTITEMEX DIEX ON (DI.IDDOCUMENTITEM = DIEX.IDDOCUMENTITEM) " +
					"JOIN RM_DOCUMENTITEMTYPE DIT ON (DI.IDDOCUMENTITEMTYPE = DIT.IDDOCUMENTITEMTYPE) " +
					"WHERE DI.IDDOCUMENT = D.IDDOCUMENT " +
					"AND DIEX.STOPPEDFROM IS NOT NULL AND DIEX.STOPPEDTO IS NULL " +
					"AND DIT.CODE = 'WADOI' " +
				" ) > 0";
			pars = new cz.belletix.db.ParameterCollection(DB);
			pars.AddLong("STEP", idActiveStep);
			ret = this.DB.GetLongResult(mSqlString, pars);
			if(ret > 0)
				// ... pokud ano, pak uz dokument nelze klonovat
				return false;
		
			// tak jsme trochu zkrati, jsme na OSO, jsime vlastnikem kroku a uzavrenem kroku (neber v poradi)
			if(!isrStep.IsUserAllowedToActStep(idActiveStep, aIdUser, "CLOSE") && !isrStep.IsUserAllowedToActStep(idActiveStep, aIdUser, "NEXT"))
				return false;

			mSqlString = "SELECT IDUSER FROM RM_STEPOWNER WHERE IDSTEP = @STEP AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			pars = new cz.belletix.db.ParameterCollection(DB);
			pars.AddLong("STEP", idActiveStep);
			pars.AddDateTime("NOW", System.DateTime.Now);
			long idOwner = this.DB.GetLongResult(mSqlString, pars);
			if(aIdUser == idOwner)
				return true;
			else
			{
				if(Lib.AreUsersInSameTeam(DB, aIdUser, idOwner))
					// je ve stejne skupine
					return true;
				else
					// neni ve stejne skupine, nema prava
					return false;
			}
		}

		private void GetDocValues(long aID)
		{
			// Rebuilt on every Load. The 53 passed here is only the initial capacity.
			mProperties = new Hashtable(53);

			DataTable dt = new DataTable();
			// Selects the values valid now, newest VALIDFROM first.
			string sql = "SELECT P.CODE, P.NAME, V.IDVALUE " +
				"FROM ID_VALUE V " +
				"JOIN ID_PROPERTY P ON (P.IDPROPERTY = V.IDPROPERTY) " +
				"WHERE V.IDDOCUMENT = @ID " +
				"AND @NOW BETWEEN V.VALIDFROM AND V.VALIDTO " +
				"ORDER BY V.VALIDFROM DESC";
			cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(DB);
			pars.AddLong("ID", aID);
			pars.AddDateTime("NOW",System.DateTime.Now);
			DB.FillDataTable(dt, sql, pars);

			foreach(DataRow dr in dt.Rows)
			{
				isrValue val = new isrValue(DB);
				val.Load(Convert.ToInt64(dr["IDVALUE"]));

				// The first row per code wins, and that is the one with the newest VALIDFROM. Each
				// older duplicate is still loaded into an isrValue before it is discarded.
				if(!mProperties.ContainsKey(dr["CODE"]))
					mProperties.Add(dr["CODE"], val);
			}

		}
		public isrValue GetProperty(string aPropertyCode)
		{
			// A code that is not present returns null.
			return (isrValue)mProperties[aPropertyCode];
		}

		/// <summary>
		/// Vrati aktuální krok, do kterého je dokument navázán. V případě, že dokument není navázán, pak vrací hodnotu rovnou 0.
		/// </summary>
		/// <returns></returns>
		public long GetActiveStep()
		{
			// Returns the id of an INPROCESS step that has an output for this document and is
			// valid now. Both long.MinValue and any exception become 0, so callers check only for
			// 0.
			try
			{
				mSqlString = "SELECT S.IDSTEP FROM RM_STEP S JOIN RM_STEPOUTPUT SO ON (S.IDSTEP = SO.IDSTEP) JOIN RM_STEPSTATETYPE SST ON (S.IDSTEPSTATETYPE = SST.IDSTEPSTATETYPE) WHERE SO.IDDOCUMENT = @ID AND SST.CODE = 'INPROCESS' AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(DB);
				pars.AddLong("ID", mID);
				pars.AddDateTime("NOW", System.DateTime.Now);
				long ret = DB.GetLongResult(mSqlString, pars);
				return (ret == long.MinValue) ? 0 : ret;
			}
			catch(Exception)
			{
				return 0;
			}
		}

		/// <summary>Vraci vsechny DocumentItems dokumentu, pokud dokument neni ve stavu CANCELED</summary>
		/// <returns>datatable, prazdna pokud nic nenalezeno</returns>
		public DataTable GetDocumentItems()
		{
			// The inner join on a non-CANCELED state returns an empty table for a cancelled or
			// missing document. Rows come back ordered by ORDERNUM.
			mSqlString = "SELECT DI.* " + 
							   "FROM RM_DOCUMENTITEM DI " +
							   "JOIN RM_DOCUMENT D ON (DI.IDDOCUMENT = D.IDDOCUMENT) " +
							   "JOIN RM_DOCUMENTSTATETYPE DST ON (D.IDDOCUMENTSTATETYPE = DST.IDDOCUMENTSTATETYPE AND " +
							   "DST.CODE <> 'CANCELED') WHERE D.IDDOCUMENT = @IDDOC ORDER BY DI.ORDERNUM";
			cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(DB);
			pars.AddLong("IDDOC", mID);
			DataTable dt = new DataTable();
			DB.FillDataTable(dt, mSqlString, pars);
			
			return dt;
		}

		protected void SaveDocumentValues()
		{
			bool bTran = false;
			try
			{
				bTran = DB.IsTransactionOpen;
				if(!bTran)
					DB.BeginTransaction();
				// Every value is saved inside one transaction. On error the exception goes to
				// mLastError and is rethrown.
				foreach(isrValue val in mProperties.Values)
				{
					// Each cached value is saved. Hashtable order is unspecified, so values are
					// saved in no particular order.
					val.Save(true);
				}
				if(!bTran)
					DB.CommitTransaction();
			}
			catch(Exception e)
			{
				if(!bTran)
					try{DB.RollbackTransaction();}
					catch{}
				mLastError = e;
				throw;
			}
		}
		protected override string MyEntityColumn()
		{
			// The key column that the base class uses for this entity.
			return "IDDOCUMENT";
		}
		#endregion
		#region Class methods
		/// <summary>
		/// Metoda vlastniDokument vrátí informaci o vlastníkovi dokumentu
		/// </summary>
		/// <param name="aDb">Databaze</param>
		/// <param name="aIdDocument">Id dokumentu</param>
		/// <param name="aIdUser">Id vlastníka</param>
		/// <returns>Otázka vlastníka dokumentu</returns>
		public static bool IsDocumentOwner(cz.belletix.db.DBLib aDb, long aIdDocument, long aIdUser)
		{
			// True when the user has a current OWNER row on the folder that currently holds the
			// document. A document in no folder gives a NULL subquery, a count of 0 and false. The
			// "=" subquery expects at most one current folder link.
			string sql = "SELECT COUNT(1) CNT FROM RM_FOLDERUSER WHERE IDFOLDER = (SELECT IDFOLDER FROM RM_DOCINFOLDER WHERE IDDOCUMENT = @IDDOCUMENT AND @NOW BETWEEN VALIDFROM AND VALIDTO)" +
				" AND IDUSER = @IDUSER AND IDFOLDERUSERTYPE = (SELECT IDFOLDERUSERTYPE FROM RM_FOLDERUSERTYPE WHERE CODE = 'OWNER' AND @NOW BETWEEN VALIDFROM AND VALIDTO) AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(aDb);
			pars.AddLong("IDDOCUMENT", aIdDocument);
			pars.AddLong("IDUSER", aIdUser);
			pars.AddDateTime("NOW", DateTime.Now);
			long ret = aDb.GetLongResult(sql, pars);
			return (ret > 0);
		}

		/// <summary>
		/// Vraci kod stavu dokumentu
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aIdDocument">ID konkretniho dokumentu</param>
		/// <returns>Kod stavu dokumentu nebo prazdny retezec</returns>
		public static string GetDocumentState(cz.belletix.db.DBLib aDb, long aIdDocument)
		{
			// Returns an empty string when the document does not exist or its state type row is
			// not valid now.
			string sql = "SELECT CODE FROM RM_DOCUMENTSTATETYPE WHERE IDDOCUMENTSTATETYPE = (SELECT IDDOCUMENTSTATETYPE FROM RM_DOCUMENT WHERE IDDOCUMENT = @IDDOCUMENT) AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(aDb);
			pars.AddLong("IDDOCUMENT", aIdDocument);
			pars.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pars);
			// Only the first row is read.
			if(dt.Rows.Count > 0)
				return dt.Rows[0]["CODE"].ToString();
			else
				return string.Empty;
		}

		public static long GetIdDocumentOfItem(cz.belletix.db.DBLib aDb, long aIdDocumentItem)
		{
			string sql = "SELECT IDDOCUMENT FROM RM_DOCUMENTITEM WHERE IDDOCUMENTITEM = @IDDI";
			cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(aDb);
			pars.AddLong("IDDI", aIdDocumentItem);
			// Returns the value from GetLongResult unchanged, with no mapping for a missing item.
			return aDb.GetLongResult(sql, pars);
		}

		public static void ClearClonedValuesDocumentEx(cz.belletix.db.DBLib aDb, long aIdDocument)
		{
			// Sets CONDITIONEC and CONDITIONECVISIBLE to NULL on the RM_DOCUMENTEX row for the
			// given document, and leaves every other column as it was.
			string sql = "UPDATE RM_DOCUMENTEX SET CONDITIONEC = NULL, CONDITIONECVISIBLE = NULL WHERE IDDOCUMENT = @IDDOCUMENT";
			cz.belletix.db.ParameterCollection pars = new cz.belletix.db.ParameterCollection(aDb);
			pars.AddLong("IDDOCUMENT", aIdDocument);
			aDb.ExecuteNonQuery(sql, pars);
		}
        #endregion
	}
}
