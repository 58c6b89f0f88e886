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
    public class LimitTests : HostTest
    {
        private static readonly DateTime sYesterday = DateTime.Now.AddDays(-1);

        public LimitTests()
        {
            UserIdentity.Current = new UserIdentity { IdUser = 1, ShortName = "tester", Name = "Tester" };
        }

        private long Partner(string aName)
        {
            long lId = NewId();
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE, NAME, IDENTNUMBER) VALUES (@P0, 1, @P1, @P2)", lId, aName, lId.ToString());
            return lId;
        }

        private long Item(string aGroupCode, string aCode, string aName)
        {
            long lId = NewId();
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, ORDERNUM, VALIDFROM, VALIDTO) VALUES (@P0, (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = @P1), @P2, @P3, @P4, 1, @P5, @P6)",
                lId, aGroupCode, aCode, aName, aName + " en", sYesterday, Lib.sMaxDate);
            return lId;
        }

        /// <summary>A credit folder of the partner with its limit overview document (C_OLI/001) and
        /// aProcedures approval procedures; the second one starts the big shift.</summary>
        private long Overview(long aPartner, int aProcedures)
        {
            long lFolder = NewId(), lDoc = NewId();
            Sql("INSERT INTO RM_FOLDER (IDFOLDER, IDFOLDERTYPE, IDFOLDERSTATETYPE, CODE) VALUES (@P0, 1, 2, @P1)", lFolder, "AF/" + lFolder);
            Sql("INSERT INTO RM_DOCUMENT (IDDOCUMENT, IDDOCUMENTTYPE, IDDOCUMENTSTATETYPE, IDPARTNER, CODE) VALUES (@P0, 5601, 3, @P1, @P2)", lDoc, aPartner, "OLI/" + lDoc);
            Sql("INSERT INTO RM_DOCINFOLDER (IDDOCINFOLDER, IDFOLDER, IDDOCUMENT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lFolder, lDoc, sYesterday, Lib.sMaxDate);
            Sql("INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDFOLDER, BOOLEANVALUE, VALIDFROM, VALIDTO) VALUES (@P0, (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'FIRSTINBUSINESS'), @P1, 'Y', @P2, @P3)", NewId(), lFolder, sYesterday, Lib.sMaxDate);
            for (int i = 0; i < aProcedures; i++)
                Sql("INSERT INTO RM_APPROVALPROCEDURE (IDAPPROVALPROCEDURE, IDFOLDER, IDAPPROVALPROCEDURETYPE, CREATEDAT) VALUES (@P0, @P1, 11101, @P2)", NewId(), lFolder, sYesterday.AddHours(i));
            return lDoc;
        }

        /// <summary>A new limit in the overview as the limit page fills it.</summary>
        private isrLimit NewLimit(long aDoc, long aProduct, params long[] aPartners)
        {
            isrLimit lLimit = new isrLimit(Db, WfDb, "CZ");
            lLimit.IdDocument = aDoc;
            lLimit.IdDocumentItemType = isrLimit.LIMIT_IDDITYPE_STANDARD;
            lLimit.LimitSection = isrLimit.LIMITSECTION_RBCZ;
            lLimit.LimitName = "Kontokorent";
            lLimit.IdProduct = aProduct;
            lLimit.IdLimitCurrency = 2;
            lLimit.New = 1000000m;
            lLimit.New_EUR = 1000000m;
            DataTable lPartners = new DataTable();
            lPartners.Columns.Add("IDPARTNER", typeof(long));
            foreach (long lPartner in aPartners)
                lPartners.Rows.Add(lPartner);
            lLimit.Partners = lPartners;
            return lLimit;
        }

        /// <summary>Saves the limit as the limit page does, with empty grids.</summary>
        private long Save(isrLimit aLimit)
        {
            return aLimit.Save(new DataTable(), new DataTable(), new DataTable(), null, null, null, false, 1, "tester", DateTime.Now);
        }

        [Fact]
        public void LimitSavedWithItsTermsLoadsBack()
        {
            long lAlfa = Partner("Alfa a.s."), lBeta = Partner("Beta s.r.o.");
            long lDoc = Overview(lAlfa, 1);
            long lProduct = Item("C_TC_PRODUCT", "P" + NewId(), "Rámec");
            long lDrawing = Item("C_TC_PRODUCT", "D" + NewId(), "Úvěr");
            Sql("INSERT INTO ID_PRODUCTCATEGORY (IDPRODUCTCATEGORY, IDPRODUCT, IDPRODUCTCATEGORYTYPE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 1, @P2, @P3)", NewId(), lProduct, sYesterday, Lib.sMaxDate);
            long lDeviation = Item("C_LENDPOL", "DEV" + NewId(), "Odchylka");
            long lFlag = Item("FBR", "FL" + NewId(), "Úleva");

            isrLimit lLimit = NewLimit(lDoc, lProduct, lAlfa, lBeta);
            lLimit.IdLendingPolicy = Lib.GetIdListByCode(Db, "C_LENDPOL", "C_LENDPOL_03", "CZ");
            lLimit.IdForbearance = Lib.GetIdListByCode(Db, "FBR_YESNO", "FBR_Y", "CZ");
            lLimit.IdRequestTypes = new List<long> { 123901 };

            // The page's grids start from the tables the library gives for an unsaved limit.
            DataTable lDeviations = isrLimit.GetLendingPolicyDeviations(Db, 0, "CZ");
            lDeviations.Rows.Add(-1, lDeviation, "Odchylka", "Popis", "Důvod", "N", DBNull.Value);
            DataTable lFlags = isrLimit.GetForbearanceFlags(Db, 0, "CZ");
            lFlags.Rows.Add(-1, lFlag, "Úleva", "FL", "N");
            DataTable lSigned = isrLimit.GetSignedPartners(Db, 0);
            DataRow lSign = lSigned.NewRow();
            lSign["IDPARTNER"] = lBeta;
            lSigned.Rows.Add(lSign);
            DataTable lSublimits = isrLimit.GetDrawingProducts(Db, 0, "CZ");
            DataRow lSub = lSublimits.NewRow();
            lSub["CODE"] = "P1";
            lSub["IDSUBLIMITPRODUCT"] = lDrawing;
            lSub["ORDERNUM"] = 1;
            lSub["NAME"] = "Čerpání";
            lSub["IDCURRENCY"] = 2;
            lSub["NEW"] = 400000m;
            lSublimits.Rows.Add(lSub);
            DataTable lRels = isrLimit.GetDrawingPartnerRels(Db, 0);
            DataRow lRel = lRels.NewRow();
            lRel["IDPARTNER"] = lAlfa;
            lRel["SUBLIMITCODE"] = "P1";
            lRels.Rows.Add(lRel);

            long lId = lLimit.Save(lDeviations, lFlags, lSigned, lSublimits, lRels, null, false, 1, "tester", DateTime.Now);

            isrLimit lBack = new isrLimit(Db, WfDb, lId, "CZ");
            Assert.Equal("Kontokorent", lBack.LimitName);
            Assert.Equal(1000000m, lBack.New);
            Assert.Equal("EUR", lBack.LimitCurrency);
            Assert.Equal(new[] { "Alfa a.s.", "Beta s.r.o." }, lBack.Partners.Select().Select(r => r["PARTNERNAME"].ToString()));
            Assert.Equal("Nový limit", lBack.RequestType);
            Assert.Equal("Popis", isrLimit.GetLendingPolicyDeviations(Db, lId, "CZ").Rows[0]["DESCRIPTION"]);
            Assert.Equal(lFlag, Convert.ToInt64(isrLimit.GetForbearanceFlags(Db, lId, "CZ").Rows[0]["IDLISTFBR"]));
            Assert.Equal(lBeta, Convert.ToInt64(isrLimit.GetSignedPartners(Db, lId).Rows[0]["IDPARTNER"]));
            DataTable lDrawings = isrLimit.GetDrawingProducts(Db, lId, "CZ");
            Assert.Equal(400000m, Convert.ToDecimal(lDrawings.Rows[0]["NEW"]));
            Assert.Equal(lAlfa, Convert.ToInt64(isrLimit.GetSublimitDrawings(Db, Convert.ToInt64(lDrawings.Rows[0]["IDCORPSUBLIMIT"])).Rows[0]["IDPARTNER"]));
        }
    
        /// <summary>A limit's own attribute group types have ids below 10000.</summary>
        private static long sGroupType = 1000 + DateTime.Now.Ticks / 10000000 % 800 * 10;

        /// <summary>An attribute group type with one list attribute (values of aListCode).</summary>
        private long[] AttrTypes(string aListCode)
        {
            long lGroupType = System.Threading.Interlocked.Increment(ref sGroupType), lAttrType = NewId();
            Sql("INSERT INTO ID_LIMATTRGROUPTYPE (IDLIMATTRGROUPTYPE, IDSUPERGROUP, GROUPNAMECZ, GROUPNAMEENG, ORDERNUM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'Zajištění', 'Security', @P0, @P2, @P3)",
                lGroupType, Item("C_TC_PRODUCT", "S" + NewId(), "Podmínky"), sYesterday, Lib.sMaxDate);
            Sql("INSERT INTO ID_LIMATTRIBUTETYPE (IDLIMATTRIBUTETYPE, IDLIMATTRGROUPTYPE, NAMECZ, NAMEENG, VALUETYPE, LISTGROUPCODE, ORDERNUM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'Druh', 'Kind', 'LIST', @P2, 1, @P3, @P4)",
                lAttrType, lGroupType, aListCode, sYesterday, Lib.sMaxDate);
            return new[] { lGroupType, lAttrType };
        }

        [Fact]
        public void AttributeChangesInANewProcedureAreShown()
        {
            long lAlfa = Partner("Alfa a.s.");
            long lDoc = Overview(lAlfa, 1);
            long lProduct = Item("C_TC_PRODUCT", "P" + NewId(), "Úvěr");
            long lId = Save(NewLimit(lDoc, lProduct, lAlfa));
            string lListCode = "C_TC_T" + NewId();
            Sql("INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE) VALUES (@P0, @P1)", NewId(), lListCode);
            long lMortgage = Item(lListCode, "M", "Zástava"), lGuarantee = Item(lListCode, "G", "Ručení");
            long[] lTypes = AttrTypes(lListCode);

            // In the first procedure the group and its value are simply there.
            string lLog;
            long lGroup = isrLimit.AddAttrGroup(Db, WfDb, lTypes[0], lId, "tester", out lLog);
            isrLimit.AddAttrGroupPartnerRel(Db, WfDb, lGroup, lAlfa, lId, null, false, "tester", out lLog);
            isrLimit.SaveAttribute(Db, WfDb, lId, lGroup, lTypes[1], lMortgage, "Zástava", "tester", false);
            DataRow lAttr = isrLimit.GetGroupAttributes(Db, lGroup, false, "CZ").Rows[0];
            Assert.Equal("Zástava", lAttr["VALUE"]);
            Assert.Equal("", isrLimit.GetAttributeShiftString(Db, lAttr["IDCORPLIMITATTRIBUTE"], "LIST", lListCode, 1, "CZ"));

            // A new approval procedure: the change keeps the value the first procedure approved,
            // a group added now is marked new.
            Sql("INSERT INTO RM_APPROVALPROCEDURE (IDAPPROVALPROCEDURE, IDFOLDER, IDAPPROVALPROCEDURETYPE, CREATEDAT) VALUES (@P0, (SELECT IDFOLDER FROM RM_DOCINFOLDER WHERE IDDOCUMENT = @P1), 11101, @P2)", NewId(), lDoc, DateTime.Now.AddMinutes(-1));
            isrLimit.SaveAttribute(Db, WfDb, lId, lGroup, lTypes[1], lGuarantee, "Ručení", "tester", false);
            Assert.Equal("<img src=\"../images/cs-cz/i_changebig.gif\" title=\"Velká změna - původní hodnota: Zástava\" />",
                WebUtility.HtmlDecode(isrLimit.GetAttributeShiftString(Db, lAttr["IDCORPLIMITATTRIBUTE"], "LIST", lListCode, 1, "CZ")));
            long lNewGroup = isrLimit.AddAttrGroup(Db, WfDb, lTypes[0], lId, "tester", out lLog);
            Assert.Contains("i_changebig.gif", isrLimit.GetAttrGroupShiftString(Db, lNewGroup, 1));

            // Back to the approved value, and the added group removed again: nothing is left to show.
            isrLimit.SaveAttribute(Db, WfDb, lId, lGroup, lTypes[1], lMortgage, "Zástava", "tester", false);
            isrLimit.RemoveAttrGroup(Db, WfDb, lNewGroup, lId, "tester");
            Assert.Equal("", isrLimit.GetAttributeShiftString(Db, lAttr["IDCORPLIMITATTRIBUTE"], "LIST", lListCode, 1, "CZ"));
            Assert.Equal("", isrLimit.GetAttrGroupShiftString(Db, lNewGroup, 1));
        }
    
        [Fact]
        public void CollateralsAndCovenantsOfALimit()
        {
            long lAlfa = Partner("Alfa a.s."), lBeta = Partner("Beta s.r.o.");
            long lDoc = Overview(lAlfa, 1);
            long lProduct = Item("C_TC_PRODUCT", "P" + NewId(), "Úvěr");
            long lId = Save(NewLimit(lDoc, lProduct, lAlfa, lBeta));

            // The collateral page saves a new collateral of the overview and binds it to the limit.
            Hashtable lAttributes = new Hashtable { { "NAME", "Hala Kladno" }, { "IDCOLLATERALTYPE", 85071L }, { "VALUE", 2500000m }, { "DISCOUNT", 30m } };
            long lColl = isrLimit.SaveCollateralDetail(Db, WfDb, lDoc, null, lAttributes, "tester");
            isrLimit.AddDocumentCollLimitRel(Db, WfDb, lColl, lId, 0, "tester");
            DataTable lCollaterals = isrLimit.GetLimitCollateralsTbl(Db, lId);
            Assert.Equal("Hala Kladno", lCollaterals.Rows[0]["COLLATERALNAME"]);
            Assert.Equal("C_TC_COL01", lCollaterals.Rows[0]["COLLTYPECODE"]);
            Assert.Equal(lDoc + "0001", lCollaterals.Rows[0]["CODE"]);
            lAttributes["VALUE"] = 2000000m;
            isrLimit.SaveCollateralDetail(Db, WfDb, lDoc, lColl, lAttributes, "tester");
            Assert.Equal(2000000m, Convert.ToDecimal(isrLimit.GetCollateralDetail(Db, lColl).Rows[0]["VALUE"]));

            // What part of the collateral falls to each partner.
            isrLimit.SaveCorpLimitCollPartnerValue(Db, lColl, lAlfa, 1500000m, "tester");
            isrLimit.SaveCorpLimitCollPartnerValue(Db, lColl, lBeta, 500000m, "tester");
            isrLimit.SaveCorpLimitCollPartnerValue(Db, lColl, lBeta, 400000m, "tester");
            DataTable lValues = isrLimit.GetDocumentCollateralPartnerValues(Db, lDoc);
            Assert.Equal(new[] { 1500000m, 400000m }, new[] { lAlfa, lBeta }.Select(p => Convert.ToDecimal(lValues.Select("IDPARTNER = " + p).Single()["VALUE"])));

            // A covenant of the overview binds the limit's partner; the partner's detail makes its
            // shortcut.
            long lCov = isrLimit.AddCovenant(Db, WfDb, lDoc, 85031, "tester");
            Assert.Null(isrLimit.AddCovenantPartnerRel(Db, WfDb, lCov, lAlfa, lId, "tester"));
            Assert.Equal("<= 3,5 x", isrLimit.SaveCovenantPartnerDetail(Db, WfDb, lCov, lAlfa, "Dluh", 85041, "3.5", 85051, null, "Popis", 85061, null, null, "tester", "CZ"));
            DataRow lCovenant = isrLimit.GetLimitCovenants(Db, lId, "CZ").Rows.Cast<DataRow>().Single();
            Assert.Equal("<= 3,5 x", lCovenant["SHORTCUT"]);
            Assert.Equal("C_TC_COV1", lCovenant["TYPECODE"]);
            Assert.Equal("<= 3,5 x", isrLimit.GetCovenantPartnerRels(Db, lDoc).Rows[0]["SHORTCUT"]);
            Assert.Equal(new[] { 85041L }, isrLimit.GetCovenantOperators(Db, 85031, "CZ").Select().Select(r => Convert.ToInt64(r["IDLIST"])));

            // Removed again, nothing stays bound to the limit.
            isrLimit.RemoveCovenantPartnerRel(Db, WfDb, lCov, lAlfa, lId, "tester");
            isrLimit.RemoveCovenant(Db, WfDb, lCov, lDoc, "tester");
            isrLimit.RemoveDocumentCollLimitRel(Db, WfDb, lColl, lId, 0, "tester");
            isrLimit.RemoveCollateral(Db, WfDb, lColl, lDoc, "tester");
            Assert.Equal(0, isrLimit.GetLimitCovenants(Db, lId, "CZ").Rows.Count + isrLimit.GetCovenants(Db, lDoc, "CZ").Rows.Count);
            Assert.Equal(0, isrLimit.GetLimitCollateralsTbl(Db, lId).Rows.Count);
        }
    
        [Fact]
        public void LimitClonedWithItsOverviewAndCopied()
        {
            long lAlfa = Partner("Alfa a.s."), lBeta = Partner("Beta s.r.o.");
            long lDoc = Overview(lAlfa, 1);
            long lProduct = Item("C_TC_PRODUCT", "P" + NewId(), "Úvěr");
            isrLimit lLimit = NewLimit(lDoc, lProduct, lAlfa, lBeta);
            lLimit.IdRequestTypes = new List<long> { 123906 };
            long lId = Save(lLimit);
            string lLog, lListCode = "C_TC_T" + NewId();
            Sql("INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE) VALUES (@P0, @P1)", NewId(), lListCode);
            long[] lTypes = AttrTypes(lListCode);
            long lGroup = isrLimit.AddAttrGroup(Db, WfDb, lTypes[0], lId, "tester", out lLog);
            isrLimit.AddAttrGroupPartnerRel(Db, WfDb, lGroup, lAlfa, lId, null, false, "tester", out lLog);
            isrLimit.SaveAttribute(Db, WfDb, lId, lGroup, lTypes[1], Item(lListCode, "M", "Zástava"), "Zástava", "tester", false);
            long lColl = isrLimit.SaveCollateralDetail(Db, WfDb, lDoc, null, new Hashtable { { "NAME", "Hala" }, { "IDCOLLATERALTYPE", 85071L } }, "tester");
            isrLimit.AddDocumentCollLimitRel(Db, WfDb, lColl, lId, 0, "tester");
            long lCov = isrLimit.AddCovenant(Db, WfDb, lDoc, 85032, "tester");
            isrLimit.AddCovenantPartnerRel(Db, WfDb, lCov, lBeta, lId, "tester");
            isrLimit.SaveCovenantPartnerDetail(Db, WfDb, lCov, lBeta, "Kapitál", 85042, "100", 85052, 2L, "", 85062, null, null, "tester", "CZ");

            // A new approval procedure takes a copy of the overview (as isrDocument.CloneDocument
            // does it): the limit is the next version of itself, bound to the copies of the
            // collateral and the covenant.
            long lDoc2 = NewId();
            Sql("INSERT INTO RM_DOCUMENT (IDDOCUMENT, IDDOCUMENTTYPE, IDDOCUMENTSTATETYPE, IDPARTNER, CODE, IDDOCUMENTCLONEDFROM) VALUES (@P0, 5601, 3, @P1, @P2, @P3)", lDoc2, lAlfa, "OLI/" + lDoc2, lDoc);
            isrLimit.CloneLimitOverviewDetails(Db, lDoc2, lDoc, "tester");
            long lId2 = new isrDocumentItem(Db, lId).CopyItemToDocument(lDoc2, 1, "tester");
            isrLimit lVersion = new isrLimit(Db, WfDb, lId2, "CZ");
            Assert.Equal(new isrLimit(Db, WfDb, lId, "CZ").LimitUID, lVersion.LimitUID);
            Assert.Equal(new object[] { "Kontokorent", 1000000m, "Navýšení limitu", 2 }, new object[] { lVersion.LimitName, lVersion.New, lVersion.RequestType, lVersion.Partners.Rows.Count });
            DataTable lGroups = isrLimit.GetAttrGroups(Db, lId2, null, "CZ");
            Assert.Equal("Zástava", isrLimit.GetGroupAttributes(Db, Convert.ToInt64(lGroups.Rows[0]["IDCORPLIMITATTRGROUP"]), false, "CZ").Rows[0]["VALUE"]);
            DataRow lColl2 = isrLimit.GetLimitCollateralsTbl(Db, lId2).Rows[0];
            Assert.Equal(new object[] { "Hala", lDoc2, lColl }, new object[] { lColl2["NAME"], Convert.ToInt64(lColl2["IDDOCUMENT"]), Convert.ToInt64(lColl2["IDCLONEDFROM"]) });
            Assert.Equal(">= 100 EUR", isrLimit.GetLimitCovenants(Db, lId2, "CZ").Rows[0]["SHORTCUT"]);

            // A copy within the overview is another limit with the same terms.
            long lCopy = lVersion.CopyLimit(1, "tester");
            isrLimit lCopied = new isrLimit(Db, WfDb, lCopy, "CZ");
            Assert.NotEqual(lVersion.LimitUID, lCopied.LimitUID);
            Assert.Equal("Kontokorent - kopie", lCopied.Name);
            Assert.Equal(Convert.ToInt64(lColl2["IDCORPLIMITCOLLATERAL"]), Convert.ToInt64(isrLimit.GetLimitCollateralsTbl(Db, lCopy).Rows[0]["IDCORPLIMITCOLLATERAL"]));
            Assert.Equal(2, lCopied.Partners.Rows.Count);
        }
    
        [Fact]
        public void LimitDeletedWithTheLimitsRelatedToIt()
        {
            long lAlfa = Partner("Alfa a.s."), lBeta = Partner("Beta s.r.o.");
            long lDoc = Overview(lAlfa, 1);
            long lProduct = Item("C_TC_PRODUCT", "P" + NewId(), "Úvěr");
            long lMaster = Save(NewLimit(lDoc, lProduct, lAlfa));
            isrLimit lRelated = NewLimit(lDoc, lProduct, lBeta);
            lRelated.IdLimitRelation = lMaster;
            lRelated.New = -300000m;
            long lId = Save(lRelated);
            long lOther = Save(NewLimit(lDoc, lProduct, lAlfa));
            Assert.True(isrLimit.ExistLimitRelations(Db, lMaster));

            isrLimit.DeleteLimitWithRelations(Db, lMaster);

            Assert.Equal(new[] { "CANCELED", "CANCELED", "INPROCESS" }, new[] { lMaster, lId, lOther }.Select(i => new isrLimit(Db, WfDb, i, "CZ").DocumentItemStateCode));
            // Beta draws no other limit of the overview: its overdrawing is closed.
            Assert.Equal(new[] { lAlfa }, Db.GetDataTable("SELECT IDPARTNER FROM ID_OVERDRAWING WHERE IDDOCUMENT = " + lDoc + " AND SYSDATE BETWEEN VALIDFROM AND VALIDTO", null).Select().Select(r => Convert.ToInt64(r[0])));
        }
    
        [Fact]
        public void ProductTemplateFillsTheLimitAndLeavesWithIt()
        {
            long lAlfa = Partner("Alfa a.s.");
            long lDoc = Overview(lAlfa, 1);
            long lProduct = Item("C_TC_PRODUCT", "P" + NewId(), "Úvěr"), lType = Item("C_TC_PRODUCT", "T" + NewId(), "Typ");
            string lListCode = "C_TC_T" + NewId();
            Sql("INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE) VALUES (@P0, @P1)", NewId(), lListCode);
            long lX = Item(lListCode, "X", "Iks"), lY = Item(lListCode, "Y", "Ypsilon");
            long[] lMandatory = AttrTypes(lListCode), lOptional = AttrTypes(lListCode);
            Sql("INSERT INTO ID_PRODUCTATTRGROUPCOND (IDPRODUCTATTRGROUPCOND, IDLIMATTRGROUPTYPE, IDLISTPRODUCT, IDLISTPRODUCTTYPE, MANDATORY, MAXCOUNT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, 'Y', 1, @P4, @P5)",
                NewId(), lMandatory[0], lProduct, lType, sYesterday, Lib.sMaxDate);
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
            Assert.Equal(new[] { lMandatory[0], lOptional[0] }, lGroups.Select().Select(r => Convert.ToInt64(r["IDLIMATTRGROUPTYPE"])));
            Assert.Equal(new[] { "Y", "N" }, lGroups.Select().Select(r => r["MANDATORY"].ToString()));
            Assert.Equal(new[] { lX, lY }, lGroups.Select().Select(r => Convert.ToInt64(isrLimit.GetGroupAttributes(Db, Convert.ToInt64(r["IDCORPLIMITATTRGROUP"]), false, "CZ").Rows[0]["IDLIST"])));
            Assert.Equal("Šablona", new isrLimit(Db, WfDb, lId, "CZ").Template.Substring(0, 7));

            // Without the template the optional group goes; the mandatory one stays, emptied.
            lLimit = new isrLimit(Db, WfDb, lId, "CZ");
            Assert.Single(lLimit.Partners.Rows);
            lLimit.IdTemplate = null;
            Save(lLimit);
            lGroups = isrLimit.GetAttrGroups(Db, lId, null, "CZ");
            Assert.Equal(new[] { lMandatory[0] }, lGroups.Select().Select(r => Convert.ToInt64(r["IDLIMATTRGROUPTYPE"])));
            Assert.Empty(isrLimit.GetGroupValidAttributes(Db, Convert.ToInt64(lGroups.Rows[0]["IDCORPLIMITATTRGROUP"]), "CZ").Rows);
        }
    
        /// <summary>The folder of the overview starts its next approval procedure.</summary>
        private void NextProcedure(long aDoc)
        {
            Sql("INSERT INTO RM_APPROVALPROCEDURE (IDAPPROVALPROCEDURE, IDFOLDER, IDAPPROVALPROCEDURETYPE, CREATEDAT) VALUES (@P0, (SELECT IDFOLDER FROM RM_DOCINFOLDER WHERE IDDOCUMENT = @P1), 11101, @P2)", NewId(), aDoc, DateTime.Now.AddMinutes(-1));
        }

        [Fact]
        public void LimitEditedInANewProcedureShowsWhatTheLastOneApproved()
        {
            long lAlfa = Partner("Alfa a.s."), lBeta = Partner("Beta s.r.o.");
            long lDoc = Overview(lAlfa, 1);
            long lProduct = Item("C_TC_PRODUCT", "P" + NewId(), "Úvěr");
            long lId = Save(NewLimit(lDoc, lProduct, lAlfa, lBeta));
            NextProcedure(lDoc);

            // Two edits: the original amount is what the summary keeps; Beta no longer draws.
            foreach (decimal lNew in new[] { 800000m, 700000m })
            {
                isrLimit lLimit = new isrLimit(Db, WfDb, lId, "CZ");
                foreach (DataRow lRow in lLimit.Partners.Select("IDPARTNER = " + lBeta))
                    lLimit.Partners.Rows.Remove(lRow);
                lLimit.New = lNew;
                lLimit.LimitName = "Kontokorent " + lNew;
                Save(lLimit);
            }
            Hashtable lShifts = isrLimit.GetLimitBasicInfoShifts(Db, lId, 1, "CZ");
            Assert.Equal("big|Velká změna - původní hodnota: " + cz.belletix.isor.Utils.Format.NumberToString(1000000m), lShifts["New"]);
            Assert.Equal("big|Velká změna - původní hodnota: Kontokorent", lShifts["Name"]);
            Assert.Equal("big|Velká změna:\nOdebráno: Beta s.r.o.", lShifts["DrawingClients"]);
            Assert.Equal("none", lShifts["Currency"]);

            // Back to what was approved: nothing left to show.
            isrLimit lBack = new isrLimit(Db, WfDb, lId, "CZ");
            DataRow lBeta2 = lBack.Partners.NewRow();
            lBeta2["IDPARTNER"] = lBeta;
            lBack.Partners.Rows.Add(lBeta2);
            lBack.New = 1000000m;
            lBack.LimitName = "Kontokorent";
            Save(lBack);
            lShifts = isrLimit.GetLimitBasicInfoShifts(Db, lId, 1, "CZ");
            Assert.Equal(new[] { "none", "none", "none" }, new[] { lShifts["New"], lShifts["Name"], lShifts["DrawingClients"] });

            // A limit added in the new procedure is new as a whole; its edits are not tracked.
            long lAdded = Save(NewLimit(lDoc, lProduct, lAlfa));
            Assert.True(isrLimit.IsNewLimitInShift(Db, lAdded, 1));
            isrLimit lEdit = new isrLimit(Db, WfDb, lAdded, "CZ");
            lEdit.Partners.ToString();
            lEdit.New = 5m;
            Save(lEdit);
            Assert.Equal("none", isrLimit.GetLimitBasicInfoShifts(Db, lAdded, 1, "CZ")["New"]);
        }
    
        [Fact]
        public void DeviationsAndForbearanceFlagsFollowTheirPolicy()
        {
            long lAlfa = Partner("Alfa a.s.");
            long lDoc = Overview(lAlfa, 1);
            long lProduct = Item("C_TC_PRODUCT", "P" + NewId(), "Úvěr");
            long lDev1 = Item("C_LENDPOL", "D1" + NewId(), "Odchylka 1"), lDev2 = Item("C_LENDPOL", "D2" + NewId(), "Odchylka 2");
            long lFlag1 = Item("FBR", "F1" + NewId(), "Úleva 1"), lFlag2 = Item("FBR", "F2" + NewId(), "Úleva 2");
            isrLimit lLimit = NewLimit(lDoc, lProduct, lAlfa);
            lLimit.IdLendingPolicy = 85014;
            lLimit.IdForbearance = 85021;
            DataTable lDeviations = isrLimit.GetLendingPolicyDeviations(Db, 0, "CZ");
            lDeviations.Rows.Add(-1, lDev1, "", "A", "a", "N", DBNull.Value);
            lDeviations.Rows.Add(-2, lDev2, "", "B", "b", "N", DBNull.Value);
            DataTable lFlags = isrLimit.GetForbearanceFlags(Db, 0, "CZ");
            lFlags.Rows.Add(-1, lFlag1, "", "", "N");
            long lId = lLimit.Save(lDeviations, lFlags, new DataTable(), null, null, null, false, 1, "tester", DateTime.Now);

            // The grids as saved: one deviation removed, one edited, the flag exchanged.
            lLimit = new isrLimit(Db, WfDb, lId, "CZ");
            lLimit.Partners.ToString();
            lDeviations = isrLimit.GetLendingPolicyDeviations(Db, lId, "CZ");
            lDeviations.Rows[0]["REMOVED"] = "Y";
            lDeviations.Rows[1]["DESCRIPTION"] = "B2";
            lFlags = isrLimit.GetForbearanceFlags(Db, lId, "CZ");
            lFlags.Rows[0]["IDLISTFBR"] = lFlag2;
            lLimit.Save(lDeviations, lFlags, new DataTable(), null, null, null, false, 1, "tester", DateTime.Now);
            DataTable lNow = isrLimit.GetLendingPolicyDeviations(Db, lId, "CZ");
            Assert.Equal(new object[] { lDev2, "B2", lDeviations.Rows[1]["IDLPDEVIATION"] }, new object[] { Convert.ToInt64(lNow.Rows[0]["IDDEVIATION"]), lNow.Rows[0]["DESCRIPTION"], lNow.Rows[0]["IDLPDEVIATION"] });
            Assert.Equal(1, lNow.Rows.Count);
            Assert.Equal(new[] { lFlag2 }, isrLimit.GetForbearanceFlags(Db, lId, "CZ").Select().Select(r => Convert.ToInt64(r["IDLISTFBR"])));

            // A policy that keeps no deviations and the answer "no" close them all, whatever the
            // grids hold.
            lLimit = new isrLimit(Db, WfDb, lId, "CZ");
            lLimit.Partners.ToString();
            lLimit.IdLendingPolicy = 85011;
            lLimit.IdForbearance = 85022;
            lLimit.Save(isrLimit.GetLendingPolicyDeviations(Db, lId, "CZ"), isrLimit.GetForbearanceFlags(Db, lId, "CZ"), new DataTable(), null, null, null, false, 1, "tester", DateTime.Now);
            Assert.Equal(0, isrLimit.GetLendingPolicyDeviations(Db, lId, "CZ").Rows.Count + isrLimit.GetForbearanceFlags(Db, lId, "CZ").Rows.Count);
        }
    
        [Fact]
        public void CollateralChangedInANewProcedureIsShownOnTheLimit()
        {
            long lAlfa = Partner("Alfa a.s.");
            long lDoc = Overview(lAlfa, 1);
            long lId = Save(NewLimit(lDoc, Item("C_TC_PRODUCT", "P" + NewId(), "Úvěr"), lAlfa));
            Hashtable lAttributes = new Hashtable { { "NAME", "Hala" }, { "IDCOLLATERALTYPE", 85071L }, { "VALUE", 100m }, { "HRL", 5m } };
            long lColl = isrLimit.SaveCollateralDetail(Db, WfDb, lDoc, null, lAttributes, "tester");
            isrLimit.AddDocumentCollLimitRel(Db, WfDb, lColl, lId, 0, "tester");
            Assert.Equal("", isrLimit.GetLimitCollateralShiftString(Db, lId, 1));
            NextProcedure(lDoc);

            // Changed values keep what was approved (HRL is the register's and is not tracked).
            lAttributes["NAME"] = "Hala 2";
            lAttributes["VALUE"] = 80m;
            lAttributes["HRL"] = 4m;
            isrLimit.SaveCollateralDetail(Db, WfDb, lDoc, lColl, lAttributes, "tester");
            Hashtable lShifts = isrLimit.GetCollateralDetailShifts(Db, lColl, isrLimit.GetCollateralTypeControl(Db, 85071), 1, "CZ");
            Assert.Equal(new object[] { "big|Velká změna - původní hodnota: Hala", "none" }, new[] { lShifts["NAME"], lShifts["IDCOLLATERALTYPE"] });
            Assert.Equal(1, isrLimit.GetShiftProperty(Db, "ID_CORPLIMITCOLLATERAL", lColl).Select("COLUMNNAME = 'VALUE' AND ORIGINALNVALUE = 100").Length);
            Assert.Empty(isrLimit.GetShiftProperty(Db, "ID_CORPLIMITCOLLATERAL", lColl).Select("COLUMNNAME = 'HRL'"));
            Assert.Equal("<img src=\"../images/cs-cz/i_changebig.gif\"/>", isrLimit.GetLimitCollateralShiftString(Db, lId, 1));

            // A collateral added now is new as a whole; taking it off the limit again leaves no
            // trace, taking off the approved one does.
            long lNew = isrLimit.SaveCollateralDetail(Db, WfDb, lDoc, null, new Hashtable { { "NAME", "Byt" }, { "IDCOLLATERALTYPE", 85071L } }, "tester");
            Assert.True(isrLimit.IsNewCollateralInShift(Db, lNew, 1));
            isrLimit.AddDocumentCollLimitRel(Db, WfDb, lNew, lId, 0, "tester");
            isrLimit.RemoveDocumentCollLimitRel(Db, WfDb, lNew, lId, 0, "tester");
            isrLimit.RemoveDocumentCollLimitRel(Db, WfDb, lColl, lId, 0, "tester");
            Assert.Equal(new[] { 12L }, isrLimit.GetShiftRelations(Db, "ID_CORPLIMITCOLLATERALREL", Db.GetLongResult("SELECT MIN(IDCORPLIMITCOLLATERALREL) FROM ID_CORPLIMITCOLLATERALREL WHERE IDDOCUMENTITEM = " + lId, null)).Select().Select(r => Convert.ToInt64(r["IDSHIFTRELTYPE"])));
            Assert.Empty(isrLimit.GetShiftRelations(Db, "ID_CORPLIMITCOLLATERALREL", Db.GetLongResult("SELECT MAX(IDCORPLIMITCOLLATERALREL) FROM ID_CORPLIMITCOLLATERALREL WHERE IDDOCUMENTITEM = " + lId, null)).Rows);
        }
    
        [Fact]
        public void NewConditionsReplaceAnObsoleteProduct()
        {
            long lAlfa = Partner("Alfa a.s.");
            long lDoc = Overview(lAlfa, 1);
            long lOld = Item("C_TC_PRODUCT", "P" + NewId(), "Starý úvěr"), lNew = Item("C_TC_PRODUCT", "P" + NewId(), "Nový úvěr");
            string lListCode = "C_TC_T" + NewId();
            Sql("INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE) VALUES (@P0, @P1)", NewId(), lListCode);
            long lX = Item(lListCode, "X", "Iks"), lY = Item(lListCode, "Y", "Ypsilon");
            long[] lTypes = AttrTypes(lListCode);
            Sql("INSERT INTO ID_PRODUCTSUBST (IDPRODUCTSUBST, IDPRODUCTSUBSTTYPE, IDPRODUCTOLD, IDPRODUCTNEW, VALIDFROM, VALIDTO) VALUES (@P0, 1, @P1, @P2, @P3, @P4)", NewId(), lOld, lNew, sYesterday, Lib.sMaxDate);
            Sql("INSERT INTO ID_PRODUCTSUBSTDETAIL (IDPRODUCTSUBSTDETAIL, IDPRODUCTOLD, TAB_CODE, ENTITY, IDOLDATTRIBUTE, IDOLDLISTVALUE, IDNEWATTRIBUTE, IDNEWLISTVALUE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'LIMITTERMS', 'ATTRIBUTE', @P2, @P3, @P2, @P4, @P5, @P6)",
                NewId(), lOld, lTypes[1], lX, lY, sYesterday, Lib.sMaxDate);
            Sql("INSERT INTO ID_PRODUCTSUBSTDETAIL (IDPRODUCTSUBSTDETAIL, IDPRODUCTOLD, TAB_CODE, ENTITY, IDOLDATTRIBUTE, IDNEWATTRIBUTE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'COLLATERAL', 'COLLATERAL', 85071, 85072, @P2, @P3)",
                NewId(), lOld, sYesterday, Lib.sMaxDate);
            long lType = Item("C_TC_PRODUCT", "T" + NewId(), "Typ");
            Sql("INSERT INTO ID_PRODUCTATTRGROUPCOND (IDPRODUCTATTRGROUPCOND, IDLIMATTRGROUPTYPE, IDLISTPRODUCT, IDLISTPRODUCTTYPE, MANDATORY, MAXCOUNT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, 'N', 2, @P4, @P5)",
                NewId(), lTypes[0], lNew, lType, sYesterday, Lib.sMaxDate);
            isrLimit lLimit = NewLimit(lDoc, lOld, lAlfa);
            lLimit.IdProductType = lType;
            long lId = Save(lLimit);
            string lLog;
            long lGroup = isrLimit.AddAttrGroup(Db, WfDb, lTypes[0], lId, "tester", out lLog);
            isrLimit.AddAttrGroupPartnerRel(Db, WfDb, lGroup, lAlfa, lId, null, false, "tester", out lLog);
            isrLimit.SaveAttribute(Db, WfDb, lId, lGroup, lTypes[1], lX, "Iks", "tester", false);
            long lColl = isrLimit.SaveCollateralDetail(Db, WfDb, lDoc, null, new Hashtable { { "NAME", "Hala" }, { "IDCOLLATERALTYPE", 85071L } }, "tester");
            isrLimit.AddDocumentCollLimitRel(Db, WfDb, lColl, lId, 0, "tester");

            lLimit = new isrLimit(Db, WfDb, lId, "CZ");
            Assert.True(lLimit.CanNewConditions());
            Assert.False(lLimit.ExistNewCondReport());
            lLimit.NewConditions("tester", "CZ");

            // The limit has the new product, the new value, and a copy of its collateral of the new
            // type; the report says what changed.
            lLimit = new isrLimit(Db, WfDb, lId, "CZ");
            Assert.Equal(lNew, lLimit.IdProduct);
            Assert.Equal(new[] { lGroup }, isrLimit.GetAttrGroups(Db, lId, null, "CZ").Select().Select(r => Convert.ToInt64(r["IDCORPLIMITATTRGROUP"])));
            Assert.Equal(lY, Convert.ToInt64(isrLimit.GetGroupValidAttributes(Db, lGroup, "CZ").Rows[0]["IDLIST"]));
            DataRow lCollateral = isrLimit.GetLimitCollateralsTbl(Db, lId).Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "Hala", 85072L, lColl }, new object[] { lCollateral["NAME"], Convert.ToInt64(lCollateral["IDCOLLATERALTYPE"]), Convert.ToInt64(lCollateral["IDCLONEDFROM"]) });
            Assert.True(lLimit.ExistNewCondReport());
            DataTable lReport = isrLimit.GetNewCondReport(Db, lId, false);
            Assert.Equal(2, lReport.Rows.Count);
            Assert.Equal(new object[] { "Atributy limitu", "Nahrazení hodnoty atributu", "Iks", "Ypsilon" }, new[] { "TAB", "OPERATION", "OLD_VALUE", "NEW_VALUE" }.Select(c => lReport.Rows[0][c]));
            Assert.Equal(new object[] { "Zajištění", "Nahrazení zajištění", "Hala", "Hala" }, new[] { "TAB", "OPERATION", "OLD_NAME", "NEW_NAME" }.Select(c => lReport.Rows[1][c]));
            Assert.False(lLimit.CanNewConditions());
        }
    }
}
