/*
 * Manages one history-and-track-record document item. It creates or loads the item with its linked
 * questionnaire and saves everything in one database transaction. Save stores the base item first.
 * SavePartners then reconciles which financed group members are linked to the item by closing or
 * opening validity intervals in RM_DOCITEMPARTNER. The questionnaire is saved for the first
 * checked partner and its id is written to RM_DOCUMENTITEMEX. GetPartnerList supplies the
 * candidate rows whose ASSIGNED and EXISTHTR flags drive that reconciliation, and GetItems lists a
 * document's non-cancelled items with a shortened partner-name column.
 */
using System;
using System.Collections;
using System.Data;

using cz.belletix.db;

namespace cz.belletix.ISRCorporateBase
{
    public class isrTrackRecordItem : isrDocumentItem
    {
        #region constants
        /// <summary>
        /// Questionnaire template for History and Track Record
        /// </summary>
        private const string sTemplateQuestionnaire = "RB_HTR";
        #endregion

        /// <summary>
        /// Set only by Load, from the RM_DOCUMENTITEMEX row of the loaded item.
        /// </summary>
        private long mIdQuestionnaire;
        /// <summary>
        /// Built from the template code for a new item, or from the stored id in Load; Save depends
        /// on it being set.
        /// </summary>
        public isrQuestionnaire mQuestionnaire;

        /// <summary>
        /// A new item gets its default row and a questionnaire built from the template; neither has
        /// a stored id until Save runs.
        /// </summary>
        public isrTrackRecordItem(DBLib aDB)
            : base(aDB)
        {
            createNewDsRow();
            mQuestionnaire = new isrQuestionnaire(aDB, sTemplateQuestionnaire);
        }

        /// <summary>
        /// The boolean returned by Load is not checked here.
        /// </summary>
        public isrTrackRecordItem(DBLib aDB, long aID)
            : base(aDB, aID)
        {
            Load(aID);
        }

        /// <summary>
        /// Reads the questionnaire id linked to item aID and builds the questionnaire from it. Any
        /// exception, from the lookup or from the questionnaire constructor, becomes a false result
        /// instead of propagating.
        /// </summary>
        public bool Load(long aID)
        {
            try
            {
                mSqlString = "SELECT IDQUESTIONNAIRE FROM RM_DOCUMENTITEMEX WHERE IDDOCUMENTITEM = @ID";

                ParameterCollection mParams = new ParameterCollection(mDB);
                mParams.AddLong("ID", aID);

                mIdQuestionnaire = mDB.GetLongResult(mSqlString, mParams);

                mQuestionnaire = new isrQuestionnaire(mDB, mIdQuestionnaire);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        override protected void createNewDsRow()
        {
            // Defaults are applied after the base row exists; ISSUED takes the local clock time at
            // creation and ORDERNUM starts at 1.
            base.createNewDsRow();

            DR.IDDOCUMENTITEMTYPE = 100701;
            DR.ISSUED = DateTime.Now;
            DR.NAME = "History and Track Record Item";
            DR.ORDERNUM = 1;
        }

        /// <summary>
        /// Ulozi vzdy ale i vsechny
        /// </summary>
        private void SavePartners(Hashtable aPartnerList, out long aMainPartner)
        {
            // aMainPartner becomes the first checked partner in row order. GetPartnerList(false)
            // sorts main partners first, then by name. For example, with rows A (main, unchecked),
            // B (checked) and C (checked), the result is B; with nothing checked it stays -1.
            aMainPartner = -1;

            ParameterCollection pars;

            // aPartnerList must hold a bool for every IDPARTNER, keyed by its string form; a
            // missing key unboxes null and throws.
            DataTable mDT = GetPartnerList(false);
            foreach (DataRow dr in mDT.Rows)
            {
                if ((bool)aPartnerList[dr["IDPARTNER"].ToString()])
                {
                    if (aMainPartner < 1)
                    {
                        aMainPartner = Convert.ToInt64(dr["IDPARTNER"]);
                    }

                    // EXISTHTR 'Y' means the partner holds a currently valid link to another item
                    // of the same document. That link is ended one second before now, so the
                    // BETWEEN test on the current time no longer matches it and the partner moves
                    // onto this item.
                    if (dr["EXISTHTR"].ToString() == "Y")
                    {
                        mSqlString = @"
UPDATE RM_DOCITEMPARTNER SET VALIDTO = @BEFORESEC WHERE IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDDOC) AND IDPARTNER = @IDP
 AND @NOW BETWEEN VALIDFROM AND VALIDTO
";
                        pars = new ParameterCollection(mDB);
                        pars.AddLong("IDDOC", IdDocument);
                        pars.AddLong("IDP", dr["IDPARTNER"]);
                        pars.AddDateTime("NOW", DateTime.Now);
                        pars.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));

                        mDB.ExecuteNonQuery(mSqlString, pars);
                    }

                    // A checked partner without a link to this item gets a new one, valid from now
                    // until Lib.sMaxDate. ID must already be set by base.Save.
                    if (dr["ASSIGNED"].ToString() == "N")
                    {
                        mSqlString = "INSERT INTO RM_DOCITEMPARTNER VALUES (RM_DOCITEMPARTNER_SEQ.NEXTVAL, @ID, @IDP, @NOW, @MAXDATE)";
                        pars = new ParameterCollection(mDB);
                        pars.AddLong("ID", ID);
                        pars.AddDateTime("NOW", DateTime.Now);
                        pars.AddLong("IDP", dr["IDPARTNER"]);
                        pars.AddDateTime("MAXDATE", Lib.sMaxDate);

                        mDB.ExecuteNonQuery(mSqlString, pars);
                    }
                }
                else
                {
                    // An unchecked partner that is currently linked has its interval closed rather
                    // than its row deleted, so earlier links stay on record.
                    if (dr["ASSIGNED"].ToString() == "Y")
                    {
                        mSqlString = "UPDATE RM_DOCITEMPARTNER SET VALIDTO = @BEFORESEC WHERE IDDOCUMENTITEM = @ID AND IDPARTNER = @IDP AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                        pars = new ParameterCollection(mDB);
                        pars.AddLong("ID", ID);
                        pars.AddDateTime("NOW", DateTime.Now);
                        pars.AddLong("IDP", dr["IDPARTNER"]);
                        pars.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));

                        mDB.ExecuteNonQuery(mSqlString, pars);
                    }
                }
            }

            // nakonec si zrusim itemy, na kterych uz nejsou participanti
            mSqlString = @"
UPDATE RM_DOCUMENTITEM DI
    SET DI.IDDOCUMENTITEMSTATETYPE = (SELECT IDDOCUMENTITEMSTATETYPE FROM RM_DOCUMENTITEMSTATETYPE WHERE CODE = 'CANCELED'),
        DI.LASTLYEDITEDAT = @NOW,
        DI.LASTLYEDITEDBY = 'PART_ZERO'
WHERE DI.IDDOCUMENT = @IDDOC
AND (SELECT COUNT(1) FROM RM_DOCITEMPARTNER DIP WHERE DIP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN DIP.VALIDFROM AND DIP.VALIDTO) = 0
AND DI.IDDOCUMENTITEMSTATETYPE <> (SELECT IDDOCUMENTITEMSTATETYPE FROM RM_DOCUMENTITEMSTATETYPE WHERE CODE = 'CANCELED')
";
            // Every item of the document that has no link valid at this moment is cancelled. This
            // includes items emptied by the moves above, and this item itself if no partner was
            // checked. Already cancelled items are skipped, so their edit stamp is kept.
            pars = new ParameterCollection(mDB);
            pars.AddLong("IDDOC", IdDocument);
            pars.AddDateTime("NOW", DateTime.Now);

            mDB.ExecuteNonQuery(mSqlString, pars);
        }

        /// <summary>
        /// Returns base.Save's value on success; a negative base result is turned into -1 after a
        /// rollback.
        /// </summary>
        public long Save(long aIdUser, string aUser, Hashtable aPartnerList, isrQuestionnaire.Answer[] aAnswers)
        {
            try
            {
                mDB.BeginTransaction();

                long mRetVal = base.Save("INPROCESS", aIdUser, aUser, true);
                if (mRetVal >= 0)
                {
                    long mMainPartner = -1;

                    // Has to follow base.Save, because the inserts use this item's ID and the
                    // chosen main partner is passed to the questionnaire.
                    SavePartners(aPartnerList, out mMainPartner);

                    long mIdQuest = mQuestionnaire.Save(aIdUser, aUser, mMainPartner, aAnswers);

                    // If no RM_DOCUMENTITEMEX row exists for this item, the UPDATE changes nothing
                    // and raises no error.
                    mSqlString = @"UPDATE RM_DOCUMENTITEMEX SET IDQUESTIONNAIRE = @IDQUESTIONNAIRE WHERE IDDOCUMENTITEM = @ID";

                    ParameterCollection pars = new ParameterCollection(mDB);
                    pars.AddLong("ID", ID);
                    pars.AddLong("IDQUESTIONNAIRE", mIdQuest);

                    mDB.ExecuteNonQuery(mSqlString, pars);
                }

                if (mRetVal >= 0)
                    mDB.CommitTransaction();
                else
                {
                    try
                    {
                        // A failing rollback is ignored so that the -1 result still reaches the
                        // caller.
                        mDB.RollbackTransaction();
                    }
                    catch
                    {
                    }
                    return -1;
                }
                return mRetVal;
            }
            catch (Exception ex)
            {
                // On any exception the transaction is rolled back, ignoring rollback errors, and
                // the exception is rethrown.
                try
                {
                    mDB.RollbackTransaction();
                }
                catch
                {
                }
                throw ex;
            }
        }

        /// <summary>
        /// With aOnlyChecked true, returns the partners currently linked to this item. With false,
        /// returns every financed member of the groups of the folder's latest main approval
        /// procedure, flagged for SavePartners.
        /// </summary>
        public DataTable GetPartnerList(bool aOnlyChecked)
        {
            DataTable mDT = new DataTable();

            ParameterCollection pars = new ParameterCollection(mDB);

            if (aOnlyChecked)
            {
                // The display name and identifier depend on partner type. Types 1 and 3, or type 4
                // whose second type is 1 or 3, use NAME and IDENTNUMBER; all others use surname
                // plus first name and IDENTIFICATIONNUMBER.
                mSqlString = @"
SELECT P.IDPARTNER, DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNERNAME,
    DECODE(P.IDPARTNERTYPE, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, 4, DECODE(P.IDPARTNERTYPE2, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, P.IDENTIFICATIONNUMBER), P.IDENTIFICATIONNUMBER) PARTNERIDENT
FROM RM_DOCITEMPARTNER D JOIN RM_PARTNER P ON (P.IDPARTNER = D.IDPARTNER)
WHERE D.IDDOCUMENTITEM = @ID AND @NOW BETWEEN D.VALIDFROM AND D.VALIDTO
";
                pars.AddLong("ID", mID);
                pars.AddDateTime("NOW", DateTime.Now);
            }
            else
            {
                // najdu financovane subjekty ve skupine, kdyby sm nenasel jeste document item, tak se nahodi do pole vsecky financovane subjekty
                // jinak se vezmou vsechny z toho stavajiciho zaznamu

                // edit: 6.12.2018 - posledni finalni process v group builderu - !!!!! to je proto, ze 1) jsou ty skupiny finalni 2) jinak se to rozsypalo na alfa vprostred processu
                long mFolderApprovalProcedure = isrEssApprovalFolder.GetLatestIdMainApprovalProcedure(mDB, isrFolder.GetIdFolderOfDocument(mDB, IdDocument));

                // ASSIGNED is 'Y' when the member's valid link is to this item. EXISTHTR is 'Y'
                // when the link is to another item of this document whose state type is not 4.
                // Because of the outer join, a member with several valid links yields several
                // rows, and one with none yields a single row with both flags 'N'.
                mSqlString = @"
SELECT M.IDPARTNER, M.MAINPARTNER, M.OUTFROMGROUP, M.IDSUBFOLDER,
    P.CODE IDSD, DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNERNAME,
    DECODE(P.IDPARTNERTYPE, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, 4, DECODE(P.IDPARTNERTYPE2, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, P.IDENTIFICATIONNUMBER), P.IDENTIFICATIONNUMBER) PARTNERIDENT,
    DECODE(P.IDPARTNERTYPE, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')',
        4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')'),
        P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')') PARTNER,
    DECODE(DP.IDDOCUMENTITEM, @ID, 'Y', 'N') ASSIGNED,
    DECODE(DP.IDDOCUMENTITEM, NULL, 'N', @ID, 'N', 'Y') EXISTHTR
FROM ID_LMGROUPMEMBER M JOIN ID_LMGROUP G ON (G.IDLMGROUP = M.IDLMGROUP)
    JOIN RM_PARTNER P ON (P.IDPARTNER = M.IDPARTNER)
    LEFT OUTER JOIN RM_DOCITEMPARTNER DP ON (DP.IDPARTNER = P.IDPARTNER AND @NOW BETWEEN DP.VALIDFROM AND DP.VALIDTO AND DP.IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDDOC AND IDDOCUMENTITEMSTATETYPE <> 4))
WHERE G.IDAPPROVALPROCEDURE = @IDAP AND M.FINANCED = 'Y'
ORDER BY DECODE(M.MAINPARTNER, 'Y', 1, 2), PARTNERNAME
";

                pars.AddLong("ID", mID);
                pars.AddLong("IDDOC", IdDocument);
                pars.AddLong("IDAP", mFolderApprovalProcedure);
                pars.AddDateTime("NOW", DateTime.Now);
            }

            // Both branches share pars, whose parameters were added to match the query chosen
            // above.
            mDB.FillDataTable(mDT, mSqlString, pars);

            return mDT;
        }

        /// <summary>
        /// Runs one partner query per item to fill the PARTNERS column, which the first query
        /// selects as NULL so that the column exists.
        /// </summary>
        public static DataTable GetItems(DBLib aDb, object aIdDocument)
        {
            string mSqlString = @"
SELECT IDDOCUMENTITEM, CODE, NULL PARTNERS FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @ID AND IDDOCUMENTITEMSTATETYPE <> (SELECT IDDOCUMENTITEMSTATETYPE FROM RM_DOCUMENTITEMSTATETYPE WHERE CODE = 'CANCELED')";

            ParameterCollection mPars = new ParameterCollection(aDb);
            mPars.AddLong("ID", aIdDocument);

            DataTable mDT = new DataTable();
            aDb.FillDataTable(mDT, mSqlString, mPars);

            mSqlString = @"SELECT DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNERNAME FROM RM_DOCITEMPARTNER D JOIN RM_PARTNER P ON (P.IDPARTNER = D.IDPARTNER) WHERE D.IDDOCUMENTITEM = @ID AND @NOW BETWEEN D.VALIDFROM AND D.VALIDTO";

            string mResult;
            DataTable mDT2;

            foreach (DataRow dr in mDT.Rows)
            {
                mPars = new ParameterCollection(aDb);
                mPars.AddLong("ID", dr["IDDOCUMENTITEM"]);
                // Each item's query reads its own current time, so links that expire during the
                // loop may count for one item and not for the next.
                mPars.AddDateTime("NOW", DateTime.Now);

                mDT2 = new DataTable();
                aDb.FillDataTable(mDT2, mSqlString, mPars);

                mResult = string.Empty;
                foreach (DataRow dr2 in mDT2.Rows)
                {
                    if (mResult.Length > 0)
                        mResult += ",";

                    mResult += dr2["PARTNERNAME"].ToString();
                }

                // A list longer than 50 characters is cut to 48 plus "...". For example, a
                // 60-character list becomes 51 characters.
                if (mResult.Length > 50)
                    mResult = mResult.Substring(0, 48) + "...";

                dr["PARTNERS"] = mResult;
            }

            return mDT;
        }
    }
}
