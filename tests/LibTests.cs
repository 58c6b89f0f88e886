/*
 * Tests the shared helpers of Lib against the ISR database that HostTest opens. Each test inserts
 * its own rows under ids from NewId, and under codes built from them, so its lists, sequences and
 * users are new to both the cache and the tables. It then checks what the helpers read back: code
 * lists by language and validity and their cached variants, per-code sequence numbers, team
 * membership, country and bank lookups, the stored user language, and the parsing, data reader and
 * table extensions.
 */
using System;
using System.Data;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    public class LibTests : HostTest
    {
        private long AddListGroup(string aCode)
        {
            long lId = NewId();
            Sql("INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (@P0, @P1, @P1)", lId, aCode);
            return lId;
        }

        /// <summary>
        /// Adds an item valid from yesterday up to aValidTo; its English name is the Czech one with
        /// " (en)" appended, which the ENG assertions below expect.
        /// </summary>
        private long AddListItem(long aIdGroup, string aCode, string aName, int aOrder, DateTime aValidTo)
        {
            long lId = NewId();
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, ORDERNUM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4, @P5, @P6, @P7)",
                lId, aIdGroup, aCode, aName, aName + " (en)", aOrder, DateTime.Now.AddDays(-1), aValidTo);
            return lId;
        }

        [Fact]
        public void CodeListsComeFromTheCacheByLanguageAndValidity()
        {
            // A code made from a fresh id gives a group that no cached list and no earlier run has
            // seen.
            string lGroup = "T" + NewId();
            long lGroupId = AddListGroup(lGroup);
            // B goes in before A but has the higher order number, so the A, B order asserted below
            // is not the insertion order.
            long lB = AddListItem(lGroupId, "B", "Béčko", 2, Lib.sMaxDate);
            long lA = AddListItem(lGroupId, "A", "Áčko", 1, Lib.sMaxDate);
            // Order 0 would put X first, but it expired an hour ago, so the valid list leaves it
            // out.
            long lOld = AddListItem(lGroupId, "X", "Staré", 0, DateTime.Now.AddHours(-1));

            // Only A and B are valid, so the list has these two rows; this first read fills the
            // cache entry that the checks after the next comment rely on.
            DataTable lList = Lib.GetCachedList(Db, lGroup, "CZ");
            Assert.Equal(new[] { "A", "B" }, new[] { lList.Rows[0]["CODE"], lList.Rows[1]["CODE"] });
            // An item is found both by its id, passed as an object, and by its code, passed as a
            // string; ENG returns the NAMEENG built in AddListItem.
            Assert.Equal("Áčko", Lib.GetListItemName(Db, lGroup, (object)lA, "CZ"));
            Assert.Equal("Béčko (en)", Lib.GetListItemName(Db, lGroup, "B", "ENG"));
            Assert.Equal(lB, Lib.GetIdListByCode(Db, lGroup, "B", "CZ"));
            // An expired code gives long.MinValue, the value for no item.
            Assert.Equal(long.MinValue, Lib.GetIdListByCode(Db, lGroup, "X", "CZ"));
            // The full list keeps expired items, so old records still resolve.
            Assert.Equal("X", Lib.GetListItem(Db, lGroup, lOld, "CZ").Rows[0]["CODE"]);
            // With the extra false argument the expired item's name still comes back, while the
            // service variant on the next line gives null or empty for it.
            Assert.Equal("Staré", Lib.GetListItemName(Db, lGroup, (object)lOld, "CZ", false));
            Assert.True(string.IsNullOrEmpty(Lib.GetListItemNameService(Db, lGroup, (object)lOld, "CZ")));

            // Later rows reach the database only after the cache entry goes.
            AddListItem(lGroupId, "C", "Céčko", 3, Lib.sMaxDate);
            // The cached list still has two rows, yet the name lookup on the next line already
            // finds C.
            Assert.Equal(2, Lib.GetCachedList(Db, lGroup, "CZ").Rows.Count);
            Assert.Equal("Céčko", Lib.GetListItemName(Db, lGroup, "C", "CZ"));

            // The list keeps only the codes asked for, in list order rather than array order, and
            // it includes C, which was added after the cache was filled.
            DataTable lOnly = Lib.GetCachedListOnlyWith(Db, lGroup, "CZ", new[] { "C", "A" });
            Assert.Equal(new object[] { "A", "C" }, new[] { lOnly.Rows[0]["CODE"], lOnly.Rows[1]["CODE"] });
            DataTable lWithEmpty = Lib.GetCachedListWithEmptyRow(Db, lGroup, "CZ");
            // Four rows: the empty row first, whose CODE is null, then the three valid items A, B
            // and C.
            Assert.Equal(4, lWithEmpty.Rows.Count);
            Assert.True(lWithEmpty.Rows[0].IsNull("CODE"));
            // This ordering, in ENG, puts A's English name first.
            DataTable lByCode = Lib.GetCachedListOrder2(Db, lGroup, "ENG");
            Assert.Equal("Áčko (en)", lByCode.Rows[0]["NAME"]);
        }

        [Fact]
        public void SequenceNumbersCountPerCode()
        {
            // Each code has its own counter starting at 1; the fresh id makes the code unused, and
            // appending X gives another new code that again starts at 1.
            string lCode = "AP/" + NewId() + "/";
            Assert.Equal(1, Lib.GetSequenceNextVal(Db, lCode));
            Assert.Equal(2, Lib.GetSequenceNextVal(Db, lCode));
            Assert.Equal(1, Lib.GetSequenceNextVal(Db, lCode + "X"));
        }

        [Fact]
        public void UsersShareATeamOnlyThroughCurrentEssTeamMemberships()
        {
            // U1 and U2 are current members of an ESS_TEAM group, and U3's membership there ended
            // yesterday; U3 and U4 share a current group of another type, and both that group and
            // its type row use lOtherGroup as id.
            long lTeam = NewId(), lOtherGroup = NewId(), lU1 = NewId(), lU2 = NewId(), lU3 = NewId(), lU4 = NewId();
            Sql("INSERT INTO RM_USERGROUPTYPE (IDUSERGROUPTYPE, CODE) VALUES (@P0, @P1)", lOtherGroup, "T" + lOtherGroup);
            Sql("INSERT INTO RM_USERGROUP (IDUSERGROUP, IDUSERGROUPTYPE, CODE) VALUES (@P0, (SELECT IDUSERGROUPTYPE FROM RM_USERGROUPTYPE WHERE CODE = 'ESS_TEAM'), 'TEAM')", lTeam);
            Sql("INSERT INTO RM_USERGROUP (IDUSERGROUP, IDUSERGROUPTYPE, CODE) VALUES (@P0, @P0, 'OTHER')", lOtherGroup);
            foreach (long lUser in new[] { lU1, lU2, lU3, lU4 })
                Sql("INSERT INTO RM_USER (IDUSER, NAME) VALUES (@P0, @P1)", lUser, "User " + lUser);
            // Each membership takes its id from the database sequence and starts ten days back, so
            // only the given end date decides whether it is current.
            Action<long, long, DateTime> lMember = (u, g, to) => Sql(
                "INSERT INTO RM_USERINGROUP (IDUSERINGROUP, IDUSER, IDUSERGROUP, VALIDFROM, VALIDTO) VALUES (RM_USERINGROUP_SEQ.NEXTVAL, @P0, @P1, @P2, @P3)",
                u, g, DateTime.Now.AddDays(-10), to);
            lMember(lU1, lTeam, Lib.sMaxDate);
            lMember(lU2, lTeam, Lib.sMaxDate);
            lMember(lU3, lTeam, DateTime.Now.AddDays(-1));
            lMember(lU3, lOtherGroup, Lib.sMaxDate);
            lMember(lU4, lOtherGroup, Lib.sMaxDate);

            Assert.True(Lib.AreUsersInSameTeam(Db, lU1, lU2));
            Assert.True(Lib.AreUsersInSameTeam(Db, lU1, lU1));
            // U3's team membership has ended, so U1 and U3 no longer share a team.
            Assert.False(Lib.AreUsersInSameTeam(Db, lU1, lU3));
            // U3 and U4 share a current group, but it is not of type ESS_TEAM.
            Assert.False(Lib.AreUsersInSameTeam(Db, lU3, lU4));
        }

        [Fact]
        public void CountriesBanksAndSignedPersonsResolve()
        {
            long lCountry = NewId(), lBank = NewId();
            // Each code is a letter plus the id's last five digits; for example, id 123456700
            // gives C56700.
            string lCountryCode = "C" + lCountry % 100000, lBankCode = "B" + lBank % 100000;
            Sql("INSERT INTO RM_COUNTRY (IDCOUNTRY, CODE, NAME, ORDERNUM) VALUES (@P0, @P1, 'Česko', 1)", lCountry, lCountryCode);
            Sql("INSERT INTO RM_BANK (IDBANK, CODE, NAME, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'Banka', @P2, @P3)", lBank, lBankCode, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            Assert.Equal("Česko", Lib.GetCountryName(Db, lCountry));
            // The list for a drop-down opens with an empty choice above every country.
            DataTable lWithEmpty = Lib.GetCachedCountriesWithEmpty(Db);
            Assert.Equal("", lWithEmpty.Rows[0]["NAME"].ToString());
            // The drop-down variant has exactly one row more than the plain cached list.
            Assert.Equal(Lib.GetCachedCountries(Db).Rows.Count + 1, lWithEmpty.Rows.Count);
            Assert.Equal(lCountry, Lib.GetIdCountryByCode(Db, lCountryCode));
            Assert.Equal(lBankCode + " (Banka)", Lib.GetBankItemCodeCombi(Db, lBank));
            Assert.Equal(lBank.ToString(), Lib.GetBankIdByCode(Db, lBankCode));

            // Signed persons are looked up by fixed codes, so any earlier rows with these codes
            // are removed and only 1, 2 and 4 exist.
            Sql("DELETE FROM RM_BANKSIGNEDPERSON WHERE CODE LIKE 'CORP_EXPOVER_PERS%'");
            foreach (int i in new[] { 1, 2, 4 })
                Sql("INSERT INTO RM_BANKSIGNEDPERSON (CODE, NAME, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3)", "CORP_EXPOVER_PERS" + i, "Person " + i, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            string[] lPersons;
            // The lookup stops at the first gap, so person 4 is not reached.
            Assert.Equal(2, Lib.GetBankOverviewSignedPersons(Db, out lPersons));
            Assert.Equal(new[] { "Person 1", "Person 2" }, lPersons);
        }

        [Fact]
        public void UserLanguageIsStored()
        {
            long lUser = NewId();
            // The user starts with CZ, and after the update the value is read straight from
            // RM_USER.
            Sql("INSERT INTO RM_USER (IDUSER, NAME, CODELANGUAGE) VALUES (@P0, 'U', 'CZ')", lUser);
            Lib.SetUserCodeLanguage(Db, lUser, "ENG");
            Assert.Equal("ENG", Db.GetResult("SELECT CODELANGUAGE FROM RM_USER WHERE IDUSER = " + lUser, null));
        }

        [Fact]
        public void InputRulesOfTheHelpers()
        {
            // The upper bound is inclusive: 5 passes for 1 to 5, 6 does not, and text that is not
            // a number fails.
            Assert.True(Lib.IsSelectedValueWithinLimits("5", 1, 5));
            Assert.False(Lib.IsSelectedValueWithinLimits("6", 1, 5));
            Assert.False(Lib.IsSelectedValueWithinLimits("x", 1, 5));
            // Dates parse in the day.month.year form, while the ISO form and a non-numeric decimal
            // both give null.
            Assert.Equal(new DateTime(2024, 12, 31), Lib.ToValidDate("31.12.2024"));
            Assert.Null(Lib.ToValidDate("2024-12-31"));
            Assert.Null(Lib.ToValidDecimal("abc"));

            // The reader runs on the connection from isor.Frame.Db over a single row: 1 reads as
            // true, 2 as false, NULL as null for a nullable bool, and the string as it stands.
            using (Oracle.DataAccess.Client.OracleCommand lCommand = isor.Frame.Db.GetConnection().CreateCommand())
            {
                lCommand.CommandText = "SELECT 1, 2, NULL, 'x' FROM DUAL";
                using (Oracle.DataAccess.Client.OracleDataReader lReader = lCommand.ExecuteReader())
                {
                    lReader.Read();
                    Assert.True(lReader.GetValueOrDefault<bool>(0));
                    Assert.False(lReader.GetValueOrDefault<bool>(1));
                    Assert.Null(lReader.GetValueOrDefault<bool?>(2));
                    Assert.Equal("x", lReader.GetValueOrDefault<string>(3));
                }
            }

            DataTable lPartners = new DataTable();
            lPartners.Columns.Add("IDPARTNER", typeof(long));
            lPartners.Columns.Add("PARTNER");
            lPartners.Rows.Add(7L, "Seven");
            // With true the one-row table keeps its one row; with false, a row with IDPARTNER 0 is
            // put first.
            lPartners.AddDummyPartner(true, "-");
            Assert.Equal(1, lPartners.Rows.Count);
            lPartners.AddDummyPartner(false, "-");
            Assert.Equal(0L, lPartners.Rows[0]["IDPARTNER"]);
        }
    }
}
