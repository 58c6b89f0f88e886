/*
 * Loads one product-to-loan-type record limited to the CORPLOAN list code and manages the ordered,
 * time-bounded attributes attached to it in RM_PRODUCTATTRIBUTEREL. Load fills the typed dataset
 * whose single row backs Name and GetProductAttributes. The add, insert and remove methods work
 * from mID, which Load sets on success. Relations are never deleted: every query treats a row as
 * current only while the present time lies between VALIDFROM and VALIDTO, and removal closes that
 * window. ORDERNUM gives the display order, and the mutators shift later rows on insert and
 * removal. Static helpers search products and report current relations without needing an
 * instance.
 */
namespace cz.belletix.ISRCorporateBase {
	using System;
	using System.Data;
	using cz.belletix.db;

	/// <summary>
	/// Vazba mezi katalogovymi listy, produkty - resp. povolene kombinace.
	/// </summary>
	public class isrProduct : isrObject {
		/// <summary>
		/// Holds the query result; DR reads its first row, so the table must have a row (after
		/// createNewDsRow or a successful Load) before DR, Name or GetProductAttributes are used.
		/// </summary>
		private TypedDataSets.tdsIsrProduct DS;
		private TypedDataSets.tdsIsrProduct.tblIsrProductRow DR { get { return DS.tblIsrProduct[0]; } }

		#region Properties
		/// <summary>
		/// Returns mID, which Load sets only when exactly one row matches.
		/// </summary>
		public long Id {
			get { return mID; }
		}
		public string Name {
			get { return DR.NAME; }
		}
		#endregion
		#region Constructors
		/// <summary>
		/// Starts with an empty in-memory row so the DR-based members have a row to read before
		/// anything is loaded.
		/// </summary>
		public isrProduct(DBLib aDb)
			: base(aDb) {
			createNewDsRow();
		}
		public isrProduct(DBLib aDb, long aId)
			: base(aDb, aId) {
		}
		#endregion
		#region private void
		protected override void createNewDsRow() {
			DS = new TypedDataSets.tdsIsrProduct();
			TypedDataSets.tdsIsrProduct.tblIsrProductRow dRow = DS.tblIsrProduct.NewtblIsrProductRow();
			DS.tblIsrProduct.AddtblIsrProductRow(dRow);
			ReplaceDBNulls(DS);
		}
		protected override void setMyEntity() {
			this.mEntity = "RM_AUTHPRODUCTLOANTYPE";
		}
		#endregion
		#region public bool
		public override bool Load(long aId) {
			CallLoadEvent(this);

			// The subquery limits the lookup to loan type rows whose list code is CORPLOAN, so an
			// id belonging to another loan type yields no row and a false result.
			mSqlString = "SELECT LT.IDAUTHPRODUCTLOANTYPE, LT.IDLISTPRODUCT, L.IDLISTGROUP, L.CODE, L.NAME FROM RM_AUTHPRODUCTLOANTYPE LT JOIN RM_LIST L ON (LT.IDLISTPRODUCT = L.IDLIST) WHERE LT.IDLISTLOANTYPE = (SELECT IDLIST FROM RM_LIST WHERE CODE = 'CORPLOAN') AND LT.IDAUTHPRODUCTLOANTYPE = @ID";
			ParameterCollection dParams = new ParameterCollection(DB);
			dParams.AddLong("ID", aId);
			// DS is replaced before the count check, so after a false return it holds the zero-row
			// or multi-row result while mID keeps its previous value.
			DS = new TypedDataSets.tdsIsrProduct();
			DB.FillDataTable(DS.tblIsrProduct, mSqlString, dParams);
			if (DS.tblIsrProduct.Rows.Count == 1) {
				this.mID = aId;
				return true;
			}
			return false;
		}
		public override long Save() {
			throw new Exception("The method or operation is not implemented.");
		}
		public DataTable GetProductAttributes() {
			// DECODE passes the attribute type id and name through only for entry type 1 and
			// yields NULL otherwise; only relations valid at this moment are returned, sorted by
			// ORDERNUM.
			mSqlString = "SELECT REL.IDPRODUCTATTRIBUTEREL, REL.ORDERNUM, REL.NEXTLINE, A.IDPRODUCTATTRIBUTE, A.NAME, A.IDENTRYTYPE, E.NAME ENTRYTYPE, DECODE(A.IDENTRYTYPE, 1, A.IDPRODUCTATTRIBUTETYPE, NULL) IDPRODUCTATTRIBUTETYPE, DECODE(A.IDENTRYTYPE, 1, T.NAME, NULL) VALUETYPE, A.IDPRODUCTATTRAPPROVAL, AP.NAME APPROVAL FROM RM_PRODUCTATTRIBUTEREL REL JOIN RM_PRODUCTATTRIBUTE A ON (A.IDPRODUCTATTRIBUTE = REL.IDPRODUCTATTRIBUTE) LEFT OUTER JOIN RM_ENTRYTYPE E ON (E.IDENTRYTYPE = A.IDENTRYTYPE) LEFT OUTER JOIN RM_PRODUCTATTRIBUTETYPE T ON (T.IDPRODUCTATTRIBUTETYPE = A.IDPRODUCTATTRIBUTETYPE) LEFT OUTER JOIN RM_PRODUCTATTRAPPROVAL AP ON (AP.IDPRODUCTATTRAPPROVAL = A.IDPRODUCTATTRAPPROVAL) WHERE REL.IDAUTHPRODUCTLOANTYPE = @IDP AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO ORDER BY REL.ORDERNUM";
			ParameterCollection dParams = new ParameterCollection(DB);
			// Takes the product id from the dataset row, not from mID.
			dParams.AddLong("IDP", DR.IDAUTHPRODUCTLOANTYPE);
			dParams.AddDateTime("NOW", DateTime.Now);
			DataTable dtbl = new DataTable();
			
			DB.FillDataTable(dtbl, mSqlString, dParams);
			return dtbl;
		}
		public bool AddAtribute(long aIdAttribute, string aUser) {
			try {
				// Refuses a duplicate: if the attribute already has a relation valid now, nothing
				// is written and false is returned.
				mSqlString = "SELECT COUNT(1) FROM RM_PRODUCTATTRIBUTEREL WHERE IDPRODUCTATTRIBUTE = @IDATTRIBUTE AND IDAUTHPRODUCTLOANTYPE = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				ParameterCollection dParams = new ParameterCollection(DB);
				dParams.AddLong("ID", mID);
				dParams.AddLong("IDATTRIBUTE", aIdAttribute);
				dParams.AddDateTime("NOW", DateTime.Now);
				long count = DB.GetLongResult(mSqlString, dParams);
				if (count == 0) {
					// The subquery places the new relation after the last current one, e.g.
					// current ORDERNUM values 1, 2, 3 give 4, and no current rows give
					// NVL(NULL,0)+1 = 1; the row is valid from now until Lib.sMaxDate with
					// NEXTLINE 'N'.
					mSqlString = "INSERT INTO RM_PRODUCTATTRIBUTEREL (IDPRODUCTATTRIBUTEREL, IDAUTHPRODUCTLOANTYPE, IDPRODUCTATTRIBUTE, ORDERNUM, NEXTLINE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) VALUES (RM_PRODUCTATTRIBUTEREL_SEQ.NEXTVAL, @ID, @IDATTRIBUTE, (SELECT NVL(MAX(ORDERNUM),0)+1 FROM RM_PRODUCTATTRIBUTEREL WHERE IDAUTHPRODUCTLOANTYPE = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO), 'N', @NOW, @MAXDATE, @U, @NOW)";
					dParams = new ParameterCollection(DB);
					dParams.AddLong("ID", mID);
					dParams.AddLong("IDATTRIBUTE", aIdAttribute);
					dParams.AddDateTime("MAXDATE", Lib.sMaxDate);
					dParams.AddString("U", aUser);
					dParams.AddDateTime("NOW", DateTime.Now);
					DB.ExecuteNonQuery(mSqlString, dParams);
					return true;
				}
			} catch (Exception) {

			}
			// Reached both for a duplicate and for any swallowed exception, so callers cannot tell
			// the two apart.
			return false;
		}
		public bool InsertAtribute(object aIdAttribute, object aIdAttributeAfter, string aUser) {
			try {
				// Same duplicate check as AddAtribute, applied to aIdAttribute.
				mSqlString = "SELECT COUNT(1) FROM RM_PRODUCTATTRIBUTEREL WHERE IDPRODUCTATTRIBUTE = @IDATTRIBUTE AND IDAUTHPRODUCTLOANTYPE = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				ParameterCollection dParams = new ParameterCollection(DB);
				dParams.AddLong("ID", mID);
				dParams.AddDateTime("NOW", DateTime.Now);
				dParams.AddLong("IDATTRIBUTE", aIdAttribute);
				long count = DB.GetLongResult(mSqlString, dParams);
				if (count == 0) {
					// Reads the position of aIdAttributeAfter; the new attribute takes that
					// position, and the reference and every later current row move down by one.
					mSqlString = "SELECT ORDERNUM FROM RM_PRODUCTATTRIBUTEREL WHERE IDPRODUCTATTRIBUTE = @IDATTRIBUTE AND IDAUTHPRODUCTLOANTYPE = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
					dParams = new ParameterCollection(DB);
					dParams.AddLong("ID", mID);
					dParams.AddDateTime("NOW", DateTime.Now);
					dParams.AddLong("IDATTRIBUTE", aIdAttributeAfter);
					long nr = DB.GetLongResult(mSqlString, dParams);

					// Example: current rows at 1, 2, 3 with the reference at 2 give nr = 2; rows 2
					// and 3 become 3 and 4, freeing 2 for the insert below. The shift must run
					// before the insert, or the new row would match this filter and be incremented
					// too.
					mSqlString = "UPDATE RM_PRODUCTATTRIBUTEREL SET ORDERNUM = ORDERNUM + 1, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDAUTHPRODUCTLOANTYPE = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO AND ORDERNUM >= @NR";
					dParams = new ParameterCollection(DB);
					dParams.AddLong("ID", mID);
					dParams.AddInt("NR", nr);
					dParams.AddString("U", aUser);
					dParams.AddDateTime("NOW", DateTime.Now);
					DB.ExecuteNonQuery(mSqlString, dParams);

					mSqlString = "INSERT INTO RM_PRODUCTATTRIBUTEREL (IDPRODUCTATTRIBUTEREL, IDAUTHPRODUCTLOANTYPE, IDPRODUCTATTRIBUTE, ORDERNUM, NEXTLINE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) VALUES (RM_PRODUCTATTRIBUTEREL_SEQ.NEXTVAL, @ID, @IDATTRIBUTE, @NR, 'N', @NOW, @MAXDATE, @U, @NOW)";
					dParams = new ParameterCollection(DB);
					dParams.AddLong("ID", mID);
					dParams.AddLong("IDATTRIBUTE", aIdAttribute);
					dParams.AddInt("NR", nr);
					dParams.AddDateTime("MAXDATE", Lib.sMaxDate);
					dParams.AddString("U", aUser);
					dParams.AddDateTime("NOW", DateTime.Now);
					DB.ExecuteNonQuery(mSqlString, dParams);
					return true;
				}
			} catch (Exception) {
				return false;
			}
			return false;
		}
		public bool RemoveAttribute(long aIdAttribute, string aUser) {
			try {
				// The position must be read first, because the next update ends the row's validity
				// and it would no longer match the @NOW filter.
				mSqlString = "SELECT ORDERNUM FROM RM_PRODUCTATTRIBUTEREL WHERE IDAUTHPRODUCTLOANTYPE = @ID AND IDPRODUCTATTRIBUTE = @IDATTRIBUTE AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				ParameterCollection dParams = new ParameterCollection(DB);
				dParams.AddLong("ID", mID);
				dParams.AddDateTime("NOW", DateTime.Now);
				dParams.AddLong("IDATTRIBUTE", aIdAttribute);
				long nr = DB.GetLongResult(mSqlString, dParams);

				// The relation is not deleted; VALIDTO is set one second before now so the row
				// drops out of every current-time query while staying in the table.
				mSqlString = "UPDATE RM_PRODUCTATTRIBUTEREL SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDAUTHPRODUCTLOANTYPE = @ID AND IDPRODUCTATTRIBUTE = @IDATTRIBUTE AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				dParams = new ParameterCollection(DB);
				dParams.AddLong("ID", mID);
				dParams.AddDateTime("NOW", DateTime.Now);
				dParams.AddLong("IDATTRIBUTE", aIdAttribute);
				dParams.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
				dParams.AddString("U", aUser);
				DB.ExecuteNonQuery(mSqlString, dParams);

				// Closes the gap left by the removed row, e.g. removing position 2 from 1 to 4
				// turns 3 and 4 into 2 and 3.
				mSqlString = "UPDATE RM_PRODUCTATTRIBUTEREL SET ORDERNUM = ORDERNUM - 1 WHERE IDAUTHPRODUCTLOANTYPE = @ID AND ORDERNUM > @NR AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				dParams = new ParameterCollection(DB);
				dParams.AddLong("ID", mID);
				dParams.AddLong("NR", nr);
				dParams.AddDateTime("NOW", DateTime.Now);
				DB.ExecuteNonQuery(mSqlString, dParams);
				return true;
			} catch (Exception) {
				return false;
			}
		}
		#endregion
		#region static method
		/// <summary>
		/// Searches without excluding any attribute.
		/// </summary>
		public static DataTable SearchProduct(DBLib aDb, string aSearchedName) {
			return SearchProductExtraneousToAttribute(aDb, aSearchedName, null);
		}
		public static DataTable SearchProductExtraneousToAttribute(DBLib aDb, string aSearchedName, object aIdAttribute) {
			string sqlString = "SELECT LT.IDAUTHPRODUCTLOANTYPE IDPRODUCT, L.NAME FROM RM_LIST L JOIN RM_AUTHPRODUCTLOANTYPE LT ON (LT.IDLISTPRODUCT = L.IDLIST) WHERE LT.IDLISTLOANTYPE = (SELECT IDLIST FROM RM_LIST WHERE CODE = 'CORPLOAN') AND UPPER(L.NAME) LIKE UPPER(@SEARCHEDNAME)";
			ParameterCollection dParams = new ParameterCollection(aDb);
			// '*' acts as the wildcard and becomes SQL '%', e.g. 'inv*' matches every name
			// starting with INV in any letter case; a null search string throws here.
			dParams.AddString("SEARCHEDNAME", aSearchedName.Replace('*', '%'));
			if (aIdAttribute != null) {
				// With an attribute id, products that currently hold a relation to that attribute
				// are left out of the result.
				sqlString += " AND LT.IDAUTHPRODUCTLOANTYPE NOT IN (SELECT IDAUTHPRODUCTLOANTYPE FROM RM_PRODUCTATTRIBUTEREL WHERE IDPRODUCTATTRIBUTE = @IDA AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
				dParams.AddLong("IDA", aIdAttribute);
				dParams.AddDateTime("NOW", DateTime.Now);
			}
			DataTable dtbl = new DataTable();
			aDb.FillDataTable(dtbl, sqlString, dParams);
			return dtbl;
		}
		/// <summary>
		/// Computes the same next position that AddAtribute inserts, returned boxed as a long; it
		/// is 1 when the product has no current relations.
		/// </summary>
		public static object GetNextOrdernumForProductAttribute(DBLib aDb, object aIdProduct) {
			string sqlString = "SELECT NVL(MAX(ORDERNUM),0)+1 FROM RM_PRODUCTATTRIBUTEREL WHERE IDAUTHPRODUCTLOANTYPE = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			ParameterCollection dParams = new ParameterCollection(aDb);
			dParams.AddLong("ID", aIdProduct);
			dParams.AddDateTime("NOW", DateTime.Now);
			return aDb.GetLongResult(sqlString, dParams);
		}
		public static DataTable GetProductAttributeRelationReport(DBLib aDb) {
			// Returns every column of all relations valid at this moment, across all products.
			string sqlString = "SELECT * FROM RM_PRODUCTATTRIBUTEREL WHERE @NOW BETWEEN VALIDFROM AND VALIDTO";
			DataTable dtbl = new DataTable();
			ParameterCollection dParams = new ParameterCollection(aDb);
			dParams.AddDateTime("NOW", DateTime.Now);
			aDb.FillDataTable(dtbl, sqlString, dParams);
			return dtbl;
		}
		#endregion
	}
}
