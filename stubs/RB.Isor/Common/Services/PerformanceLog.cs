// Stand-in for the bank's common services library, performance log
// (RB.Isor.Common.Services.PerformanceLog): marks in the log table RM_PERFORMANCELOG where a
// request reached a named point, with the request's URL, the signed-in user and the time.
using System;
using System.Web;
using cz.belletix.db;
using cz.belletix.isor.Frame;

namespace RB.Isor.Common.Services
{
    public static class PerformanceLog
    {
        public static void SaveExtraCode(DBLib aDb, string aExtraCode)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddString("CODE", aExtraCode);
            lPars.AddString("URL", HttpContext.Current == null ? null : HttpContext.Current.Request.RawUrl);
            lPars.AddString("U", UserIdentity.Current == null ? null : UserIdentity.Current.ShortName);
            lPars.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery("INSERT INTO RM_PERFORMANCELOG (IDPERFORMANCELOG, EXTRACODE, URL, CREATEDBY, CREATEDAT) " +
                "VALUES (RM_PERFORMANCELOG_SEQ.NEXTVAL, @CODE, @URL, @U, @NOW)", lPars);
        }
    }
}
