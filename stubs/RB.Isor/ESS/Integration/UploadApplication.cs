// Stand-in for the parameters of the ESS asynchronous operation UploadApplication
// (RB.Isor.ESS.Integration): the application a limit reports to CRM, as the caller fills it and
// hands it to the queue as XML (XmlSerializer), and as the operation reads it back from that XML.
using System.Xml.Serialization;

namespace RB.Isor.ESS.Integration
{
    public class UploadApplication
    {
        public string ApplicationID { get; set; }
        public string ProductCategoryNumber { get; set; }
        public string IntegrationID { get; set; }
        public string ProductType { get; set; }
        public string ExternalStatus { get; set; }
        public string CurrencyCode { get; set; }
        public string OportunityID { get; set; }
        public string ApplicationAmount { get; set; }
        public string ApplicationNumber { get; set; }
        public string ApplicationSource { get; set; }
        public string Type { get; set; }
        public string Worker { get; set; }
        public string Channel { get; set; }
        public string Limit { get; set; }
        public string Status { get; set; }
        public string CloseOutReason { get; set; }

        [XmlArrayItem("Relation", IsNullable = false)]
        public UploadApplicationRelationsRelation[] Relations { get; set; }
    }

    /// <summary>A party of the application and its relation to it.</summary>
    public class UploadApplicationRelationsRelation
    {
        public string PartyID { get; set; }
        public string RelationType { get; set; }
    }
}
