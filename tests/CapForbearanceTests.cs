/*
 * Integration tests that build partners, credit folders, limits and collaterals through the
 * library calls the pages use, or by direct SQL where no call exists. Each test then drives the
 * cap admin, the ARL count, the forbearance checklist or the CRM calls and reads the stored
 * results back. Partner, Folder and Limit create the data in that order: a partner first, then a
 * folder holding the partner, then limits on the folder's C_OLI/001 document. Arl, Pars and Count
 * read rows and scalars back with positional parameters. The constructor makes sure the user that
 * every save is made by exists.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using RB.Isor.Common.Lists;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    /// <summary>
    /// The credit-policy cap and ARL (isrCap), the forbearance checklist (isrForbearancelist) and the
    /// CRM opportunity calls (oCRM) on credit folders made as the pages make them.
    /// </summary>
    public class CapForbearanceTests : HostTest
    {
        /// <summary>
        /// User id inserted by the constructor and passed as the creator of every save and queued
        /// request in these tests.
        /// </summary>
        private const long USER = 88000;
        /// <summary>The shipped catalogue's products, each with its RCCG product, product type and limit tree.</summary>
        private static readonly long[] OVERDRAFT = { 91011, 91021, 91031, 91041 }, GUARANTEE = { 91011, 91021, 91033, 91046 },
            FRAME = { 91011, 91021, 91031, 91043 }, FX_FORWARD = { 91012, 91022, 91032, 91044 };
        /// <summary>
        /// Validity window given to every hand-inserted row, so those rows are current on any run
        /// date.
        /// </summary>
        private static readonly DateTime sFrom = new DateTime(2000, 1, 1), sTo = new DateTime(2999, 12, 31);

        public CapForbearanceTests()
        {
            // xUnit builds a new instance for each test, so the insert runs once per test; INSERT
            // IGNORE keeps the repeated runs from failing on a duplicate user.
            Sql("INSERT IGNORE INTO RM_USER (IDUSER, NAME, FIRSTNAME, SURNAME) VALUES (@P0, 'Cap Tester', 'Cap', 'Tester')", USER);
        }

        /// <summary>A partner known to the subject directory, with its Siebel party id when given.</summary>
        private long Partner(string aName, long? aIdSiebel = null)
        {
            long lId = NewId();
            // The id, as text, serves as both the partner's code and its ident number, so every
            // partner is unique.
            Sql("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE, CODE, NAME, IDENTNUMBER) VALUES (@P0, 1, @P1, @P2, @P1)", lId, lId.ToString(), aName);
            // The cast boxes the nullable id, so a missing Siebel id becomes null and ?? stores
            // DBNull in IDSIEBEL.
            Sql("INSERT INTO SD_SUBJECT (IDSUBJECT, IDPARTNERTYPE, NAME, IDENT, IDSIEBEL) VALUES (@P0, 1, @P1, @P0, @P2)", lId.ToString(), aName, (object)aIdSiebel ?? DBNull.Value);
            return lId;
        }

        /// <summary>A new corporate credit folder of the first partner, its borrower group holding all partners as financed.</summary>
        private long Folder(out long aIdAp, params long[] aPartners)
        {
            // Create returns the folder id and, through aIdAp, the approval procedure id that most
            // calls below need with the folder.
            long lIdFolder = new isrEssApprovalFolder(Db, WfDb, "CZ").Create(aPartners[0], "PRTE/001", USER, "cap", out aIdAp);
            long lIdGroup = isrEssApprovalFolder.CreateLMGroup(Db, "Skupina", "GRP", "1", lIdFolder, aIdAp, "cap");
            // Needed only to receive the out argument of AddLMGroupMember.
            RB.Isor.Common.Services.Partner lPartner;
            foreach (long lIdPartner in aPartners)
                isrEssApprovalFolder.AddLMGroupMember(Db, lIdFolder, lIdGroup, "P" + lIdPartner, lIdPartner.ToString(), "ADD", lIdPartner, null, lIdPartner == aPartners[0], true, false, USER, "cap", out lPartner);
            return lIdFolder;
        }

        private long Item(string aGroup, string aCode)
        {
            // Returns the id of the list item with that code in that group, in the CZ language.
            return Lib.GetIdListByCode(Db, aGroup, aCode, "CZ");
        }

        private long Doc(long aIdFolder, string aType)
        {
            // Returns the id of the folder's document of the given type, such as C_OLI/001 for
            // limits or C_NRD/001 for reviews.
            return isrFolder.GetFolderDocumentId(Db, aIdFolder, false, aType);
        }

        /// <summary>An RBCZ limit in EUR of the partner, of the product (the overdraft when not given), saved as the limit page saves it.</summary>
        private isrLimit Limit(long aIdFolder, long aIdPartner, string aName, decimal aNew, long[] aProduct = null, long aIdForbearance = 0, string aIdOportunity = null)
        {
            isrLimit lLimit = new isrLimit(Db, WfDb, "CZ");
            // Every limit hangs on the folder's C_OLI/001 document, which is also the document the
            // ARL is counted on.
            lLimit.IdDocument = Doc(aIdFolder, "C_OLI/001");
            lLimit.IdDocumentItemType = 100800;
            lLimit.LimitSection = isrLimit.LIMITSECTION_RBCZ;
            lLimit.LimitName = aName;
            lLimit.IdLimitCurrency = 2;
            // New, New_EUR and Change all get aNew, so the whole amount counts as a change and
            // needs no conversion.
            lLimit.New = lLimit.New_EUR = lLimit.Change = aNew;
            aProduct = aProduct ?? OVERDRAFT;
            // The array order is RCCG product, product type, limit tree, product, as in the
            // catalogue arrays above.
            lLimit.IdProductRCCG = aProduct[0];
            lLimit.IdProductType = aProduct[1];
            lLimit.IdLimitTree = aProduct[2];
            lLimit.IdProduct = aProduct[3];
            // Zero or less leaves the limit's forbearance flag as the constructor set it.
            if (aIdForbearance > 0)
                lLimit.IdForbearance = aIdForbearance;
            if (aIdOportunity != null)
                lLimit.IdOportunity = aIdOportunity;
            // The limit belongs only to aIdPartner, given as a one-column table of partner ids.
            DataTable lPartners = new DataTable();
            lPartners.Columns.Add("IDPARTNER", typeof(long));
            lPartners.Rows.Add(aIdPartner);
            lLimit.Partners = lPartners;
            // One empty table is passed for the first three arguments of Save.
            DataTable lNone = new DataTable();
            long lId = lLimit.Save(lNone, lNone, lNone, isrLimit.GetDrawingProducts(Db, 0, "CZ"), isrLimit.GetDrawingPartnerRels(Db, 0), null, false, USER, "cap", DateTime.Now);
            // The limit is reloaded by its saved id, so the tests see the stored values such as
            // LimitUID and ApplicationID.
            return new isrLimit(Db, WfDb, lId, "CZ");
        }

        private DataRow Arl(long aIdDoc, string aSection)
        {
            // Rows[0] throws when the document has no ARL row for that section.
            return Db.GetDataTable("SELECT * FROM ID_ARL WHERE IDDOCUMENT = @P0 AND SECTION = @P1", Pars(aIdDoc, aSection)).Rows[0];
        }

        private cz.belletix.db.ParameterCollection Pars(params object[] aValues)
        {
            // The values are named P0, P1 and so on in order, matching the @P0, @P1 placeholders
            // in the SQL.
            cz.belletix.db.ParameterCollection lPars = new cz.belletix.db.ParameterCollection(Db);
            for (int i = 0; i < aValues.Length; i++)
                lPars.Add("P" + i, aValues[i]);
            return lPars;
        }

        private long Count(string aSql, params object[] aValues)
        {
            // Returns any single long value, so besides counts it fetches ids, such as the heat
            // map item, the current cap or an old answer.
            return Db.GetLongResult(aSql, Pars(aValues));
        }

        [Fact]
        public void TheCapAdminVersionsACapAndListsItUnderItsRating()
        {
            long lRating = Rating.GetRatingByCode(Db, RatingSegment.Default, "1").Id;
            // Single requires exactly one row for the rating in the admin list.
            Func<DataRow> lListed = () => isrCap.Admin_GetList(Db).Select("IDRATINGWORLD = " + lRating).Single();
            // An IDCAP of -1 marks a rating that has no cap yet.
            Assert.Equal(-1L, Convert.ToInt64(lListed()["IDCAP"]));

            // An id of -1 makes a new cap, and the null last value is stored as an empty RZB_INHI,
            // as read back below.
            isrCap.Admin_SaveDetail(Db, -1, lRating, 25, 10, 50, null, "admin");
            long lIdCap = Convert.ToInt64(lListed()["IDCAP"]);
            // Saving over an existing cap versions it: the list then shows a new id, the old id
            // still holds 25 and the null, and only one row of the rating is valid today.
            isrCap.Admin_SaveDetail(Db, lIdCap, lRating, 30, 12, 50, 20, "admin");

            DataRow lNow = lListed();
            Assert.NotEqual(lIdCap, Convert.ToInt64(lNow["IDCAP"]));
            // The four values map in order to RBCZ_LOMO, RBCZ_INHI, RZB_LOMO and RZB_INHI.
            Assert.Equal(new object[] { 30m, 12m, 50m, 20m }, new[] { "RBCZ_LOMO", "RBCZ_INHI", "RZB_LOMO", "RZB_INHI" }.Select(c => (object)Convert.ToDecimal(lNow[c])));
            DataRow lOld = isrCap.Admin_GetDetail(Db, lIdCap);
            Assert.Equal(25m, Convert.ToDecimal(lOld["RBCZ_LOMO"]));
            Assert.Equal(DBNull.Value, lOld["RZB_INHI"]);
            Assert.Equal(1L, Count("SELECT COUNT(1) FROM ID_CAP WHERE IDRATING = @P0 AND SYSDATE BETWEEN VALIDFROM AND VALIDTO", lRating));
        }

        [Fact]
        public void TheArlCountTakesCollateralsGuaranteesAndHalfTheContingenciesFromTheLimitsAndChecksTheCap()
        {
            long lPartner = Partner("Alfa a.s."), lRating = Rating.GetRatingByCode(Db, RatingSegment.Default, "2").Id, lIdAp;
            long lFolder = Folder(out lIdAp, lPartner), lIdDoc = Doc(lFolder, "C_OLI/001");
            // The partner's review gets rating "2", so the cap saved for that rating applies to
            // the folder.
            isrNextReviewDoc.SaveClientReview(Db, Doc(lFolder, "C_NRD/001"), lPartner, null, lRating, null, null, null, null, null, null, null, null, null, null, USER, "cap", false);
            isrApprovalAttributeDoc lAttributes = new isrApprovalAttributeDoc(Db, Doc(lFolder, "C_APPATR/001"));
            // Count fetches the id of the heat map item named INHI, so the INHI columns of the cap
            // are used.
            lAttributes.IndustryHeatMap = Count("SELECT L.IDLIST FROM RM_LIST L JOIN RM_LISTGROUP G ON G.IDLISTGROUP = L.IDLISTGROUP WHERE G.CODE = 'C_AA_HEATMAP' AND L.NAME = 'INHI'");
            lAttributes.Save(USER, "cap");
            // Cap of 9, 2, 9, 3; with the INHI heat map the RBCZ side takes 2 and the group side
            // takes 3.
            isrCap.Admin_SaveDetail(Db, -1, lRating, 9, 2, 9, 3, "admin");

            long lIdA = Limit(lFolder, lPartner, "Kontokorent", 2000000).ID;
            Limit(lFolder, lPartner, "Záruky", 800000, GUARANTEE);
            // The FX forward's ARL coefficient is 0.
            Limit(lFolder, lPartner, "Derivát", 500000, FX_FORWARD);
            // A frame counts per sublimit: the partners' amounts booked on it, else the sublimit's own amount.
            isrLimit lFrame = Limit(lFolder, lPartner, "Rámec", 5000000, FRAME);
            // Two sublimits of 700,000 each on the frame.
            long lSubA = NewId(), lSubB = NewId();
            foreach (long lSub in new[] { lSubA, lSubB })
                Sql("INSERT INTO ID_CORPSUBLIMIT (IDCORPSUBLIMIT, IDDOCUMENTITEM, IDSUBLIMITPRODUCT, NAME, IDCURRENCY, NEW, ORDERNUM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, 2, 700000, 1, @P4, @P5)",
                    lSub, lFrame.ID, 91051, lSub == lSubA ? "Sub A" : "Sub B", sFrom, sTo);
            // Only Sub A has a partner amount booked on it, 5,000,000 in CZK, so Sub A counts that
            // amount and Sub B counts its own 700,000.
            Sql("INSERT INTO ID_CORPLIMITCOLLPARTNERREL (IDCORPLIMITCOLLPARTNERREL, IDDOCUMENTITEM, IDCORPSUBLIMIT, IDPARTNER, VALUE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, 5000000, @P4, @P5)", NewId(), lFrame.ID, lSubA, lPartner, sFrom, sTo);
            long lBuilding = NewId(), lGuarantee = NewId();
            // The building is worth 40,000,000 and the guarantee 12,500,000, both in CZK and both
            // on the limit document.
            Sql("INSERT INTO ID_CORPLIMITCOLLATERAL (IDCORPLIMITCOLLATERAL, IDDOCUMENT, IDCOLLATERALTYPE, NAME, VALUE, ITEMORDER, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 85072, 'Budova', 40000000, 1, @P2, @P3)", lBuilding, lIdDoc, sFrom, sTo);
            Sql("INSERT INTO ID_CORPLIMITCOLLATERAL (IDCORPLIMITCOLLATERAL, IDDOCUMENT, IDCOLLATERALTYPE, NAME, VALUE, ITEMORDER, VALIDFROM, VALIDTO) VALUES (@P0, @P1, 85071, 'Ručení', 12500000, 2, @P2, @P3)", lGuarantee, lIdDoc, sFrom, sTo);
            // Both collaterals are tied to the overdraft limit.
            foreach (long lColl in new[] { lBuilding, lGuarantee })
                Sql("INSERT INTO ID_CORPLIMITCOLLATERALREL (IDCORPLIMITCOLLATERALREL, IDCORPLIMITCOLLATERAL, IDDOCUMENTITEM, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, @P4)", NewId(), lColl, lIdA, sFrom, sTo);
            // The partner's share of the building is 25,000,000, and this share, not the
            // building's full value, is what the count subtracts.
            Sql("INSERT INTO ID_CORPLIMITCOLLPARTNERREL (IDCORPLIMITCOLLPARTNERREL, IDCORPLIMITCOLLATERAL, IDDOCUMENTITEM, IDPARTNER, VALUE, VALIDFROM, VALIDTO) VALUES (@P0, @P1, @P2, @P3, 25000000, @P4, @P5)", NewId(), lBuilding, lIdA, lPartner, sFrom, sTo);

            // The overview's first look creates the two sections with the cap of the worst rating and the INHI heat map.
            bool lMissing;
            // Passing true lets the call create the sections it lacks; lMissing is not checked
            // here.
            DataTable lArl = isrCap.GetARLLimits(Db, lIdDoc, lFolder, lIdAp, true, "cap", out lMissing);
            Assert.Equal(new[] { "RBCZ", "RZBgroup" }, lArl.Rows.Cast<DataRow>().Select(r => r["SECTION"].ToString()));
            // The cap values are scaled by a million: INHI 2 gives 2,000,000 for RBCZ and INHI 3
            // gives 3,000,000 for the group.
            Assert.Equal(new[] { 2000000m, 3000000m }, lArl.Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r["CREDITPOLICY"])));
            Assert.False(isrCap.IsCreditPolicyEmpty(Db, lIdDoc, lFolder, lIdAp, "cap"));

            isrCap.CountRbczArl(Db, lIdDoc, "cap", false);
            DataRow lRbcz = Arl(lIdDoc, "RBCZ");
            // Converts a CZK amount to EUR at today's rate, the same conversion the count applies
            // to the CZK values above.
            Func<decimal, decimal> lEur = czk => CurrencyRate.GetCZKInEUR(Db, czk, DateTime.Now);
            // The frame's own 5,000,000 is not summed; only its sublimits are, and the derivative
            // adds nothing.
            decimal lLimits = 2000000m + 800000m + lEur(5000000m) + 700000m;
            // The count subtracts the building's partner share, the guarantee's full value and
            // 400,000, which is half of the 800,000 guarantee limit.
            decimal lExpected = lLimits - lEur(25000000m) - lEur(12500000m) - 400000m;
            Assert.Equal(lExpected, Convert.ToDecimal(lRbcz["NEWARL_AUT"]));
            // The log went in segments of the host's DbSegmentLength (200) and reads whole.
            string lLog = lRbcz["ARL_LOG"].ToString();
            // Longer than 600 means the log spans more than three 200-character segments.
            Assert.True(lLog.Length > 600);
            Assert.Contains("idSublimit:" + lSubA + " [Rámec Sub A] value:" + lEur(5000000m) + " ", lLog);
            Assert.Contains("idSublimit:" + lSubB + " [Rámec Sub B] value:700000 ", lLog);
            Assert.Contains("suma limitů: " + lLimits + "\n", lLog);
            Assert.EndsWith("= " + lExpected, lLog);
            // A limit with a zero coefficient leaves no line in the log.
            Assert.DoesNotContain("Derivát", lLog);
            Assert.False(isrCap.IsArlOverflow(Db, lIdDoc, lFolder, lIdAp, "cap"));

            // On the group side only a manual ARL is held against the cap.
            DataRow lGroup = Arl(lIdDoc, "RZBgroup");
            // A manual ARL of 3,500,000 is above the group's 3,000,000 credit policy.
            isrCap.SaveARLLimits(Db, lGroup["IDARL"], lGroup["CREDITPOLICY"], null, null, null, 3500000m, "cap");
            Assert.True(isrCap.IsArlOverflow(Db, lIdDoc, lFolder, lIdAp, "cap"));
            // Clearing the manual ARL clears the group overflow again.
            isrCap.SaveARLLimits(Db, lGroup["IDARL"], lGroup["CREDITPOLICY"], null, null, null, null, "cap");
            Assert.False(isrCap.IsArlOverflow(Db, lIdDoc, lFolder, lIdAp, "cap"));

            // A lower cap reaches the folder through ActualizaCap.
            isrCap.Admin_SaveDetail(Db, Count("SELECT IDCAP FROM ID_CAP WHERE IDRATING = @P0 AND SYSDATE BETWEEN VALIDFROM AND VALIDTO", lRating), lRating, 9, 0, 9, 3, "admin");
            isrCap.ActualizaCap(Db, lFolder, lIdAp, "cap");
            // The folder's RBCZ credit policy becomes 0 × 1,000,000, so the ARL counted above now
            // overflows.
            Assert.Equal(0m, Convert.ToDecimal(Arl(lIdDoc, "RBCZ")["CREDITPOLICY"]));
            Assert.True(isrCap.IsArlOverflow(Db, lIdDoc, lFolder, lIdAp, "cap"));
        }

        [Fact]
        public void AForbearanceChecklistIsCreatedAnsweredBySuggestionAndKeepsTheHistoryOfAChangedAnswer()
        {
            long lAlfa = Partner("Alfa a.s."), lBeta = Partner("Beta s.r.o."), lIdAp;
            long lFolder = Folder(out lIdAp, lAlfa, lBeta);
            // Alfa's limit carries the FBR__RP flag and Beta's the FBR_N flag; Beta's review is
            // set to CRSTAT_PREWORK.
            Limit(lFolder, lAlfa, "Úvěr", 100, aIdForbearance: Item("FBR_YESNO", "FBR__RP"));
            Limit(lFolder, lBeta, "Kontokorent", 100, aIdForbearance: Item("FBR_YESNO", "FBR_N"));
            isrNextReviewDoc.SaveClientReview(Db, Doc(lFolder, "C_NRD/001"), lBeta, null, null, null, null, null, Item("C_NRD_CRS", "CRSTAT_PREWORK"), null, null, null, null, null, null, USER, "cap", false);

            long lIdList = isrForbearancelist.ForbearancelistInsert(Db, lFolder, lIdAp, "rm1");
            // A folder procedure gets one checklist; a second insert returns long.MinValue instead
            // of an id.
            Assert.Equal(long.MinValue, isrForbearancelist.ForbearancelistInsert(Db, lFolder, lIdAp, "rm1"));
            isrForbearancelist.ModifyForbearanceListPartnersAut(Db, lFolder, lIdAp, "rm1");
            var lPartners = isrForbearancelist.GetActivePartners(Db, lFolder, lIdAp);
            Assert.Equal(new[] { lAlfa, lBeta }, lPartners.Select(p => p.IdPartner).OrderBy(x => x));
            // Alfa joins through its flagged limit and Beta through its review state; both are
            // marked as added automatically.
            Assert.All(lPartners, p => Assert.Equal("AUT", p.Inserted));

            // The page shows the catalog's questions and fills each partner's answer with the suggestion.
            Forbearancelist lList = isrForbearancelist.GetForbearancelist(Db, lFolder, lIdAp);
            Assert.Equal(lIdList, lList.IdForbearancelist);
            Assert.Equal(new[] { "FBR_Q1", "FBR_Q2", "FBR_Q3" }, lList.ForbearancelistQuestion.Select(q => q.QuestionCode));
            foreach (ForbearancelistQuestion lQuestion in lList.ForbearancelistQuestion)
                foreach (ForbearancelistPartner lPartner in lPartners)
                {
                    // The suggestion depends on whether the question takes text, its AutAnswerFrom
                    // source and the partner's checklist row.
                    ForbearancelistAnswer lAnswer = isrForbearancelist.GetQuestionAutAnswer(Db, WfDb, lQuestion.IsTextInput == true, lQuestion.AutAnswerFrom, lPartner.IdPartner, lPartner.IdForbearancelistPartner, lFolder, lIdAp, "CZ");
                    if (lQuestion.IsTextInput == true)
                        lAnswer.AnswerText = "Zdůvodnění " + lPartner.IdPartner;
                    lQuestion.ForbearancelistAnswerList.Add(lAnswer);
                }
            // The last argument is 0, and the save reports success.
            Assert.True(isrForbearancelist.SaveForbearancelist(Db, "rm1", lList, lFolder, lIdAp, 0));

            lList = isrForbearancelist.GetForbearancelist(Db, lFolder, lIdAp);
            // Finds one answer by question code and partner, going through the partner's checklist
            // row id.
            Func<string, long, ForbearancelistAnswer> lAnswerOf = (q, p) => lList.ForbearancelistQuestion.Single(x => x.QuestionCode == q).ForbearancelistAnswerList
                .Single(a => a.IdForbearancelistPartner == lPartners.Single(x => x.IdPartner == p).IdForbearancelistPartner);
            Assert.All(lList.ForbearancelistQuestion, q => Assert.Equal(2, q.ForbearancelistAnswerList.Count));
            // Alfa, flagged FBR__RP, is suggested FBR_Q1_NO and FBR_Q2_RP; Beta, flagged FBR_N
            // with a PREWORK review, is suggested FBR_Q1_YES_PWO and FBR_Q2_NO.
            Assert.Equal(Item("FBR_PWO_WO", "FBR_Q1_NO"), lAnswerOf("FBR_Q1", lAlfa).Answer);
            Assert.Equal(Item("FBR_PWO_WO", "FBR_Q1_YES_PWO"), lAnswerOf("FBR_Q1", lBeta).Answer);
            Assert.Equal(Item("FBR_YESNORP", "FBR_Q2_RP"), lAnswerOf("FBR_Q2", lAlfa).Answer);
            Assert.Equal(Item("FBR_YESNORP", "FBR_Q2_NO"), lAnswerOf("FBR_Q2", lBeta).Answer);
            Assert.Equal("Zdůvodnění " + lBeta, lAnswerOf("FBR_Q3", lBeta).AnswerText);

            // A changed answer is saved by another user; the old one goes to the history.
            ForbearancelistAnswer lChanged = lAnswerOf("FBR_Q1", lAlfa);
            lChanged.Answer = Item("FBR_PWO_WO", "FBR_Q1_WO");
            isrForbearancelist.SaveForbearancelist(Db, "rm2", lList, lFolder, lIdAp, 0);
            lList = isrForbearancelist.GetForbearancelist(Db, lFolder, lIdAp);
            Assert.Equal(lChanged.Answer, lAnswerOf("FBR_Q1", lAlfa).Answer);
            // Count fetches the history row's answer id, which is the replaced FBR_Q1_NO, written
            // by rm2.
            Assert.Equal(Item("FBR_PWO_WO", "FBR_Q1_NO"),
                Count("SELECT ANSWER FROM ID_FORBEARANCELISTANSWHIST WHERE IDFORBEARANCELISTANSWER = @P0 AND CREATEDBY = 'rm2'", lChanged.IdForbearancelistAnswer));
            Assert.Equal("rm2", isrForbearancelist.GetLastUpdate(Db, lIdList).Rows[0]["EVENTBY"]);

            var lCatalog = isrForbearancelist.GetForbearancelistQuestions(Db, lFolder, false, DateTime.Now);
            Assert.Equal(lList.ForbearancelistQuestion.Select(q => q.IdForbearanceQuestion), lCatalog.Select(q => q.IdForbearanceQuestion));
            // The catalogue returns the same questions in the same order as the checklist, and
            // FBR_Q3 depends on FBR_Q2.
            Assert.Equal("FBR_Q2", lCatalog.Single(q => q.QuestionCode == "FBR_Q3").ConditionQuestionCode);
        }

        [Fact]
        public void ChecklistPartnersFollowTheirLimitsAndReviewsUnlessAUserRemovedThem()
        {
            long lAlfa = Partner("Alfa a.s."), lBeta = Partner("Beta s.r.o."), lIdAp;
            long lFolder = Folder(out lIdAp, lAlfa, lBeta), lNrd = Doc(lFolder, "C_NRD/001");
            Limit(lFolder, lAlfa, "Úvěr", 100, aIdForbearance: Item("FBR_YESNO", "FBR__RP"));
            Limit(lFolder, lAlfa, "Úvěr 2", 100, aIdForbearance: Item("FBR_YESNO", "FBR_Y"));
            Limit(lFolder, lBeta, "Kontokorent", 100, aIdForbearance: Item("FBR_YESNO", "FBR_N"));
            // Beta has an FBR_N limit and a good review, so it has no reason to join.
            isrNextReviewDoc.SaveClientReview(Db, lNrd, lBeta, null, null, null, null, null, Item("C_NRD_CRS", "CRSTAT_GOOD"), null, null, null, null, null, null, USER, "cap", false);
            long lIdList = isrForbearancelist.ForbearancelistInsert(Db, lFolder, lIdAp, "rm1");
            Func<long[]> lActive = () => isrForbearancelist.GetActivePartners(Db, lFolder, lIdAp).Select(p => p.IdPartner).OrderBy(x => x).ToArray();

            isrForbearancelist.ModifyForbearanceListPartnersAut(Db, lFolder, lIdAp, "rm1");
            Assert.Equal(new[] { lAlfa }, lActive());
            // A forbearance flag outweighs restructuring.
            ForbearancelistPartner lAlfaRow = isrForbearancelist.GetActivePartners(Db, lFolder, lIdAp).Single();
            // With one FBR__RP limit and one FBR_Y limit, the FORBEARANCE suggestion for Q2 is
            // FBR_Q2_YES, not FBR_Q2_RP.
            Assert.Equal(Item("FBR_YESNORP", "FBR_Q2_YES"),
                isrForbearancelist.GetQuestionAutAnswer(Db, WfDb, false, "FORBEARANCE", lAlfa, lAlfaRow.IdForbearancelistPartner, lFolder, lIdAp, "CZ").Answer);

            // A partner whose review leaves the good state joins.
            isrNextReviewDoc.SaveClientReview(Db, lNrd, lBeta, null, null, null, null, null, Item("C_NRD_CRS", "CRSTAT_PREWORK"), null, null, null, null, null, null, USER, "cap", false);
            isrForbearancelist.ModifyForbearanceListPartnersAut(Db, lFolder, lIdAp, "rm1", false);
            Assert.Equal(new[] { lAlfa, lBeta }.OrderBy(x => x), lActive());
            // A partner that joins after a review change is marked as added from EVENT.
            Assert.Equal("EVENT", Db.GetResult("SELECT AUTINSERTEDFROM FROM ID_FORBEARANCELISTPARTNER WHERE IDFORBEARANCELIST = @P0 AND IDPARTNER = @P1", Pars(lIdList, lBeta)));

            // A removal closes rows older than a second. Back in the good state with no forbearance, a
            // partner leaves; one removed by hand stays out of the automatic additions until a user adds it.
            System.Threading.Thread.Sleep(1100);
            isrForbearancelist.RemoveForbearancePartner(Db, lIdList, lAlfa, "MAN", "rm2");
            isrNextReviewDoc.SaveClientReview(Db, lNrd, lBeta, null, null, null, null, null, Item("C_NRD_CRS", "CRSTAT_GOOD"), null, null, null, null, null, null, USER, "cap", false);
            isrForbearancelist.ModifyForbearanceListPartnersAut(Db, lFolder, lIdAp, "rm1", false);
            // Beta leaves because its review is good and its limit is FBR_N; Alfa stays out
            // although its limits are flagged, because rm2 removed it by hand.
            Assert.Empty(lActive());
            Assert.Equal("P", isrForbearancelist.GetLastUpdate(Db, lIdList).Rows[0]["SRC"]);
            // Adding Alfa by hand brings it back, and it then counts as a manual partner, so no
            // automatic partner remains.
            isrForbearancelist.InsertForbearancePartner(Db, lIdList, lAlfa, "MAN", null, "rm2");
            Assert.Equal(new[] { lAlfa }, lActive());
            Assert.Equal(0, isrForbearancelist.GetAutPartnerCnt(Db, lIdList));
        }

        [Fact]
        public void CrmOpportunitiesAreOfferedUntilALimitTakesThemAndTheLimitIsUploadedToCrmOpenThenWon()
        {
            // The overdraft is the shipped CRM product category CORP_OVD.
            long lIdSiebel = NewId(), lPartner = Partner("Alfa a.s.", lIdSiebel), lProduct = OVERDRAFT[3], lIdAp;
            string lProdCatNum = "CORP_OVD";
            // Opportunities A and B are in the overdraft's category; C is in another category and
            // must not be offered.
            foreach (string lOp in new[] { "A", "B" })
                Sql("INSERT INTO CRM_OPPORTUNITY (IDOPPORTUNITY, NAME, PARTYID, PRODCATNUM) VALUES (@P0, @P1, @P2, @P3)", lOp + lIdSiebel, "Příležitost " + lOp, lIdSiebel, lProdCatNum);
            Sql("INSERT INTO CRM_OPPORTUNITY (IDOPPORTUNITY, NAME, PARTYID, PRODCATNUM) VALUES (@P0, 'Jiný produkt', @P1, 'PC-OTHER')", "C" + lIdSiebel, lIdSiebel);
            // The user's auth name is stored with its domain part; the upload below reports the
            // worker as CZA88001, the name after the backslash in upper case.
            Sql("INSERT IGNORE INTO WS_USER (WSID, AUTHNAME) VALUES (88001, 'RBCZ\\cza88001')");
            Sql("INSERT IGNORE INTO RM_USERWSID (IDUSER, WSID, VALIDFROM, VALIDTO) VALUES (@P0, 88001, @P1, @P2)", USER, sFrom, sTo);
            DataTable lPartners = new DataTable();
            lPartners.Columns.Add("IDPARTNER", typeof(long));
            lPartners.Columns.Add("PARTNERNAME");
            lPartners.Columns.Add("PARTNERIDENT");
            lPartners.Rows.Add(lPartner, "Alfa a.s.", "12345678");
            // Each offer is formatted as id, category and partner name, so a single comparison
            // checks all three.
            Func<string[]> lOffered = () => oCRM.GetOportunities(Db, lPartners, null, null, null, lProduct, "cap").Select(o => o.Id + " " + o.ProdCatNum + " " + o.PartnerName).ToArray();
            Assert.Equal(new[] { "A" + lIdSiebel + " " + lProdCatNum + " Alfa a.s.", "B" + lIdSiebel + " " + lProdCatNum + " Alfa a.s." }, lOffered());

            long lFolder = Folder(out lIdAp, lPartner);
            isrLimit lLimit = Limit(lFolder, lPartner, "Kontokorentní úvěr na financování provozu", 1000000, aIdOportunity: "A" + lIdSiebel);
            // Once the limit takes opportunity A, only B is still offered.
            Assert.Equal(new[] { "B" + lIdSiebel + " " + lProdCatNum + " Alfa a.s." }, lOffered());

            // The upload is queued for the ESS processor, which hands its parameters to UploadApplication.
            oCRM.CallUploadApplication(Db, lLimit, "Schválení", "Open", USER, "cap");
            // The call also sets the limit's LastCrmStatus to the status it was given.
            Assert.Equal("Open", lLimit.LastCrmStatus);
            // The newest queued upload whose parameters contain this limit's UID as IntegrationID.
            Func<string> lQueued = () => Db.GetResult("SELECT PARAMS FROM ESS_ASYNCREQUEST WHERE OPERATIONCODE = 'ESS.UploadApplication' AND PARAMS LIKE @P0 ORDER BY IDREQUEST DESC",
                Pars("%<IntegrationID>" + lLimit.LimitUID + "</IntegrationID>%"));
            string lError;
            // Processing the queued parameters writes the application row, and the error text is
            // shown if it fails.
            Assert.True(oCRM.UploadApplication(Db, lQueued(), out lError), lError);
            DataRow lApp = Db.GetDataTable("SELECT * FROM CRM_APPLICATION WHERE INTEGRATIONID = @P0", Pars(lLimit.LimitUID.ToString())).Rows[0];
            // EXTERNALNUMBER is the limit name cut to 30 characters, and the amount is the limit's
            // 1,000,000.
            Assert.Equal(new object[] { lIdSiebel.ToString(), lProdCatNum, "A" + lIdSiebel, "Kontokorentní úvěr na financov", "CZA88001", "Schválení", "Open", 1000000m },
                new[] { "PARTYID", "PRODCATNUM", "PARENTOPPORTUNITY", "EXTERNALNUMBER", "UPDATEDBYWORKER", "EXTERNALSTATUS", "OPPORTUNITYSTATUS", "APPLICATIONAMOUNT" }.Select(c => lApp[c] is string ? lApp[c] : (object)Convert.ToDecimal(lApp[c])));
            // The application id is written back to the limit.
            Assert.Equal(lApp["IDAPPLICATION"], new isrLimit(Db, WfDb, lLimit.ID, "CZ").ApplicationID);

            // Once the procedure is approved, the limit is reported won, once.
            Sql("UPDATE RM_APPROVALPROCEDURE SET DATEAPPROVAL = SYSDATE, LASTSTEPNAME = 'Úvěrový výbor' WHERE IDAPPROVALPROCEDURE = @P0", lIdAp);
            oCRM.CallUploadApplicationWin(Db, lLimit.LimitUID, lLimit.ID, USER, "cap");
            Assert.True(oCRM.UploadApplication(Db, lQueued(), out lError), lError);
            // The won status is sent together with the approval's last step name as the external
            // status.
            Assert.Equal("Win Úvěrový výbor", Db.GetResult("SELECT OPPORTUNITYSTATUS || ' ' || EXTERNALSTATUS FROM CRM_APPLICATION WHERE IDAPPLICATION = @P0", Pars(lApp["IDAPPLICATION"])));
            long lRequests = Count("SELECT COUNT(1) FROM ESS_ASYNCREQUEST WHERE PARAMS LIKE @P0", "%<IntegrationID>" + lLimit.LimitUID + "</IntegrationID>%");
            oCRM.CallUploadApplicationWin(Db, lLimit.LimitUID, lLimit.ID, USER, "cap");
            // The two requests are the open upload and the win; a second win call queues nothing
            // more.
            Assert.Equal(2, lRequests);
            Assert.Equal(lRequests, Count("SELECT COUNT(1) FROM ESS_ASYNCREQUEST WHERE PARAMS LIKE @P0", "%<IntegrationID>" + lLimit.LimitUID + "</IntegrationID>%"));
        }

        [Fact]
        public void CrmCallsNeedTheSiebelPartyAndTheProductCategoryAndTheAccountPlanGivesItsLatestYear()
        {
            // A product no CRM category maps.
            long lPartner = Partner("Bez Siebelu s.r.o."), lProduct = NewId(), lIdAp;
            DataTable lPartners = new DataTable();
            lPartners.Columns.Add("IDPARTNER", typeof(long));
            lPartners.Rows.Add(lPartner);
            Assert.Empty(oCRM.GetOportunities(Db, lPartners, null, null, null, lProduct, "cap"));
            // The missing category is logged once under GetOportunities_Error, and no opportunity
            // is returned.
            Assert.Equal(1, Count("SELECT COUNT(1) FROM ID_LOG WHERE PAGE = 'GetOportunities_Error' AND LOGEDBY = 'oCRM' AND LOG = @P0", "ProdCatNum not found. IdProduct: " + lProduct));

            isrLimit lLimit = Limit(Folder(out lIdAp, lPartner), lPartner, "Úvěr", 100);
            // Without a Siebel party the upload throws before anything is queued.
            Exception lThrown = Assert.Throws<Exception>(() => oCRM.CallUploadApplication(Db, lLimit, "Schválení", "Open", USER, "cap"));
            Assert.Contains("nebylo v SD nalezeno", lThrown.Message);
            Assert.Equal(0, Count("SELECT COUNT(1) FROM ESS_ASYNCREQUEST WHERE PARAMS LIKE @P0", "%<IntegrationID>" + lLimit.LimitUID + "</IntegrationID>%"));

            long lParty = NewId();
            // Two plan years for the same party; only the later year, 2026, is read.
            Sql("INSERT INTO CRM_ACCOUNTPLAN (PARTYID, RBYEAR, ACTUALRORWA, RBCZCREDITVOLUME, ACTUALROSCC, TOTALCREDITVOLUME) VALUES (@P0, 2025, 1.5, '9000000', '3', 700)", lParty);
            Sql("INSERT INTO CRM_ACCOUNTPLAN (PARTYID, RBYEAR, ACTUALRORWA, RBCZCREDITVOLUME, ACTUALROSCC, TOTALCREDITVOLUME) VALUES (@P0, 2026, NULL, '2500000', 'n/a', 900)", lParty);
            RB.Isor.Integration.Common.ClientPotential lPotential = oCRMAccountPlan.GetDetailedList(lParty);
            // From the 2026 row, NULL and 'n/a' read as 0, the text '2500000' becomes 2500
            // (divided by 1,000) and 900 stays 900.
            Assert.Equal(new[] { 0m, 2500m, 0m, 900m }, new[] { lPotential.ActualRORWA, lPotential.RBCZCreditVolume, lPotential.ActualROSCC, lPotential.TotalCreditVolume });
        }
    }
}
