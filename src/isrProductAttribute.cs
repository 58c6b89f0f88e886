/*
 * Maps one product attribute, optionally joined with its currently valid link to one product, onto
 * a single-row typed dataset and writes it back to the RM_ tables. The constructors or Load fill
 * DS. The properties read and write that one row and raise mIsChanged. Save then inserts or
 * updates the attribute and, for a product-bound attribute, inserts or reorders its link row
 * inside a transaction. Links and options are kept current through VALIDFROM/VALIDTO windows
 * compared with the current time, and their removal ends the window, while option values are
 * deleted outright. Static helpers return lookup and search tables without an instance.
 */
using System;
using System.Data;
using JamesBase;
using cz.belletix.db;
using cz.belletix.ISRCorporateBase.TypedDataSets;

namespace cz.belletix.ISRCorporateBase
{
    /// <summary>
    /// Třída reprezentující produktový atribut
    /// </summary>
    public class isrProductAttribute : isrObject
    {
        #region vnitřní proměnné

        /// <summary>
        /// Typový dataset s daty atributu
        /// </summary>
        public tdsIsrProductAttribute DS;

        #endregion


        #region properties

        /// <summary>
        /// Vrátí řádek obsahující data o atributu
        /// </summary>
        public tdsIsrProductAttribute.tblIsrProductAttributeRow DR
        {
            get
            {
                // Every property below goes through row 0. It exists after either empty
                // constructor, but after a Load whose query matched nothing, DS has no row at all.
                return DS.tblIsrProductAttribute[0];
            }
        }


        /// <summary>
        /// Id atributu
        /// </summary>
        public Int64 Id
        {
            get
            {
                // Comes from mID, which Load, Save and setNewId set, not from the row's
                // IDPRODUCTATTRIBUTE column. Load sets it to 0 when its query finds no attribute.
                return mID;
            }
        }


        /// <summary>
        /// Název atributu
        /// </summary>
        public String Name
        {
            get
            {
                return DR.NAME;
            }
            set
            {
                // The OR keeps the flag set once any property has changed, so setting the old
                // value back does not clear it. Save clears it after a successful write.
                mIsChanged = mIsChanged || (value != DR.NAME);
                DR.NAME = value;
            }
        }


        /// <summary>
        /// Id Typu atributu
        /// </summary>
        public Int64 IdEntryType
        {
            get
            {
                return DR.IDENTRYTYPE;
            }
            set
            {
                // The entry type also decides whether Save writes IDPRODUCTATTRIBUTETYPE: it does
                // so only while this value is 1.
                mIsChanged = mIsChanged || (value != DR.IDENTRYTYPE);
                DR.IDENTRYTYPE = value;
            }
        }


        /// <summary>
        /// Název typu atributu
        /// </summary>
        public String EntryTypeName
        {
            get
            {
                // Read-only names and codes like this one come from the joins in Load. Setting
                // IdEntryType does not refresh them; they change only on the next Load.
                return DR.ENTRYTYPENAME;
            }
        }

        /// <summary>
        /// Kód typu atributu
        /// </summary>
        public String EntryTypeCode
        {
            get
            {
                return DR.ENTRYTYPECODE;
            }
        }


        /// <summary>
        /// Id Typu hodnoty atributu
        /// </summary>
        public Int64 IdValueType
        {
            get
            {
                return DR.IDPRODUCTATTRIBUTETYPE;
            }
            set
            {
                // Always stored in the row, but Save sends it to the database only while
                // IdEntryType is 1.
                mIsChanged = mIsChanged || (value != DR.IDPRODUCTATTRIBUTETYPE);
                DR.IDPRODUCTATTRIBUTETYPE = value;
            }
        }


        /// <summary>
        /// Název typu hodnoty atributu
        /// </summary>
        public String ValueTypeName
        {
            get
            {
                return DR.ATTRIBUTETYPENAME;
            }
        }


        /// <summary>
        /// Kód typu hodnoty atributu
        /// </summary>
        public String ValueTypeCode
        {
            get
            {
                return DR.ATTRIBUTETYPECODE;
            }
        }


        /// <summary>
        /// Id režimu schvalování hodnot atributu
        /// </summary>
        public Int64 IdApproval
        {
            get
            {
                return DR.IDAPPROVAL;
            }
            set
            {
                mIsChanged = mIsChanged || (value != DR.IDAPPROVAL);
                // Unlike the value type, the approval mode is written by both the insert and the
                // update in Save, whatever the entry type.
                DR.IDAPPROVAL = value;
            }
        }


        /// <summary>
        /// Název režimu schvalování hodnot atributu
        /// </summary>
        public String ApprovalName
        {
            get
            {
                return DR.APPROVALNAME;
            }
        }


        /// <summary>
        /// Zda jde o atribut vazabý na konkrétní produkt nebo atribut obecný 
        /// </summary>
        public bool IsSpecificProductAttribute
        {
            get
            {
                // SPECIFICPRODUCT is not read from a table. Load(aId) selects the constant 'N',
                // Load(aId, aIdProduct) selects 'Y', and the IdProduct setter switches it to "Y".
                return this.DR.SPECIFICPRODUCT == "Y";
            }
        }


        /// <summary>
        /// Id produktu pro objekt (pokud jde o atribut obecný, je výsledkem null)
        /// </summary>
        public object IdProduct
        {
            get
            {
                // For a general attribute the relation columns hold no product data, so null is
                // returned instead of reading them.
                if (!IsSpecificProductAttribute)
                {
                    return null;
                }
                // Returned boxed as object, so callers can tell a general attribute's null from a
                // product id.
                return DR.IDAUTHPRODUCTLOANTYPE;
            }
            set
            {
                // Convert.ToInt64 accepts any convertible value, such as an int or a numeric
                // string. Null converts to 0, and non-numeric text throws FormatException.
                mIsChanged = mIsChanged || (Convert.ToInt64(value) != DR.IDAUTHPRODUCTLOANTYPE);
                DR.IDAUTHPRODUCTLOANTYPE = Convert.ToInt64(value);
                // Setting a product makes the attribute product-bound and resets its layout.
                // ORDERNUM -1 is below 1, so Save later replaces it with the next free position
                // after the product's other attributes, and NEXTLINE goes back to "N". Only the
                // product id takes part in the change check.
                this.DR.SPECIFICPRODUCT = "Y";
                this.DR.ORDERNUM = -1;
                this.DR.NEXTLINE = "N";
            }
        }

        /// <summary>
        /// Název produktu, na který je atribut vázán
        /// </summary>
        public String ProductName
        {
            get
            {
                if (!IsSpecificProductAttribute)
                {
                    return String.Empty;
                }
                // Filled only by the list join in Load(aId, aIdProduct). The IdProduct setter does
                // not update it, so after that setter it still holds whatever the row held before.
                return DR.PRODUCTNAME;
            }
        }

        /// <summary>
        /// Pořadí atributu v produktu
        /// </summary>
        public String OrderNum
        {
            get
            {
                // Positions of zero or less, such as the -1 left by the IdProduct setter, show as
                // an empty string. So does any position on a general attribute.
                if (!IsSpecificProductAttribute || DR.ORDERNUM <= 0)
                {
                    return String.Empty;
                }
                return DR.ORDERNUM.ToString();
            }
            set
            {
                // Convert.ToInt32 parses the string. Null gives 0, which Save treats like an unset
                // position. Non-numeric text throws FormatException before the row is touched.
                mIsChanged = mIsChanged || (Convert.ToInt32(value) != DR.ORDERNUM);
                DR.ORDERNUM = Convert.ToInt32(value);
            }
        }


        /// <summary>
        /// Zda atribut vyžaduje vložení na nový řádek
        /// </summary>
        public Boolean NextLine
        {
            get
            {
                return DR.NEXTLINE == "Y";
            }
            set
            {
                // Compared as booleans against the stored code, so any stored code other than "Y"
                // counts as false.
                mIsChanged = mIsChanged || (value != (DR.NEXTLINE == "Y"));
                DR.NEXTLINE = (value ? "Y" : "N");
            }
        }

        /// <summary>
        /// Kód hodnoty pole nextline ('Y'/'N')
        /// </summary>
        public String NextLineCode
        {
            get
            {
                // Raw column value, unlike NextLine, which maps only "Y" to true.
                return DR.NEXTLINE;
            }
        }

        /// <summary>
        /// Počet polí pro atribut v návrhu obrazovky
        /// </summary>
        public String FieldCount
        {
            get
            {
                // Same rule as OrderNum: a count of zero or less, or any count on a general
                // attribute, shows as an empty string.
                if (!IsSpecificProductAttribute || DR.FIELDCNT <= 0)
                {
                    return String.Empty;
                }
                return DR.FIELDCNT.ToString();
            }
            set
            {
                // Parsed like OrderNum. Save writes the count only into the product link row,
                // never into RM_PRODUCTATTRIBUTE.
                mIsChanged = mIsChanged || (Convert.ToInt32(value) != DR.FIELDCNT);
                DR.FIELDCNT = Convert.ToInt32(value);
            }
        }

        #endregion


        #region konstruktory

        /// <summary>
        /// Nová prázdná instance produktového atributu
        /// </summary>
        /// <param name="aDb">Připojení na databázi</param>
        public isrProductAttribute(DBLib aDb)
            : base(aDb)
        {
            // Starts from a fresh one-row dataset. Save later takes its insert branch as long as
            // mID is not above zero.
            createNewDsRow();
        }


        /// <summary>
        /// Nová prázdná instance atributu vázaného na produkt s daným id
        /// </summary>
        /// <param name="aIdProduct">Id produktu</param>
        /// <param name="aDb">Připojení na databázi</param>
        public isrProductAttribute(Int64 aIdProduct, DBLib aDb)
            : base(aDb)
        {
            // The row must exist before IdProduct is set, because the setter writes straight into
            // DR and also sets the product-bound flag and layout defaults.
            createNewDsRow();
            IdProduct = aIdProduct;
        }


        /// <summary>
        /// Načte atribut s daným id
        /// </summary>
        /// <param name="aDb">Připojení na databázi</param>
        /// <param name="aId">Id atributu</param>
        public isrProductAttribute(DBLib aDb, Int64 aId)
            : base(aDb, aId)
        {
            // Load's bool result is discarded here. When the query finds no attribute, Id reads 0
            // afterwards.
            Load(aId);
        }


        /// <summary>
        /// Načte konkrétní atribut s daným id a id produktu
        /// </summary>
        /// <param name="aDb">Připojení na databázi</param>
        /// <param name="aId">Id atributu</param>
        /// <param name="aIdProduct">Id produktu</param>
        public isrProductAttribute(DBLib aDb, Int64 aId, Int64 aIdProduct)
            : base(aDb, aId)
        {
            // Finds the attribute only through its link to this product valid now. Without such a
            // link, the inner joins return nothing and the instance ends up unloaded.
            Load(aId, aIdProduct);
        }
        #endregion

        #region metody

        /// <summary>
        /// Vytvoří nový DataRow a přidá jej do DS
        /// </summary>
        protected override void createNewDsRow()
        {
            DS = new tdsIsrProductAttribute();
            // Building a new dataset instead of clearing the old one drops any previously loaded
            // row. The new row is added before ReplaceDBNulls runs over the dataset.
            var newRow = DS.tblIsrProductAttribute.NewtblIsrProductAttributeRow();
            DS.tblIsrProductAttribute.AddtblIsrProductAttributeRow(newRow);
            jmsObject.ReplaceDBNulls(DS);
        }

        /// <summary>
        /// Vlastní jméno entity
        /// </summary>
        protected override void setMyEntity()
        {
            mEntity = "RM_PRODUCTATTRIBUTE";
        }

        /// <summary>
        /// Načte informace do produktového atributu s daným id
        /// </summary>
        /// <param name="aId">Id atributu</param>          
        public override bool Load(Int64 aId)
        {
            // The load event is raised before the id check, so it also fires for ids that are then
            // rejected.
            CallLoadEvent(this);

            // An id of zero or below returns false without touching DS, mID or the loaded flag, so
            // the previous data stays in place.
            if (aId <= 0)
            {
                return false;
            }

            // Uses the same column list as the product-bound load, but fills the link columns with
            // NULL and SPECIFICPRODUCT with 'N', so one typed table serves both forms. The entry
            // type is an inner join, so an attribute whose IDENTRYTYPE has no RM_ENTRYTYPE row is
            // not found. A missing value type or approval mode only yields NULL names.
            mSqlString = "SELECT A.IDPRODUCTATTRIBUTE, " +
            " A.CODE, " +
            " A.NAME, " +
            " A.IDENTRYTYPE, " +
            " E.CODE ENTRYTYPECODE, " +
            " E.NAME ENTRYTYPENAME, " +
            " A.IDPRODUCTATTRIBUTETYPE, " +
            " AT.CODE ATTRIBUTETYPECODE, " +
            " AT.NAME ATTRIBUTETYPENAME, " +
            " A.IDPRODUCTATTRAPPROVAL IDAPPROVAL, " +
            " AA.CODE APPROVALCODE, " +
            " AA.NAME APPROVALNAME, " +
            " 'N' SPECIFICPRODUCT, " +
            " NULL IDAUTHPRODUCTLOANTYPE, " +
            " NULL PRODUCTNAME, " +
            " NULL ORDERNUM, " +
            " NULL NEXTLINE, " +
            " NULL FIELDCNT " +
            " FROM RM_PRODUCTATTRIBUTE A " +
            " JOIN RM_ENTRYTYPE E ON (E.IDENTRYTYPE = A.IDENTRYTYPE) " +
            " LEFT OUTER JOIN RM_PRODUCTATTRIBUTETYPE AT ON (AT.IDPRODUCTATTRIBUTETYPE = A.IDPRODUCTATTRIBUTETYPE) " +
            " LEFT OUTER JOIN RM_PRODUCTATTRAPPROVAL AA ON (AA.IDPRODUCTATTRAPPROVAL = A.IDPRODUCTATTRAPPROVAL) " +
            " WHERE A.IDPRODUCTATTRIBUTE = @ID";


            ParameterCollection param = new ParameterCollection(DB);
            param.AddLong("ID", aId);

            DS = new tdsIsrProductAttribute();
            DB.FillDataTable(DS.tblIsrProductAttribute, mSqlString, param);
            jmsObject.ReplaceDBNulls(DS);

            // Exactly one row counts as success. Any other count resets mID to 0 and marks the
            // instance unloaded, while DS keeps whatever rows were fetched.
            if (DS.tblIsrProductAttribute.Rows.Count == 1)
            {
                mID = aId;
                mIsLoaded = true;
                return true;
            }
            else
            {
                mID = 0;
                mIsLoaded = false;
                return false;
            }
        }

        /// <summary>
        /// Načte informace do konkrétního produktového atributu s daným id, daný atribut je
        /// identifikován id atributu a id produktu
        /// </summary>
        /// <param name="aId">Id atributu</param>
        /// <param name="aIdProduct">id produktu</param>
        public bool Load(Int64 aId, Int64 aIdProduct)
        {
            CallLoadEvent(this);

            if (aId <= 0)
            {
                return false;
            }

            // Inner joins to the link, product and list tables mean a row comes back only if the
            // attribute is linked to this product and that link's VALIDFROM–VALIDTO window
            // contains the current time.
            mSqlString = "SELECT A.IDPRODUCTATTRIBUTE, " +
            " A.CODE, " +
            " A.NAME, " +
            " A.IDENTRYTYPE, " +
            " E.CODE ENTRYTYPECODE, " +
            " E.NAME ENTRYTYPENAME, " +
            " A.IDPRODUCTATTRIBUTETYPE, " +
            " AT.CODE ATTRIBUTETYPECODE, " +
            " AT.NAME ATTRIBUTETYPENAME, " +
            " A.IDPRODUCTATTRAPPROVAL IDAPPROVAL, " +
            " AA.CODE APPROVALCODE, " +
            " AA.NAME APPROVALNAME, " +
            " 'Y' SPECIFICPRODUCT, " +
            " P.IDAUTHPRODUCTLOANTYPE, " +
            " L.NAME PRODUCTNAME, " +
            " REL.ORDERNUM, " +
            " REL.NEXTLINE, " +
            " REL.FIELDCNT" +
            " FROM RM_PRODUCTATTRIBUTE A " +
            " JOIN RM_ENTRYTYPE E ON (E.IDENTRYTYPE = A.IDENTRYTYPE) " +
            " LEFT OUTER JOIN RM_PRODUCTATTRIBUTETYPE AT ON (AT.IDPRODUCTATTRIBUTETYPE = A.IDPRODUCTATTRIBUTETYPE) " +
            " LEFT OUTER JOIN RM_PRODUCTATTRAPPROVAL AA ON (AA.IDPRODUCTATTRAPPROVAL = A.IDPRODUCTATTRAPPROVAL) " +
            " JOIN RM_PRODUCTATTRIBUTEREL REL ON (REL.IDPRODUCTATTRIBUTE = A.IDPRODUCTATTRIBUTE) " +
            " JOIN RM_AUTHPRODUCTLOANTYPE P ON (P.IDAUTHPRODUCTLOANTYPE = REL.IDAUTHPRODUCTLOANTYPE) " +
            " JOIN RM_LIST L ON (L.IDLIST = P.IDLISTPRODUCT) " +
            " WHERE A.IDPRODUCTATTRIBUTE = @ID AND P.IDAUTHPRODUCTLOANTYPE = @IDPRODUCT AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO";

            ParameterCollection param = new ParameterCollection(DB);
            param.AddLong("ID", aId);
            param.AddDateTime("NOW", DateTime.Now);
            param.AddLong("IDPRODUCT", aIdProduct);

            DS = new tdsIsrProductAttribute();
            DB.FillDataTable(DS.tblIsrProductAttribute, mSqlString, param);
            jmsObject.ReplaceDBNulls(DS);

            if (DS.tblIsrProductAttribute.Rows.Count == 1)
            {
                mID = aId;
                mIsLoaded = true;
                return true;
            }
            else
            {
                mID = 0;
                mIsLoaded = false;
                return false;
            }
        }



        /// <summary>
        /// Nepoužívá se, vrací vždy 0
        /// </summary>
        /// <returns>0</returns>
        [Obsolete("Použijte metodu Save(string user)", true)]
        public override Int64 Save()
        {
            // The Obsolete attribute with error set to true turns any compiled call to this
            // overload into a build error. Callers must use a Save overload that takes the user.
            return 0;
        }
        
        
        /// <summary>
        /// Uloží produktový atribut
        /// </summary>
        /// <param name="aIdUser">Id uživatele</param>
        /// <param name="aUser">Jméno uživatele</param>
        /// <returns>Id atributu / 0 v případě, že neproběhla žádná změna / -1001 v případě chyby</returns>
        public Int64 Save(Int64 aIdUser, string aUser)
        {
            // Passes aSaveAlways false, so an instance without changes returns 0 without touching
            // the database.
            return Save(aIdUser, aUser, false);
        }

        /// <summary>
        /// Uloží produktový atribut
        /// </summary>
        /// <param name="aIdUser">Id uživatele</param>
        /// <param name="aUser">Jméno uživatele</param>
        /// <param name="aSaveAlways">uložit vždy</param>
        /// <returns>Id atributu / 0 v případě, že neproběhla žádná změna / -1001 v případě chyby</returns>
        public Int64 Save(Int64 aIdUser, string aUser, bool aSaveAlways)
        {
            // A result of 0 signals that nothing was written. It is distinct from the attribute id
            // returned on success and from the -1001 error code.
            if (!mIsChanged && !aSaveAlways)
            {
                return 0;
            }

            CallSaveEvent(this);

            // mID and mIsIDForced are captured because the insert path overwrites mID with a fresh
            // sequence value and clears the forced flag. The catch block restores both, so a
            // failed insert leaves the instance as it was before the call.
            Int64 idBeforeSave = mID;
            bool idForcedBeforeSave = mIsIDForced;

            try
            {
                // The transaction is committed at the end only when BeginTransaction returned
                // true.
                bool needCommit = DB.BeginTransaction();

                ParameterCollection param = new ParameterCollection(DB);

                // A forced id also takes the insert path even when mID is positive, and the new id
                // is still taken from the sequence rather than kept from mID.
                if (mID <= 0 || mIsIDForced)
                {
                    // setNewId assigns mID as a side effect, and the CODE expression and every
                    // later statement depend on it. For example, a sequence value of 10042 gives
                    // CODE "ATTR42".
                    DR.IDPRODUCTATTRIBUTE = setNewId();
                    DR.CODE = "ATTR" + Convert.ToString(mID - 10000);

                    // The value-type column and its @IDVALUETYPE placeholder are added only when
                    // IDENTRYTYPE is 1, and the parameter below is added under the same test. SQL
                    // text and parameters must therefore be changed together.
                    mSqlString = "INSERT INTO RM_PRODUCTATTRIBUTE (IDPRODUCTATTRIBUTE, " +
                        "CODE, " +
                        "NAME, " +
                        "IDENTRYTYPE, " +
                        (DR.IDENTRYTYPE == 1 ? "IDPRODUCTATTRIBUTETYPE, " : String.Empty) +
                        "IDPRODUCTATTRAPPROVAL, " +
                        "CREATEDBY, " +
                        "CREATEDAT)" +
                        " VALUES (@ID, @CODE, @NAME, @IDENTRYTYPE, " +
                        (DR.IDENTRYTYPE == 1 ? "@IDVALUETYPE, " : String.Empty) +
                        "@IDAPPROVAL, @U, @NOW)";

                    param.AddLong("ID", mID);
                    param.AddDateTime("NOW", DateTime.Now);
                    param.AddString("CODE", DR.CODE);
                    param.AddString("NAME", DR.NAME);
                    param.AddLong("IDENTRYTYPE", DR.IDENTRYTYPE);
                    if (DR.IDENTRYTYPE == 1)
                    {
                        param.AddLong("IDVALUETYPE", DR.IDPRODUCTATTRIBUTETYPE);
                    }
                    param.AddLong("IDAPPROVAL", DR.IDAPPROVAL);
                    param.AddString("U", aUser);

                    DB.ExecuteNonQuery(mSqlString, param);

                    // uvolneni priznaku vynuceni noveho ID
                    mIsIDForced = false;
                }
                else
                {
                    // The update leaves CODE and the creation columns as they are. For entry types
                    // other than 1, the stored value type is also left unchanged.
                    mSqlString = "UPDATE RM_PRODUCTATTRIBUTE SET NAME = @NAME, " +
                    "IDENTRYTYPE = @IDENTRYTYPE, " +
                    (DR.IDENTRYTYPE == 1 ? "IDPRODUCTATTRIBUTETYPE = @IDVALUETYPE, " : String.Empty) +
                    "IDPRODUCTATTRAPPROVAL = @IDAPPROVAL, " +
                    "LASTLYEDITEDBY = @U, " +
                    "LASTLYEDITEDAT = @NOW " +
                    "WHERE IDPRODUCTATTRIBUTE = @ID";

                    param.AddString("NAME", DR.NAME);
                    param.AddDateTime("NOW", DateTime.Now);
                    param.AddLong("IDENTRYTYPE", DR.IDENTRYTYPE);
                    if (DR.IDENTRYTYPE == 1)
                    {
                        param.AddLong("IDVALUETYPE", DR.IDPRODUCTATTRIBUTETYPE);
                    }
                    param.AddLong("IDAPPROVAL", DR.IDAPPROVAL);
                    param.AddString("U", aUser);
                    param.AddLong("ID", mID);

                    DB.ExecuteNonQuery(mSqlString, param);

                }

                // Link handling runs after both the insert and the update, but only for a
                // product-bound row, that is, after Load(aId, aIdProduct) or the IdProduct setter.
                if (IsSpecificProductAttribute)
                {
                    mSqlString = "SELECT COUNT(1) FROM RM_PRODUCTATTRIBUTEREL WHERE IDPRODUCTATTRIBUTE = @ID AND IDAUTHPRODUCTLOANTYPE = @IDPRODUCT AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                    param = new ParameterCollection(DB);
                    param.AddLong("ID", mID);
                    param.AddLong("IDPRODUCT", DR.IDAUTHPRODUCTLOANTYPE);
                    param.AddDateTime("NOW", DateTime.Now);

                    // recCount tells whether a currently valid link to this product already
                    // exists, which decides between inserting a new link and updating the existing
                    // one.
                    Int64 recCount = DB.GetLongResult(mSqlString, param);


                    // maxOrderNum is one past the highest current position among the product's
                    // other attributes, which is the append position. For example, others at 1, 2
                    // and 3 give 4, and a product with no other current links gives 1.
                    mSqlString = "SELECT NVL(MAX(ORDERNUM),0)+1 FROM RM_PRODUCTATTRIBUTEREL WHERE IDAUTHPRODUCTLOANTYPE = @IDP AND IDPRODUCTATTRIBUTE <> @IDA AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                    param = new ParameterCollection(DB);
                    param.AddLong("IDP", DR.IDAUTHPRODUCTLOANTYPE);
                    param.AddLong("IDA", mID);
                    param.AddDateTime("NOW", DateTime.Now);
                    int maxOrderNum = Convert.ToInt32(DB.GetLongResult(mSqlString, param));

                    // Clamps the requested position into 1..maxOrderNum. With maxOrderNum 4, a
                    // requested -1 (as left by the IdProduct setter) or 7 becomes 4, while 2 stays
                    // 2.
                    if (DR.ORDERNUM > maxOrderNum || DR.ORDERNUM <= 0)
                    {
                        DR.ORDERNUM = maxOrderNum;
                    }

                    if (recCount == 0)
                    {
                        // Inserting in the middle opens a slot by moving every current link of the
                        // product at or after the position up by one. For example, with links at
                        // 1, 2 and 3, a new position 2 moves 2 and 3 to 3 and 4. Appending at
                        // maxOrderNum needs no shift.
                        if (DR.ORDERNUM > 0 && DR.ORDERNUM < maxOrderNum)
                        {
                            param = new ParameterCollection(DB);
                            mSqlString = "UPDATE RM_PRODUCTATTRIBUTEREL SET ORDERNUM = ORDERNUM + 1 WHERE IDAUTHPRODUCTLOANTYPE = @IDPRODUCT AND ORDERNUM >= @ORD AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                            param.AddLong("ORD", DR.ORDERNUM);
                            param.AddDateTime("NOW", DateTime.Now);
                            param.AddLong("IDPRODUCT", DR.IDAUTHPRODUCTLOANTYPE);
                            DB.ExecuteNonQuery(mSqlString, param);
                        }

                        param = new ParameterCollection(DB);

                        // The new link is valid from now until Lib.sMaxDate. The current-time
                        // filters in this file find it only while now lies inside that window.
                        mSqlString = "INSERT INTO RM_PRODUCTATTRIBUTEREL " +
                        "(IDPRODUCTATTRIBUTEREL, " +
                        "IDAUTHPRODUCTLOANTYPE, " +
                        "IDPRODUCTATTRIBUTE, " +
                        "ORDERNUM, " +
                        "NEXTLINE, " +
                        "FIELDCNT, " +
                        "VALIDFROM, " +
                        "VALIDTO, " +
                        "CREATEDBY, " +
                        "CREATEDAT) " +
                        "VALUES " +
                        "(RM_PRODUCTATTRIBUTEREL_SEQ.NEXTVAL, @IDPRODUCT, @IDATTR, @NR, @NL, @FCNT, @NOW, @MAXDATE, @U, @NOW)";
                        param.AddLong("IDPRODUCT", DR.IDAUTHPRODUCTLOANTYPE);
                        param.AddLong("IDATTR", mID);
                        param.AddDateTime("NOW", DateTime.Now);
                        param.AddInt("NR", DR.ORDERNUM);
                        param.AddString("NL", DR.NEXTLINE);
                        param.AddInt("FCNT", DR.FIELDCNT);
                        param.AddDateTime("MAXDATE", Lib.sMaxDate);
                        param.AddString("U", aUser);
                        DB.ExecuteNonQuery(mSqlString, param);
                    }
                    else
                    {
                        if (DR.ORDERNUM > 0)
                        {
                            mSqlString = "SELECT ORDERNUM FROM RM_PRODUCTATTRIBUTEREL WHERE IDPRODUCTATTRIBUTE = @ID AND IDAUTHPRODUCTLOANTYPE = @IDPRODUCT AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                            param = new ParameterCollection(DB);

                            param.AddLong("ID", mID);
                            param.AddDateTime("NOW", DateTime.Now);
                            param.AddLong("IDPRODUCT", DR.IDAUTHPRODUCTLOANTYPE);

                            // Reads this attribute's stored position for the product before
                            // anything is shifted, so the shift ranges below can be computed from
                            // it.
                            Int64 oldOrderNum = DB.GetLongResult(mSqlString, param);

                            // Moving from old position 5 to 2 shifts positions 2..4 up to 3..5.
                            // Moving from 2 to 4 shifts positions 3..4 down to 2..3. In both
                            // queries, the bound on @OLDNR excludes this attribute's own row,
                            // which the update below then sets to the new position.
                            if (oldOrderNum != DR.ORDERNUM)
                            {
                                if (oldOrderNum > DR.ORDERNUM)
                                {
                                    mSqlString = "UPDATE RM_PRODUCTATTRIBUTEREL SET ORDERNUM = ORDERNUM + 1 WHERE ORDERNUM >= @ORD AND ORDERNUM < @OLDNR AND IDAUTHPRODUCTLOANTYPE = @IDPRODUCT AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                                }
                                else
                                {
                                    mSqlString = "UPDATE RM_PRODUCTATTRIBUTEREL SET ORDERNUM = ORDERNUM - 1 WHERE ORDERNUM > @OLDNR AND ORDERNUM <= @ORD AND IDAUTHPRODUCTLOANTYPE = @IDPRODUCT AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                                }
                                param = new ParameterCollection(DB);
                                param.AddLong("ORD", DR.ORDERNUM);
                                param.AddLong("OLDNR", oldOrderNum);
                                param.AddLong("IDPRODUCT", DR.IDAUTHPRODUCTLOANTYPE);
                                param.AddDateTime("NOW", DateTime.Now);
                                DB.ExecuteNonQuery(mSqlString, param);
                            }
                        }


                        // Always rewrites the position, next-line flag and field count of the
                        // current link, even when the position did not move.
                        mSqlString = "UPDATE RM_PRODUCTATTRIBUTEREL SET ORDERNUM = @NR, NEXTLINE = @NL, FIELDCNT = @FCNT, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDPRODUCTATTRIBUTE = @ID AND IDAUTHPRODUCTLOANTYPE = @IDPRODUCT AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                        param = new ParameterCollection(DB);
                        param.AddLong("IDPRODUCT", DR.IDAUTHPRODUCTLOANTYPE);
                        param.AddLong("ID", mID);
                        param.AddDateTime("NOW", DateTime.Now);
                        param.AddInt("NR", DR.ORDERNUM);
                        param.AddString("NL", DR.NEXTLINE);
                        param.AddInt("FCNT", DR.FIELDCNT);
                        param.AddString("U", aUser);
                        DB.ExecuteNonQuery(mSqlString, param);
                    }
                }

                // Reached only when every statement succeeded. mIsChanged is cleared after the
                // commit, so a failed save leaves the object marked as changed.
                if (needCommit)
                {
                    DB.CommitTransaction();
                }

                mIsChanged = false;
                return mID;
            }
            catch (Exception e)
            {
                // rollback
                try
                {
                    // Rollback is attempted on any failure, and its own exception is discarded, so
                    // the original error is the one recorded.
                    DB.RollbackTransaction();
                }
                catch { }

                mID = idBeforeSave;
                mIsIDForced = idForcedBeforeSave;

                mLastError = e;

                // A jmsException supplies its own RetId as the result, and every other exception
                // maps to -1001. The exception itself is kept in mLastError.
                return (e is jmsException) ? ((jmsException)e).RetId : -1001;
            }
        }


        /// <summary>
        /// Vrátí nové sekvenční číslo
        /// </summary>
        protected Int64 setNewId()
        {
            // Each call takes the next value of RM_PRODUCTATTRIBUTE_SEQ. The value is consumed
            // even if the later insert fails and is rolled back.
            mSqlString = "SELECT RM_PRODUCTATTRIBUTE_SEQ.NEXTVAL FROM DUAL";
            // Writes mID directly, and Save relies on that after calling this.
            mID = DB.GetLongResult(mSqlString, null);
            return mID;
        }

        /// <summary>
        /// Vrací produkty, na které je atribut navázán 
        /// </summary>
        /// <returns>přiřazené produkty atributu</returns>
        public DataTable GetAttributeAssignedProducts()
        {
            // Filters on the row's IDPRODUCTATTRIBUTE rather than on mID. Returns only links valid
            // now, with columns IDPRODUCT and NAME.
            mSqlString = "SELECT LT.IDAUTHPRODUCTLOANTYPE IDPRODUCT, L.NAME FROM RM_LIST L " +
                "JOIN RM_AUTHPRODUCTLOANTYPE LT ON (LT.IDLISTPRODUCT = L.IDLIST) " +
                "JOIN RM_PRODUCTATTRIBUTEREL REL ON (REL.IDAUTHPRODUCTLOANTYPE = LT.IDAUTHPRODUCTLOANTYPE) " +
                "WHERE REL.IDPRODUCTATTRIBUTE = @IDA AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO";


            ParameterCollection param = new ParameterCollection(DB);
            param.AddLong("IDA", DR.IDPRODUCTATTRIBUTE);
            param.AddDateTime("NOW", DateTime.Now);

            DataTable dt = new DataTable();
            DB.FillDataTable(dt, mSqlString, param);

            return dt;

        }

        /// <summary>
        /// Vrací kolekci možností hodnot atributu
        /// </summary>             
        /// <returns>tabulka možností</returns>
        public DataTable GetAttributeOptions()
        {
            // Lists only options valid now, in stored ORDERNUM order, so options ended by
            // RemoveOption drop out.
            mSqlString = "SELECT IDPRODUCTATTRIBUTEOPTION, NAME FROM RM_PRODUCTATTRIBUTEOPTION " +
               "WHERE IDPRODUCTATTRIBUTE = @IDA AND @NOW BETWEEN VALIDFROM AND VALIDTO " +
               "ORDER BY ORDERNUM";

            ParameterCollection param = new ParameterCollection(DB);
            param.AddLong("IDA", DR.IDPRODUCTATTRIBUTE);
            param.AddDateTime("NOW", DateTime.Now);


            DataTable ret = new DataTable();
            DB.FillDataTable(ret, mSqlString, param);

            return ret;
        }

        /// <summary>
        /// Přidá možnost k hodnotě atributu
        /// </summary>
        /// <param name="aOptionName">název možnosti</param>
        /// <param name="aUser">Jméno uživatele</param>
        /// <returns>true v případě úspěchu, jinak false</returns>
        public bool AddOption(string aOptionName, string aUser)
        {
            try
            {
                // The ORDERNUM subquery takes the maximum over all options of the attribute
                // without a validity filter, so ended options still count. For example, current
                // options at 1 and 2 plus an ended one at 3 give the new option 4.
                mSqlString = "INSERT INTO RM_PRODUCTATTRIBUTEOPTION " +
                                "(IDPRODUCTATTRIBUTEOPTION, " +
                                "IDPRODUCTATTRIBUTE, " +
                                "NAME, " +
                                "CODE, " +
                                "VALIDFROM, " +
                                "VALIDTO, " +
                                "CREATEDBY, " +
                                "CREATEDAT, ORDERNUM) " +
                                "VALUES " +
                                "(RM_PRODUCTATTRIBUTEOPTION_SEQ.NEXTVAL, @IDA, @N, @CODE, @NOW, @MAXDATE, @U, @NOW, (SELECT NVL(MAX(ORDERNUM), 0)+1 FROM RM_PRODUCTATTRIBUTEOPTION WHERE IDPRODUCTATTRIBUTE = @IDA))";

                ParameterCollection param = new ParameterCollection(DB);

                param.AddLong("IDA", DR.IDPRODUCTATTRIBUTE);
                param.AddDateTime("NOW", DateTime.Now);
                param.AddString("N", aOptionName);
                // The code is "OPTION/<attribute id>/" followed by the value
                // Lib.GetSequenceNextVal returns for that prefix. For attribute 42, the prefix is
                // "OPTION/42/".
                string code = "OPTION/" + DR.IDPRODUCTATTRIBUTE.ToString() + "/";
                code = code + Lib.GetSequenceNextVal(DB, code);
                param.AddString("CODE", code);
                param.AddDateTime("MAXDATE", Lib.sMaxDate);
                param.AddString("U", aUser);

                DB.ExecuteNonQuery(mSqlString, param);

                return true;
            }
            catch (Exception)
            {
                // Any failure, including one in the code lookup, is reported only as false, and
                // the exception is not kept.
                return false;
            }
        }

        /// <summary>
        /// Vloží možnost k hodnotě atributu
        /// </summary>
        /// <param name="aOptionName">název možnosti</param>
        /// <param name="aIdOptionAfter">id možnosti před kterou se vloží nová možnost</param>
        /// <param name="aUser">Jméno uživatele</param>
        /// <returns>true v případě úspěchu, jinak false</returns>
        public bool InsertOption(string aOptionName, long aIdOptionAfter, string aUser)
        {
            try
            {

                ParameterCollection param = new ParameterCollection(DB);

                // Statement order matters. First, every option of the attribute at or after the
                // target's position moves up by one, the target included. Then the insert reads
                // the target's new position minus one. For example, options at 1, 2, 3 with the
                // target at 2 become 1, 3, 4, and the new option takes 2, just before the target.
                mSqlString = "UPDATE RM_PRODUCTATTRIBUTEOPTION SET ORDERNUM =  ORDERNUM + 1 " +
                            " WHERE IDPRODUCTATTRIBUTEOPTION IN ( " +
                            " SELECT IDPRODUCTATTRIBUTEOPTION FROM RM_PRODUCTATTRIBUTEOPTION WHERE IDPRODUCTATTRIBUTE = @IDA " +
                            " AND ORDERNUM >= (SELECT ORDERNUM FROM RM_PRODUCTATTRIBUTEOPTION " +
                            " WHERE IDPRODUCTATTRIBUTEOPTION = @IDOAFTER))";

                param.AddLong("IDA", DR.IDPRODUCTATTRIBUTE);
                param.AddLong("IDOAFTER", aIdOptionAfter);

                DB.ExecuteNonQuery(mSqlString, param);

                mSqlString = "INSERT INTO RM_PRODUCTATTRIBUTEOPTION " +
                            "(IDPRODUCTATTRIBUTEOPTION, " +
                            "IDPRODUCTATTRIBUTE, " +
                            "NAME, " +
                            "CODE, " +
                            "VALIDFROM, " +
                            "VALIDTO, " +
                            "CREATEDBY, " +
                            "CREATEDAT, ORDERNUM) " +
                            "VALUES " +
                            "(RM_PRODUCTATTRIBUTEOPTION_SEQ.NEXTVAL, @IDA, @N, @CODE, @NOW, @MAXDATE, @U, @NOW, (SELECT ORDERNUM -1 FROM RM_PRODUCTATTRIBUTEOPTION WHERE IDPRODUCTATTRIBUTEOPTION = @IDOAFTER))";

                // A fresh parameter set is built because the insert uses other placeholders than
                // the shift.
                param = new ParameterCollection(DB);

                param.AddLong("IDA", DR.IDPRODUCTATTRIBUTE);
                param.AddDateTime("NOW", DateTime.Now);
                param.AddString("N", aOptionName);
                string code = "OPTION/" + DR.IDPRODUCTATTRIBUTE.ToString() + "/";
                code = code + Lib.GetSequenceNextVal(DB, code);
                param.AddString("CODE", code);
                param.AddDateTime("MAXDATE", Lib.sMaxDate);
                param.AddLong("IDOAFTER", aIdOptionAfter);
                param.AddString("U", aUser);

                DB.ExecuteNonQuery(mSqlString, param);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Odstraní možnost k hodnotě atributu
        /// </summary>
        /// <param name="aIdOption">id možnosti</param>
        /// <param name="aUser">Jméno uživatele</param>
        /// <returns>true v případě úspěchu, jinak false</returns>
        public bool RemoveOption(Int64 aIdOption, string aUser)
        {
            try
            {
                // VALIDTO is set one second in the past, so the option falls outside every "@NOW
                // BETWEEN VALIDFROM AND VALIDTO" filter at once while the row itself stays. The
                // remaining options keep their ORDERNUM values.
                mSqlString = "UPDATE RM_PRODUCTATTRIBUTEOPTION SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDPRODUCTATTRIBUTEOPTION = @IDO";

                ParameterCollection param = new ParameterCollection(DB);
                param.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
                param.AddString("U", aUser);
                param.AddDateTime("NOW", DateTime.Now);
                param.AddLong("IDO", aIdOption);
                DB.ExecuteNonQuery(mSqlString, param);


                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }



        /// <summary>
        /// Přidá atribut k produktu
        /// </summary>
        /// <param name="aIdProduct">id produktu</param>
        /// <param name="aUser">Jméno uživatele</param>
        /// <returns>true v případě úspěchu, jinak false</returns>
        public bool AddAtributeToProduct(long aIdProduct, string aUser)
        {
            try
            {
                // Uses mID, so the attribute needs an id from a load or save. An already current
                // link leaves the table as it is, and the method returns false, the same value it
                // returns on an error.
                mSqlString = "SELECT COUNT(1) FROM RM_PRODUCTATTRIBUTEREL WHERE IDPRODUCTATTRIBUTE = @ID AND IDAUTHPRODUCTLOANTYPE = @IDPRODUCT AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                ParameterCollection param = new ParameterCollection(DB);
                param.AddLong("ID", mID);
                param.AddDateTime("NOW", DateTime.Now);
                param.AddLong("IDPRODUCT", aIdProduct);

                Int64 recCount = DB.GetLongResult(mSqlString, param);

                if (recCount == 0)
                {
                    // The new link is appended one past the product's highest current position,
                    // with NEXTLINE 'N'. FIELDCNT is not set here.
                    mSqlString = "INSERT INTO RM_PRODUCTATTRIBUTEREL (IDAUTHPRODUCTLOANTYPE, IDPRODUCTATTRIBUTE, " +
                        "VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT, ORDERNUM, NEXTLINE) VALUES (@IDPRODUCT, @ID, " +
                        "@NOW, @MAXDATE, @U, @NOW, (SELECT NVL(MAX(ORDERNUM),0)+1 FROM RM_PRODUCTATTRIBUTEREL WHERE IDAUTHPRODUCTLOANTYPE = @IDPRODUCT AND @NOW BETWEEN VALIDFROM AND VALIDTO), 'N')";

                    param = new ParameterCollection(DB);
                    param.AddLong("ID", mID);
                    param.AddDateTime("NOW", DateTime.Now);
                    param.AddLong("IDPRODUCT", aIdProduct);
                    param.AddDateTime("MAXDATE", Lib.sMaxDate);
                    param.AddString("U", aUser);

                    DB.ExecuteNonQuery(mSqlString, param);

                    return true;
                }

            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Odstraní atribut z produktu
        /// </summary>
        /// <param name="aIdProduct">id produktu</param>
        /// <param name="aUser">Jméno uživatele</param>
        /// <returns>true v případě úspěchu, jinak false</returns>
        public bool RemoveAttributeFromProduct(long aIdProduct, string aUser)
        {
            try
            {
                // The position is read first because the next statement ends the link, after which
                // the current-time filter no longer sees it.
                mSqlString = "SELECT ORDERNUM FROM RM_PRODUCTATTRIBUTEREL WHERE IDAUTHPRODUCTLOANTYPE = @IDPRODUCT AND IDPRODUCTATTRIBUTE = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                ParameterCollection param = new ParameterCollection(DB);
                param.AddLong("ID", mID);
                param.AddDateTime("NOW", DateTime.Now);
                param.AddLong("IDPRODUCT", aIdProduct);

                Int64 orderNum = DB.GetLongResult(mSqlString, param);

                mSqlString = "UPDATE RM_PRODUCTATTRIBUTEREL SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDAUTHPRODUCTLOANTYPE = @IDPRODUCT AND IDPRODUCTATTRIBUTE = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                param = new ParameterCollection(DB);
                param.AddLong("ID", mID);
                param.AddDateTime("NOW", DateTime.Now);
                param.AddLong("IDPRODUCT", aIdProduct);
                param.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
                param.AddString("U", aUser);

                DB.ExecuteNonQuery(mSqlString, param);

                // Closes the gap left by the removed link. For example, with links at 1..4,
                // removing position 2 moves 3 and 4 down to 2 and 3. The ended row is not shifted,
                // because its VALIDTO already lies before this statement's @NOW.
                mSqlString = "UPDATE RM_PRODUCTATTRIBUTEREL SET ORDERNUM = ORDERNUM - 1 WHERE IDAUTHPRODUCTLOANTYPE = @IDPRODUCT AND ORDERNUM > @NR AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                param = new ParameterCollection(DB);
                param.AddLong("IDPRODUCT", aIdProduct);
                param.AddLong("NR", orderNum);
                param.AddDateTime("NOW", DateTime.Now);

                DB.ExecuteNonQuery(mSqlString, param);               

                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }



        #endregion

        #region static


        /// <summary>
        /// Vrací tabulku atributů, jejichž název je dle aSearchedName
        /// </summary>
        /// <param name="aDb">reference na připojení</param>
        /// <param name="aSearchedName">Hledaný název</param>
        /// <returns>seznam atributů</returns>
        public static DataTable SearchAttributes(DBLib aDb, string aSearchedName)
        {
            // A null product id turns off the exclusion of linked attributes, so every name match
            // is returned.
            return SearchAttributesExtraneousToProduct(aDb, aSearchedName, null);
        }


        /// <summary>
        /// Vrací tabulku atributů, jejichž název je dle aSearchedName
        /// </summary>
        /// <param name="aDb">reference na připojení</param>
        /// <param name="aSearchedName">Hledaný název</param>
        /// <param name="aIdProduct">id produktu (pro zjištění atributů nenavázaných na produkt)</param>
        /// <returns>seznam atributů</returns>
        public static DataTable SearchAttributesExtraneousToProduct(DBLib aDb, string aSearchedName, object aIdProduct)
        {
            DataTable ret = new DataTable();

            string sql = "SELECT A.IDPRODUCTATTRIBUTE, A.NAME, A.IDENTRYTYPE, E.NAME ENTRYTYPE, A.IDPRODUCTATTRIBUTETYPE, T.NAME VALUETYPE, A.IDPRODUCTATTRAPPROVAL, AP.NAME APPROVAL FROM RM_PRODUCTATTRIBUTE A " +
            " LEFT OUTER JOIN RM_ENTRYTYPE E ON (E.IDENTRYTYPE = A.IDENTRYTYPE) " +
            " LEFT OUTER JOIN RM_PRODUCTATTRIBUTETYPE T ON (T.IDPRODUCTATTRIBUTETYPE = A.IDPRODUCTATTRIBUTETYPE) " +
            " LEFT OUTER JOIN RM_PRODUCTATTRAPPROVAL AP ON (AP.IDPRODUCTATTRAPPROVAL = A.IDPRODUCTATTRAPPROVAL) " +
            " WHERE UPPER(A.NAME) LIKE UPPER(@SN)";

            ParameterCollection param = new ParameterCollection(aDb);
            // '*' is translated to the SQL wildcard '%', and UPPER on both sides makes the match
            // ignore case. For example, "loan*" matches "Loan amount". A null aSearchedName throws
            // before any query, since Replace is called on it.
            param.AddString("SN", aSearchedName.Replace('*', '%'));

            if (aIdProduct != null)
            {
                // Drops attributes already linked to the product right now, leaving the ones
                // AddAtributeToProduct could still link.
                sql += " AND IDPRODUCTATTRIBUTE NOT IN (SELECT IDPRODUCTATTRIBUTE FROM RM_PRODUCTATTRIBUTEREL WHERE IDAUTHPRODUCTLOANTYPE = @IDP AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
                param.AddLong("IDP", aIdProduct);
                param.AddDateTime("NOW", DateTime.Now);
            }

            sql += " ORDER BY A.NAME";

            aDb.FillDataTable(ret, sql, param);

            return ret;
        }

        /// <summary>
        /// Vrací tabulku všech existujících atributů
        /// </summary>
        /// <param name="aDb">reference na připojení</param>
        /// <returns>tabulka s atributy</returns>
        public static DataTable GetAllAttributes(DBLib aDb)
        {
            DataTable ret = new DataTable();

            // Every attribute ordered by id, with no name or validity filter.
            string sql = "SELECT IDPRODUCTATTRIBUTE, NAME FROM RM_PRODUCTATTRIBUTE ORDER BY IDPRODUCTATTRIBUTE";         

            aDb.FillDataTable(ret, sql, null);

            return ret;
        }


        /// <summary>
        /// Vrací kolekci hodnot možnosti
        /// </summary>
        /// <param name="aDb">reference na připojení</param>
        /// <param name="aIdOption">id možnosti</param>
        /// <returns>kolekce možností</returns>
        public static DataTable GetAttributeOptionValues(DBLib aDb, long aIdOption)
        {
            // Returns every language variant of the option. This table has no validity window.
            string sql = "SELECT IDPRODUCTATTRIBUTEOPTIONVAL, VALUE, CODELANGUAGE FROM RM_PRODUCTATTRIBUTEOPTIONVAL WHERE IDPRODUCTATTRIBUTEOPTION = @IDOPTION";

            ParameterCollection param = new ParameterCollection(aDb);
            param.AddLong("IDOPTION", aIdOption);

            DataTable ret = new DataTable();

            aDb.FillDataTable(ret, sql, param);

            return ret;
        }

        /// <summary>
        /// Přidá hodnotu k možnosti
        /// </summary>
        /// <param name="aDb">reference na připojení</param>        
        /// <param name="aIdOption">id možnosti</param>        
        /// <param name="aValue">hodnota </param>
        /// <param name="aCodeLanguage">kód jazyka</param>
        /// <param name="aUser">uživatel</param>
        public static bool AddValueToOption(DBLib aDb, long aIdOption, string aValue, string aCodeLanguage, string aUser)
        {
            try
            {
                // The count decides between insert and update, so through this method each option
                // and language pair holds one value. For example, a second call for the same
                // option with language "EN" overwrites the earlier value instead of adding a row.
                string sql = "SELECT COUNT(1) FROM RM_PRODUCTATTRIBUTEOPTIONVAL WHERE IDPRODUCTATTRIBUTEOPTION = @IDO AND CODELANGUAGE = @LANG";

                ParameterCollection param = new ParameterCollection(aDb);
                param.AddLong("IDO", aIdOption);
                param.AddString("LANG", aCodeLanguage);

                Int64 recCount = aDb.GetLongResult(sql, param);

                if (recCount == 0)
                {
                    sql = "INSERT INTO RM_PRODUCTATTRIBUTEOPTIONVAL " +
                            "(IDPRODUCTATTRIBUTEOPTIONVAL, " +
                            "IDPRODUCTATTRIBUTEOPTION, " +
                            "VALUE, " +
                            "CODELANGUAGE, " +
                            "CREATEDBY, " +
                            "CREATEDAT) " +
                            "VALUES (RM_PRODATTRIBUTEOPTIONVAL_SEQ.NEXTVAL, @IDO, @VALUE, @LANG, @U, @NOW )";
                }
                else
                {
                    sql = "UPDATE RM_PRODUCTATTRIBUTEOPTIONVAL SET VALUE = @VALUE, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDPRODUCTATTRIBUTEOPTION = @IDO AND CODELANGUAGE = @LANG";
                }

                // Both statement forms use exactly these five placeholders, so one parameter set
                // serves either.
                param = new ParameterCollection(aDb);
                param.AddLong("IDO", aIdOption);
                param.AddString("VALUE", aValue);
                param.AddString("LANG", aCodeLanguage);
                param.AddString("U", aUser);
                param.AddDateTime("NOW", DateTime.Now);

                aDb.ExecuteNonQuery(sql, param);


                return true;

            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Odstraní hodnotu k možnosti
        /// </summary>
        /// <param name="aDb">reference na připojení</param>        
        /// <param name="aIdValue">id hodnoty</param>        
        public static void RemoveValueFromOption(DBLib aDb, long aIdValue)
        {
            // Unlike options and product links, option values are deleted outright, and exceptions
            // reach the caller instead of becoming false.
            string sql = "DELETE FROM RM_PRODUCTATTRIBUTEOPTIONVAL WHERE IDPRODUCTATTRIBUTEOPTIONVAL = @ID";

            ParameterCollection param = new ParameterCollection(aDb);
            param.AddLong("ID", aIdValue);

            aDb.ExecuteNonQuery(sql, param);

        }



        /// <summary>
        /// Vrací tabulku typů atributu
        /// </summary>
        /// <param name="aDb">reference na připojení</param>        
        /// <returns>seznam </returns>
        public static DataTable EntryTypes(DBLib aDb)
        {
            // Lookup list aliased to ID and NAME, with ids of the kind stored in IdEntryType. No
            // ordering is requested.
            string sql = "SELECT IDENTRYTYPE ID, NAME FROM RM_ENTRYTYPE";

            DataTable ret = new DataTable();
            aDb.FillDataTable(ret, sql, null);

            return ret;
        }

        /// <summary>
        /// Vrací tabulku typů hodnoty atributu
        /// </summary>
        /// <param name="aDb">reference na připojení</param>                
        /// <returns>seznam</returns>
        public static DataTable ValueTypes(DBLib aDb)
        {
            // Same shape as EntryTypes, listing ids of the kind held by IdValueType.
            string sql = "SELECT IDPRODUCTATTRIBUTETYPE ID, NAME FROM RM_PRODUCTATTRIBUTETYPE";

            DataTable ret = new DataTable();
            aDb.FillDataTable(ret, sql, null);

            return ret;
        }

        /// <summary>
        /// Vrací tabulku režimů schvalování hodnot atributu
        /// </summary>
        /// <param name="aDb">reference na připojení</param>                
        /// <returns>seznam</returns>
        public static DataTable ApprovalTypes(DBLib aDb)
        {
            // Same shape again, listing ids of the kind held by IdApproval.
            string sql = "SELECT IDPRODUCTATTRAPPROVAL ID, NAME FROM RM_PRODUCTATTRAPPROVAL";

            DataTable ret = new DataTable();
            aDb.FillDataTable(ret, sql, null);

            return ret;
        }

        #endregion

    }
}
