/*
 * Reads limit attribute groups and their attribute values for a document item, and derives values
 * from them. Most methods build one SQL query, bind the document item and the current time as
 * parameters, and fill a DataTable through DBLib. Every query keeps only rows whose
 * VALIDFROM..VALIDTO range contains that time. Language suffixes and code lists are pasted into
 * the SQL text, so they first pass through CheckLanguageSuffix and CheckCodeList.
 * GetLimitAttrGroupsShifts builds on GetLimitAttrGroups, GetAttrGroupPartnerRels and
 * GetGroupAttributes, then rolls back pending shift changes on their results.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;

using cz.belletix.db;

namespace cz.belletix.ISRCorporateBase {
	public partial class isrLimit : isrDocumentItem {

		#region "LC"

		/// <summary>
		/// Returns the LC value of one kind for a sublimit, taken from attributes in groups that
		/// are currently valid and tied to the sublimit. MATURITY and AVAILABILITY give a boxed
		/// nullable DateTime, PRICING gives a string or null, and any other type throws after the
		/// query has already run.
		/// </summary>
		public static Object GetSublimitLcValue(DBLib aDb, long aIdDocumentItem, long aIdCorpSublimit, LC_VALUETYPE valueType) {
			ParameterCollection pars = new ParameterCollection(aDb);
			// The enum name is appended to "AT.IS_", so LC_VALUETYPE.PRICING filters on the
			// AT.IS_PRICING flag column. Each value type therefore needs a matching column in
			// ID_LIMATTRIBUTETYPE.
			string strSql =
							@"SELECT A.VALUE 
								FROM ID_LIMATTRGROUPTYPE GT 
								JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) 
								JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) 
								JOIN ID_ATTRGROUPPARTNERREL R ON (R.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) 
								join id_limattributetype AT on AT.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE
								WHERE G.IDDOCUMENTITEM = @IDDI AND R.IDCORPSUBLIMIT = @IDSLIM AND AT.IS_" + valueType + @" = 1
								AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO 
								AND A.VALUE IS NOT NULL
								ORDER BY NVL(A.LASTLYEDITEDAT, A.CREATEDAT) DESC";

			pars.AddLong("IDDI", aIdDocumentItem);
			pars.AddLong("IDSLIM", aIdCorpSublimit);
			// A single timestamp is bound once and used for both the group and the
			// partner-relation validity checks in this query.
			pars.AddDateTime("NOW", DateTime.Now);

			DataTable table = new DataTable();
			aDb.FillDataTable(table, strSql, pars);

			// The query orders rows by last edit, falling back to creation time when there was no
			// edit. The date branches ignore that order and scan every row, while PRICING depends
			// on it.
			switch (valueType) {
				case LC_VALUETYPE.MATURITY:
				case LC_VALUETYPE.AVAILABILITY:
					// check max value
					DateTime? max = null;
					// Rows whose value Lib.ToValidDate turns into null are skipped once a date has
					// been found. Example: the dates null, 2024-03-01 and 2024-01-15 give max
					// null, then 2024-03-01, then it stays 2024-03-01.
					foreach (DataRow row in table.Rows) {
						DateTime? date = Lib.ToValidDate(row["VALUE"]);

						if (max != null) {
							if (date != null && date > max) {
								max = date;
							}
						} else {
							max = date;
						}
					}
					// Null when no row produced a date.
					return max;
				case LC_VALUETYPE.PRICING:
					// check last value
					return (table.Rows.Count > 0 ? table.Rows[0]["VALUE"].ToString() : null);
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Works like the MATURITY case of GetSublimitLcValue, but only counts group-partner
		/// relations of one partner.
		/// </summary>
		public static Object GetPartnerSublimitMaturity(DBLib aDb, long aIdDocumentItem, long aIdCorpSublimit, long aIdPartner) {
			ParameterCollection pars = new ParameterCollection(aDb);
			// ORDER BY A.VALUE DESC does not decide the result, because the loop below still
			// computes the greatest converted date across all rows.
			string strSql =
							@"SELECT A.VALUE
								FROM ID_LIMATTRGROUPTYPE GT
								JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE)
								JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP)
								JOIN ID_ATTRGROUPPARTNERREL R ON (R.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP)
								JOIN ID_LIMATTRIBUTETYPE AT ON AT.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE
								WHERE G.IDDOCUMENTITEM = @IDDI AND R.IDCORPSUBLIMIT = @IDSLIM AND R.IDPARTNER = @IDP
								AND AT.IS_MATURITY = 1 AND A.VALUE IS NOT NULL
								AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO
								ORDER BY A.VALUE DESC";

			pars.AddLong("IDDI", aIdDocumentItem);
			pars.AddLong("IDSLIM", aIdCorpSublimit);
			pars.AddLong("IDP", aIdPartner);
			pars.AddDateTime("NOW", DateTime.Now);

			DataTable table = new DataTable();
			aDb.FillDataTable(table, strSql, pars);

			// check max value
			DateTime? max = null;
			foreach (DataRow row in table.Rows) {
				DateTime? date = Lib.ToValidDate(row["VALUE"]);

				if (max != null) {
					if (date != null && date > max) {
						max = date;
					}
				} else {
					max = date;
				}
			}
			// Returns a boxed DateTime, or null when no row converted to a date.
			return max;
		}

		#endregion "LC"

		#region limit + shift

		/// <summary>
		/// The language code becomes part of a column name, such as "EN" giving GT.GROUPNAMEEN.
		/// Only letters, digits and underscore are accepted. A null or empty code is returned
		/// unchanged and selects plain GT.GROUPNAME.
		/// </summary>
		private static string CheckLanguageSuffix(string aLanguage) {
			if (!string.IsNullOrEmpty(aLanguage) && !Regex.IsMatch(aLanguage, "^[A-Za-z0-9_]+$")) {
				throw new ArgumentException("Invalid language code", "aLanguage");
			}
			return aLanguage;
		}

		/// <summary>
		/// Accepts a comma-separated list for a SQL IN clause and throws ArgumentException naming
		/// aParamName for anything else. Null or empty input is returned as it is.
		/// </summary>
		private static string CheckCodeList(string aCodes, string aParamName) {
			// One list item is either a single-quoted literal with embedded quotes doubled, or a
			// bare word of letters, digits and underscore. Example: "'DRAW', 'A''B', X1" passes,
			// while "'DRAW'; X" throws because of the semicolon.
			const string item = @"(?:'(?:[^']|'')*'|[A-Za-z0-9_]+)";
			if (!string.IsNullOrEmpty(aCodes) && !Regex.IsMatch(aCodes, @"^\s*" + item + @"(?:\s*,\s*" + item + @")*\s*$")) {
				throw new ArgumentException("Invalid code list", aParamName);
			}
			return aCodes;
		}

		/// <summary>
		/// Returns the distinct currently valid attribute groups of the document item whose type
		/// code is in aAttrGroupTypeCodes. A group qualifies only if one of its partners also has a
		/// current DRAW-type partner relation on the same document item. Rows are sorted by type
		/// ORDERNUM, then by group VALIDFROM.
		/// </summary>
		public static DataTable GetLimitAttrGroups(DBLib aDb, long aIdDocumentItem, string aAttrGroupTypeCodes, string aLanguage) {
			ParameterCollection pars = new ParameterCollection(aDb);
			// IDCORPSUBLIMIT is selected as a NULL placeholder so that callers, and the shift rows
			// added in GetLimitAttrGroupsShifts, all share the same column set.
			string strSql =
				@"SELECT DISTINCT GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + CheckLanguageSuffix(aLanguage) + @" GROUPNAME, GT.ORDERNUM, G.IDCORPLIMITATTRGROUP, NULL IDCORPSUBLIMIT, G.VALIDFROM, G.CODE
									FROM ID_LIMATTRGROUPTYPE GT
									JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE)
									JOIN ID_ATTRGROUPPARTNERREL R1 ON R1.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP
									JOIN ID_CORPLIMITPARTNERREL R2 ON R2.IDPARTNER = R1.IDPARTNER
									JOIN ID_CORPLIMITPARTNERRELTYPE RT ON RT.IDCORPLIMITPARTNERRELTYPE = R2.IDCORPLIMITPARTNERRELTYPE
									WHERE G.IDDOCUMENTITEM = @IDDI AND GT.CODE IN (" + CheckCodeList(aAttrGroupTypeCodes, "aAttrGroupTypeCodes") + @") AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO
									AND R2.IDDOCUMENTITEM = G.IDDOCUMENTITEM 
									AND @NOW BETWEEN R2.VALIDFROM AND R2.VALIDTO AND RT.CODE = 'DRAW'
									AND @NOW BETWEEN R1.VALIDFROM AND R1.VALIDTO
									ORDER BY GT.ORDERNUM, G.VALIDFROM";

			pars.AddLong("IDDI", aIdDocumentItem);
			pars.AddDateTime("NOW", DateTime.Now);

			DataTable dtAttrGroups = new DataTable();
			aDb.FillDataTable(dtAttrGroups, strSql, pars);

			return dtAttrGroups;
		}

		/// <summary>
		/// Same filter as GetLimitAttrGroups, but without the G.CODE column. It also drops groups
		/// that have no currently valid attribute with a non-null value.
		/// </summary>
		public static DataTable GetLimitAttrGroupsNew(DBLib aDb, long aIdDocumentItem, string aAttrGroupTypeCodes, string aCodeLanguage) {
			ParameterCollection pars = new ParameterCollection(aDb);
			string strSql =
				@"SELECT DISTINCT GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + CheckLanguageSuffix(aCodeLanguage) + @" GROUPNAME, GT.ORDERNUM, G.IDCORPLIMITATTRGROUP, NULL IDCORPSUBLIMIT, G.VALIDFROM
									FROM ID_LIMATTRGROUPTYPE GT
									JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE)
									JOIN ID_ATTRGROUPPARTNERREL R1 ON R1.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP
									JOIN ID_CORPLIMITPARTNERREL R2 ON R2.IDPARTNER = R1.IDPARTNER
									JOIN ID_CORPLIMITPARTNERRELTYPE RT ON RT.IDCORPLIMITPARTNERRELTYPE = R2.IDCORPLIMITPARTNERRELTYPE
									WHERE G.IDDOCUMENTITEM = @IDDI AND GT.CODE IN (" + CheckCodeList(aAttrGroupTypeCodes, "aAttrGroupTypeCodes") + @") AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO
									AND R2.IDDOCUMENTITEM = G.IDDOCUMENTITEM 
									AND @NOW BETWEEN R2.VALIDFROM AND R2.VALIDTO AND RT.CODE = 'DRAW'
									AND @NOW BETWEEN R1.VALIDFROM AND R1.VALIDTO
									AND EXISTS (SELECT * FROM ID_CORPLIMITATTRIBUTE WHERE IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP AND VALUE IS NOT NULL AND @NOW BETWEEN VALIDFROM AND VALIDTO)
									ORDER BY GT.ORDERNUM, G.VALIDFROM";

			pars.AddLong("IDDI", aIdDocumentItem);
			pars.AddDateTime("NOW", DateTime.Now);

			DataTable dtAttrGroups = new DataTable();
			aDb.FillDataTable(dtAttrGroups, strSql, pars);

			return dtAttrGroups;
		}

		/// <summary>
		/// Z daneho verzovaneho atribut_group zjisti, jestli existuje zmena hodnot atributu oproti predchozimu limitu
		/// </summary>
		/// <param name="aDb">connection to DB</param>
		/// <param name="aCurrAttrGroupId">skupina atributu aktualniho limitu</param>
		/// <param name="aCurrLimitId">aktualni limit</param>
		/// <param name="aPrevLimitId">predchozi limit</param>
		public static bool ExistChangeInAttributesBetweenLimitVersions(DBLib aDb, long aCurrAttrGroupId, long aCurrLimitId, long aPrevLimitId, string aLanguage) {
			// The previous version is found by walking IDCLONEDFROM links from the current group
			// through ever older clones, and keeping the one that belongs to aPrevLimitId.
			ParameterCollection pars = new ParameterCollection(aDb);

			// z aktualniho limit_attr_group najit prislusny z predchoziho limitu
			string strSql =
						@"SELECT IDCORPLIMITATTRGROUP FROM (
									SELECT * FROM ID_CORPLIMITATTRGROUP G
									START WITH G.IDCORPLIMITATTRGROUP = @IDAG
									CONNECT BY PRIOR IDCLONEDFROM = IDCORPLIMITATTRGROUP
									) WHERE IDDOCUMENTITEM = @IDLP";

			pars.AddLong("IDAG", aCurrAttrGroupId);
			pars.AddLong("IDLP", aPrevLimitId);

			// A negative result is treated as "no clone of this group in the previous limit".
			long prevAttrGroupId = aDb.GetLongResult(strSql, pars);
			if (prevAttrGroupId < 0) {
				// v predchozim limitu neexistuje skupina atributu, to znamena, ze zmena je
				return true;
			}

			// Both sides are loaded in the same language and with the same flag, so their rows can
			// be compared column by column.
			DataTable dtCurr = isrLimit.GetGroupAttributes(aDb, aCurrAttrGroupId, false, aLanguage);
			DataTable dtPrev = isrLimit.GetGroupAttributes(aDb, prevAttrGroupId, false, aLanguage);

			// Only attributes of the current group are checked against the previous one. An
			// attribute type present only in the previous group does not count as a change.
			foreach (DataRow rrCurr in dtCurr.Rows) {
				// Each comparison uses the first previous row of the same attribute type.
				DataRow[] aR = dtPrev.Select("IDLIMATTRIBUTETYPE = " + rrCurr["IDLIMATTRIBUTETYPE"]);
				if (aR.Length == 0) {
					return true;
				}

				// Values are compared as strings, and DBNull.ToString() gives an empty string, so
				// null and an empty value count as equal.
				if (!aR[0]["IDLIST"].ToString().Equals(rrCurr["IDLIST"].ToString())) {
					return true;
				}
				if (!aR[0]["VALUE"].ToString().Equals(rrCurr["VALUE"].ToString())) {
					return true;
				}
			}

			// Reached only when every current attribute type exists in the previous group with the
			// same IDLIST and VALUE.
			return false;
		}

		/// <summary>
		/// Overload that selects groups through their type's supergroup code (RM_LIST) rather than
		/// their type code. Type codes listed in aAttrGroupTypeCodesOut are then excluded. The
		/// partner and DRAW conditions are the same as in the other overload.
		/// </summary>
		public static DataTable GetLimitAttrGroups(DBLib aDb, long aIdDocumentItem, string aSuperGroupCodes, string aAttrGroupTypeCodesOut, string aLanguage) {
			ParameterCollection pars = new ParameterCollection(aDb);
			string strSql =
				@"SELECT DISTINCT GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + CheckLanguageSuffix(aLanguage) + @" GROUPNAME, GT.ORDERNUM, G.IDCORPLIMITATTRGROUP, NULL IDCORPSUBLIMIT, G.VALIDFROM, G.CODE
									FROM ID_LIMATTRGROUPTYPE GT
									JOIN RM_LIST SG ON (SG.IDLIST = GT.IDSUPERGROUP)
									JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE)
									JOIN ID_ATTRGROUPPARTNERREL R1 ON R1.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP
									JOIN ID_CORPLIMITPARTNERREL R2 ON R2.IDPARTNER = R1.IDPARTNER
									JOIN ID_CORPLIMITPARTNERRELTYPE RT ON RT.IDCORPLIMITPARTNERRELTYPE = R2.IDCORPLIMITPARTNERRELTYPE
									WHERE G.IDDOCUMENTITEM = @IDDI AND SG.CODE IN (" + CheckCodeList(aSuperGroupCodes, "aSuperGroupCodes") + @")
									AND R2.IDDOCUMENTITEM = G.IDDOCUMENTITEM 
									AND @NOW BETWEEN R2.VALIDFROM AND R2.VALIDTO AND RT.CODE = 'DRAW'
									AND @NOW BETWEEN R1.VALIDFROM AND R1.VALIDTO
									AND GT.CODE NOT IN (" + CheckCodeList(aAttrGroupTypeCodesOut, "aAttrGroupTypeCodesOut") + @") AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO
									ORDER BY GT.ORDERNUM, G.VALIDFROM";

			pars.AddLong("IDDI", aIdDocumentItem);
			pars.AddDateTime("NOW", DateTime.Now);

			DataTable dtAttrGroups = new DataTable();
			aDb.FillDataTable(dtAttrGroups, strSql, pars);

			return dtAttrGroups;
		}

		/// <summary>
		/// Supergroup variant that leaves out G.CODE and keeps only groups with at least one
		/// current non-null attribute value, as GetLimitAttrGroupsNew does for type codes.
		/// </summary>
		public static DataTable GetLimitAttrGroupsNew(DBLib aDb, long aIdDocumentItem, string aSuperGroupCodes, string aAttrGroupTypeCodesOut, string aCodeLanguage) {
			ParameterCollection pars = new ParameterCollection(aDb);
			string strSql =
				@"SELECT DISTINCT GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + CheckLanguageSuffix(aCodeLanguage) + @" GROUPNAME, GT.ORDERNUM, G.IDCORPLIMITATTRGROUP, NULL IDCORPSUBLIMIT, G.VALIDFROM
									FROM ID_LIMATTRGROUPTYPE GT
									JOIN RM_LIST SG ON (SG.IDLIST = GT.IDSUPERGROUP)
									JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE)
									JOIN ID_ATTRGROUPPARTNERREL R1 ON R1.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP
									JOIN ID_CORPLIMITPARTNERREL R2 ON R2.IDPARTNER = R1.IDPARTNER
									JOIN ID_CORPLIMITPARTNERRELTYPE RT ON RT.IDCORPLIMITPARTNERRELTYPE = R2.IDCORPLIMITPARTNERRELTYPE
									WHERE G.IDDOCUMENTITEM = @IDDI AND SG.CODE IN (" + CheckCodeList(aSuperGroupCodes, "aSuperGroupCodes") + @")
									AND R2.IDDOCUMENTITEM = G.IDDOCUMENTITEM 
									AND @NOW BETWEEN R2.VALIDFROM AND R2.VALIDTO AND RT.CODE = 'DRAW'
									AND @NOW BETWEEN R1.VALIDFROM AND R1.VALIDTO
									AND GT.CODE NOT IN (" + CheckCodeList(aAttrGroupTypeCodesOut, "aAttrGroupTypeCodesOut") + @") AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO
									AND EXISTS (SELECT * FROM ID_CORPLIMITATTRIBUTE WHERE IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP AND VALUE IS NOT NULL AND @NOW BETWEEN VALIDFROM AND VALIDTO)
									ORDER BY GT.ORDERNUM, G.VALIDFROM";

			pars.AddLong("IDDI", aIdDocumentItem);
			pars.AddDateTime("NOW", DateTime.Now);

			DataTable dtAttrGroups = new DataTable();
			aDb.FillDataTable(dtAttrGroups, strSql, pars);

			return dtAttrGroups;
		}

		/// <summary>
		/// Lists the distinct current sublimits of this document item that are linked to the
		/// attribute group through group-partner relations.
		/// </summary>
		public static DataTable GetAttrGroupSublimitRels(DBLib aDb, long aIdAttrGroup, long aIdDocumentItem) {
			ParameterCollection pars = new ParameterCollection(aDb);
			// The two-argument Oracle REPLACE removes every "P" from the sublimit code. Example:
			// product "Loan" and code "P12" give the label "Loan 12:".
			string strSql =
					@"SELECT DISTINCT SL.IDCORPSUBLIMIT, P.NAME || ' ' || REPLACE(SL.CODE, 'P') || ':'  SUBLIMIT, SL.ORDERNUM 
					FROM ID_ATTRGROUPPARTNERREL R 
					JOIN ID_CORPSUBLIMIT SL ON SL.IDCORPSUBLIMIT = R.IDCORPSUBLIMIT
					JOIN RM_LIST P ON SL.IDSUBLIMITPRODUCT = P.IDLIST
					WHERE R.IDCORPLIMITATTRGROUP = @IDAG AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO AND @NOW BETWEEN SL.VALIDFROM AND SL.VALIDTO 
					AND SL.IDDOCUMENTITEM = @IDDOCUMENTITEM 
					ORDER BY SL.ORDERNUM";

			pars.AddLong("IDAG", aIdAttrGroup);
			pars.AddLong("IDDOCUMENTITEM", aIdDocumentItem);
			pars.AddDateTime("NOW", DateTime.Now);

			DataTable dtAttrGroupSublimitRels = new DataTable();
			aDb.FillDataTable(dtAttrGroupSublimitRels, strSql, pars);

			return dtAttrGroupSublimitRels;
		}

		/// <summary>
		/// Same labelling as GetAttrGroupSublimitRels, but the sublimits come from collateral
		/// relations of one collateral.
		/// </summary>
		public static DataTable GetCollateralSublimitRels(DBLib aDb, long aIdCollateral, long aIdDocumentItem) {
			ParameterCollection pars = new ParameterCollection(aDb);
			string strSql =
					@"SELECT DISTINCT SL.IDCORPSUBLIMIT, P.NAME || ' ' || REPLACE(SL.CODE, 'P') || ':' SUBLIMIT, SL.ORDERNUM 
					FROM ID_CORPLIMITCOLLATERALREL R 
					JOIN ID_CORPSUBLIMIT SL ON SL.IDCORPSUBLIMIT = R.IDCORPSUBLIMIT
					JOIN RM_LIST P ON SL.IDSUBLIMITPRODUCT = P.IDLIST
					WHERE R.IDCORPLIMITCOLLATERAL = @IDC AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO AND @NOW BETWEEN SL.VALIDFROM AND SL.VALIDTO 
					AND SL.IDDOCUMENTITEM = @IDDOCUMENTITEM 
					ORDER BY SL.ORDERNUM";

			pars.AddLong("IDC", aIdCollateral);
			pars.AddLong("IDDOCUMENTITEM", aIdDocumentItem);
			pars.AddDateTime("NOW", DateTime.Now);

			DataTable dtCollSublimitRels = new DataTable();
			aDb.FillDataTable(dtCollSublimitRels, strSql, pars);
			return dtCollSublimitRels;
		}

		/// <summary>
		/// Builds the groups, partner relations and attributes as they were before the pending
		/// shift of type aIdShiftType. The groups are adjusted first, and the partner relations and
		/// attributes are then loaded for the adjusted group list. Returns true if any stage found
		/// a shift record, and leaves aPartnerRels and aAttributes null when no group remains.
		/// </summary>
		public static Boolean GetLimitAttrGroupsShifts(DBLib aDb, long aIdDocumentItem, string aAttrGroupTypeCodes, long aIdShiftType, string aLanguage,
									out DataTable aLimitAttrGroups, out DataTable aPartnerRels, out DataTable aAttributes) {
			Boolean shifts = false;
			// The base groups come from the type-code overload, so the DRAW partner condition also
			// applies here.
			aLimitAttrGroups = GetLimitAttrGroups(aDb, aIdDocumentItem, aAttrGroupTypeCodes, aLanguage);

			// get attr group additions
			string strSql =
				@"SELECT GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + CheckLanguageSuffix(aLanguage) + @" GROUPNAME, GT.ORDERNUM, G.IDCORPLIMITATTRGROUP, 
				NULL as IDCORPSUBLIMIT, NULL as SUBLIMIT, 
				R.IDSHIFTRELTYPE
				FROM ID_LIMATTRGROUPTYPE GT
				JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE)
				JOIN ID_SHIFTRELATION R ON (R.ID0 = G.IDCORPLIMITATTRGROUP)
				WHERE G.IDDOCUMENTITEM = @IDDI AND GT.CODE IN (" + CheckCodeList(aAttrGroupTypeCodes, "aAttrGroupTypeCodes") + @")
				AND R.TABLENAME = 'ID_CORPLIMITATTRGROUP' AND R.IDSHIFTTYPE = @ST AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";

			DataTable dtShiftAttrGroups = new DataTable();
			ParameterCollection pars = new ParameterCollection(aDb);
			pars.AddLong("IDDI", aIdDocumentItem);
			pars.AddLong("ST", aIdShiftType);
			pars.AddDateTime("NOW", DateTime.Now);
			aDb.FillDataTable(dtShiftAttrGroups, strSql, pars);
			
			if (dtShiftAttrGroups.Rows.Count > 0) {
				shifts = true;
				foreach (DataRow row in dtShiftAttrGroups.Rows) {
					// A pending addition is undone by removing it from the current view. Matching
					// is by group id, so only the added group itself is removed.
					if (Convert.ToInt64(row["IDSHIFTRELTYPE"]) == isrLimit.SHIFTRELTYPE_ADDED) {
						// delete from base table
						DataRow[] existing = aLimitAttrGroups.Select("IDCORPLIMITATTRGROUP = " + row["IDCORPLIMITATTRGROUP"].ToString());
						if (existing.Length > 0) {
							aLimitAttrGroups.Rows.Remove(existing[0]);
						}
					} else {
						// Any other shift relation type restores a group that does not appear in
						// the current data. The new row leaves VALIDFROM and CODE as DBNull.
						DataRow newRow = aLimitAttrGroups.NewRow();
						newRow["IDLIMATTRGROUPTYPE"] = row["IDLIMATTRGROUPTYPE"];
						newRow["GROUPNAME"] = row["GROUPNAME"];
						newRow["ORDERNUM"] = row["ORDERNUM"];
						newRow["IDCORPLIMITATTRGROUP"] = row["IDCORPLIMITATTRGROUP"];
						newRow["IDCORPSUBLIMIT"] = row["IDCORPSUBLIMIT"];

						aLimitAttrGroups.Rows.Add(newRow);
					}
				}
			}

			// partner relations
			strSql = @"SELECT P.IDPARTNER, R.IDSHIFTRELTYPE
					FROM ID_ATTRGROUPPARTNERREL PR
					JOIN ID_SHIFTRELATION R ON (R.ID0 = PR.IDATTRGROUPPARTNERREL)
					JOIN RM_PARTNER P ON (P.IDPARTNER = PR.IDPARTNER)
					WHERE PR.IDCORPLIMITATTRGROUP = @IDAG AND R.TABLENAME = 'ID_ATTRGROUPPARTNERREL' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO
					AND R.IDSHIFTTYPE = @ST";

			aPartnerRels = null;
			// Iterates the adjusted group list, so groups restored above also get their partner
			// relations loaded, and removed groups do not.
			foreach (DataRow row in aLimitAttrGroups.Rows) {
				DataTable dtPartnerRels = isrLimit.GetAttrGroupPartnerRels(aDb, Convert.ToInt64(row["IDCORPLIMITATTRGROUP"]));

				DataTable dtShiftPartnerRels = new DataTable();
				pars = new ParameterCollection(aDb);
				pars.AddLong("IDAG", row["IDCORPLIMITATTRGROUP"]);
				pars.AddLong("ST", aIdShiftType);
				pars.AddDateTime("NOW", DateTime.Now);
				aDb.FillDataTable(dtShiftPartnerRels, strSql, pars);

				if (dtShiftPartnerRels.Rows.Count > 0) {
					shifts = true;

					foreach (DataRow rShift in dtShiftPartnerRels.Rows) {
						// An added partner relation is rolled back by removing the first base row
						// for that partner. Any other type appends the partner to the group.
						if (Convert.ToInt64(rShift["IDSHIFTRELTYPE"]) == isrLimit.SHIFTRELTYPE_ADDED) {
							// delete base row
							DataRow[] existing = dtPartnerRels.Select("IDPARTNER = " + rShift["IDPARTNER"].ToString());
							if (existing.Length > 0) {
								dtPartnerRels.Rows.Remove(existing[0]);
							}
						} else {
							DataRow newRow = dtPartnerRels.NewRow();
							newRow["IDPARTNER"] = rShift["IDPARTNER"];
							newRow["IDCORPLIMITATTRGROUP"] = row["IDCORPLIMITATTRGROUP"];
							dtPartnerRels.Rows.Add(newRow);
						}
					}
				}

				// The first group's table becomes the output, and each later table is merged into
				// it.
				if (aPartnerRels == null) {
					aPartnerRels = dtPartnerRels;
				} else {
					aPartnerRels.Merge(dtPartnerRels);
				}
			}

			// attributes
			strSql = @"SELECT A.IDCORPLIMITATTRIBUTE, S.ORIGINALIDLIST, S.ORIGINALVALUE
					FROM ID_CORPLIMITATTRIBUTE A
					JOIN ID_SHIFTATTRIBUTE S ON (S.ID0 = A.IDCORPLIMITATTRIBUTE)
					WHERE A.IDCORPLIMITATTRGROUP = @IDAG AND @NOW BETWEEN S.VALIDFROM AND S.VALIDTO AND S.IDSHIFTTYPE = @ST";

			aAttributes = null;
			foreach (DataRow drAG in aLimitAttrGroups.Rows) {
				// The true flag is passed only here, while
				// ExistChangeInAttributesBetweenLimitVersions passes false.
				DataTable dtAttributes = isrLimit.GetGroupAttributes(aDb, Convert.ToInt64(drAG["IDCORPLIMITATTRGROUP"]), true, aLanguage);

				DataTable dtShiftAttributes = new DataTable();
				pars = new ParameterCollection(aDb);
				pars.AddLong("IDAG", drAG["IDCORPLIMITATTRGROUP"]);
				pars.AddLong("ST", aIdShiftType);
				pars.AddDateTime("NOW", DateTime.Now);
				aDb.FillDataTable(dtShiftAttributes, strSql, pars);
				if (dtShiftAttributes.Rows.Count > 0) {
					shifts = true;

					foreach (DataRow drShift in dtShiftAttributes.Rows) {
						// Each attribute with a shift record gets its original IDLIST and VALUE
						// written back. Shift rows with no matching attribute row are ignored.
						DataRow[] existing = dtAttributes.Select("IDCORPLIMITATTRIBUTE = " + drShift["IDCORPLIMITATTRIBUTE"].ToString());
						if (existing.Length > 0) {
							DataRow dr = existing[0];
							dr["IDLIST"] = drShift["ORIGINALIDLIST"];
							dr["VALUE"] = drShift["ORIGINALVALUE"];
						}
					}
				}

				if (aAttributes == null) {
					aAttributes = dtAttributes;
				} else {
					aAttributes.Merge(dtAttributes);
				}
			}

			// True when at least one group, partner relation or attribute had a current shift
			// record of this shift type.
			return shifts;
		}

		#endregion "limit + shift"
	}
}
