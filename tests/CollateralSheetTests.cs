/*
 * Drives the collateral sheet services (isrCollateralSheetNew, isrCollateralSheet,
 * isrCollateralKZ, and isrLimit and isrDocument) against the database and the register tables
 * prefixed KZ_. NewCase builds one approval folder through NewProcedure, NewLimit, NewCollateral
 * and Relate, and points the static UserIdentity.Current at the case's user. Tests that need a
 * comparison add a previous procedure in the same folder, built with the same helpers and dated 30
 * days back, sharing the limit's LimitUid and the card. After calling the services, the tests
 * check results both through their read methods and with direct SQL on the register and task
 * tables. SheetFolder and StepCode serve the tests that create collateral-sheet folders and move
 * them between workflow steps, and CanEdit loads a document as a given user.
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
    public class CollateralSheetTests : HostTest
    {
        private static readonly DateTime sFrom = new DateTime(2000, 1, 1), sTo = new DateTime(2999, 12, 31);

        /// <summary>An approval folder (APPROVALFILE_CORP) as the credit pages leave it: the
        /// signed-in user, the partner, the folder with its main approval procedure and that
        /// procedure's limit overview (C_OLI/001, new collateral sheet) and ratings document
        /// (C_NRD/001), one overdraft limit (the shipped product) of the RBCZ section for the partner (1 000 000 CZK) and one
        /// collateral related to it (800 000 CZK, register card in state O).</summary>
        private class Case
        {
            /// <summary>
            /// Ids of the rows NewCase inserts. Limit is the limit's document item, Ap the main
            /// procedure, and Doc its limit overview. Collateral is the overview's collateral and
            /// Card the register card it points at.
            /// </summary>
            public int User;
            public long Partner, Product, Folder, Ap, Doc, Nrd, Limit, Collateral, Card, LimitUid;
            public string Code;
        }

        private Case NewCase(string aPartnerName)
        {
            // The modulo keeps User, Partner and Doc within int range, because tests cast them to
            // int for CreateCSFolder and CreateCSFolderContent.
            Case c = new Case { User = (int)(NewId() % 2000000000), Partner = NewId() % 2000000000, Folder = NewId(), Ap = NewId(), Doc = NewId() % 2000000000, Nrd = NewId(), Card = NewId() };
            c.Code = "KZ" + c.Card;
            // This is static state set for each case, and "novak" is the same short name the tests
            // pass as the updating user.
            UserIdentity.Current = new UserIdentity { IdUser = c.User, ShortName = "novak", Name = "Jan Novák" };
            Sql("INSERT INTO RM_USER (IDUSER, NAME, FIRSTNAME, SURNAME) VALUES (@P0, 'Jan Novák', 'Jan', 'Novák')", c.User);
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE, NAME, IDENTNUMBER) VALUES (@P0, 1, @P1, '27654321')", c.Partner, aPartnerName);
            Sql("INSERT INTO RM_FOLDER (IDFOLDER, IDFOLDERTYPE, IDFOLDERSTATETYPE, CODE, NAME) VALUES (@P0, 101, 2, @P1, 'Úvěr')", c.Folder, "AF/" + c.Folder);
            // The main procedure is dated one day back. Previous procedures in other tests are
            // dated 30 days back, so the main one is the later of the two.
            NewProcedure(c, c.Ap, c.Doc, DateTime.Now.AddDays(-1));
            Sql("INSERT INTO RM_DOCUMENT (IDDOCUMENT, IDDOCUMENTTYPE, IDDOCUMENTSTATETYPE, IDPARTNER, CODE, VERSION) VALUES (@P0, 7001, 3, @P1, 'NRD', 1)", c.Nrd, c.Partner);
            Sql("INSERT INTO RM_DOCINFOLDER (IDDOCINFOLDER, IDFOLDER, IDDOCUMENT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), c.Folder, c.Nrd, sFrom, sTo);
            long lNrdItem = NewId();
            // The ratings document gets one item whose extension row ties it to the partner.
            Sql("INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENT, IDDOCUMENTITEMSTATETYPE, NAME) VALUES (@P0, @P1, 1, 'Rating')", lNrdItem, c.Nrd);
            Sql("INSERT INTO RM_DOCUMENTITEMEX (IDDOCUMENTITEM, IDPARTNER) VALUES (@P0, @P1)", lNrdItem, c.Partner);
            long lGroup = NewId();
            Sql("INSERT INTO ID_LMGROUP (IDLMGROUP, IDFOLDER, IDAPPROVALPROCEDURE) VALUES (@P0, @P1, @P2)", lGroup, c.Folder, c.Ap);
            // The partner is the main and financed member of the folder's group. The task
            // assertions look up tasks by this partner.
            Sql("INSERT INTO ID_LMGROUPMEMBER (IDLMGROUPMEMBER, IDLMGROUP, IDPARTNER, MAINPARTNER, FINANCED) VALUES (@P0, @P1, @P2, 'Y', 'Y')", NewId(), lGroup, c.Partner);
            c.Product = 91041;
            // A later test reuses LimitUid for the previous overview's limit, so both overviews
            // hold the same limit.
            c.LimitUid = NewId();
            c.Limit = NewLimit(c, c.Doc, c.LimitUid, 1000000m);
            // The card starts as version one in state O with an 800 000 CZK value. Code links the
            // overview's collateral to it.
            Sql("INSERT INTO KZ_ZAJISTENI (IDZAJISTENI, KODZAJISTENI, STAVZAJISTENIKOD, TYPZAJISTENI_KOD, NAZEV, NCVCZK) VALUES (@P0, @P1, 'O', '10201', 'Ručení jednatele', 800000)", c.Card, c.Code);
            c.Collateral = NewCollateral(c.Doc, null, c.Code, c.Card, 800000m, 10m);
            Relate(c.Collateral, c.Limit);
            return c;
        }

        private void NewProcedure(Case c, long aAp, long aDoc, DateTime aCreated)
        {
            // IS_NEW_CS 'Y' on the overview's extension row is what IsNewCollSheet is asserted to
            // report. Every procedure of a case shares the same folder.
            Sql("INSERT INTO RM_APPROVALPROCEDURE (IDAPPROVALPROCEDURE, IDFOLDER, IDAPPROVALPROCEDURETYPE, CREATEDAT) VALUES (@P0, @P1, 11101, @P2)", aAp, c.Folder, aCreated);
            Sql("INSERT INTO RM_DOCUMENT (IDDOCUMENT, IDDOCUMENTTYPE, IDDOCUMENTSTATETYPE, IDPARTNER, CODE, VERSION) VALUES (@P0, 1001, 3, @P1, 'OLI', 1)", aDoc, c.Partner);
            Sql("INSERT INTO RM_DOCUMENTEX (IDDOCUMENT, IS_NEW_CS) VALUES (@P0, 'Y')", aDoc);
            Sql("INSERT INTO RM_DOCINFOLDER (IDDOCINFOLDER, IDFOLDER, IDDOCUMENT, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), c.Folder, aDoc, sFrom, sTo);
        }

        private long NewLimit(Case c, long aDoc, long aUid, decimal aValueCzk)
        {
            long lItem = NewId();
            // The limit is a document item of the overview, named the same as LIMITNAME, which
            // later reads back as the register's KODPROCESU.
            Sql("INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENT, IDDOCUMENTITEMTYPE, IDDOCUMENTITEMSTATETYPE, NAME, ORDERNUM) VALUES (@P0, @P1, 100800, 1, 'Kontokorent', 1)", lItem, aDoc);
            Sql("INSERT INTO ID_CORPLIMITPROPERTY (IDDOCUMENTITEM, LIMIT_UID, LIMITNAME, IDPRODUCT, IDLIMITCURRENCY, MATURITY) VALUES (@P0, @P1, 'Kontokorent', @P2, 1, @P3)", lItem, aUid, c.Product, new DateTime(2030, 6, 30));
            // Of the two value rows, the string one carries the RBCZ section and the numeric one
            // the limit amount in CZK.
            Sql("INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDDOCUMENTITEM, STRINGVALUE, VALIDFROM, VALIDTO) VALUES (@P0, 88, @P1, 'RBCZ', @P2, @P3)", NewId(), lItem, sFrom, sTo);
            Sql("INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDDOCUMENTITEM, NUMERICVALUE, VALIDFROM, VALIDTO) VALUES (@P0, 92, @P1, @P2, @P3, @P4)", NewId(), lItem, aValueCzk, sFrom, sTo);
            // Ties the limit to the partner with relation type 1, valid over the whole test
            // window.
            Sql("INSERT INTO ID_CORPLIMITPARTNERREL (IDCORPLIMITPARTNERREL, IDCORPLIMITPARTNERRELTYPE, IDPARTNER, IDDOCUMENTITEM, VALIDFROM, VALIDTO) VALUES (@P0, 1, @P1, @P2, @P3, @P4)", NewId(), c.Partner, lItem, sFrom, sTo);
            return lItem;
        }

        private long NewCollateral(long aDoc, long? aClonedFrom, string aCode, long aCard, decimal aValue, decimal aDiscount)
        {
            long lId = NewId();
            // Values and discount are per overview, so the same card can sit on two overviews at
            // different values. DRAWING_LIMIT 'Y' later shows up as DRAWINGLIMIT on the register
            // card.
            Sql("INSERT INTO ID_CORPLIMITCOLLATERAL (IDCORPLIMITCOLLATERAL, IDDOCUMENT, IDCLONEDFROM, NAME, IDCOLLATERALTYPE, IDZAJISTENI, KODZAJISTENI, KZTYPKOD, VALUE, DISCOUNT, ITEMORDER, DRAWING_LIMIT, VALIDFROM, VALIDTO) " +
                "VALUES (@P0, @P1, @P2, 'Ručení jednatele', 87003, @P3, @P4, '10201', @P5, @P6, 1, 'Y', @P7, @P8)", lId, aDoc, aClonedFrom, aCard, aCode, aValue, aDiscount, sFrom, sTo);
            return lId;
        }

        private void Relate(long aCollateral, long aLimit)
        {
            // Links a collateral to a limit item on the same overview.
            Sql("INSERT INTO ID_CORPLIMITCOLLATERALREL (IDCORPLIMITCOLLATERALREL, IDCORPLIMITCOLLATERAL, IDDOCUMENTITEM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), aCollateral, aLimit, sFrom, sTo);
        }

        [Fact]
        public void CollateralSplitsAndWcvAreSavedAndReadBack()
        {
            Case c = NewCase("Beta s.r.o.");
            // Inserts a yes value for the folder's FIRSTINBUSINESS property, with the property id
            // looked up by its code.
            Sql("INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDFOLDER, BOOLEANVALUE, VALIDFROM, VALIDTO) SELECT @P0, IDPROPERTY, @P1, 'Y', @P2, @P3 FROM ID_PROPERTY WHERE CODE = 'FIRSTINBUSINESS'", NewId(), c.Folder, sFrom, sTo);

            DataTable lLimits = isrCollateralSheetNew.GetLimitProductList(Db, c.Doc, DateTime.Now);
            Assert.Single(lLimits.Rows);
            Assert.Equal("Beta s.r.o. (27654321)", lLimits.Rows[0]["PARTNERNAME"]);
            // The _T column is in thousands: 1 000 000 CZK reads as 1000.
            Assert.Equal(1000m, lLimits.Rows[0]["PARTNERVALUE_CZK_T"]);

            // Three inputs: the collateral's share of the limit for the partner (600 000), the
            // partner's whole value of the limit (1 000 000), and the collateral's expected value
            // with its discount (900 000 at 20).
            var lSplit = new CollSheetLimitPartnerValue { IdCollateral = c.Collateral, IdDocumentItem = c.Limit, IdPartner = c.Partner, Value = 600000m };
            var lPartnerValue = new CollSheetLimitPartnerValue { IdDocumentItem = c.Limit, IdPartner = c.Partner, Value = 1000000m };
            var lCollValue = new DocumentCollateralValue { IdCorpLimitCollateral = c.Collateral, ExpectedValue = 900000m, Discount = 20m };
            Assert.True(isrCollateralSheetNew.SaveCollSheetValues(Db, c.Doc, new List<CollSheetLimitPartnerValue> { lSplit },
                new List<CollSheetLimitPartnerValue> { lPartnerValue }, new List<DocumentCollateralValue> { lCollValue }, "novak"));
            CollSheetLimitPartnerValue lRead = isrCollateralSheetNew.GetCollSheetValues(Db, c.Doc).Single();
            Assert.Equal(600000m, lRead.Value);
            // ValueT is the split in thousands: 600 000 / 1000 = 600.
            Assert.Equal(600m, lRead.ValueT);
            Assert.Equal(1000000m, isrCollateralSheetNew.GetLimitProductList(Db, c.Doc, DateTime.Now).Rows[0]["PARTNERVALUE_CLIENT"]);
            DataRow lColl = isrCollateralSheetNew.GetDocumentCollaterals(Db, c.Doc).Rows[0];
            Assert.Equal(900m, lColl["EXPECTEDVALUE_T"]);
            Assert.Equal(20m, lColl["DISCOUNT"]);
            DataRow lPrint = isrCollateralSheetNew.GetPartnerCollateralForPrint(Db, c.Doc, c.Partner, "CZK", "CZ").Rows.Cast<DataRow>().Single();
            Assert.Equal("Kontokorent", lPrint["COLL_ACCOUNTS"]);
            Assert.Equal("Ručení jednatele", lPrint["DESCRIPTION"]);
            // ARV is the expected value less its discount: 900 000 × 0.8 = 720 000. WGV is the 600
            // 000 split.
            Assert.Equal(720000m, lPrint["ARV"]);
            Assert.Equal(600000m, lPrint["WGV"]);
            // This call takes a connection from Frame.Db instead of Db and is asked in English.
            DataRow lLimitPrint = isrCollateralSheetNew.GetCollateralLimitsForPrint(cz.belletix.isor.Frame.Db.GetConnection(), c.Collateral, "ENG").Rows[0];
            Assert.Equal(new object[] { "Kontokorent", 1000000m }, new[] { lLimitPrint["LIMITNAME"], lLimitPrint["VALUE"] });

            // One WCV row for the limit and one for the partner, both with a 600 000 WCV.
            var lWcv = new List<CollSheetWcvUnsecured>
            {
                new CollSheetWcvUnsecured { ObjectType = WcvObjectType.LIMIT, IdObject = c.Limit, WcvCzk = 600000m, Value2 = 1000000m },
                new CollSheetWcvUnsecured { ObjectType = WcvObjectType.PARTNER, IdObject = c.Partner, WcvCzk = 600000m, Value2 = 400000m }
            };
            Assert.True(isrCollateralSheetNew.SaveWcvUnsecured(Db, WfDb, c.Doc, lWcv, "novak"));
            List<CollSheetWcvUnsecured> lStored = isrCollateralSheetNew.GetWcvUnsecured(Db, c.Doc);
            // The limit row reads back 400 000, not the 1 000 000 it was sent with, which equals 1
            // 000 000 less its 600 000 WCV.
            Assert.Equal(400000m, lStored.Single(v => v.ObjectType == WcvObjectType.LIMIT).Value2);
            Assert.Equal(600000m, lStored.Single(v => v.ObjectType == WcvObjectType.PARTNER).WcvCzk);
            Assert.True(isrCollateralSheetNew.IsCalculatedWcvUnsecured(Db, c.Doc));
        }
        [Fact]
        public void SheetIsWrittenToTheRegisterComparedAndTheTaskGenerated()
        {
            Case c = NewCase("Gama a.s.");
            // The previous approval procedure with its approved limit overview: the same limit,
            // the same card at a lower value, and a second card dropped since.
            long lPrevAp = NewId(), lPrevDoc = NewId(), lCard2 = NewId();
            NewProcedure(c, lPrevAp, lPrevDoc, DateTime.Now.AddDays(-30));
            // Marks the previous overview as approved in the previous procedure. This is the sheet
            // the write compares against.
            Sql("INSERT INTO ID_APPROVEDDOCUMENT (IDAPPROVEDDOCUMENT, IDFOLDER, IDAPPROVALPROCEDURE, IDDOCUMENT, IDDOCUMENTTYPE) VALUES (@P0, @P1, @P2, @P3, 1001)", NewId(), c.Folder, lPrevAp, lPrevDoc);
            long lPrevLimit = NewLimit(c, lPrevDoc, c.LimitUid, 1000000m);
            Relate(NewCollateral(lPrevDoc, null, c.Code, c.Card, 700000m, 10m), lPrevLimit);
            Sql("INSERT INTO KZ_ZAJISTENI (IDZAJISTENI, KODZAJISTENI, STAVZAJISTENIKOD, TYPZAJISTENI_KOD, NAZEV) VALUES (@P0, @P1, 'O', '10101', 'Zástava budovy')", lCard2, "KZ" + lCard2);
            Relate(NewCollateral(lPrevDoc, null, "KZ" + lCard2, lCard2, 2000000m, 30m), lPrevLimit);
            // Before the write, the register links both cards to the previous limit for the
            // partner.
            foreach (long lCard in new[] { c.Card, lCard2 })
                Sql("INSERT INTO KZ_LIMITDLUZNIK (IDLIMITDLUZNIK, IDZAJISTENI, IDLIMITU, IDPARTNER, PLATNOSTOD, PLATNOSTDO) VALUES (@P0, @P1, @P2, @P3, @P4, @P5)", NewId(), lCard, lPrevLimit, c.Partner, sFrom, sTo);
            // The partner's share of the current collateral on the current limit, which is
            // expected later as HRLCZK.
            Sql("INSERT INTO ID_CORPLIMITCOLLPARTNERREL (IDCORPLIMITCOLLPARTNERREL, IDCORPLIMITCOLLATERAL, IDPARTNER, IDDOCUMENTITEM, VALUE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, 650000, @P4, @P5)", NewId(), c.Collateral, c.Partner, c.Limit, sFrom, sTo);
            // The limit is in EUR (25 CZK each); the register takes its amount in CZK.
            Sql("UPDATE ID_CORPLIMITPROPERTY SET IDLIMITCURRENCY = 2 WHERE IDDOCUMENTITEM IN (@P0, @P1)", c.Limit, lPrevLimit);

            Assert.True(isrCollateralSheetNew.IsNewCollSheet(Db, c.Doc));
            // Writes the sheet to the register and generates the task. The boolean is true and the
            // language is "CZ".
            isrCollateralSheet.WriteCsToKzAndGenerateCollateralTask(Db, WfDb, cz.belletix.isor.Frame.Db.GetConnection(), c.Ap, c.Folder, true, "CZ");

            // Live links of the card's current version, ordered by link id.
            DataTable lCard1 = Db.GetDataTable("SELECT Z.VERZE, Z.STAVZAJISTENIKOD, Z.AKTUALIZUJEID, Z.DRAWINGLIMIT, L.IDLIMITU, L.HRLCZK, L.KODPROCESU, L.CASTKA, L.MENAKOD FROM KZ_ZAJISTENI Z JOIN KZ_LIMITDLUZNIK L ON L.IDZAJISTENI = Z.IDZAJISTENI " +
                "WHERE Z.KODZAJISTENI = '" + c.Code + "' AND Z.AKTUALNI = 'Y' AND L.PLATNOSTDO > SYSDATE ORDER BY L.IDLIMITDLUZNIK", null);
            Assert.Equal(2, lCard1.Rows.Count);
            Assert.Equal("O", lCard1.Rows[0]["STAVZAJISTENIKOD"]);
            // Version 2 shows a new card version was written, and its empty AKTUALIZUJEID shows no
            // user holds it.
            Assert.Equal(2L, Convert.ToInt64(lCard1.Rows[0]["VERZE"]));
            Assert.Equal(DBNull.Value, lCard1.Rows[0]["AKTUALIZUJEID"]);
            Assert.Equal("Y", lCard1.Rows[0]["DRAWINGLIMIT"]);
            Assert.Equal(c.Limit, Convert.ToInt64(lCard1.Rows[1]["IDLIMITU"]));
            Assert.Equal(650000m, lCard1.Rows[1]["HRLCZK"]);
            Assert.Equal("Kontokorent", lCard1.Rows[1]["KODPROCESU"]);
            // CASTKA is the 1 000 000 EUR limit at 25 CZK: 25 000 000 CZK.
            Assert.Equal(new object[] { 25000000m, "CZK" }, new[] { lCard1.Rows[1]["CASTKA"], lCard1.Rows[1]["MENAKOD"] });
            // The dropped card loses its link to the previous limit.
            Assert.Equal(0L, Db.GetLongResult("SELECT COUNT(1) FROM KZ_ZAJISTENI Z JOIN KZ_LIMITDLUZNIK L ON L.IDZAJISTENI = Z.IDZAJISTENI WHERE Z.KODZAJISTENI = 'KZ" + lCard2 + "' AND Z.AKTUALNI = 'Y' AND L.PLATNOSTDO > SYSDATE", null));

            // Only the collateral's value changed against the previous sheet, so a full (not
            // review-only) task is generated for the financed partner.
            CollSheetChangedObjects lChanged = isrCollateralSheetNew.GetCsChangedObjects(Db, c.Doc).Single();
            Assert.Equal(ChangedObjectType.COLLATERAL, lChanged.ObjectType);
            Assert.Equal(c.Collateral, lChanged.IdCollateral);
            Assert.Equal("N", Db.GetResult("SELECT T.REVIEWONLY FROM RM_TASK T JOIN RM_TASKTYPE TT ON TT.IDTASKTYPE = T.IDTASKTYPE WHERE TT.CODE = 'SETCOLLATERAL_AUT' AND T.IDPARTNER = " + c.Partner + " AND T.IDFOLDER = " + c.Folder, null));
        }
        [Fact]
        public void SheetIsCheckedAgainstTheRegister()
        {
            Case c = NewCase("Delta a.s.");
            // Gives the overview the currency-mismatch id that is valid today, taking the highest
            // if more than one is valid.
            Sql("UPDATE RM_DOCUMENTEX SET IDCURRENCYMISMATCH = (SELECT MAX(IDCURRENCYMISMATCH) FROM RM_CURRENCYMISMATCH WHERE SYSDATE BETWEEN VALIDFROM AND VALIDTO) WHERE IDDOCUMENT = @P0", c.Doc);
            DataTable lColls = isrCollateralSheetNew.GetDocumentCollaterals(Db, c.Doc);
            // At first every collateral has a card, the sheet points at the card's current
            // version, and no card is locked, so all three checks pass.
            Assert.Equal(string.Empty, isrCollateralSheet.CheckCollateralsConnectedToKZ(lColls));
            Assert.True(isrCollateralSheet.CheckActualVersionsKZ(Db, lColls, c.Doc, "CZ"));
            Assert.Equal(string.Empty, isrCollateralSheet.CheckKZLocks(Db, lColls, "CZ"));

            // A collateral not yet in the register; the card gets a newer version being updated
            // by another user.
            Sql("INSERT INTO ID_CORPLIMITCOLLATERAL (IDCORPLIMITCOLLATERAL, IDDOCUMENT, NAME, IDCOLLATERALTYPE, ITEMORDER, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 'Zástava pohledávek', 87006, 2, @P2, @P3)", NewId(), c.Doc, sFrom, sTo);
            Sql("UPDATE KZ_ZAJISTENI SET AKTUALNI = 'N' WHERE IDZAJISTENI = @P0", c.Card);
            // The new version 2 is current, and AKTUALIZUJEID holds a different user id. The sheet
            // still points at version 1, so the version check fails and the lock check names the
            // card.
            Sql("INSERT INTO KZ_ZAJISTENI (IDZAJISTENI, KODZAJISTENI, VERZE, PREDCHOZIID, STAVZAJISTENIKOD, NAZEV, AKTUALIZUJEID, HISTORIEULOHAID) VALUES (@P0, @P1, 2, @P2, 'A', 'Ručení jednatele', @P3, 1)", NewId(), c.Code, c.Card, c.User + 1);
            lColls = isrCollateralSheetNew.GetDocumentCollaterals(Db, c.Doc);
            Assert.Equal("\r\nZástava pohledávek", isrCollateralSheet.CheckCollateralsConnectedToKZ(lColls));
            Assert.False(isrCollateralSheet.CheckActualVersionsKZ(Db, lColls, c.Doc, "CZ"));
            Assert.Equal("\r\nRučení jednatele - " + c.Code, isrCollateralSheet.CheckKZLocks(Db, lColls, "CZ"));

            // The card dropped from the sheet since the previous approval is still locked.
            long lPrevAp = NewId(), lPrevDoc = NewId();
            NewProcedure(c, lPrevAp, lPrevDoc, DateTime.Now.AddDays(-30));
            Sql("INSERT INTO ID_APPROVEDDOCUMENT (IDAPPROVEDDOCUMENT, IDFOLDER, IDAPPROVALPROCEDURE, IDDOCUMENT, IDDOCUMENTTYPE) VALUES (@P0, @P1, @P2, @P3, 1001)", NewId(), c.Folder, lPrevAp, lPrevDoc);
            // The card sits on the previous approved overview. Clearing it from the current
            // collateral below makes it a card dropped since that approval.
            NewCollateral(lPrevDoc, null, c.Code, c.Card, 800000m, 10m);
            Sql("UPDATE ID_CORPLIMITCOLLATERAL SET KODZAJISTENI = NULL, IDZAJISTENI = NULL WHERE IDCORPLIMITCOLLATERAL = @P0", c.Collateral);
            lColls = isrCollateralSheetNew.GetDocumentCollaterals(Db, c.Doc);
            Assert.Equal("\r\nRučení jednatele - " + c.Code, isrCollateralSheet.CheckDeletedKZLocks(Db, c.Folder, c.Ap, lColls, "CZ"));
        }

        [Fact]
        public void CollateralTaskCountsWhenOpenOrFulfilledWithinTheInterval()
        {
            Case c = NewCase("Epsilon s.r.o.");
            // The partner has no task yet.
            Assert.False(isrCollateralSheet.ExistsCollateralTask(Db, c.Partner));
            long lTask = NewId();
            // An automatic collateral-setting task for the partner, with its fulfilment term
            // inserted next.
            Sql("INSERT INTO RM_TASK (IDTASK, IDTASKTYPE, IDTASKSTATETYPE, IDPARTNER, NAME) VALUES (@P0, 6101, 2, @P1, 'Nastavení zajištění')", lTask, c.Partner);
            // Fulfilled 40 days ago, which falls outside the 30-day interval.
            Sql("INSERT INTO RM_TASKFULFILLTERM (IDTASKFULFILLTERM, IDTASK, FULFILLMENTDATE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lTask, DateTime.Now.AddDays(-40), sFrom, sTo);
            // RCB_TASK_INTERVAL is 30 days.
            Assert.False(isrCollateralSheet.ExistsCollateralTask(Db, c.Partner));
            Sql("UPDATE RM_TASKFULFILLTERM SET FULFILLMENTDATE = @P0 WHERE IDTASK = @P1", DateTime.Now.AddDays(-10), lTask);
            Assert.True(isrCollateralSheet.ExistsCollateralTask(Db, c.Partner));

            // An unchanged sheet gets a review-only task only for a partner without a recent one.
            isrCollateralSheetNew.GenerateSetCollateralTask(Db, c.Folder, c.Ap, c.User, false);
            Assert.Equal(1L, Db.GetLongResult("SELECT COUNT(1) FROM RM_TASK WHERE IDPARTNER = " + c.Partner, null));
            Sql("UPDATE RM_TASKFULFILLTERM SET FULFILLMENTDATE = @P0 WHERE IDTASK = @P1", DateTime.Now.AddDays(-40), lTask);
            isrCollateralSheetNew.GenerateSetCollateralTask(Db, c.Folder, c.Ap, c.User, false);
            // Once the old task is pushed back to 40 days, a second task appears with REVIEWONLY
            // 'Y'.
            Assert.Equal("Y", Db.GetResult("SELECT REVIEWONLY FROM RM_TASK WHERE IDPARTNER = " + c.Partner + " AND IDTASK <> " + lTask, null));
        }
        [Fact]
        public void RegisterCardMapsOntoCollateralTypesAndAttributes()
        {
            // A card type can map to several list codes, joined by a comma. An unknown card type
            // falls back to C_TC_COL23.
            Assert.Equal("C_TC_COL02,C_TC_COL05", isrCollateralKZ.GetListCodeByKZ(Db, "10202"));
            Assert.Equal("C_TC_COL23", isrCollateralKZ.GetListCodeByKZ(Db, "99999"));
            Assert.Equal(new[] { "C_TC_COL02", "C_TC_COL05" }, isrCollateralKZ.GetListTypesByKZ(Db, "10202", "CZ").Rows.Cast<DataRow>().Select(r => r["CODE"].ToString()));
            Assert.Equal("Other collateral", isrCollateralKZ.GetListTypesByKZ(Db, "99999", "ENG").Rows[0]["NAME"]);

            List<string> lReduced;
            string lDefault;
            // For card type 10201, type 87002 gets a reduced list with 87011 as its default, while
            // type 87004 is not reduced.
            Assert.True(isrCollateralKZ.ReduceListByKZ(Db, "10201", 87002, out lReduced, out lDefault));
            Assert.Equal(new[] { "87011", "87012" }, lReduced);
            Assert.Equal("87011", lDefault);
            Assert.False(isrCollateralKZ.ReduceListByKZ(Db, "10201", 87004, out lReduced, out lDefault));

            // A guarantee card as the register hands it out: guarantor, foreign law, maximum
            // obligation, amount and two descriptions.
            var lCard = new RB.Isor.KartaZajisteni.Data.Common.ZajisteniSerializable
            {
                KodZajisteni = "KZ-R1", TypZajisteni_Kod = "10201", Popis = "Ručení", Popis2 = "Ručení jednatele za kontokorent", NcvEUR = 1000m,
                Ruceni = new RB.Isor.KartaZajisteni.Data.Common.RuceniSerializable { RucitelId = 4711, Pravo_Kod = "ZAHR", LimitZavazkuRucitele_Kod = "MAX", Castka = 250000m }
            };
            // The guarantor id goes to SUBJECT2, and NOTE comes from Popis2, not Popis.
            Hashtable lAttributes = isrCollateralKZ.FillCollateralAttributes(Db, 87003, lCard);
            Assert.Equal(4711L, lAttributes["SUBJECT2"]);
            Assert.Equal(87012L, lAttributes["IDLIST1"]);
            Assert.Equal(87023L, lAttributes["IDLIST3"]);
            Assert.Equal("Ručení jednatele za kontokorent", lAttributes["NOTE"]);
            // The collateral page saves them to the overview's collateral, the amount with them.
            Case c = NewCase("Eta a.s.");
            Sql("INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDFOLDER, BOOLEANVALUE, VALIDFROM, VALIDTO) SELECT @P0, IDPROPERTY, @P1, 'Y', @P2, @P3 FROM ID_PROPERTY WHERE CODE = 'FIRSTINBUSINESS'", NewId(), c.Folder, sFrom, sTo);
            lAttributes.Add("IDCOLLATERALTYPE", 87003L);
            // The attributes, with the collateral type added, are saved as a new collateral on the
            // case's overview. The card's 250 000 amount reads back as NUM1.
            long lColl = isrLimit.SaveCollateralDetail(Db, WfDb, c.Doc, null, lAttributes, "novak");
            Assert.Equal(250000m, isrLimit.GetCollateralDetail(Db, lColl).Rows[0]["NUM1"]);

            // Values in CZK: the CZK value as it is, else the EUR value at the rate.
            Assert.Equal(25500m, isrCollateralKZ.GetCollateralValueFromKZ(lCard, 25.5m));
            // Once NcvCZK is set, even to zero, it is returned instead of the EUR conversion.
            lCard.NcvCZK = 0m;
            Assert.Equal(0m, isrCollateralKZ.GetCollateralValueFromKZ(lCard, 25.5m));
            Assert.Equal(DBNull.Value, isrCollateralKZ.GetCollateralHRLFromKZ(lCard, 25.5m));
        }
        [Fact]
        public void CollateralSheetFolderIsCreatedWithItsContent()
        {
            Case c = NewCase("Zeta a.s.");
            // Creates the partner's collateral-sheet folder for the main procedure. The last
            // argument is 0.
            int lFolder = isrCollateralSheet.CreateCSFolder(Db, (int)c.Partner, c.Ap, 0);

            DataTable lColls = isrCollateralSheetNew.GetDocumentCollaterals(Db, c.Doc);
            // Maps the collateral to its one limit and to no sublimits. The key is a boxed long,
            // as in SheetFolder.
            Hashtable lLimits = new Hashtable { { c.Collateral, new ArrayList { c.Limit } } };
            Hashtable lSublimits = new Hashtable { { c.Collateral, new ArrayList() } };
            isrCollateralSheet.CreateCSFolderContent(lFolder, (int)c.Partner, (int)c.Doc, lColls.Select(), lLimits, lSublimits);

            DataRow lSheet = isrCollateralSheet.GetCollateralSheetFolder(Db, c.Partner, c.Ap);
            Assert.Equal((long)lFolder, Convert.ToInt64(lSheet["IDFOLDER"]));
            // 800 000 less 10 % covers 72 % of the limit.
            Assert.Equal(28m, lSheet["EZ_UNCOVEREDRISK"]);
            // The folder's document items are sorted by document type code. Row 0 is the
            // collateral item, and row 1 is the limit item carrying 1 000 000 CZK.
            DataTable lItems = Db.GetDataTable("SELECT DT.CODE, X.IDESSCORPLIMIT, X.IDCORPLIMITCOLLATERAL, X.VALUECZK FROM RM_DOCINFOLDER DF JOIN RM_DOCUMENT D ON D.IDDOCUMENT = DF.IDDOCUMENT " +
                "JOIN RM_DOCUMENTTYPE DT ON DT.IDDOCUMENTTYPE = D.IDDOCUMENTTYPE JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENT = D.IDDOCUMENT JOIN RM_DOCUMENTITEMEX X ON X.IDDOCUMENTITEM = DI.IDDOCUMENTITEM " +
                "WHERE DF.IDFOLDER = " + lFolder + " ORDER BY DT.CODE", null);
            Assert.Equal(2, lItems.Rows.Count);
            Assert.Equal(c.Collateral, Convert.ToInt64(lItems.Rows[0]["IDCORPLIMITCOLLATERAL"]));
            Assert.Equal(c.Limit, Convert.ToInt64(lItems.Rows[1]["IDESSCORPLIMIT"]));
            Assert.Equal(1000000m, lItems.Rows[1]["VALUECZK"]);

            Assert.False(isrCollateralSheet.GetOtherCollateralSheetFolders(Db, (int)c.Partner, c.Folder));
            // After cancelling, the procedure no longer has a sheet folder for the partner.
            isrCollateralSheet.CancelCollateralSheetFoldersForAP(Db, c.Ap);
            Assert.Null(isrCollateralSheet.GetCollateralSheetFolder(Db, c.Partner, c.Ap));
        }
            /// <summary>A collateral-sheet folder of the procedure with its content, as the sheet page makes it.</summary>
        private int SheetFolder(Case c, long aAp, long aDoc, long aLimit)
        {
            // Same steps as the previous test, but every collateral on aDoc is mapped to the
            // single aLimit.
            int lFolder = isrCollateralSheet.CreateCSFolder(Db, (int)c.Partner, aAp, 0);
            DataRow[] lColls = isrCollateralSheetNew.GetDocumentCollaterals(Db, aDoc).Select();
            Hashtable lLimits = new Hashtable(), lSublimits = new Hashtable();
            foreach (DataRow lColl in lColls)
            {
                // Keys are converted to long so they match the long ids the other tests use.
                lLimits[Convert.ToInt64(lColl["IDCORPLIMITCOLLATERAL"])] = new ArrayList { aLimit };
                lSublimits[Convert.ToInt64(lColl["IDCORPLIMITCOLLATERAL"])] = new ArrayList();
            }
            isrCollateralSheet.CreateCSFolderContent(lFolder, (int)c.Partner, (int)aDoc, lColls, lLimits, lSublimits);
            return lFolder;
        }

        private string StepCode(int aFolder)
        {
            // Looks up the folder's current step and returns its step type code, or null if the
            // step has no row.
            return Db.GetResult("SELECT T.CODE FROM RM_STEP S JOIN RM_STEPTYPE T ON T.IDSTEPTYPE = S.IDSTEPTYPE WHERE S.IDSTEP = " + RM.FolderDb.GetFolderCurrentStepId(cz.belletix.isor.Frame.Db.GetConnection(), aFolder), null)?.ToString();
        }

        [Fact]
        public void OlderSheetFoldersMoveWithTheEssFolderAndAreWrittenToTheRegister()
        {
            Case c = NewCase("Omega a.s.");
            var lConn = cz.belletix.isor.Frame.Db.GetConnection();
            // The previous overview id is cut to int range because SheetFolder casts it to int.
            long lPrevAp = NewId(), lPrevDoc = NewId() % 2000000000;
            NewProcedure(c, lPrevAp, lPrevDoc, DateTime.Now.AddDays(-30));
            long lPrevLimit = NewLimit(c, lPrevDoc, c.LimitUid, 1000000m), lPrevColl = NewCollateral(lPrevDoc, null, c.Code, c.Card, 700000m, 10m);
            Relate(lPrevColl, lPrevLimit);
            // A second card on the previous sheet only, linked in the register to its limit there.
            long lCard2 = NewId();
            Sql("INSERT INTO KZ_ZAJISTENI (IDZAJISTENI, KODZAJISTENI, STAVZAJISTENIKOD, TYPZAJISTENI_KOD, NAZEV) VALUES (@P0, @P1, 'O', '10101', 'Zástava budovy')", lCard2, "KZ" + lCard2);
            Relate(NewCollateral(lPrevDoc, null, "KZ" + lCard2, lCard2, 2000000m, 30m), lPrevLimit);
            // Two sheet folders in the same ESS folder: the previous procedure's and the current
            // one's.
            int lPrev = SheetFolder(c, lPrevAp, lPrevDoc, lPrevLimit), lFolder = SheetFolder(c, c.Ap, c.Doc, c.Limit);
            // The register link for the second card points at the previous sheet's limit item, the
            // one whose IDESSCORPLIMIT is lPrevLimit. Its process is the previous sheet folder.
            Sql("INSERT INTO KZ_LIMITDLUZNIK (IDLIMITDLUZNIK, IDZAJISTENI, IDLIMITU, IDPARTNER, IDPROCESU, PLATNOSTOD, PLATNOSTDO) SELECT @P0, @P1, IDDOCUMENTITEM, @P2, @P3, @P4, @P5 FROM RM_DOCUMENTITEMEX WHERE IDESSCORPLIMIT = @P6",
                NewId(), lCard2, c.Partner, lPrev, sFrom, sTo, lPrevLimit);
            Assert.Equal(1L, Db.GetLongResult("SELECT COUNT(1) FROM KZ_LIMITDLUZNIK WHERE PLATNOSTDO > SYSDATE AND IDZAJISTENI = " + lCard2, null));
            // A new sheet folder starts on step TS/900/PAEC.
            Assert.Equal("TS/900/PAEC", StepCode(lFolder));

            // Only the current procedure's sheet folder moves to 901. The previous one stays on
            // 900.
            isrCollateralSheet.MoveCSFoldersNextForESSFolder(Db, lConn, c.Folder, c.User);
            Assert.Equal("TS/901/PAEC", StepCode(lFolder));
            Assert.Equal("TS/900/PAEC", StepCode(lPrev));
            isrCollateralSheet.SetCSFoldersStepOwnersForESSFolder(Db, lConn, c.Folder, c.User + 1);
            Assert.Equal(c.User + 1L, Db.GetLongResult("SELECT IDSTEPOWNER FROM RM_STEP WHERE IDSTEP = " + RM.FolderDb.GetFolderCurrentStepId(lConn, lFolder), null));
            // The sheet is moved back and forward again so that it sits on 901 when the write
            // runs.
            isrCollateralSheet.MoveCSFoldersBackForESSFolder(Db, lConn, c.Folder);
            Assert.Equal("TS/900/PAEC", StepCode(lFolder));
            isrCollateralSheet.MoveCSFoldersNextForESSFolder(Db, lConn, c.Folder, c.User);

            isrCollateralSheet.WriteCsToKzAndGenerateCollateralTask(Db, WfDb, lConn, c.Ap, c.Folder, false, "CZ");
            // The sheet document of type PAEC/003 in the folder ends up APPROVED after the write.
            int lSheet = Convert.ToInt32(RM.FolderDb.GetFolderValidIdDocByTypeCode(lFolder, "PAEC/003", lConn));
            Assert.Equal("APPROVED", isrDocument.GetDocumentState(Db, lSheet));
            // A sheet compared with itself is equal.
            Assert.False(isrCollateralSheet.CompareCSFolders(lConn, Db, WfDb, (int)c.Partner, lFolder, RM.CollEvidSheetsDb.GetIdDocumentLimits(lConn, lSheet), RM.CollEvidSheetsDb.GetIdDocumentCollaterals(lConn, lSheet), lFolder));
            // The new card version is linked to the sheet folder with 800 000 less 10 %.
            DataRow lLink = Db.GetDataTable("SELECT Z.IDZAJISTENI, Z.VERZE, L.IDPROCESU, L.HRLCZK FROM KZ_ZAJISTENI Z JOIN KZ_LIMITDLUZNIK L ON L.IDZAJISTENI = Z.IDZAJISTENI WHERE Z.KODZAJISTENI = '" + c.Code + "' AND Z.AKTUALNI = 'Y'", null).Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { 2L, (long)lFolder, 720000m }, new object[] { Convert.ToInt64(lLink["VERZE"]), Convert.ToInt64(lLink["IDPROCESU"]), lLink["HRLCZK"] });
            // The ESS folder's HRL on the card: the sheet folder's link and a link of its limit
            // overview (50 000) count; an expired link and another folder's link do not.
            long lVersion = Convert.ToInt64(lLink["IDZAJISTENI"]);
            // Adds three links on the new version: the overview's valid link (50 000), the
            // overview's link that expired yesterday (30 000), and another process's link (10
            // 000).
            foreach (object[] lOther in new[] { new object[] { c.Doc, "OLI", 50000m, sTo }, new object[] { c.Doc, "OLI", 30000m, DateTime.Now.AddDays(-1) }, new object[] { NewId(), "BF/1", 10000m, sTo } })
                Sql("INSERT INTO KZ_LIMITDLUZNIK (IDLIMITDLUZNIK, IDZAJISTENI, IDPROCESU, KODPROCESU, HRLCZK, PLATNOSTOD, PLATNOSTDO) VALUES (@P0, @P1, @P2, @P3, @P4, @P5, @P6)", NewId(), lVersion, lOther[0], lOther[1], lOther[2], sFrom, lOther[3]);
            // 720 000 from the sheet folder's link plus 50 000 from the overview's valid link
            // gives 770 000.
            Assert.Equal(770000m, isrCollateralSheet.GetHrlCorrectionFromKZForESSFolder(Db, c.Folder, RB.Isor.KartaZajisteni.Bll.KartaZajisteniServices.GetDetailExternalByIdZajisteni(RB.Isor.KartaZajisteni.Bll.ObjectFactory.DbLibWrapper, Db, lVersion, true, "CZ")));
            // The card dropped since loses its link to the previous sheet's limit.
            Assert.Equal(0L, Db.GetLongResult("SELECT COUNT(1) FROM KZ_ZAJISTENI Z JOIN KZ_LIMITDLUZNIK L ON L.IDZAJISTENI = Z.IDZAJISTENI WHERE Z.KODZAJISTENI = 'KZ" + lCard2 + "' AND Z.AKTUALNI = 'Y' AND L.PLATNOSTDO > SYSDATE", null));
            // The sheet differs from the previous one (700 000), so the task is a full one.
            Assert.Equal("N", Db.GetResult("SELECT T.REVIEWONLY FROM RM_TASK T JOIN RM_TASKTYPE TT ON TT.IDTASKTYPE = T.IDTASKTYPE WHERE TT.CODE = 'SETCOLLATERAL_AUT' AND T.IDPARTNER = " + c.Partner, null));
        }
        private bool CanEdit(long aIdDocument, long aIdUser)
        {
            isrDocument lDocument = new isrDocument(Db);
            // Fails the test if the document cannot be loaded for the user, so CanEditDocument is
            // only read from a loaded document.
            Assert.True(lDocument.Load(aIdDocument, aIdUser));
            return lDocument.CanEditDocument;
        }

        [Fact]
        public void SheetDocumentsAreEditedByTheirStepsOwnerAndApprovedOnTheStep()
        {
            Case c = NewCase("Kappa a.s.");
            var lConn = cz.belletix.isor.Frame.Db.GetConnection();
            int lFolder = SheetFolder(c, c.Ap, c.Doc, c.Limit);
            // Moving the sheet forward gives the step to c.User, who alone may edit the sheet
            // document.
            isrCollateralSheet.MoveCSFoldersNextForESSFolder(Db, lConn, c.Folder, c.User);
            long lSheet = Convert.ToInt64(RM.FolderDb.GetFolderValidIdDocByTypeCode(lFolder, "PAEC/003", lConn)), lOther = c.User + 1;
            Assert.True(CanEdit(lSheet, c.User));
            Assert.False(CanEdit(lSheet, lOther));
            // Handing the step to another user moves the right to edit with it.
            isrCollateralSheet.SetCSFoldersStepOwnersForESSFolder(Db, lConn, c.Folder, lOther);
            Assert.False(CanEdit(lSheet, c.User));
            Assert.True(CanEdit(lSheet, lOther));

            // The approval step approves its documents.
            Assert.True(new isrDocument(Db, lSheet).ApproveDocument(lOther, "other"));
            Assert.Equal("APPROVED", isrDocument.GetDocumentState(Db, lSheet));
        }

        [Fact]
        public void SheetDiscountsAreWrittenToANewVersionOfTheRegisterCard()
        {
            Case c = NewCase("Sigma a.s.");
            // The overview's collateral discount of 10 goes to the register card.
            isrCollateralSheet.UpdateDiscountsInKZ(Db, WfDb, c.Doc, "CZ");
            DataRow lCard = Db.GetDataTable("SELECT IDZAJISTENI, VERZE, DISKONT, AKTUALIZUJEID FROM KZ_ZAJISTENI WHERE KODZAJISTENI = '" + c.Code + "' AND AKTUALNI = 'Y'", null).Rows.Cast<DataRow>().Single();
            Assert.Equal(2L, Convert.ToInt64(lCard["VERZE"]));
            Assert.Equal(10m, lCard["DISKONT"]);
            // A new version 2 holds the discount and is not left assigned to a user.
            Assert.Equal(DBNull.Value, lCard["AKTUALIZUJEID"]);
            // The sheet's collateral now points at the new version.
            Assert.Equal(Convert.ToInt64(lCard["IDZAJISTENI"]), Db.GetLongResult("SELECT IDZAJISTENI FROM ID_CORPLIMITCOLLATERAL WHERE IDCORPLIMITCOLLATERAL = " + c.Collateral, null));
        }
    }
}
