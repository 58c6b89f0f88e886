/*
 * Loads, saves and soft-deletes rules that send a mail a set number of days from a task term. Each
 * rule is tied to a task type, optionally to a step template, and carries a list of recipients.
 * GetList and GetDetail read rule rows and pass each built object to FillSendTo, which attaches
 * its recipients and builds the display texts. SaveDetail runs in one transaction: it either
 * updates a rule and reconciles its stored recipients against SendToList, or inserts a rule and
 * all its recipients. No DELETE is issued here; removal moves VALIDTO to just before now, and
 * reads keep rows whose validity range contains the current time.
 */
using cz.belletix.db;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace cz.belletix.ISRCorporateBase
{
    /// <summary>
    /// One rule with its recipients; the private-set text properties (TaskType, StepTemplate,
    /// CreatedBy, SendTo, SendToDetail) are filled only by the loading methods, so an object built
    /// by a caller has them null.
    /// </summary>
    public class TaskTypeTermMailNotify
    {
        public Int64? Id { get; set; }
        public Int64 IdTaskType { get; set; }
        public string TaskType { get; private set; }
        public int DaysFromTerm { get; set; }
        /// <summary>
        /// Null means the rule has no step template; SaveDetail then writes SQL NULL into
        /// IDTTSTEPTEMPLATE.
        /// </summary>
        public Int64? IdStepTemplate { get; set; }
        public string StepTemplate { get; private set; }
        public string MailSubject { get; set; }
        public string MailText { get; set; }
        /// <summary>
        /// ValidFrom and ValidTo are read from the row but SaveDetail never writes them; an insert
        /// always starts at now and ends at a fixed far-future date.
        /// </summary>
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public string CreatedBy { get; private set; }

        /// <summary>
        /// SaveDetail treats this list as the wanted set of recipients and reads it in both paths,
        /// so it must not be null when saving; loaded objects get it from FillSendTo.
        /// </summary>
        public List<TaskTypeTermMailNotifySendTo> SendToList { get; set; }
        /// <summary>
        /// Equals SendToDetail when there is at most one recipient, otherwise a fixed
        /// multi-recipient label.
        /// </summary>
        public string SendTo { get; private set; }
        public string SendToDetail { get; private set; }
        /// <summary>
        /// These three filters build a new list on each call, so adding to the result does not
        /// change SendToList; they throw if SendToList is null.
        /// </summary>
        public List<TaskTypeTermMailNotifySendTo> SendToList_TaskUserType { get { return SendToList.Where(s => s.SendToType == TaskTypeTermMailNotifySendTo.Type.TaskUserType).ToList(); } }
        public List<TaskTypeTermMailNotifySendTo> SendToList_UserGroup { get { return SendToList.Where(s => s.SendToType == TaskTypeTermMailNotifySendTo.Type.UserGroup).ToList(); } }
        public List<TaskTypeTermMailNotifySendTo> SendToList_User { get { return SendToList.Where(s => s.SendToType == TaskTypeTermMailNotifySendTo.Type.User).ToList(); } }

        /// <summary>
        /// Returns the rules valid at the application clock, ordered by id, each with its
        /// recipients loaded by a separate query. The inner join drops rules whose task type row is
        /// missing; the left join keeps rules without a step template.
        /// </summary>
        public static List<TaskTypeTermMailNotify> GetList(DBLib aDb)
        {
            string query = @"SELECT TTN.IDTTTERMMAILNOTIFY, TTN.IDTASKTYPE, TT.NAME TASKTYPE, TTN.DAYSFROMTERM, TTN.IDTTSTEPTEMPLATE, ST.NAME STEPTEMPLATE,
									TTN.MAILSUBJECT, TTN.MAILTEXT, TTN.VALIDFROM, TTN.VALIDTO, TTN.CREATEDBY
									FROM RM_TTTERMMAILNOTIFY TTN 
									JOIN RM_TASKTYPE TT ON TT.IDTASKTYPE = TTN.IDTASKTYPE
									LEFT JOIN RM_TTSTEPTEMPLATE ST ON ST.IDTTSTEPTEMPLATE = TTN.IDTTSTEPTEMPLATE
									WHERE @NOW BETWEEN TTN.VALIDFROM AND TTN.VALIDTO 
									ORDER BY TTN.IDTTTERMMAILNOTIFY";

            DataTable table = new DataTable();

            ParameterCollection pars = new ParameterCollection(aDb);
            // NOW is the application clock, while FillSendTo filters recipients by the database
            // SYSDATE, so the two checks use different clocks.
            pars.AddDateTime("NOW", DateTime.Now);

            aDb.FillDataTable(table, query, pars);

            List<TaskTypeTermMailNotify> result = new List<TaskTypeTermMailNotify>();

            TaskTypeTermMailNotify newItem;

            foreach (DataRow row in table.Rows)
            {
                newItem = new TaskTypeTermMailNotify();
                newItem.Id = Convert.ToInt64(row["IDTTTERMMAILNOTIFY"]);
                newItem.IdTaskType = Convert.ToInt64(row["IDTASKTYPE"]);
                newItem.TaskType = row["TASKTYPE"].ToString();
                newItem.DaysFromTerm = Convert.ToInt32(row["DAYSFROMTERM"]);
                // The left join yields DBNull here for rules without a step template; both
                // step-template properties then stay null.
                if (row["IDTTSTEPTEMPLATE"] != DBNull.Value)
                {
                    newItem.IdStepTemplate = Convert.ToInt64(row["IDTTSTEPTEMPLATE"]);
                    newItem.StepTemplate = row["STEPTEMPLATE"].ToString();
                }
                newItem.MailSubject = row["MAILSUBJECT"].ToString();
                newItem.MailText = row["MAILTEXT"].ToString();
                newItem.ValidFrom = Convert.ToDateTime(row["VALIDFROM"]);
                newItem.ValidTo = Convert.ToDateTime(row["VALIDTO"]);
                newItem.CreatedBy = row["CREATEDBY"].ToString();

                // FillSendTo only sets properties on the object it is given, so newItem is
                // complete before it is added.
                FillSendTo(aDb, ref newItem);

                result.Add(newItem);
            }

            return result;
        }

        /// <summary>
        /// Loads the recipient rows of pravidlo.Id that are valid at the database SYSDATE, replaces
        /// SendToList with a new list, and builds the recipient texts. Each row is classified by
        /// the first non-null of IDUSER, IDUSERGROUP, else the task user type column; SaveDetail
        /// relies on this to read the stored set before reconciling.
        /// </summary>
        private static void FillSendTo(DBLib aDb, ref TaskTypeTermMailNotify pravidlo)
        {
            string query = @"SELECT S.IDTTTERMMAILNOTIFYSENDTO, S.IDUSER, U.FIRSTNAME || ' ' || U.SURNAME USERNAME, S.IDUSERGROUP, UG.NAME USERGROUP, S.IDTTSTEPMAILNOTIFYUT, UT.NAME UTNAME
					FROM RM_TTTERMMAILNOTIFYSENDTO S
					LEFT JOIN RM_USER U ON U.IDUSER = S.IDUSER
					LEFT JOIN RM_USERGROUP UG ON UG.IDUSERGROUP = S.IDUSERGROUP
					LEFT JOIN RM_TASKUSERTYPE UT ON UT.IDTASKUSERTYPE = S.IDTTSTEPMAILNOTIFYUT
					WHERE S.IDTTTERMMAILNOTIFY = @ID AND SYSDATE BETWEEN S.VALIDFROM AND S.VALIDTO";

            DataTable table = new DataTable();

            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("ID", pravidlo.Id);

            aDb.FillDataTable(table, query, pars);

            pravidlo.SendToList = new List<TaskTypeTermMailNotifySendTo>();

            TaskTypeTermMailNotifySendTo newItem;

            // Accumulates one text line per recipient, in query order.
            string sendToDetail = "";

            foreach (DataRow row in table.Rows)
            {
                newItem = new TaskTypeTermMailNotifySendTo();
                newItem.Id = Convert.ToInt64(row["IDTTTERMMAILNOTIFYSENDTO"]);

                // A newline goes before every entry except the first, so three recipients give two
                // newlines and no trailing one.
                if (sendToDetail.Length > 0)
                {
                    sendToDetail += "\n";
                }

                // User takes precedence over group, and group over task user type, if a row
                // somehow carries more than one id.
                if (row["IDUSER"] != DBNull.Value)
                {
                    newItem.SendToType = TaskTypeTermMailNotifySendTo.Type.User;
                    newItem.IdObject = Convert.ToInt64(row["IDUSER"]);
                    newItem.Name = row["USERNAME"].ToString();
                    sendToDetail += "uživatel " + newItem.Name;
                }
                else if (row["IDUSERGROUP"] != DBNull.Value)
                {
                    newItem.SendToType = TaskTypeTermMailNotifySendTo.Type.UserGroup;
                    newItem.IdObject = Convert.ToInt64(row["IDUSERGROUP"]);
                    newItem.Name = row["USERGROUP"].ToString();
                    sendToDetail += "skupina " + newItem.Name;
                }
                else
                {
                    // Reached when both user and group ids are null; if the task user type id is
                    // also DBNull, the conversion throws.
                    newItem.SendToType = TaskTypeTermMailNotifySendTo.Type.TaskUserType;
                    newItem.IdObject = Convert.ToInt64(row["IDTTSTEPMAILNOTIFYUT"]);
                    newItem.Name = row["UTNAME"].ToString();
                    sendToDetail += newItem.Name + " úkolu";
                }

                pravidlo.SendToList.Add(newItem);
            }

            pravidlo.SendToDetail = sendToDetail;
            // Worked cases: no rows gives an empty string, one row gives that recipient's line,
            // two or more give the fixed label while SendToDetail still lists all of them.
            pravidlo.SendTo = table.Rows.Count <= 1 ? sendToDetail : "Více příjemců";
        }

        /// <summary>
        /// Loads one rule by id with no validity filter, so an end-dated rule can still be opened.
        /// An unknown id leaves the table empty and indexing row 0 throws. Recipients are still
        /// filtered by SYSDATE in FillSendTo.
        /// </summary>
        public static TaskTypeTermMailNotify GetDetail(DBLib aDb, long aId)
        {
            string query = @"SELECT TTN.IDTTTERMMAILNOTIFY, TTN.IDTASKTYPE, TT.NAME TASKTYPE, TTN.DAYSFROMTERM, TTN.IDTTSTEPTEMPLATE, ST.NAME STEPTEMPLATE,
									TTN.MAILSUBJECT, TTN.MAILTEXT, TTN.VALIDFROM, TTN.VALIDTO, TTN.CREATEDBY
									FROM RM_TTTERMMAILNOTIFY TTN 
									JOIN RM_TASKTYPE TT ON TT.IDTASKTYPE = TTN.IDTASKTYPE
									LEFT JOIN RM_TTSTEPTEMPLATE ST ON ST.IDTTSTEPTEMPLATE = TTN.IDTTSTEPTEMPLATE
									WHERE TTN.IDTTTERMMAILNOTIFY = @ID";

            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("ID", aId);

            DataTable table = new DataTable();

            aDb.FillDataTable(table, query, pars);

            DataRow row = table.Rows[0];
            TaskTypeTermMailNotify newItem = new TaskTypeTermMailNotify();
            newItem.Id = aId;
            newItem.IdTaskType = Convert.ToInt64(row["IDTASKTYPE"]);
            newItem.TaskType = row["TASKTYPE"].ToString();
            newItem.DaysFromTerm = Convert.ToInt32(row["DAYSFROMTERM"]);
            if (row["IDTTSTEPTEMPLATE"] != DBNull.Value)
            {
                newItem.IdStepTemplate = Convert.ToInt64(row["IDTTSTEPTEMPLATE"]);
                newItem.StepTemplate = row["STEPTEMPLATE"].ToString();
            }
            newItem.MailSubject = row["MAILSUBJECT"].ToString();
            newItem.MailText = row["MAILTEXT"].ToString();
            newItem.ValidFrom = Convert.ToDateTime(row["VALIDFROM"]);
            newItem.ValidTo = Convert.ToDateTime(row["VALIDTO"]);
            newItem.CreatedBy = row["CREATEDBY"].ToString();

            FillSendTo(aDb, ref newItem);

            return newItem;
        }

        /// <summary>
        /// Writes this object inside one transaction and returns its id, new or existing. Id
        /// non-null means update, null means insert. On any exception the transaction is rolled
        /// back and the exception rethrown.
        /// </summary>
        public long SaveDetail(DBLib aDb, string aUser)
        {
            aDb.BeginTransaction();
            try
            {
                string query;
                ParameterCollection pars;

                if (Id != null)
                {
                    // A fresh object receives the recipients currently stored for this id before
                    // anything is written, giving the old set to compare SendToList against.
                    TaskTypeTermMailNotify zaznam = new TaskTypeTermMailNotify();
                    zaznam.Id = (long)Id;
                    FillSendTo(aDb, ref zaznam);

                    // The update leaves VALIDFROM, VALIDTO and CREATEDBY untouched.
                    query = @"UPDATE RM_TTTERMMAILNOTIFY SET IDTASKTYPE = @IDTT, DAYSFROMTERM = @DAYS, IDTTSTEPTEMPLATE = @IDST, MAILSUBJECT = @MS, MAILTEXT = @MT, 
									LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
									WHERE IDTTTERMMAILNOTIFY = @ID";

                    pars = new ParameterCollection(aDb);
                    pars.AddLong("ID", (long)Id);
                    pars.AddLong("IDTT", IdTaskType);
                    pars.AddInt("DAYS", DaysFromTerm);

                    if (IdStepTemplate != null)
                    {
                        pars.AddLong("IDST", (long)IdStepTemplate);
                    }
                    else
                    {
                        // For a null step template the placeholder is replaced by a literal NULL
                        // in the SQL text and no parameter is bound, so the text and the parameter
                        // set stay consistent.
                        query = query.Replace("@IDST", "NULL");
                    }

                    pars.AddString("MS", MailSubject);
                    pars.AddString("MT", MailText);
                    pars.AddDateTime("NOW", DateTime.Now);
                    pars.AddString("U", aUser);

                    aDb.ExecuteNonQuery(query, pars);

                    // smazani zrusenych
                    query = @"UPDATE RM_TTTERMMAILNOTIFYSENDTO  SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
									WHERE IDTTTERMMAILNOTIFYSENDTO = @ID";

                    // Stored recipients whose Id no longer appears in SendToList are end-dated;
                    // entries present in both lists are left as stored, even if their type or
                    // object was changed in memory.
                    foreach (TaskTypeTermMailNotifySendTo sendTo in zaznam.SendToList)
                    {
                        if (SendToList.Where(s => s.Id == sendTo.Id).Count() == 0)
                        {
                            pars = new ParameterCollection(aDb);
                            pars.AddLong("ID", sendTo.Id);
                            pars.AddDateTime("NOW", DateTime.Now);
                            // VALIDTO one second before now makes the row fail every later "now
                            // BETWEEN VALIDFROM AND VALIDTO" check immediately.
                            pars.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
                            pars.AddString("U", aUser);

                            aDb.ExecuteNonQuery(query, pars);
                        }
                    }

                    // pridani novych
                    foreach (TaskTypeTermMailNotifySendTo sendTo in SendToList)
                    {
                        // New entries carry a null Id, which never equals a stored non-null Id, so
                        // they always reach the insert.
                        if (zaznam.SendToList.Where(s => s.Id == sendTo.Id).Count() == 0)
                        {
                            // The query text is rebuilt on each pass because the Replace calls
                            // below alter it; reusing it would keep the previous recipient's NULL
                            // substitutions.
                            query = @"INSERT INTO RM_TTTERMMAILNOTIFYSENDTO (IDTTTERMMAILNOTIFYSENDTO, IDTTTERMMAILNOTIFY, IDTTSTEPMAILNOTIFYUT, IDUSERGROUP, IDUSER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
										VALUES (RM_TTTERMMAILNOTIFYSENDTO_SEQ.NEXTVAL, @ID, @IDUT, @IDUG, @IDUS, @NOW, TO_DATE('1.1.2999', 'DD.MM.YYYY'),@U, @NOW)";

                            pars = new ParameterCollection(aDb);
                            pars.AddLong("ID", Id);

                            // Exactly one of the three foreign-key columns receives IdObject and
                            // the other two become NULL, matching how FillSendTo classifies rows
                            // on reading.
                            if (sendTo.SendToType == TaskTypeTermMailNotifySendTo.Type.TaskUserType)
                            {
                                // The cast throws if IdObject is null, which aborts and rolls back
                                // the whole save.
                                pars.AddLong("IDUT", (long)sendTo.IdObject);
                            }
                            else
                            {
                                query = query.Replace("@IDUT", "NULL");
                            }

                            if (sendTo.SendToType == TaskTypeTermMailNotifySendTo.Type.UserGroup)
                            {
                                pars.AddLong("IDUG", (long)sendTo.IdObject);
                            }
                            else
                            {
                                query = query.Replace("@IDUG", "NULL");
                            }

                            if (sendTo.SendToType == TaskTypeTermMailNotifySendTo.Type.User)
                            {
                                pars.AddLong("IDUS", (long)sendTo.IdObject);
                            }
                            else
                            {
                                query = query.Replace("@IDUS", "NULL");
                            }

                            pars.AddDateTime("NOW", DateTime.Now);
                            pars.AddString("U", aUser);

                            aDb.ExecuteNonQuery(query, pars);
                        }
                    }
                }
                else
                {
                    // The insert takes its key from the sequence and hands it back through
                    // RETURNING into the output parameter bound below.
                    query = @"INSERT INTO RM_TTTERMMAILNOTIFY (IDTTTERMMAILNOTIFY, IDTASKTYPE, DAYSFROMTERM, IDTTSTEPTEMPLATE, MAILSUBJECT, MAILTEXT, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
									VALUES (RM_TTTERMMAILNOTIFY_SEQ.NEXTVAL, @IDTT, @DAYS, @IDST, @MS, @MT, @NOW, TO_DATE('1.1.2999', 'DD.MM.YYYY'),@U, @NOW)
									RETURNING IDTTTERMMAILNOTIFY INTO @ID";
                    pars = new ParameterCollection(aDb);
                    pars.AddLong("IDTT", IdTaskType);
                    pars.AddInt("DAYS", DaysFromTerm);

                    if (IdStepTemplate != null)
                    {
                        pars.AddLong("IDST", (long)IdStepTemplate);
                    }
                    else
                    {
                        query = query.Replace("@IDST", "NULL");
                    }

                    pars.AddString("MS", MailSubject);
                    pars.AddString("MT", MailText);
                    pars.AddDateTime("NOW", DateTime.Now);
                    pars.AddString("U", aUser);
                    IDbDataParameter parId = pars.AddLong("ID", null);
                    // The ID parameter must be marked as output before execution, or its value
                    // cannot be read afterwards.
                    parId.Direction = ParameterDirection.Output;

                    aDb.ExecuteNonQuery(query, pars);

                    // Id is set here so that the recipient inserts below and the return value use
                    // the new key.
                    Id = Convert.ToInt64(parId.Value);

                    foreach (TaskTypeTermMailNotifySendTo sendTo in SendToList)
                    {
                        // Every entry in SendToList is inserted, whatever its Id, since a new rule
                        // has no stored recipients to compare against.
                        query = @"INSERT INTO RM_TTTERMMAILNOTIFYSENDTO (IDTTTERMMAILNOTIFYSENDTO, IDTTTERMMAILNOTIFY, IDTTSTEPMAILNOTIFYUT, IDUSERGROUP, IDUSER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
										VALUES (RM_TTTERMMAILNOTIFYSENDTO_SEQ.NEXTVAL, @ID, @IDUT, @IDUG, @IDUS, @NOW, TO_DATE('1.1.2999', 'DD.MM.YYYY'),@U, @NOW)";

                        pars = new ParameterCollection(aDb);
                        pars.AddLong("ID", Id);

                        if (sendTo.SendToType == TaskTypeTermMailNotifySendTo.Type.TaskUserType)
                        {
                            pars.AddLong("IDUT", (long)sendTo.IdObject);
                        }
                        else
                        {
                            query = query.Replace("@IDUT", "NULL");
                        }

                        if (sendTo.SendToType == TaskTypeTermMailNotifySendTo.Type.UserGroup)
                        {
                            pars.AddLong("IDUG", (long)sendTo.IdObject);
                        }
                        else
                        {
                            query = query.Replace("@IDUG", "NULL");
                        }

                        if (sendTo.SendToType == TaskTypeTermMailNotifySendTo.Type.User)
                        {
                            pars.AddLong("IDUS", (long)sendTo.IdObject);
                        }
                        else
                        {
                            query = query.Replace("@IDUS", "NULL");
                        }

                        pars.AddDateTime("NOW", DateTime.Now);
                        pars.AddString("U", aUser);

                        aDb.ExecuteNonQuery(query, pars);
                    }
                }

                // Commit happens only after the rule and all recipient statements succeed, so a
                // failure partway leaves no partial save.
                aDb.CommitTransaction();
            }
            catch (Exception ex)
            {
                aDb.RollbackTransaction();
                throw ex;
            }

            return (long)Id;
        }

        /// <summary>
        /// Soft-deletes a rule by moving its VALIDTO one second before now, outside any
        /// transaction. Its recipient rows keep their validity. GetList stops returning it, but
        /// GetDetail can still load it.
        /// </summary>
        public static void Delete(DBLib aDb, long aId, string aUser)
        {
            string query = @"UPDATE RM_TTTERMMAILNOTIFY SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
									WHERE IDTTTERMMAILNOTIFY = @ID";

            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddLong("ID", aId);
            pars.AddDateTime("NOW", DateTime.Now);
            pars.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
            pars.AddString("U", aUser);

            aDb.ExecuteNonQuery(query, pars);
        }

        /// <summary>
        /// Returns ID and NAME of the task user types whose CODE is one of the three listed, for
        /// picking task-user-type recipients.
        /// </summary>
        public static DataTable GetListUT(DBLib aDb)
        {
            string query = @"SELECT IDTASKUSERTYPE ID, NAME FROM RM_TASKUSERTYPE WHERE CODE IN ('AUTHOR','OWNER','NOTOWNER') ORDER BY IDTASKUSERTYPE";
            DataTable table = new DataTable();
            aDb.FillDataTable(table, query, null);
            return table;
        }

        /// <summary>
        /// Returns task types valid at the application clock, sorted by name, for the task type
        /// picker.
        /// </summary>
        public static DataTable GetTaskTypes(DBLib aDb)
        {
            string query = @"SELECT IDTASKTYPE, NAME FROM RM_TASKTYPE WHERE @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY NAME";
            DataTable table = new DataTable();
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(table, query, pars);
            return table;
        }

        /// <summary>
        /// Returns the step templates of lifecycle templates currently linked to the given task
        /// type, limited to lifecycles with a state of type APPROVED. DISTINCT removes duplicates
        /// that the join to several state rows would produce. CNT counts the currently valid rows
        /// in RM_TTLCTEMPLAPLT for each task-type lifecycle link, and results are sorted by it
        /// first.
        /// </summary>
        public static DataTable GetStepsForTaskType(DBLib aDb, object idTaskType)
        {
            string query = @"SELECT DISTINCT T.IDTTSTEPTEMPLATE, LC.IDLIFECYCLETEMPLATE, LC.NAME || ' / ' || T.NAME NAME,
						(SELECT COUNT(1) FROM RM_TTLCTEMPLAPLT TTLCA WHERE TTLCA.IDTASKTYPELCTEMPLATE = TTLC.IDTASKTYPLCTEMPLATE AND sysdate BETWEEN TTLCA.VALIDFROM AND TTLCA.VALIDTO) CNT
								FROM RM_TTSTEPTEMPLATE T
								JOIN RM_LCTEMPLSTEPTEMPL LT ON LT.IDTTSTEPTEMPLATE = T.IDTTSTEPTEMPLATE
								JOIN RM_LIFECYCLETEMPLATE LC ON LC.IDLIFECYCLETEMPLATE = LT.IDLIFECYCLETEMPLATE
								JOIN RM_TASKTYPELCTEMPLATE TTLC ON TTLC.IDLIFECYCLETEMPLATE = LC.IDLIFECYCLETEMPLATE
								JOIN RM_LCTEMPLSTATE LCTS ON LC.IDLIFECYCLETEMPLATE = LCTS.IDLIFECYCLETEMPLATE
								JOIN RM_LCTEMPLSTATETYPE LCTST ON LCTS.IDLCTEMPLSTATETYPE = LCTST.IDLCTEMPLSTATETYPE
								WHERE @NOW BETWEEN T.VALIDFROM AND T.VALIDTO
								AND @NOW BETWEEN LT.VALIDFROM AND LT.VALIDTO
								AND @NOW BETWEEN LC.VALIDFROM AND LC.VALIDTO
								AND @NOW BETWEEN TTLC.VALIDFROM AND TTLC.VALIDTO
								AND TTLC.IDTASKTYPE = @ID AND LCTST.CODE = 'APPROVED'
								ORDER BY CNT, LC.IDLIFECYCLETEMPLATE, T.IDTTSTEPTEMPLATE";
            DataTable table = new DataTable();
            ParameterCollection pars = new ParameterCollection(aDb);
            pars.AddDateTime("NOW", DateTime.Now);
            pars.AddLong("ID", idTaskType);
            aDb.FillDataTable(table, query, pars);

            // A row with all columns DBNull is put first, giving a blank choice that matches a
            // rule with no step template.
            table.Rows.InsertAt(table.NewRow(), 0);

            return table;
        }
    }

    /// <summary>
    /// One recipient of a rule: a user, a user group or a task user type, told apart by SendToType.
    /// </summary>
    public class TaskTypeTermMailNotifySendTo
    {
        public enum Type { TaskUserType, UserGroup, User };

        /// <summary>
        /// Null for an entry not yet stored; SaveDetail matches entries by this value to decide
        /// which to end-date and which to insert.
        /// </summary>
        public Int64? Id { get; set; }
        public Type SendToType { get; set; }
        /// <summary>
        /// Holds a user, user group or task user type id depending on SendToType; SaveDetail casts
        /// it to long, so it must be set before saving.
        /// </summary>
        public Int64? IdObject { get; set; }
        public string Name { get; set; }
    }
}
