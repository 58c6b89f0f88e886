/*
 * Exercises the product catalogue and its attribute links through isrProduct and
 * isrProductAttribute, using the inherited Db. Helpers write product rows straight into the list
 * tables and save general attributes. Each test then drives the page methods and reads the result
 * back, mostly as the ordered "position name" string built by Order. The tests pin down the
 * ordering rules: an added link takes the next position, and an insert or a save at a position
 * shifts the others. A removed link is closed rather than deleted. The search tests check
 * loan-type filtering and that already linked products or attributes are left out.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    public class ProductTests : HostTest
    {
        /// <summary>
        /// Default loan type for NewProduct; a product linked with another loan type id does not
        /// load as a corporate loan product, as ValueTypeBelongsToValueAttributesOnly checks.
        /// </summary>
        private const long CORPLOAN = 5101;

        /// <summary>A catalogue product allowed for a loan type (corporate loans by default).</summary>
        private long NewProduct(string aName, long aLoanType = CORPLOAN)
        {
            // One fresh id serves as the list group, list item and loan-type link id, so the
            // returned product id equals IDAUTHPRODUCTLOANTYPE; the report filter later in this
            // file relies on that.
            long lId = NewId();
            Sql("INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (@P0, @P1, 'Products')", lId, "PRODUCT" + lId);
            // The wide validity range keeps the item valid whenever the test runs.
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, VALIDFROM, VALIDTO) VALUES (@P0, @P0, @P1, @P2, DATE '2000-01-01', DATE '2999-12-31')", lId, "P" + lId, aName);
            Sql("INSERT INTO RM_AUTHPRODUCTLOANTYPE (IDAUTHPRODUCTLOANTYPE, IDLISTPRODUCT, IDLISTLOANTYPE) VALUES (@P0, @P0, @P1)", lId, aLoanType);
            return lId;
        }

        /// <summary>A general attribute of entry type 2 (a choice of options), saved as the admin page does.</summary>
        private long NewAttribute(string aName)
        {
            // Built without a product, so Save stores a general, unlinked attribute whose id
            // AddAtribute and the option tests then take.
            isrProductAttribute lAttribute = new isrProductAttribute(Db);
            lAttribute.Name = aName;
            lAttribute.IdEntryType = 2;
            return lAttribute.Save(1, "tester");
        }

        /// <summary>The product's current attributes as the product page lists them: "position name".</summary>
        private string Order(long aProduct)
        {
            // Rows are joined in the order GetProductAttributes returns them, so asserting on this
            // string also checks that they are sorted by ORDERNUM.
            return string.Join(",", new isrProduct(Db, aProduct).GetProductAttributes().Rows.Cast<DataRow>().Select(r => r["ORDERNUM"] + " " + r["NAME"]));
        }

        [Fact]
        public void ProductAttributesAreAddedInsertedAndRemovedInOrder()
        {
            long lProduct = NewProduct("Investiční úvěr");
            isrProduct lPage = new isrProduct(Db, lProduct);
            Assert.Equal(lProduct, lPage.Id);
            Assert.Equal("Investiční úvěr", lPage.Name);

            long lA = NewAttribute("Marže"), lB = NewAttribute("Splatnost"), lC = NewAttribute("Měna");
            Assert.True(lPage.AddAtribute(lA, "tester"));
            Assert.True(lPage.AddAtribute(lB, "tester"));
            // A second add of the same attribute returns false and leaves the positions as they
            // were.
            Assert.False(lPage.AddAtribute(lA, "tester"));
            // Inserted "after" B, the new one takes B's place and B moves down.
            Assert.True(lPage.InsertAtribute(lC, lB, "tester"));
            // C is already linked, so a second insert fails whatever the anchor.
            Assert.False(lPage.InsertAtribute(lC, lA, "tester"));
            Assert.Equal("1 Marže,2 Měna,3 Splatnost", Order(lProduct));
            // The next position is one past the highest current one: three links give 4.
            Assert.Equal(4L, (long)isrProduct.GetNextOrdernumForProductAttribute(Db, lProduct));

            // Removing A from position 1 moves the rest up, so Měna goes from 2 to 1 and the next
            // position drops to 3.
            Assert.True(lPage.RemoveAttribute(lA, "tester"));
            Assert.Equal("1 Měna,2 Splatnost", Order(lProduct));
            Assert.Equal(3L, (long)isrProduct.GetNextOrdernumForProductAttribute(Db, lProduct));
            // With no links at all the next position starts at 1.
            Assert.Equal(1L, (long)isrProduct.GetNextOrdernumForProductAttribute(Db, NewProduct("Bez atributů")));

            // The report lists current links only; the removed one stays in the table, closed.
            DataRow[] lReport = isrProduct.GetProductAttributeRelationReport(Db).Select("IDAUTHPRODUCTLOANTYPE = " + lProduct);
            // Sorted by position, the report holds C then B.
            Assert.Equal(new[] { lC, lB }, lReport.OrderBy(r => r["ORDERNUM"]).Select(r => Convert.ToInt64(r["IDPRODUCTATTRIBUTE"])));
            // A, B and C each have a row, so the count is 3.
            Assert.Equal(3L, Db.GetLongResult("SELECT COUNT(1) FROM RM_PRODUCTATTRIBUTEREL WHERE IDAUTHPRODUCTLOANTYPE = " + lProduct, null));
        }

        [Fact]
        public void AttributeIsSavedOnAProductAndLoadedBack()
        {
            // The shipped value type "Číslo" and approval mode "Schvaluje riziko".
            long lProduct = NewProduct("Kontokorent"), lValueType = 91121, lApproval = 91122;

            // Giving the product first makes a product-specific attribute, so Save also links it
            // to the product.
            isrProductAttribute lNew = new isrProductAttribute(lProduct, Db);
            lNew.Name = "Úroková sazba";
            lNew.IdEntryType = 1;
            lNew.IdValueType = lValueType;
            lNew.IdApproval = lApproval;
            lNew.NextLine = true;
            lNew.FieldCount = "2";
            long lId = lNew.Save(1, "tester");
            Assert.Equal(lId, lNew.Id);
            // A second Save of the same object returns 0 instead of the id.
            Assert.Equal(0L, lNew.Save(1, "tester"));

            // Loading with both ids also reads the product link, which fills OrderNum, NextLine,
            // FieldCount and ProductName.
            isrProductAttribute lLoaded = new isrProductAttribute(Db, lId, lProduct);
            Assert.True(lLoaded.IsSpecificProductAttribute);
            // The code is derived from the id: an id of 10042 would give ATTR42.
            Assert.Equal("ATTR" + (lId - 10000), lLoaded.DR.CODE);
            Assert.Equal("Kontokorent", lLoaded.ProductName);
            // It is the product's first link, so it sits at position 1.
            Assert.Equal("1", lLoaded.OrderNum);
            Assert.True(lLoaded.NextLine);
            Assert.Equal("2", lLoaded.FieldCount);
            // Entry type 1 reports the code VALUE.
            Assert.Equal("VALUE", lLoaded.EntryTypeCode);
            Assert.Equal("Číslo", lLoaded.ValueTypeName);
            Assert.Equal("Schvaluje riziko", lLoaded.ApprovalName);

            // Loaded without the product, the same attribute is a general one.
            isrProductAttribute lGeneral = new isrProductAttribute(Db, lId);
            Assert.False(lGeneral.IsSpecificProductAttribute);
            Assert.Null(lGeneral.IdProduct);
            // Without a product the link fields fall back to an empty string and false.
            Assert.Equal("", lGeneral.OrderNum);
            Assert.False(lGeneral.NextLine);
            // The link that Save made also shows from the attribute side.
            Assert.Equal(new[] { lProduct }, lGeneral.GetAttributeAssignedProducts().Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["IDPRODUCT"])));
        }

        [Fact]
        public void SavingAProductAttributeMovesTheOthers()
        {
            long lProduct = NewProduct("Hypoteční úvěr");
            isrProduct lProductPage = new isrProduct(Db, lProduct);
            // A to D are appended in turn, so they hold positions 1 to 4.
            long[] lIds = new[] { "A", "B", "C", "D" }.Select(NewAttribute).ToArray();
            foreach (long lId in lIds)
                lProductPage.AddAtribute(lId, "tester");

            // Links made by AddAtribute carry no field count; they are still saved.
            isrProductAttribute lD = new isrProductAttribute(Db, lIds[3], lProduct);
            // Moving D from 4 to 2 pushes B and C down one place each.
            lD.OrderNum = "2";
            Assert.Equal(lIds[3], lD.Save(1, "tester"));
            Assert.Equal("1 A,2 D,3 B,4 C", Order(lProduct));

            isrProductAttribute lA = new isrProductAttribute(Db, lIds[0], lProduct);
            // Moving A from 1 to 3 lifts D and B up one place each, and A lands between B and C.
            lA.OrderNum = "3";
            lA.Save(1, "tester");
            Assert.Equal("1 D,2 B,3 A,4 C", Order(lProduct));

            // A new link at a position pushes the rest down; a general attribute given a product
            // goes to the end.
            isrProductAttribute lE = new isrProductAttribute(lProduct, Db);
            lE.Name = "E";
            lE.IdEntryType = 2;
            // E is new and asks for position 1, so every existing link moves down one.
            lE.OrderNum = "1";
            lE.Save(1, "tester");
            isrProductAttribute lF = new isrProductAttribute(Db, NewAttribute("F"));
            // F has no OrderNum, so setting IdProduct appends it at position 6.
            lF.IdProduct = lProduct;
            lF.Save(1, "tester");
            Assert.Equal("1 E,2 D,3 B,4 A,5 C,6 F", Order(lProduct));

            // Inside the caller's transaction the save does not commit.
            Db.BeginTransaction();
            isrProductAttribute lG = new isrProductAttribute(lProduct, Db);
            lG.Name = "G";
            lG.IdEntryType = 2;
            // Inside the transaction Save still returns a positive id; whether the row stays
            // depends only on the rollback.
            Assert.True(lG.Save(1, "tester") > 0);
            Db.RollbackTransaction();
            // After the rollback G is gone and the positions match those before BeginTransaction.
            Assert.Equal("1 E,2 D,3 B,4 A,5 C,6 F", Order(lProduct));
        }

        [Fact]
        public void ValueTypeBelongsToValueAttributesOnly()
        {
            long lProduct = NewProduct("Leasing"), lValueType = 91121;
            isrProductAttribute lChoice = new isrProductAttribute(lProduct, Db);
            lChoice.Name = "Četnost";
            lChoice.IdEntryType = 2;
            lChoice.IdValueType = lValueType;
            long lId = lChoice.Save(1, "tester");
            // With entry type 2 the value type set on the object is not kept: the stored type
            // reads back as long.MinValue.
            Assert.Equal(long.MinValue, Db.GetLongResult("SELECT IDPRODUCTATTRIBUTETYPE FROM RM_PRODUCTATTRIBUTE WHERE IDPRODUCTATTRIBUTE = " + lId, null));

            // Reloaded as a general attribute and switched to entry type 1, the same value type is
            // stored and the product list shows its name.
            isrProductAttribute lValue = new isrProductAttribute(Db, lId);
            lValue.IdEntryType = 1;
            lValue.IdValueType = lValueType;
            lValue.Save(1, "tester");
            DataRow lRow = new isrProduct(Db, lProduct).GetProductAttributes().Rows[0];
            Assert.Equal("Číslo", lRow["VALUETYPE"]);

            // A product of another loan type is no corporate loan product; a missing attribute does not load.
            isrProduct lOther = new isrProduct(Db, NewProduct("Spotřebitelský úvěr", NewId()));
            // Id 0 marks a product that did not load, and reading its Name then throws
            // IndexOutOfRangeException.
            Assert.Equal(0L, lOther.Id);
            Assert.Throws<IndexOutOfRangeException>(() => lOther.Name);
            // Both -1 and 0 fail to load: the constructor leaves Id at 0 and Load returns false.
            Assert.Equal(0L, new isrProductAttribute(Db, -1).Id);
            Assert.False(new isrProductAttribute(Db).Load(0));
        }

        [Fact]
        public void AttributeOptionsKeepTheirOrderAndValues()
        {
            isrProductAttribute lAttribute = new isrProductAttribute(Db, NewAttribute("Četnost splácení"));
            Assert.True(lAttribute.AddOption("Měsíčně", "tester"));
            Assert.True(lAttribute.AddOption("Ročně", "tester"));
            // Options come back in position order, so Rows[1] is Ročně.
            long lYearly = Convert.ToInt64(lAttribute.GetAttributeOptions().Rows[1]["IDPRODUCTATTRIBUTEOPTION"]);
            // The inserted option takes Ročně's place, and Ročně moves down, by the same rule as
            // InsertAtribute.
            Assert.True(lAttribute.InsertOption("Čtvrtletně", lYearly, "tester"));
            Assert.Equal(new[] { "Měsíčně", "Čtvrtletně", "Ročně" }, lAttribute.GetAttributeOptions().Rows.Cast<DataRow>().Select(r => (string)r["NAME"]));
            string lPrefix = "OPTION/" + lAttribute.Id + "/";
            // Option codes read OPTION/<attribute id>/<n>; the inserted option gets 3 even though
            // it is listed second.
            Assert.Equal(lPrefix + "3", Db.GetResult("SELECT CODE FROM RM_PRODUCTATTRIBUTEOPTION WHERE NAME = 'Čtvrtletně' AND IDPRODUCTATTRIBUTE = " + lAttribute.Id, null));

            Assert.True(lAttribute.RemoveOption(lYearly, "tester"));
            Assert.Equal(2, lAttribute.GetAttributeOptions().Rows.Count);
            // A removed option still counts for the next position.
            lAttribute.AddOption("Jednorázově", "tester");
            // Three options were created before it, so the new one gets 4, not 3.
            Assert.Equal(4L, Db.GetLongResult("SELECT ORDERNUM FROM RM_PRODUCTATTRIBUTEOPTION WHERE NAME = 'Jednorázově' AND IDPRODUCTATTRIBUTE = " + lAttribute.Id, null));

            // One value per language: a second one for the same language replaces the first.
            Assert.True(isrProductAttribute.AddValueToOption(Db, lYearly, "Ročně", "CZ", "tester"));
            Assert.True(isrProductAttribute.AddValueToOption(Db, lYearly, "Yearly", "ENG", "tester"));
            Assert.True(isrProductAttribute.AddValueToOption(Db, lYearly, "Jednou ročně", "CZ", "tester"));
            DataTable lValues = isrProductAttribute.GetAttributeOptionValues(Db, lYearly);
            // Sorting makes the check independent of the row order of GetAttributeOptionValues.
            Assert.Equal(new[] { "CZ Jednou ročně", "ENG Yearly" }, lValues.Rows.Cast<DataRow>().Select(r => r["CODELANGUAGE"] + " " + r["VALUE"]).OrderBy(s => s));
            // A value is removed by its own id, found here by its language.
            isrProductAttribute.RemoveValueFromOption(Db, Convert.ToInt64(lValues.Select("CODELANGUAGE = 'ENG'")[0]["IDPRODUCTATTRIBUTEOPTIONVAL"]));
            Assert.Equal(1, isrProductAttribute.GetAttributeOptionValues(Db, lYearly).Rows.Count);
        }

        /// <summary>
        /// Reads one id column from every row; Convert.ToInt64 accepts any numeric type the
        /// provider returns.
        /// </summary>
        private static long[] Ids(DataTable aTable, string aColumn = "IDPRODUCT")
        {
            return aTable.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[aColumn])).ToArray();
        }

        [Fact]
        public void SearchFindsTheCatalogueAndLeavesOutWhatIsAlreadyLinked()
        {
            // The shipped products are corporate loan products (ids of their loan type links); one
            // of another loan type is not found.
            const long OVERDRAFT = 91111, TERM_LOAN = 91112;
            // Superset only requires these six ids among the results; other corporate loan
            // products, such as those other tests create, may also be found.
            Assert.Superset(new HashSet<long> { OVERDRAFT, TERM_LOAN, 91113, 91114, 91115, 91116 }, new HashSet<long>(Ids(isrProduct.SearchProduct(Db, "*"))));
            // A name pattern narrows the result to exactly one product.
            Assert.Equal(new[] { TERM_LOAN }, Ids(isrProduct.SearchProduct(Db, "termínovaný ÚVĚR*")));
            // A tag built from a fresh id keeps the names this test creates apart from any other
            // data, so the tag searches see only them.
            string lTag = "Q" + NewId();
            // The product is linked to a new loan type id instead of CORPLOAN, so the search skips
            // it.
            NewProduct(lTag + " Úvěr spotřebitelský", NewId());
            Assert.Empty(isrProduct.SearchProduct(Db, lTag + "*").Rows);

            long lAttribute = NewAttribute(lTag + " Zajištění");
            isrProductAttribute lPage = new isrProductAttribute(Db, lAttribute);
            Assert.True(lPage.AddAtributeToProduct(OVERDRAFT, "tester"));
            // Linking the same product again returns false.
            Assert.False(lPage.AddAtributeToProduct(OVERDRAFT, "tester"));
            // Only products not yet linked to the attribute are listed.
            long[] lOthers = Ids(isrProduct.SearchProductExtraneousToAttribute(Db, "*", lAttribute));
            Assert.DoesNotContain(OVERDRAFT, lOthers);
            Assert.Contains(TERM_LOAN, lOthers);
            Assert.Equal(1, isrProductAttribute.SearchAttributes(Db, lTag + "*").Rows.Count);
            // The attribute side mirrors this: the overdraft holds the tagged attribute, so it is
            // not offered there, while the term loan does not hold it.
            Assert.Equal(0, isrProductAttribute.SearchAttributesExtraneousToProduct(Db, lTag + "*", OVERDRAFT).Rows.Count);
            Assert.Equal(1, isrProductAttribute.SearchAttributesExtraneousToProduct(Db, lTag + "*", TERM_LOAN).Rows.Count);

            Assert.True(lPage.RemoveAttributeFromProduct(OVERDRAFT, "tester"));
            // After the removal the overdraft is offered again, and the attribute lists no
            // products.
            Assert.Contains(OVERDRAFT, Ids(isrProduct.SearchProductExtraneousToAttribute(Db, "*", lAttribute)));
            Assert.Equal(0, lPage.GetAttributeAssignedProducts().Rows.Count);
        }
    }
}
