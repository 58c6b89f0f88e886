// Stand-in for the workflow engine (cz.belletix.workflow.workflowbase): wfObject, the base of the
// engine's objects (processes, steps, step rules) kept in the WF database. An object has an id
// from ID_GEN, a code such as 'S/2024/ 3/    17' and states over time in OBJECT_STATE.
using System;
using System.Data;
using cz.belletix.db;

namespace cz.belletix.workflow.workflowbase
{
    public abstract class wfObject
    {
        /// <summary>The end of open validity.</summary>
        internal static readonly DateTime sMaxDate = new DateTime(2999, 12, 31);

        protected readonly DBLib mDb;
        protected long mId = long.MinValue;
        private string mSavedStateCode;

        protected wfObject(DBLib aWfDb)
        {
            mDb = aWfDb;
        }

        internal long Id { get { return mId; } }

        public string Code { get; set; }

        /// <summary>The object's state; a new code takes effect on Save.</summary>
        public string StateCode { get; set; }

        /// <summary>Why the last Save failed.</summary>
        public Exception LastError { get; protected set; }

        /// <summary>The table of the object's rows (for its new id).</summary>
        protected abstract string Table { get; }

        protected abstract void Insert(long aIdUser);

        protected abstract void Update(long aIdUser);

        /// <summary>
        /// Writes a new object or the changes of a loaded one, and its state when StateCode was
        /// changed. Returns the object's id, or -1 with LastError set.
        /// </summary>
        public long Save(long aIdUser)
        {
            bool lOwn = mDb.BeginTransaction();
            long lId = mId;
            try
            {
                if (mId <= 0)
                {
                    mId = NewId(mDb, Table);
                    Insert(aIdUser);
                }
                else
                {
                    Update(aIdUser);
                }
                if (StateCode != null && StateCode != mSavedStateCode)
                    SetObjectState(StateCode, aIdUser);
                if (lOwn)
                    mDb.CommitTransaction();
                LastError = null;
                return mId;
            }
            catch (Exception lEx)
            {
                if (lOwn)
                    mDb.RollbackTransaction();
                mId = lId;
                LastError = lEx;
                return -1;
            }
        }

        /// <summary>
        /// Ends the object's valid state one second back and starts the new one now; nothing
        /// changes when the object is in that state already.
        /// </summary>
        public void SetObjectState(string aStateCode, long aIdUser)
        {
            SetState(mDb, mId, aStateCode, aIdUser);
            StateCode = mSavedStateCode = aStateCode;
        }

        /// <summary>Marks the state read from the database as the saved one.</summary>
        protected void LoadedState(string aStateCode)
        {
            StateCode = mSavedStateCode = aStateCode;
        }

        /// <summary>
        /// The next number of the counter kept for the code prefix, starting at 1.
        /// </summary>
        public static long GetSequenceNextVal(DBLib aWfDb, string aCode)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddString("CODE", aCode);
            aWfDb.ExecuteNonQuery("INSERT INTO OBJECTSEQUENCE (CODE, LASTVALUE) VALUES (@CODE, 1) ON DUPLICATE KEY UPDATE LASTVALUE = LASTVALUE + 1", lPars);
            return aWfDb.GetLongResult("SELECT LASTVALUE FROM OBJECTSEQUENCE WHERE CODE = @CODE", lPars);
        }

        internal static void SetState(DBLib aWfDb, long aId, string aStateCode, long aIdUser)
        {
            DateTime lNow = Now();
            if (aStateCode == GetStateCode(aWfDb, aId, lNow))
                return;
            long lIdState = ListId(aWfDb, aStateCode);

            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("ID", aId);
            lPars.AddDateTime("NOW", lNow);
            lPars.AddDateTime("BEFORE", lNow.AddSeconds(-1));
            aWfDb.ExecuteNonQuery("UPDATE OBJECT_STATE SET VALIDTO = @BEFORE WHERE ID0 = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO", lPars);

            lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("IDOS", NewId(aWfDb, "OBJECT_STATE"));
            lPars.AddLong("ID", aId);
            lPars.AddLong("IDST", lIdState);
            lPars.AddDateTime("NOW", lNow);
            lPars.AddDateTime("MAXDATE", sMaxDate);
            lPars.AddLong("IDUSER", aIdUser);
            aWfDb.ExecuteNonQuery("INSERT INTO OBJECT_STATE (IDOBJECTSTATE, ID0, IDSTATETYPE, VALIDFROM, VALIDTO, IDUSER) VALUES (@IDOS, @ID, @IDST, @NOW, @MAXDATE, @IDUSER)", lPars);
        }

        internal static string GetStateCode(DBLib aWfDb, long aId, DateTime aAt)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddLong("ID", aId);
            lPars.AddDateTime("AT", aAt);
            return aWfDb.GetResult("SELECT GetObjectStateCode(@ID, @AT) FROM DUAL", lPars);
        }

        /// <summary>A new id for a row of the table.</summary>
        internal static long NewId(DBLib aWfDb, string aTable)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddString("T", aTable);
            return aWfDb.GetLongResult("SELECT ID_GEN(@T) FROM DUAL", lPars);
        }

        /// <summary>The id of the state or action type with the code.</summary>
        internal static long ListId(DBLib aWfDb, string aCode)
        {
            ParameterCollection lPars = new ParameterCollection(aWfDb);
            lPars.AddString("CODE", aCode);
            long lId = aWfDb.GetLongResult("SELECT IDLIST FROM LIST WHERE CODE = @CODE", lPars);
            if (lId == long.MinValue)
                throw new ArgumentException("Unknown workflow state or action: " + aCode, "aCode");
            return lId;
        }

        /// <summary>A new code of the kind: kind/year/month (padded with a space)/number (padded
        /// to six with spaces), e.g. 'S/2024/ 3/    17'.</summary>
        internal static string NewCode(DBLib aWfDb, string aKind)
        {
            string lPrefix = aKind + "/" + DateTime.Now.Year.ToString() + "/" + DateTime.Now.Month.ToString().PadLeft(2, ' ') + "/";
            return lPrefix + GetSequenceNextVal(aWfDb, lPrefix).ToString().PadLeft(6, ' ');
        }

        /// <summary>Now to the second, as the database keeps dates.</summary>
        internal static DateTime Now()
        {
            DateTime lNow = DateTime.Now;
            return new DateTime(lNow.Year, lNow.Month, lNow.Day, lNow.Hour, lNow.Minute, lNow.Second);
        }

        internal static long[] Ids(DataTable aTable)
        {
            long[] lIds = new long[aTable.Rows.Count];
            for (int i = 0; i < lIds.Length; i++)
                lIds[i] = Convert.ToInt64(aTable.Rows[i][0]);
            return lIds;
        }
    }
}
