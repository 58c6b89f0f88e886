using System;
using System.Configuration;
using System.IO;
using System.Web;
using cz.belletix.db;
using cz.belletix.isor.Frame;
using cz.belletix.ISRCorporateBase;

namespace Example
{
    /// <summary>
    /// The web application's part, and no more: opens the ISR and WF databases named in App.config,
    /// does the ASP.NET host's part, signs a user in and runs a job of the library end to end.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            AppDomain lDomain = AppDomain.CurrentDomain;
            lDomain.SetData(".appPath", lDomain.BaseDirectory);
            lDomain.SetData(".appVPath", "/isr");
            lDomain.SetData(".appId", "isr");
            lDomain.SetData(".hostingVirtualPath", "/isr");
            lDomain.SetData(".hostingInstallDir", Path.GetDirectoryName(typeof(object).Assembly.Location));
            HttpContext.Current = new HttpContext(new HttpRequest("default.aspx", "http://localhost/isr/default.aspx", ""), new HttpResponse(TextWriter.Null));

            ConnectionStringSettingsCollection lSettings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings;
            using (DBLib lDb = new DBLib(lSettings["ISR"].ConnectionString))
            using (DBLib lWfDb = new DBLib(lSettings["WF"].ConnectionString))
            {
                UserIdentity.Current = new UserIdentity { IdUser = 1, ShortName = "novak", Name = "Jan Novák" };
                Console.WriteLine("Signed in: " + UserIdentity.Current.Name + ", server " + Lib.GetServerAppUrl());

                // A new document number, as a folder or document code is made.
                string lCode = "DOC/" + DateTime.Now.ToString("yyyy/MM") + "/";
                long lNumber = Lib.GetSequenceNextVal(lDb, lCode);
                Console.WriteLine("Document code: " + lCode + string.Format("{0:000000}", lNumber));

                // The document's new limit amount in EUR, stored as a time-valid property and read back.
                long lIdDocument = 1000 + lNumber;
                isrValue lValue = new isrValue(lDb);
                lValue.SetIdProperty("NEWEUR");
                lValue.IdDocument = lIdDocument;
                lValue.DR.NUMERICVALUE = 2500000.50m;
                long lIdValue = lValue.Save();
                if (lIdValue <= 0)
                {
                    Console.WriteLine("Saving the value failed: " + lIdValue);
                    return 1;
                }

                isrValue lLoaded = new isrValue(lDb);
                lLoaded.Load(lIdDocument, "NEWEUR", isrValue.DocumentObjectType);
                Console.WriteLine("Document " + lIdDocument + ": NEWEUR = " + lLoaded.DR.NUMERICVALUE + " (value " + lLoaded.ID + ", valid from " + lLoaded.DR.VALIDFROM + " to " + lLoaded.DR.VALIDTO.ToShortDateString() + ")");

                Console.Write("Languages:");
                foreach (System.Data.DataRow lRow in isrList.GetLanguages(lDb).Rows)
                    Console.Write(" " + lRow["CODE"] + " (" + lRow["NAME"] + ")");
                Console.WriteLine();
            }
            return 0;
        }
    }
}
