/*
 * Exercises the checklist service isrChecklist against the database. The helpers insert catalogue
 * rows (groups, sections, questions) with raw SQL and build Checklist and ChecklistAnswer objects
 * in memory. Save passes those objects to SaveChecklist for the folder and approval procedure held
 * in the instance fields. Load and Answers read the stored state back through GetChecklistAnswers,
 * and Count runs scalar SQL so tests can check versioned rows directly. Most tests build their
 * group code from a NewId value so their rows can be picked out from other data. The tests check
 * ordering, versioning, text-only saves, rollback, the missing-answer check and the comment and
 * note history across steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    public class ChecklistTests : HostTest
    {
        /// <summary>
        /// Validity window for inserted questions. sTo is the default VALIDTO, so a question stays
        /// valid unless a test passes an earlier aTo.
        /// </summary>
        private static readonly DateTime sFrom = new DateTime(2020, 1, 1), sTo = new DateTime(2999, 1, 1);
        /// <summary>
        /// Folder and approval procedure ids that every Save and Load of one test shares. xUnit
        /// creates a new instance for each test, so each test gets its own pair.
        /// </summary>
        private readonly long mFolder = NewId(), mProcedure = NewId();

        private long Group(string aCode)
        {
            long lId = NewId();
            Sql("INSERT INTO ID_CHECKLISTGROUP (IDCHECKLISTGROUP, CODE, NAME) VALUES (@P0, @P1, @P1)", lId, aCode);
            return lId;
        }

        /// <summary>
        /// A null group becomes DBNull, giving a section without a group. The first test relies on
        /// this for "General", whose SectionGroup must read null.
        /// </summary>
        private long Section(string aName, object aIdGroup)
        {
            long lId = NewId();
            Sql("INSERT INTO ID_CHECKLISTSECTION (IDCHECKLISTSECTION, IDCHECKLISTGROUP, NAME) VALUES (@P0, @P1, @P2)", lId, aIdGroup ?? DBNull.Value, aName);
            return lId;
        }

        /// <summary>
        /// aText fills both CODE and QUESTION, and CORRECTANSWER is fixed at 1, so every helper
        /// question expects yes. aTo defaults to sTo. The object cast on aAutFrom lets ?? pick
        /// DBNull when no automatic source is given.
        /// </summary>
        private long Question(long aIdGroup, long aIdSection, int aSeq, string aText, string aAutFrom = null, int aNumberInput = 0, DateTime? aTo = null)
        {
            long lId = NewId();
            Sql(@"INSERT INTO ID_CHECKLISTQUESTION (IDCHECKLISTQUESTION, IDCHECKLISTGROUP, IDCHECKLISTSECTION, CODE, QUESTION, CORRECTANSWER, ISNUMBERINPUT, AUTANSWERFROM, SEQNUMBER, VALIDFROM, VALIDTO)
                  VALUES (@P0, @P1, @P2, @P3, @P3, 1, @P4, @P5, @P6, @P7, @P8)",
                lId, aIdGroup, aIdSection, aText, aNumberInput, (object)aAutFrom ?? DBNull.Value, aSeq, sFrom, aTo ?? sTo);
            return lId;
        }

        /// <summary>
        /// Only the question id is set on the stub ChecklistQuestion. Its IsNumberInput stays false
        /// unless a test sets it, as the text-only test does.
        /// </summary>
        private static Checklist Row(long aIdQuestion, string aNote, params ChecklistAnswer[] aAnswers)
        {
            Checklist lRow = new Checklist { Note = aNote, ChecklistQuestion = new ChecklistQuestion { IdChecklistQuestion = aIdQuestion } };
            lRow.ChecklistAnswerList.AddRange(aAnswers);
            return lRow;
        }

        /// <summary>
        /// A null aAnswer with aText gives a text-only answer. A null aAnswer without text gives an
        /// empty one, which the missing-answer test counts as unanswered.
        /// </summary>
        private static ChecklistAnswer Answer(long aIdPartner, bool? aAnswer, string aText = null)
        {
            return new ChecklistAnswer { IdPartner = aIdPartner, Answer = aAnswer, AnswerText = aText };
        }

        /// <summary>
        /// Every save goes as user "tester" with IsComplete set to true. The text-only test shows
        /// the stored comment can still end up incomplete under another user name.
        /// </summary>
        private bool Save(string aCode, string aComment, long aStep, bool aOnlyText, params Checklist[] aRows)
        {
            ChecklistComment lComment = new ChecklistComment { IdFolder = mFolder, IdApprovalProcedure = mProcedure, Comment = aComment, IsComplete = true };
            lComment.ChecklistList.AddRange(aRows);
            return isrChecklist.SaveChecklist(Db, "tester", lComment, aCode, aOnlyText, aStep, "ANA");
        }

        /// <summary>
        /// Reads all comments of the folder and procedure and keeps the one whose Group equals
        /// aCode. It returns null when nothing was stored, which the rollback test relies on, and
        /// throws if two comments share the code.
        /// </summary>
        private ChecklistComment Load(string aCode)
        {
            return isrChecklist.GetChecklistAnswers(Db, mFolder, mProcedure, 0).SingleOrDefault(x => x.Group == aCode);
        }

        /// <summary>
        /// Returns null when the question has no row in the loaded comment, which is how tests see
        /// a closed question. Otherwise the answers are sorted by partner, so index 0 is the lowest
        /// partner id.
        /// </summary>
        private static List<ChecklistAnswer> Answers(ChecklistComment aComment, long aIdQuestion)
        {
            Checklist lRow = aComment.ChecklistList.SingleOrDefault(x => x.ChecklistQuestion.IdChecklistQuestion == aIdQuestion);
            return lRow == null ? null : lRow.ChecklistAnswerList.OrderBy(x => x.IdPartner).ToList();
        }

        private long Count(string aSql, params object[] aValues)
        {
            var lPars = new cz.belletix.db.ParameterCollection(Db);
            for (int i = 0; i < aValues.Length; i++)
                lPars.Add("P" + i, aValues[i]);
            return Db.GetLongResult(aSql, lPars);
        }

        [Fact]
        public void QuestionCatalogueListsSectionsWithTheirQuestions()
        {
            // The prefix keeps this test's group codes and question texts apart from rows already
            // in the tables.
            string p = "Q" + NewId();
            long lS = Group(p + "S"), lSR = Group(p + "S+R"), lR = Group(p + "R");
            long lX = Section("General", null), lY = Section("Collateral", lS);
            long lQ1 = Question(lS, lX, 1, "Statements?"), lQ2 = Question(lS, lY, 2, "Pledge?"), lQ3 = Question(lSR, lX, 3, "Rating?");
            // lQ4 sits in group R but in a section of group S. lQ5 ends before DateTime.Now.
            long lQ4 = Question(lR, lY, 4, "Risk only"), lQ5 = Question(lS, lX, 5, "Expired", aTo: new DateTime(2024, 1, 1));
            long lQ6 = Question(lS, lX, 6, "Not for LC", "NOT_LC");

            // The code matches every group containing it, upper-cased; sections come in the order
            // of their first question, each followed by its own.
            List<ChecklistQuestion> lList = isrChecklist.GetChecklistQuestions(Db, mFolder, false, p.ToLower() + "s", DateTime.Now, true).ToList();
            // Tracing the call: the lower-cased code matches p+"S" and p+"S+R" but not p+"R", so
            // lQ4 drops out. lQ5 has expired and lQ6 is NOT_LC with the last argument true.
            // General comes first because its first question has sequence 1, and a 0 id marks each
            // section heading row.
            Assert.Equal(new long[] { 0, lQ1, lQ3, 0, lQ2 }, lList.Select(x => x.IdChecklistQuestion));
            Assert.Equal("General", lList[0].Section);
            Assert.Null(lList[0].SectionGroup);
            Assert.Equal(p + "S", lList[3].SectionGroup);
            Assert.Equal(p + "S+R", lList[2].Group);
            // lList[1] is lQ1, whose CORRECTANSWER 1 and ISNUMBERINPUT 0 read back as true and
            // false.
            Assert.True(lList[1].CorrectAnswer);
            Assert.False(lList[1].IsNumberInput);

            // Outside SEMM the NOT_LC question stays; for view every group counts; a question
            // expired at the given date drops out.
            Assert.Contains(lQ6, isrChecklist.GetChecklistQuestions(Db, mFolder, false, p + "S", DateTime.Now, false).Select(x => x.IdChecklistQuestion));
            // Heading rows carry their section id, so filtering on lX and lY keeps them while
            // dropping other tests' questions. The earlier date keeps lQ5, and the null code in
            // view mode keeps lQ4, giving General's 1, 3, 5 then Collateral's 2, 4.
            List<long> lView = isrChecklist.GetChecklistQuestions(Db, mFolder, true, null, new DateTime(2023, 6, 1), true)
                .Where(x => x.IdChecklistSection == lX || x.IdChecklistSection == lY).Select(x => x.IdChecklistQuestion).ToList();
            Assert.Equal(new long[] { 0, lQ1, lQ3, lQ5, 0, lQ2, lQ4 }, lView);

            // The flat table: the section's group code, else the question's own.
            DataTable lFlat = isrChecklist.GetChecklistQuestions(Db);
            // lQ3's section lX has no group, so its own group S+R shows. lQ4's section lY belongs
            // to group S, which wins over the question's R. lQ5 is absent because its end date has
            // passed.
            Func<long, object> lGCode = q => lFlat.Select("IDCHECKLISTQUESTION = " + q).Single()["GCODE"];
            Assert.Equal(p + "S+R", lGCode(lQ3));
            Assert.Equal(p + "S", lGCode(lQ4));
            Assert.Empty(lFlat.Select("IDCHECKLISTQUESTION = " + lQ5));
        }

        [Fact]
        public void AutomaticAnswersComeFromThePartnersColumn()
        {
            // The three partners have IDPARTNERTYPE2 set to 1, set to 2, and left empty.
            long lCorp = NewId(), lPerson = NewId(), lUnknown = NewId();
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE2, NAME, VALIDFROM, VALIDTO) VALUES (@P0, 1, 'Alfa a.s.', @P1, @P2)", lCorp, sFrom, sTo);
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE2, NAME, VALIDFROM, VALIDTO) VALUES (@P0, 2, 'Jan Novák', @P1, @P2)", lPerson, sFrom, sTo);
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, NAME, VALIDFROM, VALIDTO) VALUES (@P0, 'Beta', @P1, @P2)", lUnknown, sFrom, sTo);

            // The first flag asks for a text answer taken from the named table.column for the
            // given partner.
            ChecklistAnswer lText = isrChecklist.GetQuestionAutAnswer(Db, true, false, "RM_PARTNER.NAME", lPerson, false);
            Assert.Equal("Jan Novák", lText.AnswerText);
            Assert.Equal(lPerson, lText.IdPartner);
            Assert.True(isrChecklist.GetQuestionAutAnswer(Db, false, false, "RM_PARTNER.IDPARTNERTYPE2", lCorp, false).Answer);
            // Only "1" is yes; another value is no; no value is no answer.
            Assert.False(isrChecklist.GetQuestionAutAnswer(Db, false, false, "RM_PARTNER.IDPARTNERTYPE2", lPerson, false).Answer);
            Assert.Null(isrChecklist.GetQuestionAutAnswer(Db, false, false, "RM_PARTNER.IDPARTNERTYPE2", lUnknown, false));
            // A text answer comes even when the partner has none.
            Assert.Equal("", isrChecklist.GetQuestionAutAnswer(Db, true, false, "RM_PARTNER.NAME", NewId(), false).AnswerText);

            // NOT_LC: an empty answer for a partner outside LC, none inside.
            ChecklistAnswer lNotLc = isrChecklist.GetQuestionAutAnswer(Db, false, false, "NOT_LC", lCorp, false);
            Assert.Equal(lCorp, lNotLc.IdPartner);
            Assert.Null(lNotLc.Answer);
            Assert.Null(isrChecklist.GetQuestionAutAnswer(Db, false, false, "NOT_LC", lCorp, true));
            // With no automatic source there is no answer, even for a text question.
            Assert.Null(isrChecklist.GetQuestionAutAnswer(Db, true, false, null, lCorp, false));
            // A source without a column or naming a missing one gives no answer, not an error.
            Assert.Null(isrChecklist.GetQuestionAutAnswer(Db, true, false, "RM_PARTNER", lCorp, false));
            Assert.Null(isrChecklist.GetQuestionAutAnswer(Db, true, false, "RM_PARTNER.NOSUCHCOLUMN", lCorp, false));
        }

        [Fact]
        public void ChecklistIsSavedAndLoadedBack()
        {
            // Risk's questions of the catalogue, as the page offers them, answered and saved.
            const string lCode = "R";
            // This test uses the questions the database already holds for code R. The filter on
            // Group keeps only those of group R itself, since the code also matches groups that
            // contain it, and exactly two are expected.
            long[] lOffered = isrChecklist.GetChecklistQuestions(Db, mFolder, false, lCode, DateTime.Now, true)
                .Where(x => x.Group == lCode).Select(x => x.IdChecklistQuestion).ToArray();
            Assert.Equal(2, lOffered.Length);
            long lQ1 = lOffered[0], lQ2 = lOffered[1];

            // Partner 501 answers both questions. Partner 502 gives only text on the second one,
            // and the first question also carries a note.
            Assert.True(Save(lCode, "All fine", NewId(), false,
                Row(lQ1, "seen 2025", Answer(501, true)),
                Row(lQ2, null, Answer(501, false), Answer(502, null, "waiver"))));

            ChecklistComment lLoaded = Load(lCode);
            Assert.Equal("All fine", lLoaded.Comment);
            Assert.True(lLoaded.IsComplete);
            Assert.Equal("tester", lLoaded.UpdatedBy);
            // UpdatedDate must have been set at save time, within the last five minutes.
            Assert.InRange(lLoaded.UpdatedDate, DateTime.Now.AddMinutes(-5), DateTime.Now);
            Assert.Equal("seen 2025", lLoaded.ChecklistList.Single(x => x.ChecklistQuestion.IdChecklistQuestion == lQ1).Note);
            Assert.True(Answers(lLoaded, lQ1).Single().Answer);
            List<ChecklistAnswer> lAnswers = Answers(lLoaded, lQ2);
            Assert.False(lAnswers[0].Answer);
            Assert.Null(lAnswers[1].Answer);
            Assert.Equal("waiver", lAnswers[1].AnswerText);
        }

        [Fact]
        public void SavingAgainVersionsChangesAndClosesWhatIsNoLongerSent()
        {
            string lCode = "V" + NewId();
            long lGroup = Group(lCode), lSection = Section("S", lGroup);
            long lQ1 = Question(lGroup, lSection, 1, "A"), lQ2 = Question(lGroup, lSection, 2, "B"), lQ3 = Question(lGroup, lSection, 3, "C");
            long lStep = NewId();
            // First save: Q1 has one yes, and Q2 has partner 1 no and partner 2 yes.
            Save(lCode, "c", lStep, false, Row(lQ1, "n", Answer(1, true)), Row(lQ2, null, Answer(1, false), Answer(2, true)));
            // The comment id is kept to prove the later save updates this comment rather than
            // creating another.
            long lComment = Load(lCode).IdChecklistComment;

            // Given in lower case, the code still finds the stored comment.
            Save(lCode.ToLower(), "c", lStep, false, Row(lQ1, "n", Answer(1, true)), Row(lQ2, null, Answer(1, true)), Row(lQ3, null, Answer(1, null, "x")));
            ChecklistComment lLoaded = Load(lCode);
            Assert.Equal(lComment, lLoaded.IdChecklistComment);
            Assert.Equal(new bool?[] { true }, Answers(lLoaded, lQ2).Select(x => x.Answer));
            Assert.Equal("x", Answers(lLoaded, lQ3).Single().AnswerText);
            // Unchanged: no new version; changed: the old one closed beside the new; dropped: closed.
            Assert.Equal(1, Count("SELECT COUNT(*) FROM ID_CHECKLISTANSWER a JOIN ID_CHECKLIST c ON c.IDCHECKLIST = a.IDCHECKLIST WHERE c.IDCHECKLISTQUESTION = @P0", lQ1));
            // Q2's three answer rows are partner 1's closed old version, its new version, and
            // partner 2's closed row.
            Assert.Equal(3, Count("SELECT COUNT(*) FROM ID_CHECKLISTANSWER a JOIN ID_CHECKLIST c ON c.IDCHECKLIST = a.IDCHECKLIST WHERE c.IDCHECKLISTQUESTION = @P0", lQ2));

            // A question left out is closed with its answers.
            Save(lCode, "c", lStep, false, Row(lQ2, null, Answer(1, true)));
            Assert.Null(Answers(Load(lCode), lQ1));
            // Counts Q1 rows where both the checklist row and the answer have VALIDTO in the past.
            Assert.Equal(1, Count("SELECT COUNT(*) FROM ID_CHECKLISTANSWER a JOIN ID_CHECKLIST c ON c.IDCHECKLIST = a.IDCHECKLIST WHERE c.IDCHECKLISTQUESTION = @P0 AND c.VALIDTO < SYSDATE AND a.VALIDTO < SYSDATE", lQ1));
        }

        [Fact]
        public void OnlyTextSaveKeepsToNumberInputQuestions()
        {
            string lCode = "T" + NewId();
            long lGroup = Group(lCode), lSection = Section("S", lGroup);
            // Only lQ2 is stored as a number-input question.
            long lQ1 = Question(lGroup, lSection, 1, "Yes/no"), lQ2 = Question(lGroup, lSection, 2, "Amount", aNumberInput: 1);
            Checklist lNumber = Row(lQ2, "ignored", Answer(1, null, "1000"));
            // The flag is set on the in-memory question too, matching the catalogue row.
            lNumber.ChecklistQuestion.IsNumberInput = true;

            // With aOnlyText true, the comment text, the completeness flag, lQ1's answer and lQ2's
            // note are all left out. The user is stored as "OPPO" rather than "tester", and only
            // lQ2's number answer is saved.
            Assert.True(Save(lCode, "ignored", NewId(), true, Row(lQ1, "n", Answer(1, true)), lNumber));
            ChecklistComment lLoaded = Load(lCode);
            Assert.Null(lLoaded.Comment);
            Assert.False(lLoaded.IsComplete);
            Assert.Equal("OPPO", lLoaded.UpdatedBy);
            Assert.Null(Answers(lLoaded, lQ1));
            Assert.Null(lLoaded.ChecklistList.Single().Note);
            Assert.Equal("1000", Answers(lLoaded, lQ2).Single().AnswerText);

            // A full save fills the rest; a later text-only save leaves them as they are.
            Save(lCode, "done", NewId(), false, Row(lQ1, "n", Answer(1, true)), Row(lQ2, null, Answer(1, null, "1000")));
            // The same row object is reused with its answer text changed before the second
            // text-only save.
            lNumber.ChecklistAnswerList[0].AnswerText = "2000";
            Save(lCode, "changed", NewId(), true, lNumber);
            lLoaded = Load(lCode);
            // The later text-only save leaves the comment "done" and lQ1's answer from the full
            // save untouched.
            Assert.Equal("done", lLoaded.Comment);
            Assert.True(Answers(lLoaded, lQ1).Single().Answer);
            Assert.Equal("2000", Answers(lLoaded, lQ2).Single().AnswerText);
        }

        [Fact]
        public void SaveWithNothingReturnsAndAFailedSaveLeavesNothing()
        {
            string lCode = "E" + NewId();
            Group(lCode);
            // A save with no rows reports success but stores nothing, not even the comment.
            Assert.True(Save(lCode, null, NewId(), false));
            Assert.Null(Load(lCode));

            // A row without its question fails after the comment is written: all is rolled back.
            Checklist lBroken = new Checklist { ChecklistQuestion = null };
            // The comment is written before the null question is dereferenced. The
            // NullReferenceException must still leave no comment and no open transaction behind.
            Assert.Throws<NullReferenceException>(() => Save(lCode, "text", NewId(), false, lBroken));
            Assert.Null(Load(lCode));
            Assert.False(Db.IsTransactionOpen);
            // An unknown group code fails the save.
            Assert.ThrowsAny<Exception>(() => Save("NOSUCHGROUP", "text", NewId(), false, Row(NewId(), "n")));
        }

        [Fact]
        public void MissingAnswersAreListedForTheGroupAndTheSharedOne()
        {
            string lCode = "M" + NewId(), lOther = "N" + NewId();
            long lGroup = Group(lCode), lOtherGroup = Group(lOther), lSection = Section("S", lGroup);
            // lNotLc takes its answer from the NOT_LC source, and lAuto takes its answer from the
            // partner's NAME column.
            long lPlain = Question(lGroup, lSection, 1, "plain"), lNotLc = Question(lGroup, lSection, 2, "not LC", "NOT_LC");
            long lAuto = Question(lGroup, lSection, 3, "auto", "RM_PARTNER.NAME"), lDone = Question(lGroup, lSection, 4, "answered no");
            // lShared belongs to group id 1 and is saved below under code "S+R". lForeign belongs
            // to the other group.
            long lShared = Question(1, lSection, 5, "shared"), lForeign = Question(lOtherGroup, lSection, 6, "other group");
            // Partner 7 gives an empty answer everywhere except lDone, which has a no from partner
            // 7 and a text from partner 8.
            Save(lCode, "c", NewId(), false, Row(lPlain, null, Answer(7, null)), Row(lNotLc, null, Answer(7, null)),
                Row(lAuto, null, Answer(7, null)), Row(lDone, null, Answer(7, false), Answer(8, null, "text")));
            Save("S+R", "c", NewId(), false, Row(lShared, null, Answer(7, null)));
            Save(lOther, "c", NewId(), false, Row(lForeign, null, Answer(7, null)));

            // Each returned item is mapped back to its question id through Count. The ids are
            // sorted so the result does not depend on the order the check returns them.
            Func<bool, long[]> lMissing = semm => isrChecklist.GetChecklistAnswersCheck(Db, mFolder, mProcedure, lCode, semm)
                .Select(a => Count("SELECT IDCHECKLISTQUESTION FROM ID_CHECKLIST WHERE IDCHECKLIST = @P0", a.Checklist.IdChecklist)).OrderBy(x => x).ToArray();
            // lAuto is left out because of its automatic source, lDone because it is answered, and
            // lForeign because it belongs to another group. With the last argument true, the
            // NOT_LC question is dropped as well.
            Assert.Equal(new[] { lPlain, lNotLc, lShared }, lMissing(false));
            Assert.Equal(new[] { lPlain, lShared }, lMissing(true));
        }

        [Fact]
        public void CommentAndNoteHistoryFollowTheSteps()
        {
            string lCode = "H" + NewId();
            long lGroup = Group(lCode), lSection = Section("S", lGroup), lQ = Question(lGroup, lSection, 1, "Q");
            long lStep1 = NewId(), lStep2 = NewId();
            Save(lCode, "first", lStep1, false, Row(lQ, "n1", Answer(1, true)));
            // Saved again in the same step: the step keeps only its last snapshot.
            Save(lCode, "second", lStep1, false, Row(lQ, "n2", Answer(1, true)));
            Save(lCode, "third", lStep2, false, Row(lQ, "n3", Answer(1, true)));

            // Gets the comment history seen from a given step. Passing lStep2 shows only step 1's
            // snapshot, while an unrelated step sees both steps.
            Func<long, string[]> lComments = step => isrChecklist.GetCommentHistory(Db, mFolder, mProcedure, step).Rows.Cast<DataRow>()
                .Select(r => (string)r["COMMENT"]).OrderBy(x => x).ToArray();
            Assert.Equal(new[] { "second" }, lComments(lStep2));
            Assert.Equal(new[] { "second", "third" }, lComments(NewId()));
            // Notes history with step 0. Nothing shows until the notes are closed below.
            Func<string[]> lNotes = () => isrChecklist.GetNotesHistory(Db, mFolder, mProcedure, 0).Rows.Cast<DataRow>()
                .Select(r => (string)r["NOTE"]).OrderBy(x => x).ToArray();
            Assert.Empty(lNotes());

            // Step 2 is left without closing: its snapshots are invalidated, step 1's are kept.
            isrChecklist.ClearActiveNoteInHistory(Db, mFolder, mProcedure, lStep2);
            isrChecklist.ClearActiveCommentInHistory(Db, mFolder, mProcedure, lStep2);
            Assert.Equal(new[] { "second" }, lComments(NewId()));
            // Closing the steps shows the notes and clears the texts for the next step.
            isrChecklist.ClearNotesInChecklist(Db, mFolder, mProcedure, "tester", true);
            isrChecklist.ClearCommentInChecklist(Db, mFolder, mProcedure, "tester", true);
            // Only step 1's last note "n2" remains, because step 2's snapshot with "n3" was
            // invalidated before closing.
            Assert.Equal(new[] { "n2" }, lNotes());
            ChecklistComment lLoaded = Load(lCode);
            Assert.Null(lLoaded.Comment);
            Assert.Null(lLoaded.ChecklistList.Single().Note);
            // Closed snapshots survive a later invalidation of their step.
            isrChecklist.ClearActiveNoteInHistory(Db, mFolder, mProcedure, lStep1);
            Assert.Equal(new[] { "n2" }, lNotes());
        }
    }
}
