using System;
using cz.belletix.db;

namespace cz.belletix.ISRCorporateBase
{
    /// <summary>
    /// Class for logging some actions connected with folder.
    /// </summary>
    public class isrFolderActionLog
    {
        /// <summary>
        /// Log the folder action.
        /// </summary>
        /// <param name="DB">Database connection.</param>
        /// <param name="idUser">Database identificator of user.</param>
        /// <param name="idFolder">Database identificator of affected folder.</param>
        /// <param name="action">Action code.</param>
        /// <param name="stepCode">Code of the active step of the affected folder.</param>
        public static void FolderLog(DBLib DB, long idUser, long idFolder, string action, string stepCode
            , string user, DateTime now, string note)
        {
            try
            {
                // The key comes from the Oracle sequence RM_FOLDERACTIONLOG_SEQ, so repeated calls
                // for the same action insert separate rows.
                string sSql = @"INSERT INTO RM_FOLDERACTIONLOG (IDFOLDERACTIONLOG, IDUSER, IDFOLDER, ACTION, ACTIVESTEPTEMPLATECODE, NOTE, CREATEDBY, CREATEDAT)
                                VALUES (RM_FOLDERACTIONLOG_SEQ.NEXTVAL, @IDUSER, @IDFOLDER, @ACTION, @ACTIVESTEPTEMPLATECODE, @NOTE, @CREATEDBY, @CREATEDAT)";
                ParameterCollection Pars = new ParameterCollection(DB);
                Pars.AddLong("IDUSER", idUser);
                Pars.AddLong("IDFOLDER", idFolder);
                Pars.AddString("ACTION", action);
                Pars.AddString("ACTIVESTEPTEMPLATECODE", stepCode);
                Pars.AddString("CREATEDBY", user);
                Pars.AddDateTime("CREATEDAT", now);
                Pars.AddString("NOTE", note);
                DB.ExecuteNonQuery(sSql, Pars);
            }
            catch (Exception)
            {
            }
        }//FolderLog
    }
}
