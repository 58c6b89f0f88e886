/*
 * Reads and writes a questionnaire, with its questions and answers, in the RM_QUESTIONNAIRE,
 * RM_QUESTION and RM_ANSWER tables through the DBLib connection inherited from isrObject. A
 * questionnaire is created from a template code: InstantiateQuestionnaire inserts the header row
 * and copies the template's currently valid questions, and Save either does that or updates the
 * existing header, then records the answers through SaveAnswers. Header values travel in the
 * single row of DS, which createNewDsRow or Load fills, and only its non-null columns are written.
 * Answers are versioned by VALIDFROM/VALIDTO, replaced answers are closed rather than deleted, and
 * reads filter to rows valid at the current time. Each writing method commits only when its own
 * BeginTransaction call returned true.
 */
using cz.belletix.db;
using System;
using System.Data;
using JamesBase;
using cz.belletix.ISRCorporateBase.TypedDataSets;

namespace cz.belletix.ISRCorporateBase
{
    /// <summary>
    /// Otázkový formulář
    /// </summary>
    public class isrQuestionnaire : isrObject
    {
        /// <summary>
        /// Template code of the questionnaire. It is set by the template-code constructor or by
        /// Load, and read by GenNewQuestionnaireCode, InstantiateQuestionnaire, GetTemplateAnswers
        /// and the unsaved branch of GetQuestions.
        /// </summary>
        private string mCodeTemplateQuestionnaire = null;
        /// <summary>
        /// Holds the questionnaire header. createNewDsRow and Load each replace it with a fresh
        /// dataset, so a reference to an older DS no longer reflects this object.
        /// </summary>
        public tdsIsrQuestionnaire DS = null;
        public string TemplateCode { get { return mCodeTemplateQuestionnaire; } }
        /// <summary>
        /// Always reads row 0, so it throws when the table is empty, for example after Load found
        /// no matching questionnaire.
        /// </summary>
        public tdsIsrQuestionnaire.tblIsrQuestionnaireRow DR { get { return DS.tblIsrQuestionnaire[0]; } }

        /// <summary>
        /// The setter marks the object changed only when the new value differs from the stored
        /// note, and once mIsChanged is true it stays true.
        /// </summary>
        public string Note
        {
            set { mIsChanged = mIsChanged || value != DR.note; DR.note = value; }
            get { return DR.note; }
        }

        /// <summary>
        /// Only records the id; this constructor itself creates no DS row, so DR is usable only
        /// once DS holds a row.
        /// </summary>
        public isrQuestionnaire(DBLib aDB, long aIdQuestionnaire) : base(aDB, aIdQuestionnaire)
        {
            mID = aIdQuestionnaire;
        }

        /// <summary>
        /// Builds an unsaved questionnaire for a template; with no positive mID set here, Save
        /// takes the insert path through InstantiateQuestionnaire.
        /// </summary>
        public isrQuestionnaire(DBLib aDB, string aCodeTemplateQuestionnaire) : base(aDB)
        {
            createNewDsRow();
            mCodeTemplateQuestionnaire = aCodeTemplateQuestionnaire;
        }
       
        /// <summary>
        /// Creates a fresh dataset holding exactly one empty header row, which is what DR and the
        /// Is...Null checks in the save methods read.
        /// </summary>
        protected override void createNewDsRow()
        {
            DS = new tdsIsrQuestionnaire();
            tdsIsrQuestionnaire.tblIsrQuestionnaireRow lReccord = DS.tblIsrQuestionnaire.NewtblIsrQuestionnaireRow();
            DS.tblIsrQuestionnaire.AddtblIsrQuestionnaireRow(lReccord);
            jmsObject.ReplaceDBNulls(DS);
        }

        protected override void setMyEntity()
        {
            mEntity = "RM_QUESTIONNAIRE";
        }

        /// <summary>
        /// Draws the next value of the Oracle sequence RM_QUESTIONNAIRE_SEQ and stores it as this
        /// object's id as well as returning it.
        /// </summary>
        protected long setNewId()
        {
            mSqlString = "SELECT RM_QUESTIONNAIRE_SEQ.NEXTVAL FROM DUAL";
            mID = mDB.GetLongResult(mSqlString, (ParameterCollection)null);
            return mID;
        }

        /// <summary>
        /// Builds the template code, a slash and a zero-padded number taken from
        /// Lib.GetSequenceNextVal with that prefix; for template "ABC" and value 42 the result is
        /// "ABC/000042".
        /// </summary>
        public string GenNewQuestionnaireCode()
        {
            string lCode = TemplateCode + "/";
            // The 000000 format pads to six digits but never truncates, so 1234567 is written in
            // full.
            lCode += String.Format("{0:000000}", Lib.GetSequenceNextVal(DB, lCode));
            return lCode;
        }

        /// <summary>
        /// Creates the questionnaire in the database: the header row first, then one RM_QUESTION
        /// row per template question, all inside one transaction.
        /// </summary>
        public long InstantiateQuestionnaire(long aIdUser, string aUser, long aIdPartner)
        {
            ParameterCollection lPC;
            try
            {
                // The flag says whether this call must commit; when it is false the commit is left
                // to the enclosing caller.
                bool lHaveToCommit = mDB.BeginTransaction();

                // The id must exist before the inserts, because both the header row and the copied
                // questions use it.
                setNewId();

                string lCodeQuest = GenNewQuestionnaireCode();
                // Picks the template row whose validity window contains the current time.
                mSqlString = "SELECT IDTEMPLATEQUESTIONNAIRE FROM RM_TEMPLATEQUESTIONNAIRE WHERE CODE = @TEMPLATE AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                lPC = new ParameterCollection(mDB);
                lPC.AddString("TEMPLATE", TemplateCode);
                lPC.AddDateTime("NOW", DateTime.Now);
                long lIDTemp = mDB.GetLongResult(mSqlString, lPC);

                // The column list and the VALUES list are built in parallel, and every optional
                // column below must be appended to both in the same order or the values shift into
                // the wrong columns.
                mSqlString = "INSERT INTO RM_QUESTIONNAIRE (IDQUESTIONNAIRE, IDPARTNER, IDTEMPLATEQUESTIONNAIRE, CODE, NAME, CREATEDBYORG, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT";
                // NAME and CODE both receive the generated code, and the same NOW parameter fills
                // VALIDFROM and CREATEDAT, so they are equal; VALIDTO starts at Lib.sMaxDate.
                string lValues = ") VALUES (@ID, @IDPARTNER, @IDTEMPLATE, @CODE, @N, @CREATEDBYORG, @NOW, @MAXDATE, @U, @NOW";
                lPC = new ParameterCollection(mDB);
                lPC.AddLong("ID", ID);
                lPC.AddDateTime("NOW", DateTime.Now);
                lPC.AddLong("IDPARTNER", aIdPartner);
                lPC.AddLong("IDTEMPLATE", lIDTemp);
                lPC.AddString("CODE", lCodeQuest);
                lPC.AddString("N", lCodeQuest);
                lPC.AddString("CREATEDBYORG", "RB");
                lPC.AddDateTime("MAXDATE", Lib.sMaxDate);
                lPC.AddString("U", aUser);

                // Optional columns are written only when the DS row holds a non-null value, so a
                // null leaves the column to its database default.
                if (!this.DR.IsidquestionnairevaluationvalueNull())
                {
                    mSqlString += ", IDQUESTIONNAIREVALUATIONVALUE";
                    lValues += ", @IDQUESTIONNAIREVALUATIONVALUE";
                    lPC.AddLong("IDQUESTIONNAIREVALUATIONVALUE", this.DR.idquestionnairevaluationvalue);
                }

                if (!this.DR.IsvaluationNull())
                {
                    mSqlString += ", VALUATION";
                    lValues += ", @VALUATION";
                    lPC.AddLong("VALUATION", this.DR.valuation);
                }

                if (!this.DR.IsnoteNull())
                {
                    mSqlString += ", NOTE";
                    lValues += ", @NOTE";
                    lPC.AddString("NOTE", this.DR.note);
                }

                if (!this.DR.IsvaluationnNull())
                {
                    mSqlString += ", VALUATIONN";
                    lValues += ", @VALUATIONN";
                    lPC.AddLong("VALUATIONN", this.DR.valuationn);
                }

                if (!this.DR.IsvaluationbandnameNull())
                {
                    mSqlString += ", VALUATIONBANDNAME";
                    lValues += ", @VALUATIONBANDNAME";
                    lPC.AddString("VALUATIONBANDNAME", this.DR.valuationbandname);
                }

                if (!this.DR.IsvaluationtextNull())
                {
                    mSqlString += ", VALUATIONTEXT";
                    lValues += ", @VALUATIONTEXT";
                    lPC.AddString("VALUATIONTEXT", this.DR.valuationtext);
                }

                if (!this.DR.Isoutparam1Null())
                {
                    mSqlString += ", OUTPARAM1";
                    lValues += ", @OUTPARAM1";
                    lPC.AddString("OUTPARAM1", this.DR.outparam1);
                }

                if (!this.DR.Isoutparam2Null())
                {
                    mSqlString += ", OUTPARAM2";
                    lValues += ", @OUTPARAM2";
                    lPC.AddString("OUTPARAM2", this.DR.outparam2);
                }

                if (!this.DR.IsiddataheaderNull())
                {
                    mSqlString += ", IDDATAHEADER";
                    lValues += ", @IDDATAHEADER";
                    lPC.AddLong("IDDATAHEADER", this.DR.iddataheader);
                }

                // Closes the VALUES list and joins it to the column list to complete the
                // statement.
                mSqlString += lValues + ")";

                mDB.ExecuteNonQuery(mSqlString, lPC);

                lPC = new ParameterCollection(mDB);

                // Copies every template question valid now in one INSERT ... SELECT, giving each a
                // new RM_QUESTION_SEQ id and starting both valuations at 0 while keeping QINDEX,
                // CODE, NAME and NOTE.
                mSqlString = "INSERT INTO RM_QUESTION (IDQUESTION, IDQUESTIONNAIRE, IDTEMPLATEQUESTION, VALUATIONINTRAGROUP, VALUATIONINTRAQUESTIONNAIRE, QINDEX, CODE, NAME, NOTE, CREATEDBY, CREATEDAT) SELECT " +
                              " RM_QUESTION_SEQ.NEXTVAL, @ID, IDTEMPLATEQUESTION, 0, 0, QINDEX, CODE, NAME, NOTE, @U, @NOW FROM RM_TEMPLATEQUESTION " +
                              "WHERE IDTEMPLATEQUESTIONNAIRE = @IDTEMPLATE AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                lPC.AddString("U", aUser);
                lPC.AddLong("ID", ID);
                lPC.AddDateTime("NOW", DateTime.Now);
                lPC.AddLong("IDTEMPLATE", lIDTemp);
              
                mDB.ExecuteNonQuery(mSqlString, lPC);

                // Returns the id set by setNewId; the caller stores it as mID.
                if (lHaveToCommit)
                    mDB.CommitTransaction();

                return mID;
            }
            catch (Exception lEx)
            {
                // The rollback is attempted whatever the commit flag was, and any error from it is
                // swallowed so the original exception is rethrown.
                try
                {
                    mDB.RollbackTransaction();
                }
                catch { }
                throw lEx;
            }
        }

        /// <summary>
        /// Returns true only when exactly one questionnaire row matches the id; the join with
        /// RM_TEMPLATEQUESTIONNAIRE also excludes a questionnaire whose template row is missing.
        /// </summary>
        public override bool Load(long aId)
        {
            // Raises the load event before any query runs, so handlers see the object's state from
            // before the load.
            CallLoadEvent(this);

            mSqlString = "SELECT Q.*, TQ.CODE TEMPLATECODE FROM RM_QUESTIONNAIRE Q JOIN RM_TEMPLATEQUESTIONNAIRE TQ ON (TQ.IDTEMPLATEQUESTIONNAIRE = Q.IDTEMPLATEQUESTIONNAIRE) WHERE Q.IDQUESTIONNAIRE = @ID";
            ParameterCollection lPc = new ParameterCollection(mDB);
            lPc.AddLong("ID", aId);

            // A new dataset replaces the old one, so on a miss DS ends empty and DR throws.
            DS = new tdsIsrQuestionnaire();
            mDB.FillDataTable(DS.tblIsrQuestionnaire, mSqlString, lPc);
            jmsObject.ReplaceDBNulls(DS);
            // Only on a single match is TemplateCode taken from the joined TEMPLATECODE column.
            if (DS.tblIsrQuestionnaire.Rows.Count == 1)
            {
                mCodeTemplateQuestionnaire = DR.TEMPLATECODE;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// The Obsolete attribute with error set to true turns any call to this overload into a
        /// compile error.
        /// </summary>
        [Obsolete("Použijte metodu Save(Int64 aIdUser, string aUser, Int64 aIdPartner)", true)]
        public override long Save()
        {
            return 0;
        }

        /// <summary>
        /// Inserts the questionnaire when mID is not positive, otherwise updates its header, and
        /// then saves the answers in the same call.
        /// </summary>
        public long Save(long aIdUser, string aUser, long aIdPartner, Answer []aAnswers)
        {
            // Opened before the branch so the header write and SaveAnswers share one transaction
            // when this call owns it.
            bool lHaveToCommit = mDB.BeginTransaction();
            try
            {
                if (mID <= 0)
                {
                    mID = InstantiateQuestionnaire(aIdUser, aUser, aIdPartner);
                }
                else
                {
                    ParameterCollection lPC = new ParameterCollection(mDB);

                    // NAME and VALIDTO are taken from DR unconditionally, while the optional
                    // columns below are set only when non-null, so a null in DR keeps the stored
                    // value.
                    mSqlString = "UPDATE RM_QUESTIONNAIRE SET IDPARTNER = @IDPARTNER, NAME = @N, VALIDTO = @VALIDTO, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW";

                    lPC.AddLong("IDPARTNER", aIdPartner);
                    lPC.AddDateTime("NOW", DateTime.Now);
                    lPC.AddString("N", DR.NAME);
                    lPC.AddDateTime("VALIDTO", DR.validto);
                    lPC.AddString("U", aUser);

                    if (!this.DR.IsidquestionnairevaluationvalueNull())
                    {
                        mSqlString += ", IDQUESTIONNAIREVALUATIONVALUE = @IDQUESTIONNAIREVALUATIONVALUE";
                        lPC.AddLong("IDQUESTIONNAIREVALUATIONVALUE", this.DR.idquestionnairevaluationvalue);
                    }

                    if (!this.DR.IsvaluationNull())
                    {
                        mSqlString += ", VALUATION = @VALUATION";
                        lPC.AddLong("VALUATION", this.DR.valuation);
                    }

                    if (!this.DR.IsnoteNull())
                    {
                        mSqlString += ", NOTE = @NOTE";
                        lPC.AddString("NOTE", this.DR.note);
                    }

                    if (!this.DR.IsvaluationnNull())
                    {
                        mSqlString += ", VALUATIONN = @VALUATIONN";
                        lPC.AddLong("VALUATIONN", this.DR.valuationn);
                    }

                    if (!this.DR.IsvaluationbandnameNull())
                    {
                        mSqlString += ", VALUATIONBANDNAME = @VALUATIONBANDNAME";
                        lPC.AddString("VALUATIONBANDNAME", this.DR.valuationbandname);
                    }

                    if (!this.DR.IsvaluationtextNull())
                    {
                        mSqlString += ", VALUATIONTEXT = @VALUATIONTEXT";
                        lPC.AddString("VALUATIONTEXT", this.DR.valuationtext);
                    }

                    if (!this.DR.Isoutparam1Null())
                    {
                        mSqlString += ", OUTPARAM1 = @OUTPARAM1";
                        lPC.AddString("OUTPARAM1", this.DR.outparam1);
                    }

                    if (!this.DR.Isoutparam2Null())
                    {
                        mSqlString += ", OUTPARAM2 = @OUTPARAM2";
                        lPC.AddString("OUTPARAM2", this.DR.outparam2);
                    }

                    if (!this.DR.IsiddataheaderNull())
                    {
                        mSqlString += ", IDDATAHEADER = @IDDATAHEADER";
                        lPC.AddLong("IDDATAHEADER", this.DR.iddataheader);
                    }

                    // Appended last, after all optional SET clauses, so the statement stays valid
                    // whichever columns were added.
                    mSqlString += " WHERE IDQUESTIONNAIRE = @ID";

                    lPC.AddLong("ID", mID);

                    mDB.ExecuteNonQuery(mSqlString, lPC);
                }
               
                // Answers are saved after the header, so on the insert path the questions created
                // by InstantiateQuestionnaire already exist when SaveAnswers looks them up.
                SaveAnswers(aAnswers, aIdUser, aUser);

                if (lHaveToCommit) mDB.CommitTransaction();
                return this.mID;
            }
            catch (Exception lEx)
            {
                try
                {
                    mDB.RollbackTransaction();
                }
                catch { }
                throw lEx;
            }
        }

        /// <summary>
        /// Returns one row per question, ordered by QINDEX, with the question text in the requested
        /// language; both branches return the same column names so callers can handle saved and
        /// unsaved questionnaires alike.
        /// </summary>
        public DataTable GetQuestions(string aLanguageCode)
        {
            ParameterCollection lPc = new ParameterCollection(mDB);
            DataTable lDT = new DataTable();

            // A saved questionnaire reads its own questions and current answers; a question with
            // several current answers yields several rows.
            if (mID > 0)
            {
                // DECODE shows the localised text of a template answer when one is linked,
                // otherwise the free-text name stored on the answer. The outer join keeps
                // questions with no answer valid now. Question texts are limited to the given language and
                // to texts valid now.
                mSqlString = "SELECT TQ.IDTEMPLATEQUESTION, TQT.CODE QUESTIONTYPE, Q.IDQUESTION, LQ.VALUE QUESTION, A.IDANSWER, A.IDTEMPLATEANSWER, DECODE(A.IDTEMPLATEANSWER,NULL,A.NAME,(SELECT VALUE FROM RM_LANGUAGETEXT WHERE ID0 = A.IDTEMPLATEANSWER AND OBJECTTYPE = 'TEMPLATEANSWER' AND @NOW BETWEEN VALIDFROM AND VALIDTO AND CODELANGUAGE = @LANG)) ANSWER, A.NOTE QUESTIONNOTE, AT.SHOWCOMMENT FROM RM_QUESTION Q JOIN RM_TEMPLATEQUESTION TQ ON (TQ.IDTEMPLATEQUESTION = Q.IDTEMPLATEQUESTION) JOIN RM_TEMPLATEQUESTIONTYPE TQT ON (TQT.IDTEMPLATEQUESTIONTYPE = TQ.IDTEMPLATEQUESTIONTYPE) JOIN RM_LANGUAGETEXT LQ ON (LQ.ID0 = TQ.IDTEMPLATEQUESTION AND LQ.OBJECTTYPE = 'TEMPLATEQUESTION') LEFT OUTER JOIN RM_ANSWER A ON (A.IDQUESTION = Q.IDQUESTION AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO) LEFT OUTER JOIN RM_TEMPLATEANSWER AT ON (A.IDTEMPLATEANSWER = AT.IDTEMPLATEANSWER) WHERE Q.IDQUESTIONNAIRE = @ID AND LQ.CODELANGUAGE = @LANG AND @NOW BETWEEN LQ.VALIDFROM AND LQ.VALIDTO ORDER BY TQ.QINDEX";

                lPc.AddLong("ID", ID);
                lPc.AddDateTime("NOW", DateTime.Now);
                lPc.AddString("LANG", aLanguageCode);
            }
            else
            {
                // An unsaved questionnaire reads the template's questions and fills the answer
                // columns with NULL. The inner join on RM_LANGUAGETEXT drops questions that have
                // no text valid now in the requested language.
                mSqlString = "SELECT TQ.IDTEMPLATEQUESTION, TQT.CODE QUESTIONTYPE, NULL IDQUESTION, LQ.VALUE QUESTION, NULL IDANSWER, NULL IDTEMPLATEANSWER, NULL ANSWER, NULL QUESTIONNOTE, NULL SHOWCOMMENT FROM RM_TEMPLATEQUESTIONNAIRE TQA JOIN RM_TEMPLATEQUESTION TQ ON (TQ.IDTEMPLATEQUESTIONNAIRE = TQA.IDTEMPLATEQUESTIONNAIRE) JOIN RM_TEMPLATEQUESTIONTYPE TQT ON (TQT.IDTEMPLATEQUESTIONTYPE = TQ.IDTEMPLATEQUESTIONTYPE) JOIN RM_LANGUAGETEXT LQ ON (LQ.ID0 = TQ.IDTEMPLATEQUESTION AND LQ.OBJECTTYPE = 'TEMPLATEQUESTION') WHERE TQA.CODE = @TEMPLATE AND LQ.CODELANGUAGE = @LANG AND @NOW BETWEEN LQ.VALIDFROM AND LQ.VALIDTO ORDER BY TQ.QINDEX";

                lPc.AddDateTime("NOW", DateTime.Now);
                lPc.AddString("TEMPLATE", TemplateCode);
                lPc.AddString("LANG", aLanguageCode);

            }

            mDB.FillDataTable(lDT, mSqlString, lPc);

            return lDT;
        }

        /// <summary>
        /// Same joins and filters as the saved branch of GetQuestions but returns only question
        /// text, answer text and note, in a table named "HTR"; it runs on ID without checking that
        /// the questionnaire has been saved.
        /// </summary>
        public DataTable GetQuestionnaire(string aLanguageCode)
        {
            ParameterCollection lPc = new ParameterCollection(mDB);
            DataTable lDT = new DataTable("HTR");

            mSqlString = "SELECT LQ.VALUE QUESTION, DECODE(A.IDTEMPLATEANSWER,NULL,A.NAME,(SELECT VALUE FROM RM_LANGUAGETEXT WHERE ID0 = A.IDTEMPLATEANSWER AND OBJECTTYPE = 'TEMPLATEANSWER' AND @NOW BETWEEN VALIDFROM AND VALIDTO AND CODELANGUAGE = @LANG)) ANSWER, A.NOTE QUESTIONNOTE FROM RM_QUESTION Q JOIN RM_TEMPLATEQUESTION TQ ON (TQ.IDTEMPLATEQUESTION = Q.IDTEMPLATEQUESTION) JOIN RM_TEMPLATEQUESTIONTYPE TQT ON (TQT.IDTEMPLATEQUESTIONTYPE = TQ.IDTEMPLATEQUESTIONTYPE) JOIN RM_LANGUAGETEXT LQ ON (LQ.ID0 = TQ.IDTEMPLATEQUESTION AND LQ.OBJECTTYPE = 'TEMPLATEQUESTION') LEFT OUTER JOIN RM_ANSWER A ON (A.IDQUESTION = Q.IDQUESTION AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO) WHERE Q.IDQUESTIONNAIRE = @ID AND LQ.CODELANGUAGE = @LANG AND @NOW BETWEEN LQ.VALIDFROM AND LQ.VALIDTO ORDER BY TQ.QINDEX";

            lPc.AddLong("ID", ID);
            lPc.AddDateTime("NOW", DateTime.Now);
            lPc.AddString("LANG", aLanguageCode);


            mDB.FillDataTable(lDT, mSqlString, lPc);

            return lDT;
        }

        /// <summary>
        /// Returns every answer option of the template, localised to the given language and valid
        /// now; rows link to GetQuestions output through IDTEMPLATEQUESTION.
        /// </summary>
        public DataTable GetTemplateAnswers(string aLanguageCode)
        {
            ParameterCollection lPc = new ParameterCollection(mDB);
            DataTable lDT = new DataTable();

            // Sorted by question index and then answer index, so each question's options come out
            // together and in their set order.
            mSqlString = "SELECT TQ.IDTEMPLATEQUESTION, TA.IDTEMPLATEANSWER, LA.VALUE TEMPLATEANSWER, TA.SHOWCOMMENT FROM RM_TEMPLATEQUESTIONNAIRE TQA JOIN RM_TEMPLATEQUESTION TQ ON (TQ.IDTEMPLATEQUESTIONNAIRE = TQA.IDTEMPLATEQUESTIONNAIRE) JOIN RM_TEMPLATEANSWER TA ON (TA.IDTEMPLATEQUESTION = TQ.IDTEMPLATEQUESTION) JOIN RM_LANGUAGETEXT LA ON (LA.ID0 = TA.IDTEMPLATEANSWER AND LA.OBJECTTYPE = 'TEMPLATEANSWER') WHERE TQA.CODE = @TEMPLATE AND LA.CODELANGUAGE = @LANG AND @NOW BETWEEN LA.VALIDFROM AND LA.VALIDTO ORDER BY TQ.QINDEX, TA.QINDEX";

            lPc.AddString("TEMPLATE", TemplateCode);
            lPc.AddString("LANG", aLanguageCode);
            lPc.AddDateTime("NOW", DateTime.Now);

            mDB.FillDataTable(lDT, mSqlString, lPc);

            return lDT;
        }


        /// <summary>
        /// Writes each non-label answer: it resolves the question id, then either updates the
        /// single current answer in place or closes every current answer and inserts a new one.
        /// </summary>
        void SaveAnswers(Answer[] aAnswers, long aIdUser, string aUser)
        {
            Int64 lCount;
            Int64 lIdQuestion = 0;

            try
            {
                bool lHaveToCommit = mDB.BeginTransaction();

                // Every answer is written in one transaction, so a failure on any of them rolls
                // back the whole batch.
                foreach (Answer lA in aAnswers)
                {
                    // Entries marked as labels carry no answer and are skipped.
                    if (!lA.IsLabel)
                    {
                        // When the caller has no question id, it is looked up by template question
                        // within this questionnaire; lIdQuestion is used only in that case, so a
                        // value left from an earlier entry is never used.
                        if (lA.IdQuestion < 1)
                        {
                            mSqlString = "SELECT IDQUESTION FROM RM_QUESTION WHERE IDTEMPLATEQUESTION = @IDT AND IDQUESTIONNAIRE = @ID";
                            ParameterCollection lPC = new ParameterCollection(mDB);
                            lPC.AddLong("IDT", lA.IdTemplateQuestion);
                            lPC.AddLong("ID", ID);
                            lIdQuestion = System.Convert.ToInt64(mDB.GetResult(mSqlString, lPC));
                        }

                        // Counts the answers currently valid for the question to decide between
                        // updating in place and replacing.
                        mSqlString = "SELECT COUNT(1) FROM RM_ANSWER WHERE IDQUESTION = @ID AND  @NOW BETWEEN VALIDFROM AND VALIDTO";
                        ParameterCollection lPc = new ParameterCollection(mDB);
                        lPc.AddDateTime("NOW", DateTime.Now);
                        lPc.AddLong("ID", lA.IdQuestion > 0 ? lA.IdQuestion : lIdQuestion);

                        lCount = mDB.GetLongResult(mSqlString, lPc);

                        // The in-place update needs exactly one current answer and a known answer
                        // id; zero or several current answers, or IdAnswer of 0, fall through to
                        // the replace path.
                        if (lCount == 1 && lA.IdAnswer > 0)
                        {
                            lPc = new ParameterCollection(mDB);

                            mSqlString = "UPDATE RM_ANSWER SET NAME = @ANSWER, NOTE = @NOTE ";

                            // IDTEMPLATEANSWER is changed only when a template answer is given, so
                            // an update without one keeps the previous link.
                            if (lA.IdTemplateAnswer > 0)
                            {
                                mSqlString += ", IDTEMPLATEANSWER = @IDTA ";
                                lPc.AddLong("IDTA", lA.IdTemplateAnswer);
                            }

                            mSqlString += "WHERE IDANSWER = @IDA";
                            lPc.AddLong("IDA", lA.IdAnswer);
                            // An empty or null text stores the literal "TemplateAnswer" as NAME;
                            // when IDTEMPLATEANSWER is set, GetQuestions shows the template's
                            // localised text instead of NAME.
                            lPc.AddString("ANSWER", lA.AnswerText != null && lA.AnswerText.Length > 0 ? lA.AnswerText : "TemplateAnswer");
                            lPc.AddString("NOTE", lA.Note);

                            mDB.ExecuteNonQuery(mSqlString, lPc);
                        }
                        else
                        {
                            // Closes every current answer rather than deleting it, keeping the
                            // earlier answers as history.
                            lPc = new ParameterCollection(mDB);
                            mSqlString = "UPDATE RM_ANSWER SET VALIDTO = @BEFORSEC WHERE IDQUESTION = @IDQ AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                            lPc.AddLong("IDQ", lA.IdQuestion > 0 ? lA.IdQuestion : lIdQuestion);
                            // Ending one second before now keeps the closed rows out of later
                            // BETWEEN filters; at 10:00:00 the old row ends at 09:59:59 and the
                            // new one starts at 10:00:00.
                            lPc.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
                            lPc.AddDateTime("NOW", DateTime.Now);

                            mDB.ExecuteNonQuery(mSqlString, lPc);

                            lPc = new ParameterCollection(mDB);

                            // The new answer is valid from now until Lib.sMaxDate, with its id
                            // from RM_ANSWER_SEQ and valuation 0.
                            mSqlString = "INSERT INTO RM_ANSWER (IDANSWER, IDQUESTION, VALUATION, CODE, NAME, NOTE, CREATEDBY, CREATEDAT, VALIDFROM, VALIDTO";
                            string lValues = ") VALUES (RM_ANSWER_SEQ.NEXTVAL, @IDQ, 0, @CODE, @ANSWER, @NOTE, @U, @NOW, @NOW, @MAXDATE";
                           

                            lPc.AddLong("IDQ", lA.IdQuestion > 0 ? lA.IdQuestion : lIdQuestion);
                            // The code joins the question id and template answer id; question 15
                            // with template answer 7 gives "CA_15/7", and with no template answer
                            // "CA_15/0".
                            lPc.AddString("CODE", "CA_" + (lA.IdQuestion > 0 ? lA.IdQuestion : lIdQuestion) + "/" + lA.IdTemplateAnswer);
                            lPc.AddString("ANSWER", lA.AnswerText != null && lA.AnswerText.Length > 0 ? lA.AnswerText : "TemplateAnswer");
                            lPc.AddString("NOTE", lA.Note);
                            lPc.AddString("U", aUser);
                            lPc.AddDateTime("NOW", DateTime.Now);
                            lPc.AddDateTime("MAXDATE", Lib.sMaxDate);

                            // As with the header insert, the optional template-answer column and
                            // its value must be appended together.
                            if (lA.IdTemplateAnswer > 0)
                            {
                                mSqlString += ", IDTEMPLATEANSWER";
                                lValues += ", @IDTA";
                                lPc.AddLong("IDTA", lA.IdTemplateAnswer);
                            }

                            mSqlString += lValues + ")";

                            mDB.ExecuteNonQuery(mSqlString, lPc);
                        }
                    }
                }

                if (lHaveToCommit)
                    mDB.CommitTransaction();
            }
            catch (Exception lEx)
            {
                // Rollback errors are ignored so the exception from the failed statement is the
                // one rethrown.
                try
                {
                    mDB.RollbackTransaction();
                }
                catch { }
                throw lEx;
            }
        }

        /// <summary>
        /// One answer as handed to Save; an IdQuestion below 1 makes SaveAnswers resolve the
        /// question from IdTemplateQuestion.
        /// </summary>
        public struct Answer
        {
            public Int64 IdTemplateQuestion;
            public Int64 IdQuestion;
            public Int64 IdTemplateAnswer;
            /// <summary>
            /// A positive value together with exactly one current answer lets SaveAnswers update
            /// that answer instead of replacing it.
            /// </summary>
            public Int64 IdAnswer;
            public string AnswerText;
            /// <summary>
            /// When true the entry is skipped by SaveAnswers and nothing is written for it.
            /// </summary>
            public bool IsLabel;
            public string Note;
        }
    }


}
