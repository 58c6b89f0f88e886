/*
 * Adds database operations to the limit document item. NewConditions moves the item to new
 * conditions through a stored procedure and then refreshes substitute collateral rows from
 * collateral card details. CopyLimit saves this object as a new record and clones properties and
 * details from the original. WriteLcValueToAttr writes the maturity, availability or pricing value
 * into matching attribute rows, creating an attribute group when none exists. The two
 * transactional methods commit or roll back only when BeginTransaction returned true, and they
 * rethrow failures wrapped in a new Exception.
 */
using System;
using System.Collections;
using System.Data;

using cz.belletix.db;
using cz.belletix.isor.Utils;
using RB.Isor.KartaZajisteni.Data.Common;
using RB.Isor.KartaZajisteni.Bll;

namespace cz.belletix.ISRCorporateBase
{
	public partial class isrLimit : isrDocumentItem
	{
		/// <summary>
		/// Vytvoří za aktuální limitní konstrukci novou podmínku v historii změnou účelu
		/// </summary>
		/// <param name="aUser">User, který vyvolal změnu</param>
		/// <param name="codeLanguage">Kód jazyka</param>
		public void NewConditions(string aUser, string codeLanguage)
		{
			// The flag from BeginTransaction decides whether this method commits or rolls back
			// below; when it is false, the statements run without this method ending a
			// transaction.
			bool bTrans = DB.BeginTransaction();
			try
			{
				ParameterCollection pars = new ParameterCollection(DB);

				pars.AddLong("aIdDocumentItem", ID);
				// DateTime.Now is read again for each statement, so timestamps written by the
				// procedure and by the later updates can differ slightly.
				pars.AddDateTime("aNow", DateTime.Now);
				pars.AddString("aUser", aUser);

				// The procedure runs first and in the same transaction, so the query below sees
				// anything it wrote.
				DB.ExecuteProcedure("RM_Corporate_pkg.MoveToNewConditions", pars);

				//Karta zajištění
				mSqlString = "SELECT COL.* FROM ID_LOGSUBSTDETAIL L JOIN ID_CORPLIMITCOLLATERAL COL ON COL.IDCORPLIMITCOLLATERAL = L.IDNEWATTRIBUTE\r\n" +
								   "					   JOIN ID_LOGPRODUCTSUBST LS ON LS.IDLOGPRODUCTSUBST = L.IDLOGPRODUCTSUBST\r\n" +
								   "					   WHERE LS.IDDOCUMENTITEM = @ID AND ENTITY = 'COLLATERAL' AND DESCR = 'SUBSTITUTE_COLLATERAL'";
				// The query selects collateral rows that this item's substitution log records as
				// substitute collateral, reached through IDNEWATTRIBUTE; a new parameter
				// collection replaces the procedure's one.
				pars = new ParameterCollection(DB);
				pars.AddLong("ID", ID);

				DataTable dtAtt = new DataTable();
				DB.FillDataTable(dtAtt, mSqlString, pars);
				foreach (DataRow dr in dtAtt.Rows)
				{
					// Rows without a collateral card ID are skipped and keep their current values.
					if (dr["IDZAJISTENI"] != DBNull.Value)
					{
						long idCorpLimitCollateral = Convert.ToInt64(dr["IDCORPLIMITCOLLATERAL"]);

						//Detailní načtení KZ
						ZajisteniSerializable zajis = KartaZajisteniServices.GetDetailExternalByIdZajisteni(ObjectFactory.DbLibWrapper, DB, Convert.ToInt64(dr["IDZAJISTENI"]), false, codeLanguage);

						//Doplíme zakladaci parametry
						Hashtable altColl = isrCollateralKZ.FillCollateralAttributes(DB, dr["IDCOLLATERALTYPE"], zajis);

						//Aktualizace detailu historie podmínek už vyplněnými atributy z KZ
						mSqlString = "UPDATE ID_CORPLIMITCOLLATERAL SET ";

						// Each hashtable key is used as both column name and parameter name, e.g.
						// keys A and B give "SET A = @A, B = @B, LASTLYEDITEDBY = @U, ...".
						// Hashtable order does not matter because values bind by name, and an
						// empty hashtable updates only the audit columns.
						pars = new ParameterCollection(DB);
						foreach (string key in altColl.Keys)
						{
							mSqlString += key + " = @" + key + ", ";

							var value = altColl[key];
							pars.Add(key, value);
						}
						mSqlString += "LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDCORPLIMITCOLLATERAL = @IDCOLL ";

						pars.AddLong("IDCOLL", idCorpLimitCollateral);
						pars.AddString("U", aUser);
						pars.AddDateTime("NOW", DateTime.Now);

						DB.ExecuteNonQuery(mSqlString, pars);
					}
				}

				if (bTrans) DB.CommitTransaction();
			}
			catch (Exception ex)
			{
				// Rollback errors are swallowed so that the original exception is the one
				// rethrown.
				if (bTrans)
				{
					try
					{
						DB.RollbackTransaction();
					}
					catch (Exception) { }
				}
				// Callers receive a plain Exception with the same message, and the original
				// exception is kept as InnerException.
				throw new Exception(ex.Message, ex);
			}
		}

		/// <summary>
		/// Looks up the list entry whose code matches the argument within the list group coded
		/// 'C_TC_AG7000002', and stores its ID as the long property APPENDIX_TYPE.
		/// </summary>
		public void SaveAppendixType(string aAppendixTypeCode)
		{
			ParameterCollection pars = new ParameterCollection(DB);
			string vSql = "SELECT IDLIST FROM RM_LIST WHERE IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = 'C_TC_AG7000002')\r\n" +
						  "								AND CODE = @APPCODE";
			pars.AddString("APPCODE", aAppendixTypeCode);
			long appTypeId = DB.GetLongResult(vSql, pars);
			SaveProperty("APPENDIX_TYPE", appTypeId, PROPERTYVALUETYPE_LONG);
		}
		
		/// <summary>
		/// Builds the export text for one fee kind, and an unknown kind returns an empty string. A
		/// numeric amount gets its currency appended. A non-numeric text is translated: "None"
		/// becomes "Není" for local output, and "Není" becomes "No" otherwise. Example:
		/// ProcessingFee "100", currency "CZK" and description "p.a." give "100 CZK\np.a.".
		/// </summary>
		public string GetFeeStringForExport(string aFee, bool isLocal)
		{
			string value = string.Empty;
			switch (aFee)
			{
				case "ProcessingFee":
				// FlatFee shares every field with ProcessingFee, so both kinds produce the same
				// text.
				case "FlatFee":
					value = ProcessingFee;
					if (Format.IsValidNumber(ProcessingFee))
					{
						value = value + " " + ProcessingFeeCurrency;
					}
					else if (isLocal)
					{
						if (String.Equals(value, "None"))
						{
							value = "Není";
						}
					}
					else
					{
						if (String.Equals(value, "Není"))
						{
							value = "No";
						}
					}

					// Description and note are added on separate lines only when they are
					// non-empty.
					if (ProcessingFeeDecsription.Length > 0)
					{
						value = value + "\n" + ProcessingFeeDecsription;
					}

					if (ProcessingFeeNote.Length > 0)
					{
						value = value + "\n" + ProcessingFeeNote;
					}
					break;
				// The commitment fee gets only the None/Není translation, with no currency,
				// description or note.
				case "CommittmentFee":
					value = CommitementFee;
					if (isLocal)
					{
						if (String.Equals(value, "None"))
						{
							value = "Není";
						}
					}
					else
					{
						if (String.Equals(value, "Není"))
						{
							value = "No";
						}
					}
					break;
				// Same steps as the processing fee, but using the administration fee fields.
				case "AdministrationFee":
					value = AdministrationFee;
					if (Format.IsValidNumber(AdministrationFee))
					{
						value = value + " " + AdministrationFeeCurrency;
					}
					else if (isLocal)
					{
						if (String.Equals(value, "None"))
						{
							value = "Není";
						}
					}
					else
					{
						if (String.Equals(value, "Není"))
						{
							value = "No";
						}
					}
					if (AdministrationFeeDescription.Length > 0)
					{
						value = value + "\n" + AdministrationFeeDescription;
					}

					if (AdministrationFeeNote.Length > 0)
					{
						value = value + "\n" + AdministrationFeeNote;
					}
					break;
			}
			return value;
		}

		#region staticy
		/// <summary>
		/// The UID string is converted to a number and resolved to the limit ID, and APPID is then
		/// set on every property row of that item.
		/// </summary>
		public static void SaveApplicationID(DBLib aDb, string aLimitUID, string aAppID)
		{
			string sQ = "UPDATE ID_CORPLIMITPROPERTY SET APPID = @APPID WHERE IDDOCUMENTITEM = @ID";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddString("APPID", aAppID);
			pc.AddLong("ID", GetIdLimitByUID(aDb, Convert.ToInt64(aLimitUID)));
			aDb.ExecuteNonQuery(sQ, pc);
		}
		#endregion

		public string GetLastApprovalAutority()
		{
			// Resolves the folder of this item's document first, then asks that folder for its
			// last approval authority.
			return isrEssApprovalFolder.GetLastApprovalAuthority(DB,isrFolder.GetIdFolderOfDocument(DB, IdDocument));
		}

		/// <summary>
		/// Jedná se o specifický rámec (BPER)?
		/// </summary>
		/// <returns></returns>
		public bool IsFrameAsync()
		{
			// Counts this product's category rows of type FRAME valid at the current time; any
			// match gives true.
			string sql = "SELECT COUNT(1) FROM ID_PRODUCTCATEGORY C \r\n" +
							"JOIN ID_PRODUCTCATEGORYTYPE T ON T.IDPRODUCTCATEGORYTYPE = C.IDPRODUCTCATEGORYTYPE\r\n" +
							"WHERE C.IDPRODUCT = @ID AND T.CODE = 'FRAME' AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO";
			ParameterCollection pars = new ParameterCollection(DB);
			pars.AddLong("ID", IdProduct);
			pars.AddDateTime("NOW", DateTime.Now);
			return (DB.GetLongResult(sql, pars)) > 0;
		}

		/// <summary>
		/// Jedná se o specifický FX limit (FXP)?
		/// </summary>
		/// <returns></returns>
		public bool IsFxAsync()
		{
			// Same count as IsFrameAsync, but for category type FX.
			string sql = "SELECT COUNT(1) FROM ID_PRODUCTCATEGORY C \r\n" +
							"JOIN ID_PRODUCTCATEGORYTYPE T ON T.IDPRODUCTCATEGORYTYPE = C.IDPRODUCTCATEGORYTYPE\r\n" +
							"WHERE C.IDPRODUCT = @ID AND T.CODE = 'FX' AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO";
			ParameterCollection pars = new ParameterCollection(DB);
			pars.AddLong("ID", IdProduct);
			pars.AddDateTime("NOW", DateTime.Now);
			return (DB.GetLongResult(sql, pars)) > 0;
		}

		/// <summary>
		/// Zkopíruje limit na další nepoužitou verzi, protože limity mají změn.verz.
		/// </summary>
		/// <param name="aIdUser"></param>
		/// <param name="aUser"></param>
		/// <returns></returns>
		public long CopyLimit(long aIdUser, string aUser)
		{
			// sStep records the stage reached, so the wrapped exception shows where the copy
			// failed.
			string sStep = "Start CopyLimit";
			bool bTrans = DB.BeginTransaction();
			try
			{
				// The original ID must be captured before mID is zeroed, because the cloning calls
				// below need it as the source.
				long vOriginalId = ID;
				mID = 0;
				DR.IDDOCUMENTITEM = 0;
				//clone informations
				DR.IDDOCUMENTITEMCLONEDFROM = 0;
				DR.ORDERNUM = 0;
				DR.NAME = DR.NAME + " - kopie";
				// With IDs and order number zeroed, " - kopie" appended to the name and the item
				// marked changed, Save runs, and from then on this.ID is read as the copy's ID.
				mIsChanged = true;
				this.Save(DocumentItemStateCode, aIdUser, aUser, true, true);

				sStep = "Clone All DocumentItem properties";
				// Properties and limit details are cloned only after Save, because they are
				// attached to the new ID.
				CloneMyAllProperties(vOriginalId);
				sStep = "CloneLimitDetails";
				CloneLimitDetails(this.DB, this.ID, vOriginalId, this.IdDocument, aUser);

				if (bTrans)
					DB.CommitTransaction();

				// Returns the ID of the copy, which this object now represents.
				return this.ID;
			}
			catch (Exception ex)
			{
				if (bTrans)
				{
					try
					{
						mDB.RollbackTransaction();
					}
					catch { }
				}
				// The message is prefixed with "CopyLimitERROR:" and the failed step, e.g.
				// "CopyLimitERROR:CloneLimitDetails\n" followed by the inner message.
				throw new Exception("CopyLimitERROR:" + sStep + "\n" + ex.Message, ex);
			}
		}

		/// <summary>
		/// Writes one limit value as text into every attribute whose type has the IS_&lt;type&gt;
		/// flag set. If groups exist for this item, it updates existing attributes and inserts
		/// missing ones. Otherwise it creates one group with its partner links and a single
		/// attribute. Shift flags record the changes.
		/// </summary>
		protected void WriteLcValueToAttr(LC_VALUETYPE type, bool aBigShift, bool aSmallShift, long aSmallShiftType, string user)
		{
			DataTable dtShiftAttributes = null;

			string value = string.Empty;
			switch (type)
			{
				case LC_VALUETYPE.MATURITY:
					value = Format.DateToStringShortSafe(Maturity);
					break;
				case LC_VALUETYPE.AVAILABILITY:
					value = Format.DateToStringShortSafe(Availability);
					break;
				case LC_VALUETYPE.PRICING:
					value = Pricing;
					break;
				default:
					// Any enum value other than MATURITY, AVAILABILITY or PRICING throws before
					// any database work.
					throw new ArgumentOutOfRangeException("type");
			}
			if (aBigShift || aSmallShift)
			{
				// Shift attributes are loaded only when a shift is requested, because only the
				// shift calls below use them.
				dtShiftAttributes = GetShiftAttributes(DB, ID);
			}

			ParameterCollection pars = new ParameterCollection(DB);
			// The enum name is inserted into the column, e.g. MATURITY gives AT.IS_MATURITY. The
			// LEFT JOIN returns a group even when it has no attribute valid now, leaving
			// IDCORPLIMITATTRIBUTE as DBNull, and only groups linked to this item's type-1
			// partners count.
			string sql = "SELECT G.IDCORPLIMITATTRGROUP, AT.IDLIMATTRIBUTETYPE, A.IDCORPLIMITATTRIBUTE, A.VALUE\r\n" +
							"FROM ID_LIMATTRIBUTETYPE AT \r\n" +
							"JOIN ID_LIMATTRGROUPTYPE GT ON GT.IDLIMATTRGROUPTYPE = AT.IDLIMATTRGROUPTYPE\r\n" +
							"JOIN ID_CORPLIMITATTRGROUP G ON GT.IDLIMATTRGROUPTYPE = G.IDLIMATTRGROUPTYPE\r\n" +
							"JOIN ID_ATTRGROUPPARTNERREL R ON R.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP\r\n" +
							"JOIN ID_CORPLIMITPARTNERREL P ON P.IDDOCUMENTITEM = G.IDDOCUMENTITEM AND P.IDPARTNER = R.IDPARTNER\r\n" +
							"LEFT JOIN ID_CORPLIMITATTRIBUTE A ON AT.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE \r\n" +
							"	AND G.IDCORPLIMITATTRGROUP = A.IDCORPLIMITATTRGROUP AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO\r\n" +
							"WHERE G.IDDOCUMENTITEM = @IDDI AND AT.IS_" + type + " = 1 AND P.IDCORPLIMITPARTNERRELTYPE = 1\r\n" +
							"AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO\r\n" +
							"AND @NOW BETWEEN AT.VALIDFROM AND AT.VALIDTO \r\n" +
							"AND @NOW BETWEEN GT.VALIDFROM AND GT.VALIDTO\r\n" +
							"AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO \r\n" +
							"AND @NOW BETWEEN P.VALIDFROM AND P.VALIDTO";
			pars.AddLong("IDDI", ID);
			pars.AddDateTime("NOW", DateTime.Now);
			DataTable dtAttrExist = new DataTable();
			DB.FillDataTable(dtAttrExist, sql, pars);
			if (dtAttrExist.Rows.Count > 0)
			{
				sql = "UPDATE ID_CORPLIMITATTRIBUTE SET VALUE = @VAL, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDCORPLIMITATTRIBUTE = @IDA";
				string sqlIns = "INSERT INTO ID_CORPLIMITATTRIBUTE (IDCORPLIMITATTRIBUTE, IDCORPLIMITATTRGROUP, IDLIMATTRIBUTETYPE, VALUE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) \r\n" +
								"VALUES (ID_CORPLIMITATTRIBUTE_SEQ.NEXTVAL, @IDAG, @IDAT, @VAL, @NOW, @MAXDATE, @U, @NOW)";
				foreach (DataRow dr in dtAttrExist.Rows)
				{
					// An existing attribute is always updated, but a shift is recorded only when
					// the stored text differs from the new value, e.g. old "A" and new "B", and a
					// shift flag is set.
					if (dr["IDCORPLIMITATTRIBUTE"] != DBNull.Value)
					{
						pars = new ParameterCollection(DB);
						pars.AddString("VAL", value);
						pars.AddString("U", user);
						pars.AddLong("IDA", dr["IDCORPLIMITATTRIBUTE"]);
						pars.AddDateTime("NOW", DateTime.Now);
						DB.ExecuteNonQuery(sql, pars);
						if (!dr["VALUE"].ToString().Equals(value) && (aBigShift || aSmallShift))
						{
							SetAttributeShift(DB, IdDocument, aBigShift, aSmallShift, dtShiftAttributes, Convert.ToInt64(dr["IDCORPLIMITATTRGROUP"]), Convert.ToInt64(dr["IDLIMATTRIBUTETYPE"]), aSmallShiftType, null, null, dr["VALUE"], value);
						}
					}
					else //vložíme novou
					{
						// A group lacking this attribute gets a new row, valid from now until
						// Lib.sMaxDate.
						pars = new ParameterCollection(DB);
						pars.AddLong("IDAG", dr["IDCORPLIMITATTRGROUP"]);
						pars.AddLong("IDAT", dr["IDLIMATTRIBUTETYPE"]);
						pars.AddString("VAL", value);
						pars.AddDateTime("MAXDATE", Lib.sMaxDate);
						pars.AddString("U", user);
						pars.AddDateTime("NOW", DateTime.Now);

						DB.ExecuteNonQuery(sqlIns, pars);
					}
				}
			}
			else
			{
				// With no group present, this query finds group and attribute types allowed for
				// this product and product type: MAXCOUNT above zero, and either no attribute
				// condition row or one with DISALLOWED null. Results are ordered by group type ID.
				sql = "SELECT GT.IDLIMATTRGROUPTYPE, AT.IDLIMATTRIBUTETYPE \r\n" +
						"FROM ID_LIMATTRGROUPTYPE GT \r\n" +
						"JOIN ID_LIMATTRIBUTETYPE AT ON AT.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE \r\n" +
						"JOIN ID_PRODUCTATTRGROUPCOND PC ON PC.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE \r\n" +
						"LEFT JOIN ID_PRODUCTATTRIBUTECOND PA ON PA.IDLIMATTRIBUTETYPE = AT.IDLIMATTRIBUTETYPE AND PA.IDLISTPRODUCT = @IDP AND PA.IDLISTPRODUCTTYPE = @IDPT \r\n" +
						"WHERE PC.IDLISTPRODUCT = @IDP AND PC.IDLISTPRODUCTTYPE = @IDPT AND PA.DISALLOWED IS NULL AND PC.MAXCOUNT > 0 \r\n" +
						"AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO \r\n" +
						"AND @NOW BETWEEN GT.VALIDFROM AND GT.VALIDTO \r\n" +
						"AND @NOW BETWEEN AT.VALIDFROM \r\n" +
						"AND AT.VALIDTO AND AT.IS_" + type + " = 1 \r\n" +
						"ORDER BY GT.IDLIMATTRGROUPTYPE";
				pars = new ParameterCollection(DB);
				pars.AddLong("IDP", IdProduct);
				pars.AddLong("IDPT", IdProductType);
				pars.AddDateTime("NOW", DateTime.Now);
				DataTable dtAttrGroupFirstData = new DataTable();
				DB.FillDataTable(dtAttrGroupFirstData, sql, pars);
				// Only the first row is used, and when nothing qualifies, nothing is written.
				if (dtAttrGroupFirstData.Rows.Count > 0)
				{
					sql = "INSERT INTO ID_CORPLIMITATTRGROUP (IDCORPLIMITATTRGROUP, IDDOCUMENTITEM, IDLIMATTRGROUPTYPE, CODE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT, MANDATORY) \r\n" +
							"VALUES (ID_CORPLIMITATTRGROUP_SEQ.NEXTVAL, @IDDI, @IDGT, @C, @NOW, @MAXDATE, @U, @NOW, 'N')\r\n" +
							"RETURNING IDCORPLIMITATTRGROUP INTO @ID";
					pars = new ParameterCollection(DB);
					// The output parameter receives the new group ID from RETURNING and is read
					// after ExecuteNonQuery.
					IDbDataParameter par1 = pars.AddLong("ID", null);
					par1.Direction = ParameterDirection.Output;
					pars.AddLong("IDDI", ID);
					pars.AddLong("IDGT", dtAttrGroupFirstData.Rows[0]["IDLIMATTRGROUPTYPE"]);
					pars.AddDateTime("MAXDATE", Lib.sMaxDate);
					pars.AddString("C", GetNextAttrGroupCode(DB, ID));
					pars.AddString("U", user);
					pars.AddDateTime("NOW", DateTime.Now);

					DB.ExecuteNonQuery(sql, pars);
					long idAttrGroup = Convert.ToInt64(par1.Value);

					// Both shift kinds can be recorded for the new group: the big one uses
					// SHIFTTYPE_BIG, and the small one uses the caller's type.
					if (aBigShift)
					{
						SaveShiftRelation(DB, IdDocument, "ID_CORPLIMITATTRGROUP", idAttrGroup, SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, user);
					}
					if (aSmallShift)
					{
						SaveShiftRelation(DB, IdDocument, "ID_CORPLIMITATTRGROUP", idAttrGroup, aSmallShiftType, SHIFTRELTYPE_ADDED, user);
					}

					// Links the new group to each type-1 partner valid now, because the first
					// query finds groups only through ID_ATTRGROUPPARTNERREL, and an unlinked
					// group would not be found on the next call.
					sql = "INSERT INTO ID_ATTRGROUPPARTNERREL (IDATTRGROUPPARTNERREL, IDCORPLIMITATTRGROUP, IDPARTNER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) \r\n" +
						"SELECT ID_ATTRGROUPPARTNERREL_SEQ.NEXTVAL, @IDAG, IDPARTNER, @NOW, @MAXDATE, @U, @NOW \r\n" +
						"FROM ID_CORPLIMITPARTNERREL WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDCORPLIMITPARTNERRELTYPE = 1";

					pars = new ParameterCollection(DB);
					pars.AddLong("IDDI", ID);
					pars.AddLong("IDAG", idAttrGroup);
					pars.AddDateTime("MAXDATE", Lib.sMaxDate);
					pars.AddString("U", user);
					pars.AddDateTime("NOW", DateTime.Now);

					DB.ExecuteNonQuery(sql, pars);


					// The single attribute for the first matching attribute type is created in the
					// new group.
					sql = "INSERT INTO ID_CORPLIMITATTRIBUTE (IDCORPLIMITATTRIBUTE, IDCORPLIMITATTRGROUP, IDLIMATTRIBUTETYPE, VALUE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) \r\n" +
								"VALUES (ID_CORPLIMITATTRIBUTE_SEQ.NEXTVAL, @IDAG, @IDAT, @VAL, @NOW, @MAXDATE, @U, @NOW)";
					pars = new ParameterCollection(DB);
					pars.AddLong("IDAG", idAttrGroup);
					pars.AddLong("IDAT", dtAttrGroupFirstData.Rows[0]["IDLIMATTRIBUTETYPE"]);
					pars.AddString("VAL", value);
					pars.AddDateTime("MAXDATE", Lib.sMaxDate);
					pars.AddString("U", user);
					pars.AddDateTime("NOW", DateTime.Now);

					DB.ExecuteNonQuery(sql, pars);
				}
			}
		}
	}
}
