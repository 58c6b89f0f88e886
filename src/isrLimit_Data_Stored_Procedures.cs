/*
 * Stores and reads limit data that is kept with validity periods: partner-covenant links,
 * per-partner covenant details and collateral partner values. Each new row is valid from now until
 * Lib.sMaxDate, and a row is closed by setting VALIDTO to one second before now, so every "@NOW
 * BETWEEN VALIDFROM AND VALIDTO" query returns only current rows. When the document's folder is
 * past its first approval procedure, or is not the first folder in its business, the add, remove
 * and save methods also log each change as a shift record. That record has type 1 or SHIFTTYPE_BIG
 * in the first case, and type 2 or 3 in the second, depending on the active step group template.
 * After any change, the limit item is flagged as changed.
 */
using System;
using System.Data;
using System.Linq;
using cz.belletix.db;
using cz.belletix.isor.Frame;
using cz.belletix.isor.Utils;

namespace cz.belletix.ISRCorporateBase
{
	#region Generated Class

/// <summary>
/// Business logic class for isrLimit
/// </summary>	
	public partial class isrLimit : isrDocumentItem
	{
		/// <summary>
		/// Takes a new id from the sequence and inserts the link, valid from now to Lib.sMaxDate.
		/// It then reads the shortcut of the partner's current covenant detail, logs the addition
		/// as a shift record when the folder state calls for it, flags the item as changed and
		/// returns the shortcut. Nothing here opens a transaction.
		/// </summary>
		public static string AddCovenantPartnerRel(DBLib aDb, DBLib aWfDb, long aIdCovenant, long aIdPartner, long aIdDocumentItem, string aUser)
		{
            string sql = "SELECT ID_COVENANTPARTNERREL_SEQ.NEXTVAL FROM DUAL";
            long idCovenantPartnerRel = aDb.GetLongResult(sql, null);

            sql = "INSERT INTO ID_COVENANTPARTNERREL (IDCOVENANTPARTNERREL, IDCORPLIMITCOVENANT, IDPARTNER, IDDOCUMENTITEM, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) VALUES (@ID, @IDCOV, @IDP, @IDDI, @NOW, @MAXDATE, @U, @NOW)";
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("ID", idCovenantPartnerRel);
            pars.AddLong("IDCOV", aIdCovenant);
            pars.AddLong("IDP", aIdPartner);
            pars.AddLong("IDDI", aIdDocumentItem);
            pars.AddDateTime("MAXDATE", Lib.sMaxDate);
            pars.AddString("U", aUser);
            pars.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(sql, pars);

            // NVL replaces a null SHORTCUT in a current detail row with the fixed text.
            sql = @"SELECT NVL(SHORTCUT, 'Neuloženo') 
                    FROM ID_CORPLIMITPARTNERCOVENANT 
                    WHERE IDCORPLIMITCOVENANT = @IDCOV 
                      AND IDPARTNER = @IDP 
                      AND @NOW BETWEEN VALIDFROM AND VALIDTO";

            pars = new ParameterCollection(aDb);
            pars.AddLong("IDCOV", aIdCovenant);
            pars.AddLong("IDP", aIdPartner);
            pars.AddDateTime("NOW", DateTime.Now);
            string shortCut = aDb.GetResult(sql, pars);

            // ZAZNAMENÁNÍ SHIFT RELATIONS PRO ESS (FROM TO)
            bool isEssApproval = false;
            long shiftIdType = 0;
            long idDocument = isrDocument.GetIdDocumentOfItem(aDb, aIdDocumentItem);
            long idFolder = isrFolder.GetIdFolderOfDocument(aDb, idDocument);
            // This is true only when the folder is no longer in its first approval procedure and
            // IsNewLimitInShift reports false for SHIFTTYPE_BIG. A limit that is already logged as
            // new in that shift gets no separate link records.
            bool essCurrentApproval = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder) && !(IsNewLimitInShift(aDb, aIdDocumentItem, SHIFTTYPE_BIG));
            bool essBuggyBusiness = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);
            if (essCurrentApproval || essBuggyBusiness)
            {
                if (essBuggyBusiness)
                {
                    // The shift type is chosen from the active template code. For example, a code
                    // equal to the literal gives 3 and any other code gives 2. The flag is then
                    // cleared if the limit item counts as new in that chosen shift type.
                    isEssApproval = (isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005");
                    if (isEssApproval)
                    {
                        shiftIdType = 3;
                    }
                    else
                    {
                        shiftIdType = 2;
                    }
                    essBuggyBusiness = (essBuggyBusiness && (!IsNewLimitInShift(aDb, aIdDocumentItem, shiftIdType)));
                }

                // The item's existing link shift records are loaded once and filtered in memory
                // for each case. The ids are longs, so the Select filter strings contain only
                // digits.
                DataTable dtShifts = GetLimitCovenantRelShifts(aDb, aIdDocumentItem);
                DataRow[] drShifts;
                if (essCurrentApproval)
                {
                    drShifts = dtShifts.Select("IDPARTNER = " + aIdPartner.ToString() + " AND IDCORPLIMITCOVENANT = " + aIdCovenant.ToString() + " AND IDSHIFTTYPE = 1");
                    // If there is no earlier record for this partner and covenant in shift type 1,
                    // the link is logged as added. If the earlier record says removed, this add
                    // cancels that removal, so the removed record is withdrawn instead of logging
                    // a second entry. The withdrawal uses the link id stored in that earlier
                    // record, not the new id. An earlier "added" record is left as it is.
                    if (drShifts.Length == 0)
                    {
                        SaveShiftRelation(aDb, idDocument, "ID_COVENANTPARTNERREL", idCovenantPartnerRel, SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                    }
                    else
                    if (Convert.ToInt64(drShifts[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_REMOVED)
                    {
                        RemoveShiftRelation(aDb, "ID_COVENANTPARTNERREL", Convert.ToInt64(drShifts[0]["IDCOVENANTPARTNERREL"]), SHIFTTYPE_BIG, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
                    }
                }
                if (essBuggyBusiness)
                {
                    // This follows the same rule as the type 1 branch, but for the shift type
                    // chosen above.
                    drShifts = dtShifts.Select("IDPARTNER = " + aIdPartner.ToString() + " AND IDCORPLIMITCOVENANT = " + aIdCovenant.ToString() + " AND IDSHIFTTYPE = " + shiftIdType.ToString());
                    if (drShifts.Length == 0)
                    {
                        SaveShiftRelation(aDb, idDocument, "ID_COVENANTPARTNERREL", idCovenantPartnerRel, shiftIdType, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                    }
                    else
                    if (Convert.ToInt64(drShifts[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_REMOVED)
                    {
                        RemoveShiftRelation(aDb, "ID_COVENANTPARTNERREL", Convert.ToInt64(drShifts[0]["IDCOVENANTPARTNERREL"]), shiftIdType, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
                    }
                }
            }

            // The item is flagged as changed whether or not any shift record was written.
            SetLimitChanged(aDb, aIdDocumentItem, true);
            return shortCut;
		}

		/// <summary>
		/// Mirrors AddCovenantPartnerRel. It closes the current link for this partner, covenant and
		/// item, then logs the removal. An add followed by a remove in the same shift cancels out
		/// instead of leaving two records.
		/// </summary>
		public static void RemoveCovenantPartnerRel(DBLib aDb, DBLib aWfDb, long aIdCovenant, long aIdPartner, long aIdDocumentItem, string aUser)
		{
            string sql = @"SELECT IDCOVENANTPARTNERREL FROM ID_COVENANTPARTNERREL 
                                    WHERE IDCORPLIMITCOVENANT = @IDCOV 
                                      AND IDPARTNER = @IDP 
                                      AND IDDOCUMENTITEM = @IDDI
                                      AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("IDCOV", aIdCovenant);
            pars.AddLong("IDP", aIdPartner);
            pars.AddLong("IDDI", aIdDocumentItem);
            pars.AddDateTime("NOW", DateTime.Now);
            // The link id must be read before the UPDATE. Once VALIDTO moves into the past, the
            // row no longer matches the "now" filter.
            long idCovenantPartnerRel = aDb.GetLongResult(sql, pars);

            // VALIDTO is set to one second before now, so the closed row drops out of every
            // current-row query at once.
            sql = (@"UPDATE ID_COVENANTPARTNERREL SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
					      WHERE IDCORPLIMITCOVENANT = @IDCOV AND IDPARTNER = @IDP AND IDDOCUMENTITEM = @IDDI
                          AND @NOW BETWEEN VALIDFROM AND VALIDTO");
            pars = new ParameterCollection(aDb);
            pars.AddLong("IDCOV", aIdCovenant);
            pars.AddLong("IDP", aIdPartner);
            pars.AddLong("IDDI", aIdDocumentItem);
            pars.AddString("U", aUser);
            pars.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
            pars.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(sql, pars);

            // ZAZNAMENÁNÍ SHIFT RELATIONS PRO ESS (FROM TO)
            bool isEssApproval = false;
            long shiftIdType = 0;
            long idDocument = isrDocument.GetIdDocumentOfItem(aDb, aIdDocumentItem);
            long idFolder = isrFolder.GetIdFolderOfDocument(aDb, idDocument);
            bool essCurrentApproval = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder) && !(IsNewLimitInShift(aDb, aIdDocumentItem, SHIFTTYPE_BIG));
            bool essBuggyBusiness = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);
            if (essCurrentApproval || essBuggyBusiness)
            {
                if (essBuggyBusiness)
                {
                    isEssApproval = (isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005");
                    if (isEssApproval)
                    {
                        shiftIdType = 3;
                    }
                    else
                    {
                        shiftIdType = 2;
                    }
                    essBuggyBusiness = (essBuggyBusiness && (!IsNewLimitInShift(aDb, aIdDocumentItem, shiftIdType)));
                }

                DataTable dtShifts = GetLimitCovenantRelShifts(aDb, aIdDocumentItem);
                DataRow[] drShifts;
                if (essCurrentApproval)
                {
                    // With no earlier record, the removal is logged against the closed link's id.
                    // If the earlier record says added, that record is withdrawn, which leaves the
                    // shift as if the link had never existed. An earlier "removed" record is kept.
                    drShifts = dtShifts.Select("IDPARTNER = " + aIdPartner.ToString() + " AND IDCORPLIMITCOVENANT = " + aIdCovenant.ToString() + " AND IDSHIFTTYPE = 1");
                    if (drShifts.Length == 0)
                    {
                        SaveShiftRelation(aDb, idDocument, "ID_COVENANTPARTNERREL", idCovenantPartnerRel, SHIFTTYPE_BIG, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
                    }
                    else
                    if (Convert.ToInt64(drShifts[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
                    {
                        RemoveShiftRelation(aDb, "ID_COVENANTPARTNERREL", Convert.ToInt64(drShifts[0]["IDCOVENANTPARTNERREL"]), SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                    }
                }
                if (essBuggyBusiness)
                {
                    // This applies the same rule for the shift type chosen above.
                    drShifts = dtShifts.Select("IDPARTNER = " + aIdPartner.ToString() + " AND IDCORPLIMITCOVENANT = " + aIdCovenant.ToString() + " AND IDSHIFTTYPE = " + shiftIdType.ToString());
                    if (drShifts.Length == 0)
                    {
                        SaveShiftRelation(aDb, idDocument, "ID_COVENANTPARTNERREL", idCovenantPartnerRel, shiftIdType, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
                    }
                    else
                    if (Convert.ToInt64(drShifts[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
                    {
                        RemoveShiftRelation(aDb, "ID_COVENANTPARTNERREL", Convert.ToInt64(drShifts[0]["IDCOVENANTPARTNERREL"]), shiftIdType, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                    }
                }
            }

            SetLimitChanged(aDb, aIdDocumentItem, true);
		}

        /// <summary>
        /// Returns the partner's currently valid detail rows for the covenant. The table is empty
        /// when there are none.
        /// </summary>
        public static System.Data.DataTable GetCovenantPartnerDetail(DBLib aDb, long aIdCovenant, long aIdPartner)
		{
            string sql = @"SELECT * FROM ID_CORPLIMITPARTNERCOVENANT 
                                WHERE IDCORPLIMITCOVENANT = @IDCOV 
                                  AND IDPARTNER = @IDP 
                                  AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("IDCOV", aIdCovenant);
            pars.AddLong("IDP", aIdPartner);
            pars.AddDateTime("NOW", DateTime.Now);

            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sql, pars);

            return dt;
		}

		/// <summary>
		/// Inserts or updates the partner's current covenant detail and builds and returns its
		/// shortcut text. It logs the changed field values as property shifts and flags the limit
		/// as changed. All of this runs in one transaction on aDb, which is committed at the end or
		/// rolled back on any exception.
		/// </summary>
		public static string SaveCovenantPartnerDetail(DBLib aDb, DBLib aWfDb, long aIdCovenant, long aIdPartner, string aName, long aIdOperator, string aValue, long aIdUnit, object aIdCurrency, string aDescription, long aIdCheckFrequency, object aCheckDate, object aCheckFreqDescr, string aUser, string aLanguage)
		{
			aDb.BeginTransaction();
			try
			{
                // The current row is read first. Its presence decides between INSERT and UPDATE,
                // and its values are the originals passed to the property shifts below.
                string sql = @"SELECT * FROM ID_CORPLIMITPARTNERCOVENANT 
                                    WHERE IDCORPLIMITCOVENANT = @IDCOV 
                                      AND IDPARTNER = @IDP 
                                      AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                ParameterCollection pars = new ParameterCollection(aDb);
                pars.AddLong("IDCOV", aIdCovenant);
                pars.AddLong("IDP", aIdPartner);
                pars.AddDateTime("NOW", DateTime.Now);
                
                DataTable dtPartnerCovenant = new DataTable();
                aDb.FillDataTable(dtPartnerCovenant, sql, pars);

                bool isNew = (dtPartnerCovenant.Rows.Count == 0);
                // The shortcut is the operator note, the value, and an optional unit part. Valid
                // numbers are reformatted by Format.NumberToString. For example, the note "<", the
                // value "x" and the unit code "%" give "< x %". The unit code CURRENCY with a
                // currency id appends that currency's code. The code CURRENCY without an id
                // appends the literal "CURRENCY". An empty unit code adds nothing.
                string shortCut = Lib.GetListItemNote(aDb, "C_TC_COVOPERATOR", aIdOperator, aLanguage);
                shortCut += " ";
                shortCut += Format.IsValidNumber(aValue) ? Format.NumberToString(aValue) : aValue;
                string unitCode = Lib.GetListItemNote(aDb, "C_TC_COVUNIT", aIdUnit, aLanguage);
                if (unitCode != string.Empty)
                {
                    if (unitCode == "CURRENCY" && aIdCurrency != null)
                    {
                        shortCut += (" " + NORSATIX.Isor.Common.Lists.Currency.GetCurrencyCode(aDb, Convert.ToInt64(aIdCurrency)));
                    }
                    else
                    {
                        shortCut += (" " + unitCode);
                    }
                }

                long idCorpLimitPartnerCovenant;
                if (! isNew)
                {
                    // An existing row is updated in place, so no new validity version is created
                    // and the row keeps its id.
                    idCorpLimitPartnerCovenant = Convert.ToInt64(dtPartnerCovenant.Rows[0]["IDCORPLIMITPARTNERCOVENANT"]);
                    sql = @"UPDATE ID_CORPLIMITPARTNERCOVENANT SET NAME = @N, IDOPERATOR = @IDO, VALUE = @VAL, 
                                    IDUNIT = @IDU, SHORTCUT = @SHORT, IDCURRENCY = @IDCURR, DESCRIPTION = @DESCR, 
                                    IDCHECKFREQ = @IDCF, CHECKDATE = @CD, CHECKFREQDESCR = @CFDESC, 
                                    LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
                                WHERE IDCORPLIMITCOVENANT = @IDCOV AND IDPARTNER = @IDP 
                                  AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                }
                else
                {
                    sql = "SELECT ID_CORPLIMITPARTNERCOV_SEQ.NEXTVAL FROM DUAL";
                    idCorpLimitPartnerCovenant = aDb.GetLongResult(sql, null);

                    sql = @"INSERT INTO ID_CORPLIMITPARTNERCOVENANT (IDCORPLIMITPARTNERCOVENANT, IDCORPLIMITCOVENANT, IDPARTNER, 
                                 NAME, IDOPERATOR, VALUE, IDUNIT, IDCURRENCY, DESCRIPTION, IDCHECKFREQ, CHECKDATE, 
                                 CHECKFREQDESCR, SHORTCUT, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
                                 VALUES (@IDCPC, @IDCOV, @IDP, @N, @IDO, @VAL, @IDU, @IDCURR, 
                                        @DESCR, @IDCF, @CD,  @CFDESC, @SHORT, @NOW, @MAXDATE, @U, @NOW)";
                }

                // One parameter set serves both statements. Null optional values become SQL NULL
                // by replacing their placeholders in the text, so those parameters are never
                // bound.
                pars = new ParameterCollection(aDb);
                pars.AddLong("IDCOV", aIdCovenant);
                pars.AddLong("IDP", aIdPartner);
                pars.AddString("N", aName);
                pars.AddLong("IDO", aIdOperator);
                pars.AddString("VAL", aValue);
                pars.AddString("SHORT", shortCut);
                pars.AddLong("IDU", aIdUnit);
                if (aIdCurrency != null)
                {
                    pars.AddLong("IDCURR", aIdCurrency);
                }
                else
                {
                    sql = sql.Replace("@IDCURR", "NULL");
                }
                pars.AddString("DESCR", aDescription);
                pars.AddLong("IDCF", aIdCheckFrequency);
                if (aCheckDate != null)
                {
                    pars.AddDateTime("CD", aCheckDate);
                }
                else
                {
                    sql = sql.Replace("@CD", "NULL");
                }
                if (aCheckFreqDescr != null)
                {
                    pars.AddString("CFDESC", aCheckFreqDescr);
                }
                else
                {
                    sql = sql.Replace("@CFDESC", "NULL");
                }
                // @MAXDATE and the new row's id appear only in the INSERT text, so they are bound
                // only for the INSERT.
                if (sql.StartsWith("INSERT"))
                {
                    pars.AddDateTime("MAXDATE", Lib.sMaxDate);
                    pars.AddLong("IDCPC", idCorpLimitPartnerCovenant);
                }
                pars.AddString("U", aUser);
                pars.AddDateTime("NOW", DateTime.Now);
                aDb.ExecuteNonQuery(sql, pars);
                // The covenant's list code is looked up. If no row is returned, Rows[0] throws,
                // and the catch rolls the whole save back.
                sql = @"SELECT CODE FROM RM_LIST WHERE IDLIST = (SELECT IDCOVENANT FROM ID_CORPLIMITCOVENANT WHERE IDCORPLIMITCOVENANT = @IDCOV)";
                pars = new ParameterCollection(aDb);
                pars.AddLong("IDCOV", aIdCovenant);
                DataTable dtCovenant = new DataTable();
                aDb.FillDataTable(dtCovenant, sql, pars);
                if (dtCovenant.Rows[0]["CODE"].ToString() == "C_TC_COV8")
                {
                    // For this list code, the name is copied to every partner detail row of the
                    // covenant, with no validity filter, and to OTHERNAME on the covenant itself.
                    sql = "UPDATE ID_CORPLIMITPARTNERCOVENANT SET NAME = @N, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDCORPLIMITCOVENANT = @IDCOV";
                    pars = new ParameterCollection(aDb);
                    pars.AddLong("IDCOV", aIdCovenant);
                    pars.AddString("N", aName);
                    pars.AddString("U", aUser);
                    pars.AddDateTime("NOW", DateTime.Now);
                    aDb.ExecuteNonQuery(sql, pars);

                    sql = "UPDATE ID_CORPLIMITCOVENANT SET OTHERNAME = @N, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDCORPLIMITCOVENANT = @IDCOV";
                    pars = new ParameterCollection(aDb);
                    pars.AddLong("IDCOV", aIdCovenant);
                    pars.AddString("N", aName);
                    pars.AddString("U", aUser);
                    pars.AddDateTime("NOW", DateTime.Now);
                    aDb.ExecuteNonQuery(sql, pars);
                }

                #region SHIFT RELATIONS

                // The document is found through the covenant rather than through an item. The
                // shift flags are then built as in AddCovenantPartnerRel, using
                // IsNewCovenantInShift.
                sql = "SELECT IDDOCUMENT FROM ID_CORPLIMITCOVENANT WHERE IDCORPLIMITCOVENANT = " + aIdCovenant.ToString();
                long idDocument = aDb.GetLongResult(sql, null);
                long idFolder = isrFolder.GetIdFolderOfDocument(aDb, idDocument);
                bool isEssApproval = false;
                bool essCurrentApproval = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder) && !(IsNewCovenantInShift(aDb, aIdCovenant, SHIFTTYPE_BIG));
                bool essBuggyBusiness = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);
                long shiftIdType = 0;
                if (essBuggyBusiness)
                {
                    isEssApproval = (isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005");
                    if (isEssApproval)
                    {
                        shiftIdType = 3;
                    }
                    else
                    {
                        shiftIdType = 2;
                    }
                    essBuggyBusiness = (essBuggyBusiness && (!IsNewCovenantInShift(aDb, aIdCovenant, shiftIdType)));
                }

                if (essCurrentApproval || essBuggyBusiness)
                {
                    // Loads the property shift records that already exist for this detail row.
                    DataTable dtShiftPartnerCovenant = GetShiftProperty(aDb, "ID_CORPLIMITPARTNERCOVENANT", idCorpLimitPartnerCovenant);
                    if (! isNew)
                    {
                        // originální hodnoty v DB
                        if (essCurrentApproval)
                        {
                            // A NAME record with an empty original value marks a row created
                            // within that shift, as the insert branch below writes. Such a row is
                            // already logged as new, so the flag is cleared and its individual
                            // fields are not tracked.
                            essCurrentApproval = (essCurrentApproval && (dtShiftPartnerCovenant.Select("COLUMNNAME = 'NAME' AND ISNULL(ORIGINALSVALUE, '') = '' AND IDSHIFTTYPE = 1").Length == 0));
                        }
                        if (essBuggyBusiness)
                        {
                            essBuggyBusiness = (essBuggyBusiness && (dtShiftPartnerCovenant.Select("COLUMNNAME = 'NAME' AND ISNULL(ORIGINALSVALUE, '') = '' AND IDSHIFTTYPE = " + shiftIdType.ToString()).Length == 0));
                        }
                        if (essCurrentApproval || essBuggyBusiness)
                        {
                            // Each call receives the old value from the row read before the update
                            // and the new argument value. The letter gives the value kind: S for
                            // text, N for number, D for date.
                            SetPropertyShift(aDb, idDocument, essCurrentApproval, essBuggyBusiness, dtShiftPartnerCovenant, "ID_CORPLIMITPARTNERCOVENANT", "NAME", idCorpLimitPartnerCovenant, shiftIdType, "S", dtPartnerCovenant.Rows[0]["NAME"], aName);
                            SetPropertyShift(aDb, idDocument, essCurrentApproval, essBuggyBusiness, dtShiftPartnerCovenant, "ID_CORPLIMITPARTNERCOVENANT", "IDOPERATOR", idCorpLimitPartnerCovenant, shiftIdType, "N", dtPartnerCovenant.Rows[0]["IDOPERATOR"], aIdOperator);
                            SetPropertyShift(aDb, idDocument, essCurrentApproval, essBuggyBusiness, dtShiftPartnerCovenant, "ID_CORPLIMITPARTNERCOVENANT", "VALUE", idCorpLimitPartnerCovenant, shiftIdType, "S", dtPartnerCovenant.Rows[0]["VALUE"], aValue);
                            SetPropertyShift(aDb, idDocument, essCurrentApproval, essBuggyBusiness, dtShiftPartnerCovenant, "ID_CORPLIMITPARTNERCOVENANT", "IDUNIT", idCorpLimitPartnerCovenant, shiftIdType, "N", dtPartnerCovenant.Rows[0]["IDUNIT"], aIdUnit);
                            SetPropertyShift(aDb, idDocument, essCurrentApproval, essBuggyBusiness, dtShiftPartnerCovenant, "ID_CORPLIMITPARTNERCOVENANT", "IDCURRENCY", idCorpLimitPartnerCovenant, shiftIdType, "N", dtPartnerCovenant.Rows[0]["IDCURRENCY"], aIdCurrency);
                            SetPropertyShift(aDb, idDocument, essCurrentApproval, essBuggyBusiness, dtShiftPartnerCovenant, "ID_CORPLIMITPARTNERCOVENANT", "DESCRIPTION", idCorpLimitPartnerCovenant, shiftIdType, "S", dtPartnerCovenant.Rows[0]["DESCRIPTION"], aDescription);
                            SetPropertyShift(aDb, idDocument, essCurrentApproval, essBuggyBusiness, dtShiftPartnerCovenant, "ID_CORPLIMITPARTNERCOVENANT", "IDCHECKFREQ", idCorpLimitPartnerCovenant, shiftIdType, "N", dtPartnerCovenant.Rows[0]["IDCHECKFREQ"], aIdCheckFrequency);
                            SetPropertyShift(aDb, idDocument, essCurrentApproval, essBuggyBusiness, dtShiftPartnerCovenant, "ID_CORPLIMITPARTNERCOVENANT", "CHECKDATE", idCorpLimitPartnerCovenant, shiftIdType, "D", dtPartnerCovenant.Rows[0]["CHECKDATE"], aCheckDate);
                            SetPropertyShift(aDb, idDocument, essCurrentApproval, essBuggyBusiness, dtShiftPartnerCovenant, "ID_CORPLIMITPARTNERCOVENANT", "CHECKFREQDESCR", idCorpLimitPartnerCovenant, shiftIdType, "S", dtPartnerCovenant.Rows[0]["CHECKFREQDESCR"], aCheckFreqDescr);
                        }
                    }
                    else
                    {
                        // A new row is logged by a single NAME record with an empty original. The
                        // checks above rely on this marker.
                        SetPropertyShift(aDb, idDocument, essCurrentApproval, essBuggyBusiness, dtShiftPartnerCovenant, "ID_CORPLIMITPARTNERCOVENANT", "NAME", idCorpLimitPartnerCovenant, shiftIdType, "S", "", aName);
                    }
                }
                #endregion

                SetLimitChangedByCovenant(aDb, aIdCovenant);

                aDb.CommitTransaction();
                return shortCut;
			}
			catch (Exception e)
			{
				aDb.RollbackTransaction();
				// The exception is rethrown with the same message and the original as inner
				// exception, after the rollback.
				throw new Exception(e.Message, e);
			}
		}

        /// <summary>
        /// Returns the partner values whose collateral and relation rows are both currently valid
        /// for the document.
        /// </summary>
        public static System.Data.DataTable GetDocumentCollateralPartnerValues(DBLib aDb, long aIdDocument)
		{
            string sql = @"SELECT c.IDCORPLIMITCOLLATERAL, r.IDPARTNER, r.VALUE
									FROM ID_CORPLIMITCOLLATERAL c
									JOIN ID_CORPLIMITCOLLPARTNERREL r ON r.IDCORPLIMITCOLLATERAL = c.IDCORPLIMITCOLLATERAL
									 WHERE c.IDDOCUMENT = @IDDOC
									   AND @NOW BETWEEN c.VALIDFROM AND c.VALIDTO
									   AND @NOW BETWEEN r.VALIDFROM AND r.VALIDTO";
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("IDDOC", aIdDocument);
            pars.AddDateTime("NOW", DateTime.Now);

            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sql, pars);

            return dt;

		}

        public static void DeleteDocumentCollateralPartnerValues(DBLib aDb, long aIdDocument)
		{
            // Closes every current partner value of the document's current collateral at one
            // second before now. After this, GetDocumentCollateralPartnerValues returns nothing
            // for the document until new values are saved. The UPDATE does not set the edited-by
            // or edited-at columns.
            string sql = @"UPDATE ID_CORPLIMITCOLLPARTNERREL rr
									  SET rr.VALIDTO = @BEFORSEC
									  WHERE rr.IDCORPLIMITCOLLPARTNERREL IN ( 
										SELECT r.IDCORPLIMITCOLLPARTNERREL
										FROM ID_CORPLIMITCOLLATERAL c
										JOIN ID_CORPLIMITCOLLPARTNERREL r ON r.IDCORPLIMITCOLLATERAL = c.IDCORPLIMITCOLLATERAL
										 WHERE c.IDDOCUMENT = @IDDOC
										   AND @NOW BETWEEN c.VALIDFROM AND c.VALIDTO
										   AND @NOW BETWEEN r.VALIDFROM AND r.VALIDTO
									  )";
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("IDDOC", aIdDocument);
            pars.AddDateTime("NOW", DateTime.Now);
            pars.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
            aDb.ExecuteNonQuery(sql, pars);
		}

        /// <summary>
        /// The save is delegated entirely to the database package procedure. The parameter names
        /// must match that procedure's argument names.
        /// </summary>
        public static void SaveCorpLimitCollPartnerValue(DBLib aDb, long aIdCorpLimitCollateral, long aIdPartner, decimal aValue, string aUser)
		{
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("aIDCorpLimitCollateral", aIdCorpLimitCollateral);
            pars.AddLong("aIDPartner", aIdPartner);
            pars.AddDecimal("aValue", aValue);
            pars.AddString("aUser", aUser);
            aDb.ExecuteProcedure("RM_CorpLimit_pkg.SaveCorpLimitCollPartnerValue", pars);
		}

        /// <summary>
        /// Counts every collateral row of the document with no validity filter and adds one. For
        /// example, three rows give "4" and no rows give "1". Closed rows still count toward the
        /// index.
        /// </summary>
        public static string GetDocumentNewCollateralIndex(DBLib aDb, long aIdDocument)
		{
            string sql = "SELECT COUNT(1) + 1 CNT FROM ID_CORPLIMITCOLLATERAL WHERE IDDOCUMENT = @IDDOC";
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("IDDOC", aIdDocument);
            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sql, pars);

            return dt.Rows[0]["CNT"].ToString();
		}

        public static System.Data.DataTable GetDocumentCollLimitRels(DBLib aDb, long aIdDocument)
		{
            // Returns the current collateral relations of all items that belong to the document.
            string sql = @"SELECT * FROM ID_CORPLIMITCOLLATERALREL 
                            WHERE IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDDOC) 
                              AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("IDDOC", aIdDocument);
            pars.AddDateTime("NOW", DateTime.Now);

            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sql, pars);

            return dt;
		}

        public static System.Data.DataTable GetCollateralDetail(DBLib aDb, long aIdCollateral)
		{
            string sql = "SELECT * FROM ID_CORPLIMITCOLLATERAL WHERE IDCORPLIMITCOLLATERAL = @IDCOLL";
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("IDCOLL", aIdCollateral);

            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sql, pars);
            
            // A null CURRENCYMISMATCH is shown as "N" only in the returned table. The stored value
            // is not changed.
            if (dt.Rows.Count > 0 && dt.Rows[0]["CURRENCYMISMATCH"] == DBNull.Value)
            {
                dt.Rows[0]["CURRENCYMISMATCH"] = "N";
            }

            return dt;
		}

        /// <summary>
        /// Fills the detail fields of the given objects from a single IN query. An empty list runs
        /// no query. Objects with no matching row stay unchanged, and null columns become empty
        /// strings. If an id appears twice in the list, only the first object with it is filled.
        /// </summary>
        public static void GetCollateralDetailByIds(DBLib aDb, System.Collections.Generic.List<ZajisteniSerializableColSheet> aZajisteni)
		{
            string[] arrZajisteni = aZajisteni.Select(x => x.IdCorpLimitCollateral.ToString()).ToArray();

            if (arrZajisteni.Length > 0)
            {
                // The ids come from long values, so the IN list contains only digits and commas.
                string sql = "SELECT IDCORPLIMITCOLLATERAL, DISCOUNT, HRL, IDCOLLATERALTYPE, NAME, VALUE " +
                                    "FROM ID_CORPLIMITCOLLATERAL WHERE IDCORPLIMITCOLLATERAL IN (" + string.Join(",", arrZajisteni) + ")";
                ParameterCollection pars = new ParameterCollection(aDb);

                DataTable dt = new DataTable();
                aDb.FillDataTable(dt, sql, pars);

                foreach (DataRow dr in dt.Rows)
                {
                    ZajisteniSerializableColSheet zajisteni = aZajisteni.FirstOrDefault(x => x.IdCorpLimitCollateral == Convert.ToInt64(dr["IDCORPLIMITCOLLATERAL"]));
                    if (zajisteni != null)
                    {
                        zajisteni.Det_Discount = dr["DISCOUNT"].ToString();
                        zajisteni.Det_Hrl = dr["HRL"].ToString();
                        zajisteni.Det_IdCollateralType = dr["IDCOLLATERALTYPE"].ToString();
                        zajisteni.Det_Name = dr["NAME"].ToString();
                        zajisteni.Det_Value = dr["VALUE"].ToString();
                    }
                }
            }
		}

        public static void UpdateCollateralManualUpdateKZ(DBLib aDb, long aIdCollateral, bool aManualUpdateKZ)
		{
            string sql = @"UPDATE ID_CORPLIMITCOLLATERAL c
							SET c.KZMANUALUPDATE = @MANUAL
							WHERE IDCORPLIMITCOLLATERAL = @IDCOLL";
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("IDCOLL", aIdCollateral);
            // The flag is stored as "Y" or "N".
            pars.AddString("MANUAL", aManualUpdateKZ ? "Y" : "N");
            aDb.ExecuteNonQuery(sql, pars);
		}
    }
	#endregion
}
