/*
 * Implements workflow actions for a limit document item, working directly on dated database rows.
 * A row counts as current when the moment of the call lies between its VALIDFROM and VALIDTO. Rows
 * are ended by moving VALIDTO back, not deleted. Property changes are recorded as shift rows that
 * keep the original value. Request types are saved as the difference against the previously
 * approved limit. Summary limits are recounted according to the item type and section. Verifier
 * assignments (folder user type 4) are created by CommitToProc, narrowed by Accept and ended by
 * TurnBack, and the Can* checks read those same rows. The instance methods share the mSqlString
 * field, so each query overwrites the text of the one before.
 */
using cz.belletix.db;
using System;
using System.Collections.Generic;
using System.Data;

namespace cz.belletix.ISRCorporateBase
{
	public partial class isrLimit : isrDocumentItem
	{
		public void SetAutomat(string automat)
		{
			// The string is passed on unchanged, as a bool-char property. No conversion or
			// validation happens here.
			SaveProperty("ISMANUALLYSET", automat.ToString(), PROPERTYVALUETYPE_BOOLCHAR);
		}

		public void SetAutomatWithRecount(string automat)
		{
			// The flag is saved first. Then the internal summary limit of this limit's section is
			// recounted as of the current time, with no NWU id.
			SetAutomat(automat);
			RecountSummaryLimit(DB, IdDocument, LimitSection, SUMMARY_LIMITTYPE_INTERNAL, null, DateTime.Now);
		}

		/// <summary>
		/// Returns true only if all of these hold: the step is a risk step, a previously approved
		/// limit exists, a last BUSS-approved limit exists, this limit's New is not above the
		/// previous approved New, and the business-approved New is above it. For example, with
		/// previous 100 and BUSS 150, a New of 100 gives true and a New of 120 gives false.
		/// </summary>
		public bool IsRiscStoppedInsrease(string aStepCode)
		{
			if (!isrEssApprovalFolder.IsRiscStep(aStepCode)) return false;

			isrLimit limit = GetPreviousApprovedLimitByUID(DB, LimitUID, IdDocument);
			isrLimit busLimit = GetLastBussRiscApprovedLimitByUID(DB, LimitUID, "BUSS");

			if (busLimit == null) return false;
			if (limit == null) return false;

			return this.New <= limit.New && busLimit.New > limit.New;
		}

		/// <summary>
		/// Records a big shift, a small shift, or both for one column when its value changes. An
		/// existing shift keeps the original value it first stored. The shift is removed if the new
		/// value equals that original. Otherwise it is removed and saved again with the same
		/// original value.
		/// </summary>
		private void SetPropertyShift(bool aBigShift, bool aSmallShift, DataTable aSavedShifts, string aTableName, string aColumnName,
										long aIdObject, long aSmallShiftType, string aValueType, object aSavedValue, object aNewValue, string aUser)
		{
			float savedFloatValue = 0;
			float newFloatValue = 0;
			bool floatParse = false;

			// If both values are null there is nothing to compare, so no shift is touched.
			if (aSavedValue == null && aNewValue == null) return;

			// A null value is read as 0 here, so null against "0" counts as no change. DBNull
			// converts to an empty string, which fails float parsing and falls through to the
			// string comparison below.
			if (float.TryParse((aSavedValue ?? 0).ToString(), out savedFloatValue))
			{
				if (float.TryParse((aNewValue ?? 0).ToString(), out newFloatValue))
				{
					floatParse = true;
					// Values are compared numerically, so "1.0" and "1" count as equal and no
					// shift is written.
					if (savedFloatValue.Equals(newFloatValue))
						return;
				}
			}
			if (!floatParse)
			{
				// This text comparison runs only when one side is not a number; nulls become empty
				// strings, so null against an empty string also counts as unchanged.
				if ((aSavedValue ?? string.Empty).ToString().Equals((aNewValue ?? string.Empty).ToString()))
					return;
			}

			DataRow[] rows;
			if (aBigShift)
			{
				// Big shifts always use IDSHIFTTYPE 1. Only the first matching row of the
				// preloaded shift table is consulted.
				rows = aSavedShifts.Select("COLUMNNAME = '" + aColumnName + "' AND IDSHIFTTYPE = 1");
				if (rows.Length == 0)
				{
					// A first shift stores the value as it was before the change. A missing saved
					// value leaves no shift at all.
					if (aSavedValue != null && aSavedValue != DBNull.Value)
						SaveShiftProperty(DB, IdDocument, aTableName, aColumnName, aIdObject, SHIFTTYPE_BIG, aValueType, aSavedValue, aUser);
				}
				else
				{
					float origSavedValue = 0;
					bool origSavedValueIsFloat = false;
					// The stored original is compared as a float only when the saved and new
					// values were both numeric. Its column name is composed as ORIGINAL plus the
					// value type plus VALUE.
					if (floatParse && float.TryParse(rows[0]["ORIGINAL" + aValueType + "VALUE"].ToString(), out origSavedValue))
					{ origSavedValueIsFloat = true; }

					if ((origSavedValueIsFloat && origSavedValue.Equals(newFloatValue))
						|| (!origSavedValueIsFloat && rows[0]["ORIGINAL" + aValueType + "VALUE"].ToString().Equals((aNewValue ?? string.Empty).ToString())))
						RemoveShiftProperty(DB, aTableName, aColumnName, aIdObject, SHIFTTYPE_BIG, aUser);
					else
					{
						// Stary shift musi byt smazan a je nahrazen novym
						RemoveShiftProperty(DB, aTableName, aColumnName, aIdObject, SHIFTTYPE_BIG, aUser);
						// The original value is written again from the old row rather than from
						// aSavedValue. This preserves the value from before the first change
						// across repeated edits.
						SaveShiftProperty(DB, IdDocument, aTableName, aColumnName, aIdObject, SHIFTTYPE_BIG, aValueType, rows[0]["ORIGINAL" + aValueType + "VALUE"], aUser);
					}
				}
			}

			if (aSmallShift)
			{
				// The small shift follows the same rules as the big one, but its shift type id
				// comes from the caller.
				rows = aSavedShifts.Select("COLUMNNAME = '" + aColumnName + "' AND IDSHIFTTYPE = " + aSmallShiftType.ToString());
				if (rows.Length == 0)
				{
					if (aSavedValue != null && aSavedValue != DBNull.Value)
						SaveShiftProperty(DB, IdDocument, aTableName, aColumnName, aIdObject, aSmallShiftType, aValueType, aSavedValue, aUser);
				}
				else
				{
					float origSavedValue = 0;
					bool origSavedValueIsFloat = false;
					if (floatParse && float.TryParse(rows[0]["ORIGINAL" + aValueType + "VALUE"].ToString(), out origSavedValue))
					{ origSavedValueIsFloat = true; }

					if ((origSavedValueIsFloat && origSavedValue.Equals(newFloatValue))
						|| (!origSavedValueIsFloat && rows[0]["ORIGINAL" + aValueType + "VALUE"].ToString().Equals((aNewValue ?? string.Empty).ToString())))
						RemoveShiftProperty(DB, aTableName, aColumnName, aIdObject, aSmallShiftType, aUser);
					else
					{
						// Stary shift musi byt smazan a je nahrazen novym
						RemoveShiftProperty(DB, aTableName, aColumnName, aIdObject, aSmallShiftType, aUser);
						SaveShiftProperty(DB, IdDocument, aTableName, aColumnName, aIdObject, aSmallShiftType, aValueType, rows[0]["ORIGINAL" + aValueType + "VALUE"], aUser);
					}
				}
			}
		}

		private DataTable GetLimitPartners()
		{
			// An unsaved item (id not positive) yields null rather than an empty table.
			if (mID <= 0) return null;

			DataTable dt = new DataTable();
			// Only whole-limit partner links (relation type 1, no sublimit) valid now are
			// returned. For partner types 1 and 3 the name and ident come from NAME and
			// IDENTNUMBER. Type 4 applies the same rule to IDPARTNERTYPE2. Any other type uses
			// surname plus first name and IDENTIFICATIONNUMBER. The inner join on
			// ID_CORPLIMITPROPERTY drops every partner if the item has no property row. The left
			// join keeps partners whose risk country code has no match.
			mSqlString = @"SELECT P.IDPARTNER, P.IDPARTNERTYPE, P.CODE, P.COUNTRY_OF_RISK, CRI.IDCOUNTRY ID_COUNTRY_OF_RISK, P.COCONUT,
							DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNERNAME, 
							DECODE(P.IDPARTNERTYPE, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, 4, DECODE(P.IDPARTNERTYPE2, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, P.IDENTIFICATIONNUMBER), P.IDENTIFICATIONNUMBER) PARTNERIDENT,
							DECODE(CP.LOCALAPPROVED, NULL, 'N', 'Y') LOCALAPPROVED,
							REL.REG_SMLUV
							FROM ID_CORPLIMITPARTNERREL REL 
							JOIN RM_PARTNER P ON REL.IDPARTNER = P.IDPARTNER
							JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = REL.IDDOCUMENTITEM
							LEFT JOIN RM_COUNTRY CRI ON CRI.CODE = P.COUNTRY_OF_RISK
							WHERE REL.IDDOCUMENTITEM = @IDDI AND REL.IDCORPLIMITPARTNERRELTYPE = 1 AND REL.IDCORPSUBLIMIT IS NULL 
							AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO 
							ORDER BY PARTNERNAME";

			ParameterCollection pars = new ParameterCollection(DB);
			pars.AddLong("IDDI", mID);
			pars.AddDateTime("NOW", DateTime.Now);

			DB.FillDataTable(dt, mSqlString, pars);

			return dt;
		}

		private void GetRequestTypes()
		{
			// The list is created before the id check, so an unsaved item ends up with an empty
			// list rather than null.
			mIdRequestTypes = new List<long>();
			if (mID <= 0) return;

			DataTable dt = new DataTable();
			mSqlString = @"SELECT R.IDLIST FROM ID_REQUESTDESCRIPTION R  
							JOIN RM_LIST l ON L.IDLIST = R.IDLIST
							WHERE R.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO ORDER BY L.ORDERNUM";

			ParameterCollection pars = new ParameterCollection(DB);
			pars.AddLong("IDDI",  ID);
			pars.AddDateTime("NOW", DateTime.Now);

			DB.FillDataTable(dt, mSqlString, pars);

			foreach (DataRow row in dt.Rows)
			{
				mIdRequestTypes.Add(Convert.ToInt64(row["IDLIST"]));
			}
		}

		public static string GetRequestTypesString(DBLib aDb, long aIdDocumentItem, string aLanguage)
		{
			List<string> requestTypes = new List<string>();
			DataTable dt = new DataTable();
			// A language of exactly "CZ" selects NAME; any other value selects NAMEENG.
			string sqlStr = @"SELECT R.IDLIST, L." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" AS NAME FROM ID_REQUESTDESCRIPTION R  
							JOIN RM_LIST l ON L.IDLIST = R.IDLIST
							WHERE R.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO ORDER BY L.ORDERNUM";

			ParameterCollection pars = new ParameterCollection(aDb);
			pars.AddLong("IDDI", aIdDocumentItem);
			pars.AddDateTime("NOW", DateTime.Now);

			aDb.FillDataTable(dt, sqlStr, pars);

			foreach (DataRow row in dt.Rows)
			{
				requestTypes.Add(row["NAME"].ToString());
			}

			// A single name is returned bare. Otherwise the names are joined with ", " and wrapped
			// in double quotes; for example, A and B give "A, B" in quotes. No rows give just the
			// two quote characters.
			if (requestTypes.Count == 1)
				return requestTypes[0];
			else
				return "\"" + String.Join(", ", requestTypes.ToArray()) + "\"";

		}

		public static bool IsRequestTypesNoChange(DBLib aDb, long aIdDocumentItem)
		{
			// Counts current request types whose list code is C_TC_RQ14 or C_TC_RQ19; any match
			// returns true.
			string sqlStr = @"SELECT COUNT(1) FROM ID_REQUESTDESCRIPTION R  
							JOIN RM_LIST l ON L.IDLIST = R.IDLIST
							WHERE R.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO AND L.CODE IN ('C_TC_RQ14','C_TC_RQ19')";

			ParameterCollection pars = new ParameterCollection(aDb);
			pars.AddLong("IDDI", aIdDocumentItem);
			pars.AddDateTime("NOW", DateTime.Now);

			return aDb.GetLongResult(sqlStr, pars) > 0;

		}
		
		private void SaveRequestTypes(string aUser, bool aBigShift, bool aSmallShift, long aSmallShiftType, isrLimit aBeforeLimit)
		{
			string sqlNewRequestType = @"INSERT INTO ID_REQUESTDESCRIPTION (IDREQUESTDESCRIPTION, IDDOCUMENTITEM, IDLIST, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
									VALUES (ID_REQUESTDESCRIPTION_SEQ.NEXTVAL, @IDDI, @IDL, @NOW, @MAXDATE, @U, @NOW)";
			// With a previous limit, only the difference is written. For example, previous {1,2}
			// and current {2,3} closes 1, inserts 3 and leaves 2 untouched. Without a previous
			// limit, every current type is inserted.
			if (aBeforeLimit != null)
			{
				string sqlChangeRequestType = @"UPDATE ID_REQUESTDESCRIPTION SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
										WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDLIST = @IDL";

				//update to before
				foreach (long preIdr in aBeforeLimit.IdRequestTypes)
				{
					if (!IdRequestTypes.Contains(preIdr))
					{
						ParameterCollection pars = new ParameterCollection(DB);
						pars.AddLong("IDDI", ID);
						pars.AddLong("IDL", preIdr);
						pars.AddString("U", aUser);
						// The row is ended one second before now, so the @NOW validity filter no
						// longer treats it as current.
						pars.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
						pars.AddDateTime("NOW", DateTime.Now);

						DB.ExecuteNonQuery(sqlChangeRequestType, pars);
					}
				}

				foreach (long posIdr in IdRequestTypes)
				{
					if (!aBeforeLimit.IdRequestTypes.Contains(posIdr))
					{
						ParameterCollection pars = new ParameterCollection(DB);
						pars.AddLong("IDDI", ID);
						pars.AddLong("IDL", posIdr);
						pars.AddDateTime("MAXDATE", Lib.sMaxDate);
						pars.AddString("U", aUser);
						pars.AddDateTime("NOW", DateTime.Now);

						// New rows run from now to the library's maximum date. Each statement
						// takes its own DateTime.Now, so timestamps may differ slightly between
						// rows.
						DB.ExecuteNonQuery(sqlNewRequestType, pars);
					}
				}
			}
			else
			{
				foreach (long idr in IdRequestTypes)
				{
					ParameterCollection pars = new ParameterCollection(DB);
					pars.AddLong("IDDI", ID);
					pars.AddLong("IDL", idr);
					pars.AddDateTime("MAXDATE", Lib.sMaxDate);
					pars.AddString("U", aUser);
					pars.AddDateTime("NOW", DateTime.Now);

					DB.ExecuteNonQuery(sqlNewRequestType, pars);
				}
			}
		}

		// Metoda pro ovlivneni navaznych limitu limitu podle ovlivneni mimo tento objekt 
		//(napr. sloucenim ovlivni se vsechny limity - i jine nez jen tento - daneho klienta)
		public void LimitChange(long aIdDocument, string aUser, DateTime aDateForRate)
		{
			long idDTy = IdDocumentItemType;

			// The item type decides which summary limits are recounted. Types 100800 and 100802
			// recount internal and FX in the limit's own section, and 100802 is scoped to its NWU.
			// Any unlisted type recounts nothing.
			switch (idDTy)
			{
				case 100800:
					RecountSummaryLimit(DB, aIdDocument, LimitSection, SUMMARY_LIMITTYPE_INTERNAL, null, aDateForRate);
					RecountSummaryLimit(DB, aIdDocument, LimitSection, SUMMARY_LIMITTYPE_FX, null, aDateForRate);
					break;
				case 100802:
					RecountSummaryLimit(DB, aIdDocument, LimitSection, SUMMARY_LIMITTYPE_INTERNAL, IdNWU, aDateForRate);
					RecountSummaryLimit(DB, aIdDocument, LimitSection, SUMMARY_LIMITTYPE_FX, IdNWU, aDateForRate);
					break;
				case 100801:
					// In the RZBG and RBIG sections only the risk summary is recounted, and only
					// for internal or FX limits. Other sections recount their own risk summary
					// plus this limit type in both RZBG and RBIG.
					if (LimitSection == LIMITSECTION_RZBG || LimitSection == LIMITSECTION_RBIG)
					{
						if (LimitTypeCode == SUMMARY_LIMITTYPE_INTERNAL || LimitTypeCode == SUMMARY_LIMITTYPE_FX)
						{
							RecountSummaryLimit(DB, aIdDocument, LimitSection, SUMMARY_LIMITTYPE_RISK, null, aDateForRate);
						}
					}
					else
					{
						RecountSummaryLimit(DB, aIdDocument, LimitSection, SUMMARY_LIMITTYPE_RISK, null, aDateForRate);
						RecountSummaryLimit(DB, aIdDocument, LIMITSECTION_RZBG, LimitTypeCode, null, aDateForRate);
						RecountSummaryLimit(DB, aIdDocument, LIMITSECTION_RBIG, LimitTypeCode, null, aDateForRate);
					}
					break;
				case 100803:
					// Like the non-group branch of 100801, but the risk summary is scoped to the
					// limit's NWU.
					RecountSummaryLimit(DB, aIdDocument, LimitSection, SUMMARY_LIMITTYPE_RISK, IdNWU, aDateForRate);
					RecountSummaryLimit(DB, aIdDocument, LIMITSECTION_RZBG, LimitTypeCode, null, aDateForRate);
					RecountSummaryLimit(DB, aIdDocument, LIMITSECTION_RBIG, LimitTypeCode, null, aDateForRate);
					break;
				default:
					break;
			}

			// For types 100800 and 100802, current overdrawing rows are ended for partners that no
			// longer have a current whole-limit link on any non-canceled item of the document.
			if (IdDocumentItemType == 100800 || IdDocumentItemType == 100802)
			{
				mSqlString = @"UPDATE ID_OVERDRAWING SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
								WHERE IDDOCUMENT = @IDDOC AND @NOW BETWEEN VALIDFROM AND VALIDTO 
								AND IDPARTNER NOT IN (SELECT REL.IDPARTNER FROM ID_CORPLIMITPARTNERREL REL 
														JOIN RM_DOCUMENTITEM DI ON REL.IDDOCUMENTITEM = DI.IDDOCUMENTITEM 
														JOIN RM_DOCUMENTITEMSTATETYPE DIST ON DIST.IDDOCUMENTITEMSTATETYPE = DI.IDDOCUMENTITEMSTATETYPE
														WHERE DI.IDDOCUMENT = @IDDOC AND REL.IDCORPLIMITPARTNERRELTYPE = 1 
														AND DIST.CODE <> 'CANCELED' AND REL.IDCORPSUBLIMIT IS NULL 
														AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO)";
				ParameterCollection pars = new ParameterCollection(DB);
				pars.AddLong("IDDOC", IdDocument);
				pars.AddString("U", aUser);
				pars.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
				pars.AddDateTime("NOW", DateTime.Now);

				DB.ExecuteNonQuery(mSqlString, pars);
			}
		}

		private void ChangeLimitName(long aIdLimitDest)
		{
			// Copies this limit's Name onto another document item. The current item's row is not
			// changed.
			mSqlString = "UPDATE RM_DOCUMENTITEM SET NAME = @N WHERE IDDOCUMENTITEM = @IDDI";
			ParameterCollection pc = new ParameterCollection(DB);
			pc.AddString("N", Name);
			pc.AddLong("IDDI", aIdLimitDest);
			DB.ExecuteNonQuery(mSqlString, pc);
		}

		public static bool CheckNWUSection(DBLib aDb, long aIdDocument, object aIdNWU, long aIdUser, string aUser)
		{
			ParameterCollection pars = new ParameterCollection(aDb);
			// Counts items of the document, excluding state 4, whose current section is NWU, whose
			// limit type is the internal summary type and whose current IDNWU matches. The summary
			// type code is concatenated into the query text.
			string sqlStr = @"SELECT COUNT(1) FROM RM_DOCUMENTITEM DI 
						   JOIN ID_VALUE VLS ON (VLS.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VLS.VALIDFROM AND VLS.VALIDTO AND VLS.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')) 
						   JOIN ID_VALUE VLT ON (VLT.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VLT.VALIDFROM AND VLT.VALIDTO AND VLT.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDLIMITTYPE')) 
						   JOIN RM_LIST LT ON (LT.IDLIST = VLT.NUMERICVALUE) 
						   JOIN ID_VALUE VNWU ON (VNWU.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VNWU.VALIDFROM AND VNWU.VALIDTO AND VNWU.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDNWU')) 
						   WHERE DI.IDDOCUMENT = @IDDOC AND VLS.STRINGVALUE = 'NWU' AND LT.CODE = '" + SUMMARY_LIMITTYPE_INTERNAL + @"' AND VNWU.NUMERICVALUE = @IDNWU AND DI.IDDOCUMENTITEMSTATETYPE <> 4";

			pars.AddLong("IDNWU", aIdNWU);
			pars.AddLong("IDDOC", aIdDocument);
			pars.AddDateTime("NOW", DateTime.Now);

			long ret = aDb.GetLongResult(sqlStr, pars);

			// An existing section returns true at once. Otherwise the result comes from creating
			// the NWU summary limits.
			if (ret != 0) return true;

			// Zalozit sekci v pripade, ze neexistuje
			return isrLimitOverView.CreateSummaryLimits(aDb, aIdDocument, isrLimit.LIMITSECTION_NWU, aIdNWU, aIdUser, aUser);
		}

		public bool CanCommitToProc()
		{
			mSqlString = "SELECT COUNT(1) FROM RM_PRODUCTEXPERTDEPT WHERE IDLISTPRODUCT = @IDPRODUCT AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			ParameterCollection pars = new ParameterCollection(DB);
			pars.AddLong("IDPRODUCT", IdProduct);
			pars.AddDateTime("NOW", DateTime.Now);
			// Committing requires the product to have a currently valid expert department.
			if (DB.GetLongResult(mSqlString, pars) == 0) return false;

			// Nemuze uz pokud je v procesu odstartovany, predtim muze prohledat
			mSqlString = "SELECT COUNT(1) FROM RM_FOLDERUSER WHERE IDDOCUMENTITEM = @IDDI AND IDFOLDERUSERTYPE = 4";
			pars = new ParameterCollection(DB);
			pars.AddLong("IDDI", mID);
			return DB.GetLongResult(mSqlString, pars) == 0;
		}

		public bool CanAccept(long aIdUser)
		{
			mSqlString = "SELECT IDUSER FROM RM_FOLDERUSER " +
							" WHERE IDDOCUMENTITEM = @IDDI AND IDFOLDERUSERTYPE = 4 " + // ISR_FOLDERUSERTYPE_LIMITREQUESTVERIFIER
							@" AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			ParameterCollection pars = new ParameterCollection(DB);
			pars.AddLong("IDDI", mID);
			pars.AddDateTime("NOW", DateTime.Now);

			DataTable dt = new DataTable();
			DB.FillDataTable(dt, mSqlString, pars);

			DataRow[] rows = dt.Select("IDUSER IN (" + aIdUser.ToString() + ")");

			// True only when more than one verifier is current and the user is one of them. After
			// Accept closes the others, the same user gets false.
			return dt.Rows.Count > 1 && rows.Length == 1;
		}

		public bool CanTurnBack(long aIdUser)
		{
			mSqlString = "SELECT COUNT(1) FROM RM_FOLDERUSER " +
							" WHERE IDDOCUMENTITEM = @IDDI AND IDFOLDERUSERTYPE = 4 " + // ISR_FOLDERUSERTYPE_LIMITREQUESTVERIFIER
							@" AND IDUSER = @IDUSER AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			ParameterCollection pars = new ParameterCollection(DB);
			pars.AddLong("IDDI", mID);
			pars.AddLong("IDUSER", aIdUser);
			pars.AddDateTime("NOW", DateTime.Now);

			// Requires exactly one current verifier row for this user on this item.
			return DB.GetLongResult(mSqlString, pars) == 1;
		}

		public bool CanEditLimit(long aIdUser)
		{
			// The checks run in order and the first failing one decides the result. Locally
			// approved 100800/100802 items, RZBG/RBIG sections and RECZ items of type 100801 are
			// never editable.
			if (IdDocumentItemType == 100800 || IdDocumentItemType == 100802)
			{
				// Pokud uz na nem bylo provedeno lokalni schvaleni tak se upravovat nesmi
				if (IsLocalApproved)
				{
					return false;
				}
			}
			if (LimitSection == LIMITSECTION_RZBG || LimitSection == LIMITSECTION_RBIG)
			{
				return false;
			}
			if (this.LimitSection == LIMITSECTION_RECZ && IdDocumentItemType == 100801) 
			{
				return false;
			}
			// A current verifier may edit without the folder, state and workflow-step checks
			// below.
			if (CanTurnBack(aIdUser)) return true; // pokud je neschvalovatel tak muze i kdyz je mimo kroky WF
			// Jinak -- Nemuze upravit pokud nema prava na editaci kompletu
			isrEssApprovalFolder folder = new isrEssApprovalFolder(DB, mWfDB, isrFolder.GetIdFolderOfDocument(DB, IdDocument), mLanguage);
			if (!folder.CanEditFolderDocuments(aIdUser)) return false;
			// Nemuze upravit pokud neni procesni strukturou nadzen, nebo v jinem tymu
			if (folder.IdFolderOwner != aIdUser && !RM.UserDb.IsUsersInSameTeam(DB, aIdUser, folder.IdFolderOwner)) return false;
			// Nelze upravovat pokud je kompletka skonci nebo ve stavu 'Ceka', 'Odlozena'
			if (folder.StateCode != "INPROCESS") return false;
			isrLimitOverView llo = new isrLimitOverView(DB, IdDocument, mLanguage);
			// Pokud prechazi z 'rozpracovanosti' tak nemuze editovat
			if (llo.DocumentStateCode != "INPROCESS" ||
				// lze-li editovat i LO, pak jsou i limity ok, jinak ne
				!llo.CanEditLimits(aIdUser)) return false;
			// Muze editovat pokud je v kroku WF, ktery je mu povolen
			if (!RM.UserDb.IsUserInGroup(DB, aIdUser, isrFolder.GetAllowedCurrentStepUserGroup(DB, mWfDB, folder.ID))) return false;

			return true;

		}
		public bool DraftVisible()
		{
			return true;
		}
		public void CommitToProc(string aUser)
		{
			// One verifier row (type 4) is inserted for every member of each user group currently
			// registered as expert department for the product. Each row is valid from now to the
			// maximum date.
			mSqlString = @"INSERT INTO RM_FOLDERUSER 
								(IDFOLDERUSER, IDUSER, IDFOLDER, IDFOLDERUSERTYPE, IDDOCUMENT, IDDOCUMENTITEM, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
						   SELECT RM_FOLDERUSER_SEQ.NEXTVAL, UIG.IDUSER, @IDFOLDER, 4, @IDDOC, @IDDI, @NOW, @MAXDATE, @U, @NOW 
						   FROM RM_USERINGROUP UIG 
						   JOIN RM_PRODUCTEXPERTDEPT PED ON (PED.IDUSERGROUP = UIG.IDUSERGROUP AND @NOW BETWEEN PED.VALIDFROM AND PED.VALIDTO) 
						   WHERE PED.IDLISTPRODUCT = @IDPRODUCT";
			ParameterCollection pars = new ParameterCollection(DB);
			pars.AddLong("IDFOLDER", isrFolder.GetIdFolderOfDocument(DB, IdDocument));
			pars.AddLong("IDDOC", IdDocument);
			pars.AddLong("IDDI", mID);
			pars.AddDateTime("MAXDATE", Lib.sMaxDate);
			pars.AddString("U", aUser);
			pars.AddLong("IDPRODUCT", IdProduct);
			pars.AddDateTime("NOW", DateTime.Now);

			DB.ExecuteNonQuery(mSqlString, pars);
		}
		public void Accept(long aIdUser, string aUser)
		{
			// Ends every other current verifier row of this item at exactly now, leaving the
			// accepting user as the only current verifier.
			mSqlString = @"UPDATE RM_FOLDERUSER 
						   SET VALIDTO = @NOW, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
						   WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO 
						   AND IDFOLDERUSERTYPE = 4 AND IDUSER <> @IDUSER";
			ParameterCollection pars = new ParameterCollection(DB);
			pars.AddLong("IDDI", mID);
			pars.AddLong("IDUSER", aIdUser);
			pars.AddString("U", aUser);
			pars.AddDateTime("NOW", DateTime.Now);

			DB.ExecuteNonQuery(mSqlString, pars);
		}

		public void TurnBack(long aIdUser, string aUser)
		{
			// Ends only this user's current verifier row. Other verifiers stay current.
			mSqlString = @"UPDATE RM_FOLDERUSER 
						   SET VALIDTO = @NOW, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
						   WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO 
						   AND IDFOLDERUSERTYPE = 4 AND IDUSER = @IDUSER";
			ParameterCollection pars = new ParameterCollection(DB);
			pars.AddLong("IDDI", mID);
			pars.AddLong("IDUSER", aIdUser);
			pars.AddString("U", aUser);
			pars.AddDateTime("NOW", DateTime.Now);

			DB.ExecuteNonQuery(mSqlString, pars);
		}

		public bool CanNewConditions()
		{
			// True when the product currently appears as the old product of a type 1 substitution.
			mSqlString = @"SELECT COUNT(1) FROM ID_PRODUCTSUBST 
							WHERE IDPRODUCTOLD = @IDP AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPRODUCTSUBSTTYPE = 1";

			ParameterCollection pars = new ParameterCollection(DB);
			pars.AddLong("IDP", IdProduct);
			pars.AddDateTime("NOW", DateTime.Now);

			return DB.GetLongResult(mSqlString, pars) > 0;
		}

		public bool ExistNewCondReport()
		{
			// The check is delegated to the database package function; any positive result counts
			// as existing.
			mSqlString = "SELECT RM_Corporate_pkg.ExistNewCondReport(@ID) FROM DUAL";
			ParameterCollection pars = new ParameterCollection(DB);
			pars.AddLong("ID", ID);

			return DB.GetLongResult(mSqlString, pars) > 0;

		}
	}
}
