/*
 * Exchanges limit and opportunity data with Siebel CRM services and writes a trace of each step to
 * ID_LOG through SaveLog, which never throws. GetOportunities asks the service for opportunities
 * per partner and product category and drops those already bound to a live limit.
 * CallUploadApplication turns a limit into an UploadApplication object, serializes it to XML and
 * queues it as an asynchronous request. UploadApplication takes XML of that shape, builds the
 * service request from it and stores the returned application id. oCRMAccountPlan reads a party's
 * client potential from an account-plan service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using cz.belletix.db;

using RB.Isor.Integration.ESB.SAL_00011;
using RB.Isor.Integration.Common;
using RB.Isor.ESS.Integration;
using RB.Isor.Common.Services;
using RB.Isor.Integration.ESB.SAL_00012;

namespace cz.belletix.ISRCorporateBase
{
    public class oCRM
    {
        /// <summary>
        /// Returns opportunities for the given partners and the product's category numbers; the
        /// other product and limit arguments are not read here. A single failed service call aborts
        /// the whole search with an exception and discards the opportunities already gathered.
        /// </summary>
        public static List<Oportunity> GetOportunities(DBLib aDb, DataTable aPartners, object aIdProductRCCG, object aIdProductType,
                                                        object aIdLimitTree, object aIdProduct, String userName)
        {
            SaveLog(aDb, "GetOportunities_byUser", userName);

            String aSessionId = "";

            // neexistuje konfigurace RM - SiebelSubTableId
            String siebelSubTableId = "Product";
            String aResponse = "";
            
            List<String> prodCatNumsList = Siebel.GetSiebelSubtableId(aDb, Convert.ToInt64(aIdProduct));
            List<KeyValuePair<String, String>> aResultXml = null;
            List<Oportunity> resultOps = new List<Oportunity>();

            // Without a category number there is nothing to query, so an empty list is returned
            // after logging rather than an error.
            if (prodCatNumsList.Count == 0)
            {
                SaveLog(aDb, "GetOportunities_Error", "ProdCatNum not found. IdProduct: " + aIdProduct);
                return resultOps;
            }

            // Holds ids already added across all partners and categories, so an opportunity
            // returned for two partners is listed once. It keeps the name and ident of the first
            // partner row that produced it.
            List<String> opIds = new List<String>();
            Partner siebelPartner;
            foreach (DataRow pr in aPartners.Rows)
            {
                siebelPartner = SubjectDirectory.GetPartnerByIdPartner(aDb, Convert.ToInt64(pr["IDPARTNER"]), userName);
                // Partners unknown to Siebel are skipped with a warning rather than failing the
                // search.
                if (siebelPartner.IdSiebel == null)
                {
                    SaveLog(aDb, "GetOportunities_Warning", "u partnera nenalezeno Siebel partyId. IdPartner: " + siebelPartner.IdPartner);
                    continue;
                }
                SaveLog(aDb, "GetOportunities_Call", "PartnerIdSiebel: " + siebelPartner.IdSiebel.Value + " /ProdCatNum: " + String.Join(", ", prodCatNumsList));

                foreach (String prodCatNum2 in prodCatNumsList)
                {
                    // The session id is passed empty and the sub-table is always Product;
                    // aResponse and aResultXml are passed by ref and reused across calls.
                    if (P11137_Calls.SAL_00009_GetOpportunityListSearch(aSessionId, siebelPartner.IdSiebel.Value, prodCatNum2, siebelSubTableId,
                        ref aResponse, ref aResultXml))
                    {
                        SaveLog(aDb, "GetOportunities_Result", "Result: " + aResponse + " /ListCount: " + aResultXml.Count);
                        foreach (KeyValuePair<string, string> sOp in aResultXml)
                        {
                            //probably in oportunity list multiple parties
                            if (!opIds.Contains(sOp.Key) && !ExistOportunityInActiveLimit(aDb, sOp.Key))
                            {
                                resultOps.Add(new Oportunity(sOp.Key, sOp.Value, prodCatNum2, pr["PARTNERNAME"].ToString(), pr["PARTNERIDENT"].ToString()));
                                opIds.Add(sOp.Key);
                            }
                        }
                    }
                    else
                    {
                        SaveLog(aDb, "GetOportunities_Error", "Result: " + aResponse);
                        throw new Exception("P11137_Calls.SAL_00009_GetOpportunityListSearch: " + aResponse);
                    }
                }
            }

            return resultOps;
        }

        /// <summary>
        /// True when at least one limit property carries the opportunity id and neither its
        /// document item nor its document is CANCELED. GetOportunities leaves such opportunities
        /// out because they are already in use.
        /// </summary>
        protected static Boolean ExistOportunityInActiveLimit(DBLib aDb, String aIdOportunity)
        {
            String sql = @"SELECT COUNT(1)
							FROM ID_CORPLIMITPROPERTY P
							JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENTITEM = P.IDDOCUMENTITEM
							JOIN RM_DOCUMENTITEMSTATETYPE DIST ON DIST.IDDOCUMENTITEMSTATETYPE = DI.IDDOCUMENTITEMSTATETYPE
							JOIN RM_DOCUMENT D ON D.IDDOCUMENT = DI.IDDOCUMENT
							JOIN RM_DOCUMENTSTATETYPE DST ON DST.IDDOCUMENTSTATETYPE = D.IDDOCUMENTSTATETYPE
							WHERE P.IDOPORTUNITY = @IDO AND DIST.CODE <> 'CANCELED' AND DST.CODE <> 'CANCELED'";

            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddString("IDO", aIdOportunity);

            return aDb.GetLongResult(sql, pc) > 0;
        }
        /// <summary>
        /// Sends an application to the CRM upload service from XML describing an UploadApplication
        /// object and returns the service's success flag. Errors while building or sending the
        /// request are logged and returned in aError with false. The XML string is deserialized
        /// before the try block, so a malformed one reaches the caller as an exception.
        /// </summary>
        public static bool UploadApplication(DBLib aDb, String aXmlParams, out String aError)
        {
            SaveLog(aDb, "UploadApplication_RequestParams", aXmlParams);

            //for CRM intergration log
            XmlReader xr1 = XmlReader.Create(new StringReader(aXmlParams));
            XmlSerializer s1 = new XmlSerializer(typeof(UploadApplication));
            UploadApplication r1 = (UploadApplication)s1.Deserialize(xr1);

            bool ret = false;
            uploadApplicationRequest req = null;
            string strIntID = r1.IntegrationID;
            string strApplicationID = string.Empty;
            string sCompl = string.Empty;
            aError = string.Empty;

            try
            {
                string sSessionId = "";
                uploadApplicationRequestCustomerApplicationContainerApplicationListOfRelationRelation oRel;
                uploadApplicationRequestCustomerApplicationContainerApplicationListOfRelationRelation[] arrRel
                                     = new uploadApplicationRequestCustomerApplicationContainerApplicationListOfRelationRelation[r1.Relations.Length];

                // Each input relation keeps its party id and relation type, in the same order.
                for (int i = 0; i < r1.Relations.Length; i++)
                {
                    oRel = new uploadApplicationRequestCustomerApplicationContainerApplicationListOfRelationRelation()
                    {
                        PartyID = r1.Relations[i].PartyID,
                        RBApplicationRelationType = r1.Relations[i].RelationType
                    };
                    arrRel[i] = oRel;
                }

                // The first relation's party becomes the customer, so at least one relation is
                // required; with none, the indexing throws and the method returns false with the
                // error text. The amounts arrive as strings and are parsed with the current
                // culture; an unparsable value also ends in the catch block.
                req = new uploadApplicationRequest()
                {
                    Customer = new uploadApplicationRequestCustomer()
                    {
                        PartyID = r1.Relations[0].PartyID,
                        ApplicationContainer = new uploadApplicationRequestCustomerApplicationContainer()
                        {
                            Application = new uploadApplicationRequestCustomerApplicationContainerApplication()
                            {
                                RBApplicationID = r1.ApplicationID,
                                RBProductCategoryNumber = r1.ProductCategoryNumber,
                                IntegrationId = r1.IntegrationID,
                                DWHProductType = r1.ProductType,
                                RBExternalStatus = r1.ExternalStatus,
                                CurrencyCode = r1.CurrencyCode,
                                ParentOpportunityName = r1.OportunityID,
                                ApplicationAmountIn = Convert.ToDecimal(r1.ApplicationAmount),
                                RBExternalApplicationNumber = r1.ApplicationNumber,
                                RBApplicationSource = r1.ApplicationSource,
                                RBType = r1.Type,
                                RBUpdatedByWorkerIDExt = r1.Worker,
                                Channel = r1.Channel,
                                RBTotalLimitIn = Convert.ToDecimal(r1.Limit),
                                OpportunityStatus = r1.Status,
                                CloseOutReason = r1.CloseOutReason,
                                ListOfRelation = new uploadApplicationRequestCustomerApplicationContainerApplicationListOfRelation()
                                {
                                    Relation = arrRel
                                }
                            }
                        }
                    }
                };

                //for CRM Integration Log
                XmlSerializer s2 = new XmlSerializer(req.GetType());
                using (StringWriter sww = new StringWriter())
                {
                    s2.Serialize(sww, req);
                    SaveLog(aDb, "UploadApplication_InRequest", sww.ToString());
                }

                // ret stays false if anything above throws. The service fills strApplicationID,
                // and when it is not blank it is stored against the integration id, which
                // CallUploadApplication sets to the limit's LimitUID.
                ret = P11125_Calls.SAL_00011_UploadApplication(sSessionId, req, ref sCompl, ref strApplicationID);

                if (strApplicationID.Trim() != string.Empty)
                    isrLimit.SaveApplicationID(aDb, strIntID, strApplicationID);
            }
            catch (Exception ex)
            {
                SaveLog(aDb, "UploadApplication_Error", ex.ToString());
                aError = ex.ToString();
            }
            // Logged after success and failure alike, so every request leaves a response entry,
            // with empty values when the call never happened.
            SaveLog(aDb, "UploadApplication_Response", "Completed: " + sCompl + " /AppID: " + strApplicationID);
            return ret;
        }

        /// <summary>
        /// Builds the upload parameters from a limit, serializes them and queues them
        /// asynchronously instead of calling the service directly, then records aOpenLost as
        /// LastCrmStatus on the limit object. Nothing is sent for a limit already won that has an
        /// application id. A partner without a Siebel id aborts the method before anything is
        /// queued.
        /// </summary>
        public static void CallUploadApplication(DBLib aDb, isrLimit aLimit, String aStepName, String aOpenLost, Int64 aIdUser, String userName)
        {
            if (aLimit.LastCrmStatus == "Win" && !String.IsNullOrEmpty(aLimit.ApplicationID))
                return;

            UploadApplication param = new UploadApplication();

            param.ApplicationID = aLimit.ApplicationID;

            List<String> prodCatNums;
            // A category stored on the limit takes precedence; otherwise the first id from
            // Siebel.GetSiebelSubtableId is used, or an empty string when the product has none.
            if (!String.IsNullOrEmpty(aLimit.ProdCatNum))
            {
                param.ProductCategoryNumber = aLimit.ProdCatNum;
            }
            else
            {
                prodCatNums = Siebel.GetSiebelSubtableId(aDb, Convert.ToInt64(aLimit.IdProduct));
                if (prodCatNums.Count > 0)
                    param.ProductCategoryNumber = prodCatNums.First();
                else
                    param.ProductCategoryNumber = "";
            }

            param.IntegrationID = aLimit.LimitUID.ToString();
            param.ProductType = "";
            param.ExternalStatus = aStepName;
            param.CurrencyCode = aLimit.LimitCurrency;
            param.OportunityID = aLimit.IdOportunity;
            param.ApplicationAmount = aLimit.Change.ToString();
            // The application number is cut to its first 30 characters: a 45-character limit name
            // sends only characters 0 to 29.
            param.ApplicationNumber = aLimit.LimitName.Length > 30 ? aLimit.LimitName.Substring(0, 30) : aLimit.LimitName;
            param.ApplicationSource = "ISOR";
            param.Type = "Limit";
            param.Worker = GetWsAuthName(aDb, aIdUser);
            param.Channel = "Branch";
            param.Limit = aLimit.New.ToString();
            param.Status = aOpenLost;
            param.CloseOutReason = "Other";

            List<String> siebelPartnersIdList = new List<String>();
            Partner p;
            // Every partner row must resolve to a Siebel id. The row order becomes the relation
            // order, so the first partner becomes the customer in UploadApplication.
            for (int i = 0; i < aLimit.Partners.Rows.Count; i++)
            {
                p = SubjectDirectory.GetPartnerByIdPartner(aDb, Convert.ToInt64(aLimit.Partners.Rows[i]["IDPARTNER"]), userName);
                if (p.IdSiebel != null)
                {
                    SaveLog(aDb, "CallUploadApplication_Partner", p.DisplayName + ", Siebel ID = " + p.IdSiebel.Value.ToString());
                    siebelPartnersIdList.Add(p.IdSiebel.Value.ToString());
                }
                else
                {
                    throw new Exception(String.Format("Siebel ID pro partnera {0} nebylo v SD nalezeno!", p.DisplayName));
                }
            }

            // Every partner gets the relation type Drawing client.
            param.Relations = new UploadApplicationRelationsRelation[siebelPartnersIdList.Count];
            for (int i = 0; i < siebelPartnersIdList.Count; i++)
            {
                param.Relations[i] = new UploadApplicationRelationsRelation();
                param.Relations[i].PartyID = siebelPartnersIdList[i];
                param.Relations[i].RelationType = "Drawing client";
            }

            String strParamsXml;
            MemoryStream ms = null;
            StreamWriter sw = null;

            try
            {
                ms = new MemoryStream();
                // UTF-16 is written here, without the byte order mark UploadApplication cannot
                // read, and decoded with UnicodeEncoding below, so the two encodings must stay
                // the same.
                sw = new StreamWriter(ms, new UnicodeEncoding(false, false));

                XmlSerializer xs = new XmlSerializer(typeof(UploadApplication));

                xs.Serialize(sw, param);

                // The whole stream is copied back from the start and decoded as UTF-16; Trim drops
                // whitespace at both ends of the resulting text.
                int iCount = (int)ms.Length;
                byte[] byData = new byte[iCount];

                ms.Seek(0, SeekOrigin.Begin);
                ms.Read(byData, 0, iCount);

                System.Text.UnicodeEncoding oUnicodeEncoding = new System.Text.UnicodeEncoding();
                strParamsXml = oUnicodeEncoding.GetString(byData).Trim();
            }
            catch (Exception ex)
            {
                SaveLog(aDb, "CallUploadApplication_Error", ex.ToString());
                throw new Exception(ex.Message, ex);
            }
            finally
            {
                if (ms != null)
                    ms.Close();
                if (sw != null)
                    sw.Close();
            }
            SaveLog(aDb, "CallUploadApplication_ParamsXml", strParamsXml);

            String result;
            // The XML goes to the asynchronous request queue under the UploadApplication operation
            // code, and result is only logged. An exception here is not caught, so LastCrmStatus
            // is then left unchanged.
            AsyncProcessingCalls.AddRequestCall(AsyncOperationCodeManager.AsyncOperationCodes.ESS.UploadApplication,
                                                "CTX001", strParamsXml, out result);

            aLimit.LastCrmStatus = aOpenLost;
            SaveLog(aDb, "CallUploadApplication_AssyncResult", result);
        }

        /// <summary>
        /// Looks up the user's currently valid web-service ids, highest first, and returns the
        /// upper-cased authname of the first one that contains CZA, cut to start at CZA. For an
        /// authname such as DOMAIN\cza123 it returns CZA123. With no match it returns an empty
        /// string.
        /// </summary>
        protected static String GetWsAuthName(DBLib aDb, long aIdUser)
        {
            String sql = "SELECT WSID FROM RM_USERWSID WHERE IDUSER = @U AND @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY WSID DESC";
            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddLong("U", aIdUser);
            pc.AddDateTime("NOW", DateTime.Now);
            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sql, pc);

            String aName;
            int k;
            UserComm uc = new UserComm();
            foreach (DataRow r in dt.Rows)
            {
                aName = uc.GetUserWSAuthnameById(Convert.ToInt32(r["WSID"])).ToUpper();
                k = aName.IndexOf("CZA");
                if (k > -1)
                    return aName.Substring(k);
            }

            return "";
        }

        /// <summary>
        /// Reports a limit version as won, using its last approval authority as the step name,
        /// unless its CRM status is already Win or Lost. The limit is loaded with ENG, and any
        /// error is logged and rethrown, wrapped with the same message.
        /// </summary>
        public static void CallUploadApplicationWin(DBLib aDb, long aLimitUID, long IdLimitVersion, long aIdUser, String userName)
        {
            SaveLog(aDb, "CallUploadApplicationWin_Request", String.Format("LimitUID: {0}, IdLimitVersion: {1}", aLimitUID, IdLimitVersion));
            try
            {
                isrLimit limit = new isrLimit(aDb, null, IdLimitVersion, "ENG");
                if (limit.LastCrmStatus != "Win" && limit.LastCrmStatus != "Lost")
                {
                    CallUploadApplication(aDb, limit, limit.GetLastApprovalAutority(), "Win", aIdUser, userName);
                }
            }
            catch (Exception ex)
            {
                SaveLog(aDb, "CallUploadApplicationWin_Error", ex.ToString());
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Inserts one ID_LOG row stamped with the current time and the fixed author oCRM; every
        /// exception is swallowed so logging never interrupts the caller.
        /// </summary>
        protected static void SaveLog(DBLib aDb, String aFrom, String aTxt)
        {
            try
            {
                String sql = @"INSERT INTO ID_LOG (IDLOG, PAGE, LOGEDAT, LOGEDBY, LOG) VALUES (ID_LOG_SEQ.NEXTVAL, @PAG, @NOW, 'oCRM', @TXT)";

                ParameterCollection pc = new ParameterCollection(aDb);
                pc.AddString("PAG", aFrom);
                pc.AddString("TXT", aTxt);
                pc.AddDateTime("NOW", System.DateTime.Now);

                aDb.ExecuteNonQuery(sql, pc);
            }
            catch (Exception) 
            { }
        }
    }

    /// <summary>
    /// Holds one opportunity found by GetOportunities, together with the partner it was found for.
    /// </summary>
    public class Oportunity
    {
        public String Id { get; set; }
        public String Name { get; set; }
        public String ProdCatNum { get; set; }
        public String PartnerName { get; set; }
        public String PartnerIdent { get; set; }

        public Oportunity(String id, String name, String prodCatNum, String partnerName, String partnerIdent)
        {
            Id = id;
            Name = name;
            ProdCatNum = prodCatNum;
            PartnerName = partnerName;
            PartnerIdent = partnerIdent;
        }
    }
}

namespace cz.belletix.ISRCorporateBase
{
    public class oCRMAccountPlan
    {
        /// <summary>
        /// Returns the client potential of a Siebel party for its latest year, or a ClientPotential
        /// with default values when the service returns no rows. A failed call throws with the
        /// service's error text.
        /// </summary>
        public static ClientPotential GetDetailedList(Int64 aPartyId)
        {
            String sSessionId = "";
            String sOutError = "";
            ClientPotential cp;
            accountPlanGetDetailedListResponseResponseCustomerRBAPClientPotencial maxYearRow;

            List<accountPlanGetDetailedListResponseResponseCustomerRBAPClientPotencial> apPotList = null;

            if (P11583_Calls.SAL_00012_AccountPlanGetDetailedList_ClientPotential(sSessionId, aPartyId, ref sOutError, ref apPotList))
            {
                cp = new ClientPotential();

                if (apPotList != null && apPotList.Count > 0)
                {
                    //WCF definici mame, takze dirty enumeration..
                    decimal maxYear = apPotList.Select(year => year.RBYear).Max();
                    // Takes the first row with the highest RBYear; when several rows share the top
                    // year, only the first is used.
                    maxYearRow = apPotList.Where(row => row.RBYear == maxYear).FirstOrDefault();

                    // Fields that have a Specified flag are copied only when the service marked
                    // them present; otherwise the ClientPotential default stays.
                    if (maxYearRow.RBActualRORWASpecified)
                    {
                        cp.ActualRORWA = maxYearRow.RBActualRORWA;
                    }

                    try
                    {
                        // The volume is stored in thousands: 2500000 becomes 2500, and a value
                        // that will not convert gives 0.
                        cp.RBCZCreditVolume = Convert.ToDecimal(maxYearRow.RBRBCZCreditVolume) / 1000;
                    }
                    catch
                    {
                        cp.RBCZCreditVolume = 0;
                    }

                    try
                    {
                        // Falls back to 0 in the same way, but without scaling.
                        cp.ActualROSCC = Convert.ToDecimal(maxYearRow.RBActualROSCC);
                    }
                    catch
                    {
                        cp.ActualROSCC = 0;
                    }

                    if (maxYearRow.RBTotalCreditVolumeSpecified)
                    {
                        cp.TotalCreditVolume = maxYearRow.RBTotalCreditVolume;
                    }
                }
                return cp;
            }
            else
            {
                throw new Exception("P11583_Calls.SAL_00012_AccountPlanGetDetailedList_ClientPotential: " + sOutError);
            }

        }

    }
}
