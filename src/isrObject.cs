/*
 * Reads and writes typed property values of an entity stored as rows of ID_VALUE, joined to
 * ID_PROPERTY by property code, where a value counts as current while the present time lies
 * between VALIDFROM and VALIDTO. Instance methods use MyEntityColumn() as the column holding the
 * entity id and mID as the id. They keep the loaded current values in a DataTable that the
 * instance save methods reset. The static methods take the database, column and id as arguments.
 * Saving null ends the current row's validity. Any other value updates the current row or inserts
 * a new one valid until Lib.sMaxDate. SaveClobProperty does the same for TEXT values through an
 * ODP.NET command with a CLOB parameter.
 */
using Oracle.DataAccess.Client;
using Oracle.DataAccess.Types;
using System;
using System.Data;
using System.Data.Common;

namespace cz.belletix.ISRCorporateBase
{
    public abstract class isrObject : JamesBase.jmsObject
    {
        /// <summary>
        /// Value type codes; the read and save methods map each to an ID_VALUE column. DECIMAL and
        /// LONG share NUMERICVALUE and differ only in how SaveProperty binds the value.
        /// </summary>
        public const string PROPERTYVALUETYPE_DECIMAL = "DECIMAL";
        public const string PROPERTYVALUETYPE_LONG = "LONG";
        public const string PROPERTYVALUETYPE_DATE = "DATE";
        public const string PROPERTYVALUETYPE_STRING = "STRING";
        public const string PROPERTYVALUETYPE_BOOLCHAR = "BOOL";
        public const string PROPERTYVALUETYPE_TEXT = "TEXT";

        /// <summary>
        /// Current property rows of this object; null means not loaded yet. Only the two instance
        /// save methods reset it.
        /// </summary>
        private DataTable mObjectProperties;

        public isrObject(db.DBLib aDb)
            : base(aDb) { }

        public isrObject(db.DBLib aDb, long aId)
            : base(aDb, aId) { }


        /// <summary>
        /// Subclasses override this to name the ID_VALUE column that holds their id; the result is
        /// concatenated into the SQL text of every instance method.
        /// </summary>
        protected virtual string MyEntityColumn() { return string.Empty; }

        public void SaveProperty(string aPropertyCode, object aPropertyValue, string aValueType)
        {
            SaveProperty(base.DB, MyEntityColumn(), mID, aPropertyCode, aPropertyValue, aValueType);
            // Dropping the table makes the next GetMyAllProperties reload from the database, so
            // this instance sees the value just saved.
            mObjectProperties = null;
        }

        public void SaveClobProperty(string aPropertyCode, object aPropertyValue, string aValueType)
        {
            SaveClobProperty(base.DB, MyEntityColumn(), mID, aPropertyCode, aPropertyValue, aValueType);
            mObjectProperties = null;
        }

        /// <summary>
        /// Loads the values valid at the moment of the first call, with property id and code, and
        /// returns the same table on later calls. A value whose validity ends afterwards, or one
        /// saved through the static methods or another instance, stays as loaded until a save on
        /// this instance resets the cache.
        /// </summary>
        protected DataTable GetMyAllProperties()
        {
            if (mObjectProperties == null)
            {
                mObjectProperties = new DataTable();

                // The id goes into the text directly and the time through the NOW parameter;
                // BETWEEN includes both ends, so a row whose VALIDTO equals the current time still
                // counts.
                mSqlString = "SELECT V.NUMERICVALUE, V.DATEVALUE, V.STRINGVALUE, V.BOOLEANVALUE, V.TEXTVALUE, P.IDPROPERTY, P.CODE " +
                    "FROM ID_VALUE V " +
                    "JOIN ID_PROPERTY P ON (P.IDPROPERTY = V.IDPROPERTY) " +
                    "WHERE V." + MyEntityColumn() + " = " + mID.ToString() + " AND @NOW BETWEEN V.VALIDFROM AND V.VALIDTO";

                db.ParameterCollection lParameters = new db.ParameterCollection(base.DB);
                lParameters.AddDateTime("NOW", DateTime.Now);

                base.DB.FillDataTable(mObjectProperties, mSqlString, lParameters);
            }

            return mObjectProperties;
        }

        protected void CloneMyAllProperties(long aIdObjectFrom)
        {
            // Copies each value of object aIdObjectFrom valid now onto this object. Each copy gets
            // a new IDVALUE from ID_VALUE_SEQ and keeps the source row's property, values,
            // VALIDFROM and VALIDTO. Rows already stored for this object are left as they are.
            mSqlString = "INSERT INTO ID_VALUE (IDVALUE, NUMERICVALUE, DATEVALUE, STRINGVALUE, BOOLEANVALUE, TEXTVALUE, IDPROPERTY, "
                + MyEntityColumn() + ", VALIDFROM, VALIDTO) "
                + "SELECT ID_VALUE_SEQ.NEXTVAL, NUMERICVALUE, DATEVALUE, STRINGVALUE, BOOLEANVALUE, TEXTVALUE, IDPROPERTY, @ID, "
                + "VALIDFROM, VALIDTO FROM ID_VALUE WHERE " + MyEntityColumn() + " = @IDFROM AND @NOW BETWEEN VALIDFROM AND VALIDTO";

            db.ParameterCollection lParameters = new db.ParameterCollection(base.DB);
            lParameters.AddLong("ID", mID);
            lParameters.AddLong("IDFROM", aIdObjectFrom);
            lParameters.AddDateTime("NOW", DateTime.Now);

            base.DB.ExecuteNonQuery(mSqlString, lParameters);
        }

        public object GetMyProperty(string aPropertyCode, string aValueType)
        {
            // Filters the cached table with a DataTable expression on the code column; if several
            // rows match, only the first one is read.
            DataRow[] lRows = GetMyAllProperties().Select("CODE IN ('" + aPropertyCode + "')");

            if (lRows.Length == 0)
                return null;

            string lValueTypeColumn = string.Empty;

            switch (aValueType)
            {
                case isrObject.PROPERTYVALUETYPE_DECIMAL: lValueTypeColumn = "NUMERICVALUE"; break;
                case isrObject.PROPERTYVALUETYPE_LONG: lValueTypeColumn = "NUMERICVALUE"; break;
                case isrObject.PROPERTYVALUETYPE_DATE: lValueTypeColumn = "DATEVALUE"; break;
                case isrObject.PROPERTYVALUETYPE_STRING: lValueTypeColumn = "STRINGVALUE"; break;
                case isrObject.PROPERTYVALUETYPE_BOOLCHAR: lValueTypeColumn = "BOOLEANVALUE"; break;
                case isrObject.PROPERTYVALUETYPE_TEXT: lValueTypeColumn = "TEXTVALUE"; break;
                default: return null;
            }

            // The cell is DBNull.Value when that column is NULL in the database, so callers can
            // get null (no row or unknown type) or DBNull.Value (row without a value).
            return lRows[0][lValueTypeColumn];
        }


        /// <summary>
        /// Get IsorProperty
        /// </summary>
        protected static object GetProperty(db.DBLib aDb, string aEntityColumn, long aIdEntity, string aPropertyCode, string aValueType)
        {
            // Unlike GetMyProperty, this reads the database on every call and needs no instance;
            // an unknown value type returns null before any query is run.
            string lValueTypeColumn = string.Empty;

            switch (aValueType)
            {
                case isrObject.PROPERTYVALUETYPE_DECIMAL: lValueTypeColumn = "NUMERICVALUE"; break;
                case isrObject.PROPERTYVALUETYPE_LONG: lValueTypeColumn = "NUMERICVALUE"; break;
                case isrObject.PROPERTYVALUETYPE_DATE: lValueTypeColumn = "DATEVALUE"; break;
                case isrObject.PROPERTYVALUETYPE_STRING: lValueTypeColumn = "STRINGVALUE"; break;
                case isrObject.PROPERTYVALUETYPE_BOOLCHAR: lValueTypeColumn = "BOOLEANVALUE"; break;
                case isrObject.PROPERTYVALUETYPE_TEXT: lValueTypeColumn = "TEXTVALUE"; break;
                default: return null;
            }

            DataTable lTable = new DataTable();

            // Selects only the column for the requested type; the entity id is concatenated while
            // the property code and time go through parameters.
            string lSelect = "SELECT V." + lValueTypeColumn + " FROM ID_VALUE V JOIN ID_PROPERTY P ON P.IDPROPERTY = V.IDPROPERTY\r\n" +
                "\t\t\t\t\t\t  WHERE V." + aEntityColumn + " = " + aIdEntity.ToString() + " AND P.CODE = @PROP AND @NOW BETWEEN V.VALIDFROM AND V.VALIDTO";

            db.ParameterCollection lParameters = new db.ParameterCollection(aDb);
            lParameters.AddDateTime("NOW", DateTime.Now);
            lParameters.AddString("PROP", aPropertyCode);

            aDb.FillDataTable(lTable, lSelect, lParameters);

            // With several rows valid now, the first row returned is used; a NULL column comes
            // back as DBNull.Value.
            if (lTable.Rows.Count > 0)
                return lTable.Rows[0][lValueTypeColumn];

            return null;
        }

        protected static void SaveProperty(db.DBLib aDb, string aEntityColumn, long aIdEntity, string aPropertyCode, object aPropertyValue, string aValueType)
        {
            string msSqlString;
            db.ParameterCollection lParameters;

            // Null means remove: no row is deleted; the current row just stops being valid.
            if (aPropertyValue == null)
            {
                msSqlString = "UPDATE ID_VALUE SET VALIDTO = @BEFORESEC WHERE " + aEntityColumn + " = @ID \r\n" +
                    "\t\t\t\t\t\t\t\t\t\t\t\t\t AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = @PROPERTY) \r\n" +
                    "\t\t\t\t\t\t\t\t\t\t\t\t\t AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                lParameters = new db.ParameterCollection(aDb);
                lParameters.AddLong("ID", aIdEntity);
                lParameters.AddString("PROPERTY", aPropertyCode);
                // VALIDTO becomes one second before now, so the row falls outside "@NOW BETWEEN
                // VALIDFROM AND VALIDTO" for later reads; at 10:00:00, for example, VALIDTO
                // becomes 09:59:59.
                lParameters.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
                lParameters.AddDateTime("NOW", DateTime.Now);

                aDb.ExecuteNonQuery(msSqlString, lParameters);
            }
            else
            {
                msSqlString = "SELECT IDVALUE FROM ID_VALUE WHERE " + aEntityColumn + " = @ID \r\n" +
                    "\t\t\t\t\t\t\t\t\t\t\t\t\t AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = @PROPERTY) \r\n" +
                    "\t\t\t\t\t\t\t\t\t\t\t\t\t AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                lParameters = new db.ParameterCollection(aDb);
                lParameters.AddLong("ID", aIdEntity);
                lParameters.AddString("PROPERTY", aPropertyCode);
                lParameters.AddDateTime("NOW", DateTime.Now);

                // Only a result above zero counts as an existing current row; any other result
                // leads to the insert branch below.
                long lIdValue = aDb.GetLongResult(msSqlString, lParameters);


                // A fresh collection, because the write below is a separate statement from the
                // lookup and gets its own parameters.
                lParameters = new db.ParameterCollection(aDb);

                string lValueTypeColumn = string.Empty;

                // The switch picks the column and binds VALUE with the type's Add method, with
                // BOOL bound as a string. When the value's text is empty, VALUE is not bound and
                // the statements below write NULL or leave the column out; DECIMAL with "" sets
                // NUMERICVALUE to NULL.
                switch (aValueType)
                {
                    case isrObject.PROPERTYVALUETYPE_DECIMAL:
                        lValueTypeColumn = "NUMERICVALUE";

                        if (aPropertyValue.ToString() != string.Empty)
                            lParameters.AddDouble("VALUE", aPropertyValue);

                        break;
                    case isrObject.PROPERTYVALUETYPE_LONG:
                        lValueTypeColumn = "NUMERICVALUE";

                        if (aPropertyValue.ToString() != string.Empty)
                            lParameters.AddLong("VALUE", aPropertyValue);

                        break;
                    case isrObject.PROPERTYVALUETYPE_DATE:
                        lValueTypeColumn = "DATEVALUE";

                        if (aPropertyValue.ToString() != string.Empty)
                            lParameters.AddDateTime("VALUE", aPropertyValue);

                        break;
                    case isrObject.PROPERTYVALUETYPE_STRING:
                        lValueTypeColumn = "STRINGVALUE";

                        if (aPropertyValue.ToString() != string.Empty)
                            lParameters.AddString("VALUE", aPropertyValue);

                        break;
                    case isrObject.PROPERTYVALUETYPE_BOOLCHAR:
                        lValueTypeColumn = "BOOLEANVALUE";

                        if (aPropertyValue.ToString() != string.Empty)
                            lParameters.AddString("VALUE", aPropertyValue);

                        break;
                    case isrObject.PROPERTYVALUETYPE_TEXT:
                        lValueTypeColumn = "TEXTVALUE";

                        if (aPropertyValue.ToString() != string.Empty)
                            lParameters.AddString("VALUE", aPropertyValue);

                        break;
                }


                // An update overwrites the value in place and keeps VALIDFROM and VALIDTO, so
                // changing a non-null value keeps no earlier version; only saving null ends a
                // row's validity.
                if (lIdValue > 0)
                {
                    if (aPropertyValue.ToString() != string.Empty)
                        msSqlString = "UPDATE ID_VALUE SET " + lValueTypeColumn + " = @VALUE WHERE IDVALUE = @IDV";
                    else
                        msSqlString = "UPDATE ID_VALUE SET " + lValueTypeColumn + " = NULL WHERE IDVALUE = @IDV";

                    lParameters.AddLong("IDV", lIdValue);
                }
                else
                {
                    // A new row is valid from now until Lib.sMaxDate; with an empty value it gets
                    // only the property, entity id and validity, so every value column stays NULL.
                    if (aPropertyValue.ToString() != string.Empty)
                        msSqlString = "INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, " + aEntityColumn
                            + ", " + lValueTypeColumn + ", VALIDFROM, VALIDTO) VALUES (ID_VALUE_SEQ.NEXTVAL, (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = @PROPERTY), @ID, @VALUE, @NOW, @MAXDATE)";
                    else
                        msSqlString = "INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, " + aEntityColumn
                            + ", VALIDFROM, VALIDTO) VALUES (ID_VALUE_SEQ.NEXTVAL, (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = @PROPERTY), @ID, @NOW, @MAXDATE)";

                    lParameters.AddLong("ID", aIdEntity);
                    lParameters.AddDateTime("MAXDATE", Lib.sMaxDate);
                    lParameters.AddString("PROPERTY", aPropertyCode);
                    lParameters.AddDateTime("NOW", DateTime.Now);
                }

                aDb.ExecuteNonQuery(msSqlString, lParameters);
            }
        }

        /// <summary>
        /// Follows the same steps as SaveProperty but only for TEXT, binding the text as an
        /// OracleClob; any other value type throws before anything is written.
        /// </summary>
        protected static void SaveClobProperty(db.DBLib aDb, string aEntityColumn, long aIdEntity, string aPropertyCode, object aPropertyValue, string aValueType)
        {
            if (aValueType != isrObject.PROPERTYVALUETYPE_TEXT)
                throw new Exception("ValueType has to be TEXT when calling SaveClobProperty method.");

            // The connection comes from isor.Frame.Db.GetConnection, not from aDb; a null
            // connection throws.
            OracleConnection lConnection = isor.Frame.Db.GetConnection();

            if (lConnection == null)
                throw new Exception("Oracle Connection not found.");

            OracleCommand lCommand = lConnection.CreateCommand();

            string msSqlString;

            if (aPropertyValue == null)
            {
                // For a null value VALIDTO is set to now itself, not one second earlier as in
                // SaveProperty.
                msSqlString = "UPDATE ID_VALUE SET VALIDTO = :NOW WHERE " + aEntityColumn + " = :ID AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = :PROPERTY) AND :NOW BETWEEN VALIDFROM AND VALIDTO";

                lCommand = lConnection.CreateCommand();
                // ODP.NET binds by position unless BindByName is set; here :NOW appears twice and
                // parameters are added in a different order than in the SQL text, so name binding
                // is required.
                lCommand.BindByName = true;
                lCommand.CommandType = CommandType.Text;
                lCommand.CommandText = msSqlString;

                lCommand.Parameters.Add(":ID", OracleDbType.Int64).Value = aIdEntity;
                lCommand.Parameters.Add(":PROPERTY", OracleDbType.Varchar2).Value = aPropertyCode;
                lCommand.Parameters.Add(":NOW", OracleDbType.Date).Value = DateTime.Now;

                lCommand.ExecuteNonQuery();
            }
            else
            {
                msSqlString = "SELECT IDVALUE FROM ID_VALUE WHERE " + aEntityColumn + " = :ID AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = :PROPERTY) AND :NOW BETWEEN VALIDFROM AND VALIDTO";

                long lIdValue;

                try
                {
                    lCommand = lConnection.CreateCommand();
                    lCommand.BindByName = true;
                    lCommand.CommandType = CommandType.Text;
                    lCommand.CommandText = msSqlString;

                    lCommand.Parameters.Add(":ID", OracleDbType.Int64).Value = aIdEntity;
                    lCommand.Parameters.Add(":PROPERTY", OracleDbType.Varchar2).Value = aPropertyCode;
                    lCommand.Parameters.Add(":NOW", OracleDbType.Date).Value = DateTime.Now;

                    // When no row matches, ExecuteScalar returns null and Convert.ToInt64(null)
                    // gives 0, which leads to an insert.
                    lIdValue = Convert.ToInt64(lCommand.ExecuteScalar());
                }
                catch
                {
                    // A NULL result or any other failure of the lookup also ends up here;
                    // Int64.MinValue fails the > 0 test below, so an insert follows.
                    lIdValue = Int64.MinValue;
                }

                string lValueTypeColumn = "TEXTVALUE";

                // The CLOB is filled with the whole text before the statement is chosen, but it is
                // bound only on the two non-empty branches.
                OracleClob lClob = new OracleClob(lConnection);
                char[] lChars = aPropertyValue.ToString().ToCharArray();
                lClob.Write(lChars, 0, lChars.Length);

                OracleParameter lParameterData = new OracleParameter(":VALUE", OracleDbType.Clob, lClob, ParameterDirection.Input);

                lCommand = lConnection.CreateCommand();

                lCommand.BindByName = true;
                lCommand.CommandType = CommandType.Text;

                // The same update or insert rules as SaveProperty: a current row is overwritten in
                // place, otherwise a new row valid until Lib.sMaxDate is inserted, and an empty
                // text writes NULL.
                if (lIdValue > 0)
                {
                    if (aPropertyValue.ToString() != string.Empty)
                    {
                        msSqlString = "UPDATE ID_VALUE SET " + lValueTypeColumn + " = :VALUE WHERE IDVALUE = :IDV";
                        lCommand.CommandText = msSqlString;
                        lCommand.Parameters.Add(":IDV", OracleDbType.Int64, lIdValue, ParameterDirection.Input);
                        lCommand.Parameters.Add(lParameterData);
                    }
                    else
                    {
                        msSqlString = "UPDATE ID_VALUE SET " + lValueTypeColumn + " = NULL WHERE IDVALUE = :IDV";
                        lCommand.CommandText = msSqlString;
                        lCommand.Parameters.Add(":IDV", OracleDbType.Int64, lIdValue, ParameterDirection.Input);
                    }
                }
                else
                {
                    if (aPropertyValue.ToString() != string.Empty)
                    {
                        msSqlString = "INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, " + aEntityColumn
                            + ", " + lValueTypeColumn + ", VALIDFROM, VALIDTO) VALUES (ID_VALUE_SEQ.NEXTVAL, (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = :PROPERTY), :ID, :VALUE, :NOW, :MAXDATE)";
                        lCommand.CommandText = msSqlString;
                        lCommand.Parameters.Add(":PROPERTY", OracleDbType.Varchar2, aPropertyCode, ParameterDirection.Input);
                        lCommand.Parameters.Add(":ID", OracleDbType.Int64, aIdEntity, ParameterDirection.Input);
                        lCommand.Parameters.Add(":NOW", OracleDbType.Date, DateTime.Now, ParameterDirection.Input);
                        lCommand.Parameters.Add(":MAXDATE", OracleDbType.Date, Lib.sMaxDate, ParameterDirection.Input);
                        lCommand.Parameters.Add(lParameterData);
                    }
                    else
                    {
                        msSqlString = "INSERT INTO ID_VALUE (IDVALUE, IDPROPERTY, " + aEntityColumn
                            + ", VALIDFROM, VALIDTO) VALUES (ID_VALUE_SEQ.NEXTVAL, (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = :PROPERTY), :ID, :NOW, :MAXDATE)";

                        lCommand.CommandText = msSqlString;
                        lCommand.Parameters.Add(":PROPERTY", OracleDbType.Varchar2, aPropertyCode, ParameterDirection.Input);
                        lCommand.Parameters.Add(":ID", OracleDbType.Int64, aIdEntity, ParameterDirection.Input);
                        lCommand.Parameters.Add(":NOW", OracleDbType.Date, DateTime.Now, ParameterDirection.Input);
                        lCommand.Parameters.Add(":MAXDATE", OracleDbType.Date, Lib.sMaxDate, ParameterDirection.Input);
                    }
                }

                // Runs whichever of the four statements was built above.
                lCommand.ExecuteNonQuery();

            }
        }

    }
}
