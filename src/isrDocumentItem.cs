/*
 * Wraps one row of the RM_DOCUMENTITEM table in a typed dataset row and exposes its columns as
 * properties whose setters raise the change flag only when the new value differs. Load reads the
 * row joined to its type and state lookups, then caches the item's currently valid property
 * values. Save either inserts the row with a fresh sequence id, a generated code and a computed
 * order number, or updates it. Both paths record the state through SetDocItemState and then save
 * the cached values. Each writing method commits or rolls back only when its own BeginTransaction
 * call returned true. CopyItemToDocument turns the loaded object into a clone under another
 * document and copies its related rows, and a static helper follows the clone chain to its deepest
 * descendant.
 */
using System;
using System.Collections;
using System.Data;

using cz.belletix.db;
using cz.belletix.ISRCorporateBase.TypedDataSets;
using JamesBase;

namespace cz.belletix.ISRCorporateBase {
	/// <summary>
	/// Summary description for isrDocumentItem.
	/// </summary>
	public class isrDocumentItem : isrObject {

		#region Class variables

		/// <summary>
		/// Typed dataset backing every property. DR reads row 0, so DS must hold a row before any
		/// property is used: the first constructor creates one, and Load fills it from the
		/// database.
		/// </summary>
		protected tdsIsrDocumentItem DS;
		/// <summary>
		/// Cached values keyed by property CODE, holding isrValue objects. It is built only by a
		/// successful Load, so GetProperty needs Load to have run first. SaveDocItemValues
		/// substitutes an empty table when it is null.
		/// </summary>
		protected Hashtable mProperties;
		#endregion Class variables

		#region Properties

		protected tdsIsrDocumentItem.tblIsrDocumentItemRow DR {
			// After a Load that found no row, the table is empty and this indexer throws, so every
			// property getter and setter fails until a row exists.
			get { return DS.tblIsrDocumentItem[0]; }
		}

		/// <summary>
		/// Kód
		/// </summary>
		public string Code {
			get { return DR.CODE; }
			set {
				// The flag is sticky. Assigning the same code leaves it unchanged, while a
				// different code sets it to true, and it stays true until a successful Save clears
				// it.
				mIsChanged = mIsChanged || value != DR.CODE;
				DR.CODE = value;
			}
		}

		/// <summary>
		/// Název
		/// </summary>
		public string Name {
			get { return DR.NAME; }
			set {
				mIsChanged = mIsChanged || value != DR.NAME;
				DR.NAME = value;
			}
		}

		/// <summary>
		/// Poznámka
		/// </summary>
		public string Note {
			get { return DR.NOTE; }
			set {
				mIsChanged = mIsChanged || value != DR.NOTE;
				DR.NOTE = value;
			}
		}

		/// <summary>
		/// Id DocumentItemType
		/// </summary>
		public long IdDocumentItemType {
			get { return DR.IDDOCUMENTITEMTYPE; }
			set {
				mIsChanged = mIsChanged || value != DR.IDDOCUMENTITEMTYPE;
				DR.IDDOCUMENTITEMTYPE = value;
			}
		}
		/// <summary>
		/// Kód typu DocumentItemType
		/// </summary>
		public string DocumentItemTypeCode {
			// Filled only by Load's join with RM_DOCUMENTITEMTYPE. Save never writes it.
			get { return DR.DOCITEMTYPECODE; }
		}
		/// <summary>
		/// Název typu DocumentItemType
		/// </summary>
		public string DocumentItemTypeName {
			get { return DR.DOCITEMTYPENAME; }
		}

		/// <summary>
		/// Id Document
		/// </summary>
		public long IdDocument {
			get { return DR.IDDOCUMENT; }
			set {
				mIsChanged = mIsChanged || value != DR.IDDOCUMENT;
				DR.IDDOCUMENT = value;
			}
		}

		/// <summary>
		/// Pořadí
		/// </summary>
		public int OrderNum {
			get { return DR.ORDERNUM; }
			set {
				mIsChanged = mIsChanged || value != DR.ORDERNUM;
				DR.ORDERNUM = value;
			}
		}

		public DateTime Issued {
			get { return DR.ISSUED; }
			set {
				mIsChanged = mIsChanged || value != DR.ISSUED;
				DR.ISSUED = value;
			}
		}

		/// <summary>
		/// M-IdRMDocumentItemState
		/// </summary>
		public long IdDocumentItemStateType {
			get { return DR.IDDOCUMENTITEMSTATETYPE; }
			set {
				mIsChanged = mIsChanged || value != DR.IDDOCUMENTITEMSTATETYPE;
				DR.IDDOCUMENTITEMSTATETYPE = value;
			}
		}
		/// <summary>
		/// Kód typu M-IdRMDocumentItemState
		/// </summary>
		public string DocumentItemStateCode {
			// Save(aIdUser, aUser) re-saves with this code, and SetDocItemState refreshes it from
			// RM_DOCUMENTITEMSTATETYPE.
			get { return DR.DOCITEMSTATECODE; }
		}
		/// <summary>
		/// Název typu M-IdRMDocumentItemState
		/// </summary>
		public string DocumentItemStateName {
			get { return DR.DOCITEMSTATENAME; }
		}

		/// <summary>
		/// Vznikl kopírováním Id Document Item
		/// </summary>
		public long IdDocumentItemClonedFrom {
			get { return DR.IDDOCUMENTITEMCLONEDFROM; }
			set {
				mIsChanged = mIsChanged || value != DR.IDDOCUMENTITEMCLONEDFROM;
				DR.IDDOCUMENTITEMCLONEDFROM = value;
			}
		}

		/// <summary>
		/// Vytvořeno - čas
		/// </summary>
		public DateTime Created {
			// On insert Save stores the same timestamp in both Created and CreatedAt.
			// CopyItemToDocument then overwrites CREATED in the database with the source item's
			// value.
			get { return DR.CREATED; }
		}

		/// <summary>
		/// Id uživatele, který řádek vytvořil.
		/// </summary>
		public long IdUserCreatedBy {
			get { return DR.IDUSERCREATEDBY; }
		}

		/// <summary>
		/// Uživatel, který řádek vytvořil.
		/// </summary>
		public string CreatedBy {
			get { return DR.CREATEDBY; }
		}

		/// <summary>
		/// Vytvořeno - čas
		/// </summary>
		public DateTime CreatedAt {
			get { return DR.CREATEDAT; }
		}

		/// <summary>
		/// Id uživatele, který editoval řádek naposledy
		/// </summary>
		public long IdUserEditedBy {
			get { return DR.IDUSEREDITEDBY; }
		}

		/// <summary>
		/// Uživatel, který naposledy editoval řádek.
		/// </summary>
		public string LastlyEditedBy {
			get { return DR.LASTLYEDITEDBY; }
		}

		/// <summary>
		/// Kdy byl řádek naposledy editován
		/// </summary>
		public DateTime LastlyEditedAt {
			get { return DR.LASTLYEDITEDAT; }
		}
		#endregion Properties

		#region Constructors

		/// <summary>
		/// Gives a new object an empty row so that properties can be set before its first Save.
		/// </summary>
		public isrDocumentItem(DBLib DBLib)
			: base(DBLib) {
			createNewDsRow();
		}

		public isrDocumentItem(DBLib DBLib, long ID)
			: base(DBLib, ID) {
		}

		#endregion Constructors

		#region Method

		/// <summary>
		/// Replaces any previous dataset with one that holds a single new row.
		/// </summary>
		protected override void createNewDsRow() {
			DS = new tdsIsrDocumentItem();
			tdsIsrDocumentItem.tblIsrDocumentItemRow r = DS.tblIsrDocumentItem.NewtblIsrDocumentItemRow();
			DS.tblIsrDocumentItem.AddtblIsrDocumentItemRow(r);
			jmsObject.ReplaceDBNulls(DS);
		}

		protected override void setMyEntity() {
			mEntity = "RM_DOCUMENTITEM";
		}

		protected override string MyEntityColumn() {
			return "IDDOCUMENTITEM";
		}

		/// <summary>
		/// Load entity from DB
		/// </summary>
		/// <param name="aId"></param>
		/// <returns></returns>
		public override bool Load(long aId) {
			// The inner joins mean an item whose type or state id has no lookup row returns zero
			// rows and loads as not found.
			CallLoadEvent(this);
			mSqlString = @"SELECT DI.*, DIT.CODE DOCITEMTYPECODE, DIT.NAME DOCITEMTYPENAME, DIS.CODE DOCITEMSTATECODE, DIS.NAME DOCITEMSTATENAME 
				           FROM RM_DOCUMENTITEM DI 
				           JOIN RM_DOCUMENTITEMTYPE DIT ON (DI.IDDOCUMENTITEMTYPE = DIT.IDDOCUMENTITEMTYPE) 
				           JOIN RM_DOCUMENTITEMSTATETYPE DIS ON (DI.IDDOCUMENTITEMSTATETYPE = DIS.IDDOCUMENTITEMSTATETYPE) 
				           WHERE DI.IDDOCUMENTITEM = @ID";
			ParameterCollection lPars = new ParameterCollection(DB);
			lPars.AddLong("ID", aId);
			// A fresh dataset on every call, so no values from a previous load survive.
			DS = new tdsIsrDocumentItem();
			DB.FillDataTable(DS.tblIsrDocumentItem, mSqlString, lPars);
			jmsObject.ReplaceDBNulls(DS);

			// Only exactly one row counts as found: the id is set and the values are cached.
			// Otherwise mID becomes 0 and DS is left empty.
			if(DS.tblIsrDocumentItem.Rows.Count == 1) {
				mID = aId;
				mIsLoaded = true;
				GetDocItemValues();
			} else {
				mID = 0;
				mIsLoaded = false;
			}

			return mIsLoaded;
		}

		/// <summary>
		/// Save entity to DB
		/// </summary>
		/// <returns></returns>
		[Obsolete("Použijte metodu Save(Int64 aIdUser, string aUser)", true)]
		public override long Save() {
			// Marked obsolete as an error, so any call to it fails to compile. The body only
			// returns 0.
			return 0;
		}

		/// <summary>
		/// Save entity to DB
		/// </summary>
		/// <param name="aIdUser"></param>
		/// <param name="aUser"></param>
		/// <returns></returns>
		public virtual long Save(Int64 aIdUser, string aUser) {
			// Returns -1001 without touching the database when no state code is known. Otherwise
			// it re-saves with the current state and does not force the write.
			if(this.DocumentItemStateCode == string.Empty) return -1001;
			return Save(this.DocumentItemStateCode, aIdUser, aUser, false);
		}

		/// <summary>
		/// Save entity to DB
		/// </summary>
		/// <param name="aDocItemStateCode"></param>
		/// <param name="aIdUser"></param>
		/// <param name="aUser"></param>
		/// <returns></returns>
		public virtual long Save(string aDocItemStateCode, Int64 aIdUser, string aUser) {
			return Save(aDocItemStateCode, aIdUser, aUser, false);
		}

		/// <summary>
		/// Save entity to database
		/// </summary>
		/// <param name="aDocItemStateCode"></param>
		/// <param name="aIdUser"></param>
		/// <param name="aUser"></param>
		/// <param name="aSaveAlways"></param>
		/// <returns></returns>
		public virtual long Save(string aDocItemStateCode, Int64 aIdUser, string aUser, bool aSaveAlways) {
			// aCreateEx defaults to true, so a new item also gets a row in RM_DOCUMENTITEMEX.
			return Save(aDocItemStateCode, aIdUser, aUser, aSaveAlways, true);
		}

		public virtual long Save(string aDocItemStateCode, Int64 aIdUser, string aUser, bool aSaveAlways, bool aCreateEx) {
			mSqlString = "";
			// Asking for a different state counts as a change even if no setter changed anything.
			if(!aDocItemStateCode.Equals(this.DocumentItemStateCode)) mIsChanged = true;
			// Returns 0 with no database work when nothing changed and the save is not forced.
			// Otherwise the result is the item id.
			if(!mIsChanged && !aSaveAlways) { return 0; }

			CallSaveEvent(this);

			// Required because of SetDocItemState
			bool lOpeningTrans = DB.BeginTransaction();

			try {

				ParameterCollection lQPars = new ParameterCollection(DB);
				DateTime lTimeStamp = DateTime.Now;

				// New ids and forced ids take the insert path. Everything else is updated in
				// place.
				if((mID <= 0) || (mIsIDForced)) {
					// setNewId also stores the value in mID, so ID used below already returns the
					// new id.
					DR.IDDOCUMENTITEM = setNewId();
					// The code is always generated on insert, so any Code the caller set
					// beforehand is discarded.
					DR.CODE = GenNewDocItemCode();
					DR.IDUSERCREATEDBY = aIdUser;
					DR.CREATEDBY = aUser;
					DR.CREATED = lTimeStamp;
					DR.CREATEDAT = lTimeStamp;

					// Jestliže není definováno pořadí, tak se vypočítá
					if(DR.ORDERNUM < 1) {
						// Places a new item after the existing ones. For example, existing order
						// numbers 1, 2 and 5 give 6, and a document with no items gives NVL(NULL,
						// 0) + 1 = 1.
						string lSql = @"SELECT (NVL(MAX(ORDERNUM), 0) + 1) AS ORDERNUM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDDOCUMENT";
						ParameterCollection lP = new ParameterCollection(this.DB);
						lP.AddLong("IDDOCUMENT", this.IdDocument);
						DataTable lDt = new DataTable();
						this.DB.FillDataTable(lDt, lSql, lP);

						DR.ORDERNUM = Convert.ToInt32(lDt.Rows[0]["ORDERNUM"]);
					}

					// With aUpdateDB false this only resolves the state code into its id, code and
					// name on DR, so the INSERT below gets IdDocumentItemStateType. The history
					// rows are written by the second call once the item row exists.
					SetDocItemState(aDocItemStateCode, aIdUser, aUser, false);

					mSqlString = @"INSERT INTO " + Entity + @" (IDDOCUMENTITEM, IDDOCUMENTITEMTYPE, IDDOCUMENT, 
						IDDOCUMENTITEMCLONEDFROM, CODE, NAME, NOTE, ISSUED, IDDOCUMENTITEMSTATETYPE, ORDERNUM, 
						CREATED, IDUSERCREATEDBY, CREATEDBY, CREATEDAT) 
						VALUES (@ID, @IDDITYPE, @IDDOCUMENT, 
						@IDCF, @CODE, @N, @NOTE, @ISSUED, @IDDISTATETYPE, @ORDERNUM, 
						@NOW, @IDUSER, @U, @NOW)";

					lQPars.AddLong("ID", ID);
					lQPars.AddLong("IDDITYPE", IdDocumentItemType);
					lQPars.AddLong("IDDOCUMENT", IdDocument);
					if(IdDocumentItemClonedFrom > 0) {
						lQPars.AddLong("IDCF", IdDocumentItemClonedFrom);
					} else {
						// When there is no clone source (id 0 or less), the placeholder is
						// replaced textually by the SQL literal NULL and no parameter is added.
						mSqlString = mSqlString.Replace("@IDCF", "NULL");
					}
					lQPars.AddString("CODE", Code);
					lQPars.AddString("N", Name);
					lQPars.AddString("NOTE", Note);
					lQPars.AddDateTime("ISSUED", Issued);
					lQPars.AddLong("IDDISTATETYPE", IdDocumentItemStateType);
					lQPars.AddLong("ORDERNUM", OrderNum);
					lQPars.AddLong("IDUSER", aIdUser);
					lQPars.AddString("U", aUser);
					lQPars.AddDateTime("NOW", DateTime.Now);

					mDB.ExecuteNonQuery(mSqlString, lQPars);

					// Writes the state history now that the item row exists.
					SetDocItemState(aDocItemStateCode, aIdUser, aUser, true);

					if(aCreateEx) {
						mSqlString = "INSERT INTO RM_DOCUMENTITEMEX (IDDOCUMENTITEM) " +
							"VALUES (@ID)";
						lQPars = new ParameterCollection(DB);
						lQPars.AddLong("ID", ID);
						mDB.ExecuteNonQuery(mSqlString, lQPars);
					}

					// Cleared so that the next Save updates this row instead of inserting again.
					mIsIDForced = false;
				} else {
					// The state is written before the general UPDATE. That call itself updates the
					// state type and editor columns when the state changes.
					SetDocItemState(aDocItemStateCode, aIdUser, aUser, true);

					DR.IDUSEREDITEDBY = aIdUser;
					DR.LASTLYEDITEDBY = aUser;
					DR.LASTLYEDITEDAT = lTimeStamp;

					// Leaves IDDOCUMENTITEMCLONEDFROM and the creation columns untouched.
					mSqlString = "UPDATE " + Entity + @" SET NAME = @N, NOTE = @NOTE, CODE = @CODE, ORDERNUM = @ORDERNUM, 
								IDDOCUMENT = @IDDOCUMENT, IDDOCUMENTITEMTYPE = @IDDITYPE, 
								IDDOCUMENTITEMSTATETYPE = @IDDISTATETYPE, ISSUED = @ISSUED, 
								IDUSEREDITEDBY = @IDUSER, LASTLYEDITEDBY = @U, 
								LASTLYEDITEDAT = @NOW 
								WHERE IDDOCUMENTITEM = @ID";

					lQPars.AddLong("IDUSER", aIdUser);
					lQPars.AddString("U", aUser);

					lQPars.AddLong("ID", ID);
					lQPars.AddString("N", Name);
					lQPars.AddString("NOTE", Note);
					lQPars.AddString("CODE", Code);
					lQPars.AddLong("ORDERNUM", OrderNum);
					lQPars.AddLong("IDDOCUMENT", IdDocument);
					lQPars.AddLong("IDDITYPE", IdDocumentItemType);
					lQPars.AddLong("IDDISTATETYPE", IdDocumentItemStateType);
					lQPars.AddDateTime("ISSUED", Issued);
					lQPars.AddDateTime("NOW", DateTime.Now);

					mDB.ExecuteNonQuery(mSqlString, lQPars);
				}

				// save document item values
				SaveDocItemValues();

				// commit transactions
				if(lOpeningTrans) {
					DB.CommitTransaction();
				}

				// Cleared only after success. An exception leaves the flag set, so a retry still
				// saves.
				mIsChanged = false;

				return ID;

			} catch(Exception e) {
				if(lOpeningTrans) {
					try { DB.RollbackTransaction(); }
					catch { }
				}

				// Rethrown with the original exception kept as the inner exception.
				throw new Exception(e.Message, e);
			}
		}
		
		public virtual long CopyItemToDocument(long aIdDocumentNew, Int64 aIdUser, string aUser) {
			return CopyItemToDocument(aIdDocumentNew, aIdUser, aUser, false);
		}

		public virtual long CopyItemToDocument(long aIdDocumentNew, Int64 aIdUser, string aUser, bool aChngLimitAppendix) {
			DateTime lTimeStamp = DateTime.Now;
			ParameterCollection lPars;
			string lStep = "Start CopyItemToDocument";
			bool lOpeningTrans = DB.BeginTransaction();
			string lDbg = "";
			try {
				// store current values
				Int64 lIdFrom = ID;
				// Zeroing the id forces the insert path in Save. The object itself becomes the
				// copy, so after the call it represents the new item and no longer the source.
				mID = 0;
				DR.IDDOCUMENTITEM = 0;
				DR.IDDOCUMENTITEMCLONEDFROM = lIdFrom;
				DR.IDDOCUMENT = aIdDocumentNew;
				mIsChanged = true;
				// aSaveAlways forces the insert. aCreateEx false skips the empty RM_DOCUMENTITEMEX
				// row because the procedure below clones it from the source.
				Save(DocumentItemStateCode, aIdUser, aUser, true, false);
				lStep = "Copy First CreatedAt & CreatedBy";
				// Restores the source's CREATED and IDUSERCREATEDBY on the copy. CREATEDBY and
				// CREATEDAT keep the values that Save just wrote.
				mSqlString = "UPDATE RM_DOCUMENTITEM " +
					"SET CREATED = (SELECT CREATED FROM RM_DOCUMENTITEM WHERE IDDOCUMENTITEM = @IDFROM), " +
					"IDUSERCREATEDBY = (SELECT IDUSERCREATEDBY FROM RM_DOCUMENTITEM WHERE IDDOCUMENTITEM = @IDFROM) " +
					"WHERE IDDOCUMENTITEM = @IDTO";
				lPars = new ParameterCollection(this.DB);
				lPars.AddLong("IDFROM", lIdFrom);
				lPars.AddLong("IDTO", this.ID);
				this.DB.ExecuteNonQuery(this.mSqlString, lPars);
				lStep = "Copy DocumentItemEx";
				mSqlString = "RM_Corporate_pkg.CloneDocumentItemEx";
				lPars = new ParameterCollection(this.DB);
				lPars.AddLong("aIdDocumentItemNew", this.ID);
				lPars.AddLong("aIdDocumentItemOld", lIdFrom);
				this.mDB.ExecuteProcedure(mSqlString, lPars);
				lStep = "Clone All DocumentItem properties";
				this.CloneMyAllProperties(lIdFrom);
				lStep = "Clone RM_DOCITEMPARTNER";
				//Kopie partnerů
				string lPartnerSql = @"INSERT INTO RM_DOCITEMPARTNER (IDDOCITEMPARTNER, IDDOCUMENTITEM, IDPARTNER, VALIDFROM, VALIDTO) 
					SELECT RM_DOCITEMPARTNER_SEQ.NEXTVAL, @IDNEW, IDPARTNER, VALIDFROM, VALIDTO 
					FROM RM_DOCITEMPARTNER WHERE IDDOCUMENTITEM = @IDOLD AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				lPars = new ParameterCollection(this.DB);
				lPars.AddLong("IDOLD", lIdFrom);
				lPars.AddLong("IDNEW", this.ID);
				lPars.AddDateTime("NOW", DateTime.Now);
				this.DB.ExecuteNonQuery(lPartnerSql, lPars);
				// lStep records the current stage so that a failure message names it.
				lStep = "Specific Copy for individual DocumentItem types. DocumentItem type is '" + this.DR.DOCITEMTYPECODE + "'.";
				// Only the two listed type codes get extra copying. Any other type skips this
				// switch.
				switch (this.DR.DOCITEMTYPECODE) {
					case "C_LIM":  //limit
						if (aChngLimitAppendix) {
							object val = GetMyProperty("APPENDIX_TYPE", PROPERTYVALUETYPE_LONG);
							string sAppxType = "";
							// A value that cannot be converted to a long is ignored and leaves
							// sAppxType empty, so the property is not changed.
							try {
								sAppxType = Lib.GetListItemCode(this.DB, "C_TC_AG7000002", Convert.ToInt64(val), "CZ");
							} catch (Exception){ }// chyba conv do long
							if (sAppxType == "LIM_APPENDIX") {
								this.SaveProperty("APPENDIX_TYPE", Lib.GetIdListByCode(DB, "C_TC_AG7000002", "LIM_APPENDIXFIXED", "CZ"), PROPERTYVALUETYPE_LONG);
							}
						}
						lPars = new ParameterCollection(this.DB);
						mSqlString = "SELECT IDDOCUMENT FROM RM_DOCUMENTITEM WHERE IDDOCUMENTITEM = @IDNEW";
						lPars.AddLong("IDNEW", ID);
						// lDbg collects diagnostic text that is added to the error message if a
						// later step fails.
						lDbg += "\nIdDocument select after appx: " + DB.GetLongResult(mSqlString, lPars);
						isrLimit.CloneLimitDetails(DB, this.ID, lIdFrom, IdDocument, aUser);
						break;
					case "C_NWULIM":  //nwu limit
						isrLimit.CloneLimitDetails(DB, this.ID, lIdFrom, IdDocument, aUser);
						break;
				}
				
				if (lOpeningTrans) { DB.CommitTransaction(); }
				return ID;
			} catch (Exception e) {
				if(lOpeningTrans) { try { this.mDB.RollbackTransaction(); } catch { }	}
				// The message combines the failed stage, the target document id, the diagnostics
				// and the inner message.
				throw new Exception(lStep + "\nIdDocumentNew: " + aIdDocumentNew + lDbg + "\n" + e.Message, e);
			}
		}

		/// <summary>
		/// Vrátí nově vygenerované ID
		/// </summary>
		/// <returns></returns>
		protected Int64 setNewId() {
			// Takes the next value of the Oracle sequence and, as a side effect, stores it in mID.
			mSqlString = "SELECT RM_DOCUMENTITEM_SEQ.NEXTVAL FROM DUAL";
			DataTable lDt = new DataTable();
			ParameterCollection lQPars = new ParameterCollection(DB);
			DB.FillDataTable(lDt, mSqlString, lQPars);
			mID = Convert.ToInt64(lDt.Rows[0]["NEXTVAL"]);

			return ID;
		}

		public string GenNewDocItemCode() {
			mSqlString = "SELECT CODE FROM RM_DOCUMENT WHERE IDDOCUMENT = @IDDOCUMENT";
			ParameterCollection lPars = new ParameterCollection(this.DB);
			lPars.AddLong("IDDOCUMENT", this.IdDocument);
			DataTable lDt = new DataTable();
			this.DB.FillDataTable(lDt, mSqlString, lPars);
			// The code is the parent document's code plus "/" plus a number padded to at least six
			// digits. For example, document code D1 and next value 42 give D1/000042, and values
			// above 999999 print in full.
			string DocCode = Convert.ToString(lDt.Rows[0]["CODE"]) + "/";
			// vygeneruju mi ID pro kód DocItem ze stejné sekvence jako pro kód Document
			DocCode += string.Format("{0:000000}", Lib.GetSequenceNextVal(this.DB, DocCode));
			return DocCode;
		}

		/// <summary>
		/// Set DocumentItem state
		/// </summary>
		public void SetDocItemState(string aDocItemStateCode, Int64 aIdUser, string aUser, bool aUpdateDB) {
			mSqlString = "";
			DateTime lTimeStamp = DateTime.Now;
			ParameterCollection lPars;
			DataTable lDt;
			
			// Saves the caller's flag so it can be restored once the state row has been written.
			bool lLoadedIsChanged = mIsChanged;
			mIsChanged = mIsChanged || this.DocumentItemStateCode != aDocItemStateCode;			

			// Opening transaction
			bool lOpeningTrans = this.DB.BeginTransaction();

			try {
				// Ulozim aktuální stav
				mSqlString = @"SELECT * FROM RM_DOCUMENTITEMSTATETYPE WHERE CODE = @CODE";
				lPars = new ParameterCollection(DB);
				lPars.AddString("CODE", aDocItemStateCode);
				lDt = new DataTable();
				DB.FillDataTable(lDt, mSqlString, lPars);
				// Rows[0] throws when no state type has this code. The transaction is rolled back
				// and the error rethrown.
				DR.IDDOCUMENTITEMSTATETYPE = Convert.ToInt64(lDt.Rows[0]["IDDOCUMENTITEMSTATETYPE"]);
				DR.DOCITEMSTATECODE = Convert.ToString(lDt.Rows[0]["CODE"]);
				DR.DOCITEMSTATENAME = Convert.ToString(lDt.Rows[0]["NAME"]);

				// Jestli je stav v tabulce pouzit
				mSqlString = @"SELECT COUNT(1) CNT FROM RM_DOCUMENTITEMSTATE WHERE IDDOCUMENTITEM = @ID 
					AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				lPars = new ParameterCollection(DB);
				lPars.AddLong("ID", ID);
				lPars.AddDateTime("NOW", DateTime.Now);
				lDt = new DataTable();
				DB.FillDataTable(lDt, mSqlString, lPars);
				// Counts the state rows that are valid now.
				int lCnt = Convert.ToInt32(lDt.Rows[0]["CNT"]);
				if(aUpdateDB) {
					long IdState = 0;
					if(lCnt == 1) {
						mSqlString = @"SELECT IDDOCUMENTITEMSTATETYPE FROM
						RM_DOCUMENTITEMSTATE WHERE IDDOCUMENTITEM = @ID 
						AND @NOW BETWEEN VALIDFROM AND VALIDTO";
						lPars = new ParameterCollection(DB);
						lPars.AddLong("ID", ID);
						lPars.AddDateTime("NOW", DateTime.Now);
						lDt = new DataTable();
						DB.FillDataTable(lDt, mSqlString, lPars);
						IdState = Convert.ToInt64(lDt.Rows[0]["IDDOCUMENTITEMSTATETYPE"]);
					}
					// New history is written when there is not exactly one current row or the
					// current row holds a different state. If the current state already matches,
					// nothing is written and the flag stays as computed above.
					if(lCnt != 1 || IdState != IdDocumentItemStateType) {
						mSqlString = @"UPDATE RM_DOCUMENTITEMSTATE SET VALIDTO = @BEFORESEC
						WHERE IDDOCUMENTITEM = @ID 
						AND @NOW BETWEEN VALIDFROM AND VALIDTO";
						lPars = new ParameterCollection(DB);
						// Closes the current row one second before the timestamp so the periods do
						// not overlap. For example, a timestamp of 10:00:00 closes the old row at
						// 09:59:59.
						lPars.AddDateTime("BEFORESEC", lTimeStamp.AddSeconds(-1));
						lPars.AddLong("ID", DR.IDDOCUMENTITEM);
						lPars.AddDateTime("NOW", DateTime.Now);
						mDB.ExecuteNonQuery(mSqlString, lPars);

						mSqlString = "INSERT INTO RM_DOCUMENTITEMSTATE (IDDOCUMENTITEMSTATE, " +
						"IDDOCUMENTITEM, IDDOCUMENTITEMSTATETYPE, IDUSER, VALIDFROM, VALIDTO, " +
						"CREATEDBY, CREATEDAT) " +
						"VALUES (RM_DOCUMENTITEMSTATE_SEQ.NEXTVAL, " +
						"@ID, @IDSTATE, @IDUSER, @NOW, @MAXDATE, " +
						"@USERNAME, @NOW)";
						lPars = new ParameterCollection(this.DB);
						lPars.AddLong("ID", DR.IDDOCUMENTITEM);
						// Falls back to 3 when the resolved state id is not positive. The UPDATE
						// below uses the raw id without this fallback.
						lPars.AddLong("IDSTATE", IdDocumentItemStateType > 0 ? IdDocumentItemStateType : 3);
						lPars.AddLong("IDUSER", aIdUser);
						lPars.AddDateTime("MAXDATE", Lib.sMaxDate);
						lPars.AddString("USERNAME", aUser);
						lPars.AddDateTime("NOW", DateTime.Now);

						mDB.ExecuteNonQuery(mSqlString, lPars);

						mSqlString = @"UPDATE RM_DOCUMENTITEM SET 
						IDDOCUMENTITEMSTATETYPE = @IDSTATE,
						IDUSEREDITEDBY = @IDUSER, 
						LASTLYEDITEDBY = @USERNAME, 
						LASTLYEDITEDAT = @NOW 
						WHERE IDDOCUMENTITEM = @ID";
						lPars = new ParameterCollection(DB);
						lPars.AddLong("IDSTATE", IdDocumentItemStateType);
						lPars.AddLong("ID", DR.IDDOCUMENTITEM);
						lPars.AddLong("IDUSER", aIdUser);
						lPars.AddString("USERNAME", aUser);
						lPars.AddDateTime("NOW", DateTime.Now);

						mDB.ExecuteNonQuery(mSqlString, lPars);

						// The state is now stored, so the flag goes back to its value from before
						// the call.
						mIsChanged = lLoadedIsChanged;
					}
				}
				// Commit started transaction
				if(lOpeningTrans) {
					DB.CommitTransaction();
				}
			} catch(Exception e) {
				if(lOpeningTrans) {
					try { mDB.RollbackTransaction(); }
					catch { }
				}

				throw new Exception(e.Message, e);
			}
		}

		private void GetDocItemValues() {
			// Rebuilt on every successful Load. 53 is only the initial capacity.
			mProperties = new Hashtable(53);

			DataTable lDt = new DataTable();
			string lSql = @"SELECT P.CODE, P.NAME, V.IDVALUE 
				                  FROM ID_VALUE V 
				                  JOIN ID_PROPERTY P ON (P.IDPROPERTY = V.IDPROPERTY) 
				                  WHERE V.IDDOCUMENTITEM = @ID AND @NOW BETWEEN V.VALIDFROM AND V.VALIDTO";

			ParameterCollection lPars = new ParameterCollection(DB);
			lPars.AddLong("ID", mID);
			lPars.AddDateTime("NOW", DateTime.Now);

			DB.FillDataTable(lDt, lSql, lPars);
			isrValue lProperty;

			foreach(DataRow lDr in lDt.Rows) {
				lProperty = new isrValue(DB);
				lProperty.Load(Convert.ToInt64(lDr["IDVALUE"]));
				// Hashtable.Add throws on a duplicate key, so two currently valid values for the
				// same property code make Load fail.
				mProperties.Add(lDr["CODE"], lProperty);
			}
		}

		/// <summary>
		/// Vrací Value pro konkrétní vlastnost
		/// </summary>
		/// <param name="aPropertyCode"></param>
		/// <returns>Vrací Value pro konkrétní vlastnost</returns>
		public isrValue GetProperty(string aPropertyCode) {
			// The Hashtable indexer returns null for an unknown code.
			return (isrValue)mProperties[aPropertyCode];
		}

		private void SaveDocItemValues() {
			// A new item has no cached values, and the empty table makes the loop do nothing.
			if(mProperties == null) { mProperties = new Hashtable(53); }

			bool lOpeningTrans = DB.BeginTransaction();

			// Saves every cached value without checking whether it changed.
			foreach(isrValue lValue in mProperties.Values) { lValue.Save(true); }

			if(lOpeningTrans) { DB.CommitTransaction(); }
		}
		#endregion Method
		#region Static methods
		/// <summary>
		/// Vrací nejnovější ID DocumentItem
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aIdDocumentItem"></param>
		/// <returns></returns>
		public static Int64 GetNewestIdDocumentItem(DBLib aDb, Int64 aIdDocumentItem) {
			Int64 lNewID = aIdDocumentItem;

			// Walks from the given item through every item cloned from it, and then from those
			// clones. LEVEL DESC puts the deepest first: if A was cloned to B and B to C, starting
			// at A yields C, B, A and returns C.
			string lSql = @"SELECT IDDOCUMENTITEM
							FROM RM_DOCUMENTITEM 
							START WITH IDDOCUMENTITEM = @ID 
							CONNECT BY PRIOR IDDOCUMENTITEM = IDDOCUMENTITEMCLONEDFROM
							ORDER BY LEVEL DESC";
			ParameterCollection lPars = new ParameterCollection(aDb);
			lPars.AddLong("ID", aIdDocumentItem);
			DataTable lDt = new DataTable();
			aDb.FillDataTable(lDt,lSql,lPars);
			// An id with no row returns the input unchanged.
			if (lDt.Rows.Count > 0) {
				lNewID = Convert.ToInt64(lDt.Rows[0]["IDDOCUMENTITEM"].ToString());
				return lNewID;
			}
			return lNewID;
		}

		#endregion Static methods
		
	}
}
