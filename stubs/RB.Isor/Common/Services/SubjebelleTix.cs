// Stand-in for the bank's common services library, the subject directory's group service
// (RB.Isor.Common.Services.SubjebelleTix and its data types SubjebelleTixService.Group,
// GroupMember, SubjectIdentifier). Groups (economic groups "GCC" and their subgroups "SUBGCC")
// live in the directory's own tables SD_GROUP and SD_GROUPMEMBER, members by their subject id
// (RM_PARTNER.CODE on the ISR side), each row valid from VALIDFROM to VALIDTO. The service takes
// no DBLib: it reads through the frame connection (CommonDb).
using System;
using System.Collections.Generic;
using System.Data;

namespace RB.Isor.Common.Services
{
    public static class SubjebelleTixService
    {
        public class Group
        {
            public int Id { get; internal set; }

            public string Code { get; internal set; }

            public string Name { get; internal set; }

            /// <summary>The group's code in the banking group's register.</summary>
            public string TigerCode { get; internal set; }

            /// <summary>The group is quoted on a stock exchange.</summary>
            public bool Quoted { get; internal set; }

            /// <summary>The members valid at the date the group was asked for.</summary>
            public GroupMember[] GroupMember { get; internal set; }
        }

        public class GroupMember
        {
            public SubjectIdentifier SubjectIdentifier { get; internal set; }
        }

        /// <summary>A subject's id in a source system, the source named as
        /// SubjectDirectory.ExternalSource names it.</summary>
        public class SubjectIdentifier
        {
            public string Source { get; internal set; }

            public string Value { get; internal set; }
        }
    }

    public static class SubjebelleTix
    {
        private const string MAIN_GROUP_TYPE = "GCC";

        /// <summary>The group with the id as valid now, with its members; null when there is none.</summary>
        public static SubjebelleTixService.Group GetGroup(long aIdGroup)
        {
            List<SubjebelleTixService.Group> lGroups = Read(CommonDb.Select(
                "SELECT G.* FROM SD_GROUP G WHERE G.IDGROUP = :ID AND :AT BETWEEN G.VALIDFROM AND G.VALIDTO", "ID", aIdGroup, "AT", DateTime.Now), DateTime.Now);
            return lGroups.Count == 0 ? null : lGroups[0];
        }

        /// <summary>The economic group (type GCC) the subject belongs to at the date (now when
        /// null); null when it belongs to none.</summary>
        public static SubjebelleTixService.Group GetSubjectMainGroup(object aIdSubject, DateTime? aAt = null)
        {
            SubjebelleTixService.Group[] lGroups = GetSubjebelleTixs(aIdSubject, aAt, new string[] { MAIN_GROUP_TYPE });
            return lGroups.Length == 0 ? null : lGroups[0];
        }

        /// <summary>The groups of the types (all types when null) the subject belongs to at the
        /// date (now when null).</summary>
        public static SubjebelleTixService.Group[] GetSubjebelleTixs(object aIdSubject, DateTime? aAt, string[] aGroupTypes)
        {
            if (aIdSubject == null || aIdSubject == DBNull.Value || aIdSubject.ToString().Length == 0)
                return new SubjebelleTixService.Group[0];
            DateTime lAt = aAt ?? DateTime.Now;
            List<object> lBinds = new List<object> { "IDSD", aIdSubject.ToString(), "AT", lAt };
            string lSql = "SELECT G.* FROM SD_GROUP G JOIN SD_GROUPMEMBER M ON (M.IDGROUP = G.IDGROUP) " +
                "WHERE M.IDSUBJECT = :IDSD AND :AT BETWEEN G.VALIDFROM AND G.VALIDTO AND :AT BETWEEN M.VALIDFROM AND M.VALIDTO";
            if (aGroupTypes != null)
            {
                List<string> lTypes = new List<string>();
                for (int i = 0; i < aGroupTypes.Length; i++)
                {
                    lTypes.Add(":T" + i);
                    lBinds.Add("T" + i);
                    lBinds.Add(aGroupTypes[i]);
                }
                lSql += lTypes.Count == 0 ? " AND 1 = 0" : " AND G.GROUPTYPE IN (" + string.Join(", ", lTypes) + ")";
            }
            return Read(CommonDb.Select(lSql + " ORDER BY G.IDGROUP", lBinds.ToArray()), lAt).ToArray();
        }

        private static List<SubjebelleTixService.Group> Read(DataTable aTable, DateTime aAt)
        {
            List<SubjebelleTixService.Group> lGroups = new List<SubjebelleTixService.Group>();
            foreach (DataRow lRow in aTable.Rows)
            {
                SubjebelleTixService.Group lGroup = new SubjebelleTixService.Group();
                lGroup.Id = Convert.ToInt32(lRow["IDGROUP"]);
                lGroup.Code = lRow["CODE"].ToString();
                lGroup.Name = lRow["NAME"].ToString();
                lGroup.TigerCode = lRow["TIGERCODE"] == DBNull.Value ? null : lRow["TIGERCODE"].ToString();
                lGroup.Quoted = lRow["QUOTED"].ToString() == "Y";
                List<SubjebelleTixService.GroupMember> lMembers = new List<SubjebelleTixService.GroupMember>();
                foreach (DataRow lMember in CommonDb.Select("SELECT IDSUBJECT FROM SD_GROUPMEMBER WHERE IDGROUP = :ID AND :AT BETWEEN VALIDFROM AND VALIDTO ORDER BY IDSUBJECT",
                    "ID", lGroup.Id, "AT", aAt).Rows)
                    lMembers.Add(new SubjebelleTixService.GroupMember
                    {
                        SubjectIdentifier = new SubjebelleTixService.SubjectIdentifier
                        {
                            Source = SubjectDirectory.ExternalSource.SubjectDirectory.ToString(),
                            Value = lMember["IDSUBJECT"].ToString()
                        }
                    });
                lGroup.GroupMember = lMembers.ToArray();
                lGroups.Add(lGroup);
            }
            return lGroups;
        }
    }
}
