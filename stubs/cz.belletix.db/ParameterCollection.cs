// Stand-in for the web application's cz.belletix.db.ParameterCollection: the values bound to a
// DBLib statement by name. Null, DBNull, an empty string and the MinValue of a type (the marker
// that JamesBase's ReplaceDBNulls puts in place of NULL) are all bound as NULL.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Oracle.DataAccess.Client;

namespace cz.belletix.db
{
    public class ParameterCollection : IEnumerable
    {
        private readonly List<DbParameter> mList = new List<DbParameter>();

        public ParameterCollection(DBLib aDb) { }

        private IDbDataParameter Add(string aName, OracleDbType aType, object aValue)
        {
            DbParameter lPar = new DbParameter(new OracleParameter(aName, aType, Normalize(aValue), ParameterDirection.Input));
            mList.Add(lPar);
            return lPar;
        }

        private static object Normalize(object aValue)
        {
            if (aValue == null || aValue == DBNull.Value) return DBNull.Value;
            if (aValue is string && ((string)aValue).Length == 0) return DBNull.Value;
            if (aValue is long && (long)aValue == long.MinValue || aValue is int && (int)aValue == int.MinValue
                || aValue is decimal && (decimal)aValue == decimal.MinValue || aValue is double && (double)aValue == double.MinValue
                || aValue is DateTime && (DateTime)aValue == DateTime.MinValue)
                return DBNull.Value;
            return aValue;
        }

        private static object Convert(object aValue, Func<object, object> aConvert)
        {
            aValue = Normalize(aValue);
            return aValue == DBNull.Value ? aValue : aConvert(aValue);
        }

        public IDbDataParameter Add(string aName, object aValue)
        {
            return Add(aName, aValue is string ? OracleDbType.Varchar2 : aValue is DateTime ? OracleDbType.Date : OracleDbType.Decimal, aValue);
        }

        public IDbDataParameter AddLong(string aName, long aValue) { return Add(aName, OracleDbType.Int64, aValue); }

        public IDbDataParameter AddLong(string aName, object aValue) { return Add(aName, OracleDbType.Int64, Convert(aValue, v => System.Convert.ToInt64(v))); }

        public IDbDataParameter AddInt(string aName, object aValue) { return Add(aName, OracleDbType.Int32, Convert(aValue, v => System.Convert.ToInt32(v))); }

        public IDbDataParameter AddString(string aName, object aValue) { return Add(aName, OracleDbType.Varchar2, Convert(aValue, v => v.ToString())); }

        public IDbDataParameter AddDateTime(string aName, object aValue) { return Add(aName, OracleDbType.Date, Convert(aValue, v => System.Convert.ToDateTime(v))); }

        public IDbDataParameter AddDecimal(string aName, object aValue) { return Add(aName, OracleDbType.Decimal, Convert(aValue, v => System.Convert.ToDecimal(v))); }

        public IDbDataParameter AddDouble(string aName, object aValue) { return Add(aName, OracleDbType.Double, Convert(aValue, v => System.Convert.ToDecimal(v))); }

        public IEnumerator GetEnumerator() { return mList.GetEnumerator(); }
    }

    /// <summary>One bound value, over the Oracle parameter that carries it.</summary>
    internal class DbParameter : IDbDataParameter
    {
        internal readonly OracleParameter Oracle;

        internal DbParameter(OracleParameter aOracle) { Oracle = aOracle; }

        public ParameterDirection Direction { get { return Oracle.Direction; } set { Oracle.Direction = value; } }
        public object Value { get { return Oracle.Value; } set { Oracle.Value = value; } }
        public string ParameterName { get { return Oracle.ParameterName; } set { Oracle.ParameterName = value; } }
        public DbType DbType { get; set; }
        public bool IsNullable { get { return true; } }
        public string SourceColumn { get; set; }
        public DataRowVersion SourceVersion { get; set; }
        public byte Precision { get; set; }
        public byte Scale { get; set; }
        public int Size { get { return Oracle.Size; } set { Oracle.Size = value; } }
    }
}
