/*
 * Reads a limit's attribute groups and its LC values (maturity, availability, pricing) from the
 * database, and writes those values back. Each lookup builds one SQL string, adds optional filters
 * when an id argument is positive, and binds @NOW once to DateTime.Now so all validity windows in
 * a query are checked at the same instant. The result fills a new DataTable through the DBLib
 * connection. Group names are read from a language-suffixed column whose suffix first passes
 * through SanitizeLanguage. SaveLimitLcValue reads the old value if a shift is requested, gets the
 * new one from GetLimitLcValue, stores it, copies dates to drawing sublimits of FRAME limits, and
 * then runs the shift.
 */
using cz.belletix.db;
using cz.belletix.isor.Utils;
using System;

namespace cz.belletix.ISRCorporateBase
{
    public partial class isrLimit: isrDocumentItem
    {
        /// <summary>
        /// Ponecha v kodu jazyka jen pismena a cislice, aby nesel do SQL nic jineho nez pripona sloupce
        /// </summary>
        private static string SanitizeLanguage(string aLanguage)
        {
            // Null or empty input is returned unchanged. When it is concatenated into the SQL it
            // adds nothing, so the plain GROUPNAME column is selected.
            if (string.IsNullOrEmpty(aLanguage))
                return aLanguage;
            // Keeps only characters for which char.IsLetterOrDigit is true. For example "cz-CZ"
            // becomes "czCZ", so the query selects GT.GROUPNAMEczCZ, and "EN" selects
            // GT.GROUPNAMEEN. The result is used as part of a column name, so a language with no
            // matching column makes the query fail in the database.
            return new string(Array.FindAll(aLanguage.ToCharArray(), char.IsLetterOrDigit));
        }

        /// <summary>
        /// Vrati zodpovidajici skupiny atributu produktoveho charakteru k pridani/odebrani k/z aDocumentItem pri zalozeni a editaci platneho limitu
        /// </summary>
        /// <params>
        /// Vstupní parametry:
        /// long aIdProduct                 = 0 nebo NULL v pripade zalozeni noveho limitu;
        ///                                 != 0 v pripade editace produktu vcetne NULL Index a LC;
        /// long aIdProductType             = 0 nebo NULL v pripade zalozeni noveho limitu;
        ///                                 != 0 v pripade editace druhu vcetne NULL Facility type, Index a LC;
        /// long? aIdListSubLimit           = idlistsublimit v pripade zalozeni bezproduktoveho podlimitu, ostatni situace NULL;
        /// long aIdDocumentItem             = idlimit v docitem i v pripade podlimitu;
        /// long? aIdCorpSubLimit           = idcorpsublimit v temze limitu, pokud existuje v aDB, NULL v opacnem pripade;
        /// long aIdPartner                 = idpartner odpovedne osoby v pripade editace atributu jednotlivce, ostatni situace -1;
        /// string aLanguage                = jazyk aplikace
        /// </params>
        /// <returns></returns>
        public static System.Data.DataTable GetAttrGroupForAdd(DBLib aDb, long aIdProduct, long aIdProductType, object aIdListSubLimit, long aIdDocumentItem, object aIdCorpSubLimit, long aIdPartner, long aIdSuperGroup, string aLanguage)
        {
            // Parametrizace
            ParameterCollection pars = new ParameterCollection(aDb);

            // Naplnime dataTable vhodne metody
            System.Data.DataTable dt = new System.Data.DataTable();
            // A group type is offered when its product condition has MAXCOUNT 2, or MAXCOUNT 1 and
            // the partner has no currently valid group of that type on this document item. Any
            // other MAXCOUNT value is never offered. The string deliberately stops inside the NOT
            // IN subquery, so the optional sublimit filter below can still join it.
            String strSqlCommand = @"SELECT DISTINCT GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + SanitizeLanguage(aLanguage) + @" GROUPNAME, GT.ORDERNUM
								FROM ID_LIMATTRGROUPTYPE GT 
								JOIN ID_PRODUCTATTRGROUPCOND PC ON (PC.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) 
								WHERE PC.IDLISTPRODUCT = @IDP AND PC.IDLISTPRODUCTTYPE = @IDPT AND GT.IDSUPERGROUP = @IDSG 
								AND (PC.MAXCOUNT = 2 OR (PC.MAXCOUNT = 1 AND PC.IDLIMATTRGROUPTYPE NOT IN 
								(SELECT G.IDLIMATTRGROUPTYPE FROM ID_CORPLIMITATTRGROUP G JOIN ID_ATTRGROUPPARTNERREL PR ON (PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) 
								WHERE G.IDDOCUMENTITEM = @IDDI AND PR.IDPARTNER = @IDPA 
								AND @NOW BETWEEN PR.VALIDFROM AND PR.VALIDTO AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO";

            // Stejna grupa atributu muze byt na ruzne pravni osobe v ramci ruzneho podlimitu platneho limitu
            // pridame moznost aby v metode nebyl Parametr aIdCorpSubLimit
            if (aIdCorpSubLimit != null && Convert.ToInt64(aIdCorpSubLimit) > 0)
            {
                // Appended before the closing parentheses, this condition narrows the NOT IN
                // subquery only. A MAXCOUNT 1 group is then counted as taken only on this
                // sublimit, which lets the same group type be offered again for a different
                // sublimit.
                strSqlCommand += " AND PR.IDCORPSUBLIMIT = @IDSLIC";
                // aIdCorpSubLimit is an object. Convert.ToInt64 above throws if it cannot be
                // converted, and null or a value of zero or less skips this filter and its
                // parameter.
                pars.AddLong("IDSLIC", aIdCorpSubLimit);
            }

            // Closes the subquery, the NOT IN and the OR group in that order. The product
            // condition and the group type must also be valid at @NOW.
            strSqlCommand += @"))) AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO AND @NOW BETWEEN GT.VALIDFROM AND GT.VALIDTO";

            // This filter applies to the product condition row, not to the subquery. It is added
            // only when the argument is positive, so null or 0 returns conditions for every
            // sublimit.
            if (aIdListSubLimit != null && Convert.ToInt64(aIdListSubLimit) > 0)
            {
                strSqlCommand += " AND PC.IDLISTSUBLIMIT = @IDSLIM";
                pars.AddLong("IDSLIM", aIdListSubLimit);
            }

            // ORDER BY must come last, after every optional filter has been appended.
            strSqlCommand += " ORDER BY GT.ORDERNUM";
            // These parameters are bound on every call, whether or not the optional filters were
            // added. Only @IDSLIC and @IDSLIM depend on the branches above.
            pars.AddLong("IDDI", aIdDocumentItem);
            pars.AddLong("IDP", aIdProduct);
            pars.AddLong("IDPT", aIdProductType);
            pars.AddLong("IDSG", aIdSuperGroup);
            pars.AddLong("IDPA", aIdPartner);
            // A single timestamp is used for every BETWEEN check in the statement.
            pars.AddDateTime("NOW", DateTime.Now);

            // An empty result leaves dt with its columns and no rows. It is never null.
            aDb.FillDataTable(dt, strSqlCommand, pars);
            return dt;
        }

        /// Metoda vraci skupiny ostatnich atributu, lze nastavit jiz existujici skupiny debtora v rozsirenem nastaveni
        /// 
        /// <params>
        /// Vstupní parametry:
        /// long aIdDocumentItem             = idlimit v docitem i v pripade podlimitu;
        /// long aIdPartner                 = idpartner  pokud existuje, nebo null;
        /// </params>
        /// <returns></returns>
        public static System.Data.DataTable GetOthAttrGroupForAdd(DBLib aDb, long aIdDocumentItem, long aIdPartner, long aIdSuperGroup, string aLanguage)
        {
            // Parametrizace
            ParameterCollection pars = new ParameterCollection(aDb);

            // Naplnime dataTable vhodne metody
            System.Data.DataTable dt = new System.Data.DataTable();
            // Product and product type are not passed in. They are read from the limit's
            // ID_CORPLIMITPROPERTY row by two scalar subqueries. If that row is missing, both
            // compare to NULL and the result is empty. The MAXCOUNT rule matches
            // GetAttrGroupForAdd, but the taken-check filters on PR.IDDOCUMENTITEM and has no
            // sublimit filter.
            String strSqlCommand = @"SELECT DISTINCT GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + SanitizeLanguage(aLanguage) + @" GROUPNAME, GT.ORDERNUM FROM ID_LIMATTRGROUPTYPE GT 
								JOIN ID_PRODUCTATTRGROUPCOND PC ON (PC.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) 
								WHERE PC.IDLISTPRODUCT = (SELECT IDPRODUCT FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = @IDDI) 
								AND PC.IDLISTPRODUCTTYPE = (SELECT IDPRODUCTTYPE FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = @IDDI) 
								AND GT.IDSUPERGROUP = @IDSG AND (PC.MAXCOUNT = 2 OR (PC.MAXCOUNT = 1 AND PC.IDLIMATTRGROUPTYPE NOT IN 
								(SELECT G.IDLIMATTRGROUPTYPE FROM ID_CORPLIMITATTRGROUP G JOIN ID_ATTRGROUPPARTNERREL PR ON (PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) 
								WHERE PR.IDDOCUMENTITEM = @IDDI AND PR.IDPARTNER = @IDPA 
								AND @NOW BETWEEN PR.VALIDFROM AND PR.VALIDTO AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO
								))) AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO AND @NOW BETWEEN GT.VALIDFROM AND GT.VALIDTO ORDER BY GT.ORDERNUM";

            // @IDDI appears three times in the SQL, and one parameter serves every occurrence.
            pars.AddLong("IDDI", aIdDocumentItem);
            pars.AddLong("IDSG", aIdSuperGroup);
            pars.AddLong("IDPA", aIdPartner);
            pars.AddDateTime("NOW", DateTime.Now);

            // Rows come back ordered by GT.ORDERNUM, and DISTINCT removes duplicates that arise
            // from several matching conditions.
            aDb.FillDataTable(dt, strSqlCommand, pars);
            return dt;
        }

        /// <summary>
        /// Vrati existence jednotlivych skupin atributu v ramci aDocumentItem
        /// </summary>
        /// <params>
        /// Vstupní parametry:
        /// long? aIdCorpSubLimit           = idcorpsublimit v temze limitu, pokud existuje v aDB, NULL v opacnem pripade;
        /// long aIdPartner                 = idpartner odpovedne osoby v pripade editace atributu jednotlivce, ostatni situace pokud existuje, nebo  -1;
        /// string aLanguage                = jazyk aplikace
        /// long aIdDocumentItem            = idlimit v docitem i v pripade podlimitu;
        /// </params>
        /// <returns></returns>
        public static System.Data.DataTable GetAttrGroups(DBLib aDb, long aIdDocumentItem, object aIdCorpSubLimit, long aIdPartner, long aIdSuperGroup, string aLanguage)
        {
            // Parametrizace
            ParameterCollection pars = new ParameterCollection(aDb);

            // Naplnime dataTable vhodne metody
            System.Data.DataTable dt = new System.Data.DataTable();

            // Returns one row per currently valid partner relation of a group whose type id is
            // below 10000. INDIVIDUAL is 'Y' only when the group has exactly one relation valid at
            // @NOW. Both zero and two or more give 'N'. GROUPNAME takes the same language suffix
            // as the other queries.
            String strSqlCommand = @"SELECT GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + SanitizeLanguage(aLanguage) + @" GROUPNAME, GT.IDSUPERGROUP, GT.ORDERNUM, G.IDCORPLIMITATTRGROUP, 
								DECODE((SELECT COUNT(1) FROM ID_ATTRGROUPPARTNERREL AR WHERE AR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP 
								AND @NOW BETWEEN AR.VALIDFROM AND AR.VALIDTO), 1, 'Y', 'N') INDIVIDUAL, G.MANDATORY, G.IDPRODUCTTEMPLATTRGROUP 
								FROM ID_LIMATTRGROUPTYPE GT 
								JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) 
								JOIN ID_ATTRGROUPPARTNERREL PR ON (PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) 
								WHERE G.IDDOCUMENTITEM = @IDDI AND PR.IDPARTNER = @IDP AND GT.IDLIMATTRGROUPTYPE < 10000 AND GT.IDSUPERGROUP = @IDSG 
								AND @NOW BETWEEN PR.VALIDFROM AND PR.VALIDTO AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO";

            // The same optional sublimit rule as the other methods: null or a value of zero or
            // less returns relations from every sublimit.
            if (aIdCorpSubLimit != null && Convert.ToInt64(aIdCorpSubLimit) > 0)
            {
                strSqlCommand += " AND PR.IDCORPSUBLIMIT = @IDSLIM";
                pars.AddLong("IDSLIM", aIdCorpSubLimit);
            }
            // @IDSG limits the rows to one super-group, which is the only difference from the
            // four-argument overload below.
            pars.AddLong("IDSG", aIdSuperGroup);
            pars.AddLong("IDDI", aIdDocumentItem);
            pars.AddLong("IDP", aIdPartner);
            pars.AddDateTime("NOW", DateTime.Now);
            // ORDER BY is added at fill time so the optional filter above lands before it. Ties in
            // ORDERNUM are ordered by the group's validity start.
            aDb.FillDataTable(dt, strSqlCommand + " ORDER BY GT.ORDERNUM, G.VALIDFROM", pars);
            return dt;
        }

        public static System.Data.DataTable GetAttrGroupsWithDeleted(DBLib aDb, long aIdDocumentItem, object aIdCorpSubLimit, long aIdPartner, long aIdSuperGroup, string aLanguage)
        {
            // Parametrizace
            ParameterCollection pars = new ParameterCollection(aDb);

            // Naplnime dataTable vhodne metody
            System.Data.DataTable dt = new System.Data.DataTable();

            // Only the relation validity is checked here. INDIVIDUAL is still counted over
            // relations valid at @NOW.
            String strSqlCommand = @"SELECT GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + SanitizeLanguage(aLanguage) + @" GROUPNAME, GT.IDSUPERGROUP, GT.ORDERNUM, G.IDCORPLIMITATTRGROUP, 
								DECODE((SELECT COUNT(1) FROM ID_ATTRGROUPPARTNERREL AR WHERE AR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP 
								AND @NOW BETWEEN AR.VALIDFROM AND AR.VALIDTO), 1, 'Y', 'N') INDIVIDUAL, G.MANDATORY, G.IDPRODUCTTEMPLATTRGROUP 
								FROM ID_LIMATTRGROUPTYPE GT 
								JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) 
								JOIN ID_ATTRGROUPPARTNERREL PR ON (PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) 
								WHERE G.IDDOCUMENTITEM = @IDDI AND PR.IDPARTNER = @IDP AND GT.IDLIMATTRGROUPTYPE < 10000 AND GT.IDSUPERGROUP = @IDSG 
								AND @NOW BETWEEN PR.VALIDFROM AND PR.VALIDTO";

            // Optional sublimit filter, added only for a positive value.
            if (aIdCorpSubLimit != null && Convert.ToInt64(aIdCorpSubLimit) > 0)
            {
                strSqlCommand += " AND PR.IDCORPSUBLIMIT = @IDSLIM";
                pars.AddLong("IDSLIM", aIdCorpSubLimit);
            }
            pars.AddLong("IDSG", aIdSuperGroup);
            pars.AddLong("IDDI", aIdDocumentItem);
            pars.AddLong("IDP", aIdPartner);
            pars.AddDateTime("NOW", DateTime.Now);
            // Orders chronologically by group validity start, with the group id breaking ties,
            // rather than by display order.
            aDb.FillDataTable(dt, strSqlCommand + " ORDER BY G.VALIDFROM, G.IDCORPLIMITATTRGROUP", pars);
            return dt;
        }

        /// <summary>
        /// Vrati existence jednotlivych skupin atributu v ramci aDocumentItem
        /// </summary>
        /// <params>
        /// Vstupní parametry:
        /// long? aIdCorpSubLimit           = idcorpsublimit v temze limitu, pokud existuje v aDB, NULL v opacnem pripade;
        /// long aIdPartner                 = idpartner odpovedne osoby v pripade editace atributu jednotlivce, ostatni situace pokud existuje, nebo  -1;
        /// string aLanguage                = jazyk aplikace
        /// long aIdDocumentItem            = idlimit v docitem i v pripade podlimitu;
        /// </params>
        /// <returns></returns>
        public static System.Data.DataTable GetAttrGroups(DBLib aDb, long aIdDocumentItem, object aIdCorpSubLimit, long aIdPartner, string aLanguage)
        {
            // Parametrizace
            ParameterCollection pars = new ParameterCollection(aDb);

            // Naplnime dataTable vhodne metody
            System.Data.DataTable dt = new System.Data.DataTable();
            // The same query as the super-group overload without the GT.IDSUPERGROUP condition, so
            // groups of every super-group are returned.
            string strSqlCommand = @"SELECT GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + SanitizeLanguage(aLanguage) + @" GROUPNAME, GT.IDSUPERGROUP, GT.ORDERNUM, G.IDCORPLIMITATTRGROUP, 
								DECODE((SELECT COUNT(1) FROM ID_ATTRGROUPPARTNERREL AR WHERE AR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP 
								AND @NOW BETWEEN AR.VALIDFROM AND AR.VALIDTO), 1, 'Y', 'N') INDIVIDUAL, G.MANDATORY, G.IDPRODUCTTEMPLATTRGROUP 
								FROM ID_LIMATTRGROUPTYPE GT 
								JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) 
								JOIN ID_ATTRGROUPPARTNERREL PR ON (PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) 
								WHERE G.IDDOCUMENTITEM = @IDDI AND PR.IDPARTNER = @IDP AND GT.IDLIMATTRGROUPTYPE < 10000 
								AND @NOW BETWEEN PR.VALIDFROM AND PR.VALIDTO AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO";

            // Null or a value of zero or less for aIdCorpSubLimit leaves relations from all
            // sublimits in the result.
            if (aIdCorpSubLimit != null && Convert.ToInt64(aIdCorpSubLimit) > 0)
            {
                strSqlCommand += " AND PR.IDCORPSUBLIMIT = @IDSLIM";
                pars.AddLong("IDSLIM", aIdCorpSubLimit);
            }
            pars.AddLong("IDDI", aIdDocumentItem);
            pars.AddLong("IDP", aIdPartner);
            pars.AddDateTime("NOW", DateTime.Now);
            // ORDER BY is appended at fill time, after any optional filter.
            aDb.FillDataTable(dt, strSqlCommand + " ORDER BY GT.ORDERNUM, G.VALIDFROM", pars);
            return dt;
        }

        public static System.Data.DataTable GetAttrGroupsWithDeleted(DBLib aDb, long aIdDocumentItem, object aIdCorpSubLimit, long aIdPartner, string aLanguage)
        {
            // Parametrizace
            ParameterCollection pars = new ParameterCollection(aDb);

            // Naplnime dataTable vhodne metody
            System.Data.DataTable dt = new System.Data.DataTable();
            // Compared with the overload above, only the super-group condition is missing.
            string strSqlCommand = @"SELECT GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + SanitizeLanguage(aLanguage) + @" GROUPNAME, GT.IDSUPERGROUP, GT.ORDERNUM, G.IDCORPLIMITATTRGROUP, 
								DECODE((SELECT COUNT(1) FROM ID_ATTRGROUPPARTNERREL AR WHERE AR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP 
								AND @NOW BETWEEN AR.VALIDFROM AND AR.VALIDTO), 1, 'Y', 'N') INDIVIDUAL, G.MANDATORY, G.IDPRODUCTTEMPLATTRGROUP 
								FROM ID_LIMATTRGROUPTYPE GT 
								JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) 
								JOIN ID_ATTRGROUPPARTNERREL PR ON (PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) 
								WHERE G.IDDOCUMENTITEM = @IDDI AND PR.IDPARTNER = @IDP AND GT.IDLIMATTRGROUPTYPE < 10000 
								AND @NOW BETWEEN PR.VALIDFROM AND PR.VALIDTO";

            // Optional sublimit filter, applied only when the value converts to a positive number.
            if (aIdCorpSubLimit != null && Convert.ToInt64(aIdCorpSubLimit) > 0)
            {
                strSqlCommand += " AND PR.IDCORPSUBLIMIT = @IDSLIM";
                pars.AddLong("IDSLIM", aIdCorpSubLimit);
            }
            pars.AddLong("IDDI", aIdDocumentItem);
            pars.AddLong("IDP", aIdPartner);
            pars.AddDateTime("NOW", DateTime.Now);
            // Chronological order by group validity start, then by group id.
            aDb.FillDataTable(dt, strSqlCommand + " ORDER BY G.VALIDFROM, G.IDCORPLIMITATTRGROUP", pars);
            return dt;
        }

        /// <summary>
        /// With no partner filter, every valid relation of every partner is joined. A group related
        /// to three partners appears three times, because there is no DISTINCT.
        /// </summary>
        public static System.Data.DataTable GetAttrGroups(DBLib aDb, long aIdDocumentItem, object aIdCorpSubLimit, string aLanguage)
        {
            // Parametrizace
            ParameterCollection pars = new ParameterCollection(aDb);

            // Naplnime dataTable vhodne metody
            System.Data.DataTable dt = new System.Data.DataTable();

            // Only the document item, the type-id bound and the validity windows restrict the rows
            // here.
            string strSqlCommand = @"SELECT GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + SanitizeLanguage(aLanguage) + @" GROUPNAME, GT.IDSUPERGROUP, GT.ORDERNUM, G.IDCORPLIMITATTRGROUP, 
								DECODE((SELECT COUNT(1) FROM ID_ATTRGROUPPARTNERREL AR WHERE AR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP 
								AND @NOW BETWEEN AR.VALIDFROM AND AR.VALIDTO), 1, 'Y', 'N') INDIVIDUAL, G.MANDATORY, G.IDPRODUCTTEMPLATTRGROUP 
								FROM ID_LIMATTRGROUPTYPE GT 
								JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) 
								JOIN ID_ATTRGROUPPARTNERREL PR ON (PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) 
								WHERE G.IDDOCUMENTITEM = @IDDI AND GT.IDLIMATTRGROUPTYPE < 10000 
								AND @NOW BETWEEN PR.VALIDFROM AND PR.VALIDTO AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO";

            // Optional sublimit filter on the relation, as in the other overloads.
            if (aIdCorpSubLimit != null && Convert.ToInt64(aIdCorpSubLimit) > 0)
            {
                strSqlCommand += " AND PR.IDCORPSUBLIMIT = @IDSLIM";
                pars.AddLong("IDSLIM", aIdCorpSubLimit);
            }
            // @IDP is not bound because this query does not reference it.
            pars.AddLong("IDDI", aIdDocumentItem);
            pars.AddDateTime("NOW", DateTime.Now);
            // Sorted by display order and then by validity start.
            aDb.FillDataTable(dt, strSqlCommand + " ORDER BY GT.ORDERNUM, G.VALIDFROM", pars);
            return dt;
        }

        /// <summary>
        /// Vybere z aktivni grupy atributu LC limitu datum uvolneni dostupnosti datum
        /// </summary>
        public static object GetLimitAvailibilityDate(DBLib aDb, long aIdDocumentItem)
        {
            // Takes the latest date among the values of one specific attribute type, inside one
            // specific group type, on this document item. It returns a boxed DateTime, or null
            // when no value is a valid date.
            ParameterCollection pars = new ParameterCollection(aDb);

            // The group codes and attribute codes are fixed. Both the group and the attribute must
            // be valid at @NOW, while the group's partner relations are not consulted at all. a.*
            // includes the VALUE column read below.
            string sql = @"SELECT a.* FROM id_corplimitattrgroup g
									JOIN id_corplimitattribute a ON a.idcorplimitattrgroup = g.idcorplimitattrgroup
									JOIN id_limattrgrouptype gt ON gt.idlimattrgrouptype = g.idlimattrgrouptype
									JOIN id_limattributetype AT ON at.Idlimattributetype = a.idlimattributetype
									WHERE g.iddocumentitem = @IDDI
									AND gt.code = 'C_TC_3005'
									AND at.code = 'C_TC_3005001'
									AND @NOW BETWEEN g.validfrom AND g.validto
									AND @NOW BETWEEN a.validfrom AND a.validto";

            pars.AddLong("IDDI", aIdDocumentItem);
            pars.AddDateTime("NOW", DateTime.Now);

            System.Data.DataTable dt = new System.Data.DataTable();
            aDb.FillDataTable(dt, sql, pars);

            // DateTime.MinValue marks that no date has been found yet, so a stored value equal to
            // MinValue is treated as no date.
            DateTime lastDate = DateTime.MinValue;

            // Rows whose VALUE text fails Format.IsValidDate are skipped. If the rows hold a
            // non-date text, an earlier date and a later date, the text is ignored and the later
            // date is kept.
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                // projizdime vse jestli to neni datum
                if (Format.IsValidDate(dr["VALUE"].ToString()))
                {
                    // pokud to je datum, ponechame nejpozdejsi
                    if (Convert.ToDateTime(dr["VALUE"]) > lastDate)
                        lastDate = Convert.ToDateTime(dr["VALUE"]);
                }
            }

            // Returns a boxed DateTime so callers can test the object for null instead of
            // comparing with MinValue.
            if (lastDate != DateTime.MinValue)
                return lastDate;
            return null;
        }


        /// <summary>
        /// Ulozi platnou hodnotu daneho typu (splatnost, dostupnost, pricing) do vlastnosti limitu,
        /// u limitu kategorie FRAME i do drawingovych podlimitu, a pripadne provede shift.
        /// </summary>
        public static void SaveLimitLcValue(DBLib aDb, long aIdDocument, long aIdDocumentItem, LC_VALUETYPE valueType, bool aBigShift, bool aSmallShift, long aSmallShiftType)
        {
            // pokud se nastavuje shift, zjisteni starych hodnot
            ParameterCollection pars;
            // Declared once and reused for the old-value read, the limit update and each sublimit
            // update.
            string sqlCommand;
            // Stays null unless a shift is requested and the property row exists.
            object oldValue = null;
            System.Data.DataTable dt;
            // The old value must be read before the UPDATE below overwrites it, because the shift
            // routine receives both the old and the new values.
            if (aBigShift || aSmallShift)
            {
                dt = new System.Data.DataTable();
                pars = new ParameterCollection(aDb);
                // The enum member's name, such as MATURITY, is used as the column name in both the
                // SELECT and the UPDATE.
                sqlCommand = @"SELECT " + valueType + @" AS VALUE FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = @IDDI";
                pars.AddLong("IDDI", aIdDocumentItem);
                aDb.FillDataTable(dt, sqlCommand, pars);
                if (dt.Rows.Count > 0)
                    oldValue = dt.Rows[0]["VALUE"];
            }
            // vykonani prikazu
            object valueData = GetLimitLcValue(aDb, aIdDocumentItem, valueType);
            // Stays empty when no value is found, because only the non-null branch below sets "D"
            // or "S".
            string ttype = ""; // slouzi jako specialni typ do shiftu

            pars = new ParameterCollection(aDb);
            // The UPDATE is built once. In the null case, the @VAL placeholder is replaced in the
            // text instead of being bound.
            sqlCommand = "UPDATE ID_CORPLIMITPROPERTY SET " + valueType + " = @VAL WHERE IDDOCUMENTITEM = @IDDI";
            pars.AddLong("IDDI", aIdDocumentItem);

            // GetLimitLcValue already throws for types other than MATURITY, AVAILABILITY and
            // PRICING, so the default case below is reached only if that method changes.
            if (valueData != null)
            {
                switch (valueType)
                {
                    case LC_VALUETYPE.MATURITY:
                    case LC_VALUETYPE.AVAILABILITY:
                        // Date types are bound as DateTime, and ttype "D" tells the shift routine
                        // that the values are dates.
                        pars.AddDateTime("VAL", valueData);
                        ttype = "D";
                        break;

                    case LC_VALUETYPE.PRICING:
                        // Pricing is stored as the text of the most recently edited pricing
                        // attribute.
                        pars.AddString("VAL", valueData);
                        ttype = "S";
                        break;

                    default:
                        throw new NotImplementedException();
                }

                aDb.ExecuteNonQuery(sqlCommand, pars);
            }
            else
            {
                // No VAL parameter is added on this path, so the literal NULL clears the column.
                aDb.ExecuteNonQuery(sqlCommand.Replace("@VAL", "NULL"), pars);
            }

            // FRAME limits copy maturity and availability to each drawing sublimit. Pricing is
            // never copied.
            if (IsLimitInProductCategory(aDb, aIdDocumentItem, "FRAME") // pokud je to Frame
                && valueType != LC_VALUETYPE.PRICING)                    // a nebude to pricing
            {
                // projin se vsechny podlimity, ktere jsou drawingovy a nastav jim taky hodnotu
                System.Data.DataTable drawings = GetDrawingProducts(aDb, aIdDocumentItem, "CZ");
                foreach (System.Data.DataRow dr in drawings.Rows)
                {
                    // ziskej hodnotu
                    valueData = GetSublimitLcValue(aDb, aIdDocumentItem, Convert.ToInt64(dr["IDCORPSUBLIMIT"]), valueType);

                    if (valueData != null)
                    {
                        pars = new ParameterCollection(aDb);
                        sqlCommand = "UPDATE ID_CORPSUBLIMIT SET " + valueType + " = @VAL WHERE IDCORPSUBLIMIT = @ID";
                        pars.AddLong("ID", dr["IDCORPSUBLIMIT"]);
                        // Bound as DateTime without a switch, because PRICING never reaches this
                        // loop.
                        pars.AddDateTime("VAL", valueData);

                        // uloz
                        aDb.ExecuteNonQuery(sqlCommand, pars);
                    }
                    else
                    {
                        pars = new ParameterCollection(aDb);
                        // A sublimit without a value has its column cleared, matching how the
                        // limit row is cleared.
                        sqlCommand = "UPDATE ID_CORPSUBLIMIT SET " + valueType + " = NULL WHERE IDCORPSUBLIMIT = @ID";
                        pars.AddLong("ID", dr["IDCORPSUBLIMIT"]);

                        // uloz
                        aDb.ExecuteNonQuery(sqlCommand, pars);
                    }
                }
            }

            // The shift runs only after all updates, so the routine sees the stored new values
            // together with the old value read at the start.
            if (aBigShift || aSmallShift)
            {
                // shift na L3 kartu v ramci ruznych datu splatnosti
                System.Data.DataTable lc3s = GetShiftProperty(aDb, "ID_CORPLIMITPROPERTY", aIdDocumentItem);
                // Passes the old value, the new value, ttype and the column name, which is the
                // enum name, to the shift routine for the limit property table.
                SetPropertyShift(aDb, aIdDocument, aBigShift, aSmallShift, lc3s, "ID_CORPLIMITPROPERTY", valueType.ToString(), aIdDocumentItem, aSmallShiftType, ttype, oldValue, valueData);
            }
        }

        /// <summary>
        /// Ziska platnou hodnotu atributu daneho typu (MATURITY, AVAILABILITY, PRICING) v ramci limitu
        /// </summary>
        public static object GetLimitLcValue(DBLib aDb, long aIdDocumentItem, LC_VALUETYPE valueType)
        {
            // Collects every non-null attribute value of the requested kind on this document item.
            // Group and relation must be valid at @NOW. Relations tied to a sublimit count only
            // while that sublimit is valid, and relations without a sublimit always count.
            ParameterCollection pars = new ParameterCollection(aDb);
            // The enum name selects the flag column, so MATURITY filters on AT.IS_MATURITY = 1.
            // Rows come newest first by last edit, falling back to creation time when the item was
            // never edited.
            string sqlCommand = @"SELECT A.VALUE 
								from ID_CORPLIMITATTRGROUP G
								JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) 
								JOIN ID_ATTRGROUPPARTNERREL REL ON REL.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP
								join id_limattributetype AT on AT.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE
								LEFT JOIN ID_CORPSUBLIMIT SL ON SL.IDCORPSUBLIMIT = REL.IDCORPSUBLIMIT
								WHERE G.IDDOCUMENTITEM = @IDDI AND AT.IS_" + valueType + @" = 1 and @NOW BETWEEN G.VALIDFROM AND G.VALIDTO 
								AND A.VALUE IS NOT NULL  AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO
								AND (REL.IDCORPSUBLIMIT IS NULL OR @NOW BETWEEN SL.VALIDFROM AND SL.VALIDTO)
								ORDER BY NVL(A.LASTLYEDITEDAT, A.CREATEDAT) DESC";

            pars.AddLong("IDDI", aIdDocumentItem);
            pars.AddDateTime("NOW", DateTime.Now);

            System.Data.DataTable dt = new System.Data.DataTable();
            aDb.FillDataTable(dt, sqlCommand, pars);

            // vybrani platne hodnoty
            switch (valueType)
            {
                case LC_VALUETYPE.MATURITY:
                case LC_VALUETYPE.AVAILABILITY:
                    // For dates the row order does not matter. The loop keeps the latest date that
                    // Lib.ToValidDate could parse.
                    DateTime? maxdate = null;

                    // projdi ziskane vysledky a nastav aktualni splatnost
                    foreach (System.Data.DataRow dr in dt.Rows)
                    {
                        // Lib.ToValidDate can return null for a value that is not a date. A null
                        // here is skipped once maxdate holds a date.
                        DateTime? newdate = Lib.ToValidDate(dr["VALUE"]);
                        // While maxdate is still null, every row replaces it, even with null. For
                        // rows [invalid, D1, D2] with D2 later than D1, the trace is null, then
                        // D1, then D2.
                        if (maxdate != null)
                        {
                            if (newdate != null && newdate > maxdate)
                                maxdate = newdate;
                        }
                        else
                            maxdate = newdate;
                    }
                    // Null when there are no rows or no row parses as a date. The value is
                    // returned boxed as object.
                    return maxdate;
                // Pricing relies on the SQL order: the first row is the most recently edited or
                // created value.
                case LC_VALUETYPE.PRICING:
                    // projdi ziskane vysledky a nastav aktualni pricing
                    if (dt.Rows.Count > 0)
                        return dt.Rows[0]["VALUE"].ToString();
                    else
                        return null;

                // Any other enum value throws, and SaveLimitLcValue inherits that behaviour.
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Vrati maximalni multifunkcni splatnost debtora
        /// </summary>
        public static object GetPartnerLimitMaturity(DBLib aDb, long aIdDocumentItem, long aIdPartner)
        {
            // Works like the MATURITY branch of GetLimitLcValue, restricted to one partner's
            // currently valid relations. Sublimit relations count only while their sublimit is
            // valid.
            ParameterCollection pars = new ParameterCollection(aDb);
            // ORDER BY A.VALUE DESC sorts the text, not the dates, so the loop below computes the
            // maximum on its own.
            string sqlCommand = @"SELECT A.VALUE 
								FROM ID_LIMATTRGROUPTYPE GT 
								JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) 
								JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) 
								JOIN ID_ATTRGROUPPARTNERREL REL ON REL.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP
								JOIN ID_LIMATTRIBUTETYPE AT ON AT.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE
								LEFT JOIN ID_CORPSUBLIMIT SL ON SL.IDCORPSUBLIMIT = REL.IDCORPSUBLIMIT
								WHERE G.IDDOCUMENTITEM = @IDDI AND REL.IDPARTNER = @IDP
								AND AT.IS_MATURITY = 1 AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO 
								AND A.VALUE IS NOT NULL AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO
								AND (REL.IDCORPSUBLIMIT IS NULL OR @NOW BETWEEN SL.VALIDFROM AND SL.VALIDTO)
								ORDER BY A.VALUE DESC";

            pars.AddLong("IDDI", aIdDocumentItem);
            pars.AddLong("IDP", aIdPartner);
            pars.AddDateTime("NOW", DateTime.Now);

            System.Data.DataTable dt = new System.Data.DataTable();
            aDb.FillDataTable(dt, sqlCommand, pars);

            // Null until the first row that parses as a date, and stays null if no row parses.
            DateTime? maxdate = null;

            // projdi ziskane vysledky a nastav aktualni splatnost
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                // Values that are not dates become null and are ignored once a date has been
                // found.
                DateTime? newdate = Lib.ToValidDate(dr["VALUE"]);
                if (maxdate != null)
                {
                    if (newdate != null && newdate > maxdate)
                        maxdate = newdate;
                }
                else
                    maxdate = newdate;
            }
            // Returns the latest parsed maturity as a boxed nullable DateTime, or null.
            return maxdate;
        }
    }
}
