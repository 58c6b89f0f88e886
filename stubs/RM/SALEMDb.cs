// Stand-in for the web application's SALEM data layer (RM.SALEMDb) and corporate-limit data
// layer (RM.CorpLimitDb): the contract state that the loan contract register SALEM keeps for a
// folder (RM_SALEMCONTRACT, a history valid from/to) and the contract items of a limit
// (RM_LIMITCONTRACTITEM).
using System;
using System.Data;
using cz.belletix.isor.Frame;
using Oracle.DataAccess.Client;

namespace RM
{
    public static class SALEMDb
    {
        /// <summary>Sets the state of the folder's contract ("CANCELED", "COMPLETED" ...) when
        /// SALEM has one in another state; aChanged becomes true when a state was changed and is
        /// left as it is otherwise.</summary>
        public static void SetContract(OracleConnection aConnection, int aIdFolder, string aState, int aIdUser, ref bool aChanged)
        {
            DateTime lNow = DateTime.Now;
            object lState = RmSql.Scalar(aConnection, "SELECT STATE FROM RM_SALEMCONTRACT WHERE IDFOLDER = :ID AND :NOW BETWEEN VALIDFROM AND VALIDTO",
                "ID", aIdFolder, "NOW", lNow);
            if (lState == null || lState.ToString() == aState)
                return;
            RmSql.Execute(aConnection, "UPDATE RM_SALEMCONTRACT SET VALIDTO = :BEFORESEC WHERE IDFOLDER = :ID AND :NOW BETWEEN VALIDFROM AND VALIDTO",
                "BEFORESEC", lNow.AddSeconds(-1), "ID", aIdFolder, "NOW", lNow);
            RmSql.Execute(aConnection, "INSERT INTO RM_SALEMCONTRACT (IDSALEMCONTRACT, IDFOLDER, STATE, IDUSER, VALIDFROM, VALIDTO) " +
                "VALUES (RM_SALEMCONTRACT_SEQ.NEXTVAL, :ID, :STATE, :IDUSER, :NOW, :MAXDATE)",
                "ID", aIdFolder, "STATE", aState, "IDUSER", aIdUser, "NOW", lNow, "MAXDATE", RmSql.MaxDate);
            aChanged = true;
        }
    }

    public static class CorpLimitDb
    {
        /// <summary>The contract items of the limit valid now, with the name of their contract
        /// type.</summary>
        public static DataTable GetLimitContractItems(long aIdLimit)
        {
            return RmSql.Table(Db.GetConnection(), "SELECT CI.IDLIMITCONTRACTITEM, CI.IDDOCUMENTITEM, CI.IDCONTRACTTYPE, CT.CODE CONTRACTTYPECODE, CT.NAME CONTRACTTYPE, " +
                "CI.CONTRACTNUMBER, CI.NAME, CI.DATESIGNED FROM RM_LIMITCONTRACTITEM CI LEFT JOIN RM_LIST CT ON (CT.IDLIST = CI.IDCONTRACTTYPE) " +
                "WHERE CI.IDDOCUMENTITEM = :ID AND :NOW BETWEEN CI.VALIDFROM AND CI.VALIDTO ORDER BY CI.IDLIMITCONTRACTITEM",
                "ID", aIdLimit, "NOW", DateTime.Now);
        }
    }
}
