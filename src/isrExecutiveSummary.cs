/*
 * Holds an executive summary document as a set of coded, typed properties stored next to the base
 * document record. Load reads the base record first and then fetches each value by its code and
 * type. Flag and text values are kept raw, so they may be null or DBNull, while the two decimals
 * are converted. The properties turn those raw values into bools, strings and a department name.
 * Save writes the base record and then every property inside one database transaction, rolling
 * back and rethrowing on any failure.
 */
using cz.belletix.db;
using System;

namespace cz.belletix.ISRCorporateBase
{
    public class isrExecutiveSummary : isrDocument
    {
        /// <summary>
        /// Each code pairs with the matching _TYPE constant below, and Load and Save always pass
        /// the two together for the same value.
        /// </summary>
        public const string LIMITAPPLICATION_CODE = "ES_LIMAPP";
        public const string LIMITREVIEW_CODE = "ES_LIMREV";
        public const string IDDEPARTMENT_CODE = "ES_IDDEPT";
        public const string SYNOPSIS_CODE = "ES_SYNOPS";
        public const string MANAGEMENTSTRATEGY_CODE = "ES_MANSTR";
        public const string COLLATERALRATING_CODE = "ES_COLRAT";
        public const string PORTFOLIOINFORMATION_CODE = "ES_PORTFI";
        public const string ROSCCPLAN_CODE = "ES_ROSCC";
        public const string RORWA_CODE = "ES_RORWA";

        public const string LIMITAPPLICATION_TYPE = "BOOL";
        public const string LIMITREVIEW_TYPE = "BOOL";
        public const string IDDEPARTMENT_TYPE = "LONG";
        public const string SYNOPSIS_TYPE = "TEXT";
        public const string MANAGEMENTSTRATEGY_TYPE = "TEXT";
        public const string COLLATERALRATING_TYPE = "TEXT";
        public const string PORTFOLIOINFORMATION_TYPE = "TEXT";
        public const string ROSCCPLAN_TYPE = "DECIMAL";
        public const string RORWA_TYPE = "DECIMAL";

        /// <summary>
        /// List group that Department uses to turn the stored department id into a display name.
        /// </summary>
        public const string DEPARTMENT_LISTGROUPCODE = "C_ES_DEPT";


        #region === VARIABLES ===

        /// <summary>
        /// Raw values as loaded or set; they stay null or DBNull.Value when nothing was stored, and
        /// the getters read that as false or empty.
        /// </summary>
        private object mLimitApplication;
        private object mLimitReview;
        private object mIdDepartment;
        private object mSynopsis;
        private object mManagementStrategy;
        private object mCollateralRating;
        private object mPortfolioInformation;
        /// <summary>
        /// These stay null unless a value is set or found by Load, so IsROSCCfilled and
        /// IsRORWAfilled can tell a missing value from zero.
        /// </summary>
        private Decimal? mROSCCplan;
        private Decimal? mRORWA;

        /// <summary>
        /// Language code handed to the list lookup in Department; only the constructors set it.
        /// </summary>
        private string mLanguage;

        #endregion === VARIABLES ===

        #region === PROPERTIES ===

        public bool LimitApplication
        {
            get
            {
                // Only the exact text "Y" reads as true; null, DBNull, "N" or any other stored
                // text reads as false.
                return (mLimitApplication != null && mLimitApplication != DBNull.Value && mLimitApplication.ToString() == "Y");
            }
            set
            {
                // Stored as "Y" or "N", the same form the getter compares against after Load.
                mLimitApplication = (value) ? "Y" : "N";
            }
        }

        public bool LimitReview
        {
            get
            {
                return (mLimitReview != null && mLimitReview != DBNull.Value && mLimitReview.ToString() == "Y");
            }
            set
            {
                mLimitReview = (value) ? "Y" : "N";
            }
        }

        /// <summary>
        /// Kept as object so a missing department stays null or DBNull instead of a default number;
        /// Department converts it with Convert.ToInt64, so a value set here must be convertible to
        /// a long.
        /// </summary>
        public object IdDepartment
        {
            get
            {
                return mIdDepartment;
            }
            set
            {
                mIdDepartment = value;
            }
        }

        public string Department
        {
            get
            {
                if (mIdDepartment != null && mIdDepartment != DBNull.Value)
                {
                    // The name is looked up again on every read, through the document's DB
                    // connection and the language given to the constructor.
                    return Lib.GetListItemName(DB, DEPARTMENT_LISTGROUPCODE, Convert.ToInt64(mIdDepartment), mLanguage);
                }
                return string.Empty;
            }
        }

        public string Synopsis
        {
            get
            {
                // The text getters all follow this pattern: null or DBNull comes back as an empty
                // string, and anything else comes back as its ToString().
                if (mSynopsis != null && mSynopsis != DBNull.Value)
                {
                    return mSynopsis.ToString();
                }
                return string.Empty;
            }
            set
            {
                mSynopsis = value;
            }
        }

        public string ManagementStrategy
        {
            get
            {
                if (mManagementStrategy != null && mManagementStrategy != DBNull.Value)
                {
                    return mManagementStrategy.ToString();
                }
                return string.Empty;
            }
            set
            {
                mManagementStrategy = value;
            }
        }

        public string CollateralRating
        {
            get
            {
                if (mCollateralRating != null && mCollateralRating != DBNull.Value)
                {
                    return mCollateralRating.ToString();
                }
                return string.Empty;
            }
            set
            {
                mCollateralRating = value;
            }
        }

        public string PortfolioInformation
        {
            get
            {
                if (mPortfolioInformation != null && mPortfolioInformation != DBNull.Value)
                {
                    return mPortfolioInformation.ToString();
                }
                return string.Empty;
            }
            set
            {
                mPortfolioInformation = value;
            }
        }

        public Decimal? ROSCCplan
        {
            get { return mROSCCplan; }
            set { mROSCCplan = value; }
        }

        public Decimal? RORWA
        {
            get { return mRORWA; }
            set { mRORWA = value; }
        }
        

        #endregion === PROPERTIES ===

        #region === INIT ===

        /// <summary>
        /// Constructor for a document that is not yet stored; the language is kept for Department
        /// lookups.
        /// </summary>
        public isrExecutiveSummary(DBLib aDb, string aLanguage) : base(aDb)
        {
            mLanguage = aLanguage;
        }

        public isrExecutiveSummary(DBLib aDb, long aId, string aLanguage) : base(aDb, aId)
        {
            mLanguage = aLanguage;
        }

        #endregion === INIT ===

        #region === METHODS ===

        /// <summary>
        /// When the base record cannot be loaded, this returns false and leaves every field
        /// untouched.
        /// </summary>
        public override bool Load(long aId)
        {
            bool ret = base.Load(aId);
            if (ret)
            {
                mLimitApplication = this.GetMyProperty(LIMITAPPLICATION_CODE, LIMITAPPLICATION_TYPE);
                mLimitReview = this.GetMyProperty(LIMITREVIEW_CODE, LIMITREVIEW_TYPE);
                mIdDepartment = this.GetMyProperty(IDDEPARTMENT_CODE, IDDEPARTMENT_TYPE);
                mSynopsis = this.GetMyProperty(SYNOPSIS_CODE, SYNOPSIS_TYPE);
                mManagementStrategy = this.GetMyProperty(MANAGEMENTSTRATEGY_CODE, MANAGEMENTSTRATEGY_TYPE);
                mCollateralRating = this.GetMyProperty(COLLATERALRATING_CODE, COLLATERALRATING_TYPE);
                mPortfolioInformation = this.GetMyProperty(PORTFOLIOINFORMATION_CODE, PORTFOLIOINFORMATION_TYPE);

                // A decimal is converted only when a value is present; otherwise the field keeps
                // whatever it held before, which is null on a fresh instance.
                object oRosccPlan = this.GetMyProperty(ROSCCPLAN_CODE, ROSCCPLAN_TYPE);
                if (oRosccPlan != null && oRosccPlan != DBNull.Value)
                {
                    mROSCCplan = Convert.ToDecimal(oRosccPlan);
                }
                object oRorwa = this.GetMyProperty(RORWA_CODE, RORWA_TYPE);
                if (oRorwa != null && oRorwa != DBNull.Value)
                {
                    mRORWA = Convert.ToDecimal(oRorwa);
                }


                return true;
            }
            return false;
        }

        /// <summary>
        /// After the base defaults are set, a new record gets the current local time as its issue
        /// date and a fixed name.
        /// </summary>
        protected override void createNewDsRow()
        {
            base.createNewDsRow();
            this.DR.ISSUED = DateTime.Now;
            this.DR.NAME = "Executive summary";
        }

        public override long Save(long aIdUser, string aUser)
        {
            // The commit below runs only when BeginTransaction returned true; when it returns
            // false, the commit is left to whoever opened the transaction.
            bool isForeignTransaction = DB.BeginTransaction();
            try
            {
                // The base record is saved with the status "INPROCESS". A positive result lets the
                // properties be written. A negative result is turned into an exception and rolled
                // back. A zero result skips the properties but still commits and returns mID.
                long retVal = base.Save("INPROCESS", aIdUser, aUser, true);
                if (retVal > 0)
                {
                    this.SaveProperty(LIMITAPPLICATION_CODE, mLimitApplication, LIMITAPPLICATION_TYPE);
                    this.SaveProperty(LIMITREVIEW_CODE, mLimitReview, LIMITREVIEW_TYPE);
                    this.SaveProperty(IDDEPARTMENT_CODE, mIdDepartment, IDDEPARTMENT_TYPE);
                    // The four text fields are written through SaveClobProperty, while the flags,
                    // the department id and the decimals use SaveProperty.
                    this.SaveClobProperty(SYNOPSIS_CODE, mSynopsis, SYNOPSIS_TYPE);
                    this.SaveClobProperty(MANAGEMENTSTRATEGY_CODE, mManagementStrategy, MANAGEMENTSTRATEGY_TYPE);
                    this.SaveClobProperty(COLLATERALRATING_CODE, mCollateralRating, COLLATERALRATING_TYPE);
                    this.SaveClobProperty(PORTFOLIOINFORMATION_CODE, mPortfolioInformation, PORTFOLIOINFORMATION_TYPE);
                    this.SaveProperty(ROSCCPLAN_CODE, mROSCCplan, ROSCCPLAN_TYPE);
                    this.SaveProperty(RORWA_CODE, mRORWA, RORWA_TYPE);
                }
                else if (retVal < 0)
                {
                    throw new Exception(string.Format("Could not save. Error # {0}", retVal));
                }
                if (isForeignTransaction)
                {
                    DB.CommitTransaction();
                }
                // Returns mID, not retVal, so the caller gets the document id after the save.
                return mID;
            }
            catch (Exception ex)
            {
                // A failing rollback is ignored so that the original exception is the one passed
                // on.
                try
                {
                    DB.RollbackTransaction();
                }
                catch { }
                throw ex;
            }
        }

        /// <summary>
        /// Before answering, this loads by the current mID if the document is not loaded yet; a
        /// stored zero still counts as filled.
        /// </summary>
        public bool IsROSCCfilled()
        {
            if (!this.IsLoaded)
            {
                this.Load(mID);
            }
            return mROSCCplan.HasValue;
        }

        /// <summary>
        /// Works like IsROSCCfilled, but for the RORWA value.
        /// </summary>
        public bool IsRORWAfilled()
        {
            if (!this.IsLoaded)
            {
                this.Load(mID);
            }
            return mRORWA.HasValue;
        }

        #endregion === METHODS ===
    }
}
