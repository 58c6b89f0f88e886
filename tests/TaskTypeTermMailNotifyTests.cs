/*
 * Tests for TaskTypeTermMailNotify: mail rules tied to a task type, each with a day count from the
 * term, an optional step template, a subject and text, and recipients that are users, user groups
 * or task user types. A rule is stored with SaveDetail, listed with GetList, read with GetDetail
 * and retired with Delete. Recipient rows live in RM_TTTERMMAILNOTIFYSENDTO, and a dropped
 * recipient stays there as a retired row. The helpers seed code-list rows with raw SQL, valid from
 * a day back, and the last fact checks the pick lists the rule editor offers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;
using SendTo = cz.belletix.ISRCorporateBase.TaskTypeTermMailNotifySendTo;

namespace cz.belletix.ISRCorporateBase.Tests
{
    public class TaskTypeTermMailNotifyTests : HostTest
    {
        /// <summary>
        /// Assumes a table whose columns are, in order, id, name, valid-from and valid-to.
        /// </summary>
        private long Add(string aTable, string aName, DateTime aValidTo)
        {
            long lId = NewId();
            Sql("INSERT INTO " + aTable + " VALUES (@P0, @P1, @P2, @P3)", lId, aName, DateTime.Now.AddDays(-1), aValidTo);
            return lId;
        }

        private long AddTaskType(string aName, DateTime aValidTo)
        {
            long lId = NewId();
            Sql("INSERT INTO RM_TASKTYPE (IDTASKTYPE, CODE, NAME, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P1, @P2, @P3)", lId, aName, DateTime.Now.AddDays(-1), aValidTo);
            return lId;
        }

        private long AddUser(string aFirst, string aSurname)
        {
            long lId = NewId();
            Sql("INSERT INTO RM_USER (IDUSER, FIRSTNAME, SURNAME) VALUES (@P0, @P1, @P2)", lId, aFirst, aSurname);
            return lId;
        }

        private long AddGroup(string aName)
        {
            long lId = NewId();
            Sql("INSERT INTO RM_USERGROUP (IDUSERGROUP, CODE, NAME) VALUES (@P0, @P1, @P1)", lId, aName);
            return lId;
        }

        /// <summary>
        /// aId is the user, group or task user type id; null leaves the recipient without one,
        /// which the failed-save test relies on.
        /// </summary>
        private static SendTo To(SendTo.Type aType, long? aId)
        {
            return new SendTo { SendToType = aType, IdObject = aId };
        }

        [Fact]
        public void RuleIsSavedListedShownAndRetired()
        {
            long lType = AddTaskType("Kontrola " + NewId(), Lib.sMaxDate), lUser = AddUser("Jana", "Nová");
            // A 5000-character mail text is saved to check that it comes back whole.
            TaskTypeTermMailNotify lRule = new TaskTypeTermMailNotify
            {
                IdTaskType = lType, DaysFromTerm = 3, MailSubject = "Blíží se termín", MailText = new string('x', 5000),
                SendToList = new List<SendTo> { To(SendTo.Type.User, lUser), To(SendTo.Type.TaskUserType, 2) }
            };
            // SaveDetail returns the new id and also stores it on the rule.
            long lId = lRule.SaveDetail(Db, "tester");
            Assert.Equal(lId, lRule.Id);

            TaskTypeTermMailNotify lListed = TaskTypeTermMailNotify.GetList(Db).Single(r => r.Id == lId);
            Assert.Equal(3, lListed.DaysFromTerm);
            Assert.Null(lListed.IdStepTemplate);
            Assert.Equal(5000, lListed.MailText.Length);
            Assert.Equal("tester", lListed.CreatedBy);
            // With two recipients, the one-line text is the several-recipients label, and the
            // detail text lists each recipient on its own line.
            Assert.Equal("Více příjemců", lListed.SendTo);
            Assert.Equal("uživatel Jana Nová\nVlastník úkolu", lListed.SendToDetail);
            Assert.Equal(lUser, lListed.SendToList_User.Single().IdObject);
            Assert.Equal(2, lListed.SendToList_TaskUserType.Single().IdObject);
            Assert.Empty(lListed.SendToList_UserGroup);
            // A rule saved without a ValidTo is open-ended.
            Assert.Equal(new DateTime(2999, 1, 1), lListed.ValidTo);

            // Delete retires rather than removes: the list drops the rule, but GetDetail still
            // reads it, with ValidTo in the past.
            TaskTypeTermMailNotify.Delete(Db, lId, "tester");
            Assert.DoesNotContain(TaskTypeTermMailNotify.GetList(Db), r => r.Id == lId);
            // The detail still reads a retired rule, with its recipients.
            TaskTypeTermMailNotify lRetired = TaskTypeTermMailNotify.GetDetail(Db, lId);
            Assert.True(lRetired.ValidTo < DateTime.Now);
            Assert.Equal(2, lRetired.SendToList.Count);
        }

        [Fact]
        public void UpdateRetiresDroppedRecipientsAndAddsNewOnes()
        {
            long lType = AddTaskType("T" + NewId(), Lib.sMaxDate), lOther = AddTaskType("T" + NewId(), Lib.sMaxDate);
            long lStep = Add("RM_TTSTEPTEMPLATE", "Schválení", Lib.sMaxDate);
            long lUser = AddUser("Petr", "Malý"), lGroup = AddGroup("Risk");
            TaskTypeTermMailNotify lRule = new TaskTypeTermMailNotify
            {
                IdTaskType = lType, DaysFromTerm = 5, IdStepTemplate = lStep, MailSubject = "A", MailText = "a",
                SendToList = new List<SendTo> { To(SendTo.Type.User, lUser), To(SendTo.Type.UserGroup, lGroup) }
            };
            long lId = lRule.SaveDetail(Db, "author");

            TaskTypeTermMailNotify lEdit = TaskTypeTermMailNotify.GetDetail(Db, lId);
            Assert.Equal("Schválení", lEdit.StepTemplate);
            // Kept to check that the original ValidFrom survives the edit.
            DateTime lValidFrom = lEdit.ValidFrom;
            lEdit.IdTaskType = lOther;
            lEdit.DaysFromTerm = 1;
            lEdit.IdStepTemplate = null;
            lEdit.MailSubject = "B";
            // The new ValidFrom, like CreatedBy, is not written; the saved rule keeps the original
            // values.
            lEdit.ValidFrom = DateTime.Now.AddYears(1);
            lEdit.SendToList.RemoveAll(s => s.SendToType == SendTo.Type.UserGroup);
            lEdit.SendToList.Add(To(SendTo.Type.TaskUserType, 1));
            // Saving an existing rule returns its id, not a new one.
            Assert.Equal(lId, lEdit.SaveDetail(Db, "editor"));

            TaskTypeTermMailNotify lSaved = TaskTypeTermMailNotify.GetDetail(Db, lId);
            Assert.Equal(new object[] { lOther, 1, null, "B", lValidFrom, "author" },
                new object[] { lSaved.IdTaskType, lSaved.DaysFromTerm, lSaved.IdStepTemplate, lSaved.MailSubject, lSaved.ValidFrom, lSaved.CreatedBy });
            Assert.Equal("uživatel Petr Malý\nAutor úkolu", lSaved.SendToDetail);
            // The kept user recipient keeps its row id.
            Assert.Equal(lEdit.SendToList[0].Id, lSaved.SendToList_User.Single().Id);
            // The dropped group stays as history, retired by the editor.
            DataTable lRows = Db.GetDataTable("SELECT IDUSERGROUP, VALIDTO, LASTLYEDITEDBY FROM RM_TTTERMMAILNOTIFYSENDTO WHERE IDTTTERMMAILNOTIFY = " + lId + " ORDER BY IDTTTERMMAILNOTIFYSENDTO", null);
            // In id order the rows are the user, the retired group and the added task user type.
            Assert.Equal(3, lRows.Rows.Count);
            Assert.Equal(lGroup, Convert.ToInt64(lRows.Rows[1]["IDUSERGROUP"]));
            Assert.True((DateTime)lRows.Rows[1]["VALIDTO"] < DateTime.Now);
            Assert.Equal("editor", lRows.Rows[1]["LASTLYEDITEDBY"]);
        }

        [Fact]
        public void OneLineRecipientTextFollowsTheCount()
        {
            long lType = AddTaskType("T" + NewId(), Lib.sMaxDate), lGroup = AddGroup("Back office");
            TaskTypeTermMailNotify lRule = new TaskTypeTermMailNotify
            {
                IdTaskType = lType, DaysFromTerm = 0, SendToList = new List<SendTo> { To(SendTo.Type.UserGroup, lGroup) }
            };
            long lId = lRule.SaveDetail(Db, "u");
            // A single recipient's one-line text names its kind and the group's name.
            Assert.Equal("skupina Back office", TaskTypeTermMailNotify.GetDetail(Db, lId).SendTo);

            // Clearing the recipients and saving again leaves the rule with none, and both texts
            // empty.
            lRule.SendToList.Clear();
            lRule.SaveDetail(Db, "u");
            TaskTypeTermMailNotify lNone = TaskTypeTermMailNotify.GetDetail(Db, lId);
            Assert.Empty(lNone.SendToList);
            Assert.Equal("", lNone.SendTo);
            Assert.Equal("", lNone.SendToDetail);
        }

        [Fact]
        public void FailedSaveLeavesNothingBehind()
        {
            long lType = AddTaskType("T" + NewId(), Lib.sMaxDate);
            string lSubject = "S" + NewId();
            TaskTypeTermMailNotify lRule = new TaskTypeTermMailNotify
            {
                IdTaskType = lType, MailSubject = lSubject,
                SendToList = new List<SendTo> { To(SendTo.Type.TaskUserType, 1), To(SendTo.Type.User, null) }
            };
            // A user recipient with no id makes the save throw InvalidOperationException. No rule
            // with this subject remains, and no transaction stays open.
            Assert.Throws<InvalidOperationException>(() => lRule.SaveDetail(Db, "u"));
            Assert.Equal(0, Db.GetLongResult("SELECT COUNT(1) FROM RM_TTTERMMAILNOTIFY WHERE MAILSUBJECT = '" + lSubject + "'", null));
            Assert.False(Db.IsTransactionOpen);

            lRule = new TaskTypeTermMailNotify { IdTaskType = lType, MailSubject = lSubject, SendToList = new List<SendTo>() };
            long lId = lRule.SaveDetail(Db, "u");
            lRule.MailSubject = "changed";
            lRule.SendToList.Add(To(SendTo.Type.UserGroup, -1));
            // Group id -1 has no group, so the save fails with some exception.
            Assert.ThrowsAny<Exception>(() => lRule.SaveDetail(Db, "u"));
            // The failed update leaves the stored subject as it was.
            Assert.Equal(lSubject, TaskTypeTermMailNotify.GetDetail(Db, lId).MailSubject);

            // GetDetail for an id with no rule throws IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => TaskTypeTermMailNotify.GetDetail(Db, -1));
        }

        [Fact]
        public void EditorPickListsOfferValidTypesRolesAndApprovableSteps()
        {
            string lPrefix = "PL" + NewId() + " ";
            long lType = AddTaskType(lPrefix + "B", Lib.sMaxDate);
            AddTaskType(lPrefix + "A", Lib.sMaxDate);
            AddTaskType(lPrefix + "C", DateTime.Now.AddHours(-1));
            // Only task types valid now are offered, sorted by name: C, which expired an hour ago,
            // is missing, and A comes before B although B was added first.
            Assert.Equal(new[] { lPrefix + "A", lPrefix + "B" }, TaskTypeTermMailNotify.GetTaskTypes(Db).Rows.Cast<DataRow>()
                .Select(r => (string)r["NAME"]).Where(n => n.StartsWith(lPrefix)).ToArray());

            Sql("INSERT INTO RM_TASKUSERTYPE (IDTASKUSERTYPE, CODE, NAME) VALUES (@P0, 'SOLVER', 'Řešitel')", NewId());
            // The role list is exactly these three names, and the SOLVER row just added does not
            // appear.
            Assert.Equal(new[] { "Autor", "Vlastník", "Nevlastník" }, TaskTypeTermMailNotify.GetListUT(Db).Rows.Cast<DataRow>().Select(r => (string)r["NAME"]).ToArray());

            // The type runs the shipped lifecycle (approved, none counted) and two of its own:
            // lifecycle 1 has two approved states, one counted row and an expired step; lifecycle
            // 3 has no approved state.
            long lStepA = Add("RM_TTSTEPTEMPLATE", "Zadání", Lib.sMaxDate), lStepOld = Add("RM_TTSTEPTEMPLATE", "Staré", DateTime.Now.AddHours(-1));
            long lLc1 = Add("RM_LIFECYCLETEMPLATE", "LC1", Lib.sMaxDate), lLc3 = Add("RM_LIFECYCLETEMPLATE", "LC3", Lib.sMaxDate);
            long lOtherState = NewId();
            Sql("INSERT INTO RM_LCTEMPLSTATETYPE (IDLCTEMPLSTATETYPE, CODE) VALUES (@P0, 'OPEN')", lOtherState);
            // Lifecycle 1 gets two rows with state 1; lifecycle 3 gets one row with the OPEN
            // state.
            foreach (object[] l in new[] { new object[] { lLc1, 1 }, new object[] { lLc1, 1 }, new object[] { lLc3, lOtherState } })
                Sql("INSERT INTO RM_LCTEMPLSTATE VALUES (@P0, @P1, @P2)", NewId(), l[0], l[1]);
            foreach (long[] l in new[] { new[] { lLc1, lStepA }, new[] { lLc1, lStepOld }, new[] { lLc3, lStepA } })
                Sql("INSERT INTO RM_LCTEMPLSTEPTEMPL VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), l[0], l[1], DateTime.Now.AddDays(-1), Lib.sMaxDate);
            long lLink1 = NewId();
            // The type is linked to lifecycle 1, to 6101 and to lifecycle 3. Only the link to
            // lifecycle 1 is kept in lLink1.
            foreach (long l in new[] { lLc1, 6101L, lLc3 })
                Sql("INSERT INTO RM_TASKTYPELCTEMPLATE VALUES (@P0, @P1, @P2, @P3, @P4)", l == lLc1 ? lLink1 : NewId(), lType, l, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            // Two rows hang on lLink1, one valid now and one that ended a day ago; only the valid
            // one counts, giving CNT 1 below.
            Sql("INSERT INTO RM_TTLCTEMPLAPLT VALUES (@P0, @P1, @P2, @P3)", NewId(), lLink1, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            Sql("INSERT INTO RM_TTLCTEMPLAPLT VALUES (@P0, @P1, @P2, @P3)", NewId(), lLink1, DateTime.Now.AddDays(-2), DateTime.Now.AddDays(-1));

            // The page passes the selected value of the task type list.
            DataTable lSteps = TaskTypeTermMailNotify.GetStepsForTaskType(Db, lType.ToString());
            // The first row is an empty choice with a null step id.
            Assert.True(lSteps.Rows[0].IsNull("IDTTSTEPTEMPLATE"));
            // Each step follows as lifecycle name / step name. The expired step and lifecycle 3's
            // step are left out.
            Assert.Equal(new[] { "Zadání a řešení / Zadání", "Zadání a řešení / Řešení", "LC1 / Zadání" },
                lSteps.Rows.Cast<DataRow>().Skip(1).Select(r => (string)r["NAME"]).ToArray());
            // Row 3 is LC1's step, with its count of 1.
            Assert.Equal(1, Convert.ToInt32(lSteps.Rows[3]["CNT"]));
        }
    }
}
