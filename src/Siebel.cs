/*
 * Reads Siebel-related data for folders and products from database functions and tables, turning
 * any database error into a neutral result instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using cz.belletix.db;

namespace cz.belletix.ISRCorporateBase
{
    public class Siebel
    {
        public static bool HasFolderValidOpportunities(DBLib aDb, long idFolder)
        {
            try
            {
                String sql = @"SELECT rm_siebel_pkg.HasFolderValidOpportunities(@IDFOLDER) FROM DUAL";

                ParameterCollection pc = new ParameterCollection(aDb);
                pc.AddLong("IDFOLDER", idFolder);

                // True only when the package function returns exactly 1; any error, including a
                // failed query, yields false.
                return aDb.GetLongResult(sql, pc) == 1;
            }
            catch (Exception)
            { return false; }
        }

        /// <summary>
        /// Returns the Siebel sub-table ids of product categories linked to the product by a
        /// currently valid relation. On an error it returns the list collected so far, which may be
        /// empty.
        /// </summary>
        public static List<string> GetSiebelSubtableId(DBLib aDb, long idProduct)
        {
            List<string> idProducts = new List<string>();
            try
            {
                String sql = @"SELECT siebelsubtabid
										FROM id_ocrmproductcategory
										WHERE idocrmproductcategory IN (SELECT idocrmproductcategory
														FROM id_isorocrmprodcatrel
														WHERE IDLISTPRODUCT = @IDPRODUCT and sysdate between validfrom and validto)";

                ParameterCollection pc = new ParameterCollection(aDb);
                pc.AddLong("IDPRODUCT", idProduct);

                DataTable dt = new DataTable();
                aDb.FillDataTable(dt, sql, pc);

                foreach (System.Data.DataRow r in dt.Rows)
                {
                    idProducts.Add(r["siebelsubtabid"].ToString());
                }
                return idProducts;
            }
            catch (Exception)
            { return idProducts; }
        }
    }
}
