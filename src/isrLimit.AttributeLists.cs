/*
 * Builds the data behind limit attribute editing: the attribute rows of a group type with
 * per-product rules merged in, and the selectable values for list-type attributes.
 * GetGroupAttributesForNew loads the attribute types that are valid now, then overlays the
 * mandatory, default, disallowed and readonly flags from GetConditionsByProducts, merging them
 * when several products rule on one attribute. The three list builders start from a copy of a base
 * list picked by list code, remove items that the linked products switch off, and in two of them
 * keep only items allowed through basic-list group codes. IsAttributeVisible walks attribute
 * conditions recursively, and GetGroupAttrConditions keeps condition rows in the ASP.NET cache.
 * Every value spliced into SQL text goes through CheckSqlIdentifier first.
 */
using System;
using System.Collections.Generic;
using System.Data;

using cz.belletix.db;
namespace cz.belletix.ISRCorporateBase
{
	public partial class isrLimit : isrDocumentItem
	{        
        /// <summary>
        /// Returns one row per attribute type of the group type valid at the current time; the NULL
        /// columns in the query are placeholders that the loop below fills from product conditions.
        /// </summary>
        public static DataTable GetGroupAttributesForNew(DBLib aDb, long aIdAttrGroupType, long aIdLimitDocItem, string aLanguage)
		{
			string sql;
			ParameterCollection args = new ParameterCollection(aDb);
			// The language string is appended straight to NAME to choose a language-specific
			// column, so CheckSqlIdentifier must accept it first.
			sql = @"SELECT AT.IDLIMATTRIBUTETYPE, AT.NAME" + CheckSqlIdentifier(aLanguage) + @" NAME, AT.CODE, AT.VALUETYPE, AT.LISTGROUPCODE, AT.LEN, AT.OBSOLETE, AT.ORDERNUM,
									NULL IDCORPLIMITATTRGROUP, NULL IDLIST,NULL VALUE, NULL IDCORPLIMITATTRIBUTE,  AT.IDLIMATTRGROUPTYPE, AT.IS_MATURITY, AT.VALIDATETYPE,  NULL FROMTEMPLATE,
									NULL MANDATORY, NULL DEFAULTVALUE,NULL DEFAULTIDLIST, NULL DISALLOWED, NULL READONLY
								FROM ID_LIMATTRIBUTETYPE AT
								WHERE AT.IDLIMATTRGROUPTYPE = @IDGT AND @NOW BETWEEN AT.VALIDFROM AND AT.VALIDTO 
							ORDER BY AT.ORDERNUM";
			args.AddLong("IDGT", aIdAttrGroupType);
			args.AddDateTime("NOW", DateTime.Now);
			DataTable dtAttributes = new DataTable();
			aDb.FillDataTable(dtAttributes, sql, args);

			// IDSUBLIMITPRODUCT is selected as NULL so the product rows have the column layout
			// GetConditionsByProducts expects, and only condition rows with no sublimit are
			// matched.
			sql = @"SELECT LP.IDPRODUCT, LP.IDPRODUCTTYPE, NULL IDSUBLIMITPRODUCT
								FROM ID_CORPLIMITPROPERTY LP
								WHERE LP.IDDOCUMENTITEM = @ID";
			DataTable dtProds = new DataTable();
			args = new ParameterCollection(aDb);
			args.AddLong("ID", aIdLimitDocItem);
			aDb.FillDataTable(dtProds, sql, args);

			DataTable dtConditions = GetConditionsByProducts(aDb, dtProds); ;

			DataRow[] rows;
			bool madatory1, disallowed1, readonly1;
			string defval;
			long deflist;
			foreach (DataRow drAttr in dtAttributes.Rows)
			{
				// Picks every product condition for this attribute type; several products linked
				// to the item can each give a row.
				rows = dtConditions.Select("IDLIMATTRIBUTETYPE = " + drAttr["IDLIMATTRIBUTETYPE"]);
				// Without any condition, the placeholder columns stay NULL from the query.
				if (rows.Length == 0)
				{
					continue;
				}
				// A single condition is copied as it stands, including DBNull values.
				if (rows.Length == 1)
				{
					drAttr["MANDATORY"] = rows[0]["MANDATORY"];
					drAttr["DEFAULTVALUE"] = rows[0]["DEFAULTVALUE"];
					drAttr["DEFAULTIDLIST"] = rows[0]["DEFAULTIDLIST"];
					drAttr["DISALLOWED"] = rows[0]["DISALLOWED"];
					drAttr["READONLY"] = rows[0]["READONLY"];
				}
				else
				{
					madatory1 = false;
					disallowed1 = false;
					readonly1 = false;
					defval = "";
					deflist = long.MinValue;
					foreach (DataRow row in rows)
					{
						madatory1 |= row["MANDATORY"].ToString() == "Y";
						disallowed1 |= row["DISALLOWED"].ToString() == "Y";
						readonly1 |= row["READONLY"].ToString() == "Y";
						// Empty defaults are skipped only until the first non-empty one; after
						// that an empty or different value marks a conflict. For example "A", "A"
						// gives "A", while "A", "B" or "A", "" gives the marker and so an empty
						// default.
						if (defval == "")
						{
							defval = row["DEFAULTVALUE"].ToString();
						}
						else if (!defval.Equals(row["DEFAULTVALUE"].ToString()))
						{
							defval = "XXXX";
						}
						// Null list defaults are ignored; the first non-null one is kept, and a
						// later different one sets long.MaxValue as a conflict marker. For example
						// 5, null, 5 gives 5, while 5, 7 gives MaxValue.
						if (deflist == long.MinValue && row["DEFAULTIDLIST"] != DBNull.Value)
						{
							deflist = Convert.ToInt64(row["DEFAULTIDLIST"]);
						}
						else if (row["DEFAULTIDLIST"] != DBNull.Value && !deflist.ToString().Equals(row["DEFAULTIDLIST"].ToString()))
						{
							deflist = long.MaxValue;
						}
					}
					drAttr["MANDATORY"] = madatory1 ? "Y" : "N";
					drAttr["DISALLOWED"] = disallowed1 ? "Y" : "N";
					drAttr["READONLY"] = readonly1 ? "Y" : "N";
					drAttr["DEFAULTVALUE"] = (defval != "" && defval != "XXXX") ? defval : "";
					// Both a conflict and the absence of any list default end up as long.MinValue.
					drAttr["DEFAULTIDLIST"] = (deflist != long.MaxValue) ? deflist : long.MinValue;
				}                
			}
			return dtAttributes;
		}

        /// <summary>
        /// Gathers the product attribute condition rows that apply to the given product rows into a
        /// table with the same columns as the source from isrList.
        /// </summary>
        protected static DataTable GetConditionsByProducts(DBLib aDb, DataTable aProducts)
        {
            // Clone copies only the schema, so the table starts empty and is filled by ImportRow
            // below.
            DataTable tab = isrList.GetProductAttributeConds(aDb).Clone();

            DataRow[] prs;
            // podminky z produktu a podproduktu (bez ohledu na produkt nebo podprodukt je null)
            List<string> processedKeys = new List<string>();
            string key;
            foreach (DataRow drProd in aProducts.Rows)
            {
                // Product rows missing a product or product type cannot match any condition and
                // are skipped.
                if (drProd["IDPRODUCT"] == DBNull.Value || drProd["IDPRODUCTTYPE"] == DBNull.Value)
                {
                    continue;
                }

                // The key combines product, type and sublimit, so the same combination is never
                // imported twice. With product 10, type 3 and no sublimit the key is "10/3/".
                key = string.Format("{0}/{1}/{2}", drProd["IDPRODUCT"], drProd["IDPRODUCTTYPE"], drProd["IDSUBLIMITPRODUCT"]);
                if (processedKeys.Contains(key))
                {
                    continue;
                }
                processedKeys.Add(key);
                // Conditions with no sublimit always apply; when the row has a sublimit,
                // conditions for that exact sublimit are added too. For 10, 3 and no sublimit the
                // filter reads "IDLISTPRODUCT = 10 AND IDLISTPRODUCTTYPE = 3 AND (IDLISTSUBLIMIT
                // IS NULL)".
                string exp = string.Format("IDLISTPRODUCT = {0} AND IDLISTPRODUCTTYPE = {1} AND (IDLISTSUBLIMIT IS NULL{2})",
                    drProd["IDPRODUCT"], drProd["IDPRODUCTTYPE"], drProd["IDSUBLIMITPRODUCT"] == DBNull.Value ? "" : " OR IDLISTSUBLIMIT = " + drProd["IDSUBLIMITPRODUCT"]);

                prs = isrList.GetProductAttributeConds(aDb).Select(exp);
                foreach (DataRow drProdCond in prs)
                {
                    tab.ImportRow(drProdCond);
                }

            }
            return tab;
        }

        /// <summary>
        /// Builds the choices for a list attribute on a limit item that has no saved attribute
        /// group yet, using the item's products and an optional sublimit.
        /// </summary>
        public static DataTable GetAttributeListForNew(DBLib aDb, object aIdLimitDocItem, object aIdSublimit, object aIdAttributeType, string aListCode, string aLanguage)
        {
            DataTable tab;
            string listIDColumnName;
            // CURRENCY, CURRENCY3 and BANK have their own sources and key columns; any other code
            // is loaded as a generic list keyed by IDLIST.
            switch (aListCode)
            {
                case "CURRENCY":
                    // Copy gives a private table, so removing rows below does not change the
                    // source table.
                    tab = GetCachedCurrencies(aDb).Copy();
                    listIDColumnName = "IDCURRENCY";
                    break;
                case "CURRENCY3":
                    tab = GetCachedCurrencies3(aDb).Copy();
                    listIDColumnName = "IDCURRENCY";
                    break;
                case "BANK":
                    tab = Lib.GetCachedBanks(aDb).Copy();
                    listIDColumnName = "IDBANK";
                    break;
                default:
                    tab = Lib.GetCachedList(aDb, aListCode, aLanguage).Copy();
                    listIDColumnName = "IDLIST";
                    break;
            }


            // Finds items that the item's products switch off for this attribute. For products in
            // a FRAME category that is valid now, a switch-off counts only when its sublimit is
            // the one of the given sublimit.
            string sql = @"SELECT C.IDLISTITEMOFF
									FROM ID_CORPLIMITPROPERTY LP
									JOIN RM_LIST P ON (P.IDLIST = LP.IDPRODUCT)
									JOIN ID_PRODUCTATTRLISTOFF C ON (LP.IDPRODUCT = C.IDLISTPRODUCT AND LP.IDPRODUCTTYPE = C.IDLISTPRODUCTTYPE)
									WHERE LP.IDDOCUMENTITEM = @ID AND C.IDLIMATTRIBUTETYPE = @IDAT
									AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO
									AND (P.IDLIST NOT IN (SELECT C.IDPRODUCT FROM ID_PRODUCTCATEGORY C 
															JOIN ID_PRODUCTCATEGORYTYPE T ON T.IDPRODUCTCATEGORYTYPE = C.IDPRODUCTCATEGORYTYPE
															WHERE T.CODE = 'FRAME' AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO) 
											OR C.IDLISTSUBLIMIT IN (SELECT CSP.IDSUBLIMITPRODUCT 
																	FROM ID_CORPSUBLIMIT CSP 
																	WHERE CSP.IDCORPSUBLIMIT = @IDSL))";
            ParameterCollection args = new ParameterCollection(aDb);
            args.AddLong("ID", aIdLimitDocItem);
            args.AddLong("IDAT", aIdAttributeType);
            if (aIdSublimit != null)
            {
                args.AddLong("IDSL", aIdSublimit);
            }
            else
            {
                // With no sublimit the literal NULL makes the comparison in the subquery never
                // true, so for FRAME products no switch-off applies.
                sql = sql.Replace("@IDSL", "NULL");
            }

            args.AddDateTime("NOW", DateTime.Now);
            DataTable dtd = new DataTable();
            aDb.FillDataTable(dtd, sql, args);
            DataRow[] drrows;
            foreach (DataRow dr in dtd.Rows)
            {
                // Item IDs are put into the filter text as numbers, and only the first matching
                // row is removed for each switched-off item.
                drrows = tab.Select(listIDColumnName + " = " + dr["IDLISTITEMOFF"].ToString());
                if (drrows.Length > 0)
                {
                    tab.Rows.Remove(drrows[0]);
                }
            }

            // Finds the basic-list group codes set up for this attribute type; if there are any,
            // the list is narrowed to allowed items.
            sql = @"SELECT DISTINCT BASICLISTGROUPCODE FROM ID_BASICATTRLISTOFF WHERE IDLIMATTRIBUTETYPE = @IDAT AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            args = new ParameterCollection(aDb);
            args.AddLong("IDAT", aIdAttributeType);
            args.AddDateTime("NOW", DateTime.Now);
            DataTable dtbasiclistgroupcode = new DataTable();
            aDb.FillDataTable(dtbasiclistgroupcode, sql, args);

            if (dtbasiclistgroupcode.Rows.Count > 0)
            {
                List<string> filter = new List<string>();
                foreach (DataRow row in dtbasiclistgroupcode.Rows)
                {
                    // Each group code names a column of ID_CORPLIMITPROPERTY whose value on this
                    // item is matched to IDLISTBASIC, and the allowed item IDs are gathered from
                    // all codes together.
                    sql = @"SELECT IDLISTATTR 
								FROM ID_BASICATTRLISTOFF BL
								JOIN ID_CORPLIMITPROPERTY CP ON CP." + CheckSqlIdentifier(row["BASICLISTGROUPCODE"]) + @" = BL.IDLISTBASIC 
								WHERE BL.IDLIMATTRIBUTETYPE = @IDAT AND CP.IDDOCUMENTITEM = @ID AND @NOW BETWEEN BL.VALIDFROM AND BL.VALIDTO 
								AND BL.BASICLISTGROUPCODE = @BC";
                    args = new ParameterCollection(aDb);
                    args.AddLong("IDAT", aIdAttributeType);
                    args.AddLong("ID", aIdLimitDocItem);
                    args.AddDateTime("NOW", DateTime.Now);
                    args.AddString("BC", row["BASICLISTGROUPCODE"]);
                    DataTable dttmp = new DataTable();
                    aDb.FillDataTable(dttmp, sql, args);

                    foreach (DataRow d in dttmp.Rows)
                    {
                        filter.Add(d["IDLISTATTR"].ToString());
                    }
                }

                // IDs are compared as strings. If group codes exist but nothing matches, the
                // result is an empty table with the list's columns.
                DataTable tab2 = tab.Clone();
                foreach (DataRow d in tab.Rows)
                {
                    if (filter.Contains(d[listIDColumnName].ToString()))
                    {
                        tab2.ImportRow(d);
                    }
                }
                tab = tab2;
            }

            

            return tab;

        }
        /// <summary>
        /// Builds the choices for a list attribute of a saved attribute group; the limit item and
        /// the sublimit are found through the group and not passed in.
        /// </summary>
        public static DataTable GetAttributeList(DBLib aDb, object aIdAttrGroup, object aIdAttributeType, string aListCode, string aLanguage)
        {
            DataTable tab;
            string listIDColumnName;
            switch (aListCode)
            {
                case "CURRENCY":
                    tab = GetCachedCurrencies(aDb).Copy();
                    listIDColumnName = "IDCURRENCY";
                    break;
                case "CURRENCY3":
                    tab = GetCachedCurrencies3(aDb).Copy();
                    listIDColumnName = "IDCURRENCY";
                    break;
                case "BANK":
                    tab = Lib.GetCachedBanks(aDb).Copy();
                    listIDColumnName = "IDBANK";
                    break;
                default:
                    tab = Lib.GetCachedList(aDb, aListCode, aLanguage).Copy();
                    listIDColumnName = "IDLIST";
                    break;
            }


            // Works like the query in GetAttributeListForNew, but the FRAME exception uses
            // sublimits linked to this group through relations and sublimits valid now.
            string sql = @"SELECT C.IDLISTITEMOFF
									FROM ID_LIMATTRIBUTETYPE AT
									JOIN ID_CORPLIMITATTRGROUP G ON (AT.IDLIMATTRGROUPTYPE = G.IDLIMATTRGROUPTYPE)
									JOIN ID_CORPLIMITPROPERTY LP ON (LP.IDDOCUMENTITEM = G.IDDOCUMENTITEM)
									JOIN RM_LIST P ON (P.IDLIST = LP.IDPRODUCT)
									JOIN ID_PRODUCTATTRLISTOFF C ON (LP.IDPRODUCT = C.IDLISTPRODUCT AND LP.IDPRODUCTTYPE = C.IDLISTPRODUCTTYPE AND C.IDLIMATTRIBUTETYPE = AT.IDLIMATTRIBUTETYPE)
									WHERE G.IDCORPLIMITATTRGROUP = @IDG AND AT.IDLIMATTRIBUTETYPE = @IDAT
									AND @NOW BETWEEN AT.VALIDFROM AND AT.VALIDTO
									AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO
									AND (P.IDLIST NOT IN (SELECT C.IDPRODUCT FROM ID_PRODUCTCATEGORY C 
															JOIN ID_PRODUCTCATEGORYTYPE T ON T.IDPRODUCTCATEGORYTYPE = C.IDPRODUCTCATEGORYTYPE
															WHERE T.CODE = 'FRAME' AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO) 
											OR C.IDLISTSUBLIMIT IN (SELECT CSP.IDSUBLIMITPRODUCT 
																	FROM ID_CORPSUBLIMIT CSP 
																	JOIN ID_ATTRGROUPPARTNERREL AGREL ON (AGREL.IDCORPSUBLIMIT = CSP.IDCORPSUBLIMIT)
																	WHERE CSP.IDDOCUMENTITEM = G.IDDOCUMENTITEM AND AGREL.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP
																		AND @NOW BETWEEN AGREL.VALIDFROM AND AGREL.VALIDTO AND @NOW BETWEEN CSP.VALIDFROM AND CSP.VALIDTO))";
            ParameterCollection args = new ParameterCollection(aDb);
            args.AddLong("IDG", aIdAttrGroup);
            args.AddLong("IDAT", aIdAttributeType);
            args.AddDateTime("NOW", DateTime.Now);
            DataTable dtd = new DataTable();
            aDb.FillDataTable(dtd, sql, args);
            DataRow[] drrows;
            foreach (DataRow dr in dtd.Rows)
            {
                drrows = tab.Select(listIDColumnName + " = " + dr["IDLISTITEMOFF"].ToString());
                if (drrows.Length > 0)
                {
                    tab.Rows.Remove(drrows[0]);
                }
            }

            sql = @"SELECT DISTINCT BASICLISTGROUPCODE FROM ID_BASICATTRLISTOFF WHERE IDLIMATTRIBUTETYPE = @IDAT AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            args = new ParameterCollection(aDb);
            args.AddLong("IDAT", aIdAttributeType);
            args.AddDateTime("NOW", DateTime.Now);
            DataTable dtbasiclistgroupcode = new DataTable();
            aDb.FillDataTable(dtbasiclistgroupcode, sql, args);

            if (dtbasiclistgroupcode.Rows.Count > 0)
            {
                List<string> filter = new List<string>();
                foreach (DataRow row in dtbasiclistgroupcode.Rows)
                {
                    // The whitelist reaches the limit item through the attribute group, and the
                    // group's attribute type must still be valid.
                    sql = @"SELECT IDLISTATTR 
								FROM ID_BASICATTRLISTOFF BL
								JOIN ID_LIMATTRIBUTETYPE AT ON AT.IDLIMATTRIBUTETYPE = BL.IDLIMATTRIBUTETYPE
								JOIN ID_CORPLIMITATTRGROUP G ON AT.IDLIMATTRGROUPTYPE = G.IDLIMATTRGROUPTYPE
								JOIN ID_CORPLIMITPROPERTY CP ON CP." + CheckSqlIdentifier(row["BASICLISTGROUPCODE"]) + @" = BL.IDLISTBASIC AND CP.IDDOCUMENTITEM = G.IDDOCUMENTITEM
								WHERE BL.IDLIMATTRIBUTETYPE = @IDAT AND @NOW BETWEEN BL.VALIDFROM AND BL.VALIDTO AND @NOW BETWEEN AT.VALIDFROM AND AT.VALIDTO
								AND G.IDCORPLIMITATTRGROUP = @IDG AND BL.BASICLISTGROUPCODE = @BC";
                    args = new ParameterCollection(aDb);
                    args.AddLong("IDAT", aIdAttributeType);
                    args.AddLong("IDG", aIdAttrGroup);
                    args.AddDateTime("NOW", DateTime.Now);
                    args.AddString("BC", row["BASICLISTGROUPCODE"]);
                    DataTable dttmp = new DataTable();
                    aDb.FillDataTable(dttmp, sql, args);

                    foreach (DataRow d in dttmp.Rows)
                    {
                        filter.Add(d["IDLISTATTR"].ToString());
                    }
                }

                DataTable tab2 = tab.Clone();
                foreach (DataRow d in tab.Rows)
                {
                    if (filter.Contains(d[listIDColumnName].ToString()))
                    {
                        tab2.ImportRow(d);
                    }
                }
                tab = tab2;
            }

            return tab;

        }
        /// <summary>
        /// Builds the choices for a list attribute of a group, reaching the limit item through the
        /// group's partner relation valid now.
        /// </summary>
        public static DataTable GetOthAttributeList(DBLib aDb, object aIdAttrGroup, object aIdAttributeType, string aListCode, string aLanguage)
        {
            DataTable tab;
            string listIDColumnName;
            switch (aListCode)
            {
                case "CURRENCY":
                    tab = GetCachedCurrencies(aDb).Copy();
                    listIDColumnName = "IDCURRENCY";
                    break;
                case "CURRENCY3":
                    tab = GetCachedCurrencies3(aDb).Copy();
                    listIDColumnName = "IDCURRENCY";
                    break;
                case "BANK":
                    tab = Lib.GetCachedBanks(aDb).Copy();
                    listIDColumnName = "IDBANK";
                    break;
                default:
                    tab = Lib.GetCachedList(aDb, aListCode, aLanguage).Copy();
                    listIDColumnName = "IDLIST";
                    break;
            }


            // Unlike the other two builders, this one has no FRAME category exception and no
            // basic-list group whitelist: every switch-off found here is applied.
            string sql = @"SELECT C.IDLISTITEMOFF
									FROM ID_LIMATTRIBUTETYPE AT
									JOIN ID_CORPLIMITATTRGROUP G ON (AT.IDLIMATTRGROUPTYPE = G.IDLIMATTRGROUPTYPE)
									JOIN ID_ATTRGROUPPARTNERREL AGREL ON (AGREL.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP)
									JOIN ID_CORPLIMITPROPERTY LP ON (LP.IDDOCUMENTITEM = AGREL.IDDOCUMENTITEM)
									JOIN RM_LIST P ON (P.IDLIST = LP.IDPRODUCT)
									JOIN ID_PRODUCTATTRLISTOFF C ON (LP.IDPRODUCT = C.IDLISTPRODUCT AND LP.IDPRODUCTTYPE = C.IDLISTPRODUCTTYPE AND C.IDLIMATTRIBUTETYPE = AT.IDLIMATTRIBUTETYPE)
									WHERE G.IDCORPLIMITATTRGROUP = @IDG AND AT.IDLIMATTRIBUTETYPE = @IDAT
									AND @NOW BETWEEN AT.VALIDFROM AND AT.VALIDTO
									AND @NOW BETWEEN AGREL.VALIDFROM AND AGREL.VALIDTO
									AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO";
            ParameterCollection args = new ParameterCollection(aDb);
            args.AddLong("IDG", aIdAttrGroup);
            args.AddLong("IDAT", aIdAttributeType);
            args.AddDateTime("NOW", DateTime.Now);
            DataTable dtd = new DataTable();
            aDb.FillDataTable(dtd, sql, args);
            DataRow[] drrows;
            foreach (DataRow dr in dtd.Rows)
            {
                drrows = tab.Select(listIDColumnName + " = " + dr["IDLISTITEMOFF"].ToString());
                if (drrows.Length > 0)
                {
                    tab.Rows.Remove(drrows[0]);
                }
            }
            return tab;
        }

        /// <summary>
        /// Loads all currencies from the database on each call.
        /// </summary>
        private static DataTable GetCachedCurrencies(DBLib aDb)
        {
            string sql = @"SELECT IDCURRENCY, CODE, NAME FROM RM_CURRENCY";
            ParameterCollection args = new ParameterCollection(aDb);
            DataTable tab = new DataTable();
            aDb.FillDataTable(tab, sql, args);
            return tab;
        }
        /// <summary>
        /// Leaves out SKK and puts CZK, EUR and USD first in that order; DECODE gives the rest rank
        /// 4, so they follow sorted by code.
        /// </summary>
        private static DataTable GetCachedCurrencies3(DBLib aDb)
        {
            string sql = @"SELECT IDCURRENCY, CODE, NAME FROM RM_CURRENCY WHERE CODE NOT IN ('SKK') ORDER BY DECODE(CODE, 'CZK', 1, 'EUR', 2, 'USD', 3, 4), CODE";
            ParameterCollection args = new ParameterCollection(aDb);
            DataTable tab = new DataTable();
            aDb.FillDataTable(tab, sql, args);
            return tab;
        }
        //vraci True, pokud ma byt atribut (atributtype) viditelny, pokud neni dana AtributeType v tabulce ID_LIMITATTRIBUTECOND, tak je viditelna
        private static bool IsAttributeVisible(DBLib aDb, long aIdAttrGroup, long aIdAttributeType)
        {
            ParameterCollection args = new ParameterCollection(aDb);
            string sql;
            sql = @"SELECT DISTINCT C.IDLIMATTRIBUTETYPE1, A.IDLIST 
								FROM ID_LIMITATTRIBUTECOND C 
								JOIN ID_LIMATTRIBUTETYPE AT ON (AT.IDLIMATTRIBUTETYPE = C.IDLIMATTRIBUTETYPE1) 
								LEFT OUTER JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDCORPLIMITATTRGROUP = @IDG AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO AND AT.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE) 
								WHERE C.IDLIMATTRIBUTETYPE2 = @IDAT 
								AND @NOW BETWEEN AT.VALIDFROM AND AT.VALIDTO 
								AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO 
								ORDER BY DECODE(A.IDLIST, NULL, 2, 1)";
            args.AddLong("IDG", aIdAttrGroup);
            args.AddLong("IDAT", aIdAttributeType);
            args.AddDateTime("NOW", DateTime.Now);
            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sql, args);
            // With no conditions at all the attribute is visible.
            if (dt.Rows.Count == 0)
            {
                return true;
            }

            // Counts conditions for this attribute type in the group whose IDLISTVISIBLE equals
            // the value of the controlling attribute.
            sql = @"SELECT COUNT(1) 
						FROM ID_LIMITATTRIBUTECOND C 
						JOIN ID_LIMATTRIBUTETYPE AT ON (AT.IDLIMATTRIBUTETYPE = C.IDLIMATTRIBUTETYPE1) 
						JOIN ID_CORPLIMITATTRGROUP G ON (AT.IDLIMATTRGROUPTYPE = G.IDLIMATTRGROUPTYPE) 
						WHERE G.IDCORPLIMITATTRGROUP = @IDG AND C.IDLIMATTRIBUTETYPE2 = @IDAT AND C.IDLISTVISIBLE = @IDL 
						AND @NOW BETWEEN AT.VALIDFROM AND AT.VALIDTO 
						AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO";
            // Every condition row has to pass; the first one that fails returns false.
            foreach (DataRow dr in dt.Rows)
            {
                // A controlling attribute with no value in the group hides the dependent
                // attribute.
                if (dr["IDLIST"] == DBNull.Value)
                {
                    return false;
                }

                args = new ParameterCollection(aDb);
                args.AddLong("IDG", aIdAttrGroup);
                args.AddLong("IDAT", aIdAttributeType);
                args.AddLong("IDL", dr["IDLIST"]);
                args.AddDateTime("NOW", DateTime.Now);
                if (aDb.GetLongResult(sql, args) == 0)
                {
                    return false;
                }

                // kontrola na podmineneho predchudce typu atributu
                if (dr["IDLIMATTRIBUTETYPE1"] != DBNull.Value && !IsAttributeVisible(aDb, aIdAttrGroup, Convert.ToInt64(dr["IDLIMATTRIBUTETYPE1"])))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the condition rows between attribute types of a group type, with the controlling
        /// type, the dependent type and the value that makes it visible.
        /// </summary>
        public static DataTable GetGroupAttrConditions(DBLib aDb, long aIdAttrGroupType)
		{
			// Needs an ASP.NET request, since the cache is reached through HttpContext.Current;
			// each group type has its own key.
			DataTable result = (DataTable)System.Web.HttpContext.Current.Cache.Get("Cache_GroupAttrConditionsForNew_" + aIdAttrGroupType);
			if (result == null)
			{
				string sql = @"SELECT C.IDLIMATTRIBUTETYPE1, C.IDLIMATTRIBUTETYPE2, C.IDLISTVISIBLE
								FROM ID_LIMITATTRIBUTECOND C 
								JOIN ID_LIMATTRIBUTETYPE AT ON (AT.IDLIMATTRIBUTETYPE = C.IDLIMATTRIBUTETYPE1 and AT.IDLIMATTRGROUPTYPE = @IDGT ) 
								JOIN ID_LIMATTRIBUTETYPE A2 ON (A2.IDLIMATTRIBUTETYPE = C.IDLIMATTRIBUTETYPE2) 
								WHERE @NOW BETWEEN C.VALIDFROM AND C.VALIDTO 
									AND @NOW BETWEEN A2.VALIDFROM AND A2.VALIDTO 
									AND @NOW BETWEEN AT.VALIDFROM AND AT.VALIDTO 
								ORDER BY C.IDLIMATTRIBUTETYPE1, C.IDLIMATTRIBUTETYPE2";
				ParameterCollection args = new ParameterCollection(aDb);
				args.AddLong("IDGT", aIdAttrGroupType);
				args.AddDateTime("NOW", DateTime.Now);
				result = new DataTable();
				aDb.FillDataTable(result, sql, args);
                // The entry expires 120 minutes after it is added, whatever its use. Callers get
                // the cached instance, so changing the returned table changes what other callers
                // see.
                System.Web.HttpContext.Current.Cache.Add("Cache_GroupAttrConditionsForNew_" + aIdAttrGroupType, result, null, DateTime.Now.AddMinutes(120), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);

            }
			return result;
		}

        /// <summary>
        /// Returns the value as text when every character is a letter, digit or underscore, and
        /// otherwise throws ArgumentException, so it can be placed in SQL as a column name or name
        /// suffix.
        /// </summary>
        private static string CheckSqlIdentifier(object aValue)
        {
            string text = Convert.ToString(aValue);
            foreach (char ch in text)
            {
                // char.IsLetterOrDigit follows Unicode, so letters outside ASCII also pass.
                if (!char.IsLetterOrDigit(ch) && ch != '_')
                {
                    throw new ArgumentException("Invalid SQL identifier: " + text);
                }
            }
            return text;
        }
	}
}
