// Stand-in for the credit-analysis module's analysis events (RB.Isor.CreditAnalysis.Bll): when the
// ISR clones an analysis' extension document, the module is told that the folder's analysis has a
// new version, carried by that document, and numbers it. The module's events are the rows of
// CA_ANALYSISEVENT (db/isr/64_integration.sql).
using System;
using cz.belletix.db;
using RB.Isor.Integration;

namespace RB.Isor.CreditAnalysis.Bll
{
    public static class AnalysisEventBll
    {
        /// <summary>Records the folder's next analysis version (1 for its first) on the
        /// document, with the analysis process and the user.</summary>
        public static void NewVersion(long aIdFolder, long aIdDocument, string aAnalysisProcess, long aIdUser, string aUser)
        {
            using (DBLib lDb = ServerStore.Open())
            {
                ParameterCollection lPars = new ParameterCollection(lDb);
                lPars.AddLong("ID", lDb.GetLongResult("SELECT CA_ANALYSISEVENT_SEQ.NEXTVAL FROM DUAL", null));
                lPars.AddLong("FOLDER", aIdFolder);
                lPars.AddLong("DOC", aIdDocument);
                lPars.AddString("PROCESS", aAnalysisProcess);
                lPars.AddLong("IDUSER", aIdUser);
                lPars.AddString("USERNAME", aUser);
                lPars.AddDateTime("NOW", DateTime.Now);
                lDb.ExecuteNonQuery(@"INSERT INTO CA_ANALYSISEVENT (IDEVENT, EVENTTYPE, IDFOLDER, IDDOCUMENT, ANALYSISPROCESS, VERSIONNO, IDUSER, CREATEDBY, CREATEDAT)
                    SELECT @ID, 'NEWVERSION', @FOLDER, @DOC, @PROCESS, NVL(MAX(VERSIONNO), 0) + 1, @IDUSER, @USERNAME, @NOW
                    FROM CA_ANALYSISEVENT WHERE IDFOLDER = @FOLDER AND EVENTTYPE = 'NEWVERSION'", lPars);
            }
        }
    }
}
