// Stand-in for the bank's common services library (RB.Isor.Common.Services): the partner as the
// subject directory hands it out (SubjectDirectory fills it), and the partner types of
// RM_PARTNER.IDPARTNERTYPE.
namespace RB.Isor.Common.Services
{
    public class Partner
    {
        /// <summary>The partner's id in the ISR database (RM_PARTNER.IDPARTNER).</summary>
        public long IdPartner { get; internal set; }

        /// <summary>The subject's id in the directory (RM_PARTNER.CODE).</summary>
        public string IdSubject { get; internal set; }

        public string DisplayName { get; internal set; }

        public string DisplayIdent { get; internal set; }

        /// <summary>The directory's client type code.</summary>
        public string Type { get; internal set; }

        /// <summary>The partner was fused into another one (RM_PARTNER.FUSION_ACCEPTEDAT).</summary>
        public bool IsPartnerObsolete { get; internal set; }

        /// <summary>The partner has a successor (RM_PARTNER.IDPARTNER_SUCCESSOR).</summary>
        public bool HasPartnerSuccesor { get; internal set; }

        /// <summary>The party id in the CRM (Siebel); null when the directory has none.</summary>
        public long? IdSiebel { get; internal set; }

        /// <summary>The client number in the core banking system (MIDAS).</summary>
        public string MIDAS { get; internal set; }

        public string Rating { get; internal set; }

        /// <summary>The code of the rating model (a rating segment, RM_RATINGSEGMENT.CODE).</summary>
        public string RatingModel { get; internal set; }

        /// <summary>The rating's approval date as text, "yyyy-MM-dd"; null when there is none.</summary>
        public string RatingApprovalDate { get; internal set; }

        /// <summary>The credit risk strategy code (list item code of C_NRD_CRS).</summary>
        public string Crs { get; internal set; }

        /// <summary>The partner's primary risk manager; null when none is assigned.</summary>
        public Care PrimaryCareRisk { get; internal set; }

        /// <summary>1 for a client of the group's GAMS.</summary>
        public int? GamsClient { get; internal set; }

        /// <summary>1 when the partner's account manager unit (PAM) is in RB CZ.</summary>
        public int? PamRbCz { get; internal set; }

        public string Pam { get; internal set; }

        /// <summary>The GICS code number of the partner's industry.</summary>
        public string Gics { get; internal set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(DisplayIdent) ? DisplayName : DisplayName + " (" + DisplayIdent + ")";
        }

        /// <summary>A user who cares for the partner.</summary>
        public class Care
        {
            public long IdUser { get; internal set; }
        }
    }

    /// <summary>The partner types of RM_PARTNER.IDPARTNERTYPE and IDPARTNERTYPE2.</summary>
    public enum IdentifierPartnerType
    {
        Corporate = 1,
        Municipality = 3,
        Delicate = 4
    }
}
