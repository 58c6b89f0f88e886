// Stand-in for the web application's helpers (cz.belletix.isor.Utils.Util): the URLs of the
// running application, taken from the current ASP.NET request and the application's virtual path.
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
    }
}
