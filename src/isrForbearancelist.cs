/*
 * Reads and writes a checklist of questions, per-partner answers and partner memberships, keyed by
 * folder and approval procedure. All database work goes through DBLib with named parameters, and
 * new keys come from Oracle sequences. The readers build Forbearancelist, question, answer and
 * partner objects. When nothing has been saved yet, they fall back to the currently valid question
 * catalogue and mark the entries with id -1 or 0, so SaveForbearancelist knows to create rows.
 * Partner membership is time-sliced with VALIDFROM/VALIDTO, and rows are closed rather than
 * deleted. ModifyForbearanceListPartnersAut adds or closes automatic memberships from limit codes
 * and credit review status. SaveForbearancelist, InsertForbearancePartner and
 * RemoveForbearancePartner each run in their own transaction and roll back, log and rethrow on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using cz.belletix.db;
using log4net;

namespace cz.belletix.ISRCorporateBase
{
    /// <summary>
    /// Stateless static class; every method takes the DBLib to use, so the caller picks the
    /// connection and any surrounding transaction.
    /// </summary>
    public class isrForbearancelist
    {
        /// <summary>
        /// Logger for this class, used for debug output and for errors logged before rethrowing or
        /// before returning null.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static long ForbearancelistInsert(DBLib aDb, long idFolder, long idApprovalProcedure, string currentUser)
        {
            // long.MinValue is returned when a list already exists for the pair; the existing id
            // is not returned, so a caller that needs it uses GetForbearancelistId.
            var retVal = long.MinValue;
            // An insert happens only when the lookup reports long.MinValue, the value this class
            // treats as "no header row".
            if (GetForbearancelistId(aDb, idFolder, idApprovalProcedure) == long.MinValue)
            {
                var aParameter = new ParameterCollection(aDb);
                aParameter.AddLong("IDFOLDER", idFolder);
                aParameter.AddLong("IDAPPR", idApprovalProcedure);
                aParameter.AddString("USR", currentUser);
                aParameter.AddDateTime("NOW", DateTime.Now);
                // Idx receives the sequence-generated key through RETURNING ... INTO; the -1 seed
                // is replaced once the insert succeeds.
                var outputParam = aParameter.Add("Idx", -1);
                outputParam.Direction = ParameterDirection.Output;

                aDb.ExecuteNonQuery(
                  @"INSERT INTO ID_FORBEARANCELIST (IDFORBEARANCELIST, IDFOLDER, IDAPPROVALPROCEDURE, CREATEDBY, CREATEDAT)
                  VALUES ( ID_FORBEARANCELIST_SEQ.NEXTVAL, @IDFOLDER, @IDAPPR, @USR, @NOW)
                  RETURNING IDFORBEARANCELIST INTO @Idx",
                  aParameter);

                // The output value is parsed through its string form, so whatever numeric type the
                // provider returns becomes a long.
                retVal = long.Parse(outputParam.Value.ToString());
            }
            return retVal;
        }

        /// <summary>
        /// Returns the header id for a folder/approval pair as given by GetLongResult; callers in
        /// this class compare the result with long.MinValue to detect a missing list.
        /// </summary>
        public static long GetForbearancelistId(DBLib aDb, long idFolder, long idApprovalProcedure)
        {
            ParameterCollection aParameter = new ParameterCollection(aDb);
            aParameter.AddLong("IDFOLDER", idFolder);
            aParameter.AddLong("IDAPPR", idApprovalProcedure);

            return aDb.GetLongResult(@"SELECT IDFORBEARANCELIST
                                               FROM ID_FORBEARANCELIST 
                                               WHERE IDFOLDER = @IDFOLDER AND IDAPPROVALPROCEDURE = @IDAPPR", aParameter);
        }

    /// <summary>
    /// Lists the question catalogue that was valid at dateApprovalProcedure rather than at the
    /// current time, ordered by SEQNUMBER. Cells are read through GetValueOrDefault, so NULL
    /// columns become null strings, 0 or null.
    /// </summary>
    public static List<ForbearancelistQuestion> GetForbearancelistQuestions(DBLib db, long idFolder, bool isForView, DateTime dateApprovalProcedure)
    {
        List<ForbearancelistQuestion> retList = new List<ForbearancelistQuestion>();
        DataTable dt = new DataTable();
        ParameterCollection aParameter = new ParameterCollection(db);
        aParameter.AddDateTime("NOW", dateApprovalProcedure);
        // The literal 0 column fills IdForbearancelistQuestion with the same value
        // GetForbearancelist uses for questions that have no saved link.
        db.FillDataTable(dt, @"SELECT q.IDFORBEARANCEQUESTIONS, 0 IDFORBEARANCELISTQUESTION, q.CODE, q.QUESTION,  q.HELP, 
							q.ISTEXTINPUT, q.AUTANSWERFROM, q.LISTGROUPCODE, q.DEFAULTVAL, q.CONDITIONQUESTIONCODE
					  FROM ID_FORBEARANCEQUESTIONS q 
                                      WHERE @NOW BETWEEN q.VALIDFROM AND q.VALIDTO 
					  ORDER BY q.SEQNUMBER", aParameter);
        foreach (DataRow aRow in dt.Rows)
        {
            // IsTextInput is read as bool? here, so a NULL column yields null instead of the false
            // that GetForbearancelist gets.
            retList.Add(new ForbearancelistQuestion
            {
                IdForbearanceQuestion = GetValueOrDefault<long>(aRow, "IDFORBEARANCEQUESTIONS"),
                IdForbearancelistQuestion = GetValueOrDefault<long>(aRow, "IDFORBEARANCELISTQUESTION"),
                QuestionCode = GetValueOrDefault<string>(aRow, "CODE"),
                Question = GetValueOrDefault<string>(aRow, "QUESTION"),
                Help = GetValueOrDefault<string>(aRow, "HELP"),
                IsTextInput = GetValueOrDefault<bool?>(aRow, "ISTEXTINPUT"),
                ListgroupCode = GetValueOrDefault<string>(aRow, "LISTGROUPCODE"),
                DefaultVal = GetValueOrDefault<string>(aRow, "DEFAULTVAL"),
                AutAnswerFrom = GetValueOrDefault<string>(aRow, "AUTANSWERFROM"),
                ConditionQuestionCode = GetValueOrDefault<string>(aRow, "CONDITIONQUESTIONCODE")
            });
        }
        return retList;
    }

        /// <summary>
        /// Builds the full checklist for a folder/approval pair in three stages: the header, then
        /// the questions, then the answers for each question. IdForbearancelist stays -1 unless
        /// exactly one header row matches, and -1 is what sends SaveForbearancelist to its create
        /// branch.
        /// </summary>
        public static Forbearancelist GetForbearancelist(DBLib db, long idFolder, long idApprovalProcedure)
        {
            DataTable aDt = new DataTable();
            DataTable aDt2 = new DataTable();
            DataTable aDt3 = new DataTable();
            Forbearancelist fl = new Forbearancelist
            {
                IdForbearancelist = -1
            };
            ParameterCollection aParameter = new ParameterCollection(db);
            aParameter.AddLong("IDFOLDER", idFolder);
            aParameter.AddLong("IDAPPR", idApprovalProcedure);
            db.FillDataTable(aDt, @"SELECT IDFORBEARANCELIST, LASTLYEDITEDBY, LASTLYEDITEDAT
                                               FROM ID_FORBEARANCELIST 
                                               WHERE IDFOLDER = @IDFOLDER 
                                                  AND IDAPPROVALPROCEDURE = @IDAPPR", aParameter);
            // Both zero and several matching headers leave the id at -1.
            if (aDt.Rows.Count == 1)
            {
                DataRow rowFl = aDt.Rows[0];
                fl.IdForbearancelist = Convert.ToInt64(rowFl["IDFORBEARANCELIST"]);
                // Editor and edit time are copied only when LASTLYEDITEDBY is set, so UpdatedBy
                // and UpdatedDate keep their defaults for a list that was never edited.
                if (rowFl["LASTLYEDITEDBY"] != DBNull.Value)
                {
                    fl.UpdatedBy = rowFl["LASTLYEDITEDBY"].ToString();
                    fl.UpdatedDate = Convert.ToDateTime(rowFl["LASTLYEDITEDAT"]);
                }
            }

            // Each query gets its own parameter collection that holds only the names it binds.
            aParameter = new ParameterCollection(db);
            // With no saved list, questions come straight from the catalogue valid now, each with
            // link id 0 and an empty answer list, and no answer query is run.
            if (fl.IdForbearancelist == -1)
            {
                aParameter.AddDateTime("NOW", DateTime.Now);
                db.FillDataTable(aDt2, @"SELECT IDFORBEARANCEQUESTIONS, CODE, QUESTION, HELP, ISTEXTINPUT, LISTGROUPCODE, AUTANSWERFROM, 
                                                    SEQNUMBER, DEFAULTVAL, CONDITIONQUESTIONCODE, CANCHANGE    
                                               FROM ID_FORBEARANCEQUESTIONS 
                                               WHERE @NOW BETWEEN VALIDFROM AND VALIDTO 
                                               ORDER BY SEQNUMBER", aParameter);
                foreach (DataRow aRow in aDt2.Rows)
                {
                    fl.ForbearancelistQuestion.Add(new ForbearancelistQuestion
                    {
                        IdForbearancelistQuestion = 0,
                        IdForbearanceQuestion = GetValueOrDefault<long>(aRow, "IDFORBEARANCEQUESTIONS"),
                        QuestionCode = GetValueOrDefault<string>(aRow, "CODE"),
                        Question = GetValueOrDefault<string>(aRow, "QUESTION"),
                        Help = GetValueOrDefault<string>(aRow, "HELP"),
                        IsTextInput = GetValueOrDefault<bool>(aRow, "ISTEXTINPUT"),
                        ListgroupCode = GetValueOrDefault<string>(aRow, "LISTGROUPCODE"),
                        DefaultVal = GetValueOrDefault<string>(aRow, "DEFAULTVAL"),
                        AutAnswerFrom = GetValueOrDefault<string>(aRow, "AUTANSWERFROM"),
                        ConditionQuestionCode = GetValueOrDefault<string>(aRow, "CONDITIONQUESTIONCODE"),
                        CanChange = GetValueOrDefault<string>(aRow, "CANCHANGE"),
                        SeqNumber = GetValueOrDefault<long>(aRow, "SEQNUMBER"),
                        ForbearancelistAnswerList = new List<ForbearancelistAnswer>()
                    });
                }
            }
            else
            {
                // A saved list shows the questions linked to it, each with its link id, ordered by
                // catalogue SEQNUMBER.
                aParameter.AddLong("IDFL", fl.IdForbearancelist);

                db.FillDataTable(aDt2, @"SELECT flq.IDFORBEARANCELISTQUESTION, fq.IDFORBEARANCEQUESTIONS, fq.CODE, fq.QUESTION, fq.HELP, fq.ISTEXTINPUT, fq.LISTGROUPCODE, fq.AUTANSWERFROM, 
                                                    fq.SEQNUMBER, fq.DEFAULTVAL, fq.CONDITIONQUESTIONCODE, fq.CANCHANGE  
                                                   FROM  ID_FORBEARANCELISTQUESTION flq 
                                                   JOIN ID_FORBEARANCEQUESTIONS fq ON (fq.IDFORBEARANCEQUESTIONS = flq.IDFORBEARANCEQUESTIONS) 
                                                   WHERE flq.IDFORBEARANCELIST = @IDFL 
                                                   ORDER BY fq.SEQNUMBER", aParameter);

                // A header with no linked questions falls back to the currently valid catalogue.
                // aDt2 is reused so the loop below handles both cases in the same way.
                if (aDt2.Rows.Count == 0)
                {
                    aParameter = new ParameterCollection(db);
                    aParameter.AddDateTime("NOW", DateTime.Now);
                    db.FillDataTable(aDt2, @"SELECT IDFORBEARANCEQUESTIONS, CODE, QUESTION, HELP, ISTEXTINPUT, LISTGROUPCODE, AUTANSWERFROM, 
                                                    SEQNUMBER, DEFAULTVAL, CONDITIONQUESTIONCODE, CANCHANGE    
                                               FROM ID_FORBEARANCEQUESTIONS 
                                               WHERE @NOW BETWEEN VALIDFROM AND VALIDTO 
                                               ORDER BY SEQNUMBER", aParameter);
                    foreach (DataRow aRow in aDt2.Rows)
                    {
                        // The catalogue query selects no IDFORBEARANCELISTQUESTION; each fallback
                        // row gets 0 in the column left in aDt2 by the linked-question query,
                        // which marks the row as unlinked.
                        aRow["IDFORBEARANCELISTQUESTION"] = 0;
                    }
                }

                // Runs once per question row, in SEQNUMBER order; each question triggers its own
                // answer query.
                foreach (DataRow aRow in aDt2.Rows)
                {
                    var flq = new ForbearancelistQuestion
                    {
                        IdForbearancelistQuestion = GetValueOrDefault<long>(aRow, "IDFORBEARANCELISTQUESTION"),
                        IdForbearanceQuestion = GetValueOrDefault<long>(aRow, "IDFORBEARANCEQUESTIONS"),
                        QuestionCode = GetValueOrDefault<string>(aRow, "CODE"),
                        Question = GetValueOrDefault<string>(aRow, "QUESTION"),
                        Help = GetValueOrDefault<string>(aRow, "HELP"),
                        IsTextInput = GetValueOrDefault<bool>(aRow, "ISTEXTINPUT"),
                        ListgroupCode = GetValueOrDefault<string>(aRow, "LISTGROUPCODE"),
                        DefaultVal = GetValueOrDefault<string>(aRow, "DEFAULTVAL"),
                        AutAnswerFrom = GetValueOrDefault<string>(aRow, "AUTANSWERFROM"),
                        ConditionQuestionCode = GetValueOrDefault<string>(aRow, "CONDITIONQUESTIONCODE"),
                        CanChange = GetValueOrDefault<string>(aRow, "CANCHANGE"),
                        SeqNumber = GetValueOrDefault<long>(aRow, "SEQNUMBER"),
                        ForbearancelistAnswerList = new List<ForbearancelistAnswer>()
                    };

                    // Answers are loaded with one query per question, keyed by the question's link
                    // id.
                    aParameter = new ParameterCollection(db);
                    aParameter.AddLong("IDFLQ", flq.IdForbearancelistQuestion);

                    // aDt3 is reused across questions, so it is cleared first; otherwise a
                    // question would also receive the previous question's answer rows.
                    aDt3.Clear();
                    db.FillDataTable(aDt3, @"SELECT IDFORBEARANCELISTQUESTION, IDFORBEARANCELISTANSWER, IDFORBEARANCELISTPARTNER, ANSWER, ANSWERTEXT, IDSTEP
                                                   FROM ID_FORBEARANCELISTANSWER
                                                   WHERE IDFORBEARANCELISTQUESTION = @IDFLQ ", aParameter);
                    foreach (DataRow aRow3 in aDt3.Rows)
                    {
                        // Answer is read as long?, so a NULL ANSWER stays null;
                        // SaveForbearancelist relies on HasValue to tell empty answers apart.
                        flq.ForbearancelistAnswerList.Add(new ForbearancelistAnswer
                        {
                            IdForbearancelistAnswer = GetValueOrDefault<long>(aRow3, "IDFORBEARANCELISTANSWER"), 
                            IdForbearancelistQuestion = GetValueOrDefault<long>(aRow3, "IDFORBEARANCELISTQUESTION"), 
                            IdForbearancelistPartner = GetValueOrDefault<long>(aRow3, "IDFORBEARANCELISTPARTNER"), 
                            Answer = GetValueOrDefault<long?>(aRow3, "ANSWER"), 
                            AnswerText = GetValueOrDefault<string>(aRow3, "ANSWERTEXT")
                        });
                    }
                    fl.ForbearancelistQuestion.Add(flq);
                }
            }
            return fl;
        }

        /// <summary>
        /// Counts the list's partner rows whose validity window contains the current time, that is,
        /// memberships not yet closed by RemoveForbearancePartner.
        /// </summary>
        public static long GetActivePartnersCount(DBLib aDb, long idForbearancelist)
        {
            ParameterCollection aParameter = new ParameterCollection(aDb);
            aParameter.AddLong("IDFL", idForbearancelist);
            aParameter.AddDateTime("NOW", DateTime.Now);

            return aDb.GetLongResult(@"SELECT Count(1) 
                  FROM ID_FORBEARANCELISTPARTNER 
                  WHERE IDFORBEARANCELIST = @IDFL AND 
                        @NOW BETWEEN VALIDFROM AND VALIDTO", aParameter);
        }

        /// <summary>
        /// Same count, restricted to rows inserted with type 'AUT', the type that
        /// ModifyForbearanceListPartnersAut writes.
        /// </summary>
        public static long GetAutPartnerCnt(DBLib aDb, long idForbearancelist)
        {
            ParameterCollection aParameter = new ParameterCollection(aDb);
            aParameter.AddLong("IDFL", idForbearancelist);
            aParameter.AddDateTime("NOW", DateTime.Now);

            return aDb.GetLongResult(@"SELECT Count(1) 
                  FROM ID_FORBEARANCELISTPARTNER 
                  WHERE IDFORBEARANCELIST = @IDFL AND 
                        INSERTED = 'AUT' AND
                        @NOW BETWEEN VALIDFROM AND VALIDTO", aParameter);
        }

        /// <summary>
        /// Returns the currently valid partners of the list for the folder/approval pair, joined to
        /// RM_PARTNER for display. Ordering by INSERTED and then CREATEDAT keeps entries of one
        /// insertion type together.
        /// </summary>
        public static List<ForbearancelistPartner> GetActivePartners(DBLib aDb, long idFolder, long idApprovalProcedure)
        {
            List<ForbearancelistPartner> retVal = new List<ForbearancelistPartner>();
            DataTable aDt = new DataTable();
            ParameterCollection aParameter = new ParameterCollection(aDb);
            aParameter.AddLong("IDFOLDER", idFolder);
            aParameter.AddLong("IDAPPR", idApprovalProcedure);
            aParameter.AddDateTime("NOW", DateTime.Now);
            // PARTNERNAME uses NAME for IDPARTNERTYPE 1 or 3. Type 4 repeats that test on
            // IDPARTNERTYPE2. Anything else gives SURNAME, a space and FIRSTNAME1; for example,
            // type 4 with IDPARTNERTYPE2 = 2 gives "SURNAME FIRSTNAME1".
            aDb.FillDataTable(aDt, @"SELECT p.IDFORBEARANCELISTPARTNER, p.IDPARTNER, p.INSERTED, pa.COCONUT, 
                    DECODE(pa.IDPARTNERTYPE, 1, pa.NAME, 3, pa.NAME, 4, DECODE(pa.IDPARTNERTYPE2, 1, pa.NAME, 3, pa.NAME, pa.SURNAME || ' ' || pa.FIRSTNAME1), pa.SURNAME || ' ' || pa.FIRSTNAME1) PARTNERNAME
                  FROM ID_FORBEARANCELIST fl 
                  JOIN ID_FORBEARANCELISTPARTNER p ON (p.IDFORBEARANCELIST = fl.IDFORBEARANCELIST) 
                  JOIN RM_PARTNER pa ON (pa.IDPARTNER = p.IDPARTNER) 
                  WHERE fl.IDFOLDER = @IDFOLDER AND 
                        fl.IDAPPROVALPROCEDURE = @IDAPPR AND 
                        @NOW BETWEEN p.VALIDFROM AND p.VALIDTO
                  ORDER BY p.INSERTED, p.CREATEDAT", aParameter);

            foreach (DataRow aRow in aDt.Rows)
            {
                retVal.Add(new ForbearancelistPartner()
                {
                    IdForbearancelistPartner = GetValueOrDefault<long>(aRow, "IDFORBEARANCELISTPARTNER"),
                    IdPartner = GetValueOrDefault<long>(aRow, "IDPARTNER"),
                    Inserted = GetValueOrDefault<string>(aRow, "INSERTED"),
                    PartnerName = GetValueOrDefault<string>(aRow, "PARTNERNAME"),
                    Coconut = GetValueOrDefault<string>(aRow, "COCONUT")
                });
            }
        
            return retVal;
        }

        /// <summary>
        /// Lighter variant that returns only the ids of currently valid 'AUT' rows, oldest first.
        /// The AUT filter sits in the join condition. ModifyForbearanceListPartnersAut uses it to
        /// decide which partners may be removed automatically.
        /// </summary>
        public static List<ForbearancelistPartner> GetActivePartnersAut(DBLib aDb, long idFolder, long idApprovalProcedure)
        {
            List<ForbearancelistPartner> retVal = new List<ForbearancelistPartner>();
            DataTable aDt = new DataTable();
            ParameterCollection aParameter = new ParameterCollection(aDb);
            aParameter.AddLong("IDFOLDER", idFolder);
            aParameter.AddLong("IDAPPR", idApprovalProcedure);
            aParameter.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(aDt, @"SELECT p.IDFORBEARANCELISTPARTNER, p.IDPARTNER
                  FROM ID_FORBEARANCELIST fl 
                  JOIN ID_FORBEARANCELISTPARTNER p ON (p.IDFORBEARANCELIST = fl.IDFORBEARANCELIST AND p.INSERTED = 'AUT') 
                  WHERE fl.IDFOLDER = @IDFOLDER AND 
                        fl.IDAPPROVALPROCEDURE = @IDAPPR AND 
                        @NOW BETWEEN p.VALIDFROM AND p.VALIDTO
                  ORDER BY p.CREATEDAT", aParameter);

            foreach (DataRow aRow in aDt.Rows)
            {
                retVal.Add(new ForbearancelistPartner()
                {
                    IdForbearancelistPartner = GetValueOrDefault<long>(aRow, "IDFORBEARANCELISTPARTNER"),
                    IdPartner = GetValueOrDefault<long>(aRow, "IDPARTNER")
                });
            }

            return retVal;
        }

        /// <summary>
        /// Adds a partner to a list unless it is already an active member. For automatic additions
        /// it also skips partners whose earlier automatic membership was removed manually. Returns
        /// true whether or not a row was written; failures are rolled back, logged and rethrown.
        /// </summary>
        public static bool InsertForbearancePartner(DBLib aDb, long idForbearancelist, long idPartner, string changeType, string changeTypeSource, string currentUser)
        {
            aDb.BeginTransaction();
                     
            try
            {
                var aParameter = new ParameterCollection(aDb);
                aParameter.AddLong("IDPA", idPartner);
                aParameter.AddLong("IDFL", idForbearancelist);
                aParameter.AddDateTime("NOW", DateTime.Now);

                // Only rows valid at this instant are counted, so closed memberships do not block
                // adding the partner again.
                var cntList = aDb.GetLongResult(
                  @"SELECT COUNT(1) 
                  FROM ID_FORBEARANCELISTPARTNER 
                  WHERE IDFORBEARANCELIST = @IDFL AND IDPARTNER = @IDPA AND @NOW BETWEEN VALIDFROM AND VALIDTO",
                  aParameter);
                var remCnt = 0L;
                // For 'AUT' only, all history is searched regardless of validity for an AUT row
                // with REMOVED = 'MAN'. For example, a partner added automatically and then
                // removed by hand gives remCnt 1, so the next automatic pass does not re-add it.
                // Other change types leave remCnt at 0.
                if (cntList == 0 && changeType == "AUT")
                {
                    aParameter = new ParameterCollection(aDb);
                    aParameter.AddLong("IDPA", idPartner);
                    aParameter.AddLong("IDFL", idForbearancelist);
                    remCnt = aDb.GetLongResult(
                    @"SELECT COUNT(1) 
                  FROM ID_FORBEARANCELISTPARTNER 
                  WHERE IDFORBEARANCELIST = @IDFL AND IDPARTNER = @IDPA AND INSERTED = 'AUT' AND REMOVED = 'MAN'",
                    aParameter);
                }

                // A row is written only when the partner is not active and no manual removal of an
                // automatic membership blocks it; otherwise the transaction commits with no
                // change.
                if (cntList == 0 && remCnt == 0)
                {
                    aParameter = new ParameterCollection(aDb);
                    aParameter.AddLong("IDFL", idForbearancelist);
                    aParameter.AddLong("IDPA", idPartner);
                    aParameter.AddString("INSTYPE", changeType);
                    aParameter.AddString("AUTINSFROM", changeTypeSource);
                    aParameter.AddString("USR", currentUser);
                    aParameter.AddDateTime("NOW", DateTime.Now);
                    var outputParam = aParameter.Add("Idx", -1);
                    outputParam.Direction = ParameterDirection.Output;

                    // VALIDFROM and CREATEDAT both equal NOW, and VALIDTO is fixed at 31.12.2999,
                    // so the row stays active until RemoveForbearancePartner closes it.
                    // changeTypeSource is stored in AUTINSERTEDFROM.
                    aDb.ExecuteNonQuery(
                  @"INSERT INTO ID_FORBEARANCELISTPARTNER (IDFORBEARANCELISTPARTNER, IDFORBEARANCELIST, IDPARTNER, INSERTED, AUTINSERTEDFROM, CREATEDBY, CREATEDAT, VALIDFROM, VALIDTO)
                  VALUES (ID_FORBEARANCELISTPARTNER_SEQ.NEXTVAL, @IDFL, @IDPA, @INSTYPE, @AUTINSFROM, @USR, @NOW, @NOW, TO_DATE('31.12.2999', 'dd.MM.yyyy'))
                  RETURNING IDFORBEARANCELISTPARTNER INTO @Idx",
                  aParameter);

                    var retVal = long.Parse(outputParam.Value.ToString());
                }

                aDb.CommitTransaction();
            }
            catch (Exception e)
            {
                aDb.RollbackTransaction();
                log.Error(e);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Closes the partner's active memberships in a list by moving VALIDTO back; the rows are
        /// kept for history and for the manual-removal check in InsertForbearancePartner. Returns
        /// true on success; errors are rolled back, logged and rethrown.
        /// </summary>
        public static bool RemoveForbearancePartner(DBLib aDb, long idForbearancelist, long idPartner, string changeType, string currentUser)
        {
            aDb.BeginTransaction();
                     
            try
            {
                var aParameter = new ParameterCollection(aDb);
                aParameter.AddLong("IDFL", idForbearancelist);
                aParameter.AddLong("IDPA", idPartner);
                aParameter.AddString("REMV", changeType);
                aParameter.AddString("USR", currentUser);
                // NOW is one second before the current time, so VALIDTO falls before the present
                // and later BETWEEN checks exclude the row. The same value selects the rows, so a
                // row whose VALIDFROM lies within the last second is not matched.
                aParameter.AddDateTime("NOW", DateTime.Now.AddSeconds(-1));

                // changeType is written to REMOVED, for example 'AUT' from
                // ModifyForbearanceListPartnersAut. InsertForbearancePartner and GetLastUpdate
                // look for the value 'MAN' there. LASTLYEDITEDAT receives the shifted time too.
                aDb.ExecuteNonQuery(
                  @"UPDATE ID_FORBEARANCELISTPARTNER SET VALIDTO = @NOW, REMOVED = @REMV, LASTLYEDITEDBY = @USR, LASTLYEDITEDAT = @NOW 
                  WHERE IDFORBEARANCELIST = @IDFL AND IDPARTNER = @IDPA AND @NOW BETWEEN VALIDFROM AND VALIDTO",
                  aParameter);

                aDb.CommitTransaction();
            }
            catch (Exception e)
            {
                aDb.RollbackTransaction();
                log.Error(e);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Saves the in-memory checklist in one transaction. With a positive IdForbearancelist it
        /// adds missing question links and inserts or updates answers; otherwise it creates the
        /// header, every question link and the non-empty answers. New ids are written back into
        /// forbearancelist and its questions. Returns true; failures are rolled back, logged and
        /// rethrown.
        /// </summary>
        public static bool SaveForbearancelist(DBLib aDb, string currentUser, Forbearancelist forbearancelist, long idFolder, long idApprovalProcedure, long idStep)
        {
            ParameterCollection aParameter;
            var aDt = new DataTable();
            var aDt2 = new DataTable();
            var questionList = new List<long>();
            var answerlist = new List<string>();
            log.DebugFormat("SaveForbearancelist idFolder:{0}, idProcess:{1}", idFolder, idApprovalProcedure);

            aDb.BeginTransaction();
            try
            {
            // The -1 that GetForbearancelist sets for a missing header, like any id of 0 or below,
            // takes the create branch.
            if (forbearancelist.IdForbearancelist > 0)
            {
                aParameter = new ParameterCollection(aDb);
                aParameter.AddLong("IDFL", forbearancelist.IdForbearancelist);
                aDb.FillDataTable(aDt, @"SELECT * 
                  FROM ID_FORBEARANCELISTQUESTION 
                  WHERE IDFORBEARANCELIST = @IDFL", aParameter);
                // Collects the catalogue question ids already linked to this list; model questions
                // are matched against these, not against their link ids.
                foreach (DataRow aRow in aDt.Rows)
                {
                    questionList.Add(Convert.ToInt64(aRow["IDFORBEARANCEQUESTIONS"]));
                }

                foreach (var flQuest in forbearancelist.ForbearancelistQuestion)
                {
                    // A question with no link gets one, and then all of its non-empty answers are
                    // inserted.
                    if (!questionList.Contains(flQuest.IdForbearanceQuestion))
                    {
                        aParameter = new ParameterCollection(aDb);
                        aParameter.AddLong("IDFL", forbearancelist.IdForbearancelist);
                        // The question is resolved by its code through a subselect on
                        // ID_FORBEARANCEQUESTIONS, not by IdForbearanceQuestion; the parameter
                        // named IDFQ carries the code string.
                        aParameter.AddString("IDFQ", flQuest.QuestionCode);
                        aParameter.AddString("USR", currentUser);
                        aParameter.AddDateTime("NOW", DateTime.Now);
                        var outputParam = aParameter.Add("Idx", -1);
                        outputParam.Direction = ParameterDirection.Output;
                        aDb.ExecuteNonQuery(
                  @"INSERT INTO ID_FORBEARANCELISTQUESTION (IDFORBEARANCELISTQUESTION, IDFORBEARANCELIST, IDFORBEARANCEQUESTIONS, CREATEDBY, CREATEDAT) 
                  VALUES (ID_FORBEARANCELISTQUESTION_SEQ.NEXTVAL, @IDFL, (SELECT IDFORBEARANCEQUESTIONS FROM ID_FORBEARANCEQUESTIONS WHERE CODE = @IDFQ), @USR, @NOW) 
                  RETURNING IDFORBEARANCELISTQUESTION INTO @Idx",
                  aParameter);

                        // The new link id is stored on the question so the answer inserts below,
                        // and callers after the save, use it.
                        flQuest.IdForbearancelistQuestion = long.Parse(outputParam.Value.ToString());
                        foreach (var flAns in flQuest.ForbearancelistAnswerList)
                        {
                            // An answer with neither a numeric value nor text is skipped, so an
                            // untouched partner gets no answer row.
                            if (flAns.Answer.HasValue || !string.IsNullOrEmpty(flAns.AnswerText))
                            {
                                aParameter = new ParameterCollection(aDb);
                                aParameter.AddLong("IDFLQ", flQuest.IdForbearancelistQuestion);
                                aParameter.AddLong("IDFLPA", flAns.IdForbearancelistPartner);
                                aParameter.AddLong("ANSW", flAns.Answer);
                                aParameter.AddString("ANSWT", flAns.AnswerText);
                                aParameter.AddLong("IDSTP", idStep);
                                aParameter.AddString("USR", currentUser);
                                aParameter.AddDateTime("NOW", DateTime.Now);
                                var outputParam2 = aParameter.Add("Idx", long.MinValue);
                                outputParam2.Direction = ParameterDirection.Output;
                                aDb.ExecuteNonQuery(
                                    @"INSERT INTO ID_FORBEARANCELISTANSWER (IDFORBEARANCELISTANSWER, IDFORBEARANCELISTQUESTION, IDFORBEARANCELISTPARTNER, ANSWER, ANSWERTEXT, IDSTEP, CREATEDBY, CREATEDAT) 
				  VALUES (ID_FORBEARANCELISTANSWER_SEQ.NEXTVAL, @IDFLQ, @IDFLPA, @ANSW, @ANSWT, @IDSTP, @USR, @NOW) 
                  RETURNING IDFORBEARANCELISTANSWER INTO @Idx",
                                    aParameter);
                                var outVal2 = long.Parse(outputParam2.Value.ToString());
                            }
                        }
                    }
                    else
                    {
                        // For an already linked question, the stored answers are indexed as
                        // "linkId|partnerId" strings; for example, link 57 and partner 12 give
                        // "57|12".
                        answerlist = new List<string>();
                        aParameter = new ParameterCollection(aDb);
                        aParameter.AddLong("IDFLQ", flQuest.IdForbearancelistQuestion);
                        aDb.FillDataTable(aDt2, @"SELECT IDFORBEARANCELISTQUESTION, IDFORBEARANCELISTPARTNER 
                  FROM ID_FORBEARANCELISTANSWER 
                  WHERE IDFORBEARANCELISTQUESTION = @IDFLQ", aParameter);
                        foreach (DataRow aRow in aDt2.Rows)
                        {
                            answerlist.Add(aRow["IDFORBEARANCELISTQUESTION"].ToString() + "|" + aRow["IDFORBEARANCELISTPARTNER"].ToString());
                        }

                        foreach (var flAns in flQuest.ForbearancelistAnswerList)
                        {
                            // The key is built from the answer's own IdForbearancelistQuestion. An
                            // answer created without a saved link (id 0) yields "0|12", matches
                            // nothing, and goes to the insert path under the question's link id.
                            var key = flAns.IdForbearancelistQuestion.ToString() + "|" + flAns.IdForbearancelistPartner.ToString();
                            // A matching answer has its current row copied to history before it is
                            // overwritten, so the history holds the value from before this save.
                            if (answerlist.Contains(key))
                            {
                                aParameter = new ParameterCollection(aDb);
                                aParameter.AddLong("IDFLQ", flAns.IdForbearancelistQuestion);
                                aParameter.AddLong("IDFLPA", flAns.IdForbearancelistPartner);
                                aParameter.AddString("USR", currentUser);
                                aParameter.AddDateTime("NOW", DateTime.Now);
                                // Copies every answer row for that question/partner pair into the
                                // history table, stamped with the saving user and time.
                                aDb.ExecuteNonQuery(
                  @"INSERT INTO ID_FORBEARANCELISTANSWHIST (IDFORBEARANCELISTANSWHIST, IDFORBEARANCELISTANSWER, ANSWER, ANSWERTEXT, IDSTEP, CREATEDBY, CREATEDAT) 
                  SELECT ID_FORBEARANCEANSWHIST_SEQ.NEXTVAL, IDFORBEARANCELISTANSWER, ANSWER, ANSWERTEXT, IDSTEP, @USR, @NOW 
                  FROM ID_FORBEARANCELISTANSWER WHERE IDFORBEARANCELISTQUESTION = @IDFLQ AND IDFORBEARANCELISTPARTNER = @IDFLPA",
                  aParameter);

                                aParameter = new ParameterCollection(aDb);
                                aParameter.AddLong("IDFLQ", flAns.IdForbearancelistQuestion);
                                aParameter.AddLong("IDFLPA", flAns.IdForbearancelistPartner);
                                aParameter.AddLong("ANSW", flAns.Answer);
                                aParameter.AddString("ANSWT", flAns.AnswerText);
                                aParameter.AddLong("IDSTP", idStep);
                                aParameter.AddString("USR", currentUser);
                                aParameter.AddDateTime("NOW", DateTime.Now);

                                // The update runs even when both Answer and AnswerText are empty,
                                // which clears a stored answer instead of deleting the row.
                                aDb.ExecuteNonQuery(
                  @"UPDATE ID_FORBEARANCELISTANSWER 
                   SET ANSWER = @ANSW, ANSWERTEXT = @ANSWT, IDSTEP = @IDSTP, LASTLYEDITEDBY = @USR, LASTLYEDITEDAT = @NOW 
                   WHERE IDFORBEARANCELISTQUESTION = @IDFLQ AND IDFORBEARANCELISTPARTNER = @IDFLPA",
                  aParameter);
                            }
                            else
                            {
                                // A new answer for an existing link follows the same emptiness
                                // rule as the other insert paths.
                                if (flAns.Answer.HasValue || !string.IsNullOrEmpty(flAns.AnswerText))
                                {
                                    aParameter = new ParameterCollection(aDb);
                                    aParameter.AddLong("IDFLQ", flQuest.IdForbearancelistQuestion);
                                    aParameter.AddLong("IDFLPA", flAns.IdForbearancelistPartner);
                                    aParameter.AddLong("ANSW", flAns.Answer);
                                    aParameter.AddString("ANSWT", flAns.AnswerText);
                                    aParameter.AddLong("IDSTP", idStep);
                                    aParameter.AddString("USR", currentUser);
                                    aParameter.AddDateTime("NOW", DateTime.Now);
                                    var outputParam2 = aParameter.Add("Idx", long.MinValue);
                                    outputParam2.Direction = ParameterDirection.Output;
                                    aDb.ExecuteNonQuery(
                                        @"INSERT INTO ID_FORBEARANCELISTANSWER (IDFORBEARANCELISTANSWER, IDFORBEARANCELISTQUESTION, IDFORBEARANCELISTPARTNER, ANSWER, ANSWERTEXT, IDSTEP, CREATEDBY, CREATEDAT) 
				  VALUES (ID_FORBEARANCELISTANSWER_SEQ.NEXTVAL, @IDFLQ, @IDFLPA, @ANSW, @ANSWT, @IDSTP, @USR, @NOW) 
                  RETURNING IDFORBEARANCELISTANSWER INTO @Idx",
                                        aParameter);
                                    var outVal2 = long.Parse(outputParam2.Value.ToString());
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Create path: the header is inserted first, because the question links need its
                // id.
                aParameter = new ParameterCollection(aDb);
                aParameter.AddLong("IDFOLDER", idFolder);
                aParameter.AddLong("IDAPPR", idApprovalProcedure);
                aParameter.AddString("USR", currentUser);
                aParameter.AddDateTime("NOW", DateTime.Now);
                var outputParam = aParameter.Add("Idx", long.MinValue);
                outputParam.Direction = ParameterDirection.Output;

                aDb.ExecuteNonQuery(
                  @"INSERT INTO ID_FORBEARANCELIST (IDFORBEARANCELIST, IDFOLDER, IDAPPROVALPROCEDURE, CREATEDBY, CREATEDAT) 
                  VALUES (ID_FORBEARANCELIST_SEQ.NEXTVAL, @IDFOLDER, @IDAPPR, @USR, @NOW) 
                  RETURNING IDFORBEARANCELIST INTO @Idx",
                  aParameter);

                // Writing the new header id into the model makes a later save of the same object
                // take the update branch.
                forbearancelist.IdForbearancelist = long.Parse(outputParam.Value.ToString());


                // Every model question gets a link here, without the already-linked check of the
                // update branch.
                foreach (var flQuest in forbearancelist.ForbearancelistQuestion)
                {
                    aParameter = new ParameterCollection(aDb);
                    aParameter.AddLong("IDFL", forbearancelist.IdForbearancelist);
                    aParameter.AddString("IDFQ", flQuest.QuestionCode);
                    aParameter.AddString("USR", currentUser);
                    aParameter.AddDateTime("NOW", DateTime.Now);
                    var outputParam3 = aParameter.Add("Idx", long.MinValue);
                    outputParam3.Direction = ParameterDirection.Output;

                    aDb.ExecuteNonQuery(
                  @"INSERT INTO ID_FORBEARANCELISTQUESTION (IDFORBEARANCELISTQUESTION, IDFORBEARANCELIST, IDFORBEARANCEQUESTIONS, CREATEDBY, CREATEDAT) 
                  VALUES (ID_FORBEARANCELISTQUESTION_SEQ.NEXTVAL, @IDFL, (SELECT IDFORBEARANCEQUESTIONS FROM ID_FORBEARANCEQUESTIONS WHERE CODE = @IDFQ), @USR, @NOW) 
                  RETURNING IDFORBEARANCELISTQUESTION INTO @Idx",
                  aParameter);

                    flQuest.IdForbearancelistQuestion = long.Parse(outputParam3.Value.ToString());

                    foreach (var flAns in flQuest.ForbearancelistAnswerList)
                    {
                        if (flAns.Answer.HasValue || !string.IsNullOrEmpty(flAns.AnswerText))
                        {
                            aParameter = new ParameterCollection(aDb);
                            aParameter.AddLong("IDFLQ", flQuest.IdForbearancelistQuestion);
                            aParameter.AddLong("IDFLPA", flAns.IdForbearancelistPartner);
                            aParameter.AddLong("ANSW", flAns.Answer);
                            aParameter.AddString("ANSWT", flAns.AnswerText);
                            aParameter.AddLong("IDSTP", idStep);
                            aParameter.AddString("USR", currentUser);
                            aParameter.AddDateTime("NOW", DateTime.Now);
                            var outputParam2 = aParameter.Add("Idx", long.MinValue);
                            outputParam2.Direction = ParameterDirection.Output;

                            aDb.ExecuteNonQuery(
                  @"INSERT INTO ID_FORBEARANCELISTANSWER (IDFORBEARANCELISTANSWER, IDFORBEARANCELISTQUESTION, IDFORBEARANCELISTPARTNER, ANSWER, ANSWERTEXT, IDSTEP, CREATEDBY, CREATEDAT) 
				  VALUES (ID_FORBEARANCELISTANSWER_SEQ.NEXTVAL, @IDFLQ, @IDFLPA, @ANSW, @ANSWT, @IDSTP, @USR, @NOW) 
                  RETURNING IDFORBEARANCELISTANSWER INTO @Idx",
                  aParameter);

                            var outVal2 = long.Parse(outputParam2.Value.ToString());
                        }
                    }
                }

            }
                // One commit covers the header, links, answers and history rows written above.
                aDb.CommitTransaction();
            }
            catch (Exception e)
            {
               aDb.RollbackTransaction();
               log.Error(e);
               throw;
            }
            
            return true;

        }

        /// <summary>
        /// Computes an automatic answer for one partner from the source named by autFrom. An
        /// unrecognised autFrom returns a freshly constructed ForbearancelistAnswer with its
        /// properties at their defaults. Any exception is logged with the inputs and turns the
        /// result into null instead of propagating.
        /// </summary>
        public static ForbearancelistAnswer GetQuestionAutAnswer(DBLib aDb, DBLib aWfDb, bool isTextInput, string autFrom, long idPartner, long idForbearancelistPartner, long idFolder, long idApprovalProcedure, string codeLanguage)
        {
            ForbearancelistAnswer fa = new ForbearancelistAnswer();
            try
            {
                switch (autFrom)
                {
                   
                    case "CRSVAL":
                        string docTypeCodeCrs = "C_NRD/001";
                        // The document id comes from AppFolderCache; the lambda is the loader it
                        // is given for the database lookup.
                        var idDocCrs = AppFolderCache.GetFolderDocumentId(idFolder, false, docTypeCodeCrs, () => isrFolder.GetFolderDocumentId(aDb, idFolder, false, docTypeCodeCrs));
                        DataTable dtCrs = isrNextReviewDoc.GetClientReviews(aDb, idDocCrs, idApprovalProcedure, codeLanguage);
                        string codeCreditReview = "";
                        // Scans all review rows. The last row for this partner with a non-null
                        // IDCRS decides the code, which is looked up in list C_NRD_CRS.
                        foreach (DataRow R in dtCrs.Rows)
                        {
                            if (R["IDPARTNER"] != DBNull.Value && Convert.ToInt64(R["IDPARTNER"]) == idPartner && R["IDCRS"] != DBNull.Value)
                            {
                                codeCreditReview = Lib.GetListItemCode(aDb, "C_NRD_CRS", Convert.ToInt64(R["IDCRS"]), "CZ");
                            }
                        }
                        // CRSTAT_PREWORK maps to FBR_Q1_YES_PWO and CRSTAT_WORK to FBR_Q1_WO.
                        // Anything else, including no matching row (empty code), maps to
                        // FBR_Q1_NO. The chosen code is converted to its id in list FBR_PWO_WO.
                        fa = new ForbearancelistAnswer
                        {
                            IdForbearancelistPartner = idForbearancelistPartner,
                            Answer = Lib.GetIdListByCode(aDb, "FBR_PWO_WO", codeCreditReview == "CRSTAT_PREWORK" ? "FBR_Q1_YES_PWO" : (codeCreditReview == "CRSTAT_WORK" ? "FBR_Q1_WO" : "FBR_Q1_NO"), "CZ")
                        };
                        break;

                    case "FORBEARANCE":
                        string docTypeCodeOli = "C_OLI/001";
                        var idDocOli = AppFolderCache.GetFolderDocumentId(idFolder, false, docTypeCodeOli, () => isrFolder.GetFolderDocumentId(aDb, idFolder, false, docTypeCodeOli));
                        // Starts at FBR_Q2_NO and only moves up. Any FBR_Y row gives FBR_Q2_YES,
                        // which no later row lowers; FBR__RP lifts NO to FBR_Q2_RP only. For
                        // example, rows RP then Y give NO, RP, YES; rows Y then RP stay at YES; no
                        // rows stay at NO.
                        string autVal = "FBR_Q2_NO";
                        DataTable dtOli = isrCollateralSheetNew.GetLimitsForbearanceByPartner(aDb, idDocOli, idPartner);
                        if (dtOli.Rows.Count > 0)
                        {
                            foreach(DataRow Row in dtOli.Rows)
                            {
                                if(Row["FBCODE"].ToString() == "FBR_Y")
                                { if(autVal == "FBR_Q2_RP" || autVal == "FBR_Q2_NO") { autVal = "FBR_Q2_YES"; } }
                                if (Row["FBCODE"].ToString() == "FBR__RP" && autVal == "FBR_Q2_NO")
                                { autVal = "FBR_Q2_RP"; }
                            }
                        }
                        // The resulting code is converted to its id in list FBR_YESNORP.
                        fa = new ForbearancelistAnswer
                        {
                            IdForbearancelistPartner = idForbearancelistPartner,
                            Answer = Lib.GetIdListByCode(aDb, "FBR_YESNORP", autVal, "CZ")
                        };
                        break;

                    // FINALDEC gets a fixed Answer of 0 with no lookup.
                    case "FINALDEC":
                        fa = new ForbearancelistAnswer
                        {
                            IdForbearancelistPartner = idForbearancelistPartner,
                            Answer = 0
                        };
                        break;
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("GetForbearanceAutAnswer ERROR isText:{0} autFrom:{1} idPartner:{2} \n {3}", isTextInput, autFrom, idPartner, e.ToString());
                fa = null;
            }
            

            return fa;
        }

        /// <summary>
        /// Returns at most one row (EVENTBY, EVENTAT, SRC): the latest event among the list's
        /// answers ('D') and its partner rows inserted or removed with 'MAN' ('P'). NVL2 takes the
        /// last-edit user and time when LASTLYEDITEDAT is set, and the creation values otherwise.
        /// The ORDER BY sits inside a subquery, so ROWNUM = 1 picks the newest row. An empty table
        /// means there are no answers and no manual partner changes.
        /// </summary>
        public static DataTable GetLastUpdate(DBLib aDb, long idForbearancelist)
        {
            ParameterCollection aParameter = new ParameterCollection(aDb);
            DataTable aDt = new DataTable();
            aParameter.AddLong("IDFL", idForbearancelist);
            aDb.FillDataTable(aDt, @"SELECT * FROM 
                    (
                        SELECT * FROM
                        (
                            (
                            SELECT  NVL2(a.LASTLYEDITEDAT, a.LASTLYEDITEDBY, a.CREATEDBY) EVENTBY, NVL2(a.LASTLYEDITEDAT, a.LASTLYEDITEDAT, a.CREATEDAT) EVENTAT, 'D' SRC
                            FROM  ID_FORBEARANCELISTQUESTION flq 
                            JOIN ID_FORBEARANCELISTANSWER a ON (a.IDFORBEARANCELISTQUESTION = flq.IDFORBEARANCELISTQUESTION )
                            WHERE flq.IDFORBEARANCELIST = @IDFL
                            )
                            UNION
                            (
                            SELECT NVL2(pa.LASTLYEDITEDAT, pa.LASTLYEDITEDBY, pa.CREATEDBY) EVENTBY, NVL2(pa.LASTLYEDITEDAT, pa.LASTLYEDITEDAT, pa.CREATEDAT) EVENTAT, 'P' SRC
                            FROM ID_FORBEARANCELISTPARTNER pa
                            WHERE pa.IDFORBEARANCELIST = @IDFL AND ( pa.INSERTED = 'MAN' OR pa.REMOVED = 'MAN')
                            )
                        ) ax 
                        ORDER BY ax.EVENTAT DESC
                    ) 
                    WHERE ROWNUM = 1 ", aParameter);

            return aDt;
        }

        /// <summary>
        /// Aligns automatic partner memberships with the financed partners of the approval
        /// procedure, using limit forbearance codes and client credit review status. Each insert or
        /// removal commits in its own transaction, so a failure partway leaves earlier changes in
        /// place. init selects 'INIT' or 'EVENT' as the recorded insertion source.
        /// </summary>
        public static void ModifyForbearanceListPartnersAut(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, string aUser, bool init = true)
        {
            // This snapshot is taken once before the loop and does not reflect memberships changed
            // inside the loop.
            List<ForbearancelistPartner> fbPartners = GetActivePartnersAut(aDb, aIdFolder, aIdApprovalProcedure);
            DataTable apPartners = isrEssApprovalFolder.GetAPFinancedPartners(aDb, aIdApprovalProcedure);
            // With no financed partners nothing happens; AUT members that are missing from that
            // table are never touched here.
            if (apPartners.Rows.Count > 0)
            {
                var idDocOli = isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_OLI/001");
                var idDocCrs = isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_NRD/001");
                var crsGood = Lib.GetIdListByCode(aDb, "C_NRD_CRS", "CRSTAT_GOOD", "CZ");
                // This header id is used for every insert and removal below.
                var fl = GetForbearancelistId(aDb, aIdFolder, aIdApprovalProcedure);
                foreach (DataRow dr in apPartners.Rows)
                {
                    var hasBlank = false; bool isGood = false; var remove = false;
                    var cntBlank = 0;
                    DataTable dtOli = isrCollateralSheetNew.GetLimitsForbearanceByPartner(aDb, idDocOli, Convert.ToInt64(dr["IDPARTNER"]));
                    // Any code other than FBR_N marks the partner as needing membership. FBR_N
                    // rows add to cntBlank only when the partner is already an AUT member.
                    foreach (DataRow r in dtOli.Rows)
                    {
                        if (r["FBCODE"].ToString() != "FBR_N")
                        { hasBlank = true; }
                        else
                        { cntBlank = cntBlank + (fbPartners.Any(x => x.IdPartner == Convert.ToInt64(dr["IDPARTNER"])) ? 1 : 0); }
                    }
                    // isGood holds for an AUT member that has no limit rows or has only FBR_N
                    // rows; for example, a member with three FBR_N rows gets cntBlank 3 = 3. A
                    // non-member with rows keeps cntBlank 0 and is never good.
                    if (dtOli.Rows.Count == 0)
                    { if (fbPartners.Any(x => x.IdPartner == Convert.ToInt64(dr["IDPARTNER"]))) { isGood = true; } }
                    else if(cntBlank == dtOli.Rows.Count)
                    { isGood = true; }
                    // The code treats long.MinValue from GetClientCRS as "no review value".
                    var crs = isrNextReviewDoc.GetClientCRS(aDb, idDocCrs, aIdApprovalProcedure, Convert.ToInt64(dr["IDPARTNER"]));
                    // A review other than CRSTAT_GOOD also requires membership, but only when the
                    // partner has limit rows.
                    if (crs > long.MinValue && crs != crsGood && dtOli.Rows.Count > 0)
                    { hasBlank = true; }
                    // A good review or a missing one marks an AUT member for removal; the flag is
                    // acted on only together with isGood.
                    if (crs > long.MinValue && crs == crsGood)
                    {
                        if (fbPartners.Any(x => x.IdPartner == Convert.ToInt64(dr["IDPARTNER"])))
                        { remove = true; }
                    }
                    if (crs == long.MinValue)
                    {
                        if (fbPartners.Any(x => x.IdPartner == Convert.ToInt64(dr["IDPARTNER"])))
                        { remove = true; }
                    }
                    // InsertForbearancePartner itself skips partners that are already active or
                    // whose automatic membership was removed manually.
                    if (hasBlank)
                    { InsertForbearancePartner(aDb, fl, Convert.ToInt64(dr["IDPARTNER"]), "AUT", init ? "INIT" : "EVENT", aUser); }
                    // Removal needs both isGood and remove. For example, an AUT member with only
                    // FBR_N rows and a good review is removed; with a non-good review it gets
                    // hasBlank instead, and the insert is skipped because the membership is
                    // active.
                    if (isGood)
                    { if (remove) { RemoveForbearancePartner(aDb, fl, Convert.ToInt64(dr["IDPARTNER"]), "AUT", aUser); } }
                }
            }
        }
        /// <summary>
        /// Converts a DataRow cell to T through its string form; DBNull gives default(T), which is
        /// 0, false or null. Supported targets are bool, long, int, DateTime, string and their
        /// nullable forms; any other T throws NotImplementedException.
        /// </summary>
        private static T GetValueOrDefault<T>(System.Data.DataRow row, string column)
        {
            if (row[column] == DBNull.Value)
                return default(T);
            if (typeof(T) == typeof(bool) || typeof(T) == typeof(bool?))
            {
                // A numeric value of 1 gives true and any other number gives false: "1" is true,
                // "0" or "2" false. Non-numeric text throws from Convert.ToDecimal.
                return (T)(object)(Convert.ToDecimal(row[column].ToString()) == 1 ? true : false);
            }
            else if (typeof(T) == typeof(long) || typeof(T) == typeof(long?))
            {
                // A boxed long can be unboxed into long? as well, so nullable targets go through
                // the same cast.
                return (T)(object)Convert.ToInt64(row[column].ToString());
            }
            else if (typeof(T) == typeof(int) || typeof(T) == typeof(int?))
            {
                return (T)(object)Convert.ToInt32(row[column].ToString());
            }
            else if (typeof(T) == typeof(DateTime) || typeof(T) == typeof(DateTime?))
            {
                // The cell is turned into a string and parsed back with Convert.ToDateTime, which
                // uses the current culture's format.
                return (T)(object)Convert.ToDateTime(row[column].ToString());
            }
            else if (typeof(T) == typeof(string))
            {
                return (T)(object)row[column].ToString();
            }
            throw new NotImplementedException("Not implemented conversion to " + typeof(T).FullName);
        }
    }
}
