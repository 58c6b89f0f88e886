/*
 * Keeps a standpoint, which is a document item whose extra columns sit in RM_DOCUMENTITEMEX, and
 * converts its return reasons between the stored list IDs and codes and names in the chosen
 * language. An instance is either created empty or loaded by ID. Load reads the base item first
 * and then the extension row, and Save writes both inside one transaction on DB. The static
 * helpers list, cancel and check standpoints of a document against the folder's active workflow
 * step, which they find through isrFolder using the separate workflow connection. Other static
 * load/save pairs read and write document-level values in RM_DOCUMENTEX that match the per-item
 * flags.
 */
using cz.belletix.db;
using cz.belletix.workflow.workflowbase;
using System;
using System.Configuration;
using System.Data;

namespace cz.belletix.ISRCorporateBase
{
    public class isrStandpoint : isrDocumentItem
    {
        #region Class Property
        /// <summary>
        /// Holds the raw agreement code. Load fills it from AGREE, and the values offered by
        /// GetResolutionList are 'Y' and 'N'.
        /// </summary>
        public string Agree
        {
            get { return mAgree; }
            set { mAgree = value; }
        }

        /// <summary>
        /// Read-only name of the agreement code in mLanguage. Only Load sets it, so changing Agree
        /// does not update this text until the item is loaded again.
        /// </summary>
        public string AgreeText
        {
            get { return mAgreeText; }
        }

        /// <summary>
        /// Return reason as a list code, not an ID. Save turns it back into an ID, and an empty
        /// value leaves IDRETURNREASON out of the UPDATE.
        /// </summary>
        public string ReturnReason
        {
            get
            {
                if (mReturnReason == null)
                {
                    return string.Empty;
                }
                else
                {
                    return mReturnReason.ToString();
                }
            }
            set
            {
                mReturnReason = value;
            }
        }

        public string ReturnReasonText
        {
            get
            {
                if (mReturnReasonText == null)
                {
                    return string.Empty;
                }
                else
                {
                    return mReturnReasonText.ToString();
                }
            }
            set
            {
                mReturnReasonText = value;
            }
        }

        /// <summary>
        /// The statement text. The backing field can hold a raw DBNull from Load, and
        /// DBNull.ToString() yields an empty string, so a NULL column reads as "".
        /// </summary>
        public string Reason
        {
            get 
            {
                if (mReason == null)
                {
                    return string.Empty;
                }
                else
                {
                    return mReason.ToString();
                }
            }
            set
            {
                mReason = value;
            }
        }

        /// <summary>
        /// Returns long.MinValue when no step is stored, either because the field was never set or
        /// because Load put DBNull into it. The setter boxes the long into the object field.
        /// </summary>
        public long IdStepCreatedAt
        {
            get
            {
                if (mIdStep == null || mIdStep == DBNull.Value)
                {
                    return long.MinValue;
                }
                else
                {
                    return Convert.ToInt64(mIdStep);
                }
            }
            set
            {
                mIdStep = value;
            }
        }

        /// <summary>
        /// Only null maps to long.MinValue here. Save adds the IDAPPROVALPROCEDURE clause only when
        /// the value is above zero, so the MinValue default leaves the column untouched.
        /// </summary>
        public long IdApprovalProcedure
        {
            get
            {
                if (mIdApprovalProcedure == null)
                {
                    return long.MinValue;
                }
                else
                {
                    return Convert.ToInt64(mIdApprovalProcedure);
                }
            }
            set
            {
                mIdApprovalProcedure = value;
            }
        }

        public string InternalInstructions
        {
            get
            {
                if (mInternalInstructions == null)
                {
                    return string.Empty;
                }
                else
                {
                    return mInternalInstructions.ToString();
                }
            }
            set
            {
                mInternalInstructions = value;
            }
        }

        public bool InternalInstrVisible
        {
            get { return mInternalInstrVisible; }
            set { mInternalInstrVisible = value; }
        }

        public bool Overruling
        {
            get { return mOverruling; }
            set { mOverruling = value; }
        }

        public bool IsSimple
        {
            get { return mIsSimple; }
            set { mIsSimple = value; }
        }

        public bool ConditionECVisible
        {
            get { return mConditionECVisible; }
            set { mConditionECVisible = value; }
        }

        public string ConditionEC
        {
            get
            {
                if (mConditionEC == null)
                {
                    return string.Empty;
                }
                else
                {
                    return mConditionEC.ToString();
                }
            }
            set
            {
                mConditionEC = value;
            }
        }

        public string AnalyzeReturnReason
        {
            get
            {
                if (mAnalyzeReturnReason == null)
                {
                    return string.Empty;
                }
                else
                {
                    return mAnalyzeReturnReason.ToString();
                }
            }
            set
            {
                mAnalyzeReturnReason = value;
            }
        }

        public string AnalyzeReturnReasonText
        {
            get
            {
                if (mAnalyzeReturnReasonText == null)
                {
                    return string.Empty;
                }
                else
                {
                    return mAnalyzeReturnReasonText.ToString();
                }
            }
            set
            {
                mAnalyzeReturnReasonText = value;
            }
        }
        #endregion

        #region Class Data
        private string mAgree;
        private string mAgreeText;
        private string mReturnReason;
        private string mReturnReasonText;
        /// <summary>
        /// Stored as object so the raw column value, possibly DBNull, can be kept until a getter
        /// converts it.
        /// </summary>
        private object mReason;
        private object mIdStep;
        private object mIdApprovalProcedure;
        private object mInternalInstructions;
        private bool mInternalInstrVisible;
        private bool mOverruling;
        private bool mIsSimple;
        private bool mConditionECVisible;
        private object mConditionEC;
        private string mAnalyzeReturnReason;
        private string mAnalyzeReturnReasonText;
        /// <summary>
        /// Second connection, used only for workflow lookups: the active step in Save and the step
        /// names in the static helpers.
        /// </summary>
        protected DBLib mWfDB;
        /// <summary>
        /// Language code passed to every list lookup in Load and Save.
        /// </summary>
        private string mLanguage;
        #endregion

        #region Constructor
        /// <summary>
        /// Builds a new, unsaved standpoint. createNewDsRow prepares the row that the base Save
        /// later writes.
        /// </summary>
        public isrStandpoint(DBLib aDB, DBLib aWfDB, string aLanguage)
            : base(aDB)
        {
            mWfDB = aWfDB;
            mLanguage = aLanguage;
            this.createNewDsRow();
        }

        /// <summary>
        /// Loads an existing standpoint. The bool result of Load is ignored, so a missing extension
        /// row leaves the extension fields at their defaults and does not fail the construction.
        /// </summary>
        public isrStandpoint(DBLib aDB, DBLib aWfDB, long aID, string aLanguage)
            : base(aDB, aID)
        {
            this.mWfDB = aWfDB;
            mLanguage = aLanguage;
            this.Load(aID);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns true only when both the base item and its RM_DOCUMENTITEMEX row exist. If the
        /// base load fails, the extension query is not run at all.
        /// </summary>
        public override bool Load(long aId)
        {
            if (base.Load(aId))
            {
                // načteme zbývající informace
                mSqlString = @"SELECT AGREE, STATEMENT, IDSTEPCREATEDAT, InternalInstructions, InternalInstrVisible, Overruling, IS_SIMPLE, IDRETURNREASON, 
									IDANALYZERETURNREASON, CONDITIONEC, CONDITIONECVISIBLE
							   FROM RM_DOCUMENTITEMEX 
							   WHERE IDDOCUMENTITEM = @ID";

                // The parameter collection is bound to this.DB, the same connection the query runs
                // on.
                ParameterCollection aParameters = new ParameterCollection(this.DB);
                aParameters.AddLong("ID", aId);

                System.Data.DataTable myTable = new DataTable();
                DB.FillDataTable(myTable, mSqlString, aParameters);

                // An item without an extension row returns false, even though the base fields are
                // already loaded.
                if (myTable.Rows.Count > 0)
                {
                    // Souhlas s návrhem úvěrové komise
                    mAgree = myTable.Rows[0]["AGREE"].ToString();
                    // The agreement name is looked up from the code in list STANDPOINTAGREE. A
                    // NULL AGREE becomes "" through DBNull.ToString().
                    mAgreeText = Lib.GetListItemName(DB, "STANDPOINTAGREE", mAgree, mLanguage);

                    // Důvod vrácení
                    if (!string.IsNullOrEmpty(myTable.Rows[0]["IDRETURNREASON"].ToString()))
                    {
                        // kod
                        mReturnReason = Lib.GetListItemCode(DB, "RETURNREASON_TYPE", long.Parse(myTable.Rows[0]["IDRETURNREASON"].ToString()), mLanguage);
                        // nazev
                        mReturnReasonText = Lib.GetListItemName(DB, "RETURNREASON_TYPE", mReturnReason, mLanguage);
                    }
                    
                    // Důvod vrácení posouzení požadavku
                    if (!string.IsNullOrEmpty(myTable.Rows[0]["IDANALYZERETURNREASON"].ToString()))
                    {
                        // kod
                        mAnalyzeReturnReason = Lib.GetListItemCode(DB, "ANALYZERETURNREASON_TYPE", long.Parse(myTable.Rows[0]["IDANALYZERETURNREASON"].ToString()), mLanguage);
                        // nazev
                        mAnalyzeReturnReasonText = Lib.GetListItemName(DB, "ANALYZERETURNREASON_TYPE", mAnalyzeReturnReason, mLanguage);
                    }
                    
                    // From here on, values are kept raw, and the getters turn NULL or DBNull into
                    // "" or long.MinValue. The SELECT names the columns InternalInstructions and
                    // InternalInstrVisible in mixed case, while the reads below use upper case.
                    // This works because DataTable column lookup falls back to a case-insensitive
                    // match.
                    mReason = myTable.Rows[0]["STATEMENT"];
                    mIdStep = myTable.Rows[0]["IDSTEPCREATEDAT"];
                    mInternalInstructions = myTable.Rows[0]["INTERNALINSTRUCTIONS"];
                    // Each flag is true only for exactly "Y". "N", NULL and any other value all
                    // read as false.
                    mInternalInstrVisible = myTable.Rows[0]["INTERNALINSTRVISIBLE"].ToString() == "Y";
                    mConditionEC = myTable.Rows[0]["CONDITIONEC"];
                    mConditionECVisible = myTable.Rows[0]["CONDITIONECVISIBLE"].ToString() == "Y";
                    mOverruling = myTable.Rows[0]["OVERRULING"].ToString() == "Y";
                    mIsSimple = myTable.Rows[0]["IS_SIMPLE"].ToString() == "Y";
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the item ID from the base Save, or throws after rolling back. All writes, the
        /// base row included, run inside the transaction opened on DB, so either all of them are
        /// kept or none are.
        /// </summary>
        public override long Save(long aIdUser, string aUser)
        {
            long mID = long.MinValue;
            // The segment size comes from application settings. Reason is written in pieces of
            // this many characters, see the loop below.
            int iDbSegmentLength = Convert.ToInt32(ConfigurationManager.AppSettings["DbSegmentLength"]);

            // Nastavit typ na stanovisko
            IdDocumentItemType = 101301L;

            // započneme transakci
            DB.BeginTransaction();

            try
            {
                // base.Save runs first because it supplies the ID that the UPDATE and every
                // statement chunk are keyed on.
                mID = base.Save("INPROCESS", aIdUser, aUser, true);
                // aktualizujeme dodatkové informace
                mSqlString = string.Format(@"UPDATE RM_DOCUMENTITEMEX 
											SET AGREE = @AGREE,
												IDSTEPCREATEDAT = @IDSTEP, 
												INTERNALINSTRUCTIONS = @INTERNALINSTRUCTIONS, 
												INTERNALINSTRVISIBLE = @INTERNALINSTRVISIBLE, 
												OVERRULING = @OVERRULING,
												{0} 
												{1}
												{2}
												IS_SIMPLE = @IS_SIMPLE,
												CONDITIONEC = @CONDITIONEC,
												CONDITIONECVISIBLE = @CONDITIONECVISIBLE
											WHERE IDDOCUMENTITEM = @ID",
                    this.IdApprovalProcedure > 0 ? "IDAPPROVALPROCEDURE = @IDAP, " : "",
                    !string.IsNullOrEmpty(mReturnReason) ? "IDRETURNREASON = @IDRETURNREASON, " : "",
                    !string.IsNullOrEmpty(mAnalyzeReturnReason) ? "IDANALYZERETURNREASON = @IDANALYZERETURNREASON, " : "");

                // naplníme parametry
                ParameterCollection aParameters = new ParameterCollection(this.DB);
                aParameters.AddString("AGREE", this.mAgree);

                // A parameter is added only when its placeholder clause was added, using the same
                // condition. Changing one condition without the other would leave a bound
                // parameter with no place in the SQL, or a reference with no value.
                if (!string.IsNullOrEmpty(mReturnReason))
                {
                    // The reverse of Load: the code is turned back into its list ID in the same
                    // list and language.
                    aParameters.AddString("IDRETURNREASON", Lib.GetIdListByCode(this.DB, "RETURNREASON_TYPE", mReturnReason, mLanguage));
                }

                if (!string.IsNullOrEmpty(mAnalyzeReturnReason))
                {
                    aParameters.AddString("IDANALYZERETURNREASON", Lib.GetIdListByCode(this.DB, "ANALYZERETURNREASON_TYPE", mAnalyzeReturnReason, mLanguage));
                }

                // The step written is the active step of the folder holding this document at the
                // time of saving, found through the workflow connection. The IdStepCreatedAt
                // property is not used here.
                aParameters.AddLong("IDSTEP", isrFolder.GetFolderActiveStep(this.DB, mWfDB, isrFolder.GetIdFolderOfDocument(this.DB, this.IdDocument)));
                aParameters.AddLong("ID", mID);

                // Same > 0 test as the IDAP placeholder, so the SQL and the parameters stay in
                // step.
                if (this.IdApprovalProcedure > 0)
                {
                    aParameters.AddLong("IDAP", this.IdApprovalProcedure);
                }

                aParameters.AddString("INTERNALINSTRUCTIONS", mInternalInstructions);
                aParameters.AddString("INTERNALINSTRVISIBLE", mInternalInstrVisible ? "Y" : "N");
                aParameters.AddString("OVERRULING", mOverruling ? "Y" : "N");
                aParameters.AddString("IS_SIMPLE", mIsSimple ? "Y" : "N");
                aParameters.AddString("CONDITIONEC", mConditionEC);
                aParameters.AddString("CONDITIONECVISIBLE", mConditionECVisible ? "Y" : "N");

                DB.ExecuteNonQuery(mSqlString, aParameters);

                // Writes Reason in chunks of iDbSegmentLength. The first chunk replaces STATEMENT
                // and every later chunk is appended with ||. The loop ends when a chunk is shorter
                // than the segment. Example with segment 1000 and 2500 characters: the chunks are
                // 0–999 (1000, so the loop goes on), 1000–1999 (1000, goes on), and 2000–2499
                // (500, stops). With exactly 2000 characters, the third pass appends an empty
                // chunk and stops. An empty Reason makes a single pass that sets STATEMENT to "".
                int iIndex = 0;
                string sReason = Reason;
                string sReasonPart = string.Empty;
                do
                {
                    // When more than one full segment remains, one segment is cut. Otherwise the
                    // rest is taken, which may be shorter or exactly one segment long.
                    sReasonPart = (sReason.Length - (iIndex * iDbSegmentLength)) > iDbSegmentLength
                                        ? sReason.Substring((iIndex * iDbSegmentLength), iDbSegmentLength)
                                        : sReason.Substring(iIndex * iDbSegmentLength);

                    if (iIndex == 0)
                    {
                        mSqlString = @"UPDATE RM_DOCUMENTITEMEX SET STATEMENT = @REASONPART WHERE IDDOCUMENTITEM = @ID";
                    }
                    else
                    {
                        mSqlString = @"UPDATE RM_DOCUMENTITEMEX SET STATEMENT = STATEMENT || @REASONPART WHERE IDDOCUMENTITEM = @ID";
                    }

                    // A new collection is built for each chunk, so no parameter is carried over
                    // from the previous statement.
                    aParameters = new ParameterCollection(this.DB);
                    aParameters.AddString("REASONPART", sReasonPart);
                    aParameters.AddLong("ID", mID);

                    DB.ExecuteNonQuery(mSqlString, aParameters);
                    iIndex++;
                }
                while (sReasonPart.Length == iDbSegmentLength);

                // schválení
                DB.CommitTransaction();
            }
            catch (Exception ex)
            {
                // The rollback also undoes the base row written by base.Save. The original
                // exception stays reachable as InnerException.
                DB.RollbackTransaction();
                throw new Exception(ex.Message, ex);
            }

            return mID;
        }

        /// <summary>
        /// Loads the item as a plain isrDocumentItem and reads its L3INDUSTRY property. It returns
        /// true only for the value "Y". Null, DBNull and "N" all give false.
        /// </summary>
        public static bool LevelIII_Industry(DBLib aDb, long aIdDocumentItem)//LEVEL III OBSAH
        {
            isrDocumentItem diStandpoint = new isrDocumentItem(aDb, aIdDocumentItem);
            object oIndustry = diStandpoint.GetMyProperty("L3INDUSTRY", PROPERTYVALUETYPE_BOOLCHAR);
            return (oIndustry != null) && (oIndustry != DBNull.Value) && (oIndustry.ToString() == "Y");
        }

        /// <summary>
        /// Stores the flag as "Y" or "N" through the base property store of this instance.
        /// LevelIII_Industry reads it back.
        /// </summary>
        public void SaveLevelIII_Industry(bool aIndustry)//LEVEL III OBSAH
        {
            SaveProperty("L3INDUSTRY", aIndustry ? "Y" : "N", PROPERTYVALUETYPE_BOOLCHAR);
        }


        /// <summary>
        /// Returns the CODE/NAME rows limited to codes 'Y' and 'N'. Sorted by code, 'N' comes
        /// before 'Y'.
        /// </summary>
        public static DataTable GetResolutionList(DBLib aDb)
        {
            DataTable myTable = new DataTable();
            string sSqlString = @"SELECT CODE, NAME FROM RM_STANDPOINTAGREE WHERE CODE IN ('Y','N') ORDER BY CODE";
            aDb.FillDataTable(myTable, sSqlString, null);
            return myTable;
        }

        /// <summary>
        /// Get StandpointTemplatecode for given item ISR
        /// </summary>
        public static string GetStepCreatedAtCode(DBLib aDb, DBLib aWfDb, long aIdDocumentItem)
        {
            // Reads the stored step ID of the item and then asks the workflow layer for that
            // step's template code. The second part runs on aWfDb, not aDb.
            string sSqlString = @"SELECT DIX.IDSTEPCREATEDAT
									FROM RM_DOCUMENTITEMEX DIX
									WHERE DIX.IDDOCUMENTITEM = @IDDI";

            ParameterCollection aParameters = new ParameterCollection(aDb);
            aParameters.AddLong("IDDI", aIdDocumentItem);
            long iIdStepCreatedAt = aDb.GetLongResult(sSqlString, aParameters);

            // získáme závislé informace
            wfStep aStep = new wfStep(aWfDb, iIdStepCreatedAt);
            return aStep.getCodeStepTemplate();
        }

        /// <summary>
        /// Lists the document's items that are not in state CANCELED, oldest first. REFUND is 'V'
        /// when an analyze return reason is set and empty otherwise. STEPNAME is added afterwards
        /// because the step table lives in the workflow database, so it cannot be joined in this
        /// query.
        /// </summary>
        public static DataTable GetStandpoints(DBLib aDb, DBLib aWfDb, long aIdDocument, string aCodeLanguage)
        {
            #region query
            DataTable myTable = new DataTable();
            string sSqlString = @"SELECT DI.IDDOCUMENT, DI.IDDOCUMENTITEM, DI.CREATED CREATEDAT, DT.CODE DOCTYPECODE,
								    U.SURNAME || ' ' || U.FIRSTNAME USERNAME, DIX.IDSTEPCREATEDAT, DIX.IDAPPROVALPROCEDURE,
                                    DECODE( DIX.IDANALYZERETURNREASON, null, '' , 'V') REFUND
								FROM RM_DOCUMENTITEM DI
								JOIN RM_DOCUMENTITEMEX DIX ON (DIX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
								JOIN RM_USER U ON (DI.IDUSERCREATEDBY = U.IDUSER)
								JOIN RM_DOCUMENT D ON (DI.IDDOCUMENT = D.IDDOCUMENT)
								JOIN RM_DOCUMENTTYPE DT ON (DT.IDDOCUMENTTYPE = D.IDDOCUMENTTYPE)
								JOIN RM_DOCUMENTITEMSTATETYPE DIST ON (DIST.IDDOCUMENTITEMSTATETYPE = DI.IDDOCUMENTITEMSTATETYPE)
								WHERE DI.IDDOCUMENT = @IDDOC AND DIST.CODE <> 'CANCELED' ORDER BY DI.CREATED";

            ParameterCollection aParameters = new ParameterCollection(aDb);
            aParameters.AddLong("IDDOC", aIdDocument);

            aDb.FillDataTable(myTable, sSqlString, aParameters);
            #endregion

            #region stepname resolve
            myTable.Columns.Add("STEPNAME");

            // One query per row against aWfDb. Rows whose step is NULL or empty, or whose step is
            // not found, keep a NULL STEPNAME.
            sSqlString = @"SELECT GetObjectName(S.IDSTEP, 'CZ') STEPNAME FROM STEP S WHERE S.IDSTEP = @IDSTEP";

            foreach (DataRow dr in myTable.Rows)
            {
                if ((dr["IDSTEPCREATEDAT"] != DBNull.Value) && (dr["IDSTEPCREATEDAT"].ToString().Length > 0))
                {
                    DataTable myStepTable = new DataTable();

                    ParameterCollection aStepParameters = new ParameterCollection(aWfDb);
                    aStepParameters.AddLong("IDSTEP", dr["IDSTEPCREATEDAT"]);
                    aWfDb.FillDataTable(myStepTable, sSqlString, aStepParameters);

                    if (myStepTable.Rows.Count > 0)
                    {
                        dr["STEPNAME"] = myStepTable.Rows[0]["STEPNAME"];
                    }
                }
            }
            #endregion

            return myTable;
        }

        /// <summary>
        /// Same listing as the other overload, further limited to one approval procedure and
        /// without the REFUND column. Before looking up a step name, it checks only for DBNull.
        /// </summary>
        public static DataTable GetStandpoints(DBLib aDb, DBLib aWfDb, long aIdDocument, long aIdApprovalProcedure)
        {
            #region query
            DataTable myTable = new DataTable();
            string sSqlString = @"SELECT DI.IDDOCUMENT, DI.IDDOCUMENTITEM, DI.CREATED CREATEDAT, DT.CODE DOCTYPECODE,
								U.SURNAME || ' ' || U.FIRSTNAME USERNAME, DIX.IDSTEPCREATEDAT, DIX.IDAPPROVALPROCEDURE
								FROM RM_DOCUMENTITEM DI
								JOIN RM_DOCUMENTITEMEX DIX ON (DIX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
								JOIN RM_USER U ON (DI.IDUSERCREATEDBY = U.IDUSER)
								JOIN RM_DOCUMENT D ON (DI.IDDOCUMENT = D.IDDOCUMENT)
								JOIN RM_DOCUMENTTYPE DT ON (DT.IDDOCUMENTTYPE = D.IDDOCUMENTTYPE)
								JOIN RM_DOCUMENTITEMSTATETYPE DIST ON (DIST.IDDOCUMENTITEMSTATETYPE = DI.IDDOCUMENTITEMSTATETYPE)
								WHERE DI.IDDOCUMENT = @IDDOC AND DIX.IDAPPROVALPROCEDURE = @IDAP AND DIST.CODE <> 'CANCELED' ORDER BY DI.CREATED";

            ParameterCollection aParameters = new ParameterCollection(aDb);
            aParameters.AddLong("IDDOC", aIdDocument);
            aParameters.AddLong("IDAP", aIdApprovalProcedure);

            aDb.FillDataTable(myTable, sSqlString, aParameters);
            #endregion

            #region stepname resolve
            myTable.Columns.Add("STEPNAME");

            sSqlString = @"SELECT GetObjectName(S.IDSTEP, 'CZ') STEPNAME FROM STEP S WHERE S.IDSTEP = @IDSTEP";

            foreach (DataRow dr in myTable.Rows)
            {
                DataTable myStepTable = new DataTable();

                if (dr["IDSTEPCREATEDAT"] != DBNull.Value)
                {
                    ParameterCollection aStepParameters = new ParameterCollection(aWfDb);
                    aStepParameters.AddLong("IDSTEP", dr["IDSTEPCREATEDAT"]);
                    aWfDb.FillDataTable(myStepTable, sSqlString, aStepParameters);

                    if (myStepTable.Rows.Count > 0)
                    {
                        dr["STEPNAME"] = myStepTable.Rows[0]["STEPNAME"];
                    }
                }
            }
            #endregion

            return myTable;
        }

        /// <summary>
        /// Cancels an item by changing its state to CANCELED instead of deleting it, which is the
        /// state the GetStandpoints queries filter out. The edit time is the local DateTime.Now.
        /// </summary>
        public static void RemoveStandpoint(DBLib aDb, long aIdDocumentItem, string aUser)
        {
            string sSqlString = @"UPDATE RM_DOCUMENTITEM 
									SET IDDOCUMENTITEMSTATETYPE = (SELECT IDDOCUMENTITEMSTATETYPE FROM RM_DOCUMENTITEMSTATETYPE WHERE CODE = 'CANCELED'),
									LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDDOCUMENTITEM = @IDDI";

            ParameterCollection aParameters = new ParameterCollection(aDb);
            aParameters.AddLong("IDDI", aIdDocumentItem);
            aParameters.AddString("U", aUser);
            aParameters.AddDateTime("NOW", DateTime.Now);

            aDb.ExecuteNonQuery(sSqlString, aParameters);
        }

        /// <summary>
        /// Finds the document in the folder through GetFolderDocumentId with the given arguments,
        /// then counts its items created at the folder's active step. The count does not filter on
        /// item state, so cancelled items also count.
        /// </summary>
        public static bool ExistStandpointInCurrentStepByFolder(DBLib aDb, DBLib aWfDb, long aIdFolder)
        {
            string sSqlString = @"SELECT COUNT(1) FROM RM_DOCUMENTITEM DI 
									JOIN RM_DOCUMENTITEMEX DIX ON (DIX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
									WHERE DI.IDDOCUMENT = @IDDOC AND DIX.IDSTEPCREATEDAT = @IDSTEP";

            ParameterCollection aParameters = new ParameterCollection(aDb);
            aParameters.AddLong("IDDOC", isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_STAP/001"));
            aParameters.AddLong("IDSTEP", isrFolder.GetFolderActiveStep(aDb, aWfDb, aIdFolder));

            return aDb.GetLongResult(sSqlString, aParameters) > 0;
        }

        /// <summary>
        /// Same count as the folder variant, but it starts from the document and looks up its
        /// folder to get the active step.
        /// </summary>
        public static bool ExistStandpointInCurrentStep(DBLib aDb, DBLib aWfDb, long aIdStandpointDoc)
        {
            string sSqlString = @"SELECT COUNT(1) FROM RM_DOCUMENTITEM DI 
									JOIN RM_DOCUMENTITEMEX DIX ON (DIX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
									WHERE DI.IDDOCUMENT = @IDDOC AND DIX.IDSTEPCREATEDAT = @IDSTEP";

            ParameterCollection aParameters = new ParameterCollection(aDb);
            aParameters.AddLong("IDDOC", aIdStandpointDoc);
            aParameters.AddLong("IDSTEP", isrFolder.GetFolderActiveStep(aDb, aWfDb, isrFolder.GetIdFolderOfDocument(aDb, aIdStandpointDoc)));

            return aDb.GetLongResult(sSqlString, aParameters) > 0;
        }

        /// <summary>
        /// Returns AGREE of the first item created at the active step, or "" when there is none.
        /// The query has no ORDER BY, so when several items share the step, the row returned is the
        /// one the database yields first.
        /// </summary>
        public static string GetCurrentStepResolution(DBLib aDb, DBLib aWfDb, long aIdStandpointDoc)
        {
            string sSqlString = @"SELECT DIX.AGREE FROM RM_DOCUMENTITEM DI 
									JOIN RM_DOCUMENTITEMEX DIX ON (DIX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
									WHERE DI.IDDOCUMENT = @IDDOC AND DIX.IDSTEPCREATEDAT = @IDSTEP";

            ParameterCollection aParameters = new ParameterCollection(aDb);
            aParameters.AddLong("IDDOC", aIdStandpointDoc);
            aParameters.AddLong("IDSTEP", isrFolder.GetFolderActiveStep(aDb, aWfDb, isrFolder.GetIdFolderOfDocument(aDb, aIdStandpointDoc)));

            DataTable dtTable = new DataTable();
            aDb.FillDataTable(dtTable, sSqlString, aParameters);

            if (dtTable.Rows.Count > 0)
            {
                return dtTable.Rows[0]["AGREE"].ToString();
            }
            return "";
        }

        /// <summary>
        /// Reads document-level values from RM_DOCUMENTEX, not the item's own columns. Rows[0] is
        /// read without a count check, so a document with no RM_DOCUMENTEX row throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static void LoadCurrentInternalInstrInfo(DBLib aDb, long aIdDocument, out string aInternalInstructions, out bool aInternalInstrVisible)
        {
            string sSqlString = @"SELECT InternalInstructions, InternalInstrVisible
									FROM RM_DOCUMENTEX
									WHERE IDDOCUMENT = @IDDOC";

            ParameterCollection aParameters = new ParameterCollection(aDb);
            aParameters.AddLong("IDDOC", aIdDocument);

            DataTable dtTable = new DataTable();
            aDb.FillDataTable(dtTable, sSqlString, aParameters);

            aInternalInstructions = dtTable.Rows[0]["InternalInstructions"].ToString();
            aInternalInstrVisible = dtTable.Rows[0]["InternalInstrVisible"].ToString() == "Y";
        }

        /// <summary>
        /// Detail logovani upravy vnitrnich instrukci stanoviska
        /// </summary>
        public static DataTable GetCurrentInternalInstrEditions(DBLib aDb, long aIdDocument)
        {
            // The inner join on RM_USER means a document with no matching INTERNALINSTR_IDUSER
            // returns no row. INTERNALINSTR_STEPNAME is returned empty, for the caller to fill.
            string sSqlString = @"SELECT D.InternalInstructions, D.InternalInstrVisible, D.INTERNALINSTR_STEP, D.INTERNALINSTR_IDUSER, D.INTERNALINSTR_EDITDATE,
                                   '' INTERNALINSTR_STEPNAME, U.SURNAME || ' ' || U.FIRSTNAME INTERNALINSTR_USERNAME
								FROM RM_DOCUMENTEX D
                                JOIN RM_USER U ON U.IDUSER = D.INTERNALINSTR_IDUSER
								WHERE IDDOCUMENT = @IDDOC";

            ParameterCollection aParameters = new ParameterCollection(aDb);
            aParameters.AddLong("IDDOC", aIdDocument);

            DataTable dtTable = new DataTable();
            aDb.FillDataTable(dtTable, sSqlString, aParameters);

            return dtTable;
        }

        /// <summary>
        /// Writes the text, the visibility flag and the edit details (step, user, date) in one
        /// UPDATE, so the record of who edited them last stays together with the values. If no
        /// RM_DOCUMENTEX row exists, nothing is written and no error is raised.
        /// </summary>
        public static void SaveCurrentInternalInstrInfo(DBLib aDb, long aIdDocument, string aInternalInstructions, bool aInternalInstrVisible, DateTime aDate, long aIdUser, long aStep)
        {
            string sSqlString = @"UPDATE RM_DOCUMENTEX SET InternalInstructions = @InternalInstructions, InternalInstrVisible = @InternalInstrVisible, 
                                    INTERNALINSTR_STEP = @IDSTEP, INTERNALINSTR_IDUSER = @IDUSER, INTERNALINSTR_EDITDATE = @DT
								WHERE IDDOCUMENT = @IDDOC";

            ParameterCollection aParameters = new ParameterCollection(aDb);
            aParameters.AddLong("IDDOC", aIdDocument);
            aParameters.AddString("InternalInstructions", aInternalInstructions);
            aParameters.AddString("InternalInstrVisible", aInternalInstrVisible ? "Y" : "N");
            aParameters.AddDateTime("DT", aDate);
            aParameters.AddLong("IDUSER", aIdUser);
            aParameters.AddLong("IDSTEP", aStep);

            aDb.ExecuteNonQuery(sSqlString, aParameters);
        }

        /// <summary>
        /// Document-level counterpart of ConditionEC. Like the other loaders here, it throws when
        /// the document has no RM_DOCUMENTEX row.
        /// </summary>
        public static void LoadCurrentConditionEC(DBLib aDb, long aIdDocument, out string aConditionEC, out bool aConditionECVisible)
        {
            string sSqlString = @"SELECT CONDITIONEC, CONDITIONECVISIBLE
									FROM RM_DOCUMENTEX
									WHERE IDDOCUMENT = @IDDOC";

            ParameterCollection aParameters = new ParameterCollection(aDb);
            aParameters.AddLong("IDDOC", aIdDocument);
            
            DataTable dtTable = new DataTable();
            aDb.FillDataTable(dtTable, sSqlString, aParameters);

            aConditionEC = dtTable.Rows[0]["CONDITIONEC"].ToString();
            aConditionECVisible = dtTable.Rows[0]["CONDITIONECVISIBLE"].ToString() == "Y";
        }

        /// <summary>
        /// Stores the flag as "Y" or "N", which LoadCurrentConditionEC turns back into a bool.
        /// </summary>
        public static void SaveCurrentConditionEC(DBLib aDb, long aIdDocument, string aConditionEC, bool aConditionECVisible)
        {
            string sSqlString = @"UPDATE RM_DOCUMENTEX
									SET CONDITIONEC = @CONDITIONEC,	CONDITIONECVISIBLE = @CONDITIONECVISIBLE
								  WHERE IDDOCUMENT = @IDDOC";

            ParameterCollection aParameters = new ParameterCollection(aDb);
            aParameters.AddLong("IDDOC", aIdDocument);
            aParameters.AddString("CONDITIONEC", aConditionEC);
            aParameters.AddString("CONDITIONECVISIBLE", aConditionECVisible ? "Y" : "N");

            aDb.ExecuteNonQuery(sSqlString, aParameters);
        }

        /// <summary>
        /// Document-level Overruling, kept apart from the per-item OVERRULING column that Save
        /// writes.
        /// </summary>
        public static void SaveCurrentOverruling(DBLib aDb, long aIdDocument, bool aOverruling)
        {
            string sSqlString = @"UPDATE RM_DOCUMENTEX
										SET Overruling = @Overruling
									WHERE IDDOCUMENT = @IDDOC";

            ParameterCollection aParameters = new ParameterCollection(aDb);
            aParameters.AddLong("IDDOC", aIdDocument);
            aParameters.AddString("Overruling", aOverruling ? "Y" : "N");

            aDb.ExecuteNonQuery(sSqlString, aParameters);
        }

        /// <summary>
        /// Reads Rows[0] without a check, so the row must exist. Any value other than "Y", NULL
        /// included, gives false.
        /// </summary>
        public static void LoadCurrentOverruling(DBLib aDb, long aIdDocument, out bool aOverruling)
        {
            string sSqlString = @"SELECT Overruling
									FROM RM_DOCUMENTEX
									WHERE IDDOCUMENT = @IDDOC";

            ParameterCollection aParameters = new ParameterCollection(aDb);
            aParameters.AddLong("IDDOC", aIdDocument);

            DataTable dtTable = new DataTable();
            aDb.FillDataTable(dtTable, sSqlString, aParameters);

            aOverruling = dtTable.Rows[0]["Overruling"].ToString() == "Y";
        }

        /// <summary>
        /// Writes the document-level IS_SIMPLE as "Y" or "N". LoadIsSimple reads it back.
        /// </summary>
        public static void SaveIsSimple(DBLib aDb, long aIdDocument, bool aIsSimple)
        {
            string sSqlString = @"UPDATE RM_DOCUMENTEX
										SET IS_SIMPLE = @IS_SIMPLE
									WHERE IDDOCUMENT = @IDDOC";

            ParameterCollection aParameters = new ParameterCollection(aDb);
            aParameters.AddLong("IDDOC", aIdDocument);
            aParameters.AddString("IS_SIMPLE", aIsSimple ? "Y" : "N");

            aDb.ExecuteNonQuery(sSqlString, aParameters);
        }

        /// <summary>
        /// Returns true only for "Y". It throws when the document has no RM_DOCUMENTEX row.
        /// </summary>
        public static bool LoadIsSimple(DBLib aDb, long aIdDocument)
        {
            string sSqlString = @"SELECT IS_SIMPLE
									FROM RM_DOCUMENTEX
									WHERE IDDOCUMENT = @IDDOC";

            ParameterCollection aParameters = new ParameterCollection(aDb);
            aParameters.AddLong("IDDOC", aIdDocument);

            DataTable dtTable = new DataTable();
            aDb.FillDataTable(dtTable, sSqlString, aParameters);

            return dtTable.Rows[0]["IS_SIMPLE"].ToString() == "Y";
        }

        #endregion
    }
}
