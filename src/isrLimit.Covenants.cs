/*
 * Static data-access helpers for covenants attached to a document and to its limit items, each run
 * as parameterised SQL through the passed DBLib. Rows are versioned by VALIDFROM/VALIDTO: adding
 * inserts an open-ended row, removing sets VALIDTO one second before now, and most reads keep only
 * rows whose interval contains the current time. Add and remove also write or cancel shift
 * relations whose types depend on the folder's approval state. The two GetLimitCovenantsShifts
 * methods read those relations and ID_SHIFTPROPERTY back; one applies them and restores original
 * values, the other returns them raw.
 */
using cz.belletix.db;
using cz.belletix.isor.Frame;
using System;
using System.Data;

namespace cz.belletix.ISRCorporateBase
{
    public partial class isrLimit : isrDocumentItem
    {
        #region static methods

        /// <summary>
        /// Returns the list rows linked to the covenant through RM_COVOPERATOR; a covenant with no
        /// links gives a table with no rows. The NAME alias keeps the column name the same
        /// whichever language column is chosen, so callers always read "NAME".
        /// </summary>
        public static DataTable GetCovenantOperators(DBLib aDb, long aIdCovenant, string aLanguage)
        {
            // Only one of two fixed column names is concatenated, so the language value never
            // enters the SQL text; the match is exact and case-sensitive, so "cz" or null selects
            // NAMEENG.
            string sql = @"SELECT L.IDLIST, L.CODE, L." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" NAME, L.NOTE, L.IDLIST1 
								  FROM RM_LIST L 
								  JOIN RM_COVOPERATOR co ON co.IDOPERATOR = L.IDLIST 
								  WHERE co.IDCOVENANT = @IDCOV";

            ParameterCollection parameters = new ParameterCollection(aDb);
            parameters.AddLong("IDCOV", aIdCovenant);

            DataTable output = new DataTable();
            aDb.FillDataTable(output, sql, parameters);

            return output;
        }

        /// <summary>
        /// Inserts a new covenant row for the document and returns its new id; the row is valid
        /// from now to Lib.sMaxDate, so it stays current until RemoveCovenant closes it. Afterwards
        /// it records shift relations from the folder's state: type 1 when schvaluje is true, and
        /// type 2 or 3 when zakladaPartner is true, so one call can write zero, one or two
        /// relations.
        /// </summary>
        public static long AddCovenant(DBLib aDb, DBLib aWfDb, long aIdDocument, long aIdCovenant, string aUser)
        {
            // generování nového ID záznamu
            string sql = "SELECT ID_CORPLIMITCOVENANT_SEQ.NEXTVAL FROM DUAL";
            long id = aDb.GetLongResult(sql, null);

            // The code is read before the insert, so the new row is not yet counted; see
            // GetNextCovenantCode for the format.
            string code = GetNextCovenantCode(aDb, aIdDocument);
            sql = @"INSERT INTO ID_CORPLIMITCOVENANT (IDCORPLIMITCOVENANT, IDDOCUMENT, IDCOVENANT, CODE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) VALUES (@ID, @IDDOC, @IDCOV, @C, @NOW, @MAXDATE, @U, @NOW)";
            ParameterCollection parameters = new ParameterCollection(aDb);
            parameters.AddLong("ID", id);
            parameters.AddLong("IDDOC", aIdDocument);
            parameters.AddLong("IDCOV", aIdCovenant);
            parameters.AddDateTime("MAXDATE", Lib.sMaxDate);
            parameters.AddString("C", code);
            parameters.AddString("U", aUser);
            // One NOW parameter fills both VALIDFROM and CREATEDAT, so the two columns carry the
            // same instant.
            parameters.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(sql, parameters);

            // The document's folder decides which shift relations are written below;
            // RemoveCovenant repeats the same lookups so it looks for the same shift types.
            long idFolder = isrFolder.GetIdFolderOfDocument(aDb, aIdDocument);
            bool schvaluje = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder);
            bool zakladaPartner = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);

            // zaznamenat informace pro workflow
            if (schvaluje)
            {
                SaveShiftRelation(aDb, aIdDocument, "ID_CORPLIMITCOVENANT", id, 1L, SHIFTRELTYPE_ADDED,
                    aUser);
            }

            if (zakladaPartner)
            {
                // Shift type 3 is used only when the active step group template code equals
                // exactly "SGTE/005"; any other code gives type 2. RemoveCovenant chooses the type
                // the same way, which lets it find the relation written here.
                bool nebankovniDatovaSchranka = isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005";
                SaveShiftRelation(aDb, aIdDocument, "ID_CORPLIMITCOVENANT", id, nebankovniDatovaSchranka ? 3L : 2L, SHIFTRELTYPE_ADDED, aUser);
            }

            return id;
        }

        /// <summary>
        /// With no rows, or an empty top code, it returns the document id followed by "0001", e.g.
        /// document 123 gives "1230001"; otherwise it parses the top code and adds one, so
        /// "1230007" becomes "1230008". The query has no validity filter, so rows closed by
        /// RemoveCovenant still count and closing the newest covenant does not free its code.
        /// </summary>
        private static string GetNextCovenantCode(DBLib aDb, long aIdDocument)
        {
            // ID dokumentu + 4 číslice inkrementačního čísla 
            ParameterCollection parameters = new ParameterCollection(aDb);
            string sql = "SELECT CODE FROM ID_CORPLIMITCOVENANT WHERE IDDOCUMENT = @ID ORDER BY CODE DESC";
            parameters.AddLong("ID", aIdDocument);

            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sql, parameters);
            if ((dt.Rows.Count == 0) || (dt.Rows[0]["CODE"].ToString() == string.Empty))
            {
                return aIdDocument.ToString() + "0001";
            }
            else
            {
                // Convert.ToInt64 throws if the stored top code is not a number.
                return Convert.ToString(Convert.ToInt64(dt.Rows[0]["CODE"]) + 1);
            }
        }

        /// <summary>
        /// True when list group 1040 of RM_LIST_MAP has at least one row whose old id is the given
        /// covenant type; TransformOldCovenant reads the same mapping.
        /// </summary>
        public static bool CanCovenantTransform(DBLib aDb, long aIdCovenant)
        {
            // existuje mapování mezi řídičníky
            string sql = @"SELECT COUNT(1) 
								  FROM RM_LIST_MAP 
								  WHERE IDLISTGROUP = 1040 AND IDLISTOLD = @IDCOV";

            ParameterCollection parameters = new ParameterCollection(aDb);
            parameters.AddLong("IDCOV", aIdCovenant);
            return aDb.GetLongResult(sql, parameters) > 0;
        }

        /// <summary>
        /// Switches a current document covenant to the type mapped from aIdCovOld and copies the
        /// new type's RM_LIST NOTE into that partner's current covenant description. Both updates
        /// share one transaction on aDb; on any error it rolls back and throws a new Exception with
        /// the same message and the original as inner exception.
        /// </summary>
        public static void TransformOldCovenant(DBLib aDb, DBLib aWfDb, long aIdCovenant, long aIdCovOld, long aIdDocument, string aUser, long aIdPartner)
        {

            // najít mapování mezi řídičníky
            string sql = @"SELECT IDLISTNEW
								  FROM RM_LIST_MAP
								  WHERE IDLISTGROUP = 1040 AND IDLISTOLD = @IDCOV";

            ParameterCollection parameters = new ParameterCollection(aDb);
            parameters.AddLong("IDCOV", aIdCovOld);

            long idCovNew = aDb.GetLongResult(sql, parameters);
            // Nothing is changed unless the lookup returns a value greater than long.MinValue; in
            // that case the method simply returns.
            if (idCovNew > long.MinValue)
            {
                aDb.BeginTransaction();
                try
                {
                    // Only the version whose interval contains now is updated, so closed history
                    // rows keep their old covenant type.
                    sql = @"UPDATE ID_CORPLIMITCOVENANT SET IDCOVENANT = @IDCOVNEW, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
									  WHERE IDCORPLIMITCOVENANT = @IDCOV AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                    parameters = new ParameterCollection(aDb);
                    parameters.AddLong("IDCOVNEW", idCovNew);
                    parameters.AddLong("IDCOV", aIdCovenant);
                    parameters.AddString("U", aUser);
                    parameters.AddDateTime("NOW", DateTime.Now);
                    aDb.ExecuteNonQuery(sql, parameters);

                    // přenést i popis u partnera
                    sql = @"SELECT COUNT(1) 
								   FROM ID_CORPLIMITPARTNERCOVENANT 
								   WHERE IDCORPLIMITCOVENANT = @IDCOV AND IDPARTNER = @IDP AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                    parameters = new ParameterCollection(aDb);
                    parameters.AddLong("IDCOV", aIdCovenant);
                    parameters.AddLong("IDP", aIdPartner);
                    parameters.AddDateTime("NOW", DateTime.Now);

                    long count = aDb.GetLongResult(sql, parameters);
                    // The description is copied only when exactly one current partner row exists;
                    // with none or several, only the covenant type changes.
                    if (count == 1)
                    {
                        // updatujem
                        sql = @"UPDATE ID_CORPLIMITPARTNERCOVENANT SET DESCRIPTION = (SELECT NOTE FROM RM_LIST WHERE IDLIST = @IDCOVNEW), 
										LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
									   WHERE IDCORPLIMITCOVENANT = @IDCOV AND IDPARTNER = @IDP AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                        parameters = new ParameterCollection(aDb);
                        parameters.AddLong("IDCOVNEW", idCovNew);
                        parameters.AddLong("IDCOV", aIdCovenant);
                        parameters.AddLong("IDP", aIdPartner);
                        parameters.AddString("U", aUser);
                        parameters.AddDateTime("NOW", DateTime.Now);
                        aDb.ExecuteNonQuery(sql, parameters);
                    }
                    aDb.CommitTransaction();
                }
                catch (Exception e)
                {
                    aDb.RollbackTransaction();
                    throw new Exception(e.Message, e);
                }
            }

            // nehazet shift relaci
        }


        /// <summary>
        /// Closes the covenant's current version, then balances the shift relations written by
        /// AddCovenant for the same shift types. For each applicable type: with no relation of that
        /// type it saves a REMOVED one; when the first relation found is ADDED it removes it, so a
        /// covenant added and removed within the same shift leaves no relation; any other existing
        /// relation is left as is.
        /// </summary>
        public static void RemoveCovenant(DBLib aDb, DBLib aWfDb, long aIdCovenant, long aIdDocument, string aUser)
        {
            // VALIDTO becomes one second before now, e.g. removing at 10:00:00 sets 09:59:59, so
            // the row no longer matches the "@NOW BETWEEN VALIDFROM AND VALIDTO" filters of the
            // reads in this class.
            string sql = @"UPDATE ID_CORPLIMITCOVENANT SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
								  WHERE IDCORPLIMITCOVENANT = @IDCOV AND @NOW BETWEEN VALIDFROM AND VALIDTO";

            ParameterCollection parameters = new ParameterCollection(aDb);
            parameters.AddLong("IDCOV", aIdCovenant);
            parameters.AddString("U", aUser);
            parameters.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
            parameters.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(sql, parameters);

            long idFolder = isrFolder.GetIdFolderOfDocument(aDb, aIdDocument);
            bool schvaluje = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder);
            bool zakladaPartner = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);

            if (schvaluje || zakladaPartner)
            {
                // hledat vazbu
                DataTable shfiftRelations = GetShiftRelations(aDb, "ID_CORPLIMITCOVENANT", aIdCovenant);
                DataRow[] shftRelRows;
                // pokud byla pridana, odstranit
                // pokud neexistuje, vlozit 
                if (schvaluje)
                {
                    // Only the first matching row is inspected; its IDSHIFTRELTYPE decides between
                    // cancelling and doing nothing.
                    shftRelRows = shfiftRelations.Select("IDSHIFTTYPE = 1");
                    if (shftRelRows.Length == 0)
                    {
                        SaveShiftRelation(aDb, aIdDocument, "ID_CORPLIMITCOVENANT", aIdCovenant, 1L,
                                          SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
                    }
                    else if (Convert.ToInt64(shftRelRows[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
                    {
                        RemoveShiftRelation(aDb, "ID_CORPLIMITCOVENANT", aIdCovenant, 1L, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                    }
                }

                if (zakladaPartner)
                {
                    long idShiftType = 0;
                    if (isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005")
                    {
                        idShiftType = 3L;
                    }
                    else
                    {
                        idShiftType = 2L;
                    }

                    // idShiftType is numeric, so the filter text becomes e.g. "IDSHIFTTYPE = 2".
                    shftRelRows = shfiftRelations.Select("IDSHIFTTYPE = " + idShiftType);
                    if (shftRelRows.Length == 0)
                    {
                        SaveShiftRelation(aDb, aIdDocument, "ID_CORPLIMITCOVENANT", aIdCovenant, idShiftType,
                                          SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
                    }
                    else if (Convert.ToInt64(shftRelRows[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
                    {
                        RemoveShiftRelation(aDb, "ID_CORPLIMITCOVENANT", aIdCovenant, idShiftType,
                                            SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                    }
                }
            }

            // nastavit příznak zmen
            SetLimitChangedByCovenant(aDb, aIdCovenant);
        }

        /// <summary>
        /// Builds a new isrLimit for the item on each call and returns its Partners table.
        /// </summary>
        public static DataTable GetLimitDrawedPartners(DBLib aDb, DBLib aWfDb, long aIdDocumentItem, string aLanguage)
        {
			isrLimit limit = new isrLimit(aDb, aWfDb, aIdDocumentItem, aLanguage);
			return limit.Partners;
        }

        /// <summary>
        /// Lists the current partner relations of every covenant of a document; only the relation's
        /// validity is checked, not the covenant's. A partner with no ID_CORPLIMITPARTNERCOVENANT
        /// row gets the fixed placeholder text in SHORTCUT.
        /// </summary>
        public static DataTable GetCovenantPartnerRels(DBLib aDb, long aIdDocument)
        {
            string sql = @"SELECT R.IDCOVENANTPARTNERREL, R.IDCORPLIMITCOVENANT, R.IDPARTNER, R.IDDOCUMENTITEM, NVL(PC.SHORTCUT, 'Neuloženo') SHORTCUT
                                  FROM ID_COVENANTPARTNERREL R 
                                  JOIN ID_CORPLIMITCOVENANT C ON (C.IDCORPLIMITCOVENANT = R.IDCORPLIMITCOVENANT) 
                                  LEFT OUTER JOIN ID_CORPLIMITPARTNERCOVENANT PC ON (PC.IDCORPLIMITCOVENANT = C.IDCORPLIMITCOVENANT AND PC.IDPARTNER = R.IDPARTNER) 
                                  WHERE C.IDDOCUMENT = @IDDOC AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";
            ParameterCollection parameters = new ParameterCollection(aDb);
            parameters.AddLong("IDDOC", aIdDocument);
            parameters.AddDateTime("NOW", DateTime.Now);

            DataTable result = new DataTable();
            aDb.FillDataTable(result, sql, parameters);
            return result;
        }
        
        /// <summary>
        /// Returns the covenant–partner relations of a limit item where both the covenant and the
        /// relation are valid now, with the partner's covenant details. SAVED is "Y" when a partner
        /// covenant row joined and "N" when the left join found none, in which case the PC columns
        /// are null; DISTINCT collapses duplicate rows.
        /// </summary>
        public static DataTable GetLimitCovenants(DBLib aDb, long aIdDocumentItem, string aLanguage)
        {
            string sql = @"SELECT DISTINCT PC.IDCORPLIMITPARTNERCOVENANT, R.IDPARTNER, L.CODE TYPECODE, L." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" TYPENAME, DECODE(PC.IDPARTNER, NULL, 'N', 'Y') SAVED, 
									PC.NAME, PC.IDOPERATOR, PC.VALUE, PC.IDUNIT, PC.IDCURRENCY, PC.DESCRIPTION, PC.IDCHECKFREQ, PC.CHECKDATE, PC.CHECKFREQDESCR, PC.SHORTCUT, C.CODE
									FROM ID_COVENANTPARTNERREL R 
									JOIN ID_CORPLIMITCOVENANT C ON (C.IDCORPLIMITCOVENANT = R.IDCORPLIMITCOVENANT) 
									JOIN RM_LIST L ON (C.IDCOVENANT = L.IDLIST) 
									LEFT OUTER JOIN ID_CORPLIMITPARTNERCOVENANT PC ON (PC.IDCORPLIMITCOVENANT = C.IDCORPLIMITCOVENANT AND PC.IDPARTNER = R.IDPARTNER) 
									WHERE R.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";
            ParameterCollection parameters = new ParameterCollection(aDb);
            parameters.AddLong("IDDI", aIdDocumentItem);
            parameters.AddDateTime("NOW", DateTime.Now);

            DataTable result = new DataTable();
            aDb.FillDataTable(result, sql, parameters);
            return result;
        }

        /// <summary>
        /// Loads the item's current covenants, then undoes the given shift type: ADDED relations
        /// are dropped from the table and other relations are re-added from their stored rows.
        /// Columns recorded in ID_SHIFTPROPERTY are then overwritten with their original values.
        /// Returns true when at least one shift relation or one shift property was found; the out
        /// table is assigned in every case.
        /// </summary>
        public static bool GetLimitCovenantsShifts(DBLib aDb, long aIdDocumentItem, long aIdShiftType, string aLanguage, out DataTable aLimitCovenants)
        {
            bool result = false;

			aLimitCovenants = new DataTable();

			// Carries IDCORPLIMITCOVENANT and has no DISTINCT, unlike GetLimitCovenants, because
			// the steps below find rows by covenant and partner.
			string sql = @"SELECT PC.IDCORPLIMITPARTNERCOVENANT, C.IDCORPLIMITCOVENANT, R.IDPARTNER, L.CODE TYPECODE, L." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" TYPENAME, DECODE(PC.IDPARTNER, NULL, 'N', 'Y') SAVED, 
									PC.NAME, PC.IDOPERATOR, PC.VALUE, PC.IDUNIT, PC.IDCURRENCY, PC.DESCRIPTION, PC.IDCHECKFREQ, PC.CHECKDATE, PC.CHECKFREQDESCR, PC.SHORTCUT
									FROM ID_COVENANTPARTNERREL R 
									JOIN ID_CORPLIMITCOVENANT C ON (C.IDCORPLIMITCOVENANT = R.IDCORPLIMITCOVENANT) 
									JOIN RM_LIST L ON (C.IDCOVENANT = L.IDLIST) 
									LEFT OUTER JOIN ID_CORPLIMITPARTNERCOVENANT PC ON (PC.IDCORPLIMITCOVENANT = C.IDCORPLIMITCOVENANT AND PC.IDPARTNER = R.IDPARTNER) 
									WHERE R.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";

			ParameterCollection parameters = new ParameterCollection(aDb);
			parameters.AddLong("IDDI", aIdDocumentItem);
			parameters.AddDateTime("NOW", DateTime.Now);
			aDb.FillDataTable(aLimitCovenants, sql, parameters);

			// 2. posunute vazby covenantu na partnery
			sql = @"SELECT C.IDCORPLIMITCOVENANT, CR.IDDOCUMENTITEM, R.IDSHIFTTYPE, R.IDSHIFTRELTYPE, P.IDPARTNER, PR.LIMITNAME PRODUCT, DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNER
						  FROM ID_CORPLIMITCOVENANT C JOIN ID_COVENANTPARTNERREL CR ON (CR.IDCORPLIMITCOVENANT = C.IDCORPLIMITCOVENANT)
						  JOIN ID_SHIFTRELATION R ON (R.ID0 = CR.IDCOVENANTPARTNERREL)
						  JOIN ID_CORPLIMITPROPERTY PR ON (PR.IDDOCUMENTITEM = CR.IDDOCUMENTITEM)
						  JOIN RM_PARTNER P ON (P.IDPARTNER = CR.IDPARTNER)
						  WHERE CR.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO AND R.TABLENAME = 'ID_COVENANTPARTNERREL' AND R.IDSHIFTTYPE = @ST AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";

			// Shift relations are matched through ID_SHIFTRELATION.ID0 on the covenant–partner
			// relation id, limited to the requested shift type and to relations and covenants
			// valid now.
			DataTable covenants = new DataTable();
			parameters = new ParameterCollection(aDb);
			parameters.AddLong("IDDI", aIdDocumentItem);
			parameters.AddLong("ST", aIdShiftType);
			parameters.AddDateTime("NOW", DateTime.Now);

			aDb.FillDataTable(covenants, sql, parameters);

			// This query has no validity filter, so it can fetch a relation that is already
			// closed, which is what lets removed covenants be put back. It is built once and
			// reused in the loop with new parameters.
			sql = @"SELECT PC.IDCORPLIMITPARTNERCOVENANT, C.IDCORPLIMITCOVENANT, R.IDPARTNER, L.CODE TYPECODE, L." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" TYPENAME, DECODE(PC.IDPARTNER, NULL, 'N', 'Y') SAVED, 
									PC.NAME, PC.IDOPERATOR, PC.VALUE, PC.IDUNIT, PC.IDCURRENCY, PC.DESCRIPTION, PC.IDCHECKFREQ, PC.CHECKDATE, PC.CHECKFREQDESCR, PC.SHORTCUT
									FROM ID_COVENANTPARTNERREL R 
									JOIN ID_CORPLIMITCOVENANT C ON (C.IDCORPLIMITCOVENANT = R.IDCORPLIMITCOVENANT) 
									JOIN RM_LIST L ON (C.IDCOVENANT = L.IDLIST) 
									LEFT OUTER JOIN ID_CORPLIMITPARTNERCOVENANT PC ON (PC.IDCORPLIMITCOVENANT = C.IDCORPLIMITCOVENANT AND PC.IDPARTNER = R.IDPARTNER) 
									WHERE C.IDCORPLIMITCOVENANT = @IDCOV AND R.IDPARTNER = @IDP";

			if (covenants.Rows.Count > 0)
			{
				result = true;
				foreach (DataRow r in covenants.Rows)
				{
					// An ADDED relation marks a row present only because of this shift, so the
					// first match is removed, e.g. filter "IDCORPLIMITCOVENANT = 55 AND IDPARTNER
					// = 7"; with no match nothing happens.
					if (Convert.ToInt64(r["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
					{
						// najit a vyhodit
						DataRow[] rows = aLimitCovenants.Select("IDCORPLIMITCOVENANT = " + r["IDCORPLIMITCOVENANT"].ToString() + " AND IDPARTNER = " + r["IDPARTNER"].ToString());
						if (rows.Length > 0)
						{
							aLimitCovenants.Rows.Remove(rows[0]);
						}
					}
					else
					{
						// hledat a pridat
						DataTable rrr = new DataTable();
						parameters = new ParameterCollection(aDb);
						parameters.AddLong("IDCOV", r["IDCORPLIMITCOVENANT"]);
						parameters.AddLong("IDP", r["IDPARTNER"]);

						aDb.FillDataTable(rrr, sql, parameters);
						// Only the first fetched row is used, copied column by column into a new
						// row, because a row owned by another DataTable cannot be added directly;
						// a fetch with no rows skips the relation.
						if (rrr.Rows.Count > 0)
						{
							DataRow row = rrr.Rows[0];

							DataRow newRow = aLimitCovenants.NewRow();
							newRow["IDCORPLIMITPARTNERCOVENANT"] = row["IDCORPLIMITPARTNERCOVENANT"];
							newRow["IDCORPLIMITCOVENANT"] = row["IDCORPLIMITCOVENANT"];
							newRow["IDPARTNER"] = row["IDPARTNER"];
							newRow["TYPECODE"] = row["TYPECODE"];
							newRow["TYPENAME"] = row["TYPENAME"];
							newRow["SAVED"] = row["SAVED"];
							newRow["NAME"] = row["NAME"];
							newRow["IDOPERATOR"] = row["IDOPERATOR"];
							newRow["VALUE"] = row["VALUE"];
							newRow["IDUNIT"] = row["IDUNIT"];
							newRow["IDCURRENCY"] = row["IDCURRENCY"];
							newRow["DESCRIPTION"] = row["DESCRIPTION"];
							newRow["IDCHECKFREQ"] = row["IDCHECKFREQ"];
							newRow["CHECKDATE"] = row["CHECKDATE"];
							newRow["CHECKFREQDESCR"] = row["CHECKFREQDESCR"];
							newRow["SHORTCUT"] = row["SHORTCUT"];
							aLimitCovenants.Rows.Add(newRow);
						}
					}
				}
			}

			//3. projit ulozene a podle shift property opravit data
			sql = "SELECT * FROM ID_SHIFTPROPERTY WHERE TABLENAME = 'ID_CORPLIMITPARTNERCOVENANT' AND @NOW BETWEEN VALIDFROM AND VALIDTO AND ID0 = @IDCOV AND IDSHIFTTYPE = @ST";
			DataTable properties = new DataTable();
			foreach (DataRow cov in aLimitCovenants.Rows)
			{
				// Rows with no saved partner covenant have nothing to look up in ID_SHIFTPROPERTY
				// and are skipped.
				if (cov["IDCORPLIMITPARTNERCOVENANT"] != DBNull.Value)
				{
					// A fresh table per row keeps properties of the previous covenant from being
					// applied again.
					properties = new DataTable();
					parameters = new ParameterCollection(aDb);
					parameters.AddLong("IDCOV", cov["IDCORPLIMITPARTNERCOVENANT"]);
					parameters.AddLong("ST", aIdShiftType);
					parameters.AddDateTime("NOW", DateTime.Now);

					aDb.FillDataTable(properties, sql, parameters);
					if (properties.Rows.Count > 0)
					{
						result = true;
						foreach (DataRow prop in properties.Rows)
						{
							// Each property row restores the column named by COLUMNNAME; the first
							// non-null of ORIGINALBVALUE, ORIGINALSVALUE, ORIGINALNVALUE and
							// ORIGINALDVALUE is used, and a row with all four null leaves the
							// column unchanged. A COLUMNNAME missing from the table makes the
							// indexer throw.
							if (prop["ORIGINALBVALUE"] != DBNull.Value)
							{
								cov[prop["COLUMNNAME"].ToString()] = prop["ORIGINALBVALUE"];
							}
							else if (prop["ORIGINALSVALUE"] != DBNull.Value)
							{
								cov[prop["COLUMNNAME"].ToString()] = prop["ORIGINALSVALUE"];
							}
							else if (prop["ORIGINALNVALUE"] != DBNull.Value)
							{
								cov[prop["COLUMNNAME"].ToString()] = prop["ORIGINALNVALUE"];
							}
							else if (prop["ORIGINALDVALUE"] != DBNull.Value)
							{
								cov[prop["COLUMNNAME"].ToString()] = prop["ORIGINALDVALUE"];
							}
						}
					}
				}
			}

            return result;
        }

		/// <summary>
		/// Returns the data that GetLimitCovenantsShifts applies, without applying it: the shifted
		/// covenant–partner relations with partner, product and covenant details, and the current
		/// shift properties of this type for the item's partner covenants. True when either table
		/// has rows; both out tables are assigned in every case.
		/// </summary>
		public static bool GetLimitCovenantsShifts2(DBLib aDb, long aIdDocumentItem, long aIdShiftType, string aLanguage, out DataTable aShiftCovenants, out DataTable aShiftCovenantsDetails)
		{
			bool result = false;

			//2. nejprve vybrat ty covenanty ze stromu, ktere mame posunout (pridane nebo vyhozene)
			string sql = @"SELECT C.IDCORPLIMITCOVENANT, CR.IDDOCUMENTITEM, R.IDSHIFTTYPE, R.IDSHIFTRELTYPE, P.IDPARTNER, PR.LIMITNAME PRODUCT, 
						  DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNER, L.CODE TYPECODE, L." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" TYPENAME, 
						  PC.NAME, PC.IDOPERATOR, PC.VALUE, PC.IDUNIT, PC.IDCURRENCY, PC.DESCRIPTION, PC.IDCHECKFREQ, PC.CHECKDATE, PC.CHECKFREQDESCR, PC.SHORTCUT 
						  FROM ID_CORPLIMITCOVENANT C 
						  JOIN ID_COVENANTPARTNERREL CR ON (CR.IDCORPLIMITCOVENANT = C.IDCORPLIMITCOVENANT)
						  JOIN ID_SHIFTRELATION R ON (R.ID0 = CR.IDCOVENANTPARTNERREL)
						  JOIN ID_CORPLIMITPROPERTY PR ON (PR.IDDOCUMENTITEM = CR.IDDOCUMENTITEM)
						  JOIN RM_PARTNER P ON (P.IDPARTNER = CR.IDPARTNER) 
						  JOIN RM_LIST L ON (C.IDCOVENANT = L.IDLIST)
						  LEFT OUTER JOIN ID_CORPLIMITPARTNERCOVENANT PC ON (PC.IDCORPLIMITCOVENANT = C.IDCORPLIMITCOVENANT AND PC.IDPARTNER = P.IDPARTNER) 
						  WHERE CR.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO AND R.TABLENAME = 'ID_COVENANTPARTNERREL' AND R.IDSHIFTTYPE = @ST AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";

			aShiftCovenants = new DataTable();
			ParameterCollection parameters = new ParameterCollection(aDb);
			parameters.AddLong("IDDI", aIdDocumentItem);
			parameters.AddLong("ST", aIdShiftType);
			parameters.AddDateTime("NOW", DateTime.Now);
			aDb.FillDataTable(aShiftCovenants, sql, parameters);

			if (aShiftCovenants.Rows.Count > 0)
			{
				result = true;
			}

			//3. nasledne vazbu na detail								
			sql = "SELECT * FROM ID_SHIFTPROPERTY WHERE TABLENAME = 'ID_CORPLIMITPARTNERCOVENANT' AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDSHIFTTYPE = @ST AND " +
				  "ID0 IN (SELECT PC.IDCORPLIMITPARTNERCOVENANT FROM ID_COVENANTPARTNERREL R JOIN ID_CORPLIMITCOVENANT C ON (C.IDCORPLIMITCOVENANT = R.IDCORPLIMITCOVENANT) " +
				  "LEFT OUTER JOIN ID_CORPLIMITPARTNERCOVENANT PC ON (PC.IDCORPLIMITCOVENANT = C.IDCORPLIMITCOVENANT AND PC.IDPARTNER = R.IDPARTNER) " +
				  "WHERE R.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO)";

			// The subquery collects partner covenant ids of relations and covenants valid now; a
			// relation without a partner covenant contributes NULL, which IN matches against
			// nothing, so only saved partner covenants yield properties.
			aShiftCovenantsDetails = new DataTable();
			parameters = new ParameterCollection(aDb);
			parameters.AddLong("IDDI", aIdDocumentItem);
			parameters.AddLong("ST", aIdShiftType);
			parameters.AddDateTime("NOW", DateTime.Now);

			aDb.FillDataTable(aShiftCovenantsDetails, sql, parameters);

			if (aShiftCovenantsDetails.Rows.Count > 0)
			{
				result = true;
			}

			return result;
        }

        #endregion
    }
}
