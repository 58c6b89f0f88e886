/*
 * Holds a comment tied to a folder and an approval procedure, with update audit data, a completion
 * flag and the checklists it covers.
 */
using System;
using System.Collections.Generic;

namespace cz.belletix.ISRCorporateBase
{
    public class ChecklistComment
    {
        /// <summary>
        /// The list starts empty rather than null, so checklists can be added directly.
        /// </summary>
        public ChecklistComment() { ChecklistList = new List<Checklist>(); }
        public long IdChecklistComment { get; set; }
        public string Group { get; set; }
        public long IdFolder { get; set; }
        public string Comment { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime UpdatedDate { get; set; }
        public bool IsComplete { get; set; }
        public long IdApprovalProcedure { get; set; }
        public List<Checklist> ChecklistList { get; set; }
    }
}
