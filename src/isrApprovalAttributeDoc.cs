/*
 * Manages the attributes entered during approval, stored as one document record plus a set of
 * named properties, each under an AA_ code with a type string. Load runs the base load and then
 * pulls every attribute through GetMyProperty into its backing field. Save opens a transaction and
 * saves the base record with status INPROCESS. Only when that returns a positive result does it
 * write every field back through SaveProperty, and it then commits. Most attributes stay untyped
 * objects that pass through unchanged; ReviewAut and FinInGroup become bool from Y/N text, and
 * ChangeRBCZ becomes a nullable decimal. Static helpers query sector, industry and NACE lists
 * valid at the current moment, and check a saved next review date against today.
 */
using cz.belletix.db;
using System;
using System.Data;

namespace cz.belletix.ISRCorporateBase
{
    /// <summary>
    /// K tomuto dokumentu se vazeji atributy, ktere lze zadavat v ramci schvalovani
    /// </summary>
    public class isrApprovalAttributeDoc : isrDocument
    {
        #region const

        /// <summary>
        /// Property codes that Load passes to GetMyProperty and Save passes to SaveProperty, each
        /// paired with the _TYPE constant of the same stem. Changing a code makes the attribute
        /// read and write under the new key, so values already saved under the old code are no
        /// longer found by Load.
        /// </summary>
        public const string NACECODE_ID_CODE = "AA_IDNACECODE";
        public const string SECTOR_NEW_ID_CODE = "AA_IDSECTOR_NEW";
        public const string INDUSTRY_NEW_ID_CODE = "AA_IDINDUSTRY_NEW";
        public const string TRANSACTIONTYPE_ID_CODE = "AA_IDTRANSTYPE";
        public const string SYNDICATEDWITH_CODE = "AA_SYNDICWITH";
        public const string INDUSTRYGROUP_ID_CODE = "AA_IDNACE";
        public const string SECTOR_ID_CODE = "AA_IDSECTOR";
        public const string INDUSTRY_ID_CODE = "AA_IDINDUSTRY";
        public const string MARKETPOSITION_ID_CODE = "AA_IDMARKETPOS";
        public const string LOANTOANOFFICER_CODE = "AA_LOANTOOB";
        public const string EXTENSIONOFTHELIMITS_CODE = "AA_LIMITEX";
        public const string RISKNEUTRALSHIFFT_CODE = "AA_RISKNEUTRALSHIFT";
        public const string RETRANSACTION_CODE = "AA_RETRANSACTION";
        public const string FORINFO_ID_CODE = "AA_IDFORINFO";
        public const string OWNERSHIP_CODE = "AA_OWNERSHIP";
        public const string EXTERNALCOMMITMENT_CODE = "AA_EXTCOMMIT";
        public const string FINALTAKEINRZB_CODE = "AA_FINALTAKE";
        public const string THEREOFSYNDICATED_CODE = "AA_SYNDICTHERE";
        public const string INTERNALLIMITINLINE_CODE = "AA_LIMITINLINE";
        public const string BREACHOFADJUSTED_CODE = "AA_BR_ADJUSTED";
        public const string BREACHOFADJUSTEDNOTE_CODE = "AA_BR_ADJUSTED_NOTE";
        /// <summary>
        /// Each breach flag has a companion NOTE code for its free text: the flag pairs with a BOOL
        /// type and the note with TEXT. Load and Save move the two fields of a pair independently,
        /// so a note can be stored without its flag and the reverse.
        /// </summary>
        public const string BREACHOFEXCLUDED_CODE = "AA_BR_EXIND";
        public const string BREACHOFEXCLUDEDNOTE_CODE = "AA_BR_EXIND_NOTE";
        public const string BREACHOFMINROSCC_CODE = "AA_BR_ROSCC";
        public const string BREACHOFMINROSCCNOTE_CODE = "AA_BR_ROSCC_NOTE";
        public const string BREACHOFGENERAL_CODE = "AA_BR_GENUC";
        public const string BREACHOFGENERALNOTE_CODE = "AA_BR_GENUC_NOTE";
        public const string BREACHOFSPECIFIC_CODE = "AA_BR_SPECUC";
        public const string BREACHOFSPECIFICNOTE_CODE = "AA_BR_SPECUC_NOTE";
        /// <summary>
        /// GAMS client, PAM in RBCZ, PAM and PAM unit form a block that Load and Save handle one
        /// after another. The unit is an ID (LONG) while PAM itself is a STRING.
        /// </summary>
        public const string GAMSCLIENT_CODE = "AA_GAMSCLIENT";
        public const string PAMINRBCZ_CODE = "AA_PAMCZ";
        public const string PAM_CODE = "AA_PAM";
        public const string PAMUNIT_ID_CODE = "AA_IDPAMUNIT";
        /// <summary>
        /// Change vs. RBCZ is the one DECIMAL attribute whose field is a typed decimal? rather than
        /// an object. Load converts it explicitly, and its neighbouring limit codes stay untyped.
        /// </summary>
        public const string CHANGERBCZ_CODE = "AA_RBCZCH";
        public const string RZBAGINTERNAL_CODE = "AA_RZB_INT";
        public const string RZBGROUPINTERNAL_CODE = "AA_RZBG_INT";
        public const string GUARANTEECOVERAGE_CODE = "AA_GUARANTEE";
        /// <summary>
        /// Besides Load and Save, both static review-date checks read this code directly from the
        /// store through a freshly loaded instance.
        /// </summary>
        public const string NEXTREVIEWDATE_CODE = "AA_NEXTREVIEWDATE";
        /// <summary>
        /// This code and FININGRP_CODE hold their values as the text "Y" or "N" even though their
        /// type string is BOOL. Load maps only "Y" to true, and Save writes one of the two letters.
        /// </summary>
        public const string REVIEWAUT_CODE = "AA_REVIEWAUT";
        public const string RBCZBELOW_CODE = "AA_RBCZBELOW";
        public const string FININGRP_CODE = "AA_FININGRP";
        public const string COUNTRYOUTSIDECR_CODE = "AA_CNTROUTSIDECR";
        public const string COUNTRYLIMITAVAILABLE_CODE = "AA_CNTRLIMAVAILABLE";
        public const string COLLATERALSUBJECTOUTSIDECR_CODE = "AA_COLLSUBJOUTSIDECR";
        public const string GUARANTEERELEVANT_CODE = "AA_GUARANTEERELEV";
        public const string COUNTRYLIMITAVAILABLE2_CODE = "AA_CNTRLIMAVAILABLE2";
        public const string COMMENTSTOCOUNTRYLIMIT_CODE = "AA_COMMENTSTOCNTRLIM";
        public const string HEATMAP_CODE = "AA_HEATMAP";
        public const string BELOWLLL_CODE = "AA_BELOWLLL";
        public const string COMPLIANCESTATEMENT_CODE = "AA_COMPSTAT";

        /// <summary>
        /// Type strings handed to GetMyProperty and SaveProperty together with the matching code.
        /// The same stem links each code to its type, and an attribute read with one type and
        /// written with another would not round-trip the same way.
        /// </summary>
        public const string TRANSACTIONTYPE_ID_TYPE = "LONG";
        public const string SYNDICATEDWITH_TYPE = "TEXT";
        public const string NACECODE_STATUS_TYPE = "STRING";
        public const string NACECODE_ID_TYPE = "LONG";
        public const string SECTOR_NEW_ID_TYPE = "LONG";
        public const string INDUSTRY_NEW_ID_TYPE = "LONG";
        public const string INDUSTRYGROUP_ID_TYPE = "LONG";
        public const string SECTOR_ID_TYPE = "LONG";
        public const string INDUSTRY_ID_TYPE = "LONG";
        public const string MARKETPOSITION_ID_TYPE = "LONG";
        /// <summary>
        /// BOOL attributes held in object fields are returned exactly as GetMyProperty gives them,
        /// with no conversion to bool. Callers must interpret the stored form themselves, unlike
        /// ReviewAut and FinInGroup.
        /// </summary>
        public const string LOANTOANOFFICER_TYPE = "BOOL";
        public const string EXTENSIONOFTHELIMITS_TYPE = "BOOL";
        public const string RISKNEUTRALSHIFFT_TYPE = "BOOL";
        public const string RETRANSACTION_TYPE = "BOOL";
        public const string FORINFO_ID_TYPE = "LONG";
        public const string OWNERSHIP_TYPE = "TEXT";
        public const string EXTERNALCOMMITMENT_TYPE = "DECIMAL";
        public const string FINALTAKEINRZB_TYPE = "DECIMAL";
        public const string THEREOFSYNDICATED_TYPE = "DECIMAL";
        public const string INTERNALLIMITINLINE_TYPE = "BOOL";
        public const string BREACHOFADJUSTED_TYPE = "BOOL";
        public const string BREACHOFADJUSTEDNOTE_TYPE = "TEXT";
        public const string BREACHOFEXCLUDED_TYPE = "BOOL";
        public const string BREACHOFEXCLUDEDNOTE_TYPE = "TEXT";
        public const string BREACHOFMINROSCC_TYPE = "BOOL";
        public const string BREACHOFMINROSCCNOTE_TYPE = "TEXT";
        public const string BREACHOFGENERAL_TYPE = "BOOL";
        public const string BREACHOFGENERALNOTE_TYPE = "TEXT";
        public const string BREACHOFSPECIFIC_TYPE = "BOOL";
        public const string BREACHOFSPECIFICNOTE_TYPE = "TEXT";
        public const string GAMSCLIENT_TYPE = "BOOL";
        public const string PAMINRBCZ_TYPE = "BOOL";
        public const string PAM_TYPE = "STRING";
        public const string PAMUNIT_ID_TYPE = "LONG";
        public const string CHANGERBCZ_TYPE = "DECIMAL";
        public const string RZBAGINTERNAL_TYPE = "DECIMAL";
        public const string RZBGROUPINTERNAL_TYPE = "DECIMAL";
        public const string GUARANTEECOVERAGE_TYPE = "DECIMAL";
        /// <summary>
        /// The two static check methods pass the literal "DATE" instead of this constant, so the
        /// constant and those literals have to stay equal for the checks to read the same value
        /// that Save writes.
        /// </summary>
        public const string NEXTREVIEWDATE_TYPE = "DATE";
        public const string REVIEWAUT_TYPE = "BOOL";
        public const string RBCZBELOW_TYPE = "BOOL";
        public const string FININGRP_TYPE = "BOOL";
        public const string COUNTRYOUTSIDECR_TYPE = "BOOL";
        public const string COUNTRYLIMITAVAILABLE_TYPE = "BOOL";
        public const string COLLATERALSUBJECTOUTSIDECR_TYPE = "BOOL";
        public const string GUARANTEERELEVANT_TYPE = "BOOL";
        public const string COUNTRYLIMITAVAILABLE2_TYPE = "BOOL";
        public const string COMMENTSTOCOUNTRYLIMIT_TYPE = "TEXT";
        public const string HEATMAP_TYPE = "LONG";
        public const string BELOWLLL_TYPE = "BOOL";
        public const string COMPLIANCESTATEMENT_TYPE = "BOOL";

        /// <summary>
        /// List-group codes named after the list-backed attributes above, such as transaction type,
        /// sector, industry, market position and heat map. The PAM unit list uses a code without
        /// the C_AA_ prefix.
        /// </summary>
        public const string TRANSACTIONTYPE_LISTGROUPCODE = "C_AA_TRANSATYPE";
        public const string INDUSTRYGROUP_LISTGROUPCODE = "C_AA_INDUSTGROUP";
        public const string SECTOR_LISTGROUPCODE = "C_AA_SECTOR";
        public const string INDUSTRY_LISTGROUPCODE = "C_AA_SECTINDUSTRY";
        public const string MARKETPOSITION_LISTGROUPCODE = "C_AA_MARKETPOS";
        public const string FORINFO_LISTGROUPCODE = "C_AA_FORINFO";
        public const string PAMUNIT_LISTGROUPCODE = "CorpNWU";
        public const string HEATMAP_LISTGROUPCODE = "C_AA_HEATMAP";

        #endregion

        #region private
        /// <summary>
        /// Typ transakce
        /// </summary>
        private object mIdTransactionType;
        /// <summary>
        /// Syndikovane s
        /// </summary>
        private object mSyndicatedWith;
        /// <summary>
        /// CZ-NACE
        /// </summary>
        private object mIdNaceCode;
        /// <summary>
        /// Industry NEW
        /// </summary>
        private object mIdIndustryNew;
        /// <summary>
        /// Sector NEW
        /// </summary>
        private object mIdSectorNew;
        /// <summary>
        /// Industry group
        /// </summary>
        private object mIdIndustryGroup;
        /// <summary>
        /// Obor
        /// </summary>
        private object mIdIndustry;
        /// <summary>
        /// Sektor
        /// </summary>
        private object mIdSector;
        /// <summary>
        /// Tržní pozice
        /// </summary>
        private object mIdMarketPosition;
        /// <summary>
        /// Loan-to ... officer
        /// </summary>
        private object mLoanToOfficer;
        /// <summary>
        /// Extension of the limits
        /// </summary>
        private object mExtensionOfLimits;
        /// <summary>
        /// Risk Neutral Shift
        /// </summary>
        private object mRiskNeutralShift;
        /// <summary>
        /// Re-transaction
        /// </summary>
        private object mRETransaction;
        /// <summary>
        /// For information
        /// </summary>
        private object mIdForInfo;
        /// <summary>
        /// Vlastnicka struktura
        /// </summary>
        private object mOwnershipShareholders;
        /// <summary>
        /// External commitment (mil CZK)
        /// </summary>
        private object mExternalCommitment;
        /// <summary>
        /// Final take in RZB (mil. CZK)
        /// </summary>
        private object mFinalTakeInRZB;        
        /// <summary>
        /// Thereof syndicated with other banks (mil. CZK)
        /// </summary>
        private object mThereofSyndicated;
        /// <summary>
        /// Internal limit in line ?
        /// </summary>
        private object mInternalLimitInLine;        
        /// <summary>
        /// Breach of Adjusted Risk Limit Matrix
        /// </summary>
        private object mBreachOfAdjustedRiskLimitMatrix;
        /// <summary>
        /// Note to Breach of Adjusted Risk Limit Matrix
        /// </summary>
        private object mBreachOfAdjustedRiskLimitMatrixNote;
        /// <summary>
        /// Breach of Excluded Industry
        /// </summary>
        private object mBreachOfExcludedIndustry;
        /// <summary>
        /// Note to Breach of Excluded Industry
        /// </summary>
        private object mBreachOfExcludedIndustryNote;        
        /// <summary>
        /// Breach of Minimum ROSCC
        /// </summary>
        private object mBreachOfMinROSCC;
        /// <summary>
        /// Note to Breach of Minimum ROSCC
        /// </summary>
        private object mBreachOfMinROSCCNote;
        /// <summary>
        /// Breach of General Underwriting Criteria
        /// </summary>
        private object mBreachOfGeneralUnderwritingCriteria;
        /// <summary>
        /// Note to Breach of General Underwriting Criteria
        /// </summary>
        private object mBreachOfGeneralUnderwritingCriteriaNote;
        /// <summary>
        /// Breach of Specific Underwriting Criteria
        /// </summary>
        private object mBreachOfSpecificUnderwritingCriteria;
        /// <summary>
        /// Note to Breach of Specific Underwriting Criteria
        /// </summary>
        private object mBreachOfSpecificUnderwritingCriteriaNote;
        /// <summary>
        /// Klient pro GAMS
        /// </summary>
        private object mGAMSClient;
        /// <summary>
        /// PAM in RBCZ
        /// </summary>
        private object mPAMinRBCZ;
        /// <summary>
        /// PAM
        /// </summary>
        private object mPAM;
        /// <summary>
        /// PAM unit ID
        /// </summary>
        private object mIdPAMUnit;
        /// <summary>
        /// Change vs. RBCZ (mil CZK)
        /// </summary>
        private decimal? mChangeRBCZ;
        /// <summary>
        /// Proposed RZB AG Internal Limit incl. Counterparty Risk Figures (incl. RZB BG if EXPO Cross-Compliance per RZB BG) (mil. CZK)
        /// </summary>
        private object mRZBAGInternalLimit;
        /// <summary>
        /// [VYPOČÍTÁVANÉ] Resulting RZB Group Internal Limit
        /// </summary>
        private object mRZBGroupInternalLimit;
        /// <summary>
        /// Guarantee coverage (RBCZ)
        /// </summary>
        private object mGuaranteeCoverage;
        /// <summary>
        /// Possibility of Review - automatické vyplňování flagu do kole – do otázky otevřeno
        /// </summary>
        private bool mReviewAut;
        /// <summary>
        /// Next Review Date
        /// </summary>
        private object mNextReviewDate;
        /// <summary>
        /// Fin in Group ?
        /// </summary>
        private bool mFinInGroup;
        /// <summary>
        /// <30% share of RBCZ share in loan (legal lending limit)
        /// </summary>
        private object mRBCZBelowLegalLending;
        /// <summary>
        /// Country outside CR ?
        /// </summary>
        private object mCountryOutsideCR;
        /// <summary>
        /// Final country limit available ?
        /// </summary>
        private object mCountryLimitAvailable;
        /// <summary>
        /// Collateral subject outside CR ?
        /// </summary>
        private object mCollateralSubjectOutsideCR;
        /// <summary>
        /// Guarantee relevant?
        /// </summary>
        private object mGuaranteeRelevant;
        /// <summary>
        /// Country limit available ?
        /// </summary>
        private object mCountryLimitAvailable2;
        /// <summary>
        /// Comments to country limit
        /// </summary>
        private object mCommentsToCountryLimit;
        /// <summary>
        ///  Heat map
        /// </summary>
        private object mIndustryHeatMap;
        /// <summary>
        ///  Pod limitem rizika
        /// </summary>
        private object mBelowLLL;
        /// <summary>
        /// Compliance statement
        /// </summary>
        private object mComplianceStatement;
        #endregion

        #region properties

        /// <summary>
        /// Typ transakce
        /// </summary>
        public object IdTransactionType
        {
            // Accessors here store and return the value untouched, with no validation or
            // conversion. Whatever object is set reaches SaveProperty as is, together with the
            // attribute's type string, so a caller must supply a value that type can store.
            get { return mIdTransactionType; }
            set { mIdTransactionType = value; }
        }

        /// <summary>
        /// Syndikovane s
        /// </summary>
        public object SyndicatedWith
        {
            get { return mSyndicatedWith; }
            set { mSyndicatedWith = value; }
        }

        /// <summary>
        /// Je zadan novy CZ-NACE kod?
        /// </summary>
        public bool NewNaceCode
        {
            // Reports whether the record counts as using the newer CZ-NACE classification rather
            // than the older industry group. For example, with IdNaceCode null and IdIndustryGroup
            // 15 the result is false, while an IdIndustryGroup of 0 or null gives true.
            get
            {
                // Any non-null NACE value wins straight away, even when an industry group is also
                // present.
                if (IdNaceCode != null)
                    return true;

                // With neither a NACE code nor an industry group the record is treated as new, so
                // an empty record reports true.
                if (IdIndustryGroup == null)
                    return true;
                else
                {
                    // The group is held as an object, so it is converted to long before the check.
                    // A value Convert.ToInt64 cannot convert, such as DBNull or non-numeric text,
                    // throws out of this getter instead of returning.
                    long idIndgroup = Convert.ToInt64(IdIndustryGroup);

                    // Zero or a negative ID is treated as no group chosen, so it counts the same
                    // as a missing one.
                    if (idIndgroup <= 0)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// CZ-NACE
        /// </summary>
        public object IdNaceCode
        {
            // A non-null value here makes NewNaceCode true regardless of the industry group.
            get { return mIdNaceCode; }
            set { mIdNaceCode = value; }
        }

        /// <summary>
        /// Industry NEW
        /// </summary>
        public object IdIndustryNew
        {
            get { return mIdIndustryNew; }
            set { mIdIndustryNew = value; }
        }

        /// <summary>
        /// Sector NEW
        /// </summary>
        public object IdSectorNew
        {
            get { return mIdSectorNew; }
            set { mIdSectorNew = value; }
        }

        /// <summary>
        /// Industry group
        /// </summary>
        public object IdIndustryGroup
        {
            // Read by NewNaceCode, which converts it with Convert.ToInt64. Setting a value that
            // cannot be converted to long makes that getter throw.
            get { return mIdIndustryGroup; }
            set { mIdIndustryGroup = value; }
        }

        /// <summary>
        /// Obor
        /// </summary>
        public object IdIndustry
        {
            get { return mIdIndustry; }
            set { mIdIndustry = value; }
        }

        /// <summary>
        /// Sektor
        /// </summary>
        public object IdSector
        {
            get { return mIdSector; }
            set { mIdSector = value; }
        }

        /// <summary>
        /// Tržní pozice
        /// </summary>
        public object IdMarketPosition
        {
            get { return mIdMarketPosition; }
            set { mIdMarketPosition = value; }
        }

        /// <summary>
        /// Loan-to ... officer
        /// </summary>
        public object LoanToOfficer
        {
            get { return mLoanToOfficer; }
            set { mLoanToOfficer = value; }
        }

        /// <summary>
        /// Extension of the limits
        /// </summary>
        public object ExtensionOfLimits
        {
            get { return mExtensionOfLimits; }
            set { mExtensionOfLimits = value; }
        }

        /// <summary>
        /// Risk Neutral Shift
        /// </summary>
        public object RiskNeutralShift
        {
            get { return mRiskNeutralShift; }
            set { mRiskNeutralShift = value; }
        }

        /// <summary>
        /// Re-transaction
        /// </summary>
        public object RETransaction
        {
            get { return mRETransaction; }
            set { mRETransaction = value; }
        }

        /// <summary>
        /// For information
        /// </summary>
        public object IdForInfo
        {
            get { return mIdForInfo; }
            set { mIdForInfo = value; }
        }

        /// <summary>
        /// Vlastnicka struktura
        /// </summary>
        public object OwnershipShareholders
        {
            get { return mOwnershipShareholders; }
            set { mOwnershipShareholders = value; }
        }

        /// <summary>
        /// External commitment (mil CZK)
        /// </summary>
        public object ExternalCommitment
        {
            get { return mExternalCommitment; }
            set { mExternalCommitment = value; }
        }

        /// <summary>
        /// Final take in RZB (mil. CZK)
        /// </summary>        
        public object FinalTakeInRZB
        {
            get { return mFinalTakeInRZB; }
            set { mFinalTakeInRZB = value; }
        }

        /// <summary>
        /// Thereof syndicated with other banks (mil. CZK)
        /// </summary>
        public object ThereofSyndicated
        {
            get { return mThereofSyndicated; }
            set { mThereofSyndicated = value; }
        }

        /// <summary>
        /// Internal limit in line ?
        /// </summary>
        public object InternalLimitInLine
        {
            get { return mInternalLimitInLine; }
            set { mInternalLimitInLine = value; }
        }

        /// <summary>
        /// Breach of Adjusted Risk Limit Matrix
        /// </summary>
        public object BreachOfAdjustedRiskLimitMatrix
        {
            get { return mBreachOfAdjustedRiskLimitMatrix; }
            set { mBreachOfAdjustedRiskLimitMatrix = value; }
        }

        /// <summary>
        /// Note to Breach of Adjusted Risk Limit Matrix
        /// </summary>
        public object BreachOfAdjustedRiskLimitMatrixNote
        {
            get { return mBreachOfAdjustedRiskLimitMatrixNote; }
            set { mBreachOfAdjustedRiskLimitMatrixNote = value; }
        }

        /// <summary>
        /// Breach of Excluded Industry
        /// </summary>
        public object BreachOfExcludedIndustry
        {
            get { return mBreachOfExcludedIndustry; }
            set { mBreachOfExcludedIndustry = value; }
        }

        /// <summary>
        /// Note to Breach of Excluded Industry
        /// </summary>
        public object BreachOfExcludedIndustryNote
        {
            get { return mBreachOfExcludedIndustryNote; }
            set { mBreachOfExcludedIndustryNote = value; }
        }

        /// <summary>
        /// Breach of Minimum ROSCC
        /// </summary>
        public object BreachOfMinROSCC
        {
            get { return mBreachOfMinROSCC; }
            set { mBreachOfMinROSCC = value; }
        }

        /// <summary>
        /// Note to Breach of Minimum ROSCC
        /// </summary>
        public object BreachOfMinROSCCNote
        {
            get { return mBreachOfMinROSCCNote; }
            set { mBreachOfMinROSCCNote = value; }
        }

        /// <summary>
        /// Breach of General Underwriting Criteria
        /// </summary>
        public object BreachOfGeneralUnderwritingCriteria
        {
            get { return mBreachOfGeneralUnderwritingCriteria; }
            set { mBreachOfGeneralUnderwritingCriteria = value; }
        }

        /// <summary>
        /// Note to Breach of General Underwriting Criteria
        /// </summary>
        public object BreachOfGeneralUnderwritingCriteriaNote
        {
            get { return mBreachOfGeneralUnderwritingCriteriaNote; }
            set { mBreachOfGeneralUnderwritingCriteriaNote = value; }
        }

        /// <summary>
        /// Breach of Specific Underwriting Criteria
        /// </summary>
        public object BreachOfSpecificUnderwritingCriteria
        {
            get { return mBreachOfSpecificUnderwritingCriteria; }
            set { mBreachOfSpecificUnderwritingCriteria = value; }
        }

        /// <summary>
        /// Note to Breach of Specific Underwriting Criteria
        /// </summary>
        public object BreachOfSpecificUnderwritingCriteriaNote
        {
            get { return mBreachOfSpecificUnderwritingCriteriaNote; }
            set { mBreachOfSpecificUnderwritingCriteriaNote = value; }
        }


        /// <summary>
        /// Klient pro GAMS
        /// </summary>
        public object GAMSClient
        {
            get { return mGAMSClient; }
            set { mGAMSClient = value; }
        }

        /// <summary>
        /// PAM in RBCZ
        /// </summary>
        public object PAMinRBCZ
        {
            get { return mPAMinRBCZ; }
            set { mPAMinRBCZ = value; }
        }

        /// <summary>
        /// PAM
        /// </summary>
        public object PAM
        {
            get { return mPAM; }
            set { mPAM = value; }
        }

        /// <summary>
        /// PAM unit ID
        /// </summary>
        public object IdPAMUnit
        {
            get { return mIdPAMUnit; }
            set { mIdPAMUnit = value; }
        }

        /// <summary>
        /// Change vs. RBCZ (mil CZK)
        /// </summary>
        public decimal? ChangeRBCZ
        {
            // Typed as decimal? so that a missing value is held as null instead of zero. Save
            // passes the boxed nullable, which is null when no value is held.
            get { return mChangeRBCZ; }
            set { mChangeRBCZ = value; }
        }

        /// <summary>
        /// Proposed RZB AG Internal Limit incl. Counterparty Risk Figures (incl. RZB BG if EXPO Cross-Compliance per RZB BG) (mil. CZK)
        /// </summary>
        public object RZBAGInternalLimit
        {
            // Like the other limit amounts, this is held as an object and passed straight through
            // Load and Save with the DECIMAL type string.
            get { return mRZBAGInternalLimit; }
            set { mRZBAGInternalLimit = value; }
        }

        /// <summary>
        /// [VYPOČÍTÁVANÉ] Resulting RZB Group Internal Limit
        /// </summary>
        public object RZBGroupInternalLimit
        {
            // Set from outside. Nothing in this class derives this value: Load and Save move it
            // like any other attribute.
            get { return mRZBGroupInternalLimit; }
            set { mRZBGroupInternalLimit = value; }
        }

        /// <summary>
        /// Guarantee coverage (RBCZ)
        /// </summary>
        public object GuaranteeCoverage
        {
            get { return mGuaranteeCoverage; }
            set { mGuaranteeCoverage = value; }
        }

        /// <summary>
        /// Possibility of Review
        /// </summary>
        public bool ReviewAut
        {
            // Plain bool. Load sets it true only for stored text "Y", and Save always writes "Y"
            // or "N", so false is stored explicitly as "N" rather than left empty.
            get { return mReviewAut; }
            set { mReviewAut = value; }
        }

        /// <summary>
        /// Next Review Date
        /// </summary>
        public object NextReviewDate
        {
            // The static review-date checks do not use this property; they read the stored value,
            // so a date set here counts only after Save.
            get { return mNextReviewDate; }
            set { mNextReviewDate = value; }
        }

        /// <summary>
        /// Fin in Group ?
        /// </summary>
        public bool FinInGroup
        {
            // Same Y/N mapping as ReviewAut: "Y" loads as true, and Save writes "N" for false.
            get { return mFinInGroup; }
            set { mFinInGroup = value; }
        }


        /// <summary>
        /// <30% share of RBCZ share in loan (legal lending limit)
        /// </summary>
        public object RBCZBelowLegalLending
        {
            get { return mRBCZBelowLegalLending; }
            set { mRBCZBelowLegalLending = value; }
        }

        /// <summary>
        /// Country outside CR ?
        /// </summary>
        public object CountryOutsideCR
        {
            get { return mCountryOutsideCR; }
            set { mCountryOutsideCR = value; }
        }

        /// <summary>
        /// Final country limit available ?
        /// </summary>
        public object CountryLimitAvailable
        {
            get { return mCountryLimitAvailable; }
            set { mCountryLimitAvailable = value; }
        }

        /// <summary>
        /// Collateral subject outside CR ?
        /// </summary>
        public object CollateralSubjectOutsideCR
        {
            get { return mCollateralSubjectOutsideCR; }
            set { mCollateralSubjectOutsideCR = value; }
        }

        /// <summary>
        /// Guarantee relevant?
        /// </summary>
        public object GuaranteeRelevant
        {
            get { return mGuaranteeRelevant; }
            set { mGuaranteeRelevant = value; }
        }

        /// <summary>
        /// Country limit available ?
        /// </summary>
        public object CountryLimitAvailable2
        {
            get { return mCountryLimitAvailable2; }
            set { mCountryLimitAvailable2 = value; }
        }

        /// <summary>
        /// Comments to country limit
        /// </summary>
        public object CommentsToCountryLimit
        {
            get { return mCommentsToCountryLimit; }
            set { mCommentsToCountryLimit = value; }
        }

        /// <summary>
        ///  Heat map
        /// </summary>
        public object IndustryHeatMap
        {
            get { return mIndustryHeatMap; }
            set { mIndustryHeatMap = value; }
        }

        /// <summary>
        ///  Pod limitem rizika
        /// </summary>
        public object BelowLLL
        {
            get { return mBelowLLL; }
            set { mBelowLLL = value; }
        }

        /// <summary>
        /// Compliance statement
        /// </summary>
        public object ComplianceStatement
        {
            get { return mComplianceStatement; }
            set { mComplianceStatement = value; }
        }
        #endregion

        /// <summary>
        /// Constructors only forward to the base. No attribute field is filled here, so the object
        /// fields stay null, the bools false and ChangeRBCZ without a value until Load assigns
        /// them.
        /// </summary>
        public isrApprovalAttributeDoc(DBLib aDb)
            : base(aDb)
        {
        }

        public isrApprovalAttributeDoc(DBLib aDb, long aId)
            : base(aDb, aId)
        {
        }

        /// <summary>
        /// Returns the base result. When the base load fails, false is returned and no field is
        /// touched, so values from an earlier load on the same instance remain.
        /// </summary>
        public override bool Load(long aId)
        {
            // Attributes are read only after the base record has loaded, because GetMyProperty
            // works against the document that Load has just selected.
            bool b = base.Load(aId);

            if (b)
            {
                // Each untyped field takes the value GetMyProperty returns, possibly null, which
                // overwrites whatever the field held before this call.
                mIdTransactionType = this.GetMyProperty(TRANSACTIONTYPE_ID_CODE, TRANSACTIONTYPE_ID_TYPE);
                mSyndicatedWith = this.GetMyProperty(SYNDICATEDWITH_CODE, SYNDICATEDWITH_TYPE);
                mIdNaceCode = this.GetMyProperty(NACECODE_ID_CODE, NACECODE_ID_TYPE);
                mIdIndustryNew = this.GetMyProperty(INDUSTRY_NEW_ID_CODE, INDUSTRY_NEW_ID_TYPE);
                mIdSectorNew = this.GetMyProperty(SECTOR_NEW_ID_CODE, SECTOR_NEW_ID_TYPE);
                mIdIndustryGroup = this.GetMyProperty(INDUSTRYGROUP_ID_CODE, INDUSTRYGROUP_ID_TYPE);
                mIdIndustry = this.GetMyProperty(INDUSTRY_ID_CODE, INDUSTRY_ID_TYPE);
                mIdSector = this.GetMyProperty(SECTOR_ID_CODE, SECTOR_ID_TYPE);
                mIdMarketPosition = this.GetMyProperty(MARKETPOSITION_ID_CODE, MARKETPOSITION_ID_TYPE);
                mLoanToOfficer = this.GetMyProperty(LOANTOANOFFICER_CODE, LOANTOANOFFICER_TYPE);
                mExtensionOfLimits = this.GetMyProperty(EXTENSIONOFTHELIMITS_CODE, EXTENSIONOFTHELIMITS_TYPE);
                mRiskNeutralShift = this.GetMyProperty(RISKNEUTRALSHIFFT_CODE, RISKNEUTRALSHIFFT_TYPE);
                mRETransaction = this.GetMyProperty(RETRANSACTION_CODE, RETRANSACTION_TYPE);
                mIdForInfo = this.GetMyProperty(FORINFO_ID_CODE, FORINFO_ID_TYPE);
                mOwnershipShareholders = this.GetMyProperty(OWNERSHIP_CODE, OWNERSHIP_TYPE);
                mExternalCommitment = this.GetMyProperty(EXTERNALCOMMITMENT_CODE, EXTERNALCOMMITMENT_TYPE);
                mFinalTakeInRZB = this.GetMyProperty(FINALTAKEINRZB_CODE, FINALTAKEINRZB_TYPE);
                mThereofSyndicated = this.GetMyProperty(THEREOFSYNDICATED_CODE, THEREOFSYNDICATED_TYPE);
                mInternalLimitInLine = this.GetMyProperty(INTERNALLIMITINLINE_CODE, INTERNALLIMITINLINE_TYPE);
                mBreachOfAdjustedRiskLimitMatrix = this.GetMyProperty(BREACHOFADJUSTED_CODE, BREACHOFADJUSTED_TYPE);
                mBreachOfAdjustedRiskLimitMatrixNote = this.GetMyProperty(BREACHOFADJUSTEDNOTE_CODE, BREACHOFADJUSTEDNOTE_TYPE);
                mBreachOfExcludedIndustry = this.GetMyProperty(BREACHOFEXCLUDED_CODE, BREACHOFEXCLUDED_TYPE);
                mBreachOfExcludedIndustryNote = this.GetMyProperty(BREACHOFEXCLUDEDNOTE_CODE, BREACHOFEXCLUDEDNOTE_TYPE);
                mBreachOfMinROSCC = this.GetMyProperty(BREACHOFMINROSCC_CODE, BREACHOFMINROSCC_TYPE);
                mBreachOfMinROSCCNote = this.GetMyProperty(BREACHOFMINROSCCNOTE_CODE, BREACHOFMINROSCCNOTE_TYPE);
                mBreachOfGeneralUnderwritingCriteria = this.GetMyProperty(BREACHOFGENERAL_CODE, BREACHOFGENERAL_TYPE);
                mBreachOfGeneralUnderwritingCriteriaNote = this.GetMyProperty(BREACHOFGENERALNOTE_CODE, BREACHOFGENERALNOTE_TYPE);
                mBreachOfSpecificUnderwritingCriteria = this.GetMyProperty(BREACHOFSPECIFIC_CODE, BREACHOFSPECIFIC_TYPE);
                mBreachOfSpecificUnderwritingCriteriaNote = this.GetMyProperty(BREACHOFSPECIFICNOTE_CODE, BREACHOFSPECIFICNOTE_TYPE);
                mGAMSClient = this.GetMyProperty(GAMSCLIENT_CODE, GAMSCLIENT_TYPE);
                mPAMinRBCZ = this.GetMyProperty(PAMINRBCZ_CODE, PAMINRBCZ_TYPE);
                mPAM = this.GetMyProperty(PAM_CODE, PAM_TYPE);
                mIdPAMUnit = this.GetMyProperty(PAMUNIT_ID_CODE, PAMUNIT_ID_TYPE);

                // Change vs. RBCZ is read into a temporary first, because the field is a typed
                // decimal? and needs an explicit conversion.
                object objChangeRBCZ = this.GetMyProperty(CHANGERBCZ_CODE, CHANGERBCZ_TYPE);

                // Both null and DBNull are excluded: Convert.ToDecimal turns a null object into 0
                // and throws on DBNull. If neither check passes, mChangeRBCZ keeps its previous
                // value instead of being reset, which matters when one instance is loaded more
                // than once.
                if (objChangeRBCZ != null && objChangeRBCZ != DBNull.Value)
                {
                    mChangeRBCZ = Convert.ToDecimal(objChangeRBCZ);
                }

                mRZBAGInternalLimit = this.GetMyProperty(RZBAGINTERNAL_CODE, RZBAGINTERNAL_TYPE);
                mRZBGroupInternalLimit = this.GetMyProperty(RZBGROUPINTERNAL_CODE, RZBGROUPINTERNAL_TYPE);
                mGuaranteeCoverage = this.GetMyProperty(GUARANTEECOVERAGE_CODE, GUARANTEECOVERAGE_TYPE);
                mNextReviewDate = this.GetMyProperty(NEXTREVIEWDATE_CODE, NEXTREVIEWDATE_TYPE);

                // The comparison is exact and case-sensitive. "Y" gives true, while null, "N", "y"
                // or any other text gives false.
                object objReviewAut = this.GetMyProperty(REVIEWAUT_CODE, REVIEWAUT_TYPE);
                mReviewAut = (objReviewAut != null && objReviewAut.ToString() == "Y");

                mRBCZBelowLegalLending = this.GetMyProperty(RBCZBELOW_CODE, RBCZBELOW_TYPE);

                // Same rule as ReviewAut: only the exact text "Y" sets FinInGroup to true.
                object objFinInGrp = GetMyProperty(FININGRP_CODE, FININGRP_TYPE);
                mFinInGroup = (objFinInGrp != null && objFinInGrp.ToString() == "Y");

                // The country and collateral questions, comments, heat map, below-LLL flag and
                // compliance statement are loaded untyped, like the first block of attributes.
                mCountryOutsideCR = GetMyProperty(COUNTRYOUTSIDECR_CODE, COUNTRYOUTSIDECR_TYPE);
                mCountryLimitAvailable = GetMyProperty(COUNTRYLIMITAVAILABLE_CODE, COUNTRYLIMITAVAILABLE_TYPE);
                mCollateralSubjectOutsideCR = GetMyProperty(COLLATERALSUBJECTOUTSIDECR_CODE, COLLATERALSUBJECTOUTSIDECR_TYPE);
                mGuaranteeRelevant = GetMyProperty(GUARANTEERELEVANT_CODE, GUARANTEERELEVANT_TYPE);
                mCountryLimitAvailable2 = GetMyProperty(COUNTRYLIMITAVAILABLE2_CODE, COUNTRYLIMITAVAILABLE2_TYPE);
                mCommentsToCountryLimit = GetMyProperty(COMMENTSTOCOUNTRYLIMIT_CODE, COMMENTSTOCOUNTRYLIMIT_TYPE);
                mIndustryHeatMap = GetMyProperty(HEATMAP_CODE, HEATMAP_TYPE);
                mBelowLLL = GetMyProperty(BELOWLLL_CODE, BELOWLLL_TYPE);
                mComplianceStatement = GetMyProperty(COMPLIANCESTATEMENT_CODE, COMPLIANCESTATEMENT_TYPE);

                // True means the base record loaded; it does not mean every attribute was found,
                // since missing ones simply load as null.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs after the base has created the new row, so the issue time and the fixed document
        /// name are applied to that row. ISSUED uses the local clock at creation.
        /// </summary>
        protected override void createNewDsRow()
        {
            base.createNewDsRow();
            DR.ISSUED = DateTime.Now;
            DR.NAME = "Schvalované atributy";
        }

        /// <summary>
        /// Writes a null NACE value straight to the store, outside Save and without opening a
        /// transaction here. It does not touch mIdNaceCode, so a later Save on the same instance
        /// writes that field's value back unless IdNaceCode has also been cleared.
        /// </summary>
        public void ClearNaceCode()
        {
            SaveProperty(NACECODE_ID_CODE, null, NACECODE_ID_TYPE);
        }

        /// <summary>
        /// Saves the base record and then every attribute in one transaction. It returns mID
        /// instead of the base result, so a caller cannot tell from the return value alone whether
        /// the attributes were written.
        /// </summary>
        public override long Save(long aIdUser, string aUser)
        {
            // The flag records whether BeginTransaction returned true. The commit and rollback
            // below run only in that case, so when it returns false they are left out here.
            bool trans = DB.BeginTransaction();

            try
            {
                // The base record is saved with status INPROCESS and a final true argument.
                // Attributes are written only for a positive result; for zero or less none are
                // written, yet the commit and return below still run.
                if (base.Save("INPROCESS", aIdUser, aUser, true) > 0)
                {
                    // The attributes are written in a fixed sequence inside the same transaction.
                    // If any SaveProperty throws, the whole transaction, including the base
                    // record, is rolled back when this call began it.
                    this.SaveProperty(TRANSACTIONTYPE_ID_CODE, mIdTransactionType, TRANSACTIONTYPE_ID_TYPE);
                    this.SaveProperty(SYNDICATEDWITH_CODE, mSyndicatedWith, SYNDICATEDWITH_TYPE);
                    // The CZ-NACE code is written from mIdNaceCode, so a code set through
                    // IdNaceCode is kept and NewNaceCode reflects it after a reload.
                    this.SaveProperty(NACECODE_ID_CODE, mIdNaceCode, NACECODE_ID_TYPE);
                    this.SaveProperty(SECTOR_NEW_ID_CODE, mIdSectorNew, SECTOR_NEW_ID_TYPE);
                    this.SaveProperty(INDUSTRY_NEW_ID_CODE, mIdIndustryNew, INDUSTRY_NEW_ID_TYPE);
                    this.SaveProperty(INDUSTRYGROUP_ID_CODE, mIdIndustryGroup, INDUSTRYGROUP_ID_TYPE);
                    this.SaveProperty(SECTOR_ID_CODE, mIdSector, SECTOR_ID_TYPE);
                    this.SaveProperty(INDUSTRY_ID_CODE, mIdIndustry, INDUSTRY_ID_TYPE);
                    this.SaveProperty(MARKETPOSITION_ID_CODE, mIdMarketPosition, MARKETPOSITION_ID_TYPE);
                    this.SaveProperty(LOANTOANOFFICER_CODE, mLoanToOfficer, LOANTOANOFFICER_TYPE);
                    this.SaveProperty(EXTENSIONOFTHELIMITS_CODE, mExtensionOfLimits, EXTENSIONOFTHELIMITS_TYPE);
                    this.SaveProperty(RISKNEUTRALSHIFFT_CODE, mRiskNeutralShift, RISKNEUTRALSHIFFT_TYPE);
                    this.SaveProperty(RETRANSACTION_CODE, mRETransaction, RETRANSACTION_TYPE);
                    this.SaveProperty(FORINFO_ID_CODE, mIdForInfo, FORINFO_ID_TYPE);
                    this.SaveProperty(OWNERSHIP_CODE, mOwnershipShareholders, OWNERSHIP_TYPE);
                    this.SaveProperty(EXTERNALCOMMITMENT_CODE, mExternalCommitment, EXTERNALCOMMITMENT_TYPE);
                    this.SaveProperty(FINALTAKEINRZB_CODE, mFinalTakeInRZB, FINALTAKEINRZB_TYPE);
                    this.SaveProperty(THEREOFSYNDICATED_CODE, mThereofSyndicated, THEREOFSYNDICATED_TYPE);
                    this.SaveProperty(INTERNALLIMITINLINE_CODE, mInternalLimitInLine, INTERNALLIMITINLINE_TYPE);
                    this.SaveProperty(BREACHOFADJUSTED_CODE, mBreachOfAdjustedRiskLimitMatrix, BREACHOFADJUSTED_TYPE);
                    this.SaveProperty(BREACHOFADJUSTEDNOTE_CODE, mBreachOfAdjustedRiskLimitMatrixNote, BREACHOFADJUSTEDNOTE_TYPE);
                    this.SaveProperty(BREACHOFEXCLUDED_CODE, mBreachOfExcludedIndustry, BREACHOFEXCLUDED_TYPE);
                    this.SaveProperty(BREACHOFEXCLUDEDNOTE_CODE, mBreachOfExcludedIndustryNote, BREACHOFEXCLUDEDNOTE_TYPE);
                    this.SaveProperty(BREACHOFMINROSCC_CODE, mBreachOfMinROSCC, BREACHOFMINROSCC_TYPE);
                    this.SaveProperty(BREACHOFMINROSCCNOTE_CODE, mBreachOfMinROSCCNote, BREACHOFMINROSCCNOTE_TYPE);
                    this.SaveProperty(BREACHOFGENERAL_CODE, mBreachOfGeneralUnderwritingCriteria, BREACHOFGENERAL_TYPE);
                    this.SaveProperty(BREACHOFGENERALNOTE_CODE, mBreachOfGeneralUnderwritingCriteriaNote, BREACHOFGENERALNOTE_TYPE);
                    this.SaveProperty(BREACHOFSPECIFIC_CODE, mBreachOfSpecificUnderwritingCriteria, BREACHOFSPECIFIC_TYPE);
                    this.SaveProperty(BREACHOFSPECIFICNOTE_CODE, mBreachOfSpecificUnderwritingCriteriaNote, BREACHOFSPECIFICNOTE_TYPE);
                    this.SaveProperty(GAMSCLIENT_CODE, mGAMSClient, GAMSCLIENT_TYPE);
                    this.SaveProperty(PAMINRBCZ_CODE, mPAMinRBCZ, PAMINRBCZ_TYPE);
                    this.SaveProperty(PAM_CODE, mPAM, PAM_TYPE);
                    this.SaveProperty(PAMUNIT_ID_CODE, mIdPAMUnit, PAMUNIT_ID_TYPE);
                    // The nullable decimal is passed boxed, so an empty ChangeRBCZ reaches
                    // SaveProperty as null.
                    this.SaveProperty(CHANGERBCZ_CODE, mChangeRBCZ, CHANGERBCZ_TYPE);
                    this.SaveProperty(RZBAGINTERNAL_CODE, mRZBAGInternalLimit, RZBAGINTERNAL_TYPE);
                    this.SaveProperty(RZBGROUPINTERNAL_CODE,mRZBGroupInternalLimit , RZBGROUPINTERNAL_TYPE);
                    this.SaveProperty(GUARANTEECOVERAGE_CODE, mGuaranteeCoverage, GUARANTEECOVERAGE_TYPE);
                    this.SaveProperty(NEXTREVIEWDATE_CODE, mNextReviewDate, NEXTREVIEWDATE_TYPE);
                    // The two bool fields are turned into the same Y/N text that Load expects,
                    // keeping a save followed by a reload consistent.
                    this.SaveProperty(REVIEWAUT_CODE, (mReviewAut ? "Y" : "N"), REVIEWAUT_TYPE);
                    this.SaveProperty(RBCZBELOW_CODE, mRBCZBelowLegalLending, RBCZBELOW_TYPE);
                    this.SaveProperty(FININGRP_CODE, (mFinInGroup ? "Y" : "N"), FININGRP_TYPE);
                    this.SaveProperty(COUNTRYOUTSIDECR_CODE, mCountryOutsideCR, COUNTRYOUTSIDECR_TYPE);
                    this.SaveProperty(COUNTRYLIMITAVAILABLE_CODE, mCountryLimitAvailable, COUNTRYLIMITAVAILABLE_TYPE);
                    this.SaveProperty(COLLATERALSUBJECTOUTSIDECR_CODE, mCollateralSubjectOutsideCR, COLLATERALSUBJECTOUTSIDECR_TYPE);
                    this.SaveProperty(GUARANTEERELEVANT_CODE, mGuaranteeRelevant, GUARANTEERELEVANT_TYPE);
                    this.SaveProperty(COUNTRYLIMITAVAILABLE2_CODE, mCountryLimitAvailable2, COUNTRYLIMITAVAILABLE2_TYPE);
                    this.SaveProperty(COMMENTSTOCOUNTRYLIMIT_CODE, mCommentsToCountryLimit, COMMENTSTOCOUNTRYLIMIT_TYPE);
                    this.SaveProperty(HEATMAP_CODE, mIndustryHeatMap, HEATMAP_TYPE);
                    this.SaveProperty(BELOWLLL_CODE, mBelowLLL, BELOWLLL_TYPE);
                    this.SaveProperty(COMPLIANCESTATEMENT_CODE, mComplianceStatement, COMPLIANCESTATEMENT_TYPE);
                }

                // The commit runs only for a transaction this call opened. It happens even when
                // the base save returned zero or less and no attribute was written.
                if (trans)
                    DB.CommitTransaction();

                return mID;
            }
            catch (Exception ex)
            {
                // The rollback is attempted only for a transaction this call opened. Any error
                // from the rollback itself is swallowed, so the exception that reaches the caller
                // is the one from the save.
                if (trans)
                {
                    try { DB.RollbackTransaction(); }
                    catch { }
                }
                throw ex;
            }
        }

        /// <summary>
        /// Lists the industries mapped to one sector in ID_SECTORINDUSTRY whose validity window
        /// contains the current moment. It returns IDLIST and a localized NAME, sorted by name.
        /// </summary>
        public static DataTable GetSectorIndustries(DBLib aDb, object aIdSector, string aLanguage)
        {
            // Only the name column is formatted into the SQL, chosen from two fixed names. Exactly
            // "CZ" selects NAME, and anything else, including "cz" or null, selects NAMEENG.
            // DISTINCT collapses mapping rows that repeat an industry, for example one per NACE
            // code, and BETWEEN includes both VALIDFROM and VALIDTO.
            string strSql = string.Format("SELECT DISTINCT L.IDLIST, L.{0} NAME FROM RM_LIST L JOIN " +
                "ID_SECTORINDUSTRY SI ON (SI.IDINDUSTRY = L.IDLIST) WHERE SI.IDSECTOR = @IDS AND @NOW BETWEEN " +
                "SI.VALIDFROM AND SI.VALIDTO ORDER BY NAME", (aLanguage == "CZ" ? "NAME" : "NAMEENG"));

            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("IDS", aIdSector);
            // The current time is captured once per call, so every mapping row is tested against
            // the same instant.
            pars.AddDateTime("NOW", DateTime.Now);
            DataTable dt = new DataTable();
            // When no mapping row matches, an empty table is returned; this method never returns
            // null.
            aDb.FillDataTable(dt, strSql, pars);
            return dt;
        }

        /// <summary>
        /// Lists the NACE entries mapped to one sector and industry pair, valid now. Unlike
        /// GetSectorIndustries, it returns null instead of an empty table when either ID is
        /// missing, so callers must handle both outcomes.
        /// </summary>
        public static DataTable GetSectorIndustryNaces(DBLib aDb, object aIdSector, object aIdIndustry, string aLanguage)
        {
            //Pokud neni sektor nebo obor vraci null 
            if (aIdSector == null || aIdSector.ToString() == String.Empty ||
                aIdIndustry == null || aIdIndustry.ToString() == String.Empty) return null;

            // The join is on IDNACE rather than IDINDUSTRY, and the filter uses both IDs. The same
            // language rule applies: exactly "CZ" gives NAME, anything else gives NAMEENG.
            string strSql = string.Format("SELECT DISTINCT L.IDLIST, L.{0} NAME FROM RM_LIST L JOIN " +
                "ID_SECTORINDUSTRY SI ON (SI.IDNACE = L.IDLIST) WHERE SI.IDSECTOR = @IDS AND SI.IDINDUSTRY = @IDI AND @NOW BETWEEN " +
                "SI.VALIDFROM AND SI.VALIDTO ORDER BY NAME", (aLanguage == "CZ" ? "NAME" : "NAMEENG"));

            // Reached only with both IDs present. The empty-string test also catches DBNull.Value,
            // whose ToString() is empty, while 0 passes through and is queried as an ordinary ID.
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("IDS", aIdSector);
            pars.AddLong("IDI", aIdIndustry);
            pars.AddDateTime("NOW", DateTime.Now);
            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, strSql, pars);
            return dt;
        }

        /// <summary>
        /// Kontroluje zedatum v AA nenastane v minulosti
        /// </summary>
        /// <returns></returns>
        public static bool CheckNextReviewDate(DBLib DB, long idDocument)
        {
            // Loads a fresh instance by ID, so the check sees the stored next review date, not
            // unsaved edits held in another instance. It returns true only when that date is today
            // or later.
            isrApprovalAttributeDoc aaDoc = new isrApprovalAttributeDoc(DB);

            if (aaDoc.Load(idDocument))
            {
                // The value is read again through GetMyProperty with the literal type "DATE",
                // which must match NEXTREVIEWDATE_TYPE, instead of using the field that Load
                // filled.
                object objNextR = aaDoc.GetMyProperty(NEXTREVIEWDATE_CODE, "DATE");

                // A missing property gives false. DBNull is not null here, so it goes on to the
                // conversion and ends in the catch below.
                if (objNextR == null)
                {
                    return false;
                }

                try
                {
                    // Only the date parts are compared, so a review date of today returns true and
                    // one of yesterday returns false, whatever the time of day.
                    DateTime nextR = Convert.ToDateTime(objNextR);
                    if (nextR.Date >= DateTime.Now.Date)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    // Any failure to convert the stored value to a DateTime, such as DBNull or
                    // unparsable text, counts as a failed check instead of throwing.
                    return false;
                }
            }
            // A document that cannot be loaded fails the check.
            return false;
        }

        /// <summary>
        /// Kontroluje zedatum v AA nenastane v minulosti
        /// </summary>
        /// <returns>Pokud next review date není dříve než dnešní datum posunuté o zadaný počet měsíců, tak je true </returns>
        public static bool CheckNextReviewDateWithOffset(DBLib DB, long idDocument, int month)
        {
            // Same steps as CheckNextReviewDate, except that the threshold is today moved by the
            // given number of months, so a month of 0 gives the same result as that method.
            isrApprovalAttributeDoc aaDoc = new isrApprovalAttributeDoc(DB);

            if (aaDoc.Load(idDocument))
            {
                // This reads the stored value with the literal "DATE", exactly as the offset-free
                // check does.
                object objNextR = aaDoc.GetMyProperty(NEXTREVIEWDATE_CODE, "DATE");

                if (objNextR == null)
                {
                    return false;
                }

                try
                {
                    DateTime nextR = Convert.ToDateTime(objNextR);
                    // For example, with month 3 a review date two months ahead returns false and
                    // one four months ahead returns true, while a negative month allows dates in
                    // the past. AddMonths clamps the day to the last day of a shorter target
                    // month.
                    if (nextR.Date >= DateTime.Now.AddMonths(month).Date)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    // As in the offset-free check, a value that will not convert to a DateTime
                    // gives false.
                    return false;
                }
            }
            // A document that cannot be loaded fails the check whatever the offset.
            return false;
        }
    }
}
