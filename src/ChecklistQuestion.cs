/*
 * Describes one checklist question: its section and group placement, code and text, expected
 * answer, input kind and help text.
 */
using System;

namespace cz.belletix.ISRCorporateBase
{
    [Serializable]
    public class ChecklistQuestion
    {
        public long IdChecklistQuestion { get; set; }
        public long IdChecklistSection { get; set; }
        public string Section { get; set; }
        public string SectionGroup { get; set; }
        public string Group { get; set; }
        public string QuestionCode { get; set; }
        public string Question { get; set; }
        /// <summary>
        /// Nullable, so a question may have no expected answer at all.
        /// </summary>
        public bool? CorrectAnswer { get; set; }
        public bool? IsNumberInput { get; set; }
        public string Help { get; set; }
        public string AutAnswerFrom { get; set; }
    }
}
