// Stand-in for the ESB proxy types of operation SAL_00011 (UploadApplication, Siebel CRM service
// P11125): the request as the callers build it with object initializers and serialize with
// XmlSerializer. P11125_Calls (RB.Isor.Integration.Common) takes it.
namespace RB.Isor.Integration.ESB.SAL_00011
{
    public class uploadApplicationRequest
    {
        public uploadApplicationRequestCustomer Customer { get; set; }
    }

    public class uploadApplicationRequestCustomer
    {
        public string PartyID { get; set; }

        public uploadApplicationRequestCustomerApplicationContainer ApplicationContainer { get; set; }
    }

    public class uploadApplicationRequestCustomerApplicationContainer
    {
        public uploadApplicationRequestCustomerApplicationContainerApplication Application { get; set; }
    }

    public class uploadApplicationRequestCustomerApplicationContainerApplication
    {
        public string RBApplicationID { get; set; }
        public string RBProductCategoryNumber { get; set; }
        public string IntegrationId { get; set; }
        public string DWHProductType { get; set; }
        public string RBExternalStatus { get; set; }
        public string CurrencyCode { get; set; }
        public string ParentOpportunityName { get; set; }
        public decimal ApplicationAmountIn { get; set; }
        public string RBExternalApplicationNumber { get; set; }
        public string RBApplicationSource { get; set; }
        public string RBType { get; set; }
        public string RBUpdatedByWorkerIDExt { get; set; }
        public string Channel { get; set; }
        public decimal RBTotalLimitIn { get; set; }
        public string OpportunityStatus { get; set; }
        public string CloseOutReason { get; set; }
        public uploadApplicationRequestCustomerApplicationContainerApplicationListOfRelation ListOfRelation { get; set; }
    }

    public class uploadApplicationRequestCustomerApplicationContainerApplicationListOfRelation
    {
        public uploadApplicationRequestCustomerApplicationContainerApplicationListOfRelationRelation[] Relation { get; set; }
    }

    public class uploadApplicationRequestCustomerApplicationContainerApplicationListOfRelationRelation
    {
        public string PartyID { get; set; }
        public string RBApplicationRelationType { get; set; }
    }
}
