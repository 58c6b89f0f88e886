// Stand-in for the web application's folder data layer (RM.FolderDb, RM.FolderType): a folder
// (RM_FOLDER) with its state history (RM_FOLDERSTATE), author and owner (RM_FOLDERUSER), main
// borrower (RM_PARTNERFOLDER) and extension row (RM_FOLDEREX). A new folder gets the documents of
// its type (RM_FOLDERTYPEDOCTYPE) and the first step of its type's step process (RM_STEPTYPE), as
// isrFolder writes the same tables.
using System;
using System.Data;
using Oracle.DataAccess.Client;

namespace RM
{
    /// <summary>Folder types by their id (RM_FOLDERTYPE.IDFOLDERTYPE).</summary>
    public enum FolderType
    {
        CollateralSheet = 3
    }

    public class FolderDb
    {
        private int mIdFolder;

        public FolderDb()
        {
            Name = string.Empty;
        }

        public FolderDb(int aIdFolder) : this()
        {
            mIdFolder = aIdFolder;
        }

        /// <summary>The folder's id; 0 until the folder is saved.</summary>
        public int IdFolder { get { return mIdFolder; } }

        public string Code { get; private set; }

        public string Name { get; set; }

        private string Note { get; set; }

        public int IdFolderType { get; set; }

        /// <summary>The state type; a new folder without one starts INPROCESS.</summary>
        public int IdFolderStateType { get; set; }

        public string FolderStateCode { get; private set; }

        public DateTime DateIssued { get; set; }

        /// <summary>The partner linked as MAINBORROWER; 0 for none.</summary>
        public int IdMainBorrower { get; set; }

        /// <summary>The folder's author, who also owns a new folder and its first step.</summary>
        public long IdAuthor { get; set; }

        public string GCC { get; set; }

        public string GCCNumber { get; set; }

        /// <summary>The client segment (list group ClientSegment).</summary>
        public int SmeCorp { get; set; }

        /// <summary>"Y" when the folder is linked to the collateral register.</summary>
        public string NapojeniKZ { get; set; }

        /// <summary>The approval procedure of the ESS folder this folder belongs to.</summary>
        public long IDAPEssCorp { get; set; }

        /// <summary>Loads the folder; throws when there is no such folder.</summary>
        public void GetFolder(OracleConnection aConnection)
        {
            DateTime lNow = DateTime.Now;
            DataTable lTable = RmSql.Table(aConnection, "SELECT F.IDFOLDER, F.CODE, F.NAME, F.NOTE, F.IDFOLDERTYPE, F.IDFOLDERSTATETYPE, FST.CODE FOLDERSTATECODE, F.DATEISSUED, " +
                "(SELECT MIN(PF.IDPARTNER) FROM RM_PARTNERFOLDER PF JOIN RM_PARTNERFOLDERTYPE PFT ON (PFT.IDPARTNERFOLDERTYPE = PF.IDPARTNERFOLDERTYPE) " +
                "  WHERE PF.IDFOLDER = F.IDFOLDER AND PFT.CODE = 'MAINBORROWER') IDMAINBORROWER, " +
                "(SELECT MIN(FU.IDUSER) FROM RM_FOLDERUSER FU JOIN RM_FOLDERUSERTYPE FUT ON (FUT.IDFOLDERUSERTYPE = FU.IDFOLDERUSERTYPE) " +
                "  WHERE FU.IDFOLDER = F.IDFOLDER AND FUT.CODE = 'AUTHOR' AND :NOW BETWEEN FU.VALIDFROM AND FU.VALIDTO) IDAUTHOR, " +
                "FEX.IDAPESSCORP, FEX.IDSMECORP, FEX.GCC, FEX.GCCNUMBER, FEX.NAPOJENIKZ " +
                "FROM RM_FOLDER F LEFT JOIN RM_FOLDERSTATETYPE FST ON (FST.IDFOLDERSTATETYPE = F.IDFOLDERSTATETYPE) " +
                "LEFT JOIN RM_FOLDEREX FEX ON (FEX.IDFOLDER = F.IDFOLDER AND :NOW BETWEEN FEX.VALIDFROM AND FEX.VALIDTO) " +
                "WHERE F.IDFOLDER = :ID", "NOW", lNow, "ID", mIdFolder);
            if (lTable.Rows.Count == 0)
                throw new Exception("Folder " + mIdFolder + " not found.");
            DataRow lRow = lTable.Rows[0];
            Code = lRow["CODE"].ToString();
            Name = lRow["NAME"].ToString();
            Note = lRow["NOTE"].ToString();
            IdFolderType = Convert.ToInt32(lRow["IDFOLDERTYPE"]);
            IdFolderStateType = lRow["IDFOLDERSTATETYPE"] == DBNull.Value ? 0 : Convert.ToInt32(lRow["IDFOLDERSTATETYPE"]);
            FolderStateCode = lRow["FOLDERSTATECODE"].ToString();
            DateIssued = lRow["DATEISSUED"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(lRow["DATEISSUED"]);
            IdMainBorrower = lRow["IDMAINBORROWER"] == DBNull.Value ? 0 : Convert.ToInt32(lRow["IDMAINBORROWER"]);
            IdAuthor = lRow["IDAUTHOR"] == DBNull.Value ? 0 : Convert.ToInt64(lRow["IDAUTHOR"]);
            IDAPEssCorp = lRow["IDAPESSCORP"] == DBNull.Value ? 0 : Convert.ToInt64(lRow["IDAPESSCORP"]);
            SmeCorp = lRow["IDSMECORP"] == DBNull.Value ? 0 : Convert.ToInt32(lRow["IDSMECORP"]);
            GCC = lRow["GCC"].ToString();
            GCCNumber = lRow["GCCNUMBER"].ToString();
            NapojeniKZ = lRow["NAPOJENIKZ"].ToString();
        }

        /// <summary>Saves the folder: a new one (IdFolder 0) is inserted with its code, state,
        /// author and owner, main borrower, extension row, the documents of its type and the first
        /// step of its process, and gets its id; an existing one has its name, note, extension and
        /// state updated.</summary>
        public void SaveFolder(OracleConnection aConnection, string aNote, long aIdUser, string aUser)
        {
            Note = aNote;
            DateTime lNow = DateTime.Now;
            RmSql.InTransaction(aConnection, () =>
            {
                if (IdFolderStateType == 0)
                    IdFolderStateType = ListDb.GetIdFolderStateTypeFromCode("INPROCESS");
                if (mIdFolder > 0)
                    Update(aConnection, aIdUser, aUser, lNow);
                else
                    Insert(aConnection, aIdUser, aUser, lNow);
            });
        }

        private void Insert(OracleConnection aConnection, long aIdUser, string aUser, DateTime aNow)
        {
            int lIdFolder = Convert.ToInt32(RmSql.NextVal(aConnection, "RM_FOLDER_SEQ"));
            string lPrefix = Convert.ToString(RmSql.Scalar(aConnection, "SELECT CODEPREFIX FROM RM_FOLDERTYPE WHERE IDFOLDERTYPE = :ID", "ID", IdFolderType));
            string lCode = lPrefix + "/" + aNow.ToString("yyyy") + "/" + aNow.ToString("MM") + "/";
            lCode += string.Format("{0:000000}", Convert.ToInt64(RmSql.Scalar(aConnection, "SELECT RM_Util_pkg.GetSequenceNextVal(:CODE) FROM DUAL", "CODE", lCode)));
            if (DateIssued == DateTime.MinValue)
                DateIssued = aNow;
            if (IdAuthor <= 0)
                IdAuthor = aIdUser;

            RmSql.Execute(aConnection, "INSERT INTO RM_FOLDER (IDFOLDER, IDFOLDERTYPE, IDFOLDERSTATETYPE, CODE, NAME, NOTE, DATEISSUED, DATEINSERT, IDUSERLASTLYEDITEDBY, CREATEDBY, CREATEDAT) " +
                "VALUES (:ID, :IDTYPE, :IDSTATE, :CODE, NVL(:NAME, (SELECT NAME FROM RM_FOLDERTYPE WHERE IDFOLDERTYPE = :IDTYPE)), :NOTE, :DISS, :NOW, :IDUSER, :U, :NOW)",
                "ID", lIdFolder, "IDTYPE", IdFolderType, "IDSTATE", IdFolderStateType, "CODE", lCode, "NAME", string.IsNullOrEmpty(Name) ? null : Name,
                "NOTE", string.IsNullOrEmpty(Note) ? null : Note, "DISS", DateIssued, "NOW", aNow, "IDUSER", aIdUser, "U", aUser);
            mIdFolder = lIdFolder;
            Code = lCode;
            WriteState(aConnection, lIdFolder, IdFolderStateType, aIdUser, aUser, aNow);
            FolderStateCode = Convert.ToString(RmSql.Scalar(aConnection, "SELECT CODE FROM RM_FOLDERSTATETYPE WHERE IDFOLDERSTATETYPE = :ID", "ID", IdFolderStateType));

            foreach (string lRole in new string[] { "AUTHOR", "OWNER" })
                RmSql.Execute(aConnection, "INSERT INTO RM_FOLDERUSER (IDFOLDERUSER, IDFOLDER, IDUSER, IDFOLDERUSERTYPE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
                    "VALUES (RM_FOLDERUSER_SEQ.NEXTVAL, :IDF, :IDU, (SELECT IDFOLDERUSERTYPE FROM RM_FOLDERUSERTYPE WHERE CODE = :ROLE), :NOW, :MAXDATE, :U, :NOW)",
                    "IDF", lIdFolder, "IDU", IdAuthor, "ROLE", lRole, "NOW", aNow, "MAXDATE", RmSql.MaxDate, "U", aUser);
            if (IdMainBorrower > 0)
                RmSql.Execute(aConnection, "INSERT INTO RM_PARTNERFOLDER (IDFOLDER, IDPARTNER, IDPARTNERFOLDERTYPE, CREATEDBY, CREATEDAT) " +
                    "VALUES (:IDF, :IDP, (SELECT IDPARTNERFOLDERTYPE FROM RM_PARTNERFOLDERTYPE WHERE CODE = 'MAINBORROWER'), :U, :NOW)",
                    "IDF", lIdFolder, "IDP", IdMainBorrower, "U", aUser, "NOW", aNow);
            InsertEx(aConnection, aNow);

            DataTable lDocTypes = RmSql.Table(aConnection, "SELECT IDDOCUMENTTYPE FROM RM_FOLDERTYPEDOCTYPE WHERE IDFOLDERTYPE = :ID ORDER BY ORDERNUM", "ID", IdFolderType);
            foreach (DataRow lRow in lDocTypes.Rows)
                DocumentDb.CreateDocument(aConnection, lIdFolder, Convert.ToInt64(lRow["IDDOCUMENTTYPE"]), IdMainBorrower, aIdUser, aUser, aNow);
            StepDb.OpenFirstStep(aConnection, lIdFolder, IdFolderType, IdAuthor, aIdUser, aUser, aNow);
        }

        private void Update(OracleConnection aConnection, long aIdUser, string aUser, DateTime aNow)
        {
            RmSql.Execute(aConnection, "UPDATE RM_FOLDER SET NAME = :NAME, NOTE = :NOTE, IDUSERLASTLYEDITEDBY = :IDUSER, LASTLYEDITEDBY = :U, LASTLYEDITEDAT = :NOW WHERE IDFOLDER = :ID",
                "NAME", Name, "NOTE", string.IsNullOrEmpty(Note) ? null : Note, "IDUSER", aIdUser, "U", aUser, "NOW", aNow, "ID", mIdFolder);
            RmSql.Execute(aConnection, "UPDATE RM_FOLDEREX SET VALIDTO = :BEFORESEC WHERE IDFOLDER = :ID AND :NOW BETWEEN VALIDFROM AND VALIDTO",
                "BEFORESEC", aNow.AddSeconds(-1), "ID", mIdFolder, "NOW", aNow);
            InsertEx(aConnection, aNow);
            string lCode = Convert.ToString(RmSql.Scalar(aConnection, "SELECT CODE FROM RM_FOLDERSTATETYPE WHERE IDFOLDERSTATETYPE = :ID", "ID", IdFolderStateType));
            SetFolderState(aConnection, mIdFolder, lCode, aIdUser, aUser);
            FolderStateCode = lCode;
        }

        private void InsertEx(OracleConnection aConnection, DateTime aNow)
        {
            RmSql.Execute(aConnection, "INSERT INTO RM_FOLDEREX (IDFOLDER, IDAPESSCORP, IDSMECORP, GCC, GCCNUMBER, NAPOJENIKZ, VALIDFROM, VALIDTO) " +
                "VALUES (:ID, :IDAP, :IDSME, :GCC, :GCCNUMBER, :KZ, :NOW, :MAXDATE)",
                "ID", mIdFolder, "IDAP", IDAPEssCorp > 0 ? (object)IDAPEssCorp : null, "IDSME", SmeCorp > 0 ? (object)SmeCorp : null,
                "GCC", string.IsNullOrEmpty(GCC) ? null : GCC, "GCCNUMBER", string.IsNullOrEmpty(GCCNumber) ? null : GCCNumber,
                "KZ", string.IsNullOrEmpty(NapojeniKZ) ? null : NapojeniKZ, "NOW", aNow, "MAXDATE", RmSql.MaxDate);
        }

        private static void WriteState(OracleConnection aConnection, int aIdFolder, long aIdFolderStateType, long aIdUser, string aUser, DateTime aNow)
        {
            RmSql.Execute(aConnection, "UPDATE RM_FOLDERSTATE SET VALIDTO = :BEFORESEC WHERE IDFOLDER = :ID AND :NOW BETWEEN VALIDFROM AND VALIDTO",
                "BEFORESEC", aNow.AddSeconds(-1), "ID", aIdFolder, "NOW", aNow);
            RmSql.Execute(aConnection, "INSERT INTO RM_FOLDERSTATE (IDFOLDERSTATE, IDFOLDER, IDFOLDERSTATETYPE, IDUSER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
                "VALUES (RM_FOLDERSTATE_SEQ.NEXTVAL, :ID, :IDSTATE, :IDUSER, :NOW, :MAXDATE, :U, :NOW)",
                "ID", aIdFolder, "IDSTATE", aIdFolderStateType, "IDUSER", aIdUser, "NOW", aNow, "MAXDATE", RmSql.MaxDate, "U", aUser);
        }

        /// <summary>Puts the folder into the state with the code, keeping the history; nothing is
        /// written when the folder is in that state already.</summary>
        public static void SetFolderState(OracleConnection aConnection, int aIdFolder, string aFolderStateCode, long aIdUser, string aUser)
        {
            DateTime lNow = DateTime.Now;
            object lIdState = RmSql.Scalar(aConnection, "SELECT IDFOLDERSTATETYPE FROM RM_FOLDERSTATETYPE WHERE CODE = :CODE", "CODE", aFolderStateCode);
            if (lIdState == null)
                throw new Exception("Unknown folder state " + aFolderStateCode + ".");
            object lCount = RmSql.Scalar(aConnection, "SELECT COUNT(1) FROM RM_FOLDERSTATE WHERE IDFOLDER = :ID AND IDFOLDERSTATETYPE = :IDSTATE AND :NOW BETWEEN VALIDFROM AND VALIDTO",
                "ID", aIdFolder, "IDSTATE", Convert.ToInt64(lIdState), "NOW", lNow);
            if (Convert.ToInt64(lCount) > 0)
                return;
            RmSql.InTransaction(aConnection, () =>
            {
                WriteState(aConnection, aIdFolder, Convert.ToInt64(lIdState), aIdUser, aUser, lNow);
                RmSql.Execute(aConnection, "UPDATE RM_FOLDER SET IDFOLDERSTATETYPE = :IDSTATE, IDUSERLASTLYEDITEDBY = :IDUSER, LASTLYEDITEDBY = :U, LASTLYEDITEDAT = :NOW WHERE IDFOLDER = :ID",
                    "IDSTATE", Convert.ToInt64(lIdState), "IDUSER", aIdUser, "U", aUser, "NOW", lNow, "ID", aIdFolder);
            });
        }

        /// <summary>The id of the folder's valid, not cancelled document of the type with the
        /// code; null when there is none.</summary>
        public static object GetFolderValidIdDocByTypeCode(int aIdFolder, string aDocumentTypeCode, OracleConnection aConnection)
        {
            return RmSql.Scalar(aConnection, "SELECT RM_Folder_pkg.GetFolderValidIdDocByTypeCode(:ID, :CODE) FROM DUAL", "ID", aIdFolder, "CODE", aDocumentTypeCode);
        }

        /// <summary>The folder's open step, else its last one; throws when the folder has no
        /// step.</summary>
        public static int GetFolderCurrentStepId(OracleConnection aConnection, int aIdFolder)
        {
            object lId = RmSql.Scalar(aConnection, "SELECT RM_Folder_pkg.GetFolderCurrentStepId(:ID, :NOW) FROM DUAL", "ID", aIdFolder, "NOW", DateTime.Now);
            if (lId == null)
                throw new Exception("Folder " + aIdFolder + " has no step.");
            return Convert.ToInt32(lId);
        }
    }
}
