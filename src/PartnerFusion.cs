/*
 * Moves a predecessor partner's data onto a successor partner through database package procedures,
 * after first copying the successor's main group from the subject directory. FusionAcceptance and
 * FusionEssFolder both call GetSuccessorGroup and pass the id it returns to their procedure as
 * aIdGroup. Before its procedure runs, FusionAcceptance cancels the contracts of the predecessor's
 * completed loan files. After committing, it reopens the contracts whose product has no completed
 * folder at the successor.
 */
using System;
using System.Data;
using cz.belletix.ISRCorporateBase;
using cz.belletix.db;
using cz.belletix.isor.Frame;
using RB.Isor.Common.Services;

namespace cz.belletix.ISRCorporateBase
{
    public class PartnerFusion
    {
        /// <summary>
        /// Cancels the contract of each folder the query finds. It marks the folder itself CANCELED
        /// only when the successor already has a completed folder for the same product, then runs
        /// the fusion procedure and commits. Example: three folders with SUCC_EXIST Y, N and N end
        /// with one folder and its contract cancelled and two contracts back at COMPLETED.
        /// </summary>
        public static void FusionAcceptance(DBLib aDb, long aIdPredecessor, long aIdSuccessor, long aIdUser, string aUser)
        {
            long aIdGroup  = GetSuccessorGroup(aDb, aIdSuccessor, aIdUser, aUser);
            bool bRel = false;
            // Selects loan files where the predecessor is main borrower and the folder state is
            // COMPLETED. Each file must hold a current, non-cancelled DMZI or DMZD document from
            // the folder's last approval procedure. SUCC_EXIST comes from the package function
            // called with the successor and the product, and is compared below with Y and N.
            string sql = @"SELECT DISTINCT F.IDFOLDER, RM_PartnerFusion_Pkg.ExistCompletedProductFolder(@IDPS, L_PROD.IDLIST) SUCC_EXIST
			FROM RM_PARTNER P 
			JOIN RM_PARTNERFOLDER PF ON PF.IDPARTNER = P.IDPARTNER
			JOIN RM_PARTNERFOLDERTYPE PFT ON PF.IDPARTNERFOLDERTYPE = PFT.IDPARTNERFOLDERTYPE
			JOIN RM_FOLDER F ON PF.IDFOLDER = F.IDFOLDER
			JOIN RM_FOLDERTYPE FT ON F.IDFOLDERTYPE = FT.IDFOLDERTYPE
			JOIN RM_FOLDERSTATE FS ON FS.IDFOLDER = F.IDFOLDER
			JOIN RM_FOLDERSTATETYPE FST ON FST.IDFOLDERSTATETYPE = FS.IDFOLDERSTATETYPE
			JOIN RM_FOLDERSTATETYPE FSTC ON FSTC.IDFOLDERSTATETYPE = F.IDFOLDERSTATETYPE
			JOIN RM_DOCINFOLDER DIF ON DIF.IDFOLDER = F.IDFOLDER
			JOIN RM_DOCUMENT DOC ON DIF.IDDOCUMENT = DOC.IDDOCUMENT
			JOIN RM_DOCUMENTTYPE DT ON DOC.IDDOCUMENTTYPE = DT.IDDOCUMENTTYPE
			JOIN RM_DOCUMENTITEM DI ON DOC.IDDOCUMENT = DI.IDDOCUMENT
			JOIN RM_DOCUMENTITEMEX DIE ON DI.IDDOCUMENTITEM = DIE.IDDOCUMENTITEM
			JOIN RM_AUTHPRODUCTLOANTYPE ALTP ON DIE.IDAUTHPRODUCTLOANTYPE = ALTP.IDAUTHPRODUCTLOANTYPE
			JOIN RM_LIST L_PROD ON ALTP.IDLISTPRODUCT = L_PROD.IDLIST
			JOIN RM_APPRPROCDOC APDOC ON APDOC.IDDOCUMENT = DOC.IDDOCUMENT
			WHERE P.IDPARTNER = @IDP 
			AND FT.CODE = 'DMFILE'
			AND PFT.CODE = 'MAINBORROWER' AND FST.CODE IN ('COMPLETED') AND FSTC.CODE IN ('INPROCESS','COMPLETED')
			AND DT.CODE IN ('DMZI/001', 'DMZD/001')
			AND RM_Document_pkg.GetDocumentStateCode(DOC.IDDOCUMENT) != 'CANCELED'
			AND SYSDATE BETWEEN DIF.VALIDFROM AND DIF.VALIDTO
			AND SYSDATE BETWEEN DT.VALIDFROM AND DT.VALIDTO
			AND APDOC.IDAPPROVALPROCEDURE = RM_FOLDER_PKG.GetFolderLastApprovalProcedure(DIF.IDFOLDER)
			AND ALTP.IDFUNCPRODGROUP IS NOT NULL";

            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddLong("IDP", aIdPredecessor);
            pc.AddLong("IDPS", aIdSuccessor);

            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sql, pc);

            // Counts contracts already switched to CANCELED, so the catch block reverts exactly
            // the first nCancelled rows in table order. If the second row's SetContract throws,
            // only the first row is reverted; if SetFolderState throws, its own row has already
            // been counted and is reverted too.
            int nCancelled = 0;
            try
            {
                foreach (DataRow r in dt.Rows)
                {
                    RM.SALEMDb.SetContract(Db.GetConnection(), Convert.ToInt32(r["IDFOLDER"]), "CANCELED", (int)aIdUser, ref bRel);
                    nCancelled++;
                    if (r["SUCC_EXIST"].ToString() == "Y")
                        isrFolder.SetFolderState(aDb, Convert.ToInt32(r["IDFOLDER"]), "CANCELED", aIdUser, aUser, true);
                }

                pc = new ParameterCollection(aDb);
                pc.AddLong("aIdPredecessor", aIdPredecessor);
                pc.AddLong("aIdSuccessor", aIdSuccessor);
                pc.AddLong("aIdGroup", aIdGroup);
                pc.AddLong("aIdUser", aIdUser);
                pc.AddString("aUser", aUser);
                pc.AddDateTime("aNow", DateTime.Now);

                aDb.ExecuteProcedure("RM_PartnerFusion_pkg.FusionAcceptance", pc);

                // Commits only after every cancellation and the procedure have succeeded; a
                // failure in either goes to the catch instead.
                aDb.CommitTransaction();
            }
            catch
            {
                // If the fusion does not complete, the contracts cancelled above are set back to COMPLETED.
                for (int i = 0; i < nCancelled; i++)
                    RM.SALEMDb.SetContract(Db.GetConnection(), Convert.ToInt32(dt.Rows[i]["IDFOLDER"]), "COMPLETED", (int)aIdUser, ref bRel);
                throw;
            }

            // Runs only after a successful commit. Rows without a completed successor folder get
            // their contract set back to COMPLETED, so only the contracts of folders cancelled
            // above stay CANCELED.
            foreach (DataRow r in dt.Rows)
            {
                if (r["SUCC_EXIST"].ToString() == "N")
                    RM.SALEMDb.SetContract(Db.GetConnection(), Convert.ToInt32(r["IDFOLDER"]), "COMPLETED", (int)aIdUser, ref bRel);
            }
        }

        /// <summary>
        /// Prepares the group the same way as FusionAcceptance, but transfers one folder through
        /// its own procedure and neither cancels contracts nor commits here.
        /// </summary>
        public static void FusionEssFolder(DBLib aDb, long aIdFolder, long aIdPredecessor, long aIdSuccessor, long aIdUser, string aUser)
        {
            long aIdGroup = GetSuccessorGroup(aDb, aIdSuccessor, aIdUser, aUser);

            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddLong("aIdFolder", aIdFolder);
            pc.AddLong("aIdPredecessor", aIdPredecessor);
            pc.AddLong("aIdSuccessor", aIdSuccessor);
            pc.AddLong("aIdGroup", aIdGroup);
            pc.AddString("aUser", aUser);
            pc.AddDateTime("aNow", DateTime.Now);

            aDb.ExecuteProcedure("RM_PartnerFusion_pkg.FusionEssFolder", pc);
        }

        /// <summary>
        /// Copies the successor subject's main group into a new, initially empty LM group and
        /// returns its id. It returns -1 when there is no group, the group id is not positive, or
        /// the group has no members. Null members and members without an identifier are skipped.
        /// </summary>
        private static long GetSuccessorGroup(DBLib aDb, long aIdSuccessor, long aIdUser, string aUser)
        {
            Partner oPartnerSucc = SubjectDirectory.GetPartnerByIdPartner(aDb, aIdSuccessor, aUser);
            SubjebelleTixService.Group grp = SubjebelleTix.GetSubjectMainGroup(oPartnerSucc.IdSubject, null);

            long id_Grp = -1;
            if (grp != null && grp.Id > 0 && grp.GroupMember != null && grp.GroupMember.Length > 0)
            {
                id_Grp = isrEssApprovalFolder.CreateLMGroupEmpty(aDb, grp.Name, grp.Code, grp.Id.ToString(), aUser);

                foreach (SubjebelleTixService.GroupMember grpMem in grp.GroupMember)
                {
                    if (grpMem != null && grpMem.SubjectIdentifier != null)
                    {
                        SubjectDirectory.ExternalSource oSource;
                        try
                        {
                            // Parsing ignores case; an unknown or null source string falls back to
                            // the enum's default value, so one bad member does not abort the group
                            // copy.
                            oSource = (SubjectDirectory.ExternalSource)Enum.Parse(typeof(SubjectDirectory.ExternalSource), grpMem.SubjectIdentifier.Source, true);
                        }
                        catch
                        {
                            oSource = default(SubjectDirectory.ExternalSource);
                        }

                        var partner = SubjectDirectory.GetPartnerByExternalId(aDb, grpMem.SubjectIdentifier.Value, oSource, aUser);
                        isrEssApprovalFolder.AddLMGroupMember(aDb, 0, id_Grp, partner.DisplayName, partner.DisplayIdent, partner.Type, partner.IdPartner, partner.IdSubject.ToString(), false, false, false, aIdUser, aUser, out var oLink);
                    }
                }
            }

            return id_Grp;
        }
    }
}
