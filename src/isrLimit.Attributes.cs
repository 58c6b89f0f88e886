/*
 * Maintains the time-versioned attributes of a limit document item in ID_CORPLIMITATTRIBUTE. A row
 * counts as current while the present time lies between VALIDFROM and VALIDTO, and removal closes
 * that window rather than deleting the row. SaveAttribute and RemoveAttribute work out from the
 * item's folder whether a big and/or small (or withdraw) shift applies, pass the old value to
 * SetAttributeShift so the first original value is kept or dropped, then refresh the maturity,
 * availability or pricing values that the attribute type is flagged for. CopyOthAttributes
 * rebuilds a target item's partner-related attribute groups from a source item. SaveOthAttribute
 * and RemoveInvisibleAttributes write or prune attributes without shift tracking, and
 * ShowParagraphAlert and ExistConflicts only read.
 */
using System;
using System.Data;
using cz.belletix.db;
using cz.belletix.isor.Frame;

namespace cz.belletix.ISRCorporateBase
{
    public partial class isrLimit : isrDocumentItem
	{
        /// <summary>
        /// Replaces the target item's "other" attribute groups for the target partner with copies
        /// of the source item's groups for the source partner. The old groups are cleared first, so
        /// calling it twice gives the same result rather than duplicates. After copying, the target
        /// limit is flagged as changed and SetLimitCanOpce is run once for the whole copy.
        /// </summary>
        public static void CopyOthAttributes(DBLib aDb, DBLib aWfDb, Int64 aIdDocumentItemFrom, Int64 aIdPartnerFrom, Int64 aIdDocumentItemCopyTo, Int64 aIdPartnerCopyTo,
                                         string aUser, string aLanguage)
        {
            // The groups currently attached to the target item and partner are read before
            // anything is added, so the loop below only touches what existed before the copy.
            DataTable tT = GetOthAttrGroups(aDb, aIdDocumentItemCopyTo, aIdPartnerCopyTo, aLanguage);
            foreach (DataRow tR in tT.Rows)
            {
                // A group marked INDIVIDUAL = "Y" is removed entirely. Every group, individual or
                // not, then loses its relation to the target partner on the next line.
                if (tR["INDIVIDUAL"].ToString() == "Y")
                    RemoveAttrGroup(aDb, aWfDb, Convert.ToInt64(tR["IDCORPLIMITATTRGROUP"]), aIdDocumentItemCopyTo, aUser);
                RemoveOthAttrGroupPartnerRel(aDb, aWfDb, Convert.ToInt64(tR["IDCORPLIMITATTRGROUP"]), aIdPartnerCopyTo, aIdDocumentItemCopyTo, false, aUser);
            }
            // The table variable is reused for the source side; from here on the rows describe the
            // source item's groups.
            tT = GetOthAttrGroups(aDb, aIdDocumentItemFrom, aIdPartnerFrom, aLanguage);

            Int64 tIdAg;
            // Copies each attribute of a source group that is current at @NOW into the new group
            // in a single statement. The copies get a fresh sequence id and a new validity from
            // @NOW to the maximum date, and they keep the type, list item and value.
            String tQ = "INSERT INTO ID_CORPLIMITATTRIBUTE (IDCORPLIMITATTRIBUTE, IDCORPLIMITATTRGROUP, IDLIMATTRIBUTETYPE, " +
                        "\r\n\t\t\t\t\t\t\t\tIDLIST, VALUE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
                        "\r\n\t\t\t\t\t\t\t\tSELECT ID_CORPLIMITATTRIBUTE_SEQ.NEXTVAL, @IDAGNEW, IDLIMATTRIBUTETYPE, IDLIST, VALUE, " +
                        "\r\n\t\t\t\t\t\t\t\t@NOW, @MAXDATE, @U, @NOW FROM ID_CORPLIMITATTRIBUTE WHERE IDCORPLIMITATTRGROUP = @IDAGFROM " +
                        "\r\n\t\t\t\t\t\t\t\tAND @NOW BETWEEN VALIDFROM AND VALIDTO";
            foreach (DataRow tR in tT.Rows)
            {
                // Source groups whose type is not enabled for the target item's product are
                // skipped, so the target can end up with fewer groups than the source.
                if (IsAttrGroupForProductEnabled(aDb, Convert.ToInt64(tR["IDCORPLIMITATTRGROUP"]), aIdDocumentItemCopyTo))
                {
                    // A new group of the same group type is created for the target item. Its id,
                    // tIdAg, becomes @IDAGNEW, so the attributes copied below attach to this new
                    // group and not to the source one.
                    tIdAg = AddOthAttrGroup(aDb, aWfDb, Convert.ToInt64(tR["IDLIMATTRGROUPTYPE"]), aIdDocumentItemCopyTo, aUser);
                    AddOthAttrGroupPartnerRel(aDb, aWfDb, tIdAg, aIdPartnerCopyTo, aIdDocumentItemCopyTo, false, aUser);
                    ParameterCollection pc = new ParameterCollection(aDb);
                    pc.AddLong("IDAGNEW", tIdAg);
                    pc.AddLong("IDAGFROM", tR["IDCORPLIMITATTRGROUP"]);
                    pc.AddDateTime("MAXDATE", Lib.sMaxDate);
                    pc.AddString("U", aUser);
                    // A single DateTime.Now value serves both as the cut-off for picking current
                    // source attributes and as the VALIDFROM and CREATEDAT of the copies.
                    pc.AddDateTime("NOW", DateTime.Now);
                    aDb.ExecuteNonQuery(tQ, pc);
                }
            }
            SetLimitChanged(aDb, aIdDocumentItemCopyTo, true);
            SetLimitCanOpce(aDb, aIdDocumentItemCopyTo);
        }

        /// <summary>
        /// Records or updates the "original value" of an attribute for the big shift and/or the
        /// given small shift, using the shift rows already saved for the item in aSavedShifts. The
        /// rule is the same for both kinds. With no saved row, the value from before this change
        /// (aSavedIdList, aSavedValue) is stored. If the saved original equals the new value, the
        /// change has been undone and the record is removed. Otherwise the record is removed and
        /// saved again with its stored original, so the very first value is kept. Example: original
        /// "A" changed to "B" stores "A"; then to "C" still stores "A"; back to "A" removes it.
        /// </summary>
        private static void SetAttributeShift(DBLib aDb, long aIdDocument, bool aBigShift, bool aSmallShift, DataTable aSavedShifts,
                                              long aIdAttrGroup, long aIdAttributeType, long aSmallShiftType, 
                                              object aSavedIdList, object aNewIdList, object aSavedValue, object aNewValue)
        {
            DataRow[] tRws;
            if (aBigShift)
            {
                // Filters in memory by group, attribute type and IDSHIFTTYPE 1. The small-shift
                // branch filters by the aSmallShiftType passed in instead.
                tRws = aSavedShifts.Select("IDCORPLIMITATTRGROUP = " + aIdAttrGroup.ToString() + " AND IDLIMATTRIBUTETYPE = " +
                    aIdAttributeType.ToString() + " AND IDSHIFTTYPE = 1");
                // Values are compared as strings. Convert.ToString(null) gives an empty string, so
                // when RemoveAttribute passes a null new value, a saved original that reads as
                // empty (DBNull included) counts as a match and the record is dropped.
                if (tRws.Length == 0)
                    SaveShiftAttribute(aDb, aIdDocument, aIdAttrGroup, aIdAttributeType, SHIFTTYPE_BIG, aSavedIdList, aSavedValue, UserIdentity.Current.ShortName);
                else if (tRws[0]["ORIGINALVALUE"].ToString().Equals(Convert.ToString(aNewValue)))
                    RemoveShiftAttribute(aDb, aIdAttrGroup, aIdAttributeType, SHIFTTYPE_BIG, UserIdentity.Current.ShortName);
                else
                {
                    // The removal comes before the save so that only one record per group,
                    // attribute type and shift type stays current. The saved original list item
                    // and value are passed on unchanged.
                    RemoveShiftAttribute(aDb, aIdAttrGroup, aIdAttributeType, SHIFTTYPE_BIG, UserIdentity.Current.ShortName);
                    SaveShiftAttribute(aDb, aIdDocument, aIdAttrGroup, aIdAttributeType, SHIFTTYPE_BIG, tRws[0]["ORIGINALIDLIST"], tRws[0]["ORIGINALVALUE"],
                                        UserIdentity.Current.ShortName);
                }
            }
            if (aSmallShift)
            {
                tRws = aSavedShifts.Select("IDCORPLIMITATTRGROUP = " + aIdAttrGroup.ToString() + " AND IDLIMATTRIBUTETYPE = " +
                    aIdAttributeType.ToString() + " AND IDSHIFTTYPE = " + aSmallShiftType.ToString());
                if (tRws.Length == 0)
                    SaveShiftAttribute(aDb, aIdDocument, aIdAttrGroup, aIdAttributeType, aSmallShiftType, aSavedIdList, aSavedValue, UserIdentity.Current.ShortName);
                else
                    if (tRws[0]["ORIGINALVALUE"].ToString().Equals(Convert.ToString(aNewValue)))
                        RemoveShiftAttribute(aDb, aIdAttrGroup, aIdAttributeType, aSmallShiftType, UserIdentity.Current.ShortName);
                    else
                    {
                        RemoveShiftAttribute(aDb, aIdAttrGroup, aIdAttributeType, aSmallShiftType, UserIdentity.Current.ShortName);
                        SaveShiftAttribute(aDb, aIdDocument, aIdAttrGroup, aIdAttributeType, aSmallShiftType, tRws[0]["ORIGINALIDLIST"],
                                            tRws[0]["ORIGINALVALUE"], UserIdentity.Current.ShortName);
                    }
            }
        }

        /// <summary>
        /// Ends the validity of one attribute row and records its last value as a shift original
        /// where a shift applies. It then refreshes the limit values that the attribute's type is
        /// flagged for. aIdAttribute must name an existing row: Rows[0] is read below without a
        /// count check.
        /// </summary>
        public static void RemoveAttribute(DBLib aDb, DBLib aWfDb, Int64 aIdDocumentItem, Int64 aIdAttribute, string aUser)
        {
            //ziskat skupinu atributu a jeji kod
            string tQ = "SELECT * FROM ID_CORPLIMITATTRIBUTE WHERE IDCORPLIMITATTRIBUTE = @IDA";
            ParameterCollection tPc = new ParameterCollection(aDb);
            tPc.AddLong("IDA", aIdAttribute);
            DataTable tT = new DataTable();
            // The row is read before the UPDATE because its group, type, IDLIST and VALUE are
            // needed afterwards as the pre-removal state for shift tracking.
            aDb.FillDataTable(tT, tQ, tPc);
            //smazat atribut
            tQ = "UPDATE ID_CORPLIMITATTRIBUTE SET VALIDTO = @BEFORSEC WHERE IDCORPLIMITATTRIBUTE = @IDA";
            tPc = new ParameterCollection(aDb);
            tPc.AddLong("IDA", aIdAttribute);
            // VALIDTO is set one second before now, so the row no longer satisfies "@NOW BETWEEN
            // VALIDFROM AND VALIDTO" in later reads that use the current time.
            tPc.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
            aDb.ExecuteNonQuery(tQ, tPc);

            long tIdDocument;
            tIdDocument = isrDocument.GetIdDocumentOfItem(aDb, aIdDocumentItem);
            long tIdFolder = isrFolder.GetIdFolderOfDocument(aDb, tIdDocument);
            //FIRST SHIFT
            long tIdAttrGroup = Convert.ToInt64(tT.Rows[0]["IDCORPLIMITATTRGROUP"]);
            long tIdAttributeType = Convert.ToInt64(tT.Rows[0]["IDLIMATTRIBUTETYPE"]);

            // A big shift applies only when the folder is not in its first approval procedure, and
            // neither the limit nor this attribute group was itself added in the big shift. New
            // items carry no original to preserve.
            bool tBigShift = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, tIdFolder) &&
                                      !IsNewLimitInShift(aDb, aIdDocumentItem, (long)LIMIT_SHIFT_TYPE.BIG) &&
                                      !IsNewAttrGroupInShift(aDb, tIdAttrGroup, (long)LIMIT_SHIFT_TYPE.BIG);
            // The small shift starts from whether the folder is first in business. Its type is
            // chosen next, and it is then narrowed by the same "not newly added" checks as the big
            // shift.
            bool tSmallShift = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, tIdFolder);
            long tSmallShiftType = 0;
            if (tSmallShift)
            {
                // When the folder's active step group template has the code "SGTE/005", changes
                // are tracked under the WITHDRAW shift type; any other code uses SMALL.
                if (isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, tIdFolder) == "SGTE/005")
                    tSmallShiftType = (long)LIMIT_SHIFT_TYPE.WITHDRAW;
                else tSmallShiftType = (long)LIMIT_SHIFT_TYPE.SMALL;
                tSmallShift = tSmallShift && !IsNewLimitInShift(aDb, aIdDocumentItem, tSmallShiftType) &&
                                          !IsNewAttrGroupInShift(aDb, tIdAttrGroup, tSmallShiftType);
            }
            DataTable tSavedShifts;
            // Saved shift rows are only loaded when at least one shift applies. Null is passed as
            // the new list item and value because the attribute no longer exists.
            if (tBigShift || tSmallShift)
            {
                tSavedShifts = GetShiftAttributes(aDb, aIdDocumentItem);
                SetAttributeShift(aDb, tIdDocument, tBigShift, tSmallShift, tSavedShifts, tIdAttrGroup, tIdAttributeType, tSmallShiftType, 
                    tT.Rows[0]["IDLIST"], null, tT.Rows[0]["VALUE"], null);
            }

            //maturity atribut / uvolnenie limit. poistky alebo dokumentari
            tQ = "SELECT IS_MATURITY, IS_AVAILABILITY, IS_PRICING FROM ID_LIMATTRIBUTETYPE WHERE IDLIMATTRIBUTETYPE = @IDAT";
            tPc = new ParameterCollection(aDb);
            tPc.AddLong("IDAT", tIdAttributeType);
            DataTable tMat = new DataTable();
            aDb.FillDataTable(tMat, tQ, tPc);
            // Each flag on the attribute type that equals "1" triggers a separate SaveLimitLcValue
            // call with the shift decision made above. A type can set several flags, and then each
            // matching value type is refreshed.
            if (tMat.Rows[0]["IS_MATURITY"].ToString() == "1")
                SaveLimitLcValue(aDb, tIdDocument, aIdDocumentItem, LC_VALUETYPE.MATURITY, 
                                    tBigShift, tSmallShift, tSmallShiftType);
            if (tMat.Rows[0]["IS_AVAILABILITY"].ToString() == "1")
                SaveLimitLcValue(aDb, tIdDocument, aIdDocumentItem, LC_VALUETYPE.AVAILABILITY,
                                    tBigShift, tSmallShift, tSmallShiftType);
            if (tMat.Rows[0]["IS_PRICING"].ToString() == "1")
                SaveLimitLcValue(aDb, tIdDocument, aIdDocumentItem, LC_VALUETYPE.PRICING,
                                    tBigShift, tSmallShift, tSmallShiftType);
        }

        /// <summary>
        /// Convenience overload that saves a limit attribute with otherInfo false, so the whole
        /// limit is flagged as changed afterwards.
        /// </summary>
        public static void SaveAttribute(DBLib aDb, DBLib aWfDb, Int64 aIdDocumentItem, Int64 aIdAttrGroup, Int64 aIdAttributeType,
                                         object aIdList, String aValue, String aUser, bool aJoin)
        {
            SaveAttribute(aDb, aWfDb, aIdDocumentItem, aIdAttrGroup, aIdAttributeType, aIdList, aValue, aUser, aJoin, false);
        }

		/// <summary>
		/// Updates the current attribute of the given group and type, or inserts one when none is
		/// current. Where a big or small shift applies and the value actually changes, the previous
		/// value is recorded as a shift original. Afterwards it refreshes the flagged limit values
		/// and marks the change either on the attribute group (otherInfo true) or on the limit
		/// item.
		/// </summary>
		public static void SaveAttribute(DBLib aDb, DBLib aWfDb, Int64 aIdDocumentItem, Int64 aIdAttrGroup, Int64 aIdAttributeType,
		                                 object aIdList, String aValue, String aUser, bool aJoin, bool otherInfo)
		{
            string tQ = "SELECT * FROM ID_CORPLIMITATTRIBUTE WHERE IDCORPLIMITATTRGROUP = @IDAG" +
                                "\r\n\t\t\t\t\t\t\t\tAND IDLIMATTRIBUTETYPE = @IDAT AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            ParameterCollection tPc = new ParameterCollection(aDb);
            tPc.AddLong("IDAG", aIdAttrGroup);
            tPc.AddLong("IDAT", aIdAttributeType);
            tPc.AddDateTime("NOW", DateTime.Now);
            DataTable tT = new DataTable();
            aDb.FillDataTable(tT, tQ, tPc);
            // With no current row the statement becomes an INSERT. Passing a null aIdList leaves
            // IDLIST untouched on update and writes NULL on insert, because the IDLIST column and
            // its parameter are only included when a list item is given.
            bool tNew = tT.Rows.Count == 0;
            if (!tNew)
                tQ = "UPDATE ID_CORPLIMITATTRIBUTE SET VALUE = @VAL, " + (aIdList != null ? "IDLIST = @IDL, " : "") +
                                "LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDCORPLIMITATTRGROUP = @IDAG AND IDLIMATTRIBUTETYPE = @IDAT " +
                                "AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            else tQ = "INSERT INTO ID_CORPLIMITATTRIBUTE (IDCORPLIMITATTRIBUTE, IDCORPLIMITATTRGROUP, IDLIMATTRIBUTETYPE, IDLIST, VALUE, " +
                                "VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) VALUES (ID_CORPLIMITATTRIBUTE_SEQ.NEXTVAL, @IDAG, @IDAT, " 
                                + (aIdList != null ? "@IDL, " : "NULL, ") + "@VAL, @NOW, @MAXDATE, @U, @NOW)";

            long tIdDocument;
            tIdDocument = isrDocument.GetIdDocumentOfItem(aDb, aIdDocumentItem);
            long tIdFolder = isrFolder.GetIdFolderOfDocument(aDb, tIdDocument);
            //FIRST SHIFT
            bool tBigShift = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, tIdFolder) &&
                                      !IsNewLimitInShift(aDb, aIdDocumentItem, (long)LIMIT_SHIFT_TYPE.BIG) &&
                                      !IsNewAttrGroupInShift(aDb, aIdAttrGroup, (long)LIMIT_SHIFT_TYPE.BIG);
            bool tSmallShift = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, tIdFolder);
            long tSmallShiftType = 0;
            if (tSmallShift)
            {
                if (isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, tIdFolder) == "SGTE/005")
                    tSmallShiftType = (long)LIMIT_SHIFT_TYPE.WITHDRAW;
                else tSmallShiftType = (long)LIMIT_SHIFT_TYPE.SMALL;
                tSmallShift = tSmallShift && !IsNewLimitInShift(aDb, aIdDocumentItem, tSmallShiftType) &&
                                          !IsNewAttrGroupInShift(aDb, aIdAttrGroup, tSmallShiftType);
            }
            // Shift tracking is skipped for new attributes and for saves that leave the value
            // unchanged. The comparison uses only VALUE as strings, so a change of IDLIST alone
            // records no shift.
            if (!tNew && !tT.Rows[0]["VALUE"].ToString().Equals(aValue) && (tBigShift || tSmallShift))
            {
                DataTable tSavedShifts = GetShiftAttributes(aDb, aIdDocumentItem);
                SetAttributeShift(aDb, tIdDocument, tBigShift, tSmallShift, tSavedShifts, aIdAttrGroup, aIdAttributeType, tSmallShiftType,
                    tT.Rows[0]["IDLIST"], aIdList, tT.Rows[0]["VALUE"], aValue);
            }

            tPc = new ParameterCollection(aDb);
            tPc.AddLong("IDAG", aIdAttrGroup);
            tPc.AddLong("IDAT", aIdAttributeType);
            tPc.AddString("VAL", aValue);
            if (aIdList != null) tPc.AddLong("IDL", aIdList);
            // @MAXDATE only appears in the INSERT text, so it is added only when the chosen
            // statement starts with "INSERT".
            if (tQ.StartsWith("INSERT")) tPc.AddDateTime("MAXDATE", Lib.sMaxDate);
            tPc.AddString("U", aUser);
            // This @NOW comes from a fresh DateTime.Now, later than the one used in the lookup
            // above, and it becomes the edit or creation time written by the statement.
            tPc.AddDateTime("NOW", DateTime.Now);

            aDb.ExecuteNonQuery(tQ, tPc);

            //maturity atribut / uvolnenie limit. poistky alebo dokumentari
            tQ = "SELECT IS_MATURITY, IS_AVAILABILITY, IS_PRICING FROM ID_LIMATTRIBUTETYPE WHERE IDLIMATTRIBUTETYPE = @IDAT";
            tPc = new ParameterCollection(aDb);
            tPc.AddLong("IDAT", aIdAttributeType);
            DataTable tMat = new DataTable();
            aDb.FillDataTable(tMat, tQ, tPc);
            if (tMat.Rows[0]["IS_MATURITY"].ToString() == "1")
                SaveLimitLcValue(aDb, tIdDocument, aIdDocumentItem, LC_VALUETYPE.MATURITY,
                                    tBigShift, tSmallShift, tSmallShiftType);
            if (tMat.Rows[0]["IS_AVAILABILITY"].ToString() == "1")
                SaveLimitLcValue(aDb, tIdDocument, aIdDocumentItem, LC_VALUETYPE.AVAILABILITY,
                                    tBigShift, tSmallShift, tSmallShiftType);
            if (tMat.Rows[0]["IS_PRICING"].ToString() == "1")
                SaveLimitLcValue(aDb, tIdDocument, aIdDocumentItem, LC_VALUETYPE.PRICING,
                                     tBigShift, tSmallShift, tSmallShiftType);
            // With otherInfo the change is recorded through the attribute group. Otherwise the
            // item is flagged as changed and SetLimitCanOpce is re-evaluated after the write.
            if (otherInfo)
                SetLimitChangedByAttrGroup(aDb, aIdAttrGroup);
            else
            {
                SetLimitChanged(aDb, aIdDocumentItem, true);
                SetLimitCanOpce(aDb, aIdDocumentItem);
            }
		}

        //zapise atribut pre ostatne info
        public static void SaveOthAttribute(DBLib aDb, Int64 aIdAttrGroup, Int64 aIdAttributeType,
                                            object aIdList, String aValue, String aUser)
        {
            //vyhladat, ci take historicke udaje uz existuju
            string tQ = "SELECT COUNT(1) FROM ID_CORPLIMITATTRIBUTE WHERE IDCORPLIMITATTRGROUP = @IDAG AND IDLIMATTRIBUTETYPE = @IDAT " +
                        "AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            // Same update-or-insert rule as SaveAttribute, with the existence check done by COUNT.
            // There is no shift tracking, no limit-value refresh and no change flag.
            ParameterCollection tPc = new ParameterCollection(aDb);
            tPc.AddLong("IDAG", aIdAttrGroup);
            tPc.AddLong("IDAT", aIdAttributeType);
            tPc.AddDateTime("NOW", DateTime.Now);
            bool tNew = aDb.GetLongResult(tQ, tPc) == 0;

            if (!tNew)
                tQ = "UPDATE ID_CORPLIMITATTRIBUTE SET VALUE = @VAL, " + (aIdList != null ? "IDLIST = @IDL, " : "") +
                                "LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDCORPLIMITATTRGROUP = @IDAG AND IDLIMATTRIBUTETYPE = @IDAT " +
                                "AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            else tQ = "INSERT INTO ID_CORPLIMITATTRIBUTE (IDCORPLIMITATTRIBUTE, IDCORPLIMITATTRGROUP, IDLIMATTRIBUTETYPE, IDLIST, VALUE, " +
                                "VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) VALUES (ID_CORPLIMITATTRIBUTE_SEQ.NEXTVAL, @IDAG, @IDAT, "
                                + (aIdList != null ? "@IDL, " : "NULL, ") + "@VAL, @NOW, @MAXDATE, @U, @NOW)";

            tPc = new ParameterCollection(aDb);
            tPc.AddLong("IDAG", aIdAttrGroup);
            tPc.AddLong("IDAT", aIdAttributeType);
            tPc.AddString("VAL", aValue);
            if (aIdList != null) tPc.AddLong("IDL", aIdList);
            if (tQ.StartsWith("INSERT")) tPc.AddDateTime("MAXDATE", Lib.sMaxDate);
            tPc.AddString("U", aUser);
            tPc.AddDateTime("NOW", DateTime.Now);

            aDb.ExecuteNonQuery(tQ, tPc);
        }

        //odstrani atributy, ktore nie su na obrazovke
        public static void RemoveInvisibleAttributes(DBLib aDb, Int64 aIdAttrGroup, string aUser, string aLanguage)
        { //t.j. ukoncit ich platnost
            // The attribute rows that GetGroupAttributes returns for the group with the flag true
            // form the set to keep. Rows without an IDCORPLIMITATTRIBUTE have no stored attribute
            // and add nothing.
            DataTable tAttrs = GetGroupAttributes(aDb, aIdAttrGroup, true, aLanguage);
            // The list starts with "-1" so the NOT IN clause is never empty. Example: kept ids 10
            // and 12 give "NOT IN (-1,10,12)"; with none kept it becomes "NOT IN (-1)" and every
            // current attribute of the group is closed.
            string tIds = "-1";
            foreach (DataRow tR in tAttrs.Rows)
            {
                if (tR["IDCORPLIMITATTRIBUTE"] != DBNull.Value)
                    tIds = tIds + "," + tR["IDCORPLIMITATTRIBUTE"].ToString();
            }
            string tQ = "UPDATE ID_CORPLIMITATTRIBUTE SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW " +
                                  "\r\n\t\t\t\t\t\t\t\t  WHERE IDCORPLIMITATTRGROUP = @IDAG AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDCORPLIMITATTRIBUTE NOT IN (" + tIds + ")";
            ParameterCollection tPc = new ParameterCollection(aDb);
            tPc.AddLong("IDAG", aIdAttrGroup);
            tPc.AddString("U", aUser);
            // Closing at one second before now takes the rows out of the current window, the same
            // way RemoveAttribute does.
            tPc.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
            tPc.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(tQ, tPc);
        }

        /// <summary>
        /// Returns the IDALERT of an alert defined for the group's group type whose selected list
        /// item equals the IDLIST of a current attribute in that group, or 0 when there is none.
        /// With several matches, the first row in the order the database returns wins, since the
        /// query has no ORDER BY.
        /// </summary>
        public static int ShowParagraphAlert(DBLib aDb, Int64 aIdAttrGroup)
        {
            ParameterCollection tPc = new ParameterCollection(aDb);
            string tQ = "SELECT A.IDALERT FROM ID_ATTRIBUTEALERT A " +
            "\r\n\t\t\t\t\t\t\t\t\tJOIN ID_CORPLIMITATTRGROUP G ON G.IDLIMATTRGROUPTYPE = A.IDLIMATTRGROUPTYPE" +
            "\r\n\t\t\t\t\t\t\t\t\tJOIN ID_CORPLIMITATTRIBUTE GA ON GA.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP" +
            "\r\n\t\t\t\t\t\t\t\t\tJOIN RM_LIST L ON L.IDLIST = GA.IDLIST AND L.IDLIST = A.IDLISTSELECTED" +
            "\r\n\t\t\t\t\t\t\t\t\tWHERE G.IDCORPLIMITATTRGROUP = @IDG AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO AND @NOW BETWEEN GA.VALIDFROM AND GA.VALIDTO";
            tPc.AddLong("IDG", aIdAttrGroup);
            tPc.AddDateTime("NOW", DateTime.Now);
            DataTable tT = new DataTable();
            aDb.FillDataTable(tT, tQ, tPc);
            if (tT.Rows.Count == 0)
                return 0;
            return Convert.ToInt32(tT.Rows[0]["IDALERT"]);
        }

        /// <summary>
        /// Checks in turn whether the product and product type would clash with what is already on
        /// the document item, and returns true at the first check that finds anything. Order of
        /// checks: frame mix, group types with MAXCOUNT 0 (own, then via partner relation),
        /// disallowed attribute types, switched-off list items (own, then via partner relation),
        /// disallowed collateral types, disallowed covenant types.
        /// </summary>
        public static Boolean ExistConflicts(DBLib aDb, Int64 aIdDocumentItem, Int64 aIdProduct, Int64 aIdProductType)
        { //rámce nemôžu ísť spolu s ostatnými
            ParameterCollection tPc = new ParameterCollection(aDb);
            String tQ = @"SELECT COUNT(1) FROM ID_PRODUCTCATEGORY C 
								JOIN ID_PRODUCTCATEGORYTYPE T ON T.IDPRODUCTCATEGORYTYPE = C.IDPRODUCTCATEGORYTYPE
								WHERE T.CODE = 'FRAME' AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO
								AND (C.IDPRODUCT = @IDP OR C.IDPRODUCT = (SELECT IDPRODUCT FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = @IDDI)) 
								AND @IDP != (SELECT IDPRODUCT FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = @IDDI)";
            tPc.AddLong("IDP", aIdProduct);
            tPc.AddLong("IDDI", aIdDocumentItem);
            tPc.AddDateTime("NOW", DateTime.Now);
            // Counts current FRAME category rows for the new product or the item's current
            // product, and only when the two products differ. The test is for exactly 1. With one
            // FRAME row per product, exactly one frame product gives 1 and a conflict; two frames
            // give 2 and no conflict; equal products or an item without a property row give 0.
            if (aDb.GetLongResult(tQ, tPc) == 1)
                return true;

            tPc = new ParameterCollection(aDb);
            // A group type whose condition for this product and product type has MAXCOUNT 0 may
            // not occur at all, so any current such group directly on the item is a conflict.
            tQ = "SELECT COUNT(1) FROM ID_CORPLIMITATTRGROUP G JOIN ID_PRODUCTATTRGROUPCOND PC " +
                    "ON (PC.IDLIMATTRGROUPTYPE = G.IDLIMATTRGROUPTYPE) WHERE PC.IDLISTPRODUCT = @IDP " +
                    "AND PC.IDLISTPRODUCTTYPE = @IDPT AND G.IDDOCUMENTITEM = @IDDI AND PC.MAXCOUNT = 0 " +
                    "AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO";
            tPc.AddLong("IDP", aIdProduct);
            tPc.AddLong("IDPT", aIdProductType);
            tPc.AddLong("IDDI", aIdDocumentItem);
            tPc.AddDateTime("NOW", DateTime.Now);
            if (aDb.GetLongResult(tQ, tPc) > 0)
                return true;

            tPc = new ParameterCollection(aDb);
            // Same MAXCOUNT 0 rule for groups reached through a current partner relation on the
            // item, not through the group's own IDDOCUMENTITEM.
            tQ = "SELECT COUNT(1) FROM ID_CORPLIMITATTRGROUP G JOIN ID_ATTRGROUPPARTNERREL R ON (R.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) JOIN ID_PRODUCTATTRGROUPCOND PC " +
                    "ON (PC.IDLIMATTRGROUPTYPE = G.IDLIMATTRGROUPTYPE) WHERE PC.IDLISTPRODUCT = @IDP " +
                    "AND PC.IDLISTPRODUCTTYPE = @IDPT AND R.IDDOCUMENTITEM = @IDDI AND PC.MAXCOUNT = 0 " +
                    "AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO AND " +
                     "@NOW BETWEEN R.VALIDFROM AND R.VALIDTO";
            tPc.AddLong("IDP", aIdProduct);
            tPc.AddLong("IDPT", aIdProductType);
            tPc.AddLong("IDDI", aIdDocumentItem);
            tPc.AddDateTime("NOW", DateTime.Now);
            if (aDb.GetLongResult(tQ, tPc) > 0)
                return true;

            tPc = new ParameterCollection(aDb);
            // A current attribute on the item whose type is marked DISALLOWED = 'Y' for this
            // product and product type is a conflict.
            tQ = "SELECT COUNT(1) FROM ID_CORPLIMITATTRGROUP G JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) JOIN ID_PRODUCTATTRIBUTECOND PC " +
                    "ON (PC.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE) WHERE PC.IDLISTPRODUCT = @IDP " +
                    "AND PC.IDLISTPRODUCTTYPE = @IDPT AND G.IDDOCUMENTITEM = @IDDI AND PC.DISALLOWED = 'Y' " +
                    "AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO "
                    + "AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO";
            tPc.AddLong("IDP", aIdProduct);
            tPc.AddLong("IDPT", aIdProductType);
            tPc.AddLong("IDDI", aIdDocumentItem);
            tPc.AddDateTime("NOW", DateTime.Now);
            if (aDb.GetLongResult(tQ, tPc) > 0)
                return true;

            tPc = new ParameterCollection(aDb);
            // A current attribute whose chosen list item is listed as switched off (IDLISTITEMOFF)
            // for the attribute type, product and product type is a conflict.
            tQ = "SELECT COUNT(1) FROM ID_CORPLIMITATTRGROUP G JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) JOIN ID_PRODUCTATTRLISTOFF PC " +
                    "ON (PC.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE) WHERE PC.IDLISTPRODUCT = @IDP " +
                    "AND PC.IDLISTPRODUCTTYPE = @IDPT AND G.IDDOCUMENTITEM = @IDDI AND PC.IDLISTITEMOFF = A.IDLIST " +
                    "AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO "
                    + "AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO";
            tPc.AddLong("IDP", aIdProduct);
            tPc.AddLong("IDPT", aIdProductType);
            tPc.AddLong("IDDI", aIdDocumentItem);
            tPc.AddDateTime("NOW", DateTime.Now);
            if (aDb.GetLongResult(tQ, tPc) > 0)
                return true;

            tPc = new ParameterCollection(aDb);
            // Same switched-off list item rule for attributes in groups reached through a current
            // partner relation on the item.
            tQ = "SELECT COUNT(1) FROM ID_CORPLIMITATTRGROUP G JOIN ID_ATTRGROUPPARTNERREL R ON (R.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) JOIN ID_PRODUCTATTRLISTOFF PC " +
                     "ON (PC.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE) WHERE PC.IDLISTPRODUCT = @IDP " +
                     "AND PC.IDLISTPRODUCTTYPE = @IDPT AND R.IDDOCUMENTITEM = @IDDI AND PC.IDLISTITEMOFF = A.IDLIST " +
                     "AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO "
                     + "AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";
            tPc.AddLong("IDP", aIdProduct);
            tPc.AddLong("IDPT", aIdProductType);
            tPc.AddLong("IDDI", aIdDocumentItem);
            tPc.AddDateTime("NOW", DateTime.Now);
            if (aDb.GetLongResult(tQ, tPc) > 0)
                return true;

            tPc = new ParameterCollection(aDb);
            // Current collateral linked to the item whose collateral type is disallowed for the
            // product and product type is a conflict.
            tQ = "SELECT COUNT(1) FROM ID_CORPLIMITCOLLATERALREL R JOIN ID_CORPLIMITCOLLATERAL  C " +
                    "ON (C.IDCORPLIMITCOLLATERAL = R.IDCORPLIMITCOLLATERAL) JOIN ID_PRODUCTCOLLATERALCOND  PC " +
                    "ON (PC.IDCOLLATERALTYPE = C.IDCOLLATERALTYPE) WHERE PC.IDLISTPRODUCT = @IDP " +
                    "AND PC.IDLISTPRODUCTTYPE = @IDPT AND R.IDDOCUMENTITEM = @IDDI AND PC.DISALLOWED = 'Y' " +
                    "AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO "
                    + "AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";
            tPc.AddLong("IDP", aIdProduct);
            tPc.AddLong("IDPT", aIdProductType);
            tPc.AddLong("IDDI", aIdDocumentItem);
            tPc.AddDateTime("NOW", DateTime.Now);
            if (aDb.GetLongResult(tQ, tPc) > 0)
                return true;

            tPc = new ParameterCollection(aDb);
            // Current covenants reached through a current partner relation on the item, matched to
            // a disallowing covenant condition, are a conflict.
            tQ = "SELECT COUNT(1) FROM ID_CORPLIMITCOVENANT C JOIN ID_COVENANTPARTNERREL R " +
                    "ON (R.IDCORPLIMITCOVENANT = C.IDCORPLIMITCOVENANT) JOIN ID_PRODUCTCOVENANTCOND  PC " +
                    "ON (PC.IDCOVENANTTYPE = C.IDCOVENANT) WHERE PC.IDLISTPRODUCT = @IDP " +
                    "AND PC.IDLISTPRODUCTTYPE = @IDPT AND R.IDDOCUMENTITEM = @IDDI AND PC.DISALLOWED = 'Y' " +
                    "AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO " +
                    "AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO";
            tPc.AddLong("IDP", aIdProduct);
            tPc.AddLong("IDPT", aIdProductType);
            tPc.AddLong("IDDI", aIdDocumentItem);
            tPc.AddDateTime("NOW", DateTime.Now);
            if (aDb.GetLongResult(tQ, tPc) > 0)
                return true;
			
			// None of the checks found a matching row, so the product can be combined with the
			// item as it stands.
			return false;
		}
	}
}
