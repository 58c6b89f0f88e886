// Stand-in for the workflow engine (cz.belletix.workflow.workflowbase): the small types its calls
// hand over: the result of acting on a step, the keys of an action's attributes, a step rule's
// description and an action offered on a step.

namespace cz.belletix.workflow.workflowbase
{
    /// <summary>
    /// What came of opening or acting on a step; Success is the only good outcome.
    /// </summary>
    public enum StepActionResult
    {
        Success = 0,
        /// <summary>The step to open is not waiting to be opened (state INSERT).</summary>
        OpenStepFailed,
        /// <summary>The process has no step of the template in process.</summary>
        StepNotActive,
        /// <summary>NEXT on a step that no step follows.</summary>
        NoNextStep,
        /// <summary>BACK to a template that no earlier step of the process has.</summary>
        NoStepToReturnTo,
        /// <summary>An action other than NEXT, BACK and CLOSE.</summary>
        UnknownAction
    }

    /// <summary>
    /// Keys of the attributes handed to wfUtils.ActStep: the owners of the step that opens
    /// (long[]), the template code of the step BACK returns to (string) and the rules of the steps
    /// made anew (RuleDescription[]).
    /// </summary>
    public enum wfActionAttributeType
    {
        IdStepOwners,
        CodeStepTemplateReturnTo,
        RuleDescriptions
    }

    /// <summary>
    /// A step rule: the rule template it is made from and its text (XML).
    /// </summary>
    public class RuleDescription
    {
        public long IdStepRuleTemplate { get; set; }
        public string ruleDesc;
    }

    /// <summary>
    /// An action offered on a step: its code, its name in the language asked for and the user
    /// groups that may do it.
    /// </summary>
    public class wfActionInfo
    {
        public string ActionCode { get; set; }
        public string ActionName { get; set; }
        public long[] IdUserGroupsAllowed { get; set; }
    }
}
