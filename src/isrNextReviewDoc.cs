/*
 * Loads, edits and saves a next-review document: a base document plus one extension row in
 * RM_DOCUMENTEX that holds rating, review frequency, CRS and CNB choices. It also offers static
 * helpers that read and write per-partner and per-GCC review items in RM_DOCUMENTITEM and
 * RM_DOCUMENTITEMEX. An instance keeps the extension in a one-row typed dataset: the constructors
 * either create that row or fill it through Load, the properties read and write it and set
 * mIsChanged, and Save writes the base document and then the extension inside one transaction.
 * CheckGroupReviewFrequency pushes the in-memory review frequency onto a related next-review
 * document. The static members need only a DBLib and no instance.
 */
using JamesBase;
using cz.belletix.db;
using System;
using System.Data;
using System.Linq;
using RB.Isor.Common.Lists;
using cz.belletix.ISRCorporateBase.TypedDataSets;

namespace cz.belletix.ISRCorporateBase
{
    /// <summary>
    /// Extends isrDocument, whose DR row and Load/Save handle the common document record; this
    /// class adds the RM_DOCUMENTEX columns and the review-item helpers.
    /// </summary>
    public class isrNextReviewDoc: isrDocument
    {
        /// <summary>
        /// Typed dataset holding the extension row; it is replaced, not refilled, by createNewDsRow
        /// and by each Load, so earlier references to its row go stale.
        /// </summary>
        protected tdsIsrNextReviewDoc mNRD_DS;
        /// <summary>
        /// Language code passed to list lookups in CRS and CNB; the constructor that takes a user
        /// id leaves it unset, so those lookups then get null.
        /// </summary>
        private string mLanguage;
        /// <summary>
        /// Every property reads and writes row 0 of the table. If Load found no RM_DOCUMENTEX row
        /// for the document, the table is empty and indexing row 0 throws, so any property access
        /// fails until a row exists.
        /// </summary>
        protected tdsIsrNextReviewDoc.tblIsrNextReviewDocRow mNRD_DR
        {
            get
            {
                return mNRD_DS.tblIsrNextReviewDoc[0];
            }
        }

        /// <summary>
        /// Each setter ORs into mIsChanged, so the flag stays true once any change is seen and is
        /// never cleared here; assigning an equal value leaves it as it was.
        /// </summary>
        public string RatingType
        {
            get { return mNRD_DR.RATINGTYPE; }
            set
            {
                this.mIsChanged = this.mIsChanged || (value != mNRD_DR.RATINGTYPE);
                mNRD_DR.RATINGTYPE = value;
            }
        }
        public long IdRatingCustomer
        {
            get { return mNRD_DR.IDRATINGCUSTOMER; }
            set
            {
                this.mIsChanged = this.mIsChanged || (value != mNRD_DR.IDRATINGCUSTOMER);
                mNRD_DR.IDRATINGCUSTOMER = value;
            }
        }
        /// <summary>
        /// Read-only rating names come from the joins in Load; they are not refreshed when the
        /// matching id property changes, so after setting IdRatingCustomer this still shows the
        /// loaded name until the next Load.
        /// </summary>
        public string RatingCustomer
        {
            get { return mNRD_DR.RATINGCUSTOMER; }
        }
        public long IdRatingCollateral
        {
            get { return mNRD_DR.IDRATINGCOLLATERAL; }
            set
            {
                this.mIsChanged = this.mIsChanged || (value != mNRD_DR.IDRATINGCOLLATERAL);
                mNRD_DR.IDRATINGCOLLATERAL = value;
            }
        }
        public string RatingCollateral
        {
            get { return mNRD_DR.RATINGCOLLATERAL; }
        }

        public long IdRatingOverall
        {
            get { return mNRD_DR.IDRATINGOVERALL; }
            set
            {
                this.mIsChanged = this.mIsChanged || (value != mNRD_DR.IDRATINGOVERALL);
                mNRD_DR.IDRATINGOVERALL = value;
            }
        }
        public string RatingOverall
        {
            get { return mNRD_DR.RATINGOVERALL; }
        }
        public long IdReviewFrequency
        {
            get { return mNRD_DR.IDREVIEWFREQUENCY; }
            set
            {
                this.mIsChanged = this.mIsChanged || (value != mNRD_DR.IDREVIEWFREQUENCY);
                mNRD_DR.IDREVIEWFREQUENCY = value;
            }
        }

        public string MisRatingType
        {
            get { return mNRD_DR.MISRATINGTYPE; }
            set
            {
                this.mIsChanged = this.mIsChanged || (value != mNRD_DR.MISRATINGTYPE);
                mNRD_DR.MISRATINGTYPE = value;
            }
        }
        public long IdMISRatingCustomer
        {
            get { return mNRD_DR.IDMISRATINGCUSTOMER; }
            set
            {
                this.mIsChanged = this.mIsChanged || (value != mNRD_DR.IDMISRATINGCUSTOMER);
                mNRD_DR.IDMISRATINGCUSTOMER = value;
            }
        }
        public string MISRatingCustomer
        {
            get { return mNRD_DR.MISRATINGCUSTOMER; }
        }
        public long IdMISRatingCollateral
        {
            get { return mNRD_DR.IDMISRATINGCOLLATERAL; }
            set
            {
                this.mIsChanged = this.mIsChanged || (value != mNRD_DR.IDMISRATINGCOLLATERAL);
                mNRD_DR.IDMISRATINGCOLLATERAL = value;
            }
        }
        public string MISRatingCollateral
        {
            get { return mNRD_DR.MISRATINGCOLLATERAL; }
        }

        /// <summary>
        /// Stored as "Y"/"N" in MANUALLYMODIFIED. Any stored value other than "Y", including an
        /// empty one, reads as false, and the setter always writes "Y" or "N" back.
        /// </summary>
        public bool ManuallyModified
        {
            get { return (mNRD_DR.MANUALLYMODIFIED == "Y"); }
            set
            {
                // Compares against the decoded bool, so a stored "" flipped to false does not
                // count as a change, though the column is rewritten as "N".
                this.mIsChanged = this.mIsChanged || (value != (mNRD_DR.MANUALLYMODIFIED == "Y"));
                mNRD_DR.MANUALLYMODIFIED = (value == true) ? "Y" : "N";
            }
        }

        public long IdCRS
        {
            get { return mNRD_DR.IDCRS; }
            set
            {
                this.mIsChanged = this.mIsChanged || (value != mNRD_DR.IDCRS);
                mNRD_DR.IDCRS = value;
            }
        }
        /// <summary>
        /// Looked up on every read from the C_NRD_CRS list by IdCRS in mLanguage; nothing is
        /// cached, so each access goes to DB.
        /// </summary>
        public string CRS
        {
            get { return Lib.GetListItemName(DB, "C_NRD_CRS", IdCRS, mLanguage); }
        }

        public long IdCNB
        {
            get { return mNRD_DR.IDCNB; }
            set
            {
                this.mIsChanged = this.mIsChanged || (value != mNRD_DR.IDCNB);
                mNRD_DR.IDCNB = value;
            }
        }
        public string CNB
        {
            get { return Lib.GetListItemName(DB, "C_NRD_CNB", IdCNB, mLanguage); }
        }

        /// <summary>
        /// New-document constructor: builds an empty extension row instead of reading the database,
        /// so properties work before the first Save.
        /// </summary>
        public isrNextReviewDoc(DBLib aDb, string aLanguage) : base(aDb) 
        {
            this.mLanguage = aLanguage;
            createNewDsRow();
        }

        /// <summary>
        /// Existing-document constructor: Load(aId) loads both the base document and the extension
        /// row.
        /// </summary>
        public isrNextReviewDoc(DBLib aDb, long aId, string aLanguage) : base(aDb, aId)
        {
            this.mLanguage = aLanguage;
            Load(aId);
        }
        /// <summary>
        /// Loads through the user-aware base Load; mLanguage is not set on this path.
        /// </summary>
        public isrNextReviewDoc(DBLib aDb, long aId, long aIdUser) : base(aDb, aId) 
        {
            Load(aId, aIdUser); 
        }
        /// <summary>
        /// Calls the base first so DR exists before ISSUED and NAME are set on it, then replaces
        /// mNRD_DS with a fresh dataset holding one new row. ReplaceDBNulls runs last, over the
        /// added row, before any property reads it.
        /// </summary>
        protected override void createNewDsRow()
        {
            base.createNewDsRow();
            DR.ISSUED = DateTime.Now;
            DR.NAME = "Next Review Date";

            mNRD_DS = new tdsIsrNextReviewDoc();
            tdsIsrNextReviewDoc.tblIsrNextReviewDocRow lRow = mNRD_DS.tblIsrNextReviewDoc.NewtblIsrNextReviewDocRow();
            mNRD_DS.tblIsrNextReviewDoc.AddtblIsrNextReviewDocRow(lRow);

            jmsObject.ReplaceDBNulls(mNRD_DS);
        }
        /// <summary>
        /// The base load runs with the user id; the extension is then loaded with aLoadBase false
        /// so the base record is not read a second time. The &amp;&amp; means the extension is
        /// skipped when the base load fails.
        /// </summary>
        public bool Load(long aId, long aIdUser)
        {
            bool lRet = base.Load(aId, aIdUser);
            return lRet && this.Load(aId, false);
          
        }
        public bool Load(long aId)
        {
            return this.Load(aId, true);
        }

        /// <summary>
        /// Loads the base record when asked, then refills the extension from RM_DOCUMENTEX joined
        /// to RM_RATINGWORLD for the five rating names. It returns true whenever the base part
        /// succeeded, even if the query returns no row; that empty case only shows up when mNRD_DR
        /// is touched.
        /// </summary>
        private bool Load(long aId, bool aLoadBase)
        {
            bool isLoaded = true;
            if (aLoadBase)
            {
                isLoaded = base.Load(aId);
            }
            if (isLoaded)
            {

                // Column aliases must match the typed table's column names, because FillDataTable
                // fills tblIsrNextReviewDoc by them; left outer joins keep the row when a rating
                // id has no match, leaving that name empty.
                mSqlString = "SELECT D.CORPSME RATINGTYPE, D.IDRATWRLDCUST IDRATINGCUSTOMER, RCU.NAME RATINGCUSTOMER,\r\n" +
					"\t\t\t\t\t\t\t\t\t\t\tD.IDRATWRLDCOLL IDRATINGCOLLATERAL, RCO.NAME RATINGCOLLATERAL, D.IDRATWRLDOVER IDRATINGOVERALL,\r\n" +
					"\t\t\t\t\t\t\t\t\t\t\tROV.NAME RATINGOVERALL, D.IDMONITORINGFREQ IDREVIEWFREQUENCY, D.MISCORPSME MISRATINGTYPE,\r\n" + 
					"\t\t\t\t\t\t\t\t\t\t\tD.IDMISRATINGCUST IDMISRATINGCUSTOMER, MRCU.NAME MISRATINGCUSTOMER,\r\n" +
					"\t\t\t\t\t\t\t\t\t\t\tD.IDMISRATINGCOLL IDMISRATINGCOLLATERAL, MRCO.NAME MISRATINGCOLLATERAL, D.MODIFIEDRATING MANUALLYMODIFIED,\r\n" +
					"\t\t\t\t\t\t\t\t\t\t\tD.IDCRS, D.IDCNB\r\n" +
					"\t\t\t\t\t\t\t\t\t\t\tFROM RM_DOCUMENTEX D\r\n" +
					"\t\t\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN RM_RATINGWORLD RCU ON (D.IDRATWRLDCUST = RCU.IDRATINGWORLD)\r\n" +
					"\t\t\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN RM_RATINGWORLD RCO ON (D.IDRATWRLDCOLL = RCO.IDRATINGWORLD)\r\n" +
					"\t\t\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN RM_RATINGWORLD ROV ON (D.IDRATWRLDOVER = ROV.IDRATINGWORLD)\r\n" +
					"\t\t\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN RM_RATINGWORLD MRCU ON (D.IDMISRATINGCUST = MRCU.IDRATINGWORLD)\r\n" +
					"\t\t\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN RM_RATINGWORLD MRCO ON (D.IDMISRATINGCOLL = MRCO.IDRATINGWORLD)\r\n" +
					"\t\t\t\t\t\t\t\t\t\t\tWHERE D.IDDOCUMENT = @ID";

                ParameterCollection p = new ParameterCollection(DB);
                p.AddLong("ID", aId);

                // A new dataset is created on each load so rows from a previous load of another id
                // never mix in.
                mNRD_DS = new tdsIsrNextReviewDoc();
                DB.FillDataTable(mNRD_DS.tblIsrNextReviewDoc, mSqlString, p);

                // Runs before any property reads the filled row, so typed getters never meet a
                // column still holding DBNull after this step.
                jmsObject.ReplaceDBNulls(mNRD_DS);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shortcut that forces aSaveAlways to true for the base save.
        /// </summary>
        public long Save(long aIdUser, string aUserName)
        {
            return this.Save(true, aIdUser, aUserName);
        }
        /// <summary>
        /// Saves the base document first; its returned id (lRet) keys the extension row. Only a
        /// positive id leads to writing RM_DOCUMENTEX, yet the transaction is still committed for
        /// zero or negative results. Any exception rolls back and returns an error code instead of
        /// throwing.
        /// </summary>
        public long Save(bool aSaveAlways, long aIdUser, string aUserName)
        {
            long lRet;
            ParameterCollection p;
            // start records what BeginTransaction returned; only when it is true does this method
            // commit, so a transaction opened by a caller is left for that caller to commit.
            bool start = DB.BeginTransaction();
            try
            {
                lRet = base.Save(this.DocumentStateCode, aIdUser, aUserName, aSaveAlways);
                if (lRet > 0)
                {
                    // Counting rows for the id picks between INSERT and UPDATE, so the extension
                    // row is created on the first save and overwritten on later ones.
                    mSqlString = "SELECT COUNT(1) FROM RM_DOCUMENTEX WHERE IDDOCUMENT = @ID";
                    p = new ParameterCollection(DB);
                    p.AddLong("ID", lRet);
                    long count = DB.GetLongResult(mSqlString, p);

                    if (count == 0)
                    {
                        mSqlString = "INSERT INTO RM_DOCUMENTEX (IDDOCUMENT, CORPSME, IDRATWRLDCUST, IDRATWRLDCOLL, IDRATWRLDOVER,\r\n" +
									"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tIDMONITORINGFREQ, MISCORPSME, IDMISRATINGCUST, IDMISRATINGCOLL, MODIFIEDRATING, IDCRS, IDCNB) \r\n" +
									"\t\t\t\t\t\t\t\t\t\t\t\t\tVALUES (@ID, @RATTYPE, @RATCUST, @RATCOLL, @RATOVER, @REWFREQ, @MISTYPE, @MISCUST, @MISCOLL, @MODIF, @CRS, @CNB)";
                    }
                    else
                    {
                        mSqlString = "UPDATE RM_DOCUMENTEX SET CORPSME = @RATTYPE, IDRATWRLDCUST = @RATCUST,\r\n" +
									"\t\t\t\t\t\t\t\t\t\t\t\t\tIDRATWRLDCOLL = @RATCOLL, IDRATWRLDOVER = @RATOVER, IDMONITORINGFREQ = @REWFREQ,\r\n" +
									"\t\t\t\t\t\t\t\t\t\t\t\t\tMISCORPSME = @MISTYPE, IDMISRATINGCUST = @MISCUST, IDMISRATINGCOLL = @MISCOLL,\r\n" +
									"\t\t\t\t\t\t\t\t\t\t\t\t\tMODIFIEDRATING = @MODIF, IDCRS = @CRS, IDCNB = @CNB WHERE IDDOCUMENT = @ID";
                    }

                    // One parameter set serves both statements because INSERT and UPDATE use the
                    // same parameter names; ManuallyModified is turned back into "Y"/"N" for the
                    // column.
                    p = new ParameterCollection(DB);
                    p.AddLong("ID", lRet);
                    p.AddString("RATTYPE", this.RatingType);
                    p.AddLong("RATCOLL", this.IdRatingCollateral);
                    p.AddLong("RATCUST", this.IdRatingCustomer);

                    p.AddLong("RATOVER", this.IdRatingOverall);
                    p.AddLong("REWFREQ", this.IdReviewFrequency);
                    p.AddString("MISTYPE", this.MisRatingType);
                    p.AddLong("MISCUST", this.IdMISRatingCustomer);

                    p.AddLong("MISCOLL", this.IdMISRatingCollateral);
                    p.AddString("MODIF", this.ManuallyModified? "Y" : "N");
                    p.AddLong("CRS", this.IdCRS);
                    p.AddLong("CNB", this.IdCNB);

                    DB.ExecuteNonQuery(mSqlString, p);
                }
                if (start) DB.CommitTransaction();
                return lRet;
            }
            catch (Exception ex)
            {
                // The rollback runs whether or not this call began the transaction; a failing
                // rollback is swallowed so the original exception is the one recorded in
                // mLastError.
                try { DB.RollbackTransaction(); }
                catch { }

                mLastError = ex;
                // A jmsException supplies its own RetId; any other exception maps to -1001. Either
                // way callers must check the sign of the result, since nothing is thrown.
                return (ex is jmsException) ? ((jmsException)ex).RetId : -1001;
            }
        }

        /// <summary>
        /// Aligns the review frequency of a related next-review document (type C_NRD/001, not
        /// CANCELED) with this document's in-memory IDREVIEWFREQUENCY, so unsaved edits count. It
        /// writes only RM_DOCUMENTEX of that other document and swallows every exception, so a
        /// failure leaves data unchanged without any signal.
        /// </summary>
        public void CheckGroupReviewFrequency()
        {
            // Frequencies below 0 or above 5 end the method with no query.
            if(mNRD_DR.IDREVIEWFREQUENCY < 0
                || mNRD_DR.IDREVIEWFREQUENCY > 5)
            {
                return;
            }

            ParameterCollection p;
            DataTable docPath = new DataTable();

            // Starts from the approval procedure whose folder holds this document, follows
            // RM_APFRELATIONSHIP to the linked procedure (IDAPPROVALPROCEDURE1), and lists the
            // non-cancelled C_NRD/001 documents in that procedure's folder with their frequency
            // and modified flag.
            mSqlString = @"SELECT AR.IDAPPROVALPROCEDURE1, DOC.IDDOCUMENT,
										DEX.IDMONITORINGFREQ, DEX.MODIFIEDRATING
										FROM RM_APPROVALPROCEDURE A
										JOIN RM_DOCINFOLDER D ON (D.IDFOLDER = A.IDFOLDER AND D.IDDOCUMENT = @IDDOC)
										JOIN RM_APFRELATIONSHIP AR ON (AR.IDAPPROVALPROCEDURE2 = A.IDAPPROVALPROCEDURE)
										JOIN RM_APPROVALPROCEDURE AX ON (AX.IDAPPROVALPROCEDURE = AR.IDAPPROVALPROCEDURE1)
										JOIN RM_DOCINFOLDER DX ON (DX.IDFOLDER = AX.IDFOLDER)
										JOIN RM_DOCUMENT DOC ON (DX.IDDOCUMENT = DOC.IDDOCUMENT)
										JOIN RM_DOCUMENTSTATETYPE DST ON (DST.IDDOCUMENTSTATETYPE = DOC.IDDOCUMENTSTATETYPE AND DST.CODE <> 'CANCELED')
										JOIN RM_DOCUMENTTYPE DT ON (DT.IDDOCUMENTTYPE = DOC.IDDOCUMENTTYPE AND DT.CODE = 'C_NRD/001')
										JOIN RM_DOCUMENTEX DEX ON (DOC.IDDOCUMENT = DEX.IDDOCUMENT)";
            p = new ParameterCollection(DB);
            p.AddLong("IdDoc", this.DR.IDDOCUMENT);
            DB.FillDataTable(docPath, mSqlString, p);

            // The defaults apply whenever conversion fails. Example: if the first row's
            // IDMONITORINGFREQ is DBNull, Convert.ToInt64 throws, docFreq stays long.MaxValue and
            // modifiedRating stays "N". The update branch then runs, because MaxValue is greater
            // than any frequency in 0..5.
            long appProject = long.MinValue;
            long docFreq = long.MaxValue;
            string modifiedRating = "N";
            long thisDocument = long.MinValue;
            if (docPath.Rows.Count > 0)
            {
                // Only the first returned row is used; conversions stop at the first failure, so
                // later fields keep their defaults while earlier ones are already set.
                try
                {
                    appProject = Convert.ToInt64(docPath.Rows[0]["IDAPPROVALPROCEDURE1"]);
                    thisDocument = Convert.ToInt64(docPath.Rows[0]["IDDOCUMENT"]);
                    docFreq = Convert.ToInt64(docPath.Rows[0]["IDMONITORINGFREQ"]);
                    modifiedRating = Convert.ToString(docPath.Rows[0]["MODIFIEDRATING"]);
                }
                catch { }
            }
            else
            {
                // No related document means there is nothing to align.
                return;
            }

            try
            {
                // A related document marked as manually modified keeps its frequency unless that
                // frequency is greater than this one.
                if(docFreq <= mNRD_DR.IDREVIEWFREQUENCY && modifiedRating == "Y")
                {
                    return;
                }

                // Example: related frequency 4, this frequency 2, so the related document is set
                // to 2 and its manual flag is cleared to "N".
                if(docFreq > mNRD_DR.IDREVIEWFREQUENCY)
                {
                    mSqlString = "UPDATE RM_DOCUMENTEX SET MODIFIEDRATING = 'N', IDMONITORINGFREQ = @IDGRF WHERE IDDOCUMENT = @IDDOC";
                    p = new ParameterCollection(this.DB);
                    p.AddLong("IDGRF", this.mNRD_DR.IDREVIEWFREQUENCY);
                    p.AddLong("IDDOC", thisDocument);
                    DB.ExecuteNonQuery(mSqlString, p);
                }
                else
                {
                    // Takes the smallest frequency in the range 1..4 over the non-cancelled
                    // C_NRD/001 documents of procedures tied to appProject by an ESSK_CLIENT
                    // relationship valid now. NVL gives 4 when none qualify.
                    mSqlString = @"SELECT NVL(MIN(DEX.IDMONITORINGFREQ), 4) AS MINRFR
													FROM RM_DOCINFOLDER DIF
													JOIN (SELECT DIFX.IDDOCUMENT FROM RM_DOCINFOLDER DIFX
																JOIN RM_APPROVALPROCEDURE AP ON (DIFX.IDFOLDER = AP.IDFOLDER)
																JOIN RM_APFRELATIONSHIP APREL ON (APREL.IDAPPROVALPROCEDURE2 = AP.IDAPPROVALPROCEDURE)
																JOIN RM_DOCUMENT DOC ON (DIFX.IDDOCUMENT = DOC.IDDOCUMENT)
																JOIN RM_DOCUMENTSTATETYPE DST ON (DOC.IDDOCUMENTSTATETYPE = DST.IDDOCUMENTSTATETYPE AND DST.CODE <> 'CANCELED')
																WHERE APREL.IDAPPROVALPROCEDURE1 = @IDAPPPR 
																AND APREL.IDAPRELATIONSHIPTYPE = (SELECT IDAPRELATIONSHIPTYPE FROM RM_APRELATIONSHIPTYPE WHERE CODE = 'ESSK_CLIENT')
																AND @NOW BETWEEN APREL.VALIDFROM AND APREL.VALIDTO
																AND DOC.IDDOCUMENTTYPE = (SELECT IDDOCUMENTTYPE FROM RM_DOCUMENTTYPE WHERE CODE='C_NRD/001')
																) AUX ON(DIF.IDDOCUMENT = AUX.IDDOCUMENT)
													JOIN RM_DOCUMENTEX DEX ON (DEX.IDDOCUMENT = DIF.IDDOCUMENT)
													AND DEX.IDMONITORINGFREQ IS NOT NULL
													AND DEX.IDMONITORINGFREQ BETWEEN 1 AND 4";
                    p = new ParameterCollection(DB);
                    p.AddLong("IdAppPr", appProject);
                    p.AddDateTime("NOW", DateTime.Now);

                    long minFreq = DB.GetLongResult(mSqlString, p);

                    // Reached only when docFreq is not greater than this frequency and the flag is
                    // not "Y". Example: related frequency 2, this frequency 3, member minimum 3,
                    // so 2 < 3 and the related document becomes 3. With no qualifying members the
                    // minimum is 4 and the related document becomes 4.
                    if(docFreq < minFreq && modifiedRating != "Y")
                    {
                        mSqlString = "UPDATE RM_DOCUMENTEX DEX SET DEX.MODIFIEDRATING = 'N', DEX.IDMONITORINGFREQ = @IDGRF WHERE DEX.IDDOCUMENT = @IDDOC";
                        p = new ParameterCollection(DB);
                        p.AddLong("IDGRF", minFreq);
                        p.AddLong("IDDOC", thisDocument);
                        DB.ExecuteNonQuery(mSqlString, p);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first review row for one partner on a document, or null when none exists.
        /// "CZ" selects the NAME column of the RM_LIST lookups and any other language selects
        /// NAMEENG; only these two fixed names are formatted into the SQL, while segment and rating
        /// names always come from NAME.
        /// </summary>
        public static DataRow GetClientReview(DBLib aDb, long aIdDocument, long aIdPartner, string aLanguage)
        {
            string nameField = (aLanguage=="CZ" ? "NAME" : "NAMEENG");
            string sqlString = string.Format(
				"SELECT DIEX.IDRATINGSEGMENT, RS.NAME AS RATINGSEGMENT, DIEX.IDRATINGCUST AS IDRATINGCUSTOMER, RCUS.NAME AS RATINGCUSTOMER,\r\n" +
					"\t\t\t\t\t\t\t\t\tDIEX.RATINGDATE, TRUNC(DIEX.RATINGREV_WCV, 2) AS RATINGREV_WCV, DIEX.IDRATINGFF, RFF.{0} RATINGFF, P.FIN_INST AS FF,\r\n" +
					"\t\t\t\t\t\t\t\t\tDIEX.IDCRS, CRS.{0} CRS, DIEX.IDCNB, CNB.{0} CNB, DIEX.IDMONITORINGFREQ, FREQ.{0} MONITORINGFREQ,\r\n" +
					"\t\t\t\t\t\t\t\t\tDIEX.DRNQUESTION1 QUESTION1, DIEX.DRNQUESTION2 QUESTION2, DIEX.DRNQUESTION3 QUESTION3, DIEX.DRNQUESTIONCOMMENT QUESTIONCOMMENT, CRS.NOTE CRSNOTE\r\n" +
					"\t\t\t\t\t\t\t\t\tFROM RM_DOCUMENTITEM DI \r\n" +
					"\t\t\t\t\t\t\t\t\tJOIN RM_DOCUMENTITEMEX DIEX ON (DIEX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)\r\n" +
					"\t\t\t\t\t\t\t\t\tJOIN RM_PARTNER P ON P.IDPARTNER = DIEX.IDPARTNER\r\n" +
					"\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN RM_RATINGSEGMENT RS ON (DIEX.IDRATINGSEGMENT = RS.IDRATINGSEGMENT)\r\n" +
					"\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN RM_RATINGWORLD RCUS ON(RCUS.IDRATINGWORLD = DIEX.IDRATINGCUST)\r\n" +
					"\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN RM_RATINGWORLD RCOL ON(RCOL.IDRATINGWORLD = DIEX.IDRATINGCOLL)\r\n" +
					"\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN RM_LIST CRS ON(CRS.IDLIST = DIEX.IDCRS)\r\n" +
					"\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN RM_LIST CNB ON(CNB.IDLIST = DIEX.IDCNB)\r\n" +
					"\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN RM_LIST FREQ ON(FREQ.IDLIST = DIEX.IDMONITORINGFREQ)\r\n" +
					"\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN RM_LIST RFF ON(RFF.IDLIST = DIEX.IDRATINGFF)\r\n" +
					"\t\t\t\t\t\t\t\t\tWHERE DI.IDDOCUMENT = @IDDOC AND DIEX.IDPARTNER = @IDP", nameField);
            ParameterCollection p = new ParameterCollection(aDb);
            p.AddLong("IDDOC", aIdDocument);
            p.AddLong("IDP", aIdPartner);
            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sqlString, p);
            if(dt.Rows.Count > 0)
            {
                return dt.Rows[0];
            }
            return null;
        }
        /// <summary>
        /// Returns the partner's customer rating id on the document; any exception, including one
        /// from GetLongResult, becomes null.
        /// </summary>
        public static long? GetPartnerRating(DBLib aDb, long aIdDocument, long aId)
        {
            try
            {
                string sqlString = @"SELECT DIEX.IDRATINGCUST
									FROM RM_DOCUMENTITEM DI 
									JOIN RM_DOCUMENTITEMEX DIEX ON (DIEX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
									WHERE DI.IDDOCUMENT = @IDDOC AND DIEX.IDPARTNER = @ID";
                ParameterCollection p = new ParameterCollection(aDb);
                p.AddLong("IDDOC", aIdDocument);
                p.AddLong("ID", aId);

                return aDb.GetLongResult(sqlString, p);
            }
            catch(Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Oracle || joins segment and rating names with a space; a missing name is treated as
        /// empty, so a partner with only a rating yields a leading space. Exceptions become null.
        /// </summary>
        public static string GetPartnerRatingDisplay(DBLib aDb, long aIdDocument, long aId)
        {
            try
            {
                string sqlString = @"SELECT RS.NAME || ' ' || RCUS.NAME AS RATING
									FROM RM_DOCUMENTITEM DI 
									JOIN RM_DOCUMENTITEMEX DIEX ON DIEX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
									LEFT OUTER JOIN RM_RATINGSEGMENT RS ON DIEX.IDRATINGSEGMENT = RS.IDRATINGSEGMENT
									LEFT OUTER JOIN RM_RATINGWORLD RCUS ON RCUS.IDRATINGWORLD = DIEX.IDRATINGCUST
									WHERE DI.IDDOCUMENT = @IDDOC AND DIEX.IDPARTNER = @ID";
                ParameterCollection p = new ParameterCollection(aDb);
                p.AddLong("IDDOC", aIdDocument);
                p.AddLong("ID", aId);

                return aDb.GetResult(sqlString, p);
            }
            catch(Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Same row lookup as GetClientReview but keyed by IDGCC instead of IDPARTNER, with fewer
        /// columns; null when no row matches.
        /// </summary>
        public static DataRow GetGccReview(DBLib aDb, long aIdDocument, long aId)
        {
            string sqlString = @"SELECT DIEX.IDRATINGSEGMENT, RS.NAME AS RATINGSEGMENT, DIEX.IDRATINGCUST AS IDRATINGCUSTOMER, RCUS.NAME AS RATINGCUSTOMER, DIEX.RATINGDATE
								FROM RM_DOCUMENTITEM DI JOIN RM_DOCUMENTITEMEX DIEX ON (DIEX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
								LEFT OUTER JOIN RM_RATINGSEGMENT RS ON (DIEX.IDRATINGSEGMENT = RS.IDRATINGSEGMENT)
								LEFT OUTER JOIN RM_RATINGWORLD RCUS ON(RCUS.IDRATINGWORLD = DIEX.IDRATINGCUST)
								WHERE DI.IDDOCUMENT = @IDDOC AND DIEX.IDGCC = @ID";
            ParameterCollection p = new ParameterCollection(aDb);
            p.AddLong("IDDOC", aIdDocument);
            p.AddLong("ID", aId);
            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sqlString, p);
            if(dt.Rows.Count > 0)
            {
                return dt.Rows[0];
            }
            return null;
        }
        /// <summary>
        /// Counts every item of the document that has a customer rating, whether it belongs to a
        /// partner or a GCC, so any single rated item makes this true.
        /// </summary>
        public static bool ExistGccRatings(DBLib aDb, long aIdDocument)
        {
            string sqlString = @"SELECT COUNT(1)
								FROM RM_DOCUMENTITEM DI 
								JOIN RM_DOCUMENTITEMEX DIEX ON (DIEX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
								WHERE DI.IDDOCUMENT = @IDDOC AND DIEX.IDRATINGCUST IS NOT NULL";
            ParameterCollection p = new ParameterCollection(aDb);
            p.AddLong("IDDOC", aIdDocument);
            return aDb.GetLongResult(sqlString, p) > 0;
        }

        /// <summary>
        /// Resolves each non-null rating id through Rating.GetRatingById and returns the id whose
        /// Name sorts last in descending order under the default string comparer. Example: names
        /// "A1", "B2" and "A3" give the id of "B2". It returns null for no rows or for any
        /// exception during lookup.
        /// </summary>
        public static long? GetWorstGccRating(DBLib aDb, long aIdDocument)
        {
            try
            {
                string sqlString = @"SELECT DIEX.IDRATINGCUST
									FROM RM_DOCUMENTITEM DI 
									JOIN RM_DOCUMENTITEMEX DIEX ON (DIEX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
									WHERE DI.IDDOCUMENT = @IDDOC AND DIEX.IDRATINGCUST IS NOT NULL";
                ParameterCollection p = new ParameterCollection(aDb);
                p.AddLong("IDDOC", aIdDocument);
                DataTable dt = new DataTable();
                aDb.FillDataTable(dt, sqlString, p);
                if(dt.Rows.Count == 0)
                {
                    return null;
                }
                var ratings = new System.Collections.Generic.List<Rating>();
                foreach(DataRow r in dt.Rows)
                {
                    ratings.Add(Rating.GetRatingById(aDb, RatingSegment.SegmentAll, Convert.ToInt64(r["IDRATINGCUST"])));
                }
                return ratings.OrderByDescending(r => r.Name).First().Id;
            }
            catch(Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Unlike the other lookups this one returns an empty string on exception, so callers
        /// cannot tell a failure from a missing name.
        /// </summary>
        public static string GetGccRatingName(DBLib aDb, long aIdDocument, long aId)
        {
            try
            {
                string sqlString = @"SELECT R.NAME
									FROM RM_DOCUMENTITEM DI 
									JOIN RM_DOCUMENTITEMEX DIEX ON (DIEX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
									LEFT JOIN RM_RATINGWORLD R ON R.IDRATINGWORLD = DIEX.IDRATINGCUST
									WHERE DI.IDDOCUMENT = @IDDOC AND DIEX.IDGCC = @ID";
                ParameterCollection p = new ParameterCollection(aDb);
                p.AddLong("IDDOC", aIdDocument);
                p.AddLong("ID", aId);

                return aDb.GetResult(sqlString, p);
            }
            catch(Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns true when no partner that needs a review lacks one. Partners come from two
        /// sources merged by UNION: financed members of the procedure's group, and partners tied by
        /// relationship type 2, valid now, to non-cancelled items of the folder's C_OLI/001
        /// document. A partner counts as missing when it has no item in the folder's C_NRD/001
        /// document or its segment is null or 0 or its customer rating is null.
        /// </summary>
        public static bool CheckClientReviews(DBLib aDb, long aIdApprovalProcedure, long aIdFolder)
        {
            string sqlString = @"SELECT COUNT(1)
								FROM (SELECT M.IDPARTNER
										FROM ID_LMGROUPMEMBER M
										JOIN ID_LMGROUP G ON (G.IDLMGROUP = M.IDLMGROUP)
										WHERE G.IDAPPROVALPROCEDURE = @IDAP AND M.FINANCED = 'Y'
										UNION
										SELECT P.IDPARTNER
										FROM ID_CORPLIMITPARTNERREL REL
										JOIN RM_DOCUMENTITEM DI ON (DI.IDDOCUMENTITEM = REL.IDDOCUMENTITEM)
										JOIN RM_DOCUMENTITEMSTATETYPE DIST ON DIST.IDDOCUMENTITEMSTATETYPE = DI.IDDOCUMENTITEMSTATETYPE
										JOIN RM_PARTNER P ON (P.IDPARTNER = REL.IDPARTNER)
										WHERE DI.IDDOCUMENT = @IDLIO AND REL.IDCORPLIMITPARTNERRELTYPE = 2 AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO
										AND DIST.CODE <> 'CANCELED') PP
								LEFT JOIN (SELECT DIEX.IDPARTNER, DIEX.IDRATINGSEGMENT, DIEX.IDRATINGCUST, DIEX.IDMONITORINGFREQ
										  FROM RM_DOCUMENTITEM DI
										  JOIN RM_DOCUMENTITEMEX DIEX ON (DIEX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
										  WHERE DI.IDDOCUMENT = @IDNRD ) NRD ON NRD.IDPARTNER = PP.IDPARTNER
								WHERE NRD.IDPARTNER IS NULL OR NRD.IDRATINGSEGMENT IS NULL OR NRD.IDRATINGSEGMENT = 0 OR NRD.IDRATINGCUST IS NULL";

            // The appended OR extends the final WHERE clause, so outside large-corporate
            // procedures a missing monitoring frequency also counts as incomplete.
            if(!isrEssApprovalFolder.IsProcedureLargeCorporate(aDb, aIdApprovalProcedure))
            {
                sqlString += " OR NRD.IDMONITORINGFREQ IS NULL";
            }

            ParameterCollection p = new ParameterCollection(aDb);
            // Both document ids are looked up from the folder by type code; the same folder
            // supplies the review document and the limit document.
            p.AddLong("IDNRD", isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_NRD/001"));
            p.AddLong("IDLIO", isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_OLI/001"));
            p.AddLong("IDAP", aIdApprovalProcedure);
            p.AddDateTime("NOW", DateTime.Now);

            return aDb.GetLongResult(sqlString, p) == 0;
        }
        /// <summary>
        /// Checks the same partner set as CheckClientReviews, but only items that already have both
        /// a segment and a customer rating; partners without them are skipped here. It returns
        /// false at the first rating that Rating.IsRatingValidInSegment rejects, and true for an
        /// empty result.
        /// </summary>
        public static bool CheckClientRatingValid(DBLib aDb, long aIdApprovalProcedure, long aIdFolder)
        {
            string sqlString = @"SELECT DIEX.IDRATINGSEGMENT, DIEX.IDRATINGCUST
								FROM RM_DOCUMENTITEM DI
								JOIN RM_DOCUMENTITEMEX DIEX ON (DIEX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
								WHERE DI.IDDOCUMENT = @IDNRD 
								AND DIEX.IDPARTNER IN (SELECT M.IDPARTNER
														FROM ID_LMGROUPMEMBER M
														JOIN ID_LMGROUP G ON (G.IDLMGROUP = M.IDLMGROUP)
														WHERE G.IDAPPROVALPROCEDURE = @IDAP AND M.FINANCED = 'Y'
														UNION
														SELECT P.IDPARTNER
														FROM ID_CORPLIMITPARTNERREL REL
														JOIN RM_DOCUMENTITEM DI ON (DI.IDDOCUMENTITEM = REL.IDDOCUMENTITEM)
														JOIN RM_DOCUMENTITEMSTATETYPE DIST ON DIST.IDDOCUMENTITEMSTATETYPE = DI.IDDOCUMENTITEMSTATETYPE
														JOIN RM_PARTNER P ON (P.IDPARTNER = REL.IDPARTNER)
														WHERE DI.IDDOCUMENT = @IDLIO AND REL.IDCORPLIMITPARTNERRELTYPE = 2 
														AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO AND DIST.CODE <> 'CANCELED')
								AND DIEX.IDRATINGSEGMENT IS NOT NULL AND DIEX.IDRATINGCUST IS NOT NULL";
            ParameterCollection p = new ParameterCollection(aDb);
            p.AddLong("IDNRD", isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_NRD/001"));
            p.AddLong("IDLIO", isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_OLI/001"));
            p.AddLong("IDAP", aIdApprovalProcedure);
            p.AddDateTime("NOW", DateTime.Now);

            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sqlString, p);

            foreach(DataRow r in dt.Rows)
            {
                if(!Rating.IsRatingValidInSegment(aDb, Convert.ToInt64(r["IDRATINGCUST"]), Convert.ToInt64(r["IDRATINGSEGMENT"]), RatingSegment.SegmentAll))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Reads IDCRS for one financed group member; the left join keeps the member even without a
        /// review item, so the result column is then null.
        /// </summary>
        public static long GetClientCRS(DBLib aDb, long aIdDocument, long aIdApprovalProcedure, long aIdPartner)
        {
            string sqlString = @"SELECT DIEX.IDCRS
								FROM  ID_LMGROUPMEMBER M
								JOIN ID_LMGROUP G ON (G.IDLMGROUP = M.IDLMGROUP)
								JOIN RM_PARTNER P ON (P.IDPARTNER = M.IDPARTNER)
								LEFT OUTER JOIN RM_DOCUMENTITEMEX DIEX ON (DIEX.IDPARTNER = P.IDPARTNER AND DIEX.IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDDOC))
								WHERE G.IDAPPROVALPROCEDURE = @IDAP AND M.FINANCED = 'Y' AND M.IDPARTNER = @IDPA";
            ParameterCollection p = new ParameterCollection(aDb);
            p.AddLong("IDDOC", aIdDocument);
            p.AddLong("IDAP", aIdApprovalProcedure);
            p.AddLong("IDPA", aIdPartner);
            return aDb.GetLongResult(sqlString, p);
        }

        /// <summary>
        /// Lists every financed member of the procedure's group with its review data for the
        /// document, left-joined so members without an item still appear with empty columns; unlike
        /// CheckClientReviews it does not add partners from the limit relationship. PARTNER uses
        /// NAME for partner types 1 and 3, looks at IDPARTNERTYPE2 the same way for type 4, and
        /// otherwise builds surname plus first name; rows are sorted by that name.
        /// </summary>
        public static DataTable GetClientReviews(DBLib aDb, long aIdDocument, long aIdApprovalProcedure, string aLanguage)
        {
            string nameField = (aLanguage == "CZ" ? "NAME" : "NAMEENG");
            string sqlString = string.Format(@"SELECT DIEX.IDPARTNER, DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNER,
													DIEX.IDRATINGSEGMENT, RS.NAME AS RATINGSEGMENT, DIEX.IDRATINGCUST AS IDRATINGCUSTOMER, RCUS.NAME AS RATINGCUSTOMER,
													DIEX.COLLATERAL AS RATINGCOLLATERAL, TRUNC(DIEX.RATINGREV_WCV, 2) AS RATINGREV_WCV, DIEX.RATINGREV_MISURS, DIEX.IDMONITORINGFREQ,
													DIEX.IDCRS, CRS.{0} CRS, DIEX.IDCNB, CNB.{0} CNB, DIEX.REVIEWDATETEXT REVIEW_DATE
													FROM  ID_LMGROUPMEMBER M
													JOIN ID_LMGROUP G ON (G.IDLMGROUP = M.IDLMGROUP)
													JOIN RM_PARTNER P ON (P.IDPARTNER = M.IDPARTNER)
													LEFT OUTER JOIN RM_DOCUMENTITEMEX DIEX ON (DIEX.IDPARTNER = P.IDPARTNER AND DIEX.IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDDOC))
													LEFT OUTER JOIN RM_RATINGSEGMENT RS ON (DIEX.IDRATINGSEGMENT = RS.IDRATINGSEGMENT)
													LEFT OUTER JOIN RM_RATINGWORLD RCUS ON(RCUS.IDRATINGWORLD = DIEX.IDRATINGCUST)
													LEFT OUTER JOIN RM_RATINGWORLD RCOL ON(RCOL.IDRATINGWORLD = DIEX.IDRATINGCOLL)
													LEFT OUTER JOIN RM_LIST CRS ON(CRS.IDLIST = DIEX.IDCRS)
													LEFT OUTER JOIN RM_LIST CNB ON(CNB.IDLIST = DIEX.IDCNB)
													WHERE G.IDAPPROVALPROCEDURE = @IDAP AND M.FINANCED = 'Y'
													ORDER BY PARTNER", nameField);

            ParameterCollection p = new ParameterCollection(aDb);
            p.AddLong("IDDOC", aIdDocument);
            p.AddLong("IDAP", aIdApprovalProcedure);

            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sqlString, p);

            return dt;
        }

        /// <summary>
        /// Writes one partner's review item, creating the item first when the document has none for
        /// that partner. Each optional value counts as present when it is not null, not DBNull and
        /// not empty text. Present values are bound; absent ones become a NULL literal when
        /// aSaveNulls is true, or their assignment is cut from the SQL when it is false, so that
        /// column keeps its stored value.
        /// </summary>
        public static void SaveClientReview(DBLib aDb, long aIdDocument, long aIdPartner, object aIdRatingType, object aIdRatingCustomer, 
            object ratingDate, object aWCV, object idRatingFF, object aIdCRS, object aIdCNB, object aIdMonitoringFreq,
            object aQuestion1, object aQuestion2, object aQuestion3, object aQuestionComment,
            long aIdUser, string aUser, bool aSaveNulls, object aReviewDateText = null)
        {
            string sqlString = @"SELECT DI.IDDOCUMENTITEM
								  FROM RM_DOCUMENTITEM DI 
								  JOIN RM_DOCUMENTITEMEX DIEX ON (DIEX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
								  WHERE DI.IDDOCUMENT = @IDDOC AND DIEX.IDPARTNER = @IDP";
            ParameterCollection p = new ParameterCollection(aDb);
            p.AddLong("IDDOC", aIdDocument);
            p.AddLong("IDP", aIdPartner);
            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sqlString, p);

            long aIdDocumentItem;
            // New items are saved through isrDocumentItem with type 100301 and state "INPROCESS",
            // and the returned id is used by the UPDATE below.
            if(dt.Rows.Count == 0)
            {
                aIdDocumentItem = new isrDocumentItem(aDb)
                {
                    IdDocument = aIdDocument,
                    IdDocumentItemType = 100301
                }
                .Save("INPROCESS", aIdUser, aUser);
            }
            else
            {
                aIdDocumentItem = Convert.ToInt64(dt.Rows[0]["IDDOCUMENTITEM"]);
            }

            // IDPARTNER = @IDP is never removed, so the SET list always keeps a first assignment
            // and every removable clause can start with ", ". Plain text Replace means no replaced
            // placeholder may be the start of another name; @ID is never replaced, which is why it
            // can begin @IDP or @IDRS.
            sqlString = @"UPDATE RM_DOCUMENTITEMEX SET IDPARTNER = @IDP, IDRATINGSEGMENT = @IDRS, IDRATINGCUST = @IDRCUST, RATINGDATE = @RDT, RATINGREV_WCV = @WCV, IDRATINGFF = @FF
							, IDCRS = @IDCRS, IDCNB = @IDCNB, IDMONITORINGFREQ = @IDMONF, DRNQUESTION1 = @QUESTION1, DRNQUESTION2 = @QUESTION2, DRNQUESTION3 = @QUESTION3
							, DRNQUESTIONCOMMENT = @QUESTIONCOMMENT, REVIEWDATETEXT = @REVDATTXT
						   WHERE IDDOCUMENTITEM = @ID";

            p = new ParameterCollection(aDb);
            p.AddLong("ID", aIdDocumentItem);
            p.AddLong("IDP", aIdPartner);
            if(aIdRatingType != null && aIdRatingType != DBNull.Value && aIdRatingType.ToString().Length > 0)
            {
                p.AddLong("IDRS", aIdRatingType);
            }
            else if(aSaveNulls)
            {
                // Replacing the placeholder with the literal NULL instead of binding a null keeps
                // the column assignment and avoids a parameter.
                sqlString = sqlString.Replace("@IDRS", "NULL");
            }
            else
            {
                // The removed text has to match the SQL exactly, spacing included, or the clause
                // stays and its placeholder is left unbound.
                sqlString = sqlString.Replace(", IDRATINGSEGMENT = @IDRS", "");
            }
            if(aIdRatingCustomer != null && aIdRatingCustomer != DBNull.Value && aIdRatingCustomer.ToString().Length > 0)
            {
                p.AddLong("IDRCUST", aIdRatingCustomer);
            }
            else if(aSaveNulls)
            {
                sqlString = sqlString.Replace("@IDRCUST", "NULL");
            }
            else
            {
                sqlString = sqlString.Replace(", IDRATINGCUST = @IDRCUST", "");
            }
            if (ratingDate != null && ratingDate != DBNull.Value && ratingDate.ToString().Length > 0)
            {
                // The rating date is bound as a string, so its format is whatever ToString of the
                // caller's value gives.
                p.AddString("RDT", ratingDate);
            }
            else if(aSaveNulls)
            {
                sqlString = sqlString.Replace("@RDT", "NULL");
            }
            else
            {
                sqlString = sqlString.Replace(", RATINGDATE = @RDT", "");
            }
            if (aWCV != null && aWCV != DBNull.Value && aWCV.ToString().Length > 0)
            {
                p.AddDouble("WCV", aWCV);
            }
            else if(aSaveNulls)
            {
                sqlString = sqlString.Replace("@WCV", "NULL");
            }
            else
            {
                sqlString = sqlString.Replace(", RATINGREV_WCV = @WCV", "");
            }
            if (idRatingFF != null && idRatingFF != DBNull.Value && idRatingFF.ToString().Length > 0)
            {
                p.AddLong("FF", idRatingFF);
            }
            else if (aSaveNulls)
            {
                sqlString = sqlString.Replace("@FF", "NULL");
            }
            else
            {
                sqlString = sqlString.Replace(", IDRATINGFF = @FF", "");
            }

			if(aIdCRS != null && aIdCRS != DBNull.Value && aIdCRS.ToString().Length > 0)
            {
                p.AddLong("IDCRS", aIdCRS);
            }
            else if(aSaveNulls)
            {
                sqlString = sqlString.Replace("@IDCRS", "NULL");
            }
            else
            {
                sqlString = sqlString.Replace(", IDCRS = @IDCRS", "");
            }
            if(aIdCNB != null && aIdCNB != DBNull.Value && aIdCNB.ToString().Length > 0)
            {
                p.AddLong("IDCNB", aIdCNB);
            }
            else if(aSaveNulls)
            {
                sqlString = sqlString.Replace("@IDCNB", "NULL");
            }
            else
            {
                sqlString = sqlString.Replace(", IDCNB = @IDCNB", "");
            }
            if(aIdMonitoringFreq != null && aIdMonitoringFreq != DBNull.Value && aIdMonitoringFreq.ToString().Length > 0)
            {
                p.AddLong("IDMONF", aIdMonitoringFreq);
            }
            else if(aSaveNulls)
            {
                sqlString = sqlString.Replace("@IDMONF", "NULL");
            }
            else
            {
                sqlString = sqlString.Replace(", IDMONITORINGFREQ = @IDMONF", "");
            }
            // Question answers also treat the literal text "NULL" as absent, so it is never stored
            // as an answer.
            if(aQuestion1 != null && aQuestion1 != DBNull.Value && aQuestion1.ToString().Length > 0 && aQuestion1.ToString()!="NULL")
            {
                p.AddString("QUESTION1", aQuestion1);
            }
            else if(aSaveNulls)
            {
                sqlString = sqlString.Replace("@QUESTION1", "NULL");
            }
            else
            {
                sqlString = sqlString.Replace(", DRNQUESTION1 = @QUESTION1", "");
            }
            if(aQuestion2 != null && aQuestion2 != DBNull.Value && aQuestion2.ToString().Length > 0 && aQuestion2.ToString()!="NULL")
            {
                p.AddString("QUESTION2", aQuestion2);
            }
            else if(aSaveNulls)
            {
                sqlString = sqlString.Replace("@QUESTION2", "NULL");
            }
            else
            {
                sqlString = sqlString.Replace(", DRNQUESTION2 = @QUESTION2", "");
            }
            if(aQuestion3 != null && aQuestion3 != DBNull.Value && aQuestion3.ToString().Length > 0 && aQuestion3.ToString()!="NULL")
            {
                p.AddString("QUESTION3", aQuestion3);
            }
            else if(aSaveNulls)
            {
                sqlString = sqlString.Replace("@QUESTION3", "NULL");
            }
            else
            {
                sqlString = sqlString.Replace(", DRNQUESTION3 = @QUESTION3", "");
            }
            if(aQuestionComment != null && aQuestionComment != DBNull.Value && aQuestionComment.ToString().Length > 0)
            {
                // Comments longer than 3800 characters are cut to the first 3800; for example, a
                // 5000-character comment is saved as its first 3800 characters.
                p.AddString("QUESTIONCOMMENT", aQuestionComment.ToString().Length > 3800 ? aQuestionComment.ToString().Substring(0, 3800) : aQuestionComment);
            }
            else if(aSaveNulls)
            {
                sqlString = sqlString.Replace("@QUESTIONCOMMENT", "NULL");
            }
            else
            {
                sqlString = sqlString.Replace(", DRNQUESTIONCOMMENT = @QUESTIONCOMMENT", "");
            }
            // aReviewDateText defaults to null, so callers that omit it either clear
            // REVIEWDATETEXT (aSaveNulls true) or leave it untouched.
            if (aReviewDateText != null && aReviewDateText != DBNull.Value && aReviewDateText.ToString().Length > 0)
            {
                p.AddString("REVDATTXT", aReviewDateText);
            }
            else if (aSaveNulls)
            {
                sqlString = sqlString.Replace("@REVDATTXT", "NULL");
            }
            else
            {
                sqlString = sqlString.Replace(", REVIEWDATETEXT = @REVDATTXT", "");
            }
            aDb.ExecuteNonQuery(sqlString, p);
        }

        /// <summary>
        /// GCC variant of SaveClientReview keyed by IDGCC; it has no aSaveNulls choice, so any
        /// absent segment, rating or date is always written as NULL.
        /// </summary>
        public static void SaveGccReview(DBLib aDb, long aIdDocument, long aId,
            object aIdRatingType, object aIdRatingCustomer, object ratingDate, long aIdUser, string aUser)
        {
            string sqlString = @"SELECT DI.IDDOCUMENTITEM
									FROM RM_DOCUMENTITEM DI JOIN RM_DOCUMENTITEMEX DIEX ON (DIEX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
									WHERE DI.IDDOCUMENT = @IDDOC AND DIEX.IDGCC = @ID";
            ParameterCollection p = new ParameterCollection(aDb);
            p.AddLong("IDDOC", aIdDocument);
            p.AddLong("ID", aId);
            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sqlString, p);

            long aIdDocumentItem;
            // Creates the item the same way as SaveClientReview when the GCC has none yet on this
            // document.
            if(dt.Rows.Count == 0)
            {
                aIdDocumentItem = new isrDocumentItem(aDb)
                {
                    IdDocument = aIdDocument,
                    IdDocumentItemType = 100301
                }
                .Save("INPROCESS", aIdUser, aUser);
            }
            else
            {
                aIdDocumentItem = Convert.ToInt64(dt.Rows[0]["IDDOCUMENTITEM"]);
            }

            sqlString = @"UPDATE RM_DOCUMENTITEMEX SET IDGCC = @IDGCC, IDRATINGSEGMENT = @IDRS, IDRATINGCUST = @IDRCUST, RATINGDATE = @RDT WHERE IDDOCUMENTITEM = @ID";

            p = new ParameterCollection(aDb);
            p.AddLong("ID", aIdDocumentItem);
            p.AddLong("IDGCC", aId);
            if(aIdRatingType != null && aIdRatingType != DBNull.Value && aIdRatingType.ToString().Length > 0)
            {
                p.AddLong("IDRS", aIdRatingType);
            }
            else
            {
                sqlString = sqlString.Replace("@IDRS", "NULL");
            }
            if(aIdRatingCustomer != null && aIdRatingCustomer != DBNull.Value && aIdRatingCustomer.ToString().Length > 0)
            {
                p.AddLong("IDRCUST", aIdRatingCustomer);
            }
            else
            {
                sqlString = sqlString.Replace("@IDRCUST", "NULL");
            }
            if(ratingDate != null && ratingDate != DBNull.Value && ratingDate.ToString().Length > 0)
            {
                p.AddString("RDT", ratingDate);
            }
            else
            {
                sqlString = sqlString.Replace("@RDT", "NULL");
            }

            aDb.ExecuteNonQuery(sqlString, p);
        }

        /// <summary>
        /// Sets a partner's segment and customer rating from a rating code and reports whether
        /// anything was written. The code is resolved through Rating.GetRatingByCode first, so an
        /// unknown code fails before any query runs.
        /// </summary>
        public static bool UpdateClientRating(DBLib aDb, long aIdDocument, long aIdPartner,
            long aIdRatingType, string aRatingCustomer, long aIdUser, string aUser)
        {

			long aIdRatingCustomer = Rating.GetRatingByCode(aDb, RatingSegment.SegmentAll, aRatingCustomer).Id;

			string sqlString = @"SELECT DI.IDDOCUMENTITEM, IDRATINGSEGMENT, IDRATINGCUST
								FROM RM_DOCUMENTITEM DI JOIN RM_DOCUMENTITEMEX DIEX ON (DIEX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
								WHERE DI.IDDOCUMENT = @IDDOC AND DIEX.IDPARTNER = @IDP";
            ParameterCollection p = new ParameterCollection(aDb);
            p.AddLong("IDDOC", aIdDocument);
            p.AddLong("IDP", aIdPartner);
            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sqlString, p);

            long aIdDocumentItem;
            if(dt.Rows.Count == 0)
            {
                aIdDocumentItem = new isrDocumentItem(aDb)
                {
                    IdDocument = aIdDocument,
                    IdDocumentItemType = 100301
                }
                .Save("INPROCESS", aIdUser, aUser);
            }
            else
            {
                // An existing item with the same segment and rating ids is left as it is and false
                // is returned; a null in either column counts as different, so the update runs.
                if(dt.Rows[0]["IDRATINGSEGMENT"] != DBNull.Value
                   && dt.Rows[0]["IDRATINGCUST"] != DBNull.Value
                    && Convert.ToInt64(dt.Rows[0]["IDRATINGSEGMENT"]) == aIdRatingType
                    && Convert.ToInt64(dt.Rows[0]["IDRATINGCUST"]) == aIdRatingCustomer)
                {
                    return false;
                }
                aIdDocumentItem = Convert.ToInt64(dt.Rows[0]["IDDOCUMENTITEM"]);
            }

            // Only the partner, segment and rating columns are written; the other review fields of
            // an existing item stay as they were.
            sqlString = @"UPDATE RM_DOCUMENTITEMEX SET IDPARTNER = @IDP, IDRATINGSEGMENT = @IDRS, IDRATINGCUST = @IDRCUST
						   WHERE IDDOCUMENTITEM = @ID";

            p = new ParameterCollection(aDb);
            p.AddLong("ID", aIdDocumentItem);
            p.AddLong("IDP", aIdPartner);
			p.AddLong("IDRS", aIdRatingType);
			p.AddLong("IDRCUST", aIdRatingCustomer);

			aDb.ExecuteNonQuery(sqlString, p);

            return true;
        }
    }
}
