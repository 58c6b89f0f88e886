/*
 * Builds, for one limit document item, readable descriptions of how each limit property, partner
 * list and sublimit list differs from its original value, grouped by shift type.
 * GetLimitBasicInfoShifts loads the shift rows and works out from the user's groups which shifts
 * they may see. It then fills a Hashtable keyed by display field. Each value is either "none" or
 * "kind|text", where kind is "big", "small" or "all", produced by PropertyShiftString with
 * ArrangePropertyShiftString, by LimitPartnerShiftString or by SubLimitShiftString. IDSHIFTTYPE 1
 * is shown to everyone; types 2 and 3 are shown crosswise, so sales users see type 3 and risk
 * users see type 2. Two private writers add rows to ID_SHIFTLIMPARTNER and close their validity.
 */
using cz.belletix.db;
using cz.belletix.isor.Utils;
using RB.Isor.Common.Lists;
using System;
using System.Collections;
using System.Data;


namespace cz.belletix.ISRCorporateBase
{
    public partial class isrLimit : isrDocumentItem
    {
        /// <summary>
        /// Returns one entry per display field, each computed eagerly with several database
        /// lookups. A caller tells a field with no visible shift by the literal "none" rather than
        /// by a missing key. The two fixed "none" entries are never computed.
        /// </summary>
        public static Hashtable GetLimitBasicInfoShifts(DBLib aDb, long aIdDocumentItem, long aIdUser, string aLanguage)
        {
            // The two flags are independent. A user in both groups sees type 2 and type 3 shifts.
            // A user in neither group sees only type 1 shifts, because every crosswise check below
            // is gated by one of these flags.
            bool forBusiness = isrEssApprovalFolder.IsUserInSalesGroup(aDb, aIdUser);
            bool forRisc = isrEssApprovalFolder.IsUserInRiscGroup(aDb, aIdUser);
            // Shift rows come from two sources and are merged into one table. Each later lookup
            // filters by COLUMNNAME, so a property code is found whichever source held it.
            DataTable shifts = GetShiftProperty(aDb, "ID_CORPLIMITPROPERTY", aIdDocumentItem);
            shifts.Merge(GetShiftProperty(aDb, "ID_VALUE", aIdDocumentItem));

            // The second argument is the column code matched against COLUMNNAME. The third is a
            // letter that picks the ORIGINALNVALUE, ORIGINALSVALUE or ORIGINALDVALUE column. The
            // fourth is a list code that turns a stored id into a name; null means the raw value
            // is printed.
            Hashtable LimitShifts = new Hashtable(30)
            {
                { "OutstandE", PropertyShiftString(aDb, "OUTSTANDEUR", "N", null, shifts, forBusiness, forRisc, aLanguage) },
                { "ExistingE", PropertyShiftString(aDb, "EXISTINGEUR", "N", null, shifts, forBusiness, forRisc, aLanguage) },
                { "ChangeE", PropertyShiftString(aDb, "CHANGEEUR", "N", null, shifts, forBusiness, forRisc, aLanguage) },
                { "NewE", PropertyShiftString(aDb, "NEWEUR", "N", null, shifts, forBusiness, forRisc, aLanguage) },
                { "Outstand", PropertyShiftString(aDb, "OUTSTANDCZK", "N", null, shifts, forBusiness, forRisc, aLanguage) },
                { "Existing", PropertyShiftString(aDb, "EXISTINGCZK", "N", null, shifts, forBusiness, forRisc, aLanguage) },
                { "Change", PropertyShiftString(aDb, "CHANGECZK", "N", null, shifts, forBusiness, forRisc, aLanguage) },
                { "New", PropertyShiftString(aDb, "NEWCZK", "N", null, shifts, forBusiness, forRisc, aLanguage) },
                { "LimitTree", PropertyShiftString(aDb, "IDLIMITTREE", "N", "C_TC_LIMITTREE", shifts, forBusiness, forRisc, aLanguage) },
                { "RequestType", PropertyShiftString(aDb, "IDREQUESTTYPE", "S", "C_TC_REQUESTTYPE", shifts, forBusiness, forRisc, aLanguage) },
                { "ProductRCCG", PropertyShiftString(aDb, "IDPRODUCTRCCG", "N", "C_TC_PRODUCTRCCG", shifts, forBusiness, forRisc, aLanguage) },
                { "ProductType", PropertyShiftString(aDb, "IDPRODUCTTYPE", "N", "C_TC_PRODUCTTYPE", shifts, forBusiness, forRisc, aLanguage) },
                { "Product", PropertyShiftString(aDb, "IDPRODUCT", "N", "C_TC_PG_1", shifts, forBusiness, forRisc, aLanguage) },
                { "Name", PropertyShiftString(aDb, "LIMITNAME", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "System", PropertyShiftString(aDb, "IDBANKSYSTEM", "N", "MIDAS_TS", shifts, forBusiness, forRisc, aLanguage) },
                { "Currency", PropertyShiftString(aDb, "IDLIMITCURRENCY", "N", "CURRENCY", shifts, forBusiness, forRisc, aLanguage) },
                { "Commited", PropertyShiftString(aDb, "IDCOMMITED", "N", "C_TC_COMMITED", shifts, forBusiness, forRisc, aLanguage) },
                { "Variable", PropertyShiftString(aDb, "IDVARIABLE", "N", "C_TC_VARIABLE", shifts, forBusiness, forRisc, aLanguage) },
                { "VariableDescr", PropertyShiftString(aDb, "VARIABLEDESCR", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "CreditPurpose", PropertyShiftString(aDb, "IDCREDITPURPOSE", "N", "C_TC_PURPOSE", shifts, forBusiness, forRisc, aLanguage) },
                { "WcFinSpec", PropertyShiftString(aDb, "IDWCFINSPEC", "N", "C_TC_WCFINSPEC", shifts, forBusiness, forRisc, aLanguage) },
                { "SpecPartAgrmt", PropertyShiftString(aDb, "SPECPARTAGRMT", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "SpecInvest", PropertyShiftString(aDb, "SPECINVEST", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "FinInclVat", PropertyShiftString(aDb, "FININCLVAT", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "SpecFinancing", PropertyShiftString(aDb, "IDSPECFINANCING", "N", "C_TC_SPECFIN", shifts, forBusiness, forRisc, aLanguage) },
                { "SpecWorks", PropertyShiftString(aDb, "SPECWORKS", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "SpecRe", PropertyShiftString(aDb, "SPECRE", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "Purpose", PropertyShiftString(aDb, "PURPOSE", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "RefinPurpRel", PropertyShiftString(aDb, "IDREFINPURPREL", "N", "C_TC_REFINPREL", shifts, forBusiness, forRisc, aLanguage) },
                { "RefinCreditor", PropertyShiftString(aDb, "IDREFINCREDITOR", "N", "SUBJECT", shifts, forBusiness, forRisc, aLanguage) },
                { "SpecRefCredit", PropertyShiftString(aDb, "SPECREFCREDIT", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "SpecOtherDrawdown", PropertyShiftString(aDb, "SPECOTHERDRAWDOWN", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "SpecFinObject", PropertyShiftString(aDb, "SPECFINOBJECT", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "SpecReLand", PropertyShiftString(aDb, "SPECRELAND", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "SpecReBuild", PropertyShiftString(aDb, "SPECREBUILD", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "ProcessingFee", PropertyShiftString(aDb, "PROCESSINGFEE", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "ProcessingFeeMaturity", PropertyShiftString(aDb, "IDPROCFEEMATURITY", "N", "C_TC_FEEMATURITY", shifts, forBusiness, forRisc, aLanguage) },
                { "ProcessingFeeCurrency", PropertyShiftString(aDb, "IDPROCFEECURRENCY", "N", "CURRENCY", shifts, forBusiness, forRisc, aLanguage) },
                { "ProcessingFeeNote", PropertyShiftString(aDb, "PROCFEENOTE", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "AdministrationFee", PropertyShiftString(aDb, "ADMINISTRATIONFEE", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "AdministrationFeeCurrency", PropertyShiftString(aDb, "IDADMINFEECURRENCY", "N", "CURRENCY", shifts, forBusiness, forRisc, aLanguage) },
                { "AdministrationFeeMaturity", PropertyShiftString(aDb, "IDADMINFEEMATURITY", "N", "C_TC_FEEMATURITY", shifts, forBusiness, forRisc, aLanguage) },
                { "AdministrationFeeNote", PropertyShiftString(aDb, "ADMINFEENOTE", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "CommitementFee", PropertyShiftString(aDb, "COMMITEMENTFEE", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "CommitementFeeMaturity", PropertyShiftString(aDb, "IDCOMMFEEMATURITY", "N", "C_TC_FEEMATURITY", shifts, forBusiness, forRisc, aLanguage) },
                { "CommitementFeeNote", PropertyShiftString(aDb, "COMMFEENOTE", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "LendingPolicy", PropertyShiftString(aDb, "IDLENDINGPOLICY", "N", "C_LENDPOL", shifts, forBusiness, forRisc, aLanguage) },
                { "Forbearance", PropertyShiftString(aDb, "IDFORBEARANCE", "N", "FBR_YESNO", shifts, forBusiness, forRisc, aLanguage) },
                { "Collateral", PropertyShiftString(aDb, "COLLATERAL", "N", null, shifts, forBusiness, forRisc, aLanguage) },
                { "Law", PropertyShiftString(aDb, "IDLAW", "N", "C_LAW", shifts, forBusiness, forRisc, aLanguage) },
                { "OtherLaw", PropertyShiftString(aDb, "OTHERLAW", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "Language", PropertyShiftString(aDb, "IDLANGUAGE", "N", "C_LANG", shifts, forBusiness, forRisc, aLanguage) },
                { "OtherLanguage", PropertyShiftString(aDb, "OTHERLANGUAGE", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "NetMargin", PropertyShiftString(aDb, "NETMARGIN", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "Specification", PropertyShiftString(aDb, "SPECIFICATION", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "ProcessingFeeDescr", PropertyShiftString(aDb, "PROCFEEDESCR", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "AdministrationFeeDescr", PropertyShiftString(aDb, "ADMINFEEDESCR", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "DrawingClients", LimitPartnerShiftString(aDb, GetShiftLimitPartner(aDb, aIdDocumentItem), forBusiness, forRisc) },
                { "Sublimits", SubLimitShiftString(aDb, aIdDocumentItem, forBusiness, forRisc, aLanguage) },
                { "SigningClients", LimitPartnerShiftString(aDb, GetLimitSignedPartnerShifts(aDb, aIdDocumentItem), forBusiness, forRisc) },
                { "LendingPolicyDeviations", "none" },
                { "ForbearanceFlags", "none" },
                { "Oportunity", PropertyShiftString(aDb, "OPORTUNITY", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "Gravity", PropertyShiftString(aDb, "IDGRAVITY", "N", "C_TC_GRAVITY", shifts, forBusiness, forRisc, aLanguage) },
                { "Maturity", PropertyShiftString(aDb, "MATURITY", "D", null, shifts, forBusiness, forRisc, aLanguage) },
                { "Availability", PropertyShiftString(aDb, "AVAILABILITY", "D", null, shifts, forBusiness, forRisc, aLanguage) },
                { "Pricing", PropertyShiftString(aDb, "PRICING", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "LocalAuthority", PropertyShiftString(aDb, "LOCALAUTHORITY", "S", "YESNO", shifts, forBusiness, forRisc, aLanguage) },
                { "CountryOfRisk", PropertyShiftString(aDb, "IDCOUNTRYOFRISK", "N", "COUNTRY", shifts, forBusiness, forRisc, aLanguage) },
                { "ExportNotes", PropertyShiftString(aDb, "EXPORTNOTES", "S", null, shifts, forBusiness, forRisc, aLanguage) },
                { "LimitRelation", PropertyShiftString(aDb, "IDLIMITRELATION", "N", null, shifts, forBusiness, forRisc, aLanguage) },
                { "GEM", PropertyShiftString(aDb, "GEM", "S", "YESNO", shifts, forBusiness, forRisc, aLanguage) }
            };

            // Partner and sublimit entries use their own queries and formatters, but they share
            // the same "none" and "kind|text" format as the property entries.
            return LimitShifts;
        }

        /// <summary>
        /// Splits the shift rows for one property code into the three shift types. Because it
        /// matches on the column name alone, several rows for the same code and type can match, and
        /// only the first of them is rendered later.
        /// </summary>
        public static string PropertyShiftString(DBLib aDb, string aCode, string aValueType, object aListCode, DataTable aShifts, bool aForBussines, bool aForRisc, string aLanguage)
        {
            // With aCode "NEWEUR", this filter is "COLUMNNAME = 'NEWEUR' AND IDSHIFTTYPE = 1". The
            // integer is concatenated as text, so 1 becomes "1".
            DataRow[] bigShift = aShifts.Select("COLUMNNAME = '" + aCode + "' AND IDSHIFTTYPE = " + 1);
            DataRow[] bussinessShift = aShifts.Select("COLUMNNAME = '" + aCode + "' AND IDSHIFTTYPE = " + 2);
            DataRow[] riscShift = aShifts.Select("COLUMNNAME = '" + aCode + "' AND IDSHIFTTYPE = " + 3);

            return ArrangePropertyShiftString(aDb, bigShift, bussinessShift, riscShift, aValueType, aListCode, aForBussines, aForRisc, aLanguage);
        }

        /// <summary>
        /// Same as the overload above, but it also requires ID0 to equal aIdObject. This lets one
        /// table hold shifts for several objects and still give each object its own description.
        /// </summary>
        public static string PropertyShiftString(DBLib aDb, string aCode, long aIdObject, string aValueType, object aListCode, DataTable aShifts, bool aForBussines, bool aForRisc, string aLanguage)
        {
            // With aIdObject 42, the filter begins "ID0 = 42 AND ...". Rows of other objects with
            // the same column code are excluded.
            DataRow[] bigShift = aShifts.Select("ID0 = " + aIdObject.ToString() + " AND COLUMNNAME = '" + aCode + "' AND IDSHIFTTYPE = " + 1);
            DataRow[] bussinessShift = aShifts.Select("ID0 = " + aIdObject.ToString() + " AND COLUMNNAME = '" + aCode + "' AND IDSHIFTTYPE = " + 2);
            DataRow[] riscShift = aShifts.Select("ID0 = " + aIdObject.ToString() + " AND COLUMNNAME = '" + aCode + "' AND IDSHIFTTYPE = " + 3);

            return ArrangePropertyShiftString(aDb, bigShift, bussinessShift, riscShift, aValueType, aListCode, aForBussines, aForRisc, aLanguage);
        }

        /// <summary>
        /// Combines the three row sets into "kind|text". Each non-empty, visible set adds one line
        /// holding a Czech label and the original value, formatted by the single-row overload
        /// below.
        /// </summary>
        private static string ArrangePropertyShiftString(
          DBLib aDb,
          DataRow[] aBigShift,
          DataRow[] aBussShift,
          DataRow[] aRiscShift,
          string aValueType,
          object aListCode,
          bool aForBussines,
          bool aForRisc,
          string aLanguage)
        {
            // A big shift (type 1) is shown to any user. A crosswise shift is shown only if the
            // user's flag points at the other side's row set.
            bool flag1 = aBigShift.Length > 0;
            // Sales users see risk rows (type 3), and risk users see business rows (type 2). A
            // user in both groups sees either kind.
            bool flag2 = aForBussines && aRiscShift.Length > 0 || aForRisc && aBussShift.Length > 0;
            if (!flag1 && !flag2)
                return "none";
            // Worked cases: a big row plus a visible crosswise row gives "all"; only a big row
            // gives "big"; only a visible crosswise row gives "small". The case with neither has
            // already returned "none".
            string str1 = flag1 && flag2 ? "all" : (flag1 ? "big" : "small");
            string str2 = "";
            // Only the first matching row is rendered, so further rows of the same code and type
            // add nothing.
            if (flag1)
                str2 = str2 + "Velká změna - původní hodnota: " + ArrangePropertyShiftString(aDb, aBigShift, aValueType, aListCode, aLanguage);
            if (flag2)
            {
                // The business-side line always comes before the risk-side line when both are
                // visible.
                if (aForRisc && aBussShift.Length > 0)
                {
                    // The newline is added only when text already exists, so the result never
                    // starts with a line break.
                    if (str2.Length > 0)
                        str2 += "\n";
                    str2 = str2 + "Změna na Obchodě - původní hodnota: " + ArrangePropertyShiftString(aDb, aBussShift, aValueType, aListCode, aLanguage);
                }
                if (aForBussines && aRiscShift.Length > 0)
                {
                    if (str2.Length > 0)
                        str2 += "\n";
                    str2 = str2 + "Změna na Risku - původní hodnota: " + ArrangePropertyShiftString(aDb, aRiscShift, aValueType, aListCode, aLanguage);
                }
            }
            // Example: a big shift of a numeric field with no list code returns "big|" + the
            // big-change label + the output of Format.NumberToString for the original number.
            return str1 + "|" + str2;
        }

        /// <summary>
        /// Renders the original value of the first row in aShift. Callers pass only non-empty
        /// arrays, so aShift[0] always exists here. The column read is "ORIGINAL" + aValueType +
        /// "VALUE".
        /// </summary>
        private static string ArrangePropertyShiftString(
          DBLib aDb,
          DataRow[] aShift,
          string aValueType,
          object aListCode,
          string aLanguage)
        {
            string str = "";
            // With a list code, the stored value is turned into a display name. Without one, the
            // raw or number-formatted value is used.
            if (aListCode != null)
            {
                // Any exception raised during a lookup, including a conversion or a null result,
                // falls into the catch below. The raw value is shown instead, so the whole table
                // is not aborted.
                try
                {
                    // The presence check reads the column chosen by aValueType. An empty
                    // or null original value therefore yields an empty string, not a lookup.
                    if (aShift[0]["ORIGINAL" + aValueType + "VALUE"] != DBNull.Value && aShift[0]["ORIGINAL" + aValueType + "VALUE"] != null && !string.IsNullOrEmpty(aShift[0]["ORIGINAL" + aValueType + "VALUE"].ToString()))
                    {
                        // The list code picks the lookup. Several cases read ORIGINALNVALUE
                        // directly, whatever aValueType is.
                        switch (aListCode.ToString())
                        {
                            case "CURRENCY":
                                // Convert.ToInt64 throws on a value that is not numeric. That
                                // exception is handled by the fallback, which prints the stored
                                // text.
                                str += Currency.GetCurrencyCode(aDb, Convert.ToInt64(aShift[0]["ORIGINALNVALUE"]));
                                break;
                            case "BANK":
                                // The value is passed to the bank lookup unconverted.
                                str += Lib.GetBankItemCodeCombi(aDb, (object)aShift[0]["ORIGINALNVALUE"]);
                                break;
                            case "SUBJECT":
                                // Partner names are looked up from the numeric column. The only
                                // caller here is the refinancing creditor, with list code
                                // "SUBJECT".
                                str += isrPartner.GetPartnerName(aDb, aShift[0]["ORIGINALNVALUE"]);
                                break;
                            case "COUNTRY":
                                // COUNTRY reads the column chosen by aValueType.
                                str += Lib.GetCountryName(aDb, aShift[0]["ORIGINAL" + aValueType + "VALUE"]);
                                break;
                            case "RATING":
                                // If the rating lookup returns null, reading .Name throws, and the
                                // catch prints the raw id instead.
                                str += Rating.GetRatingById(aDb, RatingSegment.Default, Convert.ToInt64(aShift[0]["ORIGINALNVALUE"])).Name;
                                break;
                            case "YESNO":
                                // The yes/no text is localised by aLanguage. Here it is used with
                                // "S" values, for LOCALAUTHORITY and GEM.
                                str += isrList.GetYesNoValue(aShift[0]["ORIGINAL" + aValueType + "VALUE"].ToString(), aLanguage);
                                break;
                            default:
                                // Every other list code, such as "C_TC_LIMITTREE" or "C_LANG", is
                                // resolved as a generic code-list table by its name, the value and
                                // the language.
                                str += Lib.GetListItemName(aDb, aListCode.ToString(), aShift[0]["ORIGINAL" + aValueType + "VALUE"], aLanguage);
                                break;
                        }
                    }
                }
                catch (Exception)
                {
                    // The fallback reads the same column the presence check tested.
                    // DBNull.ToString() gives an empty string, so a null value prints nothing
                    // rather than failing.
                    str += aShift[0]["ORIGINAL" + aValueType + "VALUE"].ToString();
                }
            }
            else
                str = !aValueType.Equals("N") || aShift[0]["ORIGINAL" + aValueType + "VALUE"] == DBNull.Value ? str + aShift[0]["ORIGINAL" + aValueType + "VALUE"].ToString() : str + Format.NumberToString(aShift[0]["ORIGINAL" + aValueType + "VALUE"]);
            return str;
        }

        /// <summary>
        /// Describes shifts in a partner list. Rows with IDSHIFTRELTYPE 11 go under the "Přidáno"
        /// label and rows with 12 under "Odebráno". Each row contributes its PARTNER column. The
        /// visibility and kind rules match ArrangePropertyShiftString.
        /// </summary>
        private static string LimitPartnerShiftString(
          DBLib aDb,
          DataTable aShifts,
          bool aForBussines,
          bool aForRisc)
        {
            // Six buckets, one for each relation type (11, 12) and shift type (1, 2, 3). Rows with
            // any other IDSHIFTRELTYPE are ignored.
            DataRow[] dataRowArray1 = aShifts.Select("IDSHIFTRELTYPE = 11 AND IDSHIFTTYPE = " + 1);
            DataRow[] dataRowArray2 = aShifts.Select("IDSHIFTRELTYPE = 12 AND IDSHIFTTYPE = " + 1);
            DataRow[] dataRowArray3 = aShifts.Select("IDSHIFTRELTYPE = 11 AND IDSHIFTTYPE = " + 2);
            DataRow[] dataRowArray4 = aShifts.Select("IDSHIFTRELTYPE = 12 AND IDSHIFTTYPE = " + 2);
            DataRow[] dataRowArray5 = aShifts.Select("IDSHIFTRELTYPE = 11 AND IDSHIFTTYPE = " + 3);
            DataRow[] dataRowArray6 = aShifts.Select("IDSHIFTRELTYPE = 12 AND IDSHIFTTYPE = " + 3);
            bool flag1 = dataRowArray1.Length > 0 || dataRowArray2.Length > 0;
            // Type 3 buckets count only for sales users and type 2 buckets only for risk users, as
            // with properties.
            bool flag2 = aForBussines && (dataRowArray5.Length > 0 || dataRowArray6.Length > 0) || aForRisc && (dataRowArray3.Length > 0 || dataRowArray4.Length > 0);
            if (!flag1 && !flag2)
                return "none";
            // For example, only an added partner in type 2 seen by a risk user gives "small". The
            // same row seen by a sales user with no other rows gives "none".
            string str1 = flag1 && flag2 ? "all" : (flag1 ? "big" : "small");
            string str2 = "";
            if (flag1)
            {
                str2 += "Velká změna:";
                if (dataRowArray1.Length > 0)
                {
                    str2 += "\nPřidáno: ";
                    // Each name is followed by ", ", and the last two characters are then removed.
                    // Partners A and B give "A, B, ", which becomes "A, B". The loop runs at least
                    // once, so Remove never gets a negative index.
                    foreach (DataRow dataRow in dataRowArray1)
                        str2 = str2 + dataRow["PARTNER"].ToString() + ", ";
                    str2 = str2.Remove(str2.Length - 2);
                }
                if (dataRowArray2.Length > 0)
                {
                    str2 += "\nOdebráno: ";
                    foreach (DataRow dataRow in dataRowArray2)
                        str2 = str2 + dataRow["PARTNER"].ToString() + ", ";
                    str2 = str2.Remove(str2.Length - 2);
                }
            }
            if (flag2)
            {
                // The business block comes before the risk block, matching the order used for
                // properties.
                if (aForRisc && (dataRowArray3.Length > 0 || dataRowArray4.Length > 0))
                {
                    if (str2.Length > 0)
                        str2 += "\n";
                    str2 += "Změna na Obchodě:";
                    if (dataRowArray3.Length > 0)
                    {
                        str2 += "\nPřidáno: ";
                        foreach (DataRow dataRow in dataRowArray3)
                            str2 = str2 + dataRow["PARTNER"].ToString() + ", ";
                        str2 = str2.Remove(str2.Length - 2);
                    }
                    if (dataRowArray4.Length > 0)
                    {
                        str2 += "\nOdebráno: ";
                        foreach (DataRow dataRow in dataRowArray4)
                            str2 = str2 + dataRow["PARTNER"].ToString() + ", ";
                        str2 = str2.Remove(str2.Length - 2);
                    }
                }
                // The risk block is written after the business block. Its separating newline is
                // added only if earlier text exists.
                if (aForBussines && (dataRowArray5.Length > 0 || dataRowArray6.Length > 0))
                {
                    if (str2.Length > 0)
                        str2 += "\n";
                    str2 += "Změna na Risku:";
                    if (dataRowArray5.Length > 0)
                    {
                        str2 += "\nPřidáno: ";
                        foreach (DataRow dataRow in dataRowArray5)
                            str2 = str2 + dataRow["PARTNER"].ToString() + ", ";
                        str2 = str2.Remove(str2.Length - 2);
                    }
                    if (dataRowArray6.Length > 0)
                    {
                        str2 += "\nOdebráno: ";
                        foreach (DataRow dataRow in dataRowArray6)
                            str2 = str2 + dataRow["PARTNER"].ToString() + ", ";
                        str2 = str2.Remove(str2.Length - 2);
                    }
                }
            }
            // Example: a big addition of partners A and B returns "big|" + the big header, then a
            // new line with "Přidáno: A, B".
            return str1 + "|" + str2;
        }

        /// <summary>
        /// Describes sublimit shifts from two tables: product rows, which give PRODUCT, and drawing
        /// rows, which give "PRODUCT - PARTNER". A shift in either table counts towards the big or
        /// crosswise flags.
        /// </summary>
        private static string SubLimitShiftString(
          DBLib aDb,
          long aIdDocumentItem,
          bool aForBussines,
          bool aForRisc,
          string aLanguage)
        {
            // Both tables are loaded with aLanguage, and the PRODUCT and PARTNER columns are
            // printed as returned.
            DataTable allSubLimitsShifts = GetSubLimitShifts(aDb, aIdDocumentItem, aLanguage);
            DataTable sublimitDrawingShift = GetSublimitDrawingShifts(aDb, aIdDocumentItem, aLanguage);
            // Buckets 1 to 6 come from the product table and 7 to 12 from the drawing table, laid
            // out the same way: relation 11 or 12 by shift type 1, 2 or 3.
            DataRow[] dataRowArray1 = allSubLimitsShifts.Select("IDSHIFTRELTYPE = 11 AND IDSHIFTTYPE = " + 1);
            DataRow[] dataRowArray2 = allSubLimitsShifts.Select("IDSHIFTRELTYPE = 12 AND IDSHIFTTYPE = " + 1);
            DataRow[] dataRowArray3 = allSubLimitsShifts.Select("IDSHIFTRELTYPE = 11 AND IDSHIFTTYPE = " + 2);
            DataRow[] dataRowArray4 = allSubLimitsShifts.Select("IDSHIFTRELTYPE = 12 AND IDSHIFTTYPE = " + 2);
            DataRow[] dataRowArray5 = allSubLimitsShifts.Select("IDSHIFTRELTYPE = 11 AND IDSHIFTTYPE = " + 3);
            DataRow[] dataRowArray6 = allSubLimitsShifts.Select("IDSHIFTRELTYPE = 12 AND IDSHIFTTYPE = " + 3);
            DataRow[] dataRowArray7 = sublimitDrawingShift.Select("IDSHIFTRELTYPE = 11 AND IDSHIFTTYPE = " + 1);
            DataRow[] dataRowArray8 = sublimitDrawingShift.Select("IDSHIFTRELTYPE = 12 AND IDSHIFTTYPE = " + 1);
            DataRow[] dataRowArray9 = sublimitDrawingShift.Select("IDSHIFTRELTYPE = 11 AND IDSHIFTTYPE = " + 2);
            DataRow[] dataRowArray10 = sublimitDrawingShift.Select("IDSHIFTRELTYPE = 12 AND IDSHIFTTYPE = " + 2);
            DataRow[] dataRowArray11 = sublimitDrawingShift.Select("IDSHIFTRELTYPE = 11 AND IDSHIFTTYPE = " + 3);
            DataRow[] dataRowArray12 = sublimitDrawingShift.Select("IDSHIFTRELTYPE = 12 AND IDSHIFTTYPE = " + 3);
            // A big shift in either table marks the result as "big" or "all".
            bool flag1 = dataRowArray1.Length > 0 || dataRowArray2.Length > 0 || dataRowArray7.Length > 0 || dataRowArray8.Length > 0;
            // Crosswise visibility follows the same rule as properties: sales users see buckets 5,
            // 6, 11 and 12, and risk users see buckets 3, 4, 9 and 10.
            bool flag2 = aForBussines && (dataRowArray5.Length > 0 || dataRowArray6.Length > 0 || dataRowArray11.Length > 0 || dataRowArray12.Length > 0) || aForRisc && (dataRowArray3.Length > 0 || dataRowArray4.Length > 0 || dataRowArray9.Length > 0 || dataRowArray10.Length > 0);
            if (!flag1 && !flag2)
                return "none";
            string str1 = flag1 && flag2 ? "all" : (flag1 ? "big" : "small");
            string str2 = "";
            if (flag1)
            {
                // This header ends with a space, unlike the partner version, and the space stays
                // before the line break that follows.
                str2 += "Velká změna: ";
                if (dataRowArray1.Length > 0)
                {
                    // Within each block the lines are ordered: added products, added drawing
                    // products, removed products, removed drawing products.
                    str2 += "\nPřidán produkt: ";
                    foreach (DataRow dataRow in dataRowArray1)
                        str2 = str2 + dataRow["PRODUCT"].ToString() + ", ";
                    str2 = str2.Remove(str2.Length - 2);
                }
                if (dataRowArray7.Length > 0)
                {
                    str2 += "\nPřidán čerpající produktu: ";
                    foreach (DataRow dataRow in dataRowArray7)
                        str2 = str2 + dataRow["PRODUCT"].ToString() + " - " + dataRow["PARTNER"].ToString() + ", ";
                    str2 = str2.Remove(str2.Length - 2);
                }
                if (dataRowArray2.Length > 0)
                {
                    str2 += "\nOdebrán produkt: ";
                    foreach (DataRow dataRow in dataRowArray2)
                        str2 = str2 + dataRow["PRODUCT"].ToString() + ", ";
                    str2 = str2.Remove(str2.Length - 2);
                }
                if (dataRowArray8.Length > 0)
                {
                    str2 += "\nOdebrán čerpající produktu: ";
                    foreach (DataRow dataRow in dataRowArray8)
                        str2 = str2 + dataRow["PRODUCT"].ToString() + " - " + dataRow["PARTNER"].ToString() + ", ";
                    str2 = str2.Remove(str2.Length - 2);
                }
            }
            if (flag2)
            {
                // The business-side block is shown only to risk users and only if one of its four
                // buckets has rows.
                if (aForRisc && (dataRowArray3.Length > 0 || dataRowArray4.Length > 0 || dataRowArray9.Length > 0 || dataRowArray10.Length > 0))
                {
                    if (str2.Length > 0)
                        str2 += "\n";
                    str2 += "Změna na Obchodě: ";
                    if (dataRowArray3.Length > 0)
                    {
                        str2 += "\nPřidán produkt: ";
                        foreach (DataRow dataRow in dataRowArray3)
                            str2 = str2 + dataRow["PRODUCT"].ToString() + ", ";
                        str2 = str2.Remove(str2.Length - 2);
                    }
                    if (dataRowArray9.Length > 0)
                    {
                        str2 += "\nPřidán čerpající produktu: ";
                        foreach (DataRow dataRow in dataRowArray9)
                            str2 = str2 + dataRow["PRODUCT"].ToString() + " - " + dataRow["PARTNER"].ToString() + ", ";
                        str2 = str2.Remove(str2.Length - 2);
                    }
                    if (dataRowArray4.Length > 0)
                    {
                        str2 += "\nOdebrán produkt: ";
                        foreach (DataRow dataRow in dataRowArray4)
                            str2 = str2 + dataRow["PRODUCT"].ToString() + ", ";
                        str2 = str2.Remove(str2.Length - 2);
                    }
                    if (dataRowArray10.Length > 0)
                    {
                        str2 += "\nOdebrán čerpající produktu: ";
                        foreach (DataRow dataRow in dataRowArray10)
                            str2 = str2 + dataRow["PRODUCT"].ToString() + " - " + dataRow["PARTNER"].ToString() + ", ";
                        str2 = str2.Remove(str2.Length - 2);
                    }
                }
                // The risk-side block is shown only to sales users and only if one of its four
                // buckets has rows.
                if (aForBussines && (dataRowArray5.Length > 0 || dataRowArray6.Length > 0 || dataRowArray11.Length > 0 || dataRowArray12.Length > 0))
                {
                    if (str2.Length > 0)
                        str2 += "\n";
                    str2 += "Změna na Risku: ";
                    if (dataRowArray5.Length > 0)
                    {
                        str2 += "\nPřidán produkt: ";
                        foreach (DataRow dataRow in dataRowArray5)
                            str2 = str2 + dataRow["PRODUCT"].ToString() + ", ";
                        str2 = str2.Remove(str2.Length - 2);
                    }
                    if (dataRowArray11.Length > 0)
                    {
                        str2 += "\nPřidán čerpající produktu: ";
                        foreach (DataRow dataRow in dataRowArray11)
                            str2 = str2 + dataRow["PRODUCT"].ToString() + " - " + dataRow["PARTNER"].ToString() + ", ";
                        str2 = str2.Remove(str2.Length - 2);
                    }
                    if (dataRowArray6.Length > 0)
                    {
                        str2 += "\nOdebrán produkt: ";
                        foreach (DataRow dataRow in dataRowArray6)
                            str2 = str2 + dataRow["PRODUCT"].ToString() + ", ";
                        str2 = str2.Remove(str2.Length - 2);
                    }
                    if (dataRowArray12.Length > 0)
                    {
                        str2 += "\nOdebrán čerpající produktu: ";
                        foreach (DataRow dataRow in dataRowArray12)
                            str2 = str2 + dataRow["PRODUCT"].ToString() + " - " + dataRow["PARTNER"].ToString() + ", ";
                        str2 = str2.Remove(str2.Length - 2);
                    }
                }
            }
            // The result uses the same "kind|text" format as the other formatters, so the caller
            // reads all values the same way.
            return str1 + "|" + str2;
        }

        /// <summary>
        /// Records one partner shift as a new row that is valid from now on. The key comes from the
        /// ID_SHIFTLIMPARTNER_SEQ sequence, and VALIDTO is set to Lib.sMaxDate, so the row stays
        /// current until it is closed.
        /// </summary>
        private static void SaveShiftLimitPartner(
          DBLib aDb,
          long aIdDocument,
          long aIdDocumentItem,
          long aIdPartner,
          long aIdShiftType,
          long aIdShiftRelType,
          string aUser)
        {
            ParameterCollection pam = new ParameterCollection(aDb);
            string aSql = "INSERT INTO ID_SHIFTLIMPARTNER (IDSHIFTLIMPARTNER, IDDOCUMENT, IDDOCUMENTITEM, IDPARTNER, IDSHIFTTYPE, IDSHIFTRELTYPE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) VALUES (ID_SHIFTLIMPARTNER_SEQ.NEXTVAL, @IDDOC, @IDDI, @IDP, @IDSHIFTTYPE, @IDSHIFTRELTYPE, @NOW, @MAXDATE, @U, @NOW)";
            pam.AddLong("IDDOC", aIdDocument);
            pam.AddLong("IDDI", aIdDocumentItem);
            pam.AddLong("IDP", aIdPartner);
            pam.AddLong("IDSHIFTTYPE", aIdShiftType);
            pam.AddLong("IDSHIFTRELTYPE", aIdShiftRelType);
            // Lib.sMaxDate gives an upper bound for VALIDTO, so the row passes any "BETWEEN
            // VALIDFROM AND VALIDTO" check for current dates.
            pam.AddDateTime("MAXDATE", Lib.sMaxDate);
            pam.AddString("U", aUser);
            // One NOW parameter fills both VALIDFROM and CREATEDAT, so the two columns hold the
            // same instant.
            pam.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(aSql, pam);
        }

        /// <summary>
        /// Removes a partner shift by closing its validity, not by deleting the row. The WHERE
        /// clause does not test IDSHIFTRELTYPE, so it closes every currently valid row for this
        /// item, partner and shift type, whatever its relation type.
        /// </summary>
        private static void RemoveShiftLimitPartner(
          DBLib aDb,
          long aIdDocumentItem,
          long aIdPartner,
          long aIdShiftType,
          string aUser)
        {
            ParameterCollection pam = new ParameterCollection(aDb);
            // Only rows whose interval contains the present moment are updated. Rows already
            // closed keep their earlier VALIDTO and edit details.
            string aSql = "UPDATE ID_SHIFTLIMPARTNER SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW \r\n\t\t\t\t\t\t\t\t  WHERE IDDOCUMENTITEM = @IDDI AND IDPARTNER = @IDP AND IDSHIFTTYPE = @IDSHIFTTYPE \r\n\t\t\t\t\t\t\t\t\t\tAND @NOW BETWEEN VALIDFROM AND VALIDTO";
            pam.AddLong("IDDI", aIdDocumentItem);
            pam.AddLong("IDP", aIdPartner);
            pam.AddLong("IDSHIFTTYPE", aIdShiftType);
            pam.AddString("U", aUser);
            // VALIDTO is set one second before now. A row updated at 10:00:00 gets 09:59:59, so a
            // later "NOW BETWEEN VALIDFROM AND VALIDTO" check no longer matches it.
            pam.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1.0));
            pam.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(aSql, pam);
        }
    }
}
