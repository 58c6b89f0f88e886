// Stand-in for the web application frame's Oracle helpers (cz.belletix.isor.Frame): an Oracle
// command issued on behalf of the signed-in user, and the data adapter that fills a DataSet from
// it, with one table for each ref-cursor output of a stored procedure (as ODP.NET's adapter
// does) or for each result set of a query. They run on the Oracle.DataAccess.Client stand-in.
using System;
using System.Collections.Generic;
using System.Data;
using Oracle.DataAccess.Client;

namespace cz.belletix.isor.Frame
{
    /// <summary>An Oracle command run for the given user.</summary>
    public class OracleCommandEx : OracleCommand
    {
        public OracleCommandEx(UserIdentity aIdentity, string aCommandText, OracleConnection aConnection)
            : base(aCommandText, aConnection)
        {
            Identity = aIdentity;
        }

        /// <summary>The user the command runs for.</summary>
        public UserIdentity Identity { get; private set; }
    }

    /// <summary>Fills a DataSet from an OracleCommandEx.</summary>
    public class OracleDataAdapterEx : IDisposable
    {
        private readonly OracleCommandEx mCommand;

        public OracleDataAdapterEx(OracleCommandEx aCommand)
        {
            mCommand = aCommand;
        }

        /// <summary>Runs the command and adds its results to the DataSet as tables "Table",
        /// "Table1" ...: a stored procedure's ref-cursor outputs in the order they were added, or
        /// else the result sets of the command. Returns the number of rows filled.</summary>
        public int Fill(DataSet aDataSet)
        {
            List<DataTable> lTables = new List<DataTable>();
            List<OracleParameter> lCursors = new List<OracleParameter>();
            foreach (OracleParameter lPar in mCommand.Parameters)
                if (lPar.OracleDbType == OracleDbType.RefCursor)
                    lCursors.Add(lPar);

            if (mCommand.CommandType == CommandType.StoredProcedure && lCursors.Count > 0)
            {
                mCommand.ExecuteNonQuery();
                foreach (OracleParameter lCursor in lCursors)
                    lTables.Add(lCursor.Value as DataTable ?? new DataTable());
            }
            else
            {
                using (OracleDataReader lReader = mCommand.ExecuteReader())
                    do
                    {
                        if (lReader.FieldCount == 0) continue;
                        DataTable lTable = new DataTable();
                        OracleDataReader.Fill(lTable, lReader);
                        lTables.Add(lTable);
                    } while (lReader.NextResult());
            }

            int lRows = 0;
            foreach (DataTable lTable in lTables)
            {
                string lName = "Table";
                for (int n = 1; aDataSet.Tables.Contains(lName); n++) lName = "Table" + n;
                lTable.TableName = lName;
                aDataSet.Tables.Add(lTable);
                lRows += lTable.Rows.Count;
            }
            return lRows;
        }

        public void Dispose() { }
    }
}
