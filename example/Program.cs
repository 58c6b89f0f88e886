using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Web;
using cz.belletix.db;
using cz.belletix.isor.Frame;
using cz.belletix.ISRCorporateBase;

namespace Example
{
    /// <summary>
    /// The web application's part, and no more: opens the ISR and WF databases named in App.config,
    /// does the ASP.NET host's part, signs a user in and runs a job of the library end to end: a
    /// credit folder with its documents, a limit with an amount, a currency and a partner in the
    /// folder's limit overview, saved and loaded back.
    /// </summary>
    internal static class Program
    {
        private const long IdUser = 1;
        private const long IdPartner = 500;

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
                AddSampleData(lDb);
                UserIdentity.Current = new UserIdentity { IdUser = (int)IdUser, ShortName = "novak", Name = "Jan Novák" };
                Console.WriteLine("Signed in: " + UserIdentity.Current.Name + ", server " + Lib.GetServerAppUrl());

                // The folder, its first approval procedure and the documents its first step needs.
                isrEssApprovalFolder lFolder = new isrEssApprovalFolder(lDb, lWfDb, "CZ");
                long lIdApprovalProcedure;
                long lIdFolder = lFolder.Create(IdPartner, isrEssApprovalFolder.PROCESSTEMPLATECODE, IdUser, UserIdentity.Current.ShortName, out lIdApprovalProcedure);
                lFolder = new isrEssApprovalFolder(lDb, lWfDb, lIdFolder, "CZ");
                Console.WriteLine("Folder " + lFolder.Code + " (" + lFolder.StateCode + "), procedure " + lIdApprovalProcedure
                    + ", step " + isrFolder.GetActiveStepTemplateCode(lDb, lWfDb, lIdFolder));
                foreach (DataRow lRow in isrFolder.GetFolderDocuments(lDb, lIdFolder, false).Rows)
                    Console.WriteLine("  document " + lRow["CODE"] + " " + lRow["TYPECODE"] + " (" + lRow["STATECODE"] + ")");

                // A limit in the folder's limit overview, as the limit page saves it.
                long lIdOverview = isrFolder.GetFolderDocumentId(lDb, lIdFolder, false, "C_OLI/001");
                isrLimit lLimit = new isrLimit(lDb, lWfDb, "CZ");
                lLimit.IdDocument = lIdOverview;
                lLimit.IdDocumentItemType = 100800;
                lLimit.LimitSection = isrLimit.LIMITSECTION_RBCZ;
                lLimit.LimitName = "Kontokorent";
                lLimit.IdLimitCurrency = 2;
                lLimit.New = 1500000m;
                lLimit.New_EUR = 1500000m;
                DataTable lPartners = new DataTable();
                lPartners.Columns.Add("IDPARTNER", typeof(long));
                lPartners.Rows.Add(IdPartner);
                lLimit.Partners = lPartners;
                DataTable lNone = new DataTable();
                long lIdLimit = lLimit.Save(lNone, lNone, lNone, null, null, null, false, IdUser, UserIdentity.Current.ShortName, DateTime.Now);
                if (lIdLimit <= 0)
                {
                    Console.WriteLine("Saving the limit failed: " + lIdLimit);
                    return 1;
                }

                isrLimit lLoaded = new isrLimit(lDb, lWfDb, lIdLimit, "CZ");
                Console.WriteLine("Limit " + lLoaded.Code + " '" + lLoaded.LimitName + "': " + lLoaded.New.ToString("N0") + " " + lLoaded.LimitCurrency
                    + ", section " + lLoaded.LimitSection + ", state " + lLoaded.DocumentItemStateCode);
                foreach (DataRow lRow in lLoaded.Partners.Rows)
                    Console.WriteLine("  partner " + lRow["PARTNERNAME"] + " (" + lRow["PARTNERIDENT"] + ")");
            }
            return 0;
        }

        /// <summary>
        /// The signed-in user and the client, as the bank's directories hold them; added once.
        /// </summary>
        private static void AddSampleData(DBLib aDb)
        {
            if (aDb.GetLongResult("SELECT COUNT(1) FROM RM_USER WHERE IDUSER = @ID", Id(aDb, IdUser)) == 0)
                aDb.ExecuteNonQuery("INSERT INTO RM_USER (IDUSER, NAME, FIRSTNAME, SURNAME, SHORTNAME) VALUES (@ID, 'Jan Novák', 'Jan', 'Novák', 'novak')", Id(aDb, IdUser));
            if (aDb.GetLongResult("SELECT COUNT(1) FROM RM_PARTNER WHERE IDPARTNER = @ID", Id(aDb, IdPartner)) == 0)
                aDb.ExecuteNonQuery("INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE, NAME, IDENTNUMBER) VALUES (@ID, 1, 'Alfa a.s.', '12345678')", Id(aDb, IdPartner));
        }

        /// <summary>The id bound to @ID.</summary>
        private static ParameterCollection Id(DBLib aDb, long aId)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aId);
            return lPars;
        }
    }
}
