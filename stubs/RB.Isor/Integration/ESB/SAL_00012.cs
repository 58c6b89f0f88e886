// Stand-in for the ESB proxy type of operation SAL_00012 (AccountPlanGetDetailedList, Siebel CRM
// service P11583): one account-plan year of a customer's client potential, as
// P11583_Calls.SAL_00012_AccountPlanGetDetailedList_ClientPotential hands it out. A Specified flag
// is false when CRM sent no value for its field.
namespace RB.Isor.Integration.ESB.SAL_00012
{
    public class accountPlanGetDetailedListResponseResponseCustomerRBAPClientPotencial
    {
        public decimal RBYear { get; set; }
        public decimal RBActualRORWA { get; set; }
        public bool RBActualRORWASpecified { get; set; }
        public string RBRBCZCreditVolume { get; set; }
        public string RBActualROSCC { get; set; }
        public decimal RBTotalCreditVolume { get; set; }
        public bool RBTotalCreditVolumeSpecified { get; set; }
    }
}
