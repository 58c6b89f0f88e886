// Part of the stand-in for the web application's data layer (namespace RM): the statements its
// classes run on the open OracleConnection that the frame hands out (cz.belletix.isor.Frame.Db),
// with ':NAME' binds given as name/value pairs.
using System;
using System.Collections.Generic;
using System.Data;
using cz.belletix.isor.Frame;
using Oracle.DataAccess.Client;

namespace RM
{
    internal static class RmSql
    {
        /// <summary>The open end of a row valid from/to, as the data layer writes it.</summary>
        internal static readonly DateTime MaxDate = new DateTime(2999, 12, 31);

        internal static OracleCommand Command(OracleConnection aConnection, string aSql, object[] aNameValues)
        {
            OracleCommand lCommand = new OracleCommand(aSql, aConnection);
            lCommand.BindByName = true;
            for (int i = 0; i + 1 < aNameValues.Length; i += 2)
            {
                object lValue = aNameValues[i + 1] ?? DBNull.Value;
                OracleDbType lType = lValue is DateTime ? OracleDbType.Date
                    : lValue is string ? OracleDbType.Varchar2
                    : lValue is int ? OracleDbType.Int32
                    : lValue is long ? OracleDbType.Int64 : OracleDbType.Decimal;
                lCommand.Parameters.Add((string)aNameValues[i], lType, lValue, ParameterDirection.Input);
            }
            return lCommand;
        }

        /// <summary>The rows of the query.</summary>
        internal static DataTable Table(OracleConnection aConnection, string aSql, params object[] aNameValues)
        {
            DataTable lTable = new DataTable();
            using (OracleCommand lCommand = Command(aConnection, aSql, aNameValues))
            using (OracleDataReader lReader = lCommand.ExecuteReader())
                OracleDataReader.Fill(lTable, lReader);
            return lTable;
        }

        /// <summary>The first column of the first row; null for no row or NULL.</summary>
        internal static object Scalar(OracleConnection aConnection, string aSql, params object[] aNameValues)
        {
            DataTable lTable = Table(aConnection, aSql, aNameValues);
            if (lTable.Rows.Count == 0 || lTable.Rows[0][0] == DBNull.Value)
                return null;
            return lTable.Rows[0][0];
        }

        internal static int Execute(OracleConnection aConnection, string aSql, params object[] aNameValues)
        {
            using (OracleCommand lCommand = Command(aConnection, aSql, aNameValues))
                return lCommand.ExecuteNonQuery();
        }

        internal static long NextVal(OracleConnection aConnection, string aSequence)
        {
            return Convert.ToInt64(Scalar(aConnection, "SELECT " + aSequence + ".NEXTVAL FROM DUAL"));
        }

        /// <summary>Runs the work in a transaction that this call opens, commits, and rolls back when
        /// the work throws; when one is open on the connection already, the work joins it.</summary>
        internal static void InTransaction(OracleConnection aConnection, Action aWork)
        {
            OracleTransaction lTransaction = aConnection.Transaction == null ? aConnection.BeginTransaction() : null;
            try
            {
                aWork();
                if (lTransaction != null)
                    lTransaction.Commit();
            }
            catch
            {
                if (lTransaction != null)
                    lTransaction.Rollback();
                throw;
            }
        }

        /// <summary>The login of the user, as the data layer writes it into CREATEDBY and
        /// LASTLYEDITEDBY columns.</summary>
        internal static string UserName(OracleConnection aConnection, long aIdUser)
        {
            return Convert.ToString(Scalar(aConnection, "SELECT NVL(SHORTNAME, LOGIN) FROM RM_USER WHERE IDUSER = :ID", "ID", aIdUser));
        }

        /// <summary>Inserts a copy of the row (read with SELECT * from the table) with the
        /// columns given as name/value pairs replaced.</summary>
        internal static void CopyRow(OracleConnection aConnection, string aTable, DataRow aRow, params object[] aReplace)
        {
            List<string> lColumns = new List<string>();
            List<object> lValues = new List<object>();
            foreach (DataColumn lColumn in aRow.Table.Columns)
            {
                object lValue = aRow[lColumn];
                for (int i = 0; i + 1 < aReplace.Length; i += 2)
                    if (string.Equals((string)aReplace[i], lColumn.ColumnName, StringComparison.OrdinalIgnoreCase))
                        lValue = aReplace[i + 1];
                lColumns.Add(lColumn.ColumnName);
                lValues.Add("P" + lValues.Count / 2);
                lValues.Add(lValue == DBNull.Value ? null : lValue);
            }
            List<string> lBinds = new List<string>();
            for (int i = 0; i < lValues.Count; i += 2)
                lBinds.Add(":" + lValues[i]);
            Execute(aConnection, "INSERT INTO " + aTable + " (" + string.Join(", ", lColumns) + ") VALUES (" + string.Join(", ", lBinds) + ")", lValues.ToArray());
        }

        /// <summary>The id of the signed-in user (0 when none is set) and his name.</summary>
        internal static long CurrentIdUser()
        {
            return UserIdentity.Current == null ? 0 : Convert.ToInt64(UserIdentity.Current.IdUser);
        }

        internal static string CurrentUser()
        {
            return UserIdentity.Current == null ? null : UserIdentity.Current.ShortName;
        }
    }
}
