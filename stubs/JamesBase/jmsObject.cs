// Stand-in for the JamesBase library: the base of the project's business objects. An object
// is bound to a DBLib and an entity (its table), keeps its id and its load/change state, loads
// itself when constructed with an id, and raises its load and save events. ReplaceDBNulls puts
// the MinValue of a column's type (or an empty string) in place of NULL, the marker that
// cz.belletix.db.ParameterCollection binds back as NULL.
using System;
using System.Data;
using cz.belletix.db;

namespace JamesBase
{
    public abstract class jmsObject
    {
        protected DBLib mDB;
        protected long mID;
        protected bool mIsLoaded;
        protected bool mIsChanged;
        protected bool mIsIDForced;
        protected string mSqlString;
        protected string mEntity;
        protected Exception mLastError;

        public event EventHandler Loading;
        public event EventHandler Saving;

        protected jmsObject(DBLib aDb)
        {
            mDB = aDb;
            setMyEntity();
        }

        /// <summary>An existing object: loaded at once by its id.</summary>
        protected jmsObject(DBLib aDb, long aId)
            : this(aDb)
        {
            Load(aId);
        }

        public DBLib DB { get { return mDB; } }

        public long ID { get { return mID; } }

        public bool IsLoaded { get { return mIsLoaded; } }

        public string Entity { get { return mEntity; } }

        protected virtual void setMyEntity() { }

        protected virtual void createNewDsRow() { }

        public abstract bool Load(long aId);

        public abstract long Save();

        protected void CallLoadEvent(object aSender)
        {
            if (Loading != null) Loading(aSender, EventArgs.Empty);
        }

        protected void CallSaveEvent(object aSender)
        {
            if (Saving != null) Saving(aSender, EventArgs.Empty);
        }

        public static void ReplaceDBNulls(DataSet aDataSet)
        {
            foreach (DataTable lTable in aDataSet.Tables)
                foreach (DataRow lRow in lTable.Rows)
                    foreach (DataColumn lColumn in lTable.Columns)
                    {
                        if (lColumn.ReadOnly || !lRow.IsNull(lColumn)) continue;
                        object lEmpty = EmptyValue(lColumn.DataType);
                        if (lEmpty != null) lRow[lColumn] = lEmpty;
                    }
        }

        private static object EmptyValue(Type aType)
        {
            if (aType == typeof(string)) return string.Empty;
            if (aType == typeof(long)) return long.MinValue;
            if (aType == typeof(int)) return int.MinValue;
            if (aType == typeof(short)) return short.MinValue;
            if (aType == typeof(decimal)) return decimal.MinValue;
            if (aType == typeof(double)) return double.MinValue;
            if (aType == typeof(DateTime)) return DateTime.MinValue;
            if (aType == typeof(bool)) return false;
            return null;
        }
    }

    /// <summary>A value object: a jmsObject stored in the value table ID_VALUE that belongs to a
    /// parent object with id Id0; a new one starts with its empty row.</summary>
    public abstract class jmsValue : jmsObject
    {
        protected jmsValue(DBLib aDb) : base(aDb) { createNewDsRow(); }

        protected jmsValue(DBLib aDb, long aId) : base(aDb, aId) { }

        protected override void setMyEntity() { mEntity = "ID_VALUE"; }

        public long Id0 { get; set; }
    }

    /// <summary>An error of a business object, with the id its save returns for it.</summary>
    public class jmsException : Exception
    {
        public jmsException(string aMessage, long aRetId) : base(aMessage) { RetId = aRetId; }

        public long RetId { get; private set; }

        /// <summary>Throws when a statement did not touch the expected number of rows.</summary>
        public static void ReturnCheck(int aResult, int aExpected, jmsObject aObject)
        {
            if (aResult != aExpected)
                throw new jmsException(aObject.GetType().Name + ": " + aResult + " rows affected, " + aExpected + " expected.", -1000 - Math.Abs(aResult - aExpected));
        }
    }
}
