/*
 * Tests for the isrSPPI service run against the host test database. Each fact seeds rows with raw
 * SQL through the inherited Sql and NewId helpers. It then makes the same calls an admin page or a
 * limit form makes, and reads the result back through the service's getters. Grid saves take a
 * DataTable with an added Modify column whose value per row ("I", "U" or empty) tells the save
 * what to do. For questions, products, request types and help texts, an update keeps the old row
 * and adds a new version. The private helpers at the end build questions, code-list items and
 * whole limit items in a folder, and the folder-check facts depend on exactly what they seed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using cz.belletix.ISRBase;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    public class SppiTests : HostTest
    {
        /// <summary>
        /// VALIDFROM for every seeded row. It lies a day back, so rows are valid at DateTime.Now.
        /// It is fixed when the class loads, so sYesterday.AddHours(1) is a moment after seeding
        /// but before any save a test makes.
        /// </summary>
        private static readonly DateTime sYesterday = DateTime.Now.AddDays(-1);

        [Fact]
        public void StateAndProductTypeLists()
        {
            // Removing these cache entries makes the lists below be read for this test rather than
            // taken from whatever an earlier test left cached.
            HttpContext.Current.Cache.Remove("SPPIStates");
            HttpContext.Current.Cache.Remove("SPPIProductTypes");
            // The combo's empty row stays in the cached table and matches no id or code.
            Assert.Equal(DBNull.Value, isrSPPI.GetStateTypes(Db, true).Rows[0]["IDSPPISTATETYPE"]);
            // The BEZ_TESTU enum value is also the state's id in the table, so the id lookup finds
            // its name.
            Assert.Equal("Bez testu", isrSPPI.GetStateTypeNameByID(Db, (int)SPPIStateEnum.BEZ_TESTU));
            Assert.Equal("Nevyhovující", isrSPPI.GetStateTypeNameByCode(Db, "NEVYHOVUJICI"));
            // An unknown code, here one holding a quote, gives an empty string rather than an
            // error, as the unknown id 99 does below.
            Assert.Equal("", isrSPPI.GetStateTypeNameByCode(Db, "O'X"));
            Assert.Equal("", isrSPPI.GetStateTypeNameByID(Db, 99));
            // Select() with no filter yields every row of the product-type table, and one of them
            // carries code R, the type the folder checks below test for.
            Assert.Contains("R", isrSPPI.GetSPPIProductTypes(Db).Select().Select(r => r["CODE"]));
        }

        [Fact]
        public void QuestionAdminAddsQuestions()
        {
            // The admin page: the grid's table with its Modify column, two new questions, save.
            DataTable lGrid = QuestionGrid();
            foreach (string lName in new[] { "Q1", "Q2" })
            {
                DataRow lDr = lGrid.Rows.Add();
                // Id 0 together with Modify "I" marks a new row, and the save assigns the real id.
                lDr["IDSPPIQUESTION"] = 0;
                lDr["NAMECZ"] = lName;
                lDr["TEXT"] = lName + " text";
                lDr["HELPTEXT"] = lName + " help";
                // Order numbers above 900 keep these rows apart from any question already valid,
                // and the read-back filter ORDERNUM > 900 relies on that.
                lDr["ORDERNUM"] = lName == "Q1" ? 901 : 902;
                lDr["Modify"] = "I";
            }
            Assert.True(isrSPPI.SaveSPPIQuestions(Db, lGrid, "tester"));

            // The grid is reloaded from the database, so the names, text and ids checked here are
            // what the save wrote, not what was put into lGrid.
            List<OtazkyRadek> lRows = QuestionGrid().Select("ORDERNUM > 900").Select(r => new OtazkyRadek(r)).ToList();
            Assert.Equal(new[] { "Q1", "Q2" }, lRows.Select(r => r.Name));
            Assert.Equal("Q2 text", lRows[1].Text);
            // The help text is found by the new question's id, which shows the HELPTEXT column
            // reached the database.
            Assert.Equal("Q1 help", isrSPPI.GetRequestHelpText(Db, lRows[0].IdSPPIQuestion));
        }

        [Fact]
        public void QuestionSaveVersionsEachRowAndClosesTheMissing()
        {
            // Question with order 1 first closes every question valid now, so the grid holds just
            // A, B and C.
            long lQ1 = Question("A", 1), lQ2 = Question("B", 2), lQ3 = Question("C", 3);
            DataTable lGrid = QuestionGrid();
            foreach (DataRow lDr in lGrid.Rows)
            {
                // A and B are marked "U". C gets an empty Modify, so its changed TEXT is ignored,
                // as the "C" and version 1 below show.
                lDr["Modify"] = Convert.ToInt64(lDr["IDSPPIQUESTION"]) == lQ3 ? "" : "U";
                lDr["TEXT"] = lDr["NAMECZ"] + " v2";
            }
            Assert.True(isrSPPI.SaveSPPIQuestions(Db, lGrid, "tester"));

            DataTable lNow = isrSPPI.GetSPPIQuestionsAll(Db, DateTime.Now);
            // Ordered A, B, C: the two updated questions carry the new text and version 2, and C
            // keeps version 1.
            Assert.Equal(new[] { "A v2", "B v2", "C" }, lNow.Select().Select(r => r["TEXT"].ToString()));
            Assert.Equal(new[] { 2, 2, 1 }, lNow.Select().Select(r => Convert.ToInt32(r["VERSION"])));
            // Each version-2 row points back through IDCLONEDFROM to the row it replaced, here the
            // ids of A and B in order-number order.
            Assert.Equal(new[] { lQ1, lQ2 }, Db.GetDataTable("SELECT IDCLONEDFROM FROM ID_SPPIQUESTION WHERE VERSION = 2 ORDER BY ORDERNUM", null).Select().Select(r => Convert.ToInt64(r[0])));
            // The old version is still there for answers given to it.
            Assert.Equal("A", isrSPPI.GetSPPIQuestionsAll(Db, DateTime.Now, true).Select("IDSPPIQUESTION = " + lQ1)[0]["TEXT"]);

            // A question left out of the grid is closed; an empty grid fails and closes nothing.
            lNow.Columns.Add("Modify");
            // Row C (index 2) is dropped from the grid, and the save closes it, leaving two valid
            // questions.
            lNow.Rows.RemoveAt(2);
            Assert.True(isrSPPI.SaveSPPIQuestions(Db, lNow, "tester"));
            Assert.Equal(2, isrSPPI.GetSPPIQuestionsAll(Db, DateTime.Now).Rows.Count);
            lNow.Rows.Clear();
            Assert.False(isrSPPI.SaveSPPIQuestions(Db, lNow, "tester"));
            Assert.Equal(2, isrSPPI.GetSPPIQuestionsAll(Db, DateTime.Now).Rows.Count);
        }

        [Fact]
        public void AnswersPerLimitAndSublimit()
        {
            // The item and sublimit ids are fresh numbers with no rows seeded behind them; the
            // answers are saved against them all the same.
            long lQ = Question("Q", 1), lItem = NewId(), lSub = NewId();
            // The sublimit answers first; the limit's own answer is stored beside it.
            Assert.True(isrSPPI.SaveSPPIQuestionAnswer(Db, lItem, lQ, lSub, 1, "tester"));
            Assert.True(isrSPPI.SaveSPPIQuestionAnswer(Db, lItem, lQ, null, 1, "tester"));
            // A second answer for the limit replaces the first: 1 then 0 leaves one row, read back
            // below as N.
            Assert.True(isrSPPI.SaveSPPIQuestionAnswer(Db, lItem, lQ, null, 0, "tester"));
            // For the sublimit, -1 replaces its earlier 1 and reads back as X.
            Assert.True(isrSPPI.SaveSPPIQuestionAnswer(Db, lItem, lQ, lSub, -1, "tester"));

            DataTable lAnswers = isrSPPI.GetSPPIAnswForLimit(Db, lItem);
            // One row per question and sublimit pair remains; the row with a null sublimit is the
            // limit's own.
            Assert.Equal(2, lAnswers.Rows.Count);
            Assert.Equal("N", lAnswers.Select("IDCORPSUBLIMIT IS NULL")[0]["ANSWER"]);
            Assert.Equal("X", lAnswers.Select("IDCORPSUBLIMIT = " + lSub)[0]["ANSWER"]);
            Assert.Equal(lQ, Convert.ToInt64(isrSPPI.GetSPPIQuestionsByAnswAll(Db, lItem).Rows[0]["IDSPPIQUESTION"]));

            // Clearing removes both answers, and with them the questions found through answers.
            isrSPPI.ClearSPPIAnswForLimit(Db, lItem, "tester");
            Assert.Equal(0, isrSPPI.GetSPPIAnswForLimit(Db, lItem).Rows.Count);
            Assert.Equal(0, isrSPPI.GetSPPIQuestionsByAnswAll(Db, lItem).Rows.Count);
        }

        [Fact]
        public void ProductSettingsSaveOnlyTypeAndOpce()
        {
            // Each List() call makes its own code-list item, so these five keys match no other
            // product row.
            long lRccg = List(), lType = List(), lTree = List(), lProduct = List(), lSub = List();
            long lLimitRow = NewId(), lSubRow = NewId();
            // Two settings for the same product key: the limit's own row (no sublimit, type 1,
            // OPCE Y) and a sublimit row (type 2, OPCE N).
            Sql("INSERT INTO ID_SPPIPRODUCT (IDSPPIPRODUCT, IDLISTPRODUCTRCCG, IDLISTPRODUCTTYPE, IDLISTLIMITTREE, IDLISTPRODUCT, IDLISTSUBLIMIT, IDSPPIPRODUCTTYPE, OPCEINLIMIT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4, NULL, 1, 'Y', @P5, @P6)", lLimitRow, lRccg, lType, lTree, lProduct, sYesterday, Lib.sMaxDate);
            Sql("INSERT INTO ID_SPPIPRODUCT (IDSPPIPRODUCT, IDLISTPRODUCTRCCG, IDLISTPRODUCTTYPE, IDLISTLIMITTREE, IDLISTPRODUCT, IDLISTSUBLIMIT, IDSPPIPRODUCTTYPE, OPCEINLIMIT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4, @P5, 2, 'N', @P6, @P7)", lSubRow, lRccg, lType, lTree, lProduct, lSub, sYesterday, Lib.sMaxDate);
            // The result is Y although the sublimit row says N, so the flag comes from the limit's
            // own row.
            Assert.True(isrSPPI.IsLimitIncludeOpce(Db, lRccg, lType, lTree, lProduct));

            // The admin page changes both rows' product type and OPCE flag; a row unknown to the
            // database is not created.
            DataTable lGrid = isrSPPI.GetSPPIProductAll(Db, false, "P.IDLISTPRODUCT = " + lProduct);
            lGrid.Columns.Add("Modify");
            // Exactly one grid row, the limit's own, has no sublimit name.
            Assert.Single(lGrid.Select("SUBLIMITNAME IS NULL"));
            foreach (DataRow lDr in lGrid.Rows)
            {
                lDr["Modify"] = "U";
                lDr["IDSPPIPRODUCTTYPE"] = 3;
                lDr["OPCEINLIMIT"] = "N";
            }
            // An "I" row with placeholder keys. The count of four below shows the save does not
            // create it.
            lGrid.Rows.Add(NewId(), "x", "x", "x", "x", "x", "x", 1, "Y", sYesterday, Lib.sMaxDate, "I");
            Assert.True(isrSPPI.SaveSPPIProducts(Db, lGrid, "tester"));

            DataTable lTypes = isrSPPI.GetSPPIProductType(Db, lRccg, lType, lTree, lProduct, DateTime.Now);
            Assert.Equal(2, lTypes.Rows.Count);
            // Both rows now resolve to product type code N at the present moment.
            Assert.All(lTypes.Select(), r => Assert.Equal("N", r["CODE"]));
            Assert.Equal(lSub, Convert.ToInt64(lTypes.Select("IDLISTSUBLIMIT IS NOT NULL")[0]["IDLISTSUBLIMIT"]));
            Assert.False(isrSPPI.IsLimitIncludeOpce(Db, lRccg, lType, lTree, lProduct));
            // At a moment before the save, the limit row still had type 1, found here as code R.
            // The update closed the old rows rather than overwriting them.
            Assert.Single(isrSPPI.GetSPPIProductType(Db, lRccg, lType, lTree, lProduct, sYesterday.AddHours(1)).Select("CODE = 'R'"));
            // With closed rows included there are four: the two closed originals and their two new
            // versions.
            Assert.Equal(4, isrSPPI.GetSPPIProductAll(Db, true, "P.IDLISTPRODUCT = " + lProduct).Rows.Count);
        }

        [Fact]
        public void RequestTypeSettings()
        {
            long lRq1 = List(), lRq2 = List(), lRq3 = List();
            // Two request types are seeded as not requiring the test. The third has no setting at
            // all.
            foreach (long lRq in new[] { lRq1, lRq2 })
                Sql("INSERT INTO ID_SPPIREQUESTTYPE (IDSPPIREQUESTTYPE, IDLISTREQUESTTYPE, SPPIREQUIRED, VERSION, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'N', 1, @P2, @P3)", NewId(), lRq, sYesterday, Lib.sMaxDate);
            // Neither listed type requires the test, so the check is false.
            Assert.False(isrSPPI.IsSPPIRequestTypeY(Db, new List<long> { lRq1, lRq2 }, DateTime.Now));

            DataTable lGrid = isrSPPI.GetSPPIRequestTypeAll(Db, false);
            lGrid.Columns.Add("Modify");
            foreach (DataRow lDr in lGrid.Select("IDLISTREQUESTTYPE IN (" + lRq1 + "," + lRq2 + ")"))
            {
                lDr["Modify"] = "U";
                lDr["SPPIREQUIRED"] = "Y";
            }
            Assert.True(isrSPPI.SaveSPPIRequestTypes(Db, lGrid, "tester"));

            Assert.Equal("Y", isrSPPI.GetSPPIRequestType(Db, lRq1));
            Assert.Equal("Y", isrSPPI.GetSPPIRequestType(Db, lRq2));
            // A request type with no setting gives an empty string, not N.
            Assert.Equal("", isrSPPI.GetSPPIRequestType(Db, lRq3));
            // The update wrote each row again as version 2.
            Assert.Equal(new[] { 2L, 2L }, isrSPPI.GetSPPIRequestTypeAll(Db, false).Select("IDLISTREQUESTTYPE IN (" + lRq1 + "," + lRq2 + ")").Select(r => Convert.ToInt64(r["VERSION"])));
            // lRq3 has no setting, but lRq2 now requires the test, and that is enough for true.
            Assert.True(isrSPPI.IsSPPIRequestTypeY(Db, new List<long> { lRq3, lRq2 }, DateTime.Now));
            // Checked at a moment before the save, lRq2 was still N.
            Assert.False(isrSPPI.IsSPPIRequestTypeY(Db, new List<long> { lRq2 }, sYesterday.AddHours(1)));
            // An empty list gives false.
            Assert.False(isrSPPI.IsSPPIRequestTypeY(Db, new List<long>(), DateTime.Now));
        }

        [Fact]
        public void HelpTexts()
        {
            // The admin page: the grid of help texts with its Modify column, two new ones.
            DataTable lGrid = isrSPPI.GetHelptextsAll(Db, false);
            lGrid.Columns.Add("Modify");
            // Id 0 marks a new row. The two nulls fill the grid's next two columns, and "I" goes
            // into the Modify column just added.
            lGrid.Rows.Add(0, "REQ_A", "Text A", null, null, "I");
            lGrid.Rows.Add(0, "REQ_B", "Text B", null, null, "I");
            Assert.True(isrSPPI.SaveHelpTexts(Db, lGrid, "tester"));
            Assert.Equal("Text A", isrSPPI.GetHelpText(Db, "REQ_A"));

            lGrid = isrSPPI.GetHelptextsAll(Db, false);
            lGrid.Columns.Add("Modify");
            List<HelptextRadek> lRows = lGrid.Select().Select(r => new HelptextRadek(r)).ToList();
            // The grid lists exactly these two codes in this order.
            Assert.Equal(new[] { "REQ_A", "REQ_B" }, lRows.Select(r => r.Code));
            foreach (DataRow lDr in lGrid.Rows)
            {
                lDr["Modify"] = "U";
                lDr["HELPTEXT"] = lDr["CODE"] + " v2";
            }
            Assert.True(isrSPPI.SaveHelpTexts(Db, lGrid, "tester"));
            Assert.Equal(new[] { "REQ_A v2", "REQ_B v2" }, isrSPPI.GetHelptextsAll(Db, false).Select().Select(r => r["HELPTEXT"].ToString()));
            // After the update the first row has a new id, so the save wrote a new version row
            // instead of editing the old one.
            Assert.NotEqual(lRows[0].IdHelptext, Convert.ToInt64(isrSPPI.GetHelptextsAll(Db, false).Rows[0]["IDHELPTEXT"]));

            // The OPCE text: a row not marked as modified writes nothing; a new one closes the old.
            DataTable lOpce = isrSPPI.GetHelptextOpce(Db, false);
            lOpce.Columns.Add("Modify");
            DataRow lRow = lOpce.Rows.Add(0, "IFRS_OPCE", "Opce 1", null, null, "");
            Assert.True(isrSPPI.SaveHelpTextOpce(Db, lRow, "tester"));
            // Nothing was written, so even with closed rows included (true) the OPCE list is
            // empty.
            Assert.Equal(0, isrSPPI.GetHelptextOpce(Db, true).Rows.Count);
            lRow["Modify"] = "I";
            Assert.True(isrSPPI.SaveHelpTextOpce(Db, lRow, "tester"));
            // The saved OPCE row is reloaded into a new table, which needs its own Modify column.
            lRow = isrSPPI.GetHelptextOpce(Db, false).Rows[0];
            lRow.Table.Columns.Add("Modify");
            lRow["Modify"] = "U";
            lRow["HELPTEXT"] = "Opce 2";
            Assert.True(isrSPPI.SaveHelpTextOpce(Db, lRow, "tester"));
            Assert.Equal("Opce 2", isrSPPI.GetHelpText(Db, "IFRS_OPCE"));
            // Counting closed rows shows both versions, the closed "Opce 1" and the valid "Opce
            // 2".
            Assert.Equal(2, isrSPPI.GetHelptextOpce(Db, true).Rows.Count);

            // Saving the emptied grid fails, and the OPCE text saved on its own path is untouched.
            lGrid.Rows.Clear();
            Assert.False(isrSPPI.SaveHelpTexts(Db, lGrid, "tester"));
            Assert.Equal("Opce 2", isrSPPI.GetHelpText(Db, "IFRS_OPCE"));
        }

        [Fact]
        public void FolderWithAllTestsFilled()
        {
            long lFolder = NewId();
            // One C_LIM limit with product type 1 (R) and state 2 is enough for the folder to
            // pass.
            Limit(lFolder, "C_OLI/001", "C_LIM", 1, 2);
            Assert.True(isrSPPI.IsFilledAllTests(Db, lFolder, DateTime.Now, "CZ"));
        }

        [Fact]
        public void FolderCheckRules()
        {
            long lFolder = NewId();
            // A C_NWULIM limit with no SPPI state and no sublimits leaves the folder unfilled.
            long lLimit = Limit(lFolder, "C_OLI/001", "C_NWULIM", 1, null);
            Assert.False(isrSPPI.IsFilledAllTests(Db, lFolder, DateTime.Now, "CZ"));

            // With sublimits only their states count: one without a test fails the folder.
            Sql("INSERT INTO ID_CORPSUBLIMIT (IDCORPSUBLIMIT, IDDOCUMENTITEM, IDSPPISTATE, ORDERNUM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 2, 1, @P2, @P3)", NewId(), lLimit, sYesterday, Lib.sMaxDate);
            long lSub = NewId();
            Sql("INSERT INTO ID_CORPSUBLIMIT (IDCORPSUBLIMIT, IDDOCUMENTITEM, IDSPPISTATE, ORDERNUM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 1, 2, @P2, @P3)", lSub, lLimit, sYesterday, Lib.sMaxDate);
            Assert.False(isrSPPI.IsFilledAllTests(Db, lFolder, DateTime.Now, "CZ"));
            // Moving the second sublimit from state 1 to state 4 makes both sublimits acceptable,
            // and the folder passes.
            Sql("UPDATE ID_CORPSUBLIMIT SET IDSPPISTATE = 4 WHERE IDCORPSUBLIMIT = @P0", lSub);
            Assert.True(isrSPPI.IsFilledAllTests(Db, lFolder, DateTime.Now, "CZ"));

            // A limit in the no-test state counts only where its product is of type R and one of
            // its request types requires the test, and only in a live limit overview.
            long lOther = Limit(lFolder, "C_OLI/001", "C_LIM", 1, (int)SPPIStateEnum.BEZ_TESTU);
            Assert.False(isrSPPI.IsFilledAllTests(Db, lFolder, DateTime.Now, "CZ"));
            // Turning off the requirement for this limit's own request type takes it out of the
            // check.
            Sql("UPDATE ID_SPPIREQUESTTYPE SET SPPIREQUIRED = 'N' WHERE IDLISTREQUESTTYPE = (SELECT IDLIST FROM ID_REQUESTDESCRIPTION WHERE IDDOCUMENTITEM = @P0)", lOther);
            Assert.True(isrSPPI.IsFilledAllTests(Db, lFolder, DateTime.Now, "CZ"));

            // A folder with no documents counts as filled.
            Assert.True(isrSPPI.IsFilledAllTests(Db, NewId(), DateTime.Now, "CZ"));
            // Three more limits without a state follow, and none of them makes the folder fail:
            // one whose product is not of type 1, one in a C_OLI/002 document, and one whose item
            // state is set to 4 below.
            Limit(lFolder, "C_OLI/001", "C_LIM", 2, null);
            Limit(lFolder, "C_OLI/002", "C_LIM", 1, null);
            long lDeleted = Limit(lFolder, "C_OLI/001", "C_LIM", 1, null);
            Sql("UPDATE RM_DOCUMENTITEM SET IDDOCUMENTITEMSTATETYPE = 4 WHERE IDDOCUMENTITEM = @P0", lDeleted);
            Assert.True(isrSPPI.IsFilledAllTests(Db, lFolder, DateTime.Now, "CZ"));
        }

        /// <summary>The question grid as the admin page holds it: the valid questions and a Modify column.</summary>
        private DataTable QuestionGrid()
        {
            DataTable lGrid = isrSPPI.GetSPPIQuestionsAll(Db, DateTime.Now);
            // GetSPPIQuestionsAll returns no Modify column, and the saves are handed the grid with
            // one added.
            lGrid.Columns.Add("Modify");
            return lGrid;
        }

        /// <summary>A valid question; the ones valid before are closed.</summary>
        private long Question(string aName, int aOrder)
        {
            // Order 1 starts a fresh set. Every question valid after sYesterday is closed at
            // sYesterday, so later calls add to a set holding only this test's questions.
            if (aOrder == 1)
                Sql("UPDATE ID_SPPIQUESTION SET VALIDTO = @P0 WHERE VALIDTO > @P0", sYesterday);
            long lId = NewId();
            // NAMECZ and TEXTCZ both take the name, which is why the unchanged question C still
            // reads "C".
            Sql("INSERT INTO ID_SPPIQUESTION (IDSPPIQUESTION, NAMECZ, TEXTCZ, HELPTEXTCZ, ORDERNUM, VERSION, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P1, 'Help', @P2, 1, @P3, @P4)", lId, aName, aOrder, sYesterday, Lib.sMaxDate);
            return lId;
        }

        /// <summary>A code-list item of the test's own group.</summary>
        private long List()
        {
            long lId = NewId();
            // Each item gets its own group, coded from its id, and the list row reuses that id as
            // both IDLIST and IDLISTGROUP.
            Sql("INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (@P0, @P1, 'SPPI test')", lId, "SPPI" + lId);
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, ORDERNUM, VALIDFROM, VALIDTO) VALUES (@P0, @P0, @P1, 'Sublimit', 1, @P2, @P3)", lId, "L" + lId, sYesterday, Lib.sMaxDate);
            return lId;
        }

        /// <summary>A live limit item of the given type, in a document of the given type in the
        /// folder, with a product of SPPI type R (aProductType 1) or another, a request type that
        /// requires the test, and the given SPPI state.</summary>
        private long Limit(long aFolder, string aDocType, string aItemType, int aProductType, int? aState)
        {
            // Each call makes its own document, item, request type and four product keys, so
            // limits from different calls share no product or request-type rows.
            long lDocType = NewId(), lItemType = NewId(), lDoc = NewId(), lItem = NewId(), lRq = List();
            long lRccg = List(), lType = List(), lTree = List(), lProduct = List();
            // The types are looked up by code, so a type the database holds already is not added again.
            Sql("INSERT INTO RM_DOCUMENTTYPE (IDDOCUMENTTYPE, CODE) SELECT @P0, @P1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM RM_DOCUMENTTYPE WHERE CODE = @P1)", lDocType, aDocType);
            Sql("INSERT INTO RM_DOCUMENTITEMTYPE (IDDOCUMENTITEMTYPE, IDDOCUMENTTYPE, CODE) SELECT @P0, (SELECT IDDOCUMENTTYPE FROM RM_DOCUMENTTYPE WHERE CODE = @P1), @P2 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM RM_DOCUMENTITEMTYPE WHERE CODE = @P2)", lItemType, aDocType, aItemType);
            // The item type id is read back by code because the insert above is skipped when the
            // code already exists.
            lItemType = Db.GetLongResult("SELECT IDDOCUMENTITEMTYPE FROM RM_DOCUMENTITEMTYPE WHERE CODE = '" + aItemType + "'");
            Sql("INSERT INTO RM_DOCUMENT (IDDOCUMENT, IDDOCUMENTTYPE, IDDOCUMENTSTATETYPE) VALUES (@P0, (SELECT IDDOCUMENTTYPE FROM RM_DOCUMENTTYPE WHERE CODE = @P1), 1)", lDoc, aDocType);
            Sql("INSERT INTO RM_DOCINFOLDER (IDDOCINFOLDER, IDFOLDER, IDDOCUMENT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), aFolder, lDoc, sYesterday, Lib.sMaxDate);
            Sql("INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENT, IDDOCUMENTITEMTYPE, IDDOCUMENTITEMSTATETYPE, ORDERNUM) VALUES (@P0, @P1, @P2, 1, 1)", lItem, lDoc, lItemType);
            // aState may be null, which gives a limit with no SPPI state.
            Sql("INSERT INTO ID_CORPLIMITPROPERTY (IDDOCUMENTITEM, IDPRODUCTRCCG, IDPRODUCTTYPE, IDLIMITTREE, IDPRODUCT, IDSPPISTATE) VALUES (@P0, @P1, @P2, @P3, @P4, @P5)", lItem, lRccg, lType, lTree, lProduct, aState);
            Sql("INSERT INTO ID_SPPIPRODUCT (IDSPPIPRODUCT, IDLISTPRODUCTRCCG, IDLISTPRODUCTTYPE, IDLISTLIMITTREE, IDLISTPRODUCT, IDSPPIPRODUCTTYPE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4, @P5, @P6, @P7)", NewId(), lRccg, lType, lTree, lProduct, aProductType, sYesterday, Lib.sMaxDate);
            Sql("INSERT INTO ID_REQUESTDESCRIPTION (IDREQUESTDESCRIPTION, IDDOCUMENTITEM, IDLIST, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lItem, lRq, sYesterday, Lib.sMaxDate);
            // The request type requires the test, so a BEZ_TESTU limit is checked unless a test
            // turns this row off.
            Sql("INSERT INTO ID_SPPIREQUESTTYPE (IDSPPIREQUESTTYPE, IDLISTREQUESTTYPE, SPPIREQUIRED, VERSION, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'Y', 1, @P2, @P3)", NewId(), lRq, sYesterday, Lib.sMaxDate);
            return lItem;
        }
    }
}
