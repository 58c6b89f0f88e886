// Stand-in for the web application's database wrapper cz.belletix.db.DBLib: one open connection
// with at most one transaction, SQL with '@NAME' placeholders bound from a ParameterCollection,
// and typed results. It runs on the Oracle.DataAccess.Client stand-in.
using System;
using System.Data;
using System.Text.RegularExpressions;
using Oracle.DataAccess.Client;

namespace cz.belletix.db
{
    public class DBLib : IDisposable
    {
        private readonly OracleConnection mConnection;
        private OracleTransaction mTransaction;

        public DBLib(string aConnectionString)
        {
            mConnection = new OracleConnection(aConnectionString);
            mConnection.Open();
        }

        public bool IsTransactionOpen { get { return mTransaction != null; } }

        /// <summary>Opens a transaction unless one is open; true only when this call opened it, so
        /// the caller that got true is the one to commit or roll back.</summary>
        public bool BeginTransaction()
        {
            if (mTransaction != null)
                return false;
            mTransaction = mConnection.BeginTransaction();
            return true;
        }

        public void CommitTransaction()
        {
            if (mTransaction == null) return;
            mTransaction.Commit();
            mTransaction = null;
        }

        public void RollbackTransaction()
        {
            if (mTransaction == null) return;
            mTransaction.Rollback();
            mTransaction = null;
        }

        /// <summary>Runs the work in a transaction that this call opens, commits, and rolls back when
        /// the work throws; when one is open already, the work joins it.</summary>
        internal void InTransaction(Action aWork)
        {
            bool lOwn = BeginTransaction();
            try
            {
                aWork();
                if (lOwn)
                    CommitTransaction();
            }
            catch
            {
                if (lOwn)
                    RollbackTransaction();
                throw;
            }
        }

        private OracleCommand CreateCommand(string aSql, ParameterCollection aParameters, CommandType aType)
        {
            OracleCommand lCommand = mConnection.CreateCommand();
            lCommand.CommandType = aType;
            lCommand.BindByName = true;
            // DBLib's '@NAME' placeholders are Oracle's ':NAME' binds.
            lCommand.CommandText = aType == CommandType.Text
                ? OracleSql.OutsideLiterals(aSql, s => Regex.Replace(s, @"@(\w+)", ":$1"))
                : aSql;
            if (aParameters != null)
                foreach (DbParameter lPar in aParameters)
                    lCommand.Parameters.Add(lPar.Oracle);
            return lCommand;
        }

        /// <summary>The first column of the first row: DBNull.Value for NULL, null for no row.</summary>
        private object GetScalar(string aSql, ParameterCollection aParameters)
        {
            DataTable lTable = GetDataTable(aSql, aParameters);
            if (lTable.Rows.Count == 0 || lTable.Columns.Count == 0)
                return null;
            return lTable.Rows[0][0];
        }

        public void FillDataTable(DataTable aTable, string aSql, ParameterCollection aParameters = null)
        {
            using (OracleCommand lCommand = CreateCommand(aSql, aParameters, CommandType.Text))
            using (OracleDataReader lReader = lCommand.ExecuteReader())
                OracleDataReader.Fill(aTable, lReader);
        }

        public DataTable GetDataTable(string aSql, ParameterCollection aParameters)
        {
            DataTable lTable = new DataTable();
            FillDataTable(lTable, aSql, aParameters);
            return lTable;
        }

        /// <summary>The first column of the first row; long.MinValue for no row or NULL.</summary>
        public long GetLongResult(string aSql, ParameterCollection aParameters = null)
        {
            object lValue = GetScalar(aSql, aParameters);
            return lValue == null || lValue == DBNull.Value ? long.MinValue : Convert.ToInt64(lValue);
        }

        /// <summary>The first column of the first row as text; empty for no row or NULL.</summary>
        public string GetResult(string aSql, ParameterCollection aParameters = null)
        {
            return Convert.ToString(GetScalar(aSql, aParameters));
        }

        /// <summary>The first column of the first row; -1 for no row or NULL.</summary>
        public decimal GetDecimalResult(string aSql, ParameterCollection aParameters)
        {
            object lValue = GetScalar(aSql, aParameters);
            return lValue == null || lValue == DBNull.Value ? -1 : Convert.ToDecimal(lValue);
        }

        /// <summary>The first column of the first row; DBNull.Value for NULL, null for no row.</summary>
        public object GetObject(string aSql, ParameterCollection aParameters)
        {
            return GetScalar(aSql, aParameters);
        }

        public int ExecuteNonQuery(string aSql, ParameterCollection aParameters)
        {
            using (OracleCommand lCommand = CreateCommand(aSql, aParameters, CommandType.Text))
                return lCommand.ExecuteNonQuery();
        }

        /// <summary>Runs a stored procedure ("PKG.PROC") with the parameters in the order they
        /// were added; output parameters carry their values back.</summary>
        public void ExecuteProcedure(string aProcedureName, ParameterCollection aParameters)
        {
            using (OracleCommand lCommand = CreateCommand(aProcedureName, aParameters, CommandType.StoredProcedure))
                lCommand.ExecuteNonQuery();
        }

        public void Dispose()
        {
            RollbackTransaction();
            mConnection.Dispose();
        }
    }
}
