// Stand-in for the web application's user-session helpers (RM.AppUserControl, RM.RmUtil): the
// language of the signed-in user (RM_USER.CODELANGUAGE, "CZ" when none is set) and the
// application's resource texts in that language (RM_RESOURCETEXT), read on the frame's connection.
using System;
using cz.belletix.isor.Frame;

namespace RM
{
    public static class AppUserControl
    {
        /// <summary>The language code of the signed-in user ("CZ", "ENG").</summary>
        public static string GetCurrentLanguage()
        {
            object lCode = null;
            if (UserIdentity.Current != null)
                lCode = RmSql.Scalar(Db.GetConnection(), "SELECT CODELANGUAGE FROM RM_USER WHERE IDUSER = :ID", "ID", Convert.ToInt64(UserIdentity.Current.IdUser));
            return lCode == null ? "CZ" : lCode.ToString();
        }
    }

    public static class RmUtil
    {
        /// <summary>The resource text with the key in the signed-in user's language, else in
        /// Czech; null for an unknown key.</summary>
        public static string GetString(string aKey)
        {
            object lText = RmSql.Scalar(Db.GetConnection(), "SELECT VALUE FROM RM_RESOURCETEXT WHERE CODE = :CODE " +
                "ORDER BY DECODE(CODELANGUAGE, :LANG, 1, 'CZ', 2, 3)", "CODE", aKey, "LANG", AppUserControl.GetCurrentLanguage());
            return lText == null ? null : lText.ToString();
        }
    }
}
