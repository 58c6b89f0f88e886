/*
 * Runs the partner and folder-document classes against a real database through the base class's
 * Db, WfDb, Sql and NewId members. Private helpers insert bare rows for partners, users and group
 * members, or call the folder page's create path, which hands back a folder together with its
 * partner and approval procedure. Most tests start from such a folder and look up one of its
 * documents by type code with isrFolder.GetFolderDocumentId. Each test saves through the class
 * under test, reads the result back through a fresh instance or plain SQL, and asserts on it.
 * Codes get a fresh NewId suffix so every row is distinct.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Linq;
using cz.belletix.db;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    /// <summary>Partners, the folder's review documents (approval attributes, next review,
    /// executive summary, track record) and standpoints, as the pages run them.</summary>
    public class PartnerReviewTests : HostTest
    {
        /// <summary>
        /// Computed once, when the class is first used, as one day before that moment. With
        /// Lib.sMaxDate as VALIDTO it makes inserted rows valid at the time of the test. The sector
        /// test uses sFrom.AddDays(-1)..sFrom to build a row that has already ended.
        /// </summary>
        private static readonly DateTime sFrom = DateTime.Now.AddDays(-1);

        private long Partner(long aType, object aType2, string aCode, string aName, string aFirstName, string aSurname, string aIc, string aRc)
        {
            long lId = NewId();
            // CREATEDAT is the current time, so every partner counts as created during the test.
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE, IDPARTNERTYPE2, CODE, NAME, FIRSTNAME1, SURNAME, IDENTNUMBER, IDENTIFICATIONNUMBER, CREATEDAT) VALUES (@P0, @P1, @P2, @P3, @P4, @P5, @P6, @P7, @P8, @P9)",
                lId, aType, aType2, aCode, aName, aFirstName, aSurname, aIc, aRc, DateTime.Now);
            return lId;
        }

        /// <summary>
        /// Inserts a user with only a first name and a surname. Later assertions expect the pages
        /// to show such users as "Surname FirstName".
        /// </summary>
        private long User(string aFirstName, string aSurname)
        {
            long lId = NewId();
            Sql("INSERT INTO RM_USER (IDUSER, FIRSTNAME, SURNAME) VALUES (@P0, @P1, @P2)", lId, aFirstName, aSurname);
            return lId;
        }

        /// <summary>A credit folder of a new partner as the folder page creates it; its first step
        /// gives it the next review, approval attribute, standpoint and track record documents.</summary>
        private long Folder(out long aIdPartner, out long aIdProcedure)
        {
            // The folder's partner is a type-1 company with a fixed name and IČ. Later tests
            // compare against that name in the client review list and in the track record's
            // partner list.
            aIdPartner = Partner(1, DBNull.Value, "SD" + NewId(), "Delta a.s.", null, null, "11223344", null);
            // Create receives the partner, a folder type code, a freshly inserted user, a login
            // and a language. It returns the folder id and passes the approval procedure out. The
            // documents that later tests fetch by code come from this step.
            long lFolder = new isrEssApprovalFolder(Db, WfDb, "CZ").Create(aIdPartner, "PRTE/001", User("Jan", "Novák"), "novak", out aIdProcedure);
            // A positive id is the only success check. The out values are trusted as they come
            // back.
            Assert.True(lFolder > 0);
            return lFolder;
        }

        /// <summary>A financed member of the group of the folder's procedure.</summary>
        private void Member(long aIdFolder, long aIdProcedure, long aIdPartner, string aMain)
        {
            // Finds the group already tied to the procedure. The next line reads long.MinValue as
            // no group found.
            long lGroup = Db.GetLongResult("SELECT MAX(IDLMGROUP) FROM ID_LMGROUP WHERE IDAPPROVALPROCEDURE = " + aIdProcedure, null);
            // The first call creates the group and assigns the new id to lGroup inside the
            // argument list, so later calls for the same procedure add to that one group. In the
            // track record test, the first call creates it with the main partner and the second
            // call finds it through MAX.
            if (lGroup == long.MinValue)
                Sql("INSERT INTO ID_LMGROUP (IDLMGROUP, GROUPNAME, IDFOLDER, IDAPPROVALPROCEDURE) VALUES (@P0, 'Skupina Delta', @P1, @P2)", lGroup = NewId(), aIdFolder, aIdProcedure);
            // Every member inserted here is financed ('Y') and not out of the group ('N'). aMain
            // gives the main-partner flag as 'Y' or 'N'.
            Sql("INSERT INTO ID_LMGROUPMEMBER (IDLMGROUPMEMBER, IDLMGROUP, IDPARTNER, MAINPARTNER, FINANCED, OUTFROMGROUP) VALUES (@P0, @P1, @P2, @P3, 'Y', 'N')", NewId(), lGroup, aIdPartner, aMain);
        }

        /// <summary>The shipped rating with the code.</summary>
        private long Rating(string aCode)
        {
            // Looks the rating up in all segments by its code. Tests compare rating ids through
            // this helper rather than through literal numbers.
            return RB.Isor.Common.Lists.Rating.GetRatingByCode(Db, RB.Isor.Common.Lists.RatingSegment.SegmentAll, aCode).Id;
        }

        /// <summary>
        /// Opens a second DBLib on the "ISR" connection string from the executable's configuration.
        /// Queries on it run outside Db's session, so they show what another session sees.
        /// </summary>
        private static DBLib OtherSession()
        {
            return new DBLib(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings["ISR"].ConnectionString);
        }

        /// <summary>
        /// A new partner saved with only a type, a code and a note gets a new id. Loading it
        /// derives the type code from type id 1. Saving it again updates the same row instead of
        /// inserting a new one.
        /// </summary>
        [Fact]
        public void PartnerIsSavedLoadedAndGetsItsStaff()
        {
            isrPartner lNew = new isrPartner(Db);
            lNew.IdPartnerType = 1;
            lNew.Code = "SD" + NewId();
            lNew.Note = "nový klient";
            // Save takes the acting user id and login. The returned id is the key the following
            // loads use.
            long lId = lNew.Save(1, "tester");
            Assert.True(lId > 0);

            isrPartner lLoaded = new isrPartner(Db, lId);
            // PartnerTypeCode is never set. It comes back as "PO", derived from IdPartnerType 1.
            Assert.Equal("PO", lLoaded.PartnerTypeCode);
            Assert.Equal("nový klient", lLoaded.Note);
            lLoaded.IdUserAM = 7;
            lLoaded.IdRegion = 9;
            // Saving an already loaded partner returns its existing id, which shows the update
            // path was taken.
            Assert.Equal(lId, lLoaded.Save(1, "tester"));
            isrPartner lAgain = new isrPartner(Db, lId);
            Assert.Equal(7, lAgain.IdUserAM);
            Assert.Equal(9, lAgain.IdRegion);
            // IdUserRM was never set and reads as long.MinValue, the value these classes use for
            // an empty id.
            Assert.Equal(long.MinValue, lAgain.IdUserRM);
        }

        /// <summary>
        /// The partner starts with no RM_PARTNEREX row. The first save that sets a staff member
        /// must create that row.
        /// </summary>
        [Fact]
        public void PartnerTakenOverWithoutExtensionGetsOneAndItsNestMovesOnce()
        {
            long lFirm = Partner(1, DBNull.Value, "SD" + NewId(), "Omega a.s.", null, null, "44556677", null);
            long lRm = User("Eva", "Malá");
            // Two bank relations: the partner still loads.
            Sql("INSERT INTO RM_PARTNERBANKREL (IDPARTNERBANKREL, IDPARTNER, IDPARTNERBANKRELTYPE) VALUES (@P0, @P1, 1)", NewId(), lFirm);
            // A second relation row of the same type makes a duplicate. Loading must still
            // succeed, as the next two lines check.
            Sql("INSERT INTO RM_PARTNERBANKREL (IDPARTNERBANKREL, IDPARTNER, IDPARTNERBANKRELTYPE) VALUES (@P0, @P1, 1)", NewId(), lFirm);
            isrPartner lPartner = new isrPartner(Db, lFirm);
            // The constructor has already loaded the partner. The explicit Load must still report
            // true for the same id.
            Assert.True(lPartner.Load(lFirm));
            lPartner.IdUserRM = lRm;
            // Inside the caller's transaction the caller's rollback undoes the whole save.
            Assert.True(Db.BeginTransaction());
            // The save returns the partner id even inside the open transaction.
            Assert.Equal(lFirm, lPartner.Save(1, "tester"));
            Db.RollbackTransaction();
            // The rollback left no extension row. The save's insert therefore joined the caller's
            // transaction instead of committing on its own.
            Assert.Equal(0L, Db.GetLongResult("SELECT COUNT(*) FROM RM_PARTNEREX WHERE IDPARTNER = " + lFirm, null));
            // The same save outside any transaction now creates the extension row for real.
            Assert.Equal(lFirm, lPartner.Save(1, "tester"));
            var lSubjects = new System.Collections.Generic.List<RB.Isor.Common.Services.Partner> { RB.Isor.Common.Services.SubjectDirectory.GetPartnerByIdPartner(Db, lFirm, "tester") };
            // Takes a list of directory subjects and returns one PartnerEx for each. Index 0
            // belongs to the single subject passed in.
            PartnerEx lEx = isrPartner.AppendPartnerNestInfos(Db, lSubjects, "CZ")[0];
            Assert.Equal("Malá Eva", lEx.UserRM);
            // Only the RM was set. The AM read back from a fresh load stays long.MinValue.
            Assert.Equal(long.MinValue, new isrPartner(Db, lFirm).IdUserAM);

            // Saving the nest it has already opens no transaction that outlives the call.
            long lNest = NewId(), lNest2 = NewId();
            // Both nests are valid from sFrom to the maximum date, so either one can be saved as
            // current.
            Sql("INSERT INTO ID_NEST (IDNEST, NAME, VALIDFROM, VALIDTO) VALUES (@P0, 'Hnízdo A', @P1, @P2)", lNest, sFrom, Lib.sMaxDate);
            Sql("INSERT INTO ID_NEST (IDNEST, NAME, VALIDFROM, VALIDTO) VALUES (@P0, 'Hnízdo B', @P1, @P2)", lNest2, sFrom, Lib.sMaxDate);
            DateTime lEnded = DateTime.Today.AddDays(-7);
            // The partner once belonged to nest B, from fourteen days ago to seven days ago. That
            // row has already ended.
            Sql("INSERT INTO ID_NESTPARTNER (IDNESTPARTNER, IDNEST, IDPARTNER, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lNest2, lFirm, lEnded.AddDays(-7), lEnded);
            lPartner.SavePartnerNest(lNest, "tester");
            // The second save of the same nest is a duplicate. It must leave the open membership
            // as it is.
            lPartner.SavePartnerNest(lNest, "tester");
            // Moving to nest B closes the open nest A row and opens a new B row. The ended B row
            // is left as it was.
            lPartner.SavePartnerNest(lNest2, "tester");
            // The smallest VALIDTO for the partner is still lEnded. So the older row was not
            // rewritten, and the nest A row was closed later than that date.
            Assert.Equal(lEnded, Db.GetDataTable("SELECT MIN(VALIDTO) FROM ID_NESTPARTNER WHERE IDPARTNER = " + lFirm, null).Rows[0][0]);
            // A nest that is not stored fails, and the caller's transaction stays the caller's.
            Assert.True(Db.BeginTransaction());
            // A random id names no stored nest, so the save throws.
            Assert.ThrowsAny<Exception>(() => lPartner.SavePartnerNest(NewId(), "tester"));
            // The failure did not commit or roll back the caller's transaction. The transaction is
            // still open after the exception.
            Assert.True(Db.IsTransactionOpen);
            Db.RollbackTransaction();
            long lIdNest;
            // Gives the current nest's name and passes its id out.
            Assert.Equal("Hnízdo B", lPartner.GetNestName(out lIdNest));
            // The report shows the partner once, in its current nest.
            Assert.Equal(new object[] { "Hnízdo B" }, isrPartner.PartnerReport(Db, "CZ").Select("IDPARTNER = " + lFirm).Select(r => r["NEST"]));
            using (DBLib lOther = OtherSession())
                Assert.Equal(lNest2, lOther.GetLongResult("SELECT IDNEST FROM ID_NESTPARTNER WHERE SYSDATE BETWEEN VALIDFROM AND VALIDTO AND IDPARTNER = " + lFirm, null));
        }

        [Fact]
        public void PartnerContactIsPreferredPerType()
        {
            long lFirm = Partner(1, DBNull.Value, "SD" + NewId(), "Omega a.s.", null, null, "44556677", null);
            // One insert shared by three contacts: the partner, the contact type id, the contact
            // kind, the value, the preferred flag, then the validity range.
            string lSql = "INSERT INTO RM_PARTNERCONTACT (IDPARTNERCONTACT, IDPARTNER, IDPARTNERCONTACTTYPE, SD_CONTACTTYPE, VALUE, PREFFERED_ISOR, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4, @P5, @P6, @P7)";
            // Type 1 holds two contacts. The work phone is preferred at first.
            Sql(lSql, NewId(), lFirm, 1, "PHONE_WORK", "111", "Y", sFrom, Lib.sMaxDate);
            Sql(lSql, NewId(), lFirm, 1, "PHONE_MOBILE", "222", "N", sFrom, Lib.sMaxDate);
            // Type 2 holds one preferred contact. Changing type 1 must not touch it.
            Sql(lSql, NewId(), lFirm, 2, "EMAIL_WORK", "a@b.cz", "Y", sFrom, Lib.sMaxDate);
            // Makes the mobile phone the preferred contact of type 1. Only one contact per type
            // stays flagged.
            new isrPartner(Db, lFirm).SavePrefferedContact(1, "PHONE_MOBILE", "tester");
            DataTable lPreferred = Db.GetDataTable("SELECT VALUE FROM RM_PARTNERCONTACT WHERE PREFFERED_ISOR = 'Y' AND IDPARTNER = " + lFirm + " ORDER BY VALUE", null);
            Assert.Equal(new object[] { "222", "a@b.cz" }, lPreferred.Rows.Cast<DataRow>().Select(r => r[0]));
            // Reads the partner type list and the legal forms of type 5 from the shipped reference
            // data.
            Assert.Equal(5, isrPartner.GetPartnerTypes(Db).Rows.Count);
            Assert.Equal("Osoba samostatně výdělečně činná", isrPartner.GetLegalForms(Db, 5).Rows[0]["NAME"]);
        }

        [Fact]
        public void PartnersAreNamedAndFoundByNameAndIdentification()
        {
            string lSd = "SD" + NewId();
            // The company's name is stored in the SURNAME column as well. The name search at the
            // end relies on this.
            long lFirm = Partner(1, DBNull.Value, lSd, "Xaver Strojírny a.s.", null, "Xaver Strojírny a.s.", "00123456", null);
            // The person has no code, a surname and first name, and an RČ that starts with two
            // zeros.
            long lPerson = Partner(2, DBNull.Value, null, null, "Zdeněk", "Xaverský", null, "0051011234");
            // A type-4 partner with second type 1. The two lines that read it expect its
            // identification and name back unchanged.
            long lDelicate = Partner(4, 1, "SD" + NewId(), "Citlivá s.r.o.", null, null, "998877", null);
            // A company is shown as the name followed by "(IČ:number)".
            Assert.Equal("Xaver Strojírny a.s. (IČ:00123456)", isrPartner.GetPartnerNameWithIdentification(Db, lFirm));
            // A person is shown as "Surname FirstName" followed by "(RČ:number)".
            Assert.Equal("Xaverský Zdeněk (RČ:0051011234)", isrPartner.GetPartnerNameWithIdentification(Db, lPerson));
            Assert.Equal("998877", isrPartner.GetPartnerIdentification(Db, lDelicate));
            Assert.Equal("Citlivá s.r.o.", isrPartner.GetPartnerName(Db, lDelicate));
            // GetMappedPartner finds the partner through its code.
            Assert.Equal(lFirm, isrPartner.GetMappedPartner(Db, lSd));
            // "123456" finds the company whose IČ is "00123456", so the ident-number search
            // ignores leading zeros.
            Assert.Equal(lFirm, isrPartner.FindPartnerByIdentNumber(Db, "123456"));
            Assert.Equal(lFirm, isrPartner.FindUnmappedPartnerByIdentNumber(Db, "123456", 1));
            // The same kind of search with type 1 does not find the type-4 partner whose IČ is
            // exactly "998877". The result is long.MinValue.
            Assert.Equal(long.MinValue, isrPartner.FindUnmappedPartnerByIdentNumber(Db, "998877", 1));
            // A birth number may start with a zero.
            Assert.Equal(lPerson, isrPartner.FindUnmappedPartnerByIdentNumber(Db, "0051011234", 2));
            // The person's full birth number, zeros included, is found in the partner table.
            Assert.True(isrPartner.CheckPartnerInISR("0051011234", Db));
            // A search by the full IČ returns exactly one row.
            Assert.Single(isrPartner.FindPartnersByIdent(Db, "00123456").Rows.Cast<DataRow>());
            // The search by a person's name leaves out the company whose surname column holds its name.
            DataTable lFound = isrPartner.findPartnersByName(Db, "xav");
            // The lower-case "xav" matches both partners, so the match ignores case. The company
            // appears once, after the person.
            Assert.Equal(new[] { lPerson, lFirm }, lFound.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["IDPARTNER"])));
        }

        [Fact]
        public void PartnerGroupComesFromTheDirectory()
        {
            string lSd = "SD" + NewId(), lSd2 = "SD" + NewId();
            long lFirm = Partner(1, DBNull.Value, lSd, "Kappa a.s.", null, null, "778899", null);
            long lDelicate = Partner(4, 1, lSd2, "Citlivá s.r.o.", null, null, "998877", null);
            // The group id is cut to at most nine digits.
            long lGroup = NewId() % 1000000000;
            // A directory group of type GCC, valid from sFrom to the maximum date.
            Sql("INSERT INTO SD_GROUP (IDGROUP, GROUPTYPE, CODE, NAME, VALIDFROM, VALIDTO) VALUES (@P0, 'GCC', 'G1', 'Skupina Kappa', @P1, @P2)", lGroup, sFrom, Lib.sMaxDate);
            // Members are linked through the partners' codes, not through their ids.
            foreach (string lMember in new[] { lSd, lSd2 })
                Sql("INSERT INTO SD_GROUPMEMBER (IDGROUP, IDSUBJECT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3)", lGroup, lMember, sFrom, Lib.sMaxDate);
            Assert.Equal("Skupina Kappa", new isrPartner(Db, lFirm).GCC_Name);
            // The type-4 partner with second type 1 is a member too, yet its GCC_Name comes back
            // as an empty string.
            Assert.Equal("", new isrPartner(Db, lDelicate).GCC_Name);
            DataTable lReport = isrPartner.PartnerReport(Db, "CZ");
            // The report carries the group name in its GCC column for a member partner.
            Assert.Equal("Skupina Kappa", lReport.Select("IDPARTNER = " + lFirm)[0]["GCC"]);
            Assert.Equal("Kappa a.s.", lReport.Select("IDPARTNER = " + lFirm)[0]["PARTNERNAME"]);
        }

        [Fact]
        public void TheRatingFolderGivesThePartnersValidRating()
        {
            long lPartner = Partner(1, DBNull.Value, "SD" + NewId(), "Sigma a.s.", null, null, "665544", null);
            // The rating application's folder of the partner with its rating document.
            long lFolder = NewId(), lDoc = NewId(), lItem = NewId();
            // A folder of type 4 in state 3. Its code is "RF/" followed by its id.
            Sql("INSERT INTO RM_FOLDER (IDFOLDER, IDFOLDERTYPE, IDFOLDERSTATETYPE, CODE) VALUES (@P0, 4, 3, @P1)", lFolder, "RF/" + lFolder);
            // The folder's extension marks the rating as valid throughout the same validity range.
            Sql("INSERT INTO RM_FOLDEREX (IDFOLDER, RATINGISVALID, VALIDFROM, VALIDTO) VALUES (@P0, 'Y', @P1, @P2)", lFolder, sFrom, Lib.sMaxDate);
            Sql("INSERT INTO RM_PARTNERFOLDER (IDFOLDER, IDPARTNER, IDPARTNERFOLDERTYPE) VALUES (@P0, @P1, 1)", lFolder, lPartner);
            // The document type is resolved by code inside the INSERT. If no type has that code,
            // no document row is inserted and the later lookups find nothing.
            Sql("INSERT INTO RM_DOCUMENT (IDDOCUMENT, IDDOCUMENTTYPE, IDDOCUMENTSTATETYPE, IDPARTNER) SELECT @P0, IDDOCUMENTTYPE, 5, @P1 FROM RM_DOCUMENTTYPE WHERE CODE = 'RARI/001'", lDoc, lPartner);
            Sql("INSERT INTO RM_DOCINFOLDER (IDDOCINFOLDER, IDFOLDER, IDDOCUMENT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lFolder, lDoc, sFrom, Lib.sMaxDate);
            Sql("INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENT, IDDOCUMENTITEMSTATETYPE, CREATEDAT) VALUES (@P0, @P1, 1, @P2)", lItem, lDoc, sFrom);
            // The item's extension stores the segment only as the text 'Corporate', with the
            // customer rating whose code is "2".
            Sql("INSERT INTO RM_DOCUMENTITEMEX (IDDOCUMENTITEM, IDPARTNER, CORPSME, IDRATINGCUST, RATINGREV_IDCNB) VALUES (@P0, @P1, 'Corporate', @P2, @P3)",
                lItem, lPartner, Rating("2"), Lib.GetIdListByCode(Db, "C_NRD_CNB", "STD", "CZ"));

            // Single requires exactly one valid rating row for the partner.
            DataRow lValid = isrPartner.GetPartnerValidRatingRI(Db, lPartner).Rows.Cast<DataRow>().Single();
            // The stored text 'Corporate' comes back as the CORP segment id. Both ids go through
            // Convert.ToInt64 so the numeric types match.
            Assert.Equal(new object[] { RB.Isor.Common.Lists.RatingType.GetIdByCodeSafe(Db, "CORP"), Rating("2") }, new object[] { Convert.ToInt64(lValid["IDRATINGSEGMENT"]), Convert.ToInt64(lValid["IDRATINGCUST"]) });
            // Reading by the segment text at the current time yields the rating named "2".
            Assert.Equal(new object[] { "2" }, isrPartner.GetPartnerRating(Db, lPartner, "Corporate", DateTime.Now).Rows.Cast<DataRow>().Select(r => r["NAME"]));
        }

        [Fact]
        public void ApprovalAttributesAreSavedAndLoaded()
        {
            long lPartner, lProcedure;
            // The approval attribute document created with the folder, found by its type code.
            long lFolder = Folder(out lPartner, out lProcedure), lIdDoc = isrFolder.GetFolderDocumentId(Db, lFolder, false, "C_APPATR/001");
            // The group page fills them from the directory: a GAMS client whose PAM is in RBCZ.
            Sql("INSERT INTO SD_SUBJECT (IDSUBJECT, GAMSCLIENT, PAMRBCZ, PAM, GICS) SELECT CODE, 1, 1, 'Jan Novák', '999999' FROM RM_PARTNER WHERE IDPARTNER = @P0", lPartner);
            // Fills the document from a list holding the one directory partner, acting as user 1.
            isrEssApprovalFolder.FillApprovalAttributes(Db, lFolder, new System.Collections.Generic.List<RB.Isor.Common.Services.Partner> { RB.Isor.Common.Services.SubjectDirectory.GetPartnerByIdPartner(Db, lPartner, "tester") }, 1, "tester");
            isrApprovalAttributeDoc lDoc = new isrApprovalAttributeDoc(Db, lIdDoc);
            Assert.True(lDoc.IsLoaded);
            // The directory's numeric 1 values come back as "Y", and the PAM name is copied as it
            // is.
            Assert.Equal(new object[] { "Y", "Y", "Jan Novák" }, new object[] { lDoc.GAMSClient, lDoc.PAMinRBCZ, lDoc.PAM });
            // The PAM unit is set to the list entry that matches the directory flag.
            Assert.Equal(Lib.GetIdListByCode(Db, isrApprovalAttributeDoc.PAMUNIT_LISTGROUPCODE, "RBCZ", "CZ"), Convert.ToInt64(lDoc.IdPAMUnit));
            lDoc.IdSector = 5;
            lDoc.IdIndustryGroup = 15;
            lDoc.IdNaceCode = 77;
            lDoc.SyndicatedWith = "Banka X";
            lDoc.LoanToOfficer = "Y";
            lDoc.ExternalCommitment = 12.5m;
            lDoc.ChangeRBCZ = -3.25m;
            lDoc.NextReviewDate = DateTime.Today.AddMonths(6);
            lDoc.ReviewAut = true;
            // 5000 characters, to check that a long text survives the save.
            lDoc.OwnershipShareholders = new string('o', 5000);
            // Saving a loaded document returns its existing id.
            Assert.Equal(lIdDoc, lDoc.Save(1, "tester"));

            isrApprovalAttributeDoc lLoaded = new isrApprovalAttributeDoc(Db, lIdDoc);
            Assert.Equal(5L, Convert.ToInt64(lLoaded.IdSector));
            Assert.Equal("Banka X", lLoaded.SyndicatedWith);
            Assert.Equal("Y", lLoaded.LoanToOfficer);
            Assert.Equal(12.5m, Convert.ToDecimal(lLoaded.ExternalCommitment));
            Assert.Equal(-3.25m, lLoaded.ChangeRBCZ);
            Assert.True(lLoaded.ReviewAut);
            // FinInGroup was never set and loads as false.
            Assert.False(lLoaded.FinInGroup);
            Assert.Equal(5000, lLoaded.OwnershipShareholders.ToString().Length);
            Assert.Equal(77L, Convert.ToInt64(lLoaded.IdNaceCode));
            // Setting a NACE code id makes NewNaceCode true after the reload.
            Assert.True(lLoaded.NewNaceCode);
            // The next review date, six months ahead, has not passed.
            Assert.True(isrApprovalAttributeDoc.CheckNextReviewDate(Db, lIdDoc));
            Assert.True(isrApprovalAttributeDoc.CheckNextReviewDateWithOffset(Db, lIdDoc, 5));
            // With the date six months ahead, the check passes with an offset of 5 and fails with
            // an offset of 7. The offset is therefore counted in a unit where 5 falls before six
            // months and 7 after.
            Assert.False(isrApprovalAttributeDoc.CheckNextReviewDateWithOffset(Db, lIdDoc, 7));
            lLoaded.NextReviewDate = DateTime.Today.AddDays(-1);
            lLoaded.Save(1, "tester");
            // A date of yesterday has passed, so the check fails.
            Assert.False(isrApprovalAttributeDoc.CheckNextReviewDate(Db, lIdDoc));
            // An id with no document gives false.
            Assert.False(isrApprovalAttributeDoc.CheckNextReviewDate(Db, -1));
        }

        [Fact]
        public void SectorsListTheirIndustriesAndNaceGroups()
        {
            // The page offers the sectors, then the chosen sector's industries, then their NACE groups.
            DataRow lSector = Lib.GetCachedList(Db, isrApprovalAttributeDoc.SECTOR_LISTGROUPCODE, "ENG").Select("CODE = 'SEC_IND'").Single();
            Assert.Equal("Industry", lSector["NAME"]);
            // A link that has ended is left out.
            Sql("INSERT INTO ID_SECTORINDUSTRY (IDSECTORINDUSTRY, IDSECTOR, IDINDUSTRY, IDNACE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, NULL, @P3, @P4)",
                NewId(), lSector["IDLIST"], Lib.GetIdListByCode(Db, isrApprovalAttributeDoc.INDUSTRY_LISTGROUPCODE, "IND_CONS", "CZ"), sFrom.AddDays(-1), sFrom);
            // The added link ends at sFrom, before the test runs, so its industry is left out.
            // Only the two still-valid industries are listed, named in English.
            DataTable lIndustries = isrApprovalAttributeDoc.GetSectorIndustries(Db, lSector["IDLIST"], "ENG");
            Assert.Equal(new object[] { "Chemistry", "Engineering" }, lIndustries.Rows.Cast<DataRow>().Select(r => r["NAME"]));
            // For the second listed industry, the Czech list holds exactly one NACE group under
            // that sector.
            Assert.Equal(new object[] { "Výroba strojů a zařízení" }, isrApprovalAttributeDoc.GetSectorIndustryNaces(Db, lSector["IDLIST"], lIndustries.Rows[1]["IDLIST"], "CZ").Rows.Cast<DataRow>().Select(r => r["NAME"]));
            // An empty industry id gives null, not an empty table.
            Assert.Null(isrApprovalAttributeDoc.GetSectorIndustryNaces(Db, lSector["IDLIST"], "", "CZ"));
        }

        [Fact]
        public void NextReviewIsSavedAndLoaded()
        {
            long lPartner, lProcedure;
            // The next review document created with a new folder.
            long lIdDoc = isrFolder.GetFolderDocumentId(Db, Folder(out lPartner, out lProcedure), false, "C_NRD/001");

            isrNextReviewDoc lDoc = new isrNextReviewDoc(Db, lIdDoc, "CZ");
            lDoc.RatingType = "CORP";
            // The customer rating is set as the id of code "3". After the reload, RatingCustomer
            // reads back as the code "3".
            lDoc.IdRatingCustomer = Rating("3");
            lDoc.IdReviewFrequency = 2;
            lDoc.IdCRS = Lib.GetIdListByCode(Db, "C_NRD_CRS", "CRSTAT_WORK", "CZ");
            lDoc.IdCNB = Lib.GetIdListByCode(Db, "C_NRD_CNB", "SLED", "CZ");
            lDoc.ManuallyModified = true;
            Assert.Equal(lIdDoc, lDoc.Save(1, "tester"));
            // Reloaded in English. The CRS and CNB ids do not depend on language, but their texts
            // come back in English.
            isrNextReviewDoc lLoaded = new isrNextReviewDoc(Db, lIdDoc, "ENG");
            Assert.Equal("3", lLoaded.RatingCustomer);
            Assert.Equal("CORP", lLoaded.RatingType);
            Assert.Equal(2, lLoaded.IdReviewFrequency);
            Assert.True(lLoaded.ManuallyModified);
            Assert.Equal(new[] { "Workout", "Watch" }, new[] { lLoaded.CRS, lLoaded.CNB });
            // No collateral rating was set, so the id reads as long.MinValue.
            Assert.Equal(long.MinValue, lLoaded.IdRatingCollateral);
        }

        [Fact]
        public void ClientReviewsAreKeptCheckedAndRated()
        {
            long lPartner, lProcedure;
            long lFolder = Folder(out lPartner, out lProcedure);
            long lIdDoc = isrFolder.GetFolderDocumentId(Db, lFolder, false, "C_NRD/001");
            // The directory rates the client 3 in the corporate model; the group page adds it as
            // financed, which takes the rating over into its review.
            Sql("INSERT INTO SD_SUBJECT (IDSUBJECT, RATING, RATINGMODEL, CRS) SELECT CODE, '3', 'CORP', 'CRSTAT_GOOD' FROM RM_PARTNER WHERE IDPARTNER = @P0", lPartner);
            RB.Isor.Common.Services.Partner lFromDirectory;
            // CreateLMGroup returns the new group id, which is passed straight to
            // AddLMGroupMember. The directory partner it resolves is passed out.
            isrEssApprovalFolder.AddLMGroupMember(Db, lFolder, isrEssApprovalFolder.CreateLMGroup(Db, "Skupina Delta", "G", null, lFolder, lProcedure, "tester"),
                "Delta a.s.", "11223344", "PO", lPartner, null, true, true, false, 1, "tester", out lFromDirectory);
            long lSegment = Convert.ToInt64(RB.Isor.Common.Lists.RatingType.GetIdByCodeSafe(Db, "CORP")), lRating = Rating("3");
            // The display is the segment name followed by the rating code.
            Assert.Equal("Corporate 3", isrNextReviewDoc.GetPartnerRatingDisplay(Db, lIdDoc, lPartner));
            // The review lacks the monitoring frequency until the page adds it with the rest; the
            // values the page leaves empty keep what is stored.
            Assert.False(isrNextReviewDoc.CheckClientReviews(Db, lProcedure, lFolder));
            long lCrs = Lib.GetIdListByCode(Db, "C_NRD_CRS", "CRSTAT_GOOD", "CZ");
            // The positional values include a working-capital figure of 1.256, "NULL" for the
            // second question, monitoring frequency 3, and "za rok" as the last argument. The CRS
            // is passed as null, so the value taken over from the directory stays.
            isrNextReviewDoc.SaveClientReview(Db, lIdDoc, lPartner, null, null, "2026-01-31", 1.256, null, null, Lib.GetIdListByCode(Db, "C_NRD_CNB", "STD", "CZ"), 3, "A", "NULL", null, "pozn", 1, "tester", false, "za rok");
            Assert.True(isrNextReviewDoc.CheckClientReviews(Db, lProcedure, lFolder));
            DataRow lReview = isrNextReviewDoc.GetClientReview(Db, lIdDoc, lPartner, "CZ");
            Assert.Equal("Corporate", lReview["RATINGSEGMENT"]);
            // 1.256 comes back as 1.25. Ordinary rounding would give 1.26, so the figure is cut to
            // two decimals.
            Assert.Equal(1.25m, Convert.ToDecimal(lReview["RATINGREV_WCV"]));
            Assert.Equal("Standard", lReview["CRS"]);
            Assert.Equal("A", lReview["QUESTION1"]);
            // The string "NULL" clears the column.
            Assert.Equal(DBNull.Value, lReview["QUESTION2"]);
            DataRow lRow = isrNextReviewDoc.GetClientReviews(Db, lIdDoc, lProcedure, "CZ").Rows[0];
            Assert.Equal("Delta a.s.", lRow["PARTNER"]);
            // The text passed as the last argument of SaveClientReview comes back in REVIEW_DATE.
            Assert.Equal("za rok", lRow["REVIEW_DATE"]);
            // The CRS code taken from the directory is still stored, since the page passed null
            // for it.
            Assert.Equal(lCrs, isrNextReviewDoc.GetClientCRS(Db, lIdDoc, lProcedure, lPartner));

            // The rating page's code: the same rating writes nothing, another one is taken.
            Assert.False(isrNextReviewDoc.UpdateClientRating(Db, lIdDoc, lPartner, lSegment, "3", 1, "tester"));
            // A different code is written, and the call returns true.
            Assert.True(isrNextReviewDoc.UpdateClientRating(Db, lIdDoc, lPartner, lSegment, "4", 1, "tester"));
            Assert.Equal(Rating("4"), isrNextReviewDoc.GetPartnerRating(Db, lIdDoc, lPartner));
            // A rating is valid only in a rating group.
            Assert.True(isrNextReviewDoc.CheckClientRatingValid(Db, lProcedure, lFolder));
            long lUngrouped = NewId();
            // A rating world that belongs to no rating group. Its code is its own id because @P0
            // is used twice.
            Sql("INSERT INTO RM_RATINGWORLD (IDRATINGWORLD, CODE, NAME, VALIDFROM, VALIDTO) VALUES (@P0, @P0, 'X', @P1, @P2)", lUngrouped, sFrom, Lib.sMaxDate);
            // Stores that ungrouped rating world on the client's review. Every other value is null
            // or empty and keeps what is stored.
            isrNextReviewDoc.SaveClientReview(Db, lIdDoc, lPartner, null, lUngrouped, null, "", null, null, null, null, null, null, null, null, 1, "tester", false);
            Assert.False(isrNextReviewDoc.CheckClientRatingValid(Db, lProcedure, lFolder));

            // Empty values are cleared when the page asks for it.
            isrNextReviewDoc.SaveClientReview(Db, lIdDoc, lPartner, null, null, null, "", null, null, null, null, null, null, null, null, 1, "tester", true);
            Assert.Equal(DBNull.Value, isrNextReviewDoc.GetClientReview(Db, lIdDoc, lPartner, "CZ")["RATINGCUSTOMER"]);
            // Clearing removed the required values, so the review no longer passes the check.
            Assert.False(isrNextReviewDoc.CheckClientReviews(Db, lProcedure, lFolder));

            // A GCC review stored under group id 4711 with the CORP segment and rating "3".
            isrNextReviewDoc.SaveGccReview(Db, lIdDoc, 4711, lSegment, lRating, "2026-02-01", 1, "tester");
            Assert.Equal("3", isrNextReviewDoc.GetGccReview(Db, lIdDoc, 4711)["RATINGCUSTOMER"]);
            Assert.True(isrNextReviewDoc.ExistGccRatings(Db, lIdDoc));
            // There is only one GCC rating, so the worst one is that rating.
            Assert.Equal(lRating, isrNextReviewDoc.GetWorstGccRating(Db, lIdDoc));
            Assert.Equal("3", isrNextReviewDoc.GetGccRatingName(Db, lIdDoc, 4711));
        }

        [Fact]
        public void GroupReviewFrequencyFollowsItsClientProcedures()
        {
            long lPartner, lProcedure, lClientPartner, lClientProcedure;
            // The group's review document. A second folder below provides the client.
            long lIdDoc = isrFolder.GetFolderDocumentId(Db, Folder(out lPartner, out lProcedure), false, "C_NRD/001");
            long lClientFolder = Folder(out lClientPartner, out lClientProcedure);
            // Relationship type 1 links the group's procedure (first column) to the client's
            // procedure (second column).
            Sql("INSERT INTO RM_APFRELATIONSHIP (IDAPFRELATIONSHIP, IDAPPROVALPROCEDURE1, IDAPPROVALPROCEDURE2, IDAPRELATIONSHIPTYPE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, 1, @P3, @P4)", NewId(), lProcedure, lClientProcedure, sFrom, Lib.sMaxDate);
            // A group with no frequency yet takes its client's.
            isrNextReviewDoc lClient = new isrNextReviewDoc(Db, isrFolder.GetFolderDocumentId(Db, lClientFolder, false, "C_NRD/001"), "CZ");
            lClient.IdReviewFrequency = 3;
            lClient.Save(1, "tester");
            // Clears the group's frequency directly, so the group starts with none.
            Sql("UPDATE RM_DOCUMENTEX SET IDMONITORINGFREQ = NULL WHERE IDDOCUMENT = @P0", lIdDoc);
            // Starts from the client side and updates the linked group's document.
            lClient.CheckGroupReviewFrequency();
            Assert.Equal(3, new isrNextReviewDoc(Db, lIdDoc, "CZ").IdReviewFrequency);
            isrNextReviewDoc lGroup = new isrNextReviewDoc(Db, lIdDoc, "CZ");
            // A frequency set by hand on the group.
            lGroup.IdReviewFrequency = 2;
            lGroup.ManuallyModified = true;
            lGroup.Save(1, "tester");

            // A shorter client frequency lowers the group's and clears its manual flag ...
            lClient.IdReviewFrequency = 1;
            lClient.Save(1, "tester");
            lClient.CheckGroupReviewFrequency();
            lGroup = new isrNextReviewDoc(Db, lIdDoc, "CZ");
            Assert.Equal(1, lGroup.IdReviewFrequency);
            Assert.False(lGroup.ManuallyModified);
            // ... and the group's rises to the smallest of its clients' when not set by hand.
            lClient.IdReviewFrequency = 3;
            lClient.Save(1, "tester");
            lClient.CheckGroupReviewFrequency();
            Assert.Equal(3, new isrNextReviewDoc(Db, lIdDoc, "CZ").IdReviewFrequency);
        }

        [Fact]
        public void ExecutiveSummaryKeepsItsLongTexts()
        {
            // A new summary with no document yet. SetDocumentType returns true when the type code
            // exists.
            isrExecutiveSummary lNew = new isrExecutiveSummary(Db, "CZ");
            Assert.True(lNew.SetDocumentType("C_EXSUM/001"));
            lNew.LimitApplication = true;
            // 30000 characters plus "konec" make 30005, which the reload checks for both length
            // and ending.
            lNew.Synopsis = new string('s', 30000) + "konec";
            lNew.ManagementStrategy = "Růst";
            lNew.ROSCCplan = 12.75m;
            // Saving a new summary returns a new positive id.
            long lId = lNew.Save(1, "tester");
            Assert.True(lId > 0);

            isrExecutiveSummary lLoaded = new isrExecutiveSummary(Db, lId, "CZ");
            Assert.True(lLoaded.LimitApplication);
            Assert.False(lLoaded.LimitReview);
            Assert.Equal(30005, lLoaded.Synopsis.Length);
            Assert.EndsWith("konec", lLoaded.Synopsis);
            Assert.Equal("Růst", lLoaded.ManagementStrategy);
            // Text fields that were never set load as empty strings, not null.
            Assert.Equal("", lLoaded.CollateralRating);
            Assert.Equal("", lLoaded.Department);
            // Only the ROSCC plan was set, so that check passes and the RORWA check fails.
            Assert.True(lLoaded.IsROSCCfilled());
            Assert.False(lLoaded.IsRORWAfilled());

            lLoaded.IdDepartment = Lib.GetIdListByCode(Db, isrExecutiveSummary.DEPARTMENT_LISTGROUPCODE, "KORP", "CZ");
            // A short text replaces the 30005-character one completely, with no leftover after the
            // reload.
            lLoaded.Synopsis = "krátce";
            // Null is stored, and it comes back as an empty string.
            lLoaded.ManagementStrategy = null;
            Assert.Equal(lId, lLoaded.Save(1, "tester"));
            // Loaded in English, so the department's name comes back in English.
            isrExecutiveSummary lAgain = new isrExecutiveSummary(Db, lId, "ENG");
            Assert.Equal("krátce", lAgain.Synopsis);
            Assert.Equal("", lAgain.ManagementStrategy);
            Assert.Equal("Corporate banking", lAgain.Department);
        }

        [Fact]
        public void TrackRecordItemsShareTheGroupsPartners()
        {
            long lPartner, lProcedure;
            long lFolder = Folder(out lPartner, out lProcedure);
            long lOther = Partner(1, DBNull.Value, "SD" + NewId(), "Beta s.r.o.", null, null, "5566", null);
            // The folder's partner becomes the group's main partner and the other partner an
            // ordinary member.
            Member(lFolder, lProcedure, lPartner, "Y");
            Member(lFolder, lProcedure, lOther, "N");
            long lIdDoc = isrFolder.GetFolderDocumentId(Db, lFolder, false, "C_HTR/001");

            isrTrackRecordItem lItem = new isrTrackRecordItem(Db);
            lItem.IdDocument = lIdDoc;
            // The Hashtable maps each partner id as a string to whether the item includes it. One
            // questionnaire answer is given as template question and answer ids.
            long lId = lItem.Save(1, "tester", new Hashtable { { lPartner.ToString(), true }, { lOther.ToString(), true } },
                new[] { new isrQuestionnaire.Answer { IdTemplateQuestion = 102, IdTemplateAnswer = 1022 } });
            Assert.True(lId > 0);
            isrTrackRecordItem lLoaded = new isrTrackRecordItem(Db, lId);
            // GetPartnerList(true) lists both included partners.
            Assert.Equal(2, lLoaded.GetPartnerList(true).Rows.Count);
            // The group's main partner answers the questionnaire.
            Assert.Equal(lPartner, Db.GetLongResult("SELECT IDPARTNER FROM RM_QUESTIONNAIRE WHERE IDQUESTIONNAIRE = " + lLoaded.mQuestionnaire.ID, null));
            // Partner names are joined with commas and no spaces, the main partner first.
            Assert.Equal("Delta a.s.,Beta s.r.o.", isrTrackRecordItem.GetItems(Db, lIdDoc).Rows[0]["PARTNERS"]);

            // A second item takes Beta over; the first keeps Delta alone ...
            isrTrackRecordItem lSecond = new isrTrackRecordItem(Db);
            lSecond.IdDocument = lIdDoc;
            // The second item includes only the other partner. The answer array is empty.
            lSecond.Save(1, "tester", new Hashtable { { lPartner.ToString(), false }, { lOther.ToString(), true } }, new isrQuestionnaire.Answer[0]);
            DataTable lItems = isrTrackRecordItem.GetItems(Db, lIdDoc);
            // The first item now lists only the main partner, since the other one moved to the
            // second item.
            Assert.Equal("Delta a.s.", lItems.Select("IDDOCUMENTITEM = " + lId)[0]["PARTNERS"]);
            Assert.Equal("Beta s.r.o.", lItems.Select("IDDOCUMENTITEM = " + lSecond.ID)[0]["PARTNERS"]);
            // ... and an item left without partners is cancelled.
            lLoaded.Save(1, "tester", new Hashtable { { lPartner.ToString(), false }, { lOther.ToString(), false } }, new isrQuestionnaire.Answer[0]);
            // GetItems no longer lists the cancelled item. Only the second item's id remains.
            Assert.Equal(new[] { lSecond.ID }, isrTrackRecordItem.GetItems(Db, lIdDoc).Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["IDDOCUMENTITEM"])));
        }


        [Fact]
        public void StandpointKeepsItsLongStatement()
        {
            long lPartner, lProcedure;
            long lFolder = Folder(out lPartner, out lProcedure);
            // The standpoint document created with the folder, and a user who writes the
            // standpoint.
            long lIdDoc = isrFolder.GetFolderDocumentId(Db, lFolder, false, "C_STAP/001");
            long lUser = User("Petr", "Riziko");

            isrStandpoint lNew = new isrStandpoint(Db, WfDb, "CZ");
            lNew.IdDocument = lIdDoc;
            // Agree, ReturnReason and AnalyzeReturnReason hold codes. The loaded texts for them
            // come back in Czech.
            lNew.Agree = "N";
            lNew.ReturnReason = "DATA";
            lNew.AnalyzeReturnReason = "ANA_RATING";
            lNew.IdApprovalProcedure = lProcedure;
            // 2500 characters, more than 2000, which the reload must return in full.
            lNew.Reason = new string('a', 2000) + new string('b', 500);
            lNew.InternalInstructions = "interní";
            lNew.Overruling = true;
            // Save takes the acting user's id and login.
            long lId = lNew.Save(lUser, "riziko");
            Assert.True(lId > 0);

            isrStandpoint lLoaded = new isrStandpoint(Db, WfDb, lId, "CZ");
            Assert.Equal(lNew.Reason, lLoaded.Reason);
            Assert.Equal("Nesouhlasím", lLoaded.AgreeText);
            Assert.Equal(new[] { "Chybí podklady", "Rating nesouhlasí" }, new[] { lLoaded.ReturnReasonText, lLoaded.AnalyzeReturnReasonText });
            Assert.True(lLoaded.Overruling);
            // IsSimple was never set and loads as false.
            Assert.False(lLoaded.IsSimple);
            Assert.Equal("interní", lLoaded.InternalInstructions);
            // The code of the workflow step in which the standpoint was created.
            Assert.Equal("ST/001/01", isrStandpoint.GetStepCreatedAtCode(Db, WfDb, lId));
            // A statement of whole segments is kept whole on a second save.
            lLoaded.Reason = new string('c', 2000);
            lLoaded.Save(lUser, "riziko");
            Assert.Equal(lLoaded.Reason, new isrStandpoint(Db, WfDb, lId, "CZ").Reason);

            // The list shows the author as "Surname FirstName" and the name of the current
            // workflow step.
            DataRow lRow = isrStandpoint.GetStandpoints(Db, WfDb, lIdDoc, "CZ").Rows[0];
            Assert.Equal("Riziko Petr", lRow["USERNAME"]);
            Assert.Equal("Návrh Account Manager", lRow["STEPNAME"]);
            // The overload by approval procedure returns the same single standpoint.
            Assert.Single(isrStandpoint.GetStandpoints(Db, WfDb, lIdDoc, lProcedure).Rows.Cast<DataRow>());
            Assert.True(isrStandpoint.ExistStandpointInCurrentStepByFolder(Db, WfDb, lFolder));
            // The resolution of the current step follows the standpoint's Agree value.
            Assert.Equal("N", isrStandpoint.GetCurrentStepResolution(Db, WfDb, lIdDoc));
            // The resolution list holds the codes N and Y, in that order.
            Assert.Equal(new object[] { "N", "Y" }, isrStandpoint.GetResolutionList(Db).Rows.Cast<DataRow>().Select(r => r["CODE"]));
            lLoaded.SaveLevelIII_Industry(true);
            Assert.True(isrStandpoint.LevelIII_Industry(Db, lId));

            // After removal the document lists no standpoints.
            isrStandpoint.RemoveStandpoint(Db, lId, "riziko");
            Assert.Empty(isrStandpoint.GetStandpoints(Db, WfDb, lIdDoc, "CZ").Rows.Cast<DataRow>());
            // An opinion saved without a statement, with no step noted.
            isrStandpoint lBare = new isrStandpoint(Db, WfDb, "CZ");
            // Only the document and the agreement are set, with no reason.
            lBare.IdDocument = lIdDoc;
            lBare.Agree = "Y";
            long lBareId = lBare.Save(lUser, "riziko");
            // Nulls the step column directly, so the load must cope with a missing step.
            Sql("UPDATE RM_DOCUMENTITEMEX SET IDSTEPCREATEDAT = NULL WHERE IDDOCUMENTITEM = @P0", lBareId);
            isrStandpoint lBareLoaded = new isrStandpoint(Db, WfDb, lBareId, "CZ");
            Assert.Equal("", lBareLoaded.Reason);
            // A missing step loads as long.MinValue, and a missing reason loads as an empty
            // string.
            Assert.Equal(long.MinValue, lBareLoaded.IdStepCreatedAt);
            // An id with no folder finds no standpoint in the current step.
            Assert.False(isrStandpoint.ExistStandpointInCurrentStep(Db, WfDb, -1));
        }

        [Fact]
        public void StandpointDocumentKeepsItsInstructionsAndFlags()
        {
            long lPartner, lProcedure;
            long lIdDoc = isrFolder.GetFolderDocumentId(Db, Folder(out lPartner, out lProcedure), false, "C_STAP/001");
            long lUser = User("Petr", "Riziko");
            // A fixed timestamp so the edition's date can be compared exactly.
            DateTime lAt = new DateTime(2026, 4, 1, 9, 30, 0);
            // Stores the instruction text, its visibility flag, the edit time and the editing user
            // on the document.
            isrStandpoint.SaveCurrentInternalInstrInfo(Db, lIdDoc, "pokyny", true, lAt, lUser, 5);
            string lText; bool lVisible;
            isrStandpoint.LoadCurrentInternalInstrInfo(Db, lIdDoc, out lText, out lVisible);
            Assert.Equal("pokyny", lText);
            Assert.True(lVisible);
            // The first edition row gives the editor as "Surname FirstName" and the time stored
            // above.
            DataRow lEdition = isrStandpoint.GetCurrentInternalInstrEditions(Db, lIdDoc).Rows[0];
            Assert.Equal("Riziko Petr", lEdition["INTERNALINSTR_USERNAME"]);
            Assert.Equal(lAt, lEdition["INTERNALINSTR_EDITDATE"]);
            // The condition is stored with visibility false. The load returns the same text and
            // flag.
            isrStandpoint.SaveCurrentConditionEC(Db, lIdDoc, "podmínka", false);
            isrStandpoint.LoadCurrentConditionEC(Db, lIdDoc, out lText, out lVisible);
            Assert.Equal("podmínka", lText);
            Assert.False(lVisible);
            bool lOverruling;
            isrStandpoint.SaveCurrentOverruling(Db, lIdDoc, true);
            isrStandpoint.LoadCurrentOverruling(Db, lIdDoc, out lOverruling);
            Assert.True(lOverruling);
            // The simple flag is written to the document and read back.
            isrStandpoint.SaveIsSimple(Db, lIdDoc, true);
            Assert.True(isrStandpoint.LoadIsSimple(Db, lIdDoc));
        }

        [Fact]
        public void RequestedStandpointIsAcceptedAndAnswered()
        {
            long lPartner, lProcedure;
            long lFolder = Folder(out lPartner, out lProcedure);
            isrDocument lDoc = new isrDocument(Db);
            // Creates an empty document of the request type in state INPROCESS for the folder's
            // partner and returns its id. The next line adds that same document to the folder.
            long lIdDoc = lDoc.CreateEmptyDocument("C_RSTA/001", "INPROCESS", lPartner, "N", 1, "tester");
            lDoc.AddDocumentToFolder(lFolder, "tester");
            long lAsking = User("Adam", "Obchodník"), lFirst = User("Bára", "Bílá"), lSecond = User("Cyril", "Černý");

            isrReqStandpoint lRequest = new isrReqStandpoint(Db);
            lRequest.IdDocument = lIdDoc;
            lRequest.StandpointRequest = "Prosím o stanovisko k zajištění";
            lRequest.RequestDate = DateTime.Now.AddMinutes(-5);
            lRequest.IdUserRequesting = lAsking;
            lRequest.IdApprovalProcedure = lProcedure;
            // The respondents are given as one string of user ids joined by ", ". The call returns
            // the request's id.
            long lId = lRequest.SaveRequest(lFirst + ", " + lSecond, lAsking, "obchodnik");
            DataRow lRow = isrReqStandpoint.GetStandpoints(Db, lIdDoc, lProcedure).Rows[0];
            // Before anyone accepts, the respondent column lists every requested user in the given
            // order.
            Assert.Equal("vyžádáno od Bílá Bára, Černý Cyril", lRow["RESPONDENTUSERNAME"]);
            Assert.Equal("Obchodník Adam", lRow["REQUESTINGUSERNAME"]);
            // The request is found as pending for either requested user in the folder.
            Assert.Equal(lId, isrReqStandpoint.GetRequiredStandpointForUser(Db, lFolder, lSecond));

            isrReqStandpoint lTaken = new isrReqStandpoint(Db, lId);
            Assert.Equal("Prosím o stanovisko k zajištění", lTaken.StandpointRequest);
            lTaken.IdUserRespondent = lSecond;
            // The second user accepts the request and becomes its respondent.
            lTaken.AcceptRequest(lSecond, "cerny");
            Assert.True(lTaken.IsUserRespondent(lSecond));
            // Once accepted, the request is no longer pending for the other requested user.
            Assert.Equal(long.MinValue, isrReqStandpoint.GetRequiredStandpointForUser(Db, lFolder, lFirst));
            lTaken.StandpointResponse = "Rozpracováno";
            // Saves the response as work in progress.
            lTaken.SaveResponseTransit(lSecond, "cerny");
            lRow = isrReqStandpoint.GetStandpoints(Db, lIdDoc, lProcedure).Rows[0];
            Assert.Equal("řeší Černý Cyril", lRow["RESPONDENTUSERNAME"]);
            // While the response is in progress, its text is hidden and shown as empty. The
            // respondent column marks the user as working on it.
            Assert.Equal("", lRow["RESPONSETEXT"]);

            lTaken.StandpointResponse = "Zajištění je dostatečné";
            lTaken.ResponseDate = DateTime.Now;
            // The final save, with a response date.
            lTaken.SaveResponse(lSecond, "cerny");
            lRow = isrReqStandpoint.GetStandpoints(Db, lIdDoc, lProcedure).Rows[0];
            // Once answered, only the respondent's name is shown, together with the response text.
            Assert.Equal("Černý Cyril", lRow["RESPONDENTUSERNAME"]);
            Assert.Equal("Zajištění je dostatečné", lRow["RESPONSETEXT"]);
            // A fresh load no longer counts the user as respondent after the final response.
            Assert.False(new isrReqStandpoint(Db, lId).IsUserRespondent(lSecond));

            // The respondent's paper, delivered by another channel, is the document's main analysis.
            isrUSDoc lPaper = new isrUSDoc(Db);
            lPaper.IdDocument = lIdDoc;
            lPaper.Name = "Posudek zajištění";
            lPaper.IdRequiredStandpoint = lId;
            lPaper.IdApprovalProcedure = lProcedure;
            // Saved with no file content and an empty second argument. The loaded paper reports
            // OtherChannel as true and the list shows it as "Ano".
            long lIdPaper = lPaper.Save(null, "", "cerny", lSecond);
            isrStructAnalysis.SetMainAnalysis(Db, lIdDoc, lIdPaper, "cerny");
            // The paper set as main analysis is returned as the document's main one.
            Assert.Equal(lIdPaper, isrStructAnalysis.GetMainAnalysisIdUsDoc(Db, lIdDoc));
            DataRow lPaperRow = isrUSDoc.GetDocumentUSDocs(Db, lIdDoc, lProcedure).Rows[0];
            // The paper's row links back to the request and is marked as the main paper.
            Assert.Equal(lId, Convert.ToInt64(lPaperRow["IDREQSTANDPOINT"]));
            Assert.Equal("Y", lPaperRow["MAIN"]);
            Assert.Equal("Ano", lPaperRow["OTHERCHANNEL"]);
            Assert.True(new isrUSDoc(Db, lIdPaper).OtherChannel);
        }

        [Fact]
        public void ClientStandpointKeepsAgreementAndReason()
        {
            // The page offers the reasons in the user's language.
            DataRow lOffered = isrClientStandpoint.GetDisagreeReasons(Db, "CZ").Rows[0];
            // The first offered reason in Czech, whose IDLIST is stored as the disagreement
            // reason.
            Assert.Equal("Vysoká cena", lOffered["VALUE"]);
            long lReason = Convert.ToInt64(lOffered["IDLIST"]);

            isrClientStandpoint lNew = new isrClientStandpoint(Db);
            // SetDocumentType returns true for an existing type code.
            Assert.True(lNew.SetDocumentType("C_CSTA/001"));
            lNew.ClientAgreement = "N";
            lNew.IdDisagreementReason = lReason;
            long lId = lNew.Save(1, "tester");
            isrClientStandpoint lLoaded = new isrClientStandpoint(Db, lId);
            Assert.Equal("N", lLoaded.ClientAgreement);
            Assert.Equal(lReason, lLoaded.IdDisagreementReason);
            // A new, unsaved instance reports ClientAgreement as the string "NULL".
            Assert.Equal("NULL", new isrClientStandpoint(Db).ClientAgreement);
        }
    }
}
