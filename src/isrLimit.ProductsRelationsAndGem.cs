/*
 * Manages a limit document's collateral records and answers queries about limit products, related
 * limits and GEM flags, all through the DBLib connection passed in. Saving or removing a
 * collateral writes to ID_CORPLIMITCOLLATERAL and its attribute rows. When the document's folder
 * is past the first approval procedure, or is not first in business, it also records shift rows:
 * relation shifts for an added or removed collateral and property shifts for edited columns.
 * SetPropertyShift keeps the value from before the first edit and drops the shift once a value
 * returns to it. DeleteLimitWithRelations is the only method that opens its own transaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using cz.belletix.db;
using Frame = cz.belletix.isor.Frame;

namespace cz.belletix.ISRCorporateBase
{
    public partial class isrLimit : isrDocumentItem
    {
        /// <summary>Smaze zajisteni ve vybranem dokumentu </summary>
        public static void RemoveCollateral(DBLib aDb, DBLib aWfDb, long aIdCollateral, long aIdDocument, string aUser)
        {
            //smazu zajisteni a atributy
            string lSql = @"UPDATE ID_CORPLIMITCOLLATERAL SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
								  WHERE IDCORPLIMITCOLLATERAL = @IDCOLL ";
            // The collateral is closed rather than deleted: VALIDTO is set one second before now,
            // so later "@NOW BETWEEN VALIDFROM AND VALIDTO" filters stop returning it. BEFORSEC
            // and NOW come from two separate DateTime.Now calls.
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("IDCOLL", aIdCollateral);
            lPars.AddString("U", aUser);
            lPars.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
            lPars.AddDateTime("NOW", DateTime.Now);

            aDb.ExecuteNonQuery(lSql, lPars);

            // Closes the attribute groups that hold an attribute pointing at this collateral
            // through IDLIST in the COLLATERAL list group. Only attributes and groups valid at
            // @NOW are matched, and the attribute rows themselves stay open.
            lSql = @"UPDATE ID_CORPLIMITATTRGROUP SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
						   WHERE IDCORPLIMITATTRGROUP IN 
									(SELECT A.IDCORPLIMITATTRGROUP FROM ID_CORPLIMITATTRIBUTE A JOIN ID_LIMATTRIBUTETYPE AT ON (AT.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE) 
									 WHERE A.IDLIST = @IDCOLL AND AT.LISTGROUPCODE = 'COLLATERAL' AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO) 
								 AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            // A fresh parameter collection is built with new timestamps and the same names, so the
            // second statement gets its own "now".
            lPars = new ParameterCollection(aDb);
            lPars.AddLong("IDCOLL", aIdCollateral);
            lPars.AddString("U", aUser);
            lPars.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
            lPars.AddDateTime("NOW", DateTime.Now);

            aDb.ExecuteNonQuery(lSql, lPars);

            //pokud je proces busines neboz workflow tak si udelam zaznam ze jsem to smazal
            long lIdFolder = isrFolder.GetIdFolderOfDocument(aDb, aIdDocument);
            // Both flags negate folder helper results. Removal shifts are recorded only when at
            // least one is true; otherwise only the closing updates above and the limit change
            // mark at the end take effect.
            bool lIsBusiness = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, lIdFolder);
            bool lIsApproval = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, lIdFolder);

            if (lIsBusiness || lIsApproval)
            {
                //smazu uz existujici shift pakliize se jedna o novy zaznam
                DataTable lTmShift = GetShiftRelations(aDb, "ID_CORPLIMITCOLLATERAL", aIdCollateral);
                DataRow[] lShifRows;

                if (lIsBusiness)
                {
                    // The business check looks for a relation shift row with IDSHIFTTYPE 1, and
                    // only the first matching row is inspected.
                    lShifRows = lTmShift.Select("IDSHIFTTYPE = 1");

                    // With no earlier shift, a REMOVED shift is stored. If the earlier shift marks
                    // the collateral as ADDED in this scope, adding and removing cancel out, so
                    // that ADDED shift is removed instead. Any other earlier shift type leaves the
                    // shifts unchanged.
                    if (lShifRows.Length == 0)
                    {
                        SaveShiftRelation(aDb, aIdDocument, "ID_CORPLIMITCOLLATERAL", aIdCollateral, SHIFTTYPE_BIG, SHIFTRELTYPE_REMOVED, Frame.UserIdentity.Current.ShortName);
                    }
                    else if (Convert.ToInt64(lShifRows[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
                    {
                        RemoveShiftRelation(aDb, "ID_CORPLIMITCOLLATERAL", aIdCollateral, SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, Frame.UserIdentity.Current.ShortName);
                    }
                }

                if (lIsApproval)
                {
                    // The approval shift type follows the folder's active step group template
                    // code: SHIFTTYPE_RISC for "SGTE/005", SHIFTTYPE_ACC for any other code.
                    long lIdShiftType = 0;
                    //pokud se nejedna o analytiku ale realitu tak dam jeste schvalovaciho na realitu
                    if (isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, lIdFolder) == "SGTE/005")
                    {
                        lIdShiftType = SHIFTTYPE_RISC;
                    }
                    else //pokud se jedna o analytiku nebo realitu tak typicky schvalovaci
                    {
                        lIdShiftType = SHIFTTYPE_ACC;
                    }
                    //na typickem schvalovacim na zacatku
                    lShifRows = lTmShift.Select("IDSHIFTTYPE = " + lIdShiftType);

                    // This uses the same cancel-or-record rule as the business branch, applied to
                    // the chosen approval shift type. After both branches the limit is marked as
                    // changed.
                    if (lShifRows.Length == 0)
                    {
                        SaveShiftRelation(aDb, aIdDocument, "ID_CORPLIMITCOLLATERAL", aIdCollateral, lIdShiftType, SHIFTRELTYPE_REMOVED, Frame.UserIdentity.Current.ShortName);
                    }
                    else if (Convert.ToInt64(lShifRows[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
                    {
                        RemoveShiftRelation(aDb, "ID_CORPLIMITCOLLATERAL", aIdCollateral, lIdShiftType, SHIFTRELTYPE_ADDED, Frame.UserIdentity.Current.ShortName);
                    }
                }
            }

            //zmenil se limit a tim padem i data
            SetLimitChangedByCollateral(aDb, aIdCollateral);
        }
        /// <summary>
        /// Ulozeni v karte, metoda, ktera zkontroluje ma-l zajisteni byt navaznane na zmenu, et
        /// </summary>
        /// <param name="aDb">connection to ISR-Databáze</param>
        /// <param name="aWfDb">connection to Databáze-WORKFLOW                  </param>
        /// <param name="aIdDocument">id of currentDocument</param>
        /// <param name="aIdCollateral">id of Collateral or null when adding new Collateral</param>
        /// <param name="aAttributes">hashtable with attributes which are to be saved</param>
        /// <param name="aUser">short name of current user</param>
        /// <returns>aIdCollateral (long)</returns>
        public static long SaveCollateralDetail(DBLib aDb, DBLib aWfDb, long aIdDocument, object aIdCollateral, Hashtable aAttributes, string aUser)
        {
            // One method serves both insert and update. aIdCollateral null means insert; the keys
            // of aAttributes become column names and parameter names in the generated SQL.
            string lSql = string.Empty;
            ParameterCollection lPars = new ParameterCollection(aDb);
            object lValue;
            long lIdCollateral;
            string lCode;
            bool lIsUpdate = false;
            long lId;
            // jestli je pole IDZAJISTENI vyplneno, tak zjistim jestli je to zajisteni, ktere je WORKOUT a pokud jo, tak to poznacim do atribytu, jinak jen poznacim, ze ne..
            object lProvidingOut = aAttributes["IDZAJISTENI"];

            // Runs only when IDZAJISTENI holds text that parses as a long. The workout flag is
            // then read through a separate collateral-card connection. When the key is missing or
            // not numeric, WORKOUT is left as supplied.
            if (lProvidingOut != null && long.TryParse(lProvidingOut.ToString(), out lId))
            {
                bool lIsWorkout = RB.Isor.KartaZajisteni.Bll.ZajisteniBll.IsWorkout(Frame.Db.GetConnectionKZ(), lId);

                // For a workout collateral, a user outside group RCB_WORKOUT_SUPPORT gets VALUE
                // forced to 0. This happens only if VALUE is among the keys being saved.
                if (lIsWorkout && !RM.UserDb.IsUserInGroup(Frame.UserIdentity.Current, Frame.Db.GetConnection(), "RCB_WORKOUT_SUPPORT") && aAttributes.ContainsKey("VALUE"))
                {
                    aAttributes["VALUE"] = 0;
                }

                // WORKOUT is set or added as 1 or 0. Because every key becomes a column, this flag
                // is then written by the UPDATE or INSERT below.
                if (aAttributes.ContainsKey("WORKOUT")) aAttributes["WORKOUT"] = lIsWorkout ? 1 : 0;
                else aAttributes.Add("WORKOUT", lIsWorkout ? 1 : 0);
            }

            // Update path: the stored CODE is read first. Rows[0] requires the collateral row to
            // exist, otherwise indexing throws.
            if (aIdCollateral != null)
            {
                lSql = @"SELECT CODE FROM ID_CORPLIMITCOLLATERAL WHERE IDCORPLIMITCOLLATERAL = @IDCOLL";
                ParameterCollection lCodePars = new ParameterCollection(aDb);
                lCodePars.AddLong("IDCOLL", aIdCollateral);
                DataTable lDt = new DataTable();
                aDb.FillDataTable(lDt, lSql, lCodePars);

                lCode = lDt.Rows[0]["CODE"].ToString();
                lSql = @"UPDATE ID_CORPLIMITCOLLATERAL SET ";

                // Each key is appended as "KEY = @KEY, ". The fixed tail adds the audit columns
                // and WHERE clause, so the last comma is absorbed and an empty hashtable still
                // gives valid SQL. Keys are placed in the SQL text unchanged.
                foreach (string lKey in aAttributes.Keys)
                {
                    lSql = lSql + lKey + " = @" + lKey + ", ";

                    // On update, LSTR* values longer than 3700 characters are cut to their first
                    // 3600 and a note is appended. Example: 5000 characters become 3600 plus the
                    // note, while 3650 characters are kept whole. The insert path cuts at 3600
                    // with no note.
                    if (lKey.ToUpper().StartsWith("LSTR") && aAttributes[lKey].ToString().Length > 3700)
                    {
                        lValue = aAttributes[lKey].ToString().Substring(0, 3600) + " ... Zbylé parcely v Kartě zajištění";
                    }
                    else
                    {
                        lValue = aAttributes[lKey];
                    }
                    lPars.Add(lKey, lValue);
                }
                lSql = lSql + "LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDCORPLIMITCOLLATERAL = @IDCOLL ";

                // lIsUpdate later triggers the rename of the collateral's attribute rows after the
                // main statement.
                lIsUpdate = true;
                lIdCollateral = Convert.ToInt64(aIdCollateral);

                //pokud se jedna o editaci nemusim ulozit zadny shift, pokud uz je tam v dokumentu shift z minula mam jej opustit, pokud to je prvni zaznam v dokumentu ulozim shift
                long lIdFolder = isrFolder.GetIdFolderOfDocument(aDb, aIdDocument);
                // Business shifts for edits are tracked only past the first approval procedure,
                // and only if the collateral was not itself added in the BIG shift. A newly added
                // collateral already carries an ADDED relation shift, so per-column history would
                // be redundant.
                bool lIsBusiness = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, lIdFolder) && !IsNewCollateralInShift(aDb, Convert.ToInt64(aIdCollateral), SHIFTTYPE_BIG);
                bool lIsApproval = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, lIdFolder);
                long lIdShiftType = 0;

                // The approval shift type is picked as in RemoveCollateral. Approval tracking is
                // then also skipped for a collateral that is new in that shift type.
                if (lIsApproval)
                {
                    if (isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, lIdFolder) == "SGTE/005")
                    {
                        lIdShiftType = SHIFTTYPE_RISC;
                    }
                    else
                    {
                        lIdShiftType = SHIFTTYPE_ACC;
                    }

                    lIsApproval = lIsApproval && !IsNewCollateralInShift(aDb, Convert.ToInt64(aIdCollateral), lIdShiftType);
                }

                if (lIsBusiness || lIsApproval)
                {
                    // The stored row is read before the UPDATE at the end of the method runs, so
                    // lTmSaved still holds the previous values that become the shift originals.
                    DataTable lTmSaved = GetCollateralDetail(aDb, Convert.ToInt64(aIdCollateral));
                    DataTable lTmShifts = GetShiftProperty(aDb, "ID_CORPLIMITCOLLATERAL", Convert.ToInt64(aIdCollateral));
                    //pokud se zmeni typ zajisteni tak shiftnu typ zajisteni
                    if (!aAttributes["IDCOLLATERALTYPE"].ToString().Equals(lTmSaved.Rows[0]["IDCOLLATERALTYPE"].ToString()))
                    {
                        SetPropertyShift(aDb, aIdDocument, lIsBusiness, lIsApproval, lTmShifts, "ID_CORPLIMITCOLLATERAL", "IDCOLLATERALTYPE", lIdCollateral, lIdShiftType, "N", lTmSaved.Rows[0]["IDCOLLATERALTYPE"], aAttributes["IDCOLLATERALTYPE"]);
                    }
                    //jinak projedu vsechny sloupce a shiftnu je ve shiftovani
                    else
                    {
                        // Otherwise each key not in notShiftColumns is shifted, with its value
                        // type taken from the new value. The key must also be a column of the
                        // GetCollateralDetail result, or the Rows[0][lColumn] lookup throws.
                        foreach (string lColumn in aAttributes.Keys)
                        {
                            lValue = aAttributes[lColumn];

                            if (!notShiftColumns.Contains(lColumn))
                            {
                                SetPropertyShift(aDb, aIdDocument, lIsBusiness, lIsApproval, lTmShifts, "ID_CORPLIMITCOLLATERAL", lColumn, lIdCollateral, lIdShiftType, GetValueType(lValue), lTmSaved.Rows[0][lColumn], lValue);
                            }
                        }
                    }

                }
            }
            else
            {
                // Insert path: the new id is taken from the Oracle sequence first, so the ADDED
                // relation shifts can reference it before the row exists.
                lSql = @"SELECT ID_CORPLIMITCOLLATERAL_SEQ.NEXTVAL FROM DUAL";
                lIdCollateral = aDb.GetLongResult(lSql);

                //pokud se jedna o busines tak insert zajisteni a novy zaznam do shiftu
                long lIdFolder = isrFolder.GetIdFolderOfDocument(aDb, aIdDocument);
                bool lIsBusiness = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, lIdFolder);
                bool lIsApproval = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, lIdFolder);

                if (lIsBusiness)
                {
                    // A collateral created past the first approval procedure gets an ADDED
                    // relation shift in the BIG shift type.
                    SaveShiftRelation(aDb, aIdDocument, "ID_CORPLIMITCOLLATERAL", lIdCollateral, SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, aUser);
                }

                if (lIsApproval)
                {
                    bool lIsAnalyst = isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, lIdFolder) == "SGTE/005";

                    // The approval shift type is passed here as the literal 3 for template
                    // "SGTE/005" and 2 otherwise. This path records the aUser argument, whereas
                    // the other shift calls use the current identity's short name.
                    SaveShiftRelation(aDb, aIdDocument, "ID_CORPLIMITCOLLATERAL", lIdCollateral, lIsAnalyst ? 3 : 2, SHIFTRELTYPE_ADDED, aUser);
                }

                //nactu novy kod zajisteni
                lCode = GetNextCollateralCode(aDb, aIdDocument);

                // The column list and the values list are built in parallel, one key per step, so
                // positions match. They are joined below with fixed NOW, MAXDATE, U and NOW
                // values. VALIDTO gets Lib.sMaxDate, leaving the row open-ended.
                lSql = @"INSERT INTO ID_CORPLIMITCOLLATERAL (IDCORPLIMITCOLLATERAL, IDDOCUMENT, CODE, ";
                string lSql1 = @"VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) VALUES (@IDCOLL, @IDDOC, @C, ";

                foreach (string lKey in aAttributes.Keys)
                {
                    lSql = lSql + lKey + ", ";
                    lSql1 = lSql1 + "@" + lKey + ", ";

                    // On insert, LSTR* values longer than 3600 characters are cut to exactly 3600,
                    // with no note appended.
                    if (lKey.ToUpper().StartsWith("LSTR") && aAttributes[lKey].ToString().Length > 3600)
                    {
                        lValue = aAttributes[lKey].ToString().Substring(0, 3600);
                    }
                    else
                    {
                        lValue = aAttributes[lKey];
                    }

                    lPars.Add(lKey, lValue);
                }
                lSql = lSql + lSql1 + "@NOW, @MAXDATE, @U, @NOW)";
                lPars.AddLong("IDDOC", aIdDocument);
                lPars.AddString("C", lCode);
                lPars.AddDateTime("MAXDATE", Lib.sMaxDate);
            }
            // These parameters are shared by both paths and are added after the branch. IDCOLL is
            // either the existing id or the new sequence value.
            lPars.AddLong("IDCOLL", lIdCollateral);
            lPars.AddString("U", aUser);
            lPars.AddDateTime("NOW", DateTime.Now);

            // This single call runs either the UPDATE or the INSERT built above.
            aDb.ExecuteNonQuery(lSql, lPars);
            {
                // After an update, every COLLATERAL-group attribute row pointing at this
                // collateral gets VALUE set to NAME, a space, and the partner name of SUBJECT1.
                // Example: NAME "Flat" with an empty SUBJECT1 gives "Flat ". Unlike
                // RemoveCollateral, there is no validity-date filter here.
                if (lIsUpdate)
                {
                    lSql = string.Empty;
                    lSql = @"UPDATE ID_CORPLIMITATTRIBUTE SET VALUE = @NEWVALUE, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
							   WHERE IDCORPLIMITATTRIBUTE IN (SELECT A.IDCORPLIMITATTRIBUTE FROM ID_CORPLIMITATTRIBUTE A JOIN ID_LIMATTRIBUTETYPE AT ON AT.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE
															  WHERE A.IDLIST = @IDCOLL
															  AND AT.LISTGROUPCODE = @LISTGROUPCODE)";

                    ParameterCollection lPc = new ParameterCollection(aDb);
                    lPc.AddDateTime("NOW", DateTime.Now);
                    lPc.AddString("LISTGROUPCODE", "COLLATERAL");
                    lPc.AddString("NEWVALUE", aAttributes["NAME"] + " " + (aAttributes["SUBJECT1"] != null && !string.IsNullOrEmpty(aAttributes["SUBJECT1"].ToString()) && long.TryParse(aAttributes["SUBJECT1"].ToString(), out long lIdSubject) ? isrPartner.GetPartnerNameWithIdentification(aDb, Convert.ToInt64(aAttributes["SUBJECT1"].ToString())) : string.Empty));
                    lPc.AddString("U", aUser);
                    lPc.AddLong("IDCOLL", lIdCollateral);
                    aDb.ExecuteNonQuery(lSql, lPc);
                }

                // Both paths end by marking the limit as changed. The returned id is the existing
                // one for updates and the sequence value for inserts.
                SetLimitChangedByCollateral(aDb, lIdCollateral);

                return lIdCollateral;
            }
        }
        /// <summary>Vraci textovou definici datoveho typu metodou GetType </summary>
        private static string GetValueType(object aValue)
        {
            // Maps the runtime type name to the one-letter code that selects the
            // ORIGINAL{N,D,S}VALUE column of a shift row. Example: 5 or 2.5m gives "N", a DateTime
            // gives "D", and a bool falls to "S". aValue must not be null.
            switch (aValue.GetType().Name)
            {
                case "Int64": return "N";
                case "Int32": return "N";
                case "Double": return "N";
                case "Decimal": return "N";
                case "DateTime": return "D";
                case "String": return "S";
                default: return "S";
            }
        }
        /// <summary>
        /// Ulozi shift pro textovy atribut
        /// </summary>
        /// <param name="aDb">connection to DB</param>
        /// <param name="aIdDocument">id of currentDocument</param>
        /// <params name="aBigShift">jestli budu shiftovat i pro docela schvalovani</params>
        /// <params name="aSmallShift">jestli budu shiftovat pro bezny schvalovaci proces (docela mimo bis)</params>
        /// <param name="aSavedShifts">vsechny shifty pro aktualni dokument</param>
        /// <param name="aTableName">tabulka</param>
        /// <param name="aColumnName">sloupec</param>
        /// <param name="aIdObject">id ktere editujeme</param>
        /// <param name="aSmallShiftType">typ shiftu pro approval (jestli analytika, realita nebo PS)</param>
        /// <param name="aValueType">napr. string, number nebo datum</param>
        /// <param name="aSavedValue">Zmenena hodnota</param>
        /// <param name="aNewValue">Nova hodnota</param>



        public static void SetPropertyShift(DBLib aDb, long aIdDocument, bool aBigShift, bool aSmallShift, DataTable aSavedShifts, string aTableName, string aColumnName, long aIdObject, long aSmallShiftType, string aValueType, object aSavedValue, object aNewValue)
        {
            // Any exception is logged and swallowed, so a failed shift never aborts the caller's
            // save.
            try
            {
                decimal lOrAmb;
                decimal lNwAmb = 0;
                bool lIsAmbNumber = false;

                //pokud se jedna o stejnou hodnotu tak nedelam origin ani shiftovuju
                if (decimal.TryParse(aSavedValue.ToString(), out lOrAmb) && decimal.TryParse(aNewValue.ToString(), out lNwAmb))
                {
                    //Nastavil jsem prestupnost cisla posilanych z daterow, aby nedochazelo k rozdilnosti vstupu a vystupu ukladanych dat. Napriklad z 55.12 na 55.1
                    lIsAmbNumber = true;

                    if (lOrAmb.Equals(lNwAmb)) return;
                }
                else if ((aSavedValue ?? string.Empty).ToString().Equals((aNewValue ?? string.Empty).ToString())) return;
                //najdu se pro to prislusny radek v parametru
                DataRow[] lShiftRows;


                if (aBigShift)
                {
                    // Looks for an existing BIG shift (IDSHIFTTYPE 1) for this column. With none,
                    // the saved value is stored as the original.
                    lShiftRows = aSavedShifts.Select("COLUMNNAME = '" + aColumnName + "' AND IDSHIFTTYPE = 1");

                    //pokud neni tak ulozim shift
                    if (lShiftRows.Length == 0)
                    {
                        //do db ulozim puvodni hodnotu
                        SaveShiftProperty(aDb, aIdDocument, aTableName, aColumnName, aIdObject, SHIFTTYPE_BIG, aValueType, aSavedValue, Frame.UserIdentity.Current.ShortName);
                    }
                    else if ((lIsAmbNumber && float.Parse(lShiftRows[0]["ORIGINAL" + aValueType + "VALUE"].ToString()).Equals((float)lNwAmb)) || (!lIsAmbNumber && lShiftRows[0]["ORIGINAL" + aValueType + "VALUE"].ToString().Equals(aNewValue.ToString())))
                    {
                        // If the new value equals the stored original, the shift is dropped
                        // because the column is back where it started. Numbers compare as float:
                        // original "55.1" against new 55.10m matches. For any other value, the
                        // shift is removed and saved again with the first original, so the stored
                        // original is never overwritten by an intermediate value.
                        RemoveShiftProperty(aDb, aTableName, aColumnName, aIdObject, SHIFTTYPE_BIG, Frame.UserIdentity.Current.ShortName);
                    }
                    else // Aktualizuji data pokud neni nova hodnota rovne t√©, jake sou v originale
                    {
                        //zkusim le stejne mazat, jestli v casticich tomu to nebude vadit
                        RemoveShiftProperty(aDb, aTableName, aColumnName, aIdObject, SHIFTTYPE_BIG, Frame.UserIdentity.Current.ShortName);
                        //do db ulozim puvodni hodnotu
                        SaveShiftProperty(aDb, aIdDocument, aTableName, aColumnName, aIdObject, SHIFTTYPE_BIG, aValueType, lShiftRows[0]["ORIGINAL" + aValueType + "VALUE"], Frame.UserIdentity.Current.ShortName);
                    }
                }

                // Approval shifts follow the same three cases, applied to aSmallShiftType.
                if (aSmallShift)
                {
                    lShiftRows = aSavedShifts.Select("COLUMNNAME = '" + aColumnName + "' AND IDSHIFTTYPE = " + aSmallShiftType);

                    //pokud neni tak ulozim shift
                    if (lShiftRows.Length == 0)
                    {
                        // This is the first edit of the column in this shift type, so the value
                        // before the edit is kept as the original.
                        SaveShiftProperty(aDb, aIdDocument, aTableName, aColumnName, aIdObject, aSmallShiftType, aValueType, aSavedValue, Frame.UserIdentity.Current.ShortName);
                    }
                    else if ((lIsAmbNumber && float.Parse(lShiftRows[0]["ORIGINAL" + aValueType + "VALUE"].ToString()).Equals((float)lNwAmb)) || (!lIsAmbNumber && lShiftRows[0]["ORIGINAL" + aValueType + "VALUE"].ToString().Equals(aNewValue.ToString())))
                    {
                        // The value has returned to the original, so the approval shift for this
                        // column is cancelled.
                        RemoveShiftProperty(aDb, aTableName, aColumnName, aIdObject, aSmallShiftType, Frame.UserIdentity.Current.ShortName);
                    }

                    else
                    {
                        //zkusim le stejne mazat, jestli v casticich tomu to nebude vadit
                        RemoveShiftProperty(aDb, aTableName, aColumnName, aIdObject, aSmallShiftType, Frame.UserIdentity.Current.ShortName);
                        //do db ulozim puvodni hodnotu
                        SaveShiftProperty(aDb, aIdDocument, aTableName, aColumnName, aIdObject, aSmallShiftType, aValueType, lShiftRows[0]["ORIGINAL" + aValueType + "VALUE"], Frame.UserIdentity.Current.ShortName);
                    }
                }
            }
            catch (Exception lExc)
            {
                // Errors are logged only; the caller gets no indication of failure.
                log.Error(lExc);
            }
        }
        /// <summary> Vraci dalsi kod zajisteni pro dokument </summary>
        private static string GetNextCollateralCode(DBLib aDb, long aIdDocument)
        {
            // The first row of the descending list is the highest existing code; the next code is
            // that code parsed as Int64 plus one. With no rows or an empty code, numbering starts
            // at the document id followed by "0001". Example: document 42 gives "420001", then
            // "420002".
            ParameterCollection lPars = new ParameterCollection(aDb);
            string lSql = @"SELECT CODE FROM ID_CORPLIMITCOLLATERAL WHERE IDDOCUMENT = @ID ORDER BY CODE DESC";
            lPars.AddLong("ID", aIdDocument);

            DataTable lDt = new DataTable();
            aDb.FillDataTable(lDt, lSql, lPars);

            if (lDt.Rows.Count == 0 || lDt.Rows[0]["CODE"].ToString() == string.Empty)
            {
                return aIdDocument.ToString() + "0001";
            }
            else
            {
                return Convert.ToString(Convert.ToInt64(lDt.Rows[0]["CODE"]) + 1);
            }
        }
        /// <summary> Ziska vsechny produkty limitu </summary>
        public static DataTable GetLimitProducts(DBLib aDb, long aIdDocumentItem)
        {
            string lSql;

            // IS_FRAME counts the currently valid type-1 category rows of the limit's product. If
            // there is no row, or the first row's IS_FRAME is "0", the product rows are returned
            // with null sublimit ids. Otherwise the result is replaced by the item's currently
            // valid sublimits.
            lSql = @"SELECT NULL IDCORPSUBLIMIT, NULL IDSUBLIMITPRODUCT, C.IDDOCUMENTITEM, L.NAME,
										(SELECT COUNT(1) FROM ID_PRODUCTCATEGORY WHERE IDPRODUCTCATEGORYTYPE = 1 AND IDPRODUCT = C.IDPRODUCT AND @NOW BETWEEN VALIDFROM AND VALIDTO) IS_FRAME
									FROM RM_LIST L 
									JOIN ID_CORPLIMITPROPERTY C ON (C.IDPRODUCT = L.IDLIST)
									WHERE C.IDDOCUMENTITEM = @IDDI";

            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("IDDI", aIdDocumentItem);
            lPars.AddDateTime("NOW", DateTime.Now);

            DataTable lDt = new DataTable();
            aDb.FillDataTable(lDt, lSql, lPars);

            if (lDt.Rows.Count == 0 || lDt.Rows[0]["IS_FRAME"].ToString() == "0")
            {
                return lDt;
            }

            lSql = @"SELECT IDCORPSUBLIMIT, IDSUBLIMITPRODUCT, IDDOCUMENTITEM, NAME FROM ID_CORPSUBLIMIT WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO";

            lPars = new ParameterCollection(aDb);
            lPars.AddLong("IDDI", aIdDocumentItem);
            lPars.AddDateTime("NOW", DateTime.Now);
            lDt = new DataTable();
            aDb.FillDataTable(lDt, lSql, lPars);

            return lDt;
        }
        /// <summary> Vrati data pro inicializaci gridu ve favg </summary>
        public static DataTable GetLimitsForRelation(DBLib aDb, long aIdDocument, long aIdDocumentItem)
        {
            // Lists other items of the same document whose state is not 4 and that are not
            // themselves related to another limit, in document order.
            string lSql = @"SELECT CP.IDDOCUMENTITEM, CP.LIMITNAME
									FROM RM_DOCUMENTITEM DI
									JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
									WHERE DI.IDDOCUMENT = @IDDOC AND DI.IDDOCUMENTITEM <> @IDDI AND DI.IDDOCUMENTITEMSTATETYPE <> 4
									AND CP.IDLIMITRELATION IS NULL
									ORDER BY DI.ORDERNUM";
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("IDDOC", aIdDocument);
            lPars.AddLong("IDDI", aIdDocumentItem);

            DataTable lDt = new DataTable();
            aDb.FillDataTable(lDt, lSql, lPars);
            // An empty row is inserted at position 0, so the grid offers a blank choice first. All
            // of its columns are DBNull.
            lDt.Rows.InsertAt(lDt.NewRow(), 0);

            return lDt;
        }
        /// <summary> vrati nazev limitu k IDDOCUMENTITEM </summary>
        public static string GetLimitName(DBLib aDb, long aIdDocumentItem)
        {
            // Returns the single LIMITNAME value through GetResult.
            string lSql = @"SELECT LIMITNAME FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = @IDDI";
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("IDDI", aIdDocumentItem);

            return aDb.GetResult(lSql, lPars);
        }
        /// <summary> vrati nazev podlimitu k podlimitUID </summary>
        public static string GetSubLimitName(DBLib aDb, long aSubLimitUID)
        {
            // The lookup is by SUBLIMIT_UID rather than IDCORPSUBLIMIT, with no validity filter.
            string lSql = @"SELECT NAME FROM ID_CORPSUBLIMIT WHERE SUBLIMIT_UID = @SLUID";
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("SLUID", aSubLimitUID);

            return aDb.GetResult(lSql, lPars);
        }
        /// <summary> zjisti jestli existuji vazby na limit IDDOCUMENTITEMu </summary>
        public static bool ExistLimitRelations(DBLib aDb, long aIdDocumentItem)
        {
            // Counts items, not in state 4, whose IDLIMITRELATION points at this limit. Any count
            // above zero means relations exist.
            string lSql = @"SELECT COUNT(1) FROM RM_DOCUMENTITEM DI
									JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM 
									WHERE CP.IDLIMITRELATION = @IDDI AND DI.IDDOCUMENTITEMSTATETYPE <> 4";
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("IDDI", aIdDocumentItem);

            return aDb.GetLongResult(lSql, lPars) > 0;
        }

        /// <summary> zjisti jestli existuje GEM limit </summary>
        public static bool ExistGemLimit(DBLib aDb, long aIdDocument)
        {
            // Counts only limits flagged GEMLIMIT = 'Y'.
            string lSql = @"SELECT COUNT(1) FROM RM_DOCUMENTITEM DI
									JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM 
									WHERE DI.IDDOCUMENT = @ID AND DI.IDDOCUMENTITEMSTATETYPE <> 4 AND CP.GEMLIMIT = 'Y'";
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdDocument);

            return aDb.GetLongResult(lSql, lPars) > 0;
        }

        /// <summary> zjisti jestli existuje GEM limit </summary>
        public static bool IsGemLimitProcedure(DBLib aDb, long aIdDocument)
        {
            // Unlike ExistGemLimit, any non-null GEMLIMIT value counts, so a limit with an
            // explicit other flag also makes this true.
            string lSql = @"SELECT COUNT(1) FROM RM_DOCUMENTITEM DI
									JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM 
									WHERE DI.IDDOCUMENT = @ID AND DI.IDDOCUMENTITEMSTATETYPE <> 4 AND CP.GEMLIMIT IS NOT NULL";
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdDocument);

            return aDb.GetLongResult(lSql, lPars) > 0;
        }

        /// <summary> vrací liimty pro GEM procedúru </summary>
        public static List<Int64> GetGemLimits(DBLib aDb, long aIdDocument, bool localApprove)
        {
            // jestli je to proces a je to limit pro Gem, tak poruncim, jestli uz lokalni pracoviste schvalilo?
            string lSql = @"SELECT DI.IDDOCUMENTITEM FROM RM_DOCUMENTITEM DI
								JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM 
								WHERE DI.IDDOCUMENT = @ID AND DI.IDDOCUMENTITEMSTATETYPE <> 4 AND CP.GEMLIMIT = 'Y' AND CP.LOCALAPPROVED IS NULL";

            // With localApprove, the result is narrowed to rows with LOCALAUTHORITY = 'Y',
            // appended unqualified to the query. Either way only GEM limits with no LOCALAPPROVED
            // value are returned; the list is empty when none match.
            lSql += localApprove
                ? " AND LOCALAUTHORITY = 'Y'"
                : "";

            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdDocument);

            DataTable lGems = new DataTable();
            aDb.FillDataTable(lGems, lSql, lPars);

            List<long> lGemList = new List<long>();
            foreach (DataRow row in lGems.Rows)
            {
                lGemList.Add(Convert.ToInt64(row["IDDOCUMENTITEM"]));
            }
            return lGemList;
        }


        /// <summary> smazu limit a vsechny vazby na nej </summary>
        public static void DeleteLimitWithRelations(DBLib aDb, long aIdDocumentItem)
        {
            try
            {
                // All cancellations run in one transaction. Any exception rolls it back and is
                // rethrown at the end.
                aDb.BeginTransaction();

                //tim, ze limit smazu vytvorim novou polozku v docStoryLine
                isrLimit lLimit = new isrLimit(aDb, null, aIdDocumentItem, "CZ");
                // The master limit is cancelled first, then each related limit that is not in
                // state 4.
                lLimit.SetDocItemState("CANCELED", Frame.UserIdentity.Current.IdUser, Frame.UserIdentity.Current.ShortName, true);

                string lSql = @"SELECT CP.IDDOCUMENTITEM FROM RM_DOCUMENTITEM DI
									JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM 
									WHERE CP.IDLIMITRELATION = @IDDI AND DI.IDDOCUMENTITEMSTATETYPE <> 4";
                ParameterCollection lPars = new ParameterCollection(aDb);
                lPars.AddLong("IDDI", aIdDocumentItem);

                DataTable lDt = new DataTable();
                aDb.FillDataTable(lDt, lSql, lPars);

                //na pouzite limity dam smazane
                foreach (DataRow lRow in lDt.Rows)
                {
                    lLimit = new isrLimit(aDb, null, Convert.ToInt64(lRow["IDDOCUMENTITEM"]), "CZ");
                    lLimit.SetDocItemState("CANCELED", Frame.UserIdentity.Current.IdUser, Frame.UserIdentity.Current.ShortName, true);
                }
                // lLimit is the last related limit cancelled in the loop, or the master limit when
                // the loop ran zero times. Its IdDocument is passed to LimitChange.
                lLimit.LimitChange(lLimit.IdDocument, Frame.UserIdentity.Current.ShortName, DateTime.Now);

                aDb.CommitTransaction();
            }
            catch (Exception)
            {
                aDb.RollbackTransaction();
                throw;
            }
        }

        /// <summary> Zkontroluje, jestli po aktualni modifikaci nezustane ORS v zaporu </summary>
        public static bool CheckSumRelations(DBLib aDb, long aIdDocumentItemMaster, long aIdDocumentItemSaved, decimal aNewSaved)
        {
            // Sums the current NEWEUR numeric values of the master limit and of limits related to
            // it, excluding the item being saved, then adds that item's new value. Example: master
            // 100, related -30, new -80 gives -10, so the result is false.
            string lSql = @"SELECT SUM((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWEUR')))
									FROM RM_DOCUMENTITEM DI
									JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM 
									WHERE (DI.IDDOCUMENTITEM = @IDDI OR CP.IDLIMITRELATION = @IDDI) AND DI.IDDOCUMENTITEM <> @IDDIS AND DI.IDDOCUMENTITEMSTATETYPE <> 4";

            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("IDDI", aIdDocumentItemMaster);
            lPars.AddLong("IDDIS", aIdDocumentItemSaved);
            lPars.AddDateTime("NOW", DateTime.Now);

            return ((aDb.GetDecimalResult(lSql, lPars)) + aNewSaved >= 0);
        }

        /// <summary> Vytvori tabulku nazvu produktu pro zadane limity </summary>
        public static DataTable GetLimitProductList(DBLib db, DataTable limitsDataTable)
        {
            // {0} becomes named parameters @par1 through @parN, one per input row, so ids are
            // bound rather than inserted as text. The inner UNION joins product names other than
            // 'Frame' with currently valid sublimits and drops duplicate rows.
            string lSql = @"SELECT IDCORPSUBLIMIT, IDSUBLIMITPRODUCT, IDDOCUMENTITEM, NAME 
                            FROM ( SELECT NULL IDCORPSUBLIMIT, NULL IDSUBLIMITPRODUCT, C.IDDOCUMENTITEM, L.NAME
                                        FROM RM_LIST L 
                                        JOIN ID_CORPLIMITPROPERTY C ON C.IDPRODUCT = L.IDLIST
                                        WHERE NAME <> 'Frame' 
                                    UNION
                                        SELECT IDCORPSUBLIMIT, IDSUBLIMITPRODUCT, IDDOCUMENTITEM, NAME 
                                        FROM ID_CORPSUBLIMIT
                                        WHERE @NOW BETWEEN VALIDFROM AND VALIDTO
                              )
                            WHERE IDDOCUMENTITEM IN ({0})";
            ParameterCollection lPars = new ParameterCollection(db);
            List<string> lIdsKeys = new List<string>();

            for (int i = 0; i < limitsDataTable.Rows.Count; i++)
            {
                string parName = "par" + (i + 1);
                lIdsKeys.Add("@" + parName);
                lPars.AddLong(parName, long.Parse(limitsDataTable.Rows[i]["IDDOCUMENTITEM"].ToString()));
            }
            lSql = string.Format(lSql, string.Join(",", lIdsKeys.ToArray()));

            DataTable lDt = new DataTable();
            // NOW is added after the loop; its name cannot clash with the parN names.
            lPars.AddDateTime("NOW", DateTime.Now);
            db.FillDataTable(lDt, lSql, lPars);

            return lDt;
        }

        /// <summary> Vrati IDProduktu pro IDCorpSUblimit </summary>
        public static object GetSublimitIdProduct(DBLib aDb, object aIdCorpSublimit)
        {
            // Returns the product id as a boxed long, or null when the lookup throws.
            try
            {
                string lSql = @"SELECT IDSUBLIMITPRODUCT FROM ID_CORPSUBLIMIT WHERE IDCORPSUBLIMIT = @ID";
                ParameterCollection lPc = new ParameterCollection(aDb);
                lPc.AddLong("ID", aIdCorpSublimit);

                return aDb.GetLongResult(lSql, lPc);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
