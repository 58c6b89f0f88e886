// Stand-in for the client of the ESS asynchronous processing queue (RB.Isor.ESS.Integration): a
// caller queues a request for an operation (by its code from AsyncOperationCodeManager) with its
// context and its parameters as XML, and gets the queued request's id back. The queue is the
// table ESS_ASYNCREQUEST (db/isr/64_integration.sql), where a request waits in state NEW; the
// processor that carries requests out is the server's part and no caller's.
using System;
using cz.belletix.db;
using RB.Isor.Integration;

namespace RB.Isor.ESS.Integration
{
    public static class AsyncProcessingCalls
    {
        /// <summary>Queues the request; aResult is the id of the queued request.</summary>
        public static void AddRequestCall(string aOperationCode, string aContext, string aParams, out string aResult)
        {
            using (DBLib lDb = ServerStore.Open())
            {
                long lIdRequest = lDb.GetLongResult("SELECT ESS_ASYNCREQUEST_SEQ.NEXTVAL FROM DUAL", null);
                ParameterCollection lPars = new ParameterCollection(lDb);
                lPars.AddLong("ID", lIdRequest);
                lPars.AddString("CODE", aOperationCode);
                lPars.AddString("CTX", aContext);
                lPars.AddString("PARAMS", aParams);
                lPars.AddDateTime("NOW", DateTime.Now);
                lDb.ExecuteNonQuery(@"INSERT INTO ESS_ASYNCREQUEST (IDREQUEST, OPERATIONCODE, CONTEXT, PARAMS, STATE, CREATED)
                    VALUES (@ID, @CODE, @CTX, @PARAMS, 'NEW', @NOW)", lPars);
                aResult = lIdRequest.ToString();
            }
        }
    }

    /// <summary>The codes of the operations the asynchronous queue carries out.</summary>
    public static class AsyncOperationCodeManager
    {
        public static class AsyncOperationCodes
        {
            public static class ESS
            {
                public const string UploadApplication = "ESS.UploadApplication";
            }
        }
    }
}
