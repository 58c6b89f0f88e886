/*
 * Manages folder records in RM_FOLDER and moves folders through their workflow process, which is
 * stored in a second database reached through mWfDB or an aWfDb argument. Instance members work on
 * the single row in DS, filled by Load or created by createNewDsRow, and on mID. Static members
 * take explicit DBLib handles and folder ids. Folder state and folder users are kept as rows with
 * validity dates: the current row is closed one second before now, and a new row is inserted that
 * stays open until Lib.sMaxDate. Step moves find a folder's active step through
 * RM_APPROVALPROCEDURE.IDEXTERNALPROCESS, act on it with wfUtils, and then update folder owners
 * and required documents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Web;
using System.Xml;
using JamesBase;
using cz.belletix.ISRCorporateBase.TypedDataSets;
using cz.belletix.isor.Frame;
using cz.belletix.db;
using cz.belletix.workflow.workflowbase;
using log4net;
using RM;

namespace cz.belletix.ISRCorporateBase
{
	/// <summary>
	/// Class for data access to RM_FOLDER
	/// </summary>
	public abstract class isrFolder : isrObject
	{
		private static readonly ILog log=LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Prepended to a group name to build the expected folder name in VerifyFolderName and
		/// VerifyFolderNameAndUpdate; for example, group name "Alpha" gives "CORP - Alpha".
		/// </summary>
		public static readonly string NamePrefix = "CORP - ";

		/// <summary>
		/// Folder state types by their id (RM_FOLDERSTATETYPE.IDFOLDERSTATETYPE).
		/// </summary>
		public enum eStateType : long
		{
			INPROCESS = 2
		}

		/// <summary>
		/// Folder roles by the user group that holds them in RM_FOLDERROLEUSER; the risk manager
		/// works an analysis as its analyst.
		/// </summary>
		public enum eFolderRole : long
		{
			RM = isrRcbAnalysisFolder.USERROLE_ANA
		}
		
		#region protected parameters
		/// <summary>
		/// Data Set - cleaned by constructor
		/// </summary>
		protected tdsIsrFolder DS;

		/// <summary>
		/// Data table with all documents connected with Folder
		/// </summary>
		protected DataTable mFolderActiveDocuments;

		/// <summary>
		/// Database object for workflow metabase
		/// </summary>
		protected DBLib mWfDB;
		#endregion protected parameters

		#region Properties
		/// <summary>
		/// First row of DataSet
		/// </summary>
		protected tdsIsrFolder.tblIsrFolderRow DR
		{
			// Reads row 0 directly, so it throws when DS holds no row. That happens after a Load
			// that found nothing, because Load replaces DS before it checks the row count.
			get { return DS.tblIsrFolder[0]; }
		}

		/// <summary>
		/// Folder Name - column NAME in RM_FOLDERT
		/// </summary>
		public string Name
		{
			get { return DR.NAME; }
			set
			{
				// The flag only ever turns on here. Assigning a value equal to the current one
				// leaves an earlier true in place, so mIsChanged records that any edit happened
				// since it was last reset.
				mIsChanged = mIsChanged || (value != DR.NAME);
				DR.NAME = value;
			}
		}

		/// <summary>
		/// Folder Code - column CODE in RM_FOLDERT
		/// </summary>
		public string Code
		{
			get { return DR.CODE; }
		}

		/// <summary>
		/// Folder Note
		/// </summary>
		public string Note
		{
			get { return DR.NOTE; }
			set
			{
				// Same change tracking as Name: a differing value sets mIsChanged, and an equal
				// value never clears it.
				mIsChanged = mIsChanged || (value != DR.NOTE);
				DR.NOTE = value;
			}
		}

		/// <summary>
		/// ID Folder Type
		/// </summary>
		public long IdFolderType
		{
			get { return DR.IDFOLDERTYPE; }
		}

		/// <summary>
		/// Folder Type Code
		/// </summary>
		public string TypeCode
		{
			get { return DR.FOLDERTYPECODE; }
		}

		/// <summary>
		/// Folder Type Name
		/// </summary>
		public string TypeName
		{
			get { return DR.FOLDERTYPENAME; }
		}

		/// <summary>
		/// ID Folder State
		/// </summary>
		public long IdFolderState
		{
			get { return DR.IDFOLDERSTATETYPE; }
		}

		/// <summary>
		/// Folder State Code
		/// </summary>
		public string StateCode
		{
			get { return DR.FOLDERSTATECODE; }
		}

		/// <summary>
		/// Folder State Name
		/// </summary>
		public string StateName
		{
			get { return DR.FOLDERSTATENAME; }
		}

		/// <summary>
		/// Datum vytvoreni zaznamu
		/// </summary>
		public DateTime DateIssued
		{
			get { return DR.DATEISSUED; }
		}

		/// <summary>
		/// Datum registrace
		/// </summary>
		public DateTime DateInsert
		{
			get { return DR.DATEINSERT; }
		}

		/// <summary>
		/// Datum uzavreni
		/// </summary>
		public DateTime DateClosed
		{
			get { return DR.DATECLOSED; }
		}

		/// <summary>
		/// ID Folder Owner
		/// </summary>
		public long IdFolderOwner
		{
			get { return DR.IDFOLDEROWNER; }
		}

		/// <summary>
		/// ID Folder Author
		/// </summary>
		public long IdFolderAuthor
		{
			get { return DR.IDFOLDERAUTHOR; }
		}

		/// <summary>
		/// Data table with all ACTIVE documents connected with the current Folder.
		/// </summary>
		public DataTable FolderActiveDocuments
		{
			get
			{
				// The table is fetched once and then reused. Nothing in this class sets
				// mFolderActiveDocuments back to null, so later reads return the documents as they
				// were at first access, even after state changes on the same object.
				if (mFolderActiveDocuments == null)
				{
					mFolderActiveDocuments = GetFolderActiveDocuments();
				}
				return mFolderActiveDocuments;
			}
		}
		#endregion Properties

		#region Constructors
		/// <summary>
		/// Constructor - create new RM_FOLDER record
		/// </summary>
		/// <param name="aDb">Database object for current application metabase</param>
		/// <param name="aWfDb">Database object for workflow metabase</param>
		public isrFolder(DBLib aDb, DBLib aWfDb)
			: base(aDb)
		{
			// The empty row makes DR usable before any save. Save takes the insert branch as long
			// as mID is not positive, and it is setNewId that later gives the folder its id.
			mWfDB = aWfDb;
			createNewDsRow();
		}

		/// <summary>
		/// Constructor for existing record.
		/// </summary>
		/// <param name="aDb">Database object for current application metabase</param>
		/// <param name="aWfDb">Database object for workflow metabase</param>
		/// <param name="aId">Folder ID</param>
		public isrFolder(DBLib aDb, DBLib aWfDb, long aId)
			: base(aDb, aId)
		{
			// This constructor neither creates nor fills DS. DR can be read only after DS has been
			// filled, for example by Load.
			mWfDB = aWfDb;
		}
		#endregion Constructors


		/// <summary>
		/// Used by the instance GenNewFolderCode as the first segment of a new folder code, such as
		/// PREFIX/yyyy/MM/000001.
		/// </summary>
		protected abstract string FolderTypeCodePrefix
		{
			get;
		}

		/// <summary>
		/// Save uses it on insert to resolve IDFOLDERTYPE from RM_FOLDERTYPE.CODE. MoveOnNextStep
		/// compares it with APPROVALFILE_CORP to decide whether corporate follow-up steps run.
		/// </summary>
		protected abstract string FolderTypeCode
		{
			get;
		}

		public abstract string FolderPageUrl
		{
			get;
		}

		public abstract string FolderSubsystem
		{
			get;
		}

		/// <summary>
		/// Create new typed data row in this.DS
		/// </summary>		
		protected override void createNewDsRow()
		{
			// A fresh DS always replaces the old one, so any previously loaded row is discarded.
			// Save later compares DR.NAME and DR.FOLDERSTATECODE of this row with string.Empty to
			// choose a default state and a default name.
			DS = new tdsIsrFolder();
			tdsIsrFolder.tblIsrFolderRow nRow = DS.tblIsrFolder.NewtblIsrFolderRow();
			DS.tblIsrFolder.AddtblIsrFolderRow(nRow);
			jmsObject.ReplaceDBNulls(DS);
		}

		protected override void setMyEntity()
		{
			mEntity = "RM_FOLDER";
		}

		/// <summary>
		/// Return the name of column with primary key in the database.
		/// </summary>
		/// <returns>String with column name - "IDFOLDER"</returns>
		protected override string MyEntityColumn()
		{
			return "IDFOLDER";
		}

		/// <summary>
		/// Loads data from database into the DS.
		/// </summary>
		/// <param name="aId">Folder ID</param>
		/// <returns>true, if loading operation was successful; otherwise - false</returns>
		public override bool Load(long aId)
		{
			//call event "on load"
			CallLoadEvent(this);

			// DS is replaced before the query runs, so a load that finds nothing leaves an empty
			// table behind and DR will then throw. mID and mIsLoaded change only on success.
			DS = new tdsIsrFolder();
			ParameterCollection parC = new ParameterCollection(DB);

			// Owner and author come from RM_FOLDERUSER rows valid at @NOW, matched by their type
			// codes. The LEFT joins keep a folder that has neither. If several owner or author
			// rows are valid at once, the joins return several rows, and the count check below
			// makes Load return false.
			mSqlString = "SELECT " +
							" F.IDFOLDER, F.CODE, F.NAME, F.IDFOLDERTYPE, FT.CODE FOLDERTYPECODE, FT.NAME FOLDERTYPENAME, " +
							" F.IDFOLDERSTATETYPE, FST.CODE FOLDERSTATECODE, FST.NAME FOLDERSTATENAME," +
							" U.IDUSER IDFOLDEROWNER, A.IDUSER IDFOLDERAUTHOR, " +
							" F.DATEISSUED, F.DATEINSERT, F.DATECLOSED, " +
							" F.NOTE, F.IDUSERLASTLYEDITEDBY, F.CREATEDBY, F.CREATEDAT, F.LASTLYEDITEDBY, F.LASTLYEDITEDAT " +
							" FROM RM_FOLDER F " +
							" JOIN RM_FOLDERTYPE FT ON (F.IDFOLDERTYPE = FT.IDFOLDERTYPE) " +
							" JOIN RM_FOLDERSTATETYPE FST ON (F.IDFOLDERSTATETYPE = FST.IDFOLDERSTATETYPE) " +
							" LEFT OUTER JOIN RM_FOLDERUSER U ON (F.IDFOLDER = U.IDFOLDER AND @NOW BETWEEN U.VALIDFROM AND U.VALIDTO " +
							" AND U.IDFOLDERUSERTYPE IN (SELECT IDFOLDERUSERTYPE FROM RM_FOLDERUSERTYPE WHERE CODE='OWNER')) " +
							" LEFT OUTER JOIN RM_FOLDERUSER A ON (F.IDFOLDER = A.IDFOLDER AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO " +
							" AND A.IDFOLDERUSERTYPE IN (SELECT IDFOLDERUSERTYPE FROM RM_FOLDERUSERTYPE WHERE CODE='AUTHOR')) " +
							" WHERE F.IDFOLDER = @ID";

			parC.AddLong("ID", aId);
			parC.AddDateTime("NOW", DateTime.Now);

			DB.FillDataTable(DS.tblIsrFolder, mSqlString, parC);
			jmsObject.ReplaceDBNulls(DS);

			// Zero rows (unknown id) and more than one row (duplicate current owner or author
			// rows) are both reported as false, and mID keeps its old value.
			if (DS.tblIsrFolder.Rows.Count != 1)
			{
				return false;
			}

			mID = aId;
			mIsLoaded = true;
			return true;

		}

		/// <summary>
		/// save folder - unsupported for this case of object.
		/// </summary>
		/// <returns></returns>
		[ObsoleteAttribute("Použijte metodu Save(string user)", true)]
		public override long Save()
		{
			// The attribute is marked as an error, so code that calls this overload through
			// isrFolder does not compile. Callers must use the Save overloads that take a user.
			return 0;
		}

		/// <summary>
		/// save folder
		/// </summary>
		/// <returns></returns>
		public virtual long Save(long aIdUser, string aUser)
		{
			// A row that never got a state, such as one from createNewDsRow, defaults to
			// INPROCESS. This gives the insert's state-code subquery a code to look up.
			if (DR.FOLDERSTATECODE == string.Empty)
			{
				DR.FOLDERSTATECODE = "INPROCESS";
			}
			return this.Save(DR.FOLDERSTATECODE, aIdUser, aUser);
		}

		/// <summary>
		/// save folder
		/// </summary>
		/// <returns></returns>
		public virtual long Save(string aFolderStateCode, long aIdUser, string aUser)
		{
			// All work runs in one transaction. An existing folder (mID > 0) gets its state
			// history updated and its RM_FOLDER row rewritten. A new folder gets a sequence id, a
			// generated code, an insert, owner and author rows for aIdUser, and its first state
			// row. Returns mID, which is the new id after an insert.
			bool result = DB.BeginTransaction();

			try
			{
				DateTime now = DateTime.Now;
				ParameterCollection parC;

				if (mID > 0)
				{
					// This must run before the UPDATE: it puts the state id for aFolderStateCode
					// into DR, and the UPDATE then writes DR.IDFOLDERSTATETYPE. aUpdateRMfldr is
					// false because that UPDATE already sets the state column.
					SetFolderState(aFolderStateCode, aIdUser, aUser, false);
					
					//update RM_FOLDER
					DR.IDUSERLASTLYEDITEDBY = aIdUser;
					DR.LASTLYEDITEDBY = aUser;
					DR.LASTLYEDITEDAT = now;
					// Only state, note, name and editor columns are written. The code, type and
					// issue or insert dates of an existing folder are never changed by Save.
					mSqlString = "UPDATE RM_FOLDER SET IDFOLDERSTATETYPE = @IDSTATE, NOTE = @NOTE, NAME = @N, " +
								" IDUSERLASTLYEDITEDBY = @IDUSER,  LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW " +
								" WHERE IDFOLDER=@ID";

					parC = new ParameterCollection(DB);
					parC.AddLong("IDSTATE", this.DR.IDFOLDERSTATETYPE);
					parC.AddString("NOTE", DR.NOTE);
					parC.AddString("N", DR.NAME);
					parC.AddLong("IDUSER", aIdUser);
					parC.AddString("U", aUser);
					parC.AddLong("ID", mID);
					parC.AddDateTime("NOW", DateTime.Now);
					DB.ExecuteNonQuery(mSqlString, parC);

				}
				else
				{
					//FIRST : set identificator and code
					DR.IDFOLDER = setNewId();
					DR.FOLDERTYPECODE = FolderTypeCode;
					// Needs FolderTypeCodePrefix and one value from the counter keyed by the
					// prefix, year and month. For example, prefix "X" with counter value 42 gives
					// "X/yyyy/MM/000042" for the current year and month.
					DR.CODE = this.GenNewFolderCode();
					DR.CREATEDBY = aUser;
					DR.CREATEDAT = now;
					DR.DATEISSUED = now;

					//THEN : insert into RM_FOLDER
					mSqlString = "INSERT INTO RM_FOLDER " +
								"(IDFOLDER, IDFOLDERTYPE, IDFOLDERSTATETYPE, CODE, NAME, DATEISSUED, DATEINSERT, NOTE, CREATEDBY, CREATEDAT) " +
								"VALUES (@ID, (SELECT IDFOLDERTYPE FROM RM_FOLDERTYPE WHERE CODE = @TYPECODE), (SELECT IDFOLDERSTATETYPE FROM RM_FOLDERSTATETYPE WHERE CODE = @STATECODE), " +
								" @CODE, @N, @DISS, @NOW, @NOTE, @U, @NOW)";

					parC = new ParameterCollection(DB);
					parC.AddLong("ID", DR.IDFOLDER);
					parC.AddString("TYPECODE", DR.FOLDERTYPECODE);
					parC.AddString("STATECODE", aFolderStateCode);
					parC.AddString("CODE", DR.CODE);
					parC.AddDateTime("DISS", DR.DATEISSUED);
					parC.AddString("NOTE", this.DR.NOTE);
					parC.AddString("U", aUser);
					parC.AddDateTime("NOW", DateTime.Now);

					if (DR.NAME != string.Empty) //pokud uzivatel zada vlastni nazev spisu
					{
						parC.AddString("N", DR.NAME);
					}
					else  //jinak se jako nazev ulozi nazev typu spisu
					{
						// With no user-given name, the folder is named after its type. The @N
						// placeholder is swapped for a subquery on RM_FOLDERTYPE, so no N
						// parameter is added. The Replace depends on the text "@N, " appearing
						// exactly once in the VALUES list.
						mSqlString = mSqlString.Replace("@N, ", "(SELECT NAME FROM RM_FOLDERTYPE WHERE CODE = @TYPECODE), ");
					}
					DB.ExecuteNonQuery(mSqlString, parC);

					// Owner and author both start as the creating user. Each SetFolderUser call
					// joins this method's transaction when one is open, so a later failure rolls
					// these rows back as well.
					DR.IDFOLDEROWNER = aIdUser;
					SetFolderUser(DB, DR.IDFOLDER, aIdUser, "OWNER", true, aUser);

					DR.IDFOLDERAUTHOR = aIdUser;
					SetFolderUser(DB, DR.IDFOLDER, aIdUser, "AUTHOR", true, aUser);

					// The first RM_FOLDERSTATE row is written after the RM_FOLDER insert, for the
					// id that setNewId placed in mID. aUpdateRMfldr is false because the insert
					// already set the state through its code subquery.
					this.SetFolderState(aFolderStateCode, aIdUser, aUser, false);
					mID = DR.IDFOLDER;

				}

				// The commit happens only when this method's own BeginTransaction returned true.
				// When Save runs inside a caller's transaction, that caller decides about commit
				// or rollback.
				if (result == true)
				{
					DB.CommitTransaction();
				}

				return mID;
			}
			catch (Exception exc)
			{
				// The error is logged and the rollback is attempted only by the transaction's
				// opener. A failing rollback is logged separately so it does not hide the original
				// exception.
				log.Error(exc);

				if (result == true)
				{
					try
					{
						DB.RollbackTransaction();
					}
					catch (Exception exc2)
					{
						log.Error(exc2);
					}
				}

				// A bare throw keeps the original exception and its stack trace for the caller.
				throw;
			}
		}

		/// <summary>
		/// Reads the next value of RM_FOLDER_SEQ through Oracle's DUAL. As side effects it sets mID
		/// and DR.IDFOLDER, not just the return value.
		/// </summary>
		protected long setNewId()
		{
			mSqlString = "SELECT RM_FOLDER_SEQ.NEXTVAL FROM DUAL";
			mID = DB.GetLongResult(mSqlString, null);
			DR.IDFOLDER = mID;
			return mID;
		}

		/// <summary>
		/// Looks up the state by code, copies its id, code and name into DR, and then records the
		/// state history for mID through the static overload. With aUpdateRMfldr the RM_FOLDER row
		/// is updated as well. An unknown code returns no row, so Rows[0] throws, and the catch
		/// wraps the error with a "SetFolderState:" prefix.
		/// </summary>
		public void SetFolderState(string aFolderStateCode, long aIdUser, string aUser, bool aUpdateRMfldr)
		{
			bool lOldChanges = mIsChanged;
			// Marks the object changed when the new code differs from the state held in DR. The
			// flag is restored further down when the database row is updated too.
			mIsChanged = mIsChanged || (this.StateCode != aFolderStateCode);

			bool result = DB.BeginTransaction();

			try
			{
				mSqlString = "SELECT * FROM RM_FOLDERSTATETYPE WHERE CODE = @CODE";
				ParameterCollection parC = new ParameterCollection(DB);
				parC.AddString("CODE", aFolderStateCode);
				DataTable dt = new DataTable();
				DB.FillDataTable(dt, mSqlString, parC);
				// Unlike the static string overload, this one does not check the row count: zero
				// rows throw at Rows[0], and with several rows the first one is used.
				DR.IDFOLDERSTATETYPE = Convert.ToInt64(dt.Rows[0]["IDFOLDERSTATETYPE"]);
				DR.FOLDERSTATECODE = Convert.ToString(dt.Rows[0]["CODE"]);
				DR.FOLDERSTATENAME = Convert.ToString(dt.Rows[0]["NAME"]);
				SetFolderState(DB, this.mID, DR.IDFOLDERSTATETYPE, aIdUser, aUser, aUpdateRMfldr);
				// With aUpdateRMfldr the new state is already in RM_FOLDER, so DR and the database
				// agree again. The change flag is therefore set back to what it was before this
				// call.
				if(aUpdateRMfldr)
				{
					mIsChanged = lOldChanges;
				}

				if (result == true)
				{
					DB.CommitTransaction();
				}
			}
			catch (Exception exc)
			{
				log.Error(exc);

				if (result == true)
				{
					try
					{
						DB.RollbackTransaction();
					}
					catch (Exception e2)
					{
						log.Error(e2);
					}
				}
				throw new Exception("SetFolderState:" + exc.Message, exc);
			}
		}

		/// <summary>
		/// Exactly one RM_FOLDERSTATETYPE row must match the code. Zero or several matches throw
		/// ArgumentException before any transaction is opened, so nothing is written.
		/// </summary>
		public static void SetFolderState(DBLib aDb, long aIdFolder, string aFolderStateCode, long aIdUser, string aUser, bool aUpdateRMfldr)
		{
			// najít parametry Stavu podle jeho kódu
			string sql = "SELECT * FROM RM_FOLDERSTATETYPE WHERE CODE = @CODE";
			ParameterCollection parC = new ParameterCollection(aDb);
			parC.AddString("CODE", aFolderStateCode);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, parC);
			// nastavit stav		
			if(dt.Rows.Count == 1){
				SetFolderState(aDb, aIdFolder, Convert.ToInt64(dt.Rows[0]["IDFOLDERSTATETYPE"]), aIdUser, aUser, aUpdateRMfldr);
			} else {
				throw new ArgumentException("Unknown FolderStateCode " + aFolderStateCode);
			}
		}

		/// <summary>
		/// Writes the folder's state history. If a row of the requested state type is valid now,
		/// nothing changes, so repeating the same state is a no-op. Otherwise every currently valid
		/// state row is closed, a new row valid from now until Lib.sMaxDate is inserted, and
		/// aUpdateRMfldr also copies the state id and editor into RM_FOLDER.
		/// </summary>
		public static void SetFolderState(DBLib aDb, long aIdFolder, long aIdFolderState, long aIdUser, string aUser, bool aUpdateRMfldr)
		{
			bool result = aDb.BeginTransaction();

			try
			{
				string sql = "SELECT COUNT(1) FROM RM_FOLDERSTATE " +
							" WHERE IDFOLDER = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO " +
							" AND IDFOLDERSTATETYPE = @IDSTATE";

				ParameterCollection parC = new ParameterCollection(aDb);
				parC.AddLong("ID", aIdFolder);
				parC.AddLong("IDSTATE", aIdFolderState);
				parC.AddDateTime("NOW", DateTime.Now);
				// A count of exactly 1 means the folder is already in this state. Any other count,
				// including 0 or duplicate valid rows, goes on to close the current rows and
				// insert a new one.
				long count = aDb.GetLongResult(sql, parC);

				// zjistit je-li aktulani stav rovenm parametru - jina se nic nedělá
				if (count != 1)
				{
					//uzavřít aktuální stav
					sql = "UPDATE RM_FOLDERSTATE SET VALIDTO = @BEFORESEC WHERE IDFOLDER = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
					parC = new ParameterCollection(aDb);
					// Ending the old rows one second before now keeps the old and new ranges from
					// both matching a later "@NOW BETWEEN VALIDFROM AND VALIDTO" test. For
					// example, a change at 10:00:05 ends the old row at 10:00:04 and starts the
					// new one at 10:00:05.
					parC.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
					parC.AddDateTime("NOW", DateTime.Now);
					parC.AddLong("ID", aIdFolder);
					aDb.ExecuteNonQuery(sql, parC);

					//nastavit nový stav v RM_FOLDERSTATE
					sql = "INSERT INTO RM_FOLDERSTATE (IDFOLDERSTATE, IDFOLDER, IDFOLDERSTATETYPE, IDUSER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
						" VALUES (RM_FOLDERSTATE_SEQ.NEXTVAL, @ID, @IDSTATE, @IDUSER, @NOW, @MAXDATE, @U, @NOW)";
					parC = new ParameterCollection(aDb);
					parC.AddLong("ID", aIdFolder);
					parC.AddLong("IDSTATE", aIdFolderState);
					parC.AddLong("IDUSER", aIdUser);
					// Lib.sMaxDate serves as the open end, so the new row stays current until a
					// later state change closes it.
					parC.AddDateTime("MAXDATE", Lib.sMaxDate);
					parC.AddDateTime("NOW", DateTime.Now);
					parC.AddString("U", aUser);
					aDb.ExecuteNonQuery(sql, parC);

					// Without this flag only the history table changes, and
					// RM_FOLDER.IDFOLDERSTATETYPE keeps the previous state. Save passes false
					// because it writes that column itself.
					if(aUpdateRMfldr)
					{
						//zmenit i stav a stavový kód v RM_FOLDER
						sql = "UPDATE RM_FOLDER SET IDFOLDERSTATETYPE = @IDSTATE, IDUSERLASTLYEDITEDBY = @IDUSER, " +
										" LASTLYEDITEDBY = @U,  LASTLYEDITEDAT = @NOW WHERE IDFOLDER = @ID";
						parC = new ParameterCollection(aDb);
						parC.AddLong("IDSTATE", aIdFolderState);
						parC.AddLong("ID", aIdFolder);
						parC.AddDateTime("NOW", DateTime.Now);
						parC.AddLong("IDUSER", aIdUser);
						parC.AddString("U", aUser);
						aDb.ExecuteNonQuery(sql, parC);
					}
				}

				if (result == true)
				{
					aDb.CommitTransaction();
				}
			}
			catch (Exception exc)
			{
				log.Error(exc);

				if (result == true)
				{
					try
					{
						aDb.RollbackTransaction();
					}
					catch (Exception e2)
					{
						log.Error(e2);
					}
				}
				throw new Exception("SetFolderState:" + exc.Message, exc);
			}
		}

		/// <summary>
		/// Builds a map from document type code to required state code out of the XML rules of the
		/// folder's active steps, for every id from GetFolderIds. Empty rules are skipped. When
		/// several rules name the same type, the first one read wins, because later duplicates are
		/// not added.
		/// </summary>
		protected Hashtable GetFolderRequiredDocStates()
		{
			Hashtable htD = new Hashtable();
			long[] folderStepIds = GetActiveStepIds(DB, this.mWfDB, GetFolderIds());
			string[] stepRules = wfUtils.GetStepRules(mWfDB, folderStepIds);
			foreach (string stepRule in stepRules)
			{
				if (stepRule != string.Empty)
				{
					XmlDocument xmlDoc = new XmlDocument();
					xmlDoc.LoadXml(stepRule);
					XmlNodeList docCodeList = xmlDoc.GetElementsByTagName("CODEDOCUMENTTYPE");
					XmlNodeList stateCodeList = xmlDoc.GetElementsByTagName("REQUIREDSTATECODE");
					// CODEDOCUMENTTYPE and REQUIREDSTATECODE elements are paired by position: the
					// i-th type goes with the i-th state. A rule therefore needs a state element
					// for each type element it lists.
					for (int i = 0; i < docCodeList.Count; i++)
					{
						string vCodeDoc = docCodeList[i].InnerText;
						string vCodeState = stateCodeList[i].InnerText;
						if (!htD.ContainsKey(vCodeDoc))
						{
							htD.Add(vCodeDoc, vCodeState);
						}
					}
				}
			}
			return htD;
		}

		/// <summary>
		/// check, if document is in expected state
		/// </summary>
		/// <param name="aIdDocument"></param>
		/// <param name="aStateCode"></param>
		/// <returns></returns>
		public bool VerifyDocumentState(string aIdDocument, string aStateCode)
		{
			// True when the document with this id is currently in the state with this code. An
			// unknown id or any other state gives false. aIdDocument must parse as a long, or
			// Convert throws.
			mSqlString = "SELECT COUNT(1) FROM RM_DOCUMENT D " +
											 " JOIN RM_DOCUMENTSTATETYPE ST ON (D.IDDOCUMENTSTATETYPE = ST.IDDOCUMENTSTATETYPE) " +
											 " WHERE D.IDDOCUMENT = @ID AND ST.CODE = @CODE ";
			ParameterCollection parC = new ParameterCollection(DB);
			parC.AddLong("ID", Convert.ToInt64(aIdDocument));
			parC.AddString("CODE", aStateCode);
			return DB.GetLongResult(mSqlString, parC) > 0;
		}

		/// <summary>
		/// check all documents in expected state
		/// </summary>
		/// <returns></returns>
		public bool VerifyAllDocumentStates()
		{
			// Returns false at the first active document whose type has a non-empty required state
			// that the document is not in. Types with no rule and empty requirements pass. A
			// folder without active documents returns true.
			Hashtable htD = this.GetFolderRequiredDocStates();

			foreach (DataRow row in FolderActiveDocuments.Rows)
			{
				string id = row["IDDOCUMENT"].ToString();
				string typeCode = row["TYPECODE"].ToString();
				if (htD.Contains(typeCode))
				{
					string stateCode = htD[typeCode].ToString();
					if (stateCode != string.Empty)
					{
						// long.MinValue is the "not found" value used throughout this class, so
						// ids equal to it are not checked against the database.
						if (Convert.ToInt64(id) != long.MinValue && !VerifyDocumentState(id, stateCode))
						{
							return false;
						}
					}
				}
			}
			return true;
		}

		protected bool AddPartner(long aIdPartner, string aUser)
		{
			// Links the partner to this folder with type MAINBORROWER unless that exact link
			// already exists. Returns true only when a row was inserted, and false when the link
			// already existed.
			bool result = DB.BeginTransaction();

			try
			{
				mSqlString = "SELECT COUNT(1) FROM RM_PARTNERFOLDER " +
							" WHERE IDFOLDER = @IDFOLDER AND IDPARTNER = @IDPARTNER " +
							" AND IDPARTNERFOLDERTYPE = (SELECT IDPARTNERFOLDERTYPE FROM RM_PARTNERFOLDERTYPE WHERE CODE = 'MAINBORROWER')";
				ParameterCollection parC = new ParameterCollection(DB);
				parC.AddLong("IDFOLDER", mID);
				parC.AddLong("IDPARTNER", aIdPartner);
				long resOthers = DB.GetLongResult(mSqlString, parC);

				// When the link exists, nothing is written and the transaction is committed after
				// this block.
				if (resOthers == 0)
				{
					mSqlString = "INSERT INTO RM_PARTNERFOLDER (IDFOLDER, IDPARTNER, IDPARTNERFOLDERTYPE, CREATEDBY, CREATEDAT) " +
											" VALUES (@IDFOLDER, @IDPARTNER, (SELECT IDPARTNERFOLDERTYPE FROM RM_PARTNERFOLDERTYPE WHERE CODE = 'MAINBORROWER'), @U, @NOW)";
					parC = new ParameterCollection(DB);
					parC.AddLong("IDFOLDER", mID);
					parC.AddLong("IDPARTNER", aIdPartner);
					parC.AddString("U", aUser);
					parC.AddDateTime("NOW", DateTime.Now);
					DB.ExecuteNonQuery(mSqlString, parC);

					if (result == true)
					{
						DB.CommitTransaction();
					}
					return true;
				}

				if (result == true)
				{
					DB.CommitTransaction();
				}
			}
			catch (Exception exc)
			{
				log.Error(exc);

				if (result == true)
				{
					try
					{
						DB.RollbackTransaction();
					}
					catch (Exception exc2)
					{
						log.Error(exc2);
					}

				}

				// The exception is rethrown whether or not this call owned the transaction.
				throw;
			}
			return false;
		}

		/// <summary>
		/// Builds "PREFIX/yyyy/MM/" from the current time and appends the next value of a counter
		/// keyed by that text. The key includes year and month, so each month has its own key.
		/// </summary>
		protected string GenNewFolderCode()
		{
			string cislo = this.FolderTypeCodePrefix + "/" + DateTime.Now.ToString("yyyy") + "/" + DateTime.Now.ToString("MM") + "/";
			// The {0:000000} format pads to six digits but does not truncate: 42 becomes 000042,
			// and 1234567 prints in full with seven digits.
			cislo += string.Format("{0:000000}", Lib.GetSequenceNextVal(DB, cislo));
			return cislo;
		}
		
		/// <summary>
		/// Same scheme as GenNewFolderCode with the fixed prefix "AP". CreateSubsequentProcedure
		/// uses it to code new RM_APPROVALPROCEDURE rows.
		/// </summary>
		protected static string GenNewApprProcCode(DBLib aDb)
		{
			string cislo = "AP/" + DateTime.Now.ToString("yyyy") + "/" + DateTime.Now.ToString("MM") + "/";
			cislo += string.Format("{0:000000}", Lib.GetSequenceNextVal(aDb, cislo));
			return cislo;
		}

		/// <summary>
		/// Static form of GenNewFolderCode that takes the prefix as an argument instead of reading
		/// FolderTypeCodePrefix.
		/// </summary>
		protected static string GenNewFolderCode(DBLib aDb, string aFolderCode)
		{
			string cislo = aFolderCode + "/" + DateTime.Now.ToString("yyyy") + "/" + DateTime.Now.ToString("MM") + "/";
			cislo += string.Format("{0:000000}", Lib.GetSequenceNextVal(aDb, cislo));
			return cislo;
		}

		public DataTable GetUserAllowedActions(long aIdUser)
		{
			// Lists the actions of this folder's active step, excluding OPEN, that the user may
			// take. An action is offered only when aIdUser is the current owner held in DR and the
			// owner is in one of the action's allowed groups, so any other user gets an empty
			// table.
			DataTable result = new DataTable();
			result.Columns.Add("ACTIONNAME");
			result.Columns.Add("ACTIONCODE");
			result.Columns.Add("ORDERNUM");
			
			string[] foldersId = new string[] { mID.ToString() };
			long[] folderStepIds = GetActiveStepIds(this.DB, mWfDB, foldersId);

			wfActionInfo[] stepActions;
			ArrayList resGroups = new ArrayList();
			//ze vsech krocku spisu
			foreach (long idStep in folderStepIds)
			{
				stepActions = wfUtils.GetActions(mWfDB, idStep, "CZ");
				foreach (wfActionInfo acInfo in stepActions)
				{
					if (acInfo.ActionCode != "OPEN")
					{
						if (aIdUser == IdFolderOwner && UserDb.IsUserInGroup(DB, IdFolderOwner, acInfo.IdUserGroupsAllowed))
						{
							resGroups.Add(acInfo);
						}
					}
				}
			}

			//projde seznam ziskanych akci
			foreach (wfActionInfo actInfo in resGroups)
			{
				DataRow row = result.NewRow();
				row["ACTIONNAME"] = actInfo.ActionName;
				row["ACTIONCODE"] = actInfo.ActionCode;
				row["ORDERNUM"] = GetActionInfoOrder(actInfo.ActionCode);
				result.Rows.Add(row);
			}

			//spocita se nove poradi radeni vysledné tabulky
			result.DefaultView.Sort = "ORDERNUM";
			return result;
		}

		protected static int GetActionInfoOrder(string aActionCode)
		{
			// Gives display order: NEXT and CLOSE come first with 10, then ESCALATE 20, BACK 30,
			// ABORT 40, and any other code 50.
			switch (aActionCode)
			{
				case "NEXT":
				case "CLOSE":
					return 10;
				case "ESCALATE":
					return 20;
				case "BACK":
					return 30;
				case "ABORT":
					return 40;
				default:
					return 50;
			}
		}

		/// <summary>
		/// Instance shortcuts to the static queries below, bound to this folder's mID and mWfDB.
		/// </summary>
		public DataTable GetFolderDocuments(bool aIncludeCanceled)
		{
			return GetFolderDocuments(DB, mID, aIncludeCanceled);
		}

		public DataTable GetFolderSteps(bool aIncludeCanceled)
		{
			return GetFolderSteps(DB, mWfDB, mID, aIncludeCanceled);
		}

		public DataSet GetStepsToAdd()
		{
			return GetStepsToAdd(DB, mWfDB, mID);
		}

		/// <summary>
		/// Sets each document listed in the active step's first rule to its required state, all in
		/// one transaction. Documents that were INPROCESS or INSERT before the change also get
		/// aIdUser recorded as processing user. Any exception is logged and rolled back, and false
		/// is returned instead of the exception being thrown.
		/// </summary>
		public bool ApproveFolder(long aIdUser, string aUser)
		{
			//ziskani rules
			long idStep = GetFolderActiveStep(DB, this.mWfDB, base.ID);
			log.DebugFormat("vIdActiveStep {0}", idStep);
			string[] ruleDesc = wfUtils.GetStepRules(mWfDB, new long[] { idStep });
			log.DebugFormat("vStepRules count {0}", ruleDesc.Length);
			DB.BeginTransaction();
			try
			{
				// Only ruleDesc[0] is read. A missing or empty rule leaves all documents
				// untouched, and the method still commits and returns true.
				if (ruleDesc.Length > 0 && ruleDesc[0] != string.Empty)
				{
					XmlDocument xmlDoc = new XmlDocument();
					xmlDoc.LoadXml(ruleDesc[0]);
					XmlNodeList docCodeList = xmlDoc.GetElementsByTagName("CODEDOCUMENTTYPE");
					XmlNodeList stateCodeList = xmlDoc.GetElementsByTagName("REQUIREDSTATECODE");
					//procházejí se typy kódů
					for (int i = 0; i < docCodeList.Count; i++)
					{
						string vCodeDoc = docCodeList[i].InnerText;
						string vCodeState = stateCodeList[i].InnerText;
						// ziskani ID dokumentu
						long idDoc = GetFolderDocumentId(this.DB, base.ID, false, vCodeDoc); ;
						isrDocument doc = new isrDocument(this.DB, idDoc);
						// The old state is read before SetDocState changes it. Checking after the
						// change would see the new state instead.
						bool vSetProcessedUser = doc.DocumentStateCode == "INPROCESS" || doc.DocumentStateCode == "INSERT";
						doc.SetDocState(vCodeState, aIdUser, aUser, true);
						if(vSetProcessedUser)
						{
							doc.SaveProcessedUser(aIdUser);
						}
					}
				}
				DB.CommitTransaction();
				return true;
			}
			catch(Exception e)
			{
				DB.RollbackTransaction();
				log.Error(e);
				return false;
			}
		}

		public bool IsUserFolderPastOwner(long aIdUser)
		{
			// Matches RM_FOLDERUSER rows of the fixed type id 5 that are valid now, rather than
			// looking the type up by code as SetFolderUser does.
			mSqlString =
				"SELECT COUNT(1) FROM RM_FOLDERUSER WHERE IDUSER = @IDUSER AND IDFOLDER = @IDFOLDER " +
				" AND IDFOLDERUSERTYPE = 5 AND @NOW BETWEEN VALIDFROM AND VALIDTO";

			ParameterCollection parC = new ParameterCollection(DB);
			parC.AddLong("IDUSER", aIdUser);
			parC.AddLong("IDFOLDER", base.ID);
			parC.AddDateTime("NOW", DateTime.Now);

			return DB.GetLongResult(mSqlString, parC) > 0;
		}

		public bool IsUserInSameTeamWithFolderPastOwner(long aIdUser)
		{
			// Collects the users that hold a currently valid type-5 row.
			// UserDb.IsAnyUserInSameTeam then decides, given a table with the single column
			// IDUSER.
			mSqlString =
				"SELECT IDUSER FROM RM_FOLDERUSER WHERE IDFOLDER = @IDFOLDER " +
				" AND IDFOLDERUSERTYPE = 5 AND @NOW BETWEEN VALIDFROM AND VALIDTO";

			ParameterCollection parC = new ParameterCollection(DB);
			parC.AddLong("IDFOLDER", base.ID);
			parC.AddDateTime("NOW", DateTime.Now);

			DataTable dt = new DataTable();
			DB.FillDataTable(dt, mSqlString, parC);
			
			return UserDb.IsAnyUserInSameTeam(DB, aIdUser, dt);
		}
		
		public bool CanCloneFolder(long aIdUser)
		{
			// Cloning requires edit rights on the documents first. Afterwards, only the first
			// active step's rule is read, and the method returns true as soon as one listed type
			// has a folder document that is not INPROCESS. No rule, an empty rule or all documents
			// INPROCESS give false.
			if (!CanEditFolderDocuments(aIdUser))
			{
				return false;
			}

			long[] folderStepIds = GetActiveStepIds(DB, this.mWfDB, GetFolderIds());
			string[] stepRules = wfUtils.GetStepRules(mWfDB, folderStepIds);
			if (stepRules.Length > 0 && stepRules[0] != string.Empty)
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(stepRules[0]);//docs type codes
				XmlNodeList docCodeList = xmlDoc.GetElementsByTagName("CODEDOCUMENTTYPE");
				for (int i = 0; i < docCodeList.Count; i++)
				{
					long folderDocId = GetFolderDocumentId(this.DB, this.mID, false, docCodeList[i].InnerText); ;
					if (!VerifyDocumentState(folderDocId.ToString(), "INPROCESS"))
					{
						return true;
					}
				}
			}
			return false;
		}

		public bool CanEditFolder(long aIdUser)
		{
			// Three conditions must all hold: the folder state code in DR is INPROCESS, the user
			// is the owner or in the owner's team, and the user is in a group allowed on the
			// active step. StateCode comes from DR, so it reflects the last Load or in-memory
			// change.
			if (StateCode == "INPROCESS")
			{
				if (IdFolderOwner == aIdUser || UserDb.IsUsersInSameTeam(DB, aIdUser, IdFolderOwner))
				{
					return UserDb.IsUserInGroup(DB, aIdUser, GetAllowedCurrentStepUserGroup(DB, mWfDB, base.ID));
				}
			}
			return false;
		}
		
		public bool CanEditFolderDocuments(long aIdUser) {
			// The active step's template code is fetched from the workflow database before the
			// edit check runs. Editing documents also requires that
			// isrEssApprovalFolder.IsNoEditStep does not flag that template.
			string activeStepTemplateCode = isrFolder.GetActiveStepTemplateCode(DB, this.mWfDB, this.mID);
			return CanEditFolder(aIdUser) && !isrEssApprovalFolder.IsNoEditStep(activeStepTemplateCode);
		}

		public bool CanApproveFolder(long aIdUser)
		{
			// Returns true when the user may edit and at least one active document of a type with
			// a required state is not yet in that state. When every such document meets its
			// requirement, or none exists, it returns false.
			if (!CanEditFolder(aIdUser))
			{
				return false;
			}

			//vsechny aktivni dokumenty spisu
			DataTable dt = this.FolderActiveDocuments;
			//pozadovane stavy dokumentu pro aktivni krok spisu
			Hashtable htD = this.GetFolderRequiredDocStates();

			foreach (DataRow row in dt.Rows)
			{
				if (htD.ContainsKey(row["TYPECODE"].ToString()))
				{
					//jedna se o pozadovany stav?
					if (!VerifyDocumentState(row["IDDOCUMENT"].ToString(), htD[row["TYPECODE"].ToString()].ToString()))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// get all active documents connected with current folder
		/// </summary>
		/// <returns></returns>
		public DataTable GetFolderActiveDocuments()
		{
			// A document counts as active when its state code is INPROCESS or starts with AUTH.
			// The folder id is concatenated into the SQL as a long, so the text can hold only
			// digits and a minus sign.
			DataTable dt = new DataTable();
			mSqlString = "SELECT D.IDDOCUMENT, D.VERSION, D.NAME, D.CODE, D.CREATEDAT," +
								  " DT.CODE TYPECODE FROM RM_DOCINFOLDER DF " +
								  " JOIN RM_DOCUMENT D ON (DF.IDDOCUMENT = D.IDDOCUMENT) " +
								  " JOIN RM_DOCUMENTTYPE DT ON (DT.IDDOCUMENTTYPE = D.IDDOCUMENTTYPE) " +
								  " JOIN RM_DOCUMENTSTATETYPE DS ON (D.IDDOCUMENTSTATETYPE = DS.IDDOCUMENTSTATETYPE) " +
								  " WHERE (DS.CODE = 'INPROCESS' OR DS.CODE LIKE 'AUTH%') " +
								  " AND DF.IDFOLDER IN (" + base.ID.ToString() + ")";
			DB.FillDataTable(dt, mSqlString, (ParameterCollection)null);
			return dt;
		}

		/// <summary>
		/// change folder owner for folder + workflow
		/// </summary>
		/// <param name="aIdFolder"></param>
		/// <param name="aIdNextOwner"></param>
		/// <param name="aIdUser"></param>
		/// <param name="aUser"></param>
		public static void ChangeCurrentOwner(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdNextOwner, long aIdUser, string aUser)
		{
			// Keeps revitalization off, so a postponed folder only changes owner and stays
			// postponed.
			ChangeCurrentOwner(aDb, aWfDb, aIdFolder, aIdNextOwner, aIdUser, aUser, false);
		}

		/// <summary>
		/// change folder owner for folder + workflow
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aWfDb"></param>
		/// <param name="aIdFolder"></param>
		/// <param name="aIdNextOwner"></param>
		/// <param name="aIdUser"></param>
		/// <param name="aUser"></param>
		/// <param name="revitalize"></param>
		public static void ChangeCurrentOwner(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdNextOwner, long aIdUser, string aUser, bool revitalize)
		{
			// Runs in transactions on both databases. It can first revitalize a postponed folder,
			// then makes aIdNextOwner the folder OWNER and the owner of the active workflow step,
			// and updates collateral sheet step owners. Any error rolls back whichever
			// transactions this call opened and is rethrown wrapped.
			bool resultWf = aWfDb.BeginTransaction();
			bool result = aDb.BeginTransaction();

			try
			{
				if (revitalize)
				{
					// byAdmin is true here, so RevitalizeFolder does not call ChangeCurrentOwner
					// again and no recursion occurs.
					isrFolder.RevitalizeFolder(aDb, aWfDb, aIdFolder, aIdUser, aUser, true);
				}

				SetFolderUser(aDb, aIdFolder, aIdNextOwner, "OWNER", true, aUser);
				// Does nothing when the folder has no positive active step id.
				SetActiveStepOwner(aDb, aWfDb, aIdFolder, aIdNextOwner);
				isrCollateralSheet.SetCSFoldersStepOwnersForESSFolder(aDb, Db.GetConnection(), aIdFolder, aIdNextOwner);
				if (result == true)
				{
					aDb.CommitTransaction();
				}
				if (resultWf == true)
				{
					aWfDb.CommitTransaction();
				}
			}
			catch (Exception exc)
			{
				log.Error(exc);
				if (result == true)
				{
					aDb.RollbackTransaction();
				}
				if (resultWf == true)
				{
					aWfDb.RollbackTransaction();
				}
				throw new Exception("ChangeCurrentOwner failed: " + exc.Message, exc);
			}
		}

		/// <summary>
		/// close folder
		/// </summary>
		/// <param name="aWfDb"></param>
		/// <param name="aIdUser"></param>
		/// <param name="aUser"></param>
		/// <returns></returns>
		public long CloseProcess(DBLib aWfDb, long aIdUser, string aUser)
		{
			return this.CloseProcess(aWfDb, aIdUser, aUser, false);
		}

		/// <summary>
		/// close folder
		/// </summary>
		/// <param name="aWfDb"></param>
		/// <param name="aIdUser"></param>
		/// <param name="aUser"></param>
		/// <param name="aProcessFinished"></param>
		/// <returns></returns>
		public long CloseProcess(DBLib aWfDb, long aIdUser, string aUser, bool aProcessFinished)
		{
			// This OWNER change runs before this method's transactions begin, so the rollback in
			// the catch below does not cover it.
			SetFolderUser(DB, this.mID, aIdUser, "OWNER", true, aUser);

			// If no process info is found, the loop does not run and the method returns this
			// initial value converted to a long.
			StepActionResult eResult = StepActionResult.OpenStepFailed;
			bool result = DB.BeginTransaction();
			bool resultWf = aWfDb.BeginTransaction();

			try
			{
				// Every folder from GetFolderIds with an active process is closed in the same
				// transactions. The first non-Success result throws, which rolls back all of them
				// together.
				ArrayList infos = GetProcessInfos(DB, aWfDb, GetFolderIds());
				foreach (isrFolderProcessInfo info in infos)
				{
					wfStep actStep = new wfStep(aWfDb, info.IdActiveStep);
					string actStepTmplCode = actStep.getCodeStepTemplate();
					string actStepName = actStep.Name;

					Hashtable htActions = new Hashtable();
					// CLOSE is applied to the active step of every folder that GetFolderIds
					// returns. Any result other than Success aborts and rolls back all of them.
					eResult = wfUtils.ActStep(aWfDb, info.IdExternalProcedure, actStepTmplCode, "CLOSE", htActions, aIdUser, true, true);

					//vrátí špatný kód
					if (eResult != StepActionResult.Success)
					{
						throw new Exception();
					}
				}

				// Only with aProcessFinished is a close date stamped on the folder and on its
				// latest main approval procedure, and the folder's documents are recorded as
				// approved for that procedure.
				if (aProcessFinished)
				{
					// The procedure id is read before the updates. A value of 0 or below means
					// there is no main procedure, and only the folder gets DATECLOSED.
					long idAp = isrEssApprovalFolder.GetLatestIdMainApprovalProcedure(DB, base.ID);
					mSqlString = "UPDATE RM_FOLDER SET DATECLOSED = @NOW WHERE IDFOLDER = @ID";
					ParameterCollection parC = new ParameterCollection(DB);
					parC.AddLong("ID", base.ID);
					parC.AddDateTime("NOW", DateTime.Now);
					DB.ExecuteNonQuery(mSqlString, parC);

					if (idAp > 0)
					{
						mSqlString = "UPDATE RM_APPROVALPROCEDURE SET DATECLOSED = @NOW WHERE IDAPPROVALPROCEDURE = @IDAP";
						parC = new ParameterCollection(DB);
						parC.AddLong("IDAP", idAp);
						parC.AddDateTime("NOW", DateTime.Now);
						DB.ExecuteNonQuery(mSqlString, parC);

						// Runs inside this method's transaction, so WriteApprovedDocuments commits
						// nothing by itself. Its failure lands in the catch below and rolls back
						// the close as well.
						WriteApprovedDocuments(idAp, aUser);
					}
				}

				if (result == true)
				{
					DB.CommitTransaction();
				}

				if (resultWf == true)
				{
					aWfDb.CommitTransaction();
				}
			}
			catch (Exception exc)
			{
				log.Error(exc);

				if (result == true)
				{
					try
					{
						DB.RollbackTransaction();
					}
					catch (Exception e2)
					{
						log.Error(e2);
					}
				}

				if (resultWf == true)
				{
					try
					{
						aWfDb.RollbackTransaction();
					}
					catch (Exception e2)
					{
						log.Error(e2);
					}
				}

				throw new Exception("CloseProcess failed: " + exc.Message, exc);
			}

			// Converts the last StepActionResult to its numeric value. After a successful loop
			// this is Success.
			return System.Convert.ToInt64(eResult);
		}

		protected void WriteApprovedDocuments(long aIdApprovalProcedure, string aUser)
		{
			// Records one document per type for the folder and approval procedure in
			// ID_APPROVEDDOCUMENT. A missing type row is inserted, and an existing row that names
			// another document is pointed at the current one.
			bool result = DB.BeginTransaction();

			try
			{
				string sqlC = "SELECT COUNT(1) FROM ID_APPROVEDDOCUMENT\r\n" +
											" WHERE IDFOLDER = @IDF \r\n" +
											" AND IDAPPROVALPROCEDURE = @IDAP\r\n" +
											" AND IDDOCUMENTTYPE = @IDDOCTYPE";
				string sqlS = "SELECT COUNT(1) FROM ID_APPROVEDDOCUMENT\r\n" +
											" WHERE IDFOLDER = @IDF \r\n" +
											" AND IDAPPROVALPROCEDURE = @IDAP\r\n" +
											" AND IDDOCUMENTTYPE = @IDDOCTYPE\r\n" +
											" AND IDDOCUMENT = @IDDOC";
				string sqlIn = "INSERT INTO ID_APPROVEDDOCUMENT (IDAPPROVEDDOCUMENT, IDFOLDER, IDAPPROVALPROCEDURE, IDDOCUMENT, IDDOCUMENTTYPE, CREATEDBY, CREATEDAT)\r\n" +
											" VALUES (ID_APPROVEDDOCUMENT_SEQ.NEXTVAL, @IDF, @IDAP, @IDDOC, @IDDOCTYPE, @U, @NOW)";
				string sqlUp = "UPDATE ID_APPROVEDDOCUMENT\r\n" +
											" SET IDDOCUMENT = @IDDOC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW\r\n" +
											" WHERE IDFOLDER = @IDF \r\n" +
											" AND IDAPPROVALPROCEDURE = @IDAP\r\n" +
											" AND IDDOCUMENTTYPE = @IDDOCTYPE";

				// Documents come ordered by type id and then version, so for each type the last
				// row processed wins. For example, versions 1 and 2 of one type: version 1 is
				// inserted, then version 2 updates that row, and version 2 ends up recorded.
				DataTable dtDocs = this.GetFolderDocuments(false);
				foreach (DataRow row in dtDocs.Rows)
				{
					ParameterCollection parC = new ParameterCollection(DB);
					parC.AddLong("IDF", base.ID);
					parC.AddLong("IDAP", aIdApprovalProcedure);
					parC.AddLong("IDDOCTYPE", row["IDDOCUMENTTYPE"]);
					long res = DB.GetLongResult(sqlC, parC);

					// The first count checks whether the type already has a row. The second checks
					// whether that row already names this document, in which case nothing is
					// written.
					if (res > 0)
					{
						parC = new ParameterCollection(DB);
						parC.AddLong("IDF", base.ID);
						parC.AddLong("IDAP", aIdApprovalProcedure);
						parC.AddLong("IDDOC", row["IDDOCUMENT"]);
						parC.AddLong("IDDOCTYPE", row["IDDOCUMENTTYPE"]);
						res = DB.GetLongResult(sqlS, parC);

						if (res == 0)
						{
							parC = new ParameterCollection(DB);
							parC.AddLong("IDF", base.ID);
							parC.AddLong("IDAP", aIdApprovalProcedure);
							parC.AddLong("IDDOC", row["IDDOCUMENT"]);
							parC.AddLong("IDDOCTYPE", row["IDDOCUMENTTYPE"]);
							parC.AddString("U", aUser);
							parC.AddDateTime("NOW", DateTime.Now);
							DB.ExecuteNonQuery(sqlUp, parC);
						}
					}
					else
					{
						parC = new ParameterCollection(DB);
						parC.AddLong("IDF", base.ID);
						parC.AddLong("IDAP", aIdApprovalProcedure);
						parC.AddLong("IDDOC", row["IDDOCUMENT"]);
						parC.AddLong("IDDOCTYPE", row["IDDOCUMENTTYPE"]);
						parC.AddString("U", aUser);
						parC.AddDateTime("NOW", DateTime.Now);
						DB.ExecuteNonQuery(sqlIn, parC);
					}
				}

				if (result == true)
				{
					DB.CommitTransaction();
				}
			}
			catch (Exception exc)
			{
				log.Error(exc);

				if (result == true)
				{
					try
					{
						DB.RollbackTransaction();
					}
					catch (Exception exc2)
					{
						log.Error(exc2);
					}
				}
				throw new Exception("WriteApprovedDocuments failed: " + exc.Message, exc);
			}
		}

		protected static void WriteBussRiscApprovedDocuments(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, string aUser, string aBussRisc)
		{
			// aBussRisc is concatenated into table, column and sequence names, so only letters,
			// digits and underscores are accepted. A null value passes the check and yields the
			// names with no prefix, such as ID_APPROVEDDOC.
			if (aBussRisc != null && !System.Text.RegularExpressions.Regex.IsMatch(aBussRisc, "^[A-Za-z0-9_]*$"))
			{
				throw new ArgumentException("Invalid table prefix: " + aBussRisc, "aBussRisc");
			}

			// Same per-type upsert as WriteApprovedDocuments, but for an explicit folder id and a
			// table chosen by prefix. For example, prefix BUSS targets ID_BUSSAPPROVEDDOC with
			// sequence ID_BUSSAPPROVEDDOC_SEQ, which is the table GetBussinesApprovedDocumentId
			// reads.
			bool result = aDb.BeginTransaction();

			try
			{
				string sqlC = "SELECT COUNT(1) FROM ID_" + aBussRisc + "APPROVEDDOC\r\n" +
											" WHERE IDFOLDER = @IDF \r\n" +
											" AND IDAPPROVALPROCEDURE = @IDAP\r\n" +
											" AND IDDOCUMENTTYPE = @IDDOCTYPE";
				string sqlS = "SELECT COUNT(1) FROM ID_" + aBussRisc + "APPROVEDDOC\r\n" +
											" WHERE IDFOLDER = @IDF \r\n" +
											" AND IDAPPROVALPROCEDURE = @IDAP\r\n" +
											" AND IDDOCUMENTTYPE = @IDDOCTYPE\r\n" +
											" AND IDDOCUMENT = @IDDOC";
				string sqlIn = "INSERT INTO ID_" + aBussRisc + "APPROVEDDOC (ID" + aBussRisc + "APPROVEDDOC, IDFOLDER, IDAPPROVALPROCEDURE, IDDOCUMENT, IDDOCUMENTTYPE, CREATEDBY, CREATEDAT)\r\n" +
											" VALUES (ID_" + aBussRisc + "APPROVEDDOC_SEQ.NEXTVAL, @IDF, @IDAP, @IDDOC, @IDDOCTYPE, @U, @NOW)";
				string sqlUp = "UPDATE ID_" + aBussRisc + "APPROVEDDOC\r\n" +
											" SET IDDOCUMENT = @IDDOC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW\r\n" +
											" WHERE IDFOLDER = @IDF \r\n" +
											" AND IDAPPROVALPROCEDURE = @IDAP\r\n" +
											" AND IDDOCUMENTTYPE = @IDDOCTYPE";

				DataTable dtDocs = isrFolder.GetFolderDocuments(aDb, aIdFolder, false);
				foreach (DataRow row in dtDocs.Rows)
				{
					ParameterCollection parC = new ParameterCollection(aDb);
					parC.AddLong("IDF", aIdFolder);
					parC.AddLong("IDAP", aIdApprovalProcedure);
					parC.AddLong("IDDOCTYPE", row["IDDOCUMENTTYPE"]);
					long res = aDb.GetLongResult(sqlC, parC);

					if (res > 0)
					{
						parC = new ParameterCollection(aDb);
						parC.AddLong("IDF", aIdFolder);
						parC.AddLong("IDAP", aIdApprovalProcedure);
						parC.AddLong("IDDOC", row["IDDOCUMENT"]);
						parC.AddLong("IDDOCTYPE", row["IDDOCUMENTTYPE"]);
						res = aDb.GetLongResult(sqlS, parC);

						if (res == 0)
						{
							parC = new ParameterCollection(aDb);
							parC.AddLong("IDF", aIdFolder);
							parC.AddLong("IDAP", aIdApprovalProcedure);
							parC.AddLong("IDDOC", row["IDDOCUMENT"]);
							parC.AddLong("IDDOCTYPE", row["IDDOCUMENTTYPE"]);
							parC.AddString("U", aUser);
							parC.AddDateTime("NOW", DateTime.Now);
							aDb.ExecuteNonQuery(sqlUp, parC);
						}
					}
					else
					{
						parC = new ParameterCollection(aDb);
						parC.AddLong("IDF", aIdFolder);
						parC.AddLong("IDAP", aIdApprovalProcedure);
						parC.AddLong("IDDOC", row["IDDOCUMENT"]);
						parC.AddLong("IDDOCTYPE", row["IDDOCUMENTTYPE"]);
						parC.AddString("U", aUser);
						parC.AddDateTime("NOW", DateTime.Now);
						aDb.ExecuteNonQuery(sqlIn, parC);
					}
				}

				if (result == true)
				{
					aDb.CommitTransaction();
				}
			}
			catch (Exception exc)
			{
				log.Error(exc);

				if (result == true)
				{
					try
					{
						aDb.RollbackTransaction();
					}
					catch (Exception exc2)
					{
						log.Error(exc2);
					}
				}
				throw new Exception("WriteBussinesApprovedDocuments failed: " + exc.Message, exc);
			}
		}

		/// <summary>
		/// The methods that loop over process infos or active steps take their folder list from
		/// here. Derived classes may override it to return more than this folder's id.
		/// </summary>
		protected virtual string[] GetFolderIds()
		{
			return new string[] { mID.ToString() };
		}

		public long MoveOnNextStep(long aIdNextStepOwner, long aIdUser, string aUser, out string aErrMsg, bool setOwner = true)
		{
			// aErrMsg is always set, and it is filled only when the folder moves from a sales step
			// to a risk step further down.
			aErrMsg = string.Empty;
			// Rejecting owner id 0 before any transaction opens means nothing is written in that
			// case.
			if(aIdNextStepOwner == 0)
			{
				throw new System.ArgumentException(string.Format("Parameter has invalid value: {0}", aIdNextStepOwner), "aIdNextstepOwner");
			}
			StepActionResult eResult = StepActionResult.OpenStepFailed;
			int esResult = 0;
			bool result = DB.BeginTransaction();
			bool resultWf = mWfDB.BeginTransaction();
			try
			{
				//Ziskati si informace o stavech v suboru
				//AP/2011/06/000002 -> 3 (steps)
				ArrayList infos = GetProcessInfos(DB, mWfDB, GetFolderIds());
				string actStepTmplCode = string.Empty;
				// Read before the steps move, because the transfer check below needs the position
				// the folder started from.
				bool vIsFolderInSales = isrEssApprovalFolder.IsFolderInSalesStep(DB, mWfDB, base.ID);
				foreach (isrFolderProcessInfo info in infos)
				{
					// zjistí, jestli uživatel, co je nastaven jako další majitel opravdu náleží do aktuální autorizační skupiny pro další krok. pokud ne, vyhodí to uživatele
					long[] nextStepGroupIds = wfStep.getAllowedUserGroupsToAct(mWfDB, wfStep.GetNextStepId(mWfDB, info.IdActiveStep, true));
					if (!UserDb.IsUserInGroup(this.DB, aIdNextStepOwner, nextStepGroupIds))
					{
						string groups = string.Empty;
						foreach (long idGroup in nextStepGroupIds)
						{
							groups += idGroup.ToString() + ",";
						}
						throw new InvalidOperationException(string.Format("Uživatel {0} nemá dostatečná oprávnění pro další krok, přechod složky {1} do dalšího kroku není možné provést.( Groups: {2})",
						                                   aIdNextStepOwner,
						                                   this.Code,
						                                   groups));
					}
					
					//ziska se daný aktuálni krok back admin žádosti - vždy je max jeden
					wfStep actStep = new wfStep(mWfDB, info.IdActiveStep);
					actStepTmplCode = actStep.getCodeStepTemplate();

					Hashtable htActions = new Hashtable();
					long[] ids = { aIdNextStepOwner };
					// IdStepOwners passes the new owner to wfUtils.ActStep, and setOwner is passed
					// through as its last argument.
					htActions.Add(wfActionAttributeType.IdStepOwners, ids);

					
					//Provadí se krok
					eResult = wfUtils.ActStep(mWfDB, info.IdExternalProcedure, actStepTmplCode, "NEXT", htActions, aIdUser, true, setOwner);

					//vrátí śpatný kód
					if (eResult != StepActionResult.Success)
					{
						// The non-Success code becomes the exception message, and the catch then
						// rolls both databases back.
						throw new Exception("wfUtils.ActStep failed with return code " + eResult.ToString());
					}

					//folder user tables
					SetFolderUser(DB, this.mID, aIdUser, "OWNER", true, aUser);
					SetFolderUser(DB, this.mID, aIdNextStepOwner, "OWNER", true, aUser);
				}
				{
					string[] folderIds = GetFolderIds();
					string[] stepRules = wfUtils.GetStepRules(mWfDB, GetActiveStepIds(DB, mWfDB, folderIds));
					foreach (string stepRule in stepRules)
					{
						XmlDocument xmlDoc = new XmlDocument();
						xmlDoc.LoadXml(stepRule);
						XmlNodeList docCodeList = xmlDoc.GetElementsByTagName("CODEDOCUMENTTYPE");
						for (int i = 0; i < docCodeList.Count; i++)
						{
							string vCodeDoc = docCodeList[i].InnerText;
							//folder doc table
							long docID = GetFolderDocumentId(this.DB, base.ID, false, vCodeDoc);
							// GetFolderDocumentId returns long.MinValue when nothing is found, and
							// this test catches that value.
							if (docID <= 0)
							{
								isrDocument doc = new isrDocument(this.DB);
								docID = doc.CreateEmptyDocument(vCodeDoc, "INPROCESS", GetFolderMainBorrower(this.DB, base.ID), "N", aIdUser, aUser);
								doc.AddDocumentToFolder(base.ID, aUser);
							}
						}
					}
				}
				// Only folders of this type get the follow-up steps below, which are limit
				// approval, the ESS transfer and updating collateral sheet owners.
				if(FolderTypeCode == "APPROVALFILE_CORP")
				{
					// Pokud se jedna o uzemni samosprávu, schvali se limity
					if (actStepTmplCode == "ST/001/08/01" || actStepTmplCode == "ST/001/CC")
					{
						// actStepTmplCode holds the template of the step just left, taken from the
						// last process in the loop, so limits are approved when leaving either of
						// these two templates.
						isrLimit.ApproveLocalAuthorityLimits(DB, base.ID, aUser);
					}
					
					// Pokud je folder ve vazbe na ces prechod ze sales do rizika je treba predat foldery
					bool vIsESSFolderInRisc = isrEssApprovalFolder.IsFolderInRiscStep(DB, mWfDB, base.ID);
					if (vIsFolderInSales == true)
					{
						if (vIsESSFolderInRisc)
						{
							// A non-zero esResult replaces the step result as the return value.
							esResult = isrEssApprovalFolder.MoveFromBusinessToRisc(DB, mWfDB, this, aIdNextStepOwner, aUser, out aErrMsg);
						}
					}
					isrCollateralSheet.SetCSFoldersStepOwnersForESSFolder(DB, Db.GetConnection(), this.mID, aIdNextStepOwner);
				}
				if (resultWf == true)
				{
					mWfDB.CommitTransaction();
				}

				if (result == true)
				{
					DB.CommitTransaction();
				}
			}
			catch (Exception exc)
			{
				log.Error(exc);

				if (result == true)
				{
					try
					{
						DB.RollbackTransaction();
					}
					catch (Exception exc2)
					{
						log.Error(exc2);
					}
				}

				if (resultWf == true)
				{
					try
					{
						mWfDB.RollbackTransaction();
					}
					catch (Exception exc2)
					{
						log.Error(exc2);
					}
				}

				throw new Exception(exc.Message, exc);
			}
			// A non-zero ESS transfer result takes precedence. Otherwise the caller receives the
			// numeric StepActionResult of the last NEXT action.
			if (esResult != 0)
			{
				return Convert.ToInt64(esResult);
			}
			
			return Convert.ToInt64(eResult);
		}

		public long MoveBackOnPreviousStep(long aIdNextStepOwner, long aIdUser, string aUser)
		{
			StepActionResult eResult = StepActionResult.OpenStepFailed;
			bool result = DB.BeginTransaction();
			bool resultWf = mWfDB.BeginTransaction();

			try
			{
				// Acts only on this folder's procedure that was most recently edited or created,
				// found by GetProcessInfo, and not on the list from GetFolderIds.
				isrFolderProcessInfo info = GetProcessInfo(this.DB, this.mID);

				wfStep actActStep = new wfStep(mWfDB, GetFolderActiveStep(this.DB, mWfDB, this.mID));
				wfStep prevActStep = new wfStep(mWfDB, actActStep.GetPreviousStepId(true));

				string actStepTmplCode = actActStep.getCodeStepTemplate();

				Hashtable htClosedSteps = GetClosedSteps(mWfDB, info.IdExternalProcedure);
				// The keys are {IDSTEP, STEPTEMPLATECODE} arrays and only element 0 is read.
				// Hashtable keys have no defined order, so stepIds follow the enumeration order.
				long[] stepIds = new long[htClosedSteps.Keys.Count];

				int i = 0;
				foreach (string[] keyValues in htClosedSteps.Keys)
				{
					stepIds[i] = Convert.ToInt64(keyValues[0]);
					i++;
				}
				RuleDescription[] rulesDesc = wfUtils.GetStepRuleDescriptions(mWfDB, stepIds);

				Hashtable htActions = new Hashtable();
				long[] ids = { aIdNextStepOwner };
				htActions.Add(wfActionAttributeType.IdStepOwners, ids);
				htActions.Add(wfActionAttributeType.CodeStepTemplateReturnTo, prevActStep.getCodeStepTemplate());
				htActions.Add(wfActionAttributeType.RuleDescriptions, rulesDesc);

				// BACK receives the previous step's template as return target, the rule
				// descriptions of all closed steps, and the new owner. Ownership is then updated
				// in the same two calls as in MoveOnNextStep.
				eResult = wfUtils.ActStep(mWfDB, info.IdExternalProcedure, actStepTmplCode, "BACK", htActions, aIdUser, true, true);
				if (eResult != StepActionResult.Success)
				{
					throw new Exception();
				}

				SetFolderUser(this.DB, this.mID, aIdUser, "OWNER", true, aUser);
				SetFolderUser(this.DB, this.mID, aIdNextStepOwner, "OWNER", true, aUser);

				if (resultWf == true)
				{
					mWfDB.CommitTransaction();
				}

				if (result == true)
				{
					DB.CommitTransaction();
				}
			}
			catch (Exception exc)
			{
				log.Error(exc);

				if (result == true)
				{
					try
					{
						DB.RollbackTransaction();
					}
					catch (Exception exc2)
					{
						log.Error(exc2);
					}
				}

				if (resultWf == true)
				{
					try
					{
						mWfDB.RollbackTransaction();
					}
					catch
					{
					}
				}

				throw new Exception(exc.Message, exc);
			}

			return Convert.ToInt64(eResult);
		}

		public long MoveBackOnStep(string aPreviousStepTemplateCode, long aIdUser, string aUser, long aIdStepOwner)
		{
			StepActionResult eResult = StepActionResult.OpenStepFailed;

			bool resultWf = mWfDB.BeginTransaction();
			bool result = DB.BeginTransaction();
			try
			{
				// Returns each process from GetFolderIds to the named step template with
				// aIdStepOwner as owner, in transactions on both databases. The closed steps' rule
				// descriptions go with each BACK action.
				ArrayList infos = GetProcessInfos(DB, mWfDB, GetFolderIds());
				// Read before the moves, because the ESS transfer back to business needs to know
				// whether the folder was in a risk step at the start.
				bool vIsESSFolderInRisc = isrEssApprovalFolder.IsFolderInRiscStep(DB, mWfDB, base.ID);
				foreach (isrFolderProcessInfo info in infos)
				{
					//ziska se daný aktuálni krok back admin žádosti - vždy je max jeden
					wfStep actStep = new wfStep(mWfDB, info.IdActiveStep);
					string actStepTmplCode = actStep.getCodeStepTemplate();

					Hashtable htActions = new Hashtable();
					long[] ids = { aIdStepOwner };
					htActions.Add(wfActionAttributeType.IdStepOwners, ids);
					htActions.Add(wfActionAttributeType.CodeStepTemplateReturnTo, aPreviousStepTemplateCode);
					Hashtable htClosedSteps = GetClosedSteps(mWfDB, info.IdExternalProcedure);
					long[] clsdStepIds = new long[htClosedSteps.Keys.Count];

					int i = 0;
					foreach (string[] keyValues in htClosedSteps.Keys)
					{
						clsdStepIds[i] = Convert.ToInt64(keyValues[0]);
						i++;
					}
					RuleDescription[] rulesDesc = wfUtils.GetStepRuleDescriptions(mWfDB, clsdStepIds);
					htActions.Add(wfActionAttributeType.RuleDescriptions, rulesDesc);

					//Provadí se krok
					eResult = wfUtils.ActStep(mWfDB, info.IdExternalProcedure, actStepTmplCode, "BACK", htActions, aIdUser, true, true);

					//vrátí špatný kód
					if (eResult != StepActionResult.Success)
					{
						throw new Exception();
					}

					SetFolderUser(this.DB, this.mID, aIdUser, "OWNER", true, aUser);
					SetFolderUser(this.DB, this.mID, aIdStepOwner, "OWNER", true, aUser);
				}
				//ESS
				bool vIsESSFolderInSales = isrEssApprovalFolder.IsFolderInSalesStep(DB, mWfDB, base.ID);
				// The transfer back runs only when the folder was in a risk step before and is in
				// a sales step after the move. Collateral sheet step owners are updated in every
				// case.
				if (vIsESSFolderInRisc)
				{
					if (vIsESSFolderInSales)
					{
						isrEssApprovalFolder.MoveBackFromRiscToBusiness(DB, base.ID, aUser);
					}
				}
				isrCollateralSheet.SetCSFoldersStepOwnersForESSFolder(DB, Db.GetConnection(), this.mID, aIdStepOwner);

				if (resultWf == true)
				{
					mWfDB.CommitTransaction();
				}

				if (result == true)
				{
					DB.CommitTransaction();
				}
			}
			catch (Exception exc)
			{
				log.Error(exc);

				if (result == true)
				{
					try
					{
						DB.RollbackTransaction();
					}
					catch (Exception exc2)
					{
						log.Error(exc2);
					}
				}

				if (resultWf == true)
				{
					try
					{
						mWfDB.RollbackTransaction();
					}
					catch (Exception exc2)
					{
						log.Error(exc2);
					}
				}

				throw new Exception(exc.Message, exc);
			}

			return Convert.ToInt64(eResult);
		}

		public void InsertStepAction(string aActionCode, long aIdUser)
		{
			// Records the action on each folder's active step without moving the workflow and
			// without opening a transaction of its own.
			ArrayList infos = GetProcessInfos(DB, mWfDB, GetFolderIds());
			foreach (isrFolderProcessInfo info in infos)
			{
				wfStep actStep = new wfStep(this.mWfDB, info.IdActiveStep);
				actStep.InsertStepAction(aActionCode, aIdUser);
			}
		}

		public static void SetActiveStepOwner(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdUser)
		{
			// GetFolderActiveStep returns long.MinValue on failure, so a folder with no positive
			// active step leaves everything unchanged. aIdUser is passed for both arguments of
			// SetStepOwner.
			long idStep = GetFolderActiveStep(aDb, aWfDb, aIdFolder);
			if (idStep > 0)
			{
				wfStep actStep = new wfStep(aWfDb, idStep);
				actStep.SetStepOwner(aIdUser, aIdUser);
			}
		}

		/// <summary>
		/// remove actual owner, set new owner
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aIdFolder"></param>
		/// <param name="aIdUser"></param>
		/// <param name="aFolderUserTypeCode"></param>
		public static void SetFolderUser(DBLib aDb, long aIdFolder, long aIdUser, string aFolderUserTypeCode, bool aRemoveActualUser, string aUserExecuted)
		{
			// If the user already holds a currently valid row of this type, nothing is written, so
			// repeated calls change nothing. Otherwise, with aRemoveActualUser, every valid row of
			// the type is closed at now minus one second, and a new row from now until
			// Lib.sMaxDate is inserted.
			bool result = aDb.BeginTransaction();

			try
			{
				ParameterCollection parC = new ParameterCollection(aDb);
				string sql = "SELECT COUNT(1) FROM RM_FOLDERUSER WHERE IDFOLDER = @ID AND IDUSER = @IDUSER AND IDFOLDERUSERTYPE = (SELECT IDFOLDERUSERTYPE FROM RM_FOLDERUSERTYPE WHERE CODE=@TYPECODE) AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				parC.AddLong("IDUSER", aIdUser);
				parC.AddString("TYPECODE", aFolderUserTypeCode);
				parC.AddLong("ID", aIdFolder);
				parC.AddDateTime("NOW", DateTime.Now);
				long res = aDb.GetLongResult(sql, parC);

				// Any count other than exactly one, including duplicate valid rows for the same
				// user, is treated as absent and leads to a new row.
				if (res != 1)
				{
					// Without this flag the new row is added next to the existing valid ones, so
					// several users can hold the same type at once.
					if (aRemoveActualUser)
					{
						parC = new ParameterCollection(aDb);
						sql = "UPDATE RM_FOLDERUSER SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDFOLDER = @ID AND IDFOLDERUSERTYPE = (SELECT IDFOLDERUSERTYPE FROM RM_FOLDERUSERTYPE WHERE CODE=@TYPECODE) AND @NOW BETWEEN VALIDFROM AND VALIDTO";
						parC.AddDateTime("BEFORESEC", System.DateTime.Now.AddSeconds(-1));
						parC.AddDateTime("NOW", System.DateTime.Now);
						parC.AddString("U", aUserExecuted);
						parC.AddString("TYPECODE", aFolderUserTypeCode);
						parC.AddLong("ID", aIdFolder);
						aDb.ExecuteNonQuery(sql, parC);
					}

					sql = "INSERT INTO RM_FOLDERUSER (IDFOLDERUSER, IDUSER, IDFOLDER, IDFOLDERUSERTYPE, CREATEDBY, CREATEDAT, VALIDFROM, VALIDTO) VALUES (RM_FOLDERUSER_SEQ.NEXTVAL, @IDUSER, @IDFOLDER, (SELECT IDFOLDERUSERTYPE FROM RM_FOLDERUSERTYPE WHERE CODE=@TYPECODE), @U, @NOW, @NOW, @MAXDATE)";
					parC = new ParameterCollection(aDb);
					parC.AddLong("IDUSER", aIdUser);
					parC.AddLong("IDFOLDER", aIdFolder);
					parC.AddString("TYPECODE", aFolderUserTypeCode);
					parC.AddString("U", aUserExecuted);
					parC.AddDateTime("MAXDATE", Lib.sMaxDate);
					parC.AddDateTime("NOW", System.DateTime.Now);
					aDb.ExecuteNonQuery(sql, parC);
				}

				if (result == true)
				{
					aDb.CommitTransaction();
				}
			}
			catch (Exception exc)
			{
				log.Error(exc);

				if (result == true)
				{
					try
					{
						aDb.RollbackTransaction();
					}
					catch (Exception exc2)
					{
						log.Error(exc2);
					}
				}

				throw new Exception("SetFolderUser failed: " + exc.Message, exc);
			}
		}

		/// <summary>
		/// get latest Id Approval Procedure for the folder
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aIdFolder"></param>
		/// <returns></returns>
		public static long GetLatestIdApprovalProcedure(DBLib aDb, long aIdFolder)
		{
			// Picks the newest procedure by CREATEDAT, including canceled ones. The result is
			// long.MinValue when the folder has no procedure at all.
			string sql = "SELECT IDAPPROVALPROCEDURE, CREATEDAT FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = @IDFOLDER ORDER BY CREATEDAT DESC";
			ParameterCollection parC = new ParameterCollection(aDb);
			parC.AddLong("IDFOLDER", aIdFolder);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, parC);

			if (dt.Rows.Count > 0)
			{
				return Convert.ToInt64(dt.Rows[0]["IDAPPROVALPROCEDURE"]);
			}
			return long.MinValue;
		}

		/// <summary>
		/// get Id External Process for the folder
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aIdFolder"></param>
		/// <returns></returns>
		public static long GetLatestIdExternalProcess(DBLib aDb, long aIdFolder)
		{
			// Unlike GetLatestIdApprovalProcedure, this skips procedures whose NOTE is CANCELED. A
			// NULL note counts as not canceled. The result is long.MinValue when nothing is left.
			string sql = "SELECT IDAPPROVALPROCEDURE, CREATEDAT, IDEXTERNALPROCESS FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = @IDFOLDER AND (NOTE IS NULL OR NOTE <> 'CANCELED') ORDER BY CREATEDAT DESC";
			ParameterCollection parC = new ParameterCollection(aDb);
			parC.AddLong("IDFOLDER", aIdFolder);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, parC);

			if (dt.Rows.Count > 0)
			{
				return Convert.ToInt64(dt.Rows[0]["IDEXTERNALPROCESS"]);
			}
			return long.MinValue;
		}

		/// <summary>
		/// get information about workflow process of folders
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aWfDb"></param>
		/// <param name="aIdFolders"></param>
		/// <returns></returns>
		protected static ArrayList GetProcessInfos(DBLib aDb, DBLib aWfDb, string[] aIdFolders)
		{
			//vrati seznam informaci o jednotlivych proc spisu
			ArrayList res = new ArrayList();

			// For each folder id, goes through its non-canceled procedures newest first and keeps
			// the first one whose external process has an active step. Folders without such a
			// process add nothing, so the list can be shorter than the input.
			if (aIdFolders.LongLength > 0)
			{
				string sql = "SELECT IDAPPROVALPROCEDURE, IDFOLDER, IDEXTERNALPROCESS, CREATEDAT FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = @ID AND (NOTE IS NULL OR NOTE <> 'CANCELED') ORDER BY CREATEDAT DESC";
				ParameterCollection parC;
				DataTable dt;
				isrFolderProcessInfo info = null;
				long actStep;

				foreach (string folderID in aIdFolders)
				{
					parC = new ParameterCollection(aDb);
					parC.AddLong("ID", Convert.ToInt64(folderID));
					dt = new DataTable();
					aDb.FillDataTable(dt, sql, parC);

					foreach (DataRow row in dt.Rows)
					{
						actStep = wfUtils.GetActiveStep(aWfDb, Convert.ToInt64(row["IDEXTERNALPROCESS"]));
						if (actStep > 0)
						{
							info = new isrFolderProcessInfo();
							info.IdFolder = Convert.ToInt64(folderID);
							info.IdApprovalProcedure = Convert.ToInt64(row["IDAPPROVALPROCEDURE"]);
							info.IdExternalProcedure = Convert.ToInt64(row["IDEXTERNALPROCESS"]);
							info.IdActiveStep = actStep;
							res.Add(info);
							// Only one process per folder is returned, so older procedures with an
							// active step are ignored once a newer one qualifies.
							break;
						}
					}
				}
			}
			return res;
		}

		protected static isrFolderProcessInfo GetProcessInfo(DBLib aDb, long aIdFolder) {
			isrFolderProcessInfo result = new isrFolderProcessInfo();

			result.IdFolder = aIdFolder;

			if(aIdFolder > 0) {
				try {
					// Orders by the last edit time, falling back to the creation time when
					// LASTLYEDITEDAT is NULL, since Oracle's DECODE matches NULL with NULL. This
					// method does not check whether the process has an active step.
					string sql = "SELECT IDAPPROVALPROCEDURE, IDEXTERNALPROCESS, CREATEDAT FROM RM_APPROVALPROCEDURE WHERE IDFOLDER = @IDFOLDER AND (NOTE IS NULL OR NOTE <> 'CANCELED') ORDER BY DECODE (LASTLYEDITEDAT, NULL, CREATEDAT, LASTLYEDITEDAT) DESC, CREATEDAT DESC";
					ParameterCollection parC = new ParameterCollection(aDb);
					parC.AddLong("IDFOLDER", aIdFolder);
					DataTable dt = new DataTable();
					aDb.FillDataTable(dt, sql, parC);

					if (dt.Rows.Count > 0)
					{
						result.IdFolder = aIdFolder;
						result.IdExternalProcedure = Convert.ToInt64(dt.Rows[0]["IDEXTERNALPROCESS"]);
						result.IdApprovalProcedure = Convert.ToInt64(dt.Rows[0]["IDAPPROVALPROCEDURE"]);
					}
				}
				catch (Exception exc)
				{
					// Errors are only logged. The caller then receives an info with just IdFolder
					// set, the same as for aIdFolder <= 0 or a folder without procedures.
					log.Error(exc);
				}
			}
			return result;
		}

		/// <summary>
		/// return folder type ID by folder type code
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aTypeCode"></param>
		/// <returns></returns>
		protected static long GetIdFolderType(DBLib aDb, string aTypeCode)
		{
			string sql = "SELECT IDFOLDERTYPE FROM RM_FOLDERTYPE WHERE CODE = @TYPECODE";
			ParameterCollection parC = new ParameterCollection(aDb);
			parC.AddString("TYPECODE", aTypeCode);
			return aDb.GetLongResult(sql, parC);
		}

		/// <summary>
		/// Rows[0] throws when the folder id does not exist.
		/// </summary>
		public static string GetFolderTypeCode(DBLib aDb, long aIdFolder) {
			string sql = "SELECT * FROM RM_FOLDERTYPE WHERE IDFOLDERTYPE = (SELECT IDFOLDERTYPE FROM RM_FOLDER WHERE IDFOLDER = @IDFOLDER)";
			ParameterCollection parC = new ParameterCollection(aDb);
			parC.AddLong("IDFOLDER", aIdFolder);

			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, parC);

			return dt.Rows[0]["CODE"].ToString();
		}
		
		/// <summary>
		/// return folder folder state ID by state code
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aFolderStateCode"></param>
		/// <returns></returns>
		protected static long GetIdFolderStateType(DBLib aDb, string aFolderStateCode)
		{
			// The postpone methods use this to find the id of the POSTPONED state.
			string sql = "SELECT IDFOLDERSTATETYPE FROM RM_FOLDERSTATETYPE WHERE CODE = @CODE";
			ParameterCollection parC = new ParameterCollection(aDb);
			parC.AddString("CODE", aFolderStateCode);
			return aDb.GetLongResult(sql, parC);
		}


		/// <summary>
		/// získá ID spisu z ID schvalovacího kolečka
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aIdApprProc"></param>
		/// <returns></returns>
		public static long GetIdFolderFromIdApprovalProcedure(DBLib aDb, long aIdApprProc)
		{
			// Resolves the folder that owns an approval procedure, using only the procedure id.
			string sql = "SELECT IDFOLDER FROM RM_APPROVALPROCEDURE WHERE IDAPPROVALPROCEDURE = @IDAP";
			ParameterCollection parC = new ParameterCollection(aDb);
			parC.AddLong("IDAP", aIdApprProc);
			return aDb.GetLongResult(sql, parC);
		}

		public void CloneFolder(long aIdUser, string aUser)
		{
			// For each folder from GetFolderIds, clones every document listed in its active step's
			// first rule that is not INPROCESS. CanCloneFolder applies the same test. No
			// transaction is opened here.
			foreach (string vIDFoldersStr in GetFolderIds())
			{
				long vIDActiveStep = GetFolderActiveStep(this.DB, this.mWfDB, Convert.ToInt64(vIDFoldersStr));
				string[] stepRules = wfUtils.GetStepRules(mWfDB, new long[] { vIDActiveStep });
				if (stepRules.Length > 0 && stepRules[0] != string.Empty)
				{
					XmlDocument xmlDoc = new XmlDocument();
					xmlDoc.LoadXml(stepRules[0]);//docs type codes
					XmlNodeList docCodeList = xmlDoc.GetElementsByTagName("CODEDOCUMENTTYPE");
					for (int i = 0; i < docCodeList.Count; i++)
					{
						long folderDocId = GetFolderDocumentId(this.DB, Convert.ToInt64(vIDFoldersStr), false, docCodeList[i].InnerText); ;						
						if (!VerifyDocumentState(folderDocId.ToString(), "INPROCESS"))
						{
							isrDocument doc = new isrDocument(this.DB, folderDocId);
							doc.CloneDocument(aIdUser, aUser);
						}
					}
				}
			}
		}

		/// <summary>
		/// get array of active steps ids
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aWfDb"></param>
		/// <param name="aIdFolders"></param>
		/// <returns></returns>
		public static long[] GetActiveStepIds(DBLib aDb, DBLib aWfDb, string[] aIdFolders)
		{
			// Returns one entry per folder id in input order, with long.MinValue where the lookup
			// failed. An empty input returns null rather than an empty array.
			if (aIdFolders.Length > 0)
			{
				long[] res = new long[aIdFolders.Length];
				for (int i = 0; i < aIdFolders.Length; i++)
				{
					res[i] = GetFolderActiveStep(aDb, aWfDb, Convert.ToInt64(aIdFolders[i]));
				}
				return res;
			}
			return null;
		}

		/// <summary>
		/// get ID of folder active step
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aWfDb"></param>
		/// <param name="aIdFolder"></param>
		/// <returns></returns>
		public static long GetFolderActiveStep(DBLib aDb, DBLib aWfDb, long aIdFolder)
		{
			try
			{
				// Uses the external process of the newest non-canceled procedure. Any exception is
				// logged and turned into long.MinValue, so callers test for a positive id.
				return wfUtils.GetActiveStep(aWfDb, isrFolder.GetLatestIdExternalProcess(aDb, aIdFolder));
			}
			catch (Exception exc)
			{
				log.Error(exc);
				return long.MinValue;
			}
		}

		public static bool ExistFolderNextStep(DBLib aDb, DBLib aWfDb, long aIdFolder)
		{
			// Any failure while resolving the current or next step yields false instead of an
			// exception.
			try
			{
				long vIDActualStep = wfUtils.GetActiveStep(aWfDb, isrFolder.GetLatestIdExternalProcess(aDb, aIdFolder));
				wfStep vActualWorkflowStep = new wfStep(aWfDb, vIDActualStep);
				return vActualWorkflowStep.GetNextStepId(true) > 0;
			}
			catch (Exception exc)
			{
				log.Error(exc);
				return false;
			}
		}

		public static long GetFolderNextStepId(DBLib aDb, DBLib aWfDb, long aIdFolder)
		{
			try
			{
				long vIDActualStep = wfUtils.GetActiveStep(aWfDb, isrFolder.GetLatestIdExternalProcess(aDb, aIdFolder));
				wfStep vActualWorkflowStep = new wfStep(aWfDb, vIDActualStep);
				return vActualWorkflowStep.GetNextStepId(true);
			}
			catch (Exception exc)
			{
				log.Error(exc);
				return long.MinValue;
			}
		}

		public static DataTable GetFolderDocuments(DBLib aDb, long aIdFolder, bool aIncludeCanceled)
		{
			// The LEFT joins keep documents that have no RM_DOCUMENTEX row or no processing user,
			// and those columns are then null. Without aIncludeCanceled, CANCELED documents are
			// left out.
			string sql = "SELECT D.IDDOCUMENT, D.CODE, D.NAME, D.VERSION, D.CREATEDAT," +
								" DS.CODE STATECODE, DS.NAME STATENAME," +
								" D.IDDOCUMENTTYPE, DT.CODE TYPECODE, DT.NAME TYPENAME, DX.IDUSERPROCESSEDBY, U.SURNAME || ' ' || U.FIRSTNAME PROCESSEDUSER,DX.VALIDITYDATE" +
								" FROM RM_DOCINFOLDER DF " +
								" JOIN RM_DOCUMENT D ON (DF.IDDOCUMENT = D.IDDOCUMENT)" +
								" LEFT OUTER JOIN RM_DOCUMENTEX DX ON (DX.IDDOCUMENT = D.IDDOCUMENT)" +
								" LEFT OUTER JOIN RM_USER U ON (DX.IDUSERPROCESSEDBY = U.IDUSER)" +
								" JOIN RM_DOCUMENTTYPE DT ON (D.IDDOCUMENTTYPE = DT.IDDOCUMENTTYPE) " +
								" JOIN RM_DOCUMENTSTATETYPE DS ON (D.IDDOCUMENTSTATETYPE = DS.IDDOCUMENTSTATETYPE) " +
								" WHERE DF.IDFOLDER = @ID";
			if (!aIncludeCanceled)
			{
				sql += " AND DS.CODE <> 'CANCELED'";
			}
			// Ordering by type id and then version lets WriteApprovedDocuments, whose last write
			// wins, keep the highest version of each type.
			sql += " ORDER BY D.IDDOCUMENTTYPE, D.VERSION";

			ParameterCollection parC = new ParameterCollection(aDb);
			parC.AddLong("ID", aIdFolder);

			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, parC);
			return dt;
		}

		/// <summary>
		/// get info about steps in folder process
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aWfDb"></param>
		/// <param name="aIdFolder"></param>
		/// <param name="aIncludeCanceled"></param>
		/// <returns></returns>
		public static DataTable GetFolderSteps(DBLib aDb, DBLib aWfDb, long aIdFolder, bool aIncludeCanceled)
		{
			// For every approval procedure with an external process, reads that process's steps
			// from the workflow database, tags each row with the procedure code as APCODE, and
			// merges everything into one table. Owner and closing-user names are then filled by
			// separate queries on the main database.
			DataTable dtAP = new DataTable();
			string sql = "SELECT CODE, NAME, IDEXTERNALPROCESS \r\n" +
				"\t\t\t\t\t\t\t\t  FROM RM_APPROVALPROCEDURE \r\n" +
				"\t\t\t\t\t\t\t\t  WHERE IDFOLDER = @ID AND IDEXTERNALPROCESS > 0 \r\n" +
				"\t\t\t\t\t\t\t\t  ORDER BY CODE";

			ParameterCollection parC = new ParameterCollection(aDb);
			parC.AddLong("ID", aIdFolder);
			aDb.FillDataTable(dtAP, sql, parC);

			// Chosen by the flag, this fixed filter text is appended to the step query to drop
			// CANCELED steps.
			string notCanceled = aIncludeCanceled ? string.Empty : "AND GetObjectStateCode(S.IDSTEP) != 'CANCELED' ";
			// OWNERNAME and CLOSEDBY are selected as NULL placeholders and filled row by row
			// below, because user names live in RM_USER in the main database.
			string sqlSt = "SELECT @APCODE APCODE, " +

								  "S.IDSTEP, S.CODE, ST.IDSTEPTEMPLATE, ST.CODE STEPTEMPLATECODE, SG.IDSTEPGROUP, " +
								  "SG.IDSTEPGROUPTEMPLATE, STG.CODE STEPGROUPTEMPLATECODE, " +
								  "GetObjectName(S.IDSTEP, 'CZ') STEPNAME, " +
								  "GetObjectName(SG.IDSTEPGROUP, 'CZ') STEPGROUPNAME, " +
								  "GetObjectStateCode(S.IDSTEP) STATECODE, " +
								  "GetObjectStateName(S.IDSTEP, 'CZ') STATENAME, " +

								  "COALESCE( SO.IDUSER, NULL) IDOWNER, " +
								  "NULL OWNERNAME, " +

								  "(SELECT ACTIONDATE FROM STEPACTION WHERE IDSTEP = S.IDSTEP AND IDACTTYPE IN (SELECT IDLIST FROM LIST WHERE CODE IN ('CLOSE','NEXT','BACK'))) CLOSEDAT, " +
								  "(SELECT IDUSER FROM STEPACTION WHERE IDSTEP = S.IDSTEP AND IDACTTYPE IN (SELECT IDLIST FROM LIST WHERE CODE IN ('CLOSE','NEXT','BACK'))) IDUSERCLOSEDBY, " +
								  "NULL CLOSEDBY " +

								  "FROM STEP S " +
								  "JOIN STEPTEMPLATE ST ON (S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE) " +
								  "JOIN STEPGROUP SG ON (S.IDSTEPGROUP = SG.IDSTEPGROUP) " +
								  "JOIN STEPGROUPTEMPLATE STG ON (SG.IDSTEPGROUPTEMPLATE = STG.IDSTEPGROUPTEMPLATE) " +
								  "LEFT JOIN STEPOWNER SO ON (S.IDSTEP = SO.IDSTEP AND @NOW BETWEEN SO.VALIDFROM AND SO.VALIDTO) " +
								  "WHERE S.IDPROCESS = @IDEXTERNALPROCESS " + notCanceled;

			DataTable dt = new DataTable();
			if (dtAP.Rows.Count > 0)
			{
				sql = "SELECT FIRSTNAME || ' ' || SURNAME DISPLAYNAME FROM RM_USER WHERE IDUSER = @IDUSER";
				foreach (DataRow row in dtAP.Rows)
				{
					DataTable dtSt = new DataTable();
					parC = new ParameterCollection(aWfDb);
					parC.AddString("APCODE", row["CODE"]);
					parC.AddLong("IDEXTERNALPROCESS", row["IDEXTERNALPROCESS"]);
					parC.AddDateTime("NOW", DateTime.Now);
					aWfDb.FillDataTable(dtSt, sqlSt, parC);

					foreach (DataRow rowSt in dtSt.Rows)
					{
						try
						{
							// A failed name lookup, such as an id with no RM_USER row, is logged
							// and leaves the name column null without stopping the loop.
							if (rowSt["IDOWNER"] != DBNull.Value)
							{
								long vIDUser = Convert.ToInt64(rowSt["IDOWNER"]);
								parC = new ParameterCollection(aDb);
								parC.AddLong("IDUSER", vIDUser);
								DataTable vDTUser = new DataTable();
								aDb.FillDataTable(vDTUser, sql, parC);
								rowSt["OWNERNAME"] = vDTUser.Rows[0]["DISPLAYNAME"].ToString();
							}
						}
						catch (Exception exc)
						{
							log.Error(exc);
						}

						try
						{
							if (rowSt["IDUSERCLOSEDBY"] != DBNull.Value)
							{
								long vIDUser = Convert.ToInt64(rowSt["IDUSERCLOSEDBY"]);
								parC = new ParameterCollection(aDb);
								parC.AddLong("IDUSER", vIDUser);
								DataTable vDTUser = new DataTable();
								aDb.FillDataTable(vDTUser, sql, parC);
								rowSt["CLOSEDBY"] = vDTUser.Rows[0]["DISPLAYNAME"].ToString();
							}
						}
						catch (Exception exc)
						{
							log.Error(exc);
						}
					}
					// The tables have no primary key, so Merge appends rows, and steps from all
					// procedures accumulate in dt.
					dt.Merge(dtSt);
				}
			}
			if (dt.Rows.Count > 0)
			{
				// Only the view is sorted, by procedure code and then step template code. Code
				// that reads dt.Rows directly sees merge order.
				dt.DefaultView.Sort = "APCODE, STEPTEMPLATECODE";
			}

			return dt;
		}

		public static DataSet GetStepsToAdd(DBLib aDb, DBLib aWfDb, long aIdFolder)
		{
			try
			{
				// Uses the newest procedure including canceled ones, unlike GetFolderActiveStep.
				// Any error is logged and null is returned.
				long idAp = GetLatestIdApprovalProcedure(aDb, aIdFolder);
				string sql = "SELECT IDEXTERNALPROCESS FROM RM_APPROVALPROCEDURE WHERE IDAPPROVALPROCEDURE = @ID";
				ParameterCollection parC = new ParameterCollection(aDb);
				parC.AddLong("ID", idAp);
				return wfUtils.GetStepsToAdd(aWfDb, aDb.GetLongResult(sql, parC));
			}
			catch (Exception exc)
			{
				log.Error(exc);
				return null;
			}
		}

		public static long GetFolderDocumentId(DBLib aDb, long aIdFolder, bool aIncludeCanceled, string aDocumentTypeCode)
		{
			try
			{
				// Returns the first matching row of an unordered result when several documents
				// share the type, and long.MinValue when none matches. Errors are rethrown
				// wrapped, unlike most lookups in this class.
				string sql = "SELECT DF.IDDOCUMENT " +
									" FROM RM_DOCINFOLDER DF " +
									" JOIN RM_DOCUMENT D ON (DF.IDDOCUMENT = D.IDDOCUMENT) " +
									" JOIN RM_DOCUMENTTYPE DT ON (D.IDDOCUMENTTYPE = DT.IDDOCUMENTTYPE) " +
									" JOIN RM_DOCUMENTSTATETYPE DS ON (D.IDDOCUMENTSTATETYPE = DS.IDDOCUMENTSTATETYPE) " +
									" WHERE DF.IDFOLDER = @ID AND DT.CODE = @DOCUMENTCODE";
				if (!aIncludeCanceled)
				{
					sql += " AND DS.CODE <> 'CANCELED'";
				}

				ParameterCollection parC = new ParameterCollection(aDb);
				parC.AddLong("ID", aIdFolder);
				parC.AddString("DOCUMENTCODE", aDocumentTypeCode);

				DataTable dt = new DataTable();
				aDb.FillDataTable(dt, sql, parC);

				if (dt.Rows.Count > 0)
				{
					return Convert.ToInt64(dt.Rows[0]["IDDOCUMENT"]);
				}

				return long.MinValue;
			}
			catch (Exception exc)
			{
				log.Error(exc);
				throw new Exception("GetFolderDocumentId:" + exc.Message, exc);
			}
		}

		public static long GetApprovedDocumentId(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, string aDocumentTypeCode)
		{
			// Returns the document recorded by WriteApprovedDocuments for this folder, procedure
			// and type code, or long.MinValue when none is recorded.
			string sql = "SELECT AD.IDDOCUMENT FROM ID_APPROVEDDOCUMENT AD JOIN RM_DOCUMENTTYPE DT ON (AD.IDDOCUMENTTYPE = DT.IDDOCUMENTTYPE) WHERE AD.IDFOLDER = @IDF AND AD.IDAPPROVALPROCEDURE = @IDAP AND DT.CODE = @DOCUMENTCODE";
			ParameterCollection parC = new ParameterCollection(aDb);
			parC.AddLong("IDF", aIdFolder);
			parC.AddLong("IDAP", aIdApprovalProcedure);
			parC.AddString("DOCUMENTCODE", aDocumentTypeCode);

			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, parC);
			if (dt.Rows.Count > 0)
			{
				return Convert.ToInt64(dt.Rows[0]["IDDOCUMENT"]);
			}
			return long.MinValue;
		}

		public static long GetBussinesApprovedDocumentId(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, string aDocumentTypeCode)
		{
			// Reads the table that WriteBussRiscApprovedDocuments fills when called with the
			// prefix BUSS. The result is long.MinValue when nothing is recorded.
			string sql = "SELECT AD.IDDOCUMENT FROM ID_BUSSAPPROVEDDOC AD JOIN RM_DOCUMENTTYPE DT ON (AD.IDDOCUMENTTYPE = DT.IDDOCUMENTTYPE) WHERE AD.IDFOLDER = @IDF AND AD.IDAPPROVALPROCEDURE = @IDAP AND DT.CODE = @DOCUMENTCODE";
			ParameterCollection parC = new ParameterCollection(aDb);
			parC.AddLong("IDF", aIdFolder);
			parC.AddLong("IDAP", aIdApprovalProcedure);
			parC.AddString("DOCUMENTCODE", aDocumentTypeCode);

			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, parC);
			if (dt.Rows.Count > 0)
			{
				return Convert.ToInt64(dt.Rows[0]["IDDOCUMENT"]);
			}
			return long.MinValue;
		}

		public static long GetIdApprovalProcedureFromDocument(DBLib aDb, long aIdFolder, long aIdDocument, out bool aIsApproved)
		{
			// aIsApproved tells whether the document appears in ID_APPROVEDDOCUMENT. When it does
			// not, the folder's latest main approval procedure is returned instead.
			string sql = "SELECT AD.IDAPPROVALPROCEDURE FROM ID_APPROVEDDOCUMENT AD WHERE AD.IDFOLDER = @IDF AND AD.IDDOCUMENT = @IDDOC";
			ParameterCollection parC = new ParameterCollection(aDb);
			parC.AddLong("IDF", aIdFolder);
			parC.AddLong("IDDOC", aIdDocument);

			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, parC);
			if (dt.Rows.Count > 0)
			{
				aIsApproved = true;
				return Convert.ToInt64(dt.Rows[0]["IDAPPROVALPROCEDURE"]);
			}
			else
			{
				aIsApproved = false;
				return isrEssApprovalFolder.GetLatestIdMainApprovalProcedure(aDb, aIdFolder);
			}
		}

		public static long GetIdFolderOfDocument(DBLib aDb, long aIdDocument)
		{
			// Only the document-to-folder link valid at the moment of the call counts.
			string sql = "SELECT IDFOLDER FROM RM_DOCINFOLDER WHERE IDDOCUMENT = @IDDOCUMENT AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			ParameterCollection parC = new ParameterCollection(aDb);
			parC.AddLong("IDDOCUMENT", aIdDocument);
			parC.AddDateTime("NOW", DateTime.Now);
			return aDb.GetLongResult(sql, parC);
		}

		protected static Hashtable GetClosedSteps(DBLib aWfDB, long aIdExternalProcess)
		{
			Hashtable ht = new Hashtable();

			// A non-positive process id, such as long.MinValue, returns an empty table.
			if (aIdExternalProcess > 0)
			{
				DataSet[] dsS = wfUtils.GetSteps(aWfDB, aIdExternalProcess, false);
				foreach (DataSet ds in dsS)
				{
					foreach (DataTable dt in ds.Tables)
					{
						foreach (DataRow row in dt.Rows)
						{
							if (Convert.ToString(row["STATECODE"]) == "CLOSED")
							{
								// Each key is a new array {IDSTEP, STEPTEMPLATECODE}, and the
								// value is the step name. Callers in this class read only element
								// 0 of each key.
								ht.Add(new string[] { row["IDSTEP"].ToString(), row["STEPTEMPLATECODE"].ToString() }, Convert.ToString(row["STEPNAME"]));
							}
						}
					}
				}
			}
			return ht;
		}

		/// <summary>
		/// get Folder Owner ID
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aIdFolder"></param>
		/// <returns></returns>
		public static long GetFolderOwner(DBLib aDb, long aIdFolder)
		{
			// Filters on the fixed folder user type id 2, not on a type code as Load does.
			string sql = "SELECT IDUSER FROM RM_FOLDERUSER WHERE IDFOLDER = @IDFOLDER AND IDFOLDERUSERTYPE = 2 AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			ParameterCollection parC = new ParameterCollection(aDb);
			parC.AddLong("IDFOLDER", aIdFolder);
			parC.AddDateTime("NOW", DateTime.Now);
			return aDb.GetLongResult(sql, parC);
		}

		/// <summary>
		/// get Folder Author ID
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aIdFolder"></param>
		/// <returns></returns>
		public static long GetFolderAuthor(DBLib aDb, long aIdFolder)
		{
			// Filters on the fixed folder user type id 1, not on a type code.
			string sql = "SELECT IDUSER FROM RM_FOLDERUSER WHERE IDFOLDER = @IDFOLDER AND IDFOLDERUSERTYPE = 1 AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			ParameterCollection parC = new ParameterCollection(aDb);
			parC.AddLong("IDFOLDER", aIdFolder);
			parC.AddDateTime("NOW", DateTime.Now);
			return aDb.GetLongResult(sql, parC);
		}

		public static DataTable GetAllowedNextStepOwners(DBLib aDb, DBLib aWfDb, long aIdFolder)
		{
			// Joins the group ids allowed on the step after each active step into a list such as
			// "3,7,", removes the trailing comma, and asks UserDb for the users in those groups. A
			// non-positive folder id or any error, including an empty group list, returns an empty
			// table with no columns.
			DataTable dt = new DataTable();

			try
			{
				
				if (aIdFolder > 0)
				{
					string[] folderIds = new string[] { aIdFolder.ToString() };
					long[] folderStepIds = GetActiveStepIds(aDb, aWfDb, folderIds);

					long idNextStep;
					long[] groupIds;
					string stGIds = string.Empty;

					//ze vsech kroku spisu
					foreach (long idStep in folderStepIds)
					{
						//ziska se seznam all owners
						idNextStep = wfStep.GetNextStepId(aWfDb, idStep, true);
						groupIds = wfStep.getAllowedUserGroupsToAct(aWfDb, idNextStep);
						foreach (long idGr in groupIds)
						{
							stGIds += idGr.ToString() + ",";
						}
					}
					//ze seznamu se dostanou jména userů
					dt = UserDb.GetUsersInGroups(aDb, stGIds.Remove(stGIds.Length - 1));
					dt.DefaultView.Sort = "USERNAME";
				}
			}
			catch (Exception exc)
			{
				log.Error(exc);
			}
			return dt;
		}

		public static DataTable GetAllowedPreviousStepOwners(DBLib aDb, DBLib aWfDb, long aIdFolder)
		{
			// Same as GetAllowedNextStepOwners, but for the step before the folder's active step.
			// Errors are logged and an empty table is returned.
			DataTable dt = new DataTable();

			try
			{
				//ze vsech kroku spisu, vcetne soucastnych schvalovacich kroku - z nich se urci backward krok
				long idActualStep = GetFolderActiveStep(aDb, aWfDb, aIdFolder);
				wfStep vActualWorkflowStep = new wfStep(aWfDb, idActualStep);
				long idPreviousStep = vActualWorkflowStep.GetPreviousStepId(true);
				long[] groupIds = wfStep.getAllowedUserGroupsToAct(aWfDb, idPreviousStep);

				string stGIds = string.Empty;
				foreach (long idGr in groupIds)
				{
					stGIds += idGr.ToString() + ",";
				}

				//ze seznamu se dostanou jména userů
				dt = UserDb.GetUsersInGroups(aDb, stGIds.Remove(stGIds.Length - 1));
				dt.DefaultView.Sort = "USERNAME";

			}
			catch (Exception exc)
			{
				log.Error(exc);
			}
			return dt;
		}

		/// <summary>
		/// Groups allowed to act on the active step. CanEditFolder checks the user against this
		/// list.
		/// </summary>
		public static long[] GetAllowedCurrentStepUserGroup(DBLib aDb, DBLib aWfDb, long aIdFolder)
		{
			long idStep = GetFolderActiveStep(aDb, aWfDb, aIdFolder);
			return wfStep.getAllowedUserGroupsToAct(aWfDb, idStep);
		}

		/// <summary>
		/// Looks groups up by step template code instead of step id. Any error is logged and gives
		/// false.
		/// </summary>
		public static bool IsStepAllowedForUser(DBLib aDb, DBLib aWfDb, string aStepTemplateCode, long aIdUser)
		{
			try
			{
				long[] groupIds = wfStep.getAllowedUserGroupsToAct(aWfDb, aStepTemplateCode);
				return UserDb.IsUserInAnyOfGroups(aDb, aIdUser, groupIds);
			}
			catch (Exception exc)
			{
				log.Error(exc);
			}
			return false;
		}
		
		/// <summary>
		/// The main borrower is used as partner for the empty documents that step moves and new
		/// procedures create. Errors give long.MinValue.
		/// </summary>
		public static long GetFolderMainBorrower(DBLib aDb, long aIdFolder)
		{
			try
			{
				string sql = "SELECT IDPARTNER FROM RM_PARTNERFOLDER WHERE IDFOLDER = @IDFOLDER AND IDPARTNERFOLDERTYPE = (SELECT IDPARTNERFOLDERTYPE FROM RM_PARTNERFOLDERTYPE WHERE CODE = 'MAINBORROWER')";
				ParameterCollection parC = new ParameterCollection(aDb);
				parC.AddLong("IDFOLDER", aIdFolder);
				return aDb.GetLongResult(sql, parC);
			}
			catch (Exception exc)
			{
				log.Error(exc);
				return long.MinValue;
			}
		}

		/// <summary>
		/// Takes the group name from the folder's row with the highest IDLMGROUP.
		/// </summary>
		public static string GetFolderGroupTitle(DBLib aDb, long aIdFolder) {
			string sql = "SELECT GROUPNAME FROM ID_LMGROUP WHERE IDFOLDER = @IDFOLDER AND IDLMGROUP = (SELECT MAX(IDLMGROUP) FROM ID_LMGROUP WHERE IDFOLDER = @IDFOLDER)";
			ParameterCollection parC = new ParameterCollection(aDb);
			parC.AddLong("IDFOLDER", aIdFolder);
			string sResult = aDb.GetResult(sql, parC);
			return sResult;
		}
		
		/// <summary>
		/// Creates a child workflow process for the folder from a process template. Rule XML is
		/// read, missing documents are created, one RuleDescription is built per listed type, and
		/// the process is created and recorded in RM_APPROVALPROCEDURE under the folder's latest
		/// main procedure. The first step can optionally be opened. Returns the new procedure id.
		/// </summary>
		public static long CreateSubsequentProcedure(DBLib aDb, DBLib aWfDb, long aIdFolder, string aProcessTemplateCode, long aIdUser, string aUser, bool aOpenNextStep, object aIdNextStepOwner)
		{
			bool result = aDb.BeginTransaction();

			try
			{
				
				// na základě rule description externího procesu vytvořit podřízený 
				// externí proces
				// v externím procesu otevřít první krok
				// zapsat informaci - podřízený proces do evidence spisů
				
				DataSet dsRules = wfUtils.GetProcesTemplateRules(aWfDb, aProcessTemplateCode);
				ArrayList ruleDescs = new ArrayList();

				//ziskani vsech dokumentu spisu a jejich navrat v reference na vlastni XMLove rules
				Hashtable htDocs = new Hashtable();
				DataTable dtDocs = isrFolder.GetFolderDocuments(aDb, aIdFolder, false);
				//hlavni dlunik
				long mainBorrowerId = GetFolderMainBorrower(aDb, aIdFolder);
				//vlozi do htDocs seznam aktivnich dokumentu spisu
				foreach (DataRow row in dtDocs.Rows)
				{
					// Add throws on a repeated key, so a folder with two non-canceled documents of
					// the same type makes the whole call fail and roll back.
					htDocs.Add(row["TYPECODE"].ToString(), Convert.ToInt64(row["IDDOCUMENT"]));
				}

				foreach (DataRow row in dsRules.Tables[0].Rows)
				{
					XmlDocument xmlDoc = new XmlDocument();
					// Each rule is parsed as a fragment under a <root/> element, so rule text with
					// several top-level elements still parses.
					xmlDoc.LoadXml("<root/>");
					XmlDocumentFragment docFrag = xmlDoc.CreateDocumentFragment();
					docFrag.InnerXml = row["RULEDESC"].ToString();
					xmlDoc.DocumentElement.AppendChild(docFrag);

					XmlNodeList docCodeList = xmlDoc.GetElementsByTagName("CODEDOCUMENTTYPE");
					for (int i = 0; i < docCodeList.Count; i++)
					{
						string vCodeDoc = docCodeList[i].InnerText;
						// zakladani noveho prazdneho dokumentu pokud neexistuje v aktualni ramci 
						if (!htDocs.ContainsKey(vCodeDoc))
						{
							isrDocument doc = new isrDocument(aDb);
							long idDoc = doc.CreateEmptyDocument(vCodeDoc, "INPROCESS", mainBorrowerId, "N", aIdUser, aUser);
							doc.AddDocumentToFolder(aIdFolder, aUser);
							htDocs.Add(vCodeDoc, idDoc);
						}

						// Rule descriptors
						RuleDescription rd = new RuleDescription();
						rd.IdStepRuleTemplate = Convert.ToInt64(row["IDSTEPRULETEMPLATE"]);
						rd.ruleDesc = row["RULEDESC"].ToString();
						ruleDescs.Add(rd);
					}
				}

				//vytvoreni procedury
				long idProcesser = wfUtils.CreateProcess(aWfDb, aProcessTemplateCode, (RuleDescription[])ruleDescs.ToArray(typeof(RuleDescription)), aIdUser);

				//vlozeni zaznamu o procedure
				string sql = "INSERT INTO RM_APPROVALPROCEDURE (IDFOLDER, IDAPPROVALPROCEDURETYPE, CODE, NAME, DATEINSERT, CREATEDBY, CREATEDAT, IDEXTERNALPROCESS, IDMAINAPPROVALPROCEDURE) " +
								" VALUES( @IDFOLDER, (SELECT IDAPPROVALPROCEDURETYPE FROM RM_APPROVALPROCEDURETYPE WHERE CODE = @TC), @C, @N, @NOW, @U, @NOW, @IDPROCESS, @IDMAINAP) RETURNING IDAPPROVALPROCEDURE INTO @IDAPPRPROC";

				ParameterCollection parC = new ParameterCollection(aDb);
				parC.AddLong("IDFOLDER", aIdFolder);
				parC.AddString("C", GenNewApprProcCode(aDb));
				parC.AddString("N", GetProcessTemplateName(aDb,aWfDb,aProcessTemplateCode));
				parC.AddString("TC", aProcessTemplateCode);
				parC.AddLong("IDPROCESS", idProcesser);
				parC.AddLong("IDMAINAP", isrEssApprovalFolder.GetLatestIdMainApprovalProcedure(aDb, aIdFolder));
				parC.AddString("U", aUser);
				parC.AddDateTime("NOW", DateTime.Now);
				// Receives the IDAPPROVALPROCEDURE that the RETURNING INTO clause returns, which
				// the method then returns.
				IDbDataParameter outPar = parC.AddLong("IDAPPRPROC", null);
				outPar.Direction = ParameterDirection.Output;
				aDb.ExecuteNonQuery(sql, parC);

				if (aOpenNextStep)
				{
					//otevre se prvni krok procesu
					long idFirstStep = wfProcess.GetFirstStepId(aWfDb, idProcesser);
					wfStep step = new wfStep(aWfDb, idFirstStep);

					// A null aIdNextStepOwner converts to 0. A first step that fails to open
					// throws, and the insert is rolled back.
					long[] ids = { Convert.ToInt64(aIdNextStepOwner) };
					StepActionResult sar = step.OpenStep(aIdUser, ids, true);
					if (sar != StepActionResult.Success)
					{
						throw new Exception("Cannot open step");
					}
				}

				if (result == true)
				{
					aDb.CommitTransaction();
				}
				return Convert.ToInt64(outPar.Value);
			}
			catch (Exception exc)
			{
				log.Error(exc);
				if (result == true)
				{
					aDb.RollbackTransaction();
				}
				throw new Exception("CreateSubsequentProcedure failed: " + exc.Message, exc);
			}
		}

		/// <summary>
		/// Returns an empty string when the template code is not found.
		/// </summary>
		protected static string GetProcessTemplateName(DBLib aDb, DBLib aWfDb, string aProcessTemplateCode)
		{
			string sql = "SELECT GetObjectName(IDPROCESSTEMPLATE, 'CZ') AS NAME FROM PROCESSTEMPLATE WHERE CODE = @CODE";
			ParameterCollection parC = new ParameterCollection(aWfDb);
			parC.AddString("CODE", aProcessTemplateCode);
			DataTable dt = new DataTable();
			aWfDb.FillDataTable(dt, sql, parC);
			if (dt.Rows.Count > 0)
			{
				return dt.Rows[0]["NAME"].ToString();
			}			
			return string.Empty;
		}		

		public static string GetStepTemplateCode(DBLib aDb, DBLib aWfDb, long aIdStep)
		{
			wfStep vActualWorkflowStep = new wfStep(aWfDb, aIdStep);
			return vActualWorkflowStep.getCodeStepTemplate();
		}

		/// <summary>
		/// Reads element 0 of GetActiveStepIds for a single folder. aIdFolder can be any object
		/// whose ToString parses as a long.
		/// </summary>
		public static string GetActiveStepTemplateCode(DBLib aDb, DBLib aWfDb, object aIdFolder)
		{
			string[] idFolders = { aIdFolder.ToString() };
			return GetStepTemplateCode(aDb, aWfDb, GetActiveStepIds(aDb, aWfDb, idFolders)[0]);
		}

		/// <summary>
		/// Takes the first row with STATECODE INPROCESS. Select without a sort argument does not
		/// follow the DefaultView order. Returns an empty string when there are no steps or no
		/// active one.
		/// </summary>
		public static string GetActiveStepGroupTemplateCode(DBLib aDb, DBLib aWfDb, long aIdFolder)
		{
			DataTable dtFolderSteps = GetFolderSteps(aDb, aWfDb, aIdFolder, false);

			if (dtFolderSteps == null || dtFolderSteps.Rows.Count == 0 )
			{
				return string.Empty;
			}

			DataRow[] activesteps = dtFolderSteps.Select("STATECODE = 'INPROCESS'");
			if(activesteps.Length == 0)
			{
				return string.Empty;
			}
	
			return activesteps[0]["STEPGROUPTEMPLATECODE"].ToString();
		}

		/// <summary>
		/// Lists the folder's POSTPONED periods for the given approval procedure, oldest first,
		/// with note, step, dates and the name of the user who set the state. A STEPNAME column is
		/// added and filled from the workflow database, and it stays null when no step is recorded
		/// or found.
		/// </summary>
		public static DataTable GetPostponedStatesInfo(DBLib DB, DBLib WfDB, long IdFolder, long IdApprovalProcedure)
		{
			DataTable results = new DataTable();
			#region Query states
			string sql = "select X.IDFOLDERSTATE, X.NOTE, X.IDSTEP, S.IDUSER, X.DATEFROM, X.DATETO, U.SURNAME || ' ' || U.FIRSTNAME XUSERNAME" +
				"\tfrom RM_FOLDERSTATEEX X inner join RM_FOLDERSTATE S on S.IDFOLDERSTATE = X.IDFOLDERSTATE " +
				"left outer join RM_USER U ON (S.IDUSER = U.IDUSER) where X.IDFOLDER = @ID and X.IDAPPROVALPROCEDURE = @IDAP" +
				" and S.IDFOLDERSTATETYPE = @IDST order by S.VALIDFROM asc ";
			long vIdPostponedFolderState = GetIdFolderStateType(DB, "POSTPONED");
			ParameterCollection parC = new ParameterCollection(DB);
			parC.AddLong("ID", IdFolder);
			parC.AddLong("IDAP", IdApprovalProcedure);
			parC.AddLong("IDST", vIdPostponedFolderState);
			DB.FillDataTable(results, sql, parC);
			#endregion
			#region Query steps
			results.Columns.Add("STEPNAME");
			sql = "SELECT GetObjectName(S.IDSTEP, 'CZ') STEPNAME FROM STEP S WHERE S.IDSTEP = @IDSTEP";
			DataTable wfRes;
			foreach (DataRow resRow in results.Rows)
			{
				wfRes = new DataTable();
				if (resRow["IDSTEP"] != DBNull.Value)
				{
					// ok, query
					ParameterCollection stepParC = new ParameterCollection(WfDB);
					stepParC.AddLong("IDSTEP", resRow["IDSTEP"]);
					WfDB.FillDataTable(wfRes, sql, stepParC);
					if (wfRes.Rows.Count > 0)
					{
						resRow["STEPNAME"] = wfRes.Rows[0]["STEPNAME"];
					}
				}
			}
			#endregion
			return results;
		}
		/// <summary>
		/// Returns null when the state id has no detail row. Otherwise only the properties whose
		/// columns are non-null are set, and the rest keep their defaults.
		/// </summary>
		public static PostponedFolderInfo GetPostponedStateInfo(DBLib DB, DBLib WfDB, long IdFolderState)
		{
			DataTable results = new DataTable();
			#region Query state/steps
			string sql = "select X.NOTE, X.IDSTEP, S.IDUSER, X.DATEFROM, X.DATETO, U.SURNAME || ' ' || U.FIRSTNAME XUSERNAME" +
				"\tfrom RM_FOLDERSTATEEX X inner join RM_FOLDERSTATE S on S.IDFOLDERSTATE = X.IDFOLDERSTATE " +
				"left outer join RM_USER U ON (S.IDUSER = U.IDUSER) where X.IDFOLDERSTATE = @ID";
			ParameterCollection parC = new ParameterCollection(DB);
			parC.AddLong("ID", IdFolderState);
			DB.FillDataTable(results, sql, parC);
			#endregion
			#region query step name
			sql = "SELECT GetObjectName(S.IDSTEP, 'CZ') STEPNAME FROM STEP S WHERE S.IDSTEP = @IDSTEP";
			if (results.Rows.Count != 0)
			{
				// Mnozina by nikdy neměla mít vice jak jeden radek, stav se zamyká
				DataRow res = results.Rows[0];
				PostponedFolderInfo ret = new PostponedFolderInfo();
				if (res["IDSTEP"] != DBNull.Value)
				{
					DataTable name = new DataTable();
					ParameterCollection stepParC = new ParameterCollection(WfDB);
					stepParC.AddLong("IDSTEP", res["IDSTEP"]);
					WfDB.FillDataTable(name, sql, stepParC);
					if (name.Rows.Count > 0 && (name.Rows[0])["STEPNAME"] != DBNull.Value)
					{
						ret.StepName = (name.Rows[0])["STEPNAME"].ToString();
					}
				}
				if (res["XUSERNAME"] != DBNull.Value)
				{
					ret.UserName = res["XUSERNAME"].ToString();
				}
				if (res["DATEFROM"] != DBNull.Value)
				{
					ret.DateFrom = Convert.ToDateTime(res["DATEFROM"]);
				}
				if (res["DATETO"] != DBNull.Value)
				{
					ret.DateTo = Convert.ToDateTime(res["DATETO"]);
				}
				if (res["NOTE"] != DBNull.Value)
				{
					ret.Reason = res["NOTE"].ToString();
				}
				return ret;
			}
			#endregion
			return null;
		}

		/// <summary>
		/// Reads the active step before opening the transaction, then sets POSTPONED with the
		/// RM_FOLDER update. It then finds the open POSTPONED state row, the one whose VALIDTO
		/// equals Lib.sMaxDate, and attaches a RM_FOLDERSTATEEX row with procedure, note, step and
		/// start time.
		/// </summary>
		public static void PostponeFolder(DBLib Db, DBLib WfDb, long IdFolder, long IdApprovalProcedure, long userId, string userName, string note)
		{
			bool res = false;
			try
			{
				// Zajisteni nejprve vsech dat a potom zamek
				long IdStep = GetFolderActiveStep(Db, WfDb, IdFolder);

				//zmena stav -> zamek
				res = Db.BeginTransaction();
				// If the folder is already POSTPONED, SetFolderState writes nothing, and the new
				// detail row is attached to the existing open state row.
				long vIdPostponedFolderState = GetIdFolderStateType(Db, "POSTPONED");
				SetFolderState(Db, IdFolder, vIdPostponedFolderState, userId, userName, true);
				//parametrizace
				string sql = "SELECT IDFOLDERSTATE FROM RM_FOLDERSTATE WHERE IDFOLDER = @IDFOLDER AND VALIDTO = @MAXDATE AND IDFOLDERSTATETYPE = @IDSTATE";
				ParameterCollection parC = new ParameterCollection(Db);
				parC.AddLong("IDSTATE", vIdPostponedFolderState);
				parC.AddLong("IDFOLDER", IdFolder);
				parC.AddDateTime("MAXDATE", Lib.sMaxDate);
				long vIdFolderState = Db.GetLongResult(sql, parC);

				sql = "insert into RM_FOLDERSTATEEX (IDFOLDERSTATE, IDFOLDER, IDAPPROVALPROCEDURE, NOTE, IDSTEP, DATEFROM) " +
							"values (@IDFOLDERSTATE, @IDFOLDER, @IDAPPROVALPROCEDURE, @NOTE, @IDSTEP, @NOW)";
				parC = new ParameterCollection(Db);
				parC.AddLong("IDFOLDERSTATE", vIdFolderState);
				parC.AddLong("IDFOLDER", IdFolder);
				parC.AddLong("IDAPPROVALPROCEDURE", IdApprovalProcedure);
				parC.AddString("NOTE", note);
				parC.AddLong("IDSTEP", IdStep);
				parC.AddDateTime("NOW", DateTime.Now);
				Db.ExecuteNonQuery(sql, parC);

				if (res == true)
				{
					Db.CommitTransaction();
				}
			}
			catch (Exception exc)
			{
				log.Error(exc);

				if (res == true)
				{
					try
					{
						Db.RollbackTransaction();
					}
					catch (Exception exc2)
					{
						log.Error(exc2);
					}
				}
				throw exc;
			}
		}

		/// <summary>
		/// Ends a postponement. It stamps DATETO on the detail rows of the currently valid
		/// POSTPONED state, switches the state to INPROCESS, and, when byAdmin is false and the
		/// user who postponed differs from userId, makes userId the owner.
		/// </summary>
		public static void RevitalizeFolder(DBLib Db, DBLib WfDb, long IdFolder, long userId, string userName, bool byAdmin)
		{
			// zruseni stavu
			// nastavit uzivatele aktuálníhjo schvalovací smyčky
			bool res = false;
			try
			{
				res = Db.BeginTransaction();
				long vIdIPFoldState = 0;
				long vIdPostponedFolderState = GetIdFolderStateType(Db, "POSTPONED");
				ParameterCollection parC;
				string sql;
				if (!byAdmin)
				{
					//seznam
					sql = "SELECT IDUSER FROM RM_FOLDERSTATE WHERE IDFOLDER = @IDFOLDER AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDFOLDERSTATETYPE = @IDSTATE";
					parC = new ParameterCollection(Db);
					parC.AddLong("IDFOLDER", IdFolder);
					parC.AddLong("IDSTATE", vIdPostponedFolderState);
					parC.AddDateTime("NOW", DateTime.Now);
					// Holds the IDUSER of the valid POSTPONED row, that is, the user who
					// postponed. With byAdmin it stays 0 and is not used.
					vIdIPFoldState = Db.GetLongResult(sql, parC);
				}
				//zmena detailnich dat
				parC = new ParameterCollection(Db);
				parC.AddLong("IDFOLDER", IdFolder);
				parC.AddLong("IDSTATE", vIdPostponedFolderState);
				parC.AddDateTime("NOW", DateTime.Now);

				sql = "update RM_FOLDERSTATEEX X set DATETO = @NOW where X.IDFOLDER = @IDFOLDER AND X.IDFOLDERSTATE IN (SELECT S.IDFOLDERSTATE FROM RM_FOLDERSTATE S WHERE S.IDFOLDERSTATETYPE = @IDSTATE AND @NOW BETWEEN S.VALIDFROM AND S.VALIDTO)";
				// Must run before SetFolderState below. It finds the POSTPONED row through "@NOW
				// BETWEEN VALIDFROM AND VALIDTO", and that row stops matching once the state
				// switches to INPROCESS.
				Db.ExecuteNonQuery(sql, parC);

				SetFolderState(Db, IdFolder, "INPROCESS", userId, userName, true);
				// nastaveni zpet na owner 
				if (!byAdmin && vIdIPFoldState != userId)
				{
					// Called without revitalize, so ChangeCurrentOwner does not call
					// RevitalizeFolder again.
					ChangeCurrentOwner(Db, WfDb, IdFolder, userId, userId, userName);
				}

				if (res == true)
				{
					Db.CommitTransaction();
				}
			}
			catch (Exception exc)
			{
				log.Error(exc);

				if (res == true)
				{
					try
					{
						Db.RollbackTransaction();
					}
					catch (Exception exc2)
					{
						log.Error(exc2);
					}
				}
				throw exc;
			}

		}

		/// <summary>
		/// Only a folder with a currently valid POSTPONED state and a detail row can be
		/// revitalized. With byAdmin, the rights of the user who postponed are checked for the
		/// recorded step. Otherwise the caller must be that user or in the same team, and must be
		/// in a group allowed on that step. Errors give false.
		/// </summary>
		public static bool CanRevitalize(DBLib Db, DBLib WfDb, long IdFolder, long userId, bool byAdmin)
		{
			try
			{
				// Ziskani stavu
				long vIdPostponedFolderState = GetIdFolderStateType(Db, "POSTPONED");
				ParameterCollection parC = new ParameterCollection(Db);
				//seznam
				string sql = "SELECT S.IDUSER, X.IDSTEP FROM RM_FOLDERSTATE S inner join RM_FOLDERSTATEEX X on X.IDFOLDERSTATE = S.IDFOLDERSTATE WHERE X.IDFOLDER = @IDFOLDER AND @NOW " +
							 "BETWEEN VALIDFROM AND VALIDTO AND IDFOLDERSTATETYPE = @IDSTATE";
				parC.AddLong("IDFOLDER", IdFolder);
				parC.AddLong("IDSTATE", vIdPostponedFolderState);
				parC.AddDateTime("NOW", DateTime.Now);
				DataTable dt = new DataTable();
				Db.FillDataTable(dt, sql, parC);
				if (dt.Rows.Count == 0)
				{
					return false;
				}
				//kontrola uzivatele zda lze provest revitalizaci
				long idUser = Convert.ToInt64(dt.Rows[0]["IDUSER"]);
				long idStep = Convert.ToInt64(dt.Rows[0]["IDSTEP"]);
				//admin se dostane mezi ty co to muzou vzdy
				if (byAdmin)
				{
					return HasUserRightsForStep(Db, WfDb, idUser, idStep);
				}
				//pokus o revitalizaci uzivatelem
				if (idUser == userId)
				{
					return HasUserRightsForStep(Db, WfDb, userId, idStep);
				}
				//pokud je jiny nez uzivatel lze revitalizovat v pripade ze ma konkretni prava
				if (UserDb.IsUsersInSameTeam(Db, userId, idUser))
				{
					return HasUserRightsForStep(Db, WfDb, userId, idStep);
				}
				//poslednim pripadem je samostatne user ktery nema opravneni
				return false;
			}
			catch (Exception exc)
			{
				log.Error(exc);
			}
			return false;
		}

		/// <summary>
		/// True when the user belongs to one of the groups allowed to act on the given step id.
		/// </summary>
		public static bool HasUserRightsForStep(DBLib Db, DBLib WfDb, long userId, long stepId)
		{
			long[] allMyGroupIds = wfStep.getAllowedUserGroupsToAct(WfDb, stepId);
			return UserDb.IsUserInGroup(Db, userId, allMyGroupIds);
		}

		/// <summary>
		/// Compares the stored name with NamePrefix plus the group name. When they differ, the
		/// group data goes to isrEssApprovalFolder.UpdateLMGroup and true is returned;
		/// RM_FOLDER.NAME is not updated in this method. A null group or an empty group name
		/// returns false.
		/// </summary>
		public static bool VerifyFolderName(DBLib Db, long aIdFolder, RB.Isor.Common.Services.SubjebelleTixService.Group aGroup, string aUser)
		{
			// Ziskani naze - jestli je spravne
			if (aGroup == null || string.IsNullOrEmpty(aGroup.Name))
			{
				return false;
			}

			string newFolderName = NamePrefix + aGroup.Name;


			string sql = "SELECT NAME FROM RM_FOLDER WHERE IDFOLDER = @IDFOLDER";
			ParameterCollection parC = new ParameterCollection(Db);
			parC.AddLong("IDFOLDER", aIdFolder);
			bool vChanged = !Db.GetResult(sql, parC).Equals(newFolderName);
			if(vChanged)
			{
				isrEssApprovalFolder.UpdateLMGroup(Db, aIdFolder, aGroup.Name, aGroup.Code, aGroup.Id.ToString(), aUser);
			}
			return vChanged;
		}

		/// <summary>
		/// Writes the prefixed group name into RM_FOLDER when it differs. Returns true only when
		/// the UPDATE touched a row. An equal name, or an empty group name, returns false and
		/// nothing is written.
		/// </summary>
		public static bool VerifyFolderNameAndUpdate(DBLib Db, long aIdFolder, string aGroupName)
		{
			// Ziskani dat - jestli je spravne
			if (string.IsNullOrEmpty(aGroupName))
			{
				return false;
			}
			bool wasOpened = Db.BeginTransaction();
			string newFolderName = NamePrefix + aGroupName;

			int result = 0;
			try
			{

				string sql = "SELECT NAME FROM RM_FOLDER WHERE IDFOLDER = @IDFOLDER";
				ParameterCollection parC = new ParameterCollection(Db);
				parC.AddLong("IDFOLDER", aIdFolder);
				if (!Db.GetResult(sql, parC).Equals(newFolderName))
				{
					sql = "UPDATE RM_FOLDER SET NAME = @FOLDERNAME WHERE IDFOLDER = @IDFOLDER";
					parC = new ParameterCollection(Db);
					parC.AddString("FOLDERNAME", newFolderName);
					parC.AddLong("IDFOLDER", aIdFolder);
					result = Db.ExecuteNonQuery(sql, parC);
				}
			
				if (wasOpened)
				{
					Db.CommitTransaction();
				}
			}
			catch (Exception exc)
			{
				log.Error(exc);

				if (wasOpened)
				{
					try
					{
						Db.RollbackTransaction();
					}
					catch (Exception exc2)
					{
						log.Error(exc2);
					}
				}

				throw new Exception("SetFolderUser failed: " + exc.Message, exc);
			}
			return result > 0;
		}
	}
}
