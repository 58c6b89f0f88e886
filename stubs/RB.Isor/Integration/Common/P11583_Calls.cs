// Stand-in for the ESB client of Siebel CRM service P11583 (RB.Isor.Integration.Common), operation
// SAL_00012 AccountPlanGetDetailedList, its client-potential part: the account-plan years CRM holds
// for a party, the rows of CRM_ACCOUNTPLAN (db/isr/64_integration.sql); an empty column is a value
// CRM did not send. ClientPotential is the caller's summary of one year.
using System;
using System.Collections.Generic;
using System.Data;
using cz.belletix.db;
using RB.Isor.Integration.ESB.SAL_00012;

namespace RB.Isor.Integration.Common
{
    public static class P11583_Calls
    {
        /// <summary>
        /// Fills aClientPotential with the party's account-plan years (an empty list for a party
        /// without any). A failed call gives false with the error in aError.
        /// </summary>
        public static bool SAL_00012_AccountPlanGetDetailedList_ClientPotential(string aSessionId, long aPartyId, ref string aError,
                                                                               ref List<accountPlanGetDetailedListResponseResponseCustomerRBAPClientPotencial> aClientPotential)
        {
            try
            {
                using (DBLib lDb = ServerStore.Open())
                {
                    ParameterCollection lPars = new ParameterCollection(lDb);
                    lPars.AddLong("PARTYID", aPartyId);
                    DataTable lTable = lDb.GetDataTable(@"SELECT RBYEAR, ACTUALRORWA, RBCZCREDITVOLUME, ACTUALROSCC, TOTALCREDITVOLUME
                        FROM CRM_ACCOUNTPLAN WHERE PARTYID = @PARTYID ORDER BY RBYEAR", lPars);

                    List<accountPlanGetDetailedListResponseResponseCustomerRBAPClientPotencial> lResult = new List<accountPlanGetDetailedListResponseResponseCustomerRBAPClientPotencial>();
                    foreach (DataRow lRow in lTable.Rows)
                    {
                        accountPlanGetDetailedListResponseResponseCustomerRBAPClientPotencial lYear = new accountPlanGetDetailedListResponseResponseCustomerRBAPClientPotencial();
                        lYear.RBYear = Convert.ToDecimal(lRow["RBYEAR"]);
                        lYear.RBActualRORWASpecified = lRow["ACTUALRORWA"] != DBNull.Value;
                        if (lYear.RBActualRORWASpecified)
                            lYear.RBActualRORWA = Convert.ToDecimal(lRow["ACTUALRORWA"]);
                        lYear.RBRBCZCreditVolume = lRow["RBCZCREDITVOLUME"] == DBNull.Value ? null : lRow["RBCZCREDITVOLUME"].ToString();
                        lYear.RBActualROSCC = lRow["ACTUALROSCC"] == DBNull.Value ? null : lRow["ACTUALROSCC"].ToString();
                        lYear.RBTotalCreditVolumeSpecified = lRow["TOTALCREDITVOLUME"] != DBNull.Value;
                        if (lYear.RBTotalCreditVolumeSpecified)
                            lYear.RBTotalCreditVolume = Convert.ToDecimal(lRow["TOTALCREDITVOLUME"]);
                        lResult.Add(lYear);
                    }
                    aClientPotential = lResult;
                }
                return true;
            }
            catch (Exception ex)
            {
                aError = ex.Message;
                return false;
            }
        }
    }

    /// <summary>A customer's client potential as CRM's account plan gives it.</summary>
    public class ClientPotential
    {
        public decimal ActualRORWA { get; set; }
        public decimal RBCZCreditVolume { get; set; }
        public decimal ActualROSCC { get; set; }
        public decimal TotalCreditVolume { get; set; }
    }
}
