/*
 * Covers isrQuestionnaire: it builds a questionnaire from the template valid now, saves it with
 * answers for a partner, and reads it back in a chosen language as questions, choices and a
 * filled-in view. Save takes a number, a user name, a partner id and the answers. It copies the
 * template's valid questions into RM_QUESTION and names the questionnaire from the template code
 * and a counter per template. A later save changes an answer in place when the answer id is given;
 * otherwise it closes the old answer and adds a new one. A failed save leaves no rows, and a save
 * inside the caller's transaction leaves it open.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    public class QuestionnaireTests : HostTest
    {
        [Fact]
        public void TrackRecordQuestionnaireIsFilledInSavedAndShown()
        {
            isrQuestionnaire lNew = new isrQuestionnaire(Db, "RB_HTR");
            DataTable lForm = lNew.GetQuestions("ENG");
            // The RB_HTR template gives four questions in order: a label, two choices and a free
            // text.
            Assert.Equal(new[] { "LABEL", "CHOICE", "CHOICE", "TEXT" }, lForm.Select().Select(r => (string)r["QUESTIONTYPE"]));
            Assert.Equal("How long has the client been in this business?", lForm.Rows[1]["QUESTION"]);
            DataTable lChoices = lNew.GetTemplateAnswers("CZ");
            // The choices of both choice questions come in one table, three for each.
            Assert.Equal(new[] { "Méně než 3 roky", "3 až 10 let", "Více než 10 let", "Řádně", "S prodlením", "Bez historie" }, lChoices.Select().Select(r => (string)r["TEMPLATEANSWER"]));

            lNew.Note = "Reviewed with the client";
            // A label carries no answer, a choice carries its template answer id, a text carries
            // AnswerText, and any answer can carry a note.
            long lId = lNew.Save(7, "tester", 4711, new[] {
                new isrQuestionnaire.Answer { IdTemplateQuestion = 101, IsLabel = true },
                new isrQuestionnaire.Answer { IdTemplateQuestion = 102, IdTemplateAnswer = 1023 },
                new isrQuestionnaire.Answer { IdTemplateQuestion = 103, IdTemplateAnswer = 1032, Note = "Two weeks late in 2019" },
                new isrQuestionnaire.Answer { IdTemplateQuestion = 104, AnswerText = "Family business since 1991" } });

            isrQuestionnaire lSaved = new isrQuestionnaire(Db, lId);
            Assert.Equal("RB_HTR", lSaved.TemplateCode);
            Assert.Equal("Reviewed with the client", lSaved.Note);
            // The name is the template code followed by a counter.
            Assert.StartsWith("RB_HTR/", lSaved.DR.NAME);
            DataTable lView = lSaved.GetQuestionnaire("CZ");
            Assert.Equal(new[] { "Historie klienta||", "Jak dlouho klient podniká v oboru?|Více než 10 let|", "Splácel klient své dosavadní závazky řádně?|S prodlením|Two weeks late in 2019", "Další poznámky k historii klienta|Family business since 1991|" },
                lView.Select().Select(r => r["QUESTION"] + "|" + r["ANSWER"] + "|" + r["QUESTIONNOTE"]));
            DataTable lQuestions = lSaved.GetQuestions("ENG");
            // In the ENG list the third question shows its chosen answer in that language, and
            // SHOWCOMMENT reads Y.
            Assert.Equal("With delays", lQuestions.Rows[2]["ANSWER"]);
            Assert.Equal("Y", lQuestions.Rows[2]["SHOWCOMMENT"]);
            Assert.Equal(1032L, Convert.ToInt64(lQuestions.Rows[2]["IDTEMPLATEANSWER"]));
        }

        [Fact]
        public void AnAnswerIsChangedInPlaceOnlyWithItsIdElseReplacedKeepingHistory()
        {
            long lId = new isrQuestionnaire(Db, "RB_HTR").Save(7, "tester", NewId(), new[] { new isrQuestionnaire.Answer { IdTemplateQuestion = 102, IdTemplateAnswer = 1021 } });
            DataRow lRow = new isrQuestionnaire(Db, lId).GetQuestions("ENG").Rows[1];
            long lIdQuestion = Convert.ToInt64(lRow["IDQUESTION"]), lIdAnswer = Convert.ToInt64(lRow["IDANSWER"]);
            // The question was found by its template question; the answer's code names it.
            Assert.Equal("CA_" + lIdQuestion + "/1021|TemplateAnswer", Answers(lIdQuestion).Single());

            // With both IdQuestion and IdAnswer the same answer row is updated: its id stays and
            // its text becomes 3 to 10 years.
            new isrQuestionnaire(Db, lId).Save(7, "tester", 1, new[] { new isrQuestionnaire.Answer { IdQuestion = lIdQuestion, IdAnswer = lIdAnswer, IdTemplateAnswer = 1022 } });
            Assert.Equal(lIdAnswer, Convert.ToInt64(new isrQuestionnaire(Db, lId).GetQuestions("ENG").Rows[1]["IDANSWER"]));
            Assert.Equal("3 to 10 years", new isrQuestionnaire(Db, lId).GetQuestions("ENG").Rows[1]["ANSWER"]);

            // Without IdAnswer the old answer is closed and a new one added; a free-text answer
            // uses 0 in place of the template answer id.
            new isrQuestionnaire(Db, lId).Save(7, "tester", 1, new[] { new isrQuestionnaire.Answer { IdQuestion = lIdQuestion, AnswerText = "Since 2001" } });
            Assert.Equal(new[] { "CA_" + lIdQuestion + "/1021|TemplateAnswer|closed", "CA_" + lIdQuestion + "/0|Since 2001" }, Answers(lIdQuestion));
            // The views show the current answer only.
            Assert.Equal(new object[] { null, "Since 2001", null, null }, new isrQuestionnaire(Db, lId).GetQuestionnaire("ENG").Select().Select(r => r.IsNull("ANSWER") ? null : r["ANSWER"]));
        }

        [Fact]
        public void OnlyTheTemplateValidNowIsCopiedAndCodesCountPerTemplate()
        {
            string lCode = "T" + NewId();
            long lOld = NewId(), lCurrent = NewId(), lQOld = NewId(), lQValid = NewId(), lQEnded = NewId();
            string lTemplate = "INSERT INTO RM_TEMPLATEQUESTIONNAIRE (IDTEMPLATEQUESTIONNAIRE, CODE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3)";
            // Two versions of one template code: the old one ended yesterday and the current one
            // started yesterday.
            Sql(lTemplate, lOld, lCode, new DateTime(2010, 1, 1), DateTime.Now.AddDays(-1));
            Sql(lTemplate, lCurrent, lCode, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            string lQuestion = "INSERT INTO RM_TEMPLATEQUESTION (IDTEMPLATEQUESTION, IDTEMPLATEQUESTIONNAIRE, IDTEMPLATEQUESTIONTYPE, QINDEX, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 3, 1, @P2, @P3)";
            Sql(lQuestion, lQOld, lOld, new DateTime(2010, 1, 1), Lib.sMaxDate);
            Sql(lQuestion, lQValid, lCurrent, new DateTime(2010, 1, 1), Lib.sMaxDate);
            // The current version has one question valid now and one that ended yesterday.
            Sql(lQuestion, lQEnded, lCurrent, new DateTime(2010, 1, 1), DateTime.Now.AddDays(-1));

            long lFirst = new isrQuestionnaire(Db, lCode).Save(7, "tester", NewId(), new isrQuestionnaire.Answer[0]);
            long lSecond = new isrQuestionnaire(Db, lCode).Save(7, "tester", NewId(), new isrQuestionnaire.Answer[0]);
            // Names count per template code from 1, padded to six digits: the first save gives
            // /000001 and the second /000002.
            Assert.Equal(lCode + "/000001", new isrQuestionnaire(Db, lFirst).DR.NAME);
            Assert.Equal(lCode + "/000002", new isrQuestionnaire(Db, lSecond).DR.NAME);
            // Only the current version's question that is valid now is copied.
            Assert.Equal(new[] { lQValid }, Query("SELECT IDTEMPLATEQUESTION FROM RM_QUESTION WHERE IDQUESTIONNAIRE = @P0", lFirst).Select().Select(r => Convert.ToInt64(r[0])));
        }

        [Fact]
        public void AFailedSaveLeavesNothingBehind()
        {
            long lPartner = NewId();
            // An unknown template code makes Save throw.
            Assert.ThrowsAny<Exception>(() => new isrQuestionnaire(Db, "NO_SUCH_TEMPLATE").Save(7, "tester", lPartner, new isrQuestionnaire.Answer[0]));
            // An answer to a question the questionnaire does not hold.
            Assert.ThrowsAny<Exception>(() => new isrQuestionnaire(Db, "RB_HTR").Save(7, "tester", lPartner, new[] { new isrQuestionnaire.Answer { IdTemplateQuestion = 999 } }));
            Assert.False(Db.IsTransactionOpen);
            // Both failed saves leave no open transaction and no questionnaire for the partner, so
            // each rolled back everything it had written.
            Assert.Empty(Query("SELECT 1 FROM RM_QUESTIONNAIRE WHERE IDPARTNER = @P0", lPartner).Rows);

            isrQuestionnaire lMissing = new isrQuestionnaire(Db, NewId());
            // An id with no row does not load.
            Assert.False(lMissing.Load(lMissing.ID));
        }

        [Fact]
        public void ASavedQuestionnaireIsUpdatedAndAnOuterTransactionKeepsTheCommit()
        {
            long lPartner = NewId();
            Db.BeginTransaction();
            long lDropped = new isrQuestionnaire(Db, "RB_HTR").Save(7, "tester", lPartner, new isrQuestionnaire.Answer[0]);
            // Save leaves the caller's transaction open, so the rollback discards the
            // questionnaire.
            Assert.True(Db.IsTransactionOpen);
            Db.RollbackTransaction();
            Assert.False(new isrQuestionnaire(Db, lDropped).Load(lDropped));

            long lId = new isrQuestionnaire(Db, "RB_HTR").Save(7, "tester", lPartner, new isrQuestionnaire.Answer[0]);
            isrQuestionnaire lEdited = new isrQuestionnaire(Db, lId);
            lEdited.Note = "Second look";
            lEdited.DR.NAME = "HTR of the group";
            lEdited.DR.valuation = 3;
            // Saving a loaded questionnaire updates its row and returns the same id; the partner
            // and user name from this call replace the old ones.
            Assert.Equal(lId, lEdited.Save(8, "editor", lPartner + 1, new isrQuestionnaire.Answer[0]));
            // QUESTIONS counts the copied questions: an update with no answers keeps the four from
            // the first save.
            DataRow lRow = Query("SELECT Q.*, (SELECT COUNT(1) FROM RM_QUESTION WHERE IDQUESTIONNAIRE = Q.IDQUESTIONNAIRE) QUESTIONS FROM RM_QUESTIONNAIRE Q WHERE IDQUESTIONNAIRE = @P0", lId).Rows[0];
            Assert.Equal(lPartner + 1, Convert.ToInt64(lRow["IDPARTNER"]));
            Assert.Equal("HTR of the group|Second look|3|editor|4", lRow["NAME"] + "|" + lRow["NOTE"] + "|" + lRow["VALUATION"] + "|" + lRow["LASTLYEDITEDBY"] + "|" + lRow["QUESTIONS"]);
            // The update keeps the CODE's template prefix even though NAME was changed.
            Assert.StartsWith("RB_HTR/", (string)lRow["CODE"]);
        }

        /// <summary>The answers of a question in the order given: code|name, and |closed for one no longer valid.</summary>
        private string[] Answers(long aIdQuestion)
        {
            // SYSDATE makes closed relative to the database clock, and ordering by IDANSWER lists
            // answers in creation order.
            return Query("SELECT CODE, NAME, CASE WHEN VALIDTO < SYSDATE THEN 'closed' END CLOSED FROM RM_ANSWER WHERE IDQUESTION = @P0 ORDER BY IDANSWER", aIdQuestion).Select()
                .Select(r => r["CODE"] + "|" + r["NAME"] + (r.IsNull("CLOSED") ? "" : "|closed")).ToArray();
        }

        private DataTable Query(string aSql, params object[] aValues)
        {
            db.ParameterCollection lPars = new db.ParameterCollection(Db);
            // Binds each value as P0, P1 and so on, matching the @P0, @P1 markers in the SQL.
            for (int i = 0; i < aValues.Length; i++)
                lPars.Add("P" + i, aValues[i]);
            return Db.GetDataTable(aSql, lPars);
        }
    }
}
