// Stand-in for the web application's step data layer (RM.StepDb, RM.ActionResult): the legacy
// step process of a folder in RM_STEP. The step types of a folder type (RM_STEPTYPE.IDFOLDERTYPE)
// follow each other in ORDERNUM order; one step is open (INPROCESS) at a time and has an owner
// (also kept in time in RM_STEPOWNER). An opened step takes the folder's documents as its outputs
// (RM_STEPOUTPUT), each with the state that its step type gives its document type on approval
// (RM_STEPTYPEOUTPUT).
using System;
using System.Data;
using Oracle.DataAccess.Client;

namespace RM
{
    /// <summary>The outcome of a step move.</summary>
    public enum ActionResult
    {
        OK,
        StepNotFound,
        StepClosed,
        NoNextStep,
        NoPreviousStep
    }

    public class StepDb
    {
        private readonly int mIdStep;
        private int mIdFolder;
        private int mIdFolderType;
        private int mOrderNum;
        private bool mIsClosed;

        public StepDb(int aIdStep)
        {
            mIdStep = aIdStep;
        }

        public string StepTypeCode { get; private set; }

        public long IdStepOwner { get; set; }

        /// <summary>"Y" while the step is open and its type may end the process, else "N".</summary>
        public string CanBeClosed { get; private set; }

        /// <summary>Loads the step; throws when there is no such step.</summary>
        public void GetStep(OracleConnection aConnection)
        {
            DataTable lTable = RmSql.Table(aConnection, "SELECT S.IDFOLDER, S.IDSTEPOWNER, S.CLOSED, ST.CODE STEPTYPECODE, ST.IDFOLDERTYPE, ST.ORDERNUM, ST.CANBECLOSED " +
                "FROM RM_STEP S JOIN RM_STEPTYPE ST ON (ST.IDSTEPTYPE = S.IDSTEPTYPE) WHERE S.IDSTEP = :ID", "ID", mIdStep);
            if (lTable.Rows.Count == 0)
                throw new Exception("Step " + mIdStep + " not found.");
            DataRow lRow = lTable.Rows[0];
            mIdFolder = lRow["IDFOLDER"] == DBNull.Value ? 0 : Convert.ToInt32(lRow["IDFOLDER"]);
            mIdFolderType = lRow["IDFOLDERTYPE"] == DBNull.Value ? 0 : Convert.ToInt32(lRow["IDFOLDERTYPE"]);
            mOrderNum = lRow["ORDERNUM"] == DBNull.Value ? 0 : Convert.ToInt32(lRow["ORDERNUM"]);
            mIsClosed = lRow["CLOSED"] != DBNull.Value;
            StepTypeCode = lRow["STEPTYPECODE"].ToString();
            IdStepOwner = lRow["IDSTEPOWNER"] == DBNull.Value ? 0 : Convert.ToInt64(lRow["IDSTEPOWNER"]);
            CanBeClosed = !mIsClosed && lRow["CANBECLOSED"].ToString() == "Y" ? "Y" : "N";
        }

        /// <summary>Writes the step owner, recorded as edited by the user.</summary>
        public void SaveAsUser(OracleConnection aConnection, int aIdUser)
        {
            DateTime lNow = DateTime.Now;
            string lUser = RmSql.UserName(aConnection, aIdUser);
            RmSql.InTransaction(aConnection, () =>
            {
                RmSql.Execute(aConnection, "UPDATE RM_STEP SET IDSTEPOWNER = :IDOWNER, IDUSERLASTLYEDITEDBY = :IDUSER, LASTLYEDITEDBY = :U, LASTLYEDITEDAT = :NOW WHERE IDSTEP = :ID",
                    "IDOWNER", IdStepOwner > 0 ? (object)IdStepOwner : null, "IDUSER", aIdUser, "U", lUser, "NOW", lNow, "ID", mIdStep);
                SetOwner(aConnection, mIdStep, IdStepOwner, lUser, lNow);
            });
        }

        /// <summary>Closes this open step, acting as the user, and opens the step of the next
        /// type in the folder type's order, owned by aIdOwner.</summary>
        public ActionResult MoveOnNextStepAsUser(OracleConnection aConnection, int aIdUser, int aIdOwner)
        {
            if (!Load(aConnection))
                return ActionResult.StepNotFound;
            if (mIsClosed)
                return ActionResult.StepClosed;
            object lIdNextType = RmSql.Scalar(aConnection, "SELECT MIN(IDSTEPTYPE) FROM RM_STEPTYPE WHERE IDFOLDERTYPE = :IDFT AND ORDERNUM = " +
                "(SELECT MIN(ORDERNUM) FROM RM_STEPTYPE WHERE IDFOLDERTYPE = :IDFT AND ORDERNUM > :ORD)", "IDFT", mIdFolderType, "ORD", mOrderNum);
            if (lIdNextType == null)
                return ActionResult.NoNextStep;
            return Move(aConnection, Convert.ToInt64(lIdNextType), aIdOwner, aIdUser, "NEXT");
        }

        /// <summary>The folder's closed steps of the types before this step's type, the latest
        /// first (column IdStep).</summary>
        public DataSet GetPreviousSteps(OracleConnection aConnection)
        {
            Load(aConnection);
            DataSet lSet = new DataSet();
            lSet.Tables.Add(RmSql.Table(aConnection, "SELECT S.IDSTEP, ST.CODE STEPTYPECODE, S.NAME, S.IDSTEPOWNER, S.CLOSED " +
                "FROM RM_STEP S JOIN RM_STEPTYPE ST ON (ST.IDSTEPTYPE = S.IDSTEPTYPE) " +
                "WHERE S.IDFOLDER = :IDF AND S.CLOSED IS NOT NULL AND ST.ORDERNUM < :ORD ORDER BY S.CLOSED DESC, S.IDSTEP DESC",
                "IDF", mIdFolder, "ORD", mOrderNum));
            return lSet;
        }

        /// <summary>Closes this open step and opens again a step of the type of the folder's
        /// earlier step aIdStep, owned by that step's owner.</summary>
        public ActionResult MoveBackOnStep(OracleConnection aConnection, int aIdStep)
        {
            if (!Load(aConnection))
                return ActionResult.StepNotFound;
            if (mIsClosed)
                return ActionResult.StepClosed;
            DataTable lPrevious = RmSql.Table(aConnection, "SELECT S.IDSTEPTYPE, S.IDSTEPOWNER FROM RM_STEP S JOIN RM_STEPTYPE ST ON (ST.IDSTEPTYPE = S.IDSTEPTYPE) " +
                "WHERE S.IDSTEP = :ID AND S.IDFOLDER = :IDF AND ST.ORDERNUM < :ORD", "ID", aIdStep, "IDF", mIdFolder, "ORD", mOrderNum);
            if (lPrevious.Rows.Count == 0)
                return ActionResult.NoPreviousStep;
            long lIdOwner = lPrevious.Rows[0]["IDSTEPOWNER"] == DBNull.Value ? IdStepOwner : Convert.ToInt64(lPrevious.Rows[0]["IDSTEPOWNER"]);
            long lIdUser = IdStepOwner > 0 ? IdStepOwner : lIdOwner;
            return Move(aConnection, Convert.ToInt64(lPrevious.Rows[0]["IDSTEPTYPE"]), lIdOwner, lIdUser, "BACK");
        }

        /// <summary>Closes the step.</summary>
        public void CloseStep(OracleConnection aConnection)
        {
            Close(aConnection, IdStepOwner, "CLOSE", DateTime.Now);
            mIsClosed = true;
            CanBeClosed = "N";
        }

        private bool Load(OracleConnection aConnection)
        {
            try
            {
                GetStep(aConnection);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private ActionResult Move(OracleConnection aConnection, long aIdStepType, long aIdOwner, long aIdUser, string aAction)
        {
            DateTime lNow = DateTime.Now;
            RmSql.InTransaction(aConnection, () =>
            {
                Close(aConnection, aIdUser, aAction, lNow);
                Open(aConnection, mIdFolder, aIdStepType, aIdOwner, aIdUser, RmSql.UserName(aConnection, aIdUser), lNow);
            });
            mIsClosed = true;
            CanBeClosed = "N";
            return ActionResult.OK;
        }

        private void Close(OracleConnection aConnection, long aIdUser, string aAction, DateTime aNow)
        {
            string lUser = RmSql.UserName(aConnection, aIdUser);
            RmSql.Execute(aConnection, "UPDATE RM_STEP SET CLOSED = :NOW, APPROVESTATUS = :ACTION, " +
                "IDSTEPSTATETYPE = (SELECT IDSTEPSTATETYPE FROM RM_STEPSTATETYPE WHERE CODE = 'CLOSED'), " +
                "IDUSERLASTLYEDITEDBY = :IDUSER, LASTLYEDITEDBY = :U, LASTLYEDITEDAT = :NOW WHERE IDSTEP = :ID AND CLOSED IS NULL",
                "NOW", aNow, "ACTION", aAction, "IDUSER", aIdUser > 0 ? (object)aIdUser : null, "U", lUser, "ID", mIdStep);
            SetOwner(aConnection, mIdStep, 0, lUser, aNow);
        }

        /// <summary>Ends the step's owner row valid now and, for an owner, starts his.</summary>
        private static void SetOwner(OracleConnection aConnection, long aIdStep, long aIdOwner, string aUser, DateTime aNow)
        {
            RmSql.Execute(aConnection, "UPDATE RM_STEPOWNER SET VALIDTO = :BEFORESEC WHERE IDSTEP = :ID AND :NOW BETWEEN VALIDFROM AND VALIDTO",
                "BEFORESEC", aNow.AddSeconds(-1), "ID", aIdStep, "NOW", aNow);
            if (aIdOwner > 0)
                RmSql.Execute(aConnection, "INSERT INTO RM_STEPOWNER (IDSTEPOWNER, IDSTEP, IDUSER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
                    "VALUES (RM_STEPOWNER_SEQ.NEXTVAL, :ID, :IDOWNER, :NOW, :MAXDATE, :U, :NOW)",
                    "ID", aIdStep, "IDOWNER", aIdOwner, "NOW", aNow, "MAXDATE", RmSql.MaxDate, "U", aUser);
        }

        private static long Open(OracleConnection aConnection, int aIdFolder, long aIdStepType, long aIdOwner, long aIdUser, string aUser, DateTime aNow)
        {
            long lIdStep = RmSql.NextVal(aConnection, "RM_STEP_SEQ");
            RmSql.Execute(aConnection, "INSERT INTO RM_STEP (IDSTEP, IDSTEPTYPE, IDSTEPSTATETYPE, IDFOLDER, IDSTEPOWNER, CODE, NAME, IDUSERLASTLYEDITEDBY, CREATEDBY, CREATEDAT) " +
                "SELECT :ID, ST.IDSTEPTYPE, (SELECT IDSTEPSTATETYPE FROM RM_STEPSTATETYPE WHERE CODE = 'INPROCESS'), :IDF, :IDOWNER, ST.CODE, ST.NAME, :IDUSER, :U, :NOW " +
                "FROM RM_STEPTYPE ST WHERE ST.IDSTEPTYPE = :IDTYPE",
                "ID", lIdStep, "IDF", aIdFolder, "IDOWNER", aIdOwner > 0 ? (object)aIdOwner : null, "IDUSER", aIdUser, "U", aUser, "NOW", aNow, "IDTYPE", aIdStepType);
            SetOwner(aConnection, lIdStep, aIdOwner, aUser, aNow);
            RmSql.Execute(aConnection, "INSERT INTO RM_STEPOUTPUT (IDSTEPOUTPUT, IDSTEP, IDDOCUMENT, IDDOCUMENTSTATETYPE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
                "SELECT RM_STEPOUTPUT_SEQ.NEXTVAL, :ID, D.IDDOCUMENT, STO.IDDOCUMENTSTATETYPE, :NOW, :MAXDATE, :U, :NOW " +
                "FROM RM_DOCINFOLDER DIF JOIN RM_DOCUMENT D ON (D.IDDOCUMENT = DIF.IDDOCUMENT) " +
                "LEFT JOIN RM_STEPTYPEOUTPUT STO ON (STO.IDSTEPTYPE = :IDTYPE AND STO.IDDOCUMENTTYPE = D.IDDOCUMENTTYPE) " +
                "WHERE DIF.IDFOLDER = :IDF AND :NOW BETWEEN DIF.VALIDFROM AND DIF.VALIDTO",
                "ID", lIdStep, "NOW", aNow, "MAXDATE", RmSql.MaxDate, "U", aUser, "IDTYPE", aIdStepType, "IDF", aIdFolder);
            return lIdStep;
        }

        /// <summary>Opens the first step of the folder type's process for a new folder; nothing
        /// when the type has no steps.</summary>
        internal static void OpenFirstStep(OracleConnection aConnection, int aIdFolder, int aIdFolderType, long aIdOwner, long aIdUser, string aUser, DateTime aNow)
        {
            object lIdType = RmSql.Scalar(aConnection, "SELECT MIN(IDSTEPTYPE) FROM RM_STEPTYPE WHERE IDFOLDERTYPE = :IDFT AND ORDERNUM = " +
                "(SELECT MIN(ORDERNUM) FROM RM_STEPTYPE WHERE IDFOLDERTYPE = :IDFT)", "IDFT", aIdFolderType);
            if (lIdType != null)
                Open(aConnection, aIdFolder, Convert.ToInt64(lIdType), aIdOwner, aIdUser, aUser, aNow);
        }
    }
}
