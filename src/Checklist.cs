/*
 * Holds one checklist entry: a note, creation and last-edit audit data, the comment and question
 * it belongs to, and the list of answers recorded for it.
 */
using System;
using System.Collections.Generic;

namespace cz.belletix.ISRCorporateBase
{
    public class Checklist
    {
        /// <summary>
        /// Each reference member starts non-null, so callers can fill the nested comment and
        /// question or add answers without null checks.
        /// </summary>
        public Checklist()
        {
            ChecklistComment = new ChecklistComment();
            ChecklistQuestion = new ChecklistQuestion();
            ChecklistAnswerList = new List<ChecklistAnswer>();
        }
        public long IdChecklist { get; set; }
        public string Note { get; set; }
        public string LastlyEditedBy { get; set; }
        public DateTime? LastlyEditedAt { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        public ChecklistComment ChecklistComment { get; set; }
        public ChecklistQuestion ChecklistQuestion { get; set; }
        public List<ChecklistAnswer> ChecklistAnswerList { get; set; }
    }
}
