/*
 * Persists one row of the ID_VALUE table: a property value attached to either a document or a
 * document item. The row lives in the typed dataset DS and is reached as DR at index 0, so
 * createNewDsRow or a Load must have filled DS first. Load fills DS by the value's own key, or by
 * parent id plus a property code valid at the current time. Save then writes DR back as an INSERT
 * or UPDATE inside a transaction, using whichever parent id is positive to pick the parent column.
 * SetIdProperty turns a property code into the IDPROPERTY key before a save.
 */
using System;
using JamesBase;
using cz.belletix.db;
using cz.belletix.ISRCorporateBase.TypedDataSets;

namespace cz.belletix.ISRCorporateBase
{
  public class isrValue : jmsValue
  {
    /// <summary>
    /// These two strings are the only parent types the three-argument Load accepts; any other value
    /// makes it throw.
    /// </summary>
    public static readonly string DocumentObjectType = "DocumentObjectType";
    public static readonly string DocumentItemObjectType = "DocumentItemObjectType";

    public tdsIsrValue DS;

    #region PROPERTIES

    /// <summary>Returns the actual dataRow of main data table</summary>
    public tdsIsrValue.tblIsrValueRow DR
    {
      get
      {
        // Throws when DS has no rows, for example after a Load that matched nothing.
        return DS.tblIsrValue[0];
      }
    }

    public long IdDocument
    {
      get
      {
        return DR.IDDOCUMENT;
      }
      set
      {
        // A changed id also sets mIsIDForced, so the next Save takes the INSERT path with a new
        // IDVALUE even for a loaded row.
        if (value != DR.IDDOCUMENT) mIsChanged = mIsIDForced = true;
        // base.Id0 is assigned before DR; if that assignment throws, the catch still stores the
        // value in the row.
        try
        {
          DR.IDDOCUMENT = base.Id0 = value;
        }
        catch
        {
          DR.IDDOCUMENT = value;
        }
      }
    }

    public long IdDocumentItem
    {
      get
      {
        return DR.IDDOCUMENTITEM;
      }
      set
      {
        // As with IdDocument, a different value forces the next Save to insert a new row.
        if (value != DR.IDDOCUMENTITEM) mIsChanged = mIsIDForced = true;
        DR.IDDOCUMENTITEM = value;
      }
    }

    /// Returns parent object type of this value
    public string ParentObjectType
    {
      get
      {
        // IDDOCUMENT wins when both ids are positive; e.g. IDDOCUMENT 0 and IDDOCUMENTITEM 42 give
        // "IDDOCUMENTITEM". Save puts this string into its SQL as a column name.
        if (!DR.IsIDDOCUMENTNull() && DR.IDDOCUMENT > 0)
          return "IDDOCUMENT";
        if (!DR.IsIDDOCUMENTITEMNull() && DR.IDDOCUMENTITEM > 0)
          return "IDDOCUMENTITEM";
        return "UNKNOWN";
      }
    }

    /// Returns Id of the parent object
    public long IdParentObject
    {
      get
      {
        // Checks run in the same order as ParentObjectType, so the id returned always belongs to
        // the column that property names.
        if (!DR.IsIDDOCUMENTNull() && DR.IDDOCUMENT > 0) return DR.IDDOCUMENT;
        if (!DR.IsIDDOCUMENTITEMNull() && DR.IDDOCUMENTITEM > 0) return DR.IDDOCUMENTITEM;
        return 0;
      }
    }

    #endregion PROPERTIES

    #region CONSTRUCTORS

    public isrValue(DBLib aDB) : base(aDB) { }

    public isrValue(DBLib aDB, long aIdValue) : base(aDB, aIdValue) { }

    #endregion CONSTRUCTORS

    #region DATA ACCESS

    protected override void createNewDsRow()
    {
      DS = new tdsIsrValue();
      tdsIsrValue.tblIsrValueRow newRow = DS.tblIsrValue.NewtblIsrValueRow();
      DS.tblIsrValue.AddtblIsrValueRow(newRow);
    }

    /// <summary>
    /// Load row from DB table ID_VALUE
    /// </summary>
    /// <param name="aIdValue">Value of key (ID_VALUE.IDVALUE)</param>
    /// <returns></returns>
    public override bool Load(long aIdValue)
    {
      CallLoadEvent(this);
      mSqlString = "SELECT * FROM ID_VALUE WHERE IDVALUE = @ID";
      ParameterCollection parms = new ParameterCollection(DB);
      parms.AddLong("ID", aIdValue);
      DS = new tdsIsrValue();
      DB.FillDataTable(DS.tblIsrValue, mSqlString, parms);
      jmsObject.ReplaceDBNulls(DS);
      // Only exactly one row counts as loaded; zero or several rows reset mID to 0, and DS is
      // replaced either way.
      if (DS.tblIsrValue.Rows.Count == 1)
      {
        mID = aIdValue;
        mIsLoaded = true;
      }
      else
      {
        mID = 0;
        mIsLoaded = false;
      }
      return mIsLoaded;
    }

    /// <summary>
    /// With error set to true, any call to this overload fails at compile time.
    /// </summary>
    [Obsolete("Use Load(Int64, string, string) instead of Load(Int64, string).", true)]
    public bool Load(long ID0, string propertyCode) { throw new Exception("Use Load(Int64, string, string) instead of Load(Int64, string)"); }

    /// <summary>
    /// The property is matched by code among ID_PROPERTY rows whose VALIDFROM..VALIDTO range
    /// (inclusive, via BETWEEN) contains the local current time. On success mID comes from the
    /// loaded row.
    /// </summary>
    public bool Load(long aIdParentObject, string aPropertyCode, string aParentObjectType)
    {
      if (aParentObjectType == DocumentObjectType)
        mSqlString = "SELECT * FROM ID_VALUE " +
                     " WHERE IDDOCUMENT = @ID" +
                       " AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = @CODE AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
      else if (aParentObjectType == DocumentItemObjectType)
        mSqlString = "SELECT * FROM ID_VALUE" +
                     " WHERE IDDOCUMENTITEM = @ID" +
                       " AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = @CODE AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
      else
        throw new Exception("Unknown object type '" + aParentObjectType + "'.");

      ParameterCollection parms = new ParameterCollection(DB);
      parms.AddLong("ID", aIdParentObject);
      parms.AddString("CODE", aPropertyCode);
      parms.AddDateTime("NOW", DateTime.Now);

      DS = new tdsIsrValue();
      DB.FillDataTable(DS.tblIsrValue, mSqlString, parms);
      jmsObject.ReplaceDBNulls(DS);
      if (DS.tblIsrValue.Rows.Count == 1)
      {
        mID = DR.IDVALUE;
        mIsLoaded = true;
      }
      else
      {
        mID = 0; mIsLoaded = false;
      }
      return mIsLoaded;
    }

    public override long Save()
    {
      return Save(false);
    }

    public long Save(bool aSaveAlways)
    {
      DateTime DT_NOW = DateTime.Now;
      // Only when this call opened the transaction does it commit it itself.
      bool bLocalTrans = DB.BeginTransaction();
      //if there are no changes -> ignore
      if (mIsChanged == false && aSaveAlways == false)
      {
        if (bLocalTrans) DB.CommitTransaction();
        return 0;
      }

      CallSaveEvent(this);
      ParameterCollection prs = new ParameterCollection(DB);

      //1. CREATE INSERT SQL
      if (mID <= 0 || mIsIDForced == true)
      {
        // Takes a new key from the sequence, so a forced insert never reuses the loaded IDVALUE.
        setNewId();
        DR.IDVALUE = mID;
        mSqlString = "INSERT INTO " + Entity + " (IDVALUE, IDPROPERTY, " + ParentObjectType;
        string sqlValues = ") VALUES (@IDVALUE, @IDPROPERTY, @IDOBJECT";
        prs.AddLong("IDVALUE", mID);
        prs.AddLong("IDPROPERTY", DR.IDPROPERTY);
        prs.AddLong("IDOBJECT", IdParentObject);
        // Value columns whose DR field is null are left out of the column list entirely.
        if (!DR.IsNUMERICVALUENull()) { mSqlString += ", NUMERICVALUE"; sqlValues += ", @NUMERICVALUE"; prs.AddDecimal("NUMERICVALUE", DR.NUMERICVALUE); }
        if (!DR.IsSTRINGVALUENull())  { mSqlString += ", STRINGVALUE";  sqlValues += ", @STRINGVALUE";  prs.AddString("STRINGVALUE", DR.STRINGVALUE); }
        if (!DR.IsTEXTVALUENull())  { mSqlString += ", TEXTVALUE";  sqlValues += ", @TEXTVALUE";  prs.AddString("TEXTVALUE", DR.TEXTVALUE); }
        if (!DR.IsDATEVALUENull())     { mSqlString += ", DATEVALUE";     sqlValues += ", @DATEVALUE";    prs.AddDateTime("DATEVALUE", DR.DATEVALUE); }
        if (!DR.IsBOOLEANVALUENull())  { mSqlString += ", BOOLEANVALUE";  sqlValues += ", @BOOLEANVALUE"; prs.AddString("BOOLEANVALUE", DR.BOOLEANVALUE); }
        if (!DR.IsXMLVALUENull())      { mSqlString += ", XMLVALUE";      sqlValues += ", @XMLVALUE";     prs.AddString("XMLVALUE", DR.XMLVALUE); }
        if (!DR.IsCHARVALUENull())     { mSqlString += ", CHARVALUE";     sqlValues += ", @CHARVALUE";    prs.AddString("CHARVALUE", DR.CHARVALUE); }
        if (!DR.IsFILENAMENull())  { mSqlString += ", FILENAME";  sqlValues += ", @FILENAME";  prs.AddString("FILENAME", DR.FILENAME); }
        // For example, with only NUMERICVALUE set under a document, the statement becomes INSERT
        // INTO Entity (IDVALUE, IDPROPERTY, IDDOCUMENT, NUMERICVALUE, VALIDFROM, VALIDTO) VALUES
        // (...). The new row is valid from now until Lib.sMaxDate.
        mSqlString += ", VALIDFROM, VALIDTO" + sqlValues + ", @VALIDFROM, @VALIDTO)";
        prs.AddDateTime("VALIDFROM", DT_NOW);
        prs.AddDateTime("VALIDTO", Lib.sMaxDate);
        mIsIDForced = true;
      }
      //2. CREATE UPDATE SQL
      else
      {
        // Columns whose DR field is null are skipped, so this update never sets a stored value
        // back to null. Unlike the insert, VALIDFROM and VALIDTO come from the row.
        mSqlString = "UPDATE " + Entity + " SET IDPROPERTY = @IDPROPERTY, " + ParentObjectType + " = @IDOBJECT";
        prs.AddLong("IDVALUE", mID);
        prs.AddLong("IDPROPERTY", DR.IDPROPERTY);
        prs.AddLong("IDOBJECT", IdParentObject);
        if (!DR.IsNUMERICVALUENull()) { mSqlString += ", NUMERICVALUE = @NUMERICVALUE"; prs.AddDecimal("NUMERICVALUE", DR.NUMERICVALUE); }
        if (!DR.IsSTRINGVALUENull()) { mSqlString += ", STRINGVALUE = @STRINGVALUE"; prs.AddString("STRINGVALUE", DR.STRINGVALUE); }
        if (!DR.IsTEXTVALUENull()) { mSqlString += ", TEXTVALUE = @TEXTVALUE"; prs.AddString("TEXTVALUE", DR.TEXTVALUE); }
        if (!DR.IsDATEVALUENull()) { mSqlString += ", DATEVALUE = @DATEVALUE"; prs.AddDateTime("DATEVALUE", DR.DATEVALUE); }
        if (!DR.IsBOOLEANVALUENull()) { mSqlString += ", BOOLEANVALUE = @BOOLEANVALUE"; prs.AddString("BOOLEANVALUE", DR.BOOLEANVALUE); }
        if (!DR.IsXMLVALUENull()) { mSqlString += ", XMLVALUE = @XMLVALUE"; prs.AddString("XMLVALUE", DR.XMLVALUE); }
        if (!DR.IsCHARVALUENull()) { mSqlString += ", CHARVALUE = @CHARVALUE"; prs.AddString("CHARVALUE", DR.CHARVALUE); }
        if (!DR.IsFILENAMENull()) { mSqlString += ", FILENAME = @FILENAME"; prs.AddString("FILENAME", DR.FILENAME); }
        if (!DR.IsVALIDFROMNull())  { mSqlString += ", VALIDFROM = @VALIDFROM";  prs.AddDateTime("VALIDFROM", DR.VALIDFROM); }
        if (!DR.IsVALIDTONull())  { mSqlString += ", VALIDTO = @VALIDTO";  prs.AddDateTime("VALIDTO", DR.VALIDTO); }
        mSqlString += " WHERE IDVALUE = @IDVALUE";
      }

      // SAVE
      try
      {
        mDB.ExecuteNonQuery(mSqlString, prs);
        // Change flags are cleared only after the statement succeeds, so a failed save can be
        // retried as the same INSERT or UPDATE.
        mIsChanged = false;
        if (bLocalTrans) DB.CommitTransaction();
        mIsIDForced = false;
        return base.ID;
      }
      catch (Exception e)
      {
        try
        {
          // Rollback errors are ignored so that mLastError keeps the original exception.
          mDB.RollbackTransaction();
        }
        catch { }
        mLastError = e;
        // A jmsException passes its own RetId; any other failure returns -1001.
        return e is jmsException ? ((jmsException)e).RetId : -1001L;
      }
    }

    /// <summary>Sets new value of the ID for new value (ID_VALUE.IDVALUE)</summary>
    protected long setNewId()
    {
      // Reads the next value of ID_VALUE_SEQ through DUAL and stores it in mID.
      mSqlString = "SELECT ID_VALUE_SEQ.NEXTVAL FROM DUAL";
      long newId = DB.GetLongResult(mSqlString, (ParameterCollection)null);
      mID = newId;
      return mID;
    }

    public long SetIdProperty(string aPropertyCode)
    {
      // Unlike Load, this lookup does not filter on the validity range.
      mSqlString = "SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = @CODE";
      ParameterCollection prms = new ParameterCollection(DB);
      prms.AddString("CODE", aPropertyCode);
      // Sets IDPROPERTY without setting mIsChanged, so this call alone does not make Save write
      // anything.
      DR.IDPROPERTY = DB.GetLongResult(mSqlString, prms);
      return DR.IDPROPERTY;
    }

    #endregion DATA ACCESS

  }
}
