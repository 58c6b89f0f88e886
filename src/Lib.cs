/*
 * Static helpers for an ASP.NET application: database lookups, cached code lists, country and bank
 * tables, and a few parsing and drop-down helpers. Most table getters follow one pattern. They
 * look up a key in HttpContext.Current.Cache, and on a miss they run a query through the supplied
 * DBLib and store the result for an absolute 30 minutes. The name, code and note lookups filter
 * those cached DataTables with DataTable.Select and swallow any exception, returning a fallback
 * value instead. Every cache method needs a live HttpContext.Current, so it can only run inside a
 * web request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using System.Web;
using System.Web.UI.WebControls;

using cz.belletix.db;
using ParameterCollection = cz.belletix.db.ParameterCollection;

namespace cz.belletix.ISRCorporateBase
{
    public static class Lib
    {
        /// <summary>
        /// Builds the same fixed date on every read rather than holding it in a field.
        /// </summary>
        public static DateTime sMaxDate { get { return new DateTime(2999, 12, 31); } }

        /// <summary>
        /// Asks the database package function for the next value of the sequence named by aCode.
        /// Any exception, from the connection or the query, comes back as -1, so callers must test
        /// for -1 rather than catch errors.
        /// </summary>
        public static long GetSequenceNextVal(DBLib aDb, string aCode)
        {
            try
            {
                string SQL = "SELECT RM_Util_pkg.GetSequenceNextVal(@CODE) FROM DUAL";
                ParameterCollection Parameters = new ParameterCollection(aDb);

                Parameters.AddString("CODE", aCode);

                return aDb.GetLongResult(SQL, Parameters);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public static string GetServerAppUrl()
        {
            return cz.belletix.isor.Utils.Util.GetServerAppUrl();
        }

        public static string GetServerUrl(bool aWithApp)
        {
            return cz.belletix.isor.Utils.Util.GetServerUrl(aWithApp);
        }

        /// <summary>
        /// Joins each user's group memberships to their group types and counts pairs where both
        /// users belong to the same group of type code 'ESS_TEAM', with both memberships valid at
        /// the current time. For example, if both users are currently in one such group, the count
        /// is 1 and the result is true. Passing the same id twice returns true whenever that user
        /// has a current membership in such a group.
        /// </summary>
        public static bool AreUsersInSameTeam(DBLib aDb, long aIdUser1, long aIdUser2)
        {
            string SQL = "SELECT COUNT(1) FROM RM_USERINGROUP UIG JOIN RM_USERGROUP UG ON (UIG.IDUSERGROUP = UG.IDUSERGROUP) JOIN RM_USERGROUPTYPE UGT ON (UG.IDUSERGROUPTYPE = UGT.IDUSERGROUPTYPE) JOIN RM_USERINGROUP UIG2 ON (UIG.IDUSERGROUP = UIG2.IDUSERGROUP) JOIN RM_USERGROUP UG2 ON (UIG2.IDUSERGROUP = UG2.IDUSERGROUP) JOIN RM_USERGROUPTYPE UGT2 ON (UG2.IDUSERGROUPTYPE = UGT2.IDUSERGROUPTYPE) WHERE UIG.IDUSER = @USER1 AND @NOW BETWEEN UIG.VALIDFROM AND UIG.VALIDTO AND UGT.CODE = 'ESS_TEAM' AND UIG2.IDUSER = @USER2 AND @NOW BETWEEN UIG2.VALIDFROM AND UIG2.VALIDTO AND UGT2.CODE = 'ESS_TEAM'";
            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddLong("USER1", aIdUser1);
            pc.AddLong("USER2", aIdUser2);
            pc.AddDateTime("NOW", DateTime.Now);
            long l = aDb.GetLongResult(SQL, pc);
            return l > 0;
        }

        #region sections

        /// <summary>
        /// Defaults to currently valid items only; the cache key for this case has no "_All"
        /// suffix.
        /// </summary>
        public static DataTable GetCachedList(DBLib aDb, string aListGroupCode, string aLanguage)
        { return GetCachedList(aDb, aListGroupCode, aLanguage, true); }

        /// <summary>
        /// The cache key encodes all three inputs, so group "G", language "CZ" and aValidOnly false
        /// give "Cache_G_CZ_All", separate from the valid-only entry "Cache_G_CZ". The table
        /// returned is the cached instance itself, so rows a caller changes are seen by later
        /// callers until the entry expires.
        /// </summary>
        public static DataTable GetCachedList(DBLib aDb, string aListGroupCode, string aLanguage, bool aValidOnly)
        {
            var sCacheKey = "Cache_" + aListGroupCode + "_" + aLanguage + (aValidOnly ? "" : "_All");
            DataTable dt = (DataTable)HttpContext.Current.Cache.Get(sCacheKey);
            if (dt == null)
            {
                ParameterCollection Parameters = new ParameterCollection(aDb);

                string SQL = "SELECT IDLIST, CODE, NAME, NOTE, IDLIST1 FROM RM_LIST WHERE IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = @GROUPCODE)";
                // Only "ENG" switches to the NAMEENG column, aliased to NAME so callers always
                // read "NAME". Any other language value reads the default NAME column.
                if (aLanguage == "ENG")
                { SQL = "SELECT IDLIST, CODE, NAMEENG as NAME, NOTE, IDLIST1 FROM RM_LIST WHERE IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = @GROUPCODE)"; }
                // The validity filter has to be appended before the ORDER BY clause added below,
                // or the SQL would be malformed.
                if (aValidOnly)
                {
                    SQL += " AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                    Parameters.AddDateTime("NOW", DateTime.Now);
                }
                SQL += " ORDER BY ORDERNUM, IDLIST";

                Parameters.AddString("GROUPCODE", aListGroupCode);
                dt = new DataTable();
                aDb.FillDataTable(dt, SQL, Parameters);

                // Cache.Add does not replace an entry that already exists. If two requests miss at
                // the same time, both query, and the first stored table stays cached.
                HttpContext.Current.Cache.Add(sCacheKey, dt, null, DateTime.Now.AddMinutes(30), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
            }
            return dt;
        }

        public static DataTable GetCachedListOnlyWith(DBLib aDb, string aListGroupCode, string aLanguage, string[] aListCodes)
        {
            var sCacheKey = "Cache_" + aListGroupCode + "_" + aLanguage + "_" + string.Join("_", aListCodes);
            DataTable dt = (DataTable)HttpContext.Current.Cache.Get(sCacheKey);
            if (dt == null)
            {
                ParameterCollection Parameters = new ParameterCollection(aDb);

                string SQL = "SELECT IDLIST, CODE, NAME, NOTE, IDLIST1 FROM RM_LIST WHERE IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = @GROUPCODE)";
                if (aLanguage == "ENG")
                { SQL = "SELECT IDLIST, CODE, NAMEENG as NAME, NOTE, IDLIST1 FROM RM_LIST WHERE IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = @GROUPCODE)"; }
                // With an empty array no CODE filter is added, so every item of the group is
                // returned under the key ending in "_".
                if (aListCodes.Length > 0)
                {
                    string[] codeParams = new string[aListCodes.Length];
                    for (int i = 0; i < aListCodes.Length; i++)
                    {
                        codeParams[i] = "@LISTCODE" + i;
                        Parameters.AddString("LISTCODE" + i, aListCodes[i]);
                    }
                    SQL += " AND CODE IN (" + string.Join(", ", codeParams) + ")";
                }
                SQL += " ORDER BY ORDERNUM, IDLIST";


                Parameters.AddString("GROUPCODE", aListGroupCode);

                dt = new DataTable();
                aDb.FillDataTable(dt, SQL, Parameters);


                HttpContext.Current.Cache.Add(sCacheKey, dt, null, DateTime.Now.AddMinutes(30), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
            }
            return dt;
        }

        /// <summary>
        /// Uses its own cache key with "_E_", so this blank-row variant never shares a table with
        /// GetCachedList. It selects only items valid now, ordered by ORDERNUM then IDLIST.
        /// </summary>
        public static DataTable GetCachedListWithEmptyRow(DBLib aDb, string aListGroupCode, string aLanguage)
        {
            DataTable dt = (DataTable)HttpContext.Current.Cache.Get("Cache_" + aListGroupCode + "_E_" + aLanguage);
            if (dt == null)
            {
                string SQL = "";
                ParameterCollection Parameters;

                switch (aLanguage)
                {
                    case "CZ":
                        SQL = "SELECT IDLIST, CODE, NAME, NOTE, IDLIST1 FROM RM_LIST WHERE IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = @GROUPCODE) AND @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY ORDERNUM, IDLIST";
                        break;
                    case "ENG":
                        SQL = "SELECT IDLIST, CODE, NAMEENG as NAME, NOTE, IDLIST1 FROM RM_LIST WHERE IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = @GROUPCODE) AND @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY ORDERNUM, IDLIST";
                        break;
                    default:
                        break;
                }

                Parameters = new ParameterCollection(aDb);
                Parameters.AddString("GROUPCODE", aListGroupCode);
                Parameters.AddDateTime("NOW", DateTime.Now);

                dt = new DataTable();
                aDb.FillDataTable(dt, SQL, Parameters);
                // The blank row, with every column DBNull, is inserted at index 0 before caching,
                // so each cached read already starts with it.
                dt.Rows.InsertAt(dt.NewRow(), 0);

                HttpContext.Current.Cache.Add("Cache_" + aListGroupCode + "_E_" + aLanguage, dt, null, DateTime.Now.AddMinutes(30), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
            }
            return dt;
        }

        /// <summary>
        /// Same valid-only list as GetCachedListWithEmptyRow but without a blank row and ordered by
        /// CODE, cached under a key ending in "_2".
        /// </summary>
        public static DataTable GetCachedListOrder2(DBLib aDb, string aListGroupCode, string aLanguage)
        {
            DataTable dt = (DataTable)HttpContext.Current.Cache.Get("Cache_" + aListGroupCode + "_" + aLanguage + "_2");
            if (dt == null)
            {
                string SQL = "";
                ParameterCollection Parameters;

                switch (aLanguage)
                {
                    case "CZ":
                        SQL = "SELECT IDLIST, CODE, NAME, NOTE, IDLIST1 FROM RM_LIST WHERE IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = @GROUPCODE) AND @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY CODE";
                        break;
                    case "ENG":
                        SQL = "SELECT IDLIST, CODE, NAMEENG as NAME, NOTE, IDLIST1 FROM RM_LIST WHERE IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = @GROUPCODE) AND @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY CODE";
                        break;
                    default:
                        break;
                }

                Parameters = new ParameterCollection(aDb);
                Parameters.AddString("GROUPCODE", aListGroupCode);
                Parameters.AddDateTime("NOW", DateTime.Now);

                dt = new DataTable();
                aDb.FillDataTable(dt, SQL, Parameters);

                HttpContext.Current.Cache.Add("Cache_" + aListGroupCode + "_" + aLanguage + "_2", dt, null, DateTime.Now.AddMinutes(30), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
            }
            return dt;
        }

        /// <summary>
        /// Defaults to aValidOnly false, unlike GetCachedList's default, so names of items that are
        /// no longer valid still resolve from the cache.
        /// </summary>
        public static string GetListItemName(DBLib aDb, string aListGroupCode, object aIdList, string aLanguage)
        { return GetListItemName(aDb, aListGroupCode, aIdList, aLanguage, false); }

        public static string GetListItemName(DBLib aDb, string aListGroupCode, object aIdList, string aLanguage, bool aValidOnly)
        {
            // aIdList is pasted into a filter expression, so 5 becomes "IDLIST IN (5)". When no
            // row matches, indexing [0] throws, and the exception sends the lookup to the direct
            // database query below.
            try { return GetCachedList(aDb, aListGroupCode, aLanguage, aValidOnly).Select("IDLIST IN (" + aIdList + ")")[0]["NAME"].ToString(); }
            catch (Exception) { return GetListItemNameService(aDb, aListGroupCode, aIdList, aLanguage); }
        }

        /// <summary>
        /// Queries the database directly for one item by id, restricted to items valid now. Any
        /// exception returns an empty string, and the id is bound as a string parameter.
        /// </summary>
        public static string GetListItemNameService(DBLib aDb, string aListGroupCode, object aIdList, string aLanguage)
        {
            try
            {
                string SQL = "SELECT NAME FROM RM_LIST WHERE IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = @GROUPCODE) AND IDLIST = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                if (aLanguage == "ENG") SQL = "SELECT NAMEENG FROM RM_LIST WHERE IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = @GROUPCODE) AND IDLIST = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                ParameterCollection Parameters = new ParameterCollection(aDb);
                Parameters.AddDateTime("NOW", DateTime.Now);
                Parameters.AddString("GROUPCODE", aListGroupCode);
                Parameters.AddString("ID", aIdList);
                return aDb.GetResult(SQL, Parameters);
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Same direct query as the id overload, but matches the item by its CODE.
        /// </summary>
        public static string GetListItemNameService(DBLib aDb, string aListGroupCode, string aListItemCode, string aLanguage)
        {
            try
            {
                string SQL = "SELECT NAME FROM RM_LIST WHERE IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = @GROUPCODE) AND CODE = @CODE AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                if (aLanguage == "ENG") SQL = "SELECT NAMEENG FROM RM_LIST WHERE IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = @GROUPCODE) AND CODE = @CODE AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                ParameterCollection Parameters = new ParameterCollection(aDb);
                Parameters.AddDateTime("NOW", DateTime.Now);
                Parameters.AddString("GROUPCODE", aListGroupCode);
                Parameters.AddString("CODE", aListItemCode);
                return aDb.GetResult(SQL, Parameters);
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Uses the valid-only cached list. The code is placed inside single quotes in the filter,
        /// so a code containing a quote makes the expression invalid. That throws, and it ends up
        /// in the database fallback just like a missing row.
        /// </summary>
        public static string GetListItemName(DBLib aDb, string aListGroupCode, string aListItemCode, string aLanguage)
        {
            try { return GetCachedList(aDb, aListGroupCode, aLanguage).Select("CODE = '" + aListItemCode + "'")[0]["NAME"].ToString(); }
            catch (Exception) { return GetListItemNameService(aDb, aListGroupCode, aListItemCode, aLanguage); }
        }

        /// <summary>
        /// Clone copies only the schema, so the result has the list's columns and holds either the
        /// one matching row or none. It searches all items, including ones no longer valid, and
        /// returns an empty table when the id is absent.
        /// </summary>
        public static DataTable GetListItem(DBLib aDb, string aListGroupCode, long aIdList, string aLanguage)
        {
            DataTable dt = GetCachedList(aDb, aListGroupCode, aLanguage, false);
            DataTable dtResult = dt.Clone();
            try
            { dtResult.ImportRow(dt.Select("IDLIST IN (" + aIdList + ")")[0]); }
            catch (Exception) { }
            return dtResult;
        }

        /// <summary>
        /// Searches only currently valid items and returns an empty string when the id is not
        /// found.
        /// </summary>
        public static string GetListItemCode(DBLib aDb, string aListGroupCode, long aIdList, string aLanguage)
        {
            try { return GetCachedList(aDb, aListGroupCode, aLanguage).Select("IDLIST IN (" + aIdList + ")")[0]["CODE"].ToString(); }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// long.MinValue marks "not found" and any other failure, since valid ids are compared
        /// against it rather than caught.
        /// </summary>
        public static long GetIdListByCode(DBLib aDb, string aListGroupCode, string aListCode, string aLanguage)
        {
            try { return Convert.ToInt64(GetCachedList(aDb, aListGroupCode, aLanguage).Select("CODE IN ('" + aListCode + "')")[0]["IDLIST"]); }
            catch (Exception) { return long.MinValue; }
        }

        public static string GetListItemNote(DBLib aDb, string aListGroupCode, long aIdList, string aLanguage)
        {
            try { return GetCachedList(aDb, aListGroupCode, aLanguage).Select("IDLIST IN (" + aIdList + ")")[0]["NOTE"].ToString(); }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Returns a boxed long, or null when the item is missing. A DBNull IDLIST1 also gives
        /// null, because Convert.ToInt64 throws on DBNull.
        /// </summary>
        public static object GetListItemLinkedIdList(DBLib aDb, string aListGroupCode, long aIdList, string aLanguage)
        {
            try { return Convert.ToInt64(GetCachedList(aDb, aListGroupCode, aLanguage).Select("IDLIST IN (" + aIdList + ")")[0]["IDLIST1"]); }
            catch (Exception) { return null; }
        }
        #endregion

        #region countries

        /// <summary>
        /// Caches every column and row of the country table, ordered by ORDERNUM, with no validity
        /// filter.
        /// </summary>
        public static DataTable GetCachedCountries(DBLib aDb)
        {
            DataTable dt = (DataTable)HttpContext.Current.Cache.Get("Cache_Countries");
            if (dt == null)
            {
                string SQL = "SELECT * FROM RM_COUNTRY ORDER BY ORDERNUM";
                ParameterCollection Parameters = new ParameterCollection(aDb);
                dt = new DataTable();
                aDb.FillDataTable(dt, SQL, Parameters);

                HttpContext.Current.Cache.Add("Cache_Countries", dt, null, DateTime.Now.AddMinutes(30), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
            }
            return dt;
        }

        /// <summary>
        /// This entry expires on its own 30-minute clock, so it can hold a copy taken from an older
        /// country table than the one under "Cache_Countries".
        /// </summary>
        public static DataTable GetCachedCountriesWithEmpty(DBLib aDb)
        {
            DataTable dt = (DataTable)HttpContext.Current.Cache.Get("Cache_Countries_we");
            if (dt == null)
            {
                // Works on a copy so adding the empty row does not alter the shared
                // cached country table.
                dt = GetCachedCountries(aDb).Copy();
                // The blank row sits first so a bound drop-down opens with no selection.
                dt.Rows.InsertAt(dt.NewRow(), 0);
                HttpContext.Current.Cache.Add("Cache_Countries_we", dt, null, DateTime.Now.AddMinutes(30), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
            }
            return dt;
        }

        /// <summary>
        /// The id object is written straight into the filter text. An id that matches no row throws
        /// on [0] and yields an empty string.
        /// </summary>
        public static string GetCountryName(DBLib aDb, object aIdCountry)
        {
            try { return GetCachedCountries(aDb).Select("IDCOUNTRY IN (" + aIdCountry + ")")[0]["NAME"].ToString(); }
            catch (Exception) { return string.Empty; }
        }

        public static string GetCountryCode(DBLib aDb, object aIdCountry)
        {
            try { return GetCachedCountries(aDb).Select("IDCOUNTRY IN (" + aIdCountry + ")")[0]["CODE"].ToString(); }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Returns long.MinValue when no country has the given code or the filter fails.
        /// </summary>
        public static long GetIdCountryByCode(DBLib aDb, string code)
        {
            try { return Convert.ToInt64(GetCachedCountries(aDb).Select("CODE = '" + code + "'")[0]["IDCOUNTRY"]); }
            catch (Exception) { return long.MinValue; }
        }
        #endregion

        #region banks

        /// <summary>
        /// Only banks valid now are cached. CODECOMBI is built in SQL with || concatenation, so
        /// code "A1" and name "Bank" give "A1 (Bank)".
        /// </summary>
        public static DataTable GetCachedBanks(DBLib aDb)
        {
            DataTable dt = (DataTable)HttpContext.Current.Cache.Get("Cache_Banks");
            if (dt == null)
            {
                string SQL = "SELECT IDBANK, CODE, NAME, CODE || ' (' || NAME || ')' CODECOMBI FROM RM_BANK WHERE @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY CODE";
                ParameterCollection Parameters = new ParameterCollection(aDb);
                dt = new DataTable();
                Parameters.AddDateTime("NOW", DateTime.Now);

                aDb.FillDataTable(dt, SQL, Parameters);

                HttpContext.Current.Cache.Add("Cache_Banks", dt, null, DateTime.Now.AddMinutes(30), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
            }
            return dt;
        }

        /// <summary>
        /// Returns an empty string when the id is missing or the lookup throws.
        /// </summary>
        public static string GetBankItemCodeCombi(DBLib aDb, object aIdBank)
        {
            try { return GetCachedBanks(aDb).Select("IDBANK IN (" + aIdBank + ")")[0]["CODECOMBI"].ToString(); }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Unlike its neighbours, this method catches nothing; it returns the id as text, or an
        /// empty string when no bank has the code.
        /// </summary>
        public static string GetBankIdByCode(DBLib aDb, string code)
        {
            DataRow[] rows = GetCachedBanks(aDb).Select("CODE = '" + code + "'");
            if (rows.Length > 0)
                return rows[0]["IDBANK"].ToString();

            return string.Empty;
        }

        #region SignedPersons

        /// <summary>
        /// Not cached: each call queries the database. It returns the NAME of the first currently
        /// valid row for the code, or an empty string.
        /// </summary>
        public static string GetBankSignedPerson(DBLib aDb, string aCode)
        {
            string SQL = "SELECT NAME FROM RM_BANKSIGNEDPERSON WHERE CODE = @C AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddDateTime("NOW", DateTime.Now);
            pc.AddString("C", aCode);

            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, SQL, pc);
            if (dt.Rows.Count > 0) { return dt.Rows[0]["NAME"].ToString(); }
            return string.Empty;
        }

        /// <summary>
        /// Requests codes CORP_EXPOVER_PERS1 up to CORP_EXPOVER_PERS10 in order and stops at the
        /// first code with no name. So if 1, 2 and 4 exist, only 1 and 2 are returned. aPersons is
        /// always assigned, and the return value equals its length, from 0 to 10.
        /// </summary>
        public static int GetBankOverviewSignedPersons(DBLib aDb, out string[] aPersons)
        {
            List<string> lstPersons = new List<string>();
            string s; ;
            for (int i = 1; i <= 10; i++)
            {
                s = GetBankSignedPerson(aDb, "CORP_EXPOVER_PERS" + i);
                if (s == string.Empty) { break; }
                lstPersons.Add(s);
            }

            aPersons = lstPersons.ToArray();

            return lstPersons.Count;
        }

        #endregion

        #endregion

        #region sex

        /// <summary>
        /// Built in memory with two rows, codes M and F, so no database is involved. It is still
        /// cached under "Cache_Sex" for 30 minutes.
        /// </summary>
        public static DataTable GetSexList()
        {
            DataTable dt = (DataTable)HttpContext.Current.Cache.Get("Cache_Sex");
            if (dt == null)
            {
                dt = new DataTable();
                dt.Columns.Add("CODE");
                dt.Columns.Add("NAME");
                DataRow r = dt.NewRow();
                r["CODE"] = "M";
                r["NAME"] = "Muž";
                dt.Rows.Add(r);
                r = dt.NewRow();
                r["CODE"] = "F";
                r["NAME"] = "Žena";
                dt.Rows.Add(r);

                HttpContext.Current.Cache.Add("Cache_Sex", dt, null, DateTime.Now.AddMinutes(30), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
            }
            return dt;
        }
        #endregion

        #region others

        /// <summary>
        /// Both bounds are inclusive, so 10 with limits 1 and 10 is true. A non-numeric value
        /// returns false. A null value converts to 0 and is checked like 0.
        /// </summary>
        public static bool IsSelectedValueWithinLimits(object aSelectedNumber, long aMinValue, long aMaxValue)
        {
            //Process selected value
            try
            {
                long i = Convert.ToInt64(aSelectedNumber);
                return ((i >= aMinValue) && (i <= aMaxValue));
            }
            catch { return false; }
        }

        /// <summary>
        /// The current item is deselected first because a DropDownList may not have two items
        /// marked Selected. If aValue is not in the list, no item stays marked.
        /// </summary>
        public static void SelectItemByValue(System.Web.UI.WebControls.DropDownList aDDL, string aValue)
        {
            if (aDDL.SelectedItem != null) { aDDL.SelectedItem.Selected = false; }
            ListItem li = aDDL.Items.FindByValue(aValue);
            if (li != null) { li.Selected = true; }
        }

        /// <summary>
        /// Issues the update without checking the affected row count, so an unknown user id changes
        /// nothing and raises no error.
        /// </summary>
        public static void SetUserCodeLanguage(DBLib aDb, object aIdUser, string aCodeLanguage)
        {
            string SQL = "UPDATE RM_USER SET CODELANGUAGE = @LANG WHERE IDUSER = @U";
            ParameterCollection Parameters = new ParameterCollection(aDb);
            Parameters.AddLong("U", aIdUser);
            Parameters.AddString("LANG", aCodeLanguage);
            aDb.ExecuteNonQuery(SQL, Parameters);
        }

        /// <summary>
        /// Splits the text on dots and reads the parts as day, month, year. Parts after the third
        /// are ignored. A null input, fewer than three parts, non-numeric parts or an impossible
        /// day all throw and return null. A trailing time after the year makes that part
        /// non-numeric, which also returns null.
        /// </summary>
        public static DateTime? ToValidDate(object aDate)
        {
            try
            {
                var s = aDate.ToString().Split('.');
                return new DateTime(Convert.ToInt32(s[2]), Convert.ToInt32(s[1]), Convert.ToInt32(s[0]));
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Parses strings with the current thread culture. A null input converts to 0 rather than
        /// null, and only values that fail conversion return null.
        /// </summary>
        public static decimal? ToValidDecimal(object aDecimal)
        {
            try
            {
                return Convert.ToDecimal(aDecimal);
            }
            catch (Exception) { return null; }
        }


        #endregion
    }
}
