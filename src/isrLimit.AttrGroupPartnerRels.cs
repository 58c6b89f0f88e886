/*
 * Creates and ends links between limit attribute groups and partners, keeps shift records of those
 * changes in step, and copies attribute groups from one partner to another. Each add or remove
 * first writes or closes a row in ID_ATTRGROUPPARTNERREL. It then finds the item's document and
 * folder, works out which shifts apply, and records ADDED or REMOVED, or withdraws an opposite
 * record already in the same shift. The plain variants can scope a link to a sub-limit; the Oth
 * variants store the document item on the link instead and tie the mandatory check to product
 * conditions. Add and remove call each other for mandatory groups with the check turned off, so
 * the pair does not recurse, and each public method ends by flagging the limit changed.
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
        /// A sub-limit id counts only when it is a positive number; null, empty or zero stands for
        /// the whole limit. A non-numeric string makes Convert.ToInt64 throw.
        /// </summary>
        private static bool IsSubLimitGiven(object aIdCorpSubLimit)
        {
            // DBNull.Value.ToString() gives string.Empty, so a database null also counts as no
            // sub-limit without reaching Convert. Example: "7" gives true, while "0" and DBNull
            // give false.
            return aIdCorpSubLimit != null && aIdCorpSubLimit.ToString() != string.Empty && Convert.ToInt64(aIdCorpSubLimit) > 0;
        }

        /// <summary>
        /// Prida vazbu skupina - partner
        /// </summary>
        public static void AddAttrGroupPartnerRel(DBLib aDb, DBLib aWfDb, long aIdAttrGroup, long aIdPartner, long aIdDocumentItem, object aIdCorpSubLimit, bool aCheckMandatory, string aUser, out string aLog)
        {
            // aLog collects a timed trace, one entry per stage joined by "||", such as "<time>
            // AddAttrGroupPartnerRel||<time> inserted||<time> getting doc||...||<time> end". The
            // shift and mandatory entries appear only when those branches run.
            aLog = string.Format("{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "AddAttrGroupPartnerRel");

            // The key is drawn from the sequence before the insert because the same id becomes the
            // new link's key and is later passed to SaveShiftRelation as the changed row.
            string sql = @"SELECT ID_ATTRGROUPPARTNERREL_SEQ.NEXTVAL FROM DUAL";
            long result = aDb.GetLongResult(sql);

            string insert;
            ParameterCollection parameters = new ParameterCollection(aDb);
            // Without a sub-limit the column stays null, so the link belongs to the whole limit.
            if (IsSubLimitGiven(aIdCorpSubLimit))
            {
                // The IDSLIM placeholder occurs only in this statement, so its parameter is added
                // only in this branch.
                insert = @"INSERT INTO ID_ATTRGROUPPARTNERREL (IDATTRGROUPPARTNERREL, IDCORPLIMITATTRGROUP, IDPARTNER, IDCORPSUBLIMIT, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
							VALUES (@ID, @IDAG, @IDP, @IDSLIM, @NOW, @MAXDATE, @U, @NOW)";
                parameters.AddLong("IDSLIM", aIdCorpSubLimit);
            }
            else
            {
                insert = @"INSERT INTO ID_ATTRGROUPPARTNERREL (IDATTRGROUPPARTNERREL, IDCORPLIMITATTRGROUP, IDPARTNER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
							VALUES (@ID, @IDAG, @IDP, @NOW, @MAXDATE, @U, @NOW)";
            }

            parameters.AddLong("ID", result);
            parameters.AddLong("IDAG", aIdAttrGroup);
            parameters.AddLong("IDP", aIdPartner);
            // VALIDTO gets Lib.sMaxDate, so the link stays current until a removal closes it.
            // VALIDFROM and CREATEDAT share the one NOW value.
            parameters.AddDateTime("MAXDATE", Lib.sMaxDate);
            parameters.AddString("U", aUser);
            parameters.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(insert, parameters);
            aLog += string.Format("||{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "inserted");


            // isGLOP only chooses the small shift type below; shiftSuffix keeps 0 when no small
            // shift applies.
            bool isGLOP = false;
            long shiftSuffix = 0;

            // The document and folder are looked up from the item because the shift rules depend
            // on the folder's approval state.
            long idDocument = isrDocument.GetIdDocumentOfItem(aDb, aIdDocumentItem);
            long idFolder = isrFolder.GetIdFolderOfDocument(aDb, idDocument);

            // A big-shift record is kept only when the folder is past its first approval procedure
            // and neither the limit nor the attribute group is itself new in the big shift.
            bool bigShift = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder) && !IsNewLimitInShift(aDb, aIdDocumentItem, SHIFTTYPE_BIG) && !IsNewAttrGroupInShift(aDb, aIdAttrGroup, SHIFTTYPE_BIG);
            // This is only a first test: the folder must not be first in business. It is narrowed
            // below once the small shift type is known.
            bool smallShift = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);

            aLog += string.Format("||{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "getting doc");

            if (bigShift || smallShift)
            {
                if (smallShift)
                {
                    // The small shift type is 3 when the active step group template code equals
                    // "SGTE/005" and 2 otherwise. That value both picks the shift rows and goes
                    // into any new shift record.
                    isGLOP = isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005";

                    if (isGLOP)
                    {
                        shiftSuffix = 3;
                    }
                    else
                    {
                        shiftSuffix = 2;
                    }

                    // With the type known, the same newness test as for the big shift is applied
                    // to the small one.
                    smallShift = smallShift && !IsNewLimitInShift(aDb, aIdDocumentItem, shiftSuffix) && !IsNewAttrGroupInShift(aDb, aIdAttrGroup, shiftSuffix);
                }

                // The group's shift rows are read once and filtered in memory for both shift
                // kinds.
                DataTable dtShifts = GetAttrGroupRelShifts(aDb, aIdAttrGroup);

                if (bigShift)
                {
                    // For partner 42 the filter reads "IDPARTNER = 42 AND IDSHIFTTYPE = 1". With
                    // no row, the new link is recorded as ADDED. A REMOVED row means this add
                    // reverses an earlier removal in the shift, so that record is withdrawn
                    // instead. An existing ADDED row is left as it is.
                    DataRow[] drShift = dtShifts.Select("IDPARTNER = " + aIdPartner.ToString() + " AND IDSHIFTTYPE = 1");
                    if (drShift.Length == 0)
                    {
                        SaveShiftRelation(aDb, idDocument, "ID_ATTRGROUPPARTNERREL", result, SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                    }
                    else if (Convert.ToInt64(drShift[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_REMOVED)
                    {
                        RemoveShiftRelation(aDb, "ID_ATTRGROUPPARTNERREL", Convert.ToInt64(drShift[0]["IDATTRGROUPPARTNERREL"]), SHIFTTYPE_BIG, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
                    }
                    aLog += string.Format("||{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "writed big");
                }

                if (smallShift)
                {
                    // Same rule for the small shift; with shiftSuffix 3 the filter reads
                    // "IDPARTNER = 42 AND IDSHIFTTYPE = 3".
                    DataRow[] drShift = dtShifts.Select("IDPARTNER = " + aIdPartner.ToString() + " AND IDSHIFTTYPE = " + shiftSuffix.ToString());
                    if (drShift.Length == 0)
                    {
                        SaveShiftRelation(aDb, idDocument, "ID_ATTRGROUPPARTNERREL", result, shiftSuffix, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                    }
                    else if (Convert.ToInt64(drShift[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_REMOVED)
                    {
                        RemoveShiftRelation(aDb, "ID_ATTRGROUPPARTNERREL", Convert.ToInt64(drShift[0]["IDATTRGROUPPARTNERREL"]), shiftSuffix, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
                    }
                    aLog += string.Format("||{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "writed small");
                }


            }

            // The mandatory step runs after the insert and the shift bookkeeping, so any link it
            // ends is handled as a separate change.
            if (aCheckMandatory)
            {
                // Looks for a currently valid mandatory group on the same item and of the same
                // type as aIdAttrGroup, to which this partner has a current link. The self-join
                // through AGN supplies the item and type of aIdAttrGroup.
                sql = @"SELECT AG.IDCORPLIMITATTRGROUP FROM ID_CORPLIMITATTRGROUP AG JOIN ID_CORPLIMITATTRGROUP AGN ON (AG.IDDOCUMENTITEM = AGN.IDDOCUMENTITEM AND AG.IDLIMATTRGROUPTYPE = AGN.IDLIMATTRGROUPTYPE) JOIN ID_ATTRGROUPPARTNERREL REL ON (REL.IDCORPLIMITATTRGROUP = AG.IDCORPLIMITATTRGROUP) WHERE AG.MANDATORY = 'Y' AND REL.IDPARTNER = @IDP AND AGN.IDCORPLIMITATTRGROUP = @IDAGN AND @NOW BETWEEN AG.VALIDFROM AND AG.VALIDTO AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO ";
                parameters = new ParameterCollection(aDb);
                // As in the insert above, a zero sub-limit stands for none.
                if (IsSubLimitGiven(aIdCorpSubLimit))
                {
                    // With a sub-limit, only links under that sub-limit match; without one, links
                    // under any sub-limit count.
                    sql += " AND REL.IDCORPSUBLIMIT = @IDSL";
                    parameters.AddLong("IDSL", aIdCorpSubLimit);
                }

                parameters.AddLong("IDP", aIdPartner);
                parameters.AddLong("IDAGN", aIdAttrGroup);
                parameters.AddDateTime("NOW", DateTime.Now);


                // A positive id means the partner is in such a mandatory group. That link is then
                // ended with aCheckMandatory false, so the removal does not rebuild a mandatory
                // group and call back into this method.
                long idAgMandatory = aDb.GetLongResult(sql, parameters);
                if (idAgMandatory > 0)
                {
                    RemoveAttrGroupPartnerRel(aDb, aWfDb, idAgMandatory, aIdPartner, aIdDocumentItem, aIdCorpSubLimit, false, aUser);

                    // The mandatory group itself is removed only when the lookup, made after the
                    // link was ended, returns no partner links.
                    if (GetAttrGroupPartnerRels(aDb, idAgMandatory).Rows.Count == 0)
                    {
                        RemoveAttrGroup(aDb, aWfDb, idAgMandatory, aIdDocumentItem, aUser);
                    }
                }

                aLog += string.Format("||{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "checked mandatory");
            }

            // SetLimitChanged and SetLimitCanOpce run on every path, whether or not a shift record
            // or mandatory change was made.
            SetLimitChanged(aDb, aIdDocumentItem, true);

            SetLimitCanOpce(aDb, aIdDocumentItem);

            aLog += string.Format("||{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "end");

        }

        /// <summary>
        /// Prida vazbu skupina - partner
        /// </summary>
        public static void AddOthAttrGroupPartnerRel(DBLib aDb, DBLib aWfDb, long aIdAttrGroup, long aIdPartner, long aIdDocumentItem, bool aCheckMandatory, string aUser)
        {
            // Same flow as AddAttrGroupPartnerRel, but with no sub-limit and no log. The link row
            // also stores the document item, which the shift filters and the mandatory check below
            // rely on.
            string sql = @"SELECT ID_ATTRGROUPPARTNERREL_SEQ.NEXTVAL FROM DUAL";
            long result = aDb.GetLongResult(sql);

            string insert = @"INSERT INTO ID_ATTRGROUPPARTNERREL (IDATTRGROUPPARTNERREL, IDCORPLIMITATTRGROUP, IDPARTNER, IDDOCUMENTITEM, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
								VALUES (@ID, @IDAG, @IDP, @IDDI, @NOW, @MAXDATE, @U, @NOW)";
            ParameterCollection parameters = new ParameterCollection(aDb);
            parameters.AddLong("ID", result);
            parameters.AddLong("IDAG", aIdAttrGroup);
            parameters.AddLong("IDP", aIdPartner);
            parameters.AddLong("IDDI", aIdDocumentItem);
            parameters.AddDateTime("MAXDATE", Lib.sMaxDate);
            parameters.AddString("U", aUser);
            parameters.AddDateTime("NOW", DateTime.Now);
            // The NOW parameter, taken once, sets both VALIDFROM and CREATEDAT of the new link.
            aDb.ExecuteNonQuery(insert, parameters);



            bool isGLOP = false;
            long shiftSuffix = 0;

            long idDocument = isrDocument.GetIdDocumentOfItem(aDb, aIdDocumentItem);
            long idFolder = isrFolder.GetIdFolderOfDocument(aDb, idDocument);

            bool bigShift = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder) && !IsNewLimitInShift(aDb, aIdDocumentItem, SHIFTTYPE_BIG) && !IsNewAttrGroupInShift(aDb, aIdAttrGroup, SHIFTTYPE_BIG);
            bool smallShift = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);

            if (bigShift || smallShift)
            {
                if (smallShift)
                {
                    isGLOP = isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005";

                    if (isGLOP)
                    {
                        shiftSuffix = 3;
                    }
                    else
                    {
                        shiftSuffix = 2;
                    }

                    smallShift = smallShift && !IsNewLimitInShift(aDb, aIdDocumentItem, shiftSuffix) && !IsNewAttrGroupInShift(aDb, aIdAttrGroup, shiftSuffix);
                }

                // Rows come from GetOthAttrGroupRelShifts. The filters also match IDDOCUMENTITEM,
                // so shift records of the same partner on another item are ignored.
                DataTable dtShifts = GetOthAttrGroupRelShifts(aDb, aIdAttrGroup);

                if (bigShift)
                {
                    // For partner 42 on item 900 the filter reads "IDPARTNER = 42 AND
                    // IDDOCUMENTITEM = 900 AND IDSHIFTTYPE = 1". No row saves ADDED; a REMOVED row
                    // is withdrawn instead.
                    DataRow[] drShift = dtShifts.Select("IDPARTNER = " + aIdPartner.ToString() + " AND IDDOCUMENTITEM = " + aIdDocumentItem.ToString() + " AND IDSHIFTTYPE = 1");
                    if (drShift.Length == 0)
                    {
                        SaveShiftRelation(aDb, idDocument, "ID_ATTRGROUPPARTNERREL", result, SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                    }
                    else if (Convert.ToInt64(drShift[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_REMOVED)
                    {
                        RemoveShiftRelation(aDb, "ID_ATTRGROUPPARTNERREL", Convert.ToInt64(drShift[0]["IDATTRGROUPPARTNERREL"]), SHIFTTYPE_BIG, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
                    }
                }

                if (smallShift)
                {
                    DataRow[] drShift = dtShifts.Select("IDPARTNER = " + aIdPartner.ToString() + " AND IDDOCUMENTITEM = " + aIdDocumentItem.ToString() + " AND IDSHIFTTYPE = " + shiftSuffix.ToString());
                    if (drShift.Length == 0)
                    {
                        SaveShiftRelation(aDb, idDocument, "ID_ATTRGROUPPARTNERREL", result, shiftSuffix, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                    }
                    else if (Convert.ToInt64(drShift[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_REMOVED)
                    {
                        RemoveShiftRelation(aDb, "ID_ATTRGROUPPARTNERREL", Convert.ToInt64(drShift[0]["IDATTRGROUPPARTNERREL"]), shiftSuffix, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
                    }
                }
            }

            if (aCheckMandatory)
            {
                #region check mandatory group
                // Unlike the plain variant, the group is matched by type only, but it needs a
                // current link of this partner on this item. Its type must also be one that
                // ID_PRODUCTATTRGROUPCOND marks mandatory for the product and product type in the
                // item's ID_CORPLIMITPROPERTY row.
                sql = @"SELECT AG.IDCORPLIMITATTRGROUP FROM ID_CORPLIMITATTRGROUP AG 
								JOIN ID_CORPLIMITATTRGROUP AGN ON (AG.IDLIMATTRGROUPTYPE = AGN.IDLIMATTRGROUPTYPE) 
								JOIN ID_ATTRGROUPPARTNERREL REL ON (REL.IDCORPLIMITATTRGROUP = AG.IDCORPLIMITATTRGROUP AND REL.IDDOCUMENTITEM = @IDDI) 
								JOIN ID_CORPLIMITPROPERTY LP ON (LP.IDDOCUMENTITEM = REL.IDDOCUMENTITEM) 
								WHERE AG.MANDATORY = 'Y' AND REL.IDPARTNER = @IDP AND AGN.IDCORPLIMITATTRGROUP = @IDAGN 
								AND @NOW BETWEEN AG.VALIDFROM AND AG.VALIDTO AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO 
								AND AG.IDLIMATTRGROUPTYPE IN (SELECT PAC.IDLIMATTRGROUPTYPE FROM ID_PRODUCTATTRGROUPCOND PAC 
								WHERE PAC.IDLISTPRODUCT = LP.IDPRODUCT AND PAC.IDLISTPRODUCTTYPE = LP.IDPRODUCTTYPE AND PAC.MANDATORY = 'Y')";
                parameters = new ParameterCollection(aDb);
                parameters.AddLong("IDDI", aIdDocumentItem);
                parameters.AddLong("IDP", aIdPartner);
                parameters.AddLong("IDAGN", aIdAttrGroup);
                parameters.AddDateTime("NOW", DateTime.Now);

                long idAgMandatory = aDb.GetLongResult(sql, parameters);
                if (idAgMandatory > 0)
                {
                    // The Oth removal runs with aCheckMandatory false so it does not add a
                    // replacement group again. The group is dropped only when
                    // GetOthAttrGroupPartnerRels then returns no rows.
                    RemoveOthAttrGroupPartnerRel(aDb, aWfDb, idAgMandatory, aIdPartner, aIdDocumentItem, false, aUser);

                    if (GetOthAttrGroupPartnerRels(aDb, idAgMandatory).Rows.Count == 0)
                    {
                        RemoveAttrGroup(aDb, aWfDb, idAgMandatory, aIdDocumentItem, aUser);
                    }
                }
                #endregion
            }

            SetLimitChanged(aDb, aIdDocumentItem, true);

            SetLimitCanOpce(aDb, aIdDocumentItem);
        }

        /// <summary>
        /// Odstrani vazbu skupina - partner
        /// </summary>
        public static void RemoveAttrGroupPartnerRel(DBLib aDb, DBLib aWfDb, long aIdAttrGroup, long aIdPartner, long aIdDocumentItem, object aIdCorpSubLimit, bool aCheckMandatory, string aUser)
        {
            // The current link is looked up first. If none exists, the update and the shift
            // bookkeeping are skipped, but the mandatory check and the final flags still run.
            string sql = @"SELECT IDATTRGROUPPARTNERREL FROM ID_ATTRGROUPPARTNERREL WHERE IDCORPLIMITATTRGROUP = @IDAG AND IDPARTNER = @IDP ";
            ParameterCollection parameters = new ParameterCollection(aDb);
            parameters.AddLong("IDAG", aIdAttrGroup);
            parameters.AddLong("IDP", aIdPartner);
            parameters.AddDateTime("NOW", DateTime.Now);

            // The sub-limit filter is added to the lookup only when IsSubLimitGiven holds, the
            // same test used by the add method.
            if (IsSubLimitGiven(aIdCorpSubLimit))
            {
                sql += " AND IDCORPSUBLIMIT = @IDSUB ";
                parameters.AddLong("IDSUB", Convert.ToInt64(aIdCorpSubLimit));
            }

            sql += " AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            long result = aDb.GetLongResult(sql, parameters);

            // result is the id of the link being closed, and that id goes into any REMOVED shift
            // record.
            if (result > 0)
            {
                // The link is closed, not deleted. VALIDTO becomes one second before now, so later
                // queries that test "@NOW BETWEEN VALIDFROM AND VALIDTO" skip it while the row
                // stays in the table.
                string update = @"UPDATE ID_ATTRGROUPPARTNERREL SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
									  WHERE IDCORPLIMITATTRGROUP = @IDAG AND IDPARTNER = @IDP ";
                parameters = new ParameterCollection(aDb);
                parameters.AddLong("IDAG", aIdAttrGroup);
                parameters.AddLong("IDP", aIdPartner);
                parameters.AddString("U", aUser);
                // BEFORSEC is read first and moved back a second, so it is always earlier than NOW
                // and the closed row fails the validity test at NOW.
                parameters.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
                parameters.AddDateTime("NOW", DateTime.Now);

                // Without a sub-limit this filter is left out, and the update then closes every
                // current link of the group and partner, whatever sub-limit it carries.
                if (IsSubLimitGiven(aIdCorpSubLimit))
                {
                    update += " AND IDCORPSUBLIMIT = @IDSUB ";
                    parameters.AddLong("IDSUB", Convert.ToInt64(aIdCorpSubLimit));
                }

                // Only currently valid rows are changed, so links closed earlier keep their own
                // VALIDTO.
                update += " AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                aDb.ExecuteNonQuery(update, parameters);



                bool isGLOP = false;
                long shiftSuffix = 0;

                long idDocument = isrDocument.GetIdDocumentOfItem(aDb, aIdDocumentItem);
                long idFolder = isrFolder.GetIdFolderOfDocument(aDb, idDocument);

                // The shift decision matches the add method, so an add followed by a remove in one
                // shift can cancel out.
                bool bigShift = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder) && !IsNewLimitInShift(aDb, aIdDocumentItem, SHIFTTYPE_BIG) && !IsNewAttrGroupInShift(aDb, aIdAttrGroup, SHIFTTYPE_BIG);
                bool smallShift = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);

                if (bigShift || smallShift)
                {
                    if (smallShift)
                    {
                        isGLOP = isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005";

                        if (isGLOP)
                        {
                            shiftSuffix = 3;
                        }
                        else
                        {
                            shiftSuffix = 2;
                        }

                        smallShift = smallShift && !IsNewLimitInShift(aDb, aIdDocumentItem, shiftSuffix) && !IsNewAttrGroupInShift(aDb, aIdAttrGroup, shiftSuffix);
                    }

                    DataTable dtShifts = GetAttrGroupRelShifts(aDb, aIdAttrGroup);

                    if (bigShift)
                    {
                        // Mirror of the add case. No row saves a REMOVED record for the closed
                        // link. An ADDED row means the link was added in this same shift, so that
                        // record is withdrawn and the shift shows no net change for the partner.
                        DataRow[] drShift = dtShifts.Select("IDPARTNER = " + aIdPartner.ToString() + " AND IDSHIFTTYPE = 1");
                        if (drShift.Length == 0)
                        {
                            SaveShiftRelation(aDb, idDocument, "ID_ATTRGROUPPARTNERREL", result, SHIFTTYPE_BIG, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
                        }
                        else if (Convert.ToInt64(drShift[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
                        {
                            RemoveShiftRelation(aDb, "ID_ATTRGROUPPARTNERREL", Convert.ToInt64(drShift[0]["IDATTRGROUPPARTNERREL"]), SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                        }
                    }

                    if (smallShift)
                    {
                        // The same rule is applied to the small shift type chosen above.
                        DataRow[] drShift = dtShifts.Select("IDPARTNER = " + aIdPartner.ToString() + " AND IDSHIFTTYPE = " + shiftSuffix.ToString());
                        if (drShift.Length == 0)
                        {
                            SaveShiftRelation(aDb, idDocument, "ID_ATTRGROUPPARTNERREL", result, shiftSuffix, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
                        }
                        else if (Convert.ToInt64(drShift[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
                        {
                            RemoveShiftRelation(aDb, "ID_ATTRGROUPPARTNERREL", Convert.ToInt64(drShift[0]["IDATTRGROUPPARTNERREL"]), shiftSuffix, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                        }
                    }
                }
            }

            if (aCheckMandatory)
            {
                #region check mandatory group
                // If the ended group is flagged mandatory, this reads its group type id, not a
                // group id. A result of zero or less is taken as not mandatory.
                sql = @"SELECT IDLIMATTRGROUPTYPE FROM ID_CORPLIMITATTRGROUP WHERE MANDATORY = 'Y' AND IDCORPLIMITATTRGROUP = @IDAG";
                parameters = new ParameterCollection(aDb);
                parameters.AddLong("IDAG", aIdAttrGroup);
                long idAgMandatory = aDb.GetLongResult(sql, parameters);
                if (idAgMandatory > 0)
                {
                    string dummy;
                    // A new group of the same type is created and the partner is linked to it
                    // under the same sub-limit, so the partner stays in a mandatory group of that
                    // type. Both calls pass false, and their logs are discarded into dummy.
                    long idAgInsert = AddAttrGroup(aDb, aWfDb, idAgMandatory, aIdDocumentItem, aUser, out dummy);
                    AddAttrGroupPartnerRel(aDb, aWfDb, idAgInsert, aIdPartner, aIdDocumentItem, aIdCorpSubLimit, false, aUser, out dummy);
                }
                #endregion
            }

            SetLimitChanged(aDb, aIdDocumentItem, true);

            SetLimitCanOpce(aDb, aIdDocumentItem);
        }

        /// <summary>
        /// Odstrani vazbu skupina - partner
        /// </summary>
        public static void RemoveOthAttrGroupPartnerRel(DBLib aDb, DBLib aWfDb, long aIdAttrGroup, long aIdPartner, long aIdDocumentItem, bool aCheckMandatory, string aUser)
        {
            // Same as RemoveAttrGroupPartnerRel, except that the lookup and the update also match
            // the document item and there is no sub-limit.
            string sql = @"SELECT IDATTRGROUPPARTNERREL FROM ID_ATTRGROUPPARTNERREL 
								  WHERE IDCORPLIMITATTRGROUP = @IDAG AND IDPARTNER = @IDP AND IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            ParameterCollection parameters = new ParameterCollection(aDb);
            parameters.AddLong("IDAG", aIdAttrGroup);
            parameters.AddLong("IDP", aIdPartner);
            parameters.AddLong("IDDI", aIdDocumentItem);
            parameters.AddDateTime("NOW", DateTime.Now);
            long result = aDb.GetLongResult(sql, parameters);
            if (result > 0)
            {
                string update = @"UPDATE ID_ATTRGROUPPARTNERREL SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
									  WHERE IDCORPLIMITATTRGROUP = @IDAG AND IDPARTNER = @IDP AND IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                parameters = new ParameterCollection(aDb);
                parameters.AddLong("IDAG", aIdAttrGroup);
                parameters.AddLong("IDP", aIdPartner);
                parameters.AddLong("IDDI", aIdDocumentItem);
                parameters.AddString("U", aUser);
                // As in the plain variant, VALIDTO is set one second before NOW so the link drops
                // out of current queries.
                parameters.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
                parameters.AddDateTime("NOW", DateTime.Now);
                aDb.ExecuteNonQuery(update, parameters);



                bool isGLOP = false;
                long shiftSuffix = 0;

                long idDocument = isrDocument.GetIdDocumentOfItem(aDb, aIdDocumentItem);
                long idFolder = isrFolder.GetIdFolderOfDocument(aDb, idDocument);

                bool bigShift = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder) && !IsNewLimitInShift(aDb, aIdDocumentItem, SHIFTTYPE_BIG) && !IsNewAttrGroupInShift(aDb, aIdAttrGroup, SHIFTTYPE_BIG);
                bool smallShift = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);

                if (bigShift || smallShift)
                {
                    if (smallShift)
                    {
                        isGLOP = isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005";

                        if (isGLOP)
                        {
                            shiftSuffix = 3;
                        }
                        else
                        {
                            shiftSuffix = 2;
                        }

                        smallShift = smallShift && !IsNewLimitInShift(aDb, aIdDocumentItem, shiftSuffix) && !IsNewAttrGroupInShift(aDb, aIdAttrGroup, shiftSuffix);
                    }

                    DataTable dtShifts = GetOthAttrGroupRelShifts(aDb, aIdAttrGroup);

                    if (bigShift)
                    {
                        // A missing row saves REMOVED; an ADDED row for this partner and item is
                        // withdrawn instead, cancelling the earlier add.
                        DataRow[] drShift = dtShifts.Select("IDPARTNER = " + aIdPartner.ToString() + " AND IDDOCUMENTITEM = " + aIdDocumentItem.ToString() + " AND IDSHIFTTYPE = 1");
                        if (drShift.Length == 0)
                        {
                            SaveShiftRelation(aDb, idDocument, "ID_ATTRGROUPPARTNERREL", result, SHIFTTYPE_BIG, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
                        }
                        else if (Convert.ToInt64(drShift[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
                        {
                            RemoveShiftRelation(aDb, "ID_ATTRGROUPPARTNERREL", Convert.ToInt64(drShift[0]["IDATTRGROUPPARTNERREL"]), SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                        }
                    }

                    if (smallShift)
                    {
                        DataRow[] drShift = dtShifts.Select("IDPARTNER = " + aIdPartner.ToString() + " AND IDDOCUMENTITEM = " + aIdDocumentItem.ToString() + " AND IDSHIFTTYPE = " + shiftSuffix.ToString());
                        if (drShift.Length == 0)
                        {
                            SaveShiftRelation(aDb, idDocument, "ID_ATTRGROUPPARTNERREL", result, shiftSuffix, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
                        }
                        else if (Convert.ToInt64(drShift[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
                        {
                            RemoveShiftRelation(aDb, "ID_ATTRGROUPPARTNERREL", Convert.ToInt64(drShift[0]["IDATTRGROUPPARTNERREL"]), shiftSuffix, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                        }
                    }
                }
            }

            if (aCheckMandatory)
            {
                #region check mandatory group
                // The group counts as mandatory only when it is flagged itself and the product
                // conditions for the item's limit property also mark its type mandatory. The query
                // returns the type id for the replacement group.
                sql = @"SELECT AG.IDLIMATTRGROUPTYPE FROM ID_CORPLIMITATTRGROUP AG 
							   WHERE AG.MANDATORY = 'Y' AND AG.IDCORPLIMITATTRGROUP = @IDAG 
								 AND AG.IDLIMATTRGROUPTYPE IN 
										(SELECT C.IDLIMATTRGROUPTYPE FROM ID_PRODUCTATTRGROUPCOND C 
										 JOIN ID_CORPLIMITPROPERTY LP ON (C.IDLISTPRODUCT = LP.IDPRODUCT AND C.IDLISTPRODUCTTYPE = LP.IDPRODUCTTYPE) 
										 WHERE LP.IDDOCUMENTITEM = @IDDI AND C.MANDATORY = 'Y')";
                parameters = new ParameterCollection(aDb);
                parameters.AddLong("IDDI", aIdDocumentItem);
                parameters.AddLong("IDAG", aIdAttrGroup);
                long idAgMandatory = aDb.GetLongResult(sql, parameters);
                if (idAgMandatory > 0)
                {
                    // AddOthAttrGroup gets the type id. The partner is linked again with
                    // aCheckMandatory false, which keeps the add from removing what this step
                    // restores.
                    long idAgInsert = AddOthAttrGroup(aDb, aWfDb, idAgMandatory, aIdDocumentItem, aUser);
                    AddOthAttrGroupPartnerRel(aDb, aWfDb, idAgInsert, aIdPartner, aIdDocumentItem, false, aUser);
                }
                #endregion
            }

            SetLimitChanged(aDb, aIdDocumentItem, true);

            SetLimitCanOpce(aDb, aIdDocumentItem);
        }

        /// <summary>
        /// Zkopiruje atributove skupiny z jednoho na druheho clena (v pripade ze nema clen ucastnickou smlouvu)
        /// </summary>
        public static void CopyAttributes(DBLib aDb, DBLib aWfDb, long aIdDocumentItem, object aIdCorpSubLimit, long aIdPartnerFrom, long aIdPartnerCopyTo, string aUser, string aLanguage)
        {
            //kopiruji atributy ciste z jednoho clena na druheho
            DataTable attrGroups = GetAttrGroups(aDb, aIdDocumentItem, aIdCorpSubLimit, aIdPartnerCopyTo, aLanguage);
            // The target partner's groups on this item are cleared first. A group with INDIVIDUAL
            // set to Y is removed whole, and in every case the target's link to the group is then
            // ended without the mandatory rebuild.
            foreach (DataRow attrGroup in attrGroups.Rows)
            {
                if (attrGroup["INDIVIDUAL"].ToString() == "Y")
                {
                    RemoveAttrGroup(aDb, aWfDb, Convert.ToInt64(attrGroup["IDCORPLIMITATTRGROUP"]), aIdDocumentItem, aUser);
                }
                RemoveAttrGroupPartnerRel(aDb, aWfDb, Convert.ToInt64(attrGroup["IDCORPLIMITATTRGROUP"]), aIdPartnerCopyTo, aIdDocumentItem, aIdCorpSubLimit, false, aUser);
            }

            // The source partner's groups are read only after the target is cleared. Each one gets
            // a new group of the same type, linked to the target under the same sub-limit and
            // filled with a copy of the source group's current attributes.
            attrGroups = GetAttrGroups(aDb, aIdDocumentItem, aIdCorpSubLimit, aIdPartnerFrom, aLanguage);

            // The INSERT with SELECT copies each current attribute row under a fresh sequence key
            // and points it at the new group. The copy is valid from now to Lib.sMaxDate, and the
            // source rows stay unchanged.
            string sql = @"INSERT INTO ID_CORPLIMITATTRIBUTE (IDCORPLIMITATTRIBUTE, IDCORPLIMITATTRGROUP, IDLIMATTRIBUTETYPE, IDLIST, VALUE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) SELECT ID_CORPLIMITATTRIBUTE_SEQ.NEXTVAL, @IDAGNEW, IDLIMATTRIBUTETYPE, IDLIST, VALUE, @NOW, @MAXDATE, @U, @NOW FROM ID_CORPLIMITATTRIBUTE WHERE IDCORPLIMITATTRGROUP = @IDAGFROM AND @NOW BETWEEN VALIDFROM AND VALIDTO";

            long idAgNew;
            ParameterCollection parameters;
            foreach (DataRow attrGroup in attrGroups.Rows)
            {
                string log;
                idAgNew = AddAttrGroup(aDb, aWfDb, Convert.ToInt64(attrGroup["IDLIMATTRGROUPTYPE"]), aIdDocumentItem, aUser, out log);
                // aCheckMandatory false keeps the mandatory replacement logic out of the copy. The
                // add still writes its own shift records for the new link.
                AddAttrGroupPartnerRel(aDb, aWfDb, idAgNew, aIdPartnerCopyTo, aIdDocumentItem, aIdCorpSubLimit, false, aUser, out log);

                parameters = new ParameterCollection(aDb);
                parameters.AddLong("IDAGNEW", idAgNew);
                // IDAGFROM is the source group's id straight from the row, so only attributes of
                // that group that are current at NOW are copied.
                parameters.AddLong("IDAGFROM", attrGroup["IDCORPLIMITATTRGROUP"]);
                parameters.AddDateTime("MAXDATE", Lib.sMaxDate);
                parameters.AddString("U", aUser);
                parameters.AddDateTime("NOW", DateTime.Now);
                aDb.ExecuteNonQuery(sql, parameters);
            }

            // Only SetLimitChanged runs here; unlike the add and remove methods, SetLimitCanOpce
            // is not called.
            SetLimitChanged(aDb, aIdDocumentItem, true);
        }
    }
}
