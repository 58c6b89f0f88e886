/*
 * Keeps credit-policy caps per rating as dated versions in ID_CAP, and ARL figures per document in
 * ID_ARL with one row for section RBCZ and one for RZBgroup. The admin methods list and edit caps.
 * Saving closes the current version, inserts a new one and pushes the caps into documents of
 * in-process folders. GetCapForFolder derives a folder's two caps from its rating and industry
 * heat map, and other methods store them in ID_ARL. CountRbczArl computes the automatic RBCZ ARL
 * from the document's limits, less collateral, guarantees and half the uncovered contingencies;
 * IsArlOverflow then compares it with the caps. Dated rows are checked against the current time,
 * passed as @NOW.
 */
namespace cz.belletix.ISRCorporateBase
{
	using System;
	using System.Data;
	using System.Collections.Generic;
	using System.Reflection;
	using System.Configuration;
	using log4net;
	using cz.belletix.db;
	using cz.belletix.isor.Utils;
	using RB.Isor.Common.Lists;

	//=============================================================================================

	public class isrCap
	{
		#region Admin

		/// <summary>
		/// Returns one row per current rating in rating-world group 1 whose code is not 'NONE',
		/// joined to the cap version valid now if there is one. Ratings without a current cap get
		/// IDCAP -1, which Admin_SaveDetail treats as nothing to close. The ORDER BY puts ratings
		/// with id 199 or more first: id 250 gives LEAST 199 and key 1, while id 12 gives key 2;
		/// ties then sort by id. DISTINCT collapses duplicate rows from the group join.
		/// </summary>
		public static DataTable Admin_GetList(DBLib aDb)
		{
			string sql = @"SELECT DISTINCT R.IDRATINGWORLD, R.NAME, NVL(C.IDCAP, -1) IDCAP, C.RBCZ_LOMO, C.RBCZ_INHI, C.RZB_LOMO, C.RZB_INHI 
								FROM RM_RATINGWORLDINGRP G
								JOIN RM_RATINGWORLD R ON R.IDRATINGWORLD = G.IDRATINGWORLD
								LEFT JOIN ID_CAP C ON C.IDRATING = R.IDRATINGWORLD AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO
								WHERE G.IDRATINGWORLDGROUP = 1 AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO
								AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO AND R.CODE <> 'NONE'
								ORDER BY DECODE(LEAST(R.IDRATINGWORLD, 199), 199, 1, 2), R.IDRATINGWORLD";
			DataTable detail = new DataTable();
			ParameterCollection parameters = new ParameterCollection(aDb);
			// @NOW is bound once, so every validity check in the query compares against the same
			// instant.
			parameters.AddDateTime("NOW", DateTime.Now);
			aDb.FillDataTable(detail, sql, parameters);

			return detail;
		}

		//=========================================================================================

		public static DataRow Admin_GetDetail(DBLib aDb, long aIdCap)
		{
			// Reads one cap version by its id together with its rating name. Unlike Admin_GetList
			// there is no validity filter, so a closed version can be read as well.
			string sql = @"SELECT R.IDRATINGWORLD, R.NAME, C.IDCAP, C.RBCZ_LOMO, C.RBCZ_INHI, C.RZB_LOMO, C.RZB_INHI 
								FROM ID_CAP C
								JOIN RM_RATINGWORLD R ON C.IDRATING = R.IDRATINGWORLD
								WHERE C.IDCAP = @ID";
			DataTable detail = new DataTable();
			ParameterCollection parameters = new ParameterCollection(aDb);
			parameters.AddLong("ID", aIdCap);
			aDb.FillDataTable(detail, sql, parameters);

			// Rows[0] throws IndexOutOfRangeException when no cap row has this id, for example the
			// -1 that Admin_GetList gives ratings without a cap.
			return detail.Rows[0];
		}

		//=========================================================================================

		public static void Admin_SaveDetail(DBLib aDb, long aIdCap, long aIdRating, int? aRBCZ_LOMO, int? aRBCZ_INHI, int? aRZB_LOMO, int? aRZB_INHI, string aUser)
		{
			// Caps are versioned rather than edited in place: an existing version (aIdCap > 0) is
			// closed, a new one is inserted, and the new values are pushed into in-process
			// folders. The -1 from Admin_GetList skips the close step.
			string sql;
			ParameterCollection parameters;

			// uzavře starých verzi
			if (aIdCap > 0)
			{
				sql = "UPDATE ID_CAP SET VALIDTO = @BEF, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDCAP = @ID";
				parameters = new ParameterCollection(aDb);
				parameters.AddLong("ID", aIdCap);
				parameters.AddDateTime("NOW", DateTime.Now);
				// VALIDTO is set one second before now, so the closed row and the new row starting
				// at now do not both match a later "@NOW BETWEEN VALIDFROM AND VALIDTO" check.
				// GetCapForFolder reads only the first matching row.
				parameters.AddDateTime("BEF", DateTime.Now.AddSeconds(-1));
				parameters.AddString("U", aUser);
				aDb.ExecuteNonQuery(sql, parameters);
			}

			// nová verze
			sql = "INSERT INTO ID_CAP VALUES (ID_CAP_SEQ.NEXTVAL, @IDR, @CZL, @CZI, @RBL, @RBI, @NOW, TO_DATE('1,1,2999','DD.MM.YYYY'), @U, @NOW, NULL, NULL)";
			// The INSERT lists no columns, so its values follow the table's column order: id from
			// the sequence, rating, the four cap values, valid-from now, a fixed valid-to literal,
			// creator and creation time, then two NULLs.
			parameters = new ParameterCollection(aDb);
			parameters.AddLong("IDR", aIdRating);
			parameters.AddInt("CZL", aRBCZ_LOMO);
			parameters.AddInt("CZI", aRBCZ_INHI);
			parameters.AddInt("RBL", aRZB_LOMO);
			parameters.AddInt("RBI", aRZB_INHI);
			parameters.AddDateTime("NOW", DateTime.Now);
			parameters.AddString("U", aUser);
			aDb.ExecuteNonQuery(sql, parameters);

			// aktualizace v rozestavěných složkách
			ActualizeCapInFolders(aDb, aUser);
		}

		#endregion

		//=========================================================================================

		private static void ActualizeCapInFolders(DBLib aDb, string aUser)
		{
			// Finds each C_OLI/001 document that is not in state 4, in folders of type 101 that
			// are in the INPROCESS state and have an approval procedure that is neither closed nor
			// approved. A folder holding two such documents yields two rows and is processed
			// twice.
			string sql = @"SELECT DISTINCT F.IDFOLDER, AP.IDAPPROVALPROCEDURE, F.CODE, D.IDDOCUMENT
							FROM RM_FOLDER F
							JOIN RM_APPROVALPROCEDURE AP ON AP.IDFOLDER = F.IDFOLDER AND AP.DATECLOSED IS NULL AND AP.DATEAPPROVAL IS NULL
							JOIN RM_DOCINFOLDER DIF ON DIF.IDFOLDER = F.IDFOLDER
							JOIN RM_DOCUMENT D ON D.IDDOCUMENT = DIF.IDDOCUMENT
							JOIN RM_DOCUMENTTYPE DT ON DT.IDDOCUMENTTYPE = D.IDDOCUMENTTYPE
							WHERE F.IDFOLDERTYPE = 101 AND F.IDFOLDERSTATETYPE = (SELECT FST.IDFOLDERSTATETYPE FROM RM_FOLDERSTATETYPE FST WHERE FST.CODE = 'INPROCESS')
							AND D.IDDOCUMENTSTATETYPE <> 4 AND DT.CODE = 'C_OLI/001'";
			DataTable folders = new DataTable();
			// The query has no bind variables, so no parameter collection is passed.
			aDb.FillDataTable(folders, sql, null);

			object czCap, rbCap;
			bool missingRatingList;
			// Each row is handled on its own. When no cap can be derived, that document's caps
			// stay as they were; unlike ActualizaCap, nothing is cleared. A write exception is
			// logged so later folders are still updated.
			foreach (DataRow folder in folders.Rows)
			{
				if (GetCapForFolder(aDb, Convert.ToInt64(folder["IDFOLDER"]), Convert.ToInt64(folder["IDAPPROVALPROCEDURE"]), out czCap, out rbCap, out missingRatingList))
				{
					try
					{
						// Both sections come from the same derived pair: RBCZ gets the RBCZ_
						// column value and RZBgroup gets the RZB_ one.
						UpdateCap(aDb, folder["IDDOCUMENT"], czCap, "RBCZ", aUser);
						UpdateCap(aDb, folder["IDDOCUMENT"], rbCap, "RZBgroup", aUser);
					}
					catch (Exception ex)
					{
						log.Error(ex);
					}
				}
			}
		}

		//=========================================================================================

		private static bool GetCapForFolder(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, out object aCzCap, out object aRbCap, out bool aMissingRatingList)
		{
			// Out values start empty, so every false return leaves both caps null and the flag
			// false. The one exception is a rating with no current ID_CAP row, which sets the
			// flag. Any exception from the lookups is logged and turned into false instead of
			// being rethrown.
			aCzCap = null;
			aRbCap = null;
			aMissingRatingList = false;

			try
			{
				// The approval-attribute document supplies the industry heat map, and the
				// next-review document supplies the ratings.
				long idAttrDoc = isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_APPATR/001");
				long idNrDoc = isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_NRD/001");

				long lmGroupId = isrEssApprovalFolder.GetLMGroupId(aDb, aIdFolder);

				long? idRating;
				// If the next-review document has GCC ratings, the worst of them is used.
				// Otherwise the rating of the first partner in the folder's LM group member table
				// is used. Rows[0] throws when that table is empty, which ends in the catch and a
				// false result.
				if (isrNextReviewDoc.ExistGccRatings(aDb, idNrDoc))
				{
					idRating = isrNextReviewDoc.GetWorstGccRating(aDb, idNrDoc);
				}
				else
				{
					lmGroupId = Convert.ToInt64(isrEssApprovalFolder.GetLMGroupMembers(aDb, aIdFolder, aIdApprovalProcedure).Rows[0]["IDPARTNER"]);
					idRating = isrNextReviewDoc.GetPartnerRating(aDb, idNrDoc, lmGroupId);
				}
				
				// A missing or negative rating id leaves nothing to look up in ID_CAP.
				if (!idRating.HasValue || idRating.Value < 0)
					return false;
				
				isrApprovalAttributeDoc aDoc = new isrApprovalAttributeDoc(aDb, idAttrDoc);
				if (aDoc.IndustryHeatMap == null)
					return false;

				// The heat-map value is turned into its list item name in "CZ", and that name
				// becomes a column suffix below. Only a name that completes one of the selected
				// columns (RBCZ_LOMO/RBCZ_INHI and RZB_LOMO/RZB_INHI) yields a cap. Any other name
				// makes the DataRow indexer throw ArgumentException, which the catch turns into
				// false.
				string industryName = Lib.GetListItemName(aDb, "C_AA_HEATMAP", aDoc.IndustryHeatMap, "CZ");
				if (string.IsNullOrEmpty(industryName))
					return false;
				
				string sql = @"SELECT RBCZ_LOMO, RBCZ_INHI, RZB_LOMO, RZB_INHI 
									FROM ID_CAP WHERE IDRATING = @IDR AND @NOW BETWEEN VALIDFROM AND VALIDTO";

				DataTable data = new DataTable();
				ParameterCollection parameters = new ParameterCollection(aDb);
				parameters.AddLong("IDR", idRating);
				parameters.AddDateTime("NOW", DateTime.Now);
				aDb.FillDataTable(data, sql, parameters);

				// This is the only place that sets aMissingRatingList: the rating exists, but no
				// cap version is valid now.
				if (data.Rows.Count == 0)
				{
					aMissingRatingList = true;
					return false;
				}

				// Stored caps are scaled by 1,000,000, so a stored 5 becomes 5,000,000. A NULL in
				// the chosen column makes Convert.ToDecimal throw InvalidCastException, which also
				// ends as false. The caps come back as objects holding decimals.
				aCzCap = Convert.ToDecimal(data.Rows[0]["RBCZ_" + industryName]) * 1000000;
				aRbCap = Convert.ToDecimal(data.Rows[0]["RZB_" + industryName]) * 1000000;

				return true;
			}
			catch (Exception ex)
			{
				log.Error(ex);
				return false;
			}
		}

		//=========================================================================================

		public static void CountRbczArl(DBLib aDb, long aIdDocument, string aUser, bool aCollateralsNotExists)
		{
			// Computes limitSum - coveredSum - guaranteeSum - contingencies, floors it at zero,
			// stores it as the RBCZ automatic ARL and writes a readable trace. Inside this method
			// the local string log hides the static ILog field of the same name, so the final
			// catch gets a logger from LogManager. With aCollateralsNotExists true, coveredSum and
			// guaranteeSum stay 0.
			string log = "";
			decimal limitSum = 0, coveredSum = 0, guaranteeSum = 0;

			string sql;
			ParameterCollection parameters;
			DataTable limits = new DataTable();

			// Both queries read the document's items whose LIMITSECTION value is 'RBCZ'. They skip
			// items in state 4 and items whose current ARL coefficient is zero or less; a missing
			// coefficient counts as 1. GUACNT counts the item's current collaterals whose type is
			// in the code list that the guarantee steps reuse. The first query fixes ISFRAME at 0
			// and has no sublimit columns. The second joins frame products (category type 1) to
			// their current sublimits, giving one row per sublimit.
			if (aCollateralsNotExists)
				sql = @"SELECT DI.IDDOCUMENTITEM, CP.LIMITNAME, CP.IDLIMITCURRENCY, NVL(X.COEFICIENT, 1) COEFICIENT, RCCG.CODE RCCGCODE, LT.CODE LIMITTREE, P.CODE PRODUCTCODE, 0 AS ISFRAME,
							(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWCZK')) AS LIMIT,
							(SELECT COUNT(1)
								FROM ID_CORPLIMITCOLLATERALREL REL1 
								JOIN ID_CORPLIMITCOLLATERAL C1 ON C1.IDCORPLIMITCOLLATERAL = REL1.IDCORPLIMITCOLLATERAL
								JOIN RM_LIST COLTYPE ON COLTYPE.IDLIST = C1.IDCOLLATERALTYPE
								WHERE REL1.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN REL1.VALIDFROM AND REL1.VALIDTO 
								AND COLTYPE.CODE IN ('C_TC_COL21','C_TC_COL05_N','C_TC_COL05_M_N','C_TC_COL05_E','C_TC_COL20','C_TC_COL12_N','C_TC_COL05_S_N','C_TC_COL10','C_TC_COL01','C_TC_COL03_N')) GUACNT
							FROM RM_DOCUMENTITEM DI 
							JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
							JOIN RM_LIST RCCG ON RCCG.IDLIST = CP.IDPRODUCTRCCG
							JOIN RM_LIST LT ON LT.IDLIST = CP.IDLIMITTREE
							JOIN RM_LIST P ON P.IDLIST = CP.IDPRODUCT
							LEFT JOIN ID_ARLCOEFLIMIT X ON X.IDPRODUCTRCCG = CP.IDPRODUCTRCCG AND X.IDPRODUCTTYPE = CP.IDPRODUCTTYPE AND X.IDLIMITTREE = CP.IDLIMITTREE AND X.IDPRODUCT = CP.IDPRODUCT AND @NOW BETWEEN X.VALIDFROM AND X.VALIDTO
							WHERE DI.IDDOCUMENT = @IDDOC AND NVL(X.COEFICIENT, 1) > 0
							AND (SELECT STRINGVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')) = 'RBCZ'
							AND DI.IDDOCUMENTITEMSTATETYPE <> 4
							ORDER BY DI.ORDERNUM, DI.IDDOCUMENTITEM";
			else
				sql = @"SELECT DI.IDDOCUMENTITEM, CP.LIMITNAME, CP.IDLIMITCURRENCY, NVL(X.COEFICIENT, 1) COEFICIENT, RCCG.CODE RCCGCODE, LT.CODE LIMITTREE, P.CODE PRODUCTCODE, 
							PCL.IDPRODUCTCATEGORYTYPE ISFRAME, S.IDCORPSUBLIMIT, S.NAME, SP.CODE SUBLIMITPRODUCT, S.NEW SUBLIMITVALUE, S.IDCURRENCY SUBLIMITCURRENCY,
							(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWCZK')) AS LIMIT,
							(SELECT COUNT(1)
								FROM ID_CORPLIMITCOLLATERALREL REL1 
								JOIN ID_CORPLIMITCOLLATERAL C1 ON C1.IDCORPLIMITCOLLATERAL = REL1.IDCORPLIMITCOLLATERAL
								JOIN RM_LIST COLTYPE ON COLTYPE.IDLIST = C1.IDCOLLATERALTYPE
								WHERE REL1.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND (REL1.IDCORPSUBLIMIT IS NULL OR REL1.IDCORPSUBLIMIT = S.IDCORPSUBLIMIT) AND @NOW BETWEEN REL1.VALIDFROM AND REL1.VALIDTO 
								AND COLTYPE.CODE IN ('C_TC_COL21','C_TC_COL05_N','C_TC_COL05_M_N','C_TC_COL05_E','C_TC_COL20','C_TC_COL12_N','C_TC_COL05_S_N','C_TC_COL10','C_TC_COL01','C_TC_COL03_N')) GUACNT
							FROM RM_DOCUMENTITEM DI 
							JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
							JOIN RM_LIST RCCG ON RCCG.IDLIST = CP.IDPRODUCTRCCG
							JOIN RM_LIST LT ON LT.IDLIST = CP.IDLIMITTREE
							JOIN RM_LIST P ON P.IDLIST = CP.IDPRODUCT
							LEFT JOIN ID_PRODUCTCATEGORY PCL ON PCL.IDPRODUCT = CP.IDPRODUCT AND @NOW BETWEEN PCL.VALIDFROM AND PCL.VALIDTO AND PCL.IDPRODUCTCATEGORYTYPE = 1
							LEFT JOIN ID_CORPSUBLIMIT S ON S.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN S.VALIDFROM AND S.VALIDTO AND PCL.IDPRODUCTCATEGORY IS NOT NULL
							LEFT JOIN RM_LIST SP ON SP.IDLIST = S.IDSUBLIMITPRODUCT
							LEFT JOIN ID_ARLCOEFLIMIT X ON X.IDPRODUCTRCCG = CP.IDPRODUCTRCCG AND X.IDPRODUCTTYPE = CP.IDPRODUCTTYPE AND X.IDLIMITTREE = CP.IDLIMITTREE AND X.IDPRODUCT = CP.IDPRODUCT AND @NOW BETWEEN X.VALIDFROM AND X.VALIDTO
							WHERE DI.IDDOCUMENT = @IDDOC AND NVL(X.COEFICIENT, 1) > 0
							AND (SELECT STRINGVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')) = 'RBCZ'
							AND DI.IDDOCUMENTITEMSTATETYPE <> 4
							ORDER BY DI.ORDERNUM, DI.IDDOCUMENTITEM, S.ORDERNUM";

			parameters = new ParameterCollection(aDb);
			parameters.AddLong("IDDOC", aIdDocument);
			parameters.AddDateTime("NOW", DateTime.Now);
			aDb.FillDataTable(limits, sql, parameters);

			// Holds one LimitCovered per qualifying limit or sublimit row. The same objects are
			// later reduced by collateral and guarantees and then re-sorted.
			List<LimitCovered> covered = new List<LimitCovered>();

			// Used only for frame rows: it sums the partner amounts recorded without a collateral
			// for one item and sublimit.
			sql = @"SELECT SUM(CLR.VALUE)
								FROM ID_CORPLIMITCOLLPARTNERREL CLR 
								WHERE CLR.IDCORPLIMITCOLLATERAL IS NULL AND CLR.IDDOCUMENTITEM = @IDL
								AND CLR.IDCORPSUBLIMIT = @IDS AND @NOW BETWEEN CLR.VALIDFROM AND CLR.VALIDTO";

			foreach (DataRow di in limits.Rows)
			{
				// A missing NEWCZK value counts as 0 and still passes this check, so only negative
				// limits are skipped and kept out of limitSum.
				if (Util.ConvertToDecimalDef(di["LIMIT"], 0) >= 0)
				{
					LimitCovered lc;
					// The frame branch reads sublimit columns that exist only in the second query.
					// The first query sets ISFRAME to 0, so its rows never reach this branch.
					if (di["ISFRAME"].ToString() == "1")
					{
						parameters = new ParameterCollection(aDb);
						parameters.AddLong("IDL", di["IDDOCUMENTITEM"]);
						parameters.AddLong("IDS", di["IDCORPSUBLIMIT"]);
						parameters.AddDateTime("NOW", DateTime.Now);

						// The frame value is the partner sum converted from CZK to EUR, times the
						// coefficient. For example, a sum worth 200,000 EUR with coefficient 0.5
						// gives 100,000.
						decimal limitVal = CurrencyRate.GetCZKInEUR(aDb, aDb.GetDecimalResult(sql, parameters), DateTime.Now) * Util.ConvertToDecimalDef(di["COEFICIENT"], 1);
						// When the converted sum comes out negative, the sublimit's own amount in
						// its currency is used instead, again weighted by the coefficient; a frame
						// without a sublimit counts 0.
						if (limitVal < 0)
						{
							limitVal = di["SUBLIMITCURRENCY"] == DBNull.Value ? 0 : CurrencyRate.GetAmountInEUR(aDb, Util.ConvertToDecimalDef(di["SUBLIMITVALUE"], 0), Convert.ToInt64(di["SUBLIMITCURRENCY"]), DateTime.Now) * Util.ConvertToDecimalDef(di["COEFICIENT"], 1);
						}

						// Frame rows are named as limit name, a space, then sublimit name, and
						// they keep their sublimit id. Collateral and guarantee matching below
						// therefore works per sublimit.
						lc = new LimitCovered(Convert.ToInt64(di["IDDOCUMENTITEM"].ToString())
								, di["IDCORPSUBLIMIT"] == DBNull.Value ? (long?)null : Convert.ToInt64(di["IDCORPSUBLIMIT"].ToString())
								, di["LIMITNAME"].ToString() + " " + di["NAME"].ToString()
								, di["RCCGCODE"].ToString()
								, di["LIMITTREE"].ToString()
								, di["PRODUCTCODE"].ToString()
								, di["SUBLIMITPRODUCT"].ToString()
								, limitVal, Convert.ToInt32(di["GUACNT"].ToString()));
					}
					else
					{
						// Non-frame rows convert LIMIT from the item's limit currency to EUR and
						// apply the coefficient. They carry no sublimit, so later matching accepts
						// rows for any sublimit of the item.
						decimal limitVal = CurrencyRate.GetAmountInEUR(aDb, Util.ConvertToDecimalDef(di["LIMIT"], 0), Convert.ToInt64(di["IDLIMITCURRENCY"]), DateTime.Now) * Util.ConvertToDecimalDef(di["COEFICIENT"], 1);

						lc = new LimitCovered(Convert.ToInt64(di["IDDOCUMENTITEM"].ToString())
								, null
								, di["LIMITNAME"].ToString()
								, di["RCCGCODE"].ToString()
								, di["LIMITTREE"].ToString()
								, di["PRODUCTCODE"].ToString()
								, null
								, limitVal, Convert.ToInt32(di["GUACNT"].ToString()));
					}

					// limitSum adds up the weighted EUR values before any cover is taken off.
					limitSum += lc.Value;
					covered.Add(lc);
				}
			}

			// Limits that are not contingencies come first, because false sorts before true. Next
			// come limits with fewer attached guarantees, then larger values. This order is the
			// one the trace lists.
			covered.Sort(delegate(LimitCovered x, LimitCovered y)
			{
				int result = x.IsContingencies.CompareTo(y.IsContingencies);
				if (result == 0)
					 result = x.GuarantiesCnt.CompareTo(y.GuarantiesCnt);
				if (result == 0)
					result = y.Value.CompareTo(x.Value);

				return result;
			});

			foreach (LimitCovered dr in covered)
				log += string.Format("idlimit:{0} idSublimit:{1} [{2}] value:{3} product:{4} isContingencies:{5} guaCnt:{6}\n",
					dr.IdDocumentItem, dr.IdSublimit, dr.Name, dr.Value, dr.ProductCode, dr.IsContingencies, dr.GuarantiesCnt);

			log += "suma limitů: " + limitSum.ToString() + "\n\n";

			if (!aCollateralsNotExists)
			{
				// Selects non-guarantee collateral, meaning types outside the code list, for the
				// document's items, excluding products of category type 6. It returns the value
				// each limit partner (relation type 1) contributes, with missing values counting
				// as 0. A row passes either as a non-frame link without a sublimit, or where the
				// partner relation's sublimit equals the link's.
				sql = @"SELECT DISTINCT REL.IDCORPLIMITCOLLATERAL, REL.IDDOCUMENTITEM, REL.IDCORPSUBLIMIT, P.IDPARTNER, NVL(VAL.VALUE, 0) VALUE, C.ITEMORDER, C.VALIDFROM, DI.ORDERNUM, DI.IDDOCUMENTITEM
								FROM RM_DOCUMENTITEM DI
								JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
								LEFT JOIN ID_PRODUCTCATEGORY PC ON PC.IDPRODUCT = CP.IDPRODUCT AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO AND PC.IDPRODUCTCATEGORYTYPE = 1
								JOIN ID_CORPLIMITCOLLATERALREL REL ON REL.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
								JOIN ID_CORPLIMITCOLLATERAL C ON C.IDCORPLIMITCOLLATERAL = REL.IDCORPLIMITCOLLATERAL
								JOIN RM_LIST COLTYPE ON COLTYPE.IDLIST = C.IDCOLLATERALTYPE
								JOIN ID_CORPLIMITPARTNERREL P ON P.IDDOCUMENTITEM = REL.IDDOCUMENTITEM AND P.IDCORPLIMITPARTNERRELTYPE = 1
								LEFT JOIN (SELECT PV.IDCORPLIMITCOLLATERAL, PV.IDDOCUMENTITEM, PV.IDCORPSUBLIMIT, PV.IDPARTNER, PV.VALUE
								  FROM ID_CORPLIMITCOLLPARTNERREL PV WHERE PV.IDCORPLIMITCOLLPARTNERREL IN (
								  SELECT PV2.IDCORPLIMITCOLLPARTNERREL FROM ID_CORPLIMITCOLLPARTNERREL PV2 
								  JOIN ID_CORPLIMITPARTNERREL PREL ON PREL.IDPARTNER = PV2.IDPARTNER AND PREL.IDDOCUMENTITEM = PV2.IDDOCUMENTITEM AND PREL.IDCORPLIMITPARTNERRELTYPE = 1
								  JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENTITEM = PREL.IDDOCUMENTITEM AND DI.IDDOCUMENTITEMSTATETYPE <> 4
								  JOIN ID_CORPLIMITCOLLATERALREL CREL ON CREL.IDCORPLIMITCOLLATERAL = PV2.IDCORPLIMITCOLLATERAL AND CREL.IDDOCUMENTITEM = PV2.IDDOCUMENTITEM
								  JOIN ID_CORPLIMITCOLLATERAL C ON C.IDCORPLIMITCOLLATERAL = CREL.IDCORPLIMITCOLLATERAL 
								  LEFT JOIN ID_CORPSUBLIMIT CSL ON CSL.IDCORPSUBLIMIT = PREL.IDCORPSUBLIMIT
								  WHERE DI.IDDOCUMENT = @IDDOC AND @NOW BETWEEN PV2.VALIDFROM AND PV2.VALIDTO
								  AND (CSL.IDCORPSUBLIMIT IS NULL OR @NOW BETWEEN CSL.VALIDFROM AND CSL.VALIDTO) AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO
								  AND @NOW BETWEEN PREL.VALIDFROM AND PREL.VALIDTO AND (PV2.IDCORPSUBLIMIT IS NULL OR PV2.IDCORPSUBLIMIT = PREL.IDCORPSUBLIMIT)
								  AND @NOW BETWEEN CREL.VALIDFROM AND CREL.VALIDTO AND (PV2.IDCORPSUBLIMIT IS NULL OR PV2.IDCORPSUBLIMIT = CREL.IDCORPSUBLIMIT))
									) VAL ON VAL.IDCORPLIMITCOLLATERAL = REL.IDCORPLIMITCOLLATERAL AND VAL.IDDOCUMENTITEM = REL.IDDOCUMENTITEM AND P.IDPARTNER = VAL.IDPARTNER AND (REL.IDCORPSUBLIMIT IS NULL OR VAL.IDCORPSUBLIMIT = REL.IDCORPSUBLIMIT)
								WHERE DI.IDDOCUMENT = @IDDOC AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO AND @NOW BETWEEN P.VALIDFROM AND P.VALIDTO
								AND COLTYPE.CODE NOT IN ('C_TC_COL21','C_TC_COL05_N','C_TC_COL05_M_N','C_TC_COL05_E','C_TC_COL20','C_TC_COL12_N','C_TC_COL05_S_N','C_TC_COL10','C_TC_COL01','C_TC_COL03_N')
								AND CP.IDPRODUCT NOT IN (SELECT IDPRODUCT FROM ID_PRODUCTCATEGORY WHERE IDPRODUCTCATEGORYTYPE = 6 AND @NOW BETWEEN VALIDFROM AND VALIDTO)
								AND ((PC.IDPRODUCTCATEGORY IS NULL AND REL.IDCORPSUBLIMIT IS NULL) OR P.IDCORPSUBLIMIT = REL.IDCORPSUBLIMIT)
								ORDER BY C.ITEMORDER, C.VALIDFROM, DI.ORDERNUM, DI.IDDOCUMENTITEM";

				parameters = new ParameterCollection(aDb);
				parameters.AddLong("IDDOC", aIdDocument);
				parameters.AddDateTime("NOW", DateTime.Now);
				limits = new DataTable();
				aDb.FillDataTable(limits, sql, parameters);

				decimal coveredVal;
				foreach (DataRow coll in limits.Rows)
				{
					// Collateral values are taken as CZK and converted to EUR at the current rate.
					coveredVal = CurrencyRate.GetAmountInEUR(aDb, Util.ConvertToDecimalDef(coll["VALUE"], 0), "CZK", DateTime.Now);

					// A limit without a sublimit accepts any row of its item. The ||
					// short-circuits, so the row's IDCORPSUBLIMIT is converted only when the limit
					// has a sublimit. Rows that match no limit, such as items whose LIMIT was
					// negative, add nothing to coveredSum.
					LimitCovered lc = covered.Find(l => l.IdDocumentItem == Convert.ToInt64(coll["IDDOCUMENTITEM"].ToString()) && (!l.IdSublimit.HasValue || l.IdSublimit.Value == Convert.ToInt64(coll["IDCORPSUBLIMIT"].ToString())));
					if (lc != null)
					{
						coveredSum += coveredVal;
						// UncoveredValue can drop below zero here. The guarantee step then gives
						// such a limit nothing: with -10 uncovered and a 50 guarantee, the minimum
						// is -10, which is not positive, so the limit is skipped.
						lc.UncoveredValue -= coveredVal;

						log += string.Format("coll:{0} limit:{1} {2} value:{3} \n", coll["IDCORPLIMITCOLLATERAL"].ToString(), lc.IdDocumentItem, lc.IdSublimit, coveredVal);
					}
				}

				log += "suma zajištění: " + coveredSum.ToString() + "\n\n";

				// The re-sort means guarantees go first to non-contingency limits with fewer
				// guarantees, and among those to the largest uncovered remainder.
				covered.Sort(delegate(LimitCovered x, LimitCovered y)
				{
					int result = x.IsContingencies.CompareTo(y.IsContingencies);
					if (result == 0)
						result = x.GuarantiesCnt.CompareTo(y.GuarantiesCnt);
					if (result == 0)
						result = y.UncoveredValue.CompareTo(x.UncoveredValue);

					return result;
				});

				// Selects the document's guarantee-type collateral valid now, ordered by how many
				// current limit links each has (fewest first), then by value descending, then by
				// valid-from.
				sql = @"SELECT DISTINCT C.IDCORPLIMITCOLLATERAL, C.NAME, NVL(C.VALUE, 0) VALUE, C.ITEMORDER, C.VALIDFROM,
								  (SELECT COUNT(1)
									FROM ID_CORPLIMITCOLLATERALREL REL1 
									WHERE REL1.IDCORPLIMITCOLLATERAL = C.IDCORPLIMITCOLLATERAL AND sysdate BETWEEN REL1.VALIDFROM AND REL1.VALIDTO) LIMCNT
								FROM ID_CORPLIMITCOLLATERAL C 
								JOIN RM_LIST COLTYPE ON COLTYPE.IDLIST = C.IDCOLLATERALTYPE
								WHERE C.IDDOCUMENT = @IDDOC AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO 
								AND COLTYPE.CODE IN ('C_TC_COL21','C_TC_COL05_N','C_TC_COL05_M_N','C_TC_COL05_E','C_TC_COL20','C_TC_COL12_N','C_TC_COL05_S_N','C_TC_COL10','C_TC_COL01','C_TC_COL03_N')
								ORDER BY LIMCNT, VALUE DESC, VALIDFROM";
				parameters = new ParameterCollection(aDb);
				parameters.AddLong("IDDOC", aIdDocument);
				parameters.AddDateTime("NOW", DateTime.Now);
				limits = new DataTable();
				aDb.FillDataTable(limits, sql, parameters);
				// The list keeps the query order, which is also the order in which the guarantees
				// are spent below.
				List<Guarantie> collaterals = new List<Guarantie>();
				foreach (DataRow coll in limits.Rows)
				{
					// Guarantee values are likewise treated as CZK and converted to EUR.
					decimal collVal = CurrencyRate.GetAmountInEUR(aDb, Util.ConvertToDecimalDef(coll["VALUE"], 0), "CZK", DateTime.Now);
					Guarantie g = new Guarantie(Convert.ToInt64(coll["IDCORPLIMITCOLLATERAL"].ToString()), collVal, Convert.ToInt32(coll["LIMCNT"].ToString()));
					log += string.Format("guarantie {0} {1} value:{2} limCnt:{3}\n", g.IdCollateral, coll["NAME"].ToString(), collVal, g.LimitsCnt);
					collaterals.Add(g);
				}

				// zajištění s více limity přijdou nakonec
				sql = @"SELECT DISTINCT REL.IDCORPLIMITCOLLATERAL, REL.IDDOCUMENTITEM, REL.IDCORPSUBLIMIT, DI.ORDERNUM
								FROM RM_DOCUMENTITEM DI
								JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
								LEFT JOIN ID_PRODUCTCATEGORY PC ON PC.IDPRODUCT = CP.IDPRODUCT AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO AND PC.IDPRODUCTCATEGORYTYPE = 1
								JOIN ID_CORPLIMITCOLLATERALREL REL ON REL.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
								JOIN ID_CORPLIMITCOLLATERAL C ON C.IDCORPLIMITCOLLATERAL = REL.IDCORPLIMITCOLLATERAL
								JOIN RM_LIST COLTYPE ON COLTYPE.IDLIST = C.IDCOLLATERALTYPE
								WHERE DI.IDDOCUMENT = @IDDOC AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO 
								AND COLTYPE.CODE IN ('C_TC_COL21','C_TC_COL05_N','C_TC_COL05_M_N','C_TC_COL05_E','C_TC_COL20','C_TC_COL12_N','C_TC_COL05_S_N','C_TC_COL10','C_TC_COL01','C_TC_COL03_N')
								AND CP.IDPRODUCT NOT IN (SELECT IDPRODUCT FROM ID_PRODUCTCATEGORY WHERE IDPRODUCTCATEGORYTYPE = 6 AND @NOW BETWEEN VALIDFROM AND VALIDTO)
								ORDER BY DI.ORDERNUM";
				// Loads the links from guarantee-type collateral to the document's items,
				// excluding products of category type 6. They are held in a DataTable so the loop
				// below can test each guarantee-limit pair with Select instead of running a query
				// per pair.
				parameters = new ParameterCollection(aDb);
				parameters.AddLong("IDDOC", aIdDocument);
				parameters.AddDateTime("NOW", DateTime.Now);
				limits = new DataTable();
				aDb.FillDataTable(limits, sql, parameters);

				decimal v;
				// Allocation is greedy: each guarantee, in order, pours its remaining ValueEx into
				// linked limits in their sorted order. For example, a 50 guarantee linked to
				// limits with 30 and 40 uncovered gives 30 to the first and 20 to the second. That
				// leaves the limits at 0 and 20 and adds 50 to guaranteeSum; a later guarantee
				// then finds the first limit already full.
				foreach (Guarantie g in collaterals)
				{
					foreach (LimitCovered dbi in covered)
					{
						// The filter is built from numeric ids. For a limit without a sublimit,
						// the sublimit condition is left out, so any link of that item qualifies.
						DataRow[] rows = limits.Select("IDCORPLIMITCOLLATERAL = " + g.IdCollateral.ToString() + " AND IDDOCUMENTITEM = " + dbi.IdDocumentItem + (dbi.IdSublimit.HasValue ? " AND IDCORPSUBLIMIT = " + dbi.IdSublimit.Value.ToString() : ""));

						if (rows.Length > 0)
						{
							v = Math.Min(dbi.UncoveredValue, g.ValueEx);
							if (v > 0)
							{
								dbi.UncoveredValue -= v;
								g.ValueEx -= v;
								guaranteeSum += v;
								log += string.Format("vgl idlimit: {0} {1} idcollateral: {2} value:{3}\n", dbi.IdDocumentItem, dbi.IdSublimit, g.IdCollateral, v);
							}
						}
					}
				}

				log += "suma záruky: " + guaranteeSum.ToString() + "\n\n";
			}

			// Contingency limits with a positive remainder count at half: 30 uncovered becomes 15
			// and adds 15 to contingencies. The halved value is written back to UncoveredValue,
			// which after this point only feeds the trace.
			decimal contingencies = 0;
			foreach (LimitCovered dbi in covered.FindAll(l => l.IsContingencies))
			{
				if (dbi.UncoveredValue > 0)
				{
					dbi.UncoveredValue = dbi.UncoveredValue / 2;
					log += string.Format("{0} {1} value:{2}\n", dbi.IdDocumentItem, dbi.Name, dbi.UncoveredValue);
					contingencies += dbi.UncoveredValue;
				}
			}

			log += "suma contingencies: " + contingencies.ToString() + "\n\n";

			// Example: limits 100, collateral 20, guarantees 30 and contingencies 10 give 40. A
			// negative result is stored as 0 by Math.Max below, while the trace keeps the raw
			// figure.
			decimal arl = limitSum - coveredSum - guaranteeSum - contingencies;
			log += string.Format("ARL: {0} - {1} - {2} - {3} = {4}", limitSum, coveredSum, guaranteeSum, contingencies, arl);

			sql = "UPDATE ID_ARL SET NEWARL_AUT = @ARL, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDDOCUMENT = @ID AND SECTION = 'RBCZ'";
			parameters = new ParameterCollection(aDb);
			parameters.AddLong("ID", aIdDocument);
			parameters.AddDecimal("ARL", Math.Max(arl, 0));
			parameters.AddString("U", aUser);
			parameters.AddDateTime("NOW", DateTime.Now);
			aDb.ExecuteNonQuery(sql, parameters);

			// CommitTransaction is called right after the ARL update and before the trace is
			// written. A failure while writing the trace therefore lands in the catch below and
			// leaves the stored ARL in place.
			aDb.CommitTransaction();

			try
			{
				// The trace is written in pieces of DbSegmentLength characters: the first piece
				// replaces ARL_LOG and later pieces append to it with ||. The loop stops after a
				// piece shorter than that length. With 4000, a 9000-character trace takes pieces
				// of 4000, 4000 and 1000, while an 8000-character trace ends with an empty third
				// piece.
				int seglen = Convert.ToInt32(ConfigurationManager.AppSettings["DbSegmentLength"]);
				string seg = string.Empty;
				int segCount = 0;
				do
				{
					seg = log.Length - (segCount * seglen) > seglen ? log.Substring(segCount * seglen, seglen) : log.Substring(segCount * seglen);
					sql = segCount == 0 ? "UPDATE ID_ARL SET ARL_LOG = @LOG WHERE IDDOCUMENT = @ID AND SECTION = 'RBCZ'" : "UPDATE ID_ARL SET ARL_LOG = ARL_LOG || @LOG WHERE IDDOCUMENT = @ID AND SECTION = 'RBCZ'";
					parameters = new ParameterCollection(aDb);
					parameters.AddString("LOG", seg);
					parameters.AddLong("ID", aIdDocument);
					aDb.ExecuteNonQuery(sql, parameters);
					++segCount;
				} while (seg.Length == seglen);
			}
			catch (Exception ex)
			{
				// When writing fails, the whole trace text goes to the application log, so the
				// calculation can still be read there.
				log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error(ex);
				log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Info(log);
			}
		}

		//=========================================================================================

		public static bool IsCreditPolicyEmpty(DBLib aDb, long aIdDocument, long aIdFolder, long aIdApprovalProcedure, string aUser)
		{
			bool missingRatingList;
			// GetARLLimits with the in-process flag may create the ARL rows and fill caps first.
			// Rows[0] is RBCZ because the rows are ordered by SECTION, and 'RBCZ' sorts before
			// 'RZBgroup' since B comes before Z.
			DataRow row = GetARLLimits(aDb, aIdDocument, aIdFolder, aIdApprovalProcedure, true, aUser, out missingRatingList).Rows[0];
			// Returns true only when the RBCZ credit policy is empty and the cause is not a
			// missing ID_CAP row for the folder's rating.
			return !missingRatingList && row["CREDITPOLICY"] == DBNull.Value;
		}

		//=========================================================================================

		public static bool IsArlOverflow(DBLib aDb, long aIdDocument, long aIdFolder, long aIdApprovalProcedure, string aUser)
		{
			bool missingRatingList;
			DataTable arl = GetARLLimits(aDb, aIdDocument, aIdFolder, aIdApprovalProcedure, true, aUser, out missingRatingList);

			DataRow rbcz = arl.Rows[0];
			DataRow rbeu = arl.Rows[1];

			// With no automatic RBCZ ARL yet, the ARL is computed from limits alone, with
			// collaterals ignored, and the check restarts. The second pass reads the value
			// CountRbczArl stored.
			if (rbcz["NEWARL_AUT"] == DBNull.Value)
			{
				CountRbczArl(aDb, aIdDocument, aUser, true);
				return IsArlOverflow(aDb, aIdDocument, aIdFolder, aIdApprovalProcedure, aUser);
			}

			// A missing cap list for the rating is not treated as an overflow.
			if (missingRatingList) return false;

			// RBCZ compares the manual ARL, or the automatic one when no manual value is set, with
			// its cap. RZBgroup uses only the manual ARL, taken as 0 when empty. Missing caps
			// count as 0, so any positive ARL then overflows. Example: a cap of 5,000,000 with an
			// automatic ARL of 6,000,000 and no manual value gives true.
			decimal rbAutoCz = Util.ConvertToDecimalDef(rbcz["NEWARL_MAN"], Util.ConvertToDecimalDef(rbcz["NEWARL_AUT"], 0));
			decimal capCz = Util.ConvertToDecimalDef(rbcz["CREDITPOLICY"], 0);

			decimal currArlEu = Util.ConvertToDecimalDef(rbeu["NEWARL_MAN"], 0);
			decimal capEu = Util.ConvertToDecimalDef(rbeu["CREDITPOLICY"], 0);

			return capCz < rbAutoCz || capEu < currArlEu;
		}

		//=========================================================================================

		public static DataTable GetARLLimits(DBLib aDb, long aIdDocument, long aIdFolder, long aIdApprovalProcedure, bool aIsFolderInprocess, string aUser, out bool aMissingRatingList)
		{
			string sql;
			ParameterCollection parameters;
			
			aMissingRatingList = false;

			// Values are truncated to two decimals, so 1234.5678 reads as 1234.56. NEWARL is the
			// manual value when present and the automatic one otherwise. ORDER BY SECTION puts
			// RBCZ before RZBgroup, and the Rows[0] and Rows[1] accesses rely on that.
			sql = @"SELECT IDARL, IDDOCUMENT, SECTION, TRUNC(CREDITPOLICY, 2) CREDITPOLICY, TRUNC(STRATEGYPAPER, 2) STRATEGYPAPER, TRUNC(EXISTINGARL, 2) EXISTINGARL, 
									TRUNC(NEWARL_AUT, 2) NEWARL_AUT, TRUNC(NEWARL_MAN, 2) NEWARL_MAN, TRUNC(NVL(NEWARL_MAN, NEWARL_AUT), 2) NEWARL
									FROM ID_ARL A WHERE A.IDDOCUMENT = @ID ORDER BY SECTION";
			DataTable result = new DataTable();
			parameters = new ParameterCollection(aDb);
			parameters.AddLong("ID", aIdDocument);
			aDb.FillDataTable(result, sql, parameters);

			// Only the in-process path creates rows and fills caps. With false, the stored rows
			// are returned as read.
			if (aIsFolderInprocess)
			{
				bool isNewArl = false;
				bool rl = false;

				// needed when generating ARL for old contributions
				if (result.Rows.Count == 0)
				{
					// The two in-memory rows follow the same RBCZ, RZBgroup order as the query.
					// They have no IDARL until they are inserted.
					DataRow newRow;
					newRow = result.NewRow();
					newRow["IDDOCUMENT"] = aIdDocument;
					newRow["SECTION"] = "RBCZ";
					result.Rows.Add(newRow);
					newRow = result.NewRow();
					newRow["IDDOCUMENT"] = aIdDocument;
					newRow["SECTION"] = "RZBgroup";
					result.Rows.Add(newRow);

					isNewArl = true;
				}

				// When rows exist, the code reads both Rows[0] and Rows[1], so both section rows
				// must be present. Caps are computed only if either section lacks a credit policy,
				// and then both sections are overwritten.
				if (string.IsNullOrEmpty(result.Rows[0]["CREDITPOLICY"].ToString()) || string.IsNullOrEmpty(result.Rows[1]["CREDITPOLICY"].ToString()))
				{
					object czCap, rbCap;

					// aMissingRatingList is passed through, so callers learn whether the rating
					// had no current cap row.
					if (GetCapForFolder(aDb, aIdFolder, aIdApprovalProcedure, out czCap, out rbCap, out aMissingRatingList))
					{
						result.Rows[0]["CREDITPOLICY"] = czCap;
						result.Rows[1]["CREDITPOLICY"] = rbCap;

						rl = true;
					}
				}

				if (isNewArl)
				{
					// needed when generating ARL for old contributions
					sql = @"INSERT INTO ID_ARL (IDARL, IDDOCUMENT, SECTION, CREDITPOLICY, STRATEGYPAPER, EXISTINGARL, NEWARL_AUT, NEWARL_MAN, CREATEDBY, CREATEDAT) 
									VALUES (ID_ARL_SEQ.NEXTVAL, @IDDOC, @SECT, @CAP, @STR, @EXIS, @NEWA, @NEWM, @U, @NOW)";

					// Both rows are inserted with whatever caps were found. Their other value
					// columns are still empty because the rows are new.
					parameters = new ParameterCollection(aDb);
					parameters.AddLong("IDDOC", aIdDocument);
					parameters.AddString("SECT", result.Rows[0]["SECTION"]);
					parameters.AddDecimal("CAP", result.Rows[0]["CREDITPOLICY"]);
					parameters.AddDecimal("STR", result.Rows[0]["STRATEGYPAPER"]);
					parameters.AddDecimal("EXIS", result.Rows[0]["EXISTINGARL"]);
					parameters.AddDecimal("NEWA", result.Rows[0]["NEWARL_AUT"]);
					parameters.AddDecimal("NEWM", result.Rows[0]["NEWARL_MAN"]);
					parameters.AddString("U", aUser);
					parameters.AddDateTime("NOW", DateTime.Now);
					aDb.ExecuteNonQuery(sql, parameters);

					parameters = new ParameterCollection(aDb);
					parameters.AddLong("IDDOC", aIdDocument);
					parameters.AddString("SECT", result.Rows[1]["SECTION"]);
					parameters.AddDecimal("CAP", result.Rows[1]["CREDITPOLICY"]);
					parameters.AddDecimal("STR", result.Rows[1]["STRATEGYPAPER"]);
					parameters.AddDecimal("EXIS", result.Rows[1]["EXISTINGARL"]);
					parameters.AddDecimal("NEWA", result.Rows[1]["NEWARL_AUT"]);
					parameters.AddDecimal("NEWM", result.Rows[1]["NEWARL_MAN"]);
					parameters.AddString("U", aUser);
					parameters.AddDateTime("NOW", DateTime.Now);
					aDb.ExecuteNonQuery(sql, parameters);

					bool rereadMissingRatingList;
					// The reread passes false, so it returns the stored rows with their
					// sequence-generated IDARL and truncated values without recomputing caps. Its
					// missing-list flag is dropped, so the caller keeps the one from the cap
					// lookup above.
					return GetARLLimits(aDb, aIdDocument, aIdFolder, aIdApprovalProcedure, false, aUser, out rereadMissingRatingList);
				}
				else if (rl)
				{
					// Existing rows that received new caps are saved in full, passing their
					// current values for the other columns.
					SaveARLLimits(aDb, result.Rows[0]["IDARL"], result.Rows[0]["CREDITPOLICY"], result.Rows[0]["STRATEGYPAPER"], result.Rows[0]["EXISTINGARL"], result.Rows[0]["NEWARL_AUT"], result.Rows[0]["NEWARL_MAN"], aUser);
					SaveARLLimits(aDb, result.Rows[1]["IDARL"], result.Rows[1]["CREDITPOLICY"], result.Rows[1]["STRATEGYPAPER"], result.Rows[1]["EXISTINGARL"], result.Rows[1]["NEWARL_AUT"], result.Rows[1]["NEWARL_MAN"], aUser);
				}
			}

			return result;
		}

		//=========================================================================================

		public static void SaveARLLimits(DBLib aDb, object aIdARL, object aCreditPolicy, object aStrategyPaper, object aExistingARL, object aNewARLaut, object aNewARLman, string aUser)
		{
			// Overwrites all five value columns of one ARL row, found by id. Callers therefore
			// pass the current values for any columns they do not mean to change, as GetARLLimits
			// does.
			string sql = @"UPDATE ID_ARL SET CREDITPOLICY = @CAP, STRATEGYPAPER = @STR, EXISTINGARL = @EXIS, NEWARL_AUT = @NEWA, NEWARL_MAN = @NEWM,
									LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDARL = @ID";

			ParameterCollection parameters = new ParameterCollection(aDb);
			parameters.AddLong("ID", aIdARL);
			parameters.AddDecimal("CAP", aCreditPolicy);
			parameters.AddDecimal("STR", aStrategyPaper);
			parameters.AddDecimal("EXIS", aExistingARL);
			parameters.AddDecimal("NEWA", aNewARLaut);
			parameters.AddDecimal("NEWM", aNewARLman);
			parameters.AddString("U", aUser);
			parameters.AddDateTime("NOW", DateTime.Now);
			aDb.ExecuteNonQuery(sql, parameters);
		}

		//=========================================================================================

		public static void UpdateCap(DBLib aDb, object aIdDocument, object aCreditPolicy, string aSection, string aUser)
		{
			// Sets the credit-policy cap of one section of a document's ARL rows; the callers here
			// pass "RBCZ" or "RZBgroup". Nothing is created when no matching row exists.
			string sql = @"UPDATE ID_ARL SET CREDITPOLICY = @CAP, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
									WHERE IDDOCUMENT = @ID AND SECTION = @SECT";

			ParameterCollection parameters = null;

			parameters = new ParameterCollection(aDb);
			parameters.AddLong("ID", aIdDocument);
			parameters.AddDecimal("CAP", aCreditPolicy);
			parameters.AddString("SECT", aSection);
			parameters.AddString("U", aUser);
			parameters.AddDateTime("NOW", DateTime.Now);
			aDb.ExecuteNonQuery(sql, parameters);
		}

		//=========================================================================================

		public static void DeleteCap(DBLib aDb, object aIdDocument, string aSection, string aUser)
		{
			// Clears a section's cap. ActualizaCap uses it when no cap can be derived, so an
			// earlier value does not stay behind.
			string sql = @"UPDATE ID_ARL SET CREDITPOLICY = NULL, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
									WHERE IDDOCUMENT = @ID AND SECTION = @SECT";

			ParameterCollection parameters = null;

			parameters = new ParameterCollection(aDb);
			parameters.AddLong("ID", aIdDocument);
			parameters.AddString("SECT", aSection);
			parameters.AddString("U", aUser);
			parameters.AddDateTime("NOW", DateTime.Now);
			aDb.ExecuteNonQuery(sql, parameters);
		}

		//=========================================================================================

		public static void UpdateArl(DBLib aDb, object aIdDocument, object aNewARLaut, string aUser)
		{
			// Writes only the automatic RBCZ ARL, the same column CountRbczArl fills, and leaves
			// the manual value untouched.
			string sql = @"UPDATE ID_ARL SET NEWARL_AUT = @NEWA, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
									WHERE IDDOCUMENT = @ID AND SECTION = 'RBCZ'";

			ParameterCollection parameters = null;

			parameters = new ParameterCollection(aDb);
			parameters.AddLong("ID", aIdDocument);
			parameters.AddDecimal("NEWA", aNewARLaut);
			parameters.AddString("U", aUser);
			parameters.AddDateTime("NOW", DateTime.Now);
			aDb.ExecuteNonQuery(sql, parameters);
		}

		//=========================================================================================

		public static void ActualizaCap(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, string aUser)
		{
			// Recomputes the caps of one folder's C_OLI/001 document. Both sections are updated
			// when a cap is found and both are cleared otherwise. Exceptions are logged and not
			// rethrown.
			try
			{
				object czCap, rbCap;
				bool missingRatingList;
				long idDoc = isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_OLI/001");

				if (GetCapForFolder(aDb, aIdFolder, aIdApprovalProcedure, out czCap, out rbCap, out missingRatingList))
				{
					UpdateCap(aDb, idDoc, czCap, "RBCZ", aUser);
					UpdateCap(aDb, idDoc, rbCap, "RZBgroup", aUser);
				}
				else
				{
					DeleteCap(aDb, idDoc, "RBCZ", aUser);
					DeleteCap(aDb, idDoc, "RZBgroup", aUser);
				}
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
		}

		//=========================================================================================

		#region consts

		private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
				
		#endregion
	}
}
