// Stand-in for the bank's common library, industry classification (RB.Isor.Common.Lists): the
// industries RM_INDUSTRY (each in a sector, with its GICS code number), the new CZ-NACE code list
// RM_NACECODE (each entry keeps the id of the list item it replaces, IDLISTOLD) and which
// industries a NACE code falls under, RM_INDUSTRYNACE. Rows are valid from VALIDFROM to VALIDTO.
// The list members take no DBLib: they read through the frame connection (CommonDb).
using System;
using System.Collections.Generic;
using System.Data;

namespace RB.Isor.Common.Lists
{
    public class Industry
    {
        private const string SELECT = "SELECT I.IDINDUSTRY, I.IDSECTOR FROM RM_INDUSTRY I ";

        public long Id { get; private set; }

        public long IdSector { get; private set; }

        private static List<Industry> Read(DataTable aTable)
        {
            List<Industry> lList = new List<Industry>();
            foreach (DataRow lRow in aTable.Rows)
                lList.Add(new Industry { Id = Convert.ToInt64(lRow["IDINDUSTRY"]), IdSector = Convert.ToInt64(lRow["IDSECTOR"]) });
            return lList;
        }

        /// <summary>The industry with the id, valid now; null when there is none.</summary>
        public static Industry GetById(long aIdIndustry)
        {
            List<Industry> lList = Read(CommonDb.Select(SELECT + "WHERE I.IDINDUSTRY = :ID AND :NOW BETWEEN I.VALIDFROM AND I.VALIDTO",
                "ID", aIdIndustry, "NOW", DateTime.Now));
            return lList.Count == 0 ? null : lList[0];
        }

        /// <summary>The industry valid now with the GICS code number; null when there is none.</summary>
        public static Industry GetValidByCodeNumber(string aCodeNumber)
        {
            List<Industry> lList = Read(CommonDb.Select(SELECT + "WHERE I.CODENUMBER = :CODE AND :NOW BETWEEN I.VALIDFROM AND I.VALIDTO ORDER BY I.VALIDFROM DESC",
                "CODE", aCodeNumber, "NOW", DateTime.Now));
            return lList.Count == 0 ? null : lList[0];
        }

        /// <summary>The industries valid now that the NACE code falls under.</summary>
        public static List<Industry> GetListByNaceCode(long aIdNaceCode)
        {
            return Read(CommonDb.Select(SELECT + "JOIN RM_INDUSTRYNACE N ON (N.IDINDUSTRY = I.IDINDUSTRY) " +
                "WHERE N.IDNACECODE = :IDN AND :NOW BETWEEN N.VALIDFROM AND N.VALIDTO AND :NOW BETWEEN I.VALIDFROM AND I.VALIDTO ORDER BY I.IDINDUSTRY",
                "IDN", aIdNaceCode, "NOW", DateTime.Now));
        }

        public static long GetCountByNaceCode(long aIdNaceCode)
        {
            return GetListByNaceCode(aIdNaceCode).Count;
        }
    }

    public class NaceCodeNew
    {
        public long Id { get; private set; }

        /// <summary>The NACE code valid now that replaces the list item aIdListOld; null when none
        /// does.</summary>
        public static NaceCodeNew GetByOldId(long aIdListOld)
        {
            object lId = CommonDb.Scalar("SELECT IDNACECODE FROM RM_NACECODE WHERE IDLISTOLD = :IDOLD AND :NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY VALIDFROM DESC",
                "IDOLD", aIdListOld, "NOW", DateTime.Now);
            return lId == null ? null : new NaceCodeNew { Id = Convert.ToInt64(lId) };
        }
    }
}
