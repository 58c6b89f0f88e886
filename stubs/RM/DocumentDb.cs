// Stand-in for the web application's document data layer (RM.DocumentDb): documents of a folder
// (RM_DOCUMENT, RM_DOCINFOLDER) with their state history (RM_DOCUMENTSTATE), as isrDocument writes
// them. Approving sets the state APPROVED; cloning puts a new INPROCESS version with copies of the
// items (RM_DOCUMENTITEM, RM_DOCUMENTITEMEX) and of their collateral-sheet relations in the place
// of the document in its folders and its steps' outputs.
using System;
using System.Collections.Generic;
using System.Data;
using Oracle.DataAccess.Client;

namespace RM
{
    /// <summary>
    /// Document rows change by closing the open row a second before now and adding one valid to
    /// RmSql.MaxDate, in SetState as in CloneDocument's folder and step-output links; a user id of
    /// 0 or less is stored as null. CloneDocument reads the document before its transaction and
    /// throws when it is missing; a null VERSION gives the copy version 2. It maps each copied
    /// item's old id to its new id, clears MARKED on the copied extension rows, and copies every
    /// relation that names an old item with the new item in its place.
    /// </summary>
    public static class DocumentDb
    {
        /// <summary>Sets the document APPROVED, acting as the signed-in user; nothing for a null
        /// id.</summary>
        public static void ApproveDocument(OracleConnection aConnection, object aIdDocument)
        {
            if (aIdDocument == null || aIdDocument == DBNull.Value)
                return;
            SetState(aConnection, Convert.ToInt64(aIdDocument), "APPROVED", RmSql.CurrentIdUser(), RmSql.CurrentUser(), DateTime.Now);
        }

        /// <summary>Makes a new INPROCESS version of the document that replaces it in its
        /// folders; returns its id.</summary>
        public static int CloneDocument(OracleConnection aConnection, int aIdDocument)
        {
            DateTime lNow = DateTime.Now;
            long lIdUser = RmSql.CurrentIdUser();
            string lUser = RmSql.CurrentUser();
            DataTable lDocument = RmSql.Table(aConnection, "SELECT * FROM RM_DOCUMENT WHERE IDDOCUMENT = :ID", "ID", aIdDocument);
            if (lDocument.Rows.Count == 0)
                throw new Exception("Document " + aIdDocument + " not found.");
            long lIdNew = 0;
            RmSql.InTransaction(aConnection, () =>
            {
                lIdNew = RmSql.NextVal(aConnection, "RM_DOCUMENT_SEQ");
                object lVersion = lDocument.Rows[0]["VERSION"];
                RmSql.CopyRow(aConnection, "RM_DOCUMENT", lDocument.Rows[0], "IDDOCUMENT", lIdNew, "IDDOCUMENTCLONEDFROM", aIdDocument,
                    "VERSION", (lVersion == DBNull.Value ? 1 : Convert.ToInt32(lVersion)) + 1, "ISSUED", lNow,
                    "IDUSERCREATEDBY", lIdUser, "CREATEDBY", lUser, "CREATEDAT", lNow, "IDUSEREDITEDBY", null, "LASTLYEDITEDBY", null, "LASTLYEDITEDAT", null);
                SetState(aConnection, lIdNew, "INPROCESS", lIdUser, lUser, lNow);

                // Items that are not cancelled, their extension rows and their relations.
                Dictionary<long, long> lItems = new Dictionary<long, long>();
                DataTable lItemRows = RmSql.Table(aConnection, "SELECT * FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = :ID " +
                    "AND NVL(IDDOCUMENTITEMSTATETYPE, 0) <> (SELECT IDDOCUMENTITEMSTATETYPE FROM RM_DOCUMENTITEMSTATETYPE WHERE CODE = 'CANCELED') ORDER BY ORDERNUM, IDDOCUMENTITEM",
                    "ID", aIdDocument);
                foreach (DataRow lItem in lItemRows.Rows)
                {
                    long lIdItem = Convert.ToInt64(lItem["IDDOCUMENTITEM"]);
                    long lIdNewItem = RmSql.NextVal(aConnection, "RM_DOCUMENTITEM_SEQ");
                    lItems[lIdItem] = lIdNewItem;
                    RmSql.CopyRow(aConnection, "RM_DOCUMENTITEM", lItem, "IDDOCUMENTITEM", lIdNewItem, "IDDOCUMENT", lIdNew, "IDDOCUMENTITEMCLONEDFROM", lIdItem,
                        "IDUSERCREATEDBY", lIdUser, "CREATEDBY", lUser, "CREATEDAT", lNow, "IDUSEREDITEDBY", null, "LASTLYEDITEDBY", null, "LASTLYEDITEDAT", null);
                    DataTable lEx = RmSql.Table(aConnection, "SELECT * FROM RM_DOCUMENTITEMEX WHERE IDDOCUMENTITEM = :ID", "ID", lIdItem);
                    if (lEx.Rows.Count > 0)
                        RmSql.CopyRow(aConnection, "RM_DOCUMENTITEMEX", lEx.Rows[0], "IDDOCUMENTITEM", lIdNewItem, "MARKED", null);
                }
                foreach (KeyValuePair<long, long> lPair in lItems)
                {
                    RmSql.Execute(aConnection, "INSERT INTO RM_LIMITCOLLATERALREL (IDLIMITCOLLATERALREL, IDDOCUMENTITEMLIMIT, IDDOCUMENTITEMCOLL, CREATEDAT) " +
                        "SELECT RM_LIMITCOLLATERALREL_SEQ.NEXTVAL, :NEWID, IDDOCUMENTITEMCOLL, :NOW FROM RM_LIMITCOLLATERALREL WHERE IDDOCUMENTITEMLIMIT = :ID",
                        "NEWID", lPair.Value, "NOW", lNow, "ID", lPair.Key);
                    RmSql.Execute(aConnection, "INSERT INTO RM_LIMITCOLLATERALREL (IDLIMITCOLLATERALREL, IDDOCUMENTITEMLIMIT, IDDOCUMENTITEMCOLL, CREATEDAT) " +
                        "SELECT RM_LIMITCOLLATERALREL_SEQ.NEXTVAL, IDDOCUMENTITEMLIMIT, :NEWID, :NOW FROM RM_LIMITCOLLATERALREL WHERE IDDOCUMENTITEMCOLL = :ID",
                        "NEWID", lPair.Value, "NOW", lNow, "ID", lPair.Key);
                }

                // The new version takes the place of the document in its folders.
                DataTable lFolders = RmSql.Table(aConnection, "SELECT IDFOLDER FROM RM_DOCINFOLDER WHERE IDDOCUMENT = :ID AND :NOW BETWEEN VALIDFROM AND VALIDTO",
                    "ID", aIdDocument, "NOW", lNow);
                RmSql.Execute(aConnection, "UPDATE RM_DOCINFOLDER SET VALIDTO = :BEFORESEC, LASTLYEDITEDBY = :U, LASTLYEDITEDAT = :NOW WHERE IDDOCUMENT = :ID AND :NOW BETWEEN VALIDFROM AND VALIDTO",
                    "BEFORESEC", lNow.AddSeconds(-1), "U", lUser, "NOW", lNow, "ID", aIdDocument);
                foreach (DataRow lFolder in lFolders.Rows)
                    AddToFolder(aConnection, Convert.ToInt64(lFolder["IDFOLDER"]), lIdNew, lUser, lNow);
                // And in the outputs of its steps.
                RmSql.Execute(aConnection, "INSERT INTO RM_STEPOUTPUT (IDSTEPOUTPUT, IDSTEP, IDDOCUMENT, IDDOCUMENTSTATETYPE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
                    "SELECT RM_STEPOUTPUT_SEQ.NEXTVAL, IDSTEP, :NEWID, IDDOCUMENTSTATETYPE, :NOW, :MAXDATE, :U, :NOW FROM RM_STEPOUTPUT WHERE IDDOCUMENT = :ID AND :NOW BETWEEN VALIDFROM AND VALIDTO",
                    "NEWID", lIdNew, "NOW", lNow, "MAXDATE", RmSql.MaxDate, "U", lUser, "ID", aIdDocument);
                RmSql.Execute(aConnection, "UPDATE RM_STEPOUTPUT SET VALIDTO = :BEFORESEC WHERE IDDOCUMENT = :ID AND :NOW BETWEEN VALIDFROM AND VALIDTO",
                    "BEFORESEC", lNow.AddSeconds(-1), "ID", aIdDocument, "NOW", lNow);
            });
            return Convert.ToInt32(lIdNew);
        }

        /// <summary>Creates an INPROCESS document of the type in the folder.</summary>
        internal static long CreateDocument(OracleConnection aConnection, long aIdFolder, long aIdDocumentType, long aIdPartner, long aIdUser, string aUser, DateTime aNow)
        {
            long lIdDocument = RmSql.NextVal(aConnection, "RM_DOCUMENT_SEQ");
            RmSql.Execute(aConnection, "INSERT INTO RM_DOCUMENT (IDDOCUMENT, IDDOCUMENTTYPE, IDPARTNER, NAME, VERSION, ISSUED, MANUALLYCREATED, IDUSERCREATEDBY, CREATEDBY, CREATEDAT) " +
                "SELECT :ID, IDDOCUMENTTYPE, :IDP, NAME, 1, :NOW, 'N', :IDUSER, :U, :NOW FROM RM_DOCUMENTTYPE WHERE IDDOCUMENTTYPE = :IDTYPE",
                "ID", lIdDocument, "IDP", aIdPartner > 0 ? (object)aIdPartner : null, "NOW", aNow, "IDUSER", aIdUser, "U", aUser, "IDTYPE", aIdDocumentType);
            SetState(aConnection, lIdDocument, "INPROCESS", aIdUser, aUser, aNow);
            AddToFolder(aConnection, aIdFolder, lIdDocument, aUser, aNow);
            return lIdDocument;
        }

        private static void AddToFolder(OracleConnection aConnection, long aIdFolder, long aIdDocument, string aUser, DateTime aNow)
        {
            RmSql.Execute(aConnection, "INSERT INTO RM_DOCINFOLDER (IDDOCINFOLDER, IDFOLDER, IDDOCUMENT, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
                "VALUES (RM_DOCINFOLDER_SEQ.NEXTVAL, :IDF, :IDD, :NOW, :MAXDATE, :U, :NOW)",
                "IDF", aIdFolder, "IDD", aIdDocument, "NOW", aNow, "MAXDATE", RmSql.MaxDate, "U", aUser);
        }

        /// <summary>Puts the document into the state with the code, keeping the history.</summary>
        private static void SetState(OracleConnection aConnection, long aIdDocument, string aStateCode, long aIdUser, string aUser, DateTime aNow)
        {
            object lIdState = RmSql.Scalar(aConnection, "SELECT IDDOCUMENTSTATETYPE FROM RM_DOCUMENTSTATETYPE WHERE CODE = :CODE", "CODE", aStateCode);
            RmSql.Execute(aConnection, "UPDATE RM_DOCUMENTSTATE SET VALIDTO = :BEFORESEC WHERE IDDOCUMENT = :ID AND :NOW BETWEEN VALIDFROM AND VALIDTO",
                "BEFORESEC", aNow.AddSeconds(-1), "ID", aIdDocument, "NOW", aNow);
            RmSql.Execute(aConnection, "INSERT INTO RM_DOCUMENTSTATE (IDDOCUMENTSTATE, IDDOCUMENT, IDDOCUMENTSTATETYPE, IDUSER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
                "VALUES (RM_DOCUMENTSTATE_SEQ.NEXTVAL, :ID, :IDSTATE, :IDUSER, :NOW, :MAXDATE, :U, :NOW)",
                "ID", aIdDocument, "IDSTATE", lIdState, "IDUSER", aIdUser > 0 ? (object)aIdUser : null, "NOW", aNow, "MAXDATE", RmSql.MaxDate, "U", aUser);
            RmSql.Execute(aConnection, "UPDATE RM_DOCUMENT SET IDDOCUMENTSTATETYPE = :IDSTATE, IDUSEREDITEDBY = :IDUSER, LASTLYEDITEDBY = :U, LASTLYEDITEDAT = :NOW WHERE IDDOCUMENT = :ID",
                "IDSTATE", lIdState, "IDUSER", aIdUser > 0 ? (object)aIdUser : null, "U", aUser, "NOW", aNow, "ID", aIdDocument);
        }
    }
}
