/*
 * Runs the corporate limit library against the database that the HostTest base supplies. Each test
 * seeds partners, list items, a credit folder with its overview document, and approval procedures
 * through SQL. It then calls isrLimit and the related classes in the order the limit pages use and
 * checks what loads back. Overview has to run first, because NewLimit and Save attach limits to
 * its document. NextProcedure makes later edits count as changes against the approved state, and
 * AttrTypes, Group and Collateral add terms to a limit that is already saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using cz.belletix.isor.Frame;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    /// <summary>
    /// xUnit creates a new instance of this class for each test. The constructor therefore runs
    /// before every test and sets the current user that the library's saves record.
    /// </summary>
    public class LimitTests : HostTest
    {
        /// <summary>
        /// Every seeded row is valid from this moment onwards, up to Lib.sMaxDate. Validity filters
        /// such as "SYSDATE BETWEEN VALIDFROM AND VALIDTO", used in the deletion test, therefore
        /// already see it as in force. The value is read once, when the type initialises, so all
        /// tests share it.
        /// </summary>
        private static readonly DateTime sYesterday = DateTime.Now.AddDays(-1);

        /// <summary>The shipped catalogue: products, the working-capital product type, the frame's
        /// sublimit products, the section of the attribute groups, and the tenor group (2001) with its
        /// maturity date and its repayment attribute (values bullet and monthly).</summary>
        private const long OVERDRAFT = 91041, FRAME = 91043, WORKING_CAPITAL = 91021, SUB_OVERDRAFT = 91051, SUB_GUARANTEE = 91052,
            TERM_LOAN = 91042, TERMS = 91061, MATURITY_DATE = 91201, BULLET = 91071, MONTHLY = 91072,
            WORKING_CAPITAL_PURPOSE = 97131, INVESTMENT_PURPOSE = 97132, ON_BALANCE_TREE = 91031;
        /// <summary>
        /// Index 0 is the tenor group type and index 1 its repayment attribute type. This is the
        /// same layout that AttrTypes returns, so Group and the shift checks accept either array.
        /// </summary>
        private static readonly long[] TENOR = { 2001, 91202 };

        /// <summary>A limit's own attribute group types have ids below 10000 (the catalogue's 2001 and
        /// 3005 stay clear).</summary>
        private static long sGroupType = 5000 + DateTime.Now.Ticks / 10000000 % 400 * 10;

        /// <summary>
        /// Only the user's id and names are filled in. The library's own calls here also pass
        /// "tester" explicitly as the acting user.
        /// </summary>
        public LimitTests()
        {
            UserIdentity.Current = new UserIdentity { IdUser = 1, ShortName = "tester", Name = "Tester" };
        }

        /// <summary>
        /// The partner's id doubles as its identification number. This keeps the number distinct
        /// for every partner a test creates.
        /// </summary>
        private long Partner(string aName)
        {
            long lId = NewId();
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE, NAME, IDENTNUMBER) VALUES (@P0, 1, @P1, @P2)", lId, aName, lId.ToString());
            return lId;
        }

        /// <summary>
        /// The item joins the list group found by its code, so that group must already exist. Its
        /// code, "L" plus the new id, is unique. The English name is the Czech name with " en"
        /// added.
        /// </summary>
        private long Item(string aGroupCode, string aName)
        {
            long lId = NewId();
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, ORDERNUM, VALIDFROM, VALIDTO) VALUES (@P0, (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = @P1), @P2, @P3, @P4, 1, @P5, @P6)",
                lId, aGroupCode, "L" + lId, aName, aName + " en", sYesterday, Lib.sMaxDate);
            return lId;
        }

        /// <summary>
        /// The new group gets two fresh ids: one for its primary key and one inside its code. The
        /// returned code, "C_TC_T" plus an id, is what Item and AttrTypes take to refer to the
        /// group.
        /// </summary>
        private string ListGroup()
        {
            string lCode = "C_TC_T" + NewId();
            Sql("INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE) VALUES (@P0, @P1)", NewId(), lCode);
            return lCode;
        }

        /// <summary>A credit folder of Alfa with its limit overview document (C_OLI/001) in its
        /// first approval procedure, and the overdraft product.</summary>
        private long Overview(out long aAlfa, out long aProduct)
        {
            // The steps run in dependency order. The partner comes first because the document
            // belongs to Alfa, the folder before the link that places the document in it, and the
            // FIRSTINBUSINESS flag and first procedure hang off the folder. The procedure is dated
            // yesterday, so any procedure opened later is clearly the newer one.
            long lFolder = NewId(), lDoc = NewId();
            aAlfa = Partner("Alfa a.s.");
            aProduct = OVERDRAFT;
            Sql("INSERT INTO RM_FOLDER (IDFOLDER, IDFOLDERTYPE, IDFOLDERSTATETYPE, CODE) VALUES (@P0, 101, 2, @P1)", lFolder, "AF/" + lFolder);
            Sql("INSERT INTO RM_DOCUMENT (IDDOCUMENT, IDDOCUMENTTYPE, IDDOCUMENTSTATETYPE, IDPARTNER, CODE) VALUES (@P0, 1001, 3, @P1, @P2)", lDoc, aAlfa, "OLI/" + lDoc);
            Sql("INSERT INTO RM_DOCINFOLDER (IDDOCINFOLDER, IDFOLDER, IDDOCUMENT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lFolder, lDoc, sYesterday, Lib.sMaxDate);
            Sql("INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDFOLDER, BOOLEANVALUE, VALIDFROM, VALIDTO) VALUES (@P0, (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'FIRSTINBUSINESS'), @P1, 'Y', @P2, @P3)", NewId(), lFolder, sYesterday, Lib.sMaxDate);
            Sql("INSERT INTO RM_APPROVALPROCEDURE (IDAPPROVALPROCEDURE, IDFOLDER, IDAPPROVALPROCEDURETYPE, CREATEDAT) VALUES (@P0, @P1, 11101, @P2)", NewId(), lFolder, sYesterday);
            return lDoc;
        }

        /// <summary>The folder of the overview starts its next approval procedure.</summary>
        private void NextProcedure(long aDoc)
        {
            // The folder is found through the document's folder link. The CREATEDAT a minute back
            // lies after the first procedure, dated yesterday, and before any edit the test saves
            // next. Those edits are therefore the ones the shift checks compare against the
            // earlier procedure.
            Sql("INSERT INTO RM_APPROVALPROCEDURE (IDAPPROVALPROCEDURE, IDFOLDER, IDAPPROVALPROCEDURETYPE, CREATEDAT) VALUES (@P0, (SELECT IDFOLDER FROM RM_DOCINFOLDER WHERE IDDOCUMENT = @P1), 11101, @P2)", NewId(), aDoc, DateTime.Now.AddMinutes(-1));
        }

        /// <summary>A new limit in the overview as the limit page fills it.</summary>
        private isrLimit NewLimit(long aDoc, long aProduct, params long[] aPartners)
        {
            // The partner grid has only an IDPARTNER column, filled in the order the partners are
            // passed. The first test shows the saved partners coming back in that order with their
            // names.
            isrLimit lLimit = new isrLimit(Db, WfDb, "CZ");
            lLimit.IdDocument = aDoc;
            lLimit.IdDocumentItemType = isrLimit.LIMIT_IDDITYPE_STANDARD;
            lLimit.LimitSection = isrLimit.LIMITSECTION_RBCZ;
            lLimit.LimitName = "Kontokorent";
            lLimit.IdProduct = aProduct;
            lLimit.IdLimitCurrency = 2;
            lLimit.New = 1000000m;
            lLimit.Partners = new DataTable();
            lLimit.Partners.Columns.Add("IDPARTNER", typeof(long));
            foreach (long lPartner in aPartners)
                lLimit.Partners.Rows.Add(lPartner);
            return lLimit;
        }

        /// <summary>A saved limit as the limit page loads it, its partners shown.</summary>
        private isrLimit Limit(long aId)
        {
            // Loading through the id constructor is what fills Partners. The assertion stops a
            // test early if the partner grid failed to load, before a later step reads it.
            isrLimit lLimit = new isrLimit(Db, WfDb, aId, "CZ");
            Assert.NotNull(lLimit.Partners);
            return lLimit;
        }

        /// <summary>Saves the limit as the limit page does, with the grids given or empty.</summary>
        private long Save(isrLimit aLimit, DataTable aDeviations = null, DataTable aFlags = null, DataTable aSigned = null, DataTable aSublimits = null, DataTable aRels = null)
        {
            // The deviation, flag and signed-partner grids are replaced by empty tables when
            // absent. The sublimit and relation grids are passed through even when null, as the
            // tests do for limits that are not frames. The remaining arguments stay fixed for
            // every save: user 1, "tester" and the current time.
            return aLimit.Save(aDeviations ?? new DataTable(), aFlags ?? new DataTable(), aSigned ?? new DataTable(), aSublimits, aRels, null, false, 1, "tester", DateTime.Now);
        }

        /// <summary>
        /// Each array alternates column name and value. For example, { "IDPARTNER", 5,
        /// "SUBLIMITCODE", "P1" } sets two columns of one new row. The table comes back, so a call
        /// can sit directly inside a Save argument.
        /// </summary>
        private static DataTable Rows(DataTable aTable, params object[][] aRows)
        {
            foreach (object[] lValues in aRows)
            {
                DataRow lRow = aTable.NewRow();
                for (int i = 0; i < lValues.Length; i += 2)
                    lRow[(string)lValues[i]] = lValues[i + 1];
                aTable.Rows.Add(lRow);
            }
            return aTable;
        }

        /// <summary>
        /// Values come out in the table's row order and are converted to long. Comparing with an
        /// array therefore checks both the ids and their order.
        /// </summary>
        private static long[] Ids(DataTable aTable, string aColumn)
        {
            return aTable.Select().Select(r => Convert.ToInt64(r[aColumn])).ToArray();
        }

        /// <summary>An attribute group type with one list attribute (values of aListCode).</summary>
        private long[] AttrTypes(string aListCode)
        {
            // The group type id comes from sGroupType, which starts at 5000 plus ten times the
            // current second count modulo 400. For a remainder of 123 it starts at 6230, and the
            // first call here returns 6231. This keeps type ids below 10000 and lets runs started
            // in different seconds use different ranges. Interlocked keeps concurrent increments
            // distinct.
            long lGroupType = System.Threading.Interlocked.Increment(ref sGroupType), lAttrType = NewId();
            Sql("INSERT INTO ID_LIMATTRGROUPTYPE (IDLIMATTRGROUPTYPE, IDSUPERGROUP, GROUPNAMECZ, GROUPNAMEENG, ORDERNUM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'Zajištění', 'Security', @P0, @P2, @P3)",
                lGroupType, TERMS, sYesterday, Lib.sMaxDate);
            Sql("INSERT INTO ID_LIMATTRIBUTETYPE (IDLIMATTRIBUTETYPE, IDLIMATTRGROUPTYPE, NAMECZ, NAMEENG, VALUETYPE, LISTGROUPCODE, ORDERNUM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'Druh', 'Kind', 'LIST', @P2, 1, @P3, @P4)",
                lAttrType, lGroupType, aListCode, sYesterday, Lib.sMaxDate);
            return new[] { lGroupType, lAttrType };
        }

        /// <summary>A group of the type on the limit for the partner, its attribute set to the item.</summary>
        private long Group(long aId, long[] aTypes, long aPartner, long aItem, string aValue)
        {
            // The steps run in a fixed order: create the group, bind it to the partner, then set
            // its single attribute. The attribute needs the group's id, which only exists after
            // the first call. Both log outputs are discarded.
            string lLog;
            long lGroup = isrLimit.AddAttrGroup(Db, WfDb, aTypes[0], aId, "tester", out lLog);
            isrLimit.AddAttrGroupPartnerRel(Db, WfDb, lGroup, aPartner, aId, null, false, "tester", out lLog);
            isrLimit.SaveAttribute(Db, WfDb, aId, lGroup, aTypes[1], aItem, aValue, "tester", false);
            return lGroup;
        }

        private long Collateral(long aDoc, long aId, string aName)
        {
            // Passing null as the id makes this a new collateral of the overview, with value 100
            // and HRL 5. It is then bound to the limit. The tests later change or compare exactly
            // these two numbers.
            long lColl = isrLimit.SaveCollateralDetail(Db, WfDb, aDoc, null, new Hashtable { { "NAME", aName }, { "IDCOLLATERALTYPE", 85071L }, { "VALUE", 100m }, { "HRL", 5m } }, "tester");
            isrLimit.AddDocumentCollLimitRel(Db, WfDb, lColl, aId, 0, "tester");
            return lColl;
        }

        /// <summary>
        /// The first test builds a frame limit with two partners, a deviation, a forbearance flag,
        /// a signed partner and two sublimits. It saves everything in one call, then reloads each
        /// grid from the database separately. Negative ids in the grid rows mark entries that are
        /// not yet saved.
        /// </summary>
        [Fact]
        public void LimitSavedWithItsTermsLoadsBack()
        {
            long lAlfa, lProduct, lDoc = Overview(out lAlfa, out lProduct), lBeta = Partner("Beta s.r.o.");
            long lDeviation = Item("C_LENDPOL", "Odchylka"), lFlag = Lib.GetIdListByCode(Db, "FBR", "1", "CZ");
            isrLimit lLimit = NewLimit(lDoc, FRAME, lAlfa, lBeta);
            lLimit.IdLendingPolicy = Lib.GetIdListByCode(Db, "C_LENDPOL", "C_LENDPOL_03", "CZ");
            lLimit.IdForbearance = Lib.GetIdListByCode(Db, "FBR_YESNO", "FBR_Y", "CZ");
            lLimit.IdRequestTypes = new List<long> { 123901 };

            // The page's grids start from the tables the library gives for an unsaved limit.
            long lId = Save(lLimit,
                Rows(isrLimit.GetLendingPolicyDeviations(Db, 0, "CZ"), new object[] { "IDLPDEVIATION", -1, "IDDEVIATION", lDeviation, "DESCRIPTION", "Popis", "REMOVED", "N" }),
                Rows(isrLimit.GetForbearanceFlags(Db, 0, "CZ"), new object[] { "IDFORBEARANCE", -1, "IDLISTFBR", lFlag, "REMOVED", "N" }),
                Rows(isrLimit.GetSignedPartners(Db, 0), new object[] { "IDPARTNER", lBeta }),
                Rows(isrLimit.GetDrawingProducts(Db, 0, "CZ"), new object[] { "CODE", "P1", "IDSUBLIMITPRODUCT", SUB_OVERDRAFT, "ORDERNUM", 1, "NAME", "Čerpání", "IDCURRENCY", 2, "NEW", 400000m },
                    new object[] { "CODE", "P2", "IDSUBLIMITPRODUCT", SUB_GUARANTEE, "ORDERNUM", 2, "NAME", "Záruky", "IDCURRENCY", 2, "NEW", 300000m }),
                Rows(isrLimit.GetDrawingPartnerRels(Db, 0), new object[] { "IDPARTNER", lAlfa, "SUBLIMITCODE", "P1" }, new object[] { "IDPARTNER", lBeta, "SUBLIMITCODE", "P2" }));

            // Only name and amount are set directly on the limit. Currency and request type come
            // back as display texts derived from id 2 and request type 123901.
            isrLimit lBack = new isrLimit(Db, WfDb, lId, "CZ");
            Assert.Equal(new object[] { "Kontokorent", 1000000m, "EUR", "Nový limit" }, new object[] { lBack.LimitName, lBack.New, lBack.LimitCurrency, lBack.RequestType });
            Assert.Equal(new[] { "Alfa a.s.", "Beta s.r.o." }, lBack.Partners.Select().Select(r => r["PARTNERNAME"].ToString()));
            Assert.Equal("Popis", isrLimit.GetLendingPolicyDeviations(Db, lId, "CZ").Rows[0]["DESCRIPTION"]);
            Assert.Equal(new[] { lFlag }, Ids(isrLimit.GetForbearanceFlags(Db, lId, "CZ"), "IDLISTFBR"));
            Assert.Equal(new[] { lBeta }, Ids(isrLimit.GetSignedPartners(Db, lId), "IDPARTNER"));
            // The frame keeps both its sublimits, each with its drawing partner.
            DataTable lDrawings = isrLimit.GetDrawingProducts(Db, lId, "CZ");
            Assert.Equal(new[] { 400000m, 300000m }, lDrawings.Select().Select(r => Convert.ToDecimal(r["NEW"])));
            // Sublimit P1 was related to Alfa and P2 to Beta through SUBLIMITCODE. Each saved
            // sublimit must therefore have exactly one drawing partner, and Single() fails if it
            // has more or none.
            Assert.Equal(new[] { lAlfa, lBeta }, lDrawings.Select().Select(r => Ids(isrLimit.GetSublimitDrawings(Db, Convert.ToInt64(r["IDCORPSUBLIMIT"])), "IDPARTNER").Single()));
        }

        /// <summary>
        /// This test checks how attribute changes show once a later approval procedure exists. The
        /// first shift check on the unedited value must show nothing.
        /// </summary>
        [Fact]
        public void AttributeChangesInANewProcedureAreShown()
        {
            long lAlfa, lProduct, lDoc = Overview(out lAlfa, out lProduct);
            long lId = Save(NewLimit(lDoc, lProduct, lAlfa));
            string lListCode = "C_TC_REPAYMENT";

            // In the first procedure the group and its value are simply there.
            long lGroup = Group(lId, TENOR, lAlfa, BULLET, "Jednorázově");
            // The group's rows are filtered to the repayment attribute type. Its row id is the key
            // that the shift lookup takes.
            object lAttr = isrLimit.GetGroupAttributes(Db, lGroup, false, "CZ").Select("IDLIMATTRIBUTETYPE = " + TENOR[1])[0]["IDCORPLIMITATTRIBUTE"];
            Assert.Equal("", isrLimit.GetAttributeShiftString(Db, lAttr, "LIST", lListCode, 1, "CZ"));

            // A new approval procedure: the change keeps the value the first procedure approved,
            // a group added now is marked new.
            NextProcedure(lDoc);
            // After NextProcedure, changing bullet to monthly must produce the "big change"
            // marker, which quotes the value the first procedure held. The page's HTML is decoded
            // before the comparison because the tooltip text contains Czech characters.
            isrLimit.SaveAttribute(Db, WfDb, lId, lGroup, TENOR[1], MONTHLY, "Měsíčně", "tester", false);
            Assert.Equal("<img src=\"../images/cs-cz/i_changebig.gif\" title=\"Velká změna - původní hodnota: Jednorázově\" />",
                WebUtility.HtmlDecode(isrLimit.GetAttributeShiftString(Db, lAttr, "LIST", lListCode, 1, "CZ")));
            string lLog;
            // This group is created after the new procedure started and is never bound to a
            // partner. Its shift string still carries the big-change image.
            long lNewGroup = isrLimit.AddAttrGroup(Db, WfDb, TENOR[0], lId, "tester", out lLog);
            Assert.Contains("i_changebig.gif", isrLimit.GetAttrGroupShiftString(Db, lNewGroup, 1));

            // Back to the approved value, and the added group removed again: nothing is left to show.
            isrLimit.SaveAttribute(Db, WfDb, lId, lGroup, TENOR[1], BULLET, "Jednorázově", "tester", false);
            // The combined check concatenates both shift strings. It passes only if neither the
            // reverted attribute nor the removed new group leaves a marker behind.
            Assert.False(isrLimit.RemoveAttrGroup(Db, WfDb, lNewGroup, lId, "tester"));
            Assert.Equal("", isrLimit.GetAttributeShiftString(Db, lAttr, "LIST", lListCode, 1, "CZ") + isrLimit.GetAttrGroupShiftString(Db, lNewGroup, 1));
            // A group that still has its partner reports it.
            Assert.True(isrLimit.RemoveAttrGroup(Db, WfDb, lGroup, lId, "tester"));
        }

        /// <summary>
        /// The saved limit gets the working-capital product type. With that type, the group types
        /// offered for the terms section are the tenor group and 3005, in that order.
        /// </summary>
        [Fact]
        public void TheProductOffersItsAttributeGroupsAndTheTenorDateIsTheMaturity()
        {
            long lAlfa, lProduct, lDoc = Overview(out lAlfa, out lProduct);
            isrLimit lLimit = NewLimit(lDoc, lProduct, lAlfa);
            lLimit.IdProductType = WORKING_CAPITAL;
            long lId = Save(lLimit);
            // The lambda re-queries each time it is called. The offer can therefore be checked
            // both before and after the tenor group is added to the limit.
            Func<long[]> lOffered = () => Ids(isrLimit.GetAttrGroupForAdd(Db, lProduct, WORKING_CAPITAL, null, lId, null, lAlfa, TERMS, "CZ"), "IDLIMATTRGROUPTYPE");
            Assert.Equal(new[] { TENOR[0], 3005L }, lOffered());

            // The tenor group, once there, is not offered again and shows its attributes.
            long lGroup = Group(lId, TENOR, lAlfa, BULLET, "Jednorázově");
            Assert.Equal(new[] { 3005L }, lOffered());
            // The second boolean argument of this overload returns both tenor attributes, named in
            // Czech: the maturity date and the repayment.
            Assert.Equal(new[] { "Datum splatnosti", "Splácení" }, isrLimit.GetGroupAttributes(Db, lGroup, false, true, "CZ").Select().Select(r => r["NAME"].ToString()));
            // A frame agreement's tenor has no repayment.
            isrLimit lFrame = NewLimit(lDoc, FRAME, lAlfa);
            lFrame.IdProductType = WORKING_CAPITAL;
            // The frame is saved with the empty sublimit and relation tables that an unsaved limit
            // gets. For a new tenor group on the frame, the repayment attribute row carries
            // DISALLOWED = "Y".
            Assert.Equal("Y", isrLimit.GetGroupAttributesForNew(Db, TENOR[0], Save(lFrame, aSublimits: isrLimit.GetDrawingProducts(Db, 0, "CZ"), aRels: isrLimit.GetDrawingPartnerRels(Db, 0)), "CZ").Select("IDLIMATTRIBUTETYPE = " + TENOR[1])[0]["DISALLOWED"]);

            // Its date (1 January two years ahead) is the limit's maturity and the overview's
            // longest tenor in months.
            DateTime lDate = new DateTime(DateTime.Today.Year + 2, 1, 1);
            // The date is saved as text in day.month.year form with no list item. Reloading the
            // limit must yield it as Maturity.
            isrLimit.SaveAttribute(Db, WfDb, lId, lGroup, MATURITY_DATE, null, lDate.ToString("dd.MM.yyyy"), "tester", false);
            Assert.Equal(lDate, Limit(lId).Maturity);
            // The expected tenor is counted in whole months from today's month up to the date. For
            // example, in March of year Y the span to January of Y+2 is 24 + 1 − 3 = 22 months,
            // which is 25 − 3.
            Assert.Equal(25 - DateTime.Today.Month, isrLimitOverView.GetMaxToner(Db, lDoc));
        }

        /// <summary>
        /// This test covers binding a collateral and a covenant to a limit and unbinding them. It
        /// also checks the per-partner collateral values recorded along the way.
        /// </summary>
        [Fact]
        public void CollateralsAndCovenantsOfALimit()
        {
            long lAlfa, lProduct, lDoc = Overview(out lAlfa, out lProduct), lBeta = Partner("Beta s.r.o.");
            long lId = Save(NewLimit(lDoc, lProduct, lAlfa, lBeta));

            // The collateral page saves a new collateral of the overview and binds it to the limit.
            long lColl = Collateral(lDoc, lId, "Hala Kladno");
            DataRow lCollateral = isrLimit.GetLimitCollateralsTbl(Db, lId).Rows[0];
            // The collateral's code is the overview's id followed by "0001", as this first
            // collateral of the document shows. Its type code is read from the type passed in
            // Collateral.
            Assert.Equal(new object[] { "Hala Kladno", "C_TC_COL01", lDoc + "0001" }, new[] { "COLLATERALNAME", "COLLTYPECODE", "CODE" }.Select(c => lCollateral[c]));
            // Saving with the existing id edits the collateral instead of adding one. Its value
            // drops from 100 to 80.
            isrLimit.SaveCollateralDetail(Db, WfDb, lDoc, lColl, new Hashtable { { "NAME", "Hala" }, { "IDCOLLATERALTYPE", 85071L }, { "VALUE", 80m } }, "tester");
            Assert.Equal(80m, Convert.ToDecimal(isrLimit.GetCollateralDetail(Db, lColl).Rows[0]["VALUE"]));

            // What part of the collateral falls to each partner.
            isrLimit.SaveCorpLimitCollPartnerValue(Db, lColl, lAlfa, 50m, "tester");
            isrLimit.SaveCorpLimitCollPartnerValue(Db, lColl, lBeta, 30m, "tester");
            // This second value for Beta replaces the 30 saved just before. The overview's
            // per-partner values are therefore 50 for Alfa and 20 for Beta, not 50 for Beta.
            isrLimit.SaveCorpLimitCollPartnerValue(Db, lColl, lBeta, 20m, "tester");
            DataTable lValues = isrLimit.GetDocumentCollateralPartnerValues(Db, lDoc);
            Assert.Equal(new[] { 50m, 20m }, new[] { lAlfa, lBeta }.Select(p => Convert.ToDecimal(lValues.Select("IDPARTNER = " + p).Single()["VALUE"])));

            // A covenant of the overview binds the limit's partner; the partner's detail makes its
            // shortcut.
            long lCov = isrLimit.AddCovenant(Db, WfDb, lDoc, 85031, "tester");
            // A successful bind returns an empty message.
            Assert.Equal("", isrLimit.AddCovenantPartnerRel(Db, WfDb, lCov, lAlfa, lId, "tester"));
            // The detail call returns the covenant's shortcut. The value given as "3.5" comes back
            // with a decimal comma, and the same text then appears on the limit's covenant list
            // and on the overview's relation list.
            Assert.Equal("<= 3,5 x", isrLimit.SaveCovenantPartnerDetail(Db, WfDb, lCov, lAlfa, "Dluh", 85041, "3.5", 85051, null, "Popis", 85061, null, null, "tester", "CZ"));
            DataRow lCovenant = isrLimit.GetLimitCovenants(Db, lId, "CZ").Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "<= 3,5 x", "C_TC_COV1" }, new[] { lCovenant["SHORTCUT"], lCovenant["TYPECODE"] });
            Assert.Equal("<= 3,5 x", isrLimit.GetCovenantPartnerRels(Db, lDoc).Rows[0]["SHORTCUT"]);
            Assert.Equal(new[] { 85041L }, Ids(isrLimit.GetCovenantOperators(Db, 85031, "CZ"), "IDLIST"));

            // Removed again, nothing stays bound to the limit.
            isrLimit.RemoveCovenantPartnerRel(Db, WfDb, lCov, lAlfa, lId, "tester");
            // Removal runs in reverse order of creation. Partner relation before covenant, and
            // limit binding before collateral, so nothing removed is still referenced.
            isrLimit.RemoveCovenant(Db, WfDb, lCov, lDoc, "tester");
            isrLimit.RemoveDocumentCollLimitRel(Db, WfDb, lColl, lId, 0, "tester");
            isrLimit.RemoveCollateral(Db, WfDb, lColl, lDoc, "tester");
            Assert.Equal(0, isrLimit.GetLimitCovenants(Db, lId, "CZ").Rows.Count + isrLimit.GetCovenants(Db, lDoc, "CZ").Rows.Count + isrLimit.GetLimitCollateralsTbl(Db, lId).Rows.Count);
        }

        /// <summary>
        /// Two kinds of copy are checked here. A copy into a cloned overview keeps the limit's UID.
        /// A copy within the same overview is a different limit.
        /// </summary>
        [Fact]
        public void LimitClonedWithItsOverviewAndCopied()
        {
            long lAlfa, lProduct, lDoc = Overview(out lAlfa, out lProduct), lBeta = Partner("Beta s.r.o.");
            isrLimit lLimit = NewLimit(lDoc, lProduct, lAlfa, lBeta);
            lLimit.IdRequestTypes = new List<long> { 123906 };
            long lId = Save(lLimit);
            Group(lId, TENOR, lAlfa, BULLET, "Jednorázově");
            long lColl = Collateral(lDoc, lId, "Hala");
            long lCov = isrLimit.AddCovenant(Db, WfDb, lDoc, 85032, "tester");
            isrLimit.AddCovenantPartnerRel(Db, WfDb, lCov, lBeta, lId, "tester");
            isrLimit.SaveCovenantPartnerDetail(Db, WfDb, lCov, lBeta, "Kapitál", 85042, "100", 85052, 2L, "", 85062, null, null, "tester", "CZ");

            // A new approval procedure takes a copy of the overview (as isrDocument.CloneDocument
            // does it): the limit is the next version of itself, bound to the copies of the
            // collateral and the covenant.
            long lDoc2 = NewId();
            // The copy of the overview is inserted by hand with IDDOCUMENTCLONEDFROM pointing at
            // the original document. The library then clones the overview's collateral and
            // covenant details before the limit item is copied into it.
            Sql("INSERT INTO RM_DOCUMENT (IDDOCUMENT, IDDOCUMENTTYPE, IDDOCUMENTSTATETYPE, IDPARTNER, CODE, IDDOCUMENTCLONEDFROM) VALUES (@P0, 1001, 3, @P1, @P2, @P3)", lDoc2, lAlfa, "OLI/" + lDoc2, lDoc);
            isrLimit.CloneLimitOverviewDetails(Db, lDoc2, lDoc, "tester");
            isrLimit lVersion = Limit(new isrDocumentItem(Db, lId).CopyItemToDocument(lDoc2, 1, "tester"));
            // The version keeps the original's LimitUID, name, amount and both partners. Its
            // request type text is for request type 123906, set before the first save.
            Assert.Equal(new object[] { new isrLimit(Db, WfDb, lId, "CZ").LimitUID, "Kontokorent", 1000000m, "Navýšení limitu", 2 },
                new object[] { lVersion.LimitUID, lVersion.LimitName, lVersion.New, lVersion.RequestType, lVersion.Partners.Rows.Count });
            long lGroup2 = Ids(isrLimit.GetAttrGroups(Db, lVersion.ID, null, "CZ"), "IDCORPLIMITATTRGROUP").Single();
            Assert.Equal("Jednorázově", isrLimit.GetGroupAttributes(Db, lGroup2, false, "CZ").Select("IDLIMATTRIBUTETYPE = " + TENOR[1])[0]["VALUE"]);
            DataRow lColl2 = isrLimit.GetLimitCollateralsTbl(Db, lVersion.ID).Rows[0];
            // The version's collateral belongs to the new document and records the original
            // collateral's id in IDCLONEDFROM.
            Assert.Equal(new object[] { "Hala", lDoc2, lColl }, new object[] { lColl2["NAME"], Convert.ToInt64(lColl2["IDDOCUMENT"]), Convert.ToInt64(lColl2["IDCLONEDFROM"]) });
            // The covenant detail saved for Beta, value "100" with currency 2, carries over into
            // the copy's shortcut.
            Assert.Equal(">= 100 EUR", isrLimit.GetLimitCovenants(Db, lVersion.ID, "CZ").Rows[0]["SHORTCUT"]);

            // A copy within the overview is another limit with the same terms.
            isrLimit lCopy = Limit(lVersion.CopyLimit(1, "tester"));
            Assert.NotEqual(lVersion.LimitUID, lCopy.LimitUID);
            Assert.Equal(new object[] { "Kontokorent - kopie", 2 }, new object[] { lCopy.Name, lCopy.Partners.Rows.Count });
            Assert.Equal(Ids(isrLimit.GetLimitCollateralsTbl(Db, lVersion.ID), "IDCORPLIMITCOLLATERAL"), Ids(isrLimit.GetLimitCollateralsTbl(Db, lCopy.ID), "IDCORPLIMITCOLLATERAL"));
        }

        /// <summary>
        /// Three limits are built: a master, a limit related to it with a negative amount and
        /// partner Beta, and an unrelated limit of Alfa. The relation must exist before the
        /// deletion.
        /// </summary>
        [Fact]
        public void LimitDeletedWithTheLimitsRelatedToIt()
        {
            long lAlfa, lProduct, lDoc = Overview(out lAlfa, out lProduct), lBeta = Partner("Beta s.r.o.");
            long lMaster = Save(NewLimit(lDoc, lProduct, lAlfa));
            isrLimit lRelated = NewLimit(lDoc, lProduct, lBeta);
            lRelated.IdLimitRelation = lMaster;
            lRelated.New = -300000m;
            long lId = Save(lRelated), lOther = Save(NewLimit(lDoc, lProduct, lAlfa));
            Assert.True(isrLimit.ExistLimitRelations(Db, lMaster));

            isrLimit.DeleteLimitWithRelations(Db, lMaster);

            // Deleting the master cancels the master and its related limit. The unrelated limit
            // stays in process.
            Assert.Equal(new[] { "CANCELED", "CANCELED", "INPROCESS" }, new[] { lMaster, lId, lOther }.Select(i => new isrLimit(Db, WfDb, i, "CZ").DocumentItemStateCode));
            // Beta draws no other limit of the overview: its overdrawing is closed.
            Assert.Equal(new[] { lAlfa }, Ids(Db.GetDataTable("SELECT IDPARTNER FROM ID_OVERDRAWING WHERE IDDOCUMENT = " + lDoc + " AND SYSDATE BETWEEN VALIDFROM AND VALIDTO", null), "IDPARTNER"));
        }

        /// <summary>
        /// Each run gets its own list group, items, two attribute group types and a product type.
        /// The template's groups therefore cannot collide with catalogue data or other runs.
        /// </summary>
        [Fact]
        public void ProductTemplateFillsTheLimitAndLeavesWithIt()
        {
            long lAlfa, lProduct, lDoc = Overview(out lAlfa, out lProduct), lType = Item("C_TC_PRODUCTTYPE", "Typ");
            string lListCode = ListGroup();
            long lX = Item(lListCode, "Iks"), lY = Item(lListCode, "Ypsilon");
            long[] lMandatory = AttrTypes(lListCode), lOptional = AttrTypes(lListCode);
            // This condition makes only the first group type mandatory for the product and type,
            // with at most one group per limit. The second type is not tied to the product and
            // reaches the limit only through the template.
            Sql("INSERT INTO ID_PRODUCTATTRGROUPCOND (IDPRODUCTATTRGROUPCOND, IDLIMATTRGROUPTYPE, IDLISTPRODUCT, IDLISTPRODUCTTYPE, MANDATORY, MAXCOUNT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, 'Y', 1, @P4, @P5)",
                NewId(), lMandatory[0], lProduct, lType, sYesterday, Lib.sMaxDate);
            // The template is saved, then given the mandatory group with value Iks and the
            // optional group with value Ypsilon, keyed by attribute type id. It is then validated
            // before any limit uses it.
            long lTemplate = new ProductTemplate { Name = "Šablona " + NewId(), IdProduct = lProduct, IdProductType = lType }.SaveDetail(Db, false, "admin");
            ProductTemplate.Admin_SaveGroup(Db, lTemplate, lMandatory[0], new Dictionary<string, string> { { lMandatory[1].ToString(), lX.ToString() } }, true, "admin");
            ProductTemplate.Admin_SaveGroup(Db, lTemplate, lOptional[0], new Dictionary<string, string> { { lOptional[1].ToString(), lY.ToString() } }, false, "admin");
            ProductTemplate.Validate(Db, lTemplate, "admin");

            // The new limit gets the product's mandatory group, and the template fills it and adds
            // its optional group, both with the template's values.
            isrLimit lLimit = NewLimit(lDoc, lProduct, lAlfa);
            lLimit.IdProductType = lType;
            lLimit.IdTemplate = lTemplate;
            long lId = Save(lLimit);
            DataTable lGroups = isrLimit.GetAttrGroups(Db, lId, null, "CZ");
            Assert.Equal(new[] { lMandatory[0], lOptional[0] }, Ids(lGroups, "IDLIMATTRGROUPTYPE"));
            Assert.Equal(new[] { "Y", "N" }, lGroups.Select().Select(r => r["MANDATORY"].ToString()));
            // The template's values land in the groups in the same order as the group types. The
            // mandatory group holds Iks and the optional group holds Ypsilon.
            Assert.Equal(new[] { lX, lY }, Ids(lGroups, "IDCORPLIMITATTRGROUP").Select(g => Ids(isrLimit.GetGroupAttributes(Db, g, false, "CZ"), "IDLIST").Single()));
            Assert.StartsWith("Šablona", new isrLimit(Db, WfDb, lId, "CZ").Template);
            // Another limit of the product gets its own mandatory group; each limit still has one.
            isrLimit lOther = NewLimit(lDoc, lProduct, lAlfa);
            lOther.IdProductType = lType;
            Save(lOther);
            // Saving a second limit of the same product adds its own mandatory group. The first
            // limit must still not report more than one mandatory group.
            Assert.False(Limit(lId).ExistMultipleMandatoryAttrGroups());

            // Without the template the optional group goes; the mandatory one stays, emptied.
            lLimit = Limit(lId);
            lLimit.IdTemplate = null;
            Save(lLimit);
            lGroups = isrLimit.GetAttrGroups(Db, lId, null, "CZ");
            Assert.Equal(new[] { lMandatory[0] }, Ids(lGroups, "IDLIMATTRGROUPTYPE"));
            // Clearing the template removes the optional group. The mandatory group remains but no
            // longer has any valid attribute.
            Assert.Empty(isrLimit.GetGroupValidAttributes(Db, Ids(lGroups, "IDCORPLIMITATTRGROUP")[0], "CZ").Rows);
        }

        /// <summary>
        /// The first save sets a working-capital purpose. The later procedure then edits amount,
        /// name, product, purpose and partners twice, so the shifts compare against the first
        /// procedure's values and not the intermediate 800000.
        /// </summary>
        [Fact]
        public void LimitEditedInANewProcedureShowsWhatTheLastOneApproved()
        {
            long lAlfa, lProduct, lDoc = Overview(out lAlfa, out lProduct), lBeta = Partner("Beta s.r.o.");
            isrLimit lFirst = NewLimit(lDoc, lProduct, lAlfa, lBeta);
            lFirst.IdCreditPurpose = WORKING_CAPITAL_PURPOSE;
            long lId = Save(lFirst);
            NextProcedure(lDoc);

            // Two edits: the original amount is what the summary keeps; Beta no longer draws; the
            // overdraft becomes a term loan for an investment.
            foreach (decimal lNew in new[] { 800000m, 700000m })
            {
                isrLimit lLimit = Limit(lId);
                lLimit.IdProduct = TERM_LOAN;
                lLimit.IdCreditPurpose = INVESTMENT_PURPOSE;
                // Select() returns a snapshot array, so removing the matched rows while iterating
                // does not disturb the loop.
                foreach (DataRow lRow in lLimit.Partners.Select("IDPARTNER = " + lBeta))
                    lLimit.Partners.Rows.Remove(lRow);
                lLimit.New = lNew;
                lLimit.LimitName = "Kontokorent " + lNew;
                Save(lLimit);
            }
            Hashtable lShifts = isrLimit.GetLimitBasicInfoShifts(Db, lId, 1, "CZ");
            // The original amount is formatted by the same number formatter the library uses. The
            // expected text therefore matches regardless of separators.
            Assert.Equal("big|Velká změna - původní hodnota: " + cz.belletix.isor.Utils.Format.NumberToString(1000000m), lShifts["New"]);
            Assert.Equal("big|Velká změna - původní hodnota: Kontokorent", lShifts["Name"]);
            Assert.Equal("big|Velká změna - původní hodnota: Kontokorent", lShifts["Product"]);
            Assert.Equal("big|Velká změna - původní hodnota: Provozní financování", lShifts["CreditPurpose"]);
            // Partner changes are listed as removals by name, after a newline.
            Assert.Equal("big|Velká změna:\nOdebráno: Beta s.r.o.", lShifts["DrawingClients"]);
            // The currency was never edited, so its shift code is "none".
            Assert.Equal("none", lShifts["Currency"]);

            // Back to what was approved: nothing left to show.
            isrLimit lBack = Limit(lId);
            lBack.Partners.Rows.Add(lBeta);
            lBack.New = 1000000m;
            lBack.LimitName = "Kontokorent";
            lBack.IdProduct = OVERDRAFT;
            lBack.IdCreditPurpose = WORKING_CAPITAL_PURPOSE;
            Save(lBack);
            lShifts = isrLimit.GetLimitBasicInfoShifts(Db, lId, 1, "CZ");
            Assert.Equal(new[] { "none", "none", "none", "none", "none" }, new[] { lShifts["New"], lShifts["Name"], lShifts["DrawingClients"], lShifts["Product"], lShifts["CreditPurpose"] });

            // A limit added in the new procedure is new as a whole; its edits are not tracked.
            isrLimit lAdded = Limit(Save(NewLimit(lDoc, lProduct, lAlfa)));
            Assert.True(isrLimit.IsNewLimitInShift(Db, lAdded.ID, 1));
            lAdded.New = 5m;
            Save(lAdded);
            Assert.Equal("none", isrLimit.GetLimitBasicInfoShifts(Db, lAdded.ID, 1, "CZ")["New"]);
        }

        /// <summary>
        /// The appendix type is saved on the limit and reported both by lookup and in the
        /// overview's standard limit rows.
        /// </summary>
        [Fact]
        public void TheAppendixTypeIsSavedAndACopyForAChangedAppendixFixesIt()
        {
            long lAlfa, lProduct, lDoc = Overview(out lAlfa, out lProduct), lDoc2 = NewId();
            isrLimit lLimit = Limit(Save(NewLimit(lDoc, lProduct, lAlfa)));
            lLimit.SaveAppendixType(isrLimit.LIMIT_APPTYPE_APPENDIX);
            Assert.Equal(isrLimit.LIMIT_APPTYPE_APPENDIX, isrLimit.GetAppendixTypeByLimitId(Db, lLimit.ID));
            isrLimitOverView lOverview = new isrLimitOverView(Db, lDoc, "CZ");
            // GetLimits must succeed before GetStandardLimits returns the rows read here.
            Assert.True(lOverview.GetLimits(false));
            DataRow lRow = lOverview.GetStandardLimits().Select("IDDOCUMENTITEM = " + lLimit.ID)[0];
            Assert.Equal(new object[] { "LIM_APPENDIX", "Dodatek" }, new[] { lRow["APPTYPE_CODE"], lRow["APPTYPE_NAME"] });

            Sql("INSERT INTO RM_DOCUMENT (IDDOCUMENT, IDDOCUMENTTYPE, IDDOCUMENTSTATETYPE, IDPARTNER, CODE, IDDOCUMENTCLONEDFROM) VALUES (@P0, 1001, 3, @P1, @P2, @P3)", lDoc2, lAlfa, "OLI/" + lDoc2, lDoc);
            // The extra true argument makes the copy into the cloned document store the fixed
            // appendix type. The source limit keeps the plain appendix type.
            long lCopy = new isrDocumentItem(Db, lLimit.ID).CopyItemToDocument(lDoc2, 1, "tester", true);
            Assert.Equal(isrLimit.LIMIT_APPTYPE_APPENDIXFIXED, isrLimit.GetAppendixTypeByLimitId(Db, lCopy));
            Assert.Equal(isrLimit.LIMIT_APPTYPE_APPENDIX, isrLimit.GetAppendixTypeByLimitId(Db, lLimit.ID));

            // Setting the type by id overwrites the stored one, as the following read shows.
            isrLimit.SetAppendixTypeByLimitId(Db, lLimit.ID, isrLimit.LIMIT_APPTYPE_CHANGEDATA);
            Assert.Equal(isrLimit.LIMIT_APPTYPE_CHANGEDATA, isrLimit.GetAppendixTypeByLimitId(Db, lLimit.ID));
        }

        /// <summary>
        /// The frame product is reported in the FRAME category of this limit tree, and the
        /// overdraft product is not.
        /// </summary>
        [Fact]
        public void AProductIsInItsCategoryInEveryLimitTree()
        {
            Assert.True(isrLimit.IsProductInCategory(Db, FRAME, ON_BALANCE_TREE, "FRAME"));
            Assert.False(isrLimit.IsProductInCategory(Db, OVERDRAFT, ON_BALANCE_TREE, "FRAME"));
        }

        /// <summary>
        /// Two deviations and one forbearance flag are saved under policy 85014 and answer 85021.
        /// The grids are then edited and saved again, and finally the policy changes.
        /// </summary>
        [Fact]
        public void DeviationsAndForbearanceFlagsFollowTheirPolicy()
        {
            long lAlfa, lProduct, lDoc = Overview(out lAlfa, out lProduct);
            long lDev1 = Item("C_LENDPOL", "Odchylka 1"), lDev2 = Item("C_LENDPOL", "Odchylka 2");
            // The flags the limit page offers.
            long[] lOffered = Ids(Lib.GetCachedList(Db, "FBR", "CZ"), "IDLIST");
            // The first two entries of the cached FBR list serve as the two flags. The test needs
            // at least two entries there.
            long lFlag1 = lOffered[0], lFlag2 = lOffered[1];
            isrLimit lLimit = NewLimit(lDoc, lProduct, lAlfa);
            lLimit.IdLendingPolicy = 85014;
            lLimit.IdForbearance = 85021;
            long lId = Save(lLimit,
                Rows(isrLimit.GetLendingPolicyDeviations(Db, 0, "CZ"), new object[] { "IDLPDEVIATION", -1, "IDDEVIATION", lDev1, "DESCRIPTION", "A", "REMOVED", "N" },
                    new object[] { "IDLPDEVIATION", -2, "IDDEVIATION", lDev2, "DESCRIPTION", "B", "REMOVED", "N" }),
                Rows(isrLimit.GetForbearanceFlags(Db, 0, "CZ"), new object[] { "IDFORBEARANCE", -1, "IDLISTFBR", lFlag1, "REMOVED", "N" }));

            // The grids as saved: one deviation removed, one edited, the flag exchanged.
            DataTable lDeviations = isrLimit.GetLendingPolicyDeviations(Db, lId, "CZ"), lFlags = isrLimit.GetForbearanceFlags(Db, lId, "CZ");
            lDeviations.Rows[0]["REMOVED"] = "Y";
            lDeviations.Rows[1]["DESCRIPTION"] = "B2";
            lFlags.Rows[0]["IDLISTFBR"] = lFlag2;
            Save(Limit(lId), lDeviations, lFlags);
            DataRow lNow = isrLimit.GetLendingPolicyDeviations(Db, lId, "CZ").Rows.Cast<DataRow>().Single();
            // The removed deviation is gone. The edited one keeps its saved IDLPDEVIATION while
            // its description is updated.
            Assert.Equal(new object[] { lDev2, "B2", lDeviations.Rows[1]["IDLPDEVIATION"] }, new[] { Convert.ToInt64(lNow["IDDEVIATION"]), lNow["DESCRIPTION"], lNow["IDLPDEVIATION"] });
            Assert.Equal(new[] { lFlag2 }, Ids(isrLimit.GetForbearanceFlags(Db, lId, "CZ"), "IDLISTFBR"));
            // The pole flags are the list codes of the selected flags, converted to numbers, so
            // the FBR codes must be numeric.
            Assert.Equal(new[] { Convert.ToInt64(Lib.GetListItemCode(Db, "FBR", lFlag2, "CZ")) }, Limit(lId).GetPoleForbearanceFlags());

            // A policy that keeps no deviations and the answer "no" close them all, whatever the
            // grids hold.
            lLimit = Limit(lId);
            lLimit.IdLendingPolicy = 85011;
            lLimit.IdForbearance = 85022;
            Save(lLimit, isrLimit.GetLendingPolicyDeviations(Db, lId, "CZ"), isrLimit.GetForbearanceFlags(Db, lId, "CZ"));
            Assert.Equal(0, isrLimit.GetLendingPolicyDeviations(Db, lId, "CZ").Rows.Count + isrLimit.GetForbearanceFlags(Db, lId, "CZ").Rows.Count);
        }

        /// <summary>
        /// The limit is saved in currency 3. The folder is found through the overview document.
        /// </summary>
        [Fact]
        public void AFolderRecountsItsLimitsToEurAtTheRatesInForce()
        {
            long lAlfa, lProduct, lDoc = Overview(out lAlfa, out lProduct);
            isrLimit lLimit = NewLimit(lDoc, lProduct, lAlfa);
            lLimit.IdLimitCurrency = 3;
            long lId = Save(lLimit);
            isrEssApprovalFolder lFolder = new isrEssApprovalFolder(Db, WfDb, isrFolder.GetIdFolderOfDocument(Db, lDoc), "CZ");
            // Never recounted, it needs a recount.
            Assert.True(lFolder.NeedsRecount);
            lFolder.RecountByCurrencyRate();
            // 1 000 000 USD at 20 CZK, in EUR at 25 CZK.
            Assert.Equal(800000m, Limit(lId).New_EUR);
        }

        /// <summary>
        /// The collateral is bound before NextProcedure. With no later procedure, its shift string
        /// is still empty.
        /// </summary>
        [Fact]
        public void CollateralChangedInANewProcedureIsShownOnTheLimit()
        {
            long lAlfa, lProduct, lDoc = Overview(out lAlfa, out lProduct);
            long lId = Save(NewLimit(lDoc, lProduct, lAlfa));
            long lColl = Collateral(lDoc, lId, "Hala");
            Assert.Equal("", isrLimit.GetLimitCollateralShiftString(Db, lId, 1));
            NextProcedure(lDoc);

            // Changed values keep what was approved (HRL is the register's and is not tracked).
            isrLimit.SaveCollateralDetail(Db, WfDb, lDoc, lColl, new Hashtable { { "NAME", "Hala 2" }, { "IDCOLLATERALTYPE", 85071L }, { "VALUE", 80m }, { "HRL", 4m } }, "tester");
            // Name, value and HRL change, but the type does not. The name shows a big change with
            // the approved "Hala", and the unchanged type shows "none".
            Hashtable lShifts = isrLimit.GetCollateralDetailShifts(Db, lColl, isrLimit.GetCollateralTypeControl(Db, 85071), 1, "CZ");
            Assert.Equal(new object[] { "big|Velká změna - původní hodnota: Hala", "none" }, new[] { lShifts["NAME"], lShifts["IDCOLLATERALTYPE"] });
            DataTable lProperties = isrLimit.GetShiftProperty(Db, "ID_CORPLIMITCOLLATERAL", lColl);
            // The shift properties record the value column with its approved original 100. They
            // hold no row for HRL.
            Assert.Equal(new[] { 1, 0 }, new[] { lProperties.Select("COLUMNNAME = 'VALUE' AND ORIGINALNVALUE = 100").Length, lProperties.Select("COLUMNNAME = 'HRL'").Length });
            // The limit's collateral marker is the big-change image, without a tooltip.
            Assert.Equal("<img src=\"../images/cs-cz/i_changebig.gif\"/>", isrLimit.GetLimitCollateralShiftString(Db, lId, 1));

            // A collateral added now is new as a whole; taking it off the limit again leaves no
            // trace, taking off the approved one does.
            long lNew = Collateral(lDoc, lId, "Byt");
            Assert.True(isrLimit.IsNewCollateralInShift(Db, lNew, 1));
            isrLimit.RemoveDocumentCollLimitRel(Db, WfDb, lNew, lId, 0, "tester");
            isrLimit.RemoveDocumentCollLimitRel(Db, WfDb, lColl, lId, 0, "tester");
            // ORDER BY 1 sorts the limit's collateral relations by id. The test expects the
            // approved collateral's relation, created first, at index 0.
            long[] lRels = Ids(Db.GetDataTable("SELECT IDCORPLIMITCOLLATERALREL FROM ID_CORPLIMITCOLLATERALREL WHERE IDDOCUMENTITEM = " + lId + " ORDER BY 1", null), "IDCORPLIMITCOLLATERALREL");
            // The approved relation, taken off in the new procedure, keeps a shift relation of
            // type 12. The relation of the collateral added and removed within the procedure keeps
            // none.
            Assert.Equal(new[] { 12L }, Ids(isrLimit.GetShiftRelations(Db, "ID_CORPLIMITCOLLATERALREL", lRels[0]), "IDSHIFTRELTYPE"));
            Assert.Empty(isrLimit.GetShiftRelations(Db, "ID_CORPLIMITCOLLATERALREL", lRels[1]).Rows);
        }

        [Fact]
        public void NewConditionsReplaceAnObsoleteProduct()
        {
            // An old and a new product item are created in list group C_TC_PG_1, plus a product
            // type. The substitution and its details then say how the old product's terms map onto
            // the new one.
            long lAlfa, lProduct, lDoc = Overview(out lAlfa, out lProduct), lOld = Item("C_TC_PG_1", "Starý úvěr"), lNew = Item("C_TC_PG_1", "Nový úvěr"), lType = Item("C_TC_PRODUCTTYPE", "Typ");
            string lListCode = ListGroup();
            long lX = Item(lListCode, "Iks"), lY = Item(lListCode, "Ypsilon");
            long[] lTypes = AttrTypes(lListCode);
            Sql("INSERT INTO ID_PRODUCTSUBST (IDPRODUCTSUBST, IDPRODUCTSUBSTTYPE, IDPRODUCTOLD, IDPRODUCTNEW, VALIDFROM, VALIDTO) VALUES (@P0, 1, @P1, @P2, @P3, @P4)", NewId(), lOld, lNew, sYesterday, Lib.sMaxDate);
            // On the terms tab, the attribute keeps its type but its list value Iks is mapped to
            // Ypsilon.
            Sql("INSERT INTO ID_PRODUCTSUBSTDETAIL (IDPRODUCTSUBSTDETAIL, IDPRODUCTOLD, TAB_CODE, ENTITY, IDOLDATTRIBUTE, IDOLDLISTVALUE, IDNEWATTRIBUTE, IDNEWLISTVALUE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'LIMITTERMS', 'ATTRIBUTE', @P2, @P3, @P2, @P4, @P5, @P6)",
                NewId(), lOld, lTypes[1], lX, lY, sYesterday, Lib.sMaxDate);
            // On the collateral tab, collateral type 85071 is mapped to 85072.
            Sql("INSERT INTO ID_PRODUCTSUBSTDETAIL (IDPRODUCTSUBSTDETAIL, IDPRODUCTOLD, TAB_CODE, ENTITY, IDOLDATTRIBUTE, IDNEWATTRIBUTE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'COLLATERAL', 'COLLATERAL', 85071, 85072, @P2, @P3)",
                NewId(), lOld, sYesterday, Lib.sMaxDate);
            // The attribute group type is allowed on the new product as optional, at most two per
            // limit. This lets the existing group stay after the switch.
            Sql("INSERT INTO ID_PRODUCTATTRGROUPCOND (IDPRODUCTATTRGROUPCOND, IDLIMATTRGROUPTYPE, IDLISTPRODUCT, IDLISTPRODUCTTYPE, MANDATORY, MAXCOUNT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, 'N', 2, @P4, @P5)",
                NewId(), lTypes[0], lNew, lType, sYesterday, Lib.sMaxDate);
            isrLimit lLimit = NewLimit(lDoc, lOld, lAlfa);
            lLimit.IdProductType = lType;
            long lId = Save(lLimit);
            long lGroup = Group(lId, lTypes, lAlfa, lX, "Iks"), lColl = Collateral(lDoc, lId, "Hala");

            lLimit = Limit(lId);
            // Before the switch the limit can take new conditions and has no report yet. After it,
            // the reverse holds.
            Assert.True(lLimit.CanNewConditions());
            Assert.False(lLimit.ExistNewCondReport());
            lLimit.NewConditions("tester", "CZ");

            // The limit has the new product, the new value, and a copy of its collateral of the new
            // type; the report says what changed.
            lLimit = Limit(lId);
            Assert.Equal(lNew, lLimit.IdProduct);
            // The same group survives with its value replaced. The collateral, however, is a new
            // copy of the new type, pointing back to the old collateral through IDCLONEDFROM.
            Assert.Equal(new[] { lGroup }, Ids(isrLimit.GetAttrGroups(Db, lId, null, "CZ"), "IDCORPLIMITATTRGROUP"));
            Assert.Equal(new[] { lY }, Ids(isrLimit.GetGroupValidAttributes(Db, lGroup, "CZ"), "IDLIST"));
            DataRow lCollateral = isrLimit.GetLimitCollateralsTbl(Db, lId).Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "Hala", 85072L, lColl }, new object[] { lCollateral["NAME"], Convert.ToInt64(lCollateral["IDCOLLATERALTYPE"]), Convert.ToInt64(lCollateral["IDCLONEDFROM"]) });
            Assert.True(lLimit.ExistNewCondReport());
            Assert.False(lLimit.CanNewConditions());
            DataTable lReport = isrLimit.GetNewCondReport(Db, lId, false);
            // The report has one row per substitution applied: the attribute replacement first,
            // then the collateral replacement. Both are labelled in Czech.
            Assert.Equal(2, lReport.Rows.Count);
            Assert.Equal(new object[] { "Atributy limitu", "Nahrazení hodnoty atributu", "Iks", "Ypsilon" }, new[] { "TAB", "OPERATION", "OLD_VALUE", "NEW_VALUE" }.Select(c => lReport.Rows[0][c]));
            Assert.Equal(new object[] { "Zajištění", "Nahrazení zajištění", "Hala", "Hala" }, new[] { "TAB", "OPERATION", "OLD_NAME", "NEW_NAME" }.Select(c => lReport.Rows[1][c]));
        }
    }
}
