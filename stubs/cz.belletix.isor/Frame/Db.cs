// Stand-in for the web application's frame (cz.belletix.isor.Frame): Db hands out the open
// connection to the ISR database named "ISR" in the host's application configuration file (read
// as a file: inside an ASP.NET request Mono reads the web configuration instead), as an Oracle
// connection or as a DBLib; UserIdentity is the signed-in user, which the host sets.
using System.Configuration;
using System.Data;
using cz.belletix.db;
using Oracle.DataAccess.Client;

namespace cz.belletix.isor.Frame
{
    public static class Db
    {
        [System.ThreadStatic]
        private static OracleConnection sConnection;

        [System.ThreadStatic]
        private static DBLib sDb;

        private static string GetConnectionString()
        {
            ConnectionStringSettings lSettings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings["ISR"];
            return lSettings == null ? null : lSettings.ConnectionString;
        }

        public static OracleConnection GetConnection()
        {
            if (sConnection == null || sConnection.State != ConnectionState.Open)
            {
                string lConnectionString = GetConnectionString();
                if (lConnectionString == null)
                    return null;
                sConnection = new OracleConnection(lConnectionString);
                sConnection.Open();
            }
            return sConnection;
        }

        /// <summary>The ISR database as a DBLib (one a thread, opened on first use).</summary>
        public static DBLib GetConnectionDB()
        {
            if (sDb == null)
            {
                string lConnectionString = GetConnectionString();
                if (lConnectionString == null)
                    return null;
                sDb = new DBLib(lConnectionString);
            }
            return sDb;
        }

        /// <summary>The connection to the collateral register's (KZ) tables. Here they live in
        /// the ISR database, so this is the ISR connection.</summary>
        public static OracleConnection GetConnectionKZ()
        {
            return GetConnection();
        }
    }

    public class UserIdentity
    {
        public static UserIdentity Current { get; set; }

        public int IdUser { get; set; }

        public string ShortName { get; set; }

        public string Name { get; set; }
    }
}
