/*
 * Reads and writes approval checklists in Oracle SQL: question definitions grouped into sections,
 * one comment per checklist group filed under a folder and approval procedure, checklist rows with
 * notes per question, and answers per partner. Checklist and answer rows carry VALIDFROM/VALIDTO
 * windows, so reads pick rows whose window holds a given moment, and removals close a row one
 * second in the past. SaveChecklist loads the stored state through GetChecklistAnswers and then,
 * inside one transaction, writes only the differences from what the caller sent. Comment and note
 * edits also add rows to two history tables. The Clear methods flip those rows' ISVALID and
 * ISSTEPCLOSED flags, and the history queries read the flags. Rows turned into objects pass
 * through GetValueOrDefault.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using cz.belletix.db;

namespace cz.belletix.ISRCorporateBase
{
    /// <summary>
    /// Holds no instance state: each method works through the DBLib it is given, and the logger is
    /// the only static member.
    /// </summary>
    public class isrChecklist
    {
        /// <summary>
        /// One logger for the class, named after the declaring type found by reflection;
        /// SaveChecklist logs its decisions at debug level, and GetQuestionAutAnswer and
        /// SaveChecklist log errors.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Builds a flat list for display in which each section appears as a header item followed
        /// by its questions. Questions are those valid at dateApprovalProcedure rather than at the
        /// current time, so a procedure sees the question set of its own date. When isForView is
        /// false, the list is narrowed to groups whose code contains the given code, so code must
        /// then be non-null. When isSemm is true, questions answered from NOT_LC are left out.
        /// </summary>
        public static IEnumerable<ChecklistQuestion> GetChecklistQuestions(DBLib db, long idFolder, bool isForView, string code, DateTime dateApprovalProcedure, bool isSemm)
        {
            string dbWhere = string.Empty;
            List<ChecklistQuestion> questions = new List<ChecklistQuestion>();
            ParameterCollection parameter = new ParameterCollection(db);
            // Bound as NOW so the validity window of each question is checked against the
            // procedure's date.
            parameter.AddDateTime("NOW", dateApprovalProcedure);
            if (!isForView)
            {
                // A substring match: code "ab" becomes "%AB%" and matches any group code
                // containing AB. Only the parameter is upper-cased, and g.CODE is compared as
                // stored.
                dbWhere = " AND g.CODE Like :Code";
                parameter.AddString("Code", string.Format("%{0}%", code.ToUpper()));
            }
            DataTable dtQuestions = new DataTable();
            // Rows arrive in SEQNUMBER order. GROUPCODE is the section's own group and comes
            // through the left join, so it is null for a section without a group, while CODE is
            // the question's group.
            db.FillDataTable(dtQuestions, string.Format(@"SELECT q.IDCHECKLISTQUESTION, s.IDCHECKLISTSECTION, s.NAME, sg.CODE GROUPCODE, g.CODE, q.QUESTION,
																q.CORRECTANSWER, q.ISNUMBERINPUT, q.HELP, q.AutAnswerFrom, q.CODE QUESTIONCODE 
									  FROM ID_CHECKLISTQUESTION q 
									  INNER JOIN ID_CHECKLISTGROUP g ON q.IDCHECKLISTGROUP = g.IDCHECKLISTGROUP 
									  INNER JOIN ID_CHECKLISTSECTION s ON q.IDCHECKLISTSECTION = s.IDCHECKLISTSECTION 
									  LEFT JOIN ID_CHECKLISTGROUP sg ON s.IDCHECKLISTGROUP = sg.IDCHECKLISTGROUP 
                                      WHERE @NOW BETWEEN q.VALIDFROM AND q.VALIDTO{0}
									  ORDER BY q.SEQNUMBER", dbWhere), parameter);

            foreach (DataRow dr in dtQuestions.Rows)
            {
                var questionCode = GetValueOrDefault<string>(dr, "QUESTIONCODE");
                var autAnswerFrom = GetValueOrDefault<string>(dr, "AutAnswerFrom");
                // With isSemm false every row is kept. With isSemm true a row is kept unless its
                // AutAnswerFrom is exactly NOT_LC, so a null AutAnswerFrom is kept.
                if (!isSemm || (isSemm && autAnswerFrom != "NOT_LC"))
                {
                    questions.Add(new ChecklistQuestion
                    {
                        IdChecklistQuestion = GetValueOrDefault<long>(dr, "IDCHECKLISTQUESTION"),
                        IdChecklistSection = GetValueOrDefault<long>(dr, "IDCHECKLISTSECTION"),
                        Section = GetValueOrDefault<string>(dr, "NAME"),
                        SectionGroup = GetValueOrDefault<string>(dr, "GROUPCODE"),
                        Group = GetValueOrDefault<string>(dr, "CODE"),
                        QuestionCode = questionCode,
                        Question = GetValueOrDefault<string>(dr, "QUESTION"),
                        CorrectAnswer = GetValueOrDefault<bool?>(dr, "CORRECTANSWER"),
                        IsNumberInput = GetValueOrDefault<bool?>(dr, "ISNUMBERINPUT"),
                        Help = GetValueOrDefault<string>(dr, "HELP"),
                        AutAnswerFrom = autAnswerFrom
                    });
                }
            }

            List<ChecklistQuestion> result = new List<ChecklistQuestion>();
            // LINQ GroupBy yields groups in the order their first member appears, so sections keep
            // the SEQNUMBER order of their first question. Example: rows A (section 1), B (section
            // 2), C (section 1) produce header 1, A, C, header 2, B, so C moves ahead of B. The
            // header item carries only the section id, name and group code; its question fields
            // are left unset.
            questions.GroupBy(x => x.IdChecklistSection).Select(x => new ChecklistQuestion
                {
                    IdChecklistSection = x.First().IdChecklistSection,
                    Section = x.First().Section,
                    SectionGroup = x.First().SectionGroup
                }).ToList().ForEach(s =>
                {
                    result.Add(s);
                    // Questions are copied into new objects without Section and SectionGroup, so
                    // those values live on the header only, and the returned items are separate
                    // from the ones built in the loop.
                    result.AddRange(questions.Where(x => x.IdChecklistSection == s.IdChecklistSection).Select(x => new ChecklistQuestion
                        {
                            IdChecklistQuestion = x.IdChecklistQuestion,
                            IdChecklistSection = x.IdChecklistSection,
                            Group = x.Group,
                            QuestionCode = x.QuestionCode,
                            Question = x.Question,
                            CorrectAnswer = x.CorrectAnswer,
                            IsNumberInput = x.IsNumberInput,
                            Help = x.Help,
                            AutAnswerFrom = x.AutAnswerFrom
                        })
                    );
                });
            return result;
        }

        /// <summary>
        /// Returns a raw table of every question valid at the database's SYSDATE, unfiltered and in
        /// SEQNUMBER order. Through NVL, GCODE takes the section's group code when the section has
        /// one, and otherwise the question's own group.
        /// </summary>
        public static DataTable GetChecklistQuestions(DBLib aDb)
        {
            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, @"SELECT q.IDCHECKLISTQUESTION, s.IDCHECKLISTSECTION, s.NAME SECTION, NVL(sg.CODE, g.CODE) GCODE, q.QUESTION, q.CORRECTANSWER, q.ISNUMBERINPUT, q.HELP, q.AutAnswerFrom
									  FROM ID_CHECKLISTQUESTION q
									  INNER JOIN ID_CHECKLISTGROUP g ON q.IDCHECKLISTGROUP = g.IDCHECKLISTGROUP
									  INNER JOIN ID_CHECKLISTSECTION s ON q.IDCHECKLISTSECTION = s.IDCHECKLISTSECTION
									  LEFT JOIN ID_CHECKLISTGROUP sg ON s.IDCHECKLISTGROUP = sg.IDCHECKLISTGROUP 
                                      WHERE SYSDATE BETWEEN q.VALIDFROM AND q.VALIDTO 
									  ORDER BY q.SEQNUMBER");
            return dt;
        }

        /// <summary>
        /// Works out an automatic answer for one partner from AutAnswerFrom. NOT_LC yields an
        /// answer holding only the partner id, and does so only when isLC is false. Any other
        /// non-empty value names a table and column from which the partner's currently valid value
        /// is read. Returns null when there is nothing to answer from or when a yes/no lookup finds
        /// no value. Any exception is logged and also turned into null.
        /// </summary>
        public static ChecklistAnswer GetQuestionAutAnswer(DBLib db, bool isText, bool isNumberInput, string autFrom, long idPartner, bool isLC)
        {
            try
            {
                // For NOT_LC with isLC true, neither branch returns, so control reaches the final
                // return null.
                if (autFrom == "NOT_LC")
                {
                    if (!isLC)
                    {
                        return new ChecklistAnswer() { IdPartner = idPartner };
                    }
                }
                else
                {
                    // A null or empty autFrom also falls through to the final return null.
                    if(!string.IsNullOrEmpty(autFrom))
                    {
                        //format je TABULKA.ATRIBUT100
                        string[] a = autFrom.Split('.');

                        // a[0] is used as the table and a[1] as the column. A value without a dot
                        // throws IndexOutOfRangeException, which the catch turns into null, and
                        // anything after a second dot is ignored. The row read is the partner's
                        // row whose window holds SYSDATE.
                        string select = String.Concat("SELECT ",a[1]," FROM ",a[0]," WHERE SYSDATE BETWEEN VALIDFROM AND VALIDTO AND IDPARTNER = ", idPartner);

                        // A text question takes the value exactly as GetResult returns it, even
                        // when empty, so the caller gets an answer object without text rather than
                        // null.
                        if (isText)
                        {
                            return new ChecklistAnswer
                            {
                                IdPartner = idPartner,
                                AnswerText = db.GetResult(select)
                            };
                        }
                        else
                        {
                            string result = db.GetResult(select);
                            // A yes/no lookup with no value returns null instead of an answer, so
                            // that partner stays unanswered.
                            if (string.IsNullOrEmpty(result))
                            {
                                return null;
                            }

                            // Only the exact text 1 counts as yes; 0, 2 or Y all map to false.
                            return new ChecklistAnswer
                            {
                                IdPartner = idPartner,
                                Answer = result == "1"
                            };
                        }
                    }
                }
                return null;
            } catch (Exception ex)
            {
                // The error line records every input next to the full exception text, so a failing
                // table/column pair can be found in the log.
                log.ErrorFormat("GetQuestionAutAnswer ERROR isText:{0} autFrom:{1} idPartner:{2} isLC:{3} \n {4}", isText, autFrom, idPartner, isLC, ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Loads the stored checklist state of one folder and approval procedure as a tree: one
        /// comment per group, each holding its currently valid checklist rows, each of those
        /// holding its currently valid partner answers. Three queries run, and the rows are
        /// stitched together in memory by id. The tree is the baseline SaveChecklist compares
        /// against.
        /// </summary>
        public static IEnumerable<ChecklistComment> GetChecklistAnswers(DBLib db, long idFolder, long idApprovalProcedure, long idStep)
        {
            List<ChecklistComment> checklistCommentList = new List<ChecklistComment>();
            List<Checklist> checklistList = new List<Checklist>();
            List<ChecklistAnswer> checklistAnswerList = new List<ChecklistAnswer>();

            DataTable dtComment = new DataTable();
            DataTable dtChecklist = new DataTable();
            DataTable dtAnswer = new DataTable();
            ParameterCollection parameter = new ParameterCollection(db);
            parameter.AddLong("IdFolder", idFolder);
            parameter.AddLong("IdApprovalProcedure", idApprovalProcedure);
            // Comment rows are read without a validity filter. Through NVL, the editor and date
            // fall back to the creator and creation time. COMMENT is quoted because it is a
            // reserved word in Oracle.
            db.FillDataTable(dtComment, @"SELECT cc.IDCHECKLISTCOMMENT,cc.""COMMENT"",NVL(cc.LASTLYEDITEDBY,cc.CREATEDBY) updatedBy,NVL(cc.LASTLYEDITEDAT,cc.CREATEDAT) updatedDate,g.CODE,cc.ISCOMPLETE 
										        FROM ID_CHECKLISTCOMMENT cc 
                                                INNER JOIN ID_CHECKLISTGROUP g ON g.IDCHECKLISTGROUP=cc.IDCHECKLISTGROUP 
										        WHERE cc.IDFOLDER = @IdFolder AND cc.IDAPPROVALPROCEDURE = @IdApprovalProcedure", parameter);

            // A null updatedDate maps to DateTime.MinValue and a null ISCOMPLETE to false, because
            // GetValueOrDefault returns the type's default.
            foreach (DataRow dr in dtComment.Rows)
            {
                checklistCommentList.Add(new ChecklistComment
                {
                    IdChecklistComment = GetValueOrDefault<long>(dr, "IDCHECKLISTCOMMENT"),
                    Comment = GetValueOrDefault<string>(dr, "COMMENT"),
                    UpdatedBy = GetValueOrDefault<string>(dr, "updatedBy"),
                    UpdatedDate = GetValueOrDefault<DateTime>(dr, "updatedDate"),
                    Group = GetValueOrDefault<string>(dr, "CODE"),
                    IsComplete = GetValueOrDefault<bool>(dr, "ISCOMPLETE"),
                    IdFolder = idFolder,
                    IdApprovalProcedure = idApprovalProcedure
                });
            }

            // Without a comment row there can be no checklist or answer under it, so the other two
            // queries are skipped and an empty list is returned.
            if (checklistCommentList.Any())
            {
                parameter = new ParameterCollection(db);
                parameter.AddLong("IdFolder", idFolder);
                parameter.AddLong("IdApprovalProcedure", idApprovalProcedure);
                // NOW is the application server's clock, not SYSDATE, so the validity filters
                // follow that machine's time.
                parameter.AddDateTime("NOW", DateTime.Now);
                // The join on the group table keeps only checklists whose comment points at an
                // existing group. Rows retired by SaveChecklist have a VALIDTO before NOW, so they
                // are left out here.
                db.FillDataTable(dtChecklist, @"SELECT c.IDCHECKLIST, c.IDCHECKLISTQUESTION, c.NOTE, c.IDCHECKLISTCOMMENT, c.CREATEDBY, c.CREATEDAT, c.LASTLYEDITEDBY, c.LASTLYEDITEDAT 
										          FROM ID_CHECKLISTCOMMENT cc 
										          INNER JOIN ID_CHECKLIST c ON cc.IDCHECKLISTCOMMENT = c.IDCHECKLISTCOMMENT 
										          INNER JOIN ID_CHECKLISTGROUP g ON g.IDCHECKLISTGROUP = cc.IDCHECKLISTGROUP 
										          WHERE cc.IDFOLDER = @IdFolder AND 
                                                        cc.IDAPPROVALPROCEDURE = @IdApprovalProcedure AND 
										          		@NOW BETWEEN c.VALIDFROM AND c.VALIDTO", parameter);

                foreach (DataRow dr in dtChecklist.Rows)
                {
                    // Question and comment are stubs carrying only their ids, so no question text
                    // is loaded. A null LASTLYEDITEDAT becomes DateTime.MinValue.
                    checklistList.Add(new Checklist
                    {
                        IdChecklist = GetValueOrDefault<long>(dr, "IDCHECKLIST"),
                        ChecklistQuestion = new ChecklistQuestion
                        {
                            IdChecklistQuestion = GetValueOrDefault<long>(dr, "IDCHECKLISTQUESTION")
                        },
                        Note = GetValueOrDefault<string>(dr, "NOTE"),
                        LastlyEditedBy = GetValueOrDefault<string>(dr, "LASTLYEDITEDBY"),
                        LastlyEditedAt = GetValueOrDefault<DateTime>(dr, "LASTLYEDITEDAT"),
                        CreatedBy = GetValueOrDefault<string>(dr, "CREATEDBY"),
                        CreatedAt = GetValueOrDefault<DateTime>(dr, "CREATEDAT"),
                        ChecklistComment = new ChecklistComment
                        {
                            IdChecklistComment = GetValueOrDefault<long>(dr, "IDCHECKLISTCOMMENT")
                        }
                    });
                }

                parameter = new ParameterCollection(db);
                parameter.AddLong("IdFolder", idFolder);
                parameter.AddLong("IdApprovalProcedure", idApprovalProcedure);
                parameter.AddDateTime("NOW", DateTime.Now);
                // An answer is returned only if both it and its checklist row are valid at NOW, so
                // answers under a retired checklist disappear with it.
                db.FillDataTable(dtAnswer, @"SELECT a.IDCHECKLIST,a.IDCHECKLISTANSWER,a.IDPARTNER,a.ANSWER,a.ANSWERTEXT,a.ANSWERTEXTR
											FROM ID_CHECKLISTCOMMENT cc 
											INNER JOIN ID_CHECKLIST c ON cc.IDCHECKLISTCOMMENT=c.IDCHECKLISTCOMMENT
											INNER JOIN ID_CHECKLISTGROUP g ON g.IDCHECKLISTGROUP=cc.IDCHECKLISTGROUP
											INNER JOIN ID_CHECKLISTANSWER a ON c.IDCHECKLIST =a.IDCHECKLIST
											WHERE cc.IDFOLDER = @IdFolder AND cc.IDAPPROVALPROCEDURE = @IdApprovalProcedure
											AND @NOW BETWEEN c.VALIDFROM AND c.VALIDTO  AND @NOW BETWEEN a.VALIDFROM AND a.VALIDTO", parameter);

                foreach (DataRow dr in dtAnswer.Rows)
                {
                    checklistAnswerList.Add(new ChecklistAnswer
                    {
                        Checklist = new Checklist
                        {
                            IdChecklist = GetValueOrDefault<long>(dr, "IDCHECKLIST")
                        },
                        IdChecklistAnswer = GetValueOrDefault<long>(dr, "IDCHECKLISTANSWER"),
                        IdPartner = GetValueOrDefault<long>(dr, "IDPARTNER"),
                        Answer = GetValueOrDefault<bool?>(dr, "ANSWER"),
                        AnswerText = GetValueOrDefault<string>(dr, "ANSWERTEXT"),
                        AnswerTextR = GetValueOrDefault<string>(dr, "ANSWERTEXTR")
                    });
                }

                // Each comment receives the checklists whose stub comment id equals its own.
                // ChecklistList and ChecklistAnswerList are appended to directly, with no null
                // check.
                checklistCommentList.ForEach(cc =>
                {
                    cc.ChecklistList.AddRange(checklistList.Where(x => x.ChecklistComment != null && x.ChecklistComment.IdChecklistComment == cc.IdChecklistComment).ToList());
                    cc.ChecklistList.ForEach(c =>
                    {
                        // Example: if checklist 40 has answers from partners 5 and 7 and checklist
                        // 41 has none, comment 3 ends with checklist 40 holding those two answers
                        // and checklist 41 holding an empty list.
                        c.ChecklistAnswerList.AddRange(checklistAnswerList.Where(x => x.Checklist != null && x.Checklist.IdChecklist == c.IdChecklist));
                    });
                });
            }

            return checklistCommentList;
        }

        /// <summary>
        /// Lists the answers still blank for a group: rows valid at NOW whose ANSWER and ANSWERTEXT
        /// are both null, in the given group or in group S+R. Questions without an automatic source
        /// are always checked; with isSemm false, those whose source is NOT_LC are checked too. An
        /// empty list means no such blank answer exists.
        /// </summary>
        public static List<ChecklistAnswer> GetChecklistAnswersCheck(DBLib db, long idFolder, long idApprovalProcedure, string group, bool isSemm)
        {
            string query = @"SELECT a.IDCHECKLIST, a.IDCHECKLISTANSWER, a.IDPARTNER, a.ANSWER, a.ANSWERTEXT, a.ANSWERTEXTR 
						  FROM ID_CHECKLISTCOMMENT cc 
						  INNER JOIN ID_CHECKLIST c ON cc.IDCHECKLISTCOMMENT = c.IDCHECKLISTCOMMENT 
						  INNER JOIN ID_CHECKLISTGROUP g ON g.IDCHECKLISTGROUP = cc.IDCHECKLISTGROUP 
						  INNER JOIN ID_CHECKLISTANSWER a ON c.IDCHECKLIST = a.IDCHECKLIST 
                          INNER JOIN ID_CHECKLISTQUESTION cq ON cq.IDCHECKLISTQUESTION = c.IDCHECKLISTQUESTION 
						  WHERE cc.IDFOLDER = @IdFolder 
                                AND cc.IDAPPROVALPROCEDURE = @IdApprovalProcedure 
                                AND (g.CODE = @GroupName OR g.CODE = 'S+R') 
                                AND (cq.AUTANSWERFROM IS NULL {0}) 
                                AND a.ANSWER IS NULL AND a.ANSWERTEXT IS NULL 
						  		AND @NOW BETWEEN c.VALIDFROM AND c.VALIDTO 
                                AND @NOW BETWEEN a.VALIDFROM AND a.VALIDTO";

            // The {0} slot widens the AUTANSWERFROM test. With isSemm true it reads IS NULL alone;
            // otherwise it reads IS NULL OR = 'NOT_LC'. Only these fixed texts are spliced in; the
            // caller's values travel as parameters.
            query = string.Format(query, isSemm ? "" : "OR cq.AUTANSWERFROM = 'NOT_LC'");

            DataTable dtAnswer = new DataTable();
            List<ChecklistAnswer> checklistAnswerList = new List<ChecklistAnswer>();

            ParameterCollection parameter = new ParameterCollection(db);
            parameter.AddLong("IdFolder", idFolder);
            parameter.AddLong("IdApprovalProcedure", idApprovalProcedure);
            // The group is compared with =, so unlike the LIKE filter in GetChecklistQuestions, it
            // has to equal the stored code.
            parameter.AddString("GroupName", group);
            parameter.AddDateTime("NOW", DateTime.Now);
            db.FillDataTable(dtAnswer, query, parameter);

            // Because of the filter, Answer and AnswerText always come back null here; AnswerTextR
            // may still hold a value.
            foreach (DataRow dr in dtAnswer.Rows)
            {
                checklistAnswerList.Add(new ChecklistAnswer
                {
                    Checklist = new Checklist
                    {
                        IdChecklist = GetValueOrDefault<long>(dr, "IDCHECKLIST")
                    },
                    IdChecklistAnswer = GetValueOrDefault<long>(dr, "IDCHECKLISTANSWER"),
                    IdPartner = GetValueOrDefault<long>(dr, "IDPARTNER"),
                    Answer = GetValueOrDefault<bool?>(dr, "ANSWER"),
                    AnswerText = GetValueOrDefault<string>(dr, "ANSWERTEXT"),
                    AnswerTextR = GetValueOrDefault<string>(dr, "ANSWERTEXTR")
                });
            }
            return checklistAnswerList;
        }

        /// <summary>
        /// Converts one DataRow cell to T. DBNull gives default(T): null for string and nullable
        /// types, and false, 0 or DateTime.MinValue otherwise. Any other value is turned into its
        /// text first and, for the non-string types, parsed back. Booleans are true only when the
        /// text parses as the number 1, so 1 gives true, 0 or 2 give false, and non-numeric text
        /// throws. Types other than bool, long, int, DateTime, their nullable forms and string
        /// throw NotImplementedException.
        /// </summary>
        private static T GetValueOrDefault<T>(DataRow row, string column)
        {
            if (row[column] == DBNull.Value)
            {
                return default(T);
            }
            if (typeof(T) == typeof(bool) || typeof(T) == typeof(bool?))
            {
                // Boxing through object lets the value be cast to the generic T. A boxed bool also
                // unboxes to bool?, so the nullable request works too.
                return (T)(object)(Convert.ToDecimal(row[column].ToString()) == 1);
            }
            else if (typeof(T) == typeof(long) || typeof(T) == typeof(long?))
            {
                return (T)(object)Convert.ToInt64(row[column].ToString());
            }
            else if (typeof(T) == typeof(int) || typeof(T) == typeof(int?))
            {
                return (T)(object)Convert.ToInt32(row[column].ToString());
            }
            else if (typeof(T) == typeof(DateTime) || typeof(T) == typeof(DateTime?))
            {
                // Dates are rendered and parsed in the current culture's format.
                return (T)(object)Convert.ToDateTime(row[column].ToString());
            }
            else if (typeof(T) == typeof(string))
            {
                return (T)(object)row[column].ToString();
            }
            else
            {
                throw new NotImplementedException("Not implemented conversion to " + typeof(T).FullName);
            }
        }

        /// <summary>
        /// Returns the comment history from earlier steps: valid history rows of the folder and
        /// procedure from steps other than idStep, newest first. ISSTEPCLOSED is not filtered here,
        /// unlike in GetNotesHistory.
        /// </summary>
        public static DataTable GetCommentHistory(DBLib db, long idFolder, long idApprovalProcedure, long idStep)
        {
            ParameterCollection parameter = new ParameterCollection(db);
            parameter.AddLong("IdFolder", idFolder);
            parameter.AddLong("IdApprovalProcedure", idApprovalProcedure);
            parameter.AddLong("IdStep", idStep);
            DataTable dtHist = new DataTable();
            db.FillDataTable(dtHist, @"SELECT CH.""COMMENT"", CH.CREATEDBY, CH.CREATEDAT, CH.IDSTEP, CH.STEPTYPE  
                                       FROM ID_CHECKLISTCOMMENT CC 
                                       JOIN ID_CHECKLISTCOMMENTHISTORY CH ON (CH.IDCHECKLISTCOMMENT = CC.IDCHECKLISTCOMMENT AND CH.ISVALID = 1)
                                       WHERE cc.IDFOLDER = @IdFolder AND 
                                             cc.IDAPPROVALPROCEDURE = @IdApprovalProcedure AND
                                             CH.IDSTEP <> @IdStep 
                                       ORDER BY CH.CREATEDAT DESC", parameter);
            return dtHist;
        }

        /// <summary>
        /// Returns the note history: only rows that are valid and marked ISSTEPCLOSED = 1, which
        /// ClearNotesInChecklist sets when a step is closed, so notes of a step still open do not
        /// show. Rows are sorted by question and then newest first, so each question's entries sit
        /// together.
        /// </summary>
        public static DataTable GetNotesHistory(DBLib db, long idFolder, long idApprovalProcedure, long idStep)
        {
            DataTable dtHist = new DataTable();
            ParameterCollection parameter = new ParameterCollection(db);
            parameter.AddLong("IdFolder", idFolder);
            parameter.AddLong("IdApprovalProcedure", idApprovalProcedure);
            db.FillDataTable(dtHist, @"SELECT cl.IDCHECKLISTQUESTION, CH.NOTE, CH.CREATEDBY, CH.CREATEDAT, CH.IDSTEP, CH.STEPTYPE
                                           FROM ID_CHECKLISTCOMMENT cc 
                                           JOIN ID_CHECKLIST cl ON cl.IDCHECKLISTCOMMENT = cc.IDCHECKLISTCOMMENT
                                           JOIN ID_CHECKLISTHISTORY CH ON (CH.IDCHECKLIST = cl.IDCHECKLIST AND CH.ISVALID = 1 AND CH.ISSTEPCLOSED = 1)
                                           WHERE cc.IDFOLDER = @IdFolder AND 
                                                 cc.IDAPPROVALPROCEDURE = @IdApprovalProcedure 
                                           ORDER BY cl.IDCHECKLISTQUESTION, CH.CREATEDAT DESC", parameter);
            return dtHist;
        }

        /// <summary>
        /// Empties the note of every checklist row under the folder and procedure, including
        /// retired rows, since VALIDTO is not checked, and stamps the editor and time. With
        /// closeStep true it also marks all valid note history rows as step-closed. That makes them
        /// visible to GetNotesHistory and keeps them out of ClearActiveNoteInHistory, whose filter
        /// needs ISSTEPCLOSED to be null.
        /// </summary>
        public static void ClearNotesInChecklist(DBLib db, long idFolder, long idApprovalProcedure, string currentUser, bool closeStep)
        {
            ParameterCollection parameter = new ParameterCollection(db);
            parameter.AddLong("IdFolder", idFolder);
            parameter.AddLong("IdApprovalProcedure", idApprovalProcedure);
            parameter.AddString("LastlyEditedBy", currentUser);
            parameter.AddDateTime("NOW", DateTime.Now);

            db.ExecuteNonQuery(@"UPDATE ID_CHECKLIST SET NOTE = null, LASTLYEDITEDBY = @LastlyEditedBy, LASTLYEDITEDAT = @NOW 
                                        WHERE IDCHECKLISTCOMMENT IN 
                                                (SELECT IDCHECKLISTCOMMENT 
                                                 FROM ID_CHECKLISTCOMMENT 
                                                 WHERE IDFOLDER = @IdFolder AND IDAPPROVALPROCEDURE = @IdApprovalProcedure)", parameter);
            if (closeStep)
            {
                parameter = new ParameterCollection(db);
                parameter.AddLong("IdFolder", idFolder);
                parameter.AddLong("IdApprovalProcedure", idApprovalProcedure);
                db.ExecuteNonQuery(@"UPDATE ID_CHECKLISTHISTORY clh SET clh.ISSTEPCLOSED = 1 
                                        WHERE clh.IDCHECKLIST IN 
                                                (SELECT cl.IDCHECKLIST
                                                 FROM ID_CHECKLISTCOMMENT clc
                                                 JOIN ID_CHECKLIST cl ON (cl.IDCHECKLISTCOMMENT = clc.IDCHECKLISTCOMMENT)
                                                 WHERE clc.IDFOLDER = @IdFolder AND clc.IDAPPROVALPROCEDURE = @IdApprovalProcedure)
                                               AND clh.ISVALID = 1", parameter);
            }
        }

        /// <summary>
        /// Withdraws the note history written in step idStep while that step is still open: valid
        /// rows with ISSTEPCLOSED null get ISVALID = 0. Rows already closed by
        /// ClearNotesInChecklist are left as they are.
        /// </summary>
        public static void ClearActiveNoteInHistory(DBLib db, long idFolder, long idApprovalProcedure, long idStep)
        {
            ParameterCollection parameter = new ParameterCollection(db);
            parameter.AddLong("IdFolder", idFolder);
            parameter.AddLong("IdApprovalProcedure", idApprovalProcedure);
            parameter.AddString("IdStep", idStep);
            db.ExecuteNonQuery(@"UPDATE ID_CHECKLISTHISTORY clh SET clh.ISVALID = 0 
                                        WHERE clh.IDCHECKLIST IN 
                                                (SELECT cl.IDCHECKLIST
                                                 FROM ID_CHECKLISTCOMMENT clc
                                                 JOIN ID_CHECKLIST cl ON (cl.IDCHECKLISTCOMMENT = clc.IDCHECKLISTCOMMENT)
                                                 WHERE clc.IDFOLDER = @IdFolder AND clc.IDAPPROVALPROCEDURE = @IdApprovalProcedure ) 
                                               AND clh.IDSTEP = @IdStep AND clh.ISVALID = 1 AND clh.ISSTEPCLOSED IS NULL", parameter);
        }

        /// <summary>
        /// Empties the comment text of each comment row of the folder and procedure, leaving
        /// ISCOMPLETE and the editor fields as they are. With closeStep true, every valid comment
        /// history row of those comments is marked step-closed, after which
        /// ClearActiveCommentInHistory no longer changes it.
        /// </summary>
        public static void ClearCommentInChecklist(DBLib db, long idFolder, long idApprovalProcedure, string currentUser, bool closeStep)
        {
            ParameterCollection parameter = new ParameterCollection(db);
            parameter.AddLong("IdFolder", idFolder);
            parameter.AddLong("IdApprovalProcedure", idApprovalProcedure);
            db.ExecuteNonQuery(@"UPDATE ID_CHECKLISTCOMMENT SET ""COMMENT"" = null
                                        WHERE IDFOLDER = @IdFolder AND 
                                              IDAPPROVALPROCEDURE = @IdApprovalProcedure", parameter);
            if (closeStep)
            {
                parameter = new ParameterCollection(db);
                parameter.AddLong("IdFolder", idFolder);
                parameter.AddLong("IdApprovalProcedure", idApprovalProcedure);
                db.ExecuteNonQuery(@"UPDATE ID_CHECKLISTCOMMENTHISTORY clch SET clch.ISSTEPCLOSED = 1 
                                        WHERE clch.IDCHECKLISTCOMMENT IN 
                                                (SELECT clc.IDCHECKLISTCOMMENT
                                                 FROM ID_CHECKLISTCOMMENT clc
                                                 WHERE clc.IDFOLDER = @IdFolder AND clc.IDAPPROVALPROCEDURE = @IdApprovalProcedure)
                                               AND clch.ISVALID = 1", parameter);
            }
        }

        /// <summary>
        /// Does for comments what ClearActiveNoteInHistory does for notes: valid, unclosed history
        /// rows of step idStep become ISVALID = 0, so GetCommentHistory stops returning them.
        /// </summary>
        public static void ClearActiveCommentInHistory(DBLib db, long idFolder, long idApprovalProcedure, long idStep)
        {
            ParameterCollection parameter = new ParameterCollection(db);
            parameter.AddLong("IdFolder", idFolder);
            parameter.AddLong("IdApprovalProcedure", idApprovalProcedure);
            parameter.AddString("IdStep", idStep);
            db.ExecuteNonQuery(@"UPDATE ID_CHECKLISTCOMMENTHISTORY clch SET clch.ISVALID = 0 
                                        WHERE clch.IDCHECKLISTCOMMENT IN 
                                                (SELECT clc.IDCHECKLISTCOMMENT
                                                 FROM ID_CHECKLISTCOMMENT clc
                                                 WHERE clc.IDFOLDER = @IdFolder AND clc.IDAPPROVALPROCEDURE = @IdApprovalProcedure)
                                               AND clch.IDSTEP = @IdStep AND clch.ISVALID = 1 AND clch.ISSTEPCLOSED IS NULL", parameter);
        }

        /// <summary>
        /// Saves one group's comment, checklist notes and partner answers by comparing them with
        /// the stored state and writing only the differences. Returns true; a database failure
        /// rolls back every write of the call and rethrows. onlyText narrows the save: a stored
        /// comment is not changed, and a new comment is created empty with creator OPPO. In that
        /// mode nothing is retired, stored notes stay as they are, and checklist rows and answers
        /// are written only for number-input questions.
        /// </summary>
        public static bool SaveChecklist(DBLib db, string currentUser, ChecklistComment checklistComment, string code, bool onlyText, long idStep, string stepType)
        {
            // There is nothing to save when the comment is null or empty and no checklist is sent;
            // this returns before any read or transaction.
            if (string.IsNullOrEmpty(checklistComment.Comment) && !checklistComment.ChecklistList.Any())
            {
                return true;
            }

            // The stored state is the baseline for every diff below. It is matched on the
            // upper-cased code, under which a new comment is filed.
            var checklistLoad = GetChecklistAnswers(db, checklistComment.IdFolder, checklistComment.IdApprovalProcedure, idStep).FirstOrDefault(x => x.Group == code.ToUpper());
            ParameterCollection parameter;

            log.DebugFormat("SaveChecklist idFolder:{0}, idProcess:{1}, group:{2}, onlyText:{3}", checklistComment.IdFolder, checklistComment.IdApprovalProcedure, checklistComment.Group, onlyText);

            // Every write from here to the commit runs in one transaction. The baseline above was
            // read before it began.
            db.BeginTransaction();
            try
            {
                // Both branches below assign this, so checklist rows are always filed under a real
                // comment id.
                long idChecklistComment = -1;
                if (checklistLoad != null)
                {
                    idChecklistComment = checklistLoad.IdChecklistComment;
                    // The comment counts as changed when text appears where none was stored, when
                    // it differs from the stored text (including becoming null), or when
                    // IsComplete flips. An incoming empty string against a stored null also counts
                    // as a change.
                    if (!onlyText && (checklistLoad.Comment == null && checklistComment.Comment != null || checklistLoad.Comment != null && !checklistLoad.Comment.Equals(checklistComment.Comment) || !checklistLoad.IsComplete.Equals(checklistComment.IsComplete)))
                    {
                        log.DebugFormat("IdChecklistComment update {0}", idChecklistComment);

                        //update
                        parameter = new ParameterCollection(db);
                        parameter.AddLong("IdChecklistComment", idChecklistComment);
                        parameter.AddLong("IdStep", idStep);
                        // All history rows of this comment in the current step are set invalid
                        // first, so each step keeps at most one valid entry: the one inserted
                        // below.
                        db.ExecuteNonQuery(@"UPDATE ID_CHECKLISTCOMMENTHISTORY SET ISVALID = 0 WHERE IDCHECKLISTCOMMENT = @IdChecklistComment AND IDSTEP = @IdStep", parameter);

                        parameter = new ParameterCollection(db);
                        parameter.AddString("Komment", checklistComment.Comment);
                        parameter.AddString("LastlyEditedBy", currentUser);
                        parameter.AddInt("IsComplete", checklistComment.IsComplete ? 1 : 0);
                        parameter.AddLong("IdChecklistComment", idChecklistComment);

                        // The comment row is updated in place, so the previous text survives only
                        // in the history table.
                        db.ExecuteNonQuery(@"UPDATE ID_CHECKLISTCOMMENT SET ""COMMENT"" = @Komment, LASTLYEDITEDBY = @LastlyEditedBy, LASTLYEDITEDAT = SYSDATE, ISCOMPLETE = @IsComplete 
					  WHERE IDCHECKLISTCOMMENT = @IdChecklistComment", parameter);

                        parameter = new ParameterCollection(db);
                        parameter.AddString("CreatedBy", currentUser);
                        parameter.AddLong("IdChecklistComment", idChecklistComment);
                        parameter.AddLong("IdStep", idStep);
                        parameter.AddString("StepType", stepType);
                        // An emptied comment still gets a history row, but with ISVALID = 0, which
                        // keeps it out of GetCommentHistory.
                        parameter.AddLong("IsValid", (string.IsNullOrEmpty(checklistComment.Comment)) ? 0 : 1);
                        // The history row copies COMMENT and ISCOMPLETE from the comment row just
                        // updated, which is why this insert must follow the update.
                        db.ExecuteNonQuery(@"INSERT INTO ID_CHECKLISTCOMMENTHISTORY (IDCHECKLISTCOMMENTHISTORY, IDCHECKLISTCOMMENT, ""COMMENT"", CREATEDBY, CREATEDAT, ISCOMPLETE, IDSTEP, STEPTYPE, ISVALID ) 
					  SELECT ID_CHECKLISTCOMMENTHISTORY_SEQ.NEXTVAL, IDCHECKLISTCOMMENT, ""COMMENT"", @CreatedBy, SYSDATE, ISCOMPLETE, @IdStep, @StepType, @IsValid
                  FROM ID_CHECKLISTCOMMENT 
					  WHERE IDCHECKLISTCOMMENT = @IdChecklistComment", parameter);
                    }
                }
                else
                {
                    //insert
                    var comment = onlyText ? "" : checklistComment.Comment;

                    // No stored comment exists for this group yet. With onlyText, the new row has
                    // empty text, IsComplete 0 and the creator OPPO, whatever the caller sent.
                    parameter = new ParameterCollection(db);
                    parameter.AddString("Code", code.ToUpper());
                    parameter.AddLong("IdFolder", checklistComment.IdFolder);
                    parameter.AddString("Komment", comment);
                    parameter.AddString("CreatedBy", onlyText ? "OPPO" : currentUser);
                    parameter.AddInt("IsComplete", onlyText ? 0 : checklistComment.IsComplete ? 1 : 0);
                    parameter.AddLong("IdApprovalProcedure", checklistComment.IdApprovalProcedure);
                    // The output parameter receives the new id through RETURNING INTO;
                    // long.MinValue only gives it an initial type and value.
                    var paramId = parameter.Add("Id", long.MinValue);
                    paramId.Direction = ParameterDirection.Output;

                    // The group id comes from the upper-cased code through a scalar subquery, the
                    // same code the baseline lookup matched on.
                    db.ExecuteNonQuery(@"INSERT INTO ID_CHECKLISTCOMMENT (IDCHECKLISTCOMMENT, IDFOLDER, IDCHECKLISTGROUP, ""COMMENT"", CREATEDBY, CREATEDAT, ISCOMPLETE, IDAPPROVALPROCEDURE) 
					  VALUES (ID_CHECKLISTCOMMENT_SEQ.NEXTVAL, @IdFolder, (SELECT IDCHECKLISTGROUP FROM ID_CHECKLISTGROUP WHERE CODE=@Code), @Komment, @CreatedBy, SYSDATE, @IsComplete, @IdApprovalProcedure) 
					  RETURNING IDCHECKLISTCOMMENT INTO @Id", parameter);

                    // The returned id is read back through its text form.
                    idChecklistComment = long.Parse(paramId.Value.ToString());
                    log.DebugFormat("IdChecklistComment insert {0}", idChecklistComment);

                    // A history row is written only for a non-empty initial comment, and it is
                    // valid from the start.
                    if (!string.IsNullOrEmpty(comment))
                    {
                        parameter = new ParameterCollection(db);
                        parameter.AddString("CreatedBy", currentUser);
                        parameter.AddLong("IdChecklistComment", idChecklistComment);
                        parameter.AddLong("IdStep", idStep);
                        parameter.AddString("StepType", stepType);
                        parameter.AddLong("IsValid", 1);
                        db.ExecuteNonQuery(@"INSERT INTO ID_CHECKLISTCOMMENTHISTORY (IDCHECKLISTCOMMENTHISTORY, IDCHECKLISTCOMMENT, ""COMMENT"", CREATEDBY, CREATEDAT, ISCOMPLETE, IDSTEP, STEPTYPE, ISVALID ) 
					  SELECT ID_CHECKLISTCOMMENTHISTORY_SEQ.NEXTVAL, IDCHECKLISTCOMMENT, ""COMMENT"", @CreatedBy, SYSDATE, ISCOMPLETE, @IdStep, @StepType, @IsValid
                  FROM ID_CHECKLISTCOMMENT 
					  WHERE IDCHECKLISTCOMMENT = @IdChecklistComment", parameter);
                    }
                }

                List<Checklist> checklistList = checklistComment.ChecklistList;
                // checklistList is what the caller wants now. checklistSelectList holds the
                // stored, currently valid rows, and is empty for a new comment, in which case
                // every incoming checklist takes the insert path.
                List<Checklist> checklistSelectList = checklistLoad != null ? checklistLoad.ChecklistList : new List<Checklist>();

                // Removals run only on a full save, so an onlyText save never retires anything.
                if (!onlyText)
                {
                    // A left anti-join on question id finds stored questions with no incoming
                    // match. The cast to long? lets DefaultIfEmpty yield null for a missing match,
                    // and the HasValue test keeps those. Example: stored {10, 11, 12} and incoming
                    // {10, 12} give 11.
                    checklistSelectList.Select(x => (long?)x.ChecklistQuestion.IdChecklistQuestion)
                        .GroupJoin(checklistList.Select(x => (long?)x.ChecklistQuestion.IdChecklistQuestion),
                        s => s, c => c, (s, jsc) => new { s = s, jsc = jsc })
                        .SelectMany(a => a.jsc.DefaultIfEmpty(), (a, c) => new { il = a, c = c })
                        .Where(l => !l.c.HasValue).Select(l => l.il.s)
                        .ToList().ForEach(d =>
                        {
                            var checklistRemoved = checklistSelectList.FirstOrDefault(x => x.ChecklistQuestion != null && x.ChecklistQuestion.IdChecklistQuestion == d);
                            if (checklistRemoved != null)
                            {
                                var idChecklistRemoved = checklistRemoved.IdChecklist;

                                parameter = new ParameterCollection(db);
                                parameter.AddString("LastlyEditedBy", currentUser);
                                // Retiring sets VALIDTO one second before now, so the row falls
                                // outside every later check of NOW BETWEEN VALIDFROM AND VALIDTO.
                                // Only currently valid answers are touched, so older versions keep
                                // their own end dates.
                                parameter.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
                                parameter.AddDateTime("NOW", DateTime.Now);
                                parameter.AddLong("IdChecklist", idChecklistRemoved);
                                db.ExecuteNonQuery(@"UPDATE ID_CHECKLISTANSWER SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @LastlyEditedBy, LASTLYEDITEDAT = SYSDATE 
					  WHERE IDCHECKLIST = @IdChecklist AND @NOW BETWEEN VALIDFROM AND VALIDTO", parameter);

                                parameter = new ParameterCollection(db);
                                parameter.AddString("LastlyEditedBy", currentUser);
                                parameter.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
                                parameter.AddLong("IdChecklist", idChecklistRemoved);
                                // The checklist row is retired after its answers, with no validity
                                // condition. GetChecklistAnswers will no longer load it, so a
                                // question sent again later gets a fresh checklist row.
                                db.ExecuteNonQuery(@"UPDATE ID_CHECKLIST SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY=@LastlyEditedBy, LASTLYEDITEDAT = SYSDATE 
                  WHERE IDCHECKLIST = @IdChecklist", parameter);
                            }
                        });

                    //VALIDTO vnitrek noveho COMMENTU - nevalidni COMMENT a ANSWERS
                    checklistSelectList.Join(checklistList, s => s.ChecklistQuestion.IdChecklistQuestion, c => c.ChecklistQuestion.IdChecklistQuestion,
                        (s, c) => new
                        {
                            IdChecklist = s.IdChecklist,
                            Partner1 = s.ChecklistAnswerList.Select(x => (long?)x.IdPartner),
                            Partner2 = c.ChecklistAnswerList.Select(x => (long?)x.IdPartner)
                        })
                        .ToList().ForEach(a =>
                        {
                            // The join above pairs stored and incoming checklists of the same
                            // question. This anti-join on partner ids then finds partners answered
                            // before but missing now, and closes their current answer. Example:
                            // stored partners {5, 7} and incoming {5} retire partner 7's answer on
                            // that checklist.
                            a.Partner1.GroupJoin(a.Partner2, s => s, c => c, (s, jsc) => new { s = s, jsc = jsc })
                                .SelectMany(g => g.jsc.DefaultIfEmpty(), (g, c) => new { g = g, c = c })
                                .Where(l => !l.c.HasValue).Select(l => l.g.s)
                                .ToList().ForEach(d =>
                                {
                                    parameter = new ParameterCollection(db);
                                    parameter.AddString("LastlyEditedBy", currentUser);
                                    parameter.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
                                    parameter.AddDateTime("NOW", DateTime.Now);
                                    parameter.AddLong("IdChecklist", a.IdChecklist);
                                    parameter.AddLong("IdPartner", d);
                                    db.ExecuteNonQuery(@"UPDATE ID_CHECKLISTANSWER SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @LastlyEditedBy, LASTLYEDITEDAT = SYSDATE 
					  WHERE IDCHECKLIST = @IdChecklist AND IDPARTNER = @IdPartner AND @NOW BETWEEN VALIDFROM AND VALIDTO", parameter);
                                });
                        });
                }

                // Every incoming checklist is then written. It is matched to its stored row by
                // question id, updated when found and inserted otherwise, and its answers follow.
                checklistList.ForEach(c => {
                    // The value stays -1 only when an onlyText save skips the insert for a
                    // question that is not number-input; the answer block below is skipped under
                    // the same condition.
                    var idChecklist = -1L;
                    var checklistSelect = checklistSelectList.FirstOrDefault(x => x.ChecklistQuestion != null && c.ChecklistQuestion != null && x.ChecklistQuestion.IdChecklistQuestion == c.ChecklistQuestion.IdChecklistQuestion);
                    if (checklistSelect != null)
                    {
                        //update
                        idChecklist = checklistSelect.IdChecklist;
                        if (!onlyText)
                        {
                            log.DebugFormat("IdChecklist update idChecklist:{0}, idQuestion:{1}", idChecklist, c.ChecklistQuestion.IdChecklistQuestion);
                            // A note changes when both are set and differ, or when one is empty
                            // and the other is not. Null and empty count as the same. Example:
                            // stored "a" with incoming null is a change, while stored null with
                            // incoming "" writes nothing.
                            if ((!string.IsNullOrEmpty(checklistSelect.Note) && !string.IsNullOrEmpty(c.Note) && !checklistSelect.Note.Equals(c.Note) || (string.IsNullOrEmpty(checklistSelect.Note) != string.IsNullOrEmpty(c.Note))))
                            {
                                parameter = new ParameterCollection(db);
                                parameter.AddLong("IdChecklist", idChecklist);
                                parameter.AddLong("IDSTEP", idStep);
                                // Earlier history entries of this checklist in the current step
                                // get ISVALID NULL. That hides them from GetNotesHistory and from
                                // ClearActiveNoteInHistory, both of which look for ISVALID = 1.
                                db.ExecuteNonQuery(@"UPDATE ID_CHECKLISTHISTORY SET ISVALID = NULL WHERE IDCHECKLIST = @IdChecklist AND IDSTEP = @IDSTEP", parameter);

                                parameter = new ParameterCollection(db);
                                parameter.AddString("Note", c.Note);
                                parameter.AddString("LastlyEditedBy", currentUser);
                                parameter.AddLong("IdChecklist", idChecklist);
                                db.ExecuteNonQuery(@"UPDATE ID_CHECKLIST SET NOTE = @Note, LASTLYEDITEDBY = @LastlyEditedBy, LASTLYEDITEDAT = SYSDATE 
					  WHERE IDCHECKLIST = @IdChecklist", parameter);

                                parameter = new ParameterCollection(db);
                                parameter.AddString("CreatedBy", currentUser);
                                parameter.AddLong("IdChecklist", idChecklist);
                                parameter.AddLong("IDSTEP", idStep);
                                parameter.AddString("StepType", stepType);
                                // A cleared note still gets a history row, marked ISVALID = 0. The
                                // row copies NOTE from the checklist just updated, so it must
                                // follow the update.
                                parameter.AddLong("IsValid", string.IsNullOrEmpty(c.Note) ? 0 : 1);
                                db.ExecuteNonQuery(@"INSERT INTO ID_CHECKLISTHISTORY (IDCHECKLISTHISTORY, IDCHECKLIST, NOTE, CREATEDBY, CREATEDAT, IDSTEP, STEPTYPE, ISVALID) 
					  SELECT ID_CHECKLISTHISTORY_SEQ.NEXTVAL, IDCHECKLIST, NOTE, @CreatedBy, SYSDATE, @IDSTEP, @StepType, @IsValid 
                  FROM ID_CHECKLIST 
                  WHERE IDCHECKLIST = @IdChecklist", parameter);
                            }
                        }
                    }
                    else
                    {
                        // A new checklist row is created on a full save, or on an onlyText save
                        // only when the question's IsNumberInput is true, and then its note starts
                        // empty. c.ChecklistQuestion must be non-null here.
                        if (!onlyText || c.ChecklistQuestion.IsNumberInput.HasValue && c.ChecklistQuestion.IsNumberInput.Value)
                        {
                            var note = onlyText ? "" : c.Note;

                            //insert
                            parameter = new ParameterCollection(db);
                            parameter.AddLong("IdChecklistQuestion", c.ChecklistQuestion.IdChecklistQuestion);
                            parameter.AddString("Note", note);
                            parameter.AddString("CreatedBy", currentUser);
                            parameter.AddLong("IdChecklistComment", idChecklistComment);
                            parameter.AddDateTime("NOW", DateTime.Now);
                            var paramId = parameter.Add("Id", long.MinValue);
                            paramId.Direction = ParameterDirection.Output;

                            // The new row is valid from NOW to a far-future date, the same open
                            // end that answers use.
                            db.ExecuteNonQuery(@"INSERT INTO ID_CHECKLIST (IDCHECKLIST, IDCHECKLISTQUESTION, NOTE, CREATEDBY, CREATEDAT, IDCHECKLISTCOMMENT, VALIDFROM, VALIDTO) 
					  VALUES (ID_CHECKLIST_SEQ.NEXTVAL, @IdChecklistQuestion, @Note, @CreatedBy, @NOW, @IdChecklistComment, @NOW, TO_DATE('1.1.2999','DD.MM.YYYY')) 
                  RETURNING IDCHECKLIST INTO @Id", parameter);

                            idChecklist = long.Parse(paramId.Value.ToString());
                            log.DebugFormat("IdChecklist insert idChecklist:{0}, idQuestion:{1}", idChecklist, c.ChecklistQuestion.IdChecklistQuestion);

                            // As with a new comment, a history row is written only for a non-empty
                            // note.
                            if (!string.IsNullOrEmpty(note))
                            {
                                parameter = new ParameterCollection(db);
                                parameter.AddString("CreatedBy", currentUser);
                                parameter.AddLong("IdChecklist", idChecklist);
                                parameter.AddLong("IDSTEP", idStep);
                                parameter.AddString("StepType", stepType);
                                parameter.AddLong("IsValid", 1);
                                db.ExecuteNonQuery(@"INSERT INTO ID_CHECKLISTHISTORY (IDCHECKLISTHISTORY, IDCHECKLIST, NOTE, CREATEDBY, CREATEDAT, IDSTEP, STEPTYPE, ISVALID) 
					  SELECT ID_CHECKLISTHISTORY_SEQ.NEXTVAL, IDCHECKLIST, NOTE, @CreatedBy, SYSDATE, @IDSTEP, @StepType, @IsValid 
                  FROM ID_CHECKLIST 
                  WHERE IDCHECKLIST = @IdChecklist", parameter);
                            }
                        }
                    }

                    // Answers pass the same gate as the insert above, so they are never written
                    // without a checklist row to hang on.
                    if (!onlyText || c.ChecklistQuestion.IsNumberInput.HasValue && c.ChecklistQuestion.IsNumberInput.Value)
                    {
                        c.ChecklistAnswerList.ForEach(a =>
                        {
                            ChecklistAnswer answerSelect;
                            // An answer is matched to the stored one by partner id within the same
                            // checklist. A stored checklist without that partner, or a brand-new
                            // checklist, goes to the insert branch.
                            if (checklistSelect != null && (answerSelect = checklistSelect.ChecklistAnswerList.FirstOrDefault(x => x.IdPartner == a.IdPartner)) != null)
                            {
                                //update
                                if (answerSelect.Answer != a.Answer || answerSelect.AnswerText != a.AnswerText || answerSelect.AnswerTextR != a.AnswerTextR)
                                {
                                    var idChecklistAnswer = answerSelect.IdChecklistAnswer;

                                    log.DebugFormat("IdChecklistAnswer update {0}", idChecklistAnswer);

                                    parameter = new ParameterCollection(db);
                                    parameter.AddString("LastlyEditedBy", currentUser);
                                    parameter.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
                                    parameter.AddDateTime("NOW", DateTime.Now);
                                    parameter.AddLong("IdPartner", a.IdPartner);
                                    parameter.AddLong("IdChecklist", idChecklist);
                                    // Answers are versioned rather than edited: the current row is
                                    // closed one second back, and a new row valid from NOW is
                                    // inserted.
                                    db.ExecuteNonQuery(@"UPDATE ID_CHECKLISTANSWER SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @LastlyEditedBy, LASTLYEDITEDAT = SYSDATE 
					  WHERE IDCHECKLIST = @IdChecklist AND IDPARTNER = @IdPartner AND @NOW BETWEEN VALIDFROM AND VALIDTO", parameter);

                                    parameter = new ParameterCollection(db);
                                    parameter.AddLong("IdPartner", a.IdPartner);
                                    parameter.AddLong("IdChecklist", idChecklist);
                                    parameter.AddInt("Answer", a.AnswerNum);
                                    parameter.AddString("Answertext", a.AnswerText);
                                    parameter.AddString("AnswertextR", a.AnswerTextR);
                                    parameter.AddString("CreatedBy", currentUser);
                                    parameter.AddDateTime("NOW", DateTime.Now);
                                    db.ExecuteNonQuery(@"INSERT INTO ID_CHECKLISTANSWER (IDCHECKLISTANSWER, IDPARTNER, IDCHECKLIST, ANSWER, ANSWERTEXT, ANSWERTEXTR, CREATEDBY, CREATEDAT, VALIDFROM, VALIDTO) 
					  VALUES (ID_CHECKLISTANSWER_SEQ.NEXTVAL, @IdPartner, @IdChecklist, @Answer, @Answertext, @AnswertextR, @CreatedBy, @NOW, @NOW, TO_DATE('1.1.2999','DD.MM.YYYY'))", parameter);
                                }
                            }
                            else
                            {
                                log.DebugFormat("IdChecklistAnswer insert");

                                //insert
                                parameter = new ParameterCollection(db);
                                // No stored answer exists for this partner, so a first version is
                                // inserted with the same open end as the update's new row.
                                parameter.AddLong("IdPartner", a.IdPartner);
                                parameter.AddLong("IdChecklist", idChecklist);
                                parameter.AddInt("Answer", a.AnswerNum);
                                parameter.AddString("Answertext", a.AnswerText);
                                parameter.AddString("AnswertextR", a.AnswerTextR);
                                parameter.AddString("CreatedBy", currentUser);
                                parameter.AddDateTime("NOW", DateTime.Now);
                                db.ExecuteNonQuery(@"INSERT INTO ID_CHECKLISTANSWER (IDCHECKLISTANSWER, IDPARTNER, IDCHECKLIST, ANSWER, ANSWERTEXT, ANSWERTEXTR, CREATEDBY, CREATEDAT, VALIDFROM, VALIDTO) 
					  VALUES (ID_CHECKLISTANSWER_SEQ.NEXTVAL, @IdPartner, @IdChecklist, @Answer, @Answertext, @AnswertextR, @CreatedBy, @NOW, @NOW, TO_DATE('1.1.2999','DD.MM.YYYY'))", parameter);
                            }
                        });
                    }
                });

                // Only here do the writes become permanent; an exception anywhere above skips this
                // line.
                db.CommitTransaction();
            }
            catch (Exception ex)
            {
                // The rollback undoes every write of this call. The error is logged and rethrown
                // with its original stack, so the caller sees the failure.
                db.RollbackTransaction();
                log.Error(ex);
                throw;
            }
            return true;
        }
    }
}
