using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using cz.belletix.isor.Frame;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    public class CollateralSheetTests : HostTest
    {
        private static readonly DateTime sFrom = new DateTime(2000, 1, 1), sTo = new DateTime(2999, 12, 31);

        /// <summary>An approval folder (APPROVALFILE_CORP) as the credit pages leave it: the
        /// signed-in user, the partner, the folder with its main approval procedure and that
        /// procedure's limit overview (C_OLI/001, new collateral sheet) and ratings document
        /// (C_NRD/001), one limit of the RBCZ section for the partner (1 000 000 CZK) and one
        /// collateral related to it (800 000 CZK, register card in state O).</summary>
        private class Case
        {
            public int User;
            public long Partner, Product, Folder, Ap, Doc, Nrd, Limit, Collateral, Card, LimitUid;
            public string Code;
        }

        private Case NewCase(string aPartnerName)
        {
            Case c = new Case { User = (int)(NewId() % 2000000000), Partner = NewId() % 2000000000, Folder = NewId(), Ap = NewId(), Doc = NewId(), Nrd = NewId(), Card = NewId() };
            c.Code = "KZ" + c.Card;
            UserIdentity.Current = new UserIdentity { IdUser = c.User, ShortName = "novak", Name = "Jan Novák" };
            Sql("INSERT INTO RM_USER (IDUSER, NAME, FIRSTNAME, SURNAME) VALUES (@P0, 'Jan Novák', 'Jan', 'Novák')", c.User);
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE, NAME, IDENTNUMBER) VALUES (@P0, 1, @P1, '27654321')", c.Partner, aPartnerName);
            Sql("INSERT INTO RM_FOLDER (IDFOLDER, IDFOLDERTYPE, IDFOLDERSTATETYPE, CODE, NAME) VALUES (@P0, 1, 2, @P1, 'Úvěr')", c.Folder, "AF/" + c.Folder);
            Sql("INSERT INTO RM_CURRENCYRATE (IDCURRENCYRATE, IDCURRENCY, RATE, VALIDFROM, VALIDTO) SELECT 87001, 2, 25, @P0, @P1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM RM_CURRENCYRATE WHERE IDCURRENCYRATE = 87001)", sFrom, sTo);
            NewProcedure(c, c.Ap, c.Doc, DateTime.Now.AddDays(-1));
            Sql("INSERT INTO RM_DOCUMENT (IDDOCUMENT, IDDOCUMENTTYPE, IDDOCUMENTSTATETYPE, IDPARTNER, CODE, VERSION) VALUES (@P0, 7001, 3, @P1, 'NRD', 1)", c.Nrd, c.Partner);
            Sql("INSERT INTO RM_DOCINFOLDER (IDDOCINFOLDER, IDFOLDER, IDDOCUMENT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), c.Folder, c.Nrd, sFrom, sTo);
            long lNrdItem = NewId();
            Sql("INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENT, IDDOCUMENTITEMSTATETYPE, NAME) VALUES (@P0, @P1, 1, 'Rating')", lNrdItem, c.Nrd);
            Sql("INSERT INTO RM_DOCUMENTITEMEX (IDDOCUMENTITEM, IDPARTNER) VALUES (@P0, @P1)", lNrdItem, c.Partner);
            long lGroup = NewId();
            Sql("INSERT INTO ID_LMGROUP (IDLMGROUP, IDFOLDER, IDAPPROVALPROCEDURE) VALUES (@P0, @P1, @P2)", lGroup, c.Folder, c.Ap);
            Sql("INSERT INTO ID_LMGROUPMEMBER (IDLMGROUPMEMBER, IDLMGROUP, IDPARTNER, MAINPARTNER, FINANCED) VALUES (@P0, @P1, @P2, 'Y', 'Y')", NewId(), lGroup, c.Partner);
            c.Product = NewId();
            Sql("INSERT INTO RM_LISTGROUP (IDLISTGROUP, CODE, NAME) VALUES (@P0, @P1, 'Produkty')", c.Product, "P" + c.Product);
            Sql("INSERT INTO RM_LIST (IDLIST, IDLISTGROUP, CODE, NAME, NAMEENG, VALIDFROM, VALIDTO) VALUES (@P0, @P0, 'KTK', 'Kontokorent', 'Overdraft', @P1, @P2)", c.Product, sFrom, sTo);
            c.LimitUid = NewId();
            c.Limit = NewLimit(c, c.Doc, c.LimitUid, 1000000m);
            Sql("INSERT INTO KZ_ZAJISTENI (IDZAJISTENI, KODZAJISTENI, STAVZAJISTENIKOD, TYPZAJISTENI_KOD, NAZEV, NCVCZK) VALUES (@P0, @P1, 'O', '10201', 'Ručení jednatele', 800000)", c.Card, c.Code);
            c.Collateral = NewCollateral(c.Doc, null, c.Code, c.Card, 800000m, 10m);
            Relate(c.Collateral, c.Limit);
            return c;
        }

        private void NewProcedure(Case c, long aAp, long aDoc, DateTime aCreated)
        {
            Sql("INSERT INTO RM_APPROVALPROCEDURE (IDAPPROVALPROCEDURE, IDFOLDER, IDAPPROVALPROCEDURETYPE, CREATEDAT) VALUES (@P0, @P1, 11101, @P2)", aAp, c.Folder, aCreated);
            Sql("INSERT INTO RM_DOCUMENT (IDDOCUMENT, IDDOCUMENTTYPE, IDDOCUMENTSTATETYPE, IDPARTNER, CODE, VERSION) VALUES (@P0, 5601, 3, @P1, 'OLI', 1)", aDoc, c.Partner);
            Sql("INSERT INTO RM_DOCUMENTEX (IDDOCUMENT, IS_NEW_CS) VALUES (@P0, 'Y')", aDoc);
            Sql("INSERT INTO RM_DOCINFOLDER (IDDOCINFOLDER, IDFOLDER, IDDOCUMENT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), c.Folder, aDoc, sFrom, sTo);
        }

        private long NewLimit(Case c, long aDoc, long aUid, decimal aValueCzk)
        {
            long lItem = NewId();
            Sql("INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENT, IDDOCUMENTITEMTYPE, IDDOCUMENTITEMSTATETYPE, NAME, ORDERNUM) VALUES (@P0, @P1, 100800, 1, 'Kontokorent', 1)", lItem, aDoc);
            Sql("INSERT INTO ID_CORPLIMITPROPERTY (IDDOCUMENTITEM, LIMIT_UID, LIMITNAME, IDPRODUCT, IDLIMITCURRENCY, MATURITY) VALUES (@P0, @P1, 'Kontokorent', @P2, 1, @P3)", lItem, aUid, c.Product, new DateTime(2030, 6, 30));
            Sql("INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDDOCUMENTITEM, STRINGVALUE, VALIDFROM, VALIDTO) VALUES (@P0, 88, @P1, 'RBCZ', @P2, @P3)", NewId(), lItem, sFrom, sTo);
            Sql("INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDDOCUMENTITEM, NUMERICVALUE, VALIDFROM, VALIDTO) VALUES (@P0, 92, @P1, @P2, @P3, @P4)", NewId(), lItem, aValueCzk, sFrom, sTo);
            Sql("INSERT INTO ID_CORPLIMITPARTNERREL (IDCORPLIMITPARTNERREL, IDCORPLIMITPARTNERRELTYPE, IDPARTNER, IDDOCUMENTITEM, VALIDFROM, VALIDTO) VALUES (@P0, 1, @P1, @P2, @P3, @P4)", NewId(), c.Partner, lItem, sFrom, sTo);
            return lItem;
        }

        private long NewCollateral(long aDoc, long? aClonedFrom, string aCode, long aCard, decimal aValue, decimal aDiscount)
        {
            long lId = NewId();
            Sql("INSERT INTO ID_CORPLIMITCOLLATERAL (IDCORPLIMITCOLLATERAL, IDDOCUMENT, IDCLONEDFROM, NAME, IDCOLLATERALTYPE, IDZAJISTENI, KODZAJISTENI, KZTYPKOD, VALUE, DISCOUNT, ITEMORDER, DRAWING_LIMIT, VALIDFROM, VALIDTO) " +
                "VALUES (@P0, @P1, @P2, 'Ručení jednatele', 87003, @P3, @P4, '10201', @P5, @P6, 1, 'Y', @P7, @P8)", lId, aDoc, aClonedFrom, aCard, aCode, aValue, aDiscount, sFrom, sTo);
            return lId;
        }

        private void Relate(long aCollateral, long aLimit)
        {
            Sql("INSERT INTO ID_CORPLIMITCOLLATERALREL (IDCORPLIMITCOLLATERALREL, IDCORPLIMITCOLLATERAL, IDDOCUMENTITEM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), aCollateral, aLimit, sFrom, sTo);
        }

        [Fact]
        public void CollateralSplitsAndWcvAreSavedAndReadBack()
        {
            // The host's setting the ARL recount writes its log in segments of.
            System.Configuration.ConfigurationManager.AppSettings.Set("DbSegmentLength", "1000");
            Case c = NewCase("Beta s.r.o.");
            Sql("INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDFOLDER, BOOLEANVALUE, VALIDFROM, VALIDTO) SELECT @P0, IDPROPERTY, @P1, 'Y', @P2, @P3 FROM ID_PROPERTY WHERE CODE = 'FIRSTINBUSINESS'", NewId(), c.Folder, sFrom, sTo);

            DataTable lLimits = isrCollateralSheetNew.GetLimitProductList(Db, c.Doc, DateTime.Now);
            Assert.Single(lLimits.Rows);
            Assert.Equal("Beta s.r.o. (27654321)", lLimits.Rows[0]["PARTNERNAME"]);
            Assert.Equal(1000m, lLimits.Rows[0]["PARTNERVALUE_CZK_T"]);

            var lSplit = new CollSheetLimitPartnerValue { IdCollateral = c.Collateral, IdDocumentItem = c.Limit, IdPartner = c.Partner, Value = 600000m };
            var lPartnerValue = new CollSheetLimitPartnerValue { IdDocumentItem = c.Limit, IdPartner = c.Partner, Value = 1000000m };
            var lCollValue = new DocumentCollateralValue { IdCorpLimitCollateral = c.Collateral, ExpectedValue = 900000m, Discount = 20m };
            Assert.True(isrCollateralSheetNew.SaveCollSheetValues(Db, c.Doc, new List<CollSheetLimitPartnerValue> { lSplit },
                new List<CollSheetLimitPartnerValue> { lPartnerValue }, new List<DocumentCollateralValue> { lCollValue }, "novak"));
            CollSheetLimitPartnerValue lRead = isrCollateralSheetNew.GetCollSheetValues(Db, c.Doc).Single();
            Assert.Equal(600000m, lRead.Value);
            Assert.Equal(600m, lRead.ValueT);
            Assert.Equal(1000000m, isrCollateralSheetNew.GetLimitProductList(Db, c.Doc, DateTime.Now).Rows[0]["PARTNERVALUE_CLIENT"]);
            DataRow lColl = isrCollateralSheetNew.GetDocumentCollaterals(Db, c.Doc).Rows[0];
            Assert.Equal(900m, lColl["EXPECTEDVALUE_T"]);
            Assert.Equal(20m, lColl["DISCOUNT"]);

            var lWcv = new List<CollSheetWcvUnsecured>
            {
                new CollSheetWcvUnsecured { ObjectType = WcvObjectType.LIMIT, IdObject = c.Limit, WcvCzk = 600000m, Value2 = 1000000m },
                new CollSheetWcvUnsecured { ObjectType = WcvObjectType.PARTNER, IdObject = c.Partner, WcvCzk = 600000m, Value2 = 400000m }
            };
            Assert.True(isrCollateralSheetNew.SaveWcvUnsecured(Db, WfDb, c.Doc, lWcv, "novak"));
            List<CollSheetWcvUnsecured> lStored = isrCollateralSheetNew.GetWcvUnsecured(Db, c.Doc);
            Assert.Equal(400000m, lStored.Single(v => v.ObjectType == WcvObjectType.LIMIT).Value2);
            Assert.Equal(600000m, lStored.Single(v => v.ObjectType == WcvObjectType.PARTNER).WcvCzk);
            Assert.True(isrCollateralSheetNew.IsCalculatedWcvUnsecured(Db, c.Doc));
        }
    }
}
