/*
 * Saves the drawing products (sublimits) of a limit document item by comparing the caller's table
 * with the currently valid ID_CORPSUBLIMIT rows, inserting new rows, updating edited ones and
 * retiring missing ones by closing their VALIDTO. Rows are versioned by VALIDFROM and VALIDTO, and
 * every read keeps only rows valid at the current time, so a retired row disappears from later
 * reads without being deleted. While saving, and only when the folder's approval state calls for
 * it, it records shift relations and property shifts for each added, removed or edited product.
 * GetDrawingProducts supplies the baseline and GetSubLimitShifts the existing relations;
 * RemoveShiftAddSublimit ends relations, and GetSublimitBigShift and GetMaxSublimitNum are
 * separate reads.
 */
using System;
using System.Data;
using System.Linq;
using cz.belletix.db;
using cz.belletix.isor.Frame;


namespace cz.belletix.ISRCorporateBase
{
	//**************************************
	//
	//		ISR LIMIT class
	//
	//**************************************

	public partial class isrLimit : isrDocumentItem
	{
		/// <summary>
		/// Returns true when a product was inserted or retired, or when an existing product's NEW
		/// or IDCURRENCY changed; edits to other columns are saved but do not set the result. The
		/// caller's table must carry CODE, IDSUBLIMITPRODUCT, NAME, ORDERNUM, IDCURRENCY, NEW,
		/// EXISTING, OUTSTAND, AVAILABILITY, MATURITY, IDSPPISTATESUBLIMIT and IDCORPSUBLIMIT. The
		/// ref flags are only ever set to true here, never reset, so the caller decides their
		/// starting value.
		/// </summary>
		public static bool SaveDrawingProducts(DBLib aDb, DBLib aWfDb, long aIdDocumentItem, DataTable aDrawingProducts, string aUser,
			string aLanguage, bool aTemplate, ref bool changeMaturity, ref bool changeAvailability, bool aIsLC)
		{
			// Baseline of stored rows, read once before any write; inserts made below never appear
			// in it, so the retirement loop at the end cannot retire a row inserted in the same
			// call.
			DataTable dtDrawingProducts = GetDrawingProducts(aDb, aIdDocumentItem, aLanguage);
			DataRow[] drs;
			string sSql, sSqlU;
			ParameterCollection parameters;
			bool bExistsChange = false;
			bool bMoveBack2010 = false;
			bool bMoveNext = false;
			long lShiftTypeNext = 0;

			long idDocument = isrDocument.GetIdDocumentOfItem(aDb, aIdDocumentItem);
			long idFolder = isrFolder.GetIdFolderOfDocument(aDb, idDocument);
			// A backward shift is tracked only when the folder is past its first approval
			// procedure and the item is not already a new limit in the SHIFTTYPE_BIG shift.
			bMoveBack2010 = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder) && !IsNewLimitInShift(aDb, aIdDocumentItem, SHIFTTYPE_BIG);

			bMoveNext = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);
			if (bMoveNext) {
				// aWfDb is used only for this lookup of the active step group template code, which
				// picks the next shift type.
				bool includeCo1 = isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005";
				if (includeCo1) {
					//Pokud jsme di Businessu na CO1, posuvame k SO
					lShiftTypeNext = SHIFTTYPE_RISC;
				}
				else {
					//Poustime k Underwritingu - tedy i do E2E schvalovani...
					lShiftTypeNext = SHIFTTYPE_ACC;
				}
                //Kdyz jsme spustili schvalovaci proces, nesmi byt posun z posledniho schvalovani - tedy z Businessu
                bMoveNext = bMoveNext && !IsNewLimitInShift(aDb, aIdDocumentItem, lShiftTypeNext); 
            }
            // Read once before the loop, so relations saved during this call are not visible to
            // the lookups against it further down.
            DataTable dtShiftsSL = GetSubLimitShifts(aDb, aIdDocumentItem, aLanguage);

			//Pokud se nic nemeni...
			foreach (DataRow dr in aDrawingProducts.Rows)
			{
				// A stored row matches an incoming row only when both CODE and IDSUBLIMITPRODUCT
				// are equal; a changed CODE therefore counts as one retired row plus one inserted
				// row.
				drs = dtDrawingProducts.Select("CODE IN ('" + dr["CODE"].ToString() + "') AND IDSUBLIMITPRODUCT = " + dr["IDSUBLIMITPRODUCT"]);

				if (drs.Length == 0)
				{
					//...byl vlozen novy produkt
					bExistsChange = true;
					// Both ref flags are OR-ed, so after the loop they are true when any
					// inserted or edited row set them. They are only ever set true for LC
					// limits.
					changeMaturity = changeMaturity || (aIsLC && !(dr["MATURITY"] == System.DBNull.Value));
					changeAvailability = changeAvailability || (aIsLC && !(dr["AVAILABILITY"] == System.DBNull.Value));
					// The new key is taken from the sequence before the insert so it can be passed
					// to the shift relations and written back to the caller's row.
					sSql = "SELECT ID_CORPSUBLIMIT_SEQ.NEXTVAL FROM DUAL";

					// VALIDFROM is the current time and VALIDTO the maximum date, which keeps the
					// row inside every later current-time filter until it is retired.
					sSqlU = @"INSERT INTO ID_CORPSUBLIMIT 
									(IDCORPSUBLIMIT, IDDOCUMENTITEM, ORDERNUM, IDSUBLIMITPRODUCT, NAME, CODE, IDCURRENCY, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT, NEW, EXISTING, OUTSTAND, AVAILABILITY, MATURITY, IDSPPISTATE, SUBLIMIT_UID) 
									VALUES (@IDSLIM, @IDDI, @ONUM, @IDSP, @N, @C, @IDCURR, @NOW, @MAXDATE, @U, @NOW, @NEWLIM, @EXILIM, @OUTLIM, @AVA, @MAT, @IDSPPISTATE, SUBLIMIT_UID_SEQ.NEXTVAL)";
					long lIdSublimit = aDb.GetLongResult(sSql, null);

					parameters = new ParameterCollection(aDb);
					parameters.AddLong("IDSLIM", lIdSublimit);
					parameters.AddLong("IDDI", aIdDocumentItem);
					parameters.AddInt("ONUM", dr["ORDERNUM"]);
					parameters.AddLong("IDSP", Convert.ToInt64(dr["IDSUBLIMITPRODUCT"]));
					parameters.AddString("N", dr["NAME"]);
					parameters.AddString("C", dr["CODE"]);
					parameters.AddLong("IDCURR", Convert.ToInt64(dr["IDCURRENCY"]));

					if (dr["NEW"] != System.DBNull.Value)
					{
						parameters.AddDouble("NEWLIM", Convert.ToDouble(dr["NEW"]));
					}
					else
					{
						// A missing value is written as a literal NULL in the SQL text instead of
						// a parameter, so no parameter of that name is added.
						sSqlU = sSqlU.Replace("@NEWLIM", "NULL");
					}
					if (dr["EXISTING"] != System.DBNull.Value)
					{
						parameters.AddDouble("EXILIM", Convert.ToDouble(dr["EXISTING"]));
					}
					else
					{
						sSqlU = sSqlU.Replace("@EXILIM", "NULL");
					}
					if (dr["OUTSTAND"] != System.DBNull.Value)
					{
						parameters.AddDouble("OUTLIM", Convert.ToDouble(dr["OUTSTAND"]));
					}
					else
					{
						sSqlU = sSqlU.Replace("@OUTLIM", "NULL");
					}
					if (dr["AVAILABILITY"] != System.DBNull.Value)
					{
						parameters.AddDateTime("AVA", Convert.ToDateTime(dr["AVAILABILITY"]));
					}
					else
					{
						sSqlU = sSqlU.Replace("@AVA", "NULL");
					}
					if (dr["MATURITY"] != System.DBNull.Value)
					{
						parameters.AddDateTime("MAT", Convert.ToDateTime(dr["MATURITY"]));
					}
					else
					{
						sSqlU = sSqlU.Replace("@MAT", "NULL");
					}
					if (dr["IDSPPISTATESUBLIMIT"] != System.DBNull.Value)
					{
						parameters.AddLong("IDSPPISTATE", Convert.ToInt32(dr["IDSPPISTATESUBLIMIT"]));
					}
					else
					{
						sSqlU = sSqlU.Replace("@IDSPPISTATE", "NULL");
					}
					// Lib.sMaxDate serves as the open end of the validity range.
					parameters.AddDateTime("MAXDATE", Lib.sMaxDate);
					parameters.AddString("U", aUser);
					parameters.AddDateTime("NOW", DateTime.Now);
					aDb.ExecuteNonQuery(sSqlU, parameters);
					// Writes the generated key back into the caller's table so the caller can see
					// the new IDCORPSUBLIMIT.
					dr["IDCORPSUBLIMIT"] = lIdSublimit;

					if (bMoveBack2010 || bMoveNext)
					{
						if (bMoveBack2010) { //Posun zpet na prvni schvalovaci Underwriting
							// When no matching relation exists for this product, an ADDED relation
							// is saved; when one exists with a relation type other than
							// SHIFTRELTYPE_ADDED, RemoveShiftAddSublimit ends the product's active
							// relations of that shift type.
							drs = dtShiftsSL.Select("IDSUBLIMITPRODUCT = " + dr["IDSUBLIMITPRODUCT"].ToString() + " AND IDSHIFTRELTYPE = 12 AND IDSHIFTTYPE = 1");
							if (drs.Length == 0)
							{
								// Shift records are attributed to UserIdentity.Current.ShortName,
								// while the sublimit row itself uses aUser.
								SaveShiftRelation(aDb, idDocument, "ID_CORPSUBLIMIT", lIdSublimit, SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
							}
							else if (Convert.ToInt64(drs[0]["IDSHIFTRELTYPE"]) != SHIFTRELTYPE_ADDED)
							{
								RemoveShiftAddSublimit(aDb, aIdDocumentItem, Convert.ToInt64(dr["IDSUBLIMITPRODUCT"]), SHIFTTYPE_BIG, UserIdentity.Current.ShortName);
							}
						}
						if (bMoveNext)
						{
							// Same rule as the backward shift, applied with the next shift type
							// chosen above.
							drs = dtShiftsSL.Select("IDSUBLIMITPRODUCT = " + dr["IDSUBLIMITPRODUCT"].ToString() + " AND IDSHIFTRELTYPE = 12 AND IDSHIFTTYPE = " + lShiftTypeNext.ToString());
							if (drs.Length == 0)
							{
								SaveShiftRelation(aDb, idDocument, "ID_CORPSUBLIMIT", lIdSublimit, lShiftTypeNext, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
							}
							else if (Convert.ToInt64(drs[0]["IDSHIFTRELTYPE"]) != SHIFTRELTYPE_ADDED)
							{
								RemoveShiftAddSublimit(aDb, aIdDocumentItem, Convert.ToInt64(dr["IDSUBLIMITPRODUCT"]), lShiftTypeNext, UserIdentity.Current.ShortName);
							}
						}
					}

				}
				else
				{
					// Values are compared as strings, so two DBNull values compare equal, as empty
					// strings, and a NULL compared with a value counts as a change.
					if (!drs[0]["NEW"].ToString().Equals(dr["NEW"].ToString()) || !drs[0]["IDCURRENCY"].ToString().Equals(dr["IDCURRENCY"].ToString()))
					{
						bExistsChange = true;
					}
					//..byla editovana
					if (!drs[0]["NAME"].ToString().Equals(dr["NAME"].ToString())
						|| !drs[0]["NEW"].ToString().Equals(dr["NEW"].ToString()) || !drs[0]["EXISTING"].ToString().Equals(dr["EXISTING"].ToString()) 
						|| !drs[0]["OUTSTAND"].ToString().Equals(dr["OUTSTAND"].ToString()) || !drs[0]["IDCURRENCY"].ToString().Equals(dr["IDCURRENCY"].ToString())
						|| !drs[0]["ORDERNUM"].ToString().Equals(dr["ORDERNUM"].ToString()) || !drs[0]["AVAILABILITY"].ToString().Equals(dr["AVAILABILITY"].ToString())
						|| !drs[0]["MATURITY"].ToString().Equals(dr["MATURITY"].ToString()) || !drs[0]["IDSPPISTATESUBLIMIT"].ToString().Equals(dr["IDSPPISTATESUBLIMIT"].ToString()))
					{
						// Reached only when at least one column differs; the flags then look at
						// MATURITY and AVAILABILITY alone.
						changeMaturity = changeMaturity || (aIsLC && !drs[0]["MATURITY"].ToString().Equals(dr["MATURITY"].ToString()));
						changeAvailability = changeAvailability || (aIsLC && !drs[0]["AVAILABILITY"].ToString().Equals(dr["AVAILABILITY"].ToString()));
						sSqlU = @"UPDATE ID_CORPSUBLIMIT SET NAME = @N, NEW = @NEWLIM, EXISTING = @EXILIM, OUTSTAND = @OUTLIM, IDCURRENCY = @IDCURR, ORDERNUM = @ONUM,
										AVAILABILITY = @AVA, MATURITY = @MAT, IDSPPISTATE = @IDSPPISTATE , LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDCORPSUBLIMIT = @IDSLIM";
						parameters = new ParameterCollection(aDb);
						parameters.AddString("N", dr["NAME"]);
						// The update is keyed by the stored row's IDCORPSUBLIMIT, since the
						// caller's row may not carry the key.
						parameters.AddLong("IDSLIM", Convert.ToInt64(drs[0]["IDCORPSUBLIMIT"]));
						parameters.AddInt("ONUM", dr["ORDERNUM"]);
						parameters.AddLong("IDCURR", Convert.ToInt64(dr["IDCURRENCY"]));
						
						if (dr["NEW"] != System.DBNull.Value)
						{
							parameters.AddDouble("NEWLIM", Convert.ToDouble(dr["NEW"]));
						}
						else
						{
							sSqlU = sSqlU.Replace("@NEWLIM", "NULL");
						}
						if (dr["EXISTING"] != System.DBNull.Value)
						{
							parameters.AddDouble("EXILIM", Convert.ToDouble(dr["EXISTING"]));
						}
						else
						{
							sSqlU = sSqlU.Replace("@EXILIM", "NULL");
						}
						if (dr["OUTSTAND"] != System.DBNull.Value)
						{
							parameters.AddDouble("OUTLIM", Convert.ToDouble(dr["OUTSTAND"]));
						}
						else
						{
							sSqlU = sSqlU.Replace("@OUTLIM", "NULL");
						}
						if (dr["AVAILABILITY"] != System.DBNull.Value)
						{
							parameters.AddDateTime("AVA", Convert.ToDateTime(dr["AVAILABILITY"]));
						}
						else
						{
							sSqlU = sSqlU.Replace("@AVA", "NULL");
						}
						if (dr["MATURITY"] != System.DBNull.Value)
						{
							parameters.AddDateTime("MAT", Convert.ToDateTime(dr["MATURITY"]));
						}
						else
						{
							sSqlU = sSqlU.Replace("@MAT", "NULL");
						}
						if (dr["IDSPPISTATESUBLIMIT"] != System.DBNull.Value)
						{
							parameters.AddLong("IDSPPISTATE", Convert.ToInt32(dr["IDSPPISTATESUBLIMIT"]));
						}
						else
						{
							sSqlU = sSqlU.Replace("@IDSPPISTATE", "NULL");
						}
						parameters.AddString("U", aUser);
						parameters.AddDateTime("NOW", DateTime.Now);
						aDb.ExecuteNonQuery(sSqlU, parameters);

						#region Shift podminky

						if (bMoveBack2010 || bMoveNext)
						{
							// One property shift is kept per tracked column, with a type code of
							// S, N or D, the stored value as the old value and the incoming value
							// as the new one; ORDERNUM and IDSPPISTATESUBLIMIT are updated but not
							// passed to SetPropertyShift.
							long lsIdSublimit = Convert.ToInt64(drs[0]["IDCORPSUBLIMIT"]);
							// Loaded once and passed to every SetPropertyShift call for this
							// sublimit.
							DataTable dtShiftsProperty = GetShiftProperty(aDb, "ID_CORPSUBLIMIT", lsIdSublimit);

							SetPropertyShift(aDb, idDocument, bMoveBack2010, bMoveNext, dtShiftsProperty, "ID_CORPSUBLIMIT", "NAME"
								, lsIdSublimit, lShiftTypeNext, "S", drs[0]["NAME"], dr["NAME"]);

							SetPropertyShift(aDb, idDocument, bMoveBack2010, bMoveNext, dtShiftsProperty, "ID_CORPSUBLIMIT", "NEW"
								, lsIdSublimit, lShiftTypeNext, "N", drs[0]["NEW"], dr["NEW"]);

							SetPropertyShift(aDb, idDocument, bMoveBack2010, bMoveNext, dtShiftsProperty, "ID_CORPSUBLIMIT", "EXISTING"
								, lsIdSublimit, lShiftTypeNext, "N", drs[0]["EXISTING"], dr["EXISTING"]);

							SetPropertyShift(aDb, idDocument, bMoveBack2010, bMoveNext, dtShiftsProperty, "ID_CORPSUBLIMIT", "OUTSTAND"
								, lsIdSublimit, lShiftTypeNext, "N", drs[0]["OUTSTAND"], dr["OUTSTAND"]);

							SetPropertyShift(aDb, idDocument, bMoveBack2010, bMoveNext, dtShiftsProperty, "ID_CORPSUBLIMIT", "IDCURRENCY"
								, lsIdSublimit, lShiftTypeNext, "N", drs[0]["IDCURRENCY"], dr["IDCURRENCY"]);

							SetPropertyShift(aDb, idDocument, bMoveBack2010, bMoveNext, dtShiftsProperty, "ID_CORPSUBLIMIT", "AVAILABILITY"
								, lsIdSublimit, lShiftTypeNext, "D", drs[0]["AVAILABILITY"], dr["AVAILABILITY"]);

							SetPropertyShift(aDb, idDocument, bMoveBack2010, bMoveNext, dtShiftsProperty, "ID_CORPSUBLIMIT", "MATURITY"
								, lsIdSublimit, lShiftTypeNext, "D", drs[0]["MATURITY"], dr["MATURITY"]);
						}
						#endregion

					}
				}
			}

			//ukoncime vsechny neexistujici
			sSqlU = @"UPDATE ID_CORPSUBLIMIT SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW, CODE = TO_CHAR(IDCORPSUBLIMIT) 
							   WHERE IDCORPSUBLIMIT = @ID";
			// Stored rows with no matching incoming row are retired: VALIDTO becomes one second
			// before now, so the row drops out of GetDrawingProducts, and CODE is rewritten to the
			// row's id text.
			foreach (DataRow row in dtDrawingProducts.Rows)
			{
				drs = aDrawingProducts.Select("CODE IN ('" + row["CODE"].ToString() + "') AND IDSUBLIMITPRODUCT = " + row["IDSUBLIMITPRODUCT"]);
				if (drs.Length == 0)
				{
					//...byl smazan
					bExistsChange = true;
					parameters = new ParameterCollection(aDb);
					parameters.AddLong("ID", row["IDCORPSUBLIMIT"]);
					parameters.AddString("U", aUser);
					parameters.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
					parameters.AddDateTime("NOW", DateTime.Now);
					aDb.ExecuteNonQuery(sSqlU, parameters);

					if (bMoveBack2010) //Posun zpet na prvni schvalovaci Businesovou proceduru
					{
						// When no relation exists for this sublimit, a REMOVED relation is saved;
						// when the existing one is ADDED, that ADDED relation is ended through
						// RemoveShiftRelation instead of recording a removal.
						drs = dtShiftsSL.Select("IDCORPSUBLIMIT = " + row["IDCORPSUBLIMIT"].ToString()+ " AND IDSHIFTTYPE = 1");
						if (drs.Length == 0)
						{
							SaveShiftRelation(aDb, idDocument, "ID_CORPSUBLIMIT", Convert.ToInt64(row["IDCORPSUBLIMIT"]), SHIFTTYPE_BIG, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
						}
						else if (Convert.ToInt64(drs[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
						{
							RemoveShiftRelation(aDb, "ID_CORPSUBLIMIT", Convert.ToInt64(row["IDCORPSUBLIMIT"]), SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
						}
					}
					if (bMoveNext)
					{
						// Same handling for the next shift type, using the type chosen at the
						// start of the method.
						drs = dtShiftsSL.Select("IDCORPSUBLIMIT = " + row["IDCORPSUBLIMIT"].ToString() + " AND IDSHIFTTYPE = " + lShiftTypeNext.ToString());
						if (drs.Length == 0)
						{
							SaveShiftRelation(aDb, idDocument, "ID_CORPSUBLIMIT", Convert.ToInt64(row["IDCORPSUBLIMIT"]), lShiftTypeNext, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
						}
						else if (Convert.ToInt64(drs[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
						{
							RemoveShiftRelation(aDb, "ID_CORPSUBLIMIT", Convert.ToInt64(row["IDCORPSUBLIMIT"]), lShiftTypeNext, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
						}
					}
				}
			}
			return bExistsChange;
		}

		/// <summary>
		/// Returns one row from DUAL whose four columns are the ORIGINALNVALUE of the currently
		/// valid property shift with shift type 1 for NEW, EXISTING, OUTSTAND and IDCURRENCY; a
		/// column is NULL when no such shift exists.
		/// </summary>
		public static DataTable GetSublimitBigShift(DBLib aDb, long aIdSublimit)
		{
			ParameterCollection parameters = new ParameterCollection(aDb);
			//Pokud je shiftType = 1 shift se bere z prvniho "big fix" schvalovaciho procesu
			String sSql = @"SELECT (SELECT ORIGINALNVALUE FROM ID_SHIFTPROPERTY WHERE TABLENAME = 'ID_CORPSUBLIMIT' AND COLUMNNAME = 'NEW' AND ID0 = @IDSLIM AND IDSHIFTTYPE = @BS AND @NOW BETWEEN VALIDFROM AND VALIDTO) NEW
					, (SELECT ORIGINALNVALUE FROM ID_SHIFTPROPERTY WHERE TABLENAME = 'ID_CORPSUBLIMIT' AND COLUMNNAME = 'EXISTING' AND ID0 = @IDSLIM AND IDSHIFTTYPE = @BS AND @NOW BETWEEN VALIDFROM AND VALIDTO) EXISTING
					, (SELECT ORIGINALNVALUE FROM ID_SHIFTPROPERTY WHERE TABLENAME = 'ID_CORPSUBLIMIT' AND COLUMNNAME = 'OUTSTAND' AND ID0 = @IDSLIM AND IDSHIFTTYPE = @BS AND @NOW BETWEEN VALIDFROM AND VALIDTO) OUTSTAND
					, (SELECT ORIGINALNVALUE FROM ID_SHIFTPROPERTY WHERE TABLENAME = 'ID_CORPSUBLIMIT' AND COLUMNNAME = 'IDCURRENCY' AND ID0 = @IDSLIM AND IDSHIFTTYPE = @BS AND @NOW BETWEEN VALIDFROM AND VALIDTO) IDCURRENCY
					FROM DUAL";
			parameters.AddLong("BS", 1L);
			parameters.AddLong("IDSLIM", aIdSublimit);
			parameters.AddDateTime("NOW", DateTime.Now);

			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sSql, parameters);

			return dt;
		}

        public static DataTable GetSubLimitShifts(DBLib aDb, long aIdDocumentItem, string aLanguage)
        {
            ParameterCollection parameters = new ParameterCollection(aDb);
            // Returns every currently valid shift relation for any sublimit of the item, retired
            // sublimits included, because only the relation's validity is filtered; CZ selects
            // RM_LIST.NAME, any other language NAMEENG.
            string sSql = "SELECT S.IDCORPSUBLIMIT, S.CODE, S.IDSUBLIMITPRODUCT, R.IDSHIFTTYPE, R.IDSHIFTRELTYPE, L." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + " PRODUCT " +
                                "FROM ID_SHIFTRELATION R " +
                                "JOIN ID_CORPSUBLIMIT S ON (S.IDCORPSUBLIMIT = R.ID0) " +
                                "JOIN RM_LIST L ON (L.IDLIST = S.IDSUBLIMITPRODUCT) " +
                                "WHERE R.TABLENAME = 'ID_CORPSUBLIMIT' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO AND S.IDDOCUMENTITEM = @IDDI";

            parameters.AddLong("IDDI", aIdDocumentItem);
            parameters.AddDateTime("NOW", DateTime.Now);

            DataTable dtProducts = new DataTable();
            aDb.FillDataTable(dtProducts, sSql, parameters);
            return dtProducts;
        }
		/// <summary>
		/// Ends every currently valid relation of the given shift type for all sublimit rows of the
		/// item with that product, whatever their relation type, retired rows included.
		/// </summary>
		private static void RemoveShiftAddSublimit(DBLib aDb, long aIdDocumentItem, long aIdProduct, long aIdShiftType, string aUser)
		{
			ParameterCollection parameters = new ParameterCollection(aDb);
			string sSql = @"UPDATE ID_SHIFTRELATION SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
								  WHERE TABLENAME = 'ID_CORPSUBLIMIT' 
										AND ID0 IN (SELECT IDCORPSUBLIMIT FROM ID_CORPSUBLIMIT WHERE IDDOCUMENTITEM = @IDDI AND IDSUBLIMITPRODUCT = @IDP) 
										AND IDSHIFTTYPE = @IDSHIFTTYPE AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			parameters.AddLong("IDDI", aIdDocumentItem);
			parameters.AddLong("IDP", aIdProduct);
			parameters.AddLong("IDSHIFTTYPE", aIdShiftType);
			parameters.AddString("U", aUser);
			// Closing one second before now puts the relation outside the current-time filters of
			// later reads in the same process.
			parameters.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
			parameters.AddDateTime("NOW", DateTime.Now);
			aDb.ExecuteNonQuery(sSql, parameters);
		}
        /// <summary>
        /// Vrati platne sublimity (cerpaci produkty) polozky dokumentu.
        /// </summary>
        public static DataTable GetDrawingProducts(DBLib aDb, long aIdDocumentItem, string aLanguage)
        {
            // CZ maps to an empty suffix and any other code is appended to NAME, so ENG selects
            // P.NAMEENG; only letters, digits and underscores are accepted because the suffix
            // becomes part of the SQL text.
            string sLanguage = aLanguage == "CZ" ? "" : aLanguage;
            // A null language skips the check and adds nothing to the column name, so P.NAME is
            // used.
            if (sLanguage != null && !sLanguage.All(ch => (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_'))
            {
                throw new ArgumentException("Invalid language code.", "aLanguage");
            }
            // ROWNUM is taken in the outer query because Oracle assigns it before ORDER BY in the
            // same query; wrapping the ordered query numbers R from 1 in ORDERNUM order.
            string sSql = "SELECT ROWNUM R, AUX.* FROM (" +
                            "SELECT S.IDCORPSUBLIMIT, S.IDDOCUMENTITEM, S.ORDERNUM, S.IDSUBLIMITPRODUCT, S.NAME, S.CODE, S.IDCURRENCY, S.VALIDFROM, S.VALIDTO, S.CREATEDBY, S.CREATEDAT,"
								+ "S.LASTLYEDITEDBY, S.LASTLYEDITEDAT, S.IDCLONEDFROM, S.NEW, S.EXISTING, S.OUTSTAND, S.SUBLIMIT_UID, S.MATURITY, S.AVAILABILITY, TRUNC(S.WCV_CZK,2) WCV_CZK, TRUNC(S.UNSECURED,2) UNSECURED, "
								+ "P.NAME" + sLanguage + " PRODUCT, C.CODE CURRENCY, P.NAME" + sLanguage + " || ' ' || REPLACE(S.CODE, 'P') || ':' PRINTNAME, CP.PRICING, CP.OPCE, "
								+ "CP.IDSPPISTATE, SST.NAME SPPISTATENAME, CP.IDSPPISTATEPREV,"
								+ "S.IDSPPISTATE IDSPPISTATESUBLIMIT, SSTS.NAME SPPISTATENAMESUBLIMIT, NVL(SPPI.NAME, SPPB.NAME) SPPISTATUS "
							+ " FROM ID_CORPSUBLIMIT S "
							+ " JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = S.IDDOCUMENTITEM"
							+ " JOIN RM_CURRENCY C ON (C.IDCURRENCY = S.IDCURRENCY) "
							+ " JOIN RM_LIST P ON (S.IDSUBLIMITPRODUCT = P.IDLIST) "
							+ " LEFT OUTER JOIN ID_SPPISTATETYPE SST ON SST.IDSPPISTATETYPE = CP.IDSPPISTATE"
							+ " LEFT OUTER JOIN ID_SPPISTATETYPE SSTS ON SSTS.IDSPPISTATETYPE = S.IDSPPISTATE"
							+ " LEFT JOIN ID_SPPISTATETYPE SPPI ON SPPI.IDSPPISTATETYPE = S.IDSPPISTATE"
							+ " LEFT JOIN ID_SPPISTATETYPE SPPB ON SPPB.IDSPPISTATETYPE = S.IDSPPISTATEPREV "
							+ " WHERE S.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN S.VALIDFROM AND S.VALIDTO "
							+ " ORDER BY S.ORDERNUM) AUX";
            ParameterCollection parameters = new ParameterCollection(aDb);
            parameters.AddLong("IDDI", aIdDocumentItem);
			parameters.AddDateTime("NOW", DateTime.Now);

			DataTable dtProducts = new DataTable();
            aDb.FillDataTable(dtProducts, sSql, parameters);
            return dtProducts;
        }

        /// <summary>
        /// MAX covers every row of the item, retired ones included, so a number once used is still
        /// counted after its row is retired.
        /// </summary>
        public static int GetMaxSublimitNum(DBLib aDb, long aIdDocumentItem)
        {
            string sSql = "SELECT MAX(ORDERNUM) FROM ID_CORPSUBLIMIT WHERE IDDOCUMENTITEM = @IDDI";
            ParameterCollection parameters = new ParameterCollection(aDb);
            parameters.AddLong("IDDI", aIdDocumentItem);
            return (int)aDb.GetLongResult(sSql, parameters);
        }
	}
}
