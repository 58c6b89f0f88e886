using System;
using System.Data;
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
    }
}
