/*
 * Builds change markers for limit data. Each method collects the shift rows that are valid at the
 * current moment (DateTime.Now lies between VALIDFROM and VALIDTO) for collateral, covenants, one
 * attribute, one attribute group or a set of groups, and reduces them to one of three markers.
 * IDSHIFTTYPE 1 rows count for every user. Type 3 rows count only when isrEssApprovalFolder
 * reports the user in the sales group, and type 2 rows only when it reports the risk group. Type 1
 * together with a counted type 2 or 3 gives "all", type 1 alone gives "big", a counted type 2 or 3
 * alone gives "small", and the HTML variants turn that into an img tag for i_change<marker>.gif.
 * The methods are static and keep no state between calls.
 */
using System;
using cz.belletix.db;
using System.Data;
using System.Net;

namespace cz.belletix.ISRCorporateBase
{
    public partial class isrLimit : isrDocumentItem
    {
        #region Změny atributů

        /// <summary>
        /// Gathers shifts from three places, all tied to the document item through
        /// ID_CORPLIMITCOLLATERALREL rows valid now: property shifts on the linked collateral,
        /// relation shifts on that collateral, and relation shifts on the link rows themselves.
        /// </summary>
        public static string GetLimitCollateralShiftString(DBLib aDb, long aIdDocumentItem, long aIdUser)
        {
            // Both flags start as plain group membership and are narrowed after the query to
            // whether a shift of the matching type also exists.
            bool picSales = isrEssApprovalFolder.IsUserInSalesGroup(aDb, aIdUser);
            bool picRisc = isrEssApprovalFolder.IsUserInRiscGroup(aDb, aIdUser);

            // UNION removes duplicate rows, so the result holds at most one row per IDSHIFTTYPE
            // value; only the presence of a type is tested afterwards, so that is enough.
            string query = @"SELECT IDSHIFTTYPE FROM ID_SHIFTPROPERTY WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND TABLENAME = 'ID_CORPLIMITCOLLATERAL' AND ID0 IN 
								(SELECT IDCORPLIMITCOLLATERAL FROM ID_CORPLIMITCOLLATERALREL WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO) 
									UNION 
								SELECT IDSHIFTTYPE FROM ID_SHIFTRELATION WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND TABLENAME = 'ID_CORPLIMITCOLLATERAL' AND ID0 IN 
								(SELECT IDCORPLIMITCOLLATERAL FROM ID_CORPLIMITCOLLATERALREL WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO) 
									UNION 
								SELECT IDSHIFTTYPE FROM ID_SHIFTRELATION WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND TABLENAME = 'ID_CORPLIMITCOLLATERALREL' AND ID0 IN 
								(SELECT IDCORPLIMITCOLLATERALREL FROM ID_CORPLIMITCOLLATERALREL WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO)";

            DataTable shifts = new DataTable();
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("IDDI", aIdDocumentItem);
            // One DateTime.Now value is bound to @NOW, so every branch of the query tests validity
            // at the same instant.
            pars.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(shifts, query, pars);

            // With no shift at all no marker is shown, whatever groups the user belongs to.
            if (shifts.Rows.Count == 0)
                return string.Empty;

            bool changeBig = shifts.Select("IDSHIFTTYPE = 1").Length > 0;

            // Example: a sales-group user whose item has only type 2 rows ends with picSales
            // false, and a non-sales user keeps picSales false even when type 3 rows exist.
            picSales = picSales && shifts.Select("IDSHIFTTYPE = 3").Length > 0;
            picRisc = picRisc && shifts.Select("IDSHIFTTYPE = 2").Length > 0;

            if (changeBig)
            {
                if (picSales || picRisc)
                    return "<img src=\"../images/cs-cz/i_changeall.gif\"/>";
            }

            // Reached only when the combined case above did not return, so at this point changeBig
            // alone decides the "big" image.
            if (changeBig && !picSales && !picRisc)
                return "<img src=\"../images/cs-cz/i_changebig.gif\"/>";

            // By now changeBig is always false, because both changeBig branches have returned.
            if (!changeBig)
            {
                if (picSales || picRisc)
                    return "<img src=\"../images/cs-cz/i_changesmall.gif\"/>";
            }
            // Returned when only type 2 or 3 shifts exist and the user lacks the matching group.
            return string.Empty;
        }

        /// <summary>
        /// Same marker rules as GetLimitCollateralShiftString. The shift sources differ: property
        /// shifts on partner covenants matched to ID_COVENANTPARTNERREL by both covenant and
        /// partner, relation shifts on the covenant-partner links, and relation shifts on the
        /// covenants those links point to.
        /// </summary>
        public static string GetLimitCovenantShiftString(DBLib aDb, long aIdDocumentItem, long aIdUser)
        {
            bool picSales = isrEssApprovalFolder.IsUserInSalesGroup(aDb, aIdUser);
            bool picRisc = isrEssApprovalFolder.IsUserInRiscGroup(aDb, aIdUser);

            string query = @"SELECT IDSHIFTTYPE FROM ID_SHIFTPROPERTY WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND TABLENAME = 'ID_CORPLIMITPARTNERCOVENANT' AND ID0 IN 
								(SELECT C.IDCORPLIMITPARTNERCOVENANT FROM ID_CORPLIMITPARTNERCOVENANT C JOIN ID_COVENANTPARTNERREL R ON (R.IDCORPLIMITCOVENANT = C.IDCORPLIMITCOVENANT AND R.IDPARTNER = C.IDPARTNER) 
								WHERE R.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO) 
									UNION 
								SELECT IDSHIFTTYPE FROM ID_SHIFTRELATION WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND TABLENAME = 'ID_COVENANTPARTNERREL' AND ID0 IN 
								(SELECT IDCOVENANTPARTNERREL FROM ID_COVENANTPARTNERREL WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO) 
									UNION 
								SELECT IDSHIFTTYPE FROM ID_SHIFTRELATION WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND TABLENAME = 'ID_CORPLIMITCOVENANT' AND ID0 IN 
								(SELECT IDCORPLIMITCOVENANT FROM ID_COVENANTPARTNERREL WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO)";

            DataTable shifts = new DataTable();
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("IDDI", aIdDocumentItem);
            pars.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(shifts, query, pars);

            // No valid shift on any of the covenant sources means no image.
            if (shifts.Rows.Count == 0)
                return string.Empty;

            bool changeBig = shifts.Select("IDSHIFTTYPE = 1").Length > 0;

            picSales = picSales && shifts.Select("IDSHIFTTYPE = 3").Length > 0;
            picRisc = picRisc && shifts.Select("IDSHIFTTYPE = 2").Length > 0;

            // Type 1 together with a counted type 2 or 3 gives i_changeall; type 1 alone falls
            // through to i_changebig below.
            if (changeBig)
            {
                if (picSales || picRisc)
                    return "<img src=\"../images/cs-cz/i_changeall.gif\"/>";
            }

            if (changeBig && !picSales && !picRisc)
                return "<img src=\"../images/cs-cz/i_changebig.gif\"/>";

            if (!changeBig)
            {
                if (picSales || picRisc)
                    return "<img src=\"../images/cs-cz/i_changesmall.gif\"/>";
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads whole ID_SHIFTATTRIBUTE rows rather than just the type, because the title shows
        /// the stored ORIGINALVALUE. aAttrType and aListCode matter only for turning stored
        /// multi-list ids into readable text, and aCodeLanguage is passed only to the list-name
        /// lookup.
        /// </summary>
        public static string GetAttributeShiftString(DBLib aDb, object aIdAttribute, string aAttrType, string aListCode, long aIdUser, string aCodeLanguage)
        {
            // The id can come straight from a data row, so both null and DBNull.Value mean there
            // is no attribute and therefore no marker.
            if (aIdAttribute == null || aIdAttribute == DBNull.Value)
                return string.Empty;

            bool picSales = isrEssApprovalFolder.IsUserInSalesGroup(aDb, aIdUser);
            bool picRisc = isrEssApprovalFolder.IsUserInRiscGroup(aDb, aIdUser);

            // Unlike the UNION queries elsewhere this can return several rows of one type; the
            // title later uses only the first row of each type.
            string query = @"SELECT * FROM ID_SHIFTATTRIBUTE WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND ID0 = @ID";

            DataTable shifts = new DataTable();
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("ID", aIdAttribute);
            pars.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(shifts, query, pars);

            if (shifts.Rows.Count == 0)
                return string.Empty;

            // For a multi-list attribute ORIGINALVALUE holds a comma-separated list of ids, which
            // is replaced by the matching display texts so the title shows names instead of
            // numbers.
            if (aAttrType == "MULTILIST")
            {
                foreach (DataRow row in shifts.Rows)
                {
                    // Rows with an empty ORIGINALVALUE are left as they are, so their title part
                    // ends after the label.
                    if (row["ORIGINALVALUE"].ToString().Length > 0)
                    {
                        // Example: "12,15" splits into "12" and "15"; each is looked up and the
                        // results are joined as "text12, text15", because the separator is added
                        // only once value is non-empty.
                        string[] orgVals = row["ORIGINALVALUE"].ToString().Split(',');
                        string value = string.Empty;

                        foreach (object orgVal in orgVals)
                        {
                            if (value.Length > 0)
                                value += ", ";

                            switch (aListCode)
                            {
                                // Both currency list codes use the currency code lookup, which
                                // needs a numeric id; Convert.ToInt64 throws FormatException for
                                // an entry that is not a number.
                                case "CURRENCY":
                                case "CURRENCY3":
                                    value += RB.Isor.Common.Lists.Currency.GetCurrencyCode(aDb, Convert.ToInt64(orgVal));
                                    break;
                                case "BANK":
                                    value += Lib.GetBankItemCodeCombi(aDb, orgVal);
                                    break;
                                default:
                                    // Any other list code resolves the id through the generic
                                    // list-item name lookup in the requested language.
                                    value += Lib.GetListItemName(aDb, aListCode, orgVal, aCodeLanguage);
                                    break;
                            }
                        }
                        // The converted text is written only into this local DataTable, before the
                        // type filters below, so the rows they return already carry the readable
                        // value.
                        row["ORIGINALVALUE"] = value;
                    }
                }
            }

            // Splits the rows by type; each [0] index below is reached only when the matching flag
            // guarantees that array has at least one row.
            DataRow[] bigShifts = shifts.Select("IDSHIFTTYPE = 1");
            DataRow[] salesShifts = shifts.Select("IDSHIFTTYPE = 3");
            DataRow[] riscShifts = shifts.Select("IDSHIFTTYPE = 2");

            bool changeBig = bigShifts.Length > 0;
            picSales = picSales && salesShifts.Length > 0;
            picRisc = picRisc && riscShifts.Length > 0;

            if (changeBig)
            {
                // Title for the combined case: the first type 1 original value, then a line for
                // the risk-group part and one for the sales-group part when each was counted;
                // HtmlEncode keeps quotes or angle brackets in values from breaking the title
                // attribute.
                if (picSales || picRisc)
                    return  "<img src=\"../images/cs-cz/i_changeall.gif\" title=\"" +
                            WebUtility.HtmlEncode(
                            "Velká změna - původní hodnota: " + bigShifts[0]["ORIGINALVALUE"].ToString() +
                            (picRisc ? "\nZměna na obchodě - Původní hodnota: " + riscShifts[0]["ORIGINALVALUE"].ToString() : "") +
                            (picSales ? "\nZměna na risku - Původní hodnota: " + salesShifts[0]["ORIGINALVALUE"].ToString() : "")) +
                            "\" />";
            }

            // Only type 1 counted, so the title carries just the first type 1 original value.
            if (changeBig && !picSales && !picRisc)
                return "<img src=\"../images/cs-cz/i_changebig.gif\" title=\"" + 
                    WebUtility.HtmlEncode("Velká změna - původní hodnota: " + bigShifts[0]["ORIGINALVALUE"].ToString()) +
                    "\" />";

            if (!changeBig)
            {
                // The newline between the two parts is added only when both were counted, so a
                // single part gives a one-line title.
                if (picSales || picRisc)
                    return "<img src=\"../images/cs-cz/i_changesmall.gif\" title=\"" +
                        WebUtility.HtmlEncode(
                        (picRisc ? "Změna na obchodě - Původní hodnota: " + riscShifts[0]["ORIGINALVALUE"].ToString() : "") +
                        (picRisc && picSales ? "\n" : "") +
                        (picSales ? "Změna na risku - Původní hodnota: " + salesShifts[0]["ORIGINALVALUE"].ToString() : "")) +
                        "\" />";
            }
            return string.Empty;
        }

        /// <summary>
        /// Combines three sources for one attribute group: relation shifts on the group itself,
        /// shifts on attributes in the group, and added or removed partner relations. Returns an
        /// image whose title spells out what changed, or an empty string.
        /// </summary>
        public static string GetAttrGroupShiftString(DBLib aDb, object aIdAttrGroup, long aIdUser)
        {
            if (aIdAttrGroup == null || aIdAttrGroup == DBNull.Value)
                return string.Empty;

            bool picSales = isrEssApprovalFolder.IsUserInSalesGroup(aDb, aIdUser);
            bool picRisc = isrEssApprovalFolder.IsUserInRiscGroup(aDb, aIdUser);


            // IDSHIFTRELTYPE is kept here so the title can tell whether the group heading was
            // added or removed.
            string query = @"SELECT IDSHIFTTYPE, IDSHIFTRELTYPE FROM ID_SHIFTRELATION 
								WHERE TABLENAME = 'ID_CORPLIMITATTRGROUP' AND ID0 = @IDAG AND @NOW BETWEEN VALIDFROM AND VALIDTO";

            DataTable shifts = new DataTable();
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("IDAG", aIdAttrGroup);
            pars.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(shifts, query, pars);

            // Only attributes valid now that also have a shift valid now are returned; their type
            // is all that is needed.
            query = @"SELECT S.IDSHIFTTYPE FROM ID_CORPLIMITATTRIBUTE A 
							 JOIN ID_SHIFTATTRIBUTE S ON (S.ID0 = A.IDCORPLIMITATTRIBUTE) 
							 WHERE A.IDCORPLIMITATTRGROUP = @IDAG AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO 
							 AND @NOW BETWEEN S.VALIDFROM AND S.VALIDTO";

            DataTable attrShifts = new DataTable();
            // Each query gets its own ParameterCollection bound with the same two names and
            // values.
            pars = new ParameterCollection(aDb);
            pars.AddLong("IDAG", aIdAttrGroup);
            pars.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(attrShifts, query, pars);

            // The DECODE picks the partner's NAME when IDPARTNERTYPE is 1 or 3, or when it is 4
            // and IDPARTNERTYPE2 is 1 or 3; every other case gets SURNAME, a space and FIRSTNAME1.
            // Unlike the other two queries, only the shift relation is checked against @NOW here,
            // not the partner link.
            query = @"SELECT PR.IDATTRGROUPPARTNERREL, R.IDSHIFTTYPE, R.IDSHIFTRELTYPE, P.IDPARTNER, 
						 DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNER 
						 FROM ID_ATTRGROUPPARTNERREL PR 
						 JOIN ID_SHIFTRELATION R ON (R.ID0 = PR.IDATTRGROUPPARTNERREL) 
						 JOIN RM_PARTNER P ON (P.IDPARTNER = PR.IDPARTNER) 
						 WHERE PR.IDCORPLIMITATTRGROUP = @IDAG 
						 AND R.TABLENAME = 'ID_ATTRGROUPPARTNERREL' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";

            DataTable partShifts = new DataTable();
            pars = new ParameterCollection(aDb);
            pars.AddLong("IDAG", aIdAttrGroup);
            pars.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(partShifts, query, pars);

            string picString = string.Empty;

            DataRow[] bigChange = shifts.Select("IDSHIFTTYPE = 1");
            DataRow[] salesChange = shifts.Select("IDSHIFTTYPE = 3");
            DataRow[] riscChange = shifts.Select("IDSHIFTTYPE = 2");

            DataRow[] bigAttrChange = attrShifts.Select("IDSHIFTTYPE = 1");
            DataRow[] salesAttrChange = attrShifts.Select("IDSHIFTTYPE = 3");
            DataRow[] riscAttrChange = attrShifts.Select("IDSHIFTTYPE = 2");

            // The relation-type constants are concatenated into the DataTable filter, so partner
            // shifts end up in six arrays: one per type for added links and one per type for
            // removed links.
            DataRow[] partAddBig = partShifts.Select("IDSHIFTTYPE = 1 AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_ADDED);
            DataRow[] partAddSales = partShifts.Select("IDSHIFTTYPE = 3 AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_ADDED);
            DataRow[] partAddRisc = partShifts.Select("IDSHIFTTYPE = 2 AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_ADDED);

            DataRow[] partRemBig = partShifts.Select("IDSHIFTTYPE = 1 AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_REMOVED);
            DataRow[] partRemSales = partShifts.Select("IDSHIFTTYPE = 3 AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_REMOVED);
            DataRow[] partRemRisc = partShifts.Select("IDSHIFTTYPE = 2 AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_REMOVED);

            // changeBig counts type 1 from any source regardless of the user, while changeSmall
            // requires a type 3 or type 2 hit from any source together with membership in the
            // matching group.
            bool changeBig = bigChange.Length > 0 || bigAttrChange.Length > 0 || partAddBig.Length > 0 || partRemBig.Length > 0;
            bool changeSmall = (picSales && (salesChange.Length > 0 || salesAttrChange.Length > 0 || partAddSales.Length > 0 || partRemSales.Length > 0)) ||
                (picRisc && (riscChange.Length > 0 || riscAttrChange.Length > 0 || partAddRisc.Length > 0 || partRemRisc.Length > 0));

            if (changeBig || changeSmall)
            {
                // Example: changeBig true and changeSmall false gives "big", which later forms
                // i_changebig.gif.
                string changeType = changeBig && changeSmall ? "all" :
                                    changeBig ? "big" :
                                    "small";

                string toolTip = string.Empty;
                if (changeBig)
                {
                    toolTip += "Velká změna: ";
                    // A type 1 shift on the group itself takes precedence. Only its first row's
                    // IDSHIFTRELTYPE is checked, any value other than SHIFTRELTYPE_ADDED is
                    // labelled as removed, and partner or attribute details are then left out of
                    // this section.
                    if (bigChange.Length > 0)
                        toolTip += Convert.ToInt64(bigChange[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED ? "Nový nadpis" : "Odebraný nadpis";
                    else
                    {
                        if (partAddBig.Length > 0)
                        {
                            toolTip += "\nPřidán čerpající: ";
                            foreach (DataRow row in partAddBig)
                                toolTip += row["PARTNER"].ToString() + ", ";
                            // Removes the trailing ", " left by the loop; partners A and B give
                            // "\nPřidán čerpající: A, B".
                            toolTip = toolTip.Remove(toolTip.Length - 2);
                        }
                        if (partRemBig.Length > 0)
                        {
                            toolTip += "\nOdebrán čerpající: ";
                            foreach (DataRow row in partRemBig)
                                toolTip += row["PARTNER"].ToString() + ", ";
                            toolTip = toolTip.Remove(toolTip.Length - 2);
                        }
                        if (bigAttrChange.Length > 0)
                            toolTip += "\nZměna v atributu nadpisu";
                    }
                }

                if (changeSmall)
                {
                    // The risk-group section is written before the sales-group section, and each
                    // is preceded by a newline only when the title already has text.
                    if (picRisc)
                    {
                        if (riscChange.Length > 0 || riscAttrChange.Length > 0 || partAddRisc.Length > 0 || partRemRisc.Length > 0)
                        {
                            if (toolTip.Length > 0)
                                toolTip += "\n";

                            toolTip += "Změna na Obchodě: ";

                            // Same precedence as the type 1 section: a type 2 shift on the group
                            // reports only added or removed heading.
                            if (riscChange.Length > 0)
                                toolTip += Convert.ToInt64(riscChange[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED ? "Nový nadpis" : "Odebraný nadpis";
                            else
                            {
                                if (partAddRisc.Length > 0)
                                {
                                    toolTip += "\nPřidán čerpající: ";
                                    foreach (DataRow row in partAddRisc)
                                        toolTip += row["PARTNER"].ToString() + ", ";
                                    toolTip = toolTip.Remove(toolTip.Length - 2);
                                }
                                if (partRemRisc.Length > 0)
                                {
                                    toolTip += "\nOdebrán čerpající: ";
                                    foreach (DataRow row in partRemRisc)
                                        toolTip += row["PARTNER"].ToString() + ", ";
                                    toolTip = toolTip.Remove(toolTip.Length - 2);
                                }
                                if (riscAttrChange.Length > 0)
                                    toolTip += "\nZměna v atributu nadpisu";
                            }
                        }
                    }

                    if (picSales)
                    {
                        if (salesChange.Length > 0 || salesAttrChange.Length > 0 || partAddSales.Length > 0 || partRemSales.Length > 0)
                        {
                            if (toolTip.Length > 0)
                                toolTip += "\n";

                            toolTip += "Změna na Risku: ";

                            // Same precedence for type 3: a shift on the group itself suppresses
                            // the partner and attribute details.
                            if (salesChange.Length > 0)
                                toolTip += Convert.ToInt64(salesChange[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED ? "Nový nadpis" : "Odebraný nadpis";
                            else
                            {
                                if (partAddSales.Length > 0)
                                {
                                    toolTip += "\nPřidán čerpající: ";
                                    foreach (DataRow row in partAddSales)
                                        toolTip += row["PARTNER"].ToString() + ", ";
                                    toolTip = toolTip.Remove(toolTip.Length - 2);
                                }
                                if (partRemSales.Length > 0)
                                {
                                    toolTip += "\nOdebrán čerpající: ";
                                    foreach (DataRow row in partRemSales)
                                        toolTip += row["PARTNER"].ToString() + ", ";
                                    toolTip = toolTip.Remove(toolTip.Length - 2);
                                }
                                if (salesAttrChange.Length > 0)
                                    toolTip += "\nZměna v atributu nadpisu";
                            }
                        }
                    }
                }

                // changeType supplies the file name suffix, so the image is i_changeall,
                // i_changebig or i_changesmall, and the title is HTML-encoded.
                picString = "<img src=\"../images/cs-cz/i_change" + changeType + ".gif\" title=\"" + WebUtility.HtmlEncode(toolTip) + "\" />";
            }
            // Stays empty when neither a type 1 change nor a counted type 2 or 3 change was found.
            return picString;
        }

        /// <summary>
        /// Returns "all", "big", "small" or an empty string for a whole set of attribute groups,
        /// and builds the tooltip in aToolTip. Groups in aGroupsWithDeleted are searched only for
        /// removal relations, and their names are listed. Groups in aGroups are searched across
        /// group relations, attribute shifts and partner relations, but only to set flags. Both
        /// results are merged before the marker is chosen.
        /// </summary>
        public static string GetSuperGroupShiftString(DBLib aDb, DataTable aGroups, long aIdUser, string aLanguage, DataTable aGroupsWithDeleted, out string aToolTip)
        {
            // An out parameter must be assigned before any return, including the early one below.
            aToolTip = string.Empty;

            // Only when both tables are empty is the method left without running any query.
            if (aGroups.Rows.Count == 0 && aGroupsWithDeleted.Rows.Count == 0)
                return string.Empty;

            bool changeBig = false;
            bool changeSales = false;
            bool changeRisc = false;

            bool picSales = isrEssApprovalFolder.IsUserInSalesGroup(aDb, aIdUser);
            bool picRisc = isrEssApprovalFolder.IsUserInRiscGroup(aDb, aIdUser);

            string grIdsDeleted = string.Empty;

            // Builds a numeric id list such as "5, 7"; with no rows it becomes "NULL", so the IN
            // (NULL) condition matches nothing and the query returns an empty table.
            foreach (DataRow row in aGroupsWithDeleted.Rows)
                grIdsDeleted += (grIdsDeleted.Length > 0 ? ", " : "") + Convert.ToInt64(row["IDCORPLIMITATTRGROUP"]).ToString();
            if (grIdsDeleted.Length == 0)
                grIdsDeleted = "NULL";

            // aLanguage "CZ" selects the Czech group-name column and any other value selects the
            // English one; only relations of type SHIFTRELTYPE_REMOVED are fetched.
            string query = @"SELECT r.idshifttype, t." + (aLanguage == "CZ" ? "groupnamecz" : "groupnameeng") + @" groupname 
								 FROM Id_Shiftrelation r 
								 JOIN ID_CORPLIMITATTRGROUP a on a.idcorplimitattrgroup = r.id0 
								 JOIN id_limattrgrouptype t on t.idlimattrgrouptype = a.idlimattrgrouptype 
								 WHERE r.TABLENAME = 'ID_CORPLIMITATTRGROUP' AND ID0 IN (" + grIdsDeleted + @") AND r.idshiftreltype = " + SHIFTRELTYPE_REMOVED + @" 
								 AND @NOW BETWEEN r.VALIDFROM AND r.VALIDTO ";

            DataTable adGr = new DataTable();
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(adGr, query, pars);

            // Type 1 removals count for every user, while type 3 and type 2 removals count only
            // for members of the matching group.
            bool changeBigDel = adGr.Select("IDSHIFTTYPE = 1").Length > 0;
            bool picSalesDel = picSales && adGr.Select("IDSHIFTTYPE = 3").Length > 0;
            bool picRiscDel = picRisc && adGr.Select("IDSHIFTTYPE = 2").Length > 0;

            if (changeBigDel)
            {
                foreach (DataRow row in adGr.Select("IDSHIFTTYPE = 1"))
                {
                    // The first name of each kind gets the full label and later names are appended
                    // with ", "; Contains on the label text is what detects that the label has
                    // already been written.
                    if (!aToolTip.Contains("Velká změna"))
                        aToolTip += "Velká změna - odstraněna skupina: " + row["groupname"].ToString();
                    else
                        aToolTip += ", " + row["groupname"].ToString();
                }
            }

            if (picSalesDel)
            {
                foreach (DataRow row in adGr.Select("IDSHIFTTYPE = 3"))
                {
                    if (!aToolTip.Contains("Změna na risku"))
                        aToolTip += "Změna na risku - odstraněna skupina: " + row["groupname"].ToString();
                    else
                        aToolTip += ", " + row["groupname"].ToString();
                }
            }

            if (picRiscDel)
            {
                foreach (DataRow row in adGr.Select("IDSHIFTTYPE = 2"))
                {
                    if (!aToolTip.Contains("Změna na obchodě"))
                        aToolTip += "Změna na obchodě - odstraněna skupina: " + row["groupname"].ToString();
                    else
                        aToolTip += ", " + row["groupname"].ToString();
                }
            }

            // The live-group query is skipped when aGroups is empty, since its IN lists would
            // otherwise have no ids.
            if (aGroups.Rows.Count > 0)
            {
                string grIds = string.Empty;
                foreach (DataRow row in aGroups.Rows)
                    grIds += (grIds.Length > 0 ? ", " : "") + Convert.ToInt64(row["IDCORPLIMITATTRGROUP"]).ToString();

                // UNION of relation shifts on the groups, shifts on their attributes and shifts on
                // their partner links; only distinct types come back.
                query = @"SELECT IDSHIFTTYPE FROM ID_SHIFTRELATION 
							WHERE TABLENAME = 'ID_CORPLIMITATTRGROUP' AND ID0 IN (" + grIds + @") 
							AND @NOW BETWEEN VALIDFROM AND VALIDTO 
								UNION 
							SELECT S.IDSHIFTTYPE FROM ID_CORPLIMITATTRIBUTE A 
							JOIN ID_SHIFTATTRIBUTE S ON (S.ID0 = A.IDCORPLIMITATTRIBUTE) 
							WHERE A.IDCORPLIMITATTRGROUP IN (" + grIds + @") 
							AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO 
							AND @NOW BETWEEN S.VALIDFROM AND S.VALIDTO 
								UNION 
							SELECT R.IDSHIFTTYPE FROM ID_ATTRGROUPPARTNERREL PR 
							JOIN ID_SHIFTRELATION R ON (R.ID0 = PR.IDATTRGROUPPARTNERREL) 
							JOIN RM_PARTNER P ON (P.IDPARTNER = PR.IDPARTNER) 
							WHERE R.TABLENAME = 'ID_ATTRGROUPPARTNERREL' AND PR.IDCORPLIMITATTRGROUP IN (" + grIds + @")   
							AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";

                DataTable shifts = new DataTable();
                pars = new ParameterCollection(aDb);
                pars.AddDateTime("NOW", DateTime.Now);
                aDb.FillDataTable(shifts, query, pars);

                if (shifts.Rows.Count > 0)
                {
                    changeBig = shifts.Select("IDSHIFTTYPE = 1").Length > 0;
                    changeSales = shifts.Select("IDSHIFTTYPE = 3").Length > 0;
                    changeRisc = shifts.Select("IDSHIFTTYPE = 2").Length > 0;
                }
            }

            // A deleted group with a type 1 removal makes the result big even when the live groups
            // show no type 1 shift.
            changeBig = changeBigDel ? true : changeBig;
            // The result is true when a deleted group carries a type 3 shift this user sees, or
            // when the live groups carry one and the user is in the sales group.
            picSales = picSalesDel || (picSales && changeSales);
            // This applies the same rule to the risk side, combining the deleted-group result
            // with changeRisc from the live groups in aGroups.
            picRisc = picRiscDel || (picRisc && changeRisc);

            if (changeBig)
            {
                if (picSales || picRisc)
                {
                    // Appends the plain label only when no deleted-group text already carries it,
                    // for example when the type 1 hit came only from the live groups.
                    aToolTip += !aToolTip.Contains("Velká změna") ? "Velká změna" : "";
                    return "all";
                }
            }

            if (changeBig && !picSales && !picRisc)
            {
                aToolTip += !aToolTip.Contains("Velká změna") ? "Velká změna" : "";
                return "big";
            }

            if (!changeBig)
            {
                if (picSales || picRisc)
                {
                    // Contains is case-sensitive, so "Velká změna" does not match "Změna"; the
                    // label is appended unless a risk- or sales-group removal line is already
                    // present.
                    aToolTip += !aToolTip.Contains("Změna") ? "Změna" : "";
                    return "small";
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Same decision as GetSuperGroupShiftString for live groups only, without deleted groups
        /// or a tooltip, returning "none" where that method returns an empty string.
        /// </summary>
        public static string GetSuperGroupShift(DBLib aDb, DataTable aGroups, long aIdUser)
        {
            // An empty group table means "none" without querying, which also avoids an empty IN
            // list.
            if (aGroups.Rows.Count == 0)
                return "none";

            bool picSales = isrEssApprovalFolder.IsUserInSalesGroup(aDb, aIdUser);
            bool picRisc = isrEssApprovalFolder.IsUserInRiscGroup(aDb, aIdUser);

            string grIds = string.Empty;
            // Ids go through Convert.ToInt64 before being joined, so the list holds only numbers,
            // for example "5, 7".
            foreach (DataRow row in aGroups.Rows)
                grIds += (grIds.Length > 0 ? ", " : "") + Convert.ToInt64(row["IDCORPLIMITATTRGROUP"]).ToString();

            string query = @"SELECT IDSHIFTTYPE FROM ID_SHIFTRELATION 
							WHERE TABLENAME = 'ID_CORPLIMITATTRGROUP' AND ID0 IN (" + grIds + @") 
							AND @NOW BETWEEN VALIDFROM AND VALIDTO 
								UNION 
							SELECT S.IDSHIFTTYPE FROM ID_CORPLIMITATTRIBUTE A 
							JOIN ID_SHIFTATTRIBUTE S ON (S.ID0 = A.IDCORPLIMITATTRIBUTE) 
							WHERE A.IDCORPLIMITATTRGROUP IN (" + grIds + @") 
							AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO 
							AND @NOW BETWEEN S.VALIDFROM AND S.VALIDTO 
								UNION 
							SELECT R.IDSHIFTTYPE FROM ID_ATTRGROUPPARTNERREL PR 
							JOIN ID_SHIFTRELATION R ON (R.ID0 = PR.IDATTRGROUPPARTNERREL) 
							JOIN RM_PARTNER P ON (P.IDPARTNER = PR.IDPARTNER) 
							WHERE R.TABLENAME = 'ID_ATTRGROUPPARTNERREL' AND PR.IDCORPLIMITATTRGROUP IN (" + grIds + @") 
							AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";

            DataTable shifts = new DataTable();
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(shifts, query, pars);

            // No valid shift across the three sources gives "none".
            if (shifts.Rows.Count == 0)
                return "none";

            bool changeBig = shifts.Select("IDSHIFTTYPE = 1").Length > 0;

            picSales = picSales && shifts.Select("IDSHIFTTYPE = 3").Length > 0;
            picRisc = picRisc && shifts.Select("IDSHIFTTYPE = 2").Length > 0;

            // Type 1 plus a counted type 2 or 3 gives "all"; type 1 alone gives "big" on the next
            // check.
            if (changeBig)
            {
                if (picSales || picRisc)
                    return "all";
            }

            if (changeBig && !picSales && !picRisc)
                return "big";

            if (!changeBig)
            {
                if (picSales || picRisc)
                    return "small";
            }
            // Reached when only type 2 or 3 shifts exist and the user lacks the matching group.
            return "none";
        }
        #endregion
    }
}
