using System;
using System.Data;
using System.Linq;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    public class PartnerReviewTests : HostTest
    {
        [Fact]
        public void PartnerIsSavedLoadedAndExtended()
        {
            isrPartner lNew = new isrPartner(Db);
            lNew.IdPartnerType = 1;
            lNew.Code = "SD" + NewId();
            lNew.Note = "nový klient";
            long lId = lNew.Save(1, "tester");
            Assert.True(lId > 0);

            isrPartner lLoaded = new isrPartner(Db, lId);
            Assert.Equal("PO", lLoaded.PartnerTypeCode);
            Assert.Equal("nový klient", lLoaded.Note);
            lLoaded.IdUserAM = 7;
            lLoaded.IdRegion = 9;
            Assert.Equal(lId, lLoaded.Save(1, "tester"));
            isrPartner lAgain = new isrPartner(Db, lId);
            Assert.Equal(7, lAgain.IdUserAM);
            Assert.Equal(9, lAgain.IdRegion);
            Assert.Equal(long.MinValue, lAgain.IdUserRM);
        }

        private long Partner(long aType, object aType2, string aCode, string aName, string aFirstName, string aSurname, string aIc, string aRc)
        {
            long lId = NewId();
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE, IDPARTNERTYPE2, CODE, NAME, FIRSTNAME1, SURNAME, IDENTNUMBER, IDENTIFICATIONNUMBER, CREATEDAT) VALUES (@P0, @P1, @P2, @P3, @P4, @P5, @P6, @P7, @P8, @P9)",
                lId, aType, aType2, aCode, aName, aFirstName, aSurname, aIc, aRc, DateTime.Now);
            return lId;
        }

        [Fact]
        public void PartnerNamesIdentificationAndGroup()
        {
            string lSd = "SD" + NewId(), lSd2 = "SD" + NewId();
            long lFirm = Partner(1, DBNull.Value, lSd, "Zeta Strojírny a.s.", null, "Zeta Strojírny a.s.", "00123456", null);
            long lPerson = Partner(2, DBNull.Value, null, null, "Zdeněk", "Zetovský", null, "0051011234");
            long lDelicate = Partner(4, 1, lSd2, "Citlivá s.r.o.", null, null, "998877", null);
            Assert.Equal("Zeta Strojírny a.s. (IČ:00123456)", isrPartner.GetPartnerNameWithIdentification(Db, lFirm));
            Assert.Equal("Zetovský Zdeněk (RČ:0051011234)", isrPartner.GetPartnerNameWithIdentification(Db, lPerson));
            Assert.Equal("998877", isrPartner.GetPartnerIdentification(Db, lDelicate));
            Assert.Equal("Citlivá s.r.o.", isrPartner.GetPartnerName(Db, lDelicate));
            Assert.Equal(lFirm, isrPartner.FindPartnerByIdentNumber(Db, "123456"));
            Assert.Equal(lFirm, isrPartner.FindUnmappedPartnerByIdentNumber(Db, "123456", 1));
            Assert.Equal(lPerson, isrPartner.FindUnmappedPartnerByIdentNumber(Db, "0051011234", 2));
            Assert.Equal(lFirm, isrPartner.GetMappedPartner(Db, lSd));
            DataTable lFound = isrPartner.findPartnersByName(Db, "zet");
            Assert.Equal(2, lFound.Rows.Count);
            Assert.True(isrPartner.CheckPartnerInISR("0051011234", Db));
            Assert.Equal(1, isrPartner.FindPartnersByIdent(Db, "00123456").Rows.Count);

            long lGroup = NewId() % 1000000000;
            Sql("INSERT INTO SD_GROUP (IDGROUP, GROUPTYPE, CODE, NAME, VALIDFROM, VALIDTO) VALUES (@P0, 'GCC', 'G1', 'Skupina Zeta', @P1, @P2)", lGroup, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            Sql("INSERT INTO SD_GROUPMEMBER (IDGROUP, IDSUBJECT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3)", lGroup, lSd, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            Sql("INSERT INTO SD_GROUPMEMBER (IDGROUP, IDSUBJECT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3)", lGroup, lSd2, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            Assert.Equal("Skupina Zeta", new isrPartner(Db, lDelicate).GCC_Name);
            Assert.Equal("", new isrPartner(Db, lFirm).GCC_Name);
            DataTable lReport = isrPartner.PartnerReport(Db, "CZ");
            Assert.Equal("Skupina Zeta", lReport.Select("IDPARTNER = " + lFirm)[0]["GCC"]);
        }

        [Fact]
        public void PartnerContactsNestAndDirectory()
        {
            string lSd = "SD" + NewId();
            long lFirm = Partner(1, DBNull.Value, lSd, "Omega a.s.", null, null, "44556677", null);
            DateTime lFrom = DateTime.Now.AddDays(-1);
            Sql("INSERT INTO RM_PARTNERCONTACT (IDPARTNERCONTACT, IDPARTNER, IDPARTNERCONTACTTYPE, SD_CONTACTTYPE, VALUE, PREFFERED_ISOR, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 1, 'PHONE_WORK', '111', 'Y', @P2, @P3)", NewId(), lFirm, lFrom, Lib.sMaxDate);
            Sql("INSERT INTO RM_PARTNERCONTACT (IDPARTNERCONTACT, IDPARTNER, IDPARTNERCONTACTTYPE, SD_CONTACTTYPE, VALUE, PREFFERED_ISOR, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 1, 'PHONE_MOBILE', '222', 'N', @P2, @P3)", NewId(), lFirm, lFrom, Lib.sMaxDate);
            isrPartner lPartner = new isrPartner(Db, lFirm);
            lPartner.SavePrefferedContact(1, "PHONE_MOBILE", "tester");
            Assert.Equal("222", Db.GetResult("SELECT VALUE FROM RM_PARTNERCONTACT WHERE PREFFERED_ISOR = 'Y' AND IDPARTNER = " + lFirm, null));

            long lNest = NewId(), lNest2 = NewId();
            Sql("INSERT INTO ID_NEST (IDNEST, NAME, VALIDFROM, VALIDTO) VALUES (@P0, 'Hnízdo A', @P1, @P2)", lNest, lFrom, Lib.sMaxDate);
            Sql("INSERT INTO ID_NEST (IDNEST, NAME, VALIDFROM, VALIDTO) VALUES (@P0, 'Hnízdo B', @P1, @P2)", lNest2, lFrom, Lib.sMaxDate);
            lPartner.SavePartnerNest(lNest, "tester");
            lPartner.SavePartnerNest(lNest, "tester");
            lPartner.SavePartnerNest(lNest2, "tester");
            long lIdNest;
            Assert.Equal("Hnízdo B", lPartner.GetNestName(out lIdNest));
            Assert.Equal(lNest2, lIdNest);
            using (cz.belletix.db.DBLib lOther = new cz.belletix.db.DBLib(System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings["ISR"].ConnectionString))
                Assert.Equal(lNest2, lOther.GetLongResult("SELECT IDNEST FROM ID_NESTPARTNER WHERE VALIDTO > SYSDATE AND IDPARTNER = " + lFirm, null));

            long lUser = NewId();
            Sql("INSERT INTO RM_USER (IDUSER, FIRSTNAME, SURNAME) VALUES (@P0, 'Eva', 'Malá')", lUser);
            lPartner.IdUserRM = lUser;
            lPartner.Save(1, "tester");
            var lSubjects = new System.Collections.Generic.List<RB.Isor.Common.Services.Partner> { RB.Isor.Common.Services.SubjectDirectory.GetPartnerByIdPartner(Db, lFirm, "tester") };
            PartnerEx lEx = isrPartner.AppendPartnerNestInfos(Db, lSubjects, "CZ")[0];
            Assert.Equal("Malá Eva", lEx.UserRM);
            Assert.Equal("Omega a.s.", lEx.Partner.DisplayName);

            Assert.Equal(5, isrPartner.GetPartnerTypes(Db).Rows.Count);
            Assert.Equal(2, isrPartner.GetLegalForms(Db, 1).Rows.Count);
            Assert.Null(isrPartner.GetPartnerDetail(Db, lFirm));
            Assert.Equal(0, isrPartner.GetPartnerValidRatingRI(Db, lFirm).Rows.Count);
            Assert.Equal(0, isrPartner.GetPartnerRating(Db, lFirm, "CORP", DateTime.Now).Rows.Count);
            Assert.Equal(0, isrPartner.SearchPartnerFolders(Db, WfDb, lFirm.ToString()).Rows.Count);
            Assert.Equal(0, isrPartner.SearchPartnerEssFolders(Db, WfDb, lFirm.ToString()).Rows.Count);
            Assert.Equal(0, isrPartner.SearchPartnerEssFoldersWoEnvelope(Db, WfDb, lFirm.ToString(), "1,x").Rows.Count);
        }

        /// <summary>A credit folder of a new partner, as the folder page creates it; its first
        /// step gives it the next review, approval attribute, standpoint and track record documents.</summary>
        private long Folder(out long aIdPartner, out long aIdProcedure)
        {
            long lUser = NewId();
            Sql("INSERT INTO RM_USER (IDUSER, FIRSTNAME, SURNAME, NAME) VALUES (@P0, 'Jan', 'Novák', 'Jan Novák')", lUser);
            aIdPartner = Partner(1, DBNull.Value, "SD" + NewId(), "Delta a.s.", null, null, "11223344", null);
            long lFolder = new isrEssApprovalFolder(Db, WfDb, "CZ").Create(aIdPartner, "PRTE/001", lUser, "novak", out aIdProcedure);
            Assert.True(lFolder > 0);
            return lFolder;
        }

        [Fact]
        public void ApprovalAttributesAreSavedAndLoaded()
        {
            long lPartner, lProcedure;
            long lFolder = Folder(out lPartner, out lProcedure);
            long lIdDoc = isrFolder.GetFolderDocumentId(Db, lFolder, false, "C_APPATR/001");
            System.Console.WriteLine("AA folder " + lFolder + " doc " + lIdDoc);
            isrApprovalAttributeDoc lDoc = new isrApprovalAttributeDoc(Db, lIdDoc);
            Assert.True(lDoc.IsLoaded);
            lDoc.IdSector = 5;
            lDoc.IdIndustryGroup = 15;
            lDoc.IdNaceCode = 77;
            lDoc.SyndicatedWith = "Banka X";
            lDoc.LoanToOfficer = "Y";
            lDoc.ExternalCommitment = 12.5m;
            lDoc.ChangeRBCZ = -3.25m;
            lDoc.NextReviewDate = DateTime.Today.AddMonths(6);
            lDoc.ReviewAut = true;
            lDoc.OwnershipShareholders = new string('o', 5000);
            Assert.Equal(lIdDoc, lDoc.Save(1, "tester"));

            isrApprovalAttributeDoc lLoaded = new isrApprovalAttributeDoc(Db, lIdDoc);
            Assert.Equal(5L, Convert.ToInt64(lLoaded.IdSector));
            Assert.Equal("Banka X", lLoaded.SyndicatedWith);
            Assert.Equal("Y", lLoaded.LoanToOfficer);
            Assert.Equal(12.5m, Convert.ToDecimal(lLoaded.ExternalCommitment));
            Assert.Equal(-3.25m, lLoaded.ChangeRBCZ);
            Assert.True(lLoaded.ReviewAut);
            Assert.False(lLoaded.FinInGroup);
            Assert.Equal(5000, lLoaded.OwnershipShareholders.ToString().Length);
            Assert.Null(lLoaded.IdNaceCode);
            Assert.False(lLoaded.NewNaceCode);
            Assert.True(isrApprovalAttributeDoc.CheckNextReviewDate(Db, lIdDoc));
            Assert.True(isrApprovalAttributeDoc.CheckNextReviewDateWithOffset(Db, lIdDoc, 5));
            Assert.False(isrApprovalAttributeDoc.CheckNextReviewDateWithOffset(Db, lIdDoc, 7));

            long lSector = NewId(), lIndustry = NewId(), lNace = NewId();
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, VALIDFROM, VALIDTO) VALUES (@P0, 84003, 'S', 'Průmysl', 'Industry', @P1, @P2)", lSector, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, VALIDFROM, VALIDTO) VALUES (@P0, 84004, 'I', 'Strojírenství', 'Engineering', @P1, @P2)", lIndustry, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, VALIDFROM, VALIDTO) VALUES (@P0, 84002, 'C28', 'Výroba strojů', 'Machinery', @P1, @P2)", lNace, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            Sql("INSERT INTO ID_SECTORINDUSTRY (IDSECTORINDUSTRY, IDSECTOR, IDINDUSTRY, IDNACE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4, @P5)", NewId(), lSector, lIndustry, lNace, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            Assert.Equal("Engineering", isrApprovalAttributeDoc.GetSectorIndustries(Db, lSector, "ENG").Rows[0]["NAME"]);
            Assert.Equal("Výroba strojů", isrApprovalAttributeDoc.GetSectorIndustryNaces(Db, lSector, lIndustry, "CZ").Rows[0]["NAME"]);
            Assert.Null(isrApprovalAttributeDoc.GetSectorIndustryNaces(Db, lSector, "", "CZ"));
        }

        [Fact]
        public void NextReviewAndClientReviews()
        {
            long lPartner, lProcedure;
            long lFolder = Folder(out lPartner, out lProcedure);
            long lGroup = NewId();
            Sql("INSERT INTO ID_LMGROUP (IDLMGROUP, GROUPNAME, IDFOLDER, IDAPPROVALPROCEDURE) VALUES (@P0, 'Skupina Delta', @P1, @P2)", lGroup, lFolder, lProcedure);
            Sql("INSERT INTO ID_LMGROUPMEMBER (IDLMGROUPMEMBER, IDLMGROUP, IDPARTNER, MAINPARTNER, FINANCED, OUTFROMGROUP) VALUES (@P0, @P1, @P2, 'Y', 'Y', 'N')", NewId(), lGroup, lPartner);
            long lIdDoc = isrFolder.GetFolderDocumentId(Db, lFolder, false, "C_NRD/001");
            System.Console.WriteLine("NRD folder " + lFolder + " doc " + lIdDoc);
            foreach (DataRow r in isrFolder.GetFolderDocuments(Db, lFolder, false).Rows) System.Console.WriteLine("   " + r["IDDOCUMENT"] + " " + r["TYPECODE"]);
            long lSegment = NewId(), lRating = NewId();
            Sql("INSERT INTO RM_RATINGSEGMENT (IDRATINGSEGMENT, CODE, NAME, VALIDFROM, VALIDTO) VALUES (@P0, 'CORP', 'Corporate', @P1, @P2)", lSegment, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            Sql("INSERT INTO RM_RATINGWORLD (IDRATINGWORLD, CODE, NAME, VALIDFROM, VALIDTO) VALUES (@P0, @P3, '3B', @P1, @P2)", lRating, DateTime.Now.AddDays(-1), Lib.sMaxDate, "R" + lRating);
            long lCrs = NewId();
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, VALIDFROM, VALIDTO) VALUES (@P0, 84009, 'CRS1', 'Rozvíjet', 'Expand', @P1, @P2)", lCrs, DateTime.Now.AddDays(-1), Lib.sMaxDate);

            isrNextReviewDoc lDoc = new isrNextReviewDoc(Db, lIdDoc, "CZ");
            lDoc.RatingType = "CORP";
            lDoc.IdRatingCustomer = lRating;
            lDoc.IdReviewFrequency = 2;
            lDoc.IdCRS = lCrs;
            lDoc.ManuallyModified = true;
            Assert.Equal(lIdDoc, lDoc.Save(1, "tester"));
            isrNextReviewDoc lLoaded = new isrNextReviewDoc(Db, lIdDoc, "CZ");
            Assert.Equal("3B", lLoaded.RatingCustomer);
            Assert.Equal("CORP", lLoaded.RatingType);
            Assert.Equal(2, lLoaded.IdReviewFrequency);
            Assert.True(lLoaded.ManuallyModified);
            Assert.Equal("Rozvíjet", lLoaded.CRS);
            Assert.Equal(long.MinValue, lLoaded.IdRatingCollateral);

            isrNextReviewDoc.SaveClientReview(Db, lIdDoc, lPartner, lSegment, lRating, "2026-01-31", 1.256, null, lCrs, null, 3, "A", "NULL", null, "pozn", 1, "tester", false, "za rok");
            DataRow lReview = isrNextReviewDoc.GetClientReview(Db, lIdDoc, lPartner, "CZ");
            Assert.Equal("Corporate", lReview["RATINGSEGMENT"]);
            Assert.Equal("3B", lReview["RATINGCUSTOMER"]);
            Assert.Equal(1.25m, Convert.ToDecimal(lReview["RATINGREV_WCV"]));
            Assert.Equal("Rozvíjet", lReview["CRS"]);
            Assert.Equal("A", lReview["QUESTION1"]);
            Assert.Equal(DBNull.Value, lReview["QUESTION2"]);
            Assert.Equal(lRating, isrNextReviewDoc.GetPartnerRating(Db, lIdDoc, lPartner));
            Assert.Equal("Corporate 3B", isrNextReviewDoc.GetPartnerRatingDisplay(Db, lIdDoc, lPartner));
            Assert.False(isrNextReviewDoc.UpdateClientRating(Db, lIdDoc, lPartner, lSegment, "R" + lRating, 1, "tester"));
            isrNextReviewDoc.SaveClientReview(Db, lIdDoc, lPartner, null, null, null, null, null, null, null, null, null, null, null, null, 1, "tester", false);
            Assert.Equal("3B", isrNextReviewDoc.GetClientReview(Db, lIdDoc, lPartner, "CZ")["RATINGCUSTOMER"]);
            DataTable lReviews = isrNextReviewDoc.GetClientReviews(Db, lIdDoc, lProcedure, "CZ");
            Assert.Equal("Delta a.s.", lReviews.Rows[0]["PARTNER"]);
            Assert.Equal("za rok", lReviews.Rows[0]["REVIEW_DATE"]);
            Assert.Equal(lCrs, isrNextReviewDoc.GetClientCRS(Db, lIdDoc, lProcedure, lPartner));
            System.Console.WriteLine("check " + isrNextReviewDoc.CheckClientReviews(Db, lProcedure, lFolder) + " " + isrNextReviewDoc.CheckClientRatingValid(Db, lProcedure, lFolder));

            isrNextReviewDoc.SaveGccReview(Db, lIdDoc, 4711, lSegment, lRating, "2026-02-01", 1, "tester");
            Assert.Equal("3B", isrNextReviewDoc.GetGccReview(Db, lIdDoc, 4711)["RATINGCUSTOMER"]);
            Assert.True(isrNextReviewDoc.ExistGccRatings(Db, lIdDoc));
            Assert.Equal(lRating, isrNextReviewDoc.GetWorstGccRating(Db, lIdDoc));
            Assert.Equal("3B", isrNextReviewDoc.GetGccRatingName(Db, lIdDoc, 4711));

            // The group's next review follows its client procedure's review frequency.
            long lClientPartner, lClientProcedure;
            long lClientFolder = Folder(out lClientPartner, out lClientProcedure);
            Sql("INSERT INTO RM_APFRELATIONSHIP (IDAPFRELATIONSHIP, IDAPPROVALPROCEDURE1, IDAPPROVALPROCEDURE2, IDAPRELATIONSHIPTYPE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, 1, @P3, @P4)", NewId(), lProcedure, lClientProcedure, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            isrNextReviewDoc lClient = new isrNextReviewDoc(Db, isrFolder.GetFolderDocumentId(Db, lClientFolder, false, "C_NRD/001"), "CZ");
            lClient.IdReviewFrequency = 1;
            lClient.Save(1, "tester");
            lClient.CheckGroupReviewFrequency();
            isrNextReviewDoc lGroupDoc = new isrNextReviewDoc(Db, lIdDoc, "CZ");
            Assert.Equal(1, lGroupDoc.IdReviewFrequency);
            Assert.False(lGroupDoc.ManuallyModified);
            lClient.IdReviewFrequency = 3;
            lClient.Save(1, "tester");
            lClient.CheckGroupReviewFrequency();
            Assert.Equal(3, new isrNextReviewDoc(Db, lIdDoc, "CZ").IdReviewFrequency);
        }

        [Fact]
        public void ExecutiveSummaryKeepsItsLongTexts()
        {
            isrExecutiveSummary lNew = new isrExecutiveSummary(Db, "CZ");
            Assert.True(lNew.SetDocumentType("C_EXSUM/001"));
            lNew.LimitApplication = true;
            lNew.Synopsis = new string('s', 30000) + "konec";
            lNew.ManagementStrategy = "Růst";
            lNew.ROSCCplan = 12.75m;
            long lId = 0;
            try { lId = lNew.Save(1, "tester"); } catch (Exception) { System.Console.WriteLine("ES ERR " + typeof(JamesBase.jmsObject).GetField("mLastError", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(lNew)); }
            Assert.True(lId > 0);

            isrExecutiveSummary lLoaded = new isrExecutiveSummary(Db, lId, "CZ");
            Assert.True(lLoaded.LimitApplication);
            Assert.False(lLoaded.LimitReview);
            Assert.Equal(30005, lLoaded.Synopsis.Length);
            Assert.EndsWith("konec", lLoaded.Synopsis);
            Assert.Equal("Růst", lLoaded.ManagementStrategy);
            Assert.Equal("", lLoaded.CollateralRating);
            Assert.Equal("", lLoaded.Department);
            Assert.True(lLoaded.IsROSCCfilled());
            Assert.False(lLoaded.IsRORWAfilled());

            long lDept = NewId();
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, VALIDFROM, VALIDTO) VALUES (@P0, 84008, 'KORP', 'Korporátní bankovnictví', 'Corporate banking', @P1, @P2)", lDept, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            lLoaded.IdDepartment = lDept;
            lLoaded.Synopsis = "krátce";
            lLoaded.ManagementStrategy = null;
            Assert.Equal(lId, lLoaded.Save(1, "tester"));
            isrExecutiveSummary lAgain = new isrExecutiveSummary(Db, lId, "ENG");
            Assert.Equal("krátce", lAgain.Synopsis);
            Assert.Equal("", lAgain.ManagementStrategy);
            Assert.Equal("Corporate banking", lAgain.Department);
        }

        /// <summary>A financed member of the folder procedure's group.</summary>
        private void Member(long aIdFolder, long aIdProcedure, long aIdPartner, string aMain)
        {
            long lGroup = Db.GetLongResult("SELECT MAX(IDLMGROUP) FROM ID_LMGROUP WHERE IDAPPROVALPROCEDURE = " + aIdProcedure, null);
            if (lGroup == long.MinValue)
            {
                lGroup = NewId();
                Sql("INSERT INTO ID_LMGROUP (IDLMGROUP, GROUPNAME, IDFOLDER, IDAPPROVALPROCEDURE) VALUES (@P0, 'Skupina', @P1, @P2)", lGroup, aIdFolder, aIdProcedure);
            }
            Sql("INSERT INTO ID_LMGROUPMEMBER (IDLMGROUPMEMBER, IDLMGROUP, IDPARTNER, MAINPARTNER, FINANCED, OUTFROMGROUP) VALUES (@P0, @P1, @P2, @P3, 'Y', 'N')", NewId(), lGroup, aIdPartner, aMain);
        }

        [Fact]
        public void TrackRecordItemLinksPartnersAndItsQuestionnaire()
        {
            long lPartner, lProcedure;
            long lFolder = Folder(out lPartner, out lProcedure);
            long lOther = Partner(1, DBNull.Value, "SD" + NewId(), "Beta s.r.o.", null, null, "5566", null);
            Member(lFolder, lProcedure, lPartner, "Y");
            Member(lFolder, lProcedure, lOther, "N");
            long lIdDoc = isrFolder.GetFolderDocumentId(Db, lFolder, false, "C_HTR/001");

            isrTrackRecordItem lItem = new isrTrackRecordItem(Db);
            lItem.IdDocument = lIdDoc;
            var lChecked = new System.Collections.Hashtable { { lPartner.ToString(), true }, { lOther.ToString(), true } };
            long lId = lItem.Save(1, "tester", lChecked, new[] { new isrQuestionnaire.Answer { IdTemplateQuestion = 102, IdTemplateAnswer = 1022 } });
            Assert.True(lId > 0);

            isrTrackRecordItem lLoaded = new isrTrackRecordItem(Db, lId);
            Assert.Equal(2, lLoaded.GetPartnerList(true).Rows.Count);
            Assert.Equal(lPartner, Db.GetLongResult("SELECT IDPARTNER FROM RM_QUESTIONNAIRE WHERE IDQUESTIONNAIRE = " + lLoaded.mQuestionnaire.ID, null));
            Assert.Equal("Delta a.s.,Beta s.r.o.", isrTrackRecordItem.GetItems(Db, lIdDoc).Rows[0]["PARTNERS"]);

            // A second item takes Beta over; the first keeps Delta alone.
            isrTrackRecordItem lSecond = new isrTrackRecordItem(Db);
            lSecond.IdDocument = lIdDoc;
            lSecond.Save(1, "tester", new System.Collections.Hashtable { { lPartner.ToString(), false }, { lOther.ToString(), true } }, new isrQuestionnaire.Answer[0]);
            DataTable lItems = isrTrackRecordItem.GetItems(Db, lIdDoc);
            Assert.Equal(2, lItems.Rows.Count);
            Assert.Equal("Delta a.s.", lItems.Select("IDDOCUMENTITEM = " + lId)[0]["PARTNERS"]);
            Assert.Equal("Beta s.r.o.", lItems.Select("IDDOCUMENTITEM = " + lSecond.ID)[0]["PARTNERS"]);
        }

        /// <summary>The web application's setting the standpoint's save splits its statement by.</summary>
        private static void SegmentLength(int aLength)
        {
            System.Collections.Specialized.NameValueCollection lSettings = System.Configuration.ConfigurationManager.AppSettings;
            typeof(System.Collections.Specialized.NameObjectCollectionBase).GetProperty("IsReadOnly", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(lSettings, false, null);
            lSettings["DbSegmentLength"] = aLength.ToString();
        }

        [Fact]
        public void StandpointKeepsItsLongStatement()
        {
            SegmentLength(1000);
            long lPartner, lProcedure;
            long lFolder = Folder(out lPartner, out lProcedure);
            long lIdDoc = isrFolder.GetFolderDocumentId(Db, lFolder, false, "C_STAP/001");
            long lReason = NewId();
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, VALIDFROM, VALIDTO) VALUES (@P0, 84012, 'DATA', 'Chybí data', 'Missing data', @P1, @P2)", lReason, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            long lUser = NewId();
            Sql("INSERT INTO RM_USER (IDUSER, FIRSTNAME, SURNAME) VALUES (@P0, 'Petr', 'Riziko')", lUser);

            isrStandpoint lNew = new isrStandpoint(Db, WfDb, "CZ");
            lNew.IdDocument = lIdDoc;
            lNew.Agree = "N";
            lNew.ReturnReason = "DATA";
            lNew.IdApprovalProcedure = lProcedure;
            lNew.Reason = new string('a', 2000) + new string('b', 500);
            lNew.InternalInstructions = "interní";
            lNew.Overruling = true;
            long lId = lNew.Save(lUser, "riziko");
            Assert.True(lId > 0);

            isrStandpoint lLoaded = new isrStandpoint(Db, WfDb, lId, "CZ");
            Assert.Equal(2500, lLoaded.Reason.Length);
            Assert.EndsWith("abbb", lLoaded.Reason.Substring(1996, 4) + lLoaded.Reason.Substring(2497));
            Assert.Equal("Nesouhlasím", lLoaded.AgreeText);
            Assert.Equal("DATA", lLoaded.ReturnReason);
            Assert.Equal("Chybí data", lLoaded.ReturnReasonText);
            Assert.True(lLoaded.Overruling);
            Assert.False(lLoaded.IsSimple);
            Assert.Equal("interní", lLoaded.InternalInstructions);
            Assert.True(lLoaded.IdStepCreatedAt > 0);

            DataTable lList = isrStandpoint.GetStandpoints(Db, WfDb, lIdDoc, "CZ");
            Assert.Equal("Riziko Petr", lList.Rows[0]["USERNAME"]);
            System.Console.WriteLine("STEPNAME " + lList.Rows[0]["STEPNAME"] + " / " + isrStandpoint.GetStandpoints(Db, WfDb, lIdDoc, lProcedure).Rows.Count);
            Assert.True(isrStandpoint.ExistStandpointInCurrentStep(Db, WfDb, lIdDoc));
            Assert.True(isrStandpoint.ExistStandpointInCurrentStepByFolder(Db, WfDb, lFolder));
            Assert.Equal("N", isrStandpoint.GetCurrentStepResolution(Db, WfDb, lIdDoc));
            System.Console.WriteLine("STEPCODE " + isrStandpoint.GetStepCreatedAtCode(Db, WfDb, lId));
            Assert.Equal(3, isrStandpoint.GetResolutionList(Db).Rows.Count + 1);

            isrStandpoint.SaveCurrentInternalInstrInfo(Db, lIdDoc, "pokyny", true, DateTime.Now, lUser, 5);
            string lText; bool lVisible;
            isrStandpoint.LoadCurrentInternalInstrInfo(Db, lIdDoc, out lText, out lVisible);
            Assert.Equal("pokyny", lText);
            Assert.Equal("Riziko Petr", isrStandpoint.GetCurrentInternalInstrEditions(Db, lIdDoc).Rows[0]["INTERNALINSTR_USERNAME"]);
            isrStandpoint.SaveCurrentConditionEC(Db, lIdDoc, "podmínka", true);
            isrStandpoint.LoadCurrentConditionEC(Db, lIdDoc, out lText, out lVisible);
            Assert.Equal("podmínka", lText);
            isrStandpoint.SaveCurrentOverruling(Db, lIdDoc, true);
            bool lOverruling;
            isrStandpoint.LoadCurrentOverruling(Db, lIdDoc, out lOverruling);
            Assert.True(lOverruling);
            isrStandpoint.SaveIsSimple(Db, lIdDoc, true);
            Assert.True(isrStandpoint.LoadIsSimple(Db, lIdDoc));
            lLoaded.SaveLevelIII_Industry(true);
            Assert.True(isrStandpoint.LevelIII_Industry(Db, lId));

            isrStandpoint.RemoveStandpoint(Db, lId, "riziko");
            Assert.Equal(0, isrStandpoint.GetStandpoints(Db, WfDb, lIdDoc, "CZ").Rows.Count);
        }

        private long User(string aFirstName, string aSurname)
        {
            long lId = NewId();
            Sql("INSERT INTO RM_USER (IDUSER, FIRSTNAME, SURNAME) VALUES (@P0, @P1, @P2)", lId, aFirstName, aSurname);
            return lId;
        }

        [Fact]
        public void RequestedStandpointIsAcceptedAndAnswered()
        {
            long lPartner, lProcedure;
            long lFolder = Folder(out lPartner, out lProcedure);
            isrDocument lDoc = new isrDocument(Db);
            long lIdDoc = lDoc.CreateEmptyDocument("C_RSTA/001", "INPROCESS", lPartner, "N", 1, "tester");
            lDoc.AddDocumentToFolder(lFolder, "tester");
            long lAsking = User("Adam", "Obchodník"), lFirst = User("Bára", "Bílá"), lSecond = User("Cyril", "Černý");

            isrReqStandpoint lRequest = new isrReqStandpoint(Db);
            lRequest.IdDocument = lIdDoc;
            lRequest.StandpointRequest = "Prosím o stanovisko k zajištění";
            lRequest.RequestDate = DateTime.Now.AddMinutes(-5);
            lRequest.IdUserRequesting = lAsking;
            lRequest.IdApprovalProcedure = lProcedure;
            long lId = lRequest.SaveRequest(lFirst + ", " + lSecond, lAsking, "obchodnik");
            DataRow lRow = isrReqStandpoint.GetStandpoints(Db, lIdDoc, lProcedure).Rows[0];
            Assert.Equal("vyžádáno od Bílá Bára, Černý Cyril", lRow["RESPONDENTUSERNAME"]);
            Assert.Equal("Obchodník Adam", lRow["REQUESTINGUSERNAME"]);
            Assert.Equal(lId, isrReqStandpoint.GetRequiredStandpointForUser(Db, lFolder, lSecond));

            isrReqStandpoint lTaken = new isrReqStandpoint(Db, lId);
            Assert.Equal("Prosím o stanovisko k zajištění", lTaken.StandpointRequest);
            lTaken.IdUserRespondent = lSecond;
            lTaken.AcceptRequest(lSecond, "cerny");
            Assert.True(lTaken.IsUserRespondent(lSecond));
            Assert.Equal(long.MinValue, isrReqStandpoint.GetRequiredStandpointForUser(Db, lFolder, lFirst));
            lTaken.StandpointResponse = "Rozpracováno";
            lTaken.SaveResponseTransit(lSecond, "cerny");
            lRow = isrReqStandpoint.GetStandpoints(Db, lIdDoc, lProcedure).Rows[0];
            Assert.Equal("řeší Černý Cyril", lRow["RESPONDENTUSERNAME"]);
            Assert.Equal("", lRow["RESPONSETEXT"]);

            lTaken.StandpointResponse = "Zajištění je dostatečné";
            lTaken.ResponseDate = DateTime.Now;
            lTaken.SaveResponse(lSecond, "cerny");
            lRow = isrReqStandpoint.GetStandpoints(Db, lIdDoc, lProcedure).Rows[0];
            Assert.Equal("Černý Cyril", lRow["RESPONDENTUSERNAME"]);
            Assert.Equal("Zajištění je dostatečné", lRow["RESPONSETEXT"]);
            Assert.False(new isrReqStandpoint(Db, lId).IsUserRespondent(lSecond));

            // The respondent's paper, delivered by another channel, is the document's main analysis.
            isrUSDoc lPaper = new isrUSDoc(Db);
            lPaper.IdDocument = lIdDoc;
            lPaper.Name = "Posudek zajištění";
            lPaper.IdRequiredStandpoint = lId;
            lPaper.IdApprovalProcedure = lProcedure;
            long lIdPaper = lPaper.Save(null, "", "cerny", lSecond);
            isrStructAnalysis.SetMainAnalysis(Db, lIdDoc, lIdPaper, "cerny");
            Assert.Equal(lIdPaper, isrStructAnalysis.GetMainAnalysisIdUsDoc(Db, lIdDoc));
            DataRow lPaperRow = isrUSDoc.GetDocumentUSDocs(Db, lIdDoc, lProcedure).Rows[0];
            Assert.Equal(lId, Convert.ToInt64(lPaperRow["IDREQSTANDPOINT"]));
            Assert.Equal("Y", lPaperRow["MAIN"]);
            Assert.Equal("Ano", lPaperRow["OTHERCHANNEL"]);
            Assert.True(new isrUSDoc(Db, lIdPaper).OtherChannel);
        }

        [Fact]
        public void ClientStandpointKeepsAgreementAndReason()
        {
            long lReason = NewId();
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, VALIDFROM, VALIDTO) VALUES (@P0, 1024, 'PRICE', 'Cena', @P1, @P2)", lReason, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            Sql("INSERT INTO RM_LANGUAGETEXT (OBJECTTYPE, ID0, CODELANGUAGE, VALUE, VALIDFROM, VALIDTO) VALUES ('LIST', @P0, 'CZ', 'Vysoká cena', @P1, @P2)", lReason, DateTime.Now.AddDays(-1), Lib.sMaxDate);

            isrClientStandpoint lNew = new isrClientStandpoint(Db);
            Assert.True(lNew.SetDocumentType("C_CSTA/001"));
            lNew.ClientAgreement = "N";
            lNew.IdDisagreementReason = lReason;
            long lId = lNew.Save(1, "tester");
            isrClientStandpoint lLoaded = new isrClientStandpoint(Db, lId);
            Assert.Equal("N", lLoaded.ClientAgreement);
            Assert.Equal(lReason, lLoaded.IdDisagreementReason);
            Assert.Contains("Vysoká cena", isrClientStandpoint.GetDisagreeReasons(Db, "CZ").Rows.Cast<DataRow>().Select(r => r["VALUE"]));
            Assert.Equal("NULL", new isrClientStandpoint(Db).ClientAgreement);
        }
    }
}
