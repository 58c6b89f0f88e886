// Stand-in for the bank's common library, exchange rates (RB.Isor.Common.Lists.CurrencyRate):
// the rates of RM_CURRENCYRATE, each the CZK price of one unit of a currency (as src's own SQL
// multiplies an amount by RATE) for its VALIDFROM..VALIDTO, and conversions through them. CZK
// itself needs no row: its rate is 1. A foreign currency with no rate valid at the date is an
// error.
using System;
using cz.belletix.db;

namespace RB.Isor.Common.Lists
{
    public static class CurrencyRate
    {
        private const string HOME_CURRENCY = "CZK";

        /// <summary>The CZK price of one unit of the currency (ISO code) valid at the date.</summary>
        public static decimal GetCurrencyRate(DBLib aDb, string aCurrencyCode, DateTime aDate)
        {
            object lRate = RateAt(aDb, aCurrencyCode, aDate);
            if (lRate != null)
                return Convert.ToDecimal(lRate);
            if (string.Equals(aCurrencyCode, HOME_CURRENCY, StringComparison.OrdinalIgnoreCase))
                return 1;
            throw new InvalidOperationException(string.Format("No rate of {0} is valid on {1:d}.", aCurrencyCode, aDate));
        }

        /// <summary>The rate row's RATE valid at the date; null when none is.</summary>
        private static object RateAt(DBLib aDb, string aCurrencyCode, DateTime aDate)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddString("CODE", aCurrencyCode);
            lPars.AddDateTime("RD", aDate);
            return aDb.GetObject("SELECT CR.RATE FROM RM_CURRENCYRATE CR JOIN RM_CURRENCY C ON (C.IDCURRENCY = CR.IDCURRENCY) " +
                "WHERE C.CODE = @CODE AND @RD BETWEEN CR.VALIDFROM AND CR.VALIDTO ORDER BY CR.VALIDFROM DESC", lPars);
        }

        private static decimal GetCurrencyRate(DBLib aDb, long aIdCurrency, DateTime aDate)
        {
            string lCode = Currency.GetCurrencyCode(aDb, aIdCurrency);
            if (lCode == "")
                throw new ArgumentException("Unknown currency id " + aIdCurrency + ".", "aIdCurrency");
            return GetCurrencyRate(aDb, lCode, aDate);
        }

        public static decimal GetEURInCZK(DBLib aDb, decimal aAmountEUR, DateTime aDate)
        {
            return aAmountEUR * GetCurrencyRate(aDb, "EUR", aDate);
        }

        public static decimal GetCZKInEUR(DBLib aDb, decimal aAmountCZK, DateTime aDate)
        {
            return aAmountCZK / GetCurrencyRate(aDb, "EUR", aDate);
        }

        public static decimal GetAmountInCZK(DBLib aDb, decimal aAmount, string aCurrencyCode, DateTime aDate)
        {
            return aAmount * GetCurrencyRate(aDb, aCurrencyCode, aDate);
        }

        public static decimal GetAmountInCZK(DBLib aDb, decimal aAmount, long aIdCurrency, DateTime aDate)
        {
            return aAmount * GetCurrencyRate(aDb, aIdCurrency, aDate);
        }

        public static decimal GetAmountInEUR(DBLib aDb, decimal aAmount, string aCurrencyCode, DateTime aDate)
        {
            return GetCZKInEUR(aDb, GetAmountInCZK(aDb, aAmount, aCurrencyCode, aDate), aDate);
        }

        public static decimal GetAmountInEUR(DBLib aDb, decimal aAmount, long aIdCurrency, DateTime aDate)
        {
            return GetCZKInEUR(aDb, GetAmountInCZK(aDb, aAmount, aIdCurrency, aDate), aDate);
        }

        /// <summary>True when the EUR rate valid at the second date differs from the one valid at
        /// the first (none valid there counts as another), or, with aWithUsd, the USD rate does.</summary>
        public static bool AreCurrencyRateEurOrUsdChanged(DBLib aDb, DateTime aFrom, DateTime aTo, bool aWithUsd)
        {
            if (!Equals(RateAt(aDb, "EUR", aFrom), RateAt(aDb, "EUR", aTo)))
                return true;
            return aWithUsd && !Equals(RateAt(aDb, "USD", aFrom), RateAt(aDb, "USD", aTo));
        }
    }
}
