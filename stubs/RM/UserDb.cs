// Stand-in for the web application's user data layer (RM.UserDb, RM.User): group membership,
// teams and user names over RM_USER, RM_USERGROUP(TYPE) and RM_USERINGROUP; a membership counts
// while it is valid now.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using cz.belletix.db;
using cz.belletix.isor.Frame;
using Oracle.DataAccess.Client;

namespace RM
{
    public class User
    {
        /// <summary>User groups by their id (RM_USERGROUP.IDUSERGROUP).</summary>
        public enum enmUserGroups : long
        {
            ESS_CORP_AM = 12001,
            ESS_CORP_AM_LC = 12002,
            ESS_CORP_AUDIT = 12003,
            ESS_CORP_SALES_L3 = 12004
        }
    }

    public static class UserDb
    {
        private const string USERCOLUMNS = "U.IDUSER, U.SURNAME || ' ' || U.FIRSTNAME USERNAME, U.FIRSTNAME || ' ' || U.SURNAME DISPLAYNAME";

        private static readonly Dictionary<long, string> sDisplayNames = new Dictionary<long, string>();

        /// <summary>True when the user is a member of the group.</summary>
        public static bool IsUserInGroup(DBLib aDb, long aIdUser, long aIdUserGroup)
        {
            return IsUserInGroup(aDb, aIdUser, new long[] { aIdUserGroup });
        }

        /// <summary>True when the user is a member of any of the groups.</summary>
        public static bool IsUserInGroup(DBLib aDb, long aIdUser, long[] aIdUserGroups)
        {
            if (aIdUserGroups == null || aIdUserGroups.Length == 0)
                return false;
            string lSql = "SELECT COUNT(1) FROM RM_USERINGROUP WHERE IDUSER = @IDU AND @NOW BETWEEN VALIDFROM AND VALIDTO " +
                "AND IDUSERGROUP IN (" + string.Join(", ", aIdUserGroups.Select(g => g.ToString())) + ")";
            ParameterCollection lPc = new ParameterCollection(aDb);
            lPc.AddLong("IDU", aIdUser);
            lPc.AddDateTime("NOW", DateTime.Now);
            return aDb.GetLongResult(lSql, lPc) > 0;
        }

        /// <summary>True when the user is a member of any of the groups given by code.</summary>
        public static bool IsUserInGroup(DBLib aDb, long aIdUser, params string[] aGroupCodes)
        {
            if (aGroupCodes == null || aGroupCodes.Length == 0)
                return false;
            ParameterCollection lPc = new ParameterCollection(aDb);
            lPc.AddLong("IDU", aIdUser);
            lPc.AddDateTime("NOW", DateTime.Now);
            List<string> lNames = new List<string>();
            for (int i = 0; i < aGroupCodes.Length; i++)
            {
                lNames.Add("@C" + i);
                lPc.AddString("C" + i, aGroupCodes[i]);
            }
            string lSql = "SELECT COUNT(1) FROM RM_USERINGROUP UIG JOIN RM_USERGROUP UG ON (UG.IDUSERGROUP = UIG.IDUSERGROUP) " +
                "WHERE UIG.IDUSER = @IDU AND @NOW BETWEEN UIG.VALIDFROM AND UIG.VALIDTO AND UG.CODE IN (" + string.Join(", ", lNames) + ")";
            return aDb.GetLongResult(lSql, lPc) > 0;
        }

        /// <summary>True when the user is a member of the group given by code, read on the frame's
        /// connection.</summary>
        public static bool IsUserInGroup(UserIdentity aUser, OracleConnection aConnection, string aGroupCode)
        {
            object lCount = RmSql.Scalar(aConnection, "SELECT COUNT(1) FROM RM_USERINGROUP UIG JOIN RM_USERGROUP UG ON (UG.IDUSERGROUP = UIG.IDUSERGROUP) " +
                "WHERE UIG.IDUSER = :IDU AND :NOW BETWEEN UIG.VALIDFROM AND UIG.VALIDTO AND UG.CODE = :CODE",
                "IDU", Convert.ToInt64(aUser.IdUser), "NOW", DateTime.Now, "CODE", aGroupCode);
            return Convert.ToInt64(lCount) > 0;
        }

        public static bool IsUserInAnyOfGroups(DBLib aDb, long aIdUser, long[] aIdUserGroups)
        {
            return IsUserInGroup(aDb, aIdUser, aIdUserGroups);
        }

        /// <summary>True when both users are members of one group of type ESS_TEAM.</summary>
        public static bool IsUsersInSameTeam(DBLib aDb, long aIdUser1, long aIdUser2)
        {
            string lSql = "SELECT COUNT(1) FROM RM_USERINGROUP UIG JOIN RM_USERGROUP UG ON (UG.IDUSERGROUP = UIG.IDUSERGROUP) " +
                "JOIN RM_USERGROUPTYPE UGT ON (UGT.IDUSERGROUPTYPE = UG.IDUSERGROUPTYPE) " +
                "JOIN RM_USERINGROUP UIG2 ON (UIG2.IDUSERGROUP = UIG.IDUSERGROUP) " +
                "WHERE UGT.CODE = 'ESS_TEAM' AND UIG.IDUSER = @U1 AND UIG2.IDUSER = @U2 " +
                "AND @NOW BETWEEN UIG.VALIDFROM AND UIG.VALIDTO AND @NOW BETWEEN UIG2.VALIDFROM AND UIG2.VALIDTO";
            ParameterCollection lPc = new ParameterCollection(aDb);
            lPc.AddLong("U1", aIdUser1);
            lPc.AddLong("U2", aIdUser2);
            lPc.AddDateTime("NOW", DateTime.Now);
            return aDb.GetLongResult(lSql, lPc) > 0;
        }

        /// <summary>True when the user shares a team with any user of the table (column
        /// IDUSER).</summary>
        public static bool IsAnyUserInSameTeam(DBLib aDb, long aIdUser, DataTable aUsers)
        {
            foreach (DataRow lRow in aUsers.Rows)
            {
                if (lRow["IDUSER"] != DBNull.Value && IsUsersInSameTeam(aDb, aIdUser, Convert.ToInt64(lRow["IDUSER"])))
                    return true;
            }
            return false;
        }

        /// <summary>The members of the groups given as a comma-separated id list ("5,9"), each
        /// once: IDUSER, USERNAME (surname first) and DISPLAYNAME (first name first).</summary>
        public static DataTable GetUsersInGroups(DBLib aDb, string aIdUserGroups)
        {
            long[] lIds = aIdUserGroups.Split(',').Select(s => Convert.ToInt64(s.Trim())).ToArray();
            string lSql = "SELECT " + USERCOLUMNS + " FROM RM_USER U WHERE U.IDUSER IN (SELECT UIG.IDUSER FROM RM_USERINGROUP UIG " +
                "WHERE UIG.IDUSERGROUP IN (" + string.Join(", ", lIds.Select(g => g.ToString())) + ") AND @NOW BETWEEN UIG.VALIDFROM AND UIG.VALIDTO) " +
                "AND @NOW BETWEEN NVL(U.VALIDFROM, @NOW) AND NVL(U.VALIDTO, @NOW) ORDER BY U.SURNAME, U.FIRSTNAME";
            ParameterCollection lPc = new ParameterCollection(aDb);
            lPc.AddDateTime("NOW", DateTime.Now);
            return aDb.GetDataTable(lSql, lPc);
        }

        public static DataTable GetUsersInGroup(DBLib aDb, long aIdUserGroup)
        {
            return GetUsersInGroups(aDb, aIdUserGroup.ToString());
        }

        /// <summary>The members of the group given by code; an unknown code gives no rows.</summary>
        public static DataTable GetUsersInGroup(DBLib aDb, string aGroupCode)
        {
            string lSql = "SELECT " + USERCOLUMNS + " FROM RM_USER U WHERE U.IDUSER IN (SELECT UIG.IDUSER FROM RM_USERINGROUP UIG " +
                "JOIN RM_USERGROUP UG ON (UG.IDUSERGROUP = UIG.IDUSERGROUP) WHERE UG.CODE = @CODE AND @NOW BETWEEN UIG.VALIDFROM AND UIG.VALIDTO) " +
                "AND @NOW BETWEEN NVL(U.VALIDFROM, @NOW) AND NVL(U.VALIDTO, @NOW) ORDER BY U.SURNAME, U.FIRSTNAME";
            ParameterCollection lPc = new ParameterCollection(aDb);
            lPc.AddString("CODE", aGroupCode);
            lPc.AddDateTime("NOW", DateTime.Now);
            return aDb.GetDataTable(lSql, lPc);
        }

        /// <summary>The user's name, first name first; null for an unknown user.</summary>
        public static string GetUserName(UserIdentity aUser, long aIdUser)
        {
            object lName = RmSql.Scalar(Db.GetConnection(), "SELECT FIRSTNAME || ' ' || SURNAME FROM RM_USER WHERE IDUSER = :ID", "ID", aIdUser);
            return lName == null ? null : lName.ToString();
        }

        /// <summary>The user's name, first name first, read once per user and then kept.</summary>
        public static string GetCachedUserDisplayName(DBLib aDb, long aIdUser)
        {
            lock (sDisplayNames)
            {
                string lName;
                if (!sDisplayNames.TryGetValue(aIdUser, out lName))
                {
                    ParameterCollection lPc = new ParameterCollection(aDb);
                    lPc.AddLong("ID", aIdUser);
                    lName = aDb.GetResult("SELECT FIRSTNAME || ' ' || SURNAME FROM RM_USER WHERE IDUSER = @ID", lPc);
                    if (lName != "")
                        sDisplayNames[aIdUser] = lName;
                }
                return lName;
            }
        }
    }
}
