/*
 * Reads a limit's attribute groups and their attributes through DBLib as DataTables, and resolves
 * how product conditions affect each attribute. Every query binds @NOW to one DateTime.Now value,
 * so all validity windows in a statement are checked at the same moment. A language code is
 * reduced to letters and digits and appended to a name column, which selects a localized column
 * such as GROUPNAME plus the suffix. GetGroupAttributes loads attributes, can drop those
 * IsAttributeVisible rejects, merges rows from GetConditionsByProducts into MANDATORY,
 * DEFAULTVALUE, DEFAULTIDLIST, DISALLOWED and READONLY, and can then drop disallowed rows.
 * IsAttrGroupEdited uses the same visibility and disallowed checks on attributes that have no
 * current value.
 */
using System;
using System.Data;
using System.Text;
using cz.belletix.db;

namespace cz.belletix.ISRCorporateBase
{
    public partial class isrLimit : isrDocumentItem
    {
        /// <summary>
        /// The result is concatenated into SQL text rather than bound as a parameter, so only ASCII
        /// letters and digits survive. For example, "en-US" becomes "enUS", and null or empty gives
        /// "", which leaves the plain column name.
        /// </summary>
        private static string SanitizeLanguageSuffix(string aLanguage)
        {
            if (string.IsNullOrEmpty(aLanguage))
            {
                return "";
            }

            StringBuilder lSb = new StringBuilder();
            foreach (char lCh in aLanguage)
            {
                // The ranges are ASCII only, so accented or other non-Latin letters are dropped as
                // well as punctuation and spaces.
                if ((lCh >= 'A' && lCh <= 'Z') || (lCh >= 'a' && lCh <= 'z') || (lCh >= '0' && lCh <= '9'))
                {
                    lSb.Append(lCh);
                }
            }
            return lSb.ToString();
        }

        /// <summary>
        /// Returns the groups tied to one document item and one partner by a currently valid
        /// ID_ATTRGROUPPARTNERREL, limited to group types above 10000. The group's own
        /// VALIDFROM/VALIDTO is not checked here, so groups outside their validity still appear.
        /// INDIVIDUAL is 'Y' only when exactly one current partner relation exists for the group.
        /// LOCALAPPROVED is 'Y' when any current relation points to a document item with state type
        /// other than 4 whose limit property has LOCALAPPROVED set.
        /// </summary>
        public static DataTable GetOthAttrGroupsWithDeleted(DBLib aDb, long aIdDocumentItem, long aIdPartner, string aLanguage)
        {
            ParameterCollection lPs = new ParameterCollection(aDb);

            string lSql = @"SELECT GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + SanitizeLanguageSuffix(aLanguage) + @" GROUPNAME, GT.IDSUPERGROUP, GT.ORDERNUM, G.IDCORPLIMITATTRGROUP, 
								DECODE((SELECT COUNT(1) FROM ID_ATTRGROUPPARTNERREL AR WHERE AR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP 
								AND @NOW BETWEEN AR.VALIDFROM AND AR.VALIDTO), 1, 'Y', 'N') INDIVIDUAL, G.MANDATORY , G.IDPRODUCTTEMPLATTRGROUP,
								(SELECT DECODE(COUNT(1), 0, 'N', 'Y') FROM ID_ATTRGROUPPARTNERREL R JOIN RM_DOCUMENTITEM DI ON R.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
								JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = R.IDDOCUMENTITEM WHERE DI.IDDOCUMENTITEMSTATETYPE <> 4
								AND G.IDCORPLIMITATTRGROUP = R.IDCORPLIMITATTRGROUP AND CP.LOCALAPPROVED IS NOT NULL
								AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO) LOCALAPPROVED
								FROM ID_LIMATTRGROUPTYPE GT 
								JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) 
								JOIN ID_ATTRGROUPPARTNERREL PR ON (PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) 
								WHERE PR.IDDOCUMENTITEM = @IDDI AND PR.IDPARTNER = @IDP AND GT.IDLIMATTRGROUPTYPE > 10000 
								AND @NOW BETWEEN PR.VALIDFROM AND PR.VALIDTO";
            lPs.AddLong("IDDI", aIdDocumentItem);
            lPs.AddLong("IDP", aIdPartner);
            // A single timestamp serves every @NOW in the statement, including those in the
            // subqueries.
            lPs.AddDateTime("NOW", DateTime.Now);

            DataTable lTable = new DataTable();
            // ORDER BY is appended outside the SQL string, so rows come sorted by group validity
            // start and then group id.
            aDb.FillDataTable(lTable, lSql + " ORDER BY G.VALIDFROM, G.IDCORPLIMITATTRGROUP", lPs);

            return lTable;
        }

        /// <summary>
        /// Unlike GetOthAttrGroups, partner is not a parameter. A group qualifies when its own
        /// validity covers now and its partner has a current ID_CORPLIMITPARTNERREL of type 1
        /// without a sublimit on the same document item. DISTINCT collapses the repeated rows that
        /// several partner relations produce for one group, because the selected columns depend
        /// only on the group and its type. Rows are ordered by type ORDERNUM, then group VALIDFROM.
        /// </summary>
        public static DataTable GetOthAttrGroups(DBLib aDb, long aIdDocumentItem, string aLanguage)
        {
            ParameterCollection lPs = new ParameterCollection(aDb);

            string lSql = @"SELECT DISTINCT G.IDCORPLIMITATTRGROUP, GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + SanitizeLanguageSuffix(aLanguage) + @" GROUPNAME, GT.IDSUPERGROUP, GT.ORDERNUM, 
										 DECODE((SELECT COUNT(1) FROM ID_ATTRGROUPPARTNERREL AR WHERE AR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP AND @NOW BETWEEN AR.VALIDFROM AND AR.VALIDTO), 1, 'Y', 'N') INDIVIDUAL, 
										 G.MANDATORY, G.VALIDFROM, G.IDPRODUCTTEMPLATTRGROUP, G.CODE,
										 (SELECT DECODE(COUNT(1), 0, 'N', 'Y') 
										  FROM ID_ATTRGROUPPARTNERREL R JOIN RM_DOCUMENTITEM DI ON R.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
										  JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = R.IDDOCUMENTITEM WHERE DI.IDDOCUMENTITEMSTATETYPE <> 4
										  AND G.IDCORPLIMITATTRGROUP = R.IDCORPLIMITATTRGROUP AND CP.LOCALAPPROVED IS NOT NULL
										  AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO) LOCALAPPROVED
								FROM ID_LIMATTRGROUPTYPE GT 
								JOIN ID_CORPLIMITATTRGROUP G ON G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE
								JOIN ID_ATTRGROUPPARTNERREL PR ON PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP
								JOIN ID_CORPLIMITPARTNERREL R ON R.IDPARTNER = PR.IDPARTNER AND R.IDDOCUMENTITEM = PR.IDDOCUMENTITEM
								WHERE PR.IDDOCUMENTITEM = @IDDI AND GT.IDLIMATTRGROUPTYPE > 10000 
								AND @NOW BETWEEN PR.VALIDFROM AND PR.VALIDTO AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO
								AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO AND R.IDCORPSUBLIMIT IS NULL AND R.IDCORPLIMITPARTNERRELTYPE = 1";
            lPs.AddLong("IDDI", aIdDocumentItem);
            lPs.AddDateTime("NOW", DateTime.Now);

            DataTable lTable = new DataTable();
            aDb.FillDataTable(lTable, lSql + " ORDER BY GT.ORDERNUM, G.VALIDFROM", lPs);

            return lTable;
        }

        /// <summary>
        /// Returns one row for a known type id, or an empty table otherwise; the name column is
        /// chosen by the sanitized language suffix and aliased to GROUPNAME.
        /// </summary>
        public static DataTable GetAttrGroupType(DBLib aDb, long aIdAttrGroupType, string aLanguage)
        {
            ParameterCollection lPs = new ParameterCollection(aDb);
            string lSql = "SELECT IDLIMATTRGROUPTYPE, GROUPNAME" + SanitizeLanguageSuffix(aLanguage) + @" GROUPNAME, IDSUPERGROUP, ORDERNUM FROM ID_LIMATTRGROUPTYPE WHERE IDLIMATTRGROUPTYPE = @IDGT";
            lPs.AddLong("IDGT", aIdAttrGroupType);
            DataTable ldtResult = new DataTable();
            aDb.FillDataTable(ldtResult, lSql, lPs);
            return ldtResult;
        }
        /// <summary>
        /// Returns "" both when no row is found and when more than one row comes back; a DBNull
        /// CODE also yields "" through ToString.
        /// </summary>
        public static string GetAttrGroupTypeCode(DBLib aDb, long aIdAttrGroup)
        {
            ParameterCollection lPs = new ParameterCollection(aDb);
            string lSql = @"SELECT GT.CODE FROM ID_LIMATTRGROUPTYPE GT JOIN ID_CORPLIMITATTRGROUP G ON G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE WHERE G.IDCORPLIMITATTRGROUP = @G";
            lPs.AddLong("G", aIdAttrGroup);
            DataTable ldtResult = new DataTable();
            aDb.FillDataTable(ldtResult, lSql, lPs);
            if (ldtResult.Rows.Count == 1)
            {
                return ldtResult.Rows[0]["CODE"].ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// The inner join to ID_CORPLIMITATTRIBUTE keeps only attribute types that have a value
        /// valid now in this group, and obsolete types are excluded. The NULL MANDATORY through
        /// READONLY columns give the table the same shape as GetGroupAttributes, but nothing here
        /// fills them.
        /// </summary>
        public static DataTable GetGroupValidAttributes(DBLib aDb, long aIdAttrGroup, string aLanguage)
        {
            ParameterCollection lPs = new ParameterCollection(aDb);

            string lSql = @"SELECT AT.IDLIMATTRIBUTETYPE, AT.NAME" + SanitizeLanguageSuffix(aLanguage) + @" NAME, AT.CODE, AT.VALUETYPE, AT.LISTGROUPCODE, AT.LEN, A.FROMTEMPLATE,
								G.IDCORPLIMITATTRGROUP, A.IDLIST, A.VALUE, A.IDCORPLIMITATTRIBUTE, NULL MANDATORY, NULL DEFAULTVALUE, NULL DEFAULTIDLIST, NULL DISALLOWED, NULL READONLY, AT.IDLIMATTRGROUPTYPE 
								FROM ID_LIMATTRIBUTETYPE AT 
								JOIN ID_CORPLIMITATTRGROUP G ON (AT.IDLIMATTRGROUPTYPE = G.IDLIMATTRGROUPTYPE) 
								JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDLIMATTRIBUTETYPE = AT.IDLIMATTRIBUTETYPE AND A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO) 
								WHERE G.IDCORPLIMITATTRGROUP = @IDG AND @NOW BETWEEN AT.VALIDFROM AND AT.VALIDTO 
								AND AT.OBSOLETE='N' 
								ORDER BY AT.ORDERNUM";
            lPs.AddLong("IDG", aIdAttrGroup);
            lPs.AddDateTime("NOW", DateTime.Now);

            DataTable lTable = new DataTable();
            aDb.FillDataTable(lTable, lSql, lPs);

            return lTable;
        }

        /// <summary>
        /// The LEFT JOIN with A.IDCORPLIMITATTRGROUP IS NULL finds current, non-obsolete attribute
        /// types that have no current value in the group. The method returns false as soon as one
        /// of them is both visible and not disallowed, and returns true otherwise, including when
        /// none are missing. Each missing attribute costs separate visibility and disallowed
        /// lookups.
        /// </summary>
        public static bool IsAttrGroupEdited(DBLib aDb, long aIdAttrGroup)
        {
            ParameterCollection lPs = new ParameterCollection(aDb);

            string lSql = @"SELECT AT.IDLIMATTRIBUTETYPE, G.IDLIMATTRGROUPTYPE
								FROM ID_LIMATTRIBUTETYPE AT 
								JOIN ID_CORPLIMITATTRGROUP G ON (AT.IDLIMATTRGROUPTYPE = G.IDLIMATTRGROUPTYPE) 
								LEFT JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDLIMATTRIBUTETYPE = AT.IDLIMATTRIBUTETYPE AND A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO) 
								WHERE G.IDCORPLIMITATTRGROUP = @IDG AND @NOW BETWEEN AT.VALIDFROM AND AT.VALIDTO 
								AND AT.OBSOLETE='N' AND A.IDCORPLIMITATTRGROUP IS NULL";
            lPs.AddLong("IDG", aIdAttrGroup);
            lPs.AddDateTime("NOW", DateTime.Now);

            DataTable lTable = new DataTable();
            aDb.FillDataTable(lTable, lSql, lPs);

            foreach (DataRow ldr in lTable.Rows)
            {
                // && short-circuits, so the costlier disallowed check (a product query plus
                // GetConditionsByProducts) runs only for attributes that are visible.
                if (IsAttributeVisible(aDb, aIdAttrGroup, Convert.ToInt64(ldr["IDLIMATTRIBUTETYPE"])) && !IsAttributeDissalowed(aDb, aIdAttrGroup, Convert.ToInt64(ldr["IDLIMATTRGROUPTYPE"]), Convert.ToInt64(ldr["IDLIMATTRIBUTETYPE"])))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Loads the products of the limit behind the group, passes them to
        /// GetConditionsByProducts, and reports whether any returned condition marks this attribute
        /// type DISALLOWED = 'Y'. The product lookup is the same as in GetGroupAttributes, so
        /// changes to either copy should be made in both.
        /// </summary>
        private static bool IsAttributeDissalowed(DBLib aDb, long aIdAttrGroup, long aIdAttrGroupType, long aIdAttributeType)
        {
            ParameterCollection lPs = new ParameterCollection(aDb);
            string lSql;

            // The branch depends on the decimal text of the type id. Type ids starting with "1138"
            // take products from the document items of current partner relations, with no sublimit
            // product. Other type ids take products from the group's own document item and its
            // currently valid sublimits.
            if (aIdAttrGroupType.ToString().StartsWith("1138"))
            {
                lSql = @"SELECT LP.IDPRODUCT, LP.IDPRODUCTTYPE, NULL IDSUBLIMITPRODUCT
									FROM ID_CORPLIMITATTRGROUP G
									JOIN ID_ATTRGROUPPARTNERREL AGPR ON AGPR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP
									JOIN ID_CORPLIMITPROPERTY LP ON LP.IDDOCUMENTITEM = AGPR.IDDOCUMENTITEM
									WHERE G.IDCORPLIMITATTRGROUP = @IDG
									AND @NOW BETWEEN AGPR.VALIDFROM AND AGPR.VALIDTO";
            }
            else
            {
                lSql = @"SELECT LP.IDPRODUCT, LP.IDPRODUCTTYPE, CSP.IDSUBLIMITPRODUCT
									FROM ID_CORPLIMITATTRGROUP G
									JOIN ID_CORPLIMITPROPERTY LP ON LP.IDDOCUMENTITEM = G.IDDOCUMENTITEM
									LEFT JOIN ID_CORPSUBLIMIT CSP ON CSP.IDDOCUMENTITEM = LP.IDDOCUMENTITEM AND @NOW BETWEEN CSP.VALIDFROM AND CSP.VALIDTO
									WHERE G.IDCORPLIMITATTRGROUP = @IDG";
            }
            lPs.AddLong("IDG", aIdAttrGroup);
            lPs.AddDateTime("NOW", DateTime.Now);

            DataTable ldtCLData = new DataTable();
            aDb.FillDataTable(ldtCLData, lSql, lPs);

            DataTable ldtConditions = GetConditionsByProducts(aDb, ldtCLData);

            // The filter is built from long values, so no quoting is needed for the id; DISALLOWED
            // is compared with the string 'Y'.
            return ldtConditions.Select("IDLIMATTRIBUTETYPE = " + aIdAttributeType + " AND DISALLOWED= 'Y'").Length > 0;
        }

        /// <summary>
        /// Defaults aWithMandatory to false, so conditions are merged only if aWithoutInvisible is
        /// true.
        /// </summary>
        public static DataTable GetGroupAttributes(DBLib aDb, long aIdAttrGroup, bool aWithoutInvisible, string aLanguage)
        {
            return GetGroupAttributes(aDb, aIdAttrGroup, aWithoutInvisible, false, aLanguage);
        }

        public static DataTable GetGroupAttributes(DBLib aDb, long aIdAttrGroup, bool aWithoutInvisible, bool aWithMandatory,
            string aLanguage)
        {
            // The timing log is collected but discarded by this overload.
            string lLog;

            return GetGroupAttributes(aDb, aIdAttrGroup, aWithoutInvisible, aWithMandatory, aLanguage, out lLog);
        }

        /// <summary>
        /// aLog collects timestamped step markers joined by "||" (start, selected, without
        /// invisible, with mandatory loops N, end), which lets a caller see where time was spent.
        /// </summary>
        public static DataTable GetGroupAttributes(DBLib aDb, long aIdAttrGroup, bool aWithoutInvisible, bool aWithMandatory,
            string aLanguage, out string aLog)
        {
            string lSql;
            ParameterCollection lPs = new ParameterCollection(aDb);
            DataTable ldtCLData;
            DataRow[] ldrConditions;
            bool lMandatory;
            bool lDissallow;
            bool lReadOnly;
            string lDefValue;
            long lDefIdList;
            int liLoops = 0;

            aLog = string.Format("{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "GetGroupAttributes");

            // ROW_NUMBER per group and attribute type keeps one row per type: the stored value
            // with the latest VALIDTO, then the latest VALIDFROM. An expired value is therefore
            // still returned when no current one exists. Because of the LEFT JOIN, types with no
            // stored value still appear, with NULL value columns. Obsolete types are not filtered
            // out here; OBSOLETE is returned instead. The NULL columns are placeholders filled by
            // the condition merge below.
            lSql = @"
			SELECT  IDLIMATTRIBUTETYPE,NAME,CODE,VALUETYPE,LISTGROUPCODE,LEN,OBSOLETE,
					IDCORPLIMITATTRGROUP,IDLIST,VALUE,IDCORPLIMITATTRIBUTE,
					NULL MANDATORY, NULL DEFAULTVALUE, NULL DEFAULTIDLIST, NULL DISALLOWED, NULL READONLY, IDLIMATTRGROUPTYPE, IS_MATURITY, VALIDATETYPE, FROMTEMPLATE
			FROM (
					SELECT  ROW_NUMBER() OVER (PARTITION BY G.IDCORPLIMITATTRGROUP,AT.IDLIMATTRIBUTETYPE ORDER BY A.VALIDTO DESC, A.VALIDFROM DESC) AS RN,
							AT.IDLIMATTRIBUTETYPE, AT.NAME" + SanitizeLanguageSuffix(aLanguage) + @" NAME, AT.CODE, AT.VALUETYPE, AT.LISTGROUPCODE, AT.LEN, AT.OBSOLETE,AT.ORDERNUM, 
							G.IDCORPLIMITATTRGROUP, A.IDLIST, A.VALUE, A.IDCORPLIMITATTRIBUTE, AT.IDLIMATTRGROUPTYPE, AT.IS_MATURITY, AT.VALIDATETYPE, A.FROMTEMPLATE
					FROM ID_LIMATTRIBUTETYPE AT 
						JOIN ID_CORPLIMITATTRGROUP G ON (AT.IDLIMATTRGROUPTYPE = G.IDLIMATTRGROUPTYPE) 
						LEFT OUTER JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDLIMATTRIBUTETYPE = AT.IDLIMATTRIBUTETYPE AND A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) 
					WHERE G.IDCORPLIMITATTRGROUP = @IDG AND @NOW BETWEEN AT.VALIDFROM AND AT.VALIDTO
				) AllAttr
			WHERE  AllAttr.RN=1  
			ORDER BY AllAttr.ORDERNUM";
            lPs.AddLong("IDG", aIdAttrGroup);
            lPs.AddDateTime("NOW", DateTime.Now);

            DataTable lTable = new DataTable();
            aDb.FillDataTable(lTable, lSql, lPs);
            aLog += string.Format("||{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "selected");

            if (aWithoutInvisible)
            {
                // Clone copies only the schema; ImportRow then copies each visible row into the
                // new table.
                DataTable ldtMod = lTable.Clone();

                foreach (DataRow ldr in lTable.Rows)
                {
                    if (IsAttributeVisible(aDb, aIdAttrGroup, Convert.ToInt64(ldr["IDLIMATTRIBUTETYPE"])))
                    {
                        ldtMod.ImportRow(ldr);
                    }
                }

                lTable = ldtMod;
                aLog += string.Format("||{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "without invisible");
            }

            // Conditions are also merged when only aWithoutInvisible is set, because the final
            // filter reads DISALLOWED. All rows belong to one group, so the first row's group type
            // decides which product query applies to the whole table.
            if ((aWithMandatory || aWithoutInvisible) && lTable.Rows.Count > 0)
            {
                if (lTable.Rows[0]["IDLIMATTRGROUPTYPE"].ToString().StartsWith("1138"))
                {
                    lSql = @"SELECT LP.IDPRODUCT, LP.IDPRODUCTTYPE, NULL IDSUBLIMITPRODUCT
									FROM ID_CORPLIMITATTRGROUP G
									JOIN ID_ATTRGROUPPARTNERREL AGPR ON AGPR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP
									JOIN ID_CORPLIMITPROPERTY LP ON LP.IDDOCUMENTITEM = AGPR.IDDOCUMENTITEM
									WHERE G.IDCORPLIMITATTRGROUP = @IDG
									AND @NOW BETWEEN AGPR.VALIDFROM AND AGPR.VALIDTO";
                }
                else
                {
                    lSql = @"SELECT LP.IDPRODUCT, LP.IDPRODUCTTYPE, CSP.IDSUBLIMITPRODUCT
									FROM ID_CORPLIMITATTRGROUP G
									JOIN ID_CORPLIMITPROPERTY LP ON LP.IDDOCUMENTITEM = G.IDDOCUMENTITEM
									LEFT JOIN ID_CORPSUBLIMIT CSP ON CSP.IDDOCUMENTITEM = LP.IDDOCUMENTITEM AND @NOW BETWEEN CSP.VALIDFROM AND CSP.VALIDTO
									WHERE G.IDCORPLIMITATTRGROUP = @IDG";
                }
                // A new collection is built for the product query; its @NOW is read again, so it
                // can be slightly later than the first query's.
                lPs = new ParameterCollection(aDb);
                lPs.AddLong("IDG", aIdAttrGroup);
                lPs.AddDateTime("NOW", DateTime.Now);

                ldtCLData = new DataTable();
                aDb.FillDataTable(ldtCLData, lSql, lPs);

                DataTable ldtConditions = GetConditionsByProducts(aDb, ldtCLData);

                foreach (DataRow ldr in lTable.Rows)
                {
                    liLoops++;
                    // Attributes with no matching condition keep the NULL values from the query.
                    ldrConditions = ldtConditions.Select("IDLIMATTRIBUTETYPE = " + ldr["IDLIMATTRIBUTETYPE"]);

                    if (ldrConditions.Length == 0)
                    {
                        continue;
                    }
                    else if (ldrConditions.Length == 1)
                    {
                        // A single condition is copied as is, so its NULLs stay DBNull, unlike the
                        // merged case below.
                        ldr["MANDATORY"] = ldrConditions[0]["MANDATORY"];
                        ldr["DEFAULTVALUE"] = ldrConditions[0]["DEFAULTVALUE"];
                        ldr["DEFAULTIDLIST"] = ldrConditions[0]["DEFAULTIDLIST"];
                        ldr["DISALLOWED"] = ldrConditions[0]["DISALLOWED"];
                        ldr["READONLY"] = ldrConditions[0]["READONLY"];

                        continue;
                    }

                    // With several conditions, the flags are OR-ed, so one 'Y' makes the result
                    // 'Y'. A default survives only if every non-empty default agrees.
                    lMandatory = false;
                    lDissallow = false;
                    lReadOnly = false;
                    lDefValue = "";
                    // long.MinValue marks "no list default seen yet", and long.MaxValue marks
                    // "conflicting list defaults".
                    lDefIdList = long.MinValue;

                    foreach (DataRow ldr_ in ldrConditions)
                    {
                        lMandatory |= ldr_["MANDATORY"].ToString() == "Y";
                        lDissallow |= ldr_["DISALLOWED"].ToString() == "Y";
                        lReadOnly |= ldr_["READONLY"].ToString() == "Y";

                        // Trace for defaults "", "A", "B": the first leaves "", the second sets
                        // "A", and the third differs, so the result is "XXXX". Empty defaults
                        // never cause a conflict.
                        if (lDefValue == "")
                        {
                            lDefValue = ldr_["DEFAULTVALUE"].ToString();
                        }
                        else if (ldr_["DEFAULTVALUE"].ToString() != "" && !lDefValue.Equals(ldr_["DEFAULTVALUE"].ToString()))
                        {
                            // "XXXX" marks conflicting defaults and is turned into "" when the row
                            // is written.
                            lDefValue = "XXXX";
                        }

                        // Trace for list defaults DBNull, 5, 5: the first is skipped, the second
                        // sets 5, and the third matches, so 5 is kept. A later 7 would set
                        // long.MaxValue.
                        if (lDefIdList == long.MinValue && ldr_["DEFAULTIDLIST"] != DBNull.Value)
                        {
                            lDefIdList = Convert.ToInt64(ldr_["DEFAULTIDLIST"]);
                        }
                        else if (ldr_["DEFAULTIDLIST"] != DBNull.Value && !lDefIdList.ToString().Equals(ldr_["DEFAULTIDLIST"].ToString()))
                        {
                            lDefIdList = long.MaxValue;
                        }
                    }

                    ldr["MANDATORY"] = lMandatory ? "Y" : "N";
                    ldr["DISALLOWED"] = lDissallow ? "Y" : "N";
                    ldr["READONLY"] = lReadOnly ? "Y" : "N";
                    ldr["DEFAULTVALUE"] = lDefValue != "" && lDefValue != "XXXX" ? lDefValue : "";
                    // Both "no default" and "conflict" end as long.MinValue rather than DBNull, so
                    // callers must treat long.MinValue as no default.
                    ldr["DEFAULTIDLIST"] = lDefIdList != long.MaxValue ? lDefIdList : long.MinValue;
                }
                aLog += string.Format("||{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "with mandatory loops " + liLoops);
            }

            // This second filter can only run after the merge, since DISALLOWED is NULL until
            // then. Rows whose DISALLOWED stayed NULL because no condition matched are kept.
            if (aWithoutInvisible)
            {
                DataTable ldtMod = lTable.Clone();

                foreach (DataRow ldr in lTable.Rows)
                {
                    if (ldr["DISALLOWED"].ToString() != "Y")
                    {
                        ldtMod.ImportRow(ldr);
                    }
                }

                lTable = ldtMod;

            }

            aLog += string.Format("||{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "end");
            return lTable;
        }

        /// <summary>
        /// Returns only attributes with a non-null value valid now and a non-obsolete type. Both
        /// NAMECZ and NAMEENG are returned next to the localized NAME. Product conditions are not
        /// applied; only the optional visibility filter runs, with one IsAttributeVisible call per
        /// row.
        /// </summary>
        public static DataTable GetGroupAttributesNew(DBLib aDb, long aIdAttrGroup, bool aWithoutInvisible, string aCodeLanguage)
        {
            string lSql = @"SELECT AT.IDLIMATTRIBUTETYPE, AT.NAME" + SanitizeLanguageSuffix(aCodeLanguage) + @" NAME, AT.CODE, AT.VALUETYPE, AT.LISTGROUPCODE, AT.LEN, 
								G.IDCORPLIMITATTRGROUP, A.IDLIST, A.VALUE, A.IDCORPLIMITATTRIBUTE, AT.VALIDATETYPE, AT.NAMECZ, AT.NAMEENG
								FROM ID_LIMATTRIBUTETYPE AT 
								JOIN ID_CORPLIMITATTRGROUP G ON (AT.IDLIMATTRGROUPTYPE = G.IDLIMATTRGROUPTYPE) 
								JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDLIMATTRIBUTETYPE = AT.IDLIMATTRIBUTETYPE AND A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO) 
								WHERE G.IDCORPLIMITATTRGROUP = @IDG AND @NOW BETWEEN AT.VALIDFROM AND AT.VALIDTO 
								AND A.VALUE IS NOT NULL
								AND AT.OBSOLETE = 'N' 
								ORDER BY AT.ORDERNUM";

            ParameterCollection lPs = new ParameterCollection(aDb);
            lPs.AddLong("IDG", aIdAttrGroup);
            lPs.AddDateTime("NOW", DateTime.Now);

            DataTable lTable = new DataTable();
            aDb.FillDataTable(lTable, lSql, lPs);

            // Without filtering, the query result is returned directly and no per-row visibility
            // lookups are made.
            if (!aWithoutInvisible)
            {
                return lTable;
            }

            DataTable ldtMod = lTable.Clone();

            foreach (DataRow ldr in lTable.Rows)
            {
                if (IsAttributeVisible(aDb, aIdAttrGroup, Convert.ToInt64(ldr["IDLIMATTRIBUTETYPE"])))
                {
                    ldtMod.ImportRow(ldr);
                }
            }

            return ldtMod;
        }
    }
}
