
/*
 * Defines two plain data records: a limit with its value, and a collateral with its value. Each
 * record copies its full amount into a second working field at construction. The working field can
 * change while the original stays in Value. No code here links the two types.
 */
namespace cz.belletix.ISRCorporateBase
{
    #region class LimitCovered
    internal class LimitCovered
    {
        public long IdDocumentItem;
        public long? IdSublimit;
        public string Name;
        public string RccgCode;
        public string LimitTreeCode;
        public string ProductCode;
        public string SublimitCode;
        public decimal Value;
        public decimal UncoveredValue;
        public int GuarantiesCnt;

        /// <summary>
        /// True when the limit tree code is one of two fixed codes, or when the RCCG code matches
        /// and the sublimit either has the listed code or is absent. For example, RccgCode
        /// C_TC_RCCG_09 with IdSublimit null gives true whatever SublimitCode holds.
        /// </summary>
        public bool IsContingencies
        {
            get
            {
                return  LimitTreeCode == "C_TC_LT_009" || 
                        LimitTreeCode == "C_TC_LT_LC09" || 
                        (RccgCode == "C_TC_RCCG_09" && (SublimitCode == "C_TC_SL4" || !IdSublimit.HasValue));
            }
        }

        public LimitCovered(long aIdDocumentItem, long? aIdSublimit, string aName, string aRccgCode, string aLimitTreeCode, string aProductCode, 
                            string aSublimitCode, decimal aValue, int aGuarantiesCnt)
        {
            IdDocumentItem = aIdDocumentItem;
            IdSublimit = aIdSublimit;
            Name = aName;
            RccgCode = aRccgCode;
            LimitTreeCode = aLimitTreeCode;
            ProductCode = aProductCode;
            SublimitCode = aSublimitCode;
            Value = aValue;
            // Starts equal to Value, so a new object reports the whole limit as uncovered.
            UncoveredValue = aValue;
            GuarantiesCnt = aGuarantiesCnt;
        }
    }
    #endregion

    #region class Guarantie
    internal class Guarantie
    {
        public long IdCollateral;
        public decimal Value;
        public decimal ValueEx;
        public int LimitsCnt;

        public Guarantie(long aIdCollateral, decimal aValue, int aLimitsCnt)
        {
            IdCollateral = aIdCollateral;
            Value = aValue;
            // Starts as a copy of Value, which keeps the original amount if ValueEx is later
            // changed.
            ValueEx = aValue;
            LimitsCnt = aLimitsCnt;
        }
    }
    #endregion
}
