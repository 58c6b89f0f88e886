/*
 * Computes change markers, called shifts, for the collateral and covenant items of a limit, as
 * seen by the current user. The detail methods read the property shift rows of one record once
 * through GetShiftProperty. They turn each field into a string with PropertyShiftString, keyed by
 * column name. The summary methods query ID_SHIFTRELATION and ID_SHIFTPROPERTY for rows valid now
 * and filter them in memory per item by IDSHIFTTYPE 1, 2 and 3. Each item is then classed as none,
 * big, small or all, with a description. Type 1 rows alone make an item big, while type 3 and type
 * 2 rows make it small only when the user's group flags admit them.
 */
using System;
using System.Data;

namespace cz.belletix.ISRCorporateBase
{
	public partial class isrLimit : isrDocumentItem
	{
		//podklady k podrobnému porovnání obsahu karty zajištění kvuli nastavení ikonky zvýraznění u limitu na integraci - viz definition_complement getCollateralDetailShifts
		public static System.Collections.Hashtable GetCollateralDetailShifts(cz.belletix.db.DBLib aDb, long aIdCollateral, System.Data.DataTable vControl, long aIdUser, string aLanguage)
		{
			// jeRisk takes the sales-group check and jeSales the risk-group check; further down,
			// jeRisk decides whether type 3 shifts count and jeSales whether type 2 shifts count.
			bool jeRisk = isrEssApprovalFolder.IsUserInSalesGroup(aDb, aIdUser);
			bool jeSales = isrEssApprovalFolder.IsUserInRiscGroup(aDb, aIdUser);

			// Fetched once and handed to every PropertyShiftString call below, so all fields of
			// this collateral are compared against the same set of shift rows.
			System.Data.DataTable dt = GetShiftProperty(aDb, "ID_CORPLIMITCOLLATERAL", aIdCollateral);
			// Keys are column names, and Hashtable.Add throws ArgumentException on a repeated key.
			// A vControl row whose COLUMNNAME matches a fixed key or an earlier row therefore
			// fails the call, unless it is a NUMBER row, which checks first.
			System.Collections.Hashtable result = new System.Collections.Hashtable(30);
			// The five fixed fields are added before the configurable ones; each call passes a
			// one-letter type code and a code list name, or null where the field has none.
			result.Add("IDCOLLATERALTYPE", PropertyShiftString(aDb, "IDCOLLATERALTYPE", "N", "C_TC_COLLATERALTYPE", dt, jeRisk, jeSales, aLanguage));
			result.Add("NAME", PropertyShiftString(aDb, "NAME", "S", null, dt, jeRisk, jeSales, aLanguage));
			result.Add("CURRENCYMISMATCH", PropertyShiftString(aDb, "CURRENCYMISMATCH", "B", null, dt, jeRisk, jeSales, aLanguage));
			result.Add("IDRATINGDISCOUNT", PropertyShiftString(aDb, "IDRATINGDISCOUNT", "N", "RATING", dt, jeRisk, jeSales, aLanguage));
			result.Add("DISCOUNT", PropertyShiftString(aDb, "DISCOUNT", "N", null, dt, jeRisk, jeSales, aLanguage));

			// vControl adds one field per row: COLUMNNAME gives the key and the field looked up,
			// DATATYPE picks the type code and list; a DATATYPE not listed in the switch is
			// skipped and gets no entry.
			foreach (System.Data.DataRow r in vControl.Rows)
			{
				switch (r["DATATYPE"].ToString())
				{
					case "IDBANK":
						result.Add(r["COLUMNNAME"].ToString(), PropertyShiftString(aDb, r["COLUMNNAME"].ToString(), "N", "BANK", dt, jeRisk, jeSales, aLanguage));
						break;
					case "IDCURRENCY":
						result.Add(r["COLUMNNAME"].ToString(), PropertyShiftString(aDb, r["COLUMNNAME"].ToString(), "N", "CURRENCY", dt, jeRisk, jeSales, aLanguage));
						break;
					case "COUNTRY":
						result.Add(r["COLUMNNAME"].ToString(), PropertyShiftString(aDb, r["COLUMNNAME"].ToString(), "S", "COUNTRY", dt, jeRisk, jeSales, aLanguage));
						break;
					case "IDLIST":
						// IDLIST is the only case whose list name comes from the row itself,
						// through LISTCODE.
						result.Add(r["COLUMNNAME"].ToString(), PropertyShiftString(aDb, r["COLUMNNAME"].ToString(), "N", r["LISTCODE"].ToString(), dt, jeRisk, jeSales, aLanguage));
						break;
					case "LONGSTRING":
					// LONGSTRING and YESNO are handled like PROPERTYVALUETYPE_STRING: type code S
					// with no list.
					case PROPERTYVALUETYPE_STRING:
					case "YESNO":
						result.Add(r["COLUMNNAME"].ToString(), PropertyShiftString(aDb, r["COLUMNNAME"].ToString(), "S", null, dt, jeRisk, jeSales, aLanguage));
						break;
					case PROPERTYVALUETYPE_DATE:
						result.Add(r["COLUMNNAME"].ToString(), PropertyShiftString(aDb, r["COLUMNNAME"].ToString(), "D", null, dt, jeRisk, jeSales, aLanguage));
						break;
					case "NUMBER":
						// Only this case guards against an existing key, so a NUMBER column that
						// repeats a fixed field such as DISCOUNT keeps the first entry instead of
						// throwing.
						if (!result.ContainsKey(r["COLUMNNAME"].ToString()))
						{
							result.Add(r["COLUMNNAME"].ToString(), PropertyShiftString(aDb, r["COLUMNNAME"].ToString(), "N", null, dt, jeRisk, jeSales, aLanguage));
						}
						break;
					case "SUBJECT":
						result.Add(r["COLUMNNAME"].ToString(), PropertyShiftString(aDb, r["COLUMNNAME"].ToString(), "N", "SUBJECT", dt, jeRisk, jeSales, aLanguage));
						break;

				}
			}
			return result;
		}

		/// <summary>
		/// Builds the field-by-field shift strings for one partner-covenant record over a fixed set
		/// of nine fields, in the same way as the collateral detail but with no configurable
		/// fields.
		/// </summary>
		public static System.Collections.Hashtable GetCovenantPartnerDetailShifts(cz.belletix.db.DBLib aDb, long aIdPartnerCovenant, long aIdCovenant, long aIdPartner, long aIdUser, string aLanguage)
		{
			bool jeRisk = isrEssApprovalFolder.IsUserInSalesGroup(aDb, aIdUser);
			bool jeSales = isrEssApprovalFolder.IsUserInRiscGroup(aDb, aIdUser);

			// Shift rows for this record are read once and shared by all nine field lookups.
			System.Data.DataTable dt = GetShiftProperty(aDb, "ID_CORPLIMITPARTNERCOVENANT", aIdPartnerCovenant);
			System.Collections.Hashtable result = new System.Collections.Hashtable(30);

			result.Add("NAME", PropertyShiftString(aDb, "NAME", "S", null, dt, jeRisk, jeSales, aLanguage));
			result.Add("IDOPERATOR", PropertyShiftString(aDb, "IDOPERATOR", "N", "C_TC_COVOPERATOR", dt, jeRisk, jeSales, aLanguage));
			result.Add("VALUE", PropertyShiftString(aDb, "VALUE", "S", null, dt, jeRisk, jeSales, aLanguage));
			result.Add("IDUNIT", PropertyShiftString(aDb, "IDUNIT", "N", "C_TC_COVUNIT", dt, jeRisk, jeSales, aLanguage));
			result.Add("IDCURRENCY", PropertyShiftString(aDb, "IDCURRENCY", "N", "CURRENCY", dt, jeRisk, jeSales, aLanguage));
			result.Add("DESCRIPTION", PropertyShiftString(aDb, "DESCRIPTION", "S", null, dt, jeRisk, jeSales, aLanguage));
			result.Add("IDCHECKFREQ", PropertyShiftString(aDb, "IDCHECKFREQ", "N", "C_TC_COVFREQ", dt, jeRisk, jeSales, aLanguage));
			result.Add("CHECKDATE", PropertyShiftString(aDb, "CHECKDATE", "D", null, dt, jeRisk, jeSales, aLanguage));
			result.Add("CHECKFREQDESCR", PropertyShiftString(aDb, "CHECKFREQDESCR", "S", null, dt, jeRisk, jeSales, aLanguage));

			return result;
		}

		//Vraci hashtable, kde klicem je id zajisteni a hodnotou je string (type|description), kde type = none | small | big | all
		public static System.Collections.Hashtable GetCollateralShifts(cz.belletix.db.DBLib aDb, long aIdDocument, System.Data.DataTable aCollateral, long aIdUser, string aLanguage)
		{
			// Classifies each collateral in aCollateral; as in the other methods, jeRisk later
			// admits type 3 shifts and jeSales type 2 shifts into the small category.
			bool jeRisk = isrEssApprovalFolder.IsUserInSalesGroup(aDb, aIdUser);
			bool jeSales = isrEssApprovalFolder.IsUserInRiscGroup(aDb, aIdUser);

			// First query: relation shifts on the document's collateral rows, with IDSHIFTRELTYPE
			// telling added from removed; both the collateral row and the shift row must be valid
			// at @NOW.
			string sql = @"SELECT C.IDCORPLIMITCOLLATERAL, R.IDSHIFTTYPE, R.IDSHIFTRELTYPE 
										FROM ID_CORPLIMITCOLLATERAL C 
										JOIN ID_SHIFTRELATION R ON (R.ID0 = C.IDCORPLIMITCOLLATERAL) 
										WHERE C.IDDOCUMENT = @IDDOC AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO 
										AND R.TABLENAME = 'ID_CORPLIMITCOLLATERAL' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";
			System.Data.DataTable dtShiftsAdded = new DataTable();
			cz.belletix.db.ParameterCollection pms = new cz.belletix.db.ParameterCollection(aDb);
			pms.AddLong("IDDOC", aIdDocument);
			// Each query takes its own DateTime.Now, so the validity checks of the two queries use
			// instants a few moments apart.
			pms.AddDateTime("NOW", DateTime.Now);
			aDb.FillDataTable(dtShiftsAdded, sql, pms);

			// Second query: property shifts on the same collateral rows; it selects no
			// IDSHIFTRELTYPE, because only whether such a row exists is used below.
			sql = @"SELECT C.IDCORPLIMITCOLLATERAL, R.IDSHIFTTYPE 
						FROM ID_CORPLIMITCOLLATERAL C 
						JOIN ID_SHIFTPROPERTY R ON (R.ID0 = C.IDCORPLIMITCOLLATERAL) 
						WHERE C.IDDOCUMENT = @IDDOC AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO 
						AND R.TABLENAME = 'ID_CORPLIMITCOLLATERAL' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";
			System.Data.DataTable dtShiftsProp = new DataTable();
			pms = new cz.belletix.db.ParameterCollection(aDb);
			pms.AddLong("IDDOC", aIdDocument);
			pms.AddDateTime("NOW", DateTime.Now);
			aDb.FillDataTable(dtShiftsProp, sql, pms);

			System.Collections.Hashtable result = new System.Collections.Hashtable();

			//Zkontroluji změny v detailu zajištění
			foreach (System.Data.DataRow r in aCollateral.Rows)
			{
				// Six in-memory filters per collateral split both result sets by shift types 1, 2
				// and 3; the id is concatenated into the filter text, so it has to be a numeric
				// value for the expression to parse.
				System.Data.DataRow[] addedRiscRows = dtShiftsAdded.Select("IDCORPLIMITCOLLATERAL = " + r["IDCORPLIMITCOLLATERAL"].ToString() + " AND IDSHIFTTYPE = " + 1L);
				System.Data.DataRow[] addedSalesRows = dtShiftsAdded.Select("IDCORPLIMITCOLLATERAL = " + r["IDCORPLIMITCOLLATERAL"].ToString() + " AND IDSHIFTTYPE = " + 2L);
				System.Data.DataRow[] addedBothRows = dtShiftsAdded.Select("IDCORPLIMITCOLLATERAL = " + r["IDCORPLIMITCOLLATERAL"].ToString() + " AND IDSHIFTTYPE = " + 3L);
				System.Data.DataRow[] propRiscRows = dtShiftsProp.Select("IDCORPLIMITCOLLATERAL = " + r["IDCORPLIMITCOLLATERAL"].ToString() + " AND IDSHIFTTYPE = " + 1L);
				System.Data.DataRow[] propSalesRows = dtShiftsProp.Select("IDCORPLIMITCOLLATERAL = " + r["IDCORPLIMITCOLLATERAL"].ToString() + " AND IDSHIFTTYPE = " + 2L);
				System.Data.DataRow[] propBothRows = dtShiftsProp.Select("IDCORPLIMITCOLLATERAL = " + r["IDCORPLIMITCOLLATERAL"].ToString() + " AND IDSHIFTTYPE = " + 3L);

				// Big depends only on type 1 rows, whoever the user is; small needs type 3 rows
				// with jeRisk or type 2 rows with jeSales. Example: one type 2 property row,
				// jeSales true and no type 1 rows give isBig false, isSmall true and type small.
				bool isBig = (addedRiscRows.Length > 0 || propRiscRows.Length > 0);
				bool isSmall = ((jeRisk && (addedBothRows.Length > 0 || propBothRows.Length > 0)) ||
									(jeSales && (addedSalesRows.Length > 0 || propSalesRows.Length > 0)));

				if (!isBig && !isSmall)
				{
					// Every collateral gets an entry, so callers can look up any id; a repeated
					// IDCORPLIMITCOLLATERAL in aCollateral makes Add throw.
					result.Add(r["IDCORPLIMITCOLLATERAL"].ToString(), "none");
				}
				else
				{
					// all when both flags hold, otherwise big or small; the stored value has the
					// form type|description.
					string type = (isBig && isSmall) ? "all" : (isBig ? "big" : "small");
					string description = string.Empty;
					if (isBig)
					{
						description += "Velká změna: ";
						// Only the first matching relation row decides the wording: IDSHIFTRELTYPE
						// equal to SHIFTRELTYPE_ADDED gives the added text, any other value the
						// removed text. A relation shift hides the property note, because the else
						// branch runs only when no relation shift exists.
						if (addedRiscRows.Length > 0)
						{
							description += Convert.ToInt64(addedRiscRows[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED ? "Nové zajištění" : "Odebrané zajištění";
						}
						else if (propRiscRows.Length > 0)
						{
							description += "\nZměny v detailu zajištění";
						}
					}
					if (isSmall)
					{
						// The sales part comes before the risk part, each led by a newline when
						// text is already present. Example: an added type 1 relation plus a type 2
						// property row, for a user with jeSales true, yield all|Velká změna: Nové
						// zajištění\nZměna na Obchodě: \nZměny v detailu zajištění.
						if (jeSales && (addedSalesRows.Length > 0 || propSalesRows.Length > 0))
						{
							if (description.Length > 0)
							{
								description += "\n";
							}
							description += "Změna na Obchodě: ";
							if (addedSalesRows.Length > 0)
							{
								description += Convert.ToInt64(addedSalesRows[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED ? "Nové zajištění" : "Odebrané zajištění";
							}
							else if (propSalesRows.Length > 0)
							{
								description += "\nZměny v detailu zajištění";
							}
						}

						if (jeRisk && (addedBothRows.Length > 0 || propBothRows.Length > 0))
						{
							if (description.Length > 0)
							{
								description += "\n";
							}
							description += "Změna na Risku: ";
							if (addedBothRows.Length > 0)
							{
								description += Convert.ToInt64(addedBothRows[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED ? "Nové zajištění" : "Odebrané zajištění";
							}
							else if (propBothRows.Length > 0)
							{
								description += "\nZměny v detailu zajištění";
							}
						}
					}
					result.Add(r["IDCORPLIMITCOLLATERAL"].ToString(), type + "|" + description);
				}
			}
			return result;
		}

		/// <summary>
		/// Checks shifts on the relation rows linking one collateral to one document item,
		/// optionally narrowed to one sublimit. It returns true and fills aType and aText when a
		/// marker applies, and false otherwise.
		/// </summary>
		public static bool GetCollateralShiftRels(cz.belletix.db.DBLib aDb, long aIdDocumentItem, long aIdCorpLimitCollateral, long aIdCorpSublimit, long aIdUser, out string aType, out string aText)
		{
			// Out values are set before any query, so the false return leaves aType as none and
			// aText empty.
			aType = "none";
			aText = "";

			// Same flag pairing as the other methods: jeRisk admits type 3 shifts and jeSales type
			// 2 shifts.
			bool jeRisk = isrEssApprovalFolder.IsUserInSalesGroup(aDb, aIdUser);
			bool jeSales = isrEssApprovalFolder.IsUserInRiscGroup(aDb, aIdUser);

			cz.belletix.db.ParameterCollection pms = new cz.belletix.db.ParameterCollection(aDb);
			string sql = @"SELECT C.IDCORPLIMITCOLLATERALREL, C.IDCORPLIMITCOLLATERAL, C.IDDOCUMENTITEM, C.IDCORPSUBLIMIT, R.IDSHIFTTYPE, R.IDSHIFTRELTYPE 
								  FROM ID_SHIFTRELATION R 
								  JOIN ID_CORPLIMITCOLLATERALREL C ON (C.IDCORPLIMITCOLLATERALREL = R.ID0) 
								  WHERE R.TABLENAME = 'ID_CORPLIMITCOLLATERALREL' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO 
										AND C.IDDOCUMENTITEM = @IDDI
										AND C.IDCORPLIMITCOLLATERAL = @IDCL";
			pms.AddLong("IDDI", aIdDocumentItem);
			pms.AddLong("IDCL", aIdCorpLimitCollateral);
			pms.AddDateTime("NOW", DateTime.Now);
			// A sublimit id of zero or below leaves the sublimit unfiltered, so rows for every
			// sublimit of this item and collateral are counted.
			if (aIdCorpSublimit > 0)
			{
				sql += " AND C.IDCORPSUBLIMIT = @IDSL";
				pms.AddLong("IDSL", aIdCorpSublimit);
			}

			System.Data.DataTable dt = new DataTable();
			// The rows are then reduced to six flags: for each shift type 1, 2 and 3, whether any
			// added row or any removed row exists. Rows with any other IDSHIFTRELTYPE set none of
			// them.
			aDb.FillDataTable(dt, sql, pms);

			//Nejprve získám detaily, které za shift považuji
			bool isRiskAdd = (dt.Select("IDSHIFTTYPE = " + 1L + " AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_ADDED).Length > 0);
			bool isSalesAdd = (dt.Select("IDSHIFTTYPE = " + 2L + " AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_ADDED).Length > 0);
			bool isBothAdd = (dt.Select("IDSHIFTTYPE = " + 3L + " AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_ADDED).Length > 0);
			bool isRiskRemove = (dt.Select("IDSHIFTTYPE = " + 1L + " AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_REMOVED).Length > 0);
			bool isSalesRemove = (dt.Select("IDSHIFTTYPE = " + 2L + " AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_REMOVED).Length > 0);
			bool isBothRemove = (dt.Select("IDSHIFTTYPE = " + 3L + " AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_REMOVED).Length > 0);

			// Big follows type 1 alone; small follows type 3 with jeRisk or type 2 with jeSales.
			bool isBig = (isRiskAdd || isRiskRemove);
			bool isSmall = (jeRisk && (isBothAdd || isBothRemove)) || (jeSales && (isSalesAdd || isSalesRemove));

			if (!isBig && !isSmall)
			{
				return false;
			}
			aType = (isBig && isSmall) ? "all" : (isBig ? "big" : "small");

			if (isBig)
			{
				// When a type 1 relation was both added and removed, the added text wins because
				// isRiskAdd is tested first; the same order holds for the risk and sales lines
				// below.
				aText += isRiskAdd ? "Velká změna: Přidaná vazba" : "Velká změna: Odebraná vazba";
			}
			// A newline separates the big text from the small text only when both are present.
			if (isBig && isSmall)
			{
				aText += "\n";
			}

			if (isSmall)
			{
				if (jeRisk && (isBothAdd || isBothRemove))
				{
					aText += isBothAdd ? "Změna na risku: Přidána vazba" : "Změna na risku: Odebrána vazba";
				}
				// The separator between the risk and sales lines is written only when both lines
				// are. Since isSmall guarantees at least one small line, aText never ends with a
				// newline.
				if (jeRisk && (isBothAdd || isBothRemove))
				{
					if (jeSales && (isSalesAdd || isSalesRemove))
					{
						aText += "\n";
					}
				}
				if (jeSales && (isSalesAdd || isSalesRemove))
				{
					aText += isSalesAdd ? "Změna na obchodě: Přidána vazba" : "Změna na obchodě: Odebrána vazba";
				}
			}
			return true;
		}

		//Vraci hashtable, kde klicem je id kovenantu a hodnotou je string (type|description), kde type = none | small | big | all
		public static System.Collections.Hashtable GetCovenantShifts(cz.belletix.db.DBLib aDb, long aIdDocument, System.Data.DataTable aCovenants, long aIdUser)
		{
			// Classifies each covenant; unlike the collateral version it takes no language and
			// also counts shifts on the covenant's partner links.
			bool jeRisk = isrEssApprovalFolder.IsUserInSalesGroup(aDb, aIdUser);
			bool jeSales = isrEssApprovalFolder.IsUserInRiscGroup(aDb, aIdUser);

			// First query: relation shifts on the covenant rows themselves, with IDSHIFTRELTYPE
			// telling added from removed.
			string sql = @"SELECT C.IDCORPLIMITCOVENANT, R.IDSHIFTTYPE, R.IDSHIFTRELTYPE 
										FROM ID_CORPLIMITCOVENANT C 
										JOIN ID_SHIFTRELATION R ON (R.ID0 = C.IDCORPLIMITCOVENANT) 
										WHERE C.IDDOCUMENT = @IDDOC AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO 
										AND R.TABLENAME = 'ID_CORPLIMITCOVENANT' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";
			System.Data.DataTable dtShiftsAdded = new DataTable();
			cz.belletix.db.ParameterCollection pms = new cz.belletix.db.ParameterCollection(aDb);
			pms.AddLong("IDDOC", aIdDocument);
			pms.AddDateTime("NOW", DateTime.Now);
			aDb.FillDataTable(dtShiftsAdded, sql, pms);

			// Second query: property shifts recorded on partner-covenant rows, mapped back to
			// their covenant through IDCORPLIMITCOVENANT so they can be counted per covenant.
			sql = @"SELECT C.IDCORPLIMITCOVENANT, R.IDSHIFTTYPE 
						 FROM ID_CORPLIMITPARTNERCOVENANT C 
						 JOIN ID_SHIFTPROPERTY R ON (R.ID0 = C.IDCORPLIMITPARTNERCOVENANT) 
						 JOIN ID_CORPLIMITCOVENANT CV ON (CV.IDCORPLIMITCOVENANT = C.IDCORPLIMITCOVENANT) 
						 WHERE CV.IDDOCUMENT = @IDDOC AND @NOW BETWEEN CV.VALIDFROM AND CV.VALIDTO 
						 AND R.TABLENAME = 'ID_CORPLIMITPARTNERCOVENANT' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";
			System.Data.DataTable dtShiftsProp = new DataTable();
			pms = new cz.belletix.db.ParameterCollection(aDb);
			pms.AddLong("IDDOC", aIdDocument);
			pms.AddDateTime("NOW", DateTime.Now);
			aDb.FillDataTable(dtShiftsProp, sql, pms);

			// Third query: relation shifts on covenant-partner links, with the linked limit's
			// LIMITNAME as PRODUCT and a display name as PARTNER. The Oracle DECODE takes NAME for
			// partner types 1 and 3 and repeats that test on IDPARTNERTYPE2 for type 4. Every
			// other case uses surname and first name.
			sql = @"SELECT C.IDCORPLIMITCOVENANT, CR.IDDOCUMENTITEM, R.IDSHIFTTYPE, R.IDSHIFTRELTYPE, P.IDPARTNER, PR.LIMITNAME PRODUCT, 
						 DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNER 
						 FROM ID_CORPLIMITCOVENANT C 
						 JOIN ID_COVENANTPARTNERREL CR ON (CR.IDCORPLIMITCOVENANT = C.IDCORPLIMITCOVENANT) 
						 JOIN ID_SHIFTRELATION R ON (R.ID0 = CR.IDCOVENANTPARTNERREL) 
						 JOIN ID_CORPLIMITPROPERTY PR ON (PR.IDDOCUMENTITEM = CR.IDDOCUMENTITEM) 
						 JOIN RM_PARTNER P ON (P.IDPARTNER = CR.IDPARTNER) 
						 WHERE C.IDDOCUMENT = @IDDOC AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO 
						 AND R.TABLENAME = 'ID_COVENANTPARTNERREL' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";
			System.Data.DataTable dtShiftsRel = new DataTable();
			pms = new cz.belletix.db.ParameterCollection(aDb);
			pms.AddLong("IDDOC", aIdDocument);
			pms.AddDateTime("NOW", DateTime.Now);
			aDb.FillDataTable(dtShiftsRel, sql, pms);

			System.Collections.Hashtable result = new System.Collections.Hashtable();

			foreach (System.Data.DataRow r in aCovenants.Rows)
			{
				System.Data.DataRow[] addedRiscRows = dtShiftsAdded.Select("IDCORPLIMITCOVENANT = " + r["IDCORPLIMITCOVENANT"].ToString() + " AND IDSHIFTTYPE = " + 1L);
				System.Data.DataRow[] addedSalesRows = dtShiftsAdded.Select("IDCORPLIMITCOVENANT = " + r["IDCORPLIMITCOVENANT"].ToString() + " AND IDSHIFTTYPE = " + 2L);
				System.Data.DataRow[] addedBothRows = dtShiftsAdded.Select("IDCORPLIMITCOVENANT = " + r["IDCORPLIMITCOVENANT"].ToString() + " AND IDSHIFTTYPE = " + 3L);
				System.Data.DataRow[] propRiscRows = dtShiftsProp.Select("IDCORPLIMITCOVENANT = " + r["IDCORPLIMITCOVENANT"].ToString() + " AND IDSHIFTTYPE = " + 1L);
				System.Data.DataRow[] propSalesRows = dtShiftsProp.Select("IDCORPLIMITCOVENANT = " + r["IDCORPLIMITCOVENANT"].ToString() + " AND IDSHIFTTYPE = " + 2L);
				System.Data.DataRow[] propBothRows = dtShiftsProp.Select("IDCORPLIMITCOVENANT = " + r["IDCORPLIMITCOVENANT"].ToString() + " AND IDSHIFTTYPE = " + 3L);

				// Partner-link rows are split by shift type and also by added versus removed,
				// since each direction is listed separately in the description.
				System.Data.DataRow[] addedPartnerRiscRows = dtShiftsRel.Select("IDCORPLIMITCOVENANT = " + r["IDCORPLIMITCOVENANT"].ToString() + " AND IDSHIFTTYPE = " + 1L + " AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_ADDED);
				System.Data.DataRow[] addedPartnerSalesRows = dtShiftsRel.Select("IDCORPLIMITCOVENANT = " + r["IDCORPLIMITCOVENANT"].ToString() + " AND IDSHIFTTYPE = " + 2L + " AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_ADDED);
				System.Data.DataRow[] addedPartnerBothRows = dtShiftsRel.Select("IDCORPLIMITCOVENANT = " + r["IDCORPLIMITCOVENANT"].ToString() + " AND IDSHIFTTYPE = " + 3L + " AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_ADDED);
				System.Data.DataRow[] removedPartnerRiscRows = dtShiftsRel.Select("IDCORPLIMITCOVENANT = " + r["IDCORPLIMITCOVENANT"].ToString() + " AND IDSHIFTTYPE = " + 1L + " AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_REMOVED);
				System.Data.DataRow[] removedPartnerSalesRows = dtShiftsRel.Select("IDCORPLIMITCOVENANT = " + r["IDCORPLIMITCOVENANT"].ToString() + " AND IDSHIFTTYPE = " + 2L + " AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_REMOVED);
				System.Data.DataRow[] removedPartnerBothRows = dtShiftsRel.Select("IDCORPLIMITCOVENANT = " + r["IDCORPLIMITCOVENANT"].ToString() + " AND IDSHIFTTYPE = " + 3L + " AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_REMOVED);

				// Four sources feed each flag: the covenant's own relation rows, property rows,
				// added links and removed links.
				bool isBig = (addedRiscRows.Length > 0 || propRiscRows.Length > 0 || addedPartnerRiscRows.Length > 0 || removedPartnerRiscRows.Length > 0);
				bool isSmall = ((jeRisk && (addedBothRows.Length > 0 || propBothRows.Length > 0 || addedPartnerBothRows.Length > 0 || removedPartnerBothRows.Length > 0)) ||
									(jeSales && (addedSalesRows.Length > 0 || propSalesRows.Length > 0 || addedPartnerSalesRows.Length > 0 || removedPartnerSalesRows.Length > 0)));

				if (!isBig && !isSmall)
				{
					// Covenants without shifts still get a none entry; a repeated
					// IDCORPLIMITCOVENANT in aCovenants makes Add throw.
					result.Add(r["IDCORPLIMITCOVENANT"].ToString(), "none");
				}
				else
				{
					string type = (isBig && isSmall) ? "all" : (isBig ? "big" : "small");
					string description = string.Empty;
					if (isBig)
					{
						description += "Velká změna: ";
						// A relation shift on the covenant itself suppresses the link and property
						// details for this part; only the first row's IDSHIFTRELTYPE chooses
						// between the new and removed wording.
						if (addedRiscRows.Length > 0)
						{
							description += Convert.ToInt64(addedRiscRows[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED ? "Nový ukazatel" : "Odebraný ukazatel";
						}
						else
						{
							if (addedPartnerRiscRows.Length > 0)
							{
								description += "\nPřidána vazba k čerpajícímu limitu: ";
								foreach (System.Data.DataRow r2 in addedPartnerRiscRows)
								{
									description += r2["PRODUCT"].ToString() + "/" + r2["PARTNER"].ToString() + ", ";
								}
								// Strips the trailing comma and space left by the loop; the loop
								// ran at least once, so that pair is always there. Example: links
								// A/X and B/Y end as A/X, B/Y.
								description = description.Remove(description.Length - 2);
							}
							if (removedPartnerRiscRows.Length > 0)
							{
								description += "\nOdebrána vazba k čerpajícímu limitu: ";
								foreach (System.Data.DataRow r2 in removedPartnerRiscRows)
								{
									description += r2["PRODUCT"].ToString() + "/" + r2["PARTNER"].ToString() + ", ";
								}
								description = description.Remove(description.Length - 2);
							}
							if (propRiscRows.Length > 0)
							{
								description += "\nZměna v detailu alespoň jedné vazby ukazatel - čerpající";
							}

						}
					}
					if (isSmall)
					{
						// The sales and risk parts repeat the big part's logic for type 2 and type
						// 3 rows, each led by a newline when text already exists.
						if (jeSales && (addedSalesRows.Length > 0 || propSalesRows.Length > 0 || addedPartnerSalesRows.Length > 0 || removedPartnerSalesRows.Length > 0))
						{
							if (description.Length > 0)
							{
								description += "\n";
							}
							description += "Změna na Obchodě: ";
							if (addedSalesRows.Length > 0)
							{
								description += Convert.ToInt64(addedSalesRows[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED ? "Nový ukazatel" : "Odebraný ukazatel";
							}
							else
							{
								if (addedPartnerSalesRows.Length > 0)
								{
									description += "\nPřidána vazba k čerpajícímu limitu: ";
									foreach (System.Data.DataRow r2 in addedPartnerSalesRows)
									{
										description += r2["PRODUCT"].ToString() + "/" + r2["PARTNER"].ToString() + ", ";
									}
									description = description.Remove(description.Length - 2);
								}
								if (removedPartnerSalesRows.Length > 0)
								{
									description += "\nOdebrána vazba k čerpajícímu limitu: ";
									foreach (System.Data.DataRow r2 in removedPartnerSalesRows)
									{
										description += r2["PRODUCT"].ToString() + "/" + r2["PARTNER"].ToString() + ", ";
									}
									description = description.Remove(description.Length - 2);
								}
								if (propSalesRows.Length > 0)
								{
									description += "\nZměna v detailu alespoň jedné vazby ukazatel - čerpající";
								}
							}
						}
						if (jeRisk && (addedBothRows.Length > 0 || propBothRows.Length > 0 || addedPartnerBothRows.Length > 0 || removedPartnerBothRows.Length > 0))
						{

							if (description.Length > 0)
							{
								description += "\n";
							}
							description += "Změna na Risku: ";
							if (addedBothRows.Length > 0)
							{
								description += Convert.ToInt64(addedBothRows[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED ? "Nový ukazatel" : "Odebraný ukazatel";
							}
							else
							{
								if (addedPartnerBothRows.Length > 0)
								{
									description += "\nPřidána vazba k čerpajícímu limitu: ";
									foreach (System.Data.DataRow r2 in addedPartnerBothRows)
									{
										description += r2["PRODUCT"].ToString() + "/" + r2["PARTNER"].ToString() + ", ";
									}
									description = description.Remove(description.Length - 2);
								}
								if (removedPartnerBothRows.Length > 0)
								{
									description += "\nOdebrána vazba k čerpajícímu limitu: ";
									foreach (System.Data.DataRow r2 in removedPartnerBothRows)
									{
										description += r2["PRODUCT"].ToString() + "/" + r2["PARTNER"].ToString() + ", ";
									}
									description = description.Remove(description.Length - 2);
								}
								if (propBothRows.Length > 0)
								{
									description += "\nZměna v detailu alespoň jedné vazby ukazatel - čerpající";
								}
							}
						}
					}
					// Example: a covenant with only a type 1 property row and no small shifts is
					// stored as big|Velká změna: \nZměna v detailu alespoň jedné vazby ukazatel -
					// čerpající.
					result.Add(r["IDCORPLIMITCOVENANT"].ToString(), type + "|" + description);
				}

			}
			return result;
		}
	}
}
