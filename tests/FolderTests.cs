/*
 * Drives the credit approval folder through its workflow and checks what each step leaves behind.
 * The constructor makes a fresh team group, AM, teammate, team head, Level III user and partner,
 * and sets the AM as the static current user. Each fact then creates a folder with NewFolder and
 * moves it with the chained helpers: ToSales calls ToRisk, which calls MoveOn. Each helper assumes
 * the folder stands where the previous one left it. Results are read back through the library's
 * own queries or through counts over direct SQL. The assembly attribute runs the test classes one
 * after another, because the current user is static and rows are locked during the jobs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using cz.belletix.isor.Frame;
using Xunit;
using AF = cz.belletix.ISRCorporateBase.isrEssApprovalFolder;

// The library keeps the signed-in user in one static (UserIdentity.Current) and the tests share
// one database whose counters and workflow rows the jobs lock, so the test classes run one after
// another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cz.belletix.ISRCorporateBase.Tests
{
    /// <summary>
    /// The credit folder and its approval procedure, run as the folder pages run them: an account
    /// manager creates the folder, the team head, Level III and the business finalisation take it
    /// on; groups 12001 (AM), 81001 (LPAM), 81002 (team head), 81003 (Level III) act on the steps.
    /// </summary>
    public class FolderTests : HostTest
    {
        /// <summary>
        /// Approval authority that ToRisk sets on the folder before the team head moves it on. Its
        /// effect shows in two places: Level III may move the folder on only while an authority is
        /// set, and CanEscalate turns true only once this value is set.
        /// </summary>
        private const long AUTHORITY_LEVEL3 = 81001;
        /// <summary>
        /// Ids of the account manager, a teammate in the same team, the team head, the Level III
        /// user and the partner. xUnit builds a new instance for each fact, so every fact gets its
        /// own set from the constructor.
        /// </summary>
        private readonly long mAm, mMate, mHead, mRisk, mPartner;
        /// <summary>
        /// Start of validity for every inserted membership, value and relation. It lies a day back,
        /// so the rows count as valid now and stay valid to the library's maximum date. NewFolder
        /// also backdates the first procedure to it.
        /// </summary>
        private readonly DateTime mFrom = DateTime.Now.AddDays(-1);

        public FolderTests()
        {
            // A group of the ESS_TEAM type shared by the AM and the teammate only. The team-based
            // checks (edit, cancel, revitalize, past owner's team, export visibility) tell these
            // two apart from the head by this group.
            long lTeam = NewId();
            Sql("INSERT INTO RM_USERGROUP (IDUSERGROUP, IDUSERGROUPTYPE, CODE) VALUES (@P0, (SELECT IDUSERGROUPTYPE FROM RM_USERGROUPTYPE WHERE CODE = 'ESS_TEAM'), @P1)", lTeam, "T" + lTeam);
            // The AM and the teammate hold the same AM group and the same team. Any right the
            // teammate shows below beyond the AM group comes from sharing the team.
            mAm = User("Novák", 12001, lTeam);
            mMate = User("Malá", 12001, lTeam);
            // The head holds both the LPAM group and the team head group. That is why ToRisk can
            // give him the LPAM step and then the team head step in a row.
            mHead = User("Dvořák", 81001, 81002);
            // Holds only the Level III group, so he is refused as owner of the LPAM step.
            mRisk = User("Riziko", 81003);
            // Reduced below one billion, as user ids are. The partner's code and ident are built
            // from it, so they are unique to each instance.
            mPartner = NewId() % 1000000000;
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE, CODE, NAME, IDENTNUMBER) VALUES (@P0, 1, @P1, 'Alfa a.s.', @P2)", mPartner, "SD" + mPartner, "I" + mPartner);
            // The library takes the acting user from this static. The AM is the default for every
            // fact, and the IdUser cast to int relies on the id being reduced in User.
            UserIdentity.Current = new UserIdentity { IdUser = (int)mAm, ShortName = "am", Name = "Jan Novák" };
        }

        /// <summary>
        /// Inserts a user with the given surname and one membership for each listed group, each
        /// valid from mFrom to the maximum date. With no groups the user belongs to none.
        /// </summary>
        private long User(string aSurname, params long[] aGroups)
        {
            // Ids a user's int fits (the folder's owners are read as int).
            long lId = NewId() % 1000000000;
            // The surname fills both NAME and SURNAME, with a fixed first name. Step history
            // therefore shows a user as first name plus surname, as the step history checks
            // expect.
            Sql("INSERT INTO RM_USER (IDUSER, NAME, FIRSTNAME, SURNAME) VALUES (@P0, @P1, 'Jan', @P1)", lId, aSurname);
            foreach (long lGroup in aGroups)
                Sql("INSERT INTO RM_USERINGROUP (IDUSERINGROUP, IDUSER, IDUSERGROUP, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lId, lGroup, mFrom, Lib.sMaxDate);
            return lId;
        }

        /// <summary>
        /// Builds a new folder object on every call. The facts take a fresh one after each workflow
        /// change instead of asking an older instance.
        /// </summary>
        private isrEssApprovalFolder Folder(long aId)
        {
            return new isrEssApprovalFolder(Db, WfDb, aId, "CZ");
        }

        /// <summary>A new folder of the partner; its procedure is dated a day back, so procedures
        /// made later in the test are the newer ones.</summary>
        private long NewFolder(out long aIdProcedure)
        {
            // The AM becomes owner and author, and the procedure type is PRTE/001. The id of the
            // new procedure comes back through the out parameter.
            long lId = new isrEssApprovalFolder(Db, WfDb, "CZ").Create(mPartner, "PRTE/001", mAm, "am", out aIdProcedure);
            // Backdating CREATEDAT makes procedures created later in a fact sort as newer.
            // NAPOJENI_KZ is set to N only here; ToFinalApprovalWithCard calls Create directly and
            // leaves the column as Create wrote it.
            Sql("UPDATE RM_APPROVALPROCEDURE SET CREATEDAT = @P1, NAPOJENI_KZ = 'N' WHERE IDAPPROVALPROCEDURE = @P0", aIdProcedure, mFrom);
            return lId;
        }

        private string Active(long aId)
        {
            // Code of the step template now in process, for example ST/001/01 right after
            // creation.
            return isrFolder.GetActiveStepTemplateCode(Db, WfDb, aId);
        }

        private void MoveOn(long aId, string aStep, long aNextOwner, long aUser)
        {
            string lError;
            // Steps are generated from aStep only when none wait ahead. ToRisk moves from the LPAM
            // step to the team head without generating, so it relies on the steps already made
            // there.
            if (!isrFolder.ExistFolderNextStep(Db, WfDb, aId))
                Folder(aId).GenerateNewSteps(aStep, "NEXT", aUser);
            // Zero is the success result. Any other value fails the fact, and the error text is
            // not looked at.
            Assert.Equal(0, Folder(aId).MoveOnNextStep(aNextOwner, aUser, "u" + aUser, out lError));
        }

        /// <summary>AM, LPAM, team head, then Level III under authority Level III.</summary>
        private void ToRisk(long aId)
        {
            string lError;
            // The AM moves the first step on to the head, who then owns the LPAM step.
            MoveOn(aId, "ST/001/01", mHead, mAm);
            // Acting as owner of the LPAM step, the head passes it on to himself for the team head
            // step.
            Assert.Equal(0, Folder(aId).MoveOnNextStep(mHead, mHead, "head", out lError));
            // Set before the team head step generates and moves on. The later checks show Level
            // III may move on only while an authority is chosen.
            Folder(aId).IdApprovalAuthority = AUTHORITY_LEVEL3;
            // After this, Level III owns ST/001/04 and the folder counts as being in the risk
            // step.
            MoveOn(aId, "ST/001/03", mRisk, mHead);
        }

        /// <summary>
        /// Continues from the risk step. Level III generates from ST/001/04 and hands the folder
        /// back to the AM for the business finalisation.
        /// </summary>
        private void ToSales(long aId)
        {
            ToRisk(aId);
            MoveOn(aId, "ST/001/04", mAm, mRisk);
        }

        private DataRow Procedure(long aIdProcedure)
        {
            // Reads the whole procedure row. Rows[0] throws when no procedure has that id.
            return Db.GetDataTable("SELECT * FROM RM_APPROVALPROCEDURE WHERE IDAPPROVALPROCEDURE = " + aIdProcedure, null).Rows[0];
        }

        private long Count(string aSql, params object[] aValues)
        {
            db.ParameterCollection lPars = new db.ParameterCollection(Db);
            for (int i = 0; i < aValues.Length; i++)
                lPars.Add("P" + i, aValues[i]);
            return Db.GetLongResult("SELECT COUNT(1) FROM " + aSql, lPars);
        }

        private long Doc(long aId, string aType = "C_OLI/001")
        {
            // Id of the folder's document of the given type, C_OLI/001 by default. The client
            // standpoint check treats long.MinValue as no document.
            return isrFolder.GetFolderDocumentId(Db, aId, false, aType);
        }

        /// <summary>A limit of the partner in the RBCZ section with one more property.</summary>
        private long Limit(long aOverview, string aProperty, object aValue)
        {
            // The limit item is of type 100800 in state 1. Its property row uses the item id both
            // as key and as LIMIT_UID.
            long lLimit = NewId();
            Sql("INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENT, IDDOCUMENTITEMTYPE, IDDOCUMENTITEMSTATETYPE) VALUES (@P0, @P1, 100800, 1)", lLimit, aOverview);
            // The property column is spliced into the SQL text, so aProperty must be a real column
            // of ID_CORPLIMITPROPERTY. The value itself goes in as P1.
            Sql("INSERT INTO ID_CORPLIMITPROPERTY (IDDOCUMENTITEM, LIMIT_UID, IDLIMITCURRENCY, " + aProperty + ") VALUES (@P0, @P0, 1, @P1)", lLimit, aValue);
            // Property 88 carries the RBCZ section named in the summary.
            Sql("INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDDOCUMENTITEM, STRINGVALUE, VALIDFROM, VALIDTO) VALUES (@P0, 88, @P1, 'RBCZ', @P2, @P3)", NewId(), lLimit, mFrom, Lib.sMaxDate);
            // Relates the limit to the partner. The task and financed-partner checks rely on this
            // relation to find the partner.
            Sql("INSERT INTO ID_CORPLIMITPARTNERREL (IDCORPLIMITPARTNERREL, IDCORPLIMITPARTNERRELTYPE, IDPARTNER, IDDOCUMENTITEM, VALIDFROM, VALIDTO) VALUES (@P0, 1, @P1, @P2, @P3, @P4)", NewId(), mPartner, lLimit, mFrom, Lib.sMaxDate);
            return lLimit;
        }

        [Fact]
        public void ACreatedFolderLoadsWithItsProcedureDocumentsAndFirstStep()
        {
            long lAp, lId = NewFolder(out lAp);

            isrEssApprovalFolder lFolder = Folder(lId);
            // The code is AF/ followed by the current year and month, then further characters.
            Assert.StartsWith("AF/" + DateTime.Now.ToString("yyyy/MM/"), lFolder.Code);
            Assert.Equal("Schvalovací spis", lFolder.Name);
            Assert.Equal("APPROVALFILE_CORP", lFolder.TypeCode);
            Assert.Equal("INPROCESS", lFolder.StateCode);
            Assert.Equal(mAm, lFolder.IdFolderOwner);
            Assert.Equal(mAm, lFolder.IdFolderAuthor);
            Assert.Equal(mPartner, isrFolder.GetFolderMainBorrower(Db, lId));
            Assert.Equal(lAp, lFolder.LatestIdApprovalProcedure);
            Assert.Equal("PRTE/001", Db.GetResult("SELECT T.CODE FROM RM_APPROVALPROCEDURE A JOIN RM_APPROVALPROCEDURETYPE T ON (T.IDAPPROVALPROCEDURETYPE = A.IDAPPROVALPROCEDURETYPE) WHERE A.IDAPPROVALPROCEDURE = " + lAp, null));
            Assert.Equal("ST/001/01", Active(lId));
            Assert.True(AF.IsFolderFirstInBusiness(Db, lId));
            Assert.True(AF.IsFirstApprovalProcedureInprocess(Db, lId));
            // Every document the process's rules name, in process, of the main borrower.
            DataTable lDocuments = lFolder.GetFolderDocuments(false);
            // Seven documents for PRTE/001. Closing with the main flag later snapshots the same
            // seven as approved, and handing back from the risk step snapshots seven.
            Assert.Equal(7, lDocuments.Rows.Count);
            Assert.All(lDocuments.Select(), r => Assert.Equal("INPROCESS", r["STATECODE"]));
            // Right after creation every document is also active.
            Assert.Equal(lDocuments.Rows.Count, lFolder.FolderActiveDocuments.Rows.Count);
        }

        [Fact]
        public void APostponedFolderIsRevitalizedByItsPostponerOrATeammate()
        {
            long lAp, lId = NewFolder(out lAp);

            // The AM postpones the folder on its procedure with a reason. The reason comes back
            // later together with the name of the step where the folder stopped.
            isrFolder.PostponeFolder(Db, WfDb, lId, lAp, mAm, "am", "Čekáme na klienta");
            Assert.Equal("POSTPONED", Folder(lId).StateCode);
            // The id of the first postponed-state row selects the details of that single
            // postponement.
            long lState = Convert.ToInt64(isrFolder.GetPostponedStatesInfo(Db, WfDb, lId, lAp).Rows[0]["IDFOLDERSTATE"]);
            PostponedFolderInfo lInfo = isrFolder.GetPostponedStateInfo(Db, WfDb, lState);
            Assert.Equal("Čekáme na klienta", lInfo.Reason);
            Assert.Equal("Návrh Account Manager", lInfo.StepName);
            // The end date stays empty while the folder is postponed. Revitalizing fills it.
            Assert.Null(lInfo.DateTo);
            Assert.True(isrFolder.CanRevitalize(Db, WfDb, lId, mAm, false));
            Assert.True(isrFolder.CanRevitalize(Db, WfDb, lId, mMate, false));
            // The head shares no team with the postponer, so he may not revitalize.
            Assert.False(isrFolder.CanRevitalize(Db, WfDb, lId, mHead, false));

            // The teammate revitalizes it and takes it over.
            isrFolder.RevitalizeFolder(Db, WfDb, lId, mMate, "mate", false);
            Assert.Equal("INPROCESS", Folder(lId).StateCode);
            Assert.Equal(mMate, isrFolder.GetFolderOwner(Db, lId));
            Assert.NotNull(isrFolder.GetPostponedStateInfo(Db, WfDb, lState).DateTo);
            // Once the folder is in process again, not even the postponer can revitalize it.
            Assert.False(isrFolder.CanRevitalize(Db, WfDb, lId, mAm, false));
        }

        [Fact]
        public void OwnersAndRolesOfAFolderChangeOverTime()
        {
            long lAp, lId = NewFolder(out lAp);

            // The owner moves to the teammate while the author stays the AM. The first step's
            // owner follows the folder's owner.
            isrFolder.ChangeCurrentOwner(Db, WfDb, lId, mMate, mAm, "am");
            Assert.Equal(mMate, isrFolder.GetFolderOwner(Db, lId));
            Assert.Equal(mAm, isrFolder.GetFolderAuthor(Db, lId));
            Assert.Equal(mMate, Convert.ToInt64(isrFolder.GetFolderSteps(Db, WfDb, lId, false).Rows[0]["IDOWNER"]));

            // Roles kept beside the holders so far, and the past owner's team.
            isrFolder.SetFolderUser(Db, lId, mAm, "PASTOWNER", false, "am");
            isrFolder.SetFolderUser(Db, lId, mHead, "ANALYST", false, "am");
            isrFolder.SetFolderUser(Db, lId, mRisk, "ANALYST", false, "am");
            isrFolder.SetFolderUser(Db, lId, mRisk, "ANALYST", false, "am");
            // Three ANALYST calls for two users leave two rows of type 7, so a repeated role for
            // the same user adds no row.
            Assert.Equal(2, Count("RM_FOLDERUSER WHERE IDFOLDER = @P0 AND IDFOLDERUSERTYPE = 7", lId));
            Assert.True(Folder(lId).IsUserFolderPastOwner(mAm));
            // The teammate shares the past owner's team group; the head does not.
            Assert.True(Folder(lId).IsUserInSameTeamWithFolderPastOwner(mMate));
            Assert.False(Folder(lId).IsUserInSameTeamWithFolderPastOwner(mHead));

            // A postponed folder handed over with revitalizing is in process again.
            isrFolder.PostponeFolder(Db, WfDb, lId, lAp, mMate, "mate", null);
            // The last argument, true, revitalizes while handing over, so the postponed folder is
            // in process again under the AM.
            isrFolder.ChangeCurrentOwner(Db, WfDb, lId, mAm, mAm, "am", true);
            Assert.Equal("INPROCESS", Folder(lId).StateCode);
            Assert.Equal(mAm, isrFolder.GetFolderOwner(Db, lId));
        }

        [Fact]
        public void AFolderMovesOnToAnOwnerOfTheNextStepAndBack()
        {
            long lAp, lId = NewFolder(out lAp);
            string lError;
            // Generates the steps after the first one, so a next step exists for the moves below.
            Folder(lId).GenerateNewSteps("ST/001/01", "NEXT", mAm);

            // An owner id of 0 is refused with ArgumentException before anything moves.
            Assert.Throws<ArgumentException>(() => Folder(lId).MoveOnNextStep(0, mAm, "am", out lError));
            // Level III may not own the LPAM step: nothing moves.
            Exception lRefused = Assert.Throws<Exception>(() => Folder(lId).MoveOnNextStep(mRisk, mAm, "am", out lError));
            Assert.Contains("nemá dostatečná oprávnění", lRefused.Message);
            Assert.Equal("ST/001/01", Active(lId));

            // The head may own the LPAM step, so the move succeeds and he becomes the folder's
            // owner.
            Assert.Equal(0, Folder(lId).MoveOnNextStep(mHead, mAm, "am", out lError));
            Assert.Equal("ST/001/02", Active(lId));
            Assert.Equal(mHead, isrFolder.GetFolderOwner(Db, lId));

            // Moving back returns the folder to the AM on the first step. The generated step after
            // it remains, so ExistFolderNextStep still holds.
            Assert.Equal(0, Folder(lId).MoveBackOnPreviousStep(mAm, mHead, "head"));
            Assert.Equal("ST/001/01", Active(lId));
            Assert.Equal(mAm, isrFolder.GetFolderOwner(Db, lId));
            Assert.True(isrFolder.ExistFolderNextStep(Db, WfDb, lId));

            // A jump over the LPAM step straight to the team head.
            Assert.Equal(0, AF.JumpToNextNextStep(Db, WfDb, lId, "ST/001/03", mHead, mAm, "am", "CZ", out lError));
            Assert.Equal("ST/001/03", Active(lId));
        }

        [Fact]
        public void AClosedFolderKeepsItsApprovedDocuments()
        {
            long lAp, lId = NewFolder(out lAp);

            // Closing without the last flag ends the active step (long.MinValue) but leaves the
            // folder's closing date at DateTime.MinValue.
            Assert.Equal(0, Folder(lId).CloseProcess(WfDb, mAm, "am"));
            Assert.Equal(long.MinValue, isrFolder.GetFolderActiveStep(Db, WfDb, lId));
            Assert.Equal(DateTime.MinValue, Folder(lId).DateClosed);

            long lSecond, lOther = NewFolder(out lSecond);
            // With true, the procedure closes as the main one and the closing date is set. Each of
            // its seven documents is written as approved for that procedure.
            Assert.Equal(0, Folder(lOther).CloseProcess(WfDb, mAm, "am", true));
            Assert.NotEqual(DateTime.MinValue, Folder(lOther).DateClosed);
            Assert.True(AF.IsMainApprovalProcedureClosed(Db, lSecond));
            Assert.Equal(7, Count("ID_APPROVEDDOCUMENT WHERE IDAPPROVALPROCEDURE = @P0", lSecond));
            // The approved document of a type is the folder's own document of that type.
            Assert.Equal(Doc(lOther), isrFolder.GetApprovedDocumentId(Db, lOther, lSecond, "C_OLI/001"));
        }

        [Fact]
        public void ActionsAndNextOwnersFollowTheStepsUserGroups()
        {
            long lAp, lId = NewFolder(out lAp);

            // On the first step the AM has a single allowed action, NEXT. The teammate has none,
            // although he shares the team.
            DataTable lActions = Folder(lId).GetUserAllowedActions(mAm);
            Assert.Equal("NEXT", Assert.Single(lActions.Select())["ACTIONCODE"]);
            Assert.Empty(Folder(lId).GetUserAllowedActions(mMate).Rows);

            Folder(lId).GenerateNewSteps("ST/001/01", "NEXT", mAm);
            // Next owners come from the groups allowed on the next step, so the head is listed and
            // the AM is not.
            DataTable lOwners = isrFolder.GetAllowedNextStepOwners(Db, WfDb, lId);
            Assert.Single(lOwners.Select("IDUSER = " + mHead));
            Assert.Empty(lOwners.Select("IDUSER = " + mAm));

            ToRisk(lId);
            // From the risk step the head is among the owners the folder may go back to.
            Assert.Single(isrFolder.GetAllowedPreviousStepOwners(Db, WfDb, lId).Select("IDUSER = " + mHead));
            Assert.True(AF.IsUserActionAllowed(Db, WfDb, lId, mRisk, "AGREE", "ST/001/04"));
            // NEXT on ST/001/04 is refused to the AM, who holds no group of that step.
            Assert.False(AF.IsUserActionAllowed(Db, WfDb, lId, mAm, "NEXT", "ST/001/04"));
            // Level III moves the folder on only with an approval authority chosen.
            Assert.True(AF.IsUserActionAllowed(Db, WfDb, lId, mRisk, "NEXT", "ST/001/04"));
            // Clearing the authority takes NEXT away from Level III.
            Folder(lId).IdApprovalAuthority = null;
            Assert.False(AF.IsUserActionAllowed(Db, WfDb, lId, mRisk, "NEXT", "ST/001/04"));
            // Refused actions stay in the full action list, with the reason appended in
            // parentheses to the action's name.
            Assert.EndsWith("(Nebyla určena schvalovací autorita)", Folder(lId).GetAllowedActions(mRisk).Select("ACTIONCODE = 'NEXT'")[0]["ACTIONNAME"].ToString());
            // The AM sees the risk step's actions marked as not his.
            DataRow lBack = Folder(lId).GetAllowedActions(mAm).Select("ACTIONCODE = 'BACK'")[0];
            Assert.EndsWith("(Uživatel nemá oprávnění akci provádět)", lBack["ACTIONNAME"].ToString());
        }

        [Fact]
        public void TheOwnerAndHisTeamEditAFolderInProcess()
        {
            long lAp, lId = NewFolder(out lAp);

            isrEssApprovalFolder lFolder = Folder(lId);
            // The owner and his team may edit the folder while it is in process; the head may not.
            Assert.True(lFolder.CanEditFolder(mAm));
            Assert.True(lFolder.CanEditFolder(mMate));
            Assert.False(lFolder.CanEditFolder(mHead));
            Assert.True(lFolder.CanEditFolderDocuments(mAm));
            Assert.True(lFolder.CanChangeApprovalAuthority(mAm));
            Assert.True(lFolder.CanCancelFolder(mMate));
            Assert.False(lFolder.CanCancelFolder(mHead));
            // Approving is refused on the first step and allowed only in the business
            // finalisation.
            Assert.False(lFolder.CanApproveFolder(mAm));

            // The business finalisation edits no documents, and its documents wait for approval.
            ToSales(lId);
            // Reloaded, because the steps and owner changed since the object above was made.
            lFolder = Folder(lId);
            Assert.True(lFolder.CanEditFolder(mAm));
            Assert.False(lFolder.CanEditFolderDocuments(mAm));
            Assert.True(lFolder.CanApproveFolder(mAm));
            // Escalation is possible here because ToRisk set the Level III authority.
            Assert.True(lFolder.CanEscalate());

            isrFolder.PostponeFolder(Db, WfDb, lId, lAp, mAm, "am", null);
            // Postponing takes the edit right away, even from the owner.
            Assert.False(Folder(lId).CanEditFolder(mAm));
        }

        [Fact]
        public void ApprovingAFolderPutsTheStepsDocumentsInTheirRequiredStates()
        {
            long lAp, lId = NewFolder(out lAp);
            ToSales(lId);

            isrEssApprovalFolder lFolder = Folder(lId);
            // Before approval the documents are not in their required states, and CLOSE carries
            // that reason in its name.
            Assert.False(lFolder.VerifyAllDocumentStates());
            Assert.Contains("(Dokumenty nejsou v požadovaném stavu)", lFolder.GetAllowedActions(mAm).Select("ACTIONCODE = 'CLOSE'")[0]["ACTIONNAME"].ToString());
            // ApproveFolder returns true and moves the step's documents into their required
            // states.
            Assert.True(lFolder.ApproveFolder(mAm, "am"));

            lFolder = Folder(lId);
            Assert.True(lFolder.VerifyAllDocumentStates());
            // The approval attributes document ends APPROVED and records the approving AM as the
            // user who processed it.
            DataRow lAttributes = lFolder.GetFolderDocuments(false).Select("TYPECODE = 'C_APPATR/001'")[0];
            Assert.Equal("APPROVED", lAttributes["STATECODE"]);
            Assert.Equal(mAm, Convert.ToInt64(lAttributes["IDUSERPROCESSEDBY"]));
            // Approved documents are no longer active; a clone takes them up again.
            Assert.Equal(5, lFolder.FolderActiveDocuments.Rows.Count);
        }

        [Fact]
        public void HandOversAndTheFinalApprovalSnapshotTheFolderDocuments()
        {
            long lAp, lId = NewFolder(out lAp);
            // Taken before any move, so the snapshots below can be compared with the original
            // limits document.
            long lLimits = Doc(lId);
            ToRisk(lId);

            // In the risk step the folder no longer counts as first in business. The
            // business-approved snapshot names the limits document, and no risk snapshot exists
            // yet.
            Assert.True(AF.IsFolderInRiscStep(Db, WfDb, lId));
            Assert.False(AF.IsFolderFirstInBusiness(Db, lId));
            Assert.Equal(lLimits, isrFolder.GetBussinesApprovedDocumentId(Db, lId, lAp, "C_OLI/001"));
            Assert.Equal(0, Count("ID_RISCAPPROVEDDOC WHERE IDAPPROVALPROCEDURE = @P0", lAp));

            // Level III sends the folder back to the team head step. This puts it in the sales
            // step and writes a risk snapshot of all seven documents.
            Assert.Equal(0, Folder(lId).MoveBackOnStep("ST/001/03", mRisk, "risk", mHead));
            Assert.True(AF.IsFolderInSalesStep(Db, WfDb, lId));
            Assert.Equal(7, Count("ID_RISCAPPROVEDDOC WHERE IDAPPROVALPROCEDURE = @P0", lAp));

            bool lApproved;
            // The document is traced to its procedure before and after final approval. Only
            // FinalApprovalOfProcedure turns the out flag to true.
            Assert.Equal(lAp, isrFolder.GetIdApprovalProcedureFromDocument(Db, lId, lLimits, out lApproved));
            Assert.False(lApproved);
            Folder(lId).FinalApprovalOfProcedure(mHead, "head");
            Assert.Equal(lAp, isrFolder.GetIdApprovalProcedureFromDocument(Db, lId, lLimits, out lApproved));
            Assert.True(lApproved);
            Assert.Equal(lLimits, isrFolder.GetApprovedDocumentId(Db, lId, lAp, "C_OLI/001"));
        }

        [Fact]
        public void ASubsequentProcedureRunsUnderTheMainOne()
        {
            long lAp, lId = NewFolder(out lAp);
            // The main procedure is closed first; the subsequent one is then created under it.
            Folder(lId).CloseProcess(WfDb, mAm, "am");

            // Creates the client talks with the teammate as owner of its first step. The fact
            // expects type 11109, the first procedure as its main one, and step ST/001/09/01 in
            // process.
            long lTalks = isrFolder.CreateSubsequentProcedure(Db, WfDb, lId, AF.SUBPROCESSCODE_CLIENT, mAm, "am", true, mMate);
            DataRow lProcedure = Procedure(lTalks);
            Assert.Equal(11109L, Convert.ToInt64(lProcedure["IDAPPROVALPROCEDURETYPE"]));
            Assert.Equal(lAp, Convert.ToInt64(lProcedure["IDMAINAPPROVALPROCEDURE"]));
            Assert.Equal("Projednání s klientem", lProcedure["NAME"]);
            Assert.Equal("ST/001/09/01", Active(lId));
            Assert.Equal(mMate, Convert.ToInt64(isrFolder.GetFolderSteps(Db, WfDb, lId, false).Select("STATECODE = 'INPROCESS'")[0]["IDOWNER"]));
            // Its rule brings the client's standpoint into the folder.
            Assert.NotEqual(long.MinValue, Doc(lId, "C_CSTA/001"));
            // The latest main procedure is still the first, so subsequent procedures do not count
            // as rounds.
            Assert.Equal(lAp, Folder(lId).LatestIdApprovalProcedure);

            // An escalation (under a Level III authority) is a subprocess of its own, made once.
            Assert.False(Folder(lId).CanEscalate());
            Folder(lId).IdApprovalAuthority = AUTHORITY_LEVEL3;
            Assert.True(Folder(lId).CanEscalate());
            long lEscalation = isrFolder.CreateSubsequentProcedure(Db, WfDb, lId, "PRTE/001/10", mAm, "am", false, null);
            Assert.Equal(11110L, Convert.ToInt64(Procedure(lEscalation)["IDAPPROVALPROCEDURETYPE"]));
            Assert.False(Folder(lId).CanEscalate());
        }

        [Fact]
        public void CloningRenewsTheApprovedDocumentsAndCopyingMakesANewFolder()
        {
            long lAp, lId = NewFolder(out lAp);
            // Approving in the business finalisation puts the attributes document in its approved
            // state before the folder is sent back.
            ToSales(lId);
            Folder(lId).ApproveFolder(mAm, "am");
            long lAttributes = Doc(lId, "C_APPATR/001");

            // The business finalisation edits no documents; sent back to the AM, the approved
            // documents are cloned for editing.
            Assert.False(Folder(lId).CanCloneFolder(mAm));
            Assert.Equal(0, Folder(lId).MoveBackOnStep("ST/001/01", mAm, "am", mAm));
            Assert.True(Folder(lId).CanCloneFolder(mAm));
            // The clone replaces the approved document: the old one is CANCELED and the new one is
            // INPROCESS under a new id.
            Folder(lId).CloneFolder(mAm, "am");
            long lClone = Doc(lId, "C_APPATR/001");
            Assert.NotEqual(lAttributes, lClone);
            Assert.Equal("CANCELED", isrDocument.GetDocumentState(Db, lAttributes));
            Assert.Equal("INPROCESS", isrDocument.GetDocumentState(Db, lClone));

            // The group is created before copying so the copy's group title can be checked.
            AF.CreateLMGroup(Db, "Skupina Alfa", "G1", "1", lId, lAp, "am");
            // The copy gets its own code and keeps the borrower and group title. It has six
            // documents, one fewer than the original seven.
            long lCopy = AF.CopyFolder(Db, WfDb, lId, "CZ");
            Assert.NotEqual(Folder(lId).Code, Folder(lCopy).Code);
            Assert.Equal(mPartner, isrFolder.GetFolderMainBorrower(Db, lCopy));
            Assert.Equal("Skupina Alfa", isrFolder.GetFolderGroupTitle(Db, lCopy));
            Assert.Equal(6, Folder(lCopy).GetFolderDocuments(false).Rows.Count);
        }

        [Fact]
        public void ANewRoundClonesTheDocumentsIntoANewMainProcedure()
        {
            long lAp, lId = NewFolder(out lAp);
            long lLimits = Doc(lId);
            // The forbearance set to Y on the old limit should not carry into the new round.
            Limit(lLimits, "IDFORBEARANCE", Lib.GetIdListByCode(Db, "FBR_YESNO", "FBR_Y", "CZ"));
            Folder(lId).CloseProcess(WfDb, mAm, "am", true);
            // The approval attributes name a NACE code that has expired since and maps to none.
            long lNace = NewId();
            Sql("INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE) VALUES (@P0, @P1)", lNace, "NACE" + lNace);
            // Valid from and to the same moment two days ago, so the list item has expired now.
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, VALIDFROM, VALIDTO) VALUES (@P0, @P0, '01.11', 'Pěstování obilovin', @P1, @P1)", lNace, DateTime.Now.AddDays(-2));
            // Property 29 of the approval attributes document points at the expired item.
            Sql("INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDDOCUMENT, NUMERICVALUE, VALIDFROM, VALIDTO) VALUES (@P0, 29, @P1, @P2, @P3, @P4)", NewId(), Doc(lId, "C_APPATR/001"), lNace, mFrom, Lib.sMaxDate);

            bool lLargeCorporate;
            // ReCreateProcedure fills this dictionary with alerts keyed by name, each holding its
            // values.
            Dictionary<string, object[]> lAlerts = new Dictionary<string, object[]>();
            // Starts a new main procedure for the same partner and type, cloning the documents of
            // the closed one.
            long lRound = AF.ReCreateProcedure(Db, WfDb, lId, mPartner, "PRTE/001", mAm, "am", lAlerts, out lLargeCorporate);
            // The expired item's name comes back as the only value of the NACE conversion alert,
            // and the attributes' industry group is left null.
            Assert.Equal("Pěstování obilovin", Assert.Single(lAlerts["ApprovalAttributes_Alert_NACEConvert_NA"]));
            Assert.Null(new isrApprovalAttributeDoc(Db, Doc(lId, "C_APPATR/001")).IdIndustryGroup);
            Assert.False(lLargeCorporate);
            // The new round is the latest main procedure, the first is both its predecessor and
            // the last closed one, and the flow restarts on ST/001/01.
            Assert.Equal(lRound, AF.GetLatestIdMainApprovalProcedure(Db, lId));
            Assert.Equal(lAp, AF.GetPreviousIdMainApprovalProcedure(Db, lId, lRound));
            Assert.Equal(lAp, AF.GetLastClosedIdMainApprovalProcedure(Db, lId));
            Assert.False(AF.IsFirstApprovalProcedure(Db, lId));
            Assert.Equal("ST/001/01", Active(lId));
            long lNewLimits = Doc(lId);
            // The new limits document records the old one as the document it was cloned from.
            Assert.Equal(lLimits, new isrDocument(Db, lNewLimits).IdDocumentClonedFrom);
            // The limits of the new round start with no forbearance.
            Assert.Equal(Lib.GetIdListByCode(Db, "FBR_YESNO", "FBR_N", "CZ"), Db.GetLongResult("SELECT CP.IDFORBEARANCE FROM ID_CORPLIMITPROPERTY CP JOIN RM_DOCUMENTITEM DI ON (DI.IDDOCUMENTITEM = CP.IDDOCUMENTITEM) WHERE DI.IDDOCUMENT = " + lNewLimits, null));
            // The approved snapshot of the first round still points at the old limits document.
            Assert.Equal(lLimits, isrFolder.GetApprovedDocumentId(Db, lId, lAp, "C_OLI/001"));
        }

        [Fact]
        public void TheFinalApprovalRecordsTheResolutionsAndTheTalksWithTheClientFollow()
        {
            long lAp, lId = NewFolder(out lAp);
            ToRisk(lId);

            // The risk approval flag is set on ST/001/04 before the steps are generated and the
            // procedure is approved and moved on.
            Folder(lId).AproveSalesRisk("ST/001/04", "Y");
            Folder(lId).GenerateNewSteps("ST/001/04", "NEXT", mRisk);
            // Records the approval, the risk approval, the name of the last step and the closing
            // user. The folder then moves to ST/001/SAL, and the authority is kept as that of the
            // last step.
            Folder(lId).AproveAndMoveNext(mAm, mRisk, "risk");
            DataRow lProcedure = Procedure(lAp);
            Assert.Equal("Y", lProcedure["APPROVED"]);
            Assert.Equal("Y", lProcedure["APPROVED_RISK"]);
            Assert.Equal("Vyjádření Level III", lProcedure["LASTSTEPNAME"]);
            Assert.Equal(mRisk, Convert.ToInt64(lProcedure["IDUSERCLOSEDBY"]));
            Assert.Equal("ST/001/SAL", Active(lId));
            Assert.Equal(AUTHORITY_LEVEL3, Convert.ToInt64(Folder(lId).IdApprovalAuthorityLastStep));
            Assert.True(AF.IsMainApprovalProcedureApproved(Db, lAp));

            // A refusal by sales makes the procedure not approved.
            Sql("UPDATE RM_APPROVALPROCEDURE SET APPROVED_SALES = 'N' WHERE IDAPPROVALPROCEDURE = @P0", lAp);
            Assert.False(Folder(lId).IsSalesApproved());
            // Agreeing after a sales refusal leaves the procedure not approved and starts exactly
            // one client talks procedure of type 11109.
            Folder(lId).Agree(mAm, mAm, "am");
            Assert.Equal("N", Procedure(lAp)["APPROVED"]);
            Assert.Equal("ST/001/09/01", Active(lId));
            Assert.Equal(1, Count("RM_APPROVALPROCEDURE WHERE IDFOLDER = @P0 AND IDAPPROVALPROCEDURETYPE = 11109", lId));
        }

        [Fact]
        public void TasksAreGeneratedForTheLimitsOfTheFolder()
        {
            long lAp, lId = NewFolder(out lAp);
            long lLimits = Doc(lId);
            // The forbearance is set to Y. Property 89 holds the ident that the unique counts look
            // up.
            long lLimit = Limit(lLimits, "IDFORBEARANCE", Lib.GetIdListByCode(Db, "FBR_YESNO", "FBR_Y", "CZ")), lIdent = NewId();
            Sql("INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDDOCUMENTITEM, NUMERICVALUE, VALIDFROM, VALIDTO) VALUES (@P0, 89, @P1, @P2, @P3, @P4)", NewId(), lLimit, lIdent, mFrom, Lib.sMaxDate);

            // Produces a GEM task for the listed limit and a forbearance task from the limits
            // document, plus a dealing task for the folder.
            AF.GenerateGemTask(Db, lLimits, mAm, "am", new List<long> { lLimit });
            AF.GenerateForbearanceTask(Db, lLimits, mAm, "am", lId, lAp);
            Folder(lId).GenerateDealingTask(mAm, "am");
            DataTable lTasks = Db.GetDataTable("SELECT TT.CODE, T.IDPARTNER, T.IDDOCUMENTITEM FROM RM_TASK T JOIN RM_TASKTYPE TT ON (TT.IDTASKTYPE = T.IDTASKTYPE) WHERE T.IDFOLDER = " + lId + " ORDER BY TT.CODE", null);
            // Ordered by code, so the GEM task is the third row.
            Assert.Equal(new object[] { "DEALING", "FBR", "GEM" }, Array.ConvertAll(lTasks.Select(), r => r["CODE"]));
            Assert.All(lTasks.Select(), r => Assert.Equal(mPartner, Convert.ToInt64(r["IDPARTNER"])));
            // Only the GEM task is bound to the limit item. All three tasks carry the partner.
            Assert.Equal(lLimit, Convert.ToInt64(lTasks.Rows[2]["IDDOCUMENTITEM"]));
            // The limit's tasks are counted by the limit and by its LIMIT_IDENT.
            Assert.Equal(new long[] { 1, 2 }, new[] { isrLimit.GetConnectedTaskCount(Db, lLimit, "GEM"), isrLimit.GetConnectedTaskCount(Db, lLimit, null) });
            Assert.Equal(new long[] { 1, 0 }, new[] { isrLimit.GetUniqConnectedTaskCount(Db, lIdent, "FBR"), isrLimit.GetUniqConnectedTaskCount(Db, lIdent, "NONE") });
        }

        [Fact]
        public void ALimitLeftUnchangedInARoundIsRecordedAsNoChange()
        {
            long lAp, lId = NewFolder(out lAp);
            long lLimit = Limit(Doc(lId), "LIMITNAME", "Kontokorent");
            // Marked unchanged, the limit needs no request type. It is recorded as no change, and
            // its gravity is set to 81023.
            isrLimit.SetLimitChanged(Db, lLimit, false);

            Assert.Null(Folder(lId).ExistsLimitsRequestType());
            Assert.True(isrLimit.IsRequestTypesNoChange(Db, lLimit));
            Assert.Equal(81023L, Db.GetLongResult("SELECT IDGRAVITY FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = " + lLimit, null));

            // A changed limit with no request type is named.
            long lChanged = Limit(Doc(lId), "LIMITNAME", "Úvěr");
            // A changed limit with no request type makes ExistsLimitsRequestType return that
            // limit's name.
            isrLimit.SetLimitChanged(Db, lChanged, true);
            Assert.Equal("Úvěr", Folder(lId).ExistsLimitsRequestType());
        }

        [Fact]
        public void TheEconomicGroupFollowsTheSubjectDirectory()
        {
            long lAp, lId = NewFolder(out lAp);
            // The group id is reduced below one billion. The leaver exists only as a partner, and
            // the newcomer only in the directory.
            long lGroup = NewId() % 1000000000, lLeaver = NewId();
            string lNewcomer = "SD" + NewId();
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE, CODE, NAME, IDENTNUMBER) VALUES (@P0, 1, @P1, 'Omega s.r.o.', '99')", lLeaver, "SD" + lLeaver);
            Sql("INSERT INTO SD_SUBJECT (IDSUBJECT, IDPARTNERTYPE, NAME, IDENT) VALUES (@P0, 1, 'Beta s.r.o.', '87654321')", lNewcomer);
            Sql("INSERT INTO SD_GROUP (IDGROUP, GROUPTYPE, CODE, NAME, VALIDFROM, VALIDTO) VALUES (@P0, 'GCC', 'G', 'Skupina Alfa', @P1, @P2)", lGroup, mFrom, Lib.sMaxDate);
            // In the directory the group holds the partner and the newcomer, not the leaver.
            foreach (string lSubject in new[] { "SD" + mPartner, lNewcomer })
                Sql("INSERT INTO SD_GROUPMEMBER (IDGROUP, IDSUBJECT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3)", lGroup, lSubject, mFrom, Lib.sMaxDate);

            // The group starts under an old name, with the directory group id passed as a string.
            long lLMGroup = AF.CreateLMGroup(Db, "Stará skupina", "G", lGroup.ToString(), lId, lAp, "am");
            RB.Isor.Common.Services.Partner lMember;
            // The partner is added as main and financed, and he comes back as a Partner with his
            // display name.
            AF.AddLMGroupMember(Db, lId, lLMGroup, "Alfa a.s.", "I", "PO", mPartner, "SD" + mPartner, true, true, false, mAm, "am", out lMember);
            Assert.Equal("Alfa a.s.", lMember.DisplayName);
            // The leaver is added as neither main nor financed.
            AF.AddLMGroupMember(Db, lId, lLMGroup, "Omega s.r.o.", "99", "PO", lLeaver, "SD" + lLeaver, false, false, false, mAm, "am", out lMember);

            DataTable lFinanced, lUnfinanced;
            string lError;
            // Actualizing reads the directory group. The partner stays financed, the newcomer is
            // listed as unfinanced, and the leaver drops out. The error text becomes the assertion
            // message.
            Assert.True(AF.ActualizeLMGroup(Db, lId, mAm, "am", out lFinanced, out lUnfinanced, out lError), lError);
            Assert.Equal(mPartner, Convert.ToInt64(Assert.Single(lFinanced.Select())["IDPARTNER"]));
            Assert.Equal("Beta s.r.o.", Assert.Single(lUnfinanced.Select())["PARTNERNAME"]);
            // The newcomer is now a member; the leaver is out of the group.
            Assert.Equal("Beta s.r.o.", Assert.Single(AF.GetAPUnFinancedPartnersFromGroup(Db, lId).Select())["PARTNERNAME"]);
            // The folder is renamed CORP followed by the directory group's name.
            Assert.Equal("CORP - Skupina Alfa", Folder(lId).Name);

            // A renamed directory group renames the procedure's group.
            Assert.False(isrFolder.VerifyFolderName(Db, lId, RB.Isor.Common.Services.SubjebelleTix.GetGroup(lGroup), "am"));
            Sql("UPDATE SD_GROUP SET NAME = 'Skupina Alfa Nova' WHERE IDGROUP = @P0", lGroup);
            Assert.True(isrFolder.VerifyFolderName(Db, lId, RB.Isor.Common.Services.SubjebelleTix.GetGroup(lGroup), "am"));
            Assert.Equal("Skupina Alfa Nova", AF.GetLMGroupName(Db, lId, lAp));
        }

        [Fact]
        public void FinancedPartnersAreNumberedAndKeepTheirClientInformation()
        {
            long lAp, lId = NewFolder(out lAp);
            long lOther = NewId();
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE, CODE, NAME, IDENTNUMBER) VALUES (@P0, 1, @P1, 'Aaron a.s.', '11')", lOther, "SD" + lOther);
            // The group is created with a null external id.
            long lLMGroup = AF.CreateLMGroup(Db, "Skupina", "G", null, lId, lAp, "am");
            RB.Isor.Common.Services.Partner lMember;
            AF.AddLMGroupMember(Db, lId, lLMGroup, "Alfa a.s.", "I", "PO", mPartner, "SD" + mPartner, true, true, false, mAm, "am", out lMember);
            // A member added as neither main nor financed gives back a null Partner. The count
            // stays at one after adding two members.
            AF.AddLMGroupMember(Db, lId, lLMGroup, "Aaron a.s.", "11", "PO", lOther, "SD" + lOther, false, false, false, mAm, "am", out lMember);
            Assert.Null(lMember);
            Assert.Equal(1, AF.GetLMGroupMembersCount(Db, lId, lAp));

            AF.EditLMGroupMemberFinanced(Db, lId, lOther, true, mAm, "am");
            DataTable lFinanced = AF.GetAPFinancedPartners(Db, lAp);
            // Financed partners are sorted by name and numbered #1, #2 in that order. The export
            // map is keyed by the partner id as a string.
            Assert.Equal(new object[] { "Aaron a.s.", "Alfa a.s." }, Array.ConvertAll(lFinanced.Select(), r => r["PARTNERNAME"]));
            Assert.Equal(new object[] { "#1", "#2" }, Array.ConvertAll(lFinanced.Select(), r => r["PARTNERNUM"]));
            Assert.Equal("#1", AF.GetPartnerNumsForExport(Db, lAp)[lOther.ToString()]);
            // Once financed, the second partner no longer counts among the group's unfinanced
            // partners.
            Assert.Empty(AF.GetAPUnFinancedPartnersFromGroup(Db, lId).Rows);
            // A partner who shares no limit nor track record leaves the financed ones.
            Assert.True(Folder(lId).RemovePartnerSubFolder(lOther, mAm, "am", DateTime.Now));
            Assert.Equal(1, AF.GetLMGroupMembersCount(Db, lId, lAp));
            AF.EditLMGroupMemberFinanced(Db, lId, lOther, true, mAm, "am");
            // Each financed partner has a review in the folder's next-review document.
            Assert.Equal(2, Count("RM_DOCUMENTITEM WHERE IDDOCUMENTITEMTYPE = 100301 AND IDDOCUMENT = @P0", Doc(lId, "C_NRD/001")));

            DataTable lInfos = AF.GetClientsInfos(Db, lId, lAp);
            // Saved twice to check that a second save updates the stored rows: the change of each
            // save survives, and only two rows exist, one per financed partner.
            lInfos.Rows[0]["WATCHLIST"] = "Y";
            AF.SaveClientsInfos(Db, lId, lAp, lInfos, "am");
            lInfos.Rows[0]["COLLATERAL"] = "Nemovitost";
            AF.SaveClientsInfos(Db, lId, lAp, lInfos, "am");
            DataRow lInfo = AF.GetClientsInfos(Db, lId, lAp).Rows[0];
            Assert.Equal("Nemovitost", lInfo["COLLATERAL"]);
            Assert.Equal("Y", lInfo["WATCHLIST"]);
            // The colour comes back as 0 when none was set.
            Assert.Equal(0L, Convert.ToInt64(lInfo["IDCOLOR"]));
            Assert.Equal(2, Count("RM_FOLDERCLIENTINFO WHERE IDMAINFOLDER = @P0", lId));
        }

        [Fact]
        public void TheProcedureShowsItsFactsAndTheHistoryOfItsSteps()
        {
            long lAp, lId = NewFolder(out lAp);
            ToRisk(lId);
            // Level III sends the folder back to the team head, who hands it to Level III again.
            // This leaves a canceled ST/001/04 closed by Level III.
            Assert.Equal(0, Folder(lId).MoveBackOnStep("ST/001/03", mRisk, "risk", mHead));
            string lError;
            Assert.Equal(0, Folder(lId).MoveOnNextStep(mRisk, mHead, "head", out lError));
            // A completed checklist comment on the procedure makes its CHECKLIST show Y.
            Sql("INSERT INTO ID_CHECKLISTCOMMENT (IDCHECKLISTCOMMENT, IDFOLDER, IDAPPROVALPROCEDURE, IDCHECKLISTGROUP, ISCOMPLETE) VALUES (@P0, @P1, @P2, 0, 1)", NewId(), lId, lAp);

            // The procedure's gravity is the strongest of its limits' that stand.
            long lLimits = Doc(lId);
            // Three limits share the document. The second is in state 4, and each limit's product
            // id equals its item id, so substitutes can be keyed by it.
            long[] lGravities = { 81022, 81021, 81023 }, lItems = { NewId(), NewId(), NewId() };
            for (int i = 0; i < lGravities.Length; i++)
            {
                long lLimit = lItems[i];
                Sql("INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENT, IDDOCUMENTITEMTYPE, IDDOCUMENTITEMSTATETYPE) VALUES (@P0, @P1, 100800, @P2)", lLimit, lLimits, i == 1 ? 4 : 1);
                Sql("INSERT INTO ID_CORPLIMITPROPERTY (IDDOCUMENTITEM, IDGRAVITY, IDPRODUCT) VALUES (@P0, @P1, @P0)", lLimit, lGravities[i]);
                // Only the withdrawn limit's product has a substitute: no limit is on old conditions.
                if (i == 1)
                    Sql("INSERT INTO ID_PRODUCTSUBST (IDPRODUCTOLD, IDPRODUCTNEW, IDPRODUCTSUBSTTYPE, VALIDFROM, VALIDTO) VALUES (@P0, 1, 1, @P1, @P2)", lLimit, mFrom, Lib.sMaxDate);
            }
            Assert.False(AF.ExistAnyLimitWithOldConditions(Db, lLimits));
            // A substitute for a standing limit's product puts that limit on old conditions.
            Sql("INSERT INTO ID_PRODUCTSUBST (IDPRODUCTOLD, IDPRODUCTNEW, IDPRODUCTSUBSTTYPE, VALIDFROM, VALIDTO) VALUES (@P0, 1, 1, @P1, @P2)", lItems[2], mFrom, Lib.sMaxDate);
            Assert.True(AF.ExistAnyLimitWithOldConditions(Db, lLimits));
            // Gravity is taken from the standing limits only, 81022 and 81023. The English list
            // shows the result as Minor change.
            AF.SetProcessGravity(Db, lId, lLimits);
            DataRow lRound = Assert.Single(AF.GetMainApprovalProcedures(Db, lId, "ENG").Select());
            Assert.Equal("Minor change", lRound["GRAVITY"]);
            // The single main procedure is listed with INDENT 1.
            Assert.Equal(1L, Convert.ToInt64(lRound["INDENT"]));
            Assert.Equal("Y", lRound["CHECKLIST"]);
            Assert.True(AF.ExistChecklistInProcedure(Db, lAp));

            DataTable lSteps = AF.GetFolderSteps(Db, WfDb, lId, lAp, true);
            DataRow lCanceled = lSteps.Select("STEPTEMPLATECODE = 'ST/001/04' AND STATECODE = 'CANCELED'")[0];
            Assert.Equal("Jan Riziko", lCanceled["CLOSEDBY"]);
            Assert.Equal("Jan Dvořák", lSteps.Select("STEPTEMPLATECODE = 'ST/001/03' AND STATECODE = 'CLOSED'")[0]["OWNERNAME"]);
            DateTime lClosedAt;
            // The last owner of ST/001/03 is the head. The out parameter gives the time that step
            // was closed.
            Assert.Equal(mHead, AF.GetLastStepOwnerID(Db, WfDb, lId, lAp, "ST/001/03", out lClosedAt));
            Assert.Equal(mAm, AF.GetLastFolderAM(Db, WfDb, lId));
            Assert.Equal(mHead, AF.GetLastFolderTeamHead(Db, WfDb, lId));
            Assert.Equal(mRisk, Convert.ToInt64(AF.GetLastFolderLevelIII(Db, WfDb, lId)));
            Assert.Equal(mHead, AF.GetLastSalesStepOwnerID(Db, WfDb, lId, lAp));
            // ST/001/04 is the last step the folder went back from.
            Assert.Equal("ST/001/04", AF.GetFolderLastBackStep(Db, WfDb, lId, lAp));
            Assert.Equal("SGTE/005", isrFolder.GetActiveStepGroupTemplateCode(Db, WfDb, lId));

            // An export of the procedure waits for its generator, seen by the requester's team.
            AF.SaveExportRequest(Db, lId, lAp, "UAF", "PDF", mMate);
            Assert.Equal("Čeká na generování", Assert.Single(AF.GetGeneratedExports(Db, lId, lAp, mAm).Select())["STATENAME"]);
            Assert.Empty(AF.GetGeneratedExports(Db, lId, lAp, mHead).Rows);
            // Not generated yet: the file is there by name, with no content.
            string lFileName, lFileType;
            // A request not yet generated gives empty content, and the file name and type come
            // back through the out parameters.
            Assert.Empty(AF.GetExportFileContent(Db, Convert.ToInt64(AF.GetGeneratedExports(Db, lId, lAp, mAm).Rows[0]["IDEXPORTUAF"]), out lFileName, out lFileType));

            // The closed steps before ST/001/04 come back in the order they were taken.
            List<StepInfo> lBack = AF.GetClosedStepsForActions(Db, WfDb, lId, false, "ST/001/04");
            Assert.Equal(new[] { "ST/001/01", "ST/001/02", "ST/001/03" }, lBack.ConvertAll(s => s.StepTemplateCode).ToArray());
            // From Level III under its own authority the way leads to the business finalisation.
            List<StepInfo> lNext = AF.GetNextSteps(Db, WfDb, lId, "CZ", "ST/001/04", "NEXT", AF.AUTHORITY_L3, null);
            Assert.Equal("ST/001/SAL", Assert.Single(lNext).StepTemplateCode);
        }

        [Fact]
        public void AReopenedFolderStartsANewRoundWithItsObsoleteProductsMoved()
        {
            long lAp, lId = NewFolder(out lAp);
            long lOld = NewId(), lNew = NewId();
            Sql("INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE) VALUES (@P0, @P1)", lOld, "P" + lOld);
            // OLD expired two days ago, while NEW is valid to the maximum date. The map links OLD
            // to NEW.
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, VALIDFROM, VALIDTO) VALUES (@P0, @P0, 'OLD', @P1, @P1), (@P2, @P0, 'NEW', @P1, @P3)", lOld, DateTime.Now.AddDays(-2), lNew, Lib.sMaxDate);
            Sql("INSERT INTO RM_LIST_MAP (IDLISTOLD, IDLISTNEW) VALUES (@P0, @P1)", lOld, lNew);
            Limit(Doc(lId), "IDPRODUCT", lOld);
            // Closing the procedure as main and then the folder leaves it CLOSED, and the teammate
            // may reopen it.
            Folder(lId).CloseProcess(WfDb, mAm, "am", true);
            isrFolder.SetFolderState(Db, lId, "CLOSED", mAm, "am", true);
            Folder(lId).IdApprovalAuthority = 81011;
            Assert.True(Folder(lId).CanReopenFolder(mMate));

            // One group row: the partner as main, financed and not out of the group.
            DataTable lGroup = new DataTable();
            foreach (string lColumn in new[] { "NAME", "IDENT", "TYPE", "IDPARTNER", "IDSD", "MAIN", "FINANCED", "OUTFROMGROUP" })
                lGroup.Columns.Add(lColumn);
            lGroup.Rows.Add("Alfa a.s.", "I", "PO", mPartner, "SD" + mPartner, "Y", "Y", "N");
            // The fact expects false from ReopenFolder. The folder is then in process again, owned
            // by the teammate, on ST/001/01, with a new main procedure.
            Assert.False(AF.ReopenFolder(Db, WfDb, lId, lGroup, "1", "G", "Skupina Alfa", mMate, "mate", "CZ", null));
            Assert.Equal("INPROCESS", Folder(lId).StateCode);
            Assert.Equal(mMate, isrFolder.GetFolderOwner(Db, lId));
            // The business SAM authority is cleared for a new one.
            Assert.Equal("", Convert.ToString(Folder(lId).IdApprovalAuthority));
            Assert.Equal("ST/001/01", Active(lId));
            long lRound = AF.GetLatestIdMainApprovalProcedure(Db, lId);
            Assert.NotEqual(lAp, lRound);
            Assert.Equal(1, AF.GetLMGroupMembersCount(Db, lId, lRound));
            // The new round's limit carries NEW, mapped from the expired OLD product.
            Assert.Equal(lNew, Db.GetLongResult("SELECT CP.IDPRODUCT FROM ID_CORPLIMITPROPERTY CP JOIN RM_DOCUMENTITEM DI ON (DI.IDDOCUMENTITEM = CP.IDDOCUMENTITEM) WHERE DI.IDDOCUMENT = " + Doc(lId), null));
        }

        [Fact]
        public void TheFinalApprovalWritesTheCollateralSheetToTheRegister()
        {
            // Card state O lets the final approval go through.
            long lLimit, lId = ToFinalApprovalWithCard("O", out lLimit);
            Folder(lId).AproveAndMoveNext(mAm, mRisk, "risk");
            // The card's new version links the limit, of its product, and its debtor with the partner's part of it.
            DataRow lLink = Db.GetDataTable("SELECT L.LIMITIDPRODUKTU, L.IDPARTNER, L.HRLCZK FROM KZ_ZAJISTENI Z JOIN KZ_LIMITDLUZNIK L ON L.IDZAJISTENI = Z.IDZAJISTENI WHERE Z.AKTUALNI = 'Y' AND Z.VERZE = 2 AND L.IDLIMITU = " + lLimit, null).Rows[0];
            // The current version 2 of the card links the limit with product 91041, the partner
            // and his 700000 share of the 800000 collateral.
            Assert.Equal(new[] { 91041m, mPartner, 700000m }, new[] { Convert.ToDecimal(lLink[0]), Convert.ToDecimal(lLink[1]), Convert.ToDecimal(lLink[2]) });

            // A card in a state other than O or A stops the approval and leaves the page a message.
            lId = ToFinalApprovalWithCard("Z", out lLimit);
            // With card state Z the call throws ObjectDisposedException after leaving the message
            // in the session. No debtor link is written for the limit.
            Assert.Throws<ObjectDisposedException>(() => Folder(lId).AproveAndMoveNext(mAm, mRisk, "risk"));
            Assert.Equal("Karty zajištění je nutné aktualizovat.", System.Web.HttpContext.Current.Session["FINALAPPROVALOFPROCEDURE_ERROR"]);
            Assert.Equal(0L, Db.GetLongResult("SELECT COUNT(*) FROM KZ_LIMITDLUZNIK WHERE IDLIMITU = " + lLimit, null));
        }

        /// <summary>A folder at the final approval whose overdraft limit has a collateral of a register card in the state.</summary>
        private long ToFinalApprovalWithCard(string aCardState, out long aLimit)
        {
            // Created directly rather than through NewFolder, so the procedure keeps the creation
            // time and flag written by Create.
            long lAp, lId = new isrEssApprovalFolder(Db, WfDb, "CZ").Create(mPartner, "PRTE/001", mAm, "am", out lAp);
            long lLimits = Doc(lId), lCard = NewId(), lColl = NewId();
            // A limit with product 91041 in the limits document.
            aLimit = Limit(lLimits, "IDPRODUCT", 91041);
            // A register card in the requested state, of collateral type 10201, valued at 800000.
            Sql("INSERT INTO KZ_ZAJISTENI (IDZAJISTENI, KODZAJISTENI, STAVZAJISTENIKOD, TYPZAJISTENI_KOD, NAZEV, NCVCZK) VALUES (@P0, @P0, @P1, '10201', 'Ručení jednatele', 800000)", lCard, aCardState);
            Sql("INSERT INTO ID_CORPLIMITCOLLATERAL (IDCORPLIMITCOLLATERAL, IDDOCUMENT, IDCOLLATERALTYPE, IDZAJISTENI, KODZAJISTENI, VALUE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 87003, @P2, @P2, 800000, @P3, @P4)", lColl, lLimits, lCard, mFrom, Lib.sMaxDate);
            // Ties the collateral to the limit, and the partner to 700000 of it.
            Sql("INSERT INTO ID_CORPLIMITCOLLATERALREL (IDCORPLIMITCOLLATERALREL, IDCORPLIMITCOLLATERAL, IDDOCUMENTITEM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lColl, aLimit, mFrom, Lib.sMaxDate);
            Sql("INSERT INTO ID_CORPLIMITCOLLPARTNERREL (IDCORPLIMITCOLLPARTNERREL, IDCORPLIMITCOLLATERAL, IDPARTNER, IDDOCUMENTITEM, VALUE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, 700000, @P4, @P5)", NewId(), lColl, mPartner, aLimit, mFrom, Lib.sMaxDate);
            // Brings the folder to the risk step, sets the risk approval and generates from
            // ST/001/04. The caller then only has to approve and move on.
            ToRisk(lId);
            Folder(lId).AproveSalesRisk("ST/001/04", "Y");
            Folder(lId).GenerateNewSteps("ST/001/04", "NEXT", mRisk);
            // The overview page fixes the currency mismatch valid now on the document.
            isrLimitOverView.GetCurrencyMismatchValueByEx(Db, lLimits);
            return lId;
        }

        [Fact]
        public void FinancedPartnersShowGravityAndRequestsAndDrawersTheirSiebelNumber()
        {
            long lAp, lId = NewFolder(out lAp);
            // A limit of gravity 81021 in the limits document.
            long lLimits = Doc(lId), lLimit = Limit(lLimits, "IDGRAVITY", 81021);
            RB.Isor.Common.Services.Partner lMember;
            // The partner is a main, financed member of a new group, so he is the single financed
            // partner.
            AF.AddLMGroupMember(Db, lId, AF.CreateLMGroup(Db, "Skupina", "G", null, lId, lAp, "am"), "Alfa a.s.", "I", "PO", mPartner, "SD" + mPartner, true, true, false, mAm, "am", out lMember);
            // Two request descriptions, listed in one field in the order the fact expects.
            foreach (long lRequest in new long[] { 123906, 123901 })
                Sql("INSERT INTO ID_REQUESTDESCRIPTION (IDREQUESTDESCRIPTION, IDDOCUMENTITEM, IDLIST, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lLimit, lRequest, mFrom, Lib.sMaxDate);
            Sql("INSERT INTO RM_PARTNERSIEBEL (IDPARTNER, SIEBELNUMBER, VALIDFROM, VALIDTO) VALUES (@P0, '1-ALFA', @P1, @P2)", mPartner, mFrom, Lib.sMaxDate);

            // With the limits document passed, the financed partner shows the gravity name and the
            // joined request descriptions. The significant drawer shows the partner number from
            // RM_PARTNERSIEBEL.
            DataRow lFinanced = Assert.Single(AF.GetAPFinancedPartners(Db, lAp, lLimits).Select());
            Assert.Equal("Zásadní", lFinanced["GRAVITY"]);
            Assert.Equal("Nový limit, Navýšení limitu", lFinanced["REQUESTDESCR"]);
            Assert.Equal("1-ALFA", Assert.Single(AF.GetSignificantDrawingPartners(Db, lAp).Select())["PARTYID"]);
        }
    }
}
