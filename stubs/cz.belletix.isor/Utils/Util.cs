// Stand-in for the web application's helpers (cz.belletix.isor.Utils.Util): the URLs of the
// running application, taken from the current ASP.NET request and the application's virtual path,
// and small conversions of database values and texts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;

namespace cz.belletix.isor.Utils
{
    public static class Util
    {
        /// <summary>The application's root URL, e.g. "http://host:port/app/".</summary>
        public static string GetServerAppUrl()
        {
            return GetServerUrl(true);
        }

        /// <summary>The server's URL, e.g. "http://host:port/", with the application path when
        /// asked.</summary>
        public static string GetServerUrl(bool aWithApp)
        {
            string lUrl = HttpContext.Current.Request.Url.GetLeftPart(System.UriPartial.Authority);
            if (aWithApp)
                lUrl += HttpRuntime.AppDomainAppVirtualPath;
            return lUrl.TrimEnd('/') + "/";
        }
    
        /// <summary>The value as a decimal; the default for NULL and for a value that is no
        /// number.</summary>
        public static decimal ConvertToDecimalDef(object aValue, decimal aDefault)
        {
            if (aValue == null || aValue == DBNull.Value)
                return aDefault;
            try
            {
                return Convert.ToDecimal(aValue, CultureInfo.CurrentCulture);
            }
            catch (FormatException) { return aDefault; }
            catch (InvalidCastException) { return aDefault; }
            catch (OverflowException) { return aDefault; }
        }

        /// <summary>The text as a long; null for an empty text and for a text that is no whole
        /// number.</summary>
        public static long? GetNullableLong(string aValue)
        {
            long lValue;
            return long.TryParse(aValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out lValue) ? lValue : (long?)null;
        }

        /// <summary>At most the first aLength characters of the text (the whole text when it is
        /// shorter); null stays null.</summary>
        public static string Substring(string aValue, int aLength)
        {
            if (aValue == null || aValue.Length <= aLength)
                return aValue;
            return aValue.Substring(0, aLength);
        }

        /// <summary>The ids as a comma-separated list for an SQL "IN (...)", e.g. "1,2,3"; NULL
        /// items are left out, and no ids give an empty text.</summary>
        public static string ArrOfIDsToString(object[] aIds)
        {
            List<string> lIds = new List<string>();
            if (aIds != null)
                foreach (object lId in aIds)
                    if (lId != null && lId != DBNull.Value)
                        lIds.Add(Convert.ToInt64(lId, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            return string.Join(",", lIds);
        }
    }
}
