// Stand-in for the bank's common library, currency-mismatch settings
// (RB.Isor.Common.Lists.CurrencyMismatch): the versions of RM_CURRENCYMISMATCH (the PERCENTCM
// that src's own SQL reads) by their VALIDFROM..VALIDTO.
using System;
using cz.belletix.db;

namespace RB.Isor.Common.Lists
{
    public class CurrencyMismatch
    {
        public long Id { get; private set; }

        /// <summary>The id of the version valid at the date; long.MinValue when none is.</summary>
        public static long GetValidIdCurrencyMismatch(DBLib aDb, DateTime aDate)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddDateTime("D", aDate);
            return aDb.GetLongResult("SELECT IDCURRENCYMISMATCH FROM RM_CURRENCYMISMATCH WHERE @D BETWEEN VALIDFROM AND VALIDTO ORDER BY VALIDFROM DESC", lPars);
        }

        /// <summary>The version valid at the date; null when none is.</summary>
        public static CurrencyMismatch GetValidDetail(DBLib aDb, DateTime aDate)
        {
            long lId = GetValidIdCurrencyMismatch(aDb, aDate);
            return lId == long.MinValue ? null : new CurrencyMismatch { Id = lId };
        }
    }
}
