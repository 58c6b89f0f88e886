// Stand-in for the workflow engine (cz.belletix.workflow.workflowbase): a step of a process,
// read from the STEP table of the workflow database.
using System;
using System.Data;
using cz.belletix.db;

namespace cz.belletix.workflow.workflowbase
{
    public class wfStep
    {
        public wfStep(DBLib aWfDb, long aIdStep)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("ID", aIdStep);
            DataTable lTable = aWfDb.GetDataTable("SELECT IDSTEP, IDSTEPTEMPLATE FROM STEP WHERE IDSTEP = @ID", lPars);
            if (lTable.Rows.Count != 1)
                throw new Exception("Step " + aIdStep + " not found.");
            IdStepTemplate = Convert.ToInt64(lTable.Rows[0]["IDSTEPTEMPLATE"]);
        }

        public long IdStepTemplate { get; private set; }
    }
}
