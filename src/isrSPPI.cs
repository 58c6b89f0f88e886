/*
 * Reads and versions the reference data behind the SPPI test admin pages, and checks whether the
 * limits in a folder have their SPPI test filled in. The state and product-type lookup lists are
 * kept in the ASP.NET application cache for sCacheExpirationTime minutes. Every other read goes
 * straight to the database through a DBLib and a ParameterCollection whose names match the @
 * placeholders in the SQL. Questions, product templates, request-type settings and help texts keep
 * their history: a save ends the current row by pulling its VALIDTO back and inserts a new row
 * with a sequence id, so reads filter on a moment between VALIDFROM and VALIDTO. Answers are the
 * exception and are overwritten in place. IsFilledAllTests ties the pieces together by combining
 * product templates, request-type settings and the stored state values of each limit and sublimit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using cz.belletix.db;
using System.Web;
using cz.belletix.ISRBase;
using log4net;

namespace cz.belletix.ISRCorporateBase
{
    /// <summary>
    /// Třída pro práci s tabulkami pro SPPI testing na stránkách Admin.
    /// </summary>
    public class isrSPPI
    {
        //hodnota expiration timeu v hodnota CacheDIV
        public static readonly int sCacheExpirationTime = 20; // in minuts

        /// <summary>
        /// Each Save method's catch block writes its exception here before returning false;
        /// ClearSPPIAnswForLimit and the read methods do not catch or log.
        /// </summary>
        private static readonly ILog m_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region získání dat pro combo - statické číselníky

        /// <summary>
        /// Vrací název stavu SPPI testu podle ID
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aIdState">aIdState</param>
        public static string GetStateTypeNameByID(DBLib aDb, int aIdState)
        {
            // Looks the name up in the cached state list instead of querying the database; an ID
            // with no matching row gives "".
            DataTable lDt = GetStateTypes(aDb, false);
            // DataTable.Select filter expression; aIdState is an int, so the literal holds only
            // digits and an optional minus sign.
            DataRow[] lDrs = lDt.Select("IDSPPISTATETYPE=" + aIdState.ToString());
            return lDrs.Length > 0 ? lDrs[0]["NAME"].ToString() : "";
        }

        /// <summary>
        /// Vrací název stavu SPPI testu podle Code
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aCode">aCode</param>
        public static string GetStateTypeNameByCode(DBLib aDb, string aCode)
        {
            DataTable lDt = GetStateTypes(aDb, false);
            // Single quotes are doubled so a code containing a quote stays one string literal in
            // the filter, e.g. O'K becomes 'O''K'; a null code is searched as "".
            DataRow[] lDrs = lDt.Select("CODE='" + (aCode ?? "").Replace("'", "''") + "'");
            return lDrs.Length > 0 ? lDrs[0]["NAME"].ToString() : "";
        }       

        /// <summary>
        /// Returns the state list from the application cache under the key "SPPIStates" and loads
        /// it from ID_SPPISTATETYPE only on a miss. The cached DataTable is one object handed to
        /// every caller until it expires, so callers must not change its rows. HttpContext.Current
        /// must exist, so this runs only inside a web request.
        /// </summary>
        public static DataTable GetStateTypes(DBLib aDb, bool aInclEmptyRow = false)
        {
            DataTable lDt;

            if (HttpContext.Current.Cache["SPPIStates"] == null)
            {
                lDt = new DataTable();
                String nSql = @"SELECT IDSPPISTATETYPE, CODE, NAME, NOTE
                                      FROM ID_SPPISTATETYPE";
                ParameterCollection npc = new ParameterCollection(aDb);
                aDb.FillDataTable(lDt, nSql, npc);

                // The blank row at index 0 gives a combo an empty first choice; its ID and CODE
                // are null, so the lookups above never match it.
                if (aInclEmptyRow)
                {
                    lDt.Rows.InsertAt(lDt.NewRow(), 0);
                }

                // Absolute expiry: a table loaded at 10:00 is reloaded on the first call after
                // 10:20, however often it was read in between, because sliding expiration is
                // switched off.
                HttpContext.Current.Cache.Insert("SPPIStates", lDt, null,
                                                 System.DateTime.Now.AddMinutes(sCacheExpirationTime),
                                                 System.Web.Caching.Cache.NoSlidingExpiration);
            }
            else
            {
                lDt = (DataTable)HttpContext.Current.Cache["SPPIStates"];
            }

            return lDt;
        }

        #endregion

        #region otázky z tabulky ID_SPPIQUESTION

        /// <summary>
        /// Vrací všechny otázky
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aDateSeek">aDateSeek</param>
        /// <param name="aIncludeInvalid">Oznamuje zda se mají nastavit pouze aktivní data(false) nebo i neplatné(true). 
        /// Default je false. (volitelný parametr)</param>
        public static DataTable GetSPPIQuestionsAll(DBLib aDb, DateTime aDateSeek, bool aIncludeInvalid = false)
        {
            DataTable lTable = new DataTable();
            // With aIncludeInvalid false, only questions valid at aDateSeek are returned. With
            // true the WHERE is dropped, so every version, ended ones included, is listed and one
            // question can appear several times under different ids.
            string lWhere = aIncludeInvalid ? "" : "WHERE @DTNOW BETWEEN VALIDFROM AND VALIDTO ";
            string lSql = @"SELECT IDSPPIQUESTION, NAMECZ, TEXTCZ TEXT, HELPTEXTCZ HELPTEXT, BMTANSWER, ORDERNUM, VERSION, VALIDFROM, VALIDTO
                                  FROM ID_SPPIQUESTION 
                                  " + lWhere + @"
                                  ORDER BY ORDERNUM";
            ParameterCollection npc = new ParameterCollection(aDb);
            // @DTNOW is bound only when the WHERE uses it, which keeps the parameters in step with
            // the placeholders in the SQL.
            if (!aIncludeInvalid)
            {
                npc.AddDateTime("DTNOW", aDateSeek);
            }
            aDb.FillDataTable(lTable, lSql, npc);
            return lTable;
        }

        /// <summary>
        /// Vrací všechny otázky korespondující s odpověďmi
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aIdDocumentItem">aIdDocumentItem</param>
        public static DataTable GetSPPIQuestionsByAnswAll(DBLib aDb, long aIdDocumentItem)
        {
            DataTable lTable = new DataTable();
            // Questions that have at least one current answer for the document item and are
            // themselves current, in ORDERNUM order; a question answered only by ended answers, or
            // whose version has ended, is left out.
            string lSql = @"SELECT Q.IDSPPIQUESTION, Q.NAMECZ, Q.TEXTCZ TEXT, Q.HELPTEXTCZ HELPTEXT, Q.BMTANSWER, Q.VERSION 
                                  FROM ID_SPPIQUESTION Q
                                  WHERE Q.IDSPPIQUESTION IN (
                                    SELECT DISTINCT ANS.IDSPPIQUESTION
                                    FROM ID_SPPIANSWER ANS 
                                    WHERE @NOW BETWEEN ANS.VALIDFROM AND ANS.VALIDTO AND 
                                          ANS.IDDOCUMENTITEM = @IDDI)
                                  AND @NOW BETWEEN Q.VALIDFROM AND Q.VALIDTO 
                                  ORDER BY Q.ORDERNUM";
            ParameterCollection npc = new ParameterCollection(aDb);
            npc.AddLong("IDDI", aIdDocumentItem);
            // Validity is judged at the current moment, not at a caller-chosen date as in
            // GetSPPIQuestionsAll.
            npc.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(lTable, lSql, npc);
            return lTable;
        }

        /// <summary>
        /// Vrací odpovědi pro limit dle zvoleného ID.
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aIdDocumentItem">aIdDocumentItem</param>
        public static DataTable GetSPPIAnswForLimit(DBLib aDb, long aIdDocumentItem)
        {
            DataTable lTable = new DataTable();
            // Current answers of the item, both limit-level and sublimit ones, sorted by question
            // and then sublimit so each question's answers come together.
            string lSql = @"SELECT IDSPPIQUESTION, ANSWER, IDCORPSUBLIMIT
                                  FROM ID_SPPIANSWER
                                  WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND IDDOCUMENTITEM = @IDDI
                                  ORDER BY IDSPPIQUESTION, IDCORPSUBLIMIT";
            ParameterCollection npc = new ParameterCollection(aDb);
            npc.AddLong("IDDI", aIdDocumentItem);
            npc.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(lTable, lSql, npc);
            return lTable;
        }

        /// <summary>
        /// Ukládá otázky - modifikace + vložení new
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aQuestions">aQuestions</param>
        /// <param name="aUser">aUser</param>
        public static bool SaveSPPIQuestions(DBLib aDb, DataTable aQuestions, string aUser)
        {
            bool lSuccess;
            DateTime lNow = DateTime.Now;
            // Reset for every modified row below; they stay 0 for a question with no current
            // version, which then becomes version 1 with clone-from 0.
            long lIdQCloneFrom = 0;
            int lVers = 0;
            DataTable lTable = new DataTable();
            String lSql;
            string lIns = string.Empty;
            ParameterCollection lParams;

            // Begin transaction
            aDb.BeginTransaction();

            // Every statement below shares the transaction opened above, so the removals, the
            // endings and the inserts commit or roll back together.
            try
            {
                //Sestavení seznamu IDSPPIQUESTION
                foreach (DataRow dr in aQuestions.Rows)
                {
                    // Every grid row must carry a numeric IDSPPIQUESTION: Convert.ToInt64 throws
                    // on DBNull, which lands in the catch and rolls back. Example: ids 12 and 15
                    // build "12,15," and the trim below leaves "12,15".
                    lIns = lIns + Convert.ToInt64(dr["IDSPPIQUESTION"]) + ",";
                }
                if (lIns.Length > 0)
                    lIns = lIns.Substring(0, lIns.Length - 1);

                //Deaktivace těch neexistujících
                lSql = @"UPDATE ID_SPPIQUESTION SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @USR, LASTLYEDITEDAT = @NOW
                                      WHERE  @NOW BETWEEN VALIDFROM AND VALIDTO AND IDSPPIQUESTION NOT IN (" + lIns + ")";
                // Ends the current questions whose ids are absent from the grid, i.e. rows removed
                // there. It runs before the loop because the loop inserts rows with new sequence
                // ids that are not in the list; run afterwards, this update would end those fresh
                // versions too.
                lParams = new ParameterCollection(aDb);
                lParams.AddDateTime("NOW", lNow);
                // One second before the save moment, so an ended row no longer satisfies @NOW
                // BETWEEN VALIDFROM AND VALIDTO while the new version does. With lNow at 10:00:00,
                // the old row closes at 09:59:59 and the new one opens at 10:00:00. The other save
                // methods use the same offset.
                lParams.AddDateTime("BEFORSEC", lNow.AddSeconds(-1));
                lParams.AddString("USR", aUser);
                aDb.ExecuteNonQuery(lSql, lParams);

                //Update a insert všech prwcků
                foreach (DataRow dr in aQuestions.Rows)
                {
                    //Provádí se modifikace
                    if (!string.IsNullOrEmpty(dr["Modify"].ToString()))
                    {
                        //načtení původní verze
                        lSql = @"SELECT IDSPPIQUESTION, VERSION
                                       FROM ID_SPPIQUESTION
                                       WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND IDSPPIQUESTION = @IDQ";
                        lParams = new ParameterCollection(aDb);
                        lParams.AddLong("IDQ", dr["IDSPPIQUESTION"].ToString());
                        lParams.AddDateTime("NOW", lNow);
                        // A fresh table per question, so Rows[0] is this question's current version.
                        lTable = aDb.GetDataTable(lSql, lParams);

                        // Cleared per row so that a row without a current version, such as one
                        // added in the grid, does not inherit the previous question's id and
                        // version.
                        lIdQCloneFrom = 0;
                        lVers = 0;
                        if (lTable.Rows.Count > 0)
                        {
                            // Remembers the version being replaced; the insert links to it through
                            // IDCLONEDFROM and numbers itself one higher.
                            lIdQCloneFrom = Convert.ToInt64(lTable.Rows[0]["IDSPPIQUESTION"]);
                            lVers = Convert.ToInt32(lTable.Rows[0]["VERSION"]);

                            //deaktualizace původní verze
                            lSql = @"UPDATE ID_SPPIQUESTION SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @USR, LASTLYEDITEDAT = @NOW
                                           WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND IDSPPIQUESTION = @IDQ";
                            // Ends exactly the version just read, using the same lNow, so the
                            // select and the update see the same row.
                            lParams = new ParameterCollection(aDb);
                            lParams.AddLong("IDQ", lIdQCloneFrom);
                            lParams.AddString("USR", aUser);
                            lParams.AddDateTime("BEFORSEC", lNow.AddSeconds(-1));
                            lParams.AddDateTime("NOW", lNow);
                            aDb.ExecuteNonQuery(lSql, lParams);
                        }
                        
                        //insert nové verze
                        lSql = @"INSERT INTO ID_SPPIQUESTION (IDSPPIQUESTION, NAMECZ, TEXTCZ, HELPTEXTCZ, BMTANSWER, ORDERNUM, VERSION, IDCLONEDFROM, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
                                       VALUES (ID_SPPIQUESTION_SEQ.NEXTVAL, @NAM, @TX, @HT, @BMT, @ONUM, @VE, @IDCF, @NOW, TO_DATE('31.12.2999','DD.MM.YYYY'), @USR, @NOW)";
                        // The new version takes its id from ID_SPPIQUESTION_SEQ, so a question's
                        // id changes on every modification, and the grid's old id afterwards names
                        // the ended row. Name, text, help text, BMT answer and order come from the
                        // grid row.
                        lParams = new ParameterCollection(aDb);
                        lParams.AddString("NAM", dr["NAMECZ"].ToString());
                        lParams.AddString("TX", dr["TEXT"].ToString());
                        lParams.AddString("HT", dr["HELPTEXT"].ToString());
                        lParams.AddString("BMT", dr["BMTANSWER"].ToString());
                        lParams.AddInt("ONUM", Convert.ToInt32(dr["ORDERNUM"]));
                        // Example: replacing version 3 inserts version 4; a question with no
                        // current row gets 0 + 1 = 1.
                        lParams.AddInt("VE", lVers + 1);
                        // 0 when nothing was replaced; otherwise the id of the version that has
                        // just been ended.
                        lParams.AddString("IDCF", lIdQCloneFrom);
                        lParams.AddDateTime("NOW", lNow);
                        lParams.AddString("USR", aUser);
                        aDb.ExecuteNonQuery(lSql, lParams);
                    }
                }

                // Commit transaction
                aDb.CommitTransaction();
                lSuccess = true;
            }
            catch (Exception e)
            {
                m_log.Error(e);

                // Rollback transaction
                aDb.RollbackTransaction();
                // Any exception, including a grid value that fails to convert, undoes every ending
                // and insert of this call, so the tables hold either the whole save or none of it.
                lSuccess = false;
            }

            return lSuccess;
        }

        /// <summary>
        /// Uloží odpověď dané otázky (upraví stávající nebo vloží novou pro odpovídající limit/dílčí limit).
        /// Volá se při uložení položky.
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aIdDocumentItem">aIdDocumentItem</param>
        /// <param name="aIdQuestion">aIdQuestion</param>
        /// <param name="aIdSublimit">aIdSublimit</param>
        /// <param name="aValue">aValue</param>
        /// <param name="aUser">aUser</param>
        public static bool SaveSPPIQuestionAnswer(DBLib aDb, long aIdDocumentItem, long aIdQuestion, long? aIdSublimit, int aValue, string aUser)
        {
            // One timestamp serves the lookup, the update and the insert, so VALIDFROM, CREATEDAT
            // and LASTLYEDITEDAT agree. This method opens no transaction of its own.
            DateTime lNow = DateTime.Now;
            DataTable lTable = new DataTable();
            // Without a sublimit the search matches only the limit's own answer (IDCORPSUBLIMIT
            // is null), so answers of the item's sublimits are left untouched.
            String lSql = @"SELECT IDSPPIANSWER
                                  FROM ID_SPPIANSWER
                                  WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND IDDOCUMENTITEM = @IDDI AND IDSPPIQUESTION = @IDQ";
            ParameterCollection npc = new ParameterCollection(aDb);
            npc.AddLong("IDDI", aIdDocumentItem);
            npc.AddLong("IDQ", aIdQuestion);
            npc.AddDateTime("NOW", lNow);
            if (aIdSublimit.HasValue)
            {
                lSql += " AND IDCORPSUBLIMIT = @IDSL";
                // The sublimit narrows the lookup to that sublimit's own answer row.
                npc.AddLong("IDSL", (long)aIdSublimit);
            }
            else
            {
                lSql += " AND IDCORPSUBLIMIT IS NULL";
            }
            // The lookup sits outside the try, so a failure here reaches the caller as an
            // exception instead of a false result.
            long lIdAns = aDb.GetLongResult(lSql, npc);

            try
            {
                // A positive id means a current answer already exists for this item, question and
                // sublimit, and it is overwritten rather than versioned.
                if (lIdAns > 0)
                {
                    //upravuje se stávající řádek
                    lSql = @"UPDATE ID_SPPIANSWER SET ANSWER = @ANSW, LASTLYEDITEDBY = @USR, LASTLYEDITEDAT = @NOW
                                   WHERE IDSPPIANSWER = @IDSA";
                    npc = new ParameterCollection(aDb);
                    npc.AddLong("IDSA", lIdAns);
                    // Maps the integer to the stored flag: 1 gives "Y", 0 gives "N" and -1 gives
                    // "X"; any positive value counts as Y and any negative one as X.
                    npc.AddString("ANSW", aValue > 0 ? "Y" : aValue == 0 ? "N" : "X");
                    npc.AddString("USR", aUser);
                    npc.AddDateTime("NOW", lNow);

                    aDb.ExecuteNonQuery(lSql, npc);
                }
                else
                {
                    //vkládá se dosud neexistující odpověď
                    lSql = @"INSERT INTO ID_SPPIANSWER (IDSPPIANSWER, IDDOCUMENTITEM, {0}IDSPPIQUESTION, ANSWER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
                                       VALUES (ID_SPPIANSWER_SEQ.NEXTVAL, @IDDI, {1}@IDQ, @ANSW, @NOW, TO_DATE('31.12.2999','DD.MM.YYYY'), @USR, @NOW)";
                    npc = new ParameterCollection(aDb);
                    npc.AddLong("IDDI", aIdDocumentItem);
                    npc.AddLong("IDQ", aIdQuestion);
                    npc.AddString("ANSW", aValue > 0 ? "Y" : aValue == 0 ? "N" : "X");
                    npc.AddDateTime("NOW", lNow);
                    npc.AddString("USR", aUser);
                    if (!aIdSublimit.HasValue)
                    {
                        // Without a sublimit, both placeholders vanish and IDCORPSUBLIMIT is left
                        // out of the column list, which matches the IS NULL lookup above.
                        lSql = string.Format(lSql, "", "");
                    }
                    else
                    {
                        // With a sublimit, the column and its @IDSL value are spliced in together,
                        // so the column list and the value list stay aligned.
                        lSql = string.Format(lSql, @"IDCORPSUBLIMIT, ", @"@IDSL, ");
                        npc.AddLong("IDSL", (long)aIdSublimit);
                    }

                    aDb.ExecuteNonQuery(lSql, npc);
                }

                return true;
            }
            catch (Exception e)
            {
                m_log.Error(e);
                // The error is logged and reported as false; no rollback happens here.
                return false;
            }
        }

        /// <summary>
        /// Zneplatní odpovědi v ID_SPPIANSWER pro limit/sublimit. Nejedná se o save
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aIdDocumentItem">aIdDocumentItem</param>
        /// <param name="aUser">aUser</param>
        public static void ClearSPPIAnswForLimit(DBLib aDb, long aIdDocumentItem, string aUser)
        {
            // Ends every current answer of the item in one statement, limit-level and sublimit
            // answers alike, since the filter has no IDCORPSUBLIMIT condition. The rows stay in
            // the table with VALIDTO one second before now. Exceptions are not caught here and
            // reach the caller.
            DateTime lNow = DateTime.Now;
            String lSql = @"UPDATE ID_SPPIANSWER SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @USR, LASTLYEDITEDAT = @NOW
                                  WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND IDDOCUMENTITEM = @IDDI";
            ParameterCollection npc = new ParameterCollection(aDb);
            npc.AddLong("IDDI", aIdDocumentItem);
            npc.AddString("USR", aUser);
            npc.AddDateTime("BEFORSEC", lNow.AddSeconds(-1));
            npc.AddDateTime("NOW", lNow);

            aDb.ExecuteNonQuery(lSql, npc);
        }

        #endregion

        #region produkty tabulky ID_SPPIPRODUCT

        /// <summary>
        /// Vrací všechny definice produktů
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aIncludeInvalid">aIncludeInvalid</param>
        /// <param name="aFilterString">aFilterString</param>
        public static DataTable GetSPPIProductAll(DBLib aDb, bool aIncludeInvalid, string aFilterString)
        {
            DataTable lTable = new DataTable();
            string lWhere = aIncludeInvalid ? "" : "WHERE @NOW BETWEEN P.VALIDFROM AND P.VALIDTO ";
            if (!string.IsNullOrEmpty(aFilterString))
            {
                // Example: with aIncludeInvalid false and the filter F.CODE='R', the clause
                // becomes WHERE @NOW BETWEEN P.VALIDFROM AND P.VALIDTO AND F.CODE='R'; with true
                // it is just WHERE F.CODE='R'. The filter is pasted in as SQL text, so it must be
                // a valid condition over the aliases P and A to F.
                lWhere = (lWhere.Length > 0 ? lWhere + @"AND " : "WHERE ") + aFilterString + " ";
            }
            // The inner joins drop any template whose RCCG, product type, limit tree, product or
            // SPPI product type row is missing. Only the sublimit is a LEFT JOIN, so templates
            // without a sublimit appear with a null SUBLIMITNAME.
            string lSql = @"SELECT P.IDSPPIPRODUCT, A.NAME PRODUCTRCCGNAME, B.NAME PRODUCTTYPENAME, C.NAME LIMITTREENAME, D.NAME PRODUCTNAME, E.NAME SUBLIMITNAME, 
                                         F.NAME SPPIPRODUCTTYPENAME, P.IDSPPIPRODUCTTYPE, P.OPCEINLIMIT, P.VALIDFROM, P.VALIDTO 
                                  FROM ID_SPPIPRODUCT P 
                                  JOIN RM_LIST A ON (A.IDLIST = P.IDLISTPRODUCTRCCG) 
                                  JOIN RM_LIST B ON (B.IDLIST = P.IDLISTPRODUCTTYPE) 
                                  JOIN RM_LIST C ON (C.IDLIST = P.IDLISTLIMITTREE) 
                                  JOIN RM_LIST D ON (D.IDLIST = P.IDLISTPRODUCT) 
                                  LEFT JOIN RM_LIST E ON (E.IDLIST = P.IDLISTSUBLIMIT) 
                                  JOIN ID_SPPIPRODUCTTYPE F ON (F.IDSPPIPRODUCTTYPE = P.IDSPPIPRODUCTTYPE) 
                                  " + lWhere + @"
                                  ORDER BY A.NAME, B.NAME, C.NAME, D.NAME, E.NAME";
            ParameterCollection npc = new ParameterCollection(aDb);
            if (!aIncludeInvalid)
            {
                npc.AddDateTime("NOW", DateTime.Now);
            }
            aDb.FillDataTable(lTable, lSql, npc);
            return lTable;
        }

        /// <summary>
        /// Ukládá produkty - modifikace + vložení new
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aProducts">aProducts</param>
        /// <param name="aUser">aUser</param>
        public static bool SaveSPPIProducts(DBLib aDb, DataTable aProducts, string aUser)
        {
            bool lSuccess;
            DateTime lNow = DateTime.Now;
            DataTable lTable = new DataTable();
            String lSql;
            ParameterCollection lParams;

            // Begin transaction
            aDb.BeginTransaction();

            try
            {
                foreach (DataRow dr in aProducts.Rows)
                {
                    // Only rows with a non-empty Modify are handled; DBNull turns into "" and
                    // counts as unmodified. The table must have a Modify column, or the lookup
                    // throws and the whole save rolls back.
                    if (!string.IsNullOrEmpty(dr["Modify"].ToString()))
                    {
                        lSql = @"SELECT IDSPPIPRODUCT,IDLISTPRODUCTRCCG, IDLISTPRODUCTTYPE, IDLISTLIMITTREE, IDLISTPRODUCT, IDLISTSUBLIMIT, IDSPPIPRODUCTTYPE, OPCEINLIMIT
                                              FROM ID_SPPIPRODUCT
                                              WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND IDSPPIPRODUCT = @IDP";
                        lParams = new ParameterCollection(aDb);
                        lParams.AddLong("IDP", dr["IDSPPIPRODUCT"].ToString());
                        lParams.AddDateTime("NOW", lNow);
                        lTable = aDb.GetDataTable(lSql, lParams);

                        // A modified row without a current template is skipped, so this method
                        // replaces templates but never creates them.
                        if (lTable.Rows.Count > 0)
                        {
                            DataRow lDr = lTable.Rows[0];

                            //deaktualizace původní verze
                            lSql = @"UPDATE ID_SPPIPRODUCT SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @USR, LASTLYEDITEDAT = @NOW
                                           WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND IDSPPIPRODUCT = @IDP";
                            lParams = new ParameterCollection(aDb);
                            lParams.AddLong("IDP", Convert.ToInt64(lDr["IDSPPIPRODUCT"]));
                            lParams.AddString("USR", aUser);
                            lParams.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
                            lParams.AddDateTime("NOW", lNow);
                            aDb.ExecuteNonQuery(lSql, lParams);

                            //insert nové verze
                            lSql = @"INSERT INTO ID_SPPIPRODUCT (IDSPPIPRODUCT, IDLISTPRODUCTRCCG, IDLISTPRODUCTTYPE, IDLISTLIMITTREE, IDLISTPRODUCT, {0}IDSPPIPRODUCTTYPE, OPCEINLIMIT, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
                                           VALUES (ID_SPPIPRODUCT_SEQ.NEXTVAL, @IDPRCCG, @IDPT, @IDLT, @IDP, {1}@IDSPT, @OP, @NOW, TO_DATE('31.12.2999','DD.MM.YYYY'), @USR, @NOW)";
                            // The list keys (RCCG, product type, limit tree, product and sublimit)
                            // are copied from the stored row, so the grid can change only
                            // IDSPPIPRODUCTTYPE and OPCEINLIMIT.
                            lParams = new ParameterCollection(aDb);
                            lParams.AddLong("IDPRCCG", Convert.ToInt64(lDr["IDLISTPRODUCTRCCG"]));
                            lParams.AddLong("IDPT", Convert.ToInt64(lDr["IDLISTPRODUCTTYPE"]));
                            lParams.AddLong("IDLT", Convert.ToInt64(lDr["IDLISTLIMITTREE"]));
                            lParams.AddLong("IDP", Convert.ToInt64(lDr["IDLISTPRODUCT"]));
                            lParams.AddLong("IDSPT", Convert.ToInt64(dr["IDSPPIPRODUCTTYPE"]));
                            lParams.AddString("OP", dr["OPCEINLIMIT"].ToString());
                            lParams.AddDateTime("NOW", lNow);
                            lParams.AddString("USR", aUser);
                            // {0} and {1} become the IDLISTSUBLIMIT column and @IDSL when the
                            // stored row has a sublimit, or nothing when it is null, so no
                            // parameter is bound for a null sublimit.
                            lSql = string.Format(lSql, (lDr["IDLISTSUBLIMIT"] == DBNull.Value ? "" : @"IDLISTSUBLIMIT, "), (lDr["IDLISTSUBLIMIT"] == DBNull.Value ? "" : @"@IDSL, "));
                            if (lDr["IDLISTSUBLIMIT"] != DBNull.Value)
                            {
                                lParams.AddLong("IDSL", Convert.ToInt64(lDr["IDLISTSUBLIMIT"]));
                            }
                            aDb.ExecuteNonQuery(lSql, lParams);
                        }
                    }
                }
                // Commit transaction
                aDb.CommitTransaction();
                lSuccess = true;
            }
            catch (Exception e)
            {
                m_log.Error(e);

                // Rollback transaction
                aDb.RollbackTransaction();
                lSuccess = false;
            }

            return lSuccess;
        }

        /// <summary>
        /// Vrací SppiProductType pro danou žádost. Slouží k tomu abychom zjistili, které struktury se mohou objevit pro daný produkt - VYHOVUJICI, CASTECNE_VYHOV a NEVYHOVUJICI
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aIdListProductRCCG">aIdListProductRCCG</param>
        /// <param name="aIdListProductType">aIdListProductType</param>
        /// <param name="aIdListLimitTree">aIdListLimitTree</param>
        /// <param name="aIdListProduct">aIdListProduct</param>
        /// <param name="aDateSeek">aDateSeek</param>
        public static DataTable GetSPPIProductType(DBLib aDb, long aIdListProductRCCG, long aIdListProductType, long aIdListLimitTree, long aIdListProduct, DateTime aDateSeek)
        {
            DataTable lTable = new DataTable();
            // All current templates for the four list ids at aDateSeek, possibly several that
            // differ in IDLISTSUBLIMIT, each with the CODE of its SPPI product type;
            // IsFilledAllTests searches these codes for 'R'.
            string lSql = @"SELECT P.IDLISTSUBLIMIT, P.IDSPPIPRODUCTTYPE, PT.CODE
                                  FROM ID_SPPIPRODUCT P
                                  JOIN ID_SPPIPRODUCTTYPE PT ON (PT.IDSPPIPRODUCTTYPE = P.IDSPPIPRODUCTTYPE)
                                  WHERE @DTNOW BETWEEN P.VALIDFROM AND P.VALIDTO AND 
                                        P.IDLISTPRODUCTRCCG = @IDLPRC AND
                                        P.IDLISTPRODUCTTYPE = @IDLPT AND
                                        P.IDLISTLIMITTREE = @IDLLT AND
                                        P.IDLISTPRODUCT = @IDLP";

            ParameterCollection npc = new ParameterCollection(aDb);
            npc.AddDateTime("DTNOW", aDateSeek);
            npc.AddLong("IDLPRC", aIdListProductRCCG);
            npc.AddLong("IDLPT", aIdListProductType);
            npc.AddLong("IDLLT", aIdListLimitTree);
            npc.AddLong("IDLP", aIdListProduct);
            aDb.FillDataTable(lTable, lSql, npc);
            return lTable;
        }

        #endregion

        #region číselník tabulky ID_SPPIPRODUCTTYPE

        /// <summary>
        /// Vrací seznam SppiProductTypes
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aInclEmptyRow">aInclEmptyRow</param>
        public static DataTable GetSPPIProductTypes(DBLib aDb, bool aInclEmptyRow = false)
        {
            DataTable lDt;

            // The same absolute-expiry cache pattern as GetStateTypes, under its own key
            // "SPPIProductTypes".
            if (HttpContext.Current.Cache["SPPIProductTypes"] == null)
            {
                lDt = new DataTable();
                String nSql = @"SELECT IDSPPIPRODUCTTYPE, CODE, NAME, NOTE
                                      FROM ID_SPPIPRODUCTTYPE";
                ParameterCollection npc = new ParameterCollection(aDb);
                aDb.FillDataTable(lDt, nSql, npc);

                if (aInclEmptyRow)
                {
                    lDt.Rows.InsertAt(lDt.NewRow(), 0);
                }

                HttpContext.Current.Cache.Insert("SPPIProductTypes", lDt, null,
                                                 System.DateTime.Now.AddMinutes(sCacheExpirationTime),
                                                 System.Web.Caching.Cache.NoSlidingExpiration);
            }
            else
            {
                lDt = (DataTable)HttpContext.Current.Cache["SPPIProductTypes"];
            }

            return lDt;
        }

        /// <summary>
        /// Vrací informaci, zda je limit s danými parametry v tabulce šablon ID_SPPIPRODUCT uveden jako
        /// "zahrnutý v limitu pro OPCE"
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aIdListProductRCCG">aIdListProductRCCG</param>
        /// <param name="aIdListProductType">aIdListProductType</param>
        /// <param name="aIdListLimitTree">aIdListLimitTree</param>
        /// <param name="aIdListProduct">aIdListProduct</param>
        public static bool IsLimitIncludeOpce(DBLib aDb, long aIdListProductRCCG, long aIdListProductType, long aIdListLimitTree, long aIdListProduct)
        {
            bool lResult = false;
            DataTable lTable = new DataTable();
            String lSql = @"SELECT OPCEINLIMIT
                                  FROM ID_SPPIPRODUCT 
                                  WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND 
                                        IDLISTPRODUCTRCCG = @IDLPRC AND
                                        IDLISTPRODUCTTYPE = @IDLPT AND
                                        IDLISTLIMITTREE = @IDLLT AND
                                        IDLISTPRODUCT = @IDLP";
            ParameterCollection npc = new ParameterCollection(aDb);
            npc.AddDateTime("NOW", DateTime.Now);
            npc.AddLong("IDLPRC", aIdListProductRCCG);
            npc.AddLong("IDLPT", aIdListProductType);
            npc.AddLong("IDLLT", aIdListLimitTree);
            npc.AddLong("IDLP", aIdListProduct);
            aDb.FillDataTable(lTable, lSql, npc);
            // The first current template decides: OPCEINLIMIT "Y" gives true, while any other
            // value, or no matching template, gives false. The query has no ORDER BY, so when
            // several templates match, the database's row order picks the value.
            if (lTable.Rows.Count > 0)
                lResult = lTable.Rows[0]["OPCEINLIMIT"].ToString() == "Y";
            return lResult;
        }

        #endregion

        #region nastavení typu žádostí tabulky ID_SPPIREQUESTTYPE

        /// <summary>
        /// Vrací informaci, zda je/není pro danou žádost/žádosti povinné SPPI testování
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aIdListRequestType">aIdListRequestType</param>
        public static string GetSPPIRequestType(DBLib aDb, long aIdListRequestType)
        {
            string lResult = "";
            String lSql = @"SELECT SPPIREQUIRED
                                  FROM ID_SPPIREQUESTTYPE
                                  WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND IDLISTREQUESTTYPE = @IDLRT";
            ParameterCollection npc = new ParameterCollection(aDb);
            npc.AddDateTime("NOW", DateTime.Now);
            npc.AddLong("IDLRT", aIdListRequestType);
            // Returns the SPPIREQUIRED value of the request type's current setting, as the string
            // produced by DBLib.GetResult.
            lResult = aDb.GetResult(lSql, npc);
            return lResult;
        }

        /// <summary>
        /// Vrací všechny nastavení typů žádostí
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aIncludeInvalid">aIncludeInvalid</param>
        public static DataTable GetSPPIRequestTypeAll(DBLib aDb, bool aIncludeInvalid)
        {
            DataTable lTable = new DataTable();
            // With aIncludeInvalid true, all versions are listed, so one request type can appear
            // once per saved version.
            string lWhere = aIncludeInvalid ? "" : "WHERE @NOW BETWEEN R.VALIDFROM AND R.VALIDTO ";
            string lSql = @"SELECT R.IDSPPIREQUESTTYPE, R.IDLISTREQUESTTYPE, R.SPPIREQUIRED, VERSION, A.NAME REQUESTTYPENAME, R.VALIDFROM, R.VALIDTO 
                                  FROM ID_SPPIREQUESTTYPE R 
                                  JOIN RM_LIST A ON (A.IDLIST = R.IDLISTREQUESTTYPE) 
                                  " + lWhere + @"
                                  ORDER BY A.NAME";
            ParameterCollection npc = new ParameterCollection(aDb);
            if (!aIncludeInvalid)
            {
                npc.AddDateTime("NOW", DateTime.Now);
            }
            aDb.FillDataTable(lTable, lSql, npc);
            return lTable;
        }

        /// <summary>
        /// Ukládá nastavení typů žádostí - modifikace + vložení new
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aProducts">aProducts</param>
        /// <param name="aUser">aUser</param>
        public static bool SaveSPPIRequestTypes(DBLib aDb, DataTable aProducts, string aUser)
        {
            bool lSuccess;
            DateTime lNow = DateTime.Now;
            DataTable lTable = new DataTable();
            String lSql;
            ParameterCollection lParams;

            // Begin transaction
            aDb.BeginTransaction();

            try
            {
                foreach (DataRow dr in aProducts.Rows)
                {
                    // Same versioning as SaveSPPIProducts: only modified rows with a current
                    // version are replaced. IDLISTREQUESTTYPE comes from the stored row and only
                    // SPPIREQUIRED comes from the grid.
                    if (!string.IsNullOrEmpty(dr["Modify"].ToString()))
                    {
                        lSql = @"SELECT IDSPPIREQUESTTYPE, IDLISTREQUESTTYPE, VERSION
                                              FROM ID_SPPIREQUESTTYPE
                                              WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND IDSPPIREQUESTTYPE = @IDRT";
                        lParams = new ParameterCollection(aDb);
                        lParams.AddLong("IDRT", dr["IDSPPIREQUESTTYPE"].ToString());
                        lParams.AddDateTime("NOW", lNow);
                        lTable = aDb.GetDataTable(lSql, lParams);

                        if (lTable.Rows.Count > 0)
                        {
                            DataRow lDr = lTable.Rows[0];

                            //deaktualizace původní verze
                            lSql = @"UPDATE ID_SPPIREQUESTTYPE SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @USR, LASTLYEDITEDAT = @NOW
                                           WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND IDSPPIREQUESTTYPE = @IDRT";
                            lParams = new ParameterCollection(aDb);
                            lParams.AddLong("IDRT", Convert.ToInt64(lDr["IDSPPIREQUESTTYPE"]));
                            lParams.AddString("USR", aUser);
                            lParams.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
                            lParams.AddDateTime("NOW", lNow);
                            aDb.ExecuteNonQuery(lSql, lParams);

                            //insert nové verze
                            lSql = @"INSERT INTO ID_SPPIREQUESTTYPE (IDSPPIREQUESTTYPE, IDLISTREQUESTTYPE, SPPIREQUIRED, VERSION, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
                                           VALUES (ID_SPPIREQUESTTYPE_SEQ.NEXTVAL, @IDLRT, @SR, @VER, @NOW, TO_DATE('31.12.2999','DD.MM.YYYY'), @USR, @NOW)";
                            lParams = new ParameterCollection(aDb);
                            lParams.AddLong("IDLRT", Convert.ToInt64(lDr["IDLISTREQUESTTYPE"]));
                            lParams.AddString("SR", dr["SPPIREQUIRED"].ToString());
                            // Example: ending version 2 inserts version 3.
                            lParams.AddLong("VER", Convert.ToInt64(lDr["VERSION"]) + 1);
                            lParams.AddDateTime("NOW", lNow);
                            lParams.AddString("USR", aUser);
                            aDb.ExecuteNonQuery(lSql, lParams);
                        }
                    }
                }
                // Commit transaction
                aDb.CommitTransaction();
                lSuccess = true;
            }
            catch (Exception e)
            {
                m_log.Error(e);

                // Rollback transaction
                aDb.RollbackTransaction();
                lSuccess = false;
            }

            return lSuccess;
        }

        /// <summary>
        /// Vrací informaci, zda je v seznamu ID typů žádostí žádost kde je pole SPPIRequired='Y' - povinné SPPI testování
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aIdListRequestTypes">aIdListRequestTypes</param>
        /// <param name="aDateSeek">aDateSeek</param>
        public static bool IsSPPIRequestTypeY(DBLib aDb, List<long> aIdListRequestTypes, DateTime aDateSeek)
        {
            //Sestavení seznamu request types pro where podmínky
            string lIns = string.Empty;
            // Example: ids 5 and 7 build "5,7," and the trim leaves "5,7" for the IN list. The ids
            // are longs, so the text holds only digits, commas and minus signs.
            aIdListRequestTypes.ForEach(x => lIns += x + ",");
            // An empty list returns false without querying the database.
            if (lIns.Length > 0)
                lIns = lIns.Substring(0, lIns.Length - 1);
            else
                return false;

            string lSql = @"SELECT COUNT(*)
                                  FROM ID_SPPIREQUESTTYPE 
                                  WHERE @DTNOW BETWEEN VALIDFROM AND VALIDTO AND IDLISTREQUESTTYPE IN (" + lIns + ") AND SPPIREQUIRED = 'Y'";
            ParameterCollection npc = new ParameterCollection(aDb);
            npc.AddDateTime("DTNOW", aDateSeek);

            // True when at least one of the listed request types has a setting valid at aDateSeek
            // with SPPIREQUIRED = 'Y'.
            return aDb.GetLongResult(lSql, npc) > 0;
        }

        #endregion

        #region helptexty tabulky ID_HELPTEXT

        /// <summary>
        /// Vrací helptext, který pro zadaný kód (k požadavku)
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aHelpCode">aHelpCode</param>
        public static string GetHelpText(DBLib aDb, string aHelpCode)
        {
            string lResult = "";
            String lSql = @"SELECT HELPTEXTCZ HELPTEXT
                                  FROM ID_HELPTEXT
                                  WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND CODE = @CODE";
            ParameterCollection npc = new ParameterCollection(aDb);
            npc.AddString("CODE", aHelpCode);
            npc.AddDateTime("NOW", DateTime.Now);
            // Looks up the current help text for the code through DBLib.GetResult.
            lResult = aDb.GetResult(lSql, npc);
            return lResult;
        }

        /// <summary>
        /// Vrací všechny helptexty
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aIncludeInvalid">aIncludeInvalid</param>
        public static DataTable GetHelptextsAll(DBLib aDb, bool aIncludeInvalid)
        {
            DataTable lTable = new DataTable();
            string lWhere = aIncludeInvalid ? "" : "WHERE @NOW BETWEEN VALIDFROM AND VALIDTO ";
            string lSql = @"SELECT IDHELPTEXT, CODE, HELPTEXTCZ HELPTEXT, VALIDFROM, VALIDTO
                                  FROM ID_HELPTEXT " + lWhere + @"
                                  ORDER BY CODE";
            ParameterCollection npc = new ParameterCollection(aDb);
            if (!aIncludeInvalid)
            {
                npc.AddDateTime("NOW", DateTime.Now);
            }
            aDb.FillDataTable(lTable, lSql, npc);
            return lTable;
        }

        /// <summary>
        /// Vrací helptext k OPCE
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aIncludeInvalid">aIncludeInvalid</param>
        public static DataTable GetHelptextOpce(DBLib aDb, bool aIncludeInvalid)
        {
            DataTable lTable = new DataTable();
            // The condition starts with AND because the query already has WHERE CODE =
            // 'IFRS_OPCE'.
            string lWhere = aIncludeInvalid ? "" : " AND @NOW BETWEEN VALIDFROM AND VALIDTO ";
            string lSql = @"SELECT IDHELPTEXT, CODE, HELPTEXTCZ HELPTEXT, VALIDFROM, VALIDTO
                                  FROM ID_HELPTEXT 
                                  WHERE CODE = 'IFRS_OPCE'" + lWhere + @"
                                  ORDER BY CODE";
            ParameterCollection npc = new ParameterCollection(aDb);
            if (!aIncludeInvalid)
            {
                npc.AddDateTime("NOW", DateTime.Now);
            }
            aDb.FillDataTable(lTable, lSql, npc);
            return lTable;
        }

        /// <summary>
        /// Ukládá helptexty - modifikace + vložení new
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aHelptexts">aHelptexts</param>
        /// <param name="aUser">aUser</param>
        public static bool SaveHelpTexts(DBLib aDb, DataTable aHelptexts, string aUser)
        {
            bool lSuccess;
            DateTime lNow = DateTime.Now;
            DataTable lTable = new DataTable();
            String lSql;
            string lIns = string.Empty;
            ParameterCollection lParams;

            // Begin transaction
            aDb.BeginTransaction();

            try
            {
                //Sestavení seznamu IDHELPTEXT 
                foreach (DataRow dr in aHelptexts.Rows)
                {
                    lIns += Convert.ToInt64(dr["IDHELPTEXT"]) + ",";
                }
                if (lIns.Length > 0)
                    lIns = lIns.Substring(0, lIns.Length - 1);

                //Deaktivace těch neexistujících
                lSql = @"UPDATE ID_HELPTEXT SET VALIDTO = @NOW, LASTLYEDITEDBY = @USR, LASTLYEDITEDAT = @NOW
                                      WHERE  @NOW BETWEEN VALIDFROM AND VALIDTO AND IDHELPTEXT NOT IN (" + lIns + ")";
                // Help texts missing from the grid are ended with VALIDTO set to @NOW itself, not
                // one second earlier. As in SaveSPPIQuestions, this runs before the inserts so
                // that the new ids do not fall under NOT IN.
                lParams = new ParameterCollection(aDb);
                lParams.AddDateTime("NOW", lNow);
                lParams.AddString("USR", aUser);
                aDb.ExecuteNonQuery(lSql, lParams);

                //Update a insert všech prwcků
                foreach (DataRow dr in aHelptexts.Rows)
                {
                    if (!string.IsNullOrEmpty(dr["Modify"].ToString()))
                    {
                        lSql = @"SELECT IDHELPTEXT
                                       FROM ID_HELPTEXT
                                       WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND IDHELPTEXT = @IDH";
                        lParams = new ParameterCollection(aDb);
                        lParams.AddLong("IDH", dr["IDHELPTEXT"].ToString());
                        lParams.AddDateTime("NOW", lNow);
                        lTable = aDb.GetDataTable(lSql, lParams);

                        // Unlike products and request types, a modified row with no current
                        // version is still inserted below, so new help texts are created here from
                        // the grid's CODE and text; the table carries no VERSION column.
                        if (lTable.Rows.Count > 0)
                        {
                            //deaktualizace původní verze
                            lSql = @"UPDATE ID_HELPTEXT SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @USR, LASTLYEDITEDAT = @NOW
                                           WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND IDHELPTEXT = @IDH";
                            lParams = new ParameterCollection(aDb);
                            lParams.AddLong("IDH", Convert.ToInt64(lTable.Rows[0]["IDHELPTEXT"]));
                            lParams.AddString("USR", aUser);
                            lParams.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
                            lParams.AddDateTime("NOW", lNow);
                            aDb.ExecuteNonQuery(lSql, lParams);
                        }

                        //insert nové verze
                        lSql = @"INSERT INTO ID_HELPTEXT (IDHELPTEXT, CODE, HELPTEXTCZ, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
                                       VALUES (ID_HELPTEXT_SEQ.NEXTVAL, @CO, @HT, @NOW, TO_DATE('31.12.2999','DD.MM.YYYY'), @USR, @NOW)";
                        lParams = new ParameterCollection(aDb);
                        lParams.AddString("CO", dr["CODE"].ToString());
                        lParams.AddString("HT", dr["HELPTEXT"].ToString());
                        lParams.AddDateTime("NOW", lNow);
                        lParams.AddString("USR", aUser);
                        aDb.ExecuteNonQuery(lSql, lParams);
                    }
                }

                // Commit transaction
                aDb.CommitTransaction();
                lSuccess = true;
            }
            catch (Exception e)
            {
                m_log.Error(e);

                // Rollback transaction
                aDb.RollbackTransaction();
                lSuccess = false;
            }

            return lSuccess;
        }

        /// <summary>
        /// Ukládá helptext k OPCE - modifikace + vložení new
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aHelptextRow">aHelptextRow</param>
        /// <param name="aUser">aUser</param>
        public static bool SaveHelpTextOpce(DBLib aDb, DataRow aHelptextRow, string aUser)
        {
            bool lSuccess;
            DateTime lNow = DateTime.Now;
            DataTable lTable = new DataTable();
            String lSql;
            ParameterCollection lParams;

            // Begin transaction
            aDb.BeginTransaction();

            try
            {
                // When Modify is empty nothing is written, but the transaction is still opened and
                // then committed empty.
                if (!string.IsNullOrEmpty(aHelptextRow["Modify"].ToString()))
                {
                    lSql = @"SELECT IDHELPTEXT
                                          FROM ID_HELPTEXT
                                          WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND IDHELPTEXT = @IDH";
                    lParams = new ParameterCollection(aDb);
                    lParams.AddLong("IDH", aHelptextRow["IDHELPTEXT"].ToString());
                    lParams.AddDateTime("NOW", lNow);
                    aDb.FillDataTable(lTable, lSql, lParams);

                    if (lTable.Rows.Count > 0)
                    {
                        //deaktualizace původní verze
                        lSql = @"UPDATE ID_HELPTEXT SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @USR, LASTLYEDITEDAT = @NOW
                                       WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND IDHELPTEXT = @IDH";
                        lParams = new ParameterCollection(aDb);
                        lParams.AddLong("IDH", Convert.ToInt64(lTable.Rows[0]["IDHELPTEXT"]));
                        lParams.AddString("USR", aUser);
                        lParams.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
                        lParams.AddDateTime("NOW", lNow);
                        aDb.ExecuteNonQuery(lSql, lParams);
                    }

                    //insert nové verze
                    lSql = @"INSERT INTO ID_HELPTEXT (IDHELPTEXT, CODE, HELPTEXTCZ, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
                                   VALUES (ID_HELPTEXT_SEQ.NEXTVAL, 'IFRS_OPCE', @HT, @NOW, TO_DATE('31.12.2999','DD.MM.YYYY'), @USR, @NOW)";
                    // The code is fixed to 'IFRS_OPCE' in the SQL, so the row's CODE column is not
                    // read; GetHelptextOpce finds the text again by that same code.
                    lParams = new ParameterCollection(aDb);
                    lParams.AddString("HT", aHelptextRow["HELPTEXT"].ToString());
                    lParams.AddDateTime("NOW", lNow);
                    lParams.AddString("USR", aUser);
                    aDb.ExecuteNonQuery(lSql, lParams);
                }

                // Commit transaction
                aDb.CommitTransaction();
                lSuccess = true;
            }
            catch (Exception e)
            {
                m_log.Error(e);

                // Rollback transaction
                aDb.RollbackTransaction();
                lSuccess = false;
            }

            return lSuccess;
        }

        /// <summary>
        /// Vrací helptext pro danou konkrétní otázku SPPI testu
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aIdQuestion">aIdQuestion</param>
        public static string GetRequestHelpText(DBLib aDb, long aIdQuestion)
        {
            string lResult = "";
            // No validity filter: the id names one exact version, so the help text of an ended
            // question version is still returned.
            String lSql = @"SELECT HELPTEXTCZ HELPTEXT
                                  FROM ID_SPPIQUESTION
                                  WHERE IDSPPIQUESTION = @IDQ";
            ParameterCollection npc = new ParameterCollection(aDb);
            npc.AddLong("IDQ", aIdQuestion);
            lResult = aDb.GetResult(lSql, npc);
            return lResult;
        }

        #endregion

        #region Validace zadaní SPPI

        /// <summary>
        /// Určuje, zda mají ve složce všechny Limity a příslušné Sublimity, které podle podmínek 
        /// v číselníku mají mít vyplněné otázky testu, nastaven stav SPPI testu jiný než "bez testu".
        /// </summary>
        /// <param name="aDb">aDb</param>
        /// <param name="aIdFolder">aIdFolder</param>
        /// <param name="aDateSeek">aDateSeek</param>
        /// <param name="aCodeLanguage">aCodeLanguage</param>
        public static bool IsFilledAllTests(DBLib aDb, long aIdFolder, DateTime aDateSeek, string aCodeLanguage)
        {
            // Starts true and is only ever set to false. The loop does not stop at the first
            // failure, so every limit is visited; an empty folder, or one with no qualifying
            // limits, gives true.
            bool lResult = true;

            // Document items of type C_LIM or C_NWULIM whose state type is not 4, taken from
            // documents of type 'C_OLI/001' (document state type not 4) filed in the folder. The
            // LEFT JOIN keeps items without an ID_CORPLIMITPROPERTY row, and their product columns
            // arrive as DBNull.
            string lSql = @"SELECT DI.IDDOCUMENTITEM, CP.IDSPPISTATE, CP.IDPRODUCTRCCG, CP.IDPRODUCTTYPE, CP.IDLIMITTREE, CP.IDPRODUCT
                                  FROM RM_DOCUMENTITEM DI 
                                  JOIN RM_DOCUMENTITEMTYPE DIT ON(DIT.IDDOCUMENTITEMTYPE = DI.IDDOCUMENTITEMTYPE AND DIT.CODE IN ('C_LIM', 'C_NWULIM')) 
                                  LEFT OUTER JOIN ID_CORPLIMITPROPERTY CP ON(CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
                                  WHERE DI.IDDOCUMENTITEMSTATETYPE <> 4
                                        AND DI.IDDOCUMENT IN 
                                        (
                                            SELECT DF.IDDOCUMENT 
									        FROM RM_DOCINFOLDER DF 
									        JOIN RM_DOCUMENT D ON (DF.IDDOCUMENT = D.IDDOCUMENT AND D.IDDOCUMENTSTATETYPE <> 4) 
									        JOIN RM_DOCUMENTTYPE DT ON (D.IDDOCUMENTTYPE = DT.IDDOCUMENTTYPE AND DT.CODE = 'C_OLI/001') 
									        WHERE DF.IDFOLDER = @ID
                                        )
                                  ORDER BY DI.ORDERNUM";

            ParameterCollection npc = new ParameterCollection(aDb);
            npc.AddLong("ID", aIdFolder);
            DataTable lTable = new DataTable();
            aDb.FillDataTable(lTable, lSql, npc);

            foreach (DataRow dr in lTable.Rows)
            {
                // Every limit row with product values is run through the product-template lookup;
                // only when some matching template has product type code 'R' does the request-type
                // and state check below apply to it.
                if (dr["IDPRODUCTRCCG"] == DBNull.Value || dr["IDPRODUCTTYPE"] == DBNull.Value || dr["IDLIMITTREE"] == DBNull.Value || dr["IDPRODUCT"] == DBNull.Value)
                    continue;
                DataTable lPrTs = GetSPPIProductType(aDb, Convert.ToInt64(dr["IDPRODUCTRCCG"]), Convert.ToInt64(dr["IDPRODUCTTYPE"]), Convert.ToInt64(dr["IDLIMITTREE"]), Convert.ToInt64(dr["IDPRODUCT"]), aDateSeek);
                // Only limits whose templates include CODE 'R' go on to the request-type check;
                // all others are not checked at all.
                if (lPrTs.Rows.Count > 0 && lPrTs.Select("CODE='R'").Length > 0)
                {
                    //zvětve režim
                    List<long> lSppiTypes = new List<long>();
                    DataTable lTypes = new DataTable();
                    // The item's request types are its current ID_REQUESTDESCRIPTION entries.
                    // Validity here is judged at DateTime.Now, while the templates and
                    // request-type settings use aDateSeek.
                    lSql = @"SELECT R.IDLIST 
                                          FROM ID_REQUESTDESCRIPTION R 
                                          JOIN RM_LIST l ON L.IDLIST = R.IDLIST 
                                          WHERE R.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO ORDER BY L.ORDERNUM";
                    npc = new ParameterCollection(aDb);
                    npc.AddLong("IDDI", Convert.ToInt64(dr["IDDOCUMENTITEM"]));
                    npc.AddDateTime("NOW", DateTime.Now);
                    aDb.FillDataTable(lTypes, lSql, npc);
                    foreach (DataRow lDr in lTypes.Rows)
                    {
                        lSppiTypes.Add(Convert.ToInt64(lDr["IDLIST"]));
                    }
                    // When none of the item's request types requires SPPI, or the item has none
                    // (which IsSPPIRequestTypeY answers with false), the limit is not checked
                    // further.
                    if (IsSPPIRequestTypeY(aDb, lSppiTypes, aDateSeek))
                    {
                        //vyplňování SPPI je povinné
                        DataTable lSlt = new DataTable();
                        // Current sublimits of the limit; when there are any, their states replace
                        // the limit's own state in the check.
                        lSql = @"SELECT S.IDDOCUMENTITEM, S.IDSPPISTATE
                                              FROM ID_CORPSUBLIMIT S 
                                              WHERE S.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN S.VALIDFROM AND S.VALIDTO 
                                              ORDER BY S.ORDERNUM";
                        npc = new ParameterCollection(aDb);
                        npc.AddLong("IDDI", Convert.ToInt64(dr["IDDOCUMENTITEM"]));
                        npc.AddDateTime("NOW", DateTime.Now);
                        aDb.FillDataTable(lSlt, lSql, npc);
                        //má sublimit(y)
                        if (lSlt.Rows.Count > 0)
                        {
                            // Any sublimit in state BEZ_TESTU fails the folder. Example: two
                            // sublimits in BEZ_TESTU and another state give false, even when the
                            // limit's own state shows a test.
                            foreach (DataRow lDrTest in lSlt.Rows)
                            {
                                if(Convert.ToInt32(lDrTest["IDSPPISTATE"]) == (int)SPPIStateEnum.BEZ_TESTU)
                                {
                                    lResult = false;
                                }
                            }
                            // Skips the limit-level state check below, so with sublimits present,
                            // the limit's own IDSPPISTATE is never looked at.
                            continue;
                        }
                        // A limit without sublimits fails when its own IDSPPISTATE is missing (for
                        // example, no property row) or equals BEZ_TESTU.
                        if (dr["IDSPPISTATE"] == DBNull.Value || Convert.ToInt32(dr["IDSPPISTATE"]) == (int)SPPIStateEnum.BEZ_TESTU)
                        {
                            lResult = false;
                        }
                    }
                }
            }

            // True only if no checked limit or sublimit was found with a missing or BEZ_TESTU
            // state.
            return lResult;
        }
        #endregion
    }
}
