// Stand-in for the ESB client of Siebel CRM service P11137 (RB.Isor.Integration.Common), operation
// SAL_00009 GetOpportunityListSearch: the opportunities CRM holds for a party, searched by a
// product category number in one of CRM's product sub-tables. CRM's opportunities are the rows of
// CRM_OPPORTUNITY (db/isr/64_integration.sql).
using System;
using System.Collections.Generic;
using System.Data;
using cz.belletix.db;

namespace RB.Isor.Integration.Common
{
    public static class P11137_Calls
    {
        /// <summary>
        /// Fills aOpportunities with the party's opportunities of the product category (key the
        /// opportunity id, value its name) and aResponse with the call's status. A failed call
        /// gives false with the error in aResponse.
        /// </summary>
        public static bool SAL_00009_GetOpportunityListSearch(string aSessionId, long aPartyId, string aProdCatNum, string aSubTableId,
                                                              ref string aResponse, ref List<KeyValuePair<string, string>> aOpportunities)
        {
            try
            {
                using (DBLib lDb = ServerStore.Open())
                {
                    ParameterCollection lPars = new ParameterCollection(lDb);
                    lPars.AddLong("PARTYID", aPartyId);
                    lPars.AddString("PRODCATNUM", aProdCatNum);
                    lPars.AddString("SUBTABLE", aSubTableId);
                    DataTable lTable = lDb.GetDataTable(@"SELECT IDOPPORTUNITY, NAME FROM CRM_OPPORTUNITY
                        WHERE PARTYID = @PARTYID AND PRODCATNUM = @PRODCATNUM AND SUBTABLE = @SUBTABLE ORDER BY IDOPPORTUNITY", lPars);

                    List<KeyValuePair<string, string>> lResult = new List<KeyValuePair<string, string>>();
                    foreach (DataRow lRow in lTable.Rows)
                        lResult.Add(new KeyValuePair<string, string>(lRow["IDOPPORTUNITY"].ToString(), lRow["NAME"].ToString()));
                    aOpportunities = lResult;
                }
                aResponse = "OK";
                return true;
            }
            catch (Exception ex)
            {
                aResponse = ex.Message;
                return false;
            }
        }
    }
}
