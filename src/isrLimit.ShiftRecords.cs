/*
 * Moves a limit document's proposed amounts and settings into its existing state, and keeps
 * time-versioned proposal history in ID_SHIFTRELATION, ID_SHIFTATTRIBUTE and ID_SHIFTPROPERTY.
 * MoveAllLimitsNewToExisting reads each item's currently valid ID_VALUE rows, copies the new CZK
 * and EUR amounts over the existing ones and zeroes the change amounts, then runs document-wide
 * updates on forbearance, request, approval, sublimit and portfolio data, all through one DBLib
 * transaction. The history methods share one validity pattern. Save inserts a row valid from now
 * until Lib.sMaxDate, Remove closes the currently valid rows by setting VALIDTO one second before
 * now, and Get returns rows whose VALIDFROM..VALIDTO range contains the current time.
 */
using System;
using cz.belletix.db;
using System.Data;
using System.Linq;

namespace cz.belletix.ISRCorporateBase
{
	/// <summary>
	/// Summary description for isrLimit.
	/// </summary>
	public partial class isrLimit : isrDocumentItem
	{
        /// <summary>
        /// Works on every item of the document except those with IDDOCUMENTITEMSTATETYPE 4, except
        /// the ID_FORBEARANCE delete and the ID_ARL update, which do not check item state. The
        /// per-item value shift happens first, then the set-based statements, and all share the
        /// transaction begun below.
        /// </summary>
        public static void MoveAllLimitsNewToExisting(DBLib aDb, long aIdDocument)
        {
            // Only when this returns true does the method commit at the end or roll back on error;
            // when false, commit and rollback are left to other code.
            bool lTran = aDb.BeginTransaction();

            try
            {
                // Predelat nove starty na dotahy
                string lSql = @"SELECT DI.IDDOCUMENTITEM, 
									(SELECT IDVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'EXISTINGEUR')) AS IDEXISTINGEUR, 
									(SELECT IDVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'EXISTINGCZK')) AS IDEXISTING, 
									(SELECT IDVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'CHANGEEUR')) AS IDCHANGEEUR, 
									(SELECT IDVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'CHANGECZK')) AS IDCHANGE, 
									(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWEUR'))AS NEWEUR, 
									(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWCZK')) AS NEW 
									FROM RM_DOCUMENTITEM DI WHERE DI.IDDOCUMENT = @IDDOC AND DI.IDDOCUMENTITEMSTATETYPE <> 4";

                ParameterCollection lPar = new ParameterCollection(aDb);
                lPar.AddLong("IDDOC", aIdDocument);
                // @NOW is captured once for the read, while the request-description update later
                // takes its own DateTime.Now.
                lPar.AddDateTime("NOW", DateTime.Now);

                DataTable lDtLimits = new DataTable();

                aDb.FillDataTable(lDtLimits, lSql, lPar);



                // Each row is handled independently, so an item with no valid value rows just
                // produces NULL columns and is skipped by the check below.
                foreach (DataRow lR in lDtLimits.Rows)
                {

                    // Only items that have an existing CZK value row are shifted, and the EUR pair
                    // is handled inside the same branch. For example, NEW = 150000 with NEWEUR
                    // NULL sets existing CZK to 150000 and existing EUR to 0.
                    if (lR["IDEXISTING"] != DBNull.Value)
                    {
                        // Vymazat predchozi EUR
                        lSql = "UPDATE ID_VALUE SET NUMERICVALUE = @AMOUNT WHERE IDVALUE = @ID";

                        lPar = new ParameterCollection(aDb);
                        // A missing new amount is written as 0, not NULL, so the existing value
                        // always ends up numeric.
                        if (lR["NEW"] != DBNull.Value)
                        {
                            lPar.AddDecimal("AMOUNT", lR["NEW"]);
                        }
                        else
                        {
                            lPar.AddDecimal("AMOUNT", 0);
                        }
                        // The row is addressed by its IDVALUE, so only the exact value row found
                        // as valid at @NOW changes, not its history.
                        lPar.AddLong("ID", lR["IDEXISTING"]);

                        aDb.ExecuteNonQuery(lSql, lPar);

                        // A fresh collection is built for each statement because AMOUNT and ID are
                        // reused as parameter names with different values.
                        lPar = new ParameterCollection(aDb);
                        if (lR["NEWEUR"] != DBNull.Value)
                        {
                            lPar.AddDecimal("AMOUNT", lR["NEWEUR"]);
                        }
                        else
                        {
                            lPar.AddDecimal("AMOUNT", 0);
                        }
                        // The same UPDATE text is reused here with the EUR amount and the EUR
                        // existing value ID.
                        lPar.AddLong("ID", lR["IDEXISTINGEUR"]);

                        aDb.ExecuteNonQuery(lSql, lPar);

                        // Vymazat navrhovane navyseni
                        lSql = "UPDATE ID_VALUE SET NUMERICVALUE = 0 WHERE IDVALUE = @ID";

                        // The change rows are kept and set to 0 rather than deleted, so the item
                        // still has CHANGE values for later proposals.
                        lPar = new ParameterCollection(aDb);
                        lPar.AddLong("ID", lR["IDCHANGE"]);

                        aDb.ExecuteNonQuery(lSql, lPar);

                        lPar = new ParameterCollection(aDb);
                        lPar.AddLong("ID", lR["IDCHANGEEUR"]);

                        aDb.ExecuteNonQuery(lSql, lPar);
                    }

                }

                // Vymaz mezisoucty
                lSql = "DELETE FROM ID_FORBEARANCE WHERE IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDDOC)";
                // The delete removes subtotals for all items of the document, including those in
                // state type 4, unlike the surrounding updates.
                lPar = new ParameterCollection(aDb);
                lPar.AddLong("IDDOC", aIdDocument);

                aDb.ExecuteNonQuery(lSql, lPar);

                // Prepsat existujici stav
                lSql = @"UPDATE ID_CORPLIMITPROPERTY SET IDFORBEARANCE = (SELECT IDLIST FROM RM_LIST WHERE CODE = 'FBR_N' AND IDLISTGROUP = 1999) 
								WHERE IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDDOC AND IDDOCUMENTITEMSTATETYPE <> 4)";
                // Every live item gets the RM_LIST entry with code FBR_N in list group 1999. If
                // that entry does not exist, the subquery yields NULL and IDFORBEARANCE becomes
                // NULL.
                lPar = new ParameterCollection(aDb);
                lPar.AddLong("IDDOC", aIdDocument);

                aDb.ExecuteNonQuery(lSql, lPar);

                // Vymazat navrhove data
                lSql = @"UPDATE ID_CORPLIMITPROPERTY SET IDREQUESTTYPE = NULL, IDGRAVITY = NULL, ISTEMPLATEENABLED = 'N' WHERE IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM 
								FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDDOC AND IDDOCUMENTITEMSTATETYPE <> 4)";
                // Clears request type and gravity and sets ISTEMPLATEENABLED to 'N' for the same
                // live items.
                lPar = new ParameterCollection(aDb);
                lPar.AddLong("IDDOC", aIdDocument);

                aDb.ExecuteNonQuery(lSql, lPar);


                // Ukonceni doporuceni a uschvaleni pobocky
                lSql = @"UPDATE ID_REQUESTDESCRIPTION SET VALIDTO = @NOW WHERE IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM 
								FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDDOC AND IDDOCUMENTITEMSTATETYPE <> 4) AND VALIDTO > @NOW";

                // The VALIDTO > @NOW condition limits the update to descriptions still open, so
                // rows already ended keep their earlier end time.
                lPar = new ParameterCollection(aDb);
                lPar.AddLong("IDDOC", aIdDocument);
                // This timestamp is taken afresh and can be slightly later than the one used in
                // the initial read.
                lPar.AddDateTime("NOW", DateTime.Now);

                aDb.ExecuteNonQuery(lSql, lPar);


                // Local authority and approval fields are cleared. GEMLIMIT keeps any set value,
                // and only a NULL is turned into 'N' through NVL.
                lSql = @"UPDATE ID_CORPLIMITPROPERTY SET LOCALAUTHORITY = NULL, LOCALAPPROVED = NULL, LOCALAPPROVEDBY = NULL, GEMLIMIT = NVL(GEMLIMIT, 'N') WHERE IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM 
								FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDDOC AND IDDOCUMENTITEMSTATETYPE <> 4)";
                lPar = new ParameterCollection(aDb);
                lPar.AddLong("IDDOC", aIdDocument);

                aDb.ExecuteNonQuery(lSql, lPar);

                // Podlimity - Navrh jako Existujici
                lSql = @"UPDATE ID_CORPSUBLIMIT SET EXISTING = NEW WHERE IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM 
								FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDDOC AND IDDOCUMENTITEMSTATETYPE <> 4)";
                // Sublimit EXISTING is overwritten with NEW, and NEW itself is left in place.
                lPar = new ParameterCollection(aDb);
                lPar.AddLong("IDDOC", aIdDocument);

                aDb.ExecuteNonQuery(lSql, lPar);

                // Portfolia - Navrh jako Existujici
                lSql = "UPDATE ID_ARL SET EXISTINGARL = NVL(NEWARL_MAN, NEWARL_AUT), NEWARL_MAN = NULL, NEWARL_AUT = NULL WHERE IDDOCUMENT = @IDDOC";
                // The manual new value wins over the automatic one. For example, NEWARL_MAN NULL
                // and NEWARL_AUT 5 give EXISTINGARL 5, and both new columns are then cleared. Rows
                // are matched by IDDOCUMENT directly.
                lPar = new ParameterCollection(aDb);
                lPar.AddLong("IDDOC", aIdDocument);

                aDb.ExecuteNonQuery(lSql, lPar);


                // Reached only when every statement above succeeded, so the whole shift is applied
                // together or not at all when this method owns the transaction.
                if (lTran) aDb.CommitTransaction();
            }
            catch (Exception ex)
            {
                // The rollback undoes every statement run so far, including the per-item value
                // updates.
                if (lTran) aDb.RollbackTransaction();
                // The exception is rethrown so callers still see the failure after the rollback.
                throw ex;
            }
        }


        #region Historie navrhu

        /// <summary>
        /// Inserts a relation row for one object under a document, valid from now until
        /// Lib.sMaxDate, with its key taken from ID_SHIFTRELATION_SEQ. Nothing checks for an
        /// already open row, so two calls with the same arguments leave two currently valid rows.
        /// </summary>
        public static void SaveShiftRelation(DBLib aDb, long aIdDocument, string aTableName, long aIdObject, long aIdShiftType, long aIdShiftRelType, string aUser)
        {
            ParameterCollection lPar = new ParameterCollection(aDb);

            string lSql = @"INSERT INTO ID_SHIFTRELATION 
									(IDSHIFTRELATION, IDDOCUMENT, TABLENAME, ID0, IDSHIFTTYPE, IDSHIFTRELTYPE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
									VALUES (ID_SHIFTRELATION_SEQ.NEXTVAL, @IDDOC, @TABLENAME, @IDOBJECT, @IDSHIFTTYPE, @IDSHIFTRELTYPE, @NOW, @MAXDATE, @U, @NOW)";

            lPar.AddString("TABLENAME", aTableName);
            lPar.AddLong("IDDOC", aIdDocument);
            lPar.AddLong("IDOBJECT", aIdObject);
            lPar.AddLong("IDSHIFTTYPE", aIdShiftType);
            lPar.AddLong("IDSHIFTRELTYPE", aIdShiftRelType);
            lPar.AddDateTime("MAXDATE", Lib.sMaxDate);
            lPar.AddString("U", aUser);
            // The same NOW value fills both VALIDFROM and CREATEDAT, so the two columns match.
            lPar.AddDateTime("NOW", DateTime.Now);

            aDb.ExecuteNonQuery(lSql, lPar);
        }

        /// <summary>
        /// Closes every currently valid relation with this table, object, shift type and relation
        /// type, whichever document it belongs to, and records the user and time of the edit.
        /// </summary>
        public static void RemoveShiftRelation(DBLib aDb, string aTableName, long aIdObject, long aIdShiftType, long aIdShiftRelType, string aUser)
        {
            ParameterCollection lPar = new ParameterCollection(aDb);

            string lSql = @"UPDATE ID_SHIFTRELATION SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
								  WHERE TABLENAME = @TABLENAME AND ID0 = @IDOBJECT AND IDSHIFTTYPE = @IDSHIFTTYPE 
									AND IDSHIFTRELTYPE = @IDSHIFTRELTYPE AND @NOW BETWEEN VALIDFROM AND VALIDTO";

            lPar.AddString("TABLENAME", aTableName);
            lPar.AddLong("IDOBJECT", aIdObject);
            lPar.AddLong("IDSHIFTTYPE", aIdShiftType);
            lPar.AddLong("IDSHIFTRELTYPE", aIdShiftRelType);
            lPar.AddString("U", aUser);
            // VALIDTO is set one second before now so the closed row no longer satisfies the "@NOW
            // BETWEEN VALIDFROM AND VALIDTO" filter used by the Get methods. BEFORSEC and NOW come
            // from two separate DateTime.Now calls.
            lPar.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
            lPar.AddDateTime("NOW", DateTime.Now);

            aDb.ExecuteNonQuery(lSql, lPar);
        }

        /// <summary>
        /// Returns all columns of the relations currently valid for one object and table, across
        /// every document and relation type.
        /// </summary>
        public static DataTable GetShiftRelations(DBLib aDb, string aTableName, long aIdObject)
        {
            ParameterCollection lPar = new ParameterCollection(aDb);

            string lSql = @"SELECT * FROM ID_SHIFTRELATION WHERE TABLENAME = @TABLENAME AND ID0 = @IDOBJECT AND @NOW BETWEEN VALIDFROM AND VALIDTO";

            lPar.AddString("TABLENAME", aTableName);
            lPar.AddLong("IDOBJECT", aIdObject);
            lPar.AddDateTime("NOW", DateTime.Now);


            DataTable lDt = new DataTable();

            aDb.FillDataTable(lDt, lSql, lPar);

            return lDt;
        }


        private static string AddTableNameParameters(ParameterCollection aPar, string[] aTableNames)
        {
            // An empty array returns a quoted literal instead, so the IN clause still gets
            // something to compare against.
            if (aTableNames.Count() == 0) return "''";

            string[] lNames = new string[aTableNames.Length];
            for (int i = 0; i < aTableNames.Length; i++)
            {
                // The "0000" format pads to at least four digits, which keeps the names distinct
                // and sorted for any array length.
                string lName = "TBLNAME" + i.ToString("0000");
                aPar.AddString(lName, aTableNames[i]);
                lNames[i] = "@" + lName;
            }
            return string.Join(",", lNames);
        }


        /// <summary>
        /// Returns relations with IDSHIFTRELTYPE 11 for the given tables. Here aIdObject is
        /// compared with IDDOCUMENT, not ID0, so it has to be a document ID.
        /// </summary>
        public static DataTable GetShiftRelationsAdded(DBLib aDb, string[] aTableNames, long aIdObject)
        {
            ParameterCollection lPar = new ParameterCollection(aDb);

            // This must run before the SQL is assembled, because it both registers the parameters
            // and returns the text spliced into the IN list.
            string lTableNames = AddTableNameParameters(lPar, aTableNames);

            string lSql = @"SELECT * FROM ID_SHIFTRELATION 
								WHERE IDDOCUMENT = @IDOBJECT AND IDSHIFTRELTYPE = 11 AND TABLENAME IN (" + lTableNames + ") AND @NOW BETWEEN VALIDFROM AND VALIDTO";

            lPar.AddLong("IDOBJECT", aIdObject);
            lPar.AddDateTime("NOW", DateTime.Now);


            DataTable lDt = new DataTable();

            aDb.FillDataTable(lDt, lSql, lPar);

            return lDt;
        }

        /// <summary>
        /// Same as GetShiftRelationsAdded, but also narrowed to relations whose ID0 equals the
        /// given document item.
        /// </summary>
        public static DataTable GetShiftRelationsAddedByID0(DBLib aDb, string[] aTableNames, long aIdObject, long aIdDocumentItem)
        {
            ParameterCollection lPar = new ParameterCollection(aDb);

            string lTableNames = AddTableNameParameters(lPar, aTableNames);

            // The escaped \r\n\t sequence inside the string adds only whitespace before the
            // validity condition.
            string lSql = @"SELECT * FROM ID_SHIFTRELATION 
								WHERE IDDOCUMENT = @IDOBJECT 
									AND ID0 = @IDDOCITEM 
									AND IDSHIFTRELTYPE = 11 
									AND TABLENAME IN (" + lTableNames + ") \r\n\t\t\t\t\t\t\t\t\tAND @NOW BETWEEN VALIDFROM AND VALIDTO";

            lPar.AddLong("IDOBJECT", aIdObject);
            lPar.AddLong("IDDOCITEM", aIdDocumentItem);
            lPar.AddDateTime("NOW", DateTime.Now);


            DataTable lDt = new DataTable();

            aDb.FillDataTable(lDt, lSql, lPar);

            return lDt;
        }

        /// <summary>
        /// Counterpart of GetShiftRelationsAdded for IDSHIFTRELTYPE 12, again matching aIdObject
        /// against IDDOCUMENT.
        /// </summary>
        public static DataTable GetShiftRelationsRemoved(DBLib aDb, string[] aTableNames, long aIdObject)
        {
            ParameterCollection lPar = new ParameterCollection(aDb);

            string lTableNames = AddTableNameParameters(lPar, aTableNames);

            string lSql = @"SELECT * FROM ID_SHIFTRELATION 
								WHERE IDDOCUMENT = @IDOBJECT AND IDSHIFTRELTYPE = 12 AND TABLENAME IN (" + lTableNames + ") AND @NOW BETWEEN VALIDFROM AND VALIDTO";

            lPar.AddLong("IDOBJECT", aIdObject);
            lPar.AddDateTime("NOW", DateTime.Now);


            DataTable lDt = new DataTable();

            aDb.FillDataTable(lDt, lSql, lPar);

            return lDt;
        }


        // ---


        private static void SaveShiftAttribute(DBLib aDb, long aIdDocument, long aIdAttrGroup, long aIdAttributeType, long aIdShiftType, object aOriginalIdList, object aOriginalValue, string aUser)
        {
            // The INSERT ... SELECT writes one shift row for each ID_CORPLIMITATTRIBUTE currently
            // valid in the group with the given attribute type. If none is valid, nothing is
            // inserted.
            ParameterCollection lPar = new ParameterCollection(aDb);

            string lSql = @"INSERT INTO ID_SHIFTATTRIBUTE (IDSHIFTATTRIBUTE, IDDOCUMENT, ID0, IDSHIFTTYPE, ORIGINALIDLIST, ORIGINALVALUE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
								SELECT ID_SHIFTATTRIBUTE_SEQ.NEXTVAL, @IDDOC, IDCORPLIMITATTRIBUTE, @IDSHIFTTYPE, @ORIGINALIDLIST, @ORIGINALVALUE, @NOW, @MAXDATE, @U, @NOW
								FROM ID_CORPLIMITATTRIBUTE WHERE IDCORPLIMITATTRGROUP = @IDAG AND IDLIMATTRIBUTETYPE = @IDAT AND @NOW BETWEEN VALIDFROM AND VALIDTO";

            lPar.AddLong("IDDOC", aIdDocument);
            lPar.AddLong("IDAG", aIdAttrGroup);
            lPar.AddLong("IDAT", aIdAttributeType);
            lPar.AddLong("IDSHIFTTYPE", aIdShiftType);

            // When there is no original list ID, the placeholder is replaced by a literal NULL and
            // no parameter is added, so the SQL text and the parameter set stay in agreement.
            if (aOriginalIdList != null && aOriginalIdList != DBNull.Value)
            {
                lPar.AddLong("ORIGINALIDLIST", aOriginalIdList);
            }
            else
            {
                lSql = lSql.Replace("@ORIGINALIDLIST", "NULL");
            }
            if (aOriginalValue != null && aOriginalValue != DBNull.Value)
            {
                string lVal = aOriginalValue.ToString();
                // The text form is cut to at most 3900 characters. For example, a 5000-character
                // value stores only its first 3900.
                lVal = lVal.Substring(0, lVal.Length > 3900 ? 3900 : lVal.Length);

                lPar.AddString("ORIGINALVALUE", lVal);
            }
            else
            {
                lSql = lSql.Replace("@ORIGINALVALUE", "NULL");
            }

            lPar.AddDateTime("MAXDATE", Lib.sMaxDate);
            lPar.AddString("U", aUser);
            lPar.AddDateTime("NOW", DateTime.Now);

            aDb.ExecuteNonQuery(lSql, lPar);
        }

        /// <summary>
        /// The subquery is compared with "=", so it must find at most one currently valid attribute
        /// for the group and type. All open shift rows of that attribute and shift type are then
        /// closed one second before now.
        /// </summary>
        private static void RemoveShiftAttribute(DBLib aDb, long aIdAttrGroup, long aIdAttributeType, long aIdShiftType, string aUser)
        {
            ParameterCollection lPar = new ParameterCollection(aDb);

            string lSql = @"UPDATE ID_SHIFTATTRIBUTE SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
								  WHERE ID0 = (SELECT IDCORPLIMITATTRIBUTE FROM ID_CORPLIMITATTRIBUTE WHERE IDCORPLIMITATTRGROUP = @IDAG 
													AND IDLIMATTRIBUTETYPE = @IDAT AND @NOW BETWEEN VALIDFROM AND VALIDTO) 
										AND IDSHIFTTYPE = @IDSHIFTTYPE AND @NOW BETWEEN VALIDFROM AND VALIDTO";

            lPar.AddLong("IDAG", aIdAttrGroup);
            lPar.AddLong("IDAT", aIdAttributeType);
            lPar.AddLong("IDSHIFTTYPE", aIdShiftType);
            lPar.AddString("U", aUser);
            lPar.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
            lPar.AddDateTime("NOW", DateTime.Now);

            aDb.ExecuteNonQuery(lSql, lPar);
        }

        /// <summary>
        /// Joins group, attribute and shift rows for one document item. The time filter applies
        /// only to the shift rows, not to the group or attribute rows.
        /// </summary>
        private static DataTable GetShiftAttributes(DBLib aDb, long aIdDocumentItem)
        {
            ParameterCollection lPar = new ParameterCollection(aDb);

            string lSql = "SELECT AG.IDCORPLIMITATTRGROUP, A.IDCORPLIMITATTRIBUTE, A.IDLIMATTRIBUTETYPE, S.IDSHIFTTYPE, S.ORIGINALIDLIST, S.ORIGINALVALUE FROM ID_CORPLIMITATTRGROUP AG JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDCORPLIMITATTRGROUP = AG.IDCORPLIMITATTRGROUP) JOIN ID_SHIFTATTRIBUTE S ON (S.ID0 = A.IDCORPLIMITATTRIBUTE) WHERE AG.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN S.VALIDFROM AND S.VALIDTO";

            lPar.AddLong("IDDI", aIdDocumentItem);
            lPar.AddDateTime("NOW", DateTime.Now);

            DataTable lDt = new DataTable();

            aDb.FillDataTable(lDt, lSql, lPar);

            return lDt;
        }


        // ---


        public static void SaveShiftProperty(DBLib aDb, long aIdDocument, string aTableName, string aColumnName, long aIdObject, long aIdShiftType, string aValueType, object aOriginalValue, string aUser)
        {
            // aValueType is spliced into the column name, so only letters and digits are accepted.
            // For example, "N" targets ORIGINALNVALUE, while a null type concatenates as empty and
            // targets ORIGINALVALUE.
            if (aValueType != null && !aValueType.All(char.IsLetterOrDigit))
            {
                throw new ArgumentException("Invalid value type.", "aValueType");
            }

            // Missing or unparsable input is turned into a typed default before binding, so the
            // insert always gets a value.
            object lVal = SafeValueForShift(aOriginalValue, aValueType);

            ParameterCollection lPar = new ParameterCollection(aDb);

            string lSql = @"INSERT INTO ID_SHIFTPROPERTY
								  (IDSHIFTPROPERTY, IDDOCUMENT, TABLENAME, COLUMNNAME, ID0, IDSHIFTTYPE, ORIGINAL" + aValueType + @"VALUE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
								   VALUES (ID_SHIFTPROPERTY_SEQ.NEXTVAL, @IDDOC, @TABLENAME, @COLUMNNAME, @IDOBJECT, @IDSHIFTTYPE, @ORIGINALVALUE, @NOW, @MAXDATE, @U, @NOW)";

            lPar.AddString("TABLENAME", aTableName);
            lPar.AddLong("IDDOC", aIdDocument);
            lPar.AddString("COLUMNNAME", aColumnName);
            lPar.AddLong("IDOBJECT", aIdObject);
            lPar.AddLong("IDSHIFTTYPE", aIdShiftType);
            // The binding method follows the value type. "D" binds a date, "N" binds the number
            // object as is, and "B", "S", null or any other type bind a string.
            if (aValueType == "D")
            {
                lPar.AddDateTime("ORIGINALVALUE", lVal);
            }
            else if (aValueType == "N")
            {
                lPar.Add("ORIGINALVALUE", lVal);
            }
            else
            {
                lPar.AddString("ORIGINALVALUE", lVal);
            }
            lPar.AddDateTime("MAXDATE", Lib.sMaxDate);
            lPar.AddString("U", aUser);
            lPar.AddDateTime("NOW", DateTime.Now);

            aDb.ExecuteNonQuery(lSql, lPar);
        }


        /// <summary>
        /// Maps a value to the form stored for its type code. B and S become text, with "" for null
        /// or DBNull. N becomes 0 when missing or invalid, Int64 when IsValidInteger accepts it,
        /// and double otherwise. D becomes DateTime.MinValue when missing or invalid, and any
        /// unknown code gives "".
        /// </summary>
        private static object SafeValueForShift(object aValue, string aValueType)
        {
            switch (aValueType)
            {
                case "B": //Bool
                case "S": //String
                    if (aValue == null || aValue == DBNull.Value)
                    {
                        return string.Empty;
                    }
                    return aValue.ToString();

                case "N": //Number
                    if (aValue == null || aValue == DBNull.Value || !cz.belletix.isor.Utils.Format.IsValidNumber(aValue.ToString()))
                    {
                        return 0;
                    }
                    if (cz.belletix.isor.Utils.Format.IsValidInteger(aValue.ToString()))
                    {
                        return Convert.ToInt64(aValue);
                    }
                    return Convert.ToDouble(aValue);

                case "D": //Date
                    if (aValue == null || aValue == DBNull.Value || !cz.belletix.isor.Utils.Format.IsValidDate(aValue.ToString()))
                    {
                        return DateTime.MinValue;
                    }
                    return Convert.ToDateTime(aValue);

                default: //Po nezname //DBNull
                    return string.Empty;
            }
        }


        /// <summary>
        /// Closes every currently valid property shift for this table, column, object and shift
        /// type, across all documents, by ending it one second before now.
        /// </summary>
        public static void RemoveShiftProperty(DBLib aDb, string aTableName, string aColumnName, long aIdObject, long aIdShiftType, string aUser)
        {
            ParameterCollection lPar = new ParameterCollection(aDb);

            string lSql = @"UPDATE ID_SHIFTPROPERTY SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
								  WHERE TABLENAME = @TABLENAME AND COLUMNNAME = @COLUMNNAME AND ID0 = @IDOBJECT 
										AND IDSHIFTTYPE = @IDSHIFTTYPE AND @NOW BETWEEN VALIDFROM AND VALIDTO";

            lPar.AddString("TABLENAME", aTableName);
            lPar.AddString("COLUMNNAME", aColumnName);
            lPar.AddLong("IDOBJECT", aIdObject);
            lPar.AddLong("IDSHIFTTYPE", aIdShiftType);
            lPar.AddString("U", aUser);
            lPar.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
            lPar.AddDateTime("NOW", DateTime.Now);

            aDb.ExecuteNonQuery(lSql, lPar);
        }


        /// <summary>
        /// Returns all currently valid property shifts for one object in one table, covering every
        /// column and document.
        /// </summary>
        public static DataTable GetShiftProperty(DBLib aDb, string aTableName, long aIdObject)
        {
            ParameterCollection lPar = new ParameterCollection(aDb);

            string lSql = @"SELECT * FROM ID_SHIFTPROPERTY 
								WHERE TABLENAME = @TABLENAME AND ID0 = @IDOBJECT AND @NOW BETWEEN VALIDFROM AND VALIDTO";

            lPar.AddString("TABLENAME", aTableName);
            lPar.AddLong("IDOBJECT", aIdObject);
            lPar.AddDateTime("NOW", DateTime.Now);


            DataTable lDt = new DataTable();

            aDb.FillDataTable(lDt, lSql, lPar);

            return lDt;
        }
        #endregion
    }
}
