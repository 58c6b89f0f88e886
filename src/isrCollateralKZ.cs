/*
 * Resolves collateral list codes and types for a card type code, decides whether an attribute's
 * option list is reduced, converts card values to CZK, and turns a loaded ZajisteniSerializable
 * into a table of column names and values. List codes and types come from joining RM_LIST with
 * ID_KZCOLLMAP, keeping only rows valid at the current time. List reductions come from two tables
 * held in the ASP.NET cache, so those methods need a live HttpContext. Card details are loaded
 * through KartaZajisteniServices, either one by one or into a list of wrappers. The numbered
 * attribute cases depend on GetPoradi, GetPocetAvalistu and GetPoskytovatelId to pick the right
 * entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Caching;

using RB.Isor.KartaZajisteni.Data.Common;
using RB.Isor.KartaZajisteni.Bll;


namespace cz.belletix.ISRCorporateBase
{
    using cz.belletix.db;
    using System.Runtime.InteropServices;


	/// <summary>
	/// Holds no instance state; every member is static. The only shared state is the logger and the
	/// two cache entries keyed "Cache_KZCollAttrConds" and "Cache_KZCollAttrDefs".
	/// </summary>
	public class isrCollateralKZ
	{
        /// <summary>
        /// Logger named after the declaring type. GetDetailExternalByIdZajisteniList and
        /// FillCollateralAttributes write errors to it.
        /// </summary>
        private readonly static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // vrací číselník podle typu karty
        public static string GetListCodeByKZ(DBLib aDb, string kzTypKod)
        {
            // Joins the list items to the card-type mapping and keeps a code only while both the
            // mapping row and the list item are valid at @NOW. There is no DISTINCT and no ORDER
            // BY, so a code mapped twice is returned twice and the order is whatever the database
            // gives.
            string SQLStr = @"SELECT CT.CODE 
									FROM RM_LIST CT 
									JOIN ID_KZCOLLMAP M ON M.IDCOLLATERALTYPE = CT.IDLIST
									WHERE M.KZ_KODTYPU = @KZKOD 
									AND @NOW BETWEEN M.VALIDFROM AND M.VALIDTO AND @NOW BETWEEN CT.VALIDFROM AND CT.VALIDTO";
            DataTable codesTable = new DataTable();
            ParameterCollection param = new ParameterCollection(aDb);
            param.AddString("KZKOD", kzTypKod);
            // @NOW is taken from the application server clock, not the database clock. Validity is
            // therefore judged by the web server's local time.
            param.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(codesTable, SQLStr, param);

            // When no mapping matches, a single fixed code is returned instead of an empty string.
            // Callers therefore always get at least one code.
            if (codesTable.Rows.Count == 0)
            {
                return "C_TC_COL23"; // pro nenalezeny kod z KZ vracim ostatni zajisteni
            }
            else
            {
                // Each row's CODE is collected in row order and joined with commas. For example,
                // rows "A" and "B" give "A,B", and a single row gives just its code with no comma.
                List<string> codes = new List<string>();
                foreach (DataRow att in codesTable.Rows)
                {
                    codes.Add(att["CODE"].ToString());
                }
                return string.Join(",", codes.ToArray());
            }
        }

        // vrací DataTable s typy zajištění pro daný typ karty zajištění
        public static DataTable GetListTypesByKZ(DBLib aDb, string kzTypKod, string CodeLanguage)
        {
            // Takes the full collateral-type list for the given language from Lib's cache. The
            // rows returned here are copied from that list, so their columns and display values
            // come from it rather than from the query below.
            DataTable tblTypes = Lib.GetCachedList(aDb, "C_TC_COLLATERALTYPE", CodeLanguage);
            // Clone copies only the schema, so tblFinal starts with the same columns and no rows.
            // ImportRow can then copy matching rows across without touching the cached table.
            DataTable tblFinal = tblTypes.Clone();

            // DISTINCT and ORDER BY CT.ORDERNUM fix the order of the returned types. The loop
            // below keeps that order when it imports rows.
            string SQLStr = @"SELECT DISTINCT CT.IDLIST, CT.ORDERNUM, CT.CODE
									FROM RM_LIST CT 
									JOIN ID_KZCOLLMAP M ON M.IDCOLLATERALTYPE = CT.IDLIST
									WHERE M.KZ_KODTYPU = @KZKOD 
									AND @NOW BETWEEN M.VALIDFROM AND M.VALIDTO AND @NOW BETWEEN CT.VALIDFROM AND CT.VALIDTO
									ORDER BY CT.ORDERNUM";
            DataTable tblAttr = new DataTable();
            ParameterCollection param = new ParameterCollection(aDb);
            param.AddString("KZKOD", kzTypKod);
            param.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(tblAttr, SQLStr, param);

            DataRow[] rows;
            if (tblAttr.Rows.Count == 0)
            {
                // Fallback when the card type has no valid mapping: only the row whose CODE is
                // 'C_TC_COL23' is taken. If the cached list lacks that code, the result is an
                // empty table with the full schema.
                rows = tblTypes.Select("CODE IN ('C_TC_COL23')"); // pro nenalezeny kod z KZ vracim ostatni zajisteni
                if (rows.Length > 0)
                {
                    tblFinal.ImportRow(rows[0]);
                }
            }
            else
            {
                foreach (DataRow att in tblAttr.Rows)
                {
                    // Looks up each mapped IDLIST in the cached list and imports only the first
                    // hit. IDLIST is placed into the filter without quotes, so it must be numeric.
                    // A mapped type that is missing from the cached list, for example because it
                    // has no entry for this language, is silently skipped.
                    rows = tblTypes.Select("IDLIST IN (" + att["IDLIST"] + ")");
                    if (rows.Length > 0)
                    {
                        tblFinal.ImportRow(rows[0]);
                    }
                }
            }
            // Either holds the mapped types ordered by ORDERNUM or the single fallback type, or is
            // empty. It never shares rows with the cached list.
            return tblFinal;
        }

        // vrací ano/ne zda daný list bude redukován podle typu karty zajištění a definované vazby na atribut a tento list je použit
        public static bool ReduceListByKZ(DBLib aDb, string kzTypKod, object idCollAttr, out List<string> aReducedList, out string aDefault)
        {
            // Both out values are assigned before any lookup, so callers get an empty list and an
            // empty default even when the method returns false.
            aReducedList = new List<string>();

            aDefault = string.Empty;

            // kzTypKod is placed inside single quotes and idCollAttr is inserted as it formats, so
            // idCollAttr must render as a numeric literal that the DataTable filter parser
            // accepts.
            DataRow[] arrI = GetCachedKZCollAttrDefs(aDb).Select(string.Format("KZ_KODTYPU = '{0}' AND IDCOLLATTRCONTROL = {1}", kzTypKod, idCollAttr));
            if (arrI.Length > 0)
            {
                // Only the first matching definition row is used. If several rows match, the
                // choice depends on row order in the cached table.
                aDefault = arrI[0]["IDLISTENABLED"].ToString();
            }

            // The condition rows list the enabled list items for this card type and controlled
            // attribute. Both tables are filtered with the same expression.
            DataRow[] rows = GetCachedKZCollAttrConds(aDb).Select(string.Format("KZ_KODTYPU = '{0}' AND IDCOLLATTRCONTROL = {1}", kzTypKod, idCollAttr));
            if (rows.Length == 0)
            {                 
                // No conditions means the list is not reduced. aDefault may still carry a value
                // from the definition table.
                return false;
            }

            foreach (DataRow att in rows)
            {
                // Each enabled item is added as a string, in cached-table order. Duplicates are
                // not removed. For example, two rows with IDLISTENABLED 5 and 9 give ["5","9"] and
                // a return value of true.
                aReducedList.Add(att["IDLISTENABLED"].ToString());
            }
            return true;
        }

        // vrací vazby - při prvotním načtení načte systém do cache
        private static DataTable GetCachedKZCollAttrConds(DBLib aDb)
        {
            // This cache key is shared by every request in the application domain. All callers see
            // the same table until the entry expires.
            string cacheKey = "Cache_KZCollAttrConds";
            // Reads HttpContext.Current directly, so calling this outside a web request fails
            // before any query runs.
            DataTable result = (DataTable)HttpContext.Current.Cache.Get(cacheKey);
            // On a miss the whole table is loaded, filtered only by validity at this moment. A row
            // that becomes valid or expires later is not noticed until the cache entry is rebuilt.
            if (result == null)
            {
                ParameterCollection param = new ParameterCollection(aDb);
                string SQLStr = @"SELECT *
									FROM ID_KZCOLLATTRCOND 
									WHERE @NOW BETWEEN VALIDFROM AND VALIDTO";
                param.AddDateTime("NOW", DateTime.Now);
                result = new DataTable();
                aDb.FillDataTable(result, SQLStr, param);
                // The entry expires 30 minutes after loading, with no sliding renewal. Cache.Add
                // leaves an existing entry in place, so when two requests miss at the same time,
                // each returns its own freshly loaded table and only the first one is stored.
                HttpContext.Current.Cache.Add(cacheKey, result, null, DateTime.Now.AddMinutes(30), Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);
            }
            // Returns the instance held in the cache, not a copy. ReduceListByKZ only reads it
            // through Select.
            return result;
        }

        // vrací vazby - při prvotním načtení načte systém do cache
        private static DataTable GetCachedKZCollAttrDefs(DBLib aDb)
        {
            // Same load-on-miss pattern as GetCachedKZCollAttrConds, but with its own key and
            // source table. ReduceListByKZ reads the default item from this table.
            string cacheKey = "Cache_KZCollAttrDefs";
            DataTable result = (DataTable)HttpContext.Current.Cache.Get(cacheKey);
            if (result == null)
            {
                ParameterCollection param = new ParameterCollection(aDb);
                string SQLStr = @"SELECT *
									FROM ID_KZCOLLATTRDEF 
									WHERE @NOW BETWEEN VALIDFROM AND VALIDTO";
                param.AddDateTime("NOW", DateTime.Now);
                result = new DataTable();
                aDb.FillDataTable(result, SQLStr, param);
                // Uses the same 30-minute absolute expiry, so the definitions and the conditions
                // can be reloaded at different moments.
                HttpContext.Current.Cache.Add(cacheKey, result, null, DateTime.Now.AddMinutes(30), Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);
            }
            return result;
        }

        public static int GetPoradi(string kod)
        {
            // Returns the number after the first underscore. For example,
            // "Smenka.Avaliste.Avalista_7" splits into ["Smenka.Avaliste.Avalista","7"] and gives
            // 7, and "Poskytovatel_10" gives 10. A string with no underscore throws
            // IndexOutOfRangeException, and a non-numeric part throws FormatException.
            return Convert.ToInt32(kod.Split('_')[1]);
        }

        // vrací název z karty zajištění z už použité zástavy
        public static string UsedKZName(DBLib aDb, long aIdZajisteni, DataTable aDtCollaterals, string codeLanguage)
        {
            // Walks the collateral rows in order and skips rows whose IdZajisteni cell is empty
            // (DBNull renders as an empty string). Each remaining row costs one service call,
            // until a match is found.
            foreach (DataRow dr in aDtCollaterals.Rows)
            {
                string s = dr["IdZajisteni"].ToString();
                if (!string.IsNullOrEmpty(s))
                {
                    // The card detail is loaded from the row's IdZajisteni, and its Id is then
                    // compared with aIdZajisteni. The row's Name is returned for the first card
                    // that matches.
                    ZajisteniSerializable zaj = KartaZajisteniServices.GetDetailExternalByIdZajisteni(ObjectFactory.DbLibWrapper, aDb, Convert.ToInt64(s), true, codeLanguage);
                    if (zaj.Id == aIdZajisteni)
                    {
                        return dr["Name"].ToString();
                    }
                }
            }
            // No matching card, or an empty table, gives an empty string rather than null.
            return string.Empty;
        }

        // naplní kartu zajištění (volat jen před update v CollateralBuilderu)
        public static void GetDetailExternalByIdZajisteniList(DBLib aDb, List<ZajisteniSerializableColSheet> aZajisteniList, bool actual, string codeLanguage)
        {
            try
            {
                // Replaces ZajSer on every wrapper in place, in list order, with one service call
                // per item. If a call throws, the items processed before it keep their new ZajSer
                // and the rest keep their old value.
                aZajisteniList.ForEach(x => x.ZajSer = KartaZajisteniServices.GetDetailExternalByIdZajisteni(ObjectFactory.DbLibWrapper, aDb, x.IdZajisteni, true, codeLanguage));
            }
            catch (Exception ex)
            {
                // The log entry lists every IdZajisteni in the list, not only the one that failed.
                // This is because ForEach does not report which item threw.
                log.Error(string.Format("   ERROR: GetDetailExternalByIdZajisteni(List<ZajisteniSerializableColSheet> aZajisteniList(={0}), bool actual(={1})) - {2}", 
                                                                             string.Join(",", aZajisteniList.Select(x => x.IdZajisteni.ToString()).ToArray()), 
                                                                             actual, 
                                                                             ex.ToString()), ex);
                // Rethrows as a plain Exception with the same message and the original exception
                // as InnerException. The caller still sees the failure after it has been logged.
                throw new Exception(ex.Message, ex);
            }
        }

        public static object GetCollateralValueFromKZ(ZajisteniSerializable zaj, decimal EURtoCZKrate)
        {
            // DBNull.Value is the result when neither amount is present, so the return can be
            // written straight into a DataRow or command parameter.
            object pval = DBNull.Value;

            // zda je v CZK cena
            if (zaj.NcvCZK != null)
            {
                // A CZK amount wins whenever present; the exchange rate is then ignored.
                pval = Convert.ToDecimal(zaj.NcvCZK.Value);
            }
            else
            {
                // není => vezmu EUR a vynásobím kurzem do CZK
                if (zaj.NcvEUR != null)
                {
                    // Converts from EUR only when there is no CZK amount. For example, NcvEUR 1000
                    // at a rate of 25.5 gives 25500.
                    pval = Convert.ToDecimal(zaj.NcvEUR.Value) * EURtoCZKrate;
                }
            }
            return pval;
        }

        public static object GetCollateralHRLFromKZ(ZajisteniSerializable zaj, decimal EURtoCZKrate)
        {
            // Mirrors GetCollateralValueFromKZ but reads HrlCZK and HrlEUR. The result is
            // DBNull.Value, the CZK amount, or the EUR amount times the rate.
            object pval = DBNull.Value;

            // zda je v CZK cena
            if (zaj.HrlCZK != null)
            {
                pval = Convert.ToDecimal(zaj.HrlCZK.Value);
            }
            else
            {
                // není => vezmu EUR a vynásobím kurzem do CZK
                if (zaj.HrlEUR != null)
                {
                    // For example, HrlEUR 200 at a rate of 25 gives 5000. A rate of 0 gives 0
                    // rather than DBNull.
                    pval = Convert.ToDecimal(zaj.HrlEUR.Value) * EURtoCZKrate;
                }
            }
            return pval;
        }

        // doplní atributy a jejich hodnoty zajištění (pro daný typ karty zajištění)
        // vrací Hashtable jako NÁZEV_ATRIBUTU a hodnota (v KZ)
        public static Hashtable FillCollateralAttributes(DBLib aDb, object aCollType, ZajisteniSerializable zaj)
        {
            // Keys are COLUMNNAME values from the control rows. Values are ids, amounts, dates,
            // strings, "Y"/"N" flags or DBNull.Value, depending on the case.
            Hashtable hash = new Hashtable();

            long idPoskytovatel = -1; //kvuli zjisteni unikatnosti prvku tridy CO_PERSON v partner manageru (navázané na SubjektID KZ)

            // Each control row pairs a source path in KZ_FROM with a target COLUMNNAME for the
            // given collateral type. Rows are processed in the order the table returns them.
            DataTable collTypeIntegrations = isrLimit.GetCollateralTypeControl(aDb, aCollType);
            foreach (DataRow r in collTypeIntegrations.Rows)
            {
                // A row with an empty KZ_FROM, or with a value that matches no case, adds nothing.
                string from = r["KZ_FROM"].ToString();

                // Each row is wrapped on its own, so one failing source path is logged and skipped
                // while the remaining rows are still processed. Hashtable.Add throws on a
                // duplicate key, so a second row with the same COLUMNNAME is logged and dropped.
                try
                {
                    if (!string.IsNullOrEmpty(from))
                    {
                        switch (from)
                        {
                            // Most cases add a key only when the source object and value exist. A
                            // missing value leaves the column out entirely rather than setting it
                            // to null.
                            case "Pojisteni.Pojisteny":
                                if (zaj.Pojisteni != null && zaj.Pojisteni.PojistenyId.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.Pojisteni.PojistenyId.Value);
                                }
                                break;
                            case "Pojisteni.Pojistovna":
                                if (zaj.Pojisteni != null)
                                {
                                    // Stores whatever GetIdListItemByCode returns for the insurer
                                    // code in C_TC_COLL_INSURANCE, without converting it to long
                                    // as the law and limit cases do.
                                    hash.Add(r["COLUMNNAME"].ToString(), RM.ListDb.GetIdListItemByCode(zaj.Pojisteni.Pojistovna_Kod, "C_TC_COLL_INSURANCE"));
                                }
                                break;

                            // Builds one text of contract number and conclusion date. A missing
                            // date leaves an empty string after the label, but the label itself is
                            // always written.
                            case "Pojisteni_Popis":
                                if (zaj.Pojisteni != null)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(),
                                             string.Format("číslo smlouvy: {0}, datum uzavření smlouvy: {1}", zaj.Pojisteni.CisloPojistneSmlouvy, (zaj.Pojisteni.DatumUzavreni.HasValue == true) ? zaj.Pojisteni.DatumUzavreni.Value.ToShortDateString() : string.Empty));
                                }
                                break;

                            case "Popis":
                                // Popis2 takes precedence over Popis. If both are empty, no key is
                                // added.
                                if (!string.IsNullOrEmpty(zaj.Popis2))
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.Popis2);
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(zaj.Popis))
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), zaj.Popis);
                                    }
                                }
                                break;

                            case "Pohledavka.RIS":
                                if (zaj.Pohledavka != null && zaj.Pohledavka.EvidenceVRIS.HasValue)
                                {
                                    // EvidenceVRIS value 1 maps to "Y"; any other value maps to
                                    // "N".
                                    hash.Add(r["COLUMNNAME"].ToString(), (zaj.Pohledavka.EvidenceVRIS.Value == 1) ? "Y" : "N");
                                }
                                break;


                            case "Smenka.Vystavce":
                                if (zaj.Smenka != null && zaj.Smenka.VystavceId.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.Smenka.VystavceId.Value);
                                }
                                break;

                            case "Smenka.PocetAvalistu":
                                // Always added, even without a Smenka, in which case the value is
                                // 0.
                                hash.Add(r["COLUMNNAME"].ToString(), GetPocetAvalistu(zaj));
                                break;

                            case "Smenka.Avaliste.Avalista_1":
                            case "Smenka.Avaliste.Avalista_2":
                            case "Smenka.Avaliste.Avalista_3":
                            case "Smenka.Avaliste.Avalista_4":
                            case "Smenka.Avaliste.Avalista_5":
                            case "Smenka.Avaliste.Avalista_6":
                            case "Smenka.Avaliste.Avalista_7":
                            case "Smenka.Avaliste.Avalista_8":
                            case "Smenka.Avaliste.Avalista_9":
                            case "Smenka.Avaliste.Avalista_10":
                            case "Smenka.Avaliste.Avalista_11":
                            case "Smenka.Avaliste.Avalista_12":
                            case "Smenka.Avaliste.Avalista_13":
                            case "Smenka.Avaliste.Avalista_14":
                            case "Smenka.Avaliste.Avalista_15":
                            case "Smenka.Avaliste.Avalista_16":
                            case "Smenka.Avaliste.Avalista_17":
                            case "Smenka.Avaliste.Avalista_18":
                            case "Smenka.Avaliste.Avalista_19":
                            case "Smenka.Avaliste.Avalista_20":
                                {
                                    // GetPoradi turns the suffix into a 1-based position. For
                                    // example, "..._3" gives 3.
                                    int i = GetPoradi(from);
                                    // The guard skips positions beyond the counted avalists.
                                    // Because GetPocetAvalistu returns 0 when Smenka or
                                    // PocetAvalistu is null, Smenka is never dereferenced in that
                                    // case. For example, with 2 avalists, Avalista_3 gives 3 > 2
                                    // and nothing is added. This break leaves the switch.
                                    if (i > GetPocetAvalistu(zaj))
                                    {
                                        break;
                                    }
                                    // The list is zero-based, so position i is read from index i -
                                    // 1.
                                    SmenkaDetailSerializable s = zaj.Smenka.Avaliste[i - 1];
                                    if (s.AvalistaId.HasValue)
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), s.AvalistaId.Value);
                                    }
                                } break;

                            case "Smenka.Avaliste.LimitZavazkyAvalisty_1":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_2":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_3":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_4":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_5":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_6":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_7":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_8":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_9":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_10":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_11":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_12":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_13":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_14":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_15":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_16":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_17":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_18":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_19":
                            case "Smenka.Avaliste.LimitZavazkyAvalisty_20":
                                {
                                    int i = GetPoradi(from);
                                    if (i > GetPocetAvalistu(zaj))
                                    {
                                        break;
                                    }
                                    SmenkaDetailSerializable s = zaj.Smenka.Avaliste[i - 1];
                                    // Unlike the sibling avalist cases, a missing flag is written
                                    // as DBNull.Value, so the column is present and empty rather
                                    // than absent.
                                    if (s.LimitZavazkyAvalisty != null)
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), ((s.LimitZavazkyAvalisty.Value == true) ? "Y" : "N"));
                                    }
                                    else
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), DBNull.Value);
                                    }
                                } break;

                            case "Smenka.Avaliste.CastkaLimitu_1":
                            case "Smenka.Avaliste.CastkaLimitu_2":
                            case "Smenka.Avaliste.CastkaLimitu_3":
                            case "Smenka.Avaliste.CastkaLimitu_4":
                            case "Smenka.Avaliste.CastkaLimitu_5":
                            case "Smenka.Avaliste.CastkaLimitu_6":
                            case "Smenka.Avaliste.CastkaLimitu_7":
                            case "Smenka.Avaliste.CastkaLimitu_8":
                            case "Smenka.Avaliste.CastkaLimitu_9":
                            case "Smenka.Avaliste.CastkaLimitu_10":
                            case "Smenka.Avaliste.CastkaLimitu_11":
                            case "Smenka.Avaliste.CastkaLimitu_12":
                            case "Smenka.Avaliste.CastkaLimitu_13":
                            case "Smenka.Avaliste.CastkaLimitu_14":
                            case "Smenka.Avaliste.CastkaLimitu_15":
                            case "Smenka.Avaliste.CastkaLimitu_16":
                            case "Smenka.Avaliste.CastkaLimitu_17":
                            case "Smenka.Avaliste.CastkaLimitu_18":
                            case "Smenka.Avaliste.CastkaLimitu_19":
                            case "Smenka.Avaliste.CastkaLimitu_20":
                                {
                                    // Uses the same position guard as the avalist id. The amount
                                    // is added only when CastkaLimitu has a value.
                                    int i = GetPoradi(from);
                                    if (i > GetPocetAvalistu(zaj))
                                    {
                                        break;
                                    }
                                    SmenkaDetailSerializable s = zaj.Smenka.Avaliste[i - 1];
                                    if (s.CastkaLimitu.HasValue)
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), s.CastkaLimitu.Value);
                                    }
                                } break;

                            case "Smenka.Avaliste.Mena_1":
                            case "Smenka.Avaliste.Mena_2":
                            case "Smenka.Avaliste.Mena_3":
                            case "Smenka.Avaliste.Mena_4":
                            case "Smenka.Avaliste.Mena_5":
                            case "Smenka.Avaliste.Mena_6":
                            case "Smenka.Avaliste.Mena_7":
                            case "Smenka.Avaliste.Mena_8":
                            case "Smenka.Avaliste.Mena_9":
                            case "Smenka.Avaliste.Mena_10":
                            case "Smenka.Avaliste.Mena_11":
                            case "Smenka.Avaliste.Mena_12":
                            case "Smenka.Avaliste.Mena_13":
                            case "Smenka.Avaliste.Mena_14":
                            case "Smenka.Avaliste.Mena_15":
                            case "Smenka.Avaliste.Mena_16":
                            case "Smenka.Avaliste.Mena_17":
                            case "Smenka.Avaliste.Mena_18":
                            case "Smenka.Avaliste.Mena_19":
                            case "Smenka.Avaliste.Mena_20":
                                {
                                    int i = GetPoradi(from);
                                    if (i > GetPocetAvalistu(zaj))
                                    {
                                        break;
                                    }
                                    SmenkaDetailSerializable s = zaj.Smenka.Avaliste[i - 1];
                                    // This case alone also checks that the avalist entry itself is
                                    // not null before reading IdMena.
                                    if (s != null && s.IdMena != null)
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), s.IdMena.Value);
                                    }
                                } break;

                            case "BankovniZaruka.VydavajiciBanka":
                                // The issuing bank id is taken only when TypBanky_Kod is "OST".
                                // For other bank types the column is left out.
                                if (zaj.BankovniZaruka != null && zaj.BankovniZaruka.TypBanky_Kod == "OST" && zaj.BankovniZaruka.VydavajiciBankaId.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.BankovniZaruka.VydavajiciBankaId.Value);
                                }
                                break;

                            case "BankovniZaruka.Castka":
                                if (zaj.BankovniZaruka != null && zaj.BankovniZaruka.Castka.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.BankovniZaruka.Castka.Value);
                                }
                                break;

                            case "BankovniZaruka.Mena":
                                if (zaj.BankovniZaruka != null && zaj.BankovniZaruka.Mena_Kod != string.Empty)
                                {
                                    // Maps the currency code to its id through the cached currency
                                    // list. When no currency matches, including a null Mena_Kod,
                                    // First throws and the per-row catch logs it, so the column is
                                    // left out.
                                    hash.Add(r["COLUMNNAME"].ToString(),
                                             RB.Isor.Common.Lists.Currency.GetCachedCurrencies(aDb).Where(c => c.Code.Equals(zaj.BankovniZaruka.Mena_Kod)).First().Id);
                                }
                                break;

                            case "BankovniZaruka.CustomerRatingVystavujiciBanky":
                                if (zaj.BankovniZaruka != null)
                                {
                                    // Added whenever BankovniZaruka exists, even if the rating
                                    // itself is null.
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.BankovniZaruka.CustomerRatingVystavujiciBanky);
                                }
                                break;

                            case "BankovniZaruka.LimitZavazkuVystavujiciBanky":
                                if (zaj.BankovniZaruka != null && zaj.BankovniZaruka.LimitZavazkuVystavujiciBanky.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), ((zaj.BankovniZaruka.LimitZavazkuVystavujiciBanky.Value == true) ? "Y" : "N"));
                                }
                                break;

                            case "BankovniZaruka.CastkaLimituVystavujiciBanky":
                                if (zaj.BankovniZaruka != null && zaj.BankovniZaruka.CastkaLimituVystavujiciBanky.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.BankovniZaruka.CastkaLimituVystavujiciBanky.Value);
                                }
                                break;

                            case "BankovniZaruka.LimitZavazkuZemeVystavujiciBanky":
                                if (zaj.BankovniZaruka != null && zaj.BankovniZaruka.LimitZavazkuZemeVystavujiciBanky.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), ((zaj.BankovniZaruka.LimitZavazkuZemeVystavujiciBanky.Value == true) ? "Y" : "N"));
                                }
                                break;

                            case "BankovniZaruka.CastkaLimituZavazkuZemeVystavujiciBanky":
                                if (zaj.BankovniZaruka != null && zaj.BankovniZaruka.CastkaLimituZavazkuZemeVystavujiciBanky.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.BankovniZaruka.CastkaLimituZavazkuZemeVystavujiciBanky.Value);
                                }
                                break;

                            // Composes a description from the contract number and conclusion date,
                            // then appends the percentage and the issuing bank's limit amount only
                            // when present. For example: "číslo smlouvy: 12, datum uzavření
                            // smlouvy: <date>, částka limitu: <amount>".
                            case "BankovniZaruka_Popis":
                                if (zaj.BankovniZaruka != null)
                                {
                                    string val = "číslo smlouvy: " +
                                                 ((zaj.NumberOfGuaranteeAgreement != null) ? zaj.NumberOfGuaranteeAgreement.Value.ToString() : string.Empty) +
                                                  ", datum uzavření smlouvy: " +
                                                 ((zaj.BankovniZaruka.DatumUzavreni != null) ? zaj.BankovniZaruka.DatumUzavreni.Value.ToShortDateString() : string.Empty);

                                    if (zaj.GuaranteePcnt != null)
                                    {
                                        val = val + ", procentuální výše zajištění: " + zaj.GuaranteePcnt.Value.ToString() + " %";
                                    }

                                    if (zaj.BankovniZaruka.CastkaLimituVystavujiciBanky != null)
                                    {
                                        val = val + ", částka limitu: " + isor.Utils.Format.NumberToString(zaj.BankovniZaruka.CastkaLimituVystavujiciBanky.Value);
                                    }

                                    hash.Add(r["COLUMNNAME"].ToString(), val);
                                }
                                break;

                            case "BankovniZaruka.PlatnostZarukyDo":
                                if (zaj.BankovniZaruka != null && zaj.BankovniZaruka.PlatnostZarukyDo.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.BankovniZaruka.PlatnostZarukyDo.Value);
                                }
                                break;


                            case "FinancniZajisteniUcet.CisloUctu":
                                if (zaj.FinancniZajisteniUcet != null)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.FinancniZajisteniUcet.CisloUctu);
                                }
                                break;

                            case "FinancniZajisteniUcet.VydavajiciBanka":
                                // The bank id is resolved only for TypBanky_Kod "CS".
                                if (zaj.FinancniZajisteniUcet != null && zaj.FinancniZajisteniUcet.TypBanky_Kod == "CS")
                                {
                                    // vezmu ID podle názvu
                                    string ID = Lib.GetBankIdByCode(aDb, zaj.FinancniZajisteniUcet.VydavajiciBanka_Nazev);
                                    // An unresolved bank writes DBNull.Value rather than leaving
                                    // the column out. A non-numeric id makes Convert.ToInt64
                                    // throw, and that row is then logged and skipped.
                                    if (!string.IsNullOrEmpty(ID))
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), Convert.ToInt64(ID));
                                    }
                                    else
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), DBNull.Value);
                                    }
                                }
                                break;

                            case "FinancniZajisteniUcet.Castka":
                                if (zaj.FinancniZajisteniUcet != null && zaj.FinancniZajisteniUcet.Castka.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.FinancniZajisteniUcet.Castka.Value);
                                }
                                break;
                            case "FinancniZajisteniUcet.Spoluucast":
                                if (zaj.FinancniZajisteniUcet != null && zaj.FinancniZajisteniUcet.Spoluucast.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.FinancniZajisteniUcet.Spoluucast.Value);
                                }
                                break;

                            case "FinancniZajisteniUcet.Mena":
                                if (zaj.FinancniZajisteniUcet != null && zaj.FinancniZajisteniUcet.Mena_Kod != string.Empty)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(),
                                             RB.Isor.Common.Lists.Currency.GetCachedCurrencies(aDb).Where(c => c.Code.Equals(zaj.FinancniZajisteniUcet.Mena_Kod)).First().Id);
                                }
                                break;

                            case "FinancniZaruka.LimitZavazkuVystavce":
                                // Here a null flag is treated as false, so "N" is written whenever
                                // FinancniZaruka exists and the flag is not true.
                                if (zaj.FinancniZaruka != null)
                                {
                                    if (zaj.FinancniZaruka.LimitZavazkuVystavce != null && zaj.FinancniZaruka.LimitZavazkuVystavce.Value == true)
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), "Y");
                                    }
                                    else
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), "N");
                                    }
                                }
                                break;

                            case "FinancniZaruka.Castka":
                                if (zaj.FinancniZaruka != null && zaj.FinancniZaruka.Castka.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.FinancniZaruka.Castka.Value);
                                }
                                break;

                            case "FinancniZaruka.Mena":
                                if (zaj.FinancniZaruka != null && zaj.FinancniZaruka.Mena_Kod != string.Empty)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(),
                                             RB.Isor.Common.Lists.Currency.GetCachedCurrencies(aDb).Where(c => c.Code.Equals(zaj.FinancniZaruka.Mena_Kod)).First().Id);
                                }
                                break;

                            case "FinancniZaruka.PlatnostZarukyDo":
                                if (zaj.FinancniZaruka != null && zaj.FinancniZaruka.PlatnostZarukyDo.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.FinancniZaruka.PlatnostZarukyDo.Value);
                                }
                                break;

                            case "Movitost.UmisteniAdr":
                                if (zaj.Movitost != null)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.Movitost.UmisteniAdr);
                                }
                                break;

                            case "Movitost.UmisteniMistoUlozeni":
                                if (zaj.Movitost != null)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.Movitost.UmisteniMistoUlozeni);
                                }
                                break;

                            case "Ruceni.Rucitel":
                                if (zaj.Ruceni != null && zaj.Ruceni.RucitelId.HasValue)
                                {

                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.Ruceni.RucitelId.Value);
                                }
                                break;

                            case "Ruceni.Pravo":
                                if (zaj.Ruceni != null)
                                {
                                    // Only the codes "CZ" and "ZAHR" map to items of
                                    // C_TC_COLL_LAW. Any other code adds nothing.
                                    if (zaj.Ruceni.Pravo_Kod == "CZ")
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), Convert.ToInt64(RM.ListDb.GetIdListItemByCode("C_TC_COLLW1", "C_TC_COLL_LAW")));
                                    }
                                    else if (zaj.Ruceni.Pravo_Kod == "ZAHR")
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), Convert.ToInt64(RM.ListDb.GetIdListItemByCode("C_TC_COLLW2", "C_TC_COLL_LAW")));
                                    }
                                }
                                break;

                            case "Ruceni.LimitZavazkuRucitele":
                                if (zaj.Ruceni != null)
                                {
                                    // Maps "N", "MIN" and "MAX" to three items of
                                    // C_TC_COLL_GUALIMIT. Any other code, including null, adds
                                    // nothing.
                                    if (zaj.Ruceni.LimitZavazkuRucitele_Kod == "N")
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), Convert.ToInt64(RM.ListDb.GetIdListItemByCode("C_TC_COLGL1", "C_TC_COLL_GUALIMIT")));
                                    }
                                    else if (zaj.Ruceni.LimitZavazkuRucitele_Kod == "MIN")
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), Convert.ToInt64(RM.ListDb.GetIdListItemByCode("C_TC_COLGL2", "C_TC_COLL_GUALIMIT")));
                                    }
                                    else if (zaj.Ruceni.LimitZavazkuRucitele_Kod == "MAX")
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), Convert.ToInt64(RM.ListDb.GetIdListItemByCode("C_TC_COLGL3", "C_TC_COLL_GUALIMIT")));
                                    }
                                }
                                break;

                            case "Ruceni.LimitZavazkuRucitele_2":
                                if (zaj.Ruceni != null)
                                {
                                    // A binary view of the same code: only "N" gives "N", and
                                    // every other value, including null or "MIN", gives "Y".
                                    if (zaj.Ruceni.LimitZavazkuRucitele_Kod == "N")
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), "N");
                                    }
                                    else
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), "Y");
                                    }
                                }
                                break;

                            case "Ruceni.Castka":
                                if (zaj.Ruceni != null && zaj.Ruceni.Castka.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.Ruceni.Castka.Value);
                                }
                                break;

                            case "Ruceni.Mena":
                                if (zaj.Ruceni != null && zaj.Ruceni.Mena_Kod != string.Empty)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(),
                                             RB.Isor.Common.Lists.Currency.GetCachedCurrencies(aDb).Where(c => c.Code.Equals(zaj.Ruceni.Mena_Kod)).First().Id);
                                }
                                break;

                            case "Ruceni.PlatnostZarukyDo":
                                if (zaj.Ruceni != null && zaj.Ruceni.PlatnostZarukyDo.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.Ruceni.PlatnostZarukyDo.Value);
                                }
                                break;


                            case "Nemovitost.CountryOfCollateral":
                                if (zaj != null && zaj.Nemovitost != null)
                                {
                                    // Writes CountryOfCollateral as it is, including null,
                                    // whenever Nemovitost exists.
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.Nemovitost.CountryOfCollateral);
                                }
                                break;



                            case "StatniZaruka.PlatnostZarukyDo":
                                if (zaj.StatniZaruka != null && zaj.StatniZaruka.PlatnostZarukyDo.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.StatniZaruka.PlatnostZarukyDo.Value);
                                }
                                break;

                            // Same layout as the bank guarantee description. The limit text here
                            // also appends the currency code after the amount.
                            case "StatniZaruka_Popis":
                                if (zaj.StatniZaruka != null)
                                {
                                    string val = "číslo smlouvy: " +
                                                 ((zaj.NumberOfGuaranteeAgreement != null) ? zaj.NumberOfGuaranteeAgreement.Value.ToString() : string.Empty) +
                                                  ", datum uzavření smlouvy: " +
                                                 ((zaj.StatniZaruka.DatumUzavreni != null) ? zaj.StatniZaruka.DatumUzavreni.Value.ToShortDateString() : string.Empty);

                                    if (zaj.GuaranteePcnt != null)
                                    {
                                        val = val + ", procentuální výše zajištění: " + zaj.GuaranteePcnt.Value.ToString() + " %";
                                    }

                                    if (zaj.StatniZaruka.CastkaLimituStatemPodporovaneInstituce != null)
                                    {
                                        val = val + ", částka limitu: " + isor.Utils.Format.NumberToString(zaj.StatniZaruka.CastkaLimituStatemPodporovaneInstituce.Value) + " " + zaj.StatniZaruka.MenaLimituStatamPodporovaneInstituce_Kod;
                                    }

                                    hash.Add(r["COLUMNNAME"].ToString(), val);
                                }
                                break;




                            case "FinancniZajisteniCennePapiry.IdEminent":
                                if (zaj.FinancniZajisteniCennePapiry != null && zaj.FinancniZajisteniCennePapiry.IdEminent.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.FinancniZajisteniCennePapiry.IdEminent.Value);
                                }
                                break;

                            case "Poskytovatele":
                                {
                                    // Counts the providers valid now, capped at 10 by
                                    // GetPoskytovateleIds. The stored count is never below 1: for
                                    // example, 0 valid providers store 1, and 3 store 3.
                                    int j = GetPoskytovateleIds(zaj, 10).Length;
                                    int pocet = j;
                                    hash.Add(r["COLUMNNAME"].ToString(), ((pocet > 0) ? pocet : 1));
                                }
                                break;

                            case "Poskytovatel":
                                // Takes the first currently valid provider. GetPoskytovatelId
                                // returns -1 when there is none, and then the column is left out.
                                idPoskytovatel = GetPoskytovatelId(zaj, 1);
                                if (idPoskytovatel > 0)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), idPoskytovatel);
                                }
                                break;

                            case "Poskytovatel_2":
                            case "Poskytovatel_3":
                            case "Poskytovatel_4":
                            case "Poskytovatel_5":
                            case "Poskytovatel_6":
                            case "Poskytovatel_7":
                            case "Poskytovatel_8":
                            case "Poskytovatel_9":
                            case "Poskytovatel_10":
                                // GetPoradi gives the 1-based position. For example,
                                // "Poskytovatel_4" asks for the fourth valid provider, and if only
                                // three are valid, -1 comes back and nothing is added.
                                idPoskytovatel = GetPoskytovatelId(zaj, GetPoradi(from));
                                if (idPoskytovatel > 0)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), idPoskytovatel);
                                }
                                break;

                            // Builds one description for all ownership sheets. Sheets are
                            // separated by ",<br/>", which becomes ",\n" after the replacement at
                            // the end. A Nemovitost with an empty sheet list stores an empty
                            // string.
                            case "Nemovitost.ListyVlastnictvi":
                                if (zaj.Nemovitost != null)
                                {
                                    string s = string.Empty;
                                    foreach (NemovitostDetailSerializable n in zaj.Nemovitost.ListyVlastnictvi)
                                    {
                                        if (!string.IsNullOrEmpty(s))
                                        {
                                            s = s + ",<br/>";
                                        }

                                        s = s + "list vlastnictví " + n.ListVlastnictvi.ToString();

                                        string cpe = string.Empty;
                                        string parc = string.Empty;
                                        string jedn = string.Empty;
                                        string pravo = string.Empty;

                                        // Items are grouped by TypNemovitosti_Kod: "B" collects
                                        // CisloPopisneEvidencni, "P" collects CisloParcely, "U"
                                        // collects CisloJednotky, and "R" collects PravoStavbyDo
                                        // with its parcel number. Each value is prefixed with ",
                                        // ".
                                        foreach (NemovitostDetailPolozkaSerializable np in n.Polozky)
                                        {
                                            if (np.TypNemovitosti_Kod == "B" && !string.IsNullOrEmpty(np.CisloPopisneEvidencni))
                                            {
                                                cpe = cpe + ", " + np.CisloPopisneEvidencni;
                                            }
                                            if (np.TypNemovitosti_Kod == "P" && !string.IsNullOrEmpty(np.CisloParcely))
                                            {
                                                parc = parc + ", " + np.CisloParcely;
                                            }
                                            if (np.TypNemovitosti_Kod == "U" && !string.IsNullOrEmpty(np.CisloJednotky))
                                            {
                                                jedn = jedn + ", " + np.CisloJednotky;
                                            }
                                            if (np.TypNemovitosti_Kod == "R" && np.PravoStavbyDo != null)
                                            {
                                                pravo = pravo + ", " + isor.Utils.Format.DateToStringShortSafe(np.PravoStavbyDo.Value) + " na pozemku p.č. " + np.CisloParcely;
                                            }
                                        }
                                        if (!string.IsNullOrEmpty(cpe))
                                        {
                                            // Remove(0, 2) strips the leading ", " that each
                                            // accumulator starts with. For example, parc ", 12,
                                            // 15" becomes "12, 15".
                                            s = s + ", budova č.p. " + cpe.Remove(0, 2);
                                        }
                                        if (!string.IsNullOrEmpty(parc))
                                        {
                                            s = s + ", pozemek p.č. " + parc.Remove(0, 2);
                                        }
                                        if (!string.IsNullOrEmpty(jedn))
                                        {
                                            s = s + ", byt č. " + jedn.Remove(0, 2);
                                        }
                                        if (!string.IsNullOrEmpty(pravo))
                                        {
                                            s = s + ", právo stavby do " + pravo.Remove(0, 2);
                                        }
                                        if (!string.IsNullOrEmpty(s))
                                        {
                                            // Adds a separator before the cadastral office part,
                                            // which is always appended for each sheet.
                                            s = s + ", ";
                                        }

                                        s = s + "zapsané u Katastrálního úřadu pro kraj " + n.Kraj + ", Katastrální pracoviště " + n.Okres + ", pro obec " + n.Obec + ", katastrální území " + n.KatastralniUzemi;
                                    }

                                    // HTML line breaks are turned into newlines before storing, so
                                    // the stored value contains no markup.
                                    hash.Add(r["COLUMNNAME"].ToString(), s.Replace("<br/>", "\n"));
                                }
                                break;

                            case "FinancniZajisteniCennePapiry.PodobaKod":
                                if (zaj.FinancniZajisteniCennePapiry != null)
                                {
                                    // "KNIH" and "LIST" map to two items of C_TC_COLL_NATURE.
                                    // Other codes add nothing. The form and share-class cases
                                    // below follow the same pattern with their own lists.
                                    if (zaj.FinancniZajisteniCennePapiry.PodobaKod == "KNIH")
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), Convert.ToInt64(RM.ListDb.GetIdListItemByCode("C_TC_COLNAT1", "C_TC_COLL_NATURE")));
                                    }
                                    else
                                    {
                                        if (zaj.FinancniZajisteniCennePapiry.PodobaKod == "LIST")
                                        {
                                            hash.Add(r["COLUMNNAME"].ToString(), Convert.ToInt64(RM.ListDb.GetIdListItemByCode("C_TC_COLNAT2", "C_TC_COLL_NATURE")));
                                        }
                                    }
                                }
                                break;

                            case "FinancniZajisteniCennePapiry.FormaKod":
                                if (zaj.FinancniZajisteniCennePapiry != null)
                                {
                                    if (zaj.FinancniZajisteniCennePapiry.FormaKod == "JMEN")
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), Convert.ToInt64(RM.ListDb.GetIdListItemByCode("C_TC_COLFO1", "C_TC_COLL_FORM")));
                                    }
                                    else
                                    {
                                        if (zaj.FinancniZajisteniCennePapiry.FormaKod == "MAJ")
                                        {
                                            hash.Add(r["COLUMNNAME"].ToString(), Convert.ToInt64(RM.ListDb.GetIdListItemByCode("C_TC_COLFO2", "C_TC_COLL_FORM")));
                                        }
                                    }
                                }
                                break;

                            case "FinancniZajisteniCennePapiry.Obchodovatelnost":
                                // Tradability is written only when the card's TypZajisteni_Kod is
                                // "10304" and the flag is set.
                                if (zaj.FinancniZajisteniCennePapiry != null && zaj.TypZajisteni_Kod == "10304" && zaj.FinancniZajisteniCennePapiry.Obchodovatelnost != null)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), ((zaj.FinancniZajisteniCennePapiry.Obchodovatelnost.Value == true) ? "Y" : "N"));
                                }
                                break;

                            case "FinancniZajisteniCennePapiry.ObchodovatelnostPodrobnosti":
                                if (zaj.FinancniZajisteniCennePapiry != null)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.FinancniZajisteniCennePapiry.ObchodovatelnostPodrobnosti);
                                }
                                break;

                            case "FinancniZajisteniCennePapiry_CelkovaHodnotaAkcii":
                                if (zaj.FinancniZajisteniCennePapiry != null && zaj.FinancniZajisteniCennePapiry.NominalniHodnotaJedneAkcie != null && zaj.FinancniZajisteniCennePapiry.PocetZastavenychAkcii != null)
                                {
                                    // Total value is nominal value per share times the number of
                                    // pledged shares. For example, 100 × 50 gives 5000. It is
                                    // added only when both values are present.
                                    hash.Add(r["COLUMNNAME"].ToString(), (zaj.FinancniZajisteniCennePapiry.NominalniHodnotaJedneAkcie.Value * zaj.FinancniZajisteniCennePapiry.PocetZastavenychAkcii.Value));
                                }
                                break;

                            case "FinancniZajisteniCennePapiry.ISIN":
                                if (zaj.FinancniZajisteniCennePapiry != null)
                                {

                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.FinancniZajisteniCennePapiry.ISIN);
                                }
                                break;

                            case "FinancniZajisteniCennePapiry.NominalniHodnota+Mena":
                                if (zaj.FinancniZajisteniCennePapiry != null)
                                {
                                    if (zaj.FinancniZajisteniCennePapiry.NominalniHodnotaJedneAkcie.HasValue)
                                    {
                                        // The nominal value is stored as formatted text, not as a
                                        // number.
                                        hash.Add(r["COLUMNNAME"].ToString(), isor.Utils.Format.NumberToString(zaj.FinancniZajisteniCennePapiry.NominalniHodnotaJedneAkcie.Value));
                                    }
                                    if (!string.IsNullOrEmpty(zaj.FinancniZajisteniCennePapiry.Mena))
                                    {
                                        // The indexer assignment adds or replaces the key, unlike
                                        // Add. Without a nominal value, the lookup returns null
                                        // and the stored text becomes " " followed by the
                                        // currency, with a leading space.
                                        hash[r["COLUMNNAME"].ToString()] = hash[r["COLUMNNAME"].ToString()] + " " + zaj.FinancniZajisteniCennePapiry.Mena;
                                    }
                                }
                                break;

                            case "FinancniZajisteniCennePapiry.PocetZastavenychAkcii":
                                if (zaj.FinancniZajisteniCennePapiry != null && zaj.FinancniZajisteniCennePapiry.PocetZastavenychAkcii.HasValue)
                                {

                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.FinancniZajisteniCennePapiry.PocetZastavenychAkcii.Value);
                                }
                                break;

                            case "FinancniZajisteniCennePapiry.DruhAkciiKod":
                                if (zaj.FinancniZajisteniCennePapiry != null)
                                {
                                    if (zaj.FinancniZajisteniCennePapiry.DruhAkciiKod == "KMEN")
                                    {
                                        hash.Add(r["COLUMNNAME"].ToString(), Convert.ToInt64(RM.ListDb.GetIdListItemByCode("C_TC_COLCL1", "C_TC_COLL_CLASS")));
                                    }
                                    else
                                    {
                                        if (zaj.FinancniZajisteniCennePapiry.DruhAkciiKod == "PRIOR")
                                        {
                                            hash.Add(r["COLUMNNAME"].ToString(), Convert.ToInt64(RM.ListDb.GetIdListItemByCode("C_TC_COLCL2", "C_TC_COLL_CLASS")));
                                        }
                                    }
                                }
                                break;

                            case "StatniZaruka.CastkaLimituPoskytujiciZeme":
                                if (zaj.StatniZaruka != null && zaj.StatniZaruka.CastkaLimituPoskytujiciZeme.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.StatniZaruka.CastkaLimituPoskytujiciZeme.Value);
                                }
                                break;

                            case "StatniZaruka.Mena":
                                if (zaj.StatniZaruka != null && zaj.StatniZaruka.Mena_Kod != string.Empty)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(),
                                             RB.Isor.Common.Lists.Currency.GetCachedCurrencies(aDb).Where(c => c.Code.Equals(zaj.StatniZaruka.Mena_Kod)).First().Id);
                                }
                                break;

                            case "StatniZaruka.LimitZavazkuPoskytujiciZeme":
                                if (zaj.StatniZaruka != null && zaj.StatniZaruka.LimitZavazkuPoskytujiciZeme.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), ((zaj.StatniZaruka.LimitZavazkuPoskytujiciZeme.Value == true) ? "Y" : "N"));
                                }
                                break;

                            case "TypNemovitosti":
                                if (zaj != null)
                                {
                                    // Maps TypZajisteni_Kod to an item of C_TC_COLL_NEMOVITOST and
                                    // stores whatever the lookup returns.
                                    hash.Add(r["COLUMNNAME"].ToString(), RM.ListDb.GetIdListItemByCode(zaj.TypZajisteni_Kod, "C_TC_COLL_NEMOVITOST"));
                                } break;

                            case "CerpaLimit":
                                if (zaj != null && zaj.DrawingLimit.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), (zaj.DrawingLimit.Value == true) ? "Y" : "N");
                                }
                                break;

                            case "Movitost.CountryOfCollateral":
                                if (zaj != null && zaj.Movitost != null)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.Movitost.CountryOfCollateral);
                                }
                                break;

                            case "OstatniZajisteni.PlatnostZarukyDo":
                                if (zaj.OstatniZajisteni != null && zaj.OstatniZajisteni.PlatnostZarukyDo.HasValue)
                                {
                                    hash.Add(r["COLUMNNAME"].ToString(), zaj.OstatniZajisteni.PlatnostZarukyDo.Value);
                                }
                                break;

                            case "DokumentarniAkreditiv_Popis":
                                if (zaj.OstatniZajisteni != null)
                                {
                                    // Unlike the guarantee descriptions, the percentage comes
                                    // first and every label is always written. A missing value
                                    // leaves an empty string after its label.
                                    string val = "procentuální výše zajištění: " +
                                                 ((zaj.GuaranteePcnt != null) ? (zaj.GuaranteePcnt.Value.ToString() + " %") : string.Empty) +
                                                  " , číslo smlouvy: " +
                                                 ((zaj.NumberOfGuaranteeAgreement != null) ? zaj.NumberOfGuaranteeAgreement.Value.ToString() : string.Empty) +
                                                  ", datum uzavření smlouvy: " +
                                                 ((zaj.OstatniZajisteni.DatumUzavreni != null) ? zaj.OstatniZajisteni.DatumUzavreni.Value.ToShortDateString() : string.Empty);

                                    hash.Add(r["COLUMNNAME"].ToString(), val);
                                }
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs the failing source path, collateral type and card codes. The loop then
                    // continues with the next control row.
                    log.Error(string.Format("FillCollateralAttributes Error: from {0}, idTyp {1}, karta {2}, typKarty {3}, \n {4}", from, aCollType, zaj.KodZajisteni, zaj.TypZajisteni_Kod, ex.ToString()));
                }
            }
            // Holds only the columns whose sources produced a value. Failed or empty rows are
            // absent rather than null.
            return hash;
        }

        public static int GetPocetAvalistu(ZajisteniSerializable zaj)
        {
            // 0 is returned when there is no Smenka or when PocetAvalistu is null.
            int pocet = 0;
            if (zaj.Smenka != null)
            {
                int maxAvalistu = 20; // max. kolik je 
                if (zaj.Smenka.PocetAvalistu != null)
                {
                    // The count is taken from the actual Avaliste list, not from the PocetAvalistu
                    // value, and capped at 20 to match the twenty numbered cases. For example, 25
                    // entries give 20 and 3 entries give 3.
                    pocet = Math.Min(maxAvalistu, zaj.Smenka.Avaliste.Count);
                }
            }
            return pocet;
        }


        public static long GetPoskytovatelId(ZajisteniSerializable zaj, int index)
        {
            // Asks for only as many valid providers as the 1-based index needs. Callers pass 1 to
            // 10.
            var lst = GetPoskytovateleIds(zaj, index);
            // Returns the provider at position index, or -1 when fewer valid providers exist. For
            // example, index 3 with two valid providers gives -1.
            if (lst.Length >= index)
                return lst[index - 1];
            else
                return -1;
        }

        public static long[] GetPoskytovateleIds(ZajisteniSerializable zaj, int maxCount)
        {
            // Providers are kept in their stored order. A null Poskytovatele gives an empty array.
            var ret = new List<long>();

            if (zaj.Poskytovatele != null)
            {
                foreach (PoskytovatelSerializable psz in zaj.Poskytovatele)
                {
                    // The cap is checked before validity, so invalid entries do not use up the
                    // limit.
                    if (ret.Count >= maxCount)
                        break;
                    // Validity includes PlatnostOd and excludes PlatnostDo: a provider whose
                    // PlatnostDo equals the current moment is already excluded.
                    if (DateTime.Now >= psz.PlatnostOd && DateTime.Now < psz.PlatnostDo)
                        ret.Add(psz.IdPartner);
                }
            }
            return ret.ToArray();
        }

        // zda ma karta zajištění null název atributu - z důvodu více zástav na jedné kartě - viz IDZAJISTENI v RM_TEMPCOLLATERAL
        public static bool IsUsedKZNameEmpty(DBLib aDb, long aIdZajisteni, List<string> allIdZajisteni, string codeLanguage)
        {
            // Each non-empty id in the list costs one service call, until a card with a matching
            // Id is found. Empty entries are skipped.
            foreach (string s in allIdZajisteni)
            {
                if (!string.IsNullOrEmpty(s))
                {
                    ZajisteniSerializable zaj = KartaZajisteniServices.GetDetailExternalByIdZajisteni(ObjectFactory.DbLibWrapper, aDb, Convert.ToInt64(s), true, codeLanguage);
                    if (zaj.Id == aIdZajisteni)
                    {
                        // Any matching card means the name is not treated as empty.
                        return false;
                    }
                }
            }
            // True also when the list is empty or holds only empty strings.
            return true;
        }
    }
}
