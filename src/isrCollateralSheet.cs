/*
 * Finds, creates, fills, moves, reassigns and cancels collateral-sheet folders tied to an approval
 * procedure, and queries their sheet and limit-overview documents with Oracle SQL. When aIsNewCS
 * is false and a sheet has reached its closable step, WriteCsToKzAndGenerateCollateralTask does
 * several things in turn. It calls WriteInfoToKZFromESS to write the sheet's collateral-to-limit
 * links into KZ records through KartaZajisteniServices within one DBLib_Wrapper transaction, then
 * approves the documents and closes the step. Finally it uses CompareCSFolders to match each
 * limit, sublimit and collateral to its predecessor on the previous sheet; that result, together
 * with ExistsCollateralTask, decides whether a collateral task is generated. The Check methods
 * read KZ records and return a message or flag for the caller. All members are static, the logger
 * is the only shared field, and the acting user comes from UserIdentity.Current.
 */
using cz.belletix.db;
using cz.belletix.isor.Frame;
using cz.belletix.isor.Utils;
using log4net;
using Oracle.DataAccess.Client;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using RB.Isor.Common.Data;
using RB.Isor.Common.Lists;
using RB.Isor.KartaZajisteni.Bll;
using RB.Isor.KartaZajisteni.Data;
using RB.Isor.KartaZajisteni.Data.Ciselniky;
using RB.Isor.KartaZajisteni.Data.Common;
using RM;
using cz.belletix.isor.BaseObjects;

namespace cz.belletix.ISRCorporateBase
{
    /// <summary>
    /// Holds only static members, so each method depends only on its arguments, the database and
    /// UserIdentity.Current. Several methods take a DBLib yet also open their own OracleConnection
    /// through Db.GetConnection() for the FolderDb, StepDb and CollEvidSheetsDb calls.
    /// </summary>
    public class isrCollateralSheet
    {
        /// <summary>
        /// Logger named after the declaring type. Debug lines trace the workflow moves, the
        /// CompareCSFolders decisions and the KZ write steps, and InfoFormat records which write
        /// path was taken and by which user.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns the non-cancelled 'COLLATERALFILE' folder of the partner that is linked to the
        /// approval procedure through rm_folderex.idapesscorp and holds a non-cancelled 'PAEC/003'
        /// document, or null when there is none. The row carries that document's ez_uncoveredrisk
        /// and ez_collateralrating. It also carries the id of the folder's valid 'PAEC/003'
        /// document from RM_Folder_pkg.GetFolderValidIdDocByTypeCode. The query has no ORDER BY, so
        /// when several rows match, the one taken is whichever the database returns first.
        /// </summary>
        public static DataRow GetCollateralSheetFolder(DBLib aDB, long aIDPartner,  long aIDApprovalProcedure)
        {
            DataRow _ret = null;

            string lSql = @"SELECT f.idfolder, f.code, f.createdat, dex.ez_uncoveredrisk, dex.ez_collateralrating,
								  RM_Folder_pkg.GetFolderValidIdDocByTypeCode(f.idfolder, 'PAEC/003') as IdDocumentCollateralSheet
							FROM rm_folder f
							JOIN rm_partnerfolder pf ON pf.idfolder = f.idfolder
							join rm_foldertype ft on ft.idfoldertype = f.idfoldertype
							join rm_folderstatetype fst on fst.idfolderstatetype = f.idfolderstatetype
							JOIN rm_folderex fex ON fex.idfolder = f.idfolder
							JOIN rm_docinfolder dif ON dif.idfolder = f.idfolder
							JOIN rm_document d ON d.iddocument = dif.iddocument
							JOIN rm_documenttype dt ON dt.iddocumenttype = d.iddocumenttype
							JOIN rm_documentstatetype dst on dst.iddocumentstatetype = d.iddocumentstatetype
							JOIN rm_documentex dex ON dex.iddocument = d.iddocument
							WHERE pf.idpartner = @IDP
							  AND ft.code = 'COLLATERALFILE'
							  AND fst.code <> 'CANCELED'
							  AND fex.idapesscorp = @IDAP
							  AND dt.code = 'PAEC/003'
							  AND dst.code <> 'CANCELED'";

            // Both ids are bound as named parameters @IDP and @IDAP rather than written into the
            // SQL text.
            ParameterCollection lPc = new ParameterCollection(aDB);
            lPc.AddLong("IDP", aIDPartner);
            lPc.AddLong("IDAP", aIDApprovalProcedure);
            DataTable lDT = new DataTable();
            aDB.FillDataTable(lDT, lSql, lPc);
            
            // No matching row leaves _ret null, so callers must test the result before reading
            // columns.
            if (lDT.Rows.Count > 0)
            {
                _ret = lDT.Rows[0];
            }
            return _ret;
        }

        //IdPartner NULL => All, IdPartner NOT NULL => All without aIdPartner - call from CollateralSheet_Grid.aspx
        private static DataTable GetCollateralSheetFoldersForAP(DBLib aDB, object[] aIDPartners, long aIDApprovalProcedure)
        {
            // The partner ids are turned into text for a NOT IN list. When that text is null or
            // empty, no partner filter is added and every non-cancelled folder of the procedure
            // comes back. Otherwise the listed partners' folders are left out, and those remaining
            // are what CancelCollateralSheetFolders cancels.
            string ids=Util.ArrOfIDsToString(aIDPartners);

            // Unlike GetCollateralSheetFolder, this query does not check the folder type. It
            // selects every column of any non-cancelled folder whose rm_folderex.idapesscorp is
            // the procedure.
            string lSql = @"SELECT f.* from rm_folder f
							JOIN rm_folderex fex ON fex.idfolder = f.idfolder
							JOIN rm_partnerfolder pf ON pf.idfolder = f.idfolder
							JOIN rm_folderstatetype fst ON fst.idfolderstatetype = f.idfolderstatetype
							WHERE fex.idapesscorp = @IDAP
							AND fst.code <> 'CANCELED'";

            if (!string.IsNullOrEmpty(ids))
            {
                // The id text is concatenated into the SQL rather than bound, so it has to be a
                // comma-separated list of numeric ids for the statement to parse.
                lSql += " AND pf.idpartner NOT IN (" + ids + ")";
            }

            ParameterCollection lPc = new ParameterCollection(aDB);
            lPc.AddLong("IDAP", aIDApprovalProcedure);
            DataTable lDT = new DataTable();
            aDB.FillDataTable(lDT, lSql, lPc);
            return lDT;            
        }

        /// <summary>
        /// Returns idfolder and idpartner for every non-cancelled folder linked to the procedure,
        /// with no partner or folder-type filter. The ...ForESSFolder methods use it to find the
        /// folders to reassign or move. GetPreviousCollateralSheets treats an empty result as the
        /// signal to step one procedure further back.
        /// </summary>
        public static DataTable GetCollateralSheetFoldersForAP(DBLib aDB, long aIDApprovalProcedure)
        {
            string lSql = @"SELECT f.idfolder, pf.idpartner
							FROM rm_folder f
							JOIN rm_partnerfolder pf ON pf.idfolder = f.idfolder
							JOIN rm_folderex fex ON fex.idfolder = f.idfolder
							JOIN rm_folderstatetype fst ON fst.idfolderstatetype = f.idfolderstatetype
							WHERE fex.idapesscorp = @IDAP
							AND fst.code <> 'CANCELED'";

            ParameterCollection lPc = new ParameterCollection(aDB);
            lPc.AddLong("IDAP", aIDApprovalProcedure);
            DataTable lDT = new DataTable();
            aDB.FillDataTable(lDT, lSql, lPc);
            return lDT;
        }

        /// <summary>
        /// Cancels the procedure's folders that do not belong to the listed partners, or all of
        /// them when the list yields no ids. Each folder is set to 'CANCELED' in its own
        /// FolderDb.SetFolderState call, using a connection from Db.GetConnection() rather than
        /// aDB, under the current user's id and short name. The query excludes already cancelled
        /// folders, so a repeated call does not cancel a folder twice.
        /// </summary>
        public static void CancelCollateralSheetFolders(DBLib aDB, object[] aIDPartners, long aIDApprovalProcedure)
        {
            DataTable lDt = GetCollateralSheetFoldersForAP(aDB, aIDPartners, aIDApprovalProcedure);
            foreach (DataRow dr in lDt.Rows)
            {
                FolderDb.SetFolderState(Db.GetConnection(), Convert.ToInt32(dr["IdFolder"]), "CANCELED", UserIdentity.Current.IdUser, UserIdentity.Current.ShortName);
            }
        }

        /// <summary>
        /// Works like CancelCollateralSheetFolders but with no partner exclusion: every
        /// non-cancelled folder of the procedure is set to 'CANCELED'.
        /// </summary>
        public static void CancelCollateralSheetFoldersForAP(DBLib aDB, long aIDApprovalProcedure)
        {
            DataTable lDt = GetCollateralSheetFoldersForAP(aDB, aIDApprovalProcedure);
            foreach (DataRow dr in lDt.Rows)
            {
                FolderDb.SetFolderState(Db.GetConnection(), Convert.ToInt32(dr["IdFolder"]), "CANCELED", UserIdentity.Current.IdUser, UserIdentity.Current.ShortName);
            }
        }

        /// <summary>
        /// Returns true when the partner has at least one 'COLLATERALFILE' folder in state
        /// 'INPROCESS' whose approval procedure belongs to a folder other than aIDFolder. aIDFolder
        /// is compared with rm_approvalprocedure.idfolder, so it is the folder that owns the
        /// procedure, not a collateral-sheet folder. The int partner id is bound with AddLong.
        /// </summary>
        public static bool GetOtherCollateralSheetFolders(DBLib aDB, int aIDPartner, long aIDFolder)
        {
            string lSql = @"SELECT f.idfolder FROM rm_folder f
							JOIN rm_partnerfolder pf ON pf.idfolder = f.idfolder
							join rm_foldertype ft on ft.idfoldertype = f.idfoldertype
							join rm_folderstatetype fst on fst.idfolderstatetype = f.idfolderstatetype
							JOIN rm_folderex fex ON fex.idfolder = f.idfolder
							JOIN rm_approvalprocedure ap ON ap.idapprovalprocedure = fex.idapesscorp
							WHERE pf.idpartner = @IDPARTNER
								AND ft.code = 'COLLATERALFILE'
								AND fst.code = 'INPROCESS'
								AND ap.idfolder <> @IDFOLDER";

            ParameterCollection lPc = new ParameterCollection(aDB);
            lPc.AddLong("IDPARTNER", aIDPartner);
            lPc.AddLong("IDFOLDER", aIDFolder);
            DataTable lDt = new DataTable();
            aDB.FillDataTable(lDt, lSql, lPc);

            return lDt.Rows.Count > 0;
        }

        /// <summary>
        /// Returns the 'C_OLI/001' documents of a procedure as IDDOCUMENT, IDPARTNER, IDFOLDER and
        /// VERSION, highest VERSION first so row 0 is the latest. Documents recorded in
        /// ID_APPROVEDDOCUMENT are read first. Only when there are none does the second query look
        /// at the documents in the procedure's folder, skipping cancelled ones. Both queries yield
        /// the same columns, so callers cannot tell which source answered.
        /// </summary>
        public static DataTable GetCollateralSheetDocumentsForAP(DBLib aDb, long aIdApprovalProcedure)
        {
            string lSql = @"SELECT D.IDDOCUMENT, D.IDPARTNER, AP.IDFOLDER, D.VERSION 
						FROM ID_APPROVEDDOCUMENT AP
						JOIN RM_DOCUMENT D ON ( D.IDDOCUMENT = AP.IDDOCUMENT)
						JOIN RM_DOCUMENTTYPE DT ON (DT.IDDOCUMENTTYPE = AP.IDDOCUMENTTYPE)
						WHERE  DT.CODE = 'C_OLI/001'
							AND AP.IDAPPROVALPROCEDURE = @IDAP
							ORDER BY D.VERSION DESC";

            ParameterCollection lPc = new ParameterCollection(aDb);
            lPc.AddLong("IDAP", aIdApprovalProcedure);
            DataTable lDt = new DataTable();
            aDb.FillDataTable(lDt, lSql, lPc);

            // The fallback builds a fresh ParameterCollection and DataTable for its own query.
            // When neither source has a document, the returned table has no rows.
            if (lDt.Rows.Count == 0)
            {
                lSql = @"SELECT D.IDDOCUMENT, D.IDPARTNER, DIF.IDFOLDER, D.VERSION
					FROM RM_DOCUMENT D
					JOIN RM_DOCINFOLDER DIF ON (DIF.IDDOCUMENT = D.IDDOCUMENT)
					JOIN RM_APPROVALPROCEDURE AP ON (AP.IDFOLDER = DIF.IDFOLDER)
					JOIN RM_DOCUMENTTYPE DT ON (DT.IDDOCUMENTTYPE = D.IDDOCUMENTTYPE) 
					JOIN RM_DOCUMENTSTATETYPE DST ON (DST.IDDOCUMENTSTATETYPE = D.IDDOCUMENTSTATETYPE)
					WHERE DT.CODE = 'C_OLI/001'
						AND DST.CODE <> 'CANCELED'
						AND AP.IDAPPROVALPROCEDURE = @IDAP
					ORDER BY D.VERSION DESC";
                lPc = new ParameterCollection(aDb);
                lPc.AddLong("IDAP", aIdApprovalProcedure);
                lDt = new DataTable();
                aDb.FillDataTable(lDt, lSql, lPc);
            }
            return lDt;
        }

        /// <summary>
        /// Walks back from aIdAP through the procedures returned by
        /// isrEssApprovalFolder.GetPreviousIdMainApprovalProcedure until one has 'C_OLI/001'
        /// documents, and returns those rows with that procedure id in aPrevIdAP. Example: with
        /// aIdAP 30, if the previous procedure 20 has no documents and the one before it, 10, has
        /// two, the two rows of 10 are returned and aPrevIdAP is 10. When the walk reaches a
        /// negative id first, the returned table has no rows and aPrevIdAP holds that negative id.
        /// </summary>
        public static DataTable GetPreviousCollateralSheetsNew(DBLib aDb, long aIdFolder, long aIdAP, out long aPrevIdAP)
        {
            long IdPreviousAP = isrEssApprovalFolder.GetPreviousIdMainApprovalProcedure(aDb, aIdFolder, aIdAP);
            // epx ends the loop. It starts true when there is no previous procedure at all, and
            // then the loop body never runs.
            bool epx = (IdPreviousAP < 0);
            DataTable dt = new DataTable();

            while (!epx)
            {
                // Each step can issue two queries, because GetCollateralSheetDocumentsForAP falls
                // back to the folder's documents when no approved ones are recorded.
                dt = GetCollateralSheetDocumentsForAP(aDb, IdPreviousAP);
                if (dt.Rows.Count == 0)
                {
                    IdPreviousAP = isrEssApprovalFolder.GetPreviousIdMainApprovalProcedure(aDb, aIdFolder, IdPreviousAP);
                    epx = (IdPreviousAP < 0);
                }
                else
                {
                    epx = true;
                }
            }

            aPrevIdAP = IdPreviousAP;
            return dt;
        }

        /// <summary>
        /// Runs the same query as GetOtherCollateralSheetFolders and so returns the same result for
        /// the same arguments: true when the partner has an 'INPROCESS' 'COLLATERALFILE' folder on
        /// a procedure owned by a folder other than aIDFolder.
        /// </summary>
        public static bool GetOtherCollateralSheetDocuments(DBLib aDB, int aIDPartner, long aIDFolder)
        {
            string lSql = @"SELECT f.idfolder FROM rm_folder f
							JOIN rm_partnerfolder pf ON pf.idfolder = f.idfolder
							join rm_foldertype ft on ft.idfoldertype = f.idfoldertype
							join rm_folderstatetype fst on fst.idfolderstatetype = f.idfolderstatetype
							JOIN rm_folderex fex ON fex.idfolder = f.idfolder
							JOIN rm_approvalprocedure ap ON ap.idapprovalprocedure = fex.idapesscorp
							WHERE pf.idpartner = @IDPARTNER
								AND ft.code = 'COLLATERALFILE'
								AND fst.code = 'INPROCESS'
								AND ap.idfolder <> @IDFOLDER";

            ParameterCollection lPc = new ParameterCollection(aDB);
            lPc.AddLong("IDPARTNER", aIDPartner);
            lPc.AddLong("IDFOLDER", aIDFolder);
            DataTable lDt = new DataTable();
            aDB.FillDataTable(lDt, lSql, lPc);

            return lDt.Rows.Count > 0;
        }

        /// <summary>
        /// Creates and saves an 'INPROCESS' collateral-sheet folder for the partner, linked to the
        /// procedure through IDAPEssCorp and authored by the current user, and returns its new id.
        /// When idSalesUser is positive, the folder's current step is first given to that user. The
        /// folder is then moved on with the sales user as the acting user and the current user as
        /// step owner. The move happens only if the step is of type 'TS/900/PAEC'.
        /// </summary>
        public static int CreateCSFolder(DBLib aDB, int aIdPartner, long aIdApprovalProcedure, long idSalesUser)
        {
            FolderDb lFolder = new FolderDb();
            lFolder.IdFolderType = Convert.ToInt32(FolderType.CollateralSheet);
            // The folder name is a resource string looked up by key, not fixed text.
            lFolder.Name = RmUtil.GetString("CollateralFolderTitle");
            lFolder.DateIssued = DateTime.Now;
            lFolder.IdMainBorrower = aIdPartner;
            lFolder.IdAuthor = UserIdentity.Current.IdUser;
            // The state and the client segment are looked up by code ('INPROCESS' among the folder
            // state types, 'CORP' in the 'ClientSegment' list), so the stored ids depend on the
            // list data.
            lFolder.IdFolderStateType = ListDb.GetIdFolderStateTypeFromCode("INPROCESS");
            lFolder.GCC = string.Empty;
            lFolder.GCCNumber = string.Empty;
            lFolder.SmeCorp = Convert.ToInt32(ListDb.GetIdListItemByCode("CORP", "ClientSegment"));
            lFolder.NapojeniKZ = "Y";
            lFolder.IDAPEssCorp = aIdApprovalProcedure;
            // One connection serves the save and the step owner and move calls that follow it.
            OracleConnection conn = Db.GetConnection();
            lFolder.SaveFolder(conn, string.Empty, UserIdentity.Current.IdUser, UserIdentity.Current.ShortName);
            int idFolderCS = Convert.ToInt32(lFolder.IdFolder.ToString());
            // With idSalesUser zero or negative, no step owner change or move is made, and the
            // folder stays on whatever step SaveFolder left it.
            if (idSalesUser > 0)
            {
                SetCSFolderStepOwner(conn, idFolderCS, idSalesUser);
                MoveCSFolderNextAsUser(conn, idFolderCS, idSalesUser, UserIdentity.Current.IdUser);
            }

            return idFolderCS;
        }

        /// <summary>
        /// Fills a new collateral-sheet folder in four stages. Limit items are created into the
        /// folder's valid 'PAEC/002' document from the ESS corporate limits of aIdDocument for the
        /// partner. Collateral items from aCollaterals go into the collaterals document linked to
        /// that limits document. The relations between the two documents are then replaced, and
        /// CalculateSheet stores the sheet result. Both hashtables are keyed by a collateral's
        /// IdCorpLimitCollateral; htCollLimitsRel holds ArrayLists of limit ids and
        /// htCollSublimitsRel holds ArrayLists of sublimit ids.
        /// </summary>
        public static void CreateCSFolderContent(int aIdFolder, int aIdPartner, int aIdDocument, DataRow[] aCollaterals, Hashtable htCollLimitsRel, Hashtable htCollSublimitsRel)
        {
            OracleConnection conn = Db.GetConnection();

            // The limits document drives everything else: the collaterals document is found from
            // it here, and CalculateSheet later finds the sheet document from it too.
            int lIdDocumentLimit = Convert.ToInt32(FolderDb.GetFolderValidIdDocByTypeCode(aIdFolder, "PAEC/002", conn));
            DataTable lDTEssCorpLimits = CollEvidSheetsDb.GetEssCorpLimitsByDocument(conn, aIdDocument, aIdPartner);
            DataTable lDTcreatedLimits = CollEvidSheetsDb.CreateLimitsFromsEss(conn, lDTEssCorpLimits, lIdDocumentLimit);

            int idDocumentCollaterals = Convert.ToInt32(CollEvidSheetsDb.GetIdDocumentCollaterals(conn, lIdDocumentLimit));
            // Collaterals are created with the fixed value 'CZ'. The returned table is read below
            // for each new item's IdDocumentItem and IdCorpLimitCollateral.
            DataTable lDTcreatedCollaterals = CollEvidSheetsDb.CreateCollateralsFromESS(conn, aCollaterals, idDocumentCollaterals, "CZ");

            //smazat
            CollEvidSheetsDb.DeleteAllLimitCollateralRels(conn, lIdDocumentLimit, idDocumentCollaterals);

            //vytvo?it LimitCollateralRels
            ArrayList lAlLimRel;
            // Existing relations between the two documents were deleted just above, so the
            // relations saved in this loop come from the two hashtables alone. Both hashtables
            // must hold an ArrayList under each created collateral's IdCorpLimitCollateral. For a
            // missing key the 'as' cast yields null, and reading Count on it throws.
            foreach (DataRow dr in lDTcreatedCollaterals.Rows)
            {
                int lIdDocumentItem = Convert.ToInt32(dr["IdDocumentItem"]);
                lAlLimRel = htCollLimitsRel[dr["IdCorpLimitCollateral"]] as ArrayList;
                for (int i = 0; i < lAlLimRel.Count; i++)
                {
                    // A limit id from htCollLimitsRel is matched against the IdDocumentItem column
                    // of the created limits, and the first match's IdDocumentItemLimit is linked
                    // to the collateral. Example: with the list [7, 9] and only 7 present, one
                    // relation is saved and 9 is passed over without error.
                    DataRow[] drs = lDTcreatedLimits.Select("IdDocumentItem = " + lAlLimRel[i].ToString());
                    if (drs.Length > 0)
                    {
                        int lIdDocumentItemLimit = Convert.ToInt32(drs[0]["IdDocumentItemLimit"]);
                        CollEvidSheetsDb.SaveLimitCollateralRel(conn, lIdDocumentItemLimit, lIdDocumentItem, true);
                    }
                }
                lAlLimRel = htCollSublimitsRel[dr["IdCorpLimitCollateral"]] as ArrayList;
                for (int i = 0; i < lAlLimRel.Count; i++)
                {
                    // Sublimit ids are matched against IdCorpSublimit instead, so a collateral
                    // tied to a sublimit is linked to the limit row created for that sublimit.
                    DataRow[] drs = lDTcreatedLimits.Select("IdCorpSublimit = " + lAlLimRel[i].ToString());
                    if (drs.Length > 0)
                    {
                        int lIdDocumentItemLimit = Convert.ToInt32(drs[0]["IdDocumentItemLimit"]);
                        CollEvidSheetsDb.SaveLimitCollateralRel(conn, lIdDocumentItemLimit, lIdDocumentItem, true);
                    }
                }
            }

            // vytvo?it RAT hodnoty
            CalculateSheet(idDocumentCollaterals, lIdDocumentLimit);
        }

        /// <summary>
        /// Recomputes a sheet's result from its collateral and limit documents. It builds the
        /// collateral-by-limit relation matrix, and CollEvidSheetsDb.CalculateSheet works the
        /// values out in CZK. The covered share is turned into an uncovered percentage and a
        /// rating, and both are saved on the sheet document found from the limits document.
        /// </summary>
        private static void CalculateSheet(int IdDocumentCollaterals, int IdDocumentLimits)
        {
            // All amounts are aggregated in CZK here, whatever currencies the limits and
            // collaterals carry.
            string AggregateCurrencyISO = "CZK";

            CollateralDb lCollDB = new CollateralDb(IdDocumentCollaterals);
            OracleConnection connection = Db.GetConnection();
            DataTable dtCollaterals = lCollDB.GetCollateralList(connection).Tables[0];
            int NumOfCollaterals = dtCollaterals.Rows.Count;

            DataTable dtLimits = CollEvidLimitsDb.GetLimitItems(connection, IdDocumentLimits);
            int NumOfLimits = dtLimits.Rows.Count;

            // Rows of the jagged matrix follow the row order of dtCollaterals, and columns follow
            // the row order of dtLimits. CollEvidSheetsDb.CalculateSheet receives both tables with
            // the matrix, so neither table may be reordered between here and that call.
            bool[][] LimitCollateralRelMatrix = new bool[NumOfCollaterals][];
            int i;
            bool[] row;
            for (i = 0; i < NumOfCollaterals; i++)
            {
                row = new bool[NumOfLimits];
                LimitCollateralRelMatrix[i] = row;
            }

            int c;
            int l;
            for (c = 0; c < NumOfCollaterals; c++)
            {
                for (l = 0; l < NumOfLimits; l++)
                {
                    // There is one GetLimitCollateralRel call per pair, with the limit item first
                    // and the collateral item second. Example: 5 collaterals and 4 limits mean 20
                    // database lookups.
                    LimitCollateralRelMatrix[c][l] = CollEvidSheetsDb.GetLimitCollateralRel(connection, Convert.ToInt32(dtLimits.Rows[l]["IdDocumentItem"]), Convert.ToInt32(dtCollaterals.Rows[c]["IdDocumentItem"]));
                }
            }

            // rats has the matrix's shape, one value per collateral and limit, and
            // CollateralCoveredRisk reduces it together with the limits to a covered share.
            object[][] rats = CollEvidSheetsDb.CalculateSheet(dtCollaterals, dtLimits, LimitCollateralRelMatrix, AggregateCurrencyISO);
            double CoveredRisk = CollEvidSheetsDb.CollateralCoveredRisk(dtLimits, rats, AggregateCurrencyISO);
            // CoveredRisk is treated as a fraction. Example: 0.75 gives UncoveredRisk 100 * (1 -
            // 0.75) = 25, and a full 1.0 gives 0. The rating is derived from the fraction, not
            // from the percentage.
            double UncoveredRisk = 100 * (1.0d - CoveredRisk);
            string Rating = CollEvidSheetsDb.CollateralRatingForRisk(CoveredRisk).ToString();
            // The sheet document is found from the limits document, and the percentage and the
            // rating text are saved there.
            int idDocElement = CollEvidSheetsDb.GetIdDocumentSheet(connection, IdDocumentLimits);

            CollEvidSheetsDb.SaveCollateralSheetResult(connection, idDocElement, UncoveredRisk, Rating);
        }

        /// <summary>
        /// Gives every collateral-sheet folder on the ESS folder's latest main procedure to
        /// aIdStepOwner. SetCSFolderStepOwner skips folders that are not 'INPROCESS', so folders in
        /// other states keep their step owner.
        /// </summary>
        public static void SetCSFoldersStepOwnersForESSFolder(DBLib aDb, OracleConnection conn, long aIdFolderESS,long aIdStepOwner)
        {
            long lNewIdAP = isrEssApprovalFolder.GetLatestIdMainApprovalProcedure(aDb, aIdFolderESS);
            DataTable dtFolders = GetCollateralSheetFoldersForAP(aDb, lNewIdAP);

            foreach (DataRow dr in dtFolders.Rows)
            {
                SetCSFolderStepOwner(conn, Convert.ToInt32(dr["IdFolder"]), aIdStepOwner);
            }
        }

        /// <summary>
        /// Reloads the folder and, only in state 'INPROCESS', replaces the owner of its current
        /// step. The previous owner is read before the change and is passed to SaveAsUser as the
        /// user the step is saved under.
        /// </summary>
        private static void SetCSFolderStepOwner(OracleConnection conn, int aIdFolderCS, long aIdStepOwner)
        {
            FolderDb Folder = new FolderDb(aIdFolderCS);
            Folder.GetFolder(conn);
            if (Folder.FolderStateCode == "INPROCESS")
            {
                int idFolderStep = FolderDb.GetFolderCurrentStepId(conn, aIdFolderCS);
                StepDb StepCS = new StepDb(idFolderStep);
                StepCS.GetStep(conn);
                int oldStepOwner = Convert.ToInt32(StepCS.IdStepOwner);
                StepCS.IdStepOwner = aIdStepOwner;
                StepCS.SaveAsUser(conn, oldStepOwner);
            }
        }

        /// <summary>
        /// Moves each collateral-sheet folder of the ESS folder's latest main procedure to its next
        /// step, acting as the current user and passing aIdStepOwner as the owner. Folders whose
        /// current step is not 'TS/900/PAEC' stay where they are.
        /// </summary>
        public static void MoveCSFoldersNextForESSFolder(DBLib aDb, OracleConnection conn, long aIdFolderESS, long aIdStepOwner)
        {
            long lNewIdAP = isrEssApprovalFolder.GetLatestIdMainApprovalProcedure(aDb, aIdFolderESS);
            DataTable dtFolders = GetCollateralSheetFoldersForAP(aDb, lNewIdAP);

            foreach (DataRow dr in dtFolders.Rows)
            {
                log.Debug("MoveCSFoldersNextForESSFolder " + aIdFolderESS + " " + dr["IdFolder"]);
                MoveCSFolderNext(conn, Convert.ToInt32(dr["IdFolder"]), aIdStepOwner);
            }
        }

        private static void MoveCSFolderNext(OracleConnection conn, int aIdFolderCS, long aIdStepOwner)
        {
            // The acting user is the current user. CreateCSFolder calls MoveCSFolderNextAsUser
            // directly so that the sales user can act instead.
            MoveCSFolderNextAsUser(conn, aIdFolderCS, UserIdentity.Current.IdUser, aIdStepOwner);
        }

        /// <summary>
        /// Moves the folder only when its current step is of type 'TS/900/PAEC'. Before the move,
        /// it approves the folder's valid 'PAEC/003' sheet document and the limits and collaterals
        /// documents found from it. After the move, it clones the three, collaterals first and the
        /// sheet last. A move that does not return ActionResult.OK is only logged, and the
        /// documents are cloned anyway.
        /// </summary>
        private static void MoveCSFolderNextAsUser(OracleConnection conn, int aIdFolderCS, long aIdUser, long aIdStepOwner)
        {
            int idFolderStep = FolderDb.GetFolderCurrentStepId(conn, aIdFolderCS);
            StepDb StepCS = new StepDb(idFolderStep);
            StepCS.GetStep(conn);
            if (StepCS.StepTypeCode == "TS/900/PAEC")
            {
                //schvalit dokumenty procesu
                int idDocSheet = Convert.ToInt32(FolderDb.GetFolderValidIdDocByTypeCode(aIdFolderCS, "PAEC/003", conn));
                int idDocLimit = CollEvidSheetsDb.GetIdDocumentLimits(conn, Convert.ToInt32(idDocSheet));
                int idDocColl = CollEvidSheetsDb.GetIdDocumentCollaterals(conn, Convert.ToInt32(idDocSheet));
                DocumentDb.ApproveDocument(conn, idDocSheet);
                DocumentDb.ApproveDocument(conn, idDocLimit);
                DocumentDb.ApproveDocument(conn, idDocColl);

                // The ids are narrowed to int for MoveOnNextStepAsUser; the step moves as aIdUser,
                // with aIdStepOwner passed as the owner.
                ActionResult ar = StepCS.MoveOnNextStepAsUser(conn, Convert.ToInt32(aIdUser), Convert.ToInt32(aIdStepOwner));
                if (ar != ActionResult.OK)
                {
                    log.Debug("MoveOnNextStepAsUser ActionResult " + ar + " IdFolderCS " + aIdFolderCS + " IdUser " + aIdUser + " IdStepOwner " + aIdStepOwner);
                }
                //znovu otevřený dokument (se změnami) pro používání
                DocumentDb.CloneDocument(conn, idDocColl);
                DocumentDb.CloneDocument(conn, idDocLimit);
                DocumentDb.CloneDocument(conn, idDocSheet);
            }
        }

        /// <summary>
        /// Moves each collateral-sheet folder of the ESS folder's latest main procedure back one
        /// step. Only folders whose current step is 'TS/901/PAEC' move.
        /// </summary>
        public static void MoveCSFoldersBackForESSFolder(DBLib aDb, OracleConnection conn, long aIdFolderESS)
        {
            long lNewIdAP = isrEssApprovalFolder.GetLatestIdMainApprovalProcedure(aDb, aIdFolderESS);
            DataTable dtFolders = GetCollateralSheetFoldersForAP(aDb, lNewIdAP);

            foreach (DataRow dr in dtFolders.Rows)
            {
                log.Debug("MoveCSFoldersBackForESSFolder " + aIdFolderESS + " " + dr["IdFolder"]);
                MoveCSFolderBack(conn, Convert.ToInt32(dr["IdFolder"]));
            }
        }

        /// <summary>
        /// At step 'TS/901/PAEC' the folder returns to the step in the first row of
        /// GetPreviousSteps, and that table must hold at least one row or Rows[0] throws. A result
        /// other than ActionResult.OK is logged, not thrown. No documents are approved or cloned on
        /// the way back.
        /// </summary>
        private static void MoveCSFolderBack(OracleConnection conn, int aIdFolderCS)
        {
            int idFolderStep = FolderDb.GetFolderCurrentStepId(conn, aIdFolderCS);
            StepDb StepCS = new StepDb(idFolderStep);
            StepCS.GetStep(conn);
            if (StepCS.StepTypeCode == "TS/901/PAEC")
            {
                int lPreviuosIdStep = Convert.ToInt32(StepCS.GetPreviousSteps(conn).Tables[0].Rows[0]["IdStep"]);
                ActionResult ar = StepCS.MoveBackOnStep(conn, lPreviuosIdStep);
                if (ar != ActionResult.OK)
                {
                    log.Debug("MoveBackOnStep ActionResult " + ar + " IdFolderCS " + aIdFolderCS);
                }
            }
        }

        /// <summary>
        /// Closes the procedure's ready collateral sheets and writes them into KZ. With aIsNewCS
        /// set, the work is handed to isrCollateralSheetNew and nothing else here runs. Otherwise
        /// each folder whose step is 'TS/901/PAEC' with CanBeClosed 'Y' is written to KZ, its
        /// documents are approved and its step is closed. It is then compared with the same
        /// partner's sheet from the nearest earlier procedure that had sheets, to decide whether a
        /// collateral task is generated.
        /// </summary>
        public static void WriteCsToKzAndGenerateCollateralTask(DBLib aDb, DBLib aWfDb, OracleConnection conn, long aIdApprovalProcedure, long aIdFolder, bool aIsNewCS, string codeLanguage)
        {
            if (aIsNewCS)
            {
                log.InfoFormat("WriteCsToKzNEW IdFolder:{0}, User:{1}", aIdFolder, UserIdentity.Current.ShortName);
                // The delegate takes the folder id before the procedure id, the reverse of this
                // method's own parameter order.
                isrCollateralSheetNew.WriteCsToKzAndGenerateCollateralTask(aDb, aWfDb, aIdFolder, aIdApprovalProcedure, codeLanguage);
                return;
            }
            log.InfoFormat("WriteCsToKzOLD IdFolder:{0}, User:{1}", aIdFolder, UserIdentity.Current.ShortName);
            // dtCollSheetsCS lists this procedure's folders with their partners.
            // dtPreviousCollateralSheetFolder lists the folders of the closest earlier procedure
            // that has any, and has no rows when there is none.
            DataTable dtCollSheetsCS = GetCollateralSheetFoldersForAP(aDb, aIdApprovalProcedure);
            DataTable dtPreviousCollateralSheetFolder = GetPreviousCollateralSheets(aDb, aIdFolder, aIdApprovalProcedure);
            if (dtCollSheetsCS.Rows.Count > 0)
            {
                foreach (DataRow dr in dtCollSheetsCS.Rows)
                {
                    int idFolderCS = Convert.ToInt32(dr["IdFolder"]);
                    int idFolderStepCS = FolderDb.GetFolderCurrentStepId(conn, idFolderCS);


                    StepDb StepCS = new StepDb(idFolderStepCS);
                    StepCS.GetStep(conn);
                    // Folders at any other step, or whose step is not closable, are skipped
                    // entirely: nothing is written, approved or compared for them.
                    if (StepCS.StepTypeCode == "TS/901/PAEC" && StepCS.CanBeClosed == "Y")
                    {
                        //aktuálního CS pro daného partnera
                        object idFolderPrevious = null;
                        if (dtPreviousCollateralSheetFolder != null)
                        {
                            if (dtPreviousCollateralSheetFolder.Rows.Count > 0)
                            {
                                // The previous folder is matched by partner, taking the first row
                                // with the same IDPARTNER. A partner with no earlier sheet leaves
                                // idFolderPrevious null.
                                DataRow[] drPrev = dtPreviousCollateralSheetFolder.Select("IDPARTNER = " + dr["IdPartner"].ToString());
                                if (drPrev.Length > 0)
                                {
                                    idFolderPrevious = Convert.ToInt32(drPrev[0]["IdFolder"]);
                                }
                            }
                        }

                        // Writing to KZ comes first, with aIsAutomat true, so WriteInfoToKZFromESS
                        // does not exclude collaterals that already carry a valid link for this
                        // folder. If the write throws, nothing is approved, the step stays open
                        // and the remaining folders are not processed.
                        WriteInfoToKZFromESS(aDb, idFolderCS, idFolderPrevious, true, codeLanguage);

                        // The sheet document, its limits and collaterals documents and the
                        // folder's 'STMT/001' document are all approved before the step is closed.
                        object oDocSheet = FolderDb.GetFolderValidIdDocByTypeCode(idFolderCS, "PAEC/003", conn);
                        DocumentDb.ApproveDocument(conn, oDocSheet);

                        int idDocCollLimits = CollEvidSheetsDb.GetIdDocumentLimits(conn, Convert.ToInt32(oDocSheet));
                        DocumentDb.ApproveDocument(conn, idDocCollLimits);

                        int idDocCollColls = CollEvidSheetsDb.GetIdDocumentCollaterals(conn, Convert.ToInt32(oDocSheet));
                        DocumentDb.ApproveDocument(conn, idDocCollColls);

                        object oSubmisionDoc = FolderDb.GetFolderValidIdDocByTypeCode(idFolderCS, "STMT/001", conn);
                        DocumentDb.ApproveDocument(conn, oSubmisionDoc);

                        StepCS.CloseStep(conn);

                        FolderDb foldCS = new FolderDb(idFolderCS);
                        foldCS.GetFolder(conn);
                        // The task check uses the main borrower read back from the saved folder,
                        // not the IdPartner column of dtCollSheetsCS.
                        int mainBorrower = Convert.ToInt32(foldCS.IdMainBorrower);

                        bool bExistsCollateralTask = ExistsCollateralTask(aDb, mainBorrower);
                        bool unEqualCSFolders = false;
                        // Without a previous sheet for the partner, nothing is compared and no
                        // task is generated, even when the partner has no collateral task.
                        if (idFolderPrevious != null)
                        {
                            // CompareCSFolders also marks the changed limit items, collateral
                            // items and relations on the current sheet, so it writes to the
                            // database as well as comparing.
                            unEqualCSFolders = CompareCSFolders(conn, aDb, aWfDb, mainBorrower, idFolderCS, idDocCollLimits, idDocCollColls, Convert.ToInt32(idFolderPrevious));
                            //mám/nemám zalo?it ?KOL?
                            if (unEqualCSFolders || !bExistsCollateralTask)
                            {
                                // A task is generated when the sheets differ, or when they match
                                // but the partner has no open or recently fulfilled task. The flag
                                // passed is true exactly in the matching case. The procedure id
                                // passed with it comes from isrEssApprovalFolder.GetLastFolderAM
                                // for the owning folder.
                                long lIdAPNew = isrEssApprovalFolder.GetLastFolderAM(aDb, aWfDb, aIdFolder);
                                TaskDb t = new TaskDb();
                                t.GenerateSetCollateralTask(conn, idFolderCS, !unEqualCSFolders, UserIdentity.Current.IdUser, UserIdentity.Current.ShortName, lIdAPNew);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same comparison and task decision as the write path for explicit ids, without
        /// writing to KZ, approving documents or closing steps, and returns whether the sheets
        /// differ. The task is generated through the overload that takes no procedure id.
        /// </summary>
        public static bool CompareCSFoldersTest(DBLib aDb, DBLib aWfDb, int aIdFolder, int aIdDocSheet, int aIdPrevFolder)
        {
            OracleConnection conn = Db.GetConnection();

            //CS - aktuální stav
            int idDocCollLimits = CollEvidSheetsDb.GetIdDocumentLimits(conn, Convert.ToInt32(aIdDocSheet));
            int idDocCollColls = CollEvidSheetsDb.GetIdDocumentCollaterals(conn, Convert.ToInt32(aIdDocSheet));

            FolderDb foldCS = new FolderDb(aIdFolder);
            foldCS.GetFolder(conn);
            int mainBorrower = Convert.ToInt32(foldCS.IdMainBorrower);

            //daný úkol existuje a není dokončen
            bool bExistsCollateralTask = ExistsCollateralTask(aDb, mainBorrower);
            bool unEqualCSFolders = false;

            unEqualCSFolders = CompareCSFolders(conn, aDb, aWfDb, mainBorrower, aIdFolder, idDocCollLimits, idDocCollColls, aIdPrevFolder);

            if (unEqualCSFolders || !bExistsCollateralTask)
            {
                TaskDb t = new TaskDb();
                t.GenerateSetCollateralTask(conn, aIdFolder, !unEqualCSFolders, UserIdentity.Current.IdUser, UserIdentity.Current.ShortName);
            }

            return unEqualCSFolders;
        }

        /// <summary>
        /// Counts the partner's 'SETCOLLATERAL_AUT' tasks that are 'INPROCESS', or 'FULFILLED' with
        /// a fulfillment date later than NOW minus the RCB_TASK_INTERVAL value. Oracle subtracts a
        /// number from a date in days. Example: with the value at 30, a task fulfilled 10 days ago
        /// counts and one fulfilled 40 days ago does not. Fulfillment terms are joined only when
        /// NOW lies between VALIDFROM and VALIDTO, so a FULFILLED task without such a term has a
        /// null date and is not counted.
        /// </summary>
        public static bool ExistsCollateralTask(DBLib aDb, long aIdPartner)
        {
            string lSql = @"SELECT COUNT(1) FROM RM_TASK T
						JOIN RM_TASKTYPE TT ON TT.IDTASKTYPE = T.IDTASKTYPE
						JOIN RM_TASKSTATETYPE TST ON TST.IDTASKSTATETYPE = T.IDTASKSTATETYPE
						LEFT JOIN RM_TASKFULFILLTERM F ON F.IDTASK = T.IDTASK AND @NOW BETWEEN F.VALIDFROM AND F.VALIDTO
						WHERE T.IDPARTNER = @IDPARTNER
						AND TT.CODE = 'SETCOLLATERAL_AUT'
						AND (
							TST.CODE = 'INPROCESS'
							OR (TST.CODE = 'FULFILLED' AND F.FULFILLMENTDATE > @NOW - (SELECT IVALUE FROM RM_RCBPARAM WHERE CODE = 'RCB_TASK_INTERVAL'))
						)";

            ParameterCollection lPc = new ParameterCollection(aDb);
            lPc.AddDateTime("NOW", DateTime.Now);
            lPc.AddLong("IDPARTNER", aIdPartner);

            long lRowCount = aDb.GetLongResult(lSql, lPc);

            return lRowCount > 0;
        }

        /// <summary>
        /// Compares the current sheet with the previous one and returns true on any difference,
        /// marking what differs. Each current limit, sublimit and collateral is matched to a
        /// predecessor by walking its clone chain back into the previous sheet's ids. A matched
        /// item counts as changed when its maturity or compared attributes differ, and an unmatched
        /// one counts as new. Previous items left unmatched count only if their ValueCZK is
        /// positive. Finally every collateral-limit pair is compared with the pair of their
        /// predecessors.
        /// </summary>
        public static bool CompareCSFolders(OracleConnection conn, DBLib aDb, DBLib aWfDb, int aIdPartner, int aIdFolder, int aIdDocLimits, int aIdDocColls, int aIdPrevFolder)
        {
            log.Debug("--------------------------------------------");
            log.Debug(DateTime.Now.ToString() + "  CompareCSFolders");
            log.Debug("IdFolder = " + aIdFolder.ToString() + "  IdPrevFolder = " + aIdPrevFolder.ToString());
            // The flag only ever goes from false to true, so a later check cannot undo an earlier
            // difference. All checks still run, so every change gets marked.
            bool UnequalCSFolders = false;

            // Collects the document item ids of changed or new limits, sublimits and collaterals.
            // They are marked only after all comparisons have run.
            ArrayList changeLimitItem = new ArrayList();
            // The previous collaterals document is found from the previous folder's 'PAEC/002'
            // limits document, the same way CreateCSFolderContent finds it.
            int idDocumentLimitsPrev = Convert.ToInt32(FolderDb.GetFolderValidIdDocByTypeCode(aIdPrevFolder, "PAEC/002", conn));
            int idDocumentCollateralsPrev = CollEvidSheetsDb.GetIdDocumentCollaterals(conn, idDocumentLimitsPrev);

            DataTable dtLimitItems = CollEvidLimitsDb.GetLimitItems(conn, aIdDocLimits);
            DataTable dtLimitItemsPrev = CollEvidLimitsDb.GetLimitItems(conn, idDocumentLimitsPrev);

            //lokální objekty collateral a collateralistprev
            CollateralDb lCollDB = new CollateralDb(aIdDocColls);
            DataTable dtColls = lCollDB.GetCollateralList(conn).Tables[0];

            CollateralDb lCollDBPrev = new CollateralDb(idDocumentCollateralsPrev);
            DataTable dtPrevColls = lCollDBPrev.GetCollateralList(conn).Tables[0];

            // Previous ids are kept as '*'-delimited strings for the INSTR filters in the
            // clone-chain queries. Example: ids 11 and 12 give '*11*12*', and a search for '*1*'
            // finds nothing, so one id never matches inside another.
            string lIDS = "*";
            string lIDSS = "*";

            // lIDPrev and lIDSSPrev start with every previous limit and sublimit id. Matched
            // predecessors are removed below, so whatever remains after the loop was dropped from
            // the new sheet. lImapPrev and lIsmapPrev map those ids to their previous document
            // item ids.
            ArrayList lIDPrev = new ArrayList();
            ArrayList lIDSSPrev = new ArrayList();
            Hashtable lImapPrev = new Hashtable();
            Hashtable lIsmapPrev = new Hashtable();

            for (int i = 0; i < dtLimitItemsPrev.Rows.Count; i++)
            {
                DataRow dr = dtLimitItemsPrev.Rows[i];
                long lIdDI = Convert.ToInt64(dr["iddocumentitem"]);
                // Idesscorplimit is converted for every previous row before the sublimit test, so
                // it must hold a value even on sublimit rows. A row with a non-empty
                // Idcorpsublimit is kept only in the sublimit structures.
                long lIdESSCorpLimit = Convert.ToInt64(dr["Idesscorplimit"]);
                string lIdSublimit = dr["Idcorpsublimit"].ToString();
                if (!string.IsNullOrEmpty(lIdSublimit))
                {
                    lIDSS += lIdSublimit + "*";
                    lIDSSPrev.Add(Convert.ToInt64(lIdSublimit));
                    lIsmapPrev[Convert.ToInt64(lIdSublimit)] = lIdDI;
                }
                else
                {
                    lIDS += lIdESSCorpLimit.ToString() + "*";
                    lIDPrev.Add(lIdESSCorpLimit);
                    lImapPrev[lIdESSCorpLimit] = lIdDI; 
                }
            }
            log.Debug("prev limits: " + lIDS);
            log.Debug("prev sublimits: " + lIDSS);

            //změna v limitech/sublimitech
            //nový soubor, smaž? soubor
            //parametry limitů/sublimitů
            ArrayList lNewLimit = new ArrayList();
            // The relation check later in this method reads only
            // lNewSubLimitIdLimitIdDocumentItemLimit from the tables declared here. It maps a
            // current limit or sublimit document item to its predecessor's document item, for both
            // kinds despite its name. lNewLimit and lNewSubLimit collect items that have no
            // predecessor.
            ArrayList lNewSubLimit = new ArrayList();
            Hashtable lNewLimitIDDocumentLimit = new Hashtable();
            Hashtable lNewSubLimitIDDocumentLimit = new Hashtable();
            Hashtable lLimitDocumentItemIDs = new Hashtable();
            Hashtable lNewSubLimitIdLimitIdDocumentItemLimit = new Hashtable();
            Hashtable lLimitIDs = new Hashtable();


            foreach (DataRow dr in dtLimitItems.Rows)
            {
                long lIdLimitDocumentItem = Convert.ToInt64(dr["iddocumentitem"]);
                // A row with a non-empty Idcorpsublimit is handled as a sublimit. Otherwise a
                // non-empty Idesscorplimit makes it a whole limit, and a row with neither is
                // ignored.
                if (!string.IsNullOrEmpty(dr["Idcorpsublimit"].ToString()))
                {
                    long lIdLimit = Convert.ToInt64(dr["Idesscorplimit"]);
                    long lIdSubLimit = Convert.ToInt64(dr["Idcorpsublimit"]);
                    log.Debug("sublimit: " + lIdSubLimit.ToString());

                    lLimitIDs[lIdSubLimit] = lIdLimitDocumentItem;

                    //predchozi limit/sublimit?
                    string lSql = @"SELECT i.* FROM id_corpsublimit i
									WHERE INSTR('" + lIDSS.ToString() + @"', '*' || i.idcorpsublimit || '*') > 0
									CONNECT by PRIOR i.idclonedfrom = i.idcorpsublimit
									START WITH i.idcorpsublimit = " + lIdSubLimit.ToString();
                    // The query above starts at the current sublimit and follows idclonedfrom from
                    // each row to the row it was cloned from. Oracle applies the WHERE filter
                    // after building the chain, so ancestors not on the previous sheet are walked
                    // through but not returned. Example: 300 cloned from 200, which was cloned
                    // from 100, with lIDSS '*100*', returns only 100. The first row returned is
                    // the nearest ancestor on the previous sheet. The ids are written into the
                    // text, hence no parameters.
                    DataTable lDt23 = aDb.GetDataTable(lSql, null);

                    long lIdPrevSublimit = -1, lPrevLimitItem = -1;
                    if (lDt23.Rows.Count > 0)
                    {
                        lIdPrevSublimit = Convert.ToInt64(lDt23.Rows[0]["IdCorpSublimit"]);
                        // The matched row's iddocumentitem serves as the previous limit id in the
                        // maturity and drawing-product lookups below.
                        lPrevLimitItem = Convert.ToInt64(lDt23.Rows[0]["iddocumentitem"]);
                    }

                    // A match removes the predecessor from lIDSSPrev and records the pairing of
                    // document items for the relation check.
                    if (lIdPrevSublimit > 0)
                    {
                        log.Debug("Sublim: prev = " + lIdPrevSublimit.ToString() + "  new = " + lIdSubLimit.ToString());
                        lNewSubLimitIDDocumentLimit[lIdSubLimit] = lIdPrevSublimit;
                        lNewSubLimitIdLimitIdDocumentItemLimit[lIdLimitDocumentItem] = lIsmapPrev[lIdPrevSublimit];
                        lIDSSPrev.Remove(lIdPrevSublimit);
                        DateTime? oLimitMD = isrLimit.GetPartnerSublimitMaturity(aDb, lPrevLimitItem, lIdPrevSublimit, aIdPartner) as DateTime?;
                        DateTime? oSublimitMD = isrLimit.GetPartnerSublimitMaturity(aDb, lIdLimit, lIdSubLimit, aIdPartner) as DateTime?;

                        // && binds tighter than ||, so the maturities agree when both are missing,
                        // or when both exist and are equal. One missing and one present counts as
                        // a different maturity.
                        bool lMaturityDates = !oLimitMD.HasValue && !oSublimitMD.HasValue || oLimitMD.HasValue && oSublimitMD.HasValue && oLimitMD.Value == oSublimitMD.Value;

                        if (lMaturityDates)
                        {
                            isrLimit lIsrLimit = new isrLimit(aDb, aWfDb, lIdLimit, RM.AppUserControl.GetCurrentLanguage());
                            isrLimit lIsrLimitPrev = new isrLimit(aDb, aWfDb, lPrevLimitItem, RM.AppUserControl.GetCurrentLanguage());
                            DataTable dtLimits = isrLimit.GetDrawingProducts(aDb, lIdLimit, RM.AppUserControl.GetCurrentLanguage());
                            // Both drawing-product tables must contain a row for their sublimit,
                            // because Select(...)[0] throws when the filter finds none.
                            DataRow drl = dtLimits.Select("IDCORPSUBLIMIT = " + lIdSubLimit.ToString())[0];
                            DataTable dtPrevLimits = isrLimit.GetDrawingProducts(aDb, lPrevLimitItem, RM.AppUserControl.GetCurrentLanguage());
                            DataRow drLimitPrev = dtPrevLimits.Select("IDCORPSUBLIMIT = " + lIdPrevSublimit.ToString())[0];
                            // Beyond the five limit-level fields, a sublimit also needs the same
                            // IdSublimitProduct and the same 'New' amount. The amounts are
                            // compared as doubles when both are filled; an empty amount matches
                            // only another empty one, so empty and 0 differ.
                            bool rtt = (lIsrLimit.New == lIsrLimitPrev.New && lIsrLimit.IdProduct == lIsrLimitPrev.IdProduct &&
                            lIsrLimit.IdProductRCCG == lIsrLimitPrev.IdProductRCCG && lIsrLimit.IdProductType == lIsrLimitPrev.IdProductType &&
                            lIsrLimit.IdLimitTree == lIsrLimitPrev.IdLimitTree && drLimitPrev["IdSublimitProduct"].ToString() == drl["IdSublimitProduct"].ToString() &&
                            ((string.IsNullOrEmpty(drLimitPrev["New"].ToString()) && string.IsNullOrEmpty(drl["New"].ToString())) || (!string.IsNullOrEmpty(drLimitPrev["New"].ToString()) &&
                                    !string.IsNullOrEmpty(drl["New"].ToString()) && Convert.ToDouble(drLimitPrev["New"]) == Convert.ToDouble(drl["New"]))));

                            if (!rtt)
                            {
                                UnequalCSFolders = true;
                                changeLimitItem.Add(lIdLimitDocumentItem);
                                log.Debug("different attributes");
                            }
                        }
                        else
                        {
                            UnequalCSFolders = true;
                            changeLimitItem.Add(lIdLimitDocumentItem);
                            log.Debug("different maturity");
                        }
                    }
                    else
                    {
                        // A sublimit with no predecessor is recorded as new and marked. The flag
                        // is set for it after the loop, through the count of lNewSubLimit.
                        log.Debug("Sublim: new = " + lIdSubLimit.ToString());
                        lNewSubLimit.Add(lIdSubLimit);
                        changeLimitItem.Add(lIdLimitDocumentItem);
                    }
                }
                else if (!string.IsNullOrEmpty(dr["Idesscorplimit"].ToString()))
                {
                    long lIdLimit = Convert.ToInt64(dr["Idesscorplimit"]);
                    log.Debug("limit: " + lIdLimit.ToString());

                    lLimitDocumentItemIDs[lIdLimit] = lIdLimitDocumentItem;

                    //predchozi limit/sublimit?
                    string lSql = @"SELECT i.* FROM rm_documentitem i
									WHERE INSTR('" + lIDS.ToString() + @"', '*' || i.iddocumentitem || '*') > 0
									CONNECT by PRIOR i.iddocumentitemclonedfrom = i.iddocumentitem
									START WITH i.iddocumentitem = " + lIdLimit.ToString();
                    // The query above does the same chain walk over rm_documentitem through
                    // iddocumentitemclonedfrom. It starts from the row's Idesscorplimit and keeps
                    // only ids listed in lIDS.
                    DataTable lDt23 = aDb.GetDataTable(lSql, null);

                    long lIdPrevLimit = -1;
                    if (lDt23.Rows.Count > 0)
                        lIdPrevLimit = Convert.ToInt64(lDt23.Rows[0]["IdDocumentItem"]);

                    // A whole limit is matched by its ESS limit id, and its predecessor's document
                    // item id comes from lImapPrev.
                    if (lIdPrevLimit > 0)
                    {
                        log.Debug("prev = " + lIdPrevLimit.ToString() + "  new = " + lIdLimit.ToString());
                        lNewLimitIDDocumentLimit[lIdLimit] = lIdPrevLimit;
                        lNewSubLimitIdLimitIdDocumentItemLimit[lIdLimitDocumentItem] = lImapPrev[lIdPrevLimit];
                        lIDPrev.Remove(lIdPrevLimit);
                        DateTime? oLimitMD = isrLimit.GetPartnerLimitMaturity(aDb, lIdPrevLimit, aIdPartner) as DateTime?;
                        DateTime? oSublimitMD = isrLimit.GetPartnerLimitMaturity(aDb, lIdLimit, aIdPartner) as DateTime?;

                        bool lMaturityDates = !oLimitMD.HasValue && !oSublimitMD.HasValue || oLimitMD.HasValue && oSublimitMD.HasValue && oLimitMD.Value == oSublimitMD.Value;

                        if (lMaturityDates)
                        {
                            //porovnáme atributy
                            isrLimit lIsrLimit = new isrLimit(aDb, aWfDb, lIdLimit, RM.AppUserControl.GetCurrentLanguage());
                            isrLimit lIsrLimitPrev = new isrLimit(aDb, aWfDb, lIdPrevLimit, RM.AppUserControl.GetCurrentLanguage());
                            // Whole limits compare only the five limit-level fields, with no
                            // drawing-product check as for sublimits.
                            bool rt = (lIsrLimit.New == lIsrLimitPrev.New && lIsrLimit.IdProduct == lIsrLimitPrev.IdProduct &&
                                lIsrLimit.IdProductRCCG == lIsrLimitPrev.IdProductRCCG && lIsrLimit.IdProductType == lIsrLimitPrev.IdProductType &&
                                lIsrLimit.IdLimitTree == lIsrLimitPrev.IdLimitTree);

                            if (!rt)
                            {
                                UnequalCSFolders = true;
                                changeLimitItem.Add(lIdLimitDocumentItem);
                                log.Debug("different attributes");
                            }
                        }
                        else
                        {
                            UnequalCSFolders = true;
                            changeLimitItem.Add(lIdLimitDocumentItem); 
                            log.Debug("different maturity");
                        }
                    }
                    else
                    {
                        log.Debug("new = " + lIdLimit.ToString());
                        lNewLimit.Add(lIdLimit);
                        changeLimitItem.Add(lIdLimitDocumentItem);
                    }
                }
            }

            // New limits or sublimits decide the result on their own, so removed items are
            // examined only when nothing new appeared. A removed item counts only if its ValueCZK
            // is filled and positive. Example: a dropped limit with ValueCZK 0 changes nothing,
            // while one with 5000 makes the sheets differ. Each break leaves only its own loop, so
            // the sublimit loop still runs after a hit among limits.
            if (lNewLimit.Count > 0 || lNewSubLimit.Count > 0)
            {
                log.Debug("new limit or sublimit");
                // These lines only log the new ids; the list text is rebuilt for the sublimit
                // line.
                string lNewLimitS = StringFromArrayList(lNewLimit);
                log.Debug("new limits: " + lNewLimitS);
                lNewLimitS = StringFromArrayList(lNewSubLimit);
                log.Debug("new sublimits: " + lNewLimitS);
                UnequalCSFolders = true;
            }
            else if (lIDPrev.Count > 0 || lIDSSPrev.Count > 0)
            {
                foreach (long l in lIDPrev)
                {
                    int idLimitDocumentItem = Convert.ToInt32(lImapPrev[l]);

                    // The removed item is read by its previous document item id. That item must
                    // still exist, or Rows[0] throws.
                    DataTable dtL = CollEvidLimitsDb.GetLimitItem(conn, idLimitDocumentItem);
                    DataRow drd = dtL.Rows[0];

                    log.Debug("removed limit: " + drd["Product"]);
                    log.Debug("  newczk = " + drd["ValueCZK"].ToString());
                    if (!string.IsNullOrEmpty(drd["ValueCZK"].ToString()) && Convert.ToDouble(drd["ValueCZK"]) > 0)
                    {
                        UnequalCSFolders = true;
                        break;
                    }
                }

                foreach (long l in lIDSSPrev)
                {
                    int idLimitDocumentItem = Convert.ToInt32(lIsmapPrev[l]);

                    DataTable dtL = CollEvidLimitsDb.GetLimitItem(conn, idLimitDocumentItem);
                    DataRow drd = dtL.Rows[0];

                    log.Debug("removed sublimit: " + drd["Product"] + " - " + drd["SublimitName"]);
                    log.Debug("  newczk = " + drd["ValueCZK"].ToString());
                    if (!string.IsNullOrEmpty(drd["ValueCZK"].ToString()) && Convert.ToDouble(drd["ValueCZK"]) > 0)
                    {
                        UnequalCSFolders = true;
                        break;
                    }
                }
            }

            //změna v kolaterálech
            //nové a smazané kolaterály
            Hashtable lColsCzIDs = new Hashtable();
            // Maps each previous IdCorpLimitCollateral to the previous collateral's document item,
            // so a matched current collateral can be tied to its predecessor's item.
            foreach (DataRow dr in dtPrevColls.Rows)
            {
                if (!string.IsNullOrEmpty(dr["IdCorpLimitCollateral"].ToString()))
                {
                    lColsCzIDs[Convert.ToInt64(dr["IdCorpLimitCollateral"])] = Convert.ToInt64(dr["IdDocumentItem"]);
                }
            }


            Hashtable lCollPrevCollLimits = new Hashtable();

            // lIDS is reused for the previous collateral ids. A row with an empty id only adds
            // another '*', and no '*id*' pattern can match '**'.
            lIDS = "*";
            for (int i = 0; i < dtPrevColls.Rows.Count; i++)
            {
                DataRow dr = dtPrevColls.Rows[i];
                lIDS += dr["IdCorpLimitCollateral"].ToString() + "*";
            }
            log.Debug("prev colls: " + lIDS);

            foreach (DataRow dr in dtColls.Rows)
            {
                long lIdDocumentItem = Convert.ToInt64(dr["iddocumentitem"]);
                if (!string.IsNullOrEmpty(dr["IdCorpLimitCollateral"].ToString()))
                {
                    long lIdCorpLimitColl = Convert.ToInt64(dr["IdCorpLimitCollateral"]);
                    log.Debug("collateral: " + lIdCorpLimitColl.ToString());

                    // The same clone-chain walk is done for collaterals over
                    // ID_CORPLIMITCOLLATERAL and idclonedfrom. It starts at the current collateral
                    // and keeps only ids of the previous sheet.
                    string lSql = @"SELECT c.* FROM ID_CORPLIMITCOLLATERAL c
									WHERE INSTR('" + lIDS.ToString() + @"', '*' || c.idcorplimitcollateral || '*') > 0
									CONNECT by PRIOR c.idclonedfrom = c.idcorplimitcollateral
									START WITH c.idcorplimitcollateral = " + lIdCorpLimitColl.ToString();
                    DataTable lDt23 = aDb.GetDataTable(lSql, null);
                    long lIdPrevCorpLimitColl = -1;
                    long lCollDocumentItem = Convert.ToInt64(dr["IdDocumentItem"]);
                    if (lDt23.Rows.Count > 0)
                    {
                        lIdPrevCorpLimitColl = Convert.ToInt64(lDt23.Rows[0]["IdCorpLimitCollateral"]);
                        // Maps the current collateral item to its predecessor's item. A collateral
                        // without a match gets no entry, and the relation check later reads that
                        // as 0.
                        lCollPrevCollLimits[lCollDocumentItem] = lColsCzIDs[Convert.ToInt64(lIdPrevCorpLimitColl)];
                    }

                    if (lIdPrevCorpLimitColl > 0)
                    {
                        log.Debug("Collateral: prev = " + lIdPrevCorpLimitColl.ToString() + "  new = " + lIdCorpLimitColl.ToString());
                        DataRow drColl, drPrevCollColl;

                        // Both detail tables must have a row, or Rows[0] throws.
                        drColl = isrLimit.GetCollateralDetail(aDb, lIdCorpLimitColl).Rows[0];
                        drPrevCollColl = isrLimit.GetCollateralDetail(aDb, lIdPrevCorpLimitColl).Rows[0];

                        // An empty Value or Discount counts as 0, so an empty value and an
                        // explicit 0 compare equal.
                        double dblValue = string.IsNullOrEmpty(drColl["Value"].ToString())?0:Convert.ToDouble(drColl["Value"]);
                        double dblPrevValue = string.IsNullOrEmpty(drPrevCollColl["Value"].ToString()) ? 0 : Convert.ToDouble(drPrevCollColl["Value"]);
                        double dblDiscount = string.IsNullOrEmpty(drColl["Discount"].ToString()) ? 0 : Convert.ToDouble(drColl["Discount"]);
                        double dblPrevDiscount = string.IsNullOrEmpty(drPrevCollColl["Discount"].ToString()) ? 0 : Convert.ToDouble(drPrevCollColl["Discount"]);
                        string lTypColl = ListDb.GetListCode(Convert.ToInt32(drColl["IDCOLLATERALTYPE"]));
                        string lTypPrevColl = ListDb.GetListCode(Convert.ToInt32(drPrevCollColl["IDCOLLATERALTYPE"]));
                        bool areEqualAvais = true;
                        if (lTypColl == lTypPrevColl)
                        {
                            // For these two collateral types the sets of distinct subjects must
                            // match. Only even-numbered subject columns are read, CNT of them;
                            // with CNT 3 that is SUBJECT2, SUBJECT4 and SUBJECT6. lAvalistsPrev is
                            // filled from the current row and lAvalists from the previous one, but
                            // the check treats both lists alike. Duplicates are dropped, so A, A,
                            // B and B, A count as equal.
                            if (lTypColl == "C_TC_COL02" || lTypColl == "C_TC_COL04_2")
                            {
                                ArrayList lAvalistsPrev = new ArrayList();
                                int lCnt = Convert.ToInt32(drColl["CNT"]);
                                for (int ii = 0; ii < lCnt; ii++)
                                {
                                    string lNumSubject = ((ii + 1) * 2).ToString();
                                    string lSubjectPrev = drColl["SUBJECT" + lNumSubject].ToString();
                                    if (!lAvalistsPrev.Contains(lSubjectPrev))
                                    {
                                        lAvalistsPrev.Add(lSubjectPrev);
                                    }
                                }

                                ArrayList lAvalists = new ArrayList();
                                lCnt = Convert.ToInt32(drPrevCollColl["CNT"]);
                                for (int ii = 0; ii < lCnt; ii++)
                                {
                                    string lNumSubject = ((ii + 1) * 2).ToString();
                                    string lSubject = drPrevCollColl["SUBJECT" + lNumSubject].ToString();
                                    if (!lAvalists.Contains(lSubject))
                                    {
                                        lAvalists.Add(lSubject);
                                    }
                                }

                                if (lAvalistsPrev.Count != lAvalists.Count)
                                {
                                    areEqualAvais = false;
                                    log.Debug("different avalist count");
                                }
                                else
                                {
                                    foreach (string l in lAvalistsPrev)
                                    {
                                        if (!lAvalists.Contains(l))
                                        {
                                            areEqualAvais = false;
                                            log.Debug("different avalists");
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // A change of collateral type fails here even though the subject check was
                        // skipped for it.
                        bool eqVals = areEqualAvais && dblValue == dblPrevValue && dblDiscount == dblPrevDiscount && lTypColl == lTypPrevColl;

                        if (!eqVals)
                        {
                            UnequalCSFolders = true;
                            changeLimitItem.Add(lIdDocumentItem);
                            log.Debug("different collateral attributes");
                        }
                    }
                    else
                    {
                        // A collateral with no predecessor is a difference straight away and is
                        // marked.
                        log.Debug("Collateral: new = " + lIdCorpLimitColl.ToString());
                        UnequalCSFolders = true;
                        changeLimitItem.Add(lIdDocumentItem);
                    }
                }
            }

            //změna v navázání limitu a kolaterálu
            //+ navázání se změněným limitem/sublimitem
            foreach (DataRow drc in dtColls.Rows)
            {
                // Every current collateral is paired with every current limit item, and their
                // relation is compared with the one between their predecessors. Example: 3
                // collaterals and 4 limits make 24 such pairs. A missing predecessor has no
                // hashtable entry, and Convert.ToInt64(null) yields 0, so its relation is looked
                // up with id 0. relPrev holds the current relation and relNew the previous one;
                // only whether they differ matters.
                long lCollDocumentItem = Convert.ToInt64(drc["IdDocumentItem"]);
                long lPrevCollDocumentItem = Convert.ToInt64(lCollPrevCollLimits[lCollDocumentItem]);
                foreach (DataRow drl in dtLimitItems.Rows)
                {
                    long lIdDocumentItem = Convert.ToInt64(drl["IdDocumentItem"]);
                    long lPrevIdDocumentItem = Convert.ToInt64(lNewSubLimitIdLimitIdDocumentItemLimit[lIdDocumentItem]);


                    bool relPrev = CollEvidSheetsDb.GetLimitCollateralRel(conn, Convert.ToInt32(lIdDocumentItem), Convert.ToInt32(lCollDocumentItem));
                    bool relNew = CollEvidSheetsDb.GetLimitCollateralRel(conn, Convert.ToInt32(lPrevIdDocumentItem), Convert.ToInt32(lPrevCollDocumentItem));
                    log.Debug("Relation Coll - Limit: " + drl["Product"].ToString() + "   " + lCollDocumentItem.ToString() + " (" + lPrevCollDocumentItem.ToString() + ")   " +
                        lIdDocumentItem.ToString() + " (" + lPrevIdDocumentItem.ToString() + ")   " + relPrev.ToString() + " (" + relNew.ToString() + ")");
                    // A differing relation sets the flag and marks the current limit-collateral
                    // pair.
                    if (relPrev != relNew)
                    {
                        UnequalCSFolders = true;
                        CollEvidSheetsDb.MarkLimitCollateralRel(conn, Convert.ToInt32(lIdDocumentItem), Convert.ToInt32(lCollDocumentItem));
                    }
                }
            }

            log.Debug("Result: " + UnequalCSFolders.ToString());

            //zaznačit
            for (int i = 0; i < changeLimitItem.Count; i++)
            {
                // Marking runs after every check, so all changed items are marked, including those
                // found after the flag was already true.
                CollEvidSheetsDb.MarkDocumentItem(conn, Convert.ToInt32(changeLimitItem[i]));
            }
            return UnequalCSFolders;
        }
        //zapis inf z ESS do KZ

        public static void WriteInfoToKZFromESS(DBLib aDB, int aIdFolder, object aIdFolderPrev, bool aIsAutomat, string codeLanguage)
        {
            // Writes the sheet's collaterals into KZ. Each KZ record referenced by the folder's
            // 'PAEC/001' collaterals gets a new version, and links the new sheet no longer
            // supports are deleted. One link is then set per related limit, with the sheet's HRL
            // amounts in CZK and EUR. The KZ id is saved back on each collateral row, leftover
            // records are unlocked and the written ones are validated. Any exception rolls back
            // the DBLib_Wrapper transaction and is rethrown. aIdFolderPrev, when given, is the
            // previous sheet folder supplying the predecessors.
            log.Debug("---------------------------------------------------");
            log.Debug(DateTime.Now.ToString() + "  Write info to KZ from ESS " + UserIdentity.Current.ShortName);

            OracleConnection ocConn = Db.GetConnection();
            DBLib_Wrapper lDBLBLL = ObjectFactory.DbLibWrapper;
            // The transaction begins before the try, and CommitTransaction comes after the catch,
            // so it is reached only when nothing threw. The FolderDb, CollateralDb and
            // CollEvidSheetsDb calls go through ocConn rather than lDBLBLL.
            lDBLBLL.BeginTransaction();
            try
            {
                // f supplies the folder code and the main borrower used on the links written
                // later.
                FolderDb f = new FolderDb(aIdFolder);
                f.GetFolder(ocConn);
                log.Debug("Folder: " + f.Code);
                // The previous folder is loaded here only for the log line.
                if (aIdFolderPrev != null)
                {
                    FolderDb fp = new FolderDb(Convert.ToInt32(aIdFolderPrev));
                    fp.GetFolder(ocConn);
                    log.Debug("Prev folder: " + fp.Code);
                }

                // nacist kolaterály v samostatných tabulkách
                int idDocColl = Convert.ToInt32(FolderDb.GetFolderValidIdDocByTypeCode(aIdFolder, "PAEC/001", ocConn));
                // The collaterals come from the folder's valid 'PAEC/001' document. dtColl's row
                // order fixes the row index used by lHtKodZajis_NumString and by the relation
                // matrix.
                CollateralDb lCollDB = new CollateralDb(idDocColl);
                DataTable dtColl = lCollDB.GetCollateralList(ocConn).Tables[0];

                // Codes in this list are left untouched, because every later loop over current or
                // previous collaterals skips them.
                List<string> lAutomaticEvidedCollaterals = new List<string>();

                //POKUD BYL U NEJAKEHO KOLATERALU(KZ ZAPSANEHO V DANE KARTE ZAJISTENI) ZADAN PLATNY LIMIT/SUBLIMIT,
                //NECHAT ORIGINAL KZ BEZ ZMEN A NEZAPISOVAT DANY KOLATERAL DO KZ
                if (!aIsAutomat)
                {
                    // Only a manual run, with aIsAutomat false, fills the exclusion list. A KZ
                    // record is excluded when one of its links is still valid after now and
                    // belongs to this folder. IdProcesu must have a value on every link valid
                    // after now, since .Value is read without a null test.
                    for (int i = 0; i < dtColl.Rows.Count; i++)
                    {
                        string lIdZajisteni = dtColl.Rows[i]["idzajisteni"].ToString();
                        if (!string.IsNullOrEmpty(lIdZajisteni))
                        {
                            ZajisteniSerializable lKZ = KartaZajisteniServices.GetDetailExternalByIdZajisteni(lDBLBLL, aDB, Convert.ToInt64(lIdZajisteni), true, codeLanguage);

                            foreach (LimitDluznikSerializable lLimitDluznik in lKZ.LimityADluznici)
                            {
                                DateTime lStart = DateTime.Now;
                                if (lLimitDluznik.PlatnostDo > lStart && lLimitDluznik.IdProcesu.Value == aIdFolder)
                                {
                                    if (!lAutomaticEvidedCollaterals.Contains(lKZ.KodZajisteni))
                                    {
                                        lAutomaticEvidedCollaterals.Add(lKZ.KodZajisteni);
                                        log.Debug("Vyloucime uz zapsane zajisteni " + lKZ.KodZajisteni);
                                    }
                                }
                                else
                                {
                                    log.Debug("Zustalo zajisteni " + lKZ.KodZajisteni);
                                }
                            }
                        }
                    }
                }

                // pripravit seznam zajisteni v KZ na zaklade seznamu v datasetu
                List<long> lIdZajis2Eval = new List<long>();

                List<long> lIdZajis2Val = new List<long>();
                // Each collateral still handled is checked against its KZ state: 'A' records are
                // queued for validation, 'O' records go straight on, and any other state throws,
                // rolling the whole write back. Both kinds are queued in lIdZajis2Eval for a new
                // version. The row's idzajisteni is overwritten in memory with the id the lookup
                // returned, and later steps read that value.
                for (int i = 0; i < dtColl.Rows.Count; i++)
                {
                    string lIdZajisteni = dtColl.Rows[i]["idzajisteni"].ToString();
                    if (!string.IsNullOrEmpty(lIdZajisteni))
                    {
                        ZajisteniSerializable lKZ = KartaZajisteniServices.GetDetailExternalByIdZajisteni(lDBLBLL, aDB, Convert.ToInt64(lIdZajisteni), true, codeLanguage);
                        if (!lAutomaticEvidedCollaterals.Contains(lKZ.KodZajisteni))
                        {
                            log.Debug("Zustalo k overeni " + lKZ.KodZajisteni);
                            if (lKZ.StavZajisteniKod == "A") //archiv
                                lIdZajis2Val.Add(lKZ.Id);
                            else if (lKZ.StavZajisteniKod != "O") //overene
                                throw new Exception("Zajisteni neni rozpracovane ani overene: " + lKZ.KodZajisteni);

                            dtColl.Rows[i]["idzajisteni"] = lKZ.Id;
                            lIdZajis2Eval.Add(lKZ.Id);
                        }
                    }
                }

                // overit archivní KZ (coz je take vlastne pocatek Aktualizace)
                if (lIdZajis2Val.Count > 0)
                {
                    // Validation of the 'A' records runs before any new version is made.
                    KartaZajisteniServices.Validate(lDBLBLL, aDB, lIdZajis2Val, UserIdentity.Current.IdUser, Ciselnik_Uloha.Uloha.UniverzalniZajisteni, codeLanguage);
                }

                // verzovani
                List<Pair<long, long>> lPairs = new List<Pair<long, long>>();
                if (lIdZajis2Eval.Count > 0)
                {
                    // NewVersion returns one pair per record, and only each pair's Second is used,
                    // as the id to lock.
                    lPairs = KartaZajisteniServices.NewVersion(lDBLBLL, aDB, lIdZajis2Eval, UserIdentity.Current.IdUser, Ciselnik_Uloha.Uloha.UniverzalniZajisteni, codeLanguage);
                }

                // zamknout Title zajisteni
                List<long> lIdZajis2Lock = new List<long>();
                // lIdZajis2Lock starts as the list of new-version ids and doubles as the unlock
                // list. Ids removed from it below are left out of the final Unlocks, and ids added
                // after DelCollLimits are included.
                for (int i = 0; i < lPairs.Count; i++)
                {
                    lIdZajis2Lock.Add(lPairs[i].Second);
                }
                if (lPairs.Count > 0)
                {
                    KartaZajisteniServices.Locks(lDBLBLL, aDB, lIdZajis2Lock, UserIdentity.Current.IdUser, Ciselnik_Uloha.Uloha.UniverzalniZajisteni);
                }

                // vytvori list zajisteni (Kod zajisteni je editovany na strane CS)
                List<string> lKodZajis2Add = new List<string>();
                // Maps a KZ code to its row in dtColl, which is also its row in the relation
                // matrix. A code appearing twice keeps its last row.
                Hashtable lHtKodZajis_NumString = new Hashtable();
                for (int i = 0; i < dtColl.Rows.Count; i++)
                {
                    string lKodZajisteni = dtColl.Rows[i]["KodZajisteni"].ToString();
                    if (!lAutomaticEvidedCollaterals.Contains(lKodZajisteni))
                    {
                        lKodZajis2Add.Add(lKodZajisteni);
                        lHtKodZajis_NumString[lKodZajisteni] = i;
                    }
                }

                // najit stara vydani schvaleneho dokumentu limity na danem procesu
                int idDocumentLimits = CollEvidSheetsDb.GetIdDocumentLimits(ocConn, idDocColl);
                log.Debug("Id doc limits: " + idDocumentLimits.ToString());
                // The limits document is looked up from idDocColl, and dtLimitsItem fixes the
                // matrix columns: column ii is row ii of this table.
                DataTable dtLimitsItem = CollEvidLimitsDb.GetLimitItems(ocConn, idDocumentLimits);

                DataTable dtLimitItemPrev = null;
                List<long> doubles = new List<long>();
                // psc holds every previous limit item id and decides which KZ links belong to the
                // previous sheet's limits.
                List<long> psc = new List<long>();
                int idDocumentLimitsPrev = -1;
                if (aIdFolderPrev != null)
                {
                    idDocumentLimitsPrev = Convert.ToInt32(FolderDb.GetFolderValidIdDocByTypeCode(Convert.ToInt32(aIdFolderPrev), "PAEC/002", ocConn));
                    log.Debug("Id doc limits prev: " + idDocumentLimitsPrev.ToString());
                    dtLimitItemPrev = CollEvidLimitsDb.GetLimitItems(ocConn, idDocumentLimitsPrev);
                    foreach (DataRow dri in dtLimitItemPrev.Rows)
                    {
                        psc.Add(Convert.ToInt64(dri["IdDocumentItem"]));
                    }
                }

                // htLimId_NumString maps a current limit item to its row, which is its matrix
                // column. htPrevIntLimNew maps it to its predecessor, and htIntLimPrevInt maps the
                // predecessor back. Example: current item 501 on row 2 with predecessor 401 gives
                // 501 to 2, 501 to 401 and 401 to 501.
                Hashtable htLimId_NumString = new Hashtable();
                Hashtable htPrevIntLimNew = new Hashtable();
                Hashtable htIntLimPrevInt = new Hashtable();
                for (int i = 0; i < dtLimitsItem.Rows.Count; i++)
                {
                    DataRow dr = dtLimitsItem.Rows[i];
                    long lIdDoc = Convert.ToInt64(dr["IdDocumentItem"]);
                    doubles.Add(lIdDoc);
                    htLimId_NumString[lIdDoc] = i;

                    // Predecessors are matched by limit_uid for whole limits and by sublimit_uid
                    // for sublimits, within the previous limit document, skipping cancelled items.
                    // With several candidates, the most recently created one is used. The uid
                    // column must hold a number; an empty uid matches none.
                    if (aIdFolderPrev != null)
                    {
                        long? lPredIdDoc = null;
                        log.Debug("Hledam predchozi limit pro: " + lIdDoc.ToString());
                        string lIdesssublim = dr["IdCorpSublimit"].ToString();
                        string lStr = string.Empty;
                        string lINULI = @"SELECT ics.iddocumentitem
									FROM id_corplimitproperty i
									LEFT join rm_documentitemex e on e.idesscorplimit = i.iddocumentitem
									LEFT join rm_documentitem ics ON ics.iddocumentitem = e.iddocumentitem
									LEFT JOIN rm_document d on d.iddocument = ics.iddocument
									LEFT JOIN rm_documentitemstatetype dst ON dst.iddocumentitemstatetype = ics.iddocumentitemstatetype
									WHERE d.iddocument = " + idDocumentLimitsPrev.ToString() + @"
									AND e.idcorpsublimit IS NULL 
									AND dst.code <> 'CANCELED'
									AND i.limit_uid = " + (dr["limit_uid"].ToString().Trim() != string.Empty ? dr["limit_uid"].ToString() : "NULL") + @"
									ORDER BY ics.createdat DESC";
                        if (!string.IsNullOrEmpty(lIdesssublim))
                        {
                            lINULI = @"SELECT ics.iddocumentitem
									FROM id_corpsublimit s
									LEFT join rm_documentitemex e on e.idcorpsublimit = s.idcorpsublimit
									LEFT join rm_documentitem ics ON ics.iddocumentitem = e.iddocumentitem
									LEFT JOIN rm_document d on d.iddocument = ics.iddocument
									LEFT JOIN rm_documentitemstatetype dst ON dst.iddocumentitemstatetype = ics.iddocumentitemstatetype
									WHERE d.iddocument = " + idDocumentLimitsPrev.ToString() + @"
									AND dst.code <> 'CANCELED'
									AND s.sublimit_uid = " + (dr["sublimit_uid"].ToString().Trim() != string.Empty ? dr["sublimit_uid"].ToString() : "NULL") + @"
									ORDER BY ics.createdat DESC";
                            lStr = " (sub)";
                        }
                        DataTable dtPrevDI = aDB.GetDataTable(lINULI, null);
                        if (dtPrevDI.Rows.Count > 0)
                        {
                            log.Debug("  Nalezen predchozi limit" + lStr + ": " + dtPrevDI.Rows[0]["IdDocumentItem"].ToString());
                            lPredIdDoc = Convert.ToInt64(dtPrevDI.Rows[0]["IdDocumentItem"]);
                        }
                        else
                        {
                            log.Debug("  Nenalezen predchozi limit" + lStr);
                            lPredIdDoc = null;
                        }

                        if (lPredIdDoc != null)
                        {
                            // If two current items resolve to the same predecessor,
                            // htIntLimPrevInt keeps the later one.
                            htIntLimPrevInt[lPredIdDoc.Value] = lIdDoc;
                            htPrevIntLimNew[lIdDoc] = lPredIdDoc.Value;
                        }
                    }
                }

                // zjistit relace mezi zajisteni a limity
                bool[][] lLimitCollateralRelMatrix = CollEvidSheetsDb.GetLimitCollateralRelations(ocConn, dtLimitsItem, dtColl);
                log.Debug("Id doc colls: " + idDocColl.ToString());

                // nacist relace mezi zajisteni a limity na predchozim procesu
                List<CollLimitsZajisteniLimityDluzniciSimple> lSimpleCollsLimitsBeforeActualization = new List<CollLimitsZajisteniLimityDluzniciSimple>();

                // Links to delete are gathered only when there is a previous sheet. Without one,
                // nothing is deleted and only new links are set.
                if (aIdFolderPrev != null)
                {
                    int idDocumentCollateralPrev = Convert.ToInt32(RM.FolderDb.GetFolderValidIdDocByTypeCode(Convert.ToInt32(aIdFolderPrev), "PAEC/001", ocConn));
                    log.Debug("Id doc colls prev: " + idDocumentCollateralPrev.ToString());

                    // nacist kolaterály prechoziho procesu
                    CollateralDb lCollDBPrev = new CollateralDb(Convert.ToInt32(idDocumentCollateralPrev));
                    DataTable dtCollPrev = lCollDBPrev.GetCollateralList(ocConn).Tables[0];
                    ArrayList alPreviousCollaterals = new ArrayList();
                    foreach (DataRow dr in dtCollPrev.Rows)
                    {
                        alPreviousCollaterals.Add(dr["KodZajisteni"].ToString());
                    }

                    List<long> lIdZajis2Save = new List<long>();

                    // Each previous collateral still handled falls into one of two cases. One
                    // dropped from the new sheet loses every still-valid link to a previous-sheet
                    // limit, but only if its record is in state 'A' or 'O'; that record is locked
                    // below. One still on the sheet loses the valid previous-sheet links whose
                    // limit has no successor, or whose successor has no relation to it in the new
                    // matrix. Such a record is taken out of the unlock list.
                    foreach (DataRow dr in dtCollPrev.Rows)
                    {
                        string str = dr["KodZajisteni"].ToString();

                        if (!lAutomaticEvidedCollaterals.Contains(str))
                        {
                            ZajisteniSerializable lKZ = KartaZajisteniServices.GetDetailExternalByKodZajisteni(lDBLBLL, aDB, str, codeLanguage);

                            List<long> lLimDl = new List<long>();
                            // lKodZajis2Add holds the current sheet's codes that are not excluded,
                            // so a code absent from it was dropped from the sheet.
                            if (!lKodZajis2Add.Contains(str))
                            {
                                log.Debug("Odebrane zajisteni: " + str);
                                if (lKZ.StavZajisteniKod == "A" || lKZ.StavZajisteniKod == "O") //archiv, overene
                                {
                                    lIdZajis2Save.Add(lKZ.Id);

                                    //stare zajisteni: do lLimDl vlozime vazby na limity predchoziho procesu
                                    foreach (LimitDluznikSerializable ld in lKZ.LimityADluznici)
                                    {
                                        DateTime lNow = DateTime.Now;
                                        // A link counts as a previous-sheet link only when it is
                                        // still valid after now and its IdLimitu is in psc.
                                        // IdLimitu must have a value on every link that is still
                                        // valid.
                                        if (ld.PlatnostDo > lNow && psc.Contains(ld.IdLimitu.Value))
                                        {
                                            lLimDl.Add(ld.Id);
                                            log.Debug("  vazba na limit: " + ld.IdLimitu.Value.ToString());
                                        }
                                    }
                                }
                            }
                            else
                            {
                                log.Debug("Existujici zajisteni: " + str);
                                //existujici zajisteni: vyradime z navazani vazby na limity, ktere
                                //    nemaji limit na novem procesu
                                //    nebo na kolaterálu již není vazba na dany limit
                                foreach (LimitDluznikSerializable lLimDluznikEx in lKZ.LimityADluznici)
                                {
                                    DateTime lNow = DateTime.Now;
                                    if (lLimDluznikEx.PlatnostDo > lNow && psc.Contains(lLimDluznikEx.IdLimitu.Value))
                                    {
                                        // A Hashtable returns null for an absent key, which is how
                                        // a previous limit without a successor is detected.
                                        if (htIntLimPrevInt[lLimDluznikEx.IdLimitu.Value] == null)
                                        {
                                            lLimDl.Add(lLimDluznikEx.Id);
                                            lIdZajis2Lock.Remove(lKZ.Id); // odebereme z odemknutí --> zůstane nadále uzamčen
                                            log.Debug("  odebrany limit: " + lLimDluznikEx.IdLimitu.Value.ToString());
                                        }
                                        else
                                        {
                                            long lIdItem = Convert.ToInt64(htIntLimPrevInt[lLimDluznikEx.IdLimitu.Value]);
                                            // i2 is the successor limit's column and i3 the
                                            // collateral's row. Example: successor 501 on limits
                                            // row 2 and the collateral on row 0 test
                                            // lLimitCollateralRelMatrix[0][2].
                                            int i2 = Convert.ToInt32(htLimId_NumString[lIdItem]);
                                            int i3 = Convert.ToInt32(lHtKodZajis_NumString[str]);
                                            if (!lLimitCollateralRelMatrix[i3][i2])
                                            {
                                                lLimDl.Add(lLimDluznikEx.Id);
                                                lIdZajis2Lock.Remove(lKZ.Id);// odebereme z odemknutí --> zůstane nadále uzamčen
                                                log.Debug("  zrusena vazba na limit: " + lLimDluznikEx.IdLimitu.Value.ToString());
                                            }
                                        }
                                    }
                                }
                            }

                            // vytvořit objekt
                            if (lLimDl.Count > 0)
                            {
                                // One entry per KZ record, carrying the ids of the links to
                                // delete.
                                CollLimitsZajisteniLimityDluzniciSimple lClz = new CollLimitsZajisteniLimityDluzniciSimple();
                                lClz.IdZajisteni = lKZ.Id;
                                lClz.LimityDluznici = new List<long>(lLimDl);
                                lSimpleCollsLimitsBeforeActualization.Add(lClz);
                            }
                        }
                    }

                    // Dropped collaterals are locked here but are not added to lIdZajis2Lock, so
                    // the final Unlocks skips them unless DelCollLimits returns one of their ids.
                    List<long> lIdZajis2UpdLU = new List<long>(lIdZajis2Save);
                    KartaZajisteniServices.Locks(lDBLBLL, aDB, lIdZajis2UpdLU, UserIdentity.Current.IdUser, Ciselnik_Uloha.Uloha.UniverzalniZajisteni);
                }

                ArrayList lCollLimitsToSet = new ArrayList();
                // HRL amounts come in the matrix's shape, one per collateral and limit, once in
                // CZK and once in EUR from the same relations.
                object[][] lCollLimitRelations = CollEvidSheetsDb.CalculateSheet(dtColl, dtLimitsItem, lLimitCollateralRelMatrix, "CZK");
                object[][] lCollLimitRelationsEUR = CollEvidSheetsDb.CalculateSheet(dtColl, dtLimitsItem, lLimitCollateralRelMatrix, "EUR");

                // do připravovaného seznamu přiřadit novou relaci mezi zajištění a limity
                for (int i = 0; i < dtColl.Rows.Count; i++)
                {
                    // Links are built in dtColl order, so i is both the table row and the matrix
                    // row.
                    string str = dtColl.Rows[i]["KodZajisteni"].ToString();
                    if (!lAutomaticEvidedCollaterals.Contains(str))
                    {
                        ZajisteniSerializable lKZ = KartaZajisteniServices.GetDetailExternalByKodZajisteni(lDBLBLL, aDB, str, codeLanguage);
                        log.Debug("Zajisteni: " + str);

                        // Maps the limit id of each of the record's still-valid links to the
                        // link's id, so an existing link to a predecessor can be reused.
                        Hashtable htLimsEx = new Hashtable();
                        foreach (LimitDluznikSerializable ld in lKZ.LimityADluznici)
                        {
                            DateTime lNow = DateTime.Now;
                            if (ld.PlatnostDo > lNow)
                                htLimsEx[ld.IdLimitu.Value] = ld.Id;
                        }

                        List<LimitDluznik> lLims = new List<LimitDluznik>();
                        // Every link's partner is the folder's main borrower.
                        int idPartner = Convert.ToInt32(f.IdMainBorrower);
                        for (int ii = 0; ii < dtLimitsItem.Rows.Count; ii++)
                        {
                            // Each limit related to the collateral in the matrix becomes one link.
                            // When the limit has a predecessor and the record still has a valid
                            // link to it, that link's id is copied onto the new object. Otherwise
                            // the object keeps the id it was created with and goes in as a new
                            // link.
                            if (lLimitCollateralRelMatrix[i][ii])
                            {
                                DataRow drLimit = dtLimitsItem.Rows[ii];
                                long lCurrentItemId = Convert.ToInt64(dtLimitsItem.Rows[ii]["IdDocumentItem"]);
                                object oPreviousItemId = htPrevIntLimNew[lCurrentItemId];
                                //existujici vazbu na predchozi limit jen updatnu, jinak vlozim novou
                                LimitDluznik ld = FillLimitDluznik(drLimit, lKZ.Id, idPartner, aIdFolder, f.Code, Convert.ToDouble(lCollLimitRelations[i][ii]), Convert.ToDouble(lCollLimitRelationsEUR[i][ii]));
                                if (oPreviousItemId != null && htLimsEx[Convert.ToInt64(oPreviousItemId)] != null)
                                {
                                    log.Debug("  Updatovat vazbu: prev = " + oPreviousItemId.ToString() + "   act = " + lCurrentItemId.ToString());
                                    ((ZakladniEntita)ld).Id = Convert.ToInt64(htLimsEx[Convert.ToInt64(oPreviousItemId)]);
                                }
                                else
                                {
                                    log.Debug("  Nova vazba: act = " + lCurrentItemId.ToString());
                                }
                                lLims.Add(ld);
                                // A record that gets at least one link is removed from the unlock
                                // list.
                                lIdZajis2Lock.Remove(lKZ.Id); // odebereme z odemknutí --> zůstane nadále uzamčen
                            }
                        }
                        if (lLims.Count > 0)
                        {
                            CollLimitsZajisteniLimityDluznici lClz = new CollLimitsZajisteniLimityDluznici();
                            lClz.IdZajisteni = lKZ.Id;
                            lClz.LimityDluznici = new List<LimitDluznik>(lLims);
                            lCollLimitsToSet.Add(lClz);
                        }
                    }
                }

                // Maps an original record id, as text, to the current id that DelCollLimits
                // reports for it.
                Hashtable htWfActulisationInfo = new Hashtable();

                // Validate CollateralEvalution v KZ 
                CollLimitsRetVal lRetVal = null;
                if (lSimpleCollsLimitsBeforeActualization.Count > 0)
                {
                    List<CollLimitsZajisteniLimityDluzniciSimple> l2 = new List<CollLimitsZajisteniLimityDluzniciSimple>(lSimpleCollsLimitsBeforeActualization);
                    // Deletion runs before new links are set. Its two returned lists are read in
                    // parallel: entry i of seznamPuvodnichIdZajisteni pairs with entry i of
                    // seznamAktualnichIdZajisteni. The current ids are added to the unlock list
                    // and locked.
                    lRetVal = KartaZajisteniServices.DelCollLimits(lDBLBLL, aDB, UserIdentity.Current.IdUser, Ciselnik_Uloha.Uloha.UniverzalniZajisteni, l2, codeLanguage);

                    for (int i = 0; i < lRetVal.seznamAktualnichIdZajisteni.Count; i++)
                    {
                        htWfActulisationInfo[lRetVal.seznamPuvodnichIdZajisteni[i].ToString()] = lRetVal.seznamAktualnichIdZajisteni[i].ToString();
                        lIdZajis2Lock.Add(lRetVal.seznamAktualnichIdZajisteni[i]);
                    }
                    KartaZajisteniServices.Locks(lDBLBLL, aDB, lRetVal.seznamAktualnichIdZajisteni, UserIdentity.Current.IdUser, Ciselnik_Uloha.Uloha.UniverzalniZajisteni);
                }

                if (lCollLimitsToSet.Count > 0)
                {
                    List<CollLimitsZajisteniLimityDluznici> lCollLimit = new List<CollLimitsZajisteniLimityDluznici>();
                    for (int i = 0; i < lCollLimitsToSet.Count; i++)
                    {
                        CollLimitsZajisteniLimityDluznici l2 = (CollLimitsZajisteniLimityDluznici)lCollLimitsToSet[i];
                        // Links prepared for a record that DelCollLimits replaced are moved to the
                        // current id, and that id leaves the unlock list again. Example: a
                        // returned pair 70 and 71 gives the entry for 70 IdZajisteni 71 and sets
                        // ZajisteniId 71 on each of its links, and 71 is not unlocked.
                        if (htWfActulisationInfo[l2.IdZajisteni.ToString()] != null)
                        {
                            long lActualIdZaj = Convert.ToInt64(htWfActulisationInfo[l2.IdZajisteni.ToString()]);
                            l2.IdZajisteni = lActualIdZaj;
                            for (int ii = 0; ii < l2.LimityDluznici.Count; ii++)
                                l2.LimityDluznici[ii].ZajisteniId = lActualIdZaj;
                            lIdZajis2Lock.Remove(lActualIdZaj);
                        }
                        lCollLimit.Add(l2);
                    }
                    // All prepared link sets go out in one SetCollLimits call, tagged with this
                    // folder's id and code.
                    KartaZajisteniServices.SetCollLimits(lDBLBLL, aDB, aIdFolder, f.Code, UserIdentity.Current.IdUser, Ciselnik_Uloha.Uloha.UniverzalniZajisteni, lCollLimit, codeLanguage);
                }

                // zapsat ID zajisteni do KZ
                List<long> lIdZajis2Put = new List<long>();
                // Every handled collateral row with a KZ id gets the id of that record's current
                // detail saved back on the sheet, and these ids are validated at the end.
                for (int i = 0; i < dtColl.Rows.Count; i++)
                {
                    DataRow dr = dtColl.Rows[i];
                    string str = dr["KodZajisteni"].ToString();
                    if (!lAutomaticEvidedCollaterals.Contains(str))
                    {
                        string lIdZajisteni = dr["idzajisteni"].ToString();
                        if (!string.IsNullOrEmpty(lIdZajisteni))
                        {
                            ZajisteniSerializable lKZ = KartaZajisteniServices.GetDetailExternalByIdZajisteni(lDBLBLL, aDB, Convert.ToInt64(lIdZajisteni), true, codeLanguage);

                            // The value is the row's IdDocumentItem; together with idDocColl it
                            // selects the collateral item whose IdZajisteni is saved.
                            int iNumOfChangedLimits = Convert.ToInt32(dr["IdDocumentItem"]);
                            CollateralDb lcd = new CollateralDb(idDocColl, iNumOfChangedLimits);
                            lcd.IdZajisteni = lKZ.Id;
                            lcd.SaveIdZajisteni(ocConn);
                            lIdZajis2Put.Add(lKZ.Id);
                        }
                    }
                }

                // odemknout zbytek
                if (lIdZajis2Lock.Count > 0)
                {
                    // Whatever is left in lIdZajis2Lock is unlocked: the new versions that got no
                    // links and were not kept locked by a deletion.
                    List<long> l2 = new List<long>(lIdZajis2Lock);
                    KartaZajisteniServices.Unlocks(lDBLBLL, aDB, l2, UserIdentity.Current.IdUser, Ciselnik_Uloha.Uloha.UniverzalniZajisteni);
                }

                // schvalit zajisteni
                if (lIdZajis2Put.Count > 0)
                {
                    // Validation runs after unlocking, on every record id saved back to the sheet.
                    KartaZajisteniServices.Validate(lDBLBLL, aDB, lIdZajis2Put, UserIdentity.Current.IdUser, Ciselnik_Uloha.Uloha.UniverzalniZajisteni, codeLanguage);
                }
            }
            catch(Exception ex)
            {
                // The rollback covers the work done through lDBLBLL. The new exception keeps the
                // original message and wraps the original exception.
                lDBLBLL.RollbackTransaction();
                throw new Exception(ex.Message, ex);
            }

            lDBLBLL.CommitTransaction();

            log.Debug("Hotovo");
        }

        /// <summary>
        /// Builds one KZ link from a limit row. Ids, product, currency, maturity and amounts come
        /// from the row, the HRL amounts from the sheet calculation, and the process fields from
        /// the folder. PlatnostOd is set one second before now and PlatnostDo to a fixed far-future
        /// date, so the link is valid from creation on. A blank ValueCZK, ValueEUR, IdProduct,
        /// Idesscorplimit or currvalue makes a conversion throw, and any failure is rethrown with
        /// the IdDocumentItem in the message.
        /// </summary>
        private static LimitDluznik FillLimitDluznik(DataRow drLimit, long idZaj, long idPartner, long idFolder, string folderCode, double valueCZK, double valueEUR)
        {
            long lLimitItemId = Convert.ToInt64(drLimit["IdDocumentItem"]);

            try
            {
                LimitDluznik l = new LimitDluznik();
                l.ZajisteniId = idZaj;
                l.IdLimitu = lLimitItemId;
                l.IdPartner = idPartner;
                l.LimitNazevProduktu = drLimit["Product"].ToString();
                l.StavLimitu = "-"; //Provádí se
                l.HodnotaCZK = Convert.ToDecimal(drLimit["ValueCZK"]);
                l.HodnotaEUR = Convert.ToDecimal(drLimit["ValueEUR"]);
                l.HrlCzk = Convert.ToDecimal(valueCZK);
                l.HrlEur = Convert.ToDecimal(valueEUR);
                ((baseObject)l).IdPlace = 1002L;
                l.IdProcesu = idFolder;
                l.KodProcesu = folderCode;
                l.LimitIdProduktu = Convert.ToInt64(drLimit["IdProduct"]);
                l.PlatnostOd = DateTime.Now.AddSeconds(-1.0d);
                l.PlatnostDo = new DateTime(2999, 1, 1);
                l.MenaKod = drLimit["Currency"].ToString();
                l.Maturita = Format.DateToStringShortSafe(drLimit["maturity"]);
                l.LimitIdEss = Convert.ToInt64(drLimit["Idesscorplimit"]);
                // limit_uid is optional, and a blank value leaves LimitUidEss unset.
                if (drLimit["limit_uid"].ToString().Trim() != string.Empty)
                    l.LimitUidEss = Convert.ToInt64(drLimit["limit_uid"]);
                l.Castka = Convert.ToDecimal(drLimit["currvalue"]);
                return l;
            }
            catch (Exception ex)
            {
                throw new Exception("IdDocumentItem:" + lLimitItemId, ex);
            }
        }

        /// <summary>
        /// Pushes changed discounts into KZ for the document's collaterals that have a KZ id and no
        /// IDRATINGDISCOUNT. When a record's Diskont differs from the row's Discount and the record
        /// is not in state 'A', it first gets a new version, whose id is saved back into the
        /// collateral detail. The record is then locked, updated and unlocked. Example: Diskont 20
        /// and Discount 25 set 25, an empty Discount sets null, and both null changes nothing. No
        /// transaction is opened here.
        /// </summary>
        public static void UpdateDiscountsInKZ(DBLib aDB, DBLib aWfDb, long aIdDocument, string codeLanguage)
        {
            DBLib_Wrapper lDBLBLL = ObjectFactory.DbLibWrapper;
            try
            {
                DataTable dtColls = isrCollateralSheetNew.GetDocumentCollateralsWithIdkzNotNull(aDB, aIdDocument);
                foreach (DataRow dr in dtColls.Rows)
                {
                    if (dr["IDRATINGDISCOUNT"] == System.DBNull.Value)
                    {
                        long lIdzaj = Convert.ToInt64(dr["IdZajisteni"]);
                        ZajisteniSerializable lKZ = KartaZajisteniServices.GetDetailExternalByIdZajisteni(lDBLBLL, aDB, lIdzaj, true, codeLanguage);
                        int? lDiskont = null;
                        if (!string.IsNullOrEmpty(dr["Discount"].ToString()))
                        {
                            lDiskont = Convert.ToInt32(dr["Discount"]);
                        }

                        //pokud je odlišný disk.hodnota, uložit/updatuoat archivní zajištění
                        if (lKZ.Diskont != lDiskont)
                        {
                            if (lKZ.StavZajisteniKod != "A")
                            {
                                // NewVersion gets one id and returns one pair. The detail is
                                // reloaded for that pair's Second, so the lock, update and unlock
                                // act on the new version.
                                List<Pair<long, long>> lIdAIdVers = KartaZajisteniServices.NewVersion(lDBLBLL, aDB, new List<long> { lKZ.Id }, UserIdentity.Current.IdUser, Ciselnik_Uloha.Uloha.UniverzalniZajisteni, codeLanguage);
                                lKZ = KartaZajisteniServices.GetDetailExternalByIdZajisteni(lDBLBLL, aDB, lIdAIdVers[0].Second, true, codeLanguage);

                                //refresh CS folders
                                Hashtable htCollSheet = new System.Collections.Hashtable();
                                // Only these four fields are passed to SaveCollateralDetail, with
                                // the new version's id under IDZAJISTENI.
                                htCollSheet.Add("IDZAJISTENI", lKZ.Id);
                                htCollSheet.Add("IDCOLLATERALTYPE", Convert.ToInt64(dr["IdCollateralType"]));
                                htCollSheet.Add("NAME", dr["NAME"].ToString());
                                htCollSheet.Add("SUBJECT1", dr["SUBJECT1"].ToString());
                                isrLimit.SaveCollateralDetail(aDB, aWfDb, aIdDocument, Convert.ToInt64(dr["IDCORPLIMITCOLLATERAL"]), htCollSheet, UserIdentity.Current.ShortName);
                            }

                            KartaZajisteniServices.Locks(lDBLBLL, aDB, new List<long> { lKZ.Id }, UserIdentity.Current.IdUser, Ciselnik_Uloha.Uloha.UniverzalniZajisteni);

                            //projít a updatnout skutečnou hodnotu diskontu v KZ - update
                            lKZ.Diskont = lDiskont;
                            KartaZajisteniServices.Update(lDBLBLL, aDB, lKZ.Id, UserIdentity.Current.IdUser, Ciselnik_Uloha.Uloha.UniverzalniZajisteni, lKZ, codeLanguage);

                            KartaZajisteniServices.Unlocks(lDBLBLL, aDB, new List<long> { lKZ.Id }, UserIdentity.Current.IdUser, Ciselnik_Uloha.Uloha.UniverzalniZajisteni);

                            log.Debug(DateTime.Now.ToString() + " " + lKZ.KodZajisteni + ": Update diskontu na " + lDiskont.ToString() + ".");
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // The rethrown exception keeps the original message and wraps the original;
                // nothing is rolled back here.
                throw new Exception(x.Message, x);
            }
        }

        /// <summary>
        /// Lists collaterals that have no KZ id, appending each name after a CR LF, so two unlinked
        /// rows A and B give '\r\nA\r\nB'. An empty string means every row is linked.
        /// </summary>
        public static string CheckCollateralsConnectedToKZ(DataTable dtCollaterals)
        {
            string lMsg = string.Empty;
            foreach (DataRow dr in dtCollaterals.Rows)
            {
                string lIdZajisteni = dr["IdZajisteni"].ToString();
                if (string.IsNullOrEmpty(lIdZajisteni))
                {
                    lMsg += "\r\n" + dr["Name"].ToString();
                }
            }
            return lMsg;
        }

        /// <summary>
        /// Returns true only when three checks pass. Each linked KZ id must still be the id its
        /// detail lookup returns, with state 'O' or 'A', and the first failure stops that loop. If
        /// a currency mismatch is valid now and at least one row is linked, the document must use
        /// that one. For each of the document's collaterals with a rating discount, the discount
        /// valid now for the same rating type and rating must be the same id.
        /// </summary>
        public static bool CheckActualVersionsKZ(DBLib aDB, DataTable dtCollaterals, long aIdDocument, string codeLanguage)
        {
            bool bOK = true;
            int count = 0;

            // Actual version of user evidence
            foreach (DataRow dr in dtCollaterals.Rows)
            {
                string lIdZajisteni = dr["IdZajisteni"].ToString();
                if (!string.IsNullOrEmpty(lIdZajisteni))
                {
                    count++;
                    long lIdZajistZaZaznam = Convert.ToInt64(lIdZajisteni);
                    ZajisteniSerializable lKZ = KartaZajisteniServices.GetDetailExternalByIdZajisteni(ObjectFactory.DbLibWrapper, aDB, lIdZajistZaZaznam, true, codeLanguage);
                    if (lKZ.Id != lIdZajistZaZaznam || (lKZ.StavZajisteniKod != "O" && lKZ.StavZajisteniKod != "A"))
                    {
                        bOK = false;
                        break;
                    }
                }
            }

            // Actual version of CurrencyMismatch's rating
            bool bOkRatingActMismatch = true;
            long lIdCurrencyMismatch = CurrencyMismatch.GetValidIdCurrencyMismatch(aDB, DateTime.Now);
            // long.MinValue means no currency mismatch is valid now; in that case, as with no
            // linked rows, this check passes.
            if (lIdCurrencyMismatch != long.MinValue && count > 0)
                bOkRatingActMismatch = isrLimitOverView.GetCurrencyMismatchId(aDB, aIdDocument) == lIdCurrencyMismatch;

            // Actual version of RatingDiscounts
            bool bOkRating = true;
            DataTable dtlColl = isrCollateralSheetNew.GetDocumentCollaterals(aDB, aIdDocument);
            foreach (DataRow drc in dtlColl.Rows)
            {
                if (drc["IDRATINGDISCOUNT"] != System.DBNull.Value)
                {
                    RatingDiscount rat = RatingDiscount.GetDetail(aDB, Convert.ToInt64(drc["IDRATINGDISCOUNT"]));
                    long lRI = RatingDiscount.GetValidIdRatingDiscount(aDB, rat.IdRatingType, rat.IdRating, DateTime.Now);
                    // When no discount is valid now for that rating, the collateral is not held
                    // against the result.
                    if (lRI != long.MinValue)
                        if (lRI != Convert.ToInt64(drc["IDRATINGDISCOUNT"]))
                            bOkRating = false;
                }
            }


            // Same as bOK && bOkRatingActMismatch && bOkRating.
            bOK = (bOK ? bOkRatingActMismatch && bOkRating : bOK);
            return bOK;
        }

        /// <summary>
        /// Reports archived ('A') KZ records that someone else is updating. A record with
        /// AktualizujeId set passes only when that is the current user and HistorieUlohaId is empty
        /// or UniverzalniZajisteni. A failure adds a CR LF followed by the row's Name, ' - ' and
        /// the KZ code. Records in other states, or with no AktualizujeId, are not reported.
        /// </summary>
        public static string CheckKZLocks(DBLib aDB, DataTable dtCollaterals, string codeLanguage)
        {
            string lMsg = string.Empty;

            foreach (DataRow dr in dtCollaterals.Rows)
            {
                string lIdZajisteni = dr["IdZajisteni"].ToString();
                if (!string.IsNullOrEmpty(lIdZajisteni))
                {
                    long lIdZajistZaZaznam = Convert.ToInt64(lIdZajisteni);
                    ZajisteniSerializable lKZ = KartaZajisteniServices.GetDetailExternalByIdZajisteni(ObjectFactory.DbLibWrapper, aDB, lIdZajistZaZaznam, true, codeLanguage);

                    if (lKZ.StavZajisteniKod == "A")
                    {
                        if (lKZ.AktualizujeId != null)
                        {
                            if (lKZ.AktualizujeId == UserIdentity.Current.IdUser && (lKZ.HistorieUlohaId == null || lKZ.HistorieUlohaId == (Int64)Ciselnik_Uloha.Uloha.UniverzalniZajisteni))
                            {
                                //všechno je ok - odemčeno stejným uživatelem
                            }
                            else
                            {
                                lMsg += "\r\n" + dr["Name"] + " - " + lKZ.KodZajisteni;
                            }
                        }
                    }
                }
            }

            return lMsg;
        }

        /// <summary>
        /// Runs CheckKZLocks on the collaterals that were on the previous procedure's approved
        /// 'C_OLI/001' document but whose KodZajisteni is absent from dtCollaterals. With no
        /// previous procedure, meaning an id not above 0, it returns an empty string.
        /// </summary>
        public static string CheckDeletedKZLocks(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, DataTable dtCollaterals, string codeLanguage)
        {
            string lMsg = string.Empty;
            
            long lPrevIdAP = isrEssApprovalFolder.GetPreviousIdMainApprovalProcedure(aDb, aIdFolder, aIdApprovalProcedure);
            if (lPrevIdAP > 0)
            {
                long lIdDocument = isrFolder.GetApprovedDocumentId(aDb, aIdFolder, lPrevIdAP, "C_OLI/001");

                DataTable dtCollsPrevAP = isrCollateralSheetNew.GetDocumentCollaterals(aDb, lIdDocument);

                System.Collections.ArrayList alKZCodes = new System.Collections.ArrayList();
                foreach (DataRow dr in dtCollaterals.Rows)
                {
                    alKZCodes.Add(dr["KodZajisteni"].ToString());
                }

                // Clone copies only the schema, so dtDel starts with dtCollaterals' columns and no
                // rows and then receives just the dropped rows.
                DataTable dtDel = dtCollaterals.Clone();
                foreach (DataRow dr in dtCollsPrevAP.Rows)
                {
                    if (!alKZCodes.Contains(dr["KodZajisteni"].ToString()))
                        dtDel.ImportRow(dr);
                }
                lMsg = CheckKZLocks(aDb, dtDel, codeLanguage);
            }
            return lMsg;
        }

        /// <summary>
        /// Same backward walk as GetPreviousCollateralSheetsNew, but it stops at the first earlier
        /// procedure with any non-cancelled folders and returns their idfolder and idpartner rows.
        /// </summary>
        public static DataTable GetPreviousCollateralSheets(DBLib aDb, long aIdFolder, long aIdAP, out long aPrevIdAP)
        {
            long IdPreviousAP = isrEssApprovalFolder.GetPreviousIdMainApprovalProcedure(aDb, aIdFolder, aIdAP);
            bool epx = (IdPreviousAP < 0);
            DataTable dt = new DataTable();
            while (!epx)
            {
                dt = GetCollateralSheetFoldersForAP(aDb, IdPreviousAP);
                if (dt.Rows.Count == 0)
                {
                    IdPreviousAP = isrEssApprovalFolder.GetPreviousIdMainApprovalProcedure(aDb, aIdFolder, IdPreviousAP);
                    epx = (IdPreviousAP < 0);
                }
                else
                {
                    epx = true;
                }
            }

            aPrevIdAP = IdPreviousAP;
            return dt;
        }

        /// <summary>
        /// Returns the ids of every non-cancelled folder attached to any procedure of the given
        /// folder, with no folder-type filter.
        /// </summary>
        public static List<long> GetAllCollateralSheetsForEssFolder(DBLib aDb, long aIdFolder)
        {
            string lSql = @"SELECT f.idfolder, pf.idpartner
							FROM rm_folder f
							JOIN rm_partnerfolder pf ON pf.idfolder = f.idfolder
							JOIN rm_folderex fex ON fex.idfolder = f.idfolder
							JOIN rm_folderstatetype fst ON fst.idfolderstatetype = f.idfolderstatetype
							JOIN rm_approvalprocedure ap ON ap.idapprovalprocedure = fex.idapesscorp
							WHERE ap.idfolder = @ID
							AND fst.code <> 'CANCELED'";

            ParameterCollection lPc = new ParameterCollection(aDb);
            lPc.AddLong("ID", aIdFolder);
            DataTable lDT = new DataTable();
            aDb.FillDataTable(lDT, lSql, lPc);

            List<long> _ret = new List<long>();
            foreach (DataRow dr in lDT.Rows)
            {
                _ret.Add(Convert.ToInt64(dr["IDFOLDER"].ToString()));
            }
            return _ret;
        }

        /// <summary>
        /// Returns every 'C_OLI/001' document id in the folder, whatever the document's state.
        /// </summary>
        public static List<long> GetAllLimitOverviewDocumentsForEssFolder(DBLib aDb, long aIdFolder)
        {
            string lSql = @"SELECT DIF.IDDOCUMENT
							FROM RM_DOCINFOLDER DIF
							JOIN RM_DOCUMENT D ON D.IDDOCUMENT = DIF.IDDOCUMENT
							JOIN RM_DOCUMENTTYPE DT ON DT.IDDOCUMENTTYPE = D.IDDOCUMENTTYPE
							WHERE DIF.IDFOLDER = @ID AND DT.CODE = 'C_OLI/001'";

            ParameterCollection lPc = new ParameterCollection(aDb);
            lPc.AddLong("ID", aIdFolder);
            DataTable lDT = new DataTable();
            aDb.FillDataTable(lDT, lSql, lPc);

            List<long> _ret = new List<long>();
            foreach (DataRow dr in lDT.Rows)
            {
                _ret.Add(Convert.ToInt64(dr["IDDOCUMENT"].ToString()));
            }
            return _ret;
        }

        /// <summary>
        /// Convenience overload that discards the procedure id found.
        /// </summary>
        public static DataTable GetPreviousCollateralSheets(DBLib aDb, long aIdFolder, long aIdAP)
        {
            long IdPreviousAP = 0;
            return GetPreviousCollateralSheets(aDb, aIdFolder, aIdAP, out IdPreviousAP);
        }

        public static DataTable GetPreviousCollateralSheetsNew(DBLib aDb, long aIdFolder, long aIdAP)
        {
            long IdPreviousAP = 0;
            return GetPreviousCollateralSheetsNew(aDb, aIdFolder, aIdAP, out IdPreviousAP);
        }

        /// <summary>
        /// Sums the HrlCzk amounts of the record's links that are still valid and belong to this
        /// ESS folder. Links whose process code starts with 'BF' count when their process id is one
        /// of the folder's sheet folders; other links count when it is one of its 'C_OLI/001'
        /// documents. A null HrlCzk adds 0. Example: valid links of 100 ('BF', a sheet folder) and
        /// 50 (a document) plus an expired one of 30 give 150. KodProcesu must not be null on a
        /// valid link.
        /// </summary>
        public static decimal GetHrlCorrectionFromKZForESSFolder(DBLib aDb, long aIdFolder, ZajisteniSerializable aZaj)
        {
            decimal _ret = new Decimal(0);
            List<long> lDocCSIds = GetAllCollateralSheetsForEssFolder(aDb, aIdFolder);
            List<long> lDocLOIds = GetAllLimitOverviewDocumentsForEssFolder(aDb, aIdFolder);

            foreach (LimitDluznikSerializable l in aZaj.LimityADluznici)
            {
                DateTime lStart = DateTime.Now;
                if (l.PlatnostDo > lStart && l.KodProcesu.StartsWith("BF") && l.IdProcesu != null && lDocCSIds.Contains(l.IdProcesu.Value))
                {
                    _ret += (l.HrlCzk != null ? Convert.ToDecimal(l.HrlCzk.Value) : new Decimal(0));
                }
            }

            foreach (LimitDluznikSerializable l in aZaj.LimityADluznici)
            {
                DateTime lStart = DateTime.Now;
                if (l.PlatnostDo > lStart && !l.KodProcesu.StartsWith("BF") && l.IdProcesu != null && lDocLOIds.Contains(l.IdProcesu.Value))
                {
                    _ret += (l.HrlCzk != null ? Convert.ToDecimal(l.HrlCzk.Value) : new Decimal(0));

                }
            }
            return _ret;
        }

        /// <summary>
        /// Joins the items' ToString values with ', ', so [5, 7] gives '5, 7' and an empty list
        /// gives an empty string.
        /// </summary>
        private static string StringFromArrayList(ArrayList ar)
        {
            string lNewLimitS = string.Empty;
            for (int i = 0; i < ar.Count; i++)
            {
                if (!string.IsNullOrEmpty(lNewLimitS))
                    lNewLimitS += ", ";
                lNewLimitS += ar[i].ToString();
            }
            return lNewLimitS;
        }
    }
}
