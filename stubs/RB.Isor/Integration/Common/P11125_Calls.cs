// Stand-in for the ESB client of Siebel CRM service P11125 (RB.Isor.Integration.Common), operation
// SAL_00011 UploadApplication: CRM creates or updates the application of an external system and
// its party relations and answers with the application's CRM id. CRM's applications are the rows
// of CRM_APPLICATION and CRM_APPLICATIONRELATION (db/isr/64_integration.sql).
using System;
using cz.belletix.db;
using RB.Isor.Integration.ESB.SAL_00011;

namespace RB.Isor.Integration.Common
{
    public static class P11125_Calls
    {
        /// <summary>
        /// Stores the request's application: the one with its RBApplicationID, else the one with
        /// its IntegrationId, else a new one; its relations are replaced by the request's. Gives
        /// the application's CRM id in aApplicationId and "Y" in aCompleted.
        /// </summary>
        public static bool SAL_00011_UploadApplication(string aSessionId, uploadApplicationRequest aRequest, ref string aCompleted, ref string aApplicationId)
        {
            uploadApplicationRequestCustomerApplicationContainerApplication lApp = aRequest.Customer.ApplicationContainer.Application;
            using (DBLib lDb = ServerStore.Open())
            {
                lDb.BeginTransaction();

                ParameterCollection lPars = new ParameterCollection(lDb);
                lPars.AddString("APPID", lApp.RBApplicationID);
                string lIdApplication = lDb.GetResult("SELECT IDAPPLICATION FROM CRM_APPLICATION WHERE IDAPPLICATION = @APPID", lPars);
                if (lIdApplication == "")
                {
                    lPars = new ParameterCollection(lDb);
                    lPars.AddString("INTID", lApp.IntegrationId);
                    lIdApplication = lDb.GetResult("SELECT MAX(IDAPPLICATION) FROM CRM_APPLICATION WHERE INTEGRATIONID = @INTID", lPars);
                }
                bool lIsNew = lIdApplication == "";
                if (lIsNew)
                    lIdApplication = "1-" + lDb.GetLongResult("SELECT CRM_APPLICATION_SEQ.NEXTVAL FROM DUAL", null);

                lPars = new ParameterCollection(lDb);
                lPars.AddString("ID", lIdApplication);
                lPars.AddString("PARTYID", aRequest.Customer.PartyID);
                lPars.AddString("PRODCATNUM", lApp.RBProductCategoryNumber);
                lPars.AddString("INTID", lApp.IntegrationId);
                lPars.AddString("DWHTYPE", lApp.DWHProductType);
                lPars.AddString("EXTSTATUS", lApp.RBExternalStatus);
                lPars.AddString("CURRENCY", lApp.CurrencyCode);
                lPars.AddString("OPPORTUNITY", lApp.ParentOpportunityName);
                lPars.AddDecimal("AMOUNT", lApp.ApplicationAmountIn);
                lPars.AddString("EXTNUMBER", lApp.RBExternalApplicationNumber);
                lPars.AddString("SOURCE", lApp.RBApplicationSource);
                lPars.AddString("TYPE", lApp.RBType);
                lPars.AddString("WORKER", lApp.RBUpdatedByWorkerIDExt);
                lPars.AddString("CHANNEL", lApp.Channel);
                lPars.AddDecimal("TOTALLIMIT", lApp.RBTotalLimitIn);
                lPars.AddString("OPPSTATUS", lApp.OpportunityStatus);
                lPars.AddString("REASON", lApp.CloseOutReason);
                lPars.AddDateTime("NOW", DateTime.Now);
                if (lIsNew)
                    lDb.ExecuteNonQuery(@"INSERT INTO CRM_APPLICATION (IDAPPLICATION, PARTYID, PRODCATNUM, INTEGRATIONID, DWHPRODUCTTYPE,
                            EXTERNALSTATUS, CURRENCYCODE, PARENTOPPORTUNITY, APPLICATIONAMOUNT, EXTERNALNUMBER, APPLICATIONSOURCE, TYPE,
                            UPDATEDBYWORKER, CHANNEL, TOTALLIMIT, OPPORTUNITYSTATUS, CLOSEOUTREASON, CREATED, UPDATED)
                        VALUES (@ID, @PARTYID, @PRODCATNUM, @INTID, @DWHTYPE, @EXTSTATUS, @CURRENCY, @OPPORTUNITY, @AMOUNT, @EXTNUMBER, @SOURCE,
                            @TYPE, @WORKER, @CHANNEL, @TOTALLIMIT, @OPPSTATUS, @REASON, @NOW, @NOW)", lPars);
                else
                    lDb.ExecuteNonQuery(@"UPDATE CRM_APPLICATION SET PARTYID = @PARTYID, PRODCATNUM = @PRODCATNUM, INTEGRATIONID = @INTID,
                            DWHPRODUCTTYPE = @DWHTYPE, EXTERNALSTATUS = @EXTSTATUS, CURRENCYCODE = @CURRENCY, PARENTOPPORTUNITY = @OPPORTUNITY,
                            APPLICATIONAMOUNT = @AMOUNT, EXTERNALNUMBER = @EXTNUMBER, APPLICATIONSOURCE = @SOURCE, TYPE = @TYPE,
                            UPDATEDBYWORKER = @WORKER, CHANNEL = @CHANNEL, TOTALLIMIT = @TOTALLIMIT, OPPORTUNITYSTATUS = @OPPSTATUS,
                            CLOSEOUTREASON = @REASON, UPDATED = @NOW
                        WHERE IDAPPLICATION = @ID", lPars);

                lPars = new ParameterCollection(lDb);
                lPars.AddString("ID", lIdApplication);
                lDb.ExecuteNonQuery("DELETE FROM CRM_APPLICATIONRELATION WHERE IDAPPLICATION = @ID", lPars);
                if (lApp.ListOfRelation != null && lApp.ListOfRelation.Relation != null)
                    foreach (uploadApplicationRequestCustomerApplicationContainerApplicationListOfRelationRelation lRel in lApp.ListOfRelation.Relation)
                    {
                        lPars = new ParameterCollection(lDb);
                        lPars.AddString("ID", lIdApplication);
                        lPars.AddString("PARTYID", lRel.PartyID);
                        lPars.AddString("RELTYPE", lRel.RBApplicationRelationType);
                        lDb.ExecuteNonQuery("INSERT INTO CRM_APPLICATIONRELATION (IDAPPLICATION, PARTYID, RELATIONTYPE) VALUES (@ID, @PARTYID, @RELTYPE)", lPars);
                    }

                lDb.CommitTransaction();
                aApplicationId = lIdApplication;
                aCompleted = "Y";
                return true;
            }
        }
    }
}
