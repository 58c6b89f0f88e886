// Stand-in for the web application's list data layer (RM.ListDb): code lists (RM_LIST within
// RM_LISTGROUP) and folder state types, read on the frame's connection
// (cz.belletix.isor.Frame.Db).
using System;
using cz.belletix.isor.Frame;

namespace RM
{
    public static class ListDb
    {
        /// <summary>The id of the folder state type with the code; 0 for an unknown code.</summary>
        public static int GetIdFolderStateTypeFromCode(string aCode)
        {
            return Convert.ToInt32(RmSql.Scalar(Db.GetConnection(), "SELECT IDFOLDERSTATETYPE FROM RM_FOLDERSTATETYPE WHERE CODE = :CODE", "CODE", aCode));
        }

        /// <summary>The id (long) of the list item valid now with the code in the list group with
        /// the code; null when there is none.</summary>
        public static object GetIdListItemByCode(string aCode, string aListGroupCode)
        {
            object lId = RmSql.Scalar(Db.GetConnection(), "SELECT MIN(L.IDLIST) FROM RM_LIST L JOIN RM_LISTGROUP LG ON (LG.IDLISTGROUP = L.IDLISTGROUP) " +
                "WHERE L.CODE = :CODE AND LG.CODE = :GROUPCODE AND :NOW BETWEEN L.VALIDFROM AND L.VALIDTO",
                "CODE", aCode, "GROUPCODE", aListGroupCode, "NOW", DateTime.Now);
            return lId == null ? null : (object)Convert.ToInt64(lId);
        }

        /// <summary>The code of the list item; null for an unknown id.</summary>
        public static string GetListCode(long aIdList)
        {
            object lCode = RmSql.Scalar(Db.GetConnection(), "SELECT CODE FROM RM_LIST WHERE IDLIST = :ID", "ID", aIdList);
            return lCode == null ? null : lCode.ToString();
        }
    }
}
