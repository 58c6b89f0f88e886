/*
 * Declares four serializable record types that hold only public fields and contain no logic, so
 * any validation or defaulting lies with their users; Nullable fields can be left unset, whereas
 * plain Int64 and decimal fields default to zero.
 */
using System;

namespace cz.belletix.ISRCorporateBase
{
    [Serializable]
    public class CollSheetLimitPartnerValue
    {
        public Int64 IdCollateral;
        public Int64 IdDocumentItem;
        public Nullable<Int64> IdSublimit;
        public Int64 IdPartner;
        public Nullable<decimal> Value;
        public Nullable<decimal> ValueT;

    }
    [Serializable]
    public class DocumentCollateralValue
    {
        public Int64 IdCorpLimitCollateral;
        public Nullable<decimal> ExpectedValue;
        public Nullable<decimal> ExpectedValueT;
        public Nullable<decimal> Discount;
        public Nullable<long> IdRatingDiscount;
    }
    [Serializable]
    public class CollSheetWcvUnsecured
    {
        public WcvObjectType ObjectType;
        public Int64 IdObject;
        public decimal WcvCzk;
        public decimal  Value2;
    }

    [Serializable]
    public class CollSheetChangedObjects
    {

        public ChangedObjectType ObjectType;
        /// <summary>
        /// Nothing here ties which of these three ids is set to ObjectType.
        /// </summary>
        public Nullable<Int64> IdLimit;
        public Nullable<Int64> IdSublimit;
        public Nullable<Int64> IdCollateral;

    }



}
