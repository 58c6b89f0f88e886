// Part of the stand-ins for the servers behind the integration calls (Siebel CRM over the ESB, the
// ESS asynchronous queue, the user directory's WCF service, the credit-analysis module): where
// they keep their state. The real servers have their own stores; the stand-ins keep theirs in
// their own tables of the ISR database named "ISR" in the host's configuration
// (db/isr/64_integration.sql), read as a file like cz.belletix.isor.Frame.Db does.
using System.Configuration;
using cz.belletix.db;

namespace RB.Isor.Integration
{
    internal static class ServerStore
    {
        /// <summary>A new connection to the servers' tables; the caller disposes it.</summary>
        public static DBLib Open()
        {
            ConnectionStringSettings lSettings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings["ISR"];
            if (lSettings == null)
                throw new ConfigurationErrorsException("The connection string ISR is not configured.");
            return new DBLib(lSettings.ConnectionString);
        }
    }
}
