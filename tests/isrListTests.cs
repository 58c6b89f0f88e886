/*
 * xUnit tests that call isrList against the database and helpers supplied by HostTest (Db and
 * Sql). They check language texts, covenant and collateral permission checks, go-live dates,
 * country ratings, drop-down tables with an empty first row, fixed yes/no choices, numbering
 * tables and collateral rating bands.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    public class isrListTests : HostTest
    {
        [Fact]
        public void CachedLookupsAndAllowedChecks()
        {
            // The texts of a client's disagreement reason (list 1024) by object type and language.
            Assert.Equal("The price is too high", isrList.GetLanguageText(Db, "LIST", 94311, "ENG"));
            // The same id under another object type gives an empty string, not an exception.
            Assert.Equal(string.Empty, isrList.GetLanguageText(Db, "DOCTYPE", 94311, "ENG"));
            Assert.Contains("ENG", isrList.GetLanguages(Db).Select().Select(r => (string)r["CODE"]));

            // The shipped FX forward (derivatives) takes no covenant C_TC_COV1 and no collateral
            // C_TC_COL01; that condition names no sublimit, so a check for a sublimit passes.
            const long FX_FORWARD = 91044, DERIVATIVES = 91022;
            Assert.False(isrList.IsCovenantAllowed(Db, 85031, FX_FORWARD, DERIVATIVES));
            Assert.True(isrList.IsCovenantAllowed(Db, 85032, FX_FORWARD, DERIVATIVES));
            Assert.False(isrList.IsCollateralAllowed(Db, 85071, FX_FORWARD, DERIVATIVES, null));
            Assert.True(isrList.IsCollateralAllowed(Db, 85071, FX_FORWARD, DERIVATIVES, 91051L));
            Assert.True(isrList.IsCollateralAllowed(Db, 85072, FX_FORWARD, DERIVATIVES, null));
        }

        [Fact]
        public void GoLiveDatesAndCountryRating()
        {
            Assert.Equal(new DateTime(2019, 4, 1), isrList.GetDateSiebelGoLive(Db));
            Assert.Equal(new DateTime(2021, 1, 1), isrList.GetDateEnhancedGoLive(Db));

            // The rating is valid from yesterday until Lib.sMaxDate, so the current date falls
            // inside its validity range.
            Sql("INSERT INTO ID_COUNTRYRATING (CODE, RATING, VALIDFROM, VALIDTO) VALUES ('SK', 'A+', @P0, @P1)", DateTime.Now.AddDays(-1), Lib.sMaxDate);
            Assert.Equal("A+", isrList.GetCountryRating(Db, "SK"));
            // A country code with no rating row gives an empty string.
            Assert.Equal(string.Empty, isrList.GetCountryRating(Db, "XX"));
        }

        [Fact]
        public void ListDropDownsGetTheirEmptyRow()
        {
            DataTable lUnits = isrList.PAMUnitWithEmpty(Db, "CZ");
            // Row 0 is the added empty row with IDLIST -1, so real entries begin at row 1.
            Assert.Equal(-1L, Convert.ToInt64(lUnits.Rows[0]["IDLIST"]));
            Assert.Equal("RBCZ", lUnits.Rows[1]["CODE"]);
            Assert.Equal("Management board", isrList.ForInfoWithEmpty(Db, "ENG").Rows[1]["NAME"]);
            Assert.Equal("LP_COMPLIANT", isrList.LendingPolicyWithEmpty(Db, "CZ").Rows[1]["CODE"]);
            // Each page gets its own empty row; the shared list keeps none.
            foreach (int lPage in new[] { 1, 2 })
                Assert.Single(isrList.ForInfoWithEmpty(Db, "CZ").Select("IDLIST = -1"));
            // Run after the two WithEmpty calls, this shows that those calls left the plain
            // ForInfo table without an empty row.
            Assert.Empty(isrList.ForInfo(Db, "CZ").Select("IDLIST = -1"));
        }

        [Fact]
        public void FixedChoicesAndBands()
        {
            // The not-relevant choice X comes after N and Y.
            Assert.Equal(new[] { "N", "Y", "X" }, isrList.GetNoYesTableWithNotRelevant("ENG").Select().Select(r => (string)r["CODE"]));
            Assert.Equal("NULL", isrList.GetYesNoTableWithEmpty("CZ").Rows[0]["CODE"]);
            Assert.Equal("Nerelevantní", isrList.GetYesNoValue("X", "CZ"));
            // For the unhandled language DE the code itself is returned.
            Assert.Equal("Y", isrList.GetYesNoValue("Y", "DE"));
            // A count of 2 with true gives three texts, 0 through 2.
            Assert.Equal(new[] { "0", "1", "2" }, isrList.GetNumberingTable(2, true).Select().Select(r => (string)r["TEXT"]));
            Assert.Equal("5,0", isrList.GetRatingCollateral(4.99));
            // The bands use a comma decimal separator; 4.99 gives "5,0" but 5 already gives "4,5",
            // so the boundary value belongs to the better band.
            Assert.Equal("4,5", isrList.GetRatingCollateral(5));
            Assert.Equal("1,0", isrList.GetRatingCollateral(95));
            // Input that is not numeric gives an empty string instead of throwing.
            Assert.Equal(string.Empty, isrList.GetRatingCollateral("x"));
        }

        private static void HttpCacheClear(params string[] aKeys)
        {
            // Each key is removed from the current HttpContext cache, so an HttpContext must be
            // present.
            foreach (string lKey in aKeys)
                System.Web.HttpContext.Current.Cache.Remove(lKey);
        }
    }
}
