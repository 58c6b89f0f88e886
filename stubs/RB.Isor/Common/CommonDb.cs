// Part of the stand-in for the bank's common library (RB.Isor.Common): the members that take no
// DBLib (the group service, the industry and NACE lists, the file store) reach the ISR database
// through the web application's frame connection, cz.belletix.isor.Frame.Db.GetConnection(),
// outside the caller's DBLib transaction, as the real services run outside it.
using System;
using System.Data;
using cz.belletix.isor.Frame;
using Oracle.DataAccess.Client;

namespace RB.Isor.Common
{
    internal static class CommonDb
    {
        private static OracleCommand Command(string aSql, object[] aNamesAndValues)
        {
            OracleConnection lConnection = Db.GetConnection();
            if (lConnection == null)
                throw new InvalidOperationException("No ISR connection is configured for the common services.");
            OracleCommand lCommand = new OracleCommand(aSql, lConnection);
            lCommand.BindByName = true;
            for (int i = 0; i + 1 < aNamesAndValues.Length; i += 2)
                lCommand.Parameters.Add((string)aNamesAndValues[i], OracleDbType.Varchar2, aNamesAndValues[i + 1] ?? DBNull.Value, ParameterDirection.Input);
            return lCommand;
        }

        /// <summary>Runs a query with ':NAME' binds given as name, value, name, value ...</summary>
        public static DataTable Select(string aSql, params object[] aNamesAndValues)
        {
            DataTable lTable = new DataTable();
            using (OracleCommand lCommand = Command(aSql, aNamesAndValues))
            using (OracleDataReader lReader = lCommand.ExecuteReader())
                OracleDataReader.Fill(lTable, lReader);
            return lTable;
        }

        public static object Scalar(string aSql, params object[] aNamesAndValues)
        {
            using (OracleCommand lCommand = Command(aSql, aNamesAndValues))
            {
                object lValue = lCommand.ExecuteScalar();
                return lValue == DBNull.Value ? null : lValue;
            }
        }

        public static int Execute(string aSql, params object[] aNamesAndValues)
        {
            using (OracleCommand lCommand = Command(aSql, aNamesAndValues))
                return lCommand.ExecuteNonQuery();
        }
    }
}
