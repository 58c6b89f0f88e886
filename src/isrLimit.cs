/*
 * Wraps one limit document item, derived from isrDocumentItem, around a typed dataset with one
 * limit-info row and one limit-property row, and exposes their columns as properties. The blank
 * constructor builds those rows through createNewDsRow, and the id constructor calls Load. Every
 * property reads row 0 of its table, so no property may be touched before one of these has run.
 * Setters on the EUR and CZK amounts and on LimitSection also record, in mIsLimitInfoChanged,
 * whether any of those values really changed. Nullable ids map null to long.MinValue in the row,
 * and Y/N text columns map to bool. Request types and partners load lazily, while LastCrmStatus
 * writes straight to the database for this item and its clones.
 */
using System;
using System.Collections.Generic;

using JamesBase;
using cz.belletix.db;

using cz.belletix.ISRCorporateBase.TypedDataSets;



using System.Data;

namespace cz.belletix.ISRCorporateBase
{
    public partial class isrLimit : isrDocumentItem
    {
        /// <summary>
        /// String codes for the four limit item types: standard and summary, each also in an NWU
        /// form.
        /// </summary>
        public const string LIMIT_DITYPE_STANDARD = "C_LIM";
        public const string LIMIT_DITYPE_SUMMARY = "C_SUMLIM";
        public const string LIMIT_DITYPE_NWUSTANDARD = "C_NWULIM";
        public const string LIMIT_DITYPE_NWUSUMMARY = "C_NWUSUMLIM";

        /// <summary>
        /// Numeric item type ids, consecutive from 100800 to 100803, named in the same order as the
        /// string codes above.
        /// </summary>
        public const int LIMIT_IDDITYPE_STANDARD = 100800;
        public const int LIMIT_IDDITYPE_SUMMARY = 100801;
        public const int LIMIT_IDDITYPE_NWUSTANDARD = 100802;
        public const int LIMIT_IDDITYPE_NWUSUMMARY = 100803;

        public const string SUMMARY_LIMITTYPE_INTERNAL = "Internal";
        public const string SUMMARY_LIMITTYPE_FX = "FX";
        public const string SUMMARY_LIMITTYPE_RISK = "Risk";

        /// <summary>
        /// Section codes for the text LimitSection holds; the LimitSection setter writes any string
        /// and does not check it against this list.
        /// </summary>
        public const string LIMITSECTION_RBIG = "RBIGroup";
        public const string LIMITSECTION_RZBG = "RZBGroup";
        public const string LIMITSECTION_RBCZ = "RBCZ";
        public const string LIMITSECTION_RLCZ = "RLCZ";
        public const string LIMITSECTION_RECZ = "RECZ";
        public const string LIMITSECTION_NWU = "NWU";


        public const string LIMIT_APPTYPE_CHANGEDATA = "LIM_APP_CHNG";
        public const string LIMIT_APPTYPE_APPENDIX = "LIM_APPENDIX";
        public const string LIMIT_APPTYPE_APPENDIXFIXED = "LIM_APPENDIXFIXED";

        /// <summary>
        /// One-letter recount modes for summary amounts; each constant's name gives the mode its
        /// letter stands for.
        /// </summary>
        public const string RECOUNT_SUMMARY_ALL = "N";
        public const string RECOUNT_SUMMARY_CHANGE = "C";
        public const string RECOUNT_SUMMARY_EXISTING = "B";
        public const string RECOUNT_SUMMARY_NOTHING = "Y";


        /// <summary>
        /// Shift type ids 1 to 3 back both enums below; the relation types use 11 and 12, outside
        /// the range of the shift types.
        /// </summary>
        public const long SHIFTTYPE_BIG = 1;
        public const long SHIFTTYPE_ACC = 2;
        public const long SHIFTTYPE_RISC = 3;
        public const long SHIFTRELTYPE_ADDED = 11;
        public const long SHIFTRELTYPE_REMOVED = 12;

        /// <summary>
        /// Shift types (ID_SHIFT*.IDSHIFTTYPE): a big shift between approval procedures, a small
        /// one of the business side and a withdraw one of step group SGTE/005.
        /// </summary>
        public enum LIMIT_SHIFT_TYPE : long
        {
            /// <summary>
            /// Each member takes its value from a constant above, so BIG is 1, SMALL is 2 (the ACC
            /// constant) and WITHDRAW is 3 (the RISC constant).
            /// </summary>
            BIG = SHIFTTYPE_BIG,
            SMALL = SHIFTTYPE_ACC,
            WITHDRAW = SHIFTTYPE_RISC
        }

        /// <summary>
        /// The shift type whose records a hand-over clears: passing to risk clears the risk side's
        /// shifts, which the business side has seen; returning to business clears the business
        /// side's shifts, which the risk side has seen.
        /// </summary>
        public enum eShiftReqStatus : long
        {
            /// <summary>
            /// The values 2 and 3 equal LIMIT_SHIFT_TYPE.SMALL and WITHDRAW, so a cast between the
            /// two enums keeps the matching shift type.
            /// </summary>
            shiftReqStatus_carCalculate = SHIFTTYPE_ACC,
            shiftReqStatus_FineiLimitConfirmed = SHIFTTYPE_RISC
        }

        /// <summary>
        /// One-letter value type codes: B for bool, S for string, N for number and D for date.
        /// </summary>
        public const string VALUETYPE_BOOL = "B";
        public const string VALUETYPE_STRING = "S";
        public const string VALUETYPE_NUMBER = "N";
        public const string VALUETYPE_DATE = "D";


        /// <summary>
        /// Typed dataset behind every property; createNewDsRow gives it one row per table, and the
        /// id constructor fills it through Load.
        /// </summary>
        private cz.belletix.ISRCorporateBase.TypedDataSets.tdsIsrLimitInfo mLimit_DS;
        /// <summary>
        /// Always row 0 of tblIsrLimitInfo; if the table is empty, every amount property throws on
        /// read or write, because the row indexer has nothing at position 0.
        /// </summary>
        private tdsIsrLimitInfo.tblIsrLimitInfoRow mLimit_DR
        {
            get { return mLimit_DS.tblIsrLimitInfo[0]; }
        }
        /// <summary>
        /// The same rule applies to the property row: all product, fee, pricing and flag properties
        /// go through row 0 of tblIsrLimitProperty.
        /// </summary>
        private tdsIsrLimitInfo.tblIsrLimitPropertyRow mLimitProperty_DR
        {
            get { return mLimit_DS.tblIsrLimitProperty[0]; }
        }

        /// <summary>
        /// Becomes true once any amount or LimitSection setter receives a value different from the
        /// stored one, and nothing in this class resets it. IdLimitType, IdNWU, NWUpartner and
        /// every property-row setter leave it untouched.
        /// </summary>
        private bool mIsLimitInfoChanged = false;
        /// <summary>
        /// EUR and CZK amounts live in separate columns; setting one never converts or updates the
        /// other.
        /// </summary>
        public decimal Outstand_EUR
        {
            get { return mLimit_DR.OUTSTANDEUR; }
            set
            {
                // The short-circuit OR keeps the flag true once set, and the comparison runs
                // before the write, so it sees the old value. Example: with 100 stored, setting
                // 100 leaves the flag as it was, while setting 120 makes it true.
                mIsLimitInfoChanged = mIsLimitInfoChanged || value != mLimit_DR.OUTSTANDEUR;
                mLimit_DR.OUTSTANDEUR = value;
            }
        }
        public decimal Existing_EUR
        {
            get { return mLimit_DR.EXISTINGEUR; }
            set
            {
                mIsLimitInfoChanged = mIsLimitInfoChanged || value != mLimit_DR.EXISTINGEUR;
                mLimit_DR.EXISTINGEUR = value;
            }
        }
        public decimal Change_EUR
        {
            get { return mLimit_DR.CHANGEEUR; }
            set
            {
                mIsLimitInfoChanged = mIsLimitInfoChanged || value != mLimit_DR.CHANGEEUR;
                mLimit_DR.CHANGEEUR = value;
            }
        }
        public decimal New_EUR
        {
            get { return mLimit_DR.NEWEUR; }
            set
            {
                mIsLimitInfoChanged = mIsLimitInfoChanged || value != mLimit_DR.NEWEUR;
                mLimit_DR.NEWEUR = value;
            }
        }


        /// <summary>
        /// CZK counterparts of the EUR amounts above, with the same change tracking.
        /// </summary>
        public decimal Outstand
        {
            get { return mLimit_DR.OUTSTANDCZK; }
            set
            {
                mIsLimitInfoChanged = mIsLimitInfoChanged || value != mLimit_DR.OUTSTANDCZK;
                mLimit_DR.OUTSTANDCZK = value;
            }
        }
        public decimal Existing
        {
            get { return mLimit_DR.EXISTINGCZK; }
            set
            {
                mIsLimitInfoChanged = mIsLimitInfoChanged || value != mLimit_DR.EXISTINGCZK;
                mLimit_DR.EXISTINGCZK = value;
            }
        }
        public decimal Change
        {
            get { return mLimit_DR.CHANGECZK; }
            set
            {
                mIsLimitInfoChanged = mIsLimitInfoChanged || value != mLimit_DR.CHANGECZK;
                mLimit_DR.CHANGECZK = value;
            }
        }
        public decimal New
        {
            get { return mLimit_DR.NEWCZK; }
            set
            {
                mIsLimitInfoChanged = mIsLimitInfoChanged || value != mLimit_DR.NEWCZK;
                mLimit_DR.NEWCZK = value;
            }
        }
        /// <summary>
        /// Free-text section code, tracked for change like the amounts.
        /// </summary>
        public string LimitSection
        {
            get { return mLimit_DR.LIMITSECTION; }
            set
            {
                mIsLimitInfoChanged = mIsLimitInfoChanged || value != mLimit_DR.LIMITSECTION;
                mLimit_DR.LIMITSECTION = value;
            }
        }

        /// <summary>
        /// Writes only the type id; LimitTypeCode and LimitTypeName are read-only columns, and this
        /// setter does not refresh them.
        /// </summary>
        public long IdLimitType
        {
            get { return mLimit_DR.IDLIMITTYPE; }
            set
            {
                mLimit_DR.IDLIMITTYPE = value;
            }
        }
        public string LimitTypeCode { get { return mLimit_DR.LIMITTYPECODE; } }
        public string LimitTypeName { get { return mLimit_DR.LIMITTYPENAME; } }

        /// <summary>
        /// Unlike the amounts, changes to IdNWU and NWUpartner are not recorded in
        /// mIsLimitInfoChanged.
        /// </summary>
        public long IdNWU
        {
            get { return mLimit_DR.IDNWU; }
            set
            {
                mLimit_DR.IDNWU = value;
            }
        }
        public string NWUpartner
        {
            get { return mLimit_DR.NWUPARTNER; }
            set
            {
                mLimit_DR.NWUPARTNER = value;
            }
        }

        /// <summary>
        /// Id and name pairs follow one pattern: the Id property is writable, and setting it does
        /// not change the name column that the paired read-only property returns.
        /// </summary>
        public long IdProductRCCG
        {
            get { return mLimitProperty_DR.IDPRODUCTRCCG; }
            set
            {
                mLimitProperty_DR.IDPRODUCTRCCG = value;
            }
        }
        public string ProductRCCG { get { return mLimitProperty_DR.PRODUCTRCCG; } }

        public long IdProductType
        {
            get { return mLimitProperty_DR.IDPRODUCTTYPE; }
            set
            {
                mLimitProperty_DR.IDPRODUCTTYPE = value;
            }
        }
        public string ProductType { get { return mLimitProperty_DR.PRODUCTTYPE; } }

        public long IdProduct
        {
            get { return mLimitProperty_DR.IDPRODUCT; }
            set
            {
                mLimitProperty_DR.IDPRODUCT = value;
            }
        }
        public string ProductName { get { return mLimitProperty_DR.PRODUCTNAME; } }
        /// <summary>
        /// Both values are computed on every read by calling IsFrameAsync and IsFxAsync; nothing is
        /// cached here.
        /// </summary>
        public bool IsFrame { get { return IsFrameAsync(); } }
        public bool IsFx { get { return IsFxAsync(); } }


        public long IdLimitTree
        {
            get { return mLimitProperty_DR.IDLIMITTREE; }
            set
            {
                mLimitProperty_DR.IDLIMITTREE = value;
            }
        }
        public string LimitTreeName { get { return mLimitProperty_DR.LIMITTREENAME; } }
        public string LimitTreeCode { get { return mLimitProperty_DR.LIMITTREECODE; } }


        /// <summary>
        /// Cache for IdRequestTypes; null means the list has not been loaded yet.
        /// </summary>
        private List<long> mIdRequestTypes;
        /// <summary>
        /// Single request type column, used by IdRequestTypes only as a fallback when the loaded
        /// list is empty.
        /// </summary>
        private long IdRequestType { get { return mLimitProperty_DR.IDREQUESTTYPE; } }
        public List<long> IdRequestTypes
        {
            get
            {
                // The first read fills the cache through GetRequestTypes; the Count check below
                // relies on that call leaving mIdRequestTypes non-null.
                if (mIdRequestTypes == null)
                {
                    GetRequestTypes();
                }
                // Falls back to the single column. Example: with an empty list and IDREQUESTTYPE
                // 7, the result is a new list [7]. That list is built again on each read and never
                // cached, so anything added to it is lost. If the column is 0 or less, the empty
                // cached list is returned.
                if (mIdRequestTypes.Count == 0 && mLimitProperty_DR.IDREQUESTTYPE > 0)
                {
                    return new List<long>() { mLimitProperty_DR.IDREQUESTTYPE };
                }
                else
                    return mIdRequestTypes;
            }
            // Replaces the cache directly; assigning null makes the next read load again through
            // GetRequestTypes.
            set { mIdRequestTypes = value; }
        }
        /// <summary>
        /// Looks up each id in the C_TC_REQUESTTYPE list, in the language given at construction,
        /// and joins the names with ';'. Example: ids [3, 5] give the name of 3, a ';', then the
        /// name of 5. An empty list gives an empty string.
        /// </summary>
        public string RequestType
        {
            get
            {
                return string.Join(";", IdRequestTypes.ConvertAll(l => Lib.GetListItemName(DB, "C_TC_REQUESTTYPE", l, mLanguage)).ToArray());
            }
        }
        /// <summary>
        /// Same join as RequestType, but always with the CZ names, whatever mLanguage holds.
        /// </summary>
        private string RequestTypeCZ
        {
            get
            {
                return string.Join(";", IdRequestTypes.ConvertAll(l => Lib.GetListItemName(DB, "C_TC_REQUESTTYPE", l, "CZ")).ToArray());

            }
        }

        public string LimitName
        {
            get
            {
                return mLimitProperty_DR.LIMITNAME;
            }
            set
            {
                mLimitProperty_DR.LIMITNAME = value;
            }
        }
        /// <summary>
        /// True only when the column holds exactly "Y"; any other text reads as false. The
        /// LimitName setter does not touch this flag.
        /// </summary>
        public bool LimitNameEdited
        {
            get
            {
                return mLimitProperty_DR.LIMITNAMEEDITED == "Y";
            }
            set
            {
                mLimitProperty_DR.LIMITNAMEEDITED = value ? "Y" : "N";
            }
        }

        public long IdBankSystem
        {
            get { return mLimitProperty_DR.IDBANKSYSTEM; }
            set
            {
                mLimitProperty_DR.IDBANKSYSTEM = value;
            }
        }
        public string BankSystem { get { return mLimitProperty_DR.BANKSYSTEM; } }

        public long IdLimitCurrency
        {
            get { return mLimitProperty_DR.IDLIMITCURRENCY; }
            set
            {
                mLimitProperty_DR.IDLIMITCURRENCY = value;
            }
        }
        public string LimitCurrency { get { return mLimitProperty_DR.LIMITCURRENCY; } }

        public long IdCommited
        {
            get { return mLimitProperty_DR.IDCOMMITED; }
            set
            {
                mLimitProperty_DR.IDCOMMITED = value;
            }
        }
        public string Commited { get { return mLimitProperty_DR.COMMITED; } }


        public long IdVariable
        {
            get { return mLimitProperty_DR.IDVARIABLE; }
            set
            {
                mLimitProperty_DR.IDVARIABLE = value;
            }
        }
        public string Variable { get { return mLimitProperty_DR.VARIABLE; } }
        public string VariableDescr
        {
            get { return mLimitProperty_DR.VARIABLEDESCR; }
            set
            {
                mLimitProperty_DR.VARIABLEDESCR = value;
            }
        }

        public long IdCreditPurpose
        {
            get { return mLimitProperty_DR.IDCREDITPURPOSE; }
            set
            {
                mLimitProperty_DR.IDCREDITPURPOSE = value;
            }
        }
        public string CreditPurpose { get { return mLimitProperty_DR.CREDITPURPOSE; } }

        public long IdWcFinSpec
        {
            get { return mLimitProperty_DR.IDWCFINSPEC; }
            set
            {
                mLimitProperty_DR.IDWCFINSPEC = value;
            }
        }
        public string WcFinSpec { get { return mLimitProperty_DR.WCFINSPEC; } }

        public string SpecPartAgrmt
        {
            get { return mLimitProperty_DR.SPECPARTAGRMT; }
            set
            {
                mLimitProperty_DR.SPECPARTAGRMT = value;
            }
        }
        public string SpecInvest
        {
            get { return mLimitProperty_DR.SPECINVEST; }
            set
            {
                mLimitProperty_DR.SPECINVEST = value;
            }
        }
        public string FinInclVat
        {
            get { return mLimitProperty_DR.FININCLVAT; }
            set
            {
                mLimitProperty_DR.FININCLVAT = value;
            }
        }

        public long IdSpecFinancing
        {
            get { return mLimitProperty_DR.IDSPECFINANCING; }
            set
            {
                mLimitProperty_DR.IDSPECFINANCING = value;
            }
        }
        public string SpecFinancing { get { return mLimitProperty_DR.SPECFINANCING; } }

        public string SpecWorks
        {
            get { return mLimitProperty_DR.SPECWORKS; }
            set
            {
                mLimitProperty_DR.SPECWORKS = value;
            }
        }
        public string SpecRE
        {
            get { return mLimitProperty_DR.SPECRE; }
            set
            {
                mLimitProperty_DR.SPECRE = value;
            }
        }

        public string Purpose
        {
            get { return mLimitProperty_DR.PURPOSE; }
            set
            {
                mLimitProperty_DR.PURPOSE = value;
            }
        }

        public long IdRefinPurpRel
        {
            get { return mLimitProperty_DR.IDREFINPURPREL; }
            set
            {
                mLimitProperty_DR.IDREFINPURPREL = value;
            }
        }
        public string RefinPurpRel { get { return mLimitProperty_DR.REFINPURPREL; } }

        public long IdRefinCreditor
        {
            get { return mLimitProperty_DR.IDREFINCREDITOR; }
            set
            {
                mLimitProperty_DR.IDREFINCREDITOR = value;
            }
        }
        public string RefinCreditor { get { return mLimitProperty_DR.REFINCREDITOR; } }

        public string SpecRefCredit
        {
            get { return mLimitProperty_DR.SPECREFCREDIT; }
            set
            {
                mLimitProperty_DR.SPECREFCREDIT = value;
            }
        }
        public string SpecOtherDrawdown
        {
            get { return mLimitProperty_DR.SPECOTHERDRAWDOWN; }
            set
            {
                mLimitProperty_DR.SPECOTHERDRAWDOWN = value;
            }
        }
        public string SpecFinObject
        {
            get { return mLimitProperty_DR.SPECFINOBJECT; }
            set
            {
                mLimitProperty_DR.SPECFINOBJECT = value;
            }
        }
        public string SpecReLand
        {
            get { return mLimitProperty_DR.SPECRELAND; }
            set
            {
                mLimitProperty_DR.SPECRELAND = value;
            }
        }
        public string SpecReBuild
        {
            get { return mLimitProperty_DR.SPECREBUILD; }
            set
            {
                mLimitProperty_DR.SPECREBUILD = value;
            }
        }

        public string Oportunity
        {
            get { return mLimitProperty_DR.OPORTUNITY; }
            set
            {
                mLimitProperty_DR.OPORTUNITY = value;
            }
        }
        /// <summary>
        /// The opportunity id is text; LastCrmStatus matches clones on it with an equality test in
        /// SQL.
        /// </summary>
        public string IdOportunity
        {
            get { return mLimitProperty_DR.IDOPORTUNITY; }
            set
            {
                mLimitProperty_DR.IDOPORTUNITY = value;
            }
        }

        public string ProdCatNum
        {
            get { return mLimitProperty_DR.PRODCATNUM; }
            set
            {
                mLimitProperty_DR.PRODCATNUM = value;
            }
        }
        /// <summary>
        /// Read-only here; LastCrmStatus follows only clones whose APPID is not null.
        /// </summary>
        public string ApplicationID { get { return mLimitProperty_DR.APPID; } }


        public string ProcessingFee
        {
            get { return mLimitProperty_DR.PROCESSINGFEE; }
            set
            {
                mLimitProperty_DR.PROCESSINGFEE = value;
            }
        }

        public long IdProcessingFeeMaturity
        {
            get { return mLimitProperty_DR.IDPROCFEEMATURITY; }
            set
            {
                mLimitProperty_DR.IDPROCFEEMATURITY = value;
            }
        }
        public string ProcessingFeeMaturity { get { return mLimitProperty_DR.PROCFEEMATURITY; } }

        public long IdProcessingFeeCurrency
        {
            get { return mLimitProperty_DR.IDPROCFEECURRENCY; }
            set
            {
                mLimitProperty_DR.IDPROCFEECURRENCY = value;
            }
        }
        public string ProcessingFeeCurrency { get { return mLimitProperty_DR.PROCFEECURRENCY; } }

        public string ProcessingFeeNote
        {
            get { return mLimitProperty_DR.PROCFEENOTE; }
            set
            {
                mLimitProperty_DR.PROCFEENOTE = value;
            }
        }


        public string AdministrationFee
        {
            get { return mLimitProperty_DR.ADMINISTRATIONFEE; }
            set
            {
                mLimitProperty_DR.ADMINISTRATIONFEE = value;
            }
        }

        public long IdAdministrationFeeMaturity
        {
            get { return mLimitProperty_DR.IDADMINFEEMATURITY; }
            set
            {
                mLimitProperty_DR.IDADMINFEEMATURITY = value;
            }
        }
        public string AdministrationFeeMaturity { get { return mLimitProperty_DR.ADMINFEEMATURITY; } }


        public long IdAdministrationFeeCurrency
        {
            get { return mLimitProperty_DR.IDADMINFEECURRENCY; }
            set
            {
                mLimitProperty_DR.IDADMINFEECURRENCY = value;
            }
        }
        public string AdministrationFeeCurrency { get { return mLimitProperty_DR.ADMINFEECURRENCY; } }


        public string AdministrationFeeNote
        {
            get { return mLimitProperty_DR.ADMINFEENOTE; }
            set
            {
                mLimitProperty_DR.ADMINFEENOTE = value;
            }
        }

        public string CommitementFee
        {
            get { return mLimitProperty_DR.COMMITEMENTFEE; }
            set
            {
                mLimitProperty_DR.COMMITEMENTFEE = value;
            }
        }


        public long IdCommitementFeeMaturity
        {
            get { return mLimitProperty_DR.IDCOMMFEEMATURITY; }
            set
            {
                mLimitProperty_DR.IDCOMMFEEMATURITY = value;
            }
        }
        public string CommitementFeeMaturity { get { return mLimitProperty_DR.COMMFEEMATURITY; } }

        public string CommitementFeeNote
        {
            get { return mLimitProperty_DR.COMMFEENOTE; }
            set
            {
                mLimitProperty_DR.COMMFEENOTE = value;
            }
        }


        public long IdLendingPolicy
        {
            get { return mLimitProperty_DR.IDLENDINGPOLICY; }
            set
            {
                mLimitProperty_DR.IDLENDINGPOLICY = value;
            }
        }
        public string LendingPolicy { get { return mLimitProperty_DR.LENDINGPOLICY; } }

        public long IdForbearance
        {
            get { return mLimitProperty_DR.IDFORBEARANCE; }
            set
            {
                mLimitProperty_DR.IDFORBEARANCE = value;
            }
        }
        public string Forbearance { get { return mLimitProperty_DR.FORBEARANCE; } }

        public decimal Collateral
        {
            get { return mLimitProperty_DR.COLLATERAL; }
            set
            {
                mLimitProperty_DR.COLLATERAL = value;
            }
        }

        public DateTime Maturity
        {
            get { return mLimitProperty_DR.MATURITY; }
            set
            {
                mLimitProperty_DR.MATURITY = value;
            }
        }
        public DateTime Availability
        {
            get { return mLimitProperty_DR.AVAILABILITY; }
            set
            {
                mLimitProperty_DR.AVAILABILITY = value;
            }
        }

        public string Pricing
        {
            get { return mLimitProperty_DR.PRICING; }
            set
            {
                mLimitProperty_DR.PRICING = value;
            }
        }

        public long IdGravity
        {
            get { return mLimitProperty_DR.IDGRAVITY; }
            set
            {
                mLimitProperty_DR.IDGRAVITY = value;
            }
        }
        public string Gravity { get { return mLimitProperty_DR.GRAVITY; } }

        public long IdLaw
        {
            get { return mLimitProperty_DR.IDLAW; }
            set
            {
                mLimitProperty_DR.IDLAW = value;
            }
        }
        public string Law { get { return mLimitProperty_DR.LAW; } }

        public string OtherLaw
        {
            get { return mLimitProperty_DR.OTHERLAW; }
            set
            {
                mLimitProperty_DR.OTHERLAW = value;
            }
        }


        public long IdLanguage
        {
            get { return mLimitProperty_DR.IDLANGUAGE; }
            set
            {
                mLimitProperty_DR.IDLANGUAGE = value;
            }
        }
        public string Language { get { return mLimitProperty_DR.LANGUAGE; } }

        public string OtherLanguage
        {
            get { return mLimitProperty_DR.OTHERLANGUAGE; }
            set
            {
                mLimitProperty_DR.OTHERLANGUAGE = value;
            }
        }

        public string NetMargin
        {
            get { return mLimitProperty_DR.NETMARGIN; }
            set
            {
                mLimitProperty_DR.NETMARGIN = value;
            }
        }
        public string Specification
        {
            get { return mLimitProperty_DR.SPECIFICATION; }
            set
            {
                mLimitProperty_DR.SPECIFICATION = value;
            }
        }
        public string ProcessingFeeDecsription
        {
            get { return mLimitProperty_DR.PROCFEEDESCR; }
            set
            {
                mLimitProperty_DR.PROCFEEDESCR = value;
            }
        }
        public string AdministrationFeeDescription
        {
            get { return mLimitProperty_DR.ADMINFEEDESCR; }
            set
            {
                mLimitProperty_DR.ADMINFEEDESCR = value;
            }
        }

        /// <summary>
        /// Read-only values; IsManuallySet returns the raw column text and does not convert it to
        /// bool.
        /// </summary>
        public long LimitUID { get { return mLimitProperty_DR.LIMIT_UID; } }
        public string IsManuallySet { get { return mLimit_DR.MANUALLYSET; } }

        /// <summary>
        /// The setter writes the new status to the row and then to the database, for this item and
        /// along its chain of clones.
        /// </summary>
        public string LastCrmStatus
        {
            get { return mLimitProperty_DR.LASTCRMSTATUS; }
            set
            {
                // idf starts at this item's ID and moves to each clone found in turn.
                long idf = ID;
                mLimitProperty_DR.LASTCRMSTATUS = value;

                // store to database
                while (true)
                {
                    // Each pass updates LASTCRMSTATUS for the current idf. This UPDATE sits
                    // outside the try, so a database error here reaches the caller.
                    ParameterCollection dbParams = new ParameterCollection(DB);
                    dbParams.AddLong("ID", idf);
                    dbParams.AddString("ST", value);
                    DB.ExecuteNonQuery("UPDATE ID_CORPLIMITPROPERTY SET LASTCRMSTATUS = @ST WHERE IDDOCUMENTITEM = @ID", dbParams);
                    try
                    {
                        dbParams = new ParameterCollection(DB);
                        dbParams.AddLong("ID", idf);
                        dbParams.AddString("IDOP", this.IdOportunity);
                        // Looks for an item cloned from idf that has an APPID and the same
                        // opportunity id as this object; IdOportunity is read from this instance,
                        // not from the clone. Example: item 10 is cloned to 20, which is cloned to
                        // 30. The passes update 10, 20 and 30, then the search from 30 finds
                        // nothing.
                        long lf = DB.GetLongResult(@"SELECT DI.IDDOCUMENTITEM FROM RM_DOCUMENTITEM DI
													JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
													WHERE DI.IDDOCUMENTITEMCLONEDFROM = @ID AND CP.APPID IS NOT NULL AND CP.IDOPORTUNITY = @IDOP", dbParams);
                        // A result of 0 or less ends the walk, as does any exception from the
                        // lookup.
                        if (lf <= 0) break;
                        idf = lf;
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }

            }
        }

        /// <summary>
        /// long.MinValue in the column stands for no template, and the setter writes it back for
        /// null, so null round-trips.
        /// </summary>
        public long? IdTemplate
        {
            get
            {
                if (mLimitProperty_DR.IDPRODUCTTEMPLATE == long.MinValue)
                    return null;
                else return mLimitProperty_DR.IDPRODUCTTEMPLATE;
            }
            set
            {
                if (value != null)
                    mLimitProperty_DR.IDPRODUCTTEMPLATE = value.Value;
                else
                    mLimitProperty_DR.IDPRODUCTTEMPLATE = long.MinValue;
            }
        }
        public string Template
        {
            get { return mLimitProperty_DR.PRODUCTTEMPLATE; }
        }
        /// <summary>
        /// Y/N flags such as this one, LocalApprovalAuthority, IsSTRF and IsOpce read true only for
        /// exactly "Y"; their setters write "Y" or "N".
        /// </summary>
        public bool IsTemplateEnabled
        {
            get
            {
                return mLimitProperty_DR.ISTEMPLATEENABLED == "Y";
            }
            set
            {
                mLimitProperty_DR.ISTEMPLATEENABLED = (value == true ? "Y" : "N");
            }
        }

        /// <summary>
        /// Raw LOCALAUTHORITY text, for derived classes that need to tell an unset value from "N";
        /// the bool property reads both as false.
        /// </summary>
        protected string LocalApprovalAuthorityString
        {
            get
            {
                return mLimitProperty_DR.LOCALAUTHORITY;
            }
        }
        public bool LocalApprovalAuthority
        {
            get
            {
                return mLimitProperty_DR.LOCALAUTHORITY == "Y";
            }
            set
            {
                mLimitProperty_DR.LOCALAUTHORITY = (value == true ? "Y" : "N");
            }
        }

        /// <summary>
        /// True when the stored date is later than DateTime.MinValue, so a MinValue date counts as
        /// not approved; no setter exists here.
        /// </summary>
        public bool IsLocalApproved
        {
            get
            {
                return mLimitProperty_DR.LOCALAPPROVED > DateTime.MinValue;
            }
        }

        public DateTime LocalApproved
        {
            get
            {
                return mLimitProperty_DR.LOCALAPPROVED;
            }
        }
        public long IdCountryOfRisk
        {
            get { return mLimitProperty_DR.IDCOUNTRYOFRISK; }
            set
            {
                mLimitProperty_DR.IDCOUNTRYOFRISK = value;
            }
        }
        public string CountryOfRisk { get { return mLimitProperty_DR.COUNTRYOFRISK; } }

        public string GEM
        {
            get { return mLimitProperty_DR.GEMLIMIT; }
            set
            {
                mLimitProperty_DR.GEMLIMIT = value;
            }
        }
        public string ExportNotes
        {
            get { return mLimitProperty_DR.EXPORTNOTES; }
            set
            {
                mLimitProperty_DR.EXPORTNOTES = value;
            }
        }

        /// <summary>
        /// The getter treats any value of 0 or less as null, while the setter stores long.MinValue
        /// for null, so a stored 0 also reads back as null.
        /// </summary>
        public long? IdLimitRelation
        {
            get
            {
                if (mLimitProperty_DR.IDLIMITRELATION > 0)
                    return mLimitProperty_DR.IDLIMITRELATION;
                else return null;
            }
            set
            {

                if (value != null)
                    mLimitProperty_DR.IDLIMITRELATION = value.Value;
                else
                    mLimitProperty_DR.IDLIMITRELATION = long.MinValue;

            }
        }

        public bool IsSTRF
        {
            get
            {
                return mLimitProperty_DR.STRF == "Y";
            }
            set
            {
                mLimitProperty_DR.STRF = (value == true ? "Y" : "N");
            }

        }

        public bool IsOpce
        {
            get
            {
                return mLimitProperty_DR.OPCE == "Y";
            }
            set
            {
                mLimitProperty_DR.OPCE = (value == true ? "Y" : "N");
            }

        }


        /// <summary>
        /// Positive values are returned narrowed to int, while 0, negatives and long.MinValue read
        /// as null. The setter widens the int back to long.
        /// </summary>
        public int? IdSPPIState
        {
            get
            {
                if (mLimitProperty_DR.IDSPPISTATE > 0)
                    return (int)mLimitProperty_DR.IDSPPISTATE;
                else return null;
            }
            set
            {

                if (value != null)
                    mLimitProperty_DR.IDSPPISTATE = value.Value;
                else
                    mLimitProperty_DR.IDSPPISTATE = long.MinValue;

            }
        }

        /// <summary>
        /// Kept in its own column with the same null mapping; setting IdSPPIState does not copy the
        /// old value here.
        /// </summary>
        public int? IdSPPIStatePrev
        {
            get
            {
                if (mLimitProperty_DR.IDSPPISTATEPREV > 0)
                    return (int)mLimitProperty_DR.IDSPPISTATEPREV;
                else return null;
            }
            set
            {
                if (value != null)
                    mLimitProperty_DR.IDSPPISTATEPREV = value.Value;
                else
                    mLimitProperty_DR.IDSPPISTATEPREV = long.MinValue;
            }
        }

        public string SPPIStateName
        {
            get { return mLimitProperty_DR.SPPISTATENAME; }
            set { mLimitProperty_DR.SPPISTATENAME = value; }
        }

        /// <summary>
        /// Cache for Partners; the first read fills it from GetLimitPartners.
        /// </summary>
        private DataTable mPartners = null;
        public DataTable Partners
        {
            get
            {
                if (mPartners == null)
                    mPartners = GetLimitPartners();
                return mPartners;
            }
            // Assigning null discards the cache, and the next read loads it again.
            set { mPartners = value; }
        }

        /// <summary>
        /// Second database handle given at construction, kept apart from DB.
        /// </summary>
        protected DBLib mWfDB;
        /// <summary>
        /// Language code that RequestType uses to pick list item names.
        /// </summary>
        private string mLanguage;

        /// <summary>
        /// For a new, unsaved limit: stores the handles and language, then createNewDsRow builds
        /// empty rows so the properties can be used at once.
        /// </summary>
        public isrLimit(DBLib aDB, DBLib aWfDB, string aLanguage)
            : base(aDB)
        {
            mWfDB = aWfDB;
            mLanguage = aLanguage;
            createNewDsRow();
        }
        /// <summary>
        /// For an existing limit: stores the handles and language, then loads the item's data by
        /// aID.
        /// </summary>
        public isrLimit(DBLib aDB, DBLib aWfDB, long aID, string aLanguage)
            : base(aDB, aID)
        {
            mWfDB = aWfDB;
            mLanguage = aLanguage;
            Load(aID);
        }

        /// <summary>
        /// Runs the base row setup first, then stamps ISSUED with the current local time and sets
        /// NAME to "Limit".
        /// </summary>
        protected override void createNewDsRow()
        {
            base.createNewDsRow();
            this.DR.ISSUED = DateTime.Now;
            this.DR.NAME = "Limit";

            // A fresh dataset gets exactly one row in each table, which the row 0 accessors
            // require.
            mLimit_DS = new cz.belletix.ISRCorporateBase.TypedDataSets.tdsIsrLimitInfo();
            tdsIsrLimitInfo.tblIsrLimitInfoRow iDR = mLimit_DS.tblIsrLimitInfo.NewtblIsrLimitInfoRow();
            mLimit_DS.tblIsrLimitInfo.AddtblIsrLimitInfoRow(iDR);

            tdsIsrLimitInfo.tblIsrLimitPropertyRow pDr = mLimit_DS.tblIsrLimitProperty.NewtblIsrLimitPropertyRow();
            mLimit_DS.tblIsrLimitProperty.AddtblIsrLimitPropertyRow(pDr);

            // Called after both rows are added, so it covers the whole new dataset before any
            // property reads it.
            jmsObject.ReplaceDBNulls(mLimit_DS);
        }

        /// <summary>
        /// Calls the two-argument Load with true as its second argument and passes its result
        /// through.
        /// </summary>
        public bool Load(long aId)
        {
            return Load(aId, true);
        }
    }
}
