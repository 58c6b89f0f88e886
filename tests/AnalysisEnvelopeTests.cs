/*
 * Exercises the corporate analysis folder, envelopes and partner fusion against a live database
 * through the base class's Db, WfDb, Sql, NewId and FileStore. Private helpers seed users with
 * role memberships, partners, analysis folders, attachments, DM and ESS folders, mostly with raw
 * SQL, and NewUser also replaces UserIdentity.Current, so the last user created is the acting one.
 * Each Fact creates its own users, partners and folders with fresh ids and then asserts step by
 * step. Every assertion reads the state left by the calls before it, so reordering calls within a
 * test changes what it checks.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using cz.belletix.db;
using cz.belletix.isor.Frame;
using RB.Isor.Common.Services;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    /// <summary>
    /// The corporate analysis folder (PRTE/0002), envelopes of analyses and the partner fusion, as
    /// the analysis, envelope and fusion pages call them.
    /// </summary>
    public class AnalysisEnvelopeTests : HostTest
    {
        /// <summary>A fresh id that fits an int: the code casts user and folder ids to int.</summary>
        private static long SmallId()
        {
            // The remainder keeps the value below 1,000,000,000, well inside int range (up to
            // 2,147,483,647): an id of 12,345,678,901 becomes 345,678,901.
            return NewId() % 1000000000;
        }

        /// <summary>
        /// Inserts the user with LOGIN, SURNAME and NAME all set to aName and FIRSTNAME 'Jan', adds
        /// one membership per group id, and makes the new user the current identity as a side
        /// effect.
        /// </summary>
        private long NewUser(string aName, params long[] aGroups)
        {
            long lId = SmallId();
            // @P1 is bound once and used for three columns, so a login like "analytik" is also the
            // surname that later appears in standpoint user names.
            Sql("INSERT INTO RM_USER (IDUSER, LOGIN, FIRSTNAME, SURNAME, NAME) VALUES (@P0, @P1, 'Jan', @P1, @P1)", lId, aName);
            // Each group gets its own membership row with a fresh id and a validity window wide
            // enough to cover the test run; with no groups the user has no role.
            foreach (long lGroup in aGroups)
                Sql("INSERT INTO RM_USERINGROUP (IDUSERINGROUP, IDUSER, IDUSERGROUP, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, DATE '2000-01-01', DATE '2999-12-31')", NewId(), lId, lGroup);
            // The int cast is why the id comes from SmallId rather than NewId.
            UserIdentity.Current = new UserIdentity { IdUser = (int)lId, ShortName = aName, Name = "Jan " + aName };
            return lId;
        }

        /// <summary>
        /// IDENTNUMBER is the id's own text, the same string later passed to GetPartnerAnalyses;
        /// CODE takes aSubject and stays null when it is omitted, while NewGroupedSuccessor matches
        /// it against SD_GROUPMEMBER.IDSUBJECT.
        /// </summary>
        private long NewPartner(string aName, string aSubject = null)
        {
            long lId = NewId();
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE, NAME, IDENTNUMBER, CODE) VALUES (@P0, 1, @P1, @P2, @P3)", lId, aName, lId.ToString(), aSubject);
            return lId;
        }

        /// <summary>
        /// The first instance is never loaded; it only carries type and process into Create, which
        /// stores the folder for the partner with aAm as account manager and returns its id. The
        /// out approval-procedure id is dropped, and the returned instance is read back from the
        /// database so its properties show stored values. The "REVIEW" default is the type whose
        /// backpaper list the deadline test expects.
        /// </summary>
        private isrRcbAnalysisFolder NewAnalysis(long aAm, long aPartner, string aType = "REVIEW")
        {
            isrRcbAnalysisFolder lNew = new isrRcbAnalysisFolder(Db, WfDb);
            lNew.AnalysisType = aType;
            lNew.AnalysisProcess = isrRcbAnalysisFolder.PROC_TYPE_LARGECORPORATE;
            long lIdAp;
            return new isrRcbAnalysisFolder(Db, WfDb, lNew.Create(aPartner, isrRcbAnalysisFolder.PROCESSTEMPLATECODE, aAm, "am", out lIdAp));
        }

        /// <summary>An attachment of the document with a file of the bytes in the file store.</summary>
        private long NewUSDoc(long aIdDocument, string aName, byte[] aContent, long aIdUser)
        {
            // The attachment row is saved first to obtain its id; a file is stored and linked only
            // when content is given.
            isrUSDoc lDoc = new isrUSDoc(Db);
            lDoc.IdDocument = aIdDocument;
            lDoc.Name = aName;
            long lId = lDoc.Save(null, "", "user", aIdUser);
            // With null content the attachment has no stored file, which is how the paper in the
            // first test ends up with OtherChannel true.
            if (aContent != null)
                new isrUSDoc(Db, lId).UpdateFileStoreId(FileStore.SaveFile(aContent, aName + ".pdf", "application/pdf"), aName + ".pdf", aContent.Length, "application/pdf", "user");
            return lId;
        }

        /// <summary>The values as the test compares them: numbers from the database (decimal) as long.</summary>
        private static object[] Cells(params object[] aValues)
        {
            // Only decimals change: 82001m becomes 82001L, so an object array of cells can equal
            // an array of long literals in Assert.Equal; strings and other values pass through as
            // they are.
            return Array.ConvertAll(aValues, v => v is decimal ? (object)Convert.ToInt64(v) : v);
        }

        private string ActiveStep(long aIdFolder)
        {
            // Returns the template code of the folder's active step, for example "ST/0002/00001"
            // right after creation.
            return isrFolder.GetActiveStepTemplateCode(Db, WfDb, aIdFolder);
        }

        [Fact]
        public void AnalysisRunsFromRequestToReopening()
        {
            long lAna = NewUser("analytik", isrRcbAnalysisFolder.USERROLE_ANA);
            long lAm = NewUser("obchodnik", isrRcbAnalysisFolder.USERROLE_AM);
            long lPartner = NewPartner("Alfa a.s.");
            // The account manager is created after the analyst, so the account manager is the
            // current identity when the folder is created.
            isrRcbAnalysisFolder lFolder = NewAnalysis(lAm, lPartner, "APPROVAL");

            // A fresh folder is in process for its partner, is not GCC, has all six documents
            // created and its account manager recorded, starts in the first step and is the
            // partner's only analysis.
            Assert.StartsWith("BF/", lFolder.Code);
            Assert.Equal("INPROCESS", lFolder.StateCode);
            Assert.Equal(lPartner, lFolder.IdPartner);
            Assert.Equal("APPROVAL", lFolder.AnalysisType);
            Assert.Equal("N", lFolder.IsGcc);
            Assert.True(lFolder.IdBackpapersDoc > 0 && lFolder.IdStandpointsDoc > 0 && lFolder.IdNotesDoc > 0 && lFolder.IdQuestionsDoc > 0 && lFolder.IdAnalysisDoc > 0 && lFolder.IdCAExtDoc > 0);
            Assert.Equal(lAm, isrRcbAnalysisFolder.GetFolderAM(Db, lFolder.ID));
            Assert.Equal("ST/0002/00001", ActiveStep(lFolder.ID));
            Assert.Single(isrRcbAnalysisFolder.GetPartnerAnalyses(Db, lPartner.ToString(), false).Rows);

            // The account manager hands the analysis to the analyst, who skips to the analysis step.
            isrRcbAnalysisFolder.AddFolderRoleUser(Db, lFolder.ID, isrRcbAnalysisFolder.USERROLE_ANA, lAna, "am");
            string lOwnerName, lErr;
            long lNextOwner;
            // The analyst is offered as the next owner only because the role was added just
            // before; the returned owner name is not checked.
            Assert.True(isrRcbAnalysisFolder.GetAllowedNextStepOwner(Db, WfDb, lFolder.ID, out lOwnerName, out lNextOwner));
            Assert.Equal(lAna, lNextOwner);
            Assert.True(lFolder.IsAnalysisUserAllowedAction(lAm, "NEXT"));
            // The error text is not inspected; the following jump leaves the step after the
            // hand-over and lands directly on ST/0002/00006.
            lFolder.MoveOnNextStep(lNextOwner, lAm, "am", out lErr);
            isrRcbAnalysisFolder.JumpToNextNextStep(Db, WfDb, lFolder.ID, "ST/0002/00006", lAna, lAna, "analytik", "CZ");
            Assert.Equal("ST/0002/00006", ActiveStep(lFolder.ID));
            // After the jump both the current owner and the previous step's owner are the analyst.
            Assert.Equal(lAna, isrFolder.GetFolderOwner(Db, lFolder.ID));
            Assert.Equal(lAna, Convert.ToInt64(lFolder.GetPreviousStepOwner()));

            // A standpoint saved in this step (as isrStandpoint writes it) is listed with the step.
            long lItem = NewId();
            // Item type, state and creator are written directly, and the extension row takes the
            // folder's active step id as IDSTEPCREATEDAT, which ties the standpoint to the
            // analysis step named in STEPNAME.
            Sql("INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENT, IDDOCUMENTITEMTYPE, IDDOCUMENTITEMSTATETYPE, CREATED, IDUSERCREATEDBY) VALUES (@P0, @P1, 101301, 1, SYSDATE, @P2)", lItem, lFolder.IdStandpointsDoc, lAna);
            Sql("INSERT INTO RM_DOCUMENTITEMEX (IDDOCUMENTITEM, AGREE, IDSTEPCREATEDAT) VALUES (@P0, 'Y', @P1)", lItem, isrFolder.GetFolderActiveStep(Db, WfDb, lFolder.ID));
            DataRow lStandpoint = lFolder.GetStandpoints("CZ").Rows[0];
            Assert.Equal("Zpracování analýzy", lStandpoint["STEPNAME"]);
            // USERNAME puts the surname before the first name: "analytik" from NewUser's SURNAME,
            // then "Jan".
            Assert.Equal("analytik Jan", lStandpoint["USERNAME"]);

            // The analyst's documents: a file and a paper delivered by another channel; the file
            // is the main analysis.
            long lMain = NewUSDoc(lFolder.IdAnalysisDoc, "Analýza", new byte[] { 1, 2, 3 }, lAna);
            // No bytes are passed, so this attachment has no file and counts as delivered by
            // another channel.
            long lPaper = NewUSDoc(lFolder.IdAnalysisDoc, "Výpis z rejstříku", null, lAna);
            isrStructAnalysis.SetMainAnalysis(Db, lFolder.IdAnalysisDoc, lMain, "analytik");
            // After the order numbers are swapped the paper is listed first, as the row order
            // checked below shows.
            isrUSDoc.InterchangeOrdernum(Db, lMain, lPaper);
            DataTable lDocs = lFolder.GetAnalysisDocuments();
            Assert.Equal(new object[] { lPaper, lMain }, Cells(lDocs.Rows[0]["IDUSDOC"], lDocs.Rows[1]["IDUSDOC"]));
            // Row 0 is the paper (OTHERCHANNEL "Ano", MAIN "N"); row 1 is the file marked main
            // (OTHERCHANNEL "Ne", MAIN "Y").
            Assert.Equal(new object[] { "Ano", "N", "Ne", "Y" }, new object[] { lDocs.Rows[0]["OTHERCHANNEL"], lDocs.Rows[0]["MAIN"], lDocs.Rows[1]["OTHERCHANNEL"], lDocs.Rows[1]["MAIN"] });
            Assert.Equal(lMain, isrRcbAnalysisFolder.GetMainAnalysisIdUSDoc(Db, lFolder.ID));
            Assert.Equal(new byte[] { 1, 2, 3 }, new isrUSDoc(Db, lMain).GetFileContent());
            Assert.True(new isrUSDoc(Db, lPaper).OtherChannel);

            // Closed and reopened: the follow-up procedure opens for the reopening user and the
            // extension document gets a new version that the credit-analysis module numbers.
            lFolder.CloseProcess(WfDb, lAna, "analytik", true);
            // The process is closed before the state is set to CLOSED, and both precede the
            // reopening.
            lFolder.SetFolderState("CLOSED", lAna, "analytik", true);
            // The analysis was made a day earlier, so the follow-up procedure is the latest.
            Sql("UPDATE RM_APPROVALPROCEDURE SET CREATEDAT = CREATEDAT - INTERVAL 1 DAY WHERE IDFOLDER = @P0", lFolder.ID);
            // ReopenAnalysis returns false here; in the fusion test the same call returns true for
            // a predecessor's folder and moves it to the successor.
            Assert.False(isrRcbAnalysisFolder.ReopenAnalysis(Db, WfDb, lFolder.ID, lAm, "am"));
            isrRcbAnalysisFolder lReopened = new isrRcbAnalysisFolder(Db, WfDb, lFolder.ID);
            Assert.Equal("INPROCESS", lReopened.StateCode);
            // The reopened folder runs in the follow-up procedure, whose first step has the code
            // ST/0002/2/001.
            Assert.Equal("ST/0002/2/001", ActiveStep(lFolder.ID));
            Assert.NotEqual(lFolder.IdCAExtDoc, lReopened.IdCAExtDoc);
            // The new extension document is registered for this folder as version 1; the ids are
            // concatenated into the SQL text.
            Assert.Equal(1L, Db.GetLongResult("SELECT VERSIONNO FROM CA_ANALYSISEVENT WHERE IDFOLDER = " + lFolder.ID + " AND IDDOCUMENT = " + lReopened.IdCAExtDoc, null));
        }

        [Fact]
        public void BackpapersDeadlineAndRolesGateTheAnalysis()
        {
            // The second analyst is created last, so that user is the current identity from here
            // on.
            long lAm = NewUser("obchodnik2", isrRcbAnalysisFolder.USERROLE_AM);
            long lAna = NewUser("analytik2", isrRcbAnalysisFolder.USERROLE_ANA);
            long lAna2 = NewUser("analytik3", isrRcbAnalysisFolder.USERROLE_ANA);
            isrRcbAnalysisFolder lFolder = NewAnalysis(lAm, NewPartner("Beta a.s."));

            // A review asks for the items marked REVIEW; all of them need a state.
            DataTable lBacks = lFolder.GetAnalysisBackpapers();
            // A REVIEW analysis lists exactly the backpaper items 82001 and 82003, in that order.
            Assert.Equal(new object[] { 82001L, 82003L }, Cells(lBacks.Rows[0]["IDANALYSISBACKS"], lBacks.Rows[1]["IDANALYSISBACKS"]));
            isrRcbAnalysisFolder.SaveAnalysisBackpaperState(Db, lFolder.IdBackpapersDoc, 82001, 1, "dodáno", "am");
            // With one item stated and the other still without a state, the check fails.
            Assert.False(isrRcbAnalysisFolder.CheckAnalysisBackState(Db, WfDb, lFolder.ID));
            isrRcbAnalysisFolder.SaveAnalysisBackpaperState(Db, lFolder.IdBackpapersDoc, 82003, 1, null, "am");
            // Saving item 82001 a second time replaces its state and note instead of adding a row,
            // and a null note is accepted.
            isrRcbAnalysisFolder.SaveAnalysisBackpaperState(Db, lFolder.IdBackpapersDoc, 82001, 2, "chybí", "am");
            Assert.True(isrRcbAnalysisFolder.CheckAnalysisBackState(Db, WfDb, lFolder.ID));
            Assert.Equal("chybí", lFolder.GetAnalysisBackpapers().Rows[0]["NOTE"]);

            // The deadline must not have passed and the figures must be there.
            Assert.False(isrRcbAnalysisFolder.CheckAnalysisDeadline(Db, WfDb, lFolder.ID));
            lFolder.SaveDeadline(DateTime.Today);
            Assert.False(isrRcbAnalysisFolder.CheckAnalysisDeadline(Db, WfDb, lFolder.ID));
            lFolder.SaveDeadline(DateTime.Today.AddDays(-1));
            lFolder.SaveGrossIncome(1500000.5m);
            lFolder.SaveGccLimit(2000000m);
            lFolder.SaveMaxTenor(60);
            Assert.False(isrRcbAnalysisFolder.CheckAnalysisDeadline(Db, WfDb, lFolder.ID));
            lFolder.SaveDeadline(DateTime.Today);
            Assert.True(isrRcbAnalysisFolder.CheckAnalysisDeadline(Db, WfDb, lFolder.ID));

            // A role changes owner only in the role's steps: in the account manager's step a new
            // analyst changes nothing but the role, a new account manager takes the step.
            isrRcbAnalysisFolder.AddFolderRoleUser(Db, lFolder.ID, isrRcbAnalysisFolder.USERROLE_ANA, lAna, "am");
            // The folder sits in the account manager's step, so replacing the analyst changes the
            // role holder but not the owner.
            isrRcbAnalysisFolder.ChangeUser(Db, WfDb, lFolder.ID, isrRcbAnalysisFolder.USERROLE_ANA, lAna2, "admin");
            Assert.Equal(lAna2, isrRcbAnalysisFolder.GetFolderAnalyst(Db, lFolder.ID));
            Assert.Equal(lAm, isrFolder.GetFolderOwner(Db, lFolder.ID));
            long lAm2 = NewUser("obchodnik3", isrRcbAnalysisFolder.USERROLE_AM);
            // Replacing the account manager moves ownership to the new one, and the old account
            // manager stops counting as a folder user.
            isrRcbAnalysisFolder.ChangeUser(Db, WfDb, lFolder.ID, isrRcbAnalysisFolder.USERROLE_AM, lAm2, "admin");
            Assert.Equal(lAm2, isrFolder.GetFolderOwner(Db, lFolder.ID));
            Assert.True(isrRcbAnalysisFolder.IsUserFolderUser(Db, lFolder.ID, lAm2));
            Assert.False(isrRcbAnalysisFolder.IsUserFolderUser(Db, lFolder.ID, lAm));

            // A linked credit tool that is not sent to the analysis holds the account manager's
            // step; a cancelled link still names it.
            long lCt = SmallId();
            // A bare folder row with code 'CT/1' is enough to serve as the linked credit tool.
            Sql("INSERT INTO RM_FOLDER (IDFOLDER, IDFOLDERTYPE, IDFOLDERSTATETYPE, CODE) VALUES (@P0, 101, 2, 'CT/1')", lCt);
            lFolder.SaveRelationCT(lCt, "am");
            // While the linked credit tool is not sent to analysis, NEXT is refused in the first
            // step but AMCHANGE is still allowed.
            Assert.False(isrRcbAnalysisFolder.IsUserActionAllowed(Db, WfDb, lFolder.ID, lAm2, "NEXT", "ST/0002/00001"));
            Assert.True(isrRcbAnalysisFolder.IsUserActionAllowed(Db, WfDb, lFolder.ID, lAm2, "AMCHANGE", "ST/0002/00001"));
            // After cancelling, a freshly loaded folder still returns the credit tool's id and
            // code.
            isrRcbAnalysisFolder.CancelRelationCT(Db, lFolder.ID, lCt, lAm2, "am");
            isrRcbAnalysisFolder lLinked = new isrRcbAnalysisFolder(Db, WfDb, lFolder.ID);
            Assert.Equal(lCt, lLinked.GetRelatedCT());
            Assert.Equal("CT/1", lLinked.CreditToolCode);
        }

        [Fact]
        public void EnvelopeSharesTheMainAnalysisWithItsNewMembers()
        {
            long lAm = NewUser("obchodnik4", isrRcbAnalysisFolder.USERROLE_AM);
            isrRcbAnalysisFolder lFirst = NewAnalysis(lAm, NewPartner("Gama a.s."));
            isrRcbAnalysisFolder lSecond = NewAnalysis(lAm, NewPartner("Delta s.r.o."));
            long lGroup = NewId();
            // Creates the envelope for the group id and returns its id; the same lookup returns
            // long.MinValue once the envelope is removed.
            long lEnvelope = isrEnvelope.CreateEnvelope(Db, "Skupina Gama", lGroup, 102, lAm, "am");
            Assert.Equal(lEnvelope, isrEnvelope.ExistEnvelopeWithGccGroup(Db, lGroup));

            // A first insertion returns a positive value; inserting the same member again returns
            // a negative one, as the next test shows.
            Assert.True(isrEnvelope.InsertFolderIntoEnvelope(Db, WfDb, lEnvelope, lFirst.ID, DateTime.Now, Lib.sMaxDate, "am", DateTime.Now) > 0);
            long lMain = NewUSDoc(lFirst.IdAnalysisDoc, "Analýza skupiny", new byte[] { 7, 8 }, lAm);
            // The main analysis is set on the first member before the second joins, so there is
            // something to share.
            isrStructAnalysis.SetMainAnalysis(Db, lFirst.IdAnalysisDoc, lMain, "am");

            // A new member gets the main analysis, its attachment sharing the file.
            Assert.True(isrEnvelope.InsertFolderIntoEnvelope(Db, WfDb, lEnvelope, lSecond.ID, DateTime.Now, Lib.sMaxDate, "am", DateTime.Now) > 0);
            // The new member gets its own attachment row, with the same file store id and name as
            // the original.
            long lCopy = isrRcbAnalysisFolder.GetMainAnalysisIdUSDoc(Db, lSecond.ID);
            Assert.NotEqual(lMain, lCopy);
            Assert.Equal(new isrUSDoc(Db, lMain).IdFileStore, new isrUSDoc(Db, lCopy).IdFileStore);
            Assert.Equal("Analýza skupiny", new isrUSDoc(Db, lCopy).Name);
            // Members are returned in the order they joined.
            Assert.Equal(new List<long> { lFirst.ID, lSecond.ID }, isrEnvelope.GetEnvelopeMembers(Db, lEnvelope));
            Assert.Equal(2, isrRcbAnalysisFolder.GetAnalyseFoldersInEnvelope(Db, lEnvelope).Rows.Count);
            Assert.Equal(lEnvelope, isrEnvelope.IsFolderInEnvelope(Db, lSecond.ID, lGroup));

            // Removal succeeds once and returns false the second time; with a null group, a folder
            // outside every envelope yields long.MinValue.
            Assert.True(isrEnvelope.RemoveFolderFromEnvelope(Db, lEnvelope, lFirst.ID));
            Assert.False(isrEnvelope.RemoveFolderFromEnvelope(Db, lEnvelope, lFirst.ID));
            Assert.Equal(long.MinValue, isrEnvelope.IsFolderInEnvelope(Db, lFirst.ID, null));
            // Removing the envelope leaves it with no members and frees its group for the lookup.
            Assert.True(isrEnvelope.RemoveEnvelope(Db, lEnvelope));
            Assert.Empty(isrEnvelope.GetEnvelopeMembers(Db, lEnvelope));
            Assert.Equal(long.MinValue, isrEnvelope.ExistEnvelopeWithGccGroup(Db, lGroup));
        }

        [Fact]
        public void EnvelopeAttachmentsKeepTheirFilesWhileShared()
        {
            long lAm = NewUser("obchodnik5", isrRcbAnalysisFolder.USERROLE_AM);
            isrRcbAnalysisFolder lFirst = NewAnalysis(lAm, NewPartner("Epsilon a.s."));
            isrRcbAnalysisFolder lSecond = NewAnalysis(lAm, NewPartner("Ypsilon a.s."));
            // An envelope can be created without a group.
            long lEnvelope = isrEnvelope.CreateEnvelope(Db, "Skupina Epsilon", null, 102, lAm, "am");
            isrEnvelope.InsertFolderIntoEnvelope(Db, WfDb, lEnvelope, lFirst.ID, DateTime.Now, Lib.sMaxDate, "am", DateTime.Now);

            // Adding a member again gives its membership negated and leaves no transaction open:
            // what the page does next is committed.
            Assert.True(isrEnvelope.InsertFolderIntoEnvelope(Db, WfDb, lEnvelope, lFirst.ID, DateTime.Now, Lib.sMaxDate, "am", DateTime.Now) < 0);
            long lOther = isrEnvelope.CreateEnvelope(Db, "Jiná", null, 102, lAm, "am");
            // The second connection uses the "ISR" connection string from the host's configuration
            // file and is disposed after the single count.
            using (DBLib lSecondConnection = new DBLib(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings["ISR"].ConnectionString))
                Assert.Equal(1L, lSecondConnection.GetLongResult("SELECT COUNT(1) FROM RM_ENVELOPE WHERE IDENVELOPE = " + lOther, null));

            // Of the second member's attachments only the copy of the first's counts as common;
            // it gets a file of its own.
            long lShared = NewUSDoc(lFirst.IdAnalysisDoc, "Konsolidace", new byte[] { 5 }, lAm);
            long lFile = new isrUSDoc(Db, lShared).IdFileStore;
            // Adds to the second member's analysis document an attachment that points at the same
            // stored file as the first member's.
            isrEnvelope.DuplicateAttachment(Db, lFirst.IdAnalysisDoc, lSecond.IdAnalysisDoc, lFile, lAm, "am");
            // This attachment has its own file and is not counted as common.
            NewUSDoc(lSecond.IdAnalysisDoc, "Vlastní", new byte[] { 6 }, lAm);
            // Each triple carries the shared file store id in First and the second member's
            // attachment in Second; Third is not checked here.
            List<RB.Isor.Common.Data.Triple<long, long, long>> lCommon = isrEnvelope.GetCommonAttachmentsForIdDocument(Db, lSecond.IdAnalysisDoc);
            Assert.Single(lCommon);
            Assert.Equal(lFile, lCommon[0].First);
            // Before the split, two attachments point at the file.
            Assert.Equal(2, isrEnvelope.GetAttachmentsForIdFilestore(Db, lFile).Rows.Count);
            // The first call gives the attachment its own copy of the file; the second returns
            // false because the attachment no longer shares one.
            Assert.True(isrEnvelope.DuplicateFile(Db, lCommon[0], "am"));
            Assert.False(isrEnvelope.DuplicateFile(Db, lCommon[0], "am"));
            // The copy holds the original bytes, and only the first member's attachment still
            // points at the original file.
            Assert.Equal(new byte[] { 5 }, FileStore.GetFileContent((int)new isrUSDoc(Db, lCommon[0].Second).IdFileStore));
            Assert.Single(isrEnvelope.GetAttachmentsForIdFilestore(Db, lFile).Rows);

            // A file goes with its last attachment.
            isrEnvelope.DuplicateAttachment(Db, lFirst.IdAnalysisDoc, lSecond.IdAnalysisDoc, lFile, lAm, "am");
            Assert.Equal(1, isrEnvelope.RemoveAttachmentsByFilestoreIds(Db, lFirst.IdAnalysisDoc, new List<long> { lFile }, "am"));
            Assert.NotNull(FileStore.GetFileContent((int)lFile));
            // ExistFileInFolder gives the second member's attachment id for the file; removing
            // that last attachment also deletes the file.
            Assert.Equal(1, isrEnvelope.RemoveAttachmentsByAttachmentsIds(Db, new List<long> { isrEnvelope.ExistFileInFolder(Db, lSecond.IdAnalysisDoc, lFile).Value }, "am"));
            Assert.Null(FileStore.GetFileContent((int)lFile));
            // No attachment named "Konsolidace" is left in the envelope.
            Assert.Empty(isrEnvelope.ExistDocumentInEnvelope(Db, lEnvelope, "Konsolidace").Rows);
        }

        /// <summary>A DM folder of the partner, completed, whose contract document has an item
        /// of the product, and its contract in SALEM.</summary>
        private long NewDmFolder(long aPartner, long aProduct)
        {
            // Fresh ids for the folder, the contract document, its item, the product loan type and
            // the approval procedure; the folder id comes from SmallId like other folder ids here.
            long lFolder = SmallId(), lDoc = NewId(), lItem = NewId(), lLoanType = NewId(), lAp = NewId();
            // Folder type and state are looked up by code in the same statement, so a missing
            // DMFILE or COMPLETED row inserts nothing.
            Sql("INSERT INTO RM_FOLDER (IDFOLDER, IDFOLDERTYPE, IDFOLDERSTATETYPE, CODE) SELECT @P0, FT.IDFOLDERTYPE, FST.IDFOLDERSTATETYPE, 'DM' FROM RM_FOLDERTYPE FT, RM_FOLDERSTATETYPE FST WHERE FT.CODE = 'DMFILE' AND FST.CODE = 'COMPLETED'", lFolder);
            Sql("INSERT INTO RM_FOLDERSTATE (IDFOLDERSTATE, IDFOLDER, IDFOLDERSTATETYPE, VALIDFROM, VALIDTO) SELECT @P0, @P1, IDFOLDERSTATETYPE, DATE '2020-01-01', DATE '2999-12-31' FROM RM_FOLDERSTATETYPE WHERE CODE = 'COMPLETED'", NewId(), lFolder);
            Sql("INSERT INTO RM_PARTNERFOLDER (IDFOLDER, IDPARTNER, IDPARTNERFOLDERTYPE) VALUES (@P0, @P1, 1)", lFolder, aPartner);
            // The contract document takes the type with code 'DMZI/001', is put into the folder
            // and gets a single item.
            Sql("INSERT INTO RM_DOCUMENT (IDDOCUMENT, IDDOCUMENTTYPE, IDDOCUMENTSTATETYPE) SELECT @P0, IDDOCUMENTTYPE, 3 FROM RM_DOCUMENTTYPE WHERE CODE = 'DMZI/001'", lDoc);
            Sql("INSERT INTO RM_DOCINFOLDER (IDDOCINFOLDER, IDFOLDER, IDDOCUMENT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, DATE '2020-01-01', DATE '2999-12-31')", NewId(), lFolder, lDoc);
            Sql("INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENT) VALUES (@P0, @P1)", lItem, lDoc);
            // The item's extension links a new product loan type for aProduct, which is how the
            // fusion tells the folders' products apart.
            Sql("INSERT INTO RM_AUTHPRODUCTLOANTYPE (IDAUTHPRODUCTLOANTYPE, IDLISTPRODUCT, IDLISTLOANTYPE, IDFUNCPRODGROUP) VALUES (@P0, @P1, 1, 1)", lLoanType, aProduct);
            Sql("INSERT INTO RM_DOCUMENTITEMEX (IDDOCUMENTITEM, IDAUTHPRODUCTLOANTYPE) VALUES (@P0, @P1)", lItem, lLoanType);
            // The approval procedure includes the contract document and the live SALEM contract
            // starts as COMPLETED.
            Sql("INSERT INTO RM_APPROVALPROCEDURE (IDAPPROVALPROCEDURE, IDFOLDER, CREATEDAT) VALUES (@P0, @P1, SYSDATE)", lAp, lFolder);
            Sql("INSERT INTO RM_APPRPROCDOC (IDAPPRPROCDOC, IDAPPROVALPROCEDURE, IDDOCUMENT) VALUES (@P0, @P1, @P2)", NewId(), lAp, lDoc);
            Sql("INSERT INTO RM_SALEMCONTRACT (IDSALEMCONTRACT, IDFOLDER, STATE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'COMPLETED', DATE '2020-01-01', DATE '2999-12-31')", NewId(), lFolder);
            return lFolder;
        }

        private string Contract(long aIdFolder)
        {
            // Reads the state of the contract row valid at the database's current time, so history
            // rows written by the fusion are skipped.
            return Db.GetResult("SELECT STATE FROM RM_SALEMCONTRACT WHERE IDFOLDER = " + aIdFolder + " AND SYSDATE BETWEEN VALIDFROM AND VALIDTO", null);
        }

        /// <summary>The successor, in an economic group with a sister company.</summary>
        private long NewGroupedSuccessor(string aSubject, out long aSister)
        {
            // For a subject "F7" the successor's code is "F7S", the sister's "F7T", and the GCC
            // group's code is "F7"; both codes are entered as group members.
            long lSuccessor = NewPartner("Nástupce a.s.", aSubject + "S");
            aSister = NewPartner("Sestra a.s.", aSubject + "T");
            int lGroup = (int)SmallId();
            Sql("INSERT INTO SD_GROUP (IDGROUP, GROUPTYPE, CODE, NAME, VALIDFROM, VALIDTO) VALUES (@P0, 'GCC', @P1, 'Skupina nástupce', DATE '2000-01-01', DATE '2999-12-31')", lGroup, aSubject);
            foreach (string lMember in new string[] { aSubject + "S", aSubject + "T" })
                Sql("INSERT INTO SD_GROUPMEMBER (IDGROUP, IDSUBJECT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, DATE '2000-01-01', DATE '2999-12-31')", lGroup, lMember);
            return lSuccessor;
        }

        [Fact]
        public void FusionMovesThePredecessorsLiveFoldersToTheSuccessor()
        {
            long lAm = NewUser("obchodnik6", isrRcbAnalysisFolder.USERROLE_AM);
            long lSister;
            long lPredecessor = NewPartner("Předchůdce a.s."), lSuccessor = NewGroupedSuccessor("F" + NewId(), out lSister);
            isrRcbAnalysisFolder lLive = NewAnalysis(lAm, lPredecessor), lClosed = NewAnalysis(lAm, lPredecessor);
            // This analysis is closed before the fusion, so it is not a live folder.
            lClosed.SetFolderState("CLOSED", lAm, "am", true);
            // Two of the shipped products: the overdraft and the term loan.
            long lBoth = 91041, lOwn = 91042;
            // The successor already has a completed DM folder for lBoth; the predecessor has one
            // for lBoth and one for lOwn.
            NewDmFolder(lSuccessor, lBoth);
            long lDmBoth = NewDmFolder(lPredecessor, lBoth), lDmOwn = NewDmFolder(lPredecessor, lOwn);

            PartnerFusion.FusionAcceptance(Db, lPredecessor, lSuccessor, lAm, "am");

            // The predecessor's row records the successor and an acceptance time.
            Assert.Equal(lSuccessor, Db.GetLongResult("SELECT IDPARTNER_SUCCESSOR FROM RM_PARTNER WHERE FUSION_ACCEPTEDAT IS NOT NULL AND IDPARTNER = " + lPredecessor, null));
            Assert.Equal(lSuccessor, isrFolder.GetFolderMainBorrower(Db, lLive.ID));
            // A product the successor has completed already: the predecessor's folder and
            // contract are cancelled and stay with it; another product's folder moves and its
            // contract is completed again.
            Assert.Equal(new object[] { lPredecessor, "CANCELED", "CANCELED" }, new object[] { isrFolder.GetFolderMainBorrower(Db, lDmBoth), isrRcbAnalysisFolder.GetFolderState(Db, lDmBoth), Contract(lDmBoth) });
            Assert.Equal(new object[] { lSuccessor, "COMPLETED", "COMPLETED" }, new object[] { isrFolder.GetFolderMainBorrower(Db, lDmOwn), isrRcbAnalysisFolder.GetFolderState(Db, lDmOwn), Contract(lDmOwn) });
            // Each predecessor contract has a CANCELED row; for lDmOwn it is history, since its
            // current contract is COMPLETED again.
            Assert.Equal(2L, Db.GetLongResult("SELECT COUNT(1) FROM RM_SALEMCONTRACT WHERE STATE = 'CANCELED' AND IDFOLDER IN (" + lDmBoth + ", " + lDmOwn + ")", null));
            // A closed analysis stays with the predecessor until it is reopened.
            Assert.Equal(lPredecessor, isrFolder.GetFolderMainBorrower(Db, lClosed.ID));
            // The predecessor's remaining analysis is flagged ISPARTNEROBSOLETE "Y".
            Assert.Equal("Y", isrRcbAnalysisFolder.GetPartnerAnalyses(Db, lPredecessor.ToString(), false).Rows[0]["ISPARTNEROBSOLETE"]);
            // Reopening returns true here and moves the folder to the successor.
            Assert.True(isrRcbAnalysisFolder.ReopenAnalysis(Db, WfDb, lClosed.ID, lAm, "am"));
            Assert.Equal(lSuccessor, isrFolder.GetFolderMainBorrower(Db, lClosed.ID));
        }

        [Fact]
        public void FusedEssFolderTakesTheSuccessorsGroupOrItsPlaceInTheGroup()
        {
            long lAm = NewUser("obchodnik7", isrRcbAnalysisFolder.USERROLE_AM);
            long lSister;
            string lSubject = "G" + NewId();
            // The predecessor's code ends in "P", so it is not a member of the successor's group,
            // which holds only the successor and the sister.
            long lPredecessor = NewPartner("Předchůdce a.s.", lSubject + "P"), lSuccessor = NewGroupedSuccessor(lSubject, out lSister);
            long lOutsider = NewPartner("Mimo a.s."), lLoner = NewPartner("Samostatný a.s.");
            // Both folders start with the same kind of group: predecessor as main partner and the
            // outsider as second member.
            long lWithGroup = NewEssFolder(lAm, lPredecessor, lOutsider), lWithoutGroup = NewEssFolder(lAm, lPredecessor, lOutsider);

            // The successor's group replaces the folder's; the successor keeps the
            // predecessor's flags.
            PartnerFusion.FusionEssFolder(Db, lWithGroup, lPredecessor, lSuccessor, lAm, "am");
            Assert.Equal(lSuccessor, isrFolder.GetFolderMainBorrower(Db, lWithGroup));
            Assert.Equal("Skupina nástupce", isrFolder.GetFolderGroupTitle(Db, lWithGroup));
            DataTable lMembers = Members(lWithGroup);
            // Rows are sorted main first, so the successor is the main member and the sister
            // follows as a non-main member.
            Assert.Equal(new object[] { lSuccessor, "Y", lSister, "N" }, Cells(lMembers.Rows[0]["IDPARTNER"], lMembers.Rows[0]["MAINPARTNER"], lMembers.Rows[1]["IDPARTNER"], lMembers.Rows[1]["MAINPARTNER"]));

            // A successor outside any group takes the predecessor's place in the folder's group.
            PartnerFusion.FusionEssFolder(Db, lWithoutGroup, lPredecessor, lLoner, lAm, "am");
            lMembers = Members(lWithoutGroup);
            // The loner replaces the predecessor as the main member, with its own name, the
            // outsider stays, and the group keeps its title.
            Assert.Equal(new object[] { lLoner, "Samostatný a.s.", "Y", lOutsider }, Cells(lMembers.Rows[0]["IDPARTNER"], lMembers.Rows[0]["MEMBERNAME"], lMembers.Rows[0]["MAINPARTNER"], lMembers.Rows[1]["IDPARTNER"]));
            Assert.Equal("Skupina předchůdce", isrFolder.GetFolderGroupTitle(Db, lWithoutGroup));
        }

        private long NewEssFolder(long aAm, long aPartner, long aOutsider)
        {
            long lIdAp;
            // Creates an ESS folder for the partner with template "PRTE/001"; the
            // approval-procedure id is needed to create the group.
            long lId = new isrEssApprovalFolder(Db, WfDb, "CZ").Create(aPartner, "PRTE/001", aAm, "am", out lIdAp);
            long lGroup = isrEssApprovalFolder.CreateLMGroup(Db, "Skupina předchůdce", "PRE", "1", lId, lIdAp, "am");
            Partner lPartner;
            // The predecessor is added with the first flag set and the outsider with the third;
            // the out partner is ignored both times.
            isrEssApprovalFolder.AddLMGroupMember(Db, lId, lGroup, "Předchůdce a.s.", "1", null, aPartner, null, true, false, false, aAm, "am", out lPartner);
            isrEssApprovalFolder.AddLMGroupMember(Db, lId, lGroup, "Mimo a.s.", "2", null, aOutsider, null, false, false, true, aAm, "am", out lPartner);
            return lId;
        }

        private DataTable Members(long aIdFolder)
        {
            // Sorting by MAINPARTNER descending puts the 'Y' row before 'N' rows, then by partner
            // id, so row 0 is always the main member.
            return Db.GetDataTable("SELECT M.IDPARTNER, M.MEMBERNAME, M.MAINPARTNER FROM ID_LMGROUP G JOIN ID_LMGROUPMEMBER M ON (M.IDLMGROUP = G.IDLMGROUP) WHERE G.IDFOLDER = " + aIdFolder + " ORDER BY M.MAINPARTNER DESC, M.IDPARTNER", null);
        }
    }
}
