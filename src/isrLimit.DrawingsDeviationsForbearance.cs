/*
 * Reads and saves data kept per document item in rows dated by VALIDFROM/VALIDTO: partner drawings
 * on sublimits, lending policy deviations, forbearance flags and covenants. Removal never deletes
 * a row; it sets VALIDTO to one second before now, and every read keeps only rows where the
 * current time lies between VALIDFROM and VALIDTO. SaveDrawingPartnerRels compares the rows from
 * GetDrawingPartnerRels with the incoming table by partner and sublimit code, closes the rows that
 * are gone and inserts the new ones. In later approval stages it also writes or cancels
 * ADDED/REMOVED shift relations, checking them against the snapshot from GetSublimitDrawingShifts.
 * The deviation and forbearance saves share one pattern: a list code first decides whether the
 * data applies at all, and then each incoming row is closed, inserted or updated according to its
 * REMOVED marker, which the matching getters fill with 'N'.
 */
using System;
using System.Data;
using cz.belletix.db;
using cz.belletix.isor.Frame;
using RM;
using System.Collections.Generic;

namespace cz.belletix.ISRCorporateBase {

	public partial class isrLimit : isrDocumentItem 
	{
		#region Risk Models - Product Template

		//Ulozi drawings klienta ve schuzce v casovem useku.
		//Pokud je SGT aktivni a drawing je jiny nez v predchozim SGT udela se zaznam do ID_SHIFTRELATION, SHIFTRELTYPE_ADDED nebo
		//smaze SHIFTRELTYPE_REMOVED
		public static bool SaveDrawingPartnerRels(DBLib aDb, DBLib aWfDb, long aIdDocumentItem, DataTable aDrawingPartnerRels, string aUser, string aLanguage, bool aTemplate)
		{
			// Set to true as soon as any row is closed or inserted, and returned, so a save that
			// changes nothing returns false.
			bool wChange = false;
			bool wInGroup = false;
			long wIdShiftType = 0;
			// The document and then its folder are looked up from the item, because the
			// approval-stage checks below work on the folder.
			long wIdDocument = isrDocument.GetIdDocumentOfItem(aDb, aIdDocumentItem);
			long wIdFolder = isrFolder.GetIdFolderOfDocument(aDb, wIdDocument);
			// Shift history for SHIFTTYPE_BIG is kept only when the folder is past its first
			// approval procedure and the limit was not created within that shift.
			bool wInSaa = (!isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, wIdFolder)) && !IsNewLimitInShift(aDb, aIdDocumentItem, SHIFTTYPE_BIG);
			// Starts true only when the folder is not the first in business; otherwise no business
			// shift type is chosen and wIdShiftType stays 0.
			bool wInBusiness = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, wIdFolder);
			if (wInBusiness)
			{
				// The code of the active step group template picks the shift type: SHIFTTYPE_RISC
				// on a match, SHIFTTYPE_ACC for any other code.
				wInGroup = isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, wIdFolder) == "SGTE/005";
				if (wInGroup)
				{
					wIdShiftType = SHIFTTYPE_RISC;
				}
				else
				{
					wIdShiftType = SHIFTTYPE_ACC;
				}
				// Cleared again if the limit is new in the chosen shift type, so a limit created
				// within that shift gets no ADDED/REMOVED entries.
				wInBusiness = wInBusiness && !IsNewLimitInShift(aDb, aIdDocumentItem, wIdShiftType);
			}

			// The shift relations are read once, before any change is written, so the lookups
			// below never see entries written during this call.
			DataTable wRels = GetSublimitDrawingShifts(aDb, aIdDocumentItem, aLanguage);
			DataRow[] wShiftRelInSaa;
			
			// Each inserted relation takes its own ID from this sequence, fetched once per new
			// row.
			string wgetLongSql = "SELECT ID_CORPLIMITPARTNERREL_SEQ.NEXTVAL FROM DUAL";

			long wIdCorpLimitPartnerRel;
			// Resolves a sublimit by document item and code among the sublimits valid at the
			// moment of the call.
			string wgetIdSublimitSql = "SELECT IDCORPSUBLIMIT FROM ID_CORPSUBLIMIT WHERE IDDOCUMENTITEM = @IDDI AND CODE = @C AND @NOW BETWEEN VALIDFROM AND VALIDTO";

			//saa
			string wIns = @"INSERT INTO ID_CORPLIMITPARTNERREL
								   (IDCORPLIMITPARTNERREL, IDCORPLIMITPARTNERRELTYPE, IDPARTNER, IDDOCUMENTITEM, IDCORPSUBLIMIT, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
								  VALUES (@IDREL, 1, @IDP, @IDDI, @IDSLIM, @NOW, @MAXDATE, @U, @NOW)";
			// Closes a relation by ending its validity one second in the past, so the row drops
			// out of every NOW BETWEEN filter at once while the row itself stays stored.
			string wupd = @"UPDATE ID_CORPLIMITPARTNERREL SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDCORPLIMITPARTNERREL = @ID";

			//1. nastavime VALIDTO na radkach co se zmenily nebo nejsou
			DataTable wOldDrawingPartnerRels = GetDrawingPartnerRels(aDb, aIdDocumentItem);
			// Step 1 closes each valid stored relation whose partner and sublimit code pair is
			// missing from the incoming table. Example: stored pairs (10,'A') and (11,'B'),
			// incoming (10,'A') closes only the relation of 11/'B'.
			foreach (DataRow wRow in wOldDrawingPartnerRels.Rows)
			{
				// Only partner and sublimit code form the key; a pair present on both sides is
				// left untouched even if other columns differ.
				if (aDrawingPartnerRels.Select("IDPARTNER IN (" + wRow["IDPARTNER"].ToString() + ") AND SUBLIMITCODE IN ('" + wRow["SUBLIMITCODE"].ToString() + "')").Length == 0)
				{
					wChange = true;
					ParameterCollection wPar = new ParameterCollection(aDb);
					wPar.AddLong("ID", wRow["IDCORPLIMITPARTNERREL"]);
					wPar.AddString("U", aUser);
					wPar.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
					wPar.AddDateTime("NOW", DateTime.Now);
					aDb.ExecuteNonQuery(wupd, wPar);
					if (wInSaa)
					{
						// Looks up the shift entry for this relation ID in the snapshot,
						// restricted to shift type 1.
						wShiftRelInSaa = wRels.Select("IDCORPLIMITPARTNERREL = " + wRow["IDCORPLIMITPARTNERREL"].ToString() + " AND IDSHIFTTYPE = 1");
						// No entry means the relation existed before this shift, so a REMOVED
						// entry is written. An ADDED entry means the relation was added in this
						// same shift, so that entry is removed instead, leaving no net change.
						if (wShiftRelInSaa.Length == 0)
						{
							/*nova relace vznikla pod jinou komisi*/
							SaveShiftRelation(aDb, wIdDocument, "ID_CORPLIMITPARTNERREL", Convert.ToInt64(wRow["IDCORPLIMITPARTNERREL"]), SHIFTTYPE_BIG, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
						}
						else
						{
							if (Convert.ToInt64(wShiftRelInSaa[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
							{
								//pokud je pridana a ted se removla smaze se k ni zaznam ve shiftrelation
								RemoveShiftRelation(aDb, "ID_CORPLIMITPARTNERREL", Convert.ToInt64(wRow["IDCORPLIMITPARTNERREL"]), SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
							}
						}
					}
					// The same rule applied to the business shift type chosen above; one closed
					// relation can get entries in both shift types.
					if (wInBusiness)
					{
						wShiftRelInSaa = wRels.Select("IDCORPLIMITPARTNERREL = " + wRow["IDCORPLIMITPARTNERREL"].ToString() + " AND IDSHIFTTYPE = " + wIdShiftType.ToString());
						if (wShiftRelInSaa.Length == 0)
						{
							/*nova relace vznikla pod jinou komisi*/
							SaveShiftRelation(aDb, wIdDocument, "ID_CORPLIMITPARTNERREL", Convert.ToInt64(wRow["IDCORPLIMITPARTNERREL"]), wIdShiftType, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
						}
						else
						{
							if (Convert.ToInt64(wShiftRelInSaa[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
							{
								//pokud je pridana a ted se removla smaze se k ni zaznam ve shiftrelation
								RemoveShiftRelation(aDb, "ID_CORPLIMITPARTNERREL", Convert.ToInt64(wRow["IDCORPLIMITPARTNERREL"]), wIdShiftType, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
							}
						}
					}
				}
			}

			//2. vlozime nove radky
			foreach (DataRow wRow in aDrawingPartnerRels.Rows)
			{
				// Step 2 inserts each incoming pair that had no valid stored relation.
				// wOldDrawingPartnerRels was read before step 1, so a pair kept from before is
				// never inserted a second time.
				if (wOldDrawingPartnerRels.Select("IDPARTNER IN (" + wRow["IDPARTNER"].ToString() + ") AND SUBLIMITCODE IN ('" + wRow["SUBLIMITCODE"].ToString() + "')").Length == 0)
				{
					wChange = true;

					wIdCorpLimitPartnerRel = aDb.GetLongResult(wgetLongSql, null);

					ParameterCollection wGetIdPar = new ParameterCollection(aDb);
					wGetIdPar.AddLong("IDDI", aIdDocumentItem);
					wGetIdPar.AddString("C", wRow["SUBLIMITCODE"]);
					wGetIdPar.AddDateTime("NOW", DateTime.Now);

					// The sublimit ID comes from the incoming SUBLIMITCODE; the sublimit must be
					// valid now for the new relation to point at it.
					long wIdCorpSublimit = aDb.GetLongResult(wgetIdSublimitSql, wGetIdPar);

					ParameterCollection wPar2 = new ParameterCollection(aDb);
					wPar2.AddLong("IDREL", wIdCorpLimitPartnerRel);
					wPar2.AddLong("IDP", wRow["IDPARTNER"]);
					wPar2.AddLong("IDDI", aIdDocumentItem);
					wPar2.AddLong("IDSLIM", wIdCorpSublimit);
					// Lib.sMaxDate as VALIDTO leaves the new relation open-ended until a later
					// save closes it.
					wPar2.AddDateTime("MAXDATE", Lib.sMaxDate);
					wPar2.AddString("U", aUser);
					wPar2.AddDateTime("NOW", DateTime.Now);
					aDb.ExecuteNonQuery(wIns, wPar2);

					// With aTemplate set, the new drawing is also added to the product template
					// for the same sublimit and partner.
					if (aTemplate)
					{
						ProductTemplate.AddSublimitDrawingToTemplate(aDb, aIdDocumentItem, wIdCorpSublimit, Convert.ToInt64(wRow["IDPARTNER"]), aUser);
					}
										
					if (wInSaa)
					{
						//pokud je mezi shiftrelations
						wShiftRelInSaa = wRels.Select("IDPARTNER = " + wRow["IDPARTNER"].ToString() + " AND CODE = '" + wRow["SUBLIMITCODE"].ToString() + "' AND IDSHIFTTYPE = 1");
						// No entry records ADDED for the new ID. A REMOVED entry for the same pair
						// means the drawing was dropped and added back within the shift, so that
						// REMOVED entry, keyed by the old relation ID, is removed and nothing is
						// written for the new ID.
						if (wShiftRelInSaa.Length == 0)
						{
							//pokud nebyla ve schuzce, kde se vytvarela pridame
							SaveShiftRelation(aDb, wIdDocument, "ID_CORPLIMITPARTNERREL", wIdCorpLimitPartnerRel, SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
						}
						else
						{
							//pokud je v relations removed ve schuzce kde se vytvarela se removed, tak jsnou stejne a souhrn je pak nesmysl
							if (Convert.ToInt64(wShiftRelInSaa[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_REMOVED)
							{
								//y datasetu se smazou removed a kdyz wIdShiftType az last se pripadne removnou ty removed
								RemoveShiftRelation(aDb, "ID_CORPLIMITPARTNERREL", Convert.ToInt64(wShiftRelInSaa[0]["IDCORPLIMITPARTNERREL"]), SHIFTTYPE_BIG, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
							}
						}
					}
					// The same handling for the business shift type; nothing is written here when
					// wInBusiness is false.
					if (wInBusiness)
					{
						//pokud je mezi shiftrelations
						wShiftRelInSaa = wRels.Select("IDPARTNER = " + wRow["IDPARTNER"].ToString() + " AND CODE = '" + wRow["SUBLIMITCODE"].ToString() + "' AND IDSHIFTTYPE = " + wIdShiftType.ToString());
						if (wShiftRelInSaa.Length == 0)
						{
							//pokud nebyla ve schuzce, kde se vytvarela pridame
							SaveShiftRelation(aDb, wIdDocument, "ID_CORPLIMITPARTNERREL", wIdCorpLimitPartnerRel, wIdShiftType, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
						}
						else
						{
							//pokud je v relations removed ve schuzce kde se vytvarela se removed, tak jsnou stejne a souhrn je pak nesmysl
							if (Convert.ToInt64(wShiftRelInSaa[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_REMOVED)
							{
								//y datasetu se smazou removed a kdyz wIdShiftType az last se pripadne removnou ty removed
								RemoveShiftRelation(aDb, "ID_CORPLIMITPARTNERREL", Convert.ToInt64(wShiftRelInSaa[0]["IDCORPLIMITPARTNERREL"]), wIdShiftType, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
							}
						}
					}
				}
			}
			return wChange;
		}

		//Ziska vsechny relace vsech drawingu pro danou schuzku z DB pouze akceptovane ve schusce(nekdy mohou samozrejmne byt v predchozi
		private static DataTable GetSublimitDrawingShifts(DBLib aDb, long aIdDocumentItem, string aLanguage)
		{
			// Returns the shift entries valid now for drawings of the item, with partner and
			// product names for display. Only the shift entry must be valid, not the relation, so
			// relations closed earlier still appear; SaveDrawingPartnerRels relies on this to
			// cancel a REMOVED entry.
			ParameterCollection wPar = new ParameterCollection(aDb);
			// The DECODE takes NAME for partner types 1 and 3; for type 4 it applies the same rule
			// to IDPARTNERTYPE2; any other type gets surname and first name. aLanguage "CZ"
			// selects NAME, any other value NAMEENG.
			string wget = @"SELECT C.IDCORPLIMITPARTNERREL, C.IDPARTNER, S.IDCORPSUBLIMIT, S.CODE, S.IDSUBLIMITPRODUCT, 
					R.IDSHIFTTYPE, R.IDSHIFTRELTYPE, 
					DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNER,
					" + (aLanguage == "CZ" ? "L.NAME" : "L.NAMEENG") + @" PRODUCT
					FROM ID_SHIFTRELATION R
					JOIN ID_CORPLIMITPARTNERREL C ON (C.IDCORPLIMITPARTNERREL = R.ID0)
					JOIN ID_CORPSUBLIMIT S ON (S.IDCORPSUBLIMIT = C.IDCORPSUBLIMIT) 
					JOIN RM_LIST L ON (L.IDLIST = S.IDSUBLIMITPRODUCT)
					JOIN RM_PARTNER P ON (P.IDPARTNER = C.IDPARTNER)
					WHERE R.TABLENAME = 'ID_CORPLIMITPARTNERREL' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO
					AND C.IDDOCUMENTITEM = @IDDI AND C.IDCORPLIMITPARTNERRELTYPE = 1";
			wPar.AddLong("IDDI", aIdDocumentItem);
			wPar.AddDateTime("NOW", DateTime.Now);

			DataTable wTable = new DataTable();
			aDb.FillDataTable(wTable, wget, wPar);
			return wTable;
		}

		//Vrati dataset drawingu pro dany limit pro data potrebna pro ulozeni jejich zmen na schuzce
		public static DataTable GetDrawingPartnerRels(DBLib aDb, long aIdDocumentItem)
		{
			// Returns every column of the valid relations of type 1 plus the sublimit code as
			// SUBLIMITCODE; SaveDrawingPartnerRels uses IDCORPLIMITPARTNERREL, IDPARTNER and
			// SUBLIMITCODE from it.
			string wSql = @"SELECT C.*, S.CODE SUBLIMITCODE 
								  FROM ID_CORPLIMITPARTNERREL C 
								  JOIN ID_CORPSUBLIMIT S ON (C.IDCORPSUBLIMIT = S.IDCORPSUBLIMIT) 
								  WHERE C.IDDOCUMENTITEM = @IDDI 
								  AND C.IDCORPLIMITPARTNERRELTYPE = 1 
								  AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO";
			ParameterCollection wPar = new ParameterCollection(aDb);
			wPar.AddLong("IDDI", aIdDocumentItem);
			wPar.AddDateTime("NOW", DateTime.Now);
			DataTable wOldDrawingPartnerRels = new DataTable();
			aDb.FillDataTable(wOldDrawingPartnerRels, wSql, wPar);
			return wOldDrawingPartnerRels;
		}

		//Vrati dataset drawingu pro dany sublimit
		public static DataTable GetSublimitDrawings(DBLib aDb, long aIdSublimit)
		{
			// Lists the partners drawing on one sublimit now; name and identifier are chosen by
			// the same partner-type rule, taking IDENTNUMBER where NAME is used and
			// IDENTIFICATIONNUMBER otherwise.
			string wSql = @"SELECT C.IDPARTNER, 
										 DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNERNAME, 
										 DECODE(P.IDPARTNERTYPE, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, 4, DECODE(P.IDPARTNERTYPE2, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, P.IDENTIFICATIONNUMBER), P.IDENTIFICATIONNUMBER) PARTNERIDENT 
								  FROM ID_CORPLIMITPARTNERREL C 
								  JOIN RM_PARTNER P ON C.IDPARTNER = P.IDPARTNER 
								  WHERE C.IDCORPSUBLIMIT = @IDSLIM AND C.IDCORPLIMITPARTNERRELTYPE = 1 AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO";
			ParameterCollection wPar = new ParameterCollection(aDb);
			wPar.AddLong("IDSLIM", aIdSublimit);
			wPar.AddDateTime("NOW", DateTime.Now);
			DataTable wDrawingPartnerRels = new DataTable();
			aDb.FillDataTable(wDrawingPartnerRels, wSql, wPar);
			return wDrawingPartnerRels;
		}

		/// <summary>
		/// Closes all currently valid sublimits of the item and then their drawing relations, each
		/// statement with its own time values.
		/// </summary>
		public static void RemoveDrawingsProducts(DBLib aDb, long aIdDocumentItem, string aUser)
		{
			// A closed sublimit gets its CODE replaced by the text of its own ID.
			string wdsql = @"UPDATE ID_CORPSUBLIMIT SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW, CODE = TO_CHAR(IDCORPSUBLIMIT) 
								  WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			ParameterCollection wPar = new ParameterCollection(aDb);
			wPar.AddLong("IDDI", aIdDocumentItem);
			wPar.AddString("U", aUser);
			wPar.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
			wPar.AddDateTime("NOW", DateTime.Now);
			aDb.ExecuteNonQuery(wdsql, wPar);
			// Only relations of type 1 that point at a sublimit are closed; relations with a null
			// IDCORPSUBLIMIT stay valid.
			wdsql = @"UPDATE ID_CORPLIMITPARTNERREL SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
						   WHERE IDDOCUMENTITEM = @IDDI AND IDCORPLIMITPARTNERRELTYPE = 1 AND IDCORPSUBLIMIT IS NOT NULL AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			wPar = new ParameterCollection(aDb);
			wPar.AddLong("IDDI", aIdDocumentItem);
			wPar.AddString("U", aUser);
			wPar.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
			wPar.AddDateTime("NOW", DateTime.Now);
			aDb.ExecuteNonQuery(wdsql, wPar);
		}
		#endregion Product Template

		#region Credit Memo deviations

		//vraci datovou tabulku s odchylkami od zasad oborove propujcky
		public static DataTable GetLendingPolicyDeviations(DBLib aDb, long aIdDocumentItem, string aLanguage)
		{
			// REMOVED is returned as the constant 'N', so the caller marks a row for removal by
			// setting it to 'Y' before passing the table to SaveLendingPolicyDeviations.
			string wget = @"SELECT D.IDLPDEVIATION, D.IDDEVIATION, L." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" DEVIATION, D.DESCRIPTION, D.REASON, 
								  'N' REMOVED, IDAPPROVALPROCEDURE
								  FROM ID_LPDEVIATION D JOIN RM_LIST L ON (D.IDDEVIATION = L.IDLIST) 
								  WHERE D.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN D.VALIDFROM AND D.VALIDTO ORDER BY D.IDLPDEVIATION";
			ParameterCollection wPar = new ParameterCollection(aDb);
			wPar.AddLong("IDDI", aIdDocumentItem);
			wPar.AddDateTime("NOW", DateTime.Now);
			DataTable wDeviations = new DataTable();
			aDb.FillDataTable(wDeviations, wget, wPar);
			return wDeviations;
		}

		//uklada odchylky od oborove propujcky
		public static void SaveLendingPolicyDeviations(DBLib aDb, long aIdDocumentItem, DataTable aDeviations, long aIdLendingPolicy, string aUser, string aLanguage)
		{
			ParameterCollection wPar;
			string wpsql;

			// Only the policy codes C_LENDPOL_03 and C_LENDPOL_04 keep deviations; any other code
			// closes all valid deviations of the item and returns without reading aDeviations.
			string wPolicyCode = ListDb.GetListCode(aIdLendingPolicy);
			//klienti vykazujici nebo nevykazujici nejsou povinni odchylky ukladat
			if (wPolicyCode != "C_LENDPOL_03" && wPolicyCode != "C_LENDPOL_04")
			{
				wpsql = @"UPDATE ID_LPDEVIATION SET VALIDTO = @BEFORSEC, LASTLYEDITEDAT = @NOW, LASTLYEDITEDBY = @U 
										WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				wPar = new ParameterCollection(aDb);
				wPar.AddString("U", aUser);
				wPar.AddLong("IDDI", aIdDocumentItem);
				wPar.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
				wPar.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(wpsql, wPar);
				return;
			}

			string wgSql = "SELECT ID_LPDEVIATION_SEQ.NEXTVAL FROM DUAL";
			string wgetsql = @"SELECT * FROM ID_LPDEVIATION WHERE IDLPDEVIATION = @IDLP";
			string winssql = @"INSERT INTO ID_LPDEVIATION (IDLPDEVIATION, IDDOCUMENTITEM, IDDEVIATION, DESCRIPTION, REASON, IDAPPROVALPROCEDURE, FIRSTID, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
										VALUES (@IDLP, @IDDI, @IDDEV, @DESCR, @REAS, @IDAPP, @FIID, @NOW, @MAXDATE, @U, @NOW)";
			string wupdsql = @"UPDATE ID_LPDEVIATION SET IDDEVIATION = @IDDEV, DESCRIPTION = @DESCR, REASON = @REAS, IDAPPROVALPROCEDURE = @IDAPP, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW  
										WHERE IDLPDEVIATION = @IDLP";
			wpsql = @"UPDATE ID_LPDEVIATION SET VALIDTO = @BEFORSEC, LASTLYEDITEDAT = @NOW, LASTLYEDITEDBY = @U 
										WHERE IDLPDEVIATION = @IDLP";
			
			long wIdLpDeviation;

			// Each incoming row is handled on its own: 'Y' in REMOVED closes the row with that ID,
			// any other value inserts or updates.
			foreach (DataRow wRow in aDeviations.Rows)
			{
				wIdLpDeviation = Convert.ToInt64(wRow["IDLPDEVIATION"]);

				if (wRow["REMOVED"].ToString() == "Y")
				{
					wPar = new ParameterCollection(aDb);
					wPar.AddLong("IDLP", wIdLpDeviation);
					wPar.AddString("U", aUser);
					wPar.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
					wPar.AddDateTime("NOW", DateTime.Now);
					// A removed row whose ID is not in the table updates nothing.
					aDb.ExecuteNonQuery(wpsql, wPar);
				}
				else
				{
					wPar = new ParameterCollection(aDb);
					wPar.AddLong("IDLP", wIdLpDeviation);
					DataTable wTable = new DataTable();
					// The lookup by ID has no validity filter, so a row closed earlier still
					// counts as existing and is updated, not inserted again.
					aDb.FillDataTable(wTable, wgetsql, wPar);

					wPar = new ParameterCollection(aDb);
					wPar.AddString("U", aUser);
					wPar.AddLong("IDDEV", wRow["IDDEVIATION"]);
					wPar.AddString("DESCR", wRow["DESCRIPTION"]);
					wPar.AddString("REAS", wRow["REASON"]);
					wPar.AddDateTime("NOW", DateTime.Now);
					wPar.AddLong("IDAPP", wRow["IDAPPROVALPROCEDURE"]);
					// An unknown ID is treated as a new deviation: the incoming ID is dropped, a
					// sequence value is used instead and also stored as FIRSTID.
					if (wTable.Rows.Count == 0)
					{
						wIdLpDeviation = aDb.GetLongResult(wgSql, null);
						wPar.AddLong("IDDI", aIdDocumentItem);
						wPar.AddLong("IDLP", wIdLpDeviation);
						wPar.AddDateTime("MAXDATE", Lib.sMaxDate);
						wPar.AddLong("FIID", wIdLpDeviation);
						aDb.ExecuteNonQuery(winssql, wPar);
					}
					else
					{
						// The four columns are compared as strings, so only a real difference
						// triggers the update; unchanged rows are not written and keep their edit
						// stamp.
						if (!wTable.Rows[0]["IDDEVIATION"].ToString().Equals(wRow["IDDEVIATION"].ToString())
							|| !wTable.Rows[0]["DESCRIPTION"].ToString().Equals(wRow["DESCRIPTION"].ToString())
							|| !wTable.Rows[0]["REASON"].ToString().Equals(wRow["REASON"].ToString())
							|| !wTable.Rows[0]["IDAPPROVALPROCEDURE"].ToString().Equals(wRow["IDAPPROVALPROCEDURE"].ToString()))
						{
							// IDLP is added only on this path because the insert path has already
							// added it with the new ID.
							wPar.AddLong("IDLP", wIdLpDeviation);
							aDb.ExecuteNonQuery(wupdsql, wPar);
						}
					}
				}
			}
		}

        #endregion Credit Memo deviations

        #region Forbearance

        public static DataTable GetForbearanceFlags(DBLib aDb, long aIdDocumentItem, string aLanguage)
		{
			// As with deviations, REMOVED is the constant 'N', filled so the table can be passed
			// back to SaveForbearanceFlags.
			string sql = @"SELECT F.IDFORBEARANCE, F.IDLISTFBR, L." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" NAME, L.CODE, 'N' REMOVED 
								  FROM ID_FORBEARANCE F JOIN RM_LIST L ON F.IDLISTFBR = L.IDLIST
								  WHERE F.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN F.VALIDFROM AND F.VALIDTO ORDER BY F.IDFORBEARANCE";
			ParameterCollection wPar = new ParameterCollection(aDb);
			wPar.AddLong("IDDI", aIdDocumentItem);
			wPar.AddDateTime("NOW", DateTime.Now);
			DataTable wTable = new DataTable();
			aDb.FillDataTable(wTable, sql, wPar);
			return wTable;
		}

		public static void SaveForbearanceFlags(DBLib aDb, long aIdDocumentItem, DataTable aForbearanceFlags, long aIdForbearance, string aUser, string aLanguage)
		{
			ParameterCollection wPar;
			string wUpd;
			// Any list item code other than "FBR_Y" closes all valid forbearance flags of the item
			// and returns without reading aForbearanceFlags.
			if (Lib.GetListItemCode(aDb, "FBR_YESNO", aIdForbearance, aLanguage) != "FBR_Y")
			{
				wUpd = @"UPDATE ID_FORBEARANCE SET VALIDTO = @BEFORSEC, LASTLYEDITEDAT = @NOW, LASTLYEDITEDBY = @U
										WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				wPar = new ParameterCollection(aDb);
				wPar.AddString("U", aUser);
				wPar.AddLong("IDDI", aIdDocumentItem);
				wPar.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
				wPar.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(wUpd, wPar);
				return;
			}

			string wgetLongSql = "SELECT ID_FORBEARANCE_SEQ.NEXTVAL FROM DUAL";
			string wget = @"SELECT * FROM ID_FORBEARANCE WHERE IDFORBEARANCE = @IDFBR";
			string wIns = @"INSERT INTO ID_FORBEARANCE (IDFORBEARANCE, IDDOCUMENTITEM, IDLISTFBR, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
									VALUES (@IDFBR, @IDDI, @IDLIST, @NOW, @MAXDATE, @U, @NOW)";
			wUpd = @"UPDATE ID_FORBEARANCE SET IDLISTFBR = @IDLIST, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDFORBEARANCE = @IDFBR";
			string wDel = @"UPDATE ID_FORBEARANCE SET VALIDTO = @BEFORSEC, LASTLYEDITEDAT = @NOW, LASTLYEDITEDBY = @U WHERE IDFORBEARANCE = @IDFBR";

			long wIdForbearance;
			DataTable wTable;
			// Same per-row pattern as the deviation save: 'Y' in REMOVED closes by ID, an unknown
			// ID inserts with a new sequence ID, and a known ID updates only when IDLISTFBR
			// differs.
			foreach (DataRow wRow in aForbearanceFlags.Rows)
			{
				wIdForbearance = Convert.ToInt64(wRow["IDFORBEARANCE"]);

				if (wRow["REMOVED"].ToString() == "Y")
				{
					wPar = new ParameterCollection(aDb);
					wPar.AddLong("IDFBR", wIdForbearance);
					wPar.AddString("U", aUser);
					wPar.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
					wPar.AddDateTime("NOW", DateTime.Now);
					aDb.ExecuteNonQuery(wDel, wPar);
				}
				else
				{
					wPar = new ParameterCollection(aDb);
					wPar.AddLong("IDFBR", wIdForbearance);
					wTable = new DataTable();
					// The lookup has no validity filter, so a closed row with this ID is updated
					// instead of inserted again.
					aDb.FillDataTable(wTable, wget, wPar);

					wPar = new ParameterCollection(aDb);
					wPar.AddString("U", aUser);
					wPar.AddLong("IDLIST", wRow["IDLISTFBR"]);
					wPar.AddDateTime("NOW", DateTime.Now);
					if (wTable.Rows.Count == 0)
					{
						wIdForbearance = aDb.GetLongResult(wgetLongSql, null);
						wPar.AddLong("IDDI", aIdDocumentItem);
						wPar.AddLong("IDFBR", wIdForbearance);
						wPar.AddDateTime("MAXDATE", Lib.sMaxDate);

						aDb.ExecuteNonQuery(wIns, wPar);
					}
					else
					{
						if (!wTable.Rows[0]["IDLISTFBR"].ToString().Equals(wRow["IDLISTFBR"].ToString()))
						{
							wPar.AddLong("IDFBR", wIdForbearance);
							aDb.ExecuteNonQuery(wUpd, wPar);
						}
					}
				}
			}
		}

		/// <summary>
		/// Uses this instance's DB and ID and returns the distinct list codes of the valid
		/// forbearance flags as numbers; null codes are skipped, a code that is not numeric text
		/// makes Convert.ToInt64 throw, and no flags give an empty array.
		/// </summary>
		public long[] GetPoleForbearanceFlags()
		{
			String wSql = @"SELECT DISTINCT FBR.CODE
								  FROM ID_FORBEARANCE F
								  JOIN RM_LIST FBR ON FBR.IDLIST = F.IDLISTFBR
								  WHERE F.IDDOCUMENTITEM = @IDDI
								  AND @NOW BETWEEN F.VALIDFROM AND F.VALIDTO";
			ParameterCollection wPar = new ParameterCollection(DB);
			wPar.AddLong("IDDI", ID);
			wPar.AddDateTime("NOW", DateTime.Now);
			DataTable wTable = new DataTable();
			DB.FillDataTable(wTable, wSql, wPar);
			List<long> result = new List<long>();
			foreach (DataRow wRow in wTable.Rows)
				if (wRow["CODE"] != DBNull.Value)
					result.Add(Convert.ToInt64(wRow["CODE"]));
			return result.ToArray();
        }
        #endregion Forbearance

        //Vraci datovou tabulku s convenants
        public static DataTable GetCovenants(DBLib aDb, long aIdDocument, string aLanguage)
        {
            // Covenants are read by document, not by document item. OTHERNAME overrides the list
            // name when set, and rows are ordered by VALIDFROM.
            string sql = @"SELECT C.IDCORPLIMITCOVENANT, C.IDCOVENANT, NVL(C.OTHERNAME, L." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @") NAME, L.NOTE,
								(SELECT DECODE(COUNT(1), 0, 'N', 'Y') 
								 FROM ID_COVENANTPARTNERREL R 
								 JOIN RM_DOCUMENTITEM DI ON R.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
								 JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = R.IDDOCUMENTITEM 
								 WHERE DI.IDDOCUMENTITEMSTATETYPE <> 4
									AND C.IDCORPLIMITCOVENANT = R.IDCORPLIMITCOVENANT AND CP.LOCALAPPROVED IS NOT NULL
									AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO
								) LOCALAPPROVED
								  FROM ID_CORPLIMITCOVENANT C 
								  JOIN RM_LIST L ON C.IDCOVENANT = L.IDLIST
								  WHERE C.IDDOCUMENT = @IDDOC AND 
										@NOW BETWEEN C.VALIDFROM AND C.VALIDTO 
								  ORDER BY C.VALIDFROM";
            ParameterCollection wPar = new ParameterCollection(aDb);
            wPar.AddLong("IDDOC", aIdDocument);
            wPar.AddDateTime("NOW", DateTime.Now);
            DataTable wTable = new DataTable();
            aDb.FillDataTable(wTable, sql, wPar);
            return wTable;
        }
		//Vraci pripadny radek z ciselniku (IDLIST, CODE, NAME, IDLIST1) na zaklade idcorplimitcovenant convenantu
		public static DataRow GetCovenantList(DBLib aDb, long aIdCovenant, string aLanguage)
		{
			// Reads one covenant with its list row and has no validity filter, so a closed
			// covenant is still found.
			string sql = @"SELECT L.IDLIST, L.CODE, NVL(C.OTHERNAME, L." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @") NAME, L.NOTE, L.IDLIST1 
								  FROM ID_CORPLIMITCOVENANT C JOIN RM_LIST L ON (C.IDCOVENANT = L.IDLIST) 
								  WHERE C.IDCORPLIMITCOVENANT = @IDCOV";
			ParameterCollection wPar = new ParameterCollection(aDb);
			wPar.AddLong("IDCOV", aIdCovenant);
			DataTable wTable = new DataTable();
			aDb.FillDataTable(wTable, sql, wPar);
			// An ID with no matching covenant leaves the table empty and Rows[0] throws.
			return wTable.Rows[0];
		}

	}
}
