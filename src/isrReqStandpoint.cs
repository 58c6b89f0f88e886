/*
 * Models a requested standpoint on a document: a request text and date, a response text and date,
 * the requesting and responding user ids, and a link to an approval procedure. The values are kept
 * as untyped fields, filled from stored properties by Load and written back through SaveProperty.
 * SaveRequest creates the first item in a transaction, stores the request properties and adds a
 * type-3 folder-user assignment for each addressed user. AcceptRequest and SaveResponse write
 * properties to the whole clone chain through SaveResponseProperty and then end type-3
 * assignments, and SaveResponseTransit only writes the text. GetIdRespondent reports a single
 * active assignment, and the static methods list a document's standpoints, find a user's required
 * standpoint and list the resolution codes.
 */
using System;
using System.Reflection;
using System.Data;
using cz.belletix.db;
using log4net;

namespace cz.belletix.ISRCorporateBase
{
	/// \date    16.12.2015
	/// \version 1.0
	/// \brief   Třída reprezentuje vyžádané stanovisko v aplikaci ISR
	public class isrReqStandpoint : isrDocumentItem
	{

		/// <summary>
		/// Shared class logger, written to only by GetRequiredStandpointForUser when its lookup
		/// throws.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
        /// <summary>
        /// The backing fields are typed Object so that they can hold null for an unset value, or
        /// whatever GetMyProperty returns, and pass it unchanged to SaveProperty.
        /// </summary>
        private Object mRequest = null; //Požadavek na stanovisko definovaný uživatelem
        private Object mResponse = null; //Odpověď na požadavek - zapisuje odpovídající uživatel
        private Object mRequestDate = null; //Datum požadavku
        private Object mResponseDate = null; //Datum odpovědi
        private Object mIdUserRequesting = null; //Vyžadující uživatel
        private Object mIdUserRespondent = null; //Odpovědající uživatel
        /// <summary>
        /// Load does not read this field; it is set only through IdApprovalProcedure and used by
        /// SaveRequest.
        /// </summary>
        private Object mIdApprovalProcedure = null; //Odkaz na bezpečný postup k instanci dokumentu

		#region Public properties 

		/// \date    01.02.2015
		/// \version 1.0
		/// \brief   Vrací nebo nastavuje text požadavku na stanovisko definovaný uživatelem
        public string StandpointRequest
        {
            get
            {
                // An unset request reads as an empty string, never null; otherwise the stored
                // value's ToString is returned.
                return mRequest == null ? string.Empty : mRequest.ToString();
            }
            set { 
                mRequest = value; 
            }
        }

        /// \date    01.02.2015
        /// \version 1.0
        /// \brief   Vrací nebo nastavuje odpověď 
        public string StandpointResponse
        {
            get {
                return mResponse == null ? string.Empty : mResponse.ToString();
            }
            set { 
                mResponse = value; 
            }
        }

        /// \date    01.02.2015
        /// \version 1.0
        /// \brief   Vrací nebo nastavuje datum požadavku 
        public Object RequestDate
        {
            get { return mRequestDate; }
            set { mRequestDate = value; }
        }

        /// \date    01.02.2015
        /// \version 1.0
        /// \brief   Vrací nebo nastavuje datum odpovědi (zpracování požadavku) 
        public Object ResponseDate
        {
            get { return mResponseDate; }
            set { mResponseDate = value; }
        }

        /// \date    01.02.2015
        /// \version 1.0
        /// \brief   Vrací nebo nastavuje id vyžadujícího uživatele 
        public Object IdUserRequesting
        {
            get { return mIdUserRequesting; }
            set { mIdUserRequesting = value; }
        }

        /// \date    01.02.2015
        /// \version 1.0
        /// \brief   Vrací nebo nastavuje id odpovídajícího uživatele 
        public Object IdUserRespondent
        {
            get { return mIdUserRespondent; }
            set { mIdUserRespondent = value; }
        }


        /// \date    02.02.2015
        /// \version 1.0
        /// \brief   Vrací nebo nastavuje id bezpečného postupu 
        public Int64 IdApprovalProcedure
        {
            get
            {
                // Int64.MinValue is the sentinel for an unset procedure; SaveRequest writes the
                // link only when the value is above zero, so both the sentinel and 0 skip it.
                return mIdApprovalProcedure == null ? Int64.MinValue : Convert.ToInt64(mIdApprovalProcedure);
            }
            // The setter boxes the long, so once assigned the getter never returns the sentinel,
            // even for 0.
            set { mIdApprovalProcedure = value; }
        }

		#endregion
        
		#region Constructors

		/// \date    16.12.2015
		/// \version 1.0
		/// \brief   Konstruktor pro nové stanovisko
		/// \param   aDB - databázový objekt
		public isrReqStandpoint(DBLib aDB)
			: base(aDB)
		{
			// Only the constructor for a new standpoint calls createNewDsRow; the constructor with
			// an id leaves its setup to the base constructor.
			this.createNewDsRow();
		}

		/// \date    03.02.2016
		/// \version 1.0
		/// \brief   Konstruktor pro existující záznamem v bázi dat
		/// \param   aDB - databázový objekt
		public isrReqStandpoint(DBLib aDB, long aID)
			: base(aDB, aID)
		{
		}

		#endregion

		#region Public methodes
		
		/// \date    01.02.2016
		/// \version 1.0
		/// \brief   Načte prvek z databáze
		/// \param   aId - id načítaného prvku
		public override bool Load(long aId)
		{
			// The fields are refreshed only when base.Load succeeds; on false they keep their
			// previous values.
			if (base.Load(aId))
			{
                mRequest = this.GetMyProperty("REQUESTTEXT", PROPERTYVALUETYPE_TEXT);
                mResponse = this.GetMyProperty("RESPONSETEXT", PROPERTYVALUETYPE_TEXT);
                mRequestDate = this.GetMyProperty("REQUESTDATE", PROPERTYVALUETYPE_DATE);
                mResponseDate = this.GetMyProperty("RESPONSEDATE", PROPERTYVALUETYPE_DATE);
                mIdUserRequesting = this.GetMyProperty("IDUSERREQUESTING", PROPERTYVALUETYPE_LONG);
                mIdUserRespondent = this.GetMyProperty("IDUSERRESPONDENT", PROPERTYVALUETYPE_LONG);
				return true;
			}
			else
			{
				return false;
			}
		}

        /// \date    04.02.2016
        /// \version 1.0
        /// \brief   Uloží odpověď do všech verzí stanoviska a ukončí platnost přiřazení řešitelů
        public void SaveResponse(long aIdUser, string aUser){
			// Response text and date are written to every item in the clone chain of this item,
			// not only to this one, so any version loaded later shows the answer.
			isrReqStandpoint.SaveResponseProperty(DB, mID, "RESPONSETEXT", mResponse, PROPERTYVALUETYPE_TEXT);
            isrReqStandpoint.SaveResponseProperty(DB, mID, "RESPONSEDATE", mResponseDate, PROPERTYVALUETYPE_DATE);
		   // Ends every type-3 assignment active now across the chain by moving VALIDTO to one
		   // second in the past, so later queries using @NOW BETWEEN VALIDFROM AND VALIDTO no
		   // longer find them. The first CONNECT BY walks items cloned from this one, the second
		   // walks the items it was cloned from, and UNION merges both and drops the start item's
		   // duplicate.
		   mSqlString = "UPDATE RM_FOLDERUSER SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW " +
							"WHERE IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM " +
							"START WITH IDDOCUMENTITEM = @IDDI CONNECT BY PRIOR IDDOCUMENTITEM = IDDOCUMENTITEMCLONEDFROM " +
							"UNION SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM " +
							"START WITH IDDOCUMENTITEM = @IDDI CONNECT BY PRIOR IDDOCUMENTITEMCLONEDFROM = IDDOCUMENTITEM) " +
							"AND IDFOLDERUSERTYPE = 3 AND @NOW BETWEEN VALIDFROM AND VALIDTO";
		   ParameterCollection cmd_param = new ParameterCollection(DB);
           cmd_param.AddLong("IDDI", mID);
		   cmd_param.AddString("U", aUser);
		   cmd_param.AddDateTime("NOW", System.DateTime.Now);
		   // NOW and BEFORESEC come from two separate DateTime.Now reads; for example NOW 10:00:00
		   // gives VALIDTO 09:59:59, which lies before the reading time used by later checks.
		   cmd_param.AddDateTime("BEFORESEC", System.DateTime.Now.AddSeconds(-1));
		   DB.ExecuteNonQuery(mSqlString, cmd_param);
        }

        /// \date    04.02.2016
        /// \version 1.0
        /// \brief   Uloží text odpovědi do všech verzí stanoviska
        public void SaveResponseTransit(long aIdUser, string aUser)
        {
            isrReqStandpoint.SaveResponseProperty(DB, mID, "RESPONSETEXT", mResponse, PROPERTYVALUETYPE_TEXT);
        }

        /// \date    04.02.2016
        /// \version 1.0
        /// \brief   Uloží informaci o přijmutí odpvědní osoby a zruší stanovisko ostatním uživatelům, kteří jim byli určeni
        public void AcceptRequest(long aIdUser, string aUser)
        {
            // Only the respondent id is propagated here; texts and dates stay as they are.
            isrReqStandpoint.SaveResponseProperty(DB, mID, "IDUSERRESPONDENT", mIdUserRespondent, PROPERTYVALUETYPE_LONG);
            // Same chain-wide expiry as in SaveResponse, except that IDUSER <> @IDU keeps the
            // accepting user's assignment active. Each other addressed user loses the standpoint,
            // and GetIdRespondent can then find the one remaining row.
            mSqlString = "UPDATE RM_FOLDERUSER SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW " +
                            "WHERE IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM " +
                            "START WITH IDDOCUMENTITEM = @IDDI CONNECT BY PRIOR IDDOCUMENTITEM = IDDOCUMENTITEMCLONEDFROM " +
                            "UNION SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM " +
                            "START WITH IDDOCUMENTITEM = @IDDI CONNECT BY PRIOR IDDOCUMENTITEMCLONEDFROM = IDDOCUMENTITEM) " +
                            "AND IDFOLDERUSERTYPE = 3 AND IDUSER <> @IDU AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            ParameterCollection cmd_param = new ParameterCollection(DB);
            cmd_param.AddLong("IDDI", mID);
            cmd_param.AddLong("IDU", aIdUser);
            cmd_param.AddString("U", aUser);
            cmd_param.AddDateTime("NOW", System.DateTime.Now);
            cmd_param.AddDateTime("BEFORESEC", System.DateTime.Now.AddSeconds(-1));
            DB.ExecuteNonQuery(mSqlString, cmd_param);
        }
        
        /// \date    04.02.2016
        /// \version 1.0
        /// \brief   Vrací id uživatele, který řeší aktuální verzi stanoviska
        public Object GetIdRespondent()
        {
            // Reads the users with an active type-3 assignment anywhere in the clone chain.
            mSqlString = "SELECT IDUSER FROM RM_FOLDERUSER " +
                            "WHERE IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM " +
                            "START WITH IDDOCUMENTITEM = @IDDI CONNECT BY PRIOR IDDOCUMENTITEM = IDDOCUMENTITEMCLONEDFROM " +
                            "UNION SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM " +
                            "START WITH IDDOCUMENTITEM = @IDDI CONNECT BY PRIOR IDDOCUMENTITEMCLONEDFROM = IDDOCUMENTITEM) " +
                            "AND IDFOLDERUSERTYPE = 3 AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            ParameterCollection cmd_param = new ParameterCollection(DB);
            cmd_param.AddLong("IDDI", mID);
            cmd_param.AddDateTime("NOW", System.DateTime.Now);
            DataTable tmpDT = new DataTable();
            DB.FillDataTable(tmpDT, mSqlString, cmd_param);
            // A user id is returned only for exactly one active row; none or several give null.
            // For example, after SaveRequest addressed "42,57" this returns null until
            // AcceptRequest leaves only one of them active.
            return tmpDT.Rows.Count == 1 ? tmpDT.Rows[0]["IDUSER"] : null;
        }
        
        /// \date    04.02.2016
        /// \version 1.0
        /// \brief   Zjistí, zda je uživatel označen jako žešitel stanoviska
        public bool IsUserRespondent(long aIdUser)
        {
            Object tmp = GetIdRespondent();
            // A null result (no single active respondent) always yields false; otherwise the ids
            // are compared as Int64.
            return tmp == null || Convert.ToInt64(tmp) != aIdUser ? false : true;
        }		
        
        /// \date    04.02.2016
        /// \version 1.0
        /// \brief   Uloží I verzi stanoviska
        public Int64 SaveRequest(string aAddressedUsers, long aIdUser, string aUser)
        {
            // Item, properties, assignments and procedure link are written in one transaction, so
            // a failure at any step rolls all of them back.
            DB.BeginTransaction();
            try
            {
                // The item type code must be set before base.Save so the new item is stored with
                // it.
                this.IdDocumentItemType = 101401;
				// base.Save returns the new item's id in state INPROCESS; that id, not mID, keys
				// the assignment rows and the procedure update below.
				Int64 tmpID = base.Save("INPROCESS", aIdUser, aUser);
                this.SaveProperty("REQUESTTEXT", mRequest, PROPERTYVALUETYPE_TEXT);
				this.SaveProperty("REQUESTDATE", mRequestDate, PROPERTYVALUETYPE_DATE);
                this.SaveProperty("IDUSERREQUESTING", mIdUserRequesting, PROPERTYVALUETYPE_LONG);
                // A single id with no comma fixes the respondent at once. For "42", respondent 42
                // is stored. For "42,57" no respondent is stored, and one of them must be fixed
                // later through AcceptRequest. A null list throws here, and an empty one fails the
                // conversion below, both rolling back.
                if (aAddressedUsers.IndexOf(',') == -1)
                {
                    mIdUserRespondent = Convert.ToInt64(aAddressedUsers);
                    this.SaveProperty("IDUSERRESPONDENT", mIdUserRespondent, PROPERTYVALUETYPE_LONG);
                }
                string[] tmpUserIds = aAddressedUsers.Split(',');
                for (int i = 0; i < tmpUserIds.Length; i++)
                {
                    // Each entry is parsed to Int64 and written back in invariant form before
                    // being joined into the IN list. Surrounding spaces such as " 57" are accepted
                    // by the parse, and a non-numeric entry throws FormatException, which rolls
                    // back.
                    tmpUserIds[i] = Convert.ToInt64(tmpUserIds[i]).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                // One active type-3 assignment is inserted per listed id that exists in RM_USER,
                // valid from now until Lib.sMaxDate. Ids missing from RM_USER produce no row and
                // no error.
                mSqlString = "INSERT INTO RM_FOLDERUSER " +
								"(IDFOLDERUSER, IDUSER, IDFOLDER, IDFOLDERUSERTYPE, IDDOCUMENT, IDDOCUMENTITEM, " +
								"VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
								"SELECT RM_FOLDERUSER_SEQ.NEXTVAL, IDUSER, @IDFOLDER, 3, @IDDOC, @IDDI, @NOW, @MAXDATE, @U, @NOW " +
								"FROM RM_USER WHERE IDUSER IN (" + String.Join(",", tmpUserIds) + ")";
                ParameterCollection cmd_param = new ParameterCollection(DB);
                // The assignment is attached to the folder of the standpoint's document.
                cmd_param.AddLong("IDFOLDER", isrFolder.GetIdFolderOfDocument(DB, IdDocument));
                cmd_param.AddLong("IDDOC", IdDocument);
                cmd_param.AddLong("IDDI", tmpID);
                cmd_param.AddDateTime("NOW", System.DateTime.Now);
				cmd_param.AddDateTime("MAXDATE", Lib.sMaxDate);
                cmd_param.AddString("U", aUser);
                DB.ExecuteNonQuery(mSqlString, cmd_param);
                // The link to the approval procedure is written only for a positive id.
                if (IdApprovalProcedure > 0)
                {
                    mSqlString = "UPDATE RM_DOCUMENTITEMEX SET IDAPPROVALPROCEDURE = @IDAP WHERE IDDOCUMENTITEM = @ID";
                    cmd_param = new ParameterCollection(DB);
                    cmd_param.AddLong("ID", tmpID);
                    cmd_param.AddLong("IDAP", IdApprovalProcedure);
                    DB.ExecuteNonQuery(mSqlString, cmd_param);
                }
                DB.CommitTransaction();
                return tmpID;
            }
            catch (Exception e)
            {
                DB.RollbackTransaction();
                // The original exception travels as the inner exception, and its message is
                // repeated on the new one.
                throw new Exception(e.Message, e);
            }
        }

        /// \date    04.02.2016
        /// \version 1.0
        /// \brief   Vrací do DataTable rozhodnutí
        public static DataTable GetResolutionList(DBLib aDb)
        {
			DataTable tmpDT = new DataTable();
			// Only the Y and N decisions are returned, ordered by code.
			string tmpSqlString = @"SELECT CODE, NAME FROM RM_STANDPOINTAGREE WHERE CODE IN ('Y','N') ORDER BY CODE";
			aDb.FillDataTable(tmpDT, tmpSqlString, null);
            return tmpDT;
        }

        /// \date    04.02.2016
        /// \version 1.0
        /// \brief   Vrací do DataTable stanoviska dokumentu
        public static DataTable GetStandpoints(DBLib aDb, long aIdDocument, long aIdApprovalProcedure)
		{
			DataTable tmpDT = new DataTable();
			// Each column reads the property value that is valid now for the item. Texts are cut
			// to their first 50 characters, since Oracle treats SUBSTR start 0 as 1. Names are
			// built as SURNAME, a space, then FIRSTNAME. Rows are limited to the given document
			// and approval procedure and are ordered by request date.
			string tmpSqlString = @"SELECT DI.IDDOCUMENTITEM,
								SUBSTR((SELECT TEXTVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'REQUESTTEXT')),0,50) AS REQUESTTEXT,
								SUBSTR((SELECT TEXTVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'RESPONSETEXT')),0,50) AS RESPONSETEXT,
								(SELECT DATEVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'REQUESTDATE')) AS REQUESTDATE,
								(SELECT DATEVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'RESPONSEDATE')) AS RESPONSEDATE,
								(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDUSERREQUESTING')) AS IDUSERREQUESTING,
								(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDUSERRESPONDENT')) AS IDUSERRESPONDENT,
								(SELECT SURNAME FROM RM_USER WHERE IDUSER = (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDUSERREQUESTING'))) || ' ' || (SELECT FIRSTNAME FROM RM_USER WHERE IDUSER = (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDUSERREQUESTING'))) AS REQUESTINGUSERNAME,
								(SELECT SURNAME FROM RM_USER WHERE IDUSER = (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDUSERRESPONDENT'))) || ' ' || (SELECT FIRSTNAME FROM RM_USER WHERE IDUSER = (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDUSERRESPONDENT'))) AS RESPONDENTUSERNAME,
								RM_DOCUMENT_PKG.GetStandpointRespondentNames(DI.IDDOCUMENTITEM, 40, @NOW) AS RESPONDENTS
								FROM RM_DOCUMENTITEM DI JOIN RM_DOCUMENTITEMEX DIX ON (DIX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
								WHERE DI.IDDOCUMENT = @IDDOC AND DIX.IDAPPROVALPROCEDURE = @IDAP
								ORDER BY REQUESTDATE";
            ParameterCollection cmd_param = new ParameterCollection(aDb);
            cmd_param.AddLong("IDDOC", aIdDocument);
            cmd_param.AddLong("IDAP", aIdApprovalProcedure);
            cmd_param.AddDateTime("NOW", System.DateTime.Now);
            aDb.FillDataTable(tmpDT, tmpSqlString, cmd_param);
            isrReqStandpoint tmpStandpointObj;
            // Each row loads a standpoint object and runs GetIdRespondent, so the list costs extra
            // queries per row.
            foreach(DataRow row in tmpDT.Rows){
                tmpStandpointObj = new isrReqStandpoint(aDb, Convert.ToInt64(row["IDDOCUMENTITEM"]));
                // With no respondent id, Oracle's || treats the NULL name parts as empty and
                // yields a single space, which Trim reduces to empty, so the else branch applies.
                if(row["RESPONDENTUSERNAME"].ToString().Trim() != string.Empty){
                    // A respondent who still has a single active assignment is shown as working on
                    // it, and the response text is blanked. Once SaveResponse has ended the
                    // assignments, the name and response are shown unchanged.
                    if(tmpStandpointObj.GetIdRespondent() != null) {
                        row["RESPONDENTUSERNAME"] = "řeší " + row["RESPONDENTUSERNAME"].ToString();
                        row["RESPONSETEXT"] = string.Empty;
                    }
                }
                else {
                    // With no respondent chosen yet, the text lists the addressed users from
                    // RM_DOCUMENT_PKG.GetStandpointRespondentNames.
                    row["RESPONDENTUSERNAME"] = "vyžádáno od " + row["RESPONDENTS"];
                }
            }
            return tmpDT;
        }
		/// \date    11.04.2016
		/// \version 1.0
		/// \brief   Metoda vrací ID požadovaného stanoviska pro uživatele
		/// \param   aIdFolder ID složky dokumentu
		/// \param   aIdUser ID uživatele
		public static Int64 GetRequiredStandpointForUser(DBLib aDb, long aIdFolder, long aIdUser)
		{
            // Any failure in the lookup is logged and reported as Int64.MinValue instead of being
            // thrown.
            try{
			    String tmpSqlString = @"SELECT IDDOCUMENTITEM FROM RM_FOLDERUSER 
										 WHERE IDFOLDER = @IDFOLDER AND IDUSER = @IDUSER AND IDFOLDERUSERTYPE = 3 
										 AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			    ParameterCollection cmd_param = new ParameterCollection(aDb);
			    cmd_param.AddLong("IDFOLDER", aIdFolder);
			    cmd_param.AddLong("IDUSER", aIdUser);
			    cmd_param.AddDateTime("NOW", System.DateTime.Now);
			    // The item id found for the user's active type-3 assignment in the folder is
			    // passed to isrDocumentItem.GetNewestIdDocumentItem, and that result is returned.
			    return isrDocumentItem.GetNewestIdDocumentItem(aDb, aDb.GetLongResult(tmpSqlString, cmd_param));
            }
            catch (Exception exc)
            {
                log.Error(exc);
                return Int64.MinValue;
            }
		}
		/// \date    05.04.2016
		/// \version 1.0
		/// \brief   Metoda uloží danou property v celém řetezci starší instance
		/// \param   aDb databázový objekt
		/// \param   aIdDocumentItem id prvku dokumentu
		/// \param   aPropertyCode kód vlastnosti
		/// \param   aValue hodnota vlastnosti
		/// \param   aPropertyValueType typ hodnoty vlastnosti
		public static void SaveResponseProperty(DBLib aDb, long aIdDocumentItem, string aPropertyCode, Object aValue, string aPropertyValueType)
		{
			// Collects the start item, every item cloned from it and every item it was cloned
			// from. Each CONNECT BY branch includes the start item, and UNION removes the
			// duplicate.
			String tmpSqlString = "SELECT IDDOCUMENTITEM " +
						"FROM RM_DOCUMENTITEM " +
						"START WITH IDDOCUMENTITEM = @ID " +
						"CONNECT BY PRIOR IDDOCUMENTITEM = IDDOCUMENTITEMCLONEDFROM " +
						"UNION " +
						"SELECT IDDOCUMENTITEM " +
						"FROM RM_DOCUMENTITEM " +
						"START WITH IDDOCUMENTITEM = @ID " +
						"CONNECT BY PRIOR IDDOCUMENTITEMCLONEDFROM = IDDOCUMENTITEM";
			ParameterCollection cmd_param = new ParameterCollection(aDb);
			cmd_param.AddLong("ID", aIdDocumentItem);
			DataTable tmpDT = new DataTable();
			aDb.FillDataTable(tmpDT, tmpSqlString, cmd_param);
			isrReqStandpoint tmpItem;
			// Each item in the chain is constructed from its id and gets the same property value;
			// these writes run in no transaction opened here.
			foreach (DataRow row in tmpDT.Rows)
			{
				tmpItem = new isrReqStandpoint(aDb, Convert.ToInt64(row["IDDOCUMENTITEM"]));
				tmpItem.SaveProperty(aPropertyCode, aValue, aPropertyValueType);
			}
		}

		#endregion
	}
}
