/*
 * Static query helpers on the partial isrLimit class that read the collaterals linked to a limit
 * document item or a sublimit through ID_CORPLIMITCOLLATERALREL, mostly keeping only rows whose
 * VALIDFROM–VALIDTO window contains the current time. Nearly every method follows one pattern:
 * build the SQL text, bind parameters with ParameterCollection, fill a fresh DataTable through
 * DBLib.FillDataTable, then return the table or a joined string. GetLimitCollateralsShifts merges
 * shift records into the current collateral list in a fixed order: collateral-level relation
 * shifts, then relation-level shifts, then attribute values from ID_SHIFTPROPERTY.
 * GetLimitCollateralsShifts2 returns the same three kinds of shift data unmerged. The methods
 * share no state, and each parameter set reads DateTime.Now on its own.
 */
using System;
using System.Collections.Generic;

using cz.belletix.db;



using System.Data;


namespace cz.belletix.ISRCorporateBase {
    #region isrLimit
    public partial class isrLimit : isrDocumentItem
    {
        #region Static helpers

        /// <summary>
        /// Returns every column of each collateral linked to the document item, plus the type code,
        /// Czech and English type names and KZTYPENAME. The inner join on RM_LIST drops collaterals
        /// whose type id has no list row. The left join on ID_KZTYPECODE keeps collaterals without
        /// a matching KZ code, with KZTYPENAME null. Rows are ordered by the collateral's
        /// VALIDFROM, and GetLimitCollateralsShifts uses this table as its starting list.
        /// </summary>
        public static DataTable GetLimitCollateralsTbl(DBLib aDb, long aIdDocumentItem)
        {
            string lSqlScript = @"SELECT DISTINCT COL.NAME COLLATERALNAME, COL.*, CT.CODE COLLTYPECODE, KT.KZTYPENAME, CT.NAME TYPENAMECZ, CT.NAMEENG TYPENAMEENG
								FROM ID_CORPLIMITCOLLATERAL COL 
								JOIN ID_CORPLIMITCOLLATERALREL REL ON (REL.IDCORPLIMITCOLLATERAL = COL.IDCORPLIMITCOLLATERAL) 
								JOIN RM_LIST CT ON CT.IDLIST = COL.IDCOLLATERALTYPE
								LEFT JOIN ID_KZTYPECODE KT ON KT.KZTYPECODE = COL.KZTYPKOD
								WHERE REL.IDDOCUMENTITEM = @IDDI 
								AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO 
								AND @NOW BETWEEN COL.VALIDFROM AND COL.VALIDTO ORDER BY COL.VALIDFROM";
            ParameterCollection lpcSqlParams = new ParameterCollection(aDb);
            lpcSqlParams.AddLong("IDDI", aIdDocumentItem);
            // NOW comes from the application clock at call time, so "currently valid" follows this
            // machine's time, not the database server's.
            lpcSqlParams.AddDateTime("NOW", DateTime.Now);
            DataTable lTbl = new DataTable();
            aDb.FillDataTable(lTbl, lSqlScript, lpcSqlParams);
            return lTbl;
        }

        /// <summary>
        /// Starts from GetLimitCollateralsTbl, then applies shift records of the given shift type
        /// to that table in place. Returns true if any shift relation or shift property row was
        /// found. aCollaterals is always assigned, even when nothing changed.
        /// </summary>
        public static bool GetLimitCollateralsShifts(DBLib aDb, long aIdDocumentItem, long aIdShiftType, out DataTable aCollaterals)
        {
            // Set to true by any of the three shift queries that returns at least one row.
            bool lHasChanges = false;
            // najit vsechny collaterals
            aCollaterals = GetLimitCollateralsTbl(aDb, aIdDocumentItem);

            // pridat pripadne nove collaterals
            string lSqlScript = @"SELECT DISTINCT C.NAME COLLATERALNAME, C.*, R.IDSHIFTRELTYPE 
									FROM ID_CORPLIMITCOLLATERAL C 
									JOIN RM_LIST COLT ON (COLT.IDLIST = C.IDCOLLATERALTYPE) 
									JOIN ID_CORPLIMITCOLLATERALREL REL ON (REL.IDCORPLIMITCOLLATERAL = C.IDCORPLIMITCOLLATERAL) 
									JOIN ID_SHIFTRELATION R ON (R.ID0 = C.IDCORPLIMITCOLLATERAL) 
									WHERE REL.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO 
									AND R.TABLENAME = 'ID_CORPLIMITCOLLATERAL' AND R.IDSHIFTTYPE = @ST AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";
            DataTable lTbl = new DataTable();
            ParameterCollection lpcSqlParams = new ParameterCollection(aDb);
            lpcSqlParams.AddLong("IDDI", aIdDocumentItem);
            lpcSqlParams.AddLong("ST", aIdShiftType);
            lpcSqlParams.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(lTbl, lSqlScript, lpcSqlParams);
            if (lTbl.Rows.Count > 0) {
                lHasChanges = true;
                foreach (DataRow lShiftedRow in lTbl.Rows) {
                    // A shift marked SHIFTRELTYPE_ADDED removes the collateral from the list. Any
                    // other relation type copies the shifted collateral in as a new row. The list
                    // therefore holds the collaterals as they stood without the shifted additions
                    // and with the shifted removals restored.
                    if (Convert.ToInt64(lShiftedRow["IDSHIFTRELTYPE"]) == isrLimit.SHIFTRELTYPE_ADDED) {
                        // odebrat sekci z originalu
                        DataRow[] lRows = aCollaterals.Select("IDCORPLIMITCOLLATERAL = " + lShiftedRow["IDCORPLIMITCOLLATERAL"].ToString());
                        // Only the first row with that id is removed; if none is present, the
                        // shift is ignored.
                        if (lRows.Length > 0)
                            aCollaterals.Rows.Remove(lRows[0]);
                    }
                    else {
                        // The new row takes a value only for columns that exist in both tables.
                        // COLLTYPECODE, KZTYPENAME, TYPENAMECZ and TYPENAMEENG are not selected by
                        // the shift query, so they stay DBNull in rows added here.
                        DataRow lNewRow = aCollaterals.NewRow();
                        // The loop runs over the target columns, so the extra IDSHIFTRELTYPE
                        // column from the shift query is never copied.
                        foreach (DataColumn lColumn in aCollaterals.Columns) {
                            if (lTbl.Columns.Contains(lColumn.ColumnName))
                                lNewRow[lColumn.ColumnName] = lShiftedRow[lColumn.ColumnName];
                        }
                        // Rows are appended, so restored collaterals follow the VALIDFROM-ordered
                        // rows from the first query.
                        aCollaterals.Rows.Add(lNewRow);
                    }
                }
            }

            // pridat pripadne nove collrels
            lSqlScript = @"SELECT DISTINCT C.NAME COLLATERALNAME, C.*, R.IDSHIFTRELTYPE 
							FROM ID_CORPLIMITCOLLATERAL C 
							JOIN RM_LIST COLT ON (COLT.IDLIST = C.IDCOLLATERALTYPE) 
							JOIN ID_CORPLIMITCOLLATERALREL REL ON (REL.IDCORPLIMITCOLLATERAL = C.IDCORPLIMITCOLLATERAL) 
							JOIN ID_SHIFTRELATION R ON (R.ID0 = REL.IDCORPLIMITCOLLATERALREL) 
							WHERE REL.IDDOCUMENTITEM = @IDDI 
							AND R.TABLENAME = 'ID_CORPLIMITCOLLATERALREL' AND R.IDSHIFTTYPE = @ST AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";
            // This second query keys the shift relation on the relation row id rather than the
            // collateral id. It does not require the relation row to be valid now, so relation
            // rows that have expired can still be matched. Neither shift query checks the
            // collateral's own validity window.
            lTbl = new DataTable();
            lpcSqlParams = new ParameterCollection(aDb);
            lpcSqlParams.AddLong("IDDI", aIdDocumentItem);
            lpcSqlParams.AddLong("ST", aIdShiftType);
            lpcSqlParams.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(lTbl, lSqlScript, lpcSqlParams);
            if (lTbl.Rows.Count > 0) {
                lHasChanges = true;
                foreach (DataRow lShiftedRow in lTbl.Rows) {
                    // This step runs after the first merge, so an ADDED relation shift can also
                    // remove a row that the collateral-level step appended.
                    if (Convert.ToInt64(lShiftedRow["IDSHIFTRELTYPE"]) == isrLimit.SHIFTRELTYPE_ADDED) {
                        // odebrat sekci z originalu
                        DataRow[] lRows = aCollaterals.Select("IDCORPLIMITCOLLATERAL = " + lShiftedRow["IDCORPLIMITCOLLATERAL"].ToString());
                        if (lRows.Length > 0)
                            aCollaterals.Rows.Remove(lRows[0]);
                    }
                    else {
                        DataRow lNewRow = aCollaterals.NewRow();
                        foreach (DataColumn lColumn in aCollaterals.Columns) {
                            if (lTbl.Columns.Contains(lColumn.ColumnName))
                                lNewRow[lColumn.ColumnName] = lShiftedRow[lColumn.ColumnName];
                        }
                        aCollaterals.Rows.Add(lNewRow);
                    }
                }
            }

            // provest updaty atributu
            lSqlScript = @"SELECT * FROM ID_SHIFTPROPERTY WHERE TABLENAME = 'ID_CORPLIMITCOLLATERAL' AND @NOW BETWEEN VALIDFROM AND VALIDTO AND ID0 = @IDCOL AND IDSHIFTTYPE = @ST";
            // Runs after both merges, so restored rows get their attribute values too. One query
            // is issued per row, so the cost grows with the number of collaterals.
            foreach (DataRow lCollRow in aCollaterals.Rows) {
                DataTable lAttributesTbl = new DataTable();
                lpcSqlParams = new ParameterCollection(aDb);
                // The row value is passed as an object straight to AddLong.
                lpcSqlParams.AddLong("IDCOL", lCollRow["IDCORPLIMITCOLLATERAL"]);
                lpcSqlParams.AddLong("ST", aIdShiftType);
                lpcSqlParams.AddDateTime("NOW", DateTime.Now);
                aDb.FillDataTable(lAttributesTbl, lSqlScript, lpcSqlParams);
                if (lAttributesTbl.Rows.Count > 0) {
                    lHasChanges = true;
                    foreach (DataRow lAttrRow in lAttributesTbl.Rows) {
                        // The first non-null original value wins, checked in the order
                        // ORIGINALBVALUE, ORIGINALSVALUE, ORIGINALNVALUE, ORIGINALDVALUE. If all
                        // four are null, the column is set to DBNull. COLUMNNAME must name a
                        // column of aCollaterals, or the DataRow indexer throws ArgumentException.
                        // The value must also convert to that column's type.
                        if (lAttrRow["ORIGINALBVALUE"] != DBNull.Value)
                            lCollRow[lAttrRow["COLUMNNAME"].ToString()] = lAttrRow["ORIGINALBVALUE"];
                        else if (lAttrRow["ORIGINALSVALUE"] != DBNull.Value)
                            lCollRow[lAttrRow["COLUMNNAME"].ToString()] = lAttrRow["ORIGINALSVALUE"];
                        else if (lAttrRow["ORIGINALNVALUE"] != DBNull.Value)
                            lCollRow[lAttrRow["COLUMNNAME"].ToString()] = lAttrRow["ORIGINALNVALUE"];
                        else if (lAttrRow["ORIGINALDVALUE"] != DBNull.Value)
                            lCollRow[lAttrRow["COLUMNNAME"].ToString()] = lAttrRow["ORIGINALDVALUE"];
                        else
                            lCollRow[lAttrRow["COLUMNNAME"].ToString()] = DBNull.Value;
                    }
                }
            }
            return lHasChanges;
        }


        /// <summary>
        /// Runs the same three kinds of shift lookup as GetLimitCollateralsShifts but returns them
        /// as separate tables, so the caller does the merging. All three out tables are always
        /// assigned. The result is true when any of them has rows.
        /// </summary>
        public static bool GetLimitCollateralsShifts2(DBLib aDb, long aIdDocumentItem, long aIdShiftType, out DataTable aCollateralsShifts, out DataTable aCollateralsRelShifts, out DataTable aCollateralsAttrShifts)
        {
            bool lHasChanges = false;

            // tabulka akceptovanych hodnot zajisteni
            string lSqlScript = @"SELECT DISTINCT C.NAME COLLATERALNAME, C.*, R.IDSHIFTRELTYPE 
									FROM ID_CORPLIMITCOLLATERAL C 
									JOIN RM_LIST COLT ON (COLT.IDLIST = C.IDCOLLATERALTYPE) 
									JOIN ID_CORPLIMITCOLLATERALREL REL ON (REL.IDCORPLIMITCOLLATERAL = C.IDCORPLIMITCOLLATERAL) 
									JOIN ID_SHIFTRELATION R ON (R.ID0 = C.IDCORPLIMITCOLLATERAL) 
									WHERE REL.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO 
									AND R.TABLENAME = 'ID_CORPLIMITCOLLATERAL' AND R.IDSHIFTTYPE = @ST AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";
            // This query matches GetLimitCollateralsShifts' collateral-level shift query, with
            // IDSHIFTRELTYPE in each row.
            aCollateralsShifts = new DataTable();
            ParameterCollection lpcSqlParams = new ParameterCollection(aDb);
            lpcSqlParams.AddLong("IDDI", aIdDocumentItem);
            lpcSqlParams.AddLong("ST", aIdShiftType);
            lpcSqlParams.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(aCollateralsShifts, lSqlScript, lpcSqlParams);
            if (aCollateralsShifts.Rows.Count > 0)
                lHasChanges = true;

            // tabulka akceptovanych hodnot vazeb zajisteni
            lSqlScript = @"SELECT DISTINCT C.NAME COLLATERALNAME, C.*, R.IDSHIFTRELTYPE 
							FROM ID_CORPLIMITCOLLATERAL C 
							JOIN RM_LIST COLT ON (COLT.IDLIST = C.IDCOLLATERALTYPE) 
							JOIN ID_CORPLIMITCOLLATERALREL REL ON (REL.IDCORPLIMITCOLLATERAL = C.IDCORPLIMITCOLLATERAL) 
							JOIN ID_SHIFTRELATION R ON (R.ID0 = REL.IDCORPLIMITCOLLATERALREL) 
							WHERE REL.IDDOCUMENTITEM = @IDDI 
							AND R.TABLENAME = 'ID_CORPLIMITCOLLATERALREL' AND R.IDSHIFTTYPE = @ST AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";
            // As in the merging method, this query does not check the relation row's validity, so
            // shifts on expired relations are included.
            aCollateralsRelShifts = new DataTable();
            lpcSqlParams = new ParameterCollection(aDb);
            lpcSqlParams.AddLong("IDDI", aIdDocumentItem);
            lpcSqlParams.AddLong("ST", aIdShiftType);
            lpcSqlParams.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(aCollateralsRelShifts, lSqlScript, lpcSqlParams);
            if (aCollateralsRelShifts.Rows.Count > 0)
                lHasChanges = true;

            // tabulka akceptovanych hodnot atributu zajisteni
            lSqlScript = @"SELECT SH.* FROM ID_SHIFTPROPERTY SH JOIN ID_CORPLIMITCOLLATERAL C ON (SH.ID0 = C.IDCORPLIMITCOLLATERAL) JOIN ID_CORPLIMITCOLLATERALREL REL ON (REL.IDCORPLIMITCOLLATERAL = C.IDCORPLIMITCOLLATERAL) WHERE REL.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO AND SH.TABLENAME = 'ID_CORPLIMITCOLLATERAL' AND @NOW BETWEEN SH.VALIDFROM AND SH.VALIDTO AND SH.IDSHIFTTYPE = @ST";
            // Fetches attribute shifts for all of the item's collaterals in one query, rather than
            // one query per row. The join requires the relation to be valid now, so collaterals
            // reached only through an expired relation get no attribute rows here. In
            // GetLimitCollateralsShifts, such rows would still be looked up.
            aCollateralsAttrShifts = new DataTable();
            lpcSqlParams = new ParameterCollection(aDb);
            lpcSqlParams.AddLong("IDDI", aIdDocumentItem);
            lpcSqlParams.AddLong("ST", aIdShiftType);
            lpcSqlParams.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(aCollateralsAttrShifts, lSqlScript, lpcSqlParams);
            if (aCollateralsAttrShifts.Rows.Count > 0)
                lHasChanges = true;

            return lHasChanges;
        }

        /// <summary>
        /// Returns one display row per currently linked collateral, ordered by id. It holds the
        /// type name in the chosen language, a constant 0 VALUE column, the listed collateral
        /// fields and PNAME from RM_Partner_pkg.GetDisplayName. The left outer join keeps
        /// collaterals whose type is missing from RM_LIST, with TYPE null.
        /// </summary>
        public static DataTable GetLimitCollaterals(DBLib aDb, long aIdDocumentItem, string aLanguage)
        {
            // Only "CZ" selects NAME; any other value, including null, selects NAMEENG. Only one
            // of these two fixed column names is spliced into the SQL, never aLanguage itself.
            string lSqlScript = @"SELECT DISTINCT COL.IDCORPLIMITCOLLATERAL, COLT." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" TYPE, 0 VALUE, COL.KZTYPKOD,
									COL.IDZAJISTENI, COL.DISCOUNT, COL.IDRATINGDISCOUNT, COL.HRLMENA_KOD, COL.NCV, RM_Partner_pkg.GetDisplayName(COL.SUBJECT1, 'N') PNAME
								  FROM ID_CORPLIMITCOLLATERAL COL
								  JOIN ID_CORPLIMITCOLLATERALREL REL ON (REL.IDCORPLIMITCOLLATERAL = COL.IDCORPLIMITCOLLATERAL)
								  LEFT OUTER JOIN RM_LIST COLT ON (COLT.IDLIST = COL.IDCOLLATERALTYPE)
								  WHERE REL.IDDOCUMENTITEM = @IDDI
								  AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO
								  AND @NOW BETWEEN COL.VALIDFROM AND COL.VALIDTO ORDER BY COL.IDCORPLIMITCOLLATERAL";
            ParameterCollection lpcSqlParams = new ParameterCollection(aDb);
            lpcSqlParams.AddLong("IDDI", aIdDocumentItem);
            lpcSqlParams.AddDateTime("NOW", DateTime.Now);
            DataTable lTbl = new DataTable();
            aDb.FillDataTable(lTbl, lSqlScript, lpcSqlParams);
            return lTbl;
        }

        /// <summary>
        /// Like GetLimitCollaterals, but with only id, TYPE and VALUE columns. Because of the inner
        /// join on ID_CORPSUBLIMIT, it keeps only relations that point to a sublimit valid now.
        /// Relations without a sublimit are dropped.
        /// </summary>
        public static DataTable GetFrameLimitCollaterals(DBLib aDb, long aIdDocumentItem, string aLanguage)
        {
            string lSqlScript = @"SELECT DISTINCT COL.IDCORPLIMITCOLLATERAL, COLT." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" TYPE, 0 VALUE
								  FROM ID_CORPLIMITCOLLATERAL COL
								  JOIN ID_CORPLIMITCOLLATERALREL REL ON (REL.IDCORPLIMITCOLLATERAL = COL.IDCORPLIMITCOLLATERAL)
								  JOIN ID_CORPSUBLIMIT SL ON SL.IDCORPSUBLIMIT = REL.IDCORPSUBLIMIT
								  LEFT OUTER JOIN RM_LIST COLT ON (COLT.IDLIST = COL.IDCOLLATERALTYPE)
								  WHERE REL.IDDOCUMENTITEM = @IDDI
								  AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO
								  AND @NOW BETWEEN SL.VALIDFROM AND SL.VALIDTO
								  AND @NOW BETWEEN COL.VALIDFROM AND COL.VALIDTO ORDER BY COL.IDCORPLIMITCOLLATERAL";
            ParameterCollection lpcSqlParams = new ParameterCollection(aDb);
            lpcSqlParams.AddLong("IDDI", aIdDocumentItem);
            lpcSqlParams.AddDateTime("NOW", DateTime.Now);
            DataTable lTbl = new DataTable();
            aDb.FillDataTable(lTbl, lSqlScript, lpcSqlParams);
            return lTbl;
        }

        /// <summary>
        /// Same columns as GetFrameLimitCollaterals but filtered by a sublimit id rather than a
        /// document item id.
        /// </summary>
        public static DataTable GetSubLimitCollaterals(DBLib aDb, long aIdSublimit, string aLanguage)
        {
            string lSqlScript = @"SELECT DISTINCT COL.IDCORPLIMITCOLLATERAL, COLT." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" TYPE, 0 VALUE
								  FROM ID_CORPLIMITCOLLATERAL COL
								  JOIN ID_CORPLIMITCOLLATERALREL REL ON (REL.IDCORPLIMITCOLLATERAL = COL.IDCORPLIMITCOLLATERAL)
								  JOIN ID_CORPSUBLIMIT SL ON SL.IDCORPSUBLIMIT = REL.IDCORPSUBLIMIT
								  LEFT OUTER JOIN RM_LIST COLT ON (COLT.IDLIST = COL.IDCOLLATERALTYPE)
								  WHERE SL.IDCORPSUBLIMIT = @ID
								  AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO
								  AND @NOW BETWEEN SL.VALIDFROM AND SL.VALIDTO
								  AND @NOW BETWEEN COL.VALIDFROM AND COL.VALIDTO ORDER BY COL.IDCORPLIMITCOLLATERAL";
            ParameterCollection lpcSqlParams = new ParameterCollection(aDb);
            lpcSqlParams.AddLong("ID", aIdSublimit);
            lpcSqlParams.AddDateTime("NOW", DateTime.Now);
            DataTable lTbl = new DataTable();
            aDb.FillDataTable(lTbl, lSqlScript, lpcSqlParams);
            return lTbl;
        }

        /// <summary>
        /// Builds NAME as the collateral name followed by a partner suffix chosen by DECODE on
        /// IDPARTNERTYPE. Null gives no suffix: Oracle treats the null as empty in ||, leaving just
        /// the name. Types 1 and 3 give name and IČ. Type 4 chooses the same way by IDPARTNERTYPE2.
        /// Any other value gives surname, first name and RČ. Example: type 4 with IDPARTNERTYPE2 3
        /// yields "COLNAME PartnerName (IČ:…)".
        /// </summary>
        public static DataTable GetLimitCollateralsForAttrGroup(DBLib aDb, long aIdLimitDocItem)
        {
            string lSqlScript = @"SELECT DISTINCT COL.IDCORPLIMITCOLLATERAL, 
														COL.NAME || DECODE(P.IDPARTNERTYPE, 
																				NULL, NULL, 
																				1, ' ' || P.NAME || ' (IČ:' || P.IDENTNUMBER || ')', 
																				3, ' ' || P.NAME || ' (IČ:' || P.IDENTNUMBER || ')', 
																				4, ' ' || DECODE(P.IDPARTNERTYPE2, 1, P.NAME || ' (IČ:' || P.IDENTNUMBER || ')', 3, P.NAME || ' (IČ:' || P.IDENTNUMBER || ')', P.SURNAME || ' ' || P.FIRSTNAME1 || ' (RČ:' || P.IDENTIFICATIONNUMBER || ')'), 
																				' ' || P.SURNAME || ' ' || P.FIRSTNAME1 || ' (RČ:' || P.IDENTIFICATIONNUMBER || ')') AS NAME 
								FROM ID_CORPLIMITCOLLATERAL COL 
								JOIN ID_CORPLIMITCOLLATERALREL REL ON (REL.IDCORPLIMITCOLLATERAL = COL.IDCORPLIMITCOLLATERAL) 
								LEFT OUTER JOIN RM_PARTNER P ON (P.IDPARTNER = COL.SUBJECT1) 
								WHERE REL.IDDOCUMENTITEM = @ID 
								AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO 
								AND @NOW BETWEEN COL.VALIDFROM AND COL.VALIDTO ORDER BY COL.IDCORPLIMITCOLLATERAL";
            ParameterCollection lpcSqlParams = new ParameterCollection(aDb);
            lpcSqlParams.AddLong("ID", aIdLimitDocItem);
            lpcSqlParams.AddDateTime("NOW", DateTime.Now);
            DataTable lTbl = new DataTable();
            aDb.FillDataTable(lTbl, lSqlScript, lpcSqlParams);
            return lTbl;
        }

        /// <summary>
        /// Returns the current collateral names of the document item joined with ", ", ordered by
        /// collateral id. No linked collaterals yields an empty string.
        /// </summary>
        public static string GetLimitCollateralsAsString(DBLib aDb, long aIdLimitDocItem)
        {
            string lSqlScript = @"SELECT DISTINCT COL.IDCORPLIMITCOLLATERAL, COL.NAME 
								FROM ID_CORPLIMITCOLLATERAL COL 
								JOIN ID_CORPLIMITCOLLATERALREL REL ON (REL.IDCORPLIMITCOLLATERAL = COL.IDCORPLIMITCOLLATERAL) 
								LEFT OUTER JOIN RM_PARTNER P ON (P.IDPARTNER = COL.SUBJECT1) 
								WHERE REL.IDDOCUMENTITEM = @ID 
								AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO 
								AND @NOW BETWEEN COL.VALIDFROM AND COL.VALIDTO ORDER BY COL.IDCORPLIMITCOLLATERAL";
            ParameterCollection lpcSqlParams = new ParameterCollection(aDb);
            lpcSqlParams.AddLong("ID", aIdLimitDocItem);
            lpcSqlParams.AddDateTime("NOW", DateTime.Now);
            DataTable lTbl = new DataTable();
            aDb.FillDataTable(lTbl, lSqlScript, lpcSqlParams);
            List<string> lStrings = new List<string>();
            foreach (DataRow lRow in lTbl.Rows)
                lStrings.Add(lRow["NAME"].ToString());
            return string.Join(", ", lStrings.ToArray());
        }

        /// <summary>
        /// Takes the document's collaterals and adds a string IDLIMITSCOND column. For each
        /// collateral it holds every related document item id, each followed by a comma. Example:
        /// relations to items 11 and 12 give "11,12,". A collateral with no relations gets "".
        /// </summary>
        public static DataTable GetLimitCollateralsForOtherInfo(DBLib aDb, long aIdDocument)
        {
            DataTable lColsTbl = isrCollateralSheetNew.GetDocumentCollaterals(aDb, aIdDocument);
            lColsTbl.Columns.Add("IDLIMITSCOND");
            DataTable lRelsTbl = isrLimit.GetDocumentCollLimitRels(aDb, aIdDocument);
            DataRow[] lCollRels;
            string lIdDocItems;
            foreach (DataRow lColRow in lColsTbl.Rows) {
                // The relation table is loaded once and filtered in memory per collateral, not
                // queried per row.
                lCollRels = lRelsTbl.Select("IDCORPLIMITCOLLATERAL = " + lColRow["IDCORPLIMITCOLLATERAL"].ToString());
                lIdDocItems = "";
                foreach (DataRow lColRel in lCollRels)
                    lIdDocItems += lColRel["IDDOCUMENTITEM"].ToString() + ",";
                lColRow["IDLIMITSCOND"] = lIdDocItems;
            }
            return lColsTbl;
        }

        /// <summary>
        /// Returns a ", "-separated list with one entry per current relation of the sublimit,
        /// ordered by collateral VALIDFROM. For type code C_TC_COL23 the entry is the collateral's
        /// own NAME. For all other types it is the type name in the chosen language. There is no
        /// DISTINCT, so a collateral linked twice appears twice.
        /// </summary>
        public static string GetSublimitCollaterals(DBLib aDb, long aIdCorpSublimit, string aLanguage)
        {
            string lSqlScript = @"SELECT DECODE(COLT.CODE, 'C_TC_COL23', COL.NAME, COLT." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + ") NAME FROM ID_CORPLIMITCOLLATERAL COL JOIN ID_CORPLIMITCOLLATERALREL REL ON (REL.IDCORPLIMITCOLLATERAL = COL.IDCORPLIMITCOLLATERAL) JOIN RM_LIST COLT ON (COLT.IDLIST = COL.IDCOLLATERALTYPE) WHERE REL.IDCORPSUBLIMIT = @IDSLIM AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO AND @NOW BETWEEN COL.VALIDFROM AND COL.VALIDTO ORDER BY COL.VALIDFROM";
            ParameterCollection lpcSqlParams = new ParameterCollection(aDb);
            lpcSqlParams.AddLong("IDSLIM", aIdCorpSublimit);
            lpcSqlParams.AddDateTime("NOW", DateTime.Now);
            DataTable lTbl = new DataTable();
            aDb.FillDataTable(lTbl, lSqlScript, lpcSqlParams);
            string lCollateralsString = string.Empty;

            foreach (DataRow lRow in lTbl.Rows) {
                // The separator goes in only before the second and later names, so types A and B
                // give "A, B" with no trailing comma.
                if (lCollateralsString.Length > 0)
                    lCollateralsString += ", ";
                lCollateralsString += lRow["NAME"].ToString();
            }

            return lCollateralsString;
        }

        /// <summary>
        /// Returns all columns of each collateral currently linked to the sublimit, plus
        /// COLLATERALNAME. The inner join on RM_LIST drops collaterals whose type has no list row.
        /// </summary>
        public static DataTable GetSublimitCollateralsTbl(DBLib aDb, long aIdCorpSublimit, string aLanguage)
        {
            string lSqlScript = @"SELECT DISTINCT COL.NAME COLLATERALNAME, COL.* FROM ID_CORPLIMITCOLLATERAL COL JOIN ID_CORPLIMITCOLLATERALREL REL ON (REL.IDCORPLIMITCOLLATERAL = COL.IDCORPLIMITCOLLATERAL) JOIN RM_LIST COLT ON (COLT.IDLIST = COL.IDCOLLATERALTYPE) WHERE REL.IDCORPSUBLIMIT = @IDSLIM AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO AND @NOW BETWEEN COL.VALIDFROM AND COL.VALIDTO ORDER BY COL.VALIDFROM";
            ParameterCollection lpcSqlParams = new ParameterCollection(aDb);
            lpcSqlParams.AddLong("IDSLIM", aIdCorpSublimit);
            lpcSqlParams.AddDateTime("NOW", DateTime.Now);
            DataTable lTbl = new DataTable();
            aDb.FillDataTable(lTbl, lSqlScript, lpcSqlParams);
            return lTbl;
        }

        /// <summary>
        /// Loads the currently valid attribute control definitions for one collateral type, ordered
        /// by ORDERNUM. The id is passed as an object to AddLong.
        /// </summary>
        public static DataTable GetCollateralTypeControl(DBLib aDb, object aIdCollateralType)
        {
            string lSqlScript = @"SELECT * FROM ID_CORPCOLLATTRCONTROL WHERE IDCOLLATERALTYPE = @IDCT AND @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY ORDERNUM";
            ParameterCollection lpcSqlParams = new ParameterCollection(aDb);
            lpcSqlParams.AddLong("IDCT", aIdCollateralType);
            lpcSqlParams.AddDateTime("NOW", DateTime.Now);
            DataTable lTbl = new DataTable();
            aDb.FillDataTable(lTbl, lSqlScript, lpcSqlParams);
            return lTbl;
        }

        /// <summary>
        /// Returns the currently valid attribute conditions for a collateral type. Each row gives
        /// the column name and data type of the control in IDCOLLATTRCONTROL1, plus the second
        /// control's id and VALUEVISIBLE. Both the condition and its first control must be valid
        /// now.
        /// </summary>
        public static DataTable GetCollateralTypeControlConds(DBLib aDb, object aIdCollateralType)
        {
            string lSqlScript = @"SELECT CN.COLUMNNAME, CN.DATATYPE, C.IDCOLLATTRCONTROL1, C.IDCOLLATTRCONTROL2, C.VALUEVISIBLE FROM ID_COLLATTRIBUTECOND C JOIN ID_CORPCOLLATTRCONTROL CN ON (CN.IDCORPCOLLATTRCONTROL = C.IDCOLLATTRCONTROL1) WHERE CN.IDCOLLATERALTYPE = @IDCT AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO AND @NOW BETWEEN CN.VALIDFROM AND CN.VALIDTO";
            ParameterCollection lpcSqlParams = new ParameterCollection(aDb);
            lpcSqlParams.AddLong("IDCT", aIdCollateralType);
            lpcSqlParams.AddDateTime("NOW", DateTime.Now);
            DataTable lTbl = new DataTable();
            aDb.FillDataTable(lTbl, lSqlScript, lpcSqlParams);
            return lTbl;
        }

        #endregion

    }
    #endregion
}
