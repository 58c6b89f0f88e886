/*
 * Static helpers that supply lookup data: small in-memory tables for yes/no and number pickers,
 * and reference tables read through DBLib and kept in the ASP.NET application cache. Each
 * database-backed getter checks a fixed cache key and runs its query only on a miss. It stores the
 * result with an absolute expiry of sCacheExpirationTime minutes, or with no expiry for the two
 * go-live dates. GetLanguageText, IsCovenantAllowed and IsCollateralAllowed filter those cached
 * tables in memory with DataTable.Select instead of querying on each call. All cache access goes
 * through HttpContext.Current, so the cached getters need a current HTTP request to run in.
 */
using System;
using System.Linq;
using cz.belletix.db;
using System.Web;
using System.Web.Caching;
using System.Data;

namespace cz.belletix.ISRCorporateBase
{
    public class isrList
    {
        /// <summary>
        /// Lifetime in minutes of the absolute cache expiry used by the table getters. No sliding
        /// expiration is set, so each entry is dropped this many minutes after it was stored,
        /// however often it is read. The two go-live dates do not use it.
        /// </summary>
        public static readonly int sCacheExpirationTime = 20;

        private static DataTable GetLanguageTexts(DBLib aDb, string aLangCode)
        {
            DataTable lDT;
            if (HttpContext.Current.Cache["LanguageTexts_" + aLangCode] == null)
            {
                lDT = new DataTable();

                string lSQL = "SELECT OBJECTTYPE, ID0, CODELANGUAGE, VALUE FROM RM_LANGUAGETEXT WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND CODELANGUAGE = @LANG";
                ParameterCollection lPars = new ParameterCollection(aDb);
                lPars.AddString("LANG", aLangCode);
                lPars.AddDateTime("NOW", DateTime.Now);
                aDb.FillDataTable(lDT, lSQL, lPars);

                HttpContext.Current.Cache.Insert("LanguageTexts_" + aLangCode, lDT, null, DateTime.Now.AddMinutes(sCacheExpirationTime), Cache.NoSlidingExpiration);
            }
            else
                lDT = (DataTable)HttpContext.Current.Cache["LanguageTexts_" + aLangCode];

            // Whether freshly loaded or read from the cache, the DataTable instance held in the
            // cache is what is returned. Callers have to treat it as read-only, or every later
            // request sees their edits until the entry expires.
            return lDT;
        }

        /// <summary>
        /// Maps a number to a rating string from "5,0" down to "1,0" in half steps, with higher
        /// input giving a lower rating. The strings use a comma as decimal separator. Each bound is
        /// exclusive: 4.99 gives "5,0", 5 gives "4,5", 47.3 is past 45 and under 55 so it gives
        /// "3,0", and anything from 95 up gives "1,0".
        /// </summary>
        public static string GetRatingCollateral(Object aWCV)
        {
            double lWCV = 0;
            try
            {
                lWCV = Convert.ToDouble(aWCV);
            }
            catch
            {
                return String.Empty;
            }

            if (lWCV < 5)
                return "5,0";
            else if (lWCV < 15)
                return "4,5";
            else if (lWCV < 30)
                return "4,0";
            else if (lWCV < 45)
                return "3,5";
            else if (lWCV < 55)
                return "3,0";
            else if (lWCV < 70)
                return "2,5";
            else if ( lWCV < 85)
                return "2,0";
            else if (lWCV < 95)
                return "1,5";
            else
                return "1,0";
        }

        /// <summary>
        /// Reads the currently valid rating of one country code without caching, so every call is a
        /// database round trip. If several rows match, the first row returned wins. No match gives
        /// an empty string, and so does a NULL RATING, because DBNull's ToString is empty.
        /// </summary>
        public static string GetCountryRating(DBLib aDb, string aCode)
        {
            string lSQL = @"SELECT RATING FROM ID_COUNTRYRATING WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND CODE = @C";
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddString("C", aCode);
            lPars.AddDateTime("NOW", DateTime.Now);

            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, lSQL, lPars);

            if (dt.Rows.Count > 0)
                return dt.Rows[0]["RATING"].ToString();
            else
                return String.Empty;
        }

        /// <summary>
        /// Inserts a placeholder at position 0 with IDLIST -1 and empty name and code. It works on
        /// a copy of the given table, so the list must already have IDLIST, NAME and CODE columns.
        /// </summary>
        private static DataTable AddEmptyListRow(DataTable aList)
        {
            aList = aList.Copy();
            DataRow lRow = aList.NewRow();
            lRow["IDLIST"] = -1;
            lRow["NAME"] = "";
            lRow["CODE"] = "";
            aList.Rows.InsertAt(lRow, 0);
            
            return aList;
        }

        public static DataTable ForInfoWithEmpty(DBLib aDb, string aLanguage)
        {
            // The empty row is added to a copy of the table returned by GetCachedList, which the
            // cache shares.
            return AddEmptyListRow(ForInfo(aDb, aLanguage));
        }
        /// <summary>
        /// ForInfo, LendingPolicy and PAMUnit differ only in the list key they hand to
        /// Lib.GetCachedList together with the language.
        /// </summary>
        public static DataTable ForInfo(DBLib aDb, string aLanguage)
        {
            return cz.belletix.ISRCorporateBase.Lib.GetCachedList(aDb, "APPROVEATTRFORINFO", aLanguage);
        }

        public static DataTable LendingPolicyWithEmpty(DBLib aDb, string aLanguage)
        {
            return AddEmptyListRow(LendingPolicy(aDb, aLanguage));
        }
        public static DataTable LendingPolicy(DBLib aDb, string aLanguage)
        {
            return cz.belletix.ISRCorporateBase.Lib.GetCachedList(aDb, "APPROVEATTRLENDINGPOLICY", aLanguage);
        }

        public static DataTable PAMUnitWithEmpty(DBLib aDb, string aLanguage)
        {
            return AddEmptyListRow(PAMUnit(aDb, aLanguage));
        }
        public static DataTable PAMUnit(DBLib aDb, string aLanguage)
        {
            return cz.belletix.ISRCorporateBase.Lib.GetCachedList(aDb, "CorpNWU", aLanguage);
        }

        /// <summary>
        /// Looks the text up in the cached per-language table rather than in the database. The
        /// filter is built as text: type "ABC" and id 42 give "ID0 IN (42) AND OBJECTTYPE IN
        /// ('ABC')". The first matching row's VALUE is returned, and no match gives an empty
        /// string.
        /// </summary>
        public static string GetLanguageText(DBLib aDb, string aObjectTypeCode, long aIdObject, string aLanguageCode)
        {
            DataTable lDataTable = GetLanguageTexts(aDb, aLanguageCode);
            DataRow[] lRows = lDataTable.Select("ID0 IN (" + aIdObject.ToString() + ") AND OBJECTTYPE IN ('" + aObjectTypeCode + "')");
            if (lRows.Length > 0)
                return lRows[0]["VALUE"].ToString();
            else
                return string.Empty;
        }

        /// <summary>
        /// GetYesNoTable builds a fresh table on each call, so inserting into it here touches no
        /// shared data. The blank row carries the literal text "NULL" as CODE, not a database null,
        /// so a selected blank row reads back as that string.
        /// </summary>
        public static DataTable GetYesNoTableWithEmpty(string aCodeLaguage)
        {
            DataTable lDataTable = GetYesNoTable(aCodeLaguage);
            DataRow lNewRow = lDataTable.NewRow();
            lNewRow["NAME"] = "";
            lNewRow["CODE"] = "NULL";
            lDataTable.Rows.InsertAt(lNewRow, 0);
            return lDataTable;
        }

        /// <summary>
        /// Builds a TEXT/VALUE table counting from 1 to aMaxNumber, optionally preceded by 0. Both
        /// columns are added without a type, so they hold strings and VALUE holds "3", not 3.
        /// Example: (3, true) gives rows 0, 1, 2, 3, while (0, false) or a negative maximum gives
        /// an empty table.
        /// </summary>
        public static DataTable GetNumberingTable(int aMaxNumber, bool aWithZero)
        {
            DataTable lDataTable = new DataTable();
            lDataTable.Columns.Add("TEXT");
            lDataTable.Columns.Add("VALUE");

            DataRow lRow;

            if (aWithZero)
            {
                lRow = lDataTable.NewRow();
                lRow["TEXT"] = "0";
                lRow["VALUE"] = 0;
                lDataTable.Rows.Add(lRow);
            }

            if (aMaxNumber >= 1)
            {
                for (int lI = 1; lI <= aMaxNumber; lI++)
                {
                    lRow = lDataTable.NewRow();
                    lRow["TEXT"] = lI.ToString();
                    lRow["VALUE"] = lI;
                    lDataTable.Rows.Add(lRow);
                }
            }

            return lDataTable;
        }

        /// <summary>
        /// Translates a stored Y, N or X code into a display word for language CZ or ENG. Matching
        /// is case-sensitive. An unknown language or code leaves the switch and returns the input
        /// unchanged: ("y", "ENG") gives "y" and ("Y", "DE") gives "Y".
        /// </summary>
        public static string GetYesNoValue(string aYesNo, string aLanguage)
        {
            switch (aLanguage)
            {
                case "CZ":
                    if (aYesNo == "Y")
                        return "Ano";
                    else if (aYesNo == "N")
                        return "Ne";
                    else if (aYesNo == "X")
                        return "Nerelevantní";
                    break;
                case "ENG":
                    if (aYesNo == "Y")
                        return "Yes";
                    else if (aYesNo == "N")
                        return "No";
                    else if (aYesNo == "X")
                        return "Not relevant";
                    break;
            }

            return aYesNo;
        }

        /// <summary>
        /// Returns a new two-row NAME/CODE table with the yes option first. Its CODE values Y and N
        /// are the ones GetYesNoValue translates. Any language other than CZ or ENG gives the two
        /// columns with no rows.
        /// </summary>
        public static DataTable GetYesNoTable(string aCodeLaguage)
        {
            DataTable lDataTable = new DataTable();
            lDataTable.Columns.Add("NAME");
            lDataTable.Columns.Add("CODE");

            DataRow lRow;

            switch (aCodeLaguage)
            {
                case "CZ":
                    lRow = lDataTable.NewRow();
                    lRow["NAME"] = "Ano";
                    lRow["CODE"] = "Y";
                    lDataTable.Rows.Add(lRow);

                    lRow = lDataTable.NewRow();
                    lRow["NAME"] = "Ne";
                    lRow["CODE"] = "N";
                    lDataTable.Rows.Add(lRow);
                    break;
                case "ENG":
                    lRow = lDataTable.NewRow();
                    lRow["NAME"] = "Yes";
                    lRow["CODE"] = "Y";
                    lDataTable.Rows.Add(lRow);

                    lRow = lDataTable.NewRow();
                    lRow["NAME"] = "No";
                    lRow["CODE"] = "N";
                    lDataTable.Rows.Add(lRow);
                    break;
            }

            return lDataTable;
        }

        /// <summary>
        /// Puts the same blank "NULL" row as GetYesNoTableWithEmpty above the no-first rows of
        /// GetNoYesTable.
        /// </summary>
        public static DataTable GetNoYesTableWithEmpty(string aCodeLaguage)
        {
            DataTable lDataTable = GetNoYesTable(aCodeLaguage);
            DataRow lNewRow = lDataTable.NewRow();
            lNewRow["NAME"] = "";
            lNewRow["CODE"] = "NULL";
            lDataTable.Rows.InsertAt(lNewRow, 0);
            
            return lDataTable;
        }

        /// <summary>
        /// Appends the X option after no and yes, so it comes last in the list. For a language
        /// other than CZ or ENG the base table is empty and the added row keeps DBNull in both
        /// columns, giving a one-row table.
        /// </summary>
        public static DataTable GetNoYesTableWithNotRelevant(string aCodeLaguage)
        {
            DataTable lDataTable = GetNoYesTable(aCodeLaguage);
            DataRow lRow = lDataTable.NewRow();

            switch (aCodeLaguage)
            {
                case "CZ":
                    lRow["NAME"] = "Nerelevantní";
                    lRow["CODE"] = "X";
                    break;
                case "ENG":
                    lRow["NAME"] = "Not relevant";
                    lRow["CODE"] = "X";
                    break;
            }

            lDataTable.Rows.Add(lRow);

            return lDataTable;
        }

        /// <summary>
        /// Same as GetYesNoTable but with no listed before yes. GetNoYesTableWithEmpty and
        /// GetNoYesTableWithNotRelevant both build on this ordering.
        /// </summary>
        public static DataTable GetNoYesTable(string aCodeLaguage)
        {
            DataTable lDataTable = new DataTable();
            lDataTable.Columns.Add("NAME");
            lDataTable.Columns.Add("CODE");

            DataRow lRow;

            switch (aCodeLaguage)
            {
                case "CZ":
                    lRow = lDataTable.NewRow();
                    lRow["NAME"] = "Ne";
                    lRow["CODE"] = "N";
                    lDataTable.Rows.Add(lRow);

                    lRow = lDataTable.NewRow();
                    lRow["NAME"] = "Ano";
                    lRow["CODE"] = "Y";
                    lDataTable.Rows.Add(lRow);
                    break;
                case "ENG":
                    lRow = lDataTable.NewRow();
                    lRow["NAME"] = "No";
                    lRow["CODE"] = "N";
                    lDataTable.Rows.Add(lRow);

                    lRow = lDataTable.NewRow();
                    lRow["NAME"] = "Yes";
                    lRow["CODE"] = "Y";
                    lDataTable.Rows.Add(lRow);
                    break;
            }

            return lDataTable;
        }

        /// <summary>
        /// Caches all rows of RM_LANGUAGE under a single key. There is no validity filter, so the
        /// query takes no parameters and null is passed for them.
        /// </summary>
        public static DataTable GetLanguages(DBLib aDb)
        {
            DataTable lDT;
            if (HttpContext.Current.Cache["SystemLanguages"] == null)
            {
                lDT = new DataTable();

                string lSQL = "SELECT IDLANGUAGE, CODE, NAME FROM RM_LANGUAGE";
                aDb.FillDataTable(lDT, lSQL, null);

                HttpContext.Current.Cache.Insert("SystemLanguages", lDT, null, DateTime.Now.AddMinutes(sCacheExpirationTime), Cache.NoSlidingExpiration);
            }
            else
                lDT = (DataTable)HttpContext.Current.Cache["SystemLanguages"];

            return lDT;
        }

        /// <summary>
        /// Caches only the covenant conditions that are currently valid and flagged DISALLOWED =
        /// 'Y', and IsCovenantAllowed filters this table in memory. SELECT * gives the table
        /// whatever columns the database table has. The filter in IsCovenantAllowed needs
        /// IDCOVENANTTYPE, IDLISTPRODUCTTYPE and IDLISTPRODUCT to be among them.
        /// </summary>
        public static DataTable GetDisallowedCovenants(DBLib aDb)
        {
            DataTable lDT;
            if (HttpContext.Current.Cache["DisallowedCovenants"] == null)
            {
                lDT = new DataTable();

                string lSQL = "SELECT * FROM ID_PRODUCTCOVENANTCOND WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND DISALLOWED = 'Y'";
                ParameterCollection lPars = new ParameterCollection(aDb);
                lPars.AddDateTime("NOW", DateTime.Now);
                aDb.FillDataTable(lDT, lSQL, lPars);

                HttpContext.Current.Cache.Insert("DisallowedCovenants", lDT, null, DateTime.Now.AddMinutes(sCacheExpirationTime), Cache.NoSlidingExpiration);
            }
            else
                lDT = (DataTable)HttpContext.Current.Cache["DisallowedCovenants"];

            return lDT;
        }
        /// <summary>
        /// A covenant is allowed when no disallowed row matches all three ids. Type 7, product 12
        /// and product type 3 build "[IDCOVENANTTYPE] = 7 AND [IDLISTPRODUCTTYPE] = 3 AND
        /// [IDLISTPRODUCT] = 12", and an empty result returns true. A combination absent from the
        /// condition table is therefore allowed.
        /// </summary>
        public static bool IsCovenantAllowed(DBLib aDb, long aIdCovenantType, long aIdProduct, long aIdProductType)
        {            
            return GetDisallowedCovenants(aDb).Select("[IDCOVENANTTYPE] = " + aIdCovenantType + " AND [IDLISTPRODUCTTYPE] = " + aIdProductType + " AND [IDLISTPRODUCT] = " + aIdProduct).Length == 0;
        }

        /// <summary>
        /// Collateral counterpart of GetDisallowedCovenants with its own cache key;
        /// IsCollateralAllowed reads it.
        /// </summary>
        public static DataTable GetDisallowedCollaterals(DBLib aDb)
        {
            DataTable lDT;
            if (HttpContext.Current.Cache["DisallowedCollaterals"] == null)
            {
                lDT = new DataTable();

                string lSQL = "SELECT * FROM ID_PRODUCTCOLLATERALCOND WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND DISALLOWED = 'Y'";
                ParameterCollection lPars = new ParameterCollection(aDb);
                lPars.AddDateTime("NOW", DateTime.Now);
                aDb.FillDataTable(lDT, lSQL, lPars);

                HttpContext.Current.Cache.Insert("DisallowedCollaterals", lDT, null, DateTime.Now.AddMinutes(sCacheExpirationTime), Cache.NoSlidingExpiration);
            }
            else
                lDT = (DataTable)HttpContext.Current.Cache["DisallowedCollaterals"];

            return lDT;
        }

        /// <summary>
        /// Unlike the two disallowed lists, this keeps every currently valid attribute condition,
        /// whatever its flags.
        /// </summary>
        public static DataTable GetProductAttributeConds(DBLib aDb)
        {
            DataTable lDT;
            if (HttpContext.Current.Cache["ProductAttributeConds"] == null)
            {
                lDT = new DataTable();

                string lSQL = "SELECT * FROM ID_PRODUCTATTRIBUTECOND WHERE @NOW BETWEEN VALIDFROM AND VALIDTO";
                ParameterCollection lPars = new ParameterCollection(aDb);
                lPars.AddDateTime("NOW", DateTime.Now);
                aDb.FillDataTable(lDT, lSQL, lPars);

                HttpContext.Current.Cache.Insert("ProductAttributeConds", lDT, null, DateTime.Now.AddMinutes(sCacheExpirationTime), Cache.NoSlidingExpiration);
            }
            else
                lDT = (DataTable)HttpContext.Current.Cache["ProductAttributeConds"];

            return lDT;
        }

        /// <summary>
        /// With a sublimit value, a match also needs IDLISTSUBLIMIT to equal that value, which is
        /// joined into the filter as text. With null the sublimit column is ignored, so a
        /// disallowed row for the collateral type, product and product type blocks the collateral
        /// whatever its sublimit.
        /// </summary>
        public static bool IsCollateralAllowed(DBLib aDb, long aIdCollateralType, long aIdProduct, long aIdProductType, object aIdSublimitProduct)
        {
            if (aIdSublimitProduct != null)            
                return GetDisallowedCollaterals(aDb).Select("[IDCOLLATERALTYPE] = " + aIdCollateralType + " AND [IDLISTPRODUCTTYPE] = " + aIdProductType + " AND [IDLISTPRODUCT] = " + aIdProduct + " AND [IDLISTSUBLIMIT] = " + aIdSublimitProduct).Length == 0;
            else
                return GetDisallowedCollaterals(aDb).Select("[IDCOLLATERALTYPE] = " + aIdCollateralType + " AND [IDLISTPRODUCTTYPE] = " + aIdProductType + " AND [IDLISTPRODUCT] = " + aIdProduct).Length == 0;
        }

        /// <summary>
        /// Reads one date parameter from RM_RCBPARAM once and caches it with no expiry, so a
        /// changed value is seen only after the entry is evicted or the application restarts.
        /// Convert.ToDateTime turns a null result into DateTime.MinValue and throws on DBNull.
        /// </summary>
        public static DateTime GetDateSiebelGoLive(DBLib aDb)
        {
            DateTime lDateTime;
            if (HttpContext.Current.Cache["DateSiebelGoLive"] == null)
            {
                string lSQL = @"SELECT DVALUE FROM RM_RCBPARAM WHERE CODE = 'SIEBEL_GO_LIVE'";
                lDateTime = Convert.ToDateTime(aDb.GetResult(lSQL, null));

                HttpContext.Current.Cache.Insert("DateSiebelGoLive", lDateTime, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration);
            }
            else
                lDateTime = (DateTime)HttpContext.Current.Cache["DateSiebelGoLive"];

            return lDateTime;
        }

        /// <summary>
        /// Same pattern as the method above, with a different parameter code and cache key.
        /// </summary>
        public static DateTime GetDateEnhancedGoLive(DBLib aDb)
        {
            DateTime lDateTime;
            if (HttpContext.Current.Cache["DateEnhancedGoLive"] == null)
            {
                string lSQL = @"SELECT DVALUE FROM RM_RCBPARAM WHERE CODE = 'ENHANCED_GO_LIVE'";
                lDateTime = Convert.ToDateTime(aDb.GetResult(lSQL, null));

                HttpContext.Current.Cache.Insert("DateEnhancedGoLive", lDateTime, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration);
            }
            else
                lDateTime = (DateTime)HttpContext.Current.Cache["DateEnhancedGoLive"];

            return lDateTime;
        }
    }
}
