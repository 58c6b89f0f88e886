// Stand-in for the bank's common services library, subject directory client
// (RB.Isor.Common.Services.SubjectDirectory). The directory keeps its subjects in its own table
// SD_SUBJECT (name, identification, type, ratings, CRM and core-banking ids, care, GAMS/PAM/GICS),
// keyed by the subject id that the ISR database keeps as RM_PARTNER.CODE. A partner is read from
// RM_PARTNER (ids, display name and identification as src's own SQL builds them, fusion state)
// together with its subject. A subject that is not yet an ISR partner is taken over into
// RM_PARTNER when it is asked for.
using System;
using System.Data;
using cz.belletix.db;

namespace RB.Isor.Common.Services
{
    public class SubjectDirectory
    {
        /// <summary>The system an external subject identifier comes from.</summary>
        public enum ExternalSource
        {
            Undefined = 0,
            /// <summary>The directory's own subject id.</summary>
            SubjectDirectory = 1
        }

        private const string SELECT_PARTNER =
            @"SELECT P.IDPARTNER, P.CODE,
                DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) DISPLAYNAME,
                DECODE(P.IDPARTNERTYPE, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, 4, DECODE(P.IDPARTNERTYPE2, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, P.IDENTIFICATIONNUMBER), P.IDENTIFICATIONNUMBER) DISPLAYIDENT,
                DECODE(P.IDPARTNER_SUCCESSOR, NULL, 'N', 'Y') HASPARTNERSUCCESOR, DECODE(P.FUSION_ACCEPTEDAT, NULL, 'N', 'Y') ISPARTNEROBSOLETE,
                S.CLIENTTYPE, S.IDSIEBEL, S.MIDAS, S.RATING, S.RATINGMODEL, S.RATINGAPPROVALDATE, S.CRS, S.IDUSERPRIMARYCARERISK,
                S.GAMSCLIENT, S.PAMRBCZ, S.PAM, S.GICS
              FROM RM_PARTNER P LEFT JOIN SD_SUBJECT S ON (S.IDSUBJECT = P.CODE) ";

        /// <summary>The partner with the ISR id; null when there is none.</summary>
        public static Partner GetPartnerByIdPartner(DBLib aDb, long aIdPartner, string aUser)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdPartner);
            DataTable lTable = aDb.GetDataTable(SELECT_PARTNER + "WHERE P.IDPARTNER = @ID", lPars);
            return lTable.Rows.Count == 0 ? null : ToPartner(lTable.Rows[0]);
        }

        /// <summary>The partner of the subject with the external id from the source; the
        /// subject is taken over into RM_PARTNER (created by aUser) when it is not an ISR partner
        /// yet. Null when the directory has no such subject.</summary>
        public static Partner GetPartnerByExternalId(DBLib aDb, string aExternalId, ExternalSource aSource, string aUser)
        {
            if (aSource != ExternalSource.SubjectDirectory)
                throw new ArgumentException("Subjects are identified by the directory's own id only, not by source " + aSource + ".", "aSource");
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddString("IDSD", aExternalId);
            DataTable lTable = aDb.GetDataTable(SELECT_PARTNER + "WHERE P.CODE = @IDSD ORDER BY P.CREATEDAT DESC", lPars);
            if (lTable.Rows.Count > 0)
                return ToPartner(lTable.Rows[0]);

            lPars = new ParameterCollection(aDb);
            lPars.AddString("IDSD", aExternalId);
            lPars.AddString("U", aUser);
            lPars.AddDateTime("NOW", DateTime.Now);
            if (aDb.ExecuteNonQuery(@"INSERT INTO RM_PARTNER (IDPARTNER, IDPARTNERTYPE, CODE, NAME, SURNAME, IDENTNUMBER, IDENTIFICATIONNUMBER, CREATEDBY, CREATEDAT)
                    SELECT RM_PARTNER_SEQ.NEXTVAL, S.IDPARTNERTYPE, S.IDSUBJECT, S.NAME, S.NAME, S.IDENT, S.IDENT, @U, @NOW FROM SD_SUBJECT S WHERE S.IDSUBJECT = @IDSD", lPars) == 0)
                return null;
            return GetPartnerByExternalId(aDb, aExternalId, aSource, aUser);
        }

        /// <summary>The ISR id of the first partner along the partner's successors that is not
        /// obsolete itself; long.MinValue when the partner has no successor.</summary>
        public static long GetFirstActiveSuccessor(DBLib aDb, Partner aPartner, string aUser)
        {
            long lId = aPartner.IdPartner;
            for (int lStep = 0; lStep < 100; lStep++)
            {
                ParameterCollection lPars = new ParameterCollection(aDb);
                lPars.AddLong("ID", lId);
                DataTable lTable = aDb.GetDataTable("SELECT S.IDPARTNER, S.FUSION_ACCEPTEDAT FROM RM_PARTNER P JOIN RM_PARTNER S ON (S.IDPARTNER = P.IDPARTNER_SUCCESSOR) WHERE P.IDPARTNER = @ID", lPars);
                if (lTable.Rows.Count == 0)
                    return lId == aPartner.IdPartner ? long.MinValue : lId;
                lId = Convert.ToInt64(lTable.Rows[0]["IDPARTNER"]);
                if (lTable.Rows[0]["FUSION_ACCEPTEDAT"] == DBNull.Value)
                    return lId;
            }
            throw new InvalidOperationException("The successors of partner " + aPartner.IdPartner + " form a loop.");
        }

        /// <summary>When the folder's partner is obsolete, moves the folder to the partner's
        /// first active successor; true when the folder's partner was changed.</summary>
        public static bool CheckPartnerFusionFolder(DBLib aDb, long aIdFolder, long aIdPartner, string aUser)
        {
            Partner lPartner = GetPartnerByIdPartner(aDb, aIdPartner, aUser);
            if (lPartner == null || !lPartner.IsPartnerObsolete)
                return false;
            long lIdSuccessor = GetFirstActiveSuccessor(aDb, lPartner, aUser);
            if (lIdSuccessor == long.MinValue)
                return false;
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("S", lIdSuccessor);
            lPars.AddLong("F", aIdFolder);
            lPars.AddLong("P", aIdPartner);
            return aDb.ExecuteNonQuery("UPDATE RM_PARTNERFOLDER SET IDPARTNER = @S WHERE IDFOLDER = @F AND IDPARTNER = @P", lPars) > 0;
        }

        private static Partner ToPartner(DataRow aRow)
        {
            Partner lPartner = new Partner();
            lPartner.IdPartner = Convert.ToInt64(aRow["IDPARTNER"]);
            lPartner.IdSubject = Text(aRow["CODE"]);
            lPartner.DisplayName = Text(aRow["DISPLAYNAME"]);
            lPartner.DisplayIdent = Text(aRow["DISPLAYIDENT"]);
            lPartner.HasPartnerSuccesor = aRow["HASPARTNERSUCCESOR"].ToString() == "Y";
            lPartner.IsPartnerObsolete = aRow["ISPARTNEROBSOLETE"].ToString() == "Y";
            lPartner.Type = Text(aRow["CLIENTTYPE"]);
            lPartner.IdSiebel = aRow["IDSIEBEL"] == DBNull.Value ? (long?)null : Convert.ToInt64(aRow["IDSIEBEL"]);
            lPartner.MIDAS = Text(aRow["MIDAS"]);
            lPartner.Rating = Text(aRow["RATING"]);
            lPartner.RatingModel = Text(aRow["RATINGMODEL"]);
            lPartner.RatingApprovalDate = aRow["RATINGAPPROVALDATE"] == DBNull.Value ? null : Convert.ToDateTime(aRow["RATINGAPPROVALDATE"]).ToString("yyyy-MM-dd");
            lPartner.Crs = Text(aRow["CRS"]);
            if (aRow["IDUSERPRIMARYCARERISK"] != DBNull.Value)
                lPartner.PrimaryCareRisk = new Partner.Care { IdUser = Convert.ToInt64(aRow["IDUSERPRIMARYCARERISK"]) };
            lPartner.GamsClient = aRow["GAMSCLIENT"] == DBNull.Value ? (int?)null : Convert.ToInt32(aRow["GAMSCLIENT"]);
            lPartner.PamRbCz = aRow["PAMRBCZ"] == DBNull.Value ? (int?)null : Convert.ToInt32(aRow["PAMRBCZ"]);
            lPartner.Pam = Text(aRow["PAM"]);
            lPartner.Gics = Text(aRow["GICS"]);
            return lPartner;
        }

        private static string Text(object aValue)
        {
            return aValue == DBNull.Value ? null : aValue.ToString();
        }
    }
}
