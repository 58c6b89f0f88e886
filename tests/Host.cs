using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;
using System.IO;
using System.Threading;
using System.Web;
using cz.belletix.db;

namespace cz.belletix.ISRCorporateBase.Tests
{
    /// <summary>
    /// Does the ASP.NET host's part for the library (the application domain's data and a current
    /// request, so HttpContext.Current.Cache works) and opens the ISR and WF databases.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        private static readonly object sLock = new object();
        private static bool sHosted;

        protected readonly DBLib Db;
        protected readonly DBLib WfDb;

        protected HostTest()
        {
            lock (sLock)
            {
                if (!sHosted)
                {
                    AppDomain lDomain = AppDomain.CurrentDomain;
                    lDomain.SetData(".appPath", lDomain.BaseDirectory);
                    lDomain.SetData(".appVPath", "/isr");
                    lDomain.SetData(".appId", "isr");
                    lDomain.SetData(".hostingVirtualPath", "/isr");
                    lDomain.SetData(".hostingInstallDir", Path.GetDirectoryName(typeof(object).Assembly.Location));
                    sHosted = true;
                }
            }
            HttpContext.Current = new HttpContext(new HttpRequest("default.aspx", "http://localhost/isr/default.aspx", ""), new HttpResponse(TextWriter.Null));
            // The user's session, where the application leaves messages for the next page.
            System.Web.SessionState.SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, new System.Web.SessionState.HttpSessionStateContainer("isr",
                new System.Web.SessionState.SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, System.Web.SessionState.SessionStateMode.InProc, false));
            Configuration lConfiguration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The application's settings, as its web configuration holds them: inside a request Mono
            // reads the web configuration, so the host puts the App.config settings there.
            NameValueCollection lAppSettings = ConfigurationManager.AppSettings;
            if (lAppSettings.Get("DbSegmentLength") == null)
            {
                typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(lAppSettings, false, null);
                foreach (KeyValueConfigurationElement lSetting in lConfiguration.AppSettings.Settings)
                    lAppSettings[lSetting.Key] = lSetting.Value;
            }
            ConnectionStringSettingsCollection lSettings = lConfiguration.ConnectionStrings.ConnectionStrings;
            Db = new DBLib(lSettings["ISR"].ConnectionString);
            WfDb = new DBLib(lSettings["WF"].ConnectionString);
        }

        /// <summary>Runs SQL of the test's own set-up against the ISR database.</summary>
        protected void Sql(string aSql, params object[] aValues)
        {
            Sql(Db, aSql, aValues);
        }

        /// <summary>Runs SQL of the test's own set-up; the values bind to @P0, @P1 ...</summary>
        protected static void Sql(DBLib aDb, string aSql, params object[] aValues)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            for (int i = 0; i < aValues.Length; i++)
                lPars.Add("P" + i, aValues[i]);
            aDb.ExecuteNonQuery(aSql, lPars);
        }

        /// <summary>A fresh id for rows the test inserts.</summary>
        protected static long NewId()
        {
            return Interlocked.Increment(ref sNextId);
        }

        private static long sNextId = DateTime.Now.Ticks / 10000000 % 100000000 * 100;

        public void Dispose()
        {
            Db.Dispose();
            WfDb.Dispose();
        }
    }
}
