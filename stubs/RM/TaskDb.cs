// Stand-in for the web application's task data layer (RM.TaskDb, RM.TaskStepAction,
// RM.LCActionResult): tasks (RM_TASK) generated through RM_Task_pkg (db/isr/87_rm_pkg.sql), which
// opens the first step of the task type's lifecycle for the author and moves the task on to its
// solver; the notification of a step's owner by mail (RB.Isor.Common.Services.Mail).
using System;
using System.Data;
using System.Diagnostics;
using System.Web;
using cz.belletix.isor.Frame;
using cz.belletix.isor.Utils;
using Oracle.DataAccess.Client;
using RB.Isor.Common.Services;

namespace RM
{
    /// <summary>The outcome of moving a task on to its next step (RM_Task_pkg's aResult).</summary>
    public enum LCActionResult
    {
        Unknown = 0,
        mStepSuccessful = 1,
        mStepNotFound = 2,
        NoneForMove = 3
    }

    public class TaskDb
    {
        /// <summary>Generates a SETCOLLATERAL_AUT task for the main borrower of the folder, owned
        /// by the folder's owner; review only when the sheets are equal.</summary>
        public void GenerateSetCollateralTask(OracleConnection aConnection, int aIdFolder, bool aEqual, long aIdUser, string aUser)
        {
            GenerateSetCollateralTask(aConnection, aIdFolder, aEqual, aIdUser, aUser, 0);
        }

        /// <summary>Generates a SETCOLLATERAL_AUT task for the main borrower of the folder, owned
        /// by aIdOwner (the folder's owner when not positive); review only when the sheets are
        /// equal. The new owner is notified.</summary>
        public void GenerateSetCollateralTask(OracleConnection aConnection, int aIdFolder, bool aEqual, long aIdUser, string aUser, long aIdOwner)
        {
            FolderDb lFolder = new FolderDb(aIdFolder);
            lFolder.GetFolder(aConnection);
            if (aIdOwner <= 0)
                aIdOwner = FolderOwner(aConnection, aIdFolder);
            Generate(aConnection, "SETCOLLATERAL_AUT", lFolder.IdMainBorrower, aIdFolder, aEqual ? "Y" : "N", aIdOwner, aIdUser, aUser, true);
        }

        /// <summary>Generates a DEALING task for the main borrower of the folder; its owner is the
        /// one member of the solving step's user group. The new owner is notified when asked.</summary>
        public void GenerateDealingTask(OracleConnection aConnection, int aIdFolder, int aIdUser, string aUser, bool aNotify)
        {
            FolderDb lFolder = new FolderDb(aIdFolder);
            lFolder.GetFolder(aConnection);
            Generate(aConnection, "DEALING", lFolder.IdMainBorrower, aIdFolder, "N", 0, aIdUser, aUser, aNotify);
        }

        private static long FolderOwner(OracleConnection aConnection, int aIdFolder)
        {
            object lId = RmSql.Scalar(aConnection, "SELECT MIN(FU.IDUSER) FROM RM_FOLDERUSER FU JOIN RM_FOLDERUSERTYPE FUT ON (FUT.IDFOLDERUSERTYPE = FU.IDFOLDERUSERTYPE) " +
                "WHERE FU.IDFOLDER = :ID AND FUT.CODE = 'OWNER' AND :NOW BETWEEN FU.VALIDFROM AND FU.VALIDTO", "ID", aIdFolder, "NOW", DateTime.Now);
            return lId == null ? 0 : Convert.ToInt64(lId);
        }

        private static LCActionResult Generate(OracleConnection aConnection, string aTaskTypeCode, long aIdPartner, long aIdFolder, string aReviewOnly,
            long aIdOwner, long aIdUser, string aUser, bool aNotify)
        {
            using (OracleCommand lCommand = new OracleCommand("RM_Task_pkg.GenerateTask", aConnection))
            {
                lCommand.CommandType = CommandType.StoredProcedure;
                lCommand.Parameters.Add("aTaskTypeCode", OracleDbType.Varchar2, aTaskTypeCode, ParameterDirection.Input);
                lCommand.Parameters.Add("aIdPartner", OracleDbType.Int64, aIdPartner > 0 ? (object)aIdPartner : null, ParameterDirection.Input);
                lCommand.Parameters.Add("aIdFolder", OracleDbType.Int64, aIdFolder, ParameterDirection.Input);
                lCommand.Parameters.Add("aIdDocumentItem", OracleDbType.Int64, null, ParameterDirection.Input);
                lCommand.Parameters.Add("aReviewOnly", OracleDbType.Varchar2, aReviewOnly, ParameterDirection.Input);
                lCommand.Parameters.Add("aIdOwner", OracleDbType.Int64, aIdOwner > 0 ? (object)aIdOwner : null, ParameterDirection.Input);
                lCommand.Parameters.Add("aIdUser", OracleDbType.Int64, aIdUser, ParameterDirection.Input);
                lCommand.Parameters.Add("aUser", OracleDbType.Varchar2, aUser, ParameterDirection.Input);
                lCommand.Parameters.Add("aNow", OracleDbType.Date, DateTime.Now, ParameterDirection.Input);
                OracleParameter lIdTask = lCommand.Parameters.Add("aIdTask", OracleDbType.Int64, ParameterDirection.Output);
                OracleParameter lIdStep = lCommand.Parameters.Add("aIdStep", OracleDbType.Int64, ParameterDirection.Output);
                OracleParameter lResult = lCommand.Parameters.Add("aResult", OracleDbType.Int64, ParameterDirection.Output);
                lCommand.ExecuteNonQuery();

                LCActionResult lMove = (LCActionResult)Convert.ToInt32(lResult.Value);
                if (aNotify && lMove == LCActionResult.mStepSuccessful)
                    TaskStepAction.SendMailNotifyInfo(Convert.ToInt32(lIdTask.Value), Convert.ToInt32(lIdStep.Value), "NEXT");
                return lMove;
            }
        }
    }

    public static class TaskStepAction
    {
        /// <summary>Tells the owner of the task's step by mail (RB.Isor.Common.Services.Mail)
        /// that the task came to him by the action, with a link to the task when the request is
        /// known; nothing is sent when the step is not the task's, and a failed delivery is
        /// written to the trace.</summary>
        public static void SendMailNotifyInfo(int aIdTask, int aIdStep, string aActionCode)
        {
            DataTable lTable = RmSql.Table(Db.GetConnection(), "SELECT T.NAME TASKNAME, TT.NAME TASKTYPE, ST.NAME STEPNAME, S.IDUSEROWNER " +
                "FROM RM_TASKSTEP S JOIN RM_TASK T ON (T.IDTASK = S.IDTASK) JOIN RM_TASKTYPE TT ON (TT.IDTASKTYPE = T.IDTASKTYPE) " +
                "JOIN RM_TTSTEPTEMPLATE ST ON (ST.IDTTSTEPTEMPLATE = S.IDTTSTEPTEMPLATE) WHERE S.IDTASKSTEP = :IDS AND S.IDTASK = :IDT",
                "IDS", aIdStep, "IDT", aIdTask);
            if (lTable.Rows.Count == 0 || lTable.Rows[0]["IDUSEROWNER"] == DBNull.Value)
                return;
            DataRow lRow = lTable.Rows[0];
            string lBody = string.Format("Úkol {0} ({1}) vám byl akcí {2} předán do kroku {3}.", lRow["TASKNAME"], lRow["TASKTYPE"], aActionCode, lRow["STEPNAME"]);
            if (HttpContext.Current != null)
                lBody += "\n\n" + Util.GetServerAppUrl() + "app/MainFrame.aspx?PgUrl=Rcb/TaskDetailView.ascx&IdTab=KU&IdTask=" + aIdTask;
            Exception lError;
            Mail.SendEmail(Db.GetConnectionDB(), "Úkol " + lRow["TASKTYPE"] + ": " + lRow["STEPNAME"], lBody, Convert.ToInt64(lRow["IDUSEROWNER"]), out lError);
            if (lError != null)
                Trace.TraceError("Task " + aIdTask + ", step " + aIdStep + ": the notification was not sent: " + lError.Message);
        }
    }
}
