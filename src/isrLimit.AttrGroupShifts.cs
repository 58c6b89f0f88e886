/*
 * Reads shift records valid at the current time for one shift type and applies them to a document
 * item's limit attribute groups, their partner relations and their attributes. The two
 * GetLimitAttrGroupsShifts2 overloads return the raw shift rows in three tables.
 * GetLimitAttrGroupsShifts starts from the current data and rolls it back: it removes rows
 * recorded as SHIFTRELTYPE_ADDED, puts other recorded relations back, and restores original
 * attribute values. The GetOthAttrGroups methods list the groups tied to one partner on a document
 * item. Every query binds the current time as @NOW and appends aLanguage to the GROUPNAME column
 * name, so suffix "X" reads column GROUPNAMEX as GROUPNAME.
 */
using System;

using System.Data;

using cz.belletix.db;

namespace cz.belletix.ISRCorporateBase
{
	/// <summary>
	/// Model limitu
	/// </summary>
	public partial class isrLimit : isrDocumentItem
	{
		/// <summary>
		/// Runs three independent queries, for group shifts, partner-relation shifts and attribute
		/// shifts, and returns true when at least one of them yields a row. aAttrGroupTypeCodes is
		/// pasted verbatim inside IN (...), so the caller must pass ready SQL literals such as
		/// "'A','B'".
		/// </summary>
		public static bool GetLimitAttrGroupsShifts2(DBLib aDb, long aIdDocumentItem, string aAttrGroupTypeCodes, long aIdShiftType,
			string aLanguage, out DataTable aLimitAttrGroupsShifts, out DataTable aPartnerRelsShifts, out DataTable aAttributesShifts)
		{
			// Stays false only when all three result tables come back empty.
			bool edited = false;
			aLimitAttrGroupsShifts = new DataTable();
			// ID_SHIFTRELATION.ID0 is joined to ids from different tables in different queries, so
			// the TABLENAME filter is what limits the matches to group rows. The NULL columns only
			// give the result a fixed shape.
			string comm = "SELECT GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + aLanguage + " GROUPNAME, GT.ORDERNUM, G.IDCORPLIMITATTRGROUP, NULL as IDCORPSUBLIMIT, NULL as SUBLIMIT, R.IDSHIFTRELTYPE "
				+ "FROM ID_LIMATTRGROUPTYPE GT "
				+ "JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) "
				+ "JOIN ID_SHIFTRELATION R ON (R.ID0 = G.IDCORPLIMITATTRGROUP) "
				+ "WHERE G.IDDOCUMENTITEM = @IDDI"
				+ " AND GT.CODE IN (" + aAttrGroupTypeCodes + ")"
				+ " AND R.TABLENAME = 'ID_CORPLIMITATTRGROUP' AND R.IDSHIFTTYPE = @ST AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";

			// Each query gets its own parameter collection and its own DateTime.Now, so the three
			// reads can use slightly different instants.
			ParameterCollection prms = new ParameterCollection(aDb);
			prms.AddLong("IDDI", aIdDocumentItem);
			prms.AddLong("ST", aIdShiftType);
			prms.AddDateTime("NOW", DateTime.Now);

			aDb.FillDataTable(aLimitAttrGroupsShifts, comm, prms);
			if (aLimitAttrGroupsShifts.Rows.Count > 0) edited = true;

			aPartnerRelsShifts = new DataTable();
			// The inner join to RM_PARTNER drops relations whose partner row does not exist. The
			// sublimit join only attaches SL and selects nothing from it.
			comm = "SELECT PR.IDCORPLIMITATTRGROUP, PR.IDCORPSUBLIMIT, P.IDPARTNER, R.IDSHIFTRELTYPE FROM ID_LIMATTRGROUPTYPE GT "
				+ "JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) "
				+ "JOIN ID_ATTRGROUPPARTNERREL PR ON (PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) "
				+ "JOIN ID_SHIFTRELATION R ON (R.ID0 = PR.IDATTRGROUPPARTNERREL) "
				+ "LEFT OUTER JOIN ID_CORPSUBLIMIT SL ON (SL.IDCORPSUBLIMIT = PR.IDCORPSUBLIMIT) "
				+ "JOIN RM_PARTNER P ON (P.IDPARTNER = PR.IDPARTNER) "
				+ "WHERE G.IDDOCUMENTITEM = @IDDI"
				+ " AND GT.CODE IN (" + aAttrGroupTypeCodes + ")"
				+ " AND R.TABLENAME = 'ID_ATTRGROUPPARTNERREL' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO AND R.IDSHIFTTYPE = @ST";
			prms = new ParameterCollection(aDb);
			prms.AddLong("IDDI", aIdDocumentItem);
			prms.AddLong("ST", aIdShiftType);
			prms.AddDateTime("NOW", DateTime.Now);
			
			aDb.FillDataTable(aPartnerRelsShifts, comm, prms);
			if (aPartnerRelsShifts.Rows.Count > 0) edited = true;

			aAttributesShifts = new DataTable();
			// Attribute shifts come from ID_SHIFTATTRIBUTE, where ID0 is matched straight to the
			// attribute id with no TABLENAME check. The rows carry the original list id and value.
			comm =  "SELECT A.IDCORPLIMITATTRGROUP, NULL as IDCORPSUBLIMIT, A.IDCORPLIMITATTRIBUTE, S.ORIGINALIDLIST, S.ORIGINALVALUE "
				+ "FROM ID_LIMATTRGROUPTYPE GT "
				+ "JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) "
				+ "JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP)"
				+ "JOIN ID_SHIFTATTRIBUTE S ON (S.ID0 = A.IDCORPLIMITATTRIBUTE) "
				+ "WHERE G.IDDOCUMENTITEM = @IDDI"
				+ " AND GT.CODE IN (" + aAttrGroupTypeCodes + ")"
				+ " AND @NOW BETWEEN S.VALIDFROM AND S.VALIDTO AND S.IDSHIFTTYPE = @ST";
			prms = new ParameterCollection(aDb);
			prms.AddLong("IDDI", aIdDocumentItem);
			prms.AddLong("ST", aIdShiftType);
			prms.AddDateTime("NOW", DateTime.Now);
			
			aDb.FillDataTable(aAttributesShifts, comm, prms);
			if (aAttributesShifts.Rows.Count > 0) edited = true;

			return edited;
		}

		/// <summary>
		/// Same three-table result as the overload above, but groups are chosen by super-group code
		/// through RM_LIST and then narrowed by excluding the type codes in aAttrGroupTypeCodesOut.
		/// For example, super groups "'S1'" with exclusions "'T9'" keep every S1 group type except
		/// T9. Both strings are spliced into the SQL unchanged.
		/// </summary>
		public static bool GetLimitAttrGroupsShifts2(DBLib aDb, long aIdDocumentItem, string aSuperGroupCodes, string aAttrGroupTypeCodesOut, long aIdShiftType,
			string aLanguage, out DataTable aLimitAttrGroupsShifts, out DataTable aPartnerRelsShifts, out DataTable aAttributesShifts)
		{
			bool edited = false;
			aLimitAttrGroupsShifts = new DataTable();
			string comm = "SELECT GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + aLanguage + " GROUPNAME, GT.ORDERNUM, G.IDCORPLIMITATTRGROUP, NULL as IDCORPSUBLIMIT, NULL as SUBLIMIT, R.IDSHIFTRELTYPE "
				+ "FROM ID_LIMATTRGROUPTYPE GT "
				+ "JOIN RM_LIST SG ON (SG.IDLIST = GT.IDSUPERGROUP) "
				+ "JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) "
				+ "JOIN ID_SHIFTRELATION R ON (R.ID0 = G.IDCORPLIMITATTRGROUP) "
				+ "WHERE G.IDDOCUMENTITEM = @IDDI"
				+ " AND SG.CODE IN (" + aSuperGroupCodes + ")"
				+ " AND GT.CODE NOT IN (" + aAttrGroupTypeCodesOut + ")"
				+ " AND R.TABLENAME = 'ID_CORPLIMITATTRGROUP' AND R.IDSHIFTTYPE = @ST AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";

			ParameterCollection prms = new ParameterCollection(aDb);
			prms.AddLong("IDDI", aIdDocumentItem);
			prms.AddLong("ST", aIdShiftType);
			prms.AddDateTime("NOW", DateTime.Now);

			aDb.FillDataTable(aLimitAttrGroupsShifts, comm, prms);
			if (aLimitAttrGroupsShifts.Rows.Count > 0) edited = true;

			aPartnerRelsShifts = new DataTable();
			comm = "SELECT PR.IDCORPLIMITATTRGROUP, PR.IDCORPSUBLIMIT, P.IDPARTNER, R.IDSHIFTRELTYPE FROM ID_LIMATTRGROUPTYPE GT "
				+ "JOIN RM_LIST SG ON (SG.IDLIST = GT.IDSUPERGROUP) "
				+ "JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) "
				+ "JOIN ID_ATTRGROUPPARTNERREL PR ON (PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) "
				+ "JOIN ID_SHIFTRELATION R ON (R.ID0 = PR.IDATTRGROUPPARTNERREL) "
				+ "LEFT OUTER JOIN ID_CORPSUBLIMIT SL ON (SL.IDCORPSUBLIMIT = PR.IDCORPSUBLIMIT) "
				+ "JOIN RM_PARTNER P ON (P.IDPARTNER = PR.IDPARTNER) "
				+ "WHERE G.IDDOCUMENTITEM = @IDDI"
				+ " AND SG.CODE IN (" + aSuperGroupCodes + ")"
				+ " AND GT.CODE NOT IN (" + aAttrGroupTypeCodesOut + ")"
				+ " AND R.TABLENAME = 'ID_ATTRGROUPPARTNERREL' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO AND R.IDSHIFTTYPE = @ST";
			prms = new ParameterCollection(aDb);
			prms.AddLong("IDDI", aIdDocumentItem);
			prms.AddLong("ST", aIdShiftType);
			prms.AddDateTime("NOW", DateTime.Now);

			aDb.FillDataTable(aPartnerRelsShifts, comm, prms);
			if (aPartnerRelsShifts.Rows.Count > 0) edited = true;

			aAttributesShifts = new DataTable();
			comm =  "SELECT A.IDCORPLIMITATTRGROUP, NULL as IDCORPSUBLIMIT, A.IDCORPLIMITATTRIBUTE, S.ORIGINALIDLIST, S.ORIGINALVALUE "
				+ "FROM ID_LIMATTRGROUPTYPE GT "
				+ "JOIN RM_LIST SG ON (SG.IDLIST = GT.IDSUPERGROUP) "
				+ "JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) "
				+ "JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP)"
				+ "JOIN ID_SHIFTATTRIBUTE S ON (S.ID0 = A.IDCORPLIMITATTRIBUTE) "
				+ "WHERE G.IDDOCUMENTITEM = @IDDI"
				+ " AND SG.CODE IN (" + aSuperGroupCodes + ")"
				+ " AND GT.CODE NOT IN (" + aAttrGroupTypeCodesOut + ")"
				+ " AND @NOW BETWEEN S.VALIDFROM AND S.VALIDTO AND S.IDSHIFTTYPE = @ST";
			prms = new ParameterCollection(aDb);
			prms.AddLong("IDDI", aIdDocumentItem);
			prms.AddLong("ST", aIdShiftType);
			prms.AddDateTime("NOW", DateTime.Now);
			
			aDb.FillDataTable(aAttributesShifts, comm, prms);
			if (aAttributesShifts.Rows.Count > 0) edited = true;

			return edited;
		}

		/// <summary>
		/// Rebuilds groups, partner relations and attributes as they stood before the shifts. The
		/// order matters: groups are adjusted first, and the partner and attribute loops then walk
		/// the adjusted group list. A removed group therefore contributes nothing, and a re-added
		/// group contributes its partners and attributes.
		/// </summary>
		public static bool GetLimitAttrGroupsShifts(DBLib aDb, long aIdDocumentItem, string aSuperGroupCodes, string aAttrGroupTypeCodesOut, long aIdShiftType,
			string aLanguage, out DataTable aLimitAttrGroups, out DataTable aPartnerRels, out DataTable aAttributes)
		{
			bool edited = false;
			// Current groups, loaded with the same super-group and exclusion filters as the shift
			// query below.
			aLimitAttrGroups = GetLimitAttrGroups(aDb, aIdDocumentItem, aSuperGroupCodes, aAttrGroupTypeCodesOut, aLanguage);
			string comm = "SELECT GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + aLanguage + " GROUPNAME, GT.ORDERNUM, G.IDCORPLIMITATTRGROUP, NULL as IDCORPSUBLIMIT, NULL as SUBLIMIT, R.IDSHIFTRELTYPE "
				+ "FROM ID_LIMATTRGROUPTYPE GT "
				+ "JOIN RM_LIST SG ON (SG.IDLIST = GT.IDSUPERGROUP) "
				+ "JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) "
				+ "JOIN ID_SHIFTRELATION R ON (R.ID0 = G.IDCORPLIMITATTRGROUP) "
				+ "WHERE G.IDDOCUMENTITEM = @IDDI"
				+ " AND SG.CODE IN (" + aSuperGroupCodes + ")"
				+ " AND GT.CODE NOT IN (" + aAttrGroupTypeCodesOut + ")"
				+ " AND R.TABLENAME = 'ID_CORPLIMITATTRGROUP' AND R.IDSHIFTTYPE = @ST AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";
			DataTable shifts = new DataTable();

			ParameterCollection prms = new ParameterCollection(aDb);
			prms.AddLong("IDDI", aIdDocumentItem);
			prms.AddLong("ST", aIdShiftType);
			prms.AddDateTime("NOW", DateTime.Now);

			// This query returns the same columns as the first query of GetLimitAttrGroupsShifts2.
			aDb.FillDataTable(shifts, comm, prms);
			if (shifts.Rows.Count > 0) 
			{
				edited = true;
				foreach (DataRow shift in shifts.Rows)
				{
					// A group recorded as added is undone by removing the first current row of the
					// same group type. When no row matches, nothing changes.
					if (Convert.ToInt64(shift["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
					{
						DataRow[] limAttrGroupRows;
						// The filter is built from raw column values in DataTable.Select syntax,
						// so the ids must render as plain numbers.
						if (shift["IDCORPSUBLIMIT"].ToString() != String.Empty)
							limAttrGroupRows = aLimitAttrGroups.Select("IDLIMATTRGROUPTYPE = " + shift["IDLIMATTRGROUPTYPE"].ToString() 
								+ " AND IDCORPSUBLIMIT = " + shift["IDCORPSUBLIMIT"].ToString());
						else
							limAttrGroupRows = aLimitAttrGroups.Select("IDLIMATTRGROUPTYPE = " + shift["IDLIMATTRGROUPTYPE"].ToString());
						if (limAttrGroupRows.Length > 0)
						{
							aLimitAttrGroups.Rows.Remove(limAttrGroupRows[0]);
						}
					}
					else
					{
						// Any other relation type puts the group back with only five columns
						// copied. Every other column of aLimitAttrGroups stays DBNull on the new
						// row.
						DataRow limAttrGroupRow = aLimitAttrGroups.NewRow();
						limAttrGroupRow["IDLIMATTRGROUPTYPE"] = shift["IDLIMATTRGROUPTYPE"];
						limAttrGroupRow["GROUPNAME"] = shift["GROUPNAME"];
						limAttrGroupRow["ORDERNUM"] = shift["ORDERNUM"];
						limAttrGroupRow["IDCORPLIMITATTRGROUP"] = shift["IDCORPLIMITATTRGROUP"];
						limAttrGroupRow["IDCORPSUBLIMIT"] = shift["IDCORPSUBLIMIT"];
						aLimitAttrGroups.Rows.Add(limAttrGroupRow);
					}
				}
			}

			// Per-group partner shift query, keyed by @IDAG. It runs once for each group that
			// remains after the step above.
			comm = "SELECT P.IDPARTNER, R.IDSHIFTRELTYPE FROM ID_ATTRGROUPPARTNERREL PR "
				+ "JOIN ID_SHIFTRELATION R ON (R.ID0 = PR.IDATTRGROUPPARTNERREL) "
				+ "JOIN RM_PARTNER P ON (P.IDPARTNER = PR.IDPARTNER) "
				+ "WHERE PR.IDCORPLIMITATTRGROUP = @IDAG"
				+ " AND R.TABLENAME = 'ID_ATTRGROUPPARTNERREL' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO AND R.IDSHIFTTYPE = @ST";
			DataTable partners;
			DataTable partnerRels = null;
			// Each group costs two database round trips: one for its current partners and one for
			// its partner shifts.
			foreach (DataRow limAttrGroup in aLimitAttrGroups.Rows)
			{
				partners = GetAttrGroupPartnerRels(aDb, Convert.ToInt64(limAttrGroup["IDCORPLIMITATTRGROUP"]));
				shifts = new DataTable();

				prms = new ParameterCollection(aDb);
				prms.AddLong("IDAG", limAttrGroup["IDCORPLIMITATTRGROUP"]);
				prms.AddLong("ST", aIdShiftType);
				prms.AddDateTime("NOW", DateTime.Now);

				aDb.FillDataTable(shifts, comm, prms);
				if (shifts.Rows.Count > 0)
				{
					edited = true;
					foreach (DataRow shift in shifts.Rows)
					{
						if (Convert.ToInt64(shift["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
						{
							// An added partner is undone by removing the first row with the same
							// IDPARTNER. Shifts for partners not present are ignored.
							DataRow[] partnerRows = partners.Select("IDPARTNER = " + shift["IDPARTNER"].ToString());
							if (partnerRows.Length > 0)
							{
								partners.Rows.Remove(partnerRows[0]);
							}
						}
						else
						{
							// A restored partner row gets only IDPARTNER and the group id. Its
							// other columns stay DBNull.
							DataRow partnerRow = partners.NewRow();
							partnerRow["IDPARTNER"] = shift["IDPARTNER"];
							partnerRow["IDCORPLIMITATTRGROUP"] = limAttrGroup["IDCORPLIMITATTRGROUP"];
							partners.Rows.Add(partnerRow);
						}
					}
				}

				// The first group's table becomes the accumulator and later tables are merged into
				// it. When aLimitAttrGroups has no rows, the loop never runs and aPartnerRels is
				// null, not an empty table.
				if (partnerRels == null)
				{
					partnerRels = partners;
				}
				else
				{
					partnerRels.Merge(partners);
				}
			}
			aPartnerRels = partnerRels;

			// Attribute shifts for one group. They hold the values to restore, not add or remove
			// markers.
			comm = "SELECT A.IDCORPLIMITATTRIBUTE, S.ORIGINALIDLIST, S.ORIGINALVALUE "
				+ "FROM ID_CORPLIMITATTRIBUTE A JOIN ID_SHIFTATTRIBUTE S ON (S.ID0 = A.IDCORPLIMITATTRIBUTE) "
				+ "WHERE A.IDCORPLIMITATTRGROUP = @IDAG"
				+ " AND @NOW BETWEEN S.VALIDFROM AND S.VALIDTO AND S.IDSHIFTTYPE = @ST";
			DataTable attributes = null;
			foreach (DataRow limAttrGroup in aLimitAttrGroups.Rows)
			{
				// Current attributes of this group, which are then patched in place.
				DataTable groupAttrs = GetGroupAttributes(aDb, Convert.ToInt64(limAttrGroup["IDCORPLIMITATTRGROUP"]), true, aLanguage);
				shifts = new DataTable();

				prms = new ParameterCollection(aDb);
				prms.AddLong("IDAG", limAttrGroup["IDCORPLIMITATTRGROUP"]);
				prms.AddLong("ST", aIdShiftType);
				prms.AddDateTime("NOW", DateTime.Now);

				aDb.FillDataTable(shifts, comm, prms);
				if (shifts.Rows.Count > 0)
				{
					edited = true;
					foreach (DataRow shift in shifts.Rows)
					{
						// The first matching attribute gets IDLIST and VALUE overwritten with the
						// recorded originals. Shift rows for attributes absent from groupAttrs
						// change nothing.
						DataRow[] attrRows = groupAttrs.Select("IDCORPLIMITATTRIBUTE = " + shift["IDCORPLIMITATTRIBUTE"].ToString());
						if (attrRows.Length > 0)
						{
							DataRow row = attrRows[0];
							row["IDLIST"] = shift["ORIGINALIDLIST"];
							row["VALUE"] = shift["ORIGINALVALUE"];
						}
					}
				}

				// Accumulated in the same way as the partners. With no groups, aAttributes is
				// null.
				if (attributes == null)
				{
					attributes = groupAttrs;
				}
				else
				{
					attributes.Merge(groupAttrs);
				}
			}
			aAttributes = attributes;
			// True when any shift query returned rows, even when none of them matched a current
			// row.
			return edited;
		}

		/// <summary>
		/// Lists the groups linked to one partner on one document item, where the group type id is
		/// above 10000 and both the relation and the group are valid now. Results are sorted by
		/// ORDERNUM, then VALIDFROM. INDIVIDUAL is 'Y' when exactly one distinct partner and
		/// document-item pair currently relates to the group; two relations of the same pair still
		/// count as one and give 'Y'. LOCALAPPROVED is 'Y' when any currently valid relation
		/// belongs to a document item whose state type is not 4 and whose limit property has
		/// LOCALAPPROVED set.
		/// </summary>
		public static DataTable GetOthAttrGroups(DBLib aDb, long aIdDocumentItem, long aIdPartner, string aLanguage)
		{
			ParameterCollection prms = new ParameterCollection(aDb);
			// DISTINCT collapses duplicates, which the selected PR columns can still split into
			// separate rows.
			string comm = "SELECT DISTINCT G.IDCORPLIMITATTRGROUP, GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + aLanguage + " GROUPNAME, GT.IDSUPERGROUP, GT.ORDERNUM, " + 
								"DECODE((SELECT COUNT(DISTINCT AR.IDPARTNER || AR.IDDOCUMENTITEM) FROM ID_ATTRGROUPPARTNERREL AR WHERE AR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP " + 
								"AND @NOW BETWEEN AR.VALIDFROM AND AR.VALIDTO), 1, 'Y', 'N') INDIVIDUAL, " +
								"G.MANDATORY, " +
								"PR.IDDOCUMENTITEM, PR.IDPARTNER, G.VALIDFROM, G.IDPRODUCTTEMPLATTRGROUP," +
								"(SELECT DECODE(COUNT(1), 0, 'N', 'Y') FROM ID_ATTRGROUPPARTNERREL R JOIN RM_DOCUMENTITEM DI ON R.IDDOCUMENTITEM = DI.IDDOCUMENTITEM" + 
								" JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = R.IDDOCUMENTITEM WHERE DI.IDDOCUMENTITEMSTATETYPE <> 4" +
								" AND G.IDCORPLIMITATTRGROUP = R.IDCORPLIMITATTRGROUP AND CP.LOCALAPPROVED IS NOT NULL" + 
								" AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO) LOCALAPPROVED" +
								" FROM ID_LIMATTRGROUPTYPE GT " +
								"JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) " + 
								"JOIN ID_ATTRGROUPPARTNERREL PR ON (PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) " + 
								"WHERE PR.IDDOCUMENTITEM = @IDDI AND PR.IDPARTNER = @IDP AND GT.IDLIMATTRGROUPTYPE > 10000 " + 
								"AND @NOW BETWEEN PR.VALIDFROM AND PR.VALIDTO AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO  " + 
								"ORDER BY GT.ORDERNUM, G.VALIDFROM";
			prms.AddLong("IDDI", aIdDocumentItem);
			prms.AddLong("IDP", aIdPartner);
			prms.AddDateTime("NOW", DateTime.Now);
			DataTable tmp = new DataTable();
			aDb.FillDataTable(tmp, comm, prms);
			return tmp;
		}

		/// <summary>
		/// Narrows the list to one super group and leaves out the PR columns. Its INDIVIDUAL counts
		/// every current relation row, so two relations of the same partner give 'N' here, unlike
		/// the overload above.
		/// </summary>
		public static DataTable GetOthAttrGroups(DBLib aDb, long aIdDocumentItem, long aIdPartner, long aIdSuperGroup, string aLanguage)
		{
			ParameterCollection prms = new ParameterCollection(aDb);
			string comm = "SELECT DISTINCT G.IDCORPLIMITATTRGROUP, GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + aLanguage + " GROUPNAME, GT.IDSUPERGROUP, GT.ORDERNUM, " + 
								"DECODE((SELECT COUNT(1) FROM ID_ATTRGROUPPARTNERREL AR WHERE AR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP " + 
								"AND @NOW BETWEEN AR.VALIDFROM AND AR.VALIDTO), 1, 'Y', 'N') INDIVIDUAL, G.MANDATORY, G.VALIDFROM, G.IDPRODUCTTEMPLATTRGROUP," + 
								"(SELECT DECODE(COUNT(1), 0, 'N', 'Y') FROM ID_ATTRGROUPPARTNERREL R JOIN RM_DOCUMENTITEM DI ON R.IDDOCUMENTITEM = DI.IDDOCUMENTITEM" + 
								" JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = R.IDDOCUMENTITEM WHERE DI.IDDOCUMENTITEMSTATETYPE <> 4" + 
								" AND G.IDCORPLIMITATTRGROUP = R.IDCORPLIMITATTRGROUP AND CP.LOCALAPPROVED IS NOT NULL" + 
								" AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO) LOCALAPPROVED" +
								" FROM ID_LIMATTRGROUPTYPE GT " + 
								"JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) " + 
								"JOIN ID_ATTRGROUPPARTNERREL PR ON (PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) " + 
								"WHERE PR.IDDOCUMENTITEM = @IDDI AND PR.IDPARTNER = @IDP AND GT.IDLIMATTRGROUPTYPE > 10000 AND GT.IDSUPERGROUP = @IDSG " + 
								"AND @NOW BETWEEN PR.VALIDFROM AND PR.VALIDTO AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO";
			prms.AddLong("IDSG", aIdSuperGroup);
			prms.AddLong("IDDI", aIdDocumentItem);
			prms.AddLong("IDP", aIdPartner);
			prms.AddDateTime("NOW", DateTime.Now);
			DataTable tmp = new DataTable();
			// ORDER BY is appended when the query runs, not built into comm.
			aDb.FillDataTable(tmp, comm +  " ORDER BY GT.ORDERNUM, G.VALIDFROM", prms);
			return tmp;
		}

		/// <summary>
		/// Unlike GetOthAttrGroups, it does not check the group's own validity window. Groups
		/// outside that window are still returned as long as the partner relation is valid now.
		/// Results are sorted by VALIDFROM, then group id.
		/// </summary>
		public static DataTable GetOthAttrGroupsWithDeleted(DBLib aDb, long aIdDocumentItem, long aIdPartner, long aIdSuperGroup, string aLanguage)
		{
			ParameterCollection prms = new ParameterCollection(aDb);
			string comm = "SELECT DISTINCT G.IDCORPLIMITATTRGROUP, GT.IDLIMATTRGROUPTYPE, GT.GROUPNAME" + aLanguage + " GROUPNAME, GT.IDSUPERGROUP, GT.ORDERNUM," +
								"DECODE((SELECT COUNT(1) FROM ID_ATTRGROUPPARTNERREL AR WHERE AR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP" +
								" AND @NOW BETWEEN AR.VALIDFROM AND AR.VALIDTO), 1, 'Y', 'N') INDIVIDUAL, G.MANDATORY, G.VALIDFROM, G.IDPRODUCTTEMPLATTRGROUP," +
								"(SELECT DECODE(COUNT(1), 0, 'N', 'Y') FROM ID_ATTRGROUPPARTNERREL R JOIN RM_DOCUMENTITEM DI ON R.IDDOCUMENTITEM = DI.IDDOCUMENTITEM" +
								" JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = R.IDDOCUMENTITEM WHERE DI.IDDOCUMENTITEMSTATETYPE <> 4" +
								" AND G.IDCORPLIMITATTRGROUP = R.IDCORPLIMITATTRGROUP AND CP.LOCALAPPROVED IS NOT NULL" +
								" AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO) LOCALAPPROVED" +
								" FROM ID_LIMATTRGROUPTYPE GT" +
								" JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE)" +
								" JOIN ID_ATTRGROUPPARTNERREL PR ON (PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP)" +
								" WHERE PR.IDDOCUMENTITEM = @IDDI AND PR.IDPARTNER = @IDP AND GT.IDLIMATTRGROUPTYPE > 10000 AND GT.IDSUPERGROUP = @IDSG" +
								" AND @NOW BETWEEN PR.VALIDFROM AND PR.VALIDTO";
			prms.AddLong("IDSG", aIdSuperGroup);
			prms.AddLong("IDDI", aIdDocumentItem);
			prms.AddLong("IDP", aIdPartner);
			prms.AddDateTime("NOW", DateTime.Now);
			DataTable tmp = new DataTable();
			aDb.FillDataTable(tmp, comm + " ORDER BY G.VALIDFROM, G.IDCORPLIMITATTRGROUP", prms);
			return tmp;
		}
	}
}
