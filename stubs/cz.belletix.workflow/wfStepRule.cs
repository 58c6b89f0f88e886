// Stand-in for the workflow engine (cz.belletix.workflow.workflowbase): wfStepRule, a rule of a
// step (STEPRULE of the WF database): the rule template it comes from, the step it belongs to
// (ID0), its text and its validity.
using System;
using cz.belletix.db;

namespace cz.belletix.workflow.workflowbase
{
    public class wfStepRule : wfObject
    {
        public wfStepRule(DBLib aWfDb) : base(aWfDb)
        {
            ValidFrom = Now();
            ValidTo = sMaxDate;
        }

        public long IdStepRuleTemplate { get; set; }

        /// <summary>The step the rule belongs to.</summary>
        public long Id0 { get; set; }

        public string RuleDesc { get; set; }

        /// <summary>The text differs from its template's.</summary>
        public bool ManuallyEdited { get; set; }

        public DateTime ValidFrom { get; set; }

        public DateTime ValidTo { get; set; }

        protected override string Table { get { return "STEPRULE"; } }

        protected override void Insert(long aIdUser)
        {
            ParameterCollection lPars = Values();
            lPars.AddLong("IDUSER", aIdUser);
            mDb.ExecuteNonQuery("INSERT INTO STEPRULE (IDSTEPRULE, IDSTEPRULETEMPLATE, ID0, CODE, RULEDESC, MANUALLYEDITED, VALIDFROM, VALIDTO, IDUSERCREATEDBY) "
                + "VALUES (@ID, @IDRT, @ID0, @CODE, @RULEDESC, @EDITED, @VALIDFROM, @VALIDTO, @IDUSER)", lPars);
        }

        protected override void Update(long aIdUser)
        {
            mDb.ExecuteNonQuery("UPDATE STEPRULE SET IDSTEPRULETEMPLATE = @IDRT, ID0 = @ID0, CODE = @CODE, RULEDESC = @RULEDESC, MANUALLYEDITED = @EDITED, "
                + "VALIDFROM = @VALIDFROM, VALIDTO = @VALIDTO WHERE IDSTEPRULE = @ID", Values());
        }

        private ParameterCollection Values()
        {
            ParameterCollection lPars = new ParameterCollection(mDb);
            lPars.AddLong("ID", mId);
            lPars.AddLong("IDRT", IdStepRuleTemplate > 0 ? (object)IdStepRuleTemplate : null);
            lPars.AddLong("ID0", Id0);
            lPars.AddString("CODE", Code);
            lPars.AddString("RULEDESC", RuleDesc);
            lPars.AddString("EDITED", ManuallyEdited ? "Y" : "N");
            lPars.AddDateTime("VALIDFROM", ValidFrom);
            lPars.AddDateTime("VALIDTO", ValidTo);
            return lPars;
        }
    }
}
