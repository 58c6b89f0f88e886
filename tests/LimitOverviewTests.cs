/*
 * Exercises isrLimitOverView and isrLimit against the ISR and WF databases. Each test starts with
 * Overview, which builds a folder, an approval procedure and a limit overview document for a fresh
 * user and partner, then creates the basic summaries. SaveLimit saves limits as the limit page
 * does. Loaded reads them back through a new isrLimitOverView, so each check sees what is stored
 * rather than what an earlier object held. Procedure opens a later round, Item adds list items and
 * clears their cached lists, Rate adds a one-day currency rate, and Amounts compares a row's
 * NEWEUR and NEWCZK.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using cz.belletix.isor.Frame;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    /// <summary>
    /// The limit overview document (C_OLI/001) as its pages use it: limits saved through isrLimit
    /// recount the summaries; the overview lists, orders, exports and keeps the overlimits and
    /// overdrawings with their history; covenants and collaterals are saved per partner.
    /// </summary>
    public class LimitOverviewTests : HostTest
    {
        /// <summary>
        /// Ids of NWU list items present in the database, used both as the IDNWU of limits and as
        /// IDLIST values in the NWU lists.
        /// </summary>
        private const long NWU_PRAGUE = 86031, NWU_BRNO = 86032, NWU_OSTRAVA = 86033;

        /// <summary>
        /// These are set by Overview, which each test calls first; mProduct and mFxProduct are
        /// fixed ids of products present in the database, and the rest are fresh.
        /// </summary>
        private long mUser, mPartner, mFolder, mAp, mDoc, mProduct, mFxProduct;
        private DateTime mRateDay;

        /// <summary>
        /// A folder in its first approval procedure and first in business, holding a new limit
        /// overview with its basic summaries; a client, two of the shipped products (the overdraft and
        /// the FX forward) and a day of the test's own, when the shipped EUR (25) and USD (20) rates hold.
        /// </summary>
        private void Overview()
        {
            mUser = NewId(); mPartner = NewId(); mFolder = NewId(); mAp = NewId(); mDoc = NewId(); mProduct = 91041; mFxProduct = 91044;
            // Rows start yesterday, so the current time falls between their VALIDFROM and VALIDTO.
            DateTime lFrom = DateTime.Now.AddDays(-1);
            Sql("INSERT INTO RM_USER (IDUSER, NAME, FIRSTNAME, SURNAME, SHORTNAME) VALUES (@P0, 'Jan Novák', 'Jan', 'Novák', 'novak')", mUser);
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE, NAME, IDENTNUMBER) VALUES (@P0, 1, 'Alfa a.s.', '12345678')", mPartner);
            Sql("INSERT INTO RM_FOLDER (IDFOLDER, IDFOLDERTYPE, IDFOLDERSTATETYPE, CODE, NAME) VALUES (@P0, 101, 2, 'AF/1', 'Spis')", mFolder);
            Sql("INSERT INTO RM_APPROVALPROCEDURE (IDAPPROVALPROCEDURE, IDFOLDER, IDAPPROVALPROCEDURETYPE, CREATEDAT) VALUES (@P0, @P1, 11101, @P2)", mAp, mFolder, lFrom);
            Sql("INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDFOLDER, BOOLEANVALUE, VALIDFROM, VALIDTO) VALUES (@P0, (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'FIRSTINBUSINESS'), @P1, 'Y', @P2, @P3)", NewId(), mFolder, lFrom, Lib.sMaxDate);
            Sql("INSERT INTO RM_DOCUMENT (IDDOCUMENT, IDDOCUMENTTYPE, IDDOCUMENTSTATETYPE, IDPARTNER, CODE) VALUES (@P0, 1001, 3, @P1, 'OLI/1')", mDoc, mPartner);
            Sql("INSERT INTO RM_DOCUMENTEX (IDDOCUMENT, FIRSTVERSINSTEP) VALUES (@P0, 'Y')", mDoc);
            Sql("INSERT INTO RM_DOCINFOLDER (IDDOCINFOLDER, IDFOLDER, IDDOCUMENT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), mFolder, mDoc, lFrom, Lib.sMaxDate);
            // The day moves by the fresh id modulo 7000, so the shift depends on the id; for
            // example, id 123456789 adds 4789 days.
            mRateDay = new DateTime(2031, 1, 1).AddDays(NewId() % 7000);
            // The current identity becomes the test user, with IdUser taking the id cast to int.
            UserIdentity.Current = new UserIdentity { IdUser = (int)mUser, ShortName = "novak", Name = "Jan Novák" };
            // The basic summaries created here are the rows that GetSummaryLimit reads in every
            // test.
            Assert.True(isrLimitOverView.CreateBasicLimits(Db, mDoc, mUser, "novak"));
        }

        /// <summary>The folder's next main approval procedure: the next round.</summary>
        private void Procedure(long aId)
        {
            // This has the same procedure type as the first one and is created now, so it becomes
            // the folder's latest.
            Sql("INSERT INTO RM_APPROVALPROCEDURE (IDAPPROVALPROCEDURE, IDFOLDER, IDAPPROVALPROCEDURETYPE, CREATEDAT) VALUES (@P0, @P1, 11101, @P2)", aId, mFolder, DateTime.Now);
        }

        /// <summary>A list item valid since yesterday in the list group with the code.</summary>
        private void Item(long aId, string aGroup, string aCode, string aName, string aNameEng = null, string aNote = null)
        {
            // The item joins its group through INSERT ... SELECT, so a missing group code inserts
            // nothing; the English name falls back to the Czech one.
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, NOTE, ORDERNUM, VALIDFROM, VALIDTO) SELECT @P0, IDLISTGROUP, @P1, @P2, @P3, @P4, 1, @P5, @P6 FROM RM_LISTGROUP WHERE CODE = @P7",
                aId, aCode, aName, aNameEng ?? aName, aNote, DateTime.Now.AddDays(-1), Lib.sMaxDate, aGroup);
            // The group's lists may be cached already (Lib.GetCachedList); the new item shows after they go.
            foreach (System.Collections.DictionaryEntry lEntry in System.Web.HttpRuntime.Cache)
                if (((string)lEntry.Key).StartsWith("Cache_" + aGroup + "_"))
                    System.Web.HttpRuntime.Cache.Remove((string)lEntry.Key);
        }

        private void Rate(long aIdCurrency, decimal aRate, DateTime aDay)
        {
            // The rate holds from aDay until one second before the next day; a midnight aDay
            // therefore covers that whole calendar day.
            Sql("INSERT INTO RM_CURRENCYRATE (IDCURRENCYRATE, IDCURRENCY, RATE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), aIdCurrency, aRate, aDay, aDay.AddDays(1).AddSeconds(-1));
        }

        /// <summary>A limit of the client as the limit page saves it (the amount in the limit's
        /// currency and in EUR), recounted at the rate day's noon.</summary>
        private long SaveLimit(string aSection, long aProduct, long aIdCurrency, decimal aNew, decimal aNewEur, long aIdNwu = 0)
        {
            // The item type is 100802 when an NWU is given and 100800 otherwise, and IdNWU is set
            // only in the first case.
            isrLimit lLimit = new isrLimit(Db, WfDb, "CZ");
            lLimit.IdDocument = mDoc;
            lLimit.IdDocumentItemType = aIdNwu > 0 ? 100802 : 100800;
            if (aIdNwu > 0) lLimit.IdNWU = aIdNwu;
            lLimit.LimitSection = aSection;
            lLimit.LimitName = "Limit " + aNew;
            lLimit.IdProduct = aProduct;
            lLimit.IdLimitCurrency = aIdCurrency;
            lLimit.New = aNew;
            lLimit.New_EUR = aNewEur;
            // The client is the limit's only partner, and the same empty table goes to all three
            // table arguments.
            DataTable lPartners = new DataTable();
            lPartners.Columns.Add("IDPARTNER", typeof(long));
            lPartners.Rows.Add(mPartner);
            lLimit.Partners = lPartners;
            DataTable lNone = new DataTable();
            long lId = lLimit.Save(lNone, lNone, lNone, null, null, null, false, mUser, "novak", mRateDay.AddHours(12));
            // Save returns the new item's id, which must be positive.
            Assert.True(lId > 0);
            return lId;
        }

        private isrLimitOverView Loaded()
        {
            // A new overview is built each time, so its rows come from the database after the last
            // save; GetLimits(false) must succeed.
            isrLimitOverView lOverview = new isrLimitOverView(Db, mDoc, "CZ");
            Assert.True(lOverview.GetLimits(false));
            return lOverview;
        }

        private static void Amounts(DataRow aRow, decimal aNewEur, decimal aNewCzk)
        {
            Assert.Equal(aNewEur, Convert.ToDecimal(aRow["NEWEUR"]));
            Assert.Equal(aNewCzk, Convert.ToDecimal(aRow["NEWCZK"]));
        }

        [Fact]
        public void SavingLimitsRecountsTheSummariesOfTheirSectionsAndOfTheGroup()
        {
            Overview();
            // RBCZ gets an EUR limit and a USD one; the NWU limit is in currency 1, whose 2 500
            // 000 comes through as NEWCZK unchanged.
            SaveLimit("RBCZ", mProduct, 2, 1000000m, 1000000m);
            SaveLimit("RBCZ", mFxProduct, 3, 500000m, 400000m);
            // This must return true; without it the NWU has no summaries until the page reads
            // them, as the second test shows.
            Assert.True(isrLimit.CheckNWUSection(Db, mDoc, NWU_PRAGUE, mUser, "novak"));
            SaveLimit("NWU", mProduct, 1, 2500000m, 100000m, NWU_PRAGUE);

            isrLimitOverView lOverview = Loaded();
            // The limit's own currency goes to CZK at the rate day: 1 000 000 EUR x 25, 500 000 USD x 20.
            Amounts(lOverview.GetSummaryLimit("RBCZ", isrLimitOverView.SUMLIMIT_INTERNAL), 1000000m, 25000000m);
            // FX holds only the USD limit: 400 000 EUR, and 500 000 × 20 = 10 000 000 CZK. Risk
            // adds both limits: 1 400 000 EUR and 35 000 000 CZK.
            Amounts(lOverview.GetSummaryLimit("RBCZ", isrLimitOverView.SUMLIMIT_FX), 400000m, 10000000m);
            Amounts(lOverview.GetSummaryLimit("RBCZ", isrLimitOverView.SUMLIMIT_RISK), 1400000m, 35000000m);
            Amounts(lOverview.GetNWUSummaryLimit(NWU_PRAGUE, isrLimitOverView.SUMLIMIT_INTERNAL), 100000m, 2500000m);
            Amounts(lOverview.GetNWUSummaryLimit(NWU_PRAGUE, isrLimitOverView.SUMLIMIT_RISK), 100000m, 2500000m);
            // The group sums the sections' summaries and the NWU's.
            Amounts(lOverview.GetSummaryLimit("RZBGroup", isrLimitOverView.SUMLIMIT_INTERNAL), 1100000m, 27500000m);
            // Internal is 1 000 000 + 100 000 EUR and 25 000 000 + 2 500 000 CZK, without the FX
            // limit; risk is 1 400 000 + 100 000 EUR and 35 000 000 + 2 500 000 CZK.
            Amounts(lOverview.GetSummaryLimit("RZBGroup", isrLimitOverView.SUMLIMIT_RISK), 1500000m, 37500000m);
            // RLCZ holds no limit, so its risk summary stays at zero.
            Amounts(lOverview.GetSummaryLimit("RLCZ", isrLimitOverView.SUMLIMIT_RISK), 0m, 0m);
        }

        [Fact]
        public void ASummarySetByHandIsNotRecountedAndItsModeDecidesWhatIsSummed()
        {
            Overview();
            isrLimitOverView lOverview = Loaded();
            isrLimit lRbcz = new isrLimit(Db, WfDb, Convert.ToInt64(lOverview.GetSummaryLimit("RBCZ", isrLimitOverView.SUMLIMIT_INTERNAL)["IDDOCUMENTITEM"]), "CZ");
            // Flag Y on the RBCZ internal summary stops its recount, so after a 1 000 000 EUR
            // limit is saved the summary still holds zero.
            lRbcz.SetAutomat("Y");
            SaveLimit("RBCZ", mProduct, 2, 1000000m, 1000000m);
            Amounts(Loaded().GetSummaryLimit("RBCZ", isrLimitOverView.SUMLIMIT_INTERNAL), 0m, 0m);

            // RLCZ in CZK: outstanding 50, existing 100, change 20, new 120 in both currencies.
            long lId = SaveLimit("RLCZ", mProduct, 1, 120m, 120m);
            // The saved limit is reloaded by id, and its amounts are set in both currencies before
            // a second save.
            isrLimit lLimit = new isrLimit(Db, WfDb, lId, "CZ");
            lLimit.Outstand = lLimit.Outstand_EUR = 50m;
            lLimit.Existing = lLimit.Existing_EUR = 100m;
            lLimit.Change = lLimit.Change_EUR = 20m;
            Assert.True(lLimit.Save(mUser, "novak", DateTime.Now) > 0);
            long lIdSum = Convert.ToInt64(Loaded().GetSummaryLimit("RLCZ", isrLimitOverView.SUMLIMIT_INTERNAL)["IDDOCUMENTITEM"]);
            isrLimit lSum = new isrLimit(Db, WfDb, lIdSum, "CZ");
            // The summary's existing amount is set by hand to 500, against 100 on the limit.
            lSum.Existing = lSum.Existing_EUR = 500m;
            Assert.True(lSum.Save(mUser, "novak", DateTime.Now) > 0);

            // "C" sums outstanding and change and keeps the existing amount set by hand.
            lSum.SetAutomatWithRecount("C");
            DataRow lRow = Loaded().GetSummaryLimit("RLCZ", isrLimitOverView.SUMLIMIT_INTERNAL);
            // In both modes the new amount is existing plus change: 500 + 20 = 520 here, and 100 +
            // 7 = 107 below. CZK equals EUR because the limit is in CZK with equal amounts.
            Assert.Equal(new object[] { 50m, 500m, 20m, 520m, 50m, 500m, 20m, 520m },
                new object[] { lRow["OUTSTANDEUR"], lRow["EXISTINGEUR"], lRow["CHANGEEUR"], lRow["NEWEUR"], lRow["OUTSTANDCZK"], lRow["EXISTINGCZK"], lRow["CHANGECZK"], lRow["NEWCZK"] });
            // "B" sums outstanding and existing and keeps the change set by hand.
            lSum = new isrLimit(Db, WfDb, lIdSum, "CZ");
            lSum.Change = lSum.Change_EUR = 7m;
            Assert.True(lSum.Save(mUser, "novak", DateTime.Now) > 0);
            lSum.SetAutomatWithRecount("B");
            lRow = Loaded().GetSummaryLimit("RLCZ", isrLimitOverView.SUMLIMIT_INTERNAL);
            Assert.Equal(new object[] { 50m, 100m, 7m, 107m, 50m, 100m, 7m, 107m },
                new object[] { lRow["OUTSTANDEUR"], lRow["EXISTINGEUR"], lRow["CHANGEEUR"], lRow["NEWEUR"], lRow["OUTSTANDCZK"], lRow["EXISTINGCZK"], lRow["CHANGECZK"], lRow["NEWCZK"] });

            // An NWU whose summaries are missing gets them, recounted, when the page reads them.
            SaveLimit("NWU", mProduct, 1, 5000000m, 200000m, NWU_BRNO);
            lOverview = Loaded();
            // The overview's loaded summaries hold no row for this NWU, yet asking for its
            // summaries returns three, with internal recounted to 200 000 EUR and 5 000 000 CZK.
            Assert.Empty(lOverview.GetSummaryLimits().Select("IDNWU = " + NWU_BRNO));
            Assert.Equal(3, lOverview.GetNWUSummaryLimits(NWU_BRNO).Rows.Count);
            Amounts(lOverview.GetNWUSummaryLimit(NWU_BRNO, isrLimitOverView.SUMLIMIT_INTERNAL), 200000m, 5000000m);
        }

        [Fact]
        public void TheOverviewListsItsLimitsSummariesAndUnits()
        {
            Overview();
            long lIdEur = SaveLimit("RBCZ", mProduct, 2, 1000000m, 1000000m);
            SaveLimit("RBCZ", mFxProduct, 3, 500000m, 400000m);
            SaveLimit("NWU", mProduct, 1, 2500000m, 100000m, NWU_PRAGUE);
            // The adjustment summary is fetched with type code 0, given 1000 EUR, and saved at the
            // rate day.
            long lIdAdjust = Convert.ToInt64(Loaded().GetSummaryLimit("ADJUST", 0)["IDDOCUMENTITEM"]);
            isrLimit lAdjust = new isrLimit(Db, WfDb, lIdAdjust, "CZ");
            lAdjust.New_EUR = 1000m;
            Assert.True(lAdjust.Save(mUser, "novak", mRateDay) > 0);

            isrLimitOverView lOverview = Loaded();
            Assert.Equal(2, lOverview.GetStandardLimits("RBCZ").Rows.Count);
            // Without a section the call still gives two rows, so the NWU's limit is not among the
            // standard limits it returns.
            Assert.Equal(2, lOverview.GetStandardLimits().Rows.Count);
            // The RBCZ limits come back in saving order, each with its product's name.
            Assert.Equal(new[] { "Kontokorent", "FX forward" }, isrLimitOverView.GetRBCZLimits(Db, mDoc, "CZ").Select().Select(r => r["PRODUCT"].ToString()));
            // Summary codes come back in alphabetical order.
            Assert.Equal(new[] { "FX", "Internal", "Risk" }, Codes(lOverview.GetSummaryLimits("RBCZ")));
            Assert.Single(lOverview.GetNWUStandardLimits(NWU_PRAGUE).Rows);
            // A filled NWU is named with its code in parentheses; the NWUs that hold no limits are
            // both among the unfilled ones.
            Assert.Equal("Praha (NWU_PRG)", lOverview.GetFilledNWUList().Rows[0]["NWU"]);
            Assert.Equal(2, lOverview.GetUnfilledNWUList().Select("IDLIST IN (" + NWU_BRNO + ", " + NWU_OSTRAVA + ")").Length);
            // 35 000 000 CZK of risk stays below the legal lending limit.
            Assert.True(lOverview.IsRBCZlimitBelowLegalLendingLimit());
            // 1000 EUR × 25 = 25 000 CZK.
            Assert.Equal(25000m, Convert.ToDecimal(lOverview.GetAdjustLimit(mRateDay)["NEWCZK"]));
            // The standard limits' EUR amounts and the adjustment, in CZK.
            Assert.Equal((1000000m + 400000m + 1000m) * 25, isrLimitOverView.GetGccLimit(Db, WfDb, mDoc, mAp, mRateDay));
            // No limit has forbearance, so the result is N; setting the FBR_Y item on one limit is
            // enough for Y.
            Assert.Equal("N", lOverview.IsForbearance());
            Sql("UPDATE ID_CORPLIMITPROPERTY SET IDFORBEARANCE = @P0 WHERE IDDOCUMENTITEM = @P1", Lib.GetIdListByCode(Db, "FBR_YESNO", "FBR_Y", "CZ"), lIdEur);
            Assert.Equal("Y", Loaded().IsForbearance());
            // RBIGroup has no summaries until CreateRbiLimits makes them, so looking one up here
            // throws IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => lOverview.GetSummaryLimit("RBIGroup", isrLimitOverView.SUMLIMIT_FX));
        }

        /// <summary>
        /// Collects the LIMITTYPECODE of each row, in table order.
        /// </summary>
        private static string[] Codes(DataTable aTable)
        {
            List<string> lCodes = new List<string>();
            foreach (DataRow lRow in aTable.Rows) lCodes.Add(lRow["LIMITTYPECODE"].ToString());
            return lCodes.ToArray();
        }

        [Fact]
        public void TheGroupSectionsAndUnitsAreMaintainedFromTheOverview()
        {
            Overview();
            SaveLimit("RBCZ", mProduct, 2, 1000000m, 1000000m);
            long lIdFx = SaveLimit("RBCZ", mFxProduct, 3, 500000m, 400000m);
            SaveLimit("NWU", mProduct, 1, 2500000m, 100000m, NWU_PRAGUE);
            isrLimitOverView lOverview = Loaded();

            // The RBI group gets summaries holding the RZB group's amounts.
            DataTable lRbi = lOverview.CreateRbiLimits(mUser, "novak");
            Assert.Equal(3, lRbi.Rows.Count);
            Amounts(lRbi.Select("LIMITTYPECODE = 'Risk'")[0], 1400000m, 35000000m);
            // After this call the RBI internal summary counts as set by hand, while the risk
            // summary does not.
            isrLimitOverView.SetSummaryLimitsAutomat(Db, mDoc);
            lOverview = Loaded();
            Assert.Equal("Y", lOverview.GetSummaryLimit("RBIGroup", isrLimitOverView.SUMLIMIT_INTERNAL)["MANUALLYSET"]);
            Assert.Equal("N", lOverview.GetSummaryLimit("RBIGroup", isrLimitOverView.SUMLIMIT_RISK)["MANUALLYSET"]);

            // Removing the NWU takes away its limits and drops it from the filled list.
            lOverview.RemoveNWU(NWU_PRAGUE, "novak", mUser);
            lOverview = Loaded();
            Assert.Empty(lOverview.GetFilledNWUList().Rows);
            Assert.Empty(lOverview.GetNWUStandardLimits(NWU_PRAGUE).Rows);

            // A cancelled limit shows with all states only while an approved document holds it.
            new isrLimit(Db, WfDb, lIdFx, "CZ").SetDocItemState("CANCELED", mUser, "novak", true);
            // Reloading with all states still shows only the RBCZ limit that is not cancelled.
            lOverview.GetLimits(false, true, true);
            Assert.Single(lOverview.GetStandardLimits("RBCZ", true).Rows);
            // An item in another document shares the cancelled limit's LIMIT_UID, and that
            // document is approved in this folder's procedure; this brings the cancelled limit
            // back into the list.
            long lOldDoc = NewId(), lOldItem = NewId();
            Sql("INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENT, IDDOCUMENTITEMTYPE, IDDOCUMENTITEMSTATETYPE) VALUES (@P0, @P1, 100800, 1)", lOldItem, lOldDoc);
            Sql("INSERT INTO ID_CORPLIMITPROPERTY (IDDOCUMENTITEM, LIMIT_UID) SELECT @P0, LIMIT_UID FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = @P1", lOldItem, lIdFx);
            Sql("INSERT INTO ID_APPROVEDDOCUMENT (IDAPPROVEDDOCUMENT, IDFOLDER, IDAPPROVALPROCEDURE, IDDOCUMENT) VALUES (@P0, @P1, @P2, @P3)", NewId(), mFolder, mAp, lOldDoc);
            lOverview.GetLimits(false, true, true);
            Assert.Equal(2, lOverview.GetStandardLimits("RBCZ", true).Rows.Count);
            Assert.Equal("N", lOverview.GetStandardLimits("RBCZ", true).Rows[0]["EXISTTASKNEW"]);
            // Without the flag, GetOLimits leaves the cancelled RBCZ limit out; with true, it
            // lists both.
            Assert.Single(isrLimitOverView.GetOLimits(Db, mDoc, "CZ").Select("LIMITSECTION = 'RBCZ'"));
            Assert.Equal(2, isrLimitOverView.GetOLimits(Db, mDoc, true, "CZ").Select("LIMITSECTION = 'RBCZ'").Length);
        }

        [Fact]
        public void LimitsSwapTheirOrderAndTheOwnerEditsThemWhileInProcess()
        {
            Overview();
            long lId1 = SaveLimit("RBCZ", mProduct, 2, 1000000m, 1000000m);
            long lId2 = SaveLimit("RBCZ", mProduct, 2, 2000000m, 2000000m);
            long lId3 = SaveLimit("RBCZ", mProduct, 2, 3000000m, 3000000m);
            // Limit 3 becomes related to limit 1, its master.
            Sql("UPDATE ID_CORPLIMITPROPERTY SET IDLIMITRELATION = @P0 WHERE IDDOCUMENTITEM = @P1", lId1, lId3);
            Func<long, long> lOrder = aId => Db.GetLongResult("SELECT ORDERNUM FROM RM_DOCUMENTITEM WHERE IDDOCUMENTITEM = " + aId, null);
            long lOrder1 = lOrder(lId1), lOrder2 = lOrder(lId2);
            // A related limit moves its master.
            isrLimitOverView.ChangeLimitsOrder(Db, lId2, lId3, "novak");
            // Swapping limits 2 and 3 exchanges the order numbers of limits 1 and 2.
            Assert.Equal(new[] { lOrder2, lOrder1 }, new[] { lOrder(lId1), lOrder(lId2) });
            // Swapping a master with its own related limit throws and leaves the order as it was.
            Assert.Throws<IndexOutOfRangeException>(() => isrLimitOverView.ChangeLimitsOrder(Db, lId1, lId3, "novak"));
            Assert.Equal(lOrder2, lOrder(lId1));

            isrLimitOverView lOverview = Loaded();
            // The user is not yet a folder user, so cannot edit. After the folder user row of type
            // 2 the user can, another id cannot, and moving the document to state 5 ends editing.
            Assert.False(lOverview.CanEditLimits(mUser));
            Sql("INSERT INTO RM_FOLDERUSER (IDFOLDERUSER, IDFOLDER, IDUSER, IDFOLDERUSERTYPE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, 2, @P3, @P4)", NewId(), mFolder, mUser, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            Assert.True(lOverview.CanEditLimits(mUser));
            Assert.False(lOverview.CanEditLimits(mPartner));
            Sql("UPDATE RM_DOCUMENT SET IDDOCUMENTSTATETYPE = 5 WHERE IDDOCUMENT = @P0", mDoc);
            Assert.False(lOverview.CanEditLimits(mUser));
        }

        [Fact]
        public void OverlimitsAndOverdrawingsKeepTheirChangesInALaterRound()
        {
            Overview();
            long lId1 = SaveLimit("RBCZ", mProduct, 2, 1000000m, 1000000m);
            long lId2 = SaveLimit("RBCZ", mFxProduct, 3, 500000m, 400000m);
            long lSub = NewId(), lPartner2 = NewId();
            // A sublimit of 300 000 in currency 2 under the EUR limit.
            Sql("INSERT INTO ID_CORPSUBLIMIT (IDCORPSUBLIMIT, IDDOCUMENTITEM, NAME, IDSUBLIMITPRODUCT, IDCURRENCY, NEW, ORDERNUM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'Sub A', @P2, 2, 300000, 1, @P3, @P4)", lSub, lId1, mProduct, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE, NAME, IDENTNUMBER) VALUES (@P0, 1, 'Beta s.r.o.', '87654321')", lPartner2);
            // One overdrawing for both partners; the checks below ignore the order of the ids but
            // need the whole set.
            isrLimitOverView.CreateOverDrawing(Db, WfDb, mDoc, new long[] { mPartner, lPartner2 }, "novak");
            Assert.True(isrLimitOverView.ExistThisOverDrawing(Db, mDoc, new long[] { lPartner2, mPartner }));
            Assert.False(isrLimitOverView.ExistThisOverDrawing(Db, mDoc, new long[] { lPartner2 }));

            // The next round (a second approval procedure) records what changes.
            Procedure(NewId());
            // One overlimit for both limits and the sublimit, checked the same way.
            isrLimitOverView.CreateOverLimit(Db, WfDb, mDoc, new long[] { lId1, lId2 }, new long[] { lSub }, "novak");
            Assert.True(isrLimitOverView.ExistThisOverLimit(Db, mDoc, new long[] { lId2, lId1 }, new long[] { lSub }));
            Assert.False(isrLimitOverView.ExistThisOverLimit(Db, mDoc, new long[] { lId1 }, new long[] { lSub }));
            DataTable lDrawings = isrLimitOverView.GetOverDrawings(Db, mDoc, false);
            // The drawings split by the OVER column into one N row and one Y row, the latter for
            // the two partners.
            long lSingle = Convert.ToInt64(lDrawings.Select("OVER = 'N'")[0]["IDOVERDRAWING"]);
            long lGroup = Convert.ToInt64(lDrawings.Select("OVER = 'Y'")[0]["IDOVERDRAWING"]);
            // Partners appear as name(ident number) joined by " + ", in the order they were given,
            // which is also the order the next line returns.
            Assert.Equal("Alfa a.s.(12345678) + Beta s.r.o.(87654321)", lDrawings.Select("OVER = 'Y'")[0]["PARTNER"]);
            Assert.Equal(new ArrayList { mPartner, lPartner2 }, isrLimitOverView.GetOverDrawingPartners(Db, lGroup));
            long lOver = Convert.ToInt64(isrLimitOverView.GetOvers(Db, mDoc).Rows[0]["IDOVERLIMIT"]);
            isrLimitOverView.SaveOverDrawLimitValue(Db, WfDb, mDoc, lSingle, lId1, null, 150000m, "novak");
            // Saving the same limit twice keeps one row holding 160 000, while the shift entry
            // below still names 150 000.
            isrLimitOverView.SaveOverDrawLimitValue(Db, WfDb, mDoc, lSingle, lId1, null, 160000m, "novak");
            isrLimitOverView.SaveOverDrawLimitValue(Db, WfDb, mDoc, lSingle, lId1, lSub, 50000m, "novak");
            isrLimitOverView.SaveOverDrawLimitValue(Db, WfDb, mDoc, lGroup, lOver, 70000m, "novak");
            isrLimitOverView.SaveOverDrawingLimit(Db, WfDb, mFolder, mDoc, lGroup, 90000m, "novak");
            isrLimitOverView.SaveOverLimitNote(Db, WfDb, mFolder, mDoc, "Přečerpání do konce roku");
            Assert.Equal("Přečerpání do konce roku", isrLimitOverView.GetOverLimitNote(Db, mDoc));
            // Two rows for the limit: its own value and its sublimit's.
            Assert.Equal(2, isrLimitOverView.GetOverDrawValuesForLimit(Db, lId1).Rows.Count);
            Assert.Equal(50000m, isrLimitOverView.GetOverDrawValuesForSublimit(Db, lSub).Rows[0]["LIMIT"]);

            // Limits, the sublimit and the group, named with their amounts in CZK at the rate day.
            DataTable lOverLimits = isrLimitOverView.GetOverLimits(Db, mDoc, "CZ", true, mRateDay);
            Assert.Equal(2, lOverLimits.Rows.Count);
            // 1 000 000 EUR at 25 gives 25 000 000, with spaces between thousands and shown after
            // a line break tag.
            Assert.Equal("Kontokorent<br>(25 000 000)", lOverLimits.Rows[0]["LIMITNAMECZK"]);
            Assert.Equal("Kontokorent<br>(300 000)", lOverLimits.Rows[0]["SUBLIMITNAMEEUR"]);
            Assert.Equal("Kontokorent (1) + FX forward (0) + Kontokorent (0)", lOverLimits.Rows[1]["LIMITNAMEEURMIO"]);
            Assert.Equal(2, isrLimitOverView.GetOverLimitDrawings(Db, WfDb, lOver, "CZ").Rows.Count);

            // Keys are a prefix plus an id (ODLV_, OL_, L_) or Removed; values are a kind and a
            // text separated by |, or just none.
            Hashtable lShifts = isrLimitOverView.GetOverLimitShifts(Db, mDoc, mUser, "CZ");
            Assert.Equal("big|Velká změna - původní hodnota: 150 000", lShifts["ODLV_" + Db.GetLongResult("SELECT IDOVERDRAWLIMIT FROM ID_OVERDRAWLIMIT WHERE LIMIT = 160000 AND IDDOCUMENT = " + mDoc, null)]);
            Assert.Equal("big|Velká změna - přidáno", lShifts["OL_" + lOver]);
            Assert.Equal("none", lShifts["L_" + lId1]);
            Assert.Equal("none", lShifts["Removed"]);

            // Removing what this round added leaves no trace; removing an older one is listed.
            isrLimitOverView.RemoveOverLimit(Db, WfDb, lOver, "novak");
            isrLimitOverView.RemoveOverDrawing(Db, WfDb, lGroup, "novak");
            // Only the single drawing remains.
            Assert.Single(isrLimitOverView.GetODrawings(Db, mDoc).Rows);
            lShifts = isrLimitOverView.GetOverLimitShifts(Db, mDoc, mUser, "CZ");
            Assert.False(lShifts.ContainsKey("OL_" + lOver));
            // The group drawing came from the earlier round, so its removal is listed along with
            // its partners.
            Assert.Equal("big|Velká změna - odebráno:\nčerpající: Alfa a.s.(12345678) + Beta s.r.o.(87654321)\n", lShifts["Removed"]);
        }

        [Fact]
        public void ExportsDescribeTheLimitsAndTheirFxChange()
        {
            Overview();
            long lId1 = SaveLimit("RBCZ", mProduct, 2, 1000000m, 1000000m);
            long lId2 = SaveLimit("RBCZ", mFxProduct, 3, 500000m, 400000m);
            long lId3 = SaveLimit("RBCZ", mProduct, 2, 200000m, 200000m);
            Sql("UPDATE ID_CORPLIMITPROPERTY SET IDLIMITRELATION = @P0 WHERE IDDOCUMENTITEM = @P1", lId1, lId3);
            // The shipped group credit ceiling product stands for the group.
            long lGcc = 91045;
            Sql("INSERT INTO ID_LMGROUP (IDLMGROUP, IDFOLDER, IDAPPROVALPROCEDURE, GROUPNAME) VALUES (@P0, @P1, @P2, 'Skupina Alfa')", NewId(), mFolder, mAp);
            SaveLimit("RBCZ", lGcc, 2, 9000000m, 9000000m);
            // Four limits give three rows; the group's row comes last, with order 1 and the group
            // name from ID_LMGROUP.
            DataTable lExport = isrLimitOverView.GetAllLimitsForExport(Db, WfDb, mDoc, 0, mFolder, mAp, "ENG");
            Assert.Equal(3, lExport.Rows.Count);
            Assert.Equal(new object[] { "Group Skupina Alfa", "1" }, new[] { lExport.Rows[2]["PARTNERS"], lExport.Rows[2]["ORDER"] });
            Assert.Equal("Alfa a.s.", lExport.Rows[0]["PARTNERS"]);
            // Amounts are in millions with a decimal comma, placed after a no-break space.
            Assert.Contains("(FX forward -  unsecured, ) USD\u00A00,50m (= EUR\u00A00,40m)", lExport.Rows[1]["DESCRIPTION"].ToString());

            // A later procedure whose predecessor was approved at other rates (EUR 24, USD 21).
            DateTime lBefore = mRateDay.AddDays(-3);
            Rate(2, 24, lBefore);
            Rate(3, 21, lBefore);
            // The first procedure was approved at ten o'clock on the day of the rates added just
            // above.
            Sql("UPDATE RM_APPROVALPROCEDURE SET DATEAPPROVAL = @P0 WHERE IDAPPROVALPROCEDURE = @P1", lBefore.AddHours(10), mAp);
            long lAp2 = NewId();
            Procedure(lAp2);
            // The new procedure gets its own group row, with the same name.
            Sql("INSERT INTO ID_LMGROUP (IDLMGROUP, IDFOLDER, IDAPPROVALPROCEDURE, GROUPNAME) VALUES (@P0, @P1, @P2, 'Skupina Alfa')", NewId(), mFolder, lAp2);
            decimal lEur, lUsd;
            DataTable lRows = isrLimitOverView.GetAllLimitsForExportOverview2(Db, WfDb, mDoc, lAp2, "ENG", mRateDay.AddHours(12), false, out lEur, out lUsd);
            // The rates returned are those of the rate day at noon, not those of the approval.
            Assert.Equal(new[] { 25m, 20m }, new[] { lEur, lUsd });
            // The group's block comes first; each limit has its FX change, the master its related
            // limit and their net limit.
            Assert.Equal("1,2,3,1,2,3,4,5,2,3", Levels(lRows));
            Assert.Equal(new object[] { "Group Skupina Alfa (), Rating ", "Alfa a.s.()" }, new[] { lRows.Rows[0]["BORROWER"], lRows.Rows[3]["BORROWER"] });
            // The net limit of the master and its related limit: 1 000 000 + 200 000 EUR.
            Assert.Equal("1200000", lRows.Rows[7]["NEWEUR"]);
            // 500 000 USD: 500 000 x 20 / 25 - 500 000 x 21 / 24; none for EUR.
            Assert.Equal("-37500", lRows.Rows[9]["CHANGEEUR"]);
            // The 500 000 USD limit is worth 400 000 EUR now against 437 500 at approval, giving
            // the −37 500 above.
            Assert.Equal("0", lRows.Rows[5]["CHANGEEUR"]);

            // The longest tenor in months among the dates of the tenor attribute group.
            long lAttrGroup = NewId();
            // The FX limit's tenor group holds three values: n/a does not break the count, and the
            // latest date, the first of the month two years on, gives 24.
            Sql("INSERT INTO ID_CORPLIMITATTRGROUP (IDCORPLIMITATTRGROUP, IDDOCUMENTITEM, IDLIMATTRGROUPTYPE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 86051, @P2, @P3)", lAttrGroup, lId2, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            foreach (string lValue in new[] { "n/a", DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"), new DateTime(DateTime.Today.Year + 2, DateTime.Today.Month, 1).ToString("yyyy-MM-dd") })
                Sql("INSERT INTO ID_CORPLIMITATTRIBUTE (IDCORPLIMITATTRIBUTE, IDCORPLIMITATTRGROUP, IDLIMATTRIBUTETYPE, VALUE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 1, @P2, @P3, @P4)", NewId(), lAttrGroup, lValue, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            Assert.Equal(24, isrLimitOverView.GetMaxToner(Db, mDoc));
        }

        /// <summary>
        /// Joins the LEVEL value of each row with commas.
        /// </summary>
        private static string Levels(DataTable aTable)
        {
            List<string> lLevels = new List<string>();
            foreach (DataRow lRow in aTable.Rows) lLevels.Add(lRow["LEVEL"].ToString());
            return string.Join(",", lLevels.ToArray());
        }

        [Fact]
        public void TheOverviewTakesTheCurrencyMismatchValidNow()
        {
            Overview();
            // The document has no currency mismatch until a valid row exists.
            Assert.Equal(long.MinValue, isrLimitOverView.GetCurrencyMismatchId(Db, mDoc));
            Sql("INSERT INTO RM_CURRENCYMISMATCH (IDCURRENCYMISMATCH, PERCENTCM, VALIDFROM, VALIDTO) VALUES (@P0, 15, @P1, @P2)", NewId(), DateTime.Now.AddMinutes(-1), Lib.sMaxDate);
            long lValid = RB.Isor.Common.Lists.CurrencyMismatch.GetValidIdCurrencyMismatch(Db, DateTime.Now);
            // The percent is read for whichever row counts as valid now, which need not be the 15
            // just inserted.
            decimal lPercent = Convert.ToDecimal(Db.GetDataTable("SELECT PERCENTCM FROM RM_CURRENCYMISMATCH WHERE IDCURRENCYMISMATCH = " + lValid, null).Rows[0][0]);
            Assert.Equal(lPercent, isrLimitOverView.GetCurrencyMismatchValueByEx(Db, mDoc));
            Assert.Equal(lValid, isrLimitOverView.GetCurrencyMismatchId(Db, mDoc));
        }

        [Fact]
        public void CovenantsAndCollateralsAreKeptPerPartner()
        {
            Overview();
            long lIdLimit = SaveLimit("RBCZ", mProduct, 2, 1000000m, 1000000m);
            Procedure(NewId());
            DateTime lFrom = DateTime.Now.AddDays(-1);
            long lOp = NewId(), lUnit = NewId(), lOther = NewId(), lCov = NewId(), lColl = NewId();
            // The covenant list groups are added under fresh ids, so the items below have groups
            // to join.
            foreach (string lGroup in new[] { "C_TC_COVOPERATOR", "C_TC_COVUNIT", "C_TC_COVENANT" })
                Sql("INSERT IGNORE INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (@P0, @P1, @P1)", NewId(), lGroup);
            // NOTE holds the operator sign and the unit keyword that appear in the detail text.
            Item(lOp, "C_TC_COVOPERATOR", "OP_LE", "nejvýše", null, "<=");
            Item(lUnit, "C_TC_COVUNIT", "UN_CUR", "částka", null, "CURRENCY");
            Item(lOther, "C_TC_COVENANT", "C_TC_COV8", "Jiný");
            Sql("INSERT INTO ID_CORPLIMITCOVENANT (IDCORPLIMITCOVENANT, IDDOCUMENT, IDCOVENANT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", lCov, mDoc, lOther, lFrom, Lib.sMaxDate);

            Assert.Equal("", isrLimit.AddCovenantPartnerRel(Db, WfDb, lCov, mPartner, lIdLimit, "novak"));
            // The text is the operator sign, then the value with space-separated thousands and a
            // decimal comma, then, for the CURRENCY unit, the code of currency 2. The next save
            // has no currency, so the keyword stays, and its non-numeric value passes as typed.
            Assert.Equal("<= 1 500 000,5 EUR", isrLimit.SaveCovenantPartnerDetail(Db, WfDb, lCov, mPartner, "Čistý dluh", lOp, "1500000.5", lUnit, 2L, "popis", 0, new DateTime(2031, 6, 30), null, "novak", "CZ"));
            Assert.Equal("<= abc CURRENCY", isrLimit.SaveCovenantPartnerDetail(Db, WfDb, lCov, mPartner, "Dluh", lOp, "abc", lUnit, null, "popis", 0, null, "ročně", "novak", "CZ"));
            // The second save replaced the name, and the name also lands in the covenant's
            // OTHERNAME.
            DataTable lDetail = isrLimit.GetCovenantPartnerDetail(Db, lCov, mPartner);
            Assert.Equal("Dluh", lDetail.Rows[0]["NAME"]);
            Assert.Equal("Dluh", Db.GetResult("SELECT OTHERNAME FROM ID_CORPLIMITCOVENANT WHERE IDCORPLIMITCOVENANT = " + lCov, null));
            // A partner covenant new in this round keeps only its marker, on its own row.
            DataTable lShifts = Db.GetDataTable("SELECT ID0, COLUMNNAME FROM ID_SHIFTPROPERTY WHERE TABLENAME = 'ID_CORPLIMITPARTNERCOVENANT' AND SYSDATE BETWEEN VALIDFROM AND VALIDTO AND IDDOCUMENT = " + mDoc, null);
            Assert.Single(lShifts.Rows);
            Assert.Equal(lDetail.Rows[0]["IDCORPLIMITPARTNERCOVENANT"], lShifts.Rows[0]["ID0"]);
            // The partner covenant also marks its linked limit as changed.
            Assert.Equal("Y", Db.GetResult("SELECT LIMITCHANGED FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = " + lIdLimit, null));
            isrLimit.RemoveCovenantPartnerRel(Db, WfDb, lCov, mPartner, lIdLimit, "novak");
            // After the removal, no relation is valid now.
            Assert.Equal(0L, Db.GetLongResult("SELECT COUNT(1) FROM ID_COVENANTPARTNERREL WHERE SYSDATE BETWEEN VALIDFROM AND VALIDTO AND IDCORPLIMITCOVENANT = " + lCov, null));

            // The index is 1 while the document has no collateral, and 2 after one is added.
            Assert.Equal("1", isrLimit.GetDocumentNewCollateralIndex(Db, mDoc));
            Sql("INSERT INTO ID_CORPLIMITCOLLATERAL (IDCORPLIMITCOLLATERAL, IDDOCUMENT, NAME, VALUE, DISCOUNT, HRL, IDCOLLATERALTYPE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'Nemovitost', 5000000, 30, 3500000, @P2, @P3, @P4)", lColl, mDoc, lOther, lFrom, Lib.sMaxDate);
            Sql("INSERT INTO ID_CORPLIMITCOLLATERALREL (IDCORPLIMITCOLLATERALREL, IDCORPLIMITCOLLATERAL, IDDOCUMENTITEM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lColl, lIdLimit, lFrom, Lib.sMaxDate);
            Assert.Equal("2", isrLimit.GetDocumentNewCollateralIndex(Db, mDoc));
            Assert.Single(isrLimit.GetDocumentCollLimitRels(Db, mDoc).Rows);
            isrLimit.SaveCorpLimitCollPartnerValue(Db, lColl, mPartner, 1200000m, "novak");
            // The second value replaces the first, leaving one row of 1 300 000.
            isrLimit.SaveCorpLimitCollPartnerValue(Db, lColl, mPartner, 1300000m, "novak");
            DataTable lValues = isrLimit.GetDocumentCollateralPartnerValues(Db, mDoc);
            Assert.Equal(1300000m, ((DataRow)Assert.Single(lValues.Rows))["VALUE"]);
            isrLimit.DeleteDocumentCollateralPartnerValues(Db, mDoc);
            Assert.Empty(isrLimit.GetDocumentCollateralPartnerValues(Db, mDoc).Rows);
            // A new collateral has no currency mismatch; the call after this sets the manual
            // update flag to Y.
            Assert.Equal("N", isrLimit.GetCollateralDetail(Db, lColl).Rows[0]["CURRENCYMISMATCH"]);
            isrLimit.UpdateCollateralManualUpdateKZ(Db, lColl, true);
            Assert.Equal("Y", Db.GetResult("SELECT KZMANUALUPDATE FROM ID_CORPLIMITCOLLATERAL WHERE IDCORPLIMITCOLLATERAL = " + lColl, null));
            // The second entry carries a list item id, not a collateral, so its details stay null;
            // the first gets its name, value, HRL and discount as strings.
            List<ZajisteniSerializableColSheet> lSheet = new List<ZajisteniSerializableColSheet> { new ZajisteniSerializableColSheet { IdCorpLimitCollateral = lColl }, new ZajisteniSerializableColSheet { IdCorpLimitCollateral = lOp } };
            isrLimit.GetCollateralDetailByIds(Db, lSheet);
            Assert.Equal(new[] { "Nemovitost", "5000000", "3500000", "30", null }, new[] { lSheet[0].Det_Name, lSheet[0].Det_Value, lSheet[0].Det_Hrl, lSheet[0].Det_Discount, lSheet[1].Det_Name });
        }

        [Fact]
        public void APartnersGravityAndRequestsComeFromItsLimitsInTheOverview()
        {
            Overview();
            long lId1 = SaveLimit("RBCZ", mProduct, 2, 1000000m, 1000000m);
            long lId2 = SaveLimit("RBCZ", mFxProduct, 3, 500000m, 400000m);
            DateTime lFrom = DateTime.Now.AddDays(-1);
            // Ids 81021 and 81022 are gravity items present in the database; limit 1 gets one and
            // limit 2 the other, and only limit 1 has a request description.
            long lSerious = 81021, lMinor = 81022, lRequest = NewId(), lGroup = NewId();
            Item(lRequest, "C_TC_REQUESTTYPE", "RQ_UP", "Navýšení");
            Sql("UPDATE ID_CORPLIMITPROPERTY SET IDGRAVITY = @P0 WHERE IDDOCUMENTITEM = @P1", lMinor, lId1);
            Sql("UPDATE ID_CORPLIMITPROPERTY SET IDGRAVITY = @P0 WHERE IDDOCUMENTITEM = @P1", lSerious, lId2);
            Sql("INSERT INTO ID_REQUESTDESCRIPTION (IDREQUESTDESCRIPTION, IDDOCUMENTITEM, IDLIST, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lId1, lRequest, lFrom, Lib.sMaxDate);
            Sql("INSERT INTO ID_LMGROUP (IDLMGROUP, IDFOLDER, IDAPPROVALPROCEDURE, GROUPNAME) VALUES (@P0, @P1, @P2, 'Skupina Alfa')", lGroup, mFolder, mAp);
            // The partner is the financed main member of a group of the first procedure.
            Sql("INSERT INTO ID_LMGROUPMEMBER (IDLMGROUPMEMBER, IDLMGROUP, IDPARTNER, MAINPARTNER, FINANCED) VALUES (@P0, @P1, @P2, 'Y', 'Y')", NewId(), lGroup, mPartner);

            DataRow lPartner = isrEssApprovalFolder.GetAPFinancedPartners(Db, mAp, mDoc).Rows[0];
            // With both limits counting, the gravity shown is limit 2's and the request is limit
            // 1's.
            Assert.Equal(new object[] { "Zásadní", "Navýšení" }, new[] { lPartner["GRAVITY"], lPartner["REQUESTDESCR"] });
            // A cancelled limit no longer counts.
            new isrLimit(Db, WfDb, lId2, "CZ").SetDocItemState("CANCELED", mUser, "novak", true);
            Assert.Equal("Drobná změna", isrEssApprovalFolder.GetAPFinancedPartners(Db, mAp, mDoc).Rows[0]["GRAVITY"]);
        }
    }
}
