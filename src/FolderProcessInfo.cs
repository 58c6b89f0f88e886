using System;
using System.Linq;

namespace cz.belletix.ISRCorporateBase
{
    /// <summary>
    /// Folder and next step identificators.
    /// </summary>
    public class isrFolderProcessInfo
    {
        /// <summary>
        /// long.MinValue marks an identifier that has not been set, since these fields are value
        /// types and cannot be null.
        /// </summary>
        public long IdFolder = long.MinValue;
        public long IdApprovalProcedure = long.MinValue;
        public long IdExternalProcedure = long.MinValue;
        public long IdActiveStep = long.MinValue;
    }

    /// <summary>
    /// Info about last folder postponement. 
    /// </summary>
    public class PostponedFolderInfo
    {
        /// <summary>
        /// Identificator of the folder state record. 
        /// </summary>
        public long IdFolderState { get; internal set; }

        /// <summary>
        /// Text note connected with the postponement action. 
        /// </summary>
        public string Reason { get; internal set; }

        /// <summary>
        /// Date and time, since the folder is postponed. 
        /// </summary>
        public DateTime? DateFrom { get; internal set; }

        /// <summary>
        /// Date and time, until the folder should be postponed. 
        /// </summary>
        public DateTime? DateTo { get; internal set; }

        /// <summary>
        /// Name of the user, who did the postpone action (takes from the RM_USER.NAME). 
        /// </summary>
        public string UserName { get; internal set; }

        /// <summary>
        /// Name of the active step of the folder during the postponement action. 
        /// </summary>
        public string StepName { get; internal set; }
    }
}
