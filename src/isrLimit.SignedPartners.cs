/*
 * Keeps the signed-partner links of one document item in step with a supplied partner table, and
 * records each change as a shift relation. These links are the type-2 rows in
 * ID_CORPLIMITPARTNERREL. SaveSignedPartners reads the live links, inserts the missing ones and
 * closes those no longer listed. Depending on the folder's approval state, it then writes or
 * retires ID_SHIFTRELATION rows through the private helpers and through SaveShiftRelation and
 * RemoveShiftRelation. A row is live when the current time falls between VALIDFROM and VALIDTO,
 * and rows are closed by setting VALIDTO one second back rather than by being deleted.
 */
using System;
using System.Data;
using cz.belletix.db;

namespace cz.belletix.ISRCorporateBase
{
	public partial class isrLimit : isrDocumentItem
    {
        /// <summary>
        /// Saves the signed partners.
        /// </summary>
        /// <param name="aDb">A database.</param>
        /// <param name="aWfDb">A wf database.</param>
        /// <param name="aIdDocumentItem">The a identifier document item.</param>
        /// <param name="aSignedPartners">The a signed partners.</param>
        /// <param name="aUser">The a user.</param>
        public static void SaveSignedPartners(DBLib aDb, DBLib aWfDb, long aIdDocumentItem, DataTable aSignedPartners, string aUser)
        {
            // Snapshot of the links as they were before this call. It is never refreshed, so every
            // later test (insert, shift added, shift removed) compares against the prior state.
            // The removal loop still needs its IDCORPLIMITPARTNERREL values after those links are
            // closed below.
            DataTable _signPartnersLimit = isrLimit.GetSignedPartners(aDb, aIdDocumentItem);
            // Every new link gets VALIDTO = Lib.sMaxDate, so it stays live until something closes
            // it; VALIDFROM and CREATEDAT share one timestamp.
            string _sql = @"INSERT INTO ID_CORPLIMITPARTNERREL
								(IDCORPLIMITPARTNERREL, IDCORPLIMITPARTNERRELTYPE, IDPARTNER, IDDOCUMENTITEM, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
								VALUES (ID_CORPLIMITPARTNERREL_SEQ.NEXTVAL, 2, @IDP, @IDDI, @NOW, @MAXDATE, @U, @NOW)";
            // One timestamp for all inserts, so every link written in this pass carries the same
            // VALIDFROM.
            DateTime _now = DateTime.Now;
            ParameterCollection _params;
            string _inClause = string.Empty;

            foreach (DataRow _r in aSignedPartners.Rows)
            {
                // Builds the list for the NOT IN clause below. Each id goes through
                // Convert.ToInt64 and invariant formatting, so only digits and an optional minus
                // sign reach the SQL text; partners 10 and 25 give "10,25". A DBNull IDPARTNER
                // makes Convert.ToInt64 throw.
                _inClause += (_inClause.Length > 0 ? "," : "") + Convert.ToInt64(_r["IDPARTNER"]).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Inserts only partners with no live link yet; existing links are left as they are
                // and keep their VALIDFROM.
                if (_signPartnersLimit.Select("IDPARTNER IN (" + _r["IDPARTNER"].ToString() + ")").Length == 0)
                {
                    _params = new ParameterCollection(aDb);
                    _params.AddLong("IDP", _r["IDPARTNER"]);
                    _params.AddLong("IDDI", aIdDocumentItem);
                    _params.AddDateTime("MAXDATE", Lib.sMaxDate);
                    _params.AddString("U", aUser);
                    _params.AddDateTime("NOW", _now);
                    aDb.ExecuteNonQuery(_sql, _params);
                }
            }
            // Closes every live signed link of the item whose partner is missing from the incoming
            // table; with "10,25", links for any other partner are closed. An empty table leaves
            // the list empty and picks the second statement, which closes all live signed links of
            // the item instead of producing "NOT IN ()".
            _sql = _inClause.Length > 0
                 ? @"UPDATE ID_CORPLIMITPARTNERREL SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
							   WHERE IDPARTNER NOT IN (" + _inClause + ") AND IDDOCUMENTITEM = @IDDI AND IDCORPLIMITPARTNERRELTYPE = 2 AND @NOW BETWEEN VALIDFROM AND VALIDTO"
                 : @"UPDATE ID_CORPLIMITPARTNERREL SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
							   WHERE IDDOCUMENTITEM = @IDDI AND IDCORPLIMITPARTNERRELTYPE = 2 AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            _params = new ParameterCollection(aDb);
            _params.AddLong("IDDI", aIdDocumentItem);
            _params.AddString("U", aUser);
            // A VALIDTO one second before now makes the closed link fail the "@NOW BETWEEN
            // VALIDFROM AND VALIDTO" test in reads made right after.
            _params.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
            _params.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(_sql, _params);

            // Shift
            bool isRFS = false;
            long _shiftType = 0;
            // Document and folder decide whether shifts are tracked, and the document id is stored
            // on every shift row written below.
            long _idDoc = isrDocument.GetIdDocumentOfItem(aDb, aIdDocumentItem);
            long _idFolder = isrFolder.GetIdFolderOfDocument(aDb, _idDoc);
            // SHIFTTYPE_BIG entries are written only when IsFirstApprovalProcedure returns false
            // and IsNewLimitInShift does not report the limit as new in that shift; for a new
            // limit, no per-partner entries are written.
            bool _approvalProcedure = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, _idFolder) && !isrLimit.IsNewLimitInShift(aDb, aIdDocumentItem, SHIFTTYPE_BIG);
            // Note the negation: the flag is true when IsFolderFirstInBusiness returns false.
            bool _firstInBusiness = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, _idFolder);
            if (_approvalProcedure || _firstInBusiness)
            {
                if (_firstInBusiness)
                {
                    // Template code "SGTE/005" selects SHIFTTYPE_RISC, and any other result
                    // selects SHIFTTYPE_ACC. aWfDb is used only by this call.
                    isRFS = isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, _idFolder) == "SGTE/005";
                    if(isRFS) { _shiftType = SHIFTTYPE_RISC; } else { _shiftType = SHIFTTYPE_ACC;  }
                    // The flag is cleared when the limit is new in the chosen shift, so that shift
                    // then gets no per-partner entries while the BIG branch may still run.
                    _firstInBusiness = _firstInBusiness && !isrLimit.IsNewLimitInShift(aDb, aIdDocumentItem, _shiftType);
                }

                // Live shift rows over the item's signed links, read once; like the snapshot
                // above, it is not refreshed while rows are written below.
                DataTable _shiftsSignedPartnersLimit = GetLimitSignedPartnerShifts(aDb, aIdDocumentItem);
                // Add signed limit
                foreach (DataRow _rLS in aSignedPartners.Rows)
                {
                    // Only partners with no link before this call count as added.
                    if (_signPartnersLimit.Select("IDPARTNER = " + _rLS["IDPARTNER"].ToString()).Length == 0)
                    {
                        if (_approvalProcedure)
                        {
                            // With no shift row of type 1 for the partner, the addition is
                            // recorded as SHIFTRELTYPE_ADDED. If such a row exists and is not
                            // ADDED, the two cancel out, and the partner's live shift rows of that
                            // type are retired instead. Only the first matching row is inspected,
                            // and the recorded user is the current identity's ShortName, not
                            // aUser.
                            if (_shiftsSignedPartnersLimit.Select("IDPARTNER = " + _rLS["IDPARTNER"].ToString() + " AND IDSHIFTTYPE = 1").Length == 0)
                            {
                                SaveShiftAddSignedPartner(aDb, _idDoc, aIdDocumentItem, Convert.ToInt64(_rLS["IDPARTNER"]), SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, cz.belletix.isor.Frame.UserIdentity.Current.ShortName);
                            }
                            else if (Convert.ToInt64(_shiftsSignedPartnersLimit.Select("IDPARTNER = " + _rLS["IDPARTNER"].ToString() + " AND IDSHIFTTYPE = 1")[0]["IDSHIFTRELTYPE"]) != SHIFTRELTYPE_ADDED)
                            {
                                RemoveShiftAddSignedPartner(aDb, aIdDocumentItem, Convert.ToInt64(_rLS["IDPARTNER"]), SHIFTTYPE_BIG, cz.belletix.isor.Frame.UserIdentity.Current.ShortName);
                            }
                        }
                        if (_firstInBusiness)
                        {
                            // Same decision as the type-1 branch, made against the shift type
                            // chosen from the template; one partner can get entries in both
                            // shifts.
                            if (_shiftsSignedPartnersLimit.Select("IDPARTNER = " + _rLS["IDPARTNER"].ToString() + " AND IDSHIFTTYPE = " + _shiftType).Length == 0)
                            {
                                SaveShiftAddSignedPartner(aDb, _idDoc, aIdDocumentItem, Convert.ToInt64(_rLS["IDPARTNER"]), _shiftType, SHIFTRELTYPE_ADDED, cz.belletix.isor.Frame.UserIdentity.Current.ShortName);
                            }
                            else if (Convert.ToInt64(_shiftsSignedPartnersLimit.Select("IDPARTNER = " + _rLS["IDPARTNER"].ToString() + " AND IDSHIFTTYPE = " + _shiftType)[0]["IDSHIFTRELTYPE"]) != SHIFTRELTYPE_ADDED)
                            {
                                RemoveShiftAddSignedPartner(aDb, aIdDocumentItem, Convert.ToInt64(_rLS["IDPARTNER"]), _shiftType, cz.belletix.isor.Frame.UserIdentity.Current.ShortName);
                            }
                        }
                    }
                }
                // Remove signed limit
                foreach (DataRow _rLS in _signPartnersLimit.Rows)
                {
                    // Only previously linked partners that are absent from the incoming table
                    // count as removed. Their link was closed above, but its id still identifies
                    // it in the shift row.
                    if (aSignedPartners.Select("IDPARTNER = " + _rLS["IDPARTNER"].ToString()).Length == 0)
                    {
                        if (_approvalProcedure)
                        {
                            // With no shift row of type 1, the removal is recorded against the
                            // closed link's id. If the existing row is ADDED, RemoveShiftRelation
                            // undoes that addition instead, so an add and a remove within the same
                            // shift leave no entry. Any other existing type leaves the rows
                            // unchanged.
                            if (_shiftsSignedPartnersLimit.Select("IDPARTNER = " + _rLS["IDPARTNER"].ToString() + " AND IDSHIFTTYPE = 1").Length == 0)
                            {
                                SaveShiftRelation(aDb, _idDoc, "ID_CORPLIMITPARTNERREL", Convert.ToInt64(_rLS["IDCORPLIMITPARTNERREL"]), SHIFTTYPE_BIG, SHIFTRELTYPE_REMOVED, cz.belletix.isor.Frame.UserIdentity.Current.ShortName);
                            }
                            else if (Convert.ToInt64(_shiftsSignedPartnersLimit.Select("IDPARTNER = " + _rLS["IDPARTNER"].ToString() + " AND IDSHIFTTYPE = 1")[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
                            {
                                RemoveShiftRelation(aDb, "ID_CORPLIMITPARTNERREL", Convert.ToInt64(_rLS["IDCORPLIMITPARTNERREL"]), SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, cz.belletix.isor.Frame.UserIdentity.Current.ShortName);
                            }
                        }
                        if (_firstInBusiness)
                        {
                            // Same decision, made for the shift type chosen from the template.
                            if (_shiftsSignedPartnersLimit.Select("IDPARTNER = " + _rLS["IDPARTNER"].ToString() + " AND IDSHIFTTYPE = " + _shiftType).Length == 0)
                            {
                                SaveShiftRelation(aDb, _idDoc, "ID_CORPLIMITPARTNERREL", Convert.ToInt64(_rLS["IDCORPLIMITPARTNERREL"]), _shiftType, SHIFTRELTYPE_REMOVED, cz.belletix.isor.Frame.UserIdentity.Current.ShortName);
                            }
                            else if (Convert.ToInt64(_shiftsSignedPartnersLimit.Select("IDPARTNER = " + _rLS["IDPARTNER"].ToString() + " AND IDSHIFTTYPE = " + _shiftType)[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
                            {
                                RemoveShiftRelation(aDb, "ID_CORPLIMITPARTNERREL", Convert.ToInt64(_rLS["IDCORPLIMITPARTNERREL"]), _shiftType, SHIFTRELTYPE_ADDED, cz.belletix.isor.Frame.UserIdentity.Current.ShortName);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Saves the shift add signed partner.
        /// </summary>
        /// <param name="aDb">A database.</param>
        /// <param name="aIdDocument">The a identifier document.</param>
        /// <param name="aIdDocumentItem">The a identifier document item.</param>
        /// <param name="aIdPartner">The a identifier partner.</param>
        /// <param name="aIdShiftType">Type of the a identifier shift.</param>
        /// <param name="aIdShiftRelType">Type of the a identifier shift relative.</param>
        /// <param name="aUser">The a user.</param>
        private static void SaveShiftAddSignedPartner(DBLib aDb, long aIdDocument, long aIdDocumentItem, long aIdPartner, long aIdShiftType, long aIdShiftRelType, string aUser)
        {
            ParameterCollection _params = new ParameterCollection(aDb);
            // Points the shift row at the partner's live SIGN link for the item, which
            // SaveSignedPartners has already inserted before calling here. The scalar subquery
            // fails if more than one live SIGN link matches and yields a null ID0 if none does.
            string _sql = @"INSERT INTO ID_SHIFTRELATION
								(IDSHIFTRELATION, IDDOCUMENT, TABLENAME, ID0, IDSHIFTTYPE, IDSHIFTRELTYPE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
								VALUES (ID_SHIFTRELATION_SEQ.NEXTVAL, @IDDOC, 'ID_CORPLIMITPARTNERREL',
										(SELECT CLPR.IDCORPLIMITPARTNERREL 
										 FROM ID_CORPLIMITPARTNERREL CLPR
										 JOIN ID_CORPLIMITPARTNERRELTYPE CLPRT ON CLPRT.IDCORPLIMITPARTNERRELTYPE = CLPR.IDCORPLIMITPARTNERRELTYPE AND CLPRT.CODE = 'SIGN'
										 WHERE CLPR.IDDOCUMENTITEM = @IDDI AND CLPR.IDPARTNER = @IDP AND @NOW BETWEEN CLPR.VALIDFROM AND CLPR.VALIDTO
										),
										@IDSHIFTTYPE, @IDSHIFTRELTYPE, @NOW, @MAXDATE, @U, @NOW)";
            _params.AddLong("IDDOC", aIdDocument);
            _params.AddLong("IDDI", aIdDocumentItem);
            _params.AddLong("IDP", aIdPartner);
            _params.AddLong("IDSHIFTTYPE", aIdShiftType);
            _params.AddLong("IDSHIFTRELTYPE", aIdShiftRelType);
            _params.AddDateTime("MAXDATE", Lib.sMaxDate);
            _params.AddString("U", aUser);
            _params.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(_sql, _params);
        }
        /// <summary>
        /// Removes the shift add signed partner.
        /// </summary>
        /// <param name="aDb">A database.</param>
        /// <param name="aIdDocumentItem">The a identifier document item.</param>
        /// <param name="aIdPartner">The a identifier partner.</param>
        /// <param name="aIdShiftType">Type of the a identifier shift.</param>
        /// <param name="aUser">The a user.</param>
        private static void RemoveShiftAddSignedPartner(DBLib aDb, long aIdDocumentItem, long aIdPartner, long aIdShiftType, string aUser)
        {
            ParameterCollection _params = new ParameterCollection(aDb);
            // This retires the partner's live shift records of the given shift type that point at
            // any of its SIGN links for the item. The one-second-back VALIDTO hides them from later reads
            // at the same moment.
            string _sql = @"UPDATE ID_SHIFTRELATION SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
								WHERE TABLENAME = 'ID_CORPLIMITPARTNERREL'
								AND ID0 IN (SELECT CLPR.IDCORPLIMITPARTNERREL 
										 FROM ID_CORPLIMITPARTNERREL CLPR
										 JOIN ID_CORPLIMITPARTNERRELTYPE CLPRT ON CLPRT.IDCORPLIMITPARTNERRELTYPE = CLPR.IDCORPLIMITPARTNERRELTYPE AND CLPRT.CODE = 'SIGN'
										 WHERE CLPR.IDDOCUMENTITEM = @IDDI AND CLPR.IDPARTNER = @IDP
										)
								AND IDSHIFTTYPE = @IDSHIFTTYPE AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            _params.AddLong("IDDI", aIdDocumentItem);
            _params.AddLong("IDP", aIdPartner);
            _params.AddLong("IDSHIFTTYPE", aIdShiftType);
            _params.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
            _params.AddString("U", aUser);
            _params.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(_sql, _params);
        }

        /// <summary>
        /// Gets the limit signed partner shifts.
        /// </summary>
        /// <param name="aDb">A database.</param>
        /// <param name="aIdDocumentItem">The a identifier document item.</param>
        /// <returns></returns>
        private static DataTable GetLimitSignedPartnerShifts(DBLib aDb, long aIdDocumentItem)
        {
            ParameterCollection _params = new ParameterCollection(aDb);
            // Keeps only live shift rows, but does not test the link's own validity, so rows over
            // links closed in this call still appear. PARTNER is NAME for partner types 1 and 3;
            // type 4 applies the same choice to IDPARTNERTYPE2; every other type gets SURNAME and
            // FIRSTNAME1 joined by a space.
            string _sql = @"SELECT C.IDCORPLIMITPARTNERREL, C.IDPARTNER, R.IDSHIFTTYPE, R.IDSHIFTRELTYPE, DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNER FROM ID_SHIFTRELATION R JOIN ID_CORPLIMITPARTNERREL C ON (C.IDCORPLIMITPARTNERREL = R.ID0) JOIN RM_PARTNER P ON (P.IDPARTNER = C.IDPARTNER) WHERE R.TABLENAME = 'ID_CORPLIMITPARTNERREL' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO AND C.IDDOCUMENTITEM = @IDDI AND C.IDCORPLIMITPARTNERRELTYPE = 2";
            _params.AddLong("IDDI", aIdDocumentItem);
            _params.AddDateTime("NOW", DateTime.Now);
            DataTable _resultTable = new DataTable();
            aDb.FillDataTable(_resultTable, _sql, _params);
            return _resultTable;
        }

        /// <summary>
        /// Gets the signed partners.
        /// </summary>
        /// <param name="aDb">A database.</param>
        /// <param name="aIdDocumentItem">The a identifier document item.</param>
        /// <returns></returns>
        public static DataTable GetSignedPartners(DBLib aDb, long aIdDocumentItem)
        {
            // Returns all columns of the live type-2 links, plus the partner code as IDSD and a
            // name and identification number chosen by partner type, ordered by name.
            // REGISTR_SMLUV prefers the link's own REG_SMLUV and falls back to the live partner
            // detail, so it is null when neither has a value.
            string _sql = @"SELECT R.*, P.CODE IDSD, 
									DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNERNAME, 
									DECODE(P.IDPARTNERTYPE, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, 4, DECODE(P.IDPARTNERTYPE2, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, P.IDENTIFICATIONNUMBER), P.IDENTIFICATIONNUMBER) PARTNERIDENT, 
									NVL(R.REG_SMLUV, PD.REGISTR_SMLUV) REGISTR_SMLUV
								  FROM ID_CORPLIMITPARTNERREL R 
								  JOIN RM_PARTNER P ON (P.IDPARTNER = R.IDPARTNER) 
								  LEFT JOIN RM_PARTNERDETAIL PD ON (PD.IDPARTNER = R.IDPARTNER AND @NOW BETWEEN PD.VALIDFROM AND PD.VALIDTO) 
								  WHERE R.IDDOCUMENTITEM = @IDDI AND R.IDCORPLIMITPARTNERRELTYPE = 2 AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO ORDER BY PARTNERNAME";
            ParameterCollection _params = new ParameterCollection(aDb);
            _params.AddLong("IDDI", aIdDocumentItem);
            _params.AddDateTime("NOW", DateTime.Now);
            DataTable _resultTable = new DataTable();
            aDb.FillDataTable(_resultTable, _sql, _params);
            return _resultTable;
        }
        /// <summary>
        /// Sets the reg smluv for limit partners and signed partners.
        /// </summary>
        /// <param name="aDb">A database.</param>
        /// <param name="aIdDocumentItem">The a identifier document item.</param>
        public static void SetRegSmluvForLimitPartnersAndSignedPartners(DBLib aDb, long aIdDocumentItem)
        {
            // All updates commit together or not at all; any failure reaches the catch, which
            // rolls everything back.
            aDb.BeginTransaction();
            try
            {
                // Limit partners
                string _sql = @"SELECT REL.IDCORPLIMITPARTNERREL, REL.IDPARTNER
									  FROM ID_CORPLIMITPARTNERREL REL 
									  WHERE REL.IDDOCUMENTITEM = @IDDI AND REL.IDCORPLIMITPARTNERRELTYPE IN (1, 2) AND REL.IDCORPSUBLIMIT IS NULL 
										AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO";
                ParameterCollection _params = new ParameterCollection(aDb);
                _params.AddLong("IDDI", aIdDocumentItem);
                _params.AddDateTime("NOW", DateTime.Now);
                DataTable _ownerList = new DataTable();
                // Loads live links of types 1 and 2 that have no IDCORPSUBLIMIT; only these get
                // updated.
                aDb.FillDataTable(_ownerList, _sql, _params);

                foreach (DataRow _r in _ownerList.Rows)
                {
                    // Sets REG_SMLUV from the partner's live detail REGISTR_SMLUV, or to 'N' when
                    // no live detail row exists. If no RM_PARTNER row matches, the subquery
                    // returns nothing and REG_SMLUV becomes null. More than one live detail row
                    // makes the subquery fail and rolls back the whole transaction.
                    _sql = @"UPDATE ID_CORPLIMITPARTNERREL R 
										 SET R.REG_SMLUV = (SELECT NVL(PD.REGISTR_SMLUV , 'N')
															FROM RM_PARTNER P 
															LEFT JOIN RM_PARTNERDETAIL PD ON (PD.IDPARTNER = P.IDPARTNER AND @NOW BETWEEN PD.VALIDFROM AND PD.VALIDTO)
															WHERE P.IDPARTNER = @IDP) 
										 WHERE R.IDCORPLIMITPARTNERREL = @ICLPR";
                    _params = new ParameterCollection(aDb);
                    _params.AddLong("IDP", _r["IDPARTNER"]);
                    _params.AddLong("ICLPR", _r["IDCORPLIMITPARTNERREL"]);
                    _params.AddDateTime("NOW", DateTime.Now);
                    aDb.ExecuteNonQuery(_sql, _params);
                }

                aDb.CommitTransaction();
            }
            catch (Exception ex)
            {
                // Logs the error and rolls back, then throws a new Exception with the same message
                // and the original as its inner exception, so callers see only the base type.
                log.Error(ex);
                aDb.RollbackTransaction();
                throw new Exception(ex.Message, ex);
            }
        }

	}
}
