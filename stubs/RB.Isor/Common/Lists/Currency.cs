// Stand-in for the bank's common library, currency list (RB.Isor.Common.Lists.Currency): the
// currencies of RM_CURRENCY, by id and by code, and the whole list kept for ten minutes.
using System;
using System.Collections.Generic;
using System.Data;
using cz.belletix.db;

namespace RB.Isor.Common.Lists
{
    public class Currency
    {
        private static readonly object sLock = new object();
        private static List<Currency> sCached;
        private static DateTime sCachedAt;

        public long Id { get; private set; }

        /// <summary>ISO code, e.g. "CZK".</summary>
        public string Code { get; private set; }

        /// <summary>The currency's code; empty when no currency has the id.</summary>
        public static string GetCurrencyCode(DBLib aDb, long aIdCurrency)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdCurrency);
            return aDb.GetResult("SELECT CODE FROM RM_CURRENCY WHERE IDCURRENCY = @ID", lPars);
        }

        /// <summary>Every currency, read once and then kept for ten minutes.</summary>
        public static IEnumerable<Currency> GetCachedCurrencies(DBLib aDb)
        {
            lock (sLock)
            {
                if (sCached == null || DateTime.Now - sCachedAt > TimeSpan.FromMinutes(10))
                {
                    List<Currency> lList = new List<Currency>();
                    foreach (DataRow lRow in aDb.GetDataTable("SELECT IDCURRENCY, CODE FROM RM_CURRENCY ORDER BY CODE", new ParameterCollection(aDb)).Rows)
                        lList.Add(new Currency { Id = Convert.ToInt64(lRow["IDCURRENCY"]), Code = lRow["CODE"].ToString() });
                    sCached = lList;
                    sCachedAt = DateTime.Now;
                }
                return sCached.AsReadOnly();
            }
        }
    }
}
