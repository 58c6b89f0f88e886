/*
 * Integration tests that drive ProductTemplate and the opportunity check against a live database.
 * Each test first builds its own product world: list items, section types, attribute types and the
 * product's section conditions. Templates are created through ProductTemplate, while limit rows
 * are inserted directly with Sql. Results are checked through the class's own readers and through
 * COUNT queries that run with positional @P parameters. Rows get fresh ids from NewId and a
 * validity window from yesterday to Lib.sMaxDate, so every SYSDATE BETWEEN filter treats them as
 * current.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    public class ProductTemplateTests : HostTest
    {
        /// <summary>A product with a mandatory section (attributes A2, A3), an optional one that may
        /// stand once (A1) and one that may stand more times; the attributes take values X and Y.</summary>
        private class World
        {
            /// <summary>
            /// Ids of the rows NewWorld creates; the tests pass them on as product, type, section
            /// and list-value ids.
            /// </summary>
            public long Product, ProductType, Mandatory, Optional, Multi, A1, A2, A3, X, Y;
            /// <summary>
            /// Code of the value list group for A1 to A3; each world gets a distinct one because
            /// NewId is appended.
            /// </summary>
            public string ListCode;
        }

        /// <summary>
        /// Inserts a list item valid from yesterday to Lib.sMaxDate and returns its id. The English
        /// name is the Czech name plus " en", so "Volitelná" gives "Volitelná en", as the ENG
        /// assertions expect.
        /// </summary>
        private long Item(long aGroup, string aCode, string aName)
        {
            long lId = NewId();
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, ORDERNUM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4, 1, @P5, @P6)",
                lId, aGroup, aCode, aName, aName + " en", DateTime.Now.AddDays(-1), Lib.sMaxDate);
            return lId;
        }

        /// <summary>
        /// Creates a list group with only an id and a code; its items come from Item.
        /// </summary>
        private long ListGroup(string aCode)
        {
            long lId = NewId();
            Sql("INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE) VALUES (@P0, @P1)", lId, aCode);
            return lId;
        }

        /// <summary>
        /// Creates a section type under the list item aSuper, with English name aName + " en" and
        /// the given ORDERNUM.
        /// </summary>
        private long GroupType(long aSuper, string aName, int aOrder)
        {
            long lId = NewId();
            Sql("INSERT INTO ID_LIMATTRGROUPTYPE (IDLIMATTRGROUPTYPE, IDSUPERGROUP, GROUPNAMECZ, GROUPNAMEENG, ORDERNUM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4, @P5, @P6)",
                lId, aSuper, aName, aName + " en", aOrder, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            return lId;
        }

        /// <summary>
        /// Creates a LIST-typed attribute type in the section aGroupType whose values come from the
        /// list group coded aListCode.
        /// </summary>
        private long AttrType(long aGroupType, string aListCode, int aOrder)
        {
            long lId = NewId();
            Sql("INSERT INTO ID_LIMATTRIBUTETYPE (IDLIMATTRIBUTETYPE, IDLIMATTRGROUPTYPE, NAMECZ, NAMEENG, VALUETYPE, LISTGROUPCODE, ORDERNUM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'A', 'A en', 'LIST', @P2, @P3, @P4, @P5)",
                lId, aGroupType, aListCode, aOrder, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            return lId;
        }

        /// <summary>
        /// Adds a condition tying a section type to the world's product and product type, with
        /// MANDATORY 'Y' or 'N' and MAXCOUNT. aSublimit is an object so the tests can pass null or
        /// a sublimit item id.
        /// </summary>
        private void Cond(World aW, long aGroupType, object aSublimit, string aMandatory, int aMaxCount)
        {
            Sql("INSERT INTO ID_PRODUCTATTRGROUPCOND (IDPRODUCTATTRGROUPCOND, IDLIMATTRGROUPTYPE, IDLISTPRODUCT, IDLISTPRODUCTTYPE, IDLISTSUBLIMIT, MANDATORY, MAXCOUNT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4, @P5, @P6, @P7, @P8)",
                NewId(), aGroupType, aW.Product, aW.ProductType, aSublimit, aMandatory, aMaxCount, DateTime.Now.AddDays(-1), Lib.sMaxDate);
        }

        private World NewWorld()
        {
            // The world's product, type and section parent item each sit in their own fresh list
            // group; the product item alone goes into the fixed group 1031.
            World lW = new World { ListCode = "C_TC_T" + NewId() };
            lW.Product = Item(1031, "P" + NewId(), "Úvěr");
            lW.ProductType = Item(ListGroup("PT" + NewId()), "PT", "Typ");
            long lSuper = Item(ListGroup("SG" + NewId()), "S1", "Sekce");
            long lValues = ListGroup(lW.ListCode);
            lW.X = Item(lValues, "X", "Iks");
            lW.Y = Item(lValues, "Y", "Ypsilon");
            // Three section types share one parent item and are ordered 1 to 3. A2 and A3 go into
            // the mandatory section, A1 into the optional one, and Multi gets no attribute here.
            lW.Mandatory = GroupType(lSuper, "Povinná", 1);
            lW.Optional = GroupType(lSuper, "Volitelná", 2);
            lW.Multi = GroupType(lSuper, "Opakovaná", 3);
            lW.A1 = AttrType(lW.Optional, lW.ListCode, 1);
            lW.A2 = AttrType(lW.Mandatory, lW.ListCode, 1);
            lW.A3 = AttrType(lW.Mandatory, lW.ListCode, 2);
            // No sublimit is given, so the conditions hold for the product and type alone:
            // mandatory once, optional at most once, Multi at most twice.
            Cond(lW, lW.Mandatory, null, "Y", 1);
            Cond(lW, lW.Optional, null, "N", 1);
            Cond(lW, lW.Multi, null, "N", 2);
            return lW;
        }

        /// <summary>A valid template of the world's product: its mandatory section holds A2 = X,
        /// its optional section A1 = Y.</summary>
        private long NewTemplate(World aW)
        {
            // The template is saved first so its id exists. The mandatory section is then saved
            // with true and the optional one with false, and Validate comes last, after both
            // sections hold values.
            long lId = new ProductTemplate { Name = "Š" + NewId(), IdProduct = aW.Product, IdProductType = aW.ProductType }.SaveDetail(Db, false, "admin");
            ProductTemplate.Admin_SaveGroup(Db, lId, aW.Mandatory, new Dictionary<string, string> { { aW.A2.ToString(), aW.X.ToString() } }, true, "admin");
            ProductTemplate.Admin_SaveGroup(Db, lId, aW.Optional, new Dictionary<string, string> { { aW.A1.ToString(), aW.Y.ToString() } }, false, "admin");
            ProductTemplate.Validate(Db, lId, "admin");
            return lId;
        }

        private long Count(string aSql, params object[] aValues)
        {
            db.ParameterCollection lPars = new db.ParameterCollection(Db);
            for (int i = 0; i < aValues.Length; i++)
                lPars.Add("P" + i, aValues[i]);
            return Db.GetLongResult(aSql, lPars);
        }

        /// <summary>
        /// Counts a limit item's sections that are valid now.
        /// </summary>
        private const string ValidGroups = "SELECT COUNT(1) FROM ID_CORPLIMITATTRGROUP WHERE IDDOCUMENTITEM = @P0 AND SYSDATE BETWEEN VALIDFROM AND VALIDTO";
        /// <summary>
        /// Narrows ValidGroups to the sections still linked to a template section.
        /// </summary>
        private const string LinkedGroups = ValidGroups + " AND IDPRODUCTTEMPLATTRGROUP IS NOT NULL";
        /// <summary>
        /// Counts the current attributes of the item whose section is current as well.
        /// </summary>
        private const string ValidAttrs = "SELECT COUNT(1) FROM ID_CORPLIMITATTRIBUTE A JOIN ID_CORPLIMITATTRGROUP G ON G.IDCORPLIMITATTRGROUP = A.IDCORPLIMITATTRGROUP WHERE G.IDDOCUMENTITEM = @P0 AND SYSDATE BETWEEN A.VALIDFROM AND A.VALIDTO AND SYSDATE BETWEEN G.VALIDFROM AND G.VALIDTO";

        [Fact]
        public void AnAdministratorBuildsValidatesVersionsAndDeletesATemplate()
        {
            World lW = NewWorld();
            ProductTemplate lNew = new ProductTemplate { Name = "Šablona " + NewId(), IdProduct = lW.Product, IdProductType = lW.ProductType };
            long lId = lNew.SaveDetail(Db, false, "admin");

            // A new template carries the product's mandatory section and is not offered yet.
            DataTable lDetail = ProductTemplate.Admin_GetDetailList(Db, lId);
            // The new template's detail list has two rows, labelled Y and N; the second row
            // describes the mandatory section.
            Assert.Equal(new object[] { "Y", "N" }, lDetail.Rows.Cast<DataRow>().Select(r => r["LABEL"]).ToArray());
            Assert.Equal("Povinná", lDetail.Rows[1]["DESCRIPTION_CZ"]);
            // Before validation the single offered row is not this template; after Validate the
            // template shows at index 1.
            Assert.Equal(1, ProductTemplate.GetTemplatesByProduct(Db, lW.Product, lW.ProductType).Rows.Count);
            Assert.Contains(ProductTemplate.Admin_GetList(Db, false), t => t.Id == lId && t.Version == 1 && t.Product == "Úvěr");

            DataTable lForAdd = ProductTemplate.Admin_GetDetailAttrGroupsForAdd(Db, lId, "ENG");
            // The offered group name joins the parent item's English name and the section's
            // English name with " - ".
            Assert.Contains(lForAdd.Rows.Cast<DataRow>(), r => r["GROUPNAME"].ToString() == "Sekce en - Volitelná en");
            DataTable lAttrs = ProductTemplate.Admin_GetGroupAttributes(Db, lW.Optional, "ENG");
            Assert.Equal(lW.A1, Convert.ToInt64(lAttrs.Rows[0]["IDLIMATTRIBUTETYPE"]));
            // Both list values, X and Y, are offered for A1.
            Assert.Equal(2, ProductTemplate.Admin_GetAttributeList(Db, lId, lW.A1, lW.ListCode, "CZ").Rows.Count);
            ProductTemplate.Admin_SaveGroup(Db, lId, lW.Optional, new Dictionary<string, string> { { lW.A1.ToString(), lW.Y.ToString() } }, false, "admin");
            // After the optional section is added, the third detail row describes it as section
            // name > value name.
            Assert.Equal("Volitelná en > Ypsilon en", ProductTemplate.Admin_GetDetailList(Db, lId).Rows[2]["DESCRIPTION_ENG"]);

            ProductTemplate.Validate(Db, lId, "admin");
            DataTable lOffered = ProductTemplate.GetTemplatesByProduct(Db, lW.Product, lW.ProductType);
            Assert.Equal(lNew.Name, lOffered.Rows[1]["NAME"]);
            Assert.True(ProductTemplate.Admin_GetDetail(Db, lId).IsLastVersion);

            // Version 2 is a copy; once validated it takes the place of version 1 (valid since
            // yesterday).
            Sql("UPDATE ID_PRODUCTTEMPLATE SET VALIDFROM = @P0 WHERE IDPRODUCTTEMPLATE = @P1", DateTime.Now.AddDays(-1), lId);
            // The copy flag is true, so version 2 takes all three detail rows of version 1.
            long lId2 = ProductTemplate.NewVersion(Db, lId, true, "admin");
            Assert.Equal(3, ProductTemplate.Admin_GetDetailList(Db, lId2).Rows.Count);
            Assert.False(ProductTemplate.Admin_GetDetail(Db, lId).IsLastVersion);
            ProductTemplate.Validate(Db, lId2, "admin");
            lOffered = ProductTemplate.GetTemplatesByProduct(Db, lW.Product, lW.ProductType);
            Assert.Equal(lId2, Convert.ToInt64(lOffered.Rows[1]["IDPRODUCTTEMPLATE"]));
            // The count stays at two after Validate: version 2 replaces version 1 in the offer and
            // adds no row.
            Assert.Equal(2, lOffered.Rows.Count);
            // The list called with false leaves out the superseded version, while the list called
            // with true still includes it.
            Assert.DoesNotContain(ProductTemplate.Admin_GetList(Db, false), t => t.Id == lId);
            Assert.Contains(ProductTemplate.Admin_GetList(Db, true), t => t.Id == lId);

            // Deleting validated version 2 drops the offer back to one row; version 1 does not
            // come back.
            ProductTemplate.Delete(Db, lId2, "admin");
            Assert.Equal(1, ProductTemplate.GetTemplatesByProduct(Db, lW.Product, lW.ProductType).Rows.Count);
        }

        [Fact]
        public void ALimitIsFilledComparedAndClearedByItsTemplate()
        {
            World lW = NewWorld();
            long lTemplate = NewTemplate(lW);
            long lDoc = NewId(), lItem = NewId(), lPartner = NewId(), lOwn = NewId(), lAdded = NewId();
            // The limit item belongs to document lDoc. The test later passes lDoc to
            // ClearTemplateByReopenFolder.
            Sql("INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENT, IDDOCUMENTITEMTYPE) VALUES (@P0, @P1, 100800)", lItem, lDoc);
            Sql("INSERT INTO ID_CORPLIMITPROPERTY (IDDOCUMENTITEM, IDPRODUCT, IDPRODUCTTYPE, IDPRODUCTTEMPLATE) VALUES (@P0, @P1, @P2, @P3)", lItem, lW.Product, lW.ProductType, lTemplate);
            // The partner relation is read when the template's new optional section gets its
            // partner (checked below).
            Sql("INSERT INTO ID_CORPLIMITPARTNERREL (IDCORPLIMITPARTNERREL, IDCORPLIMITPARTNERRELTYPE, IDPARTNER, IDDOCUMENTITEM, VALIDFROM, VALIDTO) VALUES (@P0, 1, @P1, @P2, @P3, @P4)",
                NewId(), lPartner, lItem, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            // The limit already has its mandatory section with the user's A2 and A3, and a section
            // of its own beyond the template.
            string lGroupSql = "INSERT INTO ID_CORPLIMITATTRGROUP (IDCORPLIMITATTRGROUP, IDDOCUMENTITEM, IDLIMATTRGROUPTYPE, CODE, MANDATORY, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4, @P5, @P6)";
            // Section codes append a four-digit counter to the item id; for item 57 they are
            // "570001" and "570002", and the section added by the template becomes "570003".
            Sql(lGroupSql, lOwn, lItem, lW.Mandatory, lItem + "0001", "Y", DateTime.Now.AddDays(-1), Lib.sMaxDate);
            Sql(lGroupSql, lAdded, lItem, lW.Multi, lItem + "0002", "N", DateTime.Now.AddDays(-1), Lib.sMaxDate);
            string lAttrSql = "INSERT INTO ID_CORPLIMITATTRIBUTE (IDCORPLIMITATTRIBUTE, IDCORPLIMITATTRGROUP, IDLIMATTRIBUTETYPE, IDLIST, VALIDFROM, VALIDTO) VALUES (ID_CORPLIMITATTRIBUTE_SEQ.NEXTVAL, @P0, @P1, @P2, @P3, @P4)";
            Sql(lAttrSql, lOwn, lW.A2, lW.Y, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            Sql(lAttrSql, lOwn, lW.A3, lW.Y, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            // The Multi section gets its own attribute type here, and its value X is one the
            // template lacks.
            Sql(lAttrSql, lAdded, AttrType(lW.Multi, lW.ListCode, 1), lW.X, DateTime.Now.AddDays(-1), Lib.sMaxDate);

            ProductTemplate.FillLimitByTemplate(Db, lTemplate, lItem, "rm");
            // The mandatory section is taken over (template A2 = X in place of the user's value,
            // A3 kept); the optional one is new, numbered after the limit's and given its partner.
            Assert.Equal(3, Count(ValidGroups, lItem));
            Assert.Equal(2, Count(LinkedGroups, lItem));
            Assert.Equal(lW.X, Count("SELECT IDLIST FROM ID_CORPLIMITATTRIBUTE WHERE IDCORPLIMITATTRGROUP = @P0 AND IDLIMATTRIBUTETYPE = @P1 AND SYSDATE BETWEEN VALIDFROM AND VALIDTO AND FROMTEMPLATE = 'Y'", lOwn, lW.A2));
            // Four attributes: A2 = X from the template, the user's A3 = Y, Multi's X and the
            // optional A1 = Y.
            Assert.Equal(4, Count(ValidAttrs, lItem));
            Assert.Equal(lPartner, Count("SELECT R.IDPARTNER FROM ID_ATTRGROUPPARTNERREL R JOIN ID_CORPLIMITATTRGROUP G ON G.IDCORPLIMITATTRGROUP = R.IDCORPLIMITATTRGROUP WHERE G.CODE = @P0", lItem + "0003"));

            // Nothing of the template is missing from the limit, and the only addition is Multi's
            // value.
            Assert.Empty(ProductTemplate.GetRemovedComparedToTemplate(Db, lItem, "CZ").Rows);
            DataTable lAddedRows = ProductTemplate.GetAddedComparedToTemplate(Db, lItem, "ENG");
            Assert.Equal("Opakovaná en > Iks en", lAddedRows.Rows.Cast<DataRow>().Single()["DESCR"]);

            // Clearing closes the template's values and optional section; the mandatory section
            // stays on the limit as an ordinary one with the user's A3.
            ProductTemplate.ClearLimitByTemplate(Db, lItem, "rm");
            // Two sections remain: mandatory and Multi, both unlinked. Two attributes remain: A3
            // and Multi's X, because A2 from the template was closed.
            Assert.Equal(2, Count(ValidGroups, lItem));
            Assert.Equal(0, Count(LinkedGroups, lItem));
            Assert.Equal(2, Count(ValidAttrs, lItem));
            // The optional section with Ypsilon is now listed as removed compared with the
            // template.
            Assert.Equal("Volitelná > Ypsilon", ProductTemplate.GetRemovedComparedToTemplate(Db, lItem, "CZ").Rows.Cast<DataRow>().Single()["DESCR"]);

            // Reopening the folder keeps what the template filled, as the limit's own values.
            ProductTemplate.FillLimitByTemplate(Db, lTemplate, lItem, "rm");
            // Clearing by reopening works from the document id, not the item id.
            ProductTemplate.ClearTemplateByReopenFolder(Db, lDoc, "rm");
            Assert.Equal(3, Count(ValidGroups, lItem));
            Assert.Equal(0, Count(LinkedGroups, lItem));
            Assert.Equal(4, Count(ValidAttrs, lItem));
            // All four attributes survive, and none of them is still flagged FROMTEMPLATE.
            Assert.Equal(0, Count(ValidAttrs + " AND A.FROMTEMPLATE = 'Y'", lItem));
        }

        [Fact]
        public void SavingTemplatesKeepsTheMandatorySectionsOfTheProduct()
        {
            World lW = NewWorld();
            World lOther = NewWorld();
            // The sublimit product is a list item in a group of its own.
            long lSublimit = Item(ListGroup("SL" + NewId()), "SL", "Podlimit");
            // Under this sublimit the other product makes its optional section mandatory and lets
            // Multi stand twice.
            Cond(lOther, lOther.Optional, lSublimit, "Y", 1);
            Cond(lOther, lOther.Multi, lSublimit, "N", 2);
            ProductTemplate lTemplate = new ProductTemplate { Name = "T", IdProduct = lW.Product, IdProductType = lW.ProductType };
            long lId = lTemplate.SaveDetail(Db, false, "admin");
            // With the first product the check returns false for that product's mandatory section.
            Assert.False(ProductTemplate.Admin_CheckMandatoryGroup(Db, lId, lW.Mandatory));

            // A product change closes the sections and brings those the new product (and its
            // sublimit product) makes mandatory.
            lTemplate.IdProduct = lOther.Product;
            lTemplate.IdProductType = lOther.ProductType;
            lTemplate.IdSublimitProduct = lSublimit;
            // Saving with true keeps the template's id. The detail then holds one N row, the other
            // product's optional section made mandatory by the sublimit, and the check on the old
            // section now returns true.
            Assert.Equal(lId, lTemplate.SaveDetail(Db, true, "admin"));
            DataTable lDetail = ProductTemplate.Admin_GetDetailList(Db, lId);
            Assert.Equal("Volitelná", lDetail.Rows.Cast<DataRow>().Single(r => r["LABEL"].ToString() == "N")["DESCRIPTION_CZ"]);
            Assert.True(ProductTemplate.Admin_CheckMandatoryGroup(Db, lId, lW.Mandatory));
            Assert.Equal(lSublimit, ProductTemplate.Admin_GetDetail(Db, lId).IdSublimitProduct);

            // A replacement of a mandatory section that fails on its values fails as a whole: the
            // old section stays.
            Assert.Throws<FormatException>(() => ProductTemplate.Admin_SaveGroup(Db, lId, lOther.Optional, new Dictionary<string, string> { { "x", "1" } }, true, "admin"));
            Assert.False(Db.IsTransactionOpen);
            Assert.Equal(2, ProductTemplate.Admin_GetDetailList(Db, lId).Rows.Count);

            // A section that may stand once is offered only while the template lacks it; a
            // switched-off list value is not offered.
            Func<long, bool> lOffered = t => ProductTemplate.Admin_GetDetailAttrGroupsForAdd(Db, lId, "CZ").Rows.Cast<DataRow>()
                .Any(r => !r.IsNull("IDLIMATTRGROUPTYPE") && Convert.ToInt64(r["IDLIMATTRGROUPTYPE"]) == t);
            // The optional section, with MAXCOUNT 1 and already in the template, is not offered,
            // while Multi is.
            Assert.False(lOffered(lOther.Optional));
            Assert.True(lOffered(lOther.Multi));
            // Multi is saved once with no values; with MAXCOUNT 2 it is still offered afterwards.
            ProductTemplate.Admin_SaveGroup(Db, lId, lOther.Multi, new Dictionary<string, string>(), false, "admin");
            Assert.True(lOffered(lOther.Multi));
            // Switches value X off for A1 under the other product, type and sublimit only.
            Sql("INSERT INTO ID_PRODUCTATTRLISTOFF (IDPRODUCTATTRLISTOFF, IDLIMATTRIBUTETYPE, IDLISTITEMOFF, IDLISTPRODUCT, IDLISTPRODUCTTYPE, IDLISTSUBLIMIT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4, @P5, @P6, @P7)",
                NewId(), lOther.A1, lOther.X, lOther.Product, lOther.ProductType, lSublimit, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            DataTable lValues = ProductTemplate.Admin_GetAttributeList(Db, lId, lOther.A1, lOther.ListCode, "CZ");
            // Only Y is left for A1 in this template.
            Assert.Equal("Y", lValues.Rows.Cast<DataRow>().Single()["CODE"]);
            // The cached general list still has both values, because the switch-off is applied per
            // product, not to the list itself.
            Assert.Equal(2, Lib.GetCachedList(Db, lOther.ListCode, "CZ").Rows.Count);

            // An attribute that shows another one counts on both sides.
            Sql("INSERT INTO ID_LIMITATTRIBUTECOND (IDLIMITATTRIBUTECOND, IDLIMATTRIBUTETYPE1, IDLIMATTRIBUTETYPE2, IDLISTVISIBLE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4, @P5)",
                NewId(), lW.A2, lW.A3, lW.X, DateTime.Now.AddDays(-1), Lib.sMaxDate);
            DataTable lAttrs = ProductTemplate.Admin_GetGroupAttributes(Db, lW.Mandatory, "CZ");
            // Rows are A2 then A3: A2 has CONDUP 0 and CONDDOWN 1, A3 has CONDUP 1 and CONDDOWN 0.
            Assert.Equal("0 1 1 0", string.Join(" ", lAttrs.Rows[0]["CONDUP"], lAttrs.Rows[0]["CONDDOWN"], lAttrs.Rows[1]["CONDUP"], lAttrs.Rows[1]["CONDDOWN"]));
            Assert.Equal(lW.A3, Convert.ToInt64(ProductTemplate.Admin_GetGroupAttrConditions(Db, lW.Mandatory).Rows[0]["IDLIMATTRIBUTETYPE2"]));
        }

        [Fact]
        public void VersionsAreCountedAndValidatedByTheirDates()
        {
            World lW = NewWorld();
            long lId = NewTemplate(lW);
            // A fresh version starts from the product's mandatory sections; deleted before its
            // validation, it no longer counts as a later version.
            long lDraft = ProductTemplate.NewVersion(Db, lId, false, "admin");
            Assert.Equal(2, ProductTemplate.Admin_GetDetail(Db, lDraft).Version);
            Assert.Equal(2, ProductTemplate.Admin_GetDetailList(Db, lDraft).Rows.Count);
            // The existing draft already makes version 1 no longer the last version.
            Assert.False(ProductTemplate.Admin_GetDetail(Db, lId).IsLastVersion);
            ProductTemplate.Delete(Db, lDraft, "admin");
            Assert.True(ProductTemplate.Admin_GetDetail(Db, lId).IsLastVersion);
            Assert.DoesNotContain(ProductTemplate.Admin_GetList(Db, true), t => t.Id == lDraft);

            long lNext = ProductTemplate.NewVersion(Db, lId, true, "admin");
            // The next version is numbered 3 even though draft 2 was deleted.
            Assert.Equal(3, ProductTemplate.Admin_GetDetail(Db, lNext).Version);
            // With an id of -1, Validate and NewVersion each throw, and Admin_GetDetail throws
            // IndexOutOfRangeException.
            Assert.ThrowsAny<Exception>(() => ProductTemplate.Validate(Db, -1, "admin"));
            Assert.ThrowsAny<Exception>(() => ProductTemplate.NewVersion(Db, -1, true, "admin"));
            Assert.Throws<IndexOutOfRangeException>(() => ProductTemplate.Admin_GetDetail(Db, -1));
        }

        [Fact]
        public void DrawingPartnersJoinTheTemplateSectionsOnce()
        {
            World lW = NewWorld();
            long lTemplate = NewTemplate(lW);
            long lItem = NewId(), lPartner = NewId(), lSublimit = NewId();
            // The limit property row carries only the template id: no product, type or partner.
            Sql("INSERT INTO ID_CORPLIMITPROPERTY (IDDOCUMENTITEM, IDPRODUCTTEMPLATE) VALUES (@P0, @P1)", lItem, lTemplate);
            ProductTemplate.FillLimitByTemplate(Db, lTemplate, lItem, "rm");
            string lRels = "SELECT COUNT(1) FROM ID_ATTRGROUPPARTNERREL WHERE IDPARTNER = @P0 AND SYSDATE BETWEEN VALIDFROM AND VALIDTO";

            // A frame limit adds the partner only where the item already has relations.
            ProductTemplate.AddDrawingToTemplate(Db, lItem, lPartner, true, "rm");
            Assert.Equal(0, Count(lRels, lPartner));
            ProductTemplate.AddDrawingToTemplate(Db, lItem, lPartner, false, "rm");
            ProductTemplate.AddDrawingToTemplate(Db, lItem, lPartner, false, "rm");
            // Two relations result, one for each of the template's two sections. The second call
            // adds none.
            Assert.Equal(2, Count(lRels, lPartner));

            // A sublimit's partner joins only when the sublimit's product has the limit's template.
            Sql("INSERT INTO ID_CORPSUBLIMIT (IDCORPSUBLIMIT, IDDOCUMENTITEM, IDSUBLIMITPRODUCT) VALUES (@P0, @P1, @P2)", lSublimit, lItem, lW.Product);
            long lOtherPartner = NewId();
            ProductTemplate.AddSublimitDrawingToTemplate(Db, lItem, lSublimit, lOtherPartner, "rm");
            Assert.Equal(0, Count(lRels, lOtherPartner));
            // Setting the template's sublimit product to the sublimit's product lets the partner
            // join.
            Sql("UPDATE ID_PRODUCTTEMPLATE SET IDSUBLIMITPRODUCT = @P0 WHERE IDPRODUCTTEMPLATE = @P1", lW.Product, lTemplate);
            ProductTemplate.AddSublimitDrawingToTemplate(Db, lItem, lSublimit, lOtherPartner, "rm");
            ProductTemplate.AddSublimitDrawingToTemplate(Db, lItem, lSublimit, lOtherPartner, "rm");
            // Again one relation per template section, each tied to the sublimit, and the repeated
            // call adds none.
            Assert.Equal(2, Count(lRels + " AND IDCORPSUBLIMIT = @P1", lOtherPartner, lSublimit));
        }

        [Fact]
        public void AFolderNeedsOpportunitiesForNewLimitsAfterTheSiebelGoLive()
        {
            // The state value 3 is written to the document as is; the test gives no meaning for
            // it.
            long lFolder = NewId(), lDoc = NewId(), lItem = NewId(), lPartner = NewId(), lState = 3, lRequest = NewId();
            // The shipped overdraft, whose RCCG product, type and limit tree make the opportunity mandatory.
            long lRccg = 91011, lType = 91021, lTree = 91031, lProduct = 91041;
            DateTime lFrom = DateTime.Now.AddDays(-1);
            Sql("INSERT INTO RM_APPROVALPROCEDURE (IDAPPROVALPROCEDURE, IDFOLDER, IDAPPROVALPROCEDURETYPE, CREATEDAT) VALUES (@P0, @P1, 11101, @P2)", NewId(), lFolder, lFrom);
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, NAME) VALUES (@P0, 'Klient')", lPartner);
            // The document type is looked up by its code, taking the lowest id if several match.
            Sql("INSERT INTO RM_DOCUMENT (IDDOCUMENT, IDDOCUMENTTYPE, IDDOCUMENTSTATETYPE, IDPARTNER) VALUES (@P0, (SELECT MIN(IDDOCUMENTTYPE) FROM RM_DOCUMENTTYPE WHERE CODE = 'C_OLI/001'), @P1, @P2)", lDoc, lState, lPartner);
            Sql("INSERT INTO RM_DOCINFOLDER (IDDOCINFOLDER, IDFOLDER, IDDOCUMENT) VALUES (@P0, @P1, @P2)", NewId(), lFolder, lDoc);
            Sql("INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENT, IDDOCUMENTITEMTYPE, IDDOCUMENTITEMSTATETYPE) VALUES (@P0, @P1, 100800, 1)", lItem, lDoc);
            Sql("INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDDOCUMENTITEM, STRINGVALUE, VALIDFROM, VALIDTO) VALUES (@P0, (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION'), @P1, 'RBCZ', @P2, @P3)", NewId(), lItem, lFrom, Lib.sMaxDate);
            Sql("INSERT INTO ID_CORPLIMITPROPERTY (IDDOCUMENTITEM, IDPRODUCTRCCG, IDPRODUCTTYPE, IDLIMITTREE, IDPRODUCT, STRF) VALUES (@P0, @P1, @P2, @P3, @P4, 'N')", lItem, lRccg, lType, lTree, lProduct);
            Sql("INSERT INTO ID_REQUESTDESCRIPTION (IDREQUESTDESCRIPTION, IDDOCUMENTITEM, IDLIST, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 123901, @P2, @P3)", lRequest, lItem, lFrom, Lib.sMaxDate);

            // A new limit whose product makes the opportunity mandatory lacks it.
            Assert.False(Siebel.HasFolderValidOpportunities(Db, lFolder));
            Sql("UPDATE ID_CORPLIMITPROPERTY SET IDOPORTUNITY = 'OP-1' WHERE IDDOCUMENTITEM = @P0", lItem);
            Assert.True(Siebel.HasFolderValidOpportunities(Db, lFolder));
            Sql("UPDATE ID_CORPLIMITPROPERTY SET IDOPORTUNITY = NULL, STRF = 'Y' WHERE IDDOCUMENTITEM = @P0", lItem);
            Assert.True(Siebel.HasFolderValidOpportunities(Db, lFolder));
            Sql("UPDATE ID_CORPLIMITPROPERTY SET STRF = 'N' WHERE IDDOCUMENTITEM = @P0", lItem);
            Sql("UPDATE ID_REQUESTDESCRIPTION SET IDLIST = @P0 WHERE IDREQUESTDESCRIPTION = @P1", 123919L, lRequest);
            Assert.True(Siebel.HasFolderValidOpportunities(Db, lFolder));
            Sql("UPDATE ID_REQUESTDESCRIPTION SET IDLIST = 123906 WHERE IDREQUESTDESCRIPTION = @P0", lRequest);
            Assert.False(Siebel.HasFolderValidOpportunities(Db, lFolder));
            // A process started before the go-live is not checked.
            Sql("UPDATE RM_APPROVALPROCEDURE SET CREATEDAT = @P0 WHERE IDFOLDER = @P1", new DateTime(2019, 1, 1), lFolder);
            Assert.True(Siebel.HasFolderValidOpportunities(Db, lFolder));

            // Only the categories linked to the product now give their sub-table ids: the shipped
            // CORP_OVD, not one whose link has ended.
            long lCat = NewId();
            Sql("INSERT INTO ID_OCRMPRODUCTCATEGORY (IDOCRMPRODUCTCATEGORY, SIEBELSUBTABID) VALUES (@P0, @P1)", lCat, "SUB-" + lCat);
            // The link runs from ten days ago to yesterday, so it has ended and its SUB- id is not
            // returned.
            Sql("INSERT INTO ID_ISOROCRMPRODCATREL (IDISOROCRMPRODCATREL, IDOCRMPRODUCTCATEGORY, IDLISTPRODUCT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lCat, lProduct, lFrom.AddDays(-9), lFrom);
            Assert.Equal(new[] { "CORP_OVD" }, Siebel.GetSiebelSubtableId(Db, lProduct));
            // A product id with no category link returns an empty result, not null.
            Assert.Empty(Siebel.GetSiebelSubtableId(Db, NewId()));
        }
    }
}
