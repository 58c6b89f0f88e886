// Stand-in for the WCF client of the user directory service (UserComm, RB.Isor.Integration.Common):
// a user's WS account, looked up by its WS id, gives its authentication name (e.g. "AB\CZA123").
// The directory's accounts are the rows of WS_USER (db/isr/64_integration.sql).
using cz.belletix.db;

namespace RB.Isor.Integration.Common
{
    public class UserComm
    {
        /// <summary>The authentication name of the WS account; "" when the directory has no
        /// such account.</summary>
        public string GetUserWSAuthnameById(int aWsId)
        {
            using (DBLib lDb = ServerStore.Open())
            {
                ParameterCollection lPars = new ParameterCollection(lDb);
                lPars.AddLong("WSID", aWsId);
                return lDb.GetResult("SELECT AUTHNAME FROM WS_USER WHERE WSID = @WSID", lPars);
            }
        }
    }
}
