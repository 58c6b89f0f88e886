/*
 * Records one partner's answer within a checklist.
 */
using System;

namespace cz.belletix.ISRCorporateBase
{
    public class ChecklistAnswer
    {
        public ChecklistAnswer() { Checklist = new Checklist(); }
        public long IdChecklistAnswer { get; set; }
        public long IdPartner { get; set; }
        public bool? Answer { get; set; }
        /// <summary>
        /// Maps the nullable answer to 1 for true, 0 for false and DBNull.Value when unset, ready
        /// to pass on as a database value.
        /// </summary>
        public object AnswerNum { get { return (Answer != null)? (Answer.Value ? 1 : 0) : (object)DBNull.Value; } }
        public string AnswerText { get; set; }
        public string AnswerTextR { get; set; }

        public Checklist Checklist { get; set; }

    }
}
