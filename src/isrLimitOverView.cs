/*
 * Loads, filters and maintains the limit items of a corporate limit document, along with the
 * over-limit groups, overdrawings and shift records attached to it. An instance first calls
 * GetLimits, which fills the cached mLimits table in a single query. The instance Get*Limits
 * methods then slice that cache with DataTable.Select and return copies, while CreateRbiLimits and
 * GetNWUSummaryLimits write through isrLimit and reload the cache. The static members work
 * directly on a DBLib: they create summary, adjustment, over-limit and overdrawing rows, record
 * shift relations once the folder is past its first approval procedure or first business step, and
 * build display and export tables. Validity is checked as VALIDFROM/VALIDTO ranges against a NOW
 * parameter, and the Remove methods close a row's validity one second before now instead of
 * deleting it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using cz.belletix.db;
using cz.belletix.isor.Utils;
using cz.belletix.isor.Frame;

namespace cz.belletix.ISRCorporateBase
{
	/// <summary>
	/// Derives from isrDocument, whose DB, ID, DR and mSqlString members are used throughout. Every
	/// instance query overwrites mSqlString, so it only ever holds the statement that ran last.
	/// </summary>
	[Serializable]
	public class isrLimitOverView : isrDocument
	{
		/// <summary>
		/// Cache filled by GetLimits and read by every instance filter method, which clones its
		/// schema and copies matching rows into the clone. GetLimits must therefore run first;
		/// otherwise Clone hits a null field. GetLimits swaps in a fresh empty table before it
		/// queries, so a failed load leaves a table with no columns, and later Select calls fail
		/// inside their try blocks.
		/// </summary>
		private System.Data.DataTable mLimits;
		/// <summary>
		/// Language code set at construction. "CZ" selects the NAME column of list tables and any
		/// other value selects NAMEENG. The code is also passed unchanged to each isrLimit this
		/// instance creates.
		/// </summary>
		private string mLanguage;

		/// <summary>
		/// These values serve as row positions in the GetSummaryLimits(section) output, which is
		/// sorted by LIMITTYPECODE. For example, IsRBCZlimitBelowLegalLendingLimit passes
		/// SUMLIMIT_RISK = 2 and so reads the third row of the section's summary limits.
		/// </summary>
		public const int SUMLIMIT_INTERNAL =	1;
		public const int SUMLIMIT_FX =				0;
		public const int SUMLIMIT_RISK =			2;

		/// <summary>
		/// Shift types written into shift relations. BIG is used when the folder is past its first
		/// approval procedure. RISC or ACC is used when the folder is past its first business step:
		/// RISC only when the active step group template code is SGTE/005, ACC otherwise. The
		/// Remove methods filter on the literal 1 for BIG.
		/// </summary>
		public const long SHIFTTYPE_BIG =			1;
		public const long SHIFTTYPE_ACC =			2;
		public const long SHIFTTYPE_RISC =			3;

		/// <summary>
		/// Relation kinds stored with shift relations. When an object is removed, the Remove
		/// methods check for an existing ADDED relation of the same shift type and delete it, so an
		/// object added and removed within one shift leaves no trace. Otherwise they write a
		/// REMOVED relation.
		/// </summary>
		protected const long SHIFTRELTYPE_ADDED =	11;
		protected const long SHIFTRELTYPE_REMOVED =	12;

		/// <summary>
		/// Value type codes passed to isrLimit.SetPropertyShift and PropertyShiftString. This class
		/// itself passes NUMBER for overdraw limit amounts and STRING for the document note.
		/// </summary>
		protected const string VALUETYPE_BOOL =		"B";
		protected const string VALUETYPE_STRING =	"S";
		protected const string VALUETYPE_NUMBER =	"N";
		protected const string VALUETYPE_DATE =		"D";

		/// <summary>
		/// One static logger for the class. Only the instance methods that swallow exceptions write
		/// to it.
		/// </summary>
		private static readonly log4net.ILog log	=log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Apart from the base constructor call, both constructors only store the language. mLimits
		/// stays null until GetLimits is called.
		/// </summary>
		public isrLimitOverView(DBLib DBLib, string aLanguage) : base(DBLib)
		{
			mLanguage = aLanguage;
		}

		public isrLimitOverView(DBLib DBLib, long ID, string aLanguage) : base(DBLib, ID)
		{
			mLanguage = aLanguage;
		}

		/// <summary>
		/// Shorthand overloads that fill in the defaults: no task columns, items in state type 4
		/// left out, and GCC-category products kept.
		/// </summary>
		public bool GetLimits(bool aForAllGroup)
		{
			return GetLimits(aForAllGroup, false);
		}

		public bool GetLimits(bool aForAllGroup, bool aWithExistDocTasks)
		{
            return GetLimits(aForAllGroup, aWithExistDocTasks, false);
        }

		public bool GetLimits(bool aForAllGroup, bool aWithExistDocTasks, bool aAllItemState)
		{
            return GetLimits(aForAllGroup, aWithExistDocTasks, aAllItemState, true);
        }

		/// <summary>
		/// Rebuilds mLimits from the database for the document(s) in DR.IDDOCUMENT and returns true
		/// on success. Every instance filter below depends on the column names produced here
		/// (DITYPE, LIMITSECTION, LIMITTYPECODE, IDNWU, the EUR/CZK amounts, FORBEARANCE and so
		/// on). Renaming a column alias breaks those Select strings silently at run time, not at
		/// compile time.
		/// </summary>
		public bool GetLimits(bool aForAllGroup, bool aWithExistDocTasks, bool aAllItemState, bool aWithGccLimits)
		{
			try
			{
                // Chosen once per call; the same column name is spliced into several list lookups
                // further down.
                string nameProp = mLanguage == "CZ" ? "NAME" : "NAMEENG";
                // With aWithExistDocTasks the query gains EXISTTASKNEW and EXISTTASKMAINTENANCE,
                // both computed per item by the database package function. Without it these
                // columns are absent, so callers must not read them unless they passed true.
                string existTaskProps = aWithExistDocTasks
                    ? ", RM_Task_pkg.ExistsTaskForLimit(DI.IDDOCUMENTITEM, 'CONTRACT', 'Y') EXISTTASKNEW, RM_Task_pkg.ExistsTaskForLimit(DI.IDDOCUMENTITEM, 'CREADOC', 'N') EXISTTASKMAINTENANCE "
                    : "";
                // The table is replaced before the query runs. If the query throws, mLimits is
                // left as an empty table with no columns.
                mLimits = new DataTable();
				
				// Returns one row per item of type C_LIM, C_SUMLIM, C_NWULIM or C_NWUSUMLIM. Each
				// property comes from an ID_VALUE row valid at @NOW. The amount properties are
				// wrapped in NVL(…,0), while NETMARGIN, IDNWU and LIMITIDENT stay NULL when unset.
				// PARTNERNAME and PARTNERIDENT take the company name/number for partner types 1
				// and 3 (or type 4 whose second type is 1 or 3), and surname plus first name with
				// IDENTIFICATIONNUMBER otherwise. COLLATERAL is the smaller of NEWCZK and the
				// stored collateral. DR.IDDOCUMENT is concatenated straight into the IN list.
				mSqlString = "SELECT DI.IDDOCUMENT, DI.IDDOCUMENTITEM, DI.CODE, DI.NAME, DIT.CODE DITYPE, " +
						"	   DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, " +
						"		   P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) AS PARTNERNAME, " +
						"	    DECODE(P.IDPARTNERTYPE, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, 4, DECODE(P.IDPARTNERTYPE2, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, " +
						"		   P.IDENTIFICATIONNUMBER), P.IDENTIFICATIONNUMBER) AS PARTNERIDENT, " +
						"		   (SELECT STRINGVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"		   IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')) AS LIMITSECTION, " +
						"		   (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"		   IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDLIMITTYPE')) AS IDLIMITTYPE, " +
						"		   (SELECT " + nameProp + " FROM RM_LIST WHERE IDLIST = (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM " +
						"			AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDLIMITTYPE'))) AS LIMITTYPE, " +
                        "		   (SELECT CODE FROM RM_LIST WHERE IDLIST = (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM " +
                        "			AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDLIMITTYPE'))) AS LIMITTYPECODE, " +
						"		   NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"		   IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'OUTSTANDEUR')),0) AS OUTSTANDEUR, " +
						"		   NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"		   IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'EXISTINGEUR')),0) AS EXISTINGEUR, " +
						"		   NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"		   IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'CHANGEEUR')),0) AS CHANGEEUR, " +
						"		   NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"		   IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWEUR')),0) AS NEWEUR, " +
						"		   (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"		   IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NETMARGIN')) AS NETMARGIN, " +
						"		   CP.MATURITY, CP.AVAILABILITY, CP.PRICING, SST.NAME IDSPPISTATENAME, " +
						"		   NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"		   IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'OUTSTANDCZK')),0) AS OUTSTANDCZK, " +
						"		   NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"		   IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'EXISTINGCZK')),0) AS EXISTINGCZK, " +
						"		   NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"		   IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'CHANGECZK')),0) AS CHANGECZK, " +
						"		   NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"		   IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWCZK')),0) AS NEWCZK, " +
						"		   (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"		   IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDNWU')) AS IDNWU, " +
						"		   (SELECT BOOLEANVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"		   IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'ISMANUALLYSET')) AS MANUALLYSET, " +
						"		   (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"		   IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMIT_IDENT')) AS LIMITIDENT, " +
						"		   (SELECT CODE FROM RM_LIST WHERE IDLIST = (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"		   IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'APPENDIX_TYPE')) AND IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = 'C_TC_AG7000002')) AS APPTYPE_CODE, " +
						"		   (SELECT " + nameProp + " FROM RM_LIST WHERE IDLIST = (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"		   IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'APPENDIX_TYPE')) AND IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = 'C_TC_AG7000002')) AS APPTYPE_NAME, " +
						"		   CP.LIMITNAME, C.CODE LIMITCURRENCY, CP.IDPRODUCT, CP.IDPRODUCTTYPE, LT.CODE LIMITTREECODE, CP.LIMIT_UID, CP.IDLIMITTREE, CP.IDPRODUCTRCCG, CP.IDREQUESTTYPE, CP.IDOPORTUNITY, " +
						"		CP.IDGRAVITY, SUBSTR(LGR.CODE , 14) GRAVITY_SHORT, CP.LOCALAPPROVED, SUBSTR(FBR.CODE, 5, 1) FORBEARANCE, CP.IDLIMITRELATION, DECODE(CP.IDLIMITRELATION, NULL, DI.ORDERNUM, (SELECT ORDERNUM FROM RM_DOCUMENTITEM WHERE IDDOCUMENTITEM = CP.IDLIMITRELATION)) AS MASTEROREDER, " +
						"		   LEAST((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWCZK')), CP.COLLATERAL) COLLATERAL, " +
						"		   (SELECT DECODE(COUNT(1), 0, 'N', 'Y') FROM ID_PRODUCTSUBST WHERE IDPRODUCTOLD = CP.IDPRODUCT AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPRODUCTSUBSTTYPE = 1) CANNEWCONDITIONS " + existTaskProps + ", DI.IDDOCUMENTITEMSTATETYPE, D.IDPARTNER " +
						"		   FROM RM_DOCUMENTITEM DI " +
						"		   JOIN RM_DOCUMENT D ON(D.IDDOCUMENT = DI.IDDOCUMENT) " +
						"		   JOIN RM_PARTNER P ON(D.IDPARTNER = P.IDPARTNER) " +
						"		   JOIN RM_DOCUMENTITEMTYPE DIT ON(DIT.IDDOCUMENTITEMTYPE = DI.IDDOCUMENTITEMTYPE) " +
						"		   LEFT OUTER JOIN ID_CORPLIMITPROPERTY CP ON(CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) " +
						"		   LEFT OUTER JOIN RM_CURRENCY C ON (C.IDCURRENCY = CP.IDLIMITCURRENCY) " +
						"		   LEFT OUTER JOIN RM_LIST LT ON (LT.IDLIST = CP.IDLIMITTREE) " +
						"		   LEFT OUTER JOIN RM_LIST LGR ON LGR.IDLIST = CP.IDGRAVITY " +
						"		   LEFT OUTER JOIN RM_LIST FBR ON FBR.IDLIST = CP.IDFORBEARANCE " +
						"		   LEFT OUTER JOIN ID_SPPISTATETYPE SST ON (SST.IDSPPISTATETYPE = CP.IDSPPISTATE) " +
						"		   WHERE DI.IDDOCUMENT IN (" + DR.IDDOCUMENT + ") " +
						"		   AND DIT.CODE IN ('C_LIM', 'C_SUMLIM', 'C_NWULIM', 'C_NWUSUMLIM') ";
                        
                // With aAllItemState the database function ShowLimit decides visibility per item.
                // Without it, only items in state type 4 are dropped; GetOLimits reports state
                // type 4 as DELETED.
                if (aAllItemState)
                {
                    mSqlString += "AND RM_CorpLimit_pkg.ShowLimit(DI.IDDOCUMENTITEM, DI.IDDOCUMENT) = 'Y' ";
                }
                else
                {
                    mSqlString += "AND DI.IDDOCUMENTITEMSTATETYPE <> 4 ";
                }

                // Leaves out items whose product belongs to a currently valid product category of
                // type 6.
                if (!aWithGccLimits)
                {
                    mSqlString += "AND CP.IDPRODUCT NOT IN (SELECT IDPRODUCT FROM ID_PRODUCTCATEGORY WHERE IDPRODUCTCATEGORYTYPE = 6 AND @NOW BETWEEN VALIDFROM AND VALIDTO) ";
                }

                 // Groups each related limit under its master. Example: master M has ORDERNUM 3,
                 // and its related items S1 and S2 have ORDERNUM 7 and 5. MASTEROREDER is 3 for
                 // all three, M sorts first through the 1/2 DECODE, and the related items then
                 // follow by their own ORDERNUM: M, S2, S1.
                 mSqlString += "ORDER BY DI.IDDOCUMENT, NVL(MASTEROREDER, DI.ORDERNUM), DECODE(CP.IDLIMITRELATION, NULL, 1, 2), DI.ORDERNUM";
				
				// A single DateTime.Now is bound as @NOW, so every validity check in this large
				// query sees the same instant.
				ParameterCollection pc = new ParameterCollection(DB);
				pc.AddDateTime("NOW", DateTime.Now);
				DB.FillDataTable(mLimits, mSqlString, pc);
				return true;
			}
			catch (Exception e)
			{
				// The error is logged and the method returns false. Callers that ignore the result
				// will then work against an empty table.
				log.Error(e);
				return false;
			}
		}

        /// <summary>
        /// Returns C_LIM rows of one section, sorted by partner name. By default items in state
        /// type 4 are left out; withChanges keeps them as well. The returned table is a detached
        /// copy of the matching cache rows.
        /// </summary>
        public DataTable GetStandardLimits(string aSection, bool withChanges = false)
        {
            // Clone runs outside the try, so a null mLimits (GetLimits never called) throws to the
            // caller instead of being logged.
            DataTable table = mLimits.Clone();
            try
            {
                // Example: aSection "RBCZ" with withChanges false produces
                // "IDDOCUMENTITEMSTATETYPE <> 4 AND DITYPE IN ('C_LIM') AND LIMITSECTION IN
                // ('RBCZ')". The section text is inserted between quotes, so a value containing a
                // quote breaks the expression.
                string select = string.Format("{0}DITYPE IN ('C_LIM') AND LIMITSECTION IN ('{1}')", withChanges ? "" : "IDDOCUMENTITEMSTATETYPE <> 4 AND ", aSection);
                DataRow[] rows = mLimits.Select(select, "PARTNERNAME ASC");
                foreach (DataRow row in rows)
                {
                    // ImportRow adds a copy to the new table, so callers can change the returned
                    // rows without touching mLimits.
                    table.ImportRow(row);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only; the caller receives whatever rows were imported before
                // the failure, possibly none.
                log.Error(ex);
            }
            return table;
        }

        /// <summary>
        /// Every C_LIM row in the cache, with no section or state filter. The filtering done by
        /// GetLimits is all that applies here.
        /// </summary>
        public DataTable GetStandardLimits()
        {
            DataTable table = mLimits.Clone();
            try
            {
                DataRow[] rows = mLimits.Select("DITYPE IN ('C_LIM')", "PARTNERNAME ASC");
                foreach (DataRow row in rows)
                {
                    table.ImportRow(row);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return table;
        }

        /// <summary>
        /// Covers both ordinary and NWU summary items. There is no state filter and no sort, so the
        /// rows keep the cache order set by the GetLimits ORDER BY.
        /// </summary>
        public DataTable GetSummaryLimits()
        {
            DataTable table = mLimits.Clone();
            try
            {
                DataRow[] rows = mLimits.Select("DITYPE IN ('C_SUMLIM','C_NWUSUMLIM')");
                foreach (DataRow row in rows)
                {
                    table.ImportRow(row);
                }
            }
            catch(Exception ex)
            {
                log.Error(ex);
            }
            return table;
        }

        /// <summary>
        /// Sorting by LIMITTYPECODE is what lets GetSummaryLimit and the SUMLIMIT_* constants
        /// address summary rows by position. Changing this sort order changes which row each
        /// constant picks.
        /// </summary>
        public DataTable GetSummaryLimits(string aSection)
        {
            DataTable table = mLimits.Clone();
            try
            {
                DataRow[] rows = mLimits.Select("DITYPE IN ('C_SUMLIM') AND IDDOCUMENTITEMSTATETYPE <> 4 AND LIMITSECTION IN ('" + aSection + "')", "LIMITTYPECODE ASC");
                foreach (DataRow row in rows)
                {
                    table.ImportRow(row);
                }
            }
            catch(Exception ex)
            {
                log.Error(ex);
            }
            return table;
        }

		/// <summary>
		/// Creates a fresh set of "RBIGroup" summary items and copies into each one the eight EUR
		/// and CZK amounts of the "RZBGroup" summary with the same LIMITTYPECODE. It then reloads
		/// the cache and returns the RBIGroup summaries. Each call inserts a new set of items,
		/// because CreateSummaryLimits does not check for existing ones.
		/// </summary>
		public DataTable CreateRbiLimits(long aIdUser, string aUser)
		{
			// GetLimits(false) must come after the insert, otherwise the new RBIGroup items would
			// be missing from the cache that the next lines filter.
			CreateSummaryLimits(DB, ID, "RBIGroup", aIdUser, aUser);
			GetLimits(false);

			DataTable rzbLimits = GetSummaryLimits("RZBGroup");
			DataTable rbiLimits = GetSummaryLimits("RBIGroup");
			foreach (DataRow rzbLimit in rzbLimits.Rows)
			{
				// Takes the first RBIGroup row with the same type code. If no such row exists,
				// indexing the empty array throws and the remaining types are not copied.
				DataRow rbiLimit = rbiLimits.Select("LIMITTYPECODE = '" + rzbLimit["LIMITTYPECODE"] + "'")[0];
				// The isrLimit is created with a null workflow database and the instance language.
				// Save then stores the copied amounts for that item, stamped with the given user
				// and the current time.
				isrLimit l = new isrLimit(DB, null, Convert.ToInt64(rbiLimit["IDDOCUMENTITEM"]), mLanguage);
				l.Outstand_EUR = Convert.ToDecimal(rzbLimit["OUTSTANDEUR"]);
				l.Existing_EUR = Convert.ToDecimal(rzbLimit["EXISTINGEUR"]);
				l.Change_EUR = Convert.ToDecimal(rzbLimit["CHANGEEUR"]);
				l.New_EUR = Convert.ToDecimal(rzbLimit["NEWEUR"]);
				l.Outstand = Convert.ToDecimal(rzbLimit["OUTSTANDCZK"]);
				l.Existing = Convert.ToDecimal(rzbLimit["EXISTINGCZK"]);
				l.Change = Convert.ToDecimal(rzbLimit["CHANGECZK"]);
				l.New = Convert.ToDecimal(rzbLimit["NEWCZK"]);
				l.Save(aIdUser, aUser, DateTime.Now);
			}
			// The cache is reloaded a second time so that the returned table shows the values just
			// saved, not the zeros read before the copy.
			GetLimits(false);
			return GetSummaryLimits("RBIGroup");
		}

        /// <summary>
        /// Positional lookup: aLimitType is a row index into the LIMITTYPECODE-sorted summaries of
        /// aSection, which is why the SUMLIMIT_* constants are passed here. An index past the last
        /// row throws.
        /// </summary>
        public DataRow GetSummaryLimit(string aSection, int aLimitType)
        {
            return GetSummaryLimits(aSection).Rows[aLimitType];
        }

		/// <summary>
		/// Takes the first "ADJUST" summary row, the one CreateLimitAdjust creates. It replaces the
		/// four CZK amounts with the EUR amounts converted at aDateForRate. The row belongs to a
		/// copied table, so the cache keeps its stored CZK values.
		/// </summary>
		public DataRow GetAdjustLimit(DateTime aDateForRate)
		{
			DataRow drAdjust = GetSummaryLimits("ADJUST").Rows[0];
			drAdjust["OUTSTANDCZK"] = RB.Isor.Common.Lists.CurrencyRate.GetEURInCZK(DB, Convert.ToDecimal(drAdjust["OUTSTANDEUR"]), aDateForRate);
			drAdjust["EXISTINGCZK"] = RB.Isor.Common.Lists.CurrencyRate.GetEURInCZK(DB, Convert.ToDecimal(drAdjust["EXISTINGEUR"]), aDateForRate);
			drAdjust["CHANGECZK"] = RB.Isor.Common.Lists.CurrencyRate.GetEURInCZK(DB, Convert.ToDecimal(drAdjust["CHANGEEUR"]), aDateForRate);
			drAdjust["NEWCZK"] = RB.Isor.Common.Lists.CurrencyRate.GetEURInCZK(DB, Convert.ToDecimal(drAdjust["NEWEUR"]), aDateForRate);
			return drAdjust;
		}

        /// <summary>
        /// NWU counterpart of GetStandardLimits: selects C_NWULIM rows by IDNWU instead of by
        /// section, with the same withChanges rule and sorted by partner name.
        /// </summary>
        public DataTable GetNWUStandardLimits(long aIdNWU, bool withChanges = false)
        {
            DataTable table = mLimits.Clone();
            try
            {
                string select = string.Format("{0}DITYPE IN ('C_NWULIM') AND IDNWU IN ({1})", withChanges ? "" : "IDDOCUMENTITEMSTATETYPE <> 4 AND ", aIdNWU.ToString());
                DataRow[] rows = mLimits.Select(select, "PARTNERNAME ASC");
                foreach (DataRow row in rows)
                {
                    table.ImportRow(row);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return table;
        }

        /// <summary>
        /// Returns the NWU summary rows for one NWU and repairs the set when it does not hold
        /// exactly three rows. Unlike the other filters there is no try block, so a missing cache
        /// or a database error reaches the caller.
        /// </summary>
        public DataTable GetNWUSummaryLimits(long aIdNWU)
        {
            DataTable table = mLimits.Clone();
            DataRow[] rows = mLimits.Select("DITYPE IN ('C_NWUSUMLIM') AND IDDOCUMENTITEMSTATETYPE <> 4 AND IDNWU IN (" + aIdNWU.ToString() + ")", "LIMITTYPECODE ASC");
            foreach (DataRow row in rows)
            {
                table.ImportRow(row);
            }

            // Any count other than three, including zero, triggers a rebuild. Every existing
            // summary item for the NWU is set to CANCELED, a new set is created and its Internal
            // and FX values are recalculated.
            if (table.Rows.Count != 3)
            {
                foreach (DataRow row in table.Rows)
                {
                    // Each cancellation runs as the current user and with language "CZ", whatever
                    // language this instance was built with.
                    isrLimit l = new isrLimit(DB, null, Convert.ToInt64(row["IDDOCUMENTITEM"]), "CZ");
                    l.SetDocItemState("CANCELED", UserIdentity.Current.IdUser, UserIdentity.Current.ShortName, true);
                }
                // The new items come from CreateSummaryLimits with aIdNWU set, so they carry the
                // IDNWU property that the select above filters on.
                CreateSummaryLimits(DB, ID, "NWU", aIdNWU, UserIdentity.Current.IdUser, UserIdentity.Current.ShortName);
                isrLimit.RecountSummaryLimit(DB, ID, "NWU", "Internal", aIdNWU, DateTime.Now);
                isrLimit.RecountSummaryLimit(DB, ID, "NWU", "FX", aIdNWU, DateTime.Now);
                // The reload uses aAllItemState = true, so from now on the whole cache reflects
                // the ShowLimit filter instead of the state-4 filter. This affects every later
                // filter call on this instance.
                GetLimits(false, false, true);

                // The select is repeated on the reloaded cache. If the rebuild again produces a
                // count other than three, the table is returned as it is, without another attempt.
                table = mLimits.Clone();
                rows = mLimits.Select("DITYPE IN ('C_NWUSUMLIM') AND IDDOCUMENTITEMSTATETYPE <> 4 AND IDNWU IN (" + aIdNWU.ToString() + ")", "LIMITTYPECODE ASC");
                foreach (DataRow row in rows)
                {
                    table.ImportRow(row);
                }
            }

            return table;
        }


        /// <summary>
        /// Positional lookup like GetSummaryLimit. Calling it may trigger the rebuild in
        /// GetNWUSummaryLimits.
        /// </summary>
        public DataRow GetNWUSummaryLimit(long aIdNWU, int aLimitType)
        {
            return GetNWUSummaryLimits(aIdNWU).Rows[aLimitType];
        }

		/// <summary>
		/// Lists the currently valid entries of list group 1006 that this document uses. An entry
		/// counts as used when its IDLIST appears as the IDNWU value of one of the document's items
		/// not in state type 4. NWU combines the name with the code in parentheses, and the result
		/// is ordered by name.
		/// </summary>
		public DataTable GetFilledNWUList()
		{
			ParameterCollection pc = new ParameterCollection(DB);
			DataTable dtNWU = new DataTable();
			string nameProp = mLanguage == "CZ" ? "NAME" : "NAMEENG";
			mSqlString = "SELECT L.IDLIST IDNWU, L." + nameProp + " NAME, L.CODE, L." + nameProp + " || ' (' || L.CODE || ')' AS NWU " +
				"	   FROM RM_LIST L " +
				"	   WHERE L.IDLISTGROUP = 1006 " +
				"	   AND @NOW BETWEEN L.VALIDFROM AND L.VALIDTO " +
				"	   AND L.IDLIST IN (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM " +
				"		IN(SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDDOC AND IDDOCUMENTITEMSTATETYPE <> 4) " +
				"		AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDNWU')) ORDER BY NAME";
			pc.AddLong("IDDOC", DR.IDDOCUMENT);
			pc.AddDateTime("NOW", DateTime.Now);
			DB.FillDataTable(dtNWU, mSqlString, pc);
			return dtNWU;
		}

		/// <summary>
		/// Takes one NWU out of the document in three statements against the items of that NWU
		/// whose state code is not CANCELED. First it ends their current state rows, then it adds a
		/// state row of type 4 valid from now, and finally it sets the item's state type to 4. The
		/// statements run without a transaction, so a failure partway leaves the earlier ones
		/// applied.
		/// </summary>
		public void RemoveNWU(object aIdNWU, string aUser, long aIdUser)
		{
			ParameterCollection pc = new ParameterCollection(DB);
			// Closing the current state at now minus one second keeps the old and new state ranges
			// from overlapping at @NOW.
			mSqlString = "UPDATE RM_DOCUMENTITEMSTATE SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDDOCUMENTITEM IN " +
				"(SELECT DI.IDDOCUMENTITEM FROM RM_DOCUMENTITEM DI " +
				"JOIN RM_DOCUMENTITEMSTATETYPE DIST ON (DIST.IDDOCUMENTITEMSTATETYPE = DI.IDDOCUMENTITEMSTATETYPE) " +
				"JOIN ID_VALUE V ON (V.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) " +
                "JOIN ID_PROPERTY P ON (P.IDPROPERTY = V.IDPROPERTY) " +
				"WHERE DI.IDDOCUMENT = @IDDOC AND DIST.CODE <> 'CANCELED' AND P.CODE = 'IDNWU' AND V.NUMERICVALUE = @IDNWU) " +
				"AND @NOW BETWEEN VALIDFROM AND VALIDTO";

			pc.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
			pc.AddString("U", aUser);
			pc.AddLong("IDDOC", DR.IDDOCUMENT);
			pc.AddLong("IDNWU", aIdNWU);
			pc.AddDateTime("NOW", DateTime.Now);
			DB.ExecuteNonQuery(mSqlString, pc);

			pc = new ParameterCollection(DB);
			// The new state row is valid up to Lib.sMaxDate. Its id comes from
			// RM_DOCUMENTITEMSTATE_SEQ, so one row is inserted per matching item.
			mSqlString = "INSERT INTO RM_DOCUMENTITEMSTATE (IDDOCUMENTITEMSTATE, IDDOCUMENTITEMSTATETYPE, IDDOCUMENTITEM, IDUSER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
				"SELECT RM_DOCUMENTITEMSTATE_SEQ.NEXTVAL, 4, DI.IDDOCUMENTITEM, @IDU, @NOW, @MAXDATE, @U, @NOW FROM RM_DOCUMENTITEM DI " +
				"JOIN RM_DOCUMENTITEMSTATETYPE DIST ON (DIST.IDDOCUMENTITEMSTATETYPE = DI.IDDOCUMENTITEMSTATETYPE) " +
				"JOIN ID_VALUE V ON (V.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) " +
                "JOIN ID_PROPERTY P ON (P.IDPROPERTY = V.IDPROPERTY) " +
				"WHERE DI.IDDOCUMENT = @IDDOC AND DIST.CODE <> 'CANCELED' AND P.CODE = 'IDNWU' AND V.NUMERICVALUE = @IDNWU";

			pc.AddLong("IDU", aIdUser);
			pc.AddDateTime("MAXDATE", Lib.sMaxDate);
			pc.AddString("U", aUser);
			pc.AddLong("IDDOC", DR.IDDOCUMENT);
			pc.AddLong("IDNWU", aIdNWU);
			pc.AddDateTime("NOW", DateTime.Now);
			DB.ExecuteNonQuery(mSqlString, pc);

			pc = new ParameterCollection(DB);
			// This statement must run last. The two statements above find their items by joining
			// on DI.IDDOCUMENTITEMSTATETYPE, which this one rewrites, so running it earlier would
			// change which items they match.
			mSqlString = "UPDATE RM_DOCUMENTITEM SET IDDOCUMENTITEMSTATETYPE = 4, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDDOCUMENTITEM IN " +
				"(SELECT DI.IDDOCUMENTITEM FROM RM_DOCUMENTITEM DI " +
				"JOIN RM_DOCUMENTITEMSTATETYPE DIST ON (DIST.IDDOCUMENTITEMSTATETYPE = DI.IDDOCUMENTITEMSTATETYPE) " +
				"JOIN ID_VALUE V ON (V.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) " +
                "JOIN ID_PROPERTY P ON (P.IDPROPERTY = V.IDPROPERTY) " +
				"WHERE DI.IDDOCUMENT = @IDDOC AND DIST.CODE <> 'CANCELED' AND P.CODE = 'IDNWU' AND V.NUMERICVALUE = @IDNWU)";
			
			pc.AddString("U", aUser);
			pc.AddLong("IDDOC", DR.IDDOCUMENT);
			pc.AddLong("IDNWU", aIdNWU);
			pc.AddDateTime("NOW", DateTime.Now);
			DB.ExecuteNonQuery(mSqlString, pc);
		}

		/// <summary>
		/// Complement of GetFilledNWUList: returns the currently valid list group 1006 entries that
		/// no item of the document outside state type 4 uses as IDNWU, typically for offering NWUs
		/// that can still be added.
		/// </summary>
		public DataTable GetUnfilledNWUList()
		{
			ParameterCollection pc = new ParameterCollection(DB);
			DataTable dtNWU = new DataTable();
            string nameProp = mLanguage == "CZ" ? "NAME" : "NAMEENG";
            mSqlString = "SELECT L.IDLIST,  L." + nameProp + " || ' (' || L.CODE || ')' AS NWU " +
				"   FROM RM_LIST L " +
				"   WHERE L.IDLISTGROUP = 1006 " +
				"   AND @NOW BETWEEN L.VALIDFROM AND L.VALIDTO " +
				"   AND L.IDLIST NOT IN (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM " +
				"      IN(SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDDOC AND IDDOCUMENTITEMSTATETYPE <> 4) " +
				"               AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDNWU')) ORDER BY NAME";
			pc.AddLong("IDDOC", DR.IDDOCUMENT);
			pc.AddDateTime("NOW", DateTime.Now);
			DB.FillDataTable(dtNWU, mSqlString, pc);
			return dtNWU;
		}

		/// <summary>
		/// Returns true when at least one folder holding this document has the user as folder user
		/// type 2, is in folder state 2, holds the document in state 3, and has the user's
		/// membership valid now.
		/// </summary>
		public bool CanEditLimits(object aIdUser)
		{
			ParameterCollection pc = new ParameterCollection(DB);
			DataTable dt = new DataTable();
			mSqlString = "SELECT decode(COUNT(1), 0, 0, 1) AS editable FROM rm_folder f " +
					" JOIN rm_docinfolder df on(df.idfolder = f.idfolder) " +
					" JOIN rm_folderuser fu ON(fu.idfolder = f.idfolder) " +
					" JOIN rm_document d ON(d.iddocument = df.iddocument) " +
					" WHERE df.iddocument = @IDDOC AND fu.idfolderusertype = 2 AND fu.iduser = @IDUser " +
					" AND f.idfolderstatetype = 2 AND d.iddocumentstatetype = 3 AND @NOW between fu.validfrom and fu.validto";

			pc.AddLong("IDDOC", DR.IDDOCUMENT);
			pc.AddLong("IDUser", aIdUser);
			pc.AddDateTime("NOW", DateTime.Now);
			DB.FillDataTable(dt, mSqlString, pc);
			// DECODE turns the count into 0 or 1, so exactly one row always comes back and any
			// positive count yields true.
			return Convert.ToInt64(dt.Rows[0]["EDITABLE"]) == 1;
		}

		/// <summary>
		/// Compares the NEWCZK amount of the third "RBCZ" summary row (position SUMLIMIT_RISK) with
		/// the LEGAL_LENDING_LIMIT parameter. GetLimits must have run first.
		/// </summary>
		public bool IsRBCZlimitBelowLegalLendingLimit()
		{
			string sql = "SELECT FVALUE FROM RM_RCBPARAM WHERE CODE = 'LEGAL_LENDING_LIMIT'";
			DataTable dt = new DataTable();
			DB.FillDataTable(dt, sql, null);
			// Only the first parameter row is read; the method fails if the parameter is missing.
			double legalLendingLimit = Convert.ToDouble(dt.Rows[0]["FVALUE"]);

			DataRow drRBCZ = GetSummaryLimit("RBCZ", SUMLIMIT_RISK);
			double sumRiskLimit  = Convert.ToDouble(drRBCZ["NEWCZK"]);

			// An amount equal to the parameter still counts as below the limit.
			return sumRiskLimit <= legalLendingLimit;
		}

		/// <summary>
		/// Returns "Y" as soon as any C_LIM row in the cache has FORBEARANCE "Y", and "N"
		/// otherwise. FORBEARANCE is the fifth character of the forbearance list code, taken in the
		/// GetLimits query.
		/// </summary>
		public string IsForbearance()
		{
			DataTable dt = GetStandardLimits();
			foreach (DataRow drLimit in dt.Rows)
			{
				if (drLimit["FORBEARANCE"].ToString() == "Y")
				{
					return "Y";
				}
			}
			return "N";
		}

		#region Shared Create Methods

		/// <summary>
		/// Creates a summary set for every section listed in CorpLimitSection, then one adjustment
		/// item. The result is false if any step failed.
		/// </summary>
		static public bool CreateBasicLimits(DBLib aDb, long aIdDocument, long aIdUser, string aUser)
		{
			bool result = true;
			DataTable dt = new DataTable();
			string stringSQL = "SELECT IDLIST, CODE, NAME FROM RM_LIST WHERE IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = 'CorpLimitSection')";
			aDb.FillDataTable(dt, stringSQL, null);
			foreach (DataRow dr in dt.Rows)
			{
				// Because && short-circuits, the first failure stops all later CreateSummaryLimits
				// calls and also skips CreateLimitAdjust. Items created before the failure stay in
				// the database.
				result = result && CreateSummaryLimits(aDb, aIdDocument, dr["CODE"].ToString(), aIdUser, aUser);
			}
			result = result && CreateLimitAdjust(aDb, aIdDocument, aIdUser, aUser);
			return result;
		}

		/// <summary>
		/// Calls SetAutomat("N") on every summary item except the two internal-limit items of the
		/// RBIGroup and RZBGroup sections.
		/// </summary>
		static public void SetSummaryLimitsAutomat(DBLib aDb, long aIdDocument)
		{
			isrLimitOverView iS = new isrLimitOverView(aDb, aIdDocument, "CZ");
			iS.GetLimits(false);
			DataTable dt1 = iS.GetSummaryLimits();
			foreach (DataRow dr in dt1.Rows)
			{
				// CreateSummaryLimits names items as section, a space, then the list name. These
				// literals therefore match only items whose list entry is named "Internal limit"
				// in those two sections; renaming the list entry makes them match nothing.
				if ((dr["NAME"].ToString() != "RBIGroup Internal limit") && (dr["NAME"].ToString() != "RZBGroup Internal limit"))
				{
					isrLimit iL = new isrLimit(aDb, null, Convert.ToInt64(dr["IDDOCUMENTITEM"]), "CZ");
					iL.SetAutomat("N");
				}
			}
		}

		/// <summary>
		/// Runs the database procedure for the whole document; all logic sits in the package.
		/// </summary>
		static public void MoveObsoleteProducts(DBLib aDb, long aIdDocument)
		{
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("aIdDocument", aIdDocument);
			aDb.ExecuteProcedure("RM_Corporate_pkg.MoveObsoleteProducts", pc);
		}

        /// <summary>
        /// The boolean is passed to the procedure as the string "Y" or "N".
        /// </summary>
        static public void MoveObsoleteProductTypes(DBLib aDb, long aIdDocument, bool aIsLC)
        {
            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddLong("aIdDocument", aIdDocument);
            pc.AddString("aIsLC", (aIsLC ? "Y" : "N"));
            aDb.ExecuteProcedure("RM_Corporate_pkg.MoveObsoleteProductTypes", pc);
        }

        /// <summary>
        /// Overload for ordinary (non-NWU) summary sets.
        /// </summary>
        static public bool CreateSummaryLimits(DBLib aDb, long aIdDocument, string aSection, long aIdUser, string aUser)
        {
            return CreateSummaryLimits(aDb, aIdDocument, aSection, null, aIdUser, aUser);
        }

		/// <summary>
		/// Inserts one summary item per entry of the CorpSummaryLimitTypes list, each with its
		/// type, section and ISMANUALLYSET = 'N' properties, and with IDNWU when aIdNWU is not
		/// null. Returns false on any exception. There is no transaction, so items inserted before
		/// the failure remain.
		/// </summary>
		static public bool CreateSummaryLimits(DBLib aDb, long aIdDocument, string aSection, object aIdNWU, long aIdUser, string aUser)
		{
			try
			{
                string sql;
                long idPropertyNWU = 0;

                // A non-null aIdNWU switches the item type to C_NWUSUMLIM and requires the IDNWU
                // property id. Null creates plain C_SUMLIM items.
                if (aIdNWU != null)
                {
                    sql = "SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDNWU'";
                    idPropertyNWU = aDb.GetLongResult(sql, null);
					sql = "SELECT IDDOCUMENTITEMTYPE FROM RM_DOCUMENTITEMTYPE WHERE CODE = 'C_NWUSUMLIM'";
                }
                else
                {
					sql = "SELECT IDDOCUMENTITEMTYPE FROM RM_DOCUMENTITEMTYPE WHERE CODE = 'C_SUMLIM'";
                }
                // The type, property and list ids are resolved once before the loop and reused for
                // every inserted item.
                long idDocumentItemType = aDb.GetLongResult(sql, null);

                sql = "SELECT IDLIST, CODE, NAME FROM RM_LIST WHERE IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = 'CorpSummaryLimitTypes')";
                DataTable dt = new DataTable();
                aDb.FillDataTable(dt, sql, null);

                sql = "SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDLIMITTYPE'";
                long idPropertyType = aDb.GetLongResult(sql, null);

                sql = "SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION'";
                long idPropertySection = aDb.GetLongResult(sql, null);

                sql = "SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'ISMANUALLYSET'";
                long idPropertyManualy = aDb.GetLongResult(sql, null);


                // One iteration per summary limit type; the list decides how many items are
                // created.
                foreach (DataRow dr in dt.Rows)
				{
					// The item id is taken from the sequence first, because the following property
					// inserts need to reference it.
					sql = "SELECT RM_DOCUMENTITEM_SEQ.NEXTVAL FROM DUAL";
					ParameterCollection pc = new ParameterCollection(aDb);
					long idDI = aDb.GetLongResult(sql, pc);
					// New items start in state type 3 with ORDERNUM 1, so every summary item of a
					// set shares the same order number.
					sql = "INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENTITEMTYPE, IDDOCUMENT, CODE, NAME, ISSUED, IDDOCUMENTITEMSTATETYPE, ORDERNUM, CREATED, IDUSERCREATEDBY, CREATEDBY, CREATEDAT) " +
						"VALUES (@ID, @IDDITYPE, @IDDOCUMENT, @CODE, @N, @NOW, 3, 1, @NOW, @IDUSER, @U, @NOW)";
					pc = new ParameterCollection(aDb);
					pc.AddLong("ID", idDI);
					pc.AddLong("IDDITYPE", idDocumentItemType);
					pc.AddLong("IDDOCUMENT", aIdDocument);
					// Example: section "RBCZ", list code "X" and document 123 give the code
					// "LIM/RBCZ_X/123".
					pc.AddString("CODE", "LIM/" + aSection + "_" + dr["CODE"] + "/" + aIdDocument);
					// The list entry coded "FX" gets its list name without a prefix; every other
					// entry gets the section and a space in front, which is the form
					// SetSummaryLimitsAutomat compares against.
					pc.AddString("N", ((dr["CODE"].ToString() == "FX") ? "" : aSection + " ") + dr["NAME"]);
					pc.AddLong("IDUSER", aIdUser);
					pc.AddString("U", aUser);
					pc.AddDateTime("NOW", DateTime.Now);
					aDb.ExecuteNonQuery(sql, pc);

					// Any error in the state row insert is swallowed, so an item can exist without
					// a state row while the method still returns true.
					try
					{
						sql = "INSERT INTO RM_DOCUMENTITEMSTATE (IDDOCUMENTITEMSTATE, IDDOCUMENTITEM, IDDOCUMENTITEMSTATETYPE, IDUSER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
							"VALUES (RM_DOCUMENTITEMSTATE_SEQ.NEXTVAL, @ID, 3, @IDUSER, @NOW, @MAXDATE, @USERNAME, @NOW)";
						pc = new ParameterCollection(aDb);
						pc.AddLong("ID", idDI);
						pc.AddLong("IDUSER", aIdUser);
						pc.AddDateTime("MAXDATE", Lib.sMaxDate);
						pc.AddString("USERNAME", aUser);
						pc.AddDateTime("NOW", DateTime.Now);
						aDb.ExecuteNonQuery(sql, pc);
					}
					catch { }

					// Each property is stored as an ID_VALUE row valid from now until
					// Lib.sMaxDate. That range is what the @NOW checks in GetLimits rely on to
					// find it.
					sql = "INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDDOCUMENTITEM, NUMERICVALUE, VALIDFROM, VALIDTO) " +
						"VALUES (ID_VALUE_SEQ.NEXTVAL, @IDPROPERTY, @IDDOCUMENTITEM, @IDLIMITTYPE, @NOW, @MAXDATE)";
					pc = new ParameterCollection(aDb);
					pc.AddLong("IDPROPERTY", idPropertyType);
					pc.AddLong("IDDOCUMENTITEM", idDI);
					pc.AddLong("IDLIMITTYPE", dr["IDLIST"]);
					pc.AddDateTime("MAXDATE", Lib.sMaxDate);
					pc.AddDateTime("NOW", DateTime.Now);
					aDb.ExecuteNonQuery(sql, pc);

					sql = "INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDDOCUMENTITEM, STRINGVALUE, VALIDFROM, VALIDTO) " +
						"VALUES (ID_VALUE_SEQ.NEXTVAL, @IDPROPERTY, @IDDOCUMENTITEM, @SECTION, @NOW, @MAXDATE)";
					pc = new ParameterCollection(aDb);
					pc.AddLong("IDPROPERTY", idPropertySection);
					pc.AddLong("IDDOCUMENTITEM", idDI);
					pc.AddString("SECTION", aSection);
					pc.AddDateTime("MAXDATE", Lib.sMaxDate);
					pc.AddDateTime("NOW", DateTime.Now);
					aDb.ExecuteNonQuery(sql, pc);

					// ISMANUALLYSET starts as 'N' on every new summary item.
					sql = "INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDDOCUMENTITEM, BOOLEANVALUE, VALIDFROM, VALIDTO) " +
						"VALUES (ID_VALUE_SEQ.NEXTVAL, @IDPROPERTY, @IDDOCUMENTITEM, 'N', @NOW, @MAXDATE)";
					pc = new ParameterCollection(aDb);
					pc.AddLong("IDPROPERTY", idPropertyManualy);
					pc.AddLong("IDDOCUMENTITEM", idDI);
					pc.AddDateTime("MAXDATE", Lib.sMaxDate);
					pc.AddDateTime("NOW", DateTime.Now);
					aDb.ExecuteNonQuery(sql, pc);

                    if (aIdNWU != null)
                    {
                        sql = "INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDDOCUMENTITEM, NUMERICVALUE, VALIDFROM, VALIDTO) " +
                            "VALUES (ID_VALUE_SEQ.NEXTVAL, @IDPROPERTY, @IDDOCUMENTITEM, @IDNWU, @NOW, @MAXDATE)";
                        pc = new ParameterCollection(aDb);
                        pc.AddLong("IDPROPERTY", idPropertyNWU);
                        pc.AddLong("IDDOCUMENTITEM", idDI);
                        pc.AddLong("IDNWU", aIdNWU);
                        pc.AddDateTime("MAXDATE", Lib.sMaxDate);
                        pc.AddDateTime("NOW", DateTime.Now);
                        aDb.ExecuteNonQuery(sql, pc);
                    }
                }
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Creates the single "Limit adjustment" summary item of a document, in section ADJUST,
		/// with its limit type taken from the ADJUST list group. GetAdjustLimit and GetGccLimit
		/// later read this item as the first ADJUST summary row. Returns false on any exception,
		/// leaving earlier inserts in place.
		/// </summary>
		static public bool CreateLimitAdjust(DBLib aDb, long aIdDocument, long aIdUser, string aUser)
		{
			try
			{
				string sql = "SELECT IDDOCUMENTITEMTYPE FROM RM_DOCUMENTITEMTYPE WHERE CODE = 'C_SUMLIM'";
				long idDocumentItemType = aDb.GetLongResult(sql, null);

				sql = "SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDLIMITTYPE'";
				long idPropertyType = aDb.GetLongResult(sql, null);

				sql = "SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION'";
				long idPropertySection = aDb.GetLongResult(sql, null);

				// Resolves the one list entry coded ADJUST inside the ADJUST group. If it is
				// missing, the lookup fails before anything is inserted.
				sql = "SELECT IDLIST FROM RM_LIST WHERE CODE = 'ADJUST' AND IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = 'ADJUST')";
				long idType = aDb.GetLongResult(sql, null);

                sql = "SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'ISMANUALLYSET'";
                long idPropertyManualy = aDb.GetLongResult(sql, null);

                sql = "SELECT RM_DOCUMENTITEM_SEQ.NEXTVAL FROM DUAL";
				ParameterCollection pc = new ParameterCollection(aDb);
				long idDI = aDb.GetLongResult(sql, pc);
				sql = "INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENTITEMTYPE, IDDOCUMENT, CODE, NAME, ISSUED, IDDOCUMENTITEMSTATETYPE, ORDERNUM, CREATED, IDUSERCREATEDBY, CREATEDBY, CREATEDAT) " +
					"VALUES (@ID, @IDDITYPE, @IDDOCUMENT, @CODE, @N, @NOW, 3, 1, @NOW, @IDUSER, @U, @NOW)";
				pc = new ParameterCollection(aDb);
				pc.AddLong("ID", idDI);
				pc.AddLong("IDDITYPE", idDocumentItemType);
				pc.AddLong("IDDOCUMENT", aIdDocument);
				pc.AddString("CODE", "LIM/ADJUST/" + aIdDocument);
				pc.AddString("N", "Limit adjustment");
				pc.AddLong("IDUSER", aIdUser);
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(sql, pc);

				// As in CreateSummaryLimits, a failed state row insert is ignored.
				try
				{
					sql = "INSERT INTO RM_DOCUMENTITEMSTATE (IDDOCUMENTITEMSTATE, IDDOCUMENTITEM, IDDOCUMENTITEMSTATETYPE, IDUSER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
						"VALUES (RM_DOCUMENTITEMSTATE_SEQ.NEXTVAL, @ID, 3, @IDUSER, @NOW, @MAXDATE, @USERNAME, @NOW)";
					pc = new ParameterCollection(aDb);
					pc.AddLong("ID", idDI);
					pc.AddLong("IDUSER", aIdUser);
					pc.AddDateTime("MAXDATE", Lib.sMaxDate);
					pc.AddString("USERNAME", aUser);
					pc.AddDateTime("NOW", DateTime.Now);
					aDb.ExecuteNonQuery(sql, pc);
				}
				catch {	}

				sql = "INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDDOCUMENTITEM, NUMERICVALUE, VALIDFROM, VALIDTO) " +
					"VALUES (ID_VALUE_SEQ.NEXTVAL, @IDPROPERTY, @IDDOCUMENTITEM, @IDLIMITTYPE, @NOW, @MAXDATE)";
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDPROPERTY", idPropertyType);
				pc.AddLong("IDDOCUMENTITEM", idDI);
				pc.AddLong("IDLIMITTYPE", idType);
				pc.AddDateTime("MAXDATE", Lib.sMaxDate);
				pc.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(sql, pc);

				sql = "INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDDOCUMENTITEM, STRINGVALUE, VALIDFROM, VALIDTO) " +
					"VALUES (ID_VALUE_SEQ.NEXTVAL, @IDPROPERTY, @IDDOCUMENTITEM, 'ADJUST', @NOW, @MAXDATE)";
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDPROPERTY", idPropertySection);
				pc.AddLong("IDDOCUMENTITEM", idDI);
				pc.AddDateTime("MAXDATE", Lib.sMaxDate);
				pc.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(sql, pc);

                sql = "INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, IDDOCUMENTITEM, BOOLEANVALUE, VALIDFROM, VALIDTO) " +
                    "VALUES (ID_VALUE_SEQ.NEXTVAL, @IDPROPERTY, @IDDOCUMENTITEM, 'N', @NOW, @MAXDATE)";
                pc = new ParameterCollection(aDb);
                pc.AddLong("IDPROPERTY", idPropertyManualy);
                pc.AddLong("IDDOCUMENTITEM", idDI);
                pc.AddDateTime("MAXDATE", Lib.sMaxDate);
                pc.AddDateTime("NOW", DateTime.Now);
                aDb.ExecuteNonQuery(sql, pc);

                return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Swaps ORDERNUM between item 1 and the master of item 2 inside a transaction. Item 2 is
		/// first resolved through IDLIMITRELATION, so picking a related limit moves its whole
		/// master group.
		/// </summary>
		static public void ChangeLimitsOrder(DBLib aDb, long aIdDocumentItem1, long aIdDocumentItem2, string aUser)
		{
			aDb.BeginTransaction();
			try
			{
				ParameterCollection pc = new ParameterCollection(aDb);
				// NVL returns the item's own id when it has no master.
				string sql = "SELECT NVL(IDLIMITRELATION, IDDOCUMENTITEM) FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = @IDDI2";
				pc.AddLong("IDDI2", aIdDocumentItem2);
				long idDocumentItem2 = aDb.GetLongResult(sql, pc);

				pc = new ParameterCollection(aDb);
				DataTable dt = new DataTable();
				// The two ORDERNUM values are swapped by cross-assigning row 0 and row 1, so the
				// order in which the rows come back does not matter. If both ids resolve to the
				// same item, only one row returns, Rows[1] throws, and the transaction is rolled
				// back.
				sql = "SELECT IDDOCUMENTITEM, ORDERNUM FROM RM_DOCUMENTITEM WHERE IDDOCUMENTITEM IN (@IDDI1, @IDDI2)";
				pc.AddLong("IDDI1", aIdDocumentItem1);
				pc.AddLong("IDDI2", idDocumentItem2);
				aDb.FillDataTable(dt, sql, pc);

				// The same UPDATE text is reused for both rows; only the parameters change.
				sql = "UPDATE RM_DOCUMENTITEM SET ORDERNUM = @ORD, LASTLYEDITEDAT = @NOW, LASTLYEDITEDBY = @U WHERE IDDOCUMENTITEM = @IDDI";
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDDI", dt.Rows[0]["IDDOCUMENTITEM"]);
				pc.AddInt("ORD", dt.Rows[1]["ORDERNUM"]);
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(sql, pc);

				pc = new ParameterCollection(aDb);
				pc.AddLong("IDDI", dt.Rows[1]["IDDOCUMENTITEM"]);
				pc.AddInt("ORD", dt.Rows[0]["ORDERNUM"]);
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(sql, pc);
				aDb.CommitTransaction();
			}
			catch (Exception e)
			{
				// On any failure both updates are rolled back and the exception is passed on to
				// the caller.
				aDb.RollbackTransaction();
				throw e;
			}
		}

		/// <summary>
		/// Sums, in CZK at aDateForRate, the NEWEUR of every standard limit whose limit tree code
		/// is not C_TC_LT_017, then adds the adjustment item's NEWEUR. Example: two limits of
		/// 1,000,000 and 500,000 EUR plus an adjustment of -200,000 EUR are each converted by
		/// GetEURInCZK and the three results are added.
		/// </summary>
		static public decimal GetGccLimit(DBLib aDb, DBLib aWfDb, long aIdDocument, long aIdApprovalProcedure, DateTime aDateForRate)
		{
			isrLimitOverView l = new isrLimitOverView(aDb, aIdDocument, "CZ");
			l.GetLimits(false);

			decimal limit = 0;
			foreach (DataRow dr in l.GetStandardLimits().Rows)
			{
				// GetLimits wraps NEWEUR in NVL(…,0), so unset amounts arrive as 0 and simply add
				// nothing.
				if (dr["LIMITTREECODE"].ToString() != "C_TC_LT_017" && dr["NEWEUR"] != DBNull.Value)
				{
					limit += RB.Isor.Common.Lists.CurrencyRate.GetEURInCZK(aDb, Convert.ToDecimal(dr["NEWEUR"]), aDateForRate);
					
				}
			}

			// Requires the ADJUST item; without it, Rows[0] throws.
			DataRow drAdjust = l.GetSummaryLimit("ADJUST", 0);
			if (drAdjust["NEWEUR"] != DBNull.Value)
			{
				limit += RB.Isor.Common.Lists.CurrencyRate.GetEURInCZK(aDb, Convert.ToDecimal(drAdjust["NEWEUR"]), aDateForRate);
			}

			return limit;
		}

		/// <summary>
		/// Finds the latest valid date among the values of attribute group C_TC_2001 on the
		/// document's items and returns the number of months from today to that date, or 0 when
		/// there is none.
		/// </summary>
		static public int GetMaxToner(DBLib aDb, long aIdDocument)
		{
			ParameterCollection pc = new ParameterCollection(aDb);
			string sql = "SELECT A.VALUE FROM ID_LIMATTRGROUPTYPE GT " +
				"JOIN ID_CORPLIMITATTRGROUP G ON (G.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE) " +
				"JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) " +
				"WHERE G.IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDDOC) " +
				"AND GT.CODE IN ('C_TC_2001') " +
				"AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO " +
				"ORDER BY A.VALUE DESC";
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);

			// Values are stored as text, so only strings that Format.IsValidDate accepts are
			// compared. The descending SQL sort is a string sort, which is why the loop looks for
			// the maximum itself.
			DateTime max = DateTime.MinValue;
			foreach (DataRow dr in dt.Rows)
			{
				if (Format.IsValidDate(dr["VALUE"].ToString()))
				{
					if (Convert.ToDateTime(dr["VALUE"]) > max) { max = Convert.ToDateTime(dr["VALUE"]); }
				}
			}
			// DateTime.MinValue doubles as "no valid date found".
			if (max == DateTime.MinValue) { return 0; }
			else
			{
				DateTime today = DateTime.Today;
				// The month difference is rounded up when the day of the month is later. Example:
				// a date one year and two months ahead on day 20, seen on day 10, gives 12*1 + 2 +
				// 1 = 15. A date in the past gives a negative count.
				return 12 * (max.Year - today.Year) + (max.Month - today.Month) + (max.Day > today.Day ? 1 : 0);
			}
		}

		#endregion Shared methods

		#region Over limit methods

		/// <summary>
		/// Returns true when a currently valid over-limit of the document contains exactly the
		/// given limit items and sublimits. Equality is tested by equal counts plus membership of
		/// every given id, so duplicate ids in the input can match a stored set that has a
		/// different extra id.
		/// </summary>
		static public bool ExistThisOverLimit(DBLib aDb, long aIdDocument, long[] aIdLimits, long[] aIdSublimits)
		{
			string sql = "SELECT IDOVERLIMIT FROM ID_OVERLIMIT WHERE IDDOCUMENT = @IDDOC AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dtIdOL = new DataTable();
			aDb.FillDataTable(dtIdOL, sql, pc);

			// Limit items and sublimits share ID_OVERITEMINLIMIT; each row fills only one of the
			// two id columns, so two filtered queries split them.
			sql = "SELECT IDDOCUMENTITEM FROM ID_OVERITEMINLIMIT WHERE IDOVERLIMIT = @IDOL AND IDDOCUMENTITEM IS NOT NULL";
			string sql2 = "SELECT IDCORPSUBLIMIT FROM ID_OVERITEMINLIMIT WHERE IDOVERLIMIT = @IDOL AND IDCORPSUBLIMIT IS NOT NULL";
			foreach (DataRow dr in dtIdOL.Rows)
			{
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDOL", dr["IDOVERLIMIT"]);
				DataTable dtLimits = new DataTable();
				aDb.FillDataTable(dtLimits, sql, pc);

				pc = new ParameterCollection(aDb);
				pc.AddLong("IDOL", dr["IDOVERLIMIT"]);
				DataTable dtSublimits = new DataTable();
				aDb.FillDataTable(dtSublimits, sql2, pc);

				// The counts are compared first so that a stored set with extra members is
				// rejected without a membership check.
				if (aIdLimits.Length == dtLimits.Rows.Count && aIdSublimits.Length == dtSublimits.Rows.Count)
				{
					bool isEqual = true;
					foreach (long id in aIdLimits)
					{
						// Each given id must appear among the stored rows; one miss makes isEqual
						// false for the rest of the loop.
						isEqual = isEqual && (dtLimits.Select("IDDOCUMENTITEM = " + id).Length > 0);
					}
					if (isEqual)
					{
						foreach (long id in aIdSublimits)
						{
							isEqual = isEqual && (dtSublimits.Select("IDCORPSUBLIMIT = " + id).Length > 0);
						}
						if (isEqual) { return true; }
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Creates a valid over-limit row, then one member row per limit item and one per sublimit,
		/// and finally records ADDED shift relations as the folder state requires. None of this
		/// runs in a transaction here.
		/// </summary>
		static public void CreateOverLimit(DBLib aDb, DBLib aWfDb, long aIdDocument, long[] aIdLimits, long[] aIdSublimits, string aUser)
		{
			string sql = "SELECT ID_OVERLIMIT_SEQ.NEXTVAL FROM DUAL";
			long idOL = aDb.GetLongResult(sql, null);

			sql = "INSERT INTO ID_OVERLIMIT (IDOVERLIMIT, IDDOCUMENT, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) VALUES (@ID, @IDDOC, @NOW, @MAXDATE, @U, @NOW)";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", idOL);
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("MAXDATE", Lib.sMaxDate);
			pc.AddString("U", aUser);
			pc.AddDateTime("NOW", DateTime.Now);
			aDb.ExecuteNonQuery(sql, pc);

			// The two member inserts differ only in the column filled: IDDOCUMENTITEM for limits
			// and IDCORPSUBLIMIT for sublimits.
			sql = "INSERT INTO ID_OVERITEMINLIMIT (IDOVERITEMINLIMIT, IDOVERLIMIT, IDDOCUMENTITEM, CREATEDBY, CREATEDAT) " +
				"VALUES (ID_OVERITEMINLIMIT_SEQ.NEXTVAL, @IDOL, @IDL, @U, @NOW)";
			foreach (long idL in aIdLimits)
			{
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDOL", idOL);
				pc.AddLong("IDL", idL);
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(sql, pc);
			}

			sql = "INSERT INTO ID_OVERITEMINLIMIT (IDOVERITEMINLIMIT, IDOVERLIMIT, IDCORPSUBLIMIT, CREATEDBY, CREATEDAT) " +
				"VALUES (ID_OVERITEMINLIMIT_SEQ.NEXTVAL, @IDOL, @IDSL, @U, @NOW)";
			foreach (long idSL in aIdSublimits)
			{
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDOL", idOL);
				pc.AddLong("IDSL", idSL);
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(sql, pc);
			}

            // Shift recording depends on the folder holding the document, not on the over-limit
            // itself.
            long idFolder = isrFolder.GetIdFolderOfDocument(aDb, aIdDocument);

            // isMAP is true when the folder is no longer in its first approval procedure, and
            // isBPO when it is no longer first in business. The two flags are independent, so both
            // relations may be written.
            bool isMAP = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder);
            bool isBPO = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);

            if (isMAP) { isrLimit.SaveShiftRelation(aDb, aIdDocument, "ID_OVERLIMIT", idOL, SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, aUser); }
            // The business-side shift type is RISC only while the active step group template is
            // SGTE/005, and ACC otherwise. The same rule repeats in every shift-writing method
            // below.
            if (isBPO)
            {
                long shiftType = 0;
                if (isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005") { shiftType = SHIFTTYPE_RISC; }
                else { shiftType = SHIFTTYPE_ACC; }
                isrLimit.SaveShiftRelation(aDb, aIdDocument, "ID_OVERLIMIT", idOL, shiftType, SHIFTRELTYPE_ADDED, aUser);
            }
        }

		/// <summary>
		/// Closes the over-limit's validity one second before now and updates the shift relations
		/// so that the removal is recorded or an earlier addition cancelled. Member rows are left
		/// as they are.
		/// </summary>
		static public void RemoveOverLimit(DBLib aDb, DBLib aWfDb, long aIdOverLimit, string aUser)
		{
			string sql = "UPDATE ID_OVERLIMIT SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDOVERLIMIT = @ID";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdOverLimit);
			pc.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
			pc.AddString("U", aUser);
			pc.AddDateTime("NOW", DateTime.Now);
			aDb.ExecuteNonQuery(sql, pc);

			// The document id is read after the update. This query has no validity filter, so it
			// still finds the just-closed row.
			sql = "SELECT IDDOCUMENT FROM ID_OVERLIMIT WHERE IDOVERLIMIT = @ID";
			pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdOverLimit);
			long idDocument = aDb.GetLongResult(sql, pc);
			long idFolder = isrFolder.GetIdFolderOfDocument(aDb, idDocument);

            bool isMAP = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder);
            bool isBPO = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);
            // With neither flag set, the removal is not tracked at all.
            if (isMAP || isBPO)
            {
				DataTable dt = isrLimit.GetShiftRelations(aDb, "ID_OVERLIMIT", aIdOverLimit);
				if (isMAP)
				{
					// With no BIG relation yet, a REMOVED one is written. If the existing relation
					// is ADDED, the object was added during this shift, so that relation is
					// deleted instead and the object disappears from the shift. Any other existing
					// kind leaves things unchanged.
					DataRow[] drs = dt.Select("IDSHIFTTYPE = 1");
					if (drs.Length == 0)
					{
						isrLimit.SaveShiftRelation(aDb, idDocument, "ID_OVERLIMIT", aIdOverLimit, SHIFTTYPE_BIG, SHIFTRELTYPE_REMOVED, aUser);
					}
					else if (Convert.ToInt64(drs[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
					{
						isrLimit.RemoveShiftRelation(aDb, "ID_OVERLIMIT", aIdOverLimit, SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, aUser);
					}
				}
				// Same logic for the business-side shift type, which is resolved here from the
				// active step group at the time of removal.
				if (isBPO)
				{
					long shiftType = 0;
					if (isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005") { shiftType = SHIFTTYPE_RISC; }
					else { shiftType = SHIFTTYPE_ACC; }
					DataRow[] drs = dt.Select("IDSHIFTTYPE = " + shiftType);
					if (drs.Length == 0)
					{
						isrLimit.SaveShiftRelation(aDb, idDocument, "ID_OVERLIMIT", aIdOverLimit, shiftType, SHIFTRELTYPE_REMOVED, aUser);
					}
					else if (Convert.ToInt64(drs[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
					{
						isrLimit.RemoveShiftRelation(aDb, "ID_OVERLIMIT", aIdOverLimit, shiftType, SHIFTRELTYPE_ADDED, aUser);
					}
				}
            }
        }

		#region Over drawing methods

		/// <summary>
		/// Over-drawing counterpart of ExistThisOverLimit: compares partner sets by count and
		/// membership across all currently valid overdrawings of the document, with the same
		/// duplicate-id caveat.
		/// </summary>
		static public bool ExistThisOverDrawing(DBLib aDb, long aIdDocument, long[] aIdPartners)
		{
			string sql = "SELECT IDOVERDRAWING FROM ID_OVERDRAWING WHERE IDDOCUMENT = @IDDOC AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dtIdOD = new DataTable();
			aDb.FillDataTable(dtIdOD, sql, pc);

			sql = "SELECT IDPARTNER FROM ID_OVERDRAWINGROUP WHERE IDOVERDRAWING = @IDOD";
			foreach (DataRow dr in dtIdOD.Rows)
			{
				DataTable dt = new DataTable();
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDOD", dr["IDOVERDRAWING"]);
				aDb.FillDataTable(dt, sql, pc);

				// A stored group with a different number of partners is skipped without loading
				// anything further.
				if (aIdPartners.Length == dt.Rows.Count)
				{
					bool isEqual = true;
					foreach (long id in aIdPartners)
					{
						isEqual = isEqual && (dt.Select("IDPARTNER = " + id).Length > 0);
					}
					if (isEqual) { return true; }
				}
			}
			return false;
		}

		/// <summary>
		/// Creates a valid overdrawing and one group row per partner, then writes ADDED shift
		/// relations using the same MAP/BPO rules as CreateOverLimit. This path never fills
		/// ID_OVERDRAWING.IDPARTNER, so GetOverDrawings lists such rows as groups (OVER = 'Y').
		/// </summary>
		static public void CreateOverDrawing(DBLib aDb, DBLib aWfDb, long aIdDocument, long[] aIdPartners, string aUser)
		{
			string sql = "SELECT ID_OVERDRAWING_SEQ.NEXTVAL FROM DUAL";
			long idOD = aDb.GetLongResult(sql, null);

			sql = "INSERT INTO ID_OVERDRAWING (IDOVERDRAWING, IDDOCUMENT, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) VALUES (@ID, @IDDOC, @NOW, @MAXDATE, @U, @NOW)";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", idOD);
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("MAXDATE", Lib.sMaxDate);
			pc.AddString("U", aUser);
			pc.AddDateTime("NOW", DateTime.Now);
			aDb.ExecuteNonQuery(sql, pc);

			sql = "INSERT INTO ID_OVERDRAWINGROUP (IDOVERDRAWINGROUP, IDOVERDRAWING, IDPARTNER, CREATEDBY, CREATEDAT) " +
				"VALUES (ID_OVERDRAWINGROUP_SEQ.NEXTVAL, @IDOD, @IDP, @U, @NOW)";
			foreach (long idP in aIdPartners)
			{
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDOD", idOD);
				pc.AddLong("IDP", idP);
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(sql, pc);
			}

			// The folder is looked up from the document to decide which shift relations apply.
			long idFolder = isrFolder.GetIdFolderOfDocument(aDb, aIdDocument);

            bool isMAP = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder);
            bool isBPO = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);

            if (isMAP) { isrLimit.SaveShiftRelation(aDb, aIdDocument, "ID_OVERDRAWING", idOD, SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, aUser); }
            if (isBPO)
            {
                long shiftType = 0;
                if (isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005") { shiftType = SHIFTTYPE_RISC; }
                else { shiftType = SHIFTTYPE_ACC; }
                isrLimit.SaveShiftRelation(aDb, aIdDocument, "ID_OVERDRAWING", idOD, shiftType, SHIFTRELTYPE_ADDED, aUser);
            }
        }

		/// <summary>
		/// Mirror of RemoveOverLimit for overdrawings: ends validity one second before now, then
		/// writes REMOVED relations or cancels earlier ADDED ones for the BIG and business-side
		/// shift types.
		/// </summary>
		static public void RemoveOverDrawing(DBLib aDb, DBLib aWfDb, long aIdOverDrawing, string aUser)
		{
			string sql = "UPDATE ID_OVERDRAWING SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDOVERDRAWING = @ID";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdOverDrawing);
			pc.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
			pc.AddString("U", aUser);
			pc.AddDateTime("NOW", DateTime.Now);
			aDb.ExecuteNonQuery(sql, pc);

			sql = "SELECT IDDOCUMENT FROM ID_OVERDRAWING WHERE IDOVERDRAWING = @ID";
			pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdOverDrawing);
			long idDocument = aDb.GetLongResult(sql, pc);
			long idFolder = isrFolder.GetIdFolderOfDocument(aDb, idDocument);

            bool isMAP = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder);
            bool isBPO = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);
            if (isMAP || isBPO)
            {
				DataTable dt = isrLimit.GetShiftRelations(aDb, "ID_OVERDRAWING", aIdOverDrawing);
				if (isMAP)
				{
					DataRow[] drs = dt.Select("IDSHIFTTYPE = 1");
					if (drs.Length == 0)
					{
						isrLimit.SaveShiftRelation(aDb, idDocument, "ID_OVERDRAWING", aIdOverDrawing, SHIFTTYPE_BIG, SHIFTRELTYPE_REMOVED, aUser);
					}
					else if (Convert.ToInt64(drs[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
					{
						isrLimit.RemoveShiftRelation(aDb, "ID_OVERDRAWING", aIdOverDrawing, SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, aUser);
					}
				}
				if (isBPO)
				{
					long shiftType = 0;
					if (isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005") { shiftType = SHIFTTYPE_RISC; }
					else { shiftType = SHIFTTYPE_ACC; }
					DataRow[] drs = dt.Select("IDSHIFTTYPE = " + shiftType);
					if (drs.Length == 0)
					{
						isrLimit.SaveShiftRelation(aDb, idDocument, "ID_OVERDRAWING", aIdOverDrawing, shiftType, SHIFTRELTYPE_REMOVED, aUser);
					}
					else if (Convert.ToInt64(drs[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
					{
						isrLimit.RemoveShiftRelation(aDb, "ID_OVERDRAWING", aIdOverDrawing, shiftType, SHIFTRELTYPE_ADDED, aUser);
					}
				}
            }
		}

		/// <summary>
		/// Inserts, clears or changes the per-item overdraw value of an overdrawing, optionally for
		/// one sublimit, and records the property shift when the folder is past its first approval
		/// or business step. A null aValue means "no value": nothing is inserted, and an existing
		/// value is set to NULL.
		/// </summary>
		static public void SaveOverDrawLimitValue(DBLib aDb, DBLib aWfDb, long aIdDocument, long aIdOverDrawing, 
			long aIdDocumentItem, object aIdCorpSublimit, object aValue, string aUser)
		{
			string sql = "SELECT * FROM ID_OVERDRAWLIMIT WHERE IDDOCUMENT = @IDDOC AND IDOVERDRAWING = @IDOD AND IDDOCUMENTITEM = @IDDI";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddLong("IDOD", aIdOverDrawing);
			pc.AddLong("IDDI", aIdDocumentItem);
			// Without a sublimit id no IDCORPSUBLIMIT condition is added, so an existing row for
			// any sublimit of the item also matches and the first one returned is used.
			if (aIdCorpSublimit !=null)
			{
				sql += " AND IDCORPSUBLIMIT = @IDSLIM";
				pc.AddLong("IDSLIM", aIdCorpSublimit);
			}
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);
			
			long idOL = 0;
			// idOL stays 0 for a new value. The shift data below is then read for id 0 before the
			// real id exists.
			if (dt.Rows.Count > 0 && dt.Rows[0]["IDOVERDRAWLIMIT"] != DBNull.Value) { idOL = Convert.ToInt64(dt.Rows[0]["IDOVERDRAWLIMIT"]); }

			long idFolder = isrFolder.GetIdFolderOfDocument(aDb, aIdDocument);

			// The flags and shift type are computed once, before the branch, because both the
			// insert and the update paths pass them to SetPropertyShift.
			bool isMAP = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder);
			bool isBPO = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);

			long shiftType = 0;
			if (isBPO)
			{
				if (isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005") { shiftType = SHIFTTYPE_RISC; }
				else { shiftType = SHIFTTYPE_ACC; }
			}

			// Existing shift rows are fetched before the change so that SetPropertyShift can
			// compare against them.
			DataTable dtShiftData = isrLimit.GetShiftProperty(aDb, "ID_OVERDRAWLIMIT", idOL);
			// No stored row: insert only when a value is given, then record a shift from null to
			// the new value.
			if (dt.Rows.Count == 0)
			{
				if (aValue != null)
				{
					sql = "SELECT ID_OVERDRAWLIMIT_SEQ.NEXTVAL FROM DUAL";
					idOL = aDb.GetLongResult(sql, null);

					sql = "INSERT INTO ID_OVERDRAWLIMIT (IDOVERDRAWLIMIT, IDDOCUMENT, IDDOCUMENTITEM, IDCORPSUBLIMIT, IDOVERDRAWING, LIMIT, CREATEDBY, CREATEDAT) VALUES (@ID, @IDDOC, @IDDI, @IDSLIM, @IDOD, @V, @U, @NOW)";
					pc = new ParameterCollection(aDb);
					pc.AddLong("ID", idOL);
					pc.AddLong("IDDOC", aIdDocument);
					pc.AddLong("IDDI", aIdDocumentItem);
					pc.AddLong("IDOD", aIdOverDrawing);
					pc.AddDouble("V", aValue);
					pc.AddString("U", aUser);
					pc.AddDateTime("NOW", DateTime.Now);
					if (aIdCorpSublimit != null)
					{
						pc.AddLong("IDSLIM", aIdCorpSublimit);
					}
					else 
					{ 
						// When there is no sublimit, the placeholder is replaced with a literal
						// NULL in the SQL text because no IDSLIM parameter was added.
						sql = sql.Replace("@IDSLIM", "NULL");
					}
					aDb.ExecuteNonQuery(sql, pc);

					// The shift is written with a null old value, which marks the value as newly
					// added.
					if (isMAP || isBPO)
					{
						isrLimit.SetPropertyShift(aDb, aIdDocument, isMAP, isBPO, dtShiftData, "ID_OVERDRAWLIMIT", "LIMIT", idOL, shiftType, VALUETYPE_NUMBER, null, aValue);
					}
				}
			}
			else
			{
				// An existing value is cleared only when it is not already NULL, which avoids
				// touching the audit columns without reason.
				if (aValue == null)
				{
					if (dt.Rows[0]["LIMIT"] != DBNull.Value)
					{
						sql = "UPDATE ID_OVERDRAWLIMIT SET LIMIT = NULL, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDOVERDRAWLIMIT = @ID";
						pc = new ParameterCollection(aDb);
						pc.AddLong("ID", idOL);
						pc.AddString("U", aUser);
						pc.AddDateTime("NOW", DateTime.Now);
						aDb.ExecuteNonQuery(sql, pc);
					}
					if ((isMAP || isBPO) && (aValue != null && !dt.Rows[0]["LIMIT"].ToString().Equals(aValue.ToString())))
					{
						isrLimit.SetPropertyShift(aDb, aIdDocument, isMAP, isBPO, dtShiftData, "ID_OVERDRAWLIMIT", 
							"LIMIT", idOL, shiftType, VALUETYPE_NUMBER, dt.Rows[0]["LIMIT"], aValue);
					}
				}
				else
				{
					// Values are compared as doubles. Example: a stored 1000 and a given "1000.0"
					// count as equal, so no update and no shift are written.
					if (dt.Rows[0]["LIMIT"] == DBNull.Value || Convert.ToDouble(dt.Rows[0]["LIMIT"]) != Convert.ToDouble(aValue))
					{
						sql = "UPDATE ID_OVERDRAWLIMIT SET LIMIT = @V, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDOVERDRAWLIMIT = @ID";
						pc = new ParameterCollection(aDb);
						pc.AddLong("ID", idOL);
						pc.AddDouble("V", aValue);
						pc.AddString("U", aUser);
						pc.AddDateTime("NOW", DateTime.Now);
						aDb.ExecuteNonQuery(sql, pc);
						if (isMAP || isBPO)
						{
							if (aValue != null && !dt.Rows[0]["LIMIT"].ToString().Equals(aValue.ToString()))
							{
								isrLimit.SetPropertyShift(aDb, aIdDocument, isMAP, isBPO, dtShiftData, "ID_OVERDRAWLIMIT", 
									"LIMIT", idOL, shiftType, VALUETYPE_NUMBER, dt.Rows[0]["LIMIT"], aValue);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Same as the item overload, but for a value attached to a whole over-limit group, looked
		/// up by IDOVERLIMIT instead of item and sublimit.
		/// </summary>
		static public void SaveOverDrawLimitValue(DBLib aDb, DBLib aWfDb, long aIdDocument, long aIdOverDrawing,
			long aIdOverLimit, object aValue, string aUser)
		{
			string sql = "SELECT * FROM ID_OVERDRAWLIMIT WHERE IDDOCUMENT = @IDDOC AND IDOVERDRAWING = @IDOD AND IDOVERLIMIT = @IDOL";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddLong("IDOD", aIdOverDrawing);
			pc.AddLong("IDOL", aIdOverLimit);

			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);

			long idOL = 0;
			// The id is read without a DBNull check, unlike the item overload.
			if (dt.Rows.Count > 0) { idOL = Convert.ToInt64(dt.Rows[0]["IDOVERDRAWLIMIT"]); }

			long idFolder = isrFolder.GetIdFolderOfDocument(aDb, aIdDocument);

			bool isMAP = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder);
			bool isBPO = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);

			long shiftType = 0;
			if (isBPO)
			{
				if (isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005") { shiftType = SHIFTTYPE_RISC; }
				else { shiftType = SHIFTTYPE_ACC; }
			}

			DataTable dtShiftData = isrLimit.GetShiftProperty(aDb, "ID_OVERDRAWLIMIT", idOL);
			if (dt.Rows.Count == 0)
			{
				if (aValue != null)
				{
					sql = "SELECT ID_OVERDRAWLIMIT_SEQ.NEXTVAL FROM DUAL";
					idOL = aDb.GetLongResult(sql, null);

					sql = "INSERT INTO ID_OVERDRAWLIMIT (IDOVERDRAWLIMIT, IDDOCUMENT, IDOVERLIMIT, IDOVERDRAWING, LIMIT, CREATEDBY, CREATEDAT) VALUES (@ID, @IDDOC, @IDOL, @IDOD, @V, @U, @NOW)";
					pc = new ParameterCollection(aDb);
					pc.AddLong("ID", idOL);
					pc.AddLong("IDDOC", aIdDocument);
					pc.AddLong("IDOL", aIdOverLimit);
					pc.AddLong("IDOD", aIdOverDrawing);
					pc.AddDouble("V", aValue);
					pc.AddString("U", aUser);
					pc.AddDateTime("NOW", DateTime.Now);
					aDb.ExecuteNonQuery(sql, pc);

					if (isMAP || isBPO)
					{
						isrLimit.SetPropertyShift(aDb, aIdDocument, isMAP, isBPO, dtShiftData, "ID_OVERDRAWLIMIT", "LIMIT", idOL, shiftType, VALUETYPE_NUMBER, null, aValue);
					}
				}
			}
			else
			{
				if (aValue == null)
				{
					if (dt.Rows[0]["LIMIT"] != DBNull.Value)
					{
						sql = "UPDATE ID_OVERDRAWLIMIT SET LIMIT = NULL, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDOVERDRAWLIMIT = @ID";
						pc = new ParameterCollection(aDb);
						pc.AddLong("ID", idOL);
						pc.AddString("U", aUser);
						pc.AddDateTime("NOW", DateTime.Now);
						aDb.ExecuteNonQuery(sql, pc);
					}
					if ((isMAP || isBPO) && (aValue != null && !dt.Rows[0]["LIMIT"].ToString().Equals(aValue.ToString())))
					{
						isrLimit.SetPropertyShift(aDb, aIdDocument, isMAP, isBPO, dtShiftData, "ID_OVERDRAWLIMIT", "LIMIT", idOL, shiftType, VALUETYPE_NUMBER,
							dt.Rows[0]["LIMIT"], aValue);
					}
				}
				else
				{
					if (dt.Rows[0]["LIMIT"] == DBNull.Value || Convert.ToDouble(dt.Rows[0]["LIMIT"]) != Convert.ToDouble(aValue))
					{
						sql = "UPDATE ID_OVERDRAWLIMIT SET LIMIT = @V, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDOVERDRAWLIMIT = @ID";
						pc = new ParameterCollection(aDb);
						pc.AddLong("ID", idOL);
						pc.AddDouble("V", aValue);
						pc.AddString("U", aUser);
						pc.AddDateTime("NOW", DateTime.Now);
						aDb.ExecuteNonQuery(sql, pc);
						if (isMAP || isBPO)
						{
							if (aValue != null && !dt.Rows[0]["LIMIT"].ToString().Equals(aValue.ToString()))
							{
								isrLimit.SetPropertyShift(aDb, aIdDocument, isMAP, isBPO, dtShiftData, "ID_OVERDRAWLIMIT", 
									"LIMIT", idOL, shiftType, VALUETYPE_NUMBER, dt.Rows[0]["LIMIT"], aValue);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Overwrites the overall LIMIT of an overdrawing on every call, then records a property
		/// shift when tracking applies and a non-null value differs from the previous one as text.
		/// The overdrawing row must exist, because Rows[0] is read unguarded.
		/// </summary>
		static public void SaveOverDrawingLimit(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdDocument, long aIdOverDrawing, object aValue, string aUser)
		{
			string sql = "SELECT * FROM ID_OVERDRAWING WHERE IDOVERDRAWING = @IDOD";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDOD", aIdOverDrawing);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);
			
			// The old value is read before the update so that the shift can record the change from
			// old to new.
			object currValue = dt.Rows[0]["LIMIT"];
			
			sql = "UPDATE ID_OVERDRAWING SET LIMIT = @V, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDOVERDRAWING = @IDOD";
			pc = new ParameterCollection(aDb);
			pc.AddLong("IDOD", aIdOverDrawing);
			pc.AddString("U", aUser);
			pc.AddDateTime("NOW", DateTime.Now);
			if (aValue != null)
			{
				pc.AddDouble("V", aValue);
			}
			else
			{
				// A null value is written as SQL NULL by editing the statement text, since no V
				// parameter is bound.
				sql = sql.Replace("@V", "NULL");
			}
			aDb.ExecuteNonQuery(sql, pc);

			bool isMAP = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, aIdFolder);
			bool isBPO = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, aIdFolder);
			long shiftType = 0;
			if (isBPO)
			{
				if (isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, aIdFolder) == "SGTE/005") { shiftType = SHIFTTYPE_RISC; }
				else { shiftType = SHIFTTYPE_ACC; }
			}

			if (isMAP || isBPO)
			{
				DataTable dtShiftData = isrLimit.GetShiftProperty(aDb, "ID_OVERDRAWING", aIdOverDrawing);
				// The comparison uses ToString, so a stored DBNull reads as an empty string.
				// Clearing a value (aValue null) is never recorded as a shift.
				if (aValue != null && !currValue.ToString().Equals(aValue.ToString()))
				{
					isrLimit.SetPropertyShift(aDb, aIdDocument, isMAP, isBPO, dtShiftData, "ID_OVERDRAWING", "LIMIT", aIdOverDrawing, shiftType, VALUETYPE_NUMBER, 
						currValue, aValue);
				}
			}
		}

		/// <summary>
		/// Stores the note on RM_DOCUMENT and records a string shift when tracking applies and the
		/// text changed. A stored NULL compares as an empty string, so changing NULL to "" is not
		/// tracked.
		/// </summary>
		static public void SaveOverLimitNote(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdDocument, string aNote)
		{
			string sql = "SELECT NOTE FROM RM_DOCUMENT WHERE IDDOCUMENT = @ID";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdDocument);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);

			object currValue = dt.Rows[0]["NOTE"];

			sql = "UPDATE RM_DOCUMENT SET NOTE = @N WHERE IDDOCUMENT = @ID";
			pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdDocument);
			pc.AddString("N", aNote);
			aDb.ExecuteNonQuery(sql, pc);

            bool isMAP = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, aIdFolder);
            bool isBPO = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, aIdFolder);
            long shiftType = 0;
            if (isBPO)
            {
                if (isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, aIdFolder) == "SGTE/005") { shiftType = SHIFTTYPE_RISC; }
                else { shiftType = SHIFTTYPE_ACC; }
            }

			if (isMAP || isBPO)
			{
				DataTable dtShiftData = isrLimit.GetShiftProperty(aDb, "RM_DOCUMENT", aIdDocument);
				// aNote is compared as given; a null aNote never equals the old text and is
				// therefore recorded.
				if (!currValue.ToString().Equals(aNote))
				{
					isrLimit.SetPropertyShift(aDb, aIdDocument, isMAP, isBPO, dtShiftData, "RM_DOCUMENT", "NOTE", aIdDocument, shiftType, VALUETYPE_STRING, 
						currValue, aNote);
				}
			}
		}

		/// <summary>
		/// DBNull.ToString yields an empty string, so a missing note comes back as "" rather than
		/// null. A missing document makes Rows[0] throw.
		/// </summary>
		static public string GetOverLimitNote(DBLib aDb, long aIdDocument)
		{
			string sql = "SELECT NOTE FROM RM_DOCUMENT WHERE IDDOCUMENT = @ID";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdDocument);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);
			return dt.Rows[0]["NOTE"].ToString();
		}

		/// <summary>
		/// Builds a map from object keys to "level|text" strings that tell the viewer what changed
		/// during the current shifts. Key prefixes are ODLV_ (per-item overdraw values), ODV_
		/// (overdrawing amounts), OD_, L_, SL_ and OL_ (added overdrawings, limits, sublimits and
		/// over-limit groups), plus SublimitNote and Removed. Hashtable.Add throws on a duplicate
		/// key, so each source must list an object only once.
		/// </summary>
		static public System.Collections.Hashtable GetOverLimitShifts(DBLib aDb, long aIdDocument, long aIdUser, string aLanguage)
		{
            // Membership in the first fixed group list sets isRBI and in the second sets isRZB.
            // The helpers receive these flags as aForBussines and aForRisc respectively, so they
            // decide which business-side shifts each user sees.
            bool isRBI = RM.UserDb.IsUserInGroup(aDb, aIdUser, new long[] { 11001, 11002, 11012, 11021 });
            bool isRZB = RM.UserDb.IsUserInGroup(aDb, aIdUser, new long[] { 11003, 11004, 11005, 11006, 11007, 11008, 11009, 11010, 11011 });
			Hashtable shifts = new Hashtable();
			
			// Property shifts for per-item overdraw values are read once and filtered per row
			// inside PropertyShiftString.
			DataTable dtShifts = GetShiftOverLimitValues(aDb, aIdDocument);
			DataTable dtOL = GetOverDrawLimitValues(aDb, aIdDocument);
			foreach (DataRow dr in dtOL.Rows)
			{
                shifts.Add("ODLV_" + dr["IDOVERDRAWLIMIT"].ToString(), isrLimit.PropertyShiftString(aDb, "LIMIT", Convert.ToInt64(dr["IDOVERDRAWLIMIT"]), VALUETYPE_NUMBER,
                    null, dtShifts, isRBI, isRZB, aLanguage));
			}

			// dtOL now holds every valid overdrawing; it is reused below for the OD_ keys.
			dtShifts = GetShiftOverDrawLimits(aDb, aIdDocument);
			dtOL = GetOverDrawings(aDb, aIdDocument, false);
			foreach (DataRow dr in dtOL.Rows)
			{
                shifts.Add("ODV_" + dr["IDOVERDRAWING"].ToString(), isrLimit.PropertyShiftString(aDb, "LIMIT", Convert.ToInt64(dr["IDOVERDRAWING"]), VALUETYPE_NUMBER,
                    null, dtShifts, isRBI, isRZB, aLanguage));
			}

			string bigRemoved = string.Empty;
			string riscRemoved = string.Empty;
			string bussinesRemoved = string.Empty;
			// Relation shifts for overdrawings. The removal text is accumulated across all
			// categories through the ref strings.
			dtShifts = GetShiftOverDrawings(aDb, aIdDocument);
			foreach (DataRow dr in dtOL.Rows)
			{
                shifts.Add("OD_" + dr["IDOVERDRAWING"].ToString(), RelationAddShiftString(aDb, Convert.ToInt64(dr["IDOVERDRAWING"]), dtShifts, isRBI, isRZB));
			}
            // The last argument is the Czech category title put in front of each removed object
            // name.
            RelationRemoveShiftString(aDb, dtShifts, isRBI, isRZB, ref bigRemoved, ref riscRemoved, ref bussinesRemoved, "čerpající");

			// The static GetLimits overload is meant here, returning ids of live C_LIM and
			// C_NWULIM items.
			dtOL = GetLimits(aDb, aIdDocument);
			dtShifts = GetShiftLimits(aDb, aIdDocument);
			foreach (DataRow dr in dtOL.Rows)
			{
				shifts.Add("L_" + dr["IDDOCUMENTITEM"].ToString(), RelationAddShiftString(aDb, Convert.ToInt64(dr["IDDOCUMENTITEM"]), dtShifts,
                    isRBI, isRZB));
			}
			RelationRemoveShiftString(aDb, dtShifts, isRBI, isRZB, ref bigRemoved, ref riscRemoved, ref bussinesRemoved, "produkt");

			dtOL = GetSubLimits(aDb, aIdDocument);
			dtShifts = GetShiftSubLimits(aDb, aIdDocument);
			foreach (DataRow dr in dtOL.Rows)
			{
				shifts.Add("SL_" + dr["IDCORPSUBLIMIT"].ToString(), RelationAddShiftString(aDb, Convert.ToInt64(dr["IDCORPSUBLIMIT"]), dtShifts,
                    isRBI, isRZB));
			}
			RelationRemoveShiftString(aDb, dtShifts, isRBI, isRZB, ref bigRemoved, ref riscRemoved, ref bussinesRemoved, "produkt pod rámcem");

			dtOL = GetOvers(aDb, aIdDocument);
			dtShifts = GetShiftOvers(aDb, aIdDocument);
			foreach (DataRow dr in dtOL.Rows)
			{
				shifts.Add("OL_" + dr["IDOVERLIMIT"].ToString(), RelationAddShiftString(aDb, Convert.ToInt64(dr["IDOVERLIMIT"]), dtShifts, isRBI, isRZB));
			}
			RelationRemoveShiftString(aDb, dtShifts, isRBI, isRZB, ref bigRemoved, ref riscRemoved, ref bussinesRemoved, "skupina limitů");

			// The document note uses the overload without an object id, since the note belongs to
			// the document itself.
			dtShifts = isrLimit.GetShiftProperty(aDb, "RM_DOCUMENT", aIdDocument);
			shifts.Add("SublimitNote", isrLimit.PropertyShiftString(aDb, "NOTE", VALUETYPE_STRING, null, dtShifts, isRBI, isRZB, aLanguage));

			// Added last, after all four relation categories have appended their removed names.
			shifts.Add("Removed", GetRemovedShiftString(bigRemoved, riscRemoved, bussinesRemoved, isRBI, isRZB));

			return shifts;
		}

		/// <summary>
		/// Combines the removed-object texts into one "level|text" string, or "none". Level "all"
		/// means a big-shift removal together with a visible business-side removal, "big" means a
		/// big-shift removal only, and "small" means a business-side removal only. Risk-side
		/// removals show only when aForBussines is set, and business-side ones only when aForRisc
		/// is set.
		/// </summary>
		static private string GetRemovedShiftString(string aBigRemoved, string aRiscRemoved, string aBussinesRemoved, bool aForBussines, bool aForRisc)
		{
			string remove = string.Empty;
			bool isBigChanged = aBigRemoved.Length > 0;
			bool isRiscChanged = aForBussines && aRiscRemoved.Length > 0;
			bool isBussinesChanged = aForRisc && aBussinesRemoved.Length > 0;

			if (isBigChanged == false && isRiscChanged == false && isBussinesChanged == false) { return "none"; }

			// Example: a non-empty big text and a visible risk text give "all", followed by both
			// blocks. Each block's entries already end in a newline from
			// RelationRemoveShiftString.
			string level = (isBigChanged && (isRiscChanged || isBussinesChanged)) ? "all" :
				isBigChanged ? "big" : "small";

			if (isBigChanged)
			{
				remove += "Velká změna - odebráno:\n" + aBigRemoved;
			}
			if (isRiscChanged)
			{
				remove += "Změna na Risku - odebráno:\n" + aRiscRemoved;
			}
			if (isBussinesChanged)
			{
				remove += "Změna na Obchodě - odebráno:\n" + aBussinesRemoved;
			}

			return level + "|" + remove;
		}

		/// <summary>
		/// Builds the "level|text" string for one object from its ADDED relations: big-shift rows
		/// always count, ACC rows only for aForRisc and RISC rows only for aForBussines. Returns
		/// "none" when nothing visible applies.
		/// </summary>
		static private string RelationAddShiftString(DBLib aDb, long aIdObject, DataTable aShifts, bool aForBussines, bool aForRisc)
		{
			DataRow[] big = aShifts.Select("ID0 = " + aIdObject + " AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_ADDED + " AND IDSHIFTTYPE = " + SHIFTTYPE_BIG);
			DataRow[] acc = aShifts.Select("ID0 = " + aIdObject + " AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_ADDED + " AND IDSHIFTTYPE = " + SHIFTTYPE_ACC);
			DataRow[] risc = aShifts.Select("ID0 = " + aIdObject + " AND IDSHIFTRELTYPE = " + SHIFTRELTYPE_ADDED + " AND IDSHIFTTYPE = " + SHIFTTYPE_RISC);
			
			bool isBigChanged = big.Length > 0;
			// Example: a BIG row plus a RISC row, viewed with aForBussines, gives level "all" with
			// two Czech lines separated by "\n". The same rows viewed with only aForRisc give
			// "big".
			bool isOtherChanged = (aForBussines && risc.Length > 0) || (aForRisc && acc.Length > 0);

			if (isBigChanged == false && isOtherChanged == false) { return "none"; }

			string shiftChange = string.Empty;
			string level = (isBigChanged && isOtherChanged) ? "all" : (isBigChanged) ? "big" : "small";
			
			if (isBigChanged)
			{
				shiftChange += "Velká změna - přidáno";
			}
			if (isOtherChanged)
			{
				if (aForRisc && acc.Length > 0)
				{
					if (shiftChange.Length > 0) { shiftChange += "\n"; }
					shiftChange += "Změna na Obchodě - přidáno";
				}
				if (aForBussines && risc.Length > 0)
				{
					if (shiftChange.Length > 0) { shiftChange += "\n"; }
					shiftChange += "Změna na Risku - přidáno";
				}
			}

			return level + "|" + shiftChange;
        }

		/// <summary>
		/// Appends "title: OBJECTNAME" plus a newline to the matching ref string for every REMOVED
		/// relation in the table, under the same visibility rules as RelationAddShiftString. Unlike
		/// the add helper, it covers all objects of the table, not one id.
		/// </summary>
		static private void RelationRemoveShiftString(DBLib aDb, DataTable aShifts, bool aForBussines, bool aForRisc,
			ref string aBigRemoved, ref string aRiscRemoved, ref string aBussinesRemoved, string aTitle)
		{
			DataRow[] big = aShifts.Select("IDSHIFTRELTYPE = " + SHIFTRELTYPE_REMOVED + " AND IDSHIFTTYPE = " + SHIFTTYPE_BIG);
			DataRow[] acc = aShifts.Select("IDSHIFTRELTYPE = " + SHIFTRELTYPE_REMOVED + " AND IDSHIFTTYPE = " + SHIFTTYPE_ACC);
			DataRow[] risc = aShifts.Select("IDSHIFTRELTYPE = " + SHIFTRELTYPE_REMOVED + " AND IDSHIFTTYPE = " + SHIFTTYPE_RISC);

			bool isBigChanged = big.Length > 0;
			bool isOtherChanged = (aForBussines && risc.Length > 0) || (aForRisc && acc.Length > 0);

			if (isBigChanged == false && isOtherChanged == false) { return; }

			// A BIG removal is always listed; the business-side lists depend on the viewer flags.
			if (isBigChanged)
			{
				foreach (DataRow dr in big)
				{
					aBigRemoved += aTitle + ": " + dr["OBJECTNAME"].ToString() + "\n";
				}
			}
			if (isOtherChanged)
			{
				if (aForRisc)
				{
					foreach (DataRow dr in acc)
					{
						aBussinesRemoved += aTitle + ": " + dr["OBJECTNAME"].ToString() + "\n";
					}
				}
				if (aForBussines)
				{
					foreach (DataRow dr in risc)
					{
						aRiscRemoved += aTitle + ": " + dr["OBJECTNAME"].ToString() + "\n";
					}
				}
			}
		}

		/// <summary>
		/// Currently valid property shift rows for the document's per-item overdraw values
		/// (ID_OVERDRAWLIMIT), joined through the value row to restrict them to this document.
		/// </summary>
		static public DataTable GetShiftOverLimitValues(DBLib aDb, long aIdDocument)
		{
			ParameterCollection pc = new ParameterCollection(aDb);
			string sql = "SELECT SP.* FROM ID_SHIFTPROPERTY SP JOIN ID_OVERDRAWLIMIT OL ON (OL.IDOVERDRAWLIMIT = SP.ID0) " +
				" WHERE SP.TABLENAME = 'ID_OVERDRAWLIMIT' AND @NOW BETWEEN SP.VALIDFROM AND SP.VALIDTO AND OL.IDDOCUMENT = @IDDOC";
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);
			return dt;
		}

		/// <summary>
		/// Currently valid property shift rows for overdrawing amounts (ID_OVERDRAWING) of the
		/// document.
		/// </summary>
		static public DataTable GetShiftOverDrawLimits(DBLib aDb, long aIdDocument)
		{
			ParameterCollection pc = new ParameterCollection(aDb);
			string sql = "SELECT SP.* FROM ID_SHIFTPROPERTY SP JOIN ID_OVERDRAWING OD ON (OD.IDOVERDRAWING = SP.ID0) WHERE SP.TABLENAME = 'ID_OVERDRAWING' " +
						" AND @NOW BETWEEN SP.VALIDFROM AND SP.VALIDTO AND OD.IDDOCUMENT = @IDDOC";
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);
			return dt;
		}

		/// <summary>
		/// Currently valid relation shifts of the document's overdrawings. OBJECTNAME starts as
		/// NULL and is filled only for REMOVED rows, since only those are turned into text by
		/// RelationRemoveShiftString.
		/// </summary>
		static public DataTable GetShiftOverDrawings(DBLib aDb, long aIdDocument)
		{
			ParameterCollection pc = new ParameterCollection(aDb);
			string sql = "SELECT SR.*, NULL OBJECTNAME FROM ID_SHIFTRELATION SR JOIN ID_OVERDRAWING OD ON (OD.IDOVERDRAWING = SR.ID0) WHERE " +
						" SR.TABLENAME = 'ID_OVERDRAWING' AND @NOW BETWEEN SR.VALIDFROM AND SR.VALIDTO AND OD.IDDOCUMENT = @IDDOC";
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);

			// Formats each partner as name with its number in parentheses: company name and
			// IDENTNUMBER for partner types 1 and 3 (or type 4 whose second type is 1 or 3), and
			// surname, first name and IDENTIFICATIONNUMBER otherwise.
			sql = "SELECT DECODE(P.IDPARTNERTYPE, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', 4, " +
				"DECODE(P.IDPARTNERTYPE2, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', " +
				"P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')'), P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')') PARTNER " +
				"FROM ID_OVERDRAWINGROUP G JOIN RM_PARTNER P ON (P.IDPARTNER = G.IDPARTNER) WHERE G.IDOVERDRAWING = @IDOD";
			foreach (DataRow dr in dt.Rows)
			{
				// The relation kind is compared as text, so the column type does not matter.
				if (dr["IDSHIFTRELTYPE"].ToString() == SHIFTRELTYPE_REMOVED.ToString())
				{
					string o = string.Empty;
					pc = new ParameterCollection(aDb);
					pc.AddLong("IDOD", dr["ID0"]);
					DataTable dtP = new DataTable();
					aDb.FillDataTable(dtP, sql, pc);
					foreach (DataRow drP in dtP.Rows)
					{
						if (o.Length > 0) { o += " + "; }
						o += drP["PARTNER"].ToString();
					}
					dr["OBJECTNAME"] = o;
				}
			}
			return dt;
		}

		/// <summary>
		/// Ids of the document's live standard and NWU limit items, used as the L_ key source in
		/// GetOverLimitShifts.
		/// </summary>
		static public DataTable GetLimits(DBLib aDb, long aIdDocument)
		{
			ParameterCollection pc = new ParameterCollection(aDb);
			string sql = "SELECT DI.IDDOCUMENTITEM FROM RM_DOCUMENTITEM DI JOIN RM_DOCUMENTITEMTYPE DIT ON(DIT.IDDOCUMENTITEMTYPE = DI.IDDOCUMENTITEMTYPE) " +
				"WHERE DI.IDDOCUMENT = @IDDOC AND DIT.CODE IN ('C_LIM', 'C_NWULIM') AND DI.IDDOCUMENTITEMSTATETYPE <> 4";
			pc.AddLong("IDDOC", aIdDocument);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);
			return dt;
		}

		/// <summary>
		/// Currently valid relation shifts on the document's limit items, with the limit name as
		/// OBJECTNAME for the removal text.
		/// </summary>
		static public DataTable GetShiftLimits(DBLib aDb, long aIdDocument)
		{
			ParameterCollection pc = new ParameterCollection(aDb);
			string sql = "SELECT SR.*, L.LIMITNAME OBJECTNAME FROM ID_SHIFTRELATION SR JOIN ID_CORPLIMITPROPERTY L ON (L.IDDOCUMENTITEM = SR.ID0) " +
						 "JOIN RM_DOCUMENTITEM DI ON (DI.IDDOCUMENTITEM = L.IDDOCUMENTITEM) WHERE SR.TABLENAME = 'RM_DOCUMENTITEM' " +
						 "AND @NOW BETWEEN SR.VALIDFROM AND SR.VALIDTO AND DI.IDDOCUMENT = @IDDOC";
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);
			return dt;
		}

		/// <summary>
		/// Ids of currently valid sublimits under live limit items of the document.
		/// </summary>
		static public DataTable GetSubLimits(DBLib aDb, long aIdDocument)
		{
			ParameterCollection pc = new ParameterCollection(aDb);
			string sql = "SELECT SL.IDCORPSUBLIMIT FROM ID_CORPSUBLIMIT SL JOIN RM_DOCUMENTITEM DI ON (DI.IDDOCUMENTITEM = SL.IDDOCUMENTITEM) " +
						 "JOIN RM_DOCUMENTITEMTYPE DIT ON(DIT.IDDOCUMENTITEMTYPE = DI.IDDOCUMENTITEMTYPE) " +
						 "WHERE DI.IDDOCUMENT = @IDDOC AND DIT.CODE IN ('C_LIM', 'C_NWULIM') AND DI.IDDOCUMENTITEMSTATETYPE <> 4 AND @NOW BETWEEN SL.VALIDFROM AND SL.VALIDTO";
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);
			return dt;
		}

		/// <summary>
		/// Currently valid relation shifts on the document's sublimits, named by sublimit name.
		/// </summary>
		static public DataTable GetShiftSubLimits(DBLib aDb, long aIdDocument)
		{
			ParameterCollection pc = new ParameterCollection(aDb);
			string sql = "SELECT SR.*, SL.NAME OBJECTNAME FROM ID_SHIFTRELATION SR JOIN ID_CORPSUBLIMIT SL ON (SL.IDCORPSUBLIMIT = SR.ID0) " +
						 "JOIN RM_DOCUMENTITEM DI ON (DI.IDDOCUMENTITEM = SL.IDDOCUMENTITEM) WHERE SR.TABLENAME = 'ID_CORPSUBLIMIT' " +
						 "AND @NOW BETWEEN SR.VALIDFROM AND SR.VALIDTO AND DI.IDDOCUMENT = @IDDOC";
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);
			return dt;
		}

		/// <summary>
		/// Ids of the document's currently valid over-limit groups.
		/// </summary>
		static public DataTable GetOvers(DBLib aDb, long aIdDocument)
		{
			ParameterCollection pc = new ParameterCollection(aDb);
			string sql = "SELECT IDOVERLIMIT FROM ID_OVERLIMIT WHERE IDDOCUMENT = @IDDOC AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);
			return dt;
		}

		/// <summary>
		/// Currently valid relation shifts on the document's over-limit groups. OBJECTNAME is
		/// filled only for REMOVED rows, from the group's members.
		/// </summary>
		static public DataTable GetShiftOvers(DBLib aDb, long aIdDocument)
		{
			ParameterCollection pc = new ParameterCollection(aDb);
			string sql = "SELECT SR.*, NULL OBJECTNAME FROM ID_SHIFTRELATION SR JOIN ID_OVERLIMIT OD ON (OD.IDOVERLIMIT = SR.ID0) WHERE " +
					" SR.TABLENAME = 'ID_OVERLIMIT' AND @NOW BETWEEN SR.VALIDFROM AND SR.VALIDTO AND OD.IDDOCUMENT = @IDDOC";
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);

			// Lists member limit names, then the names of currently valid member sublimits, joined
			// below with " + ".
			sql = "SELECT CP.LIMITNAME FROM ID_OVERITEMINLIMIT OIL JOIN ID_CORPLIMITPROPERTY CP ON (CP.IDDOCUMENTITEM = OIL.IDDOCUMENTITEM) " +
					"WHERE OIL.IDOVERLIMIT = @IDOL UNION ALL SELECT SL.NAME as LIMITNAME FROM ID_OVERITEMINLIMIT OIL " +
					"JOIN ID_CORPSUBLIMIT SL ON SL.IDCORPSUBLIMIT = OIL.IDCORPSUBLIMIT " +
					"WHERE OIL.IDOVERLIMIT = @IDOL AND @NOW BETWEEN SL.VALIDFROM AND SL.VALIDTO ";
			foreach (DataRow dr in dt.Rows)
			{
				if (dr["IDSHIFTRELTYPE"].ToString() == SHIFTRELTYPE_REMOVED.ToString())
				{
					string o = string.Empty;
					pc = new ParameterCollection(aDb);
					pc.AddLong("IDOL", dr["ID0"]);
					pc.AddDateTime("NOW", DateTime.Now);
					DataTable dtL = new DataTable();
					aDb.FillDataTable(dtL, sql, pc);
					foreach (DataRow drL in dtL.Rows)
					{
						if (o.Length > 0) { o += " + "; }
						o += drL["LIMITNAME"].ToString();
					}
					dr["OBJECTNAME"] = o;
				}
			}
			return dt;
		}

		/// <summary>
		/// Returns the document's currently valid overdrawings with partner text, the amount, and
		/// LIMITEUR computed in SQL as LIMIT divided by 30. OVER is 'N' for single-partner rows and
		/// 'Y' for group rows, and the sort puts single-partner rows first.
		/// </summary>
		static public DataTable GetOverDrawings(DBLib aDb, long aIdDocument, bool aOnlyNotEmpty)
		{
			string sql = "SELECT D.IDOVERDRAWING, D.IDPARTNER, D.LIMIT, DECODE(D.LIMIT, NULL, NULL, D.LIMIT/30) LIMITEUR, DECODE(D.IDPARTNER, NULL, 'Y', 'N') OVER, " +
						 "DECODE(D.IDPARTNER, NULL, NULL, DECODE(P.IDPARTNERTYPE, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', 4, " +
						 "DECODE(P.IDPARTNERTYPE2, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', " +
						 "P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')'), P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')')) PARTNER " +
						 "FROM ID_OVERDRAWING D LEFT OUTER JOIN RM_PARTNER P ON (P.IDPARTNER = D.IDPARTNER) " +
						 "WHERE D.IDDOCUMENT = @IDDOC AND @NOW BETWEEN D.VALIDFROM AND D.VALIDTO ";
			// With aOnlyNotEmpty, an overdrawing is kept only if it has its own amount or at least
			// one non-null per-item value.
			if (aOnlyNotEmpty)
			{
				sql += "AND (D.LIMIT IS NOT NULL OR (SELECT COUNT(1) FROM ID_OVERDRAWLIMIT L WHERE L.IDDOCUMENT = @IDDOC AND L.IDOVERDRAWING = D.IDOVERDRAWING " +
					"AND L.LIMIT IS NOT NULL) > 0) ";
			}
			sql += "ORDER BY OVER, PARTNER, IDOVERDRAWING";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);

			sql = "SELECT DECODE(P.IDPARTNERTYPE, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', 4, " +
				"DECODE(P.IDPARTNERTYPE2, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', " +
				"P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')'), P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')') PARTNER " +
				"FROM ID_OVERDRAWINGROUP G JOIN RM_PARTNER P ON (P.IDPARTNER = G.IDPARTNER) WHERE G.IDOVERDRAWING = @IDOD";
			foreach (DataRow dr in dt.Rows)
			{
				// Group rows have no IDPARTNER, so PARTNER comes back empty and is replaced by the
				// group members joined with " + ".
				if (dr["PARTNER"].ToString().Length == 0)
				{
					string o = string.Empty;
					pc = new ParameterCollection(aDb);
					pc.AddLong("IDOD", dr["IDOVERDRAWING"]);
					DataTable dtP = new DataTable();
					aDb.FillDataTable(dtP, sql, pc);
					foreach (DataRow drP in dtP.Rows)
					{
						if (o.Length > 0) { o += " + "; }
						o += drP["PARTNER"].ToString();
					}
					dr["PARTNER"] = o;
				}
			}

			return dt;
		}

		/// <summary>
		/// Returns the partner ids of an overdrawing: its own IDPARTNER when that reads as
		/// positive, otherwise every member of its group.
		/// </summary>
		static public ArrayList GetOverDrawingPartners(DBLib aDb, long aIdOverDrawing)
		{
			string sql = "SELECT D.IDPARTNER FROM ID_OVERDRAWING D WHERE D.IDOVERDRAWING = @IDOD ";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDOD", aIdOverDrawing);
			long idP = aDb.GetLongResult(sql, pc);
			ArrayList alIdP = new ArrayList();
			// Only ids above zero count as a single partner; any other result falls through to the
			// group table.
			if (idP > 0) { alIdP.Add(idP); }
			else
			{
				sql = "SELECT G.IDPARTNER FROM ID_OVERDRAWINGROUP G WHERE G.IDOVERDRAWING = @IDOD";
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDOD", aIdOverDrawing);
				DataTable dt = new DataTable();
				aDb.FillDataTable(dt, sql, pc);
				foreach (DataRow dr in dt.Rows)
				{
					alIdP.Add(Convert.ToInt64(dr["IDPARTNER"]));
				}
			}
			return alIdP;
		}

		#endregion Over drawing methods

		/// <summary>
		/// Builds the over-limit grid. The first query returns one 'N' row per live limit, or per
		/// limit and current sublimit pair, with display names that carry amounts. The second
		/// returns one 'Y' row per valid over-limit group, named from its members. The two tables
		/// are merged into one.
		/// </summary>
		static public DataTable GetOverLimits(DBLib aDb, long aIdDocument, string aLanguage, bool aOnlyNotEmpty, DateTime aDateForRate)
		{
            string nameProp = aLanguage == "CZ" ? "NAME" : "NAMEENG";
			// The three name columns start identical and receive CZK, EUR and EUR-million amounts
			// below. LIMIT is the NEWCZK property, and LIMITRATE defaults to 1 when no currency
			// rate is valid at @RD.
			string sql = "SELECT OL.IDOVERLIMIT, DI.IDDOCUMENTITEM, SL.IDCORPSUBLIMIT, P." + nameProp + " LIMITNAMECZK, P." + nameProp + " LIMITNAMEEUR, P." + nameProp + " LIMITNAMEEURMIO, " +
						 "(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						 "IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWCZK')) LIMIT, NVL(CR.RATE, 1) LIMITRATE, " +
						 "DECODE(SL.IDCORPSUBLIMIT, NULL, '', SP." + nameProp + ") SUBLIMITNAMECZK, DECODE(SL.IDCORPSUBLIMIT, NULL, '', SP." + nameProp + ") SUBLIMITNAMEEUR, " +
						 "DECODE(SL.IDCORPSUBLIMIT, NULL, '', SP." + nameProp + ") SUBLIMITNAMEEURMIO, DECODE(SL.IDCORPSUBLIMIT, NULL, 0, SL.NEW) SUBLIMIT, " +
						 "DECODE(SL.IDCORPSUBLIMIT, NULL, 0, NVL(SCR.RATE, 1)) SUBLIMITRATE, (SELECT COUNT(1) FROM ID_CORPSUBLIMIT SSL WHERE SSL.IDDOCUMENTITEM = DI.IDDOCUMENTITEM " +
						 "AND @NOW BETWEEN SSL.VALIDFROM AND SSL.VALIDTO";
			// SLIMCNT counts the current sublimits of the item; with aOnlyNotEmpty only those
			// holding a non-null overdraw value are counted.
			if (aOnlyNotEmpty)
			{
				sql += " AND (SELECT COUNT(1) FROM ID_OVERDRAWLIMIT L WHERE L.IDDOCUMENT = @IDDOC AND L.IDDOCUMENTITEM = SSL.IDDOCUMENTITEM " +
					"AND L.IDCORPSUBLIMIT = SSL.IDCORPSUBLIMIT AND L.LIMIT IS NOT NULL) > 0";
			}
			sql += ") SLIMCNT, 'N' OVER FROM RM_DOCUMENTITEM DI " +
					"JOIN RM_DOCUMENT D ON(D.IDDOCUMENT = DI.IDDOCUMENT) " +
					"JOIN RM_DOCUMENTITEMTYPE DIT ON(DIT.IDDOCUMENTITEMTYPE = DI.IDDOCUMENTITEMTYPE) " +
					"JOIN ID_CORPLIMITPROPERTY CP ON(CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) " +
					"LEFT OUTER JOIN RM_CURRENCYRATE CR ON (CR.IDCURRENCY = CP.IDLIMITCURRENCY AND @RD BETWEEN CR.VALIDFROM AND CR.VALIDTO) " +
					"JOIN RM_LIST P ON (P.IDLIST = CP.IDPRODUCT) " +
					"LEFT OUTER JOIN ID_CORPSUBLIMIT SL ON (SL.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN SL.VALIDFROM AND SL.VALIDTO) " +
					"LEFT OUTER JOIN RM_LIST SP ON (SP.IDLIST = SL.IDSUBLIMITPRODUCT) " +
					"LEFT OUTER JOIN RM_CURRENCYRATE SCR ON (SCR.IDCURRENCY = SL.IDCURRENCY AND @RD BETWEEN SCR.VALIDFROM AND SCR.VALIDTO) " +
					"LEFT OUTER JOIN ID_OVERLIMIT OL ON (OL.IDOVERLIMIT = 0) " +
					"WHERE DI.IDDOCUMENT = @IDDOC AND DIT.CODE IN ('C_LIM', 'C_NWULIM') AND DI.IDDOCUMENTITEMSTATETYPE <> 4 ";
			if (aOnlyNotEmpty)
			{
				sql += "AND ((SELECT COUNT(1) FROM ID_OVERDRAWLIMIT L WHERE L.IDDOCUMENT = @IDDOC AND L.IDDOCUMENTITEM = DI.IDDOCUMENTITEM " +
					"AND (SL.IDCORPSUBLIMIT IS NULL OR SL.IDCORPSUBLIMIT = L.IDCORPSUBLIMIT) AND L.LIMIT IS NOT NULL) > 0) ";
			}
			// Sections RBCZ, RLCZ and RECZ come first in that order and all others after, then
			// item order, then sublimit order.
			sql += "ORDER BY DECODE((SELECT STRINGVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')), 'RBCZ', 1, 'RLCZ', 2, 'RECZ', 3, 4), DI.ORDERNUM, SL.ORDERNUM";

			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			pc.AddDateTime("RD", aDateForRate);

			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);

			// A single EUR rate for aDateForRate is fetched once and used for every EUR conversion
			// below.
			decimal rateEUR = RB.Isor.Common.Lists.CurrencyRate.GetCurrencyRate(aDb, "EUR", aDateForRate);

			foreach (DataRow dr in dt.Rows)
			{
				if (dr["LIMIT"] != DBNull.Value)
				{
					// Example: LIMIT 2,000,000 with LIMITRATE 25 shows 50,000,000 in the CZK name.
					// With rateEUR 25 that is 2,000,000 in the EUR name and 2 in the million name,
					// each formatted with no decimals.
					dr["LIMITNAMECZK"] = dr["LIMITNAMECZK"] + "<br>(" + Format.NumberToString((Convert.ToDecimal(dr["LIMIT"]) * Convert.ToDecimal(dr["LIMITRATE"])), 0) + ")";
					dr["LIMITNAMEEUR"] = dr["LIMITNAMEEUR"] + "<br>(" + Format.NumberToString((Convert.ToDecimal(dr["LIMIT"]) * Convert.ToDecimal(dr["LIMITRATE"]) / rateEUR), 0) + ")";
					dr["LIMITNAMEEURMIO"] = dr["LIMITNAMEEURMIO"] + " (" + Format.NumberToString(Convert.ToDecimal(dr["LIMIT"]) * Convert.ToDecimal(dr["LIMITRATE"]) / rateEUR / 1000000, 0) + ")";
				}
				else
				{
					// A missing amount still appends " ()" so that every name keeps the same
					// shape.
					dr["LIMITNAMECZK"] = dr["LIMITNAMECZK"] + " ()";
					dr["LIMITNAMEEUR"] = dr["LIMITNAMEEUR"] + " ()";
					dr["LIMITNAMEEURMIO"] = dr["LIMITNAMEEURMIO"] + " ()";
				}

				// Sublimit names are decorated only on rows that actually joined a sublimit. For
				// the others SUBLIMIT and SUBLIMITRATE were decoded to 0 in SQL.
				if (dr["IDCORPSUBLIMIT"] != DBNull.Value)
				{
					if (dr["SUBLIMIT"] != DBNull.Value)
					{
						dr["SUBLIMITNAMECZK"] = dr["SUBLIMITNAMECZK"] + "<br>(" + Format.NumberToString((Convert.ToDecimal(dr["SUBLIMIT"]) * Convert.ToDecimal(dr["SUBLIMITRATE"])), 0) + ")";
						dr["SUBLIMITNAMEEUR"] = dr["SUBLIMITNAMEEUR"] + "<br>(" + Format.NumberToString((Convert.ToDecimal(dr["SUBLIMIT"]) * Convert.ToDecimal(dr["SUBLIMITRATE"]) / rateEUR), 0) + ")";
						dr["SUBLIMITNAMEEURMIO"] = dr["SUBLIMITNAMEEURMIO"] + " (" + Format.NumberToString(Convert.ToDecimal(dr["SUBLIMIT"]) * Convert.ToDecimal(dr["SUBLIMITRATE"]) / rateEUR / 1000000, 0) + ")";
					}
					else
					{
						dr["SUBLIMITNAMECZK"] = dr["SUBLIMITNAMECZK"] + " ()";
						dr["SUBLIMITNAMEEUR"] = dr["SUBLIMITNAMEEUR"] + " ()";
						dr["SUBLIMITNAMEEURMIO"] = dr["SUBLIMITNAMEEURMIO"] + " ()";
					}
				}
			}

			// Group rows carry placeholder values for the limit columns so that their shape
			// matches the first table for Merge. The item and sublimit ids come from subqueries
			// that return no row and therefore read as NULL.
			sql = "SELECT OL.IDOVERLIMIT, (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENTITEM IS NULL) IDDOCUMENTITEM, " +
						 "(SELECT IDCORPSUBLIMIT FROM ID_CORPSUBLIMIT WHERE IDCORPSUBLIMIT IS NULL) IDCORPSUBLIMIT, ' ' LIMITNAMECZK, ' ' LIMITNAMEEUR, " +
						 "' ' LIMITNAMEEURMIO, 0 LIMIT, 0 LIMITRATE, ' ' SUBLIMITNAMECZK, ' ' SUBLIMITNAMEEUR, ' ' SUBLIMITNAMEEURMIO, 0 SUBLIMIT, 0 SUBLIMITRATE, " +
						 "0 SLIMCNT, 'Y' OVER FROM ID_OVERLIMIT OL WHERE OL.IDDOCUMENT = @IDDOC AND @NOW BETWEEN OL.VALIDFROM AND OL.VALIDTO ";
			if (aOnlyNotEmpty)
			{
				sql += "AND ((SELECT COUNT(1) FROM ID_OVERDRAWLIMIT L WHERE L.IDDOCUMENT = @IDDOC AND L.IDOVERLIMIT = OL.IDOVERLIMIT " +
					"AND L.LIMIT IS NOT NULL) > 0) ";
			}

			pc = new ParameterCollection(aDb);
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dtLimits = new DataTable();
			aDb.FillDataTable(dtLimits, sql, pc);

			// Member rows of one group: limit items with NEWCZK and their currency rate, then
			// current sublimits with their NEW amount and rate, all priced with the same EUR
			// conversion as above.
			sql = "SELECT P." + nameProp + " LIMITNAME, (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM " +
				"AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWCZK')) LIMIT, NVL(CR.RATE, 1) LIMITRATE " +
					"FROM ID_OVERITEMINLIMIT OIL JOIN RM_DOCUMENTITEM DI ON (OIL.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) " +
					"JOIN ID_CORPLIMITPROPERTY CP ON (CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) " +
					"LEFT OUTER JOIN RM_CURRENCYRATE CR ON (CR.IDCURRENCY = CP.IDLIMITCURRENCY AND @RD BETWEEN CR.VALIDFROM AND CR.VALIDTO) " +
					"JOIN RM_LIST P ON (P.IDLIST = CP.IDPRODUCT) WHERE OIL.IDOVERLIMIT = @IDOL " +
					"UNION ALL SELECT SP." + nameProp + " as LIMITNAME, SL.NEW as LIMIT, NVL(CR.RATE, 1) AS LIMITRATE FROM ID_OVERITEMINLIMIT OIL " +
					"JOIN ID_CORPSUBLIMIT SL ON SL.IDCORPSUBLIMIT = OIL.IDCORPSUBLIMIT " +
					"JOIN RM_LIST SP ON SP.IDLIST = SL.IDSUBLIMITPRODUCT " +
					"LEFT OUTER JOIN RM_CURRENCYRATE CR ON (CR.IDCURRENCY = SL.IDCURRENCY AND @RD BETWEEN CR.VALIDFROM AND CR.VALIDTO) " +
					"WHERE OIL.IDOVERLIMIT = @IDOL AND @NOW BETWEEN SL.VALIDFROM AND SL.VALIDTO ";
			foreach (DataRow dr in dtLimits.Rows)
			{
				string limitNameCZK = string.Empty;
				string limitNameEUR = string.Empty;
				string limitNameEURMio = string.Empty;

				pc = new ParameterCollection(aDb);
				pc.AddLong("IDOL", dr["IDOVERLIMIT"]);
				pc.AddDateTime("NOW", DateTime.Now);
				pc.AddDateTime("RD", aDateForRate);
				DataTable dtOverLimits = new DataTable();
				aDb.FillDataTable(dtOverLimits, sql, pc);
				foreach (DataRow drOverLimit in dtOverLimits.Rows)
				{
					string limitNameCZKPart = string.Empty;
					string limitNameEURPart = string.Empty;
					string limitNameEURMioPart = string.Empty;

					// Members are joined with " + " in all three name variants at once, so the
					// three strings stay aligned.
					if (limitNameCZK.Length > 0)
					{
						limitNameCZK += " + ";
						limitNameEUR += " + ";
						limitNameEURMio += " + ";
					}
					if (drOverLimit["LIMIT"] != DBNull.Value)
					{
						limitNameCZKPart = drOverLimit["LIMITNAME"] + "<br>(" + Format.NumberToString((Convert.ToDecimal(drOverLimit["LIMIT"]) * Convert.ToDecimal(drOverLimit["LIMITRATE"])), 0) + ")";
						limitNameEURPart = drOverLimit["LIMITNAME"] + "<br>(" + Format.NumberToString((Convert.ToDecimal(drOverLimit["LIMIT"]) * Convert.ToDecimal(drOverLimit["LIMITRATE"]) / rateEUR), 0) + ")";
						limitNameEURMioPart = drOverLimit["LIMITNAME"] + " (" + Format.NumberToString(Convert.ToDecimal(drOverLimit["LIMIT"]) * Convert.ToDecimal(drOverLimit["LIMITRATE"]) / rateEUR / 1000000, 0) + ")";
					}
					else
					{
						limitNameCZKPart = drOverLimit["LIMITNAME"] + " ()";
						limitNameEURPart = drOverLimit["LIMITNAME"] + " ()";
						limitNameEURMioPart = drOverLimit["LIMITNAME"] + " ()";
					}
					limitNameCZK += limitNameCZKPart;
					limitNameEUR += limitNameEURPart;
					limitNameEURMio += limitNameEURMioPart;
				}

				dr["LIMITNAMECZK"] = limitNameCZK;
				dr["LIMITNAMEEUR"] = limitNameEUR;
				dr["LIMITNAMEEURMIO"] = limitNameEURMio;
			}

			// Neither table has a primary key, so Merge appends the group rows after the limit
			// rows.
			dt.Merge(dtLimits);

			return dt;
		}

		/// <summary>
		/// Collects the drawing rows of every member of an over-limit group: drawn partners for a
		/// limit item and drawings for a sublimit, all merged into one table whose columns come
		/// from the first merged result.
		/// </summary>
		static public DataTable GetOverLimitDrawings(DBLib aDb, DBLib aWfDb, long aIdOverLimit, string aLanguage)
		{
            string sql = "SELECT OIL.IDDOCUMENTITEM, OIL.IDCORPSUBLIMIT FROM ID_OVERITEMINLIMIT OIL WHERE OIL.IDOVERLIMIT = @IDOL";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDOL", aIdOverLimit);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);

			DataTable dtOverLimits = new DataTable();
            foreach (DataRow dr in dt.Rows)
            {
                string idDI = dr["IDDOCUMENTITEM"].ToString();
				string idSL = dr["IDCORPSUBLIMIT"].ToString();
				DataTable dtOverLimit = null;
                if (!string.IsNullOrEmpty(idDI))
                {
                    dtOverLimit = isrLimit.GetLimitDrawedPartners(aDb, aWfDb, Convert.ToInt64(idDI), aLanguage);
                }
                else if (!string.IsNullOrEmpty(idSL))
                {
                    dtOverLimit = isrLimit.GetSublimitDrawings(aDb, Convert.ToInt64(idSL));
                }
				// A member with neither id set leaves dtOverLimit null when it reaches Merge.
				dtOverLimits.Merge(dtOverLimit);
            }
			return dtOverLimits;
        }

		/// <summary>
		/// Single-partner overdrawings of the document that are currently valid, with partner name
		/// and number picked by partner type and sorted by name. Group overdrawings are excluded by
		/// the IDPARTNER test.
		/// </summary>
		static public DataTable GetODrawings(DBLib aDb, long aIdDocument)
		{
			string sql = "SELECT D.IDPARTNER, DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, " +
						"P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNERNAME, " +
						"DECODE(P.IDPARTNERTYPE, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, 4, DECODE(P.IDPARTNERTYPE2, 1, P.IDENTNUMBER, 3, " +
						"P.IDENTNUMBER, P.IDENTIFICATIONNUMBER), P.IDENTIFICATIONNUMBER) PARTNERIDENT FROM ID_OVERDRAWING D JOIN RM_PARTNER P ON (P.IDPARTNER = D.IDPARTNER) " +
						"WHERE D.IDDOCUMENT = @IDDOC AND D.IDPARTNER IS NOT NULL AND @NOW BETWEEN D.VALIDFROM AND D.VALIDTO ORDER BY PARTNERNAME";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);
			return dt;
		}

		/// <summary>
		/// Overloads that fill in the defaults: no sublimit rows, and by default no deleted items.
		/// </summary>
		static public DataTable GetOLimits(DBLib aDb, long aIdDocument, string aLanguage)
		{
			return GetOLimits(aDb, aIdDocument, false, false, aLanguage);
		}

		static public DataTable GetOLimits(DBLib aDb, long aIdDocument, bool withDeleted, string aLanguage)
		{
			return GetOLimits(aDb, aIdDocument, false, withDeleted, aLanguage);
		}

		/// <summary>
		/// Returns the document's standard and NWU limit items with product, tree, lending policy,
		/// amounts and status, ordered by section and item order. With includeSublimits, each item
		/// is followed by its current sublimits.
		/// </summary>
		static public DataTable GetOLimits(DBLib aDb, long aIdDocument, bool includeSublimits, bool withDeleted, string aLanguage)
		{
            string nameProp = aLanguage == "CZ" ? "NAME" : "NAMEENG";
            // ISFRAME is the product category type (1) when the product is in category 1 and 0
            // otherwise. ISFX is 1 when the product is in category 8. DELETED reports state type 4
            // as 'Y'. LIMIT is NEWCZK and LIMITEUR is NEWEUR.
            string sql = "SELECT DI.IDDOCUMENTITEM, NULL as IDCORPSUBLIMIT, CP.LIMITNAME, C.CODE LIMITCURRENCY, P." + nameProp + " PRODUCT, P.CODE PRODUCTCODE, CP.IDLIMITTREE, LT." + nameProp + " LIMITTREE, " +
						 "LT.CODE LIMITTREECODE, LP." + nameProp + " LENDING, CP.COLLATERAL, CP.NETMARGIN, " +
						 "(SELECT STRINGVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						 "IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')) AS LIMITSECTION, " +
						 "(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						 "IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDNWU')) AS IDNWU, " +
						 "CP.MATURITY, CP.AVAILABILITY, CP.PRICING, COM." + nameProp + " COMMITED, NVL(FR.IDPRODUCTCATEGORYTYPE, 0) ISFRAME, DECODE(FX.IDPRODUCTCATEGORYTYPE, NULL, 0, 1) ISFX, CP.EXPORTNOTES, DECODE(DI.IDDOCUMENTITEMSTATETYPE, 4, 'Y', 'N') DELETED, " +
						 "(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						 "IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWCZK')) AS LIMIT, " +
						 "(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						 "IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWEUR')) AS LIMITEUR, " +
						 "(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						 "IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'OUTSTANDEUR')) AS OUTSTANDEUR, " +
						 "(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						 "IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'EXISTINGEUR')) AS EXISTINGEUR, " +
						 "(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						 "IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'CHANGEEUR')) AS CHANGEEUR,";
			sql +=		 "CP.LIMIT_UID, DI.ORDERNUM, CP.IDLIMITRELATION, NVL(SPPI.NAME, SPPB.NAME) SPPISTATUS " + 
						 "FROM RM_DOCUMENTITEM DI " +
						 "JOIN RM_DOCUMENT D ON(D.IDDOCUMENT = DI.IDDOCUMENT) " +
						 "JOIN RM_DOCUMENTITEMTYPE DIT ON(DIT.IDDOCUMENTITEMTYPE = DI.IDDOCUMENTITEMTYPE) " +
						 "JOIN ID_CORPLIMITPROPERTY CP ON(CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) " +
						 "LEFT OUTER JOIN RM_CURRENCY C ON (C.IDCURRENCY = CP.IDLIMITCURRENCY) " +
						 "LEFT OUTER JOIN RM_LIST P ON (P.IDLIST = CP.IDPRODUCT) " +
						 "LEFT OUTER JOIN RM_LIST LT ON (LT.IDLIST = CP.IDLIMITTREE) " +
						 "LEFT OUTER JOIN RM_LIST LP ON (LP.IDLIST = CP.IDLENDINGPOLICY)" +
						 "LEFT OUTER JOIN RM_LIST COM ON COM.IDLIST = CP.IDCOMMITED " +
						 "LEFT JOIN ID_PRODUCTCATEGORY FR ON FR.IDPRODUCT = CP.IDPRODUCT AND @NOW BETWEEN FR.VALIDFROM AND FR.VALIDTO AND FR.IDPRODUCTCATEGORYTYPE = 1 " +
						 "LEFT JOIN ID_PRODUCTCATEGORY Fx ON FX.IDPRODUCT = CP.IDPRODUCT AND @NOW BETWEEN FX.VALIDFROM AND FX.VALIDTO AND FX.IDPRODUCTCATEGORYTYPE = 8 " +
						 "LEFT JOIN ID_SPPISTATETYPE SPPI ON SPPI.IDSPPISTATETYPE = CP.IDSPPISTATE " +
						 "LEFT JOIN ID_SPPISTATETYPE SPPB ON SPPB.IDSPPISTATETYPE = CP.IDSPPISTATEPREV " +
						 "WHERE DI.IDDOCUMENT = @IDDOC " +
						 "AND DIT.CODE IN ('C_LIM', 'C_NWULIM') AND (DI.IDDOCUMENTITEMSTATETYPE <> 4";
			// withDeleted also admits items in state type 4 when some approved document contains a
			// limit with the same LIMIT_UID, so limits that were once approved still show.
			if (withDeleted)
			{
				sql += " OR (SELECT COUNT(1) FROM ID_APPROVEDDOCUMENT AD " +
						"JOIN RM_DOCUMENTITEM DI2 ON DI2.IDDOCUMENT = AD.IDDOCUMENT " +
						"JOIN ID_CORPLIMITPROPERTY CP2 ON CP2.IDDOCUMENTITEM = DI2.IDDOCUMENTITEM " +
						"WHERE CP2.LIMIT_UID = CP.LIMIT_UID) > 0";
			}
			sql += ") ORDER BY LIMITSECTION, DI.ORDERNUM";

			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);

			// Without sublimits, the parent rows are returned exactly as queried.
			if (!includeSublimits)
			{
				return dt;
			}

            sql = "SELECT SL.IDCORPSUBLIMIT, SP." + nameProp + " AS PRODUCT, SL.NEW AS LIMIT, C.CODE AS LIMITCURRENCY " +
							"FROM ID_CORPSUBLIMIT SL " +
							"JOIN RM_LIST SP ON SP.IDLIST = SL.IDSUBLIMITPRODUCT " +
							"JOIN RM_CURRENCY C ON C.IDCURRENCY = SL.IDCURRENCY " +
							"WHERE SL.IDDOCUMENTITEM = @IDITEM AND @NOW BETWEEN SL.VALIDFROM AND SL.VALIDTO ";

			// Sublimit rows are inserted right after their parent, and i is advanced past each
			// one, so the loop never treats an inserted row as a parent. Example: [A, B] where A
			// has s1 and s2 becomes [A, s1, s2, B].
			for (int i = 0; i < dt.Rows.Count; i++)
			{
				pc = new ParameterCollection(aDb);
				long idItem = Convert.ToInt64(dt.Rows[i]["IDDOCUMENTITEM"]);
				pc.AddLong("IDITEM", idItem);
				pc.AddDateTime("NOW", DateTime.Now);
				DataTable dtSublimits = new DataTable();
				aDb.FillDataTable(dtSublimits, sql, pc);

				for (int j = 0; j < dtSublimits.Rows.Count; j++)
				{
					DataRow dr = dtSublimits.Rows[j];
					long idCorpSublimit = Convert.ToInt64(dr["IDCORPSUBLIMIT"]);
					DataRow newDr = dt.NewRow();
					newDr["IDDOCUMENTITEM"] = DBNull.Value;
					newDr["IDCORPSUBLIMIT"] = idCorpSublimit;
					newDr["PRODUCT"] = "&nbsp;&nbsp;&nbsp;" + dr["PRODUCT"].ToString();
					newDr["LIMITCURRENCY"] = dr["LIMITCURRENCY"];
					newDr["LIMIT"] = dr["LIMIT"];
					object maturityValue = isrLimit.GetSublimitLcValue(aDb, idItem, idCorpSublimit, isrLimit.LC_VALUETYPE.MATURITY);
					newDr["MATURITY"] = maturityValue == null ? DBNull.Value : maturityValue;
					// Only the product (indented with non-breaking spaces), currency, amount and
					// maturity are filled. The other columns stay DBNull, including
					// IDDOCUMENTITEM, which marks the row as a sublimit.
					dt.Rows.InsertAt(newDr, i + 1);
					i++;
				}
			}
			return dt;
		}

		/// <summary>
		/// Live ordinary and NWU summary items of a document with their section, NWU and amounts,
		/// where LIMIT is NEWCZK and unset amounts read as 0.
		/// </summary>
		static public DataTable GetSummaryLimits(DBLib aDb, long aIdDocument)
		{
			string sql = "SELECT DI.IDDOCUMENTITEM, TO_CHAR(DI.NAME) NAME, " +
                    "(SELECT STRINGVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
                    "IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')) AS LIMITSECTION, " +
                    "(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
                    "IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDNWU')) AS IDNWU, " +
                    "NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
					"IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWCZK')), 0) AS LIMIT, " +
                    "NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
					"IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWEUR')), 0) AS NEWEUR, " +
                    "NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
					"IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'OUTSTANDEUR')), 0) AS OUTSTANDEUR, " +
                    "NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
					"IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'EXISTINGEUR')), 0) AS EXISTINGEUR, " +
                    "NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
					"IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'CHANGEEUR')), 0) AS CHANGEEUR " +
                    "FROM RM_DOCUMENTITEM DI JOIN RM_DOCUMENT D ON(D.IDDOCUMENT = DI.IDDOCUMENT) JOIN RM_DOCUMENTITEMTYPE DIT ON(DIT.IDDOCUMENTITEMTYPE = DI.IDDOCUMENTITEMTYPE) " +
                    "WHERE DI.IDDOCUMENT = @IDDOC AND DIT.CODE IN ('C_SUMLIM', 'C_NWUSUMLIM') AND DI.IDDOCUMENTITEMSTATETYPE <> 4 " +
                    "ORDER BY LIMITSECTION, DI.ORDERNUM";

			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);
			return dt;
		}

        /// <summary>
        /// Live C_LIM items of section RBCZ with product, tree, lending, request type, purpose and
        /// amounts, as used by GetAllLimitsForExport. COMMITED is the lower-cased English name
        /// whatever the language.
        /// </summary>
        static public DataTable GetStdLimits(DBLib aDb, long aIdDocument, string aLanguage)
        {
            string nameProp = aLanguage == "CZ" ? "NAME" : "NAMEENG";
            string sql = "SELECT DI.IDDOCUMENTITEM, CP.LIMITNAME, C.CODE LIMITCURRENCY, P." + nameProp + " PRODUCT, P.CODE PRODUCTCODE, CP.IDLIMITTREE, LT." + nameProp + " LIMITTREE, LP." + nameProp + " LENDING, " +
                        "CP.COLLATERAL, RQ." + nameProp + " REQUESTTYPE, LOWER(COM.NAMEENG) COMMITED, " +
                        "VV.STRINGVALUE AS LIMITSECTION, " +
                        "CP.MATURITY, CP.AVAILABILITY, CP.PRICING, NVL(CP.LOCALAUTHORITY, 'N') LOCALAUTHORITY, PUR." + nameProp + " CREDITPURPOSE, CP.LIMIT_UID," +
                        "(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
                        "IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWCZK')) AS LIMIT, " +
                        "(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
                        "IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWEUR')) AS LIMITEUR, " +
                        "(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
                        "IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'OUTSTANDEUR')) AS OUTSTANDEUR, " +
                        "(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
                        "IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'EXISTINGEUR')) AS EXISTINGEUR, " +
                        "(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
                        "IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'CHANGEEUR')) AS CHANGEEUR " +

                        "FROM RM_DOCUMENTITEM DI JOIN RM_DOCUMENT D ON(D.IDDOCUMENT = DI.IDDOCUMENT) JOIN RM_DOCUMENTITEMTYPE DIT ON(DIT.IDDOCUMENTITEMTYPE = DI.IDDOCUMENTITEMTYPE) " +
                        "JOIN ID_CORPLIMITPROPERTY CP ON(CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) " +
						"JOIN ID_VALUE VV ON VV.IDDOCUMENTITEM = DI.IDDOCUMENTITEM " +
						"JOIN ID_PROPERTY PR ON PR.IDPROPERTY = VV.IDPROPERTY " +
                        "LEFT OUTER JOIN RM_CURRENCY C ON (C.IDCURRENCY = CP.IDLIMITCURRENCY) " +
                        "LEFT OUTER JOIN RM_LIST P ON (P.IDLIST = CP.IDPRODUCT) " +
                        "LEFT OUTER JOIN RM_LIST LT ON (LT.IDLIST = CP.IDLIMITTREE) " +
                        "LEFT OUTER JOIN RM_LIST LP ON (LP.IDLIST = CP.IDLENDINGPOLICY) " +
                        "LEFT OUTER JOIN RM_LIST RQ ON (RQ.IDLIST = CP.IDREQUESTTYPE) " +
                        "LEFT OUTER JOIN RM_LIST COM ON (COM.IDLIST = CP.IDCOMMITED) " +
                        "LEFT OUTER JOIN RM_LIST PUR ON (PUR.IDLIST = CP.IDCREDITPURPOSE) " +
						"WHERE DI.IDDOCUMENT = @IDDOC " +
						"AND DIT.CODE IN ('C_LIM') AND CP.IDLIMITRELATION IS NULL " + //LIMITI pouze standardni, sublimity ne
						"AND DI.IDDOCUMENTITEMSTATETYPE <> 4 " +
						"AND VV.STRINGVALUE = 'RBCZ' AND @NOW BETWEEN VV.VALIDFROM AND VV.VALIDTO AND PR.CODE = 'LIMITSECTION' " +
						"ORDER BY LIMITSECTION, DI.ORDERNUM";

            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddLong("IDDOC", aIdDocument);
            pc.AddDateTime("NOW", DateTime.Now);
            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sql, pc);
            return dt;
        }


        /// <summary>
        /// Live C_LIM items of section RBCZ, excluding products C_TC_P_LC13 and C_TC_P_LC42, in
        /// item order.
        /// </summary>
        static public DataTable GetRBCZLimits(DBLib aDb, long aIdDocument, string aLanguage)
		{
            string nameProp = aLanguage == "CZ" ? "NAME" : "NAMEENG";
            // The inner select is wrapped so that the computed LIMITSECTION alias can be filtered;
            // SQL does not allow a select-list alias in the WHERE of the same level.
            string sql = "SELECT AUX.* FROM (SELECT DI.IDDOCUMENTITEM, CP.LIMITNAME, C.CODE LIMITCURRENCY, P." + nameProp + " PRODUCT, CP.IDLIMITTREE, LT." + nameProp + " LIMITTREE, LP." + nameProp + " LENDING, " +
						"CP.COLLATERAL, DI.ORDERNUM, (SELECT STRINGVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')) AS LIMITSECTION, " +
						"CP.MATURITY, CP.AVAILABILITY, CP.PRICING, (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWCZK')) AS LIMIT, " +
						"(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWEUR')) AS LIMITEUR, " +
						"(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'OUTSTANDEUR')) AS OUTSTANDEUR, " +
						"(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'EXISTINGEUR')) AS EXISTINGEUR, " +
						"(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND " +
						"IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'CHANGEEUR')) AS CHANGEEUR " +
						"FROM RM_DOCUMENTITEM DI JOIN RM_DOCUMENT D ON(D.IDDOCUMENT = DI.IDDOCUMENT) JOIN RM_DOCUMENTITEMTYPE DIT ON(DIT.IDDOCUMENTITEMTYPE = DI.IDDOCUMENTITEMTYPE) " +
						"JOIN ID_CORPLIMITPROPERTY CP ON(CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) LEFT OUTER JOIN RM_CURRENCY C ON (C.IDCURRENCY = CP.IDLIMITCURRENCY) " +
						"LEFT OUTER JOIN RM_LIST P ON (P.IDLIST = CP.IDPRODUCT) LEFT OUTER JOIN RM_LIST LT ON (LT.IDLIST = CP.IDLIMITTREE) LEFT OUTER JOIN RM_LIST LP ON (LP.IDLIST = CP.IDLENDINGPOLICY) " +
						"WHERE DI.IDDOCUMENT = @IDDOC AND DIT.CODE IN ('C_LIM') AND P.CODE NOT IN ('C_TC_P_LC13','C_TC_P_LC42') AND DI.IDDOCUMENTITEMSTATETYPE <> 4) AUX WHERE AUX.LIMITSECTION IN ('RBCZ') ORDER BY AUX.ORDERNUM";

			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);
			return dt;
		}

		/// <summary>
		/// Builds the export table with one row per RBCZ standard limit whose request types are not
		/// all "no change": partners, a text description, local authority flag, lending policy,
		/// breached conditions and a sort key. When aIdDocumentPrev is positive, the description
		/// also lists terms that differ from the limit with the same LIMIT_UID in that earlier
		/// document.
		/// </summary>
		static public DataTable GetAllLimitsForExport(DBLib aDb, DBLib aWfDb, long aIdDocument, long aIdDocumentPrev, long aIdFolder, 
			long aIdApprovalProcedure, string aLanguage)
		{
			// Returns the distinct deviation notes of one item for the given approval procedure.
			// It is run per row further down and becomes the BREACH text.
			string sql = "SELECT DISTINCT L.NOTE " +
						 "  FROM ID_LPDEVIATION F " +
						 "  JOIN RM_LIST L ON F.IDDEVIATION = L.IDLIST" +
						 "  WHERE F.IDDOCUMENTITEM = @IDDI " +
						 "		AND @NOW BETWEEN F.VALIDFROM AND F.VALIDTO " +
						 "		AND L.NOTE IS NOT NULL " +
						 "		AND F.IDAPPROVALPROCEDURE = @IDAP" +
						 "  ORDER BY L.NOTE";

			// The limits come from GetStdLimits, so only RBCZ standard limits without a master are
			// exported.
			DataTable dt = GetStdLimits(aDb, aIdDocument, aLanguage);
			DataTable dtPrev = null;
			if (aIdDocumentPrev > 0)
			{
				dtPrev = GetStdLimits(aDb, aIdDocumentPrev, aLanguage);
			}

			DataTable result = new DataTable();
			result.Columns.Add("PARTNERS");
			result.Columns.Add("DESCRIPTION");
			result.Columns.Add("LOC");
			result.Columns.Add("LENDING");
			result.Columns.Add("BREACH");
			result.Columns.Add("ORDER");
			// Computed once, because every GCC-category limit shares the same group label.
			string groupName = "Group " + isrEssApprovalFolder.GetLMGroupName(aDb, aIdFolder, aIdApprovalProcedure);
			foreach (DataRow dr in dt.Rows)
			{
                // Limits whose request types count as "no change" are left out of the export
                // entirely.
                if (!isrLimit.IsRequestTypesNoChange(aDb, Convert.ToInt64(dr["IDDOCUMENTITEM"])))
                {
                    DataRow row = result.NewRow();
                    isrLimit l = new isrLimit(aDb, aWfDb, Convert.ToInt64(dr["IDDOCUMENTITEM"]), aLanguage);
                    // GCC limits get the group name and ORDER 1. All others list their partners
                    // separated by "/" and get ORDER 2, so a sort on ORDER puts GCC limits first.
                    if (isrLimit.IsLimitInProductCategory(aDb, Convert.ToInt64(dr["IDDOCUMENTITEM"]), "GCC"))
                    {
                        row["PARTNERS"] = groupName;
                        row["ORDER"] = 1;
                    }
                    else
                    {
                        string partners = "";
                        foreach (DataRow drPartner in l.Partners.Rows)
                        {
                            if (partners.Length > 0) { partners += "/"; }
                            partners += drPartner["PARTNERNAME"];
                        }
                        row["PARTNERS"] = partners;
                        row["ORDER"] = 2;
                    }
                    // For these two products the description is just the limit name, without
                    // terms.
                    if (dr["PRODUCTCODE"].ToString() == "C_TC_P_LC13" || dr["PRODUCTCODE"].ToString() == "C_TC_P_LC42")
                    {
                        row["DESCRIPTION"] = dr["LIMITNAME"].ToString();
                    }
                    else
                    {
                        // If the request type is empty, the text built by isrLimit is used
                        // instead, with double quotes removed.
                        string description = dr["REQUESTTYPE"].ToString();
                        if (string.IsNullOrEmpty(description))
                        {
                            description = isrLimit.GetRequestTypesString(aDb, Convert.ToInt64(dr["IDDOCUMENTITEM"]), aLanguage).Replace("\"", "");
                        }
                        string limitExcedcents = description;
                        limitExcedcents += " " + dr["LIMITTREE"].ToString();
                        limitExcedcents += " (" + dr["PRODUCT"].ToString() + " - ";
                        string isSecured = isrLimit.ExistSecuredCollateral(aDb, Convert.ToInt64(dr["IDDOCUMENTITEM"]), dr["COLLATERAL"]) ? " secured" : " unsecured";
                        limitExcedcents += isSecured;
                        limitExcedcents += ", " + dr["COMMITED"].ToString();
                        // Amounts are shown in millions with two decimals and an "m", joined to
                        // the currency by a non-breaking space. Example: LIMIT 12,500,000 gives
                        // "12.50m" in the local number format. A missing LIMIT leaves the amount
                        // empty.
                        limitExcedcents += ") " + dr["LIMITCURRENCY"] + "\u00A0" + (dr["LIMIT"] != DBNull.Value ? Format.NumberToString(Convert.ToDouble(dr["LIMIT"]) / 1000000, 2) + "m" : "");
                        limitExcedcents += " (= EUR\u00A0" + (dr["LIMIT"] != DBNull.Value ? Format.NumberToString(Convert.ToDouble(dr["LIMITEUR"]) / 1000000, 2).Replace(' ', '\u00A0') + "m" : "") + ")";
                        limitExcedcents += ", maturity:" + Format.DateToStringShortSafe(dr["MATURITY"]);
                        // The comparison with the earlier document matches by LIMIT_UID and lists
                        // the previous value of each differing term. It covers request type, tree,
                        // product, secured flag, committed flag, EUR amount and maturity.
                        if (dtPrev != null)
                        {
                            DataRow[] drPrev = dtPrev.Select("LIMIT_UID = " + dr["LIMIT_UID"]);
                            if (drPrev.Length > 0)
                            {
                                string changes = "";
                                string dtprev = drPrev[0]["REQUESTTYPE"].ToString();
                                if (string.IsNullOrEmpty(dtprev))
                                {
                                    dtprev = isrLimit.GetRequestTypesString(aDb, Convert.ToInt64(drPrev[0]["IDDOCUMENTITEM"]), aLanguage).Replace("\"", "");
                                }
                                // Previous request types are resolved with the same fallback as
                                // the current ones, so the two strings are comparable.
                                if (!description.Equals(dtprev))
                                {
                                    changes += dtprev;
                                }
                                if (!dr["LIMITTREE"].ToString().Equals(drPrev[0]["LIMITTREE"].ToString()))
                                {
                                    changes += (changes.Length > 0 ? ", " : "") + drPrev[0]["LIMITTREE"].ToString();
                                }
                                if (!dr["PRODUCT"].ToString().Equals(drPrev[0]["PRODUCT"].ToString()))
                                {
                                    changes += (changes.Length > 0 ? ", " : "") + drPrev[0]["PRODUCT"].ToString();
                                }
                                string isSecuredPrev = isrLimit.ExistSecuredCollateral(aDb, Convert.ToInt64(drPrev[0]["IDDOCUMENTITEM"]), drPrev[0]["COLLATERAL"]) ? " secured" : " unsecured";
                                if (!isSecured.Equals(isSecuredPrev))
                                {
                                    changes += (changes.Length > 0 ? ", " : "") + isSecuredPrev;
                                }
                                if (!dr["COMMITED"].ToString().Equals(drPrev[0]["COMMITED"].ToString()))
                                {
                                    changes += (changes.Length > 0 ? ", " : "") + drPrev[0]["COMMITED"].ToString();
                                }
                                // The amount change is detected on the EUR value, but both the
                                // previous local amount and the previous EUR amount are listed.
                                if (!dr["LIMITEUR"].ToString().Equals(drPrev[0]["LIMITEUR"].ToString()))
                                {
                                    changes += (changes.Length > 0 ? ", " : " ") + drPrev[0]["LIMITCURRENCY"] + "\u00A0" + (drPrev[0]["LIMIT"] != DBNull.Value ? Format.NumberToString(Convert.ToDouble(drPrev[0]["LIMIT"]) / 1000000, 2) + "m" : "");
                                    changes += " (= EUR " + (drPrev[0]["LIMIT"] != DBNull.Value ? Format.NumberToString(Convert.ToDouble(drPrev[0]["LIMITEUR"]) / 1000000, 2) + "m" : "") + ")";
                                }
                                if (!dr["MATURITY"].ToString().Equals(drPrev[0]["MATURITY"].ToString()))
                                {
                                    changes += (changes.Length > 0 ? ", " : "") + "maturity:" + Format.DateToStringShortSafe(drPrev[0]["MATURITY"]);
                                }
                                if (!string.IsNullOrEmpty(changes))
                                {
                                    limitExcedcents += ", change of terms (" + changes + ")";
                                }
                            }
                        }
                        row["DESCRIPTION"] = limitExcedcents;
                    }

                    row["LOC"] = dr["LOCALAUTHORITY"].ToString();
                    row["LENDING"] = dr["LENDING"].ToString();

                    //Nesplněné podmínky
                    ParameterCollection pc = new ParameterCollection(aDb);
                    // The deviation query runs once per exported limit with that item's id and the
                    // approval procedure.
                    pc.AddLong("IDDI", dr["IDDOCUMENTITEM"]);
                    pc.AddLong("IDAP", aIdApprovalProcedure);
                    pc.AddDateTime("NOW", DateTime.Now);
                    DataTable dtCP = new DataTable();
                    aDb.FillDataTable(dtCP, sql, pc);
                    // Notes are concatenated with a trailing space after each; an empty string
                    // means no breached conditions.
                    row["BREACH"] = "";
                    foreach (DataRow drCP in dtCP.Rows)
                    {
                        row["BREACH"] += drCP["NOTE"] + " ";
                    }
                    result.Rows.Add(row);
                }
			}
			return result;
		}

		/// <summary>
		/// Builds the second overview export: a flat table of borrower blocks with levels 1 to 5.
		/// Level 1 is the borrower header, 2 each limit, 3 an optional FX fluctuation row, 4 each
		/// related sublimit and 5 the net total of a limit and its related sublimits. The out
		/// parameters return the current EUR rate and, only when USD limits exist and rates moved,
		/// the current USD rate; otherwise the USD rate is -1.
		/// </summary>
		static public DataTable GetAllLimitsForExportOverview2(DBLib aDb, DBLib aWfDb, long aIdDocument, long aIdApprovalProcedure, string aLanguage, DateTime aDateForRate, bool aWithDeleted,
			out decimal aEurRateCurr, out decimal aUsdRateCurr)
		{
			long idFolder = isrFolder.GetIdFolderFromIdApprovalProcedure(aDb, aIdApprovalProcedure);
			// The FX comparison only applies from the second main approval procedure of the folder
			// onward.
			bool isFirst = isrEssApprovalFolder.GetFirstIdMainApprovalProcedure(aDb, idFolder) == aIdApprovalProcedure;

			DataTable dtLimits = GetOLimits(aDb, aIdDocument, aWithDeleted, aLanguage);
			dtLimits.Columns.Add("PARTNERS");
			dtLimits.Columns.Add("PARTNERSKEY");

			bool isFxLimit = false;
			decimal rateEurLast = 1;
			decimal rateUsdLast = 1;
			aEurRateCurr = RB.Isor.Common.Lists.CurrencyRate.GetCurrencyRate(aDb, "EUR", aDateForRate);
			aUsdRateCurr = -1;
			// For later procedures the rates at the previous main approval date are compared with
			// those at aDateForRate. USD is checked only when some limit is in USD. When a rate
			// moved, the old rates are kept for the level 3 rows.
			if (isFirst == false)
			{
				DateTime? dtPrev = isrEssApprovalFolder.GetApprovalDate(aDb, isrEssApprovalFolder.GetPreviousIdMainApprovalProcedure(aDb, idFolder, aIdApprovalProcedure));
				bool isUsdInLast = dtLimits.Select("LIMITCURRENCY = 'USD'").Length > 0;
				if (dtPrev != null)
				{
					isFxLimit = RB.Isor.Common.Lists.CurrencyRate.AreCurrencyRateEurOrUsdChanged(aDb, dtPrev.Value, aDateForRate, isUsdInLast);
				}
				if (isFxLimit)
				{
					rateEurLast = RB.Isor.Common.Lists.CurrencyRate.GetCurrencyRate(aDb, "EUR", dtPrev.Value);
					if (isUsdInLast)
					{
						rateUsdLast = RB.Isor.Common.Lists.CurrencyRate.GetCurrencyRate(aDb, "USD", dtPrev.Value);
						aUsdRateCurr = RB.Isor.Common.Lists.CurrencyRate.GetCurrencyRate(aDb, "USD", aDateForRate);
					}
				}
			}

			// A SortedDictionary keeps the borrower blocks in key order: by section first, then,
			// within a section, the GCC group (key "_1GCC") before individual borrowers (keys
			// starting "_2").
			SortedDictionary<string, string> borrowers = new SortedDictionary<string, string>();

			#region Set Partners

			// Once the main approval procedure is closed, the approved client review document is
			// used for ratings; before that, the folder's working document is used.
			long iddocFolder = isrEssApprovalFolder.IsMainApprovalProcedureClosed(aDb, aIdApprovalProcedure) ?
					isrFolder.GetApprovedDocumentId(aDb, idFolder, aIdApprovalProcedure, "C_NRD/001") : isrFolder.GetFolderDocumentId(aDb, idFolder, false, "C_NRD/001");
			long iddocFolderReview = isrFolder.GetFolderDocumentId(aDb, idFolder, false, "C_NRD/001");

			long idGroup = isrEssApprovalFolder.GetLMGroupId(aDb, idFolder);
			long idGroupClient = isrEssApprovalFolder.GetLMGroupId(aDb, idFolder);

			string groupCode = "";
			if (idGroupClient > 0)
			{
				RB.Isor.Common.Services.SubjebelleTixService.Group grp = RB.Isor.Common.Services.SubjebelleTix.GetGroup(idGroupClient);
				groupCode = grp.TigerCode;
			}
			// The same header text is used for every GCC limit, combining the group name, the
			// group's code from the service and the GCC rating.
			string borrowerGroup = string.Format("Group {0} ({1}), Rating {2}", isrEssApprovalFolder.GetLMGroupName(aDb, idFolder, aIdApprovalProcedure), groupCode, isrNextReviewDoc.GetGccRatingName(aDb, iddocFolderReview, idGroup));

			foreach (DataRow dr in dtLimits.Rows)
			{
				// Only master limits get a borrower key. Related limits have IDLIMITRELATION set
				// and are picked up later under their master.
				if (string.IsNullOrEmpty(dr["IDLIMITRELATION"].ToString()))
				{
					bool isGCC = isrLimit.IsLimitInProductCategory(aDb, Convert.ToInt64(dr["IDDOCUMENTITEM"]), "GCC");
					if (isGCC)
					{
						// GCC limits with these two products are marked "DELETE". No borrower key
						// has that value, so they never appear in the output.
						if (dr["PRODUCTCODE"].ToString() == "C_TC_P_LC13" || dr["PRODUCTCODE"].ToString() == "C_TC_P_LC42")
						{
							dr["PARTNERS"] = "DELETE";
							dr["PARTNERSKEY"] = "DELETE";
						}
						else
						{
							// One GCC block per section, so several GCC limits in one section
							// share a single header.
							string key = dr["LIMITSECTION"].ToString() + "_1GCC";
							
							if (borrowers.ContainsKey(key) == false)
							{
								borrowers.Add(key, borrowerGroup);
							}
							
							dr["PARTNERS"] = borrowerGroup;
							dr["PARTNERSKEY"] = key;
						}
					}
					else
					{
						isrLimit l = new isrLimit(aDb, aWfDb, Convert.ToInt64(dr["IDDOCUMENTITEM"]), aLanguage);
						string hrefPartner = "";
						string partnersKey = "";
						string key;

						DataTable dtPartners = l.Partners;
						foreach (DataRow drP in dtPartners.Rows)
						{
							DataRow drNR = isrNextReviewDoc.GetClientReview(aDb, iddocFolder, Convert.ToInt64(drP["IDPARTNER"]), aLanguage);

							if (hrefPartner.Length > 0)
							{
								hrefPartner += " + ";
							}
							else
							{
								// The key starts with "2" and a prefix from Util.Substring of the
								// first partner's name, followed by every partner id. Example:
								// partners with ids 7 and 9 give "2" + prefix + "79". Limits with
								// the same partners in the same order therefore share a borrower
								// block.
								partnersKey += "2" + Util.Substring(drP["PARTNERNAME"].ToString(), 3);
							}

							hrefPartner += drP["PARTNERNAME"] + "(" + drP["COCONUT"] + ")";
							if (drNR != null)
								hrefPartner += " Rating " + drNR["RATINGCUSTOMER"];
							partnersKey += drP["IDPARTNER"];
						}

						// NWU limits also append their NWU id to the section, so each NWU gets
						// separate borrower blocks.
						if (dr["LIMITSECTION"].ToString() == "NWU")
						{
							key = dr["LIMITSECTION"].ToString() + dr["IDNWU"].ToString() + "_" + partnersKey;
						}
						else
						{
							key = dr["LIMITSECTION"].ToString() + "_" + partnersKey;
						}
						
						// The first limit that uses a key supplies the header text for the whole
						// block.
						if (borrowers.ContainsKey(key) == false)
						{
							borrowers.Add(key, hrefPartner);
						}

						dr["PARTNERS"] = hrefPartner;
						dr["PARTNERSKEY"] = key;
					}
				}
			}
			#endregion Set Partners


			#region Var dtBorrowers

			DataTable dtBorrowers = new DataTable();
			dtBorrowers.Columns.Add("LEVEL");
			dtBorrowers.Columns.Add("BORROWER");
			dtBorrowers.Columns.Add("OUTSTANDEUR");
			dtBorrowers.Columns.Add("EXISTINGEUR");
			dtBorrowers.Columns.Add("CHANGEEUR");
			dtBorrowers.Columns.Add("NEWEUR");
			dtBorrowers.Columns.Add("IDDOCUMENTITEM");
			dtBorrowers.Columns.Add("IDCORPSUBLIMIT");
			dtBorrowers.Columns.Add("PRICING");
			dtBorrowers.Columns.Add("MATURITY");
			dtBorrowers.Columns.Add("UNSECURED");
			dtBorrowers.Columns.Add("LIMITSECTION");
			dtBorrowers.Columns.Add("LIMITTREECODE");
			dtBorrowers.Columns.Add("ISFX");
			dtBorrowers.Columns.Add("ISFRAME");
			dtBorrowers.Columns.Add("DELETED");
			dtBorrowers.Columns.Add("COLLATERAL");
			#endregion Var dtBorrowers

			// Each borrower key produces a level 1 header followed by its limits sorted by ISFX,
			// so non-FX limits come before FX ones.
			foreach (string bk in borrowers.Keys)
			{
				DataRow drLimitBorrower = dtBorrowers.NewRow();
				drLimitBorrower["LEVEL"] = 1;
				drLimitBorrower["BORROWER"] = borrowers[bk];
				// Recovers the section from the key by cutting at the first underscore. Example:
				// "NWU15_2…" gives "NWU15".
				drLimitBorrower["LIMITSECTION"] = bk.Substring(0, bk.IndexOf('_'));
				dtBorrowers.Rows.Add(drLimitBorrower);

                DataRow[] drLimitsBorrower = dtLimits.Select("PARTNERSKEY = '" + bk + "'", "ISFX");
                if (drLimitsBorrower.Length > 0)
                {
                    foreach (DataRow drLimitItem in drLimitsBorrower)
                    {
                        bool isFrame = drLimitItem["ISFRAME"].ToString() == "1";
                        bool isFxLimitItem = drLimitItem["ISFX"].ToString() == "1";
                        decimal outstand = drLimitItem["OUTSTANDEUR"] != DBNull.Value ? Convert.ToDecimal(drLimitItem["OUTSTANDEUR"]) : 0;
                        decimal existing = drLimitItem["EXISTINGEUR"] != DBNull.Value ? Convert.ToDecimal(drLimitItem["EXISTINGEUR"]) : 0;
                        decimal change = drLimitItem["CHANGEEUR"] != DBNull.Value ? Convert.ToDecimal(drLimitItem["CHANGEEUR"]) : 0;
                        decimal limitChange = drLimitItem["LIMITEUR"] != DBNull.Value ? Convert.ToDecimal(drLimitItem["LIMITEUR"]) : 0;
                        decimal limitNew = drLimitItem["LIMIT"] != DBNull.Value ? Convert.ToDecimal(drLimitItem["LIMIT"]) : 0;

                        DataRow drLimitBorrowerIt = dtBorrowers.NewRow();
                        drLimitBorrowerIt["LEVEL"] = 2;
                        drLimitBorrowerIt["IDDOCUMENTITEM"] = drLimitItem["IDDOCUMENTITEM"];
                        // FX limits show only the limit tree; other limits add product and
                        // committed text on a new line.
                        drLimitBorrowerIt["BORROWER"] = drLimitItem["LIMITTREE"] + (isFxLimitItem ? "" :
                            ("\n" + drLimitItem["PRODUCT"] + " - " + drLimitItem["COMMITED"])); //Pro FX nevypisovat produkt; to je jen pro legacy aplikace

                        // Frame products list each drawing product as an indented "Sublimit"
                        // paragraph with its amount in millions, showing the currency only when it
                        // is not EUR.
                        if (isFrame)
                        {
							DataTable dtsub = isrLimit.GetDrawingProducts(aDb, Convert.ToInt64(drLimitItem["IDDOCUMENTITEM"]), aLanguage);
							foreach (DataRow drSub in dtsub.Rows)
							{
								decimal limitSubOld = drSub["NEW"] != DBNull.Value ? Convert.ToDecimal(drSub["NEW"]) : 0;
								string maturitySub = Format.DateToStringShortSafe(drSub["MATURITY"]);
								drLimitBorrowerIt["BORROWER"] += "\n\n  Sublimit " + drSub["R"] + ":\n  " +
									Lib.GetListItemName(aDb, "C_TC_SUBLIMIT", Convert.ToInt64(drSub["IDSUBLIMITPRODUCT"]), aLanguage) +
									" (" + drSub["NAME"] + ")" + (drSub["CURRENCY"].ToString() != "EUR" ? ("\n  " + drSub["CURRENCY"] + " ") : "") + Format.NumberToString(limitSubOld / 1000000) + "m\n  maturity " +
									maturitySub + "\n  " + drSub["SPPISTATUS"];
							}
						}

                        // Non-FX limits in a currency other than EUR also show the local amount in
                        // millions, followed by the export notes.
                        drLimitBorrowerIt["BORROWER"] += (isFxLimitItem ? "" : ((drLimitItem["LIMITCURRENCY"].ToString() != "EUR" ?
                            ("\n\n" + drLimitItem["LIMITCURRENCY"] + " " + Format.NumberToString(limitNew / 1000000) + "m") : "") + "\n" + drLimitItem["EXPORTNOTES"]));

                        DataTable dtfbr = isrLimit.GetForbearanceFlags(aDb, Convert.ToInt64(drLimitItem["IDDOCUMENTITEM"]), aLanguage);
                        if (dtfbr.Rows.Count > 0)
                        {
                            drLimitBorrowerIt["BORROWER"] += "\nFBR ";
                            foreach (DataRow dfbr in dtfbr.Rows)
                            {
                                drLimitBorrowerIt["BORROWER"] += dfbr["CODE"] + " ";
                            }
                        }

                        drLimitBorrowerIt["BORROWER"] += "\n  " + drLimitItem["SPPISTATUS"];
                        drLimitBorrowerIt["OUTSTANDEUR"] = outstand;
                        drLimitBorrowerIt["EXISTINGEUR"] = existing;
                        drLimitBorrowerIt["CHANGEEUR"] = change;
                        drLimitBorrowerIt["NEWEUR"] = limitChange;
                        drLimitBorrowerIt["COLLATERAL"] = drLimitItem["COLLATERAL"];
                        // The unsecured part is NEWEUR minus collateral, each rounded to millions
                        // with two decimals and never below zero. Example: 2,345,678 and 1,000,000
                        // give 2.35 − 1.00 = 1.35, stored as 1,350,000. A collateral larger than
                        // the limit gives 0.
                        drLimitBorrowerIt["UNSECURED"] = Math.Max((Math.Round(limitChange / 1000000, 2) - Math.Round((drLimitItem["COLLATERAL"] != DBNull.Value ? Convert.ToDecimal(drLimitItem["COLLATERAL"]) : 0) / 1000000, 2)), 0) * 1000000;
                        drLimitBorrowerIt["PRICING"] = GetPricing(drLimitItem["PRICING"], drLimitItem["NETMARGIN"]);
                        string maturity = Format.DateToStringShortSafe(drLimitItem["MATURITY"]);
                        drLimitBorrowerIt["MATURITY"] = maturity;
                        if (drLimitItem["LIMITSECTION"].ToString() == "NWU")
                        {
                            drLimitBorrowerIt["LIMITSECTION"] = drLimitItem["LIMITSECTION"].ToString() + drLimitItem["IDNWU"].ToString();
                        }
                        else
                        {
                            drLimitBorrowerIt["LIMITSECTION"] = drLimitItem["LIMITSECTION"];
                        }
                        drLimitBorrowerIt["LIMITTREECODE"] = drLimitItem["LIMITTREECODE"];
                        drLimitBorrowerIt["ISFX"] = drLimitItem["ISFX"];
                        drLimitBorrowerIt["ISFRAME"] = drLimitItem["ISFRAME"];
                        drLimitBorrowerIt["DELETED"] = drLimitItem["DELETED"];
                        dtBorrowers.Rows.Add(drLimitBorrowerIt);

                        // Deleted limits stop at level 2: they get no FX row and no sublimit rows.
                        if (drLimitItem["DELETED"].ToString() == "N")
                        {
                            // The level 3 row holds only the change caused by exchange rates since
                            // the previous approval.
                            if (isFxLimit)
                            {
                                drLimitBorrowerIt = dtBorrowers.NewRow();
                                drLimitBorrowerIt["LEVEL"] = 3;
                                drLimitBorrowerIt["BORROWER"] = "Changes due tio FX fluctuation";

                                decimal change2 = 0;
                                // CZK example: limitNew 100,000,000 at a current EUR rate of 25
                                // and a previous rate of 24 gives 4,000,000 − 4,166,666.67 =
                                // −166,666.67. EUR limits stay at 0. USD limits are converted
                                // through both rates at each date.
                                switch (drLimitItem["LIMITCURRENCY"].ToString())
                                {
                                    case "CZK":
                                        change2 = limitNew / aEurRateCurr - limitNew / rateEurLast;
                                        break;
                                    case "EUR":
                                        break;
                                    case "USD":
                                        change2 = limitNew * aUsdRateCurr / aEurRateCurr - limitNew * rateUsdLast / rateEurLast;
                                        break;
                                }

                                drLimitBorrowerIt["CHANGEEUR"] = change2;
                                if (drLimitItem["LIMITSECTION"].ToString() == "NWU")
                                {
                                    drLimitBorrowerIt["LIMITSECTION"] = drLimitItem["LIMITSECTION"].ToString() + drLimitItem["IDNWU"].ToString();
                                }
                                else
                                {
                                    drLimitBorrowerIt["LIMITSECTION"] = drLimitItem["LIMITSECTION"];
                                }
                                drLimitBorrowerIt["LIMITTREECODE"] = drLimitItem["LIMITTREECODE"];
                                dtBorrowers.Rows.Add(drLimitBorrowerIt);
                            }


                            // Related limits of this master are listed in their own item order as
                            // level 4 rows.
                            DataRow[] drSubLimits = dtLimits.Select("IDLIMITRELATION = " + drLimitItem["IDDOCUMENTITEM"], "ORDERNUM");
                            if (drSubLimits.Length > 0)
                            {
                                // The totals start from the master's amounts and add each related
                                // limit. The level 5 "Net Limit" row reports them, with the total
                                // new amount also shown as unsecured.
                                decimal outstandSum = outstand;
                                decimal existingSum = existing;
                                decimal changeSum = change;
                                decimal newSum = limitChange;
                                foreach (DataRow drSub in drSubLimits)
                                {
                                    outstand = drSub["OUTSTANDEUR"] != DBNull.Value ? Convert.ToDecimal(drSub["OUTSTANDEUR"]) : 0;
                                    existing = drSub["EXISTINGEUR"] != DBNull.Value ? Convert.ToDecimal(drSub["EXISTINGEUR"]) : 0;
                                    change = drSub["CHANGEEUR"] != DBNull.Value ? Convert.ToDecimal(drSub["CHANGEEUR"]) : 0;
                                    limitChange = drSub["LIMITEUR"] != DBNull.Value ? Convert.ToDecimal(drSub["LIMITEUR"]) : 0;
                                    limitNew = drSub["LIMIT"] != DBNull.Value ? Convert.ToDecimal(drSub["LIMIT"]) : 0;

                                    drLimitBorrowerIt = dtBorrowers.NewRow();
                                    drLimitBorrowerIt["LEVEL"] = 4;
                                    drLimitBorrowerIt["BORROWER"] = drSub["LIMITNAME"] + (drSub["LIMITCURRENCY"].ToString() == "EUR" ? "" : ("\n" + drSub["LIMITCURRENCY"] + " " + Format.NumberToString(limitNew / 1000000) + "m")) + "\n" + drSub["EXPORTNOTES"];
                                    drLimitBorrowerIt["OUTSTANDEUR"] = outstand;
                                    drLimitBorrowerIt["EXISTINGEUR"] = existing;
                                    drLimitBorrowerIt["CHANGEEUR"] = change;
                                    drLimitBorrowerIt["NEWEUR"] = limitChange;
                                    outstandSum += outstand;
                                    existingSum += existing;
                                    changeSum += change;
                                    newSum += limitChange;

                                    if (drLimitItem["LIMITSECTION"].ToString() == "NWU")
                                    {
                                        drLimitBorrowerIt["LIMITSECTION"] = drLimitItem["LIMITSECTION"].ToString() + drLimitItem["IDNWU"].ToString();
                                    }
                                    else
                                    {
                                        drLimitBorrowerIt["LIMITSECTION"] = drLimitItem["LIMITSECTION"];
                                    }
                                    drLimitBorrowerIt["DELETED"] = drLimitItem["DELETED"];
                                    dtBorrowers.Rows.Add(drLimitBorrowerIt);
                                }

                                drLimitBorrowerIt = dtBorrowers.NewRow();
                                drLimitBorrowerIt["LEVEL"] = 5;
                                drLimitBorrowerIt["BORROWER"] = "Net Limit";
                                drLimitBorrowerIt["OUTSTANDEUR"] = outstandSum;
                                drLimitBorrowerIt["EXISTINGEUR"] = existingSum;
                                drLimitBorrowerIt["CHANGEEUR"] = changeSum;
                                drLimitBorrowerIt["NEWEUR"] = newSum;
                                drLimitBorrowerIt["COLLATERAL"] = "Net Risk";
                                drLimitBorrowerIt["UNSECURED"] = newSum;
                                if (drLimitItem["LIMITSECTION"].ToString() == "NWU")
                                {
                                    drLimitBorrowerIt["LIMITSECTION"] = drLimitItem["LIMITSECTION"].ToString() + drLimitItem["IDNWU"].ToString();
                                }
                                else
                                {
                                    drLimitBorrowerIt["LIMITSECTION"] = drLimitItem["LIMITSECTION"];
                                }
                                dtBorrowers.Rows.Add(drLimitBorrowerIt);
                            }
                        }
                    }
                }
			}
			return dtBorrowers;
		}

		/// <summary>
		/// Formats pricing with two decimals when it converts to a number and as raw text
		/// otherwise. The net margin is appended on a new line in parentheses the same way.
		/// Example: pricing 1.5 and net margin 0.8 give "1.50\n(net margin 0.80)" in the local
		/// number format.
		/// </summary>
		static private string GetPricing(object pricing, object netMargin)
		{
			string outLine = "";
			if (pricing != DBNull.Value && pricing != null)
			{
				try
				{
					outLine += Format.NumberToString(Convert.ToDecimal(pricing), 2);
				}
				catch (Exception)
				{
					outLine += pricing.ToString();
				}
			}
			if (netMargin != DBNull.Value && netMargin != null)
			{
				outLine += "\n(net margin ";
				try
				{
					outLine += Format.NumberToString(Convert.ToDecimal(netMargin), 2);
				}
				catch (Exception)
				{
					outLine += netMargin.ToString();
				}
				outLine += ")";
			}
			return outLine;
		}

		/// <summary>
		/// All overdraw value rows of the document, with no validity filter. GetOverLimitShifts
		/// uses their ids as ODLV_ keys.
		/// </summary>
		static public DataTable GetOverDrawLimitValues(DBLib aDb, long aIdDocument)
		{
			string sql = "SELECT * FROM ID_OVERDRAWLIMIT WHERE IDDOCUMENT = @IDDOC";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDDOC", aIdDocument);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);
			return dt;
		}

		/// <summary>
		/// Partner id and value of every overdraw value on a limit item, restricted to overdrawings
		/// valid now. Group overdrawings come back with a NULL partner.
		/// </summary>
		static public DataTable GetOverDrawValuesForLimit(DBLib aDb, long aIdDocumentItem)
		{
			string sql = @"SELECT o.idpartner, l.limit FROM id_overdrawlimit l
									JOIN id_overdrawing o ON o.idoverdrawing = l.idoverdrawing AND @NOW BETWEEN o.validfrom AND o.validto
									WHERE l.iddocumentitem = @IDITEM";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDITEM", aIdDocumentItem);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);
			return dt;
		}

		/// <summary>
		/// Same as the limit version, keyed by sublimit.
		/// </summary>
		static public DataTable GetOverDrawValuesForSublimit(DBLib aDb, long aIdCorpSublimit)
		{
			string sql = @"SELECT o.idpartner, l.limit FROM id_overdrawlimit l
									JOIN id_overdrawing o ON o.idoverdrawing = l.idoverdrawing AND @NOW BETWEEN o.validfrom AND o.validto
									WHERE l.idcorpsublimit = @IDSUBLIMIT";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDSUBLIMIT", aIdCorpSublimit);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, pc);
			return dt;
		}

		/// <summary>
		/// Reads the document's currency mismatch percentage. When the lookup yields -1, the
		/// mismatch entry valid now is assigned to the document, the WCV/ARL data of the document
		/// is deleted, and the value is read again.
		/// </summary>
		static public decimal GetCurrencyMismatchValueByEx(DBLib aDb, long aIdDocument)
		{
			decimal val = GetCurrencyMismatchValue(aDb, aIdDocument);
			if (val == -1)
			{
				long idCurrencyMismatch = RB.Isor.Common.Lists.CurrencyMismatch.GetValidIdCurrencyMismatch(aDb, DateTime.Now);
				// Int64.MinValue from GetValidIdCurrencyMismatch means no valid entry; the
				// document is then left unchanged and the second read repeats the first.
				if (idCurrencyMismatch != Int64.MinValue)
				{
					SetValidCurrencyMismatchId(aDb, aIdDocument, idCurrencyMismatch);
					isrCollateralSheetNew.DeleteWcvArl(aDb, aIdDocument);
				}
				val = GetCurrencyMismatchValue(aDb, aIdDocument);
			}

			return val;
		}

		/// <summary>
		/// Returns the currency mismatch id stored on the document's RM_DOCUMENTEX row.
		/// </summary>
		static public long GetCurrencyMismatchId(DBLib aDb, long aIdDocument)
		{
			string sql = @"SELECT IDCURRENCYMISMATCH
								  FROM RM_DOCUMENTEX
								  WHERE IDDOCUMENT = @IDDOCUMENT";

			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDDOCUMENT", aIdDocument);
			return aDb.GetLongResult(sql, pc);
		}

		/// <summary>
		/// Reads the percentage through the document's stored mismatch id; a document without an id
		/// or without an RM_DOCUMENTEX row finds no row.
		/// </summary>
		static private decimal GetCurrencyMismatchValue(DBLib aDb, long aIdDocument)
		{
			string sql = @"SELECT CM.PERCENTCM 
								  FROM RM_DOCUMENTEX DEX
								  JOIN RM_CURRENCYMISMATCH CM ON CM.IDCURRENCYMISMATCH = DEX.IDCURRENCYMISMATCH
								  WHERE DEX.IDDOCUMENT = @IDDOCUMENT";

			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDDOCUMENT", aIdDocument);
			return aDb.GetDecimalResult(sql, pc);
		}

		/// <summary>
		/// Updates the existing RM_DOCUMENTEX row only; a document without such a row is left
		/// unchanged, since the UPDATE then matches nothing.
		/// </summary>
		static public void SetValidCurrencyMismatchId(DBLib aDb, long aIdDocument, long aIdCurrencyMismatch)
		{
			string sql = @"UPDATE RM_DOCUMENTEX SET IDCURRENCYMISMATCH = @IDCM
								  WHERE IDDOCUMENT = @IDDOCUMENT";

			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDCM", aIdCurrencyMismatch);
			pc.AddLong("IDDOCUMENT", aIdDocument);
			aDb.ExecuteNonQuery(sql, pc);
		}
		#endregion Over limit methods
	}
}
