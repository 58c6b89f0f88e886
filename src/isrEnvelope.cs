/*
 * Keeps envelope records that group folders, the dated links between folders and envelopes, and
 * the attachment rows and stored files those folders' documents use. Nothing is ever deleted from
 * the database: records are retired by moving VALIDTO one second into the past, and every lookup
 * filters on "@NOW BETWEEN VALIDFROM AND VALIDTO", so only current rows are seen. All methods are
 * static and share no state. Each one works through the DBLib handle it is given, and the ones
 * that write open a transaction only when none is already running. InsertFolderIntoEnvelope calls
 * DuplicateAttachment and ExistFileInFolder on the same handle, so the new folder's analysis
 * document gets the main analysis file of an existing member. GetCommonAttachmentsForIdDocument
 * finds attachments whose file store entry is shared with another document, and DuplicateFile
 * gives each one its own copy of the file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using cz.belletix.db;
using cz.belletix.isor.Frame;
using RB.Isor.Common.Services;
using RB.Isor.Common.Data;

namespace cz.belletix.ISRCorporateBase
{
    public class isrEnvelope
    {
        /// <summary>
        /// Prefix that GenNewEnvelopeCode puts at the start of every generated envelope code.
        /// </summary>
        public const string EnvelopeTypeCodePrefix = "EN"; 
        /// <summary>
        /// Creates a current, open-ended envelope and returns its new IDENVELOPE, which is taken
        /// from RM_ENVELOPE_SEQ before the insert. aGroupId may be null or any value
        /// Convert.ToInt64 accepts.
        /// </summary>
        public static long CreateEnvelope(DBLib aDb, string aName, object aGroupId, long aIdFolderType, long aIdUserCreatedBy, string aCreatedBy)
        {
            // The flag records whether this call opened the transaction, and only then does it
            // commit or roll back below.
            bool localTransaction = aDb.BeginTransaction();
            try
            {
                // The id is fetched from the sequence first so that the same value can be used in
                // the INSERT and returned to the caller.
                string sql = @"SELECT RM_ENVELOPE_SEQ.NEXTVAL FROM DUAL";
                long id = aDb.GetLongResult(sql);
                sql = @"INSERT INTO RM_ENVELOPE( IDENVELOPE, CODE, NAME, GROUPID, IDFOLDERTYPE, IDUSERCREATEDBY, CREATEDBY, CREATEDAT, VALIDFROM, VALIDTO)
									  VALUES(@IDENV, @CODE, @NAME, @GROUPID, @IDFOLDERTYPE, @IDUSERCREATEDBY, @CREATEDBY, @NOW, @NOW, @VALIDTO )";
                ParameterCollection pc = new ParameterCollection(aDb);
                pc.AddLong("IDENV", id);
                // Generating the code draws its own sequence value, on the same handle and inside
                // the same transaction as the insert.
                pc.AddString("CODE", GenNewEnvelopeCode(aDb));
                pc.AddString("NAME", aName);
	            if (aGroupId != null)
	            {
		            pc.AddLong("GROUPID", Convert.ToInt64(aGroupId));
	            }
	            else
	            {
		            // With no group, the placeholder is swapped for a SQL null literal in the
		            // statement text, so no GROUPID parameter is ever added.
		            sql = sql.Replace("@GROUPID", "null");
	            }
                pc.AddLong("IDFOLDERTYPE", aIdFolderType);
                pc.AddLong("IDUSERCREATEDBY", aIdUserCreatedBy);
                pc.AddString("CREATEDBY", aCreatedBy);
                // DateTime.MaxValue as VALIDTO leaves the envelope current until RemoveEnvelope
                // moves VALIDTO back.
                pc.AddDateTime("VALIDTO", DateTime.MaxValue);
                // One NOW parameter fills CREATEDAT and VALIDFROM, so both columns hold exactly
                // the same instant.
                pc.AddDateTime("NOW", DateTime.Now);

                aDb.ExecuteNonQuery(sql, pc);

                if (localTransaction)
                {
                    aDb.CommitTransaction();
                }
                return id;
            }
            catch (Exception ex)
            {
                // Rollback happens only for a transaction this call opened. The exception is
                // rethrown either way, so the caller sees the failure.
                if (localTransaction)
                {
                    aDb.RollbackTransaction();
                }
                throw ex;
            }
        }

        /// <summary>
        /// Adds a folder to an envelope. It returns the new positive IDFOLDERINENVELOPE, or the
        /// negated id of a link that is already current. When the envelope already held folders,
        /// the new folder's analysis document also receives the main analysis file of the first
        /// member listed.
        /// </summary>
        public static long InsertFolderIntoEnvelope(DBLib aDb, DBLib aWfDb, long aIdEnvelope, long aIdFolder, DateTime aValidFrom, DateTime aValidTo, string aCreatedBy, DateTime aCreateDat)
        {
            bool localTransaction = aDb.BeginTransaction();
            try
            {
                // The duplicate check uses the current time, not aValidFrom, so a link that only
                // becomes valid later counts as absent.
                string sql = @"SELECT IDFOLDERINENVELOPE 
									FROM RM_FOLDERINENVELOPE 
									WHERE IDENVELOPE = @IDENV 
										AND IDFOLDER = @IDFLD 
										AND @NOW BETWEEN VALIDFROM AND VALIDTO ";
                ParameterCollection pc = new ParameterCollection(aDb);
                pc.AddLong("IDENV", aIdEnvelope);
                pc.AddLong("IDFLD", aIdFolder);
                pc.AddDateTime("NOW", DateTime.Now);
                long idFolderInEnvelope = aDb.GetLongResult(sql, pc);
                // GetLongResult returning long.MinValue is treated as "no row found" here and
                // throughout the class.
                if (idFolderInEnvelope == long.MinValue) //nenalezen = vlozim
                {
                    // The member list is read before the insert below, so it holds only the
                    // folders that were in the envelope before this call, and the new folder is
                    // never its own source.
                    DataTable dtFolderListInEnvelope = isrRcbAnalysisFolder.GetAnalyseFolderListInEnvelope(aDb, aIdEnvelope);

                    sql = @"SELECT RM_FOLDERINENVELOPE_SEQ.NEXTVAL FROM DUAL";
                    idFolderInEnvelope = aDb.GetLongResult(sql);

                    sql = @"INSERT INTO RM_FOLDERINENVELOPE(IDFOLDERINENVELOPE, IDENVELOPE, IDFOLDER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
									  VALUES(@IDFLDENV, @IDENVELOPE, @IDFOLDER, @VALIDFROM, @VALIDTO,  @CREATEDBY, @CREATEDAT)";
                    pc = new ParameterCollection(aDb);
                    pc.AddLong("IDFLDENV", idFolderInEnvelope);
                    pc.AddLong("IDENVELOPE", aIdEnvelope);
                    pc.AddLong("IDFOLDER", aIdFolder);
                    pc.AddDateTime("VALIDFROM", aValidFrom);
                    pc.AddDateTime("VALIDTO", aValidTo);
                    pc.AddString("CREATEDBY", aCreatedBy);
                    pc.AddDateTime("CREATEDAT", aCreateDat);

                    aDb.ExecuteNonQuery(sql, pc);
                    
                    #region hlavni analyza
                    // Runs only when the envelope was not empty. Adding the first folder to an
                    // empty envelope copies nothing.
                    if (dtFolderListInEnvelope.Rows.Count > 0)
                    {
                        // Loads the newly added folder's analysis wrapper. Its analysis document
                        // is the target that gets cleared and then receives the copied file.
                        isrRcbAnalysisFolder arcf = new isrRcbAnalysisFolder(aDb, aWfDb, Convert.ToInt64(aIdFolder));

                        long idAnalysisDoc = arcf.IdAnalysisDoc;
                        //otevru dokument
                        if (arcf.OpenDocumentForEdit(idAnalysisDoc, UserIdentity.Current.IdUser, aCreatedBy))
                        {
                            // After a successful open, idAnalysisDoc is refreshed from arcf. The
                            // copy and the main-file lookup below use this variable, while
                            // ClearMainAnalysis reads arcf.IdAnalysisDoc directly.
                            idAnalysisDoc = arcf.IdAnalysisDoc;
                        }

                        //Vymazu hlavni analyzu
                        isrStructAnalysis.ClearMainAnalysis(aDb, arcf.IdAnalysisDoc, aCreatedBy);

                        // The first row of the pre-insert member list is the source folder. The
                        // row order comes from GetAnalyseFolderListInEnvelope.
                        long tmpIdFolder = Convert.ToInt64(dtFolderListInEnvelope.Rows[0]["IDFOLDER"].ToString());

                        //Najdu ID dokumentu hlavni analyzy u prvni analyzy busines entiry.
                        long idSourceAnalysis = isrRcbAnalysisFolder.GetMainAnalysisIdUSDoc(aDb, tmpIdFolder);

                        // A value of zero or less (including long.MinValue) means the source
                        // folder has no main analysis document, and the copy is skipped. The
                        // target's main analysis has already been cleared at this point.
                        if (idSourceAnalysis > 0)
                        {
                            isrRcbAnalysisFolder arcfSource = new isrRcbAnalysisFolder(aDb, aWfDb, Convert.ToInt64(tmpIdFolder));
                            // The source file is not copied. DuplicateAttachment adds a new
                            // attachment row to the target document that points at the same
                            // IDFILESTORE. ExistFileInFolder then finds that new row's id by
                            // document and file store, and that id is set as the target's main
                            // analysis.
                            isrUSDoc naus = new isrUSDoc(aDb, idSourceAnalysis);

                            //Vlozim prilohu
                            DuplicateAttachment(aDb, arcfSource.IdAnalysisDoc, idAnalysisDoc, naus.IdFileStore, UserIdentity.Current.IdUser, UserIdentity.Current.ShortName);

                            //Doplnim Workitem hlavni analyzy
                            idSourceAnalysis = ExistFileInFolder(aDb, idAnalysisDoc, naus.IdFileStore).Value;

                            //Nastavim hlavni soubor
                            isrStructAnalysis.SetMainAnalysis(aDb, idAnalysisDoc, idSourceAnalysis, UserIdentity.Current.ShortName);
                        }
                    }
                    #endregion

                }
                else
                {
                    // The folder is already in the envelope. The existing membership id is
                    // returned negated so callers can tell "already present" (negative) from
                    // "newly inserted" (positive).
                    idFolderInEnvelope = idFolderInEnvelope * -1;
                }


                // The commit runs only when this call opened the transaction. An outer caller's
                // transaction is left for that caller to finish.
                if (localTransaction)
                {
                    aDb.CommitTransaction();
                }
                return idFolderInEnvelope;
            }
            catch (Exception ex)
            {
                // Any failure, including one in the analysis copy, rolls back the membership
                // insert too, but only when this call opened the transaction.
                if (localTransaction)
                {
                    aDb.RollbackTransaction();
                }
                throw ex;
            }
        }

        /// <summary>
        /// Returns the IDENVELOPE of a current envelope that currently holds the folder, or the
        /// no-row value when there is none. Both the envelope and the link must be valid now.
        /// </summary>
        public static long IsFolderInEnvelope(DBLib aDb, long aIdFolder, object aGroupId)
        {
            string sql = @"SELECT FIE.IDENVELOPE
								FROM RM_ENVELOPE E 
								JOIN RM_FOLDERINENVELOPE FIE ON (FIE.IDENVELOPE = E.IDENVELOPE) 
								WHERE FIE.IDFOLDER = @IDFLD 
									  AND @NOW BETWEEN E.VALIDFROM AND E.VALIDTO 
									  AND @NOW BETWEEN FIE.VALIDFROM AND FIE.VALIDTO";

            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddDateTime("NOW", DateTime.Now);
            pc.AddLong("IDFLD", aIdFolder);
            // Passing null for aGroupId searches envelopes of every group. Any other value adds a
            // GROUPID condition.
            if (aGroupId != null)
            {
                sql += " AND E.GROUPID = @GROUPID";
                pc.AddLong("GROUPID", Convert.ToInt64(aGroupId));
            }
            // If the folder is current in several matching envelopes, the returned id is whatever
            // single value GetLongResult gives for the multi-row result.
            return aDb.GetLongResult(sql, pc);
        }

        /// <summary>
        /// Lists the folder ids currently linked to the envelope. The list is empty when the
        /// envelope is retired or unknown, because the envelope's own validity is part of the
        /// filter.
        /// </summary>
        public static List<long> GetEnvelopeMembers(DBLib aDb, long aIdEnvelope)
        {
            DataTable dt = new DataTable();
            List<long> foldersList = new List<long>();
            string sql = @"SELECT FIE.IDFOLDER
								FROM RM_FOLDERINENVELOPE FIE                                
								JOIN RM_ENVELOPE E ON (E.IDENVELOPE = FIE.IDENVELOPE) 
								WHERE FIE.IDENVELOPE = @IDENV 
									  AND @NOW BETWEEN E.VALIDFROM AND E.VALIDTO 
									  AND @NOW BETWEEN FIE.VALIDFROM AND FIE.VALIDTO";

            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddDateTime("NOW", DateTime.Now);
            pc.AddLong("IDENV", aIdEnvelope);
            // FillDataTable loads the result into dt, which starts empty, so dt.Rows holds only
            // these folders.
            aDb.FillDataTable(dt, sql, pc);

            // Every row is one IDFOLDER. A folder appears once per current link row that matches.
            foreach (DataRow dr in dt.Rows)
            {
                foldersList.Add(Convert.ToInt64(dr["IDFOLDER"]));
            }
            return foldersList;
        }

        /// <summary>
        /// Retires the current link between the folder and the envelope. It returns true when a
        /// link was found and retired, and false when none was current. It opens no transaction of
        /// its own.
        /// </summary>
        public static bool RemoveFolderFromEnvelope(DBLib aDb, long aIdEnvelope, long aIdFolder)
        {
            bool retBool = false;
            try
            {
                // Only a link valid at this moment is found, so a link that has already been
                // retired, or one that is not yet valid, gives false.
                string sql = @"SELECT IDFOLDERINENVELOPE 
									FROM RM_FOLDERINENVELOPE 
									WHERE IDENVELOPE = @IDENV 
										AND IDFOLDER = @IDFLD 
										AND @NOW BETWEEN VALIDFROM AND VALIDTO ";
                ParameterCollection pc = new ParameterCollection(aDb);
                pc.AddLong("IDENV", aIdEnvelope);
                pc.AddLong("IDFLD", aIdFolder);
                pc.AddDateTime("NOW", DateTime.Now);
                long idFolderInEnvelope = aDb.GetLongResult(sql, pc);
                // Found links are not deleted. Their VALIDTO is moved back, which ends their
                // validity from now on.
                if (idFolderInEnvelope != long.MinValue) //nalezen = proved remove refrenci na prostredek z obalky od daneho data
                {
                    sql = @"UPDATE RM_FOLDERINENVELOPE 
								   SET VALIDTO = @BEFORESEC 
								   WHERE IDFOLDERINENVELOPE = @IDFLDENV";
                    pc = new ParameterCollection(aDb);
                    pc.AddLong("IDFLDENV", idFolderInEnvelope);
                    // VALIDTO is set one second before now, so a current-time query made in the
                    // same second already excludes the row. Example: a retire at 10:00:05 stores
                    // 10:00:04, and a lookup at 10:00:05 no longer matches.
                    pc.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
                    aDb.ExecuteNonQuery(sql, pc);
                    retBool = true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return retBool;
        }

        /// <summary>
        /// Retires an envelope the same way a folder link is retired. It returns true only if the
        /// envelope was current. Link rows keep their dates, but the member and folder lookups that
        /// check envelope validity stop returning them.
        /// </summary>
        public static bool RemoveEnvelope(DBLib aDb, long aIdEnvelope)
        {
            bool retBool = false;
            try
            {
                string sql = @"SELECT IDENVELOPE 
									FROM RM_ENVELOPE 
									WHERE IDENVELOPE = @IDENV 
										AND @NOW BETWEEN VALIDFROM AND VALIDTO ";
                ParameterCollection pc = new ParameterCollection(aDb);
                pc.AddLong("IDENV", aIdEnvelope);
                pc.AddDateTime("NOW", DateTime.Now);

                long idEnvelope = aDb.GetLongResult(sql, pc);
                // An envelope that is unknown or already retired makes this call a no-op that
                // returns false.
                if (idEnvelope != long.MinValue) //nalezen = proved remove obalky od daneho data
                {
                    sql = @"UPDATE RM_ENVELOPE 
								   SET VALIDTO = @BEFORESEC 
								   WHERE IDENVELOPE = @IDENV";
                    pc = new ParameterCollection(aDb);
                    pc.AddLong("IDENV", idEnvelope);
                    // VALIDTO one second in the past makes the envelope invalid at once for every
                    // "@NOW BETWEEN" check in this class.
                    pc.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
                    aDb.ExecuteNonQuery(sql, pc);
                    retBool = true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return retBool;
        }

        /// <summary>
        /// Returns the current attachments with the given exact name, across every document of
        /// every folder currently linked to the envelope. The result is an empty table when there
        /// are none.
        /// </summary>
        public static DataTable ExistDocumentInEnvelope(DBLib aDb, long aIdEnvelope, string aAttachmentName)
        {
            DataTable dt = new DataTable();
            // The validity filters apply to the folder link and the attachment. The envelope row
            // itself is not joined, so its dates are not checked here.
            string sql = @"SELECT A.IDATTACHMENT, A.IDDOCUMENT, A.IDFILESTORE
								FROM RM_FOLDERINENVELOPE FIE 
								JOIN RM_FOLDER F ON (F.IDFOLDER = FIE.IDFOLDER)
								JOIN RM_DOCINFOLDER DIF ON (DIF.IDFOLDER = FIE.IDFOLDER)
								JOIN RM_ATTACHMENT A ON (A.IDDOCUMENT = DIF.IDDOCUMENT AND A.NAME = @ATNAME AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO) 
								WHERE  FIE.IDENVELOPE = @IDENV
								AND @NOW BETWEEN FIE.VALIDFROM AND FIE.VALIDTO ";
            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddLong("IDENV", aIdEnvelope);
            pc.AddString("ATNAME", aAttachmentName);
            pc.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(dt, sql, pc);

            return dt;
        }

        /// <summary>
        /// Returns the id of a current attachment of the document that uses the file store entry,
        /// or null when there is none. InsertFolderIntoEnvelope uses it to find the attachment row
        /// DuplicateAttachment has just inserted.
        /// </summary>
        public static long? ExistFileInFolder(DBLib aDb, long aIdDocument, long aIdFileStore)
        {
            DataTable dt = new DataTable();
            string sql = @"SELECT A.IDATTACHMENT
								FROM RM_ATTACHMENT A 
								WHERE A.IDDOCUMENT = @IDDOC AND A.IDFILESTORE = @IDFS AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO ";
            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddLong("IDDOC", aIdDocument);
            pc.AddLong("IDFS", aIdFileStore);
            pc.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(dt, sql, pc);

            // No matching row gives null rather than long.MinValue, unlike the GetLongResult-based
            // lookups. When several rows match, the first row is returned.
            if (dt.Rows.Count == 0)
            {
                return null;
            }
            return Convert.ToInt64(dt.Rows[0]["IDATTACHMENT"].ToString());
        }

        /// <summary>
        /// Returns the id of the current envelope assigned to the group, or the no-row value from
        /// GetLongResult.
        /// </summary>
        public static long ExistEnvelopeWithGccGroup(DBLib aDb, long aIdGroup)
        {
            string sql = @"SELECT E.IDENVELOPE 
								FROM RM_ENVELOPE E 
								WHERE E.GROUPID = @IDGROUP AND @NOW BETWEEN E.VALIDFROM AND E.VALIDTO ";
            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddString("IDGROUP", aIdGroup);
            pc.AddDateTime("NOW", DateTime.Now);
            return aDb.GetLongResult(sql, pc);

        }
        /// <summary>
        /// Adds, to document aIdDocumentNew, a new attachment row for each current attachment of
        /// aIdDocument that uses aIdFilestore. Each copy points at the same file store entry, so
        /// the file bytes are shared, not copied. It returns true on success and throws a wrapped
        /// exception on failure.
        /// </summary>
        public static bool DuplicateAttachment(DBLib aDb, long aIdDocument, long aIdDocumentNew, long aIdFilestore, long aIdUser, string aUser)
        {
            ParameterCollection pc;
            string sql;

            bool startTrans = aDb.BeginTransaction();
            try
            {
                // In the query, SERVERFILENAME is read under the alias IDSTEPCREATEDAT and IDLIST
                // under the alias IDUSDOCTYPE. The row code below reads the values through those
                // aliases.
                DataTable dtAtt = new DataTable();
                //1)
                sql = @"SELECT A.IDATTACHMENT, A.IDDOCUMENT, A.CODE, A.NAME, A.NOTE, A.ORIGINALFILENAME, A.SERVERFILENAME IDSTEPCREATEDAT, A.CONTENTTYPE, A.CONTENTLENGTH, 
										A.IDLIST IDUSDOCTYPE, L.NAME USDOCTYPENAME, A.IDPARTNER, A.IDAPPROVALPROCEDURE, A.IDREQSTANDPOINT, A.IDFILESTORE 
							FROM RM_ATTACHMENT A 
							LEFT OUTER JOIN RM_LIST L ON (L.IDLIST = A.IDLIST) 
							WHERE A.IDDOCUMENT = @IDDOC AND A.IDFILESTORE = @IDFST AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO ";
                pc = new ParameterCollection(aDb);
                pc.AddLong("IDDOC", aIdDocument);
                pc.AddLong("IDFST", aIdFilestore);
                pc.AddDateTime("NOW", DateTime.Now);
                aDb.FillDataTable(dtAtt, sql, pc);

                // With no matching source rows, nothing is inserted, yet the method still returns
                // true.
                if (dtAtt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtAtt.Rows)
                    {
                        // 1
                        pc = new ParameterCollection(aDb);
                        // ORDERNUM is one more than the target document's highest ORDERNUM,
                        // because @IDDOC is bound to aIdDocumentNew. Example: existing 1, 2 and 3
                        // give 4. A document with no attachments gets NVL(0) + 1 = 1.
                        sql = @"INSERT INTO RM_ATTACHMENT (IDATTACHMENT, IDDOCUMENT, CODE, NAME, NOTE, ORIGINALFILENAME, SERVERFILENAME, CONTENTTYPE, CONTENTLENGTH, IDLIST, IDPARTNER, 
																			  IDAPPROVALPROCEDURE, IDREQSTANDPOINT, VALIDFROM, VALIDTO, IDUSERCREATEDBY, CREATEDBY, CREATEDAT, IDFILESTORE, 
																			  ORDERNUM) 
														  VALUES (@ID, @IDDOC, @CODE, @NAME, @NOTE, @FILENAME, @IDSTEP, @MIME, @FILESIZE, @IDUSDOCTYPE, @IDPARTNER, 
																  @IDAPPROVALPROCEDURE, @IDREQS, @VALIDFROM, @MAXDATE, @IDU, @U, @VALIDFROM, @IDFILESTORE, 
																  (SELECT NVL(MAX(ORDERNUM),0) FROM RM_ATTACHMENT WHERE IDDOCUMENT = @IDDOC) + 1)";
                        // Every copy gets a fresh attachment id and a fresh document code, so only
                        // the content fields and IDFILESTORE match the source row.
                        pc.AddLong("ID", setNewAttachmentId(aDb));
                        pc.AddLong("IDDOC", aIdDocumentNew);
                        pc.AddString("CODE", GenNewDocCode(aDb));
                        pc.AddString("NAME", dr["NAME"].ToString());
                        pc.AddString("NOTE", dr["NOTE"].ToString());
                        pc.AddString("FILENAME", dr["ORIGINALFILENAME"].ToString());
                        // The aliased SERVERFILENAME value goes into SERVERFILENAME through
                        // @IDSTEP. An empty or DBNull value (DBNull.ToString() is empty) is stored
                        // as the text "NONE".
                        pc.AddString("IDSTEP", (dr["IDSTEPCREATEDAT"].ToString().Length > 0 ? dr["IDSTEPCREATEDAT"].ToString() : "NONE"));
                        pc.AddString("MIME", dr["CONTENTTYPE"].ToString());
                        pc.AddInt("FILESIZE", Convert.ToInt64(dr["CONTENTLENGTH"]));
                        // A nullable column that is DBNull in the source is removed from both the
                        // column list and the VALUES list, so it is left NULL instead of being
                        // bound.
                        if (dr["IDUSDOCTYPE"] is DBNull)
                        {
                            sql = sql.Replace("@IDUSDOCTYPE,", "").Replace("IDLIST,", "");
                        }
                        else
                        {
                            pc.Add("IDUSDOCTYPE", Convert.ToInt64(dr["IDUSDOCTYPE"]));
                        }
                        if (dr["IDPARTNER"] is DBNull)
                        {
                            // The "@IDPARTNER," replacement must run before the "IDPARTNER," one.
                            // Otherwise the bare name would match inside "@IDPARTNER," and leave a
                            // stray "@" in the VALUES list.
                            sql = sql.Replace("@IDPARTNER,", "").Replace("IDPARTNER,", "");
                        }
                        else
                        {
                            pc.Add("IDPARTNER", Convert.ToInt64(dr["IDPARTNER"]));
                        }
                        if (dr["IDAPPROVALPROCEDURE"] is DBNull)
                        {
                            sql = sql.Replace("@IDAPPROVALPROCEDURE,", "").Replace("IDAPPROVALPROCEDURE,", "");
                        }
                        else
                        {
                            pc.Add("IDAPPROVALPROCEDURE", Convert.ToInt64(dr["IDAPPROVALPROCEDURE"]));
                        }
                        if (dr["IDREQSTANDPOINT"] is DBNull)
                        {
                            sql = sql.Replace("@IDREQS,", "").Replace("IDREQSTANDPOINT,", "");
                        }
                        else
                        {
                            pc.Add("IDREQS", Convert.ToInt64(dr["IDREQSTANDPOINT"]));
                        }
                        // IDFILESTORE is copied unchanged, which is what makes the source and the
                        // copy share one stored file.
                        pc.AddLong("IDFILESTORE", Convert.ToInt64(dr["IDFILESTORE"]));
                        pc.AddString("U", aUser);
                        pc.AddLong("IDU", aIdUser);
                        pc.AddDateTime("VALIDFROM", DateTime.Now);
                        // Each copy is current from now on, until Lib.sMaxDate. The same VALIDFROM
                        // value is also written as CREATEDAT.
                        pc.AddDateTime("MAXDATE", Lib.sMaxDate);
                        aDb.ExecuteNonQuery(sql, pc);
                    }


                }

                if (startTrans)
                {
                    aDb.CommitTransaction();
                }
                return true;
            }
            catch (Exception ex)
            {
                // A failure during the rollback is swallowed, so the exception rethrown below is
                // the original one.
                try
                {
                    if (startTrans)
                    {
                        aDb.RollbackTransaction();
                    }
                }
                catch
                {

                }
                // The original exception is kept as the inner exception, and the method name is
                // added to the start of its message.
                throw new Exception("isrEnvelope.DuplicateAttachment: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// For each file store id, retires the document's current attachment that uses it. It then
        /// queues the stored file for deletion once no current attachment anywhere uses it. It
        /// returns the number of attachments retired.
        /// </summary>
        public static int RemoveAttachmentsByFilestoreIds(DBLib aDb, long aIdDocument, List<long> aIdFilestores, string aUser)
        {
            ParameterCollection pc;
            string sql;
            int counter = 0;
            List<long> filesToDelete = new List<long>();

            bool localTransaction = aDb.BeginTransaction();
            try
            {
                // Every id is handled on its own. An id with no current attachment on this
                // document retires nothing, but still reaches the shared-use check below.
                foreach (long idFilestore in aIdFilestores)
                {
                    //z RM_ATTACHMENT vyhledam idAttachment pomoci IDDOCUMENT a IDFILESTORE
                    pc = new ParameterCollection(aDb);
                    sql = @"SELECT A.IDATTACHMENT 
								FROM RM_ATTACHMENT A 
								LEFT OUTER JOIN RM_LIST L ON (L.IDLIST = A.IDLIST) 
								WHERE A.IDDOCUMENT = @IDDOC AND A.IDFILESTORE = @IDFST AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO  ";
                    pc = new ParameterCollection(aDb);
                    pc.AddLong("IDDOC", aIdDocument);
                    pc.AddLong("IDFST", idFilestore);
                    pc.AddDateTime("NOW", DateTime.Now);
                    // The "> 0" check below also rejects the long.MinValue no-row value.
                    long idAttachment = aDb.GetLongResult(sql, pc);

                    //pokud existuje odstranim idAttachment vazbu = VALIDTO
                    if (idAttachment > 0)
                    {
                        // The attachment is retired, not deleted. The same past instant is written
                        // as VALIDTO and as the edit time, along with the editing user.
                        sql = @"UPDATE RM_ATTACHMENT 
										SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @BEFORESEC 
										WHERE IDATTACHMENT = @ID";
                        pc = new ParameterCollection(aDb);
                        pc.AddLong("ID", idAttachment);
                        pc.AddString("U", aUser);
                        pc.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
                        aDb.ExecuteNonQuery(sql, pc);
                        counter++;
                    }


                    //Pokud u attachmentu není workitem odstran soubor
                    sql = @"SELECT Count(1)
								FROM RM_ATTACHMENT A 
								LEFT OUTER JOIN RM_LIST L ON (L.IDLIST = A.IDLIST) 
								WHERE A.IDFILESTORE = @IDFST AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO ";
                    pc = new ParameterCollection(aDb);
                    pc.AddLong("IDFST", idFilestore);
                    pc.AddDateTime("NOW", DateTime.Now);
                    // This count runs after the UPDATE in the same transaction, so the attachment
                    // just retired is no longer included. Example: a file used by documents A and
                    // B keeps a count of 1 when removed from A, and reaches 0 when later removed
                    // from B.
                    long attachCountTest = aDb.GetLongResult(sql, pc);

                    // The count covers all documents, so a file shared through DuplicateAttachment
                    // survives until its last attachment is retired. Ids of zero or less are never
                    // deleted. The file store is outside the transaction, so files are deleted
                    // only after the commit. The id is cast to int for FileStore.
                    if (attachCountTest == 0 && idFilestore > 0)
                    {
                        filesToDelete.Add(idFilestore);
                    }
                }
                if (localTransaction)
                {
                    aDb.CommitTransaction();
                }
                // Deletion runs only after a commit, or when an outer transaction owns the work. A
                // failure here propagates through the catch, even though the database changes are
                // already in place.
                foreach (long idFile in filesToDelete)
                    FileStore.DeleteFile((int)idFile);
                return counter;
            }
            catch (Exception ex)
            {
                try
                {
                    if (localTransaction)
                    {
                        aDb.RollbackTransaction();
                    }
                }
                catch { }
                throw new Exception("isrEnvelope.RemoveAttachmentsByFilestoreIds: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Retires each listed attachment that is current. It queues a stored file for deletion
        /// when no current attachment uses it afterwards, and returns the number of attachments
        /// retired.
        /// </summary>
        public static int RemoveAttachmentsByAttachmentsIds(DBLib aDb, List<long> aIdAttachments, string aUser)
        {
            ParameterCollection pc;
            string sql;
            int counter = 0;
            List<long> filesToDelete = new List<long>();

            bool localTransaction = aDb.BeginTransaction();
            try
            {
                // The loop goes through the ids in the order given. Duplicate ids are harmless,
                // because the second lookup finds the attachment already retired and skips it.
                foreach (long idAttachment in aIdAttachments)
                {
                    pc = new ParameterCollection(aDb);
                    sql = @"SELECT A.IDATTACHMENT, A.IDFILESTORE 
								FROM RM_ATTACHMENT A 
								LEFT OUTER JOIN RM_LIST L ON (L.IDLIST = A.IDLIST) 
								WHERE A.IDATTACHMENT = @IDATT AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO  ";
                    pc = new ParameterCollection(aDb);
                    pc.AddLong("IDATT", idAttachment);
                    pc.AddDateTime("NOW", DateTime.Now);
                    DataTable dt = new DataTable();
                    aDb.FillDataTable(dt, sql, pc);

                    // An id that is unknown or already retired is skipped, and its file is not
                    // checked either.
                    if (dt.Rows.Count == 0)
                    {
                        continue;
                    }

                    // The UPDATE that follows needs exactly one row and a positive IDATTACHMENT.
                    long attachId = long.MinValue;

                    //pokud existuje odstranim idAttachment vazbu = VALIDTO
                    if (dt.Rows.Count == 1 && Convert.ToInt64(dt.Rows[0]["IDATTACHMENT"]) > 0)
                    {
                        attachId = Convert.ToInt64(dt.Rows[0]["IDATTACHMENT"]);

                        sql = @"UPDATE RM_ATTACHMENT 
										SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @BEFORESEC 
										WHERE IDATTACHMENT = @ID";
                        pc = new ParameterCollection(aDb);
                        pc.AddLong("ID", attachId);
                        pc.AddString("U", aUser);
                        pc.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
                        aDb.ExecuteNonQuery(sql, pc);
                        counter++;
                    }

                    //Pokud u attachmentu není workitem odstran soubor
                    long idFilestore = Convert.ToInt64(dt.Rows[0]["IDFILESTORE"]);
                    // The file store id is read from the fetched row, so the usage count covers
                    // every current attachment of every document that shares that file.
                    sql = @"SELECT Count(1)
								FROM RM_ATTACHMENT A 
								LEFT OUTER JOIN RM_LIST L ON (L.IDLIST = A.IDLIST) 
								WHERE A.IDFILESTORE = @IDFST AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO ";
                    pc = new ParameterCollection(aDb);
                    pc.AddLong("IDFST", idFilestore);
                    pc.AddDateTime("NOW", DateTime.Now);
                    long attachCountTest = aDb.GetLongResult(sql, pc);

                    if (attachCountTest == 0 && idFilestore > 0)
                    {
                        filesToDelete.Add(idFilestore);
                    }

                }
                if (localTransaction)
                {
                    aDb.CommitTransaction();
                }
                // Stored files are deleted only after the database work has been committed or left
                // to the outer transaction. Each id is cast to int for FileStore.
                foreach (long idFile in filesToDelete)
                    FileStore.DeleteFile((int)idFile);
                return counter;
            }
            catch (Exception ex)
            {
                try
                {
                    if (localTransaction)
                    {
                        aDb.RollbackTransaction();
                    }
                }
                catch { }
                throw new Exception("isrEnvelope.RemoveAttachmentsByAttachmentsIds: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns every current attachment, in any document, that points at the file store entry.
        /// An empty table means nothing uses it now.
        /// </summary>
        public static DataTable GetAttachmentsForIdFilestore(DBLib aDb, long aIdFilestore)
        {
            ParameterCollection pc;
            string sql;
            DataTable dt = new DataTable();

            sql = @"SELECT A.IDATTACHMENT, A.IDDOCUMENT,  A.ORIGINALFILENAME,  A.CONTENTLENGTH, A.IDFILESTORE 
						FROM RM_ATTACHMENT A 
						LEFT OUTER JOIN RM_LIST L ON (L.IDLIST = A.IDLIST) 
						WHERE A.IDFILESTORE = @IDFST AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO ";
            pc = new ParameterCollection(aDb);
            pc.AddLong("IDFST", aIdFilestore);
            pc.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(dt, sql, pc);

            return dt;
        }

        /// <summary>
        /// Deletes each listed stored file that no current attachment uses, and returns how many
        /// were deleted. No database rows are changed, so the transaction covers only the count
        /// queries.
        /// </summary>
        public static long RemoveFilesByIdFilestores(DBLib aDb, List<long> aIdFilestores)
        {
            ParameterCollection pc;
            string sql;
            long attachCountTest = 0;
            int counter = 0;

            bool localTransaction = aDb.BeginTransaction();

            try
            {
                // Ids of zero or less are never deleted. Example: for [5, 0], the 0 is skipped and
                // file 5 is deleted if its count is 0.
                foreach (long idFilestore in aIdFilestores)
                {
                    //Pokud k IDFILESTORE neni zadny workitem
                    //Pokud u attachmentu není workitem odstran soubor
                    sql = @"SELECT Count(1)
								FROM RM_ATTACHMENT A 
								LEFT OUTER JOIN RM_LIST L ON (L.IDLIST = A.IDLIST) 
								WHERE A.IDFILESTORE = @IDFST AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO ";
                    pc = new ParameterCollection(aDb);
                    pc.AddLong("IDFST", idFilestore);
                    pc.AddDateTime("NOW", DateTime.Now);
                    attachCountTest = aDb.GetLongResult(sql, pc);

                    if (attachCountTest == 0 && idFilestore > 0)
                    {
                        // Here the file is deleted as soon as its count is zero, inside the loop
                        // and before the commit.
                        FileStore.DeleteFile((int)idFilestore);
                        counter++;
                    }
                }
                if (localTransaction)
                {
                    aDb.CommitTransaction();
                }
                return counter;
            }
            catch (Exception ex)
            {
                try
                {
                    if (localTransaction)
                    {
                        aDb.RollbackTransaction();
                    }
                }
                catch { }
                // Rollback errors are ignored, and the failure is rethrown with this message
                // prefix and the original exception inside.
                throw new Exception("RemoveUnstructuredDocument failed: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// For each current attachment of the document, checks whether any other document has a
        /// current attachment with the same file store entry. Each shared one is returned as (file
        /// store id, attachment id, document id), the shape DuplicateFile expects.
        /// </summary>
        public static List<Triple<long, long, long>> GetCommonAttachmentsForIdDocument(DBLib aDb, long aIdDocumentNew)
        {
            DataTable dtNewAttach = new DataTable();
            DataTable dtAtt = new DataTable();
            var resultAtachTriplet = new List<Triple<long, long, long>>();
            try
            {
                string sql = @"SELECT A.IDATTACHMENT, A.IDDOCUMENT, A.IDFILESTORE 
							   FROM RM_ATTACHMENT A 
							   LEFT OUTER JOIN RM_LIST LA ON (LA.IDLIST = A.IDLIST) 
							   WHERE A.IDDOCUMENT = @IDDOC AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO";
                ParameterCollection pc = new ParameterCollection(aDb);
                pc.AddLong("IDDOC", aIdDocumentNew);
                pc.AddDateTime("NOW", DateTime.Now);
                aDb.FillDataTable(dtNewAttach, sql, pc);

                // Makes one query per attachment of the document, so the cost grows with the
                // number of attachments.
                foreach (DataRow dr in dtNewAttach.Rows)
                {
                    sql = @"SELECT A.IDATTACHMENT, A.IDDOCUMENT, A.IDFILESTORE 
							   FROM RM_ATTACHMENT A 
							   LEFT OUTER JOIN RM_LIST LA ON (LA.IDLIST = A.IDLIST) 
							   WHERE A.IDFILESTORE = @IDFS AND A.IDDOCUMENT <> @IDDOC AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO";
                    pc = new ParameterCollection(aDb);
                    pc.AddLong("IDFS", Convert.ToInt64(dr["IDFILESTORE"].ToString()));
                    pc.AddLong("IDDOC", aIdDocumentNew);
                    pc.AddDateTime("NOW", DateTime.Now);
                    // The reused table is cleared before each fill, so the row count reflects only
                    // the current file store id.
                    dtAtt.Clear();
                    aDb.FillDataTable(dtAtt, sql, pc);
                    // Any other current user of the file, even one, marks this attachment as
                    // shared. Attachments used only by this document are left out.
                    if (dtAtt.Rows.Count > 0)
                    {
                        resultAtachTriplet.Add(new Triple<long, long, long>(
                            Convert.ToInt64(dr["IDFILESTORE"].ToString()),
                             Convert.ToInt64(dr["IDATTACHMENT"]),
                             aIdDocumentNew));
                    }
                }


                return resultAtachTriplet;
            }
            catch (Exception ex)
            {
                throw new Exception("isrUSDoc.Duplicate: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Gives one attachment its own copy of a shared stored file. It reads the bytes, saves
        /// them as a new file store entry, and repoints the attachment. It returns true only when
        /// the copy was made, and false for a null triple, a missing attachment, or a file store id
        /// that no longer matches.
        /// </summary>
        public static bool DuplicateFile(DBLib aDb, Triple<long, long, long> aAtr, string aUser)
        {
            bool retBool = false;
            long idFilestore = 0;
            byte[] myFile = new byte[0];
            DataTable dtAtt = new DataTable();

            bool localTransaction = aDb.BeginTransaction();
            try
            {
                #region 4) test duplikovafne casti
                // aAtr.First is the file store id and aAtr.Second is the attachment id, as built
                // by GetCommonAttachmentsForIdDocument.
                if (aAtr != null)
                {
                    // The attachment is read by id alone, with no validity filter, so a retired
                    // attachment can still be processed.
                    string sql = @"SELECT * 
							   FROM RM_ATTACHMENT A 
							   WHERE A.IDATTACHMENT = @IDATD";
                    ParameterCollection pc = new ParameterCollection(aDb);
                    pc.AddLong("IDATD", aAtr.Second);
                    aDb.FillDataTable(dtAtt, sql, pc);
                    if (dtAtt.Rows.Count > 0)
                    {
                        // The stored IDFILESTORE must still equal the one in the triple. This
                        // guards against the attachment having been repointed after the triple was
                        // built.
                        if (Convert.ToInt64(dtAtt.Rows[0]["IDFILESTORE"]) > 0
                            && Convert.ToInt64(dtAtt.Rows[0]["IDFILESTORE"]) ==
                                aAtr.First)
                        {
                            myFile = FileStore.GetFileContent((int)Convert.ToInt64(dtAtt.Rows[0]["IDFILESTORE"])); //Integer
                            // The copy keeps the original file name and content type. The new file
                            // store id returned here is what the attachment is moved to.
                            idFilestore = FileStore.SaveFile(myFile,
                                    dtAtt.Rows[0]["ORIGINALFILENAME"].ToString(), //String
                                    dtAtt.Rows[0]["CONTENTTYPE"].ToString()); //String; 

                            // Only this attachment is repointed. Other documents keep using the
                            // original stored file, so nothing is deleted.
                            sql = @"UPDATE RM_ATTACHMENT 
									SET IDFILESTORE = @IDFIS, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
									WHERE IDATTACHMENT = @IDATD";
                            pc = new ParameterCollection(aDb);
                            pc.AddLong("IDATD", aAtr.Second);
                            pc.AddLong("IDFIS", idFilestore);
                            pc.AddString("U", aUser);
                            pc.AddDateTime("NOW", DateTime.Now);
                            aDb.ExecuteNonQuery(sql, pc);

                            retBool = true;
                        }
                    }
                }
                #endregion

                if (localTransaction)
                {
                    aDb.CommitTransaction();
                }

                return retBool;
            }
            catch (Exception ex)
            {
                try
                {
                    if (localTransaction)
                    {
                        aDb.RollbackTransaction();
                    }
                }
                catch { }
                throw new Exception("isrUSDoc.Duplicate: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the current analyses linked to folders in the envelope that belong to the given
        /// approval procedure, ordered by ORDERNUM. Each row carries display texts for the closing
        /// user and the partner.
        /// </summary>
        public static DataTable GetEnvelopeAnalyses(DBLib aDb, long aIdEnvelope, object aIdApprovalProcedure)
        {
            // CLOSEDAT is shown only for state type 3. Type 2 and any other value give NULL, the
            // DECODE default. Partner types 1 and 3, and type 4 whose IDPARTNERTYPE2 is 1 or 3,
            // show NAME(IDENTNUMBER). Every other case shows SURNAME
            // FIRSTNAME1(IDENTIFICATIONNUMBER). The joins are inner joins, so an analysis with no
            // partner, closing user or current state row is left out.
            string sql = @"SELECT A.IDCORPANALYSISREL, A.IDANALYSIS, A.ANALYSISCODE, FS.IDFOLDERSTATETYPE STATETYPE,
						DECODE(FS.IDFOLDERSTATETYPE, 2, NULL, 3, A.CLOSEDAT) CLOSEDAT, 
						A.IDUSERCLOSEDBY IDUSERCLOSEDBY, 
						A.IDPARTNER, A.ORDERNUM, 
						U.SURNAME || ' ' || U.FIRSTNAME CLOSEDBY, 
						DECODE(P.IDPARTNERTYPE, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')'), P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')') PARTNER 
				FROM RM_FOLDERINENVELOPE FIE
				JOIN ID_CORPANALYSISREL A ON (A.IDFOLDER = FIE.IDFOLDER AND sysdate BETWEEN A.VALIDFROM AND A.VALIDTO)
				JOIN RM_PARTNER P ON (A.IDPARTNER = P.IDPARTNER) 
				JOIN RM_USER U ON (U.IDUSER = A.IDUSERCLOSEDBY) 
				JOIN RM_FOLDERSTATE FS ON (FS.IDFOLDER = A.IDANALYSIS AND @NOW BETWEEN FS.VALIDFROM AND FS.VALIDTO)
				WHERE FIE.IDENVELOPE = @IDENV 
					AND A.IDAPPROVALPROCEDURE = @IDAP 
					AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO 
				ORDER BY A.ORDERNUM";
            ParameterCollection pc = new ParameterCollection(aDb);
            pc.AddLong("IDENV", aIdEnvelope);
            pc.AddLong("IDAP", aIdApprovalProcedure);
            pc.AddDateTime("NOW", DateTime.Now);
            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sql, pc);

            return dt;
        }

        #region Base Methods ---------------------------------------------------------------
        /// <summary>
        /// Draws the next attachment id from RM_ATTACHMENT_SEQ. DuplicateAttachment calls it once
        /// per inserted row.
        /// </summary>
        protected static long setNewAttachmentId(DBLib aDb)
        {
            string sql = @"SELECT RM_ATTACHMENT_SEQ.NEXTVAL FROM DUAL";
            return aDb.GetLongResult(sql);
        }

        /// <summary>
        /// Builds a document code from the literal "C_US/", the year, the month and a zero-padded
        /// sequence number. The month is not padded. Example: month 3 with sequence value 42 ends
        /// in "/3/000042".
        /// </summary>
        private static string GenNewDocCode(DBLib aDb)
        {
            // Kód = C_US/rok/mesic/xxxxxx
            string sRetCode = "C_US/" + DateTime.Now.Year + "/" + DateTime.Now.Month + "/";
            // The prefix string itself is passed to Lib.GetSequenceNextVal as the sequence key.
            // Values above 999999 simply print with more digits.
            sRetCode += string.Format("{0:000000}", Lib.GetSequenceNextVal(aDb, sRetCode));
            return sRetCode;
        }
        /// <summary>
        /// Builds an envelope code the same way, but with the EnvelopeTypeCodePrefix and no slash
        /// after it. Example: month 11 with sequence value 7 gives "EN", then the year, then
        /// "/11/000007".
        /// </summary>
        private static string GenNewEnvelopeCode(DBLib aDb)
        {
            string sRetCode = EnvelopeTypeCodePrefix + DateTime.Now.Year + "/" + DateTime.Now.Month + "/";
            sRetCode += string.Format("{0:000000}", Lib.GetSequenceNextVal(aDb, sRetCode));
            return sRetCode;
        }
        #endregion
    }
}
