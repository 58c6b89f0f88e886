// Stand-in for the web application's collateral-sheet data layer (RM.CollEvidSheetsDb,
// RM.CollEvidLimitsDb, RM.CollateralDb). A collateral-sheet folder (COLLATERALFILE) holds a
// collateral document (PAEC/001), a limit document (PAEC/002) and a sheet document (PAEC/003).
// Their items are RM_DOCUMENTITEM rows with an RM_DOCUMENTITEMEX row: a limit item names the ESS
// limit item and sublimit it was taken from with the amounts taken over, a collateral item carries
// the collateral's data; the sheet document's RM_DOCUMENTEX row carries the result. RM_LIMITCOLLATERALREL relates
// collateral items to limit items.
using System;
using System.Collections.Generic;
using System.Data;
using cz.belletix.isor.Frame;
using Oracle.DataAccess.Client;
using RB.Isor.Common.Lists;

namespace RM
{
    public static class CollEvidSheetsDb
    {
        /// <summary>The ESS limits of the ESS limit document that the partner is a borrower of
        /// (ID_CORPLIMITPARTNERREL type 1): a limit with valid sublimits by one row per sublimit,
        /// any other limit by one row. CURRVALUE is the amount in the row's currency (a limit's
        /// NEWCZK value, as src reads it for the limit's own currency; a sublimit's NEW), VALUECZK
        /// and VALUEEUR the amount converted at today's rates (RB.Isor.Common.Lists.CurrencyRate).</summary>
        public static DataTable GetEssCorpLimitsByDocument(OracleConnection aConnection, int aIdDocument, int aIdPartner)
        {
            const string lItems = "WHERE DI.IDDOCUMENT = :IDDOC AND NVL(DI.IDDOCUMENTITEMSTATETYPE, 0) <> " +
                "  (SELECT IDDOCUMENTITEMSTATETYPE FROM RM_DOCUMENTITEMSTATETYPE WHERE CODE = 'CANCELED') ";
            const string lBorrower = "SELECT 1 FROM ID_CORPLIMITPARTNERREL R WHERE R.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND R.IDPARTNER = :IDP " +
                "  AND R.IDCORPLIMITPARTNERRELTYPE = 1 AND :NOW BETWEEN R.VALIDFROM AND R.VALIDTO ";
            string lSql = "SELECT * FROM (" +
                "SELECT DI.IDDOCUMENTITEM, NULL IDCORPSUBLIMIT, DI.ORDERNUM ITEMORDER, 0 SUBORDER, P.NAME PRODUCT, NULL SUBLIMITNAME, CP.IDPRODUCT, " +
                "  CP.IDLIMITCURRENCY IDCURRENCY, C.CODE CURRENCY, NCZK.NUMERICVALUE CURRVALUE " +
                "FROM RM_DOCUMENTITEM DI JOIN ID_CORPLIMITPROPERTY CP ON (CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) " +
                "LEFT JOIN RM_LIST P ON (P.IDLIST = CP.IDPRODUCT) LEFT JOIN RM_CURRENCY C ON (C.IDCURRENCY = CP.IDLIMITCURRENCY) " +
                "LEFT JOIN ID_VALUE NCZK ON (NCZK.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND :NOW BETWEEN NCZK.VALIDFROM AND NCZK.VALIDTO " +
                "  AND NCZK.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWCZK')) " +
                lItems + "AND EXISTS (" + lBorrower + ") " +
                "AND NOT EXISTS (SELECT 1 FROM ID_CORPSUBLIMIT S0 WHERE S0.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND :NOW BETWEEN S0.VALIDFROM AND S0.VALIDTO) " +
                "UNION ALL " +
                "SELECT DI.IDDOCUMENTITEM, S.IDCORPSUBLIMIT, DI.ORDERNUM, NVL(S.ORDERNUM, 0) + 1, P.NAME, SP.NAME, CP.IDPRODUCT, S.IDCURRENCY, SC.CODE, S.NEW " +
                "FROM RM_DOCUMENTITEM DI JOIN ID_CORPLIMITPROPERTY CP ON (CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) " +
                "JOIN ID_CORPSUBLIMIT S ON (S.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND :NOW BETWEEN S.VALIDFROM AND S.VALIDTO) " +
                "LEFT JOIN RM_LIST P ON (P.IDLIST = CP.IDPRODUCT) LEFT JOIN RM_LIST SP ON (SP.IDLIST = S.IDSUBLIMITPRODUCT) " +
                "LEFT JOIN RM_CURRENCY SC ON (SC.IDCURRENCY = S.IDCURRENCY) " +
                lItems + "AND EXISTS (" + lBorrower + "AND (R.IDCORPSUBLIMIT IS NULL OR R.IDCORPSUBLIMIT = S.IDCORPSUBLIMIT))" +
                ") X ORDER BY ITEMORDER, IDDOCUMENTITEM, SUBORDER";
            DateTime lNow = DateTime.Now;
            DataTable lTable = RmSql.Table(aConnection, lSql, "NOW", lNow, "IDDOC", aIdDocument, "IDP", aIdPartner);
            lTable.Columns.Add("VALUECZK", typeof(decimal));
            lTable.Columns.Add("VALUEEUR", typeof(decimal));
            foreach (DataRow lRow in lTable.Rows)
            {
                if (lRow["CURRVALUE"] == DBNull.Value || lRow["IDCURRENCY"] == DBNull.Value)
                    continue;
                decimal lAmount = Convert.ToDecimal(lRow["CURRVALUE"]);
                long lIdCurrency = Convert.ToInt64(lRow["IDCURRENCY"]);
                lRow["VALUECZK"] = CurrencyRate.GetAmountInCZK(Db.GetConnectionDB(), lAmount, lIdCurrency, lNow);
                lRow["VALUEEUR"] = CurrencyRate.GetAmountInEUR(Db.GetConnectionDB(), lAmount, lIdCurrency, lNow);
            }
            return lTable;
        }

        /// <summary>Takes the ESS limits over into the limit document as its items; returns for
        /// each the ESS limit item (IdDocumentItem), the new item (IdDocumentItemLimit) and the
        /// sublimit (IdCorpSublimit, empty for a whole limit).</summary>
        public static DataTable CreateLimitsFromsEss(OracleConnection aConnection, DataTable aEssCorpLimits, int aIdDocumentLimits)
        {
            DataTable lResult = new DataTable();
            lResult.Columns.Add("IdDocumentItem", typeof(long));
            lResult.Columns.Add("IdDocumentItemLimit", typeof(long));
            lResult.Columns.Add("IdCorpSublimit", typeof(long));
            foreach (DataRow lRow in aEssCorpLimits.Rows)
            {
                string lName = lRow["PRODUCT"].ToString();
                if (lRow["SUBLIMITNAME"] != DBNull.Value)
                    lName += " - " + lRow["SUBLIMITNAME"];
                long lIdItem = NewItem(aConnection, aIdDocumentLimits, lName, "IDESSCORPLIMIT", lRow["IDDOCUMENTITEM"], "IDCORPSUBLIMIT", lRow["IDCORPSUBLIMIT"],
                    "PRODUCT", lRow["PRODUCT"], "SUBLIMITNAME", lRow["SUBLIMITNAME"], "CURRENCY", lRow["CURRENCY"],
                    "VALUECZK", lRow["VALUECZK"], "VALUEEUR", lRow["VALUEEUR"], "CURRVALUE", lRow["CURRVALUE"]);
                lResult.Rows.Add(lRow["IDDOCUMENTITEM"], lIdItem, lRow["IDCORPSUBLIMIT"]);
            }
            return lResult;
        }

        /// <summary>Takes the ESS collaterals over into the collateral document as its items
        /// (the columns IDCORPLIMITCOLLATERAL, NAME, IDCOLLATERALTYPE, VALUE, DISCOUNT,
        /// IDZAJISTENI and KODZAJISTENI that the rows have); an item without a name is named after
        /// its collateral type in the language. Returns IdDocumentItem and IdCorpLimitCollateral of
        /// each.</summary>
        public static DataTable CreateCollateralsFromESS(OracleConnection aConnection, DataRow[] aCollaterals, int aIdDocumentCollaterals, string aLanguage)
        {
            DataTable lResult = new DataTable();
            lResult.Columns.Add("IdDocumentItem", typeof(long));
            lResult.Columns.Add("IdCorpLimitCollateral", typeof(long));
            foreach (DataRow lRow in aCollaterals)
            {
                object lIdType = Column(lRow, "IDCOLLATERALTYPE");
                object lName = Column(lRow, "NAME");
                if (lName == null && lIdType != null)
                    lName = RmSql.Scalar(aConnection, "SELECT " + (aLanguage == "ENG" ? "NAMEENG" : "NAME") + " FROM RM_LIST WHERE IDLIST = :ID", "ID", lIdType);
                long lIdItem = NewItem(aConnection, aIdDocumentCollaterals, Convert.ToString(lName), "IDCORPLIMITCOLLATERAL", Column(lRow, "IDCORPLIMITCOLLATERAL"),
                    "IDCOLLATERALTYPE", lIdType, "COLLVALUE", Column(lRow, "VALUE"), "COLLDISCOUNT", Column(lRow, "DISCOUNT"),
                    "IDZAJISTENI", Column(lRow, "IDZAJISTENI"), "KODZAJISTENI", Column(lRow, "KODZAJISTENI"));
                lResult.Rows.Add(lIdItem, Column(lRow, "IDCORPLIMITCOLLATERAL") ?? DBNull.Value);
            }
            return lResult;
        }

        private static object Column(DataRow aRow, string aName)
        {
            return aRow.Table.Columns.Contains(aName) && aRow[aName] != DBNull.Value ? aRow[aName] : null;
        }

        /// <summary>A new item at the end of the document with its extension row.</summary>
        internal static long NewItem(OracleConnection aConnection, long aIdDocument, string aName, params object[] aExColumns)
        {
            DateTime lNow = DateTime.Now;
            long lIdItem = RmSql.NextVal(aConnection, "RM_DOCUMENTITEM_SEQ");
            RmSql.Execute(aConnection, "INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENT, IDDOCUMENTITEMSTATETYPE, NAME, ORDERNUM, ISSUED, IDUSERCREATEDBY, CREATEDBY, CREATEDAT) " +
                "VALUES (:ID, :IDDOC, (SELECT IDDOCUMENTITEMSTATETYPE FROM RM_DOCUMENTITEMSTATETYPE WHERE CODE = 'INPROCESS'), :NAME, " +
                "(SELECT NVL(MAX(ORDERNUM), 0) + 1 FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = :IDDOC), :NOW, :IDUSER, :U, :NOW)",
                "ID", lIdItem, "IDDOC", aIdDocument, "NAME", aName, "NOW", lNow, "IDUSER", RmSql.CurrentIdUser(), "U", RmSql.CurrentUser());
            List<string> lColumns = new List<string> { "IDDOCUMENTITEM" };
            List<string> lBinds = new List<string> { ":ID" };
            List<object> lValues = new List<object> { "ID", lIdItem };
            for (int i = 0; i + 1 < aExColumns.Length; i += 2)
            {
                lColumns.Add((string)aExColumns[i]);
                lBinds.Add(":" + aExColumns[i]);
                lValues.Add(aExColumns[i]);
                lValues.Add(aExColumns[i + 1] == DBNull.Value ? null : aExColumns[i + 1]);
            }
            RmSql.Execute(aConnection, "INSERT INTO RM_DOCUMENTITEMEX (" + string.Join(", ", lColumns) + ") VALUES (" + string.Join(", ", lBinds) + ")", lValues.ToArray());
            return lIdItem;
        }

        /// <summary>The folder's valid document of the type, for the folder of the document.</summary>
        private static int SiblingDocument(OracleConnection aConnection, int aIdDocument, string aTypeCode)
        {
            object lId = RmSql.Scalar(aConnection, "SELECT RM_Folder_pkg.GetFolderValidIdDocByTypeCode(IDFOLDER, :CODE) FROM RM_DOCINFOLDER " +
                "WHERE IDDOCUMENT = :ID ORDER BY VALIDTO DESC", "CODE", aTypeCode, "ID", aIdDocument);
            return lId == null ? 0 : Convert.ToInt32(lId);
        }

        /// <summary>The collateral document (PAEC/001) of the folder of any of its documents.</summary>
        public static int GetIdDocumentCollaterals(OracleConnection aConnection, int aIdDocument)
        {
            return SiblingDocument(aConnection, aIdDocument, "PAEC/001");
        }

        /// <summary>The limit document (PAEC/002) of the folder of any of its documents.</summary>
        public static int GetIdDocumentLimits(OracleConnection aConnection, int aIdDocument)
        {
            return SiblingDocument(aConnection, aIdDocument, "PAEC/002");
        }

        /// <summary>The sheet document (PAEC/003) of the folder of any of its documents.</summary>
        public static int GetIdDocumentSheet(OracleConnection aConnection, int aIdDocument)
        {
            return SiblingDocument(aConnection, aIdDocument, "PAEC/003");
        }

        /// <summary>Removes every relation between the items of the two documents.</summary>
        public static void DeleteAllLimitCollateralRels(OracleConnection aConnection, int aIdDocumentLimits, int aIdDocumentCollaterals)
        {
            RmSql.Execute(aConnection, "DELETE FROM RM_LIMITCOLLATERALREL " +
                "WHERE IDDOCUMENTITEMLIMIT IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = :IDL) " +
                "AND IDDOCUMENTITEMCOLL IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = :IDC)",
                "IDL", aIdDocumentLimits, "IDC", aIdDocumentCollaterals);
        }

        /// <summary>Relates the collateral item to the limit item (aRelated) or removes the
        /// relation.</summary>
        public static void SaveLimitCollateralRel(OracleConnection aConnection, int aIdLimitItem, int aIdCollateralItem, bool aRelated)
        {
            if (!aRelated)
                RmSql.Execute(aConnection, "DELETE FROM RM_LIMITCOLLATERALREL WHERE IDDOCUMENTITEMLIMIT = :IDL AND IDDOCUMENTITEMCOLL = :IDC",
                    "IDL", aIdLimitItem, "IDC", aIdCollateralItem);
            else if (!GetLimitCollateralRel(aConnection, aIdLimitItem, aIdCollateralItem))
                RmSql.Execute(aConnection, "INSERT INTO RM_LIMITCOLLATERALREL (IDLIMITCOLLATERALREL, IDDOCUMENTITEMLIMIT, IDDOCUMENTITEMCOLL, CREATEDAT) " +
                    "VALUES (RM_LIMITCOLLATERALREL_SEQ.NEXTVAL, :IDL, :IDC, :NOW)", "IDL", aIdLimitItem, "IDC", aIdCollateralItem, "NOW", DateTime.Now);
        }

        public static bool GetLimitCollateralRel(OracleConnection aConnection, int aIdLimitItem, int aIdCollateralItem)
        {
            return Convert.ToInt64(RmSql.Scalar(aConnection, "SELECT COUNT(1) FROM RM_LIMITCOLLATERALREL WHERE IDDOCUMENTITEMLIMIT = :IDL AND IDDOCUMENTITEMCOLL = :IDC",
                "IDL", aIdLimitItem, "IDC", aIdCollateralItem)) > 0;
        }

        /// <summary>The relations as [collateral row][limit row] of the two tables (column
        /// IdDocumentItem).</summary>
        public static bool[][] GetLimitCollateralRelations(OracleConnection aConnection, DataTable aLimits, DataTable aCollaterals)
        {
            bool[][] lResult = new bool[aCollaterals.Rows.Count][];
            for (int c = 0; c < aCollaterals.Rows.Count; c++)
            {
                lResult[c] = new bool[aLimits.Rows.Count];
                for (int l = 0; l < aLimits.Rows.Count; l++)
                    lResult[c][l] = GetLimitCollateralRel(aConnection, Convert.ToInt32(aLimits.Rows[l]["IdDocumentItem"]), Convert.ToInt32(aCollaterals.Rows[c]["IdDocumentItem"]));
            }
            return lResult;
        }

        /// <summary>Marks the relation as changed against the previous sheet.</summary>
        public static void MarkLimitCollateralRel(OracleConnection aConnection, int aIdLimitItem, int aIdCollateralItem)
        {
            RmSql.Execute(aConnection, "UPDATE RM_LIMITCOLLATERALREL SET MARKED = 'Y' WHERE IDDOCUMENTITEMLIMIT = :IDL AND IDDOCUMENTITEMCOLL = :IDC",
                "IDL", aIdLimitItem, "IDC", aIdCollateralItem);
        }

        /// <summary>Marks the item as changed against the previous sheet.</summary>
        public static void MarkDocumentItem(OracleConnection aConnection, int aIdDocumentItem)
        {
            if (RmSql.Execute(aConnection, "UPDATE RM_DOCUMENTITEMEX SET MARKED = 'Y' WHERE IDDOCUMENTITEM = :ID", "ID", aIdDocumentItem) == 0)
                RmSql.Execute(aConnection, "INSERT INTO RM_DOCUMENTITEMEX (IDDOCUMENTITEM, MARKED) VALUES (:ID, 'Y')", "ID", aIdDocumentItem);
        }

        /// <summary>The amount of each collateral that covers each related limit, as
        /// [collateral row][limit row] in CZK or EUR. A collateral's realizable value (VALUE in CZK
        /// less DISCOUNT per cent) is shared out among its related limits in proportion to what of
        /// each is still uncovered (ValueCZK), collaterals in row order; an EUR amount is the CZK
        /// amount at the limit's own ValueEUR/ValueCZK ratio (the EUR rate it was taken over
        /// at).</summary>
        public static object[][] CalculateSheet(DataTable aCollaterals, DataTable aLimits, bool[][] aRelations, string aCurrency)
        {
            if (aCurrency != "CZK" && aCurrency != "EUR")
                throw new ArgumentException("Unsupported currency " + aCurrency + ".", "aCurrency");
            int lLimitCount = aLimits.Rows.Count;
            double[] lUncovered = new double[lLimitCount];
            for (int l = 0; l < lLimitCount; l++)
                lUncovered[l] = Amount(aLimits.Rows[l]["ValueCZK"]);

            object[][] lResult = new object[aCollaterals.Rows.Count][];
            for (int c = 0; c < aCollaterals.Rows.Count; c++)
            {
                lResult[c] = new object[lLimitCount];
                DataRow lColl = aCollaterals.Rows[c];
                double lValue = Amount(lColl["Value"]) * (1 - Amount(lColl["Discount"]) / 100);
                double lOpen = 0;
                for (int l = 0; l < lLimitCount; l++)
                    if (aRelations[c][l])
                        lOpen += lUncovered[l];
                double lShare = lOpen > 0 ? Math.Min(1, Math.Max(0, lValue) / lOpen) : 0;
                for (int l = 0; l < lLimitCount; l++)
                {
                    double lCzk = aRelations[c][l] ? lUncovered[l] * lShare : 0;
                    lUncovered[l] -= lCzk;
                    lResult[c][l] = aCurrency == "CZK" ? lCzk : InEur(aLimits.Rows[l], lCzk);
                }
            }
            return lResult;
        }

        /// <summary>The covered share (0 to 1) of the limits' amounts in the currency; 1 when the
        /// limits amount to nothing.</summary>
        public static double CollateralCoveredRisk(DataTable aLimits, object[][] aCoverage, string aCurrency)
        {
            string lColumn = aCurrency == "EUR" ? "ValueEUR" : "ValueCZK";
            double lTotal = 0, lCovered = 0;
            foreach (DataRow lRow in aLimits.Rows)
                lTotal += Amount(lRow[lColumn]);
            foreach (object[] lRow in aCoverage)
                foreach (object lAmount in lRow)
                    lCovered += Amount(lAmount);
            return lTotal > 0 ? Math.Min(1, lCovered / lTotal) : 1;
        }

        /// <summary>The sheet's rating: the code of the item of list CollateralSheetRating with the
        /// highest ORDERNUM (least covered percentage) that the covered share reaches.</summary>
        public static object CollateralRatingForRisk(double aCoveredRisk)
        {
            return RmSql.Scalar(Db.GetConnection(), "SELECT L.CODE FROM RM_LIST L JOIN RM_LISTGROUP LG ON (LG.IDLISTGROUP = L.IDLISTGROUP) " +
                "WHERE LG.CODE = 'CollateralSheetRating' AND :NOW BETWEEN L.VALIDFROM AND L.VALIDTO AND L.ORDERNUM <= :PCT ORDER BY L.ORDERNUM DESC",
                "NOW", DateTime.Now, "PCT", Math.Round(aCoveredRisk * 100, 6));
        }

        /// <summary>Writes the uncovered risk (per cent) and the rating into the sheet document's
        /// extension row (EZ_UNCOVEREDRISK, EZ_COLLATERALRATING), which is made when missing.</summary>
        public static void SaveCollateralSheetResult(OracleConnection aConnection, int aIdDocumentSheet, double aUncoveredRisk, string aRating)
        {
            if (RmSql.Execute(aConnection, "UPDATE RM_DOCUMENTEX SET EZ_UNCOVEREDRISK = :RISK, EZ_COLLATERALRATING = :RATING WHERE IDDOCUMENT = :ID",
                "RISK", aUncoveredRisk, "RATING", aRating, "ID", aIdDocumentSheet) == 0)
                RmSql.Execute(aConnection, "INSERT INTO RM_DOCUMENTEX (IDDOCUMENT, EZ_UNCOVEREDRISK, EZ_COLLATERALRATING) VALUES (:ID, :RISK, :RATING)",
                    "ID", aIdDocumentSheet, "RISK", aUncoveredRisk, "RATING", aRating);
        }

        internal static double Amount(object aValue)
        {
            return aValue == null || aValue == DBNull.Value || aValue.ToString() == string.Empty ? 0 : Convert.ToDouble(aValue);
        }

        private static double InEur(DataRow aLimit, double aCzk)
        {
            double lCzk = Amount(aLimit["ValueCZK"]);
            return lCzk > 0 ? aCzk * Amount(aLimit["ValueEUR"]) / lCzk : 0;
        }
    }

    public static class CollEvidLimitsDb
    {
        private const string SQL = "SELECT DI.IDDOCUMENTITEM, X.IDESSCORPLIMIT, X.IDCORPSUBLIMIT, X.PRODUCT, X.SUBLIMITNAME, X.VALUECZK, X.VALUEEUR, " +
            "CP.IDPRODUCT, X.CURRENCY, NVL(S.MATURITY, CP.MATURITY) MATURITY, CP.LIMIT_UID, S.SUBLIMIT_UID, X.CURRVALUE, X.MARKED " +
            "FROM RM_DOCUMENTITEM DI JOIN RM_DOCUMENTITEMEX X ON (X.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) " +
            "LEFT JOIN ID_CORPLIMITPROPERTY CP ON (CP.IDDOCUMENTITEM = X.IDESSCORPLIMIT) " +
            "LEFT JOIN ID_CORPSUBLIMIT S ON (S.IDCORPSUBLIMIT = X.IDCORPSUBLIMIT) ";

        /// <summary>The limit items of the sheet's limit document that are not cancelled, in
        /// order.</summary>
        public static DataTable GetLimitItems(OracleConnection aConnection, int aIdDocumentLimits)
        {
            return RmSql.Table(aConnection, SQL + "WHERE DI.IDDOCUMENT = :ID AND NVL(DI.IDDOCUMENTITEMSTATETYPE, 0) <> " +
                "(SELECT IDDOCUMENTITEMSTATETYPE FROM RM_DOCUMENTITEMSTATETYPE WHERE CODE = 'CANCELED') ORDER BY DI.ORDERNUM, DI.IDDOCUMENTITEM",
                "ID", aIdDocumentLimits);
        }

        /// <summary>The one limit item.</summary>
        public static DataTable GetLimitItem(OracleConnection aConnection, int aIdDocumentItem)
        {
            return RmSql.Table(aConnection, SQL + "WHERE DI.IDDOCUMENTITEM = :ID", "ID", aIdDocumentItem);
        }
    }

    public class CollateralDb
    {
        private readonly int mIdDocument;
        private readonly int mIdDocumentItem;

        /// <summary>The collaterals of the collateral document.</summary>
        public CollateralDb(int aIdDocument)
        {
            mIdDocument = aIdDocument;
        }

        /// <summary>One collateral item of the collateral document.</summary>
        public CollateralDb(int aIdDocument, int aIdDocumentItem) : this(aIdDocument)
        {
            mIdDocumentItem = aIdDocumentItem;
        }

        /// <summary>The collateral-register id to write with SaveIdZajisteni.</summary>
        public long IdZajisteni { get; set; }

        /// <summary>Tables[0]: the collateral items that are not cancelled, in order, with
        /// IdDocumentItem, IdCorpLimitCollateral, IdZajisteni, KodZajisteni, Name,
        /// IdCollateralType, Value and Discount.</summary>
        public DataSet GetCollateralList(OracleConnection aConnection)
        {
            DataSet lSet = new DataSet();
            lSet.Tables.Add(RmSql.Table(aConnection, "SELECT DI.IDDOCUMENTITEM, X.IDCORPLIMITCOLLATERAL, X.IDZAJISTENI, X.KODZAJISTENI, DI.NAME, " +
                "X.IDCOLLATERALTYPE, X.COLLVALUE VALUE, X.COLLDISCOUNT DISCOUNT, X.MARKED " +
                "FROM RM_DOCUMENTITEM DI JOIN RM_DOCUMENTITEMEX X ON (X.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) " +
                "WHERE DI.IDDOCUMENT = :ID AND NVL(DI.IDDOCUMENTITEMSTATETYPE, 0) <> " +
                "(SELECT IDDOCUMENTITEMSTATETYPE FROM RM_DOCUMENTITEMSTATETYPE WHERE CODE = 'CANCELED') ORDER BY DI.ORDERNUM, DI.IDDOCUMENTITEM",
                "ID", mIdDocument));
            return lSet;
        }

        /// <summary>Writes IdZajisteni into the collateral item.</summary>
        public void SaveIdZajisteni(OracleConnection aConnection)
        {
            RmSql.Execute(aConnection, "UPDATE RM_DOCUMENTITEMEX SET IDZAJISTENI = :IDZ WHERE IDDOCUMENTITEM = :ID " +
                "AND IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = :IDDOC)",
                "IDZ", IdZajisteni, "ID", mIdDocumentItem, "IDDOC", mIdDocument);
        }
    }
}
