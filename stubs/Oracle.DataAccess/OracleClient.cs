// Stand-in for Oracle's ODP.NET provider (Oracle.DataAccess.Client): the connection, command,
// parameter and reader types that the project calls, running over MySqlConnector against the
// MariaDB stand-in database (Oracle mode). OracleSql does what Oracle's provider and server do
// where MariaDB differs: ':NAME' binds, Oracle column names, RETURNING ... INTO, CONNECT BY and
// stored procedures with output and ref-cursor parameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace Oracle.DataAccess.Client
{
    /// <summary>
    /// Only some of ODP.NET's OracleDbType members are declared here; the library's enum has many
    /// more, such as Raw, Long and Byte.
    /// </summary>
    public enum OracleDbType { Int16, Int32, Int64, Decimal, Double, Varchar2, NVarchar2, Char, Date, TimeStamp, Clob, NClob, Blob, RefCursor }

    public class OracleConnection : IDisposable
    {
        internal readonly MySqlConnection mConnection;

        public OracleConnection(string aConnectionString)
        {
            // Output parameters of stored procedures come back through session variables.
            MySqlConnectionStringBuilder lBuilder = new MySqlConnectionStringBuilder(aConnectionString);
            lBuilder.AllowUserVariables = true;
            mConnection = new MySqlConnection(lBuilder.ConnectionString);
        }

        public string ConnectionString { get { return mConnection.ConnectionString; } }

        public ConnectionState State { get { return mConnection.State; } }

        internal OracleTransaction Transaction { get; set; }

        /// <summary>Opens the session at Oracle's isolation level, read committed (its
        /// transactions too): a statement locks the rows it changes and no gaps between them, and
        /// passes over rows that another session has changed and not committed yet.</summary>
        public void Open()
        {
            mConnection.Open();
            using (MySqlCommand lCommand = new MySqlCommand("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED", mConnection))
                lCommand.ExecuteNonQuery();
        }

        public void Close()
        {
            mConnection.Close();
        }

        public OracleCommand CreateCommand()
        {
            return new OracleCommand(string.Empty, this);
        }

        public OracleTransaction BeginTransaction()
        {
            Transaction = new OracleTransaction(this, mConnection.BeginTransaction(IsolationLevel.ReadCommitted));
            return Transaction;
        }

        public void Dispose()
        {
            mConnection.Dispose();
        }
    }

    public class OracleTransaction : IDisposable
    {
        private readonly OracleConnection mConnection;
        internal readonly MySqlTransaction mTransaction;

        internal OracleTransaction(OracleConnection aConnection, MySqlTransaction aTransaction)
        {
            mConnection = aConnection;
            mTransaction = aTransaction;
        }

        public void Commit()
        {
            mTransaction.Commit();
            mConnection.Transaction = null;
        }

        public void Rollback()
        {
            mTransaction.Rollback();
            mConnection.Transaction = null;
        }

        public void Dispose()
        {
            mTransaction.Dispose();
        }
    }

    public class OracleParameter
    {
        private string mName;

        public OracleParameter() { Direction = ParameterDirection.Input; }

        public OracleParameter(string aName, OracleDbType aType, object aValue, ParameterDirection aDirection)
        {
            ParameterName = aName;
            OracleDbType = aType;
            Value = aValue;
            Direction = aDirection;
        }

        /// <summary>The name without the ':' prefix that ODP.NET accepts.</summary>
        public string ParameterName { get { return mName; } set { mName = (value ?? string.Empty).TrimStart(':', '@'); } }

        public OracleDbType OracleDbType { get; set; }

        public ParameterDirection Direction { get; set; }

        public object Value { get; set; }

        /// <summary>
        /// Size is stored but never read in this stub. ODP.NET uses it as the buffer size for
        /// output values of variable length, such as Varchar2.
        /// </summary>
        public int Size { get; set; }

        internal object BindValue()
        {
            object lValue = Value;
            if (lValue is Oracle.DataAccess.Types.OracleClob)
                return ((Oracle.DataAccess.Types.OracleClob)lValue).Value;
            if (lValue == null)
                return DBNull.Value;
            return lValue;
        }
    }

    public class OracleParameterCollection : IEnumerable<OracleParameter>
    {
        private readonly List<OracleParameter> mList = new List<OracleParameter>();

        public int Count { get { return mList.Count; } }

        public OracleParameter this[int aIndex] { get { return mList[aIndex]; } }

        public OracleParameter this[string aName]
        {
            get { return mList.Find(p => string.Equals(p.ParameterName, aName.TrimStart(':', '@'), StringComparison.OrdinalIgnoreCase)); }
        }

        public OracleParameter Add(OracleParameter aParameter)
        {
            mList.Add(aParameter);
            return aParameter;
        }

        public OracleParameter Add(string aName, OracleDbType aType)
        {
            return Add(new OracleParameter(aName, aType, null, ParameterDirection.Input));
        }

        public OracleParameter Add(string aName, OracleDbType aType, object aValue, ParameterDirection aDirection)
        {
            return Add(new OracleParameter(aName, aType, aValue, aDirection));
        }

        public OracleParameter Add(string aName, OracleDbType aType, ParameterDirection aDirection)
        {
            return Add(new OracleParameter(aName, aType, null, aDirection));
        }

        public void Clear() { mList.Clear(); }

        public IEnumerator<OracleParameter> GetEnumerator() { return mList.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return mList.GetEnumerator(); }
    }

    public class OracleCommand : IDisposable
    {
        public OracleCommand() : this(string.Empty, null) { }

        public OracleCommand(string aCommandText, OracleConnection aConnection)
        {
            CommandText = aCommandText;
            Connection = aConnection;
            CommandType = CommandType.Text;
            Parameters = new OracleParameterCollection();
        }

        public string CommandText { get; set; }

        public CommandType CommandType { get; set; }

        public OracleConnection Connection { get; set; }

        /// <summary>
        /// BindByName is never read: this stub always binds parameters by name, whereas ODP.NET
        /// binds them by position unless BindByName is set to true.
        /// </summary>
        public bool BindByName { get; set; }

        public OracleParameterCollection Parameters { get; private set; }

        /// <summary>Builds the MariaDB command for this Oracle command; output values come back
        /// through the OracleParameters after the run.</summary>
        private MySqlCommand Prepare(out OracleSql.Plan aPlan)
        {
            aPlan = CommandType == CommandType.StoredProcedure
                ? OracleSql.PlanProcedure(CommandText, Parameters)
                : OracleSql.PlanText(CommandText, Parameters);
            MySqlCommand lCommand = Connection.mConnection.CreateCommand();
            lCommand.CommandText = aPlan.Sql;
            if (Connection.Transaction != null)
                lCommand.Transaction = Connection.Transaction.mTransaction;
            foreach (OracleParameter lPar in Parameters)
                if (lPar.Direction == ParameterDirection.Input || lPar.Direction == ParameterDirection.InputOutput)
                    lCommand.Parameters.AddWithValue("@" + lPar.ParameterName, lPar.BindValue());
            return lCommand;
        }

        public int ExecuteNonQuery()
        {
            OracleSql.Plan lPlan;
            using (MySqlCommand lCommand = Prepare(out lPlan))
            {
                if (!lPlan.ReadsOutput)
                    return lCommand.ExecuteNonQuery();
                using (MySqlDataReader lReader = lCommand.ExecuteReader())
                    return lPlan.ReadOutput(lReader, Parameters);
            }
        }

        public object ExecuteScalar()
        {
            OracleSql.Plan lPlan;
            using (MySqlCommand lCommand = Prepare(out lPlan))
                return lCommand.ExecuteScalar();
        }

        public OracleDataReader ExecuteReader()
        {
            OracleSql.Plan lPlan;
            MySqlCommand lCommand = Prepare(out lPlan);
            return new OracleDataReader(lCommand.ExecuteReader());
        }

        /// <summary>
        /// Dispose has an empty body here and releases nothing, unlike ODP.NET's
        /// OracleCommand.Dispose, which frees the command's resources.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Reads a MariaDB result with the column names that Oracle gives.</summary>
    public class OracleDataReader : DbDataReader
    {
        private readonly MySqlDataReader mReader;

        internal OracleDataReader(MySqlDataReader aReader) { mReader = aReader; }

        public override string GetName(int aOrdinal) { return OracleSql.ColumnName(mReader.GetName(aOrdinal)); }

        public override int GetOrdinal(string aName)
        {
            for (int i = 0; i < FieldCount; i++)
                if (string.Equals(GetName(i), aName, StringComparison.OrdinalIgnoreCase)) return i;
            throw new IndexOutOfRangeException(aName);
        }

        public override object this[int aOrdinal] { get { return GetValue(aOrdinal); } }
        public override object this[string aName] { get { return GetValue(GetOrdinal(aName)); } }
        public override int Depth { get { return mReader.Depth; } }
        public override int FieldCount { get { return mReader.FieldCount; } }
        public override bool HasRows { get { return mReader.HasRows; } }
        public override bool IsClosed { get { return mReader.IsClosed; } }
        public override int RecordsAffected { get { return mReader.RecordsAffected; } }
        public override bool GetBoolean(int i) { return mReader.GetBoolean(i); }
        public override byte GetByte(int i) { return mReader.GetByte(i); }
        public override long GetBytes(int i, long o, byte[] b, int bo, int l) { return mReader.GetBytes(i, o, b, bo, l); }
        public override char GetChar(int i) { return mReader.GetChar(i); }
        public override long GetChars(int i, long o, char[] b, int bo, int l) { return mReader.GetChars(i, o, b, bo, l); }
        public override string GetDataTypeName(int i) { return mReader.GetDataTypeName(i); }
        public override DateTime GetDateTime(int i) { return mReader.GetDateTime(i); }
        public override decimal GetDecimal(int i) { return Convert.ToDecimal(mReader.GetValue(i)); }
        public override double GetDouble(int i) { return mReader.GetDouble(i); }
        /// <summary>An integer column (a literal, a count) is a NUMBER, as Oracle gives it; a column
        /// that holds only NULL (Oracle's NULL AS X, text there) comes from MariaDB as BINARY(0)
        /// and is read as text.</summary>
        public override Type GetFieldType(int i)
        {
            Type lType = mReader.GetFieldType(i);
            if (IsInteger(lType)) return typeof(decimal);
            return lType == typeof(byte[]) && mReader.GetColumnSchema()[i].ColumnSize == 0 ? typeof(string) : lType;
        }
        public override float GetFloat(int i) { return mReader.GetFloat(i); }
        public override Guid GetGuid(int i) { return mReader.GetGuid(i); }
        public override short GetInt16(int i) { return mReader.GetInt16(i); }
        public override int GetInt32(int i) { return mReader.GetInt32(i); }
        public override long GetInt64(int i) { return Convert.ToInt64(mReader.GetValue(i)); }
        public override string GetString(int i) { return mReader.GetString(i); }
        /// <summary>A number comes without the trailing zeros of the column's scale, as Oracle's
        /// NUMBER gives it.</summary>
        public override object GetValue(int i)
        {
            object lValue = mReader.GetValue(i);
            if (lValue != null && IsInteger(lValue.GetType())) return Convert.ToDecimal(lValue);
            return lValue is decimal ? (decimal)lValue / 1.000000000000000000000000000000000m : lValue;
        }

        private static bool IsInteger(Type aType)
        {
            return aType == typeof(long) || aType == typeof(int) || aType == typeof(short) || aType == typeof(sbyte)
                || aType == typeof(ulong) || aType == typeof(uint) || aType == typeof(ushort) || aType == typeof(byte);
        }

        public override int GetValues(object[] v)
        {
            int lCount = Math.Min(v.Length, FieldCount);
            for (int i = 0; i < lCount; i++) v[i] = GetValue(i);
            return lCount;
        }
        public override bool IsDBNull(int i) { return mReader.IsDBNull(i); }
        public override bool NextResult() { return mReader.NextResult(); }
        public override bool Read() { return mReader.Read(); }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
        public override void Close() { mReader.Close(); }

        /// <summary>Appends the reader's rows to the table, adding the columns it lacks; a typed
        /// table keeps its column types and the values are converted into them.</summary>
        public static void Fill(DataTable aTable, IDataReader aReader)
        {
            int lCount = aReader.FieldCount;
            DataColumn[] lColumns = new DataColumn[lCount];
            for (int i = 0; i < lCount; i++)
            {
                string lName = aReader.GetName(i);
                DataColumn lColumn = aTable.Columns[lName];
                if (lColumn == null || Array.IndexOf(lColumns, lColumn) >= 0)
                {
                    // A repeated name gets a suffix, as a data adapter gives it.
                    string lUnique = lName;
                    for (int n = 1; aTable.Columns.Contains(lUnique); n++) lUnique = lName + n;
                    lColumn = aTable.Columns.Add(lUnique, aReader.GetFieldType(i));
                }
                lColumns[i] = lColumn;
            }
            aTable.BeginLoadData();
            while (aReader.Read())
            {
                DataRow lRow = aTable.NewRow();
                for (int i = 0; i < lCount; i++)
                {
                    object lValue = aReader.GetValue(i);
                    if (lValue != DBNull.Value && lColumns[i].DataType == typeof(string) && !(lValue is string))
                        lValue = Convert.ToString(lValue);
                    lRow[lColumns[i]] = lValue;
                }
                aTable.Rows.Add(lRow);
            }
            aTable.EndLoadData();
            aTable.AcceptChanges();
        }
    }

}
