/*
 * Tests that drive isrNest against the ISR database opened by HostTest. Each test inserts its own
 * users, partners or list items under fresh ids, then saves a nest and its user, partner, industry
 * and region links. Each link save takes one DataTable of rows to add and one of rows to remove.
 * The tests then reload the nest, search for it or query the link tables directly. This checks
 * display names, language-dependent names, the closing of validity rows and how the saves behave
 * inside transactions.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so each test gets a
    /// fresh HttpContext, session and pair of database connections from the HostTest constructor.
    /// </summary>
    public class NestTests : HostTest
    {
        /// <summary>A table of link rows as a page hands them in: columns named, one row per value array.</summary>
        private static DataTable Rows(string aColumns, params object[][] aRows)
        {
            DataTable lTable = new DataTable();
            // The names are split on bare commas with no trimming, and each column keeps
            // DataTable's default string type.
            foreach (string lColumn in aColumns.Split(','))
                lTable.Columns.Add(lColumn);
            // Each value array is matched to the columns by position, so its order must follow the
            // column list.
            foreach (object[] lRow in aRows)
                lTable.Rows.Add(lRow);
            return lTable;
        }

        private long User(string aFirstName, string aSurname)
        {
            long lId = NewId();
            // LOGIN is built from the id so that repeated runs never insert the same login twice.
            Sql("INSERT INTO RM_USER (IDUSER, LOGIN, FIRSTNAME, SURNAME) VALUES (@P0, @P1, @P2, @P3)", lId, "u" + lId, aFirstName, aSurname);
            return lId;
        }

        /// <summary>The industry (an item of the sectors' industries) with the code, as the nest page offers it.</summary>
        private long Industry(string aCode)
        {
            // The code must already exist as a list item in the database, because no test inserts
            // these industries; the lookup is made with the CZ language.
            return Lib.GetIdListByCode(Db, isrApprovalAttributeDoc.INDUSTRY_LISTGROUPCODE, aCode, "CZ");
        }

        /// <summary>The region (C_ANA_REGION) with the code, as the nest page offers it.</summary>
        private long Region(string aCode)
        {
            return Lib.GetIdListByCode(Db, "C_ANA_REGION", aCode, "CZ");
        }

        /// <summary>
        /// aType2 is an object so that callers can pass DBNull.Value. The two identifiers get
        /// different prefixes, IC and RC, so the asserts can tell which one a partner shows.
        /// </summary>
        private long Partner(long aType, object aType2, string aName, string aFirstName, string aSurname)
        {
            long lId = NewId();
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE, IDPARTNERTYPE2, NAME, FIRSTNAME1, SURNAME, IDENTNUMBER, IDENTIFICATIONNUMBER) VALUES (@P0, @P1, @P2, @P3, @P4, @P5, @P6, @P7)",
                lId, aType, aType2, aName, aFirstName, aSurname, "IC" + lId, "RC" + lId);
            return lId;
        }

        [Fact]
        public void NestIsCreatedFilledAndLoaded()
        {
            // The user types 1, 2 and 3 passed at the SaveNestUsers call make these three the
            // senior RM, an RM and a CA, as the later asserts on the loaded nest confirm.
            long lSenior = User("Jan", "Novák"), lRm = User("Eva", "Malá"), lCa = User("Petr", "Dvořák");
            long lFirm = Partner(1, DBNull.Value, "Alfa a.s.", null, null);
            long lIndustry = Industry("IND_ENG"), lRegion = Region("MORAVA");

            isrNest lNest = new isrNest(Db, "CZ");
            lNest.Name = "Skupina Alfa";
            // Save returns the new id; the first argument is a user id and the second is the name
            // recorded as editor.
            long lId = lNest.Save(lSenior, "tester");
            Assert.True(lId > 0);
            // A null second table means nothing is removed in this call.
            Assert.True(lNest.SaveNestUsers(Rows("IDUSER,IDNESTUSERTYPE", new object[] { lSenior, 1 }, new object[] { lRm, 2 }, new object[] { lCa, 3 }), null, lSenior, "tester"));
            Assert.True(lNest.SaveNestPartners(Rows("IDPARTNER", new object[] { lFirm }), null, lSenior, "tester"));
            // DtNestPartners is already filled on the same object after the save, without
            // reloading the nest.
            Assert.Equal("Alfa a.s.", lNest.DtNestPartners[0].PARTNERNAME);
            Assert.True(lNest.SaveNestIndustries(Rows("IDLIST", new object[] { lIndustry }), null, "tester"));
            Assert.True(lNest.SaveNestRegions(Rows("IDLIST", new object[] { lRegion }), null, "tester"));

            isrNest lLoaded = new isrNest(Db, lId, "CZ");
            Assert.Equal("Skupina Alfa", lLoaded.Name);
            Assert.Equal("CORPNEST", lLoaded.DR.CODE);
            // A new nest gets the CORPNEST code and an open-ended validity that ends on
            // 2099-12-31.
            Assert.Equal(new DateTime(2099, 12, 31), lLoaded.DR.VALIDTO);
            Assert.Equal(lSenior, Convert.ToInt64(lLoaded.IdSeniorRM));
            // Display names are surname then first name, e.g. Novák and Jan give "Novák Jan".
            Assert.Equal("Novák Jan", lLoaded.SeniorRM_DisplayName);
            Assert.Equal("Malá Eva", lLoaded.RM.Rows.Cast<DataRow>().Single()["DISPLAYNAME"]);
            Assert.Equal("Dvořák Petr", lLoaded.CA.Rows.Cast<DataRow>().Single()["DISPLAYNAME"]);
            Assert.Equal("IC" + lFirm, lLoaded.DtNestPartners[0].PARTNERIDENT);
            Assert.Equal("Strojírenství", lLoaded.Industries[0].NAME);
            Assert.Equal("Morava", lLoaded.Regions[0].NAME);
            // Loading the same nest with ENG picks the English region name instead of the Czech
            // one.
            Assert.Equal("Moravia", new isrNest(Db, lId, "ENG").Regions[0].NAME);
        }

        [Fact]
        public void NestIsRenamedAndFoundByName()
        {
            long lFirst = Industry("IND_CHEM"), lSecond = Industry("IND_ENER"), lExpired = NewId();
            // The SELECT places the extra item in the industries' list group; its validity ended
            // an hour ago.
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, VALIDFROM, VALIDTO) SELECT @P0, IDLISTGROUP, 'IND_TEX', 'Textil', 'Textiles', @P1, @P2 FROM RM_LISTGROUP WHERE CODE = @P3",
                lExpired, DateTime.Now.AddDays(-1), DateTime.Now.AddHours(-1), isrApprovalAttributeDoc.INDUSTRY_LISTGROUPCODE);
            // lTag keeps the names unique across runs, so the search below matches only this nest.
            long lTag = NewId();
            isrNest lNest = new isrNest(Db, "ENG");
            lNest.Name = "Beta " + lTag;
            long lId = lNest.Save(1, "tester");
            lNest.SaveNestIndustries(Rows("IDLIST", new object[] { lFirst }, new object[] { lSecond }, new object[] { lExpired }), null, "tester");

            isrNest lLoaded = new isrNest(Db, lId, "ENG");
            lLoaded.Name = "Gamma Holding " + lTag;
            // Saving a loaded nest returns its existing id rather than a new one, and records the
            // second argument as the last editor.
            Assert.Equal(lId, lLoaded.Save(1, "editor"));
            Assert.Equal("editor", Db.GetResult("SELECT LASTLYEDITEDBY FROM ID_NEST WHERE IDNEST = " + lId, null));

            // The search ignores case and treats * as a wildcard: "gamma*" plus the tag matches
            // "Gamma Holding " plus the tag, and Single() demands exactly one hit.
            DataRow lFound = isrNest.SearchNest(Db, "gamma*" + lTag, "ENG").Rows.Cast<DataRow>().Single();
            Assert.Equal(lId, Convert.ToInt64(lFound["IDNEST"]));
            // An industry whose list item has expired is left out.
            Assert.Equal(new[] { "Chemistry", "Energy" }, ((string)lFound["INDUSTRY"]).Split(new[] { ", " }, StringSplitOptions.None).OrderBy(n => n));
            // A nest with no regions yields an empty string here, not DBNull.
            Assert.Equal(string.Empty, lFound["REGION"]);
            // The name before the rename no longer matches.
            Assert.Empty(isrNest.SearchNest(Db, "beta " + lTag, "ENG").Rows);
        }

        [Fact]
        public void RankingParameterKeepsItsFraction()
        {
            isrNest lNest = new isrNest(Db, "CZ");
            lNest.GlobalNestRankingParameter = 2.75m;
            // The value read back must equal 2.75 exactly, fraction included.
            Assert.Equal(2.75m, lNest.GlobalNestRankingParameter);
        }
        [Fact]
        public void RemovedLinksCloseOnlyTheCurrentRow()
        {
            long lSenior = User("Jan", "Starý"), lRm = User("Eva", "Nová");
            long lFirm = Partner(3, DBNull.Value, "Delta s.r.o.", null, null);
            long lIndustry = Industry("IND_CONS");
            isrNest lNest = new isrNest(Db, "CZ");
            lNest.Name = "Delta";
            long lId = lNest.Save(1, "tester");
            // The same one-row table is reused below to remove the RM and to add the RM back.
            DataTable lRmRow = Rows("IDUSER,IDNESTUSERTYPE", new object[] { lRm, 2 });
            Assert.True(lNest.SaveNestUsers(Rows("IDUSER,IDNESTUSERTYPE", new object[] { lSenior, 1 }, new object[] { lRm, 2 }), null, 1, "tester"));
            lNest.SaveNestPartners(Rows("IDPARTNER", new object[] { lFirm }), null, 1, "tester");
            lNest.SaveNestIndustries(Rows("IDLIST", new object[] { lIndustry }), null, "tester");

            // The RM leaves, comes back and leaves again: each removal closes the one current row.
            Assert.True(lNest.SaveNestUsers(null, lRmRow, 1, "tester"));
            Assert.True(lNest.SaveNestUsers(lRmRow, null, 1, "tester"));
            Assert.True(lNest.SaveNestUsers(null, Rows("IDUSER,IDNESTUSERTYPE", new object[] { lSenior, 1 }, new object[] { lRm, 2 }), 1, "tester"));
            // Three rows end up closed: the RM's first row, the RM's second row after the return,
            // and the senior's row.
            Assert.Equal(3L, Db.GetLongResult("SELECT COUNT(*) FROM ID_NESTUSER WHERE IDNEST = " + lId + " AND VALIDTO < SYSDATE", null));
            // Removing a user who is not in the nest fails the row check.
            Assert.False(lNest.SaveNestUsers(null, lRmRow, 1, "tester"));

            lNest.SaveNestPartners(null, Rows("IDPARTNER", new object[] { lFirm }), 1, "tester");
            // Removing the only partner leaves the reloaded partner table empty.
            Assert.Empty(lNest.DtNestPartners);
            // A link closed earlier keeps its end when the industry or region leaves again.
            long lRegion = Region("CECHY");
            lNest.SaveNestRegions(Rows("IDLIST", new object[] { lRegion }), null, "tester");
            DateTime lEnded = DateTime.Today.AddDays(-7);
            // Each of the two inserts adds an older link that ended a week ago, next to the
            // current one for the same item.
            Sql("INSERT INTO ID_NESTINDUSTRY (IDNESTINDUSTRY, IDNEST, IDINDUSTRY, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lId, lIndustry, lEnded.AddDays(-7), lEnded);
            Sql("INSERT INTO ID_NESTREGION (IDNESTREGION, IDNEST, IDREGION, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lId, lRegion, lEnded.AddDays(-7), lEnded);
            lNest.SaveNestIndustries(null, Rows("IDLIST", new object[] { lIndustry }), "tester");
            lNest.SaveNestRegions(null, Rows("IDLIST", new object[] { lRegion }), "tester");
            // Closing the current rows sets an end later than lEnded, so MIN(VALIDTO) stays at
            // lEnded only if the older row was left as it was.
            Assert.Equal(lEnded, Db.GetDataTable("SELECT MIN(VALIDTO) FROM ID_NESTINDUSTRY WHERE IDNEST = " + lId, null).Rows[0][0]);
            Assert.Equal(lEnded, Db.GetDataTable("SELECT MIN(VALIDTO) FROM ID_NESTREGION WHERE IDNEST = " + lId, null).Rows[0][0]);

            isrNest lLoaded = new isrNest(Db, lId, "CZ");
            // After every link has been removed, the reloaded nest has no users, no senior RM, an
            // empty display name and no industries.
            Assert.Empty(lLoaded.DtNestUsers);
            Assert.Null(lLoaded.SeniorRM);
            Assert.Null(lLoaded.IdSeniorRM);
            Assert.Equal(string.Empty, lLoaded.SeniorRM_DisplayName);
            Assert.Empty(lLoaded.Industries);
            // Load returns false for ids that match no nest, here 0 and long.MinValue.
            Assert.False(lLoaded.Load(0));
            Assert.False(lLoaded.Load(long.MinValue));
        }

        [Fact]
        public void PartnerShowsCompanyOrPersonNameByType()
        {
            // Type 1 and type 4 with second type 3 show NAME and the IC identifier. Type 4 with
            // second type 2 and type 2 show surname then first name and the RC identifier, as the
            // asserts below check.
            long lCompany = Partner(1, DBNull.Value, "Omega a.s.", null, null);
            long lBranch = Partner(4, 3, "Omega odštěpný závod", null, null);
            long lTrader = Partner(4, 2, "-", "Karel", "Veselý");
            long lPerson = Partner(2, DBNull.Value, "-", "Jana", "Horká");
            isrNest lNest = new isrNest(Db, "CZ");
            lNest.Name = "Omega";
            lNest.Save(1, "tester");
            lNest.SaveNestPartners(Rows("IDPARTNER", new object[] { lCompany }, new object[] { lBranch }, new object[] { lTrader }, new object[] { lPerson }), null, 1, "tester");

            // The rows are keyed by partner id, each as "name|identifier", so that each partner
            // can be checked on its own.
            var lShown = lNest.DtNestPartners.Rows.Cast<DataRow>().ToDictionary(r => Convert.ToInt64(r["IDPARTNER"]), r => r["PARTNERNAME"] + "|" + r["PARTNERIDENT"]);
            Assert.Equal("Omega a.s.|IC" + lCompany, lShown[lCompany]);
            Assert.Equal("Omega odštěpný závod|IC" + lBranch, lShown[lBranch]);
            Assert.Equal("Veselý Karel|RC" + lTrader, lShown[lTrader]);
            Assert.Equal("Horká Jana|RC" + lPerson, lShown[lPerson]);
        }

        [Fact]
        public void IndustryAndRegionSavesFollowTheTransaction()
        {
            long lRegion = Region("CECHY"), lOther = Region("SLEZSKO");
            isrNest lNest = new isrNest(Db, "CZ");
            lNest.Name = "Kappa";
            long lId = lNest.Save(1, "tester");
            lNest.SaveNestRegions(Rows("IDLIST", new object[] { lRegion }), null, "tester");

            // A failing row undoes the whole call, the removal before it too, and reaches the caller.
            Assert.ThrowsAny<Exception>(() => lNest.SaveNestRegions(Rows("IDLIST", new object[] { -1L }), Rows("IDLIST", new object[] { lRegion }), "tester"));
            // Čechy is still listed, which shows the removal made in the failing call was rolled
            // back.
            Assert.Equal("Čechy", isrNest.GetRegions(Db, lId, "CZ"));

            // Inside the caller's transaction the caller decides.
            Assert.True(Db.BeginTransaction());
            Assert.True(lNest.SaveNestRegions(Rows("IDLIST", new object[] { lOther }), null, "tester"));
            // The region id lOther is also saved as an industry here; neither save commits.
            Assert.True(lNest.SaveNestIndustries(Rows("IDLIST", new object[] { lOther }), null, "tester"));
            // Both saves leave the caller's transaction open.
            Assert.True(Db.IsTransactionOpen);
            Db.RollbackTransaction();
            Assert.Equal("Čechy", isrNest.GetRegions(Db, lId, "CZ"));
            // After the rollback, neither link added inside the transaction remains, and a nest
            // with no industries yields an empty string.
            Assert.Equal(string.Empty, isrNest.GetIndustries(Db, lId, "CZ"));
        }
    }
}
