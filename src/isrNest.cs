/*
 * Loads, edits and saves a corporate client nest: one ID_NEST header row plus its currently valid
 * users, industries, regions and partners, all held in the typed data set DS. A new instance
 * either builds one empty header row or calls Load, which refills DS with one query per table. The
 * read-only properties expose those tables, and the users table is filtered by IDNESTUSERTYPE into
 * the senior manager, manager and analyst views. On a new nest, Save must run before the SaveNest*
 * methods, because they key every row they write on DR.IDNEST. Assignments are never deleted:
 * removal closes a row's validity window one second before now, and addition opens a new window,
 * so the child load queries keep only rows valid at the moment of loading. Static helpers search
 * nests by name and join industry or region names into comma-separated text.
 */
using System;
using System.Data;
using cz.belletix.db;
using JamesBase;

namespace cz.belletix.ISRCorporateBase
{
    /// <summary>
    /// Busineess logic for manipulation with Corporate Client Nest. 
    /// </summary>
    public class isrNest : isrObject
    {
        /// <summary>
        /// Holds every table this class reads and writes. createNewDsRow and Load each replace it
        /// with a new instance, so references taken from it before a reload still point to the old
        /// data set.
        /// </summary>
        public TypedDataSets.tdsIsrNest DS;

        /// <summary>
        /// Language code from the constructor. Only the exact value "CZ" selects the NAME column of
        /// RM_LIST; anything else, null included, selects NAMEENG.
        /// </summary>
        private string mLanguage;

        /// <summary>
        /// Data row: 
        /// <list type="order">
        /// <item>IDNEST</item>
        /// <item>NAME</item>
        /// <item>CODE</item>
        /// <item>VALIDFROM</item>
        /// <item>VALIDTO</item>
        /// <item>CREATEDBY</item>
        /// <item>CREATEDAT</item>
        /// <item>LASTLYEDITEDBY</item>
        /// <item>LASTLYEDITEDAT</item>
        /// </list>
        /// </summary>
        public TypedDataSets.tdsIsrNest.tblIsrNestRow DR
        {
            get
            {
                // Always the first header row. After createNewDsRow there is exactly one, but
                // after Load of an ID with no ID_NEST row the table is empty and this indexer
                // throws.
                return DS.tblIsrNest[0];
            }
        }
        /// <summary>
        /// Data table of users assigned to the nest.
        /// <list type="order">
        /// <item>IDNESTUSER</item>
        /// <item>IDUSER</item>
        /// <item>IDNESTUSERTYPE</item>
        /// <item>IDNESTUSERTYPENAME</item>
        /// <item>FIRSTNAME</item>
        /// <item>SURNAME</item>
        /// </list>
        /// </summary>
        public TypedDataSets.tdsIsrNest.tblIsrNestUserDataTable DtNestUsers
        {
            // Holds only assignments valid at load time, joined with user names and the type name;
            // SeniorRM, RM and CA filter it further by IDNESTUSERTYPE.
            get { return DS.tblIsrNestUser; }
        }

        /// <summary>
        /// Data table of partners assigned for the nest
        /// <list type="order">
        /// <item>IDNESTPARTNER</item>
        /// <item>IDPARTNER</item>
        /// <item>PARTNERNAME</item>
        /// <item>PARTNERIDENT</item>
        /// </list>
        /// </summary>
        public TypedDataSets.tdsIsrNest.tblIsrNestPartnerDataTable DtNestPartners
        {
            // Filled by LoadNestPartners, which SaveNestPartners also calls to refresh this table
            // after writing.
            get { return DS.tblIsrNestPartner; }
        }

        /// <summary>
        /// Property <c>Name</c> 
        /// </summary>
        public string Name
        {
            get { return DR.NAME; }
            // The changed flag only turns true when the new value differs from the current one,
            // and this setter never clears it. Assigning the current name again leaves the flag as
            // it was.
            set { mIsChanged = (mIsChanged || (value != DR.NAME)); DR.NAME = value; }
        }

        /// <summary>
        /// Data table of industries assigned to the nest
        /// <list type="order">
        /// <item>IDNESTINDUSTRY</item>
        /// <item>IDLIST</item>
        /// <item>NAME</item>
        /// </list>
        /// </summary>
        public TypedDataSets.tdsIsrNest.tblIsrNestIndustryDataTable Industries
        {
            // NAME holds either NAME or NAMEENG from RM_LIST, depending on mLanguage. IDLIST is
            // the key that SaveNestIndustries uses for both removal and insertion.
            get { return DS.tblIsrNestIndustry; }
        }

        /// <summary>
        /// Data table of regions assigned to the nest
        /// <list type="order">
        /// <item>IDNESTREGION</item>
        /// <item>IDLIST</item>
        /// <item>NAME</item>
        /// </list>
        /// </summary>
        public TypedDataSets.tdsIsrNest.tblIsrNestRegionDataTable Regions
        {
            // Same shape as Industries; here IDLIST maps to the IDREGION column of ID_NESTREGION.
            get { return DS.tblIsrNestRegion; }
        }

        /// <summary>
        /// data row of Senior Relationship Manager. 
        /// <list type="order">
        /// <item>IDNESTUSER</item>
        /// <item>IDUSER</item> 
        /// <item>IDNESTUSERTYPE</item> 
        /// <item>IDNESTUSERTYPENAME</item> 
        /// <item>FIRSTNAME</item> 
        /// <item>SURNAME</item> 
        /// </list>
        /// </summary>
        public DataRow SeniorRM
        {
            get
            {
                try
                {
                    // Takes the first type 1 row if there are several. When there is none, Select
                    // returns an empty array, indexing it throws, and the catch turns that into
                    // null.
                    return DtNestUsers.Select("IDNESTUSERTYPE IN (1)")[0];
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// IDUSER of Senior Relationship Manager
        /// </summary>
        public object IdSeniorRM
        {
            get
            {
                try
                {
                    // A null SeniorRM makes this indexer throw, and the catch maps that to null.
                    // Callers therefore get null whenever there is no type 1 user.
                    return SeniorRM["IDUSER"];
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Name of Senior Relationship Manager
        /// </summary>
        public string SeniorRM_DisplayName
        {
            get
            {
                try
                {
                    // Formats the name as surname, a space, then first name; SURNAME "B" and
                    // FIRSTNAME "A" give "B A". SeniorRM is read twice, so the Select runs twice,
                    // and having no such user yields an empty string.
                    return SeniorRM["SURNAME"].ToString() + " " + SeniorRM["FIRSTNAME"].ToString();
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Data table of Relationship Manager. 
        /// <list type="order">
        /// <item>IDNESTUSER</item>
        /// <item>IDUSER</item> 
        /// <item>IDNESTUSERTYPE</item> 
        /// <item>IDNESTUSERTYPENAME</item> 
        /// <item>FIRSTNAME</item> 
        /// <item>SURNAME</item> 
        /// <item>DISPLAYNAME</item> 
        /// </list>
        /// </summary>
        public DataTable RM
        {
            get
            {
                // Clone copies the schema only, so the result is a separate table. Edits to it
                // reach neither DtNestUsers nor the database.
                DataTable tmp = DtNestUsers.Clone();
                // Type 2 rows make up this view. ImportRow copies each one with its values into
                // the cloned table.
                DataRow[] rms = DtNestUsers.Select("IDNESTUSERTYPE IN (2)");
                foreach (DataRow rm in rms)
                {
                    tmp.ImportRow(rm);
                }
                // DISPLAYNAME exists only in this copy. It is a string column because no type is
                // given, and it is filled below as surname, space, first name.
                tmp.Columns.Add("DISPLAYNAME");
                foreach (DataRow dr in tmp.Rows)
                {
                    dr["DISPLAYNAME"] = dr["SURNAME"].ToString() + " " + dr["FIRSTNAME"].ToString();
                }
                return tmp;
            }
        }

        /// <summary>
        /// Data table of Credit Analyst. 
        /// <list type="order">
        /// <item>IDNESTUSER</item>
        /// <item>IDUSER</item> 
        /// <item>IDNESTUSERTYPE</item> 
        /// <item>IDNESTUSERTYPENAME</item> 
        /// <item>FIRSTNAME</item> 
        /// <item>SURNAME</item> 
        /// <item>DISPLAYNAME</item> 
        /// </list>
        /// </summary>
        public DataTable CA
        {
            get
            {
                // Built the same way as RM but from type 3 rows. Every read runs Select again and
                // returns a new table.
                DataTable tmp = DtNestUsers.Clone();
                DataRow[] cas = DtNestUsers.Select("IDNESTUSERTYPE IN (3)");
                foreach (DataRow ca in cas)
                {
                    tmp.ImportRow(ca);
                }
                tmp.Columns.Add("DISPLAYNAME");
                foreach (DataRow dr in tmp.Rows)
                {
                    dr["DISPLAYNAME"] = dr["SURNAME"].ToString() + " " + dr["FIRSTNAME"].ToString();
                }
                return tmp;
            }
        }

        /// <summary>
        /// Běh parametru pro srovnávání ratingů nestu
        /// </summary>
        public decimal GlobalNestRankingParameter
        {
            get
            {
                DataTable dt = new DataTable();
                ParameterCollection pc = new ParameterCollection(DB);
                // Reads FVALUE of the RM_RCBPARAM row whose CODE is NEST_RANK. The value is not
                // tied to this nest or to DS, and every read goes to the database.
                string mSqlString = "SELECT FVALUE FROM RM_RCBPARAM WHERE CODE = 'NEST_RANK'";
                return DB.GetDecimalResult(mSqlString, pc);
            }
            set
            {
                ParameterCollection pc = new ParameterCollection(DB);
                // Writes straight to the database. If no NEST_RANK row exists, the UPDATE affects
                // zero rows.
                string mSqlString = "UPDATE RM_RCBPARAM SET FVALUE = @VAL WHERE CODE = 'NEST_RANK'";
                pc.AddDecimal("VAL", Convert.ToDecimal(value));
                DB.ExecuteNonQuery(mSqlString, pc);
            }
        }

        /// <summary>
        /// Vytvori novou instanci businesslogiky pro work with nest. 
        /// </summary>
        /// <param name="aDB">DBLib object</param>
        public isrNest(DBLib aDB, string aLanguage) : base(aDB)
        {
            // The language is stored before the data set is built so that a later Load can pick
            // the name column. The header row created here is one that Save treats as new whenever
            // its IDNEST is not positive.
            mLanguage = aLanguage;
            createNewDsRow();
        }

        /// <summary>
        /// Vytvori instanci businesslogiky pro manipulaci s nestem a nahraje nest
        /// </summary>
        /// <param name="aDB">DB objekt</param>
        /// <param name="aID"> Hodnota ID záznamu</param>
        public isrNest(DBLib aDB, long aID, string aLanguage) : base(aDB, aID)
        {
            // mLanguage must be set before Load, because Load picks the name column from it. This
            // constructor does not keep Load's result; after a failed load DS may lack a header
            // row, and DR then throws.
            mLanguage = aLanguage;
            Load(aID);
        }

        /// <summary>
        /// Method creates new empty data set
        /// </summary>
        protected override void createNewDsRow()
        {
            // Replaces DS entirely, dropping any loaded users, industries, regions and partners.
            // It adds one header row so that DR has something to return, then applies
            // ReplaceDBNulls to the whole data set.
            DS = new cz.belletix.ISRCorporateBase.TypedDataSets.tdsIsrNest();
            TypedDataSets.tdsIsrNest.tblIsrNestRow NewRow = DS.tblIsrNest.NewtblIsrNestRow();
            DS.tblIsrNest.AddtblIsrNestRow(NewRow);
            ReplaceDBNulls(DS);
        }

        /// <summary>
        /// Method sets entity name for method save
        /// </summary>
        protected override void setMyEntity()
        {
            // Names the header table for the base class's save handling. Save(long, string) in
            // this class writes ID_NEST directly.
            mEntity = "ID_NEST";
        }

        /// <summary>
        /// Nahraje jeden záznam do this DataSetu
        /// </summary>
        /// <param name="aId">ID vyhledávaného zaznamu</param>
        /// <returns>true if successful</returns>
        public override Boolean Load(long aId)
        {
            // The load event fires before the ID check, so listeners are notified even when the
            // call returns false at once.
            CallLoadEvent(this);

            // Zero and long.MinValue both mean "no record". Returning here leaves DS exactly as
            // the constructor or an earlier Load left it.
            if (aId == long.MinValue || aId == 0)
            {
                return false;
            }
            try
            {
                // The chosen column is spliced into the industry and region queries and aliased to
                // NAME, so the typed tables see one column name in either language.
                string nameCol = mLanguage == "CZ" ? "NAME" : "NAMEENG";

                // DS is replaced before any query runs. A failure part way through leaves a new
                // data set with only the tables filled so far.
                DS = new TypedDataSets.tdsIsrNest();

                ParameterCollection pc = new ParameterCollection(DB);
                mSqlString = "SELECT IDNEST, NAME, CODE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT, LASTLYEDITEDBY, LASTLYEDITEDAT " +
                             "FROM ID_NEST " +
                             "WHERE IDNEST = @ID";

                pc.AddLong("ID", aId);
                // If no ID_NEST row matches, tblIsrNest stays empty. Load still carries on and can
                // return true, after which DR throws.
                DB.FillDataTable(DS.tblIsrNest, mSqlString, pc);

                pc = new ParameterCollection(DB);
                // The inner joins drop nest users whose RM_USER or ID_NESTUSERTYPE row is missing.
                // The time filter keeps only assignments valid now, so rows closed by
                // SaveNestUsers no longer appear.
                mSqlString = "SELECT N.IDNESTUSER, N.IDUSER, N.IDNESTUSERTYPE, NT.NAME AS IDNESTUSERTYPENAME, U.FIRSTNAME, U.SURNAME " +
                             "FROM ID_NESTUSER N " +
                             "JOIN RM_USER U ON(U.IDUSER = N.IDUSER) " +
                             "JOIN ID_NESTUSERTYPE NT ON(NT.IDNESTUSERTYPE = N.IDNESTUSERTYPE) " +
                             "WHERE N.IDNEST = @ID AND @NOW BETWEEN N.VALIDFROM AND N.VALIDTO";

                pc.AddLong("ID", aId);
                // DateTime.Now is read separately for each query, so the time filters of one load
                // can differ by the time the queries take.
                pc.AddDateTime("NOW", DateTime.Now);
                DB.FillDataTable(DS.tblIsrNestUser, mSqlString, pc);

                pc = new ParameterCollection(DB);
                // Both the assignment and its RM_LIST entry must be valid now. An industry whose
                // list entry has expired is left out, even though its assignment is still open.
                mSqlString = "SELECT N.IDNESTINDUSTRY, L.IDLIST, L." + nameCol + " NAME " +
                             "FROM ID_NESTINDUSTRY N " +
                             "JOIN RM_LIST L ON (L.IDLIST = N.IDINDUSTRY AND @NOW BETWEEN L.VALIDFROM AND L.VALIDTO) " +
                             "WHERE N.IDNEST = @ID AND @NOW BETWEEN N.VALIDFROM AND N.VALIDTO";

                pc.AddLong("ID", aId);
                pc.AddDateTime("NOW", DateTime.Now);
                DB.FillDataTable(DS.tblIsrNestIndustry, mSqlString, pc);

                pc = new ParameterCollection(DB);
                // Uses the same double validity filter as the industry query, joining RM_LIST on
                // IDREGION.
                mSqlString = "SELECT N.IDNESTREGION, L.IDLIST, L." + nameCol + " NAME " +
                             "FROM ID_NESTREGION N " +
                             "JOIN RM_LIST L ON (L.IDLIST = N.IDREGION AND @NOW BETWEEN L.VALIDFROM AND L.VALIDTO) " +
                             "WHERE N.IDNEST = @ID AND @NOW BETWEEN N.VALIDFROM AND N.VALIDTO";

                pc.AddLong("ID", aId);
                pc.AddDateTime("NOW", DateTime.Now);

                DB.FillDataTable(DS.tblIsrNestRegion, mSqlString, pc);

                // The overall result is the partner load's result. A false here means the other
                // tables were already filled.
                return LoadNestPartners(aId);
            }
            catch
            {
                // Any exception, including one from the header query, becomes a plain false with
                // no detail.
                return false;
            }
        }

        /// <summary>
        /// Metoda pro nahrání nestPartnera dle ID daného nestu
        /// </summary>
        /// <param name="aId">Id nestu</param>
        private Boolean LoadNestPartners(long aId)
        {
            try
            {
                // Cleared first so that a refresh after SaveNestPartners does not append copies of
                // the rows from the previous load.
                DS.tblIsrNestPartner.Clear();

                ParameterCollection pc = new ParameterCollection(DB);
                // DECODE chooses per row. Partner types 1 and 3 use NAME and IDENTNUMBER; type 4
                // applies the same choice to IDPARTNERTYPE2; every other type uses SURNAME, a
                // space, FIRSTNAME1 and IDENTIFICATIONNUMBER. For example, type 4 with
                // IDPARTNERTYPE2 equal to 2 yields the surname form.
                mSqlString = "SELECT N.IDNESTPARTNER, N.IDPARTNER, DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) AS PARTNERNAME, " +
                                    "DECODE(P.IDPARTNERTYPE, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, 4, DECODE(P.IDPARTNERTYPE2, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, P.IDENTIFICATIONNUMBER), P.IDENTIFICATIONNUMBER) AS PARTNERIDENT " +
                             "FROM ID_NESTPARTNER N JOIN RM_PARTNER P ON(P.IDPARTNER = N.IDPARTNER) " +
                             "WHERE N.IDNEST = @ID AND @NOW BETWEEN N.VALIDFROM AND N.VALIDTO";

                pc.AddLong("ID", aId);
                pc.AddDateTime("NOW", DateTime.Now);

                DB.FillDataTable(DS.tblIsrNestPartner, mSqlString, pc);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Method da ulozi this datasaet do nestu
        /// </summary>
        /// <returns></returns>
        [Obsolete ("Použijte metodu Save(Int64 aIdUser, string aUser)", true)]
        public override long Save()
        {
            // Always returns 0 and writes nothing. The Obsolete attribute with error set to true
            // turns any call into a compile error, so callers must use Save(long, string).
            return 0;
        }

        /// <summary>
        /// Inserts the header when DR.IDNEST is not positive and updates it otherwise. It returns
        /// the nest ID, or 0 when anything throws, and records aUser as creator or last editor.
        /// </summary>
        public long Save(long aIdUser, string aUser)
        {
            try
            {
                if (DR.IDNEST > 0)
                {
                    ParameterCollection pc = new ParameterCollection(DB);
                    // Only NAME and the edit audit columns change; CODE and the validity window
                    // keep their stored values.
                    mSqlString = "UPDATE id_nest SET NAME = @NAME,lastlyeditedby = @aUser, lastlyeditedat = @NOW WHERE idnest = @ID";

                    pc.AddString("NAME", DR.NAME);
                    pc.AddString("aUser", aUser);
                    pc.AddLong("ID", DR.IDNEST);
                    pc.AddDateTime("NOW", DateTime.Now);
                    DB.ExecuteNonQuery(mSqlString, pc);

                    // The ID is returned whether or not a row with that ID was found, because the
                    // affected row count is not examined.
                    return Convert.ToInt64(DR.IDNEST);
                }
                else
                {
                    ParameterCollection pc = new ParameterCollection(DB);
                    // A new nest takes its ID from id_nest_seq, gets CODE CORPNEST, and is valid
                    // from now until a fixed far-future date. RETURNING sends the new ID back
                    // through the output parameter.
                    mSqlString = "INSERT INTO id_nest (idnest, name, code, validfrom, validto, createdby, createdat) " +
                                 "VALUES (id_nest_seq.nextval, @NAME, 'CORPNEST', @NOW, to_date('31.12.2099', 'DD.MM.YYYY'), @aUser, @NOW)" +
                                 "RETURNING idnest into @ID";

                    pc.AddString("NAME", DR.NAME);
                    pc.AddDateTime("NOW", DateTime.Now);
                    pc.AddString("aUser", aUser);
                    // The ID parameter starts as null and is marked as output, so the driver fills
                    // it with the sequence value.
                    IDbDataParameter idNest = pc.AddLong("ID", null);
                    idNest.Direction = ParameterDirection.Output;
                    DB.ExecuteNonQuery(mSqlString, pc);
                    // Writing the ID back into DR lets the SaveNest* methods that follow key their
                    // rows on this nest. It also makes a second Save update the row instead of
                    // inserting another one.
                    DR.IDNEST = Convert.ToInt64(idNest.Value);

                    return DR.IDNEST;
                }
            }
            catch
            {
                // Failure is reported only as 0. DR.IDNEST keeps whatever value it had before the
                // failing statement.
                return 0;
            }
        }

        /// <summary>
        /// Method saves nest users
        /// </summary>
        /// <param name="aAddedUsers">Added users</param>
        /// <param name="aRemovedUsers">Removed users</param>
        /// <param name="aIdUser">User ID</param>
        /// <param name="aUser">User login</param>
        /// <returns></returns>
        public Boolean SaveNestUsers(DataTable aAddedUsers, DataTable aRemovedUsers, long aIdUser, string aUser)
        {
            try
            {
                // Removals run before additions. A user who is moved to another type in the same
                // call is first closed and then inserted again with a new window.
                if (aRemovedUsers != null && aRemovedUsers.Rows.Count > 0)
                {
                    // The UPDATE matches on IDUSER, not IDNESTUSER, so it closes every currently
                    // valid assignment of that user in this nest, whatever its type.
                    mSqlString = "UPDATE ID_NESTUSER " +
                                    "SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW " +
                                    "WHERE IDUSER = @IDNUSER AND IDNEST = @IDNEST AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                    foreach (DataRow dr in aRemovedUsers.Rows)
                    {
                        ParameterCollection pc = new ParameterCollection(DB);
                        pc.AddLong("IDNUSER", dr["IDUSER"]);
                        pc.AddLong("IDNEST", DR.IDNEST);
                        // VALIDTO is set one second before now, so from this moment the row falls
                        // outside the time filter that Load uses.
                        pc.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
                        pc.AddDateTime("NOW", DateTime.Now);
                        pc.AddString("U", aUser);

                        // ReturnCheck is given the affected row count and the expected value 1.
                        // Anything it throws is caught below and becomes false; rows already
                        // written in this call stay written, because no transaction is opened
                        // here.
                        jmsException.ReturnCheck(DB.ExecuteNonQuery(mSqlString, pc), 1, this);
                    }
                }

                if (aAddedUsers != null && aAddedUsers.Rows.Count > 0)
                {
                    // Each added row must supply IDNESTUSERTYPE and IDUSER. The new window runs
                    // from now to a fixed far-future date written in the SQL.
                    mSqlString = "INSERT INTO ID_NESTUSER (IDNESTUSER, IDNESTUSERTYPE, IDNEST, IDUSER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) VALUES " +
                                    "(ID_NESTUSER_SEQ.Nextval, @IDNUSERTYPE, @IDNEST, @IDNUSER, @NOW, TO_DATE('31.12.2099', 'DD.MM.YYYY'), @U, @NOW)";

                    foreach (DataRow dr in aAddedUsers.Rows)
                    {
                        ParameterCollection pc = new ParameterCollection(DB);
                        pc.AddLong("IDNUSERTYPE", dr["IDNESTUSERTYPE"]);
                        pc.AddLong("IDNEST", DR.IDNEST);
                        pc.AddLong("IDNUSER", dr["IDUSER"]);
                        pc.AddDateTime("NOW", DateTime.Now);
                        pc.AddString("U", aUser);

                        jmsException.ReturnCheck(DB.ExecuteNonQuery(mSqlString, pc), 1, this);
                    }
                }

                // DtNestUsers is not reloaded here, so the in-memory table still shows the state
                // of the last Load.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Method saves nest partners.
        /// </summary>
        /// <param name="aAddedPartners">Added Partners</param>
        /// <param name="aRemovedPartners">Removed Partners</param>
        /// <param name="aIdUser">User ID</param>
        /// <param name="aUser">User login</param>
        /// <returns></returns>
        public Boolean SaveNestPartners(DataTable aAddedPartners, DataTable aRemovedPartners, long aIdUser, string aUser)
        {
            try
            {
                if (aRemovedPartners != null && aRemovedPartners.Rows.Count > 0)
                {
                    // Uses the same closing scheme as the user method, matching on IDPARTNER; here
                    // the affected row count is not passed to any check.
                    mSqlString = "UPDATE ID_NESTPARTNER " +
                                    "SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW " +
                                    "WHERE IDPARTNER = @IDPARTNER AND IDNEST = @IDNEST AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                    foreach (DataRow dr in aRemovedPartners.Rows)
                    {
                        ParameterCollection pc = new ParameterCollection(DB);
                        pc.AddLong("IDPARTNER", dr["IDPARTNER"]);
                        pc.AddLong("IDNEST", DR.IDNEST);
                        pc.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
                        pc.AddString("U", aUser);
                        pc.AddDateTime("NOW", DateTime.Now);

                        DB.ExecuteNonQuery(mSqlString, pc);
                    }
                }

                if (aAddedPartners != null && aAddedPartners.Rows.Count > 0)
                {
                    // The upper validity bound comes from Lib.sMaxDate rather than from a literal
                    // in the SQL.
                    mSqlString = "INSERT INTO ID_NESTPARTNER (IDNESTPARTNER, IDNEST, IDPARTNER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
                                    "VALUES (ID_NESTPARTNER_SEQ.Nextval, @IDNEST, @IDPARTNER, @NOW, @MAXDATE, @U, @NOW)";

                    foreach (DataRow dr in aAddedPartners.Rows)
                    {
                        ParameterCollection pc = new ParameterCollection(DB);
                        pc.AddLong("IDNEST", DR.IDNEST);
                        pc.AddLong("IDPARTNER", dr["IDPARTNER"]);
                        pc.AddDateTime("MAXDATE", Lib.sMaxDate);
                        pc.AddString("U", aUser);
                        pc.AddDateTime("NOW", DateTime.Now);

                        DB.ExecuteNonQuery(mSqlString, pc);
                    }
                }

                // Reloads DtNestPartners so that new rows show the names and identifiers built by
                // the DECODE query. The reload's own result is not checked, and true is returned
                // regardless.
                LoadNestPartners(DR.IDNEST);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Method saves nest industries.
        /// </summary>
        /// <param name="aAddedIndustries">Added Industries</param>
        /// <param name="aRemovedIndustries">Removed Industries</param>
        /// <param name="aUser">User login</param>
        /// <returns></returns>
        public Boolean SaveNestIndustries(DataTable aAddedIndustries, DataTable aRemovedIndustries, string aUser)
        {
            // BeginTransaction's result decides whether the commit below runs. Rollback in the
            // catch does not depend on it.
            bool isInTransaction = DB.BeginTransaction();
            try
            {
                if (aRemovedIndustries != null && aRemovedIndustries.Rows.Count > 0)
                {
                    mSqlString = "UPDATE ID_NESTINDUSTRY " +
                                    "SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW " +
                                    "WHERE IDINDUSTRY = @REMOVED AND IDNEST = @IDNEST AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                    foreach (DataRow dr in aRemovedIndustries.Rows)
                    {
                        ParameterCollection pc = new ParameterCollection(DB);
                        // BEFORESEC and NOW come from separate DateTime.Now calls, so they differ
                        // by one second plus the ticks between the calls.
                        pc.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
                        pc.AddString("U", aUser);
                        // Rows are matched on IDLIST, which the Industries table exposes as the
                        // RM_LIST key.
                        pc.AddLong("REMOVED", dr["IDLIST"]);
                        pc.AddLong("IDNEST", DR.IDNEST);
                        pc.AddDateTime("NOW", DateTime.Now);

                        DB.ExecuteNonQuery(mSqlString, pc);
                    }
                }

                // Additions follow removals inside the same transaction, so removing and re-adding
                // one industry in a single call leaves one closed row and one open row.
                if (aAddedIndustries != null && aAddedIndustries.Rows.Count > 0)
                {
                    mSqlString = "INSERT INTO ID_NESTINDUSTRY (IDNESTINDUSTRY, IDNEST, IDINDUSTRY, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
                                    "VALUES (ID_NESTINDUSTRY_SEQ.Nextval, @IDNEST, @IDINDUSTRY, @NOW, @MAXDATE, @U, @NOW)";

                    foreach (DataRow dr in aAddedIndustries.Rows)
                    {
                        ParameterCollection pc = new ParameterCollection(DB);
                        pc.AddLong("IDNEST", DR.IDNEST);
                        pc.AddLong("IDINDUSTRY", dr["IDLIST"]);
                        pc.AddDateTime("MAXDATE", Lib.sMaxDate);
                        pc.AddString("U", aUser);
                        pc.AddDateTime("NOW", DateTime.Now);

                        DB.ExecuteNonQuery(mSqlString, pc);
                    }
                }

                if (isInTransaction)
                {
                    DB.CommitTransaction();
                }

                // Industries is not reloaded here, so it still reflects the last Load.
                return true;
            }
            catch (Exception ex)
            {
                // Unlike SaveNestUsers and SaveNestPartners, failure is rethrown rather than
                // returned as false, so callers must catch it.
                DB.RollbackTransaction();
                throw ex;
            }
        }

        /// <summary>
        /// Method saves nest regions.
        /// </summary>
        /// <param name="aAddedRegions">Added Regions</param>
        /// <param name="aRemovedRegions">Removed Regions</param>
        /// <param name="aUser">User login</param>
        /// <returns></returns>
        public Boolean SaveNestRegions(DataTable aAddedRegions, DataTable aRemovedRegions, string aUser)
        {
            // Mirrors SaveNestIndustries for ID_NESTREGION, with IDLIST mapped to IDREGION. The
            // same transaction and rethrow rules apply, and Regions is not reloaded.
            bool isInTransaction = DB.BeginTransaction();
            try
            {
                if (aRemovedRegions != null && aRemovedRegions.Rows.Count > 0)
                {
                    mSqlString = "UPDATE ID_NESTREGION " +
                                    "SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW " +
                                    "WHERE IDREGION = @REMOVED AND IDNEST = @IDNEST AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                    foreach (DataRow dr in aRemovedRegions.Rows)
                    {
                        ParameterCollection pc = new ParameterCollection(DB);
                        pc.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
                        pc.AddString("U", aUser);
                        pc.AddLong("REMOVED", dr["IDLIST"]);
                        pc.AddLong("IDNEST", DR.IDNEST);
                        pc.AddDateTime("NOW", DateTime.Now);

                        DB.ExecuteNonQuery(mSqlString, pc);
                    }
                }

                if (aAddedRegions != null && aAddedRegions.Rows.Count > 0)
                {
                    mSqlString = "INSERT INTO ID_NESTREGION (IDNESTREGION, IDNEST, IDREGION, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
                                    "VALUES (ID_NESTREGION_SEQ.Nextval, @IDNEST, @IDREGION, @NOW, @MAXDATE, @U, @NOW)";

                    foreach (DataRow dr in aAddedRegions.Rows)
                    {
                        ParameterCollection pc = new ParameterCollection(DB);
                        pc.AddLong("IDNEST", DR.IDNEST);
                        pc.AddLong("IDREGION", dr["IDLIST"]);
                        pc.AddDateTime("MAXDATE", Lib.sMaxDate);
                        pc.AddString("U", aUser);
                        pc.AddDateTime("NOW", DateTime.Now);

                        DB.ExecuteNonQuery(mSqlString, pc);
                    }
                }

                if (isInTransaction)
                {
                    DB.CommitTransaction();
                }

                return true;
            }
            catch (Exception ex)
            {
                DB.RollbackTransaction();
                throw ex;
            }
        }

        /// <summary>
        /// Static, so it needs no loaded nest. It returns IDNEST, NAME and two text columns that
        /// are filled for each nest found.
        /// </summary>
        public static DataTable SearchNest(DBLib aDB, string aSearchedName, string aLanguage)
        {
            DataTable dt = new DataTable();
            ParameterCollection pc = new ParameterCollection(aDB);
            // An asterisk typed by the user becomes the LIKE wildcard %, so "abc*" matches every
            // name starting with ABC in any case. Without an asterisk the match is exact apart
            // from case, and any % or _ in the input also act as LIKE wildcards.
            string mSqlString = "SELECT N.IDNEST, N.NAME, NULL AS INDUSTRY, NULL AS REGION FROM ID_NEST N WHERE UPPER(N.NAME) LIKE REPLACE(UPPER(@SN), '*', '%')";

            pc.AddString("SN", aSearchedName);

            aDB.FillDataTable(dt, mSqlString, pc);

            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // Each nest found costs two more queries, so a search returning 10 nests runs
                    // 21 queries in total.
                    dr["INDUSTRY"] = GetIndustries(aDB, Convert.ToInt64(dr["IDNEST"]), aLanguage);
                    dr["REGION"] = GetRegions(aDB, Convert.ToInt64(dr["IDNEST"]), aLanguage);
                }
            }

            return dt;
        }

        public static string GetIndustries(DBLib aDB, long aIdNest, string aLanguage)
        {
            string returnString = string.Empty;
            DataTable dt = new DataTable();
            ParameterCollection pc = new ParameterCollection(aDB);

            string nameCol = aLanguage == "CZ" ? "NAME" : "NAMEENG";

            // Uses the same language rule and validity filters as Load's industry query, but
            // returns names only.
            string mSqlString = "SELECT L." + nameCol + " NAME " +
                         "FROM ID_NESTINDUSTRY N " +
                         "JOIN RM_LIST L ON (L.IDLIST = N.IDINDUSTRY AND @NOW BETWEEN L.VALIDFROM AND L.VALIDTO) " +
                         "WHERE N.IDNEST = @IDNEST AND @NOW BETWEEN N.VALIDFROM AND N.VALIDTO";

            pc.AddLong("IDNEST", aIdNest);
            pc.AddDateTime("NOW", DateTime.Now);
            aDB.FillDataTable(dt, mSqlString, pc);

            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // A separator is added only once some text exists, so names A, B and C give
                    // "A, B, C", and no rows give an empty string. An empty first name would leave
                    // the next name without a separator.
                    if (returnString != string.Empty)
                    {
                        returnString += ", ";
                    }
                    returnString += dr["NAME"];
                }
            }

            return returnString;
        }

        public static string GetRegions(DBLib aDB, long aIdNest, string aLanguage)
        {
            string returnString = string.Empty;
            DataTable dt = new DataTable();
            ParameterCollection pc = new ParameterCollection(aDB);

            string nameCol = aLanguage == "CZ" ? "NAME" : "NAMEENG";

            // Same as GetIndustries, but reads ID_NESTREGION and joins RM_LIST on IDREGION.
            string mSqlString = "SELECT L." + nameCol + " NAME " +
                         "FROM ID_NESTREGION N " +
                         "JOIN RM_LIST L ON (L.IDLIST = N.IDREGION AND @NOW BETWEEN L.VALIDFROM AND L.VALIDTO) " +
                         "WHERE N.IDNEST = @IDNEST AND @NOW BETWEEN N.VALIDFROM AND N.VALIDTO";

            pc.AddLong("IDNEST", aIdNest);
            pc.AddDateTime("NOW", DateTime.Now);
            aDB.FillDataTable(dt, mSqlString, pc);

            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    if (returnString != string.Empty)
                    {
                        returnString += ", ";
                    }
                    returnString += dr["NAME"];
                }
            }

            return returnString;
        }
    }
}
