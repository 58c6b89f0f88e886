/*
 * Builds a Czech-language difference report of the condition substitutions logged for a limit, and
 * moves the SPPI status of a document's limits into their previous-status fields. GetNewCondReport
 * reads the logged substitution details for every document item that shares the given item's
 * LIMIT_UID. It turns each detail into one report row, using the private lookups GetAttrGroup,
 * GetAttribute, GetCollateralName and GetCollAttribute to resolve ids into names and values. The
 * collateral checks run two queries with the same filter, one counting matches and one listing
 * limit names. TransferSPPIStatusOnLimits runs its updates and deletes for all limit items of a
 * document inside a single transaction.
 */
using System;
using System.Data;
using System.Reflection;
using System.Collections.Generic;
using cz.belletix.db;
using log4net;
using cz.belletix.isor.Utils;
using cz.belletix.isor.Frame;
using RB.Isor.Common.Services;
using RB.Isor.Common.Lists;

/// <summary>
/// Sbalovaci trida pro Limit
/// </summary>

namespace cz.belletix.ISRCorporateBase
{

    /// <summary>
    /// Wrapper tridy pro metody limitu
    /// </summary>
    public partial class isrLimit : isrDocumentItem
    {

        /// <summary>
        /// Log4Net object.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// No member has an explicit value, so their numeric values follow declaration order:
        /// MATURITY is 0, AVAILABILITY 1 and PRICING 2.
        /// </summary>
        public enum LC_VALUETYPE
        {
            MATURITY,       // Splatnost
            AVAILABILITY,   // Dostupnost
            PRICING,        // Pricing
        }

        /// <summary>
        /// V zajištění nebudou přepsány ani smazány tyto atributy
        /// </summary>
        public static List<string> notShiftColumns = new List<string>() { "IDZAJISTENI", "ITEMORDER", "KZMANUALUPDATE", "WORKOUT", "NCV", "HRL", "HRLMENA_KOD" };

        /// <summary>
        /// Funkce sestavuje tabulku pro zobrazeni v rozdilovniku novych podminek
        /// </summary>
        /// <param name="aDb"></param>
        /// <param name="aIdDocumentItem"></param>
        /// <param name="aAll"></param>
        /// <returns></returns>
        public static DataTable GetNewCondReport(DBLib aDb, long aIdDocumentItem, bool aAll)
        {
            // Bound once below; @ID is used only in the innermost subquery, which finds the
            // LIMIT_UID of the given item.
            ParameterCollection p;

            // Reads every item with the same LIMIT_UID as aIdDocumentItem, not just that item. The
            // LEFT JOIN keeps log details that have no ID_PRODUCTSUBSTDETAIL mapping, and their
            // PSD columns come back as DBNull. When aAll is false, only details whose mapping is
            // marked NOREPORT = 'Y' are dropped, because a missing mapping passes the IS NULL
            // test. Ordering by IDLOGSUBSTDETAIL sets the order of the report rows.
            string cmd = @"SELECT SD.TAB_CODE, SD.IDOLDATTRIBUTE, SD.IDOLDLISTVALUE, SD.IDNEWATTRIBUTE, SD.IDNEWLISTVALUE, SD.ENTITY, SD.DESCR, PSD.NOREPORT, PSD.IDPRODUCTSUBSTDETAIL,
									PSD.IDOLDATTRIBUTE MAP_OLDATTR, PSD.IDOLDLISTVALUE MAP_OLDLIST, PSD.IDNEWATTRIBUTE MAP_NEWATTR, PSD.IDNEWLISTVALUE MAP_NEWLIST
									FROM ID_LOGPRODUCTSUBST PS
									JOIN ID_LOGSUBSTDETAIL SD ON SD.IDLOGPRODUCTSUBST = PS.IDLOGPRODUCTSUBST
									LEFT JOIN ID_PRODUCTSUBSTDETAIL PSD ON PSD.IDPRODUCTSUBSTDETAIL = SD.IDPRODUCTSUBSTDETAIL
									WHERE PS.IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM ID_CORPLIMITPROPERTY WHERE LIMIT_UID = (SELECT LIMIT_UID FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = @ID)) " + (aAll ? "" : " AND (PSD.NOREPORT IS NULL OR PSD.NOREPORT = 'N') ") + "ORDER BY SD.IDLOGSUBSTDETAIL";

            p = new ParameterCollection(aDb);
            p.AddLong("ID", aIdDocumentItem);

            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, cmd, p);

            // Columns added by name alone are string columns, and any field not set for a row
            // stays DBNull.
            DataTable dtRez = new DataTable();

            dtRez.Columns.Add(@"TAB");
            dtRez.Columns.Add(@"OPERATION");
            dtRez.Columns.Add(@"OLD_GROUP");
            dtRez.Columns.Add(@"OLD_NAME");
            dtRez.Columns.Add(@"OLD_ATTR");
            dtRez.Columns.Add(@"OLD_VALUE");
            dtRez.Columns.Add(@"NEW_GROUP");
            dtRez.Columns.Add(@"NEW_NAME");
            dtRez.Columns.Add(@"NEW_ATTR");
            dtRez.Columns.Add(@"NEW_VALUE");

            string val;
            foreach (DataRow dr in dt.Rows)
            {
                DataRow r = dtRez.NewRow();

                // An unknown TAB_CODE leaves TAB empty and does not throw, unlike the DESCR and
                // ENTITY switches below.
                switch (dr["TAB_CODE"].ToString())
                {
                    case @"BASICINFO": r["TAB"] = @"Základní informace"; break;
                    case @"COVENANTS": r["TAB"] = @"Ukazatele"; break;
                    case @"LIMITTERMS": r["TAB"] = @"Atributy limitu"; break;
                    case @"OTHERCOND": r["TAB"] = @"Ostatní podmínky"; break;
                    case @"COLLATERAL": r["TAB"] = @"Zajištění"; break;
                }

                // Any DESCR not listed throws NotImplementedException, which aborts the whole
                // report. For SUBSTITUTE_COLLATERAL the new attribute id is passed on as a
                // collateral id, and the text may carry a warning listing limits.
                switch (dr["DESCR"].ToString())
                {
                    case @"CHANGE_ATTR_VALUE": r["OPERATION"] = @"Nahrazení hodnoty atributu"; break;
                    case @"REMOVE_RELATION": r["OPERATION"] = @"Odebrání vazby"; break;
                    case @"SUBSTITUTE_ATTRGROUP": r["OPERATION"] = @"Nahrazení podmínky"; break;
                    case @"SUBSTITUTE_ATTRIBUTE": r["OPERATION"] = @"Nahrazení atributu"; break;
                    case @"DONT_SUBSTITUTE_ATTRIBUTE_OCCUPIED": r["OPERATION"] = @"Odstranění atributu (cílový atribut je již obsazen)"; break;
                    case @"REMOVE_ATTRIBUTE": r["OPERATION"] = @"Odstranění atributu"; break;
                    case @"REMOVE_ATTRGROUP": r["OPERATION"] = @"Odstranění podmínky"; break;
                    case @"REMOVE_ATTRGROUP_MAXCOUNT": r["OPERATION"] = @"Odstranění podmínky z důvodu překročení maximálního počtu"; break;
                    case @"ADD_ATTRGROUP_MANDATORY": r["OPERATION"] = @"Přidání povinné podmínky"; break;
                    case @"SUBSTITUTE_COLLATERAL": r["OPERATION"] = GetCollateralRelToOldConditionLimits(aDb, dr["IDNEWATTRIBUTE"]); break;
                    default: throw new NotImplementedException(string.Format("Report operation {0} not implemented.", dr["DESCR"].ToString()));
                }
                // Only in aAll mode, where suppressed rows are present, is the operation text
                // tagged. For example, NOREPORT 'Y' with detail 57 turns "Odebrání vazby" into
                // "N-Odebrání vazby 57". Without a mapping, the id is DBNull and its ToString is
                // empty, so only a trailing space is added.
                if (aAll)
                {
                    if (dr["NOREPORT"].ToString() == "Y")
                    {
                        r["OPERATION"] = "N-" + r["OPERATION"];
                    }
                    r["OPERATION"] = r["OPERATION"] + " " + dr["IDPRODUCTSUBSTDETAIL"].ToString();
                }

                // ENTITY decides which of the OLD_/NEW_ columns are filled and where their values
                // come from. An unlisted entity throws.
                switch (dr["ENTITY"].ToString())
                {
                    // These BASICINFO cases expect both list value ids to be present, because
                    // Convert.ToInt64 on DBNull throws InvalidCastException. Each side is looked
                    // up in a fixed list with the "CZ" language code.
                    case @"BASICINFO_PURPOSE":
                        r["OLD_ATTR"] = "Účel úvěru";
                        r["OLD_VALUE"] = Lib.GetListItemName(aDb, "C_TC_PURPOSE", Convert.ToInt64(dr["IDOLDLISTVALUE"]), "CZ");
                        r["NEW_ATTR"] = "Účel úvěru";
                        r["NEW_VALUE"] = Lib.GetListItemName(aDb, "C_TC_PURPOSE", Convert.ToInt64(dr["IDNEWLISTVALUE"]), "CZ");
                        break;
                    case @"BASICINFO_COMMITED":
                        r["OLD_ATTR"] = "Závazný / Nezávazný";
                        r["OLD_VALUE"] = Lib.GetListItemName(aDb, "C_TC_COMMITED", Convert.ToInt64(dr["IDOLDLISTVALUE"]), "CZ");
                        r["NEW_ATTR"] = "Závazný / Nezávazný";
                        r["NEW_VALUE"] = Lib.GetListItemName(aDb, "C_TC_COMMITED", Convert.ToInt64(dr["IDNEWLISTVALUE"]), "CZ");
                        break;
                    case @"BASICINFO_LAW":
                        r["OLD_ATTR"] = "Právo";
                        r["OLD_VALUE"] = Lib.GetListItemName(aDb, "C_LAW", Convert.ToInt64(dr["IDOLDLISTVALUE"]), "CZ");
                        r["NEW_ATTR"] = "Právo";
                        r["NEW_VALUE"] = Lib.GetListItemName(aDb, "C_LAW", Convert.ToInt64(dr["IDNEWLISTVALUE"]), "CZ");
                        break;
                    case @"BASICINFO_LANG":
                        r["OLD_ATTR"] = "Jazyk";
                        r["OLD_VALUE"] = Lib.GetListItemName(aDb, "C_LANG", Convert.ToInt64(dr["IDOLDLISTVALUE"]), "CZ");
                        r["NEW_ATTR"] = "Jazyk";
                        r["NEW_VALUE"] = Lib.GetListItemName(aDb, "C_LANG", Convert.ToInt64(dr["IDNEWLISTVALUE"]), "CZ");
                        break;

                    // Only the old side is filled: the NAME column of the covenant row found for
                    // the old attribute id.
                    case @"COVENANT":
                        r["OLD_NAME"] = GetCovenantList(aDb, Convert.ToInt64(dr["IDOLDATTRIBUTE"]), "CZ")["NAME"].ToString();
                        break;

                    // DBNull.ToString() is empty, so each side is filled only when its id exists.
                    // A pure addition row gets only NEW_ columns, and a removal row gets only OLD_
                    // columns.
                    case "ATTRGROUP":
                        if (!string.IsNullOrEmpty(dr["IDOLDATTRIBUTE"].ToString()))
                        {
                            DataRow gaOld = GetAttrGroup(aDb, Convert.ToInt64(dr["IDOLDATTRIBUTE"]));
                            r["OLD_GROUP"] = gaOld["GROUPNAME"].ToString();
                            r["OLD_NAME"] = gaOld["NAME"].ToString();
                        }
                        if (!string.IsNullOrEmpty(dr["IDNEWATTRIBUTE"].ToString()))
                        {
                            DataRow gaNew = GetAttrGroup(aDb, Convert.ToInt64(dr["IDNEWATTRIBUTE"]));
                            r["NEW_GROUP"] = gaNew["GROUPNAME"].ToString();
                            r["NEW_NAME"] = gaNew["NAME"].ToString();
                        }
                        break;

                    // Same one-side-per-id rule as ATTRGROUP, but the attribute label is filled as
                    // well.
                    case @"ATTRIBUTE":
                        if (!string.IsNullOrEmpty(dr["IDOLDATTRIBUTE"].ToString()))
                        {
                            DataRow atrOld = GetAttribute(aDb, Convert.ToInt64(dr["IDOLDATTRIBUTE"]));
                            r["OLD_GROUP"] = atrOld["GROUPNAME"].ToString();
                            r["OLD_NAME"] = atrOld["NAME"].ToString();
                            r["OLD_ATTR"] = atrOld["ATTR"].ToString();
                            // When a list value id was logged, it is resolved through the list
                            // named by the attribute type's LISTGROUPCODE. Otherwise the VALUE
                            // stored on the attribute row itself is shown.
                            if (!string.IsNullOrEmpty(dr["IDOLDLISTVALUE"].ToString()))
                            {
                                r["OLD_VALUE"] = Lib.GetListItemName(aDb, atrOld["LISTCODE"].ToString(), Convert.ToInt64(dr["IDOLDLISTVALUE"]), "CZ");
                            }
                            else
                            {
                                r["OLD_VALUE"] = atrOld["VALUE"].ToString();
                            }
                        }
                        if (!string.IsNullOrEmpty(dr["IDNEWATTRIBUTE"].ToString()))
                        {
                            DataRow atrNew = GetAttribute(aDb, Convert.ToInt64(dr["IDNEWATTRIBUTE"]));
                            r["NEW_GROUP"] = atrNew["GROUPNAME"].ToString();
                            r["NEW_NAME"] = atrNew["NAME"].ToString();
                            r["NEW_ATTR"] = atrNew["ATTR"].ToString();
                            if (!string.IsNullOrEmpty(dr["IDNEWLISTVALUE"].ToString()))
                            {
                                r["NEW_VALUE"] = Lib.GetListItemName(aDb, atrNew["LISTCODE"].ToString(), Convert.ToInt64(dr["IDNEWLISTVALUE"]), "CZ");
                            }
                            else
                            {
                                r["NEW_VALUE"] = atrNew["VALUE"].ToString();
                            }
                        }
                        break;

                    // Whole-collateral rows show only collateral names, with no attribute or
                    // value.
                    case "COLLATERAL":
                        if (!string.IsNullOrEmpty(dr["IDOLDATTRIBUTE"].ToString()))
                        {
                            r["OLD_NAME"] = GetCollateralName(aDb, Convert.ToInt64(dr["IDOLDATTRIBUTE"]));
                        }
                        if (!string.IsNullOrEmpty(dr["IDNEWATTRIBUTE"].ToString()))
                        {
                            r["NEW_NAME"] = GetCollateralName(aDb, Convert.ToInt64(dr["IDNEWATTRIBUTE"]));
                        }
                        break;
                    // The collateral name comes from the logged id. The attribute label and value
                    // are filled only when the mapping supplies a control id
                    // (MAP_OLDATTR/MAP_NEWATTR), and they are then read through GetCollAttribute.
                    case "COLLATTR":
                        if (!string.IsNullOrEmpty(dr["IDOLDATTRIBUTE"].ToString()))
                        {
                            r["OLD_NAME"] = GetCollateralName(aDb, Convert.ToInt64(dr["IDOLDATTRIBUTE"]));
                            if (!string.IsNullOrEmpty(dr["MAP_OLDATTR"].ToString()))
                            {
                                // The control id and list value come from the mapping row, and the
                                // collateral id comes from the log row. The value arrives through
                                // the out parameter val, which both sides reuse.
                                r["OLD_ATTR"] = GetCollAttribute(aDb, dr["MAP_OLDATTR"], dr["MAP_OLDLIST"], dr["IDOLDATTRIBUTE"], out val);
                                r["OLD_VALUE"] = val;
                            }
                        }
                        if (!string.IsNullOrEmpty(dr["IDNEWATTRIBUTE"].ToString()))
                        {
                            r["NEW_NAME"] = GetCollateralName(aDb, Convert.ToInt64(dr["IDNEWATTRIBUTE"]));
                            if (!string.IsNullOrEmpty(dr["MAP_NEWATTR"].ToString()))
                            {
                                r["NEW_ATTR"] = GetCollAttribute(aDb, dr["MAP_NEWATTR"], dr["MAP_NEWLIST"], dr["IDNEWATTRIBUTE"], out val);
                                r["NEW_VALUE"] = val;
                            }
                        }
                        break;

                    default: throw new NotImplementedException(string.Format("Report entity {0} not implemented.", dr["ENTITY"].ToString()));

                }

                // The row is added only after every switch has succeeded, so an exception leaves
                // no half-filled row behind.
                dtRez.Rows.Add(r);
            }

            return dtRez;
        }

        /// <summary>
        /// Vrati skupinu atributu
        /// </summary>
        /// <param name="aDb"></param>
        /// <param name="aIdAttrGroup"></param>
        /// <returns></returns>
        private static DataRow GetAttrGroup(DBLib aDb, long aIdAttrGroup)
        {
            // NAME is the Czech name of the group type and GROUPNAME is the name of its
            // super-group list entry.
            string cmd = @"SELECT GT.GROUPNAMECZ NAME, SG.NAME GROUPNAME
									FROM ID_CORPLIMITATTRGROUP G
									JOIN ID_LIMATTRGROUPTYPE GT ON GT.IDLIMATTRGROUPTYPE = G.IDLIMATTRGROUPTYPE
									JOIN RM_LIST SG ON SG.IDLIST = GT.IDSUPERGROUP
									WHERE G.IDCORPLIMITATTRGROUP = @ID";
            ParameterCollection p = new ParameterCollection(aDb);
            p.AddLong("ID", aIdAttrGroup);

            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, cmd, p);
            // Expects exactly the looked-up group to exist. An empty result makes Rows[0] throw
            // IndexOutOfRangeException.
            return dt.Rows[0];
        }

        /// <summary>
        /// Vrati atribut zajisteni
        /// </summary>
        /// <param name="aDb"></param>
        /// <param name="aIdControl"></param>
        /// <param name="aIdList"></param>
        /// <param name="aIdCollateral"></param>
        /// <param name="aValue"></param>
        /// <returns></returns>
        private static string GetCollAttribute(DBLib aDb, object aIdControl, object aIdList, object aIdCollateral, out string aValue)
        {
            // Starts empty, so it stays empty whenever no branch below sets it or a swallowed
            // exception interrupts one.
            aValue = string.Empty;
            // The control row describes how the attribute is stored and shown. GetCollAttribute
            // reads its LISTCODE, CONTROLTYPE, COLUMNNAME, DATATYPE and NAMECZ columns.
            string cmd = @"SELECT * FROM ID_CORPCOLLATTRCONTROL WHERE IDCORPCOLLATTRCONTROL = @ID";
            ParameterCollection p = new ParameterCollection(aDb);
            p.AddLong("ID", aIdControl);

            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, cmd, p);
            DataRow dr = dt.Rows[0];
            // A list value id taken from the mapping wins. It is resolved through the control's
            // LISTCODE, and the collateral row is then not read at all.
            if (aIdList != null && aIdList != DBNull.Value)
            {
                aValue = Lib.GetListItemName(aDb, dr["LISTCODE"].ToString(), aIdList, "CZ");
            }
            else
            {
                // Without a list id, the value is read from the collateral row itself, in the
                // column named by the control's COLUMNNAME.
                cmd = @"SELECT * FROM ID_CORPLIMITCOLLATERAL WHERE IDCORPLIMITCOLLATERAL = @ID";
                p = new ParameterCollection(aDb);
                p.AddLong("ID", aIdCollateral);

                dt = new DataTable();
                aDb.FillDataTable(dt, cmd, p);
                DataRow drC = dt.Rows[0];

                // A CONTROLTYPE not listed here leaves aValue empty without error.
                switch (dr["CONTROLTYPE"].ToString())
                {
                    // The stored flag is shown as Czech yes/no text.
                    case @"CHECKBOX": aValue = isrList.GetYesNoValue(drC[dr["COLUMNNAME"].ToString()].ToString(), "CZ"); break;
                    case @"BIGBOX": aValue = drC[dr["COLUMNNAME"].ToString()].ToString(); break;
                    // Formatting depends on DATATYPE, and the date and string cases match the
                    // class's PROPERTYVALUETYPE constants. Any other data type, or a conversion
                    // exception, leaves the value empty.
                    case @"BOX":
                        try
                        {
                            switch (dr["DATATYPE"].ToString())
                            {
                                case @"NUMBER": aValue = Format.NumberToString(drC[dr["COLUMNNAME"].ToString()]); break;
                                case PROPERTYVALUETYPE_DATE: aValue = Format.DateToStringShort(drC[dr["COLUMNNAME"].ToString()]); break;
                                case PROPERTYVALUETYPE_STRING: aValue = drC[dr["COLUMNNAME"].ToString()].ToString(); break;
                            }
                        }
                        catch (Exception) { }
                        break;
                    case @"SUBJECT":
                        // The column holds a partner id, and the partner is looked up with the
                        // current user's short name and shown through its ToString. Any failure
                        // leaves the value empty.
                        try { aValue = SubjectDirectory.GetPartnerByIdPartner(aDb, Convert.ToInt64(drC[dr["COLUMNNAME"].ToString()]), UserIdentity.Current.ShortName).ToString(); }
                        catch (Exception) { }
                        break;
                    case @"LIST":
                        try
                        {
                            // Some list codes have their own lookups instead of the generic
                            // list-name lookup in the default case.
                            switch (dr["LISTCODE"].ToString())
                            {
                                // Vytahnu z DB list správně
                                case @"BANK": aValue = Lib.GetBankItemCodeCombi(aDb, Convert.ToInt64(drC[dr["COLUMNNAME"].ToString()])); break;
                                case @"CURRENCY": aValue = Currency.GetCurrencyCode(aDb, Convert.ToInt64(drC[dr["COLUMNNAME"].ToString()])); break;
                                case @"COUNTRY": aValue = Country.GetCountryName(aDb, drC[dr["COLUMNNAME"].ToString()].ToString()); break;
                                // Potřebuji příznaky ANO / NE
                                case @"YESNO":
                                case @"YESNO_E": aValue = isrList.GetYesNoValue(drC[dr["COLUMNNAME"].ToString()].ToString(), "CZ"); break;
                                // For these CNT_ codes, the stored number is itself the value, so
                                // it is formatted as a number and not looked up.
                                case @"CNT_5":
                                case @"CNT_10":
                                case @"CNT_20":
                                case @"CNT_20Z":
                                    aValue = Format.NumberToString(drC[dr["COLUMNNAME"].ToString()]);
                                    break;
                                // Any other list code treats the column as a list item id and
                                // returns its Czech name.
                                default: aValue = Lib.GetListItemName(aDb, dr["LISTCODE"].ToString(), Convert.ToInt64(drC[dr["COLUMNNAME"].ToString()]), "CZ"); break;
                            }
                        }
                        catch (Exception) { }
                        break;
                }
            }
            // The label returned is always the control's NAMECZ, whichever branch produced the
            // value.
            return dr["NAMECZ"].ToString();
        }

        /// <summary>
        /// Vrati nazev zajisteni
        /// </summary>
        /// <param name="aDb"></param>
        /// <param name="aIdCollateral"></param>
        /// <returns></returns>
        private static string GetCollateralName(DBLib aDb, long aIdCollateral)
        {
            // Returns the single NAME value that GetResult yields for this collateral id.
            string cmd = @"SELECT NAME FROM ID_CORPLIMITCOLLATERAL WHERE IDCORPLIMITCOLLATERAL = @ID";
            ParameterCollection p = new ParameterCollection(aDb);
            p.AddLong("ID", aIdCollateral);
            return aDb.GetResult(cmd, p);
        }

        /// <summary>
        /// Returns true when at least one product substitution detail with ENTITY 'COLLATERAL' has
        /// the collateral's type as its old attribute. Because COUNT always returns one row, an
        /// unknown collateral gives 0 and so false.
        /// </summary>
        public static bool CanCollateralNewConditions(DBLib aDb, object aIdCollateral)
        {
            ParameterCollection p = new ParameterCollection(aDb);
            string cmd = @"SELECT COUNT(1)
									FROM ID_CORPLIMITCOLLATERAL C
									JOIN ID_PRODUCTSUBSTDETAIL S ON S.IDOLDATTRIBUTE = C.IDCOLLATERALTYPE
									WHERE ENTITY = 'COLLATERAL' AND C.IDCORPLIMITCOLLATERAL = @ID";

            p.AddLong("ID", aIdCollateral);

            return (aDb.GetLongResult(cmd, p) > 0);
        }

        /// <summary>
        /// Uses the same joins and filter as GetCollateralRelToOldConditionLimits, but returns only
        /// whether any row exists. Changing one query without the other makes the check and the
        /// warning text disagree.
        /// </summary>
        public static bool ExistCollateralRelToOldConditionLimits(DBLib aDb, object aIdCollateral)
        {
            ParameterCollection p = new ParameterCollection(aDb);
            string cmd = @"SELECT COUNT(1)
								  FROM ID_CORPLIMITCOLLATERALREL CR
								  JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = CR.IDDOCUMENTITEM
								  JOIN ID_PRODUCTSUBST S ON S.IDPRODUCTOLD = CP.IDPRODUCT
								  WHERE CR.IDCORPLIMITCOLLATERAL = @ID AND S.IDPRODUCTSUBSTTYPE = 1
										AND @NOW BETWEEN CR.VALIDFROM AND CR.VALIDTO 
										AND @NOW BETWEEN S.VALIDFROM AND S.VALIDTO";

            p.AddLong("ID", aIdCollateral);
            // The one @NOW value is used in both validity tests. BETWEEN is inclusive, so a
            // relation or substitution whose VALIDFROM or VALIDTO equals the current time still
            // counts.
            p.AddDateTime("NOW", DateTime.Now);

            return (aDb.GetLongResult(cmd, p) > 0);
        }

        /// <summary>
        /// Finds the names of limits that are currently related to this collateral and whose
        /// product is the old product of a currently valid substitution with IDPRODUCTSUBSTTYPE 1.
        /// GetNewCondReport uses the result as the operation text for SUBSTITUTE_COLLATERAL.
        /// </summary>
        public static string GetCollateralRelToOldConditionLimits(DBLib aDb, object aIdCollateral)
        {
            ParameterCollection p = new ParameterCollection(aDb);
            string cmd = @"SELECT CP.LIMITNAME
								  FROM ID_CORPLIMITCOLLATERALREL CR
								  JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = CR.IDDOCUMENTITEM
								  JOIN ID_PRODUCTSUBST S ON S.IDPRODUCTOLD = CP.IDPRODUCT
								  WHERE CR.IDCORPLIMITCOLLATERAL = @ID AND S.IDPRODUCTSUBSTTYPE = 1
										AND @NOW BETWEEN CR.VALIDFROM AND CR.VALIDTO 
										AND @NOW BETWEEN S.VALIDFROM AND S.VALIDTO";

            p.AddLong("ID", aIdCollateral);
            p.AddDateTime("NOW", DateTime.Now);

            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, cmd, p);

            string rez = "Nahrazení zajištění";
            // With no matching limits, only the base text is returned. With limits "A" and "B",
            // the text becomes the base text, the warning, and then "A, B, ", since each name is
            // followed by ", ".
            if (dt.Rows.Count > 0)
            {
                rez += " POZOR!!! zajištění je napojeno na limity se starými podmínkami: ";
                foreach (DataRow dr in dt.Rows)
                {
                    rez += dr["LIMITNAME"] + ", ";
                }
            }
            return rez;
        }

        /// <summary>
        /// Vrati atribut
        /// </summary>
        /// <param name="aDb"></param>
        /// <param name="aIdAttribute"></param>
        /// <returns></returns>
        private static DataRow GetAttribute(DBLib aDb, long aIdAttribute)
        {
            // Returns the group names under the same aliases as GetAttrGroup, plus the attribute
            // type's Czech name as ATTR, its list group code as LISTCODE and the raw stored VALUE.
            // GetNewCondReport reads all of these.
            string cmd = @"SELECT GT.GROUPNAMECZ NAME, SG.NAME GROUPNAME, AT.NAMECZ ATTR, AT.LISTGROUPCODE LISTCODE, A.VALUE
								  FROM ID_CORPLIMITATTRIBUTE A
								  JOIN ID_LIMATTRIBUTETYPE AT ON AT.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE
								  JOIN ID_LIMATTRGROUPTYPE GT ON GT.IDLIMATTRGROUPTYPE = AT.IDLIMATTRGROUPTYPE
								  JOIN RM_LIST SG ON SG.IDLIST = GT.IDSUPERGROUP
									WHERE A.IDCORPLIMITATTRIBUTE = @ID";
            ParameterCollection p = new ParameterCollection(aDb);
            p.AddLong("ID", aIdAttribute);

            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, cmd, p);
            // An attribute id with no matching row makes Rows[0] throw IndexOutOfRangeException.
            return dt.Rows[0];
        }

        /// <summary>
        /// Preda status SPPI na limity a vymaze zaznamy o dotaznikech (podle Pokynu dle Standardu pro IMIT informace 1.0, kap. 4.3)
        /// </summary>
        /// <param name="aDb"></param>
        /// <param name="aIdDocument"></param>
        public static void TransferSPPIStatusOnLimits(DBLib aDb, long aIdDocument)
        {
            DataTable dt = new DataTable();

            // Selects the C_LIM items of the document, excluding items whose
            // IDDOCUMENTITEMSTATETYPE is 4. The list is read before the transaction starts.
            string cmd = @"SELECT DI.IDDOCUMENTITEM
                                  FROM RM_DOCUMENTITEM DI
                                  JOIN RM_DOCUMENTITEMTYPE DIT ON (DIT.IDDOCUMENTITEMTYPE = DI.IDDOCUMENTITEMTYPE AND DIT.CODE = 'C_LIM')
                                  WHERE DI.IDDOCUMENT = @IDDO AND DI.IDDOCUMENTITEMSTATETYPE <> 4 ";
            ParameterCollection p = new ParameterCollection(aDb);
            p.AddLong("IDDO", aIdDocument);
            aDb.FillDataTable(dt, cmd, p);

            // The method commits or rolls back only when BeginTransaction returned true, that is,
            // when this call opened the transaction. Otherwise finishing it is left to the code
            // that opened it.
            bool lbBeginTran = aDb.BeginTransaction();
            try
            {
                long vIdDocumentItem;
                foreach (DataRow dr in dt.Rows)
                {
                    vIdDocumentItem = Convert.ToInt64(dr["IDDOCUMENTITEM"]);

                    // Moves the current SPPI state to the previous-state column and clears the
                    // current one. NVL keeps the old previous value when the current one is
                    // already null. For example, state 3 with previous 2 becomes previous 3 with
                    // state null, and a second run leaves previous at 3.
                    cmd = @"UPDATE ID_CORPLIMITPROPERTY 
                                   SET IDSPPISTATEPREV = NVL(IDSPPISTATE, IDSPPISTATEPREV), IDSPPISTATE = NULL 
						           WHERE IDDOCUMENTITEM = @IDDI";
                    p = new ParameterCollection(aDb);
                    p.AddLong("IDDI", vIdDocumentItem);
                    aDb.ExecuteNonQuery(cmd, p);

                    // Same shift for the sublimits of the item, but only for rows whose validity
                    // period contains the current time.
                    cmd = @"UPDATE ID_CORPSUBLIMIT 
                                SET IDSPPISTATEPREV = NVL(IDSPPISTATE, IDSPPISTATEPREV), IDSPPISTATE = NULL 
						        WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                    p = new ParameterCollection(aDb);
                    p.AddLong("IDDI", vIdDocumentItem);
                    p.AddDateTime("NOW", DateTime.Now);
                    aDb.ExecuteNonQuery(cmd, p);

                    // Deletes all questionnaire answers stored for the item, so they are removed
                    // together with the cleared state in the same transaction.
                    cmd = @"DELETE FROM ID_SPPIANSWER 
                                  WHERE IDDOCUMENTITEM = @IDDI";
                    p = new ParameterCollection(aDb);
                    p.AddLong("IDDI", vIdDocumentItem);
                    aDb.ExecuteNonQuery(cmd, p);
                }
               
                if (lbBeginTran)
                {
                    aDb.CommitTransaction();
                }

            }
            catch (Exception ee)
            {
                // On any failure, every change made for the document is undone before the
                // exception is rethrown to the caller.
                if (lbBeginTran)
                {
                    aDb.RollbackTransaction();
                }
                throw ee;
            }
        }
    }
}
