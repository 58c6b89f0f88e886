/*
 * Reads and writes the data behind a corporate collateral sheet: limits, sublimits and their
 * partners, collaterals, the values partners carry per collateral, and the WCV and unsecured
 * totals. Read methods run parameterized SQL that tests each row's VALIDFROM–VALIDTO window
 * against the call time passed as NOW, and several add thousand-rounded *_T columns. The two save
 * methods each run in one transaction on db and roll back and return false on any error.
 * SaveCollSheetValues closes changed rows by setting VALIDTO one second before a new row starts
 * and ends by clearing the stored WCV and ARL figures. WriteInfoToKZFromESS combines
 * GetDocumentCollaterals, GetLimitProductList, GetLimitCollateralRelations and GetCollSheetValues
 * to build add and delete lists for LimitDluznikBll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Reflection;

using cz.belletix.isor.Frame;
using cz.belletix.isor.Utils;

using cz.belletix.db;
using Oracle.DataAccess.Client;

using RB.Isor.KartaZajisteni.Data;
using RB.Isor.KartaZajisteni.Bll;
using RB.Isor.Common.Lists;
using RB.Isor.KartaZajisteni.Data.Common;
using RM;
using log4net;

namespace cz.belletix.ISRCorporateBase
{
	/// <summary>
	/// Has only static methods. Each call takes its database handle as an argument, and the only
	/// state the class holds is the logger.
	/// </summary>
	public class isrCollateralSheetNew
	{
		/// <summary>
		/// Logger named after this class. The save methods and the task methods use it to report
		/// the errors they catch instead of rethrowing them.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Lists one row per limit, sublimit and partner for limits in the RBCZ section. It
		/// leaves out deleted items (state 4), category-6 products and limits that have a relation.
		/// When a rate date is given, it converts amounts to CZK, splits the limit value across
		/// partner rows and adds thousand-rounded *_T columns whose parts add back up to the
		/// rounded totals.
		/// </summary>
		public static DataTable GetLimitProductList(DBLib db, long idDocument, DateTime? dateForRate)
		{
			// The sublimit join only opens for products in category type 1, so other products
			// yield one row per limit partner whose relation has no sublimit. PARTNERVALUE_CLIENT
			// comes from the collateral-partner rows with no collateral, which hold a partner's
			// own value at limit or sublimit level. LIMITVALUE_CURR defaults to 0 when the NEWCZK
			// property is missing. The *_CZK columns are zero placeholders that the rate branch
			// fills. The ORDER BY matters later, because the last row of each limit or sublimit in
			// this order absorbs the rounding remainder.
			string vQuery =	@"SELECT DI.IDDOCUMENTITEM, CP.LIMITNAME, S.IDCORPSUBLIMIT, S.IDSUBLIMITPRODUCT, S.NAME SUBLIMITNAME, CP.IDPRODUCT, CP.IDPRODUCTTYPE, P.NAME PRODUCTNAME,
				R.IDPARTNER, RM_Partner_pkg.GetDisplayName(R.IDPARTNER, 'Y') PARTNERNAME,
								NVL((SELECT NUMERICVALUE FROM ID_VALUE_VALID WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWCZK')),0) AS LIMITVALUE_CURR, 
				CP.IDLIMITCURRENCY, 0 LIMITVALUE_CZK, DECODE(S.IDCORPSUBLIMIT, NULL, NULL, NVL(S.NEW, 0)) SUBLIMITVALUE_CURR, S.Idcurrency IDSUBLIMITCURRENCY, 0 SUBLIMITVALUE_CZK, 
						0 PARTNERVALUE_CZK, CLR.VALUE PARTNERVALUE_CLIENT, DI.ORDERNUM ORDERNUM1, S.ORDERNUM ORDERNUM2, DECODE(CP.LOCALAPPROVED, NULL, 'N', 'Y') LOCALAPPROVED,
				CP.LIMIT_UID, S.SUBLIMIT_UID, S.NEW, CP.MATURITY, CP.LIMITNAME || NVL2(S.NAME, ' - ' || S.NAME, NULL) AS PRODUCT
				FROM RM_DOCUMENTITEM DI 
				JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
				LEFT JOIN ID_PRODUCTCATEGORY PCL ON PCL.IDPRODUCT = CP.IDPRODUCT AND @NOW BETWEEN PCL.VALIDFROM AND PCL.VALIDTO AND PCL.IDPRODUCTCATEGORYTYPE = 1
				LEFT JOIN ID_PRODUCTCATEGORY PCG ON PCG.IDPRODUCT = CP.IDPRODUCT AND @NOW BETWEEN PCG.VALIDFROM AND PCG.VALIDTO AND PCG.IDPRODUCTCATEGORYTYPE = 6
				JOIN RM_LIST P ON P.IDLIST = CP.IDPRODUCT
				LEFT JOIN ID_CORPSUBLIMIT S ON S.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN S.VALIDFROM AND S.VALIDTO AND PCL.IDPRODUCTCATEGORY IS NOT NULL
				LEFT JOIN ID_CORPLIMITPARTNERREL R ON (R.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND R.IDCORPLIMITPARTNERRELTYPE = 1 AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO AND ((PCL.IDPRODUCTCATEGORY IS NULL AND R.IDCORPSUBLIMIT IS NULL) OR S.IDCORPSUBLIMIT = R.IDCORPSUBLIMIT))
				LEFT JOIN ID_CORPLIMITCOLLPARTNERREL CLR ON (CLR.IDCORPLIMITCOLLATERAL IS NULL AND CLR.IDPARTNER = R.IDPARTNER AND CLR.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
									AND @NOW BETWEEN CLR.VALIDFROM AND CLR.VALIDTO
									AND ((PCL.IDPRODUCTCATEGORY IS NULL AND CLR.IDCORPSUBLIMIT IS NULL) OR S.IDCORPSUBLIMIT = CLR.IDCORPSUBLIMIT))
				WHERE DI.IDDOCUMENT = @ID AND DI.IDDOCUMENTITEMSTATETYPE <> 4
				AND PCG.IDPRODUCTCATEGORYTYPE IS NULL AND CP.IDLIMITRELATION IS NULL
				AND (SELECT STRINGVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')) = 'RBCZ'
				ORDER BY DI.ORDERNUM, DI.IDDOCUMENTITEM, S.ORDERNUM, PARTNERNAME";

			// NOW is taken once here, so every validity window in the query is tested against the
			// same moment.
			ParameterCollection pc = new ParameterCollection(db);
			pc.AddLong("ID", idDocument);
			pc.AddDateTime("NOW", System.DateTime.Now);

			DataTable dt = new DataTable();
			db.FillDataTable(dt, vQuery, pc);

			// With a null rate date the CZK and partner columns stay 0 and no *_T columns are
			// added. Callers that read LIMITVALUE_CZK or a *_T column must pass a date.
			if (dateForRate != null)
			{
				// prepocet na CZK
				var limitCountDict = new Dictionary<string, int>();
				// Each key is a document item or sublimit ID as a string. The counts give the
				// number of rows that share a limit or a sublimit. The sum adds each sublimit's
				// CZK value once per limit.
				var sublimitCountDict = new Dictionary<string, int>();
				var sublimitValueSumDict = new Dictionary<string, decimal>();
				foreach (DataRow row in dt.Rows)
				{
					// The conversion runs for every row, so a limit with three partner rows is
					// converted three times with the same inputs.
					row["LIMITVALUE_CZK"] = CurrencyRate.GetAmountInCZK(db, Util.ConvertToDecimalDef(row["LIMITVALUE_CURR"], 0), Convert.ToInt64(row["IDLIMITCURRENCY"]), dateForRate.Value);

					// Counts every row of the item, including rows that belong to a sublimit. Only
					// rows without a sublimit divide by this count.
					if (limitCountDict.ContainsKey(row["IDDOCUMENTITEM"].ToString()))
                    {
						limitCountDict[row["IDDOCUMENTITEM"].ToString()]++;
                    }
					else
                    {
						limitCountDict.Add(row["IDDOCUMENTITEM"].ToString(), 1);
                    }
					
					// The sublimit amount is converted only when both its value and its currency
					// are present. Otherwise the 0 placeholder from the query is kept.
					if (row["SUBLIMITVALUE_CZK"] != System.DBNull.Value)
					{
                        if(row["SUBLIMITVALUE_CURR"] != System.DBNull.Value && row["IDSUBLIMITCURRENCY"]!= System.DBNull.Value)
                            row["SUBLIMITVALUE_CZK"] = CurrencyRate.GetAmountInCZK(db, Util.ConvertToDecimalDef(row["SUBLIMITVALUE_CURR"], 0), Convert.ToInt64(row["IDSUBLIMITCURRENCY"]), dateForRate.Value);

						// The first row seen for a sublimit adds its CZK value to the limit's
						// total. Later rows for the same sublimit only raise the count, so a
						// sublimit with two partners is summed once.
						if (sublimitCountDict.ContainsKey(row["IDCORPSUBLIMIT"].ToString()))
						{
							sublimitCountDict[row["IDCORPSUBLIMIT"].ToString()]++;
						}
						else
						{
							sublimitCountDict.Add(row["IDCORPSUBLIMIT"].ToString(), 1);

							if (sublimitValueSumDict.ContainsKey(row["IDDOCUMENTITEM"].ToString()))
							{
								sublimitValueSumDict[row["IDDOCUMENTITEM"].ToString()] += Util.ConvertToDecimalDef(row["SUBLIMITVALUE_CZK"], 0);
							}
							else
							{
								sublimitValueSumDict.Add(row["IDDOCUMENTITEM"].ToString(), Util.ConvertToDecimalDef(row["SUBLIMITVALUE_CZK"], 0));
							}
						}
					}
				}
				
				// This second pass needs the finished counts and totals from the pass above, so
				// the two loops cannot be merged.
				foreach (DataRow row in dt.Rows)
				{
					if (row["IDCORPSUBLIMIT"] == DBNull.Value)
					{
						// A limit without sublimits is split evenly across its rows. Example:
						// 3,000,000 CZK with three partner rows gives 1,000,000 CZK each.
						row["PARTNERVALUE_CZK"] = Util.ConvertToDecimalDef(row["LIMITVALUE_CZK"], 0) / limitCountDict[row["IDDOCUMENTITEM"].ToString()];
					}
					else if (sublimitValueSumDict[row["IDDOCUMENTITEM"].ToString()] != 0)
					{
						// The limit is shared among sublimits in proportion to their size, then
						// split evenly among each sublimit's partners. Example: limit 10,000,000;
						// sublimits 6,000,000 and 4,000,000 (total 10,000,000). The 6,000,000
						// sublimit has two partners, so 10,000,000 / 10,000,000 × 6,000,000 / 2 =
						// 3,000,000 each. When the sublimits total 0, the next branch sets 0 so
						// the division never runs.
						row["PARTNERVALUE_CZK"] = Util.ConvertToDecimalDef(row["LIMITVALUE_CZK"], 0) / sublimitValueSumDict[row["IDDOCUMENTITEM"].ToString()] * Util.ConvertToDecimalDef(row["SUBLIMITVALUE_CZK"], 0) / sublimitCountDict[row["IDCORPSUBLIMIT"].ToString()];
					}
					else
					{
						row["PARTNERVALUE_CZK"] = 0;
					}
				}

				// The *_T columns hold amounts in thousands. PARTNERVALUE_CLIENT_T allows DBNull
				// so that a partner with no entered value stays empty instead of showing 0.
				dt.Columns.Add("LIMITVALUE_CZK_T", typeof(decimal));
				dt.Columns.Add("SUBLIMITVALUE_CZK_T", typeof(decimal));
				dt.Columns.Add("PARTNERVALUE_CZK_T", typeof(decimal));
				dt.Columns.Add(new DataColumn("PARTNERVALUE_CLIENT_T", typeof(decimal)) { AllowDBNull = true });

				foreach (DataRow row in dt.Rows)
				{
					// Decimal.Round rounds half to even. Example: 1,234,567 becomes 1,235, and
					// 2,500 becomes 2, not 3.
					row["LIMITVALUE_CZK_T"] = Decimal.Round(Util.ConvertToDecimalDef(row["LIMITVALUE_CZK"], 0) / 1000);
					row["SUBLIMITVALUE_CZK_T"] = Decimal.Round(Util.ConvertToDecimalDef(row["SUBLIMITVALUE_CZK"], 0) / 1000);
					row["PARTNERVALUE_CZK_T"] = Decimal.Round(Util.ConvertToDecimalDef(row["PARTNERVALUE_CZK"], 0) / 1000);
					row["PARTNERVALUE_CLIENT_T"] = row["PARTNERVALUE_CLIENT"] != DBNull.Value ? Decimal.Round(Util.ConvertToDecimalDef(row["PARTNERVALUE_CLIENT"], 0) / 1000) : DBNull.Value;
				}

				// Úprava užiečku, aby se vše sečetlo na původní hodnotu
				List<long> vLimitsSublimits = dt.Rows.Cast<DataRow>().Where(x => x["IDCORPSUBLIMIT"] != DBNull.Value).GroupBy(x => x["IDDOCUMENTITEM"]).Select(x => long.Parse((x.First())["IDDOCUMENTITEM"].ToString())).ToList();
				// For each limit that has sublimits, the last sublimit's rounded value is reset so
				// the rounded sublimits add up to the rounded total instead of to the sum of
				// separately rounded parts.
				vLimitsSublimits.ForEach(i =>
				{
					// One entry per distinct sublimit of limit i, taking values from the first row
					// of that sublimit. LastOrDefault then picks the sublimit whose rows appear
					// last in the query order.
					var vSublimitValues = dt.Rows.Cast<DataRow>().Where(x => x["IDCORPSUBLIMIT"] != DBNull.Value && long.Parse(x["IDDOCUMENTITEM"].ToString()) == i)
						.GroupBy(x => x["IDCORPSUBLIMIT"])
						.Select(x => new
						{
							IdCorpSublimit = long.Parse(x.First()["IDCORPSUBLIMIT"].ToString()),
							SublimitValueCzk = decimal.Parse(x.First()["SUBLIMITVALUE_CZK"].ToString()),
							SublimitValueCzkT = decimal.Parse(x.First()["SUBLIMITVALUE_CZK_T"].ToString())
						})
						.ToList();
					decimal vSumCzk = vSublimitValues.Sum(x => x.SublimitValueCzk);
					decimal vSumCzkT = vSublimitValues.Sum(x => x.SublimitValueCzkT);
					var vLastSublimit = vSublimitValues.LastOrDefault();
					if (vLastSublimit != null)
					{
						decimal vSumOthersT = vSumCzkT - vLastSublimit.SublimitValueCzkT;
						// Example: sublimits of 1,400 and 1,400 CZK both round to 1, so the others
						// total 1. The last sublimit becomes Round((2,800 − 1,000) / 1,000) =
						// Round(1.8) = 2, and 1 + 2 matches Round(2.8) = 3. The new value is
						// written to every row of that sublimit.
						decimal vLastValueT = Math.Round((vSumCzk - vSumOthersT * 1000) / 1000);
						foreach (DataRow vRow in dt.Rows.Cast<DataRow>().Where(x => x["IDCORPSUBLIMIT"] != DBNull.Value && long.Parse(x["IDCORPSUBLIMIT"].ToString()) == vLastSublimit.IdCorpSublimit))
						{
							vRow["SUBLIMITVALUE_CZK_T"] = vLastValueT;
						}
					}
				});

				// For each sublimit, the last partner row is trimmed so the partners' thousands do
				// not exceed the sublimit's thousands.
				List<long> vSublimitIds = dt.Rows.Cast<DataRow>().Where(x => x["IDCORPSUBLIMIT"] != DBNull.Value).Select(x => long.Parse(x["IDCORPSUBLIMIT"].ToString())).Distinct().ToList();
				vSublimitIds.ForEach(s =>
				{
					List<DataRow> vLimitProductList = dt.Rows.Cast<DataRow>().Where(x => x["IDCORPSUBLIMIT"] != DBNull.Value && long.Parse(x["IDCORPSUBLIMIT"].ToString()) == s).ToList();
					decimal vSum = vLimitProductList.Take(vLimitProductList.Count() - 1).Sum(x => Util.ConvertToDecimalDef(x["PARTNERVALUE_CZK_T"], 0));
					// Math.Min can only lower the last row, never raise it. Example: sublimit T =
					// 3 with two partners of 1,500 CZK each. Each rounds to 2, the others total 2,
					// and the last becomes Min(2, 3 − 2) = 1. With a single row, Take(0) sums to
					// 0, so the row is capped at the sublimit T.
					vLimitProductList.LastOrDefault()["PARTNERVALUE_CZK_T"] = Math.Min(Util.ConvertToDecimalDef(vLimitProductList.LastOrDefault()["PARTNERVALUE_CZK_T"], 0), Util.ConvertToDecimalDef(vLimitProductList.FirstOrDefault()["SUBLIMITVALUE_CZK_T"], 0) - vSum);
				});

				// This list holds every distinct limit, including limits with sublimits. So this
				// pass runs after the sublimit pass and has the final say on the last row of each
				// limit.
				List<long> vAllLimits = dt.Rows.Cast<DataRow>().Select(x => long.Parse(x["IDDOCUMENTITEM"].ToString())).Distinct().ToList();
				vAllLimits.ForEach(s =>
				{
					List<DataRow> vLimitProductList = dt.Rows.Cast<DataRow>().Where(x => long.Parse(x["IDDOCUMENTITEM"].ToString()) == s).ToList();
					decimal vSum = vLimitProductList.Take(vLimitProductList.Count() - 1).Sum(x => Util.ConvertToDecimalDef(x["PARTNERVALUE_CZK_T"], 0));
					// Unlike the sublimit pass, this sets the last row to the exact remainder with
					// no cap, so the value can rise or fall. Example: limit T = 10 with three rows
					// of 3,333,333 CZK. Each rounds to 3, and the last becomes 10 − 6 = 4.
					vLimitProductList.LastOrDefault()["PARTNERVALUE_CZK_T"] = Util.ConvertToDecimalDef(vLimitProductList.FirstOrDefault()["LIMITVALUE_CZK_T"], 0) - vSum;
				});
			}
			return dt;
		}

		/// <summary>
		/// Returns the collaterals of a document that are valid now, in sheet order. LOCALAPPROVED
		/// is 'Y' when at least one valid relation links the collateral to a limit that is not
		/// deleted, is locally approved and has no category-6 product. ISVALID is 'N' once VALIDTO
		/// has passed.
		/// </summary>
		public static DataTable GetDocumentCollaterals(DBLib aDb, long aIdDocument)
		{
			string vQuery = @"SELECT C.IDCORPLIMITCOLLATERAL, C.IDDOCUMENT, C.NAME, C.IDCOLLATERALTYPE, C.IDZAJISTENI, C.KODZAJISTENI, C.CODE, C.WORKOUT,
										 C.DISCOUNT, C.VALUE, C.HRL, C.KZTYPKOD, C.KZMANUALUPDATE, C.SUBJECT1, C.ITEMORDER, C.EXPECTEDVALUE, C.CURRENCYMISMATCH, 
										 C.IDKZSTRING, C.IDRATINGDISCOUNT, C.VALIDTO, 
										 (SELECT DECODE(COUNT(1), 0, 'N', 'Y')
										  FROM ID_CORPLIMITCOLLATERALREL R 
										  JOIN RM_DOCUMENTITEM DI ON R.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
										  JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = R.IDDOCUMENTITEM 
										  WHERE DI.IDDOCUMENTITEMSTATETYPE <> 4
										  AND CP.IDPRODUCT NOT IN (SELECT IDPRODUCT FROM ID_PRODUCTCATEGORY WHERE IDPRODUCTCATEGORYTYPE = 6 AND @NOW BETWEEN VALIDFROM AND VALIDTO)
										  AND R.IDCORPLIMITCOLLATERAL = C.IDCORPLIMITCOLLATERAL AND CP.LOCALAPPROVED IS NOT NULL
										  AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO) LOCALAPPROVED, 
										  CASE WHEN C.VALIDTO < @NOW THEN 'N' ELSE 'Y' END ISVALID,
										  C.DRAWING_LIMIT
									FROM ID_CORPLIMITCOLLATERAL C
									WHERE C.IDDOCUMENT = @IDDOC AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO
									ORDER BY C.ITEMORDER, C.VALIDFROM";

			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", System.DateTime.Now);

			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, vQuery, pc);

			// VALUE_T, HRL_T and EXPECTEDVALUE_T are the thousand-rounded counterparts of each
			// amount and stay DBNull when the source is null. The amounts are parsed from their
			// string form, so they go through Decimal.Parse with the current culture.
			dt.Columns.Add(new DataColumn("VALUE_T", typeof(decimal)) { AllowDBNull = true });
			dt.Columns.Add(new DataColumn("HRL_T", typeof(decimal)) { AllowDBNull = true });
			dt.Columns.Add(new DataColumn("EXPECTEDVALUE_T", typeof(decimal)) { AllowDBNull = true });
			foreach (DataRow r in dt.Rows)
			{
				r["VALUE_T"] = r["VALUE"] != DBNull.Value ? Decimal.Round( Decimal.Parse(r["VALUE"].ToString()) / 1000) : DBNull.Value;
				r["HRL_T"] = r["HRL"] != DBNull.Value ? Decimal.Round(Decimal.Parse(r["HRL"].ToString()) / 1000) : DBNull.Value;
				r["EXPECTEDVALUE_T"] = r["EXPECTEDVALUE"] != DBNull.Value ? Decimal.Round(Decimal.Parse(r["EXPECTEDVALUE"].ToString()) / 1000) : DBNull.Value;
			}

			return dt;
		}

		/// <summary>
		/// Returns the collaterals of the latest earlier approved document in the same folder. That
		/// document is found by taking approved documents of type 1001 with an ID below the given
		/// one, ordered descending, and keeping only the first. ISVALID is always 'N' here, and no
		/// *_T columns are added.
		/// </summary>
		public static DataTable GetDocumentCollateralsLastAP(DBLib aDb, long aIdDocument)
		{
			string vQuery = @"SELECT C.IDCORPLIMITCOLLATERAL, C.IDDOCUMENT, C.NAME, C.IDCOLLATERALTYPE, C.IDZAJISTENI, C.KODZAJISTENI, C.CODE, C.WORKOUT,
										 C.DISCOUNT, C.VALUE, C.HRL, C.KZTYPKOD, C.KZMANUALUPDATE, C.SUBJECT1, C.ITEMORDER, C.EXPECTEDVALUE, C.CURRENCYMISMATCH, 
										 C.IDKZSTRING, C.IDRATINGDISCOUNT, C.VALIDTO, 
										 (SELECT DECODE(COUNT(1), 0, 'N', 'Y')
										  FROM ID_CORPLIMITCOLLATERALREL R 
										  JOIN RM_DOCUMENTITEM DI ON R.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
										  JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = R.IDDOCUMENTITEM 
										  WHERE DI.IDDOCUMENTITEMSTATETYPE <> 4
										  AND CP.IDPRODUCT NOT IN (SELECT IDPRODUCT FROM ID_PRODUCTCATEGORY WHERE IDPRODUCTCATEGORYTYPE = 6 AND @NOW BETWEEN VALIDFROM AND VALIDTO)
										  AND R.IDCORPLIMITCOLLATERAL = C.IDCORPLIMITCOLLATERAL AND CP.LOCALAPPROVED IS NOT NULL
										  AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO) LOCALAPPROVED, 
										  'N' ISVALID
									FROM ID_CORPLIMITCOLLATERAL C
									WHERE C.IDCORPLIMITCOLLATERAL IN  
										(SELECT CLP.IDCORPLIMITCOLLATERAL
										  FROM ID_CORPLIMITCOLLATERAL CLP 
										  WHERE CLP.IDDOCUMENT IN
											(SELECT *
											 FROM 
											  (SELECT APD.IDDOCUMENT
											   FROM RM_DOCINFOLDER DIF
											   JOIN RM_APPROVALPROCEDURE AP ON (DIF.IDFOLDER = AP.IDFOLDER)
											   JOIN ID_APPROVEDDOCUMENT APD ON (APD.IDAPPROVALPROCEDURE =  AP.IDAPPROVALPROCEDURE AND APD.IDDOCUMENTTYPE = 1001 AND APD.IDDOCUMENT < @IDDOC)
											   JOIN RM_DOCUMENTTYPE DT ON (DT.IDDOCUMENTTYPE = APD.IDDOCUMENTTYPE)
											   WHERE DIF.IDDOCUMENT = @IDDOC 
											   ORDER BY APD.IDDOCUMENT DESC ) X
											  WHERE ROWNUM = 1 
											 ) 
											 AND @NOW BETWEEN CLP.VALIDFROM AND CLP.VALIDTO
										)
									ORDER BY C.ITEMORDER, C.VALIDFROM";

			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", System.DateTime.Now);

			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, vQuery, pc);
			return dt;
		}

		/// <summary>
		/// Same as GetDocumentCollaterals, but keeps only collaterals that have an IDZAJISTENI. The
		/// query has no CODE, WORKOUT, VALIDTO, ISVALID or DRAWING_LIMIT columns.
		/// </summary>
		public static DataTable GetDocumentCollateralsWithIdkzNotNull(DBLib aDb, long aIdDocument)
        {
			string vQuery = @"SELECT C.IDCORPLIMITCOLLATERAL, C.IDDOCUMENT, C.NAME, C.IDCOLLATERALTYPE, C.IDZAJISTENI, C.KODZAJISTENI, C.DISCOUNT, C.VALUE, 
								C.HRL, C.KZTYPKOD, C.KZMANUALUPDATE, C.SUBJECT1, C.ITEMORDER, C.EXPECTEDVALUE, C.CURRENCYMISMATCH, C.IDKZSTRING, C.IDRATINGDISCOUNT,
								(SELECT DECODE(COUNT(1), 0, 'N', 'Y') 
									FROM ID_CORPLIMITCOLLATERALREL R 
									JOIN RM_DOCUMENTITEM DI ON R.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
									JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = R.IDDOCUMENTITEM 
									WHERE DI.IDDOCUMENTITEMSTATETYPE <> 4
										AND R.IDCORPLIMITCOLLATERAL = C.IDCORPLIMITCOLLATERAL 
										AND CP.IDPRODUCT NOT IN (SELECT IDPRODUCT FROM ID_PRODUCTCATEGORY WHERE IDPRODUCTCATEGORYTYPE = 6 AND @NOW BETWEEN VALIDFROM AND VALIDTO)
										AND CP.LOCALAPPROVED IS NOT NULL
										AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO
								) LOCALAPPROVED
								FROM ID_CORPLIMITCOLLATERAL C
								WHERE C.IDDOCUMENT = @IDDOC 
									AND C.IDZAJISTENI IS NOT NULL
									AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO
								ORDER BY C.ITEMORDER, C.VALIDFROM";

			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDDOC", aIdDocument);
			pc.AddDateTime("NOW", System.DateTime.Now);

			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, vQuery, pc);

			dt.Columns.Add(new DataColumn("VALUE_T", typeof(decimal)) { AllowDBNull = true });
			dt.Columns.Add(new DataColumn("HRL_T", typeof(decimal)) { AllowDBNull = true });
			dt.Columns.Add(new DataColumn("EXPECTEDVALUE_T", typeof(decimal)) { AllowDBNull = true });
			foreach (DataRow r in dt.Rows)
			{
				r["VALUE_T"] = r["VALUE"] != DBNull.Value ? Decimal.Round(Decimal.Parse(r["VALUE"].ToString()) / 1000) : DBNull.Value;
				r["HRL_T"] = r["HRL"] != DBNull.Value ? Decimal.Round(Decimal.Parse(r["HRL"].ToString()) / 1000) : DBNull.Value;
				r["EXPECTEDVALUE_T"] = r["EXPECTEDVALUE"] != DBNull.Value ? Decimal.Round(Decimal.Parse(r["EXPECTEDVALUE"].ToString()) / 1000) : DBNull.Value;
			}

			return dt;
		}

		/// <summary>
		/// Builds one print row per valid collateral that is linked to any limit of the given
		/// partner, with ARV and the partner's values split by collateral kind. Amounts stay in CZK
		/// unless the currency code is "EUR".
		/// </summary>
		public static DataTable GetPartnerCollateralForPrint(DBLib aDb, long aIdDocument, long aIdPartner, string aCurrencyCode, string aLanguageCode)
		{
			DateTime vDateForRate = System.DateTime.Now;
			// For EUR the rate date is the approval date when the document's approval procedure is
			// the current one, and now otherwise. The same date is used for every row below.
			if (aCurrencyCode == "EUR")
			{
				long vIdFolder = isrFolder.GetIdFolderOfDocument(aDb, aIdDocument);
				bool vIsActualAp;
				long vIdAp = isrFolder.GetIdApprovalProcedureFromDocument(aDb, vIdFolder, aIdDocument, out vIsActualAp);
				vDateForRate = vIsActualAp ? isrEssApprovalFolder.GetApprovalDate(aDb, vIdAp).Value : System.DateTime.Now;
			}

			// Only "CZ" picks the Czech name column. aLanguageCode is also appended to the package
			// function name, so it must match a function that exists in RM_CorpLimit_pkg.
			string vNameColumn = aLanguageCode == "CZ" ? "NAME" : "NAMEENG";

			// HRL_BASE tags each collateral-partner value with ISHRL 0 for the given partner and 1
			// for any other partner. HRL_FINAL sums the other partners' values into HRL and the
			// given partner's into WCVX. ARV = TRUNC(NVL(EXPECTEDVALUE, NCV) × (1 − DISCOUNT/100)
			// − NVL(HRL, 0), 2). Example: NCV 1,000,000 with discount 20 and HRL 300,000 gives
			// 800,000 − 300,000 = 500,000.
			string vQuery = @"WITH BASE as
							(
								SELECT C.IDCORPLIMITCOLLATERAL, 
									   KZC.PRINTCODE AS CODE, 
									   C.IDKZSTRING, 
									   CT." + vNameColumn + @" COLL_TYPE, 
									   NULL AS DESCRIPTION, 
									   NVL(C.CURRENCYMISMATCH, 'N') CURRENCYMISMATCH, 
									   RM_CorpLimit_pkg.GetCollateralLimits" + aLanguageCode + @"(C.IDCORPLIMITCOLLATERAL) AS COLL_ACCOUNTS, 
									   C.VALUE AS NCV, 
									   C.EXPECTEDVALUE, 
									   C.DISCOUNT, 
									   CASE WHEN UPPER(CT.NAMEENG) LIKE '%GUARAN%' THEN 'Y' 
											ELSE 'N' END AS IS_GUA, 
									   DECODE(CT.CODE, 'C_TC_COL11', 'Y', 'N') AS IS_LOC, 
									   C.IDZAJISTENI, 
									   C.KODZAJISTENI, 
									   C.KZTYPKOD, 
									   C.ITEMORDER,
									   C.VALIDFROM,
									   C.IDRATINGDISCOUNT 
								FROM ID_CORPLIMITCOLLATERAL C 
								JOIN RM_LIST CT ON CT.IDLIST = C.IDCOLLATERALTYPE 
								LEFT JOIN ID_KZTYPECODE KZC ON KZC.KZTYPECODE = C.KZTYPKOD, 
									(SELECT COLL.IDCORPLIMITCOLLATERAL COL1 
									FROM ID_CORPLIMITCOLLATERAL COLL 
									JOIN ID_CORPLIMITCOLLATERALREL CL ON CL.IDCORPLIMITCOLLATERAL = COLL.IDCORPLIMITCOLLATERAL 
									JOIN RM_DOCUMENTITEM L ON L.IDDOCUMENTITEM = CL.IDDOCUMENTITEM 
									JOIN ID_CORPLIMITPROPERTY CPL ON CPL.IDDOCUMENTITEM = L.IDDOCUMENTITEM 
									LEFT JOIN ID_PRODUCTCATEGORY PCL ON PCL.IDPRODUCT = CPL.IDPRODUCT 
																						AND @NOW BETWEEN PCL.VALIDFROM AND PCL.VALIDTO 
																						AND PCL.IDPRODUCTCATEGORYTYPE = 1, 
																						ID_CORPLIMITPARTNERREL LP 
									WHERE COLL.IDDOCUMENT = @IDDOC
										AND LP.IDPARTNER = @IDP 
										AND L.IDDOCUMENTITEMSTATETYPE <> 4 
										AND CPL.IDPRODUCT NOT IN (SELECT ID_PRODUCTCATEGORY.IDPRODUCT 
																FROM ID_PRODUCTCATEGORY 
																WHERE ID_PRODUCTCATEGORY.IDPRODUCTCATEGORYTYPE = 6 
																AND @NOW BETWEEN ID_PRODUCTCATEGORY.VALIDFROM AND ID_PRODUCTCATEGORY.VALIDTO) 
										AND (PCL.IDPRODUCTCATEGORY IS NULL 
											AND CL.IDCORPSUBLIMIT IS NULL 
												OR CL.IDCORPSUBLIMIT IN (SELECT SP.IDCORPSUBLIMIT 
																			FROM ID_CORPLIMITPARTNERREL SP 
																			WHERE SP.IDPARTNER = LP.IDPARTNER 
																				AND SP.IDDOCUMENTITEM = LP.IDDOCUMENTITEM 
																				AND SP.IDCORPLIMITPARTNERRELTYPE = 1 
																				AND @NOW BETWEEN SP.VALIDFROM AND SP.VALIDTO 
																				AND SP.IDCORPSUBLIMIT IS NOT NULL)) 
										AND @NOW BETWEEN COLL.VALIDFROM AND COLL.VALIDTO 
										AND @NOW BETWEEN CL.VALIDFROM AND CL.VALIDTO 
										AND @NOW BETWEEN LP.VALIDFROM AND LP.VALIDTO 
										AND LP.IDDOCUMENTITEM = CL.IDDOCUMENTITEM 
										AND LP.IDCORPLIMITPARTNERRELTYPE = 1 
										AND LP.IDCORPSUBLIMIT IS NULL 
									GROUP BY COLL.IDCORPLIMITCOLLATERAL) TEMP0 
								WHERE C.IDCORPLIMITCOLLATERAL = TEMP0.COL1 
								ORDER BY C.ITEMORDER, C.VALIDFROM
							),
							HRL_BASE AS
							(
								SELECT PV.VALUE,
									CASE WHEN PV2.IDPARTNER = @IDP THEN 0 ELSE 1 END ISHRL,
									PV.IDCORPLIMITCOLLATERAL
								FROM ID_CORPLIMITCOLLPARTNERREL PV
								INNER JOIN ID_CORPLIMITCOLLPARTNERREL PV2 ON PV.IDCORPLIMITCOLLPARTNERREL = PV2.IDCORPLIMITCOLLPARTNERREL
								JOIN ID_CORPLIMITPARTNERREL PREL ON PREL.IDPARTNER = PV2.IDPARTNER
																AND PREL.IDDOCUMENTITEM = PV2.IDDOCUMENTITEM
																AND PREL.IDCORPLIMITPARTNERRELTYPE = 1
								JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENTITEM = PREL.IDDOCUMENTITEM
															AND DI.IDDOCUMENTITEMSTATETYPE <> 4
								JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
								LEFT JOIN ID_PRODUCTCATEGORY PC ON PC.IDPRODUCT = CP.IDPRODUCT
																AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO
																AND PC.IDPRODUCTCATEGORYTYPE = 1
								LEFT JOIN ID_PRODUCTCATEGORY PCG ON PCG.IDPRODUCT = CP.IDPRODUCT
																AND @NOW BETWEEN PCG.VALIDFROM AND PCG.VALIDTO
																AND PCG.IDPRODUCTCATEGORYTYPE = 6
								JOIN ID_CORPLIMITCOLLATERALREL CREL ON CREL.IDCORPLIMITCOLLATERAL = PV2.IDCORPLIMITCOLLATERAL
																	AND CREL.IDDOCUMENTITEM = PV2.IDDOCUMENTITEM
								LEFT JOIN ID_CORPSUBLIMIT CSL ON CSL.IDCORPSUBLIMIT = PREL.IDCORPSUBLIMIT
								INNER JOIN BASE B ON B.IDCORPLIMITCOLLATERAL = PV.IDCORPLIMITCOLLATERAL
								WHERE @NOW BETWEEN PV2.VALIDFROM AND PV2.VALIDTO
									AND (CSL.IDCORPSUBLIMIT IS NULL
										OR @NOW BETWEEN CSL.VALIDFROM AND CSL.VALIDTO)
									AND PCG.IDPRODUCTCATEGORYTYPE IS NULL
									AND CP.IDLIMITRELATION IS NULL
									AND @NOW BETWEEN PREL.VALIDFROM AND PREL.VALIDTO
									AND (PC.IDPRODUCTCATEGORY IS NULL
										AND PV2.IDCORPSUBLIMIT IS NULL
										OR PV2.IDCORPSUBLIMIT = PREL.IDCORPSUBLIMIT)
									AND @NOW BETWEEN CREL.VALIDFROM AND CREL.VALIDTO
									AND (PC.IDPRODUCTCATEGORY IS NULL
										AND PV2.IDCORPSUBLIMIT IS NULL
										OR PV2.IDCORPSUBLIMIT = CREL.IDCORPSUBLIMIT)
							),
							HRL_FINAL as
							(
							  SELECT IDCORPLIMITCOLLATERAL, 
									  SUM(NVL(CASE WHEN ISHRL = 1 THEN VALUE ELSE 0 END, 0)) HRL,
									  SUM(NVL(CASE WHEN ISHRL = 0 THEN VALUE ELSE 0 END, 0)) WCVX
							  FROM HRL_BASE
							  GROUP BY IDCORPLIMITCOLLATERAL
							),
							XJOIN AS
							(
							  SELECT B.*, F.HRL, F.WCVX
							  FROM BASE B
							  LEFT JOIN HRL_FINAL F ON  F.IDCORPLIMITCOLLATERAL = B.IDCORPLIMITCOLLATERAL
							  ORDER BY B.ITEMORDER, B.VALIDFROM
							)

							SELECT  ROWNUM AS NR,
									CC.*,
									TRUNC(NVL(CC.EXPECTEDVALUE, CC.NCV) *(1 - CC.DISCOUNT / 100) - NVL(CC.HRL, 0), 2) AS ARV  
							FROM XJOIN CC
							ORDER BY ITEMORDER, VALIDFROM";
			
			ParameterCollection vOraParamCollection = new ParameterCollection(aDb);
			vOraParamCollection.AddLong("IDDOC", aIdDocument);
			vOraParamCollection.AddLong("IDP", aIdPartner);
			vOraParamCollection.AddDateTime("NOW", System.DateTime.Now);

			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, vQuery, vOraParamCollection);

			// WCV, WGV and STRONGLOCAMOUNT are filled from WCVX, depending on whether the
			// collateral counts as a guarantee, as the C_TC_COL11 type, or as neither.
			dt.Columns.Add(new DataColumn("WCV", typeof(decimal)) { AllowDBNull = true });
			dt.Columns.Add(new DataColumn("WGV", typeof(decimal)) { AllowDBNull = true });
			dt.Columns.Add(new DataColumn("STRONGLOCAMOUNT", typeof(decimal)) { AllowDBNull = true });
			foreach (DataRow r in dt.Rows)
			{
				if (r["IDZAJISTENI"] != System.DBNull.Value)
				{
					Zajisteni vZajisteni = ObjectFactory.GetZajisteni(aDb, System.Convert.ToInt64(r["IDZAJISTENI"]), false, aLanguageCode);
					r["DESCRIPTION"] = vZajisteni.Nazev;
				}

				// Each amount is converted on its own, after ARV was already computed in CZK by
				// the query. ARV is therefore the converted CZK result, not a result worked out
				// from converted inputs.
				if (aCurrencyCode == "EUR")
				{
					if (r["ARV"] != System.DBNull.Value) { r["ARV"] = CurrencyRate.GetCZKInEUR(aDb, Convert.ToDecimal(r["ARV"]), vDateForRate); }
					if (r["NCV"] != System.DBNull.Value) { r["NCV"] = CurrencyRate.GetCZKInEUR(aDb, Convert.ToDecimal(r["NCV"]), vDateForRate); }
					if (r["EXPECTEDVALUE"] != System.DBNull.Value) { r["EXPECTEDVALUE"] = CurrencyRate.GetCZKInEUR(aDb, Convert.ToDecimal(r["EXPECTEDVALUE"]), vDateForRate); }
					if (r["HRL"] != System.DBNull.Value) { r["HRL"] = CurrencyRate.GetCZKInEUR(aDb, Convert.ToDecimal(r["HRL"]), vDateForRate); }
					if (r["WCVX"] != System.DBNull.Value) { r["WCVX"] = CurrencyRate.GetCZKInEUR(aDb, Convert.ToDecimal(r["WCVX"]), vDateForRate); }
				}

				// A type whose English name contains "GUARAN" sets IS_GUA. The C_TC_COL11 code
				// sets IS_LOC. A row with both flags puts WCVX into both WGV and STRONGLOCAMOUNT,
				// and WCV stays null.
				bool vIsGua = r["IS_GUA"].ToString() == "Y";
				bool vIsLoc = r["IS_LOC"].ToString() == "Y";
				r["WCV"] = !vIsGua && !vIsLoc ? r["WCVX"] : DBNull.Value;
				r["WGV"] = vIsGua ? r["WCVX"] : DBNull.Value;
				r["STRONGLOCAMOUNT"] = vIsLoc ? r["WCVX"] : DBNull.Value;
			}

			return dt;
		}

		/// <summary>
		/// Calls the package function that returns a ref cursor of the collateral's limits and
		/// returns the first table filled from it. Only "ENG" selects the English variant; any
		/// other code, including null, gets the Czech one.
		/// </summary>
		public static DataTable GetCollateralLimitsForPrint(OracleConnection conn, long idCorpLimitCollateral, string languageCode)
		{
			string vFuncName = languageCode == "ENG" ? "RM_CorpLimit_pkg.GetCollateralLimitsENGExt" : "RM_CorpLimit_pkg.GetCollateralLimitsCZExt";

			OracleCommandEx vCmdLim = null;
			OracleDataAdapterEx vDa = null;
			try
			{
				vCmdLim = new OracleCommandEx(UserIdentity.Current, vFuncName, conn);
				vCmdLim.CommandType = CommandType.StoredProcedure;
				vCmdLim.Parameters.Add("aIdCollateral", OracleDbType.Int64, idCorpLimitCollateral, ParameterDirection.Input);
				vCmdLim.Parameters.Add("aLimits", OracleDbType.RefCursor, ParameterDirection.Output);
				vDa = new OracleDataAdapterEx(vCmdLim);
				DataSet ds = new DataSet();
				vDa.Fill(ds);
				return ds.Tables[0];
			}
			finally
			{
				// The command and the adapter are disposed even when Fill throws. The returned
				// DataTable stays usable afterwards because it was already filled.
				if (vCmdLim != null) vCmdLim.Dispose();
				if (vDa != null) vDa.Dispose();
			}
		}

		/// <summary>
		/// The WHERE condition on R.IDPARTNER drops rows where the left join found no partner, so
		/// only limits related to the given partner come back. The inner join on RM_LIST drops
		/// limits without a forbearance value.
		/// </summary>
		public static DataTable GetLimitsForbearanceByPartner(DBLib db, long idDocument, long idPartner)
		{
			string vQuery = @"SELECT DI.IDDOCUMENTITEM, DI.CODE, DI.NAME, CP.IDFORBEARANCE, LI.CODE AS FBCODE, R.IDPARTNER, CP.IDPRODUCT
							  FROM RM_DOCUMENTITEM DI 
							  JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
							  JOIN RM_LIST LI ON (LI.IDLIST = CP.IDFORBEARANCE)
							  LEFT JOIN ID_CORPLIMITPARTNERREL R ON (R.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND 
																	 R.IDCORPLIMITPARTNERRELTYPE = 1 AND 
																	 @NOW BETWEEN R.VALIDFROM AND R.VALIDTO)
							  WHERE DI.IDDOCUMENT = @ID AND 
									DI.IDDOCUMENTITEMSTATETYPE <> 4 AND
									R.IDPARTNER = @IDPA
							  ORDER BY LI.CODE";

			ParameterCollection pc = new ParameterCollection(db);
			pc.AddLong("ID", idDocument);
			pc.AddLong("IDPA", idPartner);
			pc.AddDateTime("NOW", System.DateTime.Now);

			DataTable dt = new DataTable();
			db.FillDataTable(dt, vQuery, pc);

			return dt;
		}

		/// <summary>
		/// Lists the document's non-deleted limits that have a forbearance value, ordered by the
		/// forbearance code. No validity window is tested, so NOW is not passed.
		/// </summary>
		public static DataTable GetLimitsForbearance(DBLib db, long idDocument)
		{
			string vQuery = @"SELECT DI.IDDOCUMENTITEM, DI.CODE, DI.NAME, CP.IDFORBEARANCE, LI.CODE AS FBCODE, CP.IDPRODUCT
							  FROM RM_DOCUMENTITEM DI 
							  JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
							  JOIN RM_LIST LI ON (LI.IDLIST = CP.IDFORBEARANCE)
							  WHERE DI.IDDOCUMENT = @ID AND 
									DI.IDDOCUMENTITEMSTATETYPE <> 4 
							  ORDER BY LI.CODE";
			ParameterCollection pc = new ParameterCollection(db);
			pc.AddLong("ID", idDocument);

			DataTable dt = new DataTable();
			db.FillDataTable(dt, vQuery, pc);

			return dt;
		}

		/// <summary>
		/// Returns one entry per distinct collateral, limit, sublimit and partner combination that
		/// has a valid relation. For category-1 products the partner's sublimit must equal the
		/// relation's sublimit. For other products only relations without a sublimit count. Value
		/// stays null where no valid collateral-partner value is stored.
		/// </summary>
		public static List<CollSheetLimitPartnerValue> GetCollSheetValues(DBLib db, long idDocument)
		{
			List<CollSheetLimitPartnerValue> vList = new List<CollSheetLimitPartnerValue>();

			string vQuery = @"SELECT DISTINCT REL.IDCORPLIMITCOLLATERAL, REL.IDDOCUMENTITEM, REL.IDCORPSUBLIMIT, P.IDPARTNER, VAL.VALUE
								FROM RM_DOCUMENTITEM DI
								JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
								LEFT JOIN ID_PRODUCTCATEGORY PC ON PC.IDPRODUCT = CP.IDPRODUCT AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO AND PC.IDPRODUCTCATEGORYTYPE = 1
								JOIN ID_CORPLIMITCOLLATERALREL REL ON REL.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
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
								WHERE DI.IDDOCUMENT = @IDDOC AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO AND @NOW BETWEEN P.VALIDFROM AND P.VALIDTO
								AND CP.IDPRODUCT NOT IN (SELECT IDPRODUCT FROM ID_PRODUCTCATEGORY WHERE IDPRODUCTCATEGORYTYPE = 6 AND @NOW BETWEEN VALIDFROM AND VALIDTO)
								AND ((PC.IDPRODUCTCATEGORY IS NULL AND REL.IDCORPSUBLIMIT IS NULL) OR P.IDCORPSUBLIMIT = REL.IDCORPSUBLIMIT)";

			ParameterCollection pc = new ParameterCollection(db);
			pc.AddLong("IDDOC", idDocument);
			pc.AddDateTime("NOW", System.DateTime.Now);

			DataTable dt = new DataTable();
			db.FillDataTable(dt, vQuery, pc);

			foreach (DataRow r in dt.Rows)
			{
				CollSheetLimitPartnerValue vValue = new CollSheetLimitPartnerValue();
				vValue.IdCollateral = Convert.ToInt64(r["IDCORPLIMITCOLLATERAL"].ToString());
				vValue.IdDocumentItem = Convert.ToInt64(r["IDDOCUMENTITEM"].ToString());
				if (r["IDCORPSUBLIMIT"] != DBNull.Value)
				{
					vValue.IdSublimit = (Convert.ToInt64(r["IDCORPSUBLIMIT"].ToString()));
				}
				vValue.IdPartner = Convert.ToInt64(r["IDPARTNER"].ToString());
				if (r["VALUE"] != DBNull.Value)
				{
					vValue.Value = (Convert.ToDecimal(r["VALUE"].ToString()));
					// ValueT is divided but not rounded, unlike the *_T columns elsewhere.
					// Example: 1,234,567 gives 1,234.567.
					vValue.ValueT = vValue.Value / 1000;
				}

				vList.Add(vValue);
			}

			return vList;
		}

		/// <summary>
		/// Returns the stored WCV_CZK and UNSECURED of the document's limits, sublimits and
		/// partners. The partner figures come from a different document, the C_NRD/001 document of
		/// the same folder. UNION also removes rows that are exact duplicates.
		/// </summary>
		public static List<CollSheetWcvUnsecured> GetWcvUnsecured(DBLib db, long idDocument)
		{
			List<CollSheetWcvUnsecured> vList = new List<CollSheetWcvUnsecured>();

			string vQuery = @"SELECT 'LIMIT' AS TYPE, CP.IDDOCUMENTITEM AS ID, CP.WCV_CZK, CP.UNSECURED
									FROM ID_CORPLIMITPROPERTY CP
									JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENTITEM = CP.IDDOCUMENTITEM
									WHERE DI.IDDOCUMENT = @IDDOC AND DI.IDDOCUMENTITEMSTATETYPE <> 4
									AND CP.IDPRODUCT NOT IN (SELECT IDPRODUCT FROM ID_PRODUCTCATEGORY WHERE IDPRODUCTCATEGORYTYPE = 6 AND @NOW BETWEEN VALIDFROM AND VALIDTO)
								UNION SELECT 'SUBLIMIT' AS TYPE, SL.IDCORPSUBLIMIT AS ID, SL.WCV_CZK, SL.UNSECURED
									FROM ID_CORPSUBLIMIT SL
									JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENTITEM = SL.IDDOCUMENTITEM
									WHERE DI.IDDOCUMENT = @IDDOC AND DI.IDDOCUMENTITEMSTATETYPE <> 4
								UNION SELECT 'PARTNER' AS TYPE, DIX.IDPARTNER AS ID, DIX.WCV_CZK, DIX.UNSECURED
									FROM RM_DOCUMENTITEMEX DIX
									JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENTITEM = DIX.IDDOCUMENTITEM
									WHERE DI.IDDOCUMENT = @IDNRD AND DI.IDDOCUMENTITEMSTATETYPE <> 4";

			ParameterCollection pc = new ParameterCollection(db);
			pc.AddLong("IDDOC", idDocument);
			// IDNRD is the ID of the folder's C_NRD/001 document, looked up through the folder of
			// idDocument.
			pc.AddLong("IDNRD", isrFolder.GetFolderDocumentId(db, isrFolder.GetIdFolderOfDocument(db, idDocument), false, "C_NRD/001"));
			pc.AddDateTime("NOW", System.DateTime.Now);
	
			DataTable dt = new DataTable();
			db.FillDataTable(dt, vQuery, pc);

			foreach (DataRow r in dt.Rows)
			{
				CollSheetWcvUnsecured vValue = new CollSheetWcvUnsecured();
				// The TYPE literal in the SQL must match a WcvObjectType member name exactly, or
				// Enum.Parse throws.
				vValue.ObjectType = (WcvObjectType)Enum.Parse(typeof(WcvObjectType), r["TYPE"].ToString());
				vValue.IdObject = Convert.ToInt64(r["ID"].ToString());
				vValue.WcvCzk = Convert.ToDecimal(r["WCV_CZK"].ToString());
				vValue.Value2 = Convert.ToDecimal(r["UNSECURED"].ToString());

				vList.Add(vValue);
			}

			return vList;
		}

		/// <summary>
		/// Runs three steps in one transaction: collateral-partner values, partner values at limit
		/// level, and collateral field updates. It then clears the stored WCV and ARL figures. On
		/// any exception it rolls back, logs the step name and returns false instead of throwing.
		/// </summary>
		public static bool SaveCollSheetValues(DBLib db, long idDocument, List<CollSheetLimitPartnerValue> collSheetValues, List<CollSheetLimitPartnerValue> partnerLimitValues, List<DocumentCollateralValue> documentCollateralValueList, string user)
		{
			bool vRetVal = true;

			db.BeginTransaction();

			DateTime vNow = DateTime.Now;
			// A closed row ends one second before the new row starts at vNow, so at vNow only the
			// new row passes the BETWEEN tests.
			DateTime vNowMinus1 = DateTime.Now.AddSeconds(-1);
			// vStage is changed before each step so the error log names the step that failed.
			string vStage = "colsheetValueList";

			try
			{
				string vQueryInsertToIdCorpLimitCollPartnerRel = @"INSERT INTO ID_CORPLIMITCOLLPARTNERREL (IDCORPLIMITCOLLPARTNERREL, IDCORPLIMITCOLLATERAL, IDPARTNER, IDDOCUMENTITEM, VALUE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
										VALUES (ID_CORPLIMITCOLLPARTNERREL_SEQ.NEXTVAL, @IDCOLL, @IDP, @IDDI, @V, @NOW, TO_DATE('1.1.2999','DD.MM.YYYY'), @U, @NOW)";

				string vQueryUpdateIdCorpLimitCollPartnerRel = @"UPDATE ID_CORPLIMITCOLLPARTNERREL SET VALIDTO = @BEF, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
										WHERE IDCORPLIMITCOLLATERAL = @IDCOLL AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDDOCUMENTITEM = @IDDI AND IDPARTNER = @IDP";

				string vQueryUpdateValue = @"SELECT COUNT(1) FROM ID_CORPLIMITCOLLPARTNERREL WHERE VALUE = @V
										AND IDCORPLIMITCOLLATERAL = @IDCOLL AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDDOCUMENTITEM = @IDDI AND IDPARTNER = @IDP";

				string vQueryInsertToIdCorpLimitCollPartnerRelWSubl = @"INSERT INTO ID_CORPLIMITCOLLPARTNERREL (IDCORPLIMITCOLLPARTNERREL, IDCORPLIMITCOLLATERAL, IDPARTNER, IDDOCUMENTITEM, IDCORPSUBLIMIT, VALUE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
										VALUES (ID_CORPLIMITCOLLPARTNERREL_SEQ.NEXTVAL, @IDCOLL, @IDP, @IDDI, @IDSL, @V, @NOW, TO_DATE('1.1.2999','DD.MM.YYYY'), @U, @NOW)";

				string vQueryUpdateIdCorpLimitCollPartnerRelWSubl = @"UPDATE ID_CORPLIMITCOLLPARTNERREL SET VALIDTO = @BEF, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
										WHERE IDCORPLIMITCOLLATERAL = @IDCOLL AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDDOCUMENTITEM = @IDDI AND IDCORPSUBLIMIT = @IDSL AND IDPARTNER = @IDP";

				string vQueryUpdateValueWSubl = @"SELECT COUNT(1) FROM ID_CORPLIMITCOLLPARTNERREL WHERE VALUE = @V
										AND IDCORPLIMITCOLLATERAL = @IDCOLL AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDDOCUMENTITEM = @IDDI AND IDCORPSUBLIMIT = @IDSL AND IDPARTNER = @IDP";

				// Current rows that hold a value but are missing from the incoming list (matched
				// on collateral, item, partner and sublimit) are closed. Equals on the nullable
				// sublimit treats two nulls as a match.
				List<CollSheetLimitPartnerValue> vExistingColsheetValues = GetCollSheetValues(db, idDocument);
				foreach (CollSheetLimitPartnerValue actVal in vExistingColsheetValues)
				{
					if(actVal.Value != null)
					{
						if (!collSheetValues.Exists(v => v.IdCollateral.Equals(actVal.IdCollateral) && v.IdDocumentItem.Equals(actVal.IdDocumentItem) && v.IdPartner.Equals(actVal.IdPartner) && v.IdSublimit.Equals(actVal.IdSublimit)))
						{
							ParameterCollection pcToDelete = new ParameterCollection(db);
							pcToDelete.AddLong("IDDI", actVal.IdDocumentItem);
							pcToDelete.AddLong("IDCOLL", actVal.IdCollateral);
							pcToDelete.AddLong("IDP", actVal.IdPartner);
							pcToDelete.AddDateTime("BEF", vNowMinus1);
							pcToDelete.AddDateTime("NOW", vNow);
							pcToDelete.AddString("U", user);

							if (actVal.IdSublimit != null)
							{
								pcToDelete.AddLong("IDSL", actVal.IdSublimit);
								db.ExecuteNonQuery(vQueryUpdateIdCorpLimitCollPartnerRelWSubl, pcToDelete);
							}
							else
							{
								db.ExecuteNonQuery(vQueryUpdateIdCorpLimitCollPartnerRel, pcToDelete);
							}
						}
					}
				}

				// Incoming entries with a null Value are skipped. If exactly one current row has
				// the same key and value, the entry is unchanged. Any other count means new,
				// changed or duplicated, and all matching current rows are closed before one new
				// row is inserted. Example: stored 500, incoming 600 gives count 0, so the old row
				// closes and 600 is inserted.
				foreach (CollSheetLimitPartnerValue valJson in collSheetValues)
				{
					if(valJson.Value != null)
					{
						ParameterCollection pcToUpdate = new ParameterCollection(db);
						pcToUpdate.AddLong("IDDI", valJson.IdDocumentItem);
						pcToUpdate.AddLong("IDCOLL", valJson.IdCollateral);
						pcToUpdate.AddLong("IDP", valJson.IdPartner);
						pcToUpdate.AddDecimal("V", valJson.Value);
						pcToUpdate.AddDateTime("NOW", vNow);

						long vCount;

						if (valJson.IdSublimit != null)
						{
							pcToUpdate.AddLong("IDSL", valJson.IdSublimit);
							vCount = db.GetLongResult(vQueryUpdateValueWSubl, pcToUpdate);
						}
						else
						{
							vCount = db.GetLongResult(vQueryUpdateValue, pcToUpdate);
						}
						
						if (vCount != 1)
						{
							ParameterCollection pcToDelete = new ParameterCollection(db);
							pcToDelete.AddLong("IDDI", valJson.IdDocumentItem);
							pcToDelete.AddLong("IDCOLL", valJson.IdCollateral);
							pcToDelete.AddLong("IDP", valJson.IdPartner);
							pcToDelete.AddDateTime("BEF", vNowMinus1);
							pcToDelete.AddDateTime("NOW", vNow);
							pcToDelete.AddString("U", user);

							if (valJson.IdSublimit != null)
							{
								pcToDelete.AddLong("IDSL", valJson.IdSublimit);
								db.ExecuteNonQuery(vQueryUpdateIdCorpLimitCollPartnerRelWSubl, pcToDelete);
							}
							else
							{
								db.ExecuteNonQuery(vQueryUpdateIdCorpLimitCollPartnerRel, pcToDelete);
							}

							ParameterCollection pcToInsert = new ParameterCollection(db);
							pcToInsert.AddLong("IDDI", valJson.IdDocumentItem);
							pcToInsert.AddLong("IDCOLL", valJson.IdCollateral);
							pcToInsert.AddLong("IDP", valJson.IdPartner);
							pcToInsert.AddDecimal("V", valJson.Value);
							pcToInsert.AddDateTime("NOW", vNow);
							pcToInsert.AddString("U", user);
							
							if (valJson.IdSublimit != null)
							{
								pcToInsert.AddLong("IDSL", valJson.IdSublimit);
								db.ExecuteNonQuery(vQueryInsertToIdCorpLimitCollPartnerRelWSubl, pcToInsert);
							}
							else
							{
								db.ExecuteNonQuery(vQueryInsertToIdCorpLimitCollPartnerRel, pcToInsert);
							}
						}
					}
				}

				vStage = "partnerLimitValueList";

				string vQueryInsertIdCorpLimitCollPartnerRel = @"INSERT INTO ID_CORPLIMITCOLLPARTNERREL (IDCORPLIMITCOLLPARTNERREL, IDDOCUMENTITEM, IDPARTNER, VALUE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
								VALUES (ID_CORPLIMITCOLLPARTNERREL_SEQ.NEXTVAL, @IDDI, @IDP, @V, @NOW, TO_DATE('1.1.2999','DD.MM.YYYY'), @U, @NOW)";

				string vQueryUpdateIdCorpLimitCollPartnerRel_Part = @"UPDATE ID_CORPLIMITCOLLPARTNERREL SET VALIDTO = @BEF, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
								WHERE IDCORPLIMITCOLLATERAL IS NULL AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDDOCUMENTITEM = @IDDI AND IDPARTNER = @IDP";

				string vQueryUpdateValue_Part = @"SELECT COUNT(1) FROM ID_CORPLIMITCOLLPARTNERREL WHERE VALUE = @V
								AND IDCORPLIMITCOLLATERAL IS NULL AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDDOCUMENTITEM = @IDDI AND IDPARTNER = @IDP";

				string vQueryInsertIdCorpLimitCollPartnerRelWSubl_Part = @"INSERT INTO ID_CORPLIMITCOLLPARTNERREL (IDCORPLIMITCOLLPARTNERREL, IDDOCUMENTITEM, IDPARTNER, IDCORPSUBLIMIT, VALUE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
								VALUES (ID_CORPLIMITCOLLPARTNERREL_SEQ.NEXTVAL, @IDDI, @IDP, @IDSL, @V, @NOW, TO_DATE('1.1.2999','DD.MM.YYYY'), @U, @NOW)";

				string vQueryUpdateIdCorpLimitCollPartnerRelWSubl_Part = @"UPDATE ID_CORPLIMITCOLLPARTNERREL SET VALIDTO = @BEF, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
								WHERE IDCORPLIMITCOLLATERAL IS NULL AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDDOCUMENTITEM = @IDDI AND IDCORPSUBLIMIT = @IDSL AND IDPARTNER = @IDP";

				string vQueryUpdateValueWSubl_Part = @"SELECT COUNT(1) FROM ID_CORPLIMITCOLLPARTNERREL WHERE VALUE = @V
								AND IDCORPLIMITCOLLATERAL IS NULL AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDDOCUMENTITEM = @IDDI AND IDCORPSUBLIMIT = @IDSL AND IDPARTNER = @IDP";

				// Existing partner values are read through GetLimitProductList with vNow, from
				// rows whose PARTNERVALUE_CLIENT is set. Those reads go through the same db inside
				// this transaction.
				DataTable dt = GetLimitProductList(db, idDocument, vNow);
				List<CollSheetLimitPartnerValue> vPartnerLimitValueListFromDb = new List<CollSheetLimitPartnerValue>();
				foreach (DataRow r in dt.Rows)
				{
					if (r["PARTNERVALUE_CLIENT"] != DBNull.Value)
					{
						CollSheetLimitPartnerValue vValue = new CollSheetLimitPartnerValue();
						vValue.IdDocumentItem = Convert.ToInt64(r["IDDOCUMENTITEM"].ToString());
						if (r["IDCORPSUBLIMIT"] != System.DBNull.Value)
						{
							vValue.IdSublimit = Convert.ToInt64(r["IDCORPSUBLIMIT"].ToString());
						}
						vValue.IdPartner = Convert.ToInt64(r["IDPARTNER"].ToString());
						vValue.Value = Convert.ToDecimal(r["PARTNERVALUE_CLIENT"].ToString());

						vPartnerLimitValueListFromDb.Add(vValue);
					}
				}

				foreach (CollSheetLimitPartnerValue actVal in vPartnerLimitValueListFromDb)
                {
					// Only the key is compared. An incoming entry with a null Value still keeps
					// its stored row open, because it matches here and the loop below skips it.
					if (!partnerLimitValues.Exists(v => v.IdDocumentItem.Equals(actVal.IdDocumentItem) && v.IdPartner.Equals(actVal.IdPartner) && v.IdSublimit.Equals(actVal.IdSublimit)))
					{
						ParameterCollection pcToDelete = new ParameterCollection(db);
						pcToDelete.AddLong("IDDI", actVal.IdDocumentItem);
						pcToDelete.AddLong("IDP", actVal.IdPartner);
						pcToDelete.AddDateTime("NOW", vNow);
						pcToDelete.AddString("U", user);
						pcToDelete.AddDateTime("BEF", vNowMinus1);

						if (actVal.IdSublimit != null)
						{
							pcToDelete.AddLong("IDSL", actVal.IdSublimit);
							db.ExecuteNonQuery(vQueryUpdateIdCorpLimitCollPartnerRelWSubl_Part, pcToDelete);
						}
						else
						{
							db.ExecuteNonQuery(vQueryUpdateIdCorpLimitCollPartnerRel_Part, pcToDelete);
						}
					}
				}

				foreach (CollSheetLimitPartnerValue valJson in partnerLimitValues)
                {
					if(valJson.Value != null)
					{
						ParameterCollection pcToUpdate = new ParameterCollection(db);
						pcToUpdate.AddLong("IDDI", valJson.IdDocumentItem);
						pcToUpdate.AddLong("IDP", valJson.IdPartner);
						pcToUpdate.AddDecimal("V", valJson.Value);
						pcToUpdate.AddDateTime("NOW", vNow);

						long vCount;

						if (valJson.IdSublimit != null)
						{
							pcToUpdate.AddLong("IDSL", valJson.IdSublimit);
							vCount = db.GetLongResult(vQueryUpdateValueWSubl_Part, pcToUpdate);
						}
						else
						{
							vCount = db.GetLongResult(vQueryUpdateValue_Part, pcToUpdate);
						}

						if (vCount != 1)
						{
							ParameterCollection pcToDelete = new ParameterCollection(db);
							pcToDelete.AddLong("IDDI", valJson.IdDocumentItem);
							pcToDelete.AddLong("IDP", valJson.IdPartner);
							pcToDelete.AddDateTime("NOW", vNow);
							pcToDelete.AddString("U", user);
							pcToDelete.AddDateTime("BEF", vNowMinus1);

							if (valJson.IdSublimit != null)
							{
								pcToDelete.AddLong("IDSL", valJson.IdSublimit);
								db.ExecuteNonQuery(vQueryUpdateIdCorpLimitCollPartnerRelWSubl_Part, pcToDelete);
							}
							else
							{
								db.ExecuteNonQuery(vQueryUpdateIdCorpLimitCollPartnerRel_Part, pcToDelete);
							}

							ParameterCollection pcToInsert = new ParameterCollection(db);
							pcToInsert.AddLong("IDDI", valJson.IdDocumentItem);
							pcToInsert.AddLong("IDP", valJson.IdPartner);
							pcToInsert.AddDecimal("V", valJson.Value);
							pcToInsert.AddDateTime("NOW", vNow);
							pcToInsert.AddString("U", user);

							if (valJson.IdSublimit != null)
							{
								pcToInsert.AddLong("IDSL", valJson.IdSublimit);
								db.ExecuteNonQuery(vQueryInsertIdCorpLimitCollPartnerRelWSubl_Part, pcToInsert);
							}
							else
							{
								db.ExecuteNonQuery(vQueryInsertIdCorpLimitCollPartnerRel, pcToInsert);
							}
						}
					}
				}

				vStage = "documentCollateralValueDictionary";

				// string.Format inserts either a parameter name or the literal NULL. A field
				// missing from the input is therefore written as NULL, and only the parameters
				// actually used are added.
				string vQueryUpdateCollateral = @"UPDATE ID_CORPLIMITCOLLATERAL SET EXPECTEDVALUE = {0}, DISCOUNT = {1}, IDRATINGDISCOUNT = {2}, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDCORPLIMITCOLLATERAL = @IDCOLL";
				foreach (DocumentCollateralValue val in documentCollateralValueList)
				{
					string query = string.Format(vQueryUpdateCollateral,
							val.ExpectedValue != null ? "@V" : "NULL",
							val.Discount != null ? "@D" : "NULL",
							val.IdRatingDiscount != null ? "@IRV" : "NULL");

					ParameterCollection pcToUpdate = new ParameterCollection(db);
					pcToUpdate.AddLong("IDCOLL", val.IdCorpLimitCollateral);
					if (val.ExpectedValue != null) { pcToUpdate.AddDecimal("V", val.ExpectedValue); }
					if (val.Discount != null) { pcToUpdate.AddDecimal("D", val.Discount); }
					if (val.IdRatingDiscount != null) { pcToUpdate.AddLong("IRV", val.IdRatingDiscount); }
					pcToUpdate.AddDateTime("NOW", vNow);
					pcToUpdate.AddString("U", user);

					db.ExecuteNonQuery(query, pcToUpdate);
				}

				vStage = "deleteWcvUnsecured";

				// Clearing the computed figures inside the transaction means a failed save leaves
				// them as they were.
				DeleteWcvArl(db, idDocument);

				db.CommitTransaction();
			}
			catch (Exception ex)
			{
				vRetVal = false;
				db.RollbackTransaction();
				log.Error(string.Format("SaveCollSheetValues ERROR in {0}: {1}", vStage, ex.Message), ex);
			}

			return vRetVal;
		}

		/// <summary>
		/// Writes WCV and unsecured figures for limits, sublimits and partners, then recalculates
		/// ARL, all in one transaction on db. wfDb is used only to read the active step group
		/// template.
		/// </summary>
		public static bool SaveWcvUnsecured(DBLib db, DBLib wfDb, long idDocument, List<CollSheetWcvUnsecured> values, string user)
		{
			bool vRetVal = true;

			db.BeginTransaction();

			DateTime vNow = DateTime.Now;
			string vStage = "Limits";

			try
			{
				string vQuery = @"SELECT COLLATERAL FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = @IDDI";

				string vQueryUpdateLimit = @"UPDATE ID_CORPLIMITPROPERTY SET COLLATERAL = @WCVEUR, WCV_CZK = @WCVCZK, UNSECURED = @UNS WHERE IDDOCUMENTITEM = @IDDI";

				long vIdFolder = isrFolder.GetIdFolderOfDocument(db, idDocument);
				// A limit's COLLATERAL change is recorded as a shift when the folder is past its
				// first approval procedure, or past its first in-business instance, and the limit
				// is not new in that shift.
				bool vIsNotFirstApprovalProcedure = !isrEssApprovalFolder.IsFirstApprovalProcedure(db, vIdFolder);
				bool vIsNotFirstInbusiness = !isrEssApprovalFolder.IsFolderFirstInBusiness(db, vIdFolder);
				long vIdStepGroupTemplateToUpdateShift = 0;

				// The step group template ID is 3 under SGTE/005 and 2 under any other template.
				// It stays 0 when the folder is first in business, and then it is never used.
				if (vIsNotFirstInbusiness)
				{
					bool vIsSGT005 = isrFolder.GetActiveStepGroupTemplateCode(db, wfDb, vIdFolder) == "SGTE/005";

					if(vIsSGT005)
                    {
						vIdStepGroupTemplateToUpdateShift = 3;
                    }
                    else
                    {
						vIdStepGroupTemplateToUpdateShift = 2;
                    }
				}
					

				object vOld = null;
				foreach (CollSheetWcvUnsecured actValue in values.FindAll(v => v.ObjectType == WcvObjectType.LIMIT))
				{
					// Both flags are worked out per limit. The old COLLATERAL value must be read
					// before the update below overwrites it.
					bool vIsUpdateShiftPrevAP = vIsNotFirstApprovalProcedure && !isrLimit.IsNewLimitInShift(db, actValue.IdObject, isrLimit.SHIFTTYPE_BIG);
					bool vIsUpdateShiftInstanceInBusiness = vIsNotFirstInbusiness && !isrLimit.IsNewLimitInShift(db, actValue.IdObject, vIdStepGroupTemplateToUpdateShift);

					if (vIsUpdateShiftPrevAP||  vIsUpdateShiftInstanceInBusiness)
					{
						ParameterCollection pcOld = new ParameterCollection(db);
						pcOld.AddLong("IDDI", actValue.IdObject);
						vOld = db.GetResult(vQuery, pcOld);
					}

					// COLLATERAL stores the WCV converted to EUR at the current rate and rounded
					// to 2 decimals. WCV_CZK keeps the CZK amount.
					decimal vWcvCzkEur = CurrencyRate.GetCZKInEUR(db, actValue.WcvCzk, vNow);

					ParameterCollection pcToUpdate = new ParameterCollection(db);
					pcToUpdate.AddLong("IDDI", actValue.IdObject);
					pcToUpdate.AddDecimal("WCVEUR", Decimal.Round(vWcvCzkEur, 2));
					pcToUpdate.AddDecimal("WCVCZK", actValue.WcvCzk);
					// For limits and sublimits, UNSECURED stores Value2 minus WCV. Example: Value2
					// 1,000,000 and WCV 250,000 store 750,000.
					pcToUpdate.AddDecimal("UNS", actValue.Value2 - actValue.WcvCzk);

					db.ExecuteNonQuery(vQueryUpdateLimit, pcToUpdate);

					if (vIsUpdateShiftPrevAP || vIsUpdateShiftInstanceInBusiness)
                    {
						isrLimit.SetPropertyShift(db, idDocument, vIsUpdateShiftPrevAP, vIsUpdateShiftInstanceInBusiness, isrLimit.GetShiftProperty(db, "ID_CORPLIMITPROPERTY", actValue.IdObject), "ID_CORPLIMITPROPERTY", "COLLATERAL", actValue.IdObject, vIdStepGroupTemplateToUpdateShift, "N", vOld, vWcvCzkEur);
                    }
				}

				vStage = "Sublimits";

				vQueryUpdateLimit = @"UPDATE ID_CORPSUBLIMIT SET WCV_CZK = @WCVCZK, UNSECURED = @UNS WHERE IDCORPSUBLIMIT = @IDSL";

				foreach (CollSheetWcvUnsecured actValue in values.FindAll(v => v.ObjectType == WcvObjectType.SUBLIMIT))
				{
					ParameterCollection pcToUpdate = new ParameterCollection(db);
					pcToUpdate.AddLong("IDSL", actValue.IdObject);
					pcToUpdate.AddDecimal("WCVCZK", actValue.WcvCzk);
					pcToUpdate.AddDecimal("UNS", actValue.Value2 - actValue.WcvCzk);

					db.ExecuteNonQuery(vQueryUpdateLimit, pcToUpdate);
				}

				vStage = "Partners";

				long vIdNrd = isrFolder.GetFolderDocumentId(db, isrFolder.GetIdFolderOfDocument(db, idDocument), false, "C_NRD/001");

				// Every partner row of the C_NRD/001 document is cleared first, so partners
				// missing from values end with nulls instead of stale figures.
				vQueryUpdateLimit = @"UPDATE RM_DOCUMENTITEMEX SET RATINGREV_WCV = NULL, WCV_CZK = NULL, UNSECURED = NULL WHERE IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDNRD)";

				ParameterCollection pcNew = new ParameterCollection(db);
				pcNew.AddLong("IDNRD", vIdNrd);
				db.ExecuteNonQuery(vQueryUpdateLimit, pcNew);

				vQueryUpdateLimit = @"UPDATE RM_DOCUMENTITEMEX SET RATINGREV_WCV = @WCVPERC, WCV_CZK = @WCVCZK, UNSECURED = @UNS WHERE IDPARTNER = @IDP AND IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDNRD)";

				foreach (CollSheetWcvUnsecured actValue in values.FindAll(v => v.ObjectType == WcvObjectType.PARTNER))
				{
					// RATINGREV_WCV is WCV as a percentage of Value2, rounded to 2 decimals, or 0
					// when Value2 is not positive. Example: 250,000 of 1,000,000 gives 25.00. For
					// partners, UNSECURED stores Value2 itself.
					decimal vWcvPerc = Decimal.Round(actValue.Value2 > 0 ? Decimal.Divide(new Decimal(100.0) * actValue.WcvCzk, actValue.Value2) : new Decimal(0.0), 2);

					ParameterCollection pcToUpdate = new ParameterCollection(db);
					pcToUpdate.AddLong("IDP", actValue.IdObject);
					pcToUpdate.AddLong("IDNRD", vIdNrd);
					pcToUpdate.AddDecimal("WCVPERC", vWcvPerc);
					pcToUpdate.AddDecimal("WCVCZK", actValue.WcvCzk);
					pcToUpdate.AddDecimal("UNS", actValue.Value2);

					db.ExecuteNonQuery(vQueryUpdateLimit, pcToUpdate);
				}

				vStage = "ARL";

				// Called with the same db before CommitTransaction, so an exception here sends
				// control to the catch and rolls back the updates above.
				isrCap.CountRbczArl(db, idDocument, user, false);

				db.CommitTransaction();
			}
			catch (Exception ex)
			{
				vRetVal = false;
				db.RollbackTransaction();
				log.Error(string.Format("SaveCollSheetValues ERROR in {0}: {1}", vStage, ex.Message), ex);
			}

			return vRetVal;
		}

		/// <summary>
		/// Finds the document of one limit item and clears WCV and ARL for that whole document, not
		/// only for the item.
		/// </summary>
		public static void DeleteWcvLimit(DBLib db, long idDocumentItem)
        {
			string vQuery = @"SELECT IDDOCUMENT FROM RM_DOCUMENTITEM WHERE IDDOCUMENTITEM = @IDDI";
			ParameterCollection pc = new ParameterCollection(db);
			pc.AddLong("IDDI", idDocumentItem);
			long vIdDocument = db.GetLongResult(vQuery, pc);

			DeleteWcvArl(db, vIdDocument);
		}

		/// <summary>
		/// Clears the stored WCV figures of the document's limits, the automatic RBCZ ARL, and the
		/// partner figures of the folder's C_NRD/001 document. It starts no transaction of its own
		/// and runs in the caller's.
		/// </summary>
		public static void DeleteWcvArl(DBLib db, long idDocument)
		{
			string vQuery = @"UPDATE ID_CORPLIMITPROPERTY SET COLLATERAL = NULL, WCV_CZK = NULL, UNSECURED = NULL WHERE IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDD)";
			ParameterCollection pcNew = new ParameterCollection(db);
			pcNew.AddLong("IDD", idDocument);
			db.ExecuteNonQuery(vQuery, pcNew);

			vQuery = @"UPDATE ID_ARL SET NEWARL_AUT = NULL WHERE IDDOCUMENT = @ID AND SECTION = 'RBCZ'";
			pcNew = new ParameterCollection(db);
			pcNew.AddLong("ID", idDocument);
			db.ExecuteNonQuery(vQuery, pcNew);

			long vIdFolder = isrFolder.GetIdFolderOfDocument(db, idDocument);
			long vIdNrd = isrFolder.GetFolderDocumentId(db, vIdFolder, false, "C_NRD/001");
			vQuery = @"UPDATE RM_DOCUMENTITEMEX SET RATINGREV_WCV = NULL, WCV_CZK = NULL, UNSECURED = NULL WHERE IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDD)";
			pcNew = new ParameterCollection(db);
			pcNew.AddLong("IDD", vIdNrd);
			db.ExecuteNonQuery(vQuery, pcNew);
		}

		/// <summary>
		/// True when there is nothing left to compute: either the document has no valid
		/// collaterals, or every RBCZ limit in scope has a WCV_CZK.
		/// </summary>
		public static bool IsCalculatedWcvUnsecured(DBLib db, long idDocument)
		{
			string vQuery = @"SELECT COUNT(1) FROM ID_CORPLIMITCOLLATERAL C WHERE C.IDDOCUMENT = @IDDOC AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO";
			ParameterCollection paramCol = new ParameterCollection(db);
			paramCol.AddLong("IDDOC", idDocument);
			paramCol.AddDateTime("NOW", System.DateTime.Now);
			if (db.GetLongResult(vQuery, paramCol) == 0)
			{
				return true;
			}
			// The limit scope matches GetLimitProductList (not deleted, no relation, no category-6
			// product, RBCZ section), so a limit is counted only if the sheet would show it
			// without a WCV_CZK.
			vQuery = @"SELECT COUNT(1) FROM ID_CORPLIMITPROPERTY CP JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENTITEM = CP.IDDOCUMENTITEM
					WHERE DI.IDDOCUMENTITEMSTATETYPE <> 4 AND DI.IDDOCUMENT = @IDD AND CP.WCV_CZK IS NULL AND CP.IDLIMITRELATION IS NULL
					AND CP.IDPRODUCT NOT IN (SELECT IDPRODUCT FROM ID_PRODUCTCATEGORY WHERE IDPRODUCTCATEGORYTYPE = 6 AND @NOW BETWEEN VALIDFROM AND VALIDTO)
					AND (SELECT STRINGVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')) = 'RBCZ'";
			paramCol = new ParameterCollection(db);
			paramCol.AddLong("IDD", idDocument);
			paramCol.AddDateTime("NOW", System.DateTime.Now);
			return db.GetLongResult(vQuery, paramCol) == 0;
		}

		/// <summary>
		/// IS_NEW_CS is read as 'N' when it is null, so only an explicit 'Y' marks the new sheet.
		/// </summary>
		public static bool IsNewCollSheet(DBLib db, long idDocument)
		{
			string vQueryForCheck = @"SELECT NVL(IS_NEW_CS, 'N') FROM RM_DOCUMENTEX WHERE IDDOCUMENT = @IDDOC";
			ParameterCollection vParamCol = new ParameterCollection(db);
			vParamCol.AddLong("IDDOC", idDocument);

			return db.GetResult(vQueryForCheck, vParamCol) == "Y";
		}

		/// <summary>
		/// Sets the new-sheet flag. It is never reset here, and the update does nothing if the
		/// document has no RM_DOCUMENTEX row.
		/// </summary>
		public static void SetNewCollSheet(DBLib db, long idDocument)
		{
			string vQuery = @"UPDATE RM_DOCUMENTEX SET IS_NEW_CS = 'Y' WHERE IDDOCUMENT = @IDDOC";
			ParameterCollection vParamCol = new ParameterCollection(db);
			vParamCol.AddLong("IDDOC", idDocument);

			db.ExecuteNonQuery(vQuery, vParamCol);
		}

		/// <summary>
		/// Renumbers ITEMORDER from 1 in the table's row order. Example: three rows get 1, 2 and 3.
		/// </summary>
		public static void UpdateDocumentCollaterals(DBLib db, DataTable documentCollateralDataTable)
		{
			// BeginTransaction returns whether this call opened the transaction. Commit and
			// rollback happen only in that case, so a caller's transaction stays under the
			// caller's control. Errors are rethrown wrapped.
			bool beginTransaction = db.BeginTransaction();
			try
			{
				for (int i = 0; i < documentCollateralDataTable.Rows.Count; i++)
				{
					ParameterCollection pc = new ParameterCollection(db);
					pc.AddInt("ITEMORDER", i + 1);

					decimal idCorpLimitCollateral = Convert.ToDecimal(documentCollateralDataTable.Rows[i]["IDCORPLIMITCOLLATERAL"]);

					pc.AddDecimal("IDCORPLIMITCOLLATERAL", idCorpLimitCollateral);

					db.ExecuteNonQuery(@"UPDATE ID_CORPLIMITCOLLATERAL SET ITEMORDER=@ITEMORDER 
									   WHERE IDCORPLIMITCOLLATERAL=@IDCORPLIMITCOLLATERAL", pc);
				}

				if (beginTransaction)
					db.CommitTransaction();
			}
			catch (Exception e)
			{
				if (beginTransaction)
					db.RollbackTransaction();
				throw new Exception(e.Message, e);
			}
		}

		/// <summary>
		/// Looks for a LIMIT-COLLATERAL relationship between the two items that is valid now.
		/// </summary>
		public static bool GetLimitCollateralRelNew(DBLib db, long IdDocumentItemLimit, long IdDocumentItemCollateral)
		{
			string vQuery = @"SELECT R.IDDOCITEMRELATIONSHIP, R.VALID, R.PRINTABLE AS MARK 
							FROM RM_DOCITEMRELATIONSHIP R
							WHERE R.IDDOCUMENTITEM1 = @IDIL
								AND R.IDDOCUMENTITEM2 = @IDIC
								AND R.IDDOCITEMRELATIONSHIPTYPE = 
									(SELECT IDDOCITEMRELATIONSHIPTYPE 
									FROM RM_DOCITEMRELATIONSHIPTYPE 
									WHERE CODE='LIMIT-COLLATERAL')
								AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";

			ParameterCollection pc = new ParameterCollection(db);
			pc.AddLong("IDIL", IdDocumentItemLimit);
			pc.AddLong("IDIC", IdDocumentItemCollateral);
			pc.AddDateTime("NOW", System.DateTime.Now);

			DataTable vDt = new DataTable();
			db.FillDataTable(vDt, vQuery, pc);

			// No row gives false. Only the first row's VALID flag is checked, and it must be 'Y'.
			return vDt.Rows.Count != 0 && vDt.Rows[0]["Valid"].ToString() == "Y";
		}

		public static void UpdateIdZajisteniInCollateral(DBLib db, long aIdCorpLimitColl, long aIdZajisteni)
		{
			string vQuery = @"UPDATE ID_CORPLIMITCOLLATERAL SET IDZAJISTENI = @IDZAJISTENI WHERE IDCORPLIMITCOLLATERAL = @IDCLC";

			ParameterCollection pc = new ParameterCollection(db);
			pc.AddLong("IDZAJISTENI", aIdZajisteni);
			pc.AddLong("IDCLC", aIdCorpLimitColl);

			db.ExecuteNonQuery(vQuery, pc);
		}

		/// <summary>
		/// Builds a jagged matrix where the first index is the collateral row and the second the
		/// limit row, in the tables' row order. WriteInfoToKZFromESS relies on this alignment. One
		/// query runs per pair, so 5 collaterals and 20 limit rows make 100 queries.
		/// </summary>
		public static bool[][] GetLimitCollateralRelations(DBLib db, DataTable Limits, DataTable Collaterals)
		{
			int vLimitCount = Limits.Rows.Count;
			int vCollateralCount = Collaterals.Rows.Count;
			bool[][] vRelations = new bool[vCollateralCount][];

			for (int i = 0; i < vCollateralCount; i++)
			{
				vRelations[i] = new bool[vLimitCount];

				for (int j = 0; j < vLimitCount; j++)
				{
					string vQueryForRelations = @"SELECT COUNT(1)
										FROM ID_CORPLIMITCOLLATERALREL 
										WHERE IDCORPLIMITCOLLATERAL = @IDCLC 
											AND IDDOCUMENTITEM = @IDDOCITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO";

					ParameterCollection pc = new ParameterCollection(db);
					pc.AddLong("IDCLC", Convert.ToInt64(Collaterals.Rows[i]["IDCORPLIMITCOLLATERAL"].ToString()));
					pc.AddLong("IDDOCITEM", Convert.ToInt64(Limits.Rows[j]["IDDOCUMENTITEM"].ToString()));
					pc.AddDateTime("NOW", DateTime.Now);

					// A limit row with a sublimit matches only relations on that sublimit. A row
					// without one matches any valid relation of the item, whatever its sublimit.
					if (!string.IsNullOrEmpty(Limits.Rows[j]["IDCORPSUBLIMIT"].ToString()))
					{
						vQueryForRelations += " AND IDCORPSUBLIMIT = @IDSL";
						pc.AddLong("IDSL", Convert.ToInt64(Limits.Rows[j]["IDCORPSUBLIMIT"].ToString()));
					}
					vRelations[i][j] = db.GetLongResult(vQueryForRelations, pc) > 0;
				}
			}

			return vRelations;
		}

		/// <summary>
		/// Returns the ID of the valid relation between the collateral and the limit item.
		/// Sublimits are not tested.
		/// </summary>
		public static long GetLimitCollateralRelation(DBLib db, long aLimit, long aCollateral)
		{
			string vQueryForGettingRelation = @"SELECT IDCORPLIMITCOLLATERALREL
								  FROM ID_CORPLIMITCOLLATERALREL 
								  WHERE IDCORPLIMITCOLLATERAL = @IDCLC 
									AND IDDOCUMENTITEM = @IDDOCITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO";

			ParameterCollection paramCol = new ParameterCollection(db);
			paramCol.AddLong("IDCLC", aCollateral);
			paramCol.AddLong("IDDOCITEM", aLimit);
			paramCol.AddDateTime("NOW", DateTime.Now);

			return db.GetLongResult(vQueryForGettingRelation, paramCol);
		}

		/// <summary>
		/// Takes the folder's C_OLI/001 document and, when a previous main approval procedure
		/// exists, that procedure's approved C_OLI/001 document. It writes the links to the
		/// register, then compares the two sheets and generates collateral tasks. Errors from the
		/// write propagate; errors from the compare and the tasks are only logged.
		/// </summary>
		public static void WriteCsToKzAndGenerateCollateralTask(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdApprovalProcedure, string codeLanguage)
		{
			long vIdPrevAP = isrEssApprovalFolder.GetPreviousIdMainApprovalProcedure(aDb, aIdFolder, aIdApprovalProcedure);

			long vCurrIdDoc = isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_OLI/001");

			long? vPrevIdDoc = null;
			if (vIdPrevAP > 0)
			{
				vPrevIdDoc = isrFolder.GetApprovedDocumentId(aDb, aIdFolder, vIdPrevAP, "C_OLI/001");
			}

			WriteInfoToKZFromESS(aDb, aWfDb, vCurrIdDoc, vPrevIdDoc, aIdFolder, codeLanguage);

			// Without a previous procedure there is nothing to compare, so no task is generated.
			if (vIdPrevAP > 0)
			{
				try
				{
					ParameterCollection vParamCol = new ParameterCollection(aDb);
					vParamCol.AddLong("aIdDocCurr", vCurrIdDoc);
					vParamCol.AddLong("aIdDocPrev", vPrevIdDoc);

					var vRetvalParam = vParamCol.Add("aRetVal", System.Int64.MinValue);
					vRetvalParam.Direction = ParameterDirection.Output;

					aDb.ExecuteProcedure("RM_Corporate_pkg.CompareCS", vParamCol);

					bool vIsSomethingChanged = Convert.ToInt64(vRetvalParam.Value) == 1;

					long vIdUser = isrEssApprovalFolder.GetLastFolderAM(aDb, aWfDb, aIdFolder); //v atributu Vlastník úkolu bude zůstavat AM
					GenerateSetCollateralTask(aDb, aIdFolder, aIdApprovalProcedure, vIdUser, vIsSomethingChanged);
				}
				catch (Exception ex)
				{
					log.Error(ex);
				}
			}
		}

		/// <summary>
		/// For each financed partner of the approval procedure, runs the task procedure. With aGen
		/// false it runs only for partners that have no collateral task yet, and as review only.
		/// </summary>
		public static void GenerateSetCollateralTask(DBLib aDB, long aIdFolder, long aIdApprovalProcedure, long aIdOwner, bool aGen)
		{
			DataTable vPartners = isrEssApprovalFolder.GetAPFinancedPartners(aDB, aIdApprovalProcedure);

			foreach (DataRow vPartner in vPartners.Rows)
			{
				// With aGen true every partner gets a full task, even one that already has a task.
				if (aGen || !isrCollateralSheet.ExistsCollateralTask(aDB, Convert.ToInt64(vPartner["IDPARTNER"])))
				{
						ParameterCollection paramCol = new ParameterCollection(aDB);

					paramCol.AddLong("aIdFolder", aIdFolder);
					paramCol.AddString("aReviewOnly", !aGen ? "Y" : "N");
					paramCol.AddLong("aIdPartner", Convert.ToInt64(vPartner["IDPARTNER"]));
					paramCol.AddLong("aIdOwner", aIdOwner);
					paramCol.AddLong("aIdUser", UserIdentity.Current.IdUser);
					paramCol.AddString("aUser", UserIdentity.Current.ShortName);
					paramCol.AddDateTime("aNow", DateTime.Now);

					// The MinValue seeds are replaced by the procedure's outputs: the task ID, the
					// step ID and the result code.
					var idTask = paramCol.Add("aIdTask", System.Int64.MinValue);
					idTask.Direction = ParameterDirection.Output;
					var idStepParam = paramCol.Add("aIdStep", System.Int64.MinValue);
					idStepParam.Direction = ParameterDirection.Output;
					var result = paramCol.Add("aResult", System.Int64.MinValue);
					result.Direction = ParameterDirection.Output;

					aDB.ExecuteProcedure("RM_Task_pkg.GenerateSetCollateralTaskNew", paramCol);

					var lcActionResult = (LCActionResult)Convert.ToInt32(result.Value);
					int idTsk = Convert.ToInt32(idTask.Value);
					int idStp = Convert.ToInt32(idStepParam.Value);

					// A task that moved on successfully sends the NEXT notice. Any other result is
					// logged with all inputs.
					if (lcActionResult == LCActionResult.mStepSuccessful)
					{
						TaskStepAction.SendMailNotifyInfo(idTsk, idStp, "NEXT");
					}
					else
					{
						// Errors in logging or mailing are caught by the empty catch, so the loop
						// goes on with the next partner.
						try
						{
							string m = $"GenerateSetCollateralTask: IdTask={idTsk}, idstep={idStp}, idOwner={aIdOwner}, idUser={UserIdentity.Current.IdUser}, User={UserIdentity.Current.ShortName}, idFolder={aIdFolder}, LCActionResult(MoveOnNextStep)={lcActionResult} ";
							log.Error(m);
							// When no next step exists, the current user is emailed a link to the
							// task detail. The slash check keeps the relative path from joining
							// the base URL without a separator.
							if (lcActionResult == LCActionResult.mStepNotFound)
							{
								string appUrl = Lib.GetServerAppUrl();
								if (appUrl[appUrl.Length - 1] != '/')
									appUrl += "/";
								appUrl += "app/MainFrame.aspx?PgUrl=Rcb/TaskDetailView.ascx&IdTab=KU&IdTask=" + idTsk;
								Exception mailSendEx;
								RB.Isor.Common.Services.Mail.SendEmail(cz.belletix.isor.Frame.Db.GetConnectionDB(), "Chyba přiřazení vlastníka úkolu.", string.Format("Úkol se nepodařilo přiřadit oprávněnému řešiteli, zůstal jste vlastníkem úkolu. Akci dokončete manuálně v KÚ.\n\n {0} \n", appUrl), UserIdentity.Current.IdUser, out mailSendEx);
								if (mailSendEx != null)
									log.Error("Send mail with MoveOnNextStep error crashed, because: " + mailSendEx.Message);
							}
						}
						catch { }
					}
				}
			}
		}

		/// <summary>
		/// Pro právě schvalovaný úvěrový návrh odešle data z CS do OK včetně informací o již schválených atributech v předchozím schvalovacím řízení.
		/// </summary>
		/// <param name="aDB">Databáze pro IS</param>
		/// <param name="aWfDB">Databáze pro workflow</param>
		/// <param name="aIdDocument">Souční úvěrový návrh</param>
		/// <param name="aIdDocumentPrev">Předchozí úvěrový návrh</param>
		/// <param name="aIdFolder">Instance schvalovacího řízení</param>
		public static void WriteInfoToKZFromESS(DBLib aDB, DBLib aWfDB, long aIdDocument, long? aIdDocumentPrev, long aIdFolder, string codeLanguage)
		{
			DBLib_Wrapper db = ObjectFactory.DbLibWrapper;
			log.DebugFormat("WriteInfoToKZFromESS IdFolder:{0}, IdDocument:{1}, IdDocumentPrev:{2}", aIdFolder, aIdDocument, aIdDocumentPrev);

			List<string> vKodZajisteni = new List<string>();
			Hashtable vHtKodZaj = new Hashtable();

			List<long> vZajisteniIds = new List<long>();
			Dictionary<long, string> vLimOmezeni = new Dictionary<long, string>();
			// First pass over the current collaterals. It gathers the register IDs to process, the
			// drawing limit per IDZAJISTENI, and the row index of each collateral code.
			DataTable vColls = GetDocumentCollaterals(aDB, aIdDocument);

			for (int i = 0; i < vColls.Rows.Count; i++)
			{
				DataRow drCol = vColls.Rows[i];

				if (drCol["idzajisteni"] != System.DBNull.Value)
				{
					ZajisteniSerializable vZajisteni;
					// Prefers the lookup by collateral code and falls back to the stored
					// IDZAJISTENI when the code is empty.
					if (!string.IsNullOrEmpty(drCol["KODZAJISTENI"].ToString()))
						vZajisteni = KartaZajisteniServices.GetDetailExternalByKodZajisteni(db, aDB, drCol["KODZAJISTENI"].ToString(), codeLanguage);
					else
						vZajisteni = KartaZajisteniServices.GetDetailExternalByIdZajisteni(db, aDB, Convert.ToInt64(drCol["idzajisteni"].ToString()), true, codeLanguage);

					if (!vZajisteniIds.Contains(vZajisteni.Id))
					{
						vZajisteniIds.Add(vZajisteni.Id);
						log.DebugFormat("vZajisteniIds {3} IdFolder:{0}, IdZajisteni:{1}, IdZaj v ESS:{2}", aIdFolder, vZajisteni.Id, drCol["idzajisteni"], vZajisteniIds.Count);
					}

					// Keyed by the sheet's IDZAJISTENI, not by the register's Id. When two rows
					// share one, the first row's DRAWING_LIMIT is kept.
					if (!vLimOmezeni.ContainsKey(Convert.ToInt64(drCol["idzajisteni"])))
						vLimOmezeni.Add(Convert.ToInt64(drCol["idzajisteni"]), drCol["DRAWING_LIMIT"].ToString());
				}

				string vKz = drCol["KodZajisteni"].ToString();

				if (!string.IsNullOrEmpty(vKz.Trim()))
				{
					vKodZajisteni.Add(vKz);
					// Maps a code to its row index in vColls. A later row with the same code
					// overwrites it, so the last index is kept.
					vHtKodZaj[vKz] = i;
				}
			}

			// A rate date is required here because FillLimitDluznik reads LIMITVALUE_CZK, which
			// stays 0 without one.
			DataTable vLimTbl = GetLimitProductList(aDB, aIdDocument, DateTime.Now);

			DataTable vRelation = null;
			// Built from vColls and vLimTbl, so relations[i][j] below needs i to be a vColls row
			// and j a vLimTbl row.
			bool[][] relations = GetLimitCollateralRelations(aDB, vLimTbl, vColls);

			List<long> vLimitsId_Curr = new List<long>();
			List<long> vLimitsId_Prev = new List<long>();

			if (aIdDocumentPrev.HasValue)
			{
				// The previous document is read without a rate date, because only its item IDs and
				// UIDs are used. An item with several rows appears several times in
				// vLimitsId_Prev.
				vRelation = GetLimitProductList(aDB, aIdDocumentPrev.Value, null);
				vRelation.AsEnumerable().ToList().ForEach(x => vLimitsId_Prev.Add(Convert.ToInt64(x["IdDocumentItem"])));
			}

			Hashtable vReltHt = new Hashtable();
			Hashtable vLimitsHtt = new Hashtable();

			for (int i = 0; i < vLimTbl.Rows.Count; i++)
			{
				DataRow drLim = vLimTbl.Rows[i];
				long vIdLimit = Convert.ToInt64(drLim["IdDocumentItem"]);
				vLimitsId_Curr.Add(vIdLimit);

				// An item has one row per partner or sublimit, so this keeps the index of its last
				// row.
				vLimitsHtt[vIdLimit] = i;

				if (aIdDocumentPrev.HasValue)
				{
					string idSublimit = drLim["IDCORPSUBLIMIT"].ToString();
					bool IsSublimit = !String.IsNullOrEmpty(idSublimit);
					// Matches the previous row by LIMIT_UID for plain limit rows and by
					// SUBLIMIT_UID for sublimit rows. vReltHt maps the previous item ID to the
					// current one, and a later match for the same previous ID overwrites the
					// earlier one.
					var drLimExist = vRelation.AsEnumerable().ToList().FirstOrDefault(x =>
						(!IsSublimit && x["LIMIT_UID"].ToString() == drLim["LIMIT_UID"].ToString()) ||
						(IsSublimit && x["SUBLIMIT_UID"].ToString() == drLim["SUBLIMIT_UID"].ToString()));

					if (drLimExist != null)
					{
						long id = Convert.ToInt64(drLimExist["IdDocumentItem"]);
						vReltHt[id] = vIdLimit;
					}
				}
			}

			List<CollLimitsZajisteniLimityDluzniciSimple> vList_LD_ToDelete = new List<CollLimitsZajisteniLimityDluzniciSimple>();
			//Zajištění k odstranění vazby
			List<long> vZajisteniIds_Prev = new List<long>();
			// Second pass, over the previous document's collaterals. It collects register links to
			// remove, once per register ID.
			if (aIdDocumentPrev.HasValue)
			{
				DataTable vCollsPrev = GetDocumentCollaterals(aDB, aIdDocumentPrev.Value);
				foreach (DataRow drCol in vCollsPrev.Rows)
				{
					string vKz = drCol["KodZajisteni"].ToString();

					if (!string.IsNullOrEmpty(vKz.Trim()))
					{
						ZajisteniSerializable vZajisteni = KartaZajisteniServices.GetDetailExternalByKodZajisteni(db, aDB, vKz, codeLanguage);

						if (!vZajisteniIds_Prev.Contains(vZajisteni.Id))
						{
							vZajisteniIds_Prev.Add(vZajisteni.Id);

							List<long> vLD_Ids = new List<long>();

							// When the code is no longer on the current sheet, every still-valid
							// link to a previous-document limit is removed, but only for registers
							// in state A or O.
							if (!vKodZajisteni.Contains(vKz))
							{
								//Smazání vazby u všech zajištění, která je již nemají v CS

								if (vZajisteni.StavZajisteniKod == "A" || vZajisteni.StavZajisteniKod == "O")
								{
									foreach (LimitDluznikSerializable uld in vZajisteni.LimityADluznici)
									{
										if (DateTime.Now < uld.PlatnostDo && vLimitsId_Prev.Contains(uld.IdLimitu.Value))
										{
											vLD_Ids.Add(uld.Id);
										}
									}
								}
							}
							else
							{
								//Protaženo na ostatní limity v NP
								foreach (LimitDluznikSerializable uld in vZajisteni.LimityADluznici)
								{
									// The code is still on the sheet. A valid link to a
									// previous-document limit is removed when that limit has no
									// current counterpart, or when the current sheet no longer
									// relates the collateral to it.
									if (DateTime.Now < uld.PlatnostDo)
									{
										// Našel se aktuální limit
										if (vLimitsId_Prev.Contains(uld.IdLimitu.Value))
										{
											//Zjištěno id limitu v minulém NP
											if (vReltHt[uld.IdLimitu.Value] == null)
											{
												//nenalezen limit v minulém NP, přidá se do kolekce pro smazání
												vLD_Ids.Add(uld.Id);
											}
											else
											{
												// The first index is the current vColls row for this
												// code. The second is the last vLimTbl row of the
												// matched current limit. For a limit with several
												// rows, only that last row's relation is tested.
												long id = Convert.ToInt64(vReltHt[uld.IdLimitu.Value]);
												int vCurrCollIdx = Convert.ToInt32(vLimitsHtt[id]);
												int vPrevCollIdx = Convert.ToInt32(vHtKodZaj[vKz]);

												if (!relations[vPrevCollIdx][vCurrCollIdx])
												{
													vLD_Ids.Add(uld.Id);
												}
											}
										}
									}
								}
							}

							if (vLD_Ids.Count > 0)
							{
								vList_LD_ToDelete.Add(new CollLimitsZajisteniLimityDluzniciSimple() { IdZajisteni = vZajisteni.Id, LimityDluznici = new List<long>(vLD_Ids) });
								log.DebugFormat("vList_LD_ToDelete IdFolder:{0}, IdZajisteni:{1}, ld:{2}", aIdFolder, vZajisteni.Id, vLD_Ids.Count);

								// Registers that lose links are added to the processed IDs, so the
								// register write covers them even when they are gone from the
								// sheet.
								if (!vZajisteniIds.Contains(vZajisteni.Id))
								{
									vZajisteniIds.Add(vZajisteni.Id);
									log.DebugFormat("vZajisteniIds {2} IdFolder:{0}, IdZajisteni:{1}", aIdFolder, vZajisteni.Id, vZajisteniIds.Count);
								}
							}
						}
					}
				}
			}

			List<CollLimitsZajisteniLimityDluznici> vList_LD_ToAdd = new List<CollLimitsZajisteniLimityDluznici>();
			List<CollSheetLimitPartnerValue> vLimitPartnerValues = GetCollSheetValues(aDB, aIdDocument);

			// Third pass. The list is reused to process each register ID once, using the relations
			// of the first sheet row that carries it.
			vZajisteniIds_Prev = new List<long>();
			for (int i = 0; i < vColls.Rows.Count; i++)
			{
				DataRow drCol = vColls.Rows[i];

				string vKz = drCol["KodZajisteni"].ToString();

				if (!string.IsNullOrEmpty(vKz.Trim()))
				{
					long vIdCollateral = Convert.ToInt64(drCol["IDCORPLIMITCOLLATERAL"]);
					ZajisteniSerializable vZajisteni = KartaZajisteniServices.GetDetailExternalByKodZajisteni(db, aDB, vKz, codeLanguage);

					if (!vZajisteniIds_Prev.Contains(vZajisteni.Id))
					{
						vZajisteniIds_Prev.Add(vZajisteni.Id);

						List<LimitDluznik> vLD_Add = new List<LimitDluznik>();

						for (int j = 0; j < vLimTbl.Rows.Count; j++)
						{
							DataRow drLim = vLimTbl.Rows[j];

							long idLimItem = Convert.ToInt64(drLim["IDDOCUMENTITEM"].ToString());
							long vIdPartner = Convert.ToInt64(drLim["IDPARTNER"].ToString());
							long? vIdSublimit = null;
							if (!string.IsNullOrEmpty(drLim["IDCORPSUBLIMIT"].ToString()))
							{
								vIdSublimit = Convert.ToInt64(drLim["IDCORPSUBLIMIT"].ToString());
							}

							if (relations[i][j])
							{
								// Finds the entered value for the same item, partner, collateral
								// and sublimit. A nullable comparison of two nulls counts as
								// equal. A missing or null value gives 0.
								CollSheetLimitPartnerValue vFindValue = vLimitPartnerValues.Find(x => x.IdDocumentItem == idLimItem && x.IdPartner == vIdPartner && x.IdCollateral == vIdCollateral && x.IdSublimit == vIdSublimit);
								double vLimitPartZajValue = vFindValue == null || vFindValue.Value == null ? 0 : Convert.ToDouble(vFindValue.Value.Value);

								// The limit name is passed as the process code, and the EUR value
								// is always 0.
								LimitDluznik vLimDluz = FillLimitDluznik(drLim, vZajisteni.Id, vIdPartner, aIdDocument, drLim["LIMITNAME"].ToString(), vLimitPartZajValue, 0);

								vLD_Add.Add(vLimDluz);
							}
						}

						if (vLD_Add.Count > 0)
						{
							vList_LD_ToAdd.Add(new CollLimitsZajisteniLimityDluznici() { IdZajisteni = vZajisteni.Id, LimityDluznici = new List<LimitDluznik>(vLD_Add) });
							log.DebugFormat("vList_LD_ToAdd IdFolder:{0}, IdZajisteni:{1}, ld:{2}", aIdFolder, vZajisteni.Id, vLD_Add.Count);
						}
					}
				}
			}

			log.DebugFormat("ZapisLimituDluznikuZESS IdFolder:{0}", aIdFolder);
			// One call hands the register IDs, the deletions, the additions and the drawing limits
			// to the register write.
			LimitDluznikBll.ZapisLimituDluznikuZESS(db.DBLib, aDB, UserIdentity.Current.IdUser, vZajisteniIds, vList_LD_ToDelete, vList_LD_ToAdd, vLimOmezeni, codeLanguage);
		}

		/// <summary>
		/// Builds one register link row for a limit. Both the amount and HodnotaCZK take
		/// LIMITVALUE_CZK, so the row must come from a list built with a rate date. Any failure is
		/// rethrown with the document item ID added.
		/// </summary>
		public static LimitDluznik FillLimitDluznik(DataRow drLimit, long idZaj, long idPartner, long idProcess, string processCode, double valueCZK, double valueEUR)
		{
			long vIdDocumentItem = Convert.ToInt64(drLimit["IdDocumentItem"]);

			try
			{
				var vLimDl = new LimitDluznik();

				vLimDl.ZajisteniId = idZaj;
				vLimDl.IdLimitu = vIdDocumentItem;
				vLimDl.IdProcesu = idProcess;
				vLimDl.KodProcesu = processCode;
				vLimDl.IdPartner = idPartner;
				vLimDl.StavLimitu = "-";
				// HodnotaCZK and Castka both take LIMITVALUE_CZK, which is the whole limit's value
				// even on a partner or sublimit row.
				vLimDl.HodnotaCZK = Convert.ToDecimal(drLimit["LIMITVALUE_CZK"]);
				vLimDl.HrlCzk = Convert.ToDecimal(valueCZK);
				((cz.belletix.isor.BaseObjects.baseObject)vLimDl).IdPlace = 1002;
				// The link starts one second in the past so it is already valid. It is open-ended
				// to 1 Jan 2999, the same end date the inserts in this class use.
				vLimDl.PlatnostOd = DateTime.Now.AddSeconds(-1);
				vLimDl.PlatnostDo = new DateTime(2999, 1, 1);

				vLimDl.MenaKod = "CZK";
				vLimDl.Maturita = Format.DateToStringShortSafe(drLimit["MATURITY"]);
				vLimDl.LimitIdProduktu = Convert.ToInt64(drLimit["IDPRODUCT"]);
				vLimDl.LimitIdEss = Convert.ToInt64(drLimit["IDDOCUMENTITEM"]);
				vLimDl.LimitNazevProduktu = drLimit["PRODUCT"].ToString();

				// An empty UID leaves the field at its default instead of failing in
				// Convert.ToInt64.
				if (drLimit["LIMIT_UID"].ToString().Trim() != string.Empty)
				{
					vLimDl.LimitUidEss = Convert.ToInt64(drLimit["LIMIT_UID"]);
				}

				if (drLimit["IDCORPSUBLIMIT"].ToString().Trim() != string.Empty)
				{
					vLimDl.SublimitIdEss = Convert.ToInt64(drLimit["IDCORPSUBLIMIT"]);
				}

				if (drLimit["SUBLIMIT_UID"].ToString().Trim() != string.Empty)
				{
					vLimDl.SublimitUidEss = Convert.ToInt64(drLimit["SUBLIMIT_UID"]);
				}

				vLimDl.Castka = Convert.ToDecimal(drLimit["LIMITVALUE_CZK"]);

				return vLimDl;
			}
			catch (Exception ex)
			{
				throw new Exception("IdDocumentItem:" + vIdDocumentItem, ex);
			}
		}
		
		/// <summary>
		/// Turns each ID_CSDIFF row of the document into a changed object, choosing its type from
		/// which IDs are set.
		/// </summary>
		public static List<CollSheetChangedObjects> GetCsChangedObjects(DBLib aDb, long aIdDocument)
		{
			List<CollSheetChangedObjects> vRetVal = new List<CollSheetChangedObjects>();
			string vQuery = @"SELECT * FROM ID_CSDIFF WHERE IDDOCUMENT = @ID";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdDocument);

			DataTable vDt = new DataTable();
			aDb.FillDataTable(vDt, vQuery, pc);

			foreach (DataRow r in vDt.Rows)
			{
				CollSheetChangedObjects vCollSheetChangedObjects = new CollSheetChangedObjects();
				vCollSheetChangedObjects.IdLimit = Util.GetNullableLong(r["IDDOCUMENTITEM"].ToString());
				vCollSheetChangedObjects.IdSublimit = Util.GetNullableLong(r["IDCORPSUBLIMIT"].ToString());
				vCollSheetChangedObjects.IdCollateral = Util.GetNullableLong(r["IDCORPLIMITCOLLATERAL"].ToString());

				// Precedence: limit and collateral make a RELATION. Then a limit alone is LIMIT,
				// even if a sublimit is also set. Then SUBLIMIT, then COLLATERAL.
				if(vCollSheetChangedObjects.IdLimit != null && vCollSheetChangedObjects.IdCollateral != null)
                {
					vCollSheetChangedObjects.ObjectType = ChangedObjectType.RELATION;
                }
				else if (vCollSheetChangedObjects.IdLimit != null)
				{
					vCollSheetChangedObjects.ObjectType = ChangedObjectType.LIMIT;
				}
				else if (vCollSheetChangedObjects.IdSublimit != null)
				{
					vCollSheetChangedObjects.ObjectType = ChangedObjectType.SUBLIMIT;
				}
				else if (vCollSheetChangedObjects.IdCollateral != null)
				{
					vCollSheetChangedObjects.ObjectType = ChangedObjectType.COLLATERAL;
				}
				else
				{
					// A row with none of the three IDs stops the loop, so rows after it are not
					// read.
					break;
				}

				vRetVal.Add(vCollSheetChangedObjects);
			}

			return vRetVal;
		}

		/// <summary>
		/// Replaces the rating discount only where one is already set. A collateral whose
		/// IDRATINGDISCOUNT is null stays unchanged.
		/// </summary>
		public static void SetValidRatingDiscount(DBLib aDb, long aIdCorpLimitCollateral, long aIdRatingDiscount)
		{
			string vQuery = @"UPDATE ID_CORPLIMITCOLLATERAL SET IDRATINGDISCOUNT = @IDRD
								  WHERE IDCORPLIMITCOLLATERAL = @IDC AND 
										IDRATINGDISCOUNT IS NOT NULL";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDRD", aIdRatingDiscount);
			pc.AddLong("IDC", aIdCorpLimitCollateral);

			aDb.ExecuteNonQuery(vQuery, pc);
		}

		/// <summary>
		/// Looks up, in the limit's document, the collaterals that share the given collateral's
		/// CODE. It returns the localized name of their IDLIST2 entry in the C_TC_COLL_NEMOVITOST
		/// group. Only "CZ" selects NAME, and any exception returns an empty string.
		/// </summary>
		public static string GetTypNemovitosti(DBLib db, long idCollateral, long idLimit, string codeLanguage)
		{
			try
			{
				string vQuery = @"SELECT L." + (codeLanguage == "CZ" ? "NAME" : "NAMEENG") + @"
								FROM ID_CORPLIMITCOLLATERAL C
								JOIN RM_LIST L ON L.IDLIST = C.IDLIST2
								JOIN RM_LISTGROUP G ON G.IDLISTGROUP = L.IDLISTGROUP
								WHERE C.CODE = (SELECT CODE FROM ID_CORPLIMITCOLLATERAL WHERE IDCORPLIMITCOLLATERAL = @ID)
								AND C.IDDOCUMENT = (SELECT IDDOCUMENT FROM RM_DOCUMENTITEM WHERE IDDOCUMENTITEM = @IDL)
								AND G.CODE = 'C_TC_COLL_NEMOVITOST'";
				ParameterCollection pc = new ParameterCollection(db);
				pc.AddLong("ID", idCollateral);
				pc.AddLong("IDL", idLimit);
				return db.GetResult(vQuery, pc);
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}
	}
}
