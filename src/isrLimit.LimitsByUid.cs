/*
 * Keeps a limit's per-sublimit maturity, availability or pricing attributes up to date in the
 * database, and offers static lookups from limit UIDs and document items to related limits,
 * documents, sections, tasks and partners. WriteLcValueToAttrFrame walks the given sublimit rows.
 * For each one it either rewrites the attributes in the attribute groups already linked to that
 * sublimit, or it creates a new group, its partner links and a first attribute from the product's
 * allowed group types. When the big or small shift flag is set, changed values and new groups are
 * recorded as shifts. Each static lookup runs one parameterised query, and the "latest" lookups
 * take the highest document item id through an ordered subquery filtered by ROWNUM.
 */
using System;
using System.Text.RegularExpressions;
using System.Data;

using cz.belletix.db;
using cz.belletix.isor.Utils;

namespace cz.belletix.ISRCorporateBase
{
	public partial class isrLimit : isrDocumentItem
	{
		#region shifts
		/// <summary>
		/// Writes one value kind into the attribute groups of every row in aSublimits. Each row
		/// must have IDCORPSUBLIMIT, IDSUBLIMITPRODUCT and the column named by TypeStr. All writes
		/// use DateTime.Now taken at each call, so validity timestamps within one run can differ
		/// slightly.
		/// </summary>
		protected void WriteLcValueToAttrFrame(LC_VALUETYPE type, DataTable aSublimits, bool aBigShift, bool aSmallShift, long aSmallShiftType, string user)
		{
			DataTable ShiftAttributes = null;
			string Value = string.Empty;
			string TypeStr = "";
			// Picks the starting value and the column name used to read the other sublimits'
			// values later. Any other enum member throws NotImplementedException before anything
			// is written.
			switch (type)
			{
				case LC_VALUETYPE.MATURITY:
					Value = Format.DateToStringShortSafe(this.Maturity);
					TypeStr = "MATURITY";
					break;
				case LC_VALUETYPE.AVAILABILITY:
					Value = Format.DateToStringShortSafe(this.Availability);
					TypeStr = "AVAILABILITY";
					break;
				case LC_VALUETYPE.PRICING:
					Value = this.Pricing;
					TypeStr = "PRICING";
					break;
				default:
					throw new NotImplementedException();
			}

			// Shift attributes are loaded once per call and passed to every SetAttributeShift call
			// below. They stay null when neither flag is set.
			if (aBigShift || aSmallShift)
			{
				ShiftAttributes = GetShiftAttributes(DB, ID);
			}

			ParameterCollection PC = null;
			string sSQl = string.Empty;
			foreach (DataRow row in aSublimits.Rows)
			{
				// Dates come from each sublimit row, so maturity and availability can differ per
				// sublimit. Pricing keeps this.Pricing for every row.
				if (type != LC_VALUETYPE.PRICING)
					Value = Format.DateToStringShortSafe(row[TypeStr]);

				PC = new ParameterCollection(DB);
				// The enum name is spliced into the column name, for example MATURITY gives
				// AT.IS_MATURITY. The query finds the currently valid groups of this document item
				// that are linked to this sublimit through partner relation type 1. The LEFT JOIN
				// leaves IDCORPLIMITATTRIBUTE null where no current attribute exists yet.
				sSQl = @"SELECT DISTINCT G.IDCORPLIMITATTRGROUP, AT.IDLIMATTRIBUTETYPE, A.IDCORPLIMITATTRIBUTE, A.VALUE
					FROM ID_LIMATTRIBUTETYPE AT 
					JOIN ID_LIMATTRGROUPTYPE GT ON GT.IDLIMATTRGROUPTYPE = AT.IDLIMATTRGROUPTYPE
					JOIN ID_CORPLIMITATTRGROUP G ON GT.IDLIMATTRGROUPTYPE = G.IDLIMATTRGROUPTYPE
					JOIN ID_ATTRGROUPPARTNERREL R ON R.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP
					JOIN ID_CORPLIMITPARTNERREL P ON P.IDDOCUMENTITEM = G.IDDOCUMENTITEM AND P.IDPARTNER = R.IDPARTNER
					LEFT JOIN ID_CORPLIMITATTRIBUTE A ON AT.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE 
						AND G.IDCORPLIMITATTRGROUP = A.IDCORPLIMITATTRGROUP AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO
					WHERE G.IDDOCUMENTITEM = @IDDI AND AT.IS_" + type + @" = 1 AND P.IDCORPLIMITPARTNERRELTYPE = 1
					AND R.IDCORPSUBLIMIT = @IDSL AND P.IDCORPSUBLIMIT = @IDSL 
					AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO
					AND @NOW BETWEEN AT.VALIDFROM AND AT.VALIDTO 
					AND @NOW BETWEEN GT.VALIDFROM AND GT.VALIDTO
					AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO 
					AND @NOW BETWEEN P.VALIDFROM AND P.VALIDTO";
				PC.AddLong("IDDI", ID);
				PC.AddLong("IDSL", row["IDCORPSUBLIMIT"]);
				PC.AddDateTime("NOW", DateTime.Now);
				DataTable dt = new DataTable();
				DB.FillDataTable(dt, sSQl, PC);

				// Existing groups are updated in place. Only when none is found does the code fall
				// through to group creation.
				if (dt.Rows.Count > 0)
				{
					sSQl = "UPDATE ID_CORPLIMITATTRIBUTE SET VALUE = @VAL, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDCORPLIMITATTRIBUTE = @IDA";
					string sInsert = @"INSERT INTO ID_CORPLIMITATTRIBUTE (IDCORPLIMITATTRIBUTE, IDCORPLIMITATTRGROUP, IDLIMATTRIBUTETYPE, VALUE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
							VALUES (ID_CORPLIMITATTRIBUTE_SEQ.NEXTVAL, @IDAG, @IDAT, @VAL, @NOW, @MAXDATE, @U, @NOW)";
					// Lists the other sublimits currently sharing the same group, so that a group
					// is not left pointing at sublimits whose value no longer matches.
					string sSQLOSlim = "SELECT DISTINCT IDCORPSUBLIMIT FROM ID_ATTRGROUPPARTNERREL WHERE IDCORPLIMITATTRGROUP = @IDG AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDCORPSUBLIMIT <> @IDSL";
					// Ends a relation one second before now, so it no longer satisfies the "@NOW
					// BETWEEN VALIDFROM AND VALIDTO" filters used everywhere here.
					string sEndTime = @"UPDATE ID_ATTRGROUPPARTNERREL SET VALIDTO = @BEFORSEC WHERE IDCORPLIMITATTRGROUP = @IDG AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDCORPSUBLIMIT = @IDSL";

					foreach (DataRow roww in dt.Rows)
					{
						PC = new ParameterCollection(DB);
						PC.AddLong("IDG", roww["IDCORPLIMITATTRGROUP"]);
						PC.AddLong("IDSL", row["IDCORPSUBLIMIT"]);
						PC.AddDateTime("NOW", DateTime.Now);
						DataTable dtRow = new DataTable();
						DB.FillDataTable(dtRow, sSQLOSlim, PC);
						foreach (DataRow ro in dtRow.Rows)
						{
							string sValue = "";
							// The other sublimit's value is taken from the same input table. If
							// that sublimit is not in aSublimits, sValue stays empty and is
							// therefore treated as different unless Value is also empty.
							DataRow[] drr = aSublimits.Select("IDCORPSUBLIMIT = " + ro["IDCORPSUBLIMIT"]);
							if (drr.Length > 0)
							{
								if (TypeStr == "PRICING")
								{
									sValue = drr[0][TypeStr].ToString();
								}
								else
								{
									sValue = Format.DateToStringShortSafe(drr[0][TypeStr]);
								}
							}

							// Example: this sublimit has maturity 31.12. and a sharing sublimit
							// has 30.6. The sharing sublimit's link to the group is closed, and it
							// keeps no current relation to this group.
							if (!Value.Equals(sValue))
							{
								PC = new ParameterCollection(DB);
								PC.AddLong("IDG", roww["IDCORPLIMITATTRGROUP"]);
								PC.AddLong("IDSL", ro["IDCORPSUBLIMIT"]);
								PC.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
								PC.AddDateTime("NOW", DateTime.Now);
								DB.ExecuteNonQuery(sEndTime, PC);
							}
						}


						// A current attribute row exists, so its value is overwritten in place. A
						// null id means the LEFT JOIN found none, and a new row is inserted
						// instead.
						if (roww["IDCORPLIMITATTRIBUTE"] != DBNull.Value)
						{
							PC = new ParameterCollection(DB);
							PC.AddString("VAL", Value);
							PC.AddLong("IDA", roww["IDCORPLIMITATTRIBUTE"]);
							PC.AddString("U", user);
							PC.AddDateTime("NOW", DateTime.Now);
							DB.ExecuteNonQuery(sSQl, PC);
							// A shift is recorded only when the stored value really changed,
							// passing the old and new values. The insert branch below records no
							// shift.
							if (!roww["VALUE"].ToString().Equals(Value) && (aBigShift || aSmallShift))
							{
								SetAttributeShift(DB, this.IdDocument, aBigShift, aSmallShift, ShiftAttributes, Convert.ToInt64(roww["IDCORPLIMITATTRGROUP"]), Convert.ToInt64(roww["IDLIMATTRIBUTETYPE"]), aSmallShiftType, null, null, roww["VALUE"], Value);
							}
						}
						else
						{
							PC = new ParameterCollection(DB);
							PC.AddLong("IDAG", roww["IDCORPLIMITATTRGROUP"]);
							PC.AddLong("IDAT", roww["IDLIMATTRIBUTETYPE"]);
							PC.AddString("VAL", Value);
							// New attributes stay valid until Lib.sMaxDate, which makes them
							// current for all later "@NOW BETWEEN" checks.
							PC.AddDateTime("MAXDATE", Lib.sMaxDate);
							PC.AddString("U", user);
							PC.AddDateTime("NOW", DateTime.Now);
							DB.ExecuteNonQuery(sInsert, PC);
						}
					}

					// Skips the creation part for this sublimit once its existing groups have been
					// handled.
					continue;
				}

				// neni ID_CORPLIMITATTRGROUP -> vytvor
				sSQl = @"SELECT GT.IDLIMATTRGROUPTYPE, AT.IDLIMATTRIBUTETYPE
						FROM ID_LIMATTRGROUPTYPE GT 
						JOIN ID_LIMATTRIBUTETYPE AT ON AT.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE
						JOIN ID_PRODUCTATTRGROUPCOND PC ON PC.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE
						LEFT JOIN ID_PRODUCTATTRIBUTECOND PA ON PA.IDLIMATTRIBUTETYPE = AT.IDLIMATTRIBUTETYPE AND PA.IDLISTPRODUCT = @IDP 
										AND PA.IDLISTPRODUCTTYPE = @IDPT AND (PA.IDLISTSUBLIMIT IS NULL OR PA.IDLISTSUBLIMIT = @IDS) 
						WHERE PC.IDLISTPRODUCT = @IDP AND PC.IDLISTPRODUCTTYPE = @IDPT AND PA.DISALLOWED IS NULL AND PC.IDLISTSUBLIMIT = @IDS
						AND PC.MAXCOUNT > 0 
						AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO 
						AND @NOW BETWEEN GT.VALIDFROM AND GT.VALIDTO
						AND @NOW BETWEEN AT.VALIDFROM AND AT.VALIDTO AND AT.IS_" + type + @" = 1
						ORDER BY GT.IDLIMATTRGROUPTYPE";
				// Finds group types allowed for this product, product type and sublimit product,
				// with MAXCOUNT above zero, not disallowed, and flagged for this value kind. Only
				// the first row, ordered by group type id, is used below.
				PC = new ParameterCollection(DB);
				PC.AddLong("IDP", IdProduct);
				PC.AddLong("IDPT", IdProductType);
				PC.AddLong("IDS", row["IDSUBLIMITPRODUCT"]);
				PC.AddDateTime("NOW", DateTime.Now);
				DataTable dtGroup = new DataTable();
				DB.FillDataTable(dtGroup, sSQl, PC);

				// With no allowed group type, nothing is written for this sublimit.
				if (dtGroup.Rows.Count > 0)
				{
					sSQl = @"INSERT INTO ID_CORPLIMITATTRGROUP (IDCORPLIMITATTRGROUP, IDDOCUMENTITEM, IDLIMATTRGROUPTYPE, CODE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT, MANDATORY) 
							VALUES (ID_CORPLIMITATTRGROUP_SEQ.NEXTVAL, @IDDI, @IDGT, @C, @NOW, @MAXDATE, @U, @NOW, 'N')
							RETURNING IDCORPLIMITATTRGROUP INTO @ID";
					PC = new ParameterCollection(DB);
					// The output parameter receives the new group id through Oracle's RETURNING
					// clause. It is read only after ExecuteNonQuery.
					IDbDataParameter Parameter = PC.AddLong("ID", null);
					Parameter.Direction = ParameterDirection.Output;
					PC.AddLong("IDDI", this.ID);
					PC.AddLong("IDGT", dtGroup.Rows[0]["IDLIMATTRGROUPTYPE"]);
					PC.AddDateTime("MAXDATE", Lib.sMaxDate);
					PC.AddString("C", GetNextAttrGroupCode(DB, this.ID));
					PC.AddString("U", user);
					PC.AddDateTime("NOW", DateTime.Now);
					DB.ExecuteNonQuery(sSQl, PC);
					long IDGroup = Convert.ToInt64(Parameter.Value);

					// shift zaznam do skupiny atributu
					if (aBigShift)
					{
						// The new group is recorded as added in the big shift and/or the small
						// shift of type aSmallShiftType; both can apply at once.
						SaveShiftRelation(DB, IdDocument, "ID_CORPLIMITATTRGROUP", IDGroup, 1 /*big shift*/, SHIFTRELTYPE_ADDED, user);
					}
					if (aSmallShift)
					{
						SaveShiftRelation(DB, IdDocument, "ID_CORPLIMITATTRGROUP", IDGroup, aSmallShiftType /*small shift*/, SHIFTRELTYPE_ADDED, user);
					}

					// vytvorit navaznost na dany podlimit
					sSQl = @"INSERT INTO ID_ATTRGROUPPARTNERREL (IDATTRGROUPPARTNERREL, IDCORPLIMITATTRGROUP, IDPARTNER, IDCORPSUBLIMIT, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
							SELECT ID_ATTRGROUPPARTNERREL_SEQ.NEXTVAL, @IDAG, IDPARTNER, @IDSL, @NOW, @MAXDATE, @U, @NOW 
							FROM ID_CORPLIMITPARTNERREL 
							WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDCORPLIMITPARTNERRELTYPE = 1 AND IDCORPSUBLIMIT = @IDSL";
					// Links the new group to every partner currently related to this item on this
					// sublimit with relation type 1. This mirrors the joins used by the lookup
					// query above, so the next call finds this group.
					PC = new ParameterCollection(DB);
					PC.AddLong("IDDI", this.ID);
					PC.AddLong("IDAG", IDGroup);
					PC.AddLong("IDSL", row["IDCORPSUBLIMIT"]);
					PC.AddDateTime("MAXDATE", Lib.sMaxDate);
					PC.AddString("U", user);
					PC.AddDateTime("NOW", DateTime.Now);
					DB.ExecuteNonQuery(sSQl, PC);

					// vytvorit parent atribut
					sSQl = @"INSERT INTO ID_CORPLIMITATTRIBUTE (IDCORPLIMITATTRIBUTE, IDCORPLIMITATTRGROUP, IDLIMATTRIBUTETYPE, VALUE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
							VALUES (ID_CORPLIMITATTRIBUTE_SEQ.NEXTVAL, @IDAG, @IDAT, @VAL, @NOW, @MAXDATE, @U, @NOW)";
					// Stores the first attribute of the new group with the current Value, using
					// the attribute type from the same first row.
					PC = new ParameterCollection(DB);
					PC.AddLong("IDAG", IDGroup);
					PC.AddLong("IDAT", dtGroup.Rows[0]["IDLIMATTRIBUTETYPE"]);
					PC.AddString("VAL", Value);
					PC.AddDateTime("MAXDATE", Lib.sMaxDate);
					PC.AddString("U", user);
					PC.AddDateTime("NOW", DateTime.Now);
					DB.ExecuteNonQuery(sSQl, PC);
				}
			}
		}
		#endregion



		#region limit info for aprovals 

		/// <param name="aID">IDDOCUMENTITEM</param>
		public static long GetIdDocumentByIdLimit(DBLib aDb, long aID)
		{
			// Maps a document item id to the id of the document that owns it.
			string sSQL = "SELECT IDDOCUMENT FROM RM_DOCUMENTITEM WHERE IDDOCUMENTITEM = @ID";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aID);
			return aDb.GetLongResult(sSQL, pc);
		}

		public static string GetLimitSectionByIdLimit(DBLib aDb, long aID)
		{
			// Reads the string value of the currently valid LIMITSECTION property for the document
			// item.
			string sSQL = "SELECT STRINGVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aID);
			pc.AddDateTime("NOW", System.DateTime.Now);
			return aDb.GetResult(sSQL, pc);
		}

		public static long GetIdLimitByUID(DBLib aDb, long aUID)
		{
			// Oracle assigns ROWNUM before ORDER BY, so the sort sits in a subquery. This returns
			// the highest document item id carrying the UID.
			string sSQL = "SELECT IDDOCUMENTITEM FROM (SELECT IDDOCUMENTITEM FROM ID_CORPLIMITPROPERTY WHERE LIMIT_UID = @UIDX ORDER BY IDDOCUMENTITEM DESC) WHERE ROWNUM = 1";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("UIDX", aUID);
			return aDb.GetLongResult(sSQL, pc);
		}
		public static isrLimit GetLimitByUID(DBLib aDb, long aUID)
		{
			// The UID is resolved first and the limit is then loaded with "ENG" as the last
			// constructor argument.
			return  new isrLimit(aDb, null, GetIdLimitByUID(aDb, aUID), "ENG");
		}

		/// <summary>
		///  Najde naposledy schválený limit.
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aUID">uid limitu, podle nějž se hledá</param>
		/// <param name="aIdDocument">Hledáme pouze schválené limity s iddocument menším než aIdDocument.</param>
		/// <returns></returns>
		public static isrLimit GetPreviousApprovedLimitByUID(DBLib aDb, long aUID, long aIdDocument)
		{
			// Only items whose document is in ID_APPROVEDDOCUMENT and has an id lower than
			// aIdDocument count, and the highest item id wins.
			string sSQL =  @"SELECT IDDOCUMENTITEM FROM (
							SELECT L.IDDOCUMENTITEM FROM ID_CORPLIMITPROPERTY L 
							JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENTITEM = L.IDDOCUMENTITEM
							JOIN ID_APPROVEDDOCUMENT AD ON AD.IDDOCUMENT = DI.IDDOCUMENT
							WHERE L.LIMIT_UID = @UIDX AND DI.IDDOCUMENT < @IDDOC ORDER BY L.IDDOCUMENTITEM DESC
							) WHERE ROWNUM = 1";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("UIDX", aUID);
			pc.AddLong("IDDOC", aIdDocument);
			long lRet = aDb.GetLongResult(sSQL, pc);
			// A result of zero or less is treated as not found and gives null instead of a limit
			// object.
			if (lRet > 0)
				return new isrLimit(aDb, null, lRet, "ENG");

			return null;
		}

		/// <summary>
		/// Najde posledně schválený úvěr v daném typu bussRiscAproval.
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aUID"></param>
		/// <param name="aBussRisc"></param>
		/// <returns></returns>
		public static isrLimit GetLastBussRiscApprovedLimitByUID(DBLib aDb, long aUID, string aBussRisc)
		{
			// aBussRisc becomes part of a table name, so it is checked first. Null or empty passes
			// and yields the table ID_APPROVEDDOC.
			if (!IsSafeTableToken(aBussRisc))
				return null;
			string sSQL = @"SELECT IDDOCUMENTITEM FROM (
							SELECT L.IDDOCUMENTITEM FROM ID_CORPLIMITPROPERTY L 
							JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENTITEM = L.IDDOCUMENTITEM
							JOIN ID_" + aBussRisc + @"APPROVEDDOC AD ON AD.IDDOCUMENT = DI.IDDOCUMENT
							WHERE L.LIMIT_UID = @UIDX ORDER BY L.IDDOCUMENTITEM DESC
							) WHERE ROWNUM = 1";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("UIDX", aUID);
			long lRet = aDb.GetLongResult(sSQL, pc);
			if (lRet > 0)
				return new isrLimit(aDb, null, lRet, "ENG");
			return null;
		}

		/// <summary>
		/// Returns the item id for the UID that belongs to a document approved in the given
		/// approval procedure of the chosen table. It returns null when the token is rejected or
		/// the result is zero or less.
		/// </summary>
		public static long? GetBussRiscApprovedIdLimitByUID(DBLib aDb, long aUID, long aIdApprovalProcedure, string aBussRisc)
		{
			if (!IsSafeTableToken(aBussRisc))
				return null;
			// This query has no ordering or ROWNUM filter, so the choice among several matches is
			// left to GetLongResult.
			string sSQL = @"SELECT L.IDDOCUMENTITEM FROM ID_CORPLIMITPROPERTY L 
							JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENTITEM = L.IDDOCUMENTITEM
							JOIN ID_" + aBussRisc + @"APPROVEDDOC AD ON AD.IDDOCUMENT = DI.IDDOCUMENT
							WHERE L.LIMIT_UID = @UIDX AND AD.IDAPPROVALPROCEDURE = @IDAP";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("UIDX", aUID);
			pc.AddLong("IDAP", aIdApprovalProcedure);
			long lRet = aDb.GetLongResult(sSQL, pc);
			if (lRet > 0)
				return lRet;
			return null;
		}

		private static bool IsSafeTableToken(string aToken)
		{
			// Accepts null, empty, or only ASCII letters, digits and underscores. For example
			// "RISK_1" passes, while "RISK;X" or "A B" return false.
			return string.IsNullOrEmpty(aToken) || Regex.IsMatch(aToken, "^[A-Za-z0-9_]+$");
		}

		public static bool ExistsTaskForLimit(DBLib aDb, long aIdDocumentItem, string aTaskTypeCode, bool aWithFulfilled)
		{
			// The flag is passed as "Y" or "N", and only an exact "Y" from the package function
			// counts as true.
			string sSQL = "SELECT RM_Task_pkg.ExistsTaskForLimit(@ID, @TTC, @WF) FROM DUAL";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdDocumentItem);
			pc.AddString("TTC", aTaskTypeCode);
			pc.AddString("WF", aWithFulfilled ? "Y" : "N");
			return aDb.GetResult(sSQL, pc) == "Y";
		}

		public static DataTable GetFolderPartners(db.DBLib aDb, object aIdDocument)
		{
			// Convert.ToInt64 accepts numeric objects and strings and throws on non-numeric text.
			// The folder and its latest main approval procedure are resolved before the partners
			// are read.
			long IdFolder = isrFolder.GetIdFolderOfDocument(aDb, Convert.ToInt64(aIdDocument));
			long IdApprovalProcedure = isrEssApprovalFolder.GetLatestIdMainApprovalProcedure(aDb, IdFolder);

			// najdu aproval partnery ze schvalovany procedury folderu a ne podle spojovaciho datoveho typu
			return isrEssApprovalFolder.GetAPFinancedPartners(aDb, IdApprovalProcedure);
		}
		#endregion
	}
}
