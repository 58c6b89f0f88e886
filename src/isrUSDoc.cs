/*
 * Loads, saves and removes one attachment row of the RM_ATTACHMENT table, kept as the single row
 * of a typed dataset whose columns are exposed as properties. Load fills that row from the
 * database, while Save first stores an uploaded file in FileStore and then inserts or updates the
 * row inside a transaction, deleting the stored file again if anything fails. Static helpers list
 * a document's current attachments, soft-delete one by closing its validity period, set its flag
 * and swap the order numbers of two attachments. Every instance property reads and writes through
 * DR, the first row of DS, so DS must already hold a row, either from the constructor that calls
 * createNewDsRow or from Load.
 */
using System;
using System.Data;
using System.Web;
using JamesBase;
using cz.belletix.db;
using RB.Isor.Common.Services;

namespace cz.belletix.ISRCorporateBase
{
    public class isrUSDoc : isrObject
    {

        /// <summary>
        /// Holds at most the one attachment row; Load and createNewDsRow each replace it with a new
        /// dataset instead of reusing it.
        /// </summary>
        protected TypedDataSets.tdsIsrUSDoc DS;

        /// <summary>
        /// Every property goes through this row, so using a property while the table is empty (for
        /// example after a Load that found nothing) throws instead of returning a default.
        /// </summary>
        protected TypedDataSets.tdsIsrUSDoc.tblIsrUSDocRow DR
        {
            get { return DS.tblIsrUSDoc[0]; }
        }

        #region TableFields

        public string Name { get { return DR.NAME; } set { DR.NAME = value; } }
        public string Note { get { return DR.NOTE; } set { DR.NOTE = value; } }
        public long IdUSDocType { get { return DR.IDUSDOCTYPE; } set { DR.IDUSDOCTYPE = value; } }
        public string USDocTypeName { get { return DR.USDOCTYPENAME; } }
        public string FileName { get { return DR.ORIGINALFILENAME; } set { DR.ORIGINALFILENAME = value; } }
        /// <summary>
        /// Exposed as text but stored as an integer, so the setter parses it: "2048" becomes 2048,
        /// and text that is not a number throws.
        /// </summary>
        public string FileSize { get { return DR.CONTENTLENGTH.ToString(); } set { DR.CONTENTLENGTH = Convert.ToInt32(value); } }
        public string MimeType { get { return DR.CONTENTTYPE; } }
        public long IdDocument { get { return DR.IDDOCUMENT; } set { DR.IDDOCUMENT = value; } }
        /// <summary>
        /// Kept as text in the row (Load fills it from SERVERFILENAME), so the getter parses it and
        /// throws when the stored text is not a number.
        /// </summary>
        public long IdDStepCreatedAt { get { return Convert.ToInt64(DR.IDSTEPCREATEDAT); } set { DR.IDSTEPCREATEDAT = value.ToString(); } }
        /// <summary>
        /// A length of zero is what Save writes when no file was uploaded, so this is true exactly
        /// for rows saved without file content.
        /// </summary>
        public bool OtherChannel { get { return DR.CONTENTLENGTH == 0; } }
        public long IdPartner { get { return DR.IDPARTNER; } set { DR.IDPARTNER = value; } }
        public long IdApprovalProcedure { get { return DR.IDAPPROVALPROCEDURE; } set { DR.IDAPPROVALPROCEDURE = value; } }
        public long IdRequiredStandpoint { get { return DR.IDREQSTANDPOINT; } set { DR.IDREQSTANDPOINT = value; } }
        public long IdFileStore { get { return DR.IDFILESTORE; } set { DR.IDFILESTORE = value; } }

        #endregion

        #region Constructors and generators

        /// <summary>
        /// Creates an unsaved attachment with one blank row, so the properties can be set before
        /// Save; Save inserts whenever IDATTACHMENT is not above zero.
        /// </summary>
        public isrUSDoc(DBLib aDB)
            : base(aDB)
        {
            createNewDsRow();
        }

        /// <summary>
        /// Creates no row here, so DR only works once DS has been filled, for example by Load.
        /// </summary>
        public isrUSDoc(DBLib aDB, long aID)
            : base(aDB, aID)
        {
        }

        /// <summary>
        /// Builds a fresh dataset holding one new row and runs ReplaceDBNulls over it before any
        /// property is read.
        /// </summary>
        protected override void createNewDsRow()
        {
            DS = new TypedDataSets.tdsIsrUSDoc();
            TypedDataSets.tdsIsrUSDoc.tblIsrUSDocRow newRow = DS.tblIsrUSDoc.NewtblIsrUSDocRow();
            DS.tblIsrUSDoc.AddtblIsrUSDocRow(newRow);
            jmsObject.ReplaceDBNulls(DS);
        }

        protected override void setMyEntity()
        {
            mEntity = "RM_ATTACHMENT";
        }
        #endregion

        #region Load and save

        /// <summary>
        /// Raises the load event first, then replaces DS with the query result. The query renames
        /// SERVERFILENAME to IDSTEPCREATEDAT and IDLIST to IDUSDOCTYPE so they fill the typed
        /// columns, and the left join keeps the attachment even when it has no matching list entry.
        /// Returns true only when exactly one row came back.
        /// </summary>
        public override bool Load(long aId)
        {
            CallLoadEvent(this);

            DS = new TypedDataSets.tdsIsrUSDoc();
            mSqlString =
                @"SELECT A.IDATTACHMENT, A.IDDOCUMENT, A.CODE, A.NAME, A.NOTE, A.ORIGINALFILENAME,
                        A.SERVERFILENAME IDSTEPCREATEDAT, A.CONTENTTYPE, A.CONTENTLENGTH, A.IDLIST IDUSDOCTYPE, 
                        L.NAME USDOCTYPENAME, A.IDPARTNER, A.IDAPPROVALPROCEDURE, A.IDREQSTANDPOINT, A.IDFILESTORE
                    FROM RM_ATTACHMENT A LEFT OUTER JOIN RM_LIST L ON (L.IDLIST = A.IDLIST)
                    WHERE A.IDATTACHMENT = @ID"
            ;
            ParameterCollection pc = new ParameterCollection(DB);
            pc.AddLong("ID", aId);

            DB.FillDataTable(DS.tblIsrUSDoc, mSqlString, pc);

            // mID changes only when a row was found; with no match it keeps its previous value
            // while DS is left empty.
            if (DS.tblIsrUSDoc.Rows.Count > 0)
                mID = DR.IDATTACHMENT;
            jmsObject.ReplaceDBNulls(DS);
            if (DS.tblIsrUSDoc.Rows.Count != 1)
                return false;

            return true;
        }
        /// <summary>
        /// Obsolete - nepuouzivat
        /// </summary>
        [Obsolete("Použijte metodu Save(Int64 aIdUser, string aUser)", true)]
        public override long Save()
        {
            return 0;
        }

        /// <summary>
        /// Points an existing attachment at a different stored file, writes the editor and edit
        /// time, then copies the new values into the row so the properties match the database
        /// without reloading. DR.IDATTACHMENT must already be set by Load or Save, otherwise the
        /// WHERE clause matches nothing useful. The content type is left unchanged by this
        /// overload.
        /// </summary>
        public void UpdateFileStoreId(long fileStoreId, string fileName, long size, string aUser)
        {
            string sSql = "UPDATE RM_ATTACHMENT SET IDFILESTORE = @IDFILESTORE," +
                " ORIGINALFILENAME = @OFN, CONTENTLENGTH = @FILESIZE"+
                ", LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @LASTLYEDITEDAT WHERE IDATTACHMENT = @ID";
            ParameterCollection pc = new ParameterCollection(DB);
            pc.AddString("U", aUser);
            pc.AddLong("ID", DR.IDATTACHMENT);
            pc.AddLong("IDFILESTORE", fileStoreId);
            pc.AddDateTime("LASTLYEDITEDAT", System.DateTime.Now);
            pc.AddString("OFN", fileName);
            pc.AddInt("FILESIZE", size);

            DB.ExecuteNonQuery(sSql, pc);

            // These assignments run after the UPDATE, so if one throws (for example a size above
            // Int32.MaxValue in the FileSize setter) the database has already changed.
            IdFileStore = fileStoreId;
            FileSize = size.ToString();
            FileName = fileName;
        }

        /// <summary>
        /// Same as the overload above, but also writes CONTENTTYPE in the database.
        /// </summary>
        public void UpdateFileStoreId(long fileStoreId, string fileName, long size, string contentType, string aUser)
        {
            string sSql = "UPDATE RM_ATTACHMENT SET IDFILESTORE = @IDFILESTORE," +
                " ORIGINALFILENAME = @OFN, CONTENTLENGTH = @FILESIZE, CONTENTTYPE = @CONTENTTYPE" +
                ", LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @LASTLYEDITEDAT WHERE IDATTACHMENT = @ID";
            ParameterCollection pc = new ParameterCollection(DB);
            pc.AddString("U", aUser);
            pc.AddLong("ID", DR.IDATTACHMENT);
            pc.AddLong("IDFILESTORE", fileStoreId);
            pc.AddString("CONTENTTYPE", contentType);
            pc.AddDateTime("LASTLYEDITEDAT", System.DateTime.Now);
            pc.AddString("OFN", fileName);
            pc.AddInt("FILESIZE", size);

            DB.ExecuteNonQuery(sSql, pc);

            IdFileStore = fileStoreId;
            FileSize = size.ToString();
            FileName = fileName;
        }

        /// <summary>
        /// Stores the posted file, if there is one, and then inserts a new attachment or updates
        /// the existing one, returning mID. Commit and rollback happen only when BeginTransaction
        /// returned true.
        /// </summary>
        public long Save(HttpPostedFile aFile, string aPath, string aUser, long aIdUser)
        {
            int fileStoreId = 0;
            bool fromTransaction = DB.BeginTransaction();

            try
            {

                // Keeps only the part after the last backslash: "C:\docs\plan.pdf" becomes
                // "plan.pdf"; a name without a backslash gives LastIndexOf -1, so Substring(0)
                // keeps it whole.
                if (aFile != null && aFile.FileName.Length > 0)
                {
                    DR.ORIGINALFILENAME = aFile.FileName.Substring(aFile.FileName.LastIndexOf("\\") + 1);
                    DR.CONTENTTYPE = aFile.ContentType;
                    DR.CONTENTLENGTH = aFile.ContentLength;
                    // The file is stored before any database write, and its id is kept in
                    // fileStoreId so the catch block can delete it if the row cannot be saved.
                    fileStoreId = FileStore.SaveFile(aFile);
                    DR.IDFILESTORE = fileStoreId;
                }
                else
                {
                    // Without a file, placeholder text and a zero length are stored, and the zero
                    // length later makes OtherChannel true.
                    DR.ORIGINALFILENAME = "NOTHING";
                    DR.CONTENTTYPE = "NOTHING";
                    DR.CONTENTLENGTH = 0;
                    DR.IDFILESTORE = 0;
                }


                ParameterCollection pc;
                // A positive IDATTACHMENT means the row already exists and is updated; otherwise a
                // new id and code are generated and the row is inserted.
                if (DR.IDATTACHMENT > 0)
                {
                    pc = new ParameterCollection(DB);
                    mSqlString =
                        "UPDATE RM_ATTACHMENT SET NAME = @N, NOTE = @NOTE, ORIGINALFILENAME = @OFN," +
                        " CONTENTTYPE = @MIME, CONTENTLENGTH = @FILESIZE, IDLIST = @IDUSDOCTYPE, IDFILESTORE = @IDFILESTORE," +
                        " LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @LASTLYEDITEDAT WHERE IDATTACHMENT = @ID"
                    ;

                    pc.AddString("N", DR.NAME);
                    pc.AddString("NOTE", DR.NOTE);
                    pc.AddString("OFN", DR.ORIGINALFILENAME);
                    pc.AddString("MIME", DR.CONTENTTYPE);
                    pc.AddInt("FILESIZE", DR.CONTENTLENGTH);
                    // A type id that is not above zero is sent as 0. The update does not write
                    // partner, approval procedure or required standpoint; only the insert does.
                    pc.Add("IDUSDOCTYPE", DR.IDUSDOCTYPE > 0 ? DR.IDUSDOCTYPE : 0);
                    pc.AddLong("IDFILESTORE", DR.IDFILESTORE);
                    pc.AddString("U", aUser);
                    pc.AddLong("ID", DR.IDATTACHMENT);
                    pc.AddDateTime("LASTLYEDITEDAT", System.DateTime.Now);

                    DB.ExecuteNonQuery(mSqlString, pc);
                }
                else
                {
                    // setNewId also stores the new id in mID, and the INSERT binds @ID from mID,
                    // so this call must come before the parameters are built.
                    DR.IDATTACHMENT = setNewId();
                    DR.CODE = GenNewDocCode();

                    pc = new ParameterCollection(DB);
                    // Each optional column and its placeholder are added under the same condition
                    // and at the same position, so the column list and the VALUES list stay
                    // aligned: with type 5 and partner 0, IDLIST and @IDUSDOCTYPE are included
                    // while IDPARTNER is left out. @VALIDFROM fills both VALIDFROM and CREATEDAT.
                    // ORDERNUM is one more than the highest order number among the document's
                    // attachments, and NVL makes the first one 1.
                    mSqlString =
                        "INSERT INTO RM_ATTACHMENT " +
                        "(IDATTACHMENT, IDDOCUMENT, CODE, NAME, NOTE, ORIGINALFILENAME, SERVERFILENAME" +
                        ", CONTENTTYPE, CONTENTLENGTH, " + (DR.IDUSDOCTYPE > 0 ? "IDLIST, " : "") + (DR.IDPARTNER > 0 ? "IDPARTNER, " : "") +
                        (DR.IDAPPROVALPROCEDURE > 0 ? "IDAPPROVALPROCEDURE, " : "") + (DR.IDREQSTANDPOINT > 0 ? "IDREQSTANDPOINT, " : "") +
                        "VALIDFROM, VALIDTO," +
                        " IDUSERCREATEDBY, CREATEDBY, CREATEDAT, IDFILESTORE, ORDERNUM)" +
                        "VALUES" +
                        " (@ID, @IDDOC, @CODE, @N, @NOTE, @FILENAME, @IDSTEP, @MIME, @FILESIZE, "+
                            (DR.IDUSDOCTYPE > 0 ? "@IDUSDOCTYPE, " : "") + (DR.IDPARTNER > 0 ? "@IDPARTNER, " : "") +
                            (DR.IDAPPROVALPROCEDURE > 0 ? "@IDAPPROVALPROCEDURE, " : "") + (DR.IDREQSTANDPOINT > 0 ? "@IDREQS, " : "") +
                            "@VALIDFROM, @MAXDATE," +
                        " @IDU, @U, @VALIDFROM, @IDFILESTORE, (SELECT NVL(MAX(ORDERNUM),0) FROM RM_ATTACHMENT WHERE IDDOCUMENT = @IDDOC) + 1)"
                    ;

                    pc.AddLong("ID", mID);
                    pc.AddLong("IDDOC", DR.IDDOCUMENT);
                    pc.AddString("CODE", DR.CODE);
                    pc.AddString("N", DR.NAME);
                    pc.AddString("NOTE", DR.NOTE);
                    pc.AddString("FILENAME", DR.ORIGINALFILENAME);
                    // An empty step value is stored as the text "NONE".
                    pc.AddString("IDSTEP", DR.IDSTEPCREATEDAT.Length > 0 ? DR.IDSTEPCREATEDAT : "NONE");
                    pc.AddString("MIME", DR.CONTENTTYPE);
                    pc.AddInt("FILESIZE", DR.CONTENTLENGTH);

                    // These parameters are added only under the conditions that put their
                    // placeholders into the SQL, so the parameters and the placeholders always
                    // match.
                    if (DR.IDUSDOCTYPE > 0)
                        pc.Add("IDUSDOCTYPE", DR.IDUSDOCTYPE);
                    if (DR.IDPARTNER > 0)
                        pc.Add("IDPARTNER", DR.IDPARTNER);
                    if (DR.IDAPPROVALPROCEDURE > 0)
                        pc.Add("IDAPPROVALPROCEDURE", DR.IDAPPROVALPROCEDURE);
                    if (DR.IDREQSTANDPOINT > 0)
                        pc.Add("IDREQS", DR.IDREQSTANDPOINT);
                    pc.AddLong("IDFILESTORE", DR.IDFILESTORE);
                    pc.AddString("U", aUser);
                    pc.AddLong("IDU", aIdUser);
                    pc.AddDateTime("VALIDFROM", System.DateTime.Now);
                    pc.AddDateTime("MAXDATE", Lib.sMaxDate);

                    mDB.ExecuteNonQuery(mSqlString, pc);  
                }

                if (fromTransaction)
                {
                    DB.CommitTransaction();
                }

                return mID;
            }
            catch (Exception ex)
            {
                // Undoes the transaction this call opened and removes the file stored earlier.
                // Errors during this cleanup are swallowed so that the original exception is the
                // one rethrown, wrapped with the method name.
                try
                {
                    if (fromTransaction) DB.RollbackTransaction();

                    if (fileStoreId > 0)
                    {
                        FileStore.DeleteFile(fileStoreId);
                    }
                }
                catch { }

                throw new Exception("isrUSDoc.Save: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Takes the next value of the Oracle sequence through DUAL and, as a side effect, stores
        /// it in mID as well as returning it.
        /// </summary>
        protected long setNewId()
        {
            mSqlString =
                "SELECT RM_ATTACHMENT_SEQ.NEXTVAL FROM DUAL";
            mID = DB.GetLongResult(mSqlString, null);

            return mID;
        }

        /// <summary>
        /// The prefix holds the year and the unpadded month number, and the sequence value is
        /// requested with that prefix as its key. In month 3, a sequence value of 42 ends the code
        /// with "/3/000042". The format pads to six digits, and longer values keep all their
        /// digits.
        /// </summary>
        private string GenNewDocCode()
        {
            string mtd = "C_US/" + DateTime.Now.Year + "/" + DateTime.Now.Month + "/";
            mtd += string.Format("{0:000000}", Lib.GetSequenceNextVal(DB, mtd));

            return mtd;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Reads the content from FileStore using IdFileStore taken from the loaded row. When that
        /// id is 0, as for an attachment saved without a file, it returns an empty array instead of
        /// calling FileStore.
        /// </summary>
        public Byte[] GetFileContent()
        {
            mSqlString = "SELECT IDFILESTORE FROM RM_ATTACHMENT WHERE IDATTACHMENT = @ID";
            ParameterCollection pc = new ParameterCollection(DB);
            pc.AddLong("ID", mID);

            Byte[] myData = new Byte[0];
            if (IdFileStore > 0)
            {
                myData = FileStore.GetFileContent((int)IdFileStore);
            }

            return myData;
        }

        /// <summary>
        /// Finds the folder of the document, loads it as an analysis folder and maps its analysis
        /// type to a list code. Only REVIEW and APPROVAL are mapped; for any other type it returns
        /// null, so callers must check for null.
        /// </summary>
        [Obsolete]
        public static System.Data.DataTable GetUSDocTypes(DBLib aDb, DBLib aWfDb, long aIdDocument, string aLanguage)
        {
            long folderId = isrFolder.GetIdFolderOfDocument(aDb, aIdDocument);
            isrRcbAnalysisFolder folder = new isrRcbAnalysisFolder(aDb, aWfDb, folderId);

            string analysListCode = "";

            switch(folder.AnalysisType)
            {
                case "REVIEW":
                    analysListCode = "CorpUSDReview";
                    break;
                case "APPROVAL":
                    analysListCode = "CorpUSDApproval";
                    break;
                default:
                    return null;
            }

            return Lib.GetCachedList(aDb, analysListCode, aLanguage);
        }

        public static void RemoveUSDoc(DBLib aDb, object aIdUSDoc, string aUser)
        {

            int fileStoreId = 0;
            bool fromTransaction = aDb.BeginTransaction();

            try
            {
                string sSql = "UPDATE RM_ATTACHMENT SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @BEFORESEC WHERE IDATTACHMENT = @ID";
                ParameterCollection pc = new ParameterCollection(aDb);
                pc.AddLong("ID", aIdUSDoc);
                pc.AddString("U", aUser);
                pc.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));

                aDb.ExecuteNonQuery(sSql, pc);

                //odstranit docasny soubor
                sSql = "select IDFILESTORE from RM_ATTACHMENT where IDATTACHMENT = @ID";
                pc = new ParameterCollection(aDb);
                pc.AddLong("ID", aIdUSDoc);
                // The id is cast to int because FileStore.DeleteFile takes an int; 0 means there
                // is no stored file, so nothing is deleted.
                fileStoreId = (int)aDb.GetLongResult(sSql, pc);
                if (fileStoreId > 0)
                {
                    FileStore.DeleteFile(fileStoreId);
                }
                if (fromTransaction) aDb.CommitTransaction();
            }
            catch (Exception ex)
            {
                try
                {
                    if (fromTransaction) aDb.RollbackTransaction();
                }
                catch { }

                throw new Exception("RemoveUnstructuredDocument failed: " + ex.Message, ex);

            }
        }

        /// <summary>
        /// Stores the flag as "Y" or "N" and records who made the change, with an edit time one
        /// second before now.
        /// </summary>
        public static void SetFlag(DBLib aDb, object aIdUSDoc, bool aFlagged, string aUser)
        {
            string sSql = "UPDATE RM_ATTACHMENT SET FLAG = @FLAG, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @LASTLYEDITEDAT WHERE IDATTACHMENT = @ID";
            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddLong("ID", aIdUSDoc);
            pc.AddString("U", aUser);
            pc.AddString("FLAG", aFlagged ? "Y" : "N");
            pc.AddDateTime("LASTLYEDITEDAT", System.DateTime.Now.AddSeconds(-1));

            aDb.ExecuteNonQuery(sSql, pc);
        }
        #endregion

        #region Public static methods
        /// <summary>
        /// Returns the document's attachments that are valid now, ordered by ORDERNUM. MAIN is 'Y'
        /// only when exactly one current ID_ANAMAINUSDOC row matches, because DECODE tests the
        /// count against 1. PARTNER is null when there is no partner. Partner types 1 and 3 show
        /// the name and IDENTNUMBER, type 4 applies the same choice to IDPARTNERTYPE2, and any
        /// other type shows the surname, first name and IDENTIFICATIONNUMBER. OTHERCHANNEL is one
        /// of two fixed labels chosen by whether CONTENTLENGTH is zero.
        /// </summary>
        public static DataTable GetDocumentUSDocs(DBLib aDb, long aIdDocument)
        {
            string sSql =
                "SELECT A.IDDOCUMENT, A.IDATTACHMENT IDUSDOC, A.CODE, A.NAME, A.NOTE, A.ORIGINALFILENAME FILENAME," +
                " A.SERVERFILENAME IDSTEPCREATEDAT, A.IDREQSTANDPOINT, A.CONTENTTYPE MIMETYPE, A.CONTENTLENGTH FILESIZE," +
                " A.IDUSERCREATEDBY, U.SURNAME || ' ' || U.FIRSTNAME CREATEDBY, A.CREATEDAT, A.FLAG," +
                " A.IDLIST IDUSDOCTYPE, L.NAME USDOCTYPE, DECODE(A.CONTENTLENGTH, 0, 'Ano', 'Ne') OTHERCHANNEL," +
                " DECODE((SELECT COUNT(1) FROM ID_ANAMAINUSDOC M WHERE A.IDDOCUMENT = M.IDDOCUMENT AND A.IDATTACHMENT = M.IDUSDOC AND @NOW BETWEEN M.VALIDFROM AND M.VALIDTO), 1, 'Y', 'N') MAIN," +
                " A.IDPARTNER, A.IDAPPROVALPROCEDURE, A.ORDERNUM," +
                " DECODE(A.IDPARTNER, NULL, NULL, DECODE(P.IDPARTNERTYPE, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')',"+
                        " 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')'),"+
                        " P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')')) PARTNER, A.IDFILESTORE"+
                " FROM RM_ATTACHMENT A LEFT OUTER JOIN RM_LIST L ON (A.IDLIST = L.IDLIST) LEFT OUTER JOIN RM_USER U ON (U.IDUSER = A.IDUSERCREATEDBY)"+
                " LEFT OUTER JOIN RM_PARTNER P ON (P.IDPARTNER = A.IDPARTNER)" +
                " WHERE A.IDDOCUMENT = @IDDOC AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO ORDER BY A.ORDERNUM";

            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddLong("IDDOC", aIdDocument);
            pc.AddDateTime("NOW", DateTime.Now);

            System.Data.DataTable dtbData = new System.Data.DataTable();
            aDb.FillDataTable(dtbData, sSql, pc);

            return dtbData;
        }
        /// <summary>
        /// Same columns and rules as the overload above, but limited to one approval procedure, so
        /// attachments with no IDAPPROVALPROCEDURE never appear here.
        /// </summary>
        public static DataTable GetDocumentUSDocs(DBLib aDb, long aIdDocument, long aIdApprovalProcedure)
        {
            string sSql =
                "SELECT A.IDDOCUMENT, A.IDATTACHMENT IDUSDOC, A.CODE, A.NAME, A.NOTE, A.ORIGINALFILENAME FILENAME," +
                " A.SERVERFILENAME IDSTEPCREATEDAT, A.IDREQSTANDPOINT, A.CONTENTTYPE MIMETYPE, A.CONTENTLENGTH FILESIZE," +
                " A.IDUSERCREATEDBY, U.SURNAME || ' ' || U.FIRSTNAME CREATEDBY, A.CREATEDAT, A.FLAG," +
                " A.IDLIST IDUSDOCTYPE, L.NAME USDOCTYPE, DECODE(A.CONTENTLENGTH, 0, 'Ano', 'Ne') OTHERCHANNEL," +
                " DECODE((SELECT COUNT(1) FROM ID_ANAMAINUSDOC M WHERE A.IDDOCUMENT = M.IDDOCUMENT AND A.IDATTACHMENT = M.IDUSDOC AND @NOW BETWEEN M.VALIDFROM AND M.VALIDTO), 1, 'Y', 'N') MAIN," +
                " A.IDPARTNER, A.IDAPPROVALPROCEDURE, A.ORDERNUM," +
                " DECODE(A.IDPARTNER, NULL, NULL, DECODE(P.IDPARTNERTYPE, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')'," +
                        " 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')')," +
                        " P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')')) PARTNER, A.IDFILESTORE" +
                " FROM RM_ATTACHMENT A LEFT OUTER JOIN RM_LIST L ON (A.IDLIST = L.IDLIST) LEFT OUTER JOIN RM_USER U ON (U.IDUSER = A.IDUSERCREATEDBY)" +
                " LEFT OUTER JOIN RM_PARTNER P ON (P.IDPARTNER = A.IDPARTNER)" +
                " WHERE A.IDDOCUMENT = @IDDOC AND A.IDAPPROVALPROCEDURE = @IDAP AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO ORDER BY A.ORDERNUM";

            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddLong("IDDOC", aIdDocument);
            pc.AddLong("IDAP", aIdApprovalProcedure);
            pc.AddDateTime("NOW", DateTime.Now);

            System.Data.DataTable dtbData = new System.Data.DataTable();
            aDb.FillDataTable(dtbData, sSql, pc);

            return dtbData;
        }

        /// <summary>
        /// Vymeni poradova cisla
        /// </summary>
        public static void InterchangeOrdernum(DBLib aDb, long aIdUSDoc1, long aIdUSDoc2)
        {
            // cteni puvodni hodnoty
            string sSql = "SELECT ORDERNUM FROM RM_ATTACHMENT WHERE IDATTACHMENT = @ID1";
            // The first order number is read before anything changes, because the next UPDATE
            // overwrites it. With order numbers 3 and 7, the first attachment takes 7 from the
            // subquery and the second then receives the saved 3.
            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddLong("ID1", aIdUSDoc1);
            long ordernumUSDoc1 = aDb.GetLongResult(sSql,pc);

            sSql = "UPDATE RM_ATTACHMENT SET ORDERNUM = (SELECT ORDERNUM FROM RM_ATTACHMENT WHERE IDATTACHMENT = @ID2) WHERE IDATTACHMENT = @ID1";
            pc = new ParameterCollection(aDb);
            pc.AddLong("ID1", aIdUSDoc1);
            pc.AddLong("ID2", aIdUSDoc2);
            aDb.ExecuteNonQuery(sSql, pc);

            sSql = "UPDATE RM_ATTACHMENT SET ORDERNUM = @TMP WHERE IDATTACHMENT = @ID2";
            pc = new ParameterCollection(aDb);
            pc.AddLong("TMP", ordernumUSDoc1);
            pc.AddLong("ID2", aIdUSDoc2);
            aDb.ExecuteNonQuery(sSql, pc);
        }
        #endregion

    }
}
