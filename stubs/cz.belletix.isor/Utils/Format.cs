// Stand-in for the web application's formatting helpers (cz.belletix.isor.Utils.Format): numbers
// and dates as the Czech pages show them ("1 234 567,89", "31.12.2024"), and the checks whether a
// text is a number, an integer or a date. The checks and the parsing of texts use the current
// culture (the web application runs in the Czech one), so that a text they accept is one that the
// callers' own Convert.ToDouble / ToInt64 / ToDateTime then read.
using System;
using System.Globalization;

namespace cz.belletix.isor.Utils
{
    public static class Format
    {
        /// <summary>Czech number format with a plain space between the thousands (callers that
        /// need a non-breaking one replace it).</summary>
        private static readonly NumberFormatInfo sNumberFormat = CreateNumberFormat();

        private const string ShortDatePattern = "dd.MM.yyyy";
        private const string DatePattern = "dd.MM.yyyy HH:mm:ss";

        private static NumberFormatInfo CreateNumberFormat()
        {
            NumberFormatInfo lFormat = (NumberFormatInfo)new CultureInfo("cs-CZ").NumberFormat.Clone();
            lFormat.NumberGroupSeparator = " ";
            lFormat.NumberDecimalSeparator = ",";
            lFormat.NegativeSign = "-";
            return lFormat;
        }

        private static bool IsEmpty(object aValue)
        {
            return aValue == null || aValue == DBNull.Value;
        }

        #region Numbers

        /// <summary>The number with thousands separated and as many decimals as it has, e.g.
        /// 1234567.5 gives "1 234 567,5".</summary>
        public static string NumberToString(decimal aValue)
        {
            return aValue.ToString("#,##0.############################", sNumberFormat);
        }

        /// <summary>The number rounded to the given decimals, e.g. (1234.567, 2) gives
        /// "1 234,57".</summary>
        public static string NumberToString(decimal aValue, int aDecimals)
        {
            return aValue.ToString("N" + aDecimals, sNumberFormat);
        }

        public static string NumberToString(double aValue, int aDecimals)
        {
            return aValue.ToString("N" + aDecimals, sNumberFormat);
        }

        /// <summary>A number, or a text holding one, formatted as NumberToString(decimal); NULL
        /// gives an empty text, a text that is no number throws.</summary>
        public static string NumberToString(object aValue)
        {
            if (IsEmpty(aValue))
                return string.Empty;
            return NumberToString(Convert.ToDecimal(aValue, CultureInfo.CurrentCulture));
        }

        /// <summary>Whether the text is a number (in the current culture).</summary>
        public static bool IsValidNumber(string aValue)
        {
            double lValue;
            return !string.IsNullOrWhiteSpace(aValue)
                && double.TryParse(aValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out lValue);
        }

        /// <summary>Whether the text is a whole number.</summary>
        public static bool IsValidInteger(string aValue)
        {
            long lValue;
            return !string.IsNullOrWhiteSpace(aValue)
                && long.TryParse(aValue, NumberStyles.Integer, CultureInfo.CurrentCulture, out lValue);
        }

        #endregion

        #region Dates

        /// <summary>Whether the text is a date (in the current culture).</summary>
        public static bool IsValidDate(string aValue)
        {
            DateTime lValue;
            return !string.IsNullOrWhiteSpace(aValue)
                && DateTime.TryParse(aValue, CultureInfo.CurrentCulture, DateTimeStyles.None, out lValue);
        }

        /// <summary>The date as "dd.MM.yyyy".</summary>
        public static string DateToStringShort(DateTime aValue)
        {
            return aValue.ToString(ShortDatePattern, CultureInfo.InvariantCulture);
        }

        /// <summary>A date, or a text holding one, as "dd.MM.yyyy"; NULL gives an empty text,
        /// anything else that is no date throws.</summary>
        public static string DateToStringShort(object aValue)
        {
            if (IsEmpty(aValue))
                return string.Empty;
            return DateToStringShort(Convert.ToDateTime(aValue, CultureInfo.CurrentCulture));
        }

        /// <summary>The date and time as "dd.MM.yyyy HH:mm:ss".</summary>
        public static string DateToString(DateTime aValue)
        {
            return aValue.ToString(DatePattern, CultureInfo.InvariantCulture);
        }

        /// <summary>The date as "dd.MM.yyyy"; DateTime.MinValue (an empty date) gives an empty
        /// text.</summary>
        public static string DateToStringShortSafe(DateTime aValue)
        {
            return aValue == DateTime.MinValue ? string.Empty : DateToStringShort(aValue);
        }

        /// <summary>As DateToStringShortSafe(DateTime) for a date or a text holding one; NULL
        /// and anything that is no date give an empty text.</summary>
        public static string DateToStringShortSafe(object aValue)
        {
            DateTime? lValue = ObjectToDateTimeSafe(aValue);
            return lValue.HasValue ? DateToStringShortSafe(lValue.Value) : string.Empty;
        }

        /// <summary>The date that the value holds (a date, or a text in the current culture);
        /// null for NULL and for anything that is no date.</summary>
        public static DateTime? ObjectToDateTimeSafe(object aValue)
        {
            if (IsEmpty(aValue))
                return null;
            if (aValue is DateTime)
                return (DateTime)aValue;
            DateTime lValue;
            if (aValue is string)
                return DateTime.TryParse((string)aValue, CultureInfo.CurrentCulture, DateTimeStyles.None, out lValue) ? lValue : (DateTime?)null;
            try
            {
                return Convert.ToDateTime(aValue, CultureInfo.CurrentCulture);
            }
            catch (InvalidCastException)
            {
                return null;
            }
        }

        #endregion
    }
}
