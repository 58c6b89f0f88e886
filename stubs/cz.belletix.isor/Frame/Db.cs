// Stand-in for the web application's frame (cz.belletix.isor.Frame): Db hands out the open
// connection to the ISR database named "ISR" in the host's application configuration file (read
// as a file: inside an ASP.NET request Mono reads the web configuration instead); UserIdentity is
// the signed-in user, which the host sets.
using System.Configuration;
using System.Data;
using Oracle.DataAccess.Client;

namespace cz.belletix.isor.Frame
{
    public static class Db
    {
        [System.ThreadStatic]
        private static OracleConnection sConnection;

        public static OracleConnection GetConnection()
        {
            if (sConnection == null || sConnection.State != ConnectionState.Open)
            {
                ConnectionStringSettings lSettings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings["ISR"];
                if (lSettings == null)
                    return null;
                sConnection = new OracleConnection(lSettings.ConnectionString);
                sConnection.Open();
            }
            return sConnection;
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
