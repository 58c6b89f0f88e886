/*
 * Tests that drive the document, document item, limit and comment classes against the databases
 * reached through the base class, then check the outcome by reading objects back and by counting
 * rows. The private helpers build the fixtures each test needs: users with group memberships,
 * folders, documents placed into a folder the way folders make them, and items. Count turns a FROM
 * clause and values into a COUNT(1) query. Tests that make limits or comments set
 * UserIdentity.Current first, and ApprovedFolder gives them a folder whose approval procedure is
 * already dated. Mails reads written mail files back by recipient. The tests share only the static
 * sYesterday, and each one makes its own ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using cz.belletix.isor.Frame;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    public class DocumentTests : HostTest
    {
        /// <summary>
        /// Computed once, when the class is first used. Rows made valid from this moment up to
        /// Lib.sMaxDate are already valid when later queries compare them with DateTime.Now.
        /// </summary>
        private static readonly DateTime sYesterday = DateTime.Now.AddDays(-1);

        /// <summary>A user with a mail address of its own, member of the groups given; the id fits the
        /// signed-in user's IdUser (int).</summary>
        private long User(params long[] aGroups)
        {
            // The modulo keeps the id within int, because tests cast it into UserIdentity.IdUser.
            // For example, 2147483650 becomes 3.
            long lId = NewId() % int.MaxValue;
            // Both the surname and the mail address are built from the id, so Mails can find this
            // user's messages by the "To: u<id>@localhost" header.
            Sql("INSERT INTO RM_USER (IDUSER, FIRSTNAME, SURNAME, EMAIL) VALUES (@P0, 'Jan', @P1, @P2)", lId, "U" + lId, "u" + lId + "@localhost");
            // Each group given gets its own membership row, valid from yesterday on. A group given
            // twice gets two rows.
            foreach (long lGroup in aGroups)
                Sql("INSERT INTO RM_USERINGROUP (IDUSERINGROUP, IDUSER, IDUSERGROUP, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lId, lGroup, sYesterday, Lib.sMaxDate);
            return lId;
        }

        /// <summary>
        /// Every folder has the same code and the same fixed type and state values, so only the
        /// returned id tells folders apart.
        /// </summary>
        private long Folder()
        {
            long lId = NewId();
            Sql("INSERT INTO RM_FOLDER (IDFOLDER, IDFOLDERTYPE, IDFOLDERSTATETYPE, CODE) VALUES (@P0, 101, 2, 'AF')", lId);
            return lId;
        }

        /// <summary>A new document of the type in the folder, as the folder makes its documents.</summary>
        private isrDocument Document(string aType, long aFolder, long aUser)
        {
            isrDocument lDoc = new isrDocument(Db);
            // Passes "N" where the first test passes "Y" and then checks ManuallyCreated.
            lDoc.CreateEmptyDocument(aType, "INPROCESS", long.MinValue, "N", aUser, "tester");
            lDoc.AddDocumentToFolder(aFolder, "tester");
            return lDoc;
        }

        /// <summary>
        /// Each item is saved in INPROCESS by user 7. The copy test later reads that user back as
        /// the creator of a copy.
        /// </summary>
        private isrDocumentItem Item(long aDocument, string aName)
        {
            isrDocumentItem lItem = new isrDocumentItem(Db);
            lItem.IdDocument = aDocument;
            lItem.IdDocumentItemType = 83001;
            lItem.Name = aName;
            lItem.Save("INPROCESS", 7, "tester");
            return lItem;
        }

        private long Count(string aSqlFrom, params object[] aValues)
        {
            cz.belletix.db.ParameterCollection lPars = new cz.belletix.db.ParameterCollection(Db);
            // Binds value i as "Pi". With no values, no parameter is added.
            for (int i = 0; i < aValues.Length; i++)
                lPars.Add("P" + i, aValues[i]);
            return Db.GetLongResult("SELECT COUNT(1) FROM " + aSqlFrom, lPars);
        }

        /// <summary>
        /// Goes through a document's life: created in a folder, loaded, edited, moved to another
        /// state, given codes, and moved to another folder.
        /// </summary>
        [Fact]
        public void DocumentIsCreatedInAFolderLoadedSavedAndMovedToAnotherState()
        {
            long lUser = User(), lFolder = Folder();
            isrDocument lDoc = new isrDocument(Db);
            long lId = lDoc.CreateEmptyDocument("C_HTR/001", "INPROCESS", long.MinValue, "Y", lUser, "malae");
            lDoc.AddDocumentToFolder(lFolder, "malae");
            // Taking it out of a folder it is not in fails, and the caller's transaction stays open.
            long lOther = Folder();
            // True here means this call opened the transaction itself, which is how
            // wfUtils.InTransaction reads the same return value. The document and both folders
            // were made before it, so rolling back removes none of them.
            Assert.True(Db.BeginTransaction());
            Assert.ThrowsAny<Exception>(() => lDoc.RemoveDocumentFromFolder(lOther, "malae"));
            Assert.True(Db.IsTransactionOpen);
            Db.RollbackTransaction();
            // The code is the type's code up to '/', the year, the month and a counter.
            Assert.StartsWith("C_HTR/" + DateTime.Now.Year + "/" + DateTime.Now.Month + "/", lDoc.Code);
            Assert.Equal(1, Count("RM_DOCINFOLDER WHERE IDFOLDER = @P0 AND IDDOCUMENT = @P1", lFolder, lId));

            isrDocument lLoaded = new isrDocument(Db);
            // Load takes the user as well as the id; the rights checked below are worked out for
            // that user.
            Assert.True(lLoaded.Load(lId, lUser));
            Assert.Equal(lDoc.Code, lLoaded.Code);
            Assert.Equal("INPROCESS", lLoaded.DocumentStateCode);
            Assert.True(lLoaded.ManuallyCreated);
            Assert.Equal(1, lLoaded.Version);
            // No step takes the document as its output: it is open to edit and clone, not to approve.
            Assert.True(lLoaded.CanEditDocument && lLoaded.CanCloneDocument);
            Assert.False(lLoaded.CanApproveDocument);

            lLoaded.Name = "Historie";
            // Save returns the id when a change was written and 0 when nothing has changed since
            // the last save, as the second call shows.
            Assert.Equal(lId, lLoaded.Save(lUser, "malae"));
            Assert.Equal(0, lLoaded.Save(lUser, "malae"));
            lLoaded.SetDocState("APPROVED", lUser, "malae", true);
            isrDocument lBack = new isrDocument(Db, lId);
            Assert.Equal("Historie", lBack.Name);
            Assert.Equal("APPROVED", lBack.DocumentStateCode);
            Assert.Equal("malae", lBack.LastlyEditedBy);
            // The state history holds both states, only the last one valid now.
            Assert.Equal(2, Count("RM_DOCUMENTSTATE WHERE IDDOCUMENT = @P0", lId));
            // Of the two state rows, exactly one is valid now, and it carries the state type
            // written by the APPROVED call above.
            Assert.Equal(1, Count("RM_DOCUMENTSTATE WHERE IDDOCUMENT = @P0 AND IDDOCUMENTSTATETYPE = 5 AND @P1 BETWEEN VALIDFROM AND VALIDTO", lId, DateTime.Now));
            // Assert.Throws needs the exact type, so an unknown state must raise a plain
            // Exception, not a subclass of it.
            Assert.Throws<Exception>(() => lBack.SetDocState("NOSUCHSTATE", lUser, "malae", true));

            // Each new code of a month takes the next number.
            string lFirst = lDoc.GenNewDocCode(new DateTime(2031, 4, 1)), lSecond = lDoc.GenNewDocCode(new DateTime(2031, 4, 1));
            // The six digits after the type code, year and month are the month's counter.
            Assert.Matches(@"^C_HTR/2031/4/\d{6}$", lFirst);
            // For a one-digit month, the type code, year and month with their slashes take 13
            // characters, so Substring(13) is the counter. The second call returns the first
            // call's counter plus one, so each call uses up a number.
            Assert.Equal(int.Parse(lFirst.Substring(13)) + 1, int.Parse(lSecond.Substring(13)));

            // Moved to another folder, the document is owned by that folder's owner.
            lDoc.RemoveDocumentFromFolder(lFolder, "malae");
            lDoc.AddDocumentToFolder(lOther, "malae");
            // The owner row is added only after the move, so ownership is checked against the
            // folder the document is in now, at the time of the query.
            Sql("INSERT INTO RM_FOLDERUSER (IDFOLDERUSER, IDFOLDER, IDUSER, IDFOLDERUSERTYPE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, 2, @P3, @P4)", NewId(), lOther, lUser, sYesterday, Lib.sMaxDate);
            Assert.True(isrDocument.IsDocumentOwner(Db, lId, lUser));
        }

        /// <summary>
        /// A clone copies the document, with its extension, attachments and items, and cancels the
        /// source.
        /// </summary>
        [Fact]
        public void CloneCancelsTheDocumentAndCopiesItIntoItsFolderWithItsItemsAndAttachments()
        {
            long lUser = User(), lFolder = Folder();
            isrDocument lDoc = Document("C_ATTA/001", lFolder, lUser);
            long lOld = lDoc.ID;
            // An UPDATE, not an INSERT: the extension row already exists because the Document
            // helper made the document.
            Sql("UPDATE RM_DOCUMENTEX SET CONDITIONEC = 'podmínka' WHERE IDDOCUMENT = @P0", lOld);
            Sql("INSERT INTO RM_ATTACHMENT (IDATTACHMENT, IDDOCUMENT, NAME, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'smlouva.pdf', @P2, @P3)", NewId(), lOld, sYesterday, Lib.sMaxDate);
            long lItem = Item(lOld, "Příloha").ID;

            // Clones through a freshly loaded instance, so the copy is built from what is stored
            // in the database.
            long lNew = new isrDocument(Db, lOld).CloneDocument(lUser, "malae");
            isrDocument lClone = new isrDocument(Db, lNew);
            Assert.Equal("CANCELED", isrDocument.GetDocumentState(Db, lOld));
            Assert.Equal("INPROCESS", lClone.DocumentStateCode);
            Assert.Equal(2, lClone.Version);
            Assert.Equal(lOld, lClone.IdDocumentClonedFrom);
            Assert.Equal(1, Count("RM_DOCINFOLDER WHERE IDFOLDER = @P0 AND IDDOCUMENT = @P1", lFolder, lNew));
            Assert.Equal(1, Count("RM_DOCUMENTEX WHERE IDDOCUMENT = @P0 AND CONDITIONEC = 'podmínka'", lNew));
            Assert.Equal(1, Count("RM_ATTACHMENT WHERE IDDOCUMENT = @P0 AND NAME = 'smlouva.pdf'", lNew));
            // The item copy records the item it was copied from.
            Assert.Equal(1, Count("RM_DOCUMENTITEM WHERE IDDOCUMENT = @P0 AND IDDOCUMENTITEMCLONEDFROM = @P1", lNew, lItem));
            // The source keeps its whole history: the INPROCESS row from creation and the CANCELED
            // row from the clone.
            Assert.Equal(2, Count("RM_DOCUMENTSTATE WHERE IDDOCUMENT = @P0", lOld));
        }

        /// <summary>
        /// Rights to a document come from a step that has it as an output. The step's owner and
        /// that owner's group mates get them; a user outside the group does not; and a stopped
        /// workout item takes them away from everyone.
        /// </summary>
        [Fact]
        public void StepOwnerOrTeamMayEditAndApproveTheStepsDocumentUntilAWorkoutLocksIt()
        {
            long lTeam = NewId(), lStepType = NewId(), lStep = NewId(), lFolder = Folder();
            Sql("INSERT INTO RM_USERGROUP (IDUSERGROUP, IDUSERGROUPTYPE, CODE) VALUES (@P0, 1, 'TEAM')", lTeam);
            // The owner and the colleague share the team group; the stranger belongs to no group.
            long lOwner = User(lTeam), lColleague = User(lTeam), lStranger = User();
            Sql("INSERT INTO RM_STEPTYPE (IDSTEPTYPE, CODE) VALUES (@P0, 'TS')", lStepType);
            Sql("INSERT INTO RM_STEP (IDSTEP, IDSTEPTYPE, IDSTEPSTATETYPE) VALUES (@P0, @P1, 1)", lStep, lStepType);
            Sql("INSERT INTO RM_STEPOWNER (IDSTEPOWNER, IDSTEP, IDUSER, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lStep, lOwner, sYesterday, Lib.sMaxDate);
            isrDocument lDoc = Document("C_HTR/001", lFolder, lOwner);
            // Fails because no step has the document as an output yet. The step owner alone gives
            // no right to approve it.
            Assert.False(lDoc.ApproveDocument(lOwner, "owner"));
            // The output names the state type that approving moves the document into, as the
            // APPROVED check below shows.
            Sql("INSERT INTO RM_STEPOUTPUT (IDSTEPOUTPUT, IDSTEP, IDDOCUMENT, IDDOCUMENTSTATETYPE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, 5, @P3, @P4)", NewId(), lStep, lDoc.ID, sYesterday, Lib.sMaxDate);

            isrDocument lLoaded = new isrDocument(Db);
            // One instance is reloaded for each user. Load recomputes the rights, so the colleague
            // gets them through the team just as the owner does.
            foreach (long lUser in new[] { lOwner, lColleague })
            {
                lLoaded.Load(lDoc.ID, lUser);
                Assert.True(lLoaded.CanEditDocument && lLoaded.CanApproveDocument && lLoaded.CanCloneDocument);
            }
            lLoaded.Load(lDoc.ID, lStranger);
            Assert.False(lLoaded.CanEditDocument || lLoaded.CanApproveDocument || lLoaded.CanCloneDocument);

            // Approving moves the document into the state its step's output names.
            Assert.True(lLoaded.ApproveDocument(lOwner, "owner"));
            Assert.Equal("APPROVED", isrDocument.GetDocumentState(Db, lDoc.ID));
            lLoaded.Load(lDoc.ID, lOwner);
            // Once the document is in the output's state, it cannot be approved a second time.
            Assert.False(lLoaded.CanApproveDocument);
            // An authorisation state is approved as INPROCESS is.
            long lAuth = NewId();
            // The code includes the new id, so every run makes a state code of its own.
            Sql("INSERT INTO RM_DOCUMENTSTATETYPE (IDDOCUMENTSTATETYPE, CODE) VALUES (@P0, @P1)", lAuth, "AUTH" + lAuth);
            lLoaded.SetDocState("AUTH" + lAuth, lOwner, "owner", true);
            lLoaded.Load(lDoc.ID, lOwner);
            Assert.True(lLoaded.CanApproveDocument);

            // A stopped item of the step's workout documentation locks the step's documents.
            lLoaded.SetDocState("INPROCESS", lOwner, "owner", true);
            isrDocument lWado = Document("WADO/001", lFolder, lOwner);
            // The workout document is a second output of the same step, with no target state.
            Sql("INSERT INTO RM_STEPOUTPUT (IDSTEPOUTPUT, IDSTEP, IDDOCUMENT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lStep, lWado.ID, sYesterday, Lib.sMaxDate);
            isrDocumentItem lStopped = new isrDocumentItem(Db);
            lStopped.IdDocument = lWado.ID;
            lStopped.IdDocumentItemType = 83002;
            lStopped.Save("INPROCESS", lOwner, "owner");
            // STOPPEDFROM is set to yesterday, so the item already counts as stopped when the
            // document is loaded.
            Sql("UPDATE RM_DOCUMENTITEMEX SET STOPPEDFROM = @P1 WHERE IDDOCUMENTITEM = @P0", lStopped.ID, sYesterday);
            lLoaded.Load(lDoc.ID, lOwner);
            Assert.False(lLoaded.CanEditDocument || lLoaded.CanApproveDocument || lLoaded.CanCloneDocument);
        }

        /// <summary>
        /// Covers an item from creation to cancellation, including its order number, code,
        /// extension row and state history.
        /// </summary>
        [Fact]
        public void DocumentItemIsCreatedLoadedSavedAndKeepsItsStateHistory()
        {
            isrDocument lDoc = Document("C_HTR/001", Folder(), 7);
            isrDocumentItem lFirst = Item(lDoc.ID, "Obrat 2024");
            // An item's code begins with its document's code followed by a slash.
            Assert.Equal(lDoc.Code + "/", lFirst.Code.Substring(0, lDoc.Code.Length + 1));
            isrDocumentItem lItem = new isrDocumentItem(Db);
            lItem.IdDocument = lDoc.ID;
            lItem.IdDocumentItemType = 83001;
            lItem.Name = "Obrat 2025";
            lItem.Issued = new DateTime(2026, 1, 15);
            long lId = lItem.Save("INPROCESS", 7, "tester");
            // Save also made the item's extension row.
            Assert.Equal(1, Count("RM_DOCUMENTITEMEX WHERE IDDOCUMENTITEM = @P0", lId));

            isrDocumentItem lLoaded = new isrDocumentItem(Db, lId);
            Assert.Equal("Obrat 2025", lLoaded.Name);
            Assert.Equal("C_HTRI", lLoaded.DocumentItemTypeCode);
            Assert.Equal("INPROCESS", lLoaded.DocumentItemStateCode);
            Assert.Equal(new DateTime(2026, 1, 15), lLoaded.Issued);
            // A new item takes the next order number after the last item of its document.
            Assert.Equal(lFirst.OrderNum + 1, lLoaded.OrderNum);
            // The item appears exactly once among the document's items.
            Assert.Equal(1, new isrDocument(Db, lDoc.ID).GetDocumentItems().Rows.Cast<DataRow>().Count(r => Convert.ToInt64(r["IDDOCUMENTITEM"]) == lId));

            lLoaded.Note = "doplněno";
            lLoaded.OrderNum = 9;
            lLoaded.Code = "OBRAT/2025";
            // Saving without a state writes the edits and returns the id. A second save with
            // nothing changed returns 0. Saving with a state returns the id again and adds a state
            // row.
            Assert.Equal(lId, lLoaded.Save(8, "editor"));
            Assert.Equal(0, lLoaded.Save(8, "editor"));
            Assert.Equal(lId, lLoaded.Save("CANCELED", 8, "editor"));
            isrDocumentItem lBack = new isrDocumentItem(Db, lId);
            Assert.Equal("doplněno", lBack.Note);
            // Comparing two object arrays checks the order number and the code in one assert.
            Assert.Equal(new object[] { 9, "OBRAT/2025" }, new object[] { lBack.OrderNum, lBack.Code });
            Assert.Equal("CANCELED", lBack.DocumentItemStateCode);
            Assert.Equal("editor", lBack.LastlyEditedBy);
            // After the CANCELED save, the row valid now has the state type checked here. The
            // count of two below shows the INPROCESS row is kept.
            Assert.Equal(1, Count("RM_DOCUMENTITEMSTATE WHERE IDDOCUMENTITEM = @P0 AND IDDOCUMENTITEMSTATETYPE = 4 AND @P1 BETWEEN VALIDFROM AND VALIDTO", lId, DateTime.Now));
            Assert.Equal(2, Count("RM_DOCUMENTITEMSTATE WHERE IDDOCUMENTITEM = @P0", lId));
            Assert.Throws<Exception>(() => lBack.SetDocItemState("NOSUCHSTATE", 8, "editor", true));
            // An id with no row gives an instance that is not loaded, and no exception.
            Assert.False(new isrDocumentItem(Db, -1).IsLoaded);
        }

        /// <summary>
        /// An item copied by a document clone carries over its partners, extension and property
        /// values. GetNewestIdDocumentItem follows the line of copies to its latest member.
        /// </summary>
        [Fact]
        public void DocumentItemIsCopiedWithItsPartnersExtensionAndValuesAndItsNewestCopyFound()
        {
            long lUser = User();
            isrDocument lDoc = Document("C_HTR/001", Folder(), lUser);
            isrDocumentItem lItem = Item(lDoc.ID, "Obrat");
            long lFirst = lItem.ID, lPartner = NewId();
            // This INSERT has no column list, so the values must follow the table's column order:
            // id, item, partner, valid from, valid to.
            Sql("INSERT INTO RM_DOCITEMPARTNER VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lFirst, lPartner, sYesterday, Lib.sMaxDate);
            Sql("UPDATE RM_DOCUMENTITEMEX SET CORPSME = 'SME' WHERE IDDOCUMENTITEM = @P0", lFirst);
            // Uses whichever property has the lowest id, so ID_PROPERTY must hold at least one
            // row.
            Sql("INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDDOCUMENTITEM, STRINGVALUE, VALIDFROM, VALIDTO) VALUES (@P0, (SELECT MIN(IDPROPERTY) FROM ID_PROPERTY), @P1, 'hodnota', @P2, @P3)", NewId(), lFirst, sYesterday, Lib.sMaxDate);

            // A document clone copies its items; a copy of the copy is the newest of the line.
            long lSecondDoc = new isrDocument(Db, lDoc.ID).CloneDocument(lUser, "malae");
            // The cloned document has exactly one item, the copy of lFirst.
            long lSecond = Db.GetLongResult("SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = " + lSecondDoc, null);
            Assert.Equal(1, Count("RM_DOCITEMPARTNER WHERE IDDOCUMENTITEM = @P0 AND IDPARTNER = @P1", lSecond, lPartner));
            Assert.Equal(1, Count("RM_DOCUMENTITEMEX WHERE IDDOCUMENTITEM = @P0 AND CORPSME = 'SME'", lSecond));
            Assert.Equal(1, Count("ID_VALUE WHERE IDDOCUMENTITEM = @P0 AND STRINGVALUE = 'hodnota'", lSecond));
            Assert.Equal(lSecond, isrDocumentItem.GetNewestIdDocumentItem(Db, lFirst));

            isrDocumentItem lCopy = new isrDocumentItem(Db, lSecond);
            // The copy goes into the same document, and the instance then holds the new item's id,
            // as the next assert shows.
            long lThird = lCopy.CopyItemToDocument(lSecondDoc, lUser, "malae");
            Assert.Equal(lThird, lCopy.ID);
            isrDocumentItem lBack = new isrDocumentItem(Db, lThird);
            Assert.Equal(lSecond, lBack.IdDocumentItemClonedFrom);
            // The creator read back is 7, the user who saved the first item, not the user who made
            // this copy.
            Assert.Equal(7, lBack.IdUserCreatedBy);
            // Starting from the first item, the third item or any other id of the line gives the
            // third item. An id that belongs to no line, such as -5, comes back unchanged.
            Assert.Equal(lThird, isrDocumentItem.GetNewestIdDocumentItem(Db, lFirst));
            Assert.Equal(lThird, isrDocumentItem.GetNewestIdDocumentItem(Db, lThird));
            Assert.Equal(-5, isrDocumentItem.GetNewestIdDocumentItem(Db, -5));
        }

        /// <summary>
        /// Clones a limit overview with its limit and collateral, then reads the limit and partner
        /// summaries a comment shows.
        /// </summary>
        [Fact]
        public void LimitOverviewCloneCopiesItsLimitsWhichTheCommentInfoShows()
        {
            long lAuthor = User(83001), lPartner, lProcedure;
            UserIdentity.Current = new UserIdentity { IdUser = (int)lAuthor, ShortName = "autor", Name = "Adam Autor" };
            long lFolder = ApprovedFolder(lAuthor, out lPartner, out lProcedure);
            // Takes the document of type 1001 that the folder got when ApprovedFolder created it;
            // the limit is saved into it.
            long lOli = Db.GetLongResult("SELECT D.IDDOCUMENT FROM RM_DOCUMENT D JOIN RM_DOCINFOLDER F ON F.IDDOCUMENT = D.IDDOCUMENT WHERE F.IDFOLDER = " + lFolder + " AND D.IDDOCUMENTTYPE = 1001", null);
            isrLimit lLimit = new isrLimit(Db, WfDb, "CZ");
            lLimit.IdDocument = lOli; lLimit.IdDocumentItemType = 100800; lLimit.LimitSection = "RBCZ"; lLimit.LimitName = "Úvěr Gama";
            lLimit.IdLimitCurrency = 2; lLimit.New = 1000; lLimit.New_EUR = 1000;
            // Partners goes in as a table with one IDPARTNER column. The other collections are
            // given as one empty table.
            DataTable lPartners = new DataTable(), lNone = new DataTable();
            lPartners.Columns.Add("IDPARTNER", typeof(long));
            lPartners.Rows.Add(lPartner);
            lLimit.Partners = lPartners;
            long lOld = lLimit.Save(lNone, lNone, lNone, null, null, null, false, lAuthor, "autor", DateTime.Now);

            long lColl = NewId();
            // The collateral belongs to the overview document and is tied to the limit item, so
            // the clone has to copy both the collateral and the tie.
            Sql("INSERT INTO ID_CORPLIMITCOLLATERAL (IDCORPLIMITCOLLATERAL, IDDOCUMENT, NAME, IDCOLLATERALTYPE, VALUE, ITEMORDER, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'Zástava budovy', 87003, 500, 1, @P2, @P3)", lColl, lOli, sYesterday, Lib.sMaxDate);
            Sql("INSERT INTO ID_CORPLIMITCOLLATERALREL (IDCORPLIMITCOLLATERALREL, IDCORPLIMITCOLLATERAL, IDDOCUMENTITEM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lColl, lOld, sYesterday, Lib.sMaxDate);

            long lNewDoc = new isrDocument(Db, lOli).CloneDocument(lAuthor, "autor");
            // The limit's copy is found through the clone's link back to the original limit.
            long lNew = Db.GetLongResult("SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = " + lNewDoc + " AND IDDOCUMENTITEMCLONEDFROM = " + lOld, null);
            isrLimit lCopy = new isrLimit(Db, WfDb, lNew, "CZ");
            Assert.Equal("Úvěr Gama", lCopy.LimitName);
            Assert.Equal(1000m, lCopy.New);
            Assert.Equal(1, Count("ID_CORPLIMITPARTNERREL WHERE IDDOCUMENTITEM = @P0 AND IDPARTNER = @P1", lNew, lPartner));
            // The copy is related to the overview's copy of the collateral.
            Assert.Equal(1, Count("ID_CORPLIMITCOLLATERALREL R JOIN ID_CORPLIMITCOLLATERAL C ON C.IDCORPLIMITCOLLATERAL = R.IDCORPLIMITCOLLATERAL WHERE R.IDDOCUMENTITEM = @P0 AND C.IDDOCUMENT = @P1 AND C.IDCLONEDFROM = @P2", lNew, lNewDoc, lColl));

            isrComment.CreateNewComment(Db, WfDb, lFolder, 83001L, "Riziková intervence", 83021L, lAuthor, 83001L, 83031L, null, "Kovenant.",
                new List<long> { lPartner }, new List<long> { lNew }, null, null, null, lAuthor, "autor", "CZ", "Frame.aspx", lProcedure);
            // The folder has no other comment, so row 0 is the comment just created.
            long lComment = Convert.ToInt64(isrComment.GetFolderComments(Db, lFolder, lProcedure, "CZ").Rows[0]["IDDOCUMENT"]);
            string[] lInfo = isrComment.GetCommentLimitInfo(Db, lFolder, lProcedure, lComment);
            // The second string shows New_EUR, 1000, with a space as the thousands separator and
            // EUR added.
            Assert.Equal(new[] { "", "1 000 EUR", "", "Zástava budovy" }, lInfo);
            // The partner's rating comes from the procedure's approved ratings document.
            long lNrd = NewId(), lNrdItem = NewId();
            object lSegment = RB.Isor.Common.Lists.RatingType.GetIdByCodeSafe(Db, "CORP");
            long lRating = RB.Isor.Common.Lists.Rating.GetRatingByCode(Db, RB.Isor.Common.Lists.RatingSegment.SegmentAll, "4").Id;
            // Only rows are written here: the approved-document record, an item and its extension.
            // They are what the partner info reads when it looks up the procedure's approved
            // ratings document of type 7001.
            Sql("INSERT INTO ID_APPROVEDDOCUMENT (IDAPPROVEDDOCUMENT, IDFOLDER, IDAPPROVALPROCEDURE, IDDOCUMENT, IDDOCUMENTTYPE) VALUES (@P0, @P1, @P2, @P3, 7001)", NewId(), lFolder, lProcedure, lNrd);
            Sql("INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENT, NAME) VALUES (@P0, @P1, 'Rating')", lNrdItem, lNrd);
            Sql("INSERT INTO RM_DOCUMENTITEMEX (IDDOCUMENTITEM, IDPARTNER, IDRATINGSEGMENT, IDRATINGCUST) VALUES (@P0, @P1, @P2, @P3)", lNrdItem, lPartner, lSegment, lRating);
            // The partner is shown as name followed by the identification number in brackets. The
            // rating comes from the segment and rating rows written just above.
            Assert.Equal(new[] { "Gama a.s.(11223344)", "N/A", "Corporate 4" }, isrComment.GetCommentPartneInfo(Db, lFolder, lProcedure, lComment));
        }

        /// <summary>An approved corporate folder of a new partner, made by the author.</summary>
        private long ApprovedFolder(long aAuthor, out long aPartner, out long aProcedure)
        {
            aPartner = NewId();
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE, NAME, IDENTNUMBER) VALUES (@P0, 1, 'Gama a.s.', '11223344')", aPartner);
            // Create returns the folder id and sets the procedure id through the out parameter.
            long lFolder = new isrEssApprovalFolder(Db, WfDb, "CZ").Create(aPartner, "PRTE/001", aAuthor, "autor", out aProcedure);
            // Setting DATEAPPROVAL to yesterday makes the procedure already approved.
            Sql("UPDATE RM_APPROVALPROCEDURE SET DATEAPPROVAL = @P0 WHERE IDAPPROVALPROCEDURE = @P1", sYesterday, aProcedure);
            Sql("INSERT INTO ID_LMGROUP (IDLMGROUP, IDFOLDER, IDAPPROVALPROCEDURE, GROUPNAME) VALUES (@P0, @P1, @P2, 'Skupina Gama')", NewId(), lFolder, aProcedure);
            return lFolder;
        }

        private static string[] Mails(long aUser)
        {
            // Mails are expected as .eml files in a "mail" folder under the test's base directory.
            string lFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mail");
            // When the folder is missing, the result is an empty array, so Assert.Empty passes and
            // Assert.Single fails.
            return Directory.Exists(lFolder) ? Directory.GetFiles(lFolder, "*.eml").Where(f => File.ReadAllText(f).Contains("To: u" + aUser + "@localhost")).ToArray() : new string[0];
        }

        /// <summary>
        /// Follows a comment from its author, through a second and a third user, to a closed
        /// result, checking each user's mail along the way.
        /// </summary>
        [Fact]
        public void CommentRunsThroughItsWorkflowFromAuthorToResultWithMailsToEachOwner()
        {
            long lAuthor = User(83001), lCct = User(83002), lCc = User(83003), lPartner, lProcedure;
            UserIdentity.Current = new UserIdentity { IdUser = (int)lAuthor, ShortName = "autor", Name = "Adam Autor" };
            long lFolder = ApprovedFolder(lAuthor, out lPartner, out lProcedure), lLimit = NewId();
            Sql("INSERT INTO ID_CORPLIMITPROPERTY (IDDOCUMENTITEM, LIMITNAME) VALUES (@P0, 'Kontokorent')", lLimit);
            Assert.Contains(isrComment.GetUserCommentTypes(Db, lAuthor, "CZ").Rows.Cast<DataRow>(), r => r["CODE"].ToString() == isrComment.COMMENTTYPE_RISCINTERVENT);
            // Of the folder's owners over time, the last is preselected.
            Sql("INSERT INTO RM_FOLDERUSER (IDFOLDERUSER, IDFOLDER, IDUSER, IDFOLDERUSERTYPE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, 2, @P3, @P4)", NewId(), lFolder, User(83001), sYesterday.AddDays(-9), sYesterday);
            DataTable lFirstUsers = isrComment.GetCommentTypeFirstUsers(Db, lFolder, 83001);
            Assert.Equal("Y", lFirstUsers.Select("IDUSER = " + lAuthor)[0]["SELECTED"]);

            isrComment.CreateNewComment(Db, WfDb, lFolder, 83001L, "Riziková intervence", 83021L, lCct, 83002L, 83031L, null, "Porušen kovenant.",
                new List<long> { lPartner }, new List<long> { lLimit }, null, null, null, lAuthor, "autor", "CZ", "Frame.aspx", lProcedure);
            DataRow lComment = isrComment.GetFolderComments(Db, lFolder, lProcedure, "CZ").Rows[0];
            long lId = Convert.ToInt64(lComment["IDDOCUMENT"]);
            Assert.Equal("COTE/001", lComment["PROCTEMPLCODE"]);
            Assert.Equal(lCct, Convert.ToInt64(lComment["IDOWNER"]));
            Assert.Equal("N", lComment["ITEMINPROCESS"]);
            Assert.Equal("INPROCESS", isrDocument.GetDocumentState(Db, lId));
            Assert.Equal("Gama a.s.(11223344)<br/>", isrComment.GetCommentPartnerList(Db, lId));
            Assert.Equal("Kontokorent<br/>", isrComment.GetCommentLimitList(Db, lId));
            Assert.Equal("COST/001/01", isrComment.GetCommentActiveStepTemplateCode(Db, WfDb, lId));
            // Exactly one mail went to the user who got the comment's first step.
            Assert.Single(Mails(lCct));

            // The CCT drafts the next step, then hands the comment on to the CC.
            UserIdentity.Current = new UserIdentity { IdUser = (int)lCct, ShortName = "cct", Name = "Cyril Cetkař" };
            isrComment.SaveCommentItemTemp(Db, lId, lCct, lCc, 83003L, null, null, "Koncept", "cct");
            // The second draft replaces the first, so only one row remains. Its null next user
            // leaves the earlier next user in place, as the next asserts show.
            isrComment.SaveCommentItemTemp(Db, lId, lCct, null, null, null, null, "Koncept 2", "cct");
            DataTable lDraft = isrComment.GetCommentItemTemp(Db, lId, lCct);
            Assert.Equal("Koncept 2", lDraft.Rows.Cast<DataRow>().Single()["ITEMDESCRIPTION"]);
            Assert.Equal(lCc, Convert.ToInt64(lDraft.Rows[0]["IDUSERNEXT"]));
            Assert.Equal(lCc, Convert.ToInt64(isrComment.GetCommentNextUsers(Db, WfDb, lFolder, lId).Rows.Cast<DataRow>().Single()["IDUSER"]));
            isrComment.AddNewCommentItem(Db, WfDb, lFolder, "Gama a.s.", lId, lCc, 83003L, null, null, "Předávám.", lCct, "cct", "CZ", "Frame.aspx");
            // Handing the comment on removes the author's draft.
            Assert.Equal(0, isrComment.GetCommentItemTemp(Db, lId, lCct).Rows.Count);
            Assert.Equal("COST/001/02", isrComment.GetCommentActiveStepTemplateCode(Db, WfDb, lId));
            // The step now active is the last step of the comment's process.
            Assert.True(isrComment.IsLastCommentStep(Db, WfDb, lId));
            Assert.Single(Mails(lCc));

            // The CC closes it with a result; the folder's account manager hears of it.
            UserIdentity.Current = new UserIdentity { IdUser = (int)lCc, ShortName = "cc", Name = "Cecílie Ceková" };
            isrComment.AddNewCommentItem(Db, WfDb, lFolder, "Gama a.s.", lId, null, null, null, 83041L, "Schváleno.", lCc, "cc", "CZ", "Frame.aspx");
            DataRow lClosed = isrComment.GetFolderClosedComments(Db, lFolder, lProcedure, 83001L, lPartner, "CZ").Rows.Cast<DataRow>().Single();
            Assert.Equal("Schváleno", lClosed["RESULT"]);
            Assert.True(isrComment.HasFolderClosedComments(Db, lFolder, lProcedure));
            // Ordering by id puts the items in the order they were added, so each handover gave
            // one item with its role.
            Assert.Equal(new[] { "ESS_CORP_CCT", "ESS_CORP_CC" }, isrComment.GetCommentItems(Db, lId).Rows.Cast<DataRow>().OrderBy(r => Convert.ToInt64(r["IDDOCUMENTITEM"])).Select(r => r["ROLECODE"].ToString()));
            // Closing ends the comment's owner row of type 6.
            Assert.Equal(0, Count("RM_FOLDERUSER WHERE IDDOCUMENT = @P0 AND IDFOLDERUSERTYPE = 6 AND @P1 BETWEEN VALIDFROM AND VALIDTO", lId, DateTime.Now));
            // long.MinValue is the value wfUtils.GetActiveStep returns when no step is in process.
            Assert.Equal(long.MinValue, isrComment.GetCommentActiveStep(Db, WfDb, lId));
            string lMail = File.ReadAllText(Mails(lAuthor).Single());
            // Only the fixed encoded start of the closing mail's subject is checked.
            Assert.Contains("Subject: =?utf-8?Q?Ukon=C4=8Den=C3=AD", lMail);
        }

        /// <summary>
        /// Edits a comment, hands it to another owner, invalidates it, and then fails to create a
        /// comment of a type that has no process template.
        /// </summary>
        [Fact]
        public void CommentIsEditedHandedOverAndInvalidatedAndAnUnknownTypeLeavesNoComment()
        {
            long lAuthor = User(83001), lOther = User(83002), lPartner, lProcedure;
            UserIdentity.Current = new UserIdentity { IdUser = (int)lAuthor, ShortName = "autor", Name = "Adam Autor" };
            long lFolder = ApprovedFolder(lAuthor, out lPartner, out lProcedure), lLimit = NewId(), lForbearance = NewId();
            isrComment.CreateNewComment(Db, WfDb, lFolder, 83009L, "Reapproval", null, lAuthor, 83001L, null, null, "Znovu.",
                new List<long> { lPartner }, new List<long>(), null, null, null, lAuthor, "autor", "CZ", "Frame.aspx", lProcedure);
            // Read in English: an open reapproval shows the result "Inprocess".
            DataRow lComment = isrComment.GetFolderInprocessReapprovalComments(Db, lFolder, lProcedure, "ENG").Rows.Cast<DataRow>().Single();
            long lId = Convert.ToInt64(lComment["IDDOCUMENT"]);
            Assert.Equal("Inprocess", lComment["RESULT"]);
            // No mail to the author who owns the comment himself.
            Assert.Empty(Mails(lAuthor));

            // The update empties the partner list and sets the limit list and the forbearance
            // type, which the following reads confirm.
            isrComment.UpdateComment(Db, lId, "Reapproval 2", "Znovu, lépe.", new List<long>(), new List<long> { lLimit }, lForbearance, null, null, "autor");
            DataRow lRow = isrComment.GetComment(Db, lId);
            Assert.Equal("Reapproval 2", lRow["NAME"]);
            Assert.Equal(lForbearance, Convert.ToInt64(lRow["IDFORBEARANCETYPE"]));
            // With no partners left, the list is a non-breaking space instead of names ending in
            // "<br/>".
            Assert.Equal("&nbsp;", isrComment.GetCommentPartnerList(Db, lId));
            Assert.Equal(1, Count("ID_COMMENTLIMIT WHERE IDFOLDERCOMMENT = @P0 AND IDDOCUMENTITEM = @P1", lId, lLimit));
            // After the update, the comment reads back as the second reapproval type.
            Assert.Equal(isrComment.COMMENTTYPE_COMMENTREAPPROVAL2, isrComment.GetCommentTypeCode(Db, lId));
            Assert.Single(isrComment.GetFolderComments(Db, lFolder, lProcedure, lId + ", x", "ENG").Rows.Cast<DataRow>());

            DataTable lCandidates = isrComment.GetUsersForCommentChangeOwner(Db, WfDb, lAuthor, lAuthor, lFolder, lId);
            Assert.Contains(lCandidates.Rows.Cast<DataRow>(), r => Convert.ToInt64(r["IDUSER"]) == lOther);
            // Changing the owner updates the comment and writes a folder user row of type 6 for
            // the new owner, valid now.
            isrComment.UpdateCommentOwner(Db, lId, lFolder, lOther, "autor");
            Assert.Equal(lOther, Convert.ToInt64(isrComment.GetComment(Db, lId)["IDOWNER"]));
            Assert.Equal(1, Count("RM_FOLDERUSER WHERE IDDOCUMENT = @P0 AND IDFOLDERUSERTYPE = 6 AND IDUSER = @P1 AND @P2 BETWEEN VALIDFROM AND VALIDTO", lId, lOther, DateTime.Now));

            // Invalidating cancels the comment document and ends its valid owner row.
            isrComment.InvalidateCommentItem(Db, lId, "autor");
            Assert.Equal("CANCELED", isrDocument.GetDocumentState(Db, lId));
            Assert.Equal(0, Count("RM_FOLDERUSER WHERE IDDOCUMENT = @P0 AND IDFOLDERUSERTYPE = 6 AND @P1 BETWEEN VALIDFROM AND VALIDTO", lId, DateTime.Now));

            // A waiver has no process template: nothing of the comment stays.
            Exception lError = Assert.Throws<Exception>(() => isrComment.CreateNewComment(Db, WfDb, lFolder, 83003L, "Waiver", null, lAuthor, 83001L, null, null, "W.",
                new List<long>(), new List<long>(), null, null, null, lAuthor, "autor", "CZ", "Frame.aspx", lProcedure));
            // The ArgumentException reaches the caller only as the inner exception of a plain
            // Exception.
            Assert.IsType<ArgumentException>(lError.InnerException);
            // Only the reapproval comment is left in the folder, so the failed creation wrote
            // nothing that stayed.
            Assert.Equal(1, Count("ID_FOLDERCOMMENT WHERE IDFOLDER = @P0", lFolder));
        }
    }
}
