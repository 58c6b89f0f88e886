/*
 * Recomputes the stored totals of summary limit items in a document, and answers yes/no questions
 * about limits, attribute groups, collateral and covenants in shift and approval steps.
 * RecountSummaryLimit finds the summary item for a section and limit type and stops if its manual
 * flag is "Y". Otherwise it queries the contributing items' amount properties and hands the rows
 * to SumLimit, which writes the sums back as decimal properties. It then recurses so that risk
 * totals and group-section totals are rebuilt from the values just saved. The approval checks walk
 * the clone chain through GetPreviousApprovedLimitId, and the shift checks count added-type shift
 * relations.
 */
using System;
using System.Data;


using RB.Isor.Common.Lists;

namespace cz.belletix.ISRCorporateBase
{
    public partial class isrLimit : isrDocumentItem
    {
        /// <summary>
        /// aLimitType is compared with the SUMMARY_LIMITTYPE constants and also matched against
        /// RM_LIST.CODE of the summary item's limit type. A non-null aIdNWU narrows both the
        /// summary lookup and the summed items to those whose IDNWU property equals it; null
        /// applies no NWU filter. Property values are read as of DateTime.Now, while aDateForRate
        /// is used only for currency conversion. A limit type matching no switch case still runs
        /// the lookup but sums nothing.
        /// </summary>
        public static void RecountSummaryLimit(cz.belletix.db.DBLib aDb, long aIdDocument, string aLimitSection, string aLimitType, object aIdNWU, DateTime aDateForRate)
        {
            DataTable tDSLimit = new DataTable();
            cz.belletix.db.ParameterCollection tPars = new cz.belletix.db.ParameterCollection(aDb);
            //get the Summary Limit from the same section and find out if it is manualy set
            string tSql = string.Empty;
            // The two variants differ only in the IDNWU join, and the IDNWU parameter is added
            // only with that variant, so the bound parameters match the placeholders in the SQL.
            if (aIdNWU != null)
            {
                // Each ID_VALUE join takes the property row valid at @NOW. An item lacking any of
                // the joined properties is dropped by these inner joins, so a summary item without
                // an ISMANUALLYSET value is never found and nothing is recounted. Items in state
                // type 4 are excluded.
                tSql = @"SELECT DI.IDDOCUMENTITEM, V.BOOLEANVALUE MANUALLYSET FROM RM_DOCUMENTITEM DI 
								JOIN ID_VALUE VLS ON (VLS.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VLS.VALIDFROM AND VLS.VALIDTO AND VLS.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')) 
								JOIN ID_VALUE VLT ON (VLT.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VLT.VALIDFROM AND VLT.VALIDTO AND VLT.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDLIMITTYPE')) 
								JOIN RM_LIST LT ON (LT.IDLIST = VLT.NUMERICVALUE) 
								JOIN ID_VALUE VNWU ON (VNWU.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VNWU.VALIDFROM AND VNWU.VALIDTO AND VNWU.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDNWU')) 
								JOIN ID_VALUE V ON (V.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN V.VALIDFROM AND V.VALIDTO AND V.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'ISMANUALLYSET')) 
								WHERE DI.IDDOCUMENT = @IDDOC AND VLS.STRINGVALUE = @LIMITSECTION AND LT.CODE = @SUMLT AND VNWU.NUMERICVALUE = @IDNWU AND DI.IDDOCUMENTITEMSTATETYPE <> 4";
                tPars.AddLong("IDNWU", aIdNWU);
            }
            else
            {
                tSql = @"SELECT DI.IDDOCUMENTITEM, V.BOOLEANVALUE MANUALLYSET FROM RM_DOCUMENTITEM DI 
								JOIN ID_VALUE VLS ON (VLS.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VLS.VALIDFROM AND VLS.VALIDTO AND VLS.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')) 
								JOIN ID_VALUE VLT ON (VLT.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VLT.VALIDFROM AND VLT.VALIDTO AND VLT.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDLIMITTYPE')) 
								JOIN RM_LIST LT ON (LT.IDLIST = VLT.NUMERICVALUE) 
								JOIN ID_VALUE V ON (V.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN V.VALIDFROM AND V.VALIDTO AND V.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'ISMANUALLYSET')) 
								WHERE DI.IDDOCUMENT = @IDDOC AND VLS.STRINGVALUE = @LIMITSECTION AND LT.CODE = @SUMLT AND DI.IDDOCUMENTITEMSTATETYPE <> 4";
            }
            tPars.AddLong("IDDOC", aIdDocument);
            tPars.AddString("LIMITSECTION", aLimitSection);
            tPars.AddString("SUMLT", aLimitType);
            tPars.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(tDSLimit, tSql, tPars);

            // With no matching summary item there is nothing to update, and none of the dependent
            // risk or group recounts below run either.
            if (tDSLimit.Rows.Count == 0)
                return;

            // Only the first row is used; if several summary items match, the one taken depends on
            // the row order the database returns. The flag also becomes SumLimit's mode, and a
            // DBNull flag becomes an empty string here.
            string tIsManuallySet = tDSLimit.Rows[0]["MANUALLYSET"].ToString();
            //if set manually do not count them
            if (tIsManuallySet == "Y")
                return;

            long tIdSumLimit = Convert.ToInt64(tDSLimit.Rows[0]["IDDOCUMENTITEM"]);

            // A fresh collection is needed because the second query uses a different set of
            // placeholders, without LIMITSECTION or SUMLT.
            tPars = new cz.belletix.db.ParameterCollection(aDb);
            DataTable tDSLimits = new DataTable();
            // SumLimit addresses the first eight columns by index 0 to 7 and saves each result
            // under the column's name, so their order and names must stay as they are. Missing
            // values become 0 through NVL, and LIMITCURRENCY falls back to 'CZK'. The CPC left
            // join keeps only category rows of type 8 valid now. The switch uses it to split items
            // into the INTERNAL sum (no such row) and the FX sum (row present).
            tSql = @"SELECT 
							NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'OUTSTANDEUR')),0) AS OUTSTANDEUR, 
							NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'EXISTINGEUR')),0) AS EXISTINGEUR, 
							NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'CHANGEEUR')),0) AS CHANGEEUR, 
							NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWEUR')),0) AS NEWEUR, 
							NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'OUTSTANDCZK')),0) AS OUTSTANDCZK, 
							NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'EXISTINGCZK')),0) AS EXISTINGCZK, 
							NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'CHANGECZK')),0) AS CHANGECZK, 
							NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWCZK')),0) AS NEWCZK, 
							NVL((SELECT CODE FROM rm_currency WHERE IDCURRENCY=CLP.IDLIMITCURRENCY),'CZK') AS LIMITCURRENCY, P.NAME PRODUCT,
							CPC.IDPRODUCTCATEGORYTYPE
							FROM RM_DOCUMENTITEM DI 
							JOIN RM_DOCUMENTITEMTYPE DIT ON(DIT.IDDOCUMENTITEMTYPE = DI.IDDOCUMENTITEMTYPE) 
							JOIN ID_VALUE VLS ON (VLS.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VLS.VALIDFROM AND VLS.VALIDTO AND VLS.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')) 
							JOIN ID_VALUE VLT ON (VLT.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VLT.VALIDFROM AND VLT.VALIDTO AND VLT.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDLIMITTYPE')) 
							LEFT JOIN ID_CORPLIMITPROPERTY CLP ON CLP.IDDOCUMENTITEM=DI.IDDOCUMENTITEM
							LEFT JOIN RM_LIST P ON P.IDLIST = CLP.IDPRODUCT
							LEFT JOIN ID_PRODUCTCATEGORY CPC ON CPC.IDPRODUCT = CLP.IDPRODUCT AND CPC.IDPRODUCTCATEGORYTYPE = 8 AND @NOW BETWEEN CPC.VALIDFROM AND CPC.VALIDTO ";

            // The NWU join is appended after the left joins and before the WHERE clause; SQL would
            // be invalid if it came after the text added at the next step.
            if (aIdNWU != null)
            {
                tSql += @"JOIN ID_VALUE VNWU ON (VNWU.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VNWU.VALIDFROM AND VNWU.VALIDTO AND VNWU.NUMERICVALUE = @IDNWU 
								AND VNWU.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDNWU')) ";
                tPars.AddLong("IDNWU", aIdNWU);
            }
            // Every filter appended below begins with AND and so extends this WHERE clause.
            tSql += @"WHERE DI.IDDOCUMENT = @IDDOC AND DI.IDDOCUMENTITEMSTATETYPE <> 4 ";

            tPars.AddLong("IDDOC", aIdDocument);
            tPars.AddDateTime("NOW", DateTime.Now);

            // Group sections (RZBG/RBIG) aggregate across the whole document. Their INTERNAL and
            // FX sums take group-section individual limits plus the non-group summary limits of
            // the same type, combined with UNION ALL. Note that UNION ALL also keeps rows that are
            // fully identical.
            if (aLimitSection == LIMITSECTION_RZBG || aLimitSection == LIMITSECTION_RBIG)
            {
                // Both group cases below can recurse only into the group RISK case, which does not
                // recurse, so the chain of calls ends.
                switch (aLimitType)
                {
                    case SUMMARY_LIMITTYPE_INTERNAL:
                        // The first half takes this group section's own C_LIM items without a
                        // category-8 product row. The second half takes C_SUMLIM and C_NWUSUMLIM
                        // items of every other section whose limit type is the 'Internal' code of
                        // list group 1008. The outer if guarantees that the section text embedded
                        // here is one of the two group constants. Under SQL null rules, items with
                        // no product name fail the GCC filter and are left out.
                        string tSql1 = "AND DIT.CODE = 'C_LIM' AND VLS.STRINGVALUE = '" + aLimitSection + "' AND CPC.IDPRODUCTCATEGORYTYPE IS NULL AND P.NAME NOT LIKE '%GCC%'";
                        string tSql2 = "AND DIT.CODE IN ('C_SUMLIM','C_NWUSUMLIM') AND VLS.STRINGVALUE NOT IN ('RZBGroup', 'RBIGroup') AND VLT.NUMERICVALUE = (SELECT IDLIST FROM RM_LIST WHERE IDLISTGROUP = 1008 AND CODE = 'Internal' AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
                        // Each half repeats the full tSql including its WHERE, and both halves
                        // share the same bound parameters.
                        aDb.FillDataTable(tDSLimits, tSql + tSql1 + " UNION ALL " + tSql + tSql2, tPars);
                        SumLimit(aDb, tIdSumLimit, tDSLimits, aDateForRate, tIsManuallySet);
                        // The group RISK total sums this group's Internal and FX summaries. It
                        // must be rebuilt after SumLimit has saved the new INTERNAL value so that
                        // it reads that value.
                        RecountSummaryLimit(aDb, aIdDocument, aLimitSection, SUMMARY_LIMITTYPE_RISK, null, aDateForRate);
                        break;
                    case SUMMARY_LIMITTYPE_FX:
                        // Identical to the INTERNAL case, except that it keeps items with a
                        // category-8 product row and summaries whose limit type is 'FX'.
                        tSql1 = "AND DIT.CODE = 'C_LIM' AND VLS.STRINGVALUE = '" + aLimitSection + "' AND CPC.IDPRODUCTCATEGORYTYPE IS NOT NULL AND P.NAME NOT LIKE '%GCC%'";
                        tSql2 = "AND DIT.CODE IN ('C_SUMLIM','C_NWUSUMLIM') AND VLS.STRINGVALUE NOT IN ('RZBGroup', 'RBIGroup') AND VLT.NUMERICVALUE = (SELECT IDLIST FROM RM_LIST WHERE IDLISTGROUP = 1008 AND CODE = 'FX' AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
                        aDb.FillDataTable(tDSLimits, tSql + tSql1 + " UNION ALL " + tSql + tSql2, tPars);
                        SumLimit(aDb, tIdSumLimit, tDSLimits, aDateForRate, tIsManuallySet);
                        RecountSummaryLimit(aDb, aIdDocument, aLimitSection, SUMMARY_LIMITTYPE_RISK, null, aDateForRate);
                        break;
                    case SUMMARY_LIMITTYPE_RISK:
                        // Sums only the C_SUMLIM items of this group section whose limit type is
                        // Internal or FX, which are the totals the two cases above save.
                        tSql += "AND DIT.CODE IN ('C_SUMLIM') AND VLS.STRINGVALUE IN ('" + aLimitSection + "') AND VLT.NUMERICVALUE IN (SELECT IDLIST FROM RM_LIST WHERE IDLISTGROUP = 1008 AND CODE IN ('Internal','FX') AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
                        aDb.FillDataTable(tDSLimits, tSql, tPars);
                        SumLimit(aDb, tIdSumLimit, tDSLimits, aDateForRate, tIsManuallySet);
                        break;
                }
            }
            else
            {
                switch (aLimitType)
                {
                    case SUMMARY_LIMITTYPE_INTERNAL:
                        // Individual C_LIM and C_NWULIM items of the section without a category-8
                        // product row feed the section's INTERNAL total.
                        tSql += "AND DIT.CODE IN ('C_LIM', 'C_NWULIM') AND VLS.STRINGVALUE = @SECT AND @NOW = @NOW AND CPC.IDPRODUCTCATEGORYTYPE IS NULL AND P.NAME NOT LIKE '%GCC%'";
                        // The section is bound as @SECT here, while the group branch embeds it in
                        // the SQL text.
                        tPars.AddString("SECT", aLimitSection);
                        aDb.FillDataTable(tDSLimits, tSql, tPars);
                        SumLimit(aDb, tIdSumLimit, tDSLimits, aDateForRate, tIsManuallySet);
                        // The order matters. This section's total is saved first, then its RISK
                        // total (with the same NWU filter), then the INTERNAL totals of both group
                        // sections, which read this section's summary. Each group recount returns
                        // early if that group's summary is missing or set manually.
                        RecountSummaryLimit(aDb, aIdDocument, aLimitSection, SUMMARY_LIMITTYPE_RISK, aIdNWU, aDateForRate);
                        RecountSummaryLimit(aDb, aIdDocument, LIMITSECTION_RZBG, SUMMARY_LIMITTYPE_INTERNAL, null, aDateForRate);
                        RecountSummaryLimit(aDb, aIdDocument, LIMITSECTION_RBIG, SUMMARY_LIMITTYPE_INTERNAL, null, aDateForRate);
                        break;
                    case SUMMARY_LIMITTYPE_FX:
                        // Same as the INTERNAL case, but limited to items whose product has a
                        // category-8 row.
                        tSql += "AND DIT.CODE IN ('C_LIM', 'C_NWULIM') AND VLS.STRINGVALUE = @SECT AND @NOW = @NOW AND CPC.IDPRODUCTCATEGORYTYPE IS NOT NULL AND P.NAME NOT LIKE '%GCC%'";
                        tPars.AddString("SECT", aLimitSection);
                        aDb.FillDataTable(tDSLimits, tSql, tPars);
                        SumLimit(aDb, tIdSumLimit, tDSLimits, aDateForRate, tIsManuallySet);
                        RecountSummaryLimit(aDb, aIdDocument, aLimitSection, SUMMARY_LIMITTYPE_RISK, aIdNWU, aDateForRate);
                        // The group FX totals include this section's FX summary, so they are
                        // rebuilt only after it has been saved.
                        RecountSummaryLimit(aDb, aIdDocument, LIMITSECTION_RZBG, SUMMARY_LIMITTYPE_FX, null, aDateForRate);
                        RecountSummaryLimit(aDb, aIdDocument, LIMITSECTION_RBIG, SUMMARY_LIMITTYPE_FX, null, aDateForRate);
                        break;
                    case SUMMARY_LIMITTYPE_RISK:
                        // Sums the section's C_SUMLIM and C_NWUSUMLIM items whose type is Internal
                        // or FX. With aIdNWU set, the NWU join limits them to that NWU. Nothing
                        // recurses from here, so group totals are not refreshed by a direct RISK
                        // call.
                        tSql += "AND DIT.CODE IN ('C_SUMLIM', 'C_NWUSUMLIM') AND VLS.STRINGVALUE = @SECT AND VLT.NUMERICVALUE IN (SELECT IDLIST FROM RM_LIST WHERE IDLISTGROUP = 1008 AND CODE IN ('Internal','FX') AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
                        tPars.AddString("SECT", aLimitSection);
                        aDb.FillDataTable(tDSLimits, tSql, tPars);
                        SumLimit(aDb, tIdSumLimit, tDSLimits, aDateForRate, tIsManuallySet);
                        break;
                }
            }
        }

        /// <summary>
        /// recountType is the summary item's MANUALLYSET flag. Results are saved on aIdSumLimit
        /// under the aLimits column names. Columns 0 to 3 are summed as stored, while each value in
        /// columns 4 to 7 first goes through CurrencyRate.GetAmountInCZK with the row's
        /// LIMITCURRENCY and aDateForRate. Any mode other than "N", "C" or "B" saves nothing. An
        /// empty aLimits gives zero sums.
        /// </summary>
        private static void SumLimit(cz.belletix.db.DBLib aDb, long aIdSumLimit, DataTable aLimits, DateTime aDateForRate, string recountType)
        {
            decimal tSum = 0, tSumEUR = 0;
            switch (recountType)
            {
                // "N" recomputes all eight columns from the rows. For example, two rows with
                // OUTSTANDEUR 100 and 250 save 350 as OUTSTANDEUR.
                case "N": //not - only limits
                    for (int i = 0; i < 4; i++)
                    {
                        // The reset is needed for each column; otherwise a column's total would
                        // include all earlier columns.
                        tSum = 0;
                        //sum both limit currencies (czk and eur) separately
                        foreach (DataRow item in aLimits.Rows)
                            tSum += Convert.ToDecimal(item[i]);
                        isrObject.SaveProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[i].ColumnName, tSum, PROPERTYVALUETYPE_DECIMAL);
                    }

                    //sum exposures and sum of new czk and new eur
                    for (int i = 4; i < 8; i++)
                    {
                        tSum = 0;
                        //sum czk and a exchanged eur
                        foreach (DataRow item in aLimits.Rows)
                            tSum += CurrencyRate.GetAmountInCZK(aDb, Convert.ToDecimal(item[i]), item["LIMITCURRENCY"].ToString(), aDateForRate);
                        isrObject.SaveProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[i].ColumnName, tSum, PROPERTYVALUETYPE_DECIMAL);
                    }
                    break;
                // "C" sums columns 0 and 2 from the rows and saves column 3 as the summary's
                // stored column 1 value plus that column 2 sum; columns 4, 6, 5 and 7 follow the
                // same pattern with conversion. For example, stored EXISTINGEUR 1000 and rows with
                // CHANGEEUR 50 and -20 save CHANGEEUR 30 and NEWEUR 1030. Columns 1 and 5 are only
                // read.
                case "C":
                    tSum = 0;
                    //sum both limit currencies (czk and eur) separately
                    foreach (DataRow item in aLimits.Rows)
                        tSum += Convert.ToDecimal(item[0]);
                    isrObject.SaveProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[0].ColumnName, tSum, PROPERTYVALUETYPE_DECIMAL);

                    tSum = 0;
                    //sum both limit currencies (czk and eur) separately
                    foreach (DataRow item in aLimits.Rows)
                        tSum += Convert.ToDecimal(item[2]);
                    isrObject.SaveProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[2].ColumnName, tSum, PROPERTYVALUETYPE_DECIMAL);

                    // A missing stored value counts as 0 through the ?? operator. This line must
                    // stay before tSum is reset, because tSum still holds the column 2 sum here.
                    decimal tNew = Convert.ToDecimal(isrObject.GetProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[1].ColumnName, PROPERTYVALUETYPE_DECIMAL) ?? 0) + tSum;
                    isrObject.SaveProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[3].ColumnName, tNew, PROPERTYVALUETYPE_DECIMAL);

                    //sum czk and a exchanged eur
                    tSum = 0;
                    foreach (DataRow item in aLimits.Rows)
                        tSum += CurrencyRate.GetAmountInCZK(aDb, Convert.ToDecimal(item[4]), item["LIMITCURRENCY"].ToString(), aDateForRate);
                    isrObject.SaveProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[4].ColumnName, tSum, PROPERTYVALUETYPE_DECIMAL);

                    tSum = 0;
                    //sum czk and a exchanged eur
                    foreach (DataRow item in aLimits.Rows)
                        tSum += CurrencyRate.GetAmountInCZK(aDb, Convert.ToDecimal(item[6]), item["LIMITCURRENCY"].ToString(), aDateForRate);
                    isrObject.SaveProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[6].ColumnName, tSum, PROPERTYVALUETYPE_DECIMAL);

                    // At this point tSum holds the converted column 6 sum, while the stored column
                    // 5 value is added as read, without conversion.
                    tSumEUR = Convert.ToDecimal(isrObject.GetProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[5].ColumnName, PROPERTYVALUETYPE_DECIMAL) ?? 0) + tSum;
                    isrObject.SaveProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[7].ColumnName, tSumEUR, PROPERTYVALUETYPE_DECIMAL);
                    break;
                // "B" sums columns 0 and 1 from the rows and saves column 3 as the stored column 2
                // value plus the column 1 sum; column 7 is the stored column 6 value plus the
                // converted column 5 sum. For example, stored CHANGEEUR 200 and rows with
                // EXISTINGEUR 400 and 100 save EXISTINGEUR 500 and NEWEUR 700. Columns 2 and 6 are
                // only read.
                case "B":
                    tSum = 0;
                    //sum both limit currencies (czk and eur) separately
                    foreach (DataRow item in aLimits.Rows)
                        tSum += Convert.ToDecimal(item[0]);
                    isrObject.SaveProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[0].ColumnName, tSum, PROPERTYVALUETYPE_DECIMAL);

                    tSum = 0;
                    //sum both limit currencies (czk and eur) separately
                    foreach (DataRow item in aLimits.Rows)
                        tSum += Convert.ToDecimal(item[1]);
                    isrObject.SaveProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[1].ColumnName, tSum, PROPERTYVALUETYPE_DECIMAL);

                    // tSum still holds the column 1 sum here, so this line must stay before the
                    // reset below.
                    tNew = Convert.ToDecimal(isrObject.GetProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[2].ColumnName, PROPERTYVALUETYPE_DECIMAL) ?? 0) + tSum;
                    isrObject.SaveProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[3].ColumnName, tNew, PROPERTYVALUETYPE_DECIMAL);

                    //sum czk and a exchanged eur
                    tSum = 0;
                    foreach (DataRow item in aLimits.Rows)
                        tSum += CurrencyRate.GetAmountInCZK(aDb, Convert.ToDecimal(item[4]), item["LIMITCURRENCY"].ToString(), aDateForRate);
                    isrObject.SaveProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[4].ColumnName, tSum, PROPERTYVALUETYPE_DECIMAL);

                    //sum czk and a exchanged eur
                    tSum = 0;
                    foreach (DataRow item in aLimits.Rows)
                        tSum += CurrencyRate.GetAmountInCZK(aDb, Convert.ToDecimal(item[5]), item["LIMITCURRENCY"].ToString(), aDateForRate);
                    isrObject.SaveProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[5].ColumnName, tSum, PROPERTYVALUETYPE_DECIMAL);


                    // tSum holds the converted column 5 sum here.
                    tSumEUR = Convert.ToDecimal(isrObject.GetProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[6].ColumnName, PROPERTYVALUETYPE_DECIMAL) ?? 0) + tSum;
                    isrObject.SaveProperty(aDb, "IDDOCUMENTITEM", aIdSumLimit, aLimits.Columns[7].ColumnName, tSumEUR, PROPERTYVALUETYPE_DECIMAL);
                    break;
            }
        }

        /// <summary>
        /// Check if limit is nad a part of new features in shift procedure
        /// </summary>
        public static bool IsNewLimitInShift(cz.belletix.db.DBLib aDb, long aIdDocumentItem, long aIdShiftType)
        {
            DataTable tDsShiftRels = GetShiftRelations(aDb, "RM_DOCUMENTITEM", aIdDocumentItem);
            // The relations returned by GetShiftRelations are filtered in memory with a
            // DataTable.Select expression built from two long values. The result is true when at
            // least one row is of the added type for the given shift type.
            return tDsShiftRels.Select("IDSHIFTRELTYPE = " + SHIFTRELTYPE_ADDED.ToString() + " AND IDSHIFTTYPE = " + aIdShiftType.ToString()).Length > 0;
        }

        /// <summary>
        /// Check if limit has been added within the active procedure (AP)
        /// </summary>
        public static bool IsNewLimitInAP(cz.belletix.db.DBLib aDb, long aIdDocumentItem)
        {
            // The shift type is fixed at 1 instead of being passed in. Unlike the collateral and
            // covenant checks, no VALIDFROM/VALIDTO window is applied, so rows of any period
            // count.
            string tSql = @"SELECT COUNT(1) FROM ID_SHIFTRELATION WHERE TABLENAME = 'RM_DOCUMENTITEM' AND ID0 = @IDDI AND IDSHIFTRELTYPE = @SRT AND IDSHIFTTYPE = @ST";
            cz.belletix.db.ParameterCollection tPars = new cz.belletix.db.ParameterCollection(aDb);
            tPars.AddLong("IDDI", aIdDocumentItem);
            tPars.AddLong("SRT", SHIFTRELTYPE_ADDED);
            tPars.AddLong("ST", 1L);
            return aDb.GetLongResult(tSql, tPars) > 0;
        }

        /// <summary>
        /// Check if limit is a newer version generated when prolongation of maturity of an original limit (if this is a new one) 
        /// </summary>
        public static bool IsProlongationMaturity(cz.belletix.db.DBLib aDb, long aIdDocumentItem)
        {
            // The walk starts at the item itself. If the item's own document is already approved,
            // the returned id is the item itself, both maturities are equal, and the result is
            // false.
            long? tIdLimitApproved = GetPreviousApprovedLimitId(aDb, aIdDocumentItem);
            if (tIdLimitApproved.HasValue)
            {
                object tOriginalMaturity = GetLimitLcValue(aDb, aIdDocumentItem, LC_VALUETYPE.MATURITY);
                object tOrigApprovedMaturity = GetLimitLcValue(aDb, tIdLimitApproved.Value, LC_VALUETYPE.MATURITY);
                // A missing maturity on either version gives false rather than a comparison.
                if (tOriginalMaturity == null || tOrigApprovedMaturity == null)
                    return false;
                // if original limit (aIdDocumentItem) maturity is longer than the previously approved one then it is a prolongation
                return (Convert.ToDateTime(tOriginalMaturity) > Convert.ToDateTime(tOrigApprovedMaturity));
            }
            else
            {
                return false;
            }                
        }

        /// <summary>
        /// If this Limit is new limit find its first approved previous version 
        /// If there is not any approved version null is returned.
        /// </summary>
        public static long? GetPreviousApprovedLimitId(cz.belletix.db.DBLib aDb, long aIdDocumentItem)
        {
            // APPROVED counts the ID_APPROVEDDOCUMENT rows of the item's document; any count above
            // zero ends the walk at that item.
            string tSql = @"SELECT DI.IDDOCUMENTITEM, DI.IDDOCUMENT, DI.IDDOCUMENTITEMCLONEDFROM, (SELECT COUNT(1) FROM ID_APPROVEDDOCUMENT WHERE IDDOCUMENT = DI.IDDOCUMENT) APPROVED FROM RM_DOCUMENTITEM DI WHERE DI.IDDOCUMENTITEM = @IDDI";

            // The reference is an object so that it can start as the argument and later take
            // values converted from the query; AddLong receives it on each pass.
            object tIdReferenceLimit = aIdDocumentItem;
            // The loop ends in three ways: an unknown id gives null, an approved document gives
            // its item id, and an unapproved item with no clone source gives null. For example,
            // with item 30 cloned from 20, 20 cloned from 10, and only 10's document approved, the
            // loop checks 30, then 20, then returns 10.
            while (true)
            {
                cz.belletix.db.ParameterCollection tPars = new cz.belletix.db.ParameterCollection(aDb);
                tPars.AddLong("IDDI", tIdReferenceLimit);

                DataTable tDsBatches = new DataTable();
                aDb.FillDataTable(tDsBatches, tSql, tPars);

                if (tDsBatches.Rows.Count == 0)
                    return null;                    
                else
                {
                    if (Convert.ToInt64(tDsBatches.Rows[0]["APPROVED"]) > 0)
                    {
                        // The value of variable 'approved' is greater than 0 meaning there is the latest parent version of our Limit - the version where a new one has been cloned from
                        return Convert.ToInt64(tDsBatches.Rows[0]["IDDOCUMENTITEM"]);
                    }
                    else
                    {
                        if (tDsBatches.Rows[0]["IDDOCUMENTITEMCLONEDFROM"] == DBNull.Value)
                        {
                            return null; // approved version doesn't exist (and therefore parent neither) and it is a new limit - won't be taken into account while approving as an original limit under review - thus do nothing special
                        }
                        else
                        {
                            // go up to find next parent version - keep in 'while' cycle
                            tIdReferenceLimit = Convert.ToInt64(tDsBatches.Rows[0]["IDDOCUMENTITEMCLONEDFROM"]); 
                        }
                    }
                }                    
            }
        }
        /// <summary>
        /// Check if a secured collateral exists. 
        /// If true then included in Credit Memorandum part and checker is supposed to approve Credit Memorandum
        /// </summary>
        public static bool ExistSecuredCollateral(cz.belletix.db.DBLib aDb, long aIdDocumentItem, object aWcv)
        {
            // A positive aWcv returns true without querying. Null, DBNull, zero or negative values
            // fall through to the collateral lookup.
            if(aWcv != null && aWcv != DBNull.Value && Convert.ToDecimal(aWcv) > 0)
                return true;

            //Secured exposure, no value... Credit Memorandum has to be approved
            string tSql = @"SELECT COUNT(1) FROM ID_CORPLIMITCOLLATERAL COL JOIN ID_CORPLIMITCOLLATERALREL REL ON (REL.IDCORPLIMITCOLLATERAL = COL.IDCORPLIMITCOLLATERAL) JOIN RM_LIST CT ON (CT.IDLIST = COL.IDCOLLATERALTYPE) WHERE REL.IDDOCUMENTITEM = @IDDI AND CT.CODE IN ('C_TC_COL05','C_TC_COL05_M','C_TC_COL05_S','C_TC_COL03','C_TC_COL12','C_TC_COL20')";
            cz.belletix.db.ParameterCollection tPars = new cz.belletix.db.ParameterCollection(aDb);
            tPars.AddLong("IDDI", aIdDocumentItem);

            // True when at least one collateral linked to the item has one of the listed type
            // codes.
            return aDb.GetLongResult(tSql, tPars) > 0;
        }

        /// <summary>
        /// Returns false only when a previously approved version exists, aNew exceeds that
        /// version's New, and the opportunity id is the same. For example, with a previous New of
        /// 500 and the same opportunity, 600 gives false and 500 gives true. aIdOportunity must not
        /// be null, because Equals is called on it.
        /// </summary>
        public bool CheckOportunity(decimal aNew, string aIdOportunity)
        {
            long? tIdLimitApproved = GetPreviousApprovedLimitId(DB, ID);
            if (!tIdLimitApproved.HasValue)
                return true;

            // Builds the previous version as a full isrLimit using this object's DB, mWfDB and
            // Language, so that its New and IdOportunity can be compared.
            isrLimit tPrevApprovedLimit = new isrLimit((cz.belletix.db.DBLib)DB, mWfDB, tIdLimitApproved.Value, Language);
            
            if (aNew <= tPrevApprovedLimit.New || !aIdOportunity.Equals(tPrevApprovedLimit.IdOportunity))
                return true;
            else 
                return false;
        }

        /// <summary>
        /// Applies the same in-memory added-relation check as IsNewLimitInShift, but to rows of
        /// ID_CORPLIMITATTRGROUP.
        /// </summary>
        public static bool IsNewAttrGroupInShift(cz.belletix.db.DBLib aDb, long aIdAttrGroup, long aIdShiftType)
        {
            DataTable tDsShiftRels = GetShiftRelations(aDb, "ID_CORPLIMITATTRGROUP", aIdAttrGroup);
            return tDsShiftRels.Select("IDSHIFTRELTYPE = " + SHIFTRELTYPE_ADDED.ToString() + " AND IDSHIFTTYPE = " + aIdShiftType.ToString()).Length > 0;
        }

        public static bool IsNewCollateralInShift(cz.belletix.db.DBLib aDb, long aIdCollateral, long aIdShiftType)
        {
            cz.belletix.db.ParameterCollection tPars = new cz.belletix.db.ParameterCollection(aDb);
            // Counts only the collateral's added-type relations that are valid at the current
            // clock time, for the given shift type.
            string tSql = @"SELECT COUNT(1) FROM ID_SHIFTRELATION
								WHERE TABLENAME = 'ID_CORPLIMITCOLLATERAL' AND @NOW BETWEEN VALIDFROM AND VALIDTO
								AND ID0 = @IDOBJECT AND IDSHIFTRELTYPE = @SRADD AND IDSHIFTTYPE = @ST";

            tPars.AddLong("IDOBJECT", aIdCollateral);
            tPars.AddLong("SRADD", SHIFTRELTYPE_ADDED);
            tPars.AddLong("ST", aIdShiftType);
            tPars.AddDateTime("NOW", DateTime.Now);
            return aDb.GetLongResult(tSql, tPars) > 0;
        }

        public static bool IsNewCovenantInShift(cz.belletix.db.DBLib aDb, long aIdCovenant, long aIdShiftType)
        {
            cz.belletix.db.ParameterCollection tPars = new cz.belletix.db.ParameterCollection(aDb);
            // Counts only the covenant's added-type relations that are valid at the current clock
            // time, for the given shift type.
            string tSql = @"SELECT COUNT(1) FROM ID_SHIFTRELATION
								WHERE TABLENAME = 'ID_CORPLIMITCOVENANT' AND @NOW BETWEEN VALIDFROM AND VALIDTO
								AND ID0 = @IDOBJECT AND IDSHIFTRELTYPE = @SRADD AND IDSHIFTTYPE = @ST";

            tPars.AddLong("IDOBJECT", aIdCovenant);
            tPars.AddLong("SRADD", SHIFTRELTYPE_ADDED);
            tPars.AddLong("ST", aIdShiftType);
            tPars.AddDateTime("NOW", DateTime.Now);
            return aDb.GetLongResult(tSql, tPars) > 0;
        }
    }
}
