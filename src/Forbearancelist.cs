/*
 * Plain serializable data classes with no logic: a Forbearancelist holds questions, each question
 * holds its answers, and answers point to a partner record through IdForbearancelistPartner. The
 * two list properties are created empty in constructors, so new objects can take items without a
 * null check.
 */
using System;
using System.Collections.Generic;

namespace cz.belletix.ISRCorporateBase
{
    /// <summary>
    /// Every class here is marked serializable, so any type later added as a member must be
    /// serializable too, or serializing the graph fails.
    /// </summary>
    [Serializable()]
    public class Forbearancelist
    {
        public long IdForbearancelist { get; set; }
        public List<ForbearancelistQuestion> ForbearancelistQuestion { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime UpdatedDate { get; set; }       



        public Forbearancelist()
        {
            // The setter stays public, so code can still replace this list with null after
            // construction.
            ForbearancelistQuestion = new List<ForbearancelistQuestion>();
                
        }
    }
    [Serializable()]
    public class ForbearancelistQuestion
    {
        public long IdForbearanceQuestion { get; set; }
        public long IdForbearancelistQuestion { get; set; }
        public string QuestionCode { get; set; }
        public string Question { get; set; }
        public string Help { get; set; }
        /// <summary>
        /// Nullable, so an unset value stays apart from an explicit false.
        /// </summary>
        public bool? IsTextInput { get; set; }
        public string ListgroupCode { get; set; }
        public string DefaultVal { get; set; }
        public string AutAnswerFrom { get; set; }
        public string ConditionQuestionCode { get; set; }
        public string CanChange { get; set; }
        public long SeqNumber { get; set; }
        public List<ForbearancelistAnswer> ForbearancelistAnswerList { get; set; }
        
        public ForbearancelistQuestion()
        {
            ForbearancelistAnswerList = new List<ForbearancelistAnswer>();
        }

       
        

    }
    [Serializable()]
    public class ForbearancelistAnswer
    {
        public long IdForbearancelistAnswer { get; set; }
        public long IdForbearancelistQuestion { get; set; }
        public long IdForbearancelistPartner { get; set; }
        public long IdForbearanceQuestion { get; set; }
        /// <summary>
        /// Nullable, unlike the id fields, so an empty answer stays apart from zero.
        /// </summary>
        public long? Answer { get; set; }
        public string AnswerText { get; set; }
        public bool Error { get; set; }
    }
    /// <summary>
    /// No constructor, so every string property here starts as null.
    /// </summary>
    [Serializable()]
    public class ForbearancelistPartner
    {
        public long IdForbearancelistPartner { get; set; }
        public long IdPartner { get; set; }
        public string Inserted { get; set; }
        public string PartnerName { get; set; }
        public string Coconut { get; set; }
    }
}
